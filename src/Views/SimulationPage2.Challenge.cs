/*
 * Grades a class challenge attempt. It checks the placed components and wires, replays the
 * student's blocks as traces, and compares those traces with the expected behavior, timing and
 * analog values. Circuit and code scores are combined into a grade, a pass flag and a star count.
 * The results become diagram issues, tags and a flattened report, which are either shown as paid
 * help or recorded through the classroom and tournament services. Attempt count, pass flag, bonus,
 * best total and first-pass time are kept in Preferences under keys built from the challenge id. A
 * failure ends in alerts or the debugger overlay; a pass stops the timer, settles the bonus,
 * submits only an improved result and may return to the tournament page.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using CylaRex.Canvas;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // =============================================================
    //  تحديات الفصل — بتتحقق من مكونات + توصيلات + بلوكات الحل ضد المطلوب
    // =============================================================
    private async Task ValidateClassChallengeAsync(bool helpOnly = false)
    {
        // Nothing is graded without an active challenge; cc pins the current one so it can be
        // compared again after the confirmation await.
        if (_classChallenge == null) return;
        var cc = _classChallenge;

        // في البطولة الحية: سؤال التأكيد بيظهر بس وقت التسليم الحقيقي
        if (IsLiveTournament && !helpOnly)
        {
            // The confirmation appears only on a real live-tournament submission, not a help-only
            // run; declining returns before any trace runs or any attempt is counted.
            if (!await SafeAlertAsync("📤 تسليم الحل",
                    "متأكد إنك عايز تسلّم؟ الحل هيتقيّم على اللي عامله دلوقتي بالظبط.\n"
                    + "هتعرف بس إذا كنت نجحت ولا لأ — الدرجة والترتيب بيظهروا بعد انتهاء البطولة.",
                    "سلّم", "لسه", false))
                return;
            if (!ReferenceEquals(_classChallenge, cc)) return; // و هو بيسأل، التحدي اتغيّر
        }

        // Wraps the class challenge in the robot challenge model only so CircuitValidator can
        // check the required components; the Arabic title slot reuses Title.
        var req = new CylaRex.Models.Robot.Challenge
        {
            Id = cc.Id, Title = cc.Title, TitleAr = cc.Title,
            RequiredCircuitComponents = cc.RequiredComponents
        };
        // circuit.Score is the hardware half of the grade, and its ComponentChecks,
        // ConnectionChecks and PolarityWarnings fill the first two report columns.
        var circuit = CircuitValidator.Validate(_controller.Components.AsReadOnly(), _controller.Wires.AsReadOnly(),
                                                req, _engine, _blocks.AsReadOnly());
        // codeR is used only when no expected behavior is evaluated: then its Score replaces the
        // behavior score and its checks fill the code column.
        var codeR = CircuitChallengeEvaluator.ScoreCode(_blocks, cc.RequiredBlocks);

        // The version thresholds are cumulative: 1 enables detTrace, 2 the analog comparison, 5
        // motor tracing and 6 input-scenario grading, so a version 0 challenge gets none of them.
        bool detTrace = cc.TraceVersion >= 1;
        bool motorTrace = cc.TraceVersion >= 5;
        bool modeTrace = cc.TraceVersion >= 6;

        // سيناريوهات الإدخال (v6+)
        var noOverrides = modeTrace ? InputScenarioGrader.NoOverrides : null;
        // Scenario gating needs both version 6 and at least one per-input expectation; when on, it
        // replaces beh.Fraction in the average and suppresses the separate active-sensor trace.
        bool gateScenarios = modeTrace && cc.ExpectedBehaviorByInputs.Count > 0;

        // The base trace takes no gamepad key; the active trace passes true as the first argument,
        // and the gamepad traces pass their key.
        var studentTrace = TraceBlocks(false, detTrace, motorTrace, null, noOverrides);
        // The timings are copied into a new list before the active and gamepad traces run on the
        // same engine.
        var evalTimings = new List<int>(_engine.LastTraceTimings); // الـ Delays الفعلية

        // beh is always computed; its Evaluated flag decides whether behavior or block checks
        // drive the code score and the code column.
        var beh = CircuitChallengeEvaluator.CompareBehavior(cc.ExpectedBehavior, studentTrace);
        // تتبّع الحالة اللي الحساس فيها متفعّل
        var studentActive = !gateScenarios && cc.ExpectedBehaviorActive.Count > 0
            ? TraceBlocks(true, true, motorTrace, null, noOverrides)
            : null;
        // behAct stays null when the active trace was skipped, and every later check treats null
        // as "nothing to fail".
        var behAct = studentActive != null
            ? CircuitChallengeEvaluator.CompareBehavior(cc.ExpectedBehaviorActive, studentActive)
            : null;

        // التسلسل مقاس بكل تركيبة جويستك على حدة
        var stepRuns = cc.ExpectedBehaviorByGamepad
            .Select(g => (
                Gamepad: g.Key,
                Expected: g.Value,
                Studied: TraceBlocks(false, detTrace, motorTrace, g.Key, noOverrides)))
            .ToList();
        // Each gamepad combination gets its own trace and comparison; with no combinations
        // stepResults is empty and All() below is true.
        var stepResults = stepRuns.Select(g =>
            (g.Gamepad, Result: CircuitChallengeEvaluator.CompareBehavior(g.Expected, g.Studied))).ToList();

        // For version 6+ challenges the base, active and gamepad traces are graded together, and
        // inputGrade.Match replaces the per-trace conjunction.
        var inputGrade = modeTrace ? GradeAcrossScenarios(cc, studentTrace, studentActive,
                                        stepRuns.Select(g => (g.Expected, g.Studied))) : null;

        bool behaviorMatch = inputGrade == null
            ? (beh.Match && (behAct == null || behAct.Match)
               && stepResults.All(r => r.Result.Match))
            : inputGrade.Match;

        // نسبة الاتفاق المرنة
        var fractions = new List<double> { gateScenarios ? inputGrade!.Fraction : beh.Fraction };
        if (behAct != null) fractions.Add(behAct.Fraction);
        fractions.AddRange(stepResults.Select(r => r.Result.Fraction));
        var behaviorFraction = fractions.Average();
        // A full match forces 1.0, so partial fractions never lower a matching solution.
        if (behaviorMatch) behaviorFraction = 1.0;
        // مخارج متبدّلة بين الحالات — النسبة ماتعدّيش النص
        if (inputGrade is { OutputsSwapped: true })
            behaviorFraction = Math.Min(behaviorFraction, 0.5);
        // السلوك بيغلط لما الحساس يتفعّل
        var sensorFails = gateScenarios ? (inputGrade!.Fail == null || !inputGrade.FailIsIdle)
                                        : beh.Match && behAct is { Match: false };

        // Maps the 0..1 fraction onto a 0..10 code score. Math.Round rounds halves to even, so a
        // fraction of 0.25 gives 2.5, which becomes 2.
        int codeScore = (int)Math.Round(behaviorFraction * 10);
        if (!beh.Evaluated) codeScore = codeR.Score; // تحدي من غير سلوك متوقع — رجوع للبلوكات

        // Timing is compared only when the behavior matches; otherwise a new default TimingResult
        // is used.
        var timing = behaviorMatch
            ? CircuitChallengeEvaluator.CompareTiming(cc.ExpectedTimings, evalTimings)
            : new CircuitChallengeEvaluator.TimingResult();
        string timingNote = "";
        if (timing.Off)
        {
            // Reason -3 means no delays at all, -2 means the overall rhythm is slower or faster,
            // and any value from 0 up is a zero-based step index shown as Reason + 1.
            string why = timing.Reason == -3
                ? "مفيش أي زمن انتظار (Delay = 0) والمطلوب توقيتات متغيّرة — راجع قيم الـ Delay."
                : timing.Reason == -2
                    ? $"إيقاعك {(timing.StudentLonger ? "أبطأ" : "أسرع")} من المطلوب — راجع قيم الـ Delay."
                    : $"الخطوة {timing.Reason + 1} توقيتها {(timing.StudentLonger ? "أطول" : "أقصر")}" +
                      " من المطلوب مقارنةً بباقي الخطوات — راجع قيم الـ Delay (كل خطوة ليها زمنها).";
            timingNote = "\n⏱ التوقيتات: " + why;
        }
        // Any Off result costs one grade point below. Only Off together with Meaningful also caps
        // the code score at 2 and blocks passing.
        bool timingOk = !timing.Off;
        bool timingMeaningful = timing.Off && timing.Meaningful; // انحراف فعلي
        if (timingMeaningful) codeScore = Math.Min(codeScore, 2);

        // السلوك التناظري (سطوع/زاوية)
        var analogRes = cc.TraceVersion >= 2
            ? CircuitChallengeEvaluator.CompareAnalogTrajectory(cc.ExpectedBehavior, studentTrace)
            : new CircuitChallengeEvaluator.AnalogResult();
        if (analogRes.Off) codeScore = Math.Min(codeScore, 2);

        // In each check tuple, Item1 is the label and Item2 the pass flag; the icon is chosen from
        // Item2.
        var componentsText = string.Join("\n",
            circuit.ComponentChecks.Select(c => (c.Item2 ? "✅ " : "❌ ") + c.Item1));
        var connText = string.Join("\n",
            circuit.ConnectionChecks.Select(c => (c.Item2 ? "⚡ " : "🔴 ") + c.Item1));
        // With no block requirements, the column shows a single "no code requirements" line
        // instead of an empty list.
        var codeText = codeR.Checks.Count == 0 ? "✅ لا توجد متطلبات كود"
            : string.Join("\n", codeR.Checks.Select(c => (c.Item2 ? "✅ " : "❌ ") + c.Item1));
        string polarityNote = "";
        if (circuit.PolarityWarnings.Count > 0)
        {
            var pwTxt = string.Join("\n", circuit.PolarityWarnings.Select(p => p.Item1));
            polarityNote = "\n\n⚠️ تحذيرات التوصيل:\n" + pwTxt;
        }

        // ====== أخطاء التوصيل وأخطاء البلوكات ======
        var wireCheckItems = BuildWireCheckItems().Where(c => !c.Item2).ToList();
        // Pin-wiring issues count at any severity, while compatibility and code-analysis issues
        // count only at Error severity.
        var blockWireErrors = CodeAnalyzer.AnalyzePinWiring(_blocks, _controller.Components)
            .Concat(CodeAnalyzer.AnalyzeCompatibility(_blocks, _controller.Components)
                .Where(i => i.Severity == IssueSeverity.Error))
            .Concat(CodeAnalyzer.AnalyzeCode(_blocks)
                .Where(i => i.Severity == IssueSeverity.Error))
            .ToList();
        // runOk is a pass precondition that is separate from the grade: a high score with a wiring
        // or block error still fails.
        bool runOk = wireCheckItems.Count == 0 && blockWireErrors.Count == 0;

        string colComp = "📦 مكونات\n" + componentsText;
        string colWire = "🔌 توصيلات\n" + (string.IsNullOrEmpty(connText) ? "—" : connText)
                         + polarityNote;
        // Priority for the code column: a match or an analog mismatch shows the order as correct
        // (analog gets its own line at 156), then swapped outputs, then a sensor failure, then a
        // generic order error.
        string colCode = beh.Evaluated
            ? "🧩 كود\n" + ((behaviorMatch || analogRes.Off)
                ? "✅ ترتيب التشغيل مطابق للمطلوب"
                : inputGrade is { OutputsSwapped: true }
                    ? "🔴 المخارج متبدّلة بين الحالات"
                : sensorFails
                    ? "🔴 السلوك غلط لما الحساس يتفعّل"
                    : "🔴 ترتيب تشغيل اللمبات مش مظبوط")
            : "🧩 كود\n" + codeText;
        if (timing.Off) colCode += timingMeaningful
            ? "\n🔴 التوقيت (الـ Delay) مش مظبوط"
            : "\n🟡 التوقيت (الـ Delay) محتاج ضبط";
        if (analogRes.Off) colCode += "\n🔴 قيمة المخرج التناظري (سطوع/زاوية) مش مظبوطة";
        // The run column shows a single check mark only when both error lists are empty; otherwise
        // it lists each failed wire check and each block error title.
        string colRun = "⚙️ تشغيل\n" + (wireCheckItems.Count == 0 && blockWireErrors.Count == 0 ? "✅"
            : string.Join("\n", wireCheckItems.Select(w => "🔴 " + w.Item1)
                    .Concat(blockWireErrors.Select(p => "🔴 " + p.TitleAr))));

        // total is the raw circuit plus code score; grade is that pair scaled by FinalGrade to
        // MaxGrade.
        int total = circuit.Score + codeScore;
        int grade = CircuitChallengeEvaluator.FinalGrade(circuit.Score, codeScore, cc.MaxGrade);
        // انحراف التوقيت = درجة واحدة بتتخصم
        if (!timingOk && grade > 0)
        {
            // A timing deviation of either kind takes one point from grade and from total, and
            // neither goes below zero.
            grade--;
            if (total > 0) total--;
            timingNote += "\n📉 اتخصمت درجة واحدة بسبب التوقيت — ظبّط قيم الـ Delay وسلّم تاني تاخدها مع البونص.";
        }
        // The pass threshold is 60% of MaxGrade, rounded: 10 gives 6 and 7 gives 4 (from 4.2).
        int passGradeAt = (int)Math.Round(cc.MaxGrade * 0.6);
        bool passed = runOk && grade >= passGradeAt
                      && !timingMeaningful && !analogRes.Off;
        // With MaxGrade 10, a grade of 9 or 10 earns three stars, 8 earns two (at least 7.5) and
        // 6–7 earns one; a failed attempt earns none.
        int stars = passed
            ? (grade >= cc.MaxGrade * 0.9 ? 3 : grade >= cc.MaxGrade * 0.75 ? 2 : 1)
            : 0;

        // ====== إتمام التحدي ======
        string passedKey = "ccpassed_" + cc.Id;
        string attemptsKey = "ccattempts_" + cc.Id;
        string bonusKey = "ccbonus_" + cc.Id;
        bool alreadyPassed = Preferences.Get(passedKey, false);
        int attemptNo = Preferences.Get(attemptsKey, 0);
        // Attempts are counted only before the first recorded pass and never for help-only runs;
        // attemptNo then holds this attempt's number for help gating and the bonus table.
        if (!alreadyPassed && !helpOnly)
            Preferences.Set(attemptsKey, ++attemptNo);

        // The block-based issues form the base list. Later inserts at index 0 put behavior, then
        // timing, then analog issues in front, so the analog issue ends up first.
        var dbgIssues = BuildChallengeIssues(cc, codeR);

        // بيلاقي الحالة اللي فيها السلوك غلط ويشرحها على الدياجرام
        if (beh.Evaluated && !behaviorMatch && !analogRes.Off)
        {
            int firstStepFail = stepResults.FindIndex(r => !r.Result.Match);
            var inputFail = inputGrade?.Fail;
            bool outputsSwapped = inputGrade is { OutputsSwapped: true };
            // Priority for the failing result: the input-scenario failure, then the base trace if
            // it is ungated and mismatched, then the active trace, then the first failed gamepad
            // run, else beh.
            var failResult = inputFail ?? (!gateScenarios && !beh.Match
                ? beh
                : behAct is { Match: false } ? behAct
                : firstStepFail >= 0 ? stepResults[firstStepFail].Result
                : beh);
            // These reference checks identify which trace failResult came from, and the summary
            // wording depends on that source.
            bool failIsActive = behAct != null && ReferenceEquals(failResult, behAct);
            bool failIsInput = inputFail != null && ReferenceEquals(failResult, inputFail);
            string failPad = firstStepFail >= 0 && ReferenceEquals(failResult, stepResults[firstStepFail].Result)
                ? stepResults[firstStepFail].Gamepad : "";
            // The issue is pinned to the component whose runtime type is named ArduinoComponent,
            // falling back to the first component, which is null when there are none.
            var failComp = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");
            // FirstDiffIndex is zero-based, and -1 means no step index, so no step suffix is
            // added.
            string pinTxt = failResult.FirstDiffIndex >= 0 ? $" (الخطوة {failResult.FirstDiffIndex + 1})" : "";
            int wantLitCount = CircuitChallengeEvaluator.FrameCount(failResult.ExpectedFrame),
                litCount = CircuitChallengeEvaluator.FrameCount(failResult.ActualFrame);
            string litPinsAr = CircuitChallengeEvaluator.FramePinsAr(failResult.ActualFrameRaw);
            // Pin names are appended only when something is lit and a pin list came back.
            string litDesc = litCount > 0 && litPinsAr.Length > 0 ? DescribeLitLeds(litCount) + " (" + litPinsAr + ")" : DescribeLitLeds(litCount);
            // حالة الموتور الكاملة (مشي أو لف) في المطلوب وفي اللي حصل
            var wantMotorD = CircuitChallengeEvaluator.MotorMotionAr(failResult.ExpectedFrame);
            var actualMotorD = CircuitChallengeEvaluator.MotorMotionAr(failResult.ActualFrame);
            // A motor mismatch needs the two descriptions to differ with at least one non-empty;
            // two empty strings mean no motor motion on either side.
            bool motorD = wantMotorD != actualMotorD && (wantMotorD.Length > 0 || actualMotorD.Length > 0);
            // الحركة نفسها صح بس السرعة أو اتجاه اللف مختلف
            string speedSignD = motorD ? "" : CircuitChallengeEvaluator.MotorSpeedMismatchAr(failResult.ExpectedFrame, failResult.ActualFrame);
            bool dirFlipD = !motorD && speedSignD.Length == 0
                && CircuitChallengeEvaluator.MotorDirectionFlipped(failResult.ExpectedFrame, failResult.ActualFrame);
            bool motorOrTurnMismatch = motorD || dirFlipD || speedSignD.Length > 0;

            string behaviorDiagnosis;
            // Diagnosis priority: swapped outputs, speed mismatch, direction flip, motion
            // mismatch, then LED frame differences.
            if (outputsSwapped)
            {
                behaviorDiagnosis =
                    "نفس المخرج بيشتغل في حالات المفروض يشتغل فيها مخرج تاني.\n"
                    + "💡 جرّب كل تركيبة من الأزرار/الحساسات لوحدها وشوف أنهي مخرج بيشتغل معاها "
                    + "— كل تركيبة ليها مخرجها زي المطلوب في التحدي.";
            }
            else if (speedSignD.Length > 0)
            {
                behaviorDiagnosis = speedSignD;
            }
            else if (dirFlipD)
            {
                behaviorDiagnosis =
                    "اتجاه اللف معكوس: المحرك اللي المفروض يلف للأمام بيلف للخلف، والتاني بالعكس — "
                    + "فالروبوت بيلف في الاتجاه المضاد (شمال بدل يمين أو العكس).\n"
                    + "💡 بدّل الاتجاهين في بلوكي المحرك (اللي «أمام» يبقى «خلف» والتاني العكس)، "
                    + "أو اعكس سلكي OUT بتوع محرك واحد بس على الـ L298 — أي واحدة من الاتنين تكفي.";
            }
            else if (motorD)
            {
                behaviorDiagnosis = $"المطلوب: {(wantMotorD.Length > 0 ? wantMotorD : "المحركات واقفة")}\n"
                    + $"اللي بيحصل فعليًا عندك: {(actualMotorD.Length > 0 ? actualMotorD : "المحركات واقفة")}\n"
                    + "💡 الكود بيبعت الأمر الصح، لكن اتجاه اللف الحقيقي طلع مختلف — يعني أطراف المحرك "
                    + "متبدّلة في التوصيل مش في الكود.\n"
                    + "راجع ترتيب IN1/IN2 في بلوك المحرك مقابل الأسلاك على الـ L298، وكذلك سلكي OUT مع "
                    + "طرفي المحرك — عكس أي واحد من الاتنين يعكس اتجاه اللف.";
            }
            else
            {
                // An extra frame suggests removing a step, naming the lit pins or blaming an extra
                // delay when nothing is lit. A missing frame names what that step needs. Otherwise
                // the lit counts are compared, or same-count different-LED wording is used.
                string diagAr = failResult.DiffKind == CircuitChallengeEvaluator.BehaviorDiffKind.ExtraFrame
                    ? "عندك خطوة زيادة في التسلسل مش مطلوبة"
                      + (litCount > 0 ? "\n💡 المنوّر فيها: " + litPinsAr + " — شيل الخطوة دي (الأمر والـ Delay بتاعه) وجرّب." : "\n💡 غالبًا Delay زيادة بيضيف خطوة كله فيها مطفأ — شيله وجرّب.")
                    : failResult.DiffKind == CircuitChallengeEvaluator.BehaviorDiffKind.MissingFrame
                        ? "ناقصك خطوة في التسلسل\n💡 المطلوب في الخطوة دي: " + DescribeLitLeds(wantLitCount) + " — ضيف الأمر والـ Delay بتوعها."
                        : (wantLitCount != litCount
                            ? "المطلوب: " + DescribeLitLeds(wantLitCount) + "\n💡 عندك: " + litDesc
                            : "المفروض تنوّر لمبة غير اللي نوّرتها في التسلسل ده."
                              + (litPinsAr.Length > 0 ? "\n💡 المنوّر عندك دلوقتي: " + litPinsAr + "." : ""));
                behaviorDiagnosis = diagAr;
            }

            // The extra-output warning is left out for motor or turn mismatches, whose diagnoses
            // already cover the outputs.
            if (failResult.ExtraOutputs && !motorOrTurnMismatch)
                behaviorDiagnosis += "\n⚠️ وكمان فيه مخرج شغال في دايرتك زيادة عن المطلوب في التحدي.";
            // Priority for the summary: swapped outputs, a gamepad combination, an input scenario,
            // the active sensor state, then the plain order message.
            string summaryAr = outputsSwapped
                ? "🐞 كل حالة لوحدها شكلها صح، بس المخارج متبدّلة بين الحالات"
                : failPad.Length > 0
                    ? "🐞 السلوك مش مظبوط لما تضغط " + CircuitChallengeEvaluator.GamepadLabelAr(failPad) + pinTxt
                    : failIsInput
                        ? "🐞 السلوك مش مظبوط لما يكون: " + inputGrade!.FailScenarioAr + pinTxt
                        : failIsActive
                            ? "🐞 السلوك مش مظبوط لما الحساس يتفعّل (زرار مضغوط / فيه عائق / قراءة عالية)" + pinTxt
                            : "🐞 ترتيب تشغيل اللمبات مش مظبوط" + pinTxt;
            // Inserted at index 0 so the behavior failure leads the diagram issues.
            dbgIssues.Insert(0, new DebugIssue
            {
                Target = failComp ?? _controller.Components.FirstOrDefault(),
                ExplanationAr = summaryAr + "\n" + behaviorDiagnosis,
                IsError = true
            });
        }

        // التوقيت والتناظري بيتشرحوا على الدياجرام
        if (timingMeaningful)
        {
            var timingComp = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");
            // The step suffix appears only for a per-step Reason; -2 and -3 give none.
            string tPad = timing.Reason >= 0 ? $" (الخطوة {timing.Reason + 1})" : "";
            dbgIssues.Insert(0, new DebugIssue
            {
                Target = timingComp ?? _controller.Components.FirstOrDefault(),
                ExplanationAr =
                    "🐞 التوقيت مش مظبوط" + tPad + "\n" + timingNote.TrimStart('\n')
                    + "\n💡 ترتيب تشغيل اللمبات صح، لكن قيم الـ Delay مش زي المطلوب — التحدي ده بيتقيّم على التوقيت.",
                IsError = true
            });
        }
        // The analog issue is inserted last at index 0, so it appears before the timing and
        // behavior issues.
        if (analogRes.Off)
        {
            var analogComp = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");
            string aPad = analogRes.WorstFrame >= 0 ? $" (الخطوة {analogRes.WorstFrame + 1})" : "";
            string aDir = analogRes.StudentBrighter ? "أعلى" : "أقل";
            dbgIssues.Insert(0, new DebugIssue
            {
                Target = analogComp ?? _controller.Components.FirstOrDefault(),
                ExplanationAr =
                    $"🐞 قيمة مخرج تناظري مش مظبوطة{aPad}\n" +
                    $"قيمة الخرج (سطوع/زاوية) عندك بتطلع {aDir} من المطلوب على مدار الدورات." +
                    "\n💡 التسلسل صح، لكن مقدار الزيادة في المتغيّر مش زي المطلوب — راجع خطوة «المتغيّر += ...».",
                IsError = true
            });
        }

        // ====== تصنيفات الأخطاء ======
        var tags = new List<string>();
        // Tags summarize the failure categories on one line; a tag is added only when its matching
        // column or issue shows a failure.
        if (circuit.ComponentChecks.Any(c => !c.Item2)) tags.Add("مكونات ناقصة");
        if (wireCheckItems.Count > 0) tags.Add("توصيلات");
        if (blockWireErrors.Count > 0) tags.Add("أطراف خاطئة");
        // The behavior tag prefers gamepad logic whenever any gamepad run failed, then sensor
        // logic, then sequence.
        if (beh.Evaluated && !behaviorMatch && !analogRes.Off)
            tags.Add(stepResults.Any(r => !r.Result.Match) ? "منطق الجويستك"
                : (inputGrade is { OutputsSwapped: true }) || sensorFails ? "منطق الحساس"
                : "تسلسل التشغيل");
        if (timingMeaningful) tags.Add("توقيت الـ Delay");
        if (analogRes.Off) tags.Add("قيمة مخرج تناظري");
        if (!beh.Evaluated && codeR.Checks.Any(c => !c.Item2)) tags.Add("بلوكات ناقصة");
        string tagsLine = tags.Count > 0 ? "🏷 " + string.Join(" • ", tags) + "\n" : "";

        if (helpOnly)
        {
            ShowPaidHelp(dbgIssues, new[] { colComp, colWire, colCode, colRun });
            return;
        }

        string dialogueNotes = TakeDialogueNotes();
        string report = tagsLine + dialogueNotes + FlattenDebugReport(dbgIssues);
        // Any timing deviation, meaningful or not, adds a line to the report saying one point was
        // deducted and there is no bonus.
        if (!timingOk)
            report = (report.Length > 0 ? report + "\n" : "") + "🟡 ⏱ التوقيت (الـ Delay) مختلف عن المطلوب — اتخصمت درجة واحدة ومفيش بونص";

        float workSec = (float)BankWorkTime();
        // Test runs skip the classroom recording and uploads. These calls are not awaited, so
        // grading continues while they run.
        if (!cc.IsTestRun)
        {
            ClassroomService.Instance.RecordAttemptAsync(cc.Id, circuit.Score, codeScore, stars, workSec, passed, report);
            string snapshot = CaptureChallengeSnapshotJson();
            if (snapshot != null)
            {
                ClassroomService.Instance.UploadSolutionAsync(cc.Id, snapshot, passed, total);
                if (cc.TournamentId != null && !cc.TournamentEnded)
                    TournamentService.Instance.UploadSolutionAsync(cc, snapshot, passed, total);
            }
        }
        // A live-tournament submission is marked clean after recording, whether it passed or not.
        if (IsLiveTournament && cc.TournamentId is string liveId)
        {
            TournamentGuard.ClearInside(liveId);
            _tournamentSubmittedClean = true;
        }

        // The grade splits into a circuit part out of MaxGrade - halfMax and a code part out of
        // halfMax; codeGrade loses the same timing point as grade.
        int halfMax = CircuitChallengeEvaluator.HalfMax(cc.MaxGrade);
        int circuitGrade = CircuitChallengeEvaluator.CircuitGrade(circuit.Score, cc.MaxGrade);
        int codeGrade = CircuitChallengeEvaluator.CodeGrade(codeScore, cc.MaxGrade);
        if (!timingOk && codeGrade > 0) codeGrade--;
        string gradeLine = $"📊 درجتك النهائية: {grade} / {cc.MaxGrade}\n" +
                           $"   🔧 التركيب: {circuitGrade} / {cc.MaxGrade - halfMax}   🧩 الكود: {codeGrade} / {halfMax}";

        if (!passed)
        {
            if (dbgIssues.Count == 0)
            {
                var syncComp = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");
                if (syncComp != null)
                    dbgIssues.Add(new DebugIssue
                    {
                        Target = syncComp,
                        ExplanationAr = "🐞 الحل لسه ناقص\nراجع المطلوب في وصف التحدي وكمّل المكونات والكود.",
                        IsError = true
                    });
                report = tagsLine + dialogueNotes + FlattenDebugReport(dbgIssues);
            }
            // Rehearsals are logged locally; tournament attempts are recorded only while the
            // tournament is still running.
            if (cc.IsTestRun)
                TournamentService.Instance.LogRehearsalAttempt(total, false, report);
            else if (cc.TournamentId is string failTid && !cc.TournamentEnded)
                TournamentService.Instance.RecordAttemptAsync(failTid, total, false, report);

            // In a live tournament a failure shows only a plain alert, without diagnostics.
            if (IsLiveTournament)
            {
                await SafeAlertAsync("❌ لم تنجح",
                    "تم تسليم حلّك، بس لسه مش محقّق المطلوب.\n" +
                    "راجعه بنفسك وسلّم تاني — إنت قدها! 💪", "تمام");
                return;
            }
            // AssistantHelpsOn decides from this attempt number whether help is shown; the message
            // differs depending on whether a help limit exists.
            if (!cc.AssistantHelpsOn(attemptNo))
            {
                await SafeAlertAsync("لسه مش مظبوط",
                    cc.AssistantHelpLimit > 0
                        ? "خلصت محاولات المساعدة. راجع حلّك بنفسك وحاول تاني — إنت قدها! 💪"
                        : "حلّك مكمّلش المطلوب. راجعه بنفسك وحاول تاني — إنت قدها! 💪", "تمام");
                return;
            }
            RunDebuggerForChallenge(dbgIssues);
            var botVoices = CollectAnalysisIssues();
            ObserveAttemptForMasteryAsync(cc, false, botVoices);
            Action showFailColumns = () => ShowClassErrorOverlay(colComp, colWire, colCode, colRun);
            // If the dialogue sheet does not show, the error columns are shown directly; otherwise
            // they are passed to it as an action.
            if (!TryShowDialogueSheet(botVoices, showFailColumns, true))
                showFailColumns();
            return;
        }

        // نجاح
        StopChallengeTimer();
        // The success path clears any failure overlay or dialogue left over from earlier attempts.
        HideClassErrorOverlay();
        HideDialogueSheet();
        // Debugging is stopped before the success reaction, and the debugger button is turned off.
        if (_controller.IsMascotActive)
        {
            if (_controller.Mascot.IsDebugging)
                _controller.Mascot.StopDebugging();
            SetDebuggerButtonActive(false);
            _controller.Mascot.OnCircuitSuccess();
        }
        ObserveThenCelebrateAsync(cc);

        // A perfect solution needs the full grade and no timing deviation.
        bool perfect = grade >= cc.MaxGrade && timingOk;
        int bonus;
        // After the first perfect pass, the stored bonus is reused, so later submissions cannot
        // raise it.
        if (alreadyPassed)
        {
            bonus = Preferences.Get(bonusKey, 0); // البونص اتكسب قبل كده
        }
        else if (perfect)
        {
            // Example: attempt 1 gives 10 - 0 = 10. Attempt 6 gives 0 - 1 = -1. At attempt 26 with
            // total 10 the cap is -4, so max(-5, -4) = -4.
            int bonusAward = attemptNo switch { 1 => 10, 2 => 8, 3 => 4, 4 => 2, _ => 0 };
            int decayMisses = (attemptNo - 1) / 5;
            int maxWithDecay = (int)Math.Round(total * 0.4);
            bonus = Math.Max(bonusAward - decayMisses, -maxWithDecay);
            // The pass and bonus keys are written only on a perfect pass, so non-perfect passes
            // keep counting attempts.
            Preferences.Set(passedKey, true);
            Preferences.Set(bonusKey, bonus);
        }
        else
        {
            bonus = 0;
        }

        // The tournament score includes the bonus, which can be negative after many attempts.
        if (cc.IsTestRun)
            TournamentService.Instance.LogRehearsalAttempt(total + bonus, true, report);
        else if (cc.TournamentId is string okTid && !cc.TournamentEnded)
            TournamentService.Instance.RecordAttemptAsync(okTid, total + bonus, true, report);

        // زمن أول حل ناجح
        string firstPassKey = TournamentService.FirstPassTimeKey(cc.Id);
        // The first successful work time is stored once. A stored value under one second is
        // treated as absent, so resultSec falls back to the current work time.
        if (passed && !Preferences.ContainsKey(firstPassKey))
            Preferences.Set(firstPassKey, (double)workSec);
        double firstPassSec = Preferences.Get(firstPassKey, 0d);
        float resultSec = firstPassSec >= 1d ? (float)firstPassSec : workSec;

        string bestKey = "ccbest_" + cc.Id;
        int prevBest = Preferences.Get(bestKey, -1);
        bool submit = !cc.IsTestRun;
        if (submit)
        {
            bool better = total > prevBest;
            // An equal total is resubmitted only when the service reports no stored result
            // snapshot.
            if (!better && total == prevBest)
                better = !await ClassroomService.Instance.HasResultSnapshotAsync(cc.Id);
            submit = better;
        }
        // The submitted bonus is reduced by two for each help used on this challenge.
        if (submit)
            await ClassroomService.Instance.SubmitResultAsync(cc.Id, circuit.Score, codeScore, stars, resultSec,
                bonus - TournamentService.HelpsUsed(cc.Id) * 2);
        // The local best is raised whenever the total improves, including on test runs.
        if (total > prevBest) Preferences.Set(bestKey, total);

        // stars runs 0..3, so the text is always three symbols, filled then hollow.
        var starsText = new string('★', stars) + new string('☆', 3 - stars);
        string bonusNote = bonus > 0 ? $"\n🎁 بونص الحل المبكر: +{bonus} (الدرجة بقت {grade + bonus})" : "";
        bool isTournament = cc.TournamentId != null;
        string destination = cc.IsTestRun
            ? "🧪 دي بروفة — مفيش حاجة اتسجلت، وهتلاقي تقرير تجربتك لما ترجع"
            : isTournament && cc.TournamentEnded
                ? "👀 دي مراجعة بعد انتهاء البطولة — نتيجتك للعلم فقط، والترتيب اتقفل عند الموعد النهائي"
                : isTournament ? "🏆 تم تسجيل نتيجتك في دوري ArdSim"
                : "📤 تم إرسال نتيجتك للمعلم";

        // Example: 3725 seconds formats as 1 h 2 m 5 s; anything under one second shows no time
        // line.
        var elapsed = TimeSpan.FromSeconds(Math.Max(0f, workSec));
        string timeSpentLine = elapsed.TotalSeconds >= 1d
            ? "\n⏱ زمن الحل: " + (elapsed.TotalHours >= 1d
                ? $"{(int)elapsed.TotalHours} س {elapsed.Minutes} د {elapsed.Seconds} ث"
                : elapsed.TotalMinutes >= 1d
                    ? $"{elapsed.Minutes} د {elapsed.Seconds} ث"
                    : $"{elapsed.Seconds} ث")
            : "";

        // In a live tournament no grade is shown, and saved progress is deleted only for a perfect
        // solution.
        if (IsLiveTournament)
        {
            if (perfect) DeleteChallengeProgress(cc.Id);
            await SafeAlertAsync("✅ ناجح",
                "تم تسليم حلّك في دوري ArdSim 🏆\nالدرجة والترتيب بيظهروا بعد انتهاء البطولة.\n" +
                "تقدر تحسّن حلّك وتسلّم تاني لحد آخر الوقت — وزمنك يفضل زمن أول حل ناجح.", "تمام");
        }
        else if (perfect)
        {
            DeleteChallengeProgress(cc.Id);
            await SafeAlertAsync("🎉 حل متكامل! إنت بطل حقيقي 🏆",
                $"درجتك الكاملة: {grade} / {cc.MaxGrade}{bonusNote}\n⭐ تقييمك: {starsText}{timeSpentLine}\n{destination}",
                "رائع!");
        }
        else
        {
            // The timing-only remark applies when timing is off and the grade is within one point
            // of the maximum.
            string remark = !timingOk && grade >= cc.MaxGrade - 1
                ? "حلّك سليم كله — الناقص الوحيد إيقاع التوقيتات. ظبّط قيم الـ Delay عشان يتحسب حل متكامل."
                : $"حلّك فيه شوية أخطاء ينقصك تظبّطها عشان توصل للـ {cc.MaxGrade} كاملة.";
            await SafeAlertAsync("✅ نجحت — بس لسه مش متكامل",
                $"{gradeLine}\n⭐ تقييمك: {starsText}{timeSpentLine}\n{remark}\n{destination}{timingNote}"
                + "\n🎁 بونص السرعة بيتفعّل مع الحل المتكامل بس — كمّل، لسه قدامك فرصة!",
                "تمام");

            // Rehearsals go straight to the debugger overlay and skip navigation.
            if (cc.IsTestRun)
            {
                RunDebuggerForChallenge(dbgIssues);
                Action showRehearsalColumns = () => ShowClassErrorOverlay(colComp, colWire, colCode, colRun);
                if (!TryShowDialogueSheet(CollectAnalysisIssues(), showRehearsalColumns, false))
                    showRehearsalColumns();
                return;
            }
            // Outside tournaments the student may choose to improve. Accepting resumes the timer
            // and returns before navigation.
            if (!isTournament)
            {
                if (await SafeAlertAsync("تحب تحسّن حلّك؟",
                        "تقدر تشوف أخطاءك وتوصل للدرجة الكاملة، أو تسلّم بدرجتك دي.",
                        "🔧 أيوه، ورّيني أخطائي", "تسليم كده", false))
                {
                    ResumeChallengeTimer();
                    if (cc.AssistantHelpsOn(attemptNo))
                    {
                        RunDebuggerForChallenge(dbgIssues);
                        Action showImproveColumns = () => ShowClassErrorOverlay(colComp, colWire, colCode, colRun);
                        if (!TryShowDialogueSheet(CollectAnalysisIssues(), showImproveColumns, true))
                            showImproveColumns();
                    }
                    else
                    {
                        await SafeAlertAsync("راجع بنفسك", "التحدي ده بدون مساعدة — راجع حلّك وحسّنه بنفسك 💪", "تمام");
                    }
                    return;
                }
            }
        }

        // الرجوع لصفحة البطولة
        if (isTournament && Window != null && Handler != null)
        {
            // If the previous page is a TournamentPage, pop back to it; otherwise push a new one.
            try
            {
                var stack = Navigation.NavigationStack;
                if (stack.Count >= 2 && stack[stack.Count - 2] is TournamentPage)
                {
                    await Navigation.PopAsync();
                    return;
                }
                await Navigation.PushAsync(new TournamentPage());
            }
            catch (Exception ex)
            {
                // Navigation failures are logged and swallowed, so the result already recorded
                // stands.
                CrashLogger.Write("OnValidateClassChallenge/navigate", ex);
            }
        }
    }
}
