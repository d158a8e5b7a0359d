/*
 * Models a two-pin buzzer that counts as active only while Positive reads High and Negative reads
 * Low through at least one wire. Update derives IsActive from the current pin states. Validate
 * checks each pin separately, so it can return zero, one or two errors.
 */
using System.Linq;
namespace CylaRex.Models.Components;

public class Buzzer : Component
{
    public Pin Positive { get; private set; }
    public Pin Negative { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>Square-wave frequency to emit when active. Defaults to 2205 Hz.</summary>
    public int FrequencyHz { get; set; } = 2205;

    public Buzzer()
    {
        Name = "Buzzer";
        Positive = new Pin("Positive (+)", PinType.Digital);
        Negative = new Pin("Negative (−)", PinType.Ground);
        Pins.Add(Positive);
        Pins.Add(Negative);
    }

    public override void Update()
    {
        bool isPositiveHigh = Positive.State == PinState.High;
        // A Negative that reads Low but has no wire still leaves the buzzer silent.
        bool isNegativeLow = Negative.State == PinState.Low && Negative.Connections.Any();
        IsActive = isPositiveHigh && isNegativeLow;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        // This fails only when Positive has no wires and still floats, so a pin already driven
        // High or Low passes.
        if (!Positive.Connections.Any() && Positive.State == PinState.Floating)
        {
            errors.Add(new SimulationError
            {
                ComponentId = Id,
                ComponentName = Name,
                Message = "Buzzer Positive (+) is not connected",
                Severity = ErrorSeverity.Error
            });
        }

        // Negative passes if it reads Low or if any wire comes from a Ground-type source. For
        // example, a floating Negative wired only from a Digital source fails.
        if (Negative.State != PinState.Low && !Negative.Connections.Any(c => c.SourcePin.Type == PinType.Ground))
        {
            errors.Add(new SimulationError
            {
                ComponentId = Id,
                ComponentName = Name,
                Message = "Buzzer Negative (−) is not connected to GND",
                Severity = ErrorSeverity.Error
            });
        }
        return errors;
    }
}
