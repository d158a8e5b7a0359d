/*
 * Holds the question and choice types and a fixed, in-memory bank of diagnostic questions grouped
 * by rule id. ForRule filters the static All array by ordinal rule-id equality and returns a fresh
 * array on each call. Pick draws one question from that result at random, preferring ids absent
 * from the caller's set. Render swaps the {pin} placeholder for the pin name wrapped in
 * left-to-right marks, or for a fixed fallback when the pin is null or whitespace. DialogueCatalog
 * layers enabled flags and custom questions on top of ForRule, so bank entries and custom
 * questions share this shape and id space.
 */
namespace CylaRex.Services;

/// <summary>One selectable answer inside an error dialogue.</summary>
public sealed class DialogueChoice
{
    /// <summary>
    /// Label text for the choice; it may contain {pin}, so it goes through Render like the prompt
    /// does.
    /// </summary>
    public required string TextAr { get; init; }
    /// <summary>
    /// Response paired with this choice. In the bank, wrong choices get a reply that steers toward
    /// the cause, and the correct one gets a confirming reply.
    /// </summary>
    public required string ReplyAr { get; init; }
    /// <summary>
    /// Defaults to false, so only the one choice that sets it counts as correct. Every bank
    /// question sets it on exactly one choice, and DialogueCatalog drops any loaded custom question
    /// that does not have exactly one correct choice among at least two.
    /// </summary>
    public bool IsCorrect { get; init; }
}

/// <summary>One learner-facing diagnostic question.</summary>
public sealed class DialogueQuestion
{
    /// <summary>
    /// Key for everything stateful about a question: DialogueCatalog's disabled set, IsCustom
    /// lookups and the alreadyAsked set passed to Pick all compare by Id. Ids therefore have to be
    /// unique across the bank and custom questions. Bank ids follow ruleId plus a letter, and
    /// custom ids start with "custom.".
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// Compared with == (ordinal, case-sensitive) against the requested rule in ForRule. A question
    /// whose RuleId matches no Rules constant is never returned for any rule.
    /// </summary>
    public required string RuleId { get; init; }
    /// <summary>
    /// For bank entries this is one of the Skills values. Custom questions take the skill from
    /// DialogueCatalog.RuleTitles, or an empty string when the rule has no title entry there.
    /// </summary>
    public required string SkillId { get; init; }
    /// <summary>
    /// Question text; any {pin} inside it is replaced by Render at display time.
    /// </summary>
    public required string PromptAr { get; init; }
    /// <summary>
    /// Array order matters in two places: Correct returns the first correct choice, and
    /// DialogueCatalog.AddCustomAsync marks correctness by position (the choice at index
    /// correctIndex).
    /// </summary>
    public required DialogueChoice[] Choices { get; init; }

    /// <summary>
    /// Enumerable.First throws InvalidOperationException when no choice has IsCorrect set, so
    /// reading Correct needs at least one correct choice. If several were marked, the earliest in
    /// Choices would be returned.
    /// </summary>
    public DialogueChoice Correct => Choices.First(c => c.IsCorrect);
}

/// <summary>
/// Toolkit-owned, deterministic diagnostic dialogue content.
///
/// This is deliberately content only — no model/network dependency. A rule
/// firing never waits on a model; it picks one of these ready-made questions
/// locally and instantly. Replies follow the toolkit's principle: explain
/// *why* (electrical/logical reason), never just hand over the fix.
///
/// {pin} is a placeholder substituted with the offending pin name at render
/// time.
/// </summary>
public static class ErrorDialogueBank
{
    // Markers used to keep technical tokens legible inside RTL sentences.
    private const string L = "\u200E";

    /// <summary>Renders a template, substituting the offending pin (or a neutral fallback).</summary>
    public static string Render(string template, string? pin)
        => template.Replace("{pin}", string.IsNullOrWhiteSpace(pin) ? "ده" : $"{L}{pin}{L}");

    /// <summary>All questions for one rule. Empty if the rule has no bank entry.</summary>
    public static IReadOnlyList<DialogueQuestion> ForRule(string ruleId)
        => string.IsNullOrEmpty(ruleId) ? [] : All.Where(q => q.RuleId == ruleId).ToArray();

