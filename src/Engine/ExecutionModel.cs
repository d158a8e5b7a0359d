/*
 * Describes an instruction tree in which every CodeInstruction is one flat record: a Type plus
 * fields for every kind of instruction. Only the fields belonging to its Type are filled, and the
 * rest keep their defaults. Control flow nests through Children, with If also using ElseIfBranches
 * and ElseChildren, while a function definition keeps its body in Children and CallFunction
 * carries only the name. A condition is a first term, an optional second term joined by LogicOp,
 * then extra ConditionTerm rows filtered through ConditionTerm.Active. The static factories fill
 * the fields for each kind and clamp some of the ranges.
 */
namespace CylaRex.Engine;

/// <summary>
/// A single extra condition row, beyond the instruction's own first and second
/// conditions. Lives on the instruction itself (CodeInstruction.ExtraConditions).
/// Capped at MaxExtra below.
/// </summary>
public class ConditionTerm
{
    /// <summary>Maximum number of extra condition terms.</summary>
    public const int MaxExtra = 4;

    /// <summary>
    /// New rows join with And by default. A row whose LogicOp is set to None is dropped by Active
    /// even if it names a pin.
    /// </summary>
    public LogicOperator LogicOp { get; set; } = LogicOperator.And;
    /// <summary>
    /// The "D4" default means a freshly added row already names a pin, so it passes Active's
    /// non-null Pin test straight away.
    /// </summary>
    public string Pin { get; set; } = "D4";
    public Models.PinState State { get; set; }
    public ConditionOperator Op { get; set; }
    public int Value { get; set; }
    public string? ValueVar { get; set; }

    /// <summary>
    /// A shallow copy is enough here because every field is a value type, enum or immutable string,
    /// so the clone shares nothing that can be changed.
    /// </summary>
    public ConditionTerm Clone() => (ConditionTerm)MemberwiseClone();

    /// <summary>
    /// Never returns null: a null source yields a new empty list. Each term is cloned, so editing
    /// the copied rows leaves the original instruction's rows untouched.
    /// </summary>
    public static List<ConditionTerm> CloneAll(IEnumerable<ConditionTerm>? src)
        => src?.Select(t => t.Clone()).ToList() ?? new List<ConditionTerm>();

    /// <summary>Extra terms in effect: none unless the instruction joins a second
    /// condition with a logic operator; otherwise those with both LogicOp and Pin set.</summary>
    public static IEnumerable<ConditionTerm> Active(LogicOperator logicOp, string? pin2, IEnumerable<ConditionTerm>? extras)
        => logicOp == LogicOperator.None || pin2 == null || extras == null
            ? Enumerable.Empty<ConditionTerm>()
            : extras.Where(t => t.LogicOp != LogicOperator.None && t.Pin != null);
}

/// <summary>
/// Represents a single instruction in the execution model.
/// </summary>
public class CodeInstruction
{
    /// <summary>
    /// Type decides which of the following field groups apply. The factories set only their own
    /// group, and fields of other groups keep their defaults, which a reader of the wrong Type
    /// would silently pick up.
    /// </summary>
    public InstructionType Type { get; set; }

    // For DigitalWrite, DigitalRead, AnalogWrite, AnalogRead, PinMode
    public string? PinName { get; set; }

    /// <summary>
    /// State is set by the DigitalWrite factory and PinMode by SetPinMode; both share PinName.
    /// </summary>
    public Models.PinState State { get; set; }
    public Models.PinMode PinMode { get; set; }

    // For Delay
    public int DelayMs { get; set; }

    // For For loop
    public int RepeatCount { get; set; }

    // For AnalogWrite — PWM duty (0-255).
    public int PwmValue { get; set; } = 128;

    // For map() — maps a source pin's value from one range into another,
    // written to the target pin.
    public string? MapSourcePin { get; set; }
    /// <summary>
    /// Together with the defaults below, a new instruction describes a 0-1023 source range narrowed
    /// to 0-255. MapValue copies all four bounds as given, with no clamping and no check that low
    /// and high differ.
    /// </summary>
    public int MapFromLow { get; set; }
    public int MapFromHigh { get; set; } = 1023;
    public int MapToLow { get; set; }
    public int MapToHigh { get; set; } = 255;
    public string? MapTargetPin { get; set; }

