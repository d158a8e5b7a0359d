/*
 * Builds the editor widgets for code blocks: pin pickers, condition value inputs, a logic-operator
 * toggle, and complete conditional, repeat and analogWrite blocks. Each control reads its starting
 * value from the block through a getter and writes user edits back through a setter. Every user
 * change also calls NotifyCodeModified. Pickers share one style: a rounded Border wrapping a
 * transparent Picker. The block factories place a header Grid and an optional children container
 * inside BlockShell.
 */
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using Microsoft.Maui.Controls.Shapes;
using Button = Microsoft.Maui.Controls.Button;

namespace CylaRex.Views;

// ---------------------------------------------------------------------------
//  Block-section helpers
// ---------------------------------------------------------------------------
public partial class SimulationPage2
{
    // "All Pins": every board GPIO, plus (for analog sources) the readable analog pins,
    // the line sensors and the ultrasonic sensors wired into the scene.
    private View AllPinPicker(CodeBlock block, Func<CodeBlock, string> getter, Action<CodeBlock, string> setter,
                              Action? afterChange = null, bool analogSource = false)
    {
        // Maps ultrasonic source keys to display labels. For non-analog sources it stays empty, so
        // every item's text falls through to UltrasonicLabel.
        var usSources = analogSource ? UsSensorOptions() : new Dictionary<string, string>();
        // The array order is the picker's index order, so the items added below and the IndexOf
        // lookup must use this same sequence. Analog sources add readable analog pins, line pins,
        // ultrasonic keys and the literal "ULTRASONIC". Digital sources add the board's analog I/O
        // pins instead.
        var pins = BoardDigitalPins
            .Concat(analogSource ? ReadableAnalogPins.Concat(LinePinNames).Concat(usSources.Keys).Append("ULTRASONIC") : BoardAnalogIoPins)
            .ToArray();
        var border = new Border
        {
            BackgroundColor = Color.FromArgb("#1565C0"), Padding = new Thickness(4, 0), StrokeThickness = 0,
            StrokeShape    = new RoundRectangle { CornerRadius = 6 }
        };
        var pk = new Picker { TextColor = Colors.White, BackgroundColor = Colors.Transparent, FontSize = BlkFont,
                               HorizontalOptions = LayoutOptions.Fill };
        foreach (var p in pins) pk.Items.Add(usSources.TryGetValue(p, out var usLabel) ? usLabel : UltrasonicLabel(p));
        // A null or unknown stored pin selects index 0, the first board digital pin, but nothing
        // is written back to the block here.
        var sel = Array.IndexOf(pins, getter(block)); pk.SelectedIndex = sel >= 0 ? sel : 0;
        // The setter and notification run first, then afterChange lets the caller react to the new
        // pin.
        pk.SelectedIndexChanged += (_, _) => { if (pk.SelectedIndex >= 0 && pk.SelectedIndex < pins.Length) setter(block, pins[pk.SelectedIndex]); NotifyCodeModified(); afterChange?.Invoke(); };
        border.Content = pk;
        return border;
    }

    /// <summary>Picker of hardware PWM pins - used by analogWrite blocks.</summary>
    private View PwmPinPicker(CodeBlock block, Func<CodeBlock, string> getter, Action<CodeBlock, string> setter)
    {
        var border = new Border
        {
            BackgroundColor = Color.FromArgb("#1B4F72"), Padding = new Thickness(4, 0), StrokeThickness = 0,
            StrokeShape    = new RoundRectangle { CornerRadius = 6 }
        };
        var pk = new Picker { TextColor = Colors.White, BackgroundColor = Colors.Transparent, FontSize = BlkFont,
                               HorizontalOptions = LayoutOptions.Fill };
        foreach (var p in BoardPwmPins) pk.Items.Add(p);
        // A stored pin that is not a PWM pin (for example "D2") is replaced by "D9" and written
        // into the block, so the model matches what the picker shows.
        var cur = getter(block) ?? "D9";
        var sel = Array.IndexOf(BoardPwmPins, cur);
        if (sel < 0) { setter(block, "D9"); sel = Array.IndexOf(BoardPwmPins, "D9"); }
        pk.SelectedIndex = sel;
        pk.SelectedIndexChanged += (_, _) =>
        {
            if (pk.SelectedItem is string v) setter(block, v);
            NotifyCodeModified();
        };
        border.Content = pk;
        return border;
    }

