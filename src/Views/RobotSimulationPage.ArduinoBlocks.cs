/*
 * Builds the editor rows for serial, ultrasonic, variable and AND/OR logic blocks on the robot
 * simulation page. Each builder wraps a one-row Grid in a BlockShell border and places an accent
 * bar, labels and input controls in fixed columns, with a delete button in the last column. Event
 * handlers write straight into the CodeBlock they were given and then call NotifyCodeModified, so
 * the block object is the state shared by the UI and the code model. Where a block has two input
 * modes, both controls share one grid cell and a Switch flips their IsVisible flags.
 */
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models.Robot;
using Microsoft.Maui.Controls;

namespace CylaRex.Views;

public partial class RobotSimulationPage
{
    /// <summary>
    /// Makes the button that steps a block's LogicOp through its states and shows or hides the
    /// optional second condition row and its AND/OR label. The optional row arguments let callers
    /// without a second row reuse the same button.
    /// </summary>
    private Button LogicToggleBtn(CodeBlock block, string accentColor,
        View? row2 = null, Label? row2Label = null)
    {
        // The None state shows a plus sign. The click handler below repeats this same symbol
        // mapping, so both must change together.
        string sym = block.LogicOp switch
        {
            LogicOperator.And => "&&",
            LogicOperator.Or => "||",
            _ => "＋"
        };
        var btn = new Button
        {
            Text = sym,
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
            // Cycle order is None, And, Or, then back. From Or the next state is And while
            // ExtraConditions holds any items, and None only when it is empty. With two extra
            // conditions the button alternates And, Or, And, Or and never returns to None.
            block.LogicOp = block.LogicOp switch
            {
                LogicOperator.None => LogicOperator.And,
                LogicOperator.And => LogicOperator.Or,
                _ => block.ExtraConditions.Count > 0 ? LogicOperator.And : LogicOperator.None
            };
            btn.Text = block.LogicOp switch
            {
                LogicOperator.And => "&&",
                LogicOperator.Or => "||",
                _ => "＋"
            };
            btn.BackgroundColor = block.LogicOp == LogicOperator.None
                ? Theme.BoardRaised
                : Color.FromArgb(accentColor);
            // The second row shows for And and Or. Its label reads OR for anything other than And,
            // but for None the row is hidden anyway.
            if (row2 != null) row2.IsVisible = block.LogicOp != LogicOperator.None;
            if (row2Label != null)
                row2Label.Text = block.LogicOp == LogicOperator.And ? "AND" : "OR";
            // Runs only after the button and row visuals match the new LogicOp.
            NotifyCodeModified();
        };
        return btn;
    }

