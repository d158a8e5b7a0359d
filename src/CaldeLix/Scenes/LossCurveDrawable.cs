/*
 * Plots loss against weight for one input X, bias B and Target by sampling NeuronLesson.LossAt
 * across a fixed weight range. Earlier weights from Trail appear as dots on that curve. The
 * current weight W appears as a copper marker with a dashed tangent whose gradient is the supplied
 * Slope. Loss is clipped to 0..1 on the vertical axis.
 */
using CylaRex.CaldeLix.Engine;
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

public sealed class LossCurveDrawable : IDrawable
{
    /// <summary>
    /// Fixed horizontal range: Px maps -5 to the left margin and 5 to the right, and the tick
    /// labels assume these ends.
    /// </summary>
    public const double WMin = -5, WMax = 5;
    public double X { get; set; } = 1;
    public double W { get; set; } = .5;
    public double B { get; set; }
    public double Target { get; set; } = 1;
    public double Slope { get; set; }

    /// <summary>Weights already visited this run, oldest first. Drawn as small
    /// dots on the curve so the learner sees the search happen, not just its
    /// final position.</summary>
    public System.Collections.Generic.IReadOnlyList<double> Trail { get; set; } = System.Array.Empty<double>();

    public void Draw(ICanvas cv, RectF r)
    {
        var line  = ThemeTokens.ColorOf("TraceLine");
        var live  = ThemeTokens.ColorOf("TraceLive");
        var ink   = ThemeTokens.ColorOf("");
        var dim   = ThemeTokens.ColorOf("");
        var copper = ThemeTokens.ColorOf("Copper");
        var ann   = ThemeTokens.ColorOf("AnnIndigo");
        float l = 30, rr = r.Width - 10, t = 10, bot = r.Height - 22;
        // Linear map, e.g. w = 0 gives (0 - -5) / 10 = 0.5, the midpoint between l and rr.
        float Px(double w) => l + (float)((w - WMin) / (WMax - WMin)) * (rr - l);
        // Loss outside 0..1 is pinned to the bottom or top edge, so off-chart losses draw flat.
        float Py(double loss) => bot - (float)System.Math.Clamp(loss, 0, 1) * (bot - t);

        // axes
        cv.StrokeColor = line; cv.StrokeSize = 1;
        cv.DrawLine(l, bot, rr, bot);
        cv.DrawLine(l, t, l, bot);
        cv.DrawLine(Px(0), t, Px(0), bot); // the w = 0 axis

        cv.FontColor = ann; cv.FontSize = 10;
        foreach (int wv in new[] { -5, 0, 5 })
            cv.DrawString(wv.ToString(), Px(wv) - 12, bot + 3, 24, 14, HorizontalAlignment.Center, VerticalAlignment.Top);
        cv.DrawString("1", 4, t - 2, 22, 14, HorizontalAlignment.Right, VerticalAlignment.Top);
        cv.DrawString("0", 4, bot - 10, 22, 14, HorizontalAlignment.Right, VerticalAlignment.Top);

        // loss curve over the weight range
        var p = new PathF();
        const int samples = 120;
        for (int i = 0; i <= samples; i++)
        {
            // 121 samples from -5 to 5 in steps of 10/120.
            double w = WMin + (WMax - WMin) * i / samples;
            var pt = new PointF(Px(w), Py(NeuronLesson.LossAt(X, w, B, Target)));
            if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
        }
        cv.StrokeColor = ink; cv.StrokeSize = 2; cv.DrawPath(p);

        // Where the search has been
        cv.FillColor = ann;
        foreach (var w in Trail)
            cv.FillCircle(Px(w), Py(NeuronLesson.LossAt(X, w, B, Target)), 2.5f);

        // current loss point + its tangent (the slope the machine reads)
        double cur = NeuronLesson.LossAt(X, W, B, Target);
        const double halfLen = 1.2;
        // The tangent spans W ± 1.2 in weight and changes by Slope × 1.2 in loss on each side; Py
        // also clips its ends.
        var a = new PointF(Px(W - halfLen), Py(cur - Slope * halfLen));
        var c = new PointF(Px(W + halfLen), Py(cur + Slope * halfLen));
        cv.StrokeColor = live; cv.StrokeSize = 1.5f; cv.StrokeDashPattern = new[] { 5f, 4f };
        cv.DrawLine(a, c);
        // Cleared so later strokes are solid.
        cv.StrokeDashPattern = null;

        // Only the marker's x is clamped, so a W outside the range pins the dot to the edge.
        cv.FillColor = copper; cv.FillCircle(Px(System.Math.Clamp(W, WMin, WMax)), Py(cur), 6);
        cv.StrokeColor = dim; cv.StrokeSize = 1.5f;
        cv.DrawCircle(Px(System.Math.Clamp(W, WMin, WMax)), Py(cur), 6);
    }
}
