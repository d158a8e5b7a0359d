namespace CylaRex.Models.Components;

/// <summary>
/// Reflective IR obstacle-detection sensor with an active-low digital OUT pin.
/// </summary>
public class InfraredSensor : Component
{
    public Pin VCC { get; }
    public Pin GND { get; }
    public Pin OUT { get; }

    private bool _isDetecting;
    public bool IsDetecting
    {
        get => _isDetecting;
        set => _isDetecting = value;
    }

    public InfraredSensor(float x = 0, float y = 0)
    {
        Name = "IR Sensor";
        X = x; Y = y;
        VCC = new Pin("VCC", PinType.Power);
        GND = new Pin("GND", PinType.Ground);
        OUT = new Pin("OUT", PinType.Digital);
        Pins.AddRange(new[] { VCC, GND, OUT });
    }

    /// <summary>
    /// OUT is driven whether or not VCC or GND is wired.
    /// </summary>
    public override void Update()
    {
        // OUT goes LOW while an obstacle is detected, HIGH otherwise.
        OUT.State = IsDetecting ? PinState.Low : PinState.High;
    }

    public override List<SimulationError> Validate() => new();
}
