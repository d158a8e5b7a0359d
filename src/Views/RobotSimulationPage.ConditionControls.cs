/*
 * Builds the editor controls for an IF / IF NOT header: a main condition row, a second-condition
 * row shown only when the block has a logic operator, and a stack of up to four extra conditions.
 * Each row pairs a pin picker and an operator button with a ContentView slot holding the value
 * control. Changing the pin or operator writes the block and then replaces the slot's content,
 * because the right value control depends on both. Every edit writes straight into the CodeBlock
 * through getter/setter delegates and then calls NotifyCodeModified.
 */
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Models.Robot;
using Microsoft.Maui.Graphics;
using Colors = Microsoft.Maui.Graphics.Colors;
using Color = Microsoft.Maui.Graphics.Color;
using Button = Microsoft.Maui.Controls.Button;

namespace CylaRex.Views;

public partial class RobotSimulationPage
{
    // A compact header for IF / IF NOT: badge + conditions (joined with AND/OR) +
    // an optional delete button.
    View MakeConditionHeader(CodeBlock block, string label, string accentColor, bool withDelete = true)
    {
        // The root stacks three children in order: the main row, the second-condition grid, then
        // the host for extra conditions.
        var root = new VerticalStackLayout { Spacing = 3 };
        var logicLbl = Lbl(block.LogicOp == LogicOperator.And ? "AND" : "OR", accentColor, true);
        // The slot wraps the second condition's value control so its pin and operator pickers can
        // swap in a new control later without rebuilding the grid.
        var valSlot = new ContentView { Content = ConditionValueControl(block, b => b.Condition2Pin, b => b.Condition2Op,
            b => b.Condition2State, (b, v) => b.Condition2State = v, b => b.Condition2Value, (b, v) => b.Condition2Value = v),
            HorizontalOptions = LayoutOptions.Fill };
        // The grid starts hidden when LogicOp is None; the LogicToggleBtn in the main row receives
        // this grid and the AND/OR label.
        var extrasGrid = new Grid
        {
            ColumnDefinitions = {
                new ColumnDefinition(4),            // accent stripe (breathing room, not a border)
                new ColumnDefinition(GridLength.Auto), // AND/OR connector
                new ColumnDefinition(76),           // pin select
                new ColumnDefinition(50),           // operator picker
                new ColumnDefinition(GridLength.Star), // value control
                new ColumnDefinition(40),           // + ضيف شرط
                new ColumnDefinition(30)
            },
            ColumnSpacing = 5, Margin = new Thickness(0, 1, 0, 0),
            IsVisible = block.LogicOp != LogicOperator.None
        };
        extrasGrid.Add(new BoxView { Color = Color.FromArgb(accentColor), WidthRequest = 2, CornerRadius = 1,
            HorizontalOptions = LayoutOptions.Center }, 0, 0);
        extrasGrid.Add(logicLbl, 1, 0);
        extrasGrid.Add(ConditionPinPicker(block, b => b.Condition2Pin, (b, v) => b.Condition2Pin = v, valSlot,
            b => b.Condition2Op, b => b.Condition2State, (b, v) => b.Condition2State = v,
            b => b.Condition2Value, (b, v) => b.Condition2Value = v), 2, 0);
        extrasGrid.Add(OperatorPicker(block, b => b.Condition2Op, (b, v) => b.Condition2Op = v, valSlot,
            b => b.Condition2Pin, b => b.Condition2State, (b, v) => b.Condition2State = v,
            b => b.Condition2Value, (b, v) => b.Condition2Value = v), 3, 0);
        extrasGrid.Add(valSlot, 4, 0);

        // Extra conditions live in their own stack below the grid. The host's visibility is
        // bound to the grid, so it can't drift out of sync with it.
        var extrasHost = new VerticalStackLayout { Spacing = 3 };
        // Binding to the grid's IsVisible means the extra rows show and hide together with the
        // second condition, with no separate toggle code.
        extrasHost.SetBinding(View.IsVisibleProperty, new Binding("IsVisible", source: extrasGrid));
        Button? addCondBtn = null;
        // One extra condition: AND/OR toggle, pin, operator, value and a remove button, all
        // writing straight into the term.
        View MakeExtraRow(ConditionTerm t)
        {
            var slot = new ContentView { Content = ConditionValueControl(block, _ => t.Pin, _ => t.Op,
                _ => t.State, (_, v) => t.State = v, _ => t.Value, (_, v) => t.Value = v),
                HorizontalOptions = LayoutOptions.Fill };
            var row = new Grid
            {
                ColumnDefinitions = {
                    new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(76),
                    new ColumnDefinition(50), new ColumnDefinition(GridLength.Star), new ColumnDefinition(40),
                    new ColumnDefinition(30)
                },
                ColumnSpacing = 5
            };
            var join = new Button { Text = t.LogicOp == LogicOperator.Or ? "OR" : "AND", BackgroundColor = Theme.BoardRaised,
                TextColor = Color.FromArgb(accentColor), FontSize = 11, FontAttributes = FontAttributes.Bold,
                CornerRadius = 6, HeightRequest = 28, Padding = 0 };
            join.Clicked += (_, _) =>
            {
                t.LogicOp = t.LogicOp == LogicOperator.Or ? LogicOperator.And : LogicOperator.Or;
                join.Text = t.LogicOp == LogicOperator.Or ? "OR" : "AND";
                NotifyCodeModified();
            };
            row.Add(join, 1, 0);
            row.Add(ConditionPinPicker(block, _ => t.Pin, (_, v) => t.Pin = v, slot, _ => t.Op, _ => t.State,
                (_, v) => t.State = v, _ => t.Value, (_, v) => t.Value = v), 2, 0);
            row.Add(OperatorPicker(block, _ => t.Op, (_, v) => t.Op = v, slot, _ => t.Pin, _ => t.State,
                (_, v) => t.State = v, _ => t.Value, (_, v) => t.Value = v), 3, 0);
            row.Add(slot, 4, 0);
            var del = DeleteButtonShell();
            del.Clicked += (_, _) =>
            {
                block.ExtraConditions.Remove(t);
                extrasHost.Children.Remove(row);
                RefreshAddCondButton();
                NotifyCodeModified();
            };
            row.Add(del, 6, 0);
            return row;
        }
        void RefreshAddCondButton()
        {
            if (addCondBtn != null) addCondBtn.IsEnabled = block.ExtraConditions.Count < 4;
        }
        // Rows are built only for conditions already stored on the block; later ones are added by
        // the button's handler.
        foreach (var t2 in block.ExtraConditions) extrasHost.Children.Add(MakeExtraRow(t2));
        // The button is created enabled only while fewer than four extra conditions exist, so a
        // block loaded with four starts disabled.
        addCondBtn = new Button { Text = "＋", BackgroundColor = Theme.BoardRaised,
            TextColor = Colors.White, FontSize = 11, FontAttributes = FontAttributes.Bold,
            CornerRadius = 6, WidthRequest = 36, HeightRequest = 28, Padding = 0,
            IsEnabled = block.ExtraConditions.Count < 4 };
        ToolTipProperties.SetText(addCondBtn, "إضافة شرط تالت");
        addCondBtn.Clicked += (_, _) =>
        {
            // The count is checked again here, so a click that arrives while the button is still
            // enabled never pushes the list past four.
            if (block.ExtraConditions.Count >= 4) return;
            block.ExtraConditions.Add(new ConditionTerm());
            // The [^1] index picks the term just appended, so the new row is bound to the same
            // object stored in the block.
            extrasHost.Children.Add(MakeExtraRow(block.ExtraConditions[^1]));
            RefreshAddCondButton();
            NotifyCodeModified();
        };
        extrasGrid.Add(addCondBtn, 5, 0);

        // The main condition gets its own value slot, built from the Condition* delegates rather
        // than Condition2*.
        var mainValSlot = new ContentView { Content = ConditionValueControl(block, b => b.ConditionPin, b => b.ConditionOp,
            b => b.ConditionState, (b, v) => b.ConditionState = v, b => b.ConditionValue, (b, v) => b.ConditionValue = v),
            HorizontalOptions = LayoutOptions.Fill };
        var inner = new Grid
        {
            ColumnDefinitions = {
                new ColumnDefinition(4),            // accent stripe
                new ColumnDefinition(GridLength.Auto), // IF / IF NOT label
                new ColumnDefinition(76), new ColumnDefinition(50), new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(40),           // toggle
                new ColumnDefinition(30)            // حذف
            },
            ColumnSpacing = 5
        };
        inner.Add(AccentBar(accentColor), 0, 0);
        inner.Add(Lbl(label, accentColor, true), 1, 0);
        inner.Add(ConditionPinPicker(block, b => b.ConditionPin, (b, v) => b.ConditionPin = v, mainValSlot,
            b => b.ConditionOp, b => b.ConditionState, (b, v) => b.ConditionState = v,
            b => b.ConditionValue, (b, v) => b.ConditionValue = v), 2, 0);
        inner.Add(OperatorPicker(block, b => b.ConditionOp, (b, v) => b.ConditionOp = v, mainValSlot,
            b => b.ConditionPin, b => b.ConditionState, (b, v) => b.ConditionState = v,
            b => b.ConditionValue, (b, v) => b.ConditionValue = v), 3, 0);
        inner.Add(mainValSlot, 4, 0);
        // The toggle sits in the main row but is handed the second-condition grid and connector
        // label.
        inner.Add(LogicToggleBtn(block, accentColor, extrasGrid, logicLbl), 5, 0);
        // Headers built with withDelete false leave the last column empty.
        if (withDelete)
            inner.Add(DeleteBtn(block), 6, 0);
        root.Children.Add(inner);
        root.Children.Add(extrasGrid);
        root.Children.Add(extrasHost);
        return root;
    }

