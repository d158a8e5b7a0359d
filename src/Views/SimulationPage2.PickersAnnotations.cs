/*
 * Builds the block editor's small input widgets (digital pin, HIGH/LOW state, number, and
 * literal-or-variable pair), each writing its edits straight into a CodeBlock and then calling
 * NotifyCodeModified. Variable pickers register a refill delegate in _varPickerRefills so one call
 * can rebuild them all when the set of defined names changes. The rest of the code routes toolbar
 * taps to _controller: annotation mode, pen colours and eraser, circuit undo/redo (always stopping
 * a running simulation first), and text placement. It also positions the pin tooltip inside the
 * canvas and drives the sliding oscilloscope panel and its per-pin trace buttons.
 */
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
#if WINDOWS
using Windows.UI.ViewManagement;
#endif

namespace CylaRex.Views;

using Rect = Microsoft.Maui.Graphics.Rect;
using Color = Microsoft.Maui.Graphics.Color;


public partial class SimulationPage2 : ContentPage
{
    // ── Variable picker helpers ───────────────────────────────────────────────

    /// <summary>Yields a block and all descendants (Children + ElseIf + Else) recursively.</summary>
    private static IEnumerable<CodeBlock> AllBlocks(List<CodeBlock> blocks)
    {
        // Walks depth-first in pre-order: the block itself, then its Children subtree, then each
        // ElseIf branch with everything nested under it, then the Else subtree. Recursion depth
        // equals block nesting depth.
        foreach (var b in blocks) { yield return b; foreach (var d in AllBlocks(b.Children)) yield return d; foreach (var d in AllBlocks(b.ElseIfBranches)) yield return d; foreach (var d in AllBlocks(b.ElseChildren)) yield return d; }
    }

