/*
 * Static lookup tables for the Buddy robot. Each component card pairs a MountType with an emoji,
 * an Arabic friendly name, a technical name and two lesson lines. Separate switches give each
 * mount type a spoken install line and an icon glyph. The building-block table is what BlockOf
 * uses to sort a StructurePart: it checks the part's role tag first, then its part type, colour
 * and proportions, and returns one row of Blocks. Nothing changes after type initialisation; every
 * member is a read-only table or a pure lookup.
 */
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

/// <summary>"زِدها" catalog — every sensor, output & Buddy part with a
/// child-friendly name + the real technical name + a real-world lesson.</summary>
public static class RoboCatalog
{
    /// <summary>
    /// One card per mount type that has a dedicated entry. Get searches this list by Type and
    /// builds a fallback card for any type missing here, so adding a MountType without a card still
    /// works. The constructor arguments run: type, emoji, friendly name, technical name, then the
    /// two lesson lines.
    /// </summary>
    public static readonly IReadOnlyList<CompInfo> Components = new CompInfo[]
    {
        new(MountType.Ultrasonic, "📡", "ألتراسونيك", "حسّاس المسافة فوق صوتي (HC-SR04)",
            "بيقيس المسافة للأجسام بموجات صوت ما نسمعهاش.", "زي عين الخفّاش — بيبعت صوت ويستنى صداه يرجع."),
        new(MountType.IR, "🔴", "حسّاس IR", "حسّاس تحت الأحمر",
            "بيحسّ بالأجسام القريبة وبيستقبل إشارة الريموت.", "زي ما إنت بتحسّ بإيدك من غير ما تبصّلها ."),
        new(MountType.Light, "🌞", "حسّاس ضوء", "حسّاس الضوء (LDR)",
            "بيفرّق بين النور والضلمة وبيقيس قوة الإضاءة.", "زي عينك لما تتقفل في الضلمة ."),
        new(MountType.Smoke, "💨", "حسّاس دخان", "حسّاس الغاز/الدخان",
            "بيكتشف الدخان والغاز في الهوا.", "زي مناخيرك لما تشمّ ريحة حاجة بتولع ."),
        new(MountType.Button, "🔘", "زرار", "زر ضغط (Push Button)",
            "لما تدوس عليه بيوصّل الكهربا ويبعت إشارة.", "زي جرس الباب — تدوس يشتغل."),
        new(MountType.Servo, "💪", "موتور سيرفو", "سيرفو موتور",
            "موتور بيلفّ لزاوية محدّدة بالظبط ويثبت عندها.", "زي ما تلفّ إيدك لحدّ مكان وتسيبها ."),
        new(MountType.Motor, "⚙️", "موتور DC", "موتور تيار مستمر + عجلة",
            "موتور بيلفّ بسرعة في اتجاه واحد عشان البطل يمشي.", "زي عجلة العربية بتلفّ بسرعة ."),
        new(MountType.Led, "💡", "ليد", "لمبة LED",
            "لمبة صغيرة بتنوّر لما يوصّلها تيار.", "زي نجمة صغيرة بتلمع على البطل ."),
        new(MountType.RgbLed, "🎨", "ليد RGB", "ليد متعدّد الألوان",
            "ليد واحد بيعمل أي لون (أحمر+أخضر+أزرق).", "زي علبة ألوان في لمبة واحدة ."),
        new(MountType.Lamp, "🔆", "لمبة", "لمبة إضاءة",
            "لمبة أكبر بتدّي إضاءة قوية.", "زي نور الأوضة ."),
        new(MountType.Buzzer, "🔊", "بازر", "بازر (صفّارة)",
            "بيطلّع نغمات وأصوات على ترددات مختلفة.", "زي الصفّارة — كل نغمة لها صوت."),
        new(MountType.Lcd, "📺", "شاشة", "شاشة LCD",
            "بتعرض كلام وأرقام للبطل يقولها.", "زي شاشة الموبايل بتكتب عليها ."),
    };

    /// <summary>Friendly card for one component (falls back to a generic output card).</summary>
    public static CompInfo Get(MountType t) =>
        Components.FirstOrDefault(c => c.Type == t) ?? new CompInfo(t, "⚙️", t.ToString(), t.ToString(), "", "");

