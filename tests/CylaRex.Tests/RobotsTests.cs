// Robots: challenge list and sandbox, robot builder, arena run, joystick —
// driven as a user would, through the host stand-in.
using System.Text.Json.Nodes;
using CylaRex.Engine;
using CylaRex.Host;
using CylaRex.Models.Robot;
using CylaRex.Services;
using CylaRex.Views;
using Xunit;
using static CylaRex.Tests.TestEnv;

namespace CylaRex.Tests;

public class RobotsTests
{
    static void Fresh()
    {
        TestEnv.Init();
        HostPlatform.Alerts.Clear();
        HostPlatform.Answers.Clear();
    }
    static IEnumerable<T> All<T>(Element root) => root.GetVisualTreeDescendants().OfType<T>();
    static List<string> Texts(Element root) => All<Label>(root).Select(l => l.Text ?? "").ToList();
    static Button ButtonWith(Element root, string text) => All<Button>(root).First(b => b.Text == text);

    [Fact]
    public async Task Challenges_ListBuiltIns_AndCustomSavedAndEditedInSandbox()
    {
        Fresh();
        var list = await ShowAsync(() => new ChallengesPage());
        foreach (var c in ChallengeLibrary.GetAll())
            await Until(() => Texts(list).Any(t => t.Contains(c.TitleAr)), "built-in card " + c.Id);

        // A new custom challenge from the sandbox: an empty name is refused, a named one is saved.
        var box = await Main(() => { var p = new SandboxPage(); _ = list.Navigation.PushAsync(p); return p; });
        await Until(() => HostPlatform.CurrentPage == box, "sandbox shown");
        await Main(() => { ButtonWith(box, "💾 حفظ").SendClicked(); return 0; });
        await Until(() => HostPlatform.Alerts.Any(a => a.Message.Contains("اسم التحدي")), "empty name refused");
        var name = "حلبة " + Guid.NewGuid().ToString("N")[..6];
        await Main(() =>
        {
            All<Entry>(box).First(e => e.Placeholder == "اسم التحدي").Text = name;
            All<Entry>(box).First(e => e.Placeholder == "X سم").Text = "40";
            All<Entry>(box).First(e => e.Placeholder == "Y سم").Text = "50";
            ButtonWith(box, "＋ عائق").SendClicked();
            ButtonWith(box, "💾 حفظ").SendClicked();
            return 0;
        });
        await Until(() => HostPlatform.CurrentPage == list, "back on the list");
        await Until(() => Texts(list).Any(t => t.Contains(name)), "custom card listed");
        var saved = CustomChallengeService.Instance.GetAll().Single(c => c.TitleAr == name);
        Assert.True(saved.IsCustom);
        Assert.Single(saved.CustomArena!.Obstacles, o => o.X == 40 && o.Y == 50);

        // Editing it through the card's ✏️ updates the same challenge instead of adding one.
        var count = CustomChallengeService.Instance.Count;
        var edit = await Main(() => { var p = new SandboxPage(saved); _ = list.Navigation.PushAsync(p); return p; });
        await Until(() => HostPlatform.CurrentPage == edit, "edit shown");
        await Main(() => { All<Entry>(edit).First(e => e.Placeholder == "اسم التحدي").Text = name + " ٢"; ButtonWith(edit, "💾 حفظ").SendClicked(); return 0; });
        await Until(() => Texts(list).Any(t => t.Contains(name + " ٢")), "edited card listed");
        Assert.Equal(count, CustomChallengeService.Instance.Count);
        Assert.Equal(saved.Id, CustomChallengeService.Instance.GetAll().Single(c => c.TitleAr == name + " ٢").Id);
    }

