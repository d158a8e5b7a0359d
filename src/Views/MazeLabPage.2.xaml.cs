/*
 * Runs the maze comparison and the real-robot export for this page. Each comparison step advances
 * a hand-written wall follower and a trained network by one move, counts how often they chose the
 * same direction, and queues a tween for each robot that moved. A frame timer plays the tweens,
 * turning first and then moving. When none are left, it runs one queued continuation and keeps
 * running for the next step. The page also builds an Arduino sketch from either the rule order or
 * the network, so it can be copied or uploaded.
 */
namespace CylaRex.Views;

using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Maze;
using CylaRex.Services;

public partial class MazeLabPage : ContentPage
{
    /// <summary>
    /// Returns true while at least one robot still moved, so the caller keeps stepping. Returns
    /// false when both have stopped or the comparison isn't set up.
    /// </summary>
    private bool CompareStep()
    {
        if (_cmpRule is null || _cmpNet is null || _scene.LearnedRobot is null) return false;

        var a = _cmpRule.Step();
        var b = _cmpNet.Step();
        var aMoves = a.Outcome == FollowOutcome.Moved;
        var bMoves = b.Outcome == FollowOutcome.Moved;

        // Only steps where both robots moved count as decisions, so a robot that already stopped
        // doesn't lower the agreement score.
        if (aMoves && bMoves) { _decisions++; if (a.Chosen == b.Chosen) _agree++; }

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

        if (aMoves || bMoves)
        {
            StatusLbl.Text = $"اتفقوا في {_agree} من {_decisions} قرار.";
            return true;
        }
        StatusLbl.Text = $"اتفقوا في {_agree} من {_decisions} قرار." +
            $" المبرمَج: {Cn(a.Outcome)} · المتعلّم: {Cn(b.Outcome)}.\n" +
            (_agree == _decisions && a.Outcome == b.Outcome
                ? "نفس السلوك، ومصدر مختلف: واحد كتبه إنسان، والتاني طلع من 36 رقم اتعلّمهم."
                : "اختلفوا: الشبكة بتعرف اللي ورّيتهولها بس.");

        // لو الشبكة دخلت في حلقة، الحلقة بتفضل مرسومة.
        if (b.Outcome == FollowOutcome.Loop) _scene.LoopCells = _cmpNet.LoopCells;
        // Clearing both followers makes every later call return false at the first check, until a
        // new comparison sets them again.
        _cmpRule = _cmpNet = null;
        return false;
    }

    private void OnBrainRule(object? s, TappedEventArgs e) { _brainNet = false; RefreshReal(); }
    /// <summary>
    /// The network option is ignored until a network exists.
    /// </summary>
    private void OnBrainNet(object? s, TappedEventArgs e) { if (_net is not null) { _brainNet = true; RefreshReal(); } }

    /// <summary>
    /// Needs Engineer level and a network, so a leftover _brainNet of true falls back to the rule
    /// anywhere else.
    /// </summary>
    private bool UseNet => _brainNet && _net is not null && _level == CaldeLixLevel.Engineer;

    /// <summary>اللي هيمشي بيه الروبوت الحقيقي. لو الترتيب المختار مش مضمون،
    /// الروبوت الحقيقي بيمشي على RuleOrder.</summary>
    private string RealOrder => WallFollower.IsGuaranteed(_order) ? _order : RuleOrder;

    private void RefreshReal()
    {
        BrainRow.IsVisible = _level == CaldeLixLevel.Engineer && _net is not null;
        FrameBtn(BrainRuleBtn, !UseNet);
        FrameBtn(BrainNetBtn, UseNet);

        RealInfoLbl.Text = UseNet
            ? "الروبوت هيقرر بالشبكة اللي اتعلّمت هنا (36 رقم). لو اختارت اتجاه فيه عائق، بيقف ويقول إنه ماتعلّمش الحالة دي."
            : $"الروبوت هيمشي بقاعدة {Ltr(Ui(RealOrder))} {(RealOrder[0] == 'L' ? "(اليد الشمال)" : "(اليد اليمين)")} في متاهة خانتها {25} سم، بتلات حساسات HC-SR04: شمال وقدّام ويمين." +
              (WallFollower.IsGuaranteed(_order) ? "" : " (الترتيب اللي اخترته مش مضمون، فالروبوت الحقيقي بياخد LSRB.)");
    }

    private string RealSketch() => UseNet
        ? MazeSketch.NetworkRobot(_net!, 25, RealPinsView.Pins)
        : MazeSketch.WallFollowerRobot(RealOrder, 25, RealPinsView.Pins);