    /// <summary>Warm line the Buddy says the moment a sensor is plugged in.</summary>
    public static string InstallLine(MountType t) => t switch
    {
        MountType.Ultrasonic => "واو! أنا بقيت شايف قدامي!",
        MountType.IR         => "بحس بأي حاجة تقرب مني!",
        MountType.Light      => "دلوقتي بعرف النهار من الليل!",
        MountType.Smoke      => "مناخيري شغالة، بشم أي دخان!",
        MountType.Button     => "دوس على زراري وشوف بعمل إيه!",
        MountType.Servo      => "إيدي بقت بتتحرك! باي باي!",
        MountType.Motor      => "عندي عجل! يلا نجري!",
        MountType.Led        => "بنوّر! شفت النور بتاعي؟",
        MountType.RgbLed     => "بنوّر بكل الألوان! زي علبة الألوان!",
        MountType.Lamp       => "لمبتي بقت قوية! هنوّر السكة كلها!",
        MountType.Buzzer     => "أهم أهم… لا لا لاااا! بقيت بغني!",
        MountType.Lcd        => "بقدر أكتب لك كلام على شاشتي!",
        _                    => "حاسس إني بقيت أقوى!",
    };

    /// <summary>
    /// Shared colours for the mech blocks. MechShell colours Helmet, Chest, Limb, Hand and Foot,
    /// while MechJoint colours Joint. Changing a value here recolours all of those rows of Blocks
    /// at once.
    /// </summary>
    public const string MechShell = "#B9C0C8", MechJoint = "#2B2F33";

    /// <summary>The robot building blocks.</summary>
    public enum Block { Box, Head, Panel, Wheel, Bar, Mouth, Helmet, Chest, Limb, Joint, Hand, Foot }

    /// <summary>
    /// Rows are indexed positionally by BlockOf (0 Box, 1 Head, 2 Panel, 3 Wheel, 4 Bar, 5 Mouth),
    /// so reordering the first six entries changes which block a part is mapped to. RoleTag is null
    /// for generic blocks and set for blocks that BlockOf matches by a part's Role.
    /// </summary>
    public static readonly (Block B, PartType Type, string Icon, string NameAr, string Color, string? RoleTag)[] Blocks =
    {
        (Block.Box,    PartType.Box,      "\uF1B2", "بلوك",    "#4D8CFF", null),
        (Block.Head,   PartType.Cylinder, "\uF111", "دائرة",   "#5AC8E0", null),
        (Block.Panel,  PartType.Panel,    "\uF45C", "لوح",     "#8D9AA8", null),
        (Block.Wheel,  PartType.Cylinder, "\uF1CD", "عجلة",    "#2A2E33", "wheel"),
        (Block.Bar,    PartType.Box,      "\uF7A4", "قضيب",    "#9AA0A6", null),
        (Block.Mouth,  PartType.Panel,    "\uF118", "فم",      "#1B1F24", "mouth"),
        (Block.Helmet, PartType.Cylinder, "\uF4FB", "خوذة",    MechShell, "helmet"),
        (Block.Chest,  PartType.Box,      "\uF553", "صدر آلي", MechShell, "chest"),
        (Block.Limb,   PartType.Box,      "\uF7A5", "ذراع",    MechShell, "limb"),
        (Block.Joint,  PartType.Cylinder, "\uE4E2", "مفصل",    MechJoint, "joint"),
        (Block.Hand,   PartType.Box,      "\uF256", "إيد",     MechShell, "hand"),
        (Block.Foot,   PartType.Box,      "\uF54B", "قدم",     MechShell, "foot"),
    };

    /// <summary>
    /// Seven mouth expressions, each pairing a lookup key with an icon glyph and an Arabic label.
    /// </summary>
    public static readonly (string Key, string Icon, string NameAr)[] Mouths =
    {
        ("happy",     "\uF118", "مبتسم"),
        ("laugh",     "\uF5B8", "بيضحك"),
        ("smirk",     "\uF4DA", "غمزة"),
        ("surprised", "\uF5C2", "متفاجئ"),
        ("neutral",   "\uF11A", "عادي"),
        ("sad",       "\uF119", "زعلان"),
        ("angry",     "\uF556", "متضايق"),
    };

