/*
 * Builds the editor views for motor control, servo write, Serial.begin and Serial.print/println
 * blocks, and writes every user edit straight back into the CodeBlock it was built from. Each
 * Make…Block method wraps a Grid row in BlockShell and lays out labels, pickers, switches and a
 * delete button in fixed column slots. Every change handler first updates the block and then calls
 * NotifyCodeModified. The motor name picker lists only names that come from MotorInit blocks. So
 * that list reflects the blocks present at the moment the view is built, and a picked name is
 * resolved again across _blocks through CodeBlock.ResolveMotorReferences.
 */
using CylaRex.Services;
using CylaRex.Helpers;
using CylaRex.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.Views;

// SimulationPage2 — Motor / Servo / Serial block editors.
public partial class SimulationPage2
{
    // ── Motor name Picker — populated from blocks that have already been defined ─
    // Which motor names are defined by MotorInit blocks anywhere in the current page.
    private Microsoft.Maui.Controls.View MotorNamePicker(CodeBlock block)
    {
        // Pull candidate names from MotorInit blocks on the stage — never freetext.
        var names = GetDefinedMotorNames().ToArray();
        // Preserve a previously-set name so renaming flows still save it.
        if (!string.IsNullOrWhiteSpace(block.MotorName) && !names.Contains(block.MotorName))
            names = names.Append(block.MotorName).ToArray();

        // The picker sits inside a rounded, borderless Border so the dark orange background shows
        // behind the transparent picker. DirectionPicker uses the same styling, so the two
        // controls look alike on the motor row.
        var border = new Microsoft.Maui.Controls.Border
        {
            Padding  = new Microsoft.Maui.Thickness(4, 0),
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#7A3800"),
            StrokeThickness = 0,
        };
        border.StrokeShape = new RoundRectangle { CornerRadius = 6 };

        var picker = new Microsoft.Maui.Controls.Picker
        {
            TextColor = Colors.White,
            FontSize  = BlkFont,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
        };
        foreach (var n in names) picker.Items.Add(n);
        // A block name that is not in the list gives −1, which leaves the picker empty. The handler
        // is attached only after this assignment, so that first selection does not write into
        // block.MotorName. The block keeps its old value until the user actually picks a name.
        var idx = Array.IndexOf(names, block.MotorName);
        picker.SelectedIndex = idx;

        // SelectedItem can be null, for example when the list is empty, and then the name is left
        // unchanged. Even so, NotifyCodeModified runs on every index change.
        picker.SelectedIndexChanged += (_, _) =>
        {
            if (picker.SelectedItem is string name)
            {
                block.MotorName = name;
                // Runs after the assignment so the whole block tree is re-resolved against the
                // newly chosen name.
                CodeBlock.ResolveMotorReferences(_blocks);
            }
            NotifyCodeModified();
        };
        border.Content = picker;
        return border;
    }

    /// <summary>
    /// Walks AllBlocks(_blocks) and keeps non-blank names from MotorInit blocks. Distinct keeps the
    /// first occurrence and uses case-sensitive string equality, so "Left" and "left" both stay in
    /// the list.
    /// </summary>
    private IEnumerable<string> GetDefinedMotorNames() =>
        AllBlocks(_blocks)
            .Where(b => b.BlockType == CodeBlockType.MotorInit)
            .Select(b => b.MotorName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct();

    // ── Motor Control ─────────────────────────────────────────────────────────
    // Top row: motor label, direction and speed as value-or-var; name picker row below.
    // block.MotorName is structural — must be a name defined by a Motor Init block.
    private Microsoft.Maui.Controls.View MakeMotorControlBlock(CodeBlock block)
    {
        // The block is laid out as two stacked rows: direction and speed on top, and the motor
        // name below.
        var border = BlockShell("#1A1008", block);
        var outer = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 4 };

        // Speed row: value | var
        var (speedView, speedPickerView, speedToggle) = ValueOrVarControls(block,
            block.MotorSpeed, v => block.MotorSpeed = Math.Clamp(v, 0, 255), "#2A1800");

        // Column 7 is a star column left empty, which pushes the 30-wide delete button in column 8
        // to the right edge. Column 4 is sized to 60 so the speed value control and the variable
        // picker fit in the same slot.
        var speedGrid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(100),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(60),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 6
        };
        speedGrid.Add(AccentBar("#F97316"), 0);
        speedGrid.Add(Lbl("⚙️ motor", color: "#F97316", bold: true), 1);
        speedGrid.Add(DirectionPicker(block), 2);
        speedGrid.Add(Lbl("speed"), 3);
        // speedView and speedPickerView share column 4; which of them shows is left to
        // ValueOrVarControls and its toggle. The setter passed above clamps the speed to 0–255, so
        // an entry of 300 is stored as 255 and −5 as 0.
        speedGrid.Add(speedView, 4);
        speedGrid.Add(speedPickerView, 4);
        speedGrid.Add(Lbl("var", "#888", false), 5);
        speedGrid.Add(speedToggle, 6);
        speedGrid.Add(DeleteBtn(block), 8);
        outer.Children.Add(speedGrid);

