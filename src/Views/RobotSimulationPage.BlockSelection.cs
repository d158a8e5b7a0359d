using CylaRex.Services;
using CylaRex.Engine;
using CylaRex.Helpers;
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    // ═══════════════════════════════════════════════════════════════════════
    // BLOCK VIEWS
    // ═══════════════════════════════════════════════════════════════════════

    // ── CHANGE VARIABLE ──────────────────────────────────────────────────
    View MakeChangeVariableBlock(CodeBlock block)
    {
        var bd = BlockShell("#1A1028", block);

        var nameBg = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#2A1840"),
            StrokeThickness = 0,
            WidthRequest    = 90,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 }
        };
        var nameE = new Entry
        {
            Text              = block.VariableName,
            TextColor         = Colors.White,
            FontSize          = 11,
            Placeholder       = "name",
            PlaceholderColor  = Theme.SilkscreenFaint,
            BackgroundColor   = Colors.Transparent
        };
        nameE.TextChanged += (_, e) =>
        {
            // A null text becomes "myVar"; an empty string is stored as is.
            block.VariableName = e.NewTextValue ?? "myVar";
            // Variable pickers elsewhere list names, so they are refilled on each keystroke to
            // show the renamed variable.
            RefillVariablePickers();
            NotifyCodeModified();
        };
        nameBg.Content = nameE;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = new GridLength(4) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(90) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(70) },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = new GridLength(30) }
            },
            ColumnSpacing = 5
        };
        grid.Add(AccentBar("#BB86FC"),            0);
        grid.Add(Lbl("➕ change", "#BB86FC", true), 1);
        grid.Add(nameBg,                          2);
        grid.Add(Lbl("by"),                       3);
        grid.Add(NumberEntry(block.VariableValue,
            v => block.VariableValue = v,
            "#2A1840"),                           4);
        grid.Add(DeleteBtn(block),                6);

        bd.Content = grid;
        return bd;
    }

    // ── DEFINE FUNCTION ───────────────────────────────────────────────────
    View MakeDefineFunctionBlock(CodeBlock block)
    {
        var bd = BlockShell("#0A1E1A", block);

        var nameBg = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#0A2A24"),
            StrokeThickness = 0,
            WidthRequest    = 110,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 }
        };
        var nameE = new Entry
        {
            Text             = block.FunctionName,
            TextColor        = Colors.White,
            FontSize         = 11,
            Placeholder      = "name",
            PlaceholderColor = Theme.SilkscreenFaint,
            BackgroundColor  = Colors.Transparent
        };
        nameE.TextChanged += (_, e) =>
        {
            // A null text becomes "myFunc"; an empty string is stored as is.
            block.FunctionName = e.NewTextValue ?? "myFunc";
            NotifyCodeModified();
        };
        nameBg.Content = nameE;

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = new GridLength(4) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(110) },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = new GridLength(30) }
            },
            ColumnSpacing = 6
        };
        headerGrid.Add(AccentBar("#00BFA5"),               0);
        headerGrid.Add(Lbl("🧩 function", "#00BFA5", true), 1);
        headerGrid.Add(nameBg,                             2);
        headerGrid.Add(DeleteBtn(block),                   4);

        var outer = new VerticalStackLayout { Spacing = 6 };
        outer.Children.Add(headerGrid);
        outer.Children.Add(BuildChildrenContainer(block, "#00BFA5"));

        bd.Content = outer;
        return bd;
    }

    // ── CALL FUNCTION ─────────────────────────────────────────────────────
    View MakeCallFunctionBlock(CodeBlock block)
    {
        var bd = BlockShell("#0A1E1A", block);

        var nameBg = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#0A2A24"),
            StrokeThickness = 0,
            WidthRequest    = 110,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 }
        };
        var nameE = new Entry
        {
            Text             = block.FunctionName,
            TextColor        = Colors.White,
            FontSize         = 11,
            Placeholder      = "name",
            PlaceholderColor = Theme.SilkscreenFaint,
            BackgroundColor  = Colors.Transparent
        };
        nameE.TextChanged += (_, e) =>
        {
            block.FunctionName = e.NewTextValue ?? "myFunc";
            NotifyCodeModified();
        };
        nameBg.Content = nameE;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = new GridLength(4) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(110) },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = new GridLength(30) }
            },
            ColumnSpacing = 6
        };
        grid.Add(AccentBar("#00BFA5"),               0);
        grid.Add(Lbl("📞 call", "#00BFA5", true),    1);
        grid.Add(nameBg,                             2);
        grid.Add(DeleteBtn(block),                   4);

        bd.Content = grid;
        return bd;
    }

    // ═══════════════════════════════════════════════════════════════════════
    // BUILD CHILDREN CONTAINER + ADD BUTTON
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>Convenience overload: takes a CodeBlock and delegates to the List overload.</summary>
    View BuildChildrenContainer(CodeBlock parentBlock, string accentColor)
        => BuildChildrenContainer(parentBlock.Children, accentColor);

    /// <summary>Universal overload: builds the vertical container for any List&lt;CodeBlock&gt;.</summary>
    View BuildChildrenContainer(List<CodeBlock> childList, string accentColor)
    {
        var container = new VerticalStackLayout
        {
            Spacing = 4,
            Margin  = new Thickness(BlkBtnFnt, 0, 0, 0)
        };
        // Registered per list instance, so rebuilding the same list replaces its earlier
        // container; DeleteBtn searches these containers to remove a wrapper without a full
        // rebuild.
        _childContainerViews[childList] = container;

        // Children are drawn by their Order value, not by list position, so the displayed sequence
        // depends on Order being kept in step when blocks are added.
        foreach (var child in childList.OrderBy(c => c.Order))
            container.Children.Add(WrapWithDragDrop(MakeBlockRow(child), child));

        var addBtn = new Button
        {
            Text            = "+  Add inside",
            BackgroundColor = Colors.Transparent,
            TextColor       = Color.FromArgb(accentColor),
            FontSize        = 11,
            CornerRadius    = 6,
            HeightRequest   = 30,
            BorderColor     = Theme.TraceLine,
            BorderWidth     = 1,
            Padding         = new Thickness(8, 0)
        };
        // An index of -1 is passed to the add panel with this exact list, so new blocks land
        // inside this parent rather than at the top level.
        addBtn.Clicked += (_, _) => ShowAddBlockPanel(childList, -1);
        container.Children.Add(addBtn);

        return container;
    }

    // ═══════════════════════════════════════════════════════════════════════
    // SELECTION HELPERS
    // ═══════════════════════════════════════════════════════════════════════
    void SelectId(string id)
    {
        // The selection is snapshotted first so the union below covers ids that were just
        // deselected as well as newly selected ones; only those borders are restyled, not every
        // block.
        var previously = new HashSet<string>(_selectedIds);

        // With Ctrl held, a tap toggles: HashSet.Add returns false when the id is already present,
        // and that id is then removed.
        if (_ctrlDown)
            { if (!_selectedIds.Add(id)) _selectedIds.Remove(id); }
        else
        {
            _selectedIds.Clear();
            _selectedIds.Add(id);
        }

        foreach (var changedId in previously.Union(_selectedIds))
        {
            var sel = _selectedIds.Contains(changedId);

            // An id may have a shell border, a selectable border, both or neither, so each lookup
            // is tried independently and missing entries are skipped.
            if (_shellBorders.TryGetValue(changedId, out var shell))
            {
                shell.StrokeThickness = sel ? 2 : 0;
                shell.Stroke          = sel
                    ? Color.FromArgb("#58A6FF")
                    : Colors.Transparent;
            }

            if (_selectBorders.TryGetValue(changedId, out var wrap))
            {
                wrap.StrokeThickness     = sel ? 1.5 : 0;
                wrap.Stroke              = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent;
                wrap.BackgroundColor     = sel ? Color.FromArgb("#0D1A2E") : Colors.Transparent;
            }
        }
    }

    Border BlockShell(string bgColor, CodeBlock? block = null)
    {
        // Selection styling is applied at creation as well, because a rebuild creates new borders
        // and the selection must survive it.
        bool isSel = block != null && _selectedIds.Contains(block.Id);
        var bd = new Border
        {
            Padding         = new Thickness(10, 8),
            StrokeThickness = isSel ? 2 : 0,
            Stroke          = isSel ? Color.FromArgb("#58A6FF") : Colors.Transparent,
            BackgroundColor = Color.FromArgb(bgColor),
            StrokeShape     = new RoundRectangle { CornerRadius = new CornerRadius(8) }
        };
        if (block != null)
        {
            // Keyed by block id and overwritten on every rebuild, so SelectId always restyles the
            // most recent border for that id.
            _shellBorders[block.Id] = bd;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => SelectId(block.Id);
            bd.GestureRecognizers.Add(tap);
            AttachContextMenu(bd, block.Id);
        }
        return bd;
    }

    Border SelectableBorder(string id, View content)
    {
        bool isSel = _selectedIds.Contains(id);
        var bd = new Border
        {
            Padding         = new Thickness(2, 1),
            StrokeThickness = isSel ? 1.5 : 0,
            Stroke          = isSel ? Color.FromArgb("#58A6FF") : Colors.Transparent,
            BackgroundColor = isSel ? Color.FromArgb("#0D1A2E") : Colors.Transparent,
            StrokeShape     = new RoundRectangle { CornerRadius = new CornerRadius(5) },
            Content         = content
        };
        // Same overwrite rule as the shell borders: the latest border built for an id is the one
        // SelectId updates.
        _selectBorders[id] = bd;
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => SelectId(id);
        bd.GestureRecognizers.Add(tap);
        AttachContextMenu(bd, id);
        return bd;
    }

    void AttachContextMenu(View view, string id)
    {
        var copyItem = new MenuFlyoutItem { Text = "⎘  نسخ  (Ctrl+C)" };
        var pasteItem = new MenuFlyoutItem { Text = "📋  لصق  (Ctrl+V)" };

        copyItem.Clicked += (_, _) =>
        {
            // Ids ending in "_else" name an else section rather than a real block, so there is
            // nothing to copy from them.
            if (id.EndsWith("_else")) return;
            var b = AllBlocks(_blocks).FirstOrDefault(c => c.Id == id);
            if (b == null) return;
            // A deep copy is stored so later edits to the original block do not change what gets
            // pasted.
            _clipboardBlock = DeepCopy(b);
            _selectedIds.Clear(); _selectedIds.Add(id);
            RebuildCodeUI();
        };

        pasteItem.Clicked += (_, _) =>
        {
            if (_clipboardBlock == null) return;
            // Copied again on each paste so repeated pastes never share one instance inside the
            // tree.
            var copy = DeepCopy(_clipboardBlock);
            List<CodeBlock> dest;
            if (id.EndsWith("_else"))
            {
                // Stripping the five-character "_else" suffix gives the parent block id; for
                // example "abc_else" becomes "abc". If that parent is not found, the paste falls
                // back to the top-level list.
                var parent = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id[..^5]);
                dest = parent != null ? parent.ElseChildren : _blocks;
            }
            else
            {
                var targetBlock = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
                // Pasting onto a container block puts the copy inside it; any other block, or an
                // id that is not found, sends the copy to the top level.
                dest = (targetBlock != null && IsContainerBlock(targetBlock)) ? targetBlock.Children : _blocks;
            }
            // Order is set to the current count so the copy sorts last; for example, with 3
            // existing entries the copy gets Order 3.
            copy.Order = dest.Count;
            dest.Add(copy);
            _selectedIds.Clear(); _selectedIds.Add(copy.Id);
            RebuildAndNotify();
            PlaySnapSound();
        };

        var menu = new Microsoft.Maui.Controls.MenuFlyout();
        // The flyout starts empty and is filled on each right tap, so the paste item appears only
        // while the clipboard holds a block.
        FlyoutBase.SetContextFlyout(view, menu);

