/*
 * Runs the stop-before-the-wall lesson. The learner collects examples that pair a distance with a
 * stop or go answer, trains a single perceptron on them one step at a time or in repeated passes,
 * and then watches the robot drive in and obey it. Every handler here shares Examples, the
 * perceptron _p, the pass cursor _cursor, the shown distance _robotD and the per-pass mistake
 * history _rounds. LearnOne is the only place that advances the cursor and appends to _rounds, and
 * both the single-step and train-all buttons go through it. Handlers that change state finish with
 * Refresh, and long async runs hold _busy through SetBusy so nothing else can change that state
 * underneath them.
 */
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;
using PerceptronStep = CylaRex.CaldeLix.Engine.PerceptronStep;
using ArduinoExporter = CylaRex.CaldeLix.Engine.ArduinoExporter;

namespace CylaRex.Views;

public partial class CaldeLixPage : ContentPage
{
    // One example = "the robot is H squares from the obstacle, and the right answer is stop (true) / go (false)".
    private void Teach(bool stop)
    {
        // Ignored while a training run, a drive or an upload holds the page busy.
        if (_busy) return;

        var away = MistakesChartDrawable.Digits(_robotD);
        // An exact repeat of distance and answer is refused. The same distance with the opposite
        // answer is let in below and only flagged, and BlockedReason then holds back training
        // until one of the two is removed.
        if (Examples.Any(x => x.Distance == _robotD && x.Stop == stop))
        {
            StatusLbl.Text = "المثال ده موجود قبل كده: " + Away(_robotD) + ".";
            return;
        }

        Examples.Add(new AiExampleRow(_robotD, stop));
        // This check runs after the Add, so it finds the other example only when a contrary one
        // was already there.
        StatusLbl.Text = Examples.Any(x => x.Distance == _robotD && x.Stop != stop)
            ? "خلي بالك: على بعد " + away + " فيه دلوقتي مثالين بيقولوا عكس بعض."
            : "اتسجّل: " + Away(_robotD) + " " + (stop ? "يقف" : "يمشي") + ".";
        Refresh();
    }

    private void RemoveExample(AiExampleRow row)
    {
        if (row == null || _busy) return;
        Examples.Remove(row);
        // Removing the last row can leave the cursor past the end, and LearnOne indexes
        // Examples[_cursor], so the cursor is wrapped back to the start of the pass. With no
        // examples left it becomes zero, and BlockedReason stops any learning before it is used.
        if (_cursor >= Examples.Count) _cursor = 0;
        StatusLbl.Text = "اتشال المثال.";
        Refresh();
    }

    // The robot caps the lean at five squares either way; asking past the cap changes nothing.
    private static int Nudge(int v, int delta)
    {
        var next = v + delta;
        // Moving away from zero past five is refused, but moving toward zero is allowed, so a
        // value that learning pushed beyond the cap can still be walked back. With v = 5 and delta
        // = 1, next is 6, which is past the cap and not closer, so 5 stays. With v = 7 and delta =
        // -1, next is 6, which is closer than 7, so 6 is accepted.
        return Math.Abs(next) > 5 && Math.Abs(next) >= Math.Abs(v) ? v : next;
    }

    /// <summary>
    /// Manual edits go straight into the perceptron and are not recorded in _rounds. The next
    /// closed pass in LearnOne counts mistakes from whatever values they left.
    /// </summary>
    private void OnWeightMinus(object s, TappedEventArgs e) { if (!_busy) { _p.Weights[0] = Nudge(_p.Weights[0], -1); Refresh(); } }
    private void OnWeightPlus(object s, TappedEventArgs e) { if (!_busy) { _p.Weights[0] = Nudge(_p.Weights[0], 1); Refresh(); } }
    private void OnBiasMinus(object s, TappedEventArgs e) { if (!_busy) { _p.Bias = Nudge(_p.Bias, -1); Refresh(); } }
    private void OnBiasPlus(object s, TappedEventArgs e) { if (!_busy) { _p.Bias = Nudge(_p.Bias, 1); Refresh(); } }

