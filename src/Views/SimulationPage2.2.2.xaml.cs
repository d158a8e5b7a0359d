/*
 * Adds the challenge-mode behaviour of the simulation page. It builds a collapsible challenge
 * banner into the page grid and checks the wired circuit against the active `_challenge`. On a
 * pass it hands the code blocks, score, a canvas screenshot and a pin map to `RobotBuilderPage`.
 * Progress for the separate `_classChallenge` is saved, loaded and deleted as one JSON `Project`
 * file per challenge id under app data. Code blocks are compiled into instructions that the engine
 * traces to build reference behaviour, with the Arduino pin listener detached during each trace
 * and reattached afterwards.
 */
using System.Text.Json;
using Microsoft.Maui.Graphics;
using CylaRex.Canvas;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models.Robot;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    // ── F3: Challenge requirement banner (shown when challenge is active) ──────

    private void InjectChallengeBanner()
    {
        // Without an active challenge nothing is inserted, so the page keeps its original row
        // layout.
        if (_challenge == null) return;

        var banner = new Microsoft.Maui.Controls.Border
        {
            Padding   = new Thickness(BlkBtnFnt, 10),
            StrokeThickness = 1,
            Stroke    = Color.FromArgb("#FF6F00"),
            Margin    = new Thickness(0),
        };
        banner.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 0 };
        banner.Background  = new Microsoft.Maui.Controls.LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint   = new Point(1, 0),
            GradientStops =
            {
                new GradientStop(Color.FromArgb("#3E2723"), 0f),
                new GradientStop(Color.FromArgb("#1B1000"), 1f),
            }
        };

        // The star column gives the text all leftover width, while the validate button and
        // collapse toggle take only the width of their content.
        var bannerGrid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new Microsoft.Maui.Controls.ColumnDefinition(GridLength.Star),
                new Microsoft.Maui.Controls.ColumnDefinition(GridLength.Auto),
                new Microsoft.Maui.Controls.ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8
        };

        // — Left column: category + title + components —
        string categoryLabel = _challenge.Category switch
        {
            ChallengeCategory.LineFollowing    => "📏 تتبع الخط  |  Line Following",
            ChallengeCategory.ObstacleAvoidance=> "🧱 تفادي العوائق  |  Obstacle Avoidance",
            ChallengeCategory.BasicMovement    => "🚗 حركة أساسية  |  Basic Movement",
            ChallengeCategory.Mixed            => "🧩 تحديات مختلطة  |  Mixed",
            _                                  => _challenge.Category.ToString()
        };

        // Holds the category line, the title line and the required-components line; a category
        // outside the switch shows its enum name.
        var leftStack = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        leftStack.Children.Add(new Microsoft.Maui.Controls.Label
        {
            Text      = categoryLabel,
            TextColor = Color.FromArgb("#FF9800"),
            FontSize  = 11
        });
        leftStack.Children.Add(new Microsoft.Maui.Controls.Label
        {
            Text = $"🏆  {_challenge.Title}  —  {_challenge.TitleAr}",
            TextColor  = Colors.White,
            FontSize   = BlkBtnFnt,
            FontAttributes = FontAttributes.Bold
        });

        // Components chips
        var compStr = string.Join("  •  ", _challenge.RequiredCircuitComponents.Select(kv =>
        {
            // Known keys get short labels, and only motors and IR sensors show their required
            // count, so a `DcMotorComponent` entry with value 2 becomes "Motor×2". Any other key
            // just loses "Component", so "ServoComponent" becomes "Servo".
            string short_ = kv.Key switch
            {
                "ArduinoComponent"    => "Arduino",
                "L298DriverComponent" => "L298N",
                "DcMotorComponent"    => $"Motor×{kv.Value}",
                "InfraredComponent"   => $"IR×{kv.Value}",
                "UltrasonicComponent" => "Ultrasonic",
                "Battery9VComponent"  => "Battery",
                _ => kv.Key.Replace("Component", "")
            };
            return short_;
        }));
        leftStack.Children.Add(new Microsoft.Maui.Controls.Label
        {
            Text      = $"🔧 المطلوب: {compStr}",
            TextColor = Theme.SilkscreenDim,
            FontSize  = 11
        });

        bannerGrid.Children.Add(leftStack);
        Microsoft.Maui.Controls.Grid.SetColumn(leftStack, 0);

        // — Validate button —
        var validateBtn = new Microsoft.Maui.Controls.Button
        {
            Text            = "✓ تحقق من الدائرة",
            TextColor       = Colors.White,
            FontAttributes  = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            FontSize        = 13,
            CornerRadius    = 20,
            Padding         = new Thickness(16, 8),
            Background      = new Microsoft.Maui.Controls.LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb("#FF6F00"), 0f),
                    new GradientStop(Color.FromArgb("#E65100"), 1f),
                }
            }
        };
        // The button's only action is `OnValidateCircuit`, which does nothing if `_challenge` is
        // later null.
        validateBtn.Clicked += OnValidateCircuit;
        bannerGrid.Children.Add(validateBtn);
        Microsoft.Maui.Controls.Grid.SetColumn(validateBtn, 1);

        // — Collapse toggle —
        var btnHide = new Microsoft.Maui.Controls.Button
        {
            Text            = "▲",
            TextColor       = Color.FromArgb("#FFB74D"),
            BackgroundColor = Color.FromArgb("#33000000"),
            FontSize        = BlkFont,
            Padding         = new Thickness(0),
            WidthRequest    = 30,
            HeightRequest   = 30,
            CornerRadius    = 15,
            VerticalOptions = LayoutOptions.Center
        };
        bannerGrid.Children.Add(btnHide);
        Microsoft.Maui.Controls.Grid.SetColumn(btnHide, 2);

        banner.Content = bannerGrid;

        // Insert banner as row 1 in the page Grid
        var pageGrid = (Microsoft.Maui.Controls.Grid)Content;
        // Inserting a row definition does not change the `Grid.Row` values of existing children,
        // which is why the loop below shifts them.
        pageGrid.RowDefinitions.Insert(1, new Microsoft.Maui.Controls.RowDefinition(GridLength.Auto));

        // Shift existing row ≥1 children down by 1
        foreach (var child in pageGrid.Children.ToList())
        {
            // Reading the attached `RowProperty` gives 0 for children that never set a row, so
            // those stay in row 0 above the banner.
            if (child is Microsoft.Maui.Controls.BindableObject bo)
            {
                var r = (int)bo.GetValue(Microsoft.Maui.Controls.Grid.RowProperty);
                // A child at row 1 moves to 2, row 2 to 3, and so on, so each child lines up again
                // with its original row definition now that it sits one index lower.
                if (r >= 1) bo.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, r + 1);
            }
        }

        // The banner is added only after the shift loop, which iterated a `ToList` snapshot, so it
        // is not pushed down to row 2 itself.
        Microsoft.Maui.Controls.Grid.SetRow(banner, 1);
        pageGrid.Children.Add(banner);

        // Tiny "🏆 التحدي" chip shown only when banner is hidden, lets user bring banner back
        var reopenChip = new Microsoft.Maui.Controls.Button
        {
            Text  = "🏆 التحدي ▼",
            TextColor = Colors.White,
            FontSize  = 11,
            FontAttributes = FontAttributes.Bold,
            Padding   = new Thickness(10, 4),
            CornerRadius = 14,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions   = LayoutOptions.Start,
            Margin    = new Thickness(0, 6, 10, 0),
            IsVisible = false,
            Background = new Microsoft.Maui.Controls.LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb("#FF6F00"), 0f),
                    new GradientStop(Color.FromArgb("#E65100"), 1f),
                }
            }
        };
        // Row 2 is the content row that was row 1 before the insert; End/Start alignment and the
        // margin place the chip at its top right, over that content.
        Microsoft.Maui.Controls.Grid.SetRow(reopenChip, 2);     // just below banner (row 1)
        pageGrid.Children.Add(reopenChip);

        // Wire up hide/show toggle
        btnHide.Clicked += (_, _) =>
        {
            // The two handlers keep exactly one of banner and chip visible, so the challenge info
            // can always be reopened.
            banner.IsVisible     = false;
            reopenChip.IsVisible = true;
        };
        reopenChip.Clicked += (_, _) =>
        {
            banner.IsVisible     = true;
            reopenChip.IsVisible = false;
        };
    }

    // ── F3: Validate circuit button ────────────────────────────────────────────

    private async void OnValidateCircuit(object? sender, EventArgs e)
    {
        if (_challenge == null) return;

        // The validator gets read-only wrappers of the canvas component and wire lists, plus the
        // engine and code blocks, together with the challenge to compare against.
        var result = CircuitValidator.Validate(
            _controller.Components.AsReadOnly(),
            _controller.Wires.AsReadOnly(),
            _challenge,
            _engine, _blocks.AsReadOnly());

        // Each check is a (text, passed) tuple; ✅/❌ mark component checks and ⚡/🔴 mark connection
        // checks.
        var compLines = string.Join("\n",
            result.ComponentChecks.Select(c => (c.Item2 ? "✅ " : "❌ ") + c.Item1));
        var connLines = string.Join("\n",
            result.ConnectionChecks.Select(c => (c.Item2 ? "⚡ " : "🔴 ") + c.Item1));
        // Only Error-severity polarity entries switch the title and retry label to the
        // polarity-error wording; entries of every severity are still listed in the body.
        var hasError = result.PolarityWarnings.Any(p => p.Item2 == ErrorSeverity.Error);

        var polBody = "";
        if (result.PolarityWarnings.Count > 0)
        {
            var polLines = string.Join("\n",
                result.PolarityWarnings.Select(p => p.Item1));
            polBody = $"\n\n━━━━━━━━━━━━━━━━━\n⚠️ تحذيرات القطبية:\n{polLines}\n━━━━━━━━━━━━━━━━━";
        }

        var title = hasError
            ? $"⚠️ خطأ قطبية! النتيجة: {result.Score}/10"
            : $"نتيجة الدائرة: {result.Score}/10";
        // The connections section is left out when there are no connection checks, since the
        // joined string is then empty.
        var body  = string.IsNullOrEmpty(connLines)
            ? $"{result.FeedbackAr}{polBody}\n\n📦 المكوّنات:\n{compLines}"
            : $"{result.FeedbackAr}{polBody}\n\n📦 المكوّنات:\n{compLines}\n\n🔌 التوصيلات:\n{connLines}";

        // A failed result shows the report with one dismiss button and stops; no achievement, no
        // navigation.
        if (!result.Passed)
        {
            var retry = hasError ? "سأصحح التوصيلات الآن!" : "حسناً، سأكمل الدائرة";
            await DisplayAlertAsync(title, body, retry);
            return;
        }

        // ── Achievement unlock: first successful circuit ──────────────────────
        _ = AchievementService.Instance.TryUnlockAsync("first_circuit");

        // Offer to transition to RobotBuilderPage (assemble from an empty chassis).
        const string confirmMsg =
            "\n\nهل تريد الانتقال لبناء الروبوت الآن؟\n" +
            "ستبدأ من شاسيه فارغ وتركّب المكوّنات بنفسك.";
        // With accept and cancel labels the alert returns true only for the robot-building button.
        bool goToRobot = await DisplayAlertAsync(
            "✓ " + title, body + confirmMsg,
            "بناء الروبوت ▶", "أكمل في المحاكاة");

        if (goToRobot)
        {
            var capturedBlocks = GetCodeBlocks(); // snapshot
            // A failed capture yields null, and navigation still goes ahead without an image.
            string? circuitPng = await CaptureCircuitAsync();
            // `_elseAdded` is passed as a new list, and the pin map is built from the current
            // engine wiring at this moment.
            await Navigation.PushAsync(new RobotBuilderPage(_challenge, capturedBlocks, result.Score, circuitPng,
                _elseAdded.ToList(),
                BuildCircuitPinMap()));
        }
    }

    /// <summary>Snapshot of the circuit's live pin→sensor order, taken from the real wiring.</summary>
    private CircuitPinMap BuildCircuitPinMap()
    {
        // An empty map is returned when the engine has no `ArduinoUno`, so callers always get a
        // non-null map.
        var map = new CircuitPinMap();
        var ard = _engine.Components.OfType<CylaRex.Models.Components.ArduinoUno>().FirstOrDefault();
        if (ard == null) return map;
        // This set lets the naming helpers tell which pin on the far end of a wire belongs to the
        // Arduino.
        var ardPins = new HashSet<CylaRex.Models.Pin>(ard.Pins);

        // Canvas items are matched to engine components by display name, unmatched ones are
        // dropped, and sorting by X makes the on-canvas left-to-right order the sensor order.
        var canvas = _controller.Components
            .Select(c => (x: c.Location.X, comp: CanvasController.MatchEngineComponents(c.DisplayName, _engine, ardPins)))
            .Where(t => t.comp != null).OrderBy(t => t.x).ToList();

        // Only the leftmost matched L298 driver supplies the six control-pin names; unresolved
        // pins stay null.
        if (canvas.Select(t => t.comp).OfType<CylaRex.Models.Components.L298Driver>().FirstOrDefault() is { } drv)
        {
            string? Driv(string? p) => CanvasController.PinWireName(p, ardPins);
            map.Ena = Driv(drv.ENA); map.In1 = Driv(drv.IN1); map.In2 = Driv(drv.IN2);
            map.Enb = Driv(drv.ENB); map.In3 = Driv(drv.IN3); map.In4 = Driv(drv.IN4);
        }

        // IR / US sensors in the circuit's left→right order.
        foreach (var (x, c) in canvas)
        {
            // IR OUT pins are appended in order, skipping unresolved pins and repeats, so two IR
            // sensors wired to one pin give a single entry.
            if (c is CylaRex.Models.Components.InfraredSensor ir) { var p = CanvasController.PinWireName(ir.OUT, ardPins); if (p != null && !map.IrPins.Contains(p)) map.IrPins.Add(p); }
            else if (c is CylaRex.Models.Components.UltrasonicSensor us)
            {
                var t = CanvasController.PinWireName(us.Trig, ardPins); var e = CanvasController.PinWireName(us.Echo, ardPins);
                // An ultrasonic pair is kept only when both Trig and Echo resolve, and pairs are
                // not deduplicated the way IR pins are.
                if (t != null && e != null) map.UsPins.Add(new UsPinPair { Trig = t, Echo = e });
            }
        }
        return map;
    }

    /// <summary>V12 — قص لقطة من رسم الدائرة لتخزينها في النتيجة.</summary>
    private async System.Threading.Tasks.Task<string?> CaptureCircuitAsync()
    {
        // Any failure in capturing, creating the folder or writing the file returns null instead
        // of throwing.
        try
        {
            var shot = await CircuitCanvas.CaptureAsync();
            if (shot == null) return null;

            var dir = Path.Combine(FileSystem.AppDataDirectory, "Screenshots");
            Directory.CreateDirectory(dir);
            // The name joins the challenge id, or "unknown" without a challenge, with the local
            // time to the second.
            var fileName = $"circuit_{_challenge?.Id ?? "unknown"}_{DateTime.Now:yyyyMMdd_HHmmss}.png";
            var path = Path.Combine(dir, fileName);

            // The PNG at quality 100 is copied into the new file, and the returned path is what
            // the caller passes on.
            await using var stream = await shot.OpenReadAsync(Microsoft.Maui.Media.ScreenshotFormat.Png, 100);
            await using var fs = File.Create(path);
            await stream.CopyToAsync(fs);
            return path;
        }
        catch { return null; }
    }

    /// <summary>
    /// Asks for hours, then minutes; cancelling either prompt returns `TimeSpan.Zero`, which
    /// callers can read as cancellation because every accepted input yields at least one minute.
    /// </summary>
    private async Task<TimeSpan> AskCustomDurationAsync()
    {
        var hStr = await DisplayPromptAsync("⏱ عدد الساعات", "كام ساعة؟ (حط 0 لو عايز دقائق بس)",
            "التالي", "إلغاء", null, 4, Keyboard.Numeric, "0");
        if (hStr is null) return TimeSpan.Zero;
        var mStr = await DisplayPromptAsync("⏱ عدد الدقائق", "كام دقيقة؟",
            "تمام", "إلغاء", null, 3, Keyboard.Numeric, "30");
        if (mStr is null) return TimeSpan.Zero;
        // Non-numeric input counts as 0 and negatives are clamped to 0, so "2" and "abc" give
        // 2h0m; the 4- and 3-character limits keep hours at most 9999 and minutes at most 999.
        int h = int.TryParse(hStr.Trim(), out var rh) ? Math.Max(0, rh) : 0;
        int m = int.TryParse(mStr.Trim(), out var rm) ? Math.Max(0, rm) : 0;
        var dur = new TimeSpan(h, m, 0);
        // Minutes above 59 roll over in the `TimeSpan` constructor, so 0 hours and 90 minutes give
        // 1h30m, while 0 and 0 fall to 30 minutes.
        return dur < TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(30) : dur; // أقل من دقيقة ⇒ 30 دقيقة افتراضياً
    }

    // ══════════════════════════════════════════════════════════════════════════
    // حفظ التقدّم لكل تحدّي — اليوزر يقدر يسيب تحدّي ويرجع يكمّله (JSON منفصل لكل تحدّي
    // عبر CaptureCircuit/RestoreCircuit).
    // ══════════════════════════════════════════════════════════════════════════

    private static string ChallengeSavePath(string ccId)
    {
        // Every call creates the folder if needed, so loading and deleting also create it; the
        // file name is the challenge id plus ".json".
        var dir = Path.Combine(FileSystem.AppDataDirectory, "ChallengeSaves");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, ccId + ".json");
    }

    /// <summary>
    /// لقطة تقدّم التحدّي الحالي كـJSON — لا تكتب للـstorage، تُرجع النص بس.
    /// يطابق بالظبط اللي بيتحفظ في SaveChallengeProgress.
    /// </summary>
    private string? CaptureChallengeSnapshotJson()
    {
        var cc = _classChallenge;
        // No snapshot is made without a class challenge or with an empty canvas, so an empty
        // circuit does not overwrite an existing save.
        if (cc == null || _controller.Components.Count == 0) return null;
        try
        {
            var p = new Project { Name = "challenge_" + cc.Id };
            _controller.CaptureCircuit(p);
            NormalizeBlockOrder(_blocks);   // ترتيب معياري قبل الالتقاط — يخلي الاستعادة دقيقة
            p.CodeBlocks = _blocks.ToList();
            p.ElseAdded = _elseAdded.ToList();
            // Any failure while capturing or serializing returns null, which
            // `SaveChallengeProgress` treats as nothing to save.
            return System.Text.Json.JsonSerializer.Serialize(p);
        }
        catch { return null; }
    }

    /// <summary>لقطة تقدّم التحدّي الحالي (دائرة + كود) في ملف منفصل باسم التحدّي.</summary>
    private void SaveChallengeProgress()
    {
        var cc = _classChallenge; var json = CaptureChallengeSnapshotJson();
        if (cc == null || json == null) return;
        // Write errors are swallowed, so a failed save leaves any earlier file in place.
        try { File.WriteAllText(ChallengeSavePath(cc.Id), json); } catch { /* best-effort */ }
    }

    private static Project? LoadChallengeProgress(string ccId)
    {
        try
        {
            var path = ChallengeSavePath(ccId);
            // A missing file and an unreadable or invalid one both give null, so callers see both
            // as "no save".
            return File.Exists(path) ? JsonSerializer.Deserialize<Project>(File.ReadAllText(path)) : null;
        }
        catch { return null; }
    }

    private static void DeleteChallengeProgress(string ccId)
    {
        // Deleting a missing file is skipped and any I/O error is ignored.
        try { var path = ChallengeSavePath(ccId); if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>تطبيق حفظ تقدّم على الدائرة + الكود المعروضين حالياً.</summary>
    private void ApplyChallengeSave(Project p)
    {
        // The circuit is restored before the code blocks, both from the same `Project`.
        _controller.RestoreCircuit(p);
        RestoreCodeBlocks(p);
    }

    /// <summary>ترجمة كتل الكود الحالية إلى تعليمات الروبوت.</summary>
    private List<CodeInstruction> CompileBlocksToInstructions()
    {
        // Motor references are resolved on the live block list before converting, so instructions
        // see the current motors.
        CodeBlock.ResolveMotorReferences(_blocks);
        // `ArduinoFrame` blocks are left out, the rest run in `Order`, and blocks with no
        // instruction are dropped.
        return _blocks
            .Where(b => b.BlockType != CodeBlockType.ArduinoFrame)
            .OrderBy(b => b.Order)
            .Select(b => b.ToInstruction())
            .Where(i => i != null)
            .ToList();
    }

    /// <summary>
    /// تنفيذ سلوكي موحَّد للكود الحالي.
    /// </summary>
    /// <param name="inputsActive">لتحدّيات الإدخال: أزرار السيم مضغوطة/أكسل ظاهر</param>
    /// <param name="deterministic">حتمي (tie بدل random)</param>
    private List<string> TraceBlocks(bool inputsActive = false, bool deterministic = true,
        bool includeMotorState = true,
        string? gamepadFocus = null,
        // إدخالات صريحة لأنماط الإدخال (حتمية)
        IReadOnlyDictionary<string, bool>? inputOverrides = null)
    {
        // مستمع تغيّر الأطراف يتشال خلال التتبع ويرجع بعده.
        var ard = _engine.Arduino;
        // Pin changes made by the trace are kept from reaching `OnArduinoPinStateChanged`; the
        // finally block reattaches the handler even if `Trace` throws.
        if (ard != null) ard.PinStateChanged -= OnArduinoPinStateChanged;
        try { return _engine.Trace(CompileBlocksToInstructions(), inputsActive, deterministic, includeMotorState, gamepadFocus, inputOverrides); }
        finally { if (ard != null) ard.PinStateChanged += OnArduinoPinStateChanged; }
    }

    /// <summary>سلوك المرجع: تشغيل طبيعي + تشغيل بالإدخالات + تشغيل لكل جوي ستيك + أنماط الإدخال.</summary>
    private ReferenceTrace TraceReferenceBehavior()
    {
        // The normal, input and gamepad runs all use `NoOverrides`; only the scenario exploration
        // supplies explicit overrides.
        var noInput = InputScenarioGrader.NoOverrides;
        var normal = TraceBlocks(deterministic: true, inputOverrides: noInput);
        // The timings are copied right after the normal run, before the following traces run on
        // the same engine.
        var normalTimings = new List<int>(_engine.LastTraceTimings);

        // لو التشغيل بالإدخالات مطابق للطبيعي ⇒ يتساب فاضي
        var withInput = TraceBlocks(inputsActive: true, deterministic: true, inputOverrides: noInput);
        // An empty list marks that active inputs changed nothing compared with the normal run.
        if (withInput.SequenceEqual(normal)) withInput = new List<string>();

        // تشغيل لكل طرف جوي ستيك في الكود
        var gamepadRuns = new Dictionary<string, List<string>>();
        // One focused run per gamepad pin found in the blocks, keyed by that pin; a pin listed
        // twice is traced again and overwrites its entry.
        foreach (var pin in CodeAnalyzer.CollectGamepadPins(_blocks))
            gamepadRuns[pin] = TraceBlocks(deterministic: true, gamepadFocus: pin, inputOverrides: noInput);

        return new ReferenceTrace(normal, withInput, normalTimings, gamepadRuns,
            ExploreInputScenarios());
    }

    /// <summary>
    /// K13-c — أنماط الإدخال: يشغّل الكود على كل نمط من InputScenarioGrader ويرجّع الأسطر وقنوات الإدخال.
    /// </summary>
    private CylaRex.Services.InputScenarioGrader.ScenarioSet ExploreInputScenarios()
        => CylaRex.Services.InputScenarioGrader.Explore((overrides, allActive) =>
        {
            // `Explore` calls this once per scenario, and the input channels are read from the
            // engine straight after that scenario's own trace.
            var runs = TraceBlocks(inputsActive: allActive, deterministic: true, inputOverrides: overrides);
            var channels = _engine.LastTraceInputChannels.ToList();   // قنوات الإدخال
            return (runs, channels);
        });
}
