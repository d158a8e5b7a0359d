using System.Globalization;
using System.Runtime.CompilerServices;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.Engine;
using CylaRex.Models.Robot;
using CylaRex.Services;
using CylaRex.Helpers;
using QtrCalibration = CylaRex.CaldeLix.Engine.QtrCalibration;
using MotorPins = CylaRex.CaldeLix.ArenaProgram.MotorPins;

namespace CylaRex.Views;

public partial class CaldeLixPage
{
    // The arena program takes the motor pins in the config's own order.
    private static MotorPins MotorPinsOf(RobotConfig cfg)
    {
        var mp = cfg.MotorPins;
        return new MotorPins(mp.Item1, mp.Item2, mp.Item3, mp.Item4, mp.Item5, mp.Item6);
    }

    async void OnWallToArena(object? s, TappedEventArgs e)
    {
        // Taps are ignored while a race or teaching run is in progress.
        if (_busy) return;
        // with no examples yet, say what blocks the trip instead of opening the arena
        if (Examples.Count == 0) { var blocked = BlockedReason(); if (blocked != null) { await ShowBlockedAsync(blocked); return; } }
        // Real pins of a default robot with the ultrasonic sensor at the front center.
        var cfg = new RobotConfig { Name = "AI Wall Robot" };
        cfg.Slots.First(x => x.Position == SlotPosition.FrontCenter).ComponentType = "Ultrasonic";
        // For the ultrasonic slot, the second and third pins are the trigger and echo.
        var (_, uT, uE) = cfg.PinsFor(SlotPosition.FrontCenter);
        // The arena robot uses the weight and bias held by _p, not the hand-written rule.
        var blocks = ArenaProgram.Wall(_p.Weights[0], _p.Bias, uT, uE, MotorPinsOf(cfg));
        var wallArena = new Arena // a wall straight ahead of the start
        {
            Id = "ai_wall", Name = "AI · Wall", Width = 120, Height = 220,
            StartX = 60, StartY = 195, StartHeadingRad = -(float)(Math.PI / 2),
            Obstacles = [new ArenaObstacle { X = 10, Y = 20, Width = 100, Height = 10 }]
        };
        await OpenArenaAsync(cfg, blocks, wallArena);
    }

    async void OnLineToArena(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        var cfg = new RobotConfig { Name = "AI Line Robot" };
        cfg.Slots.First(x => x.Position == SlotPosition.FrontLeft).ComponentType = "IR";
        cfg.Slots.First(x => x.Position == SlotPosition.FrontRight).ComponentType = "IR";
        // Only the first pin of each IR slot is used.
        var (lT, _, _) = cfg.PinsFor(SlotPosition.FrontLeft);
        var (rT, _, _) = cfg.PinsFor(SlotPosition.FrontRight);
        var blocks = ArenaProgram.Line(_leftMotor, _rightMotor, lT, rT, MotorPinsOf(cfg));
        var lineArena = ChallengeLibrary.GetArena("curved_line");
        await OpenArenaAsync(cfg, blocks, lineArena);
    }

    async Task OpenArenaAsync(RobotConfig cfg, List<CodeBlock> blocks, Arena arena)
    {
        try
        {
            // Any race still animating is cancelled before the arena page is pushed.
            _runCts?.Cancel();
            await Navigation.PushAsync(new RobotSimulationPage(cfg, null, blocks, ArenaProgram.ElseIds(blocks), null, null, 0, 0, arena));
        }
        catch (Exception ex)
        {
            CrashLogger.Write("CaldeLixPage.OpenArenaAsync", ex);
            await DisplayAlertAsync("معلش", "ساحة الروبوت ما اتفتحتش. جرّب تاني.", "تمام");
        }
    }

    // ---------- calibration ----------

    private static string N(double v, string fmt = "0") => v.ToString(fmt, CultureInfo.InvariantCulture);

    private void InitCalib()
    {
        _calibScene.Calibration = _calib;
        CalibView.Drawable = _calibScene;

        // one column per sensor; numbers render fresh on every poke
        var dim = Theme.SilkscreenDim;
        for (var i = 0; i < 8; i++)
        {
            AddCalibLabel($"S{i + 1}", i, 0, dim, true);
            _calibRawLbls[i] = new Label { FontFamily = "Mono", FontSize = 11, HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Theme.Copper };
            _calibCalLbls[i] = new Label { FontFamily = "Mono", FontSize = 11, HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Theme.Teal };
            CalibNumbers.Add(_calibRawLbls[i], i, 1);
            CalibNumbers.Add(_calibCalLbls[i], i, 2);
        }
        RefreshCalib();
    }

