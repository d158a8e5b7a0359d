/*
 * Renders the team page's cup, practice-field, match and part-status sections, and routes the user
 * into races, shootouts and practice runs. Each Refresh*Async method reads a service behind a
 * loading flag and a time stamp (_practiceAt, _matchAt, _partsAt) and stores the result in page
 * fields. The matching Render* method then only copies those fields into controls. Button handlers
 * share _busy (and race entry uses _entering) so only one network action runs at a time. Handlers
 * reset a stamp to DateTime.MinValue so the next refresh reads again instead of reusing the cached
 * answer.
 */
using CylaRex.Models.Robot;
using CylaRex.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace CylaRex.Views;

public partial class TeamPage
{
    // ---------------------------------------------------------------
    // Registration, the timeline, the maze frame and the practice field
    // ---------------------------------------------------------------

    void RenderCup(TeamService.TeamState team)
    {
        // _cup and _svc are read here but loaded elsewhere; captain is computed once and only
        // gates the leave link below.
        var cup = _cup;
        var captain = team.IsCaptain(_svc.MyUid);

        // A missing cup returns before the timeline, maze panels and match are touched, so those
        // controls keep whatever they last showed.
        if (cup == null)
        {
            CupTitleLbl.Text = "البطولة";
            CupPhaseLbl.Text = "مش لاقيين البطولة دي — يمكن المدرّب حذفها.";
            return;
        }

        CupTitleLbl.Text = cup.Name;
        var now = cup.Now();
        bool shootout = cup.IsShootout;

        // During Training a shootout cup picks one of three build instructions by SignalKind:
        // "cards", "pot", or any other value for the button variant. Execution and any unlisted
        // phase fall to the default text.
        CupPhaseLbl.Text = now switch
        {
            CupService.CupInfo.Phase.Waiting =>
                shootout ? "الفريق متسجّل · بطولة ضربات جزاء"
                         : "الفريق متسجّل · المتاهة هتتفتح مع بداية التحدي",
            CupService.CupInfo.Phase.Training =>
                shootout ? (cup.SignalKind == "cards"
                               ? "التحدي بدأ · ابنوا في المحاكي زرار على D2 ومقاومة متغيرة على A0 ولمبة على D9، واتدرّبوا في غرفة المدرّب"
                               : cup.SignalKind == "pot"
                                 ? "التحدي بدأ · ابنوا في المحاكي مقاومة متغيرة على A0 ولمبة على D9، واتدرّبوا في غرفة المدرّب"
                                 : "التحدي بدأ · ابنوا في المحاكي زرار على D2 ولمبة على D9، واتدرّبوا في غرفة المدرّب")
                         : "التحدي بدأ · ابنوا الروبوت واتدرّبوا على المتاهة",
            CupService.CupInfo.Phase.BeforeExecution =>
                "التدريب خلص · استعدّوا للتنفيذ",
            _ =>
                "وقت التنفيذ · القرعة والمباريات على شاشة المدرّب",
        };

        // Math.Max keeps the registered count at one or more, so a TeamCount of 0 is passed to
        // Digits as 1.
        CupScheduleLbl.Text =
            $"بداية التحدي: {CupService.When(cup.TrainFrom)}\n" +
            $"نهاية التدريب: {CupService.When(cup.TrainTo)}\n" +
            $"التنفيذ: {CupService.When(cup.ExecAt)}\n" +
            $"الفرق المسجّلة: {Digits(Math.Max(1, cup.TeamCount))}";

        // Four phases fold into three timeline steps: Waiting is 0, Training and BeforeExecution
        // share 1, and everything else is 2.
        int step = now switch
        {
            CupService.CupInfo.Phase.Waiting => 0,
            CupService.CupInfo.Phase.Training or CupService.CupInfo.Phase.BeforeExecution => 1,
            _ => 2,
        };
        RenderTimeline(step);

        // A shootout cup has no maze to show.
        MazeCard.IsVisible = !shootout;
        EnterRaceBtn.Text  = shootout ? "ادخل الضربات" : "ادخل السباق";

        MazePreview.Maze            = cup.Maze;
        // The preview and the locked panel are exclusive on cup.Maze being null; the locked label
        // text is filled either way.
        MazePreview.IsVisible       = cup.Maze != null;
        MazeLockedPanel.IsVisible   = cup.Maze == null;
        MazeLockedLbl.Text          = "شكل المتاهة مقفول لحد\n" + CupService.When(cup.TrainFrom);
        // The leave link shows only to the captain, and never once the cup is in Execution.
        CupLeaveLbl.IsVisible       = captain && now != CupService.CupInfo.Phase.Execution;

        // The cached match is drawn first so the panel appears at once. RefreshMatchAsync is then
        // started without awaiting and redraws when its throttled read finishes; it catches its
        // own exceptions.
        RenderMatch();
        _ = RefreshMatchAsync(team);
    }

