using System.Text.Json;
using CylaRex.Engine;
using CylaRex.Models.Robot;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    // ══════════════════════════════════════════════
    //  8 — CALDELIX
    // ══════════════════════════════════════════════

    /// <summary>Opens the CaldeLix (PID tuning) for robots with a QTR line sensor; without a plan that includes it, offers the paywall.</summary>
    private async void OnAiPidClicked(object? sender, EventArgs e)
    {
        // The button does nothing on robots without a QTR line array, because the lab tunes line
        // following only.
        if (!_config.HasQtr) return;
        if (!CylaRex.Services.SubscriptionService.Instance.CanUseCaldeLix())
        {
            bool upgrade;
            try
            {
                upgrade = await DisplayAlertAsync("معمل الذكاء الاصطناعي",
                    "معمل الذكاء متاح في الاشتراك الأساسي والمتقدم.",
                    "عرض الخطط", "لاحقاً");
            }
            catch { return; }
            if (upgrade && Handler != null)
                await Navigation.PushModalAsync(new PaywallPage());
            return;
        }
        // Stops any running program before opening the lab, so the simulation is not left driving
        // the robot in the background.
        if (_running) OnStop(this, EventArgs.Empty);
        var hw = _config.Hardware;
        var pid = new CylaRex.CaldeLix.Engine.PidHardware(
            hw.Nano,
            hw.LineArray == LineArrayKind.Analog,
            hw.Driver == MotorDriverKind.BTS7960);
        await Navigation.PushAsync(new Views.CaldeLixPage(pid));
    }

    // ══════════════════════════════════════════════
    //  GAMIFICATION PIECE 9 — STADIUM (MINIMAL)
    // ══════════════════════════════════════════════

    /// <summary>Public entry for the joystick page to open the Stadium panel on this page.</summary>
    public void OpenStadium() => OnStadiumClicked(this, EventArgs.Empty);

    private async void OnStadiumClicked(object? sender, EventArgs e)
    {
        // Guards against re-entry: while prompts and the join await, another tap would open a
        // second join flow. This keeps to one race at a time.
        if (_stadiumBusy) return;
        _stadiumBusy = true;
        try
        {
            // Already in a maze arena → this button is how the pupil leaves it.
            if (_mazeLink != null)
            {
                if (await DisplayAlertAsync("الخروج من السباق؟",
                        "مكان فريقكم في الاستاد هيفضى، والساحة هترجع زي ما كانت.", "خروج", "إلغاء"))
                    ExitMazeMode(leaveRoom: true);
                return;
            }

            // Joining mid-run on a pupil's own circuit would swap the arena under a live run — stop it first.
            if (StopBtn.IsEnabled)
                OnStop(this, EventArgs.Empty);

            var code = await DisplayPromptAsync("الاستاد", "اكتب كود الغرفة اللي ظاهر على شاشة الاستاد", "التالي", "إلغاء",
                "CODE", 6, Keyboard.Text, Preferences.Get("stadium_code", ""));
            // Window becomes null when the pupil navigated away while the prompt was open;
            // stopping here avoids joining from a page that is no longer shown.
            if (string.IsNullOrWhiteSpace(code) || Window == null) return;

            var team = await DisplayPromptAsync("اسم الفريق", "الاسم ده هيظهر على لوحة النتيجة", "ادخل", "إلغاء",
                "مثلاً: صقور الأكاديمية", 22, default, Preferences.Get("stadium_team", ""));
            if (string.IsNullOrWhiteSpace(team) || Window == null) return;

            StadiumBtn.Text = "جارِ الدخول…";
            var (link, err) = await StadiumLink.JoinAsync(code, team, _config);
            // The join finished after the page closed, so the room place is given back instead of
            // being kept by a page nobody sees.
            if (Window == null) { link?.LeaveAsync(); return; } // navigated away mid-join
            if (link == null)
            {
                await DisplayAlertAsync("تعذّر الدخول", err ?? "حاول تاني.", "حسناً");
                return;
            }

            Preferences.Set("stadium_code", link.Code);
            Preferences.Set("stadium_team", link.TeamName);

            // Only maze rooms stay on this page; every other room mode goes to the joystick page.
            if (link.Mode == "maze" && link.Maze != null)
            {
                EnterMazeMode(link);
                await DisplayAlertAsync("دخلتم سباق المتاهة", "المتاهة اتحمّلت في الساحة: جرّبوا الكود فيها براحتكم.\nلما المدرّب يبدأ السباق، الروبوت هيرجع للبداية والكود هيشتغل لوحده.\nلو اتزنقتم، اضغطوا RUN تاني: الروبوت يرجع للبداية والوقت شغّال.", "يلا بينا");
            }
            else
                await Navigation.PushAsync(new JoystickPage(link));
        }
        catch { }
        finally
        {
            // Keeps the maze label when maze mode was entered. Otherwise it resets the "joining…"
            // text, including after a cancel or an exception.
            if (_mazeLink == null) StadiumBtn.Text = "الاستاد";
            _stadiumBusy = false;
        }
    }

    /// <summary>
    /// The instructor started a Race-the-Robot maze: drop the maze into the arena every pupil
    /// shares, point PID navigation at it, and mirror the robot's position to the maze canvas.
    /// The pupils' own arena is kept and restored when the race is over.
    /// </summary>
    private void EnterMazeMode(CylaRex.Services.StadiumLink link)
    {
        _mazeLink = link;
        // Re-entering maze mode without exiting keeps the original arena, so exiting restores the
        // pupils' arena and not an earlier maze.
        if (_arenaBeforeStadium == null)
            _arenaBeforeStadium = _arena;
        _mazeState = "";
        // Clears finish and end flags so a new race can report its own finish and end.
        _mazeEndShown = _mazeFinished = false;
        SwapArena(link.Maze.ToArena());

        StadiumBtn.Text = "متاهة · تدريب";

        _mazeTimer ??= Dispatcher.CreateTimer();
        _mazeTimer.Interval = TimeSpan.FromMilliseconds(125); // 8 ticks/s — widget pose + metadata polls hang off it
        _mazeTimer.Tick -= OnMazeTick;    // guard against double-subscription if re-entered
        _mazeTimer.Tick += OnMazeTick;
        _mazeTimer.Start();
    }

    private void ExitMazeMode(bool leaveRoom)
    {
        var link = _mazeLink;
        _mazeLink = null;
        // Stopping the timer also stops pose sends; _mazeLink is cleared first, so any tick still
        // queued returns right away.
        _mazeTimer?.Stop();
        if (_arenaBeforeStadium != null)
        {
            SwapArena(_arenaBeforeStadium);
            _arenaBeforeStadium = null;
        }
        StadiumBtn.Text = "الاستاد";
        // The room is left only on a voluntary exit. When the instructor removed the team, the
        // caller closes the link instead.
        if (leaveRoom && link != null)
            _ = link.LeaveAsync();
    }

    /// <summary>
    /// Put a different arena in the middle of a live page — the same swap the Builder does when
    /// she arrives: stop the run, hand the new arena to the controller, rewire the bridge's
    /// references (it does NOT re-read them per read), refit the canvas, clear the goal popup.
    /// </summary>
    private void SwapArena(Arena arena)
    {
        // Stops first, so a running program never steps against a half-swapped arena.
        OnStop(null, EventArgs.Empty);
        _arena = arena;
        _arenaCtrl.LoadArena(arena, _config);
        // The bridge keeps references, so without rewiring it would still read the old robot and
        // arena.
        _bridge.RobotState = _arenaCtrl.RobotState;
        _bridge.Arena = arena;
        _view3d?.SetArena(arena);
        // Auto-fit only once the canvas has a real size; before layout, Width and Height are -1 or
        // 0.
        if (_arenaView is { Width: > 0, Height: > 0 } view)
            _arenaCtrl.AutoFit((float)view.Width, (float)view.Height);
        GoalOverlay.IsVisible = false;
        _hasLeftStart = false;
        UpdateHUD();
        ApplyArena3D();
    }

    private void OnMazeTick(object? sender, EventArgs e)
    {
        var link = _mazeLink;
        if (link == null) return;
        _mazeTicks++;
        var rs = _arenaCtrl.RobotState;
        if (rs != null)
            link.SendPose(rs.X, rs.Y, rs.HeadingRad, rs.CollisionCount);
        if (_mazeTicks % 4 == 0) // ~2 Hz is plenty for a wall countdown
            _ = PollMazeAsync(link, checkMembership: _mazeTicks % 24 == 0);
    }

    private async Task PollMazeAsync(StadiumLink link, bool checkMembership)
    {
        if (_mazePolling) return;
        _mazePolling = true;
        try
        {
            // The instructor can remove our team or close the room.
            if (checkMembership && await link.StillInRoomAsync() == false)
            {
                // Every await can resume after the pupil left or joined again; comparing with
                // _mazeLink makes sure only the current link acts.
                if (_mazeLink != link) return; // they left themselves meanwhile
                ExitMazeMode(leaveRoom: false);
                link.Close();
                if (Window != null)
                    await DisplayAlertAsync("خرجتم من السباق", "المدرّب طلّع فريقكم أو قفل الغرفة.", "حسناً");
                return;
            }
            var live = await link.GetLiveAsync();
            if (_mazeLink != link || live == null) return;

            // A new run between two polls reuses the room → look whether the maze changed shape.
            if (live.MazeSeed == 0 || live.MazeSeed != link.Maze?.Seed)
            {
                var seedBefore = link.Maze?.Seed ?? 0;
                if (!await link.RefreshMetaAsync() || _mazeLink != link) return;
                // The room may have been switched back to circuits — this page can only run a maze.
                if (link.Mode != "maze" || link.Maze == null)
                {
                    ExitMazeMode(leaveRoom: false);
                    if (Window != null)
                        await Navigation.PushAsync(new JoystickPage(link));
                    return;
                }
                // Swapped only when the refetched maze differs from the one held before.
                if (link.Maze.Seed != seedBefore)
                    SwapArena(link.Maze.ToArena());
            }

            var was = _mazeState;
            _mazeState = live.State;
            // Acts only on the edge into countdown, so the robot is reset once and not on every
            // poll during the countdown.
            if (live.State == "countdown" && was != "countdown")
            {
                // The instructor reset the maze: everyone gets the same start, same as the Builder's yellow button.
                // Also stop any run creeping toward the old finish, and clear a finish popup left over from the
                // previous attempt.
                OnStop(null, EventArgs.Empty);
                _arenaCtrl.ResetRobot();
                GoalOverlay.IsVisible = false;
                _mazeFinished = _mazeEndShown = false;
            }
            // When the race starts, run the pupils' code — only if it isn't running already,
            // so it can't clobber the pupil's own Run.
            if (live.State == "playing" && was != "playing" && !_running)
                OnRun(null, EventArgs.Empty);

            // The room reports the finish time: stop and mark the goal exactly once.
            if (live.State == "playing" && live.FinishSec >= 0 && !_mazeFinished)
            {
                _mazeFinished = true;
                OnStop(null, EventArgs.Empty);
                _arenaCtrl.MarkGoalReached();
            }

            StadiumBtn.Text = live.State switch
            {
                "lobby" => "متاهة · تدريب",
                "countdown" => "استعداد…",
                "playing" when live.FinishSec >= 0 => "وصلتم! " + Ar(live.FinishSec.ToString("0.0")) + " ث",
                "playing" when live.CellsLeft >= 0 => "باقي " + Ar(live.CellsLeft.ToString()) + " خانة",
                "playing" => "السباق شغّال",
                "ended" => "انتهى السباق",
                _ => "متاهة",
            };

            // Show the end only after a countdown or race was seen live on this page —
            // a first poll that already sees "ended" shows nothing.
            if (live.State == "ended" && !_mazeEndShown
                && (was == "countdown" || was == "playing"))
            {
                _mazeEndShown = true;
                OnStop(null, EventArgs.Empty);
                if (Window != null)
                    await DisplayAlertAsync("نهاية السباق", live.Message, "حسناً");
            }
        }
        catch { /* network hiccup → try again next tick */ }
        finally { _mazePolling = false; }
    }

    /// <summary>
    /// Turns ASCII digits into Arabic-Indic digits and '.' into the Arabic decimal separator, for
    /// example "12.5" becomes "١٢٫٥". Other characters pass through unchanged.
    /// </summary>
    private static string Ar(string s) => new(s.Select(ch =>
        ch is >= '0' and <= '9' ? (char)('\u0660' + (ch - '0'))
        : ch == '.' ? '\u066B'
        : ch).ToArray());

    // NavigatedFrom also fires when a child page is pushed on top — only leave the room
    // when this page is no longer on the navigation stack.
    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        SendTeamCodeOnLeave();
        // Clears the link before LeaveAsync, so a poll already running sees _mazeLink != link and
        // stops.
        if (_mazeLink != null && !Navigation.NavigationStack.Contains(this))
        {
            var link = _mazeLink;
            _mazeLink = null;
            _mazeTimer?.Stop();
            _ = link.LeaveAsync();
        }
    }

    // ══════════════════════════════════════════════
    //  GAMIFICATION PIECE 15 — TEAM BUILD
    // ══════════════════════════════════════════════

    /// <summary>
    /// Opens the page for a team build: the coder's blocks and else-if cards are loaded, and a
    /// bar floating on the arena sends them to the team.
    /// </summary>
    public static RobotSimulationPage ForTeam(TeamBuildSession session, RobotConfig robot,
        TeamBuildService.CoderPart? code, Arena? maze)
    {
        var page = new RobotSimulationPage(robot, blocks: code?.Blocks, elseAdded: code?.ElseAdded, maze: maze);
        page._teamBar = new TeamBuildBar(session, page.CaptureTeamCode)
        {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(10, 10, 0, 0),
        };
        // Column 1 is the arena column, so the bar floats over the arena instead of over the code
        // drawer.
        Grid.SetColumn(page._teamBar, 1); // the same slot as the stadium widget, floating on the arena
        page.MainArea.Children.Add(page._teamBar);
        // Hidden so a team-build page cannot open a second room through the Stadium button.
        // JoinCupRaceAsync shows it again for the race.
        page.StadiumBtn.IsVisible = false; // this page HAS a room — the bar is how it stays in sync
        return page;
    }

    /// <summary>
    /// Joins a maze race from an already-open team build page: block editing is hidden and,
    /// once joined, the maze replaces the arena.
    /// </summary>
    public async Task JoinCupRaceAsync(string room, string teamName, string squad)
    {
        var codeToggleWas = CodeToggleBtn.IsVisible;
        var stadiumWas = StadiumBtn.IsVisible;
        CodeToggleBtn.IsVisible = false;        // no block editing once the race is running
        if (_teamBar != null) _teamBar.IsVisible = false;
        StadiumBtn.IsVisible = true;            // the normal maze-mode entry affordance (guards double entry)

        StadiumBtn.Text = "جارِ دخول السباق…";
        var (link, err) = await StadiumLink.JoinAsync(room, teamName, _config, squad);
        // The page was closed during the join, so the room place is released right away.
        if (Window == null) { link?.LeaveAsync(); return; }
        // This page can run a maze only, so any other result is left at once.
        if (link == null || link.Mode != "maze" || link.Maze == null)
        {
            link?.LeaveAsync(); // fire-and-forget
            StadiumBtn.Text = "الاستاد";
            CodeToggleBtn.IsVisible = codeToggleWas;
            if (_teamBar != null) _teamBar.IsVisible = true;
            StadiumBtn.IsVisible = stadiumWas;
            try { await DisplayAlertAsync("تعذّر دخول السباق", err ?? "الغرفة دي مش سباق متاهة.", "حسناً"); } catch { }
            return;
        }

        EnterMazeMode(link);
        try { await DisplayAlertAsync("دخلتم السباق", "لما المدرّب يبدأ، الروبوت هيرجع لخانة البداية والكود اللي اتبعت للفريق هيشتغل لوحده.\nخلّوا الصفحة دي مفتوحة لحد آخر السباق.", "تمام"); } catch { }
    }

    /// <summary>What the bar sends: a snapshot of everything on screen right now — so leaving
    /// the page never loses the last edits.</summary>
    private object CaptureTeamCode()
    {
        // When blocks are left out of the snapshot. The JSON round-trip makes a deep copy, so
        // later edits on screen cannot change what the bar already holds.
        var json = JsonSerializer.Serialize(_blocks.Where(b => b.BlockType != BlockType.When));
        var blocks = JsonSerializer.Deserialize<List<CodeBlock>>(json) ?? [];
        return new TeamBuildService.CoderPart { Blocks = blocks, ElseAdded = [.. _elseAdded] };
    }

    /// <summary>
    /// Leaving a coder page sends its blocks once more. NavigatedFrom also
    /// fires when a pushed page comes back, so only an exit counts.
    /// </summary>
    private void SendTeamCodeOnLeave()
    {
        // Sends only when the page has really left the stack. A child page pushed on top raises
        // NavigatedFrom too, and must not trigger a send.
        if (_teamBar != null && !Navigation.NavigationStack.Contains(this))
            _ = _teamBar.SendAsync(final: false);
    }
}
