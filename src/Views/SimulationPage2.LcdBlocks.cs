/*
 * Builds the views for four character-display blocks (print, clear, backlight and font) from a
 * CodeBlock, wrapping each in a BlockShell whose content is set last. All state lives in the
 * block's Lcd properties: controls start from those values, and each event handler writes the new
 * value back into the same block, updates any sibling controls and calls NotifyCodeModified. Each
 * block is a Grid with an accent bar in column 0, a Star spacer and a delete button in a fixed
 * 30-wide last column.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Media;
using CylaRex.Engine;
using CylaRex.Helpers;
using AppTheme = CylaRex.Helpers.Theme;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // ───────────────────────── LCD BLOCKS ─────────────────────────

    private View MakeLcdPrintBlock(CodeBlock block)
    {
        // The shell is created first, but its Content is assigned only after all child controls
        // and their handlers have been wired.
        var shell = BlockShell("#051A0A", block);

        var rowPicker = new Picker
        {
            TextColor = Colors.White, BackgroundColor = Color.FromArgb("#0D2A18"),
            FontSize = BlkFont, WidthRequest = 68, HeightRequest = BlkBtn
        };
        // The row picker offers four entries, R0 to R3, so an item's index equals the stored row
        // number.
        for (int i = 0; i < Models.Components.LcdDisplay.Rows; i++) rowPicker.Items.Add($"R{i}");
        // The clamp covers only the display: a stored LcdRow of 7 shows as R3, but the block keeps
        // 7 until the user picks a row.
        rowPicker.SelectedIndex = Math.Clamp(block.LcdRow, 0, Models.Components.LcdDisplay.Rows - 1);
        // SelectedIndex can be -1 when nothing is selected, so the guard keeps that value from
        // ever reaching LcdRow.
        rowPicker.SelectedIndexChanged += (_, _) =>
        { if (rowPicker.SelectedIndex >= 0) { block.LcdRow = rowPicker.SelectedIndex; NotifyCodeModified(); } };

        var colPicker = new Picker
        {
            TextColor = Colors.White, BackgroundColor = Color.FromArgb("#0D2A18"),
            FontSize = BlkFont, WidthRequest = 72, HeightRequest = BlkBtn
        };
        // Columns run from C0 to C19, and the index again equals the stored column.
        for (int i = 0; i < Models.Components.LcdDisplay.Cols; i++) colPicker.Items.Add($"C{i}");
        // A stored LcdCol of -2 shows as C0 and one of 25 shows as C19, without changing the
        // block.
        colPicker.SelectedIndex = Math.Clamp(block.LcdCol, 0, Models.Components.LcdDisplay.Cols - 1);
        colPicker.SelectedIndexChanged += (_, _) =>
        { if (colPicker.SelectedIndex >= 0) { block.LcdCol = colPicker.SelectedIndex; NotifyCodeModified(); } };

        var msg = new Entry
        {
            Text = block.LcdText, TextColor = Colors.White,
            FontSize = BlkFont, Placeholder = "اكتب النص...",
            PlaceholderColor = AppTheme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // A null new text is stored as an empty string, and every keystroke marks the program as
        // modified.
        msg.TextChanged += (_, e) => { block.LcdText = e.NewTextValue ?? ""; NotifyCodeModified(); };

        var msgBorder = new Border
        {
            Padding = new Thickness(6, 0),
            BackgroundColor = Color.FromArgb("#0A2A14"),
            StrokeThickness = 0,
            HorizontalOptions = LayoutOptions.Fill,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = msg
        };

        // The shared variable picker receives a getter and setter for LcdVarName rather than the
        // field itself.
        var varPicker = MakeVariablePicker(block, b => b.LcdVarName, (b, v) => b.LcdVarName = v);

        // Exactly one of the text field and the variable picker is visible. Both stay built, so
        // switching modes keeps the other's value in the block.
        msgBorder.IsVisible = !block.LcdPrintVar;
        varPicker.IsVisible = block.LcdPrintVar;

        var varSwitch = new Switch
        {
            IsToggled = block.LcdPrintVar,
            OnColor = Color.FromArgb("#22C55E"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            ScaleX = 0.75, ScaleY = 0.75
        };
        // Toggling changes only LcdPrintVar and visibility, so LcdText and LcdVarName both
        // survive. Switching back shows the earlier text or variable again.
        varSwitch.Toggled += (_, e) =>
        { block.LcdPrintVar = e.Value; msgBorder.IsVisible = !e.Value; varPicker.IsVisible = e.Value; NotifyCodeModified(); };

        // The fixed 68 and 72 column widths match the pickers' WidthRequest values. Column 8 is
        // left empty as a Star spacer that pushes the delete button into column 9.
        var inner = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(new GridLength(4)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(68)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(72)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(30))
            },
            ColumnSpacing = 3
        };
        inner.Add(AccentBar("#22C55E"), 0); // col 0
        inner.Add(Lbl("📝 print(", "#22C55E", true), 1); // col 1
        inner.Add(rowPicker, 2); // col 2
        inner.Add(Lbl(",", "#AAAAAA"), 3); // col 3
        inner.Add(colPicker, 4); // col 4
        inner.Add(Lbl(")"), 5); // col 5
        inner.Add(Lbl("var", "#6E7681"), 6); // col 6
        inner.Add(varSwitch, 7); // col 7
        inner.Add(DeleteBtn(block), 9); // col 9

        // This second row sits under the header, with 8 and 6 unit side margins around a Star
        // column that holds the text or variable input.
        var overlay = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(new GridLength(8)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(6))
            },
            Padding = new Thickness(0,0,0,4)
        };
        // msgBorder and varPicker share column 1 and overlap, which works only because their
        // visibility is always opposite.
        overlay.Add(msgBorder, 1);
        overlay.Add(varPicker, 1);

        var layout = new VerticalStackLayout { Spacing = 0 };
        layout.Add(inner);
        layout.Add(overlay);

        shell.Content = layout;
        return shell;
    }

    /// <summary>
    /// A clear block has no editable properties, so it has only a label and the delete button and
    /// never calls NotifyCodeModified.
    /// </summary>
    private View MakeLcdClearBlock(CodeBlock block)
    {
        var shell = BlockShell("#051A0A", block);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(new GridLength(4)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(30))
            },
            ColumnSpacing = 6
        };
        grid.Add(AccentBar("#22C55E"), 0); // col 0
        grid.Add(Lbl("🗑 lcd.clear()", "#22C55E", true), 1); // col 1
        grid.Add(DeleteBtn(block), 3); // col 3
        shell.Content = grid;
        return shell;
    }

    private View MakeLcdBacklightBlock(CodeBlock block)
    {
        var shell    = BlockShell("#051A0A", block);
        var toggle   = new Switch
        {
            IsToggled = block.LcdBacklightOn,
            OnColor   = Color.FromArgb("#22C55E"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            ScaleX = 0.85f, ScaleY = 0.85f
        };
        // ON and OFF both go into column 3, and exactly one is visible at a time, matching
        // LcdBacklightOn.
        var onLabel  = Lbl("ON",  "#22C55E", true);
        var offLabel = Lbl("OFF", "#EF4444", true);
        onLabel.IsVisible  = block.LcdBacklightOn;
        offLabel.IsVisible = !block.LcdBacklightOn;

        // The handler writes the block value before updating the labels, so the state and the
        // labels change together on each toggle.
        toggle.Toggled += (_, e) =>
        {
            block.LcdBacklightOn = e.Value;
            onLabel.IsVisible  = e.Value;
            offLabel.IsVisible = !e.Value;
            NotifyCodeModified();
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(new GridLength(4)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(30))
            },
            ColumnSpacing = 6
        };
        grid.Add(AccentBar("#22C55E"), 0); // col 0
        grid.Add(Lbl("💡 lcd.backlight", "#22C55E", true), 1); // col 1
        grid.Add(toggle, 2); // col 2
        grid.Add(onLabel, 3); // col 3
        grid.Add(offLabel, 3); // col 3
        grid.Add(DeleteBtn(block), 5); // col 5
        shell.Content = grid;
        return shell;
    }

    // ── LCD — set font ─────────────────────────────────────────────────────────
    private View MakeLcdSetFontBlock(CodeBlock block)
    {
        // Font size moves in steps of 2 within 6 to 48. Colour comes from a fixed set of swatches.
        var shell = BlockShell("#051A0A", block);

        // Font size label
        var sizeLabel = new Label
        {
            Text = $"{block.LcdFontSize:0}", TextColor = Color.FromArgb("#22C55E"),
            FontSize = 13, FontAttributes = FontAttributes.Bold,
            MinimumWidthRequest = 30, HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };

        var btnMinus = new Button
        {
            Text = "A−", BackgroundColor = Color.FromArgb("#0A2A14"),
            TextColor = Colors.White, FontSize = 10, CornerRadius = 5,
            Padding = new Thickness(6, 2), HeightRequest = 28
        };
        btnMinus.Clicked += (_, _) =>
        {
            // The floor is 6: a size of 7 becomes 6 (the larger of 6 and 5), and a size of 6 stays
            // 6 but still marks the program as modified.
            block.LcdFontSize = Math.Max(6f, block.LcdFontSize - 2f);
            sizeLabel.Text = $"{block.LcdFontSize:0}";
            NotifyCodeModified();
        };

        var btnPlus = new Button
        {
            Text = "A+", BackgroundColor = Color.FromArgb("#0A2A14"),
            TextColor = Colors.White, FontSize = 10, CornerRadius = 5,
            Padding = new Thickness(6, 2), HeightRequest = 28
        };
        btnPlus.Clicked += (_, _) =>
        {
            // The ceiling is 48: a size of 47 becomes 48, and 48 stays 48 while still calling
            // NotifyCodeModified.
            block.LcdFontSize = Math.Min(48f, block.LcdFontSize + 2f);
            sizeLabel.Text = $"{block.LcdFontSize:0}";
            NotifyCodeModified();
        };

        // Font color swatches
        var swatches = new (string hex, string name)[]
        {
            ("#44EE44","أخضر"), ("#FFFFFF","أبيض"), ("#FFFF00","أصفر"),
            ("#00FFFF","سماوي"), ("#FF8800","برتقالي"), ("#FF4444","أحمر")
        };
        var colorRow = new HorizontalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        // Only the hex part of each pair is used to build a button. The second element is ignored
        // here.
        foreach (var (hex, _) in swatches)
        {
            // The click handler captures this per-swatch local, so each button writes its own
            // colour.
            var swatch = hex;
            var btn = new Button
            {
                BackgroundColor = Color.FromArgb(hex),
                WidthRequest = 18, HeightRequest = 18,
                CornerRadius = 9, Padding = Thickness.Zero,
                BorderColor = block.LcdFontColor == hex ? Colors.White : Colors.Transparent,
                BorderWidth = 1.5
            };
            // After a click the handler stores the hex, then repaints every swatch's border. Only
            // the button whose background Color equals the clicked colour gets the white border.
            btn.Clicked += (_, _) =>
            {
                block.LcdFontColor = swatch;
                // Buttons are matched by parsed Color values rather than strings. The loop also
                // clears the border of the previously selected swatch.
                foreach (var child in colorRow.Children.OfType<Button>())
                    child.BorderColor = Equals(child.BackgroundColor, Color.FromArgb(swatch))
                        ? Colors.White : Colors.Transparent;
                NotifyCodeModified();
            };
            colorRow.Add(btn);
        }

        // Column 5 is an empty 8-wide gap between the size controls and the swatches, and column 7
        // pushes the delete button to the right edge.
        var inner = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(new GridLength(4)),  // 0 accent
                new ColumnDefinition(GridLength.Auto),             // 1 "🖥 font"
                new ColumnDefinition(GridLength.Auto),             // 2 "A−"
                new ColumnDefinition(GridLength.Auto),             // 3 size label
                new ColumnDefinition(GridLength.Auto),             // 4 "A+"
                new ColumnDefinition(new GridLength(8)),  // 5 gap
                new ColumnDefinition(GridLength.Auto),             // 6 colors
                new ColumnDefinition(GridLength.Star),             // 7 spacer
                new ColumnDefinition(new GridLength(30))  // 8 delete
            },
            ColumnSpacing = 4
        };
        inner.Add(AccentBar("#22C55E"), 0); // col 0
        inner.Add(Lbl("🖥 font", "#22C55E", true), 1); // col 1
        inner.Add(btnMinus, 2); // col 2
        inner.Add(sizeLabel, 3); // col 3
        inner.Add(btnPlus, 4); // col 4
        inner.Add(colorRow, 6); // col 6
        inner.Add(DeleteBtn(block), 8); // col 8
        shell.Content = inner;
        return shell;
    }
}