    // The simple maze's goal zone can be reached: a robot-sized box walks from the start without meeting a wall.
    [Fact]
    public void Maze_GoalZoneReachableFromTheStart()
    {
        var a = ChallengeLibrary.GetArena("maze");
        var cfg = new RobotConfig();
        var seen = new HashSet<(int, int)>();
        var todo = new Queue<(int X, int Y)>([((int)a.StartX, (int)a.StartY)]);
        while (todo.TryDequeue(out var p))
        {
            if (a.GoalZone!.Value.Contains(p.X, p.Y)) return;
            foreach (var (x, y) in new[] { (p.X + 2, p.Y), (p.X - 2, p.Y), (p.X, p.Y + 2), (p.X, p.Y - 2) })
                if (seen.Add((x, y)) && !ArenaSensorReader.ResolveCollisions(x, y, a.StartHeadingRad, cfg.ChassisWidth, cfg.ChassisLength, a).HitAny)
                    todo.Enqueue((x, y));
        }
        Assert.Fail("the goal zone is walled off");
    }

    [Fact]
    public async Task Builder_ValidatesWithBuilderValidator_ThenOpensArena()
    {
        Fresh();
        var challenge = ChallengeLibrary.GetAll().First(c => c.Id == "obs_single");   // needs the ultrasonic in front
        var page = await ShowAsync(() => new RobotBuilderPage(challenge, new List<CodeBlock>(), 8, null));
        var validate = await Main(() => page.FindByName<Button>("ValidateBtn"));

        // Gameplay mode starts from empty slots: the drive parts are asked for first.
        await Main(() => { validate.SendClicked(); return 0; });
        await Until(() => HostPlatform.Alerts.Any(a => a.Title.Contains("البناء غير مكتمل")), "missing parts alert");

        async Task Mount(SlotPosition pos, string option)
        {
            HostPlatform.Answers.Enqueue(option);
            await Main(() => TestEnv.Invoke(page, "OnSlot3DTapped", pos));
            await Until(() => HostPlatform.Answers.IsEmpty, "slot sheet answered");
        }
        await Mount(SlotPosition.LeftWheel, "محرك DC بعجلة");
        await Mount(SlotPosition.RightWheel, "محرك DC بعجلة");
        await Mount(SlotPosition.Top, "أردوينو + درايفر المحركات");

        // A wrong sensor fails the check and stays on the builder.
        await Mount(SlotPosition.FrontCenter, "حساس IR (تتبّع الخط)");
        HostPlatform.Alerts.Clear();
        await Main(() => { validate.SendClicked(); return 0; });
        await Until(() => HostPlatform.Alerts.Any(a => a.Title.StartsWith("نتيجة البناء")), "failed result");
        Assert.Same(page, await Main(() => HostPlatform.CurrentPage));

        // The right one passes (10/10) and, confirmed, opens the arena.
        await Mount(SlotPosition.FrontCenter, "حساس المسافة HC-SR04");
        HostPlatform.Alerts.Clear();
        HostPlatform.Answers.Enqueue("accept");
        await Main(() => { validate.SendClicked(); return 0; });
        await Until(() => HostPlatform.CurrentPage is RobotSimulationPage, "arena opened");
        Assert.Contains(HostPlatform.Alerts, a => a.Title == "✓ نتيجة البناء: 10/10");
    }

