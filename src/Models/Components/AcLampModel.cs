namespace CylaRex.Models.Components;

/// <summary>
/// AC lamp. The model just lights the glow when its line (L) pin is driven HIGH.
/// </summary>
public class AcLampModel : Component
{
    /// <summary>
    /// Only L is read during Update; N is never checked.
    /// </summary>
    public Pin L { get; }          // switched line
    public Pin N { get; }          // neutral

    /// <summary>Lamp state from the last simulation step.</summary>
    public bool IsOn { get; private set; }

    public AcLampModel(float x = 0, float y = 0)
    {
        Name = "AC Lamp";
        X    = x; Y = y;
        L = new Pin("L", PinType.Digital);
        N = new Pin("N", PinType.Ground);
        Pins.AddRange(new[] { L, N });
    }

    /// <summary>
    /// Lit only on a High state; Low or Floating leaves the lamp off.
    /// </summary>
    public override void Update() => IsOn = L.State == PinState.High;
    public override List<SimulationError> Validate() => new();
}
