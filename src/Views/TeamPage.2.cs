/*
 * Drives a team screen with three seats. A 2-second dispatcher timer runs only while the page is
 * showing and calls RefreshAsync. RefreshAsync fetches the team for the service's current code,
 * then loads cup data and role parts, in that order. Render rebuilds the seat lineup, the role
 * lanes and the assembly inspection from that state, while RenderCup and RenderMatch fill the cup
 * and match panels from cached results. Loading flags and timestamps in fields limit cup fetches
 * to one per 20 seconds and match fetches to one per 8, and cache the inspection until new parts
 * arrive.
 */
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>فريق الثلاثة — صفحة واحدة لكل أعضاء الفريق</summary>
public partial class TeamPage : ContentPage
{
    private readonly TeamService _svc = TeamService.Instance;
    private IDispatcherTimer? _poll;
    private bool _busy;
    private bool _polling;
    /// <summary>
    /// The last team passed to Render, or null when the no-team form is showing; cup and refresh
    /// code read it to know what is on screen.
    /// </summary>
    private TeamService.TeamState? _team;
    private TeamAssemblyCheck.Result? _check;
    /// <summary>
    /// Parts timestamp the cached _check was computed for; Check recomputes whenever this differs
    /// from _partsAt.
    /// </summary>
    private DateTime _checkFor = DateTime.MinValue;

    // بيانات البطولة — تتحمّل مرة في العشرين ثانية
    private CupService.CupInfo? _cup;
    /// <summary>
    /// Cup code that _cup belongs to. Empty means nothing is cached, so a team with a cup code
    /// always triggers a fetch.
    /// </summary>
    private string _cupFor = "";
    /// <summary>
    /// Starts at MinValue so the first 20-second age check always passes and the first call
    /// fetches.
    /// </summary>
    private DateTime _cupAt = DateTime.MinValue;
    private bool _cupLoading;
    private CupService.CupMatch? _match;
    /// <summary>
    /// Time of the last successful match fetch; MinValue lets the first RefreshMatchAsync call go
    /// through.
    /// </summary>
    private DateTime _matchAt = DateTime.MinValue;
    private bool _matchLoading;
    private bool _entering;

    // قطع الأدوار — منها بيتحسب فحص التجميع
    private Dictionary<string, TeamBuildService.PartInfo> _parts =
        new Dictionary<string, TeamBuildService.PartInfo>();
    private bool _partsLoading;
    /// <summary>
    /// Changes when new parts are stored, which invalidates the cached inspection through
    /// _checkFor.
    /// </summary>
    private DateTime _partsAt = DateTime.MinValue;

    // قميص اللوحة
    private const string JerseyPath =
        "M24,6 L34,2 Q43,10 52,2 L62,6 L82,20 L72,34 L64,28 V78 H22 V28 L14,34 L4,20 Z";

    public TeamPage()
    {
        InitializeComponent();
        // Prefills the name field from the saved preference, falling back to the signed-in
        // username, or to an empty string when there is none.
        MyNameEntry.Text =
            Preferences.Get("team_my_name", AuthService.Instance.CurrentUsername ?? "");
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The timer is created once and reused each time the page appears again.
        _poll ??= Dispatcher.CreateTimer();
        _poll.Interval = TimeSpan.FromSeconds(2);
        // Removing the handler before adding it keeps repeated appearances from subscribing
        // OnPollTick more than once.
        _poll.Tick -= OnPollTick;
        _poll.Tick += OnPollTick;
        _poll.Start();
        // Refreshes at once instead of waiting for the first 2-second tick.
        _ = RefreshAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops polling while the page is hidden; OnAppearing restarts the same timer.
        _poll?.Stop();
    }

    private void OnPollTick(object? s, EventArgs e) => _ = RefreshAsync();

    // الصفحة لسه قاعدة على شاشة
    private bool IsPageLive => Window != null || Parent != null;

    private async Task RefreshAsync()
    {
        // Ticks fire every 2 seconds whether or not the last refresh finished, so this flag drops
        // a tick while a fetch is still running.
        if (_polling) return;
        var code = _svc.CurrentCode;
        // With no stored team code there is nothing to fetch, so the page shows the join form.
        if (code.Length == 0) { Render(null); return; }
        _polling = true;
        try
        {
            var team = await _svc.GetAsync(code);
            // The code is read before the await; if the user joined or left meanwhile, this stale
            // result is thrown away.
            if (code != _svc.CurrentCode) return; // اتغيّر الكود وإحنا بنجيب
            // الفريق اتحذف أو أنا مش فيه — ارجع لفورم الدخول
            if (team == null || team.Find(_svc.MyUid) == null)
            {
                // A status message is shown only when a team was on screen before, so a first load
                // that finds nothing stays silent.
                var was = _team != null;
                _svc.Forget();
                Render(null);
                if (was) ShowStatus(team == null ? "الفريق اتحذف." : "الكابتن شالك من الفريق.");
                return;
            }
            Render(team);
            // Cup and parts refreshes are awaited here, inside the _polling guard, so the next
            // tick cannot start until both finish.
            await RefreshCupAsync(team);
            await RefreshPartsAsync(team);
        }
        catch { }
        finally { _polling = false; }
    }

