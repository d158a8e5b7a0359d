/*
 * Plots one neuron's loss as its weight sweeps from WMin to WMax, using NeuronLesson.LossAt with
 * the current X, B and Target. On top of the curve it draws dots for the earlier weights in Trail,
 * a dashed tangent line through the current weight using Slope, and a marker at W. Both axes share
 * the Px/Py mapping, and Py pins any loss outside 0..1 to the plot edge. The caller must keep
 * Slope consistent with the curve, because it is never computed here.
 */
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes
{
    // One neuron's loss against its weight, with a tangent line at the current
    // weight drawn with the given slope. Axes: w in [-5, 5], loss 0..1.
    public sealed class LossCurveDrawable : IDrawable
    {
        public const double WMin = -5, WMax = 5;
        public double X { get; set; } = 1;
        public double W { get; set; } = 0.5;
        public double B { get; set; }
        public double Target { get; set; } = 1;
        public double Slope { get; set; }
        public IReadOnlyList<double> Trail { get; set; } = Array.Empty<double>();

        public void Draw(ICanvas cv, RectF r)
        {
            var axis = Tok.T("TraceLine");
            var ink = Tok.T("TraceLive");
            var fg = Tok.T("OnBackground");
            var dim = Tok.T("OnSurfaceVariant");
            var silk = Tok.T("Copper");
            var accent = Tok.T("CopperDark");
            float left = 30, right = r.Width - 10, top = 10, bot = r.Height - 22;
            // Maps a weight linearly across the plot width; w = 0 lands at the midpoint between
            // left and right.
            float Px(double w) => (float)(left + (w - WMin) / (WMax - WMin) * (right - left));
            // Loss grows upward from bot; any value above 1 or below 0 is drawn at top or bot.
            float Py(double loss) => (float)(bot - Math.Clamp(loss, 0, 1) * (bot - top));
            cv.StrokeColor = axis;
            cv.StrokeSize = 1;
            cv.DrawLine(left, bot, right, bot);
            cv.DrawLine(left, top, left, bot);
            // Vertical guide line marking w = 0.
            cv.DrawLine(Px(0), top, Px(0), bot);
            cv.FontColor = accent;
            cv.FontSize = 10;
            foreach (var w in new[] { -5, 0, 5 })
            {
                cv.DrawString(w.ToString(), Px(w) - 12, bot + 3, 24, 14, HorizontalAlignment.Center, VerticalAlignment.Top);
            }
            cv.DrawString("1", 4, top - 2, 22, 14, HorizontalAlignment.Right, VerticalAlignment.Top);
            cv.DrawString("0", 4, bot - 10, 22, 14, HorizontalAlignment.Right, VerticalAlignment.Top);

            var path = new PathF();
            // Takes 121 samples across the range, one every 1/12 of a weight unit.
            const int steps = 120;
            for (int i = 0; i <= steps; i++)
            {
                double w = WMin + (WMax - WMin) * i / steps;
                var p = new PointF(Px(w), Py(NeuronLesson.LossAt(X, w, B, Target)));
                if (i == 0) path.MoveTo(p); else path.LineTo(p);
            }
            cv.StrokeColor = fg;
            cv.StrokeSize = 2;
            cv.DrawPath(path);

            cv.FillColor = accent;
            // Each past weight in Trail is plotted on the curve using today's X, B and Target.
            foreach (var old in Trail)
            {
                cv.FillCircle(Px(old), Py(NeuronLesson.LossAt(X, old, B, Target)), 2.5f);
            }

            double loss = NeuronLesson.LossAt(X, W, B, Target);
            const double span = 1.2;
            // The tangent runs 1.2 weight units to each side of W. With loss 0.4 and Slope 0.25,
            // its ends are at 0.1 and 0.7, and Py clamps any end that falls outside 0..1.
            var tl = new PointF(Px(W - span), Py(loss - Slope * span));
            var tr = new PointF(Px(W + span), Py(loss + Slope * span));
            cv.StrokeColor = ink;
            cv.StrokeSize = 1.5f;
            cv.StrokeDashPattern = [5, 4];
            cv.DrawLine(tl, tr);
            // The dash pattern is cleared so the marker outline below is drawn solid.
            cv.StrokeDashPattern = null;
            cv.FillColor = silk;
            // Only the marker's x is clamped to the axis range; its height still comes from the
            // loss at the unclamped W.
            cv.FillCircle(Px(Math.Clamp(W, WMin, WMax)), Py(loss), 6);
            cv.StrokeColor = dim;
            cv.StrokeSize = 1.5f;
            cv.DrawCircle(Px(Math.Clamp(W, WMin, WMax)), Py(loss), 6);
        }
    }
}