    // For motor control — enable/IN1/IN2 pin names, speed 0-255,
    // direction Forward/Reverse.
    public string? MotorEnaPin { get; set; }
    public string? MotorIn1Pin { get; set; }
    public string? MotorIn2Pin { get; set; }
    /// <summary>
    /// Defaults to full speed. The MotorControl factory clamps speed into 0-255 but passes the
    /// direction string through unchecked.
    /// </summary>
    public int MotorSpeed { get; set; } = 255;
    public string MotorDirection { get; set; } = "Forward";

    // For servo write — angle 0-180.
    public string? ServoPin { get; set; }
    /// <summary>
    /// Defaults to the midpoint angle. ServoWrite clamps, so 200 is stored as 180 and -5 as 0.
    /// </summary>
    public int ServoAngle { get; set; } = 90;

    // For serial begin/print/read.
    public int SerialBaud { get; set; } = 9600;
    /// <summary>
    /// SerialPrint and BluetoothPrint pass their nullable message argument straight in, so code
    /// reading this field should allow for null as well as the empty default.
    /// </summary>
    public string SerialMessage { get; set; } = "";
    public string? SerialPin { get; set; }
    /// <summary>
    /// When true, the value of SerialPin is printed with the message; WebShow always sets it.
    /// </summary>
    public bool SerialPrintPin { get; set; }
    public bool SerialNewline { get; set; }

    // For Bluetooth begin — baud rate and TX/RX pins. Bluetooth print reuses
    // the serial message fields above.
    public int BtBaud { get; set; } = 9600;
    /// <summary>
    /// BluetoothBegin copies the TX and RX pins as given, and either one may be null.
    /// </summary>
    public string? BtTxPin { get; set; }
    public string? BtRxPin { get; set; }

    // For ultrasonic read — trigger and echo pins.
    public string? UltrasonicTrigPin { get; set; }
    public string? UltrasonicEchoPin { get; set; }

    // For variables set/change.
    public string? VariableName { get; set; }
    public int VariableValue { get; set; }
    /// <summary>
    /// When true, the value is taken from VariableSourcePin rather than from VariableValue.
    /// </summary>
    public bool VariableFromPin { get; set; }
    public string? VariableSourcePin { get; set; }
    /// <summary>
    /// Kept as text with a default of "1", and set together with VariableOp by SetVariable.
    /// </summary>
    public string VariableOperand { get; set; } = "1";

    // For rgb write — one value (0-255) per color pin.
    public string? RgbRedPin { get; set; }
    public string? RgbGreenPin { get; set; }
    public string? RgbBluePin { get; set; }
    /// <summary>
    /// RgbWrite clamps each channel into 0-255, so an input of 300 is stored as 255. Setting these
    /// properties directly bypasses the clamp.
    /// </summary>
    public int RgbRedValue { get; set; }
    public int RgbGreenValue { get; set; }
    public int RgbBlueValue { get; set; }

    // For LCD print/clear/backlight/font/cursor.
    public int LcdRow { get; set; }
    /// <summary>
    /// The 0-3 row and 0-19 column limits are applied only by LcdPrint and LcdSetCursor, not when
    /// these properties are assigned directly.
    /// </summary>
    public int LcdCol { get; set; }
    public string LcdText { get; set; } = "";
    public bool LcdPrintVar { get; set; }
    public string? LcdVarName { get; set; }
    public bool LcdBacklightOn { get; set; } = true;
    /// <summary>
    /// Font size and colour keep these defaults until an LcdSetFont instruction sets them; the
    /// factory does no range or format check.
    /// </summary>
    public float LcdFontSize { get; set; } = 18f;
    public string LcdFontColor { get; set; } = "#44EE44";

    // For ArrayDefine/ArrayGet/ArraySet.
    public string? ArrayName { get; set; }
    /// <summary>
    /// A new array defaults to one row and one column.
    /// </summary>
    public int ArrayRows { get; set; } = 1;
    public int ArrayCols { get; set; } = 1;
    /// <summary>
    /// Indices are held as text, each defaulting to "0".
    /// </summary>
    public string ArrayRow { get; set; } = "0";
    public string ArrayCol { get; set; } = "0";
    public string? SourceBlockId { get; set; }
    public bool UseVariableForValue { get; set; }
    public string? ValueVariableName { get; set; }

    // For variables set — optional operator; null means plain assignment.
    public string? VariableOp { get; set; }

    // For DefineFunction/CallFunction —
    // body instructions live on the definition's own Children list.
    public string? FunctionName { get; set; }

