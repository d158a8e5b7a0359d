/*
 * Builds the editable cards for three block types (an RGB LED write, a value map and a motor
 * declaration), each returned as a View for the editor. Each method fills a VerticalStackLayout
 * with one or two Grid rows, then places that layout inside the Border returned by BlockShell.
 * Pickers and number entries write straight back to the CodeBlock through setter lambdas, so the
 * block model is edited live rather than on save. The motor card also re-resolves motor references
 * across the shared _blocks list after every name or pin change, so other blocks that use that
 * motor pick up the new values.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Engine;
using CylaRex.Helpers;
using Color = Microsoft.Maui.Graphics.Color;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    // ── Block 1: 🎨 RGB pin1, pin2, pin3 ─────────────────────────────
    //  Grid: [stripe][label#][R:][pwm][G:][pwm][B:][pwm][star][-]  (10 cols)
    //  indices:    0     1    2    3    4    5    6    7    8    9
    private View MakeRgbWriteBlock(CodeBlock block)
    {
        // The shell is created first and only gets its content at the end, once both rows have
        // been built.
        Border wrap = BlockShell("#071A0E", block);

        // Spacing 4 gives the vertical gap between the header row and the second row.
        VerticalStackLayout col = new VerticalStackLayout { Spacing = 4 };

        // Header row
        Grid header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4),                      // 0 stripe
                new ColumnDefinition(GridLength.Auto),         // 1 label
                new ColumnDefinition(GridLength.Auto),         // 2 R:
                new ColumnDefinition(66),                      // 3 pwm
                new ColumnDefinition(GridLength.Auto),         // 4 G:
                new ColumnDefinition(66),                      // 5 pwm
                new ColumnDefinition(GridLength.Auto),         // 6 B:
                new ColumnDefinition(66),                      // 7 pwm
                new ColumnDefinition(GridLength.Star),         // 8 spacer
                new ColumnDefinition(30),                      // 9 delete
            },
            ColumnSpacing = 4,
        };
        // The column indices must match the definitions above; the accent bar fits the fixed
        // 4-wide column 0.
        header.Add(AccentBar("#44BB66"), 0, 0);
        header.Add(Lbl("🎨 RGB", "#44BB66", bold: true), 1, 0);
        header.Add(Lbl("R:", "#FF6666"), 2, 0);
        // PwmPinPicker receives a get/set pair that takes the block as a parameter, so one helper
        // can bind to any of the three colour pins without knowing which property it edits.
        header.Add(PwmPinPicker(
            block,
            getter: b => b.RgbRedPin,
            setter: (b, v) => b.RgbRedPin = v), 3, 0);
        header.Add(Lbl("G:", "#66FF88"), 4, 0);
        header.Add(PwmPinPicker(
            block,
            getter: b => b.RgbGreenPin,
            setter: (b, v) => b.RgbGreenPin = v), 5, 0);
        header.Add(Lbl("B:", "#6688FF"), 6, 0);
        header.Add(PwmPinPicker(
            block,
            getter: b => b.RgbBluePin,
            setter: (b, v) => b.RgbBluePin = v), 7, 0);
        // Column 8 is left empty on purpose: its Star width takes up the spare space and pushes
        // the delete button in column 9 to the right edge.
        header.Add(DeleteBtn(block), 9, 0);
        col.Children.Add(header);

        // Value row: number inputs R, G, B (0-255)
        Grid valueRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4),                      // 0 stripe
                new ColumnDefinition(GridLength.Auto),         // 1 val label
                new ColumnDefinition(GridLength.Auto),         // 2 R:
                new ColumnDefinition(54),                      // 3 number
                new ColumnDefinition(GridLength.Auto),         // 4 G:
                new ColumnDefinition(54),                      // 5 number
                new ColumnDefinition(GridLength.Auto),         // 6 B:
                new ColumnDefinition(54),                      // 7 number
                new ColumnDefinition(GridLength.Star),         // 8 spacer
            },
            ColumnSpacing = 4,
            Margin = new Thickness(0, 1, 0, 0),
        };
        // A 2-wide bar centred in the 4-wide column 0 carries the accent line down beside the
        // second row, drawn narrower than the header's bar.
        valueRow.Add(new BoxView
        {
            Color = Color.FromArgb("#44BB66"),
            WidthRequest = 2, CornerRadius = 1,
            HorizontalOptions = LayoutOptions.Center
        }, 0, 0);
        valueRow.Add(Lbl("val"), 1, 0);
        valueRow.Add(Lbl("R:", "#FF6666"), 2, 0);
        // The clamp keeps each stored channel in 0..255 whatever is typed, so 300 is stored as 255
        // and -5 as 0. The red, green and blue entries differ only in their tint and the property
        // they write.
        valueRow.Add(NumberEntry(block.RgbRedValue,
            v => { block.RgbRedValue = Math.Clamp(v, 0, 255); },
            "#2A0D0D", false), 3, 0);
        valueRow.Add(Lbl("G:", "#66FF88"), 4, 0);
        valueRow.Add(NumberEntry(block.RgbGreenValue,
            v => { block.RgbGreenValue = Math.Clamp(v, 0, 255); },
            "#0D2A0D", false), 5, 0);
        valueRow.Add(Lbl("B:", "#6688FF"), 6, 0);
        valueRow.Add(NumberEntry(block.RgbBlueValue,
            v => { block.RgbBlueValue = Math.Clamp(v, 0, 255); },
            "#0D0D2A", false), 7, 0);
        // The value row has no delete column, so its Star column 8 runs to the card's right edge.
        col.Children.Add(valueRow);

        wrap.Content = col;
        return wrap;
    }

    // ── Block 3: 🔀 map sourcePin lo-hi to lo-hi targetPin ───────────
    //  Header: [stripe][label][pin-picker][from][lo][-][hi][star][del]  (9 cols)
    //  indices:   0      1       2          3    4   5  6    7     8
    //  Row2: [stripe][to][lo][-][hi][→][target-pin][star]  (8 cols)
    //          0      1   2   3  4   5     6         7
    private View MakeMapBlock(CodeBlock block)
    {
        // Same layout as the RGB card: a shell around two stacked grid rows, with the delete
        // button only in the first row.
        Border wrap = BlockShell("#1F1A0A", block);

        VerticalStackLayout col = new VerticalStackLayout { Spacing = 4 };

        // Source row
        Grid header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4),                      // 0 stripe
                new ColumnDefinition(GridLength.Auto),         // 1 "map"
                new ColumnDefinition(76),                      // 2 source pin
                new ColumnDefinition(GridLength.Auto),         // 3 "from"
                new ColumnDefinition(50),                      // 4 low bound
                new ColumnDefinition(GridLength.Auto),         // 5 "–"
                new ColumnDefinition(50),                      // 6 high bound
                new ColumnDefinition(GridLength.Star),         // 7 spacer
                new ColumnDefinition(30),                      // 8 delete
            },
            ColumnSpacing = 5,
        };
        header.Add(AccentBar("#E3B341"), 0, 0);
        header.Add(Lbl("🔀 map", "#E3B341", bold: true), 1, 0);
        // The source picker also offers the readable analog sources; the target picker does not.
        header.Add(AllPinPicker(
            block,
            getter: b => b.MapSourcePin,
            setter: (b, v) => b.MapSourcePin = v,
            analogSource: true), 2, 0);
        header.Add(Lbl("from"), 3, 0);
        // The bounds are stored exactly as typed, with no clamp and no ordering check. A reversed
        // pair such as from 0–1023 to 255–0 is kept as entered, and so is a pair where low equals
        // high.
        header.Add(NumberEntry(block.MapFromLow,
            v => { block.MapFromLow = v; }, "#2A1F00", true), 4, 0);
        header.Add(Lbl("–"), 5, 0);
        header.Add(NumberEntry(block.MapFromHigh,
            v => { block.MapFromHigh = v; }, "#2A1F00", true), 6, 0);
        // The delete button goes in column 8, and the Star column 7 between the bounds and the
        // button stays empty.
        header.Add(DeleteBtn(block), 8, 0);
        col.Children.Add(header);

        // Destination row
        Grid row2 = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4),                      // 0 stripe
                new ColumnDefinition(GridLength.Auto),         // 1 "to"
                new ColumnDefinition(50),                      // 2 low bound
                new ColumnDefinition(GridLength.Auto),         // 3 "–"
                new ColumnDefinition(50),                      // 4 high bound
                new ColumnDefinition(GridLength.Auto),         // 5 "→"
                new ColumnDefinition(76),                      // 6 target pin
                new ColumnDefinition(GridLength.Star),         // 7 spacer
            },
            ColumnSpacing = 5,
            Margin = new Thickness(0, 1, 0, 0),
        };
        // accent stripe
        row2.Add(new BoxView
        {
            Color = Color.FromArgb("#E3B341"),
            WidthRequest = 2, CornerRadius = 1,
            HorizontalOptions = LayoutOptions.Center
        }, 0, 0);
        // Row 2 continues the sentence begun in the header (map pin from lo–hi to lo–hi → pin) and
        // uses the same 50-wide bound columns so the numbers line up.
        row2.Add(Lbl("to"), 1, 0);
        row2.Add(NumberEntry(block.MapToLow,
            v => { block.MapToLow = v; }, "#2A1F00", true), 2, 0);
        row2.Add(Lbl("–"), 3, 0);
        row2.Add(NumberEntry(block.MapToHigh,
            v => { block.MapToHigh = v; }, "#2A1F00", true), 4, 0);
        row2.Add(Lbl("→"), 5, 0);
        // The target picker writes MapTargetPin.
        row2.Add(AllPinPicker(
            block,
            getter: b => b.MapTargetPin,
            setter: (b, v) => b.MapTargetPin = v), 6, 0);
        // The source row and the destination row are added in reading order, so the card reads top
        // to bottom as one statement.
        col.Children.Add(row2);

        wrap.Content = col;
        return wrap;
    }

    // ── Block 4: 🔧 MotorInit "motor1" pin1=5 pin2=9 pin3=8 ───────────
    //  Header: [stripe][label][name entry][star][del]  (5 cols)
    //  indices:   0      1        2        3     4
    //  Row2: [stripe][ENA:][pwm][IN1:][pin][IN2:][pin][star]  (8 cols)
    //          0       1    2    3     4    5     6     7
    private View MakeMotorInitBlock(CodeBlock block)
    {
        // The motor card declares a named motor that other blocks refer to by MotorName, which is
        // why its handlers below touch the whole _blocks list and not only this block.
        Border wrap = BlockShell("#1A1008", block);

        VerticalStackLayout col = new VerticalStackLayout { Spacing = 4 };

        // Header row
        Border nameBorder = new()
        {
            Padding = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#2A1800"),
            StrokeThickness = 0,
            WidthRequest = 90,
            StrokeShape = new RoundRectangle { CornerRadius = 6 }
        };
        // The entry starts with the stored name and shows the placeholder only while that name is
        // empty.
        Entry nameEntry = new Entry
        {
            Text = block.MotorName,
            TextColor = Colors.White,
            FontSize = 11,
            Placeholder = "motor1",
            PlaceholderColor = Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // This handler runs on every text change, so each keystroke renames the motor and
        // re-resolves references immediately.
        nameEntry.TextChanged += (_, e) =>
        {
            // A null NewTextValue is stored as an empty string, so this handler never sets
            // MotorName to null.
            block.MotorName = e.NewTextValue ?? "";
            // Re-resolve so other blocks using this motor see the update.
            CodeBlock.ResolveMotorReferences(_blocks);
            // The notification comes after the re-resolve, so whatever reacts to the change sees
            // references that already match the new name.
            NotifyCodeModified();
        };
        nameBorder.Content = nameEntry;

        Grid header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4),                      // 0 stripe
                new ColumnDefinition(GridLength.Auto),         // 1 "🔧 Motor"
                new ColumnDefinition(GridLength.Auto),         // 2 name entry
                new ColumnDefinition(GridLength.Star),         // 3 spacer
                new ColumnDefinition(30),                      // 4 delete
            },
            ColumnSpacing = 6,
        };
        header.Add(AccentBar("#F97316"), 0, 0);
        header.Add(Lbl("🔧 Motor", "#F97316", bold: true), 1, 0);
        // Column 2 is Auto, so the name field's width comes from the 90 requested on nameBorder
        // rather than from the grid.
        header.Add(nameBorder, 2, 0);
        // Column 3's Star width fills the gap, so the delete button in column 4 stays at the right
        // edge.
        header.Add(DeleteBtn(block), 4, 0);
        col.Children.Add(header);

        // Pin row
        Grid row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4),                      // 0 stripe
                new ColumnDefinition(GridLength.Auto),         // 1 ENA:
                new ColumnDefinition(80),                      // 2 ENA pin
                new ColumnDefinition(GridLength.Auto),         // 3 IN1:
                new ColumnDefinition(80),                      // 4 IN1 pin
                new ColumnDefinition(GridLength.Auto),         // 5 IN2:
                new ColumnDefinition(80),                      // 6 IN2 pin
                new ColumnDefinition(GridLength.Star),         // 7 spacer
            },
            ColumnSpacing = 5,
            Margin = new Thickness(0, 1, 0, 0),
        };
        // The thin stripe continues the orange accent beside the pin row, matching the RGB and map
        // cards.
        row.Add(new BoxView
        {
            Color = Color.FromArgb("#F97316"),
            WidthRequest = 2, CornerRadius = 1,
            HorizontalOptions = LayoutOptions.Center
        }, 0, 0);
        row.Add(Lbl("ENA"), 1, 0);
        // ENA uses the PWM-only picker, while IN1 and IN2 use the plain pin picker. After storing
        // its pin, each setter re-resolves motor references so that blocks driving this motor see
        // the new wiring.
        row.Add(PwmPinPicker(
            block,
            getter: b => b.MotorEnaPin,
            setter: (b, v) => { b.MotorEnaPin = v; CodeBlock.ResolveMotorReferences(_blocks); }), 2, 0);
        row.Add(Lbl("IN1"), 3, 0);
        row.Add(PinPicker(
            block,
            getter: b => b.MotorIn1Pin,
            setter: (b, v) => { b.MotorIn1Pin = v; CodeBlock.ResolveMotorReferences(_blocks); }), 4, 0);
        row.Add(Lbl("IN2"), 5, 0);
        row.Add(PinPicker(
            block,
            getter: b => b.MotorIn2Pin,
            setter: (b, v) => { b.MotorIn2Pin = v; CodeBlock.ResolveMotorReferences(_blocks); }), 6, 0);
        // The pin row comes after the header, so the motor's name field sits above its three pins.
        col.Children.Add(row);

        wrap.Content = col;
        return wrap;
    }
}