    // Re-reads the practice field at most every 15 seconds unless forced,
    // and drops an answer that arrives after the team left or moved on.
    async Task RefreshPracticeAsync(TeamService.TeamState team, bool force = false)
    {
        // An empty saved code means the team has joined no field, so all practice state is cleared
        // and the join panel is shown.
        string code = PracticeService.SavedCode(team.Code);
        if (code.Length == 0) { _practice = null; _practiceFor = ""; RenderPractice(); return; }
        // The read is skipped when one is already in flight, or when it is not forced and the same
        // code was read under 15 seconds ago. With a read at t=0, a call at t=12 only re-renders,
        // while one at t=16 reads again.
        if (_practiceLoading || (!force && _practiceFor == code && DateTime.UtcNow - _practiceAt < TimeSpan.FromSeconds(15)))
        { RenderPractice(); return; }
        _practiceLoading = true;
        try
        {
            var info = await PracticeService.Instance.GetAsync(code);
            // The saved code is checked again after the await. If it changed, the answer is
            // dropped; finally still clears the loading flag, but RenderPractice is not reached.
            if (PracticeService.SavedCode(team.Code) != code) return;      // Moved on, or left.
            _practice    = info;
            _practiceFor = code;
            _practiceAt  = DateTime.UtcNow;
            // The team line is fetched only when the field exists, using seed 0 when it has no
            // maze. A null line keeps the previous _practiceLine, while a missing field clears it.
            _practiceLine = info == null ? null
                : await PracticeService.Instance.GetTeamLineAsync(code, team.Code, info.Maze?.Seed ?? 0L) ?? _practiceLine;
        }
        catch { }
        finally { _practiceLoading = false; }
        RenderPractice();
    }
    /// <summary>
    /// Whether the team has joined comes from _practiceFor, not _practice. A joined team whose
    /// field came back null gets the not-found text and a disabled Go button.
    /// </summary>
    void RenderPractice()
    {
        var p = _practice;
        bool joined = _practiceFor.Length > 0;

        PracticeJoinPanel.IsVisible = !joined;
        PracticeInfoPanel.IsVisible = joined;
        if (!joined) { PracticeTitleLbl.Text = "ساحة التدريب"; return; }

        if (p == null)
        {
            PracticeTitleLbl.Text = "ساحة التدريب";
            PracticeStateLbl.Text = "مش لاقيين الساحة دي — يمكن المدرّب حذفها. ادخلوا ساحة تانية.";
            PracticeBestLbl.Text  = "--.-";
            PracticeBestByLbl.Text = "";
            PracticeGoBtn.IsEnabled = false;
            return;
        }

        PracticeTitleLbl.Text = p.Name.Length > 0 ? p.Name : "ساحة التدريب";

        switch (p.Now())
        {
            case PracticeService.Info.Phase.Waiting:
                PracticeStateLbl.Text = "الساحة بتفتح " + CupService.When(p.From);
                break;
            case PracticeService.Info.Phase.Open:
                PracticeStateLbl.Text = "مفتوحة لحد " + CupService.When(p.To);
                break;
            default:
                PracticeStateLbl.Text = "الساحة قفلت " + CupService.When(p.To) + " — ممكن تتدرّبوا، بس الزمن مش هيتسجّل.";
                break;
        }

        var line = _practiceLine;
        // The best time uses one decimal in invariant culture, so 12.345 shows as "12.3s"; no best
        // time shows "--.-".
        PracticeBestLbl.Text = line?.Best is { } b ? b.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s" : "--.-";
        // U+200F, the right-to-left mark, leads the BestBy name so it lays out right-to-left. The
        // user's own best and arrival count are appended only when MyBest has a value.
        PracticeBestByLbl.Text = line?.Best is null
            ? "لسه محدش في الفريق وصّل الروبوت للمخرج"
            : "\u200F" + line.BestBy + (line.MyBest is { } mine
                   ? $" · أحسن زمن ليك {mine.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}s · {Digits(line.MyOk)} وصول"
                   : "");

        // Go is enabled only when the field has a maze and no other action holds _busy.
        PracticeGoBtn.IsEnabled = p.Maze != null && !_busy;
        PracticeGoBtn.Text      = p.Maze == null ? "مقفولة" : "اتدرّب";
    }
    /// <summary>
    /// Joins a practice field by code. The code is saved only after GetAsync confirms the field
    /// exists.
    /// </summary>
    async void OnPracticeJoinClicked(object s, EventArgs e)
    {
        var team = _team;
        if (team == null || _busy) return;

        string code = TeamService.CleanCode(PracticeCodeEntry.Text ?? "");
        // After CleanCode the code must be exactly 6 characters; anything else stops here without
        // touching _busy.
        if (code.Length != 6) { ShowStatus("كود الساحة ٦ حروف وأرقام — خده من المدرّب."); return; }

        _busy = true;
        PracticeJoinBtn.IsEnabled = false;
        ShowStatus("جارِ البحث عن الساحة…");
        try
        {
            var info = await PracticeService.Instance.GetAsync(code);
            if (info == null) { ShowStatus("مفيش ساحة تدريب بالكود ده. اتأكّد منه مع المدرّب."); return; }

            PracticeService.SaveCode(team.Code, code);
            PracticeCodeEntry.Text = "";
            ShowStatus("");
            _practice    = info;
            _practiceFor = code;
            // The MinValue stamp marks the data stale so that no throttle reuses it.
            _practiceAt  = DateTime.MinValue;
        }
        catch { ShowStatus("تعذّر الاتصال. تأكّد من الإنترنت."); return; }
        finally { _busy = false; PracticeJoinBtn.IsEnabled = true; }

        // Runs after finally has released _busy. Without force the throttle would return early,
        // because _practiceFor already equals code and the team line would never be fetched. The
        // early returns on a missing field or a failed read skip this step.
        await RefreshPracticeAsync(team, force: true);
    }
    /// <summary>
    /// Leaving only forgets the saved code and clears local state; a failing or declined
    /// confirmation leaves everything as it was.
    /// </summary>
    async void OnPracticeLeaveTapped(object s, EventArgs e)
    {
        var team = _team;
        if (team == null) return;

        bool yes;
        try { yes = await DisplayAlertAsync("ساحة تانية", "تخرجوا من الساحة دي؟ الأزمنة اللي اتسجّلت بتفضل على لوحة المدرّب.", "اخرج", "إلغاء"); }
        catch { return; }
        if (!yes) return;

        PracticeService.ForgetCode(team.Code);
        _practice     = null;
        _practiceLine = null;
        _practiceFor  = "";
        RenderPractice();
    }
    // Opens the maze of the practice field on the team's own robot and
    // code; only the coder may edit, and only while the team is unlocked.
    async void OnPracticeGoClicked(object s, EventArgs e)
    {
        var team = _team;
        string code = _practiceFor;
        // IsPageLive keeps a tap that lands after the page is gone from pushing a new page.
        if (team == null || _busy || code.Length == 0 || !IsPageLive) return;

        _busy = true;
        PracticeGoBtn.IsEnabled = false;
        ShowStatus("جارِ فتح الساحة…");

        try
        {
            // The field is read again instead of trusting _practice, so a field that opened or was
            // deleted since the last refresh is seen.
            var info = await PracticeService.Instance.GetAsync(code);
            if (info?.Maze == null)
            {
                ShowStatus(info == null
                    ? "مش لاقيين الساحة دي."
                    : "الساحة لسه ما فتحتش — بتفتح " + CupService.When(info.From));
                return;
            }

            // Fresh parts also restart the 8-second throttle of RefreshPartsAsync from this
            // moment.
            _parts = await TeamBuildService.Instance.GetAllAsync(team.Code);
            _partsAt = DateTime.UtcNow;

            // Editing needs the coder role and an unlocked team; with no coder assigned, coderUid
            // is null and the owner shows as "—".
            bool iAmCoder = team.Roles.TryGetValue("coder", out var coderUid) && coderUid == _svc.MyUid;
            var session = new TeamBuildSession
            {
                Team     = team.Code,
                Role     = "coder",
                CanEdit  = iAmCoder && !team.Locked,
                OwnerName = coderUid == null ? "—" : team.NameOf(coderUid),
            };

            var page = RobotSimulationPage.ForTeam(session,
                TeamBuildService.Assemble(_parts),
                TeamBuildService.Read<TeamBuildService.CoderPart>(_parts.GetValueOrDefault("coder")),
                info.Maze.ToArena());

            // The name recorded with practice times falls back to MyName() when the team's name
            // for this user is blank or looks like a code.
            string claim = team.NameOf(_svc.MyUid);
            if (string.IsNullOrWhiteSpace(claim) || TeamService.LooksLikeCode(claim)) claim = MyName();
            page.EnablePractice(info, info.Maze, team.Code, team.Name, claim);

            ShowStatus("");
            // Resetting the stamp makes the next unforced RefreshPracticeAsync read again, so
            // times set during the run appear on return.
            _practiceAt = DateTime.MinValue;
            await Navigation.PushAsync(page);
        }
        catch { ShowStatus("تعذّر فتح الساحة. تأكّد من الإنترنت."); }
        finally { _busy = false; RenderPractice(); }
    }
    // ---------------------------------------------------------------
    // The team's current match in the cup, re-read at most every
    // eight seconds.
    // ---------------------------------------------------------------
    async Task RefreshMatchAsync(TeamService.TeamState team)
    {
        // Nothing is read before the team is in a cup. _matchAt advances only on success, so a
        // failed read is retried on the next call instead of waiting 8 seconds.
        if (_matchLoading || team.Cup.Length == 0
            || DateTime.UtcNow - _matchAt < TimeSpan.FromSeconds(8)) return;

        _matchLoading = true;
        try
        {
            // GetMatchAsync may return null; RenderMatch then hides the panel and the race button.
            _match   = await CupService.Instance.GetMatchAsync(team.Cup, team.Code);
            _matchAt = DateTime.UtcNow;
            RenderMatch();
        }
        catch { }
        finally { _matchLoading = false; }
    }
    void RenderMatch()
    {
        var m = _match;
        // The match panel hides for a null or NoDraw match, and the enter button shows only while
        // the match is Live.
        CupMatchPanel.IsVisible = m != null && m.State != CupService.MatchState.NoDraw;
        EnterRaceBtn.IsVisible  = m?.State == CupService.MatchState.Live;
        if (m == null) return;

        CupMatchLbl.Text = m.State switch
        {
            CupService.MatchState.Champion => "أبطال البطولة!",
            CupService.MatchState.Out      => $"خرجنا في {m.RoundName} أمام «{m.OpponentName}»",
            CupService.MatchState.Waiting  => m.RoundName + " · مستنيين نعرف المنافس",
            CupService.MatchState.Ready    => m.RoundName + " · ضد «" + m.OpponentName + "» — المدرّب لسه ما فتحش الغرفة",
            CupService.MatchState.Live     => m.RoundName + " · ضد «" + m.OpponentName + "» — الغرفة مفتوحة",
            _                              => "",
        };
    }
    // ---------------------------------------------------------------
    // The door into the race itself.
    // ---------------------------------------------------------------
    async void OnEnterRaceClicked(object s, EventArgs e)
    {
        var team = _team;
        var m    = _match;
        var cup  = _cup;
        // A room is required for both races and shootouts, and _entering blocks a second tap while
        // a race entry is under way.
        if (_entering || team == null || m?.Room == null || cup == null || !IsPageLive) return;

        // The shootout path goes straight to EnterShootoutAsync, with no parts check, holding
        // _entering while it runs.
        if (cup.IsShootout)
        {
            _entering = true;
            try { await EnterShootoutAsync(team, m.Room, cup); }
            finally { _entering = false; }
            return;
        }

        if (cup.Maze == null) return;

        _entering = true;
        EnterRaceBtn.IsEnabled = false;
        try
        {
            // Parts are read fresh and _check is cleared before Check() runs, so the verdict is
            // based on the parts just read.
            _parts = await TeamBuildService.Instance.GetAllAsync(team.Code);
            _partsAt = DateTime.UtcNow;
            _check = null;
            var verdict = Check();
            if (!verdict.Complete)
            {
                // At most four level-2 findings become bullet lines; if none qualify, a single
                // generic reason is added so the alert is never empty.
                var reasons = verdict.Stations
                    .SelectMany(x => x.Findings).Where(f => f.Level == 2)
                    .Select(f => "• " + f.Text).Take(4).ToList();
                if (reasons.Count == 0) reasons.Add("• لسه في دور ما بعتش شغله للفريق.");

                await DisplayAlertAsync("الفحص الفني لسه مش جاهز",
                    "مينفعش تدخلوا السباق قبل ما الختم يبقى «جاهز للسباق»:\n" + string.Join("\n", reasons),
                    "حسناً");
                // Redraws the page so the part rows reflect the parts just read.
                Render(team);
                return;
            }

            var coder = TeamBuildService.Read<TeamBuildService.CoderPart>(_parts.GetValueOrDefault("coder"));
            // The race session is built for the coder role, but editing is turned off.
            var session = new TeamBuildSession
            {
                Team     = team.Code,
                Role     = "coder",
                CanEdit  = false,                         // Read-only: no one edits mid-match.
                OwnerName = "السباق",
            };
            var page = RobotSimulationPage.ForTeam(session,
                TeamBuildService.Assemble(_parts), coder, cup.Maze.ToArena());
            // If JoinCupRaceAsync throws, the pushed simulation page is closed again and the
            // status message shows on this page.
            await Navigation.PushAsync(page);

            // Pushed before the connection starts.
            try { await page.JoinCupRaceAsync(m.Room, team.Name, team.Code); }
            catch
            {
                if (Navigation.NavigationStack.LastOrDefault() == page) await Navigation.PopAsync();
                throw;
            }
        }
        catch { ShowStatus("تعذّر دخول السباق. تأكّد من الإنترنت."); }
        finally { _entering = false; EnterRaceBtn.IsEnabled = true; }
    }
    async Task EnterShootoutAsync(TeamService.TeamState team, string room, CupService.CupInfo cup)
    {
        // The room is stored before the simulator opens so its stadium entry can join the match
        // without a code, as the alert below tells the team.
        StadiumLink.RememberRoom(room, team.Name);

        // The wiring text follows the same three-way SignalKind split as the Training text in
        // RenderCup.
        string what = cup.SignalKind == "cards"
            ? "زرار على D2 (ورجله التانية على GND)، ومقاومة متغيرة رجلها اللي في النص على A0، ولمبات على D9 وD10 وD11 حسب الكروت (الأخضر D9، الأصفر D10، الأحمر D11)"
            : cup.SignalKind == "pot"
            ? "مقاومة متغيرة رجلها اللي في النص على A0 والطرفين على 5V وGND، ولمبة على D9"
            : "زرار على D2 (ورجله التانية على GND)، ولمبة على D9";

        await DisplayAlertAsync("ادخل الضربات",
            $"هيتفتح المحاكي دلوقتي.\n١. ابنوا الدايرة: {what} — أو افتحوها من «مشاريعي» لو متحفظة.\n٢. اكتبوا الكود.\n٣. دوسوا «الاستاد» — هتدخلوا غرفة المباراة على طول من غير كود.",
            "يلا");
        // The alert is awaited, so the page may have been closed meanwhile; in that case nothing
        // is pushed.
        if (!IsPageLive) return;

        await Navigation.PushAsync(new SimulationPage2());
    }
    // --------------------- Registration ------------------------

