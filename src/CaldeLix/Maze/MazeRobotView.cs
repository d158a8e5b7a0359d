namespace CylaRex.CaldeLix.Maze;

/// <summary>
/// Where the robot is drawn in the maze, with the sensor readings and the
/// move it is shown deciding on.
/// </summary>
public sealed class MazeRobotView
{
    /// <summary>The centre, in square units - kept continuous between squares.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Angle { get; set; }

    /// <summary>The readings the current decision was made from, or none.</summary>
    public Sensors? Sensors { get; set; }
    public Move?    Decision { get; set; }
    public double?  DecisionBase { get; set; }
    public bool Hand { get; set; }
    public bool Learned { get; set; }

    public void Place(int x, int y, Dir heading)
    {
        // Headings map to 90-degree steps, so the integer value of the Dir sets the angle.
        X = x; Y = y; Angle = (int)heading * 90;
    }
}