        // Name row (fixed width)
        var nameGrid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions = { new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(100), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 5,
            Margin = new Microsoft.Maui.Thickness(0, 1, 0, 0)
        };
        // A 2-wide centred bar in the 4-wide first column, placed in the same column position as
        // the accent bar in the speed row above.
        nameGrid.Add(new BoxView { Color = Color.FromArgb("#F97316"), WidthRequest = 2, CornerRadius = 1, HorizontalOptions = LayoutOptions.Center }, 0);
        nameGrid.Add(Lbl("name"), 1);
        nameGrid.Add(MotorNamePicker(block), 2);
        outer.Children.Add(nameGrid);

        border.Content = outer;
        return border;
    }

    private View DirectionPicker(CodeBlock block)
    {
        var border = new Border
        {
            Padding = new Microsoft.Maui.Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#7A3800"),
            StrokeThickness = 0
        };
        border.StrokeShape = new RoundRectangle { CornerRadius = 6 };
        var picker = new Picker
        {
            TextColor = Colors.White,
            FontSize = BlkFont,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
        };
        picker.Items.Add("Forward");
        picker.Items.Add("Backward");
        picker.Items.Add("Stop");
        // Any value other than "Backward" or "Stop" shows as Forward. The handler is attached
        // afterwards, so this display-only default leaves block.MotorDirection unchanged until the
        // user makes a choice.
        picker.SelectedIndex = block.MotorDirection switch { "Backward" => 1, "Stop" => 2, _ => 0 };
        picker.SelectedIndexChanged += (_, _) =>
        {
            // Index −1 also maps to "Forward", so MotorDirection only ever receives one of the
            // three listed strings.
            block.MotorDirection = picker.SelectedIndex switch { 1 => "Backward", 2 => "Stop", _ => "Forward" };
            NotifyCodeModified();
        };
        border.Content = picker;
        return border;
    }

    // ── Servo Write ───────────────────────────────────────────────────────────
    // servo.write(<value or var>°)
    private View MakeServoWriteBlock(CodeBlock block)
    {
        var border = BlockShell("#0A1A1E", block);

        // The angle setter clamps to 0–180, so an entry of 200 is stored as 180.
        var (angleView, angleTypePicker, angleToggle) = ValueOrVarControls(block,
            block.ServoAngle, v => block.ServoAngle = Math.Clamp(v, 0, 180), "#0D2A30");

        var grid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(70),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(60),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };
        grid.Add(AccentBar("#22D3EE"), 0);
        grid.Add(Lbl("🎯 servo", color: "#22D3EE", bold: true), 1);
        // The servo pin is read and written through these accessors, so the shared PwmPinPicker
        // edits ServoPin rather than another pin field.
        grid.Add(PwmPinPicker(block, b => b.ServoPin, (b, v) => b.ServoPin = v), 2);
        grid.Add(Lbl(".write("), 3);
        grid.Add(angleView, 4);
        // The angle value control and the type picker overlap in column 4, as on the motor speed
        // row.
        grid.Add(angleTypePicker, 4);
        grid.Add(Lbl("°)"), 5);
        grid.Add(Lbl("var", "#BB86FC", false), 6);
        grid.Add(angleToggle, 7);
        grid.Add(DeleteBtn(block), 9);

        border.Content = grid;
        return border;
    }

    // ── Serial Begin / Print ──────────────────────────────────────────────────
    private View MakeSerialBeginBlock(CodeBlock block)
    {
        var border = BlockShell("#061A29", block);

        // Standard Arduino baud rates only.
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
        // The initializer assigns ItemsSource before SelectedItem, so block.SerialBaud is matched
        // against a list that is already filled. A stored baud outside the list has no entry to
        // select.
        baudPicker.SelectedIndexChanged += (_, _) =>
        {
            // The pattern check writes the baud and notifies only when an int is actually
            // selected.
            if (baudPicker.SelectedItem is int b) { block.SerialBaud = b; NotifyCodeModified(); }
        };

        var grid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 6
        };
        grid.Add(AccentBar("#0EA5E9"), 0);
        grid.Add(Lbl("📡 Serial.begin(", color: "#0EA5E9", bold: true), 1);
        grid.Add(baudPicker, 2);
        grid.Add(Lbl(")"), 3);
        grid.Add(DeleteBtn(block), 5);

        border.Content = grid;
        return border;
    }

    // ── Serial Print / Println ────────────────────────────────────────────────
    // Two modes: text message (default) or variable pin.
    private View MakeSerialPrintBlock(CodeBlock block, bool newline)
    {
        var border = BlockShell("#061A29", block);
        // The same builder serves both print and println; newline only changes the caption text.
        var label = newline ? "📡 Serial.println(" : "📡 Serial.print(";

        var msgBorder = new Border
        {
            Padding = new Microsoft.Maui.Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#0A2A3D"),
            StrokeThickness = 0,
            WidthRequest = 130
        };
        msgBorder.StrokeShape = new RoundRectangle { CornerRadius = 6 };
        var msgEntry = new Entry
        {
            Text = block.SerialMessage,
            TextColor = Colors.White,
            FontSize = 11,
            Placeholder = "text...",
            PlaceholderColor = Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // A null new text is stored as an empty string, and NotifyCodeModified fires on every
        // keystroke.
        msgEntry.TextChanged += (_, e) => { block.SerialMessage = e.NewTextValue ?? ""; NotifyCodeModified(); };
        msgBorder.Content = msgEntry;

        // Pin variable picker (ANY $pinN, regardless of analog/digital/value source)
        var pinPicker = SerialValuePicker(block,
            b => b.SerialPin, (b, v) => b.SerialPin = v);
        // Exactly one of the message entry and the pin picker is visible at a time, decided by
        // SerialPrintPin. Both stay built.
        pinPicker.IsVisible = block.SerialPrintPin;
        msgBorder.IsVisible = !block.SerialPrintPin;

        // Variable toggle — switches between the message entry and the pin picker.
        var varToggle = new Switch
        {
            IsToggled = block.SerialPrintPin,
            OnColor = Color.FromArgb("#0EA5E9"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            ScaleX = 0.75, ScaleY = 0.75
        };
        // Toggling only flips SerialPrintPin and swaps which control is visible. SerialMessage and
        // SerialPin are both kept, so switching back brings the earlier text or pin back.
        varToggle.Toggled += (_, e) =>
        {
            block.SerialPrintPin = e.Value;
            msgBorder.IsVisible    = !e.Value;
            pinPicker.IsVisible    = e.Value;
            NotifyCodeModified();
        };

        var grid = new Microsoft.Maui.Controls.Grid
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
        grid.Add(AccentBar("#0EA5E9"), 0);
        grid.Add(Lbl(label, color: "#0EA5E9", bold: true), 1);
        grid.Add(msgBorder, 2);
        grid.Add(pinPicker, 2);   // layered on top of msgBorder so the block expands to show either
        grid.Add(Lbl(")"), 3);
        grid.Add(Lbl("pin", "#6E7681", false), 4);
        grid.Add(varToggle, 5);
        // Column 6 is the empty star column, so the delete button lands in the 30-wide column at
        // the right edge.
        grid.Add(DeleteBtn(block), 7);

        border.Content = grid;
        return border;
    }
}
