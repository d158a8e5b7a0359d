/*
 * Lets the student teach a line-following robot, then tune a PID-driven one. The student's
 * decision table becomes one yes/no example per motor for each filled case. LearnOneLine feeds
 * these to the left and right perceptrons, and the step, train and run handlers drive it while
 * RefreshLine redraws the table, equations and mistakes chart. The PID half reads gains and speed
 * from sliders, builds a PidRun on the shared track, and animates or records it, scoring the
 * result from its time, mean absolute error and lap progress. Every handler returns early while
 * `_busy` is set, and each run or training pass puts a new token source in `_runCts`.
 */
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Helpers;
using CylaRex.Services;
using ArduinoExporter = CylaRex.CaldeLix.Engine.ArduinoExporter;

namespace CylaRex.Views;

/// <summary>
/// "اصنع روبوتك الخاص": the student builds the robot instead of only watching it.
/// Part 1: the student fills a decision table and two perceptrons, one per motor, learn it.
/// Part 2: the student sets PID gains and watches how the robot follows the line.
/// </summary>
public partial class CaldeLixPage : ContentPage
{
    // ---------------- PART 1: the line follower, learned by two perceptrons -----------------
    string? LineBlockedReason()
    {
        // An empty table gives the perceptrons nothing to learn, so this check comes before the
        // separability test.
        if (FilledCases().Length == 0)
        {
            return "اختار للروبوت قرار في حالة واحدة على الأقل من جدول القرارات.";
        }
        // Each motor is its own single-cell learner, so each one's on/off targets must be
        // separable by a line. If either motor fails, training cannot reach zero mistakes.
        bool lOk = Perceptron.CanSeparate(MotorData(true));
        bool rOk = Perceptron.CanSeparate(MotorData(false));
        if (lOk && rOk)
        {
            return null;
        }
        // Names the left motor, the right motor, or both, and puts that before the shared
        // explanation.
        string who = !lOk && !rOk ? "الموتورين"
                   : !lOk ? "موتور الشمال" : "موتور اليمين";
        string body = "مفيش خط واحد يفصل اختياراتك للموتور ده (يدور في حالتين متعاكستين ويقف في الحالتين التانيين)، فالخلية الواحدة مش هتقدر تتعلّمها. غيّر اختيار حالة واحدة.";
        return $"{who}: {body}";
    }

    async void OnLineLearnStep(object? s, TappedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // With no filled case, LineBlockedReason always returns its first message, so the
        // null-forgiving operator below holds.
        if (FilledCases().Length == 0)
        {
            await ShowLineBlockedAsync(LineBlockedReason()!);
            return;
        }
        SetBusy(true);
        try
        {
            await ScrollToAsync(LineSceneCard);
            LearnOneLine();
            // The step's animation gets no cancellation token, so it always plays its full 900 ms.
            await AnimateCaseAsync(_lineFocus, 900, CancellationToken.None);
        }
        finally
        {
            // -1 matches no case index, so every case card goes back to its normal look.
            HighlightCase(-1);
            SetBusy(false);
        }
    }

    // one case, the left motor and the right motor both. Returns the mistakes left after a full round, otherwise null.
    int? LearnOneLine()
    {
        // The list is rebuilt on every call, so a change to the table takes effect at the next
        // step.
        int[] filled = FilledCases();
        // Wraps the cursor when the table has shrunk since the last call and the old position now
        // points past the end.
        if (_lineCursor >= filled.Length)
        {
            _lineCursor = 0;
        }
        int ci = filled[_lineCursor];
        _lineFocus = ci;
        LineAction decided = _table[ci]!.Value;
        (bool leftWheel, bool rightWheel) = LineActions.Motors(decided);
        // Both motors learn from the same sensor reading, each with its own target. For example, a
        // turn sets one wheel on and the other off.
        PerceptronStep l = _leftMotor.Learn(new BinaryExample(Cases[ci], leftWheel));
        PerceptronStep r = _rightMotor.Learn(new BinaryExample(Cases[ci], rightWheel));
        LineStatusLbl.Text = $"{CaseTitles[ci]}: المطلوب {ActionText(decided)}.\n" +
                             $"موتور الشمال: {MotorStepText(l)}  ·  موتور اليمين: {MotorStepText(r)}";

        int? finishedAll = null;
        _lineCursor++;
        // A round ends after the last filled case. Only then are the mistakes over all filled
        // cases counted, recorded for the chart and returned, so a mid-round call returns null.
        if (_lineCursor >= filled.Length)
        {
            _lineCursor = 0;
            int m = LineMistakes();
            _lineRounds.Add(m);
            finishedAll = m;
            if (m == 0)
            {
                LineStatusLbl.Text = "الموتورين اتعلّموا جدولك كله! جرّبه على الخط.";
                SoundService.PlayGentle();
            }
        }
        RefreshLine();
        return finishedAll;
    }

