/*
 * Paints a micromouse maze onto a MAUI canvas and maps pointer positions back to wall segments.
 * Draw works out the cell size and board offsets from the canvas rectangle on every paint and
 * stores them in Layout, and WallAt reads Layout, so hit-testing follows the most recent paint.
 * Layers go back to front: board and grid posts, start marker, distance numbers, loop and
 * highlight cells, trails, dead-end crosses, walls, goal flag, then the learned robot under the
 * live one. Solid trails are handed to a CachedPath together with the cell list, canvas rectangle
 * and cell count.
 */
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;

namespace CylaRex.CaldeLix.Maze;

/// <summary>Graphics-2D view of a micromouse MazeGrid.</summary>
public sealed class MazeSceneDrawable : IDrawable
{
    /// <summary>
    /// While this is null, Draw paints nothing and WallAt returns null.
    /// </summary>
    public MazeGrid? Maze { get; set; }
    public bool ShowNumbers { get; set; } = true;
    /// <summary>
    /// When set, it supplies the distance numbers and turns walls it has not yet learned into
    /// dashed outlines; when null, every present wall is drawn solid.
    /// </summary>
    public FloodFillSolver? Map { get; set; }
    /// <summary>The circuit's current MazeRobotView.X/Y/Angle/Sensors.</summary>
    public MazeRobotView Robot { get; } = new();
    /// <summary>
    /// Cell coordinates in drawing order; any list with fewer than two cells draws no path.
    /// </summary>
    public IReadOnlyList<(int X, int Y)> Trail { get; set; } = Array.Empty<(int, int)>();
    public IReadOnlyList<(int X, int Y)> LearnedTrail { get; set; } = Array.Empty<(int, int)>();
    public IReadOnlyList<(int X, int Y)> FinalPath { get; set; } = Array.Empty<(int, int)>();
    public IReadOnlyList<(int X, int Y)> DeadEnds { get; set; } = Array.Empty<(int, int)>();
    public IReadOnlyList<(int X, int Y)> LoopCells { get; set; } = Array.Empty<(int, int)>();
    public (int X, int Y)? Highlight { get; set; }
    /// <summary>
    /// Written only by Draw; until the first paint Cell is 0, so WallAt returns null.
    /// </summary>
    public (float Left, float Top, float Cell) Layout { get; private set; }

    // Trail just redraws at a new phase — its geometry rarely changes, so the
    // path outline is kept between repaints.
    private readonly CachedPath _trailPath = new();
    private readonly CachedPath _learnedPath = new();

    /// <summary>Phase of the echo-ring pulse, 0 to 1; a negative value hides
    /// the rings.</summary>
    public float SonarPhase { get; set; } = -1f;

    /// <summary>
    /// Falls back to gray when there is no running application, the key is missing, or the resource
    /// is not a Color.
    /// </summary>
    private static Color T(string key) =>
        Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c
            ? c : Colors.Gray;

    /// <summary>Which cell-indexed wall segment, if any, sits under the pixel
    /// <paramref name="px"/>,<paramref name="py"/>. (0,0) is the NW interior
    /// corner; border segments aren't hit-testable.</summary>
    public (int X, int Y, Dir D)? WallAt(float px, float py)
    {
        if (Maze is not { } m) return null;
        var (Left, Top, Cell) = Layout;
        if (Cell <= 0) return null;
        // Converts the pixel to fractional cell units, e.g. Left 8, Cell 40 and px 70 give gx
        // 1.55, so the column is 1 and fx is 0.55.
        var gx = (px - Left) / Cell;
        var gy = (py - Top) / Cell;
        var cx = (int)Math.Floor(gx);
        var cy = (int)Math.Floor(gy);
        if (!m.InBounds(cx, cy)) return null;
        var fx = gx - cx;
        var fy = gy - cy;
        // Distance from the point to each side of its cell, in cell fractions; OrderBy is stable,
        // so ties resolve in the order N, S, W, E.
        var nearest = new[] { (Dir.N, fy), (Dir.S, 1 - fy), (Dir.W, fx), (Dir.E, 1 - fx) }
            .OrderBy(t => t.Item2).First();
        // A hit needs the nearest side within 0.28 of a cell, e.g. fx 0.55 and fy 0.1 pick N at
        // 0.1 and return that cell's north segment.
        return nearest.Item2 > 0.28f || m.IsBorder(cx, cy, nearest.Item1) ? null : (cx, cy, nearest.Item1);
    }