    private async void OnRealUpload(object? s, TappedEventArgs e)
    {
        // Blocks a second upload while one is running. The finally block always clears the flag,
        // restores the label and re-enables the button, even after the early return below.
        if (_busy) return;
        var sketch = RealSketch();
        _busy = true;
        RealUploadBtn.IsEnabled = false;
        var original = RealUploadLbl.Text;
        try
        {
            if (!await ArduinoSetupPage.EnsureAsync(this)) return;
            var progress = new Progress<string>(msg => RealUploadLbl.Text = msg);
            var result = await ArduinoUploadService.UploadAsync(sketch, progress, null, false);
            if (result.Success)
                await DisplayAlertAsync("الكود اترفع!",
                    $"حط الروبوت في نص خانة البداية واضغط زرار RUN. لو بيلف أكتر أو أقل من اللازم، غيّر TURN_MS في أول الكود.",
                    "تمام");
            else
            {
                // Details are appended only when present.
                var msg = string.IsNullOrEmpty(result.Details) ? result.Message : $"{result.Message}\n\n{result.Details}";
                await DisplayAlertAsync("الرفع ما نجحش", msg, "تمام");
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Write("MazeLabPage.OnRealUpload", ex);
            await DisplayAlertAsync("الرفع ما نجحش", "حصلت مشكلة أثناء الرفع. اتأكد إن اللوحة متوصلة وجرّب تاني.", "تمام");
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

    private void Animate(MazeRobotView v, int fx, int fy, Dir fh, int tx, int ty, Dir th)
    {
        var fromA = (int)fh * 90d;
        v.DecisionBase = fromA;         // سهم القرار بيتحسب من الاتجاه قبل اللفّة
        // Turns the heading difference (mod 4) into the shortest rotation. For example, heading 3
        // to heading 0 gives (0-3+4)%4 = 1, so +90 (270° to 360°) instead of spinning back through
        // 180. A difference of 3 gives -90.
        var toA = fromA + ((((int)th - (int)fh) + 4) % 4) switch { 0 => 0d, 1 => 90d, 2 => 180d, _ => -90d };
        _tweens.Add(new Tween { View = v, FromX = fx, FromY = fy, FromA = fromA, ToX = tx, ToY = ty, ToA = toA, Start = _clock.ElapsedMilliseconds });
    }

    private void EnsureTimer() { if (!_timer.IsRunning) _timer.Start(); }

    private void OnTick(object? s, EventArgs e)
    {
        var now = _clock.ElapsedMilliseconds;
        // While running, the sonar phase cycles from 0 to 1 every 1600 ms. It is -1 when stopped.
        _scene.SonarPhase = _running ? (now % 1600) / 1600f : -1;

        // Walks backwards so RemoveAt doesn't skip the next tween.
        for (int i = _tweens.Count - 1; i >= 0; i--)
        {
            var tw = _tweens[i];
            // Every tween lasts 600 ms.
            var p = Math.Clamp((now - tw.Start) / 600d, 0, 1);
            // الروبوت بيلف في مكانه الأول وبعدين يتحرك. كده واضح إن الحركة نتيجة القرار.
            var turn = Math.Abs(tw.ToA - tw.FromA) > 0.1;
            // A turning tween rotates during the first 40% (240 ms) and moves during the last 60%.
            // At p=0.7, a=1 and m=0.5. A straight move uses all 600 ms.
            var a = turn ? Math.Clamp(p / 0.4, 0, 1) : 1;
            var m = turn ? Math.Clamp((p - 0.4) / 0.6, 0, 1) : p;
            tw.View.Angle = tw.FromA + (tw.ToA - tw.FromA) * Ease(a);
            tw.View.X = tw.FromX + (tw.ToX - tw.FromX) * Ease(m);
            tw.View.Y = tw.FromY + (tw.ToY - tw.FromY) * Ease(m);
            if (p >= 1)
            {
                // Normalizes the final angle into 0–360 so repeated turns don't pile up: 360
                // becomes 0 and -90 becomes 270.
                tw.View.Angle = ((tw.ToA % 360) + 360) % 360;
                _tweens.RemoveAt(i);
            }
        }
        MazeView.Invalidate();

        if (_tweens.Count == 0)
        {
            var then = _afterTweens;
            // Cleared before the call so the continuation can queue a new one.
            _afterTweens = null;
            if (then is not null)
            {
                then();
                return;   // التايمر بيفضل شغّال للخطوة اللي بعدها
            }
            // Stops only when idle with nothing queued.
            if (!_running) _timer.Stop();
        }
    }

    /// <summary>
    /// Quadratic ease-in-out: 0.25 gives 0.125, 0.5 gives 0.5, and 0.75 gives 0.875.
    /// </summary>
    private static double Ease(double t) => t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
}