    /// <summary>
    /// Nine hex colour strings in a fixed order.
    /// </summary>
    public static readonly string[] Palette =
        { "#EF5350", "#FF7043", "#FFCA28", "#66BB6A", "#26C6DA", "#4D8CFF", "#7E57C2", "#EC407A", "#8D9AA8" };

    /// <summary>
    /// True only for the six role tags whose Blocks rows use MechShell or MechJoint. The mouth and
    /// wheel tags, null, and any other string return false.
    /// </summary>
    public static bool IsMech(string? role) =>
        role == "helmet" || role == "chest" || role == "limb" || role == "joint" || role == "hand" || role == "foot";

    /// <summary>Decompose one <see cref="StructurePart"/> into its robot
    /// block + values.</summary>
    public static (Block B, PartType Type, string Icon, string NameAr, string Color, string? RoleTag) BlockOf(StructurePart p)
    {
        // Mouth-tagged parts short-circuit straight to the Mouth row before the general tag
        // search.
        if (p.Role == "mouth") return Blocks[5];                       // expression mouth
        // Blocks is an array of value tuples, so FirstOrDefault returns a default tuple with a
        // null RoleTag when nothing matches, not null. That is why the next line tests RoleTag
        // instead of the result.
        var b = Blocks.FirstOrDefault(x => x.RoleTag != null && x.RoleTag == p.Role);
        // A non-null RoleTag means a real match was found. Otherwise the part has no role, or a
        // role no block carries, and is classified by shape below.
        if (b.RoleTag != null) return b;                               // tagged block
        // For cylinders, an untagged part whose colour IsDark becomes a Wheel (index 3). Every
        // other cylinder becomes a Head (index 1), including one with an unknown non-null role,
        // since the darkness test only runs when Role is null.
        if (p.Type == PartType.Cylinder)                               // wheels: round + dark
            return Blocks[(p.Role == "wheel" || (p.Role is null && IsDark(p.ColorHex))) ? 3 : 1];
        // Any remaining Panel-type part maps to the generic Panel row.
        if (p.Type == PartType.Panel) return Blocks[2];                // panel
        // Thin, elongated boxes become a Bar: the short side must be under 4.5 and the long side
        // more than three times the short side. For example, W=2, H=10 gives 10 > 6, so Bar; W=4,
        // H=10 gives 10 > 12 false, so Box.
        if (MathF.Min(p.W, p.H) < 4.5f && MathF.Max(p.W, p.H) > 3f * MathF.Min(p.W, p.H)) return Blocks[4];
        // Everything that passed no earlier test is a plain Box.
        return Blocks[0];                                              // default box
    }
    /// <summary>
    /// Uses luminance weights 0.2126, 0.7152 and 0.0722 on the 0–1 channel values; anything below
    /// 0.2 counts as dark. For "#2A2E33": 0.2126·0.165 + 0.7152·0.180 + 0.0722·0.200 ≈ 0.178, so it
    /// is dark. Any exception while parsing the hex returns false, so a bad colour is never treated
    /// as a wheel.
    /// </summary>
    private static bool IsDark(string hex)
    { try { var c = Microsoft.Maui.Graphics.Color.FromArgb(hex); return 0.2126f * c.Red + 0.7152f * c.Green + 0.0722f * c.Blue < 0.2f; } catch { return false; } }

    /// <summary>Icon glyph for a sensor/output/Buddy part.</summary>
    public static string Icon(MountType t) => t switch
    {
        MountType.Ultrasonic => "\uF7C0",
        MountType.IR         => "\uF519",
        MountType.Light      => "\uF042",
        MountType.Smoke      => "\uF75F",
        MountType.Button     => "\uF192",
        MountType.Servo      => "\uF2F1",
        MountType.Motor      => "\uF013",
        MountType.Led        => "\uF0EB",
        MountType.RgbLed     => "\uF53F",
        MountType.Lamp       => "\uF185",
        MountType.Buzzer     => "\uF028",
        MountType.Lcd        => "\uF390",
        _                    => "\uF013",
    };
}
