/*
 * Builds the editor rows for the AND/OR toggle and for the serial, ultrasonic and set-variable
 * blocks. Each Make method wraps a Grid in a BlockShell and binds its controls straight to fields
 * of the given CodeBlock. Every edit writes the new value into the block and then calls
 * NotifyCodeModified. Where a row offers two input modes, both controls sit in the same grid cell
 * and a Switch decides which one is visible.
 */
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models.Robot;

namespace CylaRex.Views;

public partial class RobotSimulationPage
{
    // ---- Logic operator toggle button ----
    // Cycles: None(＋) → And(&&) → Or(||) → And…
    // Resets to None when no extra conditions exist.
    private Button LogicToggleBtn(CodeBlock block,
                                   string accentColor,
                                   View? row2 = null,
                                   Label? row2Label = null)
    {
        // Any operator other than And or Or, including None, shows the "＋" label.
        string lbl = block.LogicOp switch
        {
            LogicOperator.And => "&&",
            LogicOperator.Or => "||",
            _ => "＋"
        };

        // The button is grey (Theme.BoardRaised) while no operator is set and takes the accent
        // colour once one is active, so accentColor must be a hex string that Color.FromArgb
        // accepts.
        var btn = new Button
        {
            Text = lbl,
            BackgroundColor = block.LogicOp == LogicOperator.None
                                                   ? Theme.BoardRaised
                                                   : Color.FromArgb(accentColor),
            TextColor = Colors.White,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 6,
            WidthRequest = 36,
            HeightRequest = 28,
            Padding = 0
        };

        btn.Clicked += (_, _) =>
        {
            // Each click moves one step: None→And and And→Or. From Or it goes back to And if
            // ExtraConditions has items, or to None if the list is empty. So with two extra
            // conditions the clicks run And, Or, And, Or, and the toggle never reaches None.
            block.LogicOp = block.LogicOp switch
            {
                LogicOperator.None => LogicOperator.And,
                LogicOperator.And => LogicOperator.Or,
                _ => block.ExtraConditions.Count > 0 ? LogicOperator.And : LogicOperator.None
            };

            // This uses the same mapping as the initial label, so the button shows the new state;
            // a change to one mapping must be made in both places.
            btn.Text = block.LogicOp switch
            {
                LogicOperator.And => "&&",
                LogicOperator.Or => "||",
                _ => "＋"
            };
            btn.BackgroundColor = block.LogicOp == LogicOperator.None
                                      ? Theme.BoardRaised
                                      : Color.FromArgb(accentColor);

            // The second condition row is shown only while an operator is active. Its label reads
            // "AND" for And and "OR" for anything else, but for None the row is hidden anyway.
            if (row2 != null) row2.IsVisible = block.LogicOp != LogicOperator.None;
            if (row2Label != null)
                row2Label.Text = block.LogicOp == LogicOperator.And ? "AND" : "OR";

            // The block state and the button visuals are both updated before listeners hear of the
            // change.
            NotifyCodeModified();
        };

        return btn;
    }