    private void OnCalibOffsetChanged(object? sender, ValueChangedEventArgs e)
    {
        // Readings are recorded only while calibration runs. Otherwise the slider just moves the
        // line.
        if (_calibRunning) _calib.Observe(QtrCalibration.Raw(e.NewValue));
        RefreshCalib();
    }

    private void OnCalibStart(object? s, TappedEventArgs e)
    {
        if (_calibRunning)
        {
            _calibRunning = false;                       // the second tap stops the reading
            RefreshCalib();
            return;
        }
        _calib.Reset();                                  // every sensor forgets, so calibration starts over
        _calibRunning = true;
        _calib.Observe(QtrCalibration.Raw(CalibOffsetSlider.Value));   // it reads immediately, not on the next move
        RefreshCalib();
    }

    private void OnCalibReset(object? s, TappedEventArgs e)
    {
        _calibRunning = false;
        _calib.Reset();
        CalibOffsetSlider.Value = 0;
        RefreshCalib();
    }

    private void RefreshCalib()
    {
        var off = CalibOffsetSlider.Value;
        var raw = QtrCalibration.Raw(off);

        _calibScene.Offset = off;
        _calibScene.Raw = raw;
        CalibView.Invalidate();

        var started = _calib.Started;
        // Until calibration has started there is nothing to map, so the calibrated column shows a
        // dash.
        var cal = started ? _calib.Calibrated(raw) : null;
        for (var i = 0; i < 8; i++)
        {
            _calibRawLbls[i].Text = N(raw[i]);
            _calibCalLbls[i].Text = cal == null ? "—" : N(cal[i]);      // 0 to 1000
        }

        // where the robot would believe it is, with this calibration and without one
        var trueTenths = QtrCalibration.TruePosition(off);
        var uncal = QtrCalibration.Uncalibrated(raw);
        var posUncal = QtrCalibration.Position(uncal);
        var posCal = cal == null ? null : QtrCalibration.Position(cal);

        CalibStartLbl.Text = _calibRunning ? "خلّصت المعايرة" : "ابدأ المعايرة";
        CalibStatusLbl.Text = !started
            ? "دي الأرقام الخام اللي كل حساس بيقراها. حرّك الخط وبص: ولا حساس بيقرا زي التاني، حتى على نفس الأرضية."
            : _calibRunning && !_calib.Done
                ? "المعايرة شغّالة: كل حساس بيفتكر أقل وأعلى رقم شافه. اتعاير " + Ltr(N(_calib.ReadyCount)) + " من 8، فحرّك الخط لحد الآخر يمين وشمال."
            : _calibRunning
                ? "كل الحساسات الثمانية شافت الأرضية والخط. اضغط «خلّصت المعايرة»."
            : !_calib.Done
                ? "المعايرة ناقصة: " + Ltr(N(8 - _calib.ReadyCount)) + " حساس ما شافوش الخط والأرضية الاتنين، فأرقامهم غلط. ابدأ تاني وحرّك الخط للناحيتين."
            : "اتعايرت. دلوقتي كل حساس بيقول 0 على الأرضية و1000 على الخط، مهما كان رقمه الخام. حرّك الخط وشوف الحساب تحت.";

        // the exact numbers that made that decision
        var shown = cal != null && _calib.Done ? cal : uncal;
        // Calibrated values are used only once every sensor is ready. A half-done calibration
        // still shows the uncalibrated math.
        var pos = cal != null && _calib.Done ? posCal : posUncal;
        CalibMathLbl.Text = MathText(shown, pos, cal != null && _calib.Done);

        // The comparison needs both positions. Either can be null when no sensor sees the line.
        if (cal != null && _calib.Done && posCal is int cp && posUncal is int up)
        {
            CalibVerdictLbl.Text =
                $"الخط فعلًا عند {Ltr(N(trueTenths))}. بعد المعايرة الروبوت شايفه عند {Ltr(N(cp))}. " +
                $"من غير معايرة كان هيشوفه عند {Ltr(N(up))}، يعني غلط {Ltr(N(Math.Abs(up - trueTenths)))}، " +
                $"وكان هيلف وهو ماشي مستقيم. " +
                "الخطأ e اللي فوق هو اللي PID بيستخدمه تحت.";
        }
        else if (posUncal is int seen)
        {
            CalibVerdictLbl.Text =
                $"من غير معايرة الروبوت فاكر الخط عند {Ltr(N(seen))} وهو فعلًا عند {Ltr(N(trueTenths))}: " +
                "الأرضية بتتحسب كأنها خط شوية، والحساسات اللي بتقرا أعلى بتشد الموضع ناحيتها.";
        }
        else
        {
            CalibVerdictLbl.Text = "ولا حساس شايف الخط.";
        }

        // first time calibration finishes: a gentle sound
        if (_calib.Done && !_calibRunning && !_calibCelebrated)
        {
            _calibCelebrated = true;
            SoundService.PlayGentle();
        }

        // an unfinished calibration can be celebrated again once it is done
        if (!_calib.Done) _calibCelebrated = false;
    }

