/*
 * Converts finger strokes, tapped polygons, traced photo contours and built-in presets into closed
 * outlines in model space, with y pointing up. Each entry point flips y and may thin the points
 * with Ramer–Douglas–Peucker, then hands off to Finish. Finish scales the longest side to
 * TargetSize, resamples, smooths with Chaikin passes and turns the loop counter-clockwise. It
 * rejects shapes that cross themselves or are too narrow. Accepted outlines are centred on x = 0,
 * have their lowest point at y = 0 and are rounded to two decimals. The From methods return either
 * an outline or an error message, never both.
 */
using CylaRex.Helpers;
using Microsoft.Maui.Graphics;

namespace CylaRex.Models.Structures;

/// <summary>
/// Turns a picture into a physical outline: draw it with your finger, or
/// trace a contour from a photo. One pipeline either way — simplify, scale,
/// smooth, orient, check.
/// </summary>
public static class SketchShape
{
    /// <summary>
    /// Target size for any shape: 15 cm along its longest side.
    /// </summary>
    public const double TargetSize = 150;
    /// <summary>
    /// This is checked after scaling. With the longest side at 150, the shorter side must be at
    /// least 45, an aspect ratio of at most about 3.3 to 1.
    /// </summary>
    private const double MinSide = 45;

    /// <summary>Hand-drawn outline. A stroke doesn't close on itself the way
    /// a polygon's taps do, so the tail gets snapped onto the head first.</summary>
    public static (List<double[]>? Outline, string? Error) FromStroke(IReadOnlyList<PointF> stroke)
    {
        // Fewer than 12 samples counts as no drawing at all.
        if (stroke.Count < 12) return (null, "ارسم الشكل الأول — خط واحد من غير ما ترفع صباعك.");
        var pts = stroke.Select(p => new[] { (double)p.X, -(double)p.Y }).ToList(); // screen → model (y up)
        // Close the loop: if the end comes back near the start, weld it shut.
        double closeTol = Span(pts) * 0.06;
        // The weld point is searched for only in the second half, so early samples near the start
        // can't cut the stroke short. With a span of 200 the tolerance is 12, and the first later
        // point within 12 of the start becomes the last point.
        for (int i = pts.Count / 2; i < pts.Count; i++)
            if (Hyp(pts[i][0] - pts[0][0], pts[i][1] - pts[0][1]) < closeTol)
            { pts = pts.Take(i + 1).ToList(); break; }

        // The stroke tolerance is the span over 120, finer than the span over 90 that FromTrace
        // uses.
        pts = Simplify(pts, Span(pts) / 120.0);
        if (pts.Count < 4) return (null, "الشكل بسيط قوي — ارسم حاجة ليها مساحة.");
        return Finish(pts, smoothPasses: 3);
    }

    /// <summary>Polygon with explicit nodes (corner tool).</summary>
    public static (List<double[]>? Outline, string? Error) FromPolygon(IReadOnlyList<PointF> poly)
    {
        // Taps are already corners, so they skip simplification and get two smoothing passes
        // instead of three.
        if (poly.Count < 3) return (null, "الشكل محتاج ٣ نقط على الأقل.");
        var pts = poly.Select(p => new[] { (double)p.X, -(double)p.Y }).ToList();
        return Finish(pts, smoothPasses: 2);
    }

    /// <summary>Traced contour (Y down) → model-space outline.</summary>
    public static (List<double[]>? Outline, string? Error) FromTrace(IReadOnlyList<double[]> contour)
    {
        if (contour.Count < 12) return (null, "مالقيتش شكل واضح في الصورة.");
        // Y down → model space, Y up
        var pts = contour.Select(p => new[] { p[0], -p[1] }).ToList();
        // Traced contours are thinned harder than strokes.
        pts = Simplify(pts, Span(pts) / 90.0);
        if (pts.Count < 4) return (null, "مالقيتش شكل واضح في الصورة.");
        return Finish(pts, smoothPasses: 3);
    }

    // Presets are generated from formulas (the house from its corners);
    // Finish resamples them like a drawing.
    public static readonly (string Key, string Ar)[] Presets =
    {
        ("cat", "قطة"), ("heart", "قلب"), ("house", "بيت"), ("cloud", "سحابة"),
    };

