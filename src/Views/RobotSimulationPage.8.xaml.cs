/*
 * Runs the robot simulation page: the constructor wires a SimulationEngine to a RobotBridge and an
 * ArenaController, swaps in a 2D arena canvas with a 3D web view layered over it, and seeds the
 * block program. Run and Step turn the top-level blocks into instructions and await the engine,
 * whose per-step callback advances physics, moves the robot and posts throttled HUD and goal
 * checks to the main thread. Each run stores its own CancellationTokenSource in _cts and compares
 * it again after the await, so a run that has been replaced does not reset the buttons or
 * callbacks. HighlightBlock and ClearHighlight restyle block shells during step mode and restore
 * them afterwards, keeping the selection outline.
 */
using CylaRex.Canvas.Robot;
using CylaRex.Engine;
using CylaRex.Models.Robot;
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Services;
using CylaRex.Helpers;

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    private string _mazeState = "";

    private readonly SimulationEngine _engine = new SimulationEngine();
    /// <summary>
    /// The top-level program in Order sequence. The WhenRun block at Order 0 is always first and is
    /// skipped when instructions are built.
    /// </summary>
    private readonly List<CodeBlock> _blocks = new List<CodeBlock>();
    /// <summary>
    /// Holds only block ids. The constructor fills it from the import list.
    /// </summary>
    private readonly HashSet<string> _elseAdded = new HashSet<string>();
    /// <summary>
    /// Read when a highlight is removed, to decide whether the shell gets the selection outline
    /// back.
    /// </summary>
    private readonly HashSet<string> _selectedIds = new HashSet<string>();
    /// <summary>
    /// Maps a block id to the shell border that highlighting restyles. An id with no entry makes
    /// highlighting a no-op for that block.
    /// </summary>
    private readonly Dictionary<string, Border> _shellBorders = new Dictionary<string, Border>();
    private readonly Dictionary<string, Border> _selectBorders = new Dictionary<string, Border>();
    private int _addBlockIndex = -1;
    /// <summary>
    /// Keyed by list instance: List&lt;T&gt; does not override Equals, so two lists with equal
    /// contents are still separate keys.
    /// </summary>
    private readonly Dictionary<List<CodeBlock>, VerticalStackLayout> _childContainerViews =
        new Dictionary<List<CodeBlock>, VerticalStackLayout>();
    /// <summary>
    /// Maps a block id to the view that step mode scrolls into the centre of BlocksScroll.
    /// </summary>
    private readonly Dictionary<string, View> _wrapperViews = new Dictionary<string, View>();

    private string _serialOutputText = "";
    private readonly List<Action> _varPickerRefills = new List<Action>();
    private string _exportedCode = "";

    public RobotSimulationPage(RobotConfig config, Challenge? challenge = null,
                               List<CodeBlock>? importedBlocks = null, List<string>? elseAdded = null,
                               string? circuitScreenshotPath = null, string? builderScreenshotPath = null,
                               int circuitScore = 0, int builderScore = 0, Arena? sandboxArena = null)
    {
        // Must run before any named element such as MainArea, CircuitRefPanel or ArenaCanvas is
        // touched below.
        InitializeComponent();

        _config = config;
        _challenge = challenge;

        ZoomHelper.Attach(CircuitRefPanel, CircuitRefImg);
        ZoomHelper.Attach(ScreenshotPanel, ScreenshotImg);

        _bridge = new RobotBridge(_engine, config);
        _bridge.SetupVirtualCircuit();

        // A sandbox arena wins, then the challenge's arena, and with neither the "empty_small"
        // arena is used.
        _arena = sandboxArena ?? (challenge != null
            ? ChallengeLibrary.GetArena(challenge.ArenaId)
            : ChallengeLibrary.GetArena("empty_small"));
        _arenaCtrl = new ArenaController();
        _arenaCtrl.LoadArena(_arena, config);
        var arenaCanvas = new ArenaCanvasView { BackgroundColor = Colors.Transparent };
        _arenaView = arenaCanvas;
        var host = MainArea;
        // Replaces the placeholder ArenaCanvas at the same child index, so the layout order and
        // the column-1 placement stay as they were.
        int idx = host.Children.IndexOf(ArenaCanvas);
        host.Children.RemoveAt(idx);
        host.Children.Insert(idx, arenaCanvas);
        Grid.SetColumn(arenaCanvas, 1);
        arenaCanvas.Attach(_arenaCtrl);

        // Passes the canvas index so Setup3D can insert the 3D view and the chips directly after
        // it.
        Setup3D(host, host.Children.IndexOf(arenaCanvas));

        // The bridge gets the robot state and arena loaded by the controller above, so physics
        // steps and the canvas read the same state.
        _bridge.RobotState = _arenaCtrl.RobotState;
        _bridge.Arena = _arenaCtrl.Arena;

        _engine.SerialDataSent += OnSerialDataReceived;

        // Default blocks
        _blocks.Add(new CodeBlock { BlockType = CodeBlockType.WhenRun, Order = 0 });
        // Any WhenRun blocks in the import are dropped because one is already added above. The
        // rest are renumbered from 1 in their old order; for example, imported orders 5, 2, 9
        // become 2→1, 5→2, 9→3. The imported objects themselves are changed.
        if (importedBlocks != null)
        {
            if (importedBlocks.Any(b => b.BlockType != CodeBlockType.WhenRun))
            {
                int order = 1;
                foreach (var b in importedBlocks.Where(b => b.BlockType != CodeBlockType.WhenRun).OrderBy(b => b.Order))
                {
                    b.Order = order++;
                    _blocks.Add(b);
                }
                
                // Else ids are copied only when the import has real blocks. An empty import, or
                // one holding only WhenRun, falls back to a default Forever block.
                if (elseAdded != null)
                {
                    foreach (var elseId in elseAdded)
                    {
                        _elseAdded.Add(elseId);
                    }
                }
            }
            else
            {
                // Default blocks
                _blocks.Add(new CodeBlock { BlockType = CodeBlockType.Forever, Order = 1 });
            }
        }
        else
        {
            // Default blocks
            _blocks.Add(new CodeBlock { BlockType = CodeBlockType.Forever, Order = 1 });
        }

        // Builds the block editor from _blocks, so it must come after the seeding above.
        RebuildCodeUI();

        arenaCanvas.SizeChanged += (_, _) =>
        {
            // Layout can report zero sizes, so fitting is skipped until both dimensions are
            // positive.
            if (arenaCanvas.Width > 0 && arenaCanvas.Height > 0)
                _arenaCtrl.AutoFit((float)arenaCanvas.Width, (float)arenaCanvas.Height);
        };

        DynamicBlocks.SizeChanged += OnDynamicBlocksSizeChanged;

        // Show IR/Ultrasonic/QTR badges
        IrLeftBadge.IsVisible = config.HasSensor(SlotPosition.FrontLeft, "IR") ||
                                 config.HasSensor(SlotPosition.FrontFarLeft, "IR");
        IrCenterBadge.IsVisible = config.HasSensor(SlotPosition.FrontCenter, "IR");
        IrRightBadge.IsVisible = config.HasSensor(SlotPosition.FrontRight, "IR") ||
                                  config.HasSensor(SlotPosition.FrontFarRight, "IR");
        // Only non-fixed slots count for the ultrasonic label.
        UltrasonicLbl.IsVisible = config.Slots.Any(s => !s.IsFixed && s.ComponentType == "Ultrasonic");
        QtrLbl.IsVisible = config.HasQtr;
        AiPidBtn.IsVisible = config.HasQtr;

        // The stadium button shows only in free play, when no challenge is given.
        StadiumBtn.IsVisible = challenge == null;

        _circuitScore = circuitScore;
        _builderScore = builderScore;
        // Each screenshot panel opens only when a path is given and the file exists.
        if (circuitScreenshotPath != null && File.Exists(circuitScreenshotPath))
            ShowCircuitRefPanel(circuitScreenshotPath);
        if (builderScreenshotPath != null && File.Exists(builderScreenshotPath))
        {
            ScreenshotHeaderLbl.Text = "🤖 تصميم الروبوت";
            _latestScreenshotPath = builderScreenshotPath;
            ShowScreenshotPanel(builderScreenshotPath);
        }
    }

    private void Setup3D(Grid host, int arenaIndex)
    {
        // The web view goes at arenaIndex+1 and the chips at arenaIndex+2, all in column 1, so
        // they share the canvas cell. ApplyArena3D decides which one shows.
        _view3d = new Robot3DView("arena");
        Grid.SetColumn(_view3d.Web, 1);
        host.Children.Insert(arenaIndex + 1, _view3d.Web);
        _view3d.SetRobot(_config, false);
        _view3d.SetArena(_arena);

        // Coalesces pose updates. While one send is queued, later invalidations are dropped, and
        // the queued send reads the latest state when it runs, so the 3D view gets the newest pose
        // rather than every pose. Nothing is sent in 2D mode.
        _arenaCtrl.Invalidated += () =>
        {
            if (!_is3D || _posePending) return;
            _posePending = true;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _posePending = false;
                var s = _arenaCtrl.RobotState;
                if (s != null) _view3d?.SendPose(s, false);
            });
        };

        // The initial chip text is overwritten by ApplyArena3D at the end of this method.
        _viewModeBtn = ViewChip("2D", OnToggleArena3D);
        _followBtn = ViewChip("تتبّع", OnToggleFollow3D);
        ToolTipProperties.SetText(_viewModeBtn, "التبديل بين العرض ثلاثي الأبعاد والعرض المسطّح");
        ToolTipProperties.SetText(_followBtn, "الكاميرا تمشي ورا الروبوت");
        var chips = new HorizontalStackLayout
        {
            Spacing = 6,
            Margin = 10,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.End,
            Children = { _viewModeBtn, _followBtn },
        };
        Grid.SetColumn(chips, 1);
        host.Children.Insert(arenaIndex + 2, chips);
        ApplyArena3D();
    }

    private static Button ViewChip(string text, EventHandler onClick)
    {
        var button = new Button
        {
            Text = text,
            FontSize = BlkFont,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Teal,
            BackgroundColor = Theme.BoardRaised,
            BorderColor = Theme.TraceLine,
            BorderWidth = 1,
            CornerRadius = 8,
            HeightRequest = 34,
            Padding = new Thickness(BlkFont, 0),
        };
        // The caller's handler is attached directly. Callers pass OnToggleArena3D or
        // OnToggleFollow3D.
        button.Clicked += onClick;
        return button;
    }

    private void ApplyArena3D()
    {
        if (_arenaView != null) _arenaView.IsVisible = !_is3D;
        if (_view3d != null) _view3d.Web.IsVisible = _is3D;
        // The mode chip names the mode it switches to: "3D" while flat, "2D" while in 3D.
        if (_viewModeBtn != null) _viewModeBtn.Text = _is3D ? "2D" : "3D";
        if (_followBtn != null)
        {
            _followBtn.IsVisible = _is3D;                       // التتبع بس في 3D
            // The follow chip shows inverted colours while following is on.
            _followBtn.BackgroundColor = _follow3D ? Theme.Teal : Theme.BoardRaised;
            _followBtn.TextColor = _follow3D ? Theme.BoardDeep : Theme.Teal;
        }
        if (_is3D)
        {
            var s = _arenaCtrl.RobotState;
            // On entering 3D, the current pose is sent with snap set, because no pose updates were
            // sent while the page was in 2D.
            if (s != null) _view3d?.SendPose(s, snap: true);
        }
    }

    private void OnToggleArena3D(object? s, EventArgs e)
    {
        _is3D = !_is3D;
        ApplyArena3D();
    }

    private void OnToggleFollow3D(object? s, EventArgs e)
    {
        _follow3D = !_follow3D;
        _view3d?.SetFollow(_follow3D);
        ApplyArena3D();
    }

    private async void OnRun(object? s, EventArgs e)
    {
        // كبسة الـRUN في وضع الخطوة بتكمّل التنفيذ اللي متوقف – بدون ما نلغي أو نعيد ضبط
        if (_stepRunning)
        {
            // A press during step mode leaves step mode and resumes the same execution. RUN stays
            // disabled until that execution ends, when OnStep re-enables it and restores its
            // colour.
            _engine.StepMode = false;
            _stepRunning = false;
            ClearHighlight();
            RunBtn.Text = "▶ RUN";
            RunBtn.IsEnabled = false;
            RunBtn.BackgroundColor = Color.FromArgb("#1A4020");
            _engine.ContinueStep();
            return;
        }

        // Cancels any earlier run. The local thisCts is later compared with _cts to tell whether
        // this run is still the current one.
        _cts?.Cancel();
        var thisCts = new CancellationTokenSource();
        _cts = thisCts;

        _arenaCtrl.ResetRobot();
        _bridge.ResetTimer();
        _hasLeftStart = false;
        _prevCollided = false;
        _motorsWereRunning = false;
        // Clears step-mode state that a cancelled step run may have left on the engine.
        _engine.StepMode = false;
        _engine.OnBlockStep = null;
        _stepRunning = false;
        ClearHighlight();

        // WhenRun is excluded, blocks are sorted by Order, and blocks whose ToInstruction returns
        // null are dropped. Cast then gives a non-nullable list.
        var instructions = _blocks
            .Where(b => b.BlockType != CodeBlockType.WhenRun)
            .OrderBy(b => b.Order)
            .Select(b => b.ToInstruction())
            .Where(i => i != null)
            .Cast<CodeInstruction>()
            .ToList();

        _running = true;
        StopBtn.IsEnabled = true;
        RunBtn.IsEnabled = false;

        // Resets the throttle flags so that a flag left true by a cancelled run cannot block
        // updates for this run.
        _hudPending = false;
        _goalCheckPending = false;
        _freeGoalShown = false;
        // Each engine step advances physics by a fixed 0.03 regardless of real time. The flag is
        // set before posting and cleared inside the posted action, so at most one HUD update and
        // one goal check wait in the queue at a time.
        _engine.OnVisualStep = () =>
        {
            _bridge.PhysicsStep(0.03f);
            _arenaCtrl.UpdateRobotPosition();
            CheckSoundEffects();
            if (!_hudPending)
            {
                _hudPending = true;
                MainThread.BeginInvokeOnMainThread(() => { UpdateHUD(); _hudPending = false; });
            }
            // Goals are checked for a challenge, or in free play when there is no maze link and
            // the arena has a goal zone. Challenges use CheckGoals; free play uses CheckFreeGoal.
            if (!_goalCheckPending && (_challenge != null || (_mazeLink == null && _arena.GoalZone != null)))
            {
                _goalCheckPending = true;
                MainThread.BeginInvokeOnMainThread(() =>
                { if (_challenge != null) CheckGoals(); else CheckFreeGoal(); _goalCheckPending = false; });
            }
        };

        await _engine.ExecuteCodeAsync(instructions, thisCts.Token);
        // Detach the step callback only while this run still owns _cts, so a cancelled run does not
        // remove the callback that a newer run installed.
        if (_cts == thisCts) _engine.OnVisualStep = null;
        SoundService.StopMotorLoop();
        _motorsWereRunning = false;

        // A replaced run stops here, because the newer run owns the buttons and the highlight.
        if (_cts != thisCts) return;

        _running = false;
        _stepRunning = false;
        StopBtn.IsEnabled = false;
        RunBtn.Text = "▶ RUN";
        RunBtn.IsEnabled = true;
        ClearHighlight();
    }

    // STOP قاطع — كنسل التنفيذ + الدباونسر + صوت الموتور
    private void OnStop(object? s, EventArgs e)
    {
        // Also cancels the _hrDebounce token. The engine callbacks are left for the awaiting Run
        // or Step method to detach.
        _hrDebounce?.Cancel();
        _cts?.Cancel();
        SoundService.StopMotorLoop();
        _motorsWereRunning = false;
        _running = false;
        _stepRunning = false;
        StopBtn.IsEnabled = false;
        RunBtn.Text = "▶ RUN";
        RunBtn.IsEnabled = true;
        ClearHighlight();
    }

    // خطوة خطوة — أول ضغطة بتبدأ التنفيذ في وضع الخطوة، وكل ضغطة بعد كده بتكمّل اللي بعدها.
    private async void OnStep(object? s, EventArgs e)
    {
        // After the first press, each press only lets the paused engine go on to its next block.
        if (_stepRunning) { _engine.ContinueStep(); return; }

        _cts?.Cancel();
        var thisCts = new CancellationTokenSource();
        _cts = thisCts;
        _arenaCtrl.ResetRobot();
        _bridge.ResetTimer();
        _hasLeftStart = false;

        var instructions = _blocks
            .Where(b => b.BlockType != CodeBlockType.WhenRun)
            .OrderBy(b => b.Order)
            .Select(b => b.ToInstruction())
            .Where(i => i != null)
            .Cast<CodeInstruction>()
            .ToList();
        // An empty program still cancels the previous run and resets the robot, but never enters
        // step mode.
        if (instructions.Count == 0) return;

        _running = true;
        _stepRunning = true;
        _engine.StepMode = true;
        StopBtn.IsEnabled = true;
        RunBtn.Text = "▶ CONTINUE";
        RunBtn.IsEnabled = true;
        RunBtn.BackgroundColor = Color.FromArgb("#1565C0");
        // Opens the code panel so the block highlight can be seen.
        if (!_codePanelOpen) OnToggleCodePanel(null, EventArgs.Empty);   // افتح لوحة الكود عشان تشوف البلوكات

        // كل خطوة على بلوك -> هايلايت
        _engine.OnBlockStep = blockId => MainThread.BeginInvokeOnMainThread(() => HighlightBlock(blockId));

        _hudPending = false;
        _goalCheckPending = false;
        _freeGoalShown = false;
        _engine.OnVisualStep = () =>
        {
            _bridge.PhysicsStep(0.03f);
            _arenaCtrl.UpdateRobotPosition();
            CheckSoundEffects();
            if (!_hudPending)
            {
                _hudPending = true;
                MainThread.BeginInvokeOnMainThread(() => { UpdateHUD(); _hudPending = false; });
            }
            if (!_goalCheckPending && (_challenge != null || (_mazeLink == null && _arena.GoalZone != null)))
            {
                _goalCheckPending = true;
                MainThread.BeginInvokeOnMainThread(() =>
                { if (_challenge != null) CheckGoals(); else CheckFreeGoal(); _goalCheckPending = false; });
            }
        };

        await _engine.ExecuteCodeAsync(instructions, thisCts.Token);
        SoundService.StopMotorLoop();
        _motorsWereRunning = false;
        // Only the run that still owns _cts detaches the callbacks and step mode, so a newer run
        // keeps its own.
        if (_cts == thisCts)
        {
            _engine.OnVisualStep = null;
            _engine.OnBlockStep = null;
            _engine.StepMode = false;
        }

        if (_cts != thisCts) return;

        _running = false;
        _stepRunning = false;
        StopBtn.IsEnabled = false;
        RunBtn.Text = "▶ RUN";
        RunBtn.IsEnabled = true;
        // Restores the RUN colour that was changed when step mode began.
        RunBtn.BackgroundColor = Color.FromArgb("#2E7D32");
        ClearHighlight();
    }

    private void HighlightBlock(string blockId)
    {
        // First restores the previously highlighted shell: the selection outline if it is
        // selected, otherwise no stroke, plus its saved background.
        if (_highlightedBlockId != null && _shellBorders.TryGetValue(_highlightedBlockId, out var prevShell))
        {
            // البلوك المتحدد بيفضل عليه لون التحديد (الإطار الأزرق)
            bool selected = _selectedIds.Contains(_highlightedBlockId);
            prevShell.StrokeThickness = selected ? 2 : 0;
            prevShell.Stroke = selected ? Color.FromArgb("#58A6FF") : Colors.Transparent;
            if (_highlightedOrigBg != null) prevShell.BackgroundColor = _highlightedOrigBg;
        }

        _highlightedBlockId = blockId;
        // Cleared before the lookup, so an id without a shell leaves no stale background to
        // restore later.
        _highlightedOrigBg = null;

        if (blockId != null && _shellBorders.TryGetValue(blockId, out var shell))
        {
            // The background is saved before it is overwritten, so the next highlight or
            // ClearHighlight can put it back.
            _highlightedOrigBg = shell.BackgroundColor;
            shell.StrokeThickness = 2.5;
            shell.Stroke = Color.FromArgb("#FF8F00");
            shell.BackgroundColor = Color.FromArgb("#2A1800");

            if (_wrapperViews.TryGetValue(blockId, out var wrapper))
                _ = BlocksScroll.ScrollToAsync(wrapper, ScrollToPosition.Center, animated: true);
        }
    }

    private void ClearHighlight()
    {
        // Applies the same restore as the start of HighlightBlock, then forgets the highlighted
        // block.
        if (_highlightedBlockId != null && _shellBorders.TryGetValue(_highlightedBlockId, out var shell))
        {
            // البلوك المتحدد بيفضل عليه لون التحديد (الإطار الأزرق)
            bool selected = _selectedIds.Contains(_highlightedBlockId);
            shell.StrokeThickness = selected ? 2 : 0;
            shell.Stroke = selected ? Color.FromArgb("#58A6FF") : Colors.Transparent;
            if (_highlightedOrigBg != null) shell.BackgroundColor = _highlightedOrigBg;
        }
        _highlightedBlockId = null;
        _highlightedOrigBg = null;
    }

    private void OnResetClicked(object? s, EventArgs e)
    {
        // Stops first, so a running program cannot move the robot after the reset.
        OnStop(s, e);
        _arenaCtrl.ResetRobot();
        GoalOverlay.IsVisible = false;
        _hasLeftStart = false;
        UpdateHUD();
    }

    private void UpdateHUD()
    {
        var state = _arenaCtrl.RobotState;
        if (state == null) return;

        TimerLbl.Text = $"{state.ElapsedSeconds:F1}s";
        DistanceLbl.Text = $"{state.TotalDistanceCm:F0}cm";

        if (IrLeftBadge.IsVisible)
            IrLeftBadge.BackgroundColor = state.IrLeftDetecting
                ? Color.FromArgb("#00E676") : Theme.SilkscreenFaint;
        if (IrCenterBadge.IsVisible)
        {
            // The centre reading comes from the IrReadings dictionary; a missing FrontCenter key
            // counts as not detecting.
            bool centerDetecting = state.IrReadings.TryGetValue(SlotPosition.FrontCenter, out bool cv) && cv;
            IrCenterBadge.BackgroundColor = centerDetecting
                ? Color.FromArgb("#00E676") : Theme.SilkscreenFaint;
        }
        if (IrRightBadge.IsVisible)
            IrRightBadge.BackgroundColor = state.IrRightDetecting
                ? Color.FromArgb("#00E676") : Theme.SilkscreenFaint;
        if (UltrasonicLbl.IsVisible)
            UltrasonicLbl.Text = $"US: {state.UltrasonicDistanceCm}cm";
        if (QtrLbl.IsVisible)
        {
            // Each reading maps to a symbol: above 500 is full, above 100 is half, otherwise
            // empty. For example, readings 800, 300, 50 give "●◐○", followed by LinePosition
            // padded to width 4.
            var readings = state.LineReadings;
            if (readings != null)
                QtrLbl.Text = string.Concat(readings.Select(v => v > 500 ? '●' : v > 100 ? '◐' : '○'))
                              + $"  {state.LinePosition,4}";
        }
    }

    // الهدف الحر: لما الروبوت يبعد عن البداية ويدخل منطقة الهدف في الساحة، التشغيل بيقف وتظهر النتيجة.
    private void CheckFreeGoal()
    {
        var state = _arenaCtrl.RobotState;
        if (state == null || _freeGoalShown || !_running || _arena.GoalZone is not { } goal) return;
        // The robot must first travel at least 5 cm, so a robot that starts inside the goal zone
        // is not counted at once.
        if (!_hasLeftStart && state.TotalDistanceCm >= 5f) _hasLeftStart = true;
        if (!_hasLeftStart || !goal.Contains(new PointF(state.X, state.Y))) return;

        // Set before stopping so later queued checks return at the guard. OnRun and OnStep reset
        // it.
        _freeGoalShown = true;
        // Time and hits are read before OnStop; for example, 12.34 s is shown as "12.3".
        float t = state.ElapsedSeconds;
        int hits = state.CollisionCount;
        OnStop(null, EventArgs.Empty);
        _arenaCtrl.MarkGoalReached();
        _ = ShowToastAsync("🏁", "وصلت للهدف في " + Ar(t.ToString("0.0")) + " ثانية · اصطدام " + Ar(hits.ToString()), "#3FB950", 5000);
    }
}
