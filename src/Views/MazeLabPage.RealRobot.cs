/*
 * Runs two maze robots step by step side by side, builds and uploads or copies a sketch for a
 * physical robot, and animates robot views. CompareStep advances a rule-based stepper and a
 * network-based stepper, counts how often they agree, and calls Animate for each robot that moved.
 * Animate queues tweens in _tweens, timed by _clock. OnTick interpolates those tweens, removes the
 * finished ones, and runs the pending _afterTweens callback once none remain. The brain choice
 * (UseNet) and the turn order (RealOrder) decide which sketch RealSketch produces for upload and
 * copy.
 */
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Maze;

namespace CylaRex.Views;

public partial class MazeLabPage : ContentPage
{
    /// <summary>
    /// The user's chosen turn order. RealOrder uses it only when WallFollower.IsGuaranteed accepts
    /// it, and otherwise uses RuleOrder.
    /// </summary>
    private string _order;

    /// <summary>
    /// خطوة مقارنة. الروبوتين بيتقدّموا مع بعض (مش من غير بعض).
    /// </summary>
    private bool CompareStep()
    {
        // Returning false tells the caller to stop stepping.
        if (_cmpRule is null || _cmpNet is null || _scene.LearnedRobot is null)
        { return false; }
        var a = _cmpRule.Step();
        var b = _cmpNet.Step();
        bool aMoves = a.Outcome == FollowOutcome.Moved;
        bool bMoves = b.Outcome == FollowOutcome.Moved;
        // Agreement counts only steps where both robots moved. For example, 7 matching choices out
        // of 9 joint moves reports 7 of 9.
        if (aMoves && bMoves)
        {
            _decisions++;
            if (a.Chosen == b.Chosen) { _agree++; }
        }

        if (aMoves)
        {
            _scene.Robot.Sensors = a.Sensors;
            _scene.Robot.Decision = a.Chosen;
            Animate(_scene.Robot, a.X, a.Y, a.Heading, a.ToX, a.ToY, a.ToHeading);
        }
        if (bMoves)
        {
            _scene.LearnedRobot.Sensors = b.Sensors;
            _scene.LearnedRobot.Decision = b.Chosen;
            Animate(_scene.LearnedRobot, b.X, b.Y, b.Heading, b.ToX, b.ToY, b.ToHeading);
        }

        // Stepping continues while at least one robot still moves.
        if (aMoves || bMoves)
        {
            StatusLbl.Text = $"اتفقوا في {_agree} من {_decisions} قرار.";
            return true;
        }

        // الاتنين وقفوا — نقول كل واحد وقف ليه ونقفل.
        StatusLbl.Text = $"اتفقوا في {_agree} من {_decisions} قرار. " +
            $"المبرمَج: {OutcomeText(a.Outcome)} · المتعلّم: {OutcomeText(b.Outcome)}.\n" +
            ((_agree == _decisions && a.Outcome == b.Outcome)
                ? "نفس السلوك، ومصدر مختلف: واحد كتبه إنسان، والتاني طلع من 36 رقم اتعلّمهم."
                : "اختلفوا: الشبكة بتعرف اللي ورّيتهولها بس.");
        // لو الوقفة كانت لفّ، نخلي الخريطة تعرضها.
        if (b.Outcome == FollowOutcome.Loop)
        { _scene.LoopCells = _cmpNet.LoopCells; }
        // Clearing both steppers makes the next call stop at the guard.
        _cmpRule = _cmpNet = null;
        return false;
    }

    private void OnBrainRule(object? s, TappedEventArgs e) { _brainNet = false; RefreshReal(); }
    private void OnBrainNet(object? s, TappedEventArgs e)
    { if (_net is not null) { _brainNet = true; RefreshReal(); } }

    /// <summary>
    /// The network is used only when it is selected, trained, and the level is Engineer.
    /// </summary>
    private bool UseNet => _brainNet && _net is not null && _level == CaldeLixLevel.Engineer;

    private string RealOrder =>
        WallFollower.IsGuaranteed(_order) ? _order : RuleOrder;

    private void RefreshReal()
    {
        BrainRow.IsVisible = _level == CaldeLixLevel.Engineer && _net is not null;
        FrameBtn(BrainRuleBtn, !UseNet);
        FrameBtn(BrainNetBtn, UseNet);
        RealInfoLbl.Text =
            UseNet
                ? "الروبوت هيقرر بالشبكة اللي اتعلّمت هنا (36 رقم). لو اختارت " +
                  "اتجاه فيه عائق، بيقف ويقول إنه ماتعلّمش الحالة دي."
                : "الروبوت هيمشي بقاعدة " + Ltr(ArabicMoves(RealOrder)) + " " +
                  (RealOrder[0] == 'L' ? "(اليد الشمال)" : "(اليد اليمين)") +
                  " في متاهة خانتها 25 سم، بتلات حساسات HC-SR04: شمال وقدّام ويمين." +
                  (WallFollower.IsGuaranteed(_order) ? "" : " (الترتيب اللي اخترته مش مضمون، فالروبوت الحقيقي بياخد LSRB.)");
    }

    private string RealSketch() =>
        UseNet
            ? MazeSketch.NetworkRobot(_net!, 25, RealPinsView.Pins)
            : MazeSketch.WallFollowerRobot(RealOrder, 25,
                RealPinsView.Pins);