    /// <summary>
    /// Each row becomes a one-feature example whose single input is the distance in squares.
    /// </summary>
    private List<BinaryExample> Data() => Examples.Select(x => new BinaryExample([x.Distance], x.Stop)).ToList();

    // Nothing to begin with, or two examples that just contradict each other: in both cases the
    // button would "teach" pure noise and just climb the strokes forever.
    private string BlockedReason()
    {
        if (Examples.Count == 0)
            return "علّمه أمثلة الأول: حرّك الروبوت واضغط «هنا: اقف» أو «هنا: امشي».";

        // Only the first contradiction found is named, so removing it and trying again reveals the
        // next one.
        var clash = Perceptron.FindContradictions(Data());
        // A null result means training may proceed.
        return clash.Count > 0
            ? "في مثالين على بعد " + MistakesChartDrawable.Digits(clash[0].X[0]) + " بيقولوا عكس بعض… الروبوت مش هيعرف يرضي الاتنين. شيل واحد منهم."
            : null;
    }

    private async void OnLearnStep(object s, TappedEventArgs e)
    {
        if (_busy) return;
        var why = BlockedReason();
        // When blocked, the reason goes to the status line and the page scrolls to the scene, but
        // no learning step happens.
        if (why != null) { await ShowBlockedAsync(why); return; }

        LearnOne();
    }

    private async Task ShowBlockedAsync(string why)
    {
        StatusLbl.Text = why;
        await ShowSceneAsync();
    }

    // Learns from one example and reports the mistakes of a finished pass (null = pass in progress).
    // It also lights the flow wall for what just happened.
    private int? LearnOne()
    {
        // The caller must make sure Examples is not empty, which BlockedReason does. RemoveExample
        // and the wrap below keep _cursor in range.
        var example = Examples[_cursor];
        // Exactly one row is marked current, so the list highlights the example being learned
        // from.
        foreach (var row in Examples) row.Current = row == example;

        _robotD = example.Distance; // The scene shows this one, so the story reads in order.
        var step = _p.Learn(new BinaryExample([example.Distance], example.Stop));
        StatusLbl.Text = Explain(step, example.Distance);
        // a3 shows what the perceptron predicted and a4 shows whether that prediction was right.
        _flowWall.Light(("a2", null), ("a3", step.Predicted), ("a4", step.WasCorrect));

        int? mistakes = null;
        _cursor++;
        // Reaching the end of the list closes a pass. Mistakes are counted over all examples with
        // the weights as they stand now, not as a tally of this pass's wrong steps.
        if (_cursor >= Examples.Count)
        {
            _cursor = 0;
            var n = _p.CountMistakes(Data());
            // Each finished pass adds one point to the mistakes chart.
            _rounds.Add(n);
            mistakes = n;
            _flowWall.Light(("a4", step.WasCorrect), ("a5", true), ("a6", n == 0));

            // Zero mistakes gets the success message and sound. Otherwise the no-separating-line
            // note is added only when BestSplit1D finds no threshold that splits the examples,
            // since further passes then cannot reach zero.
            if (n == 0) { StatusLbl.Text = "الروبوت اتعلّم كل أمثلتك! جرّبه في المشهد."; SoundService.PlayGentle(); }
            else if (!Perceptron.BestSplit1D(Data()).Separable)
                StatusLbl.Text += "\nخلي بالك: مفيش خط واحد على الأرض يفصل أمثلتك، فمش هيوصل لصفر أخطاء.";
        }

        Refresh();
        return mistakes;
    }

    /// <summary>
    /// Uses the special word forms for one and two squares, and digits with the plural for every
    /// other count.
    /// </summary>
    private static string Squares(int n) => n == 1 ? "مربع واحد" : n == 2 ? "مربعين" : MistakesChartDrawable.Digits(n) + " مربعات";

