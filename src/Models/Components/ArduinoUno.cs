namespace CylaRex.Models.Components;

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

    /// <summary>Nano vs Uno — decides the analog pin map. Set once in the
    /// constructor.</summary>
    public bool IsNano { get; }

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
    /// Both boards get D0–D13; only the analog list differs, adding A6 and A7 on the Nano.
    /// </summary>
    public ArduinoUno(bool nano = false)
    {
        IsNano = nano;
        Name = nano ? "Arduino Nano" : "Arduino Uno";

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

        string[] digitalPins = { "D0","D1","D2","D3","D4","D5","D6","D7","D8","D9","D10","D11","D12","D13" };
        foreach (var p in digitalPins)
        {
            var pin = new Pin(p, PinType.Digital) { Mode = PinMode.Output, State = PinState.Low };
            Pins.Add(pin);
            PinStates[p] = PinState.Low;
        }

        foreach (var p in AnalogPinsFor(nano))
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
        // Throws rather than ignoring the call, so a sketch writing to an analog or missing pin
        // fails loudly.
        if (pin == null || pin.Type != PinType.Digital)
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