    static string MotorStepText(PerceptronStep st)
    {
        if (st.WasCorrect)
        {
            return "صح";
        }
        // The perceptron was wrong, so its output was the opposite of Target. A true target means
        // it had been stopping when it should turn.
        return st.Target ? "كان واقف والمفروض يدور، اتزقّ ناحية «يدور»" : "كان بيدور والمفروض يقف، اتزقّ ناحية «يقف»";
    }

    async void OnLineTrainAll(object? s, TappedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        if (FilledCases().Length == 0)
        {
            await ShowLineBlockedAsync(LineBlockedReason()!);
            return;
        }
        // Read before training starts. A blocked table cannot reach zero mistakes, so it gets only
        // 4 rounds instead of 30.
        string? blocked = LineBlockedReason();
        SetBusy(true);
        await ScrollToAsync(LineSceneCard);
        _runCts = new CancellationTokenSource();
        CancellationToken ct = _runCts.Token;
        try
        {
            _lineCursor = 0;
            int rounds = blocked is null ? 30 : 4;
            // Snapshots the starting weights and their mistake count. If no round does better, the
            // restore below goes back to these weights.
            int best = LineMistakes();
            (int[] weights, int bias) bestL = (([.. _leftMotor.Weights]), _leftMotor.Bias);
            (int[] weights, int bias) bestR = (([.. _rightMotor.Weights]), _rightMotor.Bias);

            for (int round = 0; round < rounds; round++)
            {
                int? left = null;
                // Each round calls LearnOneLine until it closes a full pass over the filled cases.
                // The first five rounds animate at 700 ms per case, later ones at 240 ms.
                while (left is null)
                {
                    left = LearnOneLine();
                    await AnimateCaseAsync(_lineFocus, round < 5 ? 700 : 240, ct);
                }
                // Only a strict improvement replaces the snapshot, so on a tie the earlier weights
                // are kept. For example, rounds scoring 2, 1, 1, 2 keep the weights from the first
                // round that scored 1.
                if (left.Value < best)
                {
                    best = left.Value;
                    bestL = (([.. _leftMotor.Weights]), _leftMotor.Bias);
                    bestR = (([.. _rightMotor.Weights]), _rightMotor.Bias);
                }
                if (left.Value == 0)
                {
                    // Zero mistakes ends training at once. The finally block still clears the
                    // highlight and busy state.
                    return;
                }
            }
            // could not finish: go back to the best weights seen during training.
            Array.Copy(bestL.weights, _leftMotor.Weights, 2);
            // Reached only when no round hit zero. The best weights are copied back into the
            // perceptrons' own arrays, two weights per motor.
            _leftMotor.Bias = bestL.bias;
            Array.Copy(bestR.weights, _rightMotor.Weights, 2);
            _rightMotor.Bias = bestR.bias;
            RefreshLine();
            // A blocked table shows why it could not be learned. Otherwise the student is told
            // that 30 rounds left mistakes.
            LineStatusLbl.Text = blocked ?? $"بعد {30} جولة لسه فيه أخطاء. جرّب «درّب» تاني.";
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            HighlightCase(-1);
            SetBusy(false);
        }
    }

    async Task ShowLineBlockedAsync(string why)
    {
        LineStatusLbl.Text = why;
        await ScrollToAsync(LineSceneCard);
    }

