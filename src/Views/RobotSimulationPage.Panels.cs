/*
 * Shows an overlay for picking a new code block, builds the chosen block with starting settings,
 * puts it into the top-level list or a nested list, and refreshes the block views.
 * ShowAddBlockPanel saves the target list and insert index in fields. Each card's tap handler
 * reads those fields later, so they must still hold the values from the moment the panel was
 * opened. The tap handler builds the block with CreateDefaultBlock, renumbers Order, closes the
 * panel, and then either adds one row view in place or rebuilds everything. RebuildCodeUI redraws
 * the top-level list from _blocks sorted by Order, and MakeBlockRow chooses the row builder for
 * each block type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Robot;

namespace CylaRex.Views;

public partial class RobotSimulationPage
{
    // ─────────────────────── Add-Block Panel (overlay) ───────────────────────

    private void ShowAddBlockPanel(List<CodeBlock>? targetList, int insertIndex = -1)
    {
        // Only one overlay can exist at a time. A second call while it is open is ignored, so the
        // target and index from the first call stay in effect.
        if (_addBlockOverlay != null) return;
        // A null target makes the tap handler fall back to the top-level _blocks list. The default
        // index of -1 means the block is appended rather than inserted.
        _addBlockTarget = targetList;
        _addBlockIndex = insertIndex;

        // The nearly opaque backdrop fills the overlay behind the centred panel, and tapping it
        // closes the picker without adding anything.
        var backdrop = new BoxView
        {
            Color = Theme.BoardDeep,
            Opacity = 0.92,
        };
        var backdropTap = new TapGestureRecognizer();
        backdropTap.Tapped += (_, _) => CloseAddBlockPanel();
        backdrop.GestureRecognizers.Add(backdropTap);

        // The panel is centred and capped at 380 wide, so it stays a compact dialog on wide
        // windows.
        var panel = new Border
        {
            Padding = 16,
            BackgroundColor = Theme.BoardSurface,
            StrokeThickness = 1,
            Stroke = Theme.TraceLine,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 380,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = new CornerRadius(12)
            },
        };

        var content = new VerticalStackLayout { Spacing = 12 };

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = new GridLength(30) }
            }
        };
        // The title takes the star column, and the 30-wide column beside it holds the close
        // button.
        header.Add(new Label
        {
            Text = "Add Block",
            TextColor = Colors.White,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        }, 0, 0);
        var closeBtn = new Button
        {
            Text = "✕",
            TextColor = Theme.SilkscreenDim,
            BackgroundColor = Theme.BoardRaised,
            FontSize = 13,
            WidthRequest = 30,
            HeightRequest = 30,
            Padding = 0,
            CornerRadius = 8,
        };
        closeBtn.Clicked += (_, _) => CloseAddBlockPanel();
        header.Add(closeBtn, 1, 0);
        content.Children.Add(header);

        // ── Robot Control ──
        content.Children.Add(CategoryLabel("🤖  Robot Control"));
        // Each category is a label followed by a two-column grid of cards. The CodeBlockType
        // passed last decides what a tap creates; the emoji, name, description and colour only
        // affect how the card looks.
        content.Children.Add(MakeCardsGrid(
            MakeBlockCard("🤖", "Motor Control", "A/B motor: forward/back/stop", "#F97316", CodeBlockType.MotorControl),
            MakeBlockCard("📏", "Ultrasonic Read", "Read distance → ULTRASONIC", "#44DDDD", CodeBlockType.UltrasonicRead)
        ));

        // ── Output ──
        content.Children.Add(CategoryLabel("⚡  Output"));
        content.Children.Add(MakeCardsGrid(
            MakeBlockCard("💡", "Digital Write", "Set pin HIGH / LOW", "#58A6FF", CodeBlockType.DigitalWrite),
            MakeBlockCard("📊", "Analog Write", "PWM output 0-255", "#58A6FF", CodeBlockType.AnalogWrite),
            MakeBlockCard("🎯", "Servo Write", "Servo angle 0-180°", "#22D3EE", CodeBlockType.ServoWrite),
            MakeBlockCard("🔀", "Map Value", "Remap analog → digital", "#E3B341", CodeBlockType.MapValue)
        ));

        // ── Control Flow ──
        content.Children.Add(CategoryLabel("🔄  Control Flow"));
        content.Children.Add(MakeCardsGrid(
            MakeBlockCard("🔄", "Forever", "Loop forever", "#A371F7", CodeBlockType.Forever),
            MakeBlockCard("❓", "If Condition", "Conditional branch", "#D29922", CodeBlockType.If),
            MakeBlockCard("🔁", "While Loop", "Loop while condition", "#3FB950", CodeBlockType.While),
            MakeBlockCard("🔢", "For Loop", "Repeat N times", "#F778BA", CodeBlockType.For)
        ));

        // ── Timing ──
        content.Children.Add(CategoryLabel("⏱  Timing"));
        content.Children.Add(MakeCardsGrid(
            MakeBlockCard("⏱️", "Delay", "Wait milliseconds", "#F0883E", CodeBlockType.Delay)
        ));

        // ── Serial ──
        content.Children.Add(CategoryLabel("📡  Serial"));
        content.Children.Add(MakeCardsGrid(
            MakeBlockCard("📡", "Serial Begin", "Set baud rate", "#0EA5E9", CodeBlockType.SerialBegin),
            MakeBlockCard("📤", "Serial Print", "Print text (no newline)", "#0EA5E9", CodeBlockType.SerialPrint),
            MakeBlockCard("📤", "Serial Println", "Print text + newline", "#0EA5E9", CodeBlockType.SerialPrintln),
            MakeBlockCard("📥", "Serial Read", "Read from serial queue", "#0EA5E9", CodeBlockType.SerialRead)
        ));

        // ── Variables ──
        content.Children.Add(CategoryLabel("📦  Variables"));
        content.Children.Add(MakeCardsGrid(
            MakeBlockCard("📦", "Set Variable", "Create / set a variable", "#BB86FC", CodeBlockType.SetVariable),
            MakeBlockCard("➕", "Change Variable", "Increment / decrement variable", "#BB86FC", CodeBlockType.ChangeVariable)
        ));

        // ── Functions ──
        content.Children.Add(CategoryLabel("🧩  Functions"));
        content.Children.Add(MakeCardsGrid(
            MakeBlockCard("🧩", "Define Function", "Create a reusable function", "#00BFA5", CodeBlockType.DefineFunction),
            MakeBlockCard("📞", "Call Function", "Execute a defined function", "#00BFA5", CodeBlockType.CallFunction)
        ));

        // The card list sits in a ScrollView capped at 500 high, so every category can still be
        // reached when the content is taller than that.
        panel.Content = new ScrollView { Content = content, MaximumHeightRequest = 500 };

        var overlay = new Grid();
        // The overlay spans four rows of CodePanelGrid, so it lies over that whole area and not
        // just the first row.
        Grid.SetRowSpan(overlay, 4);
        overlay.Children.Add(backdrop);
        overlay.Children.Add(panel);
        // The stored reference is what the guard in ShowAddBlockPanel checks and what
        // CloseAddBlockPanel removes.
        _addBlockOverlay = overlay;

        CodePanelGrid.Children.Add(overlay);
    }

    private void CloseAddBlockPanel()
    {
        // Both the backdrop tap and the close button call this method, so it returns early when
        // the panel is already closed.
        if (_addBlockOverlay == null) return;
        CodePanelGrid.Children.Remove(_addBlockOverlay);
        _addBlockOverlay = null;
        // Clears the target and index so they reflect the closed state. ShowAddBlockPanel sets
        // both again each time it opens.
        _addBlockTarget = null;
        _addBlockIndex = -1;
    }

    // ─────────────────────── Block Card & Category Helpers ───────────────────────

    private Border MakeBlockCard(string emoji, string name, string desc, string accent, CodeBlockType type)
    {
        // The fixed height of 56 keeps every card the same size, so the rows in the two-column
        // grid line up.
        var card = new Border
        {
            Padding = new Thickness(10, 8),
            BackgroundColor = Theme.BoardDeep,
            StrokeThickness = 1,
            Stroke = Theme.BoardRaised,
            HeightRequest = 56,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = new CornerRadius(8)
            }
        };

        var inner = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        inner.Children.Add(new Label { Text = emoji, FontSize = 20, VerticalOptions = LayoutOptions.Center });

        var textStack = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
        // The accent is a hex string such as "#F97316", which Color.FromArgb parses into the
        // name's text colour.
        textStack.Children.Add(new Label
        {
            Text = name,
            TextColor = Color.FromArgb(accent),
            FontSize = BlkFont,
            FontAttributes = FontAttributes.Bold
        });
        textStack.Children.Add(new Label
        {
            Text = desc,
            TextColor = Theme.SilkscreenDim,
            FontSize = 9,
        });
        inner.Children.Add(textStack);

        card.Content = inner;

        var tap = new TapGestureRecognizer();
        // The handler reads _addBlockTarget and _addBlockIndex when the card is tapped, not when
        // the card is built.
        tap.Tapped += (_, _) =>
        {
            var targetList = _addBlockTarget ?? _blocks;
            var newBlock = CreateDefaultBlock(type);
            // An index from 0 up to Count inclusive counts as an insert. With three items, index 3
            // inserts at the end but still takes the rebuild path. Index 5 or -1 falls back to a
            // plain append.
            bool insertAt = _addBlockIndex >= 0 && _addBlockIndex <= targetList.Count;
            if (insertAt)
                targetList.Insert(_addBlockIndex, newBlock);
            else
                targetList.Add(newBlock);
            // Order is renumbered from 0 to n-1 to match list positions, because RebuildCodeUI
            // sorts by Order. Inserting at index 1 into [a, b, c] gives [a, new, b, c] with orders
            // 0, 1, 2, 3.
            for (int i = 0; i < targetList.Count; i++)
                targetList[i].Order = i;
            // Closing clears the shared fields, but targetList and insertAt are already held in
            // locals, so the view update below is unaffected.
            CloseAddBlockPanel();

            // An append to the top-level list needs only one new row at the end of DynamicBlocks
            // instead of a full rebuild. A Start block gets no row here, matching the filter in
            // RebuildCodeUI.
            if (!insertAt && targetList == _blocks)
            {
                if (newBlock.BlockType != CodeBlockType.WhenRun)
                    DynamicBlocks.Children.Add(WrapWithDragDrop(MakeBlockRow(newBlock), newBlock));
                NotifyCodeModified();
            }
            else if (!insertAt && _childContainerViews.TryGetValue(targetList, out var container))
            {
                var wrapped = WrapWithDragDrop(MakeBlockRow(newBlock), newBlock);
                // The new row goes just before the container's last child view, so whatever sits
                // last in the container stays at the end.
                container.Children.Insert(container.Children.Count - 1, wrapped);
                NotifyCodeModified();
            }
            else
            {
                // Inserts at a given index, and appends to a nested list with no registered
                // container view, both redraw the whole editor.
                RebuildAndNotify();
            }
            // The snap sound plays on every successful add, whichever refresh path was taken.
            PlaySnapSound();
        };
        card.GestureRecognizers.Add(tap);

        return card;
    }

    private static Grid MakeCardsGrid(params Border[] cards)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
            },
            ColumnSpacing = 8,
            RowSpacing = 8
        };

        for (int i = 0; i < cards.Length; i++)
        {
            // Cards fill the grid left to right, two per row. Four cards land at (0,0), (1,0),
            // (0,1), (1,1). Three cards leave the right cell of the second row empty.
            int col = i % 2;
            int row = i / 2;
            // Rows are added with Auto height only as needed, so the grid has exactly ceil(n/2)
            // rows.
            while (row >= grid.RowDefinitions.Count)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Add(cards[i], col, row);
        }

        return grid;
    }

    /// <summary>
    /// The small top margin adds space between a category heading and the card grid above it.
    /// </summary>
    private static Label CategoryLabel(string text) => new()
    {
        Text = text,
        TextColor = Theme.SilkscreenDim,
        FontSize = 11,
        FontAttributes = FontAttributes.Bold,
        Margin = new Thickness(0, 4, 0, 0)
    };

    // ── Create default block for each type ──
    private CodeBlock CreateDefaultBlock(CodeBlockType type) => type switch
    {
        CodeBlockType.MotorControl => new CodeBlock
        {
            BlockType = CodeBlockType.MotorControl,
            MotorEnaPin = _config.MotorPins.Item1,
            MotorIn1Pin = _config.MotorPins.Item2,
            MotorIn2Pin = _config.MotorPins.Item3,
            MotorSpeed = 255,
            MotorDirection = "Forward"
        },
        CodeBlockType.UltrasonicRead => new CodeBlock { BlockType = CodeBlockType.UltrasonicRead, UltrasonicTrigPin = "D11", UltrasonicEchoPin = "D12" },
        CodeBlockType.DigitalWrite => new CodeBlock { BlockType = CodeBlockType.DigitalWrite, SelectedPin = "D13", SelectedState = PinState.High },
        CodeBlockType.AnalogWrite => new CodeBlock { BlockType = CodeBlockType.AnalogWrite, SelectedPin = "D9", PwmValue = 128 },
        CodeBlockType.MapValue => new CodeBlock { BlockType = CodeBlockType.MapValue, MapSourcePin = "A0", MapFromLow = 0, MapFromHigh = 1023, MapToLow = 0, MapToHigh = 255, MapTargetPin = "D9" },
        CodeBlockType.ServoWrite => new CodeBlock { BlockType = CodeBlockType.ServoWrite, ServoPin = "D9", ServoAngle = 90 },
        CodeBlockType.Delay => new CodeBlock { BlockType = CodeBlockType.Delay, DelayMs = 1000 },
        CodeBlockType.Forever => new CodeBlock { BlockType = CodeBlockType.Forever },
        CodeBlockType.If => new CodeBlock { BlockType = CodeBlockType.If, ConditionPin = "D2", ConditionState = PinState.High },
        CodeBlockType.While => new CodeBlock { BlockType = CodeBlockType.While, ConditionPin = "D2", ConditionState = PinState.High },
        CodeBlockType.For => new CodeBlock { BlockType = CodeBlockType.For, RepeatCount = 10 },
        CodeBlockType.SerialBegin => new CodeBlock { BlockType = CodeBlockType.SerialBegin, SerialBaud = 9600 },
        CodeBlockType.SerialPrint => new CodeBlock { BlockType = CodeBlockType.SerialPrint, SerialMessage = "Hello" },
        CodeBlockType.SerialPrintln => new CodeBlock { BlockType = CodeBlockType.SerialPrintln, SerialMessage = "Hello" },
        CodeBlockType.SerialRead => new CodeBlock { BlockType = CodeBlockType.SerialRead },
        CodeBlockType.SetVariable => new CodeBlock { BlockType = CodeBlockType.SetVariable, VariableName = "myVar", VariableValue = 0 },
        CodeBlockType.ChangeVariable => new CodeBlock { BlockType = CodeBlockType.ChangeVariable, VariableName = "myVar", VariableValue = 1 },
        CodeBlockType.DefineFunction => new CodeBlock { BlockType = CodeBlockType.DefineFunction, FunctionName = "myFunc" },
        CodeBlockType.CallFunction => new CodeBlock { BlockType = CodeBlockType.CallFunction, FunctionName = "myFunc" },
        _ => new CodeBlock { BlockType = type }
    };

    // ─────────────────────── Block Row Builders ───────────────────────

    private void RebuildCodeUI()
    {
        // When the Blockly editor is in use, the blocks are pushed to it and no native rows are
        // built.
        if (_useBlockly) { PushBlocksToBlockly(); return; }

        // If the Blockly view is still shown while native editing is selected, ApplyEditorChoice
        // runs before the rows are rebuilt.
        if (_blocklyShown)
            ApplyEditorChoice();

        // These lookups point at row views that are about to be thrown away. Clearing them first
        // keeps stale entries, such as the containers the tap handler finds in
        // _childContainerViews, from referring to removed views.
        _shellBorders.Clear();
        _varPickerRefills.Clear();
        _selectBorders.Clear();
        _childContainerViews.Clear();
        _wrapperViews.Clear();
        // The clear and all the re-adds are grouped between BatchBegin and BatchCommit, so the
        // layout updates once instead of once per row.
        DynamicBlocks.BatchBegin();
        DynamicBlocks.Children.Clear();

        // Only top-level blocks are drawn here, sorted by Order rather than list position, and
        // Start blocks never get a row.
        foreach (var block in _blocks.Where(b => b.BlockType != CodeBlockType.WhenRun).OrderBy(b => b.Order))
            DynamicBlocks.Children.Add(WrapWithDragDrop(MakeBlockRow(block), block));

        DynamicBlocks.BatchCommit();
    }

    /// <summary>
    /// Maps each block type to its row builder. While uses the shared conditional builder and
    /// Forever the shared container builder, each with a fixed title and colours. Print and Println
    /// share one builder that differs only by the newline flag. Any unmatched type, Start included,
    /// shows a plain "unknown block" label.
    /// </summary>
    private View MakeBlockRow(CodeBlock block) => block.BlockType switch
    {
        CodeBlockType.MotorControl => MakeMotorControlBlock(block),
        CodeBlockType.DigitalWrite => MakeDigitalWriteBlock(block),
        CodeBlockType.AnalogWrite => MakeAnalogWriteBlock(block),
        CodeBlockType.ServoWrite => MakeServoWriteBlock(block),
        CodeBlockType.MapValue => MakeMapBlock(block),
        CodeBlockType.Delay => MakeDelayBlock(block),
        CodeBlockType.Forever => MakeContainerBlock(block, "🔄 forever", "#A371F7", "#1F162E"),
        CodeBlockType.If => MakeIfBlock(block),
        CodeBlockType.While => MakeConditionalBlock(block, "🔁 while", "#3FB950", "#122418"),
        CodeBlockType.For => MakeForBlock(block),
        CodeBlockType.SerialBegin => MakeSerialBeginBlock(block),
        CodeBlockType.SerialPrint => MakeSerialPrintBlock(block, newline: false),
        CodeBlockType.SerialPrintln => MakeSerialPrintBlock(block, newline: true),
        CodeBlockType.SerialRead => MakeSerialReadBlock(block),
        CodeBlockType.UltrasonicRead => MakeUltrasonicReadBlock(block),
        CodeBlockType.SetVariable => MakeSetVariableBlock(block),
        CodeBlockType.ChangeVariable => MakeChangeVariableBlock(block),
        CodeBlockType.DefineFunction => MakeDefineFunctionBlock(block),
        CodeBlockType.CallFunction => MakeCallFunctionBlock(block),
        _ => Lbl("unknown block")
    };
}