    public void Draw(ICanvas cv, RectF r)
    {
        if (Maze is not { } m) return;
        var board = T("BoardSurface"); var raised = T("BoardRaised");
        var line = T("TraceLine"); var live = T("TraceLive");
        var ink = T(""); var muted = T(""); var faint = T("");
        var led = T("Led");
        var copper = T("Copper");
        // The cell side fits both dimensions inside an 8-pixel margin, e.g. a 400×300 canvas and a
        // 16×16 maze give min(24, 17.75) = 17.75, then left 58 and top 8 centre the grid.
        var cell = Math.Min((r.Width - 16) / m.Width, (r.Height - 16) / m.Height);
        var left = (r.Width - cell * m.Width) / 2;
        var top = (r.Height - cell * m.Height) / 2;
        Layout = (left, top, cell);

        cv.FillColor = board;
        cv.FillRoundedRectangle(left - 4, top - 4, cell * m.Width + 8, cell * m.Height + 8, 8);
        cv.FillColor = line;
        // One post at every grid corner, so there are (Width+1)×(Height+1) dots.
        for (var x = 0; x <= m.Width; x++)
            for (var y = 0; y <= m.Height; y++)
                cv.FillCircle(left + x * cell, top + y * cell, 1.6f);
        var (sx, sy) = m.Start;
        cv.StrokeColor = line; cv.StrokeSize = 1.5f;
        // A dashed square inset 18% of a cell marks the start cell.
        Dash.Rect(cv, left + sx * cell + cell * 0.18f, top + sy * cell + cell * 0.18f, cell * 0.64f, cell * 0.64f, 3, 3);

        if (Map is { } map && ShowNumbers)
        {
            cv.FontSize = Math.Clamp(cell * 0.3f, 9f, 15f);
            var dists = map.Distances;  // one snapshot, not copied per cell
            for (var x = 0; x < m.Width; x++)
                for (var y = 0; y < m.Height; y++)
                {
                    var d = dists[x, y];
                    // The robot's cell is found by rounding its fractional position, so the
                    // highlighted number switches once the robot is more than halfway into the
                    // next cell.
                    var inRobotCell = (int)Math.Round(Robot.X) == x && (int)Math.Round(Robot.Y) == y;
                    cv.FontColor = inRobotCell ? ink : faint;
                    // A negative distance prints as "-".
                    cv.DrawString(d < 0 ? "-" : d.ToString(), left + x * cell, top + y * cell + cell * 0.06f,
                        cell, cell * 0.36f, HorizontalAlignment.Center, VerticalAlignment.Top);
                }
        }

        if (LoopCells.Count > 0)
        {
            cv.StrokeColor = ink;
            cv.StrokeSize = 1.5f;
            foreach (var (x, y) in LoopCells)
                Dash.Rect(cv, left + x * cell + 3, top + y * cell + 3, cell - 6, cell - 6, 4, 4);
        }

        if (Highlight is { } hl)
        {
            cv.FillColor = raised;
            cv.FillRoundedRectangle(left + hl.X * cell + 2, top + hl.Y * cell + 2, cell - 4, cell - 4, 5);
        }

        // Once a final path of two or more cells exists, the exploration trail turns thin and
        // dashed so the final path stands out; the final path is at least 4 pixels wide.
        var finished = FinalPath.Count > 1;
        DrawPath(cv, _trailPath, r, Trail, Centre, finished ? faint : led, finished ? 1.5f : 2.5f, dashed: finished);
        // The learned trail goes through LearnedCentre, shifted 12% of a cell right and down, so
        // it does not sit on top of the live trail.
        DrawPath(cv, _learnedPath, r, LearnedTrail, LearnedCentre, copper, 2.5f, dashed: false);
        DrawPath(cv, _finalPath, r, FinalPath, Centre, led, Math.Max(4, cell * 0.12f), dashed: false);

        cv.StrokeColor = muted; cv.StrokeSize = 2;
        foreach (var (x, y) in DeadEnds)
        {
            var p = Centre(x, y);
            var a = cell * 0.16f;
            cv.DrawLine(p.X - a, p.Y - a, p.X + a, p.Y + a);
            cv.DrawLine(p.X - a, p.Y + a, p.X + a, p.Y - a);
        }

        // Wall thickness is 10% of a cell, clamped to 3–7 pixels.
        var wt = Math.Clamp(cell * 0.1f, 3f, 7f);
        for (var x = 0; x < m.Width; x++)
            for (var y = 0; y < m.Height; y++)
            {
                // Each cell draws only its north and west sides, plus east on the last column and
                // south on the last row, so each grid segment is drawn once.
                DrawWall(x, y, Dir.N);
                DrawWall(x, y, Dir.W);
                if (x == m.Width - 1) DrawWall(x, y, Dir.E);
                if (y == m.Height - 1) DrawWall(x, y, Dir.S);
            }

        var (gx, gy) = m.Goal;
        var flag = Centre(gx, gy);
        var fs = cell * 0.22f;
        cv.StrokeColor = ink; cv.StrokeSize = 2;
        cv.DrawLine(flag.X - fs * 0.8f, flag.Y + fs * 1.2f, flag.X - fs * 0.8f, flag.Y - fs * 1.2f);
        cv.FillColor = ink;
        // A 2×3 checker: squares where row plus column is even, (0,0), (0,2) and (1,1), are
        // filled.
        for (var r2 = 0; r2 < 2; r2++)
            for (var c = 0; c < 3; c++)
                if ((r2 + c) % 2 == 0)
                    cv.FillRectangle(flag.X - fs * 0.8f + c * fs * 0.6f, flag.Y - fs * 1.2f + r2 * fs * 0.55f, fs * 0.6f, fs * 0.55f);
        cv.StrokeSize = 1;
        cv.DrawRectangle(flag.X - fs * 0.8f, flag.Y - fs * 1.2f, fs * 1.8f, fs * 1.1f);

        // The learned robot is painted first so the live robot stays on top.
        if (LearnedRobot is { } learned)
            DrawRobot(cv, learned, Centre, cell, raised, copper, ink, faint, board, live);
        DrawRobot(cv, Robot, Centre, cell, raised, live, ink, faint, board, live);

        // Takes fractional coordinates so a robot between cells is placed proportionally.
        PointF Centre(double x, double y) => new(left + (float)(x + 0.5) * cell, top + (float)(y + 0.5) * cell);

        PointF LearnedCentre(double x, double y)
        {
            var p = Centre(x, y);
            return new(p.X + cell * 0.12f, p.Y + cell * 0.12f);
        }

        void DrawWall(int x, int y, Dir d)
        {
            var ax = left + x * cell;
            var ay = top + y * cell;
            var (x1, y1, x2, y2) = d switch
            {
                Dir.N => (ax, ay, ax + cell, ay),
                Dir.S => (ax, ay + cell, ax + cell, ay + cell),
                Dir.W => (ax, ay, ax, ay + cell),
                _ => (ax + cell, ay, ax + cell, ay + cell),
            };
            var present = m.HasWall(x, y, d);
            // A wall the map has not learned is shown as a dashed line only when it is really
            // present; learned walls are a solid bar or nothing.
            if (Map is { } known && !known.IsKnown(x, y, d))
            {
                if (!present) return;
                cv.StrokeColor = line; cv.StrokeSize = 1.5f;
                Dash.Line(cv, x1, y1, x2, y2, 3, 4);
                return;
            }
            if (!present) return;
            var half = wt / 2;
            // The bar overhangs both ends by half its thickness so bars meeting at a corner join
            // without a gap.
            var rect = x1 == x2
                ? new RectF(x1 - half, Math.Min(y1, y2) - half, wt, Math.Abs(y2 - y1) + wt)
                : new RectF(Math.Min(x1, x2) - half, y1 - half, Math.Abs(x2 - x1) + wt, wt);
            cv.FillColor = raised;
            cv.FillRoundedRectangle(rect, 1.5f);
            cv.StrokeColor = live; cv.StrokeSize = 1;
            cv.DrawRoundedRectangle(rect, 1.5f);
        }
    }

