namespace CylaRex.CaldeLix.Maze;

/// <summary>One sense-and-move step of a flood-fill run: where the mouse
/// was, what it sensed, what it learned, what it chose and where that took it.</summary>
public sealed record FloodStep(
    int X, int Y, Dir Heading,               // where the mouse was when it looked
    Sensors Sensors,
    int NewWalls,                            // sides the read turned from unknown to known
    int ChangedCells,                        // distances changed by the reflood afterwards
    Move Chosen,                             // what it decided to do
    int ToX, int ToY, Dir ToHeading,         // where that puts it
    FloodEvent Event);

public enum FloodEvent
{
    Moved,          // took a step
    ReachedGoal,    // standing on the goal: the way out is done
    ReachedStart,   // back at the start: the way home is done
    NoPath,         // no open route left over what is known
    AlreadyDone,    // asked to step after the runs were over
}

/// <summary>
/// The flood-fill micromouse. Two runs:
///
/// <list type="number">
/// <item>Out: to the goal, recording every side it senses.</item>
/// <item>Home: back to the start over what it now knows.</item>
/// </list>
///
/// <para>
/// After every read the distances are flooded again from the current target,
/// with unseen sides counted as open, and the mouse steps to a neighbour one
/// closer. Comparing the route over known open sides with the optimistic
/// one tells whether the route found is proven to be the shortest.
/// </para>
/// </summary>
public sealed class FloodFillSolver
{
    private readonly MazeGrid _truth;
    private readonly byte[,] _known;     // bit d set = side d has been seen
    private readonly byte[,] _wall;      // bit d set = that side is a known wall

    public int Width => _truth.Width;
    public int Height => _truth.Height;

    public int X { get; private set; }
    public int Y { get; private set; }
    public Dir Heading { get; private set; }

    public FloodPhase Phase { get; private set; } = FloodPhase.ToGoal;
    public int StepsToGoal { get; private set; }
    public int StepsBack { get; private set; }

    /// <summary>Distances to the current phase's target over what is known,
    /// unseen sides counted as open.</summary>
    public int[,] Distances { get; private set; }

    /// <summary>Every square walked, in order: start first, then one per step.</summary>
    private readonly List<(int X, int Y)> _trail = new();
    public IReadOnlyList<(int X, int Y)> Trail => _trail;

    public FloodFillSolver(MazeGrid truth)
    {
        _truth = truth;
        _known = new byte[truth.Width, truth.Height];
        _wall = new byte[truth.Width, truth.Height];

        // The border is known to be walled from the first moment.
        for (int x = 0; x < Width; x++)
        {
            for (int y = 0; y < Height; y++)
            {
                for (int d = 0; d < 4; d++)
                {
                    var dir = (Dir)d;
                    if (truth.IsBorder(x, y, dir))
                    {
                        Mark(x, y, dir, wall: true);
                    }
                }
            }
        }

        (X, Y) = truth.Start;
        Heading = truth.StartHeading;
        _trail.Add((X, Y));
        Distances = Flood(Targets, optimistic: true);
    }

    /// <summary>Where the current phase is headed: the start on the way
    /// home, the goal otherwise.</summary>
    public (int X, int Y)[] Targets => Phase == FloodPhase.ToStart
        ? new[] { _truth.Start }
        : new[] { _truth.Goal };

    /// <summary>Whether side <paramref name="d"/> of <c>(x, y)</c> has been
    /// seen, wall or not.</summary>
    public bool IsKnown(int x, int y, Dir d) => (_known[x, y] & (1 << (int)d)) != 0;
    public bool IsKnownWall(int x, int y, Dir d) => (_wall[x, y] & (1 << (int)d)) != 0;