    /// <summary>
    /// Picks one question for a rule at random.
    /// Prefers ones not already asked this session so repeated errors rotate
    /// phrasing instead of showing the identical question every time.
    /// </summary>
    public static DialogueQuestion? Pick(string ruleId, ISet<string>? alreadyAsked = null)
    {
        // A null or empty rule id already yields an empty pool here, because ForRule returns []
        // for it. An unknown rule id also filters to an empty pool.
        var pool = ForRule(ruleId);
        // Returning null instead of throwing lets a rule with no bank entry fire without a
        // dialogue; callers must handle the null.
        if (pool.Count == 0) return null;

        // With no set supplied, every question counts as unseen. Example: the pool is
        // [pwm_pin_not_pwm.a, pwm_pin_not_pwm.b] and alreadyAsked holds ".a", so unseen is [".b"]
        // and that question is returned. If alreadyAsked holds both, unseen is empty and the full
        // pool is used. Pick only reads alreadyAsked and never adds to it, so the caller has to
        // record the returned Id for rotation to work.
        var unseen = alreadyAsked is null
            ? pool
            : pool.Where(q => !alreadyAsked.Contains(q.Id)).ToArray();

        // All seen once already? Fall back to the full pool (lets repeats through).
        var source = unseen.Count > 0 ? unseen : pool;
        // Random.Shared.Next(n) yields 0 to n-1. Here n is at least 1, because an empty pool
        // returned earlier and source falls back to the non-empty pool. With two unseen questions,
        // each comes back about half the time.
        return source[Random.Shared.Next(source.Count)];
    }

    // Named constants so callers reference names, not raw strings.
    public static class Rules
    {
        /// <summary>
        /// These values must match, character for character, the RuleId strings written literally
        /// in the All entries below. Those entries do not reference the constants, so changing a
        /// value here without also changing the entries makes ForRule return nothing for that rule.
        /// DialogueCatalog.RuleTitles is keyed by these constants, so its settings summary lists
        /// one row per constant.
        /// </summary>
        public const string PwmPinNotPwm = "pwm_pin_not_pwm";
        public const string MapTargetNotPwm = "map_target_not_pwm";
        public const string MotorWithoutDriver = "motor_without_driver";
        public const string ServoWithoutComponent = "servo_without_component";
        /// <summary>
        /// Shares the timing skill with WhileWithoutDelay; the two rules have separate question
        /// sets.
        /// </summary>
        public const string ForeverWithoutDelay = "forever_without_delay";
        public const string WhileWithoutDelay = "while_without_delay";
        /// <summary>
        /// Uses the pwm skill like the first two rules, because its questions are about driving
        /// colour channels from PWM pins.
        /// </summary>
        public const string RgbWithoutComponent = "rgb_without_component";
    }

    /// <summary>
    /// Skill ids attached to questions through SkillId. Bank entries spell them as literals, so the
    /// same matching rule as for Rules applies.
    /// </summary>
    public static class Skills
    {
        /// <summary>
        /// Shared by three rules (PwmPinNotPwm, MapTargetNotPwm and RgbWithoutComponent), so any
        /// grouping by skill gathers their questions together.
        /// </summary>
        public const string Pwm = "pwm";
        public const string Timing = "timing";
        public const string MotorDriver = "motor_driver";
        public const string Servo = "servo";
    }

    /// <summary>
    /// A constant interpolated string is allowed because L and the text are both constants. It is
    /// reused in the pwm_pin_not_pwm replies, while other entries write the same pin list out
    /// literally, so changing it here does not update them.
    /// </summary>
    private const string PwmPins = $"{L}D3, D5, D6, D9, D10, D11{L}";