    async void OnCupRegisterClicked(object s, EventArgs e)
    {
        // RegisterAsync returns an error text or null. A null result clears the status line, and
        // the cup is then re-read.
        var team = _team; if (_busy || team == null) return;
        _busy = true;
        ShowStatus("جارِ التسجيل…");
        CupRegisterBtn.IsEnabled = false;
        try
        {
            string? error = await CupService.Instance.RegisterAsync(CupCodeEntry.Text ?? "", team);
            ShowStatus(error ?? "");
            _cupAt = DateTime.MinValue;         // Bypass the cache — this is the change.
            await RefreshAsync();
        }
        catch (Exception ex) { ShowStatus("حصل خطأ: " + ex.Message); }
        finally { _busy = false; CupRegisterBtn.IsEnabled = true; }
    }
    async void OnCupLeaveTapped(object s, TappedEventArgs e)
    {
        // Needs a joined cup and a live page; _busy is set before the confirmation, so other
        // actions stay blocked while it is open.
        var team = _team; if (_busy || team == null || team.Cup.Length == 0 || !IsPageLive) return;
        _busy = true;
        try
        {
            // Declining returns inside try, so finally still clears _busy.
            if (!await DisplayAlertAsync("الغي التسجيل؟", "الفريق هيخرج من البطولة دي.", "الغي", "رجوع")) return;
            string? error = await CupService.Instance.UnregisterAsync(team.Cup, team);
            ShowStatus(error ?? "");
            await RefreshAsync();
        }
        catch { ShowStatus("تعذّر الاتصال. تأكّد من الإنترنت."); }
        finally { _busy = false; }
    }

