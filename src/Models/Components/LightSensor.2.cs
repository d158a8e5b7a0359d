namespace CylaRex.Models.Components;

/// <summary>
/// Photoresistor light sensor with an analog reading and a digital OUT pin.
/// The digital output goes LOW when the light level is above half-scale.
/// </summary>
public class LightSensor : Component
{
    public Pin VCC { get; private set; }
    public Pin GND { get; private set; }
    public Pin OUT { get; private set; }

    /// <summary>
    /// 0..1023 — the raw 10-bit ADC count the MCU would see if the sensor
    /// output were wired to an analog input (A0–A5).
    /// </summary>
    private int _brightness = 800;
    public int Brightness
    {
        get => _brightness;
        set => _brightness = Math.Clamp(value, 0, 1023);
    }

    /// <summary>Coarse light level derived from Brightness.</summary>
    public LightLevel Level =>
        _brightness is < 150 ? LightLevel.Dark
        : _brightness is >= 150 and < 600 ? LightLevel.Dim
        : LightLevel.Bright;

    /// <summary>Raw ADC count, same as Brightness.</summary>
    public int AnalogValue => _brightness;

    /// <summary>Human-readable light-level label for the readout panel.</summary>
    public string LevelLabel => Level switch
    {
        LightLevel.Dark   => "🌑 Dark",
        LightLevel.Dim    => "🌤 Dim",
        LightLevel.Bright => "☀ Bright",
        _                 => "☀ Bright",
    };

    public LightSensor()
    {
        Name = "Light Sensor";
        VCC = new Pin("VCC", PinType.Power);
        GND = new Pin("GND", PinType.Ground);
        OUT = new Pin("OUT", PinType.Digital);

        Pins.Add(VCC);
        Pins.Add(GND);
        Pins.Add(OUT);
    }

    /// <summary>
    /// Inverted sense: above 512 gives Low, so 600 reads Low and 512 reads High. This threshold
    /// differs from the Level bands.
    /// </summary>
    public override void Update()
    {
        // Digital output for sketches that use digitalRead instead of analogRead.
        OUT.State = _brightness > 512 ? PinState.Low : PinState.High;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        // Only checks that a wire exists, not the level on VCC or GND; OUT is driven even when
        // they are unwired.
        if (!VCC.Connections.Any())
        {
            errors.Add(new SimulationError
            {
                ComponentId = Id,
                ComponentName = Name,
                Message = "Light Sensor VCC not connected",
                Severity = ErrorSeverity.Warning
            });
        }
        if (!GND.Connections.Any())
        {
            errors.Add(new SimulationError
            {
                ComponentId = Id,
                ComponentName = Name,
                Message = "Light Sensor GND not connected",
                Severity = ErrorSeverity.Warning
            });
        }
        return errors;
    }
}
