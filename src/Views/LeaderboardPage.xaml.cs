/*
 * Shows a ranked list of students for a chosen class, or a per-level season table. The constructor
 * resolves the class list. OnAppearing, tab changes, class picks, refresh and the hide toggle all
 * rerun LoadAsync. For class, app and all, LoadAsync scores each student's results with local
 * helper functions, sorts them with tie-breaks and adds one row per student through MakeRow.
 * Season mode hands off to LoadSeasonAsync instead. Every load takes a new _loadGen number and
 * drops its result if a newer load started while it waited on the network.
 */
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;
using CylaRex.Models.Robot;

namespace CylaRex.Views;

/// <summary>
/// 🏆 الترتيب — نفس الصفحة للطالب والمعلم، والمعلم يقدر يخفي الترتيب عن الطلاب.
///
/// تبويبات الترتيب:
///   فصلي: تحديات الفصل فقط.
///   التطبيق: تحديات التطبيق فقط.
///   الكل: كل النتائج.
///   الموسم: جدول نقاط الموسم لكل مستوى على حدة.
/// الترتيب بمجموع الدرجات، وعند التساوي: النجوم ثم الأقل محاولات ثم الأسرع ثم الاسم.
/// </summary>
public partial class LeaderboardPage : ContentPage
{
    // ⚠️ لا تعيد تعريف `_svc` على شكل إنشاء جديد لنسخة ClassroomService:
    // استخدم النسخة الوحيدة المشتركة اللي فيها الفصول والطلاب المنضمين.
    private readonly ClassroomService _svc = ClassroomService.Instance;
    /// <summary>
    /// Joined class first, then the teacher's active classes. Filled once in the constructor.
    /// </summary>
    private List<ClassroomService.MyClass> _classes = new();
    /// <summary>
    /// The class being ranked. It is null only when ResolveClasses found no class, and LoadAsync
    /// then shows the join prompt.
    /// </summary>
    private ClassroomService.MyClass? _current;
    private RankMode _mode = RankMode.All;
    private bool _busy;
    /// <summary>
    /// Generation counter shared by LoadAsync and LoadSeasonAsync. Each takes ++_loadGen and checks
    /// it after every await, so an older, slower load never adds rows on top of a newer one.
    /// </summary>
    private int _loadGen;
    const int LegacyAttempts = 99;
    static readonly TimeSpan LegacyWorkTime = TimeSpan.FromDays(30);

    enum RankMode { Class, App, All, Season }

    public LeaderboardPage(bool season = false)
    {
        // The mode is set before UpdateModeButtons so that a season entry highlights the right
        // tab. Data loads later, in OnAppearing.
        InitializeComponent();
        _classes = ResolveClasses();
        _current = _classes.FirstOrDefault();
        // The picker only makes sense with two or more classes. LoadAsync recomputes this and also
        // hides it in season mode.
        ClassPickerBtn.IsVisible = _classes.Count > 1;
        if (season) _mode = RankMode.Season; // 🏆 دخول مباشر على تبويب الموسم
        UpdateModeButtons();
    }

    void OnModeClass(object? s, EventArgs e) => SetMode(RankMode.Class);
    void OnModeApp(object? s, EventArgs e) => SetMode(RankMode.App);
    void OnModeAll(object? s, EventArgs e) => SetMode(RankMode.All);
    void OnModeSeason(object? s, EventArgs e) => SetMode(RankMode.Season);
    void SetMode(RankMode mode)
    {
        // Tapping the active tab does nothing, which avoids a needless reload.
        if (_mode == mode) return;
        _mode = mode;
        UpdateModeButtons();
        // Fire-and-forget: stale completions are discarded by the _loadGen check inside LoadAsync.
        _ = LoadAsync();
    }

