/*
 * Draws a 4×4 grid world and a strip of recent tries. RewardSceneDrawable fits a square board into
 * the view. On it, it paints walls from RewardLab.Blocked, the goal ring from RewardLab.Goal, and
 * the up and right marks held by the Lab instance, with the robot drawn last. Robot holds a column
 * and a row in cell units. RewardTriesDrawable shows up to the last eight entries of Bumps, oldest
 * at the right. Both classes take their colours from SignInk.T.
 */
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>A small maze with its walls, the goal, the robot and the marks
/// the robot has left on its moves.</summary>
public sealed class RewardSceneDrawable : IDrawable
{
    /// <summary>
    /// X is the column and Y the row, in cells; the default (0, 3) puts the robot in the
    /// bottom-left cell.
    /// </summary>
    public PointF Robot { get; set; } = new(0, 3);
    public RewardLab? Lab { get; set; }
    /// <summary>
    /// When true, the goal turns teal and gains a halo; when false, it is drawn dim.
    /// </summary>
    public bool Reached { get; set; }

    public void Draw(ICanvas cv, RectF r)
    {
        Color panel = SignInk.T("BoardRaised"), ink = SignInk.T("TraceLine"), dim = SignInk.T("CopperFoam"),
              hot = SignInk.T("Led"), good = SignInk.T("Teal"), copper = SignInk.T("Copper"), pad = SignInk.T("BoardSurface");

        // The Blocked and Marks loops read indices 0..3 in both directions.
        const int n = 4;
        // This is the largest square that fits with a 2-pixel margin on each side, centred on the
        // view.
        float size = Math.Min(r.Width, r.Height) - 4;
        var board = new RectF(r.Center.X - size / 2, r.Center.Y - size / 2, size, size);
        float cell = size / n;
        // Centre accepts fractional cells, so a Robot value between cells lands between their
        // centres.
        PointF Centre(float col, float row) => new(board.X + (col + 0.5f) * cell, board.Y + (row + 0.5f) * cell);

        cv.FillColor = panel; cv.FillRoundedRectangle(board, 12);
        cv.StrokeColor = ink; cv.StrokeSize = 1;
        for (int i = 1; i < n; i++)
        {
            cv.DrawLine(board.X + i * cell, board.Y, board.X + i * cell, board.Bottom);
            cv.DrawLine(board.X, board.Y + i * cell, board.Right, board.Y + i * cell);
        }
        cv.DrawRoundedRectangle(board, 12);

        // Walls: a block with brick hatching.
        for (int rr = 0; rr < n; rr++)
            for (int cc = 0; cc < n; cc++)
            {
                if (!RewardLab.Blocked[rr, cc]) continue;
                // The block is inset 5 pixels on each side, so walls in neighbouring cells stay
                // apart.
                var b = new RectF(board.X + cc * cell + 5, board.Y + rr * cell + 5, cell - 10, cell - 10);
                cv.FillColor = pad; cv.FillRoundedRectangle(b, 4);
                cv.StrokeColor = hot; cv.StrokeSize = 1.5f; cv.DrawRoundedRectangle(b, 4);
                // Two rules split the block into thirds; the short verticals at the centre, then
                // the quarter, then the centre again offset each row like brickwork.
                for (int k = 1; k < 3; k++) cv.DrawLine(b.X, b.Y + k * b.Height / 3, b.Right, b.Y + k * b.Height / 3);
                cv.DrawLine(b.Center.X, b.Y, b.Center.X, b.Y + b.Height / 3);
                cv.DrawLine(b.X + b.Width / 4, b.Y + b.Height / 3, b.X + b.Width / 4, b.Y + 2 * b.Height / 3);
                cv.DrawLine(b.Center.X, b.Y + 2 * b.Height / 3, b.Center.X, b.Bottom);
            }

        // Goal holds the row in Item1 and the column in Item2, so Item2 is passed first as the
        // column.
        var goal = Centre(RewardLab.Goal.Item2, RewardLab.Goal.Item1);
        float gr = cell * 0.24f;
        if (Reached) { cv.FillColor = good.WithAlpha(0.35f); cv.FillCircle(goal, gr + 8); }
        cv.StrokeColor = Reached ? good : dim; cv.StrokeSize = 3; cv.DrawCircle(goal, gr);
        cv.FillColor = Reached ? good : dim; cv.FillCircle(goal, gr * 0.4f);

        // The marks it has left on its moves: a dot for a good one, a cross for a bad one.
        var marks = Lab;
        // Lab is read once into marks, so the null check and the loops use the same instance.
        if (marks != null)
        {
            float mr = cell * 0.07f;
            for (int rr = 0; rr < n; rr++)
                for (int cc = 0; cc < n; cc++)
                {
                    // Blocked cells get no marks, whatever Marks holds for them.
                    if (RewardLab.Blocked[rr, cc]) continue;
                    var cell0 = Centre(cc, rr);
                    foreach (int d in new[] { 0, 1 })               // up, right
                    {
                        // Only the sign is used: positive draws a dot, negative a cross, zero
                        // nothing; only directions 0 and 1 are read here.
                        int mark = marks.Marks[rr, cc, d];
                        if (mark == 0) continue;
                        // The mark is offset 0.36 of a cell toward the top edge for up or the
                        // right edge for right, so it sits near the border it refers to.
                        var at = d == 0
                            ? new PointF(cell0.X, cell0.Y - cell * 0.36f)
                            : new PointF(cell0.X + cell * 0.36f, cell0.Y);
                        if (mark > 0) { cv.FillColor = good; cv.FillCircle(at, mr * 1.2f); }
                        else
                        {
                            cv.StrokeColor = copper; cv.StrokeSize = 2.5f; cv.StrokeLineCap = LineCap.Round;
                            cv.DrawLine(at.X - mr, at.Y - mr, at.X + mr, at.Y + mr);
                            cv.DrawLine(at.X - mr, at.Y + mr, at.X + mr, at.Y - mr);
                        }
                    }
                }
        }

        // The robot is drawn last, so it covers any mark or goal beneath it.
        var p = Centre(Robot.X, Robot.Y);
        float s = cell * 0.5f;
        cv.FillColor = pad;
        cv.FillRoundedRectangle(p.X - s / 2, p.Y - s / 2, s, s, s * 0.2f);
        cv.StrokeColor = dim; cv.StrokeSize = 2; cv.DrawRoundedRectangle(p.X - s / 2, p.Y - s / 2, s, s, s * 0.2f);
        cv.FillColor = dim;
        // Two small dots sit in the upper half of the body, mirrored about its centre.
        cv.FillCircle(p.X - s * 0.18f, p.Y - s * 0.12f, s * 0.08f);
        cv.FillCircle(p.X + s * 0.18f, p.Y - s * 0.12f, s * 0.08f);
    }
}

