namespace CylaRex.Models.Components;

/// <summary>The controller boards the simulator offers.</summary>
public enum BoardKind { Uno, Nano, Mega, Esp32 }

public class ArduinoUno : Component
{
    /// <summary>
    /// D0 and D1 are left out of this list though the board still creates them as pins.
    /// </summary>
    public static readonly string[] DigitalPinNames = { "D2","D3","D4","D5","D6","D7","D8","D9","D10","D11","D12","D13" };
    public static readonly string[] PwmPinNames     = { "D3","D5","D6","D9","D10","D11" };
    public static readonly string[] AnalogPinNames  = { "A0","A1","A2","A3","A4","A5" };
    /// <summary>A6/A7 exist on the Nano only.</summary>
    public static readonly string[] NanoOnlyAnalogPinNames = { "A6", "A7" };
    public static readonly string[] NanoAnalogPinNames =
        { "A0","A1","A2","A3","A4","A5","A6","A7" };
    /// <summary>Analog pins of the selected board.</summary>
    public static string[] AnalogPinsFor(bool nano) => nano ? NanoAnalogPinNames : AnalogPinNames;
    /// <summary>True for Nano's analog-only pins.</summary>
    public static bool IsAnalogOnlyPin(string pin) => pin == "A6" || pin == "A7";

    /// <summary>Mega: D2–D53 (D0/D1 stay the serial port) and A0–A15.</summary>
    public static readonly string[] MegaDigitalPinNames =
        Enumerable.Range(2, 52).Select(i => "D" + i).ToArray();
    public static readonly string[] MegaAnalogPinNames =
        Enumerable.Range(0, 16).Select(i => "A" + i).ToArray();
    public static readonly string[] MegaPwmPinNames =
        Enumerable.Range(2, 12).Select(i => "D" + i).Concat(new[] { "D44", "D45", "D46" }).ToArray();

    /// <summary>ESP32 DevKit V1 GPIOs on the header, named D&lt;gpio&gt; (TX0/RX0 = D1/D3 left out).</summary>
    public static readonly string[] Esp32DigitalPinNames =
        { "D2","D4","D5","D12","D13","D14","D15","D16","D17","D18","D19","D21","D22","D23","D25","D26","D27" };
    /// <summary>ESP32 ADC1 inputs: board pin name → GPIO (A0 = VP, A3 = VN).</summary>
    public static readonly Dictionary<string, int> Esp32AnalogGpio = new()
        { ["A0"] = 36, ["A3"] = 39, ["A4"] = 32, ["A5"] = 33, ["A6"] = 34, ["A7"] = 35 };
    /// <summary>GPIO 34, 35, 36 and 39 are inputs only.</summary>
    public static readonly string[] Esp32InputOnlyPinNames = { "A0", "A3", "A6", "A7" };

    /// <summary>Board pin name of an ESP32 GPIO, or null when the DevKit has no such pin.</summary>
    public static string? Esp32PinForGpio(long gpio)
    {
        foreach (var (name, g) in Esp32AnalogGpio)
            if (g == gpio) return name;
        var d = "D" + gpio;
        return Esp32DigitalPinNames.Contains(d) ? d : null;
    }

    public static string[] DigitalPinsFor(BoardKind board) => board switch
    {
        BoardKind.Mega  => MegaDigitalPinNames,
        BoardKind.Esp32 => Esp32DigitalPinNames,
        _               => DigitalPinNames,
    };

    public static string[] PwmPinsFor(BoardKind board) => board switch
    {
        BoardKind.Mega  => MegaPwmPinNames,
        BoardKind.Esp32 => Esp32DigitalPinNames.Concat(AnalogIoPinsFor(board)).ToArray(),
        _               => PwmPinNames,
    };

    public static string[] AnalogPinsFor(BoardKind board) => board switch
    {
        BoardKind.Mega  => MegaAnalogPinNames,
        BoardKind.Esp32 => Esp32AnalogGpio.Keys.ToArray(),
        BoardKind.Nano  => NanoAnalogPinNames,
        _               => AnalogPinNames,
    };

    /// <summary>Analog pins that can also be driven as outputs.</summary>
    public static string[] AnalogIoPinsFor(BoardKind board) => board switch
    {
        BoardKind.Mega  => MegaAnalogPinNames,
        BoardKind.Esp32 => AnalogPinsFor(board).Except(Esp32InputOnlyPinNames).ToArray(),
        _               => AnalogPinNames,
    };

    /// <summary>Top of analogRead: 12-bit on ESP32, 10-bit elsewhere.</summary>
    public static int AnalogMaxFor(BoardKind board) => board == BoardKind.Esp32 ? 4095 : 1023;

    /// <summary>Tag stored in saves and preferences; null for the Uno.</summary>
    public static string? BoardTag(BoardKind board) => board == BoardKind.Uno ? null : board.ToString();

    public static BoardKind ParseBoard(string? tag) => tag switch
    {
        "Nano"  => BoardKind.Nano,
        "Mega"  => BoardKind.Mega,
        "Esp32" => BoardKind.Esp32,
        _       => BoardKind.Uno,
    };

    /// <summary>Set once in the constructor; decides the pin map.</summary>
    public BoardKind Board { get; }
    public bool IsNano  => Board == BoardKind.Nano;
    public bool IsMega  => Board == BoardKind.Mega;
    public bool IsEsp32 => Board == BoardKind.Esp32;

