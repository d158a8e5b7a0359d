/*
 * Builds the views for special code blocks (an LCD cursor position block, a variable dropdown and
 * nested child lists) and handles block selection, right-click copy and paste, deletion, clearing
 * and undo/redo in the block editor. Each block view registers its borders in _shellBorders or
 * _selectBorders under its id, so a change of selection restyles only those borders instead of
 * rebuilding the whole editor. Edits made in pickers and entries are written straight into the
 * CodeBlock model and followed by NotifyCodeModified. Paste, delete and clear first call
 * PushBlocksUndoSnapshot to store the state before the change as JSON. Undo and redo swap the
 * current state with a stored snapshot as they restore it.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Engine;
using CylaRex.Helpers;
using System.Linq;
using System.Runtime.CompilerServices;
using CylaRex.Models;
using CylaRex.Services;
using System.Text.Json;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // ══════════════════════════════════════════════════════════════
    //  SPECIAL BLOCK RENDERERS
    // ══════════════════════════════════════════════════════════════

    // ─── LCD SET CURSOR (row, col) ────────────────────────────────────────
    private View MakeLcdSetCursorBlock(CodeBlock block)
    {
        // Passing the block makes the shell selectable and registers it under block.Id, so tapping
        // it selects the block and right-clicking it opens the copy/paste menu.
        var shell = BlockShell("#051A0A", block);   // dark green tint
        var row = new HorizontalStackLayout { Spacing = 4 };

        // Row picker
        var rowPicker = new Picker
        {
            TextColor = Colors.White, BackgroundColor = Color.FromArgb("#0D2A18"),
            FontSize = BlkFont, WidthRequest = 68, HeightRequest = BlkBtn
        };
        // Four rows, R0 to R3, so each picker index equals its row number.
        for (int r = 0; r < Models.Components.LcdDisplay.Rows; r++) rowPicker.Items.Add($"R{r}");
        // The clamp keeps a stored row outside 0..3 from giving an invalid index. For example,
        // LcdRow 7 shows R3, but the model keeps 7 until the user picks a row.
        rowPicker.SelectedIndex = Math.Clamp(block.LcdRow, 0, Models.Components.LcdDisplay.Rows - 1);
        // The >= 0 guard ignores the change event raised when the selection is cleared to -1, so
        // the model never gets a negative row.
        rowPicker.SelectedIndexChanged += (_, _) =>
        { if (rowPicker.SelectedIndex >= 0) { block.LcdRow = rowPicker.SelectedIndex; NotifyCodeModified(); } };

        // Col picker — 0..19
        var colPicker = new Picker
        {
            TextColor = Colors.White, BackgroundColor = Color.FromArgb("#0D2A18"),
            FontSize = BlkFont, WidthRequest = 72, HeightRequest = BlkBtn
        };
        // Twenty columns, C0 to C19, so each index equals its column number.
        for (int c = 0; c < Models.Components.LcdDisplay.Cols; c++) colPicker.Items.Add($"C{c}");
        // Same clamp as the row picker: for example, LcdCol -2 shows C0.
        colPicker.SelectedIndex = Math.Clamp(block.LcdCol, 0, Models.Components.LcdDisplay.Cols - 1);
        colPicker.SelectedIndexChanged += (_, _) =>
        { if (colPicker.SelectedIndex >= 0) { block.LcdCol = colPicker.SelectedIndex; NotifyCodeModified(); } };

        // Column widths 68 and 72 match the pickers' WidthRequest values. The Star column soaks up
        // the spare width, which pushes the delete button into the last column at the right edge.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 4 },
                new ColumnDefinition { Width = GridLength.Auto },   // 📍 lcd.setCursor(
                new ColumnDefinition { Width = 68 },                // row picker
                new ColumnDefinition { Width = GridLength.Auto },   // ,
                new ColumnDefinition { Width = 72 },                // col picker
                new ColumnDefinition { Width = GridLength.Auto },   // )
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 30 },
            },
            ColumnSpacing = 3
        };
        grid.Add(AccentBar("#22C55E"), 0, 0);
        grid.Add(Lbl("📍 cursor(", "#22C55E", bold: true), 1, 0);
        grid.Add(rowPicker, 2, 0);
        grid.Add(Lbl(",", "#AAAAAA", false), 3, 0);
        grid.Add(colPicker, 4, 0);
        grid.Add(Lbl(")"), 5, 0);
        // Column 6 stays empty as the star filler.
        grid.Add(DeleteBtn(block), 7, 0);

        shell.Content = grid;
        return shell;
    }

    // ─── VARIABLE PICKER (for MakeVariable preview) ───────────────────────
    // Returns a View that shows a dropdown of defined variables
    private View MakeVariablePicker(CodeBlock block,
        Func<CodeBlock, string> getter, Action<CodeBlock, string> setter)
    {
        // The names are read once. Both the picker items and the selection handler index into this
        // same list, so a variable defined later shows up only after this view is built again.
        var allVars = GetDefinedVariableNames().ToList();
        // With no variables defined, a free text entry is returned instead of a picker. A null
        // name from the getter is shown as myVar.
        if (allVars.Count == 0)
        {
            // Fallback: plain text entry
            var fallback = new Entry
            {
                Text = getter(block) ?? "myVar",
                TextColor = Colors.White, BackgroundColor = Color.FromArgb("#0A2A14"),
                FontSize = 11, WidthRequest = 90, Placeholder = "varName",
                PlaceholderColor = Theme.SilkscreenFaint
            };
            // Every keystroke writes the text into the block and notifies; a null text value is
            // stored as myVar.
            fallback.TextChanged += (_, e) => { setter(block, e.NewTextValue ?? "myVar"); NotifyCodeModified(); };
            return fallback;
        }

        var picker = new Picker
        {
            TextColor = Colors.White, BackgroundColor = Colors.Transparent,
            FontSize = 11, WidthRequest = 90,
        };
        foreach (var v in allVars) picker.Items.Add(v);

        // A null name, or one not among the defined variables, falls back to the first variable.
        // That name is written into the block at once, without NotifyCodeModified, so the model
        // matches what is shown. For example, with variables [a, b] and current name z, index 0 is
        // selected and the block is set to a.
        var current = getter(block);
        if (current != null && allVars.Contains(current))
            picker.SelectedIndex = allVars.IndexOf(current);
        else { picker.SelectedIndex = 0; setter(block, allVars[0]); }

        picker.SelectedIndexChanged += (_, _) =>
        {
            // The bounds check covers -1 from a cleared selection and any index past the list
            // captured above.
            if (picker.SelectedIndex >= 0 && picker.SelectedIndex < allVars.Count)
            { setter(block, allVars[picker.SelectedIndex]); NotifyCodeModified(); }
        };

        return picker;
    }

    // ══════════════════════════════════════════════════════════════
    //  CHILDREN CONTAINER
    // ══════════════════════════════════════════════════════════════

    // ── Children container ────────────────────────────────────────────────
    // Re-rebuilding a container updates its child list in-place
    private View BuildChildrenContainer(CodeBlock parentBlock, string accentColor) =>
        BuildChildrenContainer(parentBlock.Children, accentColor);

    /// <summary>
    /// Children are shown sorted by Order without reordering the list itself, and each one is
    /// wrapped for drag and drop.
    /// </summary>
    private View BuildChildrenContainer(List<CodeBlock> childList, string accentColor)
    {
        // The left margin indents nested blocks under their parent by BlkBtnFnt.
        var container = new VerticalStackLayout
        {
            Spacing = 4,
            Margin  = new Thickness(BlkBtnFnt, 0, 0, 0)
        };

        // Register so NotifyCodeModified can update just this container
        _childContainerViews[childList] = container;

        // The container is registered under the list instance, so building the same list again
        // replaces the earlier entry.
        foreach (var child in childList.OrderBy(c => c.Order))
            container.Children.Add(WrapWithDragDrop(MakeBlockRow(child), child));

        var addBtn = new Button
        {
            Text = "+  Add inside",
            BackgroundColor = Colors.Transparent,
            TextColor = Color.FromArgb(accentColor), FontSize = 11,
            CornerRadius = 6, HeightRequest = 30,
            BorderColor = Theme.TraceLine, BorderWidth = 1,
            Padding = new Thickness(8, 0)
        };
        // The add button always comes after the children. Clicking it passes this exact list to
        // ShowAddBlockPanel together with -1.
        addBtn.Clicked += (_, _) => ShowAddBlockPanel(childList, -1);
        container.Children.Add(addBtn);
        return container;
    }

    // ══════════════════════════════════════════════════════════════
    //  BLOCK VISUAL HELPERS
    // ══════════════════════════════════════════════════════════════

   private void SelectId(string id)
    {
        // The copy is needed because _selectedIds is changed below. RefreshSelectionBorders then
        // gets both the old and the new selection.
        var prev = _selectedIds.ToHashSet();       // snapshot before change
        // Ctrl held → toggle add/remove; normal tap → replace selection
        if (IsCtrlHeld())
        {
            // HashSet.Add returns false when the id is already present, and the id is then
            // removed, so a Ctrl-tap toggles it. For example, {a, b} with a Ctrl-tap on b gives
            // {a}, and a Ctrl-tap on c gives {a, b, c}.
            if (!_selectedIds.Add(id))   // already there → deselect
                _selectedIds.Remove(id);
        }
        else
        {
            _selectedIds.Clear();
            _selectedIds.Add(id);
        }
        RefreshSelectionBorders(prev);
    }

    private bool IsCtrlHeld()
    {
        // Reads the Control key state from WinUI at the moment of the tap and also stores the
        // result in _ctrlDown.
#if WINDOWS
        var winUiKeyState = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control);
        _ctrlDown = winUiKeyState.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
#endif
        return _ctrlDown;
    }

    // ── Context menu: select + action ────────────────────────────────────
    private void SelectOnly(string id)
    {
        // Replaces the selection whether or not Ctrl is held. Right-click uses this so the menu
        // acts on the clicked block alone.
        var prev = _selectedIds.ToHashSet();
        _selectedIds.Clear();
        _selectedIds.Add(id);
        RefreshSelectionBorders(prev);
    }

    // ── Update only borders of changed blocks — no full rebuild ─────────
    private void RefreshSelectionBorders(HashSet<string> prev)
    {
        // The union covers ids leaving the selection as well as ids entering it. For example, prev
        // {a} and current {b} clear a's border and highlight b's. Ids with no registered border
        // are skipped.
        foreach (var id in prev.Union(_selectedIds))
        {
            bool sel = _selectedIds.Contains(id);
            if (_shellBorders.TryGetValue(id, out var b))
            { b.StrokeThickness = sel ? 2 : 0; b.Stroke = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent; }
            if (_selectBorders.TryGetValue(id, out var sb))
            {
                sb.StrokeThickness = sel ? 1.5 : 0;
                sb.Stroke = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent;
                sb.BackgroundColor = sel ? Color.FromArgb("#0D1A2E") : Colors.Transparent;
            }
        }
    }

    /// <summary>
    /// These stroke values match RefreshSelectionBorders, so a newly built shell and a refreshed
    /// one look the same.
    /// </summary>
    private Border BlockShell(string bgColor, CodeBlock? block = null)
    {
        var isSelected = block != null && _selectedIds.Contains(block.Id);
        var b = new Border
        {
            StrokeThickness = isSelected ? 2 : 0,
            Stroke = isSelected ? Color.FromArgb("#58A6FF") : Colors.Transparent,
            BackgroundColor = Color.FromArgb(bgColor),
            Padding = new Thickness(10, 8),
        };
        b.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) };
        if (block != null)
        {
            // Registering replaces any earlier border for the same id, so only the most recently
            // built view gets restyled.
            _shellBorders[block.Id] = b;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => { SelectId(block.Id); };
            b.GestureRecognizers.Add(tap);
            AttachContextMenu(b, block.Id);
        }
        return b;
    }

    // ── Register a select-border and wire its tap ──────────────────
    private Border SelectableBorder(string id, View content)
    {
        // The id may be a synthetic one made of a parent id plus "_else" or "_elseif", which the
        // copy, paste and delete code handle separately.
        var isSel = _selectedIds.Contains(id);
        var b = new Border
        {
            StrokeThickness = isSel ? 1.5 : 0,
            Stroke = isSel ? Color.FromArgb("#58A6FF") : Colors.Transparent,
            BackgroundColor = isSel ? Color.FromArgb("#0D1A2E") : Colors.Transparent,
            Padding = new Thickness(2, 1)
        };
        b.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(5) };
        b.Content = content;
        _selectBorders[id] = b;
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => { SelectId(id); };
        b.GestureRecognizers.Add(tap);
        AttachContextMenu(b, id);
        return b;
    }

    // ── Context menu attachment (right-click) ──────────────────────────
    private void AttachContextMenu(View view, string id)
    {
        // One flyout and two items are created per view and reused on every right-click.
        var menu = new MenuFlyout();

        var copyItem = new MenuFlyoutItem { Text = "⎘  نسخ  (Ctrl+C)" };
        var pasteItem = new MenuFlyoutItem { Text = "📋  لصق  (Ctrl+V)" };

        // ── نسخ ──────────────────────────────────────────────────────
        copyItem.Clicked += (_, _) =>
        {
            // نسخ الـ ElseBlock لأ blocci وهمي
            if (id.EndsWith("_else")) return;
            // Ids ending in "_else" are ignored above. The block is looked up by id across the
            // whole tree from _blocks.
            var block = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
            if (block == null) return;
            // The clipboard holds the result of DeepCopy rather than the block itself. The
            // selection is then reset to this block, followed by a full rebuild.
            _clipboardBlock = DeepCopy(block);
            _selectedIds.Clear();
            _selectedIds.Add(id);
            RebuildCodeUI();
        };

        // ── لصق ───────────────────────────────────────────────────────
        pasteItem.Clicked += (_, _) =>
        {
            if (_clipboardBlock == null) return;
            // The snapshot is taken before any change, so undo returns to the state before the
            // paste.
            PushBlocksUndoSnapshot();
            // The clipboard is copied again on every paste, so repeated pastes add separate
            // blocks.
            var copy = DeepCopy(_clipboardBlock);
            // Default: paste into the top-level list
            List<CodeBlock> targetList = _blocks;

            // الحالة 1: اللصق بعد else → يُضاف كولاسة للـ ElseBlock
            if (id.EndsWith("_else"))
            {
                // Strips the suffix with a range, so "abc_else" becomes "abc". The paste then goes
                // into that parent's else branch.
                var parentId = id[..^"_else".Length];
                var parent   = AllBlocks(_blocks).FirstOrDefault(b => b.Id == parentId);
                if (parent != null)
                    targetList = parent.ElseChildren;
            }
            else
            {
                // الحالة 2: اللصق على حاوية (WhenRun / For / While / If) → يُضاف كـ child
                var targetBlock = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
                // A container block gets the paste as a child. Any other block, or an id that is
                // not found, sends it to the end of the top-level list rather than next to the
                // clicked block.
                if (targetBlock != null && IsContainerBlock(targetBlock))
                    targetList = targetBlock.Children;
            }

            // Top-level-only blocks (WhenRun, Forever, DefineFunction) always go to the top level.
            if (IsTopLevelOnly(copy)) targetList = _blocks;
            // Order is set to the current count, so with 3 existing items the copy gets Order 3
            // and sorts last.
            copy.Order = targetList.Count;
            targetList.Add(copy);
            _selectedIds.Clear();
            // The selection moves to the pasted copy.
            _selectedIds.Add(copy.Id);
            RebuildAndNotify();
            PlayBlockActionSound();
        };

        // The flyout is attached once; its items are filled in on each right-tap.
        FlyoutBase.SetContextFlyout(view, menu);

#if WINDOWS
        // WinUI RightTapped → build menu with only available items
        view.HandlerChanged += (_, _) =>
        {
            // The native element exists only once a handler is set, so RightTapped is hooked here
            // rather than when the view is built.
            if (view.Handler?.PlatformView is not Microsoft.UI.Xaml.FrameworkElement fe) return;
            fe.RightTapped += (_, e) =>
            {
                // Marking the event handled stops it from bubbling to enclosing block borders,
                // whose own handlers would otherwise select their ids instead.
                e.Handled = true;
                SelectOnly(id);          // select the block before showing menu
                // The menu is rebuilt on every right-tap, so Paste appears only while something is
                // on the clipboard.
                menu.Clear();
                menu.Add(copyItem);
                if (_clipboardBlock != null) menu.Add(pasteItem);
                // MAUI auto-reads ContextFlyout on right-click
            };
        };
#endif
    }

    // ── UI atoms ──────────────────────────────────────────────────────────
    private static BoxView AccentBar(string color) => new()
        { Color = Color.FromArgb(color), CornerRadius = 2, VerticalOptions = LayoutOptions.Fill };

    private static Label Lbl(string t) => new()
        { Text = t, TextColor = Theme.Silkscreen, FontSize = BlkFont, VerticalOptions = LayoutOptions.Center };

    private static Label Lbl(string t, string color, bool bold = false) => new()
    {
        Text = t, TextColor = Color.FromArgb(color), FontSize = BlkFont,
        FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
        VerticalOptions = LayoutOptions.Center
    };

    private Button DeleteButtonShell() => new()
    {
        Text = "✕", TextColor = Color.FromArgb("#F85149"),
        BackgroundColor = Color.FromArgb("#2A1215"),
        FontSize = BlkBtnFnt,
        WidthRequest = BlkBtn, HeightRequest = BlkBtn, Padding = 0,
        CornerRadius = 6
    };

    // Delete button for a single block (removes its wrapper view in place when possible)
    private Button DeleteBtn(CodeBlock block)
    {
        // Takes a snapshot and removes the block from the model. It then drops only that block's
        // wrapper from its parent layout and forgets its shell border and selection. A full
        // rebuild happens only when no wrapper is registered or its parent is not a Layout.
        var btn = DeleteButtonShell();
        btn.Clicked += (_, _) =>
        {
            PushBlocksUndoSnapshot();
            RemoveBlock(block);
            // Remove the wrapper directly if it exists, avoiding a full rebuild
            if (_wrapperViews.TryGetValue(block.Id, out var wrapper) &&
                wrapper.Parent is Layout parentLayout)
            {
                parentLayout.Children.Remove(wrapper);
                _wrapperViews.Remove(block.Id);
                _shellBorders.Remove(block.Id);
                _selectedIds.Remove(block.Id);
            }
            else
            {
                RebuildCodeUI();  // fallback full rebuild for non-wrapped parent
            }
            NotifyCodeModified();
        };
        return btn;
    }

    // ── Clear ─────────────────────────────────────────────────────────────
    private async void OnClearBlocks(object? s, EventArgs e)
    {
        // Returns early when only WhenRun blocks remain; an empty list returns here as well,
        // because All is true on an empty sequence.
        if (_blocks.All(b => b.BlockType == CodeBlockType.WhenRun)) return;
        var ok = await DisplayAlertAsync("تأكيد المسح", "هيتم مسح كل البلوكات، متأكد؟", "🗑 مسح الكل", "إلغاء");
        if (!ok) return;
        // The snapshot is taken only after the user confirms, so cancelling leaves the undo
        // history unchanged. Clearing keeps every WhenRun block and removes everything else.
        PushBlocksUndoSnapshot();
        _blocks.RemoveAll(b => b.BlockType != CodeBlockType.WhenRun);
        _elseAdded.Clear();
        _selectedIds.Clear();
        RebuildAndNotify();
    }

    private void OnDeleteSelectedBlock(object? s, EventArgs e) => DeleteSelectedBlock();
    private void OnCopyBlock(object? s, EventArgs e)      => CopySelectedBlock();
    private void OnPasteBlock(object? s, EventArgs e)     => PasteBlock();

    // ═══════════════════════════════════════════════════════════════════════
    //  UNDO / REDO — Blocks
    // ═══════════════════════════════════════════════════════════════════════

    private void OnBlocksUndo(object? s, EventArgs e) => UndoBlocks();
    private void OnBlocksRedo(object? s, EventArgs e) => RedoBlocks();
    private bool CanUndoBlocks => _blocksUndoStack.Count > 0;
    private bool CanRedoBlocks => _blocksRedoStack.Count > 0;

    /// <summary>
    /// Serializing turns the state at this moment into a string, so later edits to _blocks do not
    /// change a stored snapshot.
    /// </summary>
    private string CaptureBlocksSnapshot() => JsonSerializer.Serialize(new BlocksSnapshot
    {
        Blocks    = _blocks,
        ElseAdded = _elseAdded.ToList()
    });

    private void PushBlocksUndoSnapshot()
    {
        _blocksUndoStack.Add(CaptureBlocksSnapshot());
        // The history holds at most 30 entries; the 31st push drops the oldest at index 0. Any new
        // action clears redo, discarding the undone steps.
        if (_blocksUndoStack.Count > 30) _blocksUndoStack.RemoveAt(0);
        _blocksRedoStack.Clear();
        UpdateBlocksUndoRedoButtons();
    }

    private void UndoBlocks()
    {
        if (_blocksUndoStack.Count == 0) return;
        // Both lists work as stacks whose top is the last element. The current state goes onto the
        // opposite list before the top snapshot is restored and popped.
        _blocksRedoStack.Add(CaptureBlocksSnapshot());
        RestoreBlocksSnapshot(_blocksUndoStack[^1]);
        _blocksUndoStack.RemoveAt(_blocksUndoStack.Count - 1);
        UpdateBlocksUndoRedoButtons();
    }

    private void RedoBlocks()
    {
        if (_blocksRedoStack.Count == 0) return;
        _blocksUndoStack.Add(CaptureBlocksSnapshot());
        RestoreBlocksSnapshot(_blocksRedoStack[^1]);
        _blocksRedoStack.RemoveAt(_blocksRedoStack.Count - 1);
        UpdateBlocksUndoRedoButtons();
    }

    /// <summary>
    /// The existing _blocks and _elseAdded collections are refilled rather than replaced, so
    /// anything holding them sees the restored state. The selection is cleared because the restored
    /// tree may not contain the old ids. A null result leaves the state as it was.
    /// </summary>
    private void RestoreBlocksSnapshot(string json)
    {
        var snap = JsonSerializer.Deserialize<BlocksSnapshot>(json);
        if (snap == null) return;
        _blocks.Clear();
        _blocks.AddRange(snap.Blocks);
        _elseAdded.Clear();
        foreach (var id in snap.ElseAdded) _elseAdded.Add(id);
        _selectedIds.Clear();
        RebuildAndNotify();
    }

    private void UpdateBlocksUndoRedoButtons()
    {
        var canU = CanUndoBlocks; var canR = CanRedoBlocks;
        // A disabled button is dimmed to 0.35 opacity.
        BlocksUndoBtn.Opacity    = canU ? 1 : 0.35; BlocksUndoBtn.IsEnabled = canU;
        BlocksRedoBtn.Opacity    = canR ? 1 : 0.35; BlocksRedoBtn.IsEnabled = canR;
    }

    // ── Delete selected block ─────────────────────────────────────────────
    private void DeleteSelectedBlock()
    {
        // Loops over a copy of the selection. An "_else" id clears that parent's else children and
        // removes the parent from _elseAdded, but keeps the parent itself. "_elseif" ids are
        // skipped, and every other found block is removed. For example, {"x_else", "y"} empties
        // x's else branch and deletes y.
        if (_selectedIds.Count == 0) return;
        PushBlocksUndoSnapshot();
        foreach (var id in _selectedIds.ToList())
        {
            if (id.EndsWith("_else"))
            {
                var parentId = id[..^"_else".Length];
                var parent = AllBlocks(_blocks).FirstOrDefault(b => b.Id == parentId);
                if (parent != null) { _elseAdded.Remove(parent.Id); parent.ElseChildren.Clear(); }
                continue;
            }
            if (id.EndsWith("_elseif")) continue;
            var block = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
            if (block != null) RemoveBlock(block);
        }
        _selectedIds.Clear();
        RebuildAndNotify();
        PlayDeleteSound();
    }
}
