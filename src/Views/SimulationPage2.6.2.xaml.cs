using CylaRex.Controllers;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;
using Microsoft.Maui.Graphics;
using System.Runtime.CompilerServices;
using System.Linq;
using CylaRex.ViewModels;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Threading;

#if WINDOWS
using CylaRex.Platforms.Windows;
#endif

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // ----- SECTION COLLAPSE -----

    private void ToggleGroup(VerticalStackLayout group, Label arrow)
    {
        group.IsVisible = !group.IsVisible;
        arrow.Text = group.IsVisible ? "▼" : "▶";
        UpdateFloatCtrlDodge();
    }

    private void UpdateFloatCtrlDodge()
    {
        if (!FloatCtrlStack.IsVisible) return;
        double dodge = LeftPanelBorder.IsVisible ? 150 : 0;
        if (Math.Abs(FloatCtrlStack.TranslationX - dodge) > 1)
        {
            FloatCtrlStack.CancelAnimations();
            FloatCtrlStack.TranslateToAsync(dodge, 0, 180, Easing.CubicOut);
        }
    }
    private void OnToggleArduino(object s, Microsoft.Maui.Controls.TappedEventArgs e) => ToggleGroup(ArduinoGroup, ArduinoArrow);
    private void OnToggleLights(object s, Microsoft.Maui.Controls.TappedEventArgs e) => ToggleGroup(LightsGroup, LightsArrow);
    private void OnTogglePassive(object s, Microsoft.Maui.Controls.TappedEventArgs e) => ToggleGroup(PassiveGroup, PassiveArrow);
    private void OnToggleActuators(object s, Microsoft.Maui.Controls.TappedEventArgs e) => ToggleGroup(ActuatorsGroup, ActuatorsArrow);
    private void OnToggleMotors(object s, Microsoft.Maui.Controls.TappedEventArgs e) => ToggleGroup(MotorsGroup, MotorsArrow);
    private void OnToggleSensors(object s, Microsoft.Maui.Controls.TappedEventArgs e) => ToggleGroup(SensorsGroup, SensorsArrow);
    private void OnTogglePower(object s, Microsoft.Maui.Controls.TappedEventArgs e) => ToggleGroup(PowerGroup, PowerArrow);

    // ----- RUNTIME -----

    private async void OnRun(object s, EventArgs e)
    {
        if (_stepRunning)
        {
            // Step mode is active — switch back to live execution.
            _engine.StepMode   = false;
            _stepRunning       = false;
            ClearHighlight();
            SetRunningUI(true);
            _engine.ContinueStep();
            return;
        }

        if (!CodeReadyToRun()) return;

        _hrDebounce?.Cancel();
        _cts?.Cancel();
        _engine.StepMode = false;
        _engine.OnBlockStep = null;
        _stepRunning = false;
        LeftPanelBorder.IsVisible = false;
        _leftPanelVisible = false;
        LeftPanelToggleBtn.Text = _leftPanelVisible ? "◀" : "▶";
        UpdateFloatCtrlDodge();
        SetFullscreen(true);
        ClearHighlight();
        var thisCts = new System.Threading.CancellationTokenSource();
        _cts = thisCts;
         var code    = _blocks
            .Where(b => b.BlockType != CodeBlockType.None)
            .OrderBy(b => b.Order)
            .Select(b => b.ToInstruction())
            .Where(i => i != null)
            .Cast<CodeInstruction>()
            .ToList();
        _running    = true;
        SetRunningUI(isRunning: true);
        PulseRunDot(thisCts.Token);
        SetMascotSimRunning(true);
        if (_controller.IsMascotActive) _controller.Mascot.OnCircuitSuccess();

        // Mirror Arduino pin changes onto the wired components.
        if (_engine.Arduino != null)
        {
            _engine.Arduino.PinStateChanged -= OnArduinoPinStateChanged;
            _engine.Arduino.PinStateChanged += OnArduinoPinStateChanged;
        }

        // Hook analogRead so physical analog-input components can mirror Arduino ADC reads.
        _engine.AnalogPinRead -= OnAnalogPinRead;
        _engine.AnalogPinRead += OnAnalogPinRead;

        // Restart the oscilloscope clock.
        _oscWatch.Restart();

        WarnAboutImpossibleConditions(code);

        await _controller.RunAsync(code, thisCts.Token);

        // Only update UI if this run wasn't stopped and superseded
        if (_cts != thisCts) return;
        _running         = false;
        _stepRunning     = false;
        SetRunningUI(isRunning: false);
        ClearHighlight();
        SetMascotSimRunning(false);
    }

    private void OnStop(object s, EventArgs e)
    {
        _hrDebounce?.Cancel();
        _cts?.Cancel();
        _controller.Stop();
        _running     = false;
        _stepRunning = false;
        SetRunningUI(isRunning: false);
        ClearHighlight();
        SetMascotSimRunning(false);
        _oscDrawable.Reset(0);
        OscView.Invalidate();
        SetFullscreen(false);
        UpdateFloatCtrlDodge();
    }

    private async void OnStep(object s, EventArgs e)
    {
        // ---- Already step-running → advance one block ----
        if (_stepRunning)
        {
            _engine.ContinueStep();
            return;
        }

        _hrDebounce?.Cancel();
        _cts?.Cancel();
        _controller.Stop();

        var thisCts = new System.Threading.CancellationTokenSource();
        _cts = thisCts;

        var code = _blocks
            .Where(b => b.BlockType != CodeBlockType.None)
            .OrderBy(b => b.Order)
            .Select(b => b.ToInstruction())
            .Where(i => i != null)
            .Cast<CodeInstruction>()
            .ToList();

        if (code.Count == 0) return;

        _running     = true;
        _stepRunning = true;
        _engine.StepMode = true;
        SetRunningUI(isRunning: true);
        if (!_codePanelOpen) OnToggleCodePanel(null, new Microsoft.Maui.Controls.TappedEventArgs(null));
        _engine.OnBlockStep = blockId =>
            MainThread.BeginInvokeOnMainThread(() => HighlightBlock(blockId));
        WarnAboutImpossibleConditions(code);

        await _controller.RunAsync(code, thisCts.Token);
        _engine.OnBlockStep = null;
        _engine.StepMode    = false;

        // Only update UI if this run wasn't stopped and superseded
        if (_cts != thisCts) return;
        _running     = false;
        _stepRunning = false;
        SetRunningUI(isRunning: false);
        ClearHighlight();
        SetMascotSimRunning(false);
    }

    // Step-through visual feedback — highlights the block card that's currently executing.
    // The previously highlighted card gets its selection border and background back.
    private void HighlightBlock(string blockId)
    {
        if (_highlightedBlockId != null && _shellBorders.TryGetValue(_highlightedBlockId, out var prev))
        {
            // Restore selection border if this block was selected, otherwise clear
            bool wasSelected = _selectedIds.Contains(_highlightedBlockId);
            prev.StrokeThickness   = wasSelected ? 2 : 0;
            prev.Stroke            = wasSelected ? Color.FromArgb("#58A6FF") : Colors.Transparent;
            if (_highlightedOrigBg != null) prev.BackgroundColor = _highlightedOrigBg;
        }

        _highlightedBlockId = blockId;
        _highlightedOrigBg  = null;

        if (blockId != null && _shellBorders.TryGetValue(blockId, out var border))
        {
            _highlightedOrigBg = border.BackgroundColor;
            border.StrokeThickness   = 2.5;
            border.Stroke            = Color.FromArgb("#FF8F00");
            border.BackgroundColor   = Color.FromArgb("#2A1800");

            // Scroll the highlighted block into view.
            if (_wrapperViews.GetValueOrDefault(blockId) is { } scrollTarget)
                BlocksScroll.ScrollToAsync(scrollTarget, ScrollToPosition.Center, true);
        }
    }

    private void ClearHighlight()
    {
        if (_highlightedBlockId != null && _shellBorders.TryGetValue(_highlightedBlockId, out var border))
        {
            bool wasSelected = _selectedIds.Contains(_highlightedBlockId);
            border.StrokeThickness = wasSelected ? 2 : 0;
            border.Stroke          = wasSelected ? Color.FromArgb("#58A6FF") : Colors.Transparent;
            if (_highlightedOrigBg != null) border.BackgroundColor = _highlightedOrigBg;
        }
        _highlightedBlockId = null;
        _highlightedOrigBg  = null;
    }

    private void SetRunningUI(bool isRunning)
    {
        // RUN button — step mode shows CONTINUE (always enabled); otherwise RUN,
        // disabled while running.
        if (_stepRunning)
        {
            RunBtn.IsEnabled = true;
            RunBtn.Text = "▶  CONTINUE";
            RunBtn.BackgroundColor = Colors.Transparent;
            RunBtn.BorderColor     = Color.FromArgb("#58A6FF");
            RunBtn.TextColor       = Color.FromArgb("#58A6FF");
        }
        else
        {
            RunBtn.Text = "▶  RUN";
            RunBtn.IsEnabled       = !isRunning;
            RunBtn.BackgroundColor = Colors.Transparent;
            RunBtn.BorderColor     = isRunning ? Color.FromArgb("#3FB950") : Color.FromArgb("#238636");
            RunBtn.TextColor       = isRunning ? Color.FromArgb("#3FB950") : Color.FromArgb("#238636");
        }

        // STOP button
        StopBtn.IsEnabled      = isRunning;
        StopBtn.BackgroundColor = Colors.Transparent;
        StopBtn.TextColor      = isRunning ? Color.FromArgb("#FF6B6B") : Color.FromArgb("#FF8888");
        StopBtn.BorderColor    = isRunning ? Color.FromArgb("#FF6B6B") : Color.FromArgb("#6B0000");
        StopBtn.BorderWidth    = 2;

        // Running badge — controls only the "RUNNING" dot badge in the top bar
        RunningBadge.IsVisible = isRunning;

        // Undo float button — hidden while running or while the code panel is open
        FloatUndoBtn.IsVisible = !isRunning && !_codePanelOpen;

        // Top bar glow — green while running, plain board surface otherwise
        TopBar.Background = isRunning
            ? new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color.FromArgb("#0D2A0D"), 0.0f),
                new GradientStop(Theme.BoardSurface, 0.7f),
                new GradientStop(Theme.BoardSurface, 1.0f)
              },
              new Point(0, 0), new Point(0, 1))
            : new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Theme.BoardSurface, 0.0f),
                new GradientStop(Theme.BoardSurface, 1.0f)
              },
              new Point(0, 0), new Point(0, 1));

        if (isRunning) StartRunGlow();
        else StopRunGlow();
    }

    private void StartRunGlow()
    {
        RunGlowBorder.IsVisible = true;
        RunGlowBorder.Opacity   = 0.10;
        var up   = new Animation(v => { RunGlowBorder.Opacity = v; }, 0.10, 1.00);
        var down = new Animation(v => { RunGlowBorder.Opacity = v; }, 1.00, 0.10);
        var pulse = new Animation();
        pulse.Add(0,   0.5, up);
        pulse.Add(0.5, 1.0, down);
        pulse.Commit(RunGlowBorder, "RunGlow", 16, 1200,
            Easing.SinInOut, null, () => true);
    }

    private void StopRunGlow()
    {
        RunGlowBorder.AbortAnimation("RunGlow");
        RunGlowBorder.IsVisible = false;
        RunGlowBorder.Opacity   = 1.0;
    }

    // Pulses the RUNNING badge dot until the run's token is cancelled.
    private async Task PulseRunDot(System.Threading.CancellationToken ct)
    {
        bool bright = true;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                RunDotLbl.TextColor = bright
                    ? Color.FromArgb("#3FB950")
                    : Color.FromArgb("#1A4020");
                bright = !bright;
                await Task.Delay(500, ct);
            }
            catch (OperationCanceledException) { break; }
        }
        RunDotLbl.TextColor = Color.FromArgb("#3FB950");
    }

    // ----- WIRING CHECK -----

    // Orchestrates the "Check Wiring" flow:
    //   1) show the scan overlay and step through progress messages with a brain pulse
    //   2) run the real check
    //   3) if everything checks out, play the success animation
    //   4) otherwise hide the scan overlay and show the detailed diagnostics modal

    private async void OnCheckWiring(object sender, EventArgs e)
    {
        if (_aiScanBusy) return;
        _aiScanBusy = true;

        try
        {
            // Reset visual state in case a prior run was mid-animation
            AiScanOverlay.CancelAnimations();
            AiBrainLbl.CancelAnimations();
            AiDot1.CancelAnimations(); AiDot2.CancelAnimations(); AiDot3.CancelAnimations();
            AiBrainLbl.Scale = 1; AiDot1.Opacity = 1; AiDot2.Opacity = 0.2; AiDot3.Opacity = 0.2;
            AiStatusLbl.Text = "جارٍ تحليل المكوّنات...";

            AiScanOverlay.Opacity = 0;
            AiScanOverlay.IsVisible = true;
            await AiScanOverlay.FadeToAsync(1, 280, Easing.CubicOut);

            // Progress messages with a gentle brain pulse per phase.
            var phases = new[]
            {
                ("جارٍ تحليل المكوّنات...",      1),
                ("فحص الأسلاك والتوصيلات...",     2),
                ("التحقق من القطبية...",           3),
                ("مراجعة دوائر الطاقة...",        1),
                ("إنهاء التحليل...",              2),
            };
            foreach (var (msg, active) in phases)
            {
                AiStatusLbl.Text = msg;
                await Task.WhenAll(
                    AiBrainLbl.ScaleToAsync(1.18, 190, Easing.SinOut),
                    AiDot1.FadeToAsync(active == 1 ? 1 : 0.15, 160),
                    AiDot2.FadeToAsync(active == 2 ? 1 : 0.15, 160),
                    AiDot3.FadeToAsync(active == 3 ? 1 : 0.15, 160));
                await Task.WhenAll(
                    AiBrainLbl.ScaleToAsync(1,    190, Easing.SinIn),
                    Task.Delay(280));
            }

            // Real check
            var items = BuildWireCheckItems();
            int total       = items.Count;
            int passed      = items.Count(x => x.Item2);
            int polarity    = items.Count(x => !x.Item2 && (x.Item1.Contains("قطبية مقلوبة")
                                                      || x.Item1.Contains("موصل لطاقة مباشرة")));

            await AiScanOverlay.FadeToAsync(0, 220, Easing.CubicIn);
            AiScanOverlay.IsVisible = false;

            if (total > 0 && passed == total)
            {
                await ShowAiSuccess();
            }
            else
            {
                PopulateWireCheckOverlay(items, total, passed, polarity);
                WireCheckOverlay.IsVisible = true;
            }
        }
        finally
        {
            _aiScanBusy = false;
        }
    }

    // Success animation shown after a clean check: the card pops in, then the icon pulses 3×.

    private async Task ShowAiSuccess()
    {
        // Reset
        AiResultOverlay.CancelAnimations();
        AiResultCard.CancelAnimations();
        AiResultIcon.CancelAnimations();
        AiResultCard.Scale   = 0.55;
        AiResultOverlay.Opacity = 0;
        AiResultOverlay.IsVisible = true;

        await Task.WhenAll(
            AiResultOverlay.FadeToAsync(1.0, 260, Easing.CubicOut),
            AiResultCard.ScaleToAsync(1.07, 370, Easing.SpringOut));
        await AiResultCard.ScaleToAsync(1.00, 160, Easing.CubicIn);

        for (int i = 0; i < 3; i++)
        {
            await AiResultIcon.ScaleToAsync(1.25, 170, Easing.SinOut);
            await AiResultIcon.ScaleToAsync(1.00, 170, Easing.SinIn);
            await Task.Delay(90);
        }
    }

    private void OnAiResultClose(object sender, EventArgs e)
    {
        AiResultOverlay.IsVisible = false;
    }

    private void OnAiResultDetails(object sender, EventArgs e)
    {
        // Drop the success dialog and show the full diagnostics modal, re-running the check.
        AiResultOverlay.IsVisible = false;
        var items    = BuildWireCheckItems();
        int total    = items.Count;
        int passed   = items.Count(x => x.Item2);
        int polarity = items.Count(x => !x.Item2 && (x.Item1.Contains("قطبية مقلوبة") || x.Item1.Contains("موصل لطاقة مباشرة")));
        PopulateWireCheckOverlay(items, total, passed, polarity);
        WireCheckOverlay.IsVisible = true;
    }
}