    // position = Σ(v * index*1000) / Σ(v), shown longhand, so the division the robot does is on screen.
    private static string MathText(int[] v, int? pos, bool calibrated)
    {
        // Only sensors reading above 0 take part. A sensor at 0 adds nothing to either sum.
        var det = Enumerable.Range(0, v.Length).Where(i => v[i] > 0).ToList();
        var unit = calibrated ? "calibrated (0 = floor, 1000 = line)" : "NOT calibrated: raw × 1000 / 1023";
        // With nothing detected, no division is shown, which also avoids dividing by zero.
        if (det.Count == 0 || pos == null) return unit + "\nno sensor sees the line";

        var top = det.Select(i => $"{v[i]} × {i * 1000}");
        var topLines = new List<string>();
        // Two terms are printed per line, so eight sensors take four lines.
        for (var i = 0; i < top.Count(); i += 2) topLines.Add((i == 0 ? "    = " : "    + ") + string.Join(" + ", top.Skip(i).Take(2)));
        // The sums use long so large readings times index·1000 cannot overflow int, e.g. 1000 ×
        // 7000 per term over eight sensors.
        var topSum = det.Sum(i => (long)v[i] * (i * 1000L));
        var botSum = det.Sum(i => (long)v[i]);
        return
            $"{unit}\n" +
            "top = Σ value × index·1000\n" + string.Join("\n", topLines) + "\n" +
            $"    = {topSum}\n" +
            "bottom = Σ value\n" +
            $"    = {string.Join(" + ", det.Select(i => v[i]))}\n" +
            $"    = {botSum}\n" +
            $"position = top / bottom = {topSum} / {botSum} = {pos}\n" +
            // the same /3500 the PID does: 0 on the line, -1..+1 off it
            "e = (" + pos + " − 3500) / 3500 = " + QtrCalibration.Error(pos.Value).ToString("+0.00;−0.00;0.00", CultureInfo.InvariantCulture);
    }

    // ---------- Compare ----------

    // Opened with a rule the student already programmed: the race starts from that rule
    // instead of the default one.
    public CaldeLixPage(TraditionalRule rule) : this()
    {
        _bridgeRule = rule;
    }

    // the two lanes, the rule to race and a fresh teaching order
    void InitCompare()
    {
        RuleLaneView.Drawable = _ruleLane;
        AiLaneView.Drawable = _aiLane;
        SetRule(_bridgeRule ?? _rule);
        NewAiOrder();
        AiTeachStatusLbl.Text = "علّمه بإيدك، أو خلّي برنامجك هو المعلّم.";
        CompareStatusLbl.Text = "علّم الذكاء الاصطناعي الأول، وبعدين ابدأ السباق.";
        RefreshCompare(false);
    }

    // Apply a rule: move the slider (clamped to 5..50; the cm label, not the handle, tells the
    // true value) and rewrite the words to match.
    void SetRule(TraditionalRule rule)
    {
        _rule = rule;
        // This guards OnRuleSliderChanged so that setting the value from code is not treated as a
        // student edit.
        _cmpSync = true;
        // A simulator rule of 80 cm puts the handle at 50 while the label below still reads 80.
        RuleSlider.Value = Math.Clamp(rule.ThresholdCm, 5, 50);
        _cmpSync = false;

        if (rule.FromSimulator)
        {
            RuleSourceLbl.Text = "دي القاعدة اللي إنت برمجتها في المحاكي:";
            RuleSlider.IsEnabled = false;                       // the program speaks; a slider on top would lie
            // The note appears only when the program is not a plain stop-before-wall rule.
            RuleNoteLbl.IsVisible = !rule.IsStopBeforeWall;
            RuleNoteLbl.Text = "برنامجك بيعمل حاجة غير «اقف قريب وامشي بعيد»، فالمقارنة هنا هتبقى على الفكرة دي: لو قريب يقف، ولو بعيد يمشي.";
        }
        else
        {
            RuleSourceLbl.Text = "اكتب قاعدتك بالسلايدر: الروبوت يقف لو العائق أقرب من:";
            RuleSlider.IsEnabled = true;
            RuleNoteLbl.IsVisible = false;
        }
        RuleSummaryLbl.Text = rule.FromSimulator
            ? rule.Summary
            : $"لو المسافة أقل من {rule.ThresholdCm} سم: الموتور يقف. وغير كده: يمشي قدّام.";
        RuleCmLbl.Text = Ltr($"{rule.ThresholdCm} cm");
    }

