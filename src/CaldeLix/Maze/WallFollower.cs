namespace CylaRex.CaldeLix.Maze;

/// <summary>
/// One step of a <see cref="WallFollower"/>: where it stood, what its sensors
/// read, the move it chose, where it ended up and the outcome of the step.
/// </summary>
public sealed record FollowStep(int X, int Y, Dir Heading, Sensors Sensors,
                                Move Chosen, bool Recorded,
                                int ToX, int ToY, Dir ToHeading,
                                FollowOutcome Outcome)
{
    /// <summary>A junction, as opposed to a mere corner or a dead end.</summary>
    public bool IsJunction => Sensors.OpenCount >= 2;
    /// <summary>
    /// Every wall is closed here, so the only move the follower can make is to turn back.
    /// </summary>
    public bool IsDeadEnd => Sensors.OpenCount == 0;
}

/// <summary>
/// Follows walls through a <see cref="MazeGrid"/> by a fixed priority of moves.
/// The follower only sees the sensors of the square it is standing on, so the
/// route it records is not the shortest one, only the route it walked.
/// </summary>
public sealed class WallFollower
{
    private readonly MazeGrid _maze;
    private readonly Func<Sensors, Move> _policy;

    public WallFollower(MazeGrid maze, Func<Sensors, Move> policy)
    {
        _maze   = maze;
        _policy = policy;
        (X, Y)  = maze.Start;
        Heading = maze.StartHeading;
        _trail.Add((X, Y));
    }

    /// <summary>A follower walking by a priority string such as "LFR".</summary>
    public WallFollower(MazeGrid maze, string order) : this(maze, OrderPolicy(order)) { }

    /// <summary>
    /// Turns "RFL" into a policy.  The distinct letters must be exactly
    /// L, F and R; whatever <c>B</c>s follow are a dead end.
    /// </summary>
    public static Func<Sensors, Move> OrderPolicy(string order)
    {
        Move[] moves = ParseOrder(order);
        return s =>
        {
            // The letters are tried in priority order and back is skipped, so a turn-around is
            // taken only when all three other ways are walled.
            foreach (Move m in moves)
                if (m != Move.B && !s.WallOn(m)) return m;
            return Move.B;
        };
    }

    /// <summary>The six priorities as a chain - RFL, RLF, FRL, FLR, LRF, LFR - then a dead end.</summary>
    public static Move[] ParseOrder(string order)
    {
        // Letters that map to B are dropped and repeats collapse, so "LLFR" counts as LFR and a
        // string naming only two of L, F and R is rejected.
        var moves = order.Select(Moves.FromLetter).Where(m => m != Move.B).Distinct().ToList();
        if (moves.Count != 3)
            throw new ArgumentException($"'{order}' must name L, F and R once each.", nameof(order));
        moves.Add(Move.B);
        return moves.ToArray();
    }

    /// <summary>Only the orders LFR and RFL count as guaranteed.</summary>
    public static bool IsGuaranteed(string order) =>
        Moves.Text(ParseOrder(order).Take(3)) is "LFR" or "RFL";

    /// <summary>Current square.</summary>
    public int X { get; private set; }
    public int Y { get; private set; }
    public Dir Heading { get; private set; }

    /// <summary>The cells walked, in order.</summary>
    public IReadOnlyList<(int x, int y)> Trail => _trail;
    /// <summary>The moves made at recorded cells.</summary>
    public IReadOnlyList<Move> Path => _path;
    /// <summary>The trail index of each recorded move.</summary>
    public IReadOnlyList<int> PathCellIndex => _pathCellIndex;

    /// <summary>Each state seen, with the trail index where it was first seen.</summary>
    private readonly Dictionary<(int x, int y, Dir d), int> _firstSeen = [];
    private readonly List<(int x, int y)> _trail = [];
    public IReadOnlyList<(int x, int y)> LoopCells { get; private set; } = Array.Empty<(int, int)>();

    private readonly List<Move> _path = [];
    private readonly List<int>  _pathCellIndex = [];

    /// <summary>Number of moves made.</summary>
    public int Steps { get; private set; }

    /// <summary>Why the follower has stopped, or <c>null</c> while it is still going.</summary>
    public FollowOutcome? Finished { get; private set; }

    /// <summary>Does one square.</summary>
    public FollowStep Step()
    {
        var s = _maze.Sense(X, Y, Heading);
        // Once the follower has stopped, further calls leave it where it is and repeat the same
        // outcome.
        if (Finished is { } done)
            return new FollowStep(X, Y, Heading, s, Move.F, false, X, Y, Heading, done);
        // The goal is checked before the loop test, so arriving at the goal never counts as a
        // loop.
        if ((X, Y) == _maze.Goal) return Finish(s, FollowOutcome.ReachedGoal);
        var here = (X, Y, Heading);
        // A square is a state only together with its heading; passing the same square facing
        // another way is not a loop.
        if (_firstSeen.TryGetValue(here, out int first))
        {
            // The cells from the first visit to this state up to now form the loop.
            LoopCells = _trail.Skip(first).Distinct().ToList();
            return Finish(s, FollowOutcome.Loop);
        }
        // The trail's last entry is the current square, so Count - 1 is its index.
        _firstSeen[here] = _trail.Count - 1;

        Move chosen = _policy(s);
        // A bump is reported without moving, and the chosen move is kept in the step.
        if (s.WallOn(chosen)) return Finish(s, FollowOutcome.Bumped, chosen);

        // Dead ends are recorded as well as decision cells, so the turn-around shows in the path.
        bool recorded = s.OpenCount == 0 || _maze.IsDecisionCell(X, Y);
        if (recorded) { _path.Add(chosen); _pathCellIndex.Add(_trail.Count - 1); }
        var (x0, y0, d0) = (X, Y, Heading);
        // The heading turns first and the square changes after, so the move runs in the new
        // direction.
        Heading = Moves.Apply(Heading, chosen);
        X += MazeGrid.DX(Heading);
        Y += MazeGrid.DY(Heading);
        Steps++;
        _trail.Add((X, Y));
        return new FollowStep(x0, y0, d0, s, chosen, recorded, X, Y, Heading, FollowOutcome.Moved);
    }

    /// <summary>An upper bound on the number of steps: four per cell, plus one.</summary>
    public int MaxSteps => _maze.Width * _maze.Height * 4 + 1;

    /// <summary>
    /// Runs until the goal, a bump, or a loop; the last step carries the
    /// reason.  There is no step budget; a loop is caught as soon as the
    /// follower returns to a state already seen.
    /// </summary>
    public FollowOutcome RunToEnd()
    {
        FollowOutcome r;
        // This ends only because the number of states is finite and each one can be seen just once
        // before a loop is caught.
        do { r = Step().Outcome; } while (r == FollowOutcome.Moved);
        return r;
    }

    private FollowStep Finish(Sensors sensors, FollowOutcome outcome, Move chosen = Move.F)
    {
        Finished = outcome;
        return new FollowStep(X, Y, Heading, sensors, chosen, false, X, Y, Heading, outcome);
    }
}
