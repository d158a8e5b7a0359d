namespace CylaRex.CaldeLix.Engine;

/// <summary>Free drawing for the Signs lesson.
/// <para>The pilot draws a shape with a finger on a board. The board has no fixed
/// size, so its size never reaches the guess: the drawing is turned into an
/// 8x8 grid of cells.</para>
/// <para>The drawing is scaled by its larger side to fill that grid, keeping its
/// aspect ratio, and centred along its shorter side.</para>
/// <para>Each point is mapped to the nearest cell and every cell the pen crosses
/// between two points is filled in too.</para></summary>
public static class FreeDraw
{
    /// <summary>Turn the pilot's strokes into the 8x8 grid of filled cells.</summary>
    public static bool[] ToGrid(IReadOnlyList<IReadOnlyList<(double X, double Y)>> strokes)
    {
        var g = new bool[64];

        var pts = strokes.SelectMany(s => s).ToList();
        if (pts.Count == 0) return g;

        double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X);
        double y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
        // Scale by the larger side so the drawing's own aspect ratio is kept,
        // then record the offset that centres the shorter side.
        double span = Math.Max(Math.Max(x1 - x0, y1 - y0), 1e-6);
        const double last = 7;
        double k = last / span;
        double ox = (last - (x1 - x0) * k) / 2, oy = (last - (y1 - y0) * k) / 2;

        foreach (var stroke in strokes)
        {
            if (stroke.Count == 0) continue;
            var prev = Map(stroke[0]);
            Plot(prev.X, prev.Y);
            for (int i = 1; i < stroke.Count; i++)
            {
                var cur = Map(stroke[i]);
                double dist = Math.Sqrt((cur.X - prev.X) * (cur.X - prev.X) + (cur.Y - prev.Y) * (cur.Y - prev.Y));
                int steps = Math.Max(1, (int)Math.Ceiling(dist * 4.0));
                for (int s = 1; s <= steps; s++)
                    Plot(prev.X + (cur.X - prev.X) * s / steps, prev.Y + (cur.Y - prev.Y) * s / steps);
                prev = cur;
            }
        }
        return g;

        (double X, double Y) Map((double X, double Y) p) => (
            (p.X - x0) * k + ox,
            (p.Y - y0) * k + oy);

        void Plot(double x, double y)
        {
            int cx = (int)Math.Round(x), cy = (int)Math.Round(y);
            if (cy >= 0 && cy < 8 && cx >= 0 && cx < 8) g[cy * 8 + cx] = true;
        }
    }

    /// <summary>Train the net on free drawings.</summary>
    public static Mlp Train(IReadOnlyList<Drawing> examples) => SignLab.Train(examples, 300, 0.5);

    /// <summary>Which way the sign faces, for one free drawing.</summary>
    public static Sign Guess(Mlp brain, Drawing d)
    {
        var (_, p) = SignLab.Recognise(brain, d);
        return p[0] >= p[1] ? Sign.Right : Sign.Left;
    }
}
