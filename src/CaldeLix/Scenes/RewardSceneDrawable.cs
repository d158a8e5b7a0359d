/*
 * Paints a square 4×4 grid centred in the canvas, then the blocked cells as brick blocks, the goal
 * ring, the per-cell marks from an optional lab, and finally the robot. Layers go back to front,
 * so each one covers what came before it. Robot holds a column in X and a row in Y, and Centre
 * turns those into pixels. Fractional values therefore land between cell centres.
 */
using System;
using CylaRex.CaldeLix.Engine;
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>The 4×4 reward maze: walls, trail, goal, robot.</summary>
public sealed class RewardSceneDrawable : IDrawable
{
    public PointF Robot { get; set; } = new(0, 3);
    public RewardLab Lab { get; set; }
    public bool Reached { get; set; }

    public void Draw(ICanvas cv, RectF r)
    {
        Color surface = SignInk.T("BoardRaised"), line = SignInk.T("TraceLine"),
              ink = SignInk.T("Ink"), wall = SignInk.T("TraceLive"), teal = SignInk.T("Teal"),
              copper = SignInk.T("Copper"), inkSurface = SignInk.T("BoardSurface");

        int n = 4;
        // The board is the largest square that fits with 4 px to spare. For example, a 300×200
        // canvas gives a side of 196 and cells of 49 px.
        float side = Math.Min(r.Width, r.Height) - 4f, cell = side / n;
        var board = new RectF(r.Center.X - side / 2f, r.Center.Y - side / 2f, side, side);
        // Takes column first and row second, the reverse of the [row, col] order used by Blocked
        // and Marks.
        PointF Centre(float col, float row) =>
            new(board.X + (col + 0.5f) * cell, board.Y + (row + 0.5f) * cell);

        // Graph paper.
        cv.FillColor = surface;
        cv.FillRoundedRectangle(board, 12);
        cv.StrokeColor = line;
        cv.StrokeSize = 1f;
        for (int i = 1; i < n; i++)
        {
            cv.DrawLine(board.X + i * cell, board.Y, board.X + i * cell, board.Bottom);
            cv.DrawLine(board.X, board.Y + i * cell, board.Right, board.Y + i * cell);
        }
        cv.DrawRoundedRectangle(board, 12);

        for (int row = 0; row < n; row++)
            for (int col = 0; col < n; col++)
            {
                if (!RewardLab.Blocked[row, col]) continue;
                // Each block is inset 5 px from its cell edges, so the grid lines stay visible
                // around it.
                var block = new RectF(board.X + col * cell + 5, board.Y + row * cell + 5, cell - 10, cell - 10);
                cv.FillColor = inkSurface;
                cv.FillRoundedRectangle(block, 4);
                cv.StrokeColor = wall;
                cv.StrokeSize = 1.5f;
                cv.DrawRoundedRectangle(block, 4);
                // Two horizontal lines split the block into three courses. The three short
                // vertical lines after them put the joints in different places course by course,
                // so the block reads as brickwork.
                for (int i = 1; i < 3; i++)
                {
                    cv.DrawLine(block.X, block.Y + i * block.Height / 3,
                        block.Right, block.Y + i * block.Height / 3);
                }
                cv.DrawLine(block.Center.X, block.Y, block.Center.X, block.Y + block.Height / 3);
                cv.DrawLine(block.X + block.Width / 4, block.Y + block.Height / 3,
                    block.X + block.Width / 4, block.Y + 2 * block.Height / 3);
                cv.DrawLine(block.Center.X, block.Y + 2 * block.Height / 3,
                    block.Center.X, block.Bottom);
            }

        PointF goal = Centre(RewardLab.Goal.C, RewardLab.Goal.R);
        float goalR = cell * 0.24f;
        // When Reached is set, a faint teal halo 8 px wider than the ring is painted first, and
        // the ring and its centre dot turn from ink to teal.
        if (Reached) { cv.FillColor = teal.WithAlpha(0.35f); cv.FillCircle(goal, goalR + 8); }
        cv.StrokeColor = Reached ? teal : ink;
        cv.StrokeSize = 3f;
        cv.DrawCircle(goal, goalR);
        cv.FillColor = Reached ? teal : ink;
        cv.FillCircle(goal, goalR * 0.4f);

        // Marks are drawn only when Lab is set, and blocked cells are skipped.
        if (Lab is { } lab)
        {
            float d = cell * 0.07f;
            for (int row = 0; row < n; row++)
                for (int col = 0; col < n; col++)
                {
                    if (RewardLab.Blocked[row, col]) continue;
                    PointF p = Centre(col, row);
                    // Each open cell has two mark slots, each 0.36 of a cell from the centre:
                    // direction 0 sits toward the top edge and direction 1 toward the right edge.
                    // Zero draws nothing, a positive value draws a teal dot and a negative value
                    // draws a copper cross. Only the sign of the value changes the drawing.
                    foreach (int dir in new[] { 0, 1 })
                    {
                        int mark = lab.Marks[row, col, dir];
                        if (mark == 0) continue;
                        PointF at = dir == 0
                            ? new PointF(p.X, p.Y - cell * 0.36f)
                            : new PointF(p.X + cell * 0.36f, p.Y);
                        if (mark > 0) { cv.FillColor = teal; cv.FillCircle(at, d * 1.2f); }
                        else
                        {
                            cv.StrokeColor = copper;
                            cv.StrokeSize = 2.5f;
                            cv.StrokeLineCap = LineCap.Round;
                            cv.DrawLine(at.X - d, at.Y - d, at.X + d, at.Y + d);
                            cv.DrawLine(at.X - d, at.Y + d, at.X + d, at.Y - d);
                        }
                    }
                }
        }

        // The robot is a square half a cell wide with two eye dots. It is drawn last, so it covers
        // any mark or goal beneath it.
        PointF bot = Centre(Robot.X, Robot.Y);
        float s = cell * 0.5f;
        cv.FillColor = inkSurface;
        cv.FillRoundedRectangle(bot.X - s / 2, bot.Y - s / 2, s, s, s * 0.2f);
        cv.StrokeColor = ink;
        cv.StrokeSize = 2f;
        cv.DrawRoundedRectangle(bot.X - s / 2, bot.Y - s / 2, s, s, s * 0.2f);
        cv.FillColor = ink;
        cv.FillCircle(bot.X - s * 0.18f, bot.Y - s * 0.12f, s * 0.08f);
        cv.FillCircle(bot.X + s * 0.18f, bot.Y - s * 0.12f, s * 0.08f);
    }
}
