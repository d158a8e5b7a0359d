/*
 * Edits the tree of code blocks shown on the simulation page: delete, copy and paste of the
 * selection, drag-and-drop reordering, and the pickers that bind a block's pin or variable fields.
 * Every tree lookup goes through AllBlocks, which walks the root _blocks list and each block's
 * Children, ElseIfBranches and ElseChildren lists. Selection is kept in _selectedIds, where an id
 * ending in "_else" stands for a block's else section rather than the block. Each edit that
 * changes the tree ends with RebuildAndNotify, while picker changes only call NotifyCodeModified.
 * Variable pickers register a refill callback so RefillVariablePickers can repopulate them from
 * the current tree.
 */
using System;
using System.Collections.Generic;
using CylaRex.Engine;
using CylaRex.Models.Components;
using CylaRex.Models.Robot;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    // ===================== Clipboard operations =====================

    void DeleteSelectedBlock()
    {
        // With nothing selected there is nothing to delete, and the rebuild below is skipped too.
        if (_selectedIds.Count == 0) return;
        // Iterates a snapshot of the selection. If a selected block sits inside another selected
        // block that was already removed, it no longer appears in AllBlocks, the lookup returns
        // null and it is skipped.
        foreach (var id in _selectedIds.ToList())
        {
            // An else section is deleted by dropping its parent's _elseAdded mark and emptying
            // ElseChildren; the parent block itself stays.
            if (id.EndsWith("_else"))
            {
                // Deleting an 'else' section: remove ElseAdded flag and clear its children
                var parentId = id[..^5]; // strip "_else"
                // The parent id is the selection id minus its last five characters, so "blk7_else"
                // gives "blk7".
                var p = AllBlocks(_blocks).FirstOrDefault(b => b.Id == parentId);
                if (p != null) { _elseAdded.Remove(p.Id); p.ElseChildren.Clear(); }
            }
            else
            {
                var b = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
                if (b != null) RemoveBlock(b);
            }
        }
        // Selected ids may point at removed blocks, so the selection is cleared before the view is
        // rebuilt.
        _selectedIds.Clear();
        RebuildAndNotify();
    }

    void CopySelectedBlock()
    {
        // Only one block is copied: the first selected id, in set enumeration order, that is not
        // an else section and still exists. If none qualifies the clipboard keeps its old block.
        foreach (var id in _selectedIds)
        {
            if (id.EndsWith("_else")) continue; // can't copy else sections
            var b = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
            // The clipboard holds its own copy, so later edits to the original block don't change
            // what is pasted.
            if (b != null) { _clipboardBlock = DeepCopy(b); return; }
        }
    }

    /// <summary>
    /// Pastes into the first selected else section or container block found, or at the end of the
    /// root list when none is selected; the pasted copy then becomes the only selection.
    /// </summary>
    void PasteBlock()
    {
        if (_clipboardBlock == null) return;
        // Copying again on each paste means repeated pastes insert separate block trees rather
        // than the same instance twice.
        var copy = DeepCopy(_clipboardBlock);
        // Find where to paste: inside selected container, or at the end of root
        var targetList = _blocks;
        foreach (var id in _selectedIds)
        {
            if (id.EndsWith("_else"))
            {
                var parentId = id[..^5];
                var p = AllBlocks(_blocks).FirstOrDefault(b => b.Id == parentId);
                if (p != null) { targetList = p.ElseChildren; break; }
            }
            else
            {
                var b = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
                if (b != null && IsContainerBlock(b)) { targetList = b.Children; break; }
            }
        }
        // The copy is appended, so its Order equals the list's old count: pasting into a container
        // with three children gives Order 3.
        copy.Order = targetList.Count;
        targetList.Add(copy);
        _selectedIds.Clear(); _selectedIds.Add(copy.Id);
        RebuildAndNotify();
        PlaySnapSound();
    }

    /// <summary>
    /// Only these five block types accept pasted children; for any other selected block the paste
    /// falls through to the root list.
    /// </summary>
    static bool IsContainerBlock(CodeBlock b) =>
        b.BlockType is CodeBlockType.If or CodeBlockType.For or CodeBlockType.While
                     or CodeBlockType.Forever or CodeBlockType.DefineFunction;

    /// <summary>
    /// Builds a new block from src field by field and recurses into all three child lists, so the
    /// whole subtree is duplicated. Id is not set from src, so the copy carries whatever Id a new
    /// CodeBlock gets.
    /// </summary>
    CodeBlock DeepCopy(CodeBlock src)
    {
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
            FunctionName         = src.FunctionName,
            UseVariableForValue  = src.UseVariableForValue,
            ValueVariableName    = src.ValueVariableName,
            SerialBaud           = src.SerialBaud,
            SerialMessage        = src.SerialMessage,
            SerialPin            = src.SerialPin,
            SerialPrintPin       = src.SerialPrintPin,
            UltrasonicTrigPin    = src.UltrasonicTrigPin,
            UltrasonicEchoPin    = src.UltrasonicEchoPin,
            Order                = src.Order,
        };
        // The else-section mark lives in _elseAdded keyed by Id, not on the block, so it has to be
        // carried over to the copy's Id or a copied If would lose its visible else section.
        if (_elseAdded.Contains(src.Id)) _elseAdded.Add(copy.Id);
        foreach (var c in src.Children)       copy.Children.Add(DeepCopy(c));
        foreach (var c in src.ElseIfBranches) copy.ElseIfBranches.Add(DeepCopy(c));
        foreach (var c in src.ElseChildren)   copy.ElseChildren.Add(DeepCopy(c));
        return copy;
    }

    // ===================== Drag-and-Drop handler =====================

    View WrapWithDragDrop(View blockView, CodeBlock block)
    {
        // Wraps a block view in a border that acts as both drag source, through the handle label,
        // and drop target over the whole block. The dragged block is passed between the two
        // through the shared _draggedBlock field.
        var wrapper = new Border
        {
            BackgroundColor = Colors.Transparent,
            Padding = 0,
            StrokeThickness = 0,
            Stroke = Colors.Transparent,
        };
        wrapper.StrokeShape = new RoundRectangle { CornerRadius = 8 };

        // Drag handle — visual grip indicator on the left (draggable region)
        var handleLbl = new Label
        {
            Text = "⠿",
            TextColor = Color.FromArgb("#3A4249"), FontSize = 13,
            VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 20, Margin = new Thickness(2, 0, 0, 0),
        };
        var dragGesture = new DragGestureRecognizer();
        // Dimming the wrapper marks the block being dragged; DropCompleted restores it and clears
        // _draggedBlock whether or not a drop was accepted.
        dragGesture.DragStarting += (_, _) => { _draggedBlock = block; wrapper.Opacity = 0.4; };
        dragGesture.DropCompleted += (_, _) => { _draggedBlock = null; wrapper.Opacity = 1.0; };
        handleLbl.GestureRecognizers.Add(dragGesture);

        // Inner content: [handle | block view]
        var innerGrid = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new(GridLength.Auto), new(GridLength.Star) } };
        Grid.SetColumn(handleLbl, 0);
        Grid.SetColumn(blockView, 1);
        innerGrid.Children.Add(handleLbl);
        innerGrid.Children.Add(blockView);
        wrapper.Content = innerGrid;
        // Registers the wrapper by block id, replacing any earlier wrapper for the same id.
        if (block.Id != null) _wrapperViews[block.Id] = wrapper;

        // DropGestureRecognizer — accepts drops over the whole block
        var dropGesture = new DropGestureRecognizer { AllowDrop = true };
        dropGesture.DragOver += (_, e) =>
        {
            // Drops are refused when nothing from this page is being dragged or when a block is
            // dragged over itself; otherwise the border is highlighted as a target.
            if (_draggedBlock != null && _draggedBlock != block)
            {
                e.AcceptedOperation = DataPackageOperation.Copy;
                wrapper.Stroke = Color.FromArgb("#58A6FF");
                wrapper.StrokeThickness = 2;
            }
            else
                e.AcceptedOperation = DataPackageOperation.None;
        };
        // Both leaving and dropping clear the highlight set in DragOver.
        dropGesture.DragLeave += (_, _) =>
        {
            wrapper.Stroke = Colors.Transparent;
            wrapper.StrokeThickness = 0;
        };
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

    /// <summary>
    /// Moves dragged so it sits just before target, in target's list. The list is renumbered so
    /// Order matches the displayed position.
    /// </summary>
    void ReorderBlock(CodeBlock dragged, CodeBlock target)
    {
        var fromList = FindParentList(dragged);
        var toList   = FindParentList(target);
        // A null list means one of the blocks is no longer in the tree.
        if (fromList == null || toList == null || dragged == target) return;
        // A block can't be moved into its own subtree
        if (AllBlocks(new List<CodeBlock> { dragged }).Contains(target)) return;

        // Removing first shifts indexes when both blocks share a list: in [A,B,C,D], dragging D
        // onto B gives [A,B,C], B at 1, then [A,D,B,C]; dragging A onto C gives [B,C,D], C at 1,
        // then [B,A,C,D].
        fromList.Remove(dragged);
        int toIdx = toList.IndexOf(target);
        // Falls back to appending if target is not found after the removal.
        if (toIdx < 0) toIdx = toList.Count;
        toList.Insert(toIdx, dragged);

        // Re-assign Order to match visual position so code order == display order
        for (int i = 0; i < toList.Count;   i++) toList[i].Order   = i;
        // When the block moved between lists, the source list has a gap and is renumbered as well.
        if (fromList != toList)
            for (int i = 0; i < fromList.Count; i++) fromList[i].Order = i;

        RebuildAndNotify();
        PlaySnapSound();
    }

    void RemoveBlock(CodeBlock block)
    {
        // Searches the root list first, then each block's three child lists in tree order. Only
        // the first occurrence is removed.
        if (_blocks.Remove(block)) return;
        foreach (var b in AllBlocks(_blocks))
        {
            // Returning right after a removal matters: AllBlocks enumerates these same lists
            // lazily, and continuing would advance a List that was just modified.
            if (b.Children.Remove(block))       return;
            if (b.ElseIfBranches.Remove(block)) return;
            if (b.ElseChildren.Remove(block))   return;
        }
    }

    /// <summary>
    /// Lazy pre-order walk: each block, then its Children, ElseIfBranches and ElseChildren subtrees
    /// in that order. Callers see blocks at every depth.
    /// </summary>
    static IEnumerable<CodeBlock> AllBlocks(List<CodeBlock> blocks)
    {
        foreach (var b in blocks) { yield return b;
            foreach (var c in AllBlocks(b.Children))       yield return c;
            foreach (var c in AllBlocks(b.ElseIfBranches)) yield return c;
            foreach (var c in AllBlocks(b.ElseChildren))   yield return c;
        }
    }

    /// <summary>
    /// Returns the list that directly holds block, or null when the block is not anywhere in the
    /// tree.
    /// </summary>
    List<CodeBlock> FindParentList(CodeBlock block)
    {
        if (_blocks.Contains(block)) return _blocks;
        foreach (var b in AllBlocks(_blocks))
        {
            if (b.Children.Contains(block))       return b.Children;
            if (b.ElseIfBranches.Contains(block)) return b.ElseIfBranches;
            if (b.ElseChildren.Contains(block))   return b.ElseChildren;
        }
        return null;
    }

    // ===================== Variable support helpers =====================

    IEnumerable<string> GetDefinedVariableNames()
    {
        // Names come from SetVariable, ChangeVariable and AnalogRead blocks; blank names are
        // dropped and duplicates keep their first position in tree order.
        return AllBlocks(_blocks)
            .Where(b => b.BlockType == CodeBlockType.SetVariable ||
                        b.BlockType == CodeBlockType.ChangeVariable ||
                        b.BlockType == CodeBlockType.AnalogRead)
            .Select(b => b.VariableName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct();
    }

    // Rebuild every registered variable dropdown from the CURRENT block
    // tree so a new Define/Change/AnalogRead variable shows up in all
    // previously-created pickers without rebuilding the whole workspace.
    void RefillVariablePickers()
    {
        // Each entry is the Fill closure of one picker bound by BindVariablePicker, so every such
        // picker is refreshed.
        foreach (var refill in _varPickerRefills) refill();
    }

    // One choice list (e.g. "names or pins") bound to a block's string
    // property. [label] turns a bound VALUE into its display text.
    void BindVariablePicker(
        Picker pk, IReadOnlyList<string> pins, Func<string> current,
        Action<string> onPick, Func<string, string> label = null)
    {
        // values runs parallel to pk.Items and holds the stored values, while Items may show
        // labels; selection indexes map back through values.
        var values = new List<string>();
        bool filling = false;

        // Variable names come first, then pins; the label function applies only to pins. Clearing
        // and reselecting items raises SelectedIndexChanged, so filling keeps the handler from
        // writing through onPick during a refill.
        void Fill()
        {
            filling = true;
            pk.Items.Clear(); values.Clear();
            foreach (var n in GetDefinedVariableNames()) { pk.Items.Add(n); values.Add(n); }
            foreach (var p in pins) { pk.Items.Add(label?.Invoke(p) ?? p); values.Add(p); }
            int i = values.IndexOf(current());
            // A current value that is no longer listed shows the first item, but nothing is
            // written back, so the block keeps its old value until the user picks.
            pk.SelectedIndex = i >= 0 ? i : 0;
            filling = false;
        }

        Fill();
        pk.SelectedIndexChanged += (_, _) =>
        {
            if (filling) return;
            int i = pk.SelectedIndex;
            if (i >= 0 && i < values.Count) onPick(values[i]);
            NotifyCodeModified();
        };
        // The list of refill callbacks grows with each call and is not trimmed here.
        _varPickerRefills.Add(Fill);
    }

    // ===================== PIN PICKERS =====================

    View PinPicker(CodeBlock block,
        Func<CodeBlock, string> getter, Action<CodeBlock, string> setter)
    {
        // Digital pins, each annotated with the IR module wired to it.
        // Key = pin name, Value = that module's short slot label.
        var irMap        = _config.Slots
            .Where(s => s.ComponentType == "IR" && !s.IsFixed && RobotConfig.IsSensorSlot(s.Position))
            .GroupBy(s => _config.PinsFor(s.Position).IrRc)
            .ToDictionary(g => g.Key, g => SlotShortLabel(g.First().Position));
        // Each digital pin wired to an IR sensor slot gets that slot's label appended. GroupBy
        // keeps ToDictionary from failing when two IR slots share a pin; the first slot's label
        // wins.
        var digitalOptions = ArduinoUno.DigitalPinNames
            .Select(p => irMap.TryGetValue(p, out var irLabel) ? p + "  (IR@" + irLabel + ")" : p)
            .ToArray();

        var border = new Border { BackgroundColor = Color.FromArgb("#1565C0"), Padding = new Thickness(4, 0), StrokeThickness = 0 };
        border.StrokeShape = new RoundRectangle { CornerRadius = 6 };
        var pk = new Picker { BackgroundColor = Colors.Transparent, TextColor = Colors.White, FontSize = BlkFont, HorizontalOptions = LayoutOptions.Fill };
        foreach (var item in digitalOptions) pk.Items.Add(item);
        // Items keep the order of DigitalPinNames, so an index maps straight back to the plain pin
        // name: picking "D2  (IR@…)" stores "D2". An unknown stored pin shows the first item
        // without changing the block.
        int idx = Array.IndexOf(ArduinoUno.DigitalPinNames, getter(block));
        pk.SelectedIndex = idx >= 0 ? idx : 0;
        pk.SelectedIndexChanged += (_, _) =>
        {
            int i = pk.SelectedIndex;
            if (i >= 0 && i < ArduinoUno.DigitalPinNames.Length)
                setter(block, ArduinoUno.DigitalPinNames[i]);
            NotifyCodeModified();
        };
        border.Content = pk; return border;
    }
    View AllPinPicker(CodeBlock block,
        Func<CodeBlock, string> getter, Action<CodeBlock, string> setter,
        Action afterChange = null, bool readsValue = false)
    {
        // The generic "any pin" picker keeps the flat digital/analog list.
        // Blocks that read a value also offer the ultrasonic modules and
        // the line-sensor values.
        var usOpts  = readsValue ? UsSensorOptions() : new Dictionary<string, string>();
        // With readsValue the list runs digital pins, analog pins for the configured board, one
        // key per front ultrasonic module, "ULTRASONIC" when any ultrasonic slot exists, then the
        // line-sensor values; otherwise it is digital plus the standard analog names.
        var allPins = readsValue
            ? ArduinoUno.DigitalPinNames.Concat(ArduinoUno.AnalogPinsFor(_config.Nano))
                  .Concat(usOpts.Keys)
                  .Concat(_config.Slots.Any(s => s.ComponentType == "Ultrasonic")
                      ? new[] { "ULTRASONIC" } : Array.Empty<string>())
                  .Concat(LinePins).ToArray()
            : ArduinoUno.DigitalPinNames.Concat(ArduinoUno.AnalogPinNames).ToArray();

        var border = new Border { BackgroundColor = Color.FromArgb("#1565C0"), Padding = new Thickness(4, 0), StrokeThickness = 0 };
        border.StrokeShape = new RoundRectangle { CornerRadius = 6 };
        var pk = new Picker { BackgroundColor = Colors.Transparent, TextColor = Colors.White, FontSize = BlkFont, HorizontalOptions = LayoutOptions.Fill };
        // Ultrasonic keys show their side label and all other values go through LinePinLabel,
        // while the block stores the raw entry from allPins.
        foreach (var p in allPins)
            pk.Items.Add(usOpts.TryGetValue(p, out var usLabel) ? usLabel : LinePinLabel(p));
        int idx = Array.IndexOf(allPins, getter(block));
        pk.SelectedIndex = idx >= 0 ? idx : 0;
        pk.SelectedIndexChanged += (_, _) =>
        {
            int i = pk.SelectedIndex;
            if (i >= 0 && i < allPins.Length) setter(block, allPins[i]);
            NotifyCodeModified();
            // afterChange runs after the change is stored and reported, so it sees the new value.
            afterChange?.Invoke();
        };
        border.Content = pk; return border;
    }

    // Analog Write: only PWM-capable pins. If the stored pin is not
    // PWM-capable it is normalized to D9.
    View PwmPinPicker(CodeBlock block,
        Func<CodeBlock, string> getter, Action<CodeBlock, string> setter)
    {
        var border = new Border { BackgroundColor = Color.FromArgb("#1B4F72"), Padding = new Thickness(4, 0), StrokeThickness = 0 };
        border.StrokeShape = new RoundRectangle { CornerRadius = 6 };
        var pk = new Picker { BackgroundColor = Colors.Transparent, TextColor = Colors.White, FontSize = BlkFont, HorizontalOptions = LayoutOptions.Fill };
        foreach (var p in ArduinoUno.PwmPinNames) pk.Items.Add(p);
        // A null pin is treated as D9 and left unwritten when D9 is in the PWM list; a stored pin
        // outside that list is overwritten with D9 as soon as the picker is built.
        var cur = getter(block) ?? "D9";
        var idx = Array.IndexOf(ArduinoUno.PwmPinNames, cur);
        if (idx < 0) { setter(block, "D9"); idx = Array.IndexOf(ArduinoUno.PwmPinNames, "D9"); }
        pk.SelectedIndex = idx;
        pk.SelectedIndexChanged += (_, _) =>
        {
            // Items are the raw pin names, so the selected text is stored directly.
            if (pk.SelectedItem is string s) setter(block, s);
            NotifyCodeModified();
        };
        border.Content = pk; return border;
    }

    // Line-sensor values offered when a QTR array is fitted: the side and
    // position values plus each of the 8 individual sensors.
    IEnumerable<string> LinePins => _config.HasQtr
        ? new[] { "LINE_SIDE", "LINE_POS" }.Concat(Enumerable.Range(1, 8).Select(i => $"LINE_{i}"))
        : Enumerable.Empty<string>();

    // Friendlier label for an analog line-sensor pick: single sensors read
    // 0–1000, not the 0–7000 position scale, and the raw name doesn't say so.
    static string LinePinLabel(string p) => p switch
    {
        "LINE_POS"  => "LINE_POS  (0–7000)",
        "LINE_SIDE" => "LINE_SIDE  (شمال/نص/يمين)",
        "ULTRASONIC" => "ULTRASONIC  (من بلوك Ultrasonic Read)",
        _ when SimulationEngine.IsLinePin(p) => p + "  (QTR 0–1000)",
        _ => p,
    };

    // key = the ultrasonic pin key for a module's trig/echo pair,
    // value = a readable side label with those pins.
    Dictionary<string, string> UsSensorOptions()
    {
        // Only ultrasonic modules in sensor slots are offered, in slot-position order. TryAdd
        // keeps the first label when two modules produce the same trig/echo key.
        var options = new Dictionary<string, string>();
        foreach (var s in _config.Slots
            .Where(s => s.ComponentType == "Ultrasonic" && RobotConfig.IsSensorSlot(s.Position))
            .OrderBy(s => (int)s.Position))
        {
            // Only the trig and echo pins of the slot's pin set are used here.
            var (_, trigPin, echoPin) = _config.PinsFor(s.Position);
            options.TryAdd(SimulationEngine.UsPin(trigPin, echoPin), $"المسافة · {UsSide(s.Position)}  ({trigPin}/{echoPin})");
        }
        return options;
    }

    // Side label for a front sensor slot.
    static string UsSide(SlotPosition pos) => pos switch
    {
        SlotPosition.FrontFarLeft   => "أقصى اليسار",
        SlotPosition.FrontLeft      => "يسار",
        SlotPosition.FrontCenter    => "أمام",
        SlotPosition.FrontRight     => "يمين",
        SlotPosition.FrontFarRight  => "أقصى اليمين",
        _ => "",
    };
}
