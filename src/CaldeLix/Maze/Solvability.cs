namespace CylaRex.CaldeLix.Maze;

/// <summary>
/// One step of hand-reducing a learned path.
///
/// Showing the pupil the working, rather than only the answer:
/// "<paramref name="Pattern"/> at position <paramref name="Index"/> became
/// <paramref name="Result"/>. <paramref name="Before"/> went in, <paramref name="After"/> came out."
/// </summary>
public sealed record ShortenStep(int Index, string Pattern, Move Result, string Before, string After);

/// <summary>
/// Outcome of replaying a path: whether the goal was reached with every letter used,
/// the cells visited in order, and how many letters of the path were read.
/// </summary>
public sealed record ReplayResult(bool Reached, IReadOnlyList<(int X, int Y)> Cells, int LettersUsed);

/// <summary>
/// Short-circuiting a learned path, and replaying one.
/// </summary>
public static class PathShortener
{
    /// <summary>
    /// The single move with the same effect as <paramref name="x"/>, a turn back, then
    /// <paramref name="y"/>: the headings add up, plus 180 degrees for the U-turn.
    /// </summary>
    public static Move Combine(Move x, Move y) =>
        Moves.FromDegrees(Moves.Degrees(x) + 180 + Moves.Degrees(y));

    /// <summary>
    /// Every reduction along the way, in order, so the lesson can show its working.
    /// Each entry is one dead-end walk-out being cut out.
    /// </summary>
    public static List<ShortenStep> ReduceSteps(string path)
    {
        var steps = new List<ShortenStep>();
        string cur = path;
        while (true)
        {
            // Each pass cuts the leftmost "move B move" triple. The string gets two letters
            // shorter every time, so the loop always ends.
            int at = FindPattern(cur);
            if (at < 0) break;
            var result = Combine(Moves.FromLetter(cur[at]), Moves.FromLetter(cur[at + 2]));
            // The three letters become one. For example, "LBL" is replaced by Combine(L, L).
            string next = cur[..at] + Moves.Letter(result) + cur[(at + 3)..];
            steps.Add(new ShortenStep(at, cur.Substring(at, 3), result, cur, next));
            cur = next;
        }
        return steps;
    }

    /// <summary>
    /// Cut every dead-end walk-out out of a replayable path.
    ///
    /// Repeats until nothing is left to cut, because a cut can join two moves that match.
    /// </summary>
    public static string Reduce(string path)
    {
        var steps = ReduceSteps(path);
        // With nothing to cut, the path comes back unchanged. Otherwise the last step's result is
        // already fully reduced.
        return steps.Count == 0 ? path : steps[^1].After;
    }

    /// <summary>Start of the first "move | B | move" triple in a path, or -1 if there is none.</summary>
    public static int FindPattern(string s)
    {
        // A B in the first or last position has no move on both sides, so it is never matched.
        for (int i = 1; i + 1 < s.Length; i++)
            if (s[i] == 'B') return i - 1;
        return -1;
    }

    /// <summary>
    /// Replay <paramref name="path"/> on a maze.
    ///
    /// At a decision cell the robot takes the next letter of the path; elsewhere it takes
    /// the first open way that is not back. It stops at the goal, at a wall, when the letters
    /// run out, or when it has walked too long. Reached only counts if every letter was used.
    /// </summary>
    public static ReplayResult Replay(MazeGrid maze, string path)
    {
        var cells = new List<(int X, int Y)>();
        var (x, y) = maze.Start;
        var h = maze.StartHeading;
        int used = 0;
        // The step cap is four times the cell count. For example, a 5 x 5 maze allows 100 cells
        // before the replay is treated as looping.
        int budget = maze.Width * maze.Height * 4;   // a path longer than this is stuck in a loop
        cells.Add((x, y));

        while ((x, y) != maze.Goal)
        {
            if (cells.Count > budget) return new ReplayResult(false, cells, used);
            var s = maze.Sense(x, y, h);
            // A cell walled on every side, back included, has no move at all, so the replay stops
            // here.
            if (s.OpenCount == 0) return new ReplayResult(false, cells, used);

            Move move;
            // Only decision cells read letters from the path. A forced cell takes the first open
            // way that is not back, in Moves.All order.
            if (!maze.IsDecisionCell(x, y))
            {
                // Forced: no letter is read here.
                move = Moves.All.First(m => m != Move.B && !s.WallOn(m));
            }
            else
            {
                if (used >= path.Length) return new ReplayResult(false, cells, used);
                move = Moves.FromLetter(path[used++]);
                // A B at a decision cell counts as failure here. The letter is already counted in
                // used at this point.
                if (s.WallOn(move) || move == Move.B)
                    return new ReplayResult(false, cells, used);
            }

            h = Moves.Apply(h, move);
            x += MazeGrid.DX(h);
            y += MazeGrid.DY(h);
            cells.Add((x, y));
        }
        // Reaching the goal with letters left over still reports false, so only an exact match of
        // the path counts.
        return new ReplayResult(used == path.Length, cells, used);
    }
}