    /// <summary>
    /// Distance zero means the robot is touching the obstacle, so it is worded as a collision
    /// rather than as zero squares.
    /// </summary>
    private static string Away(int n) => n == 0 ? "لما يكون اصطدم بالعائق" : "على بعد " + Squares(n);

    private static string Describe(BinaryExample e) => $"«{(e.Target ? "اقف" : "امشي")} {Away(e.X[0])}»";

    // A plain-Arabic account of one learning step, shown in the status line.
    private static string Explain(PerceptronStep step, int distance)
    {
        var d = MistakesChartDrawable.Digits(distance);
        // A correct step leaves weight and bias unchanged, so no deltas are described.
        if (step.WasCorrect) return "على بعد " + d + ": قرار صح! مفيش حاجة هتتغيّر.";

        var was = step.Target ? "على بعد " + d + ": غلط، مشي والمفروض يقف. هنزقّ الميزان ناحية «اقف» شوية."
                              : "على بعد " + d + ": غلط، وقف والمفروض يمشي. هنزقّ الميزان ناحية «امشي» شوية.";
        // The direction words come from the signs of the deltas that step reports, and the weight
        // change is also shown by its size.
        var got = step.BiasDelta > 0 ? "زاد" : "قلّ";
        var weighed = step.WeightDelta[0] == 0 ? "الأهمية ما اتغيّرتش لأن المسافة صفر"
                                               : "الأهمية " + (step.WeightDelta[0] > 0 ? "زادت" : "قلّت") + " " + MistakesChartDrawable.Digits(Math.Abs(step.WeightDelta[0]));
        return $"{was}\n{weighed}، والميل {got} 1.";
    }

    private async void OnTrainAll(object s, TappedEventArgs e)
    {
        if (_busy) return;
        var why = BlockedReason();
        if (why != null) { await ShowBlockedAsync(why); return; }

        // The split is computed once before the run. separable chooses the round limit, and
        // outliers names the examples that the best threshold still gets wrong, for the final
        // message.
        var (separable, outliers) = Perceptron.BestSplit1D(Data());
        SetBusy(true);
        await ShowSceneAsync();

        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;
        try
        {
            _cursor = 0; // TrainAll always lines the lesson up at its start, wherever the lone step had got to
            var delay = Math.Clamp(2400 / Examples.Count, 140, 450); // ~2.5s for the whole lesson
            var rounds = separable ? 30 : 4; // can't reach zero: the whole level is enough
            // The starting weights count as a candidate, so if no pass beats them, training ends
            // back where it began.
            var bestMistakes = _p.CountMistakes(Data());
            var bestW = _p.Weights[0];
            var bestB = _p.Bias;
            // Each round is one full pass, and the loop ends on zero mistakes or at the round
            // limit.
            for (var round = 0; ; round++)
            {
                int? mistakes = null;
                // LearnOne returns null until the pass closes. Because the cursor starts at zero
                // and each pass wraps back to zero, this inner loop runs exactly one full pass.
                while (mistakes == null)
                {
                    mistakes = LearnOne();
                    // The first five rounds play at the lesson pace, and later rounds speed up to
                    // 140 ms per step. Cancelling _runCts throws here and lands in the empty
                    // catch.
                    await Task.Delay(round < 5 ? delay : 140, ct);
                }
                // Strict less-than keeps the earliest round among equally good ones.
                if (mistakes < bestMistakes) { bestMistakes = mistakes.Value; bestW = _p.Weights[0]; bestB = _p.Bias; }
                if (mistakes == 0) break;
                if (round == rounds - 1)
                {
                    _p.Weights[0] = bestW; _p.Bias = bestB; // keep the round that agreed with the most examples
                    Refresh();
                    StatusLbl.Text = separable ? "بعد 30 جولة لسه فيه أخطاء. جرّب «درّب» تاني، أو راجع أمثلتك."
                        : "مفيش خط واحد على الأرض يفصل أمثلتك: الخلية الواحدة بتقسم الأرض لناحيتين بس. حتى أحسن خط هيغلط في: " + string.Join("، ", outliers.Select(Describe))
                          + ". " + (outliers.Count == 1 ? "شيل المثال ده أو غيّره، وبعدين درّب تاني." : "شيل الأمثلة دي أو غيّرها، وبعدين درّب تاني.");
                    break;
                }

            }
        }
        catch (OperationCanceledException) { }
        finally { foreach (var x in Examples) x.Current = false; SetBusy(false); }
    }

