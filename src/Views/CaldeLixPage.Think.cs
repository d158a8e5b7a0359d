/*
 * Lets the player drive a robot down a corridor in five-step taps, recording each sensor reading
 * together with the chosen action. A decision tree of the slider's depth is then fitted to those
 * records and its rule set is replayed on every track. Driving state lives in _drive, _driver,
 * _drivePath and _driving; a crash or reaching the corridor end stops a drive, and a tree run ends
 * it too, so the next tap starts over. BuildTreeChart lays the fitted tree out as boxes on an
 * absolute layout, and HighlightTree recolors the path the robot's current reading takes through
 * it during playback.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;

namespace CylaRex.Views;

// ثانياً — هتفكر والروبوت يسوق وحده. القاعدة اللي بتتكتب من سواقتك هي نفسها قاعدة الشجرة.
public partial class CaldeLixPage
{
    // بينقل العنصر لتخطيط تاني في مكان معيّن، أو في الآخر لو المكان برّه الحدود.
    private static void Move(View v, Layout to, int index)
    {
        // If the view is already in the target, this returns without reordering, so the index is
        // ignored in that case.
        if (ReferenceEquals(v.Parent, to)) return;
        (v.Parent as Layout)?.Children.Remove(v);
        // An index equal to Count is still inserted, which is the same as appending; a negative
        // index or one beyond Count appends.
        if (index < 0 || index > to.Children.Count)
        {
            to.Children.Add(v);
            return;
        }
        to.Children.Insert(index, v);
    }

    // ---------------- سواقة الروبوت بالأزرار ----------------
    private readonly List<CorridorExample> _drive = new();
    /// <summary>
    /// Set at the first tap of a drive; every later tap in the same drive reuses it until a
    /// crash, the corridor end, a clear or a tree run sets _driving to false.
    /// </summary>
    private ThinkRobot _driver;
    /// <summary>
    /// _driving marks an unfinished drive; _driveAnimating blocks overlapping taps while the five
    /// steps of one tap play out.
    /// </summary>
    private bool _driving, _driveAnimating;
    /// <summary>
    /// Positions visited in the current drive, starting with the track start; drawn as the ghost
    /// trail.
    /// </summary>
    private readonly List<P2> _drivePath = new();

    private void OnThinkDriveLeft(object? s, TappedEventArgs e) => DriveTap(DriveAction.Left);
    private void OnThinkDriveForward(object? s, TappedEventArgs e) => DriveTap(DriveAction.Forward);
    private void OnThinkDriveRight(object? s, TappedEventArgs e) => DriveTap(DriveAction.Right);

    private async void DriveTap(DriveAction a)
    {
        // A tap during a tree run, or during the previous tap's animation, is dropped rather than
        // queued.
        if (_busy || _driveAnimating) return;
        _driveAnimating = true;
        try
        {
            var t = CurrentThinkTrack;
            // With no drive in progress the robot restarts at the track's start position and
            // heading, but _drive keeps the examples from earlier drives.
            if (!_driving)
            {
                (var start, double head) = t.Start;
                _driver = new ThinkRobot(start, head);
                _drivePath.Clear(); _drivePath.Add(start); _driving = true;
            }

            // Marks where this tap's examples begin, so a crash can discard only those.
            int before = _drive.Count;
            // One tap is five steps and five examples, which is why the tree needs 20 examples,
            // that is four full taps.
            for (int step = 0; step < 5; step++)
            {
                // The reading is taken before the step, so each example pairs what the robot
                // sensed with the action it then took.
                _drive.Add(new CorridorExample(_driver!.Sense(t), a));
                _driver!.Step(a);
                _drivePath.Add(_driver.Pos);
                ShowDriver(t);

                // A clearance under 8 counts as a crash, and every example this tap added is
                // removed. For example, with 10 earlier examples, a crash on step 3 removes
                // entries 10 to 12 and leaves 10.
                if (t.Clearance(_driver.Pos) < 8) // خبطنا الحيطة
                {
                    _drive.RemoveRange(before, _drive.Count - before);
                    _driving = false;
                    ThinkStatusLbl.Text = "خبطت! آخر حركة ما اتسجّلتش. الضغطة الجاية بتبدأ من أول الممر، وأمثلتك اللي فاتت محفوظة.";
                    UpdateDriveStatus();
                    return;
                }

                // Being within 4 of the track length counts as finished; the examples from this
                // tap are kept.
                if (t.Progress(_driver!.Pos) >= t.Length - 4) // آخر الممر العريض
                {
                    _driving = false;
                    ThinkStatusLbl.Text = "وصلت لآخر الممر! سوق في ممر تاني كمان، أو خلّيه يكتب قاعدته من سواقتك.";
                    UpdateDriveStatus();
                    return;
                }

                await Task.Delay(40);
                // A clear or a tree run during the delay sets _driving to false, and the tap then
                // stops without touching the status text.
                if (!_driving) return;
            }

            ThinkStatusLbl.Text = "كمّل سواقة…";
            UpdateDriveStatus();
        }
        catch (Exception ex)
        {
            // Failures are logged, and finally still releases the tap lock so later taps are
            // accepted.
            CrashLogger.Write("CaldeLixPage.DriveTap", ex);
        }
        finally
        {
            _driveAnimating = false;
        }
    }

    /// <summary>
    /// Redraws the corridor with the current drive's trail and a single robot marker with its
    /// sensor rays shown.
    /// </summary>
    private void ShowDriver(ThinkTrack t)
    {
        _thinkScene.Track = t;
        // ToList hands the scene a copy, so later appends to _drivePath don't change what it draws
        // until the next call.
        _thinkScene.GhostPaths = new[] { _drivePath.ToList() };
        _thinkScene.GhostCrashed = Array.Empty<bool>();
        _thinkScene.PathLimit = int.MaxValue;
        _thinkScene.Robots = new[] { new ThinkMarker(_driver!.Pos, _driver.Heading, false, ShowRays: true) };
        ThinkView.Invalidate();
    }

    private void UpdateDriveStatus() =>
        ThinkDriveStatusLbl.Text = _drive.Count == 0
            ? "لسه ما سقتش. استخدم الأزرار اللي تحت الممر."
            : $"سجّلت {_drive.Count} لحظة: لف شمال {Count(DriveAction.Left)} · قدّام {Count(DriveAction.Forward)} · لف يمين {Count(DriveAction.Right)}";

    /// <summary>
    /// A linear scan on each call; the status line calls it once per action.
    /// </summary>
    private int Count(DriveAction a) => _drive.Count(e => e.Action == a);
    private void OnThinkDriveClear(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        // Also ends the drive, so the next tap restarts at the track start; a negative _thinkTrack
        // falls back to track 0.
        _drive.Clear(); _driving = false;
        ThinkTreeResult.IsVisible = false;
        UpdateDriveStatus();
        ShowThinkTrack(Math.Max(0, _thinkTrack));
    }

    // السلايدر نقط صحيحة بس؛ كل نقطة بتفتحلك شجرة جديدة.
    private void OnThinkDepthChanged(object? s, ValueChangedEventArgs e)
    {
        // Snaps the slider to whole numbers. Setting Value to the rounded number raises this
        // handler again, and that second call, now within 0.01, writes the label. For example, 2.6
        // becomes 3: the first call returns and the re-entry writes 3.
        int depth = (int)Math.Round(ThinkDepthSlider.Value);
        if (Math.Abs(ThinkDepthSlider.Value - depth) > 0.01) { ThinkDepthSlider.Value = depth; return; }
        ThinkDepthLbl.Text = depth.ToString();
    }

    /// <summary>
    /// Fits the tree on a background thread, shows the rules, chart and per-track results, then
    /// animates the shown track's run while lighting the tree path. _busy is held throughout, and
    /// the tree is undocked in finally whether the run finished, was cancelled or failed.
    /// </summary>
    private async void OnThinkTree(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        // Twenty examples means four full taps without a crash.
        if (_drive.Count < 20)
        {
            ThinkDriveStatusLbl.Text = "سوق شوية الأول: محتاج 20 لحظة على الأقل (يعني 4 ضغطات).";
            await ScrollToAsync(ThinkSceneCard);
            return;
        }
        // A negative track index means no track is shown, so track 0 is shown first to give
        // playback a track to draw on.
        if (_thinkTrack < 0) ShowThinkTrack(0);

        SetBusy(true);
        // A fresh token source per run; cancelling it ends the playback or the closing delay,
        // which lands in the OperationCanceledException catch.
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;
        try
        {
            int depth = (int)Math.Round(ThinkDepthSlider.Value);
            // Fitting reads a copy of the examples, so the list it works on can't change
            // underneath it.
            var data = _drive.ToList();
            (DecisionTree tree, RuleSet rs, List<RunResult> runs) = await Task.Run(() =>
            {
                var tr = DecisionTree.Fit(data, depth);
                var r = tr.ToRuleSet();
                // Every track is simulated with the extracted rule set, so runs lines up index for
                // index with ThinkTrack.All.
                return (tr, r, ThinkTrack.All.Select(t => ThinkSim.Run(t, r.Decide, true)).ToList());
            }, ct);
            // Ends any open drive so the next tap starts from the corridor start.
            _driving = false;

            ShowAiLines(ThinkTreeLines, rs);
            BuildTreeChart(tree);
            ThinkTreeRows.Children.Clear();
            for (int i = 0; i < ThinkTrack.All.Count; i++)
                ThinkTreeRows.Children.Add(ResultRow(ThinkTrack.All[i].NameAr, runs[i]));

            // The first Training.Count results are counted as training tracks, and the last result
            // as the new track.
            int trainOk = runs.Take(ThinkTrack.Training.Count).Count(r => r.Finished);
            bool newOk = runs[^1].Finished;
            double acc = tree.Accuracy(data);
            // Reports Rules.Count + 1 lines, and uses the singular word only when there are no
            // rules.
            List<string> insight =
            [
                $"القاعدة اتفقت مع سواقتك في {Math.Round(acc * 100)}% من اللحظات، وطلعت {rs.Rules.Count + 1} {(rs.Rules.Count == 0 ? "سطر" : "سطور")}. عدّت {trainOk} من {ThinkTrack.Training.Count} ممرات تدريب، و{(newOk ? "عدّت" : "ما عدّتش")} الممر الجديد.",
            ];
            // Depth 2 or less adds an underfitting note, 4 or more an overfitting note, and depth
            // 3 adds neither.
            if (depth <= 2) insight.Add("شجرة قصيرة = قاعدة بسيطة وسهلة تتقري، بس ممكن تكون أبسط من المشكلة نفسها (ده اسمه underfitting).");
            else if (depth >= 4) insight.Add("شجرة عميقة بتقلّد سواقتك بالتفصيل، حتى غلطاتك ولفّاتك الزيادة، وده ممكن يخليها أسوأ في ممر جديد (ده اسمه overfitting). جرّب أعماق مختلفة وقارن.");
            if (trainOk < ThinkTrack.Training.Count) insight.Add("لو فشلت في ممر، سوق فيه هو كمان: الأمثلة بتتجمّع من كل الممرات اللي سقت فيها، والقاعدة بتتعلّم من الكل.");
            ThinkTreeInsightLbl.Text = string.Join("\n\n", insight);
            ThinkTreeResult.IsVisible = true;
            await DockTreeAsync(true);
            await ScrollToAsync(ThinkSceneCard);

            ThinkStatusLbl.Text = "القاعدة اللي اتكتبت من سواقتك بتسوق لوحدها…";
            // Plays back the run for the track on screen; its index into runs is the same as its
            // index into All.
            var shown = runs[Math.Max(0, _thinkTrack)];
            var track = CurrentThinkTrack;
            int lastSig = -1;
            await PlayAsync([(shown.Path, true)], ct, onFrame: r =>
            {
                var ids = tree.PathIds(r.Sense(track));
                // The last id is the leaf reached, and the tree is recolored only when that leaf
                // changes, not on every frame.
                int sig = ids[^1];
                if (sig == lastSig) return;
                lastSig = sig;
                HighlightTree(ids);
            });
            ThinkStatusLbl.Text = Describe(shown, "قاعدته");
            SoundService.PlayGentle();
            CompleteStage("e.think");
            await Task.Delay(1800, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            CrashLogger.Write("CaldeLixPage.OnThinkTree", ex);
        }
        finally
        {
            await DockTreeAsync(false); // بتطلع مع النهاية سواء اتلعب لآخره أو اتوقف
            SetBusy(false);
        }
    }

    // ---------------- الشجرة اللي بتتكتب من السواقة ----------------
    private void BuildTreeChart(DecisionTree tree)
    {
        // أول رسم بيربط تغيير حجم الشاشة، وأي تغيير كبير فيه بيعيد الرسم.
        if (!_chartHooked)
        {
            _chartHooked = true;
            // Hooked once for the page's lifetime. During a run any resize redraws; otherwise only
            // a width change of more than 12 from the last laid-out width does.
            ThinkTreeScroll.SizeChanged += (_, __) =>
            {
                if (_busy || Math.Abs((ThinkTreeScroll.Width > 0 ? ThinkTreeScroll.Width : ThinkTreeCard.Width - 46) - _chartAvail) > 12)
                    ShowThinkTrack(Math.Max(0, _thinkTrack));
            };
        }
        // A different tree drops the old highlight, whose ids belong to the old nodes; redrawing
        // the same tree keeps its lit path.
        if (!ReferenceEquals(_chartTree, tree)) _treeLit = Array.Empty<int>();
        _chartTree = tree;
        _treeFlow = tree.Flow();
        _treeBoxes.Clear();
        ThinkTreeChart.Children.Clear();

        // Columns come from the largest leaf X plus one, and rows from the deepest node plus one.
        int leaves = (int)_treeFlow.Where(n => n.IsLeaf).Max(n => n.X) + 1;
        int levels = _treeFlow.Max(n => n.Depth) + 1;
        // The width falls back from the scroll view, to the card width minus 46, and then to 300
        // when neither has been measured.
        double avail = ThinkTreeScroll.Width > 0 ? ThinkTreeScroll.Width
                     : ThinkTreeCard.Width > 0 ? ThinkTreeCard.Width - 46 : 300;
        _chartAvail = avail;
        // Columns are clamped to between 74 and 124. For example, 300 wide with 5 leaves gives 60,
        // raised to 74, so w is 370 and the chart scrolls. 600 wide with 3 leaves gives 200, cut
        // to 124, so ox = (600 - 372) / 2 = 114 centers it.
        ColW = Math.Clamp(avail / leaves, 74, 124);
        BoxW = ColW - 6;
        double w = Math.Max(leaves * ColW, avail);
        double h = levels * LevelH - 36;
        double ox = (w - leaves * ColW) / 2;

        ThinkTreeChart.WidthRequest = w;
        ThinkTreeChart.HeightRequest = h;
        // The edge view is added first so the boxes added after it sit on top; InputTransparent
        // lets taps pass through it.
        _treeLines = new GraphicsView { Drawable = _treeEdges, InputTransparent = true };
        ThinkTreeChart.Add(_treeLines);
        AbsoluteLayout.SetLayoutBounds(_treeLines, new Rect(0, 0, w, h));
        // The horizontal center of a node's column; HighlightTree recomputes the same formula for
        // the edges.
        double Pos(int id) => ox + _treeFlow[id].X * ColW + ColW / 2;

        foreach (FlowNode n in _treeFlow)
        {
            var center = new Microsoft.Maui.Graphics.Point(Pos(n.Id), n.Depth * LevelH);
            var stack = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center, FlowDirection = FlowDirection.RightToLeft };
            if (n.IsLeaf)
            {
                stack.Add(new Label { Text = ThinkRobot.ActionNamesAr[(int)n.Action], Style = (Style)Application.Current!.Resources["TileTitle"], FontSize = 13.5, HorizontalTextAlignment = TextAlignment.Center });
                stack.Add(new Label { Text = $"{n.Count} لحظة", Style = (Style)Application.Current!.Resources["BodyText"], FontSize = 11, HorizontalTextAlignment = TextAlignment.Center });
            }
            else
            {
                stack.Add(new Label { Text = $"{ThinkRobot.SensorNamesAr[n.Sensor]} أقل من {n.Cm} سم؟", Style = (Style)Application.Current!.Resources["BodyText"], FontSize = ColW < 90 ? 11 : ColW < 110 ? 11.5 : 12.5, LineHeight = 1, TextColor = Token("Silkscreen"), HorizontalTextAlignment = TextAlignment.Center });
            }

            var box = new Border
            {
                BackgroundColor = Token(n.IsLeaf ? "BoardSurface" : "BoardDeep"),
                Stroke = Token("TraceLine"),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = n.IsLeaf ? 18 : 8 }, // الحركة ورقة، والسؤال ملصق ضيق
                Padding = new Thickness(6, 2),
                Content = stack,
            };
            _treeBoxes[n.Id] = box;
            ThinkTreeChart.Add(box);
            // Each box hangs from the top of its level, centered on its column.
            AbsoluteLayout.SetLayoutBounds(box, new Rect(center.X - BoxW / 2, n.Depth * LevelH, BoxW, BoxH));

            if (n.Parent >= 0)
            {
                var badge = new Label { Text = n.YesBranch ? "أيوه" : "لأ", Style = (Style)Application.Current!.Resources["BodyText"], FontSize = 11, TextColor = Token("SilkscreenDim"), HorizontalTextAlignment = n.YesBranch ? TextAlignment.Start : TextAlignment.End };
                ThinkTreeChart.Add(badge);
                // Yes labels sit just right of the child's center and no labels end just left of
                // it, in the 18 units above the box.
                double bx = n.YesBranch ? center.X + 4 : center.X - 44;
                AbsoluteLayout.SetLayoutBounds(badge, new Rect(bx, n.Depth * LevelH - 18, 40, 18));
            }
        }

        // Reapplies the kept highlight to the new boxes, which also rebuilds the edge list.
        HighlightTree(_treeLit);
        double rootX = ox + _treeFlow[0].X * ColW + ColW / 2;
        // When the chart is wider than the view, it scrolls so the root lands about 120 in from
        // the left edge; this is dispatched so it runs after the current handler returns.
        if (w > avail) Dispatcher.Dispatch(() => ThinkTreeScroll.ScrollToAsync(rootX - 120, 0, false));
    }

    // المسار اللي بيعدي خلاله الروبوت بيتلون في الشجرة، زي ما الخطوط بتتلون في القاعدة.
    private void HighlightTree(IReadOnlyList<int> ids)
    {
        // Nothing has been built yet, and in that case the ids are not stored either.
        if (_treeLines is null) return;
        _treeLit = ids;
        var path = ids.ToHashSet();
        foreach ((int id, Border box) in _treeBoxes)
        {
            box.Stroke = Token(path.Contains(id) ? "Teal" : "TraceLine");
            box.StrokeThickness = path.Contains(id) ? 2 : 1;
        }
        int leaves = (int)_treeFlow.Where(n => n.IsLeaf).Max(n => n.X) + 1;
        // Gives the same origin as BuildTreeChart, because WidthRequest holds the w set there.
        double ox = (ThinkTreeChart.WidthRequest - leaves * ColW) / 2;
        double Pos(int i) => ox + _treeFlow[i].X * ColW + ColW / 2;
        // Each edge runs from the bottom of the parent box to the top of the child, and is lit
        // when the child is on the path.
        _treeEdges.Edges = _treeFlow.Where(n => n.Parent >= 0)
            .Select(n => (new PointF((float)Pos(n.Parent), (float)(_treeFlow[n.Parent].Depth * LevelH + BoxH)), new PointF((float)Pos(n.Id), (float)(n.Depth * LevelH)), path.Contains(n.Id))).ToList();
        _treeLines.Invalidate();
    }

    /// <summary>
    /// Toggles the tab switches, the drive buttons, the tree button, the clear button and the depth
    /// slider together for a run.
    /// </summary>
    private void SetEngThinkBusy(bool busy)
    {
        foreach (View c in new View[] { EngThinkTab, EngSignTab, ThinkDriveLeftBtn, ThinkDriveFwdBtn,
            ThinkDriveRightBtn, ThinkTreeBtn, ThinkDriveClearBtn, ThinkDepthSlider })
            c.IsEnabled = !busy;
    }
}
