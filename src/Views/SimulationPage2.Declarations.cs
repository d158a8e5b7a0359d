// The page's fields and constants, typed by their use in the SimulationPage2 partials.
using System.Diagnostics;
using System.Text.Json.Nodes;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Services;
using CylaRex.Helpers;
using Button = Microsoft.Maui.Controls.Button;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    private const string BlocklyPrefKey = "blockly_editor";
    private const string DrawerWidthKey = "drawer_w_sim";
    private const string FavoriteBoardKey = "sim_favorite_board";
    private const string LastBoardKey = "sim_last_board";
    private const string ChallengeTextScaleKey = "challenge_text_scale";
    private const double MinDrawerWidth = 460;
    private const double MaxDrawerWidth = 550;
    private const double BlkFont = 12;
    private const double BlkBtnFnt = 14;
    private const int MinCodeFont = 10;
    private const int MaxCodeFont = 28;
    private const double BaseSpeechFontSize = 13;
    private const double BaseSpeechMaxWidth = 260;
    private const double MpStickMaxRadius = 40;

    // Simulation and canvas
    private readonly SimulationEngine _engine = new();
    private CanvasController _controller;
    private Project _currentProject = new();
    private readonly List<CodeBlock> _blocks = new();
    private readonly HashSet<string> _elseAdded = new();
    private CancellationTokenSource? _cts;
    private bool _running, _stepRunning, _isDirty, _suppressDirty, _viewOnly, _annotating, _ctrlDown;
    private bool _wireAnimEnabled = true, _hotReloadEnabled, _uploadInProgress, _aiScanBusy, _dangerActive;
    private CancellationTokenSource? _hrDebounce;
    private Border? _selectedColorBorder;

    // Challenges
    private CylaRex.Models.Robot.Challenge? _challenge;
    private CircuitChallenge? _classChallenge;
    private CircuitChallenge? _editTarget;
    private string? _editClassCode;
    private TournamentService.Tournament? _editTournament;
    private SkillLevel _editLevel;
    private Action<List<CodeBlock>, List<string>>? _codeReturn;
    private bool _validatingChallenge, _tournamentRulesApplied, _tournamentSubmittedClean, _shownTestIntro, _weakSkillSpoken;
    private static bool _nextBlankUsesPreferredBoard;
    private long _judgingSince;
    private DateTime _workSessionStart = DateTime.MinValue;
    private IDispatcherTimer? _solveTicker;
    private Border? _timerChip;
    private Label? _timerLbl;
    private Grid? _introBlocker;
    private Button? _helpBtn;
    private Button? _classReopenChip;
    private View? _classBanner;
    private Border? _classErrorOverlay;
    private Label? _classErrorTitle;
    private Label[]? _classErrorCols;
    private View? _dlgSheet;
    private readonly HashSet<string> _askedDialogueIds = new();
    private readonly List<string> _pendingDialogueNotes = new();

    // Guided steps
    private bool _guided;
    private List<GuidedStep> _guidedSteps = new();
    private int _guidedIndex;
    private CancellationTokenSource? _guidedPresentCts;
    private Label? _guidedProgressLbl, _guidedInstrLbl, _guidedFeedbackLbl;
    private Button? _guidedCheckBtn, _guidedNextBtn, _guidedSkipBtn;

    // Blocks editor
    private BlocklyEditorView? _blockly;
    private bool _useBlockly, _blocklyShown, _blocklyPhone, _gripAttached, _blocksLocked, _blocksLockChecked, _blocksUiStale;
    private readonly HashSet<string> _selectedIds = new();
    private readonly Dictionary<string, Border> _shellBorders = new();
    private readonly Dictionary<string, Border> _selectBorders = new();
    private readonly Dictionary<string, View> _wrapperViews = new();
    private readonly Dictionary<string, Label> _summaryLabels = new();
    private readonly Dictionary<List<CodeBlock>, Layout> _childContainerViews = new();
    private readonly List<Action> _varPickerRefills = new();
    private readonly List<string> _blocksUndoStack = new();
    private readonly List<string> _blocksRedoStack = new();
    private CodeBlock? _clipboardBlock, _draggedBlock, _editingBlock;
    private Border? _dragHoverWrapper;
    private string? _highlightedBlockId;
    private Color? _highlightedOrigBg;
    private Grid? _addBlockOverlay;
    private bool _addBlockOverlayOpen;
    private List<CodeBlock>? _addBlockTarget;
    private int _addBlockIndex = -1;

    // Code mode and drawer
    private bool _codeMode, _codePanelOpen, _codeExpanded, _codeUiReady, _codeUndoPushed, _codeWebReady, _codeWebFocused;
    private string _codeText = "";
    private string? _codeTextBlocksSig;
    private string _textLastParsed = "";
    private CodeParseResult? _lastParse;
    private CancellationTokenSource? _parseCts;
    private int _codeFontPx = DefaultCodeFont;
    private double _preExpandWidth;
    private bool _liveOpen;
    private string[] _liveLines = Array.Empty<string>();
    private DateTime? _liveHighlightUntil;
    private IDispatcherTimer? _liveTimer;
    private string _exportedCode = "";

    // Panels and bars
    private bool _leftPanelVisible = true, _rightToolbarVisible = true, _topBarVisible = true, _bottomBarVisible = true;
    private bool _leftAutoHidden, _panelAnimating, _canvasFullscreen;
    private bool _fsPrevLeft, _fsPrevRight, _fsPrevTop, _fsPrevBottom;
    private bool _oscPanelOpen, _oscPanelAnimating, _serialPanelOpen, _gamepadPanelOpen, _notesPanelOpen, _webPageOpen, _webHooked;
    private bool _showPhotoStrip = true, _pinChoiceEnabled;
    private readonly OscilloscopeDrawable _oscDrawable = new();
    private readonly Stopwatch _oscWatch = Stopwatch.StartNew();
    private string _serialOutputText = "";
    private double _noteFontSize = 14, _notePanStartX, _notePanStartY, _noteResizeStartW, _noteResizeStartH;
    private readonly Dictionary<string, Label> _webShowLabels = new();
    private readonly Dictionary<string, int> _webValues = new();
    private CancellationTokenSource? _tipCts, _toastCts;

    // Gamepad tester
    private bool _mpArrowsMode = true;
    private int _mpUp, _mpDown, _mpLeft, _mpRight, _mpStickX, _mpStickY;
    private int _mpTriangle, _mpCircle, _mpCross, _mpSquare, _mpStart, _mpSelect;

    // Mascot
    private IDispatcherTimer? _mascotTimer;
    private DateTime _mascotLastTick;
    private bool _mascotPaused, _mascotPresenting;

    // Stadium signal match
    private StadiumLink? _sigLink;
    private StadiumLink.SignalCard? _sigCard;
    private SignalKitInspector.Result? _sigKit;
    private JsonObject? _sigRec;
    private IDispatcherTimer? _sigTimer, _recTimer;
    private bool _sigBusy, _sigPolling, _sigEndShown, _sigKitWarned, _sigRecSmall;
    private long _sigSerial = -1, _sigCardShown, _sigResetSeen = -1, _sigAppliedAt, _recCard;
    private string _sigState = "";
    private int _sigTicks, _recMs;
    private List<int[]>? _recRows;
    private Stopwatch? _recWatch;

    // Team build
    private TeamBuildBar? _teamBar;

    // The Arduino pin a part's pin reaches over wires (through resistors and breadboard), or null.
    private string? PinNameOf(Pin pin, ICollection<Pin> arduinoPins) =>
        EffectiveEndpoints(pin).FirstOrDefault(arduinoPins.Contains)?.Name;

    // Small icon button (FA font) with a tooltip, for banner tool rows.
    private static View Btn(string icon, Action tap, string tip)
    {
        var b = new Button
        {
            Text = icon, FontFamily = "FA", FontSize = BlkBtnFnt, TextColor = Theme.Led,
            BackgroundColor = Theme.BoardRaised, BorderColor = Theme.TraceLine, BorderWidth = 1,
            CornerRadius = 6, Padding = new Thickness(8, 0)
        };
        b.Clicked += (_, _) => tap();
        ToolTipProperties.SetText(b, tip);
        return b;
    }

    // One extra condition term of an if block: AND/OR, pin, operator, value and ✕, all writing
    // straight into the term. Removing it hands back to rebuild.
    private View MakeExtraConditionRow(CodeBlock block, ConditionTerm t, Action rebuild)
    {
        var slot = new ContentView { HorizontalOptions = LayoutOptions.Fill };
        void RefreshValue() => slot.Content = ConditionValueControl(block, _ => t.Pin, _ => t.Op,
            _ => t.State, (_, v) => t.State = v, _ => t.Value, (_, v) => t.Value = v);
        RefreshValue();
        var row = new Grid
        {
            ColumnDefinitions = { new(4), new(GridLength.Auto), new(76), new(50), new(GridLength.Star), new(40), new(30) },
            ColumnSpacing = 5
        };
        var join = new Button
        {
            Text = t.LogicOp == LogicOperator.Or ? "OR" : "AND", BackgroundColor = Theme.BoardRaised,
            TextColor = Colors.White, FontSize = 11, FontAttributes = FontAttributes.Bold,
            CornerRadius = 6, HeightRequest = 28, Padding = 0
        };
        join.Clicked += (_, _) =>
        {
            t.LogicOp = t.LogicOp == LogicOperator.Or ? LogicOperator.And : LogicOperator.Or;
            join.Text = t.LogicOp == LogicOperator.Or ? "OR" : "AND";
            NotifyCodeModified();
        };
        row.Add(join, 1, 0);
        row.Add(ConditionPinPicker(block, _ => t.Pin, (_, v) => t.Pin = v, RefreshValue), 2, 0);
        row.Add(OperatorPicker(block, _ => t.Op, (_, v) => t.Op = v, slot, RefreshValue), 3, 0);
        row.Add(slot, 4, 0);
        var del = DeleteButtonShell();
        del.Clicked += (_, _) => { block.ExtraConditions.Remove(t); rebuild(); NotifyCodeModified(); };
        row.Add(del, 6, 0);
        return row;
    }

#if WINDOWS
    private Microsoft.UI.Xaml.Input.KeyEventHandler? _keyDownHnd, _keyUpHnd;
    private Microsoft.UI.Xaml.Input.PointerEventHandler? _topBarWheelHnd;
    private Microsoft.UI.Windowing.AppWindow? _appWindow;
    private Windows.Foundation.TypedEventHandler<Microsoft.UI.Windowing.AppWindow, Microsoft.UI.Windowing.AppWindowClosingEventArgs>? _closingHandler;
#endif
}

// Classes whose challenges may lock the blocks editor: the teacher's Advanced-level classes.
internal static class LockedBlocks
{
    public static bool IsLockedClass(string code) =>
        ClassroomService.Instance.GetMyClasses().FirstOrDefault(c => c.Code == code) is { } c
        && SkillLevels.Parse(c.Level) == SkillLevel.Advanced;
}