    /// <summary>
    /// Unknown keys fall through to the cat. Raw preset shapes use their own units, and Finish
    /// rescales them like any drawing. Its error is dropped, and the outline is taken as non-null.
    /// </summary>
    public static List<double[]> Preset(string key)
    {
        var pts = new List<double[]>();
        switch (key)
        {
            case "heart": // classic parametric heart: x = 16·sin³t
                for (int i = 0; i < 120; i++)
                {
                    // There are 120 samples over one turn. The last one stops short of 2π, so the
                    // start point isn't repeated.
                    double t = i / 120.0 * 2 * Math.PI;
                    double x = 16 * Math.Pow(Math.Sin(t), 3);
                    double y = 13 * Math.Cos(t) - 5 * Math.Cos(2 * t)
                             - 2 * Math.Cos(3 * t) - Math.Cos(4 * t);
                    pts.Add(new[] { x, y });
                }
                break;
            case "house":
                // Five corners give a base 120 wide with the roof apex at 125. Four Chaikin passes
                // in Finish then round them, against one pass for the sampled presets.
                pts = new List<double[]>
                {
                    new[] { -60.0, 0.0 }, new[] { 60.0, 0.0 }, new[] { 60.0, 75.0 },
                    new[] { 0.0, 125.0 }, new[] { -60.0, 75.0 },
                };
                break;
            case "cloud": // bumpy circle: r = 55 + 12·cos(5θ), flattened so it
                          // kisses the flat ground like a cloud would
                for (int i = 0; i < 140; i++)
                {
                    double t = i / 140.0 * 2 * Math.PI;
                    double r = 55 + 12 * Math.Cos(5 * t);
                    double dy = r * Math.Sin(t);
                    // x is stretched by 1.3 and y is clamped at −30, which gives a flat underside.
                    pts.Add(new[] { r * Math.Cos(t) * 1.3, Math.Max(dy, -30) });
                }
                break;
            default: // cat: head circle + two ear bumps (Gaussian blobs)
                for (int i = 0; i < 140; i++)
                {
                    double t = i / 140.0 * 2 * Math.PI;
                    // Two narrow Gaussian bumps centred at t = 0.95 and π − 0.95 radians add up to
                    // 32 to the base radius of 52. The ears therefore reach 84 on the upper side.
                    double e = Math.Exp(-Math.Pow(t - 0.95, 2) / 0.02)
                             + Math.Exp(-Math.Pow(t - (Math.PI - 0.95), 2) / 0.02);
                    double r = 52 + 32 * e;
                    pts.Add(new[] { r * Math.Cos(t), r * Math.Sin(t) });
                }
                break;
        }
        return Finish(pts, key == "house" ? 4 : 1).Outline!;
    }

    /// <summary>Rescale a finished outline to a target width (AI resize)
    /// without redoing the simplification.</summary>
    public static List<double[]> ScaleTo(List<double[]> outline, double width)
    {
        double w = Width(outline);
        // An outline narrower than 1 comes back as the same list, unscaled. Both axes use one
        // factor, so proportions hold: a 150-wide outline sent to 120 scales by 0.8.
        if (w < 1) return outline;
        double k = width / w;
        return outline.Select(p => new[] { Math.Round(p[0] * k, 2), Math.Round(p[1] * k, 2) }).ToList();
    }

    /// <summary>
    /// Both throw on an empty list, as LINQ Max and Min do.
    /// </summary>
    public static double Width(List<double[]> o)  => o.Max(p => p[0]) - o.Min(p => p[0]);
    public static double Height(List<double[]> o) => o.Max(p => p[1]) - o.Min(p => p[1]);

    // ── shared cleanup ──────────────────────────────────────────────────────
    private static (List<double[]>? Outline, string? Error) Finish(List<double[]> pts, int smoothPasses)
    {
        double span = Span(pts);
        // The 1e-6 floor keeps a zero span from dividing by zero.
        double k = TargetSize / Math.Max(1e-6, span);
        pts = pts.Select(p => new[] { p[0] * k, p[1] * k }).ToList();
        // Each Chaikin pass doubles the point count. The resample at 3 afterwards restores even
        // spacing.
        pts = Resample(pts, 4);                          // even spacing before smoothing
        for (int i = 0; i < smoothPasses; i++) pts = Chaikin(pts);
        pts = Resample(pts, 3);                          // final even stitch spacing
        // A positive shoelace area means counter-clockwise when y points up.
        if (SignedArea(pts) < 0) pts.Reverse();          // CCW
        if (SelfIntersects(pts))
            return (null, "الخط بيقطع نفسه — ارسم الحدود الخارجية بس، من غير ما الخط يعدّي على نفسه.");
        // Self-crossing is checked before size, so a crossing shape reports that error even when
        // it is also too thin.
        if (Width(pts) < MinSide || Height(pts) < MinSide)
            return (null, "الشكل رفيع قوي — لازم يبقى عرضه وطوله " + Theme.Digits(45) + " مم على الأقل.");
        // Centring uses the bounding-box midpoint, not the centroid.
        double cx = (pts.Max(p => p[0]) + pts.Min(p => p[0])) / 2, minY = pts.Min(p => p[1]);
        return (pts.Select(p => new[] { Math.Round(p[0] - cx, 2), Math.Round(p[1] - minY, 2) }).ToList(), null);
    }