    // ---------------------------------------------------------------
    // Status lines of the parts
    // ---------------------------------------------------------------

    // Re-reads the team's parts at most every eight seconds.
    async Task RefreshPartsAsync(TeamService.TeamState team)
    {
        // A failed read leaves _partsAt unchanged, so the next call tries again instead of waiting
        // 8 seconds.
        if (_partsLoading || DateTime.UtcNow - _partsAt < TimeSpan.FromSeconds(8)) return;
        _partsLoading = true;
        try
        {
            _parts   = await TeamBuildService.Instance.GetAllAsync(team.Code);
            _partsAt = DateTime.UtcNow;
            // Renders from _team as it is when the read finishes, not from the team passed in, in
            // case it changed during the await.
            if (_team != null) Render(_team);
        }
        catch { }
        finally { _partsLoading = false; }
    }
    /// <summary>
    /// Builds one status row as "who · how long ago · size · check state". A role with no part gets
    /// a fixed text, and a sender the team no longer names shows as a former member.
    /// </summary>
    string PartStatus(string role)
    {
        if (!_parts.TryGetValue(role, out var p)) return "لسه ما اتبعتش";
        string by = _team?.NameOf(p.By) is { Length: > 0 } n ? n : "عضو سابق";

        // Size is the component count for wiring, the filled slot count for builder, and the block
        // count for any other role; it is empty when the part can't be read.
        string detail = role switch
        {
            "wiring"  => TeamBuildService.Read<TeamBuildService.WiringPart>(p) is { } w   ? Digits(w.Circuit.Components.Count) + " قطعة" : "",
            "builder" => TeamBuildService.Read<RobotConfig>(p)                 is { } cfg ? Digits(cfg.Slots.Count(s => s.ComponentType != null)) + " مكوّن" : "",
            _         => TeamBuildService.Read<TeamBuildService.CoderPart>(p)  is { } c   ? Digits(c.Blocks.Count) + " بلوك" : "",
        };

        // The wiring row also carries the errors of its link check.
        int problems = role == "wiring"
            ? Check().ErrorsOf("wiring") + Check().ErrorsOf("link")
            : Check().ErrorsOf(role);

        // A coder part with 12 blocks and no errors or pending checks reads as name · Ago(p.At) ·
        // Digits(12) + " بلوك" · a clean-check note. Wiring asks about "link" for its pending
        // state.
        return by + " · " + TeamBuildService.Ago(p.At)
             + (detail.Length > 0 ? " · " + detail : "")
             + (problems > 0 ? " · " + Problems(problems) + " في الفحص"
                : Check().PendingOf(role == "wiring" ? "link" : role) ? " · الفحص مستني باقي الشغل"
                             : " · الفحص سليم");
    }
    // ---------------------------------------------------------------
    // Captain's dispatch
    // ---------------------------------------------------------------

