using System.Linq;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

// Drawing of the trainer's track: the track from above, the robot's three senses as dashed
// beams, its earlier tries behind it as dim ghosts, an AI robot outlined in teal.

/// <summary>One robot on the track: where it sits, where it points, and whether it is the AI.
/// <c>ShowRays</c> draws its three senses in the picture.</summary>
public readonly record struct ThinkMarker(P2 Pos, double Heading, bool IsAi, bool ShowRays = false);

/// <summary>The track in model coordinates, fitted to the view in pixels on every draw.
/// <c>Robots</c> is every robot to show. <c>GhostPaths</c> are where earlier tries went; a path
/// flagged in <c>GhostCrashed</c> shows a small cross where it ended. <c>PathLimit</c> caps how
/// many samples of each ghost are drawn.</summary>
public sealed class ThinkTrackDrawable : IDrawable
{
    public ThinkTrack Track { get; set; } = ThinkTrack.Training[0]; // fresh robot, no history yet
    public IReadOnlyList<ThinkMarker> Robots { get; set; } = Array.Empty<ThinkMarker>();
    public IReadOnlyList<IReadOnlyList<P2>> GhostPaths { get; set; } = Array.Empty<IReadOnlyList<P2>>();
    public int PathLimit { get; set; } = int.MaxValue; // every sample of every ghost

    /// <summary>Parallel to <c>GhostPaths</c>: which ghosts ended crashed. A ghost past the end of
    /// this list counts as completed.</summary>
    public IReadOnlyList<bool> GhostCrashed { get; set; } = Array.Empty<bool>();

    private static Color T(string key)
        => Application.Current?.Resources.TryGetValue(key, out object? v) == true && v is Color c
            ? c
            : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        Color bg = T("BoardRaised"), wall = T("TraceLine"), soft = T("TraceLive"),
              ink = T(""), faint = T(""), paper = T("BoardSurface"), ai = T("Teal");

        var (min, max) = Track.Bounds; // the view stays put across progress/obstacle changes
        float w = (float)(max.X - min.X), h = (float)(max.Y - min.Y);
        float k = Math.Min((r.Width - 20) / w, (r.Height - 20) / h);
        float ox = r.X + (r.Width - w * k) / 2, oy = r.Y + (r.Height - h * k) / 2;
        PointF P(P2 p) => new(ox + (float)(p.X - min.X) * k, oy + (float)(p.Y - min.Y) * k);

        // The track bed — a band of raised board.
        var bed = new PathF();
        bed.MoveTo(P(Track.LeftEdge[0]));
        foreach (var p in Track.LeftEdge.Skip(1))
            bed.LineTo(P(p));
        foreach (var p in Track.RightEdge.Reverse())
            bed.LineTo(P(p));
        bed.Close();
        cv.FillColor = bg;
        cv.FillPath(bed);

        // The track's end dashed across, the walls solid.
        cv.StrokeColor = soft;
        cv.StrokeSize = 2;
        cv.StrokeDashPattern = new float[] { 4, 4 };
        cv.DrawLine(P(Track.LeftEdge[^1]), P(Track.RightEdge[^1]));
        cv.StrokeDashPattern = null;
        cv.StrokeColor = ink;
        cv.StrokeSize = 2.5f;
        cv.StrokeLineCap = LineCap.Round;
        cv.StrokeLineJoin = LineJoin.Round;
        foreach (Wall wl in Track.Walls)
            cv.DrawLine(P(wl.A), P(wl.B));

        // Ghosts first, lowest layer: every stored sample up to the cap. A crashed ghost drawn
        // whole adds a dim cross where it ended.
        cv.StrokeSize = 1.2f;
        for (int gi = 0; gi < GhostPaths.Count; gi++)
        {
            IReadOnlyList<P2> ghost = GhostPaths[gi];
            int shown = Math.Min(ghost.Count, PathLimit);
            if (shown < 2) continue;
            var path = new PathF();
            path.MoveTo(P(ghost[0]));
            for (int i = 1; i < shown; i++)
                path.LineTo(P(ghost[i]));
            cv.StrokeColor = wall; // dim
            cv.DrawPath(path);
            if (shown == ghost.Count && gi < GhostCrashed.Count && GhostCrashed[gi])
            {
                PointF end = P(ghost[^1]);
                cv.StrokeColor = faint;
                cv.DrawLine(end.X - 3, end.Y - 3, end.X + 3, end.Y + 3);
                cv.DrawLine(end.X - 3, end.Y + 3, end.X + 3, end.Y - 3);
            }
        }

        // Every robot: the body drawn over the rear of its own ghost, its senses only when
        // ShowRays asks for them.
        foreach (ThinkMarker m in Robots)
        {
            PointF c = P(m.Pos);
            Color body = m.IsAi ? ai : ink;
            if (m.ShowRays)
            {
                var sim = new ThinkRobot(m.Pos, m.Heading);
                double[] readings = sim.Sense(Track);
                double[] ang =
                {
                    m.Heading - Math.PI * 2 / 9,
                    m.Heading,
                    m.Heading + Math.PI * 2 / 9
                };
                cv.StrokeColor = faint;
                cv.StrokeSize = 1.0f;
                cv.StrokeDashPattern = new float[] { 2, 3 };
                for (int i = 0; i < 3; i++)
                {
                    P2 tip = m.Pos + new P2(Math.Cos(ang[i]), Math.Sin(ang[i])) * readings[i];
                    cv.DrawLine(c, P(tip));
                }

                cv.StrokeDashPattern = null;
                cv.FillColor = faint;
                for (int i = 0; i < 3; i++)
                    if (readings[i] < 100) // a sight that reaches nothing jots no echo
                        cv.FillCircle(P(m.Pos + new P2(Math.Cos(ang[i]), Math.Sin(ang[i])) * readings[i]), 2.5f);
            }

            // The body — heading arrow out past its edge.
            float radius = Math.Max(5f, 8f * k); // a few pixels, not tiny dots
            cv.FillColor = paper;
            cv.FillCircle(c, radius);
            cv.StrokeColor = body;
            cv.StrokeSize = 2f;
            cv.DrawCircle(c, radius);
            var arrow = new PathF();
            float hx = (float)Math.Cos(m.Heading), hy = (float)Math.Sin(m.Heading);
            arrow.MoveTo(c.X + hx * (radius + 4), c.Y + hy * (radius + 4));
            arrow.LineTo(c.X - hy * radius * 0.55f, c.Y + hx * radius * 0.55f);
            arrow.LineTo(c.X + hy * radius * 0.55f, c.Y - hx * radius * 0.55f);
            arrow.Close();
            cv.FillColor = body;
            cv.FillPath(arrow);
        }
    }
}
