/*
 * Builds the editor rows for several block kinds. Each row is a Grid placed inside the border
 * returned by BlockShell, with a 4-wide accent bar in column 0 and the delete button in a final
 * 30-wide column; a star column just before the delete button takes up the leftover width, so the
 * button sits at the right edge. Editable controls are bound straight to properties of the given
 * CodeBlock. Each change handler first writes the new value into the block and then calls
 * NotifyCodeModified, so the model is already updated when the change is announced. Rows with a
 * switch put two alternative controls in one grid column and flip their IsVisible, so only one of
 * them shows at a time.
 */
using CylaRex.Engine;
using CylaRex.Helpers;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    /// <summary>
    /// Fixed height requested by the baud picker in the bluetooth.begin row.
    /// </summary>
    private const double BlkBtn = 32;

    // ── Serial.read() block (no params) ───────────────────────────────

    private View MakeSerialReadBlock(CodeBlock block)
    {
        // Serial.read() has no parameters, so the row holds only the accent bar, the label and the
        // delete button; column 2 is an empty spacer.
        var border = BlockShell("#061A29", block);
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 6
        };
        grid.Add(AccentBar("#0EA5E9"), 0);
        grid.Add(Lbl("📥 Serial.read()", "#0EA5E9", true), 1);
        grid.Add(DeleteBtn(block), 3);
        border.Content = grid;
        return border;
    }

    // ── bluetooth.begin(...) ──────────────────────────────────────────

    private View MakeBluetoothBeginBlock(CodeBlock block)
    {
        var border = BlockShell("#0A1430", block);

        // SelectedItem is matched against the int list, so a stored BtBaud that is not one of
        // these ten rates leaves the picker with nothing selected.
        var baudPicker = new Picker
        {
            ItemsSource = new List<int> { 300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 },
            SelectedItem = block.BtBaud,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#122048"),
            FontSize = 11,
            WidthRequest = 90,
            HeightRequest = BlkBtn
        };
        baudPicker.SelectedIndexChanged += (_, _) =>
        {
            // The pattern check skips the write when nothing is selected (SelectedItem is null),
            // so BtBaud keeps its old value instead of being overwritten.
            if (baudPicker.SelectedItem is int v)
            {
                block.BtBaud = v;
                NotifyCodeModified();
            }
        };

        // Column use: accent, label, baud picker, ")", "TX:", 82-wide TX picker, "RX:", 82-wide RX
        // picker, spacer, delete.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(82),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(82),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };

        grid.Add(AccentBar("#5B9BFF"), 0);
        grid.Add(Lbl("📶 bluetooth.begin(", "#5B9BFF", true), 1);
        grid.Add(baudPicker, 2);
        grid.Add(Lbl(")"), 3);
        grid.Add(Lbl("TX:"), 4);
        // PinPicker gets a getter and a setter lambda, so one helper can edit either pin; TX and
        // RX are kept in separate properties, BtTxPin and BtRxPin.
        grid.Add(PinPicker(block, b => b.BtTxPin, (b, v) => b.BtTxPin = v), 5);
        grid.Add(Lbl("RX:"), 6);
        grid.Add(PinPicker(block, b => b.BtRxPin, (b, v) => b.BtRxPin = v), 7);
        grid.Add(DeleteBtn(block), 9);

        border.Content = grid;
        return border;
    }

    // ── bluetooth.print / println ─────────────────────────────────────

    private View MakeBluetoothPrintBlock(CodeBlock block, bool newline)
    {
        var border = BlockShell("#0A1430", block);
        // The newline flag only changes the label text; both variants edit the same SerialMessage,
        // SerialPin and SerialPrintPin fields of the block.
        string label = newline ? "📶 bluetooth.println(" : "📶 bluetooth.print(";

        var msgBorder = new Border
        {
            BackgroundColor = Color.FromArgb("#122048"),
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
        msgEntry.TextChanged += (_, e) =>
        {
            // A null text is stored as an empty string, so this handler never writes null into
            // SerialMessage.
            block.SerialMessage = e.NewTextValue ?? "";
            NotifyCodeModified();
        };
        msgBorder.Content = msgEntry;

        // Both the text box and the pin picker are built every time, and SerialPrintPin decides
        // which one shows first; the hidden one keeps its value, so switching back brings back the
        // earlier text or pin.
        var pinPicker = SerialValuePicker(block, b => b.SerialPin, (b, v) => b.SerialPin = v);
        pinPicker.IsVisible = block.SerialPrintPin;
        msgBorder.IsVisible = !block.SerialPrintPin;

        var sw = new Switch
        {
            IsToggled = block.SerialPrintPin,
            OnColor = Color.FromArgb("#5B9BFF"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center
        };
        sw.ScaleX = 0.75; sw.ScaleY = 0.75;
        sw.Toggled += (_, e) =>
        {
            // The flag is stored first, then the two controls swap visibility, and only then is
            // the change announced; for example, turning the switch on hides the text box, shows
            // the pin picker and sets SerialPrintPin to true.
            block.SerialPrintPin = e.Value;
            msgBorder.IsVisible = !e.Value;
            pinPicker.IsVisible = e.Value;
            NotifyCodeModified();
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };
        grid.Add(AccentBar("#5B9BFF"), 0);
        grid.Add(Lbl(label, "#5B9BFF", true), 1);
        // msgBorder and pinPicker share column 2; the IsVisible settings above keep them from
        // showing together.
        grid.Add(msgBorder, 2);
        grid.Add(pinPicker, 2);
        grid.Add(Lbl(")"), 3);
        grid.Add(Lbl("pin", "#6E7681", false), 4);
        grid.Add(sw, 5);
        grid.Add(DeleteBtn(block), 7);

        border.Content = grid;
        return border;
    }

    // ── bluetooth.read() ──────────────────────────────────────────────

    private View MakeBluetoothReadBlock(CodeBlock block)
    {
        var border = BlockShell("#0A1430", block);
        // Same layout as the Serial.read() row, only with the Bluetooth colours and label.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 6
        };
        grid.Add(AccentBar("#5B9BFF"), 0);
        grid.Add(Lbl("📥 bluetooth.read()", "#5B9BFF", true), 1);
        grid.Add(DeleteBtn(block), 3);
        border.Content = grid;
        return border;
    }

    // ── read distance (Ultrasonic HC-SR04) ────────────────────────────

    private View MakeUltrasonicReadBlock(CodeBlock block)
    {
        var border = BlockShell("#061C1C", block);
        // Column use: accent, label, "trig:", 82-wide trig picker, "echo:", 82-wide echo picker,
        // the fixed "→ ULTRASONIC" label, spacer, delete.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(82),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(82),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };
        grid.Add(AccentBar("#44DDDD"), 0);
        grid.Add(Lbl("📏 read distance", "#44DDDD", true), 1);
        grid.Add(Lbl("trig:"), 2);
        // The trig and echo pins are stored separately, in UltrasonicTrigPin and
        // UltrasonicEchoPin, through the same getter/setter pattern as the Bluetooth pins.
        grid.Add(PinPicker(block, b => b.UltrasonicTrigPin, (b, v) => b.UltrasonicTrigPin = v), 3);
        grid.Add(Lbl("echo:"), 4);
        grid.Add(PinPicker(block, b => b.UltrasonicEchoPin, (b, v) => b.UltrasonicEchoPin = v), 5);
        // This label is fixed text; the row has no field for choosing where the reading goes.
        grid.Add(Lbl("→ ULTRASONIC", "#44DDDD"), 6);
        grid.Add(DeleteBtn(block), 8);
        border.Content = grid;
        return border;
    }

    // ── set VARIABLE = number OR analog pin reading ──────────────────

    private View MakeSetVariableBlock(CodeBlock block)
    {
        var border = BlockShell("#1A1028", block);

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
            // Only a null text falls back to "myVar"; an empty string is stored as it is, so
            // clearing the box leaves VariableName empty.
            block.VariableName = e.NewTextValue ?? "myVar";
            // The pickers are refilled before the change is announced, and this runs on every
            // keystroke, so each partial name typed along the way is passed through as well.
            RefillVariablePickers();
            NotifyCodeModified();
        };
        nameBorder.Content = nameEntry;

        // The entry starts from VariableValue and writes back through the lambda; it is shown only
        // while the value does not come from a pin.
        var valEntry = NumberEntry(block.VariableValue,
            v => block.VariableValue = v, "#2A1840", true);

        var pinPicker = AllPinPicker(block, b => b.VariableSourcePin, (b, v) => b.VariableSourcePin = v,
            null, true);
        // VariableFromPin decides which source control shows first; both stay in the row so that
        // toggling can swap them.
        pinPicker.IsVisible = block.VariableFromPin;
        valEntry.IsVisible = !block.VariableFromPin;

        var sw = new Switch
        {
            IsToggled = block.VariableFromPin,
            OnColor = Color.FromArgb("#BB86FC"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center
        };
        sw.ScaleX = 0.75; sw.ScaleY = 0.75;
        sw.Toggled += (_, e) =>
        {
            // The same order as the Bluetooth print switch: store the flag, swap which of valEntry
            // and pinPicker is visible, then call NotifyCodeModified.
            block.VariableFromPin = e.Value;
            valEntry.IsVisible = !e.Value;
            pinPicker.IsVisible = e.Value;
            NotifyCodeModified();
        };

        // Column 4 is fixed at 80 wide because either the number entry or the pin picker fills it,
        // so the row width stays the same when the switch is flipped.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(90),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(80),   // entry OR picker
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };
        grid.Add(AccentBar("#BB86FC"), 0);
        grid.Add(Lbl("📦 set", "#BB86FC", true), 1);
        grid.Add(nameBorder, 2);
        grid.Add(Lbl("="), 3);
        grid.Add(valEntry, 4);
        // pinPicker shares column 4 with valEntry; only one of them is visible at any time.
        grid.Add(pinPicker, 4);
        grid.Add(Lbl("pin", "#6E7681", false), 5);
        grid.Add(sw, 6);
        // The delete button goes in column 8, after the star spacer in column 7, the same
        // right-edge placement used by every row here.
        grid.Add(DeleteBtn(block), 8);

        border.Content = grid;
        return border;
    }
}