    // ── Condition controls ──────────────────────────────────────────────────

    View OperatorPicker(
        CodeBlock block,
        Func<CodeBlock, ConditionOperator> getter,
        Action<CodeBlock, ConditionOperator> setter,
        ContentView? valueSlot = null,
        Func<CodeBlock, string>? pinGetter = null,
        Func<CodeBlock, PinState>? stateGetter = null,
        Action<CodeBlock, PinState>? stateSetter = null,
        Func<CodeBlock, int>? valGetter = null,
        Action<CodeBlock, int>? valSetter = null)
    {
        // An operator missing from _opValues falls back to index 0, so the button always shows a
        // label; _opLabels must line up index for index with _opValues.
        int idx = Array.IndexOf(_opValues, getter(block));
        if (idx < 0) idx = 0;

        var btn = new Button
        {
            Text = _opLabels[idx],
            BackgroundColor = Color.FromArgb("#2A2830"),
            TextColor = Colors.White,
            FontSize = BlkFont,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 6,
            WidthRequest = 46,
            HeightRequest = 28,
            Padding = 0
        };

        // The click handler reads the block again instead of reusing idx, so it still steps from
        // the right place if the operator was changed elsewhere.
        btn.Clicked += (_, _) =>
        {
            int current = Array.IndexOf(_opValues, getter(block));
            if (current < 0) current = 0;
            // Cycles through the operators in order and wraps around; with four operators, index 3
            // goes back to 0.
            int next = (current + 1) % _opValues.Length;
            setter(block, _opValues[next]);
            btn.Text = _opLabels[next];

            // The value control is rebuilt only when all six optional delegates were passed;
            // otherwise the slot keeps its old control.
            if (valueSlot != null && pinGetter != null && stateGetter != null && stateSetter != null && valGetter != null && valSetter != null)
                valueSlot.Content = ConditionValueControl(block, pinGetter, getter, stateGetter, stateSetter, valGetter, valSetter);

            NotifyCodeModified();
        };

        return btn;
    }

