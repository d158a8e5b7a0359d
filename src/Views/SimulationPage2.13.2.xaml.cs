/*
 * Builds the editor views for three action blocks: analogWrite, RGB write and map. Each builder
 * takes a border from BlockShell and fills it with a grid, or a vertical stack of two grids, of
 * labels, pin pickers, number entries and a delete button made by shared helpers. Edits go back
 * into the passed CodeBlock through the setter lambdas handed to those helpers. PWM and RGB
 * channel values are clamped to 0–255 before they are stored, while map bounds are stored as
 * entered.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using CylaRex.Configuration;
using CylaRex.Components;
using CylaRex.Engine;
using CylaRex.Interfaces;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    // ══════════════════════════════════════════════════════════════════════════
    // ACTION BLOCK BUILDERS
    // ══════════════════════════════════════════════════════════════════════════

    private View MakeAnalogWriteBlock(CodeBlock block)
    {
        var outerBorder = BlockShell("#0D1B2A", block);
        // The setter clamps before storing, so typing 300 stores 255 and typing -5 stores 0; the
        // current PwmValue seeds the controls.
        var (valEntry, varEntry, useVarSwitch) = ValueOrVarControls(
            block, block.PwmValue,
            v => block.PwmValue = Math.Clamp(v, 0, 255),
            "#0A2A4A", false);

        // Column indexes matter: the star column at index 7 stays empty and absorbs spare width,
        // which pushes the delete button in column 8 to the right edge.
        var grid = new Grid
        {
            ColumnSpacing = 5,
            ColumnDefinitions = {
                new ColumnDefinition(4),   new ColumnDefinition(GridLength.Auto),  // accent, "analogWrite"
                new ColumnDefinition(76),                                           // pin picker
                new ColumnDefinition(GridLength.Auto),  new ColumnDefinition(72),  // "value"  /  val entry
                new ColumnDefinition(GridLength.Auto),  new ColumnDefinition(GridLength.Auto),  // "var"  /  switch
                new ColumnDefinition(GridLength.Star),                              // flex filler
                new ColumnDefinition(30),                                            // delete
            },
        };

        grid.Add(AccentBar("#58A6FF"), 0, 0);
        grid.Add(Lbl("📊 analogWrite", "#58A6FF", bold: true), 1, 0);
        // The pin picker takes a getter and setter pair rather than a fixed property, which lets
        // the same helper drive SelectedPin here and the three RGB pins below.
        grid.Add(PwmPinPicker(block, b => b.SelectedPin, (b, v) => b.SelectedPin = v), 2, 0);
        grid.Add(Lbl("value"), 3, 0);
        grid.Add(valEntry, 4, 0);
        // The value entry and the variable entry share the same cell, so they overlap rather than
        // sit side by side.
        grid.Add(varEntry, 4, 0);   // same column 4
        grid.Add(Lbl("var", "#BB86FC", bold: false), 5, 0);
        grid.Add(useVarSwitch, 6, 0);
        // Index 8 skips the filler column 7; putting the button in column 7 would make it stretch
        // with the remaining width.
        grid.Add(DeleteBtn(block), 8, 0);

        outerBorder.Content = grid;
        return outerBorder;
    }

    private View MakeRgbWriteBlock(CodeBlock block)
    {
        var outerBorder = BlockShell("#071A0E", block);
        var stack = new VerticalStackLayout { Spacing = 4 };

        // Ten columns: three label/pin pairs at 2–7, the star filler at 8 and the delete button at
        // 9.
        var topRow = new Grid
        {
            ColumnSpacing = 4,
            ColumnDefinitions = {
                new ColumnDefinition(4),   new ColumnDefinition(GridLength.Auto),  // accent, label
                new ColumnDefinition(GridLength.Auto),   new ColumnDefinition(66), // "R:" + pin
                new ColumnDefinition(GridLength.Auto),   new ColumnDefinition(66), // "G:" + pin
                new ColumnDefinition(GridLength.Auto),   new ColumnDefinition(66), // "B:" + pin
                new ColumnDefinition(GridLength.Star),                              // flex filler
                new ColumnDefinition(30),                                            // delete
            },
        };

        // Each channel gets its own PwmPinPicker bound to RgbRedPin, RgbGreenPin or RgbBluePin, so
        // the three pins are chosen independently.
        topRow.Add(AccentBar("#44BB66"), 0, 0);
        topRow.Add(Lbl("🎨 RGB", "#44BB66", bold: true), 1, 0);
        topRow.Add(Lbl("R:", "#FF6666", bold: false), 2, 0);
        topRow.Add(PwmPinPicker(block, b => b.RgbRedPin, (b, v) => b.RgbRedPin = v), 3, 0);
        topRow.Add(Lbl("G:", "#66FF88", bold: false), 4, 0);
        topRow.Add(PwmPinPicker(block, b => b.RgbGreenPin, (b, v) => b.RgbGreenPin = v), 5, 0);
        topRow.Add(Lbl("B:", "#6688FF", bold: false), 6, 0);
        topRow.Add(PwmPinPicker(block, b => b.RgbBluePin, (b, v) => b.RgbBluePin = v), 7, 0);
        topRow.Add(DeleteBtn(block), 9, 0);

        stack.Children.Add(topRow);

        // Second row: color values — equal column widths so R/G/B fields line up
        var valRow = new Grid
        {
            ColumnSpacing = 4,
            Margin = new Thickness(0, 1, 0, 0),
            ColumnDefinitions = {
                new ColumnDefinition(4),   new ColumnDefinition(GridLength.Auto), // accent, "val" label
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(54), // R: + entry
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(54), // G: + entry
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(54), // B: + entry
                new ColumnDefinition(GridLength.Star),                            // flex filler
            },
        };

        // A thin 2-wide bar centred in the 4-wide first column stands in for the full accent bar,
        // marking this row as a continuation of the one above.
        valRow.Add(new BoxView { Color = Color.FromArgb("#44BB66"), WidthRequest = 2, CornerRadius = 1, HorizontalOptions = LayoutOptions.Center }, 0, 0);
        valRow.Add(Lbl("val"), 1, 0);
        valRow.Add(Lbl("R:", "#FF6666", bold: false), 2, 0);
        // Each channel is clamped on its own to 0–255, so an entry of 256 for red becomes 255
        // without touching green or blue.
        valRow.Add(NumberEntry(block.RgbRedValue, v => block.RgbRedValue = Math.Clamp(v, 0, 255),
                               bg: "#2A0D0D"), 3, 0);
        valRow.Add(Lbl("G:", "#66FF88", bold: false), 4, 0);
        valRow.Add(NumberEntry(block.RgbGreenValue, v => block.RgbGreenValue = Math.Clamp(v, 0, 255),
                               bg: "#0D2A0D"), 5, 0);
        valRow.Add(Lbl("B:", "#6688FF", bold: false), 6, 0);
        valRow.Add(NumberEntry(block.RgbBlueValue, v => block.RgbBlueValue = Math.Clamp(v, 0, 255),
                               bg: "#0D0D2A"), 7, 0);

        stack.Children.Add(valRow);
        outerBorder.Content = stack;
        return outerBorder;
    }

    /// <summary>
    /// Lays out map(source, fromLow, fromHigh, toLow, toHigh) → target over two rows, with the
    /// source range on the first row and the target range on the second.
    /// </summary>
    private View MakeMapBlock(CodeBlock block)
    {
        var outerBorder = BlockShell("#1F1A0A", block);
        var stack = new VerticalStackLayout { Spacing = 4 };

        var tRow1 = new Grid
        {
            ColumnSpacing = 5,
            ColumnDefinitions = {
                new ColumnDefinition(4),      new ColumnDefinition(GridLength.Auto),  // accent, label
                new ColumnDefinition(76),      new ColumnDefinition(GridLength.Auto),  // pin + "from"
                new ColumnDefinition(50),      new ColumnDefinition(GridLength.Auto),  // lo entry + "–"
                new ColumnDefinition(50),                                               // hi entry
                new ColumnDefinition(GridLength.Star),                                  // flex filler
                new ColumnDefinition(30),                                                // delete
            },
        };
        tRow1.Add(AccentBar("#E3B341"), 0, 0);
        tRow1.Add(Lbl("🔀 map", "#E3B341", bold: true), 1, 0);
        // The source picker passes includeVar: true, while the target picker on the second row
        // passes false, so only the input side is offered the variable option.
        tRow1.Add(AllPinPicker(block, b => b.MapSourcePin, (b, v) => b.MapSourcePin = v, null, includeVar: true), 2, 0);
        tRow1.Add(Lbl("from"), 3, 0);
        // Unlike the PWM and RGB entries these bounds are not clamped and allow a variable, so a
        // range such as 0–1023 or a reversed one like 1023–0 is stored unchanged.
        tRow1.Add(NumberEntry(block.MapFromLow, v => block.MapFromLow = v, bg: "#2A1F00", allowVar: true), 4, 0);
        tRow1.Add(Lbl("–"), 5, 0);
        tRow1.Add(NumberEntry(block.MapFromHigh, v => block.MapFromHigh = v, bg: "#2A1F00", allowVar: true), 6, 0);
        // The delete button lives only on the first row; column 7 is the filler here as well.
        tRow1.Add(DeleteBtn(block), 8, 0);

        stack.Children.Add(tRow1);

        // The second row has no delete column, so its star column at index 7 is the last and
        // simply takes the leftover width.
        var tRow2 = new Grid
        {
            ColumnSpacing = 5,
            Margin = new Thickness(0, 1, 0, 0),
            ColumnDefinitions = {
                new ColumnDefinition(4),      new ColumnDefinition(GridLength.Auto),  // accent, "to"
                new ColumnDefinition(50),      new ColumnDefinition(GridLength.Auto),  // lo entry + "–"
                new ColumnDefinition(50),      new ColumnDefinition(GridLength.Auto),  // hi entry + "→"
                new ColumnDefinition(76),      new ColumnDefinition(GridLength.Star),  // pin + flex filler
            },
        };

        // Same continuation marker as the RGB value row, in the map accent colour.
        tRow2.Add(new BoxView { Color = Color.FromArgb("#E3B341"), WidthRequest = 2, CornerRadius = 1, HorizontalOptions = LayoutOptions.Center }, 0, 0);
        tRow2.Add(Lbl("to"), 1, 0);
        tRow2.Add(NumberEntry(block.MapToLow, v => block.MapToLow = v, bg: "#2A1F00", allowVar: true), 2, 0);
        tRow2.Add(Lbl("–"), 3, 0);
        tRow2.Add(NumberEntry(block.MapToHigh, v => block.MapToHigh = v, bg: "#2A1F00", allowVar: true), 4, 0);
        tRow2.Add(Lbl("→"), 5, 0);
        // The target pin sits after the arrow in column 6 and is bound to MapTargetPin through its
        // own getter and setter.
        tRow2.Add(AllPinPicker(block, b => b.MapTargetPin, (b, v) => b.MapTargetPin = v, null, includeVar: false), 6, 0);

        stack.Children.Add(tRow2);
        outerBorder.Content = stack;
        return outerBorder;
    }
}
