using System;
using System.Collections.Generic;
using System.Linq;
using CylaRex.CaldeLix.Engine;
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>
/// The sorting scene: two open buckets and the robot between them. The current toy rides
/// in an arc from above the robot into the bucket it was sent to; the lit bucket is
/// outlined in teal.
/// </summary>
public sealed class SortSceneDrawable : IDrawable
{
    public Thing Current { get; set; }
    public double T { get; set; }
    public bool? ToRight { get; set; }
    public bool? LitRight { get; set; }

    // What each bucket holds; only the last six are drawn.
    public List<Thing> LeftBasket { get; } = new();
    public List<Thing> RightBasket { get; } = new();

    /// <summary>One toy, centred on (x,y): outlined when not filled, solid when filled, square when not round, small when not big.</summary>
    public static void DrawToy(ICanvas cv, Thing toy, float x, float y, float unit, Color ink)
    {
        float Half(float size) => Math.Max(2f, size * 0.12f) / 2f;
        float s = toy.Big ? unit : unit * 0.55f;
        cv.FillColor = ink;
        cv.StrokeColor = ink;
        cv.StrokeSize = Math.Max(2f, s * 0.12f);
        if (toy.Round)
        {
            if (toy.Filled) cv.FillCircle(x, y, s / 2);
            else cv.DrawCircle(x, y, s / 2 - Half(s));
        }
        else
        {
            float edge = s - 2 * Half(s);
            if (toy.Filled) cv.FillRoundedRectangle(x - s / 2, y - s / 2, s, s, s * 0.12f);
            else cv.DrawRoundedRectangle(x - edge / 2, y - edge / 2, edge, edge, s * 0.12f);
        }
    }

    public void Draw(ICanvas cv, RectF r)
    {
        Color surface = SignInk.T("BoardRaised"), rail = SignInk.T("TraceLine"), ink = SignInk.T("Ink"),
              teal = SignInk.T("Teal"), inkSurface = SignInk.T("BoardSurface");

        float w = r.Width, h = r.Height;
        float side = Math.Min(w * 0.36f, 180), depth = h * 0.42f, top = r.Bottom - depth - 2;
        var left = new RectF(r.X + 4, top, side, depth);
        var right = new RectF(r.Right - 4 - side, top, side, depth);
        float robot = Math.Min(h * 0.24f, 58f);

        foreach (var (bucket, isRight, toys) in new[] { (left, false, LeftBasket), (right, true, RightBasket) })
        {
            bool lit = LitRight == isRight;
            cv.FillColor = surface;
            cv.FillRoundedRectangle(bucket, 12);
            cv.StrokeColor = lit ? teal : rail;
            cv.StrokeSize = lit ? 3 : 2;
            var lip = new PathF(bucket.X, bucket.Y);
            lip.LineTo(bucket.X, bucket.Bottom - 12);
            lip.QuadTo(bucket.X, bucket.Bottom, bucket.X + 12, bucket.Bottom);
            lip.LineTo(bucket.Right - 12, bucket.Bottom);
            lip.QuadTo(bucket.Right, bucket.Bottom, bucket.Right, bucket.Bottom - 12);
            lip.LineTo(bucket.Right, bucket.Y);
            cv.DrawPath(lip);

            // What is already in it.
            float unit = Math.Min(bucket.Width / 3.3f, bucket.Height / 2.1f);
            var shown = toys.TakeLast(6).ToList();
            for (int i = 0; i < shown.Count; i++)
            {
                float x = bucket.X + unit * 0.6f + (i % 3) * (bucket.Width - unit * 1.2f) / 2;
                float y = bucket.Bottom - unit * 0.6f - (i / 3) * unit;
                DrawToy(cv, shown[i], x, y, unit * 0.85f, lit && i == shown.Count - 1 ? teal : ink);
            }
        }

        float cx = r.X + w / 2, bottom = r.Bottom - robot * 0.75f;
        float lamp = robot * 1.0f;
        cv.FillColor = inkSurface;
        cv.FillRoundedRectangle(cx - lamp / 2, bottom - lamp / 2, lamp, lamp, lamp * 0.2f);
        cv.StrokeColor = ink;
        cv.StrokeSize = 2f;
        cv.DrawRoundedRectangle(cx - lamp / 2, bottom - lamp / 2, lamp, lamp, lamp * 0.2f);
        cv.FillColor = ink;
        cv.FillCircle(cx - lamp * 0.18f, bottom - lamp * 0.12f, lamp * 0.08f);
        cv.FillCircle(cx + lamp * 0.18f, bottom - lamp * 0.12f, lamp * 0.08f);

        // The thing on its way: with a destination it rides that way, without one it
        // hops in place.
        if (Current is { } toy)
        {
            float fx = cx, fy = r.Y + robot * 0.75f;
            float tx = fx, ty = fy;
            if (ToRight is { } dir)
            {
                var side0 = dir ? right : left;
                tx = side0.Center.X;
                ty = side0.Y + side0.Height * 0.35f;
            }
            double s = Math.Clamp(T, 0, 1), e = s * s * (3 - 2 * s);
            float x = fx + (tx - fx) * (float)e;
            float y = fy + (ty - fy) * (float)e - (float)Math.Sin(s * Math.PI) * robot * 0.4f;
            DrawToy(cv, toy, x, y, robot * (1 - 0.35f * (float)e), ink);
        }
    }
}
