/*
 * Models an LED. Update sets Brightness to exactly 1 or 0 from the anode and cathode states, and
 * IsOn reads that value back through a small threshold. ColorHex and GlowColor turn Color into
 * colour strings for drawing, and any unlisted colour falls back to the red values. Validate
 * checks the anode and cathode separately.
 */
using System.Linq;
namespace CylaRex.Models.Components;

/// <summary>
/// LED with colour. The renderer uses ColorHex to pick the tint;
/// the simulation just needs to know whether the anode is HIGH against a
/// LOW cathode.
/// </summary>
public class Led : Component
{
    public Pin Anode { get; private set; }
    public Pin Cathode { get; private set; }

    /// <summary>
    /// 0..1 — how bright the LED is lit.
    /// </summary>
    public float Brightness { get; set; } = 0f;

    /// <summary>
    /// Update only ever writes 0 or 1, so this threshold matters only for a Brightness set from
    /// outside, where anything above 0.05 counts as lit.
    /// </summary>
    public bool IsOn => Brightness > 0.05f;

    public LedColor Color { get; set; }

    public string ColorHex => Color switch
    {
        LedColor.Red    => "#FF2222",
        LedColor.Green  => "#22FF44",
        LedColor.Blue   => "#2244FF",
        LedColor.Yellow => "#FFEE22",
        LedColor.White  => "#FFFFFF",
        LedColor.Orange => "#FF8800",
        _               => "#FF2222"
    };

    public string GlowColor => Color switch
    {
        LedColor.Red    => "#FF000088",
        LedColor.Green  => "#00FF4488",
        LedColor.Blue   => "#2244FF88",
        LedColor.Yellow => "#FFEE2288",
        LedColor.White  => "#FFFFFF88",
        LedColor.Orange => "#FF880088",
        _               => "#FF000088"
    };

    public Led(LedColor color = LedColor.Red)
    {
        Color = color;
        // The name uses the enum member's name, so LedColor.Green gives "LED (Green)".
        Name = $"LED ({color})";
        Anode = new Pin("Anode", PinType.Digital);
        Cathode = new Pin("Cathode", PinType.Ground);
        Pins.Add(Anode);
        Pins.Add(Cathode);
    }

    public override void Update()
    {
        // Fully on when forward biased (anode HIGH, cathode LOW), otherwise off.
        bool anodeHigh = Anode.State == PinState.High;
        bool cathodeLow = Cathode.State == PinState.Low;

        // A floating cathode gives 0 even when the anode is High, because only an explicit Low
        // completes the forward bias.
        Brightness = anodeHigh && cathodeLow ? 1f : 0f;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        // This fails only when the anode has no wires and still floats, so a driven anode passes
        // without a wire.
        if (!Anode.Connections.Any() && Anode.State == PinState.Floating)
        {
            errors.Add(new SimulationError
            {
                ComponentId = Id,
                ComponentName = Name,
                Message = "LED Anode (+) is not connected",
                Severity = ErrorSeverity.Error
            });
        }

        // The cathode passes if it reads Low or if any wire comes from a Ground-type source pin.
        if (Cathode.State != PinState.Low && !Cathode.Connections.Any(c => c.SourcePin.Type == PinType.Ground))
        {
            errors.Add(new SimulationError
            {
                ComponentId = Id,
                ComponentName = Name,
                Message = "LED Cathode (-) is not connected to GND",
                Severity = ErrorSeverity.Error
            });
        }
        return errors;
    }
}
