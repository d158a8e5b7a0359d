using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>The shared arena for scenes 5 and 6: an Explorer driving up a
/// corridor to a junction, then turning into the left or right arm; the
/// target of the arm taken lights up once it has arrived.</summary>
public sealed class ExplorerTurnDrawable : IDrawable
{
    public double T { get; set; }          // 0..1 progress: corridor, then arm
    public Sign? Way { get; set; }         // null = still climbing the corridor
    public bool Arrived { get; set; }      // colors the taken arm's target teal

    public void Draw(ICanvas cv, RectF r)
    {
        var ground = SignInk.T("BoardRaised"); var line = SignInk.T("TraceLine");
        var body = SignInk.T(""); var mark = SignInk.T("");
        var teal = SignInk.T("Teal"); var surface = SignInk.T("BoardSurface");
        float h = r.Height, w = r.Width;
        float cw = h * 0.3f; float cx = r.X + w / 2, jy = r.Y + h * 0.3f;
        float start = r.Bottom - 2;
        float armReach = cw * 0.75f;
        float lx = r.X + armReach, rxp = r.Right - armReach, ay = r.Bottom - cw * 0.75f;

        // corridor + arms with dashed centre lines
        cv.FillColor = ground;
        cv.FillRoundedRectangle(cx - cw / 2, jy - cw / 2, cw, start - (jy - cw / 2), 10);
        cv.FillRoundedRectangle(r.X + 2, jy - cw / 2, w - 4, cw, cw / 2);
        cv.StrokeColor = line; cv.StrokeSize = 1.5f; cv.StrokeDashPattern = new float[] { 6, 8 };
        cv.DrawLine(cx, start - 6, cx, jy);
        cv.DrawLine(lx, jy, rxp, jy);
        cv.StrokeDashPattern = null;

        // the two targets; the taken one lights up once arrived
        float tr = cw * 0.28f;
        foreach (var (targ, sgn) in new[] { (lx, Sign.Left), (rxp, Sign.Right) })
        {
            bool taken = Arrived && Way == sgn;
            if (taken) { cv.FillColor = teal.WithAlpha(0.35f); cv.FillCircle(targ, jy, tr + 6); }
            cv.StrokeColor = taken ? teal : mark; cv.StrokeSize = 3f; cv.DrawCircle(targ, jy, tr);
            cv.FillColor = taken ? teal : mark; cv.FillCircle(targ, jy, tr * 0.35f);
        }

        // the traversal: up the corridor to the junction, then out one arm
        double t = Math.Clamp(T, 0, 1);
        float x = cx, y, heading = 0;
        if (t <= 0.5 || Way is null)
            y = ay + (jy - ay) * (float)Math.Min(t / 0.5, 1);
        else
        {
            y = jy;
            double u = (t - 0.5) / 0.5;
            heading = (Way == Sign.Right ? 1 : -1) * 90f * (float)Math.Min(u / 0.25, 1);
            double d = Math.Max(0, (u - 0.25) / 0.75);
            float endX = Way == Sign.Right ? rxp - tr - cw * 0.25f : lx + tr + cw * 0.25f;
            x = cx + (endX - cx) * (float)d;
        }
        if (t > 0)
        {
            cv.StrokeColor = teal.WithAlpha(0.6f); cv.StrokeSize = 3; cv.StrokeLineCap = LineCap.Round;
            var path = new PathF(cx, ay);
            path.LineTo(cx, t > 0.5 && Way is not null ? jy : y);
            if (t > 0.5 && Way is not null) path.LineTo(x, jy);
            cv.DrawPath(path);
        }

        float r2 = cw * 0.62f;
        cv.SaveState(); cv.Translate(x, y); cv.Rotate(heading);
        cv.FillColor = surface;                                   // wheels below the chassis
        cv.FillRoundedRectangle(-r2 / 2 - 4, -r2 * 0.3f, 5, r2 * 0.6f, 2);
        cv.FillRoundedRectangle(r2 / 2 - 1, -r2 * 0.3f, 5, r2 * 0.6f, 2);
        cv.FillColor = surface;                                   // chassis
        cv.FillRoundedRectangle(-r2 / 2, -r2 / 2, r2, r2, r2 * 0.2f);
        cv.StrokeColor = body; cv.StrokeSize = 2; cv.DrawRoundedRectangle(-r2 / 2, -r2 / 2, r2, r2, r2 * 0.2f);
        cv.FillColor = body;                                      // eyes mark the heading
        cv.FillCircle(-r2 * 0.18f, -r2 * 0.28f, r2 * 0.08f);
        cv.FillCircle(r2 * 0.18f, -r2 * 0.28f, r2 * 0.08f);
        cv.RestoreState();
    }
}
