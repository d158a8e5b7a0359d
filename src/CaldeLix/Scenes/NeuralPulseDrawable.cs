using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>The network scene's picture: layers of nodes laid out left to right with pulses walking the links
/// between them, and a node glowing briefly when a pulse reaches it. Purely visual: the animation is driven
/// by <see cref="Time"/>.</summary>
public sealed class NeuralPulseDrawable : IDrawable
{
    public int[] Layers { get; set; } = { 3, 4, 3 };
    public float MaxWidth { get; set; } = 260;

    static Color T(string key) => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.Gray;

    public double Time { get; set; }

    public void Draw(ICanvas cv, RectF r)
    {
        var line = T("TraceLine");
        var node = T("BoardRaised");
        var ink  = T("TraceLive");
        var mint = T("Teal");

        // The net sits in the middle, at most MaxWidth wide.
        var netW = System.Math.Min(r.Width, MaxWidth);
        var h = r.Height;
        float x0 = (r.Width - netW) / 2 + 18, x1 = (r.Width + netW) / 2 - 18;
        var pos = new PointF[Layers.Length][];
        for (int l = 0; l < Layers.Length; l++)
        {
            pos[l] = new PointF[Layers[l]];
            float x = x0 + (x1 - x0) * l / (Layers.Length - 1);
            for (int i = 0; i < Layers[l]; i++) pos[l][i] = new PointF(x, h * (i + 1) / (Layers[l] + 1));
        }
        // Glow per node (0..1), set by the pulses arriving in this frame.
        var glow = Layers.Select(n => new float[n]).ToArray();

        float nodeR = System.Math.Clamp(h / (Layers.Max() + 1) * 0.32f, 4f, 8f);

        cv.StrokeSize = 1;
        // Links, each with a pulse, staggered so the pulses do not move in step.
        int pulseIdx = 0;
        for (int l = 0; l < Layers.Length - 1; l++)
        {
            foreach (var a in pos[l])
                for (int j = 0; j < pos[l + 1].Length; j++)
                {
                    var b = pos[l + 1][j];
                    cv.StrokeColor = line;
                    cv.DrawLine(a, b);
                    double phase = (Time / 3.2 + pulseIdx * 0.37 + l * 0.5) % 1.0;
                    float px = a.X + (b.X - a.X) * (float)phase, py = a.Y + (b.Y - a.Y) * (float)phase;
                    cv.FillColor = mint;
                    cv.Alpha = 0.55f * (float)System.Math.Sin(phase * System.Math.PI);
                    cv.FillCircle(px, py, 2.2f);
                    cv.Alpha = 1;
                    if (phase > 0.85) glow[l + 1][j] = System.Math.Max(glow[l + 1][j], (float)((phase - 0.85) / 0.15));
                    pulseIdx++;
                }
        }
        // The nodes themselves.
        for (int l = 0; l < Layers.Length; l++)
            for (int i = 0; i < Layers[l]; i++)
            {
                var p = pos[l][i];
                cv.FillColor = node;  cv.FillCircle(p, nodeR);
                cv.StrokeColor = ink; cv.StrokeSize = 1.5f; cv.DrawCircle(p, nodeR);
                if (glow[l][i] > 0) { cv.FillColor = mint; cv.Alpha = 0.45f * glow[l][i]; cv.FillCircle(p, nodeR * 0.6f); cv.Alpha = 1; }
            }
    }
}
