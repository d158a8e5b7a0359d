/*
 * Builds the visual block-code editor from the _blocks model. A full rebuild clears the per-block
 * view caches and recreates every top-level row inside DynamicBlocks, with each row wrapped for
 * drag and drop. Smaller edits can append or insert one row next to existing wrappers instead. A
 * summary row shows a one-line text from SummaryFor, and tapping it opens an overlay holding the
 * block's full editor from MakeFullBlockRow. OnBlockEditDone hides that overlay and refreshes the
 * summary label from the block's current fields, because editor controls write straight into the
 * CodeBlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Engine;
using CylaRex.Models;

namespace CylaRex.Views
{
    public partial class SimulationPage2
    {
        // ==================== CODE UI ====================
        private void RebuildCodeUI()
        {
            // Order is normalized before any rows are built, so the OrderBy below sorts on the
            // values this call leaves in place.
            NormalizeBlockOrder(_blocks);
            // The view caches are keyed by block Id or by list reference, and they point into the
            // old view tree. They are cleared before the old children are removed so that no entry
            // outlives its view.
            _shellBorders.Clear();
            _varPickerRefills.Clear();
            _selectBorders.Clear();
            _childContainerViews.Clear();
            _wrapperViews.Clear();
            _summaryLabels.Clear();
            // The clear and all the adds are grouped into one batch, committed after the loop, so
            // the container applies the changes together rather than once per child.
            DynamicBlocks.BatchBegin();
            DynamicBlocks.Children.Clear();
            // Blocks of type None stay in the model but get no row, and AppendBlockToUI applies
            // the same rule. Only top-level _blocks are added directly to DynamicBlocks.
            foreach (var b in _blocks.Where(b => b.BlockType != CodeBlockType.None).OrderBy(b => b.Order))
                DynamicBlocks.Children.Add(WrapWithDragDrop(MakeBlockRow(b), b));
            DynamicBlocks.BatchCommit();
        }

        /// <summary>
        /// The rebuild runs before the notification, so listeners see the model after the new view
        /// tree is in place.
        /// </summary>
        private void RebuildAndNotify() { RebuildCodeUI(); NotifyCodeModified(); }

        /// <summary>
        /// Adds a row at the end of the top-level container without rebuilding. Order normalization
        /// and the caches are left untouched, so this only fits a block that belongs last at the
        /// top level.
        /// </summary>
        private void AppendBlockToUI(CodeBlock block)
        {
            if (block.BlockType == CodeBlockType.None) return;
            DynamicBlocks.Children.Add(WrapWithDragDrop(MakeBlockRow(block), block));
        }

        /// <summary>
        /// Expects the block to already sit at list[index], and places its row before the row of
        /// the next later block that has a wrapper. For example, with list A, X, C and index 1, it
        /// finds C's wrapper in the container and inserts X's row just before it. It returns false
        /// for an out-of-range index, a list with no registered container, or an anchor wrapper
        /// that is not in the container.
        /// </summary>
        private bool TryInsertBlockRowAt(List<CodeBlock> list, CodeBlock block, int index)
        {
            if (index < 0 || index >= list.Count) return false;
            // The top-level list maps to DynamicBlocks. A child list is looked up by reference in
            // _childContainerViews, so an unregistered list gives null.
            var container = list == _blocks
                ? DynamicBlocks
                : _childContainerViews.GetValueOrDefault(list);
            if (container is null) return false;
            for (int i = index + 1; i < list.Count; i++)
            {
                // Later blocks without an Id, or without a registered wrapper, cannot serve as an
                // anchor and are skipped. The first block that has one is used.
                if (list[i].Id is null || !_wrapperViews.TryGetValue(list[i].Id, out var reference)) continue;
                int referenceIndex = container.Children.IndexOf(reference);
                // If the anchor's wrapper is registered but is not a child of this container, the
                // position cannot be derived, so the method fails instead of guessing.
                if (referenceIndex < 0) return false;
                container.Children.Insert(referenceIndex, WrapWithDragDrop(MakeBlockRow(block), block));
                return true;
            }
            // No later block has a wrapper, so the row goes at the end. In a child container it
            // goes before the last child view, keeping that view last: with 3 children it is
            // inserted at index 2. Math.Max keeps an empty container at index 0.
            var newView = WrapWithDragDrop(MakeBlockRow(block), block);
            if (list == _blocks) container.Children.Add(newView);
            else container.Children.Insert(Math.Max(0, container.Children.Count - 1), newView);
            return true;
        }

        /// <summary>
        /// True for exactly five types: If, While, For, Forever and DefineFunction.
        /// </summary>
        private static bool IsContainerType(CodeBlockType t)
                => t == CodeBlockType.If   || t == CodeBlockType.While
                || t == CodeBlockType.For  || t == CodeBlockType.Forever
                || t == CodeBlockType.DefineFunction;

        // ============ SUMMARY / FULL ROWS ============

        private View MakeBlockRow(CodeBlock block) => MakeFullBlockRow(block);

        /// <summary>
        /// Dispatches on BlockType to the matching editor builder. Forever reuses the generic
        /// container builder and While reuses the generic conditional builder. Print and println
        /// variants share one builder, with a flag marking the newline form. None and any unlisted
        /// type fall through to a plain "unknown block" label.
        /// </summary>
        private View MakeFullBlockRow(CodeBlock block) => block.BlockType switch
        {
            CodeBlockType.DigitalWrite => MakeDigitalWriteBlock(block),
            CodeBlockType.Delay        => MakeDelayBlock(block),
            CodeBlockType.Forever      => MakeContainerBlock(block, "🔄 forever", "#A371F7", "#1F162E"),
            CodeBlockType.If           => MakeIfBlock(block),
            CodeBlockType.While        => MakeConditionalBlock(block, "🔁 while", "#3FB950", "#122418"),
            CodeBlockType.For          => MakeForBlock(block),
            CodeBlockType.AnalogWrite  => MakeAnalogWriteBlock(block),
            CodeBlockType.RgbWrite     => MakeRgbWriteBlock(block),
            CodeBlockType.MapValue     => MakeMapBlock(block),
            CodeBlockType.MotorInit    => MakeMotorInitBlock(block),
            CodeBlockType.MotorControl => MakeMotorControlBlock(block),
            CodeBlockType.ServoWrite   => MakeServoWriteBlock(block),
            CodeBlockType.SerialBegin  => MakeSerialBeginBlock(block),
            CodeBlockType.SerialPrint  => MakeSerialPrintBlock(block, false),
            CodeBlockType.SerialPrintln => MakeSerialPrintBlock(block, true),
            CodeBlockType.SerialRead   => MakeSerialReadBlock(block),
            CodeBlockType.BluetoothBegin => MakeBluetoothBeginBlock(block),
            CodeBlockType.BluetoothPrint => MakeBluetoothPrintBlock(block, false),
            CodeBlockType.BluetoothPrintln => MakeBluetoothPrintBlock(block, true),
            CodeBlockType.BluetoothRead => MakeBluetoothReadBlock(block),
            CodeBlockType.UltrasonicRead => MakeUltrasonicReadBlock(block),
            CodeBlockType.SetVariable  => MakeSetVariableBlock(block),
            CodeBlockType.AnalogRead   => MakeAnalogReadBlock(block),
            CodeBlockType.ChangeVariable => MakeChangeVariableBlock(block),
            CodeBlockType.DefineFunction => MakeDefineFunctionBlock(block),
            CodeBlockType.CallFunction   => MakeCallFunctionBlock(block),
            CodeBlockType.LcdPrint     => MakeLcdPrintBlock(block),
            CodeBlockType.LcdClear     => MakeLcdClearBlock(block),
            CodeBlockType.LcdBacklight => MakeLcdBacklightBlock(block),
            CodeBlockType.LcdSetFont   => MakeLcdSetFontBlock(block),
            CodeBlockType.LcdSetCursor => MakeLcdSetCursorBlock(block),
            CodeBlockType.PinMode      => MakePinModeBlock(block),
            _                          => Lbl("unknown block"),
        };

        /// <summary>
        /// Compact row with three columns: a 3-wide accent bar, a star-width label with tail
        /// truncation, and a 22-wide delete button. The shell and label are stored under block.Id,
        /// replacing earlier entries, and OnBlockEditDone later rewrites that stored label.
        /// </summary>
        private View MakeSummaryRow(CodeBlock block)
        {
            var (icon, summary, color) = SummaryFor(block);
            var shell = new Border { Padding = new Thickness(6, 3), StrokeThickness = 0, BackgroundColor = Color.FromArgb("#121A26"),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 7 } };
            _shellBorders[block.Id] = shell;
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection { new(3), new(GridLength.Star), new(22) },
                ColumnSpacing = 6
            };
            grid.Add(new BoxView { Color = Color.FromArgb(color), WidthRequest = 3, HeightRequest = 16,
                CornerRadius = 1.5, VerticalOptions = LayoutOptions.Center }, 0, 0);
            var lbl = new Label
            {
                Text = $"{icon} {summary}", TextColor = Colors.White, FontSize = 11,
                VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation
            };
            _summaryLabels[block.Id] = lbl;
            grid.Add(lbl, 1, 0);
            // The delete button is shrunk to fit the fixed 22-wide third column.
            var del = DeleteBtn(block); del.WidthRequest = 22; del.HeightRequest = 22; del.FontSize = 9;
            grid.Add(del, 2, 0);
            shell.Content = grid;
            // Tap opens the block editor overlay.
            var tap = new TapGestureRecognizer();
            // The block is selected before the editor opens, so the selection and the overlay
            // refer to the same block.
            tap.Tapped += (_, _) => { SelectId(block.Id); ShowBlockEditor(block); };
            shell.GestureRecognizers.Add(tap);
            AttachContextMenu(shell, block.Id);
            return shell;
        }

        // ── Block editor overlay ──
        // Tapping a code block's summary shell opens the editor sheet (this overlay)
        // showing that block's full editor built by MakeFullBlockRow; Done closes
        // the sheet and refreshes the block's one-line summary.

        private void ShowBlockEditor(CodeBlock block)
        {
            // Remembered so that Done knows which summary label to refresh.
            _editingBlock = block;
            _shellBorders.TryGetValue(block.Id, out var existingBorder);
            // The editor is rebuilt on every open, so its controls start from the block's current
            // values.
            BlockEditHost.Content = MakeFullBlockRow(block);
            // Building the editor may replace _shellBorders[id]; restore the
            // summary row's border reference.
            if (existingBorder != null)
                _shellBorders[block.Id] = existingBorder;
            BlockEditOverlay.IsVisible = true;
        }

        /// <summary>
        /// The overlay is hidden and the editor content is dropped. The summary text is then
        /// recomputed from the block, whose fields the editor controls changed directly. Blocks
        /// with no registered summary label are skipped. Clearing _editingBlock makes a repeated
        /// Done leave every label unchanged.
        /// </summary>
        private void OnBlockEditDone(object? sender, EventArgs e)
        {
            BlockEditOverlay.IsVisible = false;
            BlockEditHost.Content = null;
            if (_editingBlock is not null && _summaryLabels.TryGetValue(_editingBlock.Id, out var lbl))
            {
                var (icon, summary, _) = SummaryFor(_editingBlock);
                lbl.Text = $"{icon} {summary}";
            }
            _editingBlock = null;
        }

        /// <summary>
        /// Returns an icon, a summary text and an accent color as an ARGB hex string. For example,
        /// a Delay of 500 with UseVariableForValue false shows 500. With the flag set and
        /// ValueVariableName "t" it shows (t). With the flag set but an empty name, it falls back
        /// to 500.
        /// </summary>
        private static (string icon, string summary, string color) SummaryFor(CodeBlock b)
        {
            // Value fields show either the entered literal or the chosen variable;
            // UseVariableForValue + ValueVariableName decide which one applies.
            string ValOrVar(int literal) =>
                b.UseVariableForValue && !string.IsNullOrEmpty(b.ValueVariableName)
                    ? $"({b.ValueVariableName})" : literal.ToString();
            // ChangeVariable shows a sign and an absolute value, so -3 shows as −= 3 and 0 shows
            // as += 0. MotorDirection strings other than "Forward" or "Backward" show the stop
            // text. Print blocks show the pin reading only when SerialPrintPin is set and
            // SerialPin is non-null, and the Bluetooth variants read the same Serial fields. If,
            // While, For, Forever, DefineFunction and None have no case, so they show the type
            // name.
            return b.BlockType switch
            {
                CodeBlockType.DigitalWrite => ("💡", $"{b.SelectedPin} ← {(b.SelectedState == PinState.High ? "HIGH" : "LOW")}", "#58A6FF"),
                CodeBlockType.Delay        => ("⏱", $"انتظر {ValOrVar(b.DelayMs)} ms", "#E3B341"),
                CodeBlockType.AnalogWrite  => ("📶", $"{b.SelectedPin} ← {ValOrVar(b.PwmValue)}", "#1F6FEB"),
                CodeBlockType.RgbWrite     => ("🎨", $"RGB ({b.RgbRedValue}،{b.RgbGreenValue}،{b.RgbBlueValue})", "#EC407A"),
                CodeBlockType.MapValue     => ("🔁", $"map {b.MapSourcePin} → {b.MapTargetPin}", "#26C6DA"),
                CodeBlockType.MotorInit    => ("🔧", $"محرك {b.MotorName}: {b.MotorEnaPin}/{b.MotorIn1Pin}/{b.MotorIn2Pin}", "#FF7043"),
                CodeBlockType.MotorControl => ("🛞", $"{b.MotorName} {(b.MotorDirection == "Forward" ? "أمام" : b.MotorDirection == "Backward" ? "خلف" : "وقف")} · سرعة {ValOrVar(b.MotorSpeed)}", "#FF7043"),
                CodeBlockType.ServoWrite   => ("💪", $"{b.ServoPin} ← {ValOrVar(b.ServoAngle)}°", "#1F7FB3"),
                CodeBlockType.SerialBegin  => ("📡", $"Serial {b.SerialBaud}", "#8B949E"),
                CodeBlockType.SerialPrint or CodeBlockType.SerialPrintln
                    => ("📡", b.SerialPrintPin && b.SerialPin is not null
                            ? $"اطبع قراءة {b.SerialPin}" : $"اطبع \"{b.SerialMessage}\"", "#8B949E"),
                CodeBlockType.SerialRead   => ("📡", "قراءة Serial", "#8B949E"),
                CodeBlockType.BluetoothBegin => ("📶", $"بلوتوث {b.BtBaud} · TX:{b.BtTxPin} RX:{b.BtRxPin}", "#5B9BFF"),
                CodeBlockType.BluetoothPrint or CodeBlockType.BluetoothPrintln
                    => ("📶", b.SerialPrintPin && b.SerialPin is not null
                            ? $"بلوتوث: اطبع قراءة {b.SerialPin}" : $"بلوتوث: اطبع \"{b.SerialMessage}\"", "#5B9BFF"),
                CodeBlockType.BluetoothRead => ("📶", "قراءة بلوتوث", "#5B9BFF"),
                CodeBlockType.UltrasonicRead => ("📏", $"قياس مسافة {b.UltrasonicTrigPin}/{b.UltrasonicEchoPin}", "#5EE8FF"),
                CodeBlockType.AnalogRead   => ("📶", "قراءة تناظرية", "#1F6FEB"),
                CodeBlockType.SetVariable  => ("📦", b.VariableFromPin ? $"{b.VariableName} = قراءة {b.VariableSourcePin}" : $"{b.VariableName} = {b.VariableValue}", "#BB86FC"),
                CodeBlockType.ChangeVariable => ("📦", $"{b.VariableName} {(b.VariableValue >= 0 ? "+" : "−")}= {System.Math.Abs(b.VariableValue)}", "#BB86FC"),
                CodeBlockType.CallFunction   => ("▶", $"{b.FunctionName}()", "#3FB950"),
                CodeBlockType.LcdPrint     => ("📺", $"اعرض {(b.LcdPrintVar && !string.IsNullOrEmpty(b.LcdVarName) ? $"({b.LcdVarName})" : $"\"{b.LcdText}\"")}", "#1E7A3E"),
                CodeBlockType.LcdClear     => ("📺", "مسح الشاشة", "#1E7A3E"),
                CodeBlockType.LcdBacklight => ("📺", b.LcdBacklightOn ? "إضاءة الشاشة ON" : "إضاءة الشاشة OFF", "#1E7A3E"),
                CodeBlockType.LcdSetCursor => ("📺", $"مؤشر ({b.LcdCol}،{b.LcdRow})", "#1E7A3E"),
                CodeBlockType.LcdSetFont   => ("📺", "خط الشاشة", "#1E7A3E"),
                CodeBlockType.PinMode      => ("🔘", $"{b.SelectedPin} ← {(b.InputMode == PinMode.InputPullup ? "INPUT_PULLUP" : "INPUT")}", "#3FB950"),
                _                          => ("🧩", b.BlockType.ToString(), "#8B949E")
            };
        }

        // ============ FULL EDITOR ROWS ============

        private View MakeDigitalWriteBlock(CodeBlock block)
        {
            // The columns are a 4-wide accent, an auto label, an 82-wide pin picker, an auto
            // label, a stretching state picker and a 30-wide delete button. Each picker gets a
            // getter and a setter lambda, so the shared helper reads and writes this block's
            // field.
            var border = BlockShell("#161F2C", block);
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                    { new(4), new(GridLength.Auto), new(82), new(GridLength.Auto), new(GridLength.Star), new(30) },
                ColumnSpacing = 6
            };
            grid.Add(AccentBar("#58A6FF"), 0, 0);
            grid.Add(Lbl("💡 set digital pin"), 1, 0);
            grid.Add(PinPicker(block, b => b.SelectedPin, (b, v) => b.SelectedPin = v), 2, 0);
            grid.Add(Lbl("to"), 3, 0);
            grid.Add(StatePicker(block, b => b.SelectedState, (b, v) => b.SelectedState = v), 4, 0);
            grid.Add(DeleteBtn(block), 5, 0);
            border.Content = grid;
            return border;
        }

        private View MakePinModeBlock(CodeBlock block)
        {
            var border = BlockShell("#122418", block);
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                    { new(4), new(GridLength.Auto), new(82), new(GridLength.Star), new(30) },
                ColumnSpacing = 6
            };
            grid.Add(AccentBar("#3FB950"), 0, 0);
            grid.Add(Lbl("🔘 pinMode"), 1, 0);
            grid.Add(PinPicker(block, b => b.SelectedPin, (b, v) => b.SelectedPin = v), 2, 0);
            var modePk = new Picker { TextColor = Colors.White, FontSize = BlkFont, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.Fill };
            modePk.Items.Add("INPUT_PULLUP");
            modePk.Items.Add("INPUT");
            // Index 0 is INPUT_PULLUP and index 1 is INPUT. Any InputMode other than InputPullup
            // therefore displays as INPUT, and choosing INPUT writes PinMode.Input.
            modePk.SelectedIndex = block.InputMode == PinMode.InputPullup ? 0 : 1;
            modePk.SelectedIndexChanged += (_, _) =>
            {
                block.InputMode = modePk.SelectedIndex == 0 ? PinMode.InputPullup : PinMode.Input;
                // The mode change goes through SetBlockDetachedUI, with NotifyCodeModified as the
                // action and a no-op for the second callback.
                SetBlockDetachedUI(block, () => NotifyCodeModified(), _ => { });
            };
            var pickerBorder = new Border { Padding = new Thickness(4, 0), BackgroundColor = Color.FromArgb("#1B5E20"), StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 } };
            pickerBorder.Content = modePk;
            grid.Add(pickerBorder, 3, 0);
            grid.Add(DeleteBtn(block), 4, 0);
            // The control row and a wrapping hint label are stacked with no spacing inside the
            // same shell, and the label is indented by 10 on the left.
            border.Content = new VerticalStackLayout
            {
                Spacing = 0,
                Children =
                {
                    grid,
                    new Label
                    {
                        Text = "INPUT_PULLUP = مقاوم داخلي (افتراضي لقراءة الأزرار) · INPUT = نشط بالسحب",
                        FontSize = 11, TextColor = Colors.White, LineBreakMode = LineBreakMode.WordWrap,
                        Margin = new Thickness(10, 2, 0, 0)
                    }
                }
            };
            return border;
        }
    }
}