    private Task ShowSceneAsync() => ScrollToAsync(SceneCard);

    private async Task ScrollToAsync(Element target)
    {
        // A failed scroll is logged and swallowed so the caller's lesson keeps going.
        try { await MainScroll.ScrollToAsync(target, ScrollToPosition.Start, animated: true); }
        catch (Exception ex) { CrashLogger.Write("CaldeLixPage.ScrollToAsync", ex); }
    }

    private async void OnRunClicked(object s, TappedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        await ShowSceneAsync();

        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;
        foreach (var x in Examples) x.Current = false; // running isn't learning from any one example
        try
        {
            // The robot starts five squares out and is asked at every whole square from five down
            // to zero.
            var pos = 5.0;
            _robotD = 5;
            var stoppedAt = -1;
            // Between checks the robot glides 0.0256 squares per 16 ms frame, which is about 40
            // frames or roughly 0.6 s per square, and Math.Max lands it exactly on k. The sonar
            // phase restarts at 0 if it was off (negative) and wraps from 1 back to 0.
            for (var k = 5; k >= 0; k--)
            {
                // Glide towards square k, then ask the perceptron the same question it was taught on.
                while (pos > k) { pos = Math.Max(k, pos - 0.0256); _scene.RobotPos = pos; _scene.SonarPhase = _scene.SonarPhase < 0 ? 0 : (_scene.SonarPhase + 0.02f) % 1; _scene.Decision = false; SceneView.Invalidate(); await Task.Delay(16, ct); }

                _robotD = k;
                // The first square where the perceptron says stop ends the drive. If it never
                // does, stoppedAt stays -1.
                var stop = _p.Predict([k]);
                _flowWall.Light(("a2", null), ("a3", stop));
                if (stop) { stoppedAt = k; break; }
            }

            // A negative phase turns the sonar animation off.
            _scene.SonarPhase = -1;
            // Stopping with squares to spare completes the stage. Stopping at zero means it was
            // already touching the obstacle, and -1 means it never stopped.
            if (stoppedAt > 0) { StatusLbl.Text = "وقف " + Away(stoppedAt) + " من العائق."; CompleteStage("t.wall"); }
            else if (stoppedAt == 0) StatusLbl.Text = "وقف بعد ما اصطدم بالعائق. علّمه يقف أبعد شوية.";
            else
            {
                // It never decided to stop, so it bumped into the obstacle.
                for (var k = 0; k < 2; k++) { _scene.RobotPos = 0.12; SceneView.Invalidate(); await Task.Delay(140, ct); _scene.RobotPos = 0; SceneView.Invalidate(); await Task.Delay(140, ct); }
                StatusLbl.Text = "لمس العائق! علّمه أمثلة أكتر للمسافات القريبة.";
            }
        }
        catch (OperationCanceledException) { }
        finally { _scene.SonarPhase = -1; SetBusy(false); Refresh(); }
    }

    /// <summary>
    /// The exported sketch carries the current weight and bias, the examples and the obstacle pin
    /// settings, so the board runs what the page shows.
    /// </summary>
    private string RealRobotSketch() => ArduinoExporter.GeneratePerceptronRobot(_p.Weights[0], _p.Bias, Data(), ObstaclePinsView.Pins);

    // One tap gets the lesson onto the board.
    private async void OnRealRobotUpload(object s, TappedEventArgs e)
    {
        await UploadOrShareAsync(RealRobotSketch(), RealUploadBtn, RealUploadLbl);
    }

