/*
 * Runs learner block programs on a virtual robot and keeps the page in step with the run. The
 * constructor wires a SimulationEngine to a RobotBridge and an ArenaController. It swaps the XAML
 * arena canvas for a 2D ArenaCanvasView, stacks a 3D web view in the same grid cell, and seeds the
 * block list. OnRun turns the ordered blocks into instructions and awaits the engine, while the
 * engine's OnVisualStep callback steps physics and batches HUD and goal checks onto the main
 * thread through pending flags. RUN, STEP and STOP share _running, _stepRunning and the engine's
 * pause state, and a 120 ms timer keeps the toolbar and executing-block highlight matched to that
 * state.
 */
using CylaRex.Models.Robot;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Services;
using CylaRex.Canvas.Robot;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace CylaRex.Views;
public partial class RobotSimulationPage : ContentPage
{
    /// <summary>
    /// Chooses the highlight path: true sends highlights to the Blockly view, false tints the
    /// native block borders.
    /// </summary>
    bool _useBlockly = Microsoft.Maui.Storage.Preferences.Default.Get("blockly_editor", true);
    /// <summary>
    /// LocalGoalJudging treats only "countdown" and "playing" as maze-judged; every other value
    /// keeps goal judging on this page.
    /// </summary>
    string _mazeState = "";
    readonly SimulationEngine _engine = new();
    readonly List<CodeBlock> _blocks = new();
    /// <summary>
    /// Filled from the constructor's elseAdded only when the import holds at least one non-WhenRun
    /// block.
    /// </summary>
    readonly HashSet<string> _elseAdded = new();
    /// <summary>
    /// HighlightBlock and ClearHighlight use this set when restoring a border: a selected block
    /// gets its 2-wide stroke back instead of none.
    /// </summary>
    readonly HashSet<string> _selectedIds = new(); // العناصر المحدَّدة (بالضغط)
    /// <summary>
    /// Block id to its shell border; highlight code silently skips ids that have no entry here.
    /// </summary>
    readonly Dictionary<string, Border> _shellBorders = new();
    readonly Dictionary<string, Border> _selectBorders = new(); // مربع التلوين لكل كتلة
    int _addBlockIndex = -1; // كتلة الزائد اللي مفتوحة
    /// <summary>
    /// Keyed by the List instance itself; List does not override Equals, so lookups need the same
    /// list object, not an equal copy.
    /// </summary>
    readonly Dictionary<List<CodeBlock>, VerticalStackLayout> _childContainerViews = new();
    /// <summary>
    /// Block id to the view HighlightBlock scrolls into the centre of BlocksScroll.
    /// </summary>
    readonly Dictionary<string, View> _wrapperViews = new();
    string _serialOutputText = "";
    readonly List<Action> _varPickerRefills = new(); // قوائم منسدلة تتجدّد مع المتغيّرات
    string _exportedCode = "";

