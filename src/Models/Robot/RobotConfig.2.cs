using System.Text.Json.Serialization;

namespace CylaRex.Models.Robot;

public class RobotConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "My Robot";
    public List<RobotSlot> Slots { get; set; } = DefaultSlots();
    public float ChassisWidth { get; set; } = 20f;
    public float ChassisLength { get; set; } = 25f;
    public float WheelRadius { get; set; } = 3.3f;
    public float MaxWheelRPM { get; set; } = 200f;
    public string ChassisShape { get; set; } = "car";
    public const string QtrType = "QTR8";
    public string ChassisColorHex { get; set; } = null;
    public string WheelColorHex   { get; set; } = null;
    public bool Nano        { get; set; }          // false = Arduino Uno, true = Nano
    public string Driver    { get; set; } = "L298N";  // L298N or BTS7960
    public string LineArray { get; set; } = "RC";     // RC (digital) or A (analog)

    /// <summary>Does the robot carry a QTR line-sensor array at all?</summary>
    [JsonIgnore] public bool HasQtr => Slots.Any(s => s.ComponentType == QtrType);

    /// <summary>The bot's electronics. A line-array setting on a bot with no
    /// QTR array resolves to null.</summary>
    [JsonIgnore]
    public RobotHardware Hardware => new(Nano, Driver == "BTS7960" ? MotorDriverKind.BTS7960 : MotorDriverKind.L298N,
        HasQtr ? (LineArray == "A" ? LineArrayKind.Analog : LineArrayKind.RC) : null);

    public static List<RobotSlot> DefaultSlots() =>
    [
        new() { Position = SlotPosition.FrontFarLeft,  ComponentType = null },
        new() { Position = SlotPosition.FrontLeft,     ComponentType = null },
        new() { Position = SlotPosition.FrontCenter,   ComponentType = null },
        new() { Position = SlotPosition.FrontRight,    ComponentType = null },
        new() { Position = SlotPosition.FrontFarRight, ComponentType = null },
        new() { Position = SlotPosition.LeftWheel,     ComponentType = "DcMotor", IsFixed = true },
        new() { Position = SlotPosition.RightWheel,    ComponentType = "DcMotor", IsFixed = true },
        new() { Position = SlotPosition.Top,           ComponentType = "ArduinoL298N", IsFixed = true },
    ];

    public static List<RobotSlot> EmptySlots() =>
    [
        new() { Position = SlotPosition.FrontFarLeft,  ComponentType = null },
        new() { Position = SlotPosition.FrontLeft,     ComponentType = null },
        new() { Position = SlotPosition.FrontCenter,   ComponentType = null },
        new() { Position = SlotPosition.FrontRight,    ComponentType = null },
        new() { Position = SlotPosition.FrontFarRight, ComponentType = null },
        new() { Position = SlotPosition.LeftWheel,     ComponentType = null },
        new() { Position = SlotPosition.RightWheel,    ComponentType = null },
        new() { Position = SlotPosition.Top,           ComponentType = null },
        new() { Position = SlotPosition.Caster,        ComponentType = null },
    ];

    /// <summary>
    /// This range check relies on FrontFarLeft through FrontFarRight being declared next to each
    /// other in the enum, in that order.
    /// </summary>
    public static bool IsSensorSlot(SlotPosition pos) =>
        pos >= SlotPosition.FrontFarLeft && pos <= SlotPosition.FrontFarRight;

    /// <summary>Pin tuple (irDigital, usTrig, usEcho) for the fixed sensor slots.</summary>
    public static (string IrRc, string UsTrig, string UsEcho) SlotPins(SlotPosition pos) => pos switch
    {
        SlotPosition.FrontFarLeft  => ("D4", "D4",  "A5"),
        SlotPosition.FrontLeft     => ("D2", "D2",  "A4"),
        SlotPosition.FrontCenter   => ("A0", "D11", "D12"),
        SlotPosition.FrontRight    => ("D3", "D3",  "A3"),
        SlotPosition.FrontFarRight => ("A1", "A1",  "A2"),
        _ => throw new ArgumentOutOfRangeException(nameof(pos), pos, "No pin mapping for fixed slot"),
    };

    /// <summary>
    /// The robot's own wiring. Null = generic board, slots keep their
    /// universal defaults.
    /// </summary>
    public CircuitPinMap? CircuitPins { get; set; }

    /// <summary>
    /// Pin tuple (irDigital, usTrig, usEcho) for a slot, with the robot's
    /// wiring override applied: its IR pins / (trig, echo) pairs go, in
    /// placement order, to the IR / US sensors actually mounted on the
    /// chassis.
    /// </summary>
    public (string IrRc, string UsTrig, string UsEcho) PinsFor(SlotPosition pos)
    {
        // Start from the slot's universal pins; the wiring override only replaces a pin when its
        // assignment map has an entry for this slot, so slots left out of the maps keep these
        // defaults.
        var (ir, tr, ec) = SlotPins(pos);
        // Both maps are rebuilt on every call from the current slots and pins, so nothing is
        // cached and a change to Slots or CircuitPins shows up on the next call.
        var irA = IrAssignment();
        var usA = UsAssignment();
        return (
            ir: irA.TryGetValue(pos, out var irPin) ? irPin : ir,
            usTrig: usA.TryGetValue(pos, out var p) ? p.Trig : tr,
            usEcho: usA.TryGetValue(pos, out p) ? p.Echo : ec);
    }

    /// <summary>
    /// (ena, in1, in2, enb, in3, in4) motor pins — the robot's wiring wins
    /// over the universal defaults.
    /// </summary>
    [JsonIgnore]
    public (string Ena, string In1, string In2, string Enb, string In3, string In4) MotorPins
    {
        get
        {
            // Each motor pin falls back on its own, so a circuit that sets only some of them keeps
            // defaults for the rest, e.g. only Ena set gives (Ena, D6, D7, D10, D8, D9).
            var c = CircuitPins;
            return (c?.Ena ?? "D5", c?.In1 ?? "D6", c?.In2 ?? "D7",
                    c?.Enb ?? "D10", c?.In3 ?? "D8", c?.In4 ?? "D9");
        }
    }

    /// <summary>Sensor slots mounted on the chassis with this component, in
    /// fixed placement/wiring order (left → centre → right), so the n-th
    /// mounted sensor of a kind is the one firmware instance n reads.</summary>
    private List<SlotPosition> MountedSensorSlots(string type) =>
        Slots.Where(s => s.ComponentType == type && IsSensorSlot(s.Position))
             .Select(s => s.Position).OrderBy(p => (int)p).ToList();

    private Dictionary<SlotPosition, string> IrAssignment()
    {
        var map = new Dictionary<SlotPosition, string>();
        var usable = CircuitPins?.IrPins;
        // Null or empty IR pins mean no override: the empty map leaves every sensor on its
        // SlotPins default.
        if (usable is null || usable.Count == 0) return map;
        // A copy is taken because pins are removed as they are handed out, and the configured list
        // must stay untouched.
        var pool = new List<string>(usable);
        // Placement order decides who gets which leftover pin, e.g. with pool [D3, A0] and IR
        // sensors at FrontLeft and FrontRight, FrontRight keeps D3 in pass 1 and FrontLeft takes
        // A0 in pass 2.
        var mounted = MountedSensorSlots("IR");
        // Pass 1: sensors keep their wired pin when they already use one.
        foreach (var pos in mounted)
            if (pool.Remove(SlotPins(pos).IrRc)) map[pos] = SlotPins(pos).IrRc;
        // Pass 2: remaining sensors take the remaining pins; any left over
        // fall back to their universal defaults.
        foreach (var pos in mounted)
            if (!map.ContainsKey(pos) && pool.Count > 0) { map[pos] = pool[0]; pool.RemoveAt(0); }
        // Sensors absent from the map fall back to their default pin, even if another sensor
        // already holds that pin.
        return map;
    }

    private Dictionary<SlotPosition, (string Trig, string Echo)> UsAssignment()
    {
        var map = new Dictionary<SlotPosition, (string Trig, string Echo)>();
        var usable = CircuitPins?.UsPins;
        if (usable is null || usable.Count == 0) return map;
        // The copy of the pairs is consumed as pairs are handed out; pass 1 matches a pair only
        // when both trig and echo agree with the slot's default.
        var pool = new List<UsPinPair>(usable);
        var mounted = MountedSensorSlots("Ultrasonic");
        // Pass 1: keep pairs the sensor is already wired on.
        foreach (var pos in mounted)
        {
            var (_, t, e) = SlotPins(pos);
            // The first matching pair is taken, so duplicate pairs in the configured list are
            // handed out one per sensor.
            var pair = pool.FirstOrDefault(p => p.Trig == t && p.Echo == e);
            if (pair is not null) { pool.Remove(pair); map[pos] = (pair.Trig, pair.Echo); }
        }
        // Pass 2: remaining sensors take a remaining pair.
        foreach (var pos in mounted)
            if (!map.ContainsKey(pos) && pool.Count > 0)
            {
                map[pos] = (pool[0].Trig, pool[0].Echo);
                pool.RemoveAt(0);
            }
        return map;
    }

    /// <summary>Whether a physical sensor is actually wired, from this
    /// bot's generated-code point of view. Only a strict circuit can leave
    /// a sensor unwired; manual/generic boards never drop anything.</summary>
    public bool SensorWired(SlotPosition pos)
    {
        // A null or non-strict circuit counts every sensor as wired, even one that got no pin from
        // the override.
        if (CircuitPins is not { Strict: true }) return true;
        // Under a strict circuit a slot counts as wired if it got an IR pin or a US pair, whatever
        // component sits in it.
        return IrAssignment().ContainsKey(pos) || UsAssignment().ContainsKey(pos);
    }

    public bool HasSensor(SlotPosition pos, string type)
    {
        return Slots.Any(s => s.Position == pos && s.ComponentType == type);
    }

    /// <summary>
    /// Slots and CircuitPins are copied rather than shared, so editing the clone's slots leaves the
    /// source config unchanged.
    /// </summary>
    public RobotConfig Clone()
    {
        return new RobotConfig
        {
            Id = Guid.NewGuid().ToString(), // Distinct ID for project instance
            Name = Name,
            ChassisWidth = ChassisWidth,
            ChassisLength = ChassisLength,
            WheelRadius = WheelRadius,
            MaxWheelRPM = MaxWheelRPM,
            ChassisColorHex = ChassisColorHex,
            WheelColorHex = WheelColorHex,
            ChassisShape = ChassisShape,
            Nano = Nano,
            Driver = Driver,
            LineArray = LineArray,
            CircuitPins = CircuitPins?.Clone(),
            Slots = Slots.Select(s => new RobotSlot { Position = s.Position, ComponentType = s.ComponentType, IsFixed = s.IsFixed }).ToList()
        };
    }
}

