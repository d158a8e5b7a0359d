/*
 * Tests the simulation models end to end. A one-block program is converted to instructions and run
 * on an engine that has a wired LED. The board pin tables are checked against the board the engine
 * builds and against its canvas drawing. The resistor, circuit challenge, lesson quiz and 3D lab
 * models are checked through their public behaviour. The challenge round trip goes through
 * ClassroomService under a fresh class code, and the 3D lab test drives its page on the main
 * thread and reads each refusal from HostPlatform.Alerts.
 */
using System.Text.Json;
using CylaRex.Canvas.Components;
using CylaRex.Engine;
using CylaRex.Host;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Models.Structures;
using CylaRex.Services;
using CylaRex.Views;
using Xunit;
using static CylaRex.Tests.TestEnv;

namespace CylaRex.Tests;

public class ModelsTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so TestEnv.Init runs before every test.
    /// </summary>
    public ModelsTests() => TestEnv.Init();

    // A block program run through the engine as the simulator runs it: blocks → instructions → ExecuteCodeAsync.
    private static async Task<(SimulationResult Result, Led Led, List<SimulationError>? Raised)> RunLedCircuit(bool reversed, string pin = "D13")
    {
        var engine = new SimulationEngine();
        var board = engine.AddArduino(BoardKind.Uno);
        var led = engine.AddLed();
        // Reversed is the classic wrong wiring: the cathode on the signal pin, the anode on GND.
        engine.Connect(board.Pins.First(p => p.Name == pin), reversed ? led.Cathode : led.Anode);
        engine.Connect(board.GND, reversed ? led.Anode : led.Cathode);
        List<SimulationError>? raised = null;
        // The handler keeps only the most recent list raised, and raised stays null when the
        // engine raises nothing.
        engine.ErrorsDetected += (_, errors) => raised = errors;

        var blocks = new List<CodeBlock>
        {
            new() { BlockType = CodeBlockType.DigitalWrite, SelectedPin = pin, SelectedState = PinState.High, Order = 0 },
        };
        // This follows the simulator's order, which resolves motor references before any block is
        // converted.
        CodeBlock.ResolveMotorReferences(blocks);
        // OfType keeps only non-null CodeInstruction results, so a block that converts to nothing
        // is dropped rather than passed to the engine.
        var program = blocks.Select(b => b.ToInstruction()).OfType<CodeInstruction>().ToList();
        var result = await engine.ExecuteCodeAsync(program, CancellationToken.None);
        return (result, led, raised);
    }

    [Theory]
    [InlineData("D13")]
    [InlineData("A0")]   // analog pins are offered as outputs too
    public async Task BlockProgram_SetsPinHigh_LedLights(string pin)
    {
        var (result, led, raised) = await RunLedCircuit(reversed: false, pin);
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.True(led.IsOn);
        Assert.Null(raised);
    }

    [Fact]
    public async Task WrongWiring_RaisesSimulationError()
    {
        var (result, led, raised) = await RunLedCircuit(reversed: true);
        Assert.False(result.IsSuccess);
        Assert.False(led.IsOn);
        // The predicate makes Single require exactly one error tied to this LED, so errors for
        // other components do not fail the check.
        var err = Assert.Single(result.Errors, e => e.ComponentId == led.Id);
        Assert.Equal(ErrorSeverity.Error, err.Severity);
        Assert.Equal(led.Name, err.ComponentName);
        Assert.Contains("Cathode", err.Message);
        // Assert.Same requires the list passed to ErrorsDetected to be the very instance stored in
        // the result.
        Assert.Same(result.Errors, raised);
    }

    /// <summary>
    /// The analog maxima are 2^10 − 1 = 1023 for the AVR boards and 2^12 − 1 = 4095 for the ESP32.
    /// </summary>
    [Theory]
    [InlineData(BoardKind.Uno, 12, 6, 1023)]
    [InlineData(BoardKind.Nano, 12, 8, 1023)]
    [InlineData(BoardKind.Mega, 52, 16, 1023)]
    [InlineData(BoardKind.Esp32, 17, 6, 4095)]
    public void BoardPinSets_MatchTheBoardAndItsDrawing(BoardKind kind, int digital, int analog, int analogMax)
    {
        var engine = new SimulationEngine();
        var board = engine.AddArduino(kind);
        Assert.Equal(kind, board.Board);
        Assert.Equal(digital, ArduinoUno.DigitalPinsFor(kind).Length);
        Assert.Equal(analog, ArduinoUno.AnalogPinsFor(kind).Length);
        Assert.Equal(analogMax, ArduinoUno.AnalogMaxFor(kind));

        // Every pin a picker offers exists on the board the engine builds.
        var names = board.Pins.Select(p => p.Name).ToHashSet();
        // Only membership is checked, so a pin that appears in several lists does no harm.
        foreach (var pin in ArduinoUno.DigitalPinsFor(kind).Concat(ArduinoUno.PwmPinsFor(kind))
                     .Concat(ArduinoUno.AnalogPinsFor(kind)).Concat(ArduinoUno.AnalogIoPinsFor(kind)))
            Assert.Contains(pin, names);
        // Every analog input must also appear among the analog I/O pins.
        Assert.Subset(ArduinoUno.AnalogPinsFor(kind).ToHashSet(), ArduinoUno.AnalogIoPinsFor(kind).ToHashSet());

        // The canvas draws the board from the same pins (it looks each header name up).
        var drawn = new ArduinoComponent(board);
        // A null ModelPin means a drawn header name matched no pin on the engine's board.
        Assert.All(drawn.Pins, p => Assert.NotNull(p.ModelPin));

        // Saved tag round trip; the Uno is stored as no tag.
        Assert.Equal(kind, ArduinoUno.ParseBoard(ArduinoUno.BoardTag(kind)));
    }

    [Fact]
    public void Esp32_InputOnlyPins_AndGpioNumbers()
    {
        // For each input-only pin, the pin must not be offered as PWM or analog I/O, and its GPIO
        // number must map back to the same name.
        foreach (var pin in ArduinoUno.Esp32InputOnlyPinNames)
        {
            Assert.DoesNotContain(pin, ArduinoUno.PwmPinsFor(BoardKind.Esp32));
            Assert.DoesNotContain(pin, ArduinoUno.AnalogIoPinsFor(BoardKind.Esp32));
            Assert.Equal(pin, ArduinoUno.Esp32PinForGpio(ArduinoUno.Esp32AnalogGpio[pin]));
        }
        Assert.Equal("A0", ArduinoUno.Esp32PinForGpio(36));
        Assert.Equal("D25", ArduinoUno.Esp32PinForGpio(25));
        Assert.Null(ArduinoUno.Esp32PinForGpio(6));   // flash pins are not on the DevKit header
        Assert.Null(ArduinoUno.Esp32PinForGpio(24));
        // An unrecognised tag falls back to the Uno rather than failing.
        Assert.Equal(BoardKind.Uno, ArduinoUno.ParseBoard("nonsense"));
    }

    [Fact]
    public void Resistor_LabelAndColourBands()
    {
        // If 2,200 were missing from CommonValues, IndexOf would return −1.
        var r = new Resistor { ValueIndex = Array.IndexOf(Resistor.CommonValues, 2_200) };
        Assert.Equal("2.2kΩ", r.ResistanceLabel);
        r.ValueIndex = 0;   // 100 Ω = brown, black, brown
        // 100 Ω is the digits 1 and 0 followed by a multiplier of one zero, which gives the
        // colours of the first three bands.
        Assert.Equal(("#8B4513", "#000000", "#8B4513", "#C0C0C0"), r.ColorBands);
    }

    /// <summary>
    /// The sample fills scalars, lists, nested dictionaries and guided steps, so the JSON
    /// comparison covers each shape the database must store.
    /// </summary>
    private static CircuitChallenge SampleChallenge() => new()
    {
        Title = "إشارة مرور", Desc = "نور LED", Hint = "D13", LessonPoints = "نقطة ١\nنقطة ٢",
        Difficulty = 2, MaxGrade = 80, AssistantHelpLimit = 3, LockBlocks = true, TraceVersion = 6,
        RequiredComponents = new() { ["LedComponent"] = 2 },
        RequiredBlocks = new() { ["DigitalWrite"] = 1 },
        ExpectedBehavior = new() { "D13=1" }, ExpectedBehaviorActive = new() { "D13=0" },
        ExpectedTimings = new() { 500, 500 }, ExpectedInputChannels = new() { "D2" },
        ExpectedBehaviorByGamepad = new() { ["GP_UP"] = new() { "D13=1" } },
        ExpectedBehaviorByInputs = new() { ["D2=1"] = new() { "D13=1", "D12=0" } },
        GuidedSteps = new()
        {
            new() { Kind = "wiring", Target = "LedComponent", Count = 2, Instruction = "وصّل",
                    ExpectedWiring = new() { ["Anode"] = "D13" } },
        },
        IsTestRun = true,
    };

    [Fact]
    public async Task CircuitChallenge_RoundTripsThroughTheClassDatabase()
    {
        var sent = SampleChallenge();
        // A random six-character suffix keeps repeated or parallel runs from reading each other's
        // challenges.
        var code = "MT" + Guid.NewGuid().ToString("N")[..6];
        Assert.True(await ClassroomService.Instance.UploadCircuitChallengeAsync(code, sent));

        var got = Assert.Single(await ClassroomService.Instance.GetCircuitChallengesAsync(code));
        // The serialized forms must be equal even though IsTestRun differs afterwards, so that
        // flag must stay out of the serialized form.
        Assert.Equal(JsonSerializer.Serialize(sent), JsonSerializer.Serialize(got));
        Assert.Equal(sent.Id, got.Id);
        Assert.Equal(new[] { "D13=1", "D12=0" }, got.ExpectedBehaviorByInputs["D2=1"]);
        Assert.Equal("D13", Assert.Single(got.GuidedSteps).ExpectedWiring["Anode"]);
        Assert.True(got.HasGuidedSteps && got.HasLessonPoints);
        Assert.False(got.IsTestRun);   // a rehearsal flag never travels
    }

    [Fact]
    public void CircuitChallenge_ScheduleEndAndAssistantRules()
    {
        var cc = SampleChallenge();
        // Without a StartUtc the challenge is open. The times are stored as round-trip "O" strings
        // and compared with the current UTC time.
        Assert.False(cc.IsLocked);
        cc.StartUtc = DateTime.UtcNow.AddHours(2).ToString("O");
        Assert.True(cc.IsLocked);
        cc.StartUtc = DateTime.UtcNow.AddHours(-2).ToString("O");
        Assert.False(cc.IsLocked);

        Assert.False(cc.TournamentEnded);
        cc.TournamentEndUtc = DateTime.UtcNow.AddMinutes(-1).ToString("O");
        Assert.True(cc.TournamentEnded);

        // With a limit of 3, help is given on the third request but not the fourth. A limit of 0
        // means no help, and −1 means no limit.
        Assert.True(cc.AssistantHelpsOn(3));
        Assert.False(cc.AssistantHelpsOn(4));
        cc.AssistantHelpLimit = 0;
        Assert.False(cc.AssistantHelpsOn(1));
        cc.AssistantHelpLimit = -1;
        Assert.True(cc.AssistantHelpsOn(99));
    }

    // Quiz keys: the answer the lesson explains is the one graded right, and no second option
    // states the keyed value.
    [Fact]
    public void LessonQuiz_KeyMatchesTheExplainedAnswer()
    {
        // All lessons' quizzes are flattened. Single fails if a question phrase is missing or
        // matches two questions.
        var quiz = LessonLibrary.GetAll().SelectMany(l => l.Quiz).ToList();
        var ac = quiz.Single(q => q.QuestionAr.Contains("يتبدّل اتجاه التيار"));
        Assert.Equal("100 مرة", ac.Options[ac.CorrectIndex]);
        var bands = quiz.Single(q => q.QuestionAr.Contains("أصفر-بنفسجي-أحمر"));
        Assert.Equal("4.7 كيلو أوم", bands.Options[bands.CorrectIndex]);
        // 4700 Ω equals 4.7 kΩ, so that option would be a second correct answer.
        Assert.DoesNotContain("4700 أوم", bands.Options);
    }

    // 3D lab: the mini breadboard's 5V bus has four holes and its ground buses eight; a part past
    // either is refused with a reason (a first motor brings the driver, which needs a ground).
    [Fact]
    public async Task Builder3DLab_BreadboardFull_RefusesFifth5VPartAndDriverGround()
    {
        FreshDevice(SubscriptionTier.Advanced);
        var page = await ShowAsync(() => new Builder3DLabPage());
        // _project is private and is read by reflection. It is null until the page has loaded its
        // project.
        await Until(() => TestEnv.Field<EnclosureProject>(page, "_project") != null, "project loaded");
        var proj = await Main(() => TestEnv.Field<EnclosureProject>(page, "_project"));
        // Refused clears the alerts before adding the part, so the last alert belongs to the part
        // that was just refused.
        Task Add(string type) => Main(() => { TestEnv.Invoke(page, "OnAddPart", type); return 0; });
        async Task<string> Refused(string type)
        {
            HostPlatform.Alerts.Clear();
            await Add(type);
            await Until(() => !HostPlatform.Alerts.IsEmpty, type + " refused");
            return HostPlatform.Alerts.Last().Message;
        }

        // Four servos take the four 5V holes, which makes the ultrasonic the fifth 5V part.
        for (int i = 0; i < 4; i++) await Add("servo");
        Assert.Contains("٥ فولت", await Refused("ultrasonic"));
        Assert.DoesNotContain(proj.Parts, p => p.Type == "ultrasonic");

        // The four servos and four LEDs fill the eight ground holes, so the driver that a first
        // motor brings has no ground. Neither the motor nor the driver may remain in the project.
        for (int i = 0; i < 4; i++) await Add("led");
        Assert.Contains("أرضي", await Refused("motor"));
        Assert.DoesNotContain(proj.Parts, p => p.Type is "motor" or "l298n");
        Assert.Equal(8, proj.Parts.Count(p => p.Type is "servo" or "led"));
    }
}
