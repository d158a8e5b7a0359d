/*
 * Models a common-cathode RGB LED whose three channel brightnesses, each 0..1, decide IsOn and the
 * drawn colour. Update zeroes all channels unless the cathode is Low. It then sets each channel to
 * 1 or 0 from a High or Low anode and leaves it unchanged when the anode floats. Validate warns
 * when no channel is wired or driven, and reports an error when an ungrounded cathode has no
 * ground-typed source.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;

namespace CylaRex.Models.Components;

/// <summary>Common-cathode RGB LED: per-channel anode digital pins, cathode to GND.</summary>
public class RgbLed : Component
{
    public Pin RedPin   { get; private set; }
    public Pin GreenPin { get; private set; }
    public Pin BluePin  { get; private set; }
    public Pin Cathode  { get; private set; }

    /// <summary>
    /// Other code can set these directly, not just Update, and a floating anode keeps whatever
    /// value is stored here.
    /// </summary>
    public float RedBrightness   { get; set; }  // 0..1
    public float GreenBrightness { get; set; }
    public float BlueBrightness  { get; set; }

    /// <summary>
    /// A channel at or below 0.05 counts as off.
    /// </summary>
    public bool IsOn => RedBrightness > 0.05f || GreenBrightness > 0.05f || BlueBrightness > 0.05f;
    /// <summary>
    /// Each channel is scaled by 255 and truncated, so 0.5 gives 127.
    /// </summary>
    public Color CurrentColor => Color.FromRgb(
        (byte)(RedBrightness * 255), (byte)(GreenBrightness * 255), (byte)(BlueBrightness * 255));

    public RgbLed()
    {
        Name = "RGB LED";
        RedPin   = new Pin("R (+)", PinType.Digital);
        GreenPin = new Pin("G (+)", PinType.Digital);
        BluePin  = new Pin("B (+)", PinType.Digital);
        Cathode  = new Pin("Cathode (−)", PinType.Ground);
        Pins.Add(RedPin);
        Pins.Add(GreenPin);
        Pins.Add(BluePin);
        Pins.Add(Cathode);
    }

    public override void Update()
    {
        // A floating or High cathode blanks all three channels before any anode is checked.
        if (Cathode.State != PinState.Low) // cathode must be grounded
        {
            RedBrightness = GreenBrightness = BlueBrightness = 0;
            return;
        }
        if (RedPin.State == PinState.High)
            RedBrightness = 1f;
        if (GreenPin.State == PinState.High)
            GreenBrightness = 1f;
        if (BluePin.State == PinState.High)
            BlueBrightness = 1f;
        if (RedPin.State == PinState.Low)
            RedBrightness = 0f;
        if (GreenPin.State == PinState.Low)
            GreenBrightness = 0f;
        if (BluePin.State == PinState.Low)
            BlueBrightness = 0f;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        // A channel counts if it has a connection or a driven state, so a pin that is set without
        // a wire still passes.
        bool anyChannel = RedPin.Connections.Any() || GreenPin.Connections.Any() ||
                          BluePin.Connections.Any() ||
                          RedPin.State != PinState.Floating ||
                          GreenPin.State != PinState.Floating ||
                          BluePin.State != PinState.Floating;
        if (!anyChannel)
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "RGB LED: no channel (R/G/B) is connected",
                Severity = ErrorSeverity.Warning
            });
        // Fails only when the cathode is not Low and none of its connections come from a
        // Ground-typed source pin.
        if (Cathode.State != PinState.Low && !Cathode.Connections.Any(c => c.SourcePin.Type == PinType.Ground))
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "RGB LED Cathode (−) is not connected to GND",
                Severity = ErrorSeverity.Error
            });
        return errors;
    }
}
