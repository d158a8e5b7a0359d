using CylaRex.CaldeLix.Maze;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>
/// The wall scene: a rail with distance marks, a brick wall at its right end,
/// an optional stored boundary, floor markers under the rail, and the robot
/// with its sonar rings and its stop/go decision.
///
/// <para>Layout follows the canvas size: the rail sits 58 up from the bottom
/// edge and the distance cells share the width left between the wall and
/// the robot.</para>
/// </summary>
public sealed class WallSceneDrawable : IDrawable
{
    public const int MaxDistance = 5;
    public double RobotPos { get; set; } = MaxDistance;
    public double? Boundary { get; set; }
    public IReadOnlyList<FloorMarker> Markers { get; set; } = Array.Empty<FloorMarker>();
    public bool? Decision { get; set; }
    public bool ShowDigits { get; set; } = true;
    public int DigitScale { get; set; } = 1;
    public float SonarPhase { get; set; } = -1f;

    /// <summary>Layout last drawn with, so a tap can be mapped back to a distance.</summary>
    public (float WallX, float Cell) Layout { get; private set; }

    private static Color T(string key)
    {
        return Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c
            ? c : Colors.Gray;
    }

    /// <summary>Maps a tap's x coordinate back to a distance on the rail,
    /// clamped to 0..MaxDistance.</summary>
    public int DistanceAt(float x)
    {
        var (wallX, cell) = Layout;
        if (cell <= 0)
        {
            return (int)Math.Round(RobotPos);
        }
        return (int)Math.Clamp(Math.Round((wallX - x) / cell), 0, MaxDistance);
    }

    private readonly UnitShape BoundaryMark = new(new[] { (-6f, 0f), (6f, 0f), (0f, -9f) });    // up
    private readonly UnitShape GoMark = new(new[] { (-4f, -5f), (5f, 0f), (-4f, 5f) });          // pointing right

