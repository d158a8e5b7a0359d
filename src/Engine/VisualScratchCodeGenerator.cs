/*
 * Defines the instruction tree that a visual block program is turned into: enums for instruction
 * kinds and comparison and logic operators, a ConditionTerm for condition positions 3 and beyond,
 * and CodeInstruction, one flat class whose fields are read according to its Type. The static
 * factories set Type plus the matching fields, clamping some ranges, and leave every other field
 * at its default. Bodies nest through the Children, ElseIfBranches and ElseChildren lists, so a
 * program forms a tree. A condition chain runs from the primary fields to the Condition2 fields
 * and then to ExtraConditions, and ConditionTerm.Active decides which extra terms count.
 */
using System.Collections.Generic;
using System.Linq;
using CylaRex.Models;

namespace CylaRex.Engine;

// ── Data model ────────────────────────────────────────────────────────────────

public enum InstructionType
{
    /// <summary>
    /// The chosen value selects which CodeInstruction fields are meaningful, since one class
    /// carries the fields for every kind of instruction.
    /// </summary>
    DigitalWrite,
    AnalogWrite,
    MapValue,
    MotorControl,
    ServoWrite,
    PinMode,
    Delay,
    Repeat,
    Forever,
    If,
    While,
    For,
    SerialBegin,
    SerialPrint,
    SerialRead,
    BluetoothBegin,
    BluetoothPrint,
    BluetoothRead,
    UltrasonicRead,
    SetVariable,
    ChangeVariable,
    DefineFunction,
    CallFunction,
    AnalogRead,
    RgbWrite,
    LcdPrint,
    LcdClear,
    LcdBacklight,
    LcdSetFont,
    LcdSetCursor,
    Stop
}

/// <summary>
/// IsHigh and IsLow compare against the fixed values 1 and 0 as noted, so they ignore the term's
/// Value; the other operators compare against Value.
/// </summary>
public enum ConditionOperator
{
    IsHigh,       // == 1
    IsLow,        // == 0
    Equals,       // == value
    NotEquals,    // != value
    GreaterThan,  // > value
    LessThan,     // < value
    GreaterOrEq,  // >= value
    LessOrEq      // <= value
}

/// <summary>
/// Joins each condition term to the one before it. Nand and Nor are the negated forms of And and
/// Or.
/// </summary>
public enum LogicOperator { And, Or, Nand, Nor }

/// <summary>
/// One additional condition appended to a chain (position ≥ 3).
/// Position 1 = Pin/State/Op/Value, Position 2 = Pin2/State2/Op2/Value2 (stored in CodeInstruction),
/// Position 3 = ExtraConditions[0], Position 4 = ExtraConditions[1], etc.
/// </summary>
public class ConditionTerm
{
    /// <summary>Maximum number of extra conditions beyond the primary pair (positions 3+).</summary>
    public const int MaxExtra = 4;

    /// <summary>Logic that links this term to the previous one.</summary>
    public LogicOperator LogicOp { get; set; } = LogicOperator.And;

    /// <summary>The digital pin name, e.g. "D4" or "A2".</summary>
    public string Pin { get; set; } = "D4";

    /// <summary>
    /// These mirror ConditionState, ConditionOp and ConditionValue on CodeInstruction, so one extra
    /// term holds the same information as the primary condition.
    /// </summary>
    public PinState    State { get; set; }
    public ConditionOperator Op    { get; set; }
    public int         Value { get; set; }

    /// <summary>
    /// MemberwiseClone gives a shallow copy of this term. The class has no list members whose
    /// contents the copy would share.
    /// </summary>
    public ConditionTerm Clone() => (ConditionTerm)MemberwiseClone();

    /// <summary>
    /// A null source gives an empty list rather than null, so the result can be assigned straight
    /// to ExtraConditions. Each term is cloned, so changing the copy leaves the source terms
    /// unchanged.
    /// </summary>
    public static List<ConditionTerm> CloneAll(IEnumerable<ConditionTerm>? src) =>
        src?.Select(t => t.Clone()).ToList() ?? new List<ConditionTerm>();

