/*
 * Builds a short children's story from a hero name, a character and a problem, and tracks which
 * stories a child has finished. CharCard and Fem give each character's Arabic noun and grammatical
 * gender. ProblemCard ties each problem to a sensor, Correct gives the matching action, and
 * Choices gives three options that include it. Intro and Pages use the noun and gender to build
 * Arabic sentences whose pronouns and adjectives agree with the character. Compose joins the page
 * texts with newlines. Completion is saved in Preferences per character and problem pair, and
 * AnyDone checks every pair in Chars by Problems.
 */
namespace CylaRex.Models.Buddy;

/// <summary>مصنع الحدوتة: بطل + شخصية + مشكلة = صفحات متحركة بتتحل بالمستشعرات.</summary>
public static class StoryMaker
{
    /// <summary>
    /// AnyDone only checks characters listed here, so a character left out is never counted even if
    /// MarkDone stored it; CharCard's default arm turns any unlisted value into the plant.
    /// </summary>
    public static readonly StoryChar[] Chars = { StoryChar.Cat, StoryChar.Grandpa, StoryChar.Plant, StoryChar.Chick, StoryChar.Teddy };
    /// <summary>
    /// The Thief problem has no explicit arm in any switch below and relies on each default, so any
    /// other problem value also gets the thief card, action, choices and text.
    /// </summary>
    public static readonly StoryProblem[] Problems = { StoryProblem.Blocked, StoryProblem.Dark, StoryProblem.Thief, StoryProblem.Fire };

    /// <summary>صفحة من الحدوتة: إيموجي + جملة عربي.</summary>
    public readonly record struct StoryPage(string Emoji, string Text);

    /// <summary>إيموجي الشخصية + اسمها بالعربي.</summary>
    public static (string Emoji, string Name) CharCard(StoryChar c) => c switch
    {
        StoryChar.Cat => ("🐱", "القطة الصغيرة"),
        StoryChar.Grandpa => ("👴", "جدّو"),
        StoryChar.Chick => ("🐥", "الكتكوت"),
        StoryChar.Teddy => ("🧸", "دبدوب"),
        _ => ("🌱", "النبتة"),
    };
    /// <summary>الشخصية مؤنّثة؟ (للمطابقة بالعربي: محتاجة/محتاج، فرحت/فرح).</summary>
    public static bool Fem(StoryChar c) => c is StoryChar.Cat or StoryChar.Plant;

    /// <summary>المشكلة: إيموجي + وصف + المستشعر اللي بيحلها.</summary>
    public static (string Emoji, string Title, SenseKind Sense) ProblemCard(StoryProblem p) => p switch
    {
        StoryProblem.Blocked => ("📦", "الطريق اتسد بصناديق", SenseKind.Obstacle),
        StoryProblem.Dark => ("🌙", "الدنيا ضلمت خالص", SenseKind.Dark),
        StoryProblem.Fire => ("🔥", "حريقة ولعت في السكة", SenseKind.Smoke),
        _ => ("🦹", "حرامي بيقرّب منه", SenseKind.Stranger),
    };

    /// <summary>الحركة الصح لكل مشكلة.</summary>
    public static ActKind Correct(StoryProblem p) => p switch
    {
        StoryProblem.Blocked => ActKind.Jump,
        StoryProblem.Dark => ActKind.Light,
        StoryProblem.Fire => ActKind.Spray,
        _ => ActKind.Alarm,
    };
    /// <summary>3 حركات للاختيار — الصح واحدة منهم وترتيبهم ثابت لكل مشكلة.</summary>
    public static ActKind[] Choices(StoryProblem p) => p switch
    {
        StoryProblem.Blocked => new[] { ActKind.Jump, ActKind.Stop, ActKind.Alarm },
        StoryProblem.Dark => new[] { ActKind.Light, ActKind.Alarm, ActKind.Jump },
        StoryProblem.Fire => new[] { ActKind.Spray, ActKind.Jump, ActKind.Alarm },
        _ => new[] { ActKind.Alarm, ActKind.Jump, ActKind.Stop },
    };

