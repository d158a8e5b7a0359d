namespace CylaRex.Models.Components;

/// <summary>
/// QTR-8 line sensor array with 8 reflectance eyes. Position encodes where the
/// line is relative to the sensor's centre, 0..7000 (3500 = centred) — the
/// pololu convention.
/// </summary>
public class QtrSensor : Component
{
    /// <summary>
    /// Eight sensor eyes; their output pins are named S1..S8.
    /// </summary>
    public const int Count = 8;

    private double _offset; // −4.5..+4.5, in eye units
    public Pin VCC { get; private set; }
    public Pin GND { get; private set; }

    /// <summary>Signed eye-offset of the line centre from the strip centre.</summary>
    public double LineOffset
    {
        get => _offset;
        set => _offset = Math.Clamp(value, -4.5, 4.5);
    }

    /// <summary>When true the adapter maps eyes to analog inputs; false, eyes are digital only.</summary>
    public bool Analog { get; set; }

    public Pin[] Outputs { get; } = new Pin[Count];

    private int _lastPosition = 3500;

    public QtrSensor()
    {
        Name = "QTR-8";
        VCC = new Pin("VCC", PinType.Power);
        GND = new Pin("GND", PinType.Ground);

        Pins.Add(VCC);
        Pins.Add(GND);
        for (int i = 0; i < Count; i++)
        {
            Outputs[i] = new Pin($"S{i + 1}", PinType.Digital);
            Pins.Add(Outputs[i]);
        }
    }

    /// <summary>Powered + grounded — the eyes are lit and reading.</summary>
    public bool Powered =>
        VCC.Connections.Any() && GND.Connections.Any();

    /// <summary>Calibrated analog level of eye i, 0..1000.</summary>
    public int Value(int i) =>
        (int)Math.Round(CylaRex.CaldeLix.Engine.QtrCalibration.Coverage(i, _offset) * 1000);

    /// <summary>Raw digitizer count of eye i.</summary>
    public int Raw(int i) =>
        (int)Math.Round(60 + 900 * CylaRex.CaldeLix.Engine.QtrCalibration.Coverage(i, _offset));

    /// <summary>Index of an output pin, or −1.</summary>
    public int IndexOf(Pin p) => Array.IndexOf(Outputs, p);

    /// <summary>
    /// Line centre scaled to the pololu convention (0..7000, 3500 = centred).
    /// Derived from the LineOffset property so the renderer and the inbound
    /// adapter share one source of truth.
    /// </summary>
    public int Position
    {
        get
        {
            // Weighted mean of eye indexes ×1000. Eyes at 50 or below are left out as noise.
            // Example: eyes 3 and 4 both at 1000 give (3000+4000)·1000 / 2000 = 3500.
            long num = 0, den = 0;
            bool anyOn = false;
            for (int i = 0; i < Count; i++)
            {
                int v = Value(i);
                // A line counts as seen only if some eye exceeds 200; weaker readings can still
                // add weight but cannot set a position alone.
                if (v > 200) { anyOn = true; }
                if (v > 50)
                {
                    num += v;
                    den += (long)v * i * 1000;
                }
            }
            // The getter has a side effect: each read updates _lastPosition, which later reads
            // fall back on when the line is lost.
            if (anyOn && num > 0) _lastPosition = (int)(den / num);
            // Line lost — slam to the end it was last closest to.
            else _lastPosition = _lastPosition < 3500 ? 0 : 7000;
            return _lastPosition;
        }
    }

    /// <summary>
    /// True when at least one eye reads above the threshold — i.e. the sensor
    /// sees a line at all.
    /// </summary>
    public bool OnLine =>
        Enumerable.Range(0, Count).Any(i => Value(i) > 200);

    /// <summary>QTRSensors-compatible virtual analog value, or 0 for unknown names.</summary>
    public int LineValue(string pin)
    {
        if (pin == "LINE_POS") return Position;
        if (pin == "LINE_SIDE") return CylaRex.Engine.SimulationEngine.LineSide(Position, OnLine);
        // Names are assumed to carry the eye number from the sixth character on, as a 1-based
        // index; a short name, a non-number, or a number outside 1..8 returns 0.
        if (pin.Length < 5 || !int.TryParse(pin.AsSpan(5), out int n) || n is < 1 or > Count) return 0;
        return Value(n - 1);
    }

    public override void Update()
    {
        // Digital outputs — HIGH when powered and the eye reads above 500.
        for (int i = 0; i < Count; i++)
        {
            // Uses a stricter threshold than OnLine: eyes reading 201..500 count as on-line but
            // still output Low.
            bool on = Powered && Value(i) > 500;
            Outputs[i].State = on ? PinState.High : PinState.Low;
        }
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        if (!VCC.Connections.Any())
        {
            errors.Add(new SimulationError
            {
                ComponentId = Id,
                ComponentName = Name,
                Message = "QTR-8 VCC not connected",
                Severity = ErrorSeverity.Warning
            });
        }
        if (!GND.Connections.Any())
        {
            errors.Add(new SimulationError
            {
                ComponentId = Id,
                ComponentName = Name,
                Message = "QTR-8 GND not connected",
                Severity = ErrorSeverity.Warning
            });
        }
        return errors;
    }
}
