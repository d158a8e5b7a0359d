using System.Text.Json.Serialization;
using CylaRex.Engine;
using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

public class BuddyConfig
{
    // -- SHAPE: the body, plugged into the SAME builder that makes robots
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "صاحبي الذكي";
    public string BodyColorHex { get; set; } = "#EF5350";
    public BodyShape Shape { get; set; } = BodyShape.Round;
    public ProjectStructure Body { get; set; } = new();

    // -- FEATURES: missing from the map = not drawn. Eyes and mouth are
    //    mandatory. Use Tap to cycle. 0 = default variant.
    public Dictionary<FeatureKind, int> Variants { get; set; } = new();

    // -- PARTS: composable elements, each a ratio over the body size.
    //    HasPart/PropOf/AddPart/RemovePart/SetProp below.
    public Dictionary<RoboPartKind, float> Parts { get; set; } = new();
    /// <summary>
    /// Only eyes are required among parts, while features require both eyes and mouth.
    /// </summary>
    public static bool IsPartMandatory(RoboPartKind k) => k == RoboPartKind.Eyes;
    public bool HasPart(RoboPartKind k) => Parts.ContainsKey(k);
    /// <summary>
    /// An absent part reports its default ratio, so callers should check HasPart before drawing.
    /// </summary>
    public float PropOf(RoboPartKind k) => Parts.TryGetValue(k, out var v) ? v : RoboParts.Get(k).Default;
    public void AddPart(RoboPartKind k) { if (!Parts.ContainsKey(k)) Parts[k] = RoboParts.Get(k).Default; }
    public void RemovePart(RoboPartKind k) { if (!IsPartMandatory(k)) Parts.Remove(k); }
    /// <summary>
    /// Ignored for absent parts, so setting a ratio never adds a part.
    /// </summary>
    public void SetProp(RoboPartKind k, float value) { if (Parts.ContainsKey(k)) Parts[k] = value; }

    /// <summary>
    /// Counts bound the values Tap stores; VariantOf may hand back any value already in the map.
    /// </summary>
    public static int VariantCount(FeatureKind k) => k switch
    {
        FeatureKind.Eyes    => 3,
        FeatureKind.Mouth   => 3,
        FeatureKind.Ears    => 2,
        FeatureKind.Antenna => 2,
        FeatureKind.Hands   => 1,
        FeatureKind.Hat     => 3,
        FeatureKind.Feet    => 2,
        _                    => 1,   // Bow
    };
    public static bool IsMandatory(FeatureKind k) => k is FeatureKind.Eyes or FeatureKind.Mouth;
    public bool Has(FeatureKind k) => Variants.ContainsKey(k);
    public int VariantOf(FeatureKind k) => Variants.TryGetValue(k, out var v) ? v : 0;

    /// Cycles a part through its variants, then (if it's optional) back to
    /// _none_. Mandatory parts (eyes, mouth) wrap back to the first variant,
    /// never none.
    public void Tap(FeatureKind k)
    {
        // The first tap on an absent feature shows variant 0 rather than advancing.
        if (!Variants.ContainsKey(k)) { Variants[k] = 0; return; }
        var next = Variants[k] + 1;
        if (next >= VariantCount(k))
        {
            // Mandatory features wrap around, e.g. Eyes goes 0→1→2→0, while optional ones go back
            // to not drawn.
            if (IsMandatory(k)) Variants[k] = 0;
            else Variants.Remove(k);
        }
        else Variants[k] = next;
    }

    // -- WHO: the buddy has an identity.
    public string? ThumbPath { get; set; }

    /// Body colours to pick from.
    public static readonly string[] Palette =
        { "#EF5350", "#FF7043", "#FFCA28", "#66BB6A", "#26C6DA", "#29B6F6", "#7E57C2", "#EC407A" };

    // -- BEHAVIOUR:
    //      Brain      = the IF→DO rules.
    //      CodeBlocks = code blocks attached to the buddy.
    //      ElseAdded  = which optional branches were turned on.
    // ---------------------------------------------------------------
    public List<BrainRule> Brain { get; set; } = new();
    public List<CodeBlock>? CodeBlocks { get; set; }
    public List<string>? ElseAdded { get; set; }

    /// <summary>
    /// Every list and map is copied so editing the clone leaves the original untouched; CodeBlock
    /// items themselves are shared by reference.
    /// </summary>
    public BuddyConfig Clone() => new()
    {
        Id = Id, Name = Name, BodyColorHex = BodyColorHex,
        Shape = Shape, ThumbPath = ThumbPath,
        Rules = Rules.Select(r => new Rule { Trigger = r.Trigger, Feeling = r.Feeling,
                                              OutLight = r.OutLight, OutSound = r.OutSound, OutWave = r.OutWave }).ToList(),
        Brain = Brain.Select(r => new BrainRule { Sense = r.Sense, Act = r.Act, Amount = r.Amount }).ToList(),
        CodeBlocks = CodeBlocks?.ToList(), ElseAdded = ElseAdded?.ToList(),
        Body = Body.Clone(),
        Variants = new(Variants), Parts = new(Parts),
    };

    // ---------------------------------------------------------------
    // BEHAVIOR — one sentence, like a kid would say it: "touch / me:
    // happy" = when you touch me, I'm happy.
    // ---------------------------------------------------------------
    public List<Rule> Rules { get; set; } = new();

    /// <summary>
    /// Older trigger/feeling rule form kept next to Brain; both are copied by Clone.
    /// </summary>
    public class Rule
    {
        public Trigger Trigger { get; set; } = Trigger.Touch;
        public string Feeling { get; set; } = "happy";
        public bool OutLight { get; set; }
        public bool OutSound { get; set; }
        public bool OutWave { get; set; }
    }
    public enum Trigger { Touch, Approach, Dark }

    /// <summary>
    /// The fallback keeps an unknown trigger mapped to a button instead of throwing.
    /// </summary>
    public static MountType SensorFor(Trigger t) => t switch
    {
        Trigger.Touch    => MountType.Button,
        Trigger.Approach => MountType.Ultrasonic,
        Trigger.Dark     => MountType.Light,
        _                => MountType.Button,
    };
    public static (string Emoji, string Ar) TriggerFace(Trigger t) => t switch
    {
        Trigger.Touch    => ("✋", "المس"),
        Trigger.Approach => ("🚶", "اقرب"),
        Trigger.Dark     => ("🌙", "غطّيه"),
        _                => ("✋", "المس"),
    };

    /// The buddy as a project structure — same parts.
    public ProjectStructure ToProjectStructure()
    {
        // Cloned so renaming the project never changes the buddy's own body.
        var p = Body.Clone();
        p.Name = "بطلك: " + Name;
        return p;
    }
}