    /// <summary>
    /// Returns the terms from <paramref name="extras"/> that are "active".
    /// None are active when <paramref name="pin2"/> or <paramref name="extras"/> is null;
    /// otherwise a term is active if its pin is not null.
    /// </summary>
    public static IEnumerable<ConditionTerm> Active(LogicOperator logicOp,
        string? pin2, IEnumerable<ConditionTerm>? extras)
    {
        // Returning an empty sequence here means a missing second condition blocks every extra
        // term, whatever ExtraConditions holds.
        if (pin2 == null || extras == null)
            return Enumerable.Empty<ConditionTerm>();
        // Pin defaults to "D4", so a term is dropped only when null is set on it explicitly. For
        // example, with pin2 "D5" and extras [D4, null], only the D4 term is returned. The
        // sequence is lazy and is evaluated against extras when it is enumerated.
        return extras.Where(t => t.Pin != null);
    }
}

/// <summary>
/// One mutable record serves every InstructionType. The factories below fill only the fields that
/// match their Type, and all other fields keep the defaults declared here.
/// </summary>
public class CodeInstruction
{
    public InstructionType Type { get; set; }

    // Pin / value fields (depending on instruction type)
    public string? PinName { get; set; }
    /// <summary>
    /// Read by DigitalWrite. Also holds the target level for whatever else reads PinName.
    /// </summary>
    public PinState State { get; set; }
    /// <summary>
    /// The AnalogWrite factory clamps this value to 0–255. Setting the property directly bypasses
    /// that clamp.
    /// </summary>
    public int PwmValue { get; set; } = 128;
    public PinMode PinMode { get; set; }
    public int DelayMs { get; set; } = 0;
    public int RepeatCount { get; set; }

    // Condition info for If / While (primary condition)
    public string? ConditionPin { get; set; }
    public PinState ConditionState { get; set; }
    /// <summary>
    /// With the IsHigh default, an instruction built without an operator tests the pin against 1.
    /// </summary>
    public ConditionOperator ConditionOp { get; set; } = ConditionOperator.IsHigh;
    public int ConditionValue { get; set; } = 0;

    // Compound conditions (position 2)
    public LogicOperator LogicOp { get; set; } = LogicOperator.And;
    /// <summary>
    /// Null means there is no second condition. Through ConditionTerm.Active, null here also hides
    /// every ExtraConditions term.
    /// </summary>
    public string? Condition2Pin { get; set; }
    public PinState Condition2State { get; set; }
    public ConditionOperator Condition2Op { get; set; } = ConditionOperator.IsHigh;
    public int Condition2Value { get; set; } = 0;

    /// <summary>Additional conditions (position 3, 4, 5, …), each with its own logic operator.</summary>
    public List<ConditionTerm> ExtraConditions { get; set; } = new();

    // MapValue fields
    public string? MapSourcePin { get; set; }
    public int MapFromLow { get; set; } = 0;
    /// <summary>
    /// The defaults map a 0–1023 source range onto a 0–255 target range. None of these bounds are
    /// validated, so a reversed or empty range is stored unchanged.
    /// </summary>
    public int MapFromHigh { get; set; } = 1023;
    public int MapToLow { get; set; } = 0;
    public int MapToHigh { get; set; } = 255;
    public string? MapTargetPin { get; set; }

    // Motor control fields
    public string? MotorEnaPin { get; set; }
    public string? MotorIn1Pin { get; set; }
    public string? MotorIn2Pin { get; set; }
    public int MotorSpeed { get; set; } = 255;
    /// <summary>
    /// This is a free-form string that the MotorControl factory passes through without checking it
    /// against the values listed here.
    /// </summary>
    public string MotorDirection { get; set; } = "Forward"; // Forward, Reverse, Stop

