/*
 * Adds challenge mode to the simulation page. A banner is spliced into the page grid and shows the
 * challenge category, title and required parts. Its button grades the wiring with
 * CircuitValidator. On a pass, it hands the blocks, the score, a canvas screenshot and a pin map
 * built from the student's real wiring to RobotBuilderPage. Progress for each class challenge is
 * stored as Project JSON under AppDataDirectory/ChallengeSaves and restored circuit first, then
 * code. The tracing helpers compile the blocks and run engine traces with the Arduino's pin-change
 * handler detached, which yields the idle, all-active, per-gamepad-pin and scenario traces that
 * make up the reference behavior.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using Button = Microsoft.Maui.Controls.Button;
using Path = System.IO.Path;
using CylaRex.Models.Robot;
using CylaRex.Services;
using System.Text.Json;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    // ============================================================
    // Challenge Mode
    // ============================================================

    /// <summary>Injects the challenge banner above the TextView toolbar.</summary>
    private void InjectChallengeBanner()
    {
        // Without a loaded challenge nothing is built, and the page grid keeps its original rows.
        if (_challenge == null) return;

        var banner = new Border
        {
            Padding = new Thickness(BlkBtnFnt, 10),
            StrokeThickness = 1,
            Stroke = Color.FromArgb("#FF6F00"),
            Margin = new Thickness(0, 0, 0, 0)
        };
        banner.StrokeShape = new RoundRectangle { CornerRadius = 0 };

        // Gold gradient banner background
        banner.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0)
        };
        ((LinearGradientBrush)banner.Background).GradientStops.Add(new GradientStop(Color.FromArgb("#3E2723"), 0.0f));
        ((LinearGradientBrush)banner.Background).GradientStops.Add(new GradientStop(Color.FromArgb("#1B1000"), 1.0f));

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 8
        };

        // Challenge info
        var infoStack = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        // Each known category maps to a bilingual label, and any other value falls back to the
        // enum's own name.
        var catName = _challenge.Category switch
        {
            ChallengeCategory.LineFollowing => "📏 تتبع الخط  |  Line Following",
            ChallengeCategory.ObstacleAvoidance => "🧱 تفادي العوائق  |  Obstacle Avoidance",
            ChallengeCategory.BasicMovement => "🚗 حركة أساسية  |  Basic Movement",
            ChallengeCategory.Mixed => "🧩 تحديات مختلطة  |  Mixed",
            _ => _challenge.Category.ToString()
        };
        infoStack.Children.Add(new Label { Text = catName, TextColor = Color.FromArgb("#FF9800"), FontSize = 11 });
        infoStack.Children.Add(new Label { Text = $"🏆  {_challenge.Title}  —  {_challenge.TitleAr}", TextColor = Colors.White, FontSize = BlkBtnFnt, FontAttributes = FontAttributes.Bold });

        // Keys are component type names and values are counts, but only motors and IR sensors show
        // the count. For example, {"DcMotorComponent": 2} gives "Motor×2", and an unlisted key
        // such as "ServoComponent" becomes "Servo". Entries appear in the dictionary's enumeration
        // order.
        var req = string.Join("  •  ", _challenge.RequiredCircuitComponents.Select(kv =>
            kv.Key switch
            {
                "ArduinoComponent" => "Arduino",
                "L298DriverComponent" => "L298N",
                "DcMotorComponent" => $"Motor×{kv.Value}",
                "InfraredComponent" => $"IR×{kv.Value}",
                "UltrasonicComponent" => "Ultrasonic",
                "Battery9VComponent" => "Battery",
                _ => kv.Key.Replace("Component", "")
            }));
        infoStack.Children.Add(new Label { Text = $"🔧 المطلوب: {req}", TextColor = Theme.SilkscreenDim, FontSize = 11 });

        // Column 0 is star-sized, so the text takes the leftover width while the two buttons in
        // the Auto columns size to their content.
        grid.Add(infoStack, 0, 0);

        // Validate Circuit button
        var valBtn = new Button
        {
            Text = "✓ تحقق من الدائرة",
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            FontSize = 13,
            CornerRadius = 20,
            Padding = new Thickness(16, 8),
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0)
            }
        };
        ((LinearGradientBrush)valBtn.Background).GradientStops.Add(new GradientStop(Color.FromArgb("#FF6F00"), 0.0f));
        ((LinearGradientBrush)valBtn.Background).GradientStops.Add(new GradientStop(Color.FromArgb("#E65100"), 1.0f));
        valBtn.Clicked += OnValidateCircuit;
        grid.Add(valBtn, 1, 0);

        // Close button
        var closeBtn = new Button
        {
            Text = "▲",
            TextColor = Color.FromArgb("#FFB74D"),
            BackgroundColor = Color.FromArgb("#33000000"),
            FontSize = BlkFont,
            Padding = new Thickness(0),
            WidthRequest = 30,
            HeightRequest = 30,
            CornerRadius = 15,
            VerticalOptions = LayoutOptions.Center
        };
        grid.Add(closeBtn, 2, 0);

        banner.Content = grid;

        // Insert banner between toolbar and canvas
        var pageGrid = (Grid)Content;
        // Inserting a row definition does not change any child's Grid.Row value, so the loop below
        // moves every child at row 1 or higher down by one. For example, content that was in row 1
        // goes to row 2, and the banner then takes the freed row 1. Each call inserts another row,
        // so this must run only once per page.
        pageGrid.RowDefinitions.Insert(1, new RowDefinition { Height = GridLength.Auto });

        foreach (var child in pageGrid.Children.ToList())
        {
            if (child is BindableObject bo)
            {
                // Children with no explicit row read as 0, so the toolbar in row 0 stays where it
                // is.
                var r = (int)bo.GetValue(Grid.RowProperty);
                if (r >= 1) bo.SetValue(Grid.RowProperty, r + 1);
            }
        }

        banner.SetValue(Grid.RowProperty, 1);
        pageGrid.Children.Add(banner);

        // Reopen chip — shown in place of the banner after it's closed
        var reopenChip = new Button
        {
            Text = "🏆 التحدي ▼",
            TextColor = Colors.White,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            Padding = new Thickness(10, 4),
            CornerRadius = 14,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 6, 10, 0),
            IsVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0)
            }
        };
        ((LinearGradientBrush)reopenChip.Background).GradientStops.Add(new GradientStop(Color.FromArgb("#FF6F00"), 0.0f));
        ((LinearGradientBrush)reopenChip.Background).GradientStops.Add(new GradientStop(Color.FromArgb("#E65100"), 1.0f));

        // The chip shares row 2 with the content that moved there and overlays its top-right
        // corner through its alignment and margin. It is added after that content, so it draws on
        // top.
        reopenChip.SetValue(Grid.RowProperty, 2);
        pageGrid.Children.Add(reopenChip);

        // Closing and reopening only swap visibility, and both buttons keep their handlers, so
        // this can repeat any number of times.
        closeBtn.Clicked += (_, _) =>
        {
            banner.IsVisible = false;
            reopenChip.IsVisible = true;
        };
        reopenChip.Clicked += (_, _) =>
        {
            banner.IsVisible = true;
            reopenChip.IsVisible = false;
        };
    }

    // ============================================================
    // Validate Circuit — checks components + wires for Challenge Mode
    // without running a simulation.
    // ============================================================

    private async void OnValidateCircuit(object? sender, EventArgs e)
    {
        if (_challenge == null) return;

        // AsReadOnly passes the live canvas lists as wrappers, so the validator sees the current
        // state but cannot add or remove items.
        var result = CircuitValidator.Validate(
            _controller.Components.AsReadOnly(),
            _controller.Wires.AsReadOnly(),
            _challenge,
            _engine,
            _blocks.AsReadOnly());

        // Each check is a (label, passed) pair, and the prefix shows the flag: ✅/❌ for parts and
        // ⚡/🔴 for connections.
        var componentLines = string.Join("\n", result.ComponentChecks.Select(c => (c.Item2 ? "✅ " : "❌ ") + c.Item1));
        var connectionLines = string.Join("\n", result.ConnectionChecks.Select(c => (c.Item2 ? "⚡ " : "🔴 ") + c.Item1));
        // Only Error-severity polarity warnings change the title and the button text, but warnings
        // of every severity are listed in the section below.
        var hasPolarityError = result.PolarityWarnings.Any(p => p.Item2 == ErrorSeverity.Error);

        var polaritySection = "";
        if (result.PolarityWarnings.Count > 0)
        {
            var warnings = string.Join("\n", result.PolarityWarnings.Select(p => p.Item1));
            polaritySection = "\n\n━━━━━━━━━━━━━━━━━\n⚠\uFE0F تحذيرات القطبية:\n" + warnings + "\n━━━━━━━━━━━━━━━━━";
        }

        var title = hasPolarityError
            ? $"⚠\uFE0F خطأ قطبية! النتيجة: {result.Score}/10"
            : $"نتيجة الدائرة: {result.Score}/10";
        // When there are no connection checks, the wiring header is left out as well as its lines.
        var message = string.IsNullOrEmpty(connectionLines)
            ? result.FeedbackAr + polaritySection + "\n\n📦 المكوّنات:\n" + componentLines
            : $"{result.FeedbackAr}{polaritySection}\n\n📦 المكوّنات:\n{componentLines}\n\n🔌 التوصيلات:\n{connectionLines}";

        // A failed result gets a single-button alert and ends here, with no navigation and no
        // achievement.
        if (!result.Passed)
        {
            var accept = hasPolarityError ? "سأصحح التوصيلات الآن!" : "حسناً، سأكمل الدائرة";
            await DisplayAlertAsync(title, message, accept);
            return;
        }

        // Unlock first_circuit achievement
        AchievementService.Instance.TryUnlockAsync("first_circuit");

        // The two-button alert returns true only for the "build robot" choice, and any other
        // choice stays on this page.
        var goBuild = await DisplayAlertAsync(
            "✓ " + title,
            message + "\n\nهل تريد الانتقال لبناء الروبوت الآن؟\nستبدأ من شاسيه فارغ وتركّب المكوّنات بنفسك.",
            "بناء الروبوت ▶",
            "أكمل في المحاكاة");
        if (!goBuild) return;

        var codeBlocks = GetCodeBlocks();
        // The screenshot path may be null, and it is passed on unchanged.
        var circuitPng = await CaptureCircuitAsync();

        // _elseAdded is copied with ToList, so later edits on this page do not reach the builder.
        // The pin map is built now, from the wiring the student has when the check passes.
        await Navigation.PushAsync(new RobotBuilderPage(
            _challenge!,
            codeBlocks,
            result.Score,
            circuitPng,
            _elseAdded.ToList(),
            BuildCircuitPinMap()));
    }

    /// <summary>
    /// Derives the hardware pin names (A0..An, D0..Dn) for each challenge control from THIS
    /// user's actual breadboard wiring, so code runs against whatever they really built
    /// instead of a fixed reference layout.
    /// </summary>
    private CircuitPinMap BuildCircuitPinMap()
    {
        var pins = new CircuitPinMap();

        var arduino = _engine.Components.OfType<ArduinoUno>().FirstOrDefault();
        // With no Arduino in the engine, the map is returned with nothing filled in.
        if (arduino == null) return pins;

        // The Arduino's pin set goes with every signal pin into PinNameOf, which returns the name
        // used for that connection or null.
        var arduinoPins = new HashSet<Pin>(arduino.Pins);

        // Enumerate components in reading order (sorted by X) so IR1, IR2, ... and
        // US1, US2, ... are numbered predictably regardless of the order they were
        // dragged onto the canvas.
        var ordered = _controller.Components
            .Select(canvasComp => (Pos: canvasComp.MetricPosition.X, Comp: _engine.GetComponent(canvasComp.ComponentId)))
            .Where(t => t.Comp != null)
            .OrderBy(t => t.Pos)
            .ToList();

        // Find L298N driver — first one found determines motor pin names
        var driver = ordered.Select(t => t.Comp!).OfType<L298Driver>().FirstOrDefault();
        // Only the leftmost L298 driver sets motor pin names. If there is no driver, the six motor
        // fields keep their defaults.
        if (driver != null)
        {
            pins.Ena = PinNameOf(driver.ENA, arduinoPins);
            pins.In1 = PinNameOf(driver.IN1, arduinoPins);
            pins.In2 = PinNameOf(driver.IN2, arduinoPins);
            pins.Enb = PinNameOf(driver.ENB, arduinoPins);
            pins.In3 = PinNameOf(driver.IN3, arduinoPins);
            pins.In4 = PinNameOf(driver.IN4, arduinoPins);
        }

        // Enumerate IR sensors and Ultrasonic sensors in reading order
        foreach (var (_, comp) in ordered)
        {
            if (comp is InfraredSensor ir)
            {
                var outPin = PinNameOf(ir.OUT, arduinoPins);
                // IR names are de-duplicated and unresolved outputs are skipped. So if two sensors
                // share a pin, IrPins has one entry, and position i is not always the i-th sensor
                // from the left.
                if (outPin != null && !pins.IrPins.Contains(outPin))
                    pins.IrPins.Add(outPin);
            }
            else if (comp is UltrasonicSensor us)
            {
                var trigPin = PinNameOf(us.Trig, arduinoPins);
                var echoPin = PinNameOf(us.Echo, arduinoPins);
                // An ultrasonic sensor is added only when both Trig and Echo resolve, and pairs
                // are not de-duplicated, unlike the IR pins.
                if (trigPin != null && echoPin != null)
                    pins.UsPins.Add(new UsPinPair { Trig = trigPin, Echo = echoPin });
            }
        }

        return pins;
    }

    /// <summary>
    /// Captures the current circuit canvas (breadboard + Arduino + components + wires)
    /// to a PNG file in the app's AppDataDirectory/Screenshots/ folder and returns its
    /// absolute path. Returns null if capture or save fails, so the caller can fall back
    /// to showing no image rather than crashing.
    /// </summary>
    private async Task<string?> CaptureCircuitAsync()
    {
        try
        {
            var screenshotResult = await CircuitCanvas.CaptureAsync();
            // A null capture result means there is nothing to save, so it is treated like a
            // failure.
            if (screenshotResult == null) return null;

            var folder = Path.Combine(FileSystem.AppDataDirectory, "Screenshots");
            Directory.CreateDirectory(folder);

            var challengeId = _challenge?.Id ?? "unknown";
            // The name uses a local timestamp to the second. Two captures of the same challenge in
            // the same second share a path, and File.Create overwrites the first.
            var fileName = $"circuit_{challengeId}_{DateTime.Now:yyyyMMdd_HHmmss}.png";
            var filePath = Path.Combine(folder, fileName);

            // Both streams are disposed before the path is returned, so the file is complete and
            // closed when the caller gets it.
            await using var imgStream = await screenshotResult.OpenReadAsync();
            await using var fileStream = File.Create(filePath);
            await imgStream.CopyToAsync(fileStream);

            return filePath;
        }
        catch
        {
            // Any error, including failing to create the folder, gives null, so a screenshot
            // problem never blocks navigation.
            return null;
        }
    }

    /// <summary>
    /// Shows a two-step input to let the student pick any custom duration.
    /// First asks for hours, then for minutes. Returns TimeSpan.Zero if cancelled.
    /// </summary>
    private async Task<TimeSpan> AskCustomDurationAsync()
    {
        // Hours allow up to 4 characters and start at "0". Minutes allow 3 and start at "30".
        // Cancelling at either step returns TimeSpan.Zero.
        var hStr = await DisplayPromptAsync("⏱ عدد الساعات", "كام ساعة؟ (حط 0 لو عايز دقائق بس)",
            "التالي", "إلغاء", null, 4, Keyboard.Numeric, "0");
        if (hStr == null) return TimeSpan.Zero;

        var mStr = await DisplayPromptAsync("⏱ عدد الدقائق", "كام دقيقة؟",
            "تمام", "إلغاء", null, 3, Keyboard.Numeric, "30");
        if (mStr == null) return TimeSpan.Zero;

        // Text that is not a number, and negative values, become 0. The TimeSpan constructor
        // carries extra minutes into hours, so 1 hour and 90 minutes gives 2:30.
        var hours = int.TryParse(hStr.Trim(), out var h) ? Math.Max(0, h) : 0;
        var mins = int.TryParse(mStr.Trim(), out var m) ? Math.Max(0, m) : 0;
        var total = new TimeSpan(hours, mins, 0);
        // Any total under a minute, such as 0 and 0, becomes 30 minutes. A Zero result therefore
        // always means the student cancelled.
        return total < TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(30) : total;
    }

    // ============================================================
    // Challenge Wiring — save / resume circuit + code just for this challenge
    // ============================================================

    private static string ChallengeSavePath(string ccId)
    {
        // The folder is created on every call, so callers can write to the returned path straight
        // away. The id is used in the file name as given.
        var folder = Path.Combine(FileSystem.AppDataDirectory, "ChallengeSaves");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, ccId + ".json");
    }

    /// <summary>
    /// Serializes the current circuit + code into a Project snapshot.
    /// Returns null for non-challenge sessions or an empty canvas.
    /// </summary>
    private string? CaptureChallengeSnapshotJson()
    {
        var cc = _classChallenge;
        // This reads _classChallenge, not the _challenge the banner uses. Because an empty canvas
        // returns null, SaveChallengeProgress never replaces an existing save with an empty one.
        if (cc == null || _controller.Components.Count == 0) return null;
        try
        {
            var project = new Project { Name = "challenge_" + cc.Id };
            _controller.CaptureCircuit(project);
            // Normalizing runs on the live block list, so it changes the page's blocks as well as
            // the snapshot.
            NormalizeBlockOrder(_blocks);
            project.CodeBlocks = _blocks.ToList();
            project.ElseAdded = _elseAdded.ToList();
            return JsonSerializer.Serialize(project);
        }
        catch { return null; }
    }

    /// <summary>Writes the current circuit + code for this challenge to disk.</summary>
    private void SaveChallengeProgress()
    {
        var cc = _classChallenge;
        if (cc == null) return;
        var json = CaptureChallengeSnapshotJson();
        if (json == null) return;
        try
        {
            // The whole file is rewritten synchronously, and a failure is ignored so saving never
            // interrupts the student.
            File.WriteAllText(ChallengeSavePath(cc.Id), json);
        }
        catch { /* best-effort */ }
    }

    /// <summary>Loads saved circuit + code for this challenge, or null if none exists.</summary>
    private static Project? LoadChallengeProgress(string ccId)
    {
        try
        {
            var path = ChallengeSavePath(ccId);
            // A missing file, a failed read and invalid JSON all come back as null, so callers
            // cannot tell "no save" from "bad save".
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<Project>(File.ReadAllText(path));
        }
        catch { return null; }
    }

    /// <summary>Deletes saved progress for this challenge (used by "Start Fresh").</summary>
    private static void DeleteChallengeProgress(string ccId)
    {
        try
        {
            var path = ChallengeSavePath(ccId);
            // A failed delete is ignored, so the old save can survive and be offered again.
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* best-effort */ }
    }

    /// <summary>Applies a saved circuit + code snapshot to the canvas.</summary>
    private void ApplyChallengeSave(Project p)
    {
        // The circuit is restored before the code blocks from the same snapshot.
        _controller.RestoreCircuit(p);
        RestoreCodeBlocks(p);
    }

    /// <summary>
    /// Compiles the current sequence blocks into runtime instructions. Motor references are
    /// resolved first so motor-bound blocks act on the right motor.
    /// </summary>
    private List<CodeInstruction> CompileBlocksToInstructions()
    {
        // Resolving mutates the blocks before conversion, so ToInstruction sees the resolved motor
        // references.
        CodeBlock.ResolveMotorReferences(_blocks);
        // The start block is skipped, the rest are sorted by Order, and blocks whose
        // ToInstruction returns null are dropped. For example, orders 2, 0 and 1 plus a start
        // block give three instructions in order 0, 1, 2.
        return _blocks
            .Where(b => b.BlockType != CodeBlockType.WhenRun)
            .OrderBy(b => b.Order)
            .Select(b => b.ToInstruction())
            .Where(i => i != null)
            .Cast<CodeInstruction>()
            .ToList();
    }

    /// <summary>
    /// Traces the whole program once. Pure-evaluation: it does NOT touch hardware, so no delays run.
    /// </summary>
    /// <param name="inputsActive">Traces with the inputs held active.</param>
    /// <param name="gamepadFocus">Optional gamepad pin the trace focuses on.</param>
    /// <param name="inputOverrides">Input bit settings to hold while tracing.</param>
    private List<string> TraceBlocks(
        bool inputsActive = false,
        bool deterministic = true,
        bool includeMotorState = true,
        string? gamepadFocus = null,
        IReadOnlyDictionary<string, bool>? inputOverrides = null)
    {
        // Silence the Arduino's live sync while tracing so the trace doesn't drive the
        // canvas display.
        var arduino = _engine.Arduino;
        // The handler is detached for the trace and reattached in finally, so live syncing comes
        // back even if the trace throws. If there was no Arduino at the start, nothing is
        // reattached.
        if (arduino != null) arduino.PinStateChanged -= OnArduinoPinStateChanged;
        try
        {
            // Blocks are recompiled on every call, so each trace reflects the current blocks.
            return _engine.Trace(CompileBlocksToInstructions(), inputsActive, deterministic, includeMotorState, gamepadFocus, inputOverrides);
        }
        finally
        {
            if (arduino != null) arduino.PinStateChanged += OnArduinoPinStateChanged;
        }
    }

    /// <summary>
    /// Traces the current program's reference behavior: an idle pass, an all-inputs-active
    /// pass, one pass per gamepad pin, and the explored input scenarios.
    /// </summary>
    private SimulationPage2.ReferenceTrace TraceReferenceBehavior()
    {
        var noOverrides = InputScenarioGrader.NoOverrides;
        // The idle pass is deterministic, includes motor state and has no gamepad focus or
        // overrides. It is the baseline the other passes are compared with.
        var idle = TraceBlocks(false, true, true, null, noOverrides);
        // Timings are copied right after the idle pass so they belong to it, whatever later traces
        // do to the engine's list.
        var timings = new List<int>(_engine.LastTraceTimings);

        // An active trace identical to the idle one carries no extra information.
        var active = TraceBlocks(true, true, true, null, noOverrides);
        // An empty active list is how "no difference from idle" is recorded.
        if (active.SequenceEqual(idle))
            active = new List<string>();

        // Per-bit dependence map: each gamepad pin is traced with that pin in focus.
        var gamepadTraces = new Dictionary<string, List<string>>();
        // Each gamepad pin gets its own focused idle trace, keyed by pin name. A repeated pin name
        // replaces the earlier entry.
        foreach (var pin in CodeAnalyzer.CollectGamepadPins(_blocks))
            gamepadTraces[pin] = TraceBlocks(false, true, true, pin, noOverrides);

        // The scenario exploration runs last, after every other trace has been taken.
        return new SimulationPage2.ReferenceTrace(idle, active, timings, gamepadTraces, ExploreInputScenarios());
    }

    /// <summary>
    /// Explores input scenarios via <see cref="Services.InputScenarioGrader.Explore"/>. Each
    /// scenario's trace rides along with the input channels the trace read.
    /// </summary>
    private InputScenarioGrader.ScenarioSet ExploreInputScenarios()
    {
        // Explore drives the callback, which runs one trace per call with the given overrides and
        // all-active flag. The engine's input channels are copied immediately, so each entry pairs
        // a trace with the channels that trace read.
        return InputScenarioGrader.Explore((overrides, allActive) =>
        {
            var trace = TraceBlocks(allActive, true, true, null, overrides);
            return (trace, _engine.LastTraceInputChannels.ToList());
        });
    }
}