    void UpdateModeButtons()
    {
        void Style(Button b, bool on)
        {
            b.BackgroundColor = on ? Theme.Teal : Colors.Transparent;
            b.TextColor = on ? Colors.White : Theme.SilkscreenDim;
        }
        Style(ModeClassBtn, _mode == RankMode.Class);
        Style(ModeAppBtn, _mode == RankMode.App);
        Style(ModeAllBtn, _mode == RankMode.All);
        Style(ModeSeasonBtn, _mode == RankMode.Season);
        // The level selector belongs to the season tab only. LoadSeasonAsync decides whether to
        // show it there.
        if (_mode != RankMode.Season) SeasonLevelBtn.IsVisible = false;
        // The active season tab uses the Led colour instead of Teal, overriding the Style call
        // above.
        if (_mode == RankMode.Season) ModeSeasonBtn.BackgroundColor = Theme.Led;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _ = LoadAsync();
    }

    List<ClassroomService.MyClass> ResolveClasses()
    {
        var list = new List<ClassroomService.MyClass>();
        // Put the joined class first so the constructor's FirstOrDefault picks it as the default.
        if (_svc.JoinedClassCode is { } jc)
            list.Add(new ClassroomService.MyClass { Code = jc, Name = _svc.JoinedClassName });
        foreach (var c in _svc.GetActiveClasses())
            if (list.All(x => x.Code != c.Code)) list.Add(c);
        return list;
    }

    /// <summary>مستوى جدول الموسم: اختيار المدرّب، وإلا مستوى الطالب، والمدرّب يبدأ بالمبتدئ.</summary>
    SkillLevel? _seasonLevel;
    /// <summary>
    /// Precedence: the level picked in this page, then the user's own level, then Beginner for a
    /// teacher. A student with no level gets null, and LoadSeasonAsync then shows the join message.
    /// </summary>
    SkillLevel? SeasonLevel => _seasonLevel ?? ClassroomService.Instance.MyLevel
                               ?? (ClassroomService.Instance.IsTeacher ? SkillLevel.Beginner : null);

    async void OnSeasonLevelClicked(object? sender, EventArgs e)
    {
        var names = SkillLevels.All.Select(l => SkillLevels.NameAr(l)).ToArray();
        var pick = await DisplayActionSheetAsync("جدول أي مستوى؟", "إلغاء", null, names);
        // A cancelled or dismissed sheet gives a string that is not in names (or null), so IndexOf
        // returns -1 and the current level is kept.
        int idx = Array.IndexOf(names, pick);
        if (idx < 0) return;
        _seasonLevel = SkillLevels.All[idx];
        // Cleared here because this path calls LoadSeasonAsync directly and skips the clearing
        // done in LoadAsync.
        RankList.Children.Clear();
        await LoadSeasonAsync();
    }