    /// <summary>
    /// Order matters here: the bridge and its virtual circuit come first, then the arena, then the
    /// views and blocks.
    /// </summary>
    public RobotSimulationPage(RobotConfig config, Challenge? challenge = null,
        List<CodeBlock>? importedBlocks = null, List<string>? elseAdded = null, string? circuitScreenshotPath = null, string? builderScreenshotPath = null, int circuitScore = 0, int builderScore = 0, Arena? sandboxArena = null)
    {
        InitializeComponent();
        _config = config;
        _challenge = challenge;

        ZoomHelper.Attach(CircuitRefPanel, CircuitRefImg);
        ZoomHelper.Attach(ScreenshotPanel, ScreenshotImg);

        // Bridge must exist before arena setup — hardware loaded here
        _bridge = new RobotBridge(_engine, config);
        _bridge.SetupVirtualCircuit();

        // A sandboxArena wins over the challenge's arena; with neither, the "empty_small" arena is
        // loaded.
        _arena = sandboxArena ?? (challenge != null
            ? ChallengeLibrary.GetArena(challenge.ArenaId)
            : ChallengeLibrary.GetArena("empty_small"));
        _arenaCtrl = new ArenaController();
        _arenaCtrl.LoadArena(_arena, config);

        // الحلبة الجديدة — صنف الرسم الثابت (مفصول عن ArenaController). 2D أولًا؛
        // تظهر بدل ArenaCanvas في الخلية نفسها ويتحدّث العرضان من نفس الحالة.
        var arenaView = new CylaRex.Canvas.Robot.ArenaCanvasView
            { BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent };
        _arenaView = arenaView;
        var host = MainArea;
        // ArenaCanvas must already be a child of MainArea; removing and inserting at the same
        // index puts the new view in its exact slot.
        int at = host.Children.IndexOf(ArenaCanvas);
        host.Children.RemoveAt(at);
        host.Children.Insert(at, arenaView);
        Grid.SetColumn(arenaView, 1);
        arenaView.Attach(_arenaCtrl);
        // The 3D view and its chips are inserted right after arenaView, so they draw above the 2D
        // arena in the shared cell.
        Setup3D(host, host.Children.IndexOf(arenaView));

        // The bridge is handed the controller's robot state and arena, which exist only after
        // LoadArena, so this must follow it.
        _bridge.RobotState = _arenaCtrl.RobotState;
        _bridge.Arena = _arenaCtrl.Arena;
        _engine.SerialDataSent += OnSerialDataReceived;
        // Posting through MainThread keeps the toast on the UI thread whichever thread raises the
        // event.
        _engine.ArrayProblem += msg =>
            MainThread.BeginInvokeOnMainThread(() => ShowToastAsync("⚠️", msg, "#E3B341", 9000));

        // WhenRun always sits at order 0. Imported WhenRun blocks are dropped, and the rest are
        // renumbered from 1 by their old Order, so orders 3, 7, 5 become 1, 3, 2. The caller's
        // block objects are changed in place. An empty or WhenRun-only import gets the same
        // default Forever block as no import.
        _blocks.Add(new CodeBlock { BlockType = CodeBlockType.WhenRun, Order = 0 });
        if (importedBlocks != null)
        {
            if (importedBlocks.Any(b => b.BlockType != CodeBlockType.WhenRun))
            {
                int order = 1;
                foreach (var block in importedBlocks.Where(b => b.BlockType != CodeBlockType.WhenRun).OrderBy(b => b.Order))
                {
                    block.Order = order++;
                    _blocks.Add(block);
                }
                if (elseAdded != null)
                    foreach (var id in elseAdded) _elseAdded.Add(id);
            }
            else
                _blocks.Add(new CodeBlock { BlockType = CodeBlockType.Forever, Order = 1 });
        }
        else
            _blocks.Add(new CodeBlock { BlockType = CodeBlockType.Forever, Order = 1 });
        RebuildCodeUI();

        // SizeChanged can fire before layout with a zero size; fitting only on positive sizes
        // avoids scaling the arena to nothing.
        arenaView.SizeChanged += (_, _) =>
        {
            if (arenaView.Width > 0 && arenaView.Height > 0)
                _arenaCtrl.AutoFit((float)arenaView.Width, (float)arenaView.Height);
        };

        DynamicBlocks.SizeChanged += OnDynamicBlocksSizeChanged;

        // شعار مستشعرات العتاد — من الإعداد صراحة، لا من الاسم العربي
        IrLeftBadge.IsVisible   = config.HasSensor(SlotPosition.FrontLeft,  "IR")
                                || config.HasSensor(SlotPosition.FrontFarLeft, "IR");
        IrCenterBadge.IsVisible = config.HasSensor(SlotPosition.FrontCenter, "IR");
        IrRightBadge.IsVisible  = config.HasSensor(SlotPosition.FrontRight,  "IR")
                                || config.HasSensor(SlotPosition.FrontFarRight, "IR");
        // Fixed slots are not counted, so only an ultrasonic placed in a free slot shows the
        // reading.
        UltrasonicLbl.IsVisible = config.Slots.Any(s => !s.IsFixed && s.ComponentType == "Ultrasonic");
        QtrLbl.IsVisible        = config.HasQtr;
        // The AI PID button shares the QTR condition, so it appears only when a QTR line sensor is
        // fitted.
        AiPidBtn.IsVisible      = config.HasQtr;

        // زر الملعب يظهر في المعمل الحرّ فقط (بلا تحدٍّ)
        StadiumBtn.IsVisible = challenge == null;

        // حفظ درجات التحدّي/الخطة
        _circuitScore = circuitScore;
        _builderScore = builderScore;

        // صور التصميم والخطة، إن أُرسلت من المختبر/الخطة بالكود
        if (circuitScreenshotPath != null && File.Exists(circuitScreenshotPath))
            ShowCircuitRefPanel(circuitScreenshotPath);
        // A missing or null screenshot path is ignored. A builder image also becomes
        // _latestScreenshotPath and retitles the panel.
        if (builderScreenshotPath != null && File.Exists(builderScreenshotPath))
        {
            ScreenshotHeaderLbl.Text = "🤖 تصميم الروبوت";
            _latestScreenshotPath = builderScreenshotPath;
            ShowScreenshotPanel(builderScreenshotPath);
        }
    }

