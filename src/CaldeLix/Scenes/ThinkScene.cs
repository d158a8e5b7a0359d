/*
 * Renders a top-down track scene. It draws the floor polygon between the left and right edges, a
 * dashed line joining the last points of both edges, the wall segments, earlier runs as ghost
 * polylines with crash crosses, and the robots with optional sensor rays. One uniform scale and
 * offset maps world points so the track bounds fit centred with a 10-unit margin on each side. The
 * floor and the combined ghost polyline come from CachedPath instances that are keyed on the track
 * or ghost list, the rect and a number. Robots and crash marks are drawn anew each call.
 */
using System.Linq;
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;
using Application = Microsoft.Maui.Controls.Application;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>
/// Heading is in radians, since it is fed to Math.Cos and Math.Sin. IsAi selects the highlight
/// colour for the marker.
/// </summary>
public readonly record struct ThinkMarker(P2 Pos, double Heading, bool IsAi, bool ShowRays);

public sealed class ThinkTrackDrawable : IDrawable
{
    public ThinkTrack Track { get; set; } = ThinkTrack.Training[0];
    public IReadOnlyList<ThinkMarker> Robots { get; set; } = Array.Empty<ThinkMarker>();
    public IReadOnlyList<IReadOnlyList<P2>> GhostPaths { get; set; } = Array.Empty<IReadOnlyList<P2>>();
    /// <summary>
    /// Caps how many points of each ghost path are drawn. A ghost path longer than the cap also
    /// gets no crash cross.
    /// </summary>
    public int PathLimit { get; set; } = int.MaxValue;
    /// <summary>
    /// Matched to GhostPaths by index. Paths beyond the end of this list are treated as not
    /// crashed.
    /// </summary>
    public IReadOnlyList<bool> GhostCrashed { get; set; } = Array.Empty<bool>();
    private readonly CachedPath _floor = new(), _ghosts = new();
    private readonly NoseShape _nose = new();

    /// <summary>
    /// Falls back to gray when there is no running application, when the key is missing, or when
    /// the resource is not a Color.
    /// </summary>
    private static Color T(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var c) == true && c is Color k ? k : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        Color box = T("BoardRaised");
        Color tl = T("TraceLine");
        Color live = T("TraceLive");
        Color ink = T("");
        Color dash = T("");
        Color mat = T("BoardSurface");
        Color hot = T("Teal");
        var (min, max) = Track.Bounds;
        float w = (float)(max.X - min.X), h = (float)(max.Y - min.Y);
        // One scale is used for both axes, so the track keeps its shape. For bounds of 200x100 in
        // a 420x320 rect, k=min(2,3)=2, the drawn height is 200, and oy sits 60 below the rect
        // top.
        float k = Math.Min((r.Width - 20) / w, (r.Height - 20) / h);
        float ox = r.X + (r.Width - w * k) / 2;
        float oy = r.Y + (r.Height - h * k) / 2;
        PointF Pt(P2 p) => new((float)(ox + (p.X - min.X) * k), (float)(oy + (p.Y - min.Y) * k));
        // 靜態軌道只會因容器尺寸改變而重建；機器人與幽靈路線仍每幀即時繪製。
        PathF floor = _floor.Get(Track, r, 0, () =>
        {
            var f = new PathF();
            // The outline walks the left edge forward and then the right edge backward, which
            // closes the polygon without crossing itself. LeftEdge must not be empty.
            f.MoveTo(Pt(Track.LeftEdge[0]));
            foreach (var p in Track.LeftEdge.Skip(1)) f.LineTo(Pt(p));
            foreach (var p in Track.RightEdge.Reverse()) f.LineTo(Pt(p));
            f.Close();
            return f;
        });
        cv.FillColor = box;
        cv.FillPath(floor);

        cv.StrokeColor = live; cv.StrokeSize = 2;
        Dash.Line(cv, Pt(Track.LeftEdge[^1]), Pt(Track.RightEdge[^1]), 4, 4);

        cv.StrokeColor = ink; cv.StrokeSize = 2.5f;
        cv.StrokeLineCap = LineCap.Round;
        cv.StrokeLineJoin = LineJoin.Round;
        foreach (var wall in Track.Walls) cv.DrawLine(Pt(wall.A), Pt(wall.B));

        if (GhostPaths.Count > 0)
        {
            // PathLimit is part of the cache key, so changing the limit rebuilds the ghost
            // polyline.
            PathF all = _ghosts.Get(GhostPaths, r, PathLimit, () =>
            {
                var f = new PathF();
                for (int i = 0; i < GhostPaths.Count; i++)
                {
                    // Each path starts with its own MoveTo, so separate runs are not joined. A
                    // path with fewer than 2 points after capping is skipped.
                    int cap = Math.Min(GhostPaths[i].Count, PathLimit);
                    if (cap >= 2)
                    {
                        f.MoveTo(Pt(GhostPaths[i][0]));
                        for (int j = 1; j < cap; j++) f.LineTo(Pt(GhostPaths[i][j]));
                    }
                }
                return f;
            });
            cv.StrokeSize = 1.2f; cv.StrokeColor = tl;
            cv.DrawPath(all);
            cv.StrokeColor = dash;
            for (int i = 0; i < GhostPaths.Count; i++)
            {
                var p = GhostPaths[i];
                // A crash cross appears only once a path is drawn in full. With a limit of 50, for
                // example, an 80-point path shows no cross yet.
                if (p.Count < 2 || p.Count > PathLimit) continue;
                if (i < GhostCrashed.Count && GhostCrashed[i])
                {
                    var e = Pt(p[^1]);
                    // Two diagonals form a 6x6 cross centred on the path's last point.
                    cv.DrawLine(e.X - 3, e.Y - 3, e.X + 3, e.Y + 3);
                    cv.DrawLine(e.X - 3, e.Y + 3, e.X + 3, e.Y - 3);
                }
            }
        }

        foreach (var m in Robots)
        {
            var c = Pt(m.Pos);
            Color hue = m.IsAi ? hot : ink;
            if (m.ShowRays)
            {
                var rb = new ThinkRobot(m.Pos, m.Heading);
                // Sense returns one distance per ray, and each distance is used as the ray length
                // in world units.
                var d = rb.Sense(Track);
                // The three rays point straight ahead and 40 degrees (2π/9) to either side.
                double[] a = { m.Heading - 2 * Math.PI / 9, m.Heading, m.Heading + 2 * Math.PI / 9 };
                cv.StrokeColor = dash; cv.StrokeSize = 1;
                for (int i = 0; i < 3; i++)
                {
                    var end = m.Pos + new P2(Math.Cos(a[i]), Math.Sin(a[i])) * d[i];
                    Dash.Line(cv, c, Pt(end), 2, 3);
                }
                cv.FillColor = dash;
                for (int i = 0; i < 3; i++)
                    if (d[i] < 100) cv.FillCircle(Pt(m.Pos + new P2(Math.Cos(a[i]), Math.Sin(a[i])) * d[i]), 2.5f);
            }
            // The robot radius is 8 world units scaled, but never less than 5 pixels, so robots
            // stay visible on small canvases.
            float rad = (float)Math.Max(5, 8 * k);
            cv.FillColor = mat;
            cv.FillCircle(c, rad);
            cv.StrokeColor = hue; cv.StrokeSize = 2;
            cv.DrawCircle(c, rad);
            cv.FillColor = hue;
            // The nose shape uses the fill colour set just above, so it matches the ring colour.
            _nose.Fill(cv, c, m.Heading, rad + 4, rad);
        }
    }
}
