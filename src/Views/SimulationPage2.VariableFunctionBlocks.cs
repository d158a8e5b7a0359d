/*
 * Builds the editor views for four block kinds: analog read, change variable, define function and
 * call function. Each method wraps a one-row grid in a BlockShell and binds its pickers and
 * entries straight to fields of the given CodeBlock. Every edit calls NotifyCodeModified.
 * Variable-name edits also call RefillVariablePickers. The function-definition block alone stacks
 * its header row above a container for nested blocks.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Engine;
using CylaRex.Helpers;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    private View MakeAnalogReadBlock(CodeBlock block)
    {
        var shell = BlockShell("#0D1F26", block);
        var pinPicker = new Picker { TextColor = Colors.White, FontSize = BlkFont, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.Fill };
        foreach (var p in ReadableAnalogPins) pinPicker.Items.Add(p);
        // IndexOf returns -1 when the stored pin is not in ReadableAnalogPins. The picker then
        // shows the first pin, and block.SelectedPin is set to it so the block matches the picker.
        var pinIdx = Array.IndexOf(ReadableAnalogPins, block.SelectedPin);
        pinPicker.SelectedIndex = pinIdx >= 0 ? pinIdx : 0;
        if (pinIdx < 0 && ReadableAnalogPins.Length > 0) block.SelectedPin = ReadableAnalogPins[0];
        // This handler is attached after SelectedIndex is set, so filling in the initial value
        // does not flag the code as modified.
        pinPicker.SelectedIndexChanged += (_, _) => { if (pinPicker.SelectedItem is string p) { block.SelectedPin = p; this.NotifyCodeModified(); } };
        var pinFrame = new Border { Content = pinPicker, Padding = new Thickness(4,0), BackgroundColor = Color.FromArgb("#0A3040"), StrokeShape = new RoundRectangle { CornerRadius = 6 }, StrokeThickness = 0 };
        var varEntry = new Entry { Text = block.VariableName, TextColor = Colors.White, FontSize = 11, Placeholder = "varName", PlaceholderColor = Theme.SilkscreenFaint, BackgroundColor = Colors.Transparent };
        // Only null falls back to "myVar". This runs on every keystroke, so the variable pickers
        // are refilled once per character typed.
        varEntry.TextChanged += (_,e) => { block.VariableName = e.NewTextValue ?? "myVar"; RefillVariablePickers(); this.NotifyCodeModified(); };
        var varFrame = new Border { Content = varEntry, BackgroundColor = Color.FromArgb("#0A3040"), StrokeShape = new RoundRectangle { CornerRadius = 6 }, StrokeThickness = 0, WidthRequest = 88, Padding = new Thickness(4,0) };
        // Column 4 matches varFrame's 88 width. The Star column 5 stays empty, so the delete
        // button in column 6 sits at the right edge.
        var g = new Grid { ColumnDefinitions = new() { new(4), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(88), new(GridLength.Star), new(30) }, ColumnSpacing = 5 };
        g.Add(AccentBar("#22D3EE"), 0, 0); g.Add(Lbl("📖 analogRead", "#22D3EE", true), 1, 0); g.Add(pinFrame, 2, 0); g.Add(Lbl("→", "#6E7681", true), 3, 0); g.Add(varFrame, 4, 0); g.Add(DeleteBtn(block), 6, 0);
        shell.Content = g; return shell;
    }
    private View MakeChangeVariableBlock(CodeBlock block)
    {
        var shell = BlockShell("#1A1028", block);
        var varEntry = new Entry { Text = block.VariableName, TextColor = Colors.White, FontSize = 11, Placeholder = "name", PlaceholderColor = Theme.SilkscreenFaint, BackgroundColor = Colors.Transparent };
        // This repeats the analog-read rename handler, so renaming here refreshes the same
        // variable pickers.
        varEntry.TextChanged += (_,e) => { block.VariableName = e.NewTextValue ?? "myVar"; RefillVariablePickers(); this.NotifyCodeModified(); };
        var varFrame = new Border { Content = varEntry, BackgroundColor = Color.FromArgb("#2A1840"), StrokeShape = new RoundRectangle { CornerRadius = 6 }, StrokeThickness = 0, WidthRequest = 90, Padding = new Thickness(4,0) };
        var g = new Grid { ColumnDefinitions = new() { new(4), new(GridLength.Auto), new(90), new(GridLength.Auto), new(70), new(GridLength.Star), new(30) }, ColumnSpacing = 5 };
        // NumberEntry gets a setter lambda that writes the amount into block.VariableValue. Column
        // 5 is again an empty Star spacer before the delete button.
        g.Add(AccentBar("#BB86FC"), 0, 0); g.Add(Lbl("➕ change", "#BB86FC", true), 1, 0); g.Add(varFrame, 2, 0); g.Add(Lbl("by"), 3, 0); g.Add(NumberEntry(block.VariableValue, v => block.VariableValue = v, "#2A1840", true), 4, 0); g.Add(DeleteBtn(block), 6, 0);
        shell.Content = g; return shell;
    }
    private View MakeDefineFunctionBlock(CodeBlock block)
    {
        var shell = BlockShell("#0A1E1A", block);
        var col = new VerticalStackLayout { Spacing = 6 };
        var nameEntry = new Entry { Text = block.FunctionName, TextColor = Colors.White, FontSize = 11, Placeholder = "name", PlaceholderColor = Theme.SilkscreenFaint, BackgroundColor = Colors.Transparent };
        // Renaming a function does not call RefillVariablePickers. Only variable-name edits do
        // that.
        nameEntry.TextChanged += (_,e) => { block.FunctionName = e.NewTextValue ?? "myFunc"; this.NotifyCodeModified(); };
        var nameFrame = new Border { Content = nameEntry, BackgroundColor = Color.FromArgb("#0A2A24"), StrokeShape = new RoundRectangle { CornerRadius = 6 }, StrokeThickness = 0, WidthRequest = 110, Padding = new Thickness(4,0) };
        // The same column layout is used in MakeCallFunctionBlock, so the definition and call rows
        // line up.
        var header = new Grid { ColumnDefinitions = new() { new(4), new(GridLength.Auto), new(110), new(GridLength.Star), new(30) }, ColumnSpacing = 6 };
        header.Add(AccentBar("#00BFA5"), 0, 0); header.Add(Lbl("🧩 function", "#00BFA5", true), 1, 0); header.Add(nameFrame, 2, 0); header.Add(DeleteBtn(block), 4, 0);
        col.Children.Add(header);
        // The nested blocks go below the header row in the vertical stack and are built from the
        // same block.
        col.Children.Add(BuildChildrenContainer(block, "#00BFA5"));
        shell.Content = col; return shell;
    }
    private View MakeCallFunctionBlock(CodeBlock block)
    {
        var shell = BlockShell("#0A1E1A", block);
        var nameEntry = new Entry { Text = block.FunctionName, TextColor = Colors.White, FontSize = 11, Placeholder = "name", PlaceholderColor = Theme.SilkscreenFaint, BackgroundColor = Colors.Transparent };
        // The call name is stored as free text. Nothing in this method checks that a function with
        // that name exists.
        nameEntry.TextChanged += (_,e) => { block.FunctionName = e.NewTextValue ?? "myFunc"; this.NotifyCodeModified(); };
        var nameFrame = new Border { Content = nameEntry, BackgroundColor = Color.FromArgb("#0A2A24"), StrokeShape = new RoundRectangle { CornerRadius = 6 }, StrokeThickness = 0, WidthRequest = 110, Padding = new Thickness(4,0) };
        var g = new Grid { ColumnDefinitions = new() { new(4), new(GridLength.Auto), new(110), new(GridLength.Star), new(30) }, ColumnSpacing = 6 };
        g.Add(AccentBar("#00BFA5"), 0, 0); g.Add(Lbl("📞 call", "#00BFA5", true), 1, 0); g.Add(nameFrame, 2, 0); g.Add(DeleteBtn(block), 4, 0);
        shell.Content = g; return shell;
    }
}
