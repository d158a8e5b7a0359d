using System.Text.Json;
using CylaRex.CaldeLix.Engine;
using CylaRex.Canvas.Robot;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models.Robot;
using CylaRex.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace CylaRex.Views;

/// <summary>
/// Team practice: the same simulator, but you race your room's maze and your best
/// run goes up to the coach's leaderboard. The coach re-rolls the maze mid-training
/// — we poll and swap it in when you stop. Opt-in, fail-safe, no-op otherwise.
/// </summary>
public partial class RobotSimulationPage : ContentPage
{
    private const string BlocklyPrefKey = "blockly_editor";
    private BlocklyEditorView? _blockly;
    private bool _blocklyShown;
    private bool _blocklyPhone;
    private const string DrawerWidthKey = "drawer_w_robot";
    private bool _gripAttached;

    private bool _noRoomDraft;
    private const int MaxRoomDrafts = 6;

    // A team-practice room, or null when this is a normal simulation.
    private PracticeRun? _practice;

    private bool _stadiumBusy;
    private StadiumLink? _mazeLink;
    private Arena? _arenaBeforeStadium;
    private IDispatcherTimer? _mazeTimer;
    private int _mazeTicks;
    private bool _mazePolling;
    private bool _mazeEndShown;
    private bool _mazeFinished;
    private TeamBuildBar? _teamBar;
    private readonly RobotBridge _bridge;
    private readonly ArenaController _arenaCtrl;
    private readonly RobotConfig _config;
    private readonly Challenge _challenge;
    private Arena _arena;
    private CodeBlock? _clipboardBlock;
    private CodeBlock? _draggedBlock;
    private ArenaCanvasView? _arenaView;
    private View? _addBlockOverlay;
    private List<CodeBlock>? _addBlockTarget;
    private bool _hasLeftStart;
    private bool _running;
    private bool _codePanelOpen;
    private bool _panelAnimating;
    private bool _hotReloadEnabled;
    private bool _serialPanelOpen;
    private bool _ctrlDown;
    private CancellationTokenSource? _cts;
    private CancellationTokenSource? _hrDebounce;
    private CancellationTokenSource? _toastCts;
    private string? _latestScreenshotPath;
    private string? _highlightedBlockId;
    private Color? _highlightedOrigBg;
    private bool _stepRunning;
    private bool _prevCollided;
    private bool _motorsWereRunning;
    private int _circuitScore;
    private int _builderScore;
    private volatile bool _hudPending;
    private volatile bool _goalCheckPending;
    private const double MinDrawerWidth = 460;
    private const double MaxDrawerWidth = 550;
#if WINDOWS
    private Microsoft.UI.Xaml.Input.KeyEventHandler? _keyDownHnd;
    private Microsoft.UI.Xaml.Input.KeyEventHandler? _keyUpHnd;
#endif
    private Robot3DView? _view3d;
    private bool _is3D;
    private bool _follow3D;
    private bool _posePending;
    private Button? _viewModeBtn;
    private Button? _followBtn;
    private bool _startPaused;
    private volatile string? _liveBlockId;
    private string? _liveShown;
    private IDispatcherTimer? _liveTimer;
    private bool _freeGoalShown;
    private const double BlkFont = 12;
    private const double BlkBtnFnt = 14;
    private const double BlkBtn = 32;
    private bool _uploadInProgress;

    private async void OnAiPidClicked(object sender, EventArgs e)
    {
        if (!_config.HasQtr) return;
        if (!SubscriptionService.Instance.CanUseCaldeLix())
        {
            bool showPlans;
            try
            {
                showPlans = await DisplayAlertAsync("معمل الذكاء الاصطناعي",
                    "معمل الذكاء متاح في الاشتراك الأساسي والمتقدم.", "عرض الخطط", "لاحقاً");
            }
            catch { return; }
            if (showPlans && Handler != null)
                await Navigation.PushModalAsync(new PaywallPage());
            return;
        }
        if (_running) OnStop(this, EventArgs.Empty);
        var hw = _config.Hardware;
        var pid = new PidHardware(hw.Nano, hw.LineArray.GetValueOrDefault() == LineArrayKind.Analog,
            hw.Driver == MotorDriverKind.BTS7960);
        await Navigation.PushAsync(new CaldeLixPage(pid));
    }

    private void ApplyEditorChoice()
    {
        if (_useBlockly && _blockly == null)
        {
            _blockly = new BlocklyEditorView();
            _blockly.BlocksChanged += OnBlocklyBlocks;
            _blockly.PhoneDetected += OnBlocklyPhone;
            _blockly.BackPressed += () =>
            {
                if (_codePanelOpen) OnCloseCodePanel(null, EventArgs.Empty);
            };
            BlocklyHost.Content = _blockly;
        }
        _blocklyShown = _useBlockly;
        BlocksScroll.IsVisible = !_useBlockly;
        BlockActionsRow.IsVisible = !_useBlockly;
        BlockFooterRow.IsVisible = !_useBlockly;
        BlocklyHost.IsVisible = _useBlockly;
        EditorSwitchLbl.Text = _useBlockly ? "المحرّر القديم" : "المحرّر الجديد";
        if (!_gripAttached && _useBlockly && !_blocklyPhone)
        {
            _gripAttached = true;
            DrawerResizeGrip.Attach(CodeDrawer, DrawerWidthKey, 400, () => Width - 160,
                () => _useBlockly && !_blocklyPhone);
        }
        if (_useBlockly && !_blocklyPhone)
        {
            double w = DrawerResizeGrip.Saved(DrawerWidthKey) ?? MaxDrawerWidth;
            CodeDrawer.WidthRequest = w;
            if (!_codePanelOpen) CodeDrawer.TranslationX = w;
        }
    }

