/*
 * Renders the arena in world units through a translate-then-scale transform, then draws a HUD in
 * screen pixels. It reads all its state from properties that the controller sets. Draw clears the
 * dirty area and stops if the arena, robot or config is missing. Otherwise it paints layers in a
 * fixed back-to-front order, so later layers cover earlier ones. The robot and its sensor beams
 * are drawn in a robot-local frame whose -Y points along the heading. Slot offsets and facing
 * angles come from shared helpers, so the mounted sensor pods and their beam cones line up.
 */
using CylaRex.Models.Robot;
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas.Robot
{
    /// <summary>
    /// Draws the arena, obstacles, robot, sensor beams, and trail
    /// using MAUI Graphics ICanvas API.
    /// </summary>
    public class ArenaDrawable : IDrawable
    {
        // Colors
        private static readonly Color BgColor = Color.FromArgb("#010C29");
        private static readonly Color FloorColor = Color.FromArgb("#1A2030");
        private static readonly Color GridColor = Color.FromArgb("#222C3C");
        private static readonly Color LineColor = Color.FromArgb("#111111");
        private static readonly Color ObstacleColor = Color.FromArgb("#8B4513");
        private static readonly Color ObstacleStroke = Color.FromArgb("#A0522D");
        private static readonly Color GoalFill = Color.FromArgb("#1B5E20");
        private static readonly Color GoalStroke = Color.FromArgb("#4CAF50");
        private static readonly Color DefaultChassisColor = Color.FromArgb("#2A3A5A");
        private static readonly Color DefaultWheelColor = Color.FromArgb("#333333");
        private static readonly Color FrontArrow = Color.FromArgb("#58A6FF");
        private static readonly Color TrailColor = Color.FromArgb("#58A6FF");
        private static readonly Color IrOnColor = Color.FromArgb("#00E676");
        private static readonly Color IrOffColor = Color.FromArgb("#555555");
        private static readonly Color UltrasonicBeam = Color.FromArgb("#29B6F6");
        private static readonly Color WallColor = Color.FromArgb("#37474F");
        private static readonly Color HudBg = Color.FromArgb("#071638");
        private static readonly Color HudText = Color.FromArgb("#C9D1D9");

        public Arena Arena { get; set; } = null!;
        public RobotState Robot { get; set; } = null!;
        public RobotConfig Config { get; set; } = null!;
        public CanvasTransform Transform { get; set; } = null!;
        public bool ShowSensorBeams { get; set; } = true;
        public bool ShowTrail { get; set; } = true;
        public bool ShowGrid { get; set; } = true;
        public float ElapsedSeconds { get; set; } = 0;
        public bool GoalReached { get; set; }
        public string StatusText { get; set; } = "";

        /// <summary>
        /// The hex string is parsed again on every read, and DrawRobot reads this four times per
        /// frame.
        /// </summary>
        private Color ChassisColor => Config?.ChassisColorHex != null
            ? Color.FromArgb(Config.ChassisColorHex) : DefaultChassisColor;
        private Color WheelColor => Config?.WheelColorHex != null
            ? Color.FromArgb(Config.WheelColorHex) : DefaultWheelColor;

        public void Draw(ICanvas canvas, RectF dirty)
        {
            // Clear background
            canvas.FillColor = BgColor;
            // The background is filled before the null check, so a view with no arena loaded still
            // shows a cleared area.
            canvas.FillRectangle(dirty);

            if (Arena == null || Robot == null || Config == null)
                return;

            // With no transform the drawing falls back to identity: scale 1 and no offset.
            float scale = Transform?.Scale ?? 1f;
            float offX = Transform?.OffsetX ?? 0f;
            float offY = Transform?.OffsetY ?? 0f;

            // Apply transform: translate → scale
            canvas.SaveState();
            // Translating before scaling maps a world point p to offset + p*scale. With scale 3.6
            // and offset (40, 120), world (10, 10) lands at screen (76, 156).
            canvas.Translate(offX, offY);
            canvas.Scale(scale, scale);

            // Walls come after obstacles so the border stays visible over them. Beams come after
            // the robot so the cones sit on top of the chassis.
            DrawFloor(canvas);
            if (ShowGrid) DrawGrid(canvas);
            DrawGoalZone(canvas);
            DrawLines(canvas);
            DrawObstacles(canvas);
            DrawWalls(canvas);
            if (ShowTrail) DrawTrail(canvas);
            DrawRobot(canvas);
            if (ShowSensorBeams) DrawSensorBeams(canvas);

            // The state is restored before the HUD so the HUD ignores pan and zoom.
            canvas.RestoreState();

            DrawHUD(canvas, dirty);
        }

        private void DrawFloor(ICanvas cv)
        {
            cv.FillColor = FloorColor;
            cv.FillRectangle(0, 0, Arena.Width, Arena.Height);

            cv.StrokeColor = WallColor;
            cv.StrokeSize = 2f;
            cv.DrawRectangle(0, 0, Arena.Width, Arena.Height);
        }

        private void DrawGrid(ICanvas cv)
        {
            cv.StrokeColor = GridColor;
            cv.StrokeSize = 0.3f;

            // Grid lines fall every 10 world units, starting at 10 and stopping short of the far
            // edge, which the walls cover. A width of 25 gives lines at x = 10 and x = 20.
            float gridStep = 10f;
            for (float x = gridStep; x < Arena.Width; x += gridStep)
                cv.DrawLine(x, 0, x, Arena.Height);
            for (float y = gridStep; y < Arena.Height; y += gridStep)
                cv.DrawLine(0, y, Arena.Width, y);
        }

        private void DrawLines(ICanvas cv)
        {
            cv.StrokeColor = LineColor;
            cv.StrokeLineCap = LineCap.Round;
            cv.StrokeLineJoin = LineJoin.Round;

            foreach (var line in Arena.Lines)
            {
                // The colour is set on every pass so one line's custom colour does not carry over
                // to the next. Thickness is in world units, so it scales with zoom.
                if (line.ColorHex != null)
                    cv.StrokeColor = Color.FromArgb(line.ColorHex);
                else
                    cv.StrokeColor = LineColor;
                cv.StrokeSize = line.Thickness;
                cv.DrawLine(line.X1, line.Y1, line.X2, line.Y2);
            }
        }

        private void DrawObstacles(ICanvas cv)
        {
            foreach (var obs in Arena.Obstacles)
            {
                cv.FillColor = ObstacleColor;
                cv.StrokeColor = ObstacleStroke;
                cv.StrokeSize = 1.5f;

                if (obs.IsCircle)
                {
                    // For circles too, X and Y are the top-left corner of the bounding box, and
                    // Width and Height are its size.
                    cv.FillEllipse(obs.X, obs.Y, obs.Width, obs.Height);
                    cv.DrawEllipse(obs.X, obs.Y, obs.Width, obs.Height);
                }
                else
                {
                    cv.FillRoundedRectangle(obs.X, obs.Y, obs.Width, obs.Height, 2);
                    cv.DrawRoundedRectangle(obs.X, obs.Y, obs.Width, obs.Height, 2);
                }
            }
        }

        private void DrawWalls(ICanvas cv)
        {
            cv.StrokeColor = WallColor;
            cv.StrokeSize = 3f;
            cv.DrawRectangle(0, 0, Arena.Width, Arena.Height);
        }

        private void DrawGoalZone(ICanvas cv)
        {
            if (Arena.GoalZone is not RectF goal) return;

            // The alpha swings between 0.15 and 0.45 with a period of about 2.09 s. It moves only
            // when ElapsedSeconds is updated, not on its own.
            float pulseAlpha = 0.3f + 0.15f * MathF.Sin(ElapsedSeconds * 3);
            cv.FillColor = GoalReached
                ? Color.FromArgb("#4CAF50").WithAlpha(0.5f)
                : GoalFill.WithAlpha(pulseAlpha);
            cv.FillRoundedRectangle(goal.X, goal.Y, goal.Width, goal.Height, 4);
            cv.StrokeColor = GoalStroke;
            cv.StrokeSize = 1.5f;
            cv.StrokeDashPattern = new float[] { 4f, 3f };
            cv.DrawRoundedRectangle(goal.X, goal.Y, goal.Width, goal.Height, 4);
            // The dash pattern is cleared so every later stroke is solid again.
            cv.StrokeDashPattern = null;

            // GOAL label
            cv.FontSize = 10f;
            cv.FontColor = Colors.White;
            // The 10-unit-high text box is centred vertically in the goal rectangle, starting at
            // goal.Y + Height/2 - 5.
            cv.DrawString("GOAL",
                goal.X, goal.Y + goal.Height / 2 - 5,
                goal.Width, 10,
                HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
        }

        private void DrawTrail(ICanvas cv)
        {
            var trail = Robot.Trail;
            if (trail.Count < 2) return;

            for (int i = 1; i < trail.Count; i++)
            {
                // Opacity rises with the index, so later entries are brighter. With 5 points the
                // four segments get 0.18, 0.26, 0.34 and 0.42, so it never reaches 0.5.
                float alpha = 0.1f + 0.4f * (float)i / trail.Count;
                cv.StrokeColor = TrailColor.WithAlpha(alpha);
                cv.StrokeSize = 1.2f;
                cv.DrawLine(trail[i - 1].X, trail[i - 1].Y, trail[i].X, trail[i].Y);
            }
        }

        private void DrawRobot(ICanvas cv)
        {
            float hw = Config.ChassisWidth / 2;
            float hl = Config.ChassisLength / 2;

            cv.SaveState();
            cv.Translate(Robot.X, Robot.Y);
            // Radians are converted to degrees, and 90° is added so local -Y becomes the nose. A
            // heading of 0 rotates by 90°, which points the nose toward +X.
            cv.Rotate((Robot.HeadingRad + MathF.PI / 2) * 180f / MathF.PI);  // +90° so nose faces heading

            // --- Chassis ---
            string shape = Config.ChassisShape ?? "car";
            cv.FillColor = ChassisColor;
            // The radius is ignored for "round", which draws an ellipse that fills the chassis box
            // instead.
            float radius = shape switch
            {
                "tank" => 1f,
                "round" => hw,
                _ => 3f,  // car and other shapes: rounded rectangle
            };
            if (shape == "round")
                cv.FillEllipse(-hw, -hl, Config.ChassisWidth, Config.ChassisLength);
            else
                cv.FillRoundedRectangle(-hw, -hl, Config.ChassisWidth, Config.ChassisLength, radius);

            // Chassis outline
            Color outlineColor = new Color(
                Math.Min(1, ChassisColor.Red + 0.08f),
                Math.Min(1, ChassisColor.Green + 0.08f),
                Math.Min(1, ChassisColor.Blue + 0.08f));
            // The outline colour is the chassis colour with 0.08 added to each channel and capped
            // at 1, so it reads as a slightly lighter edge.
            cv.StrokeColor = outlineColor;
            cv.StrokeSize = 0.8f;
            if (shape == "round")
                cv.DrawEllipse(-hw, -hl, Config.ChassisWidth, Config.ChassisLength);
            else
                cv.DrawRoundedRectangle(-hw, -hl, Config.ChassisWidth, Config.ChassisLength, radius);

            // --- Wheels ---
            float wheelW = 3f;
            float wheelH = 8f;

            // Left wheel
            cv.FillColor = WheelColor;
            // Each 3x8 wheel sits just outside a chassis side and is centred on local Y = 0.
            cv.FillRoundedRectangle(-hw - wheelW, -wheelH / 2, wheelW, wheelH, 1.5f);
            // Right wheel
            cv.FillRoundedRectangle(hw, -wheelH / 2, wheelW, wheelH, 1.5f);

            // Wheel tread lines
            cv.StrokeColor = Color.FromArgb("#555555");
            cv.StrokeSize = 0.4f;
            // The loop draws tread lines at y = -2.5, -0.5, 1.5 and 3.5, inset 0.5 from each
            // wheel's edges.
            for (float ty = -wheelH / 2 + 1.5f; ty < wheelH / 2; ty += 2f)
            {
                cv.DrawLine(-hw - wheelW + 0.5f, ty, -hw - 0.5f, ty);
                cv.DrawLine(hw + 0.5f, ty, hw + wheelW - 0.5f, ty);
            }

            // --- Rear axle ---
            cv.FillColor = Color.FromArgb("#444444");
            // The 4x4 axle dot spans from hl-5 to hl-1, just inside the rear edge.
            cv.FillEllipse(-2f, hl - 5f, 4f, 4f);

            // --- Front indicator ---
            cv.FillColor = FrontArrow;
            var arrow = new PathF();
            // The arrow tip sits 3 units past the front edge and its base 3 units inside it.
            arrow.MoveTo(0, -hl - 3);
            arrow.LineTo(-4, -hl + 3);
            arrow.LineTo(4, -hl + 3);
            arrow.Close();
            cv.FillPath(arrow);

            // --- Mounted sensor visuals ---
            DrawMountedSensors(cv, hw, hl);

            // --- Body label ---
            cv.FillColor = Color.FromArgb("#1565C0");
            cv.FillRoundedRectangle(-5, -3, 10, 6, 1);
            cv.FontSize = 3.5f;
            cv.FontColor = Colors.White;
            // The label reads "NANO" only when Nano is true and "UNO" otherwise, including when it
            // is false.
            cv.DrawString(Config?.Nano == true ? "NANO" : "UNO",
                -5, -3, 10, 6,
                HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);

            // Restoring here drops the robot frame, so DrawSensorBeams has to rebuild it for each
            // beam.
            cv.RestoreState();
        }

        private void DrawMountedSensors(ICanvas cv, float hw, float hl)
        {
            foreach (var slot in Config.Slots)
            {
                // Fixed slots and slots with no component get no visual.
                if (slot.IsFixed || slot.ComponentType == null) continue;
                var (ox, oy) = GetSlotLocalOffset(slot.Position, hw, hl);

                // QTR-8RC: row of 8 IR diodes under the front plate.
                if (slot.ComponentType == "QTR8")
                {
                    cv.FillColor = Color.FromArgb("#8E1B1B");
                    // The QTR8 strip is drawn at fixed front-plate coordinates: 8.74 wide, centred
                    // on X, straddling the front edge at -hl.
                    cv.FillRoundedRectangle(-4.37f, -hl - 1.2f, 8.74f, 2.4f, 0.6f);

                    var readings = Robot.LineReadings;
                    for (int i = 0; i < 8; i++)
                    {
                        // A missing array or a short array reads as 0. A reading of 500 gives
                        // intensity 0.5 and alpha 0.675, while readings of 50 or less show as off.
                        float intensity = readings != null && i < readings.Length
                            ? readings[i] / 1000f : 0f;
                        // The eight diodes are 0.95 apart and centred, running from x = -3.325 to
                        // 3.325.
                        float x = (i - 3.5f) * 0.95f;
                        cv.FillColor = intensity > 0.05f
                            ? IrOnColor.WithAlpha(0.35f + 0.65f * intensity)
                            : IrOffColor;
                        cv.FillEllipse(x - 0.38f, -hl - 0.38f, 0.76f, 0.76f);
                    }
                    // Skipping ahead keeps a QTR8 slot from also being tested as Ultrasonic or IR.
                    continue;
                }

                if (slot.ComponentType == "Ultrasonic")
                {
                    // Transducer pod + pair of transducer eyes, rotated to face outward.
                    cv.SaveState();
                    cv.Translate(ox, oy);
                    // Rotating after the translate turns the pod about its own slot centre, not
                    // the chassis centre.
                    cv.Rotate(SlotFacingDeg(slot.Position));

                    cv.FillColor = Color.FromArgb("#1976D2");
                    cv.FillRoundedRectangle(-4f, -2f, 8f, 4f, 1f);
                    cv.FillColor = Color.FromArgb("#90CAF9");
                    cv.FillEllipse(-3f, -1.5f, 2.5f, 2.5f);
                    cv.FillEllipse(0.5f, -1.5f, 2.5f, 2.5f);

                    cv.RestoreState();
                }
                else if (slot.ComponentType == "IR")
                {
                    // Any IR slot other than FrontLeft, including FrontCenter, shows the
                    // right-hand detector.
                    bool detecting = slot.Position == SlotPosition.FrontLeft
                        ? Robot.IrLeftDetecting : Robot.IrRightDetecting;
                    cv.FillColor = detecting ? IrOnColor : IrOffColor;
                    cv.FillEllipse(ox - 2f, oy - 2f, 4f, 4f);

                    if (detecting)
                    {
                        cv.StrokeColor = IrOnColor.WithAlpha(0.5f);
                        cv.StrokeSize = 0.8f;
                        cv.DrawEllipse(ox - 3f, oy - 3f, 6f, 6f);
                    }
                }
            }
        }

        /// <summary>Local chassis-frame center of each mounted-sensor slot (chassis at origin, front at -Y).</summary>
        private static (float X, float Y) GetSlotLocalOffset(SlotPosition pos, float hw, float hl)
        {
            // With hw 10 and hl 15, FrontLeft lands at (-5.5, -14) and FrontFarLeft at (-10,
            // -10.5). Any other position falls back to the chassis centre.
            const float inset = 1f;   // just inside the front edge
            const float wrap = 0.55f; // fraction of half-width for the front left/right slots
            return pos switch
            {
                SlotPosition.FrontCenter  => (0f, -hl),
                SlotPosition.FrontLeft    => (-hw * wrap, -hl + inset),
                SlotPosition.FrontRight   => (hw * wrap, -hl + inset),
                SlotPosition.FrontFarLeft => (-hw, -hl * 0.7f),
                SlotPosition.FrontFarRight=> (hw, -hl * 0.7f),
                _ => (0f, 0f),
            };
        }

        /// <summary>Outward-facing angle (degrees) for each mounted-sensor slot.</summary>
        private static float SlotFacingDeg(SlotPosition pos) => pos switch
        {
            SlotPosition.FrontFarLeft  => -45f,
            SlotPosition.FrontFarRight => 45f,
            _ => 0f,
        };

        private void DrawSensorBeams(ICanvas cv)
        {
            if (Config == null || Robot == null) return;

            float hw = Config.ChassisWidth / 2;
            float hl = Config.ChassisLength / 2;

            foreach (var slot in Config.Slots)
            {
                if (slot.ComponentType != "Ultrasonic") continue;
                // Only ultrasonic components in positions that RobotConfig.IsSensorSlot accepts
                // get a beam.
                if (!RobotConfig.IsSensorSlot(slot.Position)) continue;

                // Draw a beam cone from each ultrasonic sensor.
                int dist;
                // A slot with no entry of its own in UltrasonicReadings uses the robot-wide
                // UltrasonicDistanceCm.
                if (!Robot.UltrasonicReadings.TryGetValue(slot.Position, out dist))
                    dist = Robot.UltrasonicDistanceCm;
                // The cone is capped at 60 world units while the label keeps the true value, so a
                // reading of 150 draws a 60-long cone labelled "150cm".
                float beamLen = MathF.Min(dist, 60f);

                var (originX, originY) = GetSlotLocalOffset(slot.Position, hw, hl);

                // The chain repeats DrawRobot's robot transform and then the pod's slot translate
                // and rotate, so the cone starts at the pod's eyes.
                cv.SaveState();
                cv.Translate(Robot.X, Robot.Y);
                cv.Rotate((Robot.HeadingRad + MathF.PI / 2) * 180f / MathF.PI);
                cv.Translate(originX, originY);
                cv.Rotate(SlotFacingDeg(slot.Position));

                cv.StrokeColor = UltrasonicBeam.WithAlpha(0.35f);
                cv.StrokeSize = 0.5f;
                // Cone outline from the eyes in the -y (outward) direction.
                cv.DrawLine(0, 0, -beamLen * 0.25f, -beamLen);
                cv.DrawLine(0, 0, beamLen * 0.25f, -beamLen);
                cv.DrawLine(-beamLen * 0.25f, -beamLen, beamLen * 0.25f, -beamLen);

                // Distance label
                cv.FontSize = 4f;
                cv.FontColor = UltrasonicBeam;
                // The label box is 16 wide, centred on the axis, and placed 6 units past the end
                // of the cone.
                cv.DrawString($"{dist}cm",
                    -8, -beamLen - 6, 16, 5,
                    HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);

                cv.RestoreState();
            }
        }

        private void DrawHUD(ICanvas cv, RectF dirty)
        {
            float w = 320;
            float h = 30;
            // The 320x30 panel sits 10 px in from the right and top of the dirty rectangle.
            float x = dirty.Width - w - 10;
            float y = 10;

            cv.FillColor = HudBg.WithAlpha(0.85f);
            cv.FillRoundedRectangle(x, y, w, h, 8);

            cv.FontSize = 12f;
            cv.FontColor = HudText;

            string timeStr = $"{ElapsedSeconds:F1}s";
            string distStr = $"{Robot.TotalDistanceCm:F0}cm";
            // With a goal this produces a line like "T: 12.3s  |  D: 45cm  |  GOAL!", and the
            // status part is left out when StatusText is empty.
            string line = $"T: {timeStr}" + "  |  " + $"D: {distStr}";
            if (!string.IsNullOrEmpty(StatusText))
                line += "  |  " + StatusText;

            cv.DrawString(line, x + 10, y, w - 20, h,
                HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds);
        }
    }
}
