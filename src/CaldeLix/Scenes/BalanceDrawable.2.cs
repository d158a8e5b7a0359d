/*
 * Draws a balance scale whose beam tilts by TiltDegrees, with two pans of counting blocks hanging
 * from the beam ends. Draw builds the triangular stand, the beam and the pivot around a fixed
 * point 34 px from the top. It then splits SensorTerm and Lean into their positive and negative
 * magnitudes: negatives go to the left pan and positives to the right. TargetTilt turns a signed
 * sum into the angle a caller can assign to TiltDegrees.
 */
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes
{
    public sealed class BalanceDrawable : IDrawable
    {
        public int SensorTerm { get; set; }
        public int Lean { get; set; }
        public float TiltDegrees { get; set; }

        // Clamped at +-8 units; 2.4 degrees per unit.
        public static float TargetTilt(int sum) => Math.Clamp(sum, -8, 8) * 2.4f;

        /// <summary>
        /// Looks up a Color in the application resources and falls back to gray when there is no
        /// current application, the key is missing or the value is not a Color.
        /// </summary>
        private static Color T(string key)
        {
            if (Application.Current?.Resources.TryGetValue(key, out object v) == true && v is Color c)
            {
                return c;
            }
            return Colors.Gray;
        }

        public void Draw(ICanvas cv, RectF r)
        {
            var stand = T("TraceLine");
            var rope = T("TraceLive");
            var fg = T("OnBackground");
            var dim = T("OnSurfaceVariant");

            float mx = r.Width / 2, pivotY = 34;
            // Each half-beam keeps 56 px of margin for a pan and is capped at 150; a 300 px wide
            // canvas gives min(94, 150) = 94.
            float arm = Math.Min(r.Width / 2 - 56, 150);
            double rad = TiltDegrees * Math.PI / 180;
            // Canvas y grows downward, so the left end uses pivotY - dy and the right end pivotY +
            // dy.
            float dx = (float)Math.Cos(rad) * arm, dy = (float)Math.Sin(rad) * arm;
            var left = new PointF(mx - dx, pivotY - dy);   // positive tilt lifts the left pan
            var right = new PointF(mx + dx, pivotY + dy);

            // Stand and beam
            var stem = new PathF();
            stem.MoveTo(mx, pivotY);
            stem.LineTo(mx - 16, r.Height - 6);
            stem.LineTo(mx + 16, r.Height - 6);
            stem.Close();
            cv.FillColor = stand;
            cv.FillPath(stem);
            cv.StrokeColor = rope;
            cv.StrokeSize = 4;
            cv.StrokeLineCap = LineCap.Round;
            cv.DrawLine(left, right);
            cv.FillColor = fg;
            cv.FillCircle(mx, pivotY, 5);

            // Each value is split into two non-negative counts; SensorTerm -3 gives f = 0 and o =
            // 3, and Lean 2 gives F = 2 and O = 0.
            int f = Math.Max(0, SensorTerm), o = Math.Max(0, -SensorTerm);
            int F = Math.Max(0, Lean), O = Math.Max(0, -Lean);
            DrawPan(cv, left, o, O, rope, fg, dim);     // minus terms
            DrawPan(cv, right, f, F, rope, fg, dim);    // plus terms
        }

        /// <summary>
        /// Hangs a 76 px pan 26 px below a beam end, with two strings slanting to points 6 px
        /// inside its edges. Filled blocks are drawn in silk and outlined blocks in dim, up to 12
        /// in all.
        /// </summary>
        static void DrawPan(ICanvas cv, PointF end, int filled, int outlined, Color rope, Color silk, Color dim)
        {
            float panY = end.Y + 26;
            cv.StrokeColor = rope;
            cv.StrokeSize = 1.2f;
            cv.DrawLine(end.X, end.Y, end.X - 38 + 6, panY);
            cv.DrawLine(end.X, end.Y, end.X + 38 - 6, panY);
            cv.StrokeSize = 3;
            cv.DrawLine(end.X - 38, panY, end.X + 38, panY);

            int shown = 0;
            const int cap = 12;
            void Block(bool solid)
            {
                // Blocks are laid six to a row on an 11 px grid. col counts stacked layers upward
                // and row is the slot along the pan, so shown = 7 gives col 1 and row 1, which
                // places the block at x = end.X - 21 and y = panY - 24.
                int col = shown / 6, row = shown % 6;
                float bx = end.X - 33 + row * 11 + 1, by = panY - 2 - (col + 1) * 11;
                if (solid) { cv.FillColor = silk; cv.FillRectangle(bx, by, 9, 9); }
                else { cv.StrokeColor = dim; cv.StrokeSize = 1.3f; cv.DrawRectangle(bx + .5f, by + .5f, 8, 8); }
                shown++;
            }
            // Blocks beyond the 12 slots are reported as a "+n" label whose bottom sits at panY -
            // 35, just above the two block layers.
            int overflow = filled + outlined - cap;
            if (overflow > 0)
            {
                cv.FontColor = silk;
                cv.FontSize = 11;
                cv.DrawString($"+{overflow}", end.X - 30, panY - 2 - 33 - 14, 60, 14, HorizontalAlignment.Center, VerticalAlignment.Bottom);
            }
            // Filled blocks take slots first, so outlined blocks only get what is left; with 10
            // filled and 5 outlined, 10 solid and 2 outlined blocks are drawn, plus a "+3" label.
            for (int i = 0; i < filled && shown < cap; i++) Block(true);
            for (int i = 0; i < outlined && shown < cap; i++) Block(false);
        }
    }
}
