namespace CylaRex.CaldeLix.Engine;

/// <summary>How a rule of chosen squares did on the other kids' drawings.</summary>
public sealed record PixelRuleScore(int RightsFound, int RightsTotal, int FalseAlarms);

/// <summary>
/// The signs lesson: 8x8 drawings of a right arrow, a left arrow and a stop sign. A small
/// network (64 inputs straight into 3 outputs) learns them from the child's own drawings,
/// each one centred and shifted a cell each way first; the other kids' drawings test it.
/// </summary>
public static class SignLab
{
    /// <summary>Names in <see cref="Sign"/> order.</summary>
    public static IReadOnlyList<string> NamesAr { get; } = new[] { "سهم يمين", "سهم شمال", "قف" };

    /// <summary>Drawings by other children, never trained on: each sign drawn bigger,
    /// smaller, thicker and in other places.</summary>
    public static IReadOnlyList<Drawing> OtherKids { get; } = BuildOtherKids();

    private static Drawing[] BuildOtherKids()
    {
        // (row, from, to, head, thick) for arrows; the left ones are the mirror of other shapes.
        var arrows = new (int Row, int From, int To, int Head, bool Thick)[]
        {
            (3, 0, 7, 3, false), (4, 1, 6, 2, false), (2, 0, 5, 2, false), (5, 2, 7, 2, false),
            (3, 1, 7, 3, true),  (1, 0, 4, 1, false), (4, 0, 7, 3, true),  (6, 3, 7, 1, false),
            (3, 2, 6, 2, false), (2, 1, 7, 2, true),
        };
        var lefts = new (int Row, int From, int To, int Head, bool Thick)[]
        {
            (3, 0, 7, 3, false), (2, 1, 6, 2, false), (4, 0, 5, 2, true),  (5, 1, 7, 2, false),
            (3, 2, 7, 3, false), (6, 0, 4, 1, false), (4, 1, 7, 3, false), (1, 3, 7, 1, false),
            (3, 0, 6, 2, true),  (2, 0, 7, 2, false),
        };
        // (top, left, size, filled) for stop signs.
        var stops = new (int Top, int Left, int Size, bool Filled)[]
        {
            (0, 0, 8, false), (1, 1, 6, false), (2, 2, 4, true),  (0, 2, 6, false),
            (2, 0, 5, false), (1, 1, 6, true),  (3, 3, 5, false), (0, 0, 7, true),
            (2, 3, 4, false), (1, 0, 7, false),
        };
        return arrows.Select(a => Arrow(Sign.Right, a.Row, a.From, a.To, a.Head, a.Thick))
            .Concat(lefts.Select(a => Arrow(Sign.Left, a.Row, a.From, a.To, a.Head, a.Thick)))
            .Concat(stops.Select(s => Stop(s.Top, s.Left, s.Size, s.Filled)))
            .ToArray();
    }

    private static Drawing Arrow(Sign label, int row, int from, int to, int head, bool thick)
    {
        var g = new bool[64];
        void Set(int r, int c)
        {
            if (label == Sign.Left) c = Drawing.N - 1 - c;
            if (r is >= 0 and < Drawing.N && c is >= 0 and < Drawing.N) g[r * Drawing.N + c] = true;
        }
        int low = thick ? row + 1 : row;
        for (int c = from; c <= to; c++) { Set(row, c); Set(low, c); }
        for (int k = 1; k <= head; k++) { Set(row - k, to - k); Set(low + k, to - k); }
        return new Drawing(g, label);
    }

    private static Drawing Stop(int top, int left, int size, bool filled)
    {
        var g = new bool[64];
        int last = size - 1;
        for (int r = 0; r < size; r++)
            for (int c = 0; c < size; c++)
            {
                bool corner = (r == 0 || r == last) && (c == 0 || c == last);
                bool edge = r == 0 || r == last || c == 0 || c == last;
                int y = top + r, x = left + c;
                if (!corner && (edge || filled) && y < Drawing.N && x < Drawing.N) g[y * Drawing.N + x] = true;
            }
        return new Drawing(g, Sign.Stop);
    }

    /// <summary>The drawing moved by whole cells; what leaves the board is lost.</summary>
    public static Drawing Shift(Drawing d, int dr, int dc)
    {
        var g = new bool[64];
        for (int r = 0; r < Drawing.N; r++)
            for (int c = 0; c < Drawing.N; c++)
                if (d[r, c] && r + dr is >= 0 and < Drawing.N && c + dc is >= 0 and < Drawing.N)
                    g[(r + dr) * Drawing.N + c + dc] = true;
        return d with { Cells = g };
    }

    /// <summary>The drawing moved so its inked box sits in the middle of the board.</summary>
    public static Drawing Center(Drawing d)
    {
        if (d.Count == 0) return d;
        var on = Enumerable.Range(0, 64).Where(i => d.Cells[i]).ToList();
        int top = on.Min(i => i / Drawing.N), bottom = on.Max(i => i / Drawing.N);
        int left = on.Min(i => i % Drawing.N), right = on.Max(i => i % Drawing.N);
        int dr = (Drawing.N - (bottom - top + 1)) / 2 - top;
        int dc = (Drawing.N - (right - left + 1)) / 2 - left;
        return Shift(d, dr, dc);
    }

    /// <summary>Every drawing centred, then also shifted one cell each way where nothing is lost.</summary>
    public static List<LabeledExample> Augment(IReadOnlyList<Drawing> examples)
    {
        var list = new List<LabeledExample>();
        foreach (var d in examples)
        {
            var c = Center(d);
            foreach (var (dr, dc) in new[] { (0, 0), (-1, 0), (1, 0), (0, -1), (0, 1) })
            {
                var s = Shift(c, dr, dc);
                if (s.Count == c.Count) list.Add(new LabeledExample(s.Inputs(), (int)d.Label));
            }
        }
        return list;
    }

    /// <summary>A 64→3 network trained by plain gradient steps on the augmented drawings.</summary>
    public static Mlp Train(IReadOnlyList<Drawing> examples, int epochs, double learningRate)
    {
        var data = Augment(examples);
        var net = new Mlp(new[] { Drawing.N * Drawing.N, 3 });
        for (int i = 0; i < epochs; i++) net.TrainStep(data, learningRate);
        return net;
    }

    /// <summary>The sign the network sees in the centred drawing, and its probability for each sign.</summary>
    public static (Sign Guess, double[] Probs) Recognise(Mlp brain, Drawing d)
    {
        var p = brain.Predict(Center(d).Inputs());
        return ((Sign)Mlp.ArgMax(p), p);
    }

    public static int CountCorrect(Mlp brain, IReadOnlyList<Drawing> drawings) =>
        drawings.Count(d => Recognise(brain, d).Guess == d.Label);

    /// <summary>A hand rule "all these squares are inked means a right arrow", checked on the
    /// centred drawings.</summary>
    public static PixelRuleScore ScorePixelRule(IReadOnlyCollection<int> picked, IReadOnlyList<Drawing> drawings)
    {
        bool Says(Drawing d) { var c = Center(d); return picked.All(i => c.Cells[i]); }
        return new PixelRuleScore(
            drawings.Count(d => d.Label == Sign.Right && Says(d)),
            drawings.Count(d => d.Label == Sign.Right),
            drawings.Count(d => d.Label != Sign.Right && Says(d)));
    }
}
