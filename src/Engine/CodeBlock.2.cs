using System.Linq;
using CylaRex.Models;

namespace CylaRex.Engine;

/// <summary>Block type for visual block-based programming.</summary>
public enum CodeBlockType
{
    // Events (top-level, can have children)
    WhenRun,            // Container: runs body on project start

    // Commands
    DigitalWrite,       // Set Pin [D/O] [HIGH/LOW]
    AnalogWrite,        // Analog Write [D/O] [value 0–255]
    Delay,              // Delay [n] ms
    Forever,            // Forever: repeated loop (contains children until outdented)
    If,                 // If [D/O/A] [op] [value]: contains children until outdented
    While,              // While [D/O/A] [op] [value]: contains children until outdented
    For,                // Repeat [count]: contains children
    MapValue,           // map(A0, fromLow, fromHigh, toLow, toHigh) -> D/O target
    MotorInit,          // Motor "label": ENA, IN1, IN2
    MotorControl,       // Set Motor [pin] [state] [speed 0-255]
    ServoWrite,         // Servo [pin] [angle]
    SerialBegin,        // Start Serial [baud] port
    SerialPrint,        // Serial print [message] (Serial.print)
    SerialPrintln,      // Serial print [message] (Serial.println, with newline)
    SerialRead,         // Read serial input
    BluetoothBegin,     // Start BT Serial [baud] port [txPin] [rxPin]
    BluetoothPrint,     // BT print [message] (Serial.print)
    BluetoothPrintln,   // BT print [message] (Serial.println, with newline)
    BluetoothRead,      // Read BT input
    UltrasonicRead,     // Read ultrasonic [trigPin] [echoPin]
    SetVariable,        // Set myVar = value or read A0
    ChangeVariable,     // Change myVar by value
    DefineFunction,     // Define function myFunc { ... }
    CallFunction,       // Call function myFunc
    RgbWrite,           // Write RGBW [pin] [R] [G] [B]
    AnalogRead,         // Read A0 analog value (0-1023) into variable
    LcdPrint,           // LCD print at [row] [col] [text/var]
    LcdClear,           // Clear LCD screen
    LcdBacklight,       // LCD backlight on/off
    LcdSetFont,         // Set LCD font size and color
    LcdSetCursor,       // Set LCD cursor position
    PinMode,            // Set pinMode [pin] [INPUT/INPUT_PULLUP]
}

public class CodeBlock
{
    /// <summary>
    /// Walks the tree and copies pin assignments from each top-level Motor Init block to every Motor Control block referencing the same name.
    /// </summary>
    public static void ResolveMotorReferences(IList<CodeBlock> topLevelBlocks)
    {
        // Build name -> MotorInit lookup from the top-level blocks
        var motors = topLevelBlocks.Where(b => b.BlockType == CodeBlockType.MotorInit && !string.IsNullOrWhiteSpace(b.MotorName))
            .GroupBy(b => b.MotorName!).ToDictionary(g => g.Key, g => g.First());

        // Recurses into children, else-if branches and else children, so a Motor Control block
        // nested at any depth is resolved, while the Motor Init lookup only sees top-level blocks.
        void Walk(IEnumerable<CodeBlock> blocks)
        {
            foreach (var b in blocks)
            {
                // A name with no matching top-level Motor Init leaves this block's own pins
                // unchanged. When several Motor Init blocks share a name, the first in list order
                // wins.
                if (b.BlockType == CodeBlockType.MotorControl && !string.IsNullOrWhiteSpace(b.MotorName) && motors.TryGetValue(b.MotorName, out var src))
                {
                    b.MotorEnaPin = src.MotorEnaPin;
                    b.MotorIn1Pin = src.MotorIn1Pin;
                    b.MotorIn2Pin = src.MotorIn2Pin;
                }
                Walk(b.Children);
                Walk(b.ElseIfBranches);
                Walk(b.ElseChildren);
            }
        }
        // Mutates the blocks in place, so the copied pins persist on the Motor Control blocks
        // after this call returns.
        Walk(topLevelBlocks);
    }

    // Unique identifier for this block (used as the source id of generated instructions)
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public CodeBlockType BlockType { get; set; }
    public int Order { get; set; }           // Position within parent's children list
    public string? Comment { get; set; }     // # comment displayed above a block

