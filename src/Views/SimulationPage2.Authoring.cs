/*
 * Publishes the teacher's canvas circuit as a graded class challenge, and later re-saves an edited
 * solution to a class or a tournament. Both paths work out the required components, the block
 * counts and a traced reference behaviour from the current canvas. Both refuse a circuit that has
 * no parts or only the Arduino board, and both confirm the reference is gradable before anything
 * else happens. Publishing runs a chain of prompts where any cancel ends the flow, then uploads
 * the challenge to each chosen class. Editing uploads a changed copy first and touches the
 * in-memory challenge only after that succeeds. After a successful save, a snapshot of the canvas
 * is stored as the reference for the next edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CylaRex.Engine;
using CylaRex.Canvas;
using CylaRex.Models;
using CylaRex.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace CylaRex.Views;

// ============================================================
// وضع المعلّم: نشر تحدّي الدائرة وتعديل حلّه بعد النشر.
// المعلّم يبني الدائرة النموذجية ويستنتج التطبيق المتطلبات منها.
// ============================================================
public partial class SimulationPage2
{
    /// <summary>
    /// Runs only for teachers. Every prompt below can end the flow, and nothing is uploaded until
    /// all the answers have been collected.
    /// </summary>
    private async void OnSaveAsClassChallenge(object? sender, EventArgs e)
    {
        var svc = ClassroomService.Instance;
        if (!svc.IsTeacher) return;
        var classes = svc.GetActiveClasses();
        if (classes.Count == 0)
        {
            await DisplayAlertAsync("لا توجد فصول", "أنشئ فصلاً أولاً من صفحة الفصل الدراسي 🎓 (في صفحة التحديات).", "حسناً");
            return;
        }

        // 1) المتطلبات تُستنتج من الدائرة الحالية
        var comps = DeriveComponentRequirements();
        // A circuit whose only part is the board counts as empty. For example,
        // {ArduinoComponent:1} stops here, while {ArduinoComponent:1, LedComponent:2} carries on.
        if (comps.Count == 0 || (comps.Count == 1 && comps.ContainsKey("ArduinoComponent")))
        {
            await DisplayAlertAsync("الدائرة فارغة",
                "ابنِ الدائرة النموذجية (الحل الصحيح) على الكانفاس أولاً،\nوالتطبيق هيستنتج المتطلبات منها تلقائياً.", "حسناً");
            return;
        }
        var blocks = CircuitChallengeEvaluator.CountBlocks(_blocks);
        // The reference is traced and checked before any prompt, so an ungradable circuit stops
        // before the teacher has typed anything.
        var reference = TraceReferenceBehavior();
        if (!await ConfirmReferenceIsGradableAsync(reference)) return;

        // 2) بيانات التحدي
        var title = await DisplayPromptAsync("🎓 تحدي جديد للفصل", "اسم التحدي (مثلاً: إشارة المرور):",
            "التالي", "إلغاء", maxLength: 40);
        // A blank or cancelled title aborts. The description below aborts only on cancel (null),
        // so an empty description is still accepted.
        if (string.IsNullOrWhiteSpace(title)) return;
        var desc = await DisplayPromptAsync("وصف التحدي", "اكتب المطلوب من الطالب بكلماتك:",
            "التالي", "إلغاء", maxLength: 800);
        if (desc == null) return;
        // Here the cancel button means "no hint", so its null result becomes an empty string
        // instead of aborting.
        var hint = await DisplayPromptAsync("تلميح (اختياري)",
            "تلميح يظهر للطالب لو طلبه — سيبه فاضي لو مش عايز:", "التالي", "بدون تلميح", maxLength: 250) ?? "";

        // نقاط الدرس (اختياري) — تتجمع واحدة واحدة
        var lessonList = new List<string>();
        // Collects at most 15 lesson points. A blank entry or cancel ends the loop, and the points
        // are later joined with newlines into one string.
        while (lessonList.Count < 15)
        {
            bool first = lessonList.Count == 0;
            var lp = await DisplayPromptAsync(first ? "📚 نقاط الدرس (اختياري)" : $"📚 نقطة رقم {lessonList.Count + 1}",
                first ? "اكتب أول نقطة من نقاط الدرس (تظهر في «مركز المراجعة»). سيبها فاضية للتخطي:"
                      : "اكتب نقطة تانية، أو سيبها فاضية للإنهاء:",
                "➕ أضف", first ? "تخطّي" : "خلاص", maxLength: 300);
            if (string.IsNullOrWhiteSpace(lp)) break;
            lessonList.Add(lp.Trim());
        }
        var lessonPoints = string.Join("\n", lessonList);

        var diff = await DisplayActionSheetAsync("مستوى الصعوبة", "إلغاء", null,
            "⭐ سهل", "⭐⭐ متوسط", "⭐⭐⭐ صعب");
        if (diff == null || diff == "إلغاء") return;
        // Any unmatched text maps to 1, and the easy option relies on that default.
        int difficulty = diff switch { "⭐⭐ متوسط" => 2, "⭐⭐⭐ صعب" => 3, _ => 1 };

        // الدرجة النهائية للتحدي (من 100 افتراضياً) — الطالب ياخد نسبته منها
        var gradeStr = await DisplayPromptAsync("📊 الدرجة النهائية",
            "أقصى درجة للتحدي — الطالب ياخد نسبته منها:",
            "التالي", "إلغاء", maxLength: 4, keyboard: Keyboard.Numeric, initialValue: "100");
        if (gradeStr == null) return;
        // Falls back to 100 for non-numeric, zero or negative input. For example, " 50 " gives 50,
        // while "0" or "abc" gives 100.
        int maxGrade = int.TryParse(gradeStr.Trim(), out var g) && g > 0 ? g : 100;

        // مساعدة الذكاء الاصطناعي (مدة المساعدة المحدّدة)
        var helpChoice = await DisplayActionSheetAsync("🤖 المساعد الذكي (Braralin AI)", "إلغاء", null,
            "✅ يساعد على طول", "🔢 يساعد عدد محاولات محدّد", "🚫 بدون مساعدة (اختبار)");
        if (helpChoice == null || helpChoice == "إلغاء") return;
        // -1 means unlimited help, 0 means no help, and a positive value is a number of attempts.
        // The choice is recognised by its leading emoji.
        int assistantLimit = -1;
        if (helpChoice.StartsWith("🚫")) assistantLimit = 0;
        else if (helpChoice.StartsWith("🔢"))
        {
            var nStr = await DisplayPromptAsync("عدد المحاولات بمساعدة",
                "المساعد يفضل شغّال لأول كام محاولة؟ (بعدها يتوقف)", "تمام", "إلغاء", maxLength: 2,
                keyboard: Keyboard.Numeric, initialValue: "3");
            if (nStr == null) return;
            // Blank, non-numeric or zero input falls back to 3 attempts.
            assistantLimit = int.TryParse(nStr.Trim(), out var n2) && n2 > 0 ? n2 : 3;
        }

        // اختيار الفصول اللي هينزل فيها التحدي
        List<string> targetCodes;
        // With a single active class the picker is skipped. With several classes, an empty or
        // cancelled pick aborts.
        if (classes.Count == 1)
            targetCodes = new List<string> { classes[0].Code };
        else
        {
            var picked = await MultiClassPickerPage.PickAsync(Navigation, title.Trim(), classes);
            if (picked == null || picked.Count == 0) return;
            targetCodes = picked;
        }

        // قفل البلوكات (للفصول اللي المعلّم صاحبها بس)
        bool lockBlocks = false;
        // The lock question is asked only when at least one target class is owned by this teacher.
        // A cancelled answer (null) aborts.
        if (targetCodes.Any(IsOwnerOfClass))
        {
            var lockChoice = await AskLockBlocksAsync(this, false);
            if (lockChoice == null) return;
            lockBlocks = lockChoice.Value;
        }

        // TraceVersion 6 tags the stored traces. The edit path treats any other version as a
        // behaviour change.
        var challenge = new CircuitChallenge
        {
            Title = title.Trim(), Desc = desc.Trim(), Hint = hint.Trim(), LessonPoints = lessonPoints.Trim(),
            Difficulty = difficulty, MaxGrade = maxGrade, AssistantHelpLimit = assistantLimit,
            RequiredComponents = comps, RequiredBlocks = blocks,
            ExpectedBehavior = reference.Idle,
            ExpectedBehaviorActive = reference.Active,
            ExpectedTimings = reference.Timings,
            ExpectedBehaviorByGamepad = reference.Gamepad,
            ExpectedInputChannels = reference.Inputs.Channels,
            ExpectedBehaviorByInputs = InputScenarioGrader.ToStored(reference.Inputs),
            TraceVersion = 6,
        };

        // المراجعة الموجّهة: نسأل إذا عايز المعلّم يبني المشي التدريجي من الدائرة النموذجية
        var wantGuided = await DisplayActionSheetAsync("🚶 مراجعة موجّهة خطوة بخطوة؟", "تخطّي", null,
            "✅ ابنيها من حلّي (تقدر تعدّلها)");
        if (wantGuided != null && wantGuided.StartsWith("✅"))
        {
            // The suggested steps come from the required components. The editor's result replaces
            // them, and a cancel leaves GuidedSteps unchanged.
            var suggestedSteps = BuildSuggestedGuidedSteps(comps);
            var edited = await GuidedStepsEditorPage.EditAsync(Navigation, suggestedSteps);
            if (edited != null) challenge.GuidedSteps = edited; // null = ألغى المحرّر
        }

        // 3) نشر على الفصول المختارة
        var okCodes = new List<string>(); var failCodes = new List<string>();
        // The same challenge object goes to each class in turn, with LockBlocks reset per class so
        // that classes the teacher does not own always get false. A failed upload is recorded and
        // the loop continues.
        foreach (var code in targetCodes)
        {
            challenge.LockBlocks = lockBlocks && IsOwnerOfClass(code);
            bool ok = await svc.UploadCircuitChallengeAsync(code, challenge);
            if (ok) okCodes.Add(code); else failCodes.Add(code);
        }
        // The publish counts as a success if at least one class received the challenge; the failed
        // classes are listed in an extra note.
        if (okCodes.Count > 0)
        {
            var where = okCodes.Count == 1
                ? $"فصل «{ClassName(okCodes[0])}»"
                : $"{okCodes.Count} فصول: {string.Join("، ", okCodes.Select(ClassName))}";
            var failNote = failCodes.Count == 0 ? ""
                : "\n\n⚠️ تعذّر النشر لـ: " + string.Join("، ", failCodes.Select(ClassName)) + " — جرّب تاني.";
            // نحفظ لقطة الحل المرجعي عشان أي تعديل بعد النشر
            // يقدر يبدأ من الدائرة دي بدل الكانفاس الفاضي
            try { await ProjectService.Instance.SaveChallengeReferenceAsync(challenge.Id, CaptureReferenceSnapshot(challenge.Title)); }
            catch (Exception ex) { CrashLogger.Write("SaveChallengeReference", ex); }
            // Shown only when guided steps were kept from the editor.
            var guidedNote = challenge.GuidedSteps.Count > 0
                ? $"\n🚶 مراجعة موجّهة: {challenge.GuidedSteps.Count} خطوات (هتظهر في مركز المراجعة)" : "";
            // Component names drop "Component" and show a count only above 1. For example,
            // {LedComponent:2, BuzzerComponent:1} is listed as "Led×2، Buzzer".
            await DisplayAlertAsync("تم النشر 🎉",
                $"تحدي «{challenge.Title}» نزل لـ {where}.\n\n" +
                $"المتطلبات اتحسبت تلقائياً من حلّك:\n🔧 {string.Join("، ", comps.Select(kv => kv.Value > 1 ? $"{kv.Key.Replace("Component", "")}×{kv.Value}" : kv.Key.Replace("Component", "")))}\n" +
                $"🧩 {blocks.Count} نوع بلوك مطلوب\n📊 الدرجة النهائية: {maxGrade}{guidedNote}"
                + failNote, "حسناً");
        }
        else
            await DisplayAlertAsync("تعذّر النشر", "تحقق من الإنترنت وأعد المحاولة.", "حسناً");
    }

    /// <summary>
    /// لقطة للحل المرجعي: الدائرة الحالية + البلوكات + فروع else المضافة
    /// </summary>
    private Project CaptureReferenceSnapshot(string name)
    {
        // The board circuit is captured into the project first, then the blocks and else branches
        // are added.
        var snap = new Project { Name = name };
        _controller.CaptureCircuit(snap);
        // Normalizes the order of the live _blocks list itself before copying it, so the stored
        // snapshot keeps that normalized order.
        NormalizeBlockOrder(_blocks);
        // ToList gives the snapshot its own lists, so later additions or removals on the canvas do
        // not change the saved lists.
        snap.CodeBlocks = _blocks.ToList();
        snap.ElseAdded = _elseAdded.ToList();
        return snap;
    }

    /// <summary>
    /// اختيار الحل المرجعي عند التعديل: يجرّب اللقطة المحفوظة،
    /// ولو مفيش يعرض أكشن شيت:
    /// كانفاس فاضي / مشروع من مشاريعي / إلغاء. يرجع (ok, snapshot)؛
    /// snapshot=null معناه كانفاس فاضي
    /// </summary>
    public static async Task<(bool ok, Project? snapshot)> PickEditReferenceAsync(
        Page page, string challengeId)
    {
        // A locally saved snapshot for this challenge wins, and no prompt is shown.
        var saved = await ProjectService.Instance.LoadChallengeReferenceAsync(challengeId);
        if (saved != null) return (true, saved);

        var choice = await page.DisplayActionSheetAsync(
            "الحل الأصلي مش محفوظ على الجهاز ده (اتنشر من جهاز تاني أو قبل التحديث) — تبدأ منين؟",
            "إلغاء", null, "📂 افتح مشروع من مشاريعي", "⬜ ابدأ من كانفاس فاضي");
        // Only the exact option texts are matched. Cancel, or any other result, returns (false,
        // null), which tells the caller not to proceed.
        if (choice == "⬜ ابدأ من كانفاس فاضي") return (true, null);
        if (choice != "📂 افتح مشروع من مشاريعي") return (false, null);

        // Projects linked to a challenge are skipped, and at most the first 30 are offered.
        var projects = (await ProjectService.Instance.LoadAllAsync())
            .Where(p => p.ChallengeId == null) // المشاريع العادية بس (مش مشاريع التحديات)
            .Take(30).ToList();
        if (projects.Count == 0)
        {
            await page.DisplayAlertAsync("مفيش مشاريع", "مفيش مشاريع محفوظة على الجهاز — ابدأ من كانفاس فاضي.", "حسناً");
            return (false, null);
        }
        // The numbering keeps entries distinct even when two projects share a name, so IndexOf
        // maps the picked text back to the right project.
        var names = projects.Select((p, i) => $"{i + 1}. {p.Name}").ToArray();
        var pick = await page.DisplayActionSheetAsync("اختار المشروع", "إلغاء", null, names);
        // A cancel gives a text that is not in names, so idx is -1 and the result is (false,
        // null).
        var idx = Array.IndexOf(names, pick);
        return idx < 0 ? (false, null) : (true, projects[idx]);
    }

    /// <summary>هل توقيعان (تسلسل السلوك لكل حالة) متطابقان؟</summary>
    private static bool SameTraces(Dictionary<string, List<string>> a, Dictionary<string, List<string>> b)
        => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var o) && o.SequenceEqual(kv.Value));

    /// <summary>ملخّص فرق الحل المعدّل (المكونات + البلوكات + السلوك)</summary>
    private static string DescribeSolutionChanges(CircuitChallenge old,
        Dictionary<string, int> comps, Dictionary<string, int> blocks, bool behaviorChanged)
    {
        var lines = new List<string>();
        // Walks the union of old and new component types in sorted order. A type missing on one
        // side reads as 0. For example, old {LedComponent:1} and new {BuzzerComponent:1,
        // LedComponent:3} produce "➕ الصفّارة ×1" and then "🔧 LED: 1 ← 3".
        foreach (var k in old.RequiredComponents.Keys.Union(comps.Keys).OrderBy(k => k))
        {
            old.RequiredComponents.TryGetValue(k, out var a); comps.TryGetValue(k, out var b);
            if (a != b)
            {
                var nm = FriendlyName(k);
                lines.Add(a == 0 ? $"➕ {nm} ×{b}" : b == 0 ? $"➖ {nm}" : $"🔧 {nm}: {a} ← {b}");
            }
        }
        // Equal counts, plus every old block type present with the same count, means the two block
        // maps match.
        if (old.RequiredBlocks.Count != blocks.Count
            || old.RequiredBlocks.Any(kv => !blocks.TryGetValue(kv.Key, out var v) || v != kv.Value))
            lines.Add("🧩 البلوكات المطلوبة اتغيّرت");
        if (behaviorChanged) lines.Add("⚡ سلوك البرنامج (تسلسل المخرجات) اتغيّر");
        // With no differences, a fixed message replaces the list.
        return lines.Count == 0 ? "المكونات والبلوكات والسلوك زي ما هما (التوصيلات بتتحسب في المراجعة الموجّهة بس)." : string.Join("\n", lines);
    }

    /// <summary>
    /// Saves an edited solution in class mode (_editClassCode) or tournament mode
    /// (_editTournament). It uses the edit fields set before this page was opened in edit mode.
    /// </summary>
    private async Task SaveChallengeSolutionEditsAsync()
    {
        var target = _editTarget;
        var classCode = _editClassCode;              // وضع الفصل
        var tournament = _editTournament;            // وضع البطولة
        var level = _editLevel;
        // Requires a target, and at least one of class or tournament mode.
        if (target == null || (classCode == null && tournament == null)) return; // safety
        var svc = ClassroomService.Instance;
        var comps = DeriveComponentRequirements();
        if (comps.Count == 0 || (comps.Count == 1 && comps.ContainsKey("ArduinoComponent")))
        {
            await DisplayAlertAsync("الدائرة فارغة", "ابنِ الحل المعدّل على الكانفاس الأول، والتطبيق هيحسب المتطلبات منه.", "حسناً");
            return;
        }
        var blocks = CircuitChallengeEvaluator.CountBlocks(_blocks);
        var reference = TraceReferenceBehavior();
        if (!await ConfirmReferenceIsGradableAsync(reference)) return;
        var newInputs = InputScenarioGrader.ToStored(reference.Inputs);
        // Behaviour counts as changed if the trace version differs or the idle, gamepad or input
        // traces differ. The new input traces are compared in their stored form.
        bool behaviorChanged = target.TraceVersion != 6
            || !target.ExpectedBehavior.SequenceEqual(reference.Idle)
            || !SameTraces(target.ExpectedBehaviorByGamepad, reference.Gamepad)
            || !SameTraces(target.ExpectedBehaviorByInputs, newInputs);
        var changes = DescribeSolutionChanges(target, comps, blocks, behaviorChanged);

        // وضع الفصل: هل يتحدّث في الفصول التانية اللي التحدي متّنشر فيها؟
        bool allClasses = false;
        var copies = new List<(ClassroomService.MyClass cls, CircuitChallenge chal)>();
        if (tournament != null)
        {
            // وضع البطولة: تأكيد مع تنبيه بعدد الطلاب اللي دخلوا البطولة
            var entrants = await TournamentService.Instance.GetEntrantCountAsync(tournament.Id);
            var warn = $"بطولة «{tournament.Title}» هتتصحّح من دلوقتي على الحل ده:\n\n{changes}"
                + (entrants > 0
                    ? $"\n\n⚠️ {entrants} طالب دخلوا البطولة بالفعل — اللي سجّل درجة هيفضل بيها "
                      + "(اتصحّحت على الحل القديم)، وأي تسليم جديد هيتصحّح على الحل ده."
                    : "");
            if (!await DisplayAlertAsync("حفظ تعديل حل البطولة", warn, "نعم، احفظ", "إلغاء")) return;
        }
        else
        {
            // Loads the challenge of every other active class in parallel. Only classes whose load
            // returns this same challenge (same Id) are kept as copies.
            var copiesAll = await Task.WhenAll(
                svc.GetActiveClasses().Where(cl => cl.Code != classCode).ToList()
                   .Select(async cl => (cls: cl, chal: await svc.LoadChallengeAsync(cl.Code))));
            copies = copiesAll.Where(f => f.chal != null && f.chal.Id == target.Id).ToList();
            if (copies.Count > 0)
            {
                var changesMsg = $"تحدي «{target.Title}» هيتصحّح من دلوقتي على الحل ده:\n\n{changes}\n\n"
                    + "⚠️ نتائج الطلاب اللي سلّموا قبل كده مش هتتغيّر — اتصحّحت على الحل القديم.";
                // This exact string is compared with the chosen option to decide whether the
                // copies are updated too.
                var withCopies = $"💾 الفصل ده + {copies.Count} فصول تانية فيها نفس التحدي";
                await DisplayAlertAsync("حفظ تعديل الحل", changesMsg, "التالي");
                var choice = await DisplayActionSheetAsync("تحدّث التحدي في…", "إلغاء", null,
                    "💾 الفصل ده بس", withCopies);
                if (choice == null || choice == "إلغاء") return;
                allClasses = choice == withCopies;
            }
            else if (!await DisplayAlertAsync("حفظ تعديل الحل",
                $"تحدي «{target.Title}» هيتصحّح من دلوقتي على الحل ده:\n\n{changes}\n\n"
                + "⚠️ نتائج الطلاب اللي سلّموا قبل كده مش هتتغيّر — اتصحّحت على الحل القديم.",
                "نعم، احفظ", "إلغاء"))
                return;
        }

        // المراجعة الموجّهة اتبنت على الحل القديم — نسأل:
        // نبنيها من جديد، نسيبها زي ما هي، ولا نمسحها؟
        List<GuidedStep>? newGuided = null;
        // newGuided stays null to keep the old steps; an empty list clears them. A cancelled
        // editor also leaves null, so the old steps are kept.
        if (target.HasGuidedSteps)
        {
            var gChoice = await DisplayActionSheetAsync(
                "🚶 المراجعة الموجّهة (خطوات التوصيل مبنية على الحل القديم)",
                "إلغاء", null, "🔄 ابنيها من جديد من الحل المعدّل", "✋ سيبها زي ما هي", "🗑 امسحها");
            if (gChoice == null || gChoice == "إلغاء") return;
            if (gChoice == "🔄 ابنيها من جديد من الحل المعدّل")
            {
                var suggested = BuildSuggestedGuidedSteps(comps);
                var edited = await GuidedStepsEditorPage.EditAsync(Navigation, suggested);
                if (edited != null) newGuided = edited;
            }
            else if (gChoice == "🗑 امسحها")
                newGuided = new List<GuidedStep>();
        }

        if (tournament != null)
        {
            var tsvc = TournamentService.Instance;
            // Fetches the running tournament fresh. It must be the same Id, otherwise the save
            // stops before anything is changed.
            var running = await tsvc.GetActiveTournamentAsync(forceFresh: true, skillLevel: level);
            if (running == null || running.Id != tournament.Id)
            {
                await DisplayAlertAsync("تعذّر الحفظ",
                    "مش لاقي البطولة دي على السيرفر — يا إما النت فاصل، يا إما اتحذفت أو اتبدّلت ببطولة جديدة.\nتعديلاتك لسه على الكانفاس.", "حسناً");
                return;
            }
            // The edits are applied to the server's fetched copy, which is then published. The
            // local target is updated only after publishing succeeds.
            ApplyEditsTo(running.Challenge);
            var pOutcome = await tsvc.PublishTournamentDetailedAsync(running, level);
            if (pOutcome != TournamentService.PublishOutcome.Success)
            {
                await DisplayAlertAsync("تعذّر الحفظ",
                    pOutcome == TournamentService.PublishOutcome.NoNetwork
                        ? "مفيش اتصال بالسيرفر — اتأكد من النت وحاول تاني. تعديلاتك لسه على الكانفاس."
                        : "الخادم رفض الحفظ أو حصل خطأ.\n\nتفاصيل: " + tsvc.LastPublishError, "حسناً");
                return;
            }
        }
        else
        {
            // نرفع نسخة معدّلة الأول — الأصل يفضل زي ما هو لو الرفع فشل
            var updated = System.Text.Json.JsonSerializer.Deserialize<CircuitChallenge>(
                System.Text.Json.JsonSerializer.Serialize(target))!;
            // The edits go onto a JSON round-trip copy, so target is left untouched if the upload
            // below fails.
            ApplyEditsTo(updated);
            // classCode is not null here: tournament is null, and the guard at the top required
            // one of the two.
            if (!await svc.UploadCircuitChallengeAsync(classCode!, updated))
            {
                await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وحاول تاني — تعديلاتك لسه على الكانفاس.", "حسناً");
                return;
            }
        }
        // target is changed only now, after the primary class or tournament save has succeeded.
        ApplyEditsTo(target);
        var failed = new List<string>();
        // The other classes are updated only when the teacher chose that option. Failures are
        // collected by class name and do not stop the loop.
        if (allClasses)
            foreach (var (cls, chal) in copies)
            {
                ApplyEditsTo(chal);
                if (!await svc.UploadCircuitChallengeAsync(cls.Code, chal)) failed.Add(cls.Name);
            }
        // تحديث الحل المرجعي عشان التعديل الجاي يبدأ من الحل الجديد
        try { await ProjectService.Instance.SaveChallengeReferenceAsync(target.Id, CaptureReferenceSnapshot(target.Title)); }
        catch (Exception ex) { CrashLogger.Write("SaveChallengeReference", ex); }
        // Marks the canvas clean once the server saves are done. A failure to save the reference
        // snapshot is only logged and does not block this.
        MarkClean();
        // For example, 3 copies with 1 failure reports 2 classes updated.
        var extra = allClasses ? $"\n📤 واتحدّث في {copies.Count - failed.Count} فصول تانية." : "";
        var failNote = failed.Count == 0 ? ""
            : "\n\n⚠️ تعذّر التحديث في: " + string.Join("، ", failed) + " — جرّب تاني.";
        await DisplayAlertAsync("اتحفظ ✅",
            $"حل «{target.Title}» اتحدّث.{extra}\n\n"
            + $"جرّبه بنفسك بـ🧪 من {(tournament != null ? "صفحة البطولة" : "صفحة الفصل")} قبل ما الطلاب يحلّوه."
            + failNote, "تمام");
    }

    /// <summary>
    /// Maps a component type name to a display name. Unlisted types fall back to the name without
    /// "Component", so "ArduinoComponent" shows as "Arduino".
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