    private async void OnRealUpload(object? s, TappedEventArgs e)
    {
        // Ignores taps while an upload is in progress.
        if (_busy) { return; }
        // نجيب الكود قبل ما نقفل الزرار.
        string sketch = RealSketch();
        _busy = true;
        RealUploadBtn.IsEnabled = false;
        // Progress messages overwrite this label, so its text is saved here and restored in
        // finally.
        string original = RealUploadLbl.Text!;

        try
        {
            // An early return still goes through finally, which resets the button and the flag.
            if (!await ArduinoSetupPage.EnsureAsync(this))
            { return; }

            // Progress<T> posts its callbacks to the context it was created on, so the label is
            // updated there.
            var progress = new Progress<string>(msg => RealUploadLbl.Text = msg);
            var result = await Services.ArduinoUploadService.UploadAsync(sketch, progress);
            if (result.Success)
            {
                await DisplayAlertAsync("الكود اترفع!",
                    "حط الروبوت في نص خانة البداية واضغط زرار RUN. " +
                    "لو بيلف أكتر أو أقل من اللازم، غيّر TURN_MS في أول الكود.", "تمام");
            }
            else
            {
                // Details are appended after a blank line, and only when present.
                string text = string.IsNullOrEmpty(result.Details)
                    ? result.Message
                    : result.Message + "\n\n" + result.Details;
                await DisplayAlertAsync("الرفع ما نجحش", text, "تمام");
            }
        }
        catch (Exception ex)
        {
            Services.CrashLogger.Write("MazeLabPage.OnRealUpload", ex);
            await DisplayAlertAsync("الرفع ما نجحش",
                "حصلت مشكلة أثناء الرفع. اتأكد إن اللوحة متوصلة وجرّب تاني.", "تمام");
        }
        finally
        {
            RealUploadLbl.Text = original;
            RealUploadBtn.IsEnabled = true;
            _busy = false;
        }
    }

    private async void OnRealCopy(object? s, TappedEventArgs e)
    {
        await Clipboard.Default.SetTextAsync(RealSketch());
        RealCopyLbl.Text = "اتنسخ!";
        await Task.Delay(1500);
        RealCopyLbl.Text = "انسخ الكود";
    }

    /// <summary>
    /// نبدأ تحريك روبوت من مكانه وزاويته للمكان والزاوية الجديدين:
    /// الدوران (لو فيه) وبعده خطوة.
    /// </summary>
    private void Animate(MazeRobotView v, int fx, int fy, Dir fh, int tx, int ty, Dir th)
    {
        // Each Dir step is 90 degrees, so heading 1 starts at 90.
        double fromA = (int)fh * 90;
        v.DecisionBase = fromA;
        // The turn is the modulo-4 difference. From 3 to 0 gives (0-3+4)%4=1, which is +90, so 270
        // animates to 360. A difference of 3 gives -90.
        double turn = (((int)th - (int)fh + 4) % 4) switch
        { 0 => 0, 1 => 90, 2 => 180, _ => -90 };
        _tweens.Add(new Tween
        {
            View = v,
            FromX = fx, FromY = fy, FromA = fromA,
            ToX = tx, ToY = ty, ToA = fromA + turn,
            Start = _clock.ElapsedMilliseconds,
        });
    }

    private void EnsureTimer() { if (!_timer.IsRunning) { _timer.Start(); } }

    private void OnTick(object? s, EventArgs e)
    {
        long now = _clock.ElapsedMilliseconds;
        // نبضة السونار بتتحرك بس والمحاكاة شغّالة.
        _scene.SonarPhase = _running ? (now % 1600) / 1600f : -1f;
        // The loop walks backward so RemoveAt doesn't skip the next tween.
        for (int i = _tweens.Count - 1; i >= 0; i--)
        {
            var tw = _tweens[i];
            double t = Math.Clamp((now - tw.Start) / (double)StepMs, 0, 1);
            // الدوران في أول 40% من الوقت، وبعده الحركة.
            bool turns = Math.Abs(tw.ToA - tw.FromA) > 0.1;
            // For a turning tween, t=0.2 gives rot 0.5 and mov 0, and t=0.7 gives rot 1 and mov
            // 0.5.
            double rot = turns ? Math.Clamp(t / 0.4, 0, 1) : 1;
            double mov = turns ? Math.Clamp((t - 0.4) / 0.6, 0, 1) : t;
            tw.View.Angle = tw.FromA + (tw.ToA - tw.FromA) * Ease(rot);
            tw.View.X = tw.FromX + (tw.ToX - tw.FromX) * Ease(mov);
            tw.View.Y = tw.FromY + (tw.ToY - tw.FromY) * Ease(mov);
            if (t >= 1)
            {
                // Normalizes the angle to [0,360): 360 becomes 0 and -90 becomes 270.
                tw.View.Angle = ((tw.ToA % 360) + 360) % 360;
                _tweens.RemoveAt(i);
            }
        }

        MazeView.Invalidate();

        if (_tweens.Count == 0)
        {
            // لما الحركة تخلص، ننفّذ اللي مستنّي.
            var then = _afterTweens;
            _afterTweens = null;
            if (then is not null)
            { then(); return; }
            // The timer stops only when nothing is animating and the simulation isn't running.
            if (!_running) { _timer.Stop(); }
        }
    }

    /// <summary>
    /// Quadratic ease-in-out. For example, Ease(0.25)=0.125 and Ease(0.75)=0.875.
    /// </summary>
    private static double Ease(double t) => t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
}
