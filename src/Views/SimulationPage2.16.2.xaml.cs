/*
 * Builds the editor views for four kinds of code blocks: a function call, an LCD print, an LCD
 * clear and an LCD backlight switch. Each builder takes a CodeBlock, fills a shell from BlockShell
 * with a Grid row, and returns the shell. Every input control starts from the block's current
 * fields. Its event handler writes the new value straight back into that same block and then calls
 * NotifyCodeModified, so the block object stays the single shared state behind the view. Most rows
 * put an accent bar in column 0 and the delete button in the last fixed-width column.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Services;
using CylaRex.ViewModels;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    // ═══════════════════════════════════════════════════
    // NEW AVR BUILDER BLOCK BUILDERS
    // ═══════════════════════════════════════════════════

    private View MakeCallFunctionBlock(CodeBlock block)
    {
        var border = BlockShell("#0A1E1A", block);
        var s = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#0A2A24"),
            StrokeThickness = 0,
            WidthRequest    = 110
        };
        s.StrokeShape = new RoundRectangle { CornerRadius = 6 };
        var ne = new Entry
        {
            Text = block.FunctionName,
            TextColor = Colors.White, FontSize = 11,
            Placeholder = "name",
            PlaceholderColor = Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // The ?? fallback only catches a null text value, so clearing the entry stores an empty
        // string rather than "myFunc".
        ne.TextChanged += (_, e) => { block.FunctionName = e.NewTextValue ?? "myFunc"; NotifyCodeModified(); };
        s.Content = ne;

        // Column 3 is a Star column that nothing is added to; it takes up the spare width so the
        // delete button sits in the 30px column at the right edge.
        var row = new Grid
        {
            ColumnDefinitions = { new(4), new(GridLength.Auto), new(110), new(GridLength.Star), new(30) },
            ColumnSpacing = 6
        };
        row.Add(AccentBar("#00BFA5"), 0, 0);
        row.Add(Lbl("📞 call", "#00BFA5", true), 1, 0);
        row.Add(s, 2, 0);
        row.Add(DeleteBtn(block), 4, 0);
        border.Content = row;
        return border;
    }

    // ── lcd.print block ────────────────────────────────
    private View MakeLcdPrintBlock(CodeBlock block)
    {
        var wrap = BlockShell("#051A0A", block);

        // Row picker
        var rowPicker = new Picker
        {
            TextColor = Colors.White, BackgroundColor = Color.FromArgb("#0D2A18"),
            FontSize = BlkFont, WidthRequest = 68, HeightRequest = BlkBtn
        };
        // Item i is labelled "R{i}", so the selected index equals the row number stored in LcdRow.
        for (int i = 0; i < 4; i++) rowPicker.Items.Add($"R{i}");
        // The clamp keeps an out-of-range stored row inside the four items: 7 shows as R3 and -1
        // shows as R0. The handler is attached after this line, so the initial selection does not
        // write back or raise NotifyCodeModified.
        rowPicker.SelectedIndex = Math.Clamp(block.LcdRow, 0, 3);
        rowPicker.SelectedIndexChanged += (_, _) =>
        {
            // The guard skips index -1, which a Picker reports when it has no selection, so LcdRow
            // is only ever set to 0–3 here.
            if (rowPicker.SelectedIndex >= 0) { block.LcdRow = rowPicker.SelectedIndex; NotifyCodeModified(); }
        };

        // Col picker (0-19)
        var colPicker = new Picker
        {
            TextColor = Colors.White, BackgroundColor = Color.FromArgb("#0D2A18"),
            FontSize = BlkFont, WidthRequest = 72, HeightRequest = BlkBtn
        };
        // These are twenty column items, C0 to C19, and each index matches the value stored in
        // LcdCol.
        for (int i = 0; i < 20; i++) colPicker.Items.Add($"C{i}");
        // The clamp keeps a stored column inside the list, for example 25 shows as C19. As with
        // the row picker, the handler is attached afterward, so this does not fire it.
        colPicker.SelectedIndex = Math.Clamp(block.LcdCol, 0, 19);
        colPicker.SelectedIndexChanged += (_, _) =>
        {
            if (colPicker.SelectedIndex >= 0) { block.LcdCol = colPicker.SelectedIndex; NotifyCodeModified(); }
        };

        // Text message entry
        var msgEntry = new Entry
        {
            Text = block.LcdText,
            TextColor = Colors.White, FontSize = BlkFont,
            Placeholder = "اكتب النص...",
            PlaceholderColor = Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // Text inside styled container (same as serial.println)
        msgEntry.TextChanged += (_, e) => { block.LcdText = e.NewTextValue ?? ""; NotifyCodeModified(); };
        var msgBorder = new Border
        {
            Padding = new Thickness(6, 0), BackgroundColor = Color.FromArgb("#0A2A14"),
            StrokeThickness = 0, HorizontalOptions = LayoutOptions.Fill
        };
        msgBorder.StrokeShape = new RoundRectangle { CornerRadius = 6 };
        msgBorder.Content = msgEntry;

        // Variable picker
        var varPicker = MakeVariablePicker(block,
            getter: b => b.LcdVarName,
            setter: (b, v) => b.LcdVarName = v);

        // Exactly one of the text box and the variable picker is visible, chosen by LcdPrintVar.
        // The toggle handler below flips both together so they stay mutually exclusive.
        msgBorder.IsVisible = !block.LcdPrintVar;
        varPicker.IsVisible = block.LcdPrintVar;

        // Toggle: show variable value
        var toggle = new Switch
        {
            IsToggled = block.LcdPrintVar,
            OnColor = Color.FromArgb("#22C55E"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            ScaleX = 0.75,
            ScaleY = 0.75
        };
        toggle.Toggled += (_, e) =>
        {
            // The block field is updated first, and then the visibility is changed, so the view
            // and the stored mode always agree.
            block.LcdPrintVar = e.Value;
            msgBorder.IsVisible = !e.Value;
            varPicker.IsVisible = e.Value;
            NotifyCodeModified();
        };

        // Row 1: lcd.print(R ,C) var ☑
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new(4), new(GridLength.Auto),
                new(68), new(GridLength.Auto), new(72), new(GridLength.Auto),
                new(GridLength.Auto), new(GridLength.Auto),
                new(GridLength.Star), new(30)
            },
            ColumnSpacing = 3
        };
        // Columns 2 and 4 have the same fixed widths (68 and 72) as the two pickers' WidthRequest.
        // Column 8 is an empty Star column that pushes the delete button to column 9.
        row.Add(AccentBar("#22C55E"), 0, 0);
        row.Add(Lbl("📝 print(", "#22C55E", true), 1, 0);
        row.Add(rowPicker, 2, 0);
        row.Add(Lbl(",", "#AAAAAA"), 3, 0);
        row.Add(colPicker, 4, 0);
        row.Add(Lbl(")"), 5, 0);
        row.Add(Lbl("var", "#6E7681"), 6, 0);
        row.Add(toggle, 7, 0);
        row.Add(DeleteBtn(block), 9, 0);

        // Row 2: text entry or variable name dropdown — indented 8px
        var row2 = new Grid
        {
            ColumnDefinitions =
            {
                new(8), new(GridLength.Star), new(6)   // 8px indent, fill, right inset
            },
            Padding = new Thickness(0, 0, 0, 4)
        };
        // Both controls share cell (1,0) of the second row. Because only one is visible at a time,
        // they swap in place without changing the layout.
        row2.Add(msgBorder,  1, 0);
        row2.Add(varPicker,  1, 0);

        var col = new VerticalStackLayout { Spacing = 0 };
        col.Add(row);
        col.Add(row2);
        wrap.Content = col;
        return wrap;
    }

    // ── lcd.clear block ────────────────────────────────
    private View MakeLcdClearBlock(CodeBlock block)
    {
        // This block has no editable fields, so the only control wired to the block is the delete
        // button.
        var wrap = BlockShell("#051A0A", block);
        var row = new Grid
        {
            ColumnDefinitions = { new(4), new(GridLength.Auto), new(GridLength.Star), new(30) },
            ColumnSpacing = 6
        };
        row.Add(AccentBar("#22C55E"), 0, 0);
        row.Add(Lbl("🗑 lcd.clear()", "#22C55E", true), 1, 0);
        row.Add(DeleteBtn(block), 3, 0);
        wrap.Content = row;
        return wrap;
    }

    // ── lcd.backlight block ────────────────────────────
    private View MakeLcdBacklightBlock(CodeBlock block)
    {
        var wrap = BlockShell("#051A0A", block);

        var toggle = new Switch
        {
            IsToggled = block.LcdBacklightOn,
            OnColor = Color.FromArgb("#22C55E"),
            ThumbColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            ScaleX = 0.85f,
            ScaleY = 0.85f
        };

        // ON and OFF are separate labels that both sit in column 3. Only one is visible at a time,
        // so together they act as a single status label.
        var onLbl  = Lbl("ON",  "#22C55E", true);
        var offLbl = Lbl("OFF", "#EF4444", true);
        onLbl.IsVisible  = block.LcdBacklightOn;
        offLbl.IsVisible = !block.LcdBacklightOn;

        // The handler keeps LcdBacklightOn and the two labels' visibility in step. For example,
        // switching off sets the field to false, hides ON and shows OFF.
        toggle.Toggled += (_, e) =>
        {
            block.LcdBacklightOn = e.Value;
            onLbl.IsVisible  = e.Value;
            offLbl.IsVisible = !e.Value;
            NotifyCodeModified();
        };

        var row = new Grid
        {
            ColumnDefinitions = { new(4), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(30) },
            ColumnSpacing = 6
        };
        row.Add(AccentBar("#22C55E"), 0, 0);
        row.Add(Lbl("💡 lcd.backlight", "#22C55E", true), 1, 0);
        row.Add(toggle, 2, 0);
        row.Add(onLbl, 3, 0);
        row.Add(offLbl, 3, 0);
        row.Add(DeleteBtn(block), 5, 0);
        wrap.Content = row;
        return wrap;
    }
}
