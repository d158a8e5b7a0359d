/*
 * Connects the simulator engine to the oscilloscope and the serial console, runs a gamepad tester
 * that feeds the running sketch through serial input, and handles page entry, keyboard shortcuts,
 * window closing, saving and export. Pin events get a timestamp from one shared stopwatch and go
 * into the scope drawable, which is redrawn on the main thread only while its panel is open. Each
 * gamepad control updates a latch field and then resends the whole controller state as one
 * comma-separated line, so the sketch always receives a complete snapshot. OnAppearing runs on
 * every visit, so one-time work is guarded by flags and each hook removes its handler before
 * adding it again. Saving copies the circuit, blocks, code and notes into the current project and
 * then passes it to the project service, which can refuse the save under a plan limit.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Threading.Tasks;
using System;
using System.Linq;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Services;
using CylaRex.Helpers;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Platform;
using System.Net.Http;
using Plugin.InAppBilling;
using CylaRex.ViewModels;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Storage;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    /// <summary>
    /// Extension added to the timestamped file name when exported code is saved to disk.
    /// </summary>
    private const string ExportExt      = ".ino";

    /// <summary>
    /// Invalidate is posted to the main thread instead of being called directly, so the redraw runs
    /// on the UI thread whichever thread raised the pin event.
    /// </summary>
    private void OnArduinoPinStateChanged(string pinName, PinState state)
    {
        // Pins not selected on the scope are dropped before any timestamp or sample work is done.
        if (!_oscDrawable.IsPinActive(pinName))
            return;

        // Digital and analog samples read the same stopwatch, so their traces share one time axis
        // in milliseconds.
        long t = _oscWatch.ElapsedMilliseconds;
        // Any state other than High is recorded as low.
        bool isHigh = state == PinState.High;
        _oscDrawable.AddSample(pinName, isHigh, t);

        // Samples are still recorded while the panel is closed; only the redraw is skipped.
        if (_oscPanelOpen)
            MainThread.BeginInvokeOnMainThread(() =>
            {
                OscView.Invalidate();
            });
    }
    /// <summary>
    /// Analog counterpart of the digital handler, with the same pin filter and clock, but it stores
    /// the raw value that was read.
    /// </summary>
    private void OnAnalogPinRead(string pinName, int value)
    {
        if (!_oscDrawable.IsPinActive(pinName))
            return;

        long t = _oscWatch.ElapsedMilliseconds;

        _oscDrawable.AddAnalogSample(pinName, value, t);

        if (_oscPanelOpen)
            MainThread.BeginInvokeOnMainThread(() =>
            {
                OscView.Invalidate();
            });
    }

    /// <summary>
    /// Slides the serial panel in or out. While _panelAnimating is set, taps are ignored, so the
    /// open flag and the panel's position cannot get out of step.
    /// </summary>
    private async void OnToggleSerialMonitor(object s, System.EventArgs e)
    {
        if (_panelAnimating) return;
        _panelAnimating = true;
        _serialPanelOpen = !_serialPanelOpen;

        if (_serialPanelOpen)
        {
            // The panel has to be visible before it slides to offset zero, or the opening
            // animation would play unseen.
            SerialMonitorPanel.IsVisible = true;
            SerialBtn.BackgroundColor = Color.FromArgb("#1565C0");
            await SerialMonitorPanel.TranslateToAsync(
                0, 0, 270, Easing.CubicOut);
        }
        else
        {
            SerialBtn.BackgroundColor =
                Theme.BoardRaised;
            // Closing slides the panel 280 down over 210 ms and hides it only after the slide
            // ends, so the exit stays visible.
            await SerialMonitorPanel.TranslateToAsync(
                0, 280, 210, Easing.CubicIn);
            SerialMonitorPanel.IsVisible = false;
        }

        _panelAnimating = false;
    }

    /// <summary>
    /// Everything runs inside one main-thread callback, so chunks are appended in the order they
    /// were posted. Scrolling to double.MaxValue keeps the view at the newest line.
    /// </summary>
    private void OnSerialDataReceived(string text)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // The whole transcript is kept in one string and reassigned to the label on every
            // chunk, so the label cost grows with the session length.
            _serialOutputText += text;
            SerialOutputLabel.Text = _serialOutputText;
            await SerialOutputScroll.ScrollToAsync(
                0, double.MaxValue, false);
        });
    }

    /// <summary>
    /// Clears both the visible transcript and the engine's pending serial input.
    /// </summary>
    private void OnSerialClear(object s, System.EventArgs e)
    {
        _serialOutputText = "";
        SerialOutputLabel.Text = "";
        _engine.ClearSerialInput();
    }

    private void OnSerialSend(object s, System.EventArgs e)
    {
        // The null-conditional Trim gives null for an empty entry, and whitespace-only text trims
        // to empty, so neither case is sent.
        string input = SerialInputEntry.Text?.Trim();
        if (string.IsNullOrEmpty(input)) return;

        _engine.SendSerialInput(input);
        SerialInputEntry.Text = "";
        // The local echo goes through the same path as engine output, so typed lines appear in the
        // transcript interleaved in order, marked with "> ".
        OnSerialDataReceived($"> {input}\n");
    }

    /// <summary>
    /// Shows or hides the tester with no animation; the button colour follows the open flag.
    /// </summary>
    private void OnToggleGamepadTester(object s, System.EventArgs e)
    {
        _gamepadPanelOpen = !_gamepadPanelOpen;
        GamepadTestPanel.IsVisible = _gamepadPanelOpen;
        GamepadBtn.BackgroundColor = _gamepadPanelOpen
            ? Color.FromArgb("#1565C0")
            : Theme.BoardRaised;
    }

    // ══════════════════════════════════════════════════════════════
    // GAMEPAD TESTER — Mini pad handlers
    // ══════════════════════════════════════════════════════════════
    private void OnMpStickModeTapped(object s, EventArgs e) => SetMpDriveMode(arrows: false);
    private void OnMpArrowsModeTapped(object s, EventArgs e) => SetMpDriveMode(arrows: true);

    /// <summary>
    /// Calling with the current mode returns early, so no redundant state line is sent.
    /// </summary>
    private void SetMpDriveMode(bool arrows)
    {
        if (_mpArrowsMode == arrows) return;
        _mpArrowsMode = arrows;
        // Clear any held-button latches so a switch never leaves a stuck axis.
        _mpUp = _mpDown = _mpLeft = _mpRight = 0;
        _mpStickX = _mpStickY = 0;
        MpStickThumb.TranslationX = 0;
        MpStickThumb.TranslationY = 0;

        // Exactly one of the two pads is visible at any time.
        MpStickPad.IsVisible = !arrows;
        MpDpadPad.IsVisible  = arrows;
        MpStickModeBtn.BackgroundColor  = arrows ? Colors.Transparent : Color.FromArgb("#1565C0");
        MpArrowsModeBtn.BackgroundColor = arrows ? Color.FromArgb("#1565C0") : Colors.Transparent;

        // The reset state is sent at once, so the sketch sees centred axes and released directions
        // right after the switch.
        SendMpGamepadState();
    }

    // Derives the analog axes from the four d-pad latches:
    // the axis simply reports whichever side(s) are held right now.
    private void RecomputeMpDpadAxes()
    {
        // Up counts as positive y. Holding Left and Up gives x = -100 and y = 100; holding Left
        // and Right together cancels to x = 0.
        int x = 0, y = 0;
        if (_mpLeft  == 1) x -= 100;
        if (_mpRight == 1) x += 100;
        if (_mpUp    == 1) y += 100;
        if (_mpDown  == 1) y -= 100;
        _mpStickX = x;
        _mpStickY = y;
        SendMpGamepadState();
    }

    /// <summary>
    /// Each press or release sets a single latch and then recomputes the axes, so the axes always
    /// match the directions held at that moment.
    /// </summary>
    private void OnMpUpPressed(object s, EventArgs e)      { _mpUp    = 1; RecomputeMpDpadAxes(); }
    private void OnMpUpReleased(object s, EventArgs e)     { _mpUp    = 0; RecomputeMpDpadAxes(); }
    private void OnMpDownPressed(object s, EventArgs e)    { _mpDown  = 1; RecomputeMpDpadAxes(); }
    private void OnMpDownReleased(object s, EventArgs e)   { _mpDown  = 0; RecomputeMpDpadAxes(); }
    private void OnMpLeftPressed(object s, EventArgs e)    { _mpLeft  = 1; RecomputeMpDpadAxes(); }
    private void OnMpLeftReleased(object s, EventArgs e)   { _mpLeft  = 0; RecomputeMpDpadAxes(); }
    private void OnMpRightPressed(object s, EventArgs e)   { _mpRight = 1; RecomputeMpDpadAxes(); }
    private void OnMpRightReleased(object s, EventArgs e)  { _mpRight = 0; RecomputeMpDpadAxes(); }

    /// <summary>
    /// Face and menu buttons change only their own latch and leave the axes alone.
    /// </summary>
    private void OnMpTrianglePressed(object s, EventArgs e) { _mpTriangle = 1; SendMpGamepadState(); }
    private void OnMpTriangleReleased(object s, EventArgs e){ _mpTriangle = 0; SendMpGamepadState(); }
    private void OnMpCirclePressed(object s, EventArgs e)   { _mpCircle   = 1; SendMpGamepadState(); }
    private void OnMpCircleReleased(object s, EventArgs e)  { _mpCircle   = 0; SendMpGamepadState(); }
    private void OnMpCrossPressed(object s, EventArgs e)    { _mpCross    = 1; SendMpGamepadState(); }
    private void OnMpCrossReleased(object s, EventArgs e)   { _mpCross    = 0; SendMpGamepadState(); }
    private void OnMpSquarePressed(object s, EventArgs e)   { _mpSquare   = 1; SendMpGamepadState(); }
    private void OnMpSquareReleased(object s, EventArgs e)  { _mpSquare   = 0; SendMpGamepadState(); }
    private void OnMpStartPressed(object s, EventArgs e)    { _mpStart    = 1; SendMpGamepadState(); }
    private void OnMpStartReleased(object s, EventArgs e)   { _mpStart    = 0; SendMpGamepadState(); }
    private void OnMpSelectPressed(object s, EventArgs e)   { _mpSelect   = 1; SendMpGamepadState(); }
    private void OnMpSelectReleased(object s, EventArgs e)  { _mpSelect   = 0; SendMpGamepadState(); }

    /// <summary>
    /// Maps a drag on the stick pad to thumb movement, analog axes and derived direction flags.
    /// Releasing or cancelling the drag recentres everything.
    /// </summary>
    private void OnMpStickPanUpdated(object sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Running:
                double totalX = e.TotalX;
                double totalY = e.TotalY;

                // Clamps the drag to a circle by scaling the vector back onto the rim while
                // keeping its direction. With a radius of 50, a drag of (60, 80) has distance 100
                // and becomes (30, 40).
                double distance = Math.Sqrt(totalX * totalX + totalY * totalY);
                if (distance > MpStickMaxRadius)
                {
                    totalX = totalX / distance * MpStickMaxRadius;
                    totalY = totalY / distance * MpStickMaxRadius;
                }

                MpStickThumb.TranslationX = totalX;
                MpStickThumb.TranslationY = totalY;

                // Convert pixels to -100..100 analog values
                _mpStickX = (int)Math.Round(totalX / MpStickMaxRadius * 100);
                // Y is inverted (up on screen is negative Y)
                _mpStickY = (int)Math.Round(-totalY / MpStickMaxRadius * 100);

                // The direction flags use a dead zone of 30. In the example above, (30, 40)
                // converts to X = 60 and Y = -80, because screen Y is inverted, so Right and Down
                // are set.
                _mpUp    = _mpStickY > 30 ? 1 : 0;
                _mpDown  = _mpStickY < -30 ? 1 : 0;
                _mpLeft  = _mpStickX < -30 ? 1 : 0;
                _mpRight = _mpStickX > 30 ? 1 : 0;

                SendMpGamepadState();
                break;

            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                // The spring-back animation is not awaited, so the zeroed state is sent
                // immediately while the thumb is still moving home.
                _ = MpStickThumb.TranslateTo(0, 0, 150, Easing.SpringOut);
                _mpStickX = 0;
                _mpStickY = 0;
                _mpUp = _mpDown = _mpLeft = _mpRight = 0;
                SendMpGamepadState();
                break;
        }
    }

    /// <summary>
    /// Sends the full snapshot as one serial line: "GP", then up, left, right, down, triangle,
    /// circle, cross, square, start, select, stick X and stick Y. At rest with only Cross held, the
    /// line is "GP,0,0,0,0,0,0,1,0,0,0,0,0".
    /// </summary>
    private void SendMpGamepadState()
    {
        string state = $"GP,{_mpUp},{_mpLeft},{_mpRight},{_mpDown}," +
                       $"{_mpTriangle},{_mpCircle},{_mpCross},{_mpSquare}," +
                       $"{_mpStart},{_mpSelect},{_mpStickX},{_mpStickY}";
        _engine.SendSerialInput(state);
    }

    /// <summary>
    /// Runs on every visit to the page, so the intro and lock steps are guarded by flags, and the
    /// keyboard and wheel hooks are removed before they are re-added.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Refresh the header project name on every visit.
        ProjectNameLabel.Text = _currentProject.Name;

        UpdateSubExpiryChip();
        StartWorkClock();
        // Not awaited, so the rest of the page setup continues while it runs.
        ApplyTournamentRulesOnceAsync();

        // Apply the block lock after a short delay.
        if (!_blocksLockChecked)
        {
            // Queued on the dispatcher 500 ms later instead of running inline. Once
            // _blocksLockChecked is set, no new delayed check is queued.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500), () =>
            {
                ApplyBlocksLockOnceAsync();
            });
        }

        // Opens a palette group and shows its expanded arrow; groups that are already open are
        // left untouched.
        void OpenGroup(VerticalStackLayout g, Label b)
        { if (!g.IsVisible) { g.IsVisible = true; b.Text = "▼"; } }

        // Keep screenshots out of a tournament run.
        if (_classChallenge?.TournamentId != null)
            ScreenshotGuard.Enable(this);
        // The challenge welcome and the guided intro share _shownTestIntro, so at most one intro
        // runs per page instance. The challenge welcome is skipped in guided mode.
        if (_classChallenge != null && !_shownTestIntro && !_guided)
        {
            _shownTestIntro = true;
            RunChallengeWelcomeAsync();
        }

        // quiet intro once per opening of a tutorial
        if (_guided && !_shownTestIntro)
        {
            _shownTestIntro = true;
            RunGuidedIntroAsync();
        }

        // Make sure the floating control panel is clear of the (possibly taller) second bottom bar
        UpdateFloatCtrlDodge();
        // Any bar the user hid is shown again on entry, with its toggle glyph reset to match.
        if (!_topBarVisible)
        {
            _topBarVisible = true; TopBar.IsVisible = true; TopBarToggleBtn.Text = "▲";
        }
        if (!_rightToolbarVisible)
        {
            _rightToolbarVisible = true; RightToolbarBorder.IsVisible = true; RightToolbarToggleBtn.Text = "▶";
        }
        if (!_bottomBarVisible)
        {
            _bottomBarVisible = true; BottomBarBorder.IsVisible = true; BottomBarToggleBtn.Text = "▼";
        }
        // All six component groups are expanded on each visit.
        OpenGroup(LightsGroup, LightsArrow);
        OpenGroup(PassiveGroup, PassiveArrow);
        OpenGroup(ActuatorsGroup, ActuatorsArrow);
        OpenGroup(MotorsGroup, MotorsArrow);
        OpenGroup(SensorsGroup, SensorsArrow);
        OpenGroup(PowerGroup, PowerArrow);

        HookTopBarWheelScroll();

#if WINDOWS
        // The remaining setup needs the WinUI window behind the page. Without it, the closing
        // hook, the key handlers and the tip toast are all skipped.
        var winUI = (this.Window)?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (winUI == null) return;
        HookWindowClosing(winUI);
        // The delegates are created once and reused so RemoveHandler finds the same instance,
        // which stops repeat visits from stacking handlers. With handledEventsToo, keys still
        // arrive after a child control has marked them handled.
        _keyDownHnd ??= new Microsoft.UI.Xaml.Input.KeyEventHandler(OnKeyDown);
        _keyUpHnd ??= new Microsoft.UI.Xaml.Input.KeyEventHandler(OnKeyUp);
        winUI.Content.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, _keyDownHnd);
        winUI.Content.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyUpEvent, _keyUpHnd);
        winUI.Content.AddHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, _keyDownHnd, handledEventsToo: true);
        winUI.Content.AddHandler(Microsoft.UI.Xaml.UIElement.KeyUpEvent, _keyUpHnd, handledEventsToo: true);

        // Show quick start toast (not during a challenge)
        if (_classChallenge == null)
            _ = ShowTipToastAsync();
#endif
    }

    // The top toolbar is wider than the screen and scrolls horizontally only,
    // so a plain vertical wheel turn should scroll it sideways.
    private void HookTopBarWheelScroll()
    {
        if (TopBar == null) return;

        // HandlerChanged fires every time MAUI attaches the platform view;
        // Loaded covers the view being loaded again later.
        TopBar.HandlerChanged -= OnTopBarHandlerChanged;
        TopBar.HandlerChanged += OnTopBarHandlerChanged;
        TopBar.Loaded -= OnTopBarLoaded;
        TopBar.Loaded += OnTopBarLoaded;
        AttachTopBarWheel();
    }

    private void OnTopBarHandlerChanged(object s, EventArgs e) => AttachTopBarWheel();
    private void OnTopBarLoaded(object s, EventArgs e)        => AttachTopBarWheel();

    private void AttachTopBarWheel()
    {
#if WINDOWS
        // If the native view does not exist yet, this returns; a later HandlerChanged or Loaded
        // event calls it again.
        if (TopBar?.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement native) return;

        // Cached so that every attach removes and re-adds the same delegate instance.
        _topBarWheelHnd ??= (sender, e) =>
        {
            // The wheel delta is subtracted from the horizontal offset, so a forward turn scrolls
            // left. For example, a delta of 120 at offset 300 moves the view to 180. Senders that
            // are not a ScrollViewer are left unhandled.
            int delta = e.GetCurrentPoint(sender as Microsoft.UI.Xaml.UIElement).Properties.MouseWheelDelta;
            if (delta == 0) return;
            if (sender is Microsoft.UI.Xaml.Controls.ScrollViewer sv)
            {
                sv.ChangeView(sv.HorizontalOffset - delta, verticalOffset: null, zoomFactor: null,
                              disableAnimation: true);
                e.Handled = true;
            }
        };
        // RemoveHandler first so repeat attaches never stack a duplicate handler.
        native.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent, _topBarWheelHnd);
        native.AddHandler(Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent,
                          _topBarWheelHnd, handledEventsToo: true);
#endif
    }

#if WINDOWS
    /// <summary>
    /// Hooks the AppWindow Closing event at most once, because a non-null _closingHandler means the
    /// hook is already in place. The AppWindow is found through the native window handle and its
    /// window id.
    /// </summary>
    private void HookWindowClosing(Microsoft.UI.Xaml.Window win)
    {
        if (_closingHandler != null) return;
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(win);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
        _appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
        if (_appWindow == null) return;

        // The handler is async, so args.Cancel has to be set before the first await; otherwise the
        // close would go ahead before the dialog answers. Once the user decides, the app is quit
        // explicitly.
        _closingHandler = async (_, args) =>
        {
            // Closing during a live tournament the user has entered
            // asks first, then records the attempt.
            if (IsLiveTournament)
            {
                var tid = _classChallenge?.TournamentId;
                // Only a tournament that the guard records as entered triggers this prompt. Every
                // other case falls through to the unsaved-changes check.
                if (tid != null && TournamentGuard.WasInside(tid))
                {
                    args.Cancel = true;
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        bool quit = await DisplayAlertAsync(
                            "⚠️ الخروج هيتحسب محاولة",
                            "لو قفلت البرنامج من غير ما تسلّم، هتتسجّل عليك محاولة فاشلة أول ما تفتحه تاني.",
                            "قفل وتسجيل المحاولة", "أكمّل التحدي");
                        // Choosing to continue leaves the close cancelled.
                        if (!quit) return;
                        // Progress and work time are stored first. _isDirty is then cleared so
                        // that, if Quit raises Closing again, this handler lets it through.
                        SaveChallengeProgress();
                        BankWorkTime();
                        _isDirty = false;
                        Microsoft.Maui.Controls.Application.Current?.Quit();
                    });
                    return;
                }
            }

            // A page with no unsaved changes closes without asking.
            if (!_isDirty) return;
            args.Cancel = true;
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // The result is matched against the exact option text, so renaming an option means
                // updating its comparison too. Cancelling or dismissing matches neither branch,
                // and the close stays cancelled.
                string result = await DisplayActionSheetAsync(
                    "تغييرات غير محفوظة", "إلغاء", null,
                    "💾 حفظ وإغلاق",
                    "🚪 إغلاق بدون حفظ");

                if (result == "💾 حفظ وإغلاق")
                {
                    if (!await SaveProjectAsync(showToast: false)) return;
                    _isDirty = false;
                    Microsoft.Maui.Controls.Application.Current?.Quit();
                }
                else if (result == "🚪 إغلاق بدون حفظ")
                {
                    _isDirty = false;
                    Microsoft.Maui.Controls.Application.Current?.Quit();
                }
            });
        };

        _appWindow.Closing += _closingHandler;
    }

    /// <summary>
    /// Ctrl is tracked through key down and key up events and stored in _ctrlDown, which the
    /// shortcut switch below reads.
    /// </summary>
    private void OnKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Track the Ctrl key (generic, left or right).
        if (e.Key == Windows.System.VirtualKey.Control
            || e.Key == Windows.System.VirtualKey.LeftControl
            || e.Key == Windows.System.VirtualKey.RightControl)
        { _ctrlDown = true; return; }

        // The focused code editor handles its own shortcuts.
        if (_codeMode && _codeWebFocused) return;

        // Likewise the block editor owns the keyboard while its WebView has focus.
        if (!_codeMode && _useBlockly && (_blockly?.HasFocus ?? false)) return;
        if (NoteEditor.IsFocused) return;

        // Esc: stop annotating (first), or cancel placing the pending part.
        // (handled before the Ctrl check so it works while holding a part)
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            // Escape first ends annotation mode, and only if annotation is off does it cancel a
            // pending part placement.
            if (_annotating) { ToggleAnnotation(); e.Handled = true; return; }
            if (_controller.PendingPlacement != CircuitEngine.Placement.None)
            { _controller.CancelPlacement(); e.Handled = true; return; }
        }
        // Delete: remove the selected code block(s)
        if (e.Key == Windows.System.VirtualKey.Delete && _selectedIds.Count > 0)
        { DeleteSelectedBlock(); e.Handled = true; return; }

        // Undo and redo stop a running simulation before changing the circuit.
        if (_ctrlDown)
        {
            switch (e.Key)
            {
                // Undo/redo the circuit
                case Windows.System.VirtualKey.Z: StopIfRunning(); _controller.UndoCircuit(); e.Handled = true; break;
                case Windows.System.VirtualKey.Y: StopIfRunning(); _controller.RedoCircuit(); e.Handled = true; break;

                // Copy/paste the selected code block
                case Windows.System.VirtualKey.C: CopySelectedBlock(); e.Handled = true; break;
                case Windows.System.VirtualKey.V: PasteBlock();        e.Handled = true; break;
            }
        }
    }

    /// <summary>
    /// Releasing any Ctrl key clears the flag, so later letter keys no longer act as shortcuts.
    /// </summary>
    private void OnKeyUp(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Control
            || e.Key == Windows.System.VirtualKey.LeftControl
            || e.Key == Windows.System.VirtualKey.RightControl)
            _ctrlDown = false;
    }
#endif


    private async void OnSaveProject(object s, EventArgs e) => await SaveProjectAsync();

    // Dialog helpers that never throw: with no window or handler behind the
    // page, or on any error, they log and return the fallback.

    private async Task<string?> SafeDisplayPromptAsync(
        string title, string message, string? initialValue = null, int maxLength = -1,
        Keyboard? keyboard = null, string? fallback = null)
    {
        // Returns the fallback when the page has no window or handler, or when the prompt throws.
        // In MAUI, a maxLength of -1 leaves the input length unlimited.
        try
        {
            if (Window == null || Handler == null) return fallback;
            return await MainThread.InvokeOnMainThreadAsync(() =>
                DisplayPromptAsync(title, message, "OK", "Cancel", null,
                                   maxLength, keyboard ?? Keyboard.Default, initialValue ?? ""));
        }
        catch (Exception ex)
        {
            CrashLogger.Write("SafeDisplayPromptAsync", ex);
            return fallback;
        }
    }

    /// <summary>
    /// Alert with a single button; any failure is logged and swallowed.
    /// </summary>
    private async Task SafeAlertAsync(string title, string message, string cancel)
    {
        try
        {
            if (Window == null || Handler == null) return;
            await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync(title, message, cancel));
        }
        catch (Exception ex)
        {
            CrashLogger.Write("SafeAlertAsync", ex);
        }
    }

    /// <summary>
    /// Two-button version; by default a missing window or an error reads as the cancel answer.
    /// </summary>
    private async Task<bool> SafeAlertAsync(string title, string message, string accept, string cancel, bool fallback = false)
    {
        try
        {
            if (Window == null || Handler == null) return fallback;
            return await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync(title, message, accept, cancel));
        }
        catch (Exception ex)
        {
            CrashLogger.Write("SafeAlertAsync", ex);
            return fallback;
        }
    }

    /// <summary>
    /// Returns false only when the plan limit blocks the save; in that case the page stays dirty,
    /// while the project keeps any name that was just entered.
    /// </summary>
    private async Task<bool> SaveProjectAsync(bool showToast = true)
    {
        // Asks for a name only for an untitled project that has parts. An empty or cancelled
        // answer keeps the default name "مشروع جديد".
        if (_currentProject.Name == "مشروع جديد" && _controller.Components.Count > 0)
        {
            string? name = await SafeDisplayPromptAsync(
                "حفظ المشروع", "اختر اسماً للمشروع:", "مشروعي الجديد", 60, Keyboard.Text);
            if (!string.IsNullOrWhiteSpace(name))
                _currentProject.Name = name.Trim();
        }
        _controller.CaptureCircuit(_currentProject);
        // Block order is normalized before copying, and ToList stores snapshots, so later edits to
        // _blocks or _elseAdded do not change the saved project.
        NormalizeBlockOrder(_blocks);
        _currentProject.CodeBlocks = _blocks.ToList();
        _currentProject.ElseAdded = _elseAdded.ToList();
        _currentProject.CodeText = CodeTextForSave();
        _currentProject.Notes = NoteEditor.Text ?? "";

        var outcome = await ProjectService.Instance.SaveAsync(_currentProject);
        // On a blocked save, the upgrade prompt is shown and the header and clean state are left
        // unchanged.
        if (outcome == ProjectService.SaveOutcome.BlockedByLimit)
        {
            await SubscriptionService.Instance.ShowUpgradePromptAsync(Navigation,
                $"الاشتراك الأساسي يسمح بحفظ {5} مشاريع فقط");
            return false;
        }

        ProjectNameLabel.Text = _currentProject.Name;
        MarkClean();
        if (showToast)
            await ShowToastAsync("✅", "تم الحفظ بنجاح!", "#3FB950", 2200);
        return true;
    }

    private async void OnScreenshotCircuit(object s, EventArgs e)
    {
        // A null capture means the image was not saved.
        if (await CaptureCircuitAsync() == null)
        { await ShowToastAsync("⚠️", "فشل حفظ صورة الدائرة", "#F44336", 2200); return; }

        await ShowToastAsync("📸", "تم حفظ صورة الدائرة!", "#A371F7", 2200);
    }

    // ---------------------------------------------------- Export .ino --
    private void OnExportArduino(object sender, EventArgs e)
    {
        // Flush any in-flight edit first, so a block pasted/typed a moment ago
        // can't be missed because the parse is still debounced.
        FlushPendingParse();
        // In code mode the editor text is exported as it stands.
        _exportedCode = _codeMode ? NormalizeNewlines(_codeText)
            : ArduinoExporter.Export(_blocks, _engine.IsButtonOnGround, false,
                                     CircuitHardware(), CurrentBoard, HasBtModule, MatrixPins);
        // The text is kept in _exportedCode, so copy and save-to-file use exactly what the overlay
        // shows.
        ExportCodeLbl.Text = _exportedCode;
        ExportOverlay.IsVisible = true;
    }

    private void OnExportClose(object sender, EventArgs e)
        => ExportOverlay.IsVisible = false;

    private async void OnExportCopy(object sender, EventArgs e)
    {
        // The button shows a confirmation for 1.5 seconds and then its normal label again.
        await Clipboard.Default.SetTextAsync(_exportedCode);
        ExportCopyBtn.Text = "✅ تم النسخ!";
        await Task.Delay(1500);
        ExportCopyBtn.Text = "📋 نسخ الكود";
    }

    private async void OnExportSaveFile(object sender, EventArgs e)
    {
        try
        {
            // The name is built from local time down to the second, in the yyyyMMdd_HHmmss format,
            // followed by the .ino extension.
            string fileName = $"ArdSim_sketch_{DateTime.Now:yyyyMMdd_HHmmss}{ExportExt}";
            // A null result from the file saver is treated as a user cancel; any exception shows
            // the failure toast.
            if (await FileSaverService.SaveTextFileAsync(_exportedCode, fileName) != null)
                await ShowToastAsync("💾", "تم حفظ الملف بنجاح!", "#1F6FEB", 2200);
            else
                await ShowToastAsync("ℹ️", "تم الإلغاء", "#4A6080", 2200);
        }
        catch { await ShowToastAsync("⚠️", "فشل حفظ الملف", "#F44336", 2200); }
    }
}
