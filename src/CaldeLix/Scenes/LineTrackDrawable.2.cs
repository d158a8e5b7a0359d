using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>
/// The closed-loop track sim: the loop with the robot riding it, its wheels,
/// the sensor pair under its nose (filled where the sensor was on the line),
/// and a heading triangle — what the learner sees while the child's program steers.
/// </summary>
public sealed class LineTrackDrawable : IDrawable
{
    public LineTrack Track { get; set; } = LineTrack.Default();
    public float RobotX { get; set; }
    public float RobotY { get; set; }
    public float Heading { get; set; }
    public int[] Reading { get; set; } = new int[2];

    private static Color T(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        var surface = T("BoardRaised");
        var ink = T("TraceLine");
        var live = T("TraceLive");
        var silk = T("FiberBright");
        var silkDim = T("FiberAntiAlias");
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

        // the robot, facing along its heading
        var at = P(RobotX, RobotY);
        cv.SaveState();
        cv.Rotate(Heading * 180f / MathF.PI, at.X, at.Y);
        float w = 30 * k, h = 26 * k;
        cv.FillColor = deep;
        cv.FillRoundedRectangle(at.X - w / 2, at.Y - h / 2, w, h, 6 * k);   // chassis
        cv.StrokeColor = live;
        cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(at.X - w / 2, at.Y - h / 2, w, h, 6 * k);
        cv.FillColor = silk;                               // wheels
        cv.FillRoundedRectangle(at.X - 7 * k, at.Y - h / 2 - 4 * k, 14 * k, 4 * k, 1.5f);
        cv.FillRoundedRectangle(at.X - 7 * k, at.Y + h / 2, 14 * k, 4 * k, 1.5f);
        var tri = new PathF();                             // heading marker ▶ (in-robot frame)
        tri.MoveTo(at.X + w / 2, at.Y - 5 * k);
        tri.LineTo(at.X + w / 2 + 5 * k, at.Y);
        tri.LineTo(at.X + w / 2, at.Y + 5 * k);
        tri.Close();
        cv.FillColor = live;
        cv.FillPath(tri);
        cv.RestoreState();

        var rob = new LineRobot { X = RobotX, Y = RobotY, Heading = Heading };
        DrawSensor(cv, P(rob.LeftSensor.Item1, rob.LeftSensor.Item2), Reading[0] == 1, k, silk);
        DrawSensor(cv, P(rob.RightSensor.Item1, rob.RightSensor.Item2), Reading[1] == 1, k, silk);
    }

    private static void DrawSensor(ICanvas cv, PointF p, bool onLine, float k, Color silk)
    {
        float rad = Math.Max(3.5f, 3.5f * k);
        if (onLine) { cv.FillColor = silk; cv.FillCircle(p, rad); }
        else { cv.StrokeColor = silk; cv.StrokeSize = 1.5f; cv.DrawCircle(p, rad); }
    }
}