    /// <summary>Strokes a cached path, or dashed segments from cell to cell when <paramref name="dashed"/>.</summary>
    private static void DrawPath(ICanvas cv, CachedPath cache, RectF r, IReadOnlyList<(int X, int Y)> cells,
        Func<double, double, PointF> c, Color color, float width, bool dashed)
    {
        // Dashed mode strokes each segment separately and never touches the cache.
        if (cells.Count < 2) return;
        cv.StrokeColor = color;
        cv.StrokeSize = width;
        cv.StrokeLineJoin = LineJoin.Round;
        cv.StrokeLineCap = LineCap.Round;
        if (dashed)
        {
            for (var i = 1; i < cells.Count; i++)
                Dash.Line(cv, c(cells[i - 1].X, cells[i - 1].Y), c(cells[i].X, cells[i].Y), 4, 5);
            return;
        }
        // The builder runs inside CachedPath.Get, which decides whether a stored path is returned
        // instead.
        var path = cache.Get(cells, r, cells.Count, () =>
        {
            var p = new PathF();
            p.MoveTo(c(cells[0].X, cells[0].Y));
            for (var i = 1; i < cells.Count; i++) p.LineTo(c(cells[i].X, cells[i].Y));
            return p;
        });
        cv.DrawPath(path);
    }