    // Servo fields
    public string? ServoPin { get; set; }
    /// <summary>
    /// Defaults to the middle of the 0–180 range that the ServoWrite factory clamps to.
    /// </summary>
    public int ServoAngle { get; set; } = 90;

    // If/While branches
    public List<CodeInstruction> Children { get; set; } = new();
    /// <summary>
    /// Filled only by IfCondition. WhileLoop and the other factories leave both branch lists empty.
    /// </summary>
    public List<CodeInstruction> ElseIfBranches { get; set; } = new();
    public List<CodeInstruction> ElseChildren { get; set; } = new();

    // Serial fields
    public int SerialBaud { get; set; } = 9600;
    public string SerialMessage { get; set; } = "";
    public string? SerialPin { get; set; }
    /// <summary>
    /// Selects between printing SerialPin's state and printing SerialMessage. The Bluetooth print
    /// factory reuses the same flag.
    /// </summary>
    public bool SerialPrintPin { get; set; } = false;  // true = print a pin's state, false = print message text
    public bool SerialNewline { get; set; }

    // Bluetooth fields
    public int BtBaud { get; set; } = 9600;
    /// <summary>
    /// The BluetoothBegin factory accepts null for both pins.
    /// </summary>
    public string? BtTxPin { get; set; }
    public string? BtRxPin { get; set; }

    // Bluetooth print/read use SerialMessage/SerialPin/SerialPrintPin/SerialNewline like Serial

    // Variable system
    public string? VariableName { get; set; }
    /// <summary>
    /// Holds the assigned value for SetVariable and the delta for ChangeVariable.
    /// </summary>
    public int VariableValue { get; set; } = 0;
    /// <summary>
    /// When true, the value comes from VariableSourcePin instead of VariableValue.
    /// </summary>
    public bool VariableFromPin { get; set; } = false;
    public string? VariableSourcePin { get; set; }

    // Ultrasonic fields
    public string? UltrasonicTrigPin { get; set; }
    public string? UltrasonicEchoPin { get; set; }

    // RGB LED fields
    public string? RgbRedPin { get; set; }
    public string? RgbGreenPin { get; set; }
    public string? RgbBluePin { get; set; }
    public int RgbRedValue { get; set; } = 0;
    public int RgbGreenValue { get; set; } = 0;
    public int RgbBlueValue { get; set; } = 0;

    // Function fields
    public string? FunctionName { get; set; }

    // LCD fields
    public int LcdRow { get; set; } = 0;
    public int LcdCol { get; set; } = 0;
    public string LcdText { get; set; } = "";
    public bool LcdPrintVar { get; set; } = false;
    public string? LcdVarName { get; set; }
    public bool LcdBacklightOn { get; set; } = true;
    /// <summary>
    /// The font settings are stored only by LcdSetFont. The defaults apply until that factory is
    /// used.
    /// </summary>
    public float LcdFontSize { get; set; } = 18;
    public string LcdFontColor { get; set; } = "#44EE44"; // hex color

    // Tracking: which visual block ID produced this instruction
    public string? SourceBlockId { get; set; }

    // Whether a numeric field uses a variable instead of a literal
    public bool UseVariableForValue { get; set; } = false;
    public string? ValueVariableName { get; set; }

    public static CodeInstruction DigitalWrite(string pin, PinState state) =>
        new() { Type = InstructionType.DigitalWrite, PinName = pin, State = state };

    /// <summary>
    /// For example, 300 is stored as 255 and -5 is stored as 0.
    /// </summary>
    public static CodeInstruction AnalogWrite(string pin, int pwm) =>
        new() { Type = InstructionType.AnalogWrite, PinName = pin, PwmValue = System.Math.Clamp(pwm, 0, 255) };

    public static CodeInstruction MapValue(string srcPin, int fromLow, int fromHigh, int toLow, int toHigh, string tgtPin) =>
        new() { Type = InstructionType.MapValue, MapSourcePin = srcPin, MapFromLow = fromLow, MapFromHigh = fromHigh, MapToLow = toLow, MapToHigh = toHigh, MapTargetPin = tgtPin };

