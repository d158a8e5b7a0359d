/*
 * Supplies the Arabic-language card sequences shown before and after each CaldeLix level, and
 * remembers which of them a user has already finished. For maps a key string to an array of
 * IntroCard values. Most keys get a shared static array, while two engineer keys get a sequence
 * built on each call by splicing in an extra card. KeyOf turns a CaldeLixLevel into one of the
 * three level keys For understands. IsDone and MarkDone read and rewrite a single comma-separated
 * string kept in MAUI Preferences under DoneKey, so completion is stored beyond the running
 * process and shared by every key; neither calls For, so any string can be marked or checked.
 */
using Microsoft.Maui.Storage;

namespace CylaRex.CaldeLix;

/// <summary>
/// محتوى النوافذ التمهيدية لكل مستوى.
/// AI & Engineering Education Lab
/// </summary>
public static class CaldeLixIntro
{
    /// <summary>
    /// Preference name for the completion list. The stored value is every finished key joined with
    /// commas, for example "explorer,maze", and a missing preference reads as "" which splits into
    /// no entries at all. Because the comma is the separator, a key given to IsDone or MarkDone
    /// must not contain one: MarkDone("a,b") is saved as the two entries "a" and "b", and
    /// IsDone("a,b") then compares against those pieces and returns false.
    /// </summary>
    const string DoneKey = "caldelix_intro_done";

    /// <summary>
    /// Each constant is one character from the Unicode private use area, which has no standard
    /// meaning, so what appears on screen depends entirely on the font that draws it. Every escape
    /// here is a single UTF-16 unit, so each string has length one. The icon arrays in the cards
    /// below hold strings of this same one-character form.
    /// </summary>
    const string Child = "\uF1AE";
    const string Robot = "\uF544";
    const string Brain = "\uF5DC";
    const string Eye = "\uF06E";
    const string Hand = "\uF256";
    const string Up = "\uF062";
    const string Lightbulb = "\uF0EB";
    const string Cogs = "\uF085";
    const string Calculator = "\uF1EC";
    const string FaceSmile = "\uF118";
    const string Language = "\uF1AB";
    const string Film = "\uF008";
    const string Database = "\uF1C0";
    const string Wave = "\uF83E";
    /// <summary>
    /// This value lies below U+F000, unlike its neighbours, but still within the private use range
    /// U+E000 to U+F8FF, so the same font dependence holds.
    /// </summary>
    const string Network = "\uE4E2";
    const string Chart = "\uF201";
    const string Mountain = "\uF6FC";
    const string Scale = "\uF24E";
    const string Flask = "\uF0C3";
    const string Check = "\uF00C";
    const string Warning = "\uF071";
    const string Map = "\uF279";
    const string Flag = "\uF11E";
    const string Route = "\uF4D7";
    const string Book = "\uF02D";
    const string Code = "\uF121";
    const string Star = "\uF005";
    const string Bullseye = "\uF140";

    /// <summary>
    /// Matching is exact and case-sensitive, and any other key, null included, falls to the discard
    /// arm and yields an empty array, never null, so callers can iterate without a check. Most keys
    /// return the shared static array itself, so every caller sees the same instances; "think_eng"
    /// and "sign_eng" build a new array on each call. For "think_eng", Take(3) keeps HARDER, YOUR
    /// TURN and EVOLUTION, TreeCard becomes the fourth card, and Skip(3) restores the QUIZ card,
    /// five cards in all. "sign_eng" is the three Sign cards followed by SoftmaxCard, four in all.
    /// </summary>
    public static IReadOnlyList<IntroCard> For(string key) => key switch
    {
        "explorer"   => Explorer,
        "trainer"    => Trainer,
        "engineer"   => Engineer,
        "maze"       => Maze,
        "compare"    => Compare,
        "think"      => Think,
        "think_eng"  => Think.Take(3).Append(TreeCard).Concat(Think.Skip(3)).ToArray(),
        "sign"       => Sign,
        "sign_eng"   => Sign.Append(SoftmaxCard).ToArray(),  // المهندس يشوف الحسبة جوّه الرسمة
        // Outro: تظهر بعد ما يخلّص المستوى
        "outro_explorer" => OutroExplorer,
        "outro_trainer"  => OutroTrainer,
        "outro_engineer" => OutroEngineer,
        _ => Array.Empty<IntroCard>()
    };

