/*
 * Plots train and test loss per epoch as two paths over a shared baseline. Both are scaled by one
 * maximum so the gap between them can be compared.
 */
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>Train (copper, solid) vs test (dashed) loss over epochs —
/// "split the loss by generation": a gap only shows if the held-out
/// curve is on the same axis.</summary>
public sealed class TrainTestChartDrawable : IDrawable
{
    public IReadOnlyList<(double Train, double Test)> Points { get; set; } = Array.Empty<(double, double)>();

    public void Draw(ICanvas cv, RectF r)
    {
        var line = ThemeTokens.ColorOf("TraceLine"); var copper = ThemeTokens.ColorOf("Copper"); var white = ThemeTokens.ColorOf("");
        float l = 6, rr = r.Width - 6, t = 8, bot = r.Height - 6;
        cv.StrokeColor = line; cv.StrokeSize = 1f;
        cv.DrawLine(l, bot, rr, bot);
        // With fewer than two points only the baseline is drawn, which also keeps Points.Count − 1
        // from being zero below.
        if (Points.Count < 2) return;
        // The larger of the two series sets the top, and the 0.01 floor avoids dividing by zero
        // when every loss is 0.
        double max = Math.Max(0.01, Points.Max(p => Math.Max(p.Train, p.Test)));
        PathF Path(Func<(double Train, double Test), double> pick)
        {
            var path = new PathF();
            for (int i = 0; i < Points.Count; i++)
            {
                // Points are spaced evenly; for example, width 212 gives l = 6 and rr = 206, so
                // five points step x by 50.
                float x = l + (rr - l) * i / (Points.Count - 1);
                float y = bot - (float)(pick(Points[i]) / max) * (bot - t);
                if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
            }
            return path;
        }
        cv.StrokeSize = 2f; cv.StrokeColor = copper;
        cv.DrawPath(Path(p => p.Train));
        cv.StrokeColor = white;
        cv.StrokeDashPattern = new float[] { 5, 4 };
        cv.DrawPath(Path(p => p.Test));
        cv.StrokeDashPattern = null;
    }
}