    private void OnEditorSwitch(object s, TappedEventArgs e)
    {
        _useBlockly = !_useBlockly;
        Preferences.Default.Set(BlocklyPrefKey, _useBlockly);
        ApplyEditorChoice();
        RebuildCodeUI();
    }

    private void PushBlocksToBlockly()
    {
        if (_blocklyShown != _useBlockly || _blockly == null) ApplyEditorChoice();
        for (int i = 0; i < _blocks.Count; i++) _blocks[i].Order = i;
        _blockly!.Load(_blocks, _elseAdded, BlocklyOptions());
    }

    private void OnBlocklyBlocks(List<CodeBlock> blocks, List<string> elseAdded)
    {
        if (!_useBlockly) return;
        if (blocks.Count == 0 || blocks[0].BlockType != CodeBlockType.WhenRun)
            blocks.Insert(0, new CodeBlock { BlockType = CodeBlockType.WhenRun, Order = 0 });
        var incoming = JsonSerializer.Serialize(blocks) + string.Join(",", elseAdded.OrderBy(x => x));
        var current = JsonSerializer.Serialize(_blocks) + string.Join(",", _elseAdded.OrderBy(x => x));
        if (incoming == current) return;
        _blocks.Clear();
        _blocks.AddRange(blocks);
        _elseAdded.Clear();
        foreach (var id in elseAdded) _elseAdded.Add(id);
        NotifyCodeModified();
    }

    private void OnBlocklyPhone()
    {
        _blocklyPhone = true;
        EditorSwitchLbl.IsVisible = false;
        Grid.SetColumn(CodeDrawer, 0);
        Grid.SetColumnSpan(CodeDrawer, 2);
        FitPhoneDrawer();
        if (CodeDrawer.Parent is View host)
            host.SizeChanged += (_, _) => FitPhoneDrawer();
    }

    protected override bool OnBackButtonPressed()
    {
        if (_blocklyPhone && _codePanelOpen)
        {
            OnCloseCodePanel(null, EventArgs.Empty);
            return true;
        }
        return base.OnBackButtonPressed();
    }

    private void FitPhoneDrawer()
    {
        if (!_blocklyPhone || CodeDrawer.Parent is not View host || host.Width <= 0) return;
        double w = Math.Round(host.Width * 0.75);
        CodeDrawer.WidthRequest = w;
        if (!_codePanelOpen) CodeDrawer.TranslationX = w;
    }

    /// <summary>The student is in a team-training room: wrap their arena in it so they
    /// run THIS maze instead of a fresh random one, and publish their time.</summary>
    public void EnablePractice(PracticeService.Info room, StadiumMaze maze,
        string squad, string teamName, string myName)
    {
        _practice = new PracticeRun
        {
            Code = room.Code, Squad = squad, TeamName = teamName,
            MyName = myName, RoomName = room.Name, Seed = maze.Seed,
        };
        var t = Dispatcher.CreateTimer();
        t.Interval = TimeSpan.FromSeconds(20);
        // PracticePollMazeAsync stops this timer once the page is gone.
        t.Tick += new System.EventHandler((_, _) => PracticePollMazeAsync()); t.Start();
        _practice.Poll = t; PracticeActAsync();
        _ = ShowToastAsync("⏱", "ساحة «" + room.Name +
            "» · أول ما الروبوت يوصل للمخرج زمنكم هيتسجّل على لوحة المدرّب", "#3FB950", 6000);
    }

    // Is the coach re-rolling the maze? We poll 3/min while the page is open and
    // swap the new maze in the instant you STOP driving — never under your robot.
    private async System.Threading.Tasks.Task PracticePollMazeAsync()
    {
        var p = _practice;
        if (p == null || p.Polling) return;
        // Guard against a leaked timer: once the page has left the visual tree it must
        // not hit the network.
        if (Window == null && Parent == null) { p.Poll?.Stop(); return; }
        p.Polling = true;
        try
        {
            // Every sixth poll also re-announces us in the room.
            if (++p.Ticks % 6 == 0) _ = PracticeActAsync();
            var now = await PracticeService.Instance.GetMazeAsync(p.Code);
            if (now == null || _practice != p || now.Seed == p.Seed) return;
            p.Pending = now;
            if (!_running) PracticeApplyPendingMaze();
        }
        finally { p.Polling = false; }
    }

    private void PracticeApplyPendingMaze()
    {
        var p = _practice;
        var m = p?.Pending;
        if (m == null) return;
        p!.Pending = null; p.Seed = m.Seed;
        SwapArena(m.ToArena());
        _ = ShowToastAsync("🧭", "المدرّب غيّر المتاهة — جرّبوا الكود على الشكل الجديد",
            "#3FB950", 4500);
    }

    private void PracticeOnRunStart()
    {
        var p = _practice;
        if (p == null) return;
        if (p.Pending != null) PracticeApplyPendingMaze();   // latest maze before driving
        p.Tries++;
        _ = PracticeActAsync(addRuns: 1);
    }
}
