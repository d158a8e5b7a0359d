/*
 * Models an eight-channel line sensor whose readings all come from LineOffset through
 * QtrCalibration.Coverage. Value scales coverage to 0..1000 and Raw scales it to 60..960. Position
 * turns the channel values into a weighted estimate and remembers it, so when the line is lost the
 * estimate snaps to the side last seen. Update drives S1..S8 High only while powered and above
 * 500, and LineValue maps pin names to readings.
 */
using System.Collections.Generic;
using System.Linq;
using CylaRex.CaldeLix.Engine;
using CylaRex.Engine;

namespace CylaRex.Models.Components;

/// <summary>8-channel line/reflectance array modelled on a QTR-8: VCC/GND plus
/// S1..S8 digital outputs, channel S1 leftmost. <see cref="LineOffset"/> (sensor
/// position relative to the line, −4.5..+4.5) drives both the per-channel
/// readings and the weighted <see cref="Position"/>
/// (0..7000, 3500 = centred, 0 = hard left, 7000 = hard right).</summary>
public class QtrSensor : Component
{
    public const int Count = 8;

    public Pin VCC { get; private set; }
    public Pin GND { get; private set; }
    public Pin[] Outputs { get; } = new Pin[Count];

    private double _offset;
    public double LineOffset { get => _offset; set => _offset = Math.Clamp(value, -4.5, 4.5); }
    public bool Analog { get; set; }
    /// <summary>
    /// Holds the last estimate between reads of Position; it starts centred.
    /// </summary>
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

    /// <summary>
    /// Checks wiring only, not pin states: VCC and GND each need at least one connection.
    /// </summary>
    public bool Powered => VCC.Connections.Any() && GND.Connections.Any();

    /// <summary>Channel <paramref name="i"/> (0 = S1 leftmost) reflectance
    /// 0..1000, higher = blacker.</summary>
    public int Value(int i) => (int)Math.Round(QtrCalibration.Coverage(i, _offset) * 1000);

    /// <summary>Channel <paramref name="i"/> raw reading: coverage × 900 + 60.</summary>
    public int Raw(int i) => (int)Math.Round(60 + 900 * QtrCalibration.Coverage(i, _offset));

    public int IndexOf(Pin p) => System.Array.IndexOf(Outputs, p);

    /// <summary>Weighted line position 0 (left) ..7000 (right), channel i weighing
    /// i*1000. When the array is entirely off the line it snaps to 0 if the last
    /// estimate was left of centre, 7000 otherwise.</summary>
    public int Position
    {
        get
        {
            long sum = 0, weighted = 0;
            bool seen = false;
            for (int i = 0; i < Count; i++)
            {
                int v = Value(i);
                // A channel above 200 marks the line as found, but every channel above 50 adds
                // weight. For example, S4 and S5 at 1000 each give (3000 + 4000) × 1000 / 2000 =
                // 3500.
                if (v > 200) seen = true; // a channel stands clearly on the line
                if (v > 50) { sum += v; weighted += (long)v * i * 1000; }
            }
            // With no channel above 200 the estimate snaps to an edge, and an exact 3500 counts as
            // right and becomes 7000. Reading Position therefore updates state, so each read can
            // change the next one.
            if (seen && sum > 0) _lastPosition = (int)(weighted / sum);
            else _lastPosition = _lastPosition < 3500 ? 0 : 7000;
            return _lastPosition;
        }
    }

    /// <summary>Some channel reads above the detection threshold.</summary>
    public bool OnLine => Enumerable.Range(0, Count).Any(i => Value(i) > 200);

    /// <summary>Virtual-ADC reading for one pin name: <c>LINE_POS</c> = weighted
    /// position (0 left..7000 right), <c>LINE_SIDE</c> = side of the line,
    /// otherwise the channel (1..8) numbered from the sixth character on.</summary>
    public int LineValue(string pin)
    {
        if (pin == "LINE_POS") return Position;
        // LineSide receives a fresh read of Position, which also refreshes the remembered
        // estimate.
        if (pin == "LINE_SIDE") return SimulationEngine.LineSide(Position, OnLine);
        // A name whose text from index 5 parses as 1..8 reads that channel, so a 3 there returns
        // Value(2). Anything else returns 0.
        return int.TryParse(pin.AsSpan(5), out int ch) && ch is >= 1 and <= 8
            ? Value(ch - 1) : 0;
    }

    public override void Update()
    {
        // An unpowered array holds every output Low, whatever the coverage.
        for (int i = 0; i < Count; i++)
            Outputs[i].State = Powered && Value(i) > 500 ? PinState.High : PinState.Low;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        // Warns on each unconnected supply pin separately, matching the check in Powered.
        if (!VCC.Connections.Any())
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "QTR-8 VCC not connected", Severity = ErrorSeverity.Warning
            });
        if (!GND.Connections.Any())
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "QTR-8 GND not connected", Severity = ErrorSeverity.Warning
            });
        return errors;
    }
}
