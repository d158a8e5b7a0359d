/*
 * Enumerations for the block code engine. CodeBlockType and InstructionType share many member
 * names but are separate types, each numbered by its own order, so the same name need not carry
 * the same number in both.
 */
namespace CylaRex.Engine;

/// <summary>
/// Six members have no InstructionType member of the same name: WhenRun, SerialPrintln,
/// BluetoothPrintln, MotorInit, WifiStart and WebControl.
/// </summary>
public enum CodeBlockType
{
    WhenRun,
    DigitalWrite,
    DigitalRead,
    AnalogWrite,
    Delay,
    If,
    Loop,
    Forever,
    While,
    For,
    MapValue,
    MotorControl,
    ServoWrite,
    SerialBegin,
    SerialPrint,
    SerialPrintln,
    SerialRead,
    UltrasonicRead,
    SetVariable,
    ChangeVariable,
    DefineFunction,
    CallFunction,
    RgbWrite,
    AnalogRead,
    LcdPrint,
    LcdClear,
    LcdBacklight,
    LcdSetFont,
    LcdSetCursor,
    BluetoothBegin,
    BluetoothPrint,
    BluetoothPrintln,
    BluetoothRead,
    MotorInit,
    PinMode,
    MatrixInit,
    MatrixDraw,
    MatrixDot,
    MatrixText,
    MatrixClear,
    MatrixBrightness,
    WifiStart,
    WebControl,
    WebShow,
    ArrayCreate,
    ArraySet,
    ArrayGet,
}

/// <summary>
/// Six comparisons; Equal is zero and so is the default.
/// </summary>
public enum ConditionOperator { Equal, NotEqual, Greater, Less, GreaterOrEqual, LessOrEqual }

/// <summary>
/// The order differs from CodeBlockType: PinMode is 2 here but 34 there, so casting between the two
/// types by number would pair the wrong members.
/// </summary>
public enum InstructionType
{
    DigitalWrite,
    DigitalRead,
    PinMode,
    Delay,
    If,
    Loop,
    Forever,
    While,
    For,
    AnalogWrite,
    MapValue,
    MotorControl,
    ServoWrite,
    SerialBegin,
    SerialPrint,
    SerialRead,
    UltrasonicRead,
    SetVariable,
    ChangeVariable,
    DefineFunction,
    CallFunction,
    RgbWrite,
    AnalogRead,
    LcdPrint,
    LcdClear,
    LcdBacklight,
    LcdSetFont,
    LcdSetCursor,
    BluetoothBegin,
    BluetoothPrint,
    BluetoothRead,
    MatrixInit,
    MatrixDraw,
    MatrixDot,
    MatrixText,
    MatrixClear,
    MatrixBrightness,
    WebShow,
    ArrayCreate,
    ArraySet,
    ArrayGet,
}

/// <summary>
/// None is zero and so is the default when no operator is set.
/// </summary>
public enum LogicOperator { None, And, Or }

/// <summary>Kinds of control a WebControl block puts on the ESP32 control page.</summary>
public enum WebControlKind { Switch, Button, Slider }
