/*
 * End-to-end checks of classes, leaderboards, smart review, tournaments and seasons, played out as
 * several devices taking turns against the same database. Device gives each turn its own data
 * folder, teacher preference and anonymous sign-in. The tests then drive real pages on the main
 * thread through F, Call and Raise, and wait on visible results with Until. Steps must run in
 * sequence because ClassroomService.Instance, FirebaseAuthService.Instance and the host's alert
 * and answer queues are shared by every device. Passing a saved folder back to Device resumes that
 * device, which is how the teacher returns after students have acted. Results are checked both on
 * the pages and by reading database paths directly.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;
using CylaRex.Views;
using static CylaRex.Tests.TestEnv;

namespace CylaRex.Tests;

/// <summary>
/// xUnit creates a new instance of this class for each fact, so the constructor runs before every
/// test.
/// </summary>
public class ClassesTests
{
    /// <summary>
    /// Puts the shared environment in place before each fact touches the host, preferences or
    /// services.
    /// </summary>
    public ClassesTests() => TestEnv.Init();

    /// <summary>
    /// Reads and writes database paths directly, outside the app services, so a test can see what
    /// actually reached the server. The database answers "null" for a path that holds nothing.
    /// </summary>
    static readonly HttpClient Http = new(new FirebaseAuthHandler());
    /// <summary>
    /// Reads the named field of a page, such as an x:Name control or private state like _board, so
    /// assertions can see state the page does not expose.
    /// </summary>
    static T F<T>(object o, string name) => TestEnv.Field<T>(o, name);
    /// <summary>
    /// Runs the named method on the main thread and awaits it. The method must return a Task,
    /// because the result is cast to Task.
    /// </summary>
    static Task Call(object page, string method, params object?[] args) =>
        HostPlatform.RunOnMain(() => (Task)TestEnv.Invoke(page, method, args)!);
    /// <summary>
    /// Calls a named event handler as a click would, with a null sender and EventArgs.Empty. It
    /// returns when the handler call returns, so callers follow it with Until for anything the
    /// handler starts.
    /// </summary>
    static Task Raise(object page, string handler) => Main(() => { TestEnv.Invoke(page, handler, null, EventArgs.Empty); });
    // One device: its own data folder and anonymous account. Teacher mode is the preference,
    // set here by the test only (the database holds no teacher codes).
    static async Task<string> Device(bool teacher = false, string? dir = null)
    {
        // A fresh folder means a new device. A folder returned by an earlier call brings that
        // device back.
        dir ??= TestEnv.NewDataFolder();
        // The folder must be switched before any Preferences access below, so that they land in
        // this device's storage.
        HostPlatform.UseDataFolder(dir);
        // Only ever set to true here. A fresh folder starts without teacher mode, and resuming a
        // teacher folder sets it again.
        if (teacher) Preferences.Default.Set("class_teacher", true);
        // Dropping the cached token before signing in ties the account to the folder just
        // selected, rather than to the previous device.
        FirebaseAuthService.Instance.ResetCachedToken();
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        // Clearing both queues means later waits on alerts only match this device's messages, and
        // stale queued answers cannot reach its prompts.
        HostPlatform.Alerts.Clear();
        HostPlatform.Answers.Clear();
        // The app is started once, for the first device. Later devices reuse the running
        // application.
        if (Application.Current is null) await Main(() => { HostPlatform.Start(MauiProgram.CreateMauiApp); });
        return dir;
    }

    static Task<T> Show<T>(Func<T> make) where T : Page =>
        Main(() => { var p = make(); HostPlatform.Show(p); return p; });
    /// <summary>
    /// Joins the non-empty texts of every Label and Button in the element's tree, one per line.
    /// Contains checks against it therefore match any visible label or button text, including part
    /// of a longer text.
    /// </summary>
    static string Texts(Element e) => string.Join("\n", Tree(e).Select(x => x switch
        { Label l => l.Text, Button b => b.Text, _ => null }).Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// Creates a class through the service instead of the page, for tests that only need a class to
    /// exist. Single asserts that exactly one active class carries the returned code.
    /// </summary>
    static async Task<ClassroomService.MyClass> TeacherCreatesClass(string name, SkillLevel level)
    {
        var (ok, code) = await ClassroomService.Instance.CreateClassAsync(name, level);
        // On failure the second tuple item becomes the assertion message.
        Assert.True(ok, code);
        return ClassroomService.Instance.GetActiveClasses().Single(c => c.Code == code);
    }

    // A teacher creates a class on the classroom page, publishes a circuit challenge,
    // two students join from their own devices and send graded results; the teacher's dashboard
    // lists both and the class leaderboard ranks the better grade first.
    [Fact]
    public async Task Class_CreateJoinGrade_ReportAndLeaderboardRankStudents()
    {
        // The teacher's folder is kept so the teacher can come back after both students have
        // acted.
        var teacherDir = await Device(teacher: true);
        var hub = await Show(() => new ClassroomPage());
        await Main(() =>
        {
            // Fills the name, queues the level answer the create flow will ask for, and clicks.
            // The level choice is checked through MyLevel below.
            F<Entry>(hub, "ClassNameEntry").Text = "Robotics 5A";
            HostPlatform.Answers.Enqueue(SkillLevel.Beginner.NameAr());
            F<Button>(hub, "CreateClassBtn").SendClicked();
        });
        // A fresh folder starts with no classes, so a count of one means this creation finished.
        await Until(() => ClassroomService.Instance.GetActiveClasses().Count == 1, "class created");
        var cls = ClassroomService.Instance.GetActiveClasses()[0];
        // The alert shown after creation carries the join code.
        await Until(() => HostPlatform.Alerts.Any(a => a.Message.Contains(cls.Code)), "join code shown");
        Assert.Equal(SkillLevel.Beginner, ClassroomService.Instance.MyLevel);
        // Suffixing the class code keeps the challenge id unique to this class across runs.
        var cc = new CircuitChallenge { Id = "cc_blink_" + cls.Code, Title = "Blink", MaxGrade = 100 };
        Assert.True(await ClassroomService.Instance.UploadCircuitChallengeAsync(cls.Code, cc));

        await Device();
        var join = await Show(() => new ClassroomPage());
        await Main(() =>
        {
            // Joining with the lower-case code must still record the class's own code, as the wait
            // below compares against cls.Code exactly.
            F<Entry>(join, "JoinCodeEntry").Text = cls.Code.ToLowerInvariant();
            F<Entry>(join, "StudentNameEntry").Text = "Omar";
            F<Button>(join, "JoinBtn").SendClicked();
        });
        await Until(() => ClassroomService.Instance.JoinedClassCode == cls.Code, "Omar joined");
        // The student takes on the skill level of the class that was joined.
        Assert.Equal(SkillLevel.Beginner, ClassroomService.Instance.MyLevel);
        Assert.Contains(await ClassroomService.Instance.GetCircuitChallengesAsync(cls.Code), c => c.Id == cc.Id);
        // Omar's first two values, 60 and 30, are the grade parts checked later through
        // FinalGrade(60, 30, 100). Sara's 40 and 10 give a lower grade, so Omar should rank first.
        await ClassroomService.Instance.SubmitResultAsync(cc.Id, 60, 30, 3, 42f);

        await Device();
        // The second student joins through the service, not the page, to keep the test shorter.
        Assert.True((await ClassroomService.Instance.JoinClassAsync(cls.Code, "Sara")).ok);
        await ClassroomService.Instance.SubmitResultAsync(cc.Id, 40, 10, 1, 80f);

        // Resumes the teacher's folder and turns teacher mode back on.
        await Device(teacher: true, dir: teacherDir);
        // The dashboard is built but never shown. The wait depends on it loading its report cards
        // by itself.
        var dash = await Main(() => new ClassroomDashboardPage(cls));
        await Until(() => F<VerticalStackLayout>(dash, "StudentsList").Children.Count == 2, "two report cards");
        var cards = await Main(() => Texts(F<VerticalStackLayout>(dash, "StudentsList")));
        Assert.Contains("Omar", cards);
        Assert.Contains("Sara", cards);

        // The leaderboard's load is called and awaited directly, so its rows are complete when
        // they are read.
        var board = await Main(() => new LeaderboardPage());
        await Call(board, "LoadAsync");
        var rows = await Main(() => F<VerticalStackLayout>(board, "RankList").Children.Select(r => Texts((Element)r)).ToList());
        // Two rows, one per student, in rank order. Omar's row also shows his computed final
        // grade.
        Assert.Equal(2, rows.Count);
        Assert.Contains("Omar", rows[0]);
        Assert.Contains(CircuitChallengeEvaluator.FinalGrade(60, 30, 100).ToString(), rows[0]);
        Assert.Contains("Sara", rows[1]);
    }

    // Teacher mode stays behind its code; the database holds none, so a made-up code
    // is refused and a student cannot create classes.
    [Fact]
    public async Task Classroom_TeacherCodeIsChecked_UnknownCodeRefused()
    {
        // A student device: the teacher preference is not set in this fresh folder.
        await Device();
        var hub = await Show(() => new ClassroomPage());
        await Main(() => { F<Entry>(hub, "TeacherCodeEntry").Text = "ZZZ999"; F<Button>(hub, "ActivateTeacherBtn").SendClicked(); });
        // Waits for the refusal alert that the page shows for an unknown code.
        await Until(() => HostPlatform.Alerts.Any(a => a.Title == "تعذّر التفعيل"), "refusal shown");
        Assert.False(ClassroomService.Instance.IsTeacher);
        // The service refuses class creation as well, not just the page.
        Assert.False((await ClassroomService.Instance.CreateClassAsync("Sneaky", SkillLevel.Beginner)).ok);
    }

    // A result graded while offline stays queued and is sent when the app next starts.
    [Fact]
    public async Task OfflineResult_IsQueued_AndFlushedAtNextStart()
    {
        await Device(teacher: true);
        // The teacher's class is created on its own device before the student device takes over.
        var cls = await TeacherCreatesClass("Offline class", SkillLevel.Beginner);

        await Device();
        Assert.True((await ClassroomService.Instance.JoinClassAsync(cls.Code, "Nour")).ok);
        // The device id is read while the student's folder is active, because the results path
        // below is keyed by it.
        var dev = FirebaseService.GetOrCreateDeviceId();
        var online = Environment.GetEnvironmentVariable("CYLAREX_DATABASE_URL");
        // Points the database address at an unreachable local port so the submit cannot reach the
        // server. The finally block restores it even if the submit throws.
        Environment.SetEnvironmentVariable("CYLAREX_DATABASE_URL", "http://127.0.0.1:1");
        try { await ClassroomService.Instance.SubmitResultAsync("cc_off", 55, 20, 2, 30f); }
        finally { Environment.SetEnvironmentVariable("CYLAREX_DATABASE_URL", online); }
        // The failed result is kept in the pending-results preference as JSON.
        Assert.Contains("cc_off", Preferences.Default.Get("class_pending_results", "[]"));
        var url = $"{FirebaseService.DbUrl}classrooms/{cls.Code}/results/{dev}/cc_off.json";
        // Nothing reached the server, because the database returns "null" for an empty path.
        Assert.Equal("null", await Http.GetStringAsync(url));

        // Restarting the app with the real address restored is what flushes the queue.
        await Main(() => { HostPlatform.Start(MauiProgram.CreateMauiApp); });
        // Polls the result path up to 200 times at 50 ms, about 10 seconds, without failing. The
        // parse and asserts below report any timeout.
        for (int i = 0; i < 200 && await Http.GetStringAsync(url) == "null"; i++) await Task.Delay(50);
        var stored = JsonNode.Parse(await Http.GetStringAsync(url))!;
        // The uploaded record holds the circuit score of 55 and the name the student joined with.
        Assert.Equal(55, (int)stored["circuitScore"]!);
        Assert.Equal("Nour", (string)stored["name"]!);
        // The queue is cleared once the upload has answered.
        for (int i = 0; i < 100 && Preferences.Default.Get("class_pending_results", "[]").Contains("cc_off"); i++) await Task.Delay(50);
        // The flush leaves no "cc_off" entry in the queue, so a later start would not send it
        // again.
        Assert.DoesNotContain("cc_off", Preferences.Default.Get("class_pending_results", "[]"));
    }

    // The multi-class picker starts with every class on; select-all toggles them off, an
    // empty choice cannot be published, and publish hands back exactly the chosen codes.
    [Fact]
    public async Task MultiClassPicker_ReturnsChosenCodes_RefusesEmptyChoice()
    {
        await Device(teacher: true);
        // Three classes built in memory only. The picker takes the list as given and needs nothing
        // from the database.
        var classes = new List<ClassroomService.MyClass>
        {
            new() { Code = "AAA111", Name = "5A" }, new() { Code = "BBB222", Name = "5B" }, new() { Code = "CCC333", Name = "5C" },
        };
        var host = await Show(() => new ContentPage());
        // The pick task is assigned inside the main-thread call that opens the picker, and awaited
        // only at the end.
        Task<List<string>?> pick = null!;
        await Main(() => { pick = MultiClassPickerPage.PickAsync(host.Navigation, "Blink", classes); });
        await Until(() => HostPlatform.CurrentPage is MultiClassPickerPage, "picker shown");
        var picker = await Main(() => HostPlatform.CurrentPage!);
        // Finds the first button whose text starts with the given prefix.
        Button Btn(string start) => Tree(picker).OfType<Button>().First(b => b.Text.StartsWith(start));
        // With all three classes selected at start, the publish label counts 3.
        Assert.Equal("🚀 نشر لـ 3 فصول", await Main(() => F<Button>(picker, "_publishBtn").Text));

        // Select-all toggles every class off here, because all three began selected.
        await Main(() => Btn("تحديد / إلغاء الكل").SendClicked());
        await Main(() => F<Button>(picker, "_publishBtn").SendClicked());
        // Publishing an empty choice leaves the task unfinished and turns the button text into a
        // prompt.
        Assert.False(pick.IsCompleted);
        Assert.Equal("اختر فصلاً واحداً على الأقل", await Main(() => F<Button>(picker, "_publishBtn").Text));

        // Tapping the card whose texts include CCC333 selects just that class.
        await Main(() => Tap(Tree(picker).OfType<Border>().First(b => Texts(b).Contains("CCC333"))));
        await Main(() => F<Button>(picker, "_publishBtn").SendClicked());
        // The task completes with exactly the one chosen code.
        Assert.Equal(new[] { "CCC333" }, await pick);
        // The picker removes itself after publishing and returns to the host page.
        await Until(() => HostPlatform.CurrentPage == host, "picker closed");
    }

    // A student opens the review centre, picks the class challenge and Braralin walks
    // through the teacher's lesson points one by one.
    [Fact]
    public async Task SmartReview_BraralinWalksThroughLessonPoints()
    {
        await Device(teacher: true);
        var cls = await TeacherCreatesClass("Review class", SkillLevel.Beginner);
        // Two dash-prefixed lesson points with a trailing newline. The review below expects each
        // point as its own message.
        var cc = new CircuitChallenge { Id = "cc_rev_" + cls.Code, Title = "Traffic light", LessonPoints = "- Red pin 13\n- Wait 1 s\n" };
        Assert.True(await ClassroomService.Instance.UploadCircuitChallengeAsync(cls.Code, cc));

        await Device();
        Assert.True((await ClassroomService.Instance.JoinClassAsync(cls.Code, "Laila")).ok);
        var review = await Show(() => new SmartReviewPage());
        // Load is called and awaited explicitly, then the wait confirms that the card appeared.
        await Call(review, "LoadAsync");
        await Until(() => Texts(review).Contains("Traffic light"), "lesson card listed");
        // Opens the review from the card's review-with-Braralin button.
        await Main(() => Tree(review).OfType<Button>().First(b => b.Text.Contains("راجع مع Braralin")).SendClicked());
        await Until(() => HostPlatform.CurrentPage is BraralinReviewPage, "Braralin opened");
        var bra = await Main(() => HostPlatform.CurrentPage!);
        // Two Next clicks, one per lesson point, bring both points into the chat.
        await Main(() => F<Button>(bra, "NextBtn").SendClicked());
        await Main(() => F<Button>(bra, "NextBtn").SendClicked());
        var chat = await Main(() => Texts(F<VerticalStackLayout>(bra, "ChatStack")));
        Assert.Contains("Red pin 13", chat);
        Assert.Contains("Wait 1 s", chat);
        // After the last point the Next button shows the finished label.
        Assert.Equal("خلّصنا المراجعة  ✅", await Main(() => F<Button>(bra, "NextBtn").Text));
    }

    // The teacher opens a season and publishes a drafted tournament from the tournament
    // page; two students' graded results are submitted when they open it and the board ranks
    // them; deleting it archives the tournament and credits the season table in rank order.
    [Fact]
    public async Task Tournament_PublishSubmitRank_SeasonTableCredited()
    {
        // Tournament and season calls take the level, so Intermediate keeps this cup apart from
        // the Beginner tournaments that other tests publish and clear.
        var level = SkillLevel.Intermediate;
        var teacherDir = await Device(teacher: true);
        var cls = await TeacherCreatesClass("Cup class", level);
        var tp = await Show(() => new TournamentPage());
        await Call(tp, "LoadAsync");
        // The queued answer names the season when the season button prompts for it.
        HostPlatform.Answers.Enqueue("Cup Season");
        await Raise(tp, "OnSeasonClicked");
        await Until(() => F<SeasonService.Season?>(tp, "_season") != null, "season opened");

        // An eight-character random suffix keeps tournament ids distinct between runs.
        var id = "t_" + Guid.NewGuid().ToString("N")[..8];
        var draft = new TournamentService.Tournament
        {
            Id = id, Title = "LED Cup", IsDraft = true,
            Challenge = new CircuitChallenge { Id = "tc_" + id, Title = "Blink" },
        };
        // Published as a draft first, so the page offers its publish-draft button.
        Assert.Equal(TournamentService.PublishOutcome.Ok, await TournamentService.Instance.PublishTournamentDetailedAsync(draft, level));
        await Call(tp, "LoadAsync");
        Assert.True(await Main(() => F<Button>(tp, "PublishDraftBtn").IsVisible));
        // The board object is captured so a reload can be detected by a change of reference.
        var draftBoard = await Main(() => F<object>(tp, "_board"));
        await Main(() => F<Button>(tp, "PublishDraftBtn").SendClicked());
        await Until(() => HostPlatform.Alerts.Any(a => a.Title == "انطلقت البطولة 🏆"), "published");
        Assert.Equal(TournamentService.TournamentPhase.Running,
            (await TournamentService.Instance.GetActiveTournamentAsync(false, level))?.Phase);
        // Waits until the teacher page has reloaded after publishing. The short pause then gives
        // it a moment before the next Device call swaps folders.
        await Until(() => !ReferenceEquals(F<object>(tp, "_board"), draftBoard), "teacher page reloaded");
        await Task.Delay(300);

        // Each call is a new student device. It joins the class, stores a best grade, and opens
        // the tournament page, whose load submits that grade.
        async Task<TournamentPage> Student(string name, int graded)
        {
            await Device();
            Assert.True((await ClassroomService.Instance.JoinClassAsync(cls.Code, name)).ok);
            // The key is "ccbest_" plus the challenge id "tc_" + id.
            Preferences.Default.Set("ccbest_tc_" + id, graded);   // what the simulator keeps after grading
            var page = await Show(() => new TournamentPage());
            await Call(page, "LoadAsync");
            return page;
        }
        var omar = await Student("Omar", 90);
        // Omar is alone with 90, so he ranks 1. Sara then enters with 60 below his 90, so she
        // ranks 2 and sees Omar on the board.
        Assert.Equal(1, await Main(() => F<int>(omar, "_myRank")));
        var sara = await Student("Sara", 60);
        Assert.Equal(2, await Main(() => F<int>(sara, "_myRank")));
        Assert.Contains("Omar", await Main(() => Texts(F<VerticalStackLayout>(sara, "BoardList"))));

        await Device(teacher: true, dir: teacherDir);
        tp = await Show(() => new TournamentPage());
        await Call(tp, "LoadAsync");
        // Back on the teacher device, the board lists the students in score order.
        var names = await Main(() => F<List<TournamentService.TournamentScore>>(tp, "_board").Select(s => s.Name).ToList());
        Assert.Equal(new[] { "Omar", "Sara" }, names);
        // Deleting archives the tournament and credits the season. The wait needs both the
        // tournament cleared and two season standings.
        await Raise(tp, "OnDeleteClicked");
        await Until(() => F<TournamentService.Tournament?>(tp, "_tournament") == null
                          && F<List<SeasonService.SeasonStanding>>(tp, "_seasonBoard").Count == 2, "season credited");
        var table = await Main(() => F<List<SeasonService.SeasonStanding>>(tp, "_seasonBoard"));
        // Season points follow PointsForRank for places 1 and 2, in the same order as the board.
        Assert.Equal(("Omar", SeasonService.PointsForRank(1)), (table[0].Name, table[0].Pts));
        Assert.Equal(("Sara", SeasonService.PointsForRank(2)), (table[1].Name, table[1].Pts));
        Assert.Contains("LED Cup", await Main(() => Texts(F<VerticalStackLayout>(tp, "ArchiveList"))));
    }

    // Ending a season from the tournament page archives its champions; the season hall
    // shows them with their points and tournament count.
    [Fact]
    public async Task SeasonHall_ShowsEndedSeasonChampionsWithPoints()
    {
        // Advanced keeps this season and its tournament apart from the other levels used in this
        // class.
        var level = SkillLevel.Advanced;
        await Device(teacher: true);
        await TeacherCreatesClass("Hall class", level);
        // The season is created through the service and ends 30 days from now.
        Assert.True(await SeasonService.Instance.CreateSeasonAsync("Hall Season", DateTime.UtcNow.AddDays(30), level));
        var board = new List<TournamentService.TournamentScore>
        {
            new() { DeviceId = "dev_lina", Name = "Lina", Points = 95 },
            new() { DeviceId = "dev_karim", Name = "Karim", Points = 70 },
        };
        // A finished board is credited directly: Lina at 95 takes rank 1 and Karim at 70 takes
        // rank 2.
        Assert.True((await SeasonService.Instance.CreditTournamentAsync("t_hall", board, level)).Ok);

        var tp = await Show(() => new TournamentPage());
        await Call(tp, "LoadAsync");
        await Until(() => F<SeasonService.Season?>(tp, "_season") != null, "season loaded");
        // The queued answer picks the end-season option from the season button's choices.
        HostPlatform.Answers.Enqueue("🏆 إنهاء الموسم وإعلان البطل");
        await Raise(tp, "OnSeasonClicked");
        // The announcement alert's title includes the season name.
        await Until(() => HostPlatform.Alerts.Any(a => a.Title == "🎉 أبطال Hall Season"), "champions announced");

        // The hall page is built but not shown. The wait depends on it loading ended seasons by
        // itself.
        var hall = await Main(() => new SeasonHallPage());
        await Until(() => Texts(hall).Contains("Hall Season"), "season hall loaded");
        var text = await Main(() => Texts(hall));
        Assert.Contains("Lina", text);
        // Points and the tournament count are printed through Theme.Digits with their unit words.
        // One tournament was credited, so the count shows 1.
        Assert.Contains(Theme.Digits(SeasonService.PointsForRank(1)) + " نقطة", text);
        Assert.Contains(Theme.Digits(SeasonService.PointsForRank(2)) + " نقطة", text);
        Assert.Contains(Theme.Digits(1) + " بطولة", text);
    }
    // A student the teacher removed stays off the roster: the name sync on the class page and a
    // rename from the profile do not write the membership back.
    [Fact]
    public async Task RemovedStudent_NameSyncAndRename_DoNotRejoinRoster()
    {
        var teacherDir = await Device(teacher: true);
        var cls = await TeacherCreatesClass("Roster class", SkillLevel.Beginner);
        // Both folders are kept so each device can be resumed after the other acts.
        var studentDir = await Device();
        Assert.True((await ClassroomService.Instance.JoinClassAsync(cls.Code, "Hady")).ok);
        var dev = FirebaseService.GetOrCreateDeviceId();
        // The path of this student's membership record in the class.
        var url = $"{FirebaseService.DbUrl}classrooms/{cls.Code}/members/{dev}.json";

        await Device(teacher: true, dir: teacherDir);
        // The teacher removes the student, identified by device id.
        Assert.True(await ClassroomService.Instance.RemoveStudentAsync(cls.Code, dev));
        await Device(dir: studentDir);
        await ClassroomService.Instance.EnsureNameSyncedAsync();
        // "null" means the name sync left no membership record at the path, and the rename below
        // leaves none either.
        Assert.Equal("null", await Http.GetStringAsync(url));
        await ClassroomService.Instance.UpdateStudentNameAsync("Hady Ali");
        Assert.Equal("null", await Http.GetStringAsync(url));
    }

    // Once the teacher clears the assigned list, the student's offline copy is cleared too,
    // so offline every challenge is open again.
    [Fact]
    public async Task AssignedChallenges_ClearedByTeacher_OfflineCopyCleared()
    {
        var teacherDir = await Device(teacher: true);
        var cls = await TeacherCreatesClass("Assign class", SkillLevel.Beginner);
        // Assigns one challenge, which the student sees once joined.
        Assert.True(await ClassroomService.Instance.SetAssignedChallengesAsync(cls.Code, new List<string> { "ch_led" }));
        var studentDir = await Device();
        Assert.True((await ClassroomService.Instance.JoinClassAsync(cls.Code, "Mai")).ok);
        Assert.Equal(new[] { "ch_led" }, await ClassroomService.Instance.GetAssignedChallengesAsync(cls.Code));

        await Device(teacher: true, dir: teacherDir);
        // An empty list clears the assignment on the server.
        Assert.True(await ClassroomService.Instance.SetAssignedChallengesAsync(cls.Code, new List<string>()));
        await Device(dir: studentDir);
        // Online, the student reads the empty list. The offline read below must also come back
        // empty, so the local copy was replaced rather than kept.
        Assert.Empty(await ClassroomService.Instance.GetAssignedChallengesAsync(cls.Code));
        var online = Environment.GetEnvironmentVariable("CYLAREX_DATABASE_URL");
        Environment.SetEnvironmentVariable("CYLAREX_DATABASE_URL", "http://127.0.0.1:1");
        try { Assert.Empty(await ClassroomService.Instance.GetAssignedChallengesAsync(cls.Code)); }
        finally { Environment.SetEnvironmentVariable("CYLAREX_DATABASE_URL", online); }
    }

    // Two loads of the class leaderboard at once (appearing, then a tab or refresh) list each
    // student once.
    [Fact]
    public async Task Leaderboard_TwoLoadsAtOnce_ListEachStudentOnce()
    {
        var teacherDir = await Device(teacher: true);
        var cls = await TeacherCreatesClass("Board class", SkillLevel.Beginner);
        // Two students with scores 50 and 70 on the same challenge id, each on its own device.
        foreach (var (name, score) in new[] { ("Ali", 50), ("Mona", 70) })
        {
            await Device();
            Assert.True((await ClassroomService.Instance.JoinClassAsync(cls.Code, name)).ok);
            await ClassroomService.Instance.SubmitResultAsync("cc_twice", score, 20, 2, 30f);
        }
        await Device(teacher: true, dir: teacherDir);
        var board = await Main(() => new LeaderboardPage());
        Task a = null!, b = null!;
        // Both loads start inside one main-thread call, so the second begins before the first
        // finishes.
        await Main(() => { a = (Task)TestEnv.Invoke(board, "LoadAsync")!; b = (Task)TestEnv.Invoke(board, "LoadAsync")!; });
        await Task.WhenAll(a, b);
        var rows = await Main(() => F<VerticalStackLayout>(board, "RankList").Children.Select(r => Texts((Element)r)).ToList());
        // Two rows, not four, with Mona's 70 ranked above Ali's 50.
        Assert.Equal(2, rows.Count);
        Assert.Contains("Mona", rows[0]);
        Assert.Contains("Ali", rows[1]);
    }

    // Teacher-marked shared places: 1, 1, then the next entrants keep their places 3 and 4,
    // on the board and in the results ceremony.
    [Fact]
    public async Task Tournament_SharedFirstPlace_NextEntrantsKeepPlacesThreeAndFour()
    {
        var level = SkillLevel.Beginner;
        await Device(teacher: true);
        await TeacherCreatesClass("Tie class", level);
        var id = "t_" + Guid.NewGuid().ToString("N")[..8];
        // Started an hour ago and ending tomorrow, so the tournament is already running when
        // published.
        var t = new TournamentService.Tournament
        {
            Id = id, Title = "Tie Cup", StartUtc = DateTime.UtcNow.AddHours(-1).ToString("O"),
            EndUtc = DateTime.UtcNow.AddDays(1).ToString("O"), Challenge = new CircuitChallenge { Id = "tc_" + id, Title = "Blink" },
        };
        Assert.Equal(TournamentService.PublishOutcome.Ok, await TournamentService.Instance.PublishTournamentDetailedAsync(t, level));
        // The finally block clears this level's tournament even if an assertion fails, so later
        // Beginner tournaments start clean.
        try
        {
            foreach (var (dev, name, pts) in new[] { ("dev_a", "Amr", 90), ("dev_b", "Badr", 90), ("dev_c", "Cyra", 80), ("dev_d", "Dina", 70) })
            {
                // Raw scores are written straight to the database. timeSec is 100 - points, giving
                // 10, 10, 20 and 30 seconds.
                var body = $$"""{"name":"{{name}}","points":{{pts}},"timeSec":{{100 - pts}}}""";
                (await Http.PutAsync($"{FirebaseService.DbUrl}tournaments/{id}/scores/{dev}.json", new StringContent(body))).EnsureSuccessStatusCode();
            }
            // The teacher marks both 90-point entrants as sharing first place.
            foreach (var dev in new[] { "dev_a", "dev_b" })
                Assert.True(await TournamentService.Instance.SetAwardAsync(id, dev, TournamentService.TournamentScore.SharedRankAward(1)));

            var tp = await Show(() => new TournamentPage());
            await Call(tp, "LoadAsync");
            // Two shared firsts leave the next entrants at 3 and 4, not 2 and 3. The ceremony
            // below must show the same ranks.
            Assert.Equal(new[] { 1, 1, 3, 4 }, await Main(() => (int[])TestEnv.Invoke(tp, "DisplayRanks")!));
            await Raise(tp, "OnCeremonyStudioClicked");
            await Until(() => HostPlatform.CurrentPage is CeremonyStudioPage, "ceremony opened");
            var ceremony = await Main(() => HostPlatform.CurrentPage!);
            Assert.Equal(new[] { 1, 1, 3, 4 }, await Main(() => F<int[]>(ceremony, "_ranks")));
        }
        finally { await TournamentService.Instance.ClearTournamentAsync(level); }
    }

    // Editing the end of a tournament that starts next week counts the new length from its
    // start, so it still runs for the chosen day.
    [Fact]
    public async Task Tournament_EditEndOfScheduledTournament_EndsAfterItsStart()
    {
        var level = SkillLevel.Beginner;
        await Device(teacher: true);
        await TeacherCreatesClass("Edit class", level);
        var id = "t_" + Guid.NewGuid().ToString("N")[..8];
        // Starts in 7 days and runs 3 days, which is 4320 minutes.
        var start = DateTime.UtcNow.AddDays(7);
        var t = new TournamentService.Tournament
        {
            Id = id, Title = "Later Cup", StartUtc = start.ToString("O"), EndUtc = start.AddDays(3).ToString("O"),
            DurationMinutes = 3 * 24 * 60, Challenge = new CircuitChallenge { Id = "tc_" + id, Title = "Blink" },
        };
        Assert.Equal(TournamentService.PublishOutcome.Ok, await TournamentService.Instance.PublishTournamentDetailedAsync(t, level));
        // The finally block clears this level's tournament even if an assertion fails.
        try
        {
            var tp = await Show(() => new TournamentPage());
            await Call(tp, "LoadAsync");
            var loaded = await Main(() => F<TournamentService.Tournament?>(tp, "_tournament"));
            Assert.Equal(id, loaded?.Id);
            // Answers for the edit prompts, in the order the edit asks them. The last answer is
            // the one-day length option.
            foreach (var a in new[] { "Later Cup", "Blink it", "", "ينتهي بعد يوم" }) HostPlatform.Answers.Enqueue(a);
            await Call(tp, "EditTournamentDetailsAsync", loaded);
            var saved = (await TournamentService.Instance.GetActiveTournamentAsync(true, level))!;
            Assert.Equal(id, saved.Id);
            // The saved end lies after the start 7 days ahead, and the length is 1440 minutes.
            Assert.True(saved.End > saved.Start);
            Assert.Equal(1440, saved.DurationMinutes);

            // A draft made days ago, edited to run one day, runs one day once published.
            var draft = new TournamentService.Tournament
            {
                Id = id + "d", Title = "Draft Cup", IsDraft = true, StartUtc = DateTime.UtcNow.AddDays(-3).ToString("O"),
                EndUtc = DateTime.UtcNow.AddDays(4).ToString("O"), DurationMinutes = 7 * 24 * 60,
                Challenge = new CircuitChallenge { Id = "tc_" + id + "d", Title = "Blink" },
            };
            // A draft dated three days ago with a seven-day window, published as a draft so it can
            // be edited and then launched.
            Assert.Equal(TournamentService.PublishOutcome.Ok, await TournamentService.Instance.PublishTournamentDetailedAsync(draft, level));
            await Call(tp, "LoadAsync");
            loaded = await Main(() => F<TournamentService.Tournament?>(tp, "_tournament"));
            Assert.Equal(draft.Id, loaded?.Id);
            foreach (var a in new[] { "Draft Cup", "Blink it", "", "ينتهي بعد يوم" }) HostPlatform.Answers.Enqueue(a);
            await Call(tp, "EditTournamentDetailsAsync", loaded);
            // Publishing after the edit must keep the edited one-day length.
            await Call(tp, "PublishDraftAsync");
            saved = (await TournamentService.Instance.GetActiveTournamentAsync(false, level))!;
            Assert.Equal(draft.Id, saved.Id);
            // Exactly 1440 minutes between the stored start and end, counted from the published
            // start.
            Assert.Equal(1440, Math.Round((saved.End!.Value - saved.Start!.Value).TotalMinutes));
        }
        finally { await TournamentService.Instance.ClearTournamentAsync(level); }
    }
}
