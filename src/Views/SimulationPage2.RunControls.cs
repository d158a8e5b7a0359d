/*
 * Handles part of the simulator page: the info popups for components, the collapsible groups in
 * the parts panel, and the run, stop and step controls with the visual state that goes with them.
 * Run and Step both turn the placed blocks into an ordered instruction list and pass it to the
 * controller with a fresh cancellation token stored in _cts. Any later Run, Step or Stop cancels
 * that token, which also ends the status-dot pulse. Step mode makes the engine pause on each block
 * and report its id, which is posted to the UI thread and highlighted. _stepRunning, _running and
 * the highlight fields are shared state, and SetRunningUI reads them to choose the button labels
 * and colours.
 */
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using static CylaRex.Helpers.Theme;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // =========================================================================
    // Sensor component info popups
    // =========================================================================

    private void OnInfoInfrared(object? s, EventArgs e) =>
        ShowComponentInfo(
            "🔴 Infrared Sensor — حساس IR",
            "🇪🇬  بيكشف الأجسام القريبة أو العوائق بالأشعة تحت الحمراء.\n" +
            "مخرج رقمي: بيبقى LOW لما يحس بجسم في النطاق، وHIGH لما مفيش.\n\n" +
            "🇬🇧  Detects nearby objects or obstacles using infrared light.\n" +
            "Digital output: LOW when an object is detected in range, HIGH otherwise.",
            "ir.jpg");

    /// <summary>
    /// Like the infrared entry, this passes an image file name as the third argument, so the popup
    /// can show a picture of the part.
    /// </summary>
    private void OnInfoUltrasonic(object? s, EventArgs e) =>
        ShowComponentInfo(
            "🔊 Ultrasonic Sensor — حساس مسافة",
            "🇪🇬  بيقيس المسافة (2–400 سم) بالموجات فوق الصوتية.\n" +
            "Trig = بيبعت النبضة  |  Echo = بيقيس وقت رجوعها.\n\n" +
            "🇬🇧  Measures distance (2–400 cm) using sound waves.\n" +
            "Trig pin = sends pulse  |  Echo pin = measures return time.",
            "ultra.jpg");

    private void OnInfoDht(object? s, EventArgs e) =>
        ShowComponentInfo(
            "🌡 DHT Sensor — حساس حرارة",
            "🇪🇬  بيقيس الحرارة (°C) والرطوبة (%).\n" +
            "سلك واحد للبيانات. DHT11 = عادي، DHT22 = دقيق.\n\n" +
            "🇬🇧  Measures Temperature (°C) and Humidity (%).\n" +
            "Single data pin. DHT11 = basic, DHT22 = high accuracy.",
            "dht.jpg");

    /// <summary>
    /// Engine events can arrive off the UI thread, so the toast is posted to the main thread; the
    /// returned task is discarded rather than awaited. This handler and OnMatrixNotDriven are
    /// subscribed in OnRun.
    /// </summary>
    private void OnArrayProblem(string reason) =>
        MainThread.BeginInvokeOnMainThread(() =>
            _ = ShowToastAsync("⚠️", reason, "#E3B341", 9000));

    // Fired when a matrix block is sent values while the K screen isn't "on".
    private void OnMatrixNotDriven(string reason) =>
        MainThread.BeginInvokeOnMainThread(() =>
            _ = ShowToastAsync("🟥", reason, "#E3B341", 6000));

    /// <summary>
    /// Drops a new LED matrix at the centre of the visible board area.
    /// </summary>
    private void OnAddLedMatrix(object? s, EventArgs e) =>
        _controller.PlaceAtViewCenter(PlacementType.LedMatrix, CW, CH);

    /// <summary>
    /// This entry, like the LCD, Bluetooth, battery and breadboard entries, passes no image
    /// argument, so its popup is text only.
    /// </summary>
    private void OnInfoLedMatrix(object? s, EventArgs e) =>
        ShowComponentInfo(
            "🟥 LED Matrix 8×8 — مصفوفة LED",
            "🇪🇬  مصفوفة ٦٤ لمبة (٨×٨) عليها شريحة MAX7219.\n" +
            "وصّل VCC بـ 5V وGND بـ GND، وDIN وCS وCLK بأي ٣ أطراف ديجيتال.\n" +
            "استخدم بلوكات المصفوفة: ارسم شكل، نوّر نقطة، اكتب حرف أو نص بيتحرّك.\n\n" +
            "🇬🇧  64-dot (8×8) LED matrix on a MAX7219 driver.\n" +
            "VCC→5V, GND→GND, DIN / CS / CLK → any three digital pins.\n" +
            "Use the matrix blocks: draw a picture, light a dot, show a letter or scrolling text.");

    private void OnInfoLcd(object? s, EventArgs e) =>
        ShowComponentInfo(
            "🖥 LCD 20×4 — شاشة LCD",
            "🇪🇬  شاشة LCD تعمل بـ I2C. 4 صفوف × 20 حرف في كل صف.\n" +
            "اوصّل VCC بـ 5V، GND بـ GND، SDA بـ A4، SCL بـ A5.\n" +
            "استخدم بلوك LCD Print لعرض النصوص والأرقام.\n\n" +
            "🇬🇧  I2C LCD display. 4 rows × 20 characters per row.\n" +
            "Connect VCC→5V, GND→GND, SDA→A4, SCL→A5.\n" +
            "Use LCD Print blocks to display text or variable values.");

    private void OnInfoBluetooth(object? s, EventArgs e) =>
        ShowComponentInfo(
            "📶 Bluetooth HC-05 — وحدة بلوتوث",
            "🇪🇬  وحدة بلوتوث تسيريال بتوصّل الأردوينو بالهاتف لاسلكيًا.\n" +
            "TXD (إرسال الوحدة) تتوصّل بـ RX الأردوينو، وRXD (استقبال الوحدة) بـ TX الأردوينو.\n" +
            "استخدم بلوكات Serial Print / Serial Read للتخاطب معاها.\n\n" +
            "🇬🇧  Bluetooth serial module for wireless Arduino ↔ phone communication.\n" +
            "TXD (module transmit) → Arduino RX, RXD (module receive) → Arduino TX.\n" +
            "Use Serial Print / Serial Read blocks to talk to it.");

    /// <summary>
    /// Reuses the ultrasonic sensor image because the target only makes sense in front of that
    /// sensor.
    /// </summary>
    private void OnInfoObstacleTarget(object? s, EventArgs e) =>
        ShowComponentInfo(
            "📏 Obstacle Target — هدف المسافة",
            "🇪🇬  جسم/جدار وهمي أمام حساس الـ Ultrasonic.\n" +
            "اسحب السلايدر لتغيير المسافة (2–400 سم).\n" +
            "لما المسافة أقل من 30 سم، Echo يبقى HIGH.\n\n" +
            "🇬🇧  A virtual wall/object in front of the HC-SR04.\n" +
            "Drag the slider to set distance (2–400 cm).\n" +
            "When distance ≤ 30 cm, Echo pin goes HIGH.",
            "ultra.jpg");

    private void OnInfoBattery(object? s, EventArgs e) =>
        ShowComponentInfo(
            "🔋 9V Battery — بطارية",
            "🇪🇬  بطارية 9 فولت تغذية خارجية للدايرة.\n" +
            "اوصل (+) بـ VIN على الأردوينو و(–) بـ GND.\n\n" +
            "🇬🇧  External 9V power supply for the circuit.\n" +
            "Connect (+) to Arduino VIN and (–) to GND.");

    private void OnInfoBreadboard(object? s, EventArgs e) =>
        ShowComponentInfo(
            "🟫 Breadboard — لوحة توصيل",
            "🇪🇬  لوحة توصيل للتجارب بدون لحيم.\n" +
            "كل صف أفقي (5 ثقوب) متوصل كهربائياً مع بعض.\n\n" +
            "🇬🇧  Prototyping board. Build circuits without soldering.\n" +
            "Each horizontal row (5 holes) is electrically connected.");

    // =========================================================================
    // Left panel section toggles
    // =========================================================================

    private void ToggleGroup(VerticalStackLayout group, Label arrow)
    {
        // Each group is independent, so opening one never collapses the others. The arrow is
        // derived from the new visibility and cannot drift out of sync with it.
        group.IsVisible = !group.IsVisible;
        arrow.Text      = group.IsVisible ? "▼" : "▶";
        // Re-checks the dodge after every toggle, so the floating controls end up in the right
        // place whatever the panel layout now is.
        UpdateFloatCtrlDodge();
    }

    // Keep the floating undo/step column clear of the legend when the legend is
    // open. Only animates while visible.
    private void UpdateFloatCtrlDodge()
    {
        // A hidden stack is left where it is, and its offset is corrected on a later call once it
        // is visible.
        if (!FloatCtrlStack.IsVisible) return;
        // For example, with the left panel shown the target is 150, and with it hidden the target
        // is 0.
        double target = LeftPanelBorder.IsVisible ? 150 : 0;
        // The 1-pixel tolerance stops an animation from restarting when the stack is already at,
        // or almost at, its target.
        if (Math.Abs(FloatCtrlStack.TranslationX - target) > 1)
        {
            // Cancelling first stops a half-finished slide toward the old target from fighting the
            // new one. The new slide is not awaited, so this method returns at once.
            FloatCtrlStack.CancelAnimations();
            FloatCtrlStack.TranslateToAsync(target, 0, 180, Easing.CubicOut);
        }
    }

    private void OnToggleArduino(object? s, TappedEventArgs e)  => ToggleGroup(ArduinoGroup, ArduinoArrow);
    private void OnToggleLights(object? s,  TappedEventArgs e)  => ToggleGroup(LightsGroup,  LightsArrow);
    private void OnTogglePassive(object? s, TappedEventArgs e)  => ToggleGroup(PassiveGroup, PassiveArrow);
    private void OnToggleActuators(object? s, TappedEventArgs e) => ToggleGroup(ActuatorsGroup, ActuatorsArrow);
    private void OnToggleMotors(object? s, TappedEventArgs e)   => ToggleGroup(MotorsGroup, MotorsArrow);
    private void OnToggleSensors(object? s, TappedEventArgs e)  => ToggleGroup(SensorsGroup, SensorsArrow);
    private void OnTogglePower(object? s, TappedEventArgs e)    => ToggleGroup(PowerGroup,  PowerArrow);

    // =========================================================================
    // Run / Stop / Step
    // =========================================================================

    private async void OnRun(object? s, EventArgs e)
    {
        // A paused step session turns into a free run here. Turning off StepMode before
        // ContinueStep lets the engine run on without pausing again. The await in OnStep that is
        // still pending then finishes and does the end-of-run cleanup.
        if (_stepRunning)
        {
            _engine.StepMode    = false;
            _stepRunning        = false;
            ClearHighlight();
            // _stepRunning is already false, so this shows a disabled RUN button instead of
            // CONTINUE.
            SetRunningUI(true);
            _engine.ContinueStep();
            return;
        }

        // Hard-block Run when there's nothing runnable.
        if (!CodeReadyToRun())
            return;

        // Cancels any pending debounce and any earlier run so that two runs never drive the engine
        // at once. The earlier run's dot pulse stops too.
        _hrDebounce?.Cancel();
        _cts?.Cancel();
        _engine.StepMode     = false;
        // Clears the step callback so that a free run does not highlight blocks.
        _engine.OnBlockStep  = null;
        _stepRunning         = false;

        // ── Go fullscreen on the simulator ───────────────────────────────────
        // Hide the left component panel for the duration of the run.
        LeftPanelBorder.IsVisible    = false;
        _leftPanelVisible            = false;   // resets the near-edge On/Off pill label to "▶"
        LeftPanelToggleBtn.Text      = _leftPanelVisible ? "◀" : "▶";
        // The panel was just hidden, so the floating controls slide back to offset 0.
        UpdateFloatCtrlDodge();

        SetFullscreen(true);   // Run = fullscreen on the simulator

        ClearHighlight();
        // Each run gets its own token source. Comparing _cts with it after the await tells this
        // run whether a newer Run or Step has since taken over.
        var thisCts = new CancellationTokenSource();
        _cts = thisCts;

        // The start block is skipped, the rest run in ascending Order, and blocks whose
        // ToInstruction gives null produce no instruction. The Cast only narrows the type after
        // those nulls are removed.
        var instructions = _blocks
            .Where(b => b.BlockType != CodeBlockType.WhenRun)
            .OrderBy(b => b.Order)
            .Select(b => b.ToInstruction())
            .Where(i => i != null)
            .Cast<CodeInstruction>()
            .ToList();

        _running = true;
        SetRunningUI(true);
        // Fire-and-forget the badge pulse: awaiting it would block the rest of
        // OnRun() until cancellation. _ = discards the task explicitly.
        _ = PulseRunDot(thisCts.Token);

        // Mascot → "Surprised" when code enters the running state.
        SetMascotSimRunning(true);
        if (_controller.IsMascotActive)
            _controller.Mascot.OnCircuitSuccess();   // hop-overjoy while code runs

        if (_engine.Arduino != null)
        {
            // Removing the handler before adding it keeps exactly one subscription, no matter how
            // many times Run is pressed. The same pattern is used for each engine event below.
            _engine.Arduino.PinStateChanged -= OnArduinoPinStateChanged;
            _engine.Arduino.PinStateChanged += OnArduinoPinStateChanged;
        }

        // Scope draws a trace from the engine's AnalogPinRead samples.
        _engine.AnalogPinRead -= OnAnalogPinRead;
        _engine.AnalogPinRead += OnAnalogPinRead;
        // Restarts the stopwatch at the start of every run.
        _oscWatch.Restart();

        // Warn the student with a toast the moment an LED matrix block fires
        // while nothing is driving the K-screen.
        _engine.MatrixNotDriven -= OnMatrixNotDriven;
        _engine.MatrixNotDriven += OnMatrixNotDriven;

        // Same detection for Arduino array blocks.
        _engine.ArrayProblem -= OnArrayProblem;
        _engine.ArrayProblem += OnArrayProblem;

        // Warnings are raised before execution starts, so the student sees them while the run is
        // in progress.
        WarnAboutImpossibleConditions(instructions);

        await _controller.RunAsync(instructions, thisCts.Token);
        // A newer Run or Step has replaced _cts, so this run leaves the running state and UI to
        // that newer session.
        if (_cts != thisCts) return; // user pressed STOP
        _running     = false;
        _stepRunning = false;
        SetRunningUI(false);
        ClearHighlight();
        SetMascotSimRunning(false);
    }

    /// <summary>
    /// Cancels the token first so that the pending RunAsync in OnRun or OnStep and the dot pulse
    /// both wind down. The controller is then stopped directly.
    /// </summary>
    private void OnStop(object? s, EventArgs e)
    {
        _hrDebounce?.Cancel();
        _cts?.Cancel();
        _controller.Stop();
        _running = _stepRunning = false;
        SetRunningUI(false);
        ClearHighlight();
        SetMascotSimRunning(false);
        // Clears the scope trace and redraws it empty, so the next run starts on a blank scope.
        _oscDrawable.Reset(0);
        OscView.Invalidate();
        SetFullscreen(false);
        UpdateFloatCtrlDodge();
    }

    private async void OnStep(object? s, EventArgs e)
    {
        // If already step-paused, STEP = Continue
        if (_stepRunning)
        {
            _engine.ContinueStep();
            return;
        }

        // Any session already in progress is cancelled and stopped before stepping starts from the
        // first block.
        _hrDebounce?.Cancel();
        _cts?.Cancel();
        _controller.Stop();

        var thisCts = new CancellationTokenSource();
        _cts = thisCts;

        var instructions = _blocks
            .Where(b => b.BlockType != CodeBlockType.WhenRun)
            .OrderBy(b => b.Order)
            .Select(b => b.ToInstruction())
            .Where(i => i != null)
            .Cast<CodeInstruction>()
            .ToList();

        // An empty program does nothing here, but the earlier session has already been stopped
        // above.
        if (instructions.Count == 0) return;

        _running     = true;
        _stepRunning = true;
        _engine.StepMode    = true;
        SetRunningUI(true);

        // The code panel is opened so that the highlighted block is on screen. Unlike Run,
        // stepping does not go fullscreen.
        if (!_codePanelOpen) OnToggleCodePanel(null, new TappedEventArgs(null));

        // The engine calls this with the id of the block it is paused on. The highlight is posted
        // to the main thread because it changes views.
        _engine.OnBlockStep = blockId =>
        {
            MainThread.BeginInvokeOnMainThread(() => HighlightBlock(blockId));
        };

        WarnAboutImpossibleConditions(instructions);

        await _controller.RunAsync(instructions, thisCts.Token);
        // The step hooks are cleared even when a newer session has taken over, so a stale callback
        // never outlives its run.
        _engine.OnBlockStep = null;
        _engine.StepMode    = false;
        if (_cts != thisCts) return; // user pressed STOP
        _running     = false;
        _stepRunning = false;
        SetRunningUI(false);
        ClearHighlight();
        SetMascotSimRunning(false);
    }

    // =========================================================================
    // Block highlight (step mode)
    // =========================================================================

    private void HighlightBlock(string blockId)
    {
        // In the Blockly editor the highlight is delegated there, and the border bookkeeping below
        // applies only to the native block list.
        if (_useBlockly)
        {
            _blockly?.Highlight(blockId);
            return;
        }

        // Restores the previously highlighted block. A block that is still selected gets back its
        // 2-pixel blue outline, other blocks lose the outline, and the saved background colour is
        // put back.
        if (_highlightedBlockId != null && _shellBorders.TryGetValue(_highlightedBlockId, out var prev))
        {
            bool sel = _selectedIds.Contains(_highlightedBlockId);
            prev.StrokeThickness = sel ? 2 : 0;
            prev.Stroke          = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent;
            if (_highlightedOrigBg != null) prev.BackgroundColor = _highlightedOrigBg;
        }

        _highlightedBlockId  = blockId;
        // Reset before the lookup, so an unknown or null id leaves nothing marked and nothing to
        // restore.
        _highlightedOrigBg   = null;

        if (blockId == null || !_shellBorders.TryGetValue(blockId, out var cur)) return;

        // The current background is saved before tinting so that the next HighlightBlock or
        // ClearHighlight can undo the tint exactly.
        _highlightedOrigBg  = cur.BackgroundColor;
        cur.StrokeThickness = 2.5;
        cur.Stroke          = Color.FromArgb("#FF8F00");
        cur.BackgroundColor = Color.FromArgb("#2A1800");

        // The wrapper is scrolled to the middle of the list so the paused block stays visible as
        // stepping moves through a long program. The scroll is not awaited.
        if (_wrapperViews.GetValueOrDefault(blockId) is { } wrapper)
            BlocksScroll.ScrollToAsync(wrapper, ScrollToPosition.Center, true);
    }

    private void ClearHighlight()
    {
        if (_useBlockly)
        {
            _blockly?.Highlight(null);
            return;
        }

        // Uses the same restore rules as HighlightBlock, so selection outlines survive the end of
        // a run.
        if (_highlightedBlockId != null && _shellBorders.TryGetValue(_highlightedBlockId, out var b))
        {
            bool sel = _selectedIds.Contains(_highlightedBlockId);
            b.StrokeThickness = sel ? 2 : 0;
            b.Stroke          = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent;
            if (_highlightedOrigBg != null) b.BackgroundColor = _highlightedOrigBg;
        }
        _highlightedBlockId = null;
        _highlightedOrigBg  = null;
    }

    // =========================================================================
    // UI state helpers
    // =========================================================================

    private void SetRunningUI(bool running)
    {
        // The step-paused state takes priority over the running flag: RUN becomes an enabled
        // CONTINUE button in blue.
        if (_stepRunning)
        {
            RunBtn.IsEnabled        = true;
            RunBtn.Text             = "▶  CONTINUE";
            RunBtn.BackgroundColor  = Colors.Transparent;
            RunBtn.BorderColor      = Color.FromArgb("#58A6FF");
            RunBtn.TextColor        = Color.FromArgb("#58A6FF");
        }
        else
        {
            RunBtn.Text             = "▶  RUN";
            // Outside step mode, RUN is disabled while running, so it cannot start a second
            // overlapping run.
            RunBtn.IsEnabled        = !running;
            RunBtn.BackgroundColor  = Colors.Transparent;
            RunBtn.BorderColor      = running ? Color.FromArgb("#3FB950") : Color.FromArgb("#238636");
            RunBtn.TextColor        = running ? Color.FromArgb("#3FB950") : Color.FromArgb("#238636");
        }
        StopBtn.IsEnabled        = running;
        StopBtn.BackgroundColor  = Colors.Transparent;
        StopBtn.TextColor        = running ? Color.FromArgb("#FF6B6B") : Color.FromArgb("#FF8888");
        StopBtn.BorderColor      = running ? Color.FromArgb("#FF6B6B") : Color.FromArgb("#6B0000");
        StopBtn.BorderWidth      = 2;
        RunningBadge.IsVisible   = running;
        // The floating undo button shows only when idle and when the code panel is closed.
        FloatUndoBtn.IsVisible   = !running && !_codePanelOpen;

        // While running, the top bar fades from a green tint at the top to the board colour by 70%
        // of its height. When idle it is a flat gradient of the board colour.
        TopBar.Background = running
            ? new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb("#0D2A0D"), 0f),
                    new GradientStop(BoardSurface, 0.7f),
                    new GradientStop(BoardSurface, 1f)
                },
                new Point(0, 0), new Point(0, 1))
            : new LinearGradientBrush(
                new GradientStopCollection { new GradientStop(BoardSurface, 0f), new GradientStop(BoardSurface, 1f) },
                new Point(0, 0), new Point(0, 1));

        if (running) StartRunGlow(); else StopRunGlow();
    }

    private void StartRunGlow()
    {
        RunGlowBorder.IsVisible = true;
        RunGlowBorder.Opacity   = 0.10;
        // One 1200 ms cycle fades opacity up from 0.10 to 1.0 in the first half and back down in
        // the second half. It updates every 16 ms and repeats until aborted by name.
        var a1 = new Animation(v => RunGlowBorder.Opacity = v, 0.10, 1.0);
        var a2 = new Animation(v => RunGlowBorder.Opacity = v, 1.0,  0.10);
        var seq = new Animation();
        seq.Add(0, 0.5, a1);
        seq.Add(0.5, 1, a2);
        seq.Commit(RunGlowBorder, "RunGlow", 16, 1200, Easing.SinInOut, repeat: () => true);
    }

    private void StopRunGlow()
    {
        // Aborting by the same "RunGlow" name ends the repeating animation. Opacity goes back to
        // 1.0, and StartRunGlow sets it to 0.10 again on the next start.
        RunGlowBorder.AbortAnimation("RunGlow");
        RunGlowBorder.IsVisible = false;
        RunGlowBorder.Opacity   = 1.0;
    }

    private async Task PulseRunDot(CancellationToken ct)
    {
        bool bright = true;
        // The colour flips every 500 ms, so one bright and dim cycle lasts one second.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                RunDotLbl.TextColor = bright
                    ? Color.FromArgb("#3FB950") : Color.FromArgb("#1A4020");
                bright = !bright;
                // Cancelling the token makes this delay throw, which is caught below and ends the
                // loop at once instead of waiting out the remaining delay.
                await Task.Delay(500, ct);
            }
            catch (OperationCanceledException) { break; }
        }
        // The dot is left in its bright colour whichever state the loop stopped in.
        RunDotLbl.TextColor = Color.FromArgb("#3FB950");
    }
}
