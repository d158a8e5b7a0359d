using System.Text.Json.Nodes;
using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

// ── Hero's Journey: each chapter below is a mountable in the Cyber-Builder.
// Mounting it, wiring it and, where the chapter has a trial label, teaching
// a matching Brain rule or finishing the linked adventure completes it.
// Chapters are listed in this fixed order.
/// <summary>A component card — its part, icon, names and two lesson lines.</summary>
public record CompInfo(MountType Type, string Emoji, string NameAr, string RealNameAr,
    string LessonLine1, string LessonLine2);

/// <summary>
/// Pure status logic for the Hero's Journey. "Install" mirrors the Cyber-
/// Builder's own wired-part rule so the two screens never disagree.
/// </summary>
public static class HeroJourney
{
    /// <summary>
    /// Order here is the display order, and the count sets the rank ceiling; adding a chapter needs
    /// a matching case in StatusOf or its lesson stays false.
    /// </summary>
    public static readonly JourneyChapter[] Chapters =
    [
        new(MountType.Led, "أول نور",
            "بطلك نفسه ينوّر في الضلمة!", "علّمه قاعدة «ينوّر» أو العب مغامرة الضلمة"),
        new(MountType.Button, "زرار السحر",
            "دوسة واحدة تخلّيه يتحرك!", "علّمه قاعدة «لما تدوس عليه»"),
        new(MountType.Buzzer, "صوت البطل",
            "بطلك عايز يغني ويزمّر!", "علّمه قاعدة «يزمّر» أو العب مغامرة الحرامي"),
        new(MountType.Motor, "يلا نجري",
            "من غير عجل مفيش مشاوير!", "علّمه قاعدة «يجري» أو «يقف»"),
        new(MountType.Ultrasonic, "عيون البطل",
            "عشان ما يخبطش في العائق!", "علّمه قاعدة «لما يشوف عائق» أو أنقِذ القطة"),
        new(MountType.Light, "حاسس النور",
            "يعرف النهار من الليل لوحده!", "علّمه قاعدة «لما الدنيا تضلم» أو مغامرة الضلمة"),
        new(MountType.Lamp, "الكشاف الكبير",
            "نور قوي ينوّر السكة كلها!", "علّمه قاعدة «ينوّر» أو مغامرة الضلمة"),
        new(MountType.Servo, "ذراع متحركة",
            "يسلّم عليك ويلوّح بإيده!", "علّمه قاعدة «يلوّح بذراعه»"),
        new(MountType.IR, "الحاسة الخفية",
            "يحس بالحاجات من غير ما يلمسها!", ""),
        new(MountType.Smoke, "مناخير المطافي",
            "يشم الدخان قبل ما النار تكبر!", "أطفِئ الحريقة الصغيرة في المغامرات"),
        new(MountType.RgbLed, "علبة الألوان",
            "لمبة واحدة بكل الألوان!", "علّمه قاعدة «ينوّر»"),
        new(MountType.Lcd, "شاشة الكلام",
            "بطلك بقى يعرف يكتب!", ""),
    ];

    /// <summary>
    /// Returns (mounted, wired, lessonTaught, taggedToTrial).
    /// Tagged chapters are those with a trial label; only they need a lesson,
    /// learned by a matching Brain rule or the linked adventure.
    /// </summary>
    public static (bool Mounted, bool Wired, bool Lesson, bool Tagged) StatusOf(JourneyChapter ch, BuddyConfig b)
    {
        // Only the first mounted component of this type counts; a second copy of the same part
        // neither helps nor hurts the chapter.
        var part = b.Body.Components.FirstOrDefault(c => c.Type == ch.Type);
        var mounted = part is not null;
        // An unmounted part reads as not wired, so both flags are false together rather than
        // throwing.
        var wired = part?.FullyWired ?? false;
        // An empty trial label means the chapter needs no lesson; the IR and Lcd chapters finish
        // once mounted and wired.
        var tagged = ch.TrialLabel.Length > 0;
        bool lesson;
        // Several parts share one lesson: any Light rule or the "dark" adventure satisfies Led,
        // RgbLed and Lamp at once, and "dark" also covers the Light sensor.
        if (tagged) lesson = ch.Type switch
        {
            MountType.Led or MountType.RgbLed or MountType.Lamp =>
                b.Brain.Any(r => r.Act == BrainAct.Light) || Adventure.IsDone("dark"),
            MountType.Button => b.Brain.Any(r => r.Sense == BrainSense.Poke),
            MountType.Buzzer => b.Brain.Any(r => r.Act == BrainAct.Sound) || Adventure.IsDone("thief"),
            MountType.Motor => b.Brain.Any(r => r.Act is BrainAct.Move or BrainAct.Stop),
            MountType.Servo => b.Brain.Any(r => r.Act == BrainAct.Wave),
            MountType.Ultrasonic => b.Brain.Any(r => r.Sense == BrainSense.Obstacle) || Adventure.IsDone("cat"),
            MountType.Light => b.Brain.Any(r => r.Sense == BrainSense.Dark) || Adventure.IsDone("dark"),
            MountType.Smoke => Adventure.IsDone("fire"),
            _ => false,
        };
        else lesson = false;
        // Lesson is always false for untagged chapters, so callers must check Tagged before
        // showing it as missing.
        return (mounted, wired, lesson, tagged);
    }

    /// <summary>Install = on the body, its wires are connected, and, if the
    /// chapter is tagged, its lesson was learned.</summary>
    public static bool IsDone(JourneyChapter ch, BuddyConfig b)
    {
        // Lesson is ignored unless the chapter is tagged; an untagged chapter is done once it is
        // mounted and wired.
        var (mounted, wired, lesson, tagged) = StatusOf(ch, b);
        return mounted && wired && (!tagged || lesson);
    }

    /// <summary>
    /// Counts across every chapter in the fixed list, so the result ranges from 0 to
    /// Chapters.Length (12 here), which is what RankOf's top tier expects.
    /// </summary>
    public static int CompletedCount(BuddyConfig b) => Chapters.Count(ch => IsDone(ch, b));

    // (emoji, title) — rank by chapters completed.
    public static (string Icon, string Title) RankOf(int done) => done switch
    {
        >= 12 => ("👑", "أسطورة الأردوينو"),
        >= 9 => ("🚀", "مخترع محترف"),
        >= 6 => ("⚙️", "مهندس صغير"),
        >= 3 => ("🔧", "صانع مبتكر"),
        _ => ("🌱", "مبتدئ الروبوتات"),
    };
}
