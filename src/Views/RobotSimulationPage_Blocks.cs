using CylaRex.Engine;
using CylaRex.Helpers;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    private Microsoft.Maui.Controls.View MakeChangeVariableBlock(CodeBlock block)
    {
        var shell = BlockShell("#1A1028", block);

        var varPicker = new Border
        {
            Padding           = new Thickness(4,0),
            BackgroundColor   = Color.FromArgb("#2A1840"),
            StrokeThickness   = 0,
            WidthRequest      = 90,
        };
        varPicker.StrokeShape = new RoundRectangle { CornerRadius = 6 };
        var entry = new Entry
        {
            Text=block.VariableName, TextColor=Colors.White, FontSize=11,
            Placeholder="name", PlaceholderColor=Theme.SilkscreenFaint,
            BackgroundColor=Colors.Transparent,
        };
        entry.TextChanged += (_, e) =>
        {
            block.VariableName = e.NewTextValue ?? "myVar";
            RefillVariablePickers();
            NotifyCodeModified();
        };
        varPicker.Content = entry;

        var fourGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width=4 },
                new ColumnDefinition { Width=GridLength.Auto },
                new ColumnDefinition { Width=90 },
                new ColumnDefinition { Width=GridLength.Auto },
                new ColumnDefinition { Width=70 },
                new ColumnDefinition { Width=GridLength.Star },
                new ColumnDefinition { Width=30 },
            },
            ColumnSpacing=5,
        };
        fourGrid.Add(AccentBar("#BB86FC"), 0, 0);
        fourGrid.Add(Lbl("➕ change", "#BB86FC", true), 1, 0);
        fourGrid.Add(varPicker, 2, 0);
        fourGrid.Add(Lbl("by"), 3, 0);
        fourGrid.Add(NumberEntry(block.VariableValue, v => block.VariableValue=v, "#2A1840"), 4, 0);
        fourGrid.Add(DeleteBtn(block), 6, 0);
        shell.Content = fourGrid;

        return shell;
    }

    // ── Define Function ───────────────────────────────────────
    private Microsoft.Maui.Controls.View MakeDefineFunctionBlock(CodeBlock block)
    {
        var shell = BlockShell("#0A1E1A", block);
        var container = new VerticalStackLayout { Spacing = 6 };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width=4 },
                new ColumnDefinition { Width=GridLength.Auto },
                new ColumnDefinition { Width=110 },
                new ColumnDefinition { Width=GridLength.Star },
                new ColumnDefinition { Width=30 },
            },
            ColumnSpacing=6,
        };

        var namePicker = new Border
        {
            Padding           = new Thickness(4,0),
            BackgroundColor   = Color.FromArgb("#0A2A24"),
            StrokeThickness   = 0,
            WidthRequest      = 110,
        };
        namePicker.StrokeShape = new RoundRectangle { CornerRadius = 6 };

        var nameEntry = new Entry
        {
            Text=block.FunctionName, TextColor=Colors.White, FontSize=11,
            Placeholder="name", PlaceholderColor=Theme.SilkscreenFaint,
            BackgroundColor=Colors.Transparent,
        };
        nameEntry.TextChanged += (_, e) =>
        {
            block.FunctionName = e.NewTextValue ?? "myFunc";
            NotifyCodeModified();
        };
        namePicker.Content = nameEntry;

        header.Add(AccentBar("#00BFA5"), 0, 0);
        header.Add(Lbl("🧩 function", "#00BFA5", true), 1, 0);
        header.Add(namePicker, 2, 0);
        header.Add(DeleteBtn(block), 4, 0);
        container.Children.Add(header);
        container.Children.Add(BuildChildrenContainer(block, "#00BFA5"));
        shell.Content = container;
        return shell;
    }
    private Microsoft.Maui.Controls.View MakeCallFunctionBlock(CodeBlock block)
    {
        var shell = BlockShell("#0A1E1A", block);

        var namePicker = new Border
        {
            Padding           = new Thickness(4,0),
            BackgroundColor   = Color.FromArgb("#0A2A24"),
            StrokeThickness   = 0,
            WidthRequest      = 110,
        };
        namePicker.StrokeShape = new RoundRectangle { CornerRadius = 6 };

        var nameEntry = new Entry
        {
            Text=block.FunctionName, TextColor=Colors.White, FontSize=11,
            Placeholder="name", PlaceholderColor=Theme.SilkscreenFaint,
            BackgroundColor=Colors.Transparent,
        };
        nameEntry.TextChanged += (_, e) =>
        {
            block.FunctionName = e.NewTextValue ?? "myFunc";
            NotifyCodeModified();
        };
        namePicker.Content = nameEntry;

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width=4 },
                new ColumnDefinition { Width=GridLength.Auto },
                new ColumnDefinition { Width=110 },
                new ColumnDefinition { Width=GridLength.Star },
                new ColumnDefinition { Width=30 },
            },
            ColumnSpacing=6,
        };
        row.Add(AccentBar("#00BFA5"), 0, 0);
        row.Add(Lbl("📞 call", "#00BFA5", true), 1, 0);
        row.Add(namePicker, 2, 0);
        row.Add(DeleteBtn(block), 4, 0);
        shell.Content = row;
        return shell;
    }

    // ── Children container (nested if/while blocks) ───────────

    /// <summary>يبني حاوية للأبناء + زر "+ Add Inside"</summary>
    private Microsoft.Maui.Controls.View BuildChildrenContainer(CodeBlock parentBlock, string accentColor)
    {
        return BuildChildrenContainer(parentBlock.Children, accentColor);
    }

    /// <summary>يبني حاوية من قائمة أبناء مباشرة (يدعم if/else)</summary>
    private Microsoft.Maui.Controls.View BuildChildrenContainer(
        List<CodeBlock> childList, string accentColor)
    {
        var container = new VerticalStackLayout
        {
            Spacing = 4,
            Margin  = new Thickness(BlkBtnFnt, 0, 0, 0),
        };
        _childContainerViews[childList] = container;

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
            Padding         = new Thickness(8,0),
        };
        addBtn.Clicked += (_, _) => ShowAddBlockPanel(childList, -1);
        container.Children.Add(addBtn);
        return container;
    }

    // ── Helpers ───────────────────────────────────────────────

    /// <summary>اختيار كتلة — Ctrl+Click لإختيار متعدد</summary>
    private void SelectId(string id)
    {
        var prev = _selectedIds.ToHashSet();

        if (_ctrlDown)
        {
            // Ctrl → toggle هذا العنصر فقط
            if (_selectedIds.Contains(id)) _selectedIds.Remove(id);
            else                           _selectedIds.Add(id);
        }
        else
        {
            // عادي → مسح الكل وإختيار هذا العنصر
            _selectedIds.Clear();
            _selectedIds.Add(id);
        }

        // تحديث العناصر المختارة سابقاً وحالياً
        foreach (var chid in prev.Union(_selectedIds))
        {
            bool sel = _selectedIds.Contains(chid);
            if (_shellBorders.TryGetValue(chid, out var sb))
            {
                sb.StrokeThickness = sel ? 2 : 0;
                sb.Stroke = sel
                    ? Color.FromArgb("#58A6FF") : Colors.Transparent;
            }
            if (_selectBorders.TryGetValue(chid, out var sb2))
            {
                sb2.StrokeThickness = sel ? 1.5 : 0;
                sb2.Stroke = sel
                    ? Color.FromArgb("#58A6FF") : Colors.Transparent;
                sb2.BackgroundColor = sel
                    ? Color.FromArgb("#0D1A2E") : Colors.Transparent;
            }
        }
    }

    private Border BlockShell(string bgColor, CodeBlock? block = null)
    {
        bool sel = block != null && _selectedIds.Contains(block.Id);
        var b = new Border
        {
            Padding         = new Thickness(10, 8),
            StrokeThickness = sel ? 2 : 0,
            Stroke          = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent,
            BackgroundColor = Color.FromArgb(bgColor),
        };
        b.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) };
        if (block != null)
        {
            _shellBorders[block.Id] = b;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => SelectId(block.Id);
            b.GestureRecognizers.Add(tap);
            AttachContextMenu(b, block.Id);
        }
        return b;
    }

    /// <summary>Border خفيف قابل للتحديد بالنقر</summary>
    private Border SelectableBorder(string id, Microsoft.Maui.Controls.View content)
    {
        bool sel = _selectedIds.Contains(id);
        var b = new Border
        {
            Padding          = new Thickness(2, 1),
            StrokeThickness  = sel ? 1.5 : 0,
            Stroke           = sel ? Color.FromArgb("#58A6FF") : Colors.Transparent,
            BackgroundColor  = sel ? Color.FromArgb("#0D1A2E") : Colors.Transparent,
        };
        b.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) };
        b.Content = content;
        _selectBorders[id] = b;
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => SelectId(id);
        b.GestureRecognizers.Add(tap);
        AttachContextMenu(b, id);
        return b;
    }

    /// <summary>يربط قائمة كليك يمين (نسخ/لصق) بأي عنصر UI</summary>
    private void AttachContextMenu(Microsoft.Maui.Controls.View view, string id)
    {
        var menu      = new MenuFlyout();
        var copyItem  = new MenuFlyoutItem { Text = "⎘  نسخ  (Ctrl+C)" };
        var pasteItem = new MenuFlyoutItem { Text = "📋  لصق  (Ctrl+V)" };

        copyItem.Clicked += (_, _) =>
        {
            if (id.EndsWith("_else")) return;
            var found = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
            if (found == null) return;
            _clipboardBlock = DeepCopy(found);
            _selectedIds.Clear(); _selectedIds.Add(id);
            RebuildCodeUI();
        };

        pasteItem.Clicked += (_, _) =>
        {
            if (_clipboardBlock == null) return;
            var pasted    = DeepCopy(_clipboardBlock);
            var targetList = _blocks;
            if (id.EndsWith("_else"))
            {
                // لصق داخل الفرع else → أضف لقائمة ElseChildren
                var parentId = id[..^"_else".Length];
                var parent   = AllBlocks(_blocks).FirstOrDefault(b => b.Id == parentId);
                if (parent != null) targetList = parent.ElseChildren;
            }
            else
            {
                var target = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
                if (target != null && IsContainerBlock(target))
                    targetList = target.Children;
            }
            pasted.Order = targetList.Count;
            targetList.Add(pasted);
            _selectedIds.Clear(); _selectedIds.Add(pasted.Id);
            RebuildAndNotify();
            PlaySnapSound();
        };

        FlyoutBase.SetContextFlyout(view, menu);
        ((Element)view).HandlerChanged += (_, _) =>
        {
#if WINDOWS
            if (((Microsoft.Maui.Controls.VisualElement)view).Handler?.PlatformView
                is Microsoft.UI.Xaml.FrameworkElement fe)
            {
                fe.RightTapped += (_, e) =>
                {
                    e.Handled = true;
                    _selectedIds.Clear(); _selectedIds.Add(id);
                    menu.Clear();
                    menu.Add(copyItem);
                    if (_clipboardBlock != null) menu.Add(pasteItem);
                };
            }
#endif
        };
    }

    // ── UI Micro-helpers ──────────────────────────────────────

    private static BoxView AccentBar(string color) => new()
    {
        Color=Color.FromArgb(color), CornerRadius=2,
        VerticalOptions=LayoutOptions.Fill,
    };

    private static Label Lbl(string t) => new()
    {
        Text=t, TextColor=Theme.Silkscreen, FontSize=BlkFont,
        VerticalOptions=LayoutOptions.Center,
    };

    private static Label Lbl(string t, string color, bool bold) => new()
    {
        Text=t, TextColor=Color.FromArgb(color), FontSize=BlkFont,
        FontAttributes=bold ? FontAttributes.Bold : FontAttributes.None,
        VerticalOptions=LayoutOptions.Center,
    };

    private Button DeleteButtonShell() => new()
    {
        Text="✕", TextColor=Color.FromArgb("#F85149"),
        BackgroundColor=Color.FromArgb("#2A1215"),
        FontSize=BlkBtnFnt,
        WidthRequest=BlkBtn, HeightRequest=BlkBtn,
        Padding=0, CornerRadius=6,
    };

    private Button DeleteBtn(CodeBlock block)
    {
        var btn = DeleteButtonShell();
        btn.Clicked += (_, _) =>
        {
            _selectedIds.Remove(block.Id);
            RemoveBlock(block);
            if (_wrapperViews.TryGetValue(block.Id, out var wrapper))
            {
                _wrapperViews.Remove(block.Id);
                _shellBorders.Remove(block.Id);
                if (DynamicBlocks.Children.Contains(wrapper))
                {
                    DynamicBlocks.Children.Remove(wrapper);
                    NotifyCodeModified();
                    return;
                }
                foreach (var cc in _childContainerViews.Values)
                {
                    if (cc.Children.Contains(wrapper))
                    {
                        cc.Children.Remove(wrapper);
                        NotifyCodeModified();
                        return;
                    }
                }
            }
            RebuildAndNotify();
        };
        return btn;
    }

    private void OnClearBlocks(object? s, EventArgs e)
    {
        _blocks.RemoveAll(b => b.BlockType != BlockType.Event);
        _elseAdded.Clear();
        _selectedIds.Clear();
        RebuildAndNotify();
    }

    private void OnCopyBlock(object? s, EventArgs e)   => CopySelectedBlock();

    private void OnPasteBlock(object? s, EventArgs e)  => PasteBlock();

    private void OnDeleteSelectedBlock(object? s, EventArgs e) => DeleteSelectedBlock();
}
