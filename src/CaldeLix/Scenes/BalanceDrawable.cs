using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;
public sealed class BalanceDrawable : IDrawable
{
    /// <summary>The running sum of ±1 terms — what the classifier adds up.
    /// Positive fills the right pan, negative the left.</summary>
    public int SensorTerm { get; set; }

    /// <summary>The machine's own sum, drawn as outlined blocks.
    /// Independent of <see cref="SensorTerm"/>.</summary>
    public int Lean { get; set; }

    public float TiltDegrees { get; set; }

    /// <summary>
    /// The level to draw for a sum, in degrees. Each ±1 step is a quantum of
    /// tilt and the run caps after eight, so the beam never reaches vertical.
    /// <c>Draw</c> renders the tilt it is given in <see cref="TiltDegrees"/>.
    /// </summary>
    public static float TargetTilt(int sum) =>
        System.Math.Clamp(sum, -8, 8) * 2.4f;

    private static Color T(string key) =>
        Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var v) == true
            ? v as Color ?? Colors.Gray : Colors.Gray;

    public void Draw(ICanvas cv, RectF r)
    {
        var line  = T("TraceLine");
        var live  = T("TraceLive");
        var ink   = T("GlassInk");
        var dim   = T("GlassInkDim");
        float cx  = r.Width / 2;
        float py  = 34;                                   // pivot height
        float arm = System.Math.Min(r.Width / 2 - 56, 150); // arm length — room for the tallest pile

        // The beam rotates about its midpoint, so both ends share one angle.
        double rad = TiltDegrees * System.Math.PI / 180.0;
        float dx = (float)System.Math.Cos(rad) * arm;
        float dy = (float)System.Math.Sin(rad) * arm;
        var left  = new PointF(cx - dx, py - dy);          // negative-sum end
        var right = new PointF(cx + dx, py + dy);          // positive-sum end

        // fulcrum
        var tri = new PathF();
        tri.MoveTo(cx, py);
        tri.LineTo(cx - 16, r.Height - 6);
        tri.LineTo(cx + 16, r.Height - 6);
        tri.Close();
        cv.FillColor = line;
        cv.FillPath(tri);

        // beam
        cv.StrokeColor = live;
        cv.StrokeSize = 4;
        cv.StrokeLineCap = LineCap.Round;
        cv.DrawLine(left, right);

        // pivot
        cv.FillColor = ink;
        cv.FillCircle(cx, py, 5);

        // Each pan holds the sensor's terms as solid blocks and the
        // machine's lean as outlined ones.

        int filled     = System.Math.Max(0, SensorTerm);    // positive sum → right pan
        int outlined   = System.Math.Max(0, -SensorTerm);   // negative sum → left pan
        int leanFilled   = System.Math.Max(0,  Lean);       // machine's answer → right pan
        int leanOutlined = System.Math.Max(0, -Lean);       // machine's answer → left pan

        DrawPan(cv, left,  outlined, leanOutlined, live, ink, dim);
        DrawPan(cv, right, filled,   leanFilled,   live, ink, dim);
    }

    /// <summary>A hanging pan with up to twelve blocks above the dish: solid
    /// ones first, then outlined ones, and a +n label for any that don't
    /// fit.</summary>
    private static void DrawPan(ICanvas cv, PointF end, int filled, int outlined,
                                Color rope, Color silk, Color dim)
    {
        float panY = end.Y + 26;
        cv.StrokeColor = rope;
        cv.StrokeSize = 1.2f;
        cv.DrawLine(end.X, end.Y, end.X - 38 + 6, panY);
        cv.DrawLine(end.X, end.Y, end.X + 38 - 6, panY);
        cv.StrokeSize = 3;
        cv.DrawLine(end.X - 38, panY, end.X + 38, panY);

        // Lay blocks in a fixed grid of six per row above the dish.
        const int cols = 6;
        int shown = 0;
        void Block(bool solid)
        {
            int row = shown / cols, col = shown % cols;
            float bx = end.X - 33 + col * 11 + 1;
            float by = panY - 2 - (row + 1) * 11;
            if (solid) { cv.FillColor = silk; cv.FillRectangle(bx, by, 9, 9); }
            else { cv.StrokeColor = dim; cv.StrokeSize = 1.3f; cv.DrawRectangle(bx + .5f, by + .5f, 8, 8); }
            shown++;
        }

        // Anything past the grid's capacity is counted in a label instead.
        const int cap = 12;
        int over  = filled + outlined - cap;
        if (over > 0)
        {
            cv.FontColor = silk;
            cv.FontSize  = 11;
            cv.DrawString($"+{over}", end.X - 30, panY - 2 - 3 * 11 - 14, 60, 14,
                          HorizontalAlignment.Center, VerticalAlignment.Bottom);
        }
        for (int i = 0; i < filled && shown < cap; i++) Block(true);
        for (int i = 0; i < outlined && shown < cap; i++) Block(false);
    }
}