    [Fact]
    public async Task Arena_ForwardAndTurnOnUltrasonic_ReachesGoal_AndSavesStars()
    {
        Fresh();
        Preferences.Default.Set("blockly_editor", false);   // the native block editor (no web view here)
        var cfg = new RobotConfig();
        cfg.Slots.First(s => s.Position == SlotPosition.FrontCenter).ComponentType = "Ultrasonic";
        var (_, trig, echo) = cfg.PinsFor(SlotPosition.FrontCenter);
        var mp = cfg.MotorPins;
        CodeBlock Motor(bool left, string dir) => new()
        {
            BlockType = CodeBlockType.MotorControl, MotorSpeed = 200, MotorDirection = dir,
            MotorEnaPin = left ? mp.Ena : mp.Enb, MotorIn1Pin = left ? mp.In1 : mp.In3, MotorIn2Pin = left ? mp.In2 : mp.In4,
        };
        // forever { read distance; if ULTRASONIC < 30 { spin right } else { forward } }
        var iff = new CodeBlock
        {
            BlockType = CodeBlockType.If, ConditionPin = "ULTRASONIC", ConditionOp = ConditionOperator.Less, ConditionValue = 30,
            Children = { Motor(true, "Forward"), Motor(false, "Backward") },
            ElseChildren = { Motor(true, "Forward"), Motor(false, "Forward") },
        };
        var blocks = new List<CodeBlock>
        {
            new() { BlockType = CodeBlockType.Forever, Order = 1, Children =
            {
                new CodeBlock { BlockType = CodeBlockType.UltrasonicRead, UltrasonicTrigPin = trig, UltrasonicEchoPin = echo },
                iff,
            } },
        };
        // A wall across the arena ahead of the robot; the goal lies to its right, past the turn.
        var arena = new Arena
        {
            Id = "test_wall", Width = 200, Height = 200, StartX = 40, StartY = 170, StartHeadingRad = -MathF.PI / 2,
            Obstacles = { new ArenaObstacle { X = 0, Y = 40, Width = 200, Height = 20 } },
            GoalZone = new RectF(120, 60, 70, 60),
        };
        var challenge = new Challenge
        {
            Id = "robots_test_" + Guid.NewGuid().ToString("N")[..6], TitleAr = "جدار", IsCustom = true,
            Goals = { new GoalCondition { Type = GoalType.ReachGoalZone } }, TimeLimitSeconds = 120, CustomArena = arena,
        };
        var page = await ShowAsync(() => new RobotSimulationPage(cfg, challenge, blocks, new List<string> { iff.Id },
            null, null, 0, 0, challenge.CustomArena));

        // Hot reload on and a block edited mid-run: the run restarts, and the new run still drives to the goal.
        var first = await Main(() =>
        {
            page.FindByName<Button>("HotReloadBtn").SendClicked();
            page.FindByName<Button>("RunBtn").SendClicked();
            TestEnv.Invoke(page, "NotifyCodeModified");
            return TestEnv.Field<CancellationTokenSource>(page, "_cts");
        });
        await Until(() => TestEnv.Field<CancellationTokenSource>(page, "_cts") != first, "hot-reload restart");
        await Until(() => page.FindByName<Border>("GoalOverlay").IsVisible, "goal overlay", 60000);
        Assert.Equal("🎉 أنجزت التحدي!", await Main(() => page.FindByName<Label>("GoalTitleLbl").Text));
        await Until(() => ChallengeProgressService.Instance.IsCompleted(challenge.Id), "result saved");
        // About 3 s of a 120 s limit: the fast band, three stars.
        Assert.Equal(3, ChallengeProgressService.Instance.GetStars(challenge.Id));
        Assert.False(await Main(() => page.FindByName<Button>("StopBtn").IsEnabled));
    }

    // The pad drives a stadium room: the arena's stadium button asks the room's code and the team
    // name, then the joystick sends its axes and kicks into the room. Home's joystick (no room)
    // only has Bluetooth, which the code itself refuses off Android.
    [Fact]
    public async Task Joystick_InStadium_SendsPadAndKickToTheRoom_BluetoothRefusedHere()
    {
        Fresh();
        var home = await ShowAsync(() => new JoystickPage());
        Assert.Equal("غير مدعوم هنا", await Main(() => home.FindByName<Label>("StatusLbl").Text));
        await Main(() => TestEnv.Invoke(home, "OnConnectTapped", home, EventArgs.Empty));
        await Until(() => HostPlatform.Alerts.Any(a => a.Title == "غير مدعوم"), "unsupported alert");

        HostPlatform.UseDataFolder(TestEnv.NewDataFolder());    // no team, no remembered room
        FirebaseAuthService.Instance.ResetCachedToken();
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        var db = new HttpClient(new FirebaseAuthHandler());
        string room = "JOY" + Random.Shared.Next(100, 1000), url = FirebaseService.DbUrl + "stadium/" + room;
        (await db.PutAsync(url + "/meta.json", new StringContent("""{"state":"lobby","mode":"football"}"""))).EnsureSuccessStatusCode();

        var arena = await ShowAsync(() => new RobotSimulationPage(new RobotConfig()));
        HostPlatform.Answers.Enqueue("Falcons");                // the team-name prompt
        await Main(() => { arena.FindByName<Button>("StadiumBtn").SendClicked(); return 0; });
        await Until(() => HostPlatform.CurrentPage is CodePromptPage, "room code prompt");
        await Main(() =>
        {
            var prompt = HostPlatform.CurrentPage!;
            All<Entry>(prompt).Single().Text = room.ToLowerInvariant();
            ButtonWith(prompt, "دخول").SendClicked();
            return 0;
        });
        await Until(() => HostPlatform.CurrentPage is JoystickPage, "stadium joystick");
        var pad = (JoystickPage)await Main(() => HostPlatform.CurrentPage!);
        Assert.Equal("Falcons", await Main(() => pad.FindByName<Label>("StatusLbl").Text));

        // Up + right, and a kick on an action button; opposite arrows would cancel out.
        await Main(() => { foreach (var m in new[] { "OnDpadUpPressed", "OnDpadRightPressed", "OnTrianglePressed" }) TestEnv.Invoke(pad, m, pad, EventArgs.Empty); return 0; });
        async Task<string> Input() =>
            JsonNode.Parse(await db.GetStringAsync(url + "/input/a.json")) is JsonObject o ? $"{o["x"]},{o["y"]},{o["k"]}" : "";
        for (int i = 0; i < 100 && await Input() != "100,100,1"; i++) await Task.Delay(50);
        Assert.Equal("100,100,1", await Input());
    }

