/*
 * Draws a sorting scene with two open-topped baskets in the bottom corners, a small face box at
 * bottom centre, and one carried item that glides from the top centre toward a basket. Callers
 * fill the basket lists and set Current, ToRight, LitRight and T, then request a redraw. Draw
 * reads all of them fresh on each call. The static DrawToy helper draws both the basket contents
 * and the carried item, so every item shares one look.
 */
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

public sealed class SortSceneDrawable : IDrawable
{
    public List<Thing> LeftBasket { get; } = new();
    public List<Thing> RightBasket { get; } = new();
    public Thing? Current { get; set; }
    /// <summary>
    /// Animation progress for the carried item. Draw clamps it to 0..1, so values outside that
    /// range just hold the item at an end point.
    /// </summary>
    public double T { get; set; }
    /// <summary>
    /// Target basket for the carried item. When null, the end point equals the start point, so the
    /// item only bobs and shrinks in place.
    /// </summary>
    public bool? ToRight { get; set; }
    /// <summary>
    /// The basket whose side matches this value is highlighted. Null matches neither basket, so
    /// neither is lit.
    /// </summary>
    public bool? LitRight { get; set; }

    public void Draw(ICanvas cv, RectF r)
    {
        Color box = SignInk.T("BoardRaised");
        Color tl = SignInk.T("TraceLine");
        Color ink = SignInk.T("");
        Color live = SignInk.T("Teal");
        Color mat = SignInk.T("BoardSurface");
        float w = r.Width, h = r.Height;
        // Baskets take 36% of the width, capped at 180, and 42% of the height. They sit 2 units
        // above the bottom edge.
        float boxW = Math.Min(w * 0.36f, 180f), boxH = h * 0.42f;
        float y = r.Bottom - boxH - 2;
        RectF lb = new(r.X + 4, y, boxW, boxH);
        RectF rb = new(r.Right - 4 - boxW, y, boxW, boxH);
        float unit = Math.Min(h * 0.24f, 58f);
        foreach ((RectF b, bool right, var pile) in new[] {
            (lb, false, LeftBasket), (rb, true, RightBasket) })
        {
            bool lit = LitRight == right;
            cv.FillColor = box;
            cv.FillRoundedRectangle(b, 12);
            cv.StrokeColor = lit ? live : tl;
            cv.StrokeSize = lit ? 3 : 2;
            // The path traces the left side, the bottom and the right side with 12-unit rounded
            // corners and leaves the top open, so the basket reads as a container.
            var p = new PathF(b.X, b.Y);
            p.LineTo(b.X, b.Bottom - 12);
            p.QuadTo(b.X, b.Bottom, b.X + 12, b.Bottom);
            p.LineTo(b.Right - 12, b.Bottom);
            p.QuadTo(b.Right, b.Bottom, b.Right, b.Bottom - 12);
            p.LineTo(b.Right, b.Y);
            cv.DrawPath(p);
            // Cells are sized so three columns and two rows fit inside the basket.
            float cell = Math.Min(b.Width / 3.3f, b.Height / 2.1f);
            // Only the newest six items are shown. With 8 items, for example, the items at indexes
            // 2..7 appear. Index i goes to column i%3 (left edge, middle, right edge) and row i/3,
            // and rows stack upward from the bottom.
            var shown = pile.TakeLast(6).ToList();
            for (int i = 0; i < shown.Count; i++)
                DrawToy(cv, shown[i], b.X + cell * 0.6f + (i % 3) * (b.Width - cell * 1.2f) / 2f,
                    b.Bottom - cell * 0.6f - (i / 3) * cell, cell * 0.85f,
                    lit && i == shown.Count - 1 ? live : ink);
        }
        float cx = r.X + w / 2, bx = r.Bottom - unit * 0.75f, bd = unit * 1f;
        cv.FillColor = mat;
        cv.FillRoundedRectangle(cx - bd / 2, bx - bd / 2, bd, bd, bd * 0.2f);
        cv.StrokeColor = ink; cv.StrokeSize = 2;
        cv.DrawRoundedRectangle(cx - bd / 2, bx - bd / 2, bd, bd, bd * 0.2f);
        cv.FillColor = ink;
        cv.FillCircle(cx - bd * 0.18f, bx - bd * 0.12f, bd * 0.08f);
        cv.FillCircle(cx + bd * 0.18f, bx - bd * 0.12f, bd * 0.08f);
        if (Current is Thing carried)
        {
            float startX = cx, startY = r.Y + unit * 0.75f;
            float endX = startX, endY = startY;
            if (ToRight is bool right)
            {
                var basket = right ? rb : lb;
                endX = basket.Center.X; endY = basket.Y + basket.Height * 0.35f;
            }
            // Smoothstep easing gives s=0.5 at p=0.5 and s=0.15625 at p=0.25, so the motion starts
            // and stops gently.
            double p = Math.Clamp(T, 0, 1);
            double s = p * p * (3 - 2 * p);
            float x = startX + (float)((endX - startX) * s);
            // The sine term lifts the item by up to 0.4 units at mid-flight and by nothing at
            // either end, which traces an arc.
            float yy = startY + (float)((endY - startY) * s - Math.Sin(p * Math.PI) * unit * 0.4);
            // The item shrinks to 65% of its size as it arrives.
            DrawToy(cv, carried, x, yy, unit * (1f - 0.35f * (float)s), ink);
        }
    }

    public static void DrawToy(ICanvas cv, Thing toy, float x, float y, float unit, Color ink)
    {
        // Items that are not Big are drawn at 55% of the unit.
        float size = toy.Big ? unit : unit * 0.55f;
        cv.FillColor = ink; cv.StrokeColor = ink;
        // Half is half the stroke width. Outlines are pulled in by it so the stroke's outer edge
        // lands on the nominal size. For size 50 the stroke is 6, and the circle radius becomes 22
        // so the outer edge sits at 25.
        float Half(float s) => Math.Max(2f, s * 0.12f) / 2f;
        cv.StrokeSize = Math.Max(2f, size * 0.12f);
        if (toy.Round)
        {
            if (toy.Filled) cv.FillCircle(x, y, size / 2);
            else cv.DrawCircle(x, y, size / 2 - Half(size));
        }
        else
        {
            // The outlined square side is size minus one stroke width, which keeps the stroked
            // square as large as the filled one.
            float inset = size - 2 * Half(size);
            if (toy.Filled) cv.FillRoundedRectangle(x - size / 2, y - size / 2, size, size, size * 0.12f);
            else cv.DrawRoundedRectangle(x - inset / 2, y - inset / 2, inset, inset, size * 0.12f);
        }
    }
}