    // Common fields
    public string? SelectedPin { get; set; } // Digital/analog pin name 
    /// <summary>
    /// AnalogWrite passes this value through unchanged; the 0–255 range is not enforced here.
    /// </summary>
    public int PwmValue { get; set; } = 128; // PWM duty 0–255 for AnalogWrite
    public PinState SelectedState { get; set; }  // For DigitalWrite: Low or High
    public Models.PinMode InputMode { get; set; } = Models.PinMode.InputPullup;
    public int DelayMs { get; set; } = 1000; // For Delay

    // If / While condition
    public string? ConditionPin { get; set; } = "D2"; // Pin to evaluate (for DigitalRead/AnalogRead)
    public PinState ConditionState { get; set; }      // For digital Low/High comparison
    public ConditionOperator ConditionOp { get; set; }
    /// <summary>
    /// The default of 512 sits at the midpoint of the 0–1023 analog range.
    /// </summary>
    public int ConditionValue { get; set; } = 512;    // For AnalogRead comparison (0–1023)
    public LogicOperator LogicOp { get; set; } = LogicOperator.And;
    public string? Condition2Pin { get; set; } = "D3"; // Second condition pin (for AND/OR)
    public PinState Condition2State { get; set; }
    public ConditionOperator Condition2Op { get; set; }
    public int Condition2Value { get; set; } = 512;
    public List<ConditionTerm> ExtraConditions { get; set; } = new();

    // For: repeat count
    public int RepeatCount { get; set; } = 10;

    // MapValue
    public string? MapSourcePin { get; set; } = "A0";
    /// <summary>
    /// Defaults map the full 10-bit analog range onto 8-bit PWM; for example, 512 maps to about
    /// 127.
    /// </summary>
    public int MapFromLow { get; set; } = 0;
    public int MapFromHigh { get; set; } = 1023;
    public int MapToLow { get; set; } = 0;
    public int MapToHigh { get; set; } = 255;
    public string? MapTargetPin { get; set; } = "D9";

    // MotorControl
    public string? MotorName { get; set; } = "motor1";
    public string? MotorEnaPin { get; set; } = "D5"; // ENA pin
    public string? MotorIn1Pin { get; set; } = "D6";
    public string? MotorIn2Pin { get; set; } = "D7";
    public int MotorSpeed { get; set; } = 255; // 0–255
    /// <summary>
    /// Passed as a string to MotorControl, so values other than these two go straight to the
    /// engine.
    /// </summary>
    public string? MotorDirection { get; set; } = "Forward"; // "Forward" or "Backward"

    // ServoWrite
    public string? ServoPin { get; set; } = "D9";
    /// <summary>
    /// The 0–180 range is not clamped here; ServoWrite receives the value as set.
    /// </summary>
    public int ServoAngle { get; set; } = 90; // 0–180

    // Serial
    public int SerialBaud { get; set; } = 9600;
    public string? SerialMessage { get; set; } = "";
    public string? SerialPin { get; set; }
    /// <summary>
    /// Selects whether the print blocks use SerialPin or SerialMessage; both Bluetooth print blocks
    /// read the same pair of fields.
    /// </summary>
    public bool SerialPrintPin { get; set; } = false; // false=message text, true=read pin value

    // Bluetooth
    public int BtBaud { get; set; } = 9600;
    public string BtTxPin { get; set; } = "D2";
    public string BtRxPin { get; set; } = "D3";

    // Ultrasonic
    public string? UltrasonicTrigPin { get; set; } = "D9";
    public string? UltrasonicEchoPin { get; set; } = "D10";

    // RGB LED (Write RGBW)
    public string? RgbRedPin { get; set; } = "D9";
    public string? RgbGreenPin { get; set; } = "D10";
    public string? RgbBluePin { get; set; } = "D11";
    public int RgbRedValue { get; set; } = 255;
    public int RgbGreenValue { get; set; } = 0;
    public int RgbBlueValue { get; set; } = 0;

    // Variables
    public string? VariableName { get; set; } = "myVar";
    public int VariableValue { get; set; } = 0;
    /// <summary>
    /// When true, SetVariable passes VariableSourcePin and the literal value is left for the engine
    /// to ignore.
    /// </summary>
    public bool VariableFromPin { get; set; } = false; // true = read from pin (A0/A1) instead of literal
    public string? VariableSourcePin { get; set; } = "A0";
    public bool UseVariableForValue { get; set; } = false;
    public string? ValueVariableName { get; set; } = "myVar";

