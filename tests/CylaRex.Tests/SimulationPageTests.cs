// The circuit simulator page: SimulationPage2 driven as a user drives it — parts from
// the palette, wires dragged pin to pin, blocks from the add-block panel, run, code mode, export,
// save and reopen from ProjectsPage.
using System.Reflection;
using CylaRex.Canvas;
using CylaRex.Canvas.Components;
using CylaRex.Engine;
using CylaRex.Host;
using CylaRex.Models;
using CylaRex.Views;
using Xunit;
using static CylaRex.Tests.TestEnv;

namespace CylaRex.Tests;

public partial class SimulationPageTests
{
    /// <summary>
    /// Drives the circuit simulator page through its controls and private fields, as a user would.
    /// Each test opens a new page with OpenSimulator, which gives it an empty data folder and an
    /// active Advanced subscription. Each test then reaches the page's controls by field name
    /// through TestEnv and runs every UI touch on the main thread via Main. BuildBlinkCircuit
    /// chains Ctl, Btn, Pin, Wire and OpenBlockEditor into the LED circuit and loop block that
    /// several tests build on, and All flattens the block tree for searches. Btn takes the first
    /// button in the visual tree whose text matches exactly and throws if there is none.
    /// </summary>
    static Button Btn(Element root, string text) => Tree(root).OfType<Button>().First(b => b.Text == text);

    /// <summary>
    /// The subscription preferences are written after switching to the new data folder, and
    /// ReloadFromCache then re-reads them so the service sees the Advanced tier with an expiry one
    /// month ahead. Alerts and Answers are cleared so queued dialog answers from an earlier test
    /// cannot answer this page's prompts.
    /// </summary>
    static async Task<SimulationPage2> OpenSimulator(bool teacher = false)
    {
        TestEnv.Init();
        HostPlatform.UseDataFolder(TestEnv.NewDataFolder());
        Preferences.Default.Set("sub_tier", (int)SubscriptionTier.Advanced);
        Preferences.Default.Set("sub_expiry", DateTime.UtcNow.AddMonths(1).ToString("O"));
        Services.SubscriptionService.Instance.ReloadFromCache();
        if (teacher) Preferences.Default.Set("class_teacher", true);   // teacher mode: test-only preference
        HostPlatform.Alerts.Clear();
        HostPlatform.Answers.Clear();
        var page = await Main(() => { var p = new SimulationPage2(); HostPlatform.Show(p); return p; });
        await Until(() => HostPlatform.CurrentPage == page, "simulator shown");
        return page;
    }

    /// <summary>
    /// Pre-order walk that yields each block, then its Children subtree, then its ElseChildren
    /// subtree, so a Forever holding one DigitalWrite yields Forever and then DigitalWrite. It is
    /// lazy, so the tree is read only when the result is enumerated.
    /// </summary>
    static IEnumerable<CodeBlock> All(IEnumerable<CodeBlock> blocks) =>
        blocks.SelectMany(b => new[] { b }.Concat(All(b.Children)).Concat(All(b.ElseChildren)));

    /// <summary>
    /// Reads the page's private canvas controller, whose Components and Wires lists the tests
    /// inspect.
    /// </summary>
    static CanvasController Ctl(SimulationPage2 page) => TestEnv.Field<CanvasController>(page, "_controller");
    /// <summary>
    /// Exact match on PinName; First throws if the part has no such pin, and some names contain
    /// symbols such as the minus sign in the LED's cathode.
    /// </summary>
    static PinPoint Pin(CanvasComponent c, string name) => c.Pins.First(p => p.PinName == name);

    /// <summary>
    /// A wire is made the way a finger makes it: press on pin a's canvas position, move to pin b,
    /// release on pin b. Callers run it inside Main.
    /// </summary>
    static void Wire(CanvasController ctl, PinPoint a, PinPoint b)
    {
        ctl.TouchDown(a.CanvasX, a.CanvasY);
        ctl.TouchMove(b.CanvasX, b.CanvasY);
        ctl.TouchUp(b.CanvasX, b.CanvasY);
    }

