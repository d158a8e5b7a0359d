/*
 * Builds the editor views for three kinds of program block: a motor initialiser (name plus ENA,
 * IN1 and IN2 pins), a motor control block (direction, speed and which motor) and a servo write
 * block (pin and angle). Each control writes edits straight into the CodeBlock it was built for.
 * Changes to a motor's name or pins, and picking a motor by name, also call
 * CodeBlock.ResolveMotorReferences over the shared _blocks list. Names typed into MotorInit blocks
 * are gathered by GetDefinedMotorNames and offered by MotorNamePicker in every motor control
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaRex.Engine;
using CylaRex.Helpers;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    #region Motor & Servo block builders

    /// <summary>
    /// Lays out two rows in a block shell: a header with accent bar, title, editable motor name and
    /// delete button, then a row of three pin pickers.
    /// </summary>
    View MakeMotorInitBlock(CodeBlock block)
    {
        var border = BlockShell("#1A1008", block);
        var stack = new VerticalStackLayout { Spacing = 4 };

        var nameBorder = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#2A1800"),
            StrokeThickness = 0, WidthRequest = 90,
        };
        nameBorder.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 };
        var nameEntry = new Entry
        {
            Text            = block.MotorName, TextColor = Colors.White,
            FontSize        = 11, Placeholder = "motor1",
            PlaceholderColor = Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent,
        };
        // Runs on every keystroke, so references are re-resolved and the code is marked modified
        // while the user is still typing; null text is stored as an empty string.
        nameEntry.TextChanged += (_, e) =>
        {
            block.MotorName = e.NewTextValue ?? "";
            CodeBlock.ResolveMotorReferences(_blocks);
            NotifyCodeModified();
        };
        nameBorder.Content = nameEntry;

        // The Star column 3 holds nothing and only absorbs spare width, which pushes the delete
        // button in column 4 to the right edge.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection {
                new(4), new(GridLength.Auto), new(GridLength.Auto),
                new(GridLength.Star), new(30) },
            ColumnSpacing = 6,
        };
        row.Add(AccentBar("#F97316"), 0, 0);
        row.Add(Lbl("🔧 Motor", "#F97316", bold: true), 1, 0);
        row.Add(nameBorder, 2, 0);
        row.Add(DeleteBtn(block), 4, 0);
        stack.Children.Add(row);

        var pinRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection {
                new(4), new(GridLength.Auto), new(80), new(GridLength.Auto),
                new(80), new(GridLength.Auto), new(80), new(GridLength.Star) },
            ColumnSpacing = 5, Margin = new Thickness(0, 1, 0, 0),
        };
        pinRow.Add(new BoxView
        {
            Color = Color.FromArgb("#F97316"), WidthRequest = 2,
            CornerRadius = 1, HorizontalOptions = LayoutOptions.Center,
        }, 0, 0);
        pinRow.Add(Lbl("ENA"), 1, 0);
        // ENA uses the PWM pin picker while IN1 and IN2 use the plain one; every setter
        // re-resolves motor references right after storing the pin.
        pinRow.Add(PwmPinPicker(block,
            get: b => b.MotorEnaPin, set: (b, v) => { b.MotorEnaPin = v; CodeBlock.ResolveMotorReferences(_blocks); }), 2, 0);
        pinRow.Add(Lbl("IN1"), 3, 0);
        pinRow.Add(PinPicker(block,
            get: b => b.MotorIn1Pin, set: (b, v) => { b.MotorIn1Pin = v; CodeBlock.ResolveMotorReferences(_blocks); }), 4, 0);
        pinRow.Add(Lbl("IN2"), 5, 0);
        pinRow.Add(PinPicker(block,
            get: b => b.MotorIn2Pin, set: (b, v) => { b.MotorIn2Pin = v; CodeBlock.ResolveMotorReferences(_blocks); }), 6, 0);
        stack.Children.Add(pinRow);

        border.Content = stack;
        return border;
    }

    /// <summary>
    /// Dropdown of all MotorInit block names currently defined in the program.
    /// </summary>
    View MotorNamePicker(CodeBlock block)
    {
        // If the block names a motor that no MotorInit defines any more, that name is appended so
        // the picker keeps showing it rather than quietly switching; e.g. defined ["left","right"]
        // with block name "old" gives ["left","right","old"] and index 2.
        var names = GetDefinedMotorNames().ToArray();
        if (!string.IsNullOrWhiteSpace(block.MotorName)
            && !names.Contains(block.MotorName))
            names = [..names, block.MotorName];

        var pillBorder = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#7A3800"),
            StrokeThickness = 0,
        };
        pillBorder.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 };

        var picker = new Picker
        {
            TextColor       = Colors.White,
            FontSize        = 12,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
        };
        foreach (var n in names) picker.Items.Add(n);
        int idx = Array.IndexOf(names, block.MotorName);
        // When the current name is missing from the list, index 0 is shown, but block.MotorName
        // stays unchanged until the user actually picks an item.
        picker.SelectedIndex = idx >= 0 ? idx : 0;
        picker.SelectedIndexChanged += (_, _) =>
        {
            // With no selected string the name is left alone, yet NotifyCodeModified still runs.
            if (picker.SelectedItem is string v)
            {
                block.MotorName = v;
                CodeBlock.ResolveMotorReferences(_blocks);
            }
            NotifyCodeModified();
        };

        pillBorder.Content = picker;
        return pillBorder;
    }

    /// <summary>
    /// Takes the MotorName of each MotorInit block returned by AllBlocks(_blocks), dropping blank
    /// names and duplicates, so two initialisers sharing one name show as a single entry.
    /// </summary>
    IEnumerable<string> GetDefinedMotorNames()
        => AllBlocks(_blocks)
           .Where(b => b.BlockType == CodeBlockType.MotorInit)
           .Select(b => b.MotorName)
           .Where(n => !string.IsNullOrWhiteSpace(n))
           .Distinct();

    View MakeMotorControlBlock(CodeBlock block)
    {
        var border = BlockShell("#1A1008", block);
        var stack = new VerticalStackLayout { Spacing = 4 };

        // Speed is clamped to 0–255 before it is stored, so 300 becomes 255 and -5 becomes 0.
        var (speedPill, speedVarLbl, speedSw) = ValueOrVarControls(
            block, block.MotorSpeed,
            set: v => block.MotorSpeed = Math.Clamp(v, 0, 255),
            bg: "#2A1800");

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection {
                new(4), new(GridLength.Auto), new(100),
                new(GridLength.Auto), new(60),
                new(GridLength.Auto), new(GridLength.Auto),
                new(GridLength.Star), new(30) },
            ColumnSpacing = 6,
        };
        row.Add(AccentBar("#F97316"), 0, 0);
        row.Add(Lbl("⚙️ motor", "#F97316", bold: true), 1, 0);
        row.Add(DirectionPicker(block), 2, 0);
        row.Add(Lbl("speed"), 3, 0);
        // The value pill and the variable label are both placed in column 4, so they share one
        // slot in the row.
        row.Add(speedPill, 4, 0);
        row.Add(speedVarLbl, 4, 0);
        row.Add(Lbl("var", "#888", false), 5, 0);
        row.Add(speedSw, 6, 0);
        // Column 7 is an empty Star spacer that pushes the delete button in column 8 to the right
        // edge.
        row.Add(DeleteBtn(block), 8, 0);
        stack.Children.Add(row);

        var nameRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection {
                new(4), new(GridLength.Auto), new(100), new(GridLength.Star) },
            ColumnSpacing = 5, Margin = new Thickness(0, 1, 0, 0),
        };
        nameRow.Add(new BoxView
        {
            Color = Color.FromArgb("#F97316"), WidthRequest = 2,
            CornerRadius = 1, HorizontalOptions = LayoutOptions.Center,
        }, 0, 0);
        nameRow.Add(Lbl("name"), 1, 0);
        nameRow.Add(MotorNamePicker(block), 2, 0);
        stack.Children.Add(nameRow);

        border.Content = stack;
        return border;
    }

    View DirectionPicker(CodeBlock block)
    {
        var pillBorder = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#7A3800"),
            StrokeThickness = 0,
        };
        pillBorder.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 };

        var picker = new Picker
        {
            TextColor       = Colors.White,
            FontSize        = 12,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
        };
        picker.Items.Add("Forward");
        picker.Items.Add("Backward");
        picker.Items.Add("Stop");
        // The direction is kept as a string; any value other than "Backward" or "Stop", including
        // null, is shown as Forward.
        picker.SelectedIndex = block.MotorDirection switch
        {
            "Backward" => 1,
            "Stop"     => 2,
            _          => 0,
        };
        picker.SelectedIndexChanged += (_, _) =>
        {
            // Maps the index back to the stored string; index -1 (no selection) writes "Forward",
            // matching the default used when reading.
            block.MotorDirection = picker.SelectedIndex switch
            {
                1 => "Backward",
                2 => "Stop",
                _ => "Forward",
            };
            NotifyCodeModified();
        };

        pillBorder.Content = picker;
        return pillBorder;
    }

    View MakeServoWriteBlock(CodeBlock block)
    {
        var border = BlockShell("#0A1A1E", block);

        // The angle is clamped to 0–180 before it is stored, so 200 becomes 180 and -10 becomes 0.
        var (anglePill, angleVarLbl, angleSw) = ValueOrVarControls(
            block, block.ServoAngle,
            set: v => block.ServoAngle = Math.Clamp(v, 0, 180),
            bg: "#0D2A30");

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection {
                new(4), new(GridLength.Auto), new(70),
                new(GridLength.Auto), new(60),
                new(GridLength.Auto), new(GridLength.Auto),
                new(GridLength.Auto), new(GridLength.Star), new(30) },
            ColumnSpacing = 5,
        };
        row.Add(AccentBar("#22D3EE"), 0, 0);
        row.Add(Lbl("🎯 servo", "#22D3EE", bold: true), 1, 0);
        // Unlike the motor pin setters, this one only stores the pin and does not call
        // ResolveMotorReferences.
        row.Add(PwmPinPicker(block,
            get: b => b.ServoPin, set: (b, v) => b.ServoPin = v), 2, 0);
        row.Add(Lbl(".write("), 3, 0);
        row.Add(anglePill, 4, 0);
        row.Add(angleVarLbl, 4, 0);
        row.Add(Lbl("°)"), 5, 0);
        row.Add(Lbl("var", "#BB86FC", false), 6, 0);
        row.Add(angleSw, 7, 0);
        // Column 8 is an empty Star spacer, so the delete button in column 9 sits at the right
        // edge.
        row.Add(DeleteBtn(block), 9, 0);

        border.Content = row;
        return border;
    }

    #endregion
}
