/*
 * Models a light sensor with a brightness clamped to 0..1023 that can be set from outside. It
 * exposes a three-way level with a label and returns the raw value as its analog reading. Update
 * drives OUT from a fixed threshold, and Validate warns when VCC or GND has no connection.
 */
using System.Collections.Generic;
using System.Linq;
using CylaRex.Models;

namespace CylaRex.Models.Components;

public class LightSensor : Component
{
    public Pin VCC { get; private set; }
    public Pin GND { get; private set; }
    public Pin OUT { get; private set; }

    public int Brightness
    {
        get => _brightness;
        set => _brightness = Math.Clamp(value, 0, 1023);
    }
    /// <summary>
    /// Cut points: 149 is Dark, 150 to 599 is Dim, and 600 and up is Bright.
    /// </summary>
    public LightLevel Level =>
        _brightness < 150 ? LightLevel.Dark :
        _brightness < 600 ? LightLevel.Dim  : LightLevel.Bright;

    /// <summary>Analog reading: higher brightness = higher value (no inversion).</summary>
    public int AnalogValue => _brightness;

    public string LevelLabel => Level switch
    {
        LightLevel.Dark   => "🌑 Dark",
        LightLevel.Dim    => "🌤 Dim",
        LightLevel.Bright => "☀ Bright",
        _                 => "☀ Bright"
    };

    /// <summary>
    /// The default of 800 reads as Bright and makes Update drive OUT Low.
    /// </summary>
    private int _brightness = 800; // Start at bright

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

    public override void Update()
    {
        // OUT is Low above 512 and High at 512 or below, which is the opposite sense to
        // AnalogValue, so darkness pulls OUT High.
        OUT.State = _brightness > 512
            ? PinState.Low
            : PinState.High;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        if (!VCC.Connections.Any())
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "Light Sensor VCC not connected",
                Severity = ErrorSeverity.Warning
            });
        if (!GND.Connections.Any())
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "Light Sensor GND not connected",
                Severity = ErrorSeverity.Warning
            });
        return errors;
    }
}