    // ── 2D/3D arena (WebGL viewer) ───────────────────────────────────

    void Setup3D(Grid host, int arenaIndex)
    {
        // The 3D view shares the arena's cell; one WebGL scene, reused per run.
        _view3d = new Canvas.Robot.Robot3DView("arena");
        Grid.SetColumn(_view3d.Web, 1);
        host.Children.Insert(arenaIndex + 1, _view3d.Web);
        _view3d.SetRobot(_config, false);
        _view3d.SetArena(_arena);
        // The handler does nothing in 2D. _posePending allows at most one queued pose push, and it
        // is cleared before the state is read, so an invalidation during the push queues a fresh
        // one.
        _arenaCtrl.Invalidated += () =>
        {
            // Coalesce pose pushes into one main-thread tick while in 3D
            if (!_is3D || _posePending) return;
            _posePending = true;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _posePending = false;
                var st = _arenaCtrl.RobotState;
                if (st != null) _view3d?.SendPose(st, false);
            });
        };

        // Each toggle carries an instant tooltip so a first-time reader doesn't
        // have to guess what "2D" or the follow button will do.
        _viewModeBtn = ViewChip("2D", OnToggleArena3D);
        // The initial "2D" text is replaced by ApplyArena3D at the end of setup.
        _followBtn = ViewChip("تتبّع", OnToggleFollow3D);
        ToolTipProperties.SetText(_viewModeBtn, "التبديل بين العرض ثلاثي الأبعاد والعرض المسطّح");
        ToolTipProperties.SetText(_followBtn, "الكاميرا تمشي ورا الروبوت");
        // Twin corner chips over the arena's lower-left corner — one row, never two.
        var row = new HorizontalStackLayout
        {
            Spacing = 6,
            Margin = new Thickness(10),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.End,
            Children = { _viewModeBtn, _followBtn }
        };
        Grid.SetColumn(row, 1);
        // Inserted after the web view so the chips stay visible above both arena views.
        host.Children.Insert(arenaIndex + 2, row);
        ApplyArena3D();
    }

    /// <summary>
    /// BlkFont sets both the font size and the horizontal padding, so the chips scale with the
    /// block font.
    /// </summary>
    static Button ViewChip(string text, EventHandler onClick)
    {
        var b = new Button
        {
            Text = text, FontSize = BlkFont, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Teal, BackgroundColor = Theme.BoardRaised,
            BorderColor = Theme.TraceLine, BorderWidth = 1, CornerRadius = 8,
            HeightRequest = 34, Padding = new Thickness(BlkFont, 0)
        };
        b.Clicked += onClick;
        return b;
    }

    /// <summary>
    /// Only one of the two views is visible at a time. The follow chip is hidden in 2D and its
    /// colours show the follow state. Entering 3D pushes the current pose at once instead of
    /// waiting for the next Invalidated. The null checks cover calls made before Setup3D has
    /// created these fields.
    /// </summary>
    void ApplyArena3D()
    {
        if (_arenaView != null) _arenaView.IsVisible = !_is3D;
        if (_view3d != null) _view3d.Web.IsVisible = _is3D;
        // The button always names the OTHER mode, not the current one.
        if (_viewModeBtn != null) _viewModeBtn.Text = _is3D ? "2D" : "3D";
        if (_followBtn != null)
        {
            _followBtn.IsVisible = _is3D;
            _followBtn.BackgroundColor = _follow3D ? Theme.Teal : Theme.BoardRaised;
            _followBtn.TextColor = _follow3D ? Theme.BoardDeep : Theme.Teal;
        }
        if (_is3D && _arenaCtrl.RobotState != null)
            _view3d?.SendPose(_arenaCtrl.RobotState, true);
    }
    /// <summary>
    /// Both toggles only flip a flag and reapply; follow also informs the 3D view.
    /// </summary>
    void OnToggleArena3D(object s, EventArgs e) { _is3D = !_is3D; ApplyArena3D(); }
    void OnToggleFollow3D(object s, EventArgs e)
    { _follow3D = !_follow3D; _view3d?.SetFollow(_follow3D); ApplyArena3D(); }

    // ── Toolbar ──────────────────────────────────────────────────────

    /// <summary>
    /// RunBtn.Text also serves as state: OnLiveTick looks for "CONTINUE", so renaming that label
    /// breaks the pause sync.
    /// </summary>
    void SetRunVisual(RunVisual v)
    {
        RunBtn.IsEnabled = true;
        switch (v)
        {
            case RunVisual.Running:
                RunBtn.Text = "● RUNNING";
                RunBtn.BackgroundColor = Theme.LedSoft;
                RunBtn.TextColor = Theme.Led;
                break;
            case RunVisual.Continue:
                RunBtn.Text = "▶ CONTINUE";
                RunBtn.BackgroundColor = Theme.Teal;
                RunBtn.TextColor = Theme.BoardDeep;
                break;
            default:
                RunBtn.Text = "▶ RUN";
                RunBtn.BackgroundColor = Theme.Led;
                RunBtn.TextColor = Theme.BoardDeep;
                break;
        }
    }

    void SetCodeBtnOpen(bool open)
    {
        CodeToggleBtn.BackgroundColor = open ? Theme.Teal : Theme.BoardRaised;
        CodeToggleBtn.TextColor = open ? Theme.BoardDeep : Theme.Teal;
    }

    /// <summary>
    /// The checks run in order. A paused run resumes. A RunBtn press during a free run is ignored,
    /// while calls from OnStep pass a null sender and get through. A held STEP mode is turned off
    /// and continued. Only then does a fresh run start.
    /// </summary>
    async void OnRun(object? s, EventArgs e)
    {
        // RUN on a frozen (STEP-paused) run CONTINUES it — falling through would
        // re-run from blocks[0] while physics kept stepping.
        if (_running && _engine.Paused) { _engine.Resume(); SetRunVisual(RunVisual.Running); UpdateStepBtn(); return; }
        // Re-entrancy guard: pressing RUN again while a run is in flight does nothing.
        if (s == RunBtn && _running && !_stepRunning) return;
        // Clear the per-run goal guard so a retry can still report reaching the goal.
        _freeGoalShown = false;
        // STEP was held → flip it off and CONTINUE in place
        if (_stepRunning)
        {
            _engine.StepMode = false;
            _stepRunning = false;
            ClearHighlight();
            SetRunVisual(RunVisual.Running);
            _engine.ContinueStep();
            return;
        }

        // Fresh start: interrupt any prior run and reset the robot
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        PracticeOnRunStart();
        _arenaCtrl.ResetRobot();
        _bridge.ResetTimer();
        _hasLeftStart = false;
        _prevCollided = false;
        _motorsWereRunning = false;

        _engine.StepMode = false;
        _stepRunning = false;
        // _startPaused is consumed once. OnStep sets it so a STEP before any run starts the engine
        // paused and shows CONTINUE.
        var start = _startPaused;
        _startPaused = false;
        if (start) _engine.Pause(); else _engine.Resume();
        ClearHighlight();
        StartLiveHighlight();
        // Instructions follow block Order with WhenRun excluded; blocks whose ToInstruction gives
        // null are skipped.
        var instructions = _blocks.Where(b => b.BlockType != CodeBlockType.WhenRun)
            .OrderBy(b => b.Order).Select(b => b.ToInstruction())
            .Where(i => i != null).Cast<CodeInstruction>().ToList();

        _running = true;
        StopBtn.IsEnabled = true;
        SetRunVisual(start ? RunVisual.Continue : RunVisual.Running);
        UpdateStepBtn();

        // HUD/goal work is batched: several physics steps coalesce into a single
        // main-thread tick instead of queueing one per step.
        _hudPending = false;
        _goalCheckPending = false;
        _freeGoalShown = false;
        // Each visual step advances bridge physics by a fixed 0.03 regardless of wall time, then
        // moves the robot and checks sounds.
        _engine.OnVisualStep = () =>
        {
            _bridge.PhysicsStep(0.03f);
            _arenaCtrl.UpdateRobotPosition();
            CheckSoundEffects();

            // While one HUD update is queued, later steps skip queuing; the flag clears only after
            // UpdateHUD has run.
            if (!_hudPending)
            {
                _hudPending = true;
                MainThread.BeginInvokeOnMainThread(() => { UpdateHUD(); _hudPending = false; });
            }
            // A challenge always uses CheckGoals. Free play uses CheckFreeGoal only with local
            // judging and a goal zone.
            if (!_goalCheckPending && (_challenge != null || (LocalGoalJudging && _arena.GoalZone != null)))
            {
                _goalCheckPending = true;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (_challenge != null) CheckGoals(); else CheckFreeGoal();
                    _goalCheckPending = false;
                });
            }
        };

        // Returns when the program ends or the token is cancelled by STOP or a newer RUN.
        await _engine.ExecuteCodeAsync(instructions, cts.Token);

        // Only tear down if THIS run wasn't superseded (OnRun above cancels + restarts)
        if (ReferenceEquals(_cts, cts)) _engine.OnVisualStep = null;
        // The timer and run state belong to the newest run; the motor loop is stopped either way.
        if (ReferenceEquals(_cts, cts)) StopLiveHighlight();
        SoundService.StopMotorLoop();
        _motorsWereRunning = false;
        // A superseded run leaves _running and the toolbar to the run that replaced it.
        if (!ReferenceEquals(_cts, cts)) return;
        _running = false;
        _stepRunning = false;
        StopBtn.IsEnabled = false;
        SetRunVisual(RunVisual.Idle);
        ClearHighlight();
    }

    /// <summary>
    /// Resuming before leaving keeps a paused run from staying frozen. The toolbar resets at once
    /// without waiting for OnRun's tail, which repeats the reset when that run was current.
    /// </summary>
    void OnStop(object? s, EventArgs e)
    {
        _hrDebounce?.Cancel();
        _cts?.Cancel();
        _engine.Resume(); // غسيل الكتل المتروكة مجمدة عند الإيقاف
        StopLiveHighlight();
        SoundService.StopMotorLoop();
        _motorsWereRunning = false;
        _running = false;
        _stepRunning = false;
        StopBtn.IsEnabled = false;
        SetRunVisual(RunVisual.Idle);
        ClearHighlight();
        // Cut the wheels to idle — an in-flight move would otherwise keep the
        // robot moving after STOP.
        var st = _arenaCtrl.RobotState;
        if (st != null)
        {
            st.LeftWheelSpeed = 0f;
            st.RightWheelSpeed = 0f;
            if (_is3D) _view3d?.SendPose(st, true);
        }
    }

    /// <summary>
    /// STEP has three roles. When idle it starts a paused run with the code panel open. When paused
    /// it executes one step. When running freely it pauses, silences the motors and scrolls to the
    /// current block.
    /// </summary>
    void OnStep(object? s, EventArgs e)
    {
        // Not running yet: load the code, open the panel, park on the first step.
        if (!_running)
        {
            _startPaused = true;
            if (!_codePanelOpen) OnToggleCodePanel(null, EventArgs.Empty);
            OnRun(null, EventArgs.Empty);
            return;
        }
        // Watching the loop free-run and tap STEP → freeze it.
        if (_engine.Paused) { _engine.StepOnce(); return; }
        _engine.Pause();
        SilenceWhilePaused();
        SetRunVisual(RunVisual.Continue);
        UpdateStepBtn();
        PushLiveHighlight(true);
    }

    /// Pausing stops the motor sound loop if it is running.
    void SilenceWhilePaused()
    {
        // The flag keeps each timer tick during a pause from calling StopMotorLoop again.
        if (!_motorsWereRunning) return; // nothing playing — stay silent
        SoundService.StopMotorLoop();
        _motorsWereRunning = false;
    }

    void UpdateStepBtn()
    {
        // Idle shows "STEP", paused "⏭ STEP", free-running "⏸ PAUSE".
        StepBtn.Text = !_running ? "STEP" : _engine.Paused ? "⏭ STEP" : "⏸ PAUSE";
    }

    // ── Block execution highlight ────────────────────────────────────
    // Single Timer loop while a run is active: visibility sync + current block push.

    void StartLiveHighlight()
    {
        // The engine callback only records the latest id. The UI reads it on the timer, so several
        // steps within 120 ms show only the last block.
        _liveBlockId = _liveShown = null;
        _engine.OnBlockStep = id => _liveBlockId = id;
        _liveTimer ??= Dispatcher.CreateTimer();
        _liveTimer.Interval = TimeSpan.FromMilliseconds(120);
        // Removing before adding keeps exactly one handler on the reused timer across runs.
        _liveTimer.Tick -= OnLiveTick;
        _liveTimer.Tick += OnLiveTick;
        _liveTimer.Start();
    }

    void StopLiveHighlight()
    {
        _liveTimer?.Stop();
        _engine.OnBlockStep = null;
        // Clearing _liveShown lets the next run highlight its first block even if it has the same
        // id.
        _liveBlockId = _liveShown = null;
        UpdateStepBtn();
    }

    void OnLiveTick(object? sender, EventArgs e)
    {
        bool paused = _engine.Paused;
        if (paused) SilenceWhilePaused();
        // Toolbar buttons follow the pause state within ~120 ms
        if (!paused && RunBtn.Text.Contains("CONTINUE")) SetRunVisual(RunVisual.Running);
        else if (paused && !RunBtn.Text.Contains("CONTINUE")) SetRunVisual(RunVisual.Continue);
        UpdateStepBtn();
        PushLiveHighlight(paused);
    }

    void PushLiveHighlight(bool scroll)
    {
        var id = _liveBlockId;
        // _liveShown is not updated while the panel is closed, so opening it shows the current
        // block on the next tick.
        if (id == _liveShown || !_codePanelOpen) return;
        _liveShown = id;
        HighlightBlock(id, scroll: scroll);
    }

    void HighlightBlock(string? blockId, bool scroll = true)
    {
        // In Blockly mode the native borders are never touched.
        if (_useBlockly) { _blockly?.Highlight(blockId, scroll); return; }
        // restore previous
        if (_highlightedBlockId != null && _shellBorders.TryGetValue(_highlightedBlockId, out var prev))
        {
            var sel = _selectedIds.Contains(_highlightedBlockId);
            prev.StrokeThickness = sel ? 2 : 0;
            prev.Stroke = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent;
            if (_highlightedOrigBg != null) prev.BackgroundColor = _highlightedOrigBg;
        }

        // A null id just restores the previous block and leaves nothing highlighted.
        _highlightedBlockId = blockId;
        _highlightedOrigBg = null;

        if (blockId != null && _shellBorders.TryGetValue(blockId, out var cur))
        {
            // The background is saved before tinting so the restore step can put it back exactly.
            _highlightedOrigBg = cur.BackgroundColor;
            cur.StrokeThickness = 2.5;
            cur.Stroke = Color.FromArgb("#FF8F00");
            cur.BackgroundColor = Color.FromArgb("#2A1800");

            if (_wrapperViews.TryGetValue(blockId, out var wrap) && scroll)
                _ = BlocksScroll.ScrollToAsync(wrap, ScrollToPosition.Center, animated: true);
        }
    }

    void ClearHighlight()
    {
        if (_useBlockly) { _blockly?.Highlight(null); return; }
        // Same restore steps as in HighlightBlock; keep the two identical so selection strokes
        // survive.
        if (_highlightedBlockId != null && _shellBorders.TryGetValue(_highlightedBlockId, out var prev))
        {
            var sel = _selectedIds.Contains(_highlightedBlockId);
            prev.StrokeThickness = sel ? 2 : 0;
            prev.Stroke = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent;
            if (_highlightedOrigBg != null) prev.BackgroundColor = _highlightedOrigBg;
        }
        _highlightedBlockId = null;
        _highlightedOrigBg = null;
    }

    void OnResetClicked(object? s, EventArgs e)
    {
        // OnStop does not move the robot, so the reset, overlay hide and HUD refresh happen here
        // while no run is updating them.
        OnStop(s, e);
        _arenaCtrl.ResetRobot();
        GoalOverlay.IsVisible = false;
        _hasLeftStart = false;
        UpdateHUD();
    }

    void UpdateHUD()
    {
        var state = _arenaCtrl.RobotState;
        if (state == null) return;
        // For example, 12.345 s shows "12.3s" and 57.6 cm shows "58cm".
        TimerLbl.Text = $"{state.ElapsedSeconds:F1}s";
        DistanceLbl.Text = $"{state.TotalDistanceCm:F0}cm";
        if (IrLeftBadge.IsVisible)
            IrLeftBadge.BackgroundColor = state.IrLeftDetecting ? Color.FromArgb("#00E676") : Theme.SilkscreenFaint;
        if (IrCenterBadge.IsVisible)
        {
            // A slot missing from IrReadings counts as not detecting.
            bool c = state.IrReadings.TryGetValue(SlotPosition.FrontCenter, out bool v) && v;
            IrCenterBadge.BackgroundColor = c ? Color.FromArgb("#00E676") : Theme.SilkscreenFaint;
        }
        if (IrRightBadge.IsVisible)
            IrRightBadge.BackgroundColor = state.IrRightDetecting ? Color.FromArgb("#00E676") : Theme.SilkscreenFaint;

        if (UltrasonicLbl.IsVisible)
            UltrasonicLbl.Text = $"US: {state.UltrasonicDistanceCm}cm";

        if (QtrLbl.IsVisible && state.LineReadings != null)
        {
            var r = state.LineReadings;
            // Each reading above 500 gives ●, above 100 gives ◐, and otherwise ○, so readings 800,
            // 300, 50 give "●◐○". The line position follows, right-aligned in 4 characters.
            QtrLbl.Text = string.Concat(r.Select(v => v > 500 ? '●' : v > 100 ? '◐' : '○')) + $"  {state.LinePosition,4}";
        }
    }

    // true ⇒ الهدف يُقيَّم محليًا (لا متاهة مرتبطة أو ليست في العدّ/اللعب).
    bool LocalGoalJudging => _mazeLink == null || _mazeState is not ("countdown" or "playing");

    // Goal check for free/sandbox path.
    void CheckFreeGoal()
    {
        var state = _arenaCtrl.RobotState;
        if (state == null || _freeGoalShown || !_running || _arena.GoalZone is not RectF goal) return;

        // The goal counts only after 5 cm of travel, so a robot starting inside the zone does not
        // win at once; at 3 cm inside the zone nothing happens.
        if (!_hasLeftStart && state.TotalDistanceCm >= 5f)
            _hasLeftStart = true;

        if (!_hasLeftStart || !goal.Contains(new PointF(state.X, state.Y)))
            return;

        // Set first so goal checks already queued return early; OnStop also clears _running for
        // later ones.
        _freeGoalShown = true;
        // Time and collisions are read before OnStop and MarkGoalReached run, so the toast and
        // PracticeOnGoal report the values at arrival.
        var secs = state.ElapsedSeconds;
        var collisions = state.CollisionCount;
        OnStop(null, EventArgs.Empty);
        _arenaCtrl.MarkGoalReached();
        _ = ShowToastAsync("🏁", "وصلت للهدف في " + Ar(secs.ToString("0.0")) + " ثانية · اصطدام " + Ar(collisions.ToString()), "#3FB950", 5000);
        PracticeOnGoal(secs);
    }
}