    // A team's race page (as TeamPage opens it): a room that is no race gives the team its code
    // toggle and bar back; in a race room, a new maze the coach sets (the live node carries no
    // seed) replaces the old one in the arena.
    [Fact]
    public async Task TeamRace_FailedJoinKeepsEditing_AndTheCoachsNewMazeIsLoaded()
    {
        Fresh();
        HostPlatform.UseDataFolder(TestEnv.NewDataFolder());
        FirebaseAuthService.Instance.ResetCachedToken();
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        var db = new HttpClient(new FirebaseAuthHandler());
        string room = "RACE" + Random.Shared.Next(10, 100), url = FirebaseService.DbUrl + "stadium/" + room;
        static string Maze(int cols, long seed) =>
            $$"""{"cols":{{cols}},"rows":3,"cell":50,"wall":3,"seed":{{seed}},"cells":"{{new string('0', cols * 3)}}"}""";
        var session = new TeamBuildSession { Team = "TEAM12", Role = "coder", CanEdit = false, OwnerName = "السباق" };
        var page = await ShowAsync(() => RobotSimulationPage.ForTeam(session, new RobotConfig(), null, new Arena()));
        (bool, bool, bool) Bars() => (page.FindByName<Button>("CodeToggleBtn").IsVisible,
            TestEnv.Field<View>(page, "_teamBar").IsVisible, page.FindByName<Button>("StadiumBtn").IsVisible);
        var before = await Main(Bars);

        await HostPlatform.RunOnMain(async () => await page.JoinCupRaceAsync(room, "Falcons", "TEAM12"));
        Assert.Contains(HostPlatform.Alerts, a => a.Title == "تعذّر دخول السباق" && a.Message.Contains("مفيش غرفة"));
        Assert.Equal((true, true, false), before);
        Assert.Equal(before, await Main(Bars));

        (await db.PutAsync(url + "/meta.json", new StringContent($$"""{"state":"lobby","mode":"maze","maze":{{Maze(3, 77)}} }"""))).EnsureSuccessStatusCode();
        (await db.PutAsync(url + "/live.json", new StringContent("""{"st":"lobby"}"""))).EnsureSuccessStatusCode();
        await HostPlatform.RunOnMain(async () => await page.JoinCupRaceAsync(room, "Falcons", "TEAM12"));
        await Until(() => TestEnv.Field<Arena>(page, "_arena").Id == "stadium_maze_77", "the race maze", 10000);
        (await db.PutAsync(url + "/meta.json", new StringContent($$"""{"state":"lobby","mode":"maze","maze":{{Maze(4, 88)}} }"""))).EnsureSuccessStatusCode();
        await Until(() => TestEnv.Field<Arena>(page, "_arena").Id == "stadium_maze_88", "the new maze in the arena", 10000);
        Assert.Equal(200f, await Main(() => TestEnv.Field<Arena>(page, "_arena").Width));
    }
}
