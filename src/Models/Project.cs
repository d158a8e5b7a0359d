/*
 * Defines the serializable shape of a saved circuit project and the small enum helpers around it.
 * Project gathers components, wires, drawing strokes, text notes, code as text and as blocks,
 * canvas pan and zoom, optional challenge links and a robot hardware snapshot. Each part is a flat
 * type with public setters and defaults, so a JSON serializer can fill it. SkillLevels adds
 * extension methods that map each SkillLevel to a stable id, an Arabic label and a theme token
 * key, and Parse turns an id back into a level.
 */
using CylaRex.Models.Robot;
using CylaRex.Engine;

namespace CylaRex.Models
{
    /// <summary>
    /// Serializable snapshot of a complete circuit project.
    /// </summary>
    public class Project
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string; a deserializer that sets Id replaces it with
        /// the saved one.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "مشروع جديد";
        /// <summary>
        /// This is local time from DateTime.Now, taken when the object is constructed.
        /// </summary>
        public DateTime LastModified { get; set; } = DateTime.Now;

        // Circuit data
        public List<SavedComponent> Components { get; set; } = new();
        /// <summary>
        /// Lists default to empty rather than null, so a saved file that omits them still yields
        /// collections that can be iterated.
        /// </summary>
        public List<SavedWire> Wires { get; set; } = new();
        public List<SavedStroke> Annotations { get; set; } = new();
        public List<SavedText> TextAnnotations { get; set; } = new();

        // Code
        public string? CodeText { get; set; }
        public List<CodeBlock> CodeBlocks { get; set; } = new();
        public List<string> ElseAdded { get; set; } = new();

        // Notes
        public string Notes { get; set; } = "";

        // Canvas view state
        public float PanX { get; set; }
        public float PanY { get; set; }
        /// <summary>
        /// Zoom defaults to 1, the unscaled view, and the pan offsets default to 0.
        /// </summary>
        public float Zoom { get; set; } = 1f;

        // Challenge metadata
        public string? ChallengeId { get; set; }
        public string? ChallengeTitle { get; set; }

        // Preview screenshot (file path)
        public string? ScreenshotPath { get; set; }

        /// <summary>Robot hardware snapshot at time of save (for resume).</summary>
        public RobotConfig? RobotConfig { get; set; }
    }

    public class SavedComponent
    {
        /// <summary>Persisted component type key.</summary>
        public string Type { get; set; } = "";
        public float X { get; set; }
        public float Y { get; set; }
        public int LedColor { get; set; }
        public int ResistorValueIndex { get; set; }
        public int PotValue { get; set; }
        public int SmokeValue { get; set; }
        public int LightValue { get; set; }
        public int ObstacleValue { get; set; }
        public int ObstacleSurface { get; set; }
        public int DhtTemp { get; set; }
        public int DhtHumidity { get; set; }
        public int BatteryVoltage { get; set; }
        public float LcdFontSize { get; set; } = 18f;
        public string LcdFontColor { get; set; } = "#44EE44";
        public float QtrOffset { get; set; } = 0f;
        // QTR-8RC analog vs digital mode. Default false so saved projects
        // without the flag load as digital.
        public bool QtrAnalog { get; set; } = false;
        /// <summary>
        /// Board type key. Empty/null on old projects.
        /// </summary>
        public string? Board { get; set; }
    }

    public class SavedWire
    {
        /// <summary>
        /// Wire endpoints are stored as integers plus pin names, and this class does not validate
        /// either.
        /// </summary>
        public int SrcIdx { get; set; }
        public int TgtIdx { get; set; }
        public string SrcPin { get; set; } = "";
        public string TgtPin { get; set; } = "";
        public string Color { get; set; } = "#4FC3F7";
        public int Routing { get; set; }
        /// <summary>
        /// BendX and BendY stay null when no bend point was saved.
        /// </summary>
        public float? BendX { get; set; }
        public float? BendY { get; set; }
        /// <summary>Custom routing waypoints: list of [x, y] pairs in canvas coordinates.</summary>
        public List<float[]>? WaypointsXY { get; set; }
    }

    public class SavedStroke
    {
        public List<float[]> Points { get; set; } = new();
        public string Color { get; set; } = "#FFFF00";
        public float Thickness { get; set; } = 4f;
    }

    public class SavedText
    {
        public float X { get; set; }
        public float Y { get; set; }
        public string Text { get; set; } = "";
        public string Color { get; set; } = "#FFFF00";
        public float FontSize { get; set; } = 14f;
    }

    /// <summary>Comprehension quiz performance level. Each level maps to a
    /// theme token key via <see cref="SkillLevels.TokenKey"/>.</summary>
    public enum SkillLevel
    {
        Beginner,
        Intermediate,
        Advanced
    }

    public static class SkillLevels
    {
        /// <summary>
        /// Lists the levels in enum order, starting with Beginner.
        /// </summary>
        public static readonly SkillLevel[] All =
        {
            SkillLevel.Beginner,
            SkillLevel.Intermediate,
            SkillLevel.Advanced,
        };

        /// <summary>
        /// The discard arm maps Advanced and any value outside the three named ones to "advanced";
        /// NameAr and TokenKey use the same fallback.
        /// </summary>
        public static string Id(this SkillLevel level) => level switch
        {
            SkillLevel.Beginner     => "beginner",
            SkillLevel.Intermediate => "intermediate",
            _                       => "advanced",
        };

        public static string NameAr(this SkillLevel level) => level switch
        {
            SkillLevel.Beginner     => "مبتدئ",
            SkillLevel.Intermediate => "متوسط",
            _                       => "متقدم",
        };

        public static string TokenKey(this SkillLevel level) => level switch
        {
            SkillLevel.Beginner     => "Led",
            SkillLevel.Intermediate => "Teal",
            _                       => "Copper",
        };

        /// <summary>
        /// Appends "Soft" to the base key, so Intermediate gives "TealSoft".
        /// </summary>
        public static string SoftTokenKey(this SkillLevel level) =>
            TokenKey(level) + "Soft";

        /// <summary>
        /// The inverse of Id, ignoring case and surrounding whitespace: " Beginner " gives
        /// Beginner, while null, empty or unknown text gives null instead of throwing.
        /// </summary>
        public static SkillLevel? Parse(string? id) => id?.Trim().ToLowerInvariant() switch
        {
            "beginner"     => SkillLevel.Beginner,
            "intermediate" => SkillLevel.Intermediate,
            "advanced"     => SkillLevel.Advanced,
            _              => null,
        };
    }
}
