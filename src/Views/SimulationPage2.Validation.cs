/*
 * Grades a student's class or tournament challenge submission from the current canvas components,
 * wires and blocks. The circuit is validated, and the block program is traced idle, with inputs
 * active, per gamepad shortcut or per input scenario. Those traces are compared with the expected
 * behaviour, step timing and analog values. The results become four display columns, a prioritised
 * debug-issue list and a fault-tag line, and a grade, stars and mastery flag. Per-challenge
 * attempts, pass flag, bonus, best total and first-pass time are kept in Preferences, and
 * attempts, snapshots and results go to ClassroomService and TournamentService. The method ends on
 * a help report, a failure path or a success dialog.
 */
using CylaRex.Canvas;
using CylaRex.CircuitEngine;
using CylaRex.Localization;
using CylaRex.Models;
using CylaRex.Models.Robot;
using CylaRex.Services;
using CylaRex.Views;
using Microsoft.Maui.Storage;
using System.Collections.Concurrent;
using BlockModel = CylaRex.Models.Block;
using HeldComponent = (CylaRex.Canvas.CanvasComponent comp, CylaRex.Canvas.CanvasPoint offset, CylaRex.Canvas.CanvasPoint grabPoint);

namespace CylaRex.Views;

public partial class SimulationPage2
{
    /// <summary>
    /// When helpOnly is true, the confirmation is skipped, the attempt counter is not advanced, and
    /// the method returns after showing the paid help report, before anything is recorded or
    /// uploaded.
    /// </summary>
    private async Task ValidateClassChallengeAsync(bool helpOnly = false)
    {
        if (_classChallenge == null) return;
        // The challenge is captured here so the reference check after the confirmation dialog can
        // tell whether the page switched challenges while it awaited.
        var cc = _classChallenge;

        // 📤 تسليم في دوري ArdSim → تأكيد قبل التقييم:
        // التقييم بيتعمل على "اللي هو عامله دلوقتي".
        if (IsLiveTournament && !helpOnly)
        {
            var ok = await SafeAlertAsync("📤 تسليم الحل",
                "متأكد إنك عايز تسلّم؟ الحل هيتقيّم على اللي عامله دلوقتي بالظبط.\n" +
                "هتعرف بس إذا كنت نجحت ولا لأ — الدرجة والترتيب بيظهروا بعد انتهاء البطولة.",
                "سلّم", "لسه");
            if (!ok || !ReferenceEquals(_classChallenge, cc))
                return; // cancelled, or the page changed while the dialog was up
        }

        // A minimal Challenge is built only to feed CircuitValidator. Only the id, the title
        // (copied into both title fields) and the required components are carried over.
        var reqChallenge = new Challenge
        {
            Id = cc.Id,
            Title = cc.Title,
            TitleAr = cc.Title,
            RequiredCircuitComponents = cc.RequiredComponents
        };
        // Read-only views of the live components, wires and blocks are passed together with the
        // engine. circuit.Score becomes the circuit half of the grade, and its component,
        // connection and polarity lists feed the display columns.
        var circuit = CircuitValidator.Validate(
            _controller.Components.AsReadOnly(),
            _controller.Wires.AsReadOnly(), reqChallenge, _engine,
            _blocks.AsReadOnly());

        // Code progression section
        var codeCheck = CircuitChallengeEvaluator.ScoreCode(_blocks, cc.RequiredBlocks);

        // TraceVersion switches features cumulatively. At 1 or more the traces are deterministic,
        // at 2 or more the analog trajectory is compared, at 5 or more motor commands join the
        // comparison, and at 6 or more grading runs per input scenario with NoOverrides as the
        // idle baseline. For example, version 5 gives deterministic motor traces but still uses
        // the separate gamepad tracing path.
        var detTrace = cc.TraceVersion >= 1;
        var motorTrace = cc.TraceVersion >= 5;          // أوامر المحرك بتدخل المقارنة
        var analogTrace = cc.TraceVersion >= 6;
        var noOverrides = analogTrace ? InputScenarioGrader.NoOverrides : null;

        // v6 بالحالات حسب المدخلات: التقييم كله على مسار الحالات
        var exActiveVsIdle = analogTrace && cc.ExpectedBehaviorByInputs.Count > 0;

        // This baseline trace runs with analog inputs off. Its timings are copied right away,
        // before the active, gamepad and scenario traces run, so the timing comparison later uses
        // this run's delays.
        var studentTrace = TraceBlocks(analog: false, det: detTrace,
            motor: motorTrace, overrides: noOverrides);
        var studentTimings = new List<int>(_engine.LastTraceTimings);
        // The expected behaviour is passed through CanonBehavior before comparison, as every
        // expected list in this method is, so both sides share the same form.
        var behaviorResult = CircuitChallengeEvaluator.CompareBehavior(
            CanonBehavior(cc.ExpectedBehavior), studentTrace);

        // -- Active-vs-idle (optional): re-trace with the inputs active. --
        List<string>? studentActiveTrace = !exActiveVsIdle && cc.ExpectedBehaviorActive.Count > 0
            ? TraceBlocks(analog: true, det: true, motor: motorTrace, overrides: noOverrides)
            : null;
        // The active-inputs comparison exists only when the challenge defines an active
        // expectation and is not graded per input, so null here means that stage is absent rather
        // than failed.
        var activeVsIdleResult = studentActiveTrace != null
            ? CircuitChallengeEvaluator.CompareBehavior(CanonBehavior(cc.ExpectedBehaviorActive), studentActiveTrace)
            : null;

        // -- Per-gamepad trajectories (optional): trace the student's sketch once per shortcut
        //    with that gamepad's button held, and compare against that shortcut's expected behaviour. --
        var gamepadTraces = cc.ExpectedBehaviorByGamepad
            .Select(kv =>
            {
                // v6: الزر مضغوط → حالة وهمية "مضغوطة"؛ v3/v4: التريس المنفصل
                List<string>? trace = analogTrace
                    ? TraceBlocks(analog: true, det: detTrace, motor: motorTrace,
                        overrides: InputScenarioGrader.PressedGamepadScenario(kv.Key))
                    : CircuitChallengeEvaluator.TraceWithGamepadActive(
                        cc.TraceVersion == 4,
                        path => TraceBlocks(analog: true, det: true, forceOff: path,
                            motor: motorTrace, expectedGamepadShortcut: kv.Key),
                        kv.Key);
                // Each gamepad entry keeps its label, its canonical expected behaviour and its
                // trace. In version 6 the button is simulated through a pressed-scenario override.
                // Older versions use TraceWithGamepadActive with a callback that re-traces with a
                // forced-off path, and a flag that is set only for version 4.
                return (label: kv.Key, expected: CanonBehavior(kv.Value), trace: trace);
            })
            .ToList();
        // The labels are kept beside the results so a failing shortcut can be named in the
        // diagnosis and tagged in the fault line.
        var gamepadResults = gamepadTraces
            .Select(g => (label: g.label, res: CircuitChallengeEvaluator.CompareBehavior(g.expected, g.trace)))
            .ToList();

        // -- v6: تقييم كل الحالات --
        InputScenarioGrader.Result? scenarioGrade = analogTrace
            ? GradeAcrossScenarios(cc, studentTrace, studentActiveTrace,
                gamepadTraces.Select(g => (g.expected, g.trace)))
            : null;

        // With scenario grading the scenario result alone decides the pass. Otherwise the baseline
        // must match, the active stage must match if present, and every gamepad result must match.
        // An empty gamepad list passes All.
        bool passed = scenarioGrade != null
            ? scenarioGrade.Match
            : behaviorResult.Match
              && (activeVsIdleResult?.Match ?? true)
              && gamepadResults.All(r => r.res.Match);

        // نسبة تقدّم الكود: متوسط نسب كل المقارنات، والمخارج المتبدّلة بتاخد نص درجة بالكتير.
        var codeStageFractions = new List<double>
            { exActiveVsIdle ? scenarioGrade!.Fraction : behaviorResult.Fraction };
        // The first fraction comes from the scenario grade under per-input grading and from the
        // baseline otherwise. The active and gamepad fractions are appended only when those stages
        // exist.
        if (activeVsIdleResult != null) codeStageFractions.Add(activeVsIdleResult.Fraction);
        codeStageFractions.AddRange(gamepadResults.Select(r => r.res.Fraction));
        // Example: a baseline of 0.5, an active stage of 1.0 and one gamepad stage of 0.75 average
        // to 0.75. A pass then forces 1.0, and swapped outputs cap the value at 0.5 even after
        // that.
        var codeFraction = codeStageFractions.Average();
        if (passed) codeFraction = 1.0;
        if (scenarioGrade?.OutputsSwapped == true) codeFraction = Math.Min(codeFraction, 0.5);
        // Under scenario grading the normal mode is fine when no scenario failed or the failing
        // one is not the idle case. This flag later decides between a sensor-logic message and a
        // sequence message.
        var normalModeOk = exActiveVsIdle
            ? scenarioGrade!.Fail == null || !scenarioGrade.FailIsIdle
            : behaviorResult.Match && activeVsIdleResult is { Match: false };
        // An evaluated behaviour is scaled to a 0–10 code score with Math.Round's default to-even
        // rounding, so 0.75 becomes 8 and 0.25 becomes 2. Without a behaviour comparison, the
        // static required-block score is used instead.
        int codeScore = behaviorResult.Evaluated
            ? (int)Math.Round(codeFraction * 10)
            : codeCheck.Score;

        // Timing is only compared once the behaviour matches.
        var timing = passed
            ? CircuitChallengeEvaluator.CompareTiming(
                cc.ExpectedTimings, studentTimings)
            : new CircuitChallengeEvaluator.TimingResult();
        string timingNote = "";
        // Reason -3 means no delays at all and -2 means the overall tempo is off. Any other value
        // is a zero-based step index shown one-based, so 2 is reported as step 3.
        if (timing.Off)
        {
            string why = timing.Reason switch
            {
                -3 =>
                    "مفيش أي زمن انتظار (Delay = 0) والمطلوب توقيتات متغيّرة — راجع قيم الـ Delay.",
                -2 =>
                    $"إيقاعك {(timing.StudentLonger ? "أبطأ" : "أسرع")} من المطلوب — راجع قيم الـ Delay.",
                _ =>
                    $"الخطوة {timing.Reason + 1} توقيتها {(timing.StudentLonger ? "أطول" : "أقصر")}"
                    + " من المطلوب مقارنةً بباقي الخطوات — راجع قيم الـ Delay (كل خطوة ليها زمنها)."
            };
            timingNote = "\n⏱ التوقيتات: " + why;
        }
        // Timing that is off but not meaningful only costs the one-point deduction below and gets
        // a yellow note. Timing that is off and meaningful is definite and also caps the code
        // score at 2.
        bool timingOk = !timing.Off;
        bool timingDefinite = timing.Off && timing.Meaningful;
        if (timingDefinite) codeScore = Math.Min(codeScore, 2); // توقيت غلط ومتأكد = تجربة فاشلة

        // قيمة المخرج التناظري (سطوع/زاوية) مقارنة بالمطلوب
        var analogTiming = cc.TraceVersion >= 2
            ? CircuitChallengeEvaluator.CompareAnalogTrajectory(
                cc.ExpectedBehavior, studentTrace)
            : new CircuitChallengeEvaluator.AnalogResult();
        // The analog trajectory check runs regardless of the pass result, and a mismatch caps the
        // code score at 2 just like definite timing.
        bool analogOff = analogTiming.Off;
        if (analogOff) codeScore = Math.Min(codeScore, 2);

        // Build display messages
        var circuitCheckLines = string.Join("\n",
            circuit.ComponentChecks.Select(c => (c.Satisfied ? "✅ " : "❌ ") + c.Name));
        var wireCheckLines = string.Join("\n",
            circuit.ConnectionChecks.Select(c => (c.Satisfied ? "⚡ " : "🔴 ") + c.Label));
        // Each code check is a pair of a label (Item1) and a satisfied flag (Item2).
        var codeCheckLines = codeCheck.Checks.Count == 0
            ? "✅ لا توجد متطلبات كود"
            : string.Join("\n", codeCheck.Checks.Select(c => (c.Item2 ? "✅ " : "❌ ") + c.Item1));

        // Hardware polarity warnings (not errors, but shown to student)
        string polarityInfo = "";
        // Polarity warnings are only appended to the wiring column text and do not change
        // circuit.Score here.
        if (circuit.PolarityWarnings.Count > 0)
        {
            var polarityLines = string.Join("\n", circuit.PolarityWarnings.Select(p => p.Message));
            polarityInfo = "\n\n⚠️ تحذيرات التوصيل:\n" + polarityLines;
        }

        // The pin issues combine every pin-wiring finding with only the error-severity
        // compatibility and code-analysis findings. Warnings from those two analyzers do not block
        // mastery.
        var wireCheckItems = BuildWireCheckItems();
        var unsatisfiedWireChecks = wireCheckItems.Where(i => !i.Ok).ToList();
        var pinIssues = CodeAnalyzer.AnalyzePinWiring(_blocks, _controller.Components)
                              .Concat(CodeAnalyzer.AnalyzeCompatibility(_blocks, _controller.Components)
                                  .Where(i => i.Severity == IssueSeverity.Error))
                              .Concat(CodeAnalyzer.AnalyzeCode(_blocks, CurrentBoard)
                                  .Where(i => i.Severity == IssueSeverity.Error))
                              .ToList();
        // dim is true only when no wire check failed and no pin issue exists. It is a precondition
        // for mastery.
        bool dim = unsatisfiedWireChecks.Count == 0 && pinIssues.Count == 0;
        string colComp = "📦 مكونات\n" + circuitCheckLines;
        string colWire = "🔌 توصيلات\n" + (string.IsNullOrEmpty(wireCheckLines) ? "—" : wireCheckLines) + polarityInfo;
        // A pass or an analog mismatch both show the order as correct, because the analog problem
        // gets its own line below. Otherwise the message is chosen by swapped outputs, then by
        // whether idle behaviour was right (the sensor case is wrong) or not (the order is wrong).
        string colCode = behaviorResult.Evaluated
            ? "🧩 كود\n" + (passed || analogOff
                ? "✅ ترتيب التشغيل مطابق للمطلوب"
                : scenarioGrade is { OutputsSwapped: true }
                      ? "🔴 المخارج متبدّلة بين الحالات"
                      : normalModeOk
                        ? "🔴 السلوك غلط لما الحساس يتفعّل"
                        : "🔴 ترتيب تشغيل اللمبات مش مظبوط")
            : "🧩 كود\n" + codeCheckLines;
        // A definite timing mismatch gets a red line, and a non-definite one gets a yellow line.
        if (timing.Off)
            colCode += timingDefinite
                ? "\n🔴 التوقيت (الـ Delay) مش مظبوط"
                : "\n🟡 التوقيت (الـ Delay) محتاج ضبط";
        if (analogOff) colCode += "\n🔴 قيمة المخرج التناظري (سطوع/زاوية) مش مظبوطة";
        // The run column lists failed wire checks and pin issues by their Arabic titles, or a
        // single check mark when there are none.
        string colRun = "⚙️ تشغيل\n" + (unsatisfiedWireChecks.Count == 0 && pinIssues.Count == 0
            ? "✅"
            : string.Join("\n", unsatisfiedWireChecks.Select(w => "🔴 " + w.Text)
                .Concat(pinIssues.Select(p => "🔴 " + p.TitleAr))));

        // total is the raw sum of circuit and code points and is what gets uploaded and compared
        // with the stored best. grade is the same work scaled by FinalGrade to MaxGrade.
        int total = circuit.Score + codeScore;
        int grade = CircuitChallengeEvaluator.FinalGrade(
            circuit.Score, codeScore, cc.MaxGrade);

        // -- Retry grace: a timing mistake costs one point. --
        if (!timingOk && grade > 0)
        {
            // The deduction applies only when grade is positive, so the grade never drops below
            // zero. For example, a grade of 10 with off timing becomes 9 and total drops by one as
            // well.
            grade -= 1;
            if (total > 0) total -= 1;
            timingNote += "\n📉 اتخصمت درجة واحدة بسبب التوقيت — ظبّط قيم الـ Delay وسلّم تاني تاخدها مع البونص.";
        }

        // -- Task mastery: clean wiring, enough grade, and no definite timing or analog mistake. --
        var masteryMinGrade = (int)Math.Round(cc.MaxGrade * 0.6);
        // With MaxGrade 10 the mastery minimum is 6, and mastery also needs clean wiring and no
        // definite timing or analog mismatch.
        bool mastery = dim && grade >= masteryMinGrade && !timingDefinite && !analogOff;
        // For MaxGrade 10, a grade of 9 or more gives 3 stars, a grade of 8 gives 2 (7.5 is the
        // bound), and a grade of 6 or 7 gives 1. There are no stars without mastery.
        int stars = !mastery ? 0 : grade >= cc.MaxGrade * 0.9 ? 3 : grade >= cc.MaxGrade * 0.75 ? 2 : 1;

        // All three keys are per challenge id. The passed flag is set only for a perfect solution,
        // after which attempts stop counting and the stored bonus is reused.
        string passedKey = "ccpassed_" + cc.Id;
        string attemptsKey = "ccattempts_" + cc.Id;
        string bonusKey = "ccbonus_" + cc.Id;

        bool alreadyPassed = Preferences.Get(passedKey, false);
        int attemptNo = Preferences.Get(attemptsKey, 0);
        // The counter advances before any bonus is computed, so the first real submission is
        // attempt 1.
        if (!alreadyPassed && !helpOnly)
        {
            attemptNo++;
            Preferences.Set(attemptsKey, attemptNo);
        }

        // -- تشخيص السلوك: نفس الـ issues اللي معروضة في وضع التحدي. --
        var challengeDebugIssues = BuildChallengeIssues(cc, codeCheck);
        // The behaviour diagnosis is skipped when the analog value is wrong, because that case
        // gets its own issue and the sequence itself is taken as correct.
        if (behaviorResult.Evaluated && !passed && !analogOff)
        {
            var failIdx = gamepadResults.FindIndex(r => !r.res.Match);
            var failedPath = scenarioGrade?.Fail;
            var outputsSwapped = scenarioGrade is { OutputsSwapped: true };
            // The failure is picked in priority order: a failing scenario, the baseline mismatch
            // (when not scenario-graded), the active mismatch, the first failing gamepad, and
            // finally the baseline as a fallback. The ReferenceEquals checks below identify which
            // source was picked so the headline can name it.
            var behaviorFail = failedPath
                               ?? (!exActiveVsIdle && !behaviorResult.Match ? behaviorResult
                                   : activeVsIdleResult != null && !activeVsIdleResult.Match ? activeVsIdleResult
                                   : failIdx >= 0 ? gamepadResults[failIdx].res
                                   : behaviorResult);
            bool isActiveFail = activeVsIdleResult != null && ReferenceEquals(behaviorFail, activeVsIdleResult);
            bool isScenarioFail = failedPath != null && ReferenceEquals(behaviorFail, failedPath);
            var failedLabel = failIdx >= 0 && ReferenceEquals(behaviorFail, gamepadResults[failIdx].res)
                ? gamepadResults[failIdx].label : "";
            // The Arduino is matched by type name string. The issue target falls back to the first
            // component, which is null on an empty canvas.
            var arduino = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");
            var stepInfo = behaviorFail.FirstDiffIndex >= 0 ? $" (الخطوة {behaviorFail.FirstDiffIndex + 1})" : "";
            var expFrame = CircuitChallengeEvaluator.FrameCount(behaviorFail.ExpectedFrame);
            var actFrame = CircuitChallengeEvaluator.FrameCount(behaviorFail.ActualFrame);
            var actPins = CircuitChallengeEvaluator.FramePinsAr(behaviorFail.ActualFrameRaw);
            // The lit pins are appended only when the actual frame has lit outputs and the pin
            // text is non-empty.
            var actText = actFrame > 0 && actPins.Length > 0
                ? CiwPhrase(actFrame) + " (" + actPins + ")"
                : CiwPhrase(actFrame);

            var expectedMotion = CircuitChallengeEvaluator.MotorMotionAr(behaviorFail.ExpectedFrame);
            var actualMotion = CircuitChallengeEvaluator.MotorMotionAr(behaviorFail.ActualFrame);
            // A wrong direction needs differing motion texts with at least one non-empty. Speed is
            // examined only when the direction agrees, and a flipped turn only when neither of
            // those fired, so at most one motor cause is reported.
            var directionWrong = expectedMotion != actualMotion
                                 && (expectedMotion.Length > 0 || actualMotion.Length > 0);
            // سرعة غلط: الكود بيبعت الحركة الصح بس السرعة مش زي المطلوب
            var speedWrong = directionWrong
                ? ""
                : CircuitChallengeEvaluator.MotorSpeedMismatchAr(
                      behaviorFail.ExpectedFrame, behaviorFail.ActualFrame);
            var turnReversed = !directionWrong && speedWrong.Length == 0
                               && CircuitChallengeEvaluator.MotorDirectionFlipped(
                                   behaviorFail.ExpectedFrame, behaviorFail.ActualFrame);
            var motorMixed = directionWrong || turnReversed || speedWrong.Length > 0;

            // The cause is chosen in order: swapped outputs, motor speed, reversed turn, wrong
            // direction, then the frame diff kind (extra step, missing step or a different frame).
            string cause;
            if (outputsSwapped)
                cause = "نفس المخرج بيشتغل في حالات المفروض يشتغل فيها مخرج تاني.\n💡 جرّب كل تركيبة من الأزرار/الحساسات لوحدها وشوف أنهي مخرج بيشتغل معاها — كل تركيبة ليها مخرجها زي المطلوب في التحدي.";
            else if (speedWrong.Length > 0)
                cause = speedWrong;
            else if (turnReversed)
                cause = "اتجاه اللف معكوس: المحرك اللي المفروض يلف للأمام بيلف للخلف، والتاني بالعكس — فالروبوت بيلف في الاتجاه المضاد (شمال بدل يمين أو العكس).\n💡 بدّل الاتجاهين في بلوكي المحرك (اللي «أمام» يبقى «خلف» والتاني العكس)، أو اعكس سلكي OUT بتوع محرك واحد بس على الـ L298 — أي واحدة من الاتنين تكفي.";
            else if (directionWrong)
                cause = $"المطلوب: {(expectedMotion.Length > 0 ? expectedMotion : "المحركات واقفة")}\n"
                        + $"اللي بيحصل فعليًا عندك: {(actualMotion.Length > 0 ? actualMotion : "المحركات واقفة")}\n"
                        + "💡 الكود بيبعت الأمر الصح، لكن اتجاه اللف الحقيقي طلع مختلف — يعني أطراف المحرك متبدّلة في التوصيل مش في الكود.\n"
                        + "راجع ترتيب IN1/IN2 في بلوك المحرك مقابل الأسلاك على الـ L298، وكذلك سلكي OUT مع طرفي المحرك — عكس أي واحد من الاتنين يعكس اتجاه اللف.";
            else
                cause = behaviorFail.DiffKind switch
                {
                    CircuitChallengeEvaluator.BehaviorDiffKind.ExtraFrame =>
                        "عندك خطوة زيادة في التسلسل مش مطلوبة"
                        + (actFrame > 0
                            ? "\n💡 المنوّر فيها: " + actPins + " — شيل الخطوة دي (الأمر والـ Delay بتاعه) وجرّب."
                            : "\n💡 غالبًا Delay زيادة بيضيف خطوة كله فيها مطفأ — شيله وجرّب."),
                    CircuitChallengeEvaluator.BehaviorDiffKind.MissingFrame =>
                        "ناقصك خطوة في التسلسل\n💡 المطلوب في الخطوة دي: " + CiwPhrase(expFrame)
                        + " — ضيف الأمر والـ Delay بتوعها.",
                    _ => expFrame != actFrame
                        ? $"المطلوب: {CiwPhrase(expFrame)}\n💡 عندك: {actText}"
                        : "المفروض تنوّر لمبة غير اللي نوّرتها في التسلسل ده."
                             + (actPins.Length > 0
                                ? "\n💡 المنوّر عندك دلوقتي: " + actPins + "."
                                : "")
                };
            // The extra-output warning is suppressed for motor causes, whose messages already
            // explain the mismatch.
            if (behaviorFail.ExtraOutputs && !motorMixed)
                cause += "\n⚠️ وكمان فيه مخرج شغال في دايرتك زيادة عن المطلوب في التحدي.";
            // The headline names, in order: swapped outputs, the failing gamepad shortcut, the
            // failing scenario description, the active-sensor case, or the plain sequence error.
            var cfIssue = outputsSwapped
                ? "🐞 كل حالة لوحدها شكلها صح، بس المخارج متبدّلة بين الحالات"
                : failedLabel.Length > 0
                    ? $"🐞 السلوك مش مظبوط لما تضغط {CircuitChallengeEvaluator.GamepadLabelAr(failedLabel)}{stepInfo}"
                    : isScenarioFail
                        ? $"🐞 السلوك مش مظبوط لما يكون: {scenarioGrade!.FailScenarioAr}{stepInfo}"
                        : isActiveFail
                            ? $"🐞 السلوك مش مظبوط لما الحساس يتفعّل (زرار مضغوط / فيه عائق / قراءة عالية){stepInfo}"
                            : $"🐞 ترتيب تشغيل اللمبات مش مظبوط{stepInfo}";
            // Every issue here is inserted at index 0, so after the timing and analog inserts
            // below the order is analog, timing, behaviour, then the issues from
            // BuildChallengeIssues.
            challengeDebugIssues.Insert(0, new DebugIssue
            {
                Target = arduino ?? _controller.Components.FirstOrDefault(),
                ExplanationAr = cfIssue + "\n" + cause,
                IsError = true
            });
        }
        if (timingDefinite)
        {
            var arduino = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");
            // Negative reasons are whole-sequence cases and carry no step number. The leading
            // newline is trimmed from timingNote because the explanation already breaks the line.
            var stepInfo = timing.Reason >= 0 ? $" (الخطوة {timing.Reason + 1})" : "";
            challengeDebugIssues.Insert(0, new DebugIssue
            {
                Target = arduino ?? _controller.Components.FirstOrDefault(),
                ExplanationAr = "🐞 التوقيت مش مظبوط" + stepInfo + "\n"
                                + timingNote.TrimStart('\n')
                                + "\n💡 ترتيب تشغيل اللمبات صح، لكن قيم الـ Delay مش زي المطلوب — التحدي ده بيتقيّم على التوقيت.",
                IsError = true
            });
        }
        if (analogOff)
        {
            var arduino = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");
            // WorstFrame is zero-based and shown one-based. StudentBrighter only chooses between
            // the higher and lower wording.
            var stepInfo = analogTiming.WorstFrame >= 0
                ? $" (الخطوة {analogTiming.WorstFrame + 1})" : "";
            var brighter = analogTiming.StudentBrighter ? "أعلى" : "أقل";
            challengeDebugIssues.Insert(0, new DebugIssue
            {
                Target = arduino ?? _controller.Components.FirstOrDefault(),
                ExplanationAr = $"🐞 قيمة مخرج تناظري مش مظبوطة{stepInfo}\n"
                                + $"قيمة الخرج (سطوع/زاوية) عندك بتطلع {brighter} من المطلوب على مدار الدورات."
                                + "\n💡 التسلسل صح، لكن مقدار الزيادة في المتغيّر مش زي المطلوب — راجع خطوة «المتغيّر += ...».",
                IsError = true
            });
        }

        // The fault tags summarise the failure categories on one line at the top of the recorded
        // student report.
        var faultTags = new List<string>();
        if (circuit.ComponentChecks.Any(c => !c.Satisfied)) faultTags.Add("مكونات ناقصة");
        if (unsatisfiedWireChecks.Count > 0) faultTags.Add("توصيلات");
        if (pinIssues.Count > 0) faultTags.Add("أطراف خاطئة");
        // Any failing gamepad is tagged as joystick logic. Otherwise swapped outputs or a correct
        // idle mode point to sensor logic, and anything else to sequence order.
        if (behaviorResult.Evaluated && !passed && !analogOff)
            faultTags.Add(
                gamepadResults.Any(r => !r.res.Match)
                    ? "منطق الجويستك"
                    : scenarioGrade is { OutputsSwapped: true } || normalModeOk ? "منطق الحساس" : "تسلسل التشغيل");
        if (timingDefinite) faultTags.Add("توقيت الـ Delay");
        if (analogOff) faultTags.Add("قيمة مخرج تناظري");
        // Missing blocks are tagged only when no behaviour comparison ran, since the static block
        // check is then the code measure.
        if (!behaviorResult.Evaluated && codeCheck.Checks.Any(c => !c.Item2))
            faultTags.Add("بلوكات ناقصة");
        string faultLine = (faultTags.Count > 0 ? "🏷 " + string.Join(" • ", faultTags) + "\n" : "");

        // The help path returns before dialogue notes are taken, attempts are recorded or anything
        // is uploaded.
        if (helpOnly)
        {
            // زرار "تعليمات وأخطاء المحاكاة" — تقرير فوري من نفس الـ issues
            ShowPaidHelp(challengeDebugIssues,
                [colComp, colWire, colCode, colRun]);
            return;
        }

        var dialogue = TakeDialogueNotes();
        // The report concatenates the fault line, the dialogue notes and the flattened issues. It
        // is rebuilt further down if a generic issue has to be added.
        var studentReport = faultLine + dialogue + FlattenDebugReport(challengeDebugIssues);
        if (!timingOk)
            studentReport = (studentReport.Length > 0 ? studentReport + "\n" : "")
                            + "🟡 ⏱ التوقيت (الـ Delay) مختلف عن المطلوب — اتخصمت درجة واحدة ومفيش بونص";
        // The bank time is taken once and used both for the attempt upload and as the first-pass
        // time.
        float workSec = (float)BankWorkTime();
        if (!cc.IsTestRun) // بروفة = تجربة داخلية، مش بترفع حاجة لحساب المعلم
        {
            // The uploads are discarded with _ so grading continues without waiting for them. The
            // tournament copy of the solution is sent only while the tournament is still running.
            _ = ClassroomService.Instance.RecordAttemptAsync(cc.Id, circuit.Score, codeScore, stars,
                    workSec, mastery, studentReport);
            // لقطة الحل (صورة + مكونات + كود)
            var proofJson = CaptureChallengeSnapshotJson();
            // The solution upload runs only when a snapshot could be captured.
            if (proofJson != null)
            {
                _ = ClassroomService.Instance.UploadSolutionAsync(cc.Id, proofJson, mastery, total);
                if (cc.TournamentId != null && !cc.TournamentEnded)
                    _ = TournamentService.Instance.UploadSolutionAsync(cc, proofJson, mastery, total);
            }
        }

        // 📤 تسليم في بطولة لايف: الخروج من البطولة بقى نظيف.
        if (IsLiveTournament && cc.TournamentId is string liveTidMark)
        {
            // The live tournament's inside-mark is cleared and a flag records the clean
            // submission; this runs for both passing and failing submissions.
            TournamentGuard.ClearInside(liveTidMark);
            _tournamentSubmittedClean = true;
        }

        // The code half is shown out of HalfMax, the circuit half out of the rest. The code half
        // loses one point for off timing to mirror the grade deduction; for example, 5 of 5 is
        // shown as 4 of 5.
        int halfC = CircuitChallengeEvaluator.HalfMax(cc.MaxGrade);
        int circGrade = CircuitChallengeEvaluator.CircuitGrade(circuit.Score, cc.MaxGrade);
        int codeGrade = CircuitChallengeEvaluator.CodeGrade(codeScore, cc.MaxGrade);
        if (!timingOk && codeGrade > 0) codeGrade--;
        var gradeLine = $"📊 درجتك النهائية: {grade} / {cc.MaxGrade}"
                        + $"\n   🔧 التركيب: {circGrade} / {cc.MaxGrade - halfC}   🧩 الكود: {codeGrade} / {halfC}";

        // ── لو مش مستوفي الإتقان، لازم يظهر تشخيص ──
        if (!mastery)
        {
            // A failed attempt must show at least one diagnosis. The generic issue is added only
            // when an Arduino exists, and the report is rebuilt so the recorded text includes it.
            if (challengeDebugIssues.Count == 0)
            {
                // مفيش أي issue — اعرض رسالة عامة
                var arduino = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");
                if (arduino != null)
                {
                    challengeDebugIssues.Add(new DebugIssue
                    {
                        Target = arduino,
                        ExplanationAr = "🐞 الحل لسه ناقص\nراجع المطلوب في وصف التحدي وكمّل المكونات والكود.",
                        IsError = true
                    });
                }
                studentReport = faultLine + dialogue + FlattenDebugReport(challengeDebugIssues);
            }
            // A test run only logs a rehearsal locally. A real run records a failed tournament
            // attempt only while the tournament is still open.
            if (cc.IsTestRun)
                TournamentService.Instance.LogRehearsalAttempt(total, false, studentReport);
            else
            {
                var failTid = cc.TournamentId;
                if (failTid != null && !cc.TournamentEnded)
                    _ = TournamentService.Instance.RecordAttemptAsync(
                        failTid, total, false, studentReport);
            }
            // 🏆 الدوري: الرسوب مش نهاية — يقدر يسلّم تاني
            if (IsLiveTournament)
            {
                // In a live tournament a failure shows only this alert, with no debugger, dialogue
                // or help.
                await SafeAlertAsync("❌ لم تنجح",
                    "تم تسليم حلّك، بس لسه مش محقّق المطلوب.\nراجعه بنفسك وسلّم تاني — إنت قدها! 💪", "تمام");
                return;
            }
            // AssistantHelpsOn decides by attempt number whether the assistant still helps. The
            // message differs depending on whether a help limit was configured and has run out or
            // help is off entirely.
            if (!cc.AssistantHelpsOn(attemptNo))
            {
                // المساعدة مقفولة أو خلصت محاولاتها = راجع بنفسك
                var nextLeft = cc.AssistantHelpLimit > 0
                    ? "خلصت محاولات المساعدة. راجع حلّك بنفسك وحاول تاني — إنت قدها! 💪"
                    : "حلّك مكمّلش المطلوب. راجعه بنفسك وحاول تاني — إنت قدها! 💪";
                await SafeAlertAsync("لسه مش مظبوط", nextLeft, "تمام");
                return;
            }
            // The debugger is started on the collected issues and the attempt is observed for
            // mastery. If the dialogue sheet cannot be shown, the choice handler runs directly so
            // the flow still continues.
            RunDebuggerForChallenge(challengeDebugIssues);
            var issuesForFail = CollectAnalysisIssues();
            ObserveAttemptForMasteryAsync(cc, false, issuesForFail);
            Action onFailChoice = () => { HandleDialogueChoice("start"); };
            if (!TryShowDialogueSheet(issuesForFail, onFailChoice, debuggerLaunched: true))
            {
                onFailChoice();
            }
            return;
        }

        // -- Success --
        StopChallengeTimer();
        HideClassErrorOverlay();
        HideDialogueSheet();

        if (_controller.IsMascotActive)
        {
            if (_controller.Mascot.IsDebugging)
                _controller.Mascot.StopDebugging();
            SetDebuggerButtonActive(false);
            _controller.Mascot.OnCircuitSuccess();
        }

        // Not awaited, so the result dialogs below proceed at once.
        ObserveThenCelebrateAsync(cc);

        // -- Reward logic: bonus only for a perfect solution with correct timing --
        bool perfect = grade >= cc.MaxGrade && timingOk;
        // A bonus is computed only on the first perfect pass and is then stored. Later passes
        // reuse the stored value, and non-perfect passes get 0 without setting the passed flag, so
        // their attempts keep counting.
        int bonus;
        if (alreadyPassed)
        {
            bonus = Preferences.Get(bonusKey, 0);
        }
        else if (perfect)
        {
            // The table value is reduced by (attemptNo - 1) / 5 with integer division. Attempt 2
            // gives 8, attempt 6 gives 0 - 1 = -1, and attempt 11 gives 0 - 2 = -2.
            int baseBonus = attemptNo switch
            {
                1 => MinCodeFont,
                2 => 8,
                3 => 4,
                4 => 2,
                _ => 0
            } - ((attemptNo - 1) / 5); // from the 6th attempt on, every 5 attempts take one more point
            // مش هيوصل لأقل من -40% من إجمالي الدرجة (total)
            int maxPenalty = (int)Math.Round(total * 0.4);
            // The penalty is floored at 40% of total. With total 10 the floor is -4, so attempt 26
            // (0 - 5 = -5) is clamped to -4.
            bonus = Math.Max(baseBonus, -maxPenalty);
            Preferences.Set(passedKey, true);
            Preferences.Set(bonusKey, bonus);
        }
        else
        {
            bonus = 0;
        }

        // The tournament copy receives total plus bonus, so a negative bonus lowers the recorded
        // score.
        if (cc.IsTestRun)
            TournamentService.Instance.LogRehearsalAttempt(total + bonus, true, studentReport);
        else
        {
            var passTid = cc.TournamentId;
            if (passTid != null && !cc.TournamentEnded)
                _ = TournamentService.Instance.RecordAttemptAsync(
                    passTid, total + bonus, true, studentReport);
        }

        // -- Sticky first-pass time: stamped once; retries keep the original value so the
        //    leaderboard tie-break reflects the first success. --
        var firstPassKey = TournamentService.FirstPassTimeKey(cc.Id);
        // The first mastered time is stamped only once. A stored value of at least one second
        // replaces the current work time in the submitted result.
        if (mastery && !Preferences.ContainsKey(firstPassKey))
            Preferences.Set(firstPassKey, (double)workSec);
        var firstPassSec = Preferences.Get(firstPassKey, 0d);
        float resultSec = firstPassSec >= 1 ? (float)firstPassSec : workSec;

        // -- Submit the result only when it improves, or when an equal result has no snapshot yet. --
        string bestKey = "ccbest_" + cc.Id;
        int prevBest = Preferences.Get(bestKey, -1);
        // The stored best defaults to -1, so the first success always submits. An equal total
        // resubmits only when the server has no snapshot yet, and that check runs only on ties.
        // Two points are subtracted from the bonus for each help used.
        if (!cc.IsTestRun && (total > prevBest
                              || (total == prevBest
                                  && !await ClassroomService.Instance.HasResultSnapshotAsync(cc.Id))))
        {
            await ClassroomService.Instance.SubmitResultAsync(cc.Id, circuit.Score, codeScore,
                stars, resultSec, bonus - TournamentService.HelpsUsed(cc.Id) * 2);
        }
        // The best is raised only on a strict improvement, so ties keep the stored value.
        if (total > prevBest) Preferences.Set(bestKey, total);

        // Stars are drawn out of three; for example, 2 stars give ★★☆.
        var starsDisplay = new string('★', stars) + new string('☆', 3 - stars);
        var bonusLine = bonus > 0
            ? $"\n🎁 بونص الحل المبكر: +{bonus} (الدرجة بقت {grade + bonus})"
            : "";
        var isTournament = cc.TournamentId != null;
        // The closing line depends on the context: rehearsal, post-tournament review, live
        // tournament, or classroom submission to the teacher.
        var shareLine = cc.IsTestRun
            ? "🧪 دي بروفة — مفيش حاجة اتسجلت، وهتلاقي تقرير تجربتك لما ترجع"
            : isTournament && cc.TournamentEnded
                ? "👀 دي مراجعة بعد انتهاء البطولة — نتيجتك للعلم فقط، والترتيب اتقفل عند الموعد النهائي"
                : isTournament
                    ? "🏆 تم تسجيل نتيجتك في دوري ArdSim"
                    : "📤 تم إرسال نتيجتك للمعلم";
        // The time is shown as hours, minutes and seconds when it is at least one hour, and the
        // line is hidden below one second. For example, 3725 s is shown as 1 h 2 min 5 s.
        var resultTime = TimeSpan.FromSeconds(Math.Max(0, workSec));
        var workTimeLine = resultTime.TotalSeconds < 1 ? "" :
            "\n⏱ زمن الحل: " + (resultTime.TotalHours >= 1 ? $"{(int)resultTime.TotalHours} س {resultTime.Minutes} د {resultTime.Seconds} ث" :
                               resultTime.TotalMinutes >= 1 ? $"{resultTime.Minutes} د {resultTime.Seconds} ث" : $"{resultTime.Seconds} ث");

        // A live tournament hides the grade. Saved progress is deleted only for a perfect
        // solution, so imperfect work stays for resubmission.
        if (IsLiveTournament)
        {
            // بطولة live: الدرجة والترتيب بيظهروا بعد انتهاء البطولة
            if (perfect) DeleteChallengeProgress(cc.Id);
            await SafeAlertAsync(
                "✅ ناجح",
                "تم تسليم حلّك في دوري ArdSim 🏆\n" +
                "الدرجة والترتيب بيظهروا بعد انتهاء البطولة.\n" +
                "تقدر تحسّن حلّك وتسلّم تاني لحد آخر الوقت — وزمنك يفضل زمن أول حل ناجح.",
                "تمام");
        }
        else if (perfect)
        {
            // Only a perfect solution outside live tournaments clears saved progress and shows the
            // bonus line.
            DeleteChallengeProgress(cc.Id);
            await SafeAlertAsync(
                "🎉 حل متكامل! إنت بطل حقيقي 🏆",
                $"درجتك الكاملة: {grade} / {cc.MaxGrade}{bonusLine}\n⭐ تقييمك: {starsDisplay}{workTimeLine}\n{shareLine}",
                "رائع!");
        }
        else
        {
            // مش متكامل — عرّف المستخدم النتيجة والتقييم
            var reason = !timingOk && grade >= cc.MaxGrade - 1
                ? "حلّك سليم كله — الناقص الوحيد إيقاع التوقيتات. ظبّط قيم الـ Delay عشان يتحسب حل متكامل."
                : $"حلّك فيه شوية أخطاء ينقصك تظبّطها عشان توصل للـ {cc.MaxGrade} كاملة.";
            // The timing-only explanation is used when timing is off and the grade is at most one
            // below the maximum, which is exactly the one-point timing deduction.
            await SafeAlertAsync("✅ نجحت — بس لسه مش متكامل",
                $"{gradeLine}\n⭐ تقييمك: {starsDisplay}{workTimeLine}\n{reason}\n{shareLine}{timingNote}"
                + "\n🎁 بونص السرعة بيتفعّل مع الحل المتكامل بس — كمّل، لسه قدامك فرصة!",
                "تمام");

            // A test run goes straight to the debugger and dialogue and returns without the
            // improve prompt or any navigation.
            if (cc.IsTestRun)
            {
                RunDebuggerForChallenge(challengeDebugIssues);
                Action onTestRunChoice = () => { HandleDialogueChoice("perfect"); };
                if (!TryShowDialogueSheet(CollectAnalysisIssues(), onTestRunChoice, debuggerLaunched: false))
                {
                    onTestRunChoice();
                }
                return;
            }

            // Only classroom runs are offered the improve option. Choosing it resumes the timer
            // and returns, while choosing submit falls through to the end.
            if (!isTournament)
            {
                var keepGoing = await SafeAlertAsync(
                    "تحب تحسّن حلّك؟",
                    "تقدر تشوف أخطاءك وتوصل للدرجة الكاملة، أو تسلّم بدرجتك دي.",
                    "🔧 أيوه، ورّيني أخطائي",
                    "تسليم كده",
                    center: false);
                if (keepGoing)
                {
                    ResumeChallengeTimer();
                    if (cc.AssistantHelpsOn(attemptNo))
                    {
                        RunDebuggerForChallenge(challengeDebugIssues);
                        Action onImproveChoice = () => { HandleDialogueChoice("improve"); };
                        if (!TryShowDialogueSheet(CollectAnalysisIssues(), onImproveChoice, debuggerLaunched: true))
                        {
                            onImproveChoice();
                        }
                    }
                    else
                    {
                        await SafeAlertAsync("راجع بنفسك", "التحدي ده بدون مساعدة — راجع حلّك وحسّنه بنفسك 💪", "تمام");
                    }
                    return;
                }
            }
        }

        // Tournament runs return to the tournament page.
        if (isTournament && Window != null && Handler != null)
        {
            // The page is navigated only while it is still attached to a window and handler. It
            // pops back when the previous page is a TournamentPage and otherwise pushes a new one,
            // and navigation errors are logged rather than thrown.
            try
            {
                var stack = this.Navigation.NavigationStack;
                if (stack.Count >= 2 && stack[^2] is TournamentPage)
                    await this.Navigation.PopAsync();
                else
                    await this.Navigation.PushAsync(new TournamentPage());
            }
            catch (Exception ex)
            {
                CrashLogger.Write("OnValidateClassChallenge/navigate", ex);
            }
        }
    }
}
