/*
 * Plots a signed error series against time as one line between two rails, with the centre line
 * standing for zero error. Errors beyond ±1 are pinned to the rails. Each Draw reads whatever
 * Points and TimeSpan hold at that moment.
 */
using System;
using System.Collections.Generic;
using CylaRex.CaldeLix.Engine;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>
/// The strip's recent past as a line the student can read — the same signed error that
/// sets the steering. Centre is home, the bands are the edges.
/// </summary>
public sealed class ErrorChartDrawable : IDrawable
{
    public IReadOnlyList<(float T, double Error)> Points { get; set; }
        = Array.Empty<(float, double)>();
    public float TimeSpan { get; set; } = 15f;

    private static Color T(string key)
        => Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color c
            ? c : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        Color rails = T("TraceLine"), home = T("TraceLive"), line = T("Copper");
        // y0 is the zero line, and range reaches from it to the rails 6 px in from top and bottom.
        // So an error of +1 lands on the top rail and -1 on the bottom one.
        float y0 = r.Height / 2, range = r.Height / 2 - 6;
        cv.StrokeColor = rails; cv.StrokeSize = 1f;
        cv.DrawLine(4, 6, r.Width - 4, 6);
        cv.DrawLine(4, r.Height - 6, r.Width - 4, r.Height - 6);
        cv.StrokeColor = home;
        cv.DrawLine(4, y0, r.Width - 4, y0);
        // One point cannot make a line, so with fewer than two only the rails and the centre line
        // are drawn.
        if (Points.Count < 2) return;
        // The window is at least TimeSpan wide and stretches to reach the last point. With
        // TimeSpan 15 and a last T of 20, end is 20, so a point at T 10 sits at mid-width.
        float end = MathF.Max(TimeSpan, Points[^1].T);
        var path = new PathF();
        for (int i = 0; i < Points.Count; i++)
        {
            float x = 4 + (r.Width - 8) * Points[i].T / end;
            float yy = y0 - range * (float)Math.Clamp(Points[i].Error, -1, 1);
            if (i == 0) path.MoveTo(x, yy); else path.LineTo(x, yy);
        }
        cv.StrokeColor = line; cv.StrokeSize = 1.6f;
        cv.DrawPath(path);
    }
}
