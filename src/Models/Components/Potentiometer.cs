/*
 * Models a potentiometer with a value of 0..1023 that can be set directly, set as a 0..1 fraction,
 * or stepped. Update turns the value into a High or Low wiper state, and Validate warns on an
 * unconnected VCC or GND.
 */
using System.Collections.Generic;
using System.Linq;
using CylaRex.Models;

namespace CylaRex.Models.Components;

public class Potentiometer : Component
{
    public Pin VCC   { get; private set; }
    public Pin Wiper { get; private set; }  // analog out
    public Pin GND   { get; private set; }

    private int _value = 512;
    public int Value
    {
        get => _value;
        set => _value = Math.Clamp(value, 0, 1023);
    }

    /// <summary>Value as a fraction 0..1.</summary>
    public float Fraction => _value / 1023f;

    /// <summary>Steps the value up by 128 and wraps to 0 past the top.</summary>
    public void StepValue()
    {
        // Writes the field directly, so the wrap, not the clamp, keeps the value in range. From
        // 512 the steps are 640, 768 and 896, then 1024 wraps to 0.
        _value += 128;
        if (_value > 1023) _value = 0;
    }

    public void SetFraction(float f)
    {
        // Clamps the fraction first and then rounds, so 0.5 gives 511.5, which rounds to 512.
        Value = (int)MathF.Round(Math.Clamp(f, 0f, 1f) * 1023f);
    }

    public Potentiometer()
    {
        Name  = "Potentiometer";
        VCC   = new Pin("VCC",   PinType.Power);
        Wiper = new Pin("Wiper", PinType.Analog);
        GND   = new Pin("GND",   PinType.Ground);
        Pins.Add(VCC);
        Pins.Add(Wiper);
        Pins.Add(GND);
    }

    /// <summary>
    /// The default of 512 already drives the wiper High; 511 is the highest value that gives Low.
    /// </summary>
    public override void Update()
    {
        // Wiper position = value / 1023 → digital output goes HIGH when past halfway
        Wiper.State = _value > 511 ? PinState.High : PinState.Low;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        if (!VCC.Connections.Any())
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "Potentiometer VCC not connected",
                Severity = ErrorSeverity.Warning
            });
        if (!GND.Connections.Any())
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "Potentiometer GND not connected",
                Severity = ErrorSeverity.Warning
            });
        return errors;
    }
}