    View ConditionPinPicker(
        CodeBlock block,
        Func<CodeBlock, string> getter,
        Action<CodeBlock, string> setter,
        ContentView? valueSlot = null,
        Func<CodeBlock, ConditionOperator>? opGetter = null,
        Func<CodeBlock, PinState>? stateGetter = null,
        Action<CodeBlock, PinState>? stateSetter = null,
        Func<CodeBlock, int>? valGetter = null,
        Action<CodeBlock, int>? valSetter = null)
    {
        // The keys of names are the ultrasonic option codes that go into the pin list; the values
        // are their display texts.
        var names = UsSensorOptions();
        // Pin-select slots offer the robot's pins (digital + the chosen board's analog pins),
        // the ultrasonic sensor options, SERIAL, ULTRASONIC and the line-sensor pins.
        var pins = CylaRex.Models.Components.ArduinoUno.DigitalPinNames
            .Concat(CylaRex.Models.Components.ArduinoUno.AnalogPinsFor(_config.Nano))
            .Concat(names.Keys).Append("SERIAL").Append("ULTRASONIC").Concat(LinePins)
            .ToArray();
        // Choose an IR slot by its pin (one entry per physical IR), shown with its slot label.
        var irMap = _config.Slots.Where(s => s.ComponentType == "IR"
                                         && !s.IsFixed && RobotConfig.IsSensorSlot(s.Position))
            .GroupBy(s => _config.PinsFor(s.Position).Item1)
            .ToDictionary(g => g.Key, g => SlotShortLabel(g.First().Position));

        var pinPicker = new Picker
        {
            TextColor = Colors.White,
            FontSize = BlkFont,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill
        };

        // BindVariablePicker gets the pin list and three delegates that read the block, write the
        // block, and format each entry for display.
        BindVariablePicker(pinPicker, pins,
            current: () => getter(block),
            onPick: p =>
            {
                // The pin is stored first, so the rebuilt value control below already sees the new
                // pin.
                setter(block, p);
                if (valueSlot != null && opGetter != null && stateGetter != null && stateSetter != null && valGetter != null && valSetter != null)
                    valueSlot.Content = ConditionValueControl(block, getter, opGetter, stateGetter, stateSetter, valGetter, valSetter);
                NotifyCodeModified();
            },
            label: p =>
            {
                // Display lookups run in order: IR pins get their slot label appended, then
                // ultrasonic options, and anything else goes to LinePinLabel.
                if (irMap.TryGetValue(p, out var lbl)) return $"{p}  (IR@{lbl})";
                if (names.TryGetValue(p, out var n)) return n;
                return LinePinLabel(p);
            });

        return new Border
        {
            BackgroundColor = Color.FromArgb("#1565C0"),
            Padding = new Thickness(4, 0),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = pinPicker
        };
    }

