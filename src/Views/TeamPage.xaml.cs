/*
 * Keeps a team page in sync with the team service by polling every two seconds while the page is
 * visible. Each refresh fetches the state for the service's current team code. If the team is gone
 * or the local user is no longer a member, it drops the membership and shows the no-team panel.
 * Otherwise it draws the lineup, role lanes and inspection, then awaits the cup, practice and
 * parts refreshes one after another. Cup, practice and parts data live in fields keyed by what
 * they were fetched for and when, so most ticks redraw from cache instead of calling the network.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CylaRex.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CylaRex.Views;

// «فريقي» — مهمة واحدة مقسومة على تلات محطات، يقدروا يشتغلوا فيها في نفس الوقت.
// الكابتن هو اللي بيوزّع المهام التلاتة، والروبوت لازم يعدّي الفحص قبل السباق.
public partial class TeamPage : ContentPage
{
    private readonly TeamService _svc = TeamService.Instance;
    private IDispatcherTimer? _poll;
    /// <summary>
    /// _polling is true for the whole of RefreshAsync, so a tick that fires while an earlier
    /// refresh is still awaiting returns at once instead of starting a second overlapping fetch.
    /// </summary>
    private bool _busy, _polling;

    private TeamService.TeamState? _team;
    /// <summary>
    /// Cached inspection result; Check reruns the assembly check only when _checkFor no longer
    /// equals _partsAt, so the two-second redraw does not repeat the work on unchanged parts.
    /// </summary>
    private TeamAssemblyCheck.Result? _check;
    // بمفتاح وقت الأجزاء اللي اتفحصوا عليهم.
    private System.DateTime _checkFor = System.DateTime.MinValue;

    /// <summary>
    /// Cup cache: _cupFor is the cup code the data belongs to and _cupAt is its UTC fetch time, and
    /// together they limit fetches to one per 20 seconds per cup; _cupLoading stops a second fetch
    /// from starting while one is in flight.
    /// </summary>
    private CupService.CupInfo? _cup;
    private bool _cupLoading;
    private string _cupFor = "";
    private System.DateTime _cupAt = System.DateTime.MinValue;

    private PracticeService.Info? _practice;
    private PracticeService.TeamLine? _practiceLine;
    private bool _practiceLoading;
    private string _practiceFor = "";
    private System.DateTime _practiceAt = System.DateTime.MinValue;

    private CupService.CupMatch? _match;
    private bool _matchLoading;
    private System.DateTime _matchAt = System.DateTime.MinValue;
    private bool _entering;

    private bool _partsLoading;
    private Dictionary<string, TeamBuildService.PartInfo> _parts = new();
    private System.DateTime _partsAt = System.DateTime.MinValue;

    private int? _logoPending;                    // شكل تمّ اختياره ولسه محفوظش

    private const string JerseyPath = "M24,6 L34,2 Q43,10 52,2 L62,6 L82,20 L72,34 L64,28 V78 H22 V28 L14,34 L4,20 Z";

    public TeamPage()
    {
        InitializeComponent();
        // Prefills the name entry from preferences, falling back to the signed-in username or an
        // empty string when there is none.
        var saved = Preferences.Get("team_my_name",
            AuthService.Instance.CurrentUsername ?? "");
        // لو الاسم اللي محفوظ هو الكود نفسه (اتكتب غلط في الخانة وقت الانضمام) ما نعرضوش
        MyNameEntry.Text = TeamService.LooksLikeCode(saved) ? "" : saved;
    }

    // ───────────────────── دورة الحياة ─────────────────────

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The timer is created once and reused across appearances; OnDisappearing only stops it.
        _poll ??= Dispatcher.CreateTimer();
        _poll.Interval = System.TimeSpan.FromSeconds(2);
        // Removing the handler before adding it keeps repeated appearances from attaching
        // OnPollTick more than once per tick.
        _poll.Tick -= OnPollTick;
        _poll.Tick += OnPollTick;
        _poll.Start();
        // Refreshes immediately instead of waiting for the first tick; the task is discarded
        // because RefreshAsync catches its own failures.
        _ = RefreshAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _poll?.Stop();
    }

    private void OnPollTick(object? s, System.EventArgs e) => _ = RefreshAsync();

    // ───────────────────── التحديث ─────────────────────

    private bool IsPageLive => Window != null || Parent != null;

    private async Task RefreshAsync()
    {
        if (_polling) return;
        var code = _svc.CurrentCode;
        // An empty code means the user is not in a team, so the no-team panel is shown without a
        // network call, and Render(null) also clears _team.
        if (code.Length == 0)
        {
            LoadState.Hide();
            Render(null);
            return;
        }

        _polling = true;
        // أوّل تحميل بس — التحديث الجاي (كل ٢ ثانية) بيتمّ بصمت، مفيش داعي نرجع الدايرة تاني
        if (_team == null && !LoadState.IsShowing)
            LoadState.ShowLoading("بيحمّل فريقك…");
        try
        {
            var t = await _svc.GetAsync(code);
            LoadState.Hide();
            // If the user switched or left the team during the await, the result belongs to the
            // old code and is dropped; the finally block still clears _polling.
            if (code != _svc.CurrentCode) return; // اتغيّر الفريق أثناء الجلب
            // A null result means the team no longer exists, and a missing uid means the user was
            // removed; either way the local membership is forgotten.
            if (t == null || t.Find(_svc.MyUid) == null)
            {
                // Taken from _team before Render(null) clears it, so the status message appears
                // only when a team was on screen and not on a first load.
                bool wasInOne = _team != null;     // كنت في فريق ودلوقتي لأ
                _svc.Forget();
                Render(null);
                if (wasInOne) ShowStatus(t == null
                    ? "الفريق اتحذف."
                    : "الكابتن شالك من الفريق.");
                return;
            }
            // The team is drawn before the slower cup, practice and parts calls, and a failure in
            // any of them reaches the catch with _team already set, so the offline panel stays
            // hidden.
            Render(t);
            await RefreshCupAsync(t);
            await RefreshPracticeAsync(t, false);
            await RefreshPartsAsync(t);
        }
        catch
        {
            // بنفرّق بين أوّل تحميل فشل ونص صفحة متحمّلة قبل كدة: الأوّل بيبان كلابس مفتوح،
            // والتاني بنسيبه على حاله.
            if (_team == null)
                LoadState.ShowOffline("«فريقي» محتاج نت عشان يجيب فريقك وأعضاءه. اتأكّد من الواي فاي أو البيانات، واضغط «حاول تاني».");
        }
        finally { _polling = false; }
    }

    private void OnLoadRetry(object? sender, System.EventArgs e)
    {
        // If a refresh is already running, RefreshAsync returns at once and the running one hides
        // this loading state when its fetch returns.
        LoadState.ShowLoading("بيحمّل فريقك…");
        _ = RefreshAsync();
    }

    // ───────────────────── الرسم ─────────────────────

    private void Render(TeamService.TeamState? team)
    {
        // _team is the shared latest state: RefreshAsync uses it to tell a first load from a
        // removal, and RefreshCupAsync rereads it after its own await.
        _team = team;
        NoTeamPanel.IsVisible = team == null;
        TeamPanel.IsVisible   = team != null;
        if (team == null) return;

        var me        = _svc.MyUid;
        var isCaptain = team.IsCaptain(me);

        // الكارت العلوي — الاسم والكود وعدد الأعضاء من 3
        TeamNameLbl.Text = team.Name;
        TeamCodeLbl.Text = team.Code;
        LockLbl.Text     = team.Locked ? "LOCKED" : "OPEN";
        SeatsLbl.Text    = $"{team.Members.Count} / 3";

        // الخروج متاح طول ما الفريق فاتح
        LeaveLbl.IsVisible = !team.Locked;
        // A captain who is the only member gets the delete wording, because leaving would leave no
        // one in the team.
        LeaveLbl.Text      = isCaptain && team.Members.Count == 1 ? "احذف الفريق" : "اخرج من الفريق";

        Crest.Initials = Initials(team.Name);
        // A logo chosen but not yet saved takes priority over the stored one, so a poll does not
        // overwrite the captain's pending choice.
        Crest.Emblem   = _logoPending ?? team.Logo;
        var canEditLogo = isCaptain && !team.Locked;
        CrestEditBadge.IsVisible = canEditLogo;
        // Once the team locks or the user stops being captain, an open picker is closed; while it
        // stays open it is rebuilt on each render.
        if (!canEditLogo) LogoPicker.IsVisible = false;
        if (LogoPicker.IsVisible) BuildLogoRow();

        // التلات خانات — دايماً تلاتة؛ الخانة اللي مفيهاش حد بتفضل فاضية
        LineupGrid.Children.Clear();
        // Seat 1 is the captain's seat. The subtitle joins the captain tag, the role title and the
        // "you" tag with separators, then the Trim call strips stray spaces and dots. For example,
        // seat 2 with no role held by the local user builds " · " plus the "you" tag, and the trim
        // leaves only the tag.
        for (int seat = 1; seat <= 3; seat++)
        {
            var m = team.Members.FirstOrDefault(x => x.Seat == seat);
            var role = m == null ? null : team.RoleOf(m.Uid);
            var sub = m == null ? "ادّي الكود لزميلك"
                                : (seat == 1 ? "كابتن" : "")
                                + (role == null ? "" : (seat == 1 ? " · " : "") + TeamService.RoleTitle(role))
                                + (m.Uid == me ? " · أنت" : "");
            var chip = Jersey(seat, m?.Name ?? "مكان فاضي", sub.Trim(' ', '·'),
                              m == null ? null
                              : seat == 1 ? Token("JerseyCaptain") : Token("JerseyMember"));

            // الكابتن يقدر يشيل أي خانة تانية
            if (isCaptain && m != null && m.Seat != 1 && !team.Locked)
            {
                var member = m;
                chip.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() => OnMemberTapped(member))
                });
            }
            // Seat n goes in column n−1 of row 0, so the three seats keep fixed positions even
            // when a seat is empty.
            LineupGrid.Add(chip, seat - 1, 0);
        }

        RolesHintLbl.Text = isCaptain
            ? "اضغط على أي مهمة واختار مين يمسكها — التلاتة بيشتغلوا في نفس الوقت والروبوت بيتجمّع من شغلهم."
            : "الكابتن هو اللي بيوزّع المهام.";

        // شرايط المهام — كل شريط فيه حالة الجزء بتاعه
        RolesStack.Children.Clear();
        // الألوان على حسب المهمة، مش العضو اللي ماسكها.
        foreach (var role in TeamService.RoleKeys)
        {
            // A role with no holder yields null, and the lane then shows the unassigned text.
            var who = team.Roles.TryGetValue(role, out var h) ? team.NameOf(h) : null;

            // Keys other than builder and wiring all fall to the third icon and colour pair.
            var (icon, color, soft) = role switch
            {
                "builder" => ("\uF0AD", Token("Copper"), Token("CopperSoft")),
                "wiring"  => ("\uF1E6", Token("Teal"),   Token("TealSoft")),
                _         => ("\uF121", Token("Led"),    Token("LedSoft")),
            };
            // Marks the lane the local user holds so it can be shown differently.
            var isMine = team.Roles.TryGetValue(role, out var hh) && hh == me;
            var lane = Lane(icon, color, soft,
                            TeamService.RoleTitle(role),
                            who ?? "لسه ما اتوزّعش", isMine,
                            PartStatus(role));
            var r = role;
            // Every lane gets a tap handler for every member; the role is copied into r for the
            // closure.
            lane.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => OnLaneTapped(r))
            });
            RolesStack.Children.Add(lane);
        }

        RenderInspection();
    }

    /// <summary>
    /// Follows Arabic counting forms: 1 and 2 have their own words, 3 to 10 use the plural noun,
    /// and numbers above 10 use the singular. For example, 11 gives the digits followed by the
    /// singular noun.
    /// </summary>
    private static string Problems(int n) => n switch
    {
        2 => "مشكلتين",
        1 => "مشكلة واحدة",
        _ when n > 10 => Digits(n) + " مشكلة",
        _ => Digits(n) + " مشاكل",
    };

    private TeamAssemblyCheck.Result Check()
    {
        if (_check == null || _checkFor != _partsAt)
        {
            // A failing check becomes an empty Result, so one bad parts record cannot throw out of
            // Render; _checkFor is still updated, so the failed check is not retried until the
            // parts change.
            try   { _check = TeamAssemblyCheck.Run(_parts); }
            catch { _check = new TeamAssemblyCheck.Result(); }  // ملف قياس مجموعة واحد جاي من نسخة أحدث مش هيقطع الصفحة كلها
            _checkFor = _partsAt;
        }
        return _check;
    }

    // الفحص ظاهر هنا في قسم مستقل، محطة محطة.
    private void RenderInspection()
    {
        var check = Check();
        var errors = check.Errors;
        var ok = check.Complete;

        var stampColor = ok ? Token("Led") : Token("Amber");
        InspectStamp.Stroke    = stampColor;
        InspectStampLbl.TextColor = stampColor;
        InspectStampLbl.Text   = ok ? "جاهز للسباق" : "مش جاهز";

        // Three outcomes: complete, blocked by errors, or no errors yet but not complete because
        // some role has not submitted.
        InspectSummaryLbl.Text = ok
            ? "كل حاجة متوصّلة ومتربطة صح. اتدرّبوا على المتاهة."
            : errors > 0
                ? "فيه " + Problems(errors) + " لازم تتصلّح قبل السباق."
                : "الفحص هيكمل لما الأدوار التلاتة يبعتوا شغلهم.";

        InspectStack.Children.Clear();
        foreach (var st in check.Stations)
        {
            var box = new VerticalStackLayout { Spacing = 4 };
            box.Children.Add(new Label
            {
                Text = st.Title + (st.Errors > 0 ? "  ·  " + Digits(st.Errors) : ""),
                FontFamily = "TajawalBold", FontSize = 13.5,
                TextColor = st.Errors > 0 ? Token("Amber") : Token("Silkscreen"),
            });
            // Findings are sorted by level, highest first, so level-2 items lead each station,
            // then level 1, then the rest.
            foreach (var f in st.Findings.OrderByDescending(x => x.Level))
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
                    ColumnSpacing = 6,
                };
                row.Add(new Label
                {
                    Text = icon, FontFamily = "FA", FontSize = 11,
                    TextColor = color,
                    Margin = new Thickness(0, 3, 0, 0),
                    HorizontalOptions = LayoutOptions.Center,
                });
                // The right-to-left mark makes a finding that starts with Latin text or digits
                // still lay out right to left.
                row.Add(new Label
                {
                    Text = "\u200F" + f.Text,
                    Style = Style("BodyText"), FontSize = 12,
                    TextColor = f.Level == 1 ? Token("SilkscreenDim") : Token("Silkscreen"),
                }, 1, 0);
                box.Children.Add(row);
            }
            InspectStack.Children.Add(box);
        }
    }

    // ───────────────────── الانضمام لبطولة ─────────────────────

    private async Task RefreshCupAsync(TeamService.TeamState team)
    {
        var isCaptain = team.IsCaptain(_svc.MyUid);

        // لسه ما اشتركش — نعرض خانة الكود وزر التسجيل
        var notIn = team.Cup.Length == 0;
        CupJoinPanel.IsVisible = notIn;
        CupInfoPanel.IsVisible = !notIn;
        MazeCard.IsVisible     = !notIn;   // كارت المتاهة بيخف لحد ما نكون جوّا بطولة
        CupStubLbl.Text        = team.Cup.Length > 0 ? team.Cup : "CUP";
        // Only the captain sees the cup code entry and register button; other members see the hint
        // alone.
        CupCodeEntry.IsVisible = CupRegisterBtn.IsVisible = isCaptain;
        CupJoinHintLbl.Text    = isCaptain
            ? "اكتب كود البطولة اللي المدرّب ادّاهولك، وسجّل فريقك."
            : "الكابتن هو اللي بيسجّل الفريق في البطولة.";

        // Clearing _cupFor when the team is in no cup forces a fresh fetch if it later joins one,
        // even the same cup.
        if (notIn) { CupTitleLbl.Text = "البطولة"; _cup = null; _cupFor = ""; return; }

        // بيانات البطولة بتتجاب كل ٢٠ ثانية بس؛ في الوسط بنرسم اللي معانا.
        if (_cupLoading || (_cupFor == team.Cup && System.DateTime.UtcNow - _cupAt < System.TimeSpan.FromSeconds(20)))
        {
            RenderCup(team);
            return;
        }

        _cupLoading = true;
        try
        {
            _cup    = await CupService.Instance.GetAsync(team.Cup);
            _cupFor = team.Cup;
            _cupAt  = System.DateTime.UtcNow;
        }
        catch { if (_cupFor != team.Cup) return; /* نعرض آخر بيانات — بدل ما الصفحة تبقى فاضية */ }
        finally { _cupLoading = false; }

        // بنرسم بآخر حالة للفريق، لأنها ممكن تكون اتغيّرت أثناء الجلب.
        var current = _team;
        if (current != null) RenderCup(current);
    }
}
