using System;
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>
/// A path rebuilt only when its source, bounds or count change; the previous
/// one is disposed.
/// </summary>
internal sealed class CachedPath
{
    private PathF _path;
    private object _src;
    private RectF _rect;
    private int _count;

    public PathF Get(object src, RectF rect, int count, Func<PathF> build)
    {
        if (_path is null || src != _src || rect != _rect || count != _count)
        {
            _path?.Dispose();
            _path = build();
            _src = src;
            _rect = rect;
            _count = count;
        }
        return _path;
    }
}

/// <summary>
/// Dashed lines drawn as separate segments, measured along the line's length.
/// </summary>
internal static class Dash
{
    /// <summary>Dashes of length <paramref name="on"/> with gaps of length
    /// <paramref name="off"/>, from the first point to the second.</summary>
    public static void Line(ICanvas cv, float x1, float y1, float x2, float y2,
                            float on, float off)
    {
        float dx = x2 - x1, dy = y2 - y1;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        if (len < 0.01f) return;
        float ux = dx / len, uy = dy / len;
        for (float t = 0; t < len; t += on + off)
        {
            float t2 = MathF.Min(t + on, len);
            cv.DrawLine(x1 + ux * t, y1 + uy * t, x1 + ux * t2, y1 + uy * t2);
        }
    }

    public static void Line(ICanvas cv, PointF a, PointF b, float on, float off) =>
        Line(cv, a.X, a.Y, b.X, b.Y, on, off);

    /// <summary>Four-edge dashed rectangle outline.</summary>
    public static void Rect(ICanvas cv, float x, float y, float w, float h,
                            float on, float off)
    {
        Line(cv, x, y, x + w, y, on, off);
        Line(cv, x + w, y, x + w, y + h, on, off);
        Line(cv, x + w, y + h, x, y + h, on, off);
        Line(cv, x, y + h, x, y, on, off);
    }
}

/// <summary>
/// A small closed polygon drawn around its own local origin. One
/// <see cref="PathF"/> built once from its points, filled at any position
/// and scale.
/// </summary>
internal sealed class UnitShape
{
    private readonly PathF _path = new PathF();

    public UnitShape(params (float X, float Y)[] pts)
    {
        _path.MoveTo(pts[0].X, pts[0].Y);
        for (int i = 1; i < pts.Length; i++) _path.LineTo(pts[i].X, pts[i].Y);
        _path.Close();
    }

    /// <summary>Fill at (<paramref name="x"/>, <paramref name="y"/>),
    /// scaled independently on each axis. The caller owns colour.</summary>
    public void Fill(ICanvas cv, float x, float y, float sx = 1, float sy = 1)
    {
        cv.SaveState();
        cv.Translate(x, y);
        cv.Scale(sx, sy);
        cv.FillPath(_path);
        cv.RestoreState();
    }
}

/// <summary>
/// A nose shape: one triangle pointing along local +x from its base at the
/// origin, filled at any heading and size.
/// </summary>
internal sealed class NoseShape
{
    /// <summary>One unit triangle, pointed along local +x, with its base
    /// on the origin. Built once; colour and heading carry everything.</summary>
    private static PathF Unit()
    {
        var p = new PathF(1, 0);
        p.LineTo(0, .55f);
        p.LineTo(0, -.55f);
        p.Close();
        return p;
    }

    /// <summary>Fill at <paramref name="c"/>, turned by <paramref name="headingRad"/>,
    /// scaled to <paramref name="length"/> along the heading and
    /// <paramref name="width"/> across it.</summary>
    public void Fill(ICanvas cv, PointF c, double headingRad, float length, float width)
    {
        cv.SaveState();
        cv.Translate(c.X, c.Y);
        cv.Rotate((float)(headingRad * 180.0 / System.Math.PI));
        cv.Scale(length, width);
        cv.FillPath(_unit);
        cv.RestoreState();
    }

    private readonly PathF _unit = Unit();
}

internal static class ThemeTokens
{
    /// <summary>Looks up a colour resource by key; grey if it is missing.</summary>
    public static Color ColorOf(string key) =>
        Microsoft.Maui.Controls.Application.Current?.Resources
            .TryGetValue(key, out var v) == true ? v as Color ?? Colors.Gray : Colors.Gray;

    /// <summary>Invariant-culture number.</summary>
    public static string Number(double v, string fmt = "0.00") =>
        v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
}
