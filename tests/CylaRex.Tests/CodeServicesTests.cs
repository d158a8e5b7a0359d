// Code services: Arduino parser, analyzer, exporter, upload (arduino-cli stand-in),
// projects, circuit score and challenge grading.
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Models.Robot;
using CylaRex.Services;
using Microsoft.Maui.Storage;
using Xunit;

namespace CylaRex.Tests;

public class CodeServicesTests
{
    public CodeServicesTests() => TestEnv.Init();

    const string Sketch = """
        void setup() {
          pinMode(13, OUTPUT);
        }

        void loop() {
          if (analogRead(A0) > 500) {
            digitalWrite(13, HIGH);
          } else {
            digitalWrite(13, LOW);
          }
          delay(100);
        }
        """;

    static CodeParseResult Parse(string code, BoardKind board = BoardKind.Uno)
        => ArduinoCodeParser.Parse(code.Replace("\r\n", "\n"), null, board);

    // The code pane's text becomes blocks.
    [Fact]
    public void Parse_sketch_to_blocks()
    {
        var r = Parse(Sketch);
        Assert.True(r.Ok, string.Join("\n", r.Errors));
        Assert.Equal(new[] { CodeBlockType.WhenRun, CodeBlockType.Forever }, r.Blocks.Select(b => b.BlockType));
        var loop = r.Blocks[1].Children;
        Assert.Equal(new[] { CodeBlockType.If, CodeBlockType.Delay }, loop.Select(b => b.BlockType));
        var cond = loop[0];
        Assert.Equal(("A0", 500), (cond.ConditionPin, cond.ConditionValue));
        Assert.Equal(("D13", PinState.High), (cond.Children.Single().SelectedPin, cond.Children.Single().SelectedState));
        Assert.Equal(PinState.Low, cond.ElseChildren.Single().SelectedState);
        Assert.Equal(100, loop[1].DelayMs);
    }

    // Errors carry the line they belong to, and an error leaves no blocks.
    [Theory]
    [InlineData("void setup() {\n  pinMode(13, OUTPUT)\n}\nvoid loop() {}", 2)]      // missing ; → its own line
    [InlineData("void setup() {}\nvoid loop() {\n  delay(10\n}", 4)]                  // unclosed (
    [InlineData("void setup() {}\nvoid loop() {\n  x = 5;\n}", 3)]                    // unknown name
    [InlineData("void setup() {}\n", 1)]                                              // no loop()
    public void Parse_reports_error_line(string code, int line)
    {
        var r = Parse(code);
        Assert.False(r.Ok);
        Assert.Equal(line, r.Errors[0].Line);
        Assert.Empty(r.Blocks);
    }

    // Arabic-Indic digits are named as a symbol the code does not take, not as a number too large.
    [Fact]
    public void Parse_names_arabic_digits()
    {
        var r = Parse("void setup() {}\nvoid loop() {\n  delay(٥٠٠);\n}");
        Assert.Contains("«٥»", r.Errors.Single().Message);
    }

    // A comment at the end of an lcd.setCursor line stays on the LCD block.
    [Fact]
    public void Parse_keeps_lcd_cursor_comment()
    {
        var lcd = Parse("#include <LiquidCrystal_I2C.h>\nLiquidCrystal_I2C lcd(0x27, 16, 2);\nvoid setup() {\n  lcd.init();\n}\nvoid loop() {\n  lcd.setCursor(0, 1); // bottom row\n  lcd.print(\"Hi\");\n}");
        Assert.True(lcd.Ok, string.Join("\n", lcd.Errors));
        Assert.Equal("bottom row", lcd.Blocks.Single(b => b.BlockType == CodeBlockType.Forever).Children.Single().Comment);
    }

    // The behaviour trace a challenge is graded by runs to its end while the simulator
    // is in step mode; it does not wait for step taps.
    [Fact]
    public async Task Trace_runs_through_in_step_mode()
    {
        var engine = new SimulationEngine();
        engine.AddArduino();
        var blocks = Parse("void setup() {\n  pinMode(13, OUTPUT);\n}\nvoid loop() {\n  digitalWrite(13, HIGH);\n  delay(500);\n  digitalWrite(13, LOW);\n  delay(500);\n}").Blocks;
        var code = blocks.OrderBy(b => b.Order).Select(b => b.ToInstruction()).Where(i => i != null).Cast<CodeInstruction>().ToList();
        engine.StepMode = true;
        try
        {
            var trace = await Task.Run(() => engine.Trace(code)).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains(trace, f => f.Contains("D13=1"));
        }
        finally
        {
            engine.StepMode = false;
            for (int i = 0; i < 50; i++) engine.ContinueStep();
        }
    }

