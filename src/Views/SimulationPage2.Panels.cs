/*
 * Shows a dismissible overlay of block cards over the code panel; tapping a card inserts a default
 * block into a chosen list and refreshes the view. ShowAddBlockPanel stores the target list and
 * insert index in fields, builds the overlay on the first call only, and caches it for later
 * calls. Each card's tap handler reads those fields when it runs, so the cached cards always use
 * the latest target. A tap saves an undo snapshot, creates a block with CreateDefaultBlock,
 * inserts it and renumbers Order, then closes the panel. It then updates the UI by the narrowest
 * path that applies and falls back to a full rebuild.
 */
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    // ── Add Block Full-Screen Panel ──────────────────────────────
    private void ShowAddBlockPanel(List<CodeBlock>? targetList, int insertIndex = -1)
    {
        // While the overlay is showing, a second call returns at once, so the overlay is not added
        // again and the target and index from the first call are kept.
        if (_addBlockOverlayOpen) return;
        // A null target means the top-level _blocks list; the tap handler resolves this later. An
        // index of -1 means append at the end.
        _addBlockTarget = targetList;
        _addBlockIndex = insertIndex;
        _addBlockOverlayOpen = true;

        // On later opens only the cached overlay is re-attached. Nothing is rebuilt, because the
        // card handlers read _addBlockTarget and _addBlockIndex when tapped rather than capturing
        // them here.
        if (_addBlockOverlay != null)
        {
            // Adding it as the newest child of CodePanelGrid places it after the existing content
            // in the children list.
            CodePanelGrid.Children.Add(_addBlockOverlay);
            return;
        }

        // Semi-opaque backdrop that fills the overlay grid behind the centred container.
        var scrim = new Microsoft.Maui.Controls.BoxView
        {
            Color = Theme.BoardDeep,
            Opacity = 0.92
        };
        var scrimTap = new TapGestureRecognizer();
        // Tapping anywhere on the backdrop outside the container dismisses the panel the same way
        // as the close button.
        scrimTap.Tapped += (_, __) => CloseAddBlockPanel();
        scrim.GestureRecognizers.Add(scrimTap);

        var container = new Border
        {
            Padding = new Microsoft.Maui.Thickness(16),
            BackgroundColor = Theme.BoardSurface,
            StrokeThickness = 1,
            Stroke = Theme.TraceLine,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 380
        };
        // The corner radius reuses BlkFont, the same value used for the stack spacing below.
        container.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
        {
            CornerRadius = new Microsoft.Maui.CornerRadius(BlkFont)
        };

        var stack = new VerticalStackLayout
        {
            Spacing = BlkFont
        };

        // Title + close
        var titleRow = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            }
        };
        // The title goes in the star-sized column 0, and the 30-wide column 1 holds the close
        // button.
        titleRow.Add(new Microsoft.Maui.Controls.Label
        {
            Text = "Add Block",
            TextColor = Microsoft.Maui.Graphics.Colors.White,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        }, 0, 0);

        var closeBtn = new Microsoft.Maui.Controls.Button
        {
            Text = "✕",
            TextColor = Theme.SilkscreenDim,
            BackgroundColor = Theme.BoardRaised,
            FontSize = 13,
            WidthRequest = 30,
            HeightRequest = 30,
            Padding = 0,
            CornerRadius = 8
        };
        closeBtn.Clicked += (_, _) => CloseAddBlockPanel();
        titleRow.Add(closeBtn, 1, 0);
        stack.Children.Add(titleRow);

        // ── Output ──
        stack.Children.Add(CategoryLabel("⚡  Output"));
        // MakeCardsGrid lays out cards two per row. These seven cards fill four rows, and the last
        // row has only a left-hand card.
        var outputGrid = MakeCardsGrid(
            MakeBlockCard("💡", "Digital Write", "Set pin HIGH / LOW", "#58A6FF", CodeBlockType.DigitalWrite),
            MakeBlockCard("📊", "Analog Write", "PWM output 0-255", "#58A6FF", CodeBlockType.AnalogWrite),
            MakeBlockCard("🎨", "RGB Write", "Set RGB LED color (0-255)", "#44BB66", CodeBlockType.RgbWrite),
            MakeBlockCard("🎯", "Servo Write", "Servo angle 0-180°", "#22D3EE", CodeBlockType.ServoWrite),
            MakeBlockCard("🔧", "Motor", "Define motor name + pins (place before forever)", "#F97316", CodeBlockType.MotorInit),
            MakeBlockCard("⚙️", "Motor Control", "Drive a named motor: fwd/back/stop", "#F97316", CodeBlockType.MotorControl),
            MakeBlockCard("🔀", "Map Value", "Remap analog → digital", "#E3B341", CodeBlockType.MapValue)
        );
        stack.Children.Add(outputGrid);

        // ── Input ──
        stack.Children.Add(CategoryLabel("🔘  Input"));
        var inputGrid = MakeCardsGrid(
            MakeBlockCard("🔘", "Pin Mode", "INPUT_PULLUP for a button to GND", "#3FB950", CodeBlockType.PinMode)
        );
        stack.Children.Add(inputGrid);

        // ── Control Flow ──
        stack.Children.Add(CategoryLabel("🔄  Control Flow"));
        var flowGrid = MakeCardsGrid(
            MakeBlockCard("🔄", "Forever", "Loop forever", "#A371F7", CodeBlockType.Forever),
            MakeBlockCard("❓", "If Condition", "Conditional branch", "#D29922", CodeBlockType.If),
            MakeBlockCard("🔁", "While Loop", "Loop while condition", "#3FB950", CodeBlockType.While),
            MakeBlockCard("🔢", "For Loop", "Repeat N times", "#F778BA", CodeBlockType.For)
        );
        stack.Children.Add(flowGrid);

        // ── Timing ──
        stack.Children.Add(CategoryLabel("⏱  Timing"));
        var timingGrid = MakeCardsGrid(
            MakeBlockCard("⏱️", "Delay", "Wait milliseconds", "#F0883E", CodeBlockType.Delay)
        );
        stack.Children.Add(timingGrid);

        // ── Serial Monitor ──
        stack.Children.Add(CategoryLabel("📡  Serial"));
        var serialGrid = MakeCardsGrid(
            MakeBlockCard("📡", "Serial Begin", "Set baud rate (visual only)", "#0EA5E9", CodeBlockType.SerialBegin),
            MakeBlockCard("📤", "Serial Print", "Print text (no newline)", "#0EA5E9", CodeBlockType.SerialPrint),
            MakeBlockCard("📤", "Serial Println", "Print text + newline", "#0EA5E9", CodeBlockType.SerialPrintln),
            MakeBlockCard("📥", "Serial Read", "Read one item from serial queue", "#0EA5E9", CodeBlockType.SerialRead)
        );
        stack.Children.Add(serialGrid);

        // ── Bluetooth ──
        stack.Children.Add(CategoryLabel("📶  Bluetooth"));
        var btGrid = MakeCardsGrid(
            MakeBlockCard("📶", "Bluetooth Begin", "Set baud rate + TX/RX pins", "#5B9BFF", CodeBlockType.BluetoothBegin),
            MakeBlockCard("📤", "Bluetooth Print", "Print text (no newline)", "#5B9BFF", CodeBlockType.BluetoothPrint),
            MakeBlockCard("📤", "Bluetooth Println", "Print text + newline", "#5B9BFF", CodeBlockType.BluetoothPrintln),
            MakeBlockCard("📥", "Bluetooth Read", "Read one item from bluetooth queue", "#5B9BFF", CodeBlockType.BluetoothRead)
        );
        stack.Children.Add(btGrid);

        // ── Sensors ──
        stack.Children.Add(CategoryLabel("📏  Sensors"));
        var sensorGrid = MakeCardsGrid(
            MakeBlockCard("📏", "Ultrasonic Read", "HC-SR04: distance (cm) → ULTRASONIC", "#44DDDD", CodeBlockType.UltrasonicRead),
            MakeBlockCard("📖", "Analog Read", "analogRead(pin) → variable", "#22D3EE", CodeBlockType.AnalogRead)
        );
        stack.Children.Add(sensorGrid);

        // ── LCD Display ──
        stack.Children.Add(CategoryLabel("🖥  LCD Display"));
        var lcdGrid = MakeCardsGrid(
            MakeBlockCard("🖥", "LCD Print", "اكتب نص/رقم على شاشة الـ LCD", "#22C55E", CodeBlockType.LcdPrint),
            MakeBlockCard("🗑", "LCD Clear", "امسح كل محتوى الشاشة", "#22C55E", CodeBlockType.LcdClear),
            MakeBlockCard("💡", "LCD Backlight", "شغّل أو أطفي الإضاءة الخلفية", "#22C55E", CodeBlockType.LcdBacklight),
            MakeBlockCard("🔡", "LCD Font", "غيّر حجم الخط ولونه على الشاشة", "#22C55E", CodeBlockType.LcdSetFont),
            MakeBlockCard("📍", "LCD Cursor", "حدّد موضع البداية (سطر + عمود)", "#22C55E", CodeBlockType.LcdSetCursor)
        );
        stack.Children.Add(lcdGrid);

        // ── Variables ──
        stack.Children.Add(CategoryLabel("📦  Variables"));
        var varGrid = MakeCardsGrid(
            MakeBlockCard("📦", "Set Variable", "Create / set a variable", "#BB86FC", CodeBlockType.SetVariable),
            MakeBlockCard("➕", "Change Variable", "Increment / decrement variable", "#BB86FC", CodeBlockType.ChangeVariable)
        );
        stack.Children.Add(varGrid);

        // ── Functions ──
        stack.Children.Add(CategoryLabel("🧩  Functions"));
        var funcGrid = MakeCardsGrid(
            MakeBlockCard("🧩", "Define Function", "Create a reusable function", "#00BFA5", CodeBlockType.DefineFunction),
            MakeBlockCard("📞", "Call Function", "Execute a defined function", "#00BFA5", CodeBlockType.CallFunction)
        );
        stack.Children.Add(funcGrid);

        // Capping the ScrollView height at 500 makes the long list of categories scroll inside the
        // panel instead of growing past it.
        container.Content = new Microsoft.Maui.Controls.ScrollView
        {
            Content = stack,
            MaximumHeightRequest = 500
        };

        // Overlay grid to center the panel, spanning all rows
        var overlayGrid = new Microsoft.Maui.Controls.Grid();
        // Without the row span, the overlay grid would sit only in CodePanelGrid's first row.
        Microsoft.Maui.Controls.Grid.SetRowSpan(overlayGrid, 3);
        overlayGrid.Children.Add(scrim);
        // The container is added after the scrim, so it is drawn above it, and taps on cards reach
        // the cards rather than the scrim.
        overlayGrid.Children.Add(container);

        // The overlay is cached so later opens skip all the construction above.
        _addBlockOverlay = overlayGrid;
        CodePanelGrid.Children.Add(overlayGrid);
    }

    /// <summary>
    /// Calling this when the panel is already closed does nothing. It detaches the overlay but
    /// keeps it cached, and resets the target and index so the next open starts with no leftover
    /// insert position.
    /// </summary>
    private void CloseAddBlockPanel()
    {
        if (!_addBlockOverlayOpen) return;
        if (_addBlockOverlay != null)
            CodePanelGrid.Children.Remove(_addBlockOverlay);
        _addBlockOverlayOpen = false;
        _addBlockTarget = null;
        _addBlockIndex = -1;
    }

    /// <summary>
    /// Builds one tappable card: an emoji, the name in the accent colour and a small description.
    /// The tap handler captures only the block type and reads the insert target from shared fields
    /// when it fires.
    /// </summary>
    private Border MakeBlockCard(string emoji, string name, string desc, string accent, CodeBlockType type)
    {
        var card = new Border
        {
            Padding = new Microsoft.Maui.Thickness(10, 8),
            BackgroundColor = Theme.BoardDeep,
            StrokeThickness = 1,
            Stroke = Theme.BoardRaised,
            HeightRequest = 56
        };
        card.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
        {
            CornerRadius = new Microsoft.Maui.CornerRadius(8)
        };

        var row = new HorizontalStackLayout
        {
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center
        };
        row.Children.Add(new Microsoft.Maui.Controls.Label
        {
            Text = emoji,
            FontSize = 20,
            VerticalOptions = LayoutOptions.Center
        });

        var texts = new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center
        };
        // Color.FromArgb parses the accent hex string, for example "#58A6FF", into the name
        // label's colour.
        texts.Children.Add(new Microsoft.Maui.Controls.Label
        {
            Text = name,
            TextColor = Microsoft.Maui.Graphics.Color.FromArgb(accent),
            FontSize = BlkFont,
            FontAttributes = FontAttributes.Bold
        });
        texts.Children.Add(new Microsoft.Maui.Controls.Label
        {
            Text = desc,
            TextColor = Theme.SilkscreenDim,
            FontSize = 9
        });
        row.Children.Add(texts);

        card.Content = row;

        var tap = new TapGestureRecognizer();
        // The order of steps here matters: snapshot, mutate the model, renumber, close, then
        // update the UI.
        tap.Tapped += (_, _) =>
        {
            // The snapshot is taken before the list changes, so undoing restores the list as it
            // was without the new block.
            PushBlocksUndoSnapshot();
            // A null target from ShowAddBlockPanel falls back to the top-level block list here.
            var target = _addBlockTarget ?? _blocks;
            var block = CreateDefaultBlock(type);
            // The index is copied into a local because CloseAddBlockPanel below resets
            // _addBlockIndex to -1, and the UI branches still need the value.
            int insertAt = _addBlockIndex;
            // An index equal to Count is accepted and Insert places the block at the end. For a
            // three-block list, index 3 inserts at position 3 with hasIndex true, while -1 or 5
            // fall through to Add with hasIndex false.
            bool hasIndex = insertAt >= 0 && insertAt <= target.Count;
            if (hasIndex)
                target.Insert(insertAt, block);
            else
                target.Add(block);
            // Every block in the target is renumbered so Order matches its list position.
            // Inserting at 1 into [a, b, c] gives a=0, new=1, b=2, c=3.
            for (int i = 0; i < target.Count; i++)
                target[i].Order = i;
            // The panel closes before the UI update, which clears the shared target and index; the
            // branches below only use the locals.
            CloseAddBlockPanel();

            // A plain append to the top-level list only needs the new row added to the UI, not a
            // rebuild.
            if (!hasIndex && target == _blocks)
            {
                AppendBlockToUI(block);
                NotifyCodeModified();
            }
            else if (!hasIndex && _childContainerViews.TryGetValue(target, out var childContainer))
            {
                // A plain append to a nested list that has a tracked child container view gets its
                // own row, wrapped for drag and drop like other rows.
                var blockRow = MakeBlockRow(block);
                var wrapped = WrapWithDragDrop(blockRow, block);
                // The new row goes just before the container's last child, so that last child
                // stays at the end. With three children, the row is inserted at index 2.
                int idx = childContainer.Children.Count - 1;
                childContainer.Children.Insert(idx, wrapped);
                NotifyCodeModified();
            }
            else if (TryInsertBlockRowAt(target, block, insertAt))
            {
                NotifyCodeModified();
            }
            else
            {
                // If the targeted insert cannot place the row, the whole block view is rebuilt
                // from the model instead.
                RebuildAndNotify();
            }
            // The action sound plays on every path, including the full rebuild.
            PlayBlockActionSound();
        };
        card.GestureRecognizers.Add(tap);

        return card;
    }

    /// <summary>
    /// Places cards into a two-column grid with equal star widths. Card i goes to row i / 2 and
    /// column i % 2, so the fifth card (i = 4) lands in row 2, column 0.
    /// </summary>
    private static Microsoft.Maui.Controls.Grid MakeCardsGrid(params Border[] cards)
    {
        var g = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8,
            RowSpacing = 8
        };
        for (int i = 0; i < cards.Length; i++)
        {
            int row = i / 2;
            int col = i % 2;
            // An auto-height row is added the first time a card needs it, so the grid has exactly
            // ceil(n / 2) rows. No cards means no rows.
            if (row >= g.RowDefinitions.Count)
                g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            g.Add(cards[i], col, row);
        }
        return g;
    }

    // ── Helpers ──
    private static Microsoft.Maui.Controls.Label CategoryLabel(string text) =>
        new()
        {
            Text = text,
            TextColor = Theme.SilkscreenDim,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            Margin = new Microsoft.Maui.Thickness(0, 4, 0, 0)
        };

    private static CodeBlock CreateDefaultBlock(CodeBlockType type)
    {
        // Gives each block type its starting settings, and any type not listed gets a block with
        // only BlockType set. Some defaults are chosen to match each other: MotorControl repeats
        // MotorInit's name "motor1" and pins D5/D6/D7, DefineFunction and CallFunction both use
        // "myFunc", and SetVariable, ChangeVariable and AnalogRead all use "myVar". MapValue maps
        // 0–1023 on A0 to 0–255 on D9, so a reading of 1023 becomes 255.
        return type switch
        {
            CodeBlockType.DigitalWrite => new CodeBlock { BlockType = CodeBlockType.DigitalWrite, SelectedPin = "D13", SelectedState = PinState.High },
            CodeBlockType.AnalogWrite => new CodeBlock { BlockType = CodeBlockType.AnalogWrite, SelectedPin = "D9", PwmValue = 128 },
            CodeBlockType.MapValue => new CodeBlock { BlockType = CodeBlockType.MapValue, MapSourcePin = "A0", MapFromLow = 0, MapFromHigh = 1023, MapToLow = 0, MapToHigh = 255, MapTargetPin = "D9" },
            CodeBlockType.MotorInit => new CodeBlock { BlockType = CodeBlockType.MotorInit, MotorName = "motor1", MotorEnaPin = "D5", MotorIn1Pin = "D6", MotorIn2Pin = "D7" },
            CodeBlockType.MotorControl => new CodeBlock { BlockType = CodeBlockType.MotorControl, MotorName = "motor1", MotorEnaPin = "D5", MotorIn1Pin = "D6", MotorIn2Pin = "D7", MotorSpeed = 255, MotorDirection = "Forward" },
            CodeBlockType.RgbWrite => new CodeBlock { BlockType = CodeBlockType.RgbWrite, RgbRedPin = "D9", RgbGreenPin = "D10", RgbBluePin = "D11", RgbRedValue = 255, RgbGreenValue = 0, RgbBlueValue = 0 },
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
            CodeBlockType.BluetoothBegin => new CodeBlock { BlockType = CodeBlockType.BluetoothBegin, BtBaud = 9600, BtTxPin = "D2", BtRxPin = "D3" },
            CodeBlockType.BluetoothPrint => new CodeBlock { BlockType = CodeBlockType.BluetoothPrint, SerialMessage = "Hello" },
            CodeBlockType.BluetoothPrintln => new CodeBlock { BlockType = CodeBlockType.BluetoothPrintln, SerialMessage = "Hello" },
            CodeBlockType.BluetoothRead => new CodeBlock { BlockType = CodeBlockType.BluetoothRead },
            CodeBlockType.UltrasonicRead => new CodeBlock { BlockType = CodeBlockType.UltrasonicRead, UltrasonicTrigPin = "D9", UltrasonicEchoPin = "D10" },
            CodeBlockType.LcdPrint => new CodeBlock { BlockType = CodeBlockType.LcdPrint, LcdRow = 0, LcdCol = 0, LcdText = "Hello" },
            CodeBlockType.LcdClear => new CodeBlock { BlockType = CodeBlockType.LcdClear },
            CodeBlockType.LcdBacklight => new CodeBlock { BlockType = CodeBlockType.LcdBacklight, LcdBacklightOn = true },
            CodeBlockType.LcdSetFont => new CodeBlock { BlockType = CodeBlockType.LcdSetFont, LcdFontSize = 18f, LcdFontColor = "#44EE44" },
            CodeBlockType.LcdSetCursor => new CodeBlock { BlockType = CodeBlockType.LcdSetCursor, LcdRow = 0, LcdCol = 0 },
            CodeBlockType.PinMode => new CodeBlock { BlockType = CodeBlockType.PinMode, SelectedPin = "D2", InputMode = PinMode.InputPullup },
            CodeBlockType.SetVariable => new CodeBlock { BlockType = CodeBlockType.SetVariable, VariableName = "myVar", VariableValue = 0, VariableFromPin = false, VariableSourcePin = "A0" },
            CodeBlockType.ChangeVariable => new CodeBlock { BlockType = CodeBlockType.ChangeVariable, VariableName = "myVar", VariableValue = 1 },
            CodeBlockType.DefineFunction => new CodeBlock { BlockType = CodeBlockType.DefineFunction, FunctionName = "myFunc" },
            CodeBlockType.CallFunction => new CodeBlock { BlockType = CodeBlockType.CallFunction, FunctionName = "myFunc" },
            CodeBlockType.AnalogRead => new CodeBlock { BlockType = CodeBlockType.AnalogRead, SelectedPin = "A0", VariableName = "myVar" },
            _ => new CodeBlock { BlockType = type }
        };
    }
}