    /// <summary>
    /// Bank content. Each rule has 2+ questions, each with 2+ plausible choices.
    /// Exactly one choice is correct; authors grow coverage by adding more
    /// questions/choices here without touching any call sites.
    /// </summary>
    private static readonly DialogueQuestion[] All =
    [
        // ── pwm_pin_not_pwm ────────────────────────────────────
        new()
        {
            // In these interpolated strings, {{pin}} produces the literal text {pin} for Render to
            // replace later, while {L} and {PwmPins} are filled in when the array is built.
            // Non-interpolated strings, such as the first choice, write {pin} directly. A new
            // entry needs a unique Id, a RuleId and SkillId matching the constants, and exactly
            // one IsCorrect choice; callers then pick it up through ForRule with no other change.
            Id = "pwm_pin_not_pwm.a",
            RuleId = "pwm_pin_not_pwm",
            SkillId = "pwm",
            PromptAr = $"لقيت {L}analogWrite{L} على الدبوس {{pin}}. برأيك ليه ده مش هيشتغل؟",
            Choices =
            [
                new() { TextAr = "الدبوس {pin} مش موصول بسلك", ReplyAr = "التوصيل مش المشكلة هنا. حتى لو وصّلته صح، الدبوس ده مش هيعرف يطلّع تدرّج. فكّر تاني في نوع الدبوس نفسه." },
                new() { TextAr = $"الدبوس {{pin}} مش من دبابيس {L}PWM{L}", IsCorrect = true, ReplyAr = $"بالظبط 👏 دبابيس {L}PWM{L} على الأردوينو هي {PwmPins} بس، وعليها علامة {L}~{L} على اللوحة. غيّر الدبوس لواحد منهم." },
                new() { TextAr = $"القيمة اللي بكتبها أكبر من {L}255{L}", ReplyAr = "لأ، القيمة نفسها مش المشكلة. المشكلة في الدبوس — مش كل دبابيس الأردوينو بتعرف تطلّع إشارة متدرّجة." },
            ]
        },
        new()
        {
            Id = "pwm_pin_not_pwm.b",
            RuleId = "pwm_pin_not_pwm",
            SkillId = "pwm",
            PromptAr = $"عايز تعتّم {L}LED{L} بالتدريج. الدبوس {{pin}} هيعرف يعمل كده؟",
            Choices =
            [
                new() { TextAr = $"لأ — التعتيم محتاج دبوس عليه علامة {L}~{L}", IsCorrect = true, ReplyAr = $"صح 👏 العلامة {L}~{L} معناها إن الدبوس بيعرف {L}PWM{L}. الدبابيس دي هي {PwmPins}." },
                new() { TextAr = "آه — أي دبوس رقمي بيعرف يعمل تعتيم", ReplyAr = $"مش بالظبط. الدبوس الرقمي العادي بيعرف {L}HIGH{L} أو {L}LOW{L} بس — مفيش حاجة بينهم. التعتيم محتاج {L}PWM{L}." },
                new() { TextAr = "آه — بس لازم أحط مقاومة أكبر", ReplyAr = $"المقاومة بتحمي الـ{L}LED{L}، مش بتعمل تدرّج. التدرّج بييجي من الدبوس نفسه لما يكون {L}PWM{L}." },
            ]
        },

        // ── map_target_not_pwm ─────────────────────────────────
        new()
        {
            Id = "map_target_not_pwm.a",
            RuleId = "map_target_not_pwm",
            SkillId = "pwm",
            PromptAr = $"بلوك {L}map{L} بيطلّع قيمته على الدبوس {{pin}}. إيه المشكلة؟",
            Choices =
            [
                new() { TextAr = $"المدى اللي في {L}map{L} غلط", ReplyAr = $"المدى مش المشكلة. حتى لو كان مظبوط، الدبوس ده مش هيعرف يعبّر عن القيم اللي بين {L}0{L} و{L}255{L}." },
                new() { TextAr = $"لازم أستخدم {L}analogWrite{L} بدل {L}map{L}", ReplyAr = $"بلوك {L}map{L} جوّاه {L}analogWrite{L} أصلاً. المشكلة مش في البلوك — في الدبوس اللي بيكتب عليه." },
                new() { TextAr = $"الدبوس {{pin}} مش {L}PWM{L}، فمش هيعرف يطلّع التدرّج", IsCorrect = true, ReplyAr = $"بالظبط 👏 {L}map{L} بيحوّل القراءة لمدى {L}0–255{L}، والمدى ده محتاج دبوس {L}PWM{L} يطلّعه. جرّب {L}D9{L}." },
            ]
        },
        new()
        {
            Id = "map_target_not_pwm.b",
            RuleId = "map_target_not_pwm",
            SkillId = "pwm",
            PromptAr = $"بلوك {L}map{L} بيحوّل قراءة البوتانشومتر لمدى {L}0–255{L}. المدى ده معناه إيه؟",
            Choices =
            [
                new() { TextAr = $"قيمة متدرّجة، ومحتاجة دبوس {L}PWM{L} عشان تطلع", IsCorrect = true, ReplyAr = $"صح 👏 المدى {L}0–255{L} هو مدى {L}PWM{L}. عشان الأردوينو يطلّعه فعلاً، لازم الدبوس يكون من {L}D3, D5, D6, D9, D10, D11{L}." },
                new() { TextAr = "رقم الدبوس اللي هيشتغل", ReplyAr = $"لأ، ده مدى القيمة مش رقم دبوس. الأردوينو عنده دبابيس لحد {L}D13{L} بس." },
                new() { TextAr = "عدد المرات اللي الكود هيتكرر فيها", ReplyAr = $"لأ، {L}map{L} مالوش علاقة بالتكرار. هو بيحوّل قيمة من مدى لمدى تاني." },
            ]
        },

        // ── motor_without_driver ───────────────────────────────
        new()
        {
            Id = "motor_without_driver.a",
            RuleId = "motor_without_driver",
            SkillId = "motor_driver",
            PromptAr = $"في كودك بلوك تحكم في موتور، بس مفيش درايفر {L}L298N{L} في الدائرة. ليه ده مهم؟",
            Choices =
            [
                new() { TextAr = "الدرايفر بيخلّي الكود أسهل", ReplyAr = "الدرايفر مش راحة في الكود — هو ضرورة كهربائية. من غيره الموتور مش هيلف أصلاً." },
                new() { TextAr = "الأردوينو لوحده مش بيقدر يشغّل موتور — التيار المطلوب أكبر منه", IsCorrect = true, ReplyAr = "بالظبط 👏 دبوس الأردوينو بيطلّع تيار صغير جداً، والموتور محتاج تيار أكبر بكتير. الدرايفر هو اللي بيجيب التيار ده من البطارية." },
                new() { TextAr = "الدرايفر بيحوّل الإشارة الرقمية لتناظرية", ReplyAr = "مش ده دوره الأساسي. الدرايفر بيضخّم التيار — فكّر فيه كمفتاح قوي بين البطارية والموتور، الأردوينو بيقوله يفتح ولا يقفل." },
            ]
        },
        new()
        {
            Id = "motor_without_driver.b",
            RuleId = "motor_without_driver",
            SkillId = "motor_driver",
            PromptAr = $"لو وصّلت موتور {L}DC{L} على دبوس أردوينو مباشرة، إيه اللي هيحصل؟",
            Choices =
            [
                new() { TextAr = "هيلف بس ببطء", ReplyAr = "أخطر من مجرد بطء — الدبوس نفسه ممكن يتلف، لأن الموتور بيسحب تيار أكبر من طاقته." },
                new() { TextAr = "هيلف عادي", ReplyAr = "لأ. التيار اللي الموتور محتاجه أكبر بكتير من اللي الدبوس بيتحمله." },
                new() { TextAr = "الموتور مش هيلف، وممكن دبوس الأردوينو يتلف", IsCorrect = true, ReplyAr = $"صح 👏 وعشان كده بنحط {L}L298N{L} — بياخد إشارة ضعيفة من الأردوينو ويشغّل بيها تيار قوي جاي من البطارية." },
            ]
        },

        // ── servo_without_component ────────────────────────────
        new()
        {
            Id = "servo_without_component.a",
            RuleId = "servo_without_component",
            SkillId = "servo",
            PromptAr = $"كودك فيه أمر تحريك سيرفو، بس مفيش سيرفو على الكانفاس. إيه اللي هيحصل لما تشغّل؟",
            Choices =
            [
                new() { TextAr = "مفيش حاجة هتحصل — الأمر هيتنفّذ في الفراغ", IsCorrect = true, ReplyAr = $"صح 👏 الكود بيبعت الإشارة على الدبوس، بس مفيش حاجة مستقبلة فبتضيع. أضف سيرفو ووصّله بدبوس {L}PWM{L}." },
                new() { TextAr = "الأردوينو هيطلّع رسالة خطأ", ReplyAr = "الأردوينو مش بيعرف إن مفيش سيرفو. هو بيبعت الإشارة وخلاص — والإشارة بتضيع في الهوا." },
                new() { TextAr = "الكود مش هيشتغل من أصله", ReplyAr = "الكود هيشتغل عادي، بس من غير أي تأثير. ودي أخطر أنواع الغلط — كل حاجة شكلها تمام ومفيش نتيجة." },
            ]
        },
        new()
        {
            Id = "servo_without_component.b",
            RuleId = "servo_without_component",
            SkillId = "servo",
            PromptAr = $"السيرفو بيتوصل بأنهي نوع دبوس؟",
            Choices =
            [
                new() { TextAr = "أي دبوس رقمي", ReplyAr = $"قريب، بس مش أي دبوس. السيرفو بيحدد زاويته من طول النبضة، والنبضة دي محتاجة دبوس {L}PWM{L}." },
                new() { TextAr = $"دبوس {L}PWM{L}", IsCorrect = true, ReplyAr = $"صح 👏 الزاوية بتتحدد من طول النبضة، وده اللي {L}PWM{L} بيعمله. الدبابيس المتاحة: {L}D3, D5, D6, D9, D10, D11{L}." },
                new() { TextAr = $"دبوس تناظري من {L}A0{L} لـ{L}A5{L}", ReplyAr = $"لأ، دبابيس {L}A{L} بتقرا مش بتكتب. السيرفو محتاج دبوس {L}PWM{L} من دبابيس {L}D{L}." },
            ]
        },

        // ── forever_without_delay ──────────────────────────────
        new()
        {
            Id = "forever_without_delay.a",
            RuleId = "forever_without_delay",
            SkillId = "timing",
            PromptAr = $"حلقة {L}forever{L} عندك من غير أي {L}delay{L} جوّاها. ليه ده مشكلة؟",
            Choices =
            [
                new() { TextAr = "الحلقة مش هتشتغل", ReplyAr = "لأ، هتشتغل — بس بسرعة رهيبة. المشكلة في السرعة مش في التشغيل." },
                new() { TextAr = "الكود هيتوقف بعد شوية", ReplyAr = "مش هيتوقف. هيفضل يلف بأقصى سرعة، وده بالظبط اللي بيعمل المشكلة." },
                new() { TextAr = "المعالج هيلف بأقصى سرعة من غير ما ياخد نفس", IsCorrect = true, ReplyAr = $"بالظبط 👏 من غير {L}delay{L} الحلقة بتتكرر آلاف المرات في الثانية. حتى {L}10ms{L} بتفرق كتير." },
            ]
        },
        new()
        {
            Id = "forever_without_delay.b",
            RuleId = "forever_without_delay",
            SkillId = "timing",
            PromptAr = $"عايز {L}LED{L} يومض، فحطيت أمر تشغيل وأمر إطفاء جوّه {L}forever{L} من غير {L}delay{L}. هتشوف إيه؟",
            Choices =
            [
                new() { TextAr = $"الـ{L}LED{L} هيبان مضوي على طول، مش هيومض", IsCorrect = true, ReplyAr = $"صح 👏 التبديل بيحصل أسرع من عين الإنسان، فبتشوفه مضوي باستمرار. حط {L}delay{L} بين التشغيل والإطفاء." },
                new() { TextAr = "هيومض بسرعة كبيرة", ReplyAr = "قريب — بس أسرع من إن عينك تلحقه. النتيجة إنه هيبان ثابت مش وامض." },
                new() { TextAr = "مش هيضوي خالص", ReplyAr = $"هيضوي، بس مش هيومض. التبديل بيحصل بسرعة تخلّيك تشوفه مضوي على طول." },
            ]
        },

        // ── while_without_delay ────────────────────────────────
        new()
        {
            Id = "while_without_delay.a",
            RuleId = "while_without_delay",
            SkillId = "timing",
            PromptAr = $"حلقة {L}while{L} من غير {L}delay{L} جوّاها. إيه أسوأ حاجة ممكن تحصل؟",
            Choices =
            [
                new() { TextAr = "الكود هيبطّأ شوية", ReplyAr = $"أسوأ من كده. لو الشرط مابيتغيّرش، الأردوينو هيعلّق تماماً ومش هيخرج من الحلقة." },
                new() { TextAr = "الأردوينو ممكن يعلّق ومايخرجش من الحلقة", IsCorrect = true, ReplyAr = $"بالظبط 👏 طول ما الشرط صح، {L}while{L} بتفضل تلف. الـ{L}delay{L} بتدي فرصة للقيم تتحدّث فيخرج منها." },
                new() { TextAr = "الحلقة هتتنفّذ مرة واحدة بس", ReplyAr = $"لأ، {L}while{L} بتفضل تتكرر طول ما الشرط صح — ودي المشكلة بالظبط." },
            ]
        },
        new()
        {
            Id = "while_without_delay.b",
            RuleId = "while_without_delay",
            SkillId = "timing",
            PromptAr = $"إيه الفرق اللي بتعمله {L}delay{L} جوّه حلقة {L}while{L}؟",
            Choices =
            [
                new() { TextAr = "بتخلّي الحلقة تتوقف", ReplyAr = $"مش بتوقفها — بتديها مهلة بين كل لفة والتانية عشان القيم تتحدّث." },
                new() { TextAr = "بتقلّل عدد مرات التكرار للنص", ReplyAr = $"مش نسبة ثابتة. الـ{L}delay{L} بتحدد الزمن بين اللفات، مش عددها." },
                new() { TextAr = $"بتدي فرصة للقراءات تتحدّث قبل اللفة الجاية", IsCorrect = true, ReplyAr = $"صح 👏 من غير مهلة، الحلقة بتقرا نفس القيمة آلاف المرات قبل ما تتغيّر أصلاً." },
            ]
        },

        // ── rgb_without_component ──────────────────────────────
        new()
        {
            Id = "rgb_without_component.a",
            RuleId = "rgb_without_component",
            SkillId = "pwm",
            PromptAr = $"كودك بيتحكم في ألوان {L}LED{L} ملوّن، بس مفيش {L}RGB LED{L} في الدائرة. ليه الكود مش هيبيّن حاجة؟",
            Choices =
            [
                new() { TextAr = $"الأمر بيتبعت على الدبابيس بس مفيش مكوّن مستقبل", IsCorrect = true, ReplyAr = $"صح 👏 أضف مكوّن {L}RGB LED{L} ووصّل أرجله التلاتة بدبابيس {L}PWM{L}." },
                new() { TextAr = "اللون مش مظبوط", ReplyAr = $"المشكلة أساسية أكتر من كده — مفيش {L}LED{L} ملوّن في الدائرة أصلاً عشان يبيّن أي لون." },
                new() { TextAr = $"لازم {L}LED{L} عادي الأول", ReplyAr = $"الـ{L}RGB LED{L} مكوّن مستقل بذاته، مش محتاج {L}LED{L} عادي جنبه." },
            ]
        },
        new()
        {
            Id = "rgb_without_component.b",
            RuleId = "rgb_without_component",
            SkillId = "pwm",
            PromptAr = $"الـ{L}RGB LED{L} محتاج كام دبوس، وليه؟",
            Choices =
            [
                new() { TextAr = "دبوس واحد، واللون بيتبعت كرقم", ReplyAr = $"لأ، اللون بيتكوّن من تلات ألوان أساسية، وكل واحد محتاج دبوس لوحده." },
                new() { TextAr = "تلات دبابيس، وأي دبابيس تنفع", ReplyAr = $"التلاتة صح 👍 بس لازم يكونوا {L}PWM{L} — عشان تتحكم في شدة كل لون، مش تشغيل وإطفاء بس." },
                new() { TextAr = $"تلات دبابيس {L}PWM{L} — واحد لكل لون أساسي", IsCorrect = true, ReplyAr = $"بالظبط 👏 أحمر وأخضر وأزرق، كل واحد بشدة مختلفة، وخلطهم بيدّي كل الألوان. والشدة دي محتاجة {L}PWM{L}." },
            ]
        },
    ];
}