    /// <summary>All unique variable names defined by the variable and analog-read blocks.</summary>
    private IEnumerable<string> GetDefinedVariableNames() =>
        AllBlocks(_blocks)
            .Where(b => b.BlockType is CodeBlockType.SetVariable or CodeBlockType.ChangeVariable or CodeBlockType.AnalogRead)
            .Select(b => b.VariableName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct();

    /// <summary>Refills every active variable Picker with the current set of defined names.</summary>
    private void RefillVariablePickers() { foreach (var fill in _varPickerRefills) fill(); }

    /// <summary>
    /// Fills a Picker with <paramref name="pins"/>, keeps it in sync with <paramref name="current"/>/<paramref name="onPick"/>
    /// and registers it for later refills.
    /// </summary>
    private void BindVariablePicker(Picker pk, IReadOnlyList<string> pins, Func<string> current, Action<string> onPick, Func<string, string>? label = null)
    {
        // Runs parallel to pk.Items: item i shows label(values[i]), and the change handler reads
        // values rather than the display text, so labels may differ from the names stored on the
        // block.
        var values = new List<string>();
        // Clearing Items and setting SelectedIndex both raise SelectedIndexChanged. Without this
        // flag a rebuild would call onPick with whatever index it restored, overwriting the
        // block's value and raising NotifyCodeModified.
        bool filling = false; // re-entrancy guard while the list rebuilds

        // Rebuild just this picker's items, leaving its current selection untouched (used on list/scope changes).
        void Fill()
        {
            filling = true;
            try
            {
                // Read before Clear, because clearing the items drops the selection to -1. The
                // selection is restored by name, not by position.
                var savedIdx = pk.SelectedIndex;
                var savedName = savedIdx >= 0 && savedIdx < values.Count ? values[savedIdx] : null;
                pk.Items.Clear();
                values.Clear();
                foreach (var pin in pins) { var s = label?.Invoke(pin) ?? pin; pk.Items.Add(s); values.Add(pin); }
                // Restore the user's selection if it's still in the list
                var restoredIdx = savedName == null ? -1 : values.IndexOf(savedName);
                if (restoredIdx >= 0 && savedName == current()) { pk.SelectedIndex = restoredIdx; return; }
                // Otherwise sync to the block's bound value
                var cur = current();
                // If the bound name is missing, item 0 is shown, but onPick is not called because
                // filling is still true. The block keeps its old name. For example, cur "temp"
                // with list ["a","b"] gives idx -1, so index 0 is selected and the background
                // turns dark red.
                var idx = values.IndexOf(cur);
                pk.SelectedIndex = idx >= 0 ? idx : 0;
                // Mark unmatched values so a broken reference is visible
                pk.BackgroundColor = string.IsNullOrWhiteSpace(cur) || idx >= 0
                    ? Colors.Transparent
                    : Color.FromArgb("#591111");
            }
            finally { filling = false; }
        }
        // Filled before the handler is attached, so building the picker never writes back to the
        // block.
        Fill();
        pk.SelectedIndexChanged += (_, _) =>
        {
            // Guards against the -1 index left by Clear and against events raised during a refill.
            if (filling || pk.SelectedIndex < 0 || pk.SelectedIndex >= values.Count) return;
            onPick(values[pk.SelectedIndex]);
            pk.BackgroundColor = Colors.Transparent; // a real pick clears any invalid-reference marking
            NotifyCodeModified();
        };
        // Fill captures pk, pins and label, so a later refill re-reads the same pins list object
        // and only changes the items if that list's contents have changed.
        _varPickerRefills.Add(Fill);
    }

    // ── List helpers ──────────────────────────────────────────────────────────

    /// <summary>Finds the list that contains <paramref name="block"/>.</summary>
    private List<CodeBlock>? FindParentList(CodeBlock block)
    {
        // Top-level blocks are checked first. After that, every descendant's three child lists are
        // scanned and the first list that holds the block is returned. Null means the block is not
        // in the tree.
        if (_blocks.Contains(block)) return _blocks;
        foreach (var b in AllBlocks(_blocks))
        {
            if (b.Children.Contains(block)) return b.Children;
            if (b.ElseIfBranches.Contains(block)) return b.ElseIfBranches;
            if (b.ElseChildren.Contains(block)) return b.ElseChildren;
        }
        return null;
    }

    // ── Reusable pin / value widget helpers ───────────────────────────────────

    private View PinPicker(CodeBlock block, Func<CodeBlock, string> getter, Action<CodeBlock, string> setter)
    {
        var frame = new Border { BackgroundColor = Color.FromArgb("#1565C0"), Padding = new Thickness(4, 0), StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }, StrokeThickness = 0 };
        var pk = new Picker { TextColor = Colors.White, FontSize = BlkFont, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.Fill };
        // Items are the board's digital pins in array order, so the index found below lines up
        // with Items.
        foreach (var p in BoardDigitalPins) pk.Items.Add(p);
        var idx = Array.IndexOf(BoardDigitalPins, getter(block));
        // An unknown pin shows item 0 but is not written back until the user picks. The handler is
        // attached afterwards so this initial selection raises nothing.
        pk.SelectedIndex = idx >= 0 ? idx : 0;
        // NotifyCodeModified fires on every change event, even when SelectedItem is not a string
        // and the setter is skipped.
        pk.SelectedIndexChanged += (_, _) => { if (pk.SelectedItem is string p) setter(block, p); NotifyCodeModified(); };
        frame.Content = pk;
        return frame;
    }

    private View StatePicker(CodeBlock block, Func<CodeBlock, PinState> getter, Action<CodeBlock, PinState> setter)
    {
        var frame = new Border { BackgroundColor = Color.FromArgb("#7A3800"), Padding = new Thickness(4, 0), StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }, StrokeThickness = 0 };
        var pk = new Picker { TextColor = Colors.White, FontSize = BlkFont, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.Fill };
        pk.Items.Add("HIGH"); pk.Items.Add("LOW");
        // Any state other than High displays as LOW (index 1). Index 0 is HIGH, matching the
        // mapping in the handler below.
        pk.SelectedIndex = getter(block) != PinState.High ? 1 : 0;
        pk.SelectedIndexChanged += (_, _) => { setter(block, pk.SelectedIndex == 0 ? PinState.High : PinState.Low); NotifyCodeModified(); };
        frame.Content = pk;
        return frame;
    }

    private View NumberEntry(int initialValue, Action<int> onChanged, string bgColor, bool allowNegative = false)
    {
        var frame = new Border { BackgroundColor = Color.FromArgb(bgColor), Padding = new Thickness(4, 0), StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }, StrokeThickness = 0 };
        var entry = new Entry { Text = initialValue.ToString(), TextColor = Colors.White, FontSize = BlkFont, Keyboard = Keyboard.Numeric, BackgroundColor = Colors.Transparent, HorizontalTextAlignment = TextAlignment.Center };
        entry.ClearButtonVisibility        = ClearButtonVisibility.Never;
        // The native WinUI TextBox exists only once the handler attaches. Its minimum width is
        // then cleared and its side padding cut to 2 so the field can shrink to fit the block.
