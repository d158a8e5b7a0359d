/*
 * Plots per-epoch losses as a polyline across the canvas, scaled so the largest loss reaches the
 * top, over a baseline; colours come from application resources.
 */
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Maze;

/// <summary>The per-epoch training-loss line, one y per epoch.</summary>
public sealed class LossLineDrawable : IDrawable
{
    public IReadOnlyList<double> Losses { get; set; } = Array.Empty<double>();

    /// <summary>
    /// Falls back to gray when there is no application, the key is missing, or the resource is not
    /// a Color.
    /// </summary>
    private static Color T(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c
            ? c : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        var mute = T("TraceLine");
        var cop  = T("Copper");
        float left = 6f, right = r.Width - 6f, top = 8f, bottom = r.Height - 8f;

        cv.StrokeColor = mute;
        cv.StrokeSize  = 1f;
        cv.DrawLine(left, bottom, right, bottom);

        // Needs two points, since x divides by Count - 1.
        if (Losses.Count < 2) return;
        // The floor avoids dividing by zero when every loss is zero; such lines lie on the
        // baseline.
        double max = Math.Max(1e-9, Losses.Max());
        var pb = new PathF();
        for (int i = 0; i < Losses.Count; i++)
        {
            // With five losses, i = 2 lands exactly halfway between left and right.
            float x = left + (right - left) * i / (Losses.Count - 1);
            float y = bottom - (bottom - top) * (float)(Losses[i] / max);
            if (i == 0) pb.MoveTo(x, y);
            else pb.LineTo(x, y);
        }
        cv.StrokeColor    = cop;
        cv.StrokeSize     = 2.5f;
        cv.StrokeLineJoin = LineJoin.Round;
        cv.DrawPath(pb);
    }
}
