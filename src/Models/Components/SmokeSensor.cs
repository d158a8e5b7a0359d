/*
 * Models a smoke sensor with a settable level of 0..1023 that starts at 80; above 500 it counts as
 * detecting. Update mirrors that into two pins: DO is active Low and AO acts as a High/Low flag.
 * AnalogValue carries the full level. Validate warns on an unconnected VCC or GND.
 */
using System.Collections.Generic;
using System.Linq;
using CylaRex.Models;

namespace CylaRex.Models.Components;

public class SmokeSensor : Component
{
    public Pin VCC { get; private set; }
    public Pin GND { get; private set; }
    public Pin DO  { get; private set; }     // digital out: LOW = smoke detected
    public Pin AO  { get; private set; }     // analog out

    private int _smokeLevel = 80;            // 0-1023, clean air starts at 80
    public int SmokeLevel
    {
        get => _smokeLevel;
        set => _smokeLevel = Math.Clamp(value, 0, 1023);
    }

    /// <summary>
    /// A level of exactly 500 still reads as clear; 501 detects.
    /// </summary>
    public bool IsDetecting => _smokeLevel > 500;

    /// <summary>Analog value MQ-2 modules produce: higher = more smoke.</summary>
    public int AnalogValue => _smokeLevel;

    public SmokeSensor()
    {
        Name = "Smoke Sensor";
        VCC = new Pin("VCC", PinType.Power);
        GND = new Pin("GND", PinType.Ground);
        DO  = new Pin("DO",  PinType.Digital);
        AO  = new Pin("AO",  PinType.Analog);
        Pins.Add(VCC);
        Pins.Add(GND);
        Pins.Add(DO);
        Pins.Add(AO);
    }

    public override void Update()
    {
        // At the default of 80, DO is High and AO is Low, and both flip together when the level
        // passes 500.
        DO.State = IsDetecting ? PinState.Low  : PinState.High;
        AO.State = IsDetecting ? PinState.High : PinState.Low;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        if (!VCC.Connections.Any())
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "Smoke Sensor VCC not connected",
                Severity = ErrorSeverity.Warning
            });
        if (!GND.Connections.Any())
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "Smoke Sensor GND not connected",
                Severity = ErrorSeverity.Warning
            });
        return errors;
    }
}