    // Conditions (if/while) - primary condition, optionally joined by LogicOp
    // to a second condition.
    public string? ConditionPin { get; set; }
    /// <summary>
    /// These fields, with ConditionPin, form the first condition; the Condition2 fields mirror them
    /// for the second.
    /// </summary>
    public Models.PinState ConditionState { get; set; }
    public ConditionOperator ConditionOp { get; set; }
    public int ConditionValue { get; set; }
    /// <summary>
    /// When LogicOp is None or Condition2Pin is null, Active returns no extra rows, so
    /// ExtraConditions only count once a second condition is joined.
    /// </summary>
    public LogicOperator LogicOp { get; set; }
    public string? Condition2Pin { get; set; }
    public Models.PinState Condition2State { get; set; }
    public ConditionOperator Condition2Op { get; set; }
    public int Condition2Value { get; set; }

    /// <summary>Variable-name variant of ConditionValue / Condition2Value.</summary>
    public string? ConditionValueVar { get; set; }
    /// <summary>
    /// Neither the IfCondition nor the WhileLoop factory sets these variable-name values, so
    /// callers assign them afterwards.
    /// </summary>
    public string? Condition2ValueVar { get; set; }

    /// <summary>Extra condition terms appended after the first and second
    /// conditions.</summary>
    public List<ConditionTerm> ExtraConditions { get; set; } = new();

    // Nested children (If branch, Forever/While/For body, function body)
    public List<CodeInstruction> Children { get; set; } = new();

    // If-only: the "else if" branches, and the final "else" block's instructions.
    public List<CodeInstruction> ElseIfBranches { get; set; } = new();
    /// <summary>
    /// Only If instructions fill these two lists; every other type leaves them as empty lists,
    /// never null.
    /// </summary>
    public List<CodeInstruction> ElseChildren { get; set; } = new();

    // Factory methods for common instructions
    public static CodeInstruction DigitalWrite(string pin, Models.PinState state)
        => new()
        {
            Type = InstructionType.DigitalWrite,
            PinName = pin,
            State = state
        };

    /// <summary>
    /// Unlike DigitalWrite, this factory clamps its value, so 300 becomes 255 and -1 becomes 0.
    /// </summary>
    public static CodeInstruction AnalogWrite(string pin, int pwm)
        => new()
        {
            Type = InstructionType.AnalogWrite,
            PinName = pin,
            PwmValue = Math.Clamp(pwm, 0, 255)
        };

    /// <summary>
    /// All six arguments are copied as given, including null pins.
    /// </summary>
    public static CodeInstruction MapValue(string? srcPin, int fromLow, int fromHigh, int toLow, int toHigh, string? tgtPin)
        => new()
        {
            Type = InstructionType.MapValue,
            MapSourcePin = srcPin,
            MapFromLow = fromLow,
            MapFromHigh = fromHigh,
            MapToLow = toLow,
            MapToHigh = toHigh,
            MapTargetPin = tgtPin
        };

    /// <summary>
    /// Speed 300 is stored as 255. The direction string is stored as given, without checking it
    /// against Forward or Reverse.
    /// </summary>
    public static CodeInstruction MotorControl(string? enaPin, string? in1Pin, string? in2Pin, int speed, string direction)
        => new()
        {
            Type = InstructionType.MotorControl,
            MotorEnaPin = enaPin,
            MotorIn1Pin = in1Pin,
            MotorIn2Pin = in2Pin,
            MotorSpeed = Math.Clamp(speed, 0, 255),
            MotorDirection = direction
        };

    /// <summary>
    /// Stores the pin as given, which may be null; only the angle is clamped.
    /// </summary>
    public static CodeInstruction ServoWrite(string? pin, int angle)
        => new()
        {
            Type = InstructionType.ServoWrite,
            ServoPin = pin,
            ServoAngle = Math.Clamp(angle, 0, 180)
        };

    /// <summary>
    /// Uses the shared PinName field, so PinMode, DigitalWrite, AnalogWrite and AnalogRead
    /// instructions all name their pin the same way.
    /// </summary>
    public static CodeInstruction SetPinMode(string pin, Models.PinMode mode)
        => new()
        {
            Type = InstructionType.PinMode,
            PinName = pin,
            PinMode = mode
        };

    /// <summary>
    /// The delay is stored unclamped, so a negative value reaches the simulator as given.
    /// </summary>
    public static CodeInstruction Delay(int ms)
        => new()
        {
            Type = InstructionType.Delay,
            DelayMs = ms
        };

