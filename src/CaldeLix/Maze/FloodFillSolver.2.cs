namespace CylaRex.CaldeLix.Maze;

/// <summary>
/// <para><b>One step of a run</b>: what the robot sensed at the cell it was standing on,
/// how many walls it newly learned, how many distances changed, and which move it chose.</para>
/// </summary>
public sealed record FloodStep(
    int X, int Y, Dir Heading,            // cell it was at, and which way it faced
    Sensors Sensors,                      // what it measured there
    int NewWalls,                         // walls it had not known before
    int ChangedCells,  // distance values that changed
    Move Chosen,                         // the move it made
    int ToX, int ToY, Dir ToHeading,      // where that took it
    FloodEvent Event);

/// <summary>Flood-fill maze solver that explores from its own sensing: first to the goal, then back to the start.</summary>
public sealed class FloodFillSolver
{
    /// <summary>
    /// The real maze; the solver reads it only through Sense at the robot's own cell, IsBorder,
    /// InBounds, Start and Goal.
    /// </summary>
    readonly MazeGrid _truth;

    // What has been sensed. Two tables, because they mean different things:
    //   _known - this face's wall state HAS been measured (open or closed)
    //   _wall  - ...and that measurement was "closed"
    // A face can be known-open, so "known" cannot be folded into one of them.
    readonly byte[,] _known, _wall;

    public int Width => _truth.Width;
    public int Height => _truth.Height;

    /// <summary>Where the robot is.</summary>
    public int X { get; private set; }
    public int Y { get; private set; }
    public Dir Heading { get; private set; }
    public FloodPhase Phase { get; private set; } = FloodPhase.ToGoal;

    public int StepsToGoal { get; private set; }   // steps taken on the way to the goal
    public int StepsBack { get; private set; }     // steps taken on the way back

    /// <summary>Distance-to-wave, on the <i>map</i> - not on the truth. See the ctor comment.</summary>
    public int[,] Distances { get; private set; }  // every unknown wall assumed open
                                                   // -> the ceiling: what the maze allows

    /// <summary>The cells it has actually stood on, in order - the heat-map trace.</summary>
    public IReadOnlyList<(int, int)> Trail => _trail;
    readonly List<(int, int)> _trail = [];

    /// <param name="truth">the real maze - sensed only at the robot's cell, apart from its
    /// borders, start and goal.</param>
    public FloodFillSolver(MazeGrid truth)
    {
        _truth = truth;
        _known = new byte[truth.Width, truth.Height];
        _wall = new byte[truth.Width, truth.Height];

        // Border faces are marked as known walls up front, so a flood never counts on leaving the
        // grid and KnownInnerWalls starts at zero.
        for (int x = 0; x < Width; x++)
            for (int y = 0; y < Height; y++)
                for (int d = 0; d < 4; d++)
                    if (truth.IsBorder(x, y, (Dir)d)) Mark(x, y, (Dir)d, true);

        (X, Y) = truth.Start;
        Heading = truth.StartHeading;
        _trail.Add((X, Y));
        // The wave starts on the map: only the border known, every other wall optimistically
        // open. Whatever the robot senses in Step is recorded, and the wave is flooded again.
        Distances = Flood(Targets, optimistic: true);
    }

    /// <summary>The wave's sources for the current phase.</summary>
    public (int, int)[] Targets => Phase == FloodPhase.ToStart
        ? [_truth.Start]
        : [_truth.Goal];

    /// <summary>
    /// Each byte holds one bit per face, indexed by the Dir value; bits 0 to 3 are used.
    /// </summary>
    public bool IsKnown(int x, int y, Dir d) => (_known[x, y] & (1 << (int)d)) != 0;
    public bool IsKnownWall(int x, int y, Dir d) => (_wall[x, y] & (1 << (int)d)) != 0;

