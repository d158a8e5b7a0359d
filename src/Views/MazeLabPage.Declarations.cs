/*
 * Builds the maze lab page around its XAML views. The constructor attaches the scene and loss
 * drawables, creates a 16 ms dispatcher timer that drives OnTick, and makes the page its own
 * binding context. Order chips cover four engine orders. Situation rows pair each sensor index
 * with the move the right-hand rule table gives it. Each engine's flowchart is an AiFlowView that
 * Place puts in that engine's panel and shows only while that engine's mode is active.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Maze;

namespace CylaRex.Views;

// The maze lab's main part: constructor, fields, the order chips and situation rows, and the
// flowcharts beside each engine.
public partial class MazeLabPage : ContentPage
{
    /// <summary>The right-hand rule: the order every real robot falls back on.</summary>
    private const string RuleOrder = "RFL";
    /// <summary>How long one animated move takes, and the training step budget.</summary>
    private const int StepMs = 600;

    private CaldeLixLevel? _level;
    private Mode _mode;
    private MazeGrid _maze;
    private readonly MazeSceneDrawable _scene = new();
    private readonly LossLineDrawable _loss = new();
    private int _seed = 1, _islandSeed;
    private bool _busy, _running, _editing, _brainNet;
    private CancellationTokenSource? _cts;
    private FloodFillSolver? _ff;
    private WallFollower? _wf, _cmpRule, _cmpNet;
    private int _agree, _decisions;
    private string? _shortPath;
    private Queue<(int X, int Y)>? _playback;
    private (int X, int Y) _playPos;
    private Dir _playHeading;
    private (int X, int Y) _drivePos;
    private Dir _driveHeading;
    private readonly List<(int, int)> _driveTrail = new();
    private readonly List<DriveExample> _examples = new();
    private Mlp? _net;
    private readonly List<Tween> _tweens = new();
    private Action? _afterTweens;
    private readonly IDispatcherTimer _timer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private AiFlowView? _flowFlood, _flowFollow;

    public ObservableCollection<MazeOrderChip> Orders { get; } = new(
        new[] { "RFL", "LFR", "FRL", "FLR" }.Select(o => new MazeOrderChip(o)));
    /// <summary>
    /// Indexes 0 to 7 cover all eight on/off combinations of the three wall sensors, and each row's
    /// rule is entry i of the RuleOrder table.
    /// </summary>
    public ObservableCollection<MazeSituationRow> Situations { get; } = new(
        Enumerable.Range(0, 8).Select(i => new MazeSituationRow(i, MazeLearning.RuleTable(RuleOrder)[i])));
    public Command<MazeOrderChip> PickOrderCommand { get; }

    public MazeLabPage(CaldeLixLevel? level = null)
    {
        // Must run first because MazeView, LossView and RealPinsView come from the XAML and are
        // used by the lines below.
        InitializeComponent();
        PickOrderCommand = new Command<MazeOrderChip>(PickOrder);
        // PickOrderCommand is assigned before this line because it is a getter-only property with
        // no change notice, so the first binding pass must already find it set.
        BindingContext = this;
        MazeView.Drawable = _scene;
        LossView.Drawable = _loss;
        RealPinsView.PinLayout = RobotPinLayout.Maze;
        _timer = Dispatcher.CreateTimer();
        // 16 ms gives roughly 60 ticks per second.
        _timer.Interval = TimeSpan.FromMilliseconds(16);
        _timer.Tick += OnTick;
        BuildTeacherLessons();
        if (level is { } l) ShowLevel(l);
    }

    /// <summary>Engine move letters as the page shows them, one character each: L F R B.</summary>
    internal static string ArabicMoves(string moves) => new(moves.Select(m => m switch
    {
        'L' => 'ش', 'F' => 'ق', 'R' => 'ي', 'B' => 'ر', _ => m,
    }).ToArray());

    /// <summary>Keeps numbers and move letters left-to-right inside the Arabic text.</summary>
    private static string Ltr(string t) => "\u2066" + t + "\u2069";

    private void BuildFollowFlow()
    {
        _flowFollow = new AiFlowView("الروبوت بيختار إزاي", new[]
        {
            new FlowStep("w1", FlowKind.Start, "اقرا الحساسات: شمال، قدّام، يمين"),
            new FlowStep("w2", FlowKind.Ask, "أول اتجاه في ترتيبك مفتوح؟", Yes: "روح فيه", No: "جرّب اللي بعده"),
            new FlowStep("w3", FlowKind.Ask, "كله مقفول؟", Yes: "ارجع", No: "اتحرّك خانة"),
            new FlowStep("w4", FlowKind.End, "وصلت للهدف؟ ↩ اقرا تاني"),
        });
    }

    /// <summary>
    /// Passes true for w2 on any move except B, and true for w3 only on B, since the robot turns
    /// back only when every direction is closed.
    /// </summary>
    private void LightFollow(Move chosen) =>
        _flowFollow?.Light(("w2", chosen != Move.B), ("w3", chosen == Move.B));

    /// <summary>Shows the flowchart of the engine that is on.</summary>
    private void ShowMazeFlows()
    {
        _flowFlood ??= new AiFlowView("الفيضان بيشتغل إزاي", new[]
        {
            new FlowStep("f1", FlowKind.Start, "اقرا العوائق حواليك"),
            new FlowStep("f2", FlowKind.Ask, "لقيت عائق جديد؟", Yes: "رقّم الخانات من جديد", No: "الأرقام زي ما هي"),
            new FlowStep("f3", FlowKind.Step, "روح للجار اللي رقمه أصغر"),
            new FlowStep("f4", FlowKind.Ask, "وصلت؟", Yes: "الجولة خلصت", No: "↩ اقرا تاني"),
        });
        // The flood chart is created on the first call and reused afterwards. The follow chart is
        // placed only once BuildFollowFlow has made it.
        Place(FloodPanel, _flowFlood, _mode == Mode.Flood);
        if (_flowFollow != null) Place(WallPanel, _flowFollow, _mode == Mode.Wall);
    }

    private static void Place(Layout host, View flow, bool on)
    {
        // A view can have only one parent, so it is detached from any other host before being
        // added here.
        if (flow.Parent is Layout old && old != host) old.Children.Remove(flow);
        // Skips adding when the view is already in this host, so repeated calls do not add it
        // twice.
        if (flow.Parent == null) host.Children.Add(flow);
        // The view is hidden rather than removed, so switching modes keeps the chart in its panel.
        flow.IsVisible = on;
    }
}