/// <summary>
/// An Arduino robot's electronics setup — which board, which motor driver and
/// which line array it carries.
/// </summary>
public sealed record RobotHardware(bool Nano, MotorDriverKind Driver, LineArrayKind? LineArray)
{
    /// <summary>
    /// The defaults are an Uno with an L298N and no line array, which matches a RobotConfig with
    /// default settings and no QTR slot.
    /// </summary>
    public static readonly RobotHardware Default = new(false, MotorDriverKind.L298N, null);

    /// <summary>QTR-8RC: 8 digital pins.</summary>
    public static readonly string[] QtrRcPins = ["D2", "D3", "D4", "D11", "D12", "A0", "A1", "A2"];

    /// <summary>QTR-8A: 8 analog pins.</summary>
    public static readonly string[] QtrAnalogPins = ["A0", "A1", "A2", "A3", "A4", "A5", "A6", "A7"];

    public const int QtrSensorCount = 8;

    /// <summary>Explicit QTR pins; null = use the line array's defaults.</summary>
    public IReadOnlyList<string>? QtrPinsOverride { get; init; }

    /// <summary>Null when the bot carries no QTR array at all.</summary>
    public IReadOnlyList<string>? QtrPins => QtrPinsOverride
        ?? LineArray switch
        {
            LineArrayKind.RC => QtrRcPins,
            LineArrayKind.Analog => QtrAnalogPins,
            _ => null,
        };

    public string BoardName => Nano ? "Arduino Nano" : "Arduino Uno";
    public string DriverName => Driver == MotorDriverKind.BTS7960 ? "BTS7960" : "L298N";
    public string? LineArrayName => LineArray switch
    {
        LineArrayKind.RC => "QTR-8RC",
        LineArrayKind.Analog => "QTR-8A",
        _ => null,
    };

    /// <summary>BTS7960 (RPWM, LPWM) pins for a given enable pin.</summary>
    public static (string Rpwm, string Lpwm) BtsPins(string enaPin)
        => enaPin == "D10" ? ("D10", "D9") : ("D5", "D6");
}