/// <summary>The last tries, each as a column of crosses, one per bump;
/// a try without bumps gets a dot.</summary>
public sealed class RewardTriesDrawable : IDrawable
{
    /// <summary>
    /// One bump count per try, in order; only the last Shown entries are drawn.
    /// </summary>
    public List<int> Bumps { get; } = new();
    public const int Shown = 8;

    public void Draw(ICanvas cv, RectF r)
    {
        Color copper = SignInk.T("Copper"), teal = SignInk.T("Teal"), ink = SignInk.T("TraceLine");

        float w = r.Width / Shown;
        // Each cross is half a slot wide, capped at 12 pixels.
        float bar = Math.Min(w * 0.5f, 12f);
        cv.StrokeColor = ink; cv.StrokeSize = 1;
        cv.DrawLine(r.X, r.Bottom - 2, r.Right, r.Bottom - 2);

        var ticks = Bumps.TakeLast(Shown).ToList();
        for (int i = 0; i < ticks.Count; i++)
        {
            // Slots fill from the right, so the oldest shown try is at the right edge and later
            // ones step left; e.g. Width 160 gives w = 20, and i = 0 is centred at Right − 10.
            float x = r.Right - (i + 0.5f) * w;
            // A try with zero bumps gets a teal dot instead of crosses.
            if (ticks[i] == 0) { cv.FillColor = teal; cv.FillCircle(x, r.Bottom - bar, bar * 0.6f); continue; }

            // Crosses stack 1.4 × bar apart, and their count is capped by what fits in Height − 4;
            // e.g. Height 60 and bar 10 give 56 / 14 = 4 crosses at most, and further bumps are
            // not drawn.
            for (int k = Math.Min(ticks[i], (int)((r.Height - 4) / (bar * 1.4f))), j = 0; j < k; j++)
            {
                float y = r.Bottom - bar - j * bar * 1.4f;
                cv.StrokeColor = copper; cv.StrokeSize = 2.5f; cv.StrokeLineCap = LineCap.Round;
                cv.DrawLine(x - bar / 2, y - bar / 2, x + bar / 2, y + bar / 2);
                cv.DrawLine(x - bar / 2, y + bar / 2, x + bar / 2, y - bar / 2);
            }
        }
    }
}