    /// <summary>LED and resistor from the palette onto the Uno: D13 → resistor → LED → GND,
    /// and a digitalWrite block added inside the loop (it starts as D13 HIGH).</summary>
    static async Task<LedComponent> BuildBlinkCircuit(SimulationPage2 page)
    {
        var ctl = Ctl(page);
        // Single also checks that the new page starts with exactly one board.
        var board = await Main(() => ctl.Components.OfType<ArduinoComponent>().Single());
        // Each palette click adds one part, which the Single calls below rely on.
        await Main(() => { Btn(page, "LED").SendClicked(); Btn(page, "Resistor").SendClicked(); });
        var led = await Main(() => ctl.Components.OfType<LedComponent>().Single());
        var res = await Main(() => ctl.Components.OfType<ResistorComponent>().Single());
        await Main(() =>
        {
            Wire(ctl, Pin(board, "D13"), Pin(res, "Pin A"));
            Wire(ctl, Pin(res, "Pin B"), Pin(led, "Anode (+)"));
            Wire(ctl, Pin(led, "Cathode (−)"), Pin(board, "GND"));
        });
        // Three drags must give exactly three wires, one for each link of the chain.
        Assert.Equal(3, await Main(() => ctl.Wires.Count));

        // The code panel opens on the web (Blockly) editor, which is not served here: switch to
        // the page's own block editor. The new sketch starts as WhenRun + Forever; the block goes
        // inside the loop.
        await OpenBlockEditor(page);
        // The button text has two spaces after the plus sign and must match exactly.
        await Main(() => Btn(TestEnv.Field<VerticalStackLayout>(page, "DynamicBlocks"), "+  Add inside").SendClicked());
        // A chooser entry is a Border with a gesture recognizer whose labels include the block's
        // name, and tapping it adds that block.
        await Main(() => Tap(Tree(TestEnv.Field<Grid>(page, "CodePanelGrid")).OfType<Border>()
            .First(b => b.GestureRecognizers.Count > 0 && Tree(b).OfType<Label>().Any(l => l.Text == "Digital Write"))));
        // _blocks holds only top-level blocks, so the new block is looked for among the Forever
        // block's Children.
        var blocks = TestEnv.Field<List<CodeBlock>>(page, "_blocks");
        var forever = await Main(() => blocks.Single(b => b.BlockType == CodeBlockType.Forever));
        var dw = await Main(() => forever.Children.Single(b => b.BlockType == CodeBlockType.DigitalWrite));
        // A new Digital Write block defaults to D13 at HIGH, which matches the wiring above.
        Assert.Equal(("D13", PinState.High), (dw.SelectedPin, dw.SelectedState));
        return led;
    }

    [Fact]
    public async Task LedWiredToTheUno_LightsWhenTheDigitalWriteBlockRuns()
    {
        var page = await OpenSimulator();
        var led = await BuildBlinkCircuit(page);
        // The LED stays off until the sketch runs.
        Assert.False(led.Model.IsOn);

        await Main(() => TestEnv.Field<Button>(page, "RunBtn").SendClicked());
        // Running is asynchronous, so the test polls until the LED model turns on.
        await Until(() => led.Model.IsOn, "LED lit");
        Assert.True(await Main(() => TestEnv.Field<Button>(page, "StopBtn").IsEnabled));
        await Main(() => TestEnv.Field<Button>(page, "StopBtn").SendClicked());
        // The Run button is enabled again only once stopping has finished.
        await Until(() => TestEnv.Field<Button>(page, "RunBtn").IsEnabled, "stopped");

        // Wiring check: a servo's Signal on D9 (PWM) passes; one on D8 does not.
        var ctl = Ctl(page);
        var board = await Main(() => ctl.Components.OfType<ArduinoComponent>().Single());
        // Two clicks add two servos, listed in the order they were added.
        await Main(() => { Btn(page, "Servo").SendClicked(); Btn(page, "Servo").SendClicked(); });
        var servos = await Main(() => ctl.Components.OfType<ServoComponent>().ToList());
        await Main(() => { Wire(ctl, Pin(servos[0], "Signal"), Pin(board, "D9")); Wire(ctl, Pin(servos[1], "Signal"), Pin(board, "D8")); });
        // BuildWireCheckItems returns (Label, Ok, Hint) tuples. Filtering on the servo signal
        // label keeps the servos' order, so the D9 servo passes first and the D8 servo fails
        // second.
        Assert.Equal(new[] { true, false }, await Main(() => ((List<(string Label, bool Ok, string Hint)>)TestEnv.Invoke(page, "BuildWireCheckItems")!)
            .Where(c => c.Label.StartsWith("Servo — Signal")).Select(c => c.Ok).ToArray()));
    }

