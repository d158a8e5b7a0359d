namespace CylaRex.CaldeLix.Scenes;

// The firmware lesson's wall scene, seen from the side: the robot on a graduated track, the
// wall at the right, a decision boundary, floor markings, sonar arcs and the robot's
// prediction. Visual state lives on the drawable and the caller invalidates the GraphicsView
// on every change — the same pattern as ThinkTrackDrawable.
public sealed class WallSceneDrawable : IDrawable
{
    public const int MaxDistance = 5;

    public double RobotPos
    {
        get;
        set;
    } = 5;

    public IReadOnlyList<FloorMarker> Markers
    {
        get;
        set;
    } = Array.Empty<FloorMarker>();

    public double? Boundary
    {
        get;
        set;
    }

    public bool? Decision
    {
        get;
        set;
    }

    public bool ShowDigits
    {
        get;
        set;
    } = true;

    /// <summary>What each graduation's number is multiplied by.</summary>
    public int DigitScale
    {
        get;
        set;
    } = 1;

    public float SonarPhase
    {
        get;
        set;
    } = -1;

    // Recorded at draw time: IDrawable.Draw is the only callback with the canvas, so the caller
    // places its bottom-row controls through this instead of recomputing the layout.
    public (float WallX, float Cell) Layout
    {
        get;
        private set;
    }

    private static Color T(string key)
        => Application.Current?.Resources.TryGetValue(key, out object? v) == true && v is Color c
            ? c
            : Colors.Gray;

    public int DistanceAt(float x)
    {
        (float wallX, float cell) = Layout;
        return cell <= 0
            ? (int)Math.Round(RobotPos)
            : (int)Math.Clamp(Math.Round((wallX - x) / cell), 0, MaxDistance);
    }

