/*
 * Builds the "Add Block" picker overlay for the code panel, turns a tapped card into a new
 * CodeBlock placed in a chosen block list, and renders block rows. ShowAddBlockPanel stores the
 * target list and insert index in fields. Each card's tap command reads those fields later, and
 * CloseAddBlockPanel resets them. After inserting, the tap handler either appends one row to
 * DynamicBlocks, appends one row to a registered child container view, or falls back to a full
 * RebuildAndNotify. RebuildCodeUI clears the per-view lookup tables and regenerates every
 * top-level row from _blocks in Order, choosing each row's builder through MakeBlockRow.
 */
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Robot;

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    private void ShowAddBlockPanel(List<CodeBlock> targetList, int insertIndex = -1)
    {
        // Only one picker can be open at a time. A second call while it is open returns here, so
        // the target and index from the first call stay in effect.
        if (_addBlockOverlay is not null) return;
        // The target and index live in fields because the cards' tap commands run after this
        // method returns. An index of -1 means append to the end.
        _addBlockTarget = targetList;
        _addBlockIndex = insertIndex;
        var overlay = new BoxView { Color = Theme.BoardDeep, Opacity = 0.92 };
        // Tapping the dimmed backdrop closes the panel without adding anything.
        overlay.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => CloseAddBlockPanel()) });
        var container = new Border
        {
            Padding = new Thickness(16),
            BackgroundColor = Theme.BoardSurface,
            StrokeThickness = 1,
            Stroke = Theme.TraceLine,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 380,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius((float)BlkFont) },
        };
        // BlkFont doubles as a size unit here and in the container's corner radius.
        var stack = new VerticalStackLayout { Spacing = (double)BlkFont };
        // Header
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(30) },
        };
        header.Add(new Label { Text = "Add Block", TextColor = Colors.White, FontSize = 15, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }, 0, 0);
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
        stack.Children.Add(header);
        // Categories (visual grid inside ScrollView)
        // Robot Control
        stack.Children.Add(CategoryLabel("🤖  Robot Control"));
        // Each category's cards go through MakeCardsGrid, which lays them out two per row.
        stack.Children.Add(MakeCardsGrid(
            MakeBlockCard("🤖", "Motor Control", "A/B motor: forward/back/stop", "#F97316", CodeBlockType.MotorControl),
            MakeBlockCard("📏", "Ultrasonic Read", "Read distance → ULTRASONIC", "#44DDDD", CodeBlockType.UltrasonicRead)));
        // Output
        stack.Children.Add(CategoryLabel("⚡  Output"));
        stack.Children.Add(MakeCardsGrid(
            MakeBlockCard("💡", "Digital Write", "Set pin HIGH / LOW", "#58A6FF", CodeBlockType.DigitalWrite),
            MakeBlockCard("📊", "Analog Write", "PWM output 0-255", "#58A6FF", CodeBlockType.AnalogWrite),
            MakeBlockCard("🎯", "Servo Write", "Servo angle 0-180°", "#22D3EE", CodeBlockType.ServoWrite),
            MakeBlockCard("🔀", "Map Value", "Remap analog → digital", "#E3B341", CodeBlockType.MapValue)));
        // Control Flow
        stack.Children.Add(CategoryLabel("🔄  Control Flow"));
        stack.Children.Add(MakeCardsGrid(
            MakeBlockCard("🔄", "Forever", "Loop forever", "#A371F7", CodeBlockType.Forever),
            MakeBlockCard("❓", "If Condition", "Conditional branch", "#D29922", CodeBlockType.If),
            MakeBlockCard("🔁", "While Loop", "Loop while condition", "#3FB950", CodeBlockType.While),
            MakeBlockCard("🔢", "For Loop", "Repeat N times", "#F778BA", CodeBlockType.For)));
        // Timing
        stack.Children.Add(CategoryLabel("⏱  Timing"));
        stack.Children.Add(MakeCardsGrid(
            MakeBlockCard("⏱️", "Delay", "Wait milliseconds", "#F0883E", CodeBlockType.Delay)));
        // Serial
        stack.Children.Add(CategoryLabel("📡  Serial"));
        stack.Children.Add(MakeCardsGrid(
            MakeBlockCard("📡", "Serial Begin", "Set baud rate", "#0EA5E9", CodeBlockType.SerialBegin),
            MakeBlockCard("📤", "Serial Print", "Print text (no newline)", "#0EA5E9", CodeBlockType.SerialPrint),
            MakeBlockCard("📤", "Serial Println", "Print text + newline", "#0EA5E9", CodeBlockType.SerialPrintln),
            MakeBlockCard("📥", "Serial Read", "Read from serial queue", "#0EA5E9", CodeBlockType.SerialRead)));
        // Variables
        stack.Children.Add(CategoryLabel("📦  Variables"));
        stack.Children.Add(MakeCardsGrid(
            MakeBlockCard("📦", "Set Variable", "Create / set a variable", "#BB86FC", CodeBlockType.SetVariable),
            MakeBlockCard("➕", "Change Variable", "Increment / decrement variable", "#BB86FC", CodeBlockType.ChangeVariable)));
        // Functions
        stack.Children.Add(CategoryLabel("🧩  Functions"));
        stack.Children.Add(MakeCardsGrid(
            MakeBlockCard("🧩", "Define Function", "Create a reusable function", "#00BFA5", CodeBlockType.DefineFunction),
            MakeBlockCard("📞", "Call Function", "Execute a defined function", "#00BFA5", CodeBlockType.CallFunction)));
        // ScrollView
        var scroll = new ScrollView { Content = stack, MaximumHeightRequest = 500 };
        container.Content = scroll;
        // Main grid
        var mainGrid = new Grid();
        // The overlay spans four rows of CodePanelGrid so it covers those rows rather than a
        // single cell.
        Grid.SetRowSpan(mainGrid, 4);
        // The backdrop is added before the card container so the container sits on top and
        // receives taps first.
        mainGrid.Children.Add(overlay);
        mainGrid.Children.Add(container);
        // The field is both the open-panel flag checked above and the handle CloseAddBlockPanel
        // uses to remove the view.
        _addBlockOverlay = mainGrid;
        CodePanelGrid.Children.Add(mainGrid);
    }

    private void CloseAddBlockPanel()
    {
        // Calling this when no panel is open does nothing, so both the close button and the tap
        // handler can call it.
        if (_addBlockOverlay is null) return;
        CodePanelGrid.Children.Remove(_addBlockOverlay);
        _addBlockOverlay = null;
        _addBlockTarget = null;
        _addBlockIndex = -1;
    }

    /// <summary>
    /// Builds one tappable card whose tap creates a block of the given type. The accent must be a
    /// hex colour string that Color.FromArgb can parse.
    /// </summary>
    private Border MakeBlockCard(string emoji, string name, string desc, string accent, CodeBlockType type)
    {
        var border = new Border
        {
            Padding = new Thickness(10, 8),
            BackgroundColor = Theme.BoardDeep,
            StrokeThickness = 1,
            Stroke = Theme.BoardRaised,
            HeightRequest = 56,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
        };
        var hsl = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        hsl.Children.Add(new Label { Text = emoji, FontSize = 20, VerticalOptions = LayoutOptions.Center });
        var textStack = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
        textStack.Children.Add(new Label { Text = name, TextColor = Color.FromArgb(accent), FontSize = BlkFont, FontAttributes = FontAttributes.Bold });
        textStack.Children.Add(new Label { Text = desc, TextColor = Theme.SilkscreenDim, FontSize = 9 });
        hsl.Children.Add(textStack);
        border.Content = hsl;
        var tap = new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                // With no target recorded, the new block goes into the top-level _blocks list.
                var target = _addBlockTarget ?? _blocks;
                var newBlock = CreateDefaultBlock(type);
                bool inserted = false;
                // Any index from 0 through Count is accepted; Count inserts at the end but still
                // takes the rebuild path. For example, with 3 blocks, index 3 inserts at position
                // 3 and sets inserted, while index 5 falls through to Add.
                if (_addBlockIndex >= 0 && _addBlockIndex <= target.Count)
                {
                    target.Insert(_addBlockIndex, newBlock); inserted = true;
                }
                else { target.Add(newBlock); }
                // Renumbers Order to match list positions 0..n-1, because RebuildCodeUI sorts rows
                // by Order rather than by list position.
                for (int i = 0; i < target.Count; i++) target[i].Order = i;
                // The panel is closed before the UI update; target and inserted are already held
                // in locals, so clearing the fields here does not affect the steps below.
                CloseAddBlockPanel();
                // Fast path for a plain append to the top level: one row is added instead of
                // rebuilding every row.
                if (!inserted && target == _blocks)
                {
                    // MainProgram blocks are not rendered as rows, matching the filter in
                    // RebuildCodeUI.
                    if (newBlock.BlockType != CodeBlockType.MainProgram)
                    {
                        DynamicBlocks.Children.Add(WrapWithDragDrop(MakeBlockRow(newBlock), newBlock));
                    }
                    NotifyCodeModified();
                }
                else if (!inserted && _childContainerViews.TryGetValue(target, out var container))
                {
                    var row = WrapWithDragDrop(MakeBlockRow(newBlock), newBlock);
                    // The row goes just before the container's last child, which stays at the end.
                    // For example, a container holding 2 rows plus a trailing view has Count 3, so
                    // the row is inserted at index 2.
                    container.Children.Insert(container.Children.Count - 1, row);
                    NotifyCodeModified();
                }
                else
                {
                    // An insert at a specific index, or an append to a list with no registered
                    // container view, rebuilds the whole block UI.
                    RebuildAndNotify(); // insert between sibling blocks, or different container
                }
                PlaySnapSound();
            })
        };
        border.GestureRecognizers.Add(tap);
        return border;
    }
    /// <summary>
    /// Places cards left to right, two per row: card i goes to row i / 2 and column i % 2. With 4
    /// cards, card 3 lands at row 1, column 1. With 1 card, the second column stays empty.
    /// </summary>
    private static Grid MakeCardsGrid(params Border[] cards)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
            RowSpacing = 8,
        };
        for (int i = 0; i < cards.Length; i++)
        {
            int row = i / 2, col = i % 2;
            // Rows are added on demand as Auto-height rows, so the grid has exactly as many rows
            // as the cards need.
            while (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(cards[i], col, row);
        }
        return grid;
    }

    private static Label CategoryLabel(string text) => new Label
    {
        Text = text,
        TextColor = Theme.SilkscreenDim,
        FontSize = 11,
        FontAttributes = FontAttributes.Bold,
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>
    /// Gives each new block its starting settings. The motor block copies the configured pin triple
    /// in the order ENA, IN1, IN2. Any type without an arm gets only its BlockType set.
    /// </summary>
    private CodeBlock CreateDefaultBlock(CodeBlockType type) => type switch
    {
        CodeBlockType.MotorControl => new CodeBlock { BlockType = CodeBlockType.MotorControl, MotorEnaPin = _config.MotorPins.Item1, MotorIn1Pin = _config.MotorPins.Item2, MotorIn2Pin = _config.MotorPins.Item3, MotorSpeed = 255, MotorDirection = "Forward" },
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
        _ => new CodeBlock { BlockType = type },
    };

    /// <summary>
    /// The lookup tables are cleared because the rows built below register fresh entries. Entries
    /// left over would point at views that are discarded.
    /// </summary>
    private void RebuildCodeUI()
    {
        _shellBorders.Clear();
        _varPickerRefills.Clear();
        _selectBorders.Clear();
        _childContainerViews.Clear();
        _wrapperViews.Clear();
        // Batch the layout pass while the rows are appended.
        DynamicBlocks.BatchBegin();
        DynamicBlocks.Children.Clear();
        // MainProgram is skipped, and rows follow each block's Order value rather than its
        // position in _blocks.
        foreach (var block in _blocks.Where(b => b.BlockType != CodeBlockType.MainProgram).OrderBy(b => b.Order))
            DynamicBlocks.Children.Add(WrapWithDragDrop(MakeBlockRow(block), block));
        // Commits the batch so the layout runs once for all the appended rows.
        DynamicBlocks.BatchCommit();
    }

    /// <summary>
    /// Picks the row builder for a block's type. Forever and While reuse generic container and
    /// conditional builders with their own label and colours, and any other type gets a plain
    /// "unknown block" label.
    /// </summary>
    private View MakeBlockRow(CodeBlock block)
    {
        return block.BlockType switch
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
            _ => Lbl("unknown block"),
        };
    }
}