    public void Draw(ICanvas cv, RectF r)
    {
        var surface = T("BoardSurface");
        var raised = T("BoardRaised");
        var line = T("TraceLine");
        var live = T("TraceLive");
        var good = T("Good");
        var warn = T("Warn");
        var dim = T("TraceIdle");
        var copper = T("Copper");

        float margin = 16f;
        float floorY = r.Height - 58f;
        float wallX = r.Width - margin - 22f;              // wall is 22 wide
        float cell = (wallX - margin - 74f) / MaxDistance; // robot is 74 wide

        float X(double cx) => wallX - (float)cx * cell;
        Layout = (wallX, cell);

        // --- rail -----------------------------------------------------
        cv.StrokeColor = line;
        cv.StrokeSize = 1.5f;
        cv.DrawLine(margin, floorY, wallX, floorY);

        // --- distance marks on the rail, with optional digits ----------
        cv.FontColor = dim;
        cv.FontSize = 13f;
        for (int i = 0; i <= MaxDistance; i++)
        {
            float mx = X(i);
            cv.StrokeColor = line;
            cv.DrawLine(mx, floorY, mx, floorY + 6f);
            if (ShowDigits)
            {
                cv.DrawString((i * DigitScale).ToString(), mx - 14f, floorY + 8f, 28f, 18f,
                    HorizontalAlignment.Center, VerticalAlignment.Top);
            }
        }

        // --- the wall: staggered bricks --------------------------------
        float wallTop = 14f;
        cv.FillColor = raised;
        cv.FillRectangle(wallX, wallTop, 22f, floorY - wallTop);
        cv.StrokeColor = live;
        cv.StrokeSize = 1f;
        cv.DrawRectangle(wallX, wallTop, 22f, floorY - wallTop);

        float barY = wallTop + 14f;
        int stagger = 0;
        while (barY < floorY)
        {
            cv.DrawLine(wallX, barY, wallX + 22f, barY);
            float cy = wallX + ((stagger % 2) == 0 ? 11f : 5.5f);
            cv.DrawLine(cy, barY - 14f, cy, barY);
            barY += 14f;
            stagger++;
        }

        // --- stored boundary: dashed line and copper mark ---------------
        if (Boundary is double bd && bd >= -0.5 && bd <= MaxDistance + 0.5)
        {
            float bx = X(bd);
            cv.StrokeColor = copper;
            cv.StrokeSize = 2f;
            Dash.Line(cv, bx, wallTop, bx, floorY, 6f, 5f);
            cv.FillColor = copper;
            BoundaryMark.Fill(cv, bx, floorY + 1f, 1f, 1f);
        }

        // --- floor markers below the rail, spread out when several share
        // a distance ------------------------------------------------------
        float markY = floorY + 38f;
        var seen = new Dictionary<int, int>();
        foreach (var m in Markers)
        {
            seen.TryGetValue(m.Distance, out int rank);
            seen[m.Distance] = rank + 1;
            float mx = X(m.Distance) + ((rank % 3) - 1) * 11;
            float my = markY + (rank / 3) * 11;
            if (m.Stop)
            {
                cv.FillColor = warn;
                cv.FillRectangle(mx - 4, my - 4, 8, 8);
            }
            else
            {
                cv.FillColor = good;
                GoMark.Fill(cv, mx, my, 1f, 1f);
            }
            if (m.Wrong)
            {
                cv.StrokeColor = copper;
                cv.StrokeSize = 1.5f;
                cv.DrawCircle(mx, my, 8f);
            }
        }

        // --- the robot: body, board, sensors, wheels --------------------
        float left = X(RobotPos);
        float bodyX = left - 74f;
        float bodyY = floorY - 9f - 40f;   // rests on the wheels, the wheels on the rail

        if (SonarPhase >= 0)
        {
            // two sonar rings spreading from the robot's front toward the wall
            cv.StrokeColor = live;
            cv.StrokeSize = 1.5f;
            for (int k = 0; k < 2; k++)
            {
                float phase = (SonarPhase + k * 0.5f) % 1f;
                float radius = 10f + phase * Math.Max(0f, wallX - left);
                cv.Alpha = 1f - phase;
                cv.DrawArc(left - radius + 6f, bodyY + 18f - radius, radius * 2f, radius * 2f,
                    -35, 35, false, false);
            }
            cv.Alpha = 1f;
        }

        cv.FillColor = raised;
        cv.FillRoundedRectangle(bodyX, bodyY, 74f, 40f, 8f);
        cv.StrokeColor = live;
        cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(bodyX, bodyY, 74f, 40f, 8f);

        cv.FillColor = surface;
        cv.FillRoundedRectangle(left - 8f, bodyY + 6f, 12f, 26f, 3f);

        // two sensor eyes at the front, facing the wall
        cv.StrokeColor = warn;
        cv.StrokeSize = 1.5f;
        cv.DrawCircle(left - 2f, bodyY + 13f, 4f);
        cv.DrawCircle(left - 2f, bodyY + 25f, 4f);

        // wheels ON the rail
        cv.FillColor = surface;
        foreach (float cx in new[] { bodyX + 16f, left - 18f })
        {
            cv.FillCircle(cx, floorY - 9f, 9f);
            cv.StrokeColor = good;
            cv.DrawCircle(cx, floorY - 9f, 9f);
        }

        // the robot's decision above it: a stop sign or a go arrow
        if (Decision is bool decide)
        {
            bool stop = decide;
            float cx = bodyX + 37f;
            float cy = bodyY - 20f;
            cv.StrokeColor = warn;
            cv.StrokeSize = 2.5f;
            if (stop)
            {
                for (int s = 0; s < 8; s++)
                {
                    double a1 = Math.PI / 8 + s * Math.PI / 4;
                    double a2 = a1 + Math.PI / 4;
                    cv.DrawLine(cx + (float)(Math.Cos(a1) * 13), cy + (float)(Math.Sin(a1) * 13),
                                cx + (float)(Math.Cos(a2) * 13), cy + (float)(Math.Sin(a2) * 13));
                }
                cv.DrawLine(cx - 6, cy, cx + 6, cy);
            }
            else
            {
                cv.DrawLine(cx - 10, cy, cx + 8, cy);
                cv.DrawLine(cx + 2, cy - 7, cx + 9, cy);
                cv.DrawLine(cx + 2, cy + 7, cx + 9, cy);
            }
        }
    }
}
