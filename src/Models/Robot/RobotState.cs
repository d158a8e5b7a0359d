/*
 * Holds the changing pose, wheel speeds, sensor readings and run counters of one simulated robot.
 * Callers append the current position with AddTrailPoint and restore the starting values with
 * Reset; nothing here advances the values itself.
 */
namespace CylaRex.Models.Robot;

public class RobotState
{
    public float X { get; set; }
    public float Y { get; set; }
    public float HeadingRad { get; set; }
    public float LeftWheelSpeed { get; set; }
    public float RightWheelSpeed { get; set; }

    public Dictionary<SlotPosition, bool> IrReadings { get; set; } = new();
    public Dictionary<SlotPosition, int> UltrasonicReadings { get; set; } = new();
    public int UltrasonicDistanceCm { get; set; } = 400;

    public bool IrLeftDetecting { get; set; }
    public bool IrRightDetecting { get; set; }

    public int[] LineReadings { get; set; } = new int[8];
    public int LinePosition { get; set; } = 3500;

    public float TotalDistanceCm { get; set; }

    public List<PointF> Trail { get; } = new();
    private const int MaxTrailPoints = 500;

    public bool HasCollided { get; set; }
    public int CollisionCount { get; set; }
    public float ElapsedSeconds { get; set; }

    public void AddTrailPoint()
    {
        Trail.Add(new PointF(X, Y));
        // Adding the 501st point removes index 0, so the trail keeps only the newest 500
        // positions.
        if (Trail.Count > MaxTrailPoints)
            Trail.RemoveAt(0);
    }

    public void Reset(float startX, float startY, float startHeading)
    {
        X = startX;
        Y = startY;
        HeadingRad = startHeading;
        LeftWheelSpeed = 0;
        RightWheelSpeed = 0;
        IrReadings.Clear();
        UltrasonicReadings.Clear();
        IrLeftDetecting = false;
        IrRightDetecting = false;
        // Reset sets the same values as the property initializers, so a reset state reads like a
        // freshly built one.
        UltrasonicDistanceCm = 400;
        // Array.Clear zeroes the entries but keeps the array's current length; the null check
        // covers an array set to null through the setter.
        if (LineReadings != null) Array.Clear(LineReadings);
        LinePosition = 3500;
        TotalDistanceCm = 0;
        HasCollided = false;
        CollisionCount = 0;
        ElapsedSeconds = 0;
        Trail.Clear();
    }
}
