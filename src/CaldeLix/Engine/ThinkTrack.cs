namespace CylaRex.CaldeLix.Engine;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A corridor track built from turns. It has a centre line and two edges, each half the
/// width to one side. The car's sensors see the walls that run along those edges.
/// </summary>
public sealed class ThinkTrack
{
    public string Name { get; }
    public string NameAr { get; }
    public double Width { get; }
    /// <summary>
    /// Needs at least two points: the edge normals, Start and PointAt all read the first or last
    /// segment.
    /// </summary>
    public IReadOnlyList<P2> Center { get; }      // the line the car drives, whose corners carry the edges
    public IReadOnlyList<Wall> Walls { get; }     // the entrance and both edges
    public double Length { get; }                 // along the line

    /// <summary>Cumulative length at each point — mileposts along the line without a search.</summary>
    private readonly double[] _cum;

    /// <summary>The left edge, half the width off the centre line.</summary>
    public IReadOnlyList<P2> LeftEdge { get; }

    /// <summary>The right edge, half the width off the centre line.</summary>
    public IReadOnlyList<P2> RightEdge { get; }

    private ThinkTrack(string name, string nameAr, double width, List<P2> center)
    {
        Name = name; NameAr = nameAr; Width = width; Center = center;
        _cum = new double[center.Count];
        // _cum[0] stays 0, so _cum[i] is the distance from the first point to point i.
        for (int i = 1; i < center.Count; i++) _cum[i] = _cum[i - 1] + (center[i] - center[i - 1]).Length;
        Length = _cum[^1];

        // Bisector offsets at the joints, so the edges stay parallel to the line everywhere.
        double o = width / 2;
        var left = new List<P2>(); var right = new List<P2>();
        for (int i = 0; i < center.Count; i++)
        {
            P2 n;
            double off = o;
            if (i == 0)                  n = (center[1] - center[0]).Unit.LeftNormal;
            else if (i == center.Count - 1) n = (center[i] - center[i - 1]).Unit.LeftNormal;
            else
            {
                P2 n1 = (center[i] - center[i - 1]).Unit.LeftNormal;
                P2 n2 = (center[i + 1] - center[i]).Unit.LeftNormal;
                // Dividing by the cosine between the bisector and a segment normal keeps each edge
                // exactly half the width from both segments; at a 90° joint the corner sits o·√2
                // out. A turn near 180° makes n1+n2 near zero and the offset unbounded.
                n = (n1 + n2).Unit; off = o / n.Dot(n1);
            }
            left.Add(center[i] + n * off);
            right.Add(center[i] - n * off);
        }
        LeftEdge = left; RightEdge = right;

        // The entrance wall closes the start behind the car, so a reverse heading crashes or reads
        // a short ray instead of escaping.
        var walls = new List<Wall> { new(left[0], right[0]) };     // the entrance
        // Each segment adds one wall per edge, so there are 1 + 2·(points−1) walls.
        for (int i = 1; i < center.Count; i++) { walls.Add(new(left[i - 1], left[i])); walls.Add(new(right[i - 1], right[i])); }
        Walls = walls;   // no exit wall — nothing blocking the far end
    }

    /// <summary>
    /// Build from <c>(length, turnFromLast°)</c>. Each move walks its length along the
    /// current heading, then turns the heading by the given degrees.
    /// </summary>
    public static ThinkTrack Build(string name, string nameAr, double width,
        params (double Len, double Turn)[] moves)
    {
        var pts = new List<P2> { new(0, 0) };
        // Heading in radians; 0 points along +X. A move's turn only affects the moves after it, so
        // the last move's turn is never used.
        double h = 0;
        foreach (var (len, turn) in moves)
        {
            P2 o = pts[^1];
            pts.Add(new(o.X + Math.Cos(h) * len, o.Y + Math.Sin(h) * len));
            // Positive degrees turn toward +Y, the same sense as TurnRate for Right in ThinkRobot.
            h += turn * Math.PI / 180;
        }
        return new ThinkTrack(name, nameAr, width, pts);
    }