    View ConditionValueControl(
        CodeBlock block,
        Func<CodeBlock, string> pinGetter,
        Func<CodeBlock, ConditionOperator> opGetter,
        Func<CodeBlock, PinState> stateGetter,
        Action<CodeBlock, PinState> stateSetter,
        Func<CodeBlock, int> valGetter,
        Action<CodeBlock, int> valSetter)
    {
        string pin = pinGetter(block);
        // Analog pins, SERIAL, ULTRASONIC, ultrasonic and line pins, and VAR: variables count as
        // numeric; the null-safe calls make a null pin non-numeric.
        bool isNumeric = pin?.StartsWith("A", StringComparison.Ordinal) == true ||
                         pin == "SERIAL" || pin == "ULTRASONIC" ||
                         SimulationEngine.IsUsPin(pin) || SimulationEngine.IsLinePin(pin) ||
                         (pin?.StartsWith("VAR:", StringComparison.Ordinal) ?? false);
        ConditionOperator op = opGetter(block);

        // LINE_SIDE gets its own picker whatever the operator, and the stored value is used as the
        // picker index.
        if (pin == "LINE_SIDE")
        {
            var sidePicker = new Picker
            {
                TextColor = Colors.White,
                FontSize = BlkFont,
                BackgroundColor = Colors.Transparent,
                HorizontalOptions = LayoutOptions.Fill
            };
            foreach (var opt in SimulationPage2.LineSideLabels)
                sidePicker.Items.Add(opt);
            int sVal = valGetter(block);
            // A stored value outside 0–3 is reset to 2 and written back to the block, so building
            // this control can itself change the model.
            if (sVal < 0 || sVal > 3)
            {
                sVal = 2;
                valSetter(block, sVal);
            }
            sidePicker.SelectedIndex = sVal;
            sidePicker.SelectedIndexChanged += (_, _) =>
            {
                // An index of -1 writes nothing, but the change is still reported.
                if (sidePicker.SelectedIndex >= 0) valSetter(block, sidePicker.SelectedIndex);
                NotifyCodeModified();
            };
            return new Border
            {
                BackgroundColor = Color.FromArgb("#1A1830"),
                Padding = new Thickness(4, 0),
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                Content = sidePicker
            };
        }

        // A non-numeric pin with Equal or NotEqual compares against a pin state rather than a
        // number; with any other operator it falls through to the number entry.
        if (!isNumeric && (op is ConditionOperator.Equal or ConditionOperator.NotEqual))
            return StatePicker(block, stateGetter, stateSetter);

        bool isLinePos = pin == "LINE_POS";
        bool isInfrared = SimulationEngine.IsLinePin(pin);
        // LINE_POS is tested before the line-pin check, so it always gets 7000 as its ceiling;
        // line pins get 1000 and everything else 1023.
        int max = isLinePos ? 7000 :
                  isInfrared ? 1000 :
                               1023;
        // Clamping happens only when a value is entered: typing 1500 for an analog pin stores
        // 1023, and -5 stores 0. The value shown at first is not clamped.
        return NumberEntry(valGetter(block), v => valSetter(block, Math.Clamp(v, 0, max)), "#1A1830");
    }
}