    /// <summary>
    /// Row for the serial start block, letting the user pick the baud rate from a fixed list of
    /// standard rates.
    /// </summary>
    private View MakeSerialBeginBlock(CodeBlock block)
    {
        var border = BlockShell("#061A29", block);
        var baudPicker = new Picker
        {
            ItemsSource = new List<int> { 300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 },
            SelectedItem = block.SerialBaud,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#0A2A3D"),
            FontSize = 11,
            WidthRequest = 90,
            HeightRequest = BlkBtn
        };
        baudPicker.SelectedIndexChanged += (_, _) =>
        {
            // The type check skips the update when the picker has no selection, so SerialBaud
            // keeps its last value.
            if (baudPicker.SelectedItem is int b)
            {
                block.SerialBaud = b;
                NotifyCodeModified();
            }
        };
        // Column 4 is an empty star spacer that pushes the delete button into the 30-unit last
        // column, index 5.
        var g = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(30)
            },
            ColumnSpacing = 6
        };
        g.Add(AccentBar("#0EA5E9"), 0, 0);
        g.Add(Lbl("📡 Serial.begin(", "#0EA5E9", true), 1, 0);
        g.Add(baudPicker, 2, 0);
        g.Add(Lbl(")"), 3, 0);
        g.Add(DeleteBtn(block), 5, 0);
        border.Content = g;
        return border;
    }

    /// <summary>
    /// Row for a serial print block. The newline flag picks println over print, and a switch
    /// chooses between printing typed text and printing a pin.
    /// </summary>
    private View MakeSerialPrintBlock(CodeBlock block, bool newline)
    {
        var border = BlockShell("#061A29", block);
        string func = newline ? "📡 Serial.println(" : "📡 Serial.print(";

        // Text mode: text + pin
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
            FontSize = 11,
            Placeholder = "text...",
            PlaceholderColor = Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // A null new text is stored as an empty string, so SerialMessage never becomes null from
        // this entry.
        msgEntry.TextChanged += (_, e) =>
        {
            block.SerialMessage = e.NewTextValue ?? "";
            NotifyCodeModified();
        };
        msgBorder.Content = msgEntry;

        // Pin mode picker
        var pinPicker = AllPinPicker(block, b => b.SerialPin, (b, v) => b.SerialPin = v);
        // Initial visibility follows the stored SerialPrintPin flag. Both controls go into column
        // 2, so exactly one of them is visible at a time.
        pinPicker.IsVisible = block.SerialPrintPin;
        msgBorder.IsVisible = !block.SerialPrintPin;

        var switchPrintPin = new Switch
        {
            IsToggled = block.SerialPrintPin,
            OnColor = Color.FromArgb("#0EA5E9"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            ScaleX = 0.75,
            ScaleY = 0.75,
        };
        // Stores the mode, then swaps which of the two column-2 controls is visible before
        // notifying.
        switchPrintPin.Toggled += (_, e) =>
        {
            block.SerialPrintPin = e.Value;

            msgBorder.IsVisible = !e.Value;
            pinPicker.IsVisible = e.Value;
            NotifyCodeModified();
        };

        // Eight columns: column 6 is the empty star spacer and the delete button sits in column 7.
        var g = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };
        g.Add(AccentBar("#0EA5E9"), 0, 0);
        g.Add(Lbl(func, "#0EA5E9", true), 1, 0);
        g.Add(msgBorder, 2, 0);
        g.Add(pinPicker, 2, 0);
        g.Add(Lbl(")"), 3, 0);
        g.Add(Lbl("pin", "#6E7681", false), 4, 0);
        g.Add(switchPrintPin, 5, 0);
        g.Add(DeleteBtn(block), 7, 0);
        border.Content = g;
        return border;
    }

    /// <summary>
    /// Row for a serial read block. It has no inputs, only the label and a delete button.
    /// </summary>
    private View MakeSerialReadBlock(CodeBlock block)
    {
        var border = BlockShell("#061A29", block);
        var g = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(30)
            },
            ColumnSpacing = 6
        };
        g.Add(AccentBar("#0EA5E9"), 0, 0);
        g.Add(Lbl("📥 Serial.read()", "#0EA5E9", true), 1, 0);
        g.Add(DeleteBtn(block), 3, 0);
        border.Content = g;
        return border;
    }

    /// <summary>
    /// Row for an ultrasonic distance read. Before drawing, it makes sure the block's trigger and
    /// echo pins point at a real sensor.
    /// </summary>
    private View MakeUltrasonicReadBlock(CodeBlock block)
    {
        var border = BlockShell("#061C1C", block);

        // Collect only Ultrasonic sensors installed in sensor slots
        var realSensors = _config.Slots
            .Where(s => s.ComponentType == "Ultrasonic" &&
                        !s.IsFixed &&
                        RobotConfig.IsSensorSlot(s.Position))
            .ToList();

        var first = realSensors.FirstOrDefault();
        // If the stored trigger pin matches no installed sensor's trigger pin, the block is
        // rewritten while the row is built. It takes the first sensor's pins, or D11 and D12 when
        // no sensor is installed. A stored pin that still matches a sensor is left unchanged.
        if (!realSensors.Any(s => _config.PinsFor(s.Position).UsTrig == block.UltrasonicTrigPin))
        {
            if (first != null)
            {
                var (_, trig, echo) = _config.PinsFor(first.Position);
                block.UltrasonicTrigPin = trig;
                block.UltrasonicEchoPin = echo;
            }
            else
            {
                block.UltrasonicTrigPin = "D11";
                block.UltrasonicEchoPin = "D12";
            }
        }

        // Column 3 is star-sized so the sensor picker takes the spare width, and the trailing
        // label comes after it.
        var g = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };
        g.Add(AccentBar("#44DDDD"), 0, 0);
        g.Add(Lbl("📏 read distance", "#44DDDD", true), 1, 0);
        g.Add(Lbl("sensor:"), 2, 0);
        g.Add(UsSensorPicker(block), 3, 0);
        g.Add(Lbl("→ ULTRASONIC", "#44DDDD", false), 4, 0);
        g.Add(DeleteBtn(block), 5, 0);
        border.Content = g;
        return border;
    }

    /// <summary>
    /// Row for a set-variable block: a name entry, then either a fixed integer or a source pin
    /// chosen by a switch.
    /// </summary>
    private View MakeSetVariableBlock(CodeBlock block)
    {
        var border = BlockShell("#1A1028", block);

        // Variable name — border+Entry (block name color)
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
            FontSize = 11,
            Placeholder = "name",
            PlaceholderColor = Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        nameEntry.TextChanged += (_, e) =>
        {
            // Only a null text falls back to myVar; clearing the entry stores an empty name.
            // RefillVariablePickers runs first so other blocks' variable pickers list the new name
            // before the change is reported.
            block.VariableName = e.NewTextValue ?? "myVar";
            RefillVariablePickers();
            NotifyCodeModified();
        };
        nameBorder.Content = nameEntry;

        // Static int value
        var valEntry = NumberEntry(block.VariableValue, v => block.VariableValue = v, "#2A1840");

        // Pin source picker
        var pinPicker = AllPinPicker(block, b => b.VariableSourcePin, (b, v) => b.VariableSourcePin = v);
        // As in the print block, the value entry and the pin picker share column 4, and the stored
        // flag decides which one starts visible.
        pinPicker.IsVisible = block.VariableFromPin;
        valEntry.IsVisible = !block.VariableFromPin;

        var switchPin = new Switch
        {
            IsToggled = block.VariableFromPin,
            OnColor = Color.FromArgb("#BB86FC"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            ScaleX = 0.75,
            ScaleY = 0.75
        };
        // Switching mode only hides the other control. The unused VariableValue or
        // VariableSourcePin stays on the block.
        switchPin.Toggled += (_, e) =>
        {
            block.VariableFromPin = e.Value;
            valEntry.IsVisible = !e.Value;
            pinPicker.IsVisible = e.Value;
            NotifyCodeModified();
        };

        // Name and value columns have fixed widths of 90 and 80. Column 7 is the empty star
        // spacer, and the delete button is in column 8.
        var g = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(90), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(80), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };
        g.Add(AccentBar("#BB86FC"), 0, 0);
        g.Add(Lbl("📦 set", "#BB86FC", true), 1, 0);
        g.Add(nameBorder, 2, 0);
        g.Add(Lbl("="), 3, 0);
        g.Add(valEntry, 4, 0);
        g.Add(pinPicker, 4, 0);
        g.Add(Lbl("pin", "#6E7681", false), 5, 0);
        g.Add(switchPin, 6, 0);
        g.Add(DeleteBtn(block), 8, 0);
        border.Content = g;
        return border;
    }
}