    void OnRuleSliderChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_cmpSync || _busy) return;
        // The slider snaps to 5 cm steps, e.g. 23 → 4.6 → 5 → 25.
        var snapped = (int)Math.Round(RuleSlider.Value / 5d) * 5;
        _cmpSync = true;
        // _cmpSync stops this write from re-entering the handler.
        RuleSlider.Value = snapped;
        _cmpSync = false;
        // Any slider edit turns the rule into a hand-written "stop if closer than" rule whose
        // operator value matches the threshold.
        SetRule(_rule with { ThresholdCm = snapped, FromSimulator = false, Op = ConditionOperator.Less, Value = snapped });
        CompareResultCard.IsVisible = false;     // the rule changed — last run's story no longer matches it
        RefreshCompare(false);
    }

    // Shuffled teaching order, reshuffled each round. A fixed near-to-far sweep would hand the
    // student a distance-sorted training set; random order puts teaching back on the student.
    void NewAiOrder()
    {
        var order = System.Linq.Enumerable.Range(0, 6).ToArray();
        Random.Shared.Shuffle(order);
        _aiOrder.Clear();
        _aiOrder.AddRange(order);
        _aiAsk = 0;
    }

    /// <summary>
    /// The modulo wraps the shuffled order, so after six asks the same spots come round again in
    /// the same order.
    /// </summary>
    int AiSpot => _aiOrder[_aiAsk % _aiOrder.Count];

    void OnAiTeachStop(object? s, TappedEventArgs e) => AiTeach(stop: true);
    void OnAiTeachGo(object? s, TappedEventArgs e) => AiTeach(stop: false);

    // Teach the spot the machine is asking about, then retrain it on everything taught so far.
    void AiTeach(bool stop)
    {
        if (_busy) return;
        var spot = AiSpot;
        // Examples are keyed by spot, so there are never more than six, one per distance.
        _aiEx[spot] = stop;                 // teaching the same spot again overwrites the previous answer
        _aiAsk++;
        _aiFromProgram = false;
        RetrainAi();
        AiTeachStatusLbl.Text = $"اتسجّل: على بعد {spot * SquareCm} سم {(stop ? "يقف" : "يمشي")}. ({_aiEx.Count} مثال)";
        RefreshCompare(false);
    }

    // The "let your program teach" button: the student's rule answers every distance, each answer
    // becomes an example, and the machine learns from those examples.
    async void OnAiFromRule(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            await ScrollToAsync(RaceCard);      // 1st: show the race card before teaching reveals itself
            _aiEx.Clear();
            _aiUsedWrong = false;
            // Walk it distance by distance, farthest first, each one judged by the rule and visibly added.
            for (var step = 5; step >= 0; step--)
            {
                // Distances are judged in centimetres, spot × SquareCm, the same units the race
                // uses for the rule.
                var stops = _rule.StopsAt(step * SquareCm);
                _aiEx[step] = stops;
                _aiLane.RobotPos = step;
                _aiLane.Decision = stops;
                AiTeachStatusLbl.Text = $"برنامجك بيقول: على بعد {step * SquareCm} سم {(stops ? "اقف" : "امشي")}.";
                // Passing true lets the lane show the rule's answer for this distance while
                // teaching runs.
                RefreshCompare(true);
                await Task.Delay(450);
            }
            // This is set only after the loop, so the result table credits the program only when
            // every distance was taught by it.
            _aiFromProgram = true;
            RetrainAi();
            AiTeachStatusLbl.Text = $"الذكاء الاصطناعي اتعلّم من {_aiEx.Count} أمثلة جاوب عليها برنامجك. ابدأ السباق!";
        }
        finally { SetBusy(false); RefreshCompare(false); }
    }

    // The disclosure made physical: what a machine believes is only as good as what it was shown.
    // Add one WRONG example, and the very same learner may come out wrong. The rule, untouched, doesn't care.
    void OnAiWrongExample(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        // The nearest distance where the rule says go — taught as "stop", it is plainly wrong.
        var spot = Enumerable.Range(0, 6)
            .Where(i => !_rule.StopsAt(i * SquareCm)).DefaultIfEmpty(-1).Min();
        // When the rule stops everywhere, the farthest spot is used instead.
        if (spot < 0) spot = 5;
        // This holds the opposite of the rule's answer. At the spot chosen above, the rule says
        // go, so this is normally true (stop). In the fallback case it is false (go).
        var ruleSays = !_rule.StopsAt(spot * SquareCm);
        // Writing to the same key replaces any correct example already taught for that spot.
        _aiEx[spot] = ruleSays;  // taught backwards, on purpose
        _aiUsedWrong = true;
        RetrainAi();
        AiTeachStatusLbl.Text = $"ضفنا مثال غلط: على بعد {spot * SquareCm} سم {(ruleSays ? "يقف" : "يمشي")}. ابدأ السباق وشوف هيحصل إيه.";
        RefreshCompare(false);
    }

    void OnAiForget(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        _aiEx.Clear();          // it forgets it was ever taught
        _aiP.Reset();
        _aiUsedWrong = _aiFromProgram = false;
        NewAiOrder();
        CompareResultCard.IsVisible = false;
        CompareStatusLbl.Text = "علّم الذكاء الاصطناعي الأول، وبعدين ابدأ السباق.";
        AiTeachStatusLbl.Text = "الذكاء الاصطناعي نسي كل حاجة. علّمه من جديد.";
        RefreshCompare(false);
    }

    void RetrainAi()
    {
        // The learner is reset before training, so its weights come only from the examples held
        // now, not from earlier rounds.
        _aiP.Reset();
        // Each example has one feature, the spot index itself, labelled stop or go.
        var examples = _aiEx.Select(kv => new BinaryExample(new[] { kv.Key }, kv.Value)).ToList();
        _aiP.Train(examples, 30);
        CompareStatusLbl.Text = $"الذكاء الاصطناعي اتعلّم من {_aiEx.Count} أمثلة. دوس «ابدأ السباق».";
        CompareResultCard.IsVisible = false;
    }

    async void OnRace(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        // The race needs at least one example. An untrained learner has nothing to race with.
        if (_aiEx.Count == 0) { CompareStatusLbl.Text = "علّم الذكاء الاصطناعي الأول."; await ScrollToAsync(RaceCard); return; }
        SetBusy(true);
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;
        try
        {
            await ScrollToAsync(RaceCard);
            CompareStatusLbl.Text = "السباق بدأ…";
            // At about 60 frames a second, a 5-square approach takes roughly 5 / 0.0224 ≈ 223
            // frames, a little under four seconds.
            const double step = 0.0224; // about a fifth of a cm per frame, so the approach is visible
            // Both robots start at position 5, the farthest taught spot.
            double ruleP = 5, aiP = 5;
            var ruleDone = false; var aiDone = false;
            // The loop ends only when both lanes are done, so one robot can keep moving after the
            // other has stopped.
            while (!ruleDone || !aiDone)
            {
                if (!ruleDone)
                {
                    if (_rule.StopsAt(ruleP * 10)) ruleDone = true;
                    else { ruleP = Math.Max(0, ruleP - step); if (ruleP <= 0) ruleDone = true; }
                }
                if (!aiDone)
                {
                    // The learner is asked about the rounded square index it was taught on, while
                    // the rule is asked in centimetres (position × 10). Between whole squares the
                    // learner answers for the nearest taught distance, not the exact one.
                    if (_aiP.Predict(new[] { (int)Math.Round(aiP) })) aiDone = true;
                    else { aiP = Math.Max(0, aiP - step); if (aiP <= 0) aiDone = true; }
                }
                _ruleLane.RobotPos = ruleP;
                _aiLane.RobotPos = aiP;
                // A lane shows "stop" only when it halted before reaching 0, or when it reached 0
                // and its rule would stop there. Running into the obstacle is never drawn as a
                // stop.
                _ruleLane.Decision = ruleDone && (ruleP > 0 || _rule.StopsAt(0));
                // This mirrors the rule lane: reaching 0 counts as a stop only if the learner
                // predicts stop at index 0.
                _aiLane.Decision = aiDone && (aiP > 0 || _aiP.Predict(new[] { 0 }));
                RuleLaneView.Invalidate(); AiLaneView.Invalidate();
                // Cancelling _runCts ends the delay with OperationCanceledException, which the
                // catch below swallows. No result is shown for a cancelled race.
                await Task.Delay(16, ct);
            }
            // Positions convert to centimetres by × 10 and rounding, e.g. 2.46 → 25 cm.
            var ruleCm = (int)Math.Round(ruleP * 10);
            var aiCm = (int)Math.Round(aiP * 10);
            // A hit means the robot reached 0 and would still have gone on there, so it touched
            // the obstacle rather than stopping at it.
            var aiHit = aiP <= 0 && !_aiP.Predict(new[] { 0 });
            // This is the same hit test as the learner's, applied to the rule.
            var ruleHit = ruleP <= 0 && !_rule.StopsAt(0);
            CompareStatusLbl.Text = $"برنامجك وقف على بعد {ruleCm} سم.\n" + (aiHit ? "الذكاء الاصطناعي لمس العائق!" : $"الذكاء الاصطناعي وقف على بعد {aiCm} سم.");
            ShowComparison(ruleCm, aiCm, ruleHit, aiHit);
            SoundService.PlayGentle();
            CompleteStage("t.compare");
        }
        catch (OperationCanceledException) { } // the race was cancelled
        finally { SetBusy(false); }
    }

    void ShowComparison(int ruleCm, int aiCm, bool ruleHit, bool aiHit)
    {
        CompareRows.Children.Clear();
        AddRow("", "برنامجك", "الذكاء الاصطناعي", true);
        AddRow("مين حط القاعدة؟", "إنت كتبتها", _aiFromProgram ? $"استنتجها من {_aiEx.Count} أمثلة جاوب عليها برنامجك" : $"استنتجها من {_aiEx.Count} أمثلة", false);
        AddRow("وقف على بعد", ruleHit ? "لمس العائق" : $"{ruleCm} سم", aiHit ? "لمس العائق" : $"{aiCm} سم", false);
        AddRow("محتاج إيه؟", "تعرف الرقم", "أمثلة صح", false);
        AddRow("نقدر نقرا قاعدته؟", "أيوه، سطر واضح", "أرقام: الأهمية " + Signed(_aiP.Weights[0]) + " والميل " + Signed(_aiP.Bias), false);

        // The gap in centimetres between the two stopping points decides the verdict, with 5 cm as
        // the threshold for blaming the wrong example.
        var catchData = Math.Abs(ruleCm - aiCm);
        string verdict;
        if (aiHit)
            verdict = "الذكاء الاصطناعي ما اتعلّمش يقف قبل العائق. ده معناه إن أمثلته ناقصة أو فيها غلط، مش إن الفكرة مستحيلة: علّمه أمثلة أكتر للمسافات القريبة.";
        else if (_aiUsedWrong && catchData >= 5)
            verdict = "استخدمنا مثال غلط، والذكاء الاصطناعي اتعلّمه زي ما هو. البرنامج التقليدي ما اتأثرش لأنه مش بيتعلّم من أمثلة. البيانات الغلط بتطلّع ذكاء اصطناعي غلط.";
        else if (_aiUsedWrong)
            verdict = "فيه مثال غلط، بس الأمثلة الصح غلبته المرة دي. لو الأمثلة الغلط كترت، الذكاء الاصطناعي هيتعلّمها. البرنامج التقليدي ما بيتأثرش بالأمثلة أصلًا.";
        else if (catchData < SquareCm)
            verdict = "الاتنين وقفوا تقريبًا في نفس المكان. يعني في مهمة بسيطة زي دي، الذكاء الاصطناعي قدر يوصل لنفس القاعدة من الأمثلة بس، من غير ما حد يقوله الرقم.";
        else
            verdict = $"فيه فرق {catchData} سم. الذكاء الاصطناعي شاف أمثلة كل 10 سم بس، فمايعرفش الحد بالظبط أدق من كده. لو عايزه أدق، محتاج أمثلة أكتر وأقرب لبعض.";
        CompareInsightLbl.Text = verdict;
        CompareResultCard.IsVisible = true;
    }

    /// <summary>
    /// Negative numbers are written in words so they read correctly in right-to-left text.
    /// </summary>
    static string Signed(int n) => n >= 0 ? n.ToString() : $"سالب {-n}";
}
