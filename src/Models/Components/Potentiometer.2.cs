namespace CylaRex.Models.Components;

/// <summary>
/// 10 kΩ potentiometer producing a 0..1023 analog value on its Wiper pin.
///
/// The knob position is modelled as "value in 10-bit ADC counts" because
/// that's what the sketch's analogRead() returns.
/// </summary>
public class Potentiometer : Component
{
    private int _value = 512;

    /// <summary>Current ADC value 0..1023 — reflects the knob's angle.</summary>
    public int Value
    {
        get => _value;
        set => _value = Math.Clamp(value, 0, 1023);
    }

    /// <summary>Fraction 0..1 of the total range, for driving the knob renderer's rotation angle.</summary>
    public float Fraction => _value / 1023f;

    /// <summary>Advances one "tap" of 128 counts, wrapping to 0 past the end.</summary>
    public void StepValue()
    {
        // Writes the field directly, skipping the clamp: from 1000 it would reach 1128, so it
        // wraps to 0 instead; from 896 it gives 1024, which also wraps to 0.
        _value += 128;
        if (_value > 1023) _value = 0;
    }

    /// <summary>Positions the wiper as a fraction (0 = CCW stop, 1 = CW stop).</summary>
    public void SetFraction(float f)
    {
        // Rounds to the nearest count, so 0.5 gives 512 and 1 gives 1023.
        Value = (int)float.Round(Math.Clamp(f, 0f, 1f) * 1023f);
    }

    public Pin VCC { get; private set; }
    public Pin Wiper { get; private set; }
    public Pin GND { get; private set; }

    public Potentiometer()
    {
        Name = "Potentiometer";
        VCC = new Pin("VCC", PinType.Power);
        Wiper = new Pin("Wiper", PinType.Analog);
        GND = new Pin("GND", PinType.Ground);
        Pins.Add(VCC);
        Pins.Add(Wiper);
        Pins.Add(GND);
    }

    public override void Update()
    {
        // Publish a digital too — LOW below half-scale, HIGH above — so a naive
        // digitalRead() sketch still reports sensible values.
        Wiper.State = Value > 511 ? PinState.High : PinState.Low;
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
                Message = "Potentiometer VCC not connected",
                Severity = ErrorSeverity.Warning
            });
        }
        if (!GND.Connections.Any())
        {
            errors.Add(new SimulationError
            {
                ComponentId = Id,
                ComponentName = Name,
                Message = "Potentiometer GND not connected",
                Severity = ErrorSeverity.Warning
            });
        }
        return errors;
    }
}
