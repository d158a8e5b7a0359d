namespace CylaRex.Models.Components;

/// <summary>
/// Obstacle for the ultrasonic sensor. Carries the distance in cm from the
/// sensor to this target and its surface (white = strong echo, black = weak one).
/// </summary>
public class ObstacleTarget : Component
{
    private int _distanceCm = 50;
    /// <summary>Sensor-to-obstacle path length in centimetres. Clamped to 2..400 cm (typical HC-SR04 range).</summary>
    public int DistanceCm
    {
        get => _distanceCm;
        // Out-of-range values are clamped: 1 becomes 2 and 500 becomes 400.
        set => _distanceCm = Math.Clamp(value, 2, 400);
    }

    /// <summary>
    /// Surface reflectivity, stored on the component itself, not derived from a pin.
    /// </summary>
    public ObstacleSurface Surface { get; set; } = ObstacleSurface.Black;

    /// <summary>A white surface returns a stronger echo.</summary>
    public bool IsReflective => Surface == ObstacleSurface.White;

    /// <summary>True if the target is 30 cm away or closer.</summary>
    public bool IsNear => _distanceCm <= 30;

    /// <summary>
    /// Has no pins, so it never takes part in wiring or validation.
    /// </summary>
    public ObstacleTarget()
    {
        Name = "Obstacle Target";
    }

    public override void Update() { }
    public override List<SimulationError> Validate() => new();
}
