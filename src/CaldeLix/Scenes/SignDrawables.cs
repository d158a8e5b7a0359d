/*
 * Provides the palette lookup and three 8×8 grid views: an editable pad, a gallery of many grids
 * with right or wrong marks, and a weight heat map. Every view numbers cells row-major, as index =
 * row × 8 + column. SignInk.T returns a Color from the app resources, or gray when there is no
 * app, no such key, or a value that is not a Color. The other scene drawables use it too.
 */
using System;
using System.Collections.Generic;
using CylaRex.CaldeLix.Engine;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>Read a palette colour for a sign.</summary>
internal static class SignInk
{
    public static Color T(string key)
        => Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color c
            ? c : Colors.Gray;
}

/// <summary>
/// The 8×8 drawing pad on graph paper, the same as the maze.
/// </summary>
public sealed class SignPadDrawable : IDrawable
{
    public bool[] Cells { get; set; } = new bool[64];
    public IReadOnlyCollection<int> Picked { get; set; }
    /// <summary>
    /// Draw records Board and CellAt hit-tests against it. Before the first Draw, Board has zero
    /// size. After that, hits follow the size of the last drawing.
    /// </summary>
    public RectF Board { get; private set; }

    /// <summary>The cell under a touch (-1 if the touch is off the paper).</summary>
    public int CellAt(PointF p)
    {
        if (!Board.Contains(p)) return -1;
        float cell = Board.Width / 8;
        // The clamps keep the result within 0–7 even when a touch on the far edge would divide out
        // to 8. For example, x = Board.X + 200 on a 200 px board gives 8 before clamping.
        int col = Math.Clamp((int)((p.X - Board.X) / cell), 0, 7);
        int row = Math.Clamp((int)((p.Y - Board.Y) / cell), 0, 7);
        return row * 8 + col;
    }

    public void Draw(ICanvas cv, RectF r)
    {
        float side = Math.Min(r.Width, r.Height) - 4f;
        // The pad is the largest square with 4 px to spare, centred in r.
        Board = new RectF(r.X + (r.Width - side) / 2f, r.Y + (r.Height - side) / 2f, side, side);
        float cell = side / 8;

        Color surface = SignInk.T("BoardRaised"), ink = SignInk.T("Ink"),
              line = SignInk.T("TraceLine"), teal = SignInk.T("Teal");
        cv.FillColor = surface;
        cv.FillRoundedRectangle(Board, 10);
        cv.StrokeColor = line;
        cv.StrokeSize = 1f;
        for (int i = 1; i < 8; i++)
        {
            cv.DrawLine(Board.X + i * cell, Board.Y, Board.X + i * cell, Board.Bottom);
            cv.DrawLine(Board.X, Board.Y + i * cell, Board.Right, Board.Y + i * cell);
        }
        cv.DrawRoundedRectangle(Board, 10);

        cv.FillColor = ink;
        for (int i = 0; i < 64; i++)
            if (Cells[i])
                cv.FillRoundedRectangle(Board.X + (i % 8) * cell + 3,
                    Board.Y + (i / 8) * cell + 3, cell - 6, cell - 6, 4);

        // Picked cells get a teal outline 1 px outside the ink square, so a cell can show as both
        // filled and picked.
        if (Picked is { Count: > 0 })
        {
            cv.StrokeColor = teal;
            cv.StrokeSize = 3f;
            foreach (int i in Picked)
                cv.DrawRoundedRectangle(Board.X + (i % 8) * cell + 2,
                    Board.Y + (i / 8) * cell + 2, cell - 4, cell - 4, 5);
        }
    }
}

/// <summary>
/// Every sign, a full 8×8 each, in the same graph-paper language as the maze, in rows of
/// six. A teal frame marks a sign read right; a copper cross marks one read wrong.
/// </summary>
public sealed class SignGalleryDrawable : IDrawable
{
    public const int Columns = 6;

    public IReadOnlyList<Drawing> Drawings { get; set; } = Array.Empty<Drawing>();
    public IReadOnlyList<GalleryMark> Marks { get; set; } = Array.Empty<GalleryMark>();

    /// <summary>Height of the grid for a given width, for the parent to size itself to.</summary>
    public static float HeightFor(float width, int count)
        => (float)Math.Ceiling(count / (double)Columns) * (width / Columns);