    /// <summary>Where the car starts — 22 along the first segment, facing along the track.</summary>
    public (P2 Pos, double Heading) Start
    { get { P2 d = (Center[1] - Center[0]).Unit; return (Center[0] + d * 22, Math.Atan2(d.Y, d.X)); } }

    /// <summary>Distance along the line at the closest point to <paramref name="p"/>.</summary>
    public double Progress(P2 p)
    {
        double best = double.MaxValue, along = 0;
        for (int i = 1; i < Center.Count; i++)
        {
            P2 a = Center[i - 1]; P2 ab = Center[i] - a;
            // Projection onto the segment, clamped so the closest point stays between its ends; a
            // zero-length segment gives NaN here.
            double len2 = ab.Dot(ab), t = Math.Clamp((p - a).Dot(ab) / len2, 0, 1);
            P2 q = a + ab * t; double d = (p - q).Length;
            // Ties keep the earlier segment, so at a joint the progress reads from the segment
            // before it.
            if (d < best) { best = d; along = _cum[i - 1] + t * Math.Sqrt(len2); }
        }
        return along;
    }

    /// <summary>Distance along the ray to the nearest wall — the thing you can actually measure.</summary>
    public double Ray(P2 o, double angle, double max)
    {
        P2 d = new(Math.Cos(angle), Math.Sin(angle));
        double best = max;
        foreach (var w in Walls)
        {
            P2 e = w.B - w.A;
            // A wall parallel to the ray is skipped; it cannot be hit at a single point.
            double den = d.X * e.Y - d.Y * e.X; if (Math.Abs(den) < 1e-9) continue;
            P2 ap = w.A - o;
            // Cross-product solution of o + t·d = A + u·e: t is the distance along the unit ray, u
            // the position along the wall (0..1).
            double t = (ap.X * e.Y - ap.Y * e.X) / den, u = (ap.X * d.Y - ap.Y * d.X) / den;
            // With no hit the result is max, so a sensor never reads past its range.
            if (t >= 0 && u >= 0 && u <= 1 && t < best) best = t;
        }
        return best;
    }

    /// <summary>Distance from a point to the nearest wall — a crash is this below the body's radius.</summary>
    public double Clearance(P2 p)
    {
        double best = double.MaxValue;
        foreach (var w in Walls)
        {
            // Closest point on each wall segment, clamped to its ends.
            P2 e = w.B - w.A; double t = Math.Clamp((p - w.A).Dot(e) / e.Dot(e), 0, 1);
            best = Math.Min(best, (p - (w.A + e * t)).Length);
        }
        return best;
    }

    /// <summary>The bounds of both edges.</summary>
    public (P2 Min, P2 Max) Bounds
    {
        get
        {
            // Walls are built from these points, so these bounds cover every wall.
            var all = LeftEdge.Concat(RightEdge).ToList();
            return (new P2(all.Min(p => p.X), all.Min(p => p.Y)),
                    new P2(all.Max(p => p.X), all.Max(p => p.Y)));
        }
    }

    /// <summary>The three practice tracks.</summary>
    public static IReadOnlyList<ThinkTrack> Training { get; } = new[]
    {
        Build("bends",   "ممر ١ · منحنيات", 60,
            (150, 90), (120, -90), (150, -90), (110, 90), (150, 0)),
        Build("zigzag",  "ممر ٢ · زجزاج", 60,
            (120, 45), (120, -90), (120, 90), (120, -45), (130, 0)),
        Build("hairpin", "ممر ٣ · دبّوس", 60,
            (130, 90), (110, 90), (160, -90), (110, -90), (140, 0)),
    };

    /// <summary>The exam track, not seen in practice.</summary>
    public static ThinkTrack Unseen { get; } = Build("unseen", "ممر جديد", 56,
        (100, -60), (120, 90), (100, 60), (120, -90), (90, -30), (120, 0));

    /// <summary>Every track — the practice ones, then the exam.</summary>
    public static IReadOnlyList<ThinkTrack> All { get; } = Training.Append(Unseen).ToArray();
}