    // Power pins
    public Pin VCC5V  { get; private set; } = null!;
    public Pin VCC33  { get; private set; } = null!;
    public Pin VIN    { get; private set; } = null!;
    public Pin IOREF  { get; private set; } = null!;
    public Pin GND    { get; private set; } = null!;
    public Pin GND2   { get; private set; } = null!;
    public Pin RST    { get; private set; } = null!;

    public event Action<string, PinState>? PinStateChanged;

    // Current state — includes pins driven by other components
    public Dictionary<string, PinState> PinStates { get; private set; } = new();

    /// <summary>
    /// Uno and Nano get D0–D13, the Nano adding A6 and A7; the Mega D0–D53 and A0–A15; the ESP32
    /// its DevKit header GPIOs with TX0/RX0 (D1/D3) and its ADC1 inputs.
    /// </summary>
    public ArduinoUno(BoardKind board = BoardKind.Uno)
    {
        Board = board;
        Name = board switch
        {
            BoardKind.Nano => "Arduino Nano", BoardKind.Mega => "Arduino Mega",
            BoardKind.Esp32 => "ESP32", _ => "Arduino Uno",
        };

        VCC5V  = new Pin("5V",   PinType.Power)   { State = PinState.High,  Mode = PinMode.Output };
        VCC33  = new Pin("3.3V", PinType.Power)   { State = PinState.High,  Mode = PinMode.Output };
        VIN    = new Pin("VIN",  PinType.Power)   { State = PinState.High,  Mode = PinMode.Output };
        IOREF  = new Pin("IOREF",PinType.Power)   { State = PinState.High,  Mode = PinMode.Output };
        GND    = new Pin("GND",  PinType.Ground)  { State = PinState.Low,   Mode = PinMode.Output };
        // Shares the name "GND" with the first ground pin, so a lookup by name finds whichever
        // GetPin returns first.
        GND2   = new Pin("GND",  PinType.Ground)  { State = PinState.Low,   Mode = PinMode.Output };
        RST    = new Pin("RST",  PinType.Digital) { State = PinState.High,  Mode = PinMode.Output };

        Pins.Add(VCC5V); Pins.Add(VCC33); Pins.Add(VIN); Pins.Add(IOREF);
        Pins.Add(GND);   Pins.Add(GND2);  Pins.Add(RST);

        string[] digitalPins = board switch
        {
            BoardKind.Mega  => new[] { "D0", "D1" }.Concat(MegaDigitalPinNames).ToArray(),
            BoardKind.Esp32 => new[] { "D1", "D3" }.Concat(Esp32DigitalPinNames).ToArray(),
            _               => new[] { "D0", "D1" }.Concat(DigitalPinNames).ToArray(),
        };
        foreach (var p in digitalPins)
        {
            var pin = new Pin(p, PinType.Digital) { Mode = PinMode.Output, State = PinState.Low };
            Pins.Add(pin);
            PinStates[p] = PinState.Low;
        }

        foreach (var p in AnalogPinsFor(board))
        {
            var pin = new Pin(p, PinType.Analog) { Mode = PinMode.Input, State = PinState.Floating };
            Pins.Add(pin);
            PinStates[p] = PinState.Floating;
        }
    }

    // Set pin state from Arduino code
    public void DigitalWrite(string pinName, PinState state)
    {
        var pin = GetPin(pinName);
        // Throws rather than ignoring the call, so a sketch writing to a missing or power pin
        // fails loudly. Analog pins double as digital outputs, as on the real board.
        if (pin == null || pin.Type is not (PinType.Digital or PinType.Analog))
            throw new InvalidOperationException($"Pin {pinName} not found or not digital");
        pin.Mode = PinMode.Output;
        pin.State = state;
        PinStates[pinName] = state;
        PinStateChanged?.Invoke(pinName, state);
    }

    // Read pin state — returns what the pin is actually seeing (including external drivers)
    public PinState DigitalRead(string pinName)
    {
        var pin = GetPin(pinName);
        // An unknown pin name reads as Floating instead of throwing.
        if (pin == null) return PinState.Floating;

        // If pin is externally driven (input mode), read the signal on it
        if (pin.Mode == PinMode.Input || pin.Mode == PinMode.InputPullup)
            return pin.State;

        // Output mode — read what we set
        return PinStates.TryGetValue(pinName, out var s) ? s : PinState.Floating;
    }

    public int AnalogRead(string pinName)
    {
        var pin = GetPin(pinName);
        if (pin == null || pin.Type != PinType.Analog) return 0;
        // Simulate: floating = 0, high = 1023, low = 0
        return pin.State == PinState.High ? 1023 : 0;
    }

    public void SetPinMode(string pinName, PinMode mode)
    {
        var pin = GetPin(pinName);
        if (pin != null) pin.Mode = mode;
    }

    public override void Update()
    {
        void Propagate(Pin src, PinState state)
        {
            foreach (var conn in src.Connections)
                conn.TargetPin.State = state;
        }

        // Drive connected components
        foreach (var pin in Pins.Where(p => p.Mode == PinMode.Output && p.Type == PinType.Digital))
        {
            foreach (var conn in pin.Connections)
                conn.TargetPin.State = pin.State;
        }
        // Rails are propagated after the signal pins, so a component wired to both a signal pin
        // and a rail ends up with the rail's state.
        Propagate(VCC5V, PinState.High);
        Propagate(VCC33, PinState.High);
        Propagate(VIN, PinState.High);
        Propagate(IOREF, PinState.High);
        Propagate(GND, PinState.Low);
        Propagate(GND2, PinState.Low);
    }

    public override List<SimulationError> Validate() => new();
}
