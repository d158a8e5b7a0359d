/*
 * Enumerations used by the canvas; none sets explicit values, so each member's number is its
 * position counted from zero.
 */
namespace CylaRex.Canvas;

public enum CanvasTheme { Dark, Light, PcbGreen }

public enum DisplayMode { Physical, Schematic }

public enum EngineerIssueKind { ShortCircuit, WrongPolarity, FloatingPin, WrongWire, UnusedPwmWire }

public enum InteractionMode { Select, Wire, Delete, Annotate }

/// <summary>
/// The trailing comma after the last member is allowed and adds no member.
/// </summary>
public enum MascotState
{
    Happy,
    Scared,
    Anticipating,
    Criminal,
    Loving,
    Crazy,
    Angry,
    ButtonPresser,
    FedUp,
    Celebrating,
    Sleeping,
    SensorTwiddler,
    Engineer,
    DizzyObserver,
    Teacher,
    Debugger,
    Hot,
    Dark,
    Firefighter,
    Cold,
    Humid,
    Noisy,
    Mimic,
    Reading,
}

public enum PinRole { Power, Ground, Digital, Analog }

/// <summary>
/// None comes first and so is the default value zero, which a field of this type holds until it is
/// assigned.
/// </summary>
public enum PlacementType
{
    None,
    Arduino,
    ArduinoNano,
    Led,
    RgbLed,
    Button,
    Resistor,
    Potentiometer,
    Buzzer,
    Servo,
    SmokeSensor,
    LightSensor,
    QtrSensor,
    DcMotor,
    L298Driver,
    Infrared,
    Ultrasonic,
    Battery9V,
    MiniBreadboard,
    DhtSensor,
    ObstacleTarget,
    Relay,
    AcLamp,
    LcdDisplay,
    BluetoothModule,
    ArduinoMega,
    Esp32,
    LedMatrix,
}

/// <summary>
/// Auto is zero and so is the default.
/// </summary>
public enum WireRouting { Auto, VerticalFirst, HorizontalFirst }
