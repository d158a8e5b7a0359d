namespace CylaRex.CaldeLix.Scenes;

/// <summary>The friendly split tree: one root and two leaves, each drawn as a
/// rich box. The split that just happened (Lit = left or right) gets a glow line
/// on the matching branch and a glowing leaf box.</summary>
public sealed class KidTreeDrawable : IDrawable
{
    /// <summary>Painted for the root node (the shared root drawer).</summary>
    public Action<ICanvas, RectF>? Root { get; set; }
    /// <summary>Painted for the left (false) and right (true) leaves.</summary>
    public Action<ICanvas, RectF, bool, Color>? Leaf { get; set; }
    /// <summary>null = nothing has split yet; else which branch is live.</summary>
    public bool? Lit { get; set; }
    /// <summary>The root box's share of the width.</summary>
    public float RootShare { get; set; } = 0.3f;
    /// <summary>The widest the root box may get.</summary>
    public float RootMax { get; set; } = 130f;

    public void Draw(ICanvas cv, RectF r)
    {
        var surface = SignInk.T("BoardRaised");
        var ink = SignInk.T("TraceLine");
        var silk = SignInk.T("FiberAntiAlias");
        var silkDim = SignInk.T("FiberStrong");
        var teal = SignInk.T("Teal");
        var amber = SignInk.T("Amber");

        var rw = Math.Min(r.Width * RootShare, RootMax);
        var rh = r.Height * 0.38f;
        RectF root = new(r.Center.X - rw / 2, r.Y + 2, rw, rh);
        var lw = r.Width * 0.44f;
        var lh = r.Height * 0.40f;
        RectF leftBox = new(r.X + 2, r.Bottom - lh - 2, lw, lh);
        RectF rightBox = new(r.Right - lw - 2, r.Bottom - lh - 2, lw, lh);
        var bend = (root.Bottom + leftBox.Y) / 2f;

        foreach (var (box, isRight) in new[] { (leftBox, false), (rightBox, true) })
        {
            bool glow = Lit == isRight;
            cv.StrokeColor = glow ? teal : ink;
            cv.StrokeSize = glow ? 4f : 2f;
            cv.StrokeLineCap = LineCap.Round;
            var p = new PathF(root.Center.X, root.Bottom);
            p.LineTo(root.Center.X, bend);
            p.LineTo(box.Center.X, bend);
            p.LineTo(box.Center.X, box.Y);
            cv.DrawPath(p);
        }
        if (Lit != null)                                  // the mark: a teal spine down the live split
        {
            cv.StrokeColor = teal;
            cv.StrokeSize = 4f;
            cv.DrawLine(root.Center.X, root.Bottom, root.Center.X, bend);
        }

        // Root — a dashed box on the surface.
        cv.FillColor = surface;
        cv.FillRoundedRectangle(root, 12);
        cv.StrokeColor = Lit == null ? amber : teal;
        cv.StrokeSize = 2.5f;
        cv.StrokeDashPattern = new float[] { 6, 4 };
        cv.DrawRoundedRectangle(root, 12);
        cv.StrokeDashPattern = null;
        Root?.Invoke(cv, root.Inflate(-6, -6));

        foreach (var (box, isRight) in new[] { (leftBox, false), (rightBox, true) })
        {
            bool glow = Lit == isRight;
            cv.FillColor = surface;
            cv.FillRoundedRectangle(box, 12);
            cv.StrokeColor = glow ? teal : ink;
            cv.StrokeSize = glow ? 3f : 1.5f;
            cv.DrawRoundedRectangle(box, 12);
            Leaf?.Invoke(cv, box.Inflate(-6, -6), isRight, glow ? teal : Lit == null ? silk : silkDim);
        }
    }

    /// <summary>A chunky arrow pointing left or right.</summary>
    public static void Arrow(ICanvas cv, float x, float y, float len, bool right, Color ink)
    {
        float d = right ? 1 : -1;
        cv.StrokeColor = ink; cv.StrokeSize = 3f; cv.StrokeLineCap = LineCap.Round;
        cv.DrawLine(x - d * len, y, x + d * len, y);
        cv.DrawLine(x + d * len, y, x + d * len * 0.3f, y - len * 0.6f);
        cv.DrawLine(x + d * len, y, x + d * len * 0.3f, y + len * 0.6f);
    }

    /// <summary>A thumbnail of strokes of points, y-down — scaled to fit the box,
    /// centered, and chunky so a small square still reads as a shape.</summary>
    public static void Thumb(ICanvas cv, IReadOnlyList<List<PointF>> strokes, RectF box, Color ink)
    {
        var pts = strokes.SelectMany(s => s).ToList();
        if (pts.Count == 0) return;
        float x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
        float span = Math.Max(Math.Max(x1 - x0, y1 - y0), 1f);
        float pad = box.Width * 0.12f;
        float k = (Math.Min(box.Width, box.Height) - 2 * pad) / span;
        float ox = box.X + (box.Width - (x1 - x0) * k) / 2, oy = box.Y + (box.Height - (y1 - y0) * k) / 2;
        PointF M(PointF p) => new(ox + (p.X - x0) * k, oy + (p.Y - y0) * k);
        cv.StrokeColor = ink; cv.FillColor = ink;
        cv.StrokeSize = Math.Max(2.5f, Math.Min(box.Width, box.Height) / 12);
        cv.StrokeLineCap = LineCap.Round; cv.StrokeLineJoin = LineJoin.Round;
        foreach (var s in strokes)
        {
            if (s.Count == 0) continue;
            if (s.Count == 1) { cv.FillCircle(M(s[0]), 2f); continue; }
            var p = new PathF(M(s[0]));
            for (int i = 1; i < s.Count; i++) p.LineTo(M(s[i]));
            cv.DrawPath(p);
        }
    }
}