    public static CodeInstruction MotorControl(string enaPin, string in1Pin, string in2Pin, int speed, string direction) =>
        new() { Type = InstructionType.MotorControl, MotorEnaPin = enaPin, MotorIn1Pin = in1Pin, MotorIn2Pin = in2Pin, MotorSpeed = System.Math.Clamp(speed, 0, 255), MotorDirection = direction };

    public static CodeInstruction ServoWrite(string pin, int angle) =>
        new() { Type = InstructionType.ServoWrite, ServoPin = pin, ServoAngle = System.Math.Clamp(angle, 0, 180) };

    public static CodeInstruction SetPinMode(string pin, PinMode mode) =>
        new() { Type = InstructionType.PinMode, PinName = pin, PinMode = mode };

    /// <summary>
    /// DelayMs is not clamped, so a negative value is stored as given.
    /// </summary>
    public static CodeInstruction Delay(int ms) =>
        new() { Type = InstructionType.Delay, DelayMs = ms };

    public static CodeInstruction Forever(List<CodeInstruction> children) =>
        new() { Type = InstructionType.Forever, Children = children };

    /// <summary>
    /// The given lists are stored by reference, not copied. ExtraConditions stays empty here and
    /// must be filled afterwards to add conditions at position 3 or beyond.
    /// </summary>
    public static CodeInstruction IfCondition(string pin, PinState state,
        ConditionOperator op, int condValue,
        LogicOperator logicOp, string? pin2, PinState state2,
        ConditionOperator op2, int condValue2,
        List<CodeInstruction> thenBody, List<CodeInstruction> elseIfBranches,
        List<CodeInstruction> elseBody) =>
        new()
        {
            Type = InstructionType.If,
            ConditionPin = pin, ConditionState = state,
            ConditionOp = op, ConditionValue = condValue,
            LogicOp = logicOp, Condition2Pin = pin2, Condition2State = state2,
            Condition2Op = op2, Condition2Value = condValue2,
            Children = thenBody, ElseIfBranches = elseIfBranches, ElseChildren = elseBody
        };

    /// <summary>
    /// This takes the same condition parameters as IfCondition but only one body, so ElseIfBranches
    /// and ElseChildren stay empty.
    /// </summary>
    public static CodeInstruction WhileLoop(string pin, PinState state,
        ConditionOperator op, int condValue,
        LogicOperator logicOp, string? pin2, PinState state2,
        ConditionOperator op2, int condValue2,
        List<CodeInstruction> children) =>
        new()
        {
            Type = InstructionType.While,
            ConditionPin = pin, ConditionState = state,
            ConditionOp = op, ConditionValue = condValue,
            LogicOp = logicOp, Condition2Pin = pin2, Condition2State = state2,
            Condition2Op = op2, Condition2Value = condValue2,
            Children = children
        };

    /// <summary>
    /// RepeatCount is stored without a clamp. Zero and negative counts pass through unchanged.
    /// </summary>
    public static CodeInstruction ForLoop(int count, List<CodeInstruction> children) =>
        new() { Type = InstructionType.For, RepeatCount = count, Children = children };

    public static CodeInstruction SerialBegin(int baud) =>
        new() { Type = InstructionType.SerialBegin, SerialBaud = baud };

    public static CodeInstruction SerialPrint(string message, string? pin, bool printPin, bool newline) =>
        new() { Type = InstructionType.SerialPrint, SerialMessage = message, SerialPin = pin, SerialPrintPin = printPin, SerialNewline = newline };

    public static CodeInstruction SerialRead() =>
        new() { Type = InstructionType.SerialRead };

    public static CodeInstruction BluetoothBegin(int baud, string? txPin, string? rxPin) =>
        new() { Type = InstructionType.BluetoothBegin, BtBaud = baud, BtTxPin = txPin, BtRxPin = rxPin };

