/*
 * Holds one visual program block: a group of fields for each block kind, plus nested lists that
 * make blocks into a tree of bodies, else-if branches and else bodies. DisplayText builds the
 * editor label from the fields that matter for the block's kind. ToInstruction turns the block,
 * and recursively its children sorted by Order, into a CodeInstruction for the simulator. It
 * returns null for kinds it does not convert or when a required pin is null.
 * ResolveMotorReferences must run on the top-level list before ToInstruction, because it rewrites
 * motor control pins in place and ToInstruction reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaRex.Models;

namespace CylaRex.Engine;

/// <summary>
/// Visual programming block (Scratch-like) representing an Arduino instruction.
/// Convert to CodeInstruction for the simulator.
/// </summary>
public class CodeBlock
{
    /// <summary>
    /// A new Guid string is made for each instance. ToInstruction copies it into SourceBlockId so a
    /// running instruction can be traced back to the block that produced it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Chooses which of the many fields below are read by DisplayText and ToInstruction. Fields
    /// that belong to other kinds are kept but ignored.
    /// </summary>
    public CodeBlockType BlockType { get; set; }

    // Execution control
    public int Order { get; set; } // Position in the chain (0, 1, 2...)

    // Comment (only for comment blocks)
    public string Comment { get; set; }

    /// <summary>Optional comment attached to an else-if branch.</summary>
    public string ElseComment { get; set; }

    // Pin selected (D0-D13, A0-A5)
    public string SelectedPin { get; set; }

    // State for digitalWrite
    public PinState SelectedState { get; set; }

    // PWM value 0-255 (for analogWrite)
    public int PwmValue { get; set; } = 128;

    // Input mode for pinMode
    public PinMode InputMode { get; set; } = PinMode.InputPullup;

    // Delay in ms
    public int DelayMs { get; set; } = 1000;

    // Condition for if / while
    public string ConditionPin { get; set; } = "D2";
    /// <summary>
    /// ConditionState and ConditionValue are both handed to the if/while factories along with
    /// ConditionOp. This class does not pick between them.
    /// </summary>
    public PinState ConditionState { get; set; }
    public ConditionOperator ConditionOp { get; set; }
    public int ConditionValue { get; set; } = 0;

    // Second condition (optional) — for compound conditions
    public LogicOperator LogicOp { get; set; }
    public string Condition2Pin { get; set; } = "D3";
    public PinState Condition2State { get; set; }
    public ConditionOperator Condition2Op { get; set; }
    public int Condition2Value { get; set; } = 0;
    /// <summary>
    /// Optional variable names for the two comparisons. ToInstruction copies them onto If and While
    /// instructions after the factory call. Else-if branches copy them inside their own
    /// initializer.
    /// </summary>
    public string ConditionValueVar { get; set; }
    public string Condition2ValueVar { get; set; }

    // Repeat count (for)
    public int RepeatCount { get; set; } = 10;

    // Map value
    public string MapSourcePin { get; set; } = "A0";
    /// <summary>
    /// The source and target ranges are passed to CodeInstruction.MapValue unchanged. With the
    /// defaults, the range 0–1023 is handed on together with 0–255, and nothing is clamped or
    /// checked here.
    /// </summary>
    public int MapFromLow { get; set; } = 0;
    public int MapFromHigh { get; set; } = 1023;
    public int MapToLow { get; set; } = 0;
    public int MapToHigh { get; set; } = 255;
    public string MapTargetPin { get; set; } = "D9";

    // Motor
    public string MotorName { get; set; } = "motor1";
    /// <summary>
    /// Defaults only. For a MotorControl block, ResolveMotorReferences overwrites these three pins
    /// with those of the MotorInit block of the same name, when one exists at top level.
    /// </summary>
    public string MotorEnaPin { get; set; } = "D5";
    public string MotorIn1Pin { get; set; } = "D6";
    public string MotorIn2Pin { get; set; } = "D7";
    /// <summary>
    /// Passed straight to CodeInstruction.MotorControl together with MotorDirection. The text is
    /// not validated here.
    /// </summary>
    public int MotorSpeed { get; set; } = 255;
    public string MotorDirection { get; set; } = "Forward";

    // Resolve motor control blocks by looking up their matching motor init block.
    // This removes the constraint of visual ordering between "create motor" and "use motor".
    public static void ResolveMotorReferences(System.Collections.Generic.IList<CodeBlock> topLevelBlocks)
    {
        // Indexes motor setup blocks by name, using only the top-level list, so a MotorInit nested
        // inside another block is never found. Names are compared case-sensitively. If two setups
        // share a name, the first in list order wins. Blank names are skipped.
        var motors = topLevelBlocks
            .Where(b => b.BlockType == CodeBlockType.MotorInit && !string.IsNullOrWhiteSpace(b.MotorName))
            .GroupBy(b => b.MotorName)
            .ToDictionary(g => g.Key, g => g.First());

        // Depth-first recursive walk that changes the blocks in place rather than building copies.
        // A MotorControl block whose name has no matching setup keeps its own pins.
        void Walk(System.Collections.Generic.IEnumerable<CodeBlock> blocks)
        {
            foreach (var b in blocks)
            {
                // Only control blocks with a non-blank name that matches a known setup are
                // patched.
                if (b.BlockType == CodeBlockType.MotorControl &&
                    !string.IsNullOrWhiteSpace(b.MotorName) &&
                    motors.TryGetValue(b.MotorName, out var motor))
                {
                    b.MotorEnaPin = motor.MotorEnaPin;
                    b.MotorIn1Pin = motor.MotorIn1Pin;
                    b.MotorIn2Pin = motor.MotorIn2Pin;
                }
                // Recurses into all three nested lists. Else-if branches are CodeBlocks
                // themselves, so their children are reached through the walk at the next level.
                Walk(b.Children);
                Walk(b.ElseIfBranches);
                Walk(b.ElseChildren);
            }
        }
        // Starts at the top level, so top-level control blocks are patched too, not just nested
        // ones.
        Walk(topLevelBlocks);
    }

    // Servo
    public string ServoPin { get; set; } = "D9";
    /// <summary>
    /// Passed to CodeInstruction.ServoWrite as is. No range is applied here.
    /// </summary>
    public int ServoAngle { get; set; } = 90;

    // Serial
    public int SerialBaud { get; set; } = 9600;
    public string SerialMessage { get; set; } = "";
    /// <summary>
    /// Shared by the Bluetooth print blocks. Both DisplayText and ToInstruction read SerialMessage,
    /// SerialPin and SerialPrintPin for BluetoothPrint and BluetoothPrintln.
    /// </summary>
    public string SerialPin { get; set; }
    /// <summary>
    /// When true, the label and the instruction are built around SerialPin instead of
    /// SerialMessage. Both values are always passed to the instruction factory.
    /// </summary>
    public bool SerialPrintPin { get; set; } // Print pin value instead of message

    // Bluetooth (SoftwareSerial HC-05 on virtual D2/D3)
    public int BtBaud { get; set; } = 9600;
    /// <summary>
    /// Both pins and BtBaud go to CodeInstruction.BluetoothBegin and appear in the label.
    /// </summary>
    public string BtTxPin { get; set; } = "D2";
    public string BtRxPin { get; set; } = "D3";

    // LED Matrix 8x8 (MAX7219): 8 rows as hex bytes.
    // Default heart: 0066 FFFF 7E3C 1800
    public string MatrixRows { get; set; } = "0066FFFF7E3C1800";
    /// <summary>
    /// Sent in the instruction's SerialMessage slot, with null turned into an empty string.
    /// MatrixSpeed travels in the DelayMs slot.
    /// </summary>
    public string MatrixText { get; set; } = "HI";
    public int MatrixSpeed { get; set; } = 100;
    /// <summary>
    /// Sent in the instruction's PwmValue slot. No range is applied here.
    /// </summary>
    public int MatrixBrightness { get; set; } = 8;
    /// <summary>
    /// The three matrix pins are joined into one comma-separated text in DIN, CS, CLK order, e.g.
    /// "D12,D10,D11" with the defaults, and sent in SerialMessage.
    /// </summary>
    public string MatrixDinPin { get; set; } = "D12";
    public string MatrixCsPin { get; set; } = "D10";
    public string MatrixClkPin { get; set; } = "D11";
    /// <summary>
    /// Sent as LcdCol, while MatrixY is sent as LcdRow. The dot's on/off state comes from
    /// SelectedState.
    /// </summary>
    public int MatrixX { get; set; }
    public int MatrixY { get; set; }

    // WiFi + web control (ESP32/ESP8266 access point — visual lab only)
    public string WifiName { get; set; } = "ArdSim";
    public string WifiPassword { get; set; } = "12345678";
    /// <summary>
    /// Shown in the page labels for web controls and web value displays. A WebShow block with a
    /// blank name produces no instruction.
    /// </summary>
    public string WebName { get; set; } = "LED"; // variable name shown in UI (letters/digits/_)
    /// <summary>
    /// Builds the pseudo-pin key for a web control by prefixing "WEB:" to the name, e.g. "LED"
    /// gives "WEB:LED".
    /// </summary>
    public static string WebPin(string name) => $"WEB:{name}";

    // Kind of web control
    public WebControlKind WebKind { get; set; } = WebControlKind.Switch;

    // Web page value display
    public string WebSource { get; set; } // variable/pin whose value page.show renders

    // Ultrasonic input
    public string UltrasonicTrigPin { get; set; } = "D9";
    /// <summary>
    /// Both ultrasonic pins must be non-null, or ToInstruction returns null for the block.
    /// </summary>
    public string UltrasonicEchoPin { get; set; } = "D10";

    // RGB LED (or 3 PWM pins)
    public string RgbRedPin { get; set; } = "D9";
    public string RgbGreenPin { get; set; } = "D10";
    public string RgbBluePin { get; set; } = "D11";
    /// <summary>
    /// The colour values go to CodeInstruction.RgbWrite exactly as set, with no clamping to 0–255
    /// here.
    /// </summary>
    public int RgbRedValue { get; set; } = 255;
    public int RgbGreenValue { get; set; } = 0;
    public int RgbBlueValue { get; set; } = 0;

    // Variable assignment (int myVar = value)
    public string VariableName { get; set; } = "myVar";
    /// <summary>
    /// Read by several kinds: the value for SetVariable, the step for ChangeVariable, the fill
    /// value for ArrayCreate and the stored value for ArraySet.
    /// </summary>
    public int VariableValue { get; set; } = 0;
    /// <summary>
    /// Used by both SetVariable and ArraySet. When true, their labels show VariableSourcePin
    /// instead of the number.
    /// </summary>
    public bool VariableFromPin { get; set; } = false; // Read from pin instead of number
    /// <summary>
    /// Passed only to CodeInstruction.SetVariable together with VariableOperand. No other kind
    /// reads either field.
    /// </summary>
    public string VariableOp { get; set; } // "+", "-", "*", "/", "%"
    public string VariableSourcePin { get; set; } = "A0"; // Source pin to read
    public string VariableOperand { get; set; } = "1"; // Additional operand
    // 2D arrays
    public const int ArrayMaxSide = 16;
    public string ArrayName { get; set; } = "grid";
    /// <summary>
    /// ArrayRows and ArrayCols are clamped to 1..ArrayMaxSide only when the instruction is built,
    /// so 0 becomes 1 and 40 becomes 16. The label still shows the unclamped numbers.
    /// </summary>
    public int ArrayRows { get; set; } = 5;
    public int ArrayCols { get; set; } = 8;
    /// <summary>
    /// Kept as text so that either a number or a variable name can be given. ArraySet and ArrayGet
    /// pass ArrayRow and ArrayCol through unparsed.
    /// </summary>
    public string ArrayRow { get; set; } = "0"; // literal or variable name
    public string ArrayCol { get; set; } = "0";

    // Custom function
    public string FunctionName { get; set; } = "myFunc";

    // I2C LCD
    public string LcdText { get; set; } = "";       // text printed
    /// <summary>
    /// LcdRow and LcdCol are shared by LcdPrint and LcdSetCursor. The cursor label lists the column
    /// first, while the print label lists the row first.
    /// </summary>
    public int LcdRow { get; set; } = 0;            // row (0-based)
    public int LcdCol { get; set; } = 0;            // column (0-based)
    /// <summary>
    /// Passed to the instruction only when LcdPrintVar is true. Otherwise null is sent in its
    /// place.
    /// </summary>
    public string LcdVarName { get; set; } = "myVar";
    public bool LcdPrintVar { get; set; } = false;  // print variable instead of text
    public bool LcdBacklightOn { get; set; } = true;
    /// <summary>
    /// LcdFontSize and LcdFontColor go to CodeInstruction.LcdSetFont unchanged. The colour text is
    /// not parsed here.
    /// </summary>
    public float LcdFontSize { get; set; } = 18f;
    public string LcdFontColor { get; set; } = "#44EE44";

    // Write value to any pin from variable
    public bool UseVariableForValue { get; set; } = false; // Use variable for value instead of number
    /// <summary>
    /// When UseVariableForValue is set, this name is copied onto whatever instruction the block
    /// produces, whatever its kind.
    /// </summary>
    public string ValueVariableName { get; set; } = "myVar";

    // Children (blocks inside forever / if / while / for)
    public List<CodeBlock> Children { get; set; } = new();

    // Else-if branches
    public List<CodeBlock> ElseIfBranches { get; set; } = new();

    // Else children (else block)
    public List<CodeBlock> ElseChildren { get; set; } = new();

    // Extra && / || condition terms for if / while
    public List<ConditionTerm> ExtraConditions { get; set; } = new();
    
    /// <summary>
    /// Block text displayed in the visual editor
    /// </summary>
    public string DisplayText
    {
        // Computed again on every read, so it always reflects the current field values.
        get
        {
            // If and While labels show only the first pin and operator followed by "...". Kinds
            // without a case, such as comment blocks, show "unknown".
            return BlockType switch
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
                CodeBlockType.MatrixDraw => $"matrix draw {MatrixRows}",
                CodeBlockType.MatrixDot => $"matrix dot ({MatrixX},{MatrixY}) {SelectedState}",
                CodeBlockType.MatrixText => $"matrix text \"{MatrixText}\"",
                CodeBlockType.MatrixClear => "matrix clear",
                CodeBlockType.MatrixInit => $"matrix DIN {MatrixDinPin} CS {MatrixCsPin} CLK {MatrixClkPin}",
                CodeBlockType.MatrixBrightness => $"matrix brightness {MatrixBrightness}",
                CodeBlockType.WifiStart => $"WiFi \"{WifiName}\"",
                CodeBlockType.WebControl => $"page {WebKind} \"{WebName}\"",
                CodeBlockType.WebShow => $"page show {WebName} = {WebSource}",
                CodeBlockType.ArrayCreate => $"array {ArrayName}[{ArrayRows}][{ArrayCols}] = {VariableValue}",
                CodeBlockType.ArraySet => $"{ArrayName}[{ArrayRow}][{ArrayCol}] = {(VariableFromPin ? VariableSourcePin : VariableValue.ToString())}",
                CodeBlockType.ArrayGet => $"{VariableName} = {ArrayName}[{ArrayRow}][{ArrayCol}]",
                CodeBlockType.PinMode => $"pinMode({SelectedPin}, {(InputMode == PinMode.InputPullup ? "INPUT_PULLUP" : "INPUT")})",
                _ => "unknown"
            };
        }
    }
    
    /// <summary>
    /// Any operator value not listed falls back to "==".
    /// </summary>
    public static string OpSymbol(ConditionOperator op) => op switch
    {
        ConditionOperator.Equal => "==",
        ConditionOperator.NotEqual => "!=",
        ConditionOperator.Greater => ">",
        ConditionOperator.Less => "<",
        ConditionOperator.GreaterOrEqual => ">=",
        ConditionOperator.LessOrEqual => "<=",
        _ => "=="
    };
    
    /// <summary>
    /// Convert visual block to simulator instruction.
    /// </summary>
    public CodeInstruction? ToInstruction()
    {
        // Process children with Order
        var processedChildren = ConvertChildren(Children);

        // A failing when-guard, such as DigitalWrite with a null SelectedPin, falls through to the
        // default arm and yields null, and MotorInit and WhenRun have no arm at all, so such
        // blocks produce no instruction. Else-if branches are converted in list order without
        // sorting by Order, and each branch becomes an If instruction carrying its own condition.
        var instr = BlockType switch
        {
            CodeBlockType.DigitalWrite when SelectedPin != null => CodeInstruction.DigitalWrite(SelectedPin, SelectedState),
            CodeBlockType.AnalogWrite when SelectedPin != null => CodeInstruction.AnalogWrite(SelectedPin, PwmValue),
            CodeBlockType.Delay => CodeInstruction.Delay(DelayMs),
            CodeBlockType.Forever => CodeInstruction.Forever(processedChildren),
            CodeBlockType.If when ConditionPin != null => CodeInstruction.IfCondition(
                ConditionPin, ConditionState, ConditionOp, ConditionValue,
                LogicOp, Condition2Pin, Condition2State, Condition2Op, Condition2Value,
                processedChildren,
                ElseIfBranches.Select(b => new CodeInstruction {
                    Type = InstructionType.If,
                    ConditionPin = b.ConditionPin, ConditionState = b.ConditionState,
                    ConditionOp = b.ConditionOp, ConditionValue = b.ConditionValue,
                    LogicOp = b.LogicOp, Condition2Pin = b.Condition2Pin,
                    Condition2State = b.Condition2State, Condition2Op = b.Condition2Op,
                    Condition2Value = b.Condition2Value,
                    ConditionValueVar = b.ConditionValueVar,
                    Condition2ValueVar = b.Condition2ValueVar,
                    ExtraConditions = ConditionTerm.CloneAll(b.ExtraConditions),
                    Children = ConvertChildren(b.Children),
                }).ToList(),
                ConvertChildren(ElseChildren)
            ),
            CodeBlockType.While when ConditionPin != null => CodeInstruction.WhileLoop(
                ConditionPin, ConditionState, ConditionOp, ConditionValue,
                LogicOp, Condition2Pin, Condition2State, Condition2Op, Condition2Value,
                processedChildren
            ),
            CodeBlockType.For => CodeInstruction.ForLoop(RepeatCount, processedChildren),
            CodeBlockType.MapValue when MapSourcePin != null && MapTargetPin != null =>
                CodeInstruction.MapValue(MapSourcePin, MapFromLow, MapFromHigh, MapToLow, MapToHigh, MapTargetPin),
            CodeBlockType.MotorControl when MotorEnaPin != null && MotorIn1Pin != null && MotorIn2Pin != null =>
                CodeInstruction.MotorControl(MotorEnaPin, MotorIn1Pin, MotorIn2Pin, MotorSpeed, MotorDirection),
            CodeBlockType.ServoWrite when ServoPin != null =>
                CodeInstruction.ServoWrite(ServoPin, ServoAngle),
            CodeBlockType.SerialBegin => CodeInstruction.SerialBegin(SerialBaud),
            CodeBlockType.SerialPrint => CodeInstruction.SerialPrint(SerialMessage, SerialPin, SerialPrintPin, newline: false),
            CodeBlockType.SerialPrintln => CodeInstruction.SerialPrint(SerialMessage, SerialPin, SerialPrintPin, newline: true),
            CodeBlockType.SerialRead => CodeInstruction.SerialRead(),
            CodeBlockType.BluetoothBegin => CodeInstruction.BluetoothBegin(BtBaud, BtTxPin, BtRxPin),
            CodeBlockType.BluetoothPrint => CodeInstruction.BluetoothPrint(SerialMessage, SerialPin, SerialPrintPin, newline: false),
            CodeBlockType.BluetoothPrintln => CodeInstruction.BluetoothPrint(SerialMessage, SerialPin, SerialPrintPin, newline: true),
            CodeBlockType.BluetoothRead => CodeInstruction.BluetoothRead(),
            CodeBlockType.UltrasonicRead when UltrasonicTrigPin != null && UltrasonicEchoPin != null =>
                CodeInstruction.UltrasonicRead(UltrasonicTrigPin, UltrasonicEchoPin),
            CodeBlockType.SetVariable => CodeInstruction.SetVariable(VariableName, VariableValue, VariableFromPin, VariableSourcePin, VariableOp, VariableOperand),
            CodeBlockType.ChangeVariable => CodeInstruction.ChangeVariable(VariableName, VariableValue),
            CodeBlockType.DefineFunction => CodeInstruction.DefineFunction(FunctionName, processedChildren),
            CodeBlockType.CallFunction => CodeInstruction.CallFunction(FunctionName),
            CodeBlockType.RgbWrite when RgbRedPin != null && RgbGreenPin != null && RgbBluePin != null =>
                CodeInstruction.RgbWrite(RgbRedPin, RgbGreenPin, RgbBluePin, RgbRedValue, RgbGreenValue, RgbBlueValue),
            CodeBlockType.AnalogRead when SelectedPin != null =>
                CodeInstruction.AnalogRead(SelectedPin, VariableName),
            CodeBlockType.LcdPrint =>
                CodeInstruction.LcdPrint(LcdRow, LcdCol, LcdText, LcdPrintVar, LcdPrintVar ? LcdVarName : null),
            CodeBlockType.LcdClear => CodeInstruction.LcdClear(),
            CodeBlockType.LcdBacklight => CodeInstruction.LcdBacklight(LcdBacklightOn),
            CodeBlockType.LcdSetFont => CodeInstruction.LcdSetFont(LcdFontSize, LcdFontColor),
            CodeBlockType.LcdSetCursor => CodeInstruction.LcdSetCursor(LcdRow, LcdCol),
            CodeBlockType.PinMode when SelectedPin != null => CodeInstruction.SetPinMode(SelectedPin, InputMode),
            CodeBlockType.WebShow when !string.IsNullOrWhiteSpace(WebName) =>
                CodeInstruction.WebShow(WebName, WebSource),
            CodeBlockType.MatrixDraw => new CodeInstruction { Type = InstructionType.MatrixDraw, SerialMessage = MatrixRows },
            CodeBlockType.MatrixDot => new CodeInstruction { Type = InstructionType.MatrixDot, LcdCol = MatrixX, LcdRow = MatrixY, State = SelectedState },
            CodeBlockType.MatrixText => new CodeInstruction { Type = InstructionType.MatrixText, SerialMessage = MatrixText ?? "", DelayMs = MatrixSpeed },
            CodeBlockType.MatrixClear => new CodeInstruction { Type = InstructionType.MatrixClear },
            CodeBlockType.MatrixBrightness => new CodeInstruction { Type = InstructionType.MatrixBrightness, PwmValue = MatrixBrightness },
            CodeBlockType.MatrixInit => new CodeInstruction { Type = InstructionType.MatrixInit, SerialMessage = $"{MatrixDinPin},{MatrixCsPin},{MatrixClkPin}" },
            CodeBlockType.ArrayCreate when !string.IsNullOrWhiteSpace(ArrayName) => new CodeInstruction
            {
                Type = InstructionType.ArrayCreate,
                ArrayName = ArrayName, ArrayRows = Math.Clamp(ArrayRows, 1, ArrayMaxSide),
                ArrayCols = Math.Clamp(ArrayCols, 1, ArrayMaxSide), VariableValue = VariableValue
            },
            CodeBlockType.ArraySet when !string.IsNullOrWhiteSpace(ArrayName) => new CodeInstruction
            {
                Type = InstructionType.ArraySet,
                ArrayName = ArrayName, ArrayRow = ArrayRow, ArrayCol = ArrayCol,
                VariableValue = VariableValue, VariableFromPin = VariableFromPin,
                VariableSourcePin = VariableSourcePin
            },
            CodeBlockType.ArrayGet when !string.IsNullOrWhiteSpace(ArrayName) && !string.IsNullOrWhiteSpace(VariableName) => new CodeInstruction
            {
                Type = InstructionType.ArrayGet, ArrayName = ArrayName,
                ArrayRow = ArrayRow, ArrayCol = ArrayCol, VariableName = VariableName
            },
            _ => null as CodeInstruction,
        };
        // Extra settings that the factory methods do not take are applied here, after
        // construction.
        if (instr is not null)
        {
            // Set on every instruction this block produces. Else-if branch instructions are built
            // in the initializer above and do not get it.
            instr.SourceBlockId = Id;
            // Extra condition terms and variable comparisons for if / while
            if (instr.Type == InstructionType.If || instr.Type == InstructionType.While)
            {
                // The If and While factories do not receive the extra condition terms or the
                // variable comparisons, so they are attached here. Without this step, only the two
                // basic comparisons would reach the simulator.
                instr.ExtraConditions = ConditionTerm.CloneAll(ExtraConditions);
                instr.ConditionValueVar = ConditionValueVar;
                instr.Condition2ValueVar = Condition2ValueVar;
            }
            // Value taken from a user variable at runtime
            if (UseVariableForValue)
            {
                // Applies to every instruction kind, because this flag is checked regardless of
                // BlockType.
                instr.UseVariableForValue = true;
                instr.ValueVariableName = ValueVariableName;
            }
        }
        // Returns null for unsupported kinds or missing required fields. Callers that go through
        // ConvertChildren never see these nulls.
        return instr;
    }

    /// <summary>Convert block list (sorted by Order) to CodeInstruction list.</summary>
    static List<CodeInstruction> ConvertChildren(List<CodeBlock> blocks)
    {
        // OrderBy is a stable sort, so blocks with equal Order keep their list order. Blocks with
        // Order 2, 0, 1 run as 0, 1, 2. Blocks that convert to null are dropped rather than left
        // as gaps, and each child converts its own children recursively.
        return blocks.OrderBy(c => c.Order)
                     .Select(c => c.ToInstruction())
                     .Where(i => i is not null).Cast<CodeInstruction>()
                     .ToList();
    }
}
