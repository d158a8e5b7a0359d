/*
 * Builds the MAUI views for the editor's pseudocode blocks, and each builder wraps its content in
 * a BlockShell frame bound to the CodeBlock. Editable fields write back to the CodeBlock through
 * setter lambdas, so edits reach the model with no separate save step. Grid rows reserve a 4-wide
 * first column for the selection accent and a 30-wide last column for the delete button, with a
 * Star column between that pushes delete to the right edge. Nested statements are drawn by
 * BuildChildrenContainer. Adding else-if or else branches changes the model or the _elseAdded set
 * and then calls RebuildAndNotify, which redraws everything instead of patching the current view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>
/// Partial class — contains pseudocode block UI builders.
/// </summary>
public partial class RobotSimulationPage
{
    /// <summary>
    /// Lays out two rows: row one reads the source pin and its input range, and row two gives the
    /// output range and the target pin. Both pin pickers pass excludeOutput: false, and the four
    /// range values go straight to MapFromLow/High and MapToLow/High.
    /// </summary>
    private View MakeMapBlock(CodeBlock block)
    {
        // Outer frame (tint + colored border)
        var f = BlockShell("#1F1A0A", block);

        var root = new VerticalStackLayout { Spacing = 4 };

        // Fixed widths keep the number entries and pin pickers the same size whatever the typed
        // value, so the rows do not shift while the user types.
        const double colGap = 5, colTail = 30;
        const double selBar = 4;
        const double sgW = 50; // segment width for from/to range entries
        const double pinPicW = 76; // source pin picker — fixed width

        // ── Row 1: source pin picker + from-low [–] from-high ────────────────
        var r1 = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(selBar),         // 0: selected parent bar
                new(GridLength.Auto),// 1: 🔀 map
                new(pinPicW),        // 2: source pin picker (wide)
                new(GridLength.Auto),// 3: from
                new(sgW),            // 4: from-low
                new(GridLength.Auto),// 5: –
                new(sgW),            // 6: from-high
                new(GridLength.Star),// 7: (spacer)
                new(colTail)         // 8: delete
            },
            ColumnSpacing = colGap
        };
        r1.Add(AccentBar("#E3B341"), 0, 0);
        r1.Add(Lbl("🔀 map", "#E3B341", true), 1);
        r1.Add(AllPinPicker(block, b => b.MapSourcePin, (b, v) => b.MapSourcePin = v, null, readsValue: false), 2);
        r1.Add(Lbl("from"), 3);
        r1.Add(NumberEntry(block.MapFromLow, v => block.MapFromLow = v, "#2A1F00"), 4);
        r1.Add(Lbl("–"), 5);
        r1.Add(NumberEntry(block.MapFromHigh, v => block.MapFromHigh = v, "#2A1F00"), 6);
        // Column 7 is left empty; its Star width pushes the delete button in column 8 to the right
        // edge.
        r1.Add(DeleteBtn(block), 8);
        root.Children.Add(r1);

        // ── Row 2: to-low [–] to-high → target pin picker ────────────────────
        var r2 = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(selBar),         // 0
                new(GridLength.Auto),// 1: to
                new(sgW),            // 2: to-low
                new(GridLength.Auto),// 3: –
                new(sgW),            // 4: to-high
                new(GridLength.Auto),// 5: →
                new(pinPicW),        // 6: target pin picker (wide, directly right of to-high)
                new(GridLength.Star) // 7: spacer
            },
            ColumnSpacing = colGap,
            Margin = new Thickness(0, 1, 0, 0)
        };
        // Row two has no AccentBar or delete button; a 2-wide line centred in the 4-wide first
        // column carries the block's stripe down beside the second row instead.
        r2.Add(new BoxView { Color = Color.FromArgb("#E3B341"), WidthRequest = 2, CornerRadius = 1, HorizontalOptions = LayoutOptions.Center }, 0);
        r2.Add(Lbl("to"), 1);
        r2.Add(NumberEntry(block.MapToLow, v => block.MapToLow = v, "#2A1F00"), 2);
        r2.Add(Lbl("–"), 3);
        r2.Add(NumberEntry(block.MapToHigh, v => block.MapToHigh = v, "#2A1F00"), 4);
        r2.Add(Lbl("→"), 5);
        r2.Add(AllPinPicker(block, b => b.MapTargetPin, (b, v) => b.MapTargetPin = v, null, readsValue: false), 6);
        root.Children.Add(r2);

        f.Content = root;
        return f;
    }

    private View MakeDelayBlock(CodeBlock block)
    {
        // Outer frame (tint + colored border)
        var f = BlockShell("#1F1A10", block);

        // The number entry and the variable picker come back as a pair with the toggle that links
        // them; all three are bound to DelayMs through the one setter.
        var (entry, picker, toggle) = ValueOrVarControls(
            block, block.DelayMs, v => block.DelayMs = v, "#7A3800");

        const double colGap = 5, colTail = 30;
        const double selBar = 4;

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(selBar),
                new(GridLength.Auto),
                new(80),          // value entry / picker
                new(GridLength.Auto), // "ms" label
                new(GridLength.Auto), // "var" label
                new(GridLength.Auto), // toggle
                new(GridLength.Star),
                new(colTail)
            },
            ColumnSpacing = colGap
        };
        row.Add(AccentBar("#F0883E"), 0, 0);
        row.Add(Lbl("⏱️ delay"), 1, 0);
        // Both controls share column 2 and overlap; which one is visible is left to the controls
        // returned by ValueOrVarControls.
        row.Add(entry, 2, 0); row.Add(picker, 2, 0);  // overlap same column
        row.Add(Lbl("ms"), 3, 0);
        row.Add(Lbl("var", "#BB86FC", false), 4, 0);
        row.Add(toggle, 5, 0);
        // Column 6 (Star) stays empty so the delete button lands at the right edge in column 7.
        row.Add(DeleteBtn(block), 7, 0);

        f.Content = row;
        return f;
    }

    /// <summary>
    /// Caller-supplied label and colours let several block types share this layout: a title row
    /// with no editable values, then the indented children.
    /// </summary>
    private View MakeContainerBlock(CodeBlock block, string label, string accentColor, string bgColor)
    {
        // Outer frame (tint + colored border)
        var f = BlockShell(bgColor, block);

        var root = new VerticalStackLayout { Spacing = 6 };

        // Title bar: accent bar | label (fills remaining width) | delete button
        const double colGap = 6, colTail = 30;
        const double selBar = 4;
        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(selBar),
                new(GridLength.Star),
                new(colTail)
            },
            ColumnSpacing = colGap
        };
        titleRow.Add(AccentBar(accentColor), 0, 0);
        // Label fills all remaining width
        titleRow.Add(Lbl(label, accentColor, bold: true), 1, 0);
        titleRow.Add(DeleteBtn(block), 2, 0);
        root.Children.Add(titleRow);

        // Children indented container
        root.Children.Add(BuildChildrenContainer(block, accentColor));

        f.Content = root;
        return f;
    }

    /// <summary>
    /// Vertical order: if header, if children, then for each else-if a separator, header and
    /// children, then the optional else section, and the add-branch buttons last.
    /// </summary>
    private View MakeIfBlock(CodeBlock block)
    {
        // Outer frame (tint + colored border)
        var f = BlockShell("#2D2410", block);

        var root = new VerticalStackLayout { Spacing = 6 };

        // if header
        root.Children.Add(MakeConditionHeader(block, "❓ if", "#D29922", true));

        // if children
        root.Children.Add(BuildChildrenContainer(block, "#D29922"));

        // else if branches
        foreach (var branch in block.ElseIfBranches)
        {
            root.Children.Add(new BoxView
            {
                HeightRequest = 1,
                Color = Color.FromArgb("#3A3020"),
                Margin = new Thickness(4, 2)
            });

            // Parent-sync: else-if header becomes the selectable border
            root.Children.Add(SelectableBorder(branch.Id, MakeConditionHeader(branch, "❓ else if", "#B08620", true)));
            // Each else-if branch is a CodeBlock with its own children list, separate from the
            // parent's.
            root.Children.Add(BuildChildrenContainer(branch, "#B08620"));
        }

        // buttons: + Else If / + Else (only show Else once)
        var bb = new HorizontalStackLayout { Spacing = 5, Margin = new Thickness(BlkBtnFnt, 2, 0, 0) };

        var addElseIf = new Button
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
        addElseIf.Clicked += (_, _) =>
        {
            // Order is read before Add, so it equals the index the branch will take; with two
            // branches already present the new one gets Order 2 and sits at index 2. New branches
            // start as condition D2 High.
            block.ElseIfBranches.Add(new CodeBlock
            {
                BlockType = CodeBlockType.If, ConditionPin = "D2",
                ConditionState = PinState.High, Order = block.ElseIfBranches.Count
            });
            // The view is not patched in place; the full rebuild draws the new branch.
            RebuildAndNotify();
        };
        bb.Children.Add(addElseIf);

        // Whether an else exists is stored in _elseAdded by block Id, not on the block. If it is
        // absent, the + Else button is shown; if it is present, the else section is shown in its
        // place, so a block can only ever get one else.
        if (!_elseAdded.Contains(block.Id))
        {
            var addElse = new Button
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
            addElse.Clicked += (_, _) =>
            {
                // Only the Id is recorded; ElseChildren stays as it is, and the rebuild then draws
                // the else section.
                _elseAdded.Add(block.Id);
                RebuildAndNotify();
            };
            bb.Children.Add(addElse);
        }
        else
        {
            // Show else section
            root.Children.Add(new BoxView
            {
                HeightRequest = 1,
                Color = Color.FromArgb("#3A3020"),
                Margin = new Thickness(4, 2)
            });

            var elseTitleRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new(4),
                    new(GridLength.Star),
                    new(30)
                },
                ColumnSpacing = 6
            };
            elseTitleRow.Add(AccentBar("#8B6914"), 0, 0);
            elseTitleRow.Add(Lbl("↪ else", "#8B6914", true), 1, 0);

            // ✕ remove else button — always visible (no hover toggle)
            var rmElseBtn = new Button
            {
                Text = "✕",
                TextColor = Color.FromArgb("#F85149"),
                BackgroundColor = Color.FromArgb("#2A1215"),
                FontSize = 12,
                WidthRequest = 30,
                HeightRequest = 30,
                Padding = 0,
                CornerRadius = 6
            };
            rmElseBtn.Clicked += (_, _) =>
            {
                // Removal unmarks the else, empties its children so a later + Else starts empty,
                // and drops the else section's selection id.
                _elseAdded.Remove(block.Id);
                block.ElseChildren.Clear();
                // This key has to match the id built for SelectableBorder below, or a removed else
                // would stay selected.
                _selectedIds.Remove(block.Id + "_else");  // clear stale selection
                RebuildAndNotify();
            };
            elseTitleRow.Add(rmElseBtn, 2, 0);

            // Apply selection bar for else section
            var elseSyncId = block.Id + "_else";
            // The else section is not a CodeBlock and has no Id of its own, so it is selected
            // under block.Id + "_else".
            root.Children.Add(SelectableBorder(elseSyncId, elseTitleRow));
            // This overload takes the ElseChildren list itself instead of a block.
            root.Children.Add(BuildChildrenContainer(block.ElseChildren, "#8B6914"));
        }

        // The button row is added after the else section so it stays at the bottom; once an else
        // exists it holds only + Else If.
        root.Children.Add(bb);
        f.Content = root;
        return f;
    }

    /// <summary>
    /// Same header-and-children shape as an if block, but with no else-if or else branches; label
    /// and colours come from the caller.
    /// </summary>
    private View MakeConditionalBlock(CodeBlock block, string label, string accentColor, string bgColor)
    {
        // Outer frame (tint + colored border)
        var f = BlockShell(bgColor, block);

        var root = new VerticalStackLayout { Spacing = 6 };
        root.Children.Add(MakeConditionHeader(block, label, accentColor, true));
        root.Children.Add(BuildChildrenContainer(block, accentColor));
        f.Content = root;
        return f;
    }

    private View MakeForBlock(CodeBlock block)
    {
        // Outer frame (tint + colored border)
        var f = BlockShell("#2D1528", block);

        var root = new VerticalStackLayout { Spacing = 6 };

        // The repeat count can be a typed number or a variable; both forms write through the
        // RepeatCount setter.
        var (entry, picker, toggle) = ValueOrVarControls(
            block, block.RepeatCount, v => block.RepeatCount = v, "#6E3060");

        const double colGap = 6, colTail = 30;
        const double selBar = 4;

        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(selBar),
                new(GridLength.Auto),
                new(60),              // value entry / picker
                new(GridLength.Auto), // "times"
                new(GridLength.Auto), // "var"
                new(GridLength.Auto), // toggle
                new(GridLength.Star),
                new(colTail)
            },
            ColumnSpacing = colGap
        };
        titleRow.Add(AccentBar("#F778BA"), 0, 0);
        titleRow.Add(Lbl("🔢 repeat", "#F778BA", true), 1, 0);
        // As in the delay block, the entry and the picker share column 2 and overlap.
        titleRow.Add(entry, 2, 0); titleRow.Add(picker, 2, 0);
        titleRow.Add(Lbl("times"), 3, 0);
        titleRow.Add(Lbl("var", "#888", false), 4, 0);
        titleRow.Add(toggle, 5, 0);
        titleRow.Add(DeleteBtn(block), 7, 0);
        root.Children.Add(titleRow);

        // The loop body is this block's children, drawn below the title row.
        root.Children.Add(BuildChildrenContainer(block, "#F778BA"));
        f.Content = root;
        return f;
    }
}