    /// <summary>One robot: body, motor tracks, sensor dots, echo rings and the
    /// pending move. <paramref name="rb"/>'s Angle is in degrees.</summary>
    private void DrawRobot(ICanvas cv, MazeRobotView rb, Func<double, double, PointF> c,
        float cell, Color raised, Color outline, Color silk, Color faint, Color surface, Color live)
    {
        var p = c(rb.X, rb.Y);
        var size = cell * 0.62f;
        // Drawing happens in the robot's own frame: origin at its centre, rotated by Angle
        // degrees, with its front toward negative y; the RestoreState at the end returns the
        // canvas to the board frame.
        cv.SaveState();
        cv.Translate(p.X, p.Y);
        cv.Rotate((float)rb.Angle);
        // The hand is a line and dot reaching out past the robot's left side, where negative x
        // lies in this frame.
        if (rb.Hand)
        {
            cv.StrokeColor = silk; cv.StrokeSize = 2;
            cv.DrawLine(-size / 2, 0, -cell * 0.42f, 0);
            cv.FillColor = silk;
            cv.FillCircle(-cell * 0.42f, 0, MathF.Max(3, cell * 0.07f));  // open palm
        }
        cv.FillColor = surface;
        cv.FillRoundedRectangle(-size / 2 - 3, -size * 0.28f, 4, size * 0.56f, 2);  // motor tracks
        cv.FillRoundedRectangle(size / 2 - 1, -size * 0.28f, 4, size * 0.56f, 2);
        cv.FillColor = raised;
        cv.FillRoundedRectangle(-size / 2, -size / 2, size, size, size * 0.18f);
        cv.StrokeColor = outline; cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(-size / 2, -size / 2, size, size, size * 0.18f);

        var s = rb.Sensors;
        var sr = MathF.Max(2.5f, cell * 0.055f);
        // A sensor is filled only when it reports a wall; false or no reading draws an outline.
        void Sensor(float x, float y, bool? wall)
        {
            if (wall == true) { cv.FillColor = silk; cv.FillCircle(x, y, sr); }
            else { cv.StrokeColor = faint; cv.StrokeSize = 1.2f; cv.DrawCircle(x, y, sr); }
        }
        Sensor(0, -size / 2 + sr + 1, s?.Front);
        Sensor(-size / 2 + sr + 1, -size * 0.12f, s?.Left);
        Sensor(size / 2 - sr - 1, -size * 0.12f, s?.Right);
        // The ring radius grows from sr+3 by up to 22% of a cell as the phase runs 0 to 1, while
        // alpha fades from 1 to 0; only sensors reporting a wall get a ring.
        if (SonarPhase >= 0 && s is { } sdat)  // a pulse at each real echo
        {
            cv.StrokeColor = live;
            cv.StrokeSize = 1.2f;
            var rr = sr + 3 + SonarPhase * cell * 0.22f;
            cv.Alpha = 1 - SonarPhase;
            if (sdat.Front) cv.DrawArc(-rr, -size / 2 - rr, rr * 2, rr * 2, 50, 130, false, false);
            if (sdat.Left) cv.DrawArc(-size / 2 - rr, -size * 0.12f - rr, rr * 2, rr * 2, 140, 220, false, false);
            if (sdat.Right) cv.DrawArc(size / 2 - rr, -size * 0.12f - rr, rr * 2, rr * 2, -40, 40, false, false);
            // Alpha is reset so the decision arrow and later layers are drawn opaque.
            cv.Alpha = 1;
        }

        if (rb.Decision is { } d)  // her pending move, drawn on her, not the board
        {
            cv.StrokeColor = silk;
            cv.StrokeSize = 2.2f;
            cv.StrokeLineCap = LineCap.Round;
            var a = size * 0.26f;
            // The turn is turned into an offset in degrees, and DecisionBase minus Angle is added
            // so the arrow stays fixed relative to the base heading while the body rotates, e.g.
            // base 0, Angle 45 and R give a glyph of 45, which lands at 90 on the board.
            var rel = d switch { Move.L => -90.0, Move.R => 90.0, Move.B => 180, _ => 0.0 };
            var glyph = (float)rel + (rb.DecisionBase is { } b ? (float)(b - rb.Angle) : 0f);
            cv.SaveState();
            cv.Translate(0, size * 0.06f);
            cv.Rotate(glyph);
            // The arrow is drawn pointing forward (negative y) and then takes the glyph rotation.
            cv.DrawLine(0, a, 0, -a);
            cv.DrawLine(-a * 0.55f, -a * 0.45f, 0, -a);
            cv.DrawLine(a * 0.55f, -a * 0.45f, 0, -a);
            cv.RestoreState();
        }
        cv.RestoreState();
    }
    /// <summary>
    /// A second, optional robot; null leaves it out.
    /// </summary>
    public MazeRobotView? LearnedRobot { get; set; }

    /// <summary>
    /// Cache for the final path's outline, used the same way as the two trail caches.
    /// </summary>
    private readonly CachedPath _finalPath = new();
}
