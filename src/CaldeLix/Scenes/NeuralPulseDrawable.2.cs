namespace CylaRex.CaldeLix.Scenes;

/// <summary>Draws the network's layers as columns of nodes joined by edges, with
/// small pulses traveling each edge and a teal glow washing into a node as a
/// pulse arrives.</summary>
public sealed class NeuralPulseDrawable : IDrawable
{
    /// <summary>The animation clock, in seconds.</summary>
    public double Time { get; set; }
    /// <summary>Node counts per layer, left to right.</summary>
    public int[] Layers { get; set; } = new[] { 3, 4, 3 };
    /// <summary>The widest the network is drawn.</summary>
    public float MaxWidth { get; set; } = 260f;

    private static Color T(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        var ink = T("TraceLine");
        var surface = T("BoardRaised");
        var live = T("TraceLive");
        var teal = T("Teal");
        float width = Math.Min(r.Width, MaxWidth);
        float height = r.Height;
        float left = (r.Width - width) / 2 + 18, right = (r.Width + width) / 2 - 18;

        var nodes = new PointF[Layers.Length][];
        for (int l = 0; l < Layers.Length; l++)
        {
            nodes[l] = new PointF[Layers[l]];
            float x = left + (right - left) * l / (Layers.Length - 1);
            for (int n = 0; n < Layers[l]; n++)
                nodes[l][n] = new PointF(x, height * (n + 1) / (Layers[l] + 1));
        }
        var glow = nodes.Select(p => new float[p.Length]).ToArray();
        float rad = Math.Clamp(height / (Layers.Max() + 1) * 0.32f, 4f, 8f);

        // the edges, each with a pulse traveling along it
        cv.StrokeSize = 1f;
        int edge = 0;
        for (int l = 0; l < Layers.Length - 1; l++)
        {
            foreach (var from in nodes[l])
            {
                for (int n = 0; n < nodes[l + 1].Length; n++, edge++)
                {
                    var to = nodes[l + 1][n];
                    cv.StrokeColor = ink;
                    cv.DrawLine(from, to);
                    double t = (Time / 3.2 + edge * 0.37 + l * 0.5) % 1d;
                    float px = from.X + (to.X - from.X) * (float)t;
                    float py = from.Y + (to.Y - from.Y) * (float)t;
                    cv.FillColor = teal;
                    cv.Alpha = 0.55f * (float)Math.Sin(t * Math.PI);
                    cv.FillCircle(px, py, 2.2f);
                    cv.Alpha = 1f;
                    if (t > 0.85)                          // arriving: the target node starts to glow
                        glow[l + 1][n] = Math.Max(glow[l + 1][n], (float)((t - 0.85) / 0.15));
                }
            }
        }

        // the nodes
        for (int l = 0; l < Layers.Length; l++)
        {
            for (int n = 0; n < nodes[l].Length; n++)
            {
                var at = nodes[l][n];
                cv.FillColor = surface;
                cv.FillCircle(at, rad);
                cv.StrokeColor = live;
                cv.StrokeSize = 1.5f;
                cv.DrawCircle(at, rad);
                if (glow[l][n] > 0f)
                {
                    cv.FillColor = teal;
                    cv.Alpha = 0.45f * glow[l][n];
                    cv.FillCircle(at, rad * 0.6f);
                    cv.Alpha = 1f;
                }
            }
        }
    }
}
