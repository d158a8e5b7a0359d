/*
 * Draws the line-following view and an error chart on a MAUI canvas. PidTrackDrawable fits a fixed
 * 400×260 scene into the view. Over that scene it draws the track ring, the robot's trail, the
 * robot body rotated by its heading, and eight sensor circles whose fill follows their readings.
 * ErrorChartDrawable plots (time, value) samples across its width. Both pass their path builders
 * to CachedPath.Get together with the data, the view rect and a count. Both look their colours up
 * in the app's resources by key.
 */
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>The line track seen from above, with the robot, its trail and its sensors.</summary>
public sealed class PidTrackDrawable : IDrawable
{
    public LineTrack Track { get; set; } = LineTrack.Default();
    public float RobotX { get; set; }
    public float RobotY { get; set; }
    public float Heading { get; set; }
    /// <summary>
    /// Eight readings are expected; a shorter array leaves the missing sensors unlit (read as 0),
    /// and extra entries are ignored.
    /// </summary>
    public double[] Sensors { get; set; } = new double[8];
    /// <summary>
    /// Points are in scene units, the same 400×260 space as the robot; this class only reads the
    /// list.
    /// </summary>
    public List<(float X, float Y)> Trail { get; } = new();

    /// <summary>
    /// The cached part of the trail always holds a multiple of this many points; e.g. with 37
    /// points, upto is 32 and the last 5 segments are drawn one by one.
    /// </summary>
    private const int TrailChunk = 16;
    private readonly CachedPath _tape = new(), _trail = new();

    /// <summary>
    /// A missing app, a missing key or a value that is not a Color all give gray.
    /// </summary>
    private static Color T(string key) =>
        Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var o) == true && o is Color c ? c : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        Color panel = T("BoardRaised"), ink = T("TraceLine"), live = T("TraceLive"),
              dim = T("CopperFoam"), bright = T("Teal"), bg = T("BoardSurface"), hot = T("Led");

        // Fit the 400×260 scene into the view and centre it.
        float k = Math.Min(r.Width / 400f, r.Height / 260f);
        // Leftover width or height is split evenly; e.g. a 500×260 view gives k = min(1.25, 1) =
        // 1, ox = 50 and oy = 0.
        float ox = (r.Width - 400f * k) / 2f, oy = (r.Height - 260f * k) / 2f;
        // Every scene coordinate goes through here, so the track, trail, robot and sensors share
        // one scale and offset.
        PointF P(float x, float y) => new(ox + x * k, oy + y * k);

        cv.FillColor = panel;
        cv.FillRoundedRectangle(ox, oy, 400f * k, 260f * k, 14f);
        cv.StrokeColor = ink; cv.StrokeSize = 1f;
        cv.DrawRoundedRectangle(ox, oy, 400f * k, 260f * k, 14f);

        // The ring line, closed through the seam. Fixed for a run → compile once.
        var tape = _tape.Get(Track, r, 0, () => {
            var o = new PathF();
            for (int i = 0; i < Track.Points.Count; i++)
            {
                var q = P(Track.Points[i].X, Track.Points[i].Y);
                if (i == 0) o.MoveTo(q); else o.LineTo(q);
            }
            // Close joins the last point back to the first, so the track list needs no repeated
            // start point.
            o.Close(); return o; });
        // Tape width scales with k, and round joins keep the corners from spiking at that width.
        cv.StrokeColor = bright; cv.StrokeSize = 12f * k;
        cv.StrokeLineJoin = LineJoin.Round; cv.DrawPath(tape);

        // Where the robot has been: whole chunks come from the cached path,
        // the rest is drawn segment by segment.
        if (Trail.Count > 1)
        {
            cv.StrokeColor = hot; cv.StrokeSize = 1.6f;
            // Rounds the count down to a whole number of chunks, and that count is what Get
            // receives.
            int upto = Trail.Count - Trail.Count % TrailChunk;
            // Any nonzero upto is at least 16, so this test only skips the cached path when upto
            // is 0.
            if (upto > 1)
            {
                var t = _trail.Get(Trail, r, upto, () => {
                    var o = new PathF();
                    o.MoveTo(P(Trail[0].X, Trail[0].Y));
                    for (int i = 1; i < upto; i++) o.LineTo(P(Trail[i].X, Trail[i].Y));
                    return o; });
                cv.DrawPath(t);
            }
            // Starting at upto also draws the segment from the last cached point onward;
            // Math.Max(1, …) keeps i - 1 valid when nothing is cached.
            for (int i = Math.Max(1, upto); i < Trail.Count; i++)
                cv.DrawLine(P(Trail[i - 1].X, Trail[i - 1].Y), P(Trail[i].X, Trail[i].Y));
        }

        // The robot, drawn facing its direction of travel.
        var c = P(RobotX, RobotY);
        cv.SaveState();
        // Heading is in radians and Rotate takes degrees; the pivot is the robot's centre in view
        // units. SaveState/RestoreState keep the rotation off the sensors drawn after it.
        cv.Rotate((float)(Heading * 180 / Math.PI), c.X, c.Y);
        float w = 26f * k, h = 24f * k;
        cv.FillColor = bg;
        cv.FillRoundedRectangle(c.X - w / 2, c.Y - h / 2, w, h, 6f * k);
        cv.StrokeColor = live; cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(c.X - w / 2, c.Y - h / 2, w, h, 6f * k);
        cv.FillColor = dim;
        // Two small pads sit just outside the body's top and bottom edges; they are drawn in the
        // rotated frame, so they turn with it.
        cv.FillRoundedRectangle(c.X - 7f * k, c.Y - h / 2 - 4f * k, 14f * k, 4f * k, 1.5f);
        cv.FillRoundedRectangle(c.X - 7f * k, c.Y + h / 2, 14f * k, 4f * k, 1.5f);
        cv.RestoreState();

        // Sensors glow by reading: the alpha follows line cover.
        var rob = new PidRobot { X = RobotX, Y = RobotY, Heading = Heading };
        // The radius scales with the view but never drops below 2.5 pixels.
        float rad = Math.Max(2.5f, 2.6f * k);
        for (int i = 0; i < 8; i++)
        {
            var (sx, sy) = rob.SensorPosition(i);
            var sp = P(sx, sy);
            cv.FillColor = dim;
            double cover = i < Sensors.Length ? Sensors[i] : 0;
            // Readings at or below 0.02 leave the circle unfilled; above that, alpha is clamped to
            // 0.25..1, so 0.1 shows at 0.25 and 0.6 at 0.6. Alpha goes back to 1 before the
            // outline is drawn.
            if (cover > 0.02) { cv.Alpha = (float)Math.Clamp(cover, 0.25, 1); cv.FillCircle(sp, rad); cv.Alpha = 1; }
            cv.StrokeColor = dim; cv.StrokeSize = 1f; cv.DrawCircle(sp, rad);
        }
    }
}