    /// <summary>
    /// Maps a learner level to its intro key: Explorer gives "explorer", Trainer gives "trainer",
    /// and every other value, including a number cast to the enum that names no member, gives
    /// "engineer". The result is therefore never empty, and For always has cards for it. Prefixing
    /// "outro_" to the result gives exactly the three outro keys For recognizes. Keys such as
    /// "maze", "compare", "think" or "sign" are never produced here and reach For only when passed
    /// to it directly.
    /// </summary>
    public static string KeyOf(CaldeLixLevel level) => level switch
    {
        CaldeLixLevel.Explorer => "explorer",
        CaldeLixLevel.Trainer  => "trainer",
        _ => "engineer"
    };

    /// <summary>
    /// Returns whether the key appears as a whole entry in the stored list. Splitting with
    /// RemoveEmptyEntries means a missing or empty preference gives no entries and so false, and
    /// stray commas, as in ",explorer,", are ignored. Contains uses default string equality, which
    /// is ordinal and case-sensitive: with "explorer,maze" stored, IsDone("maze") is true, while
    /// IsDone("Maze") and IsDone("ma") are false. IsDone("") is always false, since empty entries
    /// are dropped before the check.
    /// </summary>
    public static bool IsDone(string key) =>
        Preferences.Get(DoneKey, "").Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(key);