    /// <summary>How much of the maze it has actually measured - inner walls only.</summary>
    public int KnownInnerWalls
    {
        get
        {
            int n = 0;
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                {
                    // Only E and S faces are counted, so each inner wall shared by two cells is
                    // counted once.
                    if (x < Width - 1 && IsKnown(x, y, Dir.E)) n++;
                    if (y < Height - 1 && IsKnown(x, y, Dir.S)) n++;
                }
            return n;
        }
    }

    /// <summary>One step: sense, remember, flood, move. Never peeks at anywhere it has not been.</summary>
    public FloodStep Step()
    {
        // Sensing happens before the finished check, so even a finished step reports what the
        // robot sees.
        var sensed = _truth.Sense(X, Y, Heading);

        if (Phase is FloodPhase.Done or FloodPhase.NoPath)
            return new FloodStep(X, Y, Heading, sensed, 0, 0, Move.F, X, Y, Heading,
                Phase == FloodPhase.NoPath ? FloodEvent.NoPath : FloodEvent.AlreadyDone);

        int learned = 0;
        // Only L, F and R can be measured; the face behind stays as it was, known from having
        // entered through it or still unknown.
        foreach (var m in new[] { Move.L, Move.F, Move.R })
        {
            var d = Moves.Apply(Heading, m);
            if (!IsKnown(X, Y, d)) learned++;
            Mark(X, Y, d, sensed.WallOn(m));
        }

        // Flood again from what is known now.
        var before = Distances;
        Distances = Flood(Targets, optimistic: true);

        // Count the cells whose distance changed.
        int changed = 0;
        for (int x = 0; x < Width; x++)
            for (int y = 0; y < Height; y++)
                if (before[x, y] != Distances[x, y]) changed++;

        // A negative distance means no path remains even with every unknown wall assumed open, so
        // the target cannot be reached.
        if (Distances[X, Y] < 0)
        {
            Phase = FloodPhase.NoPath;
            return new FloodStep(X, Y, Heading, sensed, learned, changed, Move.F, X, Y, Heading, FloodEvent.NoPath);
        }

        if (Distances[X, Y] == 0)
        {
            // The wave is flooded again for the new phase's target, so the next Step climbs toward
            // the start, not the goal.
            var was = Phase;
            Phase = Phase == FloodPhase.ToGoal ? FloodPhase.ToStart : FloodPhase.Done;
            Distances = Flood(Targets, optimistic: true);
            return new FloodStep(X, Y, Heading, sensed, learned, changed, Move.F, X, Y, Heading,
                was == FloodPhase.ToGoal ? FloodEvent.ReachedGoal : FloodEvent.ReachedStart);
        }

        int here = Distances[X, Y];
        var move = Move.F;
        bool found = false;
        // F is tried first, so when several neighbours tie the robot goes straight ahead instead
        // of turning.
        foreach (var m in new[] { Move.F, Move.L, Move.R, Move.B })
        {
            var d = Moves.Apply(Heading, m);
            // Only through faces that are neither known walls nor the border.
            if (IsKnownWall(X, Y, d) || _truth.IsBorder(X, Y, d)) continue;
            int nx = X + MazeGrid.DX(d), ny = Y + MazeGrid.DY(d);
            if (Distances[nx, ny] == here - 1) { move = m; found = true; break; }
        }

        // In an optimistic BFS a reachable cell with distance above zero always has a neighbour
        // one closer, so this branch is a guard, not a normal outcome.
        if (!found)
        {
            // No open neighbour is one step closer: stop instead of stalling in place.
            Phase = FloodPhase.NoPath;
            return new FloodStep(X, Y, Heading, sensed, learned, changed, Move.F, X, Y, Heading, FloodEvent.NoPath);
        }

        {
            int nx0 = X, ny0 = Y;
            var h0 = Heading;

            Heading = Moves.Apply(Heading, move);
            // Mark sets both sides of the face, so the neighbour's matching face is recorded as
            // open too.
            Mark(X, Y, Heading, false);    // leaving a cell is proof it was open
            X += MazeGrid.DX(Heading);
            Y += MazeGrid.DY(Heading);
            _trail.Add((X, Y));

            if (Phase == FloodPhase.ToGoal) StepsToGoal++; else StepsBack++;
            return new FloodStep(nx0, ny0, h0, sensed, learned, changed, move, X, Y, Heading, FloodEvent.Moved);
        }
    }