    [Fact]
    public async Task CodeMode_TypedSketchBecomesBlocks()
    {
        var page = await OpenSimulator();
        // Opens the code drawer, then picks the text-code mode; the flag is polled because the
        // switch completes asynchronously.
        await Main(() => { Tap(TestEnv.Field<Border>(page, "CodeToggleBtn")); Tap(TestEnv.Field<Border>(page, "ModeCodePill")); });
        await Until(() => TestEnv.Field<bool>(page, "_codeMode"), "code mode");

        // What the editor page posts as the student types.
        const string sketch = "void setup() {\n  pinMode(9, OUTPUT);\n}\n\nvoid loop() {\n  digitalWrite(9, HIGH);\n  delay(300);\n}\n";
        // Builds the JSON the editor posts: {"type":"text","text":sketch}.
        var msg = System.Text.Json.JsonSerializer.Serialize(new { type = "text", text = sketch });
        // Calls the page's private message handler directly, with the CodeWeb view as sender.
        await Main(() => TestEnv.Invoke(page, "OnCodeWebMessage", TestEnv.Field<HybridWebView>(page, "CodeWeb"),
            new HybridWebViewRawMessageReceivedEventArgs(msg)));

        var blocks = TestEnv.Field<List<CodeBlock>>(page, "_blocks");
        // The sketch's numeric pin 9 must come back as the block pin "D9".
        await Until(() => All(blocks).Any(b => b.BlockType == CodeBlockType.DigitalWrite && b.SelectedPin == "D9"), "blocks from the sketch");
        var all = await Main(() => All(blocks).ToList());
        Assert.Contains(all, b => b.BlockType == CodeBlockType.Delay);
        Assert.Equal(PinState.High, all.Single(b => b.BlockType == CodeBlockType.DigitalWrite).SelectedState);
        // The status label must show the page's message for a sketch that parsed and updated the
        // blocks.
        Assert.Equal("الكود سليم — والبلوكات اتحدّثت معاه", await Main(() => TestEnv.Field<Label>(page, "CodeStatusLbl").Text));
    }

    [Fact]
    public async Task ExportIno_ShowsTheSketch_AndSavesAnInoFile()
    {
        var page = await OpenSimulator();
        await BuildBlinkCircuit(page);

        // The ".ino" button opens the export overlay with the generated sketch.
        await Main(() => Btn(page, ".ino").SendClicked());
        Assert.True(await Main(() => TestEnv.Field<Grid>(page, "ExportOverlay").IsVisible));
        var shown = await Main(() => TestEnv.Field<Label>(page, "ExportCodeLbl").Text);
        Assert.Contains("void loop()", shown);
        Assert.Contains("HIGH", shown);

        await Main(() => Btn(page, "💾 حفظ").SendClicked());
        var dir = Path.Combine(FileSystem.AppDataDirectory, "Exports");
        // The test waits for exactly one .ino file, so the new data folder must hold no earlier
        // export.
        await Until(() => Directory.Exists(dir) && Directory.GetFiles(dir, "*.ino").Length == 1, ".ino saved");
        // The saved file must equal the shown text character for character.
        Assert.Equal(shown, File.ReadAllText(Directory.GetFiles(dir, "*.ino")[0]));
    }

