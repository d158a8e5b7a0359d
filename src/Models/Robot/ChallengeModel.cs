/*
 * Plain data classes that describe a robot challenge and the arena it runs in, with distances in
 * centimetres. A Challenge holds its text in two languages, along with goals, limits and reward,
 * and either names an arena through ArenaId or carries its own CustomArena. An Arena's Width and
 * Height, Lines and Obstacles are what ArenaSensorReader reads for line sensing, ultrasonic
 * raycasts and collision resolution.
 */
using Microsoft.Maui.Graphics;

namespace CylaRex.Models.Robot
{
    /// <summary>
    /// A challenge definition that the student must satisfy via sensor/motor code.
    /// </summary>
    public class Challenge
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string TitleAr { get; set; } = "";
        public string Description { get; set; } = "";
        public string DescAr { get; set; } = "";
        public ChallengeCategory Category { get; set; }
        public int Difficulty { get; set; } = 1; // 1-5 stars
        public string ArenaId { get; set; } = "";
        /// <summary>
        /// The list is empty by default, and this class does not evaluate goals itself.
        /// </summary>
        public List<GoalCondition> Goals { get; set; } = new();
        public string HintText { get; set; } = "";
        public string HintAr { get; set; } = "";
        public int TimeLimitSeconds { get; set; } = 60;
        public int XpReward { get; set; } = 50;
        /// <summary>Required robot hardware configuration for this challenge.</summary>
        public RobotConfig? RequiredConfig { get; set; }
        /// <summary>Required circuit components: key=component type name, value=min count.</summary>
        public Dictionary<string, int> RequiredCircuitComponents { get; set; } = new();
        /// <summary>Custom config variant id ("basic"/"uno"/"mega" for custom challenges only).</summary>
        public string CustomConfigChoice { get; set; } = "basic";
        /// <summary>True if this challenge was created by a PRO user.</summary>
        public bool IsCustom { get; set; }
        /// <summary>Custom arena for PRO-created challenges.</summary>
        public Arena? CustomArena { get; set; }
    }

    /// <summary>A single goal condition that must be met for challenge completion.</summary>
    public class GoalCondition
    {
        public GoalType Type { get; set; }
        public float Value { get; set; }  // threshold / target value
        public float Tolerance { get; set; }
    }

    /// <summary>Defines an arena's static layout (lines, obstacles, start position).</summary>
    public class Arena
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Width and Height bound the arena from 0 on each axis; ArenaSensorReader treats them as
        /// outer walls for raycasts and clamps the robot centre inside them.
        /// </summary>
        public float Width { get; set; } = 200f;   // cm
        public float Height { get; set; } = 200f;  // cm
        public float StartX { get; set; }
        public float StartY { get; set; }
        /// <summary>
        /// The collision code in ArenaSensorReader takes headings in radians, and a heading of 0
        /// lays the chassis length along +x.
        /// </summary>
        public float StartHeadingRad { get; set; }
        public RectF? GoalZone { get; set; }        // optional target rectangle
        public List<LineSegment> Lines { get; set; } = new();
        public List<ArenaObstacle> Obstacles { get; set; } = new();
    }

    /// <summary>A straight line segment on the ground for TCRT5000 line following.</summary>
    public class LineSegment
    {
        public float X1 { get; set; }
        public float Y1 { get; set; }
        public float X2 { get; set; }
        public float Y2 { get; set; }
        /// <summary>
        /// Half this width is the on-line tolerance in IsOverLine and DistanceOutsideLine, so the
        /// default of 2 matches points within 1 cm of the centre line.
        /// </summary>
        public float Thickness { get; set; } = 2f;  // line width in cm
        /// <summary>Per-segment CSS color (e.g. "#FF5252"). Null = arena default.</summary>
        public string? ColorHex { get; set; }
    }

    /// <summary>An obstacle block in the arena — used by ultrasonic challenges.</summary>
    public class ArenaObstacle
    {
        /// <summary>
        /// X and Y are the top-left corner: every check spans rectangles from X to X + Width and
        /// from Y to Y + Height.
        /// </summary>
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        /// <summary>When true the obstacle is treated as a circle of diameter Width.</summary>
        public bool IsCircle { get; set; }
    }
}
