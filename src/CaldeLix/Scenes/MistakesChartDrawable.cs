using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>The mistakes chart of the Learning scenes: one copper column per round, its height
/// the number of examples the robot still got wrong when that round ended, the newest on the
/// right. Up to <see cref="BarFrame"/> columns are shown; older rounds drop off the left.</summary>
public sealed class MistakesChartDrawable : IDrawable
{
    const int BarFrame = 20;

    public IReadOnlyList<int> Rounds { get; set; } = Array.Empty<int>();

    /// <summary>The run's data size. The columns are scaled to at least this many mistakes.</summary>
    public int ExampleCount { get; set; }

    static Color T(string key) => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.Gray;

    /// <summary>A count in digits a kid reads at sight: a minus is the minus sign, never the
    /// hyphen.</summary>
    public static string Digits(int n) => (n < 0 ? "−" : "") + System.Math.Abs(n);

    public void Draw(ICanvas cv, RectF r)
    {
        var axis = T("TraceLine");
        var col = T("Copper");
        var ink = T("");

        float bottom = r.Height - 6, top = 20;
        cv.StrokeColor = axis; cv.StrokeSize = 1;
        cv.DrawLine(4, bottom, r.Width - 4, bottom);
        if (Rounds.Count == 0) return;

        var barW = (r.Width - 8) / BarFrame;
        var bw = System.Math.Max(4f, barW * 0.6f);
        int peak = System.Math.Max(1, System.Math.Max(ExampleCount, Rounds.Max()));
        var kept = Rounds.Skip(System.Math.Max(0, Rounds.Count - BarFrame)).ToList();
        cv.FontSize = 11; cv.FontColor = ink;
        for (int i = 0; i < kept.Count; i++)
        {
            var x = 4 + i * barW + (barW - bw) / 2;
            var h = (bottom - top) * kept[i] / peak;
            cv.FillColor = col;
            if (kept[i] == 0) cv.FillRectangle(x, bottom - 2, bw, 2); else cv.FillRoundedRectangle(x, bottom - h, bw, h, 2);
            cv.DrawString(Digits(kept[i]), x - 6, bottom - h - 16, bw + 12, 14, HorizontalAlignment.Center, VerticalAlignment.Bottom, TextFlow.ClipBounds, 0);
        }
    }
}