    /// <summary>
    /// Smart control for the right side of a condition comparison:
    /// <para>- analog source selected → shows a number Entry (up to the board's ADC maximum)</para>
    /// <para>- digital pin + ==/!= → shows HIGH / LOW state picker</para>
    /// The selected pin determines whether the source is analog (prevents HIGH/LOW toggle on LDRs).
    /// </summary>
    private View ConditionValueControl(CodeBlock block,
        Func<CodeBlock, string>         pinGetter,
        Func<CodeBlock, ConditionOperator> opGetter,
        Func<CodeBlock, PinState>       stateGetter,
        Action<CodeBlock, PinState>     stateSetter,
        Func<CodeBlock, int>            valGetter,
        Action<CodeBlock, int>          valSetter)
    {
        var pin       = pinGetter(block);
        // A null pin makes every test false, so it counts as digital. With "==", "D7" gets the
        // HIGH/LOW picker, while "A0" or "VAR:x" gets a number entry. "D7" with "<" also gets a
        // number entry, because only Eq and Neq lead to the state picker.
        var analogSrc = pin?.StartsWith("A", StringComparison.Ordinal) == true
                     || pin is "SERIAL" or "ULTRASONIC"
                     || pin?.StartsWith("GP_",  StringComparison.Ordinal) == true
                     || pin?.StartsWith("WEB:", StringComparison.Ordinal) == true
                     || pin?.StartsWith("VAR:", StringComparison.Ordinal) == true
                     || SimulationEngine.IsUsPin(pin)
                     || SimulationEngine.IsLinePin(pin);
        var op        = opGetter(block);

        // This check comes before the analog and operator test, so LINE_SIDE always gets the
        // four-way picker, whatever the operator.
        if (pin == "LINE_SIDE")
            return LineSidePicker(block, valGetter, valSetter);
        if (!analogSrc && op is ConditionOperator.Equal or ConditionOperator.NotEqual)
            return StatePicker(block, stateGetter, stateSetter);

        // LINE_POS is the signed line position; the others are
        // plain analog-read sources (comparing against the board's full ADC range).
        var maxVal = pin == "LINE_POS" ? 7000 : ArduinoUno.AnalogMaxFor(CurrentBoard);
        return NumberEntry(valGetter(block), v =>
        {
            valSetter(block, Math.Clamp(v, -maxVal, maxVal));
        }, "#1A1830", true);
    }

