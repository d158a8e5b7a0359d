/*
 * Parses a grid maze from JSON and turns it into a robot arena whose obstacles are thin wall
 * rectangles. FromJson checks the size and fills in defaults. ToArena reads each cell's hex digit
 * as bit flags, adds an east or south inner wall per cell, then adds four border walls.
 */
using System.Text.Json.Nodes;
using Microsoft.Maui.Graphics;

namespace CylaRex.Services;

public sealed record StadiumMaze(int Cols, int Rows, float Cell, float Wall, long Seed, string Cells)
{
    public static StadiumMaze? FromJson(JsonNode? n)
    {
        try
        {
            if (n is null) return null;
            int c = (int?)n["cols"] ?? 0, r = (int?)n["rows"] ?? 0;
            string cells = (string?)n["cells"] ?? "";
            // Each side must be 2 to 20 and cells must hold one character per cell (a 3x4 grid
            // needs 12), otherwise null; any parse exception also gives null.
            if (c < 2 || r < 2 || c > 20 || r > 20 || cells.Length != c * r) return null;
            return new StadiumMaze(c, r, (float?)n["cell"] ?? 50f, (float?)n["wall"] ?? 3f,
                (long?)n["seed"] ?? 0, cells);
        }
        catch { return null; }
    }
    /// <summary>
    /// Cells are row-major, so cell (c, r) is at r*Cols+c; its character is parsed as one hex
    /// digit, and a non-hex character throws here.
    /// </summary>
    private int CellBits(int c, int r) => Convert.ToInt32(Cells[r * Cols + c].ToString(), 16);

    public Models.Robot.Arena ToArena()
    {
        // The robot starts in the centre of the top-left cell, heading 0 rad unless that cell has
        // bit 2 set, then PI/2; the goal is the bottom-right cell inset by 6 on each side, so a
        // 50-unit cell gives a 38x38 zone.
        var a = new Models.Robot.Arena
        {
            Id = $"stadium_maze_{Seed}", Name = "متاهة الاستاد",
            Width = Cols * Cell, Height = Rows * Cell,
            StartX = Cell / 2f, StartY = Cell / 2f,
            StartHeadingRad = (CellBits(0, 0) & 2) == 0 ? 0f : MathF.PI / 2f,
            GoalZone = new RectF((Cols - 1) * Cell + 6, (Rows - 1) * Cell + 6, Cell - 12, Cell - 12),
        };
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Cols; c++)
            {
                var b = CellBits(c, r);
                // Bit 2 puts a vertical wall on the cell's right edge, centred on the line and
                // lengthened by Wall so corners close; with Cell 50 and Wall 3, cell (0,0) gives X
                // 48.5, height 53; the last column is left to the border.
                if ((b & 2) != 0 && c < Cols - 1)
                    a.Obstacles.Add(new() { X = (c + 1) * Cell - Wall / 2, Y = r * Cell - Wall / 2, Width = Wall, Height = Cell + Wall });
                // Bit 4 does the same on the cell's bottom edge, skipping the last row.
                if ((b & 4) != 0 && r < Rows - 1)
                    a.Obstacles.Add(new() { X = c * Cell - Wall / 2, Y = (r + 1) * Cell - Wall / 2, Width = Cell + Wall, Height = Wall });
            }
        // Border walls straddle the outer edges, half of their thickness outside the arena.
        float W = Cols * Cell, H = Rows * Cell, o = Wall / 2;
        a.Obstacles.Add(new() { X = -o, Y = -o, Width = W + Wall, Height = Wall });
        a.Obstacles.Add(new() { X = -o, Y = H - o, Width = W + Wall, Height = Wall });
        a.Obstacles.Add(new() { X = -o, Y = -o, Width = Wall, Height = H + Wall });
        a.Obstacles.Add(new() { X = W - o, Y = -o, Width = Wall, Height = H + Wall });
        return a;
    }
}
