using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>
/// The PID lesson's track — the line track with the reflectance array under the
/// robot (8 sensors, placed in the robot's own frame) and the trail of the ride so far.
/// </summary>
public sealed class PidTrackDrawable : IDrawable
{
    public LineTrack Track { get; set; } = LineTrack.Default();
    public float RobotX { get; set; }
    public float RobotY { get; set; }
    public float Heading { get; set; }
    /// <summary>sensor[0..7] readings; a reading above 0.02 lights its sensor.</summary>
    public double[] Sensors { get; set; } = new double[8];
    /// <summary>The ride, oldest first.</summary>
    public List<(float, float)> Trail { get; } = new();

    private static Color T(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        var surface = T("BoardRaised");
        var ink = T("TraceLine");
        var live = T("TraceLive");
        var silk = T("FiberBright");
        var silkDim = T("FiberAntiAlias");
        var pink = T("Led");
        var deep = T("BoardSurface");
        float k = Math.Min(r.Width / 400f, r.Height / 260f);
        float ox = (r.Width - 400 * k) / 2, oy = (r.Height - 260 * k) / 2;
        PointF P(float x, float y) => new(ox + x * k, oy + y * k);

        cv.FillColor = surface;                            // the board
        cv.FillRoundedRectangle(ox, oy, 400 * k, 260 * k, 14);
        cv.StrokeColor = ink;
        cv.StrokeSize = 1f;
        cv.DrawRoundedRectangle(ox, oy, 400 * k, 260 * k, 14);

        // the track — a thick loop, the line the robot follows
        var loop = new PathF();
        for (int i = 0; i < Track.Points.Count; i++)
        {
            var p = P(Track.Points[i].Item1, Track.Points[i].Item2);
            if (i == 0) loop.MoveTo(p); else loop.LineTo(p);
        }
        loop.Close();
        cv.StrokeColor = silkDim;
        cv.StrokeSize = 12 * k;
        cv.StrokeLineJoin = LineJoin.Round;
        cv.DrawPath(loop);

        if (Trail.Count > 1)                               // the ride so far — a trail polyline
        {
            var tr = new PathF();
            tr.MoveTo(P(Trail[0].Item1, Trail[0].Item2));
            for (int i = 1; i < Trail.Count; i++) tr.LineTo(P(Trail[i].Item1, Trail[i].Item2));
            cv.StrokeColor = pink;
            cv.StrokeSize = 1.6f;
            cv.DrawPath(tr);
        }

        // the robot, facing along its heading; sensors ride its own frame
        var at = P(RobotX, RobotY);
        cv.SaveState();
        cv.Rotate(Heading * 180f / MathF.PI, at.X, at.Y);
        float w = 26 * k, h = 24 * k;
        cv.FillColor = deep;
        cv.FillRoundedRectangle(at.X - w / 2, at.Y - h / 2, w, h, 6 * k);   // chassis
        cv.StrokeColor = live;
        cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(at.X - w / 2, at.Y - h / 2, w, h, 6 * k);
        cv.FillColor = silk;                               // side wheels
        cv.FillRoundedRectangle(at.X - 7 * k, at.Y - h / 2 - 4 * k, 14 * k, 4 * k, 1.5f);
        cv.FillRoundedRectangle(at.X - 7 * k, at.Y + h / 2, 14 * k, 4 * k, 1.5f);
        cv.RestoreState();

        // the array: the eight sensors under the robot — each reading fills its
        // sensor (stronger reading, more opaque), every sensor keeps its ring
        var rob = new PidRobot { X = RobotX, Y = RobotY, Heading = Heading };
        float rad = Math.Max(2.5f, 2.6f * k);
        for (int i = 0; i < 8; i++)
        {
            var (sx, sy) = rob.SensorPosition(i);
            var p = P(sx, sy);
            double read = i < Sensors.Length ? Sensors[i] : 0;
            if (read > 0.02)
            {
                cv.FillColor = silk;
                cv.Alpha = (float)Math.Clamp(read, 0.25, 1.0);
                cv.FillCircle(p, rad);
                cv.Alpha = 1f;
            }
            cv.StrokeColor = silk;
            cv.StrokeSize = 1f;
            cv.DrawCircle(p, rad);
        }
    }
}
