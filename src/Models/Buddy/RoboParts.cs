/*
 * Defines the seven Buddy part kinds and a fixed catalog. Each entry links a kind to a MountType,
 * Arabic names, two lesson lines and one editable property, described by PropKind, label, range,
 * default and unit. Lookups go by kind through Get, and Order yields kinds in catalog order. Two
 * value tables, LedColors and Notes, complete the class.
 */
using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

/// <summary>One of the 7 Buddy part kinds (each one connects to a real circuit).</summary>
public enum RoboPartKind { Eyes, Sense, Voice, Arms, Legs, Heart, Antenna }

/// <summary>How the chip's property is edited for a part.</summary>
public enum PropKind { Slider, Color, Note }

/// <summary>
/// Static catalog of the Buddy customizer parts: generic child-friendly name,
/// the REAL name, the REAL circuit it links to, and a tunable property.
/// </summary>
public record RoboPartInfo(RoboPartKind Kind, MountType Mount, string Emoji, string NameAr,
    string RealNameAr, string LessonLine1, string LessonLine2,
    PropKind Prop, string PropLabel, float Min, float Max, float Default, string Unit);

public static class RoboParts
{
    /// <summary>
    /// Holds exactly one entry per RoboPartKind, so kind lookups are unique. Mount is not unique:
    /// Heart and Antenna both use MountType.Led. The Note entry's range of 0 to 6 equals the seven
    /// valid indices of Notes. The two Color entries keep Min and Max at zero and differ only in
    /// Default (0 and 1).
    /// </summary>
    public static readonly IReadOnlyList<RoboPartInfo> Catalog = new[]
    {
        new RoboPartInfo(RoboPartKind.Eyes, MountType.Ultrasonic, "👀", "العيون", "ألتراسونيك HC-SR04",
            "بيقيس المسافة للأجسام بموجات صوت ما نسمعهاش.", "زي عين الخفّاش 🦇 — بيبعت صوت ويستنى صداه يرجع.",
            PropKind.Slider, "مدى الرؤية", 10f, 200f, 80f, "سم"),
        new RoboPartInfo(RoboPartKind.Sense, MountType.IR, "🧠", "الحِسّ", "حسّاس IR (تحت الأحمر)",
            "بيحسّ بالأجسام القريبة وبيستقبل إشارة الريموت.", "زي ما إنت بتحسّ بإيدك من غير ما تبصّلها ✋.",
            PropKind.Slider, "مسافة الإحساس", 1f, 30f, 10f, "سم"),
        new RoboPartInfo(RoboPartKind.Arms, MountType.Servo, "💪", "الذراعات", "سيرفو موتور",
            "موتور بيلفّ لزاوية محدّدة بالظبط ويثبت عندها.", "زي ما تلفّ إيدك لحدّ مكان وتسيبها 🤚.",
            PropKind.Slider, "زاوية الذراع", 0f, 180f, 90f, "°"),
        new RoboPartInfo(RoboPartKind.Legs, MountType.Motor, "🦿", "الأرجل", "موتور DC + عجل",
            "موتور بيدوّر بسرعة عشان البطل يمشي ويتحرّك.", "زي عجلة العربية بتلفّ بسرعة 🚗.",
            PropKind.Slider, "السرعة", 0f, 100f, 60f, "%"),
        new RoboPartInfo(RoboPartKind.Voice, MountType.Buzzer, "🔊", "الصوت", "بازر (Buzzer)",
            "بيطلّع نغمات وأصوات على ترددات مختلفة.", "زي الصفّارة 📣 — كل نغمة لها صوت.",
            PropKind.Note, "النغمة", 0f, 6f, 0f, ""),
        new RoboPartInfo(RoboPartKind.Heart, MountType.Led, "❤️", "نور الصدر", "ليد (LED)",
            "لمبة صغيرة بتنوّر بألوان حسب توصيلها.", "زي نجمة صغيرة على صدر البطل ✨.",
            PropKind.Color, "اللون", 0f, 0f, 0f, ""),
        new RoboPartInfo(RoboPartKind.Antenna, MountType.Led, "📡", "الهوائي", "ليد مؤشّر (LED حالة)",
            "ليد على الهوائي بيومض ليقول إن البطل شغّال.", "زي نور المؤشّر على الأجهزة 🔵.",
            PropKind.Color, "لون الومضة", 0f, 0f, 1f, ""),
    };

    /// <summary>
    /// Uses First, so a kind absent from Catalog throws InvalidOperationException rather than
    /// returning null. Every declared enum value currently has an entry.
    /// </summary>
    public static RoboPartInfo Get(RoboPartKind k) => Catalog.First(p => p.Kind == k);
    /// <summary>
    /// Follows catalog order (Eyes, Sense, Arms, Legs, Voice, Heart, Antenna), not the enum
    /// declaration order, which puts Voice second.
    /// </summary>
    public static IEnumerable<RoboPartKind> Order =>
        Catalog.Select(p => p.Kind);

    /// <summary>
    /// Seven hex colour strings in a fixed order.
    /// </summary>
    public static readonly string[] LedColors =
        { "#FF3B5C", "#FF9F1C", "#FFE066", "#3FB950", "#2EC5CE", "#4D8CFF", "#B26BFF" };
    /// <summary>
    /// Each note name is paired with its frequency in hertz, listed in ascending pitch.
    /// </summary>
    public static readonly (string Name, int Hz)[] Notes =
        { ("دو", 262), ("ري", 294), ("مي", 330), ("فا", 349), ("صول", 392), ("لا", 440), ("سي", 494) };
}