    async Task LoadSeasonAsync()
    {
        // Takes its own generation, even when called from LoadAsync, so a level change made
        // mid-load cancels the earlier season fetch.
        int gen = ++_loadGen;
        StatusLbl.IsVisible = true;
        StatusLbl.Text = "⏳ جارٍ التحميل...";
        bool teacher = ClassroomService.Instance.IsTeacher;
        // Only teachers can switch levels; for them the button label shows the level currently in
        // effect.
        SeasonLevelBtn.IsVisible = teacher;
        if (teacher && SeasonLevel is { } lv) SeasonLevelBtn.Text = "جدول مستوى: " + SkillLevels.NameAr(lv);
        if (SeasonLevel is not { } level)
        {
            StatusLbl.IsVisible = true;
            StatusLbl.Text = "انضم لفصل الأول — جدول الموسم بيتحسب لكل مستوى على حدة.";
            return;
        }
        var season = await SeasonService.Instance.GetCurrentSeasonAsync(level);
        if (gen != _loadGen) return;
        if (season == null)
        {
            StatusLbl.IsVisible = true;
            StatusLbl.Text = "🏁 مفيش موسم مفتوح لمستوى " + SkillLevels.NameAr(level) + " دلوقتي.\nأول ما المدرب يفتح موسم جديد هتلاقي الجدول هنا!";
            return;
        }
        var standings = await SeasonService.Instance.GetStandingsAsync(level);
        if (gen != _loadGen) return;
        if (standings == null)
        {
            StatusLbl.Text = "تعذّر تحميل جدول الموسم — تأكد من الاتصال وجرّب 🔄";
            return;
        }
        StatusLbl.IsVisible = false;
        RuleLbl.Text = BuildPointsRule();
        RuleLbl.IsVisible = true;
        // The date line has three cases. No End gives nothing. A running season shows the end
        // date, plus the announce date if one is set. An ended season shows the announce date only
        // if it is still in the future, otherwise a waiting message. Dates are stored in UTC and
        // shown in local time.
        string windowLine = season.End is { } e
            ? (!season.Ended
                ? $"ينتهي: {e.ToLocalTime():dd/MM/yyyy}" + (season.Announce is { } an ? $" · 🏆 إعلان البطل: {an.ToLocalTime():dd/MM/yyyy}" : "")
                : season.Announce is { } fin && fin > DateTime.UtcNow
                    ? $"الموسم انتهى 🏁 — إعلان البطل: {fin.ToLocalTime():dd/MM/yyyy}"
                    : "الموسم انتهى 🏁 — في انتظار إعلان البطل")
            : "";
        RankList.Children.Add(new Label
        {
            Text = "🏁 " + season.Title + (windowLine.Length > 0 ? "\n🗓 " + windowLine : ""),
            TextColor = Theme.Led, FontSize = 14, FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2),
        });
        // A season with no standings yet still shows its title header above this message.
        if (standings.Count == 0)
        {
            RankList.Children.Add(new Label
            {
                Text = "الجدول لسه فاضي — نقاط أول بطولة بتتحسب أول ما تتأرشف. 🚀",
                TextColor = Theme.SilkscreenDim, FontSize = 12.5,
                HorizontalTextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10),
            });
            return;
        }
        string me = FirebaseService.GetOrCreateDeviceId();
        string[] medals = { "🥇", "🥈", "🥉" };
        // Rows follow the order the service returns. The position i gives the rank, so equal
        // points still get different numbers.
        for (int i = 0; i < standings.Count; i++)
        {
            var s = standings[i];
            // The current device's own row is matched by device id and highlighted.
            bool isMe = s.DeviceId == me;
            var rowGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(36)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 8,
            };
            rowGrid.Add(new Label { Text = i < 3 ? medals[i] : $"{i + 1}", TextColor = Theme.Amber, FontSize = i < 3 ? 17 : 13.5, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center }, 0, 0);
            rowGrid.Add(new Label { Text = s.Name + (isMe ? " (أنت)" : ""), TextColor = Colors.White, FontSize = 14, FontAttributes = isMe ? FontAttributes.Bold : FontAttributes.None, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation }, 1, 0);
            // Season points, and T from the standing after the flag.
            rowGrid.Add(new Label { Text = $"{s.Pts} نقطة · 🏁 {s.T}", TextColor = Theme.SilkscreenDim, FontSize = 12.5, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }, 2, 0);
            RankList.Children.Add(new Border
            {
                StrokeThickness = 1, Stroke = isMe ? Theme.Led : Theme.TraceLine,
                BackgroundColor = isMe ? Theme.LedSoft : Theme.BoardSurface,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Padding = new Thickness(14, 10), Content = rowGrid,
            });
        }
    }

    /// <summary>صف الطالب في الترتيب: المجموع ثم النجوم ثم الأقل محاولات ثم الأسرع ثم الاسم.</summary>
    sealed class Standing
    {
        /// <summary>
        /// Matched against the local device id to mark the user's own row.
        /// </summary>
        public string DeviceId { get; set; } = "";
        public string Name { get; set; } = "";
        public int Points { get; set; }
        public int Stars { get; set; }
        public int Solved { get; set; }
        public int Attempts { get; set; }
        public TimeSpan WorkTime { get; set; }
        public bool HasQualityData { get; set; } = true;
    }

    async Task LoadAsync()
    {
        int gen = ++_loadGen;
        // Old rows are cleared at once, before any await, so a tab switch never shows the previous
        // tab's list.
        RankList.Children.Clear();
        RuleLbl.IsVisible = false;
        StatusLbl.IsVisible = true;
        bool seasonMode = _mode == RankMode.Season;
        TopTitleLbl.Text = seasonMode ? "🏁 ترتيب الموسم" : "🏆 الترتيب";
        ClassPickerBtn.IsVisible = !seasonMode && _classes.Count > 1;
        // Season mode uses its own loader and has no hide control, so the hide button is hidden
        // first.
        if (seasonMode) { HideRankBtn.IsVisible = false; await LoadSeasonAsync(); return; }
        if (_current == null) { StatusLbl.Text = "انضم لفصل أولاً عشان تشوف الترتيب 🎓\n(تبويب «فصلي»)"; return; }

        ClassPickerBtn.Text = $"📚 {_current.Name}  ·  {_current.Code}  ▾";
        StatusLbl.Text = "⏳ جارٍ التحميل...";

        // إظهار/إخفاء الترتيب — فعل المعلم (وتُطبَّق قواعد Firebase عليه).
        bool hidden = await _svc.IsRankingHiddenAsync(_current.Code);
        // Dropped if another load began while the hidden flag was being fetched.
        if (gen != _loadGen) return;
        HideRankBtn.IsVisible = _svc.IsTeacher;
        HideRankBtn.Text = hidden ? "👁 إظهار الترتيب للطلاب" : "🙈 إخفاء الترتيب عن الطلاب";
        // Teachers still see a hidden ranking. Only students get the placeholder.
        if (hidden && !_svc.IsTeacher)
        {
            StatusLbl.IsVisible = true;
            StatusLbl.Text = "🤫 الترتيب مخفي دلوقتي — هيظهر لما المعلم يعلنه.\nركّز في حلّك، إنت قدها! 💪";
            RuleLbl.IsVisible = false;
            return;
        }

        var report = await _svc.GetClassReportAsync(_current.Code);
        if (gen != _loadGen) return;
        if (report == null) { StatusLbl.Text = "⚠️ تعذّر التحميل — تحقق من الإنترنت واضغط 🔄"; return; }

        var circuitChallenges = await _svc.GetCircuitChallengesAsync(_current.Code);
        if (gen != _loadGen) return;
        // Max grade per class challenge id. On a duplicate id the last one wins, and ids missing
        // here fall back to 100 in Grade.
        var maxGradeById = new Dictionary<string, int>();
        foreach (var ch in circuitChallenges)
            maxGradeById[ch.Id] = ch.MaxGrade;
        // Ids in the local challenge library count as app challenges. Every other result key
        // counts as a class challenge.
        var appIds = ChallengeLibrary.GetAll().Select(c => c.Id).ToHashSet();

        bool IsApp(string challengeId) => appIds.Contains(challengeId);

        // App challenges add the raw parts. Example: circuit 40 + builder 30 + stars 3 +
        // compensation 5 − deduction 10 = 68. Class challenges go through FinalGrade with the
        // challenge's max grade, then add bonus and compensation and subtract the deduction.
        // Math.Max keeps a large deduction from going below 0.
        int Grade(string challengeId, ClassroomService.ResultEntry r) => Math.Max(0, IsApp(challengeId)
            ? r.CircuitScore + r.BuilderScore + r.Stars + r.Compensation - r.Deduction
            : CircuitChallengeEvaluator.FinalGrade(r.CircuitScore, r.BuilderScore, maxGradeById.GetValueOrDefault(challengeId, 100)) + r.Bonus + r.Compensation - r.Deduction);

        // The All tab, and any other mode that reaches this point, counts every result.
        bool InScope(string challengeId) => _mode switch
        {
            RankMode.Class => !IsApp(challengeId),
            RankMode.App => IsApp(challengeId),
            _ => true,
        };

        Standing Build(ClassroomService.StudentReport s)
        {
            // Points and stars are summed over every in-scope entry, solved or not. Attempts and
            // work time below count solved entries only.
            var entries = s.Results.Where(kv => InScope(kv.Key)).ToList();
            int attempts = 0;
            TimeSpan work = TimeSpan.Zero;
            bool quality = true;
            foreach (var kv in entries)
            {
                var r = kv.Value;
                if (!r.Solved) continue;
                // A solved entry with zero attempts recorded gets LegacyAttempts instead.
                if (r.Attempts > 0) attempts += r.Attempts;
                else { attempts += LegacyAttempts; quality = false; }

                DateTime start = r.History.Count > 0 ? r.History[0].At : default;
                // Time source order: the stored TimeSec, then completion time minus the first
                // history timestamp (only if both exist and completion is later), then
                // LegacyWorkTime.
                if (r.TimeSec > 0)
                    work += TimeSpan.FromSeconds(r.TimeSec);
                else if (start != default && r.CompletedAt is { } done && done > start)
                    work += done - start;
                else { work += LegacyWorkTime; quality = false; }
            }
            return new Standing
            {
                DeviceId = s.DeviceId,
                Name = s.Name,
                Points = entries.Sum(kv => Grade(kv.Key, kv.Value)),
                Stars = entries.Sum(kv => kv.Value.Stars),
                Solved = entries.Count(kv => kv.Value.Solved),
                Attempts = attempts,
                WorkTime = work,
                HasQualityData = quality,
            };
        }

        // Blocked students are left out. Order: more points, then more stars, then fewer attempts,
        // then less work time, then name.
        var standings = report.Where(s => !s.IsBlocked).Select(Build)
            .OrderByDescending(s => s.Points)
            .ThenByDescending(s => s.Stars)
            .ThenBy(s => s.Attempts)
            .ThenBy(s => s.WorkTime)
            .ThenBy(s => s.Name)
            .ToList();
        // Reached when the report is empty or every student is blocked.
        if (standings.Count == 0) { StatusLbl.Text = "لسه مفيش طلاب في الفصل"; return; }

        StatusLbl.IsVisible = false;
        RuleLbl.IsVisible = true;
        string me = FirebaseService.GetOrCreateDeviceId();
        int rank = 0;
        foreach (var s in standings)
        {
            rank++;
            // Ranks are sequential, so tied students still get different numbers.
            RankList.Children.Add(MakeRow(rank, s, s.DeviceId == me));
        }
    }

    /// <summary>
    /// Chooses the largest unit that fits: 45 s → "45 ث", 90 s → "1 د 30 ث", 26 h → "1 يوم 2 س 0
    /// د", dropping seconds at day scale.
    /// </summary>
    static string FormatWork(TimeSpan t) => t.TotalMinutes < 1 ? $"{t.Seconds} ث"
        : t.TotalHours < 1 ? $"{t.Minutes} د {t.Seconds} ث"
        : t.TotalDays < 1 ? $"{(int)t.TotalHours} س {t.Minutes} د {t.Seconds} ث"
        : $"{(int)t.TotalDays} يوم {t.Hours} س {t.Minutes} د";

    View MakeRow(int rank, Standing s, bool isMe)
    {
        string medal = rank switch { 1 => "🥇", 2 => "🥈", 3 => "🥉", _ => $"{rank}" };
        var rankLbl = new Label
        {
            Text = medal,
            TextColor = rank <= 3 ? Colors.White : Theme.SilkscreenDim,
            FontSize = rank <= 3 ? 22 : 16,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 36,
        };
        var nameLbl = new Label { Text = isMe ? s.Name + "  (أنت)" : s.Name, TextColor = isMe ? Theme.Led : Colors.White, FontSize = 15, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.End };
        string quality = s.Solved > 0 && s.HasQualityData ? $"  ·  🔁 {s.Attempts} محاولة  ·  ⏱ {FormatWork(s.WorkTime)}" : "";
        var detailLbl = new Label { Text = $"⭐ {s.Stars}  ·  أنجز {s.Solved} تحدٍ{quality}", TextColor = Theme.SilkscreenDim, FontSize = 12, HorizontalTextAlignment = TextAlignment.End };
        var pointsLbl = new Label { Text = $"{s.Points}", TextColor = Theme.Amber, FontSize = 20, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
        var unitLbl = new Label { Text = "نقطة", TextColor = Theme.SilkscreenFaint, FontSize = 10, HorizontalOptions = LayoutOptions.Center };

        var pointsCol = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center, WidthRequest = 54 };
        pointsCol.Children.Add(pointsLbl);
        pointsCol.Children.Add(unitLbl);

        var infoCol = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        infoCol.Children.Add(nameLbl);
        infoCol.Children.Add(detailLbl);

        // Columns: rank, points, then name and details filling the rest.
        var rowGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 10,
            Padding = new Thickness(12, 10),
        };
        Grid.SetColumn(rankLbl, 0);
        Grid.SetColumn(pointsCol, 1);
        Grid.SetColumn(infoCol, 2);
        rowGrid.Children.Add(rankLbl);
        rowGrid.Children.Add(pointsCol);
        rowGrid.Children.Add(infoCol);

        return new Border
        {
            BackgroundColor = isMe ? Theme.LedSoft : (rank <= 3 ? Theme.BoardSurface : Theme.BoardSurface),
            Stroke = isMe ? Theme.Led : (rank == 1 ? Theme.Amber : Theme.TraceLine),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = rowGrid, Padding = 0,
        };
    }

    async void OnBackClicked(object? sender, EventArgs e)
    {
        // Pops only when a page lies beneath, so a root page does not try to pop itself.
        if (Navigation.NavigationStack.Count > 1)
            await Navigation.PopAsync();
    }

    async void OnToggleHideRankClicked(object? sender, EventArgs e)
    {
        if (_current == null) return;
        // The current state is read back from the label that LoadAsync set: an eye prefix means
        // the ranking is hidden now, so this tap shows it.
        bool nowHidden = !HideRankBtn.Text.StartsWith("👁");
        if (!await _svc.SetRankingHiddenAsync(_current.Code, nowHidden))
        {
            await DisplayAlertAsync("تعذّر الحفظ", "تأكّد من الاتصال وحاول تاني.\n\nلو المشكلة مستمرة: قاعدة hideRanking ناقصة في Firebase — ضيف تحت classrooms/$joinCode:\n\"hideRanking\": { \".read\": true, \".write\": true }", "حسناً");
            return;
        }
        await DisplayAlertAsync(nowHidden ? "الترتيب مخفي 🤫" : "الترتيب ظاهر ✅",
            nowHidden ? "الطلاب مش هيشوفوا الترتيب لحد ما تعلنه — للتشويق! 🎬" : "الطلاب دلوقتي يقدروا يشوفوا الترتيب.",
            "تمام");
        // The reload refetches the flag and relabels the button, which keeps the text-based check
        // above in step with the saved state.
        await LoadAsync();
    }

    static string BuildPointsRule()
    {
        string[] medals = { "🥇", "🥈", "🥉" };
        var parts = new List<string>();
        // Ranks 1–10 are listed, medals for the top three and a keycap digit tag for the rest.
        // Rank 11's value is shown as the points for taking part.
        for (int r = 1; r <= 10; r++)
        {
            string tag = r <= 3 ? medals[r - 1] : $"{r}\u20E3";
            parts.Add($"{tag}{SeasonService.PointsForRank(r)}");
        }
        int participation = SeasonService.PointsForRank(11);
        return "نقاط الموسم بتتجمع من كل بطولة: " + string.Join(" · ", parts) + $" · والمشاركة {participation} — اللعب المستمر بيكسب!";
    }

    async void OnRefreshClicked(object? sender, EventArgs e)
    {
        // _busy only blocks repeated refresh taps. Overlap with other triggers is handled by the
        // _loadGen check.
        if (_busy) return;
        _busy = true;
        try { await LoadAsync(); }
        finally { _busy = false; }
    }

    async void OnPickClassClicked(object? sender, EventArgs e)
    {
        if (_classes.Count <= 1) return;
        var options = _classes.Select(c => c.Name + " · " + c.Code).ToArray();
        var pick = await DisplayActionSheetAsync("اختر الفصل", "إلغاء", null, options);
        // A null pick means the sheet was dismissed.
        if (pick is null or "إلغاء") return;
        // The class is found by rebuilding the same "name · code" text shown in the sheet. If two
        // labels match, the first is used.
        var chosen = _classes.FirstOrDefault(c => c.Name + " · " + c.Code == pick);
        if (chosen == null) return;
        _current = chosen;
        await LoadAsync();
    }

    async void OnSeasonHallClicked(object? sender, EventArgs e)
    {
        // An InvalidOperationException from the push is caught and ignored, so it does not leave
        // this async void handler.
        try { await Navigation.PushAsync(new SeasonHallPage()); }
        catch (InvalidOperationException) { }
    }
}
