using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

/// <summary>
/// The Adventure Lab behind the Studio story cards: the multiple choice is the real product.
/// A kid reads the hero's situation, picks what to DO about it (that word = a sensor),
/// then picks what the hero should DO about the signal (that word = an actuator). Get the
/// act right and the hero succeeds, gets a star and can keep going.
/// </summary>
public static class Adventure
{
    /// <summary>What each story word really is: a SENSE and an ACT.</summary>
    public static (string Emoji, string Idea, MountType Mount) SenseCard(SenseKind k) => k switch
    {
        SenseKind.Obstacle => ("👀", "لما يشوف عقبة قدامه",               MountType.Ultrasonic),
        SenseKind.Dark     => ("🌙", "لما الدنيا تبقى ضلمة",              MountType.Light),
        SenseKind.Smoke    => ("💨", "لما يشمّ دخان",                     MountType.Smoke),
        _                  => ("👣", "لما حد غريب يقرّب",                 MountType.Ultrasonic),
    };
    /// <summary>
    /// A null NeedsMount means the act needs no particular mount on the hero.
    /// </summary>
    public static (string Emoji, string Idea, MountType? NeedsMount) ActCard(ActKind k) => k switch
    {
        ActKind.Jump  => ("🦘", "ينُط فوقها",        null),
        ActKind.Stop  => ("🛑", "يقف مكانه",         null),
        ActKind.Light => ("💡", "ينوّر لمبته",        MountType.Led),
        ActKind.Spray => ("💦", "يرشّ عليها مية",     null),
        _             => ("🚨", "يطلق الإنذار",       MountType.Buzzer),
    };
    /// <summary>What light BELONGS on the hero (for the Dark mission).</summary>
    public static readonly MountType[] LightTypes = { MountType.Led, MountType.RgbLed, MountType.Lamp };

    public class Mission
    {
        public string Id { get; init; } = "";
        public string Emoji { get; init; } = "";
        public string Title { get; init; } = "";
        public string Story { get; init; } = "";
        public SenseKind Sense { get; init; }
        public ActKind CorrectAct { get; init; }
        public ActKind[] ActChoices { get; init; } = Array.Empty<ActKind>();
        public string SuccessText { get; init; } = "";
    }

    /// <summary>The missions that teach by now, written around the words a child hears first.</summary>
    public static readonly Mission[] Missions =
    {
        new()
        {
            Id = "cat", Emoji = "🐱", Title = "أنقِذ القطة",
            Story = "قطة صغيرة محتاجة مساعدة في آخر الطريق!\nبس الطريق مليان صناديق… بطلك لازم يعدّيها من غير ما يخبط.",
            Sense = SenseKind.Obstacle, CorrectAct = ActKind.Jump,
            ActChoices = new[] { ActKind.Jump, ActKind.Stop, ActKind.Alarm },
            SuccessText = "وصل للقطة وأنقذها! \nعينه الألتراسونيك شافت كل صندوق قبلها بوقت كافي."
        },
        new()
        {
            Id = "dark", Emoji = "🌙", Title = "الضلمة جاية",
            Story = "الشمس بتغرب وبطلك لسه بعيد عن بيته…\nلو الدنيا ضلمت وهو من غير نور هيخاف ويقف!",
            Sense = SenseKind.Dark, CorrectAct = ActKind.Light,
            ActChoices = new[] { ActKind.Light, ActKind.Alarm, ActKind.Jump },
            SuccessText = "حسّاس الضوء حسّ بالضلمة، اللمبة نوّرت،\nوبطلك وصل البيت سليم!"
        },
        new()
        {
            Id = "thief", Emoji = "🦹", Title = "الحرامي!",
            Story = "حرامي بيقرّب من ألعاب بطلك بالليل!\nبطلك واقف حارس… بس إزاي هيعرف إن حد جيه؟",
            Sense = SenseKind.Stranger, CorrectAct = ActKind.Alarm,
            ActChoices = new[] { ActKind.Alarm, ActKind.Jump, ActKind.Stop },
            SuccessText = "أول ما الحرامي قرّب، الحسّاس حسّ بيه\nوالإنذار خوّفه فجري!"
        },
        new()
        {
            Id = "fire", Emoji = "🔥", Title = "الحريقة الصغيرة",
            Story = "نار صغيرة ولعت في السكة اللي بتودّي لبيت بطلك!\nلو محدش طفاها وهي صغيرة هتكبر… بس هو هيعرف بيها إزاي؟",
            Sense = SenseKind.Smoke, CorrectAct = ActKind.Spray,
            ActChoices = new[] { ActKind.Spray, ActKind.Jump, ActKind.Alarm },
            SuccessText = "حسّاس الدخان شمّ النار من بعيد،\nوبطلك رشّ المية وطفاها وهي لسه صغيرة!\nووصل البيت وهو بطل مطافي حقيقي!"
        },
    };

    /// <summary>
    /// This throws when no mission has the given id. Callers must pass one of the ids in Missions.
    /// </summary>
    public static Mission Get(string id) => Missions.First(m => m.Id == id);

    /// <summary>Best (highest) stars a student ever earned on a mission.</summary>
    public static int StarsOf(string id)
    {
        // Stars live under a per-mission preference key, and 0 means no star record.
        var stars = Microsoft.Maui.Storage.Preferences.Get($"buddy_adv_stars_{id}", 0);
        // A mission marked done only by the older boolean flag, with no star record, counts as one
        // star.
        if (stars == 0 && Microsoft.Maui.Storage.Preferences.Get($"buddy_adv_{id}", false))
            stars = 1;
        return stars;
    }

    public static void SetStars(string id, int stars)
    {
        // Only an improvement is stored, so replaying with fewer stars never lowers the best
        // score. The stored value is clamped to 1–3, so 5 is stored as 3.
        if (stars > StarsOf(id))
            Microsoft.Maui.Storage.Preferences.Set($"buddy_adv_stars_{id}", Math.Clamp(stars, 1, 3));
        // The done flag is written even when the stars are not, so calling with 0 still marks the
        // mission done (IsDone then reports 1 star).
        Microsoft.Maui.Storage.Preferences.Set($"buddy_adv_{id}", true); // keep the old "done" flag
    }

    /// <summary>
    /// This is true after any SetStars call or through the older done flag alone.
    /// </summary>
    public static bool IsDone(string id) => StarsOf(id) > 0;
}
