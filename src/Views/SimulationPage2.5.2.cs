/*
 * Builds the editor rows for LCD font and cursor blocks, a variable chooser, nested child-block
 * containers, and the selection and copy/paste wiring that every block shell shares. Editors write
 * straight into their CodeBlock and call NotifyCodeModified, while paste is a structural change
 * that takes an undo snapshot and calls RebuildAndNotify. BlockShell and SelectableBorder register
 * their borders in _shellBorders and _selectBorders by block id. SelectId and SelectOnly then
 * change _selectedIds and restyle only the affected borders through RefreshSelectionBorders, with
 * no full rebuild. The context menu is refilled on each right-tap, so Paste appears only while
 * _clipboardBlock holds a block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.ViewModels;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    /// <summary>
    /// Builds a row that steps LcdFontSize by 2 and picks the text colour from six swatches. Each
    /// change updates the block at once and notifies.
    /// </summary>
    private View MakeLcdSetFontBlock(CodeBlock block) {
        var border = BlockShell("#051A0A", block);
        // The size is shown with no decimals, and both button handlers refresh this label after
        // they change the value.
        var sizeLabel = new Label() { Text = $"{block.LcdFontSize:0}", TextColor = Color.FromArgb("#22C55E"), FontSize = 13, FontAttributes = FontAttributes.Bold };
        sizeLabel.MinimumWidthRequest = 30;
        sizeLabel.HorizontalTextAlignment = TextAlignment.Center;
        sizeLabel.VerticalOptions = LayoutOptions.Center;

        var decBtn = new Button { Text = "A−" };
        decBtn.BackgroundColor   = Color.FromArgb("#0A2A14");
        decBtn.TextColor         = Colors.White;
        decBtn.FontSize          = 10;
        decBtn.CornerRadius      = 5;
        decBtn.Padding           = new Thickness(6, 2);
        decBtn.HeightRequest     = 28;
        decBtn.Clicked += (_, _) => {
            // The size is clamped at 6, so 7 becomes max(6, 5) = 6, and 6 stays 6.
            block.LcdFontSize = Math.Max(6, block.LcdFontSize - 2);
            sizeLabel.Text    = $"{block.LcdFontSize:0}";
            NotifyCodeModified();
        };
        var incBtn = new Button { Text = "A+" };
        incBtn.BackgroundColor   = Color.FromArgb("#0A2A14");
        incBtn.TextColor         = Colors.White;
        incBtn.FontSize          = 10;
        incBtn.CornerRadius      = 5;
        incBtn.Padding           = new Thickness(6, 2);
        incBtn.HeightRequest     = 28;
        incBtn.Clicked += (_, _) => {
            // The size is clamped at 48, so 47 becomes min(48, 49) = 48.
            block.LcdFontSize = Math.Min(48, block.LcdFontSize + 2);
            sizeLabel.Text    = $"{block.LcdFontSize:0}";
            NotifyCodeModified();
        };

        // Each entry pairs a hex colour with a display name, and the loop below uses only the hex
        // part.
        var LcdColors = new[] { ("#44EE44","أخضر"), ("#FFFFFF","أبيض"),
                                  ("#FFFF00","أصفر"), ("#00FFFF","سماوي"),
                                  ("#FF8800","برتقالي"), ("#FF4444","أحمر") };

        var colorRow = new HorizontalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        foreach (var (col, _) in LcdColors)
        {
            var swatch = col;
            // The white border marks the current colour. It is an exact string comparison with
            // LcdFontColor, so a stored value with different letter case marks no swatch.
            var swatchBtn = new Button
            {
                BackgroundColor   = Color.FromArgb(col),
                WidthRequest      = 18, HeightRequest = 18,
                CornerRadius      = 9, Padding = Thickness.Zero,
                BorderColor       = block.LcdFontColor == col ? Colors.White : Colors.Transparent,
                BorderWidth       = 1.5,
            };
            swatchBtn.Clicked += (_, _) => {
                block.LcdFontColor = swatch;
                // Every swatch in the row is re-marked by comparing its parsed background with the
                // clicked colour. Only the matching swatch keeps the white border, while the block
                // value is the hex string itself.
                foreach (var child in colorRow.Children.OfType<Button>())
                    child.BorderColor = Equals(child.BackgroundColor, Color.FromArgb(swatch))
                        ? Colors.White : Colors.Transparent;
                NotifyCodeModified();
            };
            colorRow.Add(swatchBtn);
        }

        // Column 5 is an 8-unit gap before the swatches, and column 7 is a star filler that pushes
        // the delete button to the right edge in column 8.
        var grid = new Grid()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(4),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(8),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(30),
            },
            ColumnSpacing = 4,
        };
        grid.Add(AccentBar("#22C55E"), 0, 0);
        grid.Add(Lbl("🖥 font", "#22C55E", true), 1, 0);
        grid.Add(decBtn, 2, 0);
        grid.Add(sizeLabel, 3, 0);
        grid.Add(incBtn, 4, 0);
        grid.Add(colorRow, 6, 0);
        grid.Add(DeleteBtn(block), 8, 0);
        border.Content = grid;
        return border;
    }

    /// <summary>
    /// Builds a cursor(row, col) row with pickers for rows R0–R3 and columns C0–C19.
    /// </summary>
    private View MakeLcdSetCursorBlock(CodeBlock block) {
        var border = BlockShell("#051A0A", block);
        var rowPicker = new Picker { TextColor = Colors.White, BackgroundColor = Color.FromArgb("#0D2A18"), FontSize = BlkFont, WidthRequest = 68, HeightRequest = BlkBtn };
        for (int i = 0; i < 4; i++) rowPicker.Items.Add($"R{i}");
        // The clamp applies only to the display. A stored LcdRow of 5 shows as R3, but the block
        // keeps 5 until the user picks a value, because the handler is attached after this
        // assignment.
        rowPicker.SelectedIndex = Math.Clamp(block.LcdRow, 0, 3);
        // SelectedIndex can be -1 when nothing is selected, so only a real choice is written back.
        rowPicker.SelectedIndexChanged += (_, _) => { if (rowPicker.SelectedIndex >= 0) { block.LcdRow = rowPicker.SelectedIndex; NotifyCodeModified(); } };
        var colPicker = new Picker { TextColor = Colors.White, BackgroundColor = Color.FromArgb("#0D2A18"), FontSize = BlkFont, WidthRequest = 72, HeightRequest = BlkBtn };
        for (int i = 0; i < 20; i++) colPicker.Items.Add($"C{i}");
        // The same display-only clamp applies here with 20 columns, so LcdCol 25 shows as C19.
        colPicker.SelectedIndex = Math.Clamp(block.LcdCol, 0, 19);
        colPicker.SelectedIndexChanged += (_, _) => { if (colPicker.SelectedIndex >= 0) { block.LcdCol = colPicker.SelectedIndex; NotifyCodeModified(); } };

        var grid = new Grid()
        {
            ColumnDefinitions = { new ColumnDefinition(4), new ColumnDefinition(GridLength.Auto),
                                   new ColumnDefinition(68), new ColumnDefinition(GridLength.Auto),
                                   new ColumnDefinition(72), new ColumnDefinition(GridLength.Auto),
                                   new ColumnDefinition(GridLength.Star), new ColumnDefinition(30) },
            ColumnSpacing = 3,
        };
        grid.Add(AccentBar("#22C55E"), 0, 0);
        grid.Add(Lbl("📍 cursor(", "#22C55E", true), 1, 0);
        grid.Add(rowPicker, 2, 0);
        grid.Add(Lbl(",", "#AAAAAA", false), 3, 0);
        grid.Add(colPicker, 4, 0);
        grid.Add(Lbl(")"), 5, 0);
        grid.Add(DeleteBtn(block), 7, 0);
        border.Content = grid;
        return border;
    }

    // ---------------------------------------------------------------
    // VARIABLE DROPDOWN / FREE TEXT
    // ---------------------------------------------------------------

    private View MakeVariablePicker(CodeBlock block,
        System.Func<CodeBlock, string?> getter,
        System.Action<CodeBlock, string> setter) {
        // Returns one of two editors. A free-text Entry is used when no variables are defined, and
        // a Picker limited to the defined names is used otherwise.
        var allVars = GetDefinedVariableNames().ToList();
        if (allVars.Count == 0)
        {
            // A null stored name shows and stores as "myVar".
            var entry = new Entry
            {
                Text = getter(block) ?? "myVar",
                TextColor = Colors.White,
                BackgroundColor = Color.FromArgb("#0A2A14"),
                FontSize = 11, WidthRequest = 90,
                Placeholder = "varName", PlaceholderColor = Theme.SilkscreenFaint,
            };
            // Every keystroke writes the new text into the block and notifies.
            entry.TextChanged += (_, e) => { setter(block, e.NewTextValue ?? "myVar"); NotifyCodeModified(); };
            return entry;
        }
        var picker = new Picker
        {
            TextColor       = Colors.White,
            BackgroundColor = Colors.Transparent,
            FontSize        = 11,
            WidthRequest    = 90,
        };
        foreach (var name in allVars)
            picker.Items.Add(name);

        var current = getter(block);
        // If the stored name is null or no longer defined, the picker falls back to the first name
        // and writes it into the block. Building this view therefore changes the block without
        // calling NotifyCodeModified.
        if (current != null && allVars.Contains(current))
            picker.SelectedIndex = allVars.IndexOf(current);
        else
        {
            picker.SelectedIndex = 0;
            setter(block, allVars[0]);
        }

        picker.SelectedIndexChanged += (_, _) =>
        {
            // Only valid indices are written, so a cleared selection of -1 leaves the block
            // unchanged.
            if (picker.SelectedIndex >= 0 && picker.SelectedIndex < allVars.Count)
            {
                setter(block, allVars[picker.SelectedIndex]);
                NotifyCodeModified();
            }
        };
        return picker;
    }

    // ---------------------------------------------------------------
    // ADD INSIDE PANEL  (reusable for any list of child blocks)
    // ---------------------------------------------------------------

    private View BuildChildrenContainer(CodeBlock parentBlock, string accentColor)
        => BuildChildrenContainer(parentBlock.Children, accentColor);

    /// <summary>
    /// Lays out a child list in Order sequence rather than list position, followed by an "Add
    /// inside" button that adds blocks into that same list.
    /// </summary>
    private View BuildChildrenContainer(List<CodeBlock> childList, string accentColor) {
        var container = new VerticalStackLayout
        {
            Spacing = 4,
            Margin = new Thickness(BlkBtnFnt, 0, 0, 0),
        };

        // The container is keyed by the list instance, so building the same list again replaces
        // the earlier entry.
        _childContainerViews[childList] = container;

        foreach (var child in childList.OrderBy(c => c.Order))
            container.Children.Add(WrapWithDragDrop(MakeBlockRow(child), child));

        var addBtn = new Button { Text = "+  Add inside" };
        addBtn.BackgroundColor  = Colors.Transparent;
        addBtn.TextColor        = Color.FromArgb(accentColor);
        addBtn.FontSize         = 11;
        addBtn.CornerRadius     = 6;
        addBtn.HeightRequest    = 30;
        addBtn.BorderColor      = Theme.TraceLine;
        addBtn.BorderWidth      = 1;
        addBtn.Padding          = new Thickness(8, 0);
        // The add panel receives the list itself, so new blocks go into this nested list and not
        // the root.
        addBtn.Clicked += (_, _) => ShowAddBlockPanel(childList, -1);
        container.Children.Add(addBtn);
        return container;
    }

    // ---------------------------------------------------------------
    // SELECTION MODEL
    // ---------------------------------------------------------------

    private void SelectId(string id) {
        // Snapshots the old selection so RefreshSelectionBorders can clear the borders of ids that
        // are no longer selected.
        var prev = _selectedIds.ToHashSet();
        if (IsCtrlHeld())
        {
            // With Ctrl held the click toggles the id: Add returns false when the id is already
            // present, and the id is then removed.
            if (!_selectedIds.Add(id)) _selectedIds.Remove(id);
        }
        else
        {
            _selectedIds.Clear();
            _selectedIds.Add(id);
        }
        RefreshSelectionBorders(prev);
    }

    private bool IsCtrlHeld() {
        // Reads the live Control key state through the WinUI input API at the moment of the tap,
        // and caches the result in _ctrlDown.
        var state = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control);
        _ctrlDown = state.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        return _ctrlDown;
    }

    /// <summary>
    /// Replaces the selection without checking Ctrl. A right-tap uses it so the menu always acts on
    /// a single block.
    /// </summary>
    private void SelectOnly(string id) {
        var prev = _selectedIds.ToHashSet();
        _selectedIds.Clear();
        _selectedIds.Add(id);
        RefreshSelectionBorders(prev);
    }

    private void RefreshSelectionBorders(HashSet<string> prev) {
        // Only ids whose state may have changed are restyled. If prev is {a} and the new set is
        // {b}, then a loses its highlight and b gains it.
        foreach (var id in prev.Union(_selectedIds))
        {
            bool sel = _selectedIds.Contains(id);
            // Ids with no registered border are skipped.
            if (_shellBorders.TryGetValue(id, out var sh))
            {
                sh.StrokeThickness = sel ? 2 : 0;
                sh.Stroke = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent;
            }
            if (_selectBorders.TryGetValue(id, out var rb))
            {
                rb.StrokeThickness = sel ? 1.5 : 0;
                rb.Stroke = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent;
                rb.BackgroundColor = sel ? Color.FromArgb("#0D1A2E") : Colors.Transparent;
            }
        }
    }

    // ---------------------------------------------------------------
    // BLOCK SHELL + WIRING
    // ---------------------------------------------------------------

    private Border BlockShell(string bgColor, CodeBlock? block = null) {
        // The stroke starts from the current selection, so a rebuilt view keeps its highlight.
        bool sel = block != null && _selectedIds.Contains(block.Id);
        var border = new Border
        {
            Padding         = new Thickness(10, 8),
            StrokeThickness = sel ? 2 : 0,
            Stroke          = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent,
            BackgroundColor = Color.FromArgb(bgColor),
        };
        border.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
        { CornerRadius = new CornerRadius(8) };
        if (block != null)
        {
            // A later shell for the same id overwrites this entry, so selection styling follows
            // the most recently built border.
            _shellBorders[block.Id] = border;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => SelectId(block.Id);
            border.GestureRecognizers.Add(tap);
            AttachContextMenu(border, block.Id);
        }
        return border;
    }

    /// <summary>
    /// Wraps an inline piece in a lighter highlight, with a 1.5 stroke and a tinted background. It
    /// registers in _selectBorders so selection changes can restyle it.
    /// </summary>
    private Border SelectableBorder(string id, View content) {
        bool sel = _selectedIds.Contains(id);
        var border = new Border
        {
            Padding         = new Thickness(2, 1),
            StrokeThickness = sel ? 1.5 : 0,
            Stroke          = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent,
            BackgroundColor = sel ? Color.FromArgb("#0D1A2E") : Colors.Transparent,
        };
        border.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
        { CornerRadius = new CornerRadius(5) };
        border.Content = content;
        _selectBorders[id] = border;
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => SelectId(id);
        border.GestureRecognizers.Add(tap);
        AttachContextMenu(border, id);
        return border;
    }

    // ---------------------------------------------------------------
    // RIGHT-CLICK CONTEXT MENU  (Copy / Paste)
    // ---------------------------------------------------------------

    private void AttachContextMenu(View view, string id) {
        // The copy and paste items are created once per view, and the menu contents are rebuilt on
        // each right-tap.
        var menu = new MenuFlyout();
        var copyItem = new MenuFlyoutItem { Text = "⎘  نسخ  (Ctrl+C)" };
        var pasteItem = new MenuFlyoutItem { Text = "📋  لصق  (Ctrl+V)" };
        copyItem.Clicked += (_, _) => {
            if (id.EndsWith("_else"))
                return; // companion of an if-block — copying the companion alone is meaningless
            // The id is looked up across the whole nested tree, not only the root list.
            var block = AllBlocks(_blocks).FirstOrDefault(d => d.Id == id);
            if (block == null) return;
            _clipboardBlock = DeepCopy(block);
            _selectedIds.Clear();
            _selectedIds.Add(id);
            RebuildCodeUI();   // flash highlight on copied block
        };
        pasteItem.Clicked += (_, _) => {
            if (_clipboardBlock == null) return;
            // The snapshot is taken before any change, so undo restores the tree as it was before
            // the paste.
            PushBlocksUndoSnapshot();

            // A fresh DeepCopy is made on every paste, so the clipboard block itself is never
            // inserted and can be pasted again.
            var clone = DeepCopy(_clipboardBlock);
            // Determine target container: as a child of id, or root list
            var target = _blocks;
            if (id.EndsWith("_else"))
            {
                // id is the companion of a container block — paste as Else branch
                var parentId = id[..^"_else".Length];
                var parent = AllBlocks(_blocks).FirstOrDefault(e => e.Id == parentId);
                if (parent != null)
                    target = parent.ElseChildren;
            }
            else
            {
                var t = AllBlocks(_blocks).FirstOrDefault(d => d.Id == id);
                // A missing target or a non-container target falls back to the root list.
                if (t != null && IsContainerBlock(t))
                    target = t.Children;
            }
            // Setting Order to the current count puts the clone last: with three children it gets
            // Order 3.
            clone.Order = target.Count;
            target.Add(clone);

            _selectedIds.Clear();
            _selectedIds.Add(clone.Id);
            RebuildAndNotify();   // paste is a structural change
            PlayBlockActionSound();
        };
        FlyoutBase.SetContextFlyout(view, menu);
        // The native WinUI element exists only once a handler is attached, so the right-tap hook
        // is added when the handler changes.
        view.HandlerChanged += (_, _) =>
        {
            if (view.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement fe)
                fe.RightTapped += (_, e) => {
                    // Marking the event handled stops it from reaching the borders of enclosing
                    // blocks, so the innermost block is the one selected.
                    e.Handled = true;
                    SelectOnly(id);
                    // The menu is refilled before it opens, so Paste is listed only while the
                    // clipboard holds a block.
                    menu.Clear();
                    menu.Add(copyItem);
                    if (_clipboardBlock != null) menu.Add(pasteItem);
                };
        };
    }

    // ---------------------------------------------------------------
    // SHARED SMALL HELPERS
    // ---------------------------------------------------------------

    private static BoxView AccentBar(string color) => new BoxView
    {
        Color           = Color.FromArgb(color),
        CornerRadius    = (CornerRadius)2,
        VerticalOptions = LayoutOptions.Fill,
    };

    /// <summary>
    /// The label uses the default silkscreen colour with block font size, centred vertically.
    /// </summary>
    private static Label Lbl(string t) => new Label
    {
        Text              = t,
        TextColor         = Theme.Silkscreen,
        FontSize          = BlkFont,
        VerticalOptions   = LayoutOptions.Center,
    };

}
