namespace CylaRex.CaldeLix.Engine;

/// <summary>A closed loop of black line on white paper, and whether a point is on it.
/// <para>The line is a path of points joined end to start. A point is on the line
/// when it is within half the line's width of the path.</para></summary>
public sealed class LineTrack
{
    public const float Width = 400f;
    public const float Height = 260f;

    /// <summary>Half the width of the black tape.</summary>
    public const float HalfLine = 6f;

    /// <summary>The path, in order. The last point joins back to the first.</summary>
    public IReadOnlyList<(float X, float Y)> Points { get; }

    private LineTrack(List<(float, float)> pts) => Points = pts;

    /// <summary>The track the lesson ships with.</summary>
    public static LineTrack Default()
    {
        // Sampled densely: the sensor spots sit a few pixels directly ahead of the
        // wheels, well inside a single segment of a coarse polygon.
        var pts = new List<(float, float)>(360);

        // One continuous closed path: an oval with a few hills added.
        const int n = 360;
        for (int k = 0; k < n; k++)
        {
            double a = 2 * Math.PI * k / n;
            double x = 200 + 150 * Math.Cos(a);
            double y = 130 + 82 * Math.Sin(a) + 18 * Math.Sin(3 * a);
            pts.Add(((float)x, (float)y));
        }
        return new LineTrack(pts);
    }

    /// <summary>How far <paramref name="x"/>, <paramref name="y"/> is from the
    /// nearest point of the line.</summary>
    public float DistanceTo(float x, float y)
    {
        float best = float.MaxValue;
        for (int i = 0; i < Points.Count; i++)
        {
            var (ax, ay) = Points[i];
            var (bx, by) = Points[(i + 1) % Points.Count];
            float dx = bx - ax, dy = by - ay;
            float len2 = dx * dx + dy * dy;
            float t = len2 == 0 ? 0 : Math.Clamp(((x - ax) * dx + (y - ay) * dy) / len2, 0f, 1f);
            float px = ax + t * dx - x, py = ay + t * dy - y;
            best = Math.Min(best, px * px + py * py);
        }
        return MathF.Sqrt(best);
    }

    public bool IsOnLine(float x, float y) => DistanceTo(x, y) <= HalfLine;
}
