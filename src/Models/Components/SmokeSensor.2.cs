/*
 * Models a smoke sensor whose level is set directly as a clamped number from 0 to 1023. Update
 * turns that level into a detect/no-detect state on both output pins. Validate checks only that
 * VCC and GND are wired.
 */
using CylaRex.Engine;
using CylaRex.ML;

namespace CylaRex.Models.Components;

public class SmokeSensor : Component
{
    public Pin VCC { get; private set; }
    public Pin GND { get; private set; }
    public Pin DO { get; private set; }
    public Pin AO { get; private set; }

    // Simulation parameter: 0–1023
    private int _smokeLevel = 80;
    public int SmokeLevel
    {
        get => _smokeLevel;
        set => _smokeLevel = Math.Clamp(value, 0, 1023);
    }

    /// <summary>
    /// Detection is strictly above 500, so a level of 500 is clear and 501 detects.
    /// </summary>
    public bool IsDetecting => _smokeLevel > 500;
    public int AnalogValue => _smokeLevel;

    public SmokeSensor()
    {
        Name = "Smoke Sensor";
        VCC = new Pin("VCC", PinType.Power);
        GND = new Pin("GND", PinType.Ground);
        DO = new Pin("DO", PinType.Digital);
        AO = new Pin("AO", PinType.Analog);
        Pins.AddRange([VCC, GND, DO, AO]);
    }

    public override void Update()
    {
        // DO is active-low, going Low on detection. AO is driven as a plain High/Low, while
        // AnalogValue exposes the raw number.
        DO.State = IsDetecting ? PinState.Low : PinState.High;
        AO.State = IsDetecting ? PinState.High : PinState.Low;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        if (!VCC.Connections.Any())
            errors.Add(new SimulationError { ComponentId = Id, ComponentName = Name,
                Message = "Smoke Sensor VCC not connected", Severity = ErrorSeverity.Warning });
        if (!GND.Connections.Any())
            errors.Add(new SimulationError { ComponentId = Id, ComponentName = Name,
                Message = "Smoke Sensor GND not connected", Severity = ErrorSeverity.Warning });
        return errors;
    }
}
