using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using Microsoft.Maui.Graphics;

namespace CylaRex.Views;

// The page's declarations: saved-work record, constants and the fields its parts share.
public partial class CaldeLixPage
{
    /// <summary>What SaveWork keeps between visits: wall examples as [distance, stop],
    /// the wall neuron's weight and bias, and each sign drawing as 64 cells plus its label.</summary>
    private sealed record SavedWork(List<int[]> Wall, int[] WallWeights, List<string> Signs);

    private const string WorkPref = "caldelix_work";
    private const string VoicePref = "caldelix_voice";
    private const string ReadLessonsKey = "caldelix_read_lessons";

    private static readonly PidGains DefaultGains = new(1.2, 0.0, 0.08);
    private const float DefaultSpeed = 60;

    /// <summary>Centimetres per floor square in the rule and AI lanes (their DigitScale).</summary>
    private const int SquareCm = 10;

    private const double LevelH = 86;   // one tree level: a box and the gap the branch badges sit in
    private const double BoxH = 50;

    // The network's three actions, in label order.
    private static readonly string[] NetActions = { "go", "stop", "turn" };
    private static readonly string[] NetActionsAr = { "امشي", "اقف", "لف" };

    // The line follower's choices for a case.
    private static readonly (LineAction Action, string Glyph, string Name)[] ActionChoices =
    {
        (LineAction.Forward, "\uF062", "قدّام"),
        (LineAction.TurnLeft, "\uF060", "شمال"),
        (LineAction.TurnRight, "\uF061", "يمين"),
        (LineAction.Stop, "\uF256", "اقف"),
    };

    // The four readings of the two line sensors: [left, right], 1 = sees the line.
    private static readonly int[][] Cases = { new[] { 1, 1 }, new[] { 1, 0 }, new[] { 0, 1 }, new[] { 0, 0 } };
    private static readonly string[] CaseTitles =
    {
        "الحساسين شايفين الخط",
        "الحساس الشمال بس شايف الخط",
        "الحساس اليمين بس شايف الخط",
        "ولا حساس شايف الخط",
    };

    // In Sign order: right, left, stop.
    private static readonly string[] SignGlyphs = { "\uF061", "\uF060", "\uF256" };

    private bool _busy;
    private CaldeLixLevel? _level;
    private CancellationTokenSource? _runCts;
    private IDispatcherTimer _tiltTimer;

    // Explorer
    private int _exAsked;
    private bool _exSucceededOnce;
    private double? _exStopTreeAt;
    private KidTreeView _exTree;
    private Mlp? _exBrain;
    private Drawing? _exLast;
    private Sign _exLastGuess;
    private KidTreeView _rlTree;
    private int _rlR, _rlC;
    private KidTreeView _sortTree;
    private SortRule? _sortBrain;
    private SortRule? _sortRule;
    private Thing? _sortTrying;
    private Thing? _sortDeciding;
    private bool _sortGuessRight;
    private int _sortTries;
    private bool _voiceOn;
    private Border _voiceBtn;
    private Label _voiceIcon, _voiceLbl;
    private string _lastSpoken = "";
    private DateTime _lastSpokenAt;

    // Trainer
    private int _cursor;
    private int _lineCursor, _lineFocus;
    private int _aiAsk;
    private bool _aiFromProgram, _aiUsedWrong, _cmpSync;
    private TraditionalRule? _bridgeRule;
    private bool _signRuleMode, _signErasing;
    private Mlp? _signBrain;
    private int _thinkTrack;
    private int _myTries;
    private RuleEvolution? _evo;
    private int _evoRuns, _evoAttempts;
    private DecisionTree? _chartTree;
    private GraphicsView? _treeLines;
    private bool _chartHooked;
    private double _chartAvail;

    // Engineer
    private bool _engSync, _syncingSliders, _pidBridge;
    private IEnumerator<Value>? _backSteps;
    private int _sampleBatch;
    private bool _calibRunning, _calibCelebrated;

    // Flowcharts, stage intros and the end card
    private AiFlowView _flowWall, _flowLine, _flowRules, _flowEvolve, _flowSign, _flowGd, _flowNet, _flowPid;
    private Layout? _stageIntroHost;
    private string? _stageIntroKey;
    private bool _stageIntroHooked;
    private CaldeLixLevel _endLevel;
    private Border _endCard, _endBtn;
    private Label _endBtnLbl, _endDoneLbl, _endProgressLbl;
    private VerticalStackLayout _endList;

    /// <summary>One label in the calibration table.</summary>
    private void AddCalibLabel(string text, int column, int row, Color color, bool center) =>
        CalibNumbers.Add(new Label
        {
            Text = text, FontFamily = "Mono", FontSize = 11, TextColor = color,
            HorizontalTextAlignment = center ? TextAlignment.Center : TextAlignment.Start,
        }, column, row);

    /// <summary>A branch of the reward tree: the way it goes, and how often that way led to
    /// the toy from the cell the robot stands on.</summary>
    private void DrawRewardAnswer(ICanvas cv, RectF box, bool right, Color ink)
    {
        float len = Math.Min(box.Height * 0.35f, box.Width * 0.18f);
        float x = box.X + box.Width * 0.3f, y = box.Center.Y;
        if (right) KidTreeDrawable.Arrow(cv, x, y, len, true, ink);
        else DrawUpArrow(cv, x, y, len, ink);
        cv.FontColor = ink;
        cv.FontSize = 14;
        cv.DrawString(_rl.Marks[_rlR, _rlC, right ? 1 : 0].ToString(), box.X + box.Width * 0.55f, box.Y,
            box.Width * 0.4f, box.Height, HorizontalAlignment.Center, VerticalAlignment.Center);
    }
}
