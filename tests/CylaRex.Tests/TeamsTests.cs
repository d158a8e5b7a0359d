using System.Text;
using System.Text.Json.Nodes;
using CylaRex.Engine;
using CylaRex.Models.Robot;
using CylaRex.Services;
using CylaRex.Views;

namespace CylaRex.Tests;

public class TeamsTests
{
    public TeamsTests() => TestEnv.Init();

    static readonly HttpClient Http = new(new FirebaseAuthHandler());
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // Another device: its own data folder, hence its own anonymous account.
    static async Task<string> Device(string? dir = null)
    {
        dir ??= TestEnv.NewDataFolder();
        HostPlatform.UseDataFolder(dir);
        FirebaseAuthService.Instance.ResetCachedToken();
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        return dir;
    }

    // What the teacher's side writes into the database.
    static async Task DbPut(string path, string json)
    {
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        using var r = await Http.PutAsync(FirebaseService.DbUrl + path + ".json", new StringContent(json, Encoding.UTF8, "application/json"));
        r.EnsureSuccessStatusCode();
    }

    static async Task<JsonNode?> DbGet(string path) =>
        JsonNode.Parse(await Http.GetStringAsync(FirebaseService.DbUrl + path + ".json"));

    static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    static async Task Until(Func<Task<bool>> done)
    {
        for (int i = 0; i < 200 && !await done(); i++) await Task.Delay(50);
        Assert.True(await done());
    }

    const string Maze3 = """{"cols":3,"rows":3,"cell":50,"wall":3,"seed":77,"cells":"000000000"}""";

    static T F<T>(TeamPage p, string name) => TestEnv.Field<T>(p, name);

    // A member's TeamPage: create (team name given) or join (code given), then wait for the team panel.
    static Task<TeamPage> OpenTeamPage(string myName, string? teamName = null, string? code = null) =>
        HostPlatform.RunOnMain(async () =>
        {
            var page = new TeamPage();
            F<Entry>(page, "MyNameEntry").Text = myName;
            if (teamName != null) { F<Entry>(page, "TeamNameEntry").Text = teamName; F<Button>(page, "CreateBtn").SendClicked(); }
            else { F<Entry>(page, "JoinCodeEntry").Text = code; F<Button>(page, "JoinBtn").SendClicked(); }
            await Until(() => F<VerticalStackLayout>(page, "TeamPanel").IsVisible && !F<bool>(page, "_polling"));
            return page;
        });

    static Task<bool> Push(string team, string role, object part) => HostPlatform.RunOnMain(() =>
        new TeamBuildBar(new TeamBuildSession { Team = team, Role = role, CanEdit = true, OwnerName = "" }, () => part).SendAsync(false));

