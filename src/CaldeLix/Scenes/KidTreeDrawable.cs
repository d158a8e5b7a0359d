using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>The kid's tree made of boxes: a root box on top and two end boxes below it, the left
/// end for false and the right end for true, joined to the root by bent wires. The root's content
/// is drawn by <see cref="Root"/>, each end box's content by <see cref="Leaf"/>. When
/// <see cref="Lit"/> is set, the wire and box of that end are lit.</summary>
public sealed class KidTreeDrawable : IDrawable
{
    /// <summary>Fraction of the board's width the root takes.</summary>
    public float RootShare { get; set; } = 0.30f;

    public float RootMax { get; set; } = 130f;
    public Action<ICanvas, RectF>? Root { get; set; }
    public Action<ICanvas, RectF, bool, Color>? Leaf { get; set; }

    /// <summary>The lit end line (true = RIGHT), if any. When set, ONLY that line reads lit.</summary>
    public bool? Lit { get; set; }

    public void Draw(ICanvas cv, RectF r)
    {
        var fillBg = SignInk.T("BoardRaised");
        var frame = SignInk.T("TraceLine");
        var leafInk = SignInk.T("");
        var leafDim = SignInk.T("");
        var teal  = SignInk.T("Teal");
        var amber = SignInk.T("Amber");

        // Root and box sizes are fractions of the board; the root's width is capped by RootMax.
        var rootW = System.Math.Min(r.Width * RootShare, RootMax);
        var rootH = r.Height * 0.38f;
        var root = new RectF(r.Center.X - rootW / 2, r.Y + 2, rootW, rootH);
        var boxW = r.Width * 0.44f;
        var boxH = r.Height * 0.40f;
        var left = new RectF(r.X + 2, r.Bottom - boxH - 2, boxW, boxH);
        var right = new RectF(r.Right - boxW - 2, r.Bottom - boxH - 2, boxW, boxH);
        var joint = (root.Bottom + left.Y) / 2;
        foreach (var (g, isRight) in new[] { (left, false), (right, true) })
        {
            var lit = Lit == isRight;
            cv.StrokeColor = lit ? teal : frame;
            cv.StrokeSize = lit ? 4 : 2;
            cv.StrokeLineCap = LineCap.Round;
            var branch = new PathF(root.Center.X, root.Bottom); branch.LineTo(root.Center.X, joint); branch.LineTo(g.Center.X, joint); branch.LineTo(g.Center.X, g.Y);
            cv.DrawPath(branch);
        }
        if (Lit.HasValue) { cv.StrokeColor = teal; cv.StrokeSize = 4; cv.DrawLine(root.Center.X, root.Bottom, root.Center.X, joint); }
        cv.FillColor = fillBg; cv.FillRoundedRectangle(root, 12);
        cv.StrokeColor = Lit.HasValue ? teal : amber; cv.StrokeSize = 2.5f; cv.StrokeDashPattern = new[] { 6f, 4f };
        cv.DrawRoundedRectangle(root, 12); cv.StrokeDashPattern = null;
        Root?.Invoke(cv, root.Inflate(-6, -6));

        foreach (var (g, isRight) in new[] { (left, false), (right, true) })
        {
            var lit = Lit == isRight;
            cv.FillColor = fillBg;   cv.FillRoundedRectangle(g, 12);
            cv.StrokeColor = lit ? teal : frame; cv.StrokeSize = lit ? 3 : 1.5f; cv.DrawRoundedRectangle(g, 12);
            Leaf?.Invoke(cv, g.Inflate(-6, -6), isRight, lit ? teal : Lit.HasValue ? leafDim : leafInk);
        }
    }

    public static void Arrow(ICanvas cv, float x, float y, float len, bool right, Color ink)
    {
        // A shaft with an open wedge at its tip, pointing left or right.
        var d = right ? 1 : -1;
        cv.StrokeColor = ink; cv.StrokeSize = 3; cv.StrokeLineCap = LineCap.Round;
        cv.DrawLine(x - d * len, y, x + d * len, y);
        cv.DrawLine(x + d * len, y, x + d * len * 0.30f, y - len * 0.6f);
        cv.DrawLine(x + d * len, y, x + d * len * 0.30f, y + len * 0.6f);
    }

    /// <summary>A stroke drawn in thumbnail coordinates (x right, y down), scaled to fit the box.</summary>
    public static void Thumb(ICanvas cv, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.List<PointF>> strokes, RectF box, Color ink)
    {
        var all = strokes.SelectMany(s => s).ToList();
        if (all.Count == 0) return;
        float x0 = all.Min(p => p.X), x1 = all.Max(p => p.X), y0 = all.Min(p => p.Y), y1 = all.Max(p => p.Y);
        var s = System.Math.Max(System.Math.Max(x1 - x0, y1 - y0), 1f);
        var pad = box.Width * 0.12f;
        var k = (System.Math.Min(box.Width, box.Height) - 2 * pad) / s;
        float ox = box.X + (box.Width  - (x1 - x0) * k) / 2;      // centred in both axes
        float oy = box.Y + (box.Height - (y1 - y0) * k) / 2;

        PointF map(PointF pt) => new PointF(ox + (pt.X - x0) * k, oy + (pt.Y - y0) * k);

        cv.StrokeColor = ink; cv.FillColor = ink;
        cv.StrokeSize = System.Math.Max(2.5f, System.Math.Min(box.Width, box.Height) / 12);
        cv.StrokeLineCap = LineCap.Round; cv.StrokeLineJoin = LineJoin.Round;
        foreach (var st in strokes)
        {
            if (st.Count == 0) continue;
            if (st.Count == 1) { cv.FillCircle(map(st[0]), 2); continue; }
            var p = new PathF(map(st[0]));
            for (int i = 1; i < st.Count; i++) p.LineTo(map(st[i]));
            cv.DrawPath(p);
        }
    }
}