    [Fact]
    public async Task SavedProject_ReopensFromProjectsPage_WithItsCircuitAndBlocks()
    {
        var page = await OpenSimulator();
        await BuildBlinkCircuit(page);

        // Saving may finish after the click returns, so the list is polled below.
        await Main(() => Btn(page, "💾").SendClicked());
        var saved = await Services.ProjectService.Instance.LoadAllAsync();
        // An earlier test's late autosave may land beside it: this page's project is the one without a challenge.
        for (int i = 0; i < 100 && !saved.Any(p => p.ChallengeId == null); i++) { await Task.Delay(50); saved = await Services.ProjectService.Instance.LoadAllAsync(); }
        // Assert.Single with a predicate requires exactly one such project and returns it.
        var name = Assert.Single(saved, p => p.ChallengeId == null).Name;

        await Main(() => Btn(page, "📂").SendClicked());
        await Until(() => HostPlatform.CurrentPage is ProjectsPage, "projects page");
        var projects = (ProjectsPage)(await Main(() => HostPlatform.CurrentPage))!;
        await Until(() => Tree(projects).OfType<Label>().Any(l => l.Text == name), "project listed");
        await Main(() =>
        {
            // Of the borders whose subtree holds the project's name label, the last one is taken
            // as the card, and its open button is clicked.
            var card = Tree(projects).OfType<Border>().Last(b => Tree(b).OfType<Label>().Any(l => l.Text == name));
            Btn(card, "افتح").SendClicked();
        });
        // The p != page check makes sure a new simulator instance was pushed, rather than the old
        // one shown again.
        await Until(() => HostPlatform.CurrentPage is SimulationPage2 p && p != page, "project reopened");
        var again = (SimulationPage2)(await Main(() => HostPlatform.CurrentPage))!;

        var ctl = Ctl(again);
        // Type names are sorted so the comparison does not depend on load order.
        Assert.Equal(new[] { "ArduinoComponent", "LedComponent", "ResistorComponent" },
            await Main(() => ctl.Components.Select(c => c.GetType().Name).OrderBy(n => n).ToArray()));
        Assert.Equal(3, await Main(() => ctl.Wires.Count));
        var blocks = await Main(() => All(TestEnv.Field<List<CodeBlock>>(again, "_blocks")).ToList());
        Assert.Contains(blocks, b => b.BlockType == CodeBlockType.DigitalWrite && b.SelectedPin == "D13" && b.SelectedState == PinState.High);
        Assert.Equal(name, await Main(() => TestEnv.Field<Label>(again, "ProjectNameLabel").Text));
    }
    /// <summary>
    /// Opens the code drawer, then taps EditorSwitch to leave the web editor for the page's own
    /// block editor.
    /// </summary>
    static async Task OpenBlockEditor(SimulationPage2 page) =>
        await Main(() => { Tap(TestEnv.Field<Border>(page, "CodeToggleBtn")); Tap(TestEnv.Field<Border>(page, "EditorSwitch")); });

    // The block editor's back key closes the open code drawer.
    [Fact]
    public async Task BlockEditorBack_ClosesTheCodeDrawer()
    {
        var page = await OpenSimulator();
        await Main(() => Tap(TestEnv.Field<Border>(page, "CodeToggleBtn")));
        // Waits until the drawer is open and its slide animation has finished before sending the
        // back message.
        await Until(() => TestEnv.Field<bool>(page, "_codePanelOpen") && !TestEnv.Field<bool>(page, "_panelAnimating"), "drawer open");
        // Feeds the Blockly view the raw JSON it receives for its back key.
        await Main(() => TestEnv.Invoke(TestEnv.Field<BlocklyEditorView>(page, "_blockly"), "OnMessage", """{"type":"back"}"""));
        // Read right away with no polling, so the drawer must close within the message handler
        // itself.
        Assert.False(TestEnv.Field<bool>(page, "_codePanelOpen"));
    }

