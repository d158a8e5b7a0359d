/*
 * Models a two-pin resistor whose resistance comes from a fixed table picked by index. Setting the
 * index clamps it and cycling wraps it, and the label and colour bands are both derived from the
 * selected value. During simulation, Update copies a driven state from one pin to the other, and
 * Validate flags a resistor that has no wires at all.
 */
using CylaRex.Engine;
using CylaRex.ML;

namespace CylaRex.Models.Components;

public class Resistor : Component
{
    public static readonly int[] CommonValues = { 100, 220, 330, 470, 1000, 2200, 4700, 10000, 47000, 100000 };
    /// <summary>
    /// Default index 1 selects 220Ω from CommonValues.
    /// </summary>
    private int _valueIndex = 1;

    public int ValueIndex
    {
        get => _valueIndex;
        // Out-of-range indexes snap to the ends, so -3 becomes 0 (100Ω) and 42 becomes 9 (100kΩ).
        set => _valueIndex = Math.Clamp(value, 0, CommonValues.Length - 1);
    }

    public int Resistance => CommonValues[_valueIndex];

    /// <summary>
    /// Wraps past the end of the table, so from index 9 (100kΩ) the next tap goes back to index 0
    /// (100Ω).
    /// </summary>
    public void CycleValue() => _valueIndex = (_valueIndex + 1) % CommonValues.Length;

    /// <summary>
    /// Uses integer division, so 10000 gives "10kΩ", while 220 falls through to "220Ω".
    /// </summary>
    public string ResistanceLabel => Resistance switch
    {
        >= 1_000_000 => $"{Resistance / 1_000_000}MΩ",
        >= 1_000 => $"{Resistance / 1_000}kΩ",
        _ => $"{Resistance}Ω"
    };

    // Standard four-band resistor colour code: first digit, second digit, multiplier, silver tolerance.
    public (string Band1, string Band2, string Band3, string Band4) ColorBands => Resistance switch
    {
        100    => ("#8B4513", "#000000", "#8B4513", "#C0C0C0"),
        220    => ("#CC0000", "#CC0000", "#8B4513", "#C0C0C0"),
        330    => ("#FF6600", "#FF6600", "#8B4513", "#C0C0C0"),
        470    => ("#FFFF00", "#A020F0", "#8B4513", "#C0C0C0"),
        1000   => ("#8B4513", "#000000", "#CC0000", "#C0C0C0"),
        2200   => ("#CC0000", "#CC0000", "#CC0000", "#C0C0C0"),
        4700   => ("#FFFF00", "#A020F0", "#CC0000", "#C0C0C0"),
        10000  => ("#8B4513", "#000000", "#FF6600", "#C0C0C0"),
        47000  => ("#FFFF00", "#A020F0", "#FF6600", "#C0C0C0"),
        100000 => ("#8B4513", "#000000", "#FFFF00", "#C0C0C0"),
        _      => ("#888888", "#888888", "#888888", "#C0C0C0")
    };

    public Pin PinA { get; private set; }
    public Pin PinB { get; private set; }

    public Resistor()
    {
        Name = "Resistor";
        PinA = new Pin("Pin A", PinType.Analog);
        PinB = new Pin("Pin B", PinType.Analog);
        Pins.Add(PinA);
        Pins.Add(PinB);
    }

    public override void Update()
    {
        // If PinA is driven, it wins and overwrites PinB. PinB only drives PinA when PinA is
        // Floating, and if both are Floating nothing changes.
        if (PinA.State != PinState.Floating)
            PinB.State = PinA.State;
        else if (PinB.State != PinState.Floating)
            PinA.State = PinB.State;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        // Warns only when neither pin has a connection, so a resistor wired on one side passes.
        if (!PinA.Connections.Any() && !PinB.Connections.Any())
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = $"Resistor ({ResistanceLabel}) has no connections",
                Severity = ErrorSeverity.Warning
            });
        return errors;
    }
}
