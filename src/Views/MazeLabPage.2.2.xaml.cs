/*
 * Runs the maze lab page's step loop for three modes: a flood-fill explorer, a wall follower using
 * a chosen move order, and a robot driven by hand whose moves become training examples for a small
 * network. Run, Step and the replay buttons all go through Advance. Advance takes one step from
 * the first source that applies, in this order: queued playback, then the rule-versus-network
 * comparison, then the current mode. While running, it chains the next step through _afterTweens.
 * ResetRun rebuilds the shared scene, the buttons and the mode's engine. OnShorten and OnReplay
 * turn a finished wall-follower path into a reduced path, which StartPlayback animates.
 */
using Microsoft.Maui.Controls;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Maze;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class MazeLabPage : ContentPage
{
    // ---------- إعادة ضبط ----------

    private void ResetRun()
    {
        // Stopping and dropping pending tweens and their continuation first keeps an earlier step
        // from resuming against the scene being cleared below.
        StopAll();
        _tweens.Clear();
        _afterTweens = null;

        // Every overlay is emptied here, and each mode below reinstalls only what it draws: Flood
        // sets Map and Trail, Net sets only Trail.
        _scene.Map = null;
        _scene.LearnedRobot = null;
        _scene.Trail = [];
        _scene.LearnedTrail = [];
        _scene.FinalPath = [];
        _scene.DeadEnds = [];
        _scene.LoopCells = [];
        _scene.Highlight = null;
        _scene.SonarPhase = -1;

        // The robot starts at the maze start with sensors read from that pose, so the first frame
        // shows real readings before any step.
        _scene.Robot.Place(_maze.Start.X, _maze.Start.Y, _maze.StartHeading);
        _scene.Robot.Decision = null;
        _scene.Robot.Hand = _level == CaldeLixLevel.Explorer;
        _scene.Robot.Sensors = _maze.Sense(_maze.Start.X, _maze.Start.Y,
                                           _maze.StartHeading);

        // The shortened path and the follow-up buttons belong to a finished run of the previous
        // engine, so they are cleared together.
        _shortPath = null;
        ShortenBtn.IsEnabled = false;
        ReplayBtn.IsEnabled = false;
        TryFloodBtn.IsVisible = false;
        SpeedRunBtn.IsEnabled = false;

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
                // Each reset builds a fresh follower with the current _order, and the chip loop
                // re-marks the selection to match it, since PickOrder may have just changed
                // _order.
                _wf = new WallFollower(_maze, _order);
                BuildFollowFlow();
                _scene.Trail = _wf.Trail;
                foreach (var c in Orders) c.Selected = c.EngineOrder == _order;
                WallIntroLbl.Text = _level == CaldeLixLevel.Explorer
                    ? "الروبوت حاطط إيده الشمال على العائق، ومش بيشيله أبدًا. هل هيوصل للعلم؟"
                    : "عند كل خانة الروبوت بياخد أول اتجاه مفتوح في ترتيبك. ترتيب LSRB = اليد الشمال.";
                PathLbl.Text = "—";
                StatusLbl.Text = _level == CaldeLixLevel.Explorer
                    ? "اضغط «شغّل» وتفرّج."
                    : "الترتيب: " + Ltr(Ui(_order)) + ". اضغط «خطوة» أو «شغّل».";
                break;

            case Mode.Net:
                // Net mode has no engine: the page tracks position, heading and trail itself, and
                // the trail is seeded with the start cell because Drive appends only the cells it
                // moves into.
                _drivePos = _maze.Start;
                _driveHeading = _maze.StartHeading;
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

    // ---------- أزرار الحركة ----------

    private void UpdateRunButton()
    {
        RunGlyph.Text = _running ? "\uF04C" : "\uF04B";
        RunLbl.Text = _running ? "وقّف" : "شغّل";
    }

    private void OnRunClicked(object? sender, TappedEventArgs e)
    {
        // A click while running acts as a stop instead of a start.
        if (_busy || _editing) return;
        if (_running) { StopAll(); return; }
        _running = true;
        UpdateRunButton();
        ShowMaze();
        // Advance is called directly only when nothing is animating, so a new step never starts on
        // top of a moving robot.
        if (_tweens.Count == 0) Advance();
    }

    /// <summary>ينقل الصفحة لأول ما الروبوت يتحرك، عشان يشوف المتاهة.</summary>
    private async void ShowMaze()
    {
        // Because the method is async void, an exception escaping here would reach no caller, so
        // scroll failures are caught and logged.
        try { await MainScroll.ScrollToAsync(SceneCard, ScrollToPosition.Start, true); }
        catch (System.Exception ex) { CrashLogger.Write(nameof(MazeLabPage) + "." + nameof(ShowMaze), ex); }
    }

    private void OnStepClicked(object? sender, TappedEventArgs e)
    {
        // Stepping is refused while running or while tweens are pending, so manual steps cannot
        // overlap an animation or the run loop.
        if (_busy || _editing || _running || _tweens.Count > 0) return;
        Advance();
    }

    private void OnResetClicked(object? sender, TappedEventArgs e)
    {
        // Reset is allowed mid-run but not while _busy, which OnShorten holds during its paced
        // animation.
        if (_busy) return;
        ResetRun();
    }

    private void Advance()
    {
        // The step source is chosen by priority. Active playback wins, then a running comparison,
        // then the mode. Net mode yields false because its moves come only from the drive buttons.
        bool ok = _playback != null ? PlaybackStep()
                : _cmpRule != null  ? CompareStep()
                : _mode switch
                {
                    Mode.Flood => FloodStep(),
                    Mode.Wall => WallStep(),
                   _ => false,
                };
        // False means the source finished, paused at a phase boundary, or is stuck, so the loop
        // stops and the button reverts.
        if (!ok)
        {
            _running = false;
            UpdateRunButton();
        }

        // The continuation re-advances only while _running is still set. It is dropped when this
        // step queued no tweens, so nothing fires later.
        _afterTweens = () => { if (_running) Advance(); };
        if (_tweens.Count == 0) _afterTweens = null;

        EnsureTimer();
        MazeView.Invalidate();
    }

    // ---------- الفيض ----------

    private bool FloodStep()
    {
        if (_ff == null) return false;
        var r = _ff.Step();
        _scene.Robot.Sensors   = r.Sensors;
        // A decision arrow is shown only when the robot actually moved.
        _scene.Robot.Decision  = r.Event == FloodEvent.Moved ? r.Chosen : null;

        switch (r.Event)
        {
            case FloodEvent.Moved:
                _flowFlood?.Light(("f2", r.NewWalls > 0), ("f3", null), ("f4", false));
                // The current cell's number is shown as the chosen neighbour's distance plus one.
                // For example, if Distances at the target is 4, the label reads 5, then the
                // smaller neighbour's move.
                StatusLbl.Text = $"عوائق جديدة: {r.NewWalls} · أرقام اتغيّرت: {r.ChangedCells}\n" +
                                 $"رقم خانتي {_ff.Distances[r.ToX, r.ToY] + 1} ← رحت للجار اللي رقمه أصغر ({MoveName(r.Chosen)})";
                Animate(_scene.Robot, r.X, r.Y, r.Heading, r.ToX, r.ToY, r.ToHeading);
                // The total counts both legs: steps to the goal plus steps back.
                FloodInfoLbl.Text = $"خطوات: {_ff.StepsToGoal + _ff.StepsBack} · عوائق اتشافت: {_ff.KnownInnerWalls}";
                return true;

            // Reaching the goal returns false and clears _running, so the run pauses between
            // rounds. The next Run or Step continues with the return leg.
            case FloodEvent.ArrivedGoal:
                _flowFlood?.Light(("f4", true));
                SoundService.PlayGentle();
                FloodPhaseLbl.Text = "الجولة 2: رجوع للبداية وهو بيستكشف";
                StatusLbl.Text     = $"وصل للهدف في {_ff.StepsToGoal} خطوة! دلوقتي يرجع للبداية عشان يعرف المتاهة أكتر.";
                _running = false;
                return false;

            case FloodEvent.ArrivedStart:
                FloodPhaseLbl.Text = "الجولة 3: جولة السرعة";
                int len = _ff.KnownPathLength;
                // IsProvenShortest picks between a proven-shortest message and one warning that an
                // unexplored area may hold a shorter route.
                StatusLbl.Text = _ff.IsProvenShortest
                    ? $"الخريطة جاهزة. أقصر طريق = {len} خطوة ✔ (مثبت: مفيش طريق أقصر في المتاهة كلها)."
                    : $"الخريطة جاهزة. أقصر طريق معروف = {len} خطوة. ممكن يكون فيه أقصر في حتة لسه ماشافهاش.";
                // The speed run is offered only when the solver can produce a path from its map.
                SpeedRunBtn.IsEnabled = _ff.SpeedRunPath() != null;
                _running = false;
                return false;

            // NoPath leaves _running to Advance, which clears it because this returns false.
            case FloodEvent.NoPath:
                StatusLbl.Text = "مفيش طريق للهدف: العوائق اللي شافها قافلة كل الطرق. الروبوت وقف.";
                return false;
        }
        return false;
    }

    private void OnSpeedRun(object? sender, TappedEventArgs e)
    {
        if (_busy) return;
        var path = _ff?.SpeedRunPath();
        if (path == null) return;
        StopAll();
        // The speed-run path doubles as the FinalPath overlay, so the route stays drawn while
        // playback follows it.
        _scene.FinalPath = path;
        StartPlayback(path, "جولة السرعة: الروبوت ماشي على أقصر طريق في خريطته، من غير ما يستكشف.");
    }

    // ---------- الحائط ----------

    private void PickOrder(MazeOrderChip? chip)
    {
        if (chip == null || _busy) return;
        _order = chip.EngineOrder;
        ResetRun();
        // This status is written after ResetRun because ResetRun overwrites StatusLbl. A
        // non-guaranteed order gets the warning in its place.
        if (!chip.Guaranteed)
            StatusLbl.Text = "الترتيب " + Ltr(chip.Order) + " مش مضمون: ممكن ينسى فرع للأبد حتى من غير جزر. جرّب وشوف.";
    }

    private bool WallStep()
    {
        if (_wf == null) return false;
        var r = _wf.Step();
        _scene.Robot.Sensors = r.Sensors;

        bool explorer = _level == CaldeLixLevel.Explorer;
        switch (r.Outcome)
        {
            case FollowOutcome.Moved:
                _scene.Robot.Decision = r.Chosen;
                LightFollow(r.Chosen);
                StatusLbl.Text = explorer ? ExplorerReason(r) : Reason(r);
                // The label shows every move taken so far, or a dash before the first move.
                PathLbl.Text = _wf.Path.Count == 0 ? "—" : Ltr(Ui(Moves.Text(_wf.Path)));
                Animate(_scene.Robot, r.X, r.Y, r.Heading, r.ToX, r.ToY, r.ToHeading);
                return true;

            case FollowOutcome.ReachedGoal:
                _scene.Robot.Decision = null;
                SoundService.PlayGentle();
                StatusLbl.Text = explorer
                    ? "وصل للعلم! إيده فضلت على العائق طول الطريق."
                    : $"وصل في {_wf.Steps} خطوة. المسار فيه {_wf.Path.Count(m => m == Move.B)} طريق مسدود — اضغط «اختصر».";
                // Shortening is offered only above Explorer level and only if the path holds at
                // least one B, since there is nothing to reduce otherwise.
                ShortenBtn.IsEnabled = !explorer && _wf.Path.Contains(Move.B);
                ReplayBtn.IsEnabled = false;
                return false;

            case FollowOutcome.Loop:
                _scene.Robot.Decision = null;
                // On a loop, the repeated cells are highlighted. IsGuaranteed decides whether to
                // blame an island around the goal or an order that skips branches.
                _scene.LoopCells = _wf.LoopCells;
                StatusLbl.Text = WallFollower.IsGuaranteed(_order)
                    ? "الروبوت رجع لنفس المكان ونفس الاتجاه. إيده ماسكة عائق مش متصل بالهدف، فهيفضل يلف للأبد."
                    : "الروبوت رجع لنفس المكان ونفس الاتجاه، فهيفضل يلف للأبد: الترتيب ده بيسيب فرع ما بيدخلوش.";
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
        var s = st.Sensors;
        // Shows the three relative sensor readings, each formatted by cau, above the chosen
        // action.
        string view = $"شمال: {cau(s.Left)} · قدّام: {cau(s.Front)} · يمين: {cau(s.Right)}";
        string what = st.IsDeadEnd
            ? "طريق مسدود ← ارجع"
            : "أول مفتوح في ترتيبك ← " + MoveName(st.Chosen);
        return view + "\n" + what;
    }

    /// <summary>
    /// The explorer explanation is chosen from the move alone, without looking at the sensors.
    /// </summary>
    private static string ExplorerReason(FollowStep st) => st.Chosen switch
    {
        Move.L => "العائق اللي على إيده اختفى… يلفّ شمال عشان يفضل ماسكه.",
        Move.F => "إيده على العائق، والطريق قدّامه فاضي: يمشي.",
        Move.R => "عائق قدّامه وعائق على إيده: يلفّ يمين.",
       _ => "طريق مقفول من كل ناحية: يرجع ورا.",
    };

    /// <summary>تقصير بالتحريك: الروبوت يروح ويرجع، وبعدين المسار.</summary>
    private async void OnShorten(object? sender, TappedEventArgs e)
    {
        // Shortening only runs after a follower has reached the goal. _busy then blocks the other
        // handlers until the finally block clears it.
        if (_busy || _wf == null || _wf.Finished != FollowOutcome.ReachedGoal) return;
        StopAll();
        _busy = true;
        ShortenBtn.IsEnabled = false;
        ShowMaze();
        // The token is kept in _cts so the run can be cancelled elsewhere. The local copy ties
        // this loop to its own token even if _cts is replaced.
        var cts = _cts = new CancellationTokenSource();
        try
        {
            string raw = Moves.Text(_wf.Path);

            // For each B move, PathCellIndex maps the move's position in Path to an index in
            // Trail, giving the cell where the robot turned back.
            var dead = new List<(int X, int Y)>();
            for (int i = 0; i < _wf.Path.Count; i++)
                if (_wf.Path[i] == Move.B) dead.Add(_wf.Trail[_wf.PathCellIndex[i]]);

            var steps = PathShortener.ReduceSteps(raw);
            for (int i = 0; i < steps.Count; i++)
            {
                var st = steps[i];
                // The text is split around the three-letter window at Index. For a six-letter
                // string with Index 2, this gives letters 0–1, then letters 2–4 in brackets, then
                // letter 5.
                string before = Ui(st.Before);
                string prefix = before.Substring(0, st.Index);
                string pat    = before.Substring(st.Index, 3);
                string suffix = before.Substring(st.Index + 3);
                PathLbl.Text = Ltr(prefix + "[" + pat + "]" + suffix);

                StatusLbl.Text = Ltr(Ui(st.Pattern)) + " ← " + Ltr(Ui(Moves.Letter(st.Result).ToString())) +
                                 ": دخل فرع مسدود ورجع، فاللفّة الحقيقية واحدة بس.";

                // Reduction steps and dead-end cells are counted separately, so dead ends are
                // revealed one per step only while cells remain.
                if (i < dead.Count)
                {
                    _scene.DeadEnds = dead.Take(i + 1).ToList();
                    MazeView.Invalidate();
                }
                // Cancelling the token ends this delay with OperationCanceledException, which the
                // catch below swallows.
                await Task.Delay(1100, cts.Token);
            }
            // After the loop, every dead-end cell is shown, even when there were fewer reduction
            // steps than dead ends.
            _scene.DeadEnds = dead;

            // The final path comes from a direct Reduce call, not from the last animated step.
            _shortPath = PathShortener.Reduce(raw);
            PathLbl.Text = Ltr(Ui(_shortPath));
            StatusLbl.Text = "المسار بعد حذف الطرق المسدودة: " + Ltr(Ui(_shortPath)) + ". اضغط «امشي تاني».";
            ReplayBtn.IsEnabled = true;
            MazeView.Invalidate();
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    private void OnReplay(object? sender, TappedEventArgs e)
    {
        if (_busy || _shortPath == null || _wf == null) return;
        // The reduced path is replayed on the maze first, and is only animated if it actually
        // reaches the goal.
        var rr = PathShortener.Replay(_maze, _shortPath);
        if (!rr.Reached)
        {
            StatusLbl.Text = "المسار المختصر ما وصلش — حاجة غلط.";
            return;
        }
        StopAll();
        int before = _wf.Steps;
        // Cells include the start cell, so the move count is one less. For example, 9 cells give 8
        // steps.
        int after = rr.Cells.Count - 1;
        // Matching the maze's shortest length selects the shortest-route message. Otherwise, the
        // detour around an island is reported.
        bool shortest = after == _maze.ShortestPathLength();

        _scene.FinalPath = rr.Cells;
        StartPlayback(rr.Cells,
            "الخانات: " + Ltr($"{before} → {after}") +
            (shortest ? " — وده أقصر طريق في المتاهة." : " — اتشالت الطرق المسدودة، بس اللفّ حوالين الجزيرة لسه فيه."));
    }

    private void StartPlayback(IReadOnlyList<(int X, int Y)> cells, string status)
    {
        // The first cell is the robot's current position, so the queue holds only the cells still
        // to move into.
        _playback  = new Queue<(int X, int Y)>(cells.Skip(1));
        _playPos   = cells[0];
        // Playback always begins facing the maze's start heading, matching the pose it is placed
        // in.
        _playHeading = _maze.StartHeading;
        _scene.Robot.Place(_playPos.X, _playPos.Y, _playHeading);
        _scene.Robot.Decision = null;
        StatusLbl.Text   = status;
        _running         = true;
        UpdateRunButton();
        ShowMaze();

        // Advance runs the first step, and playback takes priority there over comparison and mode.
        Advance();
    }

    private bool PlaybackStep()
    {
        // An empty or missing queue ends playback. Nulling it lets Advance fall back to the other
        // sources afterwards.
        if (_playback == null || _playback.Count == 0) { _playback = null; SoundService.PlayGentle(); return false; }
        var next = _playback.Dequeue();

        // The new heading is the direction whose offset maps the current cell onto the next one.
        // Cells must be adjacent, since First throws when no direction matches.
        Dir heading = Enum.GetValues<Dir>().First(d =>
            _playPos.X + MazeGrid.DX(d) == next.X && _playPos.Y + MazeGrid.DY(d) == next.Y);

        // Sensors are read at the pose before the move, as in the other step methods.
        _scene.Robot.Sensors = _maze.Sense(_playPos.X, _playPos.Y, _playHeading);
        Animate(_scene.Robot, _playPos.X, _playPos.Y, _playHeading, next.X, next.Y, heading);
        _playPos = next;
        _playHeading = heading;
        return true;
    }

    // ---------- الشبكة ----------

    private void OnDriveLeft(object? sender, TappedEventArgs e) => Drive(Move.L);
    private void OnDriveForward(object? sender, TappedEventArgs e) => Drive(Move.F);
    private void OnDriveRight(object? sender, TappedEventArgs e) => Drive(Move.R);
    private void OnDriveBack(object? sender, TappedEventArgs e) => Drive(Move.B);

    private void Drive(Move m)
    {
        // Manual driving is refused while animating or while a comparison runs.
        if (_busy || _tweens.Count > 0 || _cmpRule != null) return;
        var (x, y) = _drivePos;
        // At the goal, no further moves are accepted, so no examples are recorded past it.
        if (x == _maze.Goal.X && y == _maze.Goal.Y)
        {
            StatusLbl.Text = "وصلت للهدف! اضغط «من الأول»، أو «متاهة جديدة» عشان تعلّمها حالات أكتر.";
            return;
        }
        // The readings are captured before moving, relative to the current heading, and paired
        // with the relative move as one example.
        var sensors = _maze.Sense(_drivePos.X, _drivePos.Y, _driveHeading);
        Dir absolute = Moves.Apply(_driveHeading, m);
        // A blocked move is rejected before anything is recorded, so the examples hold only legal
        // moves.
        if (_maze.HasWall(_drivePos.X, _drivePos.Y, absolute))
        {
            StatusLbl.Text = "فيه عائق في الاتجاه ده!";
            return;
        }

        _examples.Add(new DriveExample(sensors, m));
        var from = _drivePos;
        var fromH = _driveHeading;
        // The heading becomes the absolute direction of the move, so a turn also leaves the robot
        // facing the new way.
        _driveHeading = absolute;
        _drivePos = (_drivePos.X + MazeGrid.DX(absolute), _drivePos.Y + MazeGrid.DY(absolute));
        _driveTrail.Add(_drivePos);

        _scene.Robot.Sensors  = sensors;
        _scene.Robot.Decision = m;
        Animate(_scene.Robot, from.X, from.Y, fromH, _drivePos.X, _drivePos.Y, _driveHeading);
        EnsureTimer();
        StatusLbl.Text = _drivePos.X == _maze.Goal.X && _drivePos.Y == _maze.Goal.Y
            ? $"وصلت! اتسجّل {_examples.Count} مثال."
            : "مثال جديد: " + Ltr($"{(sensors.Left ? 1 : 0)} {(sensors.Front ? 1 : 0)} {(sensors.Right ? 1 : 0)}") +
              " ← " + MoveName(m);
        RefreshSituations();
    }

    private void RefreshSituations()
    {
        // Three binary sensors give eight combinations. Sensors.Index selects the counter for each
        // example.
        var counts = new int[8];
        foreach (var ex in _examples) counts[ex.Sensors.Index]++;

        foreach (var row in Situations)
        {
            row.Count = counts[row.Index];
            // Before training, the network columns are left blank.
            if (_net == null)
            {
                row.NetText = "";
                row.MarkGlyph = "";
                continue;
            }
            var s = Sensors.FromIndex(row.Index);
            // For each situation, the network's choice and confidence are shown, and the mark
            // compares that choice with the row's Rule.
            Move net = MazeLearning.Decide(_net, s);
            row.NetText  = Ui(Moves.Letter(net).ToString()) + " " +
                           (MazeLearning.Confidence(_net, s) * 100).ToString("0",
                               System.Globalization.CultureInfo.InvariantCulture) + "%";
            row.MarkGlyph = net == row.Rule ? "\uF00C" : "\uF00D"; // ✓ / ✗
        }

        int seen = counts.Count(c => c > 0);
        CoverageLbl.Text = $"شُفت {seen} من 8 حالات · {_examples.Count} مثال";
        CompareBtn.IsEnabled = _net != null;
    }

    private void OnTrain(object? sender, TappedEventArgs e)
    {
        if (_busy || _cmpRule != null) return;
        if (_examples.Count == 0) { TrainLbl.Text = "مفيش أمثلة لسه. سوق الروبوت الأول."; return; }

        // Identical readings paired with different moves cannot all be learned, so training stops
        // and only the first conflict is reported.
        var contradictions = MazeLearning.FindContradictions(_examples);
        if (contradictions.Count > 0)
        {
            var (s, moves) = contradictions[0];
            string view = $"{(s.Left ? 1 : 0)} {(s.Front ? 1 : 0)} {(s.Right ? 1 : 0)}";
            TrainLbl.Text = $"نفس القراءات {Ltr(view)} اتعلّمت بحركتين مختلفتين ({Ltr(Ui(Moves.Text(moves)))}). " +
                            "الشبكة مش هتقدر ترضي الاتنين — امسح وسوق تاني بنفس القاعدة.";
            return;
        }

        // Each training starts from a new network with seed 1. The batch size equals the example
        // count, so every step uses all examples, for at most 60 steps.
        _net = MazeLearning.NewNetwork(seed: 1);
        var result = MazeLearning.Train(_net, MazeLearning.ToExamples(_examples),
                                        learningRate: 0.5, batchSize: _examples.Count, maxSteps: 60);
        _loss.Losses = result.LossHistory;
        LossView.IsVisible = true;
        LossView.Invalidate();
        RefreshSituations();

        int unseen = Situations.Count(row => row.Count == 0);
        // This counts situations that were never driven and whose guess disagrees with the rule,
        // which feeds the warning that high confidence is not correctness.
        int wrong = Situations.Count(row => row.Count == 0 && row.MarkGlyph == "\uF00D");

        TrainLbl.Text =
            (result.Perfect
                ? $"اتعلّمت كل الأمثلة في {result.Steps} خطوة تدريب."
                : $"بعد {result.Steps} خطوة لسه فيه أمثلة غلط.") +
            (unseen == 0
                ? " وشافت الحالات الثمانية كلها."
                : $" فيه {unseen} حالات ماشافتهاش، فبتخمّنها" +
                  (wrong > 0 ? $" — وغلطت في {wrong}. الثقة العالية مش معناها الصح!" : "."));
        _brainNet = true;
        RefreshReal();
    }

    private void OnClearExamples(object? sender, TappedEventArgs e)
    {
        if (_busy) return;
        _examples.Clear();
        // The network is discarded with the examples it was trained on, which also disables
        // Compare on the next refresh.
        _net = null;
        _brainNet = false;
        _loss.Losses = [];
        LossView.IsVisible = false;
        TrainLbl.Text = "";
        ResetRun();
    }

    // ---------- المقارنة ----------

    private void OnCompare(object? sender, TappedEventArgs e)
    {
        if (_busy || _net == null) return;
        // The scene is reset first. Then two followers share the maze: one uses the rule order and
        // one asks the trained network, each with its own trail and robot view.
        ResetRun();
        ShowMaze();
        _cmpRule = new WallFollower(_maze, RuleOrder);
        _cmpNet  = new WallFollower(_maze, MazeLearning.NetPolicy(_net));
        // The agreement counters start at zero for every comparison.
        _agree = _decisions = 0;
        _scene.Trail        = _cmpRule.Trail;
        _scene.LearnedTrail = _cmpNet.Trail;
        _scene.LearnedRobot = new MazeRobotView { Learned = true };
        _scene.LearnedRobot.Place(_maze.Start.X, _maze.Start.Y, _maze.StartHeading);
        StatusLbl.Text = "المبرمَج (أخضر) والمتعلّم (نحاسي) في نفس المتاهة، خطوة بخطوة.";
        // The comparison starts running immediately, and Advance gives it priority over the mode's
        // own stepper.
        _running = true;
        UpdateRunButton();
        Advance();
    }
}
