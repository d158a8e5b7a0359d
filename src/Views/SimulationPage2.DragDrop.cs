/*
 * Implements the block editor's copy, paste, drag-reorder and note actions, the circuit danger
 * warning and the subscription chip on the simulation page. Copy keeps a deep clone of one
 * selected block, and paste clones it again into the chosen list. Each rendered block is wrapped
 * with a handle, a note icon and a drop target, and drops reorder the CodeBlock tree through
 * ReorderBlock, which moves the existing view instead of rebuilding when it can. A wiring change
 * runs CheckAndTriggerDangerAlarm, which marks components, shows the banner and starts the alarm
 * once, and ClearDangerAlarm undoes all of it. Edits push an undo snapshot before they change
 * _blocks.
 */
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Maui.Controls.Shapes;
using QRCoder;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views
{
    public partial class SimulationPage2
    {
        #region
        private void CopySelectedBlock()
        {
            // Only the first id in _selectedIds' enumeration order that resolves to a real block
            // is copied. With an empty selection, or only "_else" entries, the clipboard keeps its
            // previous content.
            foreach (var id in _selectedIds)
            {
                // Ids ending in "_else" stand for an else branch of a block, not a block of their
                // own, so they cannot be copied.
                if (id.EndsWith("_else")) continue;
                var src = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
                if (src == null) continue;
                // Cloning at copy time means later edits to the source block do not change what
                // will be pasted.
                _clipboardBlock = DeepCopy(src);
                break;
            }
        }

        private void PasteBlock()
        {
            if (_clipboardBlock == null) return;
            // The snapshot is taken before anything changes, so one undo removes the pasted block.
            PushBlocksUndoSnapshot();
            // The clipboard is cloned again, so pasting twice gives two independent trees rather
            // than the same object twice.
            var copy = DeepCopy(_clipboardBlock);
            var parent = _blocks;
            // Paste into the first selected else-branch or container; otherwise append at top level
            foreach (var id in _selectedIds)
            {
                if (IsTopLevelOnly(copy)) break;
                if (id.EndsWith("_else"))
                {
                    // The parent id is the selection id without its suffix, e.g. "abc_else" gives
                    // "abc". If no block has that id, the loop keeps looking at the other selected
                    // ids.
                    var parentId = id[..^"_else".Length];
                    var pb = AllBlocks(_blocks).FirstOrDefault(b => b.Id == parentId);
                    if (pb != null) { parent = pb.ElseChildren; break; }
                    continue;
                }
                var sel = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
                if (sel != null && IsContainerBlock(sel))
                {
                    parent = sel.Children;
                    break;
                }
            }
            // The pasted block goes to the end of the target list, so its Order is the old count.
            // For example, a body with 3 children gives the copy Order 3.
            copy.Order = parent.Count;
            parent.Add(copy);
            // The selection is replaced by the pasted block alone, so a following paste lands
            // beside it or inside it.
            _selectedIds.Clear(); _selectedIds.Add(copy.Id);
            RebuildAndNotify();
            PlayBlockActionSound();
        }

        /// <summary>Blocks that contain child lists — a paste target by body.</summary>
        private static bool IsContainerBlock(CodeBlock b) => b.BlockType switch
        {
            CodeBlockType.If or CodeBlockType.For or CodeBlockType.While
                or CodeBlockType.Forever or CodeBlockType.DefineFunction => true,
            _ => false,
        };

        /// <summary>Recursively clones a block including all children,
        /// so nested blocks can be copied and pasted intact.</summary>
        private CodeBlock DeepCopy(CodeBlock src)
        {
            // Every editable setting is copied one by one, but Id is not set from src.
            // ExtraConditions goes through ConditionTerm.CloneAll so the two blocks do not share
            // condition terms.
            var copy = new CodeBlock
            {
                BlockType = src.BlockType,
                SelectedPin = src.SelectedPin,
                SelectedState = src.SelectedState,
                DelayMs = src.DelayMs,
                RepeatCount = src.RepeatCount,
                ConditionPin = src.ConditionPin,
                ConditionState = src.ConditionState,
                ConditionOp = src.ConditionOp,
                ConditionValue = src.ConditionValue,
                LogicOp = src.LogicOp,
                Condition2Pin = src.Condition2Pin,
                Condition2State = src.Condition2State,
                Condition2Op = src.Condition2Op,
                Condition2Value = src.Condition2Value,
                ExtraConditions = ConditionTerm.CloneAll(src.ExtraConditions),
                PwmValue = src.PwmValue,
                MapSourcePin = src.MapSourcePin,
                MapFromLow = src.MapFromLow,
                MapFromHigh = src.MapFromHigh,
                MapToLow = src.MapToLow,
                MapToHigh = src.MapToHigh,
                MapTargetPin = src.MapTargetPin,
                MotorName = src.MotorName,
                MotorEnaPin = src.MotorEnaPin,
                MotorIn1Pin = src.MotorIn1Pin,
                MotorIn2Pin = src.MotorIn2Pin,
                MotorSpeed = src.MotorSpeed,
                MotorDirection = src.MotorDirection,
                ServoPin = src.ServoPin,
                ServoAngle = src.ServoAngle,
                SerialBaud = src.SerialBaud,
                SerialMessage = src.SerialMessage,
                SerialPin = src.SerialPin,
                SerialPrintPin = src.SerialPrintPin,
                BtBaud = src.BtBaud,
                BtTxPin = src.BtTxPin,
                BtRxPin = src.BtRxPin,
                UltrasonicTrigPin = src.UltrasonicTrigPin,
                UltrasonicEchoPin = src.UltrasonicEchoPin,
                RgbRedPin = src.RgbRedPin,
                RgbGreenPin = src.RgbGreenPin,
                RgbBluePin = src.RgbBluePin,
                RgbRedValue = src.RgbRedValue,
                RgbGreenValue = src.RgbGreenValue,
                RgbBlueValue = src.RgbBlueValue,
                LcdRow = src.LcdRow,
                LcdCol = src.LcdCol,
                LcdText = src.LcdText,
                LcdPrintVar = src.LcdPrintVar,
                LcdVarName = src.LcdVarName,
                LcdBacklightOn = src.LcdBacklightOn,
                InputMode = src.InputMode,
                LcdFontSize = src.LcdFontSize,
                LcdFontColor = src.LcdFontColor,
                VariableName = src.VariableName,
                VariableValue = src.VariableValue,
                VariableFromPin = src.VariableFromPin,
                VariableSourcePin = src.VariableSourcePin,
                ArrayName = src.ArrayName,
                ArrayRows = src.ArrayRows,
                ArrayCols = src.ArrayCols,
                ArrayRow = src.ArrayRow,
                ArrayCol = src.ArrayCol,
                VariableOp = src.VariableOp,
                VariableOperand = src.VariableOperand,
                ConditionValueVar = src.ConditionValueVar,
                Condition2ValueVar = src.Condition2ValueVar,
                FunctionName = src.FunctionName,
                UseVariableForValue = src.UseVariableForValue,
                ValueVariableName = src.ValueVariableName,
                Order = src.Order,
                Comment = src.Comment,
                ElseComment = src.ElseComment,
            };
            // Carry the else-branch marker over to the copy.
            if (_elseAdded.Contains(src.Id)) _elseAdded.Add(copy.Id);
            // The three child lists are cloned recursively, so the recursion goes as deep as the
            // blocks are nested.
            foreach (var child in src.Children)
                copy.Children.Add(DeepCopy(child));
            foreach (var branch in src.ElseIfBranches)
                copy.ElseIfBranches.Add(DeepCopy(branch));
            foreach (var elseChild in src.ElseChildren)
                copy.ElseChildren.Add(DeepCopy(elseChild));
            return copy;
        }

        /// <summary>
        /// Shared by paste and reorder, so both actions give the same sound.
        /// </summary>
        private static void PlayBlockActionSound() => SoundService.PlayGentle();

        /// <summary>
        /// Distinct low "poof" played when a block is deleted.
        /// </summary>
        private static void PlayDeleteSound() => SoundService.PlayPoof();

        #endregion

        // ---- شريط تنبيه خطر الحريق / التعطيل في الدائرة ----

        /// <summary>
        /// بيتنادى لما توصيل الأسلاك يتغير؛ فحص الخطر بيتعمل على الـ main thread.
        /// </summary>
        private void OnWireTopologyChanged()
        {
            // Wiring changes can be reported off the UI thread, and the check writes to canvas
            // components and banner labels, so it is queued onto the main thread.
            MainThread.BeginInvokeOnMainThread(CheckAndTriggerDangerAlarm);
        }

        /// <summary>
        /// أي خطر حرج في الدائرة بيتحول لتوهّج على القطعة المتأثرة + بانر بالسبب،
        /// وأول مرة بيشغّل الإنذار (TriggerDangerAlarm).
        /// </summary>
        private void CheckAndTriggerDangerAlarm()
        {
            // Each entry pairs an affected model with a message. Only the message of the first
            // entry is shown in the banner.
            var dangers = CircuitValidator.GetCriticalDangers(_engine);
            // Every component's flag is reset on each check, so a part that is no longer in danger
            // stops glowing even when other dangers remain.
            foreach (var cc in _controller.Components) cc.IsDanger = false;  // امسح الأقدم الأول دايماً
            if (dangers.Count == 0)
            {
                // Clearing runs only when an alarm is active, so repeated safe checks do no work.
                if (_dangerActive) ClearDangerAlarm();   // المسح بيشيل البانر كمان
                return;
            }

            foreach (var (model, _) in dangers)
            {
                if (model == null) continue;
                // A model is matched to the first canvas component that has any pin whose ModelPin
                // belongs to that model. Models with no matching component are skipped quietly.
                var cc = _controller.Components.FirstOrDefault(cc => cc.Pins.Any(p => model.Pins.Contains(p.ModelPin)));
                if (cc != null) cc.IsDanger = true;
            }
            // A fixed mid-pulse phase keeps flagged parts visibly highlighted on redraw.
            _controller.Drawable.DangerPhase = 0.5f;   // وسط ضربة النبض
            CircuitCanvas.Invalidate();           // الوهج شغال طول ما الوضع خطر

            DangerBanner.AbortAnimation("DangerBannerOut");
            DangerBannerLbl.Text = dangers[0].Item2;
            DangerBanner.IsVisible = true; DangerBanner.Opacity = 1;

            // Sound and glow start only when the state goes from safe to dangerous. Later checks
            // while the danger lasts only refresh the highlights and the banner.
            if (!_dangerActive) TriggerDangerAlarm();
        }

        /// <summary>
        /// يشغّل الإنذار: صوت + وهج متواصل على الدائرة.
        /// </summary>
        private void TriggerDangerAlarm()
        {
            // The flag is set before the glow starts because the animation's repeat callback reads
            // it to decide whether to loop again.
            _dangerActive = true;
            PlayDangerAlarmSound();
            StartDangerGlow();
        }

        /// <summary>
        /// وهج أحمر بيتنفّس على الدائرة (دورة 700ms) طول ما الخطر قائم.
        /// </summary>
        private void StartDangerGlow()
        {
            _controller.Drawable.DangerPhase = 0.5f;
            DangerGlowBorder.IsVisible = true; DangerGlowBorder.Opacity = 1;
            // Together these fade the border from 1 to 0.15 in the first half of each 700 ms cycle
            // and back to 1 in the second half, about 350 ms each way.
            var up = new Animation(v => DangerGlowBorder.Opacity = v, 1.0, 0.15);
            var down = new Animation(v => DangerGlowBorder.Opacity = v, 0.15, 1.0);
            var both = new Animation();
            both.Add(0, 0.5, up);
            both.Add(0.5, 1, down);
            // The animation repeats for as long as _dangerActive is true. The 16 ms rate is about
            // 60 updates per second.
            both.Commit(DangerGlowBorder, "DangerGlow", 16, 700, Easing.SinInOut, null, () => _dangerActive);
        }

        private void StopDangerGlow()
        {
            // The abort uses the same "DangerGlow" name used to commit the animation. Opacity is
            // put back to 1 so the next start begins fully visible.
            DangerGlowBorder.AbortAnimation("DangerGlow");
            DangerGlowBorder.IsVisible = false; DangerGlowBorder.Opacity = 1;
        }

        /// <summary>
        /// يمسح الخطر: الدائرة ترجع عادية والبانر يختفي بنعومة.
        /// </summary>
        private void ClearDangerAlarm()
        {
            // This is cleared first so the glow's repeat check returns false and no new cycle
            // begins.
            _dangerActive = false;
            StopDangerGlow();
            _controller.Drawable.DangerPhase = 0;
            foreach (var cc in _controller.Components) cc.IsDanger = false;   // الـ pulse يقف
            CircuitCanvas.Invalidate();
            // The banner fades out over 250 ms. After it is hidden its opacity is reset to 1, so a
            // later danger shows it at full strength.
            var bannerOut = new Animation(v => DangerBanner.Opacity = v, 1.0, 0);
            bannerOut.Commit(DangerBanner, "DangerBannerOut", 16, 250, null, (_, _) =>
            {
                DangerBanner.IsVisible = false;
                DangerBanner.Opacity = 1;
            });
        }

        /// <summary>
        /// صوت الإنذار.
        /// </summary>
        private static void PlayDangerAlarmSound()
        {
            // Played only from TriggerDangerAlarm, so it sounds once each time a danger begins.
            SoundService.PlayDangerAlarm();
        }

        /// <summary>
        /// يلف البلوك بمقبض سحب وأيقونة تعليق، ويخليه هدف إفلات لإعادة الترتيب.
        /// </summary>
        private View WrapWithDragDrop(View blockView, CodeBlock block)
        {
            // The border has no visible outline at first. It is outlined only while a dragged
            // block hovers over it.
            var wrapper = new Border
            {
                Padding = 0,
                StrokeThickness = 0,
                Stroke = Colors.Transparent,
                BackgroundColor = Colors.Transparent,
            };
            wrapper.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) };

            var handle = new Label
            {
                Text = "⠿",
                TextColor = Color.FromArgb("#3A4249"),
                FontSize = 13,
                VerticalOptions = LayoutOptions.Fill,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 20,
                Margin = new Thickness(2, 0, 0, 0),
            };
            var drag = new DragGestureRecognizer();
            // The undo snapshot is taken when the drag begins, before ReorderBlock changes any
            // list. _draggedBlock is the shared state that the drop targets check.
            drag.DragStarting += (_, _) =>
            {
                PushBlocksUndoSnapshot();
                _draggedBlock = block;
                wrapper.Opacity = 0.4;
            };
            // This runs on the source when the drag ends, whether or not a drop happened. It
            // clears the drag state and removes any hover outline still showing.
            drag.DropCompleted += (_, _) =>
            {
                _draggedBlock = null;
                wrapper.Opacity = 1;
                if (_dragHoverWrapper != null)
                {
                    _dragHoverWrapper.Stroke = Colors.Transparent;
                    _dragHoverWrapper.StrokeThickness = 0;
                    _dragHoverWrapper = null;
                }
            };
            handle.GestureRecognizers.Add(drag);

            bool hasComment = !string.IsNullOrWhiteSpace(block.Comment);
            var commentIcon = new Label
            {
                Text = "💬",
                TextColor = hasComment ? Color.FromArgb("#E3B341") : Color.FromArgb("#3A4249"),
                FontSize = 11,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 20,
                Margin = new Thickness(2, 0, 0, 0),
            };
            var commentPreview = new Label
            {
                Text = block.Comment ?? "",
                TextColor = Theme.SilkscreenDim,
                FontSize = 10,
                FontAttributes = FontAttributes.Italic,
                Margin = new Thickness(8, 1, 4, 2),
                LineBreakMode = LineBreakMode.TailTruncation,
                IsVisible = hasComment,
            };
            var commentTap = new TapGestureRecognizer();
            // The prompt starts from the current note and allows at most 200 characters.
            commentTap.Tapped += async (_, _) =>
            {
                var text = await SafeDisplayPromptAsync("💬 تعليق", "اكتب ملاحظة على هذا البلوك:", block.Comment ?? "", 200, null, null);
                // Null means the prompt was cancelled, so the note stays unchanged.
                if (text == null) return;
                // Blank input removes the note (null), and any other text is stored trimmed.
                block.Comment = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
                bool has = !string.IsNullOrWhiteSpace(block.Comment);
                // The icon and preview are updated in place with no rebuild, and then the code is
                // reported as modified.
                commentIcon.TextColor = has ? Color.FromArgb("#E3B341") : Color.FromArgb("#3A4249");
                commentPreview.Text = block.Comment ?? "";
                commentPreview.IsVisible = has;
                NotifyCodeModified();
            };
            commentIcon.GestureRecognizers.Add(commentTap);

            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            };
            // The layout is 2×2: handle and block on the first row, note icon and note preview on
            // the second.
            grid.Add(handle, 0, 0);
            grid.Add(blockView, 1, 0);
            grid.Add(commentIcon, 0, 1);
            grid.Add(commentPreview, 1, 1);
            wrapper.Content = grid;

            // The registry maps block ids to their wrappers so TryMoveWrapperView can move a view
            // without rebuilding. Blocks with a null Id are not registered.
            if (block.Id != null) _wrapperViews[block.Id] = wrapper;

            // الحاويات بتستقبل الإفلات على المقبض بس؛ الباقي على البلوك كله
            View dropTarget = IsContainerBlock(block) ? handle : wrapper;
            var drop = new DropGestureRecognizer { AllowDrop = true };
            drop.DragOver += (_, e) =>
            {
                // A drop is refused when nothing from this editor is being dragged or when a block
                // hovers over itself.
                if (_draggedBlock != null && _draggedBlock != block)
                {
                    e.AcceptedOperation = DataPackageOperation.Copy;
                    // Only one wrapper is outlined at a time. The previous hover target is cleared
                    // before this one is outlined in blue.
                    if (_dragHoverWrapper != wrapper)
                    {
                        if (_dragHoverWrapper != null)
                        {
                            _dragHoverWrapper.Stroke = Colors.Transparent;
                            _dragHoverWrapper.StrokeThickness = 0;
                        }
                        wrapper.Stroke = Color.FromArgb("#58A6FF");
                        wrapper.StrokeThickness = 2;
                        _dragHoverWrapper = wrapper;
                    }
                }
                else
                {
                    e.AcceptedOperation = DataPackageOperation.None;
                }
            };
            drop.DragLeave += (_, _) =>
            {
                wrapper.Stroke = Colors.Transparent;
                wrapper.StrokeThickness = 0;
                if (_dragHoverWrapper == wrapper) _dragHoverWrapper = null;
            };
            drop.Drop += (_, _) =>
            {
                wrapper.Stroke = Colors.Transparent;
                wrapper.StrokeThickness = 0;
                if (_dragHoverWrapper == wrapper) _dragHoverWrapper = null;
                if (_draggedBlock != null && _draggedBlock != block)
                {
                    // The dragged block is kept in a local and the shared field is cleared before
                    // reordering, so DropCompleted and later DragOver events see no active drag.
                    var dragged = _draggedBlock;
                    _draggedBlock = null;
                    ReorderBlock(dragged, block);
                }
            };
            dropTarget.GestureRecognizers.Add(drop);
            return wrapper;
        }

        /// <summary>
        /// ينقل البلوك المسحوب قبل البلوك الهدف. حاوية فاضية بتاخد البلوكات اللي بعدها
        /// لحد أول بلوك مستوى أعلى.
        /// </summary>
        private void ReorderBlock(CodeBlock dragged, CodeBlock target)
        {
            var fromList = FindParentList(dragged);
            var toList = FindParentList(target);
            // The move is refused when either block is not in the tree, when a block is dropped on
            // itself, or when the target lies inside the dragged block, which would create a
            // cycle. Top-level-only blocks may only move within _blocks.
            if (fromList == null || toList == null) return;
            if (dragged == target) return;
            if (IsDescendantOf(target, dragged)) return;
            if (IsTopLevelOnly(dragged) && toList != _blocks) return;

            // The block is removed before the target's index is looked up, so the index is right
            // within one list. For [A,B,C], dragging A onto C removes A to give [B,C], insertAt is
            // 1, and the result is [B,A,C].
            fromList.Remove(dragged);
            int insertAt = toList.IndexOf(target);
            if (insertAt < 0) insertAt = toList.Count;

            int end = insertAt;
            // An empty container takes in the blocks that follow the insert point up to the next
            // top-level-only block. For [Forever,X,Y,DefineFunction], dropping an empty While on X
            // takes in X and Y, giving [Forever,While,DefineFunction] with While holding [X,Y].
            if (IsContainerBlock(dragged) && IsEmptyContainer(dragged))
            {
                while (end < toList.Count && !IsTopLevelOnly(toList[end])) end++;
            }
            bool adopted = end > insertAt;
            if (adopted)
            {
                var absorbed = toList.GetRange(insertAt, end - insertAt);
                toList.RemoveRange(insertAt, absorbed.Count);
                dragged.Children.AddRange(absorbed);
                for (int i = 0; i < dragged.Children.Count; i++) dragged.Children[i].Order = i;
            }

            toList.Insert(insertAt, dragged);
            // Order is renumbered from 0 in every list that changed, so it matches list position
            // again.
            for (int i = 0; i < toList.Count; i++) toList[i].Order = i;
            if (fromList != toList)
            {
                for (int i = 0; i < fromList.Count; i++) fromList[i].Order = i;
            }

            // A simple move reuses the existing views when possible. Taking in blocks changes the
            // nesting, so that case always rebuilds.
            if (!adopted && TryMoveWrapperView(dragged, target)) NotifyCodeModified();
            else RebuildAndNotify();
            PlayBlockActionSound();
        }

        private static bool IsEmptyContainer(CodeBlock b) =>
            b.Children.Count == 0 && b.ElseIfBranches.Count == 0 && b.ElseChildren.Count == 0;

        private static bool IsTopLevelOnly(CodeBlock b) => b.BlockType switch
        {
            CodeBlockType.WhenRun or CodeBlockType.Forever or CodeBlockType.DefineFunction => true,
            _ => false,
        };

        private static bool IsDescendantOf(CodeBlock candidate, CodeBlock ancestor) =>
            AllBlocks(ancestor.Children).Contains(candidate)
            || AllBlocks(ancestor.ElseIfBranches).Contains(candidate)
            || AllBlocks(ancestor.ElseChildren).Contains(candidate);

        /// <summary>
        /// Walks up the Parent chain starting from view's parent, so an element does not count as
        /// inside itself. A null view returns false.
        /// </summary>
        private static bool IsInsideView(Element view, Element ancestor)
        {
            for (var p = view?.Parent; p != null; p = p.Parent)
            {
                if (p == ancestor) return true;
            }
            return false;
        }

        /// <summary>
        /// ينقل الـ view الجاهز بدل ما يعيد بناء كل البلوكات؛ بيرجع false لو مش ممكن.
        /// </summary>
        private bool TryMoveWrapperView(CodeBlock dragged, CodeBlock target)
        {
            if (dragged.Id == null || target.Id == null) return false;
            if (!_wrapperViews.TryGetValue(dragged.Id, out var draggedView)
                || !_wrapperViews.TryGetValue(target.Id, out var targetView)) return false;
            // Both views must still sit in a Layout, the target must still be a child of its
            // layout, both must be inside DynamicBlocks, and the target must not be nested in the
            // dragged view. Otherwise the caller rebuilds everything.
            if (draggedView.Parent is not Layout fromLayout || targetView.Parent is not Layout toLayout) return false;
            if (toLayout.Children.IndexOf(targetView) < 0) return false;
            if (!IsInsideView(draggedView, DynamicBlocks) || !IsInsideView(targetView, DynamicBlocks)
                || IsInsideView(targetView, draggedView)) return false;
            // The dragged view is removed before the target's index is read, for the same reason
            // as in ReorderBlock, so the view lands right before the target.
            fromLayout.Children.Remove(draggedView);
            toLayout.Children.Insert(toLayout.Children.IndexOf(targetView), draggedView);
            return true;
        }

        private void RemoveBlock(CodeBlock block)
        {
            // Top level is tried first. After that each block's three child lists are tried, and
            // the search stops at the first removal. A block that is not found leaves the tree
            // unchanged.
            if (_blocks.Remove(block)) return;
            foreach (var b in AllBlocks(_blocks))
            {
                if (b.Children.Remove(block)) return;
                if (b.ElseIfBranches.Remove(block)) return;
                if (b.ElseChildren.Remove(block)) return;
            }
        }

        private void UpdateSubExpiryChip()
        {
            // days is nullable. "is <= 5" is false for null, so the chip stays hidden when there
            // is no value, and it shows for zero or negative counts.
            var days = SubscriptionReminder.DaysLeft();
            SubExpiryChip.IsVisible = days is <= 5;
            // The label is written only when a count exists. When days is null the chip is hidden
            // and the label keeps its old text.
            if (days is int d) SubExpiryLbl.Text = SubscriptionReminder.DaysText(d);
        }

        private async void OnSubExpiryChipTapped(object sender, TappedEventArgs e)
        {
            // This is an async void handler, so any exception is logged here instead of escaping
            // into the UI thread.
            try
            {
                var expiry = SubscriptionService.Instance.Current.ExpiryDate;
                // The date line is added only when an expiry date exists and PromoDaysLeft has a
                // value. The date is shown in local time as day/month/year.
                string dateLine = expiry is DateTime exp && SubscriptionReminder.PromoDaysLeft().HasValue
                    ? $"\nينتهي يوم {exp.ToLocalTime():dd/MM/yyyy}."
                    : "";
                // The message reuses the chip's current label text, so it matches what the user
                // tapped.
                await DisplayAlertAsync("الاشتراك", SubExpiryLbl.Text + "." + dateLine + "\n\nجدّد الاشتراك عشان تفضل كل المزايا مفتوحة.", "حسناً");
            }
            catch (Exception ex)
            {
                CrashLogger.Write("SubExpiryChip", ex);
            }
        }
    }
}
