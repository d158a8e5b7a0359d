using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaRex.CaldeLix.Maze;

public sealed partial class MazeGrid
{
    /// <summary>Depth-first carve. Iterative, not recursive: a 30×30 maze is 900
    /// cells deep in the worst case, which on a 1 MB default .NET thread stack is
    /// a stack overflow waiting for the right seed.</summary>
    public static MazeGrid Generate(int width, int height, int seed)
    {
        var m = new MazeGrid(width, height, allWalls: true);
        var rnd = new Random(seed);

        var visited = new bool[width, height];
        var stack = new Stack<(int X, int Y)>();

        // The carve starts at the top-left corner, not at Start. In a perfect maze every cell is
        // connected either way.
        stack.Push((0, 0));
        visited[0, 0] = true;

        // The list is reused across iterations so it is not allocated again on every step.
        var candidates = new List<Dir>(4);

        while (stack.Count > 0)
        {
            var (cx, cy) = stack.Peek();
            candidates.Clear();
            for (var i = 0; i < 4; i++)
            {
                var nx = cx + Dx[i];
                var ny = cy + Dy[i];
                if (m.InBounds(nx, ny) && !visited[nx, ny])
                    candidates.Add((Dir)i);
            }

            // A dead end in the walk: back up by one cell and try that cell's remaining
            // neighbours.
            if (candidates.Count == 0)
            {
                stack.Pop();
                continue;
            }

            // Each carve opens a wall only into a cell not yet visited, so no loop can form and
            // every cell is reached exactly once.
            var d = candidates[rnd.Next(candidates.Count)];
            m.SetWall(cx, cy, d, false);
            var nx2 = cx + DX(d);
            var ny2 = cy + DY(d);
            // The cell is marked when it is pushed, not when it is popped, so it can never become
            // a candidate twice.
            visited[nx2, ny2] = true;
            stack.Push((nx2, ny2));
        }

        return m;
    }


    /// <summary>Add islands: knock down up to `count` random inner walls. In a
    /// carved maze every such opening makes a loop, so the maze gets more than
    /// one route through it. Returns how many walls were removed.</summary>
    public int AddIslands(int count, int seed)
    {
        var rnd = new Random(seed);

        // Gather all internal wall positions
        var candidates = new List<(int X, int Y, Dir D)>();
        // Only east and south walls are listed, so each inner wall appears once, and border walls
        // are never listed.
        for (var x = 0; x < Width; x++)
            for (var y = 0; y < Height; y++)
            {
                if (x < Width - 1 && HasWall(x, y, Dir.E))
                    candidates.Add((x, y, Dir.E));
                if (y < Height - 1 && HasWall(x, y, Dir.S))
                    candidates.Add((x, y, Dir.S));
            }

        var added = 0;
        for (var i = 0; i < count && candidates.Count > 0; i++)
        {
            var idx = rnd.Next(candidates.Count);
            var (x, y, d) = candidates[idx];
            // Removing the picked entry means no wall is chosen twice. The result is below count
            // only when the candidates run out.
            candidates.RemoveAt(idx);
            SetWall(x, y, d, false);
            added++;
        }
        return added;
    }
}
