/*
 * Builds a modal "Add Block" overlay over the simulation page's code panel, where the user picks a
 * block type from category cards and a new block with default settings is inserted into a chosen
 * block list. ShowAddBlockPanel stores the target list and index in shared fields, builds the
 * overlay once and caches it, and on later opens only re-adds the cached view. A card tap reads
 * those fields, inserts a block made by CreateDefaultBlock, renumbers Order, closes the panel,
 * updates the on-screen rows by the narrowest route available and plays a sound.
 * CloseAddBlockPanel clears the shared fields, so the tap handler copies them into locals before
 * calling it.
 */
using CylaRex.Engine;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CylaRex.Models;
using CylaRex.Helpers;

namespace CylaRex.Views
{
    public partial class SimulationPage2 : ContentPage
    {
        /// <summary>
        /// Opens the picker for targetList. An insertIndex of -1, or any index outside 0..Count
        /// when a card is tapped, means the new block is appended instead.
        /// </summary>
        private void ShowAddBlockPanel(List<CodeBlock> targetList, int insertIndex = -1)
        {
            // A second open while the panel is showing is ignored, so the target and index from
            // the first call stay in effect until the panel closes.
            if (_addBlockOverlayOpen)
                return;
            // These fields are read at tap time by every card handler, not captured when the cards
            // are built, which is what lets one cached overlay serve any target list.
            _addBlockTarget = targetList;
            _addBlockIndex = insertIndex;
            _addBlockOverlayOpen = true;

            // After the first open the overlay already exists, so it is re-added with its original
            // cards, whose handlers pick up the target just stored above.
            if (_addBlockOverlay != null)
            {
                CodePanelGrid.Children.Add(_addBlockOverlay);
                return;
            }

            // Nearly opaque backdrop over the code panel; tapping it outside the card panel
            // cancels without inserting anything.
            var dimmer = new BoxView
            {
                Color = Theme.BoardDeep,
                Opacity = 0.92
            };
            var dimmerTap = new TapGestureRecognizer();
            dimmerTap.Tapped += (_, _) => CloseAddBlockPanel();
            dimmer.GestureRecognizers.Add(dimmerTap);

            // The panel is centred and capped at 380 wide, and its corner radius reuses BlkFont,
            // the same value used below for stack spacing and card title size.
            var panelBorder = new Border
            {
                Padding = new Thickness(16),
                BackgroundColor = Theme.BoardSurface,
                StrokeThickness = 1,
                Stroke = Theme.TraceLine,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                MaximumWidthRequest = 380,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(BlkFont) }
            };

            var sp = new VerticalStackLayout { Spacing = BlkFont };