    private View MakeSerialBeginBlock(CodeBlock block)
    {
        var border = BlockShell("#061A29", block);
        // SerialBaud is an int, so the list holds ints to match SelectedItem and the int pattern
        // in the handler below.
        var baudPicker = new Picker
        {
            ItemsSource = new List<int>
            {
                300,600,1200,2400,4800,9600,19200,38400,57600,115200
            },
            SelectedItem = block.SerialBaud,     // int
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#0A2A3D"),
            FontSize = 11,
            WidthRequest = 90,
            HeightRequest = BlkBtn
        };
        baudPicker.SelectedIndexChanged += (_, _) =>
        {
            // The type check skips a null SelectedItem, so the block keeps its previous baud rate
            // instead of getting a default.
            if (baudPicker.SelectedItem is int b) { block.SerialBaud = b; NotifyCodeModified(); }
        };

        // The columns are the 4-px accent bar, the label, the picker, ")", an empty star spacer,
        // and a 30-px delete column. The spacer pushes the delete button to the right edge.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new(4), new(GridLength.Auto), new(GridLength.Auto),
                new(GridLength.Auto), new(GridLength.Star), new(30)
            },
            ColumnSpacing = 6
        };
        row.Add(AccentBar("#0EA5E9"), 0, 0);
        row.Add(Lbl("📡 Serial.begin(", "#0EA5E9"), 1, 0);
        row.Add(baudPicker, 2, 0);
        row.Add(Lbl(")"), 3, 0);
        row.Add(DeleteBtn(block), 5, 0);

        border.Content = row;
        return border;
    }

    private View MakeSerialPrintBlock(CodeBlock block, bool newline)
    {
        var border = BlockShell("#061A29", block);
        // The newline flag only changes the label text; both forms share the same message and pin
        // fields.
        string fn = newline ? "📡 Serial.println(" : "📡 Serial.print(";

        var msgBorder = new Border
        {
            BackgroundColor = Color.FromArgb("#0A2A3D"),
            StrokeThickness = 0,
            Padding = new Thickness(4, 0),
            WidthRequest = 130,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }
        };
        var msgEntry = new Entry
        {
            Text = block.SerialMessage,
            TextColor = Colors.White,
            BackgroundColor = Colors.Transparent,
            FontSize = 11,
            Placeholder = "text...",
            PlaceholderColor = Theme.SilkscreenFaint
        };
        msgEntry.TextChanged += (_, e) =>
        {
            // A null text value is stored as an empty string, so SerialMessage is never set to
            // null here.
            block.SerialMessage = e.NewTextValue ?? ""; NotifyCodeModified();
        };
        msgBorder.Content = msgEntry;

        var pinPicker = AllPinPicker(block, b => b.SerialPin, (b, v) => b.SerialPin = v, isSource: true);
        // The message box and the pin picker share column 2, and exactly one of them is visible
        // depending on SerialPrintPin. The switch handler below keeps them in step.
        pinPicker.IsVisible = block.SerialPrintPin;
        msgBorder.IsVisible = !block.SerialPrintPin;

        var fromPin = new Switch
        {
            IsToggled = block.SerialPrintPin,
            OnColor = Color.FromArgb("#0EA5E9"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            ScaleX = 0.75,
            ScaleY = 0.75
        };
        fromPin.Toggled += (_, e) =>
        {
            block.SerialPrintPin = e.Value;
            msgBorder.IsVisible = !e.Value;
            pinPicker.IsVisible = e.Value;
            NotifyCodeModified();
        };

        // Column 6 is an empty star spacer and the delete button sits in column 7.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new(4), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto),
                new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(30)
            },
            ColumnSpacing = 5
        };
        row.Add(AccentBar("#0EA5E9"), 0, 0);
        row.Add(Lbl(fn, "#0EA5E9"), 1, 0);
        row.Add(msgBorder, 2, 0);
        row.Add(pinPicker, 2, 0);
        row.Add(Lbl(")"), 3, 0);
        row.Add(Lbl("pin", "#6E7681", bold: false), 4, 0);
        row.Add(fromPin, 5, 0);
        row.Add(DeleteBtn(block), 7, 0);

        border.Content = row;
        return border;
    }

    private View MakeSerialReadBlock(CodeBlock block)
    {
        // Serial.read has no inputs, so its row holds only the bar, the label and the delete
        // button.
        var border = BlockShell("#061A29", block);
        var row = new Grid
        {
            ColumnDefinitions = { new(4), new(GridLength.Auto), new(GridLength.Star), new(30) },
            ColumnSpacing = 6
        };
        row.Add(AccentBar("#0EA5E9"), 0, 0);
        row.Add(Lbl("📥 Serial.read()", "#0EA5E9"), 1, 0);
        row.Add(DeleteBtn(block), 3, 0);

        border.Content = row;
        return border;
    }

    private View MakeUltrasonicReadBlock(CodeBlock block)
    {
        const string accent = "#44DDDD";

        var border = BlockShell("#061C1C", block);

        // ── Only ultrasonic sensors in non-fixed sensor slots can be referenced ──
        var sensors = _config.Slots
            .Where(s => s.ComponentType == "Ultrasonic"
                     && !s.IsFixed
                     && RobotConfig.IsSensorSlot(s.Position))
            .ToList();
        // This is null when no slot passes the filter above.
        var firstSensor = sensors.FirstOrDefault();

        // Auto-fill pins ONLY when the saved TRIG pin doesn't match any
        // of these sensors.
        bool pinsValid = sensors.Any(s =>
        {
            // Only the second item of PinsFor, the TRIG pin, is compared; the saved echo pin plays
            // no part in the check.
            var (_, t, _) = _config.PinsFor(s.Position);
            return t == block.UltrasonicTrigPin;
        });
        // The block's pins are rewritten while the row is built, and no NotifyCodeModified call
        // follows here. For example, a saved TRIG of "D3" with one sensor wired elsewhere is
        // replaced by that sensor's trig and echo pins.
        if (!pinsValid)
        {
            if (firstSensor != null)
            {
                var (_, trig, echo) = _config.PinsFor(firstSensor.Position);
                block.UltrasonicTrigPin = trig;
                block.UltrasonicEchoPin = echo;
            }
            else
            {
                // If no sensor qualifies, the list is empty, so pinsValid is always false and
                // every build resets the pins to D11/D12.
                block.UltrasonicTrigPin = "D11";
                block.UltrasonicEchoPin = "D12";
            }
        }

        // The columns are the bar, the title, "sensor:", a star-width picker column, the "→
        // ULTRASONIC" label and the 30-px delete column.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new(4), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto), new(30)
            },
            ColumnSpacing = 5
        };
        row.Add(AccentBar(accent), 0, 0);
        row.Add(Lbl("📏 read distance", accent), 1, 0);
        row.Add(Lbl("sensor:"), 2, 0);
        row.Add(UsSensorPicker(block), 3, 0);
        row.Add(Lbl("→ ULTRASONIC", accent, bold: false), 4, 0);
        row.Add(DeleteBtn(block), 5, 0);

        border.Content = row;
        return border;
    }

    private View MakeSetVariableBlock(CodeBlock block)
    {
        const string accent = "#BB86FC";
        var border = BlockShell("#1A1028", block);

        // ---- Variable name entry ----
        var nameBorder = new Border
        {
            BackgroundColor = Color.FromArgb("#2A1840"),
            StrokeThickness = 0,
            Padding = new Thickness(4, 0),
            WidthRequest = 90,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }
        };
        var nameEntry = new Entry
        {
            Text = block.VariableName,
            TextColor = Colors.White,
            BackgroundColor = Colors.Transparent,
            FontSize = 11,
            Placeholder = "name",
            PlaceholderColor = Theme.SilkscreenFaint
        };
        nameEntry.TextChanged += (_, e) =>
        {
            // A null text value falls back to "myVar", but an empty string is stored as it is. The
            // variable pickers are refilled before the notify call so they list the new name.
            block.VariableName = e.NewTextValue ?? "myVar";
            RefillVariablePickers();
            NotifyCodeModified();
        };
        nameBorder.Content = nameEntry;

        // ---- Value source: manual value  OR  analog pin ----
        var valEntry = NumberEntry(block.VariableValue,
                                   v => block.VariableValue = v,
                                   "#2A1840");

        // ALL board pins — digital AND analog — so a variable can capture a
        // digital input as easily as an analog reading.
        var pinPicker = AllPinPicker(block, b => b.VariableSourcePin, (b, v) => b.VariableSourcePin = v, isSource: true);
        // The value entry and the pin picker share column 4 (80 wide), and VariableFromPin decides
        // which one is shown.
        pinPicker.IsVisible = block.VariableFromPin;
        valEntry.IsVisible = !block.VariableFromPin;

        var fromPin = new Switch
        {
            IsToggled = block.VariableFromPin,
            OnColor = Color.FromArgb(accent),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            ScaleX = 0.75,
            ScaleY = 0.75
        };
        fromPin.Toggled += (_, e) =>
        {
            // The block field is set first, then the visibility of both controls, so the row
            // always matches the saved mode.
            block.VariableFromPin = e.Value;
            valEntry.IsVisible = !e.Value;
            pinPicker.IsVisible = e.Value;
            NotifyCodeModified();
        };

        // ---- Layout:  set [name] = [value | pin] [from pin ⚡] ----
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new(4), new(GridLength.Auto), new(90), new(GridLength.Auto),
                new(80), new(GridLength.Auto), new(GridLength.Auto),
                new(GridLength.Star), new(30)
            },
            ColumnSpacing = 5
        };
        // Column 7 is an empty star spacer that pushes the delete button into the last 30-px
        // column.
        grid.Add(AccentBar(accent), 0, 0);
        grid.Add(Lbl("📦 set", accent), 1, 0);
        grid.Add(nameBorder, 2, 0);
        grid.Add(Lbl("="), 3, 0);
        grid.Add(valEntry, 4, 0);
        grid.Add(pinPicker, 4, 0);
        grid.Add(Lbl("pin", "#6E7681", bold: false), 5, 0);
        grid.Add(fromPin, 6, 0);
        grid.Add(DeleteBtn(block), 8, 0);

        border.Content = grid;
        return border;
    }
}
