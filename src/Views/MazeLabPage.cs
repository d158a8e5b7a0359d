/*
 * Drives the maze lesson screen: it resets the scene, steps one of three engines (flood-fill
 * mapping, wall following, or hand driving), animates each move and writes the reason into the
 * status labels. Every step goes through Advance, which chooses in a fixed order: a queued path
 * playback first, then a running comparison, then the engine for the current mode. Shared fields
 * such as _running, _busy, _tweens and _afterTweens decide whether a click may start a step and
 * whether the next step chains on once the current animation ends. Hand driving records
 * sensor-and-move examples that train a network, which is then raced against the wall-following
 * rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Maze;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class MazeLabPage : ContentPage
{
    // ================= run =================

    /// رجّع المتاهة كلها لأولها: نفس التدريب، نفس المنحنى، وشاشة فاضية للتجربة.
    private void ResetRun()
    {
        // StopAll runs first, then the tweens and the pending continuation are dropped, so that a
        // callback still waiting on an animation cannot call Advance on the freshly reset scene.
        StopAll();
        _tweens.Clear();
        _afterTweens = null;
        _scene.Map = null;
        _scene.LearnedRobot = null;
        _scene.Trail = Array.Empty<(int, int)>();
        _scene.LearnedTrail = Array.Empty<(int, int)>();
        _scene.FinalPath = Array.Empty<(int, int)>();
        _scene.DeadEnds = Array.Empty<(int, int)>();
        _scene.LoopCells = Array.Empty<(int, int)>();
        _scene.Highlight = null;
        _scene.SonarPhase = -1;

        _scene.Robot.Place(_maze.Start.X, _maze.Start.Y, _maze.StartHeading);
        _scene.Robot.Decision = null;
        // The hand drawing is turned on only at the Explorer level, to match that level's "hand on
        // the wall" wording.
        _scene.Robot.Hand = _level == CaldeLixLevel.Explorer;
        _scene.Robot.Sensors = _maze.Sense(_maze.Start.X, _maze.Start.Y, _maze.StartHeading);
        _shortPath = null;
        ShortenBtn.IsEnabled = false;
        ReplayBtn.IsEnabled = false;
        TryFloodBtn.IsVisible = false;
        SpeedRunBtn.IsEnabled = false;

        // Each reset builds a new solver or follower from scratch, so any earlier trail or map is
        // dropped rather than reused.
        switch (_mode)
        {
            case Mode.Flood:
                _ff = new FloodFillSolver(_maze);
                _scene.Map = _ff;
                _scene.Trail = _ff.Trail;
                FloodPhaseLbl.Text = "الجولة 1: استكشاف لحد الهدف";
                FloodInfoLbl.Text = "";
                StatusLbl.Text = "الروبوت عارف السور الخارجي بس. اضغط «خطوة» أو «شغّل».";
                break;

            case Mode.Wall:
                _wf = new WallFollower(_maze, _order);
                BuildFollowFlow();
                _scene.Trail = _wf.Trail;
                foreach (var chip in Orders) chip.Selected = chip.EngineOrder == _order;
                WallIntroLbl.Text = _level == CaldeLixLevel.Explorer
                    ? "الروبوت حاطط إيده الشمال على العائق، ومش بيشيله أبدًا. هل هيوصل للعلم؟"
                    : "عند كل خانة الروبوت بياخد أول اتجاه مفتوح في ترتيبك. ترتيب LSRB = اليد الشمال.";
                PathLbl.Text = "—";
                StatusLbl.Text = _level == CaldeLixLevel.Explorer ? "اضغط «شغّل» وتفرّج."
                    : "الترتيب: " + Ltr(ArabicMoves(_order)) + ". اضغط «خطوة» أو «شغّل».";
                break;

            case Mode.Net:
                _drivePos = _maze.Start;
                _driveHeading = _maze.StartHeading;
                // The drive trail list is cleared and reused rather than replaced, and the scene
                // keeps a reference to it, so the cells Drive appends show up without the scene
                // being reassigned.
                _driveTrail.Clear();
                _driveTrail.Add(_drivePos);
                _scene.Trail = _driveTrail;
                StatusLbl.Text = "سوق الروبوت بالأسهم (نسبةً لجسمه)، وامسك العائق بإيدك الشمال.";
                RefreshSituations();
                break;
        }
        RefreshReal();
        ShowMazeFlows();
        MazeView.Invalidate();
    }

    private void UpdateRunButton()
    {
        // The glyph and the label both follow _running, so this must be called after every change
        // to that flag.
        RunGlyph.Text = _running ? "\uf04c" : "\uf04b";
        RunLbl.Text = _running ? "وقّف" : "شغّل";
    }

    private void OnRunClicked(object? s, TappedEventArgs e)
    {
        // Clicks are ignored while another async action or editing is in progress.
        if (_busy || _editing) return;
        if (_running) StopAll(); else
        {
            _running = true;
            UpdateRunButton();
            ShowMaze();
            // A step starts at once only when no animation is in flight, so a second animation is
            // not started on top of the running one.
            if (_tweens.Count == 0) Advance();
        }
    }

    private async void ShowMaze()
    {
        // The scroll is fire-and-forget from an async void method, so the exception is logged here
        // rather than left to escape.
        try { await MainScroll.ScrollToAsync(SceneCard, ScrollToPosition.Start, animated: true); }
        catch (Exception ex) { Services.CrashLogger.Write("MazeLabPage.ShowMaze", ex); }
    }

    private void OnStepClicked(object? s, TappedEventArgs e)
    {
        // A manual step is allowed only when fully idle, which keeps steps from overlapping a
        // continuous run or a running tween.
        if (_busy || _editing || _running || _tweens.Count > 0) return;
        Advance();
    }

    private void OnResetClicked(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        ResetRun();
    }

    /// <summary>
    /// خطوة درس واحدة. لو الروبوت شغّال، الخطوة الجاية بتبدأ بعد ما حركة اللي قبلها تخلص.
    /// </summary>
    private void Advance()
    {
        // The order of priority matters: a playback or comparison that is in progress takes over
        // from the mode's own engine, and Net mode returns false because that mode moves only
        // through the drive buttons.
        var ok = _playback != null ? PlaybackStep()
            : _cmpRule != null ? CompareStep()
            : _mode switch
            {
                Mode.Flood => FloodStep(),
                Mode.Wall => WallStep(),
                _ => false,
            };
        if (!ok)
        {
            _running = false;
            UpdateRunButton();
        }
        // The continuation chains the next step when the current animation finishes, and only if
        // the run was not stopped in the meantime.
        _afterTweens = () => { if (_running) Advance(); };
        if (_tweens.Count == 0) _afterTweens = null;   // الخطوة وقفت: مفيش حاجة مستنية
        EnsureTimer();
        MazeView.Invalidate();
    }

    // ------- خطوات الفيضان (Flood Fill) -------

    private bool FloodStep()
    {
        if (_ff == null) return false;
        var st = _ff.Step();
        _scene.Robot.Sensors = st.Sensors;
        _scene.Robot.Decision = st.Event == FloodEvent.Moved ? st.Chosen : null;
        switch (st.Event)
        {
            case FloodEvent.Moved:
                // The first flow node lights only when new walls were found in this step.
                _flowFlood?.Light(("f2", st.NewWalls > 0), ("f3", null), ("f4", false));
                StatusLbl.Text = $"عوائق جديدة: {st.NewWalls} · أرقام اتغيّرت: {st.ChangedCells}\n"
                               + $"رقم خانتي {_ff.Distances[st.ToX, st.ToY] + 1} ← رحت للجار اللي رقمه أصغر ({MoveName(st.Chosen)})";
                Animate(_scene.Robot, st.X, st.Y, st.Heading, st.ToX, st.ToY, st.ToHeading);
                // Total steps add the outbound and return legs.
                FloodInfoLbl.Text = $"خطوات: {_ff.StepsToGoal + _ff.StepsBack} · عوائق اتشافت: {_ff.KnownInnerWalls}";
                return true;
            case FloodEvent.ReachedGoal:
                _flowFlood?.Light(("f4", true));
                SoundService.PlayGentle();
                FloodPhaseLbl.Text = "الجولة 2: رجوع للبداية وهو بيستكشف";
                StatusLbl.Text = $"وصل للهدف في {_ff.StepsToGoal} خطوة! دلوقتي يرجع للبداية عشان يعرف المتاهة أكتر.";
                // Reaching the goal ends the continuous run, so the learner presses Run again to
                // start the return round.
                _running = false;
                return false;
            case FloodEvent.ReachedStart:
                FloodPhaseLbl.Text = "الجولة 3: جولة السرعة";
                var len = _ff.KnownPathLength;
                StatusLbl.Text = _ff.IsProvenShortest
                    ? $"الخريطة جاهزة. أقصر طريق = {len} خطوة ✔ (مثبت: مفيش طريق أقصر في المتاهة كلها)."
                    : $"الخريطة جاهزة. أقصر طريق معروف = {len} خطوة. ممكن يكون فيه أقصر في حتة لسه ماشافهاش.";
                // The speed run is enabled only when the solver can supply a path.
                SpeedRunBtn.IsEnabled = _ff.SpeedRunPath() != null;
                _running = false;
                return false;
            case FloodEvent.NoPath:
                StatusLbl.Text = "مفيش طريق للهدف: العوائق اللي شافها قافلة كل الطرق. الروبوت وقف.";
                return false;
            default:
                return false;
        }
    }

    /// جولة السرعة: الروبوت بيمشي على أقصر طريق في خريطته من غير ما يستكشف.
    private void OnSpeedRun(object? s, TappedEventArgs e)
    {
        // The pattern binds path only when SpeedRunPath returns a non-null value; otherwise the
        // tap does nothing.
        if (_busy || _ff?.SpeedRunPath() is not { } path) return;
        StopAll();
        _scene.FinalPath = path;
        StartPlayback(path, "جولة السرعة: الروبوت ماشي على أقصر طريق في خريطته، من غير ما يستكشف.");
    }

    /// الطالب بيختار ترتيب من المتوفر، واللعبة بتعيد العرض من الأول.
    private void PickOrder(MazeOrderChip? chip)
    {
        if (chip == null || _busy) return;
        _order = chip.EngineOrder;
        // ResetRun overwrites StatusLbl, so the warning for orders that are not guaranteed must be
        // written after it.
        ResetRun();
        if (!chip.Guaranteed)
            StatusLbl.Text = "الترتيب " + Ltr(chip.Order) + " مش مضمون: ممكن ينسى فرع للأبد حتى من غير جزر. جرّب وشوف.";
    }

    private bool WallStep()
    {
        if (_wf == null) return false;
        var st = _wf.Step();
        _scene.Robot.Sensors = st.Sensors;
        var explorer = _level == CaldeLixLevel.Explorer;
        switch (st.Outcome)
        {
            case FollowOutcome.Moved:
                _scene.Robot.Decision = st.Chosen;
                LightFollow(st.Chosen);
                StatusLbl.Text = explorer ? ExplorerReason(st) : Reason(st);
                PathLbl.Text = _wf.Path.Count == 0 ? "—" : Ltr(ArabicMoves(Moves.Text(_wf.Path)));
                Animate(_scene.Robot, st.X, st.Y, st.Heading, st.ToX, st.ToY, st.ToHeading);
                return true;
            case FollowOutcome.ReachedGoal:
                _scene.Robot.Decision = null;
                SoundService.PlayGentle();
                StatusLbl.Text = explorer
                    ? "وصل للعلم! إيده فضلت على العائق طول الطريق."
                    : $"وصل في {_wf.Steps} خطوة. المسار فيه {_wf.Path.Count(m => m == Move.B)} طريق مسدود — اضغط «اختصر».";
                // Shortening is offered only above the Explorer level and only when the path
                // contains at least one B move to reduce.
                ShortenBtn.IsEnabled = !explorer && _wf.Path.Contains(Move.B);
                ReplayBtn.IsEnabled = false;
                return false;
            case FollowOutcome.Loop:
                _scene.Robot.Decision = null;
                // The loop cells are highlighted so the learner can see the cycle the robot will
                // repeat.
                _scene.LoopCells = _wf.LoopCells;
                StatusLbl.Text = WallFollower.IsGuaranteed(_order)
                    ? "الروبوت رجع لنفس المكان ونفس الاتجاه. إيده ماسكة عائق مش متصل بالهدف، فهيفضل يلف للأبد."
                    : "الروبوت رجع لنفس المكان ونفس الاتجاه، فهيفضل يلف للأبد: الترتيب ده بيسيب فرع ما بيدخلوش.";
                // Suggesting flood fill after a loop is hidden at the Explorer level.
                TryFloodBtn.IsVisible = !explorer;
                return false;
        }
        return false;
    }

    private static string MoveName(Move m) => m switch
    {
        Move.L => "شمال",
        Move.F => "قدّام",
        Move.R => "يمين",
        _ => "ورا",
    };

    private string Reason(FollowStep st)
    {
        var d = st.Sensors;
        // Each sensor flag is shown as 1 or 0 in left, front, right order.
        var sense = $"شمال: {(d.Left ? 1 : 0)} · قدّام: {(d.Front ? 1 : 0)} · يمين: {(d.Right ? 1 : 0)}";
        var act = st.IsDeadEnd ? "طريق مسدود ← ارجع" : "أول مفتوح في ترتيبك ← " + MoveName(st.Chosen);
        return sense + "\n" + act;
    }

    private static string ExplorerReason(FollowStep st) => st.Chosen switch
    {
        Move.L => "العائق اللي على إيده اختفى… يلفّ شمال عشان يفضل ماسكه.",
        Move.F => "إيده على العائق، والطريق قدّامه فاضي: يمشي.",
        Move.R => "عائق قدّامه وعائق على إيده: يلفّ يمين.",
        _ => "طريق مقفول من كل ناحية: يرجع ورا.",
    };

    private async void OnShorten(object? s, TappedEventArgs e)
    {
        // Shortening works only on a run that reached the goal; a looped or unfinished run has
        // nothing to reduce.
        if (_busy || _wf?.Finished != FollowOutcome.ReachedGoal) return;
        StopAll();
        _busy = true;
        ShortenBtn.IsEnabled = false;
        ShowMaze();
        _cts = new CancellationTokenSource();
        // The source is copied to a local so this loop keeps waiting on its own token even if _cts
        // is replaced later.
        var cts = _cts;
        try
        {
            var raw = Moves.Text(_wf.Path);
            var dead = new List<(int X, int Y)>();
            // Each B move is mapped through PathCellIndex to the trail cell where it happened,
            // giving one dead-end marker per B.
            for (var i = 0; i < _wf.Path.Count; i++)
                if (_wf.Path[i] == Move.B) dead.Add(_wf.Trail[_wf.PathCellIndex[i]]);

            var steps = PathShortener.ReduceSteps(raw);
            for (var i = 0; i < steps.Count; i++)
            {
                var st = steps[i];
                var cur = ArabicMoves(st.Before);
                // The three characters at st.Index are bracketed; for a string abcdef with Index 1
                // the label reads a[bcd]ef.
                PathLbl.Text = Ltr(cur.Substring(0, st.Index) + "[" + cur.Substring(st.Index, 3) + "]"
                             + cur.Substring(st.Index + 3));
                StatusLbl.Text = Ltr(ArabicMoves(st.Pattern)) + " ← " + Ltr(ArabicMoves(Moves.Letter(st.Result).ToString()))
                               + ": دخل فرع مسدود ورجع، فاللفّة الحقيقية واحدة بس.";
                // Dead-end markers appear one more with each reduction step, as long as there are
                // markers left to show.
                if (i < dead.Count) { _scene.DeadEnds = dead.Take(i + 1).ToList(); MazeView.Invalidate(); }
                await Task.Delay(1100, cts.Token);
            }
            // After the animation, every dead end is shown, whatever the number of reduction
            // steps.
            _scene.DeadEnds = dead;
            _shortPath = PathShortener.Reduce(raw);
            PathLbl.Text = Ltr(ArabicMoves(_shortPath));
            StatusLbl.Text = $"المسار بعد حذف الطرق المسدودة: {Ltr(ArabicMoves(_shortPath))}. اضغط «امشي تاني».";
            ReplayBtn.IsEnabled = true;
            MazeView.Invalidate();
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    private void OnReplay(object? s, TappedEventArgs e)
    {
        if (_busy || _shortPath == null || _wf == null) return;
        // The short path is first checked against the real maze, and nothing is played if it does
        // not reach the goal.
        var r = PathShortener.Replay(_maze, _shortPath);
        if (!r.Reached) { StatusLbl.Text = "المسار المختصر ما وصلش — حاجة غلط."; return; }
        StopAll();
        var before = _wf.Steps;
        // Cells include the start cell, so steps are one fewer; for example, 5 cells make 4 steps.
        var after = r.Cells.Count - 1;
        // The result is compared with the maze's true shortest length to pick the closing remark.
        var shortest = after == _maze.ShortestPathLength();
        _scene.FinalPath = r.Cells;
        StartPlayback(r.Cells,
            $"الخانات: {Ltr($"{before} → {after}")}" +
            (shortest ? " — وده أقصر طريق في المتاهة." : " — اتشالت الطرق المسدودة، بس اللفّ حوالين الجزيرة لسه فيه."));
    }

    // ------- تشغيل المسار خطوة خطوة -------

    private void StartPlayback(IReadOnlyList<(int X, int Y)> cells, string status)
    {
        // The first cell is the robot's current position, so only the cells after it are queued as
        // moves; cells must not be empty.
        _playback = new Queue<(int, int)>(cells.Skip(1));
        _playPos = cells[0];
        _playHeading = _maze.StartHeading;
        _scene.Robot.Place(_playPos.X, _playPos.Y, _playHeading);
        _scene.Robot.Decision = null;    // تشغيل مسار جاهز: مفيش أمر
        StatusLbl.Text = status;
        _running = true;
        UpdateRunButton();
        ShowMaze();
        // Advance then goes to PlaybackStep, because a non-null _playback comes first in its
        // order.
        Advance();
    }

    private bool PlaybackStep()
    {
        // An empty queue is set back to null so that later Advance calls return to the mode's own
        // engine.
        if (_playback == null || _playback.Count == 0) { _playback = null; SoundService.PlayGentle(); return false; }
        var (x, y) = _playback.Dequeue();
        // The heading is found by matching the next cell against each neighbour offset, so
        // consecutive cells must be adjacent or First throws.
        var to = Enum.GetValues<Dir>().First(d => _playPos.X + MazeGrid.DX(d) == x && _playPos.Y + MazeGrid.DY(d) == y);
        // The sensors are read at the cell being left, before the move.
        _scene.Robot.Sensors = _maze.Sense(_playPos.X, _playPos.Y, _playHeading);
        Animate(_scene.Robot, _playPos.X, _playPos.Y, _playHeading, x, y, to);
        _playPos = (x, y);
        _playHeading = to;
        return true;
    }

    // ------- سُوق بنفسك -------

    /// أزرار السواقة: كل حركة نسبةً لجسم الروبوت.
    private void OnDriveLeft(object? s, TappedEventArgs e) => Drive(Move.L);
    private void OnDriveForward(object? s, TappedEventArgs e) => Drive(Move.F);
    private void OnDriveRight(object? s, TappedEventArgs e) => Drive(Move.R);
    private void OnDriveBack(object? s, TappedEventArgs e) => Drive(Move.B);

    private void Drive(Move m)
    {
        // Driving is blocked while animating, while busy, or during a comparison.
        if (_busy || _tweens.Count > 0 || _cmpRule != null) return;
        if (_drivePos == _maze.Goal) { StatusLbl.Text = "وصلت للهدف! اضغط «من الأول»، أو «متاهة جديدة» عشان تعلّمها حالات أكتر."; return; }

        // The sensors are read before moving, so each example pairs what the robot saw with the
        // move it then made.
        var sensors = _maze.Sense(_drivePos.X, _drivePos.Y, _driveHeading);
        // The move is relative to the robot's body and is turned into an absolute heading here.
        var to = Moves.Apply(_driveHeading, m);
        // A blocked move is rejected before an example is recorded, so the training data never
        // holds a move into a wall.
        if (_maze.HasWall(_drivePos.X, _drivePos.Y, to))
        {
            StatusLbl.Text = "فيه عائق في الاتجاه ده!"; return;
        }
        _examples.Add(new DriveExample(sensors, m));
        var (fx, fy) = _drivePos;
        var fromHeading = _driveHeading;
        _driveHeading = to;
        _drivePos = (fx + MazeGrid.DX(to), fy + MazeGrid.DY(to));
        _driveTrail.Add(_drivePos);
        _scene.Robot.Sensors = sensors;
        _scene.Robot.Decision = m;
        Animate(_scene.Robot, fx, fy, fromHeading, _drivePos.X, _drivePos.Y, _driveHeading);
        EnsureTimer();
        StatusLbl.Text = _drivePos == _maze.Goal
            ? $"وصلت! اتسجّل {_examples.Count} مثال."
            : "مثال جديد: " + Ltr($"{(sensors.Left ? 1 : 0)} {(sensors.Front ? 1 : 0)} {(sensors.Right ? 1 : 0)}") + " ← " + MoveName(m);
        RefreshSituations();
    }

    /// جدول الحالات: لكل حالة، كام مثال اتسجّل، والشبكة بتختار إيه، وهل ده زي القاعدة.
    private void RefreshSituations()
    {
        // The eight slots cover every left/front/right combination, which assumes Sensors.Index
        // falls in 0 to 7.
        var seen = new int[8];
        foreach (var ex in _examples) seen[ex.Sensors.Index]++;
        foreach (var row in Situations)
        {
            row.Count = seen[row.Index];
            if (_net == null) { row.NetText = ""; row.MarkGlyph = ""; continue; }
            var sensors = Sensors.FromIndex(row.Index);
            var move = MazeLearning.Decide(_net, sensors);
            // The confidence is shown as a whole percent using the invariant culture; for example,
            // 0.874 becomes "87".
            var conf = (MazeLearning.Confidence(_net, sensors) * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            row.NetText = $"{ArabicMoves(Moves.Letter(move).ToString())} {conf}%";
            // The mark compares the network's choice with the rule's move for that situation.
            row.MarkGlyph = move == row.Rule ? "\uf00c" : "\uf00d";
        }
        var cases = seen.Count(c => c > 0);
        CoverageLbl.Text = $"شُفت {cases} من 8 حالات · {_examples.Count} مثال";
        CompareBtn.IsEnabled = _net != null;
    }

    // ------- بتتعلّم -------

    private void OnTrain(object? s, TappedEventArgs e)
    {
        if (_busy || _cmpRule != null) return;
        if (_examples.Count == 0) { TrainLbl.Text = "مفيش أمثلة لسه. سوق الروبوت الأول."; return; }

        // Training is refused when the same sensor reading was recorded with different moves, and
        // only the first such conflict is reported.
        var fights = MazeLearning.FindContradictions(_examples);
        if (fights.Count > 0)
        {
            var c = fights[0];
            var code = $"{(c.Sensors.Left ? 1 : 0)} {(c.Sensors.Front ? 1 : 0)} {(c.Sensors.Right ? 1 : 0)}";
            TrainLbl.Text = $"نفس القراءات {Ltr(code)} اتعلّمت بحركتين مختلفتين ({Ltr(ArabicMoves(Moves.Text(c.Moves)))}). "
                          + "الشبكة مش هتقدر ترضي الاتنين — امسح وسوق تاني بنفس القاعدة.";
            return;
        }

        // A new network is built each time, so retraining starts fresh rather than building on the
        // earlier weights.
        _net = MazeLearning.NewNetwork(1);
        var r = MazeLearning.Train(_net, MazeLearning.ToExamples(_examples), 0.5, StepMs, 60);
        _loss.Losses = r.LossHistory;
        LossView.IsVisible = true;
        LossView.Invalidate();
        // RefreshSituations must run before the counts below, because guessedWrong reads the
        // MarkGlyph values it sets.
        RefreshSituations();
        var unseen = Situations.Count(row => row.Count == 0);
        // Wrong guesses are counted only for situations the network never saw an example of.
        var guessedWrong = Situations.Count(row => row.Count == 0 && row.MarkGlyph == "\uf00d");
        TrainLbl.Text = (r.Perfect
                           ? $"اتعلّمت كل الأمثلة في {r.Steps} خطوة تدريب."
                           : $"بعد {r.Steps} خطوة لسه فيه أمثلة غلط.")
                      + (unseen == 0
                           ? " وشافت الحالات الثمانية كلها."
                           : $" فيه {unseen} حالات ماشافتهاش، فبتخمّنها" +
                             (guessedWrong > 0 ? $" — وغلطت في {guessedWrong}. الثقة العالية مش معناها الصح!" : "."));
        _brainNet = true;
        RefreshReal();
    }

    private void OnClearExamples(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        _examples.Clear();
        // Clearing the examples also drops the network, which leaves the compare button disabled
        // after ResetRun.
        _net = null;
        _brainNet = false;     // رجعة للقواعد الجاهزة للمتاهة اللي ظاهرة
        _loss.Losses = Array.Empty<double>();
        LossView.IsVisible = false;
        TrainLbl.Text = "";
        ResetRun();
    }

    /// مبرمَج ومتعلّم في نفس المتاهة جنب بعض، خطوة بخطوة لحد ما يوصل واحد منهم.
    private void OnCompare(object? s, TappedEventArgs e)
    {
        if (_busy || _net == null) return;
        // ResetRun clears the scene first; the two trails below then replace whatever trail it set
        // for the mode.
        ResetRun();
        ShowMaze();
        _cmpRule = new WallFollower(_maze, RuleOrder);
        // Both runners use the same follower engine, one with the rule's fixed order and one whose
        // choices come from the network.
        _cmpNet = new WallFollower(_maze, MazeLearning.NetPolicy(_net));
        _agree = _decisions = 0;
        _scene.Trail = _cmpRule.Trail;
        _scene.LearnedTrail = _cmpNet.Trail;
        _scene.LearnedRobot = new MazeRobotView { Learned = true };
        _scene.LearnedRobot.Place(_maze.Start.X, _maze.Start.Y, _maze.StartHeading);
        StatusLbl.Text = "المبرمَج (أخضر) والمتعلّم (نحاسي) في نفس المتاهة، خطوة بخطوة.";
        _running = true;
        UpdateRunButton();
        // Advance goes to CompareStep from here, because a non-null _cmpRule comes before the
        // mode's own engine.
        Advance();
    }
}