#if WINDOWS
        entry.HandlerChanged += (_, _) => { if (entry.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox tb) { tb.MinWidth = 0; tb.Padding = new Microsoft.UI.Xaml.Thickness(2, tb.Padding.Top, 2, tb.Padding.Bottom); } };
#endif
        entry.TextChanged += (_, e) =>
        {
            // Text that fails to parse (empty, a lone "-", letters, or beyond the int range) is
            // ignored, and the block keeps its last valid value. With allowNegative false, typing
            // "-5" is ignored at both "-" and "-5".
            if (int.TryParse(e.NewTextValue, out var v) && (allowNegative || v >= 0))
            { onChanged(v); NotifyCodeModified(); }
        };
        // Non-negative entries get no sign toggle, just the bare entry inside the frame.
        if (!allowNegative) { frame.Content = entry; return frame; }
        var toggle = new Label { Text = "±", TextColor = Color.FromArgb("#E3B341"), FontSize = BlkFont, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, WidthRequest = 16 };
        var tap = new TapGestureRecognizer();
        // Negates by rewriting Text, which raises TextChanged, so the new value goes through the
        // same parse and callback path. For example, "12" becomes "-12".
        tap.Tapped += (_, _) => { if (int.TryParse(entry.Text, out var cur)) entry.Text = (-cur).ToString(); };
        toggle.GestureRecognizers.Add(tap);
        // The Auto column fits the 16-wide ± label, and the Star column gives the entry the
        // remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 0 };
        grid.Add(toggle, 0, 0);
        grid.Add(entry, 1, 0);
        frame.Content = grid;
        return frame;
    }
    
    private (View numView, View varView, Switch toggle) ValueOrVarControls(
        CodeBlock block, int initialValue, Action<int> onLiteralChanged, string bgColor, bool allowNegative = false)
    {
        // Both the literal view and the variable view are always built, and only their visibility
        // switches, so the literal and the variable name both persist across toggles.
        var numView = NumberEntry(initialValue, onLiteralChanged, bgColor, allowNegative);
        var varBorder = new Border
        {
            BackgroundColor = Color.FromArgb("#2A1840"), Padding = new Thickness(4, 0), StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }
        };
        var varEntry = new Entry
        {
            Text = block.ValueVariableName, TextColor = Color.FromArgb("#BB86FC"), FontSize = BlkFont,
            Placeholder = "var", PlaceholderColor = Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent, HorizontalTextAlignment = TextAlignment.Center
        };
        varEntry.TextChanged += (_, e) =>
        {
            // A null text becomes "myVar", but an empty string is stored as empty.
            block.ValueVariableName = e.NewTextValue ?? "myVar";
            NotifyCodeModified();
        };
        varBorder.Content = varEntry;

        // Initial visibility follows the block's flag so exactly one of the two views shows.
        numView.IsVisible = !block.UseVariableForValue;
        varBorder.IsVisible = block.UseVariableForValue;

        var toggle = new Switch
        {
            IsToggled = block.UseVariableForValue,
            OnColor = Color.FromArgb("#BB86FC"),
            ThumbColor = Colors.White,
            ScaleX = 0.7,
            ScaleY = 0.7,
            VerticalOptions = LayoutOptions.Center
        };
        // Only the flag and the visibility change. Neither stored value is cleared.
        toggle.Toggled += (_, e) =>
        {
            block.UseVariableForValue = e.Value;
            numView.IsVisible = !e.Value;
            varBorder.IsVisible = e.Value;
            NotifyCodeModified();
        };
        // Returned separately so the caller can place the switch and the two value views in its
        // own layout.
        return (numView, varBorder, toggle);
    }
    
    // ── Annotation Handlers ───────────────────────────────────────────────────

    private void OnToggleAnnotation(object? s, TappedEventArgs e) => ToggleAnnotation();

    private void ToggleAnnotation()
    {
        // Entering annotation mode switches the controller to Annotate and restores the colour
        // ring. Leaving it returns to Select, turns text mode off and resets the eraser and text
        // button highlights.
        _annotating = !_annotating;
        if (_annotating)
        {
            _controller.SetMode(InteractionMode.Annotate);
            AnnotBtn.BackgroundColor = Color.FromArgb("#1565C0");
            ToolSelect.BackgroundColor = Theme.BoardRaised;
            ToolWire.BackgroundColor   = Theme.BoardRaised;
            ApplyColorBorderSelection();
        }
        else
        {
            _controller.SetMode(InteractionMode.Select);
            _controller.Annotation.IsTextMode = false;
            AnnotBtn.BackgroundColor   = Theme.BoardRaised;
            EraserBtn.BackgroundColor  = Theme.BoardRaised;
            TextAnnotBtn.BackgroundColor = Theme.BoardRaised;
            ToolSelect.BackgroundColor = Color.FromArgb("#1565C0");
            ClearColorBorderSelection();
        }
    }

    private void OnAnnotEraser(object? s, TappedEventArgs e)
    {
        // Toggles from the controller's own eraser state rather than a local flag, so the button
        // always mirrors the controller.
        var erasing = !_controller.Annotation.IsErasing;
        _controller.SetAnnotationEraser(erasing);
        EraserBtn.BackgroundColor = erasing ? Color.FromArgb("#4A3800") : Theme.BoardRaised;
    }

    private void SetAnnotColor(Color c, Microsoft.Maui.Controls.Border colorBtn)
    {
        _controller.SetAnnotationColor(c);
        // Picking a colour clears the eraser button's highlight.
        EraserBtn.BackgroundColor = Theme.BoardRaised;
        SetSelectedColorBorder(colorBtn);
    }
    private void OnAnnotColorYellow(object? s, TappedEventArgs e) => SetAnnotColor(Colors.Yellow,                       AnnotColorYellow);
    private void OnAnnotColorWhite(object? s, TappedEventArgs e)  => SetAnnotColor(Theme.Silkscreen,           AnnotColorWhite);
    private void OnAnnotColorRed(object? s, TappedEventArgs e)    => SetAnnotColor(Color.FromArgb("#FF4444"),            AnnotColorRed);
    private void OnAnnotColorGreen(object? s, TappedEventArgs e)  => SetAnnotColor(Color.FromArgb("#44FF88"),            AnnotColorGreen);
    private void OnAnnotColorCyan(object? s, TappedEventArgs e)   => SetAnnotColor(Color.FromArgb("#44AAFF"),            AnnotColorCyan);

    private void SetSelectedColorBorder(Microsoft.Maui.Controls.Border border)
    {
        // Only one colour border is ringed at a time. The previous one loses its stroke width but
        // keeps its Stroke colour.
        if (_selectedColorBorder != null)
            _selectedColorBorder.StrokeThickness = 0;
        _selectedColorBorder = border;
        border.StrokeThickness = 2.5;
        border.Stroke = Colors.White;
    }

    private void ApplyColorBorderSelection()
    {
        // On the first entry no colour has been chosen, so yellow is ringed by default. Otherwise
        // the remembered border is redrawn.
        if (_selectedColorBorder == null)
            SetSelectedColorBorder(AnnotColorYellow);
        else
        {
            _selectedColorBorder.StrokeThickness = 2.5;
            _selectedColorBorder.Stroke = Colors.White;
        }
    }

    /// <summary>
    /// Only the ring is hidden. _selectedColorBorder is kept, so re-entering annotation mode
    /// restores the same choice.
    /// </summary>
    private void ClearColorBorderSelection()
    {
        if (_selectedColorBorder != null)
            _selectedColorBorder.StrokeThickness = 0;
    }

    private void OnAnnotUndo(object? s, TappedEventArgs e)  => _controller.UndoAnnotation();
    private void OnAnnotClear(object? s, TappedEventArgs e) => _controller.ClearAnnotations();

    // Stop the running simulation before any wire/annotation edit.
    private void StopIfRunning()
    {
        // Does nothing when idle. Otherwise it cancels the run token, stops the controller, clears
        // the flag, then resets the run UI and the mascot.
        if (!_running) return;
        _cts?.Cancel();
        _controller.Stop();
        _running = false;
        SetRunningUI(false);
        SetMascotSimRunning(false);
    }

    /// <summary>
    /// The simulation is stopped before undo or redo so the circuit never changes under a running
    /// engine.
    /// </summary>
    private void OnCircuitUndo(object? s, TappedEventArgs e) { StopIfRunning(); _controller.UndoCircuit(); }
    private void OnCircuitRedo(object? s, TappedEventArgs e) { StopIfRunning(); _controller.RedoCircuit(); }
    private void OnFloatUndo(object? s, EventArgs e)         { StopIfRunning(); _controller.UndoCircuit(); }

    private void UpdateUndoRedoButtons()
    {
        // Marshalled to the main thread so it can be called from any thread, for example after a
        // controller history change.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            bool canUndo = _controller.CanUndoCircuit;
            bool canRedo = _controller.CanRedoCircuit;

            // Disabled buttons are dimmed to 0.35 on the toolbar and 0.40 on the floating button,
            // and are also made non-interactive.
            ToolUndo.Opacity      = canUndo ? 1.0 : 0.35;
            ToolUndo.IsEnabled    = canUndo;
            ToolRedo.Opacity      = canRedo ? 1.0 : 0.35;
            ToolRedo.IsEnabled    = canRedo;

            FloatUndoBtn.Opacity  = canUndo ? 1.0 : 0.40;
            FloatUndoBtn.IsEnabled = canUndo;
        });
    }

    private void OnAnnotText(object? s, TappedEventArgs e)
    {
        if (!_annotating)
        {
            // Enters annotation mode like ToggleAnnotation, but leaves AnnotBtn unhighlighted
            // because the text button takes the highlight instead.
            _annotating = true;
            _controller.SetMode(InteractionMode.Annotate);
            AnnotBtn.BackgroundColor   = Theme.BoardRaised;
            ToolSelect.BackgroundColor = Theme.BoardRaised;
            ToolWire.BackgroundColor   = Theme.BoardRaised;
            ApplyColorBorderSelection();
        }

        // Text mode and the eraser exclude each other, so turning text on also clears erasing.
        _controller.Annotation.IsTextMode = true;
        _controller.Annotation.IsErasing  = false;
        TextAnnotBtn.BackgroundColor = Color.FromArgb("#1565C0");
        EraserBtn.BackgroundColor    = Theme.BoardRaised;
    }

    private void OnCanvasPinTouched(string? pinName, float screenX, float screenY)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // A null pin means the touch left any pin, so the tooltip is hidden.
            if (pinName == null) { PinTooltip.IsVisible = false; return; }
            PinTooltipLabel.Text = pinName;

            // Reveal first so it can be measured.
            PinTooltip.IsVisible = true;
            // Measured only after it is made visible; the fallback sizes below cover a zero
            // result.
            PinTooltip.Measure(double.PositiveInfinity, double.PositiveInfinity);
            var w = PinTooltip.DesiredSize.Width;
            var h = PinTooltip.DesiredSize.Height;
            if (w <= 0) w = 64;
            if (h <= 0) h = 30;

            // Centered horizontally on the touch and clamped to the canvas bounds.
            var pw = CircuitCanvas.Width;
            var ph = CircuitCanvas.Height;

            var left = screenX - w / 2;
            // The upper bound is kept at least 4 because Math.Clamp throws when min exceeds max on
            // a canvas narrower than the tooltip. For example, with pw 400, w 80 and screenX 390,
            // left is 350 and is clamped to 316.
            if (pw > 0) left = Math.Clamp(left, 4, Math.Max(4, pw - w - 4));

            // For example, screenY 30 with h 30 gives -22, which is under 4, so the tooltip flips
            // below the touch to 70 before the final clamp.
            var top = screenY - h - 22;          // float above the touch with a finger gap
            if (top < 4) top = screenY + 40;     // too close to the top → flip below
            if (ph > 0) top = Math.Clamp(top, 4, Math.Max(4, ph - h - 4));

            PinTooltip.TranslationX = left;
            PinTooltip.TranslationY = top;
        });
    }

    private async void OnTextPlacementRequested(float x, float y)
    {
        // The text button highlight is dropped as soon as a placement is requested, before the
        // prompt opens.
        TextAnnotBtn.BackgroundColor = Theme.BoardRaised;

        var text = await SafeDisplayPromptAsync("📝 Add Text", "Enter annotation text:", maxLength: 200, keyboard: Keyboard.Text);
        // A cancelled or blank prompt adds nothing. Otherwise the text is trimmed before it is
        // stored.
        if (string.IsNullOrWhiteSpace(text)) return;

        _controller.AddAnnotationText(x, y, text.Trim());
    }

    // ── Oscilloscope handlers ─────────────────────────────────────────────────

    private async void OnToggleOscilloscope(object? s, EventArgs e)
    {
        // Taps are ignored while the slide animation runs, so overlapping animations cannot leave
        // the panel half open.
        if (_oscPanelAnimating) return;           // debounce while the slide is in flight
        _oscPanelAnimating = true;
        _oscPanelOpen = !_oscPanelOpen;
        // Made visible before sliding, so it can animate in from its 260 offset.
        OscPanel.IsVisible = true;
        OscBtn.BorderColor = _oscPanelOpen ? Color.FromArgb("#58A6FF") : Theme.TraceLine;
        await OscPanel.TranslateToAsync(0, _oscPanelOpen ? 0 : 260, 280, Easing.CubicOut);
        // Hidden only after sliding out, so it takes no touches while closed.
        if (!_oscPanelOpen) OscPanel.IsVisible = false;
        _oscPanelAnimating = false;
    }

    /// <summary>
    /// Acts only when the panel is open, so closing an already closed panel does nothing.
    /// </summary>
    private void OnCloseOscilloscope(object? s, EventArgs e) { if (_oscPanelOpen) OnToggleOscilloscope(s, EventArgs.Empty); }

    /// <summary>
    /// The time-window label is read after zooming so it shows the new scale.
    /// </summary>
    private void OnOscZoomIn(object? s, EventArgs e)  { _oscDrawable.ZoomIn();  OscTimeWindowLbl.Text = _oscDrawable.ZoomLabel; OscView.Invalidate(); }
    private void OnOscZoomOut(object? s, EventArgs e) { _oscDrawable.ZoomOut(); OscTimeWindowLbl.Text = _oscDrawable.ZoomLabel; OscView.Invalidate(); }
    /// <summary>
    /// Restarts the stopwatch and resets the drawable to time 0 so traces begin fresh from the left
    /// edge.
    /// </summary>
    private void OnOscClear(object? s, EventArgs e)   { _oscWatch.Restart(); _oscDrawable.Reset(0); OscView.Invalidate(); }

    private void BuildOscPinButtons()
    {
        // Cleared first so repeated calls don't duplicate buttons. Digital pins come first, then
        // analog.
        OscPinRow.Children.Clear();
        foreach (var pin in BoardDigitalPins.Concat(ReadableAnalogPins))
        {
            var btn = new Microsoft.Maui.Controls.Border
            {
                Padding = new Thickness(8, 4), BackgroundColor = Theme.BoardRaised, StrokeThickness = 1, Stroke = Theme.TraceLine,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(6) }
            };
            var lbl = new Label { Text = pin, TextColor = Theme.SilkscreenDim, FontSize = 10, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
            btn.Content = lbl;
            var captured = pin;
            // The closure binds this pin's own button and label so the tap restyles only that
            // button.
            btn.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Microsoft.Maui.Controls.Command(() => ToggleOscPin(captured, btn, lbl)) });
            OscPinRow.Children.Add(btn);
        }
    }

    private void ToggleOscPin(string pin, Microsoft.Maui.Controls.Border btn, Label lbl)
    {
        _oscDrawable.TogglePin(pin);
        // A null colour after toggling means the pin is no longer traced. Otherwise that colour
        // tints the button's border and label to match its trace.
        var col = _oscDrawable.PinColor(pin);
        var active = col != null;
        btn.BackgroundColor = active ? Color.FromArgb("#0D1F3A") : Theme.BoardRaised;
        btn.Stroke = active ? col : Theme.TraceLine;
        lbl.TextColor = active ? col : Theme.SilkscreenDim;
        OscView.Invalidate();
    }
}
