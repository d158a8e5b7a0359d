/*
 * Lets a teacher turn the circuit and block program on the canvas into a graded challenge, with
 * every requirement worked out from the canvas instead of typed in: component counts, block types
 * and the traced output behaviour. OnSaveAsClassChallenge gathers text, difficulty, grade and
 * assistant settings through a chain of prompts, builds a CircuitChallenge, uploads it to one or
 * more classes, then stores a canvas snapshot under the challenge Id as its reference project.
 * SaveChallengeSolutionEditsAsync works on the challenge held in the _edit* fields. It derives the
 * same requirements again and pushes them to a tournament, or to a class and optionally to other
 * classes holding the same challenge Id. PickEditReferenceAsync chooses which project such an edit
 * starts from. SameTraces and DescribeSolutionChanges build the confirmation text, and
 * FriendlyName supplies its labels.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CylaRex.Models;
using CylaRex.Canvas;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // ─────────────────────────────────────────────────────────────
    // 🎓 حفظ الحل ده في فصل كتحدي جديد متحسب تلقائياً (للمدرّس)
    //     بيحسب المتطلبات من الكانفاس الحالي: المكونات بالكمية +
    //     أنواع البلوكات + سلوك المخرجات — يعني المدرّس مش بيكتب أي رقم.
    // ─────────────────────────────────────────────────────────────
    private async void OnSaveAsClassChallenge(object sender, EventArgs e)
    {
        // Non-teachers get no message at all; the handler simply returns.
        var svc = CylaRex.Services.ClassroomService.Instance;
        if (!svc.IsTeacher) return;

        var classes = svc.GetActiveClasses();
        if (classes.Count == 0)
        {
            await DisplayAlertAsync("لا توجد فصول", "أنشئ فصلاً أولاً من صفحة الفصل الدراسي 🎓 (في صفحة التحديات).", "حسناً");
            return;
        }
        var comps = DeriveComponentRequirements();
        // A canvas holding only the Arduino board counts as empty, because the board alone gives
        // no requirement a student could miss.
        if (comps.Count == 0 || (comps.Count == 1 && comps.ContainsKey("ArduinoComponent")))
        {
            await DisplayAlertAsync("الدائرة فارغة", "ابنِ الدائرة النموذجية (الحل الصحيح) على الكانفاس أولاً،\nوالتطبيق هيستنتج المتطلبات منها تلقائياً.", "حسناً");
            return;
        }

        // Blocks are counted and the reference behaviour is traced before any prompt appears. If
        // the trace is not gradable, the teacher has not yet typed anything that would be lost.
        var blocks = CylaRex.Services.CircuitChallengeEvaluator.CountBlocks(_blocks);
        var reference = TraceReferenceBehavior();
        if (!await ConfirmReferenceIsGradableAsync(reference)) return;

        string? title = await DisplayPromptAsync("🎓 تحدي جديد للفصل", "اسم التحدي (مثلاً: إشارة المرور):", "التالي", "إلغاء", maxLength: 40);
        // The title is the only required text: a cancel, an empty answer or a blank answer aborts
        // the whole save.
        if (string.IsNullOrWhiteSpace(title)) return;
        string? desc = await DisplayPromptAsync("وصف التحدي", "اكتب المطلوب من الطالب بكلماتك:", "التالي", "إلغاء", maxLength: 800);
        // Only a cancel stops here; an empty description is accepted and stored as an empty
        // string.
        if (desc is null) return;
        // The cancel button here means "no hint", so a null result becomes an empty string instead
        // of aborting.
        string? hint = await DisplayPromptAsync("تلميح (اختياري)", "تلميح يظهر للطالب لو طلبه — سيبه فاضي لو مش عايز:", "التالي", "بدون تلميح", maxLength: 250) ?? "";
        // نقاط مستقلة لكل نقطة — بدل حقل نص واحد.
        var lessonList = new List<string>();
        // Collects at most 15 lesson points, one per prompt, and stops at the first blank or
        // cancelled answer. Three entries followed by a blank give three trimmed points joined by
        // newlines.
        for (; lessonList.Count < 15; )
        {
            bool first = lessonList.Count == 0;
            string? bullet = await DisplayPromptAsync(first ? "📚 نقاط الدرس (اختياري)" : $"📚 نقطة رقم {lessonList.Count + 1}", first ? "اكتب أول نقطة من نقاط الدرس (تظهر في «مركز المراجعة»). سيبها فاضية للتخطي:" : "اكتب نقطة تانية، أو سيبها فاضية للإنهاء:", "➕ أضف", first ? "تخطّي" : "خلاص", maxLength: 300);
            if (string.IsNullOrWhiteSpace(bullet)) break;
            lessonList.Add(bullet.Trim());
        }
        string lessonPoints = string.Join("\n", lessonList);
        string? diffChoice = await DisplayActionSheetAsync("مستوى الصعوبة", "إلغاء", null, "⭐ سهل", "⭐⭐ متوسط", "⭐⭐⭐ صعب");
        if (diffChoice is null || diffChoice == "إلغاء") return;
        // Three stars must be tested first because "⭐⭐⭐" also starts with "⭐⭐". In the reverse
        // order a hard challenge would be stored as 2.
        int difficulty = diffChoice.StartsWith("⭐⭐⭐") ? 3 : diffChoice.StartsWith("⭐⭐") ? 2 : 1;
        // الدرجة القصوى للتحدي (تظهر في تصحيح الطالب؛ القيمة الافتراضية 100).
        string? maxGradeText = await DisplayPromptAsync("📊 الدرجة النهائية", "أقصى درجة للتحدي — الطالب ياخد نسبته منها:", "التالي", "إلغاء", maxLength: 4, keyboard: Keyboard.Numeric, placeholder: "100");
        if (maxGradeText is null) return;
        // Anything unparsable, zero or negative falls back to 100: "abc" and "0" give 100, while
        // "50" gives 50. The four-character limit caps the grade at 9999.
        int maxGrade = int.TryParse(maxGradeText.Trim(), out int mg) && mg > 0 ? mg : 100;
        string? astPick = await DisplayActionSheetAsync("🤖 المساعد الذكي (Braralin AI)", "إلغاء", null,
            "✅ يساعد على طول", "🔢 يساعد عدد محاولات محدّد", "🚫 بدون مساعدة (اختبار)");
        if (astPick is null || astPick == "إلغاء") return;
        int assistantLimit = -1; // -1 = يساعد على طول، 0 = منع كامل، N>0 = أول N محاولة
        if (astPick.StartsWith("🚫")) assistantLimit = 0;
        else if (astPick.StartsWith("🔢"))
        {
            string? n = await DisplayPromptAsync("عدد المحاولات بمساعدة", "المساعد يفضل شغّال لأول كام محاولة؟ (بعدها يتوقف)",
                "تمام", "إلغاء", maxLength: 2, keyboard: Keyboard.Numeric, placeholder: "3");
            if (n is null) return;
            // An invalid or non-positive answer gives 3 attempts, and the two-digit limit caps the
            // value at 99.
            assistantLimit = int.TryParse(n.Trim(), out int nv) && nv > 0 ? nv : 3;
        }

        // فصل واحد = مباشرة، أكتر من واحد = صفحة اختيار.
        List<string> targetCodes;
        // With exactly one class the picker page is skipped and that class is the only target.
        if (classes.Count == 1)
        {
            targetCodes = new List<string> { classes[0].Code };
        }
        else
        {
            var picked = await MultiClassPickerPage.PickAsync(Navigation, title.Trim(), classes);
            // Cancelling the picker or choosing no class ends the save without uploading anything.
            if (picked is null || picked.Count == 0) return;
            targetCodes = picked;
        }

        bool lockBlocks = false;
        // The lock question is asked only if at least one chosen class is a locked class;
        // cancelling it cancels the whole save.
        if (targetCodes.Any(LockedBlocks.IsLockedClass))
        {
            var choice = await AskLockBlocksAsync(this, false);
            if (choice is null) return;
            lockBlocks = choice.Value;
        }

        // TraceVersion 6 matches the constant that SaveChallengeSolutionEditsAsync checks; any
        // stored challenge with another version is treated as having changed behaviour.
        var challenge = new CircuitChallenge
        {
            Title = title.Trim(),
            Desc = desc.Trim(),
            Hint = hint.Trim(),
            LessonPoints = lessonPoints.Trim(),
            Difficulty = difficulty,
            MaxGrade = maxGrade,
            AssistantHelpLimit = assistantLimit,
            RequiredComponents = comps,
            RequiredBlocks = blocks,
            ExpectedBehavior = reference.Idle,
            ExpectedBehaviorActive = reference.Active,
            ExpectedTimings = reference.Timings,
            ExpectedBehaviorByGamepad = reference.Gamepad,
            ExpectedInputChannels = reference.Inputs.Channels,
            ExpectedBehaviorByInputs = CylaRex.Services.InputScenarioGrader.ToStored(reference.Inputs),
            TraceVersion = 6
        };

        // ✅ المراجعة الموجّهة: الحل المحفوظ جاهز كخطوات مقترحة يعدّلها المدرّس.
        var guidedCheck = await DisplayActionSheetAsync("🚶 مراجعة موجّهة خطوة بخطوة؟", "تخطّي", null,
            "✅ ابنيها من حلّي (تقدر تعدّلها)");
        // Guided steps are attached only when the teacher picks the build option and then confirms
        // the editor. A null result from the editor leaves the challenge with its default steps.
        if (guidedCheck is not null && guidedCheck.StartsWith("✅"))
        {
            var suggested = BuildSuggestedGuidedSteps(comps);
            var edited = await GuidedStepsEditorPage.EditAsync(Navigation, suggested);
            if (edited is not null) challenge.GuidedSteps = edited;
        }

        var okCodes = new List<string>();
        var failCodes = new List<string>();
        // The same challenge object is uploaded once per class. LockBlocks is reassigned before
        // each upload, so only locked classes receive the lock even when other classes share the
        // upload.
        foreach (var code in targetCodes)
        {
            challenge.LockBlocks = lockBlocks && LockedBlocks.IsLockedClass(code);
            if (await svc.UploadCircuitChallengeAsync(code, challenge)) okCodes.Add(code);
            else failCodes.Add(code);
        }

        // Turns a class code back into its display name, falling back to the code itself if no
        // class matches.
        string ClassName(string code) => classes.FirstOrDefault(c => c.Code == code)?.Name ?? code;

        // One successful upload is enough to report success; classes that failed are listed in a
        // warning note.
        if (okCodes.Count > 0)
        {
            // Builds the component summary with the "Component" suffix removed: LedComponent with
            // count 2 becomes "Led×2", and a count of 1 shows just "Led".
            var compSummary = string.Join("، ", comps.Select(kv =>
                kv.Value > 1 ? $"{kv.Key.Replace("Component", "")}×{kv.Value}" : kv.Key.Replace("Component", "")));
            string where = okCodes.Count == 1
                ? "فصل «" + ClassName(okCodes[0]) + "»"
                : $"{okCodes.Count} فصول: {string.Join("، ", okCodes.Select(ClassName))}";
            string failNote = failCodes.Count == 0 ? "" : "\n\n⚠️ تعذّر النشر لـ: " + string.Join("، ", failCodes.Select(ClassName)) + " — جرّب تاني.";
            // لقطة الحل = اللي اتنشر في الفصل — دي اللي «التعديل» الجاي هيبدأ منها.
            try
            {
                // The snapshot is saved under challenge.Id, which is the key
                // PickEditReferenceAsync later loads. A failure here is only logged and does not
                // undo the publish.
                await CylaRex.Services.ProjectService.Instance.SaveChallengeReferenceAsync(
                    challenge.Id, CaptureReferenceSnapshot(challenge.Title));
            }
            catch (Exception ex) { CrashLogger.Write("SaveChallengeReference", ex); }
            // The guided note is added to the alert only when steps were actually attached.
            string guidedNote = challenge.GuidedSteps.Count > 0 ? $"\n🚶 مراجعة موجّهة: {challenge.GuidedSteps.Count} خطوات (هتظهر في مركز المراجعة)" : "";
            await DisplayAlertAsync("تم النشر 🎉",
                $"تحدي «{challenge.Title}» نزل لـ {where}.\n\n" +
                $"المتطلبات اتحسبت تلقائياً من حلّك:\n🔧 {compSummary}\n🧩 {blocks.Count} نوع بلوك مطلوب\n📊 الدرجة النهائية: {maxGrade}" +
                guidedNote + failNote, "حسناً");
        }
        else await DisplayAlertAsync("تعذّر النشر", "تحقق من الإنترنت وأعد المحاولة.", "حسناً");
    }

    // ═══════════════════════════════════════════════════════
    // تعديل حل تحدي موجود (فصل أو بطولة)
    // ═══════════════════════════════════════════════════════

    /// <summary>
    /// ينسخ الحل الحالي (الدائرة + البلوكات + الـ else) في مشروع يتحفظ كمرجع للتحدي.
    /// </summary>
    private CylaRex.Models.Project CaptureReferenceSnapshot(string name)
    {
        // Fills a new Project with the circuit from the controller plus the current block list and
        // the else markers.
        var project = new CylaRex.Models.Project { Name = name };
        _controller.CaptureCircuit(project);
        // NormalizeBlockOrder runs on the live _blocks list before copying, so the canvas list
        // itself is reordered as well. ToList then gives the project its own list instances.
        NormalizeBlockOrder(_blocks);
        project.CodeBlocks = _blocks.ToList();
        project.ElseAdded = _elseAdded.ToList();
        return project;
    }

    /// <summary>
    /// بيحدد الحل اللي التعديل هيبدأ منه: المرجع المحفوظ مع النشر لو موجود،
    /// وإلا بيسأل المدرّس يبدأ من كانفاس فاضي أو من مشروع من مشاريعه.
    /// بيرجّع Ok = false لو الاختيار اتلغى.
    /// </summary>
    public static async Task<(bool Ok, CylaRex.Models.Project? Reference)> PickEditReferenceAsync(Page page, string challengeId)
    {
        // A reference saved on this device wins, and the teacher is not asked anything.
        var saved = await CylaRex.Services.ProjectService.Instance.LoadChallengeReferenceAsync(challengeId);
        if (saved is not null) return (true, saved);

        var choice = await page.DisplayActionSheetAsync(
            "الحل الأصلي مش محفوظ على الجهاز ده (اتنشر من جهاز تاني أو قبل التحديث) — تبدأ منين؟", "إلغاء", null,
            "📂 افتح مشروع من مشاريعي",
            "⬜ ابدأ من كانفاس فاضي");
        // Only the blank-canvas option returns Ok with a null reference. A cancel, or any other
        // result, returns Ok = false at the next check.
        if (choice == "⬜ ابدأ من كانفاس فاضي") return (true, null);
        if (choice != "📂 افتح مشروع من مشاريعي") return (false, null);

        var all = await CylaRex.Services.ProjectService.Instance.LoadAllAsync();
        // مشاريع التحدّيات الأخرى مش مرجع منطقي يتعدّل كحل تحدّي.
        var projects = all.Where(p => p.ChallengeId is null).Take(30).ToList();
        if (projects.Count == 0)
        {
            await page.DisplayAlertAsync("مفيش مشاريع", "مفيش مشاريع محفوظة على الجهاز — ابدأ من كانفاس فاضي.", "حسناً");
            return (false, null);
        }
        // The number prefix keeps entries unique even when two projects share a name, so IndexOf
        // maps the choice back to the right project: "1. Car" and "2. Car" stay distinct.
        var names = projects.Select((p, i) => $"{i + 1}. {p.Name}").ToArray();
        var picked = await page.DisplayActionSheetAsync("اختار المشروع", "إلغاء", null, names);
        int idx = Array.IndexOf(names, picked);
        // A cancelled or unmatched choice gives index -1, which is reported as Ok = false.
        return idx < 0 ? (false, null) : (true, projects[idx]);
    }

    /// <summary>
    /// Two traces count as equal when they have the same number of keys and each key of a exists in
    /// b with an identical sequence. Key order is ignored, but the order of entries inside each
    /// list matters.
    /// </summary>
    private static bool SameTraces(Dictionary<string, List<string>> a, Dictionary<string, List<string>> b)
        => a.Count == b.Count && a.All(kv =>
            b.TryGetValue(kv.Key, out var other) && other.SequenceEqual(kv.Value));

    /// <summary>
    /// بيقارن الحل الجديد باللي مخزّن ويقول للمدرّس بدقّة إيه اللي اتغيّر.
    /// </summary>
    private static string DescribeSolutionChanges(
        CircuitChallenge old, Dictionary<string, int> comps,
        Dictionary<string, int> blocks, bool behaviorChanged)
    {
        // Covers every component type present before or after, sorted by name. A side that lacks a
        // type counts as 0.
        var changes = new List<string>();
        foreach (var type in old.RequiredComponents.Keys.Union(comps.Keys).OrderBy(k => k))
        {
            int before = old.RequiredComponents.TryGetValue(type, out var b) ? b : 0;
            int after = comps.TryGetValue(type, out var a) ? a : 0;
            if (before == after) continue;
            string name = FriendlyName(type);
            // Before 0 and after 2 gives "➕ LED ×2", before 2 and after 0 gives "➖ LED", and 1 to
            // 3 gives "🔧 LED: 1 ← 3".
            changes.Add(before == 0 ? $"➕ {name} ×{after}"
                : after == 0 ? $"➖ {name}"
                : $"🔧 {name}: {before} ← {after}");
        }
        // Block requirements are reported only as a single changed line: a different key count, or
        // any old key missing or holding a different count, triggers it.
        if (old.RequiredBlocks.Count != blocks.Count
            || old.RequiredBlocks.Any(kv => !blocks.TryGetValue(kv.Key, out var a) || a != kv.Value))
            changes.Add("🧩 البلوكات المطلوبة اتغيّرت");
        if (behaviorChanged) changes.Add("⚡ سلوك البرنامج (تسلسل المخرجات) اتغيّر");
        // With nothing changed the text says so, noting that wiring is compared only in guided
        // review.
        return changes.Count == 0
            ? "المكونات والبلوكات والسلوك زي ما هما (التوصيلات بتتحسب في المراجعة الموجّهة بس)."
            : string.Join("\n", changes);
    }

    /// <summary>
    /// يحفظ تعديلات حل تحدي موجود على نفس السجل (نفس الـ ID):
    /// التسليمات الجديدة بتتصحّح على الحل المعدّل، ونتائج الطلاب السابقة بتفضل زي ما هي.
    /// المراجعة الموجّهة تتسأل: تتبني من الحل المعدّل، تفضل زي ما هي، أو تتمسح.
    /// لو التحدّي متنشر في أكتر من فصل، ممكن ينعكس التعديل عليهم كلهم في خطوة واحدة.
    /// </summary>
    private async Task SaveChallengeSolutionEditsAsync()
    {
        // The edit fields are read into locals once. Without a target, or without either a class
        // or a tournament, the method returns silently.
        var target = _editTarget;
        var classCode = _editClassCode;
        var tournament = _editTournament;
        var level = _editLevel;
        if (target is null || (classCode is null && tournament is null)) return;
        var svc = CylaRex.Services.ClassroomService.Instance;

        var comps = DeriveComponentRequirements();
        // The same emptiness rule as publishing applies: a canvas holding only the Arduino board
        // is rejected.
        if (comps.Count == 0 || (comps.Count == 1 && comps.ContainsKey("ArduinoComponent")))
        {
            await DisplayAlertAsync("الدائرة فارغة", "ابنِ الحل المعدّل على الكانفاس الأول، والتطبيق هيحسب المتطلبات منه.", "حسناً");
            return;
        }
        var blocks = CylaRex.Services.CircuitChallengeEvaluator.CountBlocks(_blocks);
        var reference = TraceReferenceBehavior();
        if (!await ConfirmReferenceIsGradableAsync(reference)) return;
        var newInputs = CylaRex.Services.InputScenarioGrader.ToStored(reference.Inputs);
        // Behaviour counts as changed when the stored trace version is not 6, or when the idle
        // sequence, the gamepad traces or the stored input traces differ from the new trace.
        bool behaviorChanged = target.TraceVersion != 6
            || !target.ExpectedBehavior.SequenceEqual(reference.Idle)
            || !SameTraces(target.ExpectedBehaviorByGamepad, reference.Gamepad)
            || !SameTraces(target.ExpectedBehaviorByInputs, newInputs);
        string changes = DescribeSolutionChanges(target, comps, blocks, behaviorChanged);

        bool allClasses = false;
        List<(CylaRex.Services.ClassroomService.MyClass Cls, CircuitChallenge Ch)> copies = [];
        if (tournament is not null)
        {
            // The entrant count only adds a warning to the confirmation; it does not block saving.
            int entrants = await TournamentService.Instance.GetEntrantCountAsync(tournament.Id);
            string confirm = "بطولة «" + tournament.Title + "» هتتصحّح من دلوقتي على الحل ده:\n\n" + changes
                + (entrants > 0
                    ? $"\n\n⚠️ {entrants} طالب دخلوا البطولة بالفعل — اللي سجّل درجة هيفضل بيها " + "(اتصحّحت على الحل القديم)، وأي تسليم جديد هيتصحّح على الحل ده."
                    : "");
            if (!await DisplayAlertAsync("حفظ تعديل حل البطولة", confirm, "نعم، احفظ", "إلغاء")) return;
        }
        else
        {
            // الفصول التانية اللي فيها نفس التحدّي.
            var results = await Task.WhenAll(svc.GetActiveClasses().Where(cls => cls.Code != classCode).ToList()
                .Select(async cls => (cls, await svc.GetCircuitChallengeAsync(cls.Code, target.Id))));
            copies = results.Where(f => f.Item2 is not null).ToList()!;
            string confirm = $"تحدي «{target.Title}» هيتصحّح من دلوقتي على الحل ده:\n\n{changes}\n\n"
                + "⚠️ نتائج الطلاب اللي سلّموا قبل كده مش هتتغيّر — اتصحّحت على الحل القديم.";
            if (copies.Count > 0)
            {
                // The scope sheet appears only when copies exist. Picking the longer option,
                // matched against the same string, sets allClasses.
                string withCopies = $"💾 الفصل ده + {copies.Count} فصول تانية فيها نفس التحدي";
                await DisplayAlertAsync("حفظ تعديل الحل", confirm, "التالي");
                string? scope = await DisplayActionSheetAsync(
                    "تحدّث التحدي في…", "إلغاء", null, "💾 الفصل ده بس", withCopies);
                if (scope is null || scope == "إلغاء") return;
                allClasses = scope == withCopies;
            }
            else if (!await DisplayAlertAsync("حفظ تعديل الحل", confirm, "نعم، احفظ", "إلغاء")) return;
        }

        // المراجعة الموجّهة المحفوظة مبنية على الحل القديم — السؤال بيظهر بس لو التحدي فيه مراجعة موجّهة.
        List<GuidedStep>? newGuided = null;
        // The guided-steps question appears only when the challenge already has steps; cancelling
        // it aborts the whole save.
        if (target.HasGuidedSteps)
        {
            var guidedAction = await DisplayActionSheetAsync(
                "🚶 المراجعة الموجّهة (خطوات التوصيل مبنية على الحل القديم)", "إلغاء", null,
                "🔄 ابنيها من جديد من الحل المعدّل", "✋ سيبها زي ما هي", "🗑 امسحها");
            if (guidedAction is null || guidedAction == "إلغاء") return;
            if (guidedAction == "🔄 ابنيها من جديد من الحل المعدّل")
            {
                var rebuilt = BuildSuggestedGuidedSteps(comps);
                var edited = await GuidedStepsEditorPage.EditAsync(Navigation, rebuilt);
                // If the editor is dismissed, newGuided stays null and ApplyBehaviorToChallenge
                // leaves existing steps untouched. Choosing delete sets an empty list instead.
                newGuided = edited; // null = تراجع عن تعديل الخطوات → تفضل زي ما هي
            }
            else if (guidedAction == "🗑 امسحها") newGuided = new List<GuidedStep>();
        }

        // A single place applies the new requirements and traces. The same dictionary and list
        // instances are assigned to every challenge it is given.
        void ApplyBehaviorToChallenge(CircuitChallenge ch)
        {
            ch.RequiredComponents = comps;
            ch.RequiredBlocks = blocks;
            ch.ExpectedBehavior = reference.Idle;
            ch.ExpectedBehaviorActive = reference.Active;
            ch.ExpectedTimings = reference.Timings;
            ch.ExpectedBehaviorByGamepad = reference.Gamepad;
            ch.ExpectedInputChannels = reference.Inputs.Channels;
            ch.ExpectedBehaviorByInputs = newInputs;
            ch.TraceVersion = 6;
            if (newGuided is not null) ch.GuidedSteps = newGuided;
        }

        if (tournament is not null)
        {
            // البطولة: تحديث التحدّي جوّاها بدل ما ينزل تحدّي جديد.
            var tsvc = TournamentService.Instance;
            // The tournament (drafts included) is re-fetched so the edit is applied to the current
            // server copy; if the active tournament for this level is a different one, saving
            // stops rather than overwriting it.
            var current = await tsvc.GetActiveTournamentAsync(true, level);
            // A missing tournament, or a different active one for this level, stops the save
            // before anything is published; the canvas keeps the edits.
            if (current is null || current.Id != tournament.Id)
            {
                await DisplayAlertAsync("تعذّر الحفظ", "مش لاقي البطولة دي على السيرفر — يا إما النت فاصل، يا إما اتحذفت أو اتبدّلت ببطولة جديدة.\nتعديلاتك لسه على الكانفاس.", "حسناً");
                return;
            }
            ApplyBehaviorToChallenge(current.Challenge);
            // Any outcome other than Ok stops the method before the in-memory target or the
            // reference snapshot is touched.
            var outcome = await tsvc.PublishTournamentDetailedAsync(current, level);
            if (outcome != TournamentService.PublishOutcome.Ok)
            {
                await DisplayAlertAsync("تعذّر الحفظ",
                    outcome == TournamentService.PublishOutcome.NoNetwork
                        ? "مفيش اتصال بالسيرفر — اتأكد من النت وحاول تاني. تعديلاتك لسه على الكانفاس."
                        : "الخادم رفض الحفظ أو حصل خطأ.\n\nتفاصيل: " + tsvc.LastPublishError, "حسناً");
                return;
            }
        }
        else
        {
            // نسخة، وطبّق التعديلات عليها — لو الرفع فشل، الأصل ما يتلمسش.
            var updated = System.Text.Json.JsonSerializer.Deserialize<CircuitChallenge>(
                System.Text.Json.JsonSerializer.Serialize(target))!;
            ApplyBehaviorToChallenge(updated);
            if (!await svc.UploadCircuitChallengeAsync(classCode!, updated))
            {
                await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وحاول تاني — تعديلاتك لسه على الكانفاس.", "حسناً");
                return;
            }
        }
        // The in-memory target is updated only after the tournament publish or class upload has
        // succeeded.
        ApplyBehaviorToChallenge(target);
        System.Collections.Generic.List<string> failed = new();
        // Other classes are updated only if the teacher chose that scope. Each failure is recorded
        // by class name and the loop carries on.
        if (allClasses)
        {
            foreach (var (cls, ch) in copies)
            {
                ApplyBehaviorToChallenge(ch);
                if (!await svc.UploadCircuitChallengeAsync(cls.Code, ch)) failed.Add(cls.Name);
            }
        }
        // الحل المعدّل بقى المرجع اللي التعديل الجاي هيبدأ منه.
        try { await CylaRex.Services.ProjectService.Instance.SaveChallengeReferenceAsync(target.Id, CaptureReferenceSnapshot(target.Title)); }
        catch (Exception ex) { CrashLogger.Write("SaveChallengeReference", ex); }
        // Marks the canvas as saved only after the main save succeeded.
        MarkClean();
        // The number of other classes reported is copies minus failures, for example 3 copies with
        // 1 failure reports 2.
        string allNote = allClasses ? $"\n📤 واتحدّث في {copies.Count - failed.Count} فصول تانية." : "";
        string failNote = failed.Count == 0 ? ""
            : "\n\n⚠️ تعذّر التحديث في: " + string.Join("، ", failed) + " — جرّب تاني.";
        await DisplayAlertAsync("اتحفظ ✅",
            $"حل «{target.Title}» اتحدّث.{allNote}\n\nجرّبه بنفسك بـ🧪 من {(tournament is not null ? "صفحة البطولة" : "صفحة الفصل")} قبل ما الطلاب يحلّوه.{failNote}", "تمام");
    }

    /// <summary>
    /// Gives readable labels for the change summary; unknown types fall back to the type name with
    /// "Component" removed.
    /// </summary>
    private static string FriendlyName(string typeName) => typeName switch
    {
        "RgbLedComponent" => "RGB",
        "LedComponent" => "LED",
        "DcMotorComponent" => "الموتور",
        "ServoComponent" => "السيرفو",
        "L298DriverComponent" => "درايفر L298",
        "UltrasonicComponent" => "الألتراسونيك",
        "InfraredComponent" => "حساس IR",
        "ButtonComponent" => "الزر",
        "BuzzerComponent" => "الصفّارة",
        "RelayComponent" => "الريلاي",
        "AcLampComponent" => "المصباح",
        "ResistorComponent" => "المقاومة",
        "PotentiometerComponent" => "البوتانشومتر",
        "SmokeSensorComponent" => "حساس الدخان",
        "LightSensorComponent" => "حساس الضوء",
        "QtrSensorComponent" => "حساس الخط QTR-8",
        "DhtSensorComponent" => "حساس الحرارة",
        "LcdDisplayComponent" => "شاشة LCD",
        "Battery9VComponent" => "البطارية",
        "BluetoothComponent" => "وحدة البلوتوث",
        _ => typeName.Replace("Component", "")
    };
}