    /// <summary>
    /// Stores its data in the Serial fields. Only Type tells a Bluetooth print apart from a serial
    /// one.
    /// </summary>
    public static CodeInstruction BluetoothPrint(string message, string? pin, bool printPin, bool newline) =>
        new() { Type = InstructionType.BluetoothPrint, SerialMessage = message, SerialPin = pin, SerialPrintPin = printPin, SerialNewline = newline };

    public static CodeInstruction BluetoothRead() =>
        new() { Type = InstructionType.BluetoothRead };

    public static CodeInstruction UltrasonicRead(string trigPin, string echoPin) =>
        new() { Type = InstructionType.UltrasonicRead, UltrasonicTrigPin = trigPin, UltrasonicEchoPin = echoPin };

    public static CodeInstruction SetVariable(string name, int value, bool fromPin, string? sourcePin) =>
        new() { Type = InstructionType.SetVariable, VariableName = name, VariableValue = value, VariableFromPin = fromPin, VariableSourcePin = sourcePin };

    /// <summary>
    /// The delta is stored in VariableValue, the same field that SetVariable uses for its absolute
    /// value.
    /// </summary>
    public static CodeInstruction ChangeVariable(string name, int delta) =>
        new() { Type = InstructionType.ChangeVariable, VariableName = name, VariableValue = delta };

    public static CodeInstruction DefineFunction(string name, List<CodeInstruction> body) =>
        new() { Type = InstructionType.DefineFunction, FunctionName = name, Children = body };

    public static CodeInstruction CallFunction(string name) =>
        new() { Type = InstructionType.CallFunction, FunctionName = name };

    /// <summary>
    /// Reuses PinName for the source pin and VariableName for the variable that receives the
    /// reading.
    /// </summary>
    public static CodeInstruction AnalogRead(string pin, string varName) =>
        new() { Type = InstructionType.AnalogRead, PinName = pin, VariableName = varName };

    /// <summary>
    /// Each channel is clamped to 0–255 on its own. For example, (300, 128, -1) is stored as (255,
    /// 128, 0).
    /// </summary>
    public static CodeInstruction RgbWrite(string rPin, string gPin, string bPin, int rVal, int gVal, int bVal) =>
        new() { Type = InstructionType.RgbWrite, RgbRedPin = rPin, RgbGreenPin = gPin, RgbBluePin = bPin, RgbRedValue = System.Math.Clamp(rVal, 0, 255), RgbGreenValue = System.Math.Clamp(gVal, 0, 255), RgbBlueValue = System.Math.Clamp(bVal, 0, 255) };

    /// <summary>
    /// Row is clamped to 0–3 and column to 0–19, so row 5, column 25 is stored as row 3, column 19.
    /// The text is not clamped or trimmed.
    /// </summary>
    public static CodeInstruction LcdPrint(int row, int col, string text, bool printVar, string? varName) =>
        new() { Type = InstructionType.LcdPrint, LcdRow = System.Math.Clamp(row, 0, 3), LcdCol = System.Math.Clamp(col, 0, 19), LcdText = text, LcdPrintVar = printVar, LcdVarName = varName };

    public static CodeInstruction LcdClear() =>
        new() { Type = InstructionType.LcdClear };

    public static CodeInstruction LcdBacklight(bool on) =>
        new() { Type = InstructionType.LcdBacklight, LcdBacklightOn = on };

    /// <summary>
    /// Neither the size nor the color string is checked, so any value is stored as given.
    /// </summary>
    public static CodeInstruction LcdSetFont(float size, string color) =>
        new() { Type = InstructionType.LcdSetFont, LcdFontSize = size, LcdFontColor = color };

    /// <summary>
    /// Applies the same 0–3 row and 0–19 column clamps as LcdPrint.
    /// </summary>
    public static CodeInstruction LcdSetCursor(int row, int col) =>
        new() { Type = InstructionType.LcdSetCursor, LcdRow = System.Math.Clamp(row, 0, 3), LcdCol = System.Math.Clamp(col, 0, 19) };
}
