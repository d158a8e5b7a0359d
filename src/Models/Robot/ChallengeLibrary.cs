/*
 * Builds the fixed set of robot challenges and the arenas they run in, entirely from hard-coded
 * data. GetAll creates the ten challenge definitions, and each one names an arena by the string in
 * its ArenaId. GetArena turns that string back into a freshly built Arena, so the ids in the arena
 * switch and in the challenges must match. Each challenge and arena factory calls the circuit,
 * config and curve helpers below to fill its component counts, sensor slots and line segments.
 * Every method builds new objects on each call, so callers can change what they get without
 * affecting later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;

namespace CylaRex.Models.Robot
{
    // ═══════════════════════════════════════════════════════════
    //  Challenge Library — ready-to-use challenges
    // ═══════════════════════════════════════════════════════════
    public static class ChallengeLibrary
    {
        /// <summary>
        /// Returns a new list on every call, grouped by category and ordered by rising Difficulty
        /// within each group (1 to 3 in this data). Adding a challenge means writing its factory
        /// and adding the call here. If it uses a new ArenaId, a matching case must also go in
        /// GetArena.
        /// </summary>
        public static List<Challenge> GetAll()
        {
            // The order here is the order callers see. Nothing sorts the list afterwards, so
            // moving an entry moves it in any list built from this result.
            return new List<Challenge>
            {
                // ── BASIC MOVEMENT ──
                DriveForward(),
                DriveAndReturn(),
                DriveSquare(),

                // ── LINE FOLLOWING ──
                StraightLine(),
                CurvedLine(),
                ZigZagLine(),

                // ── OBSTACLE AVOIDANCE ──
                SingleObstacle(),
                ObstacleCourse(),

                // ── MIXED / ADVANCED ──
                LineAndObstacle(),
                MazeChallenge(),
            };
        }

        // ── ARENA BUILDER ─────────────────────────────────────
        public static Arena GetArena(string arenaId)
        {
            // Maps an arena id to a newly constructed arena. The discard arm also matches null, so
            // an unknown or null id silently falls back to the small empty arena instead of
            // throwing. A misspelled ArenaId in a challenge therefore shows the wrong arena rather
            // than failing.
            return arenaId switch
            {
                "empty_small" => EmptySmall(),
                "empty_large" => EmptyLarge(),
                "straight_line" => StraightLineArena(),
                "curved_line" => CurvedLineArena(),
                "zigzag_line" => ZigZagLineArena(),
                "single_obstacle" => SingleObstacleArena(),
                "obstacle_course" => ObstacleCourseArena(),
                "line_obstacle" => LineAndObstacleArena(),
                "maze" => MazeArena(),
                _ => EmptySmall()
            };
        }

        // ═══════════════════════════════════════════════════════
        //  BASIC MOVEMENT CHALLENGES
        // ═══════════════════════════════════════════════════════

        private static Challenge DriveForward() => new()
        {
            Id = "basic_forward",
            Title = "Drive Forward",
            TitleAr = "\u0627\u0645\u0634\u064a \u0644\u0644\u0623\u0645\u0627\u0645",
            Description = "Drive the robot forward to reach the green zone.",
            DescAr = "\u062D\u0631\u0651\u0643 \u0627\u0644\u0631\u0648\u0628\u0648\u062A \u0644\u0644\u0623\u0645\u0627\u0645 \u062D\u062A\u0649 \u064A\u0648\u0635\u0644 \u0644\u0644\u0645\u0646\u0637\u0642\u0629 \u0627\u0644\u062E\u0636\u0631\u0627\u0621.",
            Category = ChallengeCategory.BasicMovement,
            Difficulty = 1,
            ArenaId = "empty_small",
            Goals = new() { new GoalCondition { Type = GoalType.ReachGoalZone } },
            HintText = "Use two Motor Control blocks: both Forward at speed 200.",
            HintAr = "\u0627\u0633\u062A\u062E\u062F\u0645 \u0628\u0644\u0648\u0643\u064A\u0646 Motor Control: \u0627\u0644\u0627\u062A\u0646\u064A\u0646 Forward \u0628\u0633\u0631\u0639\u0629 200.",
            TimeLimitSeconds = 30,
            XpReward = 30,
            RequiredCircuitComponents = BasicMovementCircuit()
        };

        /// <summary>
        /// Has two goals, reaching the zone and a DriveDistance of 80 that matches the 80 cm in the
        /// description. It runs in the large arena, whose goal zone sits at the bottom (y 160 to
        /// 190) around the start point (100, 180), so the robot has to come back to where it began.
        /// </summary>
        private static Challenge DriveAndReturn() => new()
        {
            Id = "basic_return",
            Title = "Drive & Return",
            TitleAr = "\u0631\u0648\u062D \u0648\u0627\u0631\u062C\u0639",
            Description = "Drive forward 80 cm, then reverse back to the start zone.",
            DescAr = "\u0627\u0645\u0634\u064A 80 \u0633\u0645 \u0644\u0644\u0623\u0645\u0627\u0645\u060C \u0648\u0628\u0639\u062F\u064A\u0646 \u0627\u0631\u062C\u0639 \u0644\u0646\u0642\u0637\u0629 \u0627\u0644\u0628\u062F\u0627\u064A\u0629.",
            Category = ChallengeCategory.BasicMovement,
            Difficulty = 2,
            ArenaId = "empty_large",
            Goals = new() { new GoalCondition { Type = GoalType.ReachGoalZone }, new GoalCondition { Type = GoalType.DriveDistance, Value = 80 } },
            HintText = "Forward → Delay → Backward → Delay → Stop.",
            HintAr = "\u0623\u0645\u0627\u0645 → \u062A\u0623\u062E\u064A\u0631 → \u062E\u0644\u0641 → \u062A\u0623\u062E\u064A\u0631 → \u062A\u0648\u0642\u0641.",
            TimeLimitSeconds = 45,
            XpReward = 50,
            RequiredCircuitComponents = BasicMovementCircuit()
        };

        /// <summary>
        /// Uses a DriveDistance value of 200. The large arena is 200 units wide, so the square's
        /// sides must be well under that to stay inside. The goal zone again surrounds the start,
        /// so the square has to close on its starting point.
        /// </summary>
        private static Challenge DriveSquare() => new()
        {
            Id = "basic_square",
            Title = "Drive a Square",
            TitleAr = "\u0627\u0645\u0634\u064A \u0645\u0631\u0628\u0639",
            Description = "Drive the robot in a square path and return to the start.",
            DescAr = "\u062D\u0631\u0651\u0643 \u0627\u0644\u0631\u0648\u0628\u0648\u062A \u0641\u064A \u0645\u0633\u0627\u0631 \u0645\u0631\u0628\u0639 \u0648\u0627\u0631\u062C\u0639 \u0644\u0646\u0642\u0637\u0629 \u0627\u0644\u0628\u062F\u0627\u064A\u0629.",
            Category = ChallengeCategory.BasicMovement,
            Difficulty = 3,
            ArenaId = "empty_large",
            Goals = new() { new GoalCondition { Type = GoalType.ReachGoalZone }, new GoalCondition { Type = GoalType.DriveDistance, Value = 200 } },
            HintText = "Use a For loop (4 times): Forward → Delay → Turn right → Delay.",
            HintAr = "\u0627\u0633\u062A\u062E\u062F\u0645 For loop (4 \u0645\u0631\u0627\u062A): \u0623\u0645\u0627\u0645 → \u062A\u0623\u062E\u064A\u0631 → \u0644\u0641 \u064A\u0645\u064A\u0646 → \u062A\u0623\u062E\u064A\u0631.",
            TimeLimitSeconds = 60,
            XpReward = 80,
            RequiredCircuitComponents = BasicMovementCircuit()
        };

        // ═══════════════════════════════════════════════════════
        //  LINE FOLLOWING CHALLENGES
        // ═══════════════════════════════════════════════════════

        private static Challenge StraightLine() => new()
        {
            Id = "line_straight",
            Title = "Straight Line",
            TitleAr = "\u062E\u0637 \u0645\u0633\u062A\u0642\u064A\u0645",
            Description = "Follow the straight black line to the end.",
            DescAr = "\u0627\u062A\u0628\u0639 \u0627\u0644\u062E\u0637 \u0627\u0644\u0623\u0633\u0648\u062F \u0627\u0644\u0645\u0633\u062A\u0642\u064A\u0645 \u0644\u062D\u062F \u0627\u0644\u0646\u0647\u0627\u064A\u0629.",
            Category = ChallengeCategory.LineFollowing,
            Difficulty = 1,
            ArenaId = "straight_line",
            Goals = new() { new GoalCondition { Type = GoalType.ReachGoalZone } },
            HintText = "If IR Left sees line → turn left. If IR Right sees line → turn right.",
            HintAr = "\u0644\u0648 IR \u0627\u0644\u064A\u0633\u0627\u0631 \u0634\u0627\u0641 \u0627\u0644\u062E\u0637 → \u0644\u0641 \u0634\u0645\u0627\u0644. \u0644\u0648 IR \u0627\u0644\u064A\u0645\u064A\u0646 \u0634\u0627\u0641 \u0627\u0644\u062E\u0637 → \u0644\u0641 \u064A\u0645\u064A\u0646.",
            TimeLimitSeconds = 45,
            XpReward = 60,
            RequiredCircuitComponents = LineFollowingCircuit(),
            RequiredConfig = LineFollowerConfig()
        };

        /// <summary>
        /// Shares the straight-line challenge's circuit and sensor layout. Only the arena, time
        /// limit and reward differ, which is why the hint says the same logic carries over.
        /// </summary>
        private static Challenge CurvedLine() => new()
        {
            Id = "line_curved",
            Title = "Curved Line",
            TitleAr = "\u062E\u0637 \u0645\u0646\u062D\u0646\u064A",
            Description = "Follow a gentle curved line to the goal.",
            DescAr = "\u0627\u062A\u0628\u0639 \u0627\u0644\u062E\u0637 \u0627\u0644\u0645\u0646\u062D\u0646\u064A \u0628\u0644\u0637\u0641 \u0644\u062D\u062F \u0627\u0644\u0647\u062F\u0641.",
            Category = ChallengeCategory.LineFollowing,
            Difficulty = 2,
            ArenaId = "curved_line",
            Goals = new() { new GoalCondition { Type = GoalType.ReachGoalZone } },
            HintText = "Use the same logic as straight line — the curve is gentle.",
            HintAr = "\u0627\u0633\u062A\u062E\u062F\u0645 \u0646\u0641\u0633 \u0627\u0644\u0645\u0646\u0637\u0642 — \u0627\u0644\u0645\u0646\u062D\u0646\u0649 \u0644\u0637\u064A\u0641.",
            TimeLimitSeconds = 60,
            XpReward = 80,
            RequiredCircuitComponents = LineFollowingCircuit(),
            RequiredConfig = LineFollowerConfig()
        };

        /// <summary>
        /// Has the longest time limit of the line-following group (90 s). Its arena is a chain of
        /// straight segments meeting at sharp angles, unlike the smooth generated curve.
        /// </summary>
        private static Challenge ZigZagLine() => new()
        {
            Id = "line_zigzag",
            Title = "Zig-Zag Line",
            TitleAr = "\u062E\u0637 \u0645\u062A\u0639\u0631\u062C",
            Description = "Follow a zig-zag line with sharp corners.",
            DescAr = "\u0627\u062A\u0628\u0639 \u062E\u0637 \u0645\u062A\u0639\u0631\u062C \u0628\u0632\u0648\u0627\u064A\u0627 \u062D\u0627\u062F\u0629.",
            Category = ChallengeCategory.LineFollowing,
            Difficulty = 3,
            ArenaId = "zigzag_line",
            Goals = new() { new GoalCondition { Type = GoalType.ReachGoalZone } },
            HintText = "Slow down — use lower motor speed for sharp turns.",
            HintAr = "\u0647\u062F\u0651\u064A \u0627\u0644\u0633\u0631\u0639\u0629 — \u0627\u0633\u062A\u062E\u062F\u0645 \u0633\u0631\u0639\u0629 \u0623\u0642\u0644 \u0639\u0646\u062F \u0627\u0644\u0632\u0648\u0627\u064A\u0627.",
            TimeLimitSeconds = 90,
            XpReward = 100,
            RequiredCircuitComponents = LineFollowingCircuit(),
            RequiredConfig = LineFollowerConfig()
        };

        // ═══════════════════════════════════════════════════════
        //  OBSTACLE AVOIDANCE CHALLENGES
        // ═══════════════════════════════════════════════════════

        private static Challenge SingleObstacle() => new()
        {
            Id = "obs_single",
            Title = "Avoid the Box",
            TitleAr = "\u062A\u0641\u0627\u062F\u0649 \u0627\u0644\u0635\u0646\u062F\u0648\u0642",
            Description = "Drive forward, avoid the box, and reach the goal.",
            DescAr = "\u0627\u0645\u0634\u064A \u0644\u0644\u0623\u0645\u0627\u0645\u060C \u062A\u0641\u0627\u062F\u0649 \u0627\u0644\u0635\u0646\u062F\u0648\u0642\u060C \u0648\u0648\u0635\u0644 \u0644\u0644\u0647\u062F\u0641.",
            Category = ChallengeCategory.ObstacleAvoidance,
            Difficulty = 1,
            ArenaId = "single_obstacle",
            Goals = new() { new() { Type = GoalType.ReachGoalZone }, new() { Type = GoalType.AvoidObstacles } },
            HintText = "If Ultrasonic < 20 → turn right → continue forward.",
            HintAr = "\u0644\u0648 Ultrasonic < 20 → \u0644\u0641 \u064A\u0645\u064A\u0646 → \u0643\u0645\u0651\u0644 \u0623\u0645\u0627\u0645.",
            TimeLimitSeconds = 45,
            XpReward = 70,
            RequiredCircuitComponents = ObstacleAvoidanceCircuit(),
            RequiredConfig = ObstacleAvoiderConfig()
        };

        /// <summary>
        /// Places four obstacles in a 200×200 arena, against one in the single-obstacle challenge.
        /// The goal zone is at the opposite corner from the start (30, 180), so the robot cannot
        /// get there by driving straight ahead.
        /// </summary>
        private static Challenge ObstacleCourse() => new()
        {
            Id = "obs_course",
            Title = "Obstacle Course",
            TitleAr = "\u0645\u0633\u0627\u0631 \u0627\u0644\u0639\u0648\u0627\u0626\u0642",
            Description = "Navigate through multiple obstacles to reach the goal.",
            DescAr = "\u0627\u062A\u0646\u0642\u0644 \u0628\u064A\u0646 \u0627\u0644\u0639\u0648\u0627\u0626\u0642 \u0627\u0644\u0645\u062A\u0639\u062F\u062F\u0629 \u0648\u0648\u0635\u0644 \u0644\u0644\u0647\u062F\u0641.",
            Category = ChallengeCategory.ObstacleAvoidance,
            Difficulty = 3,
            ArenaId = "obstacle_course",
            Goals = new() { new() { Type = GoalType.ReachGoalZone }, new() { Type = GoalType.AvoidObstacles } },
            HintText = "Use a While loop: while Ultrasonic < 30 → turn, then drive forward.",
            HintAr = "\u0627\u0633\u062A\u062E\u062F\u0645 While loop: \u0637\u0627\u0644\u0645\u0627 Ultrasonic < 30 → \u0644\u0641\u060C \u0648\u0628\u0639\u062F\u064A\u0646 \u0627\u0645\u0634\u064A.",
            TimeLimitSeconds = 90,
            XpReward = 120,
            RequiredCircuitComponents = ObstacleAvoidanceCircuit(),
            RequiredConfig = ObstacleAvoiderConfig()
        };

        // ═══════════════════════════════════════════════════════
        //  MIXED CHALLENGES
        // ═══════════════════════════════════════════════════════

        private static Challenge LineAndObstacle() => new()
        {
            Id = "mixed_line_obs",
            Title = "Line + Obstacle",
            TitleAr = "\u062E\u0637 + \u0639\u0627\u0626\u0642",
            Description = "Follow the line, but watch out for an obstacle on the path.",
            DescAr = "\u0627\u062A\u0628\u0639 \u0627\u0644\u062E\u0637\u060C \u0628\u0633 \u062E\u0644\u064A \u0628\u0627\u0644\u0643 \u0645\u0646 \u0627\u0644\u0639\u0627\u0626\u0642 \u0641\u064A \u0627\u0644\u0637\u0631\u064A\u0642.",
            Category = ChallengeCategory.Mixed,
            Difficulty = 3,
            ArenaId = "line_obstacle",
            Goals = new() { new() { Type = GoalType.ReachGoalZone }, new() { Type = GoalType.AvoidObstacles } },
            HintText = "Combine line-following logic with ultrasonic obstacle check.",
            HintAr = "\u0627\u062F\u0645\u062C \u0645\u0646\u0637\u0642 \u062A\u062A\u0628\u0639 \u0627\u0644\u062E\u0637 \u0645\u0639 \u0641\u062D\u0635 \u0627\u0644\u0639\u0648\u0627\u0626\u0642 \u0628\u0627\u0644\u0640 Ultrasonic.",
            TimeLimitSeconds = 90,
            XpReward = 150,
            RequiredCircuitComponents = FullSensorCircuit(),
            RequiredConfig = FullSensorConfig()
        };

        /// <summary>
        /// Only ReachGoalZone is listed, so unlike the other obstacle challenges no AvoidObstacles
        /// goal is attached. It reuses the single-ultrasonic circuit and config, so the robot has
        /// only a front-centre sensor for following walls.
        /// </summary>
        private static Challenge MazeChallenge() => new()
        {
            Id = "mixed_maze",
            Title = "Simple Maze",
            TitleAr = "\u0645\u062A\u0627\u0647\u0629 \u0628\u0633\u064A\u0637\u0629",
            Description = "Navigate through a simple maze to reach the exit.",
            DescAr = "\u0627\u062A\u0646\u0642\u0644 \u0641\u064A \u0645\u062A\u0627\u0647\u0629 \u0628\u0633\u064A\u0637\u0629 \u0648\u0648\u0635\u0644 \u0644\u0644\u062E\u0631\u0648\u062C.",
            Category = ChallengeCategory.Mixed,
            Difficulty = 3,
            ArenaId = "maze",
            Goals = new() { new() { Type = GoalType.ReachGoalZone } },
            HintText = "Wall-following algorithm: keep the right wall close.",
            HintAr = "\u062E\u0648\u0627\u0631\u0632\u0645\u064A\u0629 \u062A\u062A\u0628\u0639 \u0627\u0644\u062C\u062F\u0627\u0631: \u062E\u0644\u064A \u0627\u0644\u062C\u062F\u0627\u0631 \u0627\u0644\u064A\u0645\u064A\u0646 \u0642\u0631\u064A\u0628 \u0645\u0646\u0643.",
            TimeLimitSeconds = 120,
            XpReward = 200,
            RequiredCircuitComponents = ObstacleAvoidanceCircuit(),
            RequiredConfig = ObstacleAvoiderConfig()
        };

        // ═══════════════════════════════════════════════════════
        //  CIRCUIT HELPERS
        // ═══════════════════════════════════════════════════════

        static Dictionary<string, int> BasicMovementCircuit() => new()
        {
            ["ArduinoComponent"] = 1,
            ["L298DriverComponent"] = 1,
            ["DcMotorComponent"] = 2,
            ["Battery9VComponent"] = 1
        };

        /// <summary>
        /// Component counts keyed by component type name, with the same base as
        /// BasicMovementCircuit plus two infrared sensors. The two sensors match the two IR slots
        /// set in LineFollowerConfig.
        /// </summary>
        static Dictionary<string, int> LineFollowingCircuit() => new()
        {
            ["ArduinoComponent"] = 1,
            ["L298DriverComponent"] = 1,
            ["DcMotorComponent"] = 2,
            ["InfraredComponent"] = 2,
            ["Battery9VComponent"] = 1
        };

        /// <summary>
        /// The movement base plus one ultrasonic sensor, matching the single front-centre slot in
        /// ObstacleAvoiderConfig.
        /// </summary>
        static Dictionary<string, int> ObstacleAvoidanceCircuit() => new()
        {
            ["ArduinoComponent"] = 1,
            ["L298DriverComponent"] = 1,
            ["DcMotorComponent"] = 2,
            ["UltrasonicComponent"] = 1,
            ["Battery9VComponent"] = 1
        };

        /// <summary>
        /// The union of the line-following and obstacle circuits: the movement base plus two
        /// infrared sensors and one ultrasonic sensor. It is paired with FullSensorConfig.
        /// </summary>
        static Dictionary<string, int> FullSensorCircuit() => new()
        {
            ["ArduinoComponent"] = 1,
            ["L298DriverComponent"] = 1,
            ["DcMotorComponent"] = 2,
            ["InfraredComponent"] = 2,
            ["UltrasonicComponent"] = 1,
            ["Battery9VComponent"] = 1
        };

        // ═══════════════════════════════════════════════════════
        //  ROBOT CONFIG HELPERS
        // ═══════════════════════════════════════════════════════

        static RobotConfig LineFollowerConfig()
        {
            // Starts from a default RobotConfig. The lines below depend on its constructor already
            // having made a slot for each position they look up.
            var c = new RobotConfig { Name = "Line Follower" };
            // First throws InvalidOperationException if no slot has this position, so a config
            // without a FrontLeft slot would make GetAll throw. Slots store the short tags "IR"
            // and "Ultrasonic", not the circuit dictionaries' "...Component" keys.
            c.Slots.First(s => s.Position == SlotPosition.FrontLeft).ComponentType = "IR";
            c.Slots.First(s => s.Position == SlotPosition.FrontRight).ComponentType = "IR";
            // The other slots keep whatever the default config gave them. Only the named front
            // positions are filled in.
            return c;
        }

        /// <summary>
        /// Fills only the front-centre slot. Because ChallengeLibrary shares this helper, the
        /// single-obstacle, obstacle-course and maze challenges all get this same layout.
        /// </summary>
        static RobotConfig ObstacleAvoiderConfig()
        {
            var c = new RobotConfig { Name = "Obstacle Avoider" };
            // Same lookup rule as above: a config lacking a FrontCenter slot makes First throw.
            c.Slots.First(s => s.Position == SlotPosition.FrontCenter).ComponentType = "Ultrasonic";
            return c;
        }

        /// <summary>
        /// Combines the two layouts: ultrasonic in the centre and IR on both front corners, for the
        /// challenge that needs line and obstacle sensing together.
        /// </summary>
        static RobotConfig FullSensorConfig()
        {
            var c = new RobotConfig { Name = "Full Sensor Bot" };
            // Three separate First lookups, each needing its position to exist. Order does not
            // matter because each writes a different slot.
            c.Slots.First(s => s.Position == SlotPosition.FrontCenter).ComponentType = "Ultrasonic";
            c.Slots.First(s => s.Position == SlotPosition.FrontLeft).ComponentType = "IR";
            c.Slots.First(s => s.Position == SlotPosition.FrontRight).ComponentType = "IR";
            return c;
        }

        // ═══════════════════════════════════════════════════════
        //  ARENA DEFINITIONS
        // ═══════════════════════════════════════════════════════

        static Arena EmptySmall() => new()
        {
            Id = "empty_small", Name = "Small Arena",
            Width = 150, Height = 150,
            StartX = 75, StartY = 130, StartHeadingRad = -MathF.PI / 2,
            GoalZone = new RectF(55, 10, 40, 30)
        };

        /// <summary>
        /// Every arena starts with heading -π/2. In DifferentialDrive.Step, Y changes by
        /// linear·sin(heading)·dt, and sin(-π/2) = -1, so driving forward lowers Y toward the top
        /// of the arena. Step normalises the heading into [0, 2π), so after the first step it reads
        /// 3π/2 rather than -π/2.
        /// </summary>
        static Arena EmptyLarge() => new()
        {
            Id = "empty_large", Name = "Large Arena",
            Width = 200, Height = 200,
            StartX = 100, StartY = 180, StartHeadingRad = -MathF.PI / 2,
            GoalZone = new RectF(80, 160, 40, 30)
        };

        /// <summary>
        /// RectF takes (x, y, width, height), so the goal spans x 55 to 95 and y 10 to 40. The
        /// single line runs along x = 75, from just ahead of the start (y 170) to y 30, which ends
        /// inside the goal zone.
        /// </summary>
        static Arena StraightLineArena() => new()
        {
            Id = "straight_line", Name = "Straight Line",
            Width = 150, Height = 200,
            StartX = 75, StartY = 180, StartHeadingRad = -MathF.PI / 2,
            GoalZone = new RectF(55, 10, 40, 30),
            Lines = new() { new LineSegment { X1 = 75, Y1 = 170, X2 = 75, Y2 = 30, Thickness = 2.5f } }
        };

        /// <summary>
        /// The curve goes from (40, 170) to (160, 20) in 12 segments. BuildCurve puts its control
        /// point at the midpoint pushed 50 right, (150, 95), so the line bows right before reaching
        /// (160, 20) inside the goal zone (x 140 to 180, y 10 to 40).
        /// </summary>
        static Arena CurvedLineArena() => new()
        {
            Id = "curved_line", Name = "Curved Line",
            Width = 200, Height = 200,
            StartX = 40, StartY = 180, StartHeadingRad = -MathF.PI / 2,
            GoalZone = new RectF(140, 10, 40, 30),
            Lines = BuildCurve(40, 170, 160, 20, 12)
        };

        /// <summary>
        /// Each segment starts exactly where the previous one ended, so the line is unbroken from
        /// (30, 170) to (160, 30). That end point lies inside the goal zone spanning x 140 to 180
        /// and y 10 to 40.
        /// </summary>
        static Arena ZigZagLineArena() => new()
        {
            Id = "zigzag_line", Name = "Zig-Zag",
            Width = 200, Height = 200,
            StartX = 30, StartY = 180, StartHeadingRad = -MathF.PI / 2,
            GoalZone = new RectF(140, 10, 40, 30),
            Lines = new()
            {
                new() { X1=30, Y1=170, X2=30, Y2=140, Thickness=2.5f },
                new() { X1=30, Y1=140, X2=100, Y2=120, Thickness=2.5f },
                new() { X1=100, Y1=120, X2=40, Y2=90, Thickness=2.5f },
                new() { X1=40, Y1=90, X2=120, Y2=60, Thickness=2.5f },
                new() { X1=120, Y1=60, X2=160, Y2=30, Thickness=2.5f },
            }
        };

        /// <summary>
        /// One box between the start at (75, 180) and the goal zone at the top, placed to sit along
        /// the straight path between them.
        /// </summary>
        static Arena SingleObstacleArena() => new()
        {
            Id = "single_obstacle", Name = "Single Obstacle",
            Width = 150, Height = 200,
            StartX = 75, StartY = 180, StartHeadingRad = -MathF.PI / 2,
            GoalZone = new RectF(55, 10, 40, 30),
            Obstacles = new() { new() { X = 60, Y = 90, Width = 30, Height = 20 } }
        };

        /// <summary>
        /// The third obstacle sets IsCircle, so this arena mixes box and circle shapes. The others
        /// leave the flag at its default.
        /// </summary>
        static Arena ObstacleCourseArena() => new()
        {
            Id = "obstacle_course", Name = "Obstacle Course",
            Width = 200, Height = 200,
            StartX = 30, StartY = 180, StartHeadingRad = -MathF.PI / 2,
            GoalZone = new RectF(150, 10, 40, 30),
            Obstacles = new()
            {
                new() { X = 50, Y = 140, Width = 30, Height = 20 },
                new() { X = 120, Y = 110, Width = 25, Height = 25, IsCircle = true },
                new() { X = 40, Y = 70, Width = 35, Height = 15 },
                new() { X = 130, Y = 40, Width = 20, Height = 20 },
            }
        };

        /// <summary>
        /// The three joined segments run up from (40, 170), across at y = 100, then up to (160, 30)
        /// inside the goal zone. The circle is placed at the horizontal run, so a pure line
        /// follower meets it on the way.
        /// </summary>
        static Arena LineAndObstacleArena() => new()
        {
            Id = "line_obstacle", Name = "Line + Obstacle",
            Width = 200, Height = 200,
            StartX = 40, StartY = 180, StartHeadingRad = -MathF.PI / 2,
            GoalZone = new RectF(140, 10, 40, 30),
            Lines = new()
            {
                new() { X1=40, Y1=170, X2=40, Y2=100, Thickness=2.5f },
                new() { X1=40, Y1=100, X2=160, Y2=100, Thickness=2.5f },
                new() { X1=160, Y1=100, X2=160, Y2=30, Thickness=2.5f },
            },
            Obstacles = new() { new() { X = 80, Y = 85, Width = 25, Height = 25, IsCircle = true } }
        };

        /// <summary>
        /// Walls are modelled as thin obstacles, 4 units thick, rather than as a separate wall
        /// type. The start (20, 180) is in the lower-left corner and the 30×30 goal zone is in the
        /// upper-right corner.
        /// </summary>
        static Arena MazeArena() => new()
        {
            Id = "maze", Name = "Simple Maze",
            Width = 200, Height = 200,
            StartX = 20, StartY = 180, StartHeadingRad = -MathF.PI / 2,
            GoalZone = new RectF(160, 10, 30, 30),
            Obstacles = new()
            {
                // Horizontal walls
                new() { X=40, Y=150, Width=120, Height=4 },
                new() { X=0, Y=110, Width=100, Height=4 },
                new() { X=60, Y=70, Width=140, Height=4 },
                new() { X=0, Y=35, Width=130, Height=4 },
                // Vertical walls
                new() { X=40, Y=110, Width=4, Height=40 },
                new() { X=160, Y=70, Width=4, Height=40 },
            }
        };

        // ═══════════════════════════════════════════════════════
        //  CURVE HELPER
        // ═══════════════════════════════════════════════════════

        static List<LineSegment> BuildCurve(float startX, float startY, float endX, float endY, int segments)
        {
            // The curve is returned as a list of straight LineSegments. If segments is zero or
            // negative the loop never runs and the list is empty, with no division by zero.
            var lines = new List<LineSegment>();
            // The control point is the midpoint of start and end moved 50 units along +x. Because
            // the offset is always toward +x, the bow always goes the same way whatever the end
            // points are.
            float controlX = (startX + endX) / 2 + 50;
            // Keeping the control point's Y at the midpoint means the bend comes only from the x
            // offset.
            float controlY = (startY + endY) / 2;
            // Each pass turns one parameter interval [i/n, (i+1)/n] into one segment.
            for (int i = 0; i < segments; i++)
            {
                // The cast to float happens before the division. Without it, integer division
                // would make t1 zero for every i below segments.
                float t1 = (float)i / segments;
                // t2 for one pass equals t1 for the next, so consecutive segments share end points
                // exactly and the drawn line has no gaps. The last pass reaches t = 1, which is
                // the end point.
                float t2 = (float)(i + 1) / segments;
                float x1 = Bezier(startX, controlX, endX, t1);
                float y1 = Bezier(startY, controlY, endY, t1);
                float x2 = Bezier(startX, controlX, endX, t2);
                float y2 = Bezier(startY, controlY, endY, t2);
                // Every generated segment gets the same 2.5 thickness as the hand-written line
                // arenas.
                lines.Add(new LineSegment { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Thickness = 2.5f });
            }
            // For n segments the result has n entries, starting at (startX, startY) and ending at
            // (endX, endY).
            return lines;
        }

        /// <summary>
        /// Evaluates one coordinate of a quadratic Bézier curve, so it is called once for x and
        /// once for y with the same t.
        /// </summary>
        static float Bezier(float p0, float p1, float p2, float t)
        {
            float u = 1 - t;
            // This is (1−t)²·p0 + 2(1−t)t·p1 + t²·p2. At t = 0 it returns p0 and at t = 1 it
            // returns p2. For the curved arena's x values (40, 150, 160) at t = 0.5 it gives
            // 0.25·40 + 0.5·150 + 0.25·160 = 125.
            return u * u * p0 + 2 * u * t * p1 + t * t * p2;
        }
    }
}