    /// <summary>
    /// Records a key with a read, modify and write cycle: it parses the current value the same way
    /// IsDone does, inserts the key into a set, and writes the whole list back under the same
    /// preference name. Calling it again for a key already present leaves storage untouched, so
    /// repeating it when a sequence ends again is harmless. It accepts any string, whether or not
    /// For has cards for it.
    /// </summary>
    public static void MarkDone(string key)
    {
        // Turning the entries into a HashSet drops duplicates, so a stored "maze,maze" counts as
        // one entry and is rewritten as a single one once a new key is added. The set's
        // enumeration order decides how the joined string is laid out, so the saved order may
        // differ from the order of calls; IsDone only checks membership, so this has no effect on
        // its answers.
        var done = Preferences.Get(DoneKey, "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        // HashSet.Add returns false when the key is already in the set, which skips the write.
        // Example: with "explorer" stored, MarkDone("trainer") writes a two-entry list such as
        // "explorer,trainer", and a second MarkDone("trainer") returns without touching
        // Preferences. An empty key is not in the parsed set, so it is added and written, leaving
        // a trailing empty entry such as "explorer,trainer,"; the next read discards it again, so
        // IsDone("") stays false.
        if (done.Add(key))
            Preferences.Set(DoneKey, string.Join(",", done));
    }

    // Outro للمستوى المبتدئ: يربط تجربة التدريب بالمبادئ اللي اتعلّمها
    static readonly IntroCard[] OutroExplorer =
    {
        new IntroCard("WELL DONE", "علّمت الروبوت حاجات كتير!",
            new[]
            {
                "يقف قدّام العائق.",
                "يفهم رسمتك.",
                "يرتّب اللعب.",
                "ويتعلّم لوحده."
            },
            new[] { "\uF544", "\uF005" }),

        new IntroCard("DECISION TREE", "شجرة القرار",
            new[]
            {
                "الروبوت بيسأل سؤال.",
                "وبيمشي في الفرع اللي فيه الإجابة."
            },
            new[] { "\uF5DC", "\uF4D7" }),

        new IntroCard("QUIZ", "الروبوت اتعلّم منين؟",
            new[] { "فكّر في اللي عملته." },
            new[] { "\uF544" },
            "اختار:", new[]
            {
                new IntroChoice("\uF1AE", "من أمثلتي", true,
                    "صح! اتعلّم من الأمثلة اللي وريتهاله."),
                new IntroChoice("\uF0EB", "عرف من غير حاجة", false,
                    "لأ، محتاج أمثلة أو محاولات عشان يتعلّم.")
            }),

        new IntroCard("QUIZ", "لو علّمته غلط؟",
            new[] { "زي «علّمه العكس»." },
            new[] { "\uF544" },
            "اختار:", new[]
            {
                new IntroChoice("\uF544", "هيعمل الغلط", true,
                    "صح! بيعمل اللي إنت علّمتهوله."),
                new IntroChoice("\uF00C", "هيعرف الصح لوحده", false,
                    "لأ، بيعمل اللي إنت علّمتهوله بالظبط.")
            }),

        new IntroCard("QUIZ", "لما اصطدم في «لوحده»؟",
            new[] { "الروبوت عمل إيه بعدها؟" },
            new[] { "\uF544" },
            "اختار:", new[]
            {
                new IntroChoice("\uF5DC", "افتكر وغيّر طريقه", true,
                    "صح! ده التعلّم بالمكافأة."),
                new IntroChoice("\uF071", "اصطدم تاني", false,
                    "لأ، افتكر الاصطدام ومعملهوش تاني.")
            }),

        new IntroCard("NEXT", "إنت مدرّب روبوتات!",
            new[] { "في المستوى الجاي هتعرف الحسابات اللي جوّه الروبوت." },
            new[] { "\uF005", "\uF544" }),
    };

    // Outro للمستوى المتوسط
    static readonly IntroCard[] OutroTrainer =
    {
        new IntroCard("YOU BUILT", "اللي عملته في المستوى ده",
            new[]
            {
                "علّمت خلية عصبية تقف قدّام العائق، وشفت الأوزان بتتغيّر مع كل غلطة.",
                "علّمت موتورين يتبعوا الخط.",
                "قارنت برنامجك بالذكاء الاصطناعي.",
                "شفت التطوّر بيكتب قاعدته، وشفت رسومات محدش يقدر يكتب لها قاعدة."
            },
            new[] { "\uF5DC", "\uF24E", "\uF121" }),

        new IntroCard("BIG IDEA", "إمتى نبرمج وإمتى ندرّب؟",
            new[]
            {
                "لو القاعدة سهلة وواضحة: البرنامج أسرع وأضمن.",
                "لو القاعدة صعبة أو مستحيلة نكتبها: ندرّب الذكاء الاصطناعي بأمثلة."
            },
            new[] { "\uF121", "\uF5DC" }),

        new IntroCard("QUIZ", "الخلية غلطت في مثال",
            new[] { "هتعمل إيه؟" },
            new[] { "\uF5DC" },
            "اختار:", new[]
            {
                new IntroChoice("\uF24E", "تعدّل أوزانها شوية", true,
                    "صح! كل غلطة بتحرّك الأوزان ناحية الإجابة الصح."),
                new IntroChoice("\uF071", "تمسح كل حاجة وتبدأ من الأول", false,
                    "لأ، بتعدّل شوية بس على قد الغلطة.")
            }),

        new IntroCard("QUIZ", "روبوت يقرا إشارة مرسومة",
            new[] { "إيه الأنسب؟" },
            new[] { "\uF544" },
            "اختار:", new[]
            {
                new IntroChoice("\uF5DC", "ندرّب ذكاء اصطناعي بأمثلة", true,
                    "صح! مفيش قاعدة مربعات بتنفع مع كل الرسومات."),
                new IntroChoice("\uF121", "نكتب قاعدة مربعات", false,
                    "جرّبتها: كل واحد بيرسم بطريقته، والقاعدة بتفشل.")
            }),

        new IntroCard("QUIZ", "يقف لو المسافة أقل من \u206620\u2069 سم",
            new[] { "إيه الأنسب؟" },
            new[] { "\uF544" },
            "اختار:", new[]
            {
                new IntroChoice("\uF121", "برنامج بشرط واحد", true,
                    "صح! القاعدة واضحة، والبرنامج أسهل وأضمن."),
                new IntroChoice("\uF5DC", "ندرّب ذكاء اصطناعي", false,
                    "ينفع، بس محتاج أمثلة وتدريب لحاجة شرط واحد بيعملها.")
            }),

        new IntroCard("NEXT", "المستوى الجاي",
            new[] { "هتعرف الحسابات اللي جوّه: الخطأ، والمشتقة، والشبكة." },
            new[] { "\uF1EC", "\uE4E2" }),
    };

    // Outro للمستوى المهندس
    static readonly IntroCard[] OutroEngineer =
    {
        new IntroCard("YOU BUILT", "اللي عملته في المستوى ده",
            new[]
            {
                "شفت الخلية بتنزل على منحنى الخطأ خطوة خطوة.",
                "رجّعت المشتقات من الخطأ لحد الوزن في رسم الحسبة.",
                "درّبت شبكة \u20663→4→3\u2069 وفرّقت بين أمثلة التدريب والاختبار.",
                "ظبطت متتبّع خط، وخلّيت شجرة قرار تكتب قاعدتها، وشبكة تقرا الرسم."
            },
            new[] { "\uF201", "\uE4E2", "\uF1EC" }),

        new IntroCard("BIG IDEA", "التعميم أهم من الحفظ",
            new[]
            {
                "الشبكة اللي بتحفظ أمثلتها بس بتفشل في الجديد.",
                "عشان كده بنسيب أمثلة للاختبار ما تشوفهاش وقت التدريب."
            },
            new[] { "\uF1C0", "\uF00C" }),

        new IntroCard("QUIZ", "خطأ التدريب بينزل وخطأ الاختبار بيطلع",
            new[] { "ده معناه إيه؟" },
            new[] { "\uF201" },
            "اختار:", new[]
            {
                new IntroChoice("\uF071", "الشبكة بتحفظ بدل ما تتعلّم", true,
                    "صح! محتاجة أمثلة أكتر وأنوع، أو تدريب أقل."),
                new IntroChoice("\uF00C", "الشبكة بقت أحسن", false,
                    "لأ، المهم أداؤها على الأمثلة اللي ما شافتهاش.")
            }),

        new IntroCard("QUIZ", "معدّل التعلّم كبير قوي",
            new[] { "يحصل إيه؟" },
            new[] { "\uF6FC" },
            "اختار:", new[]
            {
                new IntroChoice("\uF6FC", "الخطوة تعدّي القاع وتتهز", true,
                    "صح! الخطوة الكبيرة بتنط فوق أقل نقطة."),
                new IntroChoice("\uF062", "يتعلّم أسرع دايمًا", false,
                    "مش دايمًا: لو كبير قوي بيتهز وممكن مايوصلش.")
            }),

        new IntroCard("QUIZ", "الروبوت بيتهز حوالين الخط",
            new[] { "في متتبّع الخط، نعمل إيه؟" },
            new[] { "\uF4D7" },
            "اختار:", new[]
            {
                new IntroChoice("\uF00C", "نزوّد Kd أو نقلّل Kp", true,
                    "صح! الجزء D بيهدّي، والجزء P الكبير بيعمل اهتزاز."),
                new IntroChoice("\uF071", "نزوّد Kp", false,
                    "لأ، الجزء P الأكبر بيزوّد الاهتزاز.")
            }),

        new IntroCard("DONE", "مهندس ذكاء اصطناعي",
            new[] { "تقدر تصدّر الشبكة لروبوت أردوينو حقيقي وتجرّبها على الأرض." },
            new[] { "\uF544", "\uF121", "\uF005" }),

    };

    // ── المستوى الأول ──
    static readonly IntroCard[] Explorer =
    {
        new IntroCard("LEARNING", "إزاي بنتعلّم؟",
            new[] { "إنت اتعلّمت حاجات كتير.", "جرّبت، وشفت، وافتكرت." },
            new[] { "\uF1AE", "\uF0EB" }),

        new IntroCard("MACHINE", "ده روبوت",
            new[] { "الروبوت آلة.", "بيعمل اللي إحنا بنعلّمهوله." },
            new[] { "\uF544", "\uF085" }),

        new IntroCard("SMART MACHINE", "الروبوت يقدر يتعلّم!",
            new[] { "لو وريناه أمثلة، بيفتكرها.", "ده اسمه ذكاء اصطناعي." },
            new[] { "\uF544", "\uF5DC" }),

        new IntroCard("SENSOR", "عين الروبوت",
            new[] { "الروبوت عنده عين صغيرة.", "بتشوف العائق: قريب ولا بعيد." },
            new[] { "\uF06E", "\uF544" }),

        new IntroCard("QUIZ", "العائق قريب جدًا!",
            new[] { "الروبوت المفروض يعمل إيه؟" },
            new[] { "\uF544" },
            "اختار:", new[]
            {
                new IntroChoice("\uF256", "يقف", true, "صح! يقف عشان مايخبطش."),
                new IntroChoice("\uF062", "يمشي", false, "هيخبط في العائق! الأحسن يقف.")
            }),

        new IntroCard("TEACHER", "إنت المعلّم",
            new[] { "هتقول للروبوت: هنا امشي، وهنا اقف.", "وبعدين نشوفه اتعلّم ولا لأ." },
            new[] { "\uF1AE", "\uF544", "\uF005" }),
    };

    // ── المستوى المتوسط ──
    static readonly IntroCard[] Trainer =
    {
        new IntroCard("ARTIFICIAL INTELLIGENCE", "يعني إيه ذكاء اصطناعي؟",
            new[] { "الذكاء الاصطناعي برامج بتخلّي الآلة تعمل حاجات كنا فاكرين إنها محتاجة تفكير الإنسان.", "زي إنها تتعرّف على صورة، أو تفهم كلام، أو تاخد قرار." },
            new[] { "\uF544", "\uF5DC" }),
        new IntroCard("AROUND YOU", "الذكاء الاصطناعي حواليك",
            new[] { "الموبايل اللي بيفتح لما يشوف وشّك.", "الترجمة من لغة للغة.", "الفيديوهات اللي بتظهرلك على حسب اللي بتحبه." },
            new[] { "\uF118", "\uF1AB", "\uF008" }),
        new IntroCard("QUIZ", "مين فيهم بيتعلّم؟",
            new[] { "واحدة بس فيهم اتعلّمت من أمثلة كتير." },
            new[] { "\uF140" },
            "اختار:", new[]
            {
                new IntroChoice("\uF1EC", "الآلة الحاسبة", false,
                    "الآلة الحاسبة بتمشي على قواعد ثابتة اتكتبت فيها، ومابتتعلّمش حاجة جديدة."),
                new IntroChoice("\uF118", "فتح الموبايل بالوش", true,
                    "صح! النظام ده اتعلّم من صور وشوش كتير إزاي يعرف وشّك.")
            }),
        new IntroCard("PROGRAMMING vs LEARNING", "برمجة ولا تعلّم؟",
            new[] { "في البرمجة العادية: إنت بتكتب القاعدة بنفسك. مثلًا: «لو العائق قريب، اقف».", "في التعلّم الآلي: إنت بتدّي أمثلة، والآلة تطلّع القاعدة لوحدها." },
            new[] { "\uF121", "\uF5DC" }),
        new IntroCard("DATA", "الأمثلة هي البيانات",
            new[] { "كل مثال فيه حاجتين: الآلة شافت إيه، والإجابة الصح.", "كل ما الأمثلة تكتر وتبقى متنوعة، الآلة تتعلّم أحسن. ولو الأمثلة غلط، هتتعلّم الغلط." },
            new[] { "\uF1C0", "\uF00C" }),
        new IntroCard("SENSOR", "الحساس بيجيب البيانات",
            new[] { "حساس المسافة بيطلّع صوت عالي جدًا ودانّا مابتسمعهوش، ويستنى الصدى يرجع.", "زي الخفاش بالظبط: كل ما الصدى يرجع أسرع، العائق يبقى أقرب." },
            new[] { "\uF83E", "\uF06E" }),
        new IntroCard("NEURON", "الخلية العصبية الصناعية",
            new[] { "مستوحاة من خلايا المخ، بس هي أبسط منها بكتير: حسبة صغيرة.", "بتضرب قراءة الحساس في رقم اسمه «الأهمية»، وتزوّد «الميل»، وتقرر." },
            new[] { "\uE4E2", "\uF24E" }),
        new IntroCard("THE LAB", "هتعمل إيه في المعمل؟",
            new[] { "أ: هتعلّم روبوت يقف قبل العائق، وتشوف الميزان جوّاه بيتغيّر.",
                    "ب: هتعلّم روبوت يمشي على خط بحساسين.",
                    "ج و د و ه: هتقارن برنامجك بالذكاء الاصطناعي في مهام سهلة، وصعبة، ومستحيلة." },
            new[] { "\uF544", "\uF4D7", "\uF11E" }),
    };

    // ── المستوى المهندس ──
    static readonly IntroCard[] Engineer =
    {
        new IntroCard("AI · ML · DL", "ذكاء اصطناعي، تعلّم آلي، تعلّم عميق",
            new[] { "الذكاء الاصطناعي: أي نظام بيعمل مهام محتاجة ذكاء. ممكن يكون قواعد مكتوبة أو تعلّم.", "التعلّم الآلي: جزء منه، الآلة بتتعلّم من البيانات بدل ما نكتب القواعد.", "التعلّم العميق: جزء من التعلّم الآلي، بيستخدم شبكات عصبية فيها طبقات كتير." },
            new[] { "\uF5DC", "\uE4E2", "\uF201" }),
        new IntroCard("TYPES OF LEARNING", "أنواع التعلّم",
            new[] { "بإشراف: أمثلة ومعاها الإجابة الصح. ده اللي هنعمله في المعمل.", "بدون إشراف: أمثلة من غير إجابات، والآلة تلاقي مجموعات متشابهة.", "بالتعزيز: الآلة تجرّب وتاخد مكافأة أو عقاب، وتتعلّم من النتيجة." },
            new[] { "\uF00C", "\uF1C0", "\uF005" }),
        new IntroCard("MODEL", "النموذج",
            new[] { "النموذج حسبة بتاخد مدخلات (قراءات الحساسات) وتطلّع مخرج (القرار).", "جوّاه أرقام اسمها أوزان. التدريب = نغيّر الأوزان لحد ما القرارات تبقى صح." },
            new[] { "\uF085", "\uF24E" }),
        new IntroCard("LOSS", "إزاي نقيس الغلط؟",
            new[] { "بنحسب رقم اسمه «الخطأ»: كل ما الإجابة تبعد عن الصح، يكبر.", "هدف التدريب كله إن الرقم ده يصغر." },
            new[] { "\uF140", "\uF201" }),
        new IntroCard("GRADIENT DESCENT", "النزول من الجبل",
            new[] { "تخيّل إنك فوق جبل في ضباب، ومش شايف القاع. بتحسّ الأرض تحت رجلك مايلة لفين، وتاخد خطوة لتحت.", "ده Gradient Descent: المشتقة بتقول الخطأ مايل لفين، والخطوة بتروح عكسها." },
            new[] { "\uF6FC", "\uF201" }),
        new IntroCard("QUIZ", "سؤال",
            new[] { "عندك 100 مثال. هتختبر الشبكة على إيه؟" },
            new[] { "\uF0C3" },
            "اختار:", new[]
            {
                new IntroChoice("\uF1C0", "نفس الأمثلة اللي اتدرّبت عليها", false,
                    "ده زي ما تمتحن في نفس أسئلة المذاكرة: ممكن تجيب الدرجة كاملة وإنت حافظ مش فاهم."),
                new IntroChoice("\uF0C3", "أمثلة سايبينها على جنب ما اتدرّبتش عليها", true,
                    "صح! كده بنعرف هل الشبكة اتعلّمت القاعدة فعلًا ولا حفظت الأمثلة.")
            }),
        new IntroCard("NEURAL NETWORK", "الشبكة العصبية",
            new[] { "خلايا كتير متوصّلة في طبقات: طبقة مدخلات، وطبقة مخفية، وطبقة مخرجات.", "الخلية الواحدة بتقسم بخط مستقيم بس، والشبكة بتقدر ترسم حدود متعرّجة." },
            new[] { "\uE4E2", "\uF5DC" }),
        new IntroCard("LIMITS", "حدود الذكاء الاصطناعي",
            new[] { "النموذج بيتعلّم من البيانات، فلو البيانات ناقصة أو فيها انحياز، قراراته هتبقى غلط بنفس الطريقة.", "ومش كل روبوت شاطر يبقى بيتعلّم: فيه أنظمة تحكّم زي PID شغّالة بقانون ثابت، وهتشوفها في آخر المعمل." },
            new[] { "\uF071", "\uF24E" }),
        new IntroCard("THE LAB", "خريطة المعمل",
            new[] { "أ: خلية واحدة بتتعلّم بـ Gradient Descent.",
                    "ب: رسم الحسبة، والخطأ وهو راجع لورا.",
                    "ج: شبكة الروبوت، وتصديرها لأردوينو حقيقي.",
                    "د: متتبّع خط بـ PID.",
                    "ه: الذكاء الاصطناعي بيكتب قاعدته، بالتطوّر وبشجرة قرار.",
                    "و: يقرا الرسم، والحسبة اللي جوّه." },
            new[] { "\uF279", "\uF544" }),
    };

    // ── مستوى المقارنة ──
    static readonly IntroCard[] Compare =
    {
        new IntroCard("PROGRAM vs AI", "طريقتين لنفس المهمة",
            new[]
            {
                "المهمة: الروبوت يقف قبل العائق.",
                "طريقة 1: إنت تكتب القاعدة بنفسك، زي البرنامج اللي بتعمله في المحاكي.",
                "طريقة 2: تدّي الذكاء الاصطناعي أمثلة، وهو يطلّع القاعدة لوحده."
            },
            new[] { "\uF121", "\uF5DC" }),

        new IntroCard("QUIZ", "سؤال",
            new[] { "لو علّمنا الذكاء الاصطناعي مثال غلط، هيحصل إيه؟" },
            new[] { "\uF071" },
            "اختار:", new[]
            {
                new IntroChoice("\uF00C", "هيعرف إنه غلط ويسيبه", false,
                    "لأ، هو مايعرفش الصح من الغلط: بيصدّق الأمثلة اللي بندّيهاله."),
                new IntroChoice("\uF071", "ممكن يتعلّم الغلط", true,
                    "صح! الذكاء الاصطناعي على قد أمثلته. هتجرّب ده بنفسك.")
            }),

        new IntroCard("THE RACE", "السباق",
            new[] { "الاتنين هيمشوا ناحية العائق، ونشوف كل واحد وقف فين، وإيه الفرق بينهم، وإمتى نستخدم إيه." },
            new[] { "\uF544", "\uF11E" }),
    };

    // ── مستوى: فكّر بنفسك (المرحلة ج) ──
    static readonly IntroCard[] Think =
    {
        new IntroCard("HARDER", "مهمة أصعب",
            new[] { "الروبوت دلوقتي في ممر متعرّج، وعنده 3 حساسات مسافة: شمال، وقدّام، ويمين.", "القرار الصح بيعتمد على التلاتة مع بعض، وكل منحنى شكله مختلف." },
            new[] { "\uF4D7", "\uF06E" }),

        new IntroCard("YOUR TURN", "جرّب إنت الأول",
            new[] { "هتكتب سطور «لو… يبقى…» وتجرّبها على 3 ممرات.", "مش سهلة! والمعمل هيعدّ محاولاتك." },
            new[] { "\uF121", "\uF11E" }),

        new IntroCard("EVOLUTION", "سيبه يفكّر",
            new[] { "بعدها هنعمل 50 روبوت، كل واحد بقاعدة عشوائية. محدش هيقولهم حاجة.", "اللي يوصل أبعد يكمّل، ونغيّر في قاعدته حاجة صغيرة، ونجرّب تاني. جيل ورا جيل، زي الطبيعة." },
            new[] { "\uF544", "\uF0EB" }),

        new IntroCard("QUIZ", "الاختبار الحقيقي",
            new[] { "الذكاء الاصطناعي اتعلّم على 3 ممرات. نختبر قاعدته فين؟" },
            new[] { "\uF0C3" },
            "اختار:", new[]
            {
                new IntroChoice("\uF4D7", "على نفس الـ3 ممرات", false,
                    "هو اتعلّم عليهم، فطبيعي يعدّيهم. ده مش اختبار حقيقي."),
                new IntroChoice("\uF11E", "على ممر جديد ما شافوش", true,
                    "صح! كده نعرف قاعدته بتنفع في أي ممر، ولا في الممرات اللي اتدرّب عليها بس.")
            }),
    };

    // بطاقة إضافية لمستوى المهندس فقط، بعد بطاقة التطوّر
    static readonly IntroCard TreeCard = new IntroCard("DECISION TREE", "شجرة القرار",
        new[] { "طريقة تانية: إنت تسوق الروبوت بإيدك، والكمبيوتر يسجّل كل لحظة: الحساسات قرت إيه، وإنت عملت إيه.",
                "بعدها يبني شجرة: كل مربع سؤال عن حساس زي «قدّام أقل من 30 سم؟»، ويختار السؤال اللي بيقسم أمثلتك أحسن تقسيم.",
                "شجرة عميقة قوي بتحفظ حتى غلطاتك، وقصيرة قوي بتبقى أبسط من المشكلة." },
        new[] { "\uF256", "\uE4E2" });

    // ── مستوى الرسمة (المرحلة د) ──
    static readonly IntroCard[] Sign =
    {
        new IntroCard("IMPOSSIBLE RULE", "قاعدة مستحيلة",
            new[] { "الروبوت هيشوف إشارة مرسومة بالإيد: سهم يمين، أو سهم شمال، أو قف.", "الكاميرا بتشوف الرسمة شبكة 8 في 8 مربعات: كل مربع ملوّن ولا لأ." },
            new[] { "\uF06E", "\uF256" }),

        new IntroCard("QUIZ", "سؤال",
            new[] { "اتنين رسموا سهم يمين: واحد كبير فوق، وواحد صغير تحت. نفس المربعات اتلوّنت؟" },
            new[] { "\uF06E" },
            "اختار:", new[]
            {
                new IntroChoice("\uF00C", "أيوه، نفس المربعات", false,
                    "لأ! كل رسمة بتلوّن مربعات مختلفة، وده اللي بيخلّي كتابة القاعدة صعبة جدًا."),
                new IntroChoice("\uF071", "لأ، مربعات مختلفة", true,
                    "صح! وعشان كده أي قاعدة بالمربعات هتغلط كتير.")
            }),

        new IntroCard("LEARN FROM EXAMPLES", "الحل: أمثلة",
            new[] { "هتحاول الأول تكتب قاعدة بالمربعات، وتشوفها بتغلط فين.", "وبعدين ترسم كام مثال لكل إشارة، والذكاء الاصطناعي يتعلّم منهم ويقرا رسومات ما شافهاش.", "ده نفس اللي بيخلّي الموبايل يعرف وشّك." },
            new[] { "\uF1C0", "\uF5DC" }),
    };

    // بطاقة softmax إضافية لمستوى المهندس (تظهر بعد بطاقات الرسمة)
    static readonly IntroCard SoftmaxCard = new IntroCard("SOFTMAX", "جوّه الحسبة",
        new[] { "كل مربع ليه وزن لكل إشارة. بنضرب ونجمع، ونطلع بـ3 درجات.", "دالة softmax بتحوّل الدرجات لاحتمالات مجموعها 1، والأكبر هو الإجابة. والتدريب بيظبط الأوزان بنفس طريقة المرحلة (أ)." },
        new[] { "\uF1EC", "\uF201" });

    // ── مستوى المتاهة ──
    static readonly IntroCard[] Maze =
    {
        new IntroCard("MAZE", "روبوت المتاهة",
            new[] { "في مسابقات الروبوت، الروبوت بيتحط في متاهة ولازم يوصل للنص لوحده.", "عنده تلات حساسات: شمال، وقدّام، ويمين. كل حساس بيقول فيه عائق ولا لأ." },
            new[] { "\uF544", "\uF06E" }),

        new IntroCard("ALGORITHM", "يعني إيه خوارزمية؟",
            new[] { "الخوارزمية خطوات واضحة بنمشي عليها عشان نحل مشكلة، زي وصفة الأكل.", "الروبوت مابيفكّرش لوحده: بيمشي على الخطوات اللي في الخوارزمية بالظبط." },
            new[] { "\uF02D", "\uF085" }),

        new IntroCard("WALL FOLLOWING", "إيدك على العائق",
            new[] { "لو حطّيت إيدك الشمال على العائق ومشيت من غير ما تشيلها، هتوصل للمخرج في متاهات كتير.", "دي قاعدة LSRB: جرّب شمال، وبعدين على طول، وبعدين يمين، ولو كله مقفول ارجع." },
            new[] { "\uF256", "\uF4D7" }),

        new IntroCard("QUIZ", "سؤال",
            new[] { "الروبوت قدّامه عائق، والشمال مفتوح، واليمين مفتوح. بقاعدة LSRB يروح فين؟" },
            new[] { "\uF544" },
            "اختار:", new[]
            {
                new IntroChoice("\uF060", "شمال", true,
                    "صح! الشمال أول حاجة في الترتيب، وهو مفتوح."),
                new IntroChoice("\uF061", "يمين", false,
                    "اليمين مفتوح، بس القاعدة بتجرّب الشمال الأول.")
            }),

        new IntroCard("FLOOD FILL", "خريطة الأرقام",
            new[] { "طريقة أذكى: كل خانة بتاخد رقم = عدد الخطوات للهدف، والروبوت بيروح دايمًا للرقم الأصغر.", "كل ما يشوف عائق جديد يحدّث الخريطة. دي الطريقة اللي بتستخدمها روبوتات مسابقات Micromouse." },
            new[] { "\uF279", "\uF11E" }),
    };
}