    // Functions
    public string? FunctionName { get; set; } = "myFunc";

    // LCD
    public int LcdRow { get; set; } = 0;
    public int LcdCol { get; set; } = 0;
    public string? LcdText { get; set; } = "";
    /// <summary>
    /// When false, LcdPrint is given a null variable name and prints LcdText instead.
    /// </summary>
    public bool LcdPrintVar { get; set; } = false;
    public string? LcdVarName { get; set; } = "myVar";
    public bool LcdBacklightOn { get; set; } = true;
    public float LcdFontSize { get; set; } = 18f;
    public string LcdFontColor { get; set; } = "#44EE44";

    // --- Container-specific children ---
    public List<CodeBlock> Children { get; set; } = new();

    // If / else blocks: else branch children
    public List<CodeBlock> ElseChildren { get; set; } = new();

    /// <summary>
    /// Else-if branches: each has its own condition + children.
    /// </summary>
    public List<CodeBlock> ElseIfBranches { get; set; } = new();

    /// <summary>
    /// Any operator not listed falls back to "==" in display text.
    /// </summary>
    public static string OpSymbol(ConditionOperator op) =>
        op switch
        {
            ConditionOperator.Equal => "==",
            ConditionOperator.NotEqual => "!=",
            ConditionOperator.Greater => ">",
            ConditionOperator.Less => "<",
            ConditionOperator.GreaterOrEqual => ">=",
            ConditionOperator.LessOrEqual => "<=",
            _ => "==",
        };

    public string DisplayText => BlockType switch
    {
        CodeBlockType.WhenRun => "when run",
        CodeBlockType.DigitalWrite => $"set digital {SelectedPin} {SelectedState}",
        CodeBlockType.AnalogWrite => $"analogWrite {SelectedPin} = {PwmValue}",
        CodeBlockType.Delay => $"delay {DelayMs}ms",
        CodeBlockType.Forever => "forever",
        CodeBlockType.If => $"if {ConditionPin} {OpSymbol(ConditionOp)} ...",
        CodeBlockType.While => $"while {ConditionPin} {OpSymbol(ConditionOp)} ...",
        CodeBlockType.For => $"repeat {RepeatCount} times",
        CodeBlockType.MapValue => $"map {MapSourcePin} → {MapTargetPin}",
        CodeBlockType.MotorInit => $"Motor {MotorName}: ENA={MotorEnaPin} IN1={MotorIn1Pin} IN2={MotorIn2Pin}",
        CodeBlockType.MotorControl => $"motor({MotorName}) {MotorDirection} spd={MotorSpeed}",
        CodeBlockType.ServoWrite => $"servo {ServoPin}.write({ServoAngle}°)",
        CodeBlockType.SerialBegin => $"Serial.begin({SerialBaud})",
        CodeBlockType.SerialPrint => SerialPrintPin ? $"Serial.print({SerialPin})" : $"Serial.print(\"{SerialMessage}\")",
        CodeBlockType.SerialPrintln => SerialPrintPin ? $"Serial.println({SerialPin})" : $"Serial.println(\"{SerialMessage}\")",
        CodeBlockType.SerialRead => "Serial.read()",
        CodeBlockType.BluetoothBegin => $"bluetooth.begin({BtBaud})  TX:{BtTxPin} RX:{BtRxPin}",
        CodeBlockType.BluetoothPrint => SerialPrintPin ? $"bluetooth.print({SerialPin})" : $"bluetooth.print(\"{SerialMessage}\")",
        CodeBlockType.BluetoothPrintln => SerialPrintPin ? $"bluetooth.println({SerialPin})" : $"bluetooth.println(\"{SerialMessage}\")",
        CodeBlockType.BluetoothRead => "bluetooth.read()",
        CodeBlockType.UltrasonicRead => $"distance = ultrasonicRead(trig:{UltrasonicTrigPin}, echo:{UltrasonicEchoPin})",
        CodeBlockType.SetVariable => $"set {VariableName} = {(VariableFromPin ? VariableSourcePin : VariableValue.ToString())}",
        CodeBlockType.ChangeVariable => $"change {VariableName} by {VariableValue}",
        CodeBlockType.DefineFunction => $"function {FunctionName}",
        CodeBlockType.CallFunction => $"call {FunctionName}",
        CodeBlockType.RgbWrite => $"RGB({RgbRedPin},{RgbGreenPin},{RgbBluePin}) = R:{RgbRedValue} G:{RgbGreenValue} B:{RgbBlueValue}",
        CodeBlockType.AnalogRead => $"analogRead({SelectedPin}) → {VariableName}",
        CodeBlockType.LcdPrint => LcdPrintVar ? $"lcd({LcdRow},{LcdCol}).print({LcdVarName})" : $"lcd({LcdRow},{LcdCol}).print(\"{LcdText}\")",
        CodeBlockType.LcdClear => "lcd.clear()",
        CodeBlockType.LcdBacklight => $"lcd.{(LcdBacklightOn ? "backlight" : "noBacklight")}()",
        CodeBlockType.LcdSetFont => $"lcd.font(size:{LcdFontSize}, color:{LcdFontColor})",
        CodeBlockType.LcdSetCursor => $"lcd.setCursor(col:{LcdCol}, row:{LcdRow})",
        CodeBlockType.PinMode => $"pinMode({SelectedPin}, {(InputMode == Models.PinMode.InputPullup ? "INPUT_PULLUP" : "INPUT")})",
        _ => "unknown"
    };

