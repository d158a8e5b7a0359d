using System;

namespace CylaRex.CaldeLix.Maze;

/// <summary>
/// A maze drawn as a grid of cells — the playground the robot learns in. Each
/// cell has four walls: toward North, East, South and West.
///
/// <para><see cref="Generate"/> carves a <b>perfect maze</b>, with exactly one
/// path between any two cells, by a depth-first walk: start in a corner, wander
/// to a random unvisited neighbour knocking the wall down between them, and when
/// stuck back up.</para>
///
/// <para>The maze is seeded, so the very same maze can be made again.</para></summary>
public sealed partial class MazeGrid
{
    /// <summary>Y increases <b>southward</b>, so North is a dy of -1.</summary>
    static readonly int[] Dx = { 0, 1, 0, -1 }, Dy = { -1, 0, 1, 0 };

    /// <summary>
    /// One byte per cell holding four wall bits, bit (int)Dir set when that side has a wall, so a
    /// closed cell is 0b1111.
    /// </summary>
    readonly byte[,] _walls;

    public int Width { get; }

    public int Height { get; }

    /// <summary>Start cell — the bottom-left corner.</summary>
    public (int X, int Y) Start { get; set; }

    /// <summary>Which way the robot faces when it leaves Start.</summary>
    public Dir StartHeading { get; set; }

    /// <summary>Where it is trying to get — the cell in the middle of the maze.</summary>
    public (int X, int Y) Goal { get; set; }

    public MazeGrid(int width, int height, bool allWalls = true)
    {
        // The rule is checked on both sides but reported against width alone.
        if (width < 2 || height < 2)
            throw new ArgumentOutOfRangeException(nameof(width), "A maze needs at least 2×2 cells.");

        Width = width;
        Height = height;
        _walls = new byte[width, height];

        if (allWalls)
        {
            // Every wall in, including the outer border: generation carves
            // its way out from here.
            for (var x = 0; x < width; x++)
                for (var y = 0; y < height; y++)
                    _walls[x, y] = 0b1111;
        }
        else
        {
            // No inner walls — only the outer border.
            for (var x = 0; x < width; x++)
            {
                // Both top and bottom rows are set here, so the row loop below adds only the left
                // and right columns; corners end up with two border bits.
                SetBorder(x, 0, Dir.N);
                SetBorder(x, height - 1, Dir.S);
            }
        }

        if (!allWalls)
            for (var y = 0; y < height; y++)
            {
                SetBorder(0, y, Dir.W);
                SetBorder(width - 1, y, Dir.E);
            }

        // Y grows southward, so the bottom-left corner is (0, height - 1).
        Start = (0, height - 1);
        // Integer division picks the middle cell, or for even sizes the one just north-west of it:
        // in a 6×6 maze, (3, 2).
        Goal = (width / 2, (height - 1) / 2);
    }

    /// <summary>Put up an outer border wall.</summary>
    void SetBorder(int x, int y, Dir d) => _walls[x, y] |= (byte)(1 << (int)d);

    /// <summary>One step of a direction as a grid delta — <see cref="Dx"/>/<see cref="Dy"/> hidden behind proper names.</summary>
    public static int DX(Dir d) => Dx[(int)d];

    public static int DY(Dir d) => Dy[(int)d];

    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    public bool HasWall(int x, int y, Dir d) => (_walls[x, y] & (1 << (int)d)) != 0;

    /// <summary>The raw wall bits of a cell, one bit per <see cref="Dir"/>.</summary>
    public int WallBits(int x, int y) => _walls[x, y];

    /// <summary>Does the grid end on that side of this cell? A wall there and the
    /// edge of the maze there are two different answers: only the latter means
    /// there is no cell beyond.</summary>
    public bool IsBorder(int x, int y, Dir d) => !InBounds(x + DX(d), y + DY(d));

    /// <summary>How many open sides a cell has — 1 a dead end, 2 a corridor
    /// (opposite sides open) or a turn (adjacent sides open), 3 or 4 a junction.
    /// Derived rather than stored: walls are opened during generation, so a
    /// count kept as a field would have to be updated at every opening and could
    /// drift from the truth with one missed call.</summary>
    public int Degree(int x, int y)
    {
        // Each set bit is a closed side, so the open sides are four minus the bit count. A cell
        // with walls 0b1011 has three walls and a degree of 1.
        int w = _walls[x, y];
        return 4 - System.Numerics.BitOperations.PopCount((uint)w);
    }

    /// <summary>Is this a cell where the robot has a choice to make? Junctions
    /// (three or more open sides) always are; the start cell is as well once it
    /// has at least two open sides. Derived from the walls rather than stored.</summary>
    public bool IsDecisionCell(int x, int y)
    {
        int deg = Degree(x, y);
        // Dead ends, corridors and turns are not — the robot has only one way
        // on from them.
        return deg >= 3 || ((x, y) == Start && deg >= 2);
    }