    async Task OnLaneTapped(string role)
    {
        // A captain of an unlocked team chooses between opening the work and changing who owns it.
        // Everyone else goes straight to the part, and a dismissed sheet yields "" and does
        // nothing.
        var team = _team;
        if (_busy || team == null || !IsPageLive) return;

        if (team.IsCaptain(_svc.MyUid) && !team.Locked)
        {
            string choice;
            try { choice = await DisplayActionSheetAsync(TeamService.RoleTitle(role), "إلغاء", null, "افتح الشغل", "غيّر المسؤول") ?? ""; }
            catch { return; }
            if (choice == "غيّر المسؤول") { await OnRoleTapped(role); return; }
            if (choice != "افتح الشغل") return;
        }

        await OpenRoleWorkAsync(team, role);
    }
    void OnCrestTapped(object sender, TappedEventArgs e)
    {
        // Only the captain of an unlocked team can open the emblem picker; each tap toggles it,
        // and the row is rebuilt only when it is shown.
        if (_team == null || !_team.IsCaptain(_svc.MyUid) || _team.Locked) return;
        LogoPicker.IsVisible = !LogoPicker.IsVisible;
        if (LogoPicker.IsVisible) BuildLogoRow();
    }

    // Eight thumbnails of the crest, one per emblem, drawn with the
    // team's initials.
    void BuildLogoRow()
    {
        if (_team == null) return;
        // The highlighted cell is the emblem Crest currently shows.
        int current = Crest.Emblem;
        string initials = Initials(_team.Name);

        // Children are cleared first so reopening the picker doesn't stack a second row of eight.
        LogoRow.Children.Clear();
        for (int i = 0; i < 8; i++)
        {
            // The loop variable is copied per pass, so each tap command picks its own index
            // instead of the final value of i.
            int pick = i;
            bool mine = i == current;
            var cell = new VerticalStackLayout { Spacing = 3, WidthRequest = 66 };
            cell.Children.Add(new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                StrokeThickness = mine ? 2.5 : 1,
                Stroke = mine ? Token("Amber") : Token("TraceLine"),
                BackgroundColor = mine ? Token("AmberBody") : Colors.Transparent,
                Padding = 4, ClassId = "themed",
                Content = new TeamCrestView { Emblem = i, Initials = initials, WidthRequest = 56, HeightRequest = 64 },
            });
            cell.Children.Add(new Label
            {
                Text = TeamCrestView.EmblemNames[i],
                FontFamily = mine ? "TajawalBold" : "Tajawal",
                FontSize = 12, TextColor = Token("Silkscreen"),
                HorizontalTextAlignment = TextAlignment.Center,
            });
            // The command discards the result of PickLogoAsync, so its failures don't surface
            // here.
            cell.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => PickLogoAsync(pick)) });
            LogoRow.Children.Add(cell);
        }
    }
}
