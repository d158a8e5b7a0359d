/*
 * Models a servo as a two-position actuator. Update requires VCC High and GND Low and treats any
 * driven Signal as active. It sets Angle to 90 for a High signal and to 0 otherwise. Validate
 * reports an error on a Signal that is both unconnected and floating, and warns on an unconnected
 * VCC or GND.
 */
using System.Collections.Generic;
using System.Linq;
namespace CylaRex.Models.Components;

public class ServoMotor : Component
{
    public Pin Signal { get; private set; }   // PWM signal
    public Pin VCC    { get; private set; }   // power
    public Pin GND    { get; private set; }   // ground
    public float Angle { get; set; }          // 0-180 degrees
    public bool  IsActive { get; set; }

    public ServoMotor()
    {
        Name = "Servo Motor";
        Signal = new Pin("Signal", PinType.Digital);
        VCC    = new Pin("VCC",    PinType.Power);
        GND    = new Pin("GND",    PinType.Ground);
        Pins.Add(Signal);
        Pins.Add(VCC);
        Pins.Add(GND);
    }

    public override void Update()
    {
        // Power is judged by pin states, not wiring, so a supply that is wired but undriven leaves
        // the servo inactive.
        bool powered = VCC.State == PinState.High && GND.State == PinState.Low;
        IsActive = powered && Signal.State != PinState.Floating;
        // A Low signal keeps the servo active at 0 degrees. Losing power or signal also returns it
        // to 0.
        Angle = IsActive && Signal.State == PinState.High ? 90f : 0f;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        // A driven Signal with no connection passes, and so does a connected Signal that floats.
        if (!Signal.Connections.Any() && Signal.State == PinState.Floating)
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "Servo Signal pin not connected", Severity = ErrorSeverity.Error
            });
        if (!VCC.Connections.Any())
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "Servo VCC not connected", Severity = ErrorSeverity.Warning
            });
        if (!GND.Connections.Any())
            errors.Add(new SimulationError
            {
                ComponentId = Id, ComponentName = Name,
                Message = "Servo GND not connected", Severity = ErrorSeverity.Warning
            });
        return errors;
    }
}
