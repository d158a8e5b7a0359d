/*
 * Connects this page's controls to the shared `_controller` and `_engine`. It covers a
 * literal-or-variable editor for code blocks, annotation mode with its tool and colour buttons,
 * circuit undo/redo, a pin-name tooltip, an oscilloscope panel fed by pin events, a serial
 * monitor, and an on-screen gamepad whose state goes out as serial text. State shared across
 * handlers lives in page fields: `_annotating`, `_selectedColorBorder`, the panel open and
 * animating flags, `_oscWatch` for sample timestamps, and the `_mp*` gamepad values. Callbacks for
 * pins, serial data and pin touches post their view changes through MainThread before touching any
 * control.
 */
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Builds a number numeric stepper + a hidden variable name entry for an expression block.
    /// The toggle switch between them controls which one is visible and what gets evaluated.
    /// </summary>
    private (View numView, View varView, Switch toggle) ValueOrVarControls(
        Engine.CodeBlock block, int initialValue, Action<int> onLiteralChanged, string bgColor, bool allowNegative = false)
    {
        // Both the numeric control and the variable entry are always built, so the switch only
        // flips visibility and never rebuilds views; the literal value reaches the block only
        // through the `onLiteralChanged` callback.
        var numView = NumberEntry(initialValue, onLiteralChanged, bgColor, allowNegative);

        // The purple pill wraps the variable entry and is the view returned as `varView`, so its
        // `IsVisible` is what the switch toggles.
        var varBorder = new Border
        {
            Padding = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#2A1840"),   // solid purple-dark — distinctly different from blue numeric pill
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 6 }
        };
        // The entry starts with the block's stored variable name, so reopening a block shows what
        // was typed before.
        var varEntry = new Entry
        {
            Text = block.ValueVariableName,
            TextColor = Color.FromArgb("#BB86FC"),
            FontSize = BlkFont,
            Placeholder = "var",
            PlaceholderColor = Helpers.Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent,
            HorizontalTextAlignment = TextAlignment.Center
        };
        // Every keystroke writes the name straight onto the block and reports a code change; there
        // is no separate commit step.
        varEntry.TextChanged += (_, e) =>
        {
            // Only a null text falls back to "myVar"; an emptied entry stores an empty string.
            block.ValueVariableName = e.NewTextValue ?? "myVar";
            NotifyCodeModified();
        };
        varBorder.Content = varEntry;

        // Initial visibility mirrors the block's flag so exactly one of the two views is shown.
        numView.IsVisible = !block.UseVariableForValue;
        varBorder.IsVisible = block.UseVariableForValue;

        // Tiny toggle switch
        var toggle = new Switch
        {
            IsToggled = block.UseVariableForValue,
            OnColor = Color.FromArgb("#BB86FC"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            ScaleX = 0.7,
            ScaleY = 0.7
        };
        // The switch is the only writer of `UseVariableForValue` here; it stores the flag on the
        // block first, then swaps which view is visible and marks the code modified.
        toggle.Toggled += (_, e) =>
        {
            block.UseVariableForValue = e.Value;
            numView.IsVisible  = !e.Value;
            varBorder.IsVisible = e.Value;
            NotifyCodeModified();
        };

        // Nothing is added to a layout here; the caller must place all three views, or the switch
        // and the hidden view never appear.
        return (numView, varBorder, toggle);
    }

    // ── Annotation ────────────────────────────────────────────────────────────

    private void OnToggleAnnotation(object s, TappedEventArgs e) => ToggleAnnotation();

    /// <summary>
    /// Entering annotation mode highlights the annotation button, dims the Select and Wire tools
    /// and restores the swatch border. Leaving it switches back to Select mode, turns text mode
    /// off, un-highlights the eraser and text buttons, and hides the swatch border.
    /// </summary>
    private void ToggleAnnotation()
    {
        _annotating = !_annotating;
        if (_annotating)
        {
            _controller.SetMode(Canvas.InteractionMode.Annotate);
            AnnotBtn.BackgroundColor   = Color.FromArgb("#1565C0");
            ToolSelect.BackgroundColor = Helpers.Theme.BoardRaised;
            ToolWire.BackgroundColor   = Helpers.Theme.BoardRaised;
            ApplyColorBorderSelection();
        }
        else
        {
            _controller.SetMode(Canvas.InteractionMode.Select);
            _controller.Annotation.IsTextMode = false;
            AnnotBtn.BackgroundColor    = Helpers.Theme.BoardRaised;
            EraserBtn.BackgroundColor   = Helpers.Theme.BoardRaised;
            TextAnnotBtn.BackgroundColor = Helpers.Theme.BoardRaised;
            ToolSelect.BackgroundColor  = Color.FromArgb("#1565C0");
            ClearColorBorderSelection();
        }
    }

    /// <summary>
    /// The eraser state is read back from the controller rather than a local flag, so the button
    /// colour follows whatever the controller currently holds.
    /// </summary>
    private void OnAnnotEraser(object s, TappedEventArgs e)
    {
        bool next = !_controller.Annotation.IsErasing;
        _controller.SetAnnotationEraser(next);
        // Eraser highlights amber-tinted so it reads distinct from the draw-color border
        EraserBtn.BackgroundColor = next
            ? Color.FromArgb("#4A3800")
            : Helpers.Theme.BoardRaised;
    }

    /// <summary>
    /// Choosing a colour un-highlights the eraser button and moves the white border to the tapped
    /// swatch.
    /// </summary>
    private void SetAnnotColor(Color c, Border colorBtn)
    {
        _controller.SetAnnotationColor(c);
        EraserBtn.BackgroundColor = Helpers.Theme.BoardRaised;
        SetSelectedColorBorder(colorBtn);
    }

    private void OnAnnotColorYellow(object s, TappedEventArgs e) => SetAnnotColor(Colors.Yellow, AnnotColorYellow);
    private void OnAnnotColorWhite (object s, TappedEventArgs e) => SetAnnotColor(Helpers.Theme.Silkscreen, AnnotColorWhite);
    private void OnAnnotColorRed   (object s, TappedEventArgs e) => SetAnnotColor(Color.FromArgb("#FF4444"), AnnotColorRed);
    private void OnAnnotColorGreen (object s, TappedEventArgs e) => SetAnnotColor(Color.FromArgb("#44FF88"), AnnotColorGreen);
    private void OnAnnotColorCyan  (object s, TappedEventArgs e) => SetAnnotColor(Color.FromArgb("#44AAFF"), AnnotColorCyan);

    /// <summary>
    /// Only one swatch carries a border at a time: the previous one drops to thickness 0 before the
    /// new one gets a 2.5 white stroke.
    /// </summary>
    private void SetSelectedColorBorder(Border border)
    {
        if (_selectedColorBorder is not null)
            _selectedColorBorder.StrokeThickness = 0;
        _selectedColorBorder = border;
        border.StrokeThickness = 2.5;
        border.Stroke = Colors.White;
    }

    /// <summary>Restores the white border on whichever color swatch is active.</summary>
    private void ApplyColorBorderSelection()
    {
        // When no swatch has been chosen yet, yellow becomes the default selection.
        if (_selectedColorBorder is null)
        {
            SetSelectedColorBorder(AnnotColorYellow);
            return;
        }
        _selectedColorBorder.StrokeThickness = 2.5;
        _selectedColorBorder.Stroke = Colors.White;
    }

    /// <summary>Removes the white border highlight from the active color swatch.</summary>
    private void ClearColorBorderSelection()
    {
        // Only the stroke is hidden, so `ApplyColorBorderSelection` can show the same swatch again
        // when annotation mode is re-entered.
        if (_selectedColorBorder is not null)
            _selectedColorBorder.StrokeThickness = 0;
        // Keep _selectedColorBorder reference so we can re-restore the border later
    }

    private void OnAnnotUndo (object s, TappedEventArgs e) => _controller.UndoAnnotation();
    private void OnAnnotClear(object s, TappedEventArgs e) => _controller.ClearAnnotations();

    // ── Circuit undo / redo ────────────────────────────────────────────────────

    /// <summary>Stops the simulation if it is currently running (required before structural changes).</summary>
    private void StopIfRunning()
    {
        // This does nothing when no simulation is running. Otherwise it cancels the run token,
        // stops the controller, clears `_running`, and resets the run button and mascot.
        if (!_running) return;
        _cts?.Cancel();
        _controller.Stop();
        _running = false;
        SetRunningUI(false);
        SetMascotSimRunning(false); // sim stopped via undo/redo
    }

    private void OnCircuitUndo(object s, TappedEventArgs e)
    {
        StopIfRunning();
        _controller.UndoCircuit();
    }

    private void OnCircuitRedo(object s, TappedEventArgs e)
    {
        StopIfRunning();
        _controller.RedoCircuit();
    }

    /// <summary>
    /// The floating overlay button performs the same undo as the toolbar; the overlay has no redo.
    /// </summary>
    private void OnFloatUndo(object? s, EventArgs e)
    {
        StopIfRunning();
        _controller.UndoCircuit();
    }

    private void UpdateUndoRedoButtons()
    {
        // Undo availability is read from the controller when the posted action runs, so the
        // buttons reflect the history at that moment.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            bool undo = _controller.CanUndoCircuit;
            bool redo = _controller.CanRedoCircuit;
            // Source palette icon row
            ToolUndo.Opacity  = undo ? 1.0 : 0.35;
            // Unavailable actions are both disabled and dimmed: toolbar icons to 0.35 opacity, the
            // floating button to 0.4.
            ToolUndo.IsEnabled = undo;
            ToolRedo.Opacity  = redo ? 1.0 : 0.35;
            ToolRedo.IsEnabled = redo;
            // Floating overlay
            FloatUndoBtn.Opacity  = undo ? 1.0 : 0.4;
            FloatUndoBtn.IsEnabled = undo;
        });
    }

    /// <summary>
    /// This enters annotation mode much like `ToggleAnnotation` does, but leaves the annotation
    /// button un-highlighted so that only the text button appears active.
    /// </summary>
    private void OnAnnotText(object s, TappedEventArgs e)
    {
        // Ensure annotation mode is active
        if (!_annotating)
        {
            _annotating = true;
            _controller.SetMode(Canvas.InteractionMode.Annotate);
            AnnotBtn.BackgroundColor    = Helpers.Theme.BoardRaised;
            ToolSelect.BackgroundColor  = Helpers.Theme.BoardRaised;
            ToolWire.BackgroundColor    = Helpers.Theme.BoardRaised;
            ApplyColorBorderSelection();
        }

        // Text mode and erasing are set directly on the annotation state, so selecting text always
        // turns the eraser off.
        _controller.Annotation.IsTextMode = true;
        _controller.Annotation.IsErasing  = false;

        // Highlight the text button; clear eraser highlight
        TextAnnotBtn.BackgroundColor = Color.FromArgb("#1565C0");
        EraserBtn.BackgroundColor    = Helpers.Theme.BoardRaised;
    }

    // ── Pin selection tooltip ──────────────────────────────────────────────

    private void OnCanvasPinTouched(string? pinName, float screenX, float screenY)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // A null pin name means the touch ended or missed a pin, so the tooltip is hidden.
            if (pinName is null)
            {
                PinTooltip.IsVisible = false;
                return;
            }

            PinTooltipLabel.Text      = pinName;
            PinTooltip.IsVisible      = true;

            // Measure tooltip size, then position it above the pin
            PinTooltip.Measure(double.PositiveInfinity, double.PositiveInfinity);
            double tw = PinTooltip.DesiredSize.Width;
            double th = PinTooltip.DesiredSize.Height;
            if (tw <= 0) tw = 64;
            if (th <= 0) th = 30;

            // Canvas bounds guard — keep tooltip inside the visible canvas area
            double canvasW = CircuitCanvas.Width;
            double canvasH = CircuitCanvas.Height;

            // The tooltip is centred on the pin and sits 22 above it. For example, with a 30-high
            // tooltip and screenY 100, ty = 100 − 30 − 22 = 48.
            double tx = screenX - tw / 2;
            double ty = screenY - th - 22;

            // If too close to the top of the canvas, flip below the pin
            if (ty < 4) ty = screenY + 40f; // 40 px below: outside finger footprint

            // Clamp so it stays within the canvas bounds
            if (canvasW > 0) tx = Math.Clamp(tx, 4, Math.Max(4, canvasW - tw - 4));
            // A width or height of 0 or less (not yet laid out) skips clamping on that axis.
            if (canvasH > 0) ty = Math.Clamp(ty, 4, Math.Max(4, canvasH - th - 4));

            PinTooltip.TranslationX = tx;
            PinTooltip.TranslationY = ty;
        });
    }

    /// <summary>
    /// The text button is un-highlighted before the prompt opens. Cancelled or blank input adds
    /// nothing, and the accepted text is trimmed and limited to 200 characters.
    /// </summary>
    private async void OnTextPlacementRequested(float x, float y)
    {
        TextAnnotBtn.BackgroundColor = Helpers.Theme.BoardRaised;
        var text = await SafeDisplayPromptAsync(
            "📝 Add Text", "Enter annotation text:", maxLength: 200, keyboard: Keyboard.Text);
        if (string.IsNullOrWhiteSpace(text)) return;
        _controller.AddAnnotationText(x, y, text.Trim());
    }

    // ── Oscilloscope ──────────────────────────────────────────────────────────

    private async void OnToggleOscilloscope(object? s, EventArgs e)
    {
        // `_oscPanelAnimating` ignores taps while a slide is in progress, so the open flag and the
        // panel position cannot diverge.
        if (_oscPanelAnimating) return;
        _oscPanelAnimating = true;
        _oscPanelOpen = !_oscPanelOpen;
        OscPanel.IsVisible = true;
        OscBtn.BorderColor = _oscPanelOpen ? Color.FromArgb("#58A6FF") : Helpers.Theme.TraceLine;
        // Opening slides the panel to 0 and closing slides it 260 down, both over 280 ms; the
        // panel is hidden only after the closing slide finishes.
        await OscPanel.TranslateToAsync(0, _oscPanelOpen ? 0 : 260, 280, Easing.CubicOut);
        if (!_oscPanelOpen) OscPanel.IsVisible = false;
        _oscPanelAnimating = false;
    }

    private void OnCloseOscilloscope(object? s, EventArgs e)
    {
        // The toggle runs only when the panel is open, so a close request never opens a closed
        // panel.
        if (_oscPanelOpen) OnToggleOscilloscope(s, EventArgs.Empty);
    }

    private void OnOscZoomIn(object? s, EventArgs e)
    {
        // After zooming, the time-window label is refreshed from the drawable and the view is
        // redrawn.
        _oscDrawable.ZoomIn();
        OscTimeWindowLbl.Text = _oscDrawable.ZoomLabel;
        OscView.Invalidate();
    }

    private void OnOscZoomOut(object? s, EventArgs e)
    {
        _oscDrawable.ZoomOut();
        OscTimeWindowLbl.Text = _oscDrawable.ZoomLabel;
        OscView.Invalidate();
    }

    private void OnOscClear(object? s, EventArgs e)
    {
        // Restarting the stopwatch together with resetting the drawable at 0 keeps new sample
        // timestamps on the same time base as the cleared plot.
        _oscWatch.Restart();
        _oscDrawable.Reset(0L);
        OscView.Invalidate();
    }

    private void BuildOscPinButtons()
    {
        // The row is cleared first so repeated calls do not duplicate buttons.
        OscPinRow.Children.Clear();
        // All selectable pins: digital pins followed by readable analog pins
        foreach (var pin in Models.Components.ArduinoUno.DigitalPinNames.Concat(ReadableAnalogPins))
        {
            var capturedPin = pin; // capture for closure
            var btn = new Border
            {
                Padding = new Thickness(8, 4),
                BackgroundColor = Helpers.Theme.BoardRaised,
                StrokeThickness = 1,
                Stroke = Helpers.Theme.TraceLine,
                StrokeShape = new RoundRectangle { CornerRadius = 6 }
            };
            var lbl = new Label
            {
                Text = pin,
                TextColor = Helpers.Theme.SilkscreenDim,
                FontSize = 10,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };
            btn.Content = lbl;
            // Each tap passes its own pin, border and label, so a button restyles only itself.
            btn.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => ToggleOscPin(capturedPin, btn, lbl))
            });
            OscPinRow.Children.Add(btn);
        }
    }

    private void ToggleOscPin(string pin, Border btn, Label lbl)
    {
        // The drawable holds the selection. A non-null `PinColor` marks the pin as active, and
        // that colour is used for both the button stroke and its text.
        _oscDrawable.TogglePin(pin);
        var col = _oscDrawable.PinColor(pin);
        bool active = col is not null;
        btn.BackgroundColor = active ? Color.FromArgb("#0D1F3A") : Helpers.Theme.BoardRaised;
        btn.Stroke = active ? col! : Helpers.Theme.TraceLine;
        lbl.TextColor = active ? col! : Helpers.Theme.SilkscreenDim;
        OscView.Invalidate();
    }

    // ── Wire to Arduino pin state changes → oscilloscope ─────────────────────

    private void OnArduinoPinStateChanged(string pinName, Models.PinState state)
    {
        // Samples are recorded only for selected pins but are recorded even while the panel is
        // closed; a redraw is posted to the main thread only when the panel is open.
        if (!_oscDrawable.IsPinActive(pinName)) return;
        long ms = _oscWatch.ElapsedMilliseconds;
        // Any state other than High is recorded as low.
        bool high = state == Models.PinState.High;
        _oscDrawable.AddSample(pinName, high, ms);
        if (_oscPanelOpen)
            MainThread.BeginInvokeOnMainThread(() => OscView.Invalidate());
    }

    private void OnAnalogPinRead(string pinName, int value)
    {
        // Analog reads follow the same path as digital changes, passing the raw value with a
        // timestamp from the shared stopwatch.
        if (!_oscDrawable.IsPinActive(pinName)) return;
        long ms = _oscWatch.ElapsedMilliseconds;
        _oscDrawable.AddAnalogSample(pinName, value, ms);
        if (_oscPanelOpen)
            MainThread.BeginInvokeOnMainThread(() => OscView.Invalidate());
    }

    // ── Serial monitor ─────────────────────────────────────────────────────────

    private async void OnToggleSerialMonitor(object? s, EventArgs e)
    {
        // The serial panel has its own `_panelAnimating` guard, separate from the oscilloscope's,
        // so both panels can animate at once.
        if (_panelAnimating) return;
        _panelAnimating = true;
        _serialPanelOpen = !_serialPanelOpen;

        if (_serialPanelOpen)
        {
            SerialMonitorPanel.IsVisible = true;
            SerialBtn.BackgroundColor = Color.FromArgb("#1565C0");
            await SerialMonitorPanel.TranslateToAsync(0, 0, 270, Easing.CubicOut);
        }
        else
        {
            SerialBtn.BackgroundColor = Helpers.Theme.BoardRaised;
            // Closing slides the panel 280 down over 210 ms and hides it afterwards; opening
            // returns it to 0 over 270 ms.
            await SerialMonitorPanel.TranslateToAsync(0, 280, 210, Easing.CubicIn);
            SerialMonitorPanel.IsVisible = false;
        }
        _panelAnimating = false;
    }

    private void OnSerialDataReceived(string text)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Received text is appended to one accumulated string that replaces the label text
            // each time. Scrolling to `double.MaxValue` keeps the newest output in view.
            _serialOutputText += text;
            SerialOutputLabel.Text = _serialOutputText;
            await SerialOutputScroll.ScrollToAsync(0, double.MaxValue, false);
        });
    }

    private void OnSerialClear(object? s, EventArgs e)
    {
        _serialOutputText = "";
        SerialOutputLabel.Text = "";
        // Clearing also empties the engine's pending serial input, not just the on-screen text.
        _engine.ClearSerialInput(); // clear stale Serial.available() buffer too
    }

    private void OnSerialSend(object? s, EventArgs e)
    {
        // Input is trimmed and empty input is ignored. After sending, the entry is cleared and the
        // line is echoed with a "> " prefix through the same display path as received data.
        var input = SerialInputEntry.Text?.Trim();
        if (string.IsNullOrEmpty(input)) return;
        _engine.SendSerialInput(input);
        SerialInputEntry.Text = "";
        OnSerialDataReceived($"> {input}\n");
    }

    // ── Portable gamepad (sent over serial) ───────────────────────────────────

    private void OnToggleGamepadTester(object? s, EventArgs e)
    {
        // The gamepad panel just shows or hides, with no animation or re-entry guard.
        _gamepadPanelOpen = !_gamepadPanelOpen;
        GamepadTestPanel.IsVisible = _gamepadPanelOpen;
        GamepadBtn.BackgroundColor = _gamepadPanelOpen ? Color.FromArgb("#1565C0") : Helpers.Theme.BoardRaised;
    }

    private void OnMpStickModeTapped(object? s, EventArgs e) => SetMpDriveMode(arrows: false);
    private void OnMpArrowsModeTapped(object? s, EventArgs e) => SetMpDriveMode(arrows: true);

    private void SetMpDriveMode(bool arrows)
    {
        // Re-selecting the current mode does nothing. A real switch zeroes every direction and
        // stick value, recentres the thumb, and sends the neutral state so no stale input stays
        // held.
        if (_mpArrowsMode == arrows) return;
        _mpArrowsMode = arrows;
        _mpUp = _mpDown = _mpLeft = _mpRight = 0;
        _mpStickX = _mpStickY = 0;
        MpStickThumb.TranslationX = 0;
        MpStickThumb.TranslationY = 0;
        MpStickPad.IsVisible = !arrows;
        MpDpadPad.IsVisible  = arrows;
        MpStickModeBtn.BackgroundColor = arrows ? Colors.Transparent : Color.FromArgb("#1565C0");
        MpArrowsModeBtn.BackgroundColor = arrows ? Color.FromArgb("#1565C0") : Colors.Transparent;
        SendMpGamepadState();
    }

    private void RecomputeMpDpadAxes()
    {
        // Each held direction adds ±100, with up as positive Y, and opposite directions cancel.
        // For example, Up+Right gives (100, 100), and Left+Right gives X = 0.
        int x = 0, y = 0;
        if (_mpLeft == 1)  x -= 100;
        if (_mpRight == 1) x += 100;
        if (_mpUp == 1)    y += 100;
        if (_mpDown == 1)  y -= 100;
        _mpStickX = x;
        _mpStickY = y;
        SendMpGamepadState();
    }

    private void OnMpUpPressed(object? s, EventArgs e)    { _mpUp = 1;    RecomputeMpDpadAxes(); }
    private void OnMpUpReleased(object? s, EventArgs e)   { _mpUp = 0;    RecomputeMpDpadAxes(); }
    private void OnMpDownPressed(object? s, EventArgs e)  { _mpDown = 1;  RecomputeMpDpadAxes(); }
    private void OnMpDownReleased(object? s, EventArgs e) { _mpDown = 0;  RecomputeMpDpadAxes(); }
    private void OnMpLeftPressed(object? s, EventArgs e)  { _mpLeft = 1;  RecomputeMpDpadAxes(); }
    private void OnMpLeftReleased(object? s, EventArgs e) { _mpLeft = 0;  RecomputeMpDpadAxes(); }
    private void OnMpRightPressed(object? s, EventArgs e) { _mpRight = 1; RecomputeMpDpadAxes(); }
    private void OnMpRightReleased(object? s, EventArgs e){ _mpRight = 0; RecomputeMpDpadAxes(); }

    /// <summary>
    /// Face, Start and Select buttons are 1 while held and 0 on release, and each change is sent
    /// immediately.
    /// </summary>
    private void OnMpTrianglePressed(object? s, EventArgs e)  { _mpTriangle = 1; SendMpGamepadState(); }
    private void OnMpTriangleReleased(object? s, EventArgs e) { _mpTriangle = 0; SendMpGamepadState(); }
    private void OnMpCirclePressed(object? s, EventArgs e)    { _mpCircle = 1;   SendMpGamepadState(); }
    private void OnMpCircleReleased(object? s, EventArgs e)   { _mpCircle = 0;   SendMpGamepadState(); }
    private void OnMpCrossPressed(object? s, EventArgs e)     { _mpCross = 1;    SendMpGamepadState(); }
    private void OnMpCrossReleased(object? s, EventArgs e)    { _mpCross = 0;    SendMpGamepadState(); }
    private void OnMpSquarePressed(object? s, EventArgs e)    { _mpSquare = 1;   SendMpGamepadState(); }
    private void OnMpSquareReleased(object? s, EventArgs e)   { _mpSquare = 0;   SendMpGamepadState(); }
    private void OnMpStartPressed(object? s, EventArgs e)     { _mpStart = 1;    SendMpGamepadState(); }
    private void OnMpStartReleased(object? s, EventArgs e)    { _mpStart = 0;    SendMpGamepadState(); }
    private void OnMpSelectPressed(object? s, EventArgs e)    { _mpSelect = 1;   SendMpGamepadState(); }
    private void OnMpSelectReleased(object? s, EventArgs e)   { _mpSelect = 0;   SendMpGamepadState(); }

    private void OnMpStickPanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Running:
            {
                double px = e.TotalX;
                double py = e.TotalY;
                double dist = Math.Sqrt(px * px + py * py);
                // A drag beyond the radius is scaled back along the same direction, so the thumb
                // stops at the ring edge.
                if (dist > MpStickMaxRadius)
                {
                    px = px / dist * MpStickMaxRadius;
                    py = py / dist * MpStickMaxRadius;
                }
                MpStickThumb.TranslationX = px;
                MpStickThumb.TranslationY = py;
                // Axes run from −100 to 100, and Y is negated because screen Y grows downward. For
                // example, a thumb at half radius straight up gives X 0, Y 50.
                _mpStickX =  (int)Math.Round(px / MpStickMaxRadius * 100);
                _mpStickY = (int)Math.Round(-py / MpStickMaxRadius * 100);
                // Directions register only beyond 30 of 100, so small drags near the centre leave
                // them all off.
                _mpUp    = _mpStickY > 30  ? 1 : 0;
                _mpDown  = _mpStickY < -30 ? 1 : 0;
                _mpLeft  = _mpStickX < -30  ? 1 : 0;
                _mpRight = _mpStickX > 30  ? 1 : 0;
                SendMpGamepadState();
                break;
            }
            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                // On release or cancel the thumb springs back over 150 ms while the state is
                // zeroed and sent.
                MpStickThumb.TranslateTo(0, 0, 150, Easing.SpringOut);
                _mpStickX = _mpStickY = 0;
                _mpUp = _mpDown = _mpLeft = _mpRight = 0;
                SendMpGamepadState();
                break;
        }
    }

    /// <summary>Sends the current gamepad state to the simulated board over serial.</summary>
    private void SendMpGamepadState()
    {
        // Fields go out in the fixed order Up, Left, Right, Down, Triangle, Circle, Cross, Square,
        // Start, Select, then stick X and Y. Buttons are 0 or 1 and the axes run from −100 to 100.
        // A full line is sent on every change, including each pan update.
        var payload = $"GP,{_mpUp},{_mpLeft},{_mpRight},{_mpDown},{_mpTriangle},{_mpCircle},{_mpCross},{_mpSquare},{_mpStart},{_mpSelect},{_mpStickX},{_mpStickY}";
        _engine.SendSerialInput(payload);
    }
}
