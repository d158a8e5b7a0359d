/*
 * Draws tree edges as elbow connectors from each parent point P to its child point C. Edges with W
 * set get a thicker stroke in the highlight colour.
 */
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

public sealed class TreeChartDrawable : IDrawable
{
    public IReadOnlyList<(PointF P, PointF C, bool W)> Edges { get; set; } = Array.Empty<(PointF, PointF, bool)>();

    public void Draw(ICanvas cv, RectF r)
    {
        Color grey = SignInk.T("TraceLine"), yellow = SignInk.T("Teal");
        cv.StrokeLineCap = LineCap.Round;
        cv.StrokeLineJoin = LineJoin.Round;
        // Because false sorts before true, highlighted edges are drawn last and stay on top where
        // lines overlap.
        foreach (var (p, c, w) in Edges.OrderBy(e => e.W))
        {
            cv.StrokeColor = w ? yellow : grey;
            cv.StrokeSize = w ? 3 : 1.5f;
            // Each connector goes vertically to the midpoint height, then across, then vertically
            // down to the child.
            float mid = (p.Y + c.Y) / 2;
            var path = new PathF();
            path.MoveTo(p);
            path.LineTo(p.X, mid);
            path.LineTo(c.X, mid);
            path.LineTo(c);
            cv.DrawPath(path);
        }
    }
}
