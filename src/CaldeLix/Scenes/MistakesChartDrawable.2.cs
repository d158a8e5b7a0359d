namespace CylaRex.CaldeLix.Scenes;

/// <summary>Mistakes-per-round bar chart — plain bars over a baseline, each
/// with its count above it; the last twenty rounds are shown.</summary>
public sealed class MistakesChartDrawable : IDrawable
{
    public IReadOnlyList<int> Rounds { get; set; } = Array.Empty<int>();

    /// <summary>The example count the bars are scaled against: full height is the
    /// larger of this and the biggest round.</summary>
    public int ExampleCount { get; set; }

    private static Color T(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.Gray;

    /// <summary>The tally for a bar: the count, with a minus sign when negative.</summary>
    public static string Digits(int n) => (n < 0 ? "−" : "") + Math.Abs(n);

    public void Draw(ICanvas cv, RectF r)
    {
        var ink = T("TraceLine");
        var copper = T("Copper");
        var silk = T("FiberBright");
        float baseline = r.Height - 6, maxH = baseline - 20;
        cv.StrokeColor = ink; cv.StrokeSize = 1f;
        cv.DrawLine(4, baseline, r.Width - 4, baseline);     // the baseline
        if (Rounds.Count == 0) return;                       // nothing yet — just the baseline
        const int slots = 20;
        float slotW = (r.Width - 8) / slots;
        float barW = Math.Max(4f, slotW * 0.6f);
        int top = Math.Max(1, Math.Max(ExampleCount, Rounds.Max()));
        var last = Rounds.Skip(Math.Max(0, Rounds.Count - slots)).ToList();
        cv.FontSize = 11f;
        cv.FontColor = silk;
        for (int i = 0; i < last.Count; i++)
        {
            float bx = 4 + i * slotW + (slotW - barW) / 2;
            float bh = maxH * last[i] / top;
            cv.FillColor = copper;
            if (last[i] == 0) cv.FillRectangle(bx, baseline - 2, barW, 2);  // clean round, no rim
            else cv.FillRoundedRectangle(bx, baseline - bh, barW, bh, 2);
            cv.DrawString(Digits(last[i]), bx - 6, baseline - bh - 16, barW + 12, 14,
                          HorizontalAlignment.Center, VerticalAlignment.Bottom);
        }
    }
}
