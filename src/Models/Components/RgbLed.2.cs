/*
 * Models an RGB LED with three channel pins and a shared cathode. Update turns each channel's pin
 * state into a brightness between 0 and 1, but only while the cathode is Low. IsOn and
 * CurrentColor read those brightness values. Validate warns when no channel is wired or driven,
 * and reports an error when the cathode is neither Low nor fed from a ground pin.
 */
using CylaRex.Engine;
using CylaRex.ML;

namespace CylaRex.Models.Components;

public class RgbLed : Component
{
    public Pin RedPin   { get; private set; }
    public Pin GreenPin { get; private set; }
    public Pin BluePin  { get; private set; }
    public Pin Cathode  { get; private set; }

    public float RedBrightness   { get; set; }
    public float GreenBrightness { get; set; }
    public float BlueBrightness  { get; set; }

    /// <summary>
    /// The 0.05 threshold makes small leftover brightness values count as off.
    /// </summary>
    public bool IsOn => RedBrightness > 0.05f || GreenBrightness > 0.05f || BlueBrightness > 0.05f;

    /// <summary>
    /// Scales each 0–1 brightness to a byte, so red 1, green 1, blue 0 gives (255, 255, 0), which
    /// is yellow.
    /// </summary>
    public Color CurrentColor => Color.FromRgb(
        (byte)(RedBrightness   * 255),
        (byte)(GreenBrightness * 255),
        (byte)(BlueBrightness  * 255));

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
        // Any cathode state other than Low, Floating included, blanks every channel before the
        // pins are read.
        if (Cathode.State != PinState.Low)
        {
            RedBrightness = GreenBrightness = BlueBrightness = 0f;
            return;
        }

        // A Floating channel pin matches neither the High nor the Low check, so that channel keeps
        // its previous brightness.
        if (RedPin.State   == PinState.High) RedBrightness   = 1f;
        if (GreenPin.State == PinState.High) GreenBrightness = 1f;
        if (BluePin.State  == PinState.High) BlueBrightness  = 1f;

        if (RedPin.State   == PinState.Low) RedBrightness   = 0f;
        if (GreenPin.State == PinState.Low) GreenBrightness = 0f;
        if (BluePin.State  == PinState.Low) BlueBrightness  = 0f;
    }

    public override List<SimulationError> Validate()
    {
        // #298: a single-channel LED (only one colour wired) is valid — only warn when
        // not a single channel is connected at all.
        var errors = new List<SimulationError>();
        // The warning needs every channel to be unconnected and Floating, so a channel driven
        // without a wire still suppresses it.
        if (!RedPin.Connections.Any() && !GreenPin.Connections.Any()
            && !BluePin.Connections.Any() &&
            RedPin.State == PinState.Floating && GreenPin.State == PinState.Floating &&
            BluePin.State == PinState.Floating)
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "RGB LED: no channel (R/G/B) is connected",
                Severity = ErrorSeverity.Warning
            });
        // Raises the error only when the cathode is not Low and none of its connections comes from
        // a Ground-type source pin.
        if (Cathode.State != PinState.Low &&
            !Cathode.Connections.Any(c => c.SourcePin.Type == PinType.Ground))
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "RGB LED Cathode (−) is not connected to GND",
                Severity = ErrorSeverity.Error
            });
        return errors;
    }
}