    private async Task UploadOrShareAsync(string sketch, Border button, Label label)
    {
        if (_busy) return;
        SetBusy(true); // keep the rest of the page still while uploading
        button.IsEnabled = false;
        var original = label.Text;
        try
        {
            // If the setup check fails, the method returns early, and the finally still restores
            // the label, the button and the busy state.
            if (!await ArduinoSetupPage.EnsureAsync(this)) return;

            // Progress<T> posts each message back to the context it was created on, here the page,
            // so the upload's reports can set the label.
            var progress = new Progress<string>(msg => { label.Text = msg; });
            var result = await ArduinoUploadService.UploadAsync(sketch, progress);
            if (result.Success)
                await DisplayAlertAsync("الروبوت بقى حقيقي!", "الكود اترفع. الروبوت شغّال بنفس الأرقام اللي اتعلّمها هنا.", "تمام");
            else
            {
                // Details are appended only when present.
                var details = string.IsNullOrEmpty(result.Details) ? result.Message : result.Message + "\n\n" + result.Details;
                await DisplayAlertAsync("الرفع ما نجحش", details, "تمام");
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Write("CaldeLixPage.UploadOrShareAsync", ex);
            await DisplayAlertAsync("الرفع ما نجحش", "حصلت مشكلة أثناء الرفع. اتأكد إن اللوحة متوصلة وجرّب تاني.", "تمام");
        }
        finally
        {
            // The label showed progress messages during the upload, so its saved text is put back.
            label.Text = original;
            button.IsEnabled = true;
            SetBusy(false);
        }
    }

    private static async Task CopySketchAsync(string sketch, Label label)
    {
        await Clipboard.Default.SetTextAsync(sketch);
        // A second tap while the copied note is still showing copies again, but does not save the
        // note itself as the text to restore.
        if (label.Text == "اتنسخ!") return;
        var original = label.Text;
        label.Text = "اتنسخ!";
        await Task.Delay(1500);
        label.Text = original;
    }

    private async void OnRealRobotCopy(object s, TappedEventArgs e)
    {
        await CopySketchAsync(RealRobotSketch(), RealCopyLbl);
    }

    private void OnResetClicked(object s, TappedEventArgs e)
    {
        if (_busy) return;
        // Only the perceptron and its pass history are cleared. The examples stay, so the learner
        // can watch training start from scratch.
        _p.Reset();
        _rounds.Clear();
        _cursor = 0;
        _robotD = 5;
        StatusLbl.Text = Examples.Count == 0 ? "رجعنا من الأول. حرّك الروبوت وعلّمه أمثلة." : "الروبوت نسي كل اللي اتعلّمه، وأمثلتك لسه موجودة. درّبه تاني وشوفه بيتعلّم من الأول.";
        Refresh();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // The listed controls across the page's lessons are locked or unlocked together, and each
        // section's busy setter below does the same for its own controls.
        foreach (var v in new View[] { CloserBtn, FartherBtn, TeachStopBtn, TeachGoBtn, StepBtn, TrainBtn, RunBtn, ResetBtn, LineStepBtn, LineTrainBtn, LineRunBtn, LineResetBtn, StageWallTab, StageLineTab, PidRunBtn, PidResetBtn, TwiddleBtn, KpSlider, KiSlider, KdSlider, SpeedSlider, EngNeuronTab, EngGraphTab, EngNetTab, EngPidTab, NeuronStepBtn, NeuronRunBtn, GraphForwardBtn, GraphBackBtn, GraphBackAllBtn, NetTrainBtn, NetResetBtn, NetSampleBtn, NetClearBtn, ExplorerStopBtn, ExplorerGoBtn, ExplorerRunBtn, ExplorerAgainBtn, ExplorerReverseBtn, StageCompareTab, RaceBtn, AiTeachStopBtn, AiTeachGoBtn, AiFromRuleBtn, AiWrongBtn, AiForgetBtn })
            v.IsEnabled = !busy;
        SetThinkBusy(busy);
        SetSignBusy(busy);
        SetExDrawBusy(busy);
        SetExSortBusy(busy);
        SetExRewardBusy(busy);
        SetEngThinkBusy(busy);
    }

    private void Refresh()
    {
        var w = _p.Weights[0];
        var b = _p.Bias;
        var d = _robotD;
        var sum = _p.Sum([d]);
        // The threshold is strict, so a sum of exactly zero means go, matching the note set on
        // EquationNoteLbl.
        var stop = sum > 0;

        // Each example's wrong flag is recomputed from the current weights. It feeds both the
        // floor markers and the count label.
        foreach (var e in Examples) e.Wrong = _p.Predict([e.Distance]) != e.Stop;

        _scene.RobotPos = d;
        _scene.Boundary = _p.Boundary1D;
        _scene.Decision = stop;
        _scene.Markers = Examples.Select(x => new FloorMarker(x.Distance, x.Stop, x.Wrong)).ToList();

        string D(int n) => MistakesChartDrawable.Digits(n);
        // Negative values are bracketed: w = -2, d = 3 and b = 1 give a sum of -5, shown with the
        // -2 in brackets so its minus and the times sign do not run together.
        string Signed(int n) => n < 0 ? "(" + D(n) + ")" : D(n);
        const string Lro = "\u2066", Pdi = "\u2069"; // keep "weight × distance" aligned in Arabic
        // The text is wrapped in a Unicode left-to-right isolate, so the equation keeps its
        // left-to-right order inside the right-to-left Arabic layout.
        string Ltr(string t) => Lro + t + Pdi;

        SceneView.Invalidate();

        // The balance drawing gets the weighted distance and the bias separately. OnTiltTick eases
        // toward the tilt for their sum, so the timer is restarted here whenever it has stopped.
        _balance.SensorTerm = w * d;
        _balance.Lean = b;
        if (!_tiltTimer.IsRunning) _tiltTimer.Start();

        // The chart gets a copy of the history, not the live list.
        _chart.Rounds = _rounds.ToList();
        _chart.ExampleCount = Examples.Count;
        ChartView.Invalidate();

        DistanceLbl.Text = d == 0 ? "اصطدم بالعائق" : Squares(d);
        WeightLbl.Text = Ltr(D(w));
        BiasLbl.Text = Ltr(D(b));
        EquationLbl.Text = Ltr($"{Signed(w)} × {D(d)} + {Signed(b)} = {D(sum)}");
        EquationNoteLbl.Text = sum > 0 ? "المجموع موجب ← الروبوت يقف" : sum == 0 ? "المجموع صفر ← الروبوت يمشي" : "المجموع سالب ← الروبوت يمشي";

        var wrong = Examples.Count(x => x.Wrong);
        NoExamplesLbl.IsVisible = Examples.Count == 0;
        RemoveHintLbl.IsVisible = Examples.Count > 0;
        ExampleCountLbl.Text = Examples.Count == 0 ? "" : wrong == 0 ? D(Examples.Count) + " أمثلة · كلها صح" : D(Examples.Count) + " أمثلة · " + D(wrong) + " غلط";
    }

    private void OnTiltTick(object sender, EventArgs e)
    {
        var target = BalanceDrawable.TargetTilt(_balance.SensorTerm + _balance.Lean);
        var diff = target - _balance.TiltDegrees;
        // Each tick closes 16% of the remaining gap, so going from 0 toward 10 degrees the tilt
        // reads 1.6, then about 2.94. Once within 0.05 it snaps to the target and the timer stops
        // until Refresh starts it again.
        if (Math.Abs(diff) < 0.05f) { _balance.TiltDegrees = target; _tiltTimer.Stop(); }
        else _balance.TiltDegrees += diff * 0.16f;
        BalanceView.Invalidate();
    }
}
