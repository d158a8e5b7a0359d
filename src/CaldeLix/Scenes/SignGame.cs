/*
 * Draws the sign game's 8×8 pads: an editable pad, a gallery of drawings and a map of weights. It
 * also holds SignInk, the colour lookup shared with the reward scenes. Squares are numbered 0..63
 * row by row, index = row × 8 + column, in every drawable here. SignPadDrawable stores the board
 * rect it drew into, and CellAt maps a point back to a square through that rect, so hit tests
 * follow the last Draw. The gallery lays out tiles in six columns, and HeightFor gives the height
 * that layout needs.
 */
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>An 8×8 pad of squares that can be filled; picked squares are outlined.</summary>
public sealed class SignPadDrawable : IDrawable
{
    /// <summary>
    /// Holds 64 row-major flags, all of which Draw reads.
    /// </summary>
    public bool[] Cells { get; set; } = new bool[64];

    /// <summary>The squares picked so far.</summary>
    public IReadOnlyCollection<int>? Picked { get; set; }

    /// <summary>
    /// Reset on every Draw; CellAt tests points against this last drawn rect.
    /// </summary>
    public RectF Board { get; private set; }

    /// <summary>The square under a point, or -1.</summary>
    public int CellAt(PointF p)
        => Board.Contains(p)
            ? Math.Clamp((int)((p.Y - Board.Y) / (Board.Width / 8)), 0, 7) * 8
            + Math.Clamp((int)((p.X - Board.X) / (Board.Width / 8)), 0, 7)
            : -1;

    public void Draw(ICanvas cv, RectF r)
    {
        float size = Math.Min(r.Width, r.Height) - 4;
        // A centred square with a 2-pixel margin, stored so hit tests match what was drawn.
        Board = new RectF(r.X + (r.Width - size) / 2, r.Y + (r.Height - size) / 2, size, size);
        float cell = size / 8;

        cv.FillColor = SignInk.T("BoardRaised"); cv.FillRoundedRectangle(Board, 10);
        cv.StrokeColor = SignInk.T("TraceLine"); cv.StrokeSize = 1;
        for (int i = 1; i < 8; i++)
        {
            cv.DrawLine(Board.X + i * cell, Board.Y, Board.X + i * cell, Board.Bottom);
            cv.DrawLine(Board.X, Board.Y + i * cell, Board.Right, Board.Y + i * cell);
        }
        cv.DrawRoundedRectangle(Board, 10);

        cv.FillColor = SignInk.T("Copper");
        // c % 8 gives the column and c / 8 the row, and each filled square is inset 3 pixels.
        for (int c = 0; c < 64; c++)
            if (Cells[c]) cv.FillRoundedRectangle(Board.X + c % 8 * cell + 3, Board.Y + c / 8 * cell + 3, cell - 6, cell - 6, 4);

        // Picked squares get an outline.
        if (Picked is { Count: > 0 })
        {
            cv.StrokeColor = SignInk.T("Teal"); cv.StrokeSize = 3;
            // Picked uses the same numbering as Cells; the outline sits 1 pixel outside the fill,
            // so both stay visible.
            foreach (var c in Picked)
                cv.DrawRoundedRectangle(Board.X + c % 8 * cell + 2, Board.Y + c / 8 * cell + 2, cell - 4, cell - 4, 5);
        }
    }
}

/// <summary>A gallery of drawings in six columns, each marked right or wrong.</summary>
public sealed class SignGalleryDrawable : IDrawable
{
    public IReadOnlyList<Drawing> Drawings { get; set; } = Array.Empty<Drawing>();
    public IReadOnlyList<GalleryMark> Marks { get; set; } = Array.Empty<GalleryMark>();
    public const int Columns = 6;

    /// <summary>
    /// Rows needed times the tile height; e.g. width 300 and 13 drawings give 3 rows of 50, so 150.
    /// </summary>
    public static float HeightFor(float width, int count) => (float)Math.Ceiling(count / (double)Columns) * (width / Columns);

