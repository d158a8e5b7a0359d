/*
 * Draws a sketch board onto the given rect: a filled background with a 20 px grid, then every
 * shape of three or more points, then at most one in-progress overlay. Shapes are painted in two
 * passes, all fills first and then all outlines. The overlay is drawn only when Shapes is empty.
 * In that case a Preview of more than two points is scaled to fit the rect; failing that, the Live
 * drag path is drawn, and failing that, a Stroke of two or more points with a dashed edge back to
 * its start.
 */
using CylaRex.Helpers;

namespace CylaRex.Canvas.Project;

public class SketchDrawable : IDrawable
{
    public List<PointF> Stroke { get; } = new();
    public List<List<PointF>> Shapes { get; } = new();
    /// <summary>
    /// Each entry is read as [x, y] in math coordinates with y pointing up. Draw fits the whole set
    /// to the view, so the units don't matter.
    /// </summary>
    public List<double[]>? Preview { get; set; }
    public List<PointF>? Live { get; set; }     // the stroke/rect as it's dragged, in view px
    public bool LiveClosed { get; set; }        // hand-drawn loop that closes at the edge

    public void Draw(ICanvas cv, RectF r)
    {
        cv.FillColor = Theme.BoardSurface;
        cv.FillRectangle(r);
        cv.StrokeColor = Theme.TraceLine;
        cv.StrokeSize = 1;
        // Lines start at the left and top edges and repeat every 20 px. A final line is drawn only
        // if it lands at or before the right or bottom edge.
        for (float x = r.Left; x <= r.Right; x += 20) cv.DrawLine(x, r.Top, x, r.Bottom);
        for (float y = r.Top; y <= r.Bottom; y += 20) cv.DrawLine(r.Left, y, r.Right, y);
        foreach (var sh in Shapes)
        {
            // Fewer than three points enclose no area, so such shapes are skipped in both passes.
            if (sh.Count < 3) continue;
            var p = new PathF(sh[0]);
            for (int i = 1; i < sh.Count; i++) p.LineTo(sh[i]);
            p.Close();
            cv.FillColor = Theme.CopperSoft;
            cv.FillPath(p);
        }
        // Outlining in a second pass keeps a later shape's fill from covering an earlier shape's
        // outline where they overlap.
        foreach (var sh in Shapes)
        {
            if (sh.Count < 3) continue;
            var p = new PathF(sh[0]);
            for (int i = 1; i < sh.Count; i++) p.LineTo(sh[i]);
            p.Close();
            cv.StrokeColor = Theme.Copper;
            cv.StrokeSize = 2;
            cv.DrawPath(p);
        }
        // With no shapes, the preview wins over the live drag, which wins over the stroke.
        if (Shapes.Count == 0 && Preview is { Count: > 2 } pv)
        {
            double xMin = pv.Min(p => p[0]), xMax = pv.Max(p => p[0]);
            double yMin = pv.Min(p => p[1]), yMax = pv.Max(p => p[1]);
            // Leaves a 20 px margin on each side and keeps the aspect ratio by taking the tighter
            // axis. Example: a 440×240 rect with an x span of 10 and a y span of 5 gives
            // min(400/10, 200/5) = 40.
            double scale = Math.Min((r.Width - 40) / (xMax - xMin), (r.Height - 40) / (yMax - yMin));
            float ox = (float)(r.Center.X - (xMin + xMax) / 2 * scale);
            // Offsets put the midpoint of the bounding box on r.Center. Y is added here because
            // each point's y is subtracted below, which flips the axis to screen-down.
            float oy = (float)(r.Center.Y + (yMin + yMax) / 2 * scale);   // math y is up
            var p = new PathF();
            for (int i = 0; i < pv.Count; i++)
            {
                var pt = new PointF(ox + (float)(pv[i][0] * scale), oy - (float)(pv[i][1] * scale));
                if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            p.Close();
            cv.FillColor = Theme.CopperSoft;
            cv.FillPath(p);
            cv.StrokeColor = Theme.Copper;
            cv.StrokeSize = 3;
            cv.DrawPath(p);
        }
        else if (Live is { Count: > 0 })
        {
            cv.StrokeColor = Theme.Copper;
            cv.StrokeSize = 3;
            var p = new PathF(Live[0]);
            for (int i = 1; i < Live.Count; i++) p.LineTo(Live[i]);
            if (LiveClosed) p.Close();
            cv.DrawPath(p);
            if (!LiveClosed)   // freehand: a dot on each point + a ring at the start = "points to connect"
            {
                cv.FillColor = Theme.Copper;
                // Every point gets a 5 px dot, and the 12 px ring drawn next marks the first
                // point.
                foreach (var pt in Live) cv.FillCircle(pt, 5);
                cv.StrokeColor = Theme.Silkscreen;
                cv.StrokeSize = 2;
                cv.DrawCircle(Live[0], 12);
            }
        }
        else if (Stroke.Count > 1)
        {
            cv.StrokeColor = Theme.Copper;
            cv.StrokeSize = 4;
            // Round caps and joins smooth the thick freehand line at its ends and corners.
            cv.StrokeLineCap = LineCap.Round;
            cv.StrokeLineJoin = LineJoin.Round;
            var p = new PathF(Stroke[0]);
            for (int i = 1; i < Stroke.Count; i++) p.LineTo(Stroke[i]);
            cv.DrawPath(p);
            cv.StrokeColor = Theme.SilkscreenFaint;
            cv.StrokeSize = 2;
            cv.StrokeDashPattern = [6, 6];
            cv.DrawLine(Stroke[^1], Stroke[0]);   // the loop's closing edge
            // The dash pattern is reset so later drawing on this canvas is solid.
            cv.StrokeDashPattern = null;
        }
    }
}
