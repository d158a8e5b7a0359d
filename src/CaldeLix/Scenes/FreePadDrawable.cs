using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>The free sink for scenes 4/5: round strokes on a raised board,
/// the board's rect exposed for the scenes — the pad is measurement without
/// an answer key.</summary>
public sealed class FreePadDrawable : IDrawable
{
    /// <summary>Each stroke is the list of points drawn, in canvas units;
    /// <see cref="Points"/> hands them out as doubles.</summary>
    public List<List<PointF>> Strokes { get; } = new();
    public RectF Board { get; private set; }
    public bool IsEmpty => Strokes.All(s => s.Count == 0);
    public IReadOnlyList<IReadOnlyList<(double x, double y)>> Points() =>
        Strokes.Select(s => (IReadOnlyList<(double, double)>)s.Select(p => (x: (double)p.X, y: (double)p.Y)).ToList()).ToList();

    public void Draw(ICanvas cv, RectF r)
    {
        Board = new RectF(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4);
        cv.FillColor = SignInk.T("BoardRaised");
        cv.FillRoundedRectangle(Board, 14);
        cv.StrokeColor = SignInk.T("TraceLine"); cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(Board, 14);
        cv.StrokeColor = SignInk.T("");
        float w = Math.Max(8, Board.Width / 32);
        cv.StrokeSize = w; cv.StrokeLineCap = LineCap.Round; cv.StrokeLineJoin = LineJoin.Round;
        cv.FillColor = SignInk.T(""); // dots at the press points before any move
        foreach (var s in Strokes)
        {
            if (s.Count == 1) { cv.FillCircle(s[0], w / 2); continue; }
            if (s.Count < 2) continue;
            var path = new PathF(s[0]);
            for (int i = 1; i < s.Count; i++) path.LineTo(s[i]);
            cv.DrawPath(path);
        }
    }
}
