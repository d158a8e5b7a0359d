/*
 * Draws a multilayer net as nodes and weighted wires, and a grid that shades inputs by the net's
 * class with labelled examples on top. NetworkDrawable runs ForwardAll on Input at every Draw, so
 * new inputs or weights show on the next redraw. DecisionMapDrawable calls Classify once per grid
 * cell. Neither draws anything while Net is null.
 */
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>The network lab bench: a real <see cref="Mlp"/> drawn as live ink — nodes
/// filled to their activation, wires weighted by |weight| and dashed where
/// negative. The forward pass is the engine's own <see cref="Mlp.ForwardAll"/>.</summary>
public sealed class NetworkDrawable : IDrawable
{
    public Mlp? Net { get; set; }
    public double[] Input { get; set; } = { 0.5, 0.5, 0.5 };

    public void Draw(ICanvas cv, RectF r)
    {
        Mlp? net = Net; if (net is null) return;
        var board = ThemeTokens.ColorOf("BoardRaised"); var live = ThemeTokens.ColorOf("TraceLive");
        var ring = ThemeTokens.ColorOf(""); var fill = ThemeTokens.ColorOf("Copper");
        double[][] acts = net.ForwardAll(Input);
        int layers = net.Sizes.Count;
        float x0 = 30, x1 = r.Width - 30;
        // Layers are spread evenly from x = 30 to width − 30. Node n of a k-node layer sits at
        // height·(n+1)/(k+1), so three nodes sit at 1/4, 1/2 and 3/4 of the height.
        PointF P(int layer, int n) => new(x0 + (x1 - x0) * layer / (layers - 1),
                                          r.Height * (n + 1) / (net.Sizes[layer] + 1));
        for (int L = 0; L < net.LayerCount; L++)
            for (int j = 0; j < net.Sizes[L + 1]; j++)
                for (int i = 0; i < net.Sizes[L]; i++)
                {
                    // This is the weight from node i of layer L into node j of layer L+1. For
                    // example, w = −2 draws a wire 2.4 wide and dashed, and widths stay within
                    // 0.4..4.
                    double w = net.W[L][j][i];
                    cv.StrokeColor = live;
                    cv.StrokeSize = (float)Math.Clamp(Math.Abs(w) * 1.2, 0.4, 4);
                    cv.StrokeDashPattern = w < 0 ? new float[] { 4, 3 } : null;
                    cv.DrawLine(P(L, i), P(L + 1, j));
                }
        cv.StrokeDashPattern = null;
        for (int L = 0; L < layers; L++)
            for (int n = 0; n < net.Sizes[L]; n++)
            {
                var p = P(L, n); double a = acts[L][n];
                // Hidden activations are mapped from −1..1 to 0..1, so a = −0.6 fills at 0.2.
                // Input and output layers use a directly.
                double fillIn = L == layers - 1 ? a : (L == 0 ? a : (a + 1) / 2);
                cv.FillColor = board; cv.FillCircle(p, 13);
                cv.FillColor = fill; cv.Alpha = (float)Math.Clamp(fillIn, 0, 1);
                cv.FillCircle(p, 10); cv.Alpha = 1;
                cv.StrokeColor = ring; cv.StrokeSize = 1.5f; cv.DrawCircle(p, 13);
            }
    }
}

/// <summary>Labelled examples as letters on the left|right field, shaded
/// by the trained net's own class — the decision surface read as a picture.</summary>
public sealed class DecisionMapDrawable : IDrawable
{
    public Mlp? Net { get; set; }
    public IReadOnlyList<LabeledExample> Examples { get; set; } = Array.Empty<LabeledExample>();

    /// <summary>
    /// The first and third values straddle 0.5 by diff/2; for example, diff 0.6 gives [0.2, front,
    /// 0.8].
    /// </summary>
    public static double[] InputAt(double front, double diff) =>
        new[] { Math.Clamp(0.5 - diff / 2, 0, 1), front, Math.Clamp(0.5 + diff / 2, 0, 1) };

    public void Draw(ICanvas cv, RectF r)
    {
        var ground = new[] { ThemeTokens.ColorOf("BoardRaised"), ThemeTokens.ColorOf("TraceLive"), ThemeTokens.ColorOf("") };
        var wash = new[] { 1f, 1f, 0.55f }; // the third ground is pale; wash harder
        var contrast = ThemeTokens.ColorOf("BoardPastel");
        Mlp? net = Net; if (net is null) return;
        float w = r.Width / 32, h = r.Height / 20;
        for (int gx = 0; gx < 32; gx++)
            for (int gy = 0; gy < 20; gy++)
            {
                // At cell centres, front runs from 1/64 to 63/64 left to right, and diff runs from
                // 0.95 at the top to −0.95 at the bottom.
                double front = (gx + 0.5) / 32, diff = 1 - 2 * (gy + 0.5) / 20;
                // The class indexes ground and wash, so it must be 0, 1 or 2.
                int sign = net.Classify(InputAt(front, diff));
                cv.FillColor = ground[sign]; cv.Alpha = wash[sign];
                cv.FillRectangle(gx * w, gy * h, w + 0.5f, h + 0.5f); cv.Alpha = 1;
            }
        cv.StrokeColor = ThemeTokens.ColorOf("TraceLine"); cv.StrokeSize = 1; cv.DrawRectangle(0.5f, 0.5f, r.Width - 1, r.Height - 1);
        cv.FontSize = 10;
        foreach (var e in Examples)
        {
            if (Math.Abs((e.X[0] + e.X[2]) / 2 - 0.5) > 0.2) continue; // only examples near the plotted plane
            // Inverts the grid mapping: X[1] sets x, and X[2] − X[0] acts as diff, with 1 at the
            // top and −1 at the bottom.
            float x = (float)e.X[1] * r.Width, y = (float)((1 - (e.X[2] - e.X[0])) / 2) * r.Height;
            cv.FontColor = contrast;
            cv.DrawString(e.Label == 0 ? "F" : e.Label == 1 ? "S" : "T", x - 6, y - 7, 12, 14, HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }
}