#if WINDOWS
        // The WinUI element exists only once a handler is attached, so the right-tap hook has to
        // wait for HandlerChanged.
        view.HandlerChanged += (_, _) =>
        {
            var pv = view.Handler?.PlatformView as Microsoft.UI.Xaml.FrameworkElement;
            if (pv == null) return;
            pv.RightTapped += (_, e) =>
            {
                // Marking the event handled keeps nested blocks from also reacting to the same
                // right tap and overwriting this selection.
                e.Handled = true;
                // The selection set is changed here without restyling borders; the copy and paste
                // actions rebuild the UI afterwards.
                _selectedIds.Clear(); _selectedIds.Add(id);
                menu.Clear();
                menu.Add(copyItem);
                if (_clipboardBlock != null) menu.Add(pasteItem);
            };
        };
#endif
    }

    // ═══════════════════════════════════════════════════════════════════════
    // SHARED UI HELPERS
    // ═══════════════════════════════════════════════════════════════════════
    static BoxView AccentBar(string color) => new()
    {
        Color = Color.FromArgb(color), CornerRadius = 2,
        VerticalOptions = LayoutOptions.Fill
    };

    static Label Lbl(string t) => new()
    {
        Text = t, TextColor = Theme.Silkscreen,
        FontSize = BlkFont, VerticalOptions = LayoutOptions.Center
    };
    static Label Lbl(string t, string color, bool bold) => new()
    {
        Text = t, TextColor = Color.FromArgb(color), FontSize = BlkFont,
        FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
        VerticalOptions = LayoutOptions.Center
    };

    /// <summary>Base-style delete button (no event wired — caller must attach one).</summary>
    Button DeleteButtonShell() => new Button
    {
        Text            = "✕",
        TextColor       = Color.FromArgb("#F85149"),
        BackgroundColor = Color.FromArgb("#2A1215"),
        FontSize        = BlkBtnFnt,
        WidthRequest    = BlkBtn,
        HeightRequest   = BlkBtn,
        Padding         = 0,
        CornerRadius    = 6
    };

    /// <summary>Delete button that removes the block and rebuilds. Also removes the Border wrapper from the parent.</summary>
    Button DeleteBtn(CodeBlock block)
    {
        var b = DeleteButtonShell();
        b.Clicked += (_, _) =>
        {
            _selectedIds.Remove(block.Id);
            RemoveBlock(block);
            // Removing the wrapper view directly avoids rebuilding the whole UI; the lookup tables
            // are cleaned so stale borders are not restyled later.
            if (_wrapperViews.TryGetValue(block.Id, out var wrapper))
            {
                _wrapperViews.Remove(block.Id);
                _shellBorders.Remove(block.Id);
                // A top-level wrapper sits in DynamicBlocks; a nested one sits in one of the
                // registered child containers searched below.
                if (DynamicBlocks.Children.Contains(wrapper))
                {
                    DynamicBlocks.Children.Remove(wrapper);
                    NotifyCodeModified();
                    return;
                }
                // Search in child container views (for dropped blocks embedded inside IF/Loop/etc.)
                foreach (var kv in _childContainerViews)
                {
                    if (kv.Value.Children.Contains(wrapper))
                    {
                        kv.Value.Children.Remove(wrapper);
                        NotifyCodeModified();
                        return;
                    }
                }
            }
            // Fallback: rebuild whole UI
            RebuildAndNotify();
        };
        return b;
    }

    void OnClearBlocks(object s, EventArgs e)
    {
        // Setup blocks are kept; every other top-level block is removed, and nested blocks go with
        // their parents.
        _blocks.RemoveAll(b => b.BlockType != CodeBlockType.WhenRun);
        // Else-state and selection are cleared too, so no else section or selected id is left
        // pointing at a removed block.
        _elseAdded.Clear();
        _selectedIds.Clear();
        RebuildAndNotify();
    }

    void OnCopyBlock(object? s, EventArgs e) => CopySelectedBlock();
    void OnPasteBlock(object? s, EventArgs e) => PasteBlock();
    void OnDeleteSelectedBlock(object? s, EventArgs e) => DeleteSelectedBlock();
}
