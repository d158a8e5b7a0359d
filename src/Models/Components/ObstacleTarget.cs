/*
 * Holds a pinless obstacle with a distance clamped to 2..400 cm (default 50) and a surface, where
 * only White counts as reflective. Update and Validate do nothing.
 */
using System.Collections.Generic;
using CylaRex.Models;

namespace CylaRex.Models.Components;

/// <summary>Obstacle with a distance (2..400 cm) and a surface; a white surface
/// is reflective.</summary>
public class ObstacleTarget : Component
{
    public ObstacleSurface Surface { get; set; } = ObstacleSurface.Black;

    private int _distanceCm = 50;
    public int DistanceCm
    {
        get => _distanceCm;
        set => _distanceCm = Math.Clamp(value, 2, 400);
    }

    /// <summary>
    /// Uses the same inclusive 30 cm cut as UltrasonicSensor's echo.
    /// </summary>
    public bool IsNear => _distanceCm <= 30;
    public bool IsReflective => Surface == ObstacleSurface.White;

    public ObstacleTarget()
    {
        Name = "Obstacle Target";
    }

    public override void Update() { }
    public override List<SimulationError> Validate() => new();
}
