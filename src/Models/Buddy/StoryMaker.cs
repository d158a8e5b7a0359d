/*
 * Builds every story from a character and a problem: the card methods supply emoji, display name
 * and the sense a problem needs, Correct and Choices supply the answer and the buttons, Intro
 * supplies the opening question, and Pages supplies the five story pages that Compose joins into
 * one text. Fem decides feminine or masculine word endings wherever a text mentions the character.
 * Solved stamps live in Preferences, one boolean per character and problem pair. AnyDone scans the
 * Chars × Problems grid for any stamp.
 */
using CylaRex.Models.Buddy;

namespace CylaRex.Models.Buddy;

// ══════════════════════════════════════════════════════════════════
//  المصنع — إنتاج الحكايات.
//
//  • StoryMaker.Pages(بطل, شخصية, مشكلة) → الحدوتة كصفحات.
//  • StoryMaker.Compose(بطل, شخصية, مشكلة) → نفس الحدوتة كنص.
// ══════════════════════════════════════════════════════════════════
public static class StoryMaker
{
    /// <summary>
    /// These two arrays fix which pairs AnyDone checks; an enum value left out of them is never
    /// looked up there.
    /// </summary>
    public static readonly StoryChar[]    Chars = { StoryChar.Cat, StoryChar.Grandpa, StoryChar.Plant, StoryChar.Chick, StoryChar.Teddy };
    public static readonly StoryProblem[] Problems = { StoryProblem.Blocked, StoryProblem.Dark, StoryProblem.Thief, StoryProblem.Fire };

    /// <summary>
    /// The discard arm covers Plant and any other value, so an unlisted character shows with the
    /// plant's card.
    /// </summary>
    public static (string Emoji, string Display) CharCard(StoryChar c) => c switch
    {
        StoryChar.Cat     => ("🐱", "القطة الصغيرة"),
        StoryChar.Grandpa => ("👴", "جدّو"),
        StoryChar.Chick   => ("🐥", "الكتكوت"),
        StoryChar.Teddy   => ("🧸", "دبدوب"),
        _                 => ("🌱", "النبتة"),
    };
    /// <summary>
    /// Only Cat and Plant take feminine forms; Intro and Pages both branch on this to pick verb
    /// endings and pronouns.
    /// </summary>
    public static bool Fem(StoryChar c) => c == StoryChar.Cat || c == StoryChar.Plant;

    /// <summary>
    /// Thief and any unlisted problem fall to the last arm with sense Stranger; each sense here
    /// pairs with the action Correct returns and Choices lists first, e.g. Dark → Dark sense →
    /// Light.
    /// </summary>
    public static (string Emoji, string Title, SenseKind Sense) ProblemCard(StoryProblem p) => p switch
    {
        StoryProblem.Blocked => ("📦", "الطريق اتسد بصناديق", SenseKind.Obstacle),
        StoryProblem.Dark    => ("🌙", "الدنيا ضلمت خالص",   SenseKind.Dark),
        StoryProblem.Fire    => ("🔥", "حريقة ولعت في السكة", SenseKind.Smoke),
        _                    => ("🦹", "حرامي بيقرّب منه",    SenseKind.Stranger),
    };

    /// <summary>الحل الصحيح لكل مشكلة.</summary>
    public static ActKind Correct(StoryProblem p) => p switch
    {
        StoryProblem.Blocked => ActKind.Jump,
        StoryProblem.Dark    => ActKind.Light,
        StoryProblem.Fire    => ActKind.Spray,
        _                    => ActKind.Alarm,
    };

    /// <summary>الخيارات كما تظهر للطفل (ترتيب ثابت لكل مشكلة).</summary>
    public static ActKind[] Choices(StoryProblem p) => p switch
    {
        StoryProblem.Blocked => new[] { ActKind.Jump,  ActKind.Stop, ActKind.Alarm },
        StoryProblem.Dark    => new[] { ActKind.Light, ActKind.Alarm, ActKind.Jump   },
        StoryProblem.Fire    => new[] { ActKind.Spray, ActKind.Jump,  ActKind.Alarm  },
        _                    => new[] { ActKind.Alarm, ActKind.Jump,  ActKind.Stop   },
    };

