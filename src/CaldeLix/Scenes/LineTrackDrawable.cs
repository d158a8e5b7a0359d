using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>Labs 3 and 4's picture: the robot on the taped track, its two sensor specks on the floor. A speck is filled where the sensor reads the line, a ring where it does not.</summary>
public sealed class LineTrackDrawable : IDrawable
{
    public LineTrack Track { get; set; } = LineTrack.Default();
    public float RobotX { get; set; }
    public float RobotY { get; set; }
    public float Heading { get; set; }
    public int[] Reading { get; set; } = new int[2];
    static Color T(string key) => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.Gray;

    readonly CachedPath _tape = new CachedPath();
    readonly NoseShape _nose = new NoseShape();

    public void Draw(ICanvas cv, RectF r)
    {
        var plate = T("BoardRaised");
        var trace = T("TraceLine");
        var ink = T("TraceLive");
        var silk = T("");      // the wheels and sensor specks
        var tapeInk = T("");
        var body = T("BoardSurface");
        float k = System.Math.Min(r.Width / 400, r.Height / 260), ox = (r.Width - 400 * k) / 2, oy = (r.Height - 260 * k) / 2;

        PointF P(float x, float y) => new PointF(ox + x * k, oy + y * k);

        cv.FillColor = plate; cv.FillRoundedRectangle(ox, oy, 400 * k, 260 * k, 14);
        cv.StrokeColor = trace; cv.StrokeSize = 1; cv.DrawRoundedRectangle(ox, oy, 400 * k, 260 * k, 14);

        // The tape. The shape is cached with the track, not built again every frame.
        var tape = _tape.Get(Track, r, 0, () =>
        {
            var tp = new PathF();
            for (int i = 0; i < Track.Points.Count; i++)
            {
                var pt = P(Track.Points[i].Item1, Track.Points[i].Item2);
                if (i == 0) tp.MoveTo(pt); else tp.LineTo(pt);
            }
            tp.Close();
            return tp;
        });
        cv.StrokeColor = tapeInk; cv.StrokeSize = 12 * k; cv.StrokeLineJoin = LineJoin.Round;
        cv.DrawPath(tape);

        // The robot body, turned to its heading.
        var c = P(RobotX, RobotY);
        var bodyRot = Heading * 180f / 3.1415927f;
        cv.SaveState();
        cv.Rotate(bodyRot, c.X, c.Y);
        float bw = 30 * k, bh = 26 * k;
        cv.FillColor = body;
        cv.FillRoundedRectangle(c.X - bw / 2, c.Y - bh / 2, bw, bh, 6 * k);
        cv.StrokeColor = ink; cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(c.X - bw / 2, c.Y - bh / 2, bw, bh, 6 * k);
        cv.FillColor = silk;       // both wheels share the one axle line
        cv.FillRoundedRectangle(c.X - 7 * k, c.Y - bh / 2 - 4 * k, 14 * k, 4 * k, 1.5f);
        cv.FillRoundedRectangle(c.X - 7 * k, c.Y + bh / 2, 14 * k, 4 * k, 1.5f);
        cv.FillColor = ink;
        _nose.Fill(cv, new PointF(c.X + bw / 2, c.Y), 0, 5 * k, 5 * k / 0.55f);
        cv.RestoreState();

        var r0 = new LineRobot { X = RobotX, Y = RobotY, Heading = Heading };
        var l = P(r0.LeftSensor.Item1, r0.LeftSensor.Item2);
        var rr = P(r0.RightSensor.Item1, r0.RightSensor.Item2);
        DrawSensor(cv, l, Reading[0] == 1, k, silk);
        DrawSensor(cv, rr, Reading[1] == 1, k, silk);
    }

    // On the line: the speck is filled. Off it: a ring in the same ink.
    static void DrawSensor(ICanvas cv, PointF p, bool onLine, float k, Color silk)
    {
        float rr = System.Math.Max(3.5f, 3.5f * k);
        if (onLine) { cv.FillColor = silk; cv.FillCircle(p, rr); }
        else { cv.StrokeColor = silk; cv.StrokeSize = 1.5f; cv.DrawCircle(p, rr); }
    }
}