    /// <summary>How many inner sides, between two cells, have been seen.</summary>
    public int KnownInnerWalls
    {
        get
        {
            int n = 0;
            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    if (x < Width - 1 && IsKnown(x, y, Dir.E))
                    {
                        n++;
                    }
                    if (y < Height - 1 && IsKnown(x, y, Dir.S))
                    {
                        n++;
                    }
                }
            }
            return n;
        }
    }

    /// <summary>One sense-and-move: read the sides left, ahead and right,
    /// flood again, then step to a neighbour one closer to the target.</summary>
    public FloodStep Step()
    {
        var sensors = _truth.Sense(X, Y, Heading);
        if (Phase is FloodPhase.Home or FloodPhase.NoPath)
        {
            return new FloodStep(X, Y, Heading, sensors, 0, 0, Move.F, X, Y, Heading,
                Phase == FloodPhase.NoPath ? FloodEvent.NoPath : FloodEvent.AlreadyDone);
        }

        int newWalls = 0;

        // Look: left, ahead and right.
        foreach (var m in new[] { Move.L, Move.F, Move.R })
        {
            var d = Moves.Apply(Heading, m);
            if (!IsKnown(X, Y, d))
            {
                newWalls++;
            }
            Mark(X, Y, d, sensors.WallOn(m));
        }

        // Flood again with what is now known.
        var before = Distances;
        Distances = Flood(Targets, optimistic: true);

        int changed = 0;
        for (int x = 0; x < Width; x++)
        {
            for (int y = 0; y < Height; y++)
            {
                if (before[x, y] != Distances[x, y])
                {
                    changed++;
                }
            }
        }

        if (Distances[X, Y] < 0)
        {
            Phase = FloodPhase.NoPath;
            return new FloodStep(X, Y, Heading, sensors, newWalls, changed, Move.F, X, Y, Heading,
                FloodEvent.NoPath);
        }

        // Arrived: move on to the next phase and flood toward its target.
        if (Distances[X, Y] == 0)
        {
            var evt = Phase == FloodPhase.ToGoal ? FloodEvent.ReachedGoal : FloodEvent.ReachedStart;
            Phase = Phase == FloodPhase.ToGoal ? FloodPhase.ToStart : FloodPhase.Home;
            Distances = Flood(Targets, optimistic: true);
            return new FloodStep(X, Y, Heading, sensors, newWalls, changed, Move.F, X, Y, Heading, evt);
        }

        // A neighbour one closer, not through a known wall or the border.
        int best = Distances[X, Y];
        Move move = Move.F;
        bool moved = false;
        foreach (var m in new[] { Move.F, Move.L, Move.R, Move.B })   // ties: straight ahead first
        {
            var d = Moves.Apply(Heading, m);
            if (IsKnownWall(X, Y, d) || _truth.IsBorder(X, Y, d))
            {
                continue;
            }
            int nx = X + MazeGrid.DX(d), ny = Y + MazeGrid.DY(d);
            if (Distances[nx, ny] == best - 1)
            {
                move = m;
                moved = true;
                break;
            }
        }

        if (!moved)
        {
            // no neighbour is closer: give up
            Phase = FloodPhase.NoPath;
            return new FloodStep(X, Y, Heading, sensors, newWalls, changed, Move.F, X, Y, Heading,
                FloodEvent.NoPath);
        }

        // Turn, mark the side passed through as open and step.
        int fromX = X, fromY = Y;
        var fromHeading = Heading;
        Heading = Moves.Apply(Heading, move);
        Mark(X, Y, Heading, false);
        X += MazeGrid.DX(Heading);
        Y += MazeGrid.DY(Heading);
        _trail.Add((X, Y));
        if (Phase == FloodPhase.ToGoal)
        {
            StepsToGoal++;
        }
        else
        {
            StepsBack++;
        }
        return new FloodStep(fromX, fromY, fromHeading, sensors, newWalls, changed, move, X, Y, Heading,
            FloodEvent.Moved);
    }

    /// <summary>Steps until the phase changes or a step does not move,
    /// and returns the last step.</summary>
    public FloodStep RunPhase()
    {
        var start = Phase;
        int guard = Width * Height * 8 + 8;   // safety cap
        FloodStep last;
        do
        {
            last = Step();
        } while (Phase == start && last.Event == FloodEvent.Moved && --guard > 0);
        return last;
    }

    /// <summary>The shortest start-to-goal path over known open sides only,
    /// in steps. -1 if the known walls close the way off entirely.</summary>
    public int KnownPathLength => Flood(new[] { _truth.Goal },
        optimistic: false)[_truth.Start.X, _truth.Start.Y];

    /// <summary>The shortest start-to-goal path if every unseen side were
    /// open: the best the maze could still allow.</summary>
    public int BestPossibleLength => Flood(new[] { _truth.Goal }, optimistic: true)
        [_truth.Start.X, _truth.Start.Y];

    /// <summary>Whether the known route is already as short as any route the
    /// unseen sides could allow.</summary>
    public bool IsProvenShortest => KnownPathLength >= 0 && KnownPathLength == BestPossibleLength;

    /// <summary>
    /// The route from start to goal over known open sides only, one square
    /// at a time, starting with the start. Null when the known maze has no
    /// way through.
    /// </summary>
    public List<(int X, int Y)>? SpeedRunPath()
    {
        int[,] d = Flood(new[] { _truth.Goal }, optimistic: false);
        var (x, y) = _truth.Start;
        if (d[x, y] < 0)
        {
            return null;
        }
        var path = new List<(int X, int Y)> { (x, y) };
        while (d[x, y] > 0)
        {
            for (int i = 0; i < 4; i++)
            {
                var dir = (Dir)i;
                if (IsKnown(x, y, dir) && !IsKnownWall(x, y, dir))
                {
                    int tx = x + MazeGrid.DX(dir), ty = y + MazeGrid.DY(dir);
                    if (_truth.InBounds(tx, ty) && d[tx, ty] == d[x, y] - 1)
                    {
                        x = tx;
                        y = ty;
                        path.Add((x, y));
                        break;
                    }
                }
            }
        }
        return path;
    }

    private void Mark(int x, int y, Dir d, bool wall)
    {
        Set(x, y, (int)d, wall);
        int nx = x + MazeGrid.DX(d), ny = y + MazeGrid.DY(d);
        if (_truth.InBounds(nx, ny))
        {
            Set(nx, ny, ((int)d + 2) % 4, wall);   // the same wall, from its other side
        }
    }

    private void Set(int x, int y, int bit, bool wall)
    {
        _known[x, y] |= (byte)(1 << bit);
        if (wall)
        {
            _wall[x, y] |= (byte)(1 << bit);
        }
        else
        {
            _wall[x, y] &= (byte)~(1 << bit);
        }
    }

    /// <summary>Flood to the targets over what we know. optimistic: an unseen
    /// side counts as open.</summary>
    private int[,] Flood((int X, int Y)[] targets, bool optimistic) =>
        MazeGrid.Bfs(Width, Height, targets, (x, y, d) =>
            !_truth.IsBorder(x, y, d)
            && (IsKnown(x, y, d) ? !IsKnownWall(x, y, d) : optimistic));
}

public enum FloodPhase
{
    /// <summary>Searching for the goal.</summary>
    ToGoal,
    /// <summary>Heading back to the start.</summary>
    ToStart,
    /// <summary>Back at the start, nothing left to do.</summary>
    Home,
    /// <summary>No route to the target over what is known.</summary>
    NoPath,
}
