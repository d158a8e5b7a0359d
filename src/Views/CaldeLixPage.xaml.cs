/*
 * Runs the code-behind of a three-level AI lab page (Explorer, Trainer, Engineer), with each level
 * shown in its own panel. The constructor wires the drawables and runs each stage's Init* setup.
 * OnAppearing then picks the level: a level already set, a bridge flag, the class assignment, then
 * the saved choice, and finally the picker. ShowLevel is the one place that switches panels, loads
 * that level's lessons and hides the panel behind a first-visit intro. Each opened lesson is added
 * to a comma-separated preference string, so read progress survives restarts.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class CaldeLixPage : ContentPage
{
    private readonly QtrCalibration _calib = new();
    private readonly QtrCalibDrawable _calibScene = new();
    /// <summary>
    /// Both label arrays have a fixed length of eight, which caps how many entries these rows can
    /// show.
    /// </summary>
    private readonly Label[] _calibRawLbls = new Label[8];
    private readonly Label[] _calibCalLbls = new Label[8];
    /// <summary>
    /// Not readonly, so the whole rule can be swapped for a new instance later.
    /// </summary>
    private TraditionalRule _rule = new(null, null, 20, RuleAction.Stop, RuleAction.Go, false, CylaRex.Engine.ConditionOperator.Less, 0);
    private readonly Perceptron _aiP = new(1);
    /// <summary>
    /// A Dictionary guarantees no enumeration order, so the list below is what holds an order for
    /// these integer keys.
    /// </summary>
    private readonly Dictionary<int, bool> _aiEx = new();
    private readonly List<int> _aiOrder = new();
    private readonly WallSceneDrawable _ruleLane = new() { DigitScale = 10 };
    private readonly WallSceneDrawable _aiLane = new() { DigitScale = 10 };
    private readonly NeuronLesson _lesson = new();
    private double _target = 1;
    private readonly List<double> _wTrail = new();
    private readonly LossCurveDrawable _lossCurve = new();
    private readonly ComputationGraphDrawable _graph = new();
    private readonly Dataset _ds = new(3, NetActions, 200);
    /// <summary>
    /// Not readonly so the network can be rebuilt; _netSeed starts equal to the seed 1 passed here.
    /// </summary>
    private Mlp _net = new(new[] { 3, 4, 3 }, 1);
    private int _netSeed = 1;
    private readonly NetworkDrawable _netView = new();
    private readonly TrainTestChartDrawable _trainTest = new();
    private readonly DecisionMapDrawable _decisionMap = new();
    private readonly List<(double, double)> _lossHistory = new();
    /// <summary>
    /// -1 is the "nothing chosen" value for both indices.
    /// </summary>
    private int _thinkHomeIndex = -1;
    private int _signHomeIndex = -1;
    /// <summary>
    /// Mutable widths: each box is 12 units narrower than its column.
    /// </summary>
    private double ColW = 124;
    private double BoxW = 112;
    private readonly TreeChartDrawable _treeEdges = new();
    private readonly Dictionary<int, Border> _treeBoxes = new();
    private IReadOnlyList<FlowNode> _treeFlow = Array.Empty<FlowNode>();
    private IReadOnlyList<int> _treeLit = Array.Empty<int>();
    private readonly Perceptron _ep = new(1);
    private readonly WallSceneDrawable _exScene = new() { ShowDigits = false };
    private readonly Dictionary<int, bool> _exExamples = new();
    private readonly List<int> _exQueue = new();
    private readonly List<Border> _exDots = new();
    private readonly FreePadDrawable _exPad = new();
    private readonly ExplorerTurnDrawable _exTurn = new();
    private readonly List<List<List<PointF>>> _exDrawStrokes = new();
    private int _exTreeLit = -1;
    private readonly List<Drawing> _exDrawExamples = new();
    private readonly List<Border> _exDrawDots = new();
    private List<List<PointF>> _exLastStrokes = new();
    /// <summary>
    /// Seeded from Random.Shared, so each page instance gets a different random sequence.
    /// </summary>
    private readonly RewardLab _rl = new(Random.Shared.Next());
    private readonly RewardSceneDrawable _rlScene = new();
    private readonly RewardTriesDrawable _rlTries = new();
    private readonly SortSceneDrawable _sortScene = new();
    private readonly List<(Thing, bool)> _sortExamples = new();
    private readonly List<Thing> _sortTeachQueue = new();
    private readonly List<Thing> _sortTryQueue = new();
    private readonly List<Border> _sortDots = new();
    private readonly Perceptron _leftMotor = new(2);
    private readonly Perceptron _rightMotor = new(2);
    /// <summary>
    /// Four slots; a null entry means that slot has no action assigned.
    /// </summary>
    private readonly LineAction?[] _table = new LineAction?[4];
    private readonly LineTrack _track = LineTrack.Default();
    private readonly LineTrackDrawable _lineScene = new();
    private readonly MistakesChartDrawable _lineChart = new();
    private readonly List<int> _lineRounds = new();
    private readonly List<(Border, Label, Border[])> _caseUi = new();
    private readonly PidTrackDrawable _pidScene = new();
    private readonly ErrorChartDrawable _errorChart = new();
    private PidHardware _pidHw = PidHardware.Lab;
    private readonly Dictionary<string, Label> _stageMarks = new();
    private readonly AiIntroView _endIntro = new();
    private readonly SignPadDrawable _signPad = new();
    private readonly SignGalleryDrawable _signRuleGallery = new();
    private readonly SignGalleryDrawable _signAiGallery = new();
    private readonly SignGalleryDrawable _signExamplesGallery = new();
    /// <summary>
    /// Three weight views, matching the three progress bars and three percent labels below.
    /// </summary>
    private readonly SignWeightsDrawable[] _signWeights = { new(), new(), new() };
    private readonly HashSet<int> _signPicked = new();
    private readonly List<Drawing> _signExamples = new();
    private readonly ProgressBar[] _signBarViews = new ProgressBar[3];
    private readonly Label[] _signBarPct = new Label[3];
    /// <summary>
    /// -1 means no count has been recorded yet.
    /// </summary>
    private int _signRuleRights = -1;
    private readonly AiIntroView _stageIntro = new();
    private readonly List<(View, bool)> _stageHidden = new();
    private readonly ThinkTrackDrawable _thinkScene = new();
    private readonly List<StudentLine> _myLines = new();
    private readonly List<Border> _thinkTabs = new();
    private DriveAction _myOtherwise = DriveAction.Forward;

    private readonly Perceptron _p = new(1);

    // عيّنات المدرّب
    public ObservableCollection<AiExampleRow> Examples { get; } = new();
    private readonly WallSceneDrawable _scene = new();
    private readonly BalanceDrawable _balance = new();
    private readonly MistakesChartDrawable _chart = new();
    private readonly List<int> _rounds = new();

    public ObservableCollection<AiLessonRow> Lessons { get; } = new();
    private int _openLesson = -1;

    /// <summary>
    /// Starts at 5, the upper end of the 0–5 range that MoveRobotTo clamps to.
    /// </summary>
    private int _robotD = 5;
    public CaldeLixPage()
    {
      

        // Must run first, because the named XAML elements used below are null until it has run.
        InitializeComponent();
PidPinsView.PinLayout = RobotPinLayout.Pid;
ObstaclePinsView.PinLayout = RobotPinLayout.Obstacle;
LinePinsView.PinLayout = RobotPinLayout.Line;
NetPinsView.PinLayout = RobotPinLayout.Network;
ThinkPinsView.PinLayout = RobotPinLayout.Corridor;
// Both commands are assigned before BindingContext is set, so the first binding pass already sees
// them.
RemoveExampleCommand = new Command<AiExampleRow>(RemoveExample);
// The null check skips taps whose command parameter is not a row.
OpenLessonCommand = new Command<AiLessonRow>(r => { if (r != null) OpenLesson(r.Index); });

        // The page binds to itself, so Examples and Lessons are read straight from this instance.
        BindingContext = this;
        SceneView.Drawable = _scene;
        BalanceView.Drawable = _balance;
        ChartView.Drawable = _chart;
        


        // The timer is only created here, with 16 ms per tick (about 60 ticks a second). Nothing
        // here starts it, but OnDisappearing stops it.
        _tiltTimer = Dispatcher.CreateTimer();
        _tiltTimer.Interval = TimeSpan.FromMilliseconds(16);
        _tiltTimer.Tick += OnTiltTick;
		
        StatusLbl.Text = "حرّك الروبوت، وعلّمه فين يقف وفين يمشي.";
        // Refresh runs before the stage Init calls, so the first scene reflects the starting
        // distance of 5.
        Refresh();
InitLineStage();
        InitPidStage();
        InitCalib();
        InitEngineer();
        InitExplorer();
        InitExplorerDraw();
        InitExplorerSort();
        InitExplorerReward();
        InitExplorerVoice();
        InitCompare();
        InitThink();
        InitSign();InitFlows();
// The handler finishes the intro only if a level was already chosen.
InitProgress(); IntroView.Completed += OnIntroCompleted;
        
    }
    
    /// <summary>
    /// Because of the early return, coming back to the page keeps the current level instead of
    /// choosing again. The two bridge flags take priority over the class lookup.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_level != null) return;
        if (_bridgeRule != null) { ShowLevel(CaldeLixLevel.Trainer); return; }
        if (_pidBridge) { ShowLevel(CaldeLixLevel.Engineer); return; }
        try
        {
            // A class assignment wins over the saved choice. If the lookup throws, the error is
            // logged and the picker is shown, so the page never stays blank.
            var fromClass = await CaldeLixLevels.FromClassAsync();
            var lvl = fromClass ?? CaldeLixLevels.SavedChoice;
            if (lvl == null) ShowPicker();
            else ShowLevel(lvl.Value);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("CaldeLixPage.OnAppearing", ex);
            ShowPicker();
        }
    }
    /// <summary>
    /// Cancels any running task and stops the timer and narration before calling SaveWork, so
    /// nothing keeps ticking after the page leaves.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _runCts?.Cancel();
        _tiltTimer.Stop();
		NarrationService.Stop();
        SaveWork();
    }

    /// <summary>
    /// Hides only the under-development card and the trainer panel; the other panels keep whatever
    /// visibility they had.
    /// </summary>
    private void ShowPicker()
    {
        PickLevelCard.IsVisible = true;
        UnderDevCard.IsVisible = false;
        TrainerPanel.IsVisible = false;
    }
    /// <summary>
    /// Sets _level first, because OnIntroCompleted and OnIntroAgain read it to find out which intro
    /// belongs to which level.
    /// </summary>
    private void ShowLevel(CaldeLixLevel level)
    {
        _level = level;
        PickLevelCard.IsVisible = false;

        LevelNameLbl.Text = CaldeLixLevels.NameAr(level);
        LevelCodeLbl.Text = CaldeLixLevels.Code(level);
        LoadLessons(level);
        // زرار الديبج نفسه بيعرض الحالي؛ التنبيه خاص بالكلاسيك
        MarkTab(DbgExplorerBtn, level == CaldeLixLevel.Explorer);
        MarkTab(DbgTrainerBtn, level == CaldeLixLevel.Trainer);
        MarkTab(DbgEngineerBtn, level == CaldeLixLevel.Engineer);

        // While this stays true, UnderDevCard is hidden and the title block at the end does not
        // run.
        bool implemented = true;      // الثلاثة كلها مفعّلة دلوقتي
        string introKey = CaldeLixIntro.KeyOf(level);
        // Arriving through the PID bridge counts as intro done, so that path goes straight to the
        // Engineer panel.
        bool introDone = CaldeLixIntro.IsDone(introKey) || _pidBridge;

        // التمهيد بيظهر أول زيارة بس — بعدها بيتبنى اللوحة علطول
        IntroView.IsVisible = !introDone;
        IntroAgainBtn.IsVisible = introDone;
        // Only teachers can skip the first-visit intro.
        if (!introDone)
            IntroView.Load(CaldeLixIntro.For(introKey),
                big: level == CaldeLixLevel.Explorer,
                canSkip: ClassroomService.Instance.IsTeacher,
                finishText: "يلا للمعمل", skipText: "تخطّي التمهيد (للمعلم)");

        // اللوحة الصحيحة بس، وبنفس الترتيب اللي كانت قبل التمهيد
        ExplorerPanel.IsVisible = introDone && level == CaldeLixLevel.Explorer;
        TrainerPanel.IsVisible = introDone && level == CaldeLixLevel.Trainer;
        EngineerPanel.IsVisible = introDone && level == CaldeLixLevel.Engineer;
        // ماز 3D كمهمة استكشاف اختيارية — في لوحة الكلاسيك بس
        MazeCardBtn.IsVisible = introDone;
        PlaceEndCard(level, introDone);
        // The bridge jumps need the intro to be done; otherwise they wait until ShowLevel runs
        // again after the intro completes.
        if (introDone && _bridgeRule != null && level == CaldeLixLevel.Trainer)
            ShowStage(2);   // جاي من «الروبوت من الصفر»: القلب هو خلقة الفرع
        if (introDone && _pidBridge && level == CaldeLixLevel.Engineer)
            ShowEngStage(3);   // جاي من «القطار على الخط»: يبدأ من تمام الكنترلر

        UnderDevCard.IsVisible = !implemented;
        if (!implemented)
        {
            UnderDevTitleLbl.Text = CaldeLixLevels.NameAr(level);
            UnderDevCodeLbl.Text = CaldeLixLevels.Code(level);
        }
    }
    /// <summary>
    /// Only the picker saves the choice; the debug handlers below switch levels without saving.
    /// </summary>
    private void Pick(CaldeLixLevel l) { CaldeLixLevels.SaveChoice(l); ShowLevel(l); }
    private void OnPickExplorer(object s, TappedEventArgs e) => Pick(CaldeLixLevel.Explorer);
    private void OnPickTrainer(object s, TappedEventArgs e) => Pick(CaldeLixLevel.Trainer);
    private void OnPickEngineer(object s, TappedEventArgs e) => Pick(CaldeLixLevel.Engineer);

    private void OnDebugExplorer(object s, TappedEventArgs e) => ShowLevel(CaldeLixLevel.Explorer);
    private void OnDebugTrainer(object s, TappedEventArgs e) => ShowLevel(CaldeLixLevel.Trainer);
    private void OnDebugEngineer(object s, TappedEventArgs e) => ShowLevel(CaldeLixLevel.Engineer);

    // «اللي قرأته» بيفضل محفوظ إعدادك — الطالب بيرجع يلاقيه محسوب
    private static HashSet<string> ReadIds() =>
        Preferences.Get(ReadLessonsKey, "")
                   .Split(',', StringSplitOptions.RemoveEmptyEntries)
                   .ToHashSet();

    /// <summary>
    /// Rebuilds the rows from that level's lesson list. Each row is marked read when its Id is in
    /// the saved set.
    /// </summary>
    private void LoadLessons(CaldeLixLevel level)
    {
        var done = ReadIds();
        Lessons.Clear();
        var all = CaldeLixLessons.For(level);
        for (int i = 0; i < all.Count; i++)
            Lessons.Add(new AiLessonRow(i, all[i], done.Contains(all[i].Id)));
        UpdateLessonsProgress();
        UpdateLessonsVisibility();
    }
    private void UpdateLessonsVisibility()
    {
        // Students never see the lessons card, even when the level has lessons.
        LessonsCard.IsVisible = Lessons.Count > 0 && ClassroomService.Instance.IsTeacher;
    }
    private void OnLessonsToggle(object s, TappedEventArgs e)
    {
        LessonsBody.IsVisible = !LessonsBody.IsVisible;
        // Switches between two chevron glyphs to match the body's visibility.
        LessonsChevron.Text = LessonsBody.IsVisible ? "\uF077" : "\uF078";
    }

    private void UpdateLessonsProgress()
    {
        int read = Lessons.Count(l => l.Read);
        // For example, 2 read out of 5 shows "2 من 5". An empty list shows nothing.
        LessonsProgressLbl.Text = Lessons.Count == 0 ? "" : $"{read} من {Lessons.Count}";
    }

    /// <summary>
    /// Indexes out of range are ignored. The body is rebuilt from scratch on each open, so old
    /// paragraphs never pile up.
    /// </summary>
    private void OpenLesson(int index)
    {
        if (index < 0 || index >= Lessons.Count) return;
        _openLesson = index;
        var row = Lessons[index];
        var lesson = row.Lesson;

        // Index 0 of four lessons gives "LESSON 1 / 4".
        LessonStepLbl.Text = $"LESSON {index + 1} / {Lessons.Count} · {lesson.Code}";
        LessonTitleLbl.Text = lesson.Title;

        LessonBodyStack.Children.Clear();
        foreach (var para in lesson.Paragraphs)
        {
            LessonBodyStack.Children.Add(new Label
            {
                Text = para,
                Style = (Style)Application.Current.Resources["BodyText"],
                TextColor = (Color)Application.Current.Resources["Silkscreen"],
                FontSize = 15
            });
        }

        // The formula box appears only when the lesson has a formula.
        bool hasFormula = lesson.Formula != null;
        LessonFormulaBox.IsVisible = hasFormula;
        LessonFormulaLbl.Text = lesson.Formula ?? "";

        LessonPrevBtn.IsEnabled = index > 0;
        // On the last lesson the button text changes, and OnLessonNext closes the overlay instead
        // of moving on.
        LessonNextLbl.Text = index < Lessons.Count - 1 ? "الدرس الجاي" : "يلا نجرّب";

        // A lesson is written as read only once, the first time it is opened.
        if (!row.Read)
        {
            row.Read = true;
            // Reads the saved set again instead of building it from Lessons, so IDs already read
            // in other levels are kept when the string is rewritten.
            var all = ReadIds(); all.Add(lesson.Id);
            Preferences.Set(ReadLessonsKey, string.Join(",", all));
            UpdateLessonsProgress();
        }
        LessonOverlay.IsVisible = true;
    }

    /// <summary>
    /// At the last index this closes the overlay instead of opening index + 1.
    /// </summary>
    private void OnLessonNext(object s, TappedEventArgs e)
    {
        if (_openLesson < Lessons.Count - 1) OpenLesson(_openLesson + 1);
        else CloseLesson();
    }
    private void OnLessonPrev(object s, TappedEventArgs e)
    {
        if (_openLesson > 0) OpenLesson(_openLesson - 1);
    }
    private void OnLessonClose(object s, TappedEventArgs e) => CloseLesson();
    private void CloseLesson()
    {
        LessonOverlay.IsVisible = false;
        _openLesson = -1;
    }
    /// <summary>
    /// While a lesson is open, the hardware back button closes it and the page stays.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (LessonOverlay.IsVisible) { CloseLesson(); return true; }
        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// Blocked while _busy is set, so the maze cannot open during a run.
    /// </summary>
    private async void OnOpenMaze(object sender, TappedEventArgs e)
    {
        if (_busy) return;
        await Navigation.PushAsync(new MazeLabPage(_level));
    }

    /// <summary>
    /// Marks the intro done before calling ShowLevel, so ShowLevel now sees introDone and shows the
    /// panel.
    /// </summary>
    private void OnIntroCompleted(object sender, EventArgs e)
    {
        if (_level is not CaldeLixLevel level) return;   // الأولى بتحدّد المستوى
        CaldeLixIntro.MarkDone(CaldeLixIntro.KeyOf(level));
        ShowLevel(level);
        // The scroll is started but not awaited.
        ScrollToAsync(IntroAgainBtn);
    }

    /// <summary>
    /// Unlike the first visit, anyone can skip a replayed intro. The intro is not unmarked as done,
    /// so leaving and coming back shows the panel again.
    /// </summary>
    private void OnIntroAgain(object s, TappedEventArgs e)
    {
        if (_busy || _level is not CaldeLixLevel level) return;
        IntroView.Load(CaldeLixIntro.For(CaldeLixIntro.KeyOf(level)),
            big: level == CaldeLixLevel.Explorer,
            canSkip: true,
            finishText: "يلا للمعمل", skipText: "تخطّي التمهيد (للمعلم)");
        IntroView.IsVisible = true;
        IntroAgainBtn.IsVisible = false;
        // Hides all four panels at once while the intro replays.
        EngineerPanel.IsVisible = MazeCardBtn.IsVisible =
            TrainerPanel.IsVisible = ExplorerPanel.IsVisible = false;
        ScrollToAsync(IntroView);
    }

    /// <summary>
    /// An open lesson is closed first. Otherwise the run is cancelled, and the page pops only when
    /// another page is below it.
    /// </summary>
    private async void OnBackClicked(object sender, TappedEventArgs e)
    {
        if (LessonOverlay.IsVisible) { CloseLesson(); return; }
        _runCts?.Cancel();
        if (Navigation.NavigationStack.Count > 1)
            await Navigation.PopAsync();
    }

    /// <summary>الروبوت بيتحرّك هو — زرار أو لمسة على القضبان.</summary>
    private void MoveRobotTo(int d)
    {
        // Ignores taps while _busy is set, so the robot does not jump during a run.
        if (_busy) return;             // في حركة في النص
        // For example, "closer" at 0 asks for -1 and stays at 0; "farther" at 5 stays at 5.
        _robotD = Math.Clamp(d, 0, 5);
        Refresh();
    }
    private void OnCloserClicked(object s, TappedEventArgs e) => MoveRobotTo(_robotD - 1);
    private void OnFartherClicked(object s, TappedEventArgs e) => MoveRobotTo(_robotD + 1);

    private void OnSceneTapped(object s, TappedEventArgs e)
    {
        // Taps with no position are ignored. The horizontal tap position is turned into a distance
        // by the scene drawable.
        if (e.GetPosition(SceneView) is { } p)
            MoveRobotTo(_scene.DistanceAt((float)p.X));
    }

    /// <summary>
    /// Both buttons go through Teach; the stop flag is the only difference.
    /// </summary>
    private void OnTeachStop(object s, TappedEventArgs e) => Teach(stop: true);
    private void OnTeachGo(object s, TappedEventArgs e) => Teach(stop: false);
}