    static void TapBlock(SimulationPage2 page, CodeBlock b)
    {
        var shells = TestEnv.Field<Dictionary<string, Border>>(page, "_shellBorders");
        // Looks in _shellBorders first; otherwise the _selectBorders indexer is used, which throws
        // if the block has an entry in neither dictionary.
        Tap(shells.TryGetValue(b.Id, out var shell) ? shell : TestEnv.Field<Dictionary<string, Border>>(page, "_selectBorders")[b.Id]);
    }

    [Fact]
    public async Task CopiedForeverLoop_PastesAtTheTopLevel_NotInsideTheSelectedLoop()
    {
        var page = await OpenSimulator();
        await OpenBlockEditor(page);
        var blocks = TestEnv.Field<List<CodeBlock>>(page, "_blocks");
        var forever = await Main(() => blocks.Single(b => b.BlockType == CodeBlockType.Forever));

        // Select the loop, copy it, and paste with the loop still selected.
        await Main(() => { TapBlock(page, forever); Btn(page, "⧉").SendClicked(); });
        // The loop is selected again before "📋" pastes, so the paste happens with a loop still
        // selected.
        await Main(() => { TapBlock(page, forever); Btn(page, "📋").SendClicked(); });

        // Two Forever blocks at the top level means the copy landed beside the original.
        Assert.Equal(2, await Main(() => blocks.Count(b => b.BlockType == CodeBlockType.Forever)));
        // Searching the original loop's whole subtree confirms no Forever was nested inside it.
        Assert.DoesNotContain(await Main(() => All(forever.Children).ToList()), b => b.BlockType == CodeBlockType.Forever);
    }

    [Fact]
    public async Task MapSourcePicker_StoresThePinKey_NotItsDisplayLabel()
    {
        var page = await OpenSimulator();
        await OpenBlockEditor(page);
        await Main(() => Btn(TestEnv.Field<VerticalStackLayout>(page, "DynamicBlocks"), "+  Add inside").SendClicked());
        await Main(() => Tap(Tree(TestEnv.Field<Grid>(page, "CodePanelGrid")).OfType<Border>()
            .First(b => b.GestureRecognizers.Count > 0 && Tree(b).OfType<Label>().Any(l => l.Text == "Map Value"))));
        var map = await Main(() => All(TestEnv.Field<List<CodeBlock>>(page, "_blocks")).Single(b => b.BlockType == CodeBlockType.MapValue));

        // The source picker lists "ULTRASONIC" under a longer label; picking it stores the key.
        await Main(() =>
        {
            // The source picker is found by an item starting with "ULTRASONIC" and a space,
            // meaning a display label longer than the key.
            var picker = Tree(TestEnv.Field<VerticalStackLayout>(page, "DynamicBlocks")).OfType<Picker>()
                .First(p => p.Items.Any(i => i.StartsWith("ULTRASONIC ")));
            // Setting SelectedIndex fires the picker's selection handler, just as a user's pick
            // would.
            picker.SelectedIndex = picker.Items.IndexOf(picker.Items.First(i => i.StartsWith("ULTRASONIC ")));
        });
        // The block must store the bare key, not the display label.
        Assert.Equal("ULTRASONIC", await Main(() => map.MapSourcePin));
    }

    [Fact]
    public async Task DebuggerIssues_OfTwoLeds_PointAtTheirOwnLed()
    {
        var page = await OpenSimulator();
        var ctl = Ctl(page);
        await Main(() => { Btn(page, "LED").SendClicked(); Btn(page, "LED").SendClicked(); });
        var leds = await Main(() => ctl.Components.OfType<LedComponent>().ToList());
        Assert.Equal(2, leds.Count);

        // Both LEDs unwired: anode and cathode of the first, then of the second.
        var issues = await Main(() => ((System.Collections.IList)TestEnv.Invoke(page, "GetDebuggerIssues")!).Cast<DebugIssue>()
            .Where(i => i.Target is LedComponent).Select(i => i.Target).ToList());
        // Each unwired LED gives two issues, for its anode and its cathode, in the order the LEDs
        // were placed, and every issue targets its own LED.
        Assert.Equal(new CanvasComponent[] { leds[0], leds[0], leds[1], leds[1] }, issues);
    }