    /// <summary>
    /// The Arduino sketch is built from the weights the two motors hold now and the pins chosen in
    /// the pin view.
    /// </summary>
    string LineRobotSketch() => ArduinoExporter.GenerateLineFollowerRobot(_leftMotor, _rightMotor, LinePinsView.Pins);
    async void OnLineRealUpload(object? s, TappedEventArgs e) => await UploadOrShareAsync(LineRobotSketch(), LineRealUploadBtn, LineRealUploadLbl);
    async void OnLineRealCopy(object? s, TappedEventArgs e) => await CopySketchAsync(LineRobotSketch(), LineRealCopyLbl);

    // the robot goes round the track with what the motors have learned
    async void OnLineRun(object? s, TappedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        SetBusy(true);
        await ScrollToAsync(LineSceneCard);
        _runCts = new CancellationTokenSource();
        CancellationToken ct = _runCts.Token;
        var run = new LineFollowerRun(_track);
        try
        {
            LineStatusLbl.Text = "الروبوت ماشي على الخط…";
            while (run.State == LineRunState.Running)
            {
                // Each physics step is 1/30 s, and two run per 33 ms frame, so the robot moves at
                // about twice real time.
                run.Step(Decide, 1f / 30f);
                // two steps per drawn frame
                run.Step(Decide, 1f / 30f);
                _lineScene.RobotX = run.Robot.X;
                _lineScene.RobotY = run.Robot.Y;
                _lineScene.Heading = run.Robot.Heading;
                _lineScene.Reading = run.LastReading;
                // Lights the table row that matches the current left/right sensor reading, so the
                // student sees which decision is driving the robot.
                HighlightCase(Array.FindIndex(Cases,
                    c => c[0] == run.LastReading[0] && c[1] == run.LastReading[1]));
                LineView.Invalidate();
                await Task.Delay(33, ct);
            }
            int caseWhereItStopped = Array.FindIndex(Cases,
                                                     c => c[0] == run.LastReading[0] && c[1] == run.LastReading[1]);
            // The message names the case the robot was in when the run ended. Any end other than a
            // lap, leaving the track or getting stuck is reported as running out of time.
            LineStatusLbl.Text = run.State switch
            {
                LineRunState.Lap        => "لف لفة كاملة على الخط!",
                LineRunState.LeftTrack  => $"خرج من الخط. آخر حالة: {CaseTitles[caseWhereItStopped]}، وكان {ActionText(run.LastAction)}.",
                LineRunState.Stuck      => $"وقف ومش بيتحرك: لما {CaseTitles[caseWhereItStopped]} اتعلّم إنه يقف.",
                _                       => "الوقت خلص قبل ما يكمّل اللفة.",
            };
            if (run.State == LineRunState.Lap)
            {
                SoundService.PlayGentle();
                CompleteStage("t.line");
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            HighlightCase(-1);
            SetBusy(false);
        }
    }

    // Erase what both motors learned and put the robot back at the start.
    // The decision table is NOT erased: that is the student's own work.
    void OnLineReset(object? s, TappedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // Only the learned weights and the training history are cleared. `_table` stays as it is.
        _leftMotor.Reset();
        _rightMotor.Reset();
        _lineRounds.Clear();
        _lineCursor = 0;
        _lineFocus = 0;
        PlaceRobotAtStart();
        LineStatusLbl.Text = FilledCases().Length == 0
            ? "رجعنا من الأول. املا جدول القرارات."
            : "الموتورين نسيوا كل اللي اتعلّموه، وجدولك لسه موجود. درّبهم تاني وشوفهم بيتعلّموا من الأول.";
        RefreshLine();
    }

    // the case being learned is the one that lights up
    void HighlightCase(int ci)
    {
        for (int i = 0; i < _caseUi.Count; i++)
        {
            _caseUi[i].Item1.Stroke = Token(i == ci ? "TraceLive" : "TraceLine");
            _caseUi[i].Item1.BackgroundColor = Token(i == ci ? "BoardRaised" : "BoardSurface");
        }
    }

    void RefreshLine()
    {
        for (int i = 0; i < _caseUi.Count; i++)
        {
            (Border card, Label sayWhat, Border[] btns) = _caseUi[i];
            for (int b = 0; b < btns.Length; b++)
            {
                // A case with no choice yet matches no button, so all of its buttons look
                // unselected.
                bool on = _table[i] == ActionChoices[b].Item1;
                btns[b].Stroke = Token(on ? "Copper" : "TraceLine");
                btns[b].StrokeThickness = on ? 2 : 1;
                btns[b].BackgroundColor = Token(on ? "CopperSoft" : "BoardSurface");
            }
            LineAction robotNow = Decide(Cases[i]);
            // A case with no choice is never marked wrong. Only a filled case whose choice differs
            // from the robot's current decision is.
            bool wrongNow = _table[i] is LineAction wanted && wanted != robotNow;
            sayWhat.Text = "الروبوت دلوقتي: " + ActionText(robotNow) + (wrongNow ? " · غلط" : "");
            sayWhat.TextColor = Token(wrongNow ? "Copper" : "SilkscreenDim");
        }

        // The equation panel always shows the case last focused by learning, starting from case 0
        // after a reset.
        int[] m = Cases[_lineFocus];
        LineFocusLbl.Text = $"الحسبة للحالة: {CaseTitles[_lineFocus]} (شمال = {m[0]}، يمين = {m[1]})";
        (string sum, string muscle) = Equation(_leftMotor, m);
        LeftEqLbl.Text = sum;
        LeftEqNoteLbl.Text = muscle;
        (sum, muscle) = Equation(_rightMotor, m);
        RightEqLbl.Text = sum;
        RightEqNoteLbl.Text = muscle;
        _lineChart.Rounds = [.. _lineRounds];
        // Each filled case gives one example per motor, so the chart's example count is twice the
        // number of filled cases.
        _lineChart.ExampleCount = FilledCases().Length * 2;
        LineChartView.Invalidate();
        LineView.Invalidate();
    }

    // the weighted sum, the way a school equation is written, and what it makes the motor do
    static (string sum, string muscle) Equation(Perceptron p, int[] x)
    {
        static string D(int n) => MistakesChartDrawable.Digits(n);
        // Negative values are put in parentheses so the written sum reads like a school equation,
        // for example "+ (-1)" rather than "+ -1".
        static string S(int n) => n >= 0 ? D(n) : $"({D(n)})";
        int z = p.Sum(x);
        string sum = $"\u2066{S(p.Weights[0])} × {x[0]} + {S(p.Weights[1])} × {x[1]} + {S(p.Bias)} = {D(z)}\u2069";
        // Only a sum strictly above zero turns the motor. A sum of exactly zero counts as stopped.
        string muscle = z > 0 ? "المجموع موجب ← الموتور بيدور" : "المجموع صفر أو سالب ← الموتور واقف";
        return (sum, muscle);
    }

    // ---------------- PART 2: drive well with PID -----------------

    // opened from the simulator: this is the robot the student built there
    public CaldeLixPage(PidHardware hw) : this()
    {
        // Chains to the parameterless constructor first. This overload then marks the page as
        // opened for a simulator robot and shows that robot's pins and parts.
        _pidBridge = true;
        _pidHw = hw;
        PidPinsView.PinLayout = RobotPinLayout.PidFor(hw);
        PidHwLbl.Text = $"{hw.BarName} · {hw.DriverName} · {hw.BoardName}";
        PidStatusLbl.Text = "ده نفس الروبوت اللي بنيته في المحاكي. غيّر أرقام PID تحت وجرّبه على الخط، وبعدين خد الكود لروبوتك.";
    }

    PidGains CurrentGains => new(KpSlider.Value, KiSlider.Value, KdSlider.Value);
    float CurrentSpeed => (float)SpeedSlider.Value;

    // keeps numbers and formulas left-to-right inside the Arabic text
    static string Ltr(string t) => "\u2066" + t + "\u2069"; // LRI..PDI

    void InitPidStage()
    {
        PidView.Drawable = _pidScene;
        ErrorChartView.Drawable = _errorChart;
        PidFormulaLbl.Text = Ltr("correction = Kp·e + Ki·∫e·dt + Kd·de/dt");
        SetSliders(DefaultGains, DefaultSpeed);
        PlacePidRobotAtStart();
        PidStatusLbl.Text = "غيّر أرقام PID تحت، وجرّب الروبوت على الخط.";
        TwiddleLbl.Text = "";
        PidResultLbl.Text = "";
    }

    void SetSliders(PidGains g, float speed)
    {
        // The flag stops OnPidSliderChanged from rounding and relabelling while each slider is set
        // here. The labels are then updated once at the end.
        _syncingSliders = true;
        KpSlider.Value = g.Kp;
        KiSlider.Value = g.Ki;
        KdSlider.Value = g.Kd;
        SpeedSlider.Value = speed;
        _syncingSliders = false;
        UpdatePidLabels();
    }

    void OnPidSliderChanged(object? sender, ValueChangedEventArgs e)
    {
        // Setting a slider's Value inside this handler raises ValueChanged again. The flag stops
        // that from recursing.
        if (_syncingSliders)
        {
            return;
        }
        _syncingSliders = true;
        KpSlider.Value = Math.Round(KpSlider.Value, 1);
        KiSlider.Value = Math.Round(KiSlider.Value, 1);
        KdSlider.Value = Math.Round(KdSlider.Value, 2);
        // Rounds speed to the nearest 10. Math.Round rounds halves to even by default, so 67
        // becomes 70, 65 becomes 60 and 75 becomes 80.
        SpeedSlider.Value = Math.Round(SpeedSlider.Value / 10) * 10;
        _syncingSliders = false;
        UpdatePidLabels();
    }

    void UpdatePidLabels()
    {
        KpLbl.Text = Ltr(G1(KpSlider.Value));
        KiLbl.Text = Ltr(G1(KiSlider.Value));
        KdLbl.Text = Ltr(G2(KdSlider.Value));
        SpeedLbl.Text = Ltr(G0(SpeedSlider.Value));
    }

    void PlacePidRobotAtStart()
    {
        // The run is built only to read its starting pose and sensors. It is never stepped.
        var run = new PidRun(_track, CurrentGains, CurrentSpeed);
        ShowPid(run);
        _pidScene.Trail.Clear();
        _errorChart.Points = [];
        ErrorChartView.Invalidate();
        PidView.Invalidate();
    }

    void ShowPid(PidRun run)
    {
        _pidScene.RobotX = run.Robot.X;
        _pidScene.RobotY = run.Robot.Y;
        _pidScene.Heading = run.Robot.Heading;
        _pidScene.Sensors = run.Sensors;
    }

    async void OnPidRun(object? s, TappedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        SetBusy(true);
        await ScrollToAsync(PidSceneCard);
        _runCts = new CancellationTokenSource();
        try
        {
            await RunPidAnimatedAsync(CurrentGains, CurrentSpeed, _runCts.Token);
        }
        catch (OperationCanceledException) { }
        finally
        {
            SetBusy(false);
        }
    }

    // One animated run with the given gains and speed.
    async Task RunPidAnimatedAsync(PidGains gains, float speed, CancellationToken ct)
    {
        var run = new PidRun(_track, gains, speed);
        _pidScene.Trail.Clear();
        PidStatusLbl.Text = "الروبوت ماشي على الخط…";
        PidResultLbl.Text = "";
        int frame = 0;
        while (run.State == LineRunState.Running)
        {
            // four small steps per drawn frame
            for (int i = 0; i < 4 && run.State == LineRunState.Running; i++)
            {
                run.Step(1f / 60f);
            }
            ShowPid(run);
            _pidScene.Trail.Add((run.Robot.X, run.Robot.Y));
            PidView.Invalidate();
            // The error chart is redrawn every third frame while running, then once more after the
            // loop so it shows the full trace.
            if (++frame % 3 == 0)
            {
                _errorChart.Points = [.. run.ErrorTrace];
                ErrorChartView.Invalidate();
            }
            await Task.Delay(33, ct);
        }
        _errorChart.Points = [.. run.ErrorTrace];
        ErrorChartView.Invalidate();
        string time = Ltr(G1(run.Time));
        string wobble = Ltr(G2(run.MeanAbsError));
        // The numeric summary is shown only after a full lap. Any other end leaves it blank.
        PidResultLbl.Text = run.State == LineRunState.Lap ? Ltr("lap " + G1(run.Time) + " s · wobble " + G2(run.MeanAbsError)) : "";

        PidStatusLbl.Text = run.State switch
        {
            LineRunState.Lap        => run.MeanAbsError > 0.2
                                       ? $"لف لفة كاملة في {time} ثانية، بس بيتهز كتير (الاهتزاز {wobble}). جرّب تزوّد Kd أو تقلّل Kp."
                                       : run.MeanAbsError < 0.06
                                       ? $"لف لفة كاملة في {time} ثانية وهو ثابت جدًا على الخط (الاهتزاز {wobble})."
                                       : $"لف لفة كاملة في {time} ثانية (الاهتزاز {wobble}). تقدر تخلّيه أثبت أو أسرع؟",
            LineRunState.LeftTrack  => "خرج من الخط بعد " + Ltr(G0(run.LapProgress * 100) + "%") + " من اللفة. لو خرج في دوران زوّد Kp، ولو كان بيتهز قبلها زوّد Kd.",
            _                       => "اتهز كتير ومالحقش يكمّل اللفة في 40 ثانية. قلّل Kp أو زوّد Kd.",
        };
        if (run.State == LineRunState.Lap)
        {
            SoundService.PlayGentle();
            CompleteStage("e.pid");
        }
    }

    // back to the starting numbers, with the robot back at the start
    void OnPidReset(object? s, TappedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        SetSliders(DefaultGains, DefaultSpeed);
        PlacePidRobotAtStart();
        TwiddleLbl.Text = "";
        PidResultLbl.Text = "";
        PidStatusLbl.Text = "رجعنا للأرقام الأولانية. جرّب وغيّر واحد واحد.";
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal point whatever the device's language.
    /// </summary>
    static string G2(double v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    static string G1(double v) => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    static string G0(double v) => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs the whole attempt with no drawing and keeps every third position plus the final one. It
    /// returns the finished run so callers can score it.
    /// </summary>
    PidRun RunRecorded(PidGains g, float speed, List<(float x, float y)> path)
    {
        var r = new PidRun(_track, g, speed);
        int f = 0;
        while (r.Step(1f / 60f) == LineRunState.Running)
        {
            if (++f % 3 == 0)
            {
                path.Add((r.Robot.X, r.Robot.Y));
            }
        }
        path.Add((r.Robot.X, r.Robot.Y));
        return r;
    }

    static string ScoreAr(PidRun run) => run.State == LineRunState.Lap
        ? "لف لفة كاملة في " + Ltr(G1(run.Time)) + " ثانية والاهتزاز " + Ltr(G2(run.MeanAbsError))
        : "خرج من الخط بعد " + Ltr(G0(run.LapProgress * 100) + "%") + " من اللفة";

    /// <summary>
    /// The cost is worked out by the caller. This only formats it next to the time and wobble, or
    /// next to the share of the lap done.
    /// </summary>
    static string ScoreEn(PidRun run, double cost) => run.State == LineRunState.Lap
        ? $"{G1(run.Time)}s ±{G2(run.MeanAbsError)} = {G1(cost)}"
        : "off " + G0(run.LapProgress * 100) + "% = " + G1(cost);

    // replay a recorded attempt's path in twelve steps
    async Task DrawTrialAsync(List<(float x, float y)> path, CancellationToken ct)
    {
        _pidScene.Trail.Clear();
        for (int frames = 1; frames <= 12; frames++)
        {
            // Integer division spreads the path over 12 frames, and the last frame always reaches
            // every point. For 50 points the trail grows to 4, 8, 12 … 50. An empty path leaves
            // the robot where it was.
            int until = path.Count * frames / 12;
            while (_pidScene.Trail.Count < until)
            {
                _pidScene.Trail.Add(path[_pidScene.Trail.Count]);
            }
            if (_pidScene.Trail.Count > 0)
            {
                (float x, float y) last = _pidScene.Trail[^1];
                // Only the position moves during a replay. The heading keeps whatever value it
                // had.
                _pidScene.RobotX = last.x;
                _pidScene.RobotY = last.y;
            }
            PidView.Invalidate();
            await Task.Delay(30, ct);
        }
    }

    Label AddTwiddleRow(string text, bool good)
    {
        // The row is returned so the caller can change its text or colour later. Good rows use the
        // LED colour, the rest the dim one.
        var lbl = new Label { Text = text, FontFamily = "Mono", FontSize = 11, TextColor = good ? Theme.Led : Theme.SilkscreenDim };
        TwiddleLog.Children.Add(lbl);
        return lbl;
    }
}
