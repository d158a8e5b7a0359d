/*
 * Builds the editor views for delay, container and if blocks, each wrapped by BlockShell and laid
 * out in grids whose first column is a thin accent bar. Edits write straight into the CodeBlock
 * model. Structural changes (adding an else-if, adding or removing the else, adding an extra
 * condition) call RebuildAndNotify, while the operator picker updates its own label and only calls
 * NotifyCodeModified. If blocks nest child lists through BuildChildrenContainer for the if body,
 * for each else-if branch and for the else branch. MakeConditionHeader draws the chained
 * conditions for both if and else-if headers. Whether an if block has an else is tracked in the
 * page-level _elseAdded set, keyed by block id, not on the block itself.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;

namespace CylaRex.Views;

/// <summary>
/// Code block builder UI: views for delay, container and if / else-if / else blocks.
/// </summary>
public partial class SimulationPage2 : ContentPage
{
    #region Delay Block

    /// <summary>
    /// Single-row view for a delay block whose milliseconds value can be typed directly or, via the
    /// switch, taken from a variable; the chosen number is written back to block.DelayMs.
    /// </summary>
    private Microsoft.Maui.Controls.View MakeDelayBlock(CodeBlock block)
    {
        var border = BlockShell("#1F1A10", block);

        // ValueOrVarControls returns the numeric input, the variable label and the switch that
        // chooses between them; the setter lambda is how edits reach block.DelayMs.
        var (inputLayout, varLabel, isVarSwitch) = ValueOrVarControls(block,
            block.DelayMs,
            v => block.DelayMs = v,
            accentColor: "#7A3800",
            showPlus: false);

        // Column 6 is a Star column left empty, so it absorbs spare width and keeps the delete
        // button in column 7 pinned to the right edge.
        var row = new Grid
        {
            ColumnDefinitions =
                {
                    new ColumnDefinition(4),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(80), // Enough space for value + var label
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(30)
                },
            ColumnSpacing = 5
        };
        row.Add(AccentBar("#F0883E"), 0, 0);
        row.Add(Lbl("⏱\uFE0F delay"), 1, 0);
        // The input and the variable label are both placed in column 2, so they occupy the same
        // cell.
        row.Add(inputLayout, 2, 0);
        row.Add(varLabel, 2, 0);
        row.Add(Lbl("ms"), 3, 0);
        row.Add(Lbl("var", "#BB86FC", false), 4, 0);
        row.Add(isVarSwitch, 5, 0);
        row.Add(DeleteBtn(block), 7, 0);

        border.Content = row;
        return border;
    }
    #endregion

    #region Container Block

    /// <summary>
    /// Generic block with a coloured header (label plus delete button) above a list of its child
    /// blocks; the caller supplies the label and colours, so one builder serves several container
    /// kinds.
    /// </summary>
    private Microsoft.Maui.Controls.View MakeContainerBlock(
        CodeBlock block, string label, string accentColor, string bgColor)
    {
        var border = BlockShell(bgColor, block);
        var stack = new VerticalStackLayout { Spacing = 6 };

        var headerGrid = new Grid
        {
            ColumnDefinitions =
                {
                    new ColumnDefinition(4),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(30)
                },
            ColumnSpacing = 6
        };
        headerGrid.Add(AccentBar(accentColor), 0, 0);
        headerGrid.Add(Lbl(label, accentColor, true), 1, 0);
        headerGrid.Add(DeleteBtn(block), 2, 0);
        stack.Children.Add(headerGrid);

        // Child blocks are rendered under the header using the same accent colour.
        stack.Children.Add(BuildChildrenContainer(block, accentColor));

        border.Content = stack;
        return border;
    }
    #endregion

    #region If Block

    /// <summary>
    /// Renders an if chain top to bottom: the if condition header and body, each else-if header and
    /// body, the optional else header and body, then the row of add buttons, which is always last.
    /// </summary>
    private Microsoft.Maui.Controls.View MakeIfBlock(CodeBlock block)
    {
        var border = BlockShell("#2D2410", block);
        var stack = new VerticalStackLayout { Spacing = 6 };

        stack.Children.Add(MakeConditionHeader(block, "❓ if", "#D29922"));

        stack.Children.Add(BuildChildrenContainer(block, "#D29922"));

        // Else-if branches are full CodeBlocks, so each gets its own condition header (with delete
        // button, since withDelete defaults to true) and its own child list; the header is wrapped
        // in SelectableBorder under the branch's own Id.
        foreach (var elif in block.ElseIfBranches)
        {
            stack.Children.Add(new BoxView
            {
                HeightRequest = 1,
                Color = Color.FromArgb("#3A3020"),
                Margin = new Thickness(4, 2)
            });
            stack.Children.Add(SelectableBorder(elif.Id, MakeConditionHeader(elif, "❓ else if", "#B08620")));
            stack.Children.Add(BuildChildrenContainer(elif, "#B08620"));
        }

        var addRow = new HorizontalStackLayout { Spacing = 5, Margin = new Thickness(BlkBtnFnt, 2, 0, 0) };

        var addElseIfBtn = new Button
        {
            Text = "+ Else If",
            FontSize = 10,
            CornerRadius = 6,
            HeightRequest = 28,
            Padding = new Thickness(8, 0),
            BackgroundColor = Colors.Transparent,
            TextColor = Color.FromArgb("#B08620"),
            BorderColor = Color.FromArgb("#3A3020"),
            BorderWidth = 1
        };
        addElseIfBtn.Clicked += (_, _) =>
        {
            // New branches default to pin D2 compared against High. Order is the count before the
            // add, so the first else-if gets 0, the second 1, and so on.
            block.ElseIfBranches.Add(new CodeBlock
            {
                BlockType = CodeBlockType.If,
                ConditionPin = "D2",
                ConditionState = PinState.High,
                Order = block.ElseIfBranches.Count
            });
            RebuildAndNotify();
        };
        addRow.Children.Add(addElseIfBtn);

        // The "+ Else" button is offered only while no else exists for this block; once one is
        // added, the else section is drawn in its place.
        if (!_elseAdded.Contains(block.Id))
        {
            var addElseBtn = new Button
            {
                Text = "+ Else",
                FontSize = 10,
                CornerRadius = 6,
                HeightRequest = 28,
                Padding = new Thickness(8, 0),
                BackgroundColor = Colors.Transparent,
                TextColor = Color.FromArgb("#8B6914"),
                BorderColor = Color.FromArgb("#3A3020"),
                BorderWidth = 1
            };
            addElseBtn.Clicked += (_, _) =>
            {
                // Adding an else only records the block id; the rebuild then takes the else path
                // below for this block.
                _elseAdded.Add(block.Id);
                RebuildAndNotify();
            };
            addRow.Children.Add(addElseBtn);
        }
        else
        {
            stack.Children.Add(new BoxView
            {
                HeightRequest = 1,
                Color = Color.FromArgb("#3A3020"),
                Margin = new Thickness(4, 2)
            });

            // The else section has no CodeBlock of its own, so this derived id is its key for
            // selection.
            var elseId = block.Id + "_else";

            var elseHeader = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(4),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(30)
                },
                ColumnSpacing = 6
            };
            elseHeader.Add(AccentBar("#8B6914"), 0, 0);
            elseHeader.Add(Lbl("↪ else", "#8B6914", true), 1, 0);

            var elseDeleteBtn = new Button
            {
                Text = "✕",
                TextColor = Color.FromArgb("#F85149"),
                BackgroundColor = Color.FromArgb("#2A1215"),
                FontSize = BlkFont,
                WidthRequest = 30,
                HeightRequest = 30,
                Padding = 0,
                CornerRadius = 6
            };
            elseDeleteBtn.Clicked += (_, _) =>
            {
                // Removing the else drops the id from _elseAdded, discards every block in
                // ElseChildren, and clears any selection held on the derived else id so none is
                // left pointing at a header that no longer exists.
                _elseAdded.Remove(block.Id);
                block.ElseChildren.Clear();
                _selectedIds.Remove(elseId);
                RebuildAndNotify();
            };
            elseHeader.Add(elseDeleteBtn, 2, 0);
            stack.Children.Add(SelectableBorder(elseId, elseHeader));

            // Else children live in the parent's ElseChildren list, so this overload takes the
            // list rather than a block.
            stack.Children.Add(BuildChildrenContainer(block.ElseChildren, "#8B6914"));
        }

        stack.Children.Add(addRow);

        border.Content = stack;
        return border;
    }
    #endregion

    #region Condition Header

    /// <summary>
    /// Header of an if / else-if block.
    ///
    /// Row 0 — [tag] [pin picker] [operator] [value] [AND/OR] [delete]
    /// Row 1 — second condition, only when AND/OR is on:
    ///         ──┬── [AND/OR] [pin picker] [operator] [value] [＋]
    /// Rows 3+ — extra conditions, stacked below and shown together with row 1.
    /// </summary>
    private Microsoft.Maui.Controls.View MakeConditionHeader(
        CodeBlock block, string label, string accentColor, bool withDelete = true)
    {
        // Each condition's value editor sits in its own holder so RefreshValueInput can swap the
        // control (for example after a pin or operator change) without rebuilding the row.
        var valueHolder1 = new ContentView { HorizontalOptions = LayoutOptions.Fill };
        var valueHolder2 = new ContentView { HorizontalOptions = LayoutOptions.Fill };

        // These local functions capture the block and holder, so pickers can trigger a refresh
        // without knowing which condition they belong to.
        void RefreshValue1() => RefreshValueInput(block, valueHolder1, v => block.ConditionValue = v);
        void RefreshValue2() => RefreshValueInput(block, valueHolder2, v => block.Condition2Value = v);

        RefreshValue1();
        RefreshValue2();

        // ---------- Assemble the row ----------
        var row = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),              // 0: accent bar
                new ColumnDefinition(GridLength.Auto),  // 1: IF / ELSE IF tag
                new ColumnDefinition(76),             // 2: pin picker (needs room for "D13 💡")
                new ColumnDefinition(50),             // 3: comparison operator
                new ColumnDefinition(GridLength.Star), // 4: value holder (expands numeric/var input)
                new ColumnDefinition(40),             // 5: AND/OR toggle
                new ColumnDefinition(30)              // 6: delete button
            },
            ColumnSpacing = 5
        };
        row.Add(AccentBar(accentColor), 0, 0);
        row.Add(Lbl(label, accentColor, true), 1, 0);
        // Choosing a pin whose name starts with GP_ also sets the first condition's value to 1
        // before the value editor is refreshed.
        row.Add(ConditionPinPicker(block,
            b => b.ConditionPin,
            (b, v) => { b.ConditionPin = v; if (v.StartsWith("GP_", StringComparison.Ordinal)) b.ConditionValue = 1; },
            RefreshValue1), 2, 0);
        row.Add(OperatorPicker(block,
                b => b.ConditionOp,
                (b, v) => b.ConditionOp = v,
                valueHolder1,
                RefreshValue1), 3, 0);
        row.Add(valueHolder1, 4, 0);

        // AND/OR logic + optional second condition. The whole second row (accent
        // bar + tag + pin picker + operator) lives in its own toggleable grid,
        // added below — hidden until the user actually picks AND/OR.
        var logicLabel = Lbl(block.LogicOp == LogicOperator.And ? "AND" : "OR", accentColor, true);
        // Second condition row; its initial visibility follows LogicOp, so a block saved with None
        // starts with this row collapsed.
        var logicGrid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),              // 0: accent bar
                new ColumnDefinition(GridLength.Auto),  // 1: AND/OR tag
                new ColumnDefinition(76),             // 2: second pin picker
                new ColumnDefinition(50),             // 3: second operator
                new ColumnDefinition(GridLength.Star), // 4: second value holder
                new ColumnDefinition(40),             // 5: ＋ add-condition button
                new ColumnDefinition(30)              // 6: delete button placeholder
            },
            ColumnSpacing = 5,
            Margin = new Thickness(0, 1, 0, 0),
            IsVisible = block.LogicOp != LogicOperator.None
        };
        logicGrid.Add(new BoxView
        {
            Color = Color.FromArgb(accentColor),
            WidthRequest = 2,
            CornerRadius = 1,
            HorizontalOptions = LayoutOptions.Center
        }, 0, 0);
        logicGrid.Add(logicLabel, 1, 0);
        logicGrid.Add(ConditionPinPicker(block,
            b => b.Condition2Pin,
            (b, v) => { b.Condition2Pin = v; if (v.StartsWith("GP_", StringComparison.Ordinal)) b.Condition2Value = 1; },
            RefreshValue2), 2, 0);
        logicGrid.Add(OperatorPicker(block,
                b => b.Condition2Op,
                (b, v) => b.Condition2Op = v,
                valueHolder2,
                RefreshValue2), 3, 0);
        logicGrid.Add(valueHolder2, 4, 0);

        // ---------- 3rd+ conditions (ExtraConditions) ----------
        // extrasHost holds condition rows 3+, stacked BELOW logicGrid. It has
        // no bar/tag columns of its own — every row inside it carries its own
        // accent bar + AND/OR tag.
        var extrasHost = new VerticalStackLayout { Spacing = 3 };
        // Binding to logicGrid's IsVisible means collapsing the AND/OR row also hides every extra
        // condition, and showing it brings them back.
        extrasHost.SetBinding(VisualElement.IsVisibleProperty,
            new Binding(path: "IsVisible", source: logicGrid));

        // The ＋ button belongs to the condition row that CURRENTLY holds the
        // last AND/OR in the chain — grid[5] on logicGrid while ExtraConditions
        // is empty, otherwise the last extra row's own btnHost.
        Button? addCondBtn = null;
        // Existing extra terms are rebuilt in list order, each as its own row.
        foreach (var extra in block.ExtraConditions)
            extrasHost.Children.Add(ExtraRow(extra));

        // The button is disabled once four extra terms exist, which caps a header at six
        // conditions: row 0, the second row, and four extras.
        addCondBtn = new Button
        {
            Text = "＋",
            BackgroundColor = Theme.BoardRaised,
            TextColor = Colors.White,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 6,
            WidthRequest = 36,
            HeightRequest = 28,
            Padding = 0,
            IsEnabled = block.ExtraConditions.Count < 4
        };
        ToolTipProperties.SetText(addCondBtn, "إضافة شرط تالت");
        addCondBtn.Clicked += (_, _) =>
        {
            // Re-checks the cap at click time, since the enabled state was only set when the
            // button was built.
            if (block.ExtraConditions.Count >= 4) return;
            // prev is the term that currently ends the chain: the last extra if there are any,
            // otherwise a term copied from the second condition's fields.
            var prev = block.ExtraConditions.Count > 0
                ? block.ExtraConditions[^1]
                : new ConditionTerm { Pin = block.Condition2Pin, Op = block.Condition2Op, Value = block.Condition2Value };
            var brandNew = new ConditionTerm();
            // The new row is appended to extrasHost right away, and RebuildAndNotify then
            // regenerates the page.
            block.ExtraConditions.Add(brandNew);
            var newRow = ExtraRow(brandNew);
            extrasHost.Children.Add(newRow);
            MoveAddButtonTo(prev);
            RebuildAndNotify();
        };
        logicGrid.Add(addCondBtn, 5, 0); // right beside the 2nd pin/op

        // The AND/OR toggle in row 0 receives logicGrid and logicLabel so it can show or hide the
        // second row and update its tag text.
        row.Add(LogicToggleBtn(block, accentColor, logicGrid, logicLabel), 5, 0);

        // withDelete lets a caller build a header without its own delete button.
        if (withDelete)
            row.Add(DeleteBtn(block), 6, 0);        // row 0, far right

        // Wrap: header row, AND-row (collapsible), extras stack (collapsible).
        var outerStack = new VerticalStackLayout { Spacing = 3 };
        outerStack.Children.Add(row);
        outerStack.Children.Add(logicGrid);
        outerStack.Children.Add(extrasHost);

        return outerStack;
    }

    /// <summary>
    /// Button that cycles through the comparison operators on each click.
    /// </summary>
    private Microsoft.Maui.Controls.View OperatorPicker(
        CodeBlock block,
        Func<CodeBlock, ConditionOperator> getter,
        Action<CodeBlock, ConditionOperator> setter,
        ContentView valueHolder, Action refreshValue)
    {
        // A stored operator not found in _opValues falls back to index 0 for the label; _opLabels
        // is read with the same index, so both arrays must stay in the same order.
        var idx = Array.IndexOf(_opValues, getter(block));
        if (idx < 0) idx = 0;

        var btn = new Button
        {
            Text = _opLabels[idx],
            BackgroundColor = Color.FromArgb("#2A2830"),
            TextColor = Colors.White,
            FontSize = BlkFont,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 6,
            WidthRequest = 46,
            HeightRequest = 28,
            Padding = 0
        };

        var btnRef = btn; // captured for label updates from inside the lambda
        btn.Clicked += (_, _) =>
        {
            // The current operator is read from the block on each click rather than from idx, so
            // changes made elsewhere are respected.
            var cur = Array.IndexOf(_opValues, getter(block));
            // Steps to the next operator and wraps around: with six operators, index 5 goes to 0;
            // an unknown value is treated as index 0, so it moves to index 1.
            var next = ((cur < 0 ? 0 : cur) + 1) % _opValues.Length;
            setter(block, _opValues[next]);
            btnRef.Text = _opLabels[next];
            // The value editor is refreshed after the operator changes, since the kind of value
            // input can depend on the operator.
            refreshValue();
            NotifyCodeModified();
        };

        return btn;
    }
    #endregion
}
