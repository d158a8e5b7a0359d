/*
 * Models a resistor whose value is picked by index from a fixed list of common values, with a
 * short label and a four-band colour tuple for drawing. Electrically it only copies a driven end's
 * state to the other end. Validate warns only when neither end has a connection.
 */
using System.Collections.Generic;
using System.Linq;

namespace CylaRex.Models.Components;

public class Resistor : Component
{
    /// <summary>Common resistor values in ohms.</summary>
    public static readonly int[] CommonValues = {
        100, 220, 330, 470, 1_000, 2_200, 4_700,
        10_000, 47_000, 100_000
    };

    /// <summary>
    /// Index into CommonValues; 1 selects 220 Ω.
    /// </summary>
    private int _valueIndex = 1; // default 220 ohm

    public int ValueIndex
    {
        get => _valueIndex;
        // Out-of-range indices are clamped, so -3 gives 100 Ω and 99 gives 100 kΩ. CycleValue
        // wraps instead, going from 100 kΩ back to 100 Ω.
        set => _valueIndex = Math.Clamp(value, 0, CommonValues.Length - 1);
    }

    public int Resistance => CommonValues[_valueIndex];

    /// <summary>Cycles to the next (higher, wrapping) common value.</summary>
    public void CycleValue() => _valueIndex = (_valueIndex + 1) % CommonValues.Length;

    public string ResistanceLabel
    {
        get
        {
            // The unit is picked by size, so 10_000 gives "10kΩ", 2_200 "2.2kΩ" and 470 "470Ω".
            int r = Resistance;
            if (r >= 1_000_000) return $"{Resistance / 1_000_000}MΩ";
            if (r >= 1_000) return (Resistance / 1_000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "kΩ";
            return $"{Resistance}Ω";
        }
    }

    /// <summary>Standard 4-band color codes for the value.</summary>
    public (string b1, string b2, string b3, string tol) ColorBands => Resistance switch
    {
        100    => ("#8B4513","#000000","#8B4513","#C0C0C0"),
        220    => ("#CC0000","#CC0000","#8B4513","#C0C0C0"),
        330    => ("#FF6600","#FF6600","#8B4513","#C0C0C0"),
        470    => ("#FFFF00","#A020F0","#8B4513","#C0C0C0"),
        1_000  => ("#8B4513","#000000","#CC0000","#C0C0C0"),
        2_200  => ("#CC0000","#CC0000","#CC0000","#C0C0C0"),
        4_700  => ("#FFFF00","#A020F0","#CC0000","#C0C0C0"),
        10_000 => ("#8B4513","#000000","#FF6600","#C0C0C0"),
        47_000 => ("#FFFF00","#A020F0","#FF6600","#C0C0C0"),
        100_000=> ("#8B4513","#000000","#FFFF00","#C0C0C0"),
        _      => ("#888888","#888888","#888888","#C0C0C0"),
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

    /// <summary>
    /// Pin A wins when both ends are driven, so B is overwritten with A's state. If both ends
    /// float, nothing changes.
    /// </summary>
    public override void Update()
    {
        // Pass-through: whichever end is driven (not floating) propagates to
        // the other. No DC divider model.
        if (PinA.State != PinState.Floating)
            PinB.State = PinA.State;
        else if (PinB.State != PinState.Floating)
            PinA.State = PinB.State;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        bool aConnected = PinA.Connections.Any();
        bool bConnected = PinB.Connections.Any();
        // One connected end is enough to silence the warning. The message embeds the value label,
        // e.g. "Resistor (220Ω) has no connections".
        if (!aConnected && !bConnected)
            errors.Add(new SimulationError {
                ComponentId   = Id,
                ComponentName = Name,
                Message       = "Resistor (" + ResistanceLabel + ") has no connections",
                Severity      = ErrorSeverity.Warning
            });
        return errors;
    }
}
