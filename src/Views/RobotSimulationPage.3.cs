using CylaRex.Canvas.Robot;
using CylaRex.Models.Robot;
using CylaRex.CaldeLix.Circuit;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Tutorial;
using CylaRex.CaldeLix.UI;
using CylaRex.CaldeLix.Viz;
using CylaRex.Engine;
using CylaRex.Services;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using System.Text.Json;
using Color = Microsoft.Maui.Graphics.Color;
using View = Microsoft.Maui.Controls.View;

namespace CylaRex.Views;

/// <summary>
/// Robot simulation page — code on the left drawer, arena on the right.
/// Blocks: helpers (motors, sensors, delay) + structure (if/else, while loops, variables, math).
/// </summary>
public partial class RobotSimulationPage : ContentPage
{
    // Gamification piece 9: a minimized Stadium. The robot still lives in the arena —
    // the code the pupils wrote is never touched. We just
    // load the instructor's maze in place of the arena, report the robot's (x,y,heading)
    // a few times a second, and show the shared countdown. When they leave the race
    // we put the pupils' own arena back. Exactly one race at a time on this page.
    private bool _stadiumBusy;
    /// <summary>
    /// Non-null exactly while the page is in a maze race; OnMazeTick and PollMazeAsync compare
    /// against it to notice a leave or a swap that happened during an await.
    /// </summary>
    private StadiumLink? _mazeLink;
    // The arena the pupils built — put back when they leave the maze arena or the room.
    private Arena? _arenaBeforeStadium;
    private IDispatcherTimer? _mazeTimer;
    /// <summary>
    /// Counts ticks only while in maze mode: every 4th tick (about 2 Hz at 125 ms) polls the room,
    /// and every 24th (about every 3 s) also checks membership.
    /// </summary>
    private int _mazeTicks;
    /// <summary>
    /// Keeps polls from overlapping: a slow network call makes later ticks skip their poll instead
    /// of stacking them up.
    /// </summary>
    private bool _mazePolling;
    /// <summary>
    /// Makes sure the end-of-race alert shows at most once per attempt; it is reset on entry and
    /// when a new countdown starts.
    /// </summary>
    private bool _mazeEndShown;
    private bool _mazeFinished;   // reported the finish to the room once
    private TeamBuildBar? _teamBar;   // piece 15: shown only when the page was opened for a team build

        // ── Dependencies ──
        private readonly RobotBridge _bridge;
        private readonly ArenaController _arenaCtrl;
        private readonly RobotConfig _config;
        private readonly Challenge _challenge;
        private Arena _arena;

        // ── Block state ──
        private readonly List<CodeBlock> _blocks;
        private readonly HashSet<string> _elseAdded;
        private CodeBlock? _clipboardBlock;
        private CodeBlock? _draggedBlock;

        // ── UI references ──
        private ArenaCanvasView _arenaView = null!;
        private View? _addBlockOverlay;
        private List<CodeBlock>? _addBlockTarget;

        // ── State ──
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

        // Step tracking
        private bool _stepRunning;
        private bool _prevCollided;
        private bool _motorsWereRunning;
        private int _circuitScore;
        private int _builderScore;
        /// <summary>
        /// Volatile because these flags are set and cleared across threads, so each side sees the
        /// latest value without a lock.
        /// </summary>
        private volatile bool _hudPending;
        private volatile bool _goalCheckPending;

        // Drawer resize limits (height removed — drawer stays full)
        private const double MinDrawerWidth = 460;
        private const double MaxDrawerWidth = 550;

        // Key event handlers (stored for cleanup)
        private Microsoft.UI.Xaml.Input.KeyEventHandler? _keyDownHnd;
        private Microsoft.UI.Xaml.Input.KeyEventHandler? _keyUpHnd;

        // 2D/3D view (WebView 3D under assets/robot/sim3d). 3D needs a Reference Circuit arena,
        // has no code drawer and no debug tools — so it's selectable in Robot Factory mode only.
        private CylaRex.Canvas.Robot.Robot3DView? _view3d;
        /// <summary>
        /// When true, the 3D view replaces the 2D canvas; it needs a Reference Circuit arena, so
        /// SwapArena reapplies it through ApplyArena3D.
        /// </summary>
        private bool _is3D;
        private bool _follow3D;
        private bool _posePending;

        // View-mode dropdown + follow toggle buttons (built in BuildView3D, swapped per mode).
        private Button? _viewModeBtn;
        private Button? _followBtn;

        // Free play: the Goal panel is made for circuit checkpoints — below the 2D stats
        // row it shows a bare "0 / 0" (a checkpoint goal hits exactly when crossed).
        private bool _freeGoalShown;

        // Smaller in-block controls (user request: the big defaults hog block width in the drawer).
        private const double BlkFont = 12;     // default ~14: block text entries and labels
        private const double BlkBtnFnt = 14;   // default ~16: + / ⟳ buttons
        private const double BlkBtn = 32;      // default ~36: button size

    private bool _uploadInProgress;
    /// <summary>
    /// Last room state seen by PollMazeAsync. Edges such as lobby to countdown or countdown to
    /// playing are found by comparing with this value, so it is cleared on entry to treat the first
    /// poll as a fresh state.
    /// </summary>
    private string _mazeState = "";

        // XAML-injected fields (set by InitializeComponent from RobotSimulationPage.xaml).
        Grid TopBar;
        Label TimerLbl;
        Label DistanceLbl;
        Border IrLeftBadge;
        Border IrCenterBadge;
        Border IrRightBadge;
        Label UltrasonicLbl;
        Label QtrLbl;
        Button RunBtn;
        Button StepBtn;
        Button StopBtn;
        Button CodeToggleBtn;
        Button AiPidBtn;
        Button StadiumBtn;
        Grid MainArea;
        Border CircuitRefPanel;
        Image CircuitRefImg;
        GraphicsView ArenaCanvas;
        Border ScreenshotPanel;
        Label ScreenshotHeaderLbl;
        Image ScreenshotImg;
        Border GoalOverlay;
        Label GoalTitleLbl;
        Label GoalStarsLbl;
        Label GoalTimeLbl;
        Label GoalXpLbl;
        Label GoalScoresLbl;
        Button GoalRetryBtn;
        Button GoalBackBtn;
        Border CodeDrawer;
        Grid CodePanelGrid;
        Button HotReloadBtn;
        Button SerialBtn;
        ScrollView BlocksScroll;
        VerticalStackLayout DynamicBlocks;
        Border SerialMonitorPanel;
        ScrollView SerialOutputScroll;
        Label SerialOutputLabel;
        Entry SerialInputEntry;
        Border ExportOverlay;
        Label ExportCodeLbl;
        Button ExportCopyBtn;
        Button ExportUploadBtn;
        Border AchievementPopup;
        Label AchievementIcon;
        Label AchievementTitle;
        Label AchievementDesc;
        Border ToastBorder;
        Label ToastIcon;
        Label ToastText;
}
