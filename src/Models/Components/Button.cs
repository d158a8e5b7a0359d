/*
 * Models a two-terminal push button. While it is pressed, the button merges its two pins into one
 * state and pushes that state onto every wired target. When it is released, both pins float and
 * each wired target settles according to its pin mode. Press and Release set IsPressed and call
 * Update at once, so pin states change immediately instead of on the next simulation pass.
 */
using System.Linq;
namespace CylaRex.Models.Components;

public class Button : Component
{
    public Pin Pin1 { get; private set; }
    public Pin Pin2 { get; private set; }
    public bool IsPressed { get; private set; } = false;

    public Button()
    {
        Name = "Push Button";
        Pin1 = new Pin("Pin1", PinType.Digital);
        Pin2 = new Pin("Pin2", PinType.Digital);
        Pins.Add(Pin1);
        Pins.Add(Pin2);
    }

    public void Press() { IsPressed = true; Update(); }
    public void Release() { IsPressed = false; Update(); }

    public override void Update()
    {
        // With the contact open, an InputPullup target reads High and an Input target floats;
        // targets in any other mode keep whatever state they had.
        void ApplyOpen(Pin p)
        {
            foreach (var w in p.Connections)
            {
                if (w.TargetPin.Mode == PinMode.InputPullup) w.TargetPin.State = PinState.High;
                else if (w.TargetPin.Mode == PinMode.Input) w.TargetPin.State = PinState.Floating;
            }
        }

        if (IsPressed)
        {
            // Low wins over High and High wins over Floating, so Pin1 High with Pin2 Low gives Low
            // on both pins.
            PinState state = Pin1.State == PinState.Low || Pin2.State == PinState.Low ? PinState.Low :
                             Pin1.State == PinState.High || Pin2.State == PinState.High ? PinState.High :
                             PinState.Floating;

            Pin1.State = state;
            Pin2.State = state;

            // The merged state overwrites every target pin, whatever mode that target is in.
            foreach (var w in Pin1.Connections) w.TargetPin.State = state;
            foreach (var w in Pin2.Connections) w.TargetPin.State = state;
        }
        else
        {
            Pin1.State = PinState.Floating;
            Pin2.State = PinState.Floating;

            ApplyOpen(Pin1);
            ApplyOpen(Pin2);
        }
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        // This warns only when neither pin has any wire; one wired pin is enough to pass.
        if (!Pin1.Connections.Any() && !Pin2.Connections.Any())
        {
            errors.Add(new SimulationError
            {
                ComponentId = Id,
                ComponentName = Name,
                Message = "Button is not connected",
                Severity = ErrorSeverity.Warning
            });
        }
        return errors;
    }
}
