/*
 * Adds practice reporting, live stadium races, per-room code drafts and team code sharing to the
 * robot simulator page. A finished practice run is reported once through PracticeService, and
 * completed-run counts are batched so that only one upload runs at a time. The stadium button
 * joins a room through StadiumLink. A maze room loads into this page's own arena, and a 125 ms
 * timer then sends the robot pose on every tick, polls the race state every fourth tick and checks
 * room membership every 24th tick. Changes in the race state stop, reset or start the robot.
 * Leaving the page saves the maze draft and sends the team code, and it leaves the room only when
 * the page is removed from the navigation stack.
 */
using CylaRex.Canvas;
using CylaRex.Canvas.Robot;
using CylaRex.Engine;
using CylaRex.Services;
using CylaRex.Models.Robot;
using System.IO;
using System.Linq;
using System.Text.Json;


namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    /// <summary>
    /// Reports one goal time with the tries counted since the last report. Tries is read and zeroed
    /// before the await, so tries made during the upload count toward the next report; non-positive
    /// times are ignored.
    /// </summary>
    private async void PracticeOnGoal(float seconds)
    {
        var p = _practice; if (p == null || seconds <= 0f) return;
        int tr = p.Tries; p.Tries = 0;
        var err = await PracticeService.Instance.ReportAsync(p.Code, p.Squad, p.TeamName, p.MyName, seconds, tr, p.Seed);
        // The page may have closed during the upload or the 2.6 s wait, so Window is checked on
        // both sides of the delay before a toast is shown.
        if (Window == null) return;
        await Task.Delay(2600);
        if (Window == null) return;
        // A null error means success, which shows the seconds in Arabic-Indic digits; otherwise
        // the error text is shown in amber.
        ShowToastAsync(err == null ? "📋" : "⚠️",
            err ?? $"اتسجّل {Ar(seconds.ToString("0.0"))} ث على لوحة «{p.RoomName}»",
            err == null ? "#3FB950" : "#F0BB5C", 4000);
    }
    // ⚡ تقرير نشاط فوري: المحاولات اللي لسه ما اتبعتتش بتروح في دفعة واحدة.
    private async Task PracticeActAsync(int addRuns = 0)
    {
        // The run is captured so that the loop ends if _practice is replaced or cleared during any
        // await (ReferenceEquals check).
        var p = _practice;
        if (p == null) return;
        p.PendingRuns += addRuns;
        // If another call already holds the lock, the runs just added are left for that caller's
        // loop to send.
        if (!await p.ActLock.WaitAsync(0)) return;
        try
        {
            while (ReferenceEquals(_practice, p))
            {
                // The stored count is loaded once so that totals add to what the cloud already
                // has; on a network failure the pending runs stay queued for a later call.
                if (!p.ActLoaded)
                {
                    var cur = await PracticeService.Instance.GetActivityAsync(p.Code, p.Squad);
                    if (cur == null) return;                 // الشبكة واقعة …
                    p.Runs = cur.Value.Runs; p.First = cur.Value.First; p.ActLoaded = true;
                }
                // Takes the whole batch. For example, with Runs 5 and 2 pending, 7 is put, and
                // Runs becomes 7 only after the put succeeds.
                var add = p.PendingRuns; p.PendingRuns = 0;
                long first = p.First > 0 ? p.First : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var ok = await PracticeService.Instance.PutActivityAsync(
                    p.Code, p.Squad, p.TeamName, p.MyName, p.Runs + add, first);
                // On failure the batch is added back to PendingRuns, so nothing is lost and the
                // next call retries it along with any newer runs.
                if (!ok) { p.PendingRuns += add; return; }
                p.Runs += add; p.First = first;
                // Runs that arrived during the await trigger another upload; otherwise the loop
                // exits and the lock is released.
                if (p.PendingRuns == 0) return;
            }
        }
        finally { p.ActLock.Release(); }
    }

    /// <summary>
    /// Maps ASCII digits to Arabic-Indic digits and '.' to the Arabic decimal separator, so "12.5"
    /// becomes "١٢٫٥"; all other characters pass through unchanged.
    /// </summary>
    private static string Ar(string s) => string.Concat(s.Select(ch => ch >= '0' && ch <= '9' ? (char)('٠' + (ch - '0')) : ch == '.' ? '٫' : ch));

    public void OpenStadium() => OnStadiumClicked(this, EventArgs.Empty);

    private async void OnStadiumClicked(object? sender, EventArgs e)
    {
        // Guards against re-entry while dialogs or the join are pending; the flag is cleared in
        // finally on every path.
        if (_stadiumBusy) return;
        _stadiumBusy = true;
        try
        {
            // Already in a maze race: the button becomes a leave menu, and the second option also
            // forgets the remembered room so the next tap asks for a new code.
            if (_mazeLink != null)
            {
                const string leave = "خروج", leaveOther = "خروج ودخول غرفة تانية";
                var choice = await DisplayActionSheetAsync("الخروج من السباق؟", "إلغاء", null, leave, leaveOther);
                if (choice != leave && choice != leaveOther) return;
                if (choice == leaveOther) StadiumLink.ForgetRoom();
                ExitMazeMode(true);
                return;
            }
            // A running simulation is stopped before joining so the arena swap starts from rest.
            if (StopBtn.IsEnabled) OnStop(this, EventArgs.Empty);
            string? remembered = StadiumLink.RememberedRoom;
            // Set when the user picks another room, so the prompt opens empty instead of prefilled
            // with the last code.
            var freshCode = false;        // غرفة تانية = خانة الكود تبدأ فاضية
            if (remembered != null)
            {
                string back = "ارجع لغرفة " + remembered, other = "ادخل غرفة تانية";
                var pick = await DisplayActionSheetAsync("الاستاد", "إلغاء", null, back, other);
                if (pick == other) { StadiumLink.ForgetRoom(); remembered = null; freshCode = true; }
                else if (pick != back) return;
            }
            StadiumLink? link = null;
            // The first attempt uses the remembered room without a prompt. If that join fails, the
            // room is forgotten and the loop prompts for a code; a failure on a typed code
            // returns.
            for (var attempt = 0; link == null; attempt++)
            {
                var code = (attempt == 0 ? remembered : null)
                    ?? await CodePromptPage.AskAsync(Navigation, "الاستاد", "اكتب كود الغرفة اللي ظاهر على شاشة الاستاد", freshCode ? "" : Preferences.Get("stadium_code", ""));
                if (string.IsNullOrWhiteSpace(code) || Window == null) return;
                StadiumBtn.Text = "جارِ الدخول…";
                // The squad comes from the account first, then from the saved stadium_team, but
                // only when rejoining the remembered room on the first attempt. Otherwise the user
                // is prompted for it.
                var acct = await StadiumLink.MySquadAsync();
                var squad = acct?.Name;
                if (Window == null) return;
                if (squad == null && remembered != null && attempt == 0)
                {
                    var r = Preferences.Get("stadium_team", "");
                    squad = r.Length > 0 ? r : null;
                }
                if (squad == null)
                {
                    StadiumBtn.Text = "الاستاد";
                    squad = await DisplayPromptAsync("اسم الفريق", "الاسم ده هيظهر على لوحة النتيجة",
                        accept: "ادخل", cancel: "إلغاء", placeholder: "مثلاً: صقور الأكاديمية",
                        maxLength: 22, initialValue: Preferences.Get("stadium_team", ""));
                    if (string.IsNullOrWhiteSpace(squad) || Window == null) return;
                }
                StadiumBtn.Text = "جارِ الدخول…";
                var (joined, err) = await StadiumLink.JoinAsync(code, squad, _config);
                // If the page closed during the join, the new membership is left at once so the
                // room does not keep a team with no page.
                if (Window == null) { joined?.LeaveAsync(); return; }
                if (joined == null)
                {
                    StadiumBtn.Text = "الاستاد";
                    if (attempt == 0 && remembered != null)
                    {
                        StadiumLink.ForgetRoom();
                        await DisplayAlertAsync("الغرفة اللي كنت فيها", (err ?? "تعذّر الدخول.") + "\nاكتب كود الغرفة الجديدة.", "حسناً");
                    }
                    else { await DisplayAlertAsync("تعذّر الدخول", err ?? "حاول تاني.", "حسناً"); return; }
                }
                else link = joined;
            }
            // Rooms in "signal" mode are played from the circuit simulator, so the link is left
            // and forgotten here.
            if (link.Mode == "signal")
            {
                // غرفة ضربات جزاء: بتتلعب بدايرة زرار + لمبة، مش هنا.
                link.LeaveAsync(); StadiumLink.ForgetRoom();
                await DisplayAlertAsync("ضربات الجزاء", "الغرفة دي «ضربات جزاء»: بتتلعب بدايرة زرار + لمبة.\nافتحوا المحاكي من الرئيسية، ابنوا الدايرة، واضغطوا زرار «الاستاد» هناك.", "حسناً");
                return;
            }
            // The room and team are remembered before dispatch, so both the maze path and the
            // joystick path can resume it later.
            StadiumLink.RememberRoom(link.Code, link.TeamName);
            if (link.Mode == "maze" && link.Maze != null)
            {
                // التحدّي مش دخول غرفة منفصلة: المتاهة بتتحمّل في نفس الساحة بتاعة الصفحة دي،
                // ويقدروا يجرّبوا الكود قبل ما السباق يبدأ.
                EnterMazeMode(link);
                // The draft is restored only after EnterMazeMode, because restoring or saving a
                // draft needs _mazeLink to be set.
                var restored = await RestoreRoomDraftAsync(link.Code);
                if (Window == null) return;
                if (restored) ShowToastAsync("💾", "رجّعنا الكود اللي كنتم شغّالين بيه في الغرفة دي", "#3FB950", 4000);
                await DisplayAlertAsync("دخلتم سباق المتاهة",
                    "المتاهة اتحمّلت في الساحة: جرّبوا الكود فيها براحتكم.\n" +
                    "لما المدرّب يبدأ السباق، الروبوت هيرجع للبداية والكود هيشتغل لوحده.\n" +
                    "لو اتزنقتم، اضغطوا RUN تاني: الروبوت يرجع للبداية والوقت شغّال.",
                    "يلا بينا");
                // رسالة توزيع الأدوار لو دخلتم فريقكم (🤝)
                if (link.TakeDriverNotice() is { } notice && Window != null)
                    await DisplayAlertAsync("فريقك", notice, "حسناً");
            }
            else // غير المتاهة: افتح وضع الستيك
                await Navigation.PushAsync(new JoystickPage(link));
        }
        catch { /* مستخدم أغلق/سحب */ }
        finally
        {
            // During a race the poll loop owns the button text, so it is reset only when no maze
            // link remains.
            if (_mazeLink == null) StadiumBtn.Text = "الاستاد"; // أثناء السباق الزرار بيعرض حالة الجولة
            _stadiumBusy = false;
        }
    }

    // ── وضع متاهة الاستاد في نفس الصفحة (الكود فيه يتظبط بالتجربة) ──
    private void EnterMazeMode(StadiumLink link)
    {
        _mazeLink = link;
        // ??= keeps the arena from before the first stadium entry, so later maze swaps never
        // overwrite the arena that ExitMazeMode puts back.
        _arenaBeforeStadium ??= _arena;
        // Per-round flags are cleared so that the end alert and the finish stop can fire again in
        // this room.
        _mazeState = ""; _mazeEndShown = _mazeFinished = false;
        SwapArena(link.Maze!.ToArena());
        StadiumBtn.Text = "متاهة · تدريب";
        SaveRoomBtn.IsVisible = !_noRoomDraft;
        _mazeTimer ??= Dispatcher.CreateTimer();
        _mazeTimer.Interval = TimeSpan.FromMilliseconds(125);
        // The handler is removed before it is added, so a reused timer never fires OnMazeTick
        // twice per tick.
        _mazeTimer.Tick -= OnMazeTick; _mazeTimer.Tick += OnMazeTick;
        _mazeTimer.Start();
    }

    // ── مسودة كود سباق المتاهة — كل غرفة (كود) ليها كودها اللي بيتفتح لما نرجع لنفس الغرفة ──
    private static string RoomDraftDir => Path.Combine(FileSystem.AppDataDirectory, "stadium_drafts");
    /// <summary>
    /// Keeps only letters and digits and uppercases them, so "ab-12" maps to AB12.json and an
    /// all-symbol code maps to room.json. Codes that differ only in punctuation share one file.
    /// </summary>
    private static string RoomDraftPath(string room)
    {
        var key = new string(room.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return Path.Combine(RoomDraftDir, (key.Length > 0 ? key : "room") + ".json");
    }

    /// <summary>يحفظ كود سباق المتاهة اللي شغّال عليه دلوقتي باسم الغرفة —
    /// وبنسيب مسودات أحدث ست غرف بس.</summary>
    private void SaveRoomDraft()
    {
        // Does nothing outside a maze race or when drafts are disabled. The block lists are copied
        // into the draft, and I/O errors are ignored.
        var link = _mazeLink;
        if (link == null || _noRoomDraft) return;
        try
        {
            Directory.CreateDirectory(RoomDraftDir);
            var draft = new RoomDraft { Blocks = _blocks.ToList(), ElseAdded = _elseAdded.ToList() };
            File.WriteAllText(RoomDraftPath(link.Code), JsonSerializer.Serialize(draft));
            // نسيب أحدث ست غرف بس.
            foreach (var old in new DirectoryInfo(RoomDraftDir).GetFiles("*.json")
                         .OrderByDescending(f => f.LastWriteTimeUtc).Skip(6))
                old.Delete();
        }
        catch { /* حفظ اختياري */ }
    }

    /// <summary>لو ظهرت غرفة فيها كود محفوظ اتعدّل عن اللي قدامنا بنسأل: حمّل/ابدأ جديد — يرجع true لو اتبدّل</summary>
    private async Task<bool> RestoreRoomDraftAsync(string room)
    {
        // Returns false without changing the editor when the file is missing or unreadable, the
        // draft has no real code, or its signature matches the current code.
        if (_noRoomDraft) return false;
        RoomDraft? draft;
        try
        {
            var path = RoomDraftPath(room);
            if (!File.Exists(path)) return false;
            draft = JsonSerializer.Deserialize<RoomDraft>(File.ReadAllText(path));
        }
        catch { return false; }
        if (draft == null || !HasMeaningfulBlocks(draft.Blocks)) return false;
        if (DraftSignature(draft.Blocks, draft.ElseAdded) == DraftSignature(_blocks, _elseAdded)) return false;
        // The user is asked only when the current editor holds real code. Declining saves the
        // current code over the stored draft, so the room keeps what is on screen.
        if (HasMeaningfulBlocks(_blocks))
        {
            var pick = await DisplayActionSheetAsync("فيه كود محفوظ من تدريبكم في الغرفة دي",
                null, null, "حمّل كود الغرفة", "خلّي الكود الحالي");
            if (pick != "حمّل كود الغرفة" || Window == null) { SaveRoomDraft(); return false; }
        }
        _blocks.Clear();
        // Blocks are ordered by their stored Order, a WhenRun block is put first if missing, and
        // Orders are renumbered 0..n-1 so the editor sees a contiguous sequence.
        _blocks.AddRange(draft.Blocks.OrderBy(b => b.Order));
        if (_blocks.Count == 0 || _blocks[0].BlockType != CodeBlockType.WhenRun)
            _blocks.Insert(0, new CodeBlock { BlockType = CodeBlockType.WhenRun, Order = 0 });
        for (var i = 0; i < _blocks.Count; i++) _blocks[i].Order = i;
        _elseAdded.Clear();
        foreach (var t in draft.ElseAdded) _elseAdded.Add(t);
        RebuildCodeUI();
        return true;
    }

    private void OnSaveRoomClicked(object? sender, EventArgs e)
    {
        var link = _mazeLink;
        if (link == null || _noRoomDraft) return;
        SaveRoomDraft();
        // SaveRoomDraft swallows its own errors, so the toast is chosen by checking whether the
        // draft file exists afterwards.
        var ok = File.Exists(RoomDraftPath(link.Code));
        ShowToastAsync(ok ? "💾" : "⚠️",
            ok ? $"اتحفظت البلوكات لغرفة {link.Code} — لما ترجعوا لنفس الغرفة هتلاقوها" : "تعذّر الحفظ على الجهاز",
            ok ? "#3FB950" : "#E5534B", 3500);
    }

    private void ExitMazeMode(bool leaveRoom)
    {
        // The draft is saved before _mazeLink is cleared, because SaveRoomDraft returns early
        // without a link.
        SaveRoomDraft();
        var link = _mazeLink; _mazeLink = null;
        SaveRoomBtn.IsVisible = false;
        _mazeTimer?.Stop();
        if (_arenaBeforeStadium != null) { SwapArena(_arenaBeforeStadium); _arenaBeforeStadium = null; }
        StadiumBtn.Text = "الاستاد";
        // leaveRoom is false when the server has already dropped the team, so no leave request is
        // sent then.
        if (leaveRoom) link?.LeaveAsync();
    }

    private void SwapArena(Arena arena)
    {
        // The simulation is stopped first so no run keeps using the old arena. The bridge is then
        // pointed at the new robot state, and the view is auto-fitted only once it has a real
        // size.
        OnStop(null, EventArgs.Empty);
        _arena = arena;
        _arenaCtrl.LoadArena(arena, _config);
        _bridge.RobotState = _arenaCtrl.RobotState;
        _bridge.Arena = arena;
        _view3d?.SetArena(arena);
        if (_arenaView is { Width: > 0, Height: > 0 })
            _arenaCtrl.AutoFit((float)_arenaView.Width, (float)_arenaView.Height);
        GoalOverlay.IsVisible = false;
        _hasLeftStart = false;
        UpdateHUD();
        ApplyArena3D();
    }

    private void OnMazeTick(object? sender, EventArgs e)
    {
        // At 125 ms per tick, the pose goes out eight times a second, the state poll runs every
        // 500 ms (every 4th tick) and the membership check every 3 s (every 24th tick).
        var link = _mazeLink; if (link == null) return;
        _mazeTicks++;
        // موضع الروبوت للاستاد، وكل نص ثانية نسأل عن حالة السباق
        var rs = _arenaCtrl.RobotState;
        if (rs != null)
            link.SendPose(rs.X, rs.Y, rs.HeadingRad, rs.CollisionCount, rs.ElapsedSeconds);
        // The poll is not awaited; _mazePolling skips a tick's poll while the previous one is
        // still running.
        if (_mazeTicks % 4 == 0) _ = PollMazeAsync(link, _mazeTicks % 24 == 0);
    }

    private async Task PollMazeAsync(StadiumLink link, bool checkMembership)
    {
        if (_mazePolling) return;
        _mazePolling = true;
        try
        {
            // false بس لما السيرفر قال صراحة إننا مش في الغرفة — لو مردّش نفضل.
            if (checkMembership && await link.StillInRoomAsync() == false)
            {
                // The link may have changed during the await; a stale poll must not tear down a
                // newer race.
                if (_mazeLink != link) return;
                ExitMazeMode(false);
                link.Close(); StadiumLink.ForgetRoom();
                if (Window != null)
                    await DisplayAlertAsync("خرجتم من السباق", "المدرّب طلّع فريقكم أو قفل الغرفة.", "حسناً");
                return;
            }
            // رسالة توزيع الأدوار اللي وصلت والصفحة فاتحة
            if (link.TakeDriverNotice() is { } notice && _mazeLink == link)
                ShowToastAsync("🤝", notice, "#3FB950", 6000);
            var live = await link.GetLiveAsync();
            if (_mazeLink != link || live == null) return;
            // المتاهة مش اللي عندنا (أو مش معروفة): نقرا بيانات الغرفة من جديد
            if (live.MazeSeed == 0 || live.MazeSeed != link.Maze?.Seed)
            {
                var seedBefore = link.Maze?.Seed ?? 0L;
                if (!await link.RefreshMetaAsync() || _mazeLink != link) return;
                if (link.Mode == "signal")
                {
                    ExitMazeMode(true);
                    if (Window != null)
                        await DisplayAlertAsync("ضربات الجزاء", "المدرّب غيّر التحدي لـ«ضربات جزاء» — ادخلوه من المحاكي بدايرة زرار + لمبة.", "حسناً");
                    return;
                }
                // The coach switched the room to a mode other than maze: the membership is kept
                // (no leave) and the joystick page is opened on the same link.
                if (link.Mode != "maze" || link.Maze == null)
                {
                    ExitMazeMode(false);
                    if (Window != null)
                        await Navigation.PushAsync(new JoystickPage(link));
                    return;
                }
                // The arena is rebuilt only if the refetched seed differs from the one held
                // before; a refetch that returns the same maze leaves the robot where it is.
                if (link.Maze.Seed != seedBefore)
                    SwapArena(link.Maze.ToArena());
            }
            // Keeping the previous state lets the code below act only on transitions, such as
            // lobby to countdown, rather than on every poll.
            var prevState = _mazeState;
            _mazeState = live.State;
            // On entering countdown, the robot is reset to the start and the finish and end flags
            // are cleared, so each new round can finish and end again.
            if (live.State == "countdown" && prevState != "countdown")
            {
                OnStop(null, EventArgs.Empty);
                _arenaCtrl.ResetRobot();
                GoalOverlay.IsVisible = false;
                _mazeEndShown = _mazeFinished = false;
            }
            else if (live.State == "playing" && prevState != "playing" && !_running)
                OnRun(null, EventArgs.Empty);
            // وصل: الروبوت يقف عند الهدف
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
                "playing" => live.FinishSec >= 0 ? "وصلتم! " + Ar(live.FinishSec.ToString("0.0")) + " ث"
                    : live.CellsLeft >= 0 ? "باقي " + Ar(live.CellsLeft.ToString()) + " خانة"
                    : "السباق شغّال",
                "ended" => "انتهى السباق",
                _ => "متاهة",
            };
            // The end alert shows once per round, and only if this page saw countdown or playing,
            // so joining a room that has already ended shows no alert.
            if (live.State == "ended" && !_mazeEndShown && prevState is ("countdown" or "playing"))
            {
                _mazeEndShown = true;
                OnStop(null, EventArgs.Empty);
                if (Window != null)
                    await DisplayAlertAsync("نهاية السباق", live.Message, "حسناً");
            }
        }
        catch { }
        finally { _mazePolling = false; }
    }

    /// <summary>
    /// This also fires when another page is pushed on top; the NavigationStack check tells a
    /// covered page apart from one that was removed.
    /// </summary>
    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        SendTeamCodeOnLeave();   // آخر كود للفريق لو الصفحة اتقفلت
        SaveRoomDraft();         // كود سباق المتاهة بيفضل متسجّل في مجلد المسودات
        // الصفحة اتقفلت (مش مجرد صفحة فوقها) = نسيب الغرفة
        if (_mazeLink != null && !Navigation.NavigationStack.Contains(this))
        {
            // The link is cleared before LeaveAsync so a poll still in flight sees _mazeLink !=
            // link and stops.
            var l = _mazeLink; _mazeLink = null; _mazeTimer?.Stop();
            l.LeaveAsync();
        }
    }

    // ── بناء الكود مع الفريق ──
    public static RobotSimulationPage ForTeam(TeamBuildSession session, RobotConfig robot, TeamBuildService.CoderPart? code, Arena maze)
    {
        // Builds the page with this coder's blocks and the team maze; the bar is given
        // CaptureTeamCode so it can read the current code whenever it sends.
        var page = new RobotSimulationPage(robot, null, code?.Blocks, code?.ElseAdded, null, null, 0, 0, maze);
        page._teamBar = new TeamBuildBar(session, page.CaptureTeamCode)
        {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(10, 10, 0, 0),
        };
        Grid.SetColumn(page._teamBar, 1);
        page.MainArea.Children.Add(page._teamBar);
        page.StadiumBtn.IsVisible = false;
        return page;
    }

    /// <summary>دخول سباق متاهة مباشرة باسم الفريق — من غير زرار الكود ولا مسودة محلية.</summary>
    public async Task JoinCupRaceAsync(string room, string teamName, string squad)
    {
        var codeToggleWas = CodeToggleBtn.IsVisible;
        var stadiumWas = StadiumBtn.IsVisible;
        CodeToggleBtn.IsVisible = false;
        _noRoomDraft = true;
        if (_teamBar != null) _teamBar.IsVisible = false;
        StadiumBtn.IsVisible = true;
        StadiumBtn.Text = "جارِ دخول السباق…";
        var (link, err) = await StadiumLink.JoinAsync(room, teamName, _config, squad);
        // The page may have closed during the join; the new membership is then left rather than
        // kept.
        if (Window == null) { link?.LeaveAsync(); return; }
        if (link == null || link.Mode != "maze" || link.Maze == null)
        {
            link?.LeaveAsync();
            StadiumBtn.Text = "الاستاد";
            CodeToggleBtn.IsVisible = codeToggleWas;
            if (_teamBar != null) _teamBar.IsVisible = true;
            StadiumBtn.IsVisible = stadiumWas;
            try { await DisplayAlertAsync("تعذّر دخول السباق", err ?? "الغرفة دي مش سباق متاهة.", "حسناً"); }
            catch { }
            return;
        }
        EnterMazeMode(link);
        try
        {
            await DisplayAlertAsync("دخلتم السباق",
                "لما المدرّب يبدأ، الروبوت هيرجع لخانة البداية والكود اللي اتبعت للفريق هيشتغل لوحده.\n" +
                "خلّوا الصفحة دي مفتوحة لحد آخر السباق.",
                "تمام");
            if (link.TakeDriverNotice() is { } notice && Window != null)
                await DisplayAlertAsync("فريقك", notice, "حسناً");
        }
        catch { }
    }

    /// <summary>كود الطالب (من غير بلوك البداية) كـ CoderPart للفريق</summary>
    private object CaptureTeamCode()
    {
        // The round trip through JSON makes a deep copy, so later edits to _blocks do not change
        // the captured part. WhenRun is excluded, and ElseAdded is copied as a new list.
        var clone = JsonSerializer.Deserialize<List<CodeBlock>>(
            JsonSerializer.Serialize(_blocks.Where(b => b.BlockType != CodeBlockType.WhenRun).ToList()))
            ?? new List<CodeBlock>();
        return new TeamBuildService.CoderPart { Blocks = clone, ElseAdded = _elseAdded.ToList() };
    }

    /// <summary>لما يخرج من الصفحة نبعت آخر تعديلاته في الخلفية</summary>
    private void SendTeamCodeOnLeave()
    {
        // Sends only when the page has been removed, not when it is merely covered; the send is
        // fire-and-forget so navigation is not delayed.
        if (_teamBar != null && !Navigation.NavigationStack.Contains(this))
            _ = _teamBar.SendAsync(false);
    }

    // ---- Code drawer ----
    private double DrawerWidth => CodeDrawer.WidthRequest;
}
