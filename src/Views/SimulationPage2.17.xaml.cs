/*
 * Part of the block-editor page. It wraps each code block's view in a bordered row with a drag
 * grip and a comment line, and rearranges the block tree when one block is dropped on another. A
 * drag stores the moving block in _draggedBlock and the hovered border in _dragHoverWrapper. The
 * drop handler passes both blocks to ReorderBlock, which finds their parent lists through
 * FindParentList and AllBlocks, moves the block and renumbers Order. It then either moves the
 * existing wrapper found in _wrapperViews or rebuilds the strip. The page also builds pin,
 * HIGH/LOW and number inputs that read and write a block through getter and setter delegates,
 * variable pickers that _varPickerRefills can refill later, and a subscription expiry chip.
 */
using System;
using CylaRex.Resources.Services;
using CylaRex.Helpers;
using CylaRex.Engine;
using System.Net.Sockets;
using System.Net.WebSockets;
using CylaRex.Services;
using Plugin.InAppBilling;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Models.Components.Actuators;
using CylaRex.Models.Components.Passive;
using CylaRex.Models.Components.Sensors;
using CylaRex.Visuals;
using System.Linq;
using System.Net.Http;
using System.Windows.Input;
using System.Collections.Generic;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.Views
{
    public partial class SimulationPage2 : ContentPage
    {
        // ── بناء الواجهة ─────────────────────────────────────────────────────

        private View WrapWithDragDrop(View blockView, CodeBlock block)
        {
            // The wrapper rests with no visible stroke; the drop handlers below set and clear a
            // 2-pixel blue stroke on it to mark the current drop target.
            var wrapper = new Border
            {
                Padding         = 0,
                StrokeThickness = 0,
                Stroke          = Colors.Transparent,
                BackgroundColor = Colors.Transparent
            };
            wrapper.StrokeShape = new RoundRectangle { CornerRadius = 8 };

            // مقبض السحب فقط قابل للسحب؛ بقية البلوك فيها تعليقات/مدخلات/أزرار تستحق
            // حدث اللمس لنفسها بدل تحريك كتلة كاملة
            var grip = new Label
            {
                Text              = "⠿",
                TextColor         = Color.FromArgb("#3A4249"),
                FontSize          = 13,
                VerticalOptions   = LayoutOptions.Fill,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest      = 20,
                Margin            = new Thickness(2, 0, 0, 0)
            };
            var drag = new DragGestureRecognizer();
            // The undo snapshot is taken before anything moves. The block is then stored in
            // _draggedBlock, which every wrapper's drop handlers read to know what is being moved.
            drag.DragStarting += (_, _) =>
            {
                // snapshot الحالة قبل أي تغيير
                // نخزن البلوك المسحوب بمتغير خاص للدراق بدلاً من الاعتماد على DataPackage
                PushBlocksUndoSnapshot();
                _draggedBlock = block;
                // شفافية بصرية للعنصر المسحوب
                wrapper.Opacity = 0.4;
            };
            drag.DropCompleted += (_, _) =>
            {
                // Once the drag ends, this restores the dimmed row and clears the shared drag
                // state, including any highlight left on the last hovered wrapper.
                _draggedBlock = null;
                wrapper.Opacity = 1.0;
                // مسح أي حدود hover متبقية
                if (_dragHoverWrapper != null)
                {
                    _dragHoverWrapper.Stroke = Colors.Transparent;
                    _dragHoverWrapper.StrokeThickness = 0;
                    _dragHoverWrapper = null;
                }
            };
            grip.GestureRecognizers.Add(drag);

            // Whitespace-only text counts as no comment, matching how the tap handler stores such
            // text as null. The flag picks the icon colour and whether the italic preview line is
            // shown.
            bool hasComment = !string.IsNullOrWhiteSpace(block.Comment);
            var commentIcon = new Label
            {
                Text            = "💬",
                TextColor       = hasComment ? Color.FromArgb("#E3B341") : Color.FromArgb("#3A4249"),
                FontSize        = 11,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest    = 20,
                Margin          = new Thickness(2, 0, 0, 0)
            };
            // Long comments are cut at the tail, and the preview stays hidden until a comment
            // exists.
            var commentPreview = new Label
            {
                Text      = block.Comment ?? "",
                TextColor = Helpers.Theme.SilkscreenDim,
                FontSize  = 10,
                FontAttributes = FontAttributes.Italic,
                Margin    = new Thickness(8, 1, 4, 2),
                LineBreakMode = LineBreakMode.TailTruncation,
                IsVisible = hasComment
            };
            var commentTap = new TapGestureRecognizer();
            commentTap.Tapped += async (_, _) =>
            {
                // A null result is treated as a cancelled prompt and leaves the comment untouched.
                // Input is capped at 200 characters.
                var text = await SafeDisplayPromptAsync("💬 تعليق", "اكتب ملاحظة على هذا البلوك:",
                    block.Comment ?? "", maxLength: 200);
                if (text == null) return;
                // Blank input clears the comment to null, and other input is trimmed, so " note "
                // is stored as "note". The icon colour and preview are then updated in place
                // without rebuilding the row.
                block.Comment = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
                bool has = !string.IsNullOrWhiteSpace(block.Comment);
                commentIcon.TextColor = has ? Color.FromArgb("#E3B341") : Color.FromArgb("#3A4249");
                commentPreview.Text = block.Comment ?? "";
                commentPreview.IsVisible = has;
                NotifyCodeModified();
            };
            commentIcon.GestureRecognizers.Add(commentTap);

            // مقبض السحب على اليسار خارج البلوك نفسه، لأن أي بلوك ممكن يحتوي خانة إدخال
            // أو قائمة منسدلة فتتعارض ضغطاتها مع السحب؛ والتعليق تحت السطر من الجهة نفسها.
            var rowGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };
            // Row 0 holds the grip and then the block. Row 1 puts the comment icon under the grip
            // and the preview under the block, so the preview spans the block's width.
            Grid.SetColumn(grip, 0);
            Grid.SetRow(grip, 0);
            Grid.SetColumn(blockView, 1);
            Grid.SetRow(blockView, 0);
            Grid.SetColumn(commentIcon, 0);
            Grid.SetRow(commentIcon, 1);
            Grid.SetColumn(commentPreview, 1);
            Grid.SetRow(commentPreview, 1);
            rowGrid.Children.Add(grip);
            rowGrid.Children.Add(blockView);
            rowGrid.Children.Add(commentIcon);
            rowGrid.Children.Add(commentPreview);
            // After this, the wrapper is registered under the block's Id. A block without an Id
            // gets no entry, so TryMoveWrapperView cannot find it and a reorder involving it falls
            // back to RebuildAndNotify.
            wrapper.Content = rowGrid;
            // نخزن الغلاف بمعرّف البلوك (مو إندكس يتغير مع تغيير الترتيب)
            if (block.Id != null)
                _wrapperViews[block.Id] = wrapper;

            // الحاويات تستقبل الإفلات على مقبضها فقط، وبقية البلوكات على الغلاف كله
            View dropTarget = IsContainerBlock(block) ? (View)grip : wrapper;
            var drop = new DropGestureRecognizer { AllowDrop = true };
            drop.DragOver += (_, e) =>
            {
                // تجاهل إذا ما في سحب نشط أو إذا نزّلنا على نفس البلوك المسحوب
                if (_draggedBlock == null || _draggedBlock == block)
                {
                    // Setting None means releasing over this block is not taken as a drop when
                    // nothing is being dragged or the block under the finger is the dragged one.
                    e.AcceptedOperation = DataPackageOperation.None;
                    return;
                }
                // Copy only tells the platform the drop is welcome; the real move happens in the
                // Drop handler through ReorderBlock, not through the data package.
                e.AcceptedOperation = DataPackageOperation.Copy;
                // highlight بصري للعنصر اللي فوقه السحب — مرة وحدة بس لما يتغير الهدف
                if (_dragHoverWrapper != wrapper)
                {
                    // The previous target's stroke is cleared before this wrapper is outlined, so
                    // moving between blocks leaves only the current target highlighted.
                    if (_dragHoverWrapper != null)
                    {
                        _dragHoverWrapper.Stroke = Colors.Transparent;
                        _dragHoverWrapper.StrokeThickness = 0;
                    }
                    wrapper.Stroke = Color.FromArgb("#58A6FF");
                    wrapper.StrokeThickness = 2;
                    _dragHoverWrapper = wrapper;
                }
            };
            drop.DragLeave += (_, _) =>
            {
                // مسح الـhighlight لما يطلع من نطاق البلوك
                wrapper.Stroke = Colors.Transparent;
                wrapper.StrokeThickness = 0;
                // The shared reference is cleared only if it still points here, because DragOver
                // on the next block may already have replaced it.
                if (_dragHoverWrapper == wrapper) _dragHoverWrapper = null;
            };
            drop.Drop += (_, _) =>
            {
                // مسح الـhighlight عند الإفلات
                wrapper.Stroke = Colors.Transparent;
                wrapper.StrokeThickness = 0;
                if (_dragHoverWrapper == wrapper) _dragHoverWrapper = null;

                // The dragged block is copied and _draggedBlock cleared before ReorderBlock runs,
                // so a second drop event in the same gesture finds nothing to move.
                if (_draggedBlock != null && _draggedBlock != block)
                {
                    var dragged = _draggedBlock;
                    _draggedBlock = null;
                    ReorderBlock(dragged, block);
                }
            };
            dropTarget.GestureRecognizers.Add(drop);

            return wrapper;
        }

        // ── ترتيب البلوكات بالسحب والإفلات ───────────────────────────────────

        private void ReorderBlock(CodeBlock dragged, CodeBlock target)
        {
            // Both parent lists are found before anything changes. A block that is not in the tree
            // makes the whole move a no-op.
            var fromList = FindParentList(dragged);
            var toList   = FindParentList(target);
            if (fromList == null || toList == null) return;
            if (ReferenceEquals(dragged, target)) return;          // نفس البلوك
            // Dropping a block onto something inside its own subtree is refused, since that would
            // place the block inside itself.
            if (IsDescendantOf(target, dragged)) return;          // نقل البلوك داخل نفسه
            // بلوكات الحدث لازم تضل على المستوى الأعلى — ما يتحطون داخل بلوك تاني
            if (IsTopLevelOnly(dragged) && !ReferenceEquals(toList, _blocks)) return;

            // The target index is read after the removal, so when both blocks share a list the
            // shift is already applied. With [A, B, C] and A dropped on C, removal gives [B, C],
            // insertIdx is 1 and the result is [B, A, C].
            fromList.Remove(dragged);
            int insertIdx = toList.IndexOf(target);
            // A target not found after the removal appends to the end instead of inserting at -1.
            if (insertIdx < 0) insertIdx = toList.Count;

            // الحاوية الفاضية تاخد جوّاها البلوكات اللي من مكان الإفلات لحد أول بلوك
            // مستوى أعلى
            int swallowEnd = insertIdx;
            // Only a container with no children, else-if branches or else children swallows. The
            // scan starts at the target, so the target is captured unless it is top-level-only
            // itself. Example: dropping empty X on A in [A, B, Forever, C] scans indexes 0 and 1,
            // stops at Forever, moves A and B into X and leaves [X, Forever, C].
            if (IsContainerBlock(dragged) && IsEmptyContainer(dragged))
            {
                while (swallowEnd < toList.Count && !IsTopLevelOnly(toList[swallowEnd]))
                    swallowEnd++;
            }

            bool swallowed = swallowEnd > insertIdx;
            if (swallowed)
            {
                var captured = toList.GetRange(insertIdx, swallowEnd - insertIdx);
                toList.RemoveRange(insertIdx, captured.Count);
                dragged.Children.AddRange(captured);
                // Children are renumbered from 0 so each Order matches its new position.
                for (int i = 0; i < dragged.Children.Count; i++) dragged.Children[i].Order = i;
            }

            toList.Insert(insertIdx, dragged);
            // Order is rewritten for the destination list and, when it differs, for the source
            // list, so positions stay contiguous in both after the move.
            for (int i = 0; i < toList.Count; i++) toList[i].Order = i;
            if (!ReferenceEquals(fromList, toList))
                for (int k = 0; k < fromList.Count; k++) fromList[k].Order = k;

            // لو ما صار ابتلاع نحرك الغلاف الموجود بس بدل إعادة بناء الشريط كله،
            // عشان الغلاف اللي تحت الإصبع ما يفقد أحداث اللمس.
            if (!swallowed && TryMoveWrapperView(dragged, target))
                NotifyCodeModified();
            else
                RebuildAndNotify();
            PlayBlockActionSound();
        }

        /// <summary>
        /// All three child lists must be empty, so an if block that has only an else branch does
        /// not swallow its neighbours.
        /// </summary>
        private static bool IsEmptyContainer(CodeBlock b)
            => b.Children.Count == 0 && b.ElseIfBranches.Count == 0 && b.ElseChildren.Count == 0;

        /// <summary>
        /// WhenRun, Forever and DefineFunction blocks must stay in the top-level list; they also
        /// end the swallow scan in ReorderBlock.
        /// </summary>
        private static bool IsTopLevelOnly(CodeBlock b)
            => b.BlockType == CodeBlockType.WhenRun
            || b.BlockType == CodeBlockType.Forever
            || b.BlockType == CodeBlockType.DefineFunction;

        private static bool IsDescendantOf(CodeBlock candidate, CodeBlock ancestor)
        {
            // Searches the whole subtree below ancestor through all three child lists. The
            // ancestor itself is not included, so a block is not its own descendant.
            return AllBlocks(ancestor.Children).Contains(candidate)
                || AllBlocks(ancestor.ElseIfBranches).Contains(candidate)
                || AllBlocks(ancestor.ElseChildren).Contains(candidate);
        }

        private static bool IsInsideView(Element? view, Element ancestor)
        {
            // The walk starts at the view's parent, so a view is never inside itself, and a null
            // view is inside nothing.
            for (var p = view?.Parent; p != null; p = p.Parent)
                if (ReferenceEquals(p, ancestor)) return true;
            return false;
        }

        // ينقل غلاف بلوك واحد في الواجهة (مش إعادة بناء كل الشريط) — يرجع false لو مو متأكد
        private bool TryMoveWrapperView(CodeBlock dragged, CodeBlock target)
        {
            // Each failed check returns false so ReorderBlock rebuilds the strip instead. The view
            // moves only when both wrappers are registered, attached to layouts and still under
            // DynamicBlocks.
            if (dragged.Id == null || target.Id == null) return false;
            if (!_wrapperViews.TryGetValue(dragged.Id, out var draggedView)) return false;
            if (!_wrapperViews.TryGetValue(target.Id, out var targetView)) return false;
            if (draggedView.Parent is not Layout fromContainer) return false;
            if (targetView.Parent is not Layout toContainer) return false;
            if (toContainer.Children.IndexOf(targetView) < 0) return false;
            // لازم الاثنين جوّا الشجرة الحيّة، وما ينفع نحط الغلاف جوّا ابنه
            if (!IsInsideView(draggedView, DynamicBlocks)
                || !IsInsideView(targetView, DynamicBlocks)
                || IsInsideView(targetView, draggedView)) return false;
            // The insert index is read after the removal, because when both wrappers share a
            // container the target's index drops by one. This places the view just before the
            // target, matching the model insert in ReorderBlock.
            fromContainer.Children.Remove(draggedView);
            toContainer.Children.Insert(toContainer.Children.IndexOf(targetView), draggedView);
            return true;
        }

        private void RemoveBlock(CodeBlock block)
        {
            // The top-level list is tried first, then every nested list in depth-first order; the
            // first list holding the block loses it.
            if (_blocks.Remove(block)) return;
            // ابحث في الـ children
            foreach (var parent in AllBlocks(_blocks))
            {
                // Each removal returns at once, which also ends the lazy AllBlocks enumeration
                // before it can step over a list that has just changed.
                if (parent.Children.Remove(block)) return;
                if (parent.ElseIfBranches.Remove(block)) return;
                if (parent.ElseChildren.Remove(block)) return;
            }
        }

        // ── شيب الاشتراك: تذكير ظاهر لما يقرب انتهاء الاشتراك (≤5 أيام)
        private void UpdateSubExpiryChip()
        {
            // d is the number of days left, or null. The chip shows at five days or fewer, zero
            // and negative counts included. The label text is refreshed whenever a count exists,
            // even while the chip stays hidden.
            var d = Services.SubscriptionReminder.DaysLeft();
            SubExpiryChip.IsVisible = d.HasValue && d.Value <= 5;
            if (d.HasValue) SubExpiryLbl.Text = Services.SubscriptionReminder.DaysText(d.Value);
        }

        private async void OnSubExpiryChipTapped(object? sender, TappedEventArgs e)
        {
            // Being an async void tap handler, any exception is caught and written to the crash
            // log here instead of escaping.
            try
            {
                var expiry = SubscriptionService.Instance.Current.ExpiryDate;
                // The date line is added only when an expiry date exists and PromoDaysLeft returns
                // a value. The date is shown in local time as day/month/year.
                var promoSuffix = expiry.HasValue && Services.SubscriptionReminder.PromoDaysLeft().HasValue
                    ? $"\nينتهي يوم {expiry.Value.ToLocalTime():dd/MM/yyyy}." : "";
                await DisplayAlertAsync("الاشتراك", $"{SubExpiryLbl.Text}.{promoSuffix}\n\nجدّد الاشتراك عشان تفضل كل المزايا مفتوحة.", "حسناً");
            }
            catch (Exception ex) { Services.CrashLogger.Write("SubExpiryChip", ex); }
        }

        /// <summary>
        /// Yields lazily in pre-order: each block, then its children, else-if branches and else
        /// children, each recursively. A caller that changes one of these lists must stop
        /// enumerating right after the change.
        /// </summary>
        private static IEnumerable<CodeBlock> AllBlocks(List<CodeBlock> blocks)
        {
            foreach (var b in blocks)
            {
                yield return b;
                foreach (var c in AllBlocks(b.Children)) yield return c;
                foreach (var c in AllBlocks(b.ElseIfBranches)) yield return c;
                foreach (var c in AllBlocks(b.ElseChildren)) yield return c;
            }
        }

        // كل أسماء المتغيّرات المعرّفة في البلوكات الحالية، تستخدمها قوائم اختيار المتغيّرات
        private IEnumerable<string> GetDefinedVariableNames()
            => AllBlocks(_blocks)
                .Where(b => b.BlockType == CodeBlockType.SaveAsVariable
                         || b.BlockType == CodeBlockType.RepeatManyNumber
                         || b.BlockType == CodeBlockType.AnalogRead)
                .Select(b => b.VariableName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct();

        // يرفرش كل قوائم اختيار المتغيّرات اللي تعمّرت وقت الرسم (بلوكات "مجموعاتي")
        private void RefillVariablePickers()
        {
            // Each stored refill is a Fill closure from BindVariablePicker. Running it again lists
            // variables defined since the picker was built and reselects the value that the
            // current getter returns.
            foreach (var refill in _varPickerRefills) refill();
        }

        // ── تعبئة Picker بإضافة دعم ربط المتغيرات ───────────────────────────

        private void BindVariablePicker(Picker pk, IReadOnlyList<string> pins, Func<string> current,
            Action<string> onPick, Func<string, string>? label = null)
        {
            // values mirrors pk.Items entry for entry. It holds the raw pin or variable name while
            // the picker shows label(v), so a selected index maps back to the raw value.
            var values = new List<string>();
            // filling is set while Fill clears items, re-adds them and sets SelectedIndex, so the
            // SelectedIndexChanged events those steps raise do not call onPick.
            bool filling = false;

            void Fill()
            {
                filling = true;
                values.Clear();
                pk.Items.Clear();
                foreach (var pin in pins) values.Add(pin);
                // Pins come first, then defined variable names not already listed, in the order
                // GetDefinedVariableNames yields them.
                foreach (var name in GetDefinedVariableNames())
                    if (!values.Contains(name)) values.Add(name);
                foreach (var v in values) pk.Items.Add(label != null ? label(v) : v);
                // A current value that is not in the list gives index -1, which leaves the picker
                // with no selection.
                pk.SelectedIndex = values.IndexOf(current());
                filling = false;
            }

            Fill();
            pk.SelectedIndexChanged += (_, _) =>
            {
                if (filling) return;
                int idx = pk.SelectedIndex;
                // An out-of-range index, such as -1 after the selection is cleared, is ignored.
                if (idx < 0 || idx >= values.Count) return;
                onPick(values[idx]);
                NotifyCodeModified();
            };
            // The closure is kept so RefillVariablePickers can rerun it later with the same pins,
            // getter and label.
            _varPickerRefills.Add(Fill);
        }

        private List<CodeBlock>? FindParentList(CodeBlock block)
        {
            // Returns the live list that holds the block, checking the top-level list first.
            // Callers change the tree through it and compare it by reference with _blocks; null
            // means the block is not in the tree.
            if (_blocks.Contains(block)) return _blocks;
            foreach (var parent in AllBlocks(_blocks))
            {
                if (parent.Children.Contains(block)) return parent.Children;
                if (parent.ElseIfBranches.Contains(block)) return parent.ElseIfBranches;
                if (parent.ElseChildren.Contains(block)) return parent.ElseChildren;
            }
            return null;
        }

        private View PinPicker(CodeBlock block, Func<CodeBlock,string> getter, Action<CodeBlock,string> setter)
        {
            var border = new Border
            {
                BackgroundColor = Color.FromArgb("#1565C0"),
                StrokeThickness = 0,
                Padding         = new Thickness(4, 0),
                StrokeShape     = new RoundRectangle { CornerRadius = 6 }
            };
            var pk = new Picker { TextColor = Colors.White, FontSize = BlkFont,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill };
            // An unknown current pin shows index 0 on screen only. The handler is attached after
            // the initial index is set, so the setter runs only on a user change.
            foreach (var pin in ArduinoUno.DigitalPinNames) pk.Items.Add(pin);
            {
                int idx = Array.IndexOf(ArduinoUno.DigitalPinNames, getter(block));
                pk.SelectedIndex = idx >= 0 ? idx : 0;
            }
            pk.SelectedIndexChanged += (_, _) =>
            { if (pk.SelectedItem is string s) setter(block, s); NotifyCodeModified(); };
            border.Content = pk;
            return border;
        }

        private View StatePicker(CodeBlock block,
            Func<CodeBlock,PinState> getter, Action<CodeBlock,PinState> setter)
        {
            var border = new Border
            {
                BackgroundColor = Color.FromArgb("#7A3800"),
                StrokeThickness = 0,
                Padding         = new Thickness(4, 0),
                StrokeShape     = new RoundRectangle { CornerRadius = 6 }
            };
            var pk = new Picker { TextColor = Colors.White, FontSize = BlkFont,
            BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.Fill };
            pk.Items.Add("HIGH"); pk.Items.Add("LOW");
            // Index 0 is HIGH and 1 is LOW, and any state other than PinState.High shows as LOW.
            // Attaching the handler after this line keeps construction from calling the setter.
            pk.SelectedIndex = getter(block) == PinState.High ? 0 : 1;
            pk.SelectedIndexChanged += (_, _) =>
            { setter(block, pk.SelectedIndex == 0 ? PinState.High : PinState.Low); NotifyCodeModified(); };
            border.Content = pk;
            return border;
        }


        private View NumberEntry(int initialValue, Action<int> onChanged, string bgColor, bool allowNegative = false)
        {
            var border = new Border
            {
                BackgroundColor = Color.FromArgb(bgColor),
                StrokeThickness = 0,
                Padding         = new Thickness(4, 0),
                StrokeShape     = new RoundRectangle { CornerRadius = 6 }
            };
            var entry = new Entry
            {
                Text          = initialValue.ToString(),
                TextColor     = Colors.White,
                FontSize      = BlkFont,
                Keyboard      = Keyboard.Numeric,
                BackgroundColor = Colors.Transparent,
                HorizontalTextAlignment = TextAlignment.Center
            };
            // إزالة زرّ مسح النص (X) الافتراضي
            entry.ClearButtonVisibility = ClearButtonVisibility.Never;
            // TextBox على WinUI عنده أقل عرض افتراضي وحشوة جانبية كبيرة — نصفّرهم
            // عشان خانات الأرقام الصغيرة ما تتزاحم
            entry.HandlerChanged += (_, _) =>
            {
                // On Windows the platform view is a WinUI TextBox. Its minimum width is removed
                // and its side padding set to 2, keeping the top and bottom padding; other
                // platforms skip this.
                if (entry.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox box)
                {
                    box.MinWidth = 0d;
                    box.Padding = new Microsoft.UI.Xaml.Thickness(2, box.Padding.Top, 2, box.Padding.Bottom);
                }
            };
            entry.TextChanged += (_, e) =>
            {
                // Only text that parses as an int, and is non-negative unless allowNegative is
                // set, reaches onChanged. Partial input such as "-" or "12a" stays on screen but
                // leaves the model value as it was.
                if (int.TryParse(e.NewTextValue, out int v) && (allowNegative || v >= 0))
                {
                    onChanged(v);
                    NotifyCodeModified();
                }
            };
            // الافتراضي: خانة رقم بس
            if (!allowNegative) { border.Content = entry; return border; }
            // مع السماح بالسالب: زر "±" يقلب إشارة الرقم
            var flip = new Label
            {
                Text = "±", TextColor = Color.FromArgb("#E3B341"),
                FontSize = BlkFont, WidthRequest = 16,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
            };
            var flipTap = new TapGestureRecognizer();
            flipTap.Tapped += (_, _) =>
            {
                // Setting entry.Text raises TextChanged, which sends the negated value through
                // onChanged; 7 becomes -7 and -7 becomes 7. Unparsable text is left alone.
                if (!int.TryParse(entry.Text, out int v)) return;
                entry.Text = (-v).ToString();
            };
            flip.GestureRecognizers.Add(flipTap);

            var inner = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto), // زر قلب الإشارة
                    new ColumnDefinition(GridLength.Star)  // الرقم جنبه
                },
                ColumnSpacing = 0
            };
            inner.Add(flip, row: 0, column: 0);
            inner.Add(entry, row: 0, column: 1);
            border.Content = inner;
            return border;
        }
    }
}
