#pragma warning disable CA1416

using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CylaRex.Helpers;
using CylaRex.Engine;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // BLOCK VIEW BUILDERS

    private View MakeUltrasonicReadBlock(CodeBlock block)
    {
        var shell = BlockShell("#061C1C", block);
        // Columns: 4 for the accent bar, Auto for the labels, 82 for each pin picker, then a Star
        // spacer (column 7, left empty) and 30 for the delete button.
        var grid  = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4),new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),new ColumnDefinition(82),
                new ColumnDefinition(GridLength.Auto),new ColumnDefinition(82),
                new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };

        grid.Add(AccentBar("#44DDDD"),0,0);
        grid.Add(Lbl("📏 read distance","#44DDDD",true),1,0);
        grid.Add(Lbl("trig:"),2,0);
        // The getter/setter lambdas let the one `PinPicker` helper edit either the trigger field
        // or the echo field of the same block.
        grid.Add(PinPicker(block, b=>b.UltrasonicTrigPin, (b,v)=>b.UltrasonicTrigPin=v),3,0);
        grid.Add(Lbl("echo:"),4,0);
        grid.Add(PinPicker(block, b=>b.UltrasonicEchoPin, (b,v)=>b.UltrasonicEchoPin=v),5,0);
        grid.Add(Lbl("→ ULTRASONIC","#44DDDD",false),6,0);
        grid.Add(DeleteBtn(block), 8, 0);

        shell.Content = grid;
        return shell;
    }

    private View MakeSetVariableBlock(CodeBlock block)
    {
        // Shares its shell colour with the change-variable block, so both variable blocks look
        // alike.
        var shell = BlockShell("#1A1028", block);

        // Name entry
        var nameBorder = new Border
        {
            Padding         = new Thickness(4,0),
            BackgroundColor = Color.FromArgb("#2A1840"),
            StrokeThickness = 0,
            WidthRequest    = 90,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 }
        };
        var nameEntry = new Entry
        {
            Text            = block.VariableName,
            TextColor       = Colors.White,
            FontSize        = 11,
            Placeholder     = "name",
            PlaceholderColor= Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // A null text value falls back to "myVar". The name is stored before
        // `RefillVariablePickers` and `NotifyCodeModified` run, so both run after the block
        // already holds the new name.
        nameEntry.TextChanged += (_, e) => { block.VariableName = e.NewTextValue ?? "myVar"; RefillVariablePickers(); NotifyCodeModified(); };
        nameBorder.Content = nameEntry;

        // Value entry and Pin Picker
        var valEntry = NumberEntry(block.VariableValue, v => block.VariableValue = v, "#2A1840", true);
        // Both the constant entry and this picker are always built; the switch below only chooses
        // which one is shown.
        var pinPicker = AllPinPicker(block, b => b.VariableSourcePin, (b, v) => b.VariableSourcePin = v, null, true);

        // Set initial visibility based on state
        pinPicker.IsVisible = block.VariableFromPin;
        // Exactly one of the two controls is visible, because they share grid column 4.
        valEntry.IsVisible  = !block.VariableFromPin;

        // Switch controlling visibility
        var switchControl = new Microsoft.Maui.Controls.Switch
        {
            IsToggled = block.VariableFromPin,
            OnColor   = Microsoft.Maui.Graphics.Color.FromArgb("#BB86FC"),
            ThumbColor= Colors.White,
            VerticalOptions = LayoutOptions.Center,
            ScaleX = 0.75, ScaleY = 0.75
        };
        // Keeps `VariableFromPin` and the visibility of the two inputs in step. Neither
        // `VariableValue` nor `VariableSourcePin` is cleared, so toggling back restores the
        // earlier input.
        switchControl.Toggled += (_, e) =>
        {
            block.VariableFromPin = e.Value;
            valEntry.IsVisible    = !e.Value;
            pinPicker.IsVisible   = e.Value;
            NotifyCodeModified();
        };

        var sg = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(90),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(80), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };

        // Row 0: set [Name] = value or pin, toggle
        sg.Add(AccentBar("#BB86FC"),0,0);
        sg.Add(Lbl("📦 set", "#BB86FC", true), 1, 0);
        sg.Add(nameBorder,       2, 0);
        sg.Add(Lbl("="),         3, 0);
        sg.Add(valEntry,         4, 0);
        // Added after `valEntry` into the same cell; only the `IsVisible` flags decide which one
        // the user sees.
        sg.Add(pinPicker,        4, 0); // Same cell, overlapping
        sg.Add(Lbl("pin","#6E7681",false),5, 0);
        sg.Add(switchControl,    6, 0);
        sg.Add(DeleteBtn(block), 8, 0);

        shell.Content = sg;
        return shell;
    }

    private View MakeAnalogReadBlock(CodeBlock block)
    {
        var shell = BlockShell("#0D1F26", block);

        // Pin picker — pre-select SelectedPin and wire change
        var pinBorder = new Border
        {
            Padding         = new Thickness(4,0),
            BackgroundColor = Color.FromArgb("#0A3040"),
            StrokeThickness = 0,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 }
        };
        var pinPicker = new Microsoft.Maui.Controls.Picker
        {
            TextColor       = Colors.White,
            FontSize        = BlkFont,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions= LayoutOptions.Fill
        };
        // Pins are added to the picker in array order, so a picker index maps directly to an array
        // index.
        var pins = ReadableAnalogPins;
        foreach (var p in pins) pinPicker.Items.Add(p);
        // `Array.IndexOf` returns -1 when the stored pin is not in the current list.
        var idx = Array.IndexOf(pins, block.SelectedPin);
        // idx could be -1 if board was switched after the block was placed
        pinPicker.SelectedIndex = idx >= 0 ? idx : 0;
        // Writes the fallback back into the block so the model matches the displayed picker. For
        // example, pins {"A0","A1"} with stored "A5" gives idx -1, the picker shows index 0 and
        // `SelectedPin` becomes "A0". With an empty list the stored pin is left as it is.
        if (idx < 0 && pins.Length > 0) block.SelectedPin = pins[0];
        // Subscribed only after the initial `SelectedIndex` is set, so building the view does not
        // itself call `NotifyCodeModified`.
        pinPicker.SelectedIndexChanged += (_, _) =>
        {
            // The type pattern skips the update when `SelectedItem` is null or not a string.
            if (pinPicker.SelectedItem is string p) { block.SelectedPin = p; NotifyCodeModified(); }
        };
        pinBorder.Content = pinPicker;

        // Variable name entry
        var nameBorder = new Border
        {
            Padding         = new Thickness(4,0),
            BackgroundColor = Color.FromArgb("#0A3040"),
            StrokeThickness = 0,
            WidthRequest    = 88,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 }
        };
        var nameEntry = new Entry
        {
            Text            = block.VariableName,
            TextColor       = Colors.White,
            FontSize        = 11,
            Placeholder     = "varName",
            PlaceholderColor= Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // Same write-back as the set block: fall back to "myVar", refill the variable pickers,
        // then notify.
        nameEntry.TextChanged += (_,e) => { block.VariableName = e.NewTextValue ?? "myVar"; RefillVariablePickers(); NotifyCodeModified(); };
        nameBorder.Content = nameEntry;

        // The 88-wide column 4 matches the name border's `WidthRequest`; column 5 is the empty
        // Star spacer.
        var ag = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(88),
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };
        ag.Add(AccentBar("#22D3EE"),0,0);
        ag.Add(Lbl("📖 analogRead", "#22D3EE", true), 1, 0);
        ag.Add(pinBorder,       2, 0);
        ag.Add(Lbl("→", "#6E7681", true), 3, 0);
        ag.Add(nameBorder,      4, 0);
        ag.Add(DeleteBtn(block), 6, 0);
        shell.Content = ag;
        return shell;
    }

    /// <summary>
    /// Builds a "change [name] by [amount]" row. It has no pin option, unlike the set block.
    /// </summary>
    private View MakeChangeVariableBlock(CodeBlock block)
    {
        var shell  = BlockShell("#1A1028", block);

        // Variable name entry
        var nameBorder = new Border
        {
            Padding         = new Thickness(4,0),
            BackgroundColor = Color.FromArgb("#2A1840"),
            StrokeThickness = 0,
            WidthRequest    = 90,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 }
        };
        var nameEntry = new Entry
        {
            Text            = block.VariableName,
            TextColor       = Colors.White,
            FontSize        = 11,
            Placeholder     = "name",
            PlaceholderColor= Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // The fallback "myVar" keeps the stored name non-null even when the entry reports null
        // text.
        nameEntry.TextChanged += (_,e) => { block.VariableName = e.NewTextValue ?? "myVar"; RefillVariablePickers(); NotifyCodeModified(); };
        nameBorder.Content = nameEntry;

        var cg = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(90),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(70),
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(30)
            },
            ColumnSpacing = 5
        };
        cg.Add(AccentBar("#BB86FC"),0,0);
        cg.Add(Lbl("➕ change", "#BB86FC", true), 1, 0);
        cg.Add(nameBorder,       2, 0);
        cg.Add(Lbl("by"),      3, 0);
        // The increment is stored in `VariableValue`, the same field the set block uses for its
        // constant.
        cg.Add(NumberEntry(block.VariableValue, v => block.VariableValue = v, "#2A1840", true), 4, 0);
        cg.Add(DeleteBtn(block), 6, 0);

        shell.Content = cg;
        return shell;
    }

    private View MakeDefineFunctionBlock(CodeBlock block)
    {
        // Unlike the other builders, the shell holds a vertical stack, so the block can grow
        // downward with nested blocks.
        var shell = BlockShell("#0A1E1A", block);

        var vStack = new VerticalStackLayout { Spacing = 6 };

        // Name Header
        var nameBorder = new Border
        {
            Padding         = new Thickness(4,0),
            BackgroundColor = Color.FromArgb("#0A2A24"),
            StrokeThickness = 0,
            WidthRequest    = 110,
            StrokeShape     = new  RoundRectangle { CornerRadius = 6 }
        };
        var nameEntry = new Entry
        {
            Text            = block.FunctionName,
            TextColor       = Colors.White,
            FontSize        = 11,
            Placeholder     = "name",
            PlaceholderColor= Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent
        };
        // A null name falls back to "myFunc". Variable pickers are not refilled here, since only
        // `FunctionName` changes.
        nameEntry.TextChanged += (_,e) => { block.FunctionName = e.NewTextValue ?? "myFunc"; NotifyCodeModified(); };
        nameBorder.Content = nameEntry;

        // Columns: 4 accent bar, Auto label, 110 name box, then a Star spacer and 30 for delete.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(110),
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(30)
            },
            ColumnSpacing = 6
        };
        header.Add(AccentBar("#00BFA5"),0,0);
        header.Add(Lbl("🧩 function", "#00BFA5", true), 1, 0);
        header.Add(nameBorder,        2, 0);
        header.Add(DeleteBtn(block),  4, 0);

        vStack.Children.Add(header);
        // The container for the function body's nested blocks goes under the header and reuses the
        // teal accent colour.
        vStack.Children.Add(BuildChildrenContainer(block, "#00BFA5"));
        shell.Content = vStack;
        return shell;
    }
}