/// <summary>The error term over the last few seconds.</summary>
public sealed class ErrorChartDrawable : IDrawable
{
    /// <summary>
    /// Samples are read in list order, and the last one's time decides the span.
    /// </summary>
    public IReadOnlyList<(float T, double V)> Points { get; set; } = Array.Empty<(float, double)>();
    /// <summary>
    /// This is the shortest span the x axis covers; once the last sample's time passes it, the axis
    /// stretches to fit.
    /// </summary>
    public float TimeSpan { get; set; } = 15f;
    private readonly CachedPath _path = new();

    private static Color T(string key) =>
        Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var o) == true && o is Color c ? c : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        Color baseline = T("TraceLine"), grid = T("TraceLive"), trace = T("Copper");
        // amp leaves a 6-pixel margin, so values of ±1 land on the rules drawn at 6 and Height −
        // 6.
        float mid = r.Height / 2, amp = r.Height / 2 - 6;
        cv.StrokeColor = baseline; cv.StrokeSize = 1f;
        cv.DrawLine(4, 6, r.Width - 4, 6);
        cv.DrawLine(4, r.Height - 6, r.Width - 4, r.Height - 6);
        cv.StrokeColor = grid; cv.DrawLine(4, mid, r.Width - 4, mid);
        // A line needs two points; with fewer, only the three rules are drawn.
        if (Points.Count < 2) return;

        // E.g. with TimeSpan 15 and the last T = 20, span is 20 and a sample at T = 10 sits
        // halfway across the plotted width.
        float span = Math.Max(TimeSpan, Points[Points.Count - 1].T);
        // The builder captures span, mid and amp from this call, and Get also receives the sample
        // count and the view rect.
        var path = _path.Get(Points, r, Points.Count, () => {
            var p = new PathF();
            for (int i = 0; i < Points.Count; i++)
            {
                float x = 4 + (r.Width - 8) * Points[i].T / span;
                // Values outside ±1 are pinned to the edge rules; positive values go up because
                // canvas y grows downward.
                float y = mid - amp * (float)Math.Clamp(Points[i].V, -1, 1);
                if (i == 0) p.MoveTo(x, y); else p.LineTo(x, y);
            }
            return p;
        });
        cv.StrokeColor = trace; cv.StrokeSize = 1.6f;
        cv.DrawPath(path);
    }
}