    // A captain creates a team, two others join by code, the captain hands out the roles,
    // each owner sends their part from the team bar, and the parts assemble into a robot the
    // check accepts.
    [Fact]
    public async Task Team_CreateJoinRoles_PartsAssembleIntoRobotTheCheckAccepts()
    {
        var captainDir = await Device();
        var captain = await OpenTeamPage("Mona", teamName: "Falcons");
        var code = F<Label>(captain, "TeamCodeLbl").Text;
        Assert.Equal(6, code.Length);

        var omarDir = await Device();
        var omar = await OpenTeamPage("Omar", code: code.ToLowerInvariant());
        Assert.Equal("2 / 3", F<Label>(omar, "SeatsLbl").Text);
        var saraDir = await Device();
        await OpenTeamPage("Sara", code: code);

        // Back on the captain's device: each lane → "change owner" → the member's name.
        await Device(captainDir);
        await HostPlatform.RunOnMain(async () =>
        {
            HostPlatform.Show(captain);
            // the two who joined: the page's own refresh from Show may still be running, so read until both show
            await Until(async () =>
            {
                await (Task)TestEnv.Invoke(captain, "RefreshAsync")!;
                return F<TeamService.TeamState?>(captain, "_team")?.Members.Count == 3;
            });
            foreach (var (role, who) in new[] { ("builder", "Mona"), ("wiring", "Omar"), ("coder", "Sara") })
            {
                HostPlatform.Answers.Enqueue("غيّر المسؤول");
                HostPlatform.Answers.Enqueue(who);
                await (Task)TestEnv.Invoke(captain, "OnLaneTapped", role)!;
            }
            TestEnv.Invoke(captain, "OnDisappearing");
        });
        var team = (await TeamService.Instance.GetAsync(code))!;
        Assert.Equal(3, team.Members.Count);
        Assert.Equal("Omar", team.NameOf(team.Roles["wiring"]));
        Assert.Equal("Sara", team.NameOf(team.Roles["coder"]));

        var robot = new RobotConfig();
        robot.Slots.First(s => s.Position == SlotPosition.FrontLeft).ComponentType = "IR";
        robot.Slots.Add(new RobotSlot { Position = SlotPosition.Caster, ComponentType = "CasterWheel" });
        Assert.True(await Push(code, "builder", robot));

        var wiring = new TeamBuildService.WiringPart
        {
            Pins = new CircuitPinMap { Strict = true, Ena = "D5", In1 = "D6", In2 = "D7", Enb = "D10", In3 = "D8", In4 = "D9", IrPins = ["D2"], MotorA = true, MotorB = true },
            Report = new TeamWiringReport { HasArduino = true, IrTotal = 1, Findings = [TeamFinding.Ok("الموتورات")] },
        };
        wiring.Circuit.Name = "team-wiring";
        var coder = new TeamBuildService.CoderPart
        {
            Blocks = [new CodeBlock { BlockType = CodeBlockType.If, ConditionPin = "D2", Children =
            [
                new CodeBlock { BlockType = CodeBlockType.MotorControl, MotorName = "A", MotorEnaPin = "D5", MotorIn1Pin = "D6", MotorIn2Pin = "D7" },
                new CodeBlock { BlockType = CodeBlockType.MotorControl, MotorName = "B", MotorEnaPin = "D10", MotorIn1Pin = "D8", MotorIn2Pin = "D9" },
            ]}],
        };

        await Device(omarDir);
        Assert.True(await Push(code, "wiring", wiring));
        Assert.False(TeamAssemblyCheck.Run(await TeamBuildService.Instance.GetAllAsync(code)).Complete);   // no code yet
        await Device(saraDir);
        Assert.True(await Push(code, "coder", coder));

        var parts = await TeamBuildService.Instance.GetAllAsync(code);
        var check = TeamAssemblyCheck.Run(parts);
        Assert.True(check.Complete, string.Join("\n", check.Stations.SelectMany(s => s.Findings).Where(f => f.Level == TeamFinding.Error).Select(f => f.Text)));
        var assembled = TeamBuildService.Assemble(parts);
        Assert.Equal("D6", assembled.CircuitPins!.In1);
        Assert.Equal("IR", assembled.Slots.First(s => s.Position == SlotPosition.FrontLeft).ComponentType);
        Assert.Equal(2, TeamBuildService.Read<TeamBuildService.CoderPart>(parts["coder"])!.Blocks[0].Children.Count);

        // The captain's page shows the stamp once it re-reads the parts.
        await Device(captainDir);
        typeof(TeamPage).GetField("_partsAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(captain, DateTime.MinValue);   // past the page's 8-second re-read pause
        await HostPlatform.RunOnMain(async () =>
        {
            await (Task)TestEnv.Invoke(captain, "RefreshPartsAsync", team)!;
            Assert.Equal("جاهز للسباق", F<Label>(captain, "InspectStampLbl").Text);
        });
    }

    // Team rules: a name that looks like a code is refused, a fourth student is refused, and a
    // captain who leaves hands the captaincy to the next member.
    [Fact]
    public async Task Team_Rules_CodeNames_FullTeam_CaptainHandsOver()
    {
        var captainDir = await Device();
        var (code, err) = await TeamService.Instance.CreateAsync("Owls", "Hana");
        Assert.Null(err);
        await Device();
        Assert.Contains("مش كود", await TeamService.Instance.JoinAsync(code!, "TM-78A"));
        Assert.Null(await TeamService.Instance.JoinAsync(code!, "Ali"));
        var ali = FirebaseAuthService.Instance.Uid;
        await Device();
        Assert.Null(await TeamService.Instance.JoinAsync(code!, "Laila"));
        await Device();
        Assert.Equal("الفريق كامل: ٣ طلاب.", await TeamService.Instance.JoinAsync(code!, "Yara"));

        await Device(captainDir);
        Assert.Null(await TeamService.Instance.LeaveAsync());
        var team = (await TeamService.Instance.GetAsync(code!))!;
        Assert.Equal(ali, team.CaptainUid);
        Assert.Equal(new[] { 1, 3 }, team.Members.Select(m => m.Seat));
        Assert.Equal("", TeamService.Instance.CurrentCode);
    }

    // The captain registers the team for a cup and reads its bracket: the live match
    // against the other team, with the race button; a cup in its execution phase refuses.
    [Fact]
    public async Task Cup_RegisterAndReadBracket_ExecutionPhaseRefuses()
    {
        await Device();
        var page = await OpenTeamPage("Nour", teamName: "Lions");
        var code = F<Label>(page, "TeamCodeLbl").Text;
        await DbPut("cups/CUPAB1/meta", $$"""{"name":"كأس المدارس","trainFrom":{{Now - 3600_000}},"trainTo":{{Now + 3600_000}},"execAt":{{Now + 7200_000}},"mode":"maze"}""");
        await DbPut("cups/CUPAB1/maze", Maze3);
        await DbPut("cups/CUPAB1/teams/RIVAL1", """{"name":"Tigers"}""");
        await DbPut("cups/CUPAB1/bracket", $$"""{"size":2,"rounds":{"r1":{"m1":{"a":"{{code}}","b":"RIVAL1","room":"ROOMX1"} } } }""");
        await DbPut("cups/CUPEX1/meta", $$"""{"name":"قديمة","trainFrom":1,"trainTo":2,"execAt":{{Now - 1000}}}""");

        await HostPlatform.RunOnMain(async () =>
        {
            F<Entry>(page, "CupCodeEntry").Text = "cupex1";
            F<Button>(page, "CupRegisterBtn").SendClicked();
            await Until(() => F<Label>(page, "StatusLbl").Text == "التسجيل في البطولة دي اتقفل." && F<Button>(page, "CupRegisterBtn").IsEnabled);

            F<Entry>(page, "CupCodeEntry").Text = "cupab1";
            F<Button>(page, "CupRegisterBtn").SendClicked();
            await Until(() => F<Button>(page, "EnterRaceBtn").IsVisible);
            Assert.Equal("كأس المدارس", F<Label>(page, "CupTitleLbl").Text);
            Assert.Contains("Tigers", F<Label>(page, "CupMatchLbl").Text);
            Assert.Contains("النهائي", F<Label>(page, "CupMatchLbl").Text);
            Assert.True(F<MazePreviewView>(page, "MazePreview").IsVisible);
        });
        Assert.Equal("Lions", (string?)(await DbGet($"cups/CUPAB1/teams/{code}"))?["name"]);
        Assert.Equal("CUPAB1", (await TeamService.Instance.GetAsync(code))!.Cup);
    }

    // The bracket's rules: the furthest round a team reached decides its match; a winner other
    // than the team means it is out; the champion is named.
    [Fact]
    public async Task Cup_MatchFromBracket_ReadyOutChampion()
    {
        await Device();
        await DbPut("cups/CUPBR1/teams", """{"T1":{"name":"One"},"T2":{"name":"Two"},"T3":{"name":"Three"},"T4":{"name":"Four"}}""");
        var rounds = """{"r1":{"m1":{"a":"T1","b":"T2","w":"T1"},"m2":{"a":"T3","b":"T4","w":"T3"}},"r2":{"m1":{"a":"T1","b":"T3"}}}""";
        await DbPut("cups/CUPBR1/bracket", $$"""{"size":4,"rounds":{{rounds}}}""");
        var m = await CupService.Instance.GetMatchAsync("CUPBR1", "T1");
        Assert.Equal((CupService.MatchState.Ready, "النهائي", "Three"), (m!.State, m.RoundName, m.OpponentName));
        Assert.Equal(CupService.MatchState.Out, (await CupService.Instance.GetMatchAsync("CUPBR1", "T2"))!.State);

        await DbPut("cups/CUPBR1/bracket/rounds/r2/m1/w", "\"T3\"");
        await DbPut("cups/CUPBR1/bracket/champ", "\"T3\"");
        Assert.Equal(CupService.MatchState.Out, (await CupService.Instance.GetMatchAsync("CUPBR1", "T1"))!.State);
        Assert.Equal(CupService.MatchState.Champion, (await CupService.Instance.GetMatchAsync("CUPBR1", "T3"))!.State);
    }

    // The app, as it starts, watches the captain's cup: the draw, then a win, each shown
    // once as an alert; a check with nothing new shows nothing.
    [Fact]
    public async Task CupWatcher_FromStart_ShowsEachNewEventOnce()
    {
        await Device();
        var page = await OpenTeamPage("Nour", teamName: "Hawks");
        var code = F<Label>(page, "TeamCodeLbl").Text;
        await DbPut("cups/CUPNT1/meta", $$"""{"name":"كأس","execAt":{{Now + 3600_000}},"mode":"maze"}""");
        await DbPut($"squads/{code}/meta/cup", "\"CUPNT1\"");

        await HostPlatform.RunOnMain(() => { HostPlatform.Start(MauiProgram.CreateMauiApp); return Task.CompletedTask; });
        HostPlatform.Alerts.Clear();
        // The watcher started with the app looks at the cup (no bracket yet) within its 20 s beat.
        await TestEnv.Until(() => Preferences.ContainsKey($"cupw_CUPNT1_{code}"), "first cup check", 30000);

        IEnumerable<HostAlert> Cup() => HostPlatform.Alerts.Where(a => a.Title.Contains("القرعة") || a.Title.Contains("فزتم"));
        async Task CheckUntil(int n) { for (int i = 0; i < 100 && Cup().Count() < n; i++) { await CupWatcher.CheckAndNotifyAsync(); await Task.Delay(50); } }

        await DbPut("cups/CUPNT1/teams/RIVAL2", """{"name":"Tigers"}""");
        await DbPut("cups/CUPNT1/bracket", $$"""{"size":4,"rounds":{"r1":{"m1":{"a":"{{code}}","b":"RIVAL2"},"m2":{"a":"X1","b":"X2"} } } }""");
        await CheckUntil(1);
        var draw = Assert.Single(Cup());
        Assert.Equal("📋 القرعة اتعملت!", draw.Title);
        Assert.StartsWith("مباراتكم أول ماتش — ", draw.Message);
        Assert.Contains("«Tigers»", draw.Message);

        await DbPut("cups/CUPNT1/bracket/rounds/r1/m1/w", $"\"{code}\"");
        await CheckUntil(2);
        Assert.Equal("🎉 فزتم على «Tigers»!", Cup().Last().Title);

        await CupWatcher.CheckAndNotifyAsync();
        Assert.Equal(2, Cup().Count());
    }

    // The notices' rules: a round-1 bye is announced without an opponent; the final won names
    // the champion and ends the watch; a loss ends it too.
    [Fact]
    public void CupWatcher_Notes_ByeChampionLoss()
    {
        var names = new Dictionary<string, string> { ["O"] = "Owls" };
        static JsonObject B(string json) => JsonNode.Parse(json)!.AsObject();

        var bye = CupWatcher.Notes("S", B("""{"size":4,"rounds":{"r1":{"m1":{"a":"S"},"m2":{"a":"X","b":"Y"}}}}"""), names, out var done);
        Assert.Contains("من غير مباراة", Assert.Single(bye).Msg);
        Assert.False(done);

        var final = CupWatcher.Notes("S", B("""{"size":2,"rounds":{"r1":{"m1":{"a":"O","b":"S","w":"S","res":{"t":12.34}}}}}"""), names, out done);
        Assert.Equal("🏆 أبطال البطولة!", final[1].Title);
        Assert.Contains("«Owls» · وصلتم في ١٢٫٣ ث", final[1].Msg);
        Assert.True(done);

        var lost = CupWatcher.Notes("S", B("""{"size":4,"rounds":{"r1":{"m1":{"a":"S","b":"O","w":"O"},"m2":{"a":"X","b":"Y"}}}}"""), names, out done);
        Assert.Equal("خسرتم أمام «Owls»", lost[1].Title);
        Assert.True(done);
    }

    // Practice: the team joins a practice field by code; runs' times land on the practice
    // board: the team's best over today's maze, the member's own best and arrivals; a time from
    // another day's maze does not count.
    [Fact]
    public async Task Practice_JoinField_RunTimesLandOnBoard()
    {
        var monaDir = await Device();
        var page = await OpenTeamPage("Mona", teamName: "Hawks");
        var code = F<Label>(page, "TeamCodeLbl").Text;
        await DbPut("practice/PRAC12/meta", $$"""{"name":"ساحة الفصل","from":{{Now - 3600_000}},"to":{{Now + 3600_000}}}""");
        await DbPut("practice/PRAC12/maze", Maze3);

        await HostPlatform.RunOnMain(async () =>
        {
            F<Entry>(page, "PracticeCodeEntry").Text = "prac12";
            F<Button>(page, "PracticeJoinBtn").SendClicked();
            await Until(() => F<VerticalStackLayout>(page, "PracticeInfoPanel").IsVisible && F<Button>(page, "PracticeGoBtn").IsEnabled);
            Assert.Equal("ساحة الفصل", F<Label>(page, "PracticeTitleLbl").Text);
            Assert.Equal("--.-", F<Label>(page, "PracticeBestLbl").Text);
        });
        Assert.Equal("PRAC12", PracticeService.SavedCode(code));

        var p = PracticeService.Instance;
        Assert.Null(await p.ReportAsync("PRAC12", code, "Hawks", "Mona", 12.34, 2, 77));
        Assert.Null(await p.ReportAsync("PRAC12", code, "Hawks", "Mona", 13.0, 1, 77));
        await Device();
        Assert.Null(await p.ReportAsync("PRAC12", code, "Hawks", "Omar", 11.06, 1, 77));
        await Device();
        Assert.Null(await p.ReportAsync("PRAC12", code, "Hawks", "Zeina", 9.0, 1, 5));

        await Device(monaDir);
        await HostPlatform.RunOnMain(async () =>
        {
            await (Task)TestEnv.Invoke(page, "RefreshPracticeAsync", (await TeamService.Instance.GetAsync(code))!, true)!;
            Assert.Equal("11.1s", F<Label>(page, "PracticeBestLbl").Text);
            var by = F<Label>(page, "PracticeBestByLbl").Text;
            Assert.Contains("Omar", by);
            Assert.Contains("12.3s", by);
            Assert.Contains("٢ وصول", by);
        });
        Assert.Equal("Hawks", (string?)await DbGet($"practice/PRAC12/board/{code}/name"));
    }

    // Stadium: a room receives the robot's pose and the joystick input through
    // StadiumLink, over the socket once it is ready and over REST without it.
    [Fact]
    public async Task Stadium_PoseAndInput_OverSocketAndRest()
    {
        await Device();
        await DbPut("stadium/ROOM12/meta", """{"state":"lobby","mode":"football"}""");
        var (a, err) = await StadiumLink.JoinAsync("room12", "Falcons", new RobotConfig(), "");
        Assert.Null(err);
        Assert.Equal(0, a!.Side);
        await Until(() => TestEnv.Field<RtdbSocket>(a, "_sock").IsReady);
        a.SendPose(10, 20, 0.5f, 1, 3.2f);
        a.SendInput(150, -20, 1);
        await Until(async () => (double?)(await DbGet("stadium/ROOM12/pose/a"))?["x"] == 10);
        await Until(async () => (int?)(await DbGet("stadium/ROOM12/input/a"))?["x"] == 100);

        await Device();
        var (b, _) = await StadiumLink.JoinAsync("ROOM12", "Owls", null, "");
        Assert.Equal(1, b!.Side);
        b.Close();                                   // no socket: REST
        b.SendPose(30, 40, 1f, 0, 1f);
        b.SendInput(-5, 7, 2);
        await Until(async () => (double?)(await DbGet("stadium/ROOM12/pose/b"))?["y"] == 40);
        await Until(async () => (int?)(await DbGet("stadium/ROOM12/input/b"))?["k"] == 2);
        Assert.Equal("circuit", (string?)(await DbGet("stadium/ROOM12/teams/b/robot"))?["kind"]);

        await Device();
        Assert.Equal("الملعب مليان: الفريقين دخلوا خلاص.", (await StadiumLink.JoinAsync("ROOM12", "Third", null, "")).Error);
        a.Close();
    }

    // Maze race from the arena: the stadium button joins a maze room and the maze loads in
    // the arena; going back from the arena saves the room's code draft and leaves the room.
    [Fact]
    public async Task Stadium_MazeRoomFromArena_BackSavesDraftAndLeaves()
    {
        await Device();
        await DbPut("stadium/MAZE12/meta", $$"""{"state":"lobby","mode":"maze","maze":{{Maze3}} }""");
        var home = await TestEnv.ShowAsync(() => new ContentPage());
        var arena = await TestEnv.Main(() => { var p = new RobotSimulationPage(new RobotConfig()); _ = home.Navigation.PushAsync(p); return p; });
        HostPlatform.Answers.Enqueue("Falcons");                // the team-name prompt
        await TestEnv.Main(() => arena.FindByName<Button>("StadiumBtn").SendClicked());
        await TestEnv.Until(() => HostPlatform.CurrentPage is CodePromptPage, "room code prompt");
        await TestEnv.Main(() =>
        {
            var prompt = HostPlatform.CurrentPage!;
            TestEnv.Tree(prompt).OfType<Entry>().Single().Text = "maze12";
            TestEnv.Tree(prompt).OfType<Button>().First(b => b.Text == "دخول").SendClicked();
        });
        await TestEnv.Until(() => HostPlatform.Alerts.Any(a => a.Title == "دخلتم سباق المتاهة"), "maze loaded in the arena");
        Assert.Equal("Falcons", (string?)(await DbGet("stadium/MAZE12/teams/a"))?["name"]);

        await HostPlatform.RunOnMain(async () => await home.Navigation.PopAsync(false));
        await Until(async () => await DbGet("stadium/MAZE12/teams/a") is null);
        Assert.True(File.Exists(Path.Combine(FileSystem.AppDataDirectory, "stadium_drafts", "MAZE12.json")));
    }

    // Cup rooms admit only the two squads of the match; a teammate who comes in while the captain
    // drives only watches, and takes over once the captain leaves.
    [Fact]
    public async Task Stadium_CupRoom_OnlyItsSquads_TeammateWatchesThenTakesOver()
    {
        var captainDir = await Device();
        var (code, _) = await TeamService.Instance.CreateAsync("Eagles", "Reem");
        await DbPut("stadium/CUPRM1/meta", $$"""{"state":"playing","mode":"maze","maze":{{Maze3}},"cup":{"a":"OTHER1","b":"{{code}}","na":"Other","nb":"Eagles"} }""");
        var captain = (await StadiumLink.JoinAsync("CUPRM1", "x", new RobotConfig())).Link!;
        Assert.Equal((1, "maze", true), (captain.Side, captain.Mode, captain.IsDriver));
        captain.Close();

        var mateDir = await Device();
        Assert.Contains("ادخلوها من «فريقي»", (await StadiumLink.JoinAsync("CUPRM1", "x", null, "")).Error);
        Assert.Contains("مش لفريقكم", (await StadiumLink.JoinAsync("CUPRM1", "x", null, "NOPE12")).Error);
        Assert.Null(await TeamService.Instance.JoinAsync(code!, "Adam"));
        var mate = (await StadiumLink.JoinAsync("CUPRM1", "x", null)).Link!;
        Assert.False(mate.IsDriver);
        Assert.Contains("الكابتن", mate.TakeDriverNotice());
        mate.SendPose(99, 99, 0, 0, 0);
        mate.Close();

        await Device(captainDir);
        await captain.LeaveAsync();
        await Device(mateDir);
        Assert.True(await mate.StillInRoomAsync());
        Assert.True(mate.IsDriver);
        Assert.NotNull(mate.TakeDriverNotice());
        Assert.NotEqual(99.0, (double?)(await DbGet("stadium/CUPRM1/pose/b"))?["x"]);
    }
    // The crest of a one-word team shows its first two letters.
    [Fact]
    public async Task TeamCrest_OneWordName_ShowsTwoLetters()
    {
        await Device();
        var page = await OpenTeamPage("Nour", teamName: "Falcons");
        Assert.Equal("FA", await HostPlatform.RunOnMain(() => Task.FromResult(F<TeamCrestView>(page, "Crest").Initials)));
    }

    // Shootout cup: a double tap on "enter the race" shows the instructions once and opens
    // one simulator.
    [Fact]
    public async Task Shootout_DoubleTapEnterRace_OpensOneSimulator()
    {
        await Device();
        var page = await OpenTeamPage("Nour", teamName: "Kites");
        var code = F<Label>(page, "TeamCodeLbl").Text;
        await DbPut("cups/CUPSH1/meta", $$"""{"name":"ضربات","trainFrom":{{Now - 3600_000}},"trainTo":{{Now + 3600_000}},"execAt":{{Now + 7200_000}},"mode":"signal"}""");
        await DbPut("cups/CUPSH1/teams/RIVAL3", """{"name":"Tigers"}""");
        await DbPut("cups/CUPSH1/bracket", $$"""{"size":2,"rounds":{"r1":{"m1":{"a":"{{code}}","b":"RIVAL3","room":"ROOMS1"} } } }""");
        await HostPlatform.RunOnMain(async () =>
        {
            HostPlatform.Show(page);
            F<Entry>(page, "CupCodeEntry").Text = "cupsh1";
            F<Button>(page, "CupRegisterBtn").SendClicked();
            await Until(() => F<Button>(page, "EnterRaceBtn").IsVisible);
            HostPlatform.Alerts.Clear();
            F<Button>(page, "EnterRaceBtn").SendClicked();
            F<Button>(page, "EnterRaceBtn").SendClicked();
            await Until(() => HostPlatform.CurrentPage is SimulationPage2);
            await Task.Delay(500);
            Assert.Single(HostPlatform.Alerts, a => a.Title == "ادخل الضربات");
            Assert.Single(page.Navigation.NavigationStack, p => p is SimulationPage2);
        });
    }
}
