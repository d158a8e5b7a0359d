/*
 * Builds the teacher's dashboard for one classroom: a row per library challenge with an assign
 * checkbox, a deadline button and a deadline label, plus the circuit-task list and one card per
 * student. The constructor builds the rows first and then starts LoadAsync, which fills them from
 * ClassroomService. The rows are keyed by challenge id in _checkBoxes and _deadlineLabels, so
 * LoadAsync and the deadline code can find them. Deadline picks are saved through the service, and
 * the local copy changes only after a save succeeds. OnAppearing uses two flags to decide whether
 * to reload the data or show a rehearsal report.
 */
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Robot;
using CylaRex.Services;
using static CylaRex.Services.ClassroomService;


namespace CylaRex.Views;



/// <summary>
/// Teacher view of one of their classrooms: the challenge-assignment picker
/// with per-challenge deadlines, the teacher-designed circuit tasks, and one
/// report card per student.
/// </summary>
public partial class ClassroomDashboardPage : ContentPage
{
    private readonly ClassroomService _svc = ClassroomService.Instance;
    private readonly MyClass _class;
    private readonly List<Challenge> _allChallenges = ChallengeLibrary.GetAll();
    /// <summary>
    /// One checkbox per challenge id, refilled by BuildAssignList; LoadAsync ticks those whose ids
    /// are in the assigned list.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _checkBoxes = new();
    /// <summary>
    /// Filled by MakeDeadlineControls; RefreshDeadlineLabel does nothing for an id that is not
    /// here.
    /// </summary>
    private readonly Dictionary<string, Label> _deadlineLabels = new(); // id → "MM/dd · status" label
    /// <summary>
    /// Replaced as a whole on each LoadAsync and edited one entry at a time by PickDeadlineAsync
    /// after a successful save.
    /// </summary>
    private Dictionary<string, DateTime> _deadlines = new();             // id → deadline (UTC)
    private bool _busy;
    private List<string> _assigned = new();

    private List<CircuitChallenge> _circuitChs = new(); // teacher-designed circuit tasks

    /// <summary>Last loaded class report.</summary>
    private List<StudentReport> _report = new();
    /// <summary>
    /// OnAppearing clears this and shows the rehearsal report once.
    /// </summary>
    private bool _rehearsing; // set while a rehearsal is open
    private bool _editingSolution; // while the teacher edits/tests their own key
    private bool _keyWarned;



    /// <summary>
    /// The rows must exist before LoadAsync runs, because it sets the checkboxes and labels they
    /// hold; LoadAsync is started but not awaited.
    /// </summary>
    public ClassroomDashboardPage(MyClass cls)
    {
        InitializeComponent();
        _class = cls;

        TitleLbl.Text = $"📊 {cls.Name} · {cls.Code}";
        BuildAssignList();
        _ = LoadAsync();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Returning from editing/testing the teacher's own solution key →
        // reload, because the class key just changed.
        if (_editingSolution)
        {
            _editingSolution = false;
            await LoadAsync();
            return;
        }

        if (!_rehearsing) return;
        _rehearsing = false;

        // Back from the rehearsal — show its report.
        var report = TournamentService.Instance.BuildRehearsalReport();
        if (report != null)
            await DisplayAlertAsync("🧪 سجل البروفة", report, "تمام");
    }

