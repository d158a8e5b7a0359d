namespace CylaRex.CaldeLix.Engine;

using System;

/// <summary>
/// The car on the track. It has three distance sensors, read in the
/// <c>(left, front, right)</c> order, and three drive actions.
/// </summary>
public struct ThinkRobot
{
    /// <summary>The body's radius.</summary>
    public const double Radius = 8;

    /// <summary>How far the sensors see.</summary>
    public const double SensorRange = 100;

    /// <summary>How far the side sensors point from straight ahead — 40°.</summary>
    public const double SensorAngle = 0.6981317007977318;

    /// <summary>Seconds per tick.</summary>
    public const double Dt = 0.1;
    /// <summary>
    /// Units a second; one Forward tick moves 30 × 0.1 = 3.
    /// </summary>
    public const double ForwardSpeed = 30;
    /// <summary>
    /// A turn tick moves 15 × 0.1 = 1.5 along the half-turned heading.
    /// </summary>
    public const double TurnSpeed = 15;

    /// <summary>Turning speed in radians a second — 110°.</summary>
    public const double TurnRate = 1.9198621771937625;

    public P2 Pos;
    public double Heading;   // radians

    public ThinkRobot(P2 pos, double heading) { Pos = pos; Heading = heading; }

    /// <summary>
    /// Always three: left, front, right. A policy gets them in this order wherever it is used.
    /// </summary>
    public readonly double[] Sense(ThinkTrack t) =>
        [t.Ray(Pos, Heading - SensorAngle, SensorRange),
         t.Ray(Pos, Heading,             SensorRange),
         t.Ray(Pos, Heading + SensorAngle, SensorRange)];

    /// <summary>
    /// One tick runs in three parts. The car turns by half the tick's turn, moves along the
    /// new heading, then turns by the other half. A turn also moves the car, at the slower speed.
    /// </summary>
    public void Step(DriveAction a)
    {
        double speed = a == DriveAction.Forward ? ForwardSpeed : TurnSpeed;
        // Left subtracts from the heading; in Y-down screen coordinates this turns
        // counter-clockwise on screen.
        double turn = a switch { DriveAction.Left => -TurnRate, DriveAction.Right => TurnRate, _ => 0 };
        // Splitting the turn around the move follows the arc better than turning all at once; each
        // tick turns TurnRate × Dt ≈ 11°.
        Heading += turn * Dt / 2;
        Pos += new P2(Math.Cos(Heading), Math.Sin(Heading)) * speed * Dt;
        Heading += turn * Dt / 2;
    }

    /// <summary>Arabic names, in the left/forward/right order.</summary>
    public static readonly string[] SensorNamesAr = ["شمال", "قدّام", "يمين"];
    public static readonly string[] ActionNamesAr = ["لف شمال", "امشي قدّام", "لف يمين"];
}
