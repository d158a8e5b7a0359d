/*
 * Models a three-pin servo. Update decides whether the servo is powered and receiving a signal,
 * then sets the angle to one of two values. Validate reports a missing Signal wire as an error and
 * missing power wires as warnings.
 */
using CylaRex.Engine;
using CylaRex.ML;

namespace CylaRex.Models.Components;

public class ServoMotor : Component
{
    public Pin Signal { get; private set; }
    public Pin VCC { get; private set; }
    public Pin GND { get; private set; }

    // Angle 0–180 degrees, driven by PWM on Signal
    public float Angle { get; set; }
    public bool IsActive { get; set; }

    public ServoMotor()
    {
        Name = "Servo Motor";
        Signal = new Pin("Signal", PinType.Digital);
        VCC = new Pin("VCC", PinType.Power);
        GND = new Pin("GND", PinType.Ground);
        Pins.AddRange([Signal, VCC, GND]);
    }

    public override void Update()
    {
        // Power needs VCC High and GND Low at the same time, so a floating GND alone leaves the
        // servo unpowered.
        bool powered = VCC.State == PinState.High && GND.State == PinState.Low;
        // A powered servo is still inactive while Signal is Floating.
        IsActive = powered && Signal.State != PinState.Floating;

        // Map PWM duty cycle approximation → angle (simplified: HIGH = 90°, LOW = 0°)
        Angle = IsActive && Signal.State == PinState.High ? 90f : 0f;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        // A Signal pin driven without a connection does not trigger this error.
        if (!Signal.Connections.Any() && Signal.State == PinState.Floating)
            errors.Add(new SimulationError { ComponentId = Id, ComponentName = Name,
                Message = "Servo Signal pin not connected", Severity = ErrorSeverity.Error });
        if (!VCC.Connections.Any())
            errors.Add(new SimulationError { ComponentId = Id, ComponentName = Name,
                Message = "Servo VCC not connected", Severity = ErrorSeverity.Warning });
        if (!GND.Connections.Any())
            errors.Add(new SimulationError { ComponentId = Id, ComponentName = Name,
                Message = "Servo GND not connected", Severity = ErrorSeverity.Warning });
        return errors;
    }
}