    private void BuildAssignList()
    {
        AssignList.Children.Clear();
        _checkBoxes.Clear();

        foreach (var ch in _allChallenges)
        {
            var check = new CheckBox
            {
                Color = Theme.Amber,
                VerticalOptions = LayoutOptions.Center
            };
            // A repeated challenge id overwrites the earlier checkbox entry, so only the last row
            // with that id gets updated.
            _checkBoxes[ch.Id] = check;

            var title = new Label
            {
                Text = ch.TitleAr ?? "",
                TextColor = Colors.White,
                FontSize = 14,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End
            };

            // Columns hold, in order, the checkbox, the deadline button, the deadline label and
            // the title, which takes the remaining width.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 6
            };

            Grid.SetColumn(check, 0);
            var (deadlineBtn, deadlineLbl) = MakeDeadlineControls(ch.Id);
            Grid.SetColumn(deadlineBtn, 1);
            Grid.SetColumn(deadlineLbl, 2);
            Grid.SetColumn(title, 3);

            row.Children.Add(check);
            row.Children.Add(deadlineBtn);
            row.Children.Add(deadlineLbl);
            row.Children.Add(title);

            // Tapping the title toggles the checkbox.
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => check.IsChecked = !check.IsChecked;
            title.GestureRecognizers.Add(tap);

            AssignList.Children.Add(row);
        }
    }

    private (Button, Label) MakeDeadlineControls(string challengeId)
    {
        var lbl = new Label
        {
            Text = "",
            TextColor = Theme.Amber,
            FontSize = 11,
            VerticalOptions = LayoutOptions.Center
        };
        _deadlineLabels[challengeId] = lbl;

        var btn = new Button
        {
            Text = "⏰",
            BackgroundColor = Theme.BoardRaised,
            TextColor = Colors.White,
            FontSize = 12,
            CornerRadius = 8,
            WidthRequest = 36,
            HeightRequest = 32,
            Padding = new Thickness(0)
        };

        var cap = challengeId;
        // Each button's handler passes only its own row's challenge id.
        btn.Clicked += (_, _) => PickDeadlineAsync(cap);

        return (btn, lbl);
    }

    /// <summary>
    /// With a deadline stored, the label shows the local date plus the service's status text,
    /// coloured with the ARGB string the service returns; without one, the label is blanked.
    /// </summary>
    private void RefreshDeadlineLabel(string challengeId)
    {
        if (!_deadlineLabels.TryGetValue(challengeId, out var lbl)) return;

        if (_deadlines.TryGetValue(challengeId, out var due))
        {
            var (text, color) = ClassroomService.DeadlineLabel(due);
            lbl.Text = $"{due.ToLocalTime():MM/dd} · {text}";
            lbl.TextColor = Color.FromArgb(color);
            return;
        }

        lbl.Text = "";
    }

    /// <summary>
    /// Cancelling either prompt returns zero, which the caller treats as a cancel. Negative or
    /// non-numeric input counts as 0. A total under one minute becomes 30 minutes, so "0" and "0"
    /// gives 30 minutes, while "2" and "15" gives 2:15. Minutes above 59 carry over, so 90 minutes
    /// becomes 1:30.
    /// </summary>
    private async Task<TimeSpan> AskHoursMinutesAsync()
    {
        var hStr = await DisplayPromptAsync("⏱ عدد الساعات", "كام ساعة؟ (حط 0 لو عايز دقائق بس)",
            "التالي", "إلغاء", null, 4, Keyboard.Numeric, "0");
        if (hStr == null) return TimeSpan.Zero;

        var mStr = await DisplayPromptAsync("⏱ عدد الدقائق", "كام دقيقة؟",
            "تمام", "إلغاء", null, 3, Keyboard.Numeric, "30");
        if (mStr == null) return TimeSpan.Zero;

        int hours = int.TryParse(hStr.Trim(), out var h) ? Math.Max(0, h) : 0;
        int minutes = int.TryParse(mStr.Trim(), out var m) ? Math.Max(0, m) : 0;

        var span = new TimeSpan(hours, minutes, 0);
        return span < TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(30) : span;
    }

    /// <summary>
    /// This is async void because it runs from a button's Clicked handler.
    /// </summary>
    private async void PickDeadlineAsync(string challengeId)
    {
        var choice = await DisplayActionSheetAsync("⏰ الموعد النهائي للتسليم", "إلغاء", null,
            "بدون موعد", "⏱ مدة مخصّصة (ساعات/دقائق)", "غداً", "بعد 3 أيام", "بعد أسبوع", "بعد أسبوعين");
        if (choice == null || choice == "إلغاء") return;

        DateTime? deadline;
        // The custom-duration option is recognised by its leading ⏱ symbol.
        if (choice.StartsWith("⏱"))
        {
            var span = await AskHoursMinutesAsync();
            if (span <= TimeSpan.Zero) return;
            deadline = DateTime.UtcNow.Add(span);
        }
        else
        {
            // The no-deadline option, and any text not listed here, maps to null, which clears the
            // deadline.
            deadline = choice switch
            {
                "غداً" => DateTime.UtcNow.AddDays(1),
                "بعد 3 أيام" => DateTime.UtcNow.AddDays(3),
                "بعد أسبوع" => DateTime.UtcNow.AddDays(7),
                "بعد أسبوعين" => DateTime.UtcNow.AddDays(14),
                _ => null
            };
        }

        // The local dictionary and label are left unchanged when the service reports failure.
        if (!await _svc.SetDeadlineAsync(_class.Code, challengeId, deadline))
        {
            await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
            return;
        }

        if (deadline == null)
            _deadlines.Remove(challengeId);
        else
            _deadlines[challengeId] = deadline.Value;

        RefreshDeadlineLabel(challengeId);
    }

    private async Task LoadAsync()
    {
        StatusLbl.Text = "⏳ جارٍ التحميل...";
        StatusLbl.IsVisible = true;

        // Started without awaiting, so it runs alongside the loads below.
        PublishSolutionKeyAsync();

        _assigned = await _svc.GetAssignedChallengesAsync(_class.Code);
        foreach (var (id, box) in _checkBoxes)
            box.IsChecked = _assigned.Contains(id);

        _circuitChs = await _svc.GetCircuitChallengesAsync(_class.Code);
        RebuildCircuitChList();

        // Refreshing every label also blanks the labels of challenges that no longer have a
        // deadline.
        _deadlines = await _svc.GetDeadlinesAsync(_class.Code);
        foreach (var id in _deadlineLabels.Keys)
            RefreshDeadlineLabel(id);

        var report = await _svc.GetClassReportAsync(_class.Code);
        // The list is cleared before the null check, so a failed load leaves no cards while
        // _report keeps the previous result.
        StudentsList.Children.Clear();

        if (report == null)
        {
            StatusLbl.Text = "⚠\uFE0F تعذّر التحميل — تحقق من الإنترنت واضغط 🔄";
            return;
        }

        _report = report;

        // An empty class is not an error: the join code is shown so the teacher can hand it out.
        if (report.Count == 0)
        {
            StatusLbl.Text = "لسه مفيش طلاب — أعطِ طلابك كود الانضمام: " + _class.Code;
            return;
        }

        StatusLbl.IsVisible = false;
        foreach (var student in report)
            StudentsList.Children.Add(MakeStudentCard(student));
    }
}