    // The analyzer finds a known fault, by the board's rules.
    [Fact]
    public void Analyze_finds_faults_per_board()
    {
        var r = Parse("void setup() {}\nvoid loop() {\n  analogWrite(13, 128);\n}");
        Assert.True(r.Ok);
        Assert.Contains(r.Warnings, w => w.Line == 3);          // parser: 13 is no PWM pin on Uno
        var uno = CodeAnalyzer.AnalyzeCode(r.Blocks, BoardKind.Uno);
        Assert.Contains(uno, i => i.RuleId == "forever_without_delay");
        Assert.Contains(uno, i => i.RuleId == "pwm_pin_not_pwm" && i.PinRef == "D13" && i.Severity == IssueSeverity.Error);
        var esp = CodeAnalyzer.AnalyzeCode(r.Blocks, BoardKind.Esp32);
        Assert.DoesNotContain(esp, i => i.RuleId == "pwm_pin_not_pwm");
        Assert.Single(CodeAnalyzer.AnalyzeCode(new List<CodeBlock>()));   // empty code: one error only
    }

    // Blocks export to an .ino for Uno and for ESP32; the Uno sketch reads back as the same blocks.
    [Fact]
    public void Export_ino_for_uno_and_esp32()
    {
        var blocks = Parse(Sketch).Blocks;
        var uno = ArduinoExporter.Export(blocks, null, false, null, BoardKind.Uno);
        Assert.Contains("void setup()", uno);
        Assert.Contains("const int PIN_A0 = 14;", uno);
        Assert.Contains("delay(100)", uno);
        var esp = ArduinoExporter.Export(blocks, null, false, null, BoardKind.Esp32);
        Assert.Contains("ESP32 DevKit V1", esp);
        Assert.Contains("const int PIN_A0 = 36;", esp);

        var back = Parse(uno);
        Assert.True(back.Ok, string.Join("\n", back.Errors));
        Assert.Equal(Shape(blocks), Shape(back.Blocks));
        static string Shape(IEnumerable<CodeBlock> bs) => string.Join(",", bs.Select(b =>
            $"{b.BlockType}[{Shape(b.Children)}|{Shape(b.ElseChildren)}]"));
    }