    /// <summary>
    /// The list is stored by reference, so later changes to the caller's list also change the loop
    /// body.
    /// </summary>
    public static CodeInstruction Forever(List<CodeInstruction> children)
        => new()
        {
            Type = InstructionType.Forever,
            Children = children
        };

    /// <summary>
    /// The three branch lists are stored by reference. ExtraConditions stays a new empty list, and
    /// the variable-name condition values are left null for the caller to fill.
    /// </summary>
    public static CodeInstruction IfCondition(
        string pin,
        Models.PinState state,
        ConditionOperator op,
        int condValue,
        LogicOperator logicOp,
        string? pin2,
        Models.PinState state2,
        ConditionOperator op2,
        int condValue2,
        List<CodeInstruction> thenBody,
        List<CodeInstruction> elseIfBranches,
        List<CodeInstruction> elseBody)
        => new()
        {
            Type = InstructionType.If,
            ConditionPin = pin,
            ConditionState = state,
            ConditionOp = op,
            ConditionValue = condValue,
            LogicOp = logicOp,
            Condition2Pin = pin2,
            Condition2State = state2,
            Condition2Op = op2,
            Condition2Value = condValue2,
            Children = thenBody,
            ElseIfBranches = elseIfBranches,
            ElseChildren = elseBody
        };

    /// <summary>
    /// Fills the same condition fields as IfCondition, while ElseIfBranches and ElseChildren stay
    /// empty.
    /// </summary>
    public static CodeInstruction WhileLoop(
        string pin,
        Models.PinState state,
        ConditionOperator op,
        int condValue,
        LogicOperator logicOp,
        string? pin2,
        Models.PinState state2,
        ConditionOperator op2,
        int condValue2,
        List<CodeInstruction> children)
        => new()
        {
            Type = InstructionType.While,
            ConditionPin = pin,
            ConditionState = state,
            ConditionOp = op,
            ConditionValue = condValue,
            LogicOp = logicOp,
            Condition2Pin = pin2,
            Condition2State = state2,
            Condition2Op = op2,
            Condition2Value = condValue2,
            Children = children
        };

    /// <summary>
    /// The count is not clamped, so zero or a negative number is stored as given.
    /// </summary>
    public static CodeInstruction ForLoop(int count, List<CodeInstruction> children)
        => new()
        {
            Type = InstructionType.For,
            RepeatCount = count,
            Children = children
        };

    /// <summary>
    /// The baud rate is stored without checking it against any list of rates.
    /// </summary>
    public static CodeInstruction SerialBegin(int baud)
        => new()
        {
            Type = InstructionType.SerialBegin,
            SerialBaud = baud
        };

    /// <summary>
    /// The message may be null; see the note on SerialMessage.
    /// </summary>
    public static CodeInstruction SerialPrint(string? message, string? pin, bool printPin, bool newline)
        => new()
        {
            Type = InstructionType.SerialPrint,
            SerialMessage = message,
            SerialPin = pin,
            SerialPrintPin = printPin,
            SerialNewline = newline
        };

    /// <summary>
    /// Sets only the Type; every other field keeps its default.
    /// </summary>
    public static CodeInstruction SerialRead()
        => new()
        {
            Type = InstructionType.SerialRead
        };

    // Web show: a label and the pin whose value is shown with it, carried in
    // the serial message/pin fields.
    public static CodeInstruction WebShow(string label, string source)
        => new()
        {
            Type = InstructionType.WebShow,
            SerialMessage = label,
            SerialPin = source,
            SerialPrintPin = true,
        };

    /// <summary>
    /// Bluetooth has its own baud and pin fields but, for printing, reuses the serial message
    /// fields.
    /// </summary>
    public static CodeInstruction BluetoothBegin(int baud, string? txPin, string? rxPin)
        => new()
        {
            Type = InstructionType.BluetoothBegin,
            BtBaud = baud,
            BtTxPin = txPin,
            BtRxPin = rxPin
        };

    // Uses the same SerialMessage/SerialPin/SerialPrintPin/SerialNewline
    // fields as SerialPrint.
    public static CodeInstruction BluetoothPrint(string? message, string? pin, bool printPin, bool newline)
        => new()
        {
            Type = InstructionType.BluetoothPrint,
            SerialMessage = message,
            SerialPin = pin,
            SerialPrintPin = printPin,
            SerialNewline = newline
        };

    // Mirrors SerialRead: no fields of its own.
    public static CodeInstruction BluetoothRead()
        => new()
        {
            Type = InstructionType.BluetoothRead
        };

