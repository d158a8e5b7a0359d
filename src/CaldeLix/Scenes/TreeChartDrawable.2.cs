namespace CylaRex.CaldeLix.Scenes;

// The family tree in ink, MAUI side: z-shaped connectors with a right angle at each elbow,
// the deliverable branch drawn thicker and in teal so the line the student must track pops
// out of the topology.
public sealed class TreeChartDrawable : IDrawable
{
    public IReadOnlyList<(PointF Parent, PointF Child, bool BelongsToLeafsPath)> Edges { get; set; }
        = Array.Empty<(PointF, PointF, bool)>();

    public void Draw(ICanvas cv, RectF r)
    {
        Color soft = SignInk.T("TraceLine");
        Color accent = SignInk.T("Teal");
        cv.StrokeLineCap = LineCap.Round;
        cv.StrokeLineJoin = LineJoin.Round;

        // Secondary branches first, the deliverable's branches last: a crossing mid-tree line
        // must never cut the path the student is being asked to track.
        foreach (var e in Edges.OrderBy(e => e.BelongsToLeafsPath))
        {
            cv.StrokeColor = e.BelongsToLeafsPath ? accent : soft;
            cv.StrokeSize = e.BelongsToLeafsPath ? 3f : 1.5f;

            float midY = (e.Parent.Y + e.Child.Y) / 2f;
            var path = new PathF();
            path.MoveTo(e.Parent);
            path.LineTo(e.Parent.X, midY);
            path.LineTo(e.Child.X, midY);
            path.LineTo(e.Child);
            cv.DrawPath(path);
        }
    }
}
