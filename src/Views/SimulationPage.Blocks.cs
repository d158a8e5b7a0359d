using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views
{
    // ================================================================
    //  توليد واجهة البلوك
    // ================================================================
    public partial class SimulationPage2
    {
        private static Label Lbl(string t, string color, bool bold) =>
            new() { Text = t, TextColor = Color.FromArgb(color), FontSize = BlkFont,
                    FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
                    VerticalOptions = LayoutOptions.Center };

        /// <summary>شكل زر الحذف القياسي (لون، أبعاد، padding، radius).</summary>
        private Button DeleteButtonShell()
        {
            var btn = new Button
            {
                Text = "✕",
                TextColor = Color.FromArgb("#F85149"),
                BackgroundColor = Color.FromArgb("#2A1215"),
                FontSize = BlkBtnFnt,
                WidthRequest = BlkBtn,
                HeightRequest = BlkBtn,
                Padding = new Thickness(0),
                CornerRadius = 6,
            };
            return btn;
        }

        private Button DeleteBtn(CodeBlock block)
        {
            var btn = DeleteButtonShell();
            btn.Clicked += (_, _) =>
            {
                // Snapshot before RemoveBlock so that undo brings back the block that was deleted.
                PushBlocksUndoSnapshot();
                RemoveBlock(block);
                // حذف الـ wrapper مباشرة من الـ Layout بدلاً من إعادة بناء الكل.
                // لو ما لقيناه — نرجع لإعادة البناء الكاملة.
                if (_wrapperViews.TryGetValue(block.Id, out var wrapper) &&
                    wrapper.Parent is Layout p)
                {
                    // Removing only this wrapper avoids a full rebuild. The cached view, border
                    // and selection entries for the id must go with it, or the lookups would keep
                    // pointing at a detached view.
                    p.Children.Remove(wrapper);
                    _wrapperViews.Remove(block.Id);
                    _shellBorders.Remove(block.Id);
                    _selectedIds.Remove(block.Id);
                }
                else RebuildCodeUI();
                NotifyCodeModified();
            };
            return btn;
        }

        // ================================================================
        //  Clear / Delete / Copy / Paste
        // ================================================================

        private async void OnClearBlocks(object? s, EventArgs e)
        {
            // لو القايمة فيها بلوكات When Run فقط فلا شيء يُمسح — لا نطلب تأكيداً.
            bool onlyWhenRunPresent = _blocks.All(b => b.BlockType == CodeBlockType.WhenRun);
            // WhenRun blocks are never removed, so a list holding only those, or an empty list,
            // has nothing to clear and the dialog is skipped.
            if (onlyWhenRunPresent) return;
            bool confirm = await DisplayAlertAsync(
                "تأكيد المسح", "هيتم مسح كل البلوكات، متأكد؟",
                "🗑 مسح الكل", "إلغاء");
            if (!confirm) return;
            // The snapshot is taken only after confirmation, so a cancelled clear leaves no undo
            // entry and keeps redo.
            PushBlocksUndoSnapshot();
            // بلوك "When Run" لا يُحذف.
            _blocks.RemoveAll(b => b.BlockType != CodeBlockType.WhenRun);
            _elseAdded.Clear();
            _selectedIds.Clear();
            RebuildAndNotify();
        }

        private void OnDeleteSelected(object? s, EventArgs e)
        {
            DeleteSelectedBlock();
        }

        private void OnCopyBlock(object? s, EventArgs e) => CopySelectedBlock();
        private void OnPasteBlock(object? s, EventArgs e) => PasteBlock();

        // ================================================================
        //  Undo / Redo — لتعديلات قائمة البلوكات
        // ================================================================
        // لقطات JSON كاملة لقائمة البلوكات + `_elseAdded` قبل كل تعديل،
        // في قائمة للعودة (Undo) وقائمة للأمام (Redo). كل تعديل جديد
        // يفرّغ الـ Redo فوراً. الحد 30 لقطة في مسار الـ Undo.

        private void OnBlocksUndo(object? s, EventArgs e) => UndoBlocks();
        private void OnBlocksRedo(object? s, EventArgs e) => RedoBlocks();

        private bool CanUndoBlocks => _blocksUndoStack.Count > 0;
        private bool CanRedoBlocks => _blocksRedoStack.Count > 0;

        /// <summary>التقط لقطة JSON من قائمة البلوكات + _elseAdded.</summary>
        private string CaptureBlocksSnapshot()
        {
            // Blocks holds the live list, but it is serialized immediately below, so the snapshot
            // never aliases later changes. ElseAdded is copied into a new collection.
            var snap = new BlocksSnapshot
            {
                Blocks = _blocks,
                ElseAdded = [.. _elseAdded],
            };
            return System.Text.Json.JsonSerializer.Serialize(snap);
        }

        /// <summary>سجّل الحالة الحالية في الـ Undo Stack — يُستدعى قبل أي تعديل
        /// في القائمة. يفرّغ الـ Redo Stack (تعديل جديد = redo مفقود).</summary>
        private void PushBlocksUndoSnapshot()
        {
            // Serializing captures the blocks by value. Later in-place edits to the same CodeBlock
            // objects therefore cannot alter a snapshot that is already stored.
            _blocksUndoStack.Add(CaptureBlocksSnapshot());
            // This caps undo history at 30 entries by dropping the oldest. A 31st push leaves
            // entries 2 through 31.
            if (_blocksUndoStack.Count > 30)
                _blocksUndoStack.RemoveAt(0);
            // Any new edit invalidates the redo path, so redo stays empty until the next
            // UndoBlocks.
            _blocksRedoStack.Clear();
            UpdateBlocksUndoRedoButtons();
        }

        /// <summary>تراجع عن آخر تعديل (لو في Undo Stack).</summary>
        private void UndoBlocks()
        {
            if (_blocksUndoStack.Count == 0) return;
            // Capture the current state for redo before restoring, because RestoreBlocksSnapshot
            // replaces _blocks in place and the present state would otherwise be lost.
            _blocksRedoStack.Add(CaptureBlocksSnapshot());
            var prev = _blocksUndoStack[^1];
            RestoreBlocksSnapshot(prev);
            // The snapshot is popped only after it has been restored. If RestoreBlocksSnapshot
            // returns early on a null deserialize, the entry is still dropped here while the redo
            // entry pushed above stays.
            _blocksUndoStack.RemoveAt(_blocksUndoStack.Count - 1);
            UpdateBlocksUndoRedoButtons();
        }

        /// <summary>إعادة ما ألغيته (لو في Redo Stack).</summary>
        private void RedoBlocks()
        {
            if (_blocksRedoStack.Count == 0) return;
            // This mirrors UndoBlocks: the current state goes onto the undo stack without clearing
            // redo, so repeated redo steps keep their remaining history.
            _blocksUndoStack.Add(CaptureBlocksSnapshot());
            var next = _blocksRedoStack[^1];
            RestoreBlocksSnapshot(next);
            _blocksRedoStack.RemoveAt(_blocksRedoStack.Count - 1);
            UpdateBlocksUndoRedoButtons();
        }

        /// <summary>استعد الحالة من لقطة JSON — استبدل محتوى قائمة البلوكات
        /// (.Clear + .AddRange في نفس الـ list instance) + _elseAdded،
        /// ثم أعد البناء البصري.</summary>
        private void RestoreBlocksSnapshot(string json)
        {
            var snap = System.Text.Json.JsonSerializer.Deserialize<BlocksSnapshot>(json);
            if (snap == null) return;
            _blocks.Clear();
            // The list is refilled in place rather than reassigned, so any code holding a
            // reference to _blocks sees the restored contents.
            _blocks.AddRange(snap.Blocks);
            _elseAdded.Clear();
            foreach (var id in snap.ElseAdded) _elseAdded.Add(id);
            // التحديد قد لا يكون صالحاً على الحالة المستعادة — مسحه.
            _selectedIds.Clear();
            RebuildAndNotify();
        }

        /// <summary>الأزرار تصبح شفافة 35% لما الـ Stack فاضي، وIsEnabled
        /// يمنع الضغط عليها وقتها.</summary>
        private void UpdateBlocksUndoRedoButtons()
        {
            bool canU = CanUndoBlocks, canR = CanRedoBlocks;
            BlocksUndoBtn.Opacity = canU ? 1.0 : 0.35;
            BlocksUndoBtn.IsEnabled = canU;
            BlocksRedoBtn.Opacity = canR ? 1.0 : 0.35;
            BlocksRedoBtn.IsEnabled = canR;
        }

        private void DeleteSelectedBlock()
        {
            // With nothing selected, return before pushing a snapshot so that a no-op leaves undo
            // and redo untouched.
            if (_selectedIds.Count == 0) return;
            PushBlocksUndoSnapshot();
            // ToList copies the ids first because RemoveBlock may change the selection while the
            // loop runs.
            foreach (var id in _selectedIds.ToList())   // ToList: حذف أمان أثناء الـ iteration
            {
                if (id.EndsWith("_else"))
                {
                    // An id ending in "_else" stands for the else branch of a parent. Stripping
                    // the suffix gives the parent id, so "b7_else" becomes "b7". Deleting it
                    // empties ElseChildren and unregisters the branch instead of removing the
                    // parent.
                    var parentId = id[..^"_else".Length];
                    var parent = AllBlocks(_blocks).FirstOrDefault(b => b.Id == parentId);
                    if (parent != null) { _elseAdded.Remove(parent.Id); parent.ElseChildren.Clear(); }
                    continue;
                }
                // معرّفات elseif تُتجاهل هنا.
                if (id.EndsWith("_elseif")) continue;
                var block = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
                if (block != null) RemoveBlock(block);
            }
            _selectedIds.Clear();
            RebuildAndNotify();
            PlayDeleteSound();
        }

        private void CopySelectedBlock()
        {
            // Only the first selected block that resolves is copied, in _selectedIds enumeration
            // order. Else-branch ids are skipped because they are not blocks themselves.
            foreach (var id in _selectedIds)
            {
                if (id.EndsWith("_else")) continue;
                var block = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
                // The clipboard holds a deep copy, so later edits to the source block do not
                // change what gets pasted.
                if (block != null) { _clipboardBlock = DeepCopy(block); return; }
            }
        }

        private void PasteBlock()
        {
            if (_clipboardBlock == null) return;
            PushBlocksUndoSnapshot();
            // Copying again on every paste gives each pasted block its own object graph, so the
            // same clipboard can be pasted more than once.
            var copy = DeepCopy(_clipboardBlock);

            // أين نلصق — داخل الـ block المحدد أو في آخر القائمة
            List<CodeBlock> target = _blocks;
            // The first selected id that names an else branch or a container block picks the
            // target. If none does, the paste goes at the end of the top-level list.
            foreach (var id in _selectedIds)
            {
                if (copy.BlockType is CodeBlockType.WhenRun or CodeBlockType.Forever or CodeBlockType.DefineFunction) break;
                if (id.EndsWith("_else"))
                {
                    var parentId = id[..^"_else".Length];
                    var parent = AllBlocks(_blocks).FirstOrDefault(b => b.Id == parentId);
                    if (parent == null) { continue; }
                    target = parent.ElseChildren;
                    break;
                }
                var block = AllBlocks(_blocks).FirstOrDefault(b => b.Id == id);
                if (block != null && IsContainerBlock(block)) { target = block.Children; break; }
            }

            // Order is set to the index it will take, so pasting into a list of 3 gives Order 3.
            copy.Order = target.Count;
            target.Add(copy);
            _selectedIds.Clear();
            // Selecting the pasted block makes the next paste nest inside it when it is a
            // container.
            _selectedIds.Add(copy.Id);
            RebuildAndNotify();
            PlayBlockActionSound();
        }

        private static bool IsContainerBlock(CodeBlock b) =>
            b.BlockType is CodeBlockType.If or CodeBlockType.ForLoop
                        or CodeBlockType.While or CodeBlockType.RepeatN
                        or CodeBlockType.DefineFunction;

        private CodeBlock DeepCopy(CodeBlock src)
        {
            // Id is not copied, so each copy gets whatever Id a new CodeBlock starts with. Order
            // is copied, and PasteBlock then overwrites it for the pasted root.
            var copy = new CodeBlock
            {
                BlockType = src.BlockType,
                SelectedPin = src.SelectedPin, SelectedState = src.SelectedState,
                DelayMs = src.DelayMs, RepeatCount = src.RepeatCount,
                ConditionPin = src.ConditionPin, ConditionState = src.ConditionState,
                ConditionOp = src.ConditionOp, ConditionValue = src.ConditionValue,
                LogicOp = src.LogicOp,
                Condition2Pin = src.Condition2Pin, Condition2State = src.Condition2State,
                Condition2Op = src.Condition2Op, Condition2Value = src.Condition2Value,
                ExtraConditions = ConditionTerm.CloneAll(src.ExtraConditions),
                PwmValue = src.PwmValue,
                MapSourcePin = src.MapSourcePin,
                MapFromLow = src.MapFromLow, MapFromHigh = src.MapFromHigh,
                MapToLow = src.MapToLow, MapToHigh = src.MapToHigh,
                MapTargetPin = src.MapTargetPin,
                MotorName = src.MotorName,
                MotorEnaPin = src.MotorEnaPin, MotorIn1Pin = src.MotorIn1Pin,
                MotorIn2Pin = src.MotorIn2Pin, MotorSpeed = src.MotorSpeed,
                MotorDirection = src.MotorDirection,
                ServoPin = src.ServoPin, ServoAngle = src.ServoAngle,
                SerialBaud = src.SerialBaud, SerialMessage = src.SerialMessage,
                SerialPin = src.SerialPin, SerialPrintPin = src.SerialPrintPin,
                BtBaud = src.BtBaud, BtTxPin = src.BtTxPin, BtRxPin = src.BtRxPin,
                UltrasonicTrigPin = src.UltrasonicTrigPin,
                UltrasonicEchoPin = src.UltrasonicEchoPin,
                RgbRedPin = src.RgbRedPin, RgbGreenPin = src.RgbGreenPin, RgbBluePin = src.RgbBluePin,
                RgbRedValue = src.RgbRedValue, RgbGreenValue = src.RgbGreenValue, RgbBlueValue = src.RgbBlueValue,
                LcdRow = src.LcdRow, LcdCol = src.LcdCol,
                LcdText = src.LcdText, LcdPrintVar = src.LcdPrintVar,
                LcdVarName = src.LcdVarName, LcdBacklightOn = src.LcdBacklightOn,
                InputMode = src.InputMode, LcdFontSize = src.LcdFontSize, LcdFontColor = src.LcdFontColor,
                VariableName = src.VariableName, VariableValue = src.VariableValue,
                VariableFromPin = src.VariableFromPin,
                VariableSourcePin = src.VariableSourcePin,
                FunctionName = src.FunctionName,
                UseVariableForValue = src.UseVariableForValue,
                ValueVariableName = src.ValueVariableName,
                Order = src.Order, Comment = src.Comment,
            };
            // بلوك Else مسجّل في _elseAdded — النسخة تحتاج نفس التسجيل.
            if (_elseAdded.Contains(src.Id)) _elseAdded.Add(copy.Id);
            // Recursing through children, else-if branches and else children copies the whole
            // subtree, and registers each nested copy the same way.
            foreach (var c in src.Children) copy.Children.Add(DeepCopy(c));
            foreach (var c in src.ElseIfBranches) copy.ElseIfBranches.Add(DeepCopy(c));
            foreach (var c in src.ElseChildren) copy.ElseChildren.Add(DeepCopy(c));
            return copy;
        }

        // صوت ناعم عند اللصق.
        private static void PlayBlockActionSound() => SoundService.PlayGentle();

        /// <summary>صوت "فرقعة" عند الحذف.</summary>
        private static void PlayDeleteSound() => SoundService.PlayPoof();

        // ================================================================
        //  إنذار خطر فوري — تحقق فعلي من الدائرة لا من الكود
        // ================================================================
        // CircuitValidator.GetCriticalDangers يكشف الأخطار الحرجة في الدائرة
        // المرسومة؛ كل خطر يحمل القطعة المتأثرة ونص السبب.

        /// <summary>قيّم الدائرة على الـ main thread — يُستدعى عند كل تغيير
        /// في توصيلات الأسلاك.</summary>
        private void OnWireTopologyChanged()
        {
            // Marshal onto the main thread because this touches UI elements and component flags
            // that the canvas draws.
            MainThread.BeginInvokeOnMainThread(CheckAndTriggerDangerAlarm);
        }

        private void CheckAndTriggerDangerAlarm()
        {
            var dangers = CircuitValidator.GetCriticalDangers(_engine);
            // مسح كل العلامات أولاً — مرة واحدة.
            foreach (var c in _controller.Components)
                c.IsDanger = false;

            if (dangers.Count == 0)
            {
                // Tear down only when an alarm is active, which avoids restarting the banner
                // fade-out on every safe change.
                if (_dangerActive) ClearDangerAlarm();
                return;
            }

            // علّم القطعة المرسومة التي تحمل أي pin من القطعة المتأثرة.
            foreach (var (model, _) in dangers.Where(d => d.Item1 != null))
            {
                var canvas = _controller.Components.FirstOrDefault(cc =>
                    cc.Pins.Any(p => model!.Pins.Contains(p.ModelPin)));
                if (canvas != null)
                    canvas.IsDanger = true;
            }

            _controller.Drawable.DangerPhase = 0.5f;
            CircuitCanvas.Invalidate();

            // نص البانر (سبب أول خطر).
            DangerBannerLbl.Text = dangers[0].Item2;
            DangerBanner.AbortAnimation("DangerBannerOut");
            DangerBanner.IsVisible = true;
            DangerBanner.Opacity = 1;
            // فعّل الصوت/النبضة فقط عند بداية الخطر، لا كل تغيير في التوصيلات.
            if (!_dangerActive) TriggerDangerAlarm();
        }

        private void TriggerDangerAlarm()
        {
            _dangerActive = true;
            PlayDangerAlarmSound();  // صوت إنذار مرة واحدة
            StartDangerGlow();       // حلقة حمراء نابضة طالما الخطر قائم
        }

        // حلقة الخطر النابضة — تتكرر طالما _dangerActive.
        private void StartDangerGlow()
        {
            _controller.Drawable.DangerPhase = 0.5f;
            DangerGlowBorder.IsVisible = true;
            DangerGlowBorder.Opacity = 1;
            var fadeOut = new Animation(v => DangerGlowBorder.Opacity = v, 1, 0.15);
            var fadeIn = new Animation(v => DangerGlowBorder.Opacity = v, 0.15, 1);
            var pulse = new Animation();
            pulse.Add(0, 0.5, fadeOut);
            pulse.Add(0.5, 1, fadeIn);
            // The pulse takes 700 ms, fading 1 to 0.15 and back. It repeats while _dangerActive is
            // true, so clearing the flag ends it after the current cycle.
            pulse.Commit(DangerGlowBorder, "DangerGlow", 16, 700, Easing.SinInOut, null,
                () => _dangerActive);
        }

        private void StopDangerGlow()
        {
            // Abort at once instead of waiting for the repeat check to fail, and reset Opacity so
            // the next StartDangerGlow begins fully visible.
            DangerGlowBorder.AbortAnimation("DangerGlow");
            DangerGlowBorder.IsVisible = false;
            DangerGlowBorder.Opacity = 1;
        }

        /// <summary>أطفئ الإنذار عند زوال الخطر: مسح العلامات، إيقاف الحلقة،
        /// وإخفاء البانر.</summary>
        private void ClearDangerAlarm()
        {
            // Clear the flag first so the pulse's repeat predicate is false before its animation
            // is aborted.
            _dangerActive = false;
            StopDangerGlow();
            _controller.Drawable.DangerPhase = 0;
            foreach (var c in _controller.Components) c.IsDanger = false;
            CircuitCanvas.Invalidate();
            // اختفاء البانر بشكل مرئي (fade-out خفيف).
            new Animation(v => DangerBanner.Opacity = v, 1, 0)
                .Commit(DangerBanner, "DangerBannerOut", 16, 250, null,
                    (_, _) => { DangerBanner.IsVisible = false; DangerBanner.Opacity = 1; });
        }

        /// <summary>صوت الإنذار — يُلعب مرة واحدة عند بدء الخطر، لا كل مرة
        /// يُعاد التحقق.</summary>
        private static void PlayDangerAlarmSound() => SoundService.PlayDangerAlarm();
    }
}