    /// <summary>Run until the current leg ends.</summary>
    public FloodStep RunPhase()
    {
        var was = Phase;
        // Step budget, for example 5x5 gives 25*8+8 = 208; it stops a leg that never ends instead
        // of looping forever.
        int cap = Width * Height * 8 + 8;

        FloodStep last;
        // The loop stops on a phase change, any event other than Moved, or when the budget runs
        // out; the last step is returned.
        do { last = Step(); } while (Phase == was && last.Event == FloodEvent.Moved && --cap > 0);
        return last;
    }

    /// <summary>Start-to-goal length through faces known to be open, or negative if none.</summary>
    public int KnownPathLength => Flood([_truth.Goal], optimistic: false)[_truth.Start.Item1, _truth.Start.Item2];
    /// <summary>Start-to-goal length assuming every unknown wall is open.</summary>
    public int BestPossibleLength => Flood([_truth.Goal], optimistic: true)[_truth.Start.Item1, _truth.Start.Item2];
    /// <summary>True when a known path exists and it is as short as the best possible.</summary>
    public bool IsProvenShortest => KnownPathLength >= 0 && KnownPathLength == BestPossibleLength;

    /// <summary>A shortest route through fully KNOWN cells only, or null if none is proven.</summary>
    public List<(int, int)>? SpeedRunPath()
    {
        // A pessimistic flood treats unknown faces as walls, so the route below crosses only faces
        // that were measured open.
        var d = Flood([_truth.Goal], optimistic: false);
        var (x, y) = _truth.Start;
        if (d[x, y] < 0) return null;

        var path = new List<(int, int)> { (x, y) };
        while (d[x, y] > 0)
        {
            // Each cell with distance above zero has a known-open neighbour one closer, so the
            // walk always steps and ends at the goal.
            for (int i = 0; i < 4; i++)
            {
                var dir = (Dir)i;
                if (!IsKnown(x, y, dir) || IsKnownWall(x, y, dir)) continue;
                int nx = x + MazeGrid.DX(dir), ny = y + MazeGrid.DY(dir);
                if (!_truth.InBounds(nx, ny) || d[nx, ny] != d[x, y] - 1) continue;
                (x, y) = (nx, ny); path.Add((x, y));
                break;
            }
        }
        return path;
    }


    // ---- internals -------------------------------------------------------

    void Mark(int x, int y, Dir d, bool wall)
    {
        Set(x, y, (int)d, wall);
        int nx = x + MazeGrid.DX(d), ny = y + MazeGrid.DY(d);
        // A face belongs to two cells, so the opposite bit of the neighbour is set too; (d + 2) %
        // 4 gives the reverse direction.
        if (_truth.InBounds(nx, ny)) Set(nx, ny, ((int)d + 2) % 4, wall);
    }

    void Set(int x, int y, int bit, bool wall)
    {
        _known[x, y] |= (byte)(1 << bit);
        // A later reading of open clears an earlier wall bit, so the latest reading always wins.
        if (wall) _wall[x, y] |= (byte)(1 << bit);
        else _wall[x, y] &= (byte)~(1 << bit);
    }

    /// <summary>Distances to the targets through faces it believes open; unknown faces count as open only when optimistic.</summary>
    int[,] Flood((int, int)[] targets, bool optimistic)
        => MazeGrid.Bfs(Width, Height, targets, (x, y, d) =>
            !_truth.IsBorder(x, y, d) && (IsKnown(x, y, d) ? !IsKnownWall(x, y, d) : optimistic));
}
