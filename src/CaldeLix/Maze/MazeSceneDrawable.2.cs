using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix.Maze;

/// <summary>
/// The maze board: walls, the start cell, the goal flag, the robot's trail and route and the
/// robot itself. Colours come from the app's theme resources, so the board restyles when the
/// UI theme switches.
/// </summary>
public sealed class MazeSceneDrawable : IDrawable
{
    public MazeGrid? Maze { get; set; }

    public bool ShowNumbers { get; set; } = true;
    public FloodFillSolver? Map { get; set; }            // flood numbers the ROBOT knows; null when there are none
    public MazeRobotView Robot { get; } = new();
    public MazeRobotView? LearnedRobot { get; set; }     // the learned-speed mouse, shown beside the safe one
    public IReadOnlyList<(int X, int Y)> Trail { get; set; } = [];
    public IReadOnlyList<(int X, int Y)> LearnedTrail { get; set; } = [];
    public IReadOnlyList<(int X, int Y)> FinalPath { get; set; } = [];
    public IReadOnlyList<(int X, int Y)> DeadEnds { get; set; } = [];
    public IReadOnlyList<(int X, int Y)> LoopCells { get; set; } = [];
    public (int X, int Y)? Highlight { get; set; }       // cell to pick out

    /// <summary>Sonar ring radius phase, 0..1 fading; negative means no ping right now.</summary>
    public float SonarPhase { get; set; } = -1f;

    /// <summary>Board geometry the controller needs to map a canvas tap back to a maze edge.</summary>
    public (float Left, float Top, float Cell) Layout { get; private set; }

