using System;
using CylaRex.CaldeLix.Engine;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>
/// The eight sensors over the centimetre strip. Top: which cm each sensor watches, so the
/// colour strip and the rule on the floor agree without the student translating between
/// eight numbers and a distance. Bottom: the reading each sensor's range was taken between,
/// its light/dark band, and the bar where the raw reading now sits.
/// </summary>
public sealed class QtrCalibDrawable : IDrawable
{
    public int[] Raw { get; set; } = new int[8];
    public QtrCalibration Calibration { get; set; }
    public double Offset { get; set; }

    private static Color T(string key)
        => Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color c
            ? c : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        Color boardRaised = T("BoardRaised"), rule = T("TraceLine"), light = T("Snow"),
              copper = T("Copper"), teal = T("Teal"), led = T("Led"), inkSurface = T("BoardSurface");

        float colW = r.Width / 8;
        float SensorX(int i) => r.Left + colW * (i + 0.5f);

        // Stripe centred on the measured offset ±0.9 cm.
        float strip = r.Height * 0.30f;
        cv.FillColor = boardRaised;
        cv.FillRoundedRectangle(r.Left, r.Top, r.Width, strip, 10);
        float CmX(double cm) => r.Left + r.Width / 2 + (float)(cm / 0.95) * colW;
        float s0 = CmX(Offset - 0.9), s1 = CmX(Offset + 0.9);
        cv.FillColor = light;
        cv.FillRectangle(MathF.Max(r.Left, s0), r.Top,
            MathF.Max(0, MathF.Min(r.Right, s1) - MathF.Max(r.Left, s0)), strip);

        float ruleY = r.Top + strip / 2;
        cv.FillColor = inkSurface;
        cv.FillRoundedRectangle(r.Left + colW * 0.15f, ruleY - 9, r.Width - colW * 0.3f, 18, 6);

        var cal = Calibration;
        int[] mapped = cal is { Started: true } ? cal.Calibrated(Raw) : null;
        for (int i = 0; i < 8; i++)
        {
            float x = SensorX(i);
            float over = mapped != null ? mapped[i] / 1000f
                : (float)QtrCalibration.Coverage(i, Offset);
            cv.FillColor = Colors.Black;
            cv.FillEllipse(x - 6, ruleY - 6, 12, 12);
            cv.FillColor = led.WithAlpha(0.15f + 0.85f * over);
            cv.FillEllipse(x - 4.5f, ruleY - 4.5f, 9, 9);
        }

        // Bands and bars.
        float top = r.Top + strip + 12, bottom = r.Bottom - 2, span = bottom - top;
        float Y(int raw) => bottom - span * Math.Clamp(raw, 0, 1023) / 1023f;
        for (int i = 0; i < 8; i++)
        {
            float x = SensorX(i), w = colW * 0.46f;
            cv.FillColor = boardRaised;
            cv.FillRoundedRectangle(x - w / 2, top, w, span, 4);
            cv.StrokeColor = rule; cv.StrokeSize = 1;
            cv.DrawRoundedRectangle(x - w / 2, top, w, span, 4);

            if (cal is { Started: true } && cal.Max[i] >= cal.Min[i])
            {
                float hi = Y(cal.Max[i]), lo = Y(cal.Min[i]);
                cv.FillColor = teal.WithAlpha(cal.SensorReady(i) ? 0.22f : 0.10f);
                cv.FillRectangle(x - w / 2 - 3, hi, w + 6, lo - hi);
                cv.StrokeColor = teal; cv.StrokeSize = 2;
                cv.DrawLine(x - w / 2 - 5, hi, x + w / 2 + 5, hi);
                cv.DrawLine(x - w / 2 - 5, lo, x + w / 2 + 5, lo);
            }
            float y = Y(Raw[i]);
            cv.FillColor = copper;
            cv.FillRoundedRectangle(x - w / 2 + 3, y, w - 6, bottom - y, 3);
        }
    }
}
