/*
 * Edits and displays a tree of code blocks. `_blocks` is the root list, and every block holds
 * three nested lists: Children, ElseIfBranches and ElseChildren. `AllBlocks` and `FindParentList`
 * search that tree; delete, copy, paste and drag-and-drop change it in place and then call
 * `RebuildAndNotify`. Selection is a set of ids, where an id ending in "_else" stands for the else
 * section of the block whose id is the prefix. Drag and drop shares the block being dragged
 * through the `_draggedBlock` field. The pickers write a choice back through a setter and then
 * call `NotifyCodeModified`, and the variable pickers register their refill closures so they can
 * be repopulated later.
 */
using CylaRex.Engine;
using CylaRex.Models.Components;
using CylaRex.Models.Robot;
using CylaRex.ViewModels;
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    /// <summary>
    /// Holds one Fill closure per `BindVariablePicker` call; `RefillVariablePickers` replays them
    /// all to refresh those pickers' item lists.
    /// </summary>
    private readonly List<Action> _varPickerRefills = new();

    // ==================== حذف / نسخ / لصق البلوكات ====================

    /// <summary>حذف البلوكات المحددة</summary>
    private void DeleteSelectedBlock()
    {
        // With nothing selected, the method returns before the rebuild, so the view is not
        // touched.
        if (_selectedIds.Count == 0) return;

        // Iterates a snapshot of the selection because the set is cleared once the loop ends. If a
        // selected parent is removed first, its selected descendants can no longer be reached from
        // `_blocks`, so their lookup returns null and they are skipped.
        foreach (var id in _selectedIds.ToList())
        {
            // An else-section id such as "abc_else" gives the parentId "abc"; this clears only
            // that else section and leaves the if block and its other branches in place.
            if (id.EndsWith("_else"))
            {
                // حذف فقط أجزاء else من الـ if (الـ if نفسه يفضل موجود)
                string parentId = id[..^"_else".Length];
                var parent = AllBlocks(_blocks).FirstOrDefault(b => b.Id == parentId);
                if (parent != null)
                {
                    // Removing the parent id from `_elseAdded` and also emptying ElseChildren is
                    // what takes the else section off the block.
                    _elseAdded.Remove(parent.Id);
                    parent.ElseChildren.Clear();
                }
                continue;
            }
            // The lookup searches nested blocks too, not just the top level.
            var block = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
            if (block != null) RemoveBlock(block);
        }

        // The selection is cleared before the rebuild so that no removed id stays selected.
        _selectedIds.Clear();
        RebuildAndNotify();
    }

    /// <summary>نسخ أول بلوك محدد (أو الوحيد)</summary>
    private void CopySelectedBlock()
    {
        // Copies only the first id, in set enumeration order, that resolves to a real block;
        // else-section ids are skipped. An empty selection leaves the clipboard unchanged.
        foreach (var id in _selectedIds)
        {
            if (id.EndsWith("_else")) continue;
            var block = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
            if (block == null) continue;

            // The clipboard gets its own tree at copy time, so later edits to the source block do
            // not change what gets pasted.
            _clipboardBlock = DeepCopy(block);
            return;
        }
    }

    /// <summary>لصق البلوك المنسوخ داخل أول بلوك محدد (لو كان container) أو في النهاية</summary>
    private void PasteBlock()
    {
        if (_clipboardBlock == null) return;

        // Copies the clipboard again on every paste, so pasting twice inserts two independent
        // trees.
        var copy = DeepCopy(_clipboardBlock);

        List<CodeBlock> target = _blocks;       // الافتراضي: في الأعلى
        // The first selected entry that is a found else section or a container block decides where
        // the paste goes. Selected non-container blocks are passed over, so with none of the first
        // kind the paste lands at the end of the root list.
        foreach (var id in _selectedIds)
        {
            if (id.EndsWith("_else"))
            {
                // بلوك لصق في قسم else
                string parentId = id[..^"_else".Length];
                var parent = AllBlocks(_blocks).FirstOrDefault(b => b.Id == parentId);
                if (parent == null) continue;
                target = parent.ElseChildren;
                break;
            }

            var blk = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
            if (blk == null) continue;

            if (IsContainerBlock(blk))
            {
                target = blk.Children;
                break;
            }
        }

        // The pasted block goes at the end of the target list, so its Order is the old count; a
        // list of three blocks gives the new one Order 3.
        copy.Order = target.Count;
        target.Add(copy);

        _selectedIds.Clear();
        // After pasting, the selection holds only the pasted block.
        _selectedIds.Add(copy.Id);
        RebuildAndNotify();
        PlaySnapSound();
    }

    /// <summary>تحديد هل البلوك يحتوي على children (container)</summary>
    private static bool IsContainerBlock(CodeBlock b)
    {
        // These block types hold nested blocks in Children; `PasteBlock` uses this to decide
        // whether to paste inside the selected block or skip it.
        return b.BlockType switch
        {
            CodeBlockType.If            or
            CodeBlockType.Repeat        or
            CodeBlockType.While         or
            CodeBlockType.DoWhile       or
            CodeBlockType.DefineFunction => true,
            _ => false
        };
    }

    /// <summary>نسخ عميق لـ CodeBlock مع كل الفروع</summary>
    private CodeBlock DeepCopy(CodeBlock src)
    {
        // Copies each setting field by field, so a property added to `CodeBlock` must also be
        // added here or copies lose it. Id is not in this list, so anything keyed by id has to be
        // carried over separately, as `_elseAdded` is below.
        var copy = new CodeBlock
        {
            BlockType            = src.BlockType,
            SelectedPin          = src.SelectedPin,
            SelectedState        = src.SelectedState,
            InputMode            = src.InputMode,
            DelayMs              = src.DelayMs,
            RepeatCount          = src.RepeatCount,
            ConditionPin         = src.ConditionPin,
            ConditionState       = src.ConditionState,
            ConditionOp          = src.ConditionOp,
            ConditionValue       = src.ConditionValue,
            LogicOp              = src.LogicOp,
            Condition2Pin        = src.Condition2Pin,
            Condition2State      = src.Condition2State,
            Condition2Op         = src.Condition2Op,
            Condition2Value      = src.Condition2Value,
            ExtraConditions      = ConditionTerm.CloneAll(src.ExtraConditions),
            PwmValue             = src.PwmValue,
            MapSourcePin         = src.MapSourcePin,
            MapFromLow           = src.MapFromLow,
            MapFromHigh          = src.MapFromHigh,
            MapToLow             = src.MapToLow,
            MapToHigh            = src.MapToHigh,
            MapTargetPin         = src.MapTargetPin,
            MotorEnaPin          = src.MotorEnaPin,
            MotorIn1Pin          = src.MotorIn1Pin,
            MotorIn2Pin          = src.MotorIn2Pin,
            MotorSpeed           = src.MotorSpeed,
            MotorDirection       = src.MotorDirection,
            ServoPin             = src.ServoPin,
            ServoAngle           = src.ServoAngle,
            VariableName         = src.VariableName,
            VariableValue        = src.VariableValue,
            VariableFromPin      = src.VariableFromPin,
            VariableSourcePin    = src.VariableSourcePin,
            ArrayName            = src.ArrayName,
            ArrayRows            = src.ArrayRows,
            ArrayCols            = src.ArrayCols,
            ArrayRow             = src.ArrayRow,
            ArrayCol             = src.ArrayCol,
            VariableOp           = src.VariableOp,
            VariableOperand      = src.VariableOperand,
            ConditionValueVar    = src.ConditionValueVar,
            Condition2ValueVar   = src.Condition2ValueVar,
            FunctionName         = src.FunctionName,
            UseVariableForValue  = src.UseVariableForValue,
            ValueVariableName    = src.ValueVariableName,
            SerialBaud           = src.SerialBaud,
            SerialMessage        = src.SerialMessage,
            SerialPin            = src.SerialPin,
            SerialPrintPin       = src.SerialPrintPin,
            UltrasonicTrigPin    = src.UltrasonicTrigPin,
            UltrasonicEchoPin    = src.UltrasonicEchoPin,
            Order = src.Order
        };

        // Whether a block shows its else section is tracked by id in `_elseAdded`, so the copy
        // needs its own entry.
        if (_elseAdded.Contains(src.Id))
            _elseAdded.Add(copy.Id);

        // All three nested lists are copied recursively, so each else-if branch block and
        // everything under it is duplicated as well.
        foreach (var child in src.Children)
            copy.Children.Add(DeepCopy(child));

        foreach (var elif in src.ElseIfBranches)
            copy.ElseIfBranches.Add(DeepCopy(elif));

        foreach (var elseChild in src.ElseChildren)
            copy.ElseChildren.Add(DeepCopy(elseChild));

        return copy;
    }

    // ==================== Drag & Drop رفع / إعادة ترتيب البلوكات ====================

    /// <summary>
    /// الـ wrapper الذي يلف كل بلوك، يسمح بسحبه وإفلاته بين صفوف البرنامج
    /// </summary>
    private View WrapWithDragDrop(View blockView, CodeBlock block)
    {
        // The border stays invisible with zero stroke until a drag hovers over it, when DragOver
        // draws a blue outline.
        var wrapper = new Border
        {
            Padding         = 0,
            StrokeThickness = 0,
            Stroke          = Colors.Transparent,
            BackgroundColor = Colors.Transparent
        };
        wrapper.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) };

        // --- مقبض السحب (رمز ⠿) ---
        var dragHandle = new Label
        {
            Text = "⠿",
            TextColor = Color.FromArgb("#3A4249"),
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 20,
            Margin = new Thickness(2, 0, 0, 0)
        };

        // --- DragGestureRecognizer: المستخدم يمسك المقبض ---
        var dragGesture = new DragGestureRecognizer();
        // The dragged block is passed through the shared `_draggedBlock` field rather than the
        // drag data package, and the drop targets read it from there.
        dragGesture.DragStarting += (_, _) =>
        {
            _draggedBlock = block;
            wrapper.Opacity = 0.4;
        };
        // Clearing `_draggedBlock` here stops a later DragOver from accepting a drag that has
        // already ended.
        dragGesture.DropCompleted += (_, _) =>
        {
            _draggedBlock = null;
            wrapper.Opacity = 1.0;
        };
        dragHandle.GestureRecognizers.Add(dragGesture);

        // --- ترتيب المقبض + البلوك جنب بعض ---
        var layout = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            }
        };
        Grid.SetColumn(dragHandle, 0);
        Grid.SetColumn(blockView, 1);
        layout.Children.Add(dragHandle);
        layout.Children.Add(blockView);

        wrapper.Content = layout;

        // Wrappers are indexed by block id, so wrapping a block with the same id again replaces
        // the earlier entry.
        if (block.Id != null)
            _wrapperViews[block.Id] = wrapper;

        // --- DropGestureRecognizer: البلوك ده هدف محتمل لإفلات بلوك آخر ---
        var dropGesture = new DropGestureRecognizer { AllowDrop = true };

        // A drop is offered only while a block is being dragged and it is not this block itself.
        // The Copy operation only tells the platform the drop is allowed; the actual move is done
        // in Drop through `ReorderBlock`.
        dropGesture.DragOver += (_, e) =>
        {
            if (_draggedBlock != null && _draggedBlock != block)
            {
                e.AcceptedOperation = DataPackageOperation.Copy;
                wrapper.Stroke = Color.FromArgb("#58A6FF");
                wrapper.StrokeThickness = 2;
            }
            else
            {
                e.AcceptedOperation = DataPackageOperation.None;
            }
        };

        // Resets the highlight when the drag leaves without dropping here.
        dropGesture.DragLeave += (_, _) =>
        {
            wrapper.Stroke = Colors.Transparent;
            wrapper.StrokeThickness = 0;
        };

        // The highlight is cleared first, then the same dragged-block check as in DragOver is
        // applied before moving anything.
        dropGesture.Drop += (_, _) =>
        {
            wrapper.Stroke = Colors.Transparent;
            wrapper.StrokeThickness = 0;
            if (_draggedBlock != null && _draggedBlock != block)
                ReorderBlock(_draggedBlock, block);
        };

        wrapper.GestureRecognizers.Add(dropGesture);

        return wrapper;
    }

    /// <summary>إعادة ترتيب: نقل dragged في مكان البلوك target</summary>
    private void ReorderBlock(CodeBlock dragged, CodeBlock target)
    {
        // Both parent lists are looked up before anything is removed; if either block is no longer
        // in the tree, the method returns and nothing changes.
        var draggedParent = FindParentList(dragged);
        var targetParent  = FindParentList(target);

        if (draggedParent == null || targetParent == null) return;
        if (dragged == target) return;
        if (AllBlocks(new List<CodeBlock> { dragged }).Contains(target)) return;

        // شيل من مكانه القديم
        draggedParent.Remove(dragged);

        // حط في مكان البلوك المستهدف (في نفس الليست)
        int idx = targetParent.IndexOf(target);
        if (idx < 0) idx = targetParent.Count;
        // Removing first and then finding the target gives "insert before target" in both
        // directions: for [A,B,C], dragging C onto A gives [C,A,B], and dragging A onto C gives
        // [B,A,C]. The index -1 fallback appends to the end.
        targetParent.Insert(idx, dragged);

        // حدّث الـ Order في الليست المستهدفة
        for (int i = 0; i < targetParent.Count; i++)
            targetParent[i].Order = i;

        // لو الليست المصدر مختلفة، حدّث أوامرها أيضاً
        if (draggedParent != targetParent)
            for (int i = 0; i < draggedParent.Count; i++)
                draggedParent[i].Order = i;

        RebuildAndNotify();
        PlaySnapSound();
    }

    /// <summary>إزالة بلوك من القائمة أو فروعها</summary>
    private void RemoveBlock(CodeBlock block)
    {
        // Tries the root list first and then every nested list in `AllBlocks` order, removing the
        // block from only the first list that holds it.
        if (_blocks.Remove(block)) return;

        foreach (var b in AllBlocks(_blocks))
        {
            if (b.Children.Remove(block)) return;
            if (b.ElseIfBranches.Remove(block)) return;
            if (b.ElseChildren.Remove(block)) return;
        }
    }

    /// <summary>كل البلوكات المتداخلة بالتسلسل (iterator)</summary>
    private static IEnumerable<CodeBlock> AllBlocks(List<CodeBlock> blocks)
    {
        // A lazy pre-order walk that yields each block, then its Children subtree, then its
        // else-if branch subtrees, then its else subtrees. For [If(children: X), Y] it yields If,
        // X, Y. Callers therefore always see the current tree.
        foreach (var b in blocks)
        {
            yield return b;
            foreach (var child in AllBlocks(b.Children))     yield return child;
            foreach (var child in AllBlocks(b.ElseIfBranches)) yield return child;
            foreach (var child in AllBlocks(b.ElseChildren))   yield return child;
        }
    }

    /// <summary>يلاقي الـ List المحتوي على بلوك معين (من بين الجذر أو الفروع)</summary>
    private List<CodeBlock>? FindParentList(CodeBlock block)
    {
        // Returns the live list, not a copy, so the caller's Remove and Insert change the tree
        // directly; it returns null when the block is nowhere in the tree.
        if (_blocks.Contains(block)) return _blocks;

        foreach (var b in AllBlocks(_blocks))
        {
            if (b.Children.Contains(block))        return b.Children;
            if (b.ElseIfBranches.Contains(block))   return b.ElseIfBranches;
            if (b.ElseChildren.Contains(block))     return b.ElseChildren;
        }
        return null;
    }

    /// <summary>نرجع أسماء المتغيرات اللي اتعرّفت في البرنامج لحد الآن</summary>
    private IEnumerable<string> GetDefinedVariableNames() =>
        AllBlocks(_blocks)
            .Where(b => b.BlockType == CodeBlockType.SetVariable ||
                        b.BlockType == CodeBlockType.SetArray    ||
                        b.BlockType == CodeBlockType.AnalogRead)
            .Select(b => b.VariableName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct();

    /// <summary>يحدّث كل قوائم اختيار المتغير في الصفحة بناءً على اللي اتعرّفت حتى الآن</summary>
    private void RefillVariablePickers()
    {
        // Re-runs every registered Fill so pickers built earlier list variables defined since
        // then.
        foreach (var fill in _varPickerRefills)
            fill();
    }

    /// <summary>
    /// اختيار متغير من قائمة.
    /// القائمة تُملأ من الدبابيس + كل المتغيرات اللي اتعرّفت لحد الآن + أي قيمة حالية.
    /// </summary>
    private void BindVariablePicker(Picker pk, IReadOnlyList<string> pins,
                                    Func<string?> current, Action<string> onPick,
                                    Func<string, string>? label = null)
    {
        // values runs parallel to pk.Items: item i displays a label or a "💾" prefix, while
        // values[i] holds the raw string passed to onPick.
        var values = new List<string>();
        // Clearing the items and setting SelectedIndex inside Fill raise SelectedIndexChanged;
        // this flag makes the handler ignore them, so a refill never calls onPick or marks the
        // code as modified.
        bool filling = false;

        void Fill()
        {
            filling = true;
            // The block's current value is kept in the list even when no block defines it any
            // more, so the stored name is still shown.
            var val   = current() ?? "";
            var names = GetDefinedVariableNames().ToList();
            if (!string.IsNullOrEmpty(val) && !names.Contains(val)) names.Add(val);

            values.Clear();    pk.Items.Clear();
            foreach (var p in pins)      { values.Add(p);  pk.Items.Add(label?.Invoke(p) ?? p); }
            // Pins come first in their given order, then the names sorted. For pins ["A0"],
            // defined names ["x"] and current "speed", values becomes ["A0","speed","x"] and index
            // 1 is selected.
            foreach (var v in names.OrderBy(v => v)) { values.Add(v); pk.Items.Add("💾  " + v); }

            var idx = values.IndexOf(val);
            // An empty or unknown current value shows the first item without calling onPick, so
            // the block's stored value stays as it was.
            pk.SelectedIndex = idx >= 0 ? idx : 0;
            filling = false;
        }

        Fill();
        pk.SelectedIndexChanged += (_, __) =>
        {
            if (filling) return;
            var i = pk.SelectedIndex;
            if (i >= 0 && i < values.Count) onPick(values[i]);
            NotifyCodeModified();
        };
        _varPickerRefills.Add(Fill);
    }

    /// <summary>مربع اختيار دبوس رقمي بإطار أزرق</summary>
    private View PinPicker(CodeBlock block,
        Func<CodeBlock, string?> getter,
        Action<CodeBlock, string> setter)
    {
        // IR sensors: show their physical position as a label
        var irMap = _config.Slots
            .Where(s => s.ComponentType == "IR" && !s.IsFixed && RobotConfig.IsSensorSlot(s.Position))
            .GroupBy(s =>
            {
                // IR slots are keyed by the first pin `PinsFor` returns. Grouping first keeps
                // `ToDictionary` from failing when two slots share a pin, and the first slot's
                // label is the one used.
                var (p, _, _) = _config.PinsFor(s.Position);
                return p;
            })
            .ToDictionary(g => g.Key, g => SlotShortLabel(g.First().Position));

        // The labels change only the displayed text; the list has the same length and order as
        // DigitalPinNames, so a picker index maps straight back to a raw pin name.
        var pins = ArduinoUno.DigitalPinNames
            .Select(p => irMap.TryGetValue(p, out var pos) ? $"{p}  (IR@{pos})" : p)
            .ToArray();

        // ========== غلاف البيكر (خلفية زرقاء) ==========
        var pickerFrame = new Border
        {
            Padding = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#1565C0"),
            StrokeThickness = 0
        };
        pickerFrame.StrokeShape = new RoundRectangle { CornerRadius = 6 };

        var pk = new Picker { TextColor = Colors.White, FontSize = BlkFont };
        pk.BackgroundColor = Colors.Transparent;
        pk.HorizontalOptions = LayoutOptions.Fill;

        foreach (var p in pins)
            pk.Items.Add(p);

        var curr = getter(block);
        // The current value is matched against the raw pin names, not the labelled ones. A missing
        // or unknown pin shows the first pin without writing it to the block.
        var idxCurr = Array.IndexOf(ArduinoUno.DigitalPinNames, curr);
        pk.SelectedIndex = idxCurr >= 0 ? idxCurr : 0;

        pk.SelectedIndexChanged += (_, __) =>
        {
            int idx = pk.SelectedIndex;
            if (idx >= 0 && idx < ArduinoUno.DigitalPinNames.Length)
                setter(block, ArduinoUno.DigitalPinNames[idx]);
            NotifyCodeModified();
        };

        pickerFrame.Content = pk;
        return pickerFrame;
    }

    /// <summary>دبوس من القائمة الكاملة (رقمي + تماثلي) بإطار أزرق</summary>
    private View AllPinPicker(CodeBlock block,
        Func<CodeBlock, string?> getter,
        Action<CodeBlock, string> setter,
        Action? afterChange = null,
        bool readsValue = false)
    {
        // لو البلوك بيقرا قيمة: نضيف الحساسات (مسافة، ULTRASONIC، خط)
        var sensorLabels = readsValue ? UsSensorOptions() : new Dictionary<string, string>();
        // For blocks that read a value, the list is: digital pins, then the analog pins for the
        // configured board, then ultrasonic distance keys, then "ULTRASONIC" if any ultrasonic
        // slot exists, then the line-sensor readings. Otherwise it is the digital pins plus
        // AnalogPinNames.
        var allPins = readsValue
            ? ArduinoUno.DigitalPinNames
                .Concat(ArduinoUno.AnalogPinsFor(_config.Nano))
                .Concat(sensorLabels.Keys)
                .Concat(_config.Slots.Any(s => s.ComponentType == "Ultrasonic")
                    ? new[] { "ULTRASONIC" }
                    : Array.Empty<string>())
                .Concat(LinePins)
                .ToArray()
            : ArduinoUno.DigitalPinNames.Concat(ArduinoUno.AnalogPinNames).ToArray();

        // ========== غلاف البيكر (خلفية زرقاء) ==========
        var pickerFrame = new Border
        {
            Padding = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#1565C0"),
            StrokeThickness = 0
        };
        pickerFrame.StrokeShape = new RoundRectangle { CornerRadius = 6 };

        var pk = new Picker { TextColor = Colors.White, FontSize = BlkFont };
        pk.BackgroundColor = Colors.Transparent;
        pk.HorizontalOptions = LayoutOptions.Fill;

        foreach (var p in allPins)
            pk.Items.Add(sensorLabels.TryGetValue(p, out var text) ? text : LinePinLabel(p));

        // The raw stored value is matched against allPins, whose index also lines up with the
        // picker items.
        var idxCurr = Array.IndexOf(allPins, getter(block));
        pk.SelectedIndex = idxCurr >= 0 ? idxCurr : 0;

        pk.SelectedIndexChanged += (_, __) =>
        {
            int idx = pk.SelectedIndex;
            if (idx >= 0 && idx < allPins.Length)
                setter(block, allPins[idx]);
            NotifyCodeModified();
            // afterChange runs after the change is recorded, so the caller's follow-up sees the
            // new pin.
            afterChange?.Invoke();
        };

        pickerFrame.Content = pk;
        return pickerFrame;
    }

    /// <summary>دبوس PWM فقط، الافتراضي D9</summary>
    private View PwmPinPicker(CodeBlock block,
        Func<CodeBlock, string?> getter,
        Action<CodeBlock, string> setter)
    {
        var pickerFrame = new Border
        {
            Padding = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#1B4F72"),
            StrokeThickness = 0
        };
        pickerFrame.StrokeShape = new RoundRectangle { CornerRadius = 6 };

        var pk = new Picker { TextColor = Colors.White, FontSize = BlkFont };
        pk.BackgroundColor = Colors.Transparent;
        pk.HorizontalOptions = LayoutOptions.Fill;

        foreach (var p in ArduinoUno.PwmPinNames)
            pk.Items.Add(p);

        // A null value, or one that is not a PWM pin, is written back to the block as "D9" while
        // the picker is being built, without calling `NotifyCodeModified`.
        var curr = getter(block) ?? "D9";
        var idxCurr = Array.IndexOf(ArduinoUno.PwmPinNames, curr);
        if (idxCurr < 0)
        {
            setter(block, "D9");
            idxCurr = Array.IndexOf(ArduinoUno.PwmPinNames, "D9");
        }
        pk.SelectedIndex = idxCurr;

        pk.SelectedIndexChanged += (_, __) =>
        {
            // The PWM items are raw pin names with no labels, so the selected text itself is the
            // value stored.
            if (pk.SelectedItem is string pin)
                setter(block, pin);
            NotifyCodeModified();
        };

        pickerFrame.Content = pk;
        return pickerFrame;
    }

    /// <summary>قراءات حساس الخط (QTR) لو موجود</summary>
    private IEnumerable<string> LinePins =>
        _config.HasQtr
            ? new[] { "LINE_SIDE", "LINE_POS" }.Concat(Enumerable.Range(1, 8).Select(i => $"LINE_{i}"))
            : Enumerable.Empty<string>();

    /// <summary>النص المعروض لقراءات الخط والـ ULTRASONIC</summary>
    private static string LinePinLabel(string p) => p switch
    {
        "LINE_POS"   => "LINE_POS  (0–7000)",
        "LINE_SIDE"  => "LINE_SIDE  (شمال/نص/يمين)",
        "ULTRASONIC" => "ULTRASONIC  (من بلوك Ultrasonic Read)",
        _ when SimulationEngine.IsLinePin(p) => p + "  (QTR 0–1000)",
        _ => p
    };

    /// <summary>خيارات قراءة المسافة من كل حساس Ultrasonic مركّب</summary>
    private Dictionary<string, string> UsSensorOptions()
    {
        // Keys come from `SimulationEngine.UsPin` applied to each slot's trigger and echo pins,
        // and the values are the labels shown in `AllPinPicker`.
        var options = new Dictionary<string, string>();
        // Slots are ordered by their numeric position, so the options appear in a fixed order.
        // `TryAdd` keeps the first label when two slots produce the same key.
        foreach (var slot in _config.Slots
                     .Where(s => s.ComponentType == "Ultrasonic" && RobotConfig.IsSensorSlot(s.Position))
                     .OrderBy(s => (int)s.Position))
        {
            var (_, trig, echo) = _config.PinsFor(slot.Position);
            options.TryAdd(SimulationEngine.UsPin(trig, echo),
                $"المسافة · {UsSide(slot.Position)}  ({trig}/{echo})");
        }
        return options;
    }
}