            // The title takes the star column and the close button takes the fixed 30-unit column,
            // which matches the button's 30 width request.
            var headerGrid = new Grid
            {
                ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30)
            }
            };
            headerGrid.Add(new Label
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
                CornerRadius = 8
            };
            closeBtn.Clicked += (_, _) => CloseAddBlockPanel();
            headerGrid.Add(closeBtn, 1, 0);
            sp.Children.Add(headerGrid);

            // Each category is a label followed by a two-column card grid. Output has seven cards,
            // so its grid has four rows with the seventh card alone in column 0 of row 3.
            sp.Children.Add(CategoryLabel("⚡  Output"));
            var outputRow = MakeCardsGrid(
                MakeBlockCard("💡", "Digital Write", "Set pin HIGH / LOW", "#58A6FF", CodeBlockType.DigitalWrite),
                MakeBlockCard("📊", "Analog Write", "PWM output 0-255", "#58A6FF", CodeBlockType.AnalogWrite),
                MakeBlockCard("🎨", "RGB Write", "Set RGB LED color (0-255)", "#44BB66", CodeBlockType.RgbWrite),
                MakeBlockCard("🎯", "Servo Write", "Servo angle 0-180°", "#22D3EE", CodeBlockType.ServoWrite),
                MakeBlockCard("🔧", "Motor", "Define motor name + pins (place before forever)", "#F97316", CodeBlockType.MotorInit),
                MakeBlockCard("⚙️", "Motor Control", "Drive a named motor: fwd/back/stop", "#F97316", CodeBlockType.MotorControl),
                MakeBlockCard("🔀", "Map Value", "Remap analog → digital", "#E3B341", CodeBlockType.MapValue)
            );
            sp.Children.Add(outputRow);

            sp.Children.Add(CategoryLabel("🔘  Input"));
            var inputRow = MakeCardsGrid(
                MakeBlockCard("🔘", "Pin Mode", "INPUT_PULLUP for a button to GND", "#3FB950", CodeBlockType.PinMode)
            );
            sp.Children.Add(inputRow);

            sp.Children.Add(CategoryLabel("🔄  Control Flow"));
            var controlRow = MakeCardsGrid(
                MakeBlockCard("🔄", "Forever", "Loop forever", "#A371F7", CodeBlockType.Forever),
                MakeBlockCard("❓", "If Condition", "Conditional branch", "#D29922", CodeBlockType.If),
                MakeBlockCard("🔁", "While Loop", "Loop while condition", "#3FB950", CodeBlockType.While),
                MakeBlockCard("🔢", "For Loop", "Repeat N times", "#F778BA", CodeBlockType.For)
            );
            sp.Children.Add(controlRow);

            sp.Children.Add(CategoryLabel("⏱  Timing"));
            var timingRow = MakeCardsGrid(
                MakeBlockCard("⏱️", "Delay", "Wait milliseconds", "#F0883E", CodeBlockType.Delay)
            );
            sp.Children.Add(timingRow);

            sp.Children.Add(CategoryLabel("📡  Serial"));
            var serialRow = MakeCardsGrid(
                MakeBlockCard("📡", "Serial Begin", "Set baud rate (visual only)", "#0EA5E9", CodeBlockType.SerialBegin),
                MakeBlockCard("📤", "Serial Print", "Print text (no newline)", "#0EA5E9", CodeBlockType.SerialPrint),
                MakeBlockCard("📤", "Serial Println", "Print text + newline", "#0EA5E9", CodeBlockType.SerialPrintln),
                MakeBlockCard("📥", "Serial Read", "Read one item from serial queue", "#0EA5E9", CodeBlockType.SerialRead)
            );
            sp.Children.Add(serialRow);

            sp.Children.Add(CategoryLabel("📶  Bluetooth"));
            var btRow = MakeCardsGrid(
                MakeBlockCard("📶", "Bluetooth Begin", "Set baud rate + TX/RX pins", "#5B9BFF", CodeBlockType.BluetoothBegin),
                MakeBlockCard("📤", "Bluetooth Print", "Print text (no newline)", "#5B9BFF", CodeBlockType.BluetoothPrint),
                MakeBlockCard("📤", "Bluetooth Println", "Print text + newline", "#5B9BFF", CodeBlockType.BluetoothPrintln),
                MakeBlockCard("📥", "Bluetooth Read", "Read one item from bluetooth queue", "#5B9BFF", CodeBlockType.BluetoothRead)
            );
            sp.Children.Add(btRow);

            sp.Children.Add(CategoryLabel("📏  Sensors"));
            var sensorRow = MakeCardsGrid(
                MakeBlockCard("📏", "Ultrasonic Read", "HC-SR04: distance (cm) → ULTRASONIC", "#44DDDD", CodeBlockType.UltrasonicRead),
                MakeBlockCard("📖", "Analog Read", "analogRead(pin) → variable", "#22D3EE", CodeBlockType.AnalogRead)
            );
            sp.Children.Add(sensorRow);

            sp.Children.Add(CategoryLabel("🖥  LCD Display"));
            var lcdRow = MakeCardsGrid(
                MakeBlockCard("🖥", "LCD Print", "اكتب نص/رقم على شاشة الـ LCD", "#22C55E", CodeBlockType.LcdPrint),
                MakeBlockCard("🗑", "LCD Clear", "امسح كل محتوى الشاشة", "#22C55E", CodeBlockType.LcdClear),
                MakeBlockCard("💡", "LCD Backlight", "شغّل أو أطفي الإضاءة الخلفية", "#22C55E", CodeBlockType.LcdBacklight),
                MakeBlockCard("🔡", "LCD Font", "غيّر حجم الخط ولونه على الشاشة", "#22C55E", CodeBlockType.LcdSetFont),
                MakeBlockCard("📍", "LCD Cursor", "حدّد موضع البداية (سطر + عمود)", "#22C55E", CodeBlockType.LcdSetCursor)
            );
            sp.Children.Add(lcdRow);

            sp.Children.Add(CategoryLabel("📦  Variables"));
            var varRow = MakeCardsGrid(
                MakeBlockCard("📦", "Set Variable", "Create / set a variable", "#BB86FC", CodeBlockType.SetVariable),
                MakeBlockCard("➕", "Change Variable", "Increment / decrement variable", "#BB86FC", CodeBlockType.ChangeVariable)
            );
            sp.Children.Add(varRow);

            sp.Children.Add(CategoryLabel("🧩  Functions"));
            var funcRow = MakeCardsGrid(
                MakeBlockCard("🧩", "Define Function", "Create a reusable function", "#00BFA5", CodeBlockType.DefineFunction),
                MakeBlockCard("📞", "Call Function", "Execute a defined function", "#00BFA5", CodeBlockType.CallFunction)
            );
            sp.Children.Add(funcRow);

            // The content is wrapped in a ScrollView capped at 500 high, so the long list of
            // categories scrolls inside the panel instead of growing past it.
            panelBorder.Content = new ScrollView
            {
                Content = sp,
                MaximumHeightRequest = 500
            };

            var overlayGrid = new Grid();
            // No row is set, so the overlay sits in row 0 of CodePanelGrid and spans three rows
            // from there, covering the panel content behind it.
            Grid.SetRowSpan(overlayGrid, 3);
            // The dimmer is added before the panel so the panel draws on top and takes taps first;
            // taps outside it land on the dimmer and close the overlay.
            overlayGrid.Children.Add(dimmer);
            overlayGrid.Children.Add(panelBorder);

            // Cached here and never cleared, so this construction runs only on the first open.
            _addBlockOverlay = overlayGrid;
            CodePanelGrid.Children.Add(overlayGrid);
        }

        /// <summary>
        /// Does nothing if the panel is not open. The overlay is only detached from the grid and
        /// kept in _addBlockOverlay for the next open.
        /// </summary>
        private void CloseAddBlockPanel()
        {
            if (!_addBlockOverlayOpen)
                return;
            if (_addBlockOverlay != null)
                CodePanelGrid.Children.Remove(_addBlockOverlay);
            _addBlockOverlayOpen = false;
            // Resetting to null and -1 means a later tap with no fresh ShowAddBlockPanel call
            // would fall back to appending to _blocks.
            _addBlockTarget = null;
            _addBlockIndex = -1;
        }

        /// <summary>
        /// Lays cards out two per row in equal star columns: card i goes to row i / 2, column i %
        /// 2. For example, i = 5 gives row 2, column 1. Auto-height rows are added only as needed,
        /// so no cards give a grid with no rows.
        /// </summary>
        private static Grid MakeCardsGrid(params Border[] cards)
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 8,
                RowSpacing    = 8,
            };
            for (int i = 0; i < cards.Length; i++)
            {
                int row = i / 2;
                int col = i % 2;
                // Adds rows until index row exists; since i increases by one, at most one row is
                // added per card.
                while (row >= grid.RowDefinitions.Count)
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                grid.Add(cards[i], col, row);
            }
            return grid;
        }

        /// <summary>
        /// Builds one tappable card showing an emoji, a name coloured by the accent hex string and
        /// a short description; type selects which default block the tap creates.
        /// </summary>
        private Border MakeBlockCard(string emoji, string name, string desc, string accent, CodeBlockType type)
        {
            var card = new Border
            {
                Padding = new Thickness(10, 8),
                BackgroundColor = Theme.BoardDeep,
                StrokeThickness = 1,
                Stroke = Theme.BoardRaised,
                HeightRequest = 56,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) }
            };

            var hstack = new HorizontalStackLayout
            {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center
            };
            hstack.Children.Add(new Label { Text = emoji, FontSize = 20, VerticalOptions = LayoutOptions.Center });

            var textStack = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
            // Color.FromArgb parses accent as a hex string such as "#58A6FF", which becomes the
            // name label's colour.
            textStack.Children.Add(new Label { Text = name, TextColor = Color.FromArgb(accent), FontSize = BlkFont, FontAttributes = FontAttributes.Bold });
            textStack.Children.Add(new Label { Text = desc, TextColor = Theme.SilkscreenDim, FontSize = 9 });
            hstack.Children.Add(textStack);

            card.Content = hstack;

            var tap = new TapGestureRecognizer();
            // Runs the whole insertion: snapshot, list change, renumbering, closing, UI update,
            // sound, in that order.
            tap.Tapped += (_, _) =>
            {
                // The undo snapshot is taken before the list is touched, so undo returns to the
                // state without the new block.
                PushBlocksUndoSnapshot();
                // With no target stored, the block goes into the top-level _blocks list.
                var targetList = _addBlockTarget ?? _blocks;
                var block = CreateDefaultBlock(type);

                int insertIndex = _addBlockIndex;
                // Valid positions are 0 through Count inclusive; Count itself inserts at the end.
                // For example, with 3 blocks, index 3 inserts as the fourth and counts as success,
                // while -1 or 5 falls through to Add and counts as not inserted.
                bool insertSucceeded = insertIndex >= 0 && insertIndex <= targetList.Count;

                if (insertSucceeded)
                    targetList.Insert(insertIndex, block);
                else
                    targetList.Add(block);

                // Order is rewritten for the whole list so it always equals each block's position,
                // 0 to Count - 1, after an insert in the middle shifts the later blocks.
                for (int i = 0; i < targetList.Count; i++)
                    targetList[i].Order = i;

                // Safe to close here because targetList and insertIndex are already local copies
                // of the fields that closing resets.
                CloseAddBlockPanel();

                // An append to the top-level list only needs one new row added at the end of the
                // visible list.
                if (!insertSucceeded && targetList == _blocks)
                {
                    AppendBlockToUI(block);
                    NotifyCodeModified();
                }
                else if (!insertSucceeded && _childContainerViews.TryGetValue(targetList, out var container))
                {
                    var rowView = WrapWithDragDrop(MakeBlockRow(block), block);
                    // The row goes in before the container's last child, so that last child stays
                    // at the bottom after the new row.
                    int insertAt = container.Children.Count - 1;
                    container.Children.Insert(insertAt, rowView);
                    NotifyCodeModified();
                }
                else if (TryInsertBlockRowAt(targetList, block, insertIndex))
                    NotifyCodeModified();
                else
                    RebuildAndNotify();

                // Played after the UI update on every path through the handler.
                PlayBlockActionSound();
            };
            card.GestureRecognizers.Add(tap);

            return card;
        }

        /// <summary>
        /// Small bold header placed above each card grid, with a 4-unit top margin to separate it
        /// from the grid before it.
        /// </summary>
        private static Label CategoryLabel(string text) => new Label
        {
            Text = text,
            TextColor = Theme.SilkscreenDim,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 4, 0, 0)
        };

        /// <summary>
        /// Returns a new block with starting values for the chosen type. Paired defaults line up:
        /// Motor Control drives "motor1" on the same D5, D6 and D7 pins that Motor defines, Call
        /// Function calls the "myFunc" that Define Function creates, and Set Variable, Change
        /// Variable and Analog Read all use "myVar". Map Value starts by remapping A0 from 0 to
        /// 1023 into 0 to 255 on D9.
        /// </summary>
        private static CodeBlock CreateDefaultBlock(CodeBlockType type)
        {
            // Any type without its own case, and any future enum value, gets a block with only
            // BlockType set and every other property left at the model's own defaults.
            return type switch
            {
                CodeBlockType.DigitalWrite => new CodeBlock
                {
                    BlockType = CodeBlockType.DigitalWrite,
                    SelectedPin = "D13",
                    SelectedState = PinState.High
                },
                CodeBlockType.AnalogWrite => new CodeBlock
                {
                    BlockType = CodeBlockType.AnalogWrite,
                    SelectedPin = "D9",
                    PwmValue = 128
                },
                CodeBlockType.RgbWrite => new CodeBlock
                {
                    BlockType = CodeBlockType.RgbWrite,
                    RgbRedPin = "D9",
                    RgbGreenPin = "D10",
                    RgbBluePin = "D11",
                    RgbRedValue = 255,
                    RgbGreenValue = 0,
                    RgbBlueValue = 0
                },
                CodeBlockType.MapValue => new CodeBlock
                {
                    BlockType = CodeBlockType.MapValue,
                    MapSourcePin = "A0",
                    MapFromLow = 0,
                    MapFromHigh = 1023,
                    MapToLow = 0,
                    MapToHigh = 255,
                    MapTargetPin = "D9"
                },
                CodeBlockType.MotorInit => new CodeBlock
                {
                    BlockType = CodeBlockType.MotorInit,
                    MotorName = "motor1",
                    MotorEnaPin = "D5",
                    MotorIn1Pin = "D6",
                    MotorIn2Pin = "D7"
                },
                CodeBlockType.MotorControl => new CodeBlock
                {
                    BlockType = CodeBlockType.MotorControl,
                    MotorName = "motor1",
                    MotorEnaPin = "D5",
                    MotorIn1Pin = "D6",
                    MotorIn2Pin = "D7",
                    MotorSpeed = 255,
                    MotorDirection = "Forward"
                },
                CodeBlockType.ServoWrite => new CodeBlock
                {
                    BlockType = CodeBlockType.ServoWrite,
                    ServoPin = "D9",
                    ServoAngle = 90
                },
                CodeBlockType.Delay => new CodeBlock
                {
                    BlockType = CodeBlockType.Delay,
                    DelayMs = 1000
                },
                CodeBlockType.Forever => new CodeBlock
                {
                    BlockType = CodeBlockType.Forever
                },
                CodeBlockType.If => new CodeBlock
                {
                    BlockType = CodeBlockType.If,
                    ConditionPin = "D2",
                    ConditionState = PinState.High
                },
                CodeBlockType.While => new CodeBlock
                {
                    BlockType = CodeBlockType.While,
                    ConditionPin = "D2",
                    ConditionState = PinState.High
                },
                CodeBlockType.For => new CodeBlock
                {
                    BlockType = CodeBlockType.For,
                    RepeatCount = 10
                },
                CodeBlockType.SerialBegin => new CodeBlock
                {
                    BlockType = CodeBlockType.SerialBegin,
                    SerialBaud = 9600
                },
                CodeBlockType.SerialPrint => new CodeBlock
                {
                    BlockType = CodeBlockType.SerialPrint,
                    SerialMessage = "Hello"
                },
                CodeBlockType.SerialPrintln => new CodeBlock
                {
                    BlockType = CodeBlockType.SerialPrintln,
                    SerialMessage = "Hello"
                },
                CodeBlockType.SerialRead => new CodeBlock
                {
                    BlockType = CodeBlockType.SerialRead
                },
                CodeBlockType.BluetoothBegin => new CodeBlock
                {
                    BlockType = CodeBlockType.BluetoothBegin,
                    BtBaud = 9600,
                    BtTxPin = "D2",
                    BtRxPin = "D3"
                },
                CodeBlockType.BluetoothPrint => new CodeBlock
                {
                    BlockType = CodeBlockType.BluetoothPrint,
                    SerialMessage = "Hello"
                },
                CodeBlockType.BluetoothPrintln => new CodeBlock
                {
                    BlockType = CodeBlockType.BluetoothPrintln,
                    SerialMessage = "Hello"
                },
                CodeBlockType.BluetoothRead => new CodeBlock
                {
                    BlockType = CodeBlockType.BluetoothRead
                },
                CodeBlockType.UltrasonicRead => new CodeBlock
                {
                    BlockType = CodeBlockType.UltrasonicRead,
                    UltrasonicTrigPin = "D9",
                    UltrasonicEchoPin = "D10"
                },
                CodeBlockType.LcdPrint => new CodeBlock
                {
                    BlockType = CodeBlockType.LcdPrint,
                    LcdRow = 0,
                    LcdCol = 0,
                    LcdText = "Hello",
                },
                CodeBlockType.LcdClear => new CodeBlock
                {
                    BlockType = CodeBlockType.LcdClear,
                },
                CodeBlockType.LcdBacklight => new CodeBlock
                {
                    BlockType = CodeBlockType.LcdBacklight,
                    LcdBacklightOn = true,
                },
                CodeBlockType.LcdSetFont => new CodeBlock
                {
                    BlockType = CodeBlockType.LcdSetFont,
                    LcdFontSize = 18,
                    LcdFontColor = "#44EE44",
                },
                CodeBlockType.LcdSetCursor => new CodeBlock
                {
                    BlockType = CodeBlockType.LcdSetCursor,
                    LcdRow = 0,
                    LcdCol = 0,
                },
                CodeBlockType.PinMode => new CodeBlock
                {
                    BlockType = CodeBlockType.PinMode,
                    SelectedPin = "D2",
                    InputMode = PinMode.InputPullup
                },
                CodeBlockType.SetVariable => new CodeBlock
                {
                    BlockType = CodeBlockType.SetVariable,
                    VariableName = "myVar",
                    VariableValue = 0,
                    VariableFromPin = false,
                    VariableSourcePin = "A0"
                },
                CodeBlockType.ChangeVariable => new CodeBlock
                {
                    BlockType = CodeBlockType.ChangeVariable,
                    VariableName = "myVar",
                    VariableValue = 1
                },
                CodeBlockType.DefineFunction => new CodeBlock
                {
                    BlockType = CodeBlockType.DefineFunction,
                    FunctionName = "myFunc"
                },
                CodeBlockType.CallFunction => new CodeBlock
                {
                    BlockType = CodeBlockType.CallFunction,
                    FunctionName = "myFunc"
                },
                CodeBlockType.AnalogRead => new CodeBlock
                {
                    BlockType = CodeBlockType.AnalogRead,
                    SelectedPin = "A0",
                    VariableName = "myVar"
                },
                _ => new CodeBlock { BlockType = type }
            };
        }
    }
}