    // Convert a CodeBlock tree to CodeInstructions for the simulation engine.
    private static List<CodeInstruction> ConvertChildren(List<CodeBlock> blocks) =>
        blocks.OrderBy(c => c.Order).Select(c => c.ToInstruction()).Where(i => i != null).Cast<CodeInstruction>().ToList();

    /// <summary>
    /// Returns null when a required pin is missing or the block type has no instruction, such as
    /// WhenRun and MotorInit; ConvertChildren drops those nulls, so such blocks vanish silently
    /// from the program.
    /// </summary>
    public CodeInstruction? ToInstruction()
    {
        // Children are converted for every block type, even ones that ignore them, and are ordered
        // by Order rather than by list position.
        var children = ConvertChildren(Children);
        // The main condition fields go through the factory methods, but the extra condition terms
        // are attached after the switch, below.
        var c = BlockType switch
        {
        CodeBlockType.DigitalWrite => SelectedPin != null ? CodeInstruction.DigitalWrite(SelectedPin, SelectedState) : null,
        CodeBlockType.AnalogWrite => SelectedPin != null ? CodeInstruction.AnalogWrite(SelectedPin, PwmValue) : null,
        CodeBlockType.Delay => CodeInstruction.Delay(DelayMs),
        CodeBlockType.Forever => CodeInstruction.Forever(children),
        CodeBlockType.If =>
            ConditionPin != null ? CodeInstruction.IfCondition(
                ConditionPin, ConditionState, ConditionOp, ConditionValue,
                LogicOp, Condition2Pin, Condition2State, Condition2Op, Condition2Value,
                children,
                ElseIfBranches.Select(b => new CodeInstruction
                {
                    Type = InstructionType.If,
                    ConditionPin = b.ConditionPin,
                    ConditionState = b.ConditionState,
                    ConditionOp = b.ConditionOp,
                    ConditionValue = b.ConditionValue,
                    LogicOp = b.LogicOp,
                    Condition2Pin = b.Condition2Pin,
                    Condition2State = b.Condition2State,
                    Condition2Op = b.Condition2Op,
                    Condition2Value = b.Condition2Value,
                    ExtraConditions = ConditionTerm.CloneAll(b.ExtraConditions),
                    Children = ConvertChildren(b.Children),
                }).ToList(),
                ConvertChildren(ElseChildren)
            ) : null,
        CodeBlockType.While => ConditionPin != null ? CodeInstruction.WhileLoop(ConditionPin, ConditionState, ConditionOp, ConditionValue, LogicOp, Condition2Pin, Condition2State, Condition2Op, Condition2Value, children) : null,
        CodeBlockType.For => CodeInstruction.ForLoop(RepeatCount, children),
        CodeBlockType.MapValue => MapSourcePin is not null && MapTargetPin is not null ? CodeInstruction.MapValue(MapSourcePin, MapFromLow, MapFromHigh, MapToLow, MapToHigh, MapTargetPin) : null,
        CodeBlockType.MotorControl => MotorEnaPin is not null && MotorIn1Pin is not null && MotorIn2Pin is not null ? CodeInstruction.MotorControl(MotorEnaPin, MotorIn1Pin, MotorIn2Pin, MotorSpeed, MotorDirection) : null,
        CodeBlockType.ServoWrite => ServoPin != null ? CodeInstruction.ServoWrite(ServoPin, ServoAngle) : null,
        CodeBlockType.SerialBegin => CodeInstruction.SerialBegin(SerialBaud),
        CodeBlockType.SerialPrint => CodeInstruction.SerialPrint(SerialMessage, SerialPin, SerialPrintPin, false),
        CodeBlockType.SerialPrintln => CodeInstruction.SerialPrint(SerialMessage, SerialPin, SerialPrintPin, true),
        CodeBlockType.SerialRead => CodeInstruction.SerialRead(),
        CodeBlockType.BluetoothBegin => CodeInstruction.BluetoothBegin(BtBaud, BtTxPin, BtRxPin),
        CodeBlockType.BluetoothPrint => CodeInstruction.BluetoothPrint(SerialMessage, SerialPin, SerialPrintPin, false),
        CodeBlockType.BluetoothPrintln => CodeInstruction.BluetoothPrint(SerialMessage, SerialPin, SerialPrintPin, true),
        CodeBlockType.BluetoothRead => CodeInstruction.BluetoothRead(),
        CodeBlockType.UltrasonicRead => UltrasonicTrigPin != null && UltrasonicEchoPin != null ? CodeInstruction.UltrasonicRead(UltrasonicTrigPin, UltrasonicEchoPin) : null,
        CodeBlockType.SetVariable => CodeInstruction.SetVariable(VariableName, VariableValue, VariableFromPin, VariableSourcePin),
        CodeBlockType.ChangeVariable => CodeInstruction.ChangeVariable(VariableName, VariableValue),
        CodeBlockType.DefineFunction => CodeInstruction.DefineFunction(FunctionName, children),
        CodeBlockType.CallFunction => CodeInstruction.CallFunction(FunctionName),
        CodeBlockType.RgbWrite => RgbRedPin is not null && RgbGreenPin is not null && RgbBluePin is not null ? CodeInstruction.RgbWrite(RgbRedPin, RgbGreenPin, RgbBluePin, RgbRedValue, RgbGreenValue, RgbBlueValue) : null,
        CodeBlockType.AnalogRead => SelectedPin != null ? CodeInstruction.AnalogRead(SelectedPin, VariableName) : null,
        CodeBlockType.LcdPrint => CodeInstruction.LcdPrint(LcdRow, LcdCol, LcdText, LcdPrintVar, LcdPrintVar ? LcdVarName : null),
        CodeBlockType.LcdClear => CodeInstruction.LcdClear(),
        CodeBlockType.LcdBacklight => CodeInstruction.LcdBacklight(LcdBacklightOn),
        CodeBlockType.LcdSetFont => CodeInstruction.LcdSetFont(LcdFontSize, LcdFontColor),
        CodeBlockType.LcdSetCursor => CodeInstruction.LcdSetCursor(LcdRow, LcdCol),
        CodeBlockType.PinMode => SelectedPin != null ? CodeInstruction.SetPinMode(SelectedPin, InputMode) : null,
        _ => null!,
        };
        // Post-processing applies only to a produced instruction. A skipped block contributes
        // nothing, not even its id.
        if (c != null)
        {
            // The instruction keeps the block's Id, so execution can be traced back to the block
            // that produced it.
            c.SourceBlockId = Id;
            // Extra conditions are cloned rather than shared, so editing the block after
            // conversion does not change a running program. Else-if branches clone their own terms
            // inside the If case.
            if (c.Type is InstructionType.If or InstructionType.While)
                c.ExtraConditions = ConditionTerm.CloneAll(ExtraConditions);
            // Applied to every instruction type when set, so the engine decides which value the
            // variable replaces.
            if (UseVariableForValue)
            {
                c.UseVariableForValue = true;
                c.ValueVariableName = ValueVariableName;
            }
        }
        return c;
    }
}