    public void Draw(ICanvas cv, RectF r)
    {
        float tile = r.Width / Columns;
        Color panel = SignInk.T("BoardRaised"), pad = SignInk.T("Copper"), ink = SignInk.T("TraceLine"),
              good = SignInk.T("Teal"), bad = SignInk.T("Led");

        for (int i = 0; i < Drawings.Count; i++)
        {
            // Tile i sits in column i % 6 and row i / 6, inset 4 pixels.
            float x = r.X + i % Columns * tile + 4, y = r.Y + i / Columns * tile + 4;
            float size = tile - 8;

            cv.FillColor = panel; cv.FillRoundedRectangle(x, y, size, size, 6);
            float s = size / 8; cv.FillColor = pad;
            var d = Drawings[i];
            // Each drawing's 64 cells shrink into an 8×8 grid inside the tile, with half-pixel
            // gaps between them.
            for (int c = 0; c < 64; c++)
                if (d.Cells[c]) cv.FillRectangle(x + c % 8 * s + 0.5f, y + c / 8 * s + 0.5f, s - 1, s - 1);

            // The mark on it: a teal frame when right, a cross in the corner when wrong.
            var mark = i < Marks.Count ? Marks[i] : default;
            // Drawings beyond the end of Marks use default(GalleryMark); only a Right mark gets
            // the thick teal frame.
            cv.StrokeColor = mark == GalleryMark.Right ? good : ink;
            cv.StrokeSize = mark == GalleryMark.Right ? 2.5f : 1f;
            cv.DrawRoundedRectangle(x, y, size, size, 6);
            if (mark == GalleryMark.Wrong)
            {
                // The corner badge grows with the tile but never drops below 9 pixels.
                float k = Math.Max(9, size * 0.28f);
                cv.FillColor = SignInk.T("BoardDeep"); cv.FillCircle(x + size - k / 2, y + k / 2, k / 2 + 1);
                cv.StrokeColor = bad; cv.StrokeSize = 2;
                cv.DrawLine(x + size - k * 0.8f, y + k * 0.2f, x + size - k * 0.2f, y + k * 0.8f);
                cv.DrawLine(x + size - k * 0.8f, y + k * 0.8f, x + size - k * 0.2f, y + k * 0.2f);
            }
        }
    }
}

/// <summary>The net's weights on an 8×8 pad, teal by strength.</summary>
public sealed class SignWeightsDrawable : IDrawable
{
    public double[]? Weights { get; set; }
    /// <summary>
    /// Each weight is divided by this before clamping to 0..1; with Scale 2, a weight of 1 gives
    /// alpha 0.5.
    /// </summary>
    public double Scale { get; set; } = 1;

    public void Draw(ICanvas cv, RectF r)
    {
        float size = Math.Min(r.Width, r.Height) - 2;
        var board = new RectF(r.X + (r.Width - size) / 2, r.Y + (r.Height - size) / 2, size, size);
        float cell = size / 8;

        cv.FillColor = SignInk.T("BoardRaised"); cv.FillRoundedRectangle(board, 8);

        if (Weights != null)
        {
            var teal = SignInk.T("Teal");
            for (int c = 0; c < 64; c++)
            {
                // Negative weights clamp to 0 and are skipped like near-zero ones, so only
                // positive strength shows.
                double w = Math.Clamp(Weights[c] / Scale, 0, 1);
                if (w <= 0.02) continue;
                cv.FillColor = teal.WithAlpha((float)w);
                cv.FillRectangle(board.X + c % 8 * cell + 1, board.Y + c / 8 * cell + 1, cell - 2, cell - 2);
            }
        }

        cv.StrokeColor = SignInk.T("TraceLine"); cv.StrokeSize = 1;
        cv.DrawRoundedRectangle(board, 8);
    }
}

/// <summary>
/// A missing app, a missing key or a value that is not a Color all give gray.
/// </summary>
internal static class SignInk
{
    public static Color T(string key)
        => Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var o) == true && o is Color c ? c : Colors.Gray;
}