    public void Draw(ICanvas cv, RectF r)
    {
        // Each sign takes a square tile one column wide, with a 4 px gutter on every side. Tiles
        // fill rows left to right, so with six columns g = 7 lands in row 1, column 1.
        float cell = r.Width / Columns;
        Color surface = SignInk.T("BoardRaised"), ink = SignInk.T("Ink"), line = SignInk.T("TraceLine"),
              teal = SignInk.T("Teal"), copper = SignInk.T("Copper");
        for (int g = 0; g < Drawings.Count; g++)
        {
            float x = r.X + (g % Columns) * cell + 4;
            float y = r.Y + (g / Columns) * cell + 4;
            float s = cell - 8;

            cv.FillColor = surface;
            cv.FillRoundedRectangle(x, y, s, s, 6);

            float cellSize = s / 8;
            cv.FillColor = ink;
            Drawing d = Drawings[g];
            for (int i = 0; i < 64; i++)
                if (d.Cells[i])
                    cv.FillRectangle(x + (i % 8) * cellSize + 0.5f,
                        y + (i / 8) * cellSize + 0.5f, cellSize - 1, cellSize - 1);

            // Marks may be shorter than Drawings. Tiles past its end count as Unseen and get the
            // plain frame.
            var mark = g < Marks.Count ? Marks[g] : GalleryMark.Unseen;
            cv.StrokeColor = mark == GalleryMark.Right ? teal : line;
            cv.StrokeSize = mark == GalleryMark.Right ? 2.5f : 1f;
            cv.DrawRoundedRectangle(x, y, s, s, 6);

            // A miss gets a copper cross in the corner.
            if (mark != GalleryMark.Wrong) continue;
            // The cross badge is 28% of the tile but never under 9 px. It sits on a BoardDeep disc
            // in the top-right corner.
            float dot = Math.Max(9, s * 0.28f);
            cv.FillColor = SignInk.T("BoardDeep");
            cv.FillCircle(x + s - dot / 2, y + dot / 2, dot / 2 + 1);
            cv.StrokeColor = copper;
            cv.StrokeSize = 2f;
            cv.DrawLine(x + s - dot * 0.8f, y + dot * 0.2f, x + s - dot * 0.2f, y + dot * 0.8f);
            cv.DrawLine(x + s - dot * 0.8f, y + dot * 0.8f, x + s - dot * 0.2f, y + dot * 0.2f);
        }
    }
}

/// <summary>An 8×8 weight table: each cell's teal ink as strong as its weight.</summary>
public sealed class SignWeightsDrawable : IDrawable
{
    /// <summary>
    /// When set, Weights needs at least 64 entries. When it is null, only the empty board and its
    /// frame are drawn.
    /// </summary>
    public double[] Weights { get; set; }
    public double Scale { get; set; } = 1;

    public void Draw(ICanvas cv, RectF r)
    {
        float side = Math.Min(r.Width, r.Height) - 2f;
        var board = new RectF(r.X + (r.Width - side) / 2f, r.Y + (r.Height - side) / 2f, side, side);
        float cell = side / 8;

        cv.FillColor = SignInk.T("BoardRaised");
        cv.FillRoundedRectangle(board, 8);
        if (Weights != null)
        {
            Color teal = SignInk.T("Teal");
            for (int i = 0; i < 64; i++)
            {
                // Each weight is divided by Scale and clamped to 0–1. Zero and negative weights
                // draw nothing, and anything at or above Scale is full teal. For example, weight
                // 0.3 with Scale 0.6 gives alpha 0.5.
                double t = Math.Clamp(Weights[i] / Scale, 0, 1);
                // Values at or below 0.02 are skipped instead of being drawn almost transparent.
                if (t <= 0.02) continue;
                cv.FillColor = teal.WithAlpha((float)t);
                cv.FillRectangle(board.X + (i % 8) * cell + 1,
                    board.Y + (i / 8) * cell + 1, cell - 2, cell - 2);
            }
        }
        cv.StrokeColor = SignInk.T("TraceLine");
        cv.StrokeSize = 1f;
        cv.DrawRoundedRectangle(board, 8);
    }
}
