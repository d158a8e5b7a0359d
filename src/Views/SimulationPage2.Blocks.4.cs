/*
 * Builds the editor rows for serial and Bluetooth code blocks. Each method wraps a one-row Grid in
 * a BlockShell border and puts a DeleteBtn in the last, fixed-width column. Pickers, entries and
 * switches read their starting values from the CodeBlock they are given. Their handlers write
 * changes straight back to that block and then call NotifyCodeModified. The two print builders
 * hide either a message entry or a pin picker, depending on SerialPrintPin. The Bluetooth print
 * row reads and writes the same SerialMessage, SerialPin and SerialPrintPin fields as the serial
 * print row.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    // ════════════════════════════════════════════════════
    //  SERIAL BLOCKS
    // ════════════════════════════════════════════════════

    View MakeSerialBeginBlock(CodeBlock block)
    {
        // Only the shell colour distinguishes serial from Bluetooth here; all editable state lives
        // on the block, not on these views.
        var border = BlockShell("#061A29", block);
        // The stored SerialBaud is selected by matching it against these boxed ints, so the picker
        // only shows a selection when the block's rate is one of the ten listed values.
        var baudPicker = new Picker
        {
            ItemsSource   = new List<int> { 300,600,1200,2400,4800,9600,19200,38400,57600,115200 },
            SelectedItem  = block.SerialBaud,
            TextColor     = Colors.White,
            BackgroundColor = Color.FromArgb("#0A2A3D"),
            FontSize      = 11,
            WidthRequest  = 90, HeightRequest = BlkBtn
        };
        // The `is int` pattern skips the write when SelectedItem is null, for example when the
        // index drops to -1, so SerialBaud only ever receives a rate from the list.
        baudPicker.SelectedIndexChanged += (_, _) =>
        {
            if (baudPicker.SelectedItem is int b) { block.SerialBaud = b; NotifyCodeModified(); }
        };

        // The Star column soaks up the spare width, which pins the delete button to the right
        // edge; columns 4 and 5 are the spacer and the delete slot.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 4 },           // accent
                new ColumnDefinition { Width = GridLength.Auto }, // "Serial.begin("
                new ColumnDefinition { Width = GridLength.Auto }, // baud picker
                new ColumnDefinition { Width = GridLength.Auto }, // ")"
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 30 }
            },
            ColumnSpacing = 6
        };
        // Every child goes in row 0, since the block is a single line.
        row.Add(AccentBar("#0EA5E9"),                           0, 0);
        row.Add(Lbl("📡 Serial.begin(", "#0EA5E9", bold:true),  1, 0);
        row.Add(baudPicker,                                      2, 0);
        row.Add(Lbl(")"),                                        3, 0);
        row.Add(DeleteBtn(block),                                5, 0);
        border.Content = row;
        return border;
    }

    /// <summary>
    /// The newline flag only changes the label text; the message/pin controls and the fields they
    /// write are the same for print and println.
    /// </summary>
    View MakeSerialPrintBlock(CodeBlock block, bool newline)
    {
        var border  = BlockShell("#061A29", block);
        var func    = newline ? "📡 Serial.println(" : "📡 Serial.print(";

        // Message entry (hidden when pin-mode is on)
        var msgEntry = new Entry
        {
            Text            = block.SerialMessage,
            TextColor       = Colors.White,
            FontSize        = 11,
            Placeholder     = "text...",
            PlaceholderColor= Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // A null NewTextValue is stored as an empty string, so this handler never writes null into
        // SerialMessage; every keystroke raises NotifyCodeModified.
        msgEntry.TextChanged += (_, e) => { block.SerialMessage = e.NewTextValue ?? ""; NotifyCodeModified(); };

        // The fixed 130 width keeps the Auto column from resizing as the user types.
        var msgBorder = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#0A2A3D"),
            StrokeThickness = 0,
            WidthRequest    = 130,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 },
            Content         = msgEntry
        };

        // Pin picker (shown when pin-mode is on)
        var pinPicker = SerialValuePicker(block,
            b => b.SerialPin,
            (b, v) => b.SerialPin = v);
        // The two visibility flags start as opposites of the same value, so exactly one of entry
        // or pin picker is shown.
        pinPicker.IsVisible = block.SerialPrintPin;
        msgBorder.IsVisible = !block.SerialPrintPin;

        // Toggle: Message / Pin
        var modeSwitch = new Switch
        {
            IsToggled  = block.SerialPrintPin,
            OnColor    = Color.FromArgb("#0EA5E9"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center
        };
        // Scale is applied when drawing, so the switch's layout slot keeps its unscaled size even
        // though it looks smaller.
        modeSwitch.ScaleX = 0.75; modeSwitch.ScaleY = 0.75;
        // Toggling only swaps visibility; the hidden control keeps its value, so switching back
        // shows the earlier message or pin again.
        modeSwitch.Toggled += (_, e) =>
        {
            block.SerialPrintPin = e.Value;
            msgBorder.IsVisible  = !e.Value;
            pinPicker.IsVisible  = e.Value;
            NotifyCodeModified();
        };

        // Column 6 is the Star spacer and column 7 the delete slot, matching the indices used
        // below.
        var innerRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 4 },
                new ColumnDefinition { Width = GridLength.Auto },  // func
                new ColumnDefinition { Width = GridLength.Auto },  // msg / pin(overlap)
                new ColumnDefinition { Width = GridLength.Auto },  // ")"
                new ColumnDefinition { Width = GridLength.Auto },  // "pin"
                new ColumnDefinition { Width = GridLength.Auto },  // toggle
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 30 }
            },
            ColumnSpacing = 5
        };
        innerRow.Add(AccentBar("#0EA5E9"), 0, 0);
        innerRow.Add(Lbl(func, "#0EA5E9", bold:true), 1, 0);
        // Message border and pin picker share column 2 and overlap; the toggle handler keeps only
        // one visible at a time.
        innerRow.Add(msgBorder, 2, 0);
        innerRow.Add(pinPicker,  2, 0);
        innerRow.Add(Lbl(")"), 3, 0);
        // The grey "pin" label sits beside the switch and names what turning it on selects.
        innerRow.Add(Lbl("pin", "#6E7681"), 4, 0);
        innerRow.Add(modeSwitch, 5, 0);
        innerRow.Add(DeleteBtn(block), 7, 0);
        border.Content = innerRow;
        return border;
    }

    /// <summary>
    /// A read block has no parameters, so only the label and the delete button are placed; column 2
    /// is the Star spacer.
    /// </summary>
    View MakeSerialReadBlock(CodeBlock block)
    {
        var border = BlockShell("#061A29", block);
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 4 },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 30 }
            },
            ColumnSpacing = 6
        };
        row.Add(AccentBar("#0EA5E9"),                      0, 0);
        row.Add(Lbl("📥 Serial.read()", "#0EA5E9", bold:true), 1, 0);
        row.Add(DeleteBtn(block),                           3, 0);
        border.Content = row;
        return border;
    }

    // ════════════════════════════════════════════════════
    //  BLUETOOTH BLOCKS
    //  User picks TX/RX pins for the BT module.
    // ════════════════════════════════════════════════════

    View MakeBluetoothBeginBlock(CodeBlock block)
    {
        // The Bluetooth builders use a navy shell and a lighter blue accent to set them apart from
        // serial blocks.
        var border = BlockShell("#0A1430", block);       // darker navy for BT
        // This is the same rate list as the serial picker, but it is bound to BtBaud, so the
        // serial and Bluetooth rates are stored separately.
        var baudPicker = new Picker
        {
            ItemsSource   = new List<int> { 300,600,1200,2400,4800,9600,19200,38400,57600,115200 },
            SelectedItem  = block.BtBaud,
            TextColor     = Colors.White,
            BackgroundColor = Color.FromArgb("#122048"),
            FontSize      = 11,
            WidthRequest  = 90, HeightRequest = BlkBtn
        };
        // The null guard works as in the serial picker: only listed rates reach BtBaud.
        baudPicker.SelectedIndexChanged += (_, _) =>
        {
            if (baudPicker.SelectedItem is int b) { block.BtBaud = b; NotifyCodeModified(); }
        };

        // The TX and RX pickers get fixed 82-wide columns so both pin choices line up at a stable
        // width; column 8 is the spacer and column 9 the delete slot.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 4 },
                new ColumnDefinition { Width = GridLength.Auto },  // "bluetooth.begin("
                new ColumnDefinition { Width = GridLength.Auto },  // baud picker
                new ColumnDefinition { Width = GridLength.Auto },  // ")"
                new ColumnDefinition { Width = GridLength.Auto },  // "TX:"
                new ColumnDefinition { Width = 82 },               // TX picker
                new ColumnDefinition { Width = GridLength.Auto },  // "RX:"
                new ColumnDefinition { Width = 82 },               // RX picker
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 30 }
            },
            ColumnSpacing = 5
        };
        row.Add(AccentBar("#5B9BFF"),                              0, 0);
        row.Add(Lbl("📶 bluetooth.begin(", "#5B9BFF", bold:true),  1, 0);
        row.Add(baudPicker,                                         2, 0);
        row.Add(Lbl(")"),                                           3, 0);
        row.Add(Lbl("TX:"),                                         4, 0);
        // PinPicker gets a getter and setter lambda, so the shared helper reads and writes BtTxPin
        // or BtRxPin without knowing which field it serves.
        row.Add(PinPicker(block, b => b.BtTxPin, (b, v) => b.BtTxPin = v), 5, 0);
        row.Add(Lbl("RX:"),                                         6, 0);
        row.Add(PinPicker(block, b => b.BtRxPin, (b, v) => b.BtRxPin = v), 7, 0);
        row.Add(DeleteBtn(block),                                   9, 0);
        border.Content = row;
        return border;
    }

    /// <summary>
    /// Built like the serial print row but with Bluetooth labels and colours; its state lives in
    /// the serial fields, so both kinds of print block store data in the same place on a CodeBlock.
    /// </summary>
    View MakeBluetoothPrintBlock(CodeBlock block, bool newline)
    {
        var border  = BlockShell("#0A1430", block);
        var func    = newline ? "📶 bluetooth.println(" : "📶 bluetooth.print(";

        var msgEntry = new Entry
        {
            Text            = block.SerialMessage,
            TextColor       = Colors.White,
            FontSize        = 11,
            Placeholder     = "text...",
            PlaceholderColor= Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // This writes SerialMessage, the same field the serial print entry uses, with the same
        // null-to-empty rule.
        msgEntry.TextChanged += (_, e) => { block.SerialMessage = e.NewTextValue ?? ""; NotifyCodeModified(); };

        var msgBorder = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#122048"),
            StrokeThickness = 0,
            WidthRequest    = 130,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 },
            Content         = msgEntry
        };

        // The pin choice is stored in SerialPin, and the toggle below uses SerialPrintPin, exactly
        // as in the serial print block.
        var pinPicker = SerialValuePicker(block,
            b => b.SerialPin,
            (b, v) => b.SerialPin = v);
        pinPicker.IsVisible = block.SerialPrintPin;
        msgBorder.IsVisible = !block.SerialPrintPin;

        var modeSwitch = new Switch
        {
            IsToggled  = block.SerialPrintPin,
            OnColor    = Color.FromArgb("#5B9BFF"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center
        };
        modeSwitch.ScaleX = 0.75; modeSwitch.ScaleY = 0.75;
        // Writes the mode flag first, then swaps which of the two overlapping controls is visible,
        // then notifies.
        modeSwitch.Toggled += (_, e) =>
        {
            block.SerialPrintPin = e.Value;
            msgBorder.IsVisible  = !e.Value;
            pinPicker.IsVisible  = e.Value;
            NotifyCodeModified();
        };

        // Uses the same eight-column layout as the serial print row: overlapping message/pin in
        // column 2, the "pin" label and switch in columns 4 and 5, delete in column 7.
        var innerRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 4 },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 30 }
            },
            ColumnSpacing = 5
        };
        innerRow.Add(AccentBar("#5B9BFF"), 0, 0);
        innerRow.Add(Lbl(func, "#5B9BFF", bold:true), 1, 0);
        // Both controls go into column 2, so only the one made visible above shows.
        innerRow.Add(msgBorder, 2, 0);
        innerRow.Add(pinPicker,  2, 0);
        innerRow.Add(Lbl(")"), 3, 0);
        innerRow.Add(Lbl("pin", "#6E7681"), 4, 0);
        innerRow.Add(modeSwitch, 5, 0);
        innerRow.Add(DeleteBtn(block), 7, 0);
        border.Content = innerRow;
        return border;
    }

    /// <summary>
    /// Like the serial read row, this has no editable fields; only the label text and the Bluetooth
    /// colours differ.
    /// </summary>
    View MakeBluetoothReadBlock(CodeBlock block)
    {
        var border = BlockShell("#0A1430", block);
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 4 },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 30 }
            },
            ColumnSpacing = 6
        };
        row.Add(AccentBar("#5B9BFF"),                       0, 0);
        row.Add(Lbl("📥 bluetooth.read()", "#5B9BFF", bold:true), 1, 0);
        row.Add(DeleteBtn(block),                            3, 0);
        border.Content = row;
        return border;
    }
}