    public void Draw(ICanvas cv, RectF r)
    {
        Color surface = T("BoardSurface"), raised = T("BoardRaised"),
              soft = T("TraceLine"), live = T("TraceLive"),
              faint = T(""), strong = T(""), ink = T(""),
              copper = T("Copper");

        float trackY = r.Height - 58;
        const float frameWidth = 22, robotWidth = 74;
        float wallX = r.Width - 16 - frameWidth;
        float cell = (wallX - 16 - robotWidth) / MaxDistance;
        float X(double d) => wallX - (float)d * cell;
        Layout = (wallX, cell);

        cv.StrokeColor = soft;
        cv.StrokeSize = 1.5f;
        cv.DrawLine(16, trackY, wallX, trackY);
        cv.FontColor = ink;
        cv.FontSize = 13;
        for (int i = 0; i <= MaxDistance; i++)
        {
            float x = X(i);
            cv.StrokeColor = soft;
            cv.DrawLine(x, trackY, x, trackY + 6);
            if (ShowDigits)
                cv.DrawString((i * DigitScale).ToString(), x - 14, trackY + 8, 28, 18,
                    HorizontalAlignment.Center, VerticalAlignment.Top);
        }

        // The wall at the right: a framed block with ribs every 14 pixels and short uprights
        // between them, alternating in depth.
        float wallTop = 14;
        cv.FillColor = raised;
        cv.FillRectangle(wallX, wallTop, frameWidth, trackY - wallTop);
        cv.StrokeColor = live;
        cv.StrokeSize = 1;
        cv.DrawRectangle(wallX, wallTop, frameWidth, trackY - wallTop);
        float rib = wallTop + 14;
        for (int i = 0; rib < trackY; i++)
        {
            cv.DrawLine(wallX, rib, wallX + frameWidth, rib);
            float depth = wallX + (i % 2 == 0 ? 11 : 5.5f);
            cv.DrawLine(depth, rib - 14, depth, rib);
            rib += 14;
        }

        // The decision boundary: a dashed line up from the floor with a triangle at its foot.
        if (Boundary is double boundaryDistance && boundaryDistance >= -0.5 && boundaryDistance <= MaxDistance + 0.5)
        {
            float x = X(boundaryDistance);
            cv.StrokeColor = copper;
            cv.StrokeSize = 2;
            cv.StrokeDashPattern = new float[] { 6, 5 };
            cv.DrawLine(x, wallTop, x, trackY);
            cv.StrokeDashPattern = null;
            var flag = new PathF();
            flag.MoveTo(x - 6, trackY + 1);
            flag.LineTo(x + 6, trackY + 1);
            flag.LineTo(x, trackY - 8);
            flag.Close();
            cv.FillColor = copper;
            cv.FillPath(flag);
        }

        // The floor markings: filled square = a stop, arrow = drove on; a wrong one is circled.
        // Several at one distance spread out three to a row rather than stacking.
        float markY = trackY + 38;
        var occupied = new Dictionary<int, int>();
        foreach (FloorMarker marking in Markers)
        {
            occupied.TryGetValue(marking.Distance, out int seen);
            occupied[marking.Distance] = seen + 1;
            float x = X(marking.Distance) + (seen % 3 - 1) * 11;
            float y = markY + seen / 3 * 11;
            if (marking.Stop)
            {
                cv.FillColor = faint;
                cv.FillRectangle(x - 4, y - 4, 8, 8);
            }
            else
            {
                var arrow = new PathF();
                arrow.MoveTo(x - 4, y - 5);
                arrow.LineTo(x + 5, y);
                arrow.LineTo(x - 4, y + 5);
                arrow.Close();
                cv.FillColor = strong;
                cv.FillPath(arrow);
            }

            if (marking.Wrong)
            {
                cv.StrokeColor = copper;
                cv.StrokeSize = 1.5f;
                cv.DrawCircle(x, y, 8);
            }
        }

        // The robot, facing the wall, with its sensor at the front.
        float cx = X(RobotPos);
        float bodyLeft = cx - robotWidth, bodyY = trackY - 9 - 40;
        if (SonarPhase >= 0) // two widening arcs, fading as they grow
        {
            cv.StrokeColor = live;
            cv.StrokeSize = 1.5f;
            for (int i = 0; i < 2; i++)
            {
                float t = (SonarPhase + i * 0.5f) % 1;
                float rad = 10 + t * Math.Max(0, wallX - cx);
                cv.Alpha = 1 - t;
                cv.DrawArc(cx - rad + 6, bodyY + 18 - rad, rad * 2, rad * 2, -35, 35, false, false);
            }

            cv.Alpha = 1;
        }

        cv.FillColor = raised;
        cv.FillRoundedRectangle(bodyLeft, bodyY, robotWidth, 40, 8);
        cv.StrokeColor = live;
        cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(bodyLeft, bodyY, robotWidth, 40, 8);
        cv.FillColor = surface;
        cv.FillRoundedRectangle(cx - 8, bodyY + 6, 12, 26, 3);
        cv.StrokeColor = faint;
        cv.StrokeSize = 1.5f;
        cv.DrawCircle(cx - 2, bodyY + 13, 4);
        cv.DrawCircle(cx - 2, bodyY + 25, 4);

        cv.FillColor = surface;
        foreach (float wheelX in new[] { bodyLeft + 16, cx - 18 })
        {
            cv.FillCircle(wheelX, trackY - 9, 9);
            cv.StrokeColor = strong;
            cv.DrawCircle(wheelX, trackY - 9, 9);
        }

        // The prediction above the robot: stop or go on.
        if (Decision is bool decision)
        {
            float fx = bodyLeft + 74 - 37;
            float fronty = bodyY - 20;
            cv.StrokeColor = faint;
            cv.StrokeSize = 2.5f;
            if (decision)
            {
                // Stop: an octagon with a bar across.
                var ray = new PathF();
                for (int i = 0; i < 8; i++)
                {
                    double angle = Math.PI * 0.125 + i * Math.PI / 4, len = 13.0;
                    float x = fx + (float)(Math.Cos(angle) * len), y = fronty + (float)(Math.Sin(angle) * len);
                    if (i == 0)
                        ray.MoveTo(x, y);
                    else
                        ray.LineTo(x, y);
                }

                ray.Close();
                cv.DrawPath(ray);
                cv.DrawLine(fx - 6, fronty, fx + 6, fronty);
            }
            else
            {
                cv.DrawLine(fx - 10, fronty, fx + 8, fronty);
                cv.DrawLine(fx + 2, fronty - 7, fx + 9, fronty);
                cv.DrawLine(fx + 2, fronty + 7, fx + 9, fronty);
            }
        }
    }
}