    /// <summary>
    /// Both pins are copied as given and may be null.
    /// </summary>
    public static CodeInstruction UltrasonicRead(string? trigPin, string? echoPin)
        => new()
        {
            Type = InstructionType.UltrasonicRead,
            UltrasonicTrigPin = trigPin,
            UltrasonicEchoPin = echoPin
        };

    /// <summary>
    /// An operator of "+" is stored as is, while "" or null becomes null. The operand defaults to
    /// "1", so a call that supplies only an operator still stores an operand.
    /// </summary>
    public static CodeInstruction SetVariable(string name, int value, bool fromPin, string? sourcePin, string? op = null, string operand = "1")
        => new()
        {
            Type = InstructionType.SetVariable,
            VariableName = name,
            VariableValue = value,
            // An empty operator is stored as null, meaning plain assignment.
            VariableOp = string.IsNullOrEmpty(op) ? null : op,
            VariableOperand = operand,
            VariableFromPin = fromPin,
            VariableSourcePin = sourcePin
        };

    /// <summary>
    /// The delta is stored in VariableValue, the same field SetVariable uses for its value, so only
    /// Type tells the two meanings apart.
    /// </summary>
    public static CodeInstruction ChangeVariable(string name, int delta)
        => new()
        {
            Type = InstructionType.ChangeVariable,
            VariableName = name,
            VariableValue = delta
        };

    /// <summary>
    /// The body list is stored by reference in Children.
    /// </summary>
    public static CodeInstruction DefineFunction(string name, List<CodeInstruction> body)
        => new()
        {
            Type = InstructionType.DefineFunction,
            FunctionName = name,
            Children = body
        };

    /// <summary>
    /// Carries only the name, with no body; the matching DefineFunction holds the instructions.
    /// </summary>
    public static CodeInstruction CallFunction(string name)
        => new()
        {
            Type = InstructionType.CallFunction,
            FunctionName = name
        };

    /// <summary>
    /// The target variable goes in VariableName, the field the variable instructions use, and the
    /// pin goes in the shared PinName.
    /// </summary>
    public static CodeInstruction AnalogRead(string pin, string varName)
        => new()
        {
            Type = InstructionType.AnalogRead,
            PinName = pin,
            VariableName = varName
        };

    /// <summary>
    /// Each channel value is clamped separately into 0-255, and the pins are copied as given.
    /// </summary>
    public static CodeInstruction RgbWrite(string? rPin, string? gPin, string? bPin, int rVal, int gVal, int bVal)
        => new()
        {
            Type = InstructionType.RgbWrite,
            RgbRedPin = rPin,
            RgbGreenPin = gPin,
            RgbBluePin = bPin,
            RgbRedValue = Math.Clamp(rVal, 0, 255),
            RgbGreenValue = Math.Clamp(gVal, 0, 255),
            RgbBlueValue = Math.Clamp(bVal, 0, 255)
        };

    /// <summary>Row/column 0-indexed, clamped to rows 0-3 and columns 0-19.</summary>
    public static CodeInstruction LcdPrint(int row, int col, string text, bool printVar, string? varName)
        => new()
        {
            Type = InstructionType.LcdPrint,
            LcdRow = Math.Clamp(row, 0, 3),
            LcdCol = Math.Clamp(col, 0, 19),
            LcdText = text,
            LcdPrintVar = printVar,
            LcdVarName = varName
        };

    /// <summary>
    /// Sets only the Type; the LCD fields keep their defaults.
    /// </summary>
    public static CodeInstruction LcdClear()
        => new() { Type = InstructionType.LcdClear };

    /// <summary>
    /// The flag defaults to true on every instruction, so this factory is where it is explicitly
    /// set to false.
    /// </summary>
    public static CodeInstruction LcdBacklight(bool on)
        => new() { Type = InstructionType.LcdBacklight, LcdBacklightOn = on };

    /// <summary>
    /// Size and colour are stored without clamping or format checks.
    /// </summary>
    public static CodeInstruction LcdSetFont(float size, string color)
        => new()
        {
            Type = InstructionType.LcdSetFont,
            LcdFontSize = size,
            LcdFontColor = color
        };

    /// <summary>Row/column 0-indexed, clamped the same way as LcdPrint.</summary>
    public static CodeInstruction LcdSetCursor(int row, int col)
        => new()
        {
            Type = InstructionType.LcdSetCursor,
            LcdRow = Math.Clamp(row, 0, 3),
            LcdCol = Math.Clamp(col, 0, 19)
        };

}
