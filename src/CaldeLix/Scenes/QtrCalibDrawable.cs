using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>QTR calibration: the travel band with the sensors over the line, and
/// below it the raw bars with each sensor's calibrated min/max range.</summary>
public sealed class QtrCalibDrawable : IDrawable
{
    public int[] Raw { get; set; } = new int[8];
    public double Offset { get; set; }
    public QtrCalibration? Calibration { get; set; }

    private static Color T(string key) =>
        Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var o) == true && o is Color c ? c : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        Color panel = T("BoardRaised"), ink = T("TraceLine"),
              bar = T("Copper"), good = T("Teal"), dim = T("CopperFoam"),
              coverDot = T("Led"), coverBg = T("BoardSurface");

        float colW = r.Width / 8;
        // Travel in cm onto the strip, centred under the sensors.
        float CmX(double cm) => r.Left + r.Width / 2 + (float)(cm / 0.95) * colW;

        // The travel band, across the whole strip.
        float bandH = r.Height * 0.30f;
        cv.FillColor = panel;
        cv.FillRoundedRectangle(r.Left, r.Top, r.Width, bandH, 10f);
        float a = CmX(Offset - 0.9), b = CmX(Offset + 0.9);
        cv.FillColor = dim;
        cv.FillRectangle(Math.Max(r.Left, a), r.Top, Math.Max(0, Math.Min(r.Right, b) - Math.Max(r.Left, a)), bandH);

        // Each sensor's dot shows its calibrated reading, or its cover of the line at Offset.
        float lineY = r.Top + bandH / 2f;
        cv.FillColor = coverBg;
        cv.FillRoundedRectangle(r.Left + colW * 0.15f, lineY - 9f, r.Width - colW * 0.30f, 18f, 6f);
        var calc = Calibration;
        int[]? cc = calc != null && calc.Started ? calc.Calibrated(Raw) : null;
        for (int i = 0; i < 8; i++)
        {
            float sx = r.Left + colW * (i + 0.5f);
            float cover = cc != null ? cc[i] / 1000f : (float)QtrCalibration.Coverage(i, Offset);
            cv.FillColor = Colors.Black; cv.FillEllipse(sx - 6, lineY - 6, 12, 12);
            cv.FillColor = coverDot.WithAlpha(0.15f + 0.85f * cover);
            cv.FillEllipse(sx - 4.5f, lineY - 4.5f, 9, 9);
        }

        // Raw bars, each in its own 0..1023 column with its remembered min/max.
        float top = r.Top + bandH + 12f, bottom = r.Bottom - 2f;
        float h = bottom - top;
        float Y(int raw) => bottom - h * Math.Clamp(raw, 0, 1023) / 1023f;
        for (int i = 0; i < 8; i++)
        {
            float cx = r.Left + colW * (i + 0.5f);
            float w = colW * 0.46f;
            cv.FillColor = panel; cv.FillRoundedRectangle(cx - w / 2, top, w, h, 4f);
            cv.StrokeColor = ink; cv.StrokeSize = 1f; cv.DrawRoundedRectangle(cx - w / 2, top, w, h, 4f);
            if (calc != null && calc.Started && calc.Max[i] >= calc.Min[i])
            {
                float y1 = Y(calc.Max[i]), y0 = Y(calc.Min[i]);
                cv.FillColor = good.WithAlpha(calc.SensorReady(i) ? 0.22f : 0.10f);
                cv.FillRectangle(cx - w / 2 - 3, y1, w + 6, y0 - y1);
                cv.StrokeColor = good; cv.StrokeSize = 2;
                cv.DrawLine(cx - w / 2 - 5, y1, cx + w / 2 + 5, y1);
                cv.DrawLine(cx - w / 2 - 5, y0, cx + w / 2 + 5, y0);
            }
            float ry = Y(Raw[i]);
            cv.FillColor = bar; cv.FillRoundedRectangle(cx - w / 2 + 3, ry, w - 6, bottom - ry, 3f);
        }
    }
}