    [Fact]
    public async Task JudgingOverlay_OnceTheFourMinuteGuardLiftsIt_StaysOffWhileJudgingGoesOn()
    {
        var page = await OpenSimulator();
        var overlay = TestEnv.Field<Grid>(page, "JudgingOverlay");
        // The first call with this card shows the overlay.
        await Main(() => TestEnv.Invoke(page, "ShowJudging", "كارت 1"));
        Assert.True(await Main(() => overlay.IsVisible));

        // Judging began more than four minutes ago: the guard lifts the overlay, and later polls
        // with the same card keep it lifted.
        var since = typeof(SimulationPage2).GetField("_judgingSince", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // TickCount64 counts milliseconds, so 5 × 60 000 = 300 000 ms sets the start of judging
        // five minutes back, past the four-minute mark of 240 000 ms.
        await Main(() => since.SetValue(page, Environment.TickCount64 - 5 * 60_000));
        await Main(() => TestEnv.Invoke(page, "ShowJudging", "كارت 1"));
        Assert.False(await Main(() => overlay.IsVisible));
        // A second poll with the same card must not bring the overlay back.
        await Main(() => TestEnv.Invoke(page, "ShowJudging", "كارت 1"));
        Assert.False(await Main(() => overlay.IsVisible));
    }
    [Fact]
    public async Task PublishTournament_CancelledAtTheTitle_LeavesTheRunningTournamentUnarchived()
    {
        // The page opens in teacher mode, which is what shows the teacher challenge button.
        var page = await OpenSimulator(teacher: true);
        await BuildBlinkCircuit(page);
        var level = SkillLevel.Beginner;
        // The id is "t_" plus 8 hex characters of a new GUID, so parallel runs do not collide.
        var id = "t_" + Guid.NewGuid().ToString("N")[..8];
        var running = new Services.TournamentService.Tournament
        {
            Id = id, Title = "Running Cup", StartUtc = DateTime.UtcNow.AddHours(-1).ToString("O"),
            EndUtc = DateTime.UtcNow.AddDays(1).ToString("O"), Challenge = new CircuitChallenge { Id = "tc_" + id, Title = "Blink" },
        };
        // Publishes the tournament that the canceled flow would otherwise replace.
        Assert.Equal(Services.TournamentService.PublishOutcome.Ok, await Services.TournamentService.Instance.PublishTournamentDetailedAsync(running, level));
        // FirebaseAuthHandler signs the raw REST calls made against the database.
        using var http = new HttpClient(new Services.FirebaseAuthHandler());
        try
        {
            (await http.PutAsync($"{Services.FirebaseService.DbUrl}tournaments/{id}/scores/dev_a.json",
                new StringContent("""{"name":"Amr","points":90,"timeSec":12}"""))).EnsureSuccessStatusCode();

            // Public tournament, its level, "replace the running one", then cancel at the title.
            foreach (var a in new[] { "🏆 بطولة عامة", SkillLevels.NameAr(level), "accept", "cancel" }) HostPlatform.Answers.Enqueue(a);
            await Main(() => TestEnv.Field<Button>(page, "TeacherChallengeBtn").SendClicked());
            // Waits until the title prompt has been shown, then gives any pending writes 300 ms to
            // land.
            await Until(() => HostPlatform.Alerts.Any(a => a.Title == "🏆 بطولة جديدة"), "title asked");
            await Task.Delay(300);

            // The database's REST API returns the literal text "null" for a path with no data, so
            // nothing was archived.
            Assert.Equal("null", await http.GetStringAsync($"{Services.FirebaseService.DbUrl}tournaments/archive/{id}.json"));
            // Passing true to GetActiveTournamentAsync asks it to read fresh, and the running
            // tournament must still be the active one.
            Assert.Equal(id, (await Services.TournamentService.Instance.GetActiveTournamentAsync(true, level))?.Id);
        }
        finally { await Services.TournamentService.Instance.ClearTournamentAsync(level); }
    }
}