    private static Color T(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c
            ? c : Colors.Gray;

    /// <summary>The wall under a canvas point, if the tap landed on one.</summary>
    public (int X, int Y, Dir Side)? WallAt(float px, float py)
    {
        var m = Maze; if (m is null) return null;
        var (left, top, cell) = Layout;
        if (cell <= 0) return null;
        float gx = (px - left) / cell, gy = (py - top) / cell;
        int x = (int)Math.Floor(gx), y = (int)Math.Floor(gy);
        if (!m.InBounds(x, y)) return null;
        float fx = gx - x, fy = gy - y;
        // Nearest of the four edges of this cell, and the threshold that keeps a tap at
        // the cell's centre from being read as a wall.
        var (edge, dist) = new[] { (Dir.N, fy), (Dir.S, 1 - fy), (Dir.W, fx), (Dir.E, 1 - fx) }
            .OrderBy(t => t.Item2).First();
        if (dist > 0.28f || m.IsBorder(x, y, edge)) return null;
        return (x, y, edge);
    }

    public void Draw(ICanvas cv, RectF r)
    {
        var m = Maze; if (m is null) return;
        var surface = T("BoardSurface");
        var raised  = T("BoardRaised");
        var line    = T("TraceLine");
        var live    = T("TraceLive");
        var label   = T("CircuitLabel");
        var holeEd  = T("ErrorText");
        var faint   = T("");
        var led     = T("Led");
        var cu      = T("Copper");

        float cell = Math.Min((r.Width - 16) / m.Width, (r.Height - 16) / m.Height);
        float left = (r.Width - cell * m.Width) / 2, top = (r.Height - cell * m.Height) / 2;
        Layout = (left, top, cell);

        // Back of the board, then a dot at every grid corner.
        cv.FillColor = surface;
        cv.FillRoundedRectangle(left - 4, top - 4, cell * m.Width + 8, cell * m.Height + 8, 8);
        cv.FillColor = line;
        for (int x = 0; x <= m.Width; x++)
            for (int y = 0; y <= m.Height; y++)
                cv.FillCircle(left + x * cell, top + y * cell, 1.6f);

        // The start cell, marked with a dashed outline.
        var (sx, sy) = m.Start;
        cv.StrokeColor = line; cv.StrokeSize = 1.5f; cv.StrokeDashPattern = [3, 3];
        cv.DrawRoundedRectangle(left + sx * cell + cell * 0.18f, top + sy * cell + cell * 0.18f,
                                cell * 0.64f, cell * 0.64f, 4);
        cv.StrokeDashPattern = null;

        // The robot's flood-fill distances, one number per cell; the cell it is on is
        // printed in the label colour, the rest faintly.
        var map = Map;
        if (map is not null && ShowNumbers)
        {
            cv.FontSize = Math.Clamp(cell * 0.30f, 9, 15);
            var d = map.Distances;
            for (int x = 0; x < m.Width; x++)
                for (int y = 0; y < m.Height; y++)
                {
                    int dist = d[x, y];
                    bool here = (int)Math.Round(Robot.X) == x && (int)Math.Round(Robot.Y) == y;
                    cv.FontColor = here ? label : faint;
                    cv.DrawString(dist < 0 ? "-" : dist.ToString(),
                        left + x * cell, top + y * cell + cell * 0.06f, cell, cell * 0.36f,
                        HorizontalAlignment.Center, VerticalAlignment.Top, TextFlow.ClipBounds, 0);
                }
        }

        // Cells that are part of a loop: a dashed ring inside the cell.
        if (LoopCells.Count > 0)
        {
            cv.StrokeColor = label; cv.StrokeSize = 1.5f; cv.StrokeDashPattern = [4, 4];
            foreach (var (lx, ly) in LoopCells)
                cv.DrawRoundedRectangle(left + lx * cell + 3, top + ly * cell + 3,
                    cell - 6, cell - 6, 5);
            cv.StrokeDashPattern = null;
        }

        // The highlighted cell, filled in the raised colour.
        if (Highlight is { } h)
        {
            cv.FillColor = raised;
            cv.FillRoundedRectangle(left + h.X * cell + 2, top + h.Y * cell + 2,
                cell - 4, cell - 4, 5);
        }

        // The trail, dimmed and dashed once a final route exists.
        bool planned = FinalPath.Count > 1;
        DrawPath(cv, Trail, (x, y) => Centre(left, top, cell, x, y),
                 planned ? faint : led, planned ? 1.5f : 2.5f, dashed: planned);
        // The learned mouse's own tracks, nudged so two lines across one cell read as two.
        DrawPath(cv, LearnedTrail, (x, y)
            => { var c = Centre(left, top, cell, x, y); return new PointF(c.X + cell * 0.12f, c.Y + cell * 0.12f); }, cu, 2.5f, dashed: false);
        DrawPath(cv, FinalPath, (x, y) => Centre(left, top, cell, x, y),
                 led, System.Math.Max(4f, cell * 0.12f), dashed: false);

        // Dead ends, crossed out.
        cv.StrokeColor = holeEd; cv.StrokeSize = 2;
        foreach (var (x, y) in DeadEnds)
        {
            var c = Centre(left, top, cell, x, y); float o = cell * 0.16f;
            cv.DrawLine(c.X - o, c.Y - o, c.X + o, c.Y + o);
            cv.DrawLine(c.X - o, c.Y + o, c.X + o, c.Y - o);
        }

        // Walls. Each cell draws its north and west edges; the last column and row add
        // their east and south edges, so no shared edge is drawn twice.
        float wt = Math.Clamp(cell * 0.10f, 3, 7);
        for (int x = 0; x < m.Width; x++)
            for (int y = 0; y < m.Height; y++)
            {
                if (m.HasWall(x, y, Dir.N)) DrawWall(x, y, Dir.N);
                if (m.HasWall(x, y, Dir.W)) DrawWall(x, y, Dir.W);
                if (x == m.Width - 1 && m.HasWall(x, y, Dir.E)) DrawWall(x, y, Dir.E);
                if (y == m.Height - 1 && m.HasWall(x, y, Dir.S)) DrawWall(x, y, Dir.S);
            }

        // The chequered flag on its pole at the goal.
        {
            var g = Centre(left, top, cell, m.Goal.X, m.Goal.Y);
            float f = cell * 0.22f;
            cv.StrokeColor = label; cv.StrokeSize = 2;
            cv.DrawLine(g.X - f * 0.8f, g.Y + f * 1.2f, g.X - f * 0.8f, g.Y - f * 1.2f);
            cv.FillColor = label;
            for (int stripe = 0; stripe < 2; stripe++)
                for (int col = 0; col < 3; col++)
                    if ((stripe + col) % 2 == 0)
                        cv.FillRectangle(
                            g.X - f * 0.8f + col * f * 0.6f,
                            g.Y - f * 1.2f + stripe * f * 0.55f,
                            f * 0.6f, f * 0.55f);
            cv.StrokeSize = 1;
            cv.DrawRectangle(g.X - f * 0.8f, g.Y - f * 1.2f, f * 1.8f, f * 1.1f);
        }

        // The robot last, on top of everything. When a learned mouse is running
        // alongside, it goes under first so the usual one stays on top.
        if (LearnedRobot is { } learned)
            DrawRobot(cv, learned, (x, y) => Centre(left, top, cell, x, y), cell,
                      raised, cu, label, faint, surface, live);
        DrawRobot(cv, Robot, (x, y) => Centre(left, top, cell, x, y), cell,
                  raised, live, label, faint, surface, live);

        void DrawWall(int x, int y, Dir d)
        {
            float ox = left + x * cell, oy = top + y * cell;
            var (x1, y1, x2, y2) = d switch
            {
                Dir.N => (ox, oy, ox + cell, oy),
                Dir.S => (ox, oy + cell, ox + cell, oy + cell),
                Dir.W => (ox, oy, ox, oy + cell),
                _     => (ox + cell, oy, ox + cell, oy + cell),
            };
            bool known = m.HasWall(x, y, d);
            // Walls the robot has not measured yet are drawn as a faint dashed line;
            // measured ones as a solid bar.
            var mp = Map;
            if (mp is not null && !mp.IsKnown(x, y, d))
            {
                if (!known) return;
                cv.StrokeColor = line; cv.StrokeSize = 1.5f;
                cv.StrokeDashPattern = [3, 4];
                cv.DrawLine(x1, y1, x2, y2);
                cv.StrokeDashPattern = null;
                return;
            }
            if (!known) return;
            float h = wt / 2;
            var rect = x1 == x2
                ? new RectF(x1 - h, Math.Min(y1, y2) - h, wt, Math.Abs(y2 - y1) + wt)
                : new RectF(Math.Min(x1, x2) - h, y1 - h, Math.Abs(x2 - x1) + wt, wt);
            cv.FillColor = raised;
            cv.FillRoundedRectangle(rect, 1.5f);
            cv.StrokeColor = live; cv.StrokeSize = 1;
            cv.DrawRoundedRectangle(rect, 1.5f);
        }
    }

    private static PointF Centre(float left, float top, float cell, double x, double y) =>
        new(left + (float)(x + 0.5) * cell, top + (float)(y + 0.5) * cell);

    private static void DrawPath(ICanvas cv, IReadOnlyList<(int X, int Y)> cells,
                                 Func<double, double, PointF> c, Color color, float width, bool dashed)
    {
        if (cells.Count < 2) return;
        var p = new PathF();
        var first = c(cells[0].X, cells[0].Y);
        p.MoveTo(first);
        for (int i = 1; i < cells.Count; i++) p.LineTo(c(cells[i].X, cells[i].Y));
        cv.StrokeColor = color; cv.StrokeSize = width;
        cv.StrokeLineJoin = LineJoin.Round; cv.StrokeLineCap = LineCap.Round;
        if (dashed) cv.StrokeDashPattern = [4, 5];
        cv.DrawPath(p);
        cv.StrokeDashPattern = null;
    }

    /// <summary>
    /// The mouse seen from above: a chassis with a wheel either side, the three sensors
    /// (filled where they see a wall, hollow otherwise), a sonar ring while a ping is in
    /// the air, and an arrow for the turn it has decided on.
    /// </summary>
    private void DrawRobot(ICanvas cv, MazeRobotView rb, Func<double, double, PointF> c, float cell,
                           Color raised, Color outline, Color silk, Color faint, Color surface, Color live)
    {
        var pt = c(rb.X, rb.Y);
        float body = cell * 0.62f;
        cv.SaveState();
        cv.Translate(pt.X, pt.Y);
        cv.Rotate((float)rb.Angle);

        // An arm out to the side while it is carrying something.
        if (rb.Hand)
        {
            cv.StrokeColor = silk; cv.StrokeSize = 2;
            cv.DrawLine(-body / 2, 0, -cell * 0.42f, 0);
            cv.FillColor = silk; cv.FillCircle(-cell * 0.42f, 0, MathF.Max(3, cell * 0.07f));
        }

        // Wheels each side of the chassis.
        cv.FillColor = surface;
        cv.FillRoundedRectangle(-body / 2 - 3, -body * 0.28f, 4, body * 0.56f, 2);
        cv.FillRoundedRectangle(body / 2 - 1, -body * 0.28f, 4, body * 0.56f, 2);

        cv.FillColor = raised;
        cv.FillRoundedRectangle(-body / 2, -body / 2, body, body, body * 0.18f);
        cv.StrokeColor = outline; cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(-body / 2, -body / 2, body, body, body * 0.18f);

        // The three sensors: filled where a wall is seen, hollow otherwise or before any reading.
        var s = rb.Sensors;
        float sr = Math.Max(2.5f, cell * 0.055f);
        void Eye(float ex, float ey, bool? wall)
        {
            if (wall == true) { cv.FillColor = silk; cv.FillCircle(ex, ey, sr); }
            else { cv.StrokeColor = faint; cv.StrokeSize = 1.2f; cv.DrawCircle(ex, ey, sr); }
        }
        Eye(0, -body / 2 + sr + 1, s?.Front);
        Eye(-body / 2 + sr + 1, -body * 0.12f, s?.Left);
        Eye(body / 2 - sr - 1, -body * 0.12f, s?.Right);

        // While a ping is in the air, fading arcs off each sensor that sees a wall.
        if (SonarPhase >= 0 && s is { } ss)
        {
            cv.StrokeColor = live; cv.StrokeSize = 1.2f;
            float r2 = Math.Max(2.5f, cell * 0.055f) + 3 + SonarPhase * cell * 0.22f;
            cv.Alpha = 1 - SonarPhase;
            if (ss.Front) cv.DrawArc(-r2, -body / 2 - r2, r2 * 2, r2 * 2, 50, 130, false, false);
            if (ss.Left) cv.DrawArc(-body / 2 - r2, -body * 0.12f - r2, r2 * 2, r2 * 2, 140, 220, false, false);
            if (ss.Right) cv.DrawArc(body / 2 - r2, -body * 0.12f - r2, r2 * 2, r2 * 2, -40, 40, false, false);
            cv.Alpha = 1;
        }

        // An arrow for the decided move: straight ahead, left, right or back.
        if (rb.Decision is { } dec)
        {
            cv.StrokeColor = silk; cv.StrokeSize = 2.2f; cv.StrokeLineCap = LineCap.Round;
            float l = body * 0.26f;
            int answer = dec switch { Move.L => -90, Move.R => 90, Move.B => 180, _ => 0 };
            float headLocal = answer;
            // Offset by how far the robot has turned since the decision was made.
            if (rb.DecisionBase is { } b) headLocal += (float)(b - rb.Angle);
            cv.SaveState();
            cv.Translate(0, body * 0.06f);
            cv.Rotate(headLocal);
            cv.DrawLine(0, l, 0, -l);
            cv.DrawLine(-l * 0.55f, -l * 0.45f, 0, -l);
            cv.DrawLine(l * 0.55f, -l * 0.45f, 0, -l);
            cv.RestoreState();
        }

        cv.RestoreState();
    }
}