    /// <summary>Carve or put up a wall. The wall <i>between</i> two cells is one
    /// wall, so it is set on both cells together.</summary>
    public void SetWall(int x, int y, Dir d, bool wall)
    {
        var nx = x + DX(d);
        var ny = y + DY(d);
        if (!InBounds(nx, ny))
        {
            /* An outer wall always stays in: it can be put up but never knocked
               down, so the maze stays closed. */
            if (wall)
                _walls[x, y] |= (byte)(1 << (int)d);
            return;
        }
        // Directions run N, E, S, W, so adding 2 modulo 4 gives the opposite side: E (1) pairs
        // with W (3).
        var back = ((int)d + 2) % 4;
        if (wall)
        {
            // Both sides are written together so the two cells never disagree about the wall they
            // share.
            _walls[x, y] |= (byte)(1 << (int)d);
            _walls[nx, ny] |= (byte)(1 << back);
        }
        else
        {
            _walls[x, y] &= (byte)~(1 << (int)d);
            _walls[nx, ny] &= (byte)~(1 << back);
        }
    }

    /// <summary>One cell of view: the left wall, the wall ahead and the right
    /// wall — the whole of what a maze robot can know. It cannot see its own grid
    /// reference, so a rule learned here is a rule about <i>shape</i>, not about
    /// where in the maze it is.</summary>
    public Sensors Sense(int x, int y, Dir heading)
    {
        return new Sensors(
            Left: HasWall(x, y, Moves.Apply(heading, Move.L)),
            Front: HasWall(x, y, heading),
            Right: HasWall(x, y, Moves.Apply(heading, Move.R)));
    }

    public MazeGrid Clone()
    {
        // Starting with every wall in costs a pass that the copy below then overwrites; only the
        // size and the properties matter here.
        var c = new MazeGrid(Width, Height, allWalls: true)
        {
            Start = Start,
            StartHeading = StartHeading,
            Goal = Goal
        };
        // Both arrays have the same shape, so a flat copy over Length moves every cell's bits in
        // order.
        Array.Copy(_walls, c._walls, _walls.Length);
        return c;
    }

    /// <summary>Multi-source BFS returning the distance from every cell to the
    /// nearest target along open walls — a full distance field rather than a
    /// length between two points, and -1 where no target can be reached.</summary>
    public int[,] Distances(System.Collections.Generic.IEnumerable<(int X, int Y)> targets)
        => Bfs(Width, Height, targets, (x, y, d) => !HasWall(x, y, d));

    /// <summary>Length of the shortest path from Start to Goal, in cells, or -1
    /// if Goal cannot be reached.</summary>
    public int ShortestPathLength()
        => Distances(new[] { Goal })[Start.X, Start.Y];

    /// <summary>Is every cell of the maze reachable from Start along open walls?</summary>
    public bool IsConnected()
    {
        // A BFS from Start is enough: every -1 left in the field is a cell that Start cannot
        // reach.
        var dist = Distances(new[] { Start });
        for (var x = dist.GetLowerBound(0); x <= dist.GetUpperBound(0); x++)
            for (var y = dist.GetLowerBound(1); y <= dist.GetUpperBound(1); y++)
                if (dist[x, y] < 0) return false;
        return true;
    }

    /// <summary>Multi-source BFS from <paramref name="targets"/>, returning the
    /// distance from each reachable cell to the nearest target and -1 for every
    /// cell that cannot reach one. <paramref name="open"/> says whether the edge
    /// between a cell and its neighbour in that direction can be crossed.</summary>
    public static int[,] Bfs(int w, int h,
        System.Collections.Generic.IEnumerable<(int X, int Y)> targets, Func<int, int, Dir, bool> open)
    {
        var dist = new int[w, h];
        for (var x = 0; x < w; x++) for (var y = 0; y < h; y++) dist[x, y] = -1;
        var open2 = new System.Collections.Generic.Queue<(int, int)>();

        foreach (var (tx, ty) in targets)
            if (dist[tx, ty] != 0)   // a target given twice still makes one entry
            {
                dist[tx, ty] = 0;
                open2.Enqueue((tx, ty));
            }

        while (open2.Count > 0)
        {
            var (cx, cy) = open2.Dequeue();
            for (var i = 0; i < 4; i++)
            {
                var nx = cx + Dx[i];
                var ny = cy + Dy[i];
                // A cell that is already reached keeps its first distance. With BFS that first
                // distance is always the shortest.
                if (nx < 0 || ny < 0 || nx >= w || ny >= h || dist[nx, ny] >= 0) continue;
                // Checked from the current cell's side only, so the callback sees each edge from
                // the cell being expanded.
                if (!open(cx, cy, (Dir)i)) continue;
                dist[nx, ny] = dist[cx, cy] + 1;
                open2.Enqueue((nx, ny));
            }
        }
        return dist;
    }
}