    private void Render(TeamService.TeamState? team)
    {
        _team = team;
        NoTeamPanel.IsVisible = team == null;
        TeamPanel.IsVisible = team != null;
        if (team == null) return;
        var me = _svc.MyUid;
        var isCap = team.IsCaptain(me);

        TeamNameLbl.Text = team.Name;
        TeamCodeLbl.Text = team.Code;
        LockLbl.Text = team.Locked ? "LOCKED" : "OPEN";
        // The seat count is shown against a fixed total of three seats.
        SeatsLbl.Text = $"{team.Members.Count} / 3";
        LeaveLbl.IsVisible = !team.Locked;
        // A captain who is the only member deletes the team; everyone else just leaves.
        LeaveLbl.Text = isCap && team.Members.Count == 1 ? "احذف الفريق" : "اخرج من الفريق";
        CrestLbl.Text = Initials(team.Name);

        // ثلاث لوحات، واحدة لكل مكان في الفريق
        LineupGrid.Children.Clear();
        // Seats are numbered 1 to 3 and map to grid columns 0 to 2; seat 1 is the captain.
        for (int seat = 1; seat <= 3; seat++)
        {
            var m = team.Members.FirstOrDefault(x => x.Seat == seat);
            var roleKey = m == null ? null : team.RoleOf(m.Uid);
            // Example: the captain holding a role, viewing their own card, gets "كابتن · title ·
            // أنت". A non-captain with no role viewing their own card gets " · أنت", and the Trim
            // on the next line strips the leading space and dot.
            var sub = m == null ? "ادّي الكود لزميلك"
                : (m.Seat == 1 ? "كابتن" : "") +
                  (roleKey == null ? "" : (m.Seat == 1 ? " · " : "") + TeamService.RoleTitle(roleKey)) +
                  (m.Uid == me ? " · أنت" : "");
            // Empty seats get a null colour; the captain's seat is amber and the other filled
            // seats use the dim tone.
            var box = Jersey(seat, m?.Name ?? "مكان فاضي", sub.Trim(' ', '·'),
                m == null ? null : (seat == 1 ? Token("Amber") : Token("SilkscreenDim")));
            // Only an unlocked team's captain can tap a member, and never the captain's own seat
            // 1.
            if (isCap && m != null && m.Seat != 1 && !team.Locked)
            {
                var target = m;
                box.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() => OnMemberTapped(target))
                });
            }
            LineupGrid.Add(box, seat - 1, 0);
        }

        RolesHintLbl.Text = isCap
            ? "اضغط على أي مهمة واختار مين يمسكها — التلاتة بيشتغلوا في نفس الوقت والروبوت بيتجمّع من شغلهم."
            : "الكابتن هو اللي بيوزّع المهام.";
        RolesStack.Children.Clear();
        foreach (var key in TeamService.RoleKeys)
        {
            // Unassigned roles get a null name, which is shown as "not assigned yet".
            string? name = team.Roles.TryGetValue(key, out var uid) ? team.NameOf(uid) : null;
            // Only "builder" and "wiring" have their own styles; every other role key gets the
            // third style.
            var (icon, color, soft) = key switch
            {
                "builder" => ("\uF0AD", Token("Copper"), Token("CopperSoft")),
                "wiring" => ("\uF1E6", Token("Teal"), Token("TealSoft")),
                _ => ("\uF121", Token("Led"), Token("LedSoft")),
            };
            // Marks the lane that belongs to the viewing user, compared by uid.
            bool isMine = team.Roles.TryGetValue(key, out var roleUid) && roleUid == me;
            var lane = Lane(icon, color, soft, TeamService.RoleTitle(key), name ?? "لسه ما اتوزّعش",
                isMine, PartStatus(key));
            var k = key;
            lane.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => OnLaneTapped(k))
            });
            RolesStack.Children.Add(lane);
        }
        RenderInspection();
    }

    // ─── التجميع ─
    private static string Problems(int n) => n switch
    {
        2 => "مشكلتين",
        1 => "مشكلة واحدة",
        > 10 => Digits(n) + " مشكلة",
        _ => Digits(n) + " مشاكل",
    };

    private TeamAssemblyCheck.Result Check()
    {
        // بنحسب الفحص مرة لكل ما تيجي قطع جديدة، مش مع كل رسمة
        if (_check == null || _checkFor != _partsAt)
        {
            // A throwing check falls back to an empty Result. _checkFor is still updated, so it is
            // not retried until the parts change.
            try { _check = TeamAssemblyCheck.Run(_parts); }
            catch { _check = new TeamAssemblyCheck.Result(); }
            _checkFor = _partsAt;
        }
        return _check;
    }

    private void RenderInspection()
    {
        var r = Check();
        var errors = r.Errors;
        var complete = r.Complete;
        // الختم والملخّص بيتغيّروا مع بعض
        var tone = complete ? Token("Led") : Token("Amber");
        InspectStamp.Stroke = tone;
        InspectStampLbl.TextColor = tone;
        InspectStampLbl.Text = complete ? "جاهز للسباق" : "مش جاهز";
        // Three states: complete, problems found (with their count), or still waiting for the
        // three roles to submit their work.
        InspectSummaryLbl.Text = complete
            ? "كل حاجة متوصّلة ومتربطة صح. اتدرّبوا على المتاهة."
            : errors > 0
                ? "فيه " + Problems(errors) + " لازم تتصلّح قبل السباق."
                : "الفحص هيكمل لما الأدوار التلاتة يبعتوا شغلهم.";

        InspectStack.Children.Clear();
        foreach (var station in r.Stations)
        {
            var box = new VerticalStackLayout { Spacing = 4 };
            box.Children.Add(new Label
            {
                Text = station.Title + (station.Errors > 0 ? "  ·  " + Digits(station.Errors) : ""),
                FontFamily = "TajawalBold",
                FontSize = 13.5,
                TextColor = station.Errors > 0 ? Token("Amber") : Token("Silkscreen")
            });
            // اللي فيه مشاكل الأول — العين تروح قوام على طول
            foreach (var f in station.Findings.OrderByDescending(x => x.Level))
            {
                var (icon, color) = f.Level switch
                {
                    2 => ("\uF00D", Token("Amber")),
                    1 => ("\uF05A", Token("SilkscreenDim")),
                    _ => ("\uF00C", Token("Led")),
                };
                var row = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(18),
                        new ColumnDefinition(GridLength.Star),
                    },
                    ColumnSpacing = 6
                };
                row.Add(new Label
                {
                    Text = icon,
                    FontFamily = "FA",
                    FontSize = 11,
                    TextColor = color,
                    Margin = new Thickness(0, 3, 0, 0),
                    HorizontalOptions = LayoutOptions.Center
                });
                row.Add(new Label
                {
                    Text = "\u200F" + f.Text,
                    Style = Style("BodyText"),
                    FontSize = 12,
                    TextColor = f.Level == 1 ? Token("SilkscreenDim") : Token("Silkscreen")
                }, 1);
                box.Children.Add(row);
            }
            InspectStack.Children.Add(box);
        }
    }

    // ─── البطولة ────────────────────────────────────────────────────
    // حالة البطولة بتتحمّل جنب بيانات الفريق
    private async Task RefreshCupAsync(TeamService.TeamState team)
    {
        var isCap = team.IsCaptain(_svc.MyUid);
        // Join controls and cup info are mutually exclusive, both decided by whether the team has
        // a cup code.
        CupJoinPanel.IsVisible = team.Cup.Length == 0;
        CupInfoPanel.IsVisible = team.Cup.Length > 0;
        MazeCard.IsVisible = team.Cup.Length > 0; // حتى لو لسه المتاهة مقفولة
        CupStubLbl.Text = team.Cup.Length > 0 ? team.Cup : "CUP";
        CupCodeEntry.IsVisible = CupRegisterBtn.IsVisible = isCap;
        CupJoinHintLbl.Text = isCap
            ? "اكتب كود البطولة اللي المدرّب ادّاهولك، وسجّل فريقك."
            : "الكابتن هو اللي بيسجّل الفريق في البطولة.";
        if (team.Cup.Length == 0)
        {
            CupTitleLbl.Text = "البطولة";
            _cup = null;
            _cupFor = "";
            return;
        }
        // اسم وجدول البطولة بيتغيّروا نادر — بنجيبهم مرة في العشرين ثانية
        if (_cupLoading || _cupFor == team.Cup && DateTime.UtcNow - _cupAt < TimeSpan.FromSeconds(20))
        {
            RenderCup(team);
            return;
        }
        _cupLoading = true;
        try
        {
            _cup = await CupService.Instance.GetAsync(team.Cup);
            _cupFor = team.Cup;
            _cupAt = DateTime.UtcNow;
        }
        catch { return; }
        finally { _cupLoading = false; }
        // Renders with the current _team, not the argument, because the page may have changed
        // while the fetch was awaited.
        if (_team != null) RenderCup(_team);
    }

    private void RenderCup(TeamService.TeamState team)
    {
        var cup = _cup;
        var isCap = team.IsCaptain(_svc.MyUid);
        if (cup == null)
        {
            CupTitleLbl.Text = "البطولة";
            CupPhaseLbl.Text = "مش لاقيين البطولة دي — يمكن المدرّب حذفها.";
            return;
        }
        CupTitleLbl.Text = cup.Name;
        var phase = cup.Now();
        CupPhaseLbl.Text = phase switch
        {
            CupService.CupInfo.Phase.Waiting => "الفريق متسجّل · المتاهة هتتفتح مع بداية التحدي",
            CupService.CupInfo.Phase.Training => "التحدي بدأ · ابنوا الروبوت واتدرّبوا على المتاهة",
            CupService.CupInfo.Phase.BeforeExecution => "التدريب خلص · استعدّوا للتنفيذ",
            _ => "وقت التنفيذ · القرعة والمباريات على شاشة المدرّب",
        };
        CupScheduleLbl.Text =
            "بداية التحدي: " + CupService.When(cup.TrainFrom) +
            "\nنهاية التدريب: " + CupService.When(cup.TrainTo) +
            "\nالتنفيذ: " + CupService.When(cup.ExecAt) +
            "\nالفرق المسجّلة: " + Digits(Math.Max(1, cup.TeamCount));

        // Timeline step: Waiting is 0, Training and BeforeExecution share 1, and any other phase
        // is 2.
        RenderTimeline(phase switch
        {
            CupService.CupInfo.Phase.Waiting => 0,
            CupService.CupInfo.Phase.Training => 1,
            CupService.CupInfo.Phase.BeforeExecution => 1,
            _ => 2
        });

        MazePreview.Maze = cup.Maze;
        MazePreview.IsVisible = cup.Maze != null;
        // A null maze means the layout is not released yet, so the locked panel shows the training
        // start time instead.
        MazeLockedPanel.IsVisible = cup.Maze == null;
        MazeLockedLbl.Text = "شكل المتاهة مقفول لحد\n" + CupService.When(cup.TrainFrom);

        // بعد بدء التنفيذ مفيش خروج من البطولة
        CupLeaveLbl.IsVisible = isCap && phase != CupService.CupInfo.Phase.Execution;

        // Draws the cached match at once, then starts a background refresh whose result redraws it
        // again.
        RenderMatch();
        // خريطة المباريات بتتحمّل في الخلفية والصفحة مش مستنياها
        _ = RefreshMatchAsync(team);
    }

    private async Task RefreshMatchAsync(TeamService.TeamState team)
    {
        // Throttles to one match fetch per 8 seconds. _matchAt only moves on success, so a failed
        // fetch is retried on the next call.
        if (_matchLoading || team.Cup.Length == 0 ||
            DateTime.UtcNow - _matchAt < TimeSpan.FromSeconds(8)) return;
        _matchLoading = true;
        try
        {
            _match = await CupService.Instance.GetMatchAsync(team.Cup, team.Code);
            _matchAt = DateTime.UtcNow;
            RenderMatch();
        }
        catch { }
        finally { _matchLoading = false; }
    }

    // مكان فريقك في القرعة + الدخول للغرفة
    private void RenderMatch()
    {
        var m = _match;
        // The panel is hidden both when nothing is loaded and when the server reports NoTeam.
        CupMatchPanel.IsVisible = m != null && m.State != CupService.MatchState.NoTeam;
        // A null match gives a null state, which is not Live, so the enter button stays hidden.
        EnterRaceBtn.IsVisible = m?.State == CupService.MatchState.Live;
        if (m == null) return;
        CupMatchLbl.Text = m.State switch
        {
            CupService.MatchState.Champion => "أبطال البطولة!",
            CupService.MatchState.Out => $"خرجنا في {m.RoundName} أمام «{m.OpponentName}»",
            CupService.MatchState.Waiting => m.RoundName + " · مستنيين نعرف المنافس",
            CupService.MatchState.Ready => m.RoundName + " · ضد «" + m.OpponentName + "» — المدرّب لسه ما فتحش الغرفة",
            CupService.MatchState.Live => m.RoundName + " · ضد «" + m.OpponentName + "» — الغرفة مفتوحة",
            _ => "",
        };
    }
}