    private static double Hyp(double x, double y) => Math.Sqrt(x * x + y * y);
    /// <summary>
    /// Span is the larger of width and height, and it drives every scale and tolerance here.
    /// </summary>
    private static double Span(List<double[]> p) =>
        Math.Max(p.Max(q => q[0]) - p.Min(q => q[0]), p.Max(q => q[1]) - p.Min(q => q[1]));

    private static double SignedArea(List<double[]> p)
    {
        double a = 0;
        // The shoelace sum runs over every edge, including the closing edge through the modulo.
        for (int i = 0; i < p.Count; i++)
        {
            var b = p[i]; var c = p[(i + 1) % p.Count];
            a += b[0] * c[1] - c[0] * b[1];
        }
        return a / 2;
    }

    /// <summary>Ramer–Douglas–Peucker — keeps corners, drops hand wobble.</summary>
    private static List<double[]> Simplify(List<double[]> p, double eps)
    {
        if (p.Count < 3) return p;
        var keep = new bool[p.Count];
        keep[0] = keep[p.Count - 1] = true;
        var stack = new Stack<(int a, int b)>();
        stack.Push((0, p.Count - 1));
        // This uses an explicit stack rather than recursion. Each popped range keeps its farthest
        // point only when that point lies beyond eps, and then splits there. Both ends are always
        // kept.
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            double worst = 0; int wi = -1;
            for (int i = a + 1; i < b; i++)
            {
                double d = SegDist(p[i], p[a], p[b]);
                if (d > worst) { worst = d; wi = i; }
            }
            if (wi >= 0 && worst > eps) { keep[wi] = true; stack.Push((a, wi)); stack.Push((wi, b)); }
        }
        return p.Where((_, i) => keep[i]).ToList();
    }

    private static double SegDist(double[] q, double[] a, double[] b)
    {
        double vx = b[0] - a[0], vy = b[1] - a[1];
        double len2 = vx * vx + vy * vy;
        // Clamping the projection to 0..1 measures distance to the segment rather than to the
        // infinite line. A near-zero-length segment measures to a instead.
        double t = len2 < 1e-9 ? 0 : Math.Clamp(((q[0] - a[0]) * vx + (q[1] - a[1]) * vy) / len2, 0, 1);
        return Hyp(a[0] + vx * t - q[0], a[1] + vy * t - q[1]);
    }

    private static List<double[]> Resample(List<double[]> p, double step)
    {
        var o = new List<double[]>();
        double carry = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i]; var b = p[(i + 1) % p.Count];
            double seg = Hyp(b[0] - a[0], b[1] - a[1]);
            // carry is how far into the next edge the next sample falls. With step 4 and an edge
            // of 10 starting at carry 0, samples land at 0, 4 and 8, and the next edge starts at
            // 2.
            double d = carry;
            for (; d < seg; d += step)
            {
                double t = d / seg;
                o.Add(new[] { a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t });
            }
            carry = d - seg;
        }
        // If fewer than 8 samples come out, the input is returned unchanged.
        return o.Count >= 8 ? o : p;
    }

    private static List<double[]> Chaikin(List<double[]> p)
    {
        var o = new List<double[]>(p.Count * 2);
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i]; var b = p[(i + 1) % p.Count];
            // Every corner is cut at a quarter and three quarters along each edge, the closing
            // edge included.
            o.Add(new[] { 0.75 * a[0] + 0.25 * b[0], 0.75 * a[1] + 0.25 * b[1] });
            o.Add(new[] { 0.25 * a[0] + 0.75 * b[0], 0.25 * a[1] + 0.75 * b[1] });
        }
        return o;
    }

    private static bool SelfIntersects(List<double[]> p)
    {
        int n = p.Count;
        // Every pair of edges that share no vertex is tested. j starts two after i, and the first
        // and closing edges are skipped because they meet at point 0. The cost grows with the
        // square of the point count.
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++)
                if (i == 0 && j == n - 1) continue;
                else if (Cross(p[i], p[(i + 1) % n], p[j], p[(j + 1) % n])) return true;
        return false;
    }

    private static bool Cross(double[] a, double[] b, double[] c, double[] d)
    {
        double Orient(double[] p, double[] q, double[] r) =>
            (q[0] - p[0]) * (r[1] - p[1]) - (q[1] - p[1]) * (r[0] - p[0]);
        double d1 = Orient(a, b, c), d2 = Orient(a, b, d), d3 = Orient(c, d, a), d4 = Orient(c, d, b);
        // Strict signs count only proper crossings. Touching or collinear edges give a zero and
        // are not reported.
        return (d1 * d2 < 0) && (d3 * d4 < 0);
    }
}