    /// <summary>الجملة الافتتاحية اللي بتظهر قبل ما تبدأ الحدوتة.</summary>
    public static string Intro(string hero, StoryChar c, StoryProblem p)
    {
        // The gender flag picks every agreeing suffix: for the Cat, fem is true, their is "ها" and
        // need is "محتاجة", so the blocked-road line ends "يشوفها"; for Grandpa it becomes "يشوفه"
        // and "محتاج".
        var noun = CharCard(c).Name;
        var fem = Fem(c);
        var their = fem ? "ها" : "ه";
        var need = fem ? "محتاجة" : "محتاج";
        return p switch
        {
            StoryProblem.Blocked => $"{noun} {need} مساعدة في آخر الطريق…\nبس الطريق اتسد بصناديق كتير!\nيا ترى {hero} هيعمل إيه لما يشوف{their}؟",
            StoryProblem.Dark => $"{noun} {(fem ? "لوحدها" : "لوحده")} بعيد والدنيا بتضلم…\n{hero} لازم يوصل{their} قبل ما {(fem ? "تخاف" : "يخاف")}!\nبس إزاي يمشي في الضلمة؟",
            StoryProblem.Fire => $"{noun} في آخر السكة… ونار صغيرة ولعت في الطريق!\nالدخان طالع والنار بتكبر شوية بشوية…\nيا ترى {hero} هيحس بيها إزاي قبل ما توصل{(fem ? "لها" : "له")}؟",
            _ => $"{noun} {(fem ? "نايمة مطمّنة" : "نايم مطمّن")} و{hero} حارس{their}…\nبس فيه حرامي بيقرّب في الضلمة!\nإزاي {hero} هيحس بيه؟",
        };
    }

    /// <summary>الحدوتة كسلسلة صفحات متحركة (إيموجي + جملة عربي).</summary>
    public static List<StoryPage> Pages(string hero, StoryChar c, StoryProblem p)
    {
        // The same gender logic as Intro is repeated here, so a change to one should be mirrored
        // in the other to keep the intro and the pages in agreement.
        var noun = CharCard(c).Name;
        var fem = Fem(c);
        var their = fem ? "ها" : "ه";
        var glad = fem ? "فرحت" : "فرح";
        var (finding, sense, doing, actEmoji, act) = p switch
        {
            StoryProblem.Blocked => (
                $"{(fem ? "محبوسة" : "محبوس")} ورا صناديق كتير", "📡", "عينه الألتراسونيك شافت كل صندوق من بعيد", "🦘",
                $"فنطّ فوقها واحد ورا التاني لحد ما وصل{their}!"),
            StoryProblem.Dark => (
                $"{(fem ? "تايهة" : "تايه")} والدنيا ضلمة", "🌞", "حسّاس الضوء بتاعه حسّ إن النور قلّ", "💡",
                $"فلمبته نوّرت لوحدها ومشي في النور لحد ما وصل{their}!"),
            StoryProblem.Fire => (
                $"والنار ولعت في السكة والدخان مالي الدنيا حوالي{their}", "💨", "حسّاس الدخان بتاعه شمّ الدخان وهو لسه بعيد", "💦",
                $"فوقف على بُعد أمان ورشّ المية لحد ما النار طفيت ووصل{their}!"),
            _ => (
                $"وكان فيه حرامي بيقرّب من{their}", "📡", "حسّاس المسافة بتاعه حسّ بالحرامي وهو لسه بعيد", "🚨",
                "فانطلق الإنذار والحرامي جري من الخوف!"),
        };
        // Pages always come in this order of five: the opening, the hero's arrival, the sensor
        // noticing the problem, the action, and the happy ending. Only the third and fourth pages
        // vary with the problem, taking their emoji and text from the tuple chosen above.
        return new List<StoryPage>
        {
            new("📖", $"كان يا ما كان… كان فيه {noun} {finding}."),
            new("🦸", $"وفجأة ظهر {hero} — البطل اللي انت صنعته!"),
            new(sense, doing),
            new(actEmoji, act),
            new("🎉", $"و{glad} {noun} بصاحب{their} الشجاع…\nتوتة توتة فرغت الحدوتة"),
        };
    }

    /// <summary>الحدوتة كنص واحد — للقراءة/الترجمة (Pages هي اللي بتتعرض متحرك).</summary>
    public static string Compose(string hero, StoryChar c, StoryProblem p)
        => string.Join("\n", Pages(hero, c, p).Select(pg => pg.Text));

    // ─── تقدّم الأطفال: الحواديت اللي اتكمّلت ───

    public static bool IsDone(StoryChar c, StoryProblem p) => Preferences.Get($"buddy_story_{c}_{p}", false);
    /// <summary>
    /// The key is built from the enum member names, for example "buddy_story_Cat_Dark", so renaming
    /// a member changes the key and old progress is no longer found; IsDone returns false when no
    /// key exists.
    /// </summary>
    public static void MarkDone(StoryChar c, StoryProblem p) => Preferences.Set($"buddy_story_{c}_{p}", true);
    /// <summary>كمّل حدوتة واحدة على الأقل؟</summary>
    public static bool AnyDone() => Chars.Any(c => Problems.Any(p => IsDone(c, p)));
}
