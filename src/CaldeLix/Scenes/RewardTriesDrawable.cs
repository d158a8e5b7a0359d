/*
 * Draws up to eight entries from Bumps on a baseline, one column each. A zero shows as a teal dot
 * and a positive count as a pile of copper crosses. A negative count leaves its column empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaRex.CaldeLix.Engine;
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>Last eight lives as a row of marks: copper × = bumps, teal circle = survived.</summary>
public sealed class RewardTriesDrawable : IDrawable
{
    public List<int> Bumps { get; } = new();
    public const int Shown = 8;

    public void Draw(ICanvas cv, RectF r)
    {
        Color copper = SignInk.T("Copper"), teal = SignInk.T("Teal"), line = SignInk.T("TraceLine");

        // One column per life; extra bumps stack within their column.
        float col = r.Width / Shown;
        // A mark takes half a column but never more than 12 px.
        float mark = Math.Min(col * 0.5f, 12f);
        cv.StrokeColor = line;
        cv.StrokeSize = 1f;
        cv.DrawLine(r.X, r.Bottom - 2, r.Right, r.Bottom - 2);
        // Only the last eight entries are kept. Index 0 of that list, the oldest, goes in the
        // rightmost column, and later entries move leftward.
        List<int> shown = Bumps.TakeLast(Shown).ToList();
        for (int i = 0; i < shown.Count; i++)
        {
            float x = r.Right - (i + 0.5f) * col;
            if (shown[i] == 0) { cv.FillColor = teal; cv.FillCircle(x, r.Bottom - mark, mark * 0.6f); continue; }
            // A pile is capped at the number of crosses that fit in the height, each taking 1.4
            // marks. For example, a height of 60 with 12 px marks gives 56 / 16.8, so at most 3
            // crosses.
            int pile = Math.Min(shown[i], (int)((r.Height - 4) / (mark * 1.4f)));
            for (int k = 0; k < pile; k++)
            {
                float y = r.Bottom - mark - k * mark * 1.4f;
                cv.StrokeColor = copper;
                cv.StrokeSize = 2.5f;
                cv.StrokeLineCap = LineCap.Round;
                cv.DrawLine(x - mark / 2, y - mark / 2, x + mark / 2, y + mark / 2);
                cv.DrawLine(x - mark / 2, y + mark / 2, x + mark / 2, y - mark / 2);
            }
        }
    }
}