    // Every name the sketch uses is declared: a printed pin, a serial or gamepad read, a
    // speed with an empty variable name, an Arabic variable name; the ESP32's wired module
    // defaults to UART2's pins 16/17.
    [Fact]
    public void Export_declares_what_the_blocks_read()
    {
        static List<CodeBlock> Loop(params CodeBlock[] inner)
        {
            var forever = new CodeBlock { BlockType = CodeBlockType.Forever, Order = 1 };
            forever.Children.AddRange(inner);
            return new() { new CodeBlock { BlockType = CodeBlockType.WhenRun }, forever };
        }
        var uno = ArduinoExporter.Export(Loop(
            new CodeBlock { BlockType = CodeBlockType.SerialPrintln, SerialPrintPin = true, SerialPin = "D4" },
            new CodeBlock { BlockType = CodeBlockType.SetVariable, VariableName = "عداد", VariableFromPin = true, VariableSourcePin = "GP_X" },
            new CodeBlock { BlockType = CodeBlockType.SetVariable, VariableName = "سرعة", VariableValue = 2 },
            new CodeBlock { BlockType = CodeBlockType.MotorControl, MotorDirection = "Forward", MotorSpeed = 200, UseVariableForValue = true, ValueVariableName = "" }),
            null, false, null, BoardKind.Uno);
        Assert.Contains("const int PIN_D4 = 4;", uno);
        Assert.Contains("int gpX=0", uno);
        Assert.Contains("analogWrite(PIN_D5, 200);", uno);
        var names = System.Text.RegularExpressions.Regex.Matches(uno, @"^int (\w+) = 0;", System.Text.RegularExpressions.RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(2, names.Distinct().Count());
        Assert.All(names, n => Assert.True(n.All(char.IsAscii), n));

        Assert.Contains("Serial.begin(", ArduinoExporter.Export(Loop(new CodeBlock { BlockType = CodeBlockType.If, ConditionPin = "SERIAL", ConditionValue = 3 }),
            null, false, null, BoardKind.Uno));
        var esp = ArduinoExporter.Export(Loop(new CodeBlock { BlockType = CodeBlockType.SetVariable, VariableName = "x", VariableFromPin = true, VariableSourcePin = "GP_UP" }),
            null, false, null, BoardKind.Esp32, externalBt: true);
        Assert.Contains("SERIAL_8N1, 16, 17)", esp);
    }

    // Upload through the arduino-cli stand-in (one Uno on COM3).
    [Fact]
    public async Task Upload_through_cli_stand_in()
    {
        var board = TestEnv.InstallCliStub();
        Preferences.Default.Remove("upload_fqbn_COM3");
        var code = ArduinoExporter.Export(Parse(Sketch).Blocks, null, false, null, BoardKind.Uno);

        var ok = await ArduinoUploadService.UploadAsync(code, null, null, BoardKind.Uno);
        Assert.True(ok.Success, ok.Message + "\n" + ok.Details);
        Assert.Contains("COM3", ok.Message);
        Assert.Equal(code, File.ReadAllText(Path.Combine(board, "flashed.ino")));

        // A sketch that does not compile: failure with the compiler's line in Details.
        var bad = await ArduinoUploadService.UploadAsync("void setup() {}\nvoid loop() {\n  delay(10;\n}\n", null, null, BoardKind.Uno);
        Assert.False(bad.Success);
        Assert.Contains(":3:", bad.Details);

        // A Nano circuit on a board that only syncs as an Uno: the Nano settings fail with
        // "not in sync", the Uno setting works and is remembered for the port.
        Preferences.Default.Remove("upload_fqbn_COM3");
        var nano = await ArduinoUploadService.UploadAsync(code, null, null, BoardKind.Nano);
        Assert.True(nano.Success, nano.Message + "\n" + nano.Details);
        Assert.Contains("Arduino Uno", nano.Message);
        Assert.Equal("arduino:avr:uno", Preferences.Default.Get("upload_fqbn_COM3", ""));
    }

    // Save, list, reopen, delete — and the Basic plan's project limit.
    [Fact]
    public async Task Projects_save_list_open_delete()
    {
        var sub = SubscriptionService.Instance.Current;
        var (tier, expiry) = (sub.Tier, sub.ExpiryDate);
        var ps = ProjectService.Instance;
        var made = new List<string>();
        try
        {
            sub.Tier = SubscriptionTier.Basic;
            sub.ExpiryDate = DateTime.UtcNow.AddDays(30);
            var p = new Project { Name = "ليد بيرمش", CodeBlocks = Parse(Sketch).Blocks };
            made.Add(p.Id);
            Assert.Equal(ProjectService.SaveOutcome.Saved, await ps.SaveAsync(p));
            Assert.Contains(await ps.LoadAllAsync(), x => x.Id == p.Id && x.Name == "ليد بيرمش");
            var back = await ps.LoadAsync(p.Id);
            Assert.Equal(CodeBlockType.Forever, back!.CodeBlocks[1].BlockType);

            // Basic keeps at most BasicMaxProjects; overwriting a saved one is always allowed.
            while ((await ps.LoadAllAsync()).Count(x => !x.Id.StartsWith(ProjectService.ChallengeIdPrefix)) < SubscriptionService.BasicMaxProjects)
            {
                var filler = new Project();
                made.Add(filler.Id);
                Assert.Equal(ProjectService.SaveOutcome.Saved, await ps.SaveAsync(filler));
            }
            var extra = new Project();
            Assert.Equal(ProjectService.SaveOutcome.BlockedByLimit, await ps.SaveAsync(extra));
            p.Name = "renamed";
            Assert.Equal(ProjectService.SaveOutcome.Saved, await ps.SaveAsync(p));

            await ps.DeleteAsync(p.Id);
            Assert.Null(await ps.LoadAsync(p.Id));
            Assert.DoesNotContain(await ps.LoadAllAsync(), x => x.Id == p.Id);

            sub.Tier = SubscriptionTier.None;                     // no plan: nothing new is saved
            Assert.Equal(ProjectService.SaveOutcome.BlockedByLimit, await ps.SaveAsync(new Project()));
        }
        finally
        {
            (sub.Tier, sub.ExpiryDate) = (tier, expiry);
            foreach (var id in made) await ps.DeleteAsync(id);
        }
    }

    // A built-in robot challenge's circuit step, scored as the simulator scores it.
    [Fact]
    public void Circuit_score_for_robot_challenge()
    {
        var challenge = ChallengeLibrary.GetAll().First(c => c.RequiredCircuitComponents.ContainsKey("L298DriverComponent"));
        var engine = new SimulationEngine();
        var canvas = new CanvasController(engine);
        canvas.AddArduino();
        canvas.AddL298Driver();
        canvas.AddDcMotor();
        canvas.AddBattery9V();

        // One motor short, nothing wired: parts 6×7/8, no connection passes.
        var r = CircuitValidator.Validate(canvas.Components.AsReadOnly(), canvas.Wires.AsReadOnly(), challenge, engine);
        Assert.False(r.Passed);
        Assert.Equal(5, r.Score);
        Assert.Contains(r.ComponentChecks, c => c.Label.Contains("×2") && !c.OK);
        Assert.DoesNotContain(r.ConnectionChecks, c => c.OK);

        // All parts and a finished wire, judged without the engine: full marks.
        canvas.AddDcMotor();
        var wire = new WireModel { StartPin = new PinPoint { PinName = "D9" }, EndPin = new PinPoint { PinName = "ENA" } };
        var full = CircuitValidator.Validate(canvas.Components.AsReadOnly(), new[] { wire }, challenge);
        Assert.Equal(10, full.Score);
        Assert.True(full.Passed);
    }

    // A student's behaviour trace graded against the teacher's.
    [Fact]
    public void Grade_behaviour_trace()
    {
        var teacher = new List<string> { "D13=1", "D13=0", "D13=1", "D13=0" };
        // Same blinking on another pin is the same behaviour.
        Assert.True(CircuitChallengeEvaluator.CompareBehavior(teacher, new() { "D8=1", "D8=0", "D8=1", "D8=0" }).Match);
        // One frame missing: partial credit, told where.
        var miss = CircuitChallengeEvaluator.CompareBehavior(teacher, new() { "D13=1", "D13=0", "D13=1" });
        Assert.False(miss.Match);
        Assert.Equal(CircuitChallengeEvaluator.BehaviorDiffKind.MissingFrame, miss.DiffKind);
        Assert.Equal(0.75, miss.Fraction);
        Assert.Equal(3, miss.FirstDiffIndex);
        Assert.Equal(8, CircuitChallengeEvaluator.FinalGrade(10, 6, 10));   // 5 + 3

        // Input scenarios: teacher's button D2 lights D13; the student's button D4 lights D8.
        var expected = new Dictionary<string, List<string>> { ["m0"] = new() { "D13=0" }, ["m1"] = new() { "D13=1" } };
        var good = InputScenarioGrader.Grade(expected, new[] { "D2" }, new[] { "D4" },
            mask => new() { mask == 1 ? "D8=1" : "D8=0" }, Array.Empty<(List<string>, List<string>)>());
        Assert.True(good.Match);
        var alwaysOn = InputScenarioGrader.Grade(expected, new[] { "D2" }, new[] { "D4" },
            _ => new() { "D8=1" }, Array.Empty<(List<string>, List<string>)>());
        Assert.False(alwaysOn.Match);
        Assert.True(alwaysOn.Fraction < 1);
    }

    // Full marks reach an odd maximum grade too (7 = 4 + 3, 1 = 1 + 0).
    [Fact]
    public void Grade_full_marks_for_odd_max()
    {
        Assert.Equal(7, CircuitChallengeEvaluator.FinalGrade(10, 10, 7));
        Assert.Equal(1, CircuitChallengeEvaluator.FinalGrade(10, 10, 1));
    }
}
