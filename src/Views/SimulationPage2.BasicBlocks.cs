// Block code palette: procedural UI construction

using CylaRex.Engine;
using CylaRex.Models;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // ═══════════════════════════════════════════════════════════════════
    // BLOCK BUILDERS
    // ═══════════════════════════════════════════════════════════════════

    View MakePinModeBlock(CodeBlock block)
    {
        var hint = new Label
        {
            FontSize = 11, LineBreakMode = LineBreakMode.WordWrap,
            Margin   = new Thickness(10,2,0,0)
        };
        // Sets both the hint text and its colour from block.InputMode. It is a local function so
        // the picker handler below can call it again after each change.
        void UpdateHint()
        {
            string mode = block.InputMode == PinMode.InputPullup
                          ? "INPUT_PULLUP — all open pins are stable by default (recommended)."
                          : "INPUT — floating pins are not defined and read as 0.";
            hint.Text      = mode;
            hint.TextColor = block.InputMode == PinMode.InputPullup
                             ? Color.FromArgb("#238636") : Color.FromArgb("#F85149");
        }
        // The first call makes the hint match the block's stored mode before the user touches the
        // picker.
        UpdateHint();

        var modePk = new Picker
        {
            TextColor = Colors.White, BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill, FontSize = BlkFont
        };
        modePk.Items.Add("INPUT_PULLUP");
        modePk.Items.Add("INPUT");
        // Any mode other than InputPullup shows as INPUT (index 1). The index is set before the
        // handler is attached, so building the block does not write back to the block or raise a
        // change notification.
        modePk.SelectedIndex = block.InputMode == PinMode.InputPullup ? 0 : 1;
        modePk.SelectedIndexChanged += (_, _) =>
        {
            // The selection is written back to the block before the hint is refreshed and the
            // change is reported. This way UpdateHint and NotifyCodeModified both see the new mode.
            block.InputMode = modePk.SelectedIndex == 0
                              ? PinMode.InputPullup : PinMode.Input;
            UpdateHint();
            NotifyCodeModified();
        };

        var modeBorder = new Border
        {
            BackgroundColor = Color.FromArgb("#1B5E20"), StrokeThickness = 0,
            Padding = new Thickness(4,0),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = modePk
        };

        // The columns are: a 4-wide accent bar, the auto-sized "pinMode" label, an 82-wide pin
        // picker, the mode picker filling the remaining space, and a 30-wide delete button.
        var pinRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = 4 },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = 82 },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 30 }
            },
            ColumnSpacing = 6
        };
        pinRow.Add(AccentBar("#3FB950"), 0, 0);
        pinRow.Add(Lbl("🔘 pinMode"),    1, 0);
        // PinPicker receives a getter and a setter lambda rather than the value itself, so it can
        // both read and write SelectedPin on this block.
        pinRow.Add(PinPicker(block, b => b.SelectedPin, (b, v) => b.SelectedPin = v), 2, 0);
        pinRow.Add(modeBorder, 3, 0);
        pinRow.Add(DeleteBtn(block), 4, 0);

        var shell = BlockShell("#122418", block);
        shell.Content = new VerticalStackLayout
        {
            Spacing  = 0,
            Children = { pinRow, hint }
        };
        return shell;
    }

    View MakeDelayBlock(CodeBlock block)
    {
        // ValueOrVarControls returns a number control, a variable entry and a switch. These are
        // bound to DelayMs through the passed setter.
        var (num, vEnt, sw) = ValueOrVarControls(block, block.DelayMs, v => block.DelayMs = v,
                                                 "#7A3800", false);
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = 4 },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = 80 },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 30 }
            },
            ColumnSpacing = 5
        };
        row.Add(AccentBar("#F0883E"), 0, 0);
        row.Add(Lbl("⏱\uFE0F delay"), 1, 0);
        // num and vEnt are both placed in column 2, so they occupy the same cell.
        row.Add(num, 2, 0);
        row.Add(vEnt, 2, 0);
        row.Add(Lbl("ms"),            3, 0);
        row.Add(Lbl("var","#BB86FC",false), 4, 0);
        row.Add(sw, 5, 0);
        // Column 6 is left empty. Its star width takes up the spare space and pushes the delete
        // button to the right edge.
        row.Add(DeleteBtn(block), 7, 0);
        var shell = BlockShell("#1F1A10", block);
        shell.Content = row;
        return shell;
    }

    /// <summary>
    /// Builds a header (accent bar, label in the accent colour, delete button) above the block's
    /// children container. The accent colour is shared by the label and the children container.
    /// </summary>
    View MakeContainerBlock(CodeBlock block, string label,
                            string accentColor, string bgColor)
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = 4 },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 30 }
            },
            ColumnSpacing = 6
        };
        header.Add(AccentBar(accentColor),           0, 0);
        header.Add(Lbl(label, accentColor, true),    1, 0);
        header.Add(DeleteBtn(block),                 2, 0);

        var shell = BlockShell(bgColor, block);
        shell.Content = new VerticalStackLayout
        {
            Spacing  = 6,
            Children =
            {
                header,
                BuildChildrenContainer(block, accentColor)
            }
        };
        return shell;
    }

    /// <summary>
    /// Layout order: the if header and its children, then a divider, header and children for each
    /// else-if branch, then an optional else section, then the row of add buttons. The else-if list
    /// is read only here, so any edit to it needs a full rebuild.
    /// </summary>
    View MakeIfBlock(CodeBlock block)
    {
        var root = new VerticalStackLayout { Spacing = 6 };

        root.Children.Add(MakeConditionHeader(block, "❓ if", "#D29922", withDelete: true));
        root.Children.Add(BuildChildrenContainer(block, "#D29922"));

        foreach (var elseIf in block.ElseIfBranches)
        {
            root.Children.Add(new BoxView
            { HeightRequest = 1, Color = Color.FromArgb("#3A3020"), Margin = new Thickness(4,2) });
            // Each else-if header is wrapped in SelectableBorder using the branch's own Id, so
            // branches are selected separately from the parent if.
            root.Children.Add(SelectableBorder(elseIf.Id,
                              MakeConditionHeader(elseIf, "❓ else if", "#B08620", withDelete: true)));
            root.Children.Add(BuildChildrenContainer(elseIf, "#B08620"));
        }

        var addRow = new HorizontalStackLayout
        {
            Spacing = 5,
            Margin  = new Thickness(BlkBtnFnt, 2,0,0)
        };

        var addElseIfBtn = new Button
        {
            Text            = "+ Else If",
            FontSize        = 10,
            HeightRequest   = 28,
            Padding         = new Thickness(8,0),
            BackgroundColor = Colors.Transparent,
            TextColor       = Color.FromArgb("#B08620"),
            BorderColor     = Color.FromArgb("#3A3020"),
            BorderWidth     = 1,
            CornerRadius    = 6
        };
        addElseIfBtn.Clicked += (_, _) =>
        {
            // A new branch defaults to D2 == High. Order is the count before the add, so the first
            // added branch gets 0 and the second gets 1.
            block.ElseIfBranches.Add(new CodeBlock
            {
                BlockType      = CodeBlockType.If,
                ConditionPin   = "D2",
                ConditionState = PinState.High,
                Order          = block.ElseIfBranches.Count
            });
            // A rebuild is needed because the foreach above only runs when the block is built;
            // otherwise the new branch would not appear.
            RebuildAndNotify();
        };
        addRow.Children.Add(addElseIfBtn);

        // Whether the else exists depends only on _elseAdded containing this block's Id, not on
        // the contents of ElseChildren. While the Id is present, no "+ Else" button is offered, so
        // there is at most one else section.
        if (!_elseAdded.Contains(block.Id))
        {
            var addElseBtn = new Button
            {
                Text            = "+ Else",
                FontSize        = 10,
                HeightRequest   = 28,
                Padding         = new Thickness(8,0),
                BackgroundColor = Colors.Transparent,
                TextColor       = Color.FromArgb("#8B6914"),
                BorderColor     = Color.FromArgb("#3A3020"),
                BorderWidth     = 1,
                CornerRadius    = 6
            };
            addElseBtn.Clicked += (_, _) =>
            {
                _elseAdded.Add(block.Id);
                RebuildAndNotify();
            };
            addRow.Children.Add(addElseBtn);
        }
        else
        {
            root.Children.Add(new BoxView
            { HeightRequest = 1, Color = Color.FromArgb("#3A3020"), Margin = new Thickness(4,2) });

            // The else section has no Id of its own, so one is derived for selection. For example,
            // an Id of "abc" gives "abc_else".
            var elseId = block.Id + "_else";
            var elseHeader = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = 4 },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = 30 }
                },
                ColumnSpacing = 6
            };
            elseHeader.Add(AccentBar("#8B6914"),            0, 0);
            elseHeader.Add(Lbl("↪ else","#8B6914", true),   1, 0);

            var delElseBtn = new Button
            {
                Text            = "✕",
                TextColor       = Color.FromArgb("#F85149"),
                BackgroundColor = Color.FromArgb("#2A1215"),
                FontSize        = BlkFont,
                WidthRequest    = 30, HeightRequest = 30,
                Padding         = new Thickness(0),
                CornerRadius    = 6
            };
            delElseBtn.Clicked += (_, _) =>
            {
                // Removing the else also clears ElseChildren, so adding it again starts empty.
                // Dropping elseId from _selectedIds keeps the selection from pointing at a section
                // that no longer exists.
                _elseAdded.Remove(block.Id);
                block.ElseChildren.Clear();
                _selectedIds.Remove(elseId);
                RebuildAndNotify();
            };
            elseHeader.Add(delElseBtn, 2, 0);

            root.Children.Add(SelectableBorder(elseId, elseHeader));
            // This passes the ElseChildren collection itself, not a block, because the else
            // section has no CodeBlock of its own.
            root.Children.Add(BuildChildrenContainer(block.ElseChildren, "#8B6914"));
        }

        // The add row is appended last, so the buttons sit below every branch, including the else
        // section.
        root.Children.Add(addRow);
        var shell = BlockShell("#2D2410", block);
        shell.Content = root;
        return shell;
    }
}