    /// <summary>
    /// جملة البدء: الشخصية والمشكلة، وبعدها سؤال «البطل هيعمل إيه؟».
    /// </summary>
    public static string Intro(string hero, StoryChar c, StoryProblem p)
    {
        string who = CharCard(c).Display;
        // room is the attached pronoun suffix, "ها" when feminine and "ه" otherwise, glued onto
        // verbs and prepositions in the sentences below.
        bool f = Fem(c); string room = f ? "ها" : "ه";
        // The last arm covers Thief; the hero name is inserted as given, so an empty hero leaves
        // gaps in the sentences.
        string setup = p switch
        {
            StoryProblem.Blocked => $"{who} {(f ? "محتاجة" : "محتاج")} مساعدة في آخر الطريق…\nبس الطريق اتسد بصناديق كتير!\nيا ترى {hero} هيعمل إيه لما يشوف{room}؟",
            StoryProblem.Dark    => $"{who} {(f ? "لوحدها" : "لوحده")} بعيد والدنيا بتضلم…\n{hero} لازم يوصل{room} قبل ما {(f ? "تخاف" : "يخاف")}!\nبس إزاي يمشي في الضلمة؟",
            StoryProblem.Fire    => $"{who} في آخر السكة… ونار صغيرة ولعت في الطريق!\nالدخان طالع والنار بتكبر شوية بشوية…\nيا ترى {hero} هيحس بيها إزاي قبل ما توصل{(f ? "لها" : "له")}؟",
            _                    => $"{who} {(f ? "نايمة مطمّنة" : "نايم مطمّن")} و{hero} حارس{room}…\nبس فيه حرامي بيقرّب في الضلمة!\nإزاي {hero} هيحس بيه؟",
        };
        return setup;
    }

    /// <summary>
    /// One story page: an emoji shown as its picture and the sentence under it.
    /// </summary>
    public readonly record struct StoryPage(string Emoji, string Text);

    // الصفحات: كل فصل «بطاقة + جملة»؛ آخر فصل هو النهاية بعد النجاح.
    // ملاحظة: السطر بالكامل بصيغة المذكر ويفضل كما هو — البطل غير محدد الجنس.
    public static List<StoryPage> Pages(string hero, StoryChar c, StoryProblem p)
    {
        string who = CharCard(c).Display;
        bool f = Fem(c); string room = f ? "ها" : "ه";
        // The tuple gives the trap phrase, the sensor emoji, the sentence where the sensor notices
        // the danger, the action emoji and the rescue sentence; only the trap phrase needs the
        // feminine switch because the hero is always written in the masculine.
        var (trap, trapEmoji, hear, fixEmoji, fix) = p switch
        {
            StoryProblem.Blocked => ((f ? "محبوسة" : "محبوس") + " ورا صناديق كتير", "📡", "عينه الألتراسونيك شافت كل صندوق من بعيد", "🦘", "فنطّ فوقها واحد ورا التاني لحد ما وصل" + room + "!"),
            StoryProblem.Dark    => ((f ? "تايهة" : "تايه") + " والدنيا ضلمة", "🌞", "حسّاس الضوء بتاعه حسّ إن النور قلّ", "💡", "فلمبته نوّرت لوحدها ومشي في النور لحد ما وصل" + room + "!"),
            StoryProblem.Fire    => ("والنار ولعت في السكة والدخان مالي الدنيا حوالي" + room, "💨", "حسّاس الدخان بتاعه شمّ الدخان وهو لسه بعيد", "💦", "فوقف على بُعد أمان ورشّ المية لحد ما النار طفيت ووصل" + room + "!"),
            _                    => ("وكان فيه حرامي بيقرّب من" + room, "📡", "حسّاس المسافة بتاعه حسّ بالحرامي وهو لسه بعيد", "🚨", "فانطلق الإنذار والحرامي جري من الخوف!"),
        };
        // Always exactly five pages in fixed order: opening, hero arrives, danger sensed, rescue,
        // happy ending; Compose keeps this order line by line.
        return new()
        {
            new("📖", $"كان يا ما كان… كان فيه {who} {trap}."),
            new("🦸", $"وفجأة ظهر {hero} — البطل اللي انت صنعته!"),
            new(trapEmoji, hear),
            new(fixEmoji,  fix),
            new("🎉", $"و{(f ? "فرحت" : "فرح")} {who} بصاحب{room} الشجاع…\nتوتة توتة فرغت الحدوتة"),
        };
    }

    /// <summary>الحدوتة كنص واحد، سطر لكل صفحة.</summary>
    public static string Compose(string hero, StoryChar c, StoryProblem p) =>
        string.Join("\n", Pages(hero, c, p).Select(pg => pg.Text));

    // ── ختم «اتحلَّت» لكل توليفة (الشخصية × المشكلة) ──
    public static bool IsDone(StoryChar c, StoryProblem p) =>
        Microsoft.Maui.Storage.Preferences.Get($"buddy_story_{c}_{p}", false);

    /// <summary>
    /// The key joins the enum names, e.g. Cat and Dark give "buddy_story_Cat_Dark", so renaming an
    /// enum member loses its saved stamp; marking again just rewrites true.
    /// </summary>
    public static void MarkDone(StoryChar c, StoryProblem p) =>
        Microsoft.Maui.Storage.Preferences.Set($"buddy_story_{c}_{p}", true);

    /// <summary>
    /// Stops at the first stamped pair; with nothing saved it makes all 20 lookups (5 characters ×
    /// 4 problems) and returns false.
    /// </summary>
    public static bool AnyDone() =>
        Chars.Any(c => Problems.Any(p => IsDone(c, p)));
}