    /// <summary>LINE_SIDE condition target: a 4-way picker instead of a numeric entry.</summary>
    private View LineSidePicker(CodeBlock block, Func<CodeBlock, int> valGetter, Action<CodeBlock, int> valSetter)
    {
        var border = new Border
        {
            BackgroundColor = Color.FromArgb("#1A1830"), Padding = new Thickness(4, 0), StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 6 }
        };
        var pk = new Picker { TextColor = Colors.White, BackgroundColor = Colors.Transparent, FontSize = BlkFont,
                               HorizontalOptions = LayoutOptions.Fill };
        foreach (var l in LineSideLabels) pk.Items.Add(l);
        var cur = valGetter(block);
        // The stored value is the picker index 0..3. Anything else, such as 512 left over from a
        // numeric comparison, is reset to 2 and saved, so the block and the picker agree.
        if (cur < 0 || cur > 3) { cur = 2; valSetter(block, cur); }
        pk.SelectedIndex = cur;
        pk.SelectedIndexChanged += (_, _) =>
        {
            // An index of -1 (no selection) leaves the stored value unchanged but still notifies.
            if (pk.SelectedIndex >= 0) valSetter(block, pk.SelectedIndex);
            NotifyCodeModified();
        };
        border.Content = pk;
        return border;
    }

    /// <summary>
    /// The button shows and cycles the block's LogicOp. It also keeps the separate second condition
    /// row and its AND/OR label in step with it. Both are passed in by the header builder.
    /// </summary>
    private Button LogicToggleBtn(CodeBlock block, string accentColor, View row2, Label logicLabel2)
    {
        var inactive = Theme.BoardRaised;
        var active   = Color.FromArgb(accentColor);
        var btn = new Button
        {
            Text = LogicOperatorSymbol(block.LogicOp), BackgroundColor = block.LogicOp == LogicOperator.None ? inactive : active,
            TextColor = Colors.White, FontSize = 11, FontAttributes = FontAttributes.Bold,
            CornerRadius = 6, WidthRequest = 36, HeightRequest = 28, Padding = 0
        };
        btn.Clicked += (_, _) =>
        {
            // Cycle: None → And → Or. From Or it returns to And while ExtraConditions holds
            // entries, and to None only when the list is empty.
            block.LogicOp    = block.LogicOp == LogicOperator.None ? LogicOperator.And
                             : block.LogicOp == LogicOperator.And  ? LogicOperator.Or
                             : (block.ExtraConditions.Count > 0 ? LogicOperator.And : LogicOperator.None);
            btn.Text         = LogicOperatorSymbol(block.LogicOp);
            btn.BackgroundColor = block.LogicOp == LogicOperator.None ? inactive : active;
            // With None this still shows "OR", but the row is hidden on the next line.
            logicLabel2.Text    = block.LogicOp == LogicOperator.And ? "AND" : "OR";
            row2.IsVisible      = block.LogicOp != LogicOperator.None;
            NotifyCodeModified();
        };
        return btn;
    }

    // ── Block widget factories ────────────────────────────────────────────

    private View MakeConditionalBlock(CodeBlock block, string label, string accentColor, string bgColor)
    {
        // The children container holds the nested blocks run under the condition.
        var shell = BlockShell(bgColor, block);
        var stack = new VerticalStackLayout { Spacing = 6 };
        stack.Children.Add(MakeConditionHeader(block, label, accentColor));
        stack.Children.Add(BuildChildrenContainer(block, accentColor));
        shell.Content = stack;
        return shell;
    }

    /// <summary>
    /// Loop block header: 🔢 repeat [N | var] times ... var ⚙ ... ✕. The value column (position 2)
    /// holds both the number entry and the variable Picker, switched by the ⚙ toggle.
    /// </summary>
    private View MakeForBlock(CodeBlock block)
    {
        var shell = BlockShell("#2D1528", block);
        var stack = new VerticalStackLayout { Spacing = 6 };

        // Returns a number control, a variable Picker and the ⚙ switch. The first two are placed
        // in the same grid cell.
        var (valueControl, varPicker, varSwitch) =
            ValueOrVarControls(block, block.RepeatCount, v => block.RepeatCount = v,
                               bgColor: "#6E3060");

        // Columns: 4px accent bar, title, 60px value cell, "times", "var" legend, ⚙ switch, an
        // empty star column that pushes the delete button into the last 30px column.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(4), new(GridLength.Auto), new(60), new(GridLength.Auto), new(GridLength.Auto),
                new(GridLength.Auto), new(GridLength.Star), new(30)
            },
            ColumnSpacing = 6
        };
        row.Add(AccentBar("#F778BA"), 0, 0);
        row.Add(Lbl("🔢 repeat", "#F778BA", bold: true), 1, 0);
        // Both value views share column 2, so only one should be visible at a time.
        row.Add(valueControl, 2, 0);   // number Entry
        row.Add(varPicker, 2, 0);      // or variable Picker when ⚙ is on
        row.Add(Lbl("times"), 3, 0);
        row.Add(Lbl("var", "#888"), 4, 0);   // variable-mode legend, right before ⚙
        row.Add(varSwitch, 5, 0);      // ⚙ toggle: number | variable
        row.Add(DeleteBtn(block), 7, 0);
        stack.Children.Add(row);

        stack.Children.Add(BuildChildrenContainer(block, "#F778BA"));
        shell.Content = stack;
        return shell;
    }

    /// <summary>analogWrite block: 📊 analogWrite [pin] value [0-255] ... ✕.</summary>
    private View MakeAnalogWriteBlock(CodeBlock block)
    {
        // The PwmValue setter passed below clamps to 0..255, so 300 is stored as 255 and -5 as 0,
        // whether it comes from the number control or elsewhere.
        var shell = BlockShell("#0D1B2A", block);

        // value (0-255): number control (±) or variable Picker, with the ⚙ toggle
        var (valueControl, varPicker, varSwitch) =
            ValueOrVarControls(block, block.PwmValue, v => block.PwmValue = Math.Clamp(v, 0, 255),
                               bgColor: "#0A2A4A");

        // Nine columns: accent, title, 76px pin picker, "value", 72px value cell, legend, ⚙
        // switch, star spacer, 30px delete.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(4), new(GridLength.Auto), new(76), new(GridLength.Auto), new(72),
                new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(30)
            },
            ColumnSpacing = 5
        };
        row.Add(AccentBar("#58A6FF"), 0, 0);
        row.Add(Lbl("📊 analogWrite", "#58A6FF", bold: true), 1, 0);
        // Building this picker can itself rewrite SelectedPin to "D9" when the stored pin is not
        // PWM-capable.
        row.Add(PwmPinPicker(block, b => b.SelectedPin, (b, v) => b.SelectedPin = v), 2, 0);
        row.Add(Lbl("value"), 3, 0);
        row.Add(valueControl, 4, 0);   // number control
        row.Add(varPicker,   4, 0);    // or variable Picker mirroring number mode
        row.Add(Lbl("var", "#BB86FC", bold: false), 5, 0);   // variable-mode legend, right before ⚙
        row.Add(varSwitch,   6, 0);    // ⚙ toggle: number | variable
        row.Add(DeleteBtn(block), 8, 0);

        // The row becomes the shell's only content, because an analogWrite block holds no nested
        // blocks.
        shell.Content = row;
        return shell;
    }
}
