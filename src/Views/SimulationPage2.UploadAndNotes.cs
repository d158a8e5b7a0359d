/*
 * Drives the simulator page's secondary actions: sending the current sketch (exported from blocks
 * or taken from the code editor) or a one-time firmware to a USB board, short status toasts and a
 * once-a-day tip card, saving before opening the project list, restoring block trees, the movable
 * note sticker, theme cycling and panel toggles. Most handlers report back through ShowToastAsync,
 * where each new toast replaces the one showing. MarkDirty and MarkClean maintain the dirty flag
 * that ConfirmLeaveAsync reads, and the tournament checks there and in
 * ApplyTournamentRulesOnceAsync take priority over it.
 */
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CylaRex.Views {
    public partial class SimulationPage2 : ContentPage {
        /// <summary>
        /// _uploadInProgress makes a second tap ignored while an upload runs; once the button is
        /// disabled, the finally block restores the flag and the button on every exit, including
        /// the early returns for unfinished setup, no ports or a cancelled port pick.
        /// </summary>
        private async void OnUploadBoard(object sender, EventArgs e) {
            if (_uploadInProgress) return;
            if (!CodeReadyToRun()) return;
            // The sketch is built before the user chooses an action: in code mode it is the editor
            // text with normalized newlines, otherwise the blocks are exported with the engine's
            // button wiring, circuit hardware, board, Bluetooth module flag and matrix pins; the
            // firmware path never uses it.
            string sketch = _codeMode ? NormalizeNewlines(_codeText)
                : ArduinoExporter.Export(_blocks,
                    _engine.IsButtonOnGround, false,
                    CircuitHardware(), CurrentBoard, HasBtModule, MatrixPins);
            // The flag is set before the sheet, so a second tap while it is open is ignored.
            _uploadInProgress = true;
            string choice = await DisplayActionSheetAsync("رفع للوحة Arduino",
                "إلغاء", null,
                new[] { "⬆️ رفع الكود الحالي",
                        "📲 تجهيز اللوحة للأندرويد (مرة واحدة)" });
            // A dismissed sheet yields null; both null and the cancel label clear the flag and
            // return.
            if (choice == null || choice == "إلغاء") { _uploadInProgress = false; return; }
            // The firmware path is chosen by the emoji prefix of the second option, so editing
            // that label's first characters changes which path runs.
            bool flashFirmware = choice.StartsWith("📲");
            // Mega and ESP32 are refused for firmware flashing before the button is disabled, so
            // this return only clears the flag.
            if (flashFirmware
                && CurrentBoard is BoardKind.Mega or BoardKind.Esp32) {
                _uploadInProgress = false;
                await DisplayAlertAsync(
                    $"{BoardNameAr} من الكمبيوتر بس",
                    "الرفع من الموبايل شغّال مع أونو ونانو بس لحد دلوقتي." +
                    $"\nارفع على {BoardNameAr} من هنا: «رفع الكود الحالي».",
                    "حسناً");
                return;
            }
            _uploadInProgress = true;
            UploadBoardBtn.IsEnabled = false;
            UploadBoardBtn.Text = "⏳";
            try {
                // When EnsureAsync reports false the method returns without a message; the finally
                // block still re-enables the button.
                if (!await ArduinoSetupPage.EnsureAsync(this)) return;
                await ShowToastAsync("🔍", "جارٍ البحث عن المنافذ...",
                    accentHex: "#58A6FF", durationMs: 1500);
                // setupFailed is checked before the port count, so unfinished tooling is reported
                // as such and not as a missing board.
                var (ports, setupFailed) = await ArduinoUploadService.ListPortsAsync();
                if (setupFailed) {
                    await DisplayAlertAsync("أدوات الرفع مش جاهزة",
                        "التجهيز ما اكتملش. اضغط زر الرفع تاني عشان نكمّله.",
                        "حسناً");
                    return;
                }
                if (ports.Count == 0) {
                    await DisplayAlertAsync("لا توجد لوحة",
                        "لم يتم العثور على أي منفذ USB متصل بلوحة." +
                        "\nتأكد من الكابل (بيانات مش شحن فقط) وجرب تاني.",
                        "حسناً");
                    return;
                }
                ArduinoUploadService.DetectedPort port;
                // One port is used without asking; with several, the user picks by label, and a
                // cancel or an unmatched pick (FirstOrDefault gives null) ends the upload. Ports
                // sharing a label resolve to the first one.
                if (ports.Count == 1) {
                    port = ports[0];
                } else {
                    var choices = ports.Select(p => p.Label).ToArray();
                    string pick = await DisplayActionSheetAsync(
                        "اختر منفذ USB", "إلغاء", null, choices);
                    var chosen = ports.FirstOrDefault(p => p.Label == pick);
                    if (chosen == null) return;
                    port = chosen;
                }
                // Progress<T> runs its handler on the context captured here, so messages reach the
                // UI thread; each message is a new toast, so quick successive messages replace
                // each other and only the last stays its full 2.5 s.
                var progress = new Progress<string>(msg =>
                    ShowToastAsync("⚙️", msg, accentHex: "#58A6FF", durationMs: 2500));
                // Falls back to false when the engine has no Arduino model; the value is passed
                // only to the firmware flash.
                bool nanoOld = _engine.Arduino?.IsNano ?? false;
                var result = flashFirmware
                    ? await ArduinoUploadService.FlashAndroidFirmwareAsync(
                        progress, port, nanoOld)
                    : await ArduinoUploadService.UploadAsync(
                        sketch, progress, port, CurrentBoard);
                if (result.Success) {
                    await ShowToastAsync("✅", result.Message, durationMs: 3500);
                } else {
                    // Details are appended after a blank line only when present, so an empty
                    // Details shows just the message.
                    string details = string.IsNullOrEmpty(result.Details)
                        ? result.Message
                        : result.Message + "\n\n" + result.Details;
                    await DisplayAlertAsync("فشل الرفع", details, "حسناً");
                }
            } finally {
                UploadBoardBtn.Text = "⬆️";
                UploadBoardBtn.IsEnabled = true;
                _uploadInProgress = false;
            }
        }

        /// <summary>
        /// Only one toast is live: each call cancels the previous call's token, takes over
        /// _toastCts, then resets the border to transparent and 12 units above its rest position
        /// before sliding it in over 180 ms.
        /// </summary>
        private async Task ShowToastAsync(string icon, string message,
            string accentHex = "#3FB950", int durationMs = 2200) {
            // Cancel any current toast animation
            _toastCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _toastCts = cts;
            ToastBorder.CancelAnimations();

            ToastIcon.Text = icon;
            ToastText.Text = message;
            ToastBorder.Stroke = new SolidColorBrush(Color.FromArgb(accentHex));
            ToastBorder.Opacity = 0;
            ToastBorder.IsVisible = true;
            ToastBorder.TranslationY = -12;

            // Fade in
            try {
                await Task.WhenAll(
                    ToastBorder.FadeToAsync(1, 180, Easing.CubicOut),
                    ToastBorder.TranslateToAsync(0, 0, 180, Easing.CubicOut));
                // Only this wait observes the token; if a newer toast cancels it, this call skips
                // its own fade-out. For example, a 2200 ms toast interrupted after 1 s never fades
                // out and leaves the border to its successor.
                await Task.Delay(durationMs, cts.Token);
                // Fade out
                await Task.WhenAll(
                    ToastBorder.FadeToAsync(0, 240, Easing.CubicIn),
                    ToastBorder.TranslateToAsync(0, -8, 240, Easing.CubicIn));
            } catch (TaskCanceledException) {
                // A newer toast took over — we must NOT hide the border,
                // or it would cut off the newer toast's fade-in.
            } catch (ObjectDisposedException) {
                // The page went away while this toast was awaiting —
                // the layout is gone, so bail out.
            } finally {
                // Toast over. But if a newer toast already took over
                // (this cts got cancelled), hiding here would yank it
                // back off screen mid-fade-in.
                if (!cts.IsCancellationRequested) {
                    try { ToastBorder.IsVisible = false; }
                    catch (ObjectDisposedException) { }
                }
            }
        }

        /// <summary>
        /// Receives the pin, the value requested by analogWrite and the value actually applied;
        /// both go into the message so the learner can compare what was asked for with what the pin
        /// got.
        /// </summary>
        private void OnPwmOutOfRange(string pin, int raw, int actual) {
            string txt = $"قيمة analogWrite على {pin} وصلت {Theme.Digits(raw)}، " +
                $"والحد الأقصى ٢٥٥. الأردوينو الحقيقي بيلفّ ويبدأ من الأول " +
                $"(بقت {Theme.Digits(actual)})، " +
                "فاللمبة هتطفى وترجع تنوّر. صفّر المتغير أو حطّ حد: " +
                "لو var > 255 خليه 255.";
            // Posted to the main thread because the toast changes UI elements, so this handler can
            // be raised from any thread; the 7 s duration suits the longer text.
            MainThread.BeginInvokeOnMainThread(() => ShowToastAsync("⚠️", txt,
                accentHex: "#E3B341", durationMs: 7000));
        }

        private void WarnAboutImpossibleConditions(System.Collections.Generic.List<CodeInstruction> instructions) {
            System.Collections.Generic.List<string> labels;
            try { labels = _engine.FindImpossibleConditions(instructions); }
            catch { return; } // التحذير تزويدة — ما يوقعش الرن
            // Only the first label is shown and the rest become a count; with three labels the
            // toast shows the first plus a note about 2 more conditions.
            if (labels.Count == 0) return;
            string msg = labels[0];
            if (labels.Count > 1) msg += $"  (+{labels.Count - 1} شرط تاني بنفس المشكلة)";
            ShowToastAsync("⚠️", msg, accentHex: "#E3B341", durationMs: 10000);
        }

        /// <summary>
        /// The date is stored before the card appears, so the tip shows at most once per local day
        /// even if the page closes during the 700 ms wait or the entry animation.
        /// </summary>
        private async Task ShowTipToastAsync() {
            string today = System.DateTime.Today.ToString("yyyy-MM-dd");
            if (Preferences.Get("SimTipLastShownDate", "") == today) return;
            Preferences.Set("SimTipLastShownDate", today);
            await Task.Delay(700);
            // Same takeover pattern as the status toast but with its own token, so a status toast
            // never cancels the tip card or the other way round.
            _tipCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _tipCts = cts;
            TipToastBorder.CancelAnimations();
            var tip = TipsService.GetDailyTip();
            TipToastTitle.Text = tip.TitleAr;
            TipToastAr.Text = tip.Ar;
            TipToastTech.Text = tip.Tech;
            // The technical line is hidden when the tip has no Tech text.
            TipToastTech.IsVisible = tip.Tech != null;
            TipToastEn.Text = tip.En;
            TipProgressBar.Progress = 1.0;
            TipToastBorder.Opacity = 0;
            TipToastBorder.TranslationY = 30;
            TipToastBorder.IsVisible = true;
            await Task.WhenAll(
                TipToastBorder.FadeToAsync(1, 380, Easing.CubicOut),
                TipToastBorder.TranslateToAsync(0, 0, 380, Easing.CubicOut));
            // The bar drains from full to empty over the same 30 s as the dismiss delay, acting as
            // a countdown; it is not awaited, so the delay below starts at once.
            TipProgressBar.ProgressTo(0, 30000, Easing.Linear);
            try {
                // Cancelling _tipCts skips the automatic dismissal; whoever cancelled is then
                // responsible for hiding the card.
                await Task.Delay(30000, cts.Token);
                await DismissTipToastAsync();
            } catch (OperationCanceledException) { /* dismissed manually */ }
        }

        private async Task DismissTipToastAsync() {
            // Stops any running animation on the card so the exit fade and the 20-unit downward
            // slide over 280 ms don't compete with it; the card is hidden only after both finish.
            TipToastBorder.CancelAnimations();
            await Task.WhenAll(
                TipToastBorder.FadeToAsync(0, 280, Easing.CubicIn),
                TipToastBorder.TranslateToAsync(0, 20, 280, Easing.CubicIn));
            TipToastBorder.IsVisible = false;
        }

        private async void OnCloseTipToast(object s, EventArgs e) {
            // The pending 30 s wait is cancelled first so the automatic dismissal does not run a
            // second exit animation after this one.
            _tipCts?.Cancel();
            await DismissTipToastAsync();
        }

        // ── Projects ─────────────────────────────────────────────────────────

        private async void OnOpenProjects(object s, EventArgs e) {
            // Copies the full editor state into _currentProject before saving: circuit, block tree
            // with renumbered orders, else ids, code text and notes. ToList gives the project its
            // own lists, though the blocks in them are the same objects.
            _controller.CaptureCircuit(_currentProject);
            NormalizeBlockOrder(_blocks);
            _currentProject.CodeBlocks = _blocks.ToList();
            _currentProject.ElseAdded = _elseAdded.ToList();
            _currentProject.CodeText = CodeTextForSave();
            _currentProject.Notes = NoteEditor.Text ?? "";
            // Only a save blocked by the project limit leaves the page dirty; any other outcome
            // marks it clean. The projects page opens in both cases.
            if (await ProjectService.Instance.SaveAsync(
                    _currentProject) == ProjectService.SaveOutcome.BlockedByLimit) {
                await ShowToastAsync("🔒",
                    "مشروعك مش اتحفظ — الأساسي بيسمح بـ5 مشاريع",
                    accentHex: "#F0BB5C", durationMs: 3500);
            } else {
                MarkClean();
            }
            await Navigation.PushAsync(new ProjectsPage());
        }

        private void RestoreCodeBlocks(Project p) {
            _blocks.Clear();
            _elseAdded.Clear();
            // A project with no saved blocks gets a default WhenRun block at order 0 and Forever
            // at order 1; saved else ids are restored only together with saved blocks.
            if (p.CodeBlocks.Count > 0) {
                foreach (var b in p.CodeBlocks) _blocks.Add(b);
                foreach (var id in p.ElseAdded) _elseAdded.Add(id);
            } else {
                _blocks.Add(new CodeBlock { BlockType = CodeBlockType.WhenRun, Order = 0 });
                _blocks.Add(new CodeBlock { BlockType = CodeBlockType.Forever, Order = 1 });
            }
            // Orders are renumbered before motor references are resolved and the UI is rebuilt, so
            // both see contiguous orders.
            NormalizeBlockOrder(_blocks);
            CodeBlock.ResolveMotorReferences(_blocks);
            RebuildCodeUI();
            RestoreCodeText(p.CodeText);
        }

        /// <summary>
        /// Sets each block's Order to its index in its own list and recurses into children, else-if
        /// branches and else children, so every nested list is numbered from 0 separately; orders
        /// 0, 3, 7 become 0, 1, 2. Each of those child lists must be non-null.
        /// </summary>
        private static void NormalizeBlockOrder(System.Collections.Generic.List<CodeBlock> list) {
            for (int i = 0; i < list.Count; i++) {
                list[i].Order = i;
                NormalizeBlockOrder(list[i].Children);
                NormalizeBlockOrder(list[i].ElseIfBranches);
                NormalizeBlockOrder(list[i].ElseChildren);
            }
        }

        private void OnToggleNotes(object s, EventArgs e) {
            // Only shows or hides the sticker and tints the button; the note text, position and
            // size are kept.
            _notesPanelOpen = !_notesPanelOpen;
            NoteSticker.IsVisible = _notesPanelOpen;
            NotesBtn.BackgroundColor = _notesPanelOpen
                ? Color.FromArgb("#3D3200") : Theme.BoardRaised;
        }

        // ── Theme ────────────────────────────────────────────────────────────

        private void OnCycleTheme(object s, EventArgs e) {
            // The controller receives the theme first, then the button icon and page background
            // follow it; in the switch below, any theme other than Light or PcbGreen takes the
            // default entry.
            var next = CanvasThemePalette.Next(_controller.Theme);
            _controller.Theme = next;
            ThemeBtn.Text = CanvasThemePalette.Icon(next);
            BackgroundColor = CanvasThemePalette.Background(next);
            var (icon, label, accentHex) = next switch {
                CanvasTheme.Light    => ("☀", "فاتح", "#FFD700"),
                CanvasTheme.PcbGreen => ("🟢", "زيتي", "#3FB950"),
                _                    => ("🌙", "كحلي", "#58A6FF"),
            };
            // The toast task is not awaited, so the handler returns at once.
            _ = ShowToastAsync(icon, "الثيم: " + label,
                accentHex: accentHex);
        }

        // ── Note sticker drag / resize / edit ────────────────────────────────

        private void OnNoteStickerPan(object s, PanUpdatedEventArgs e) {
            // Pan totals are measured from the gesture start, so Started stores the origin and
            // each Running update sets an absolute position instead of adding deltas: start (40,
            // 10) plus total (25, -5) puts the sticker at (65, 5). Completed and Canceled keep the
            // last position.
            switch (e.StatusType) {
                case GestureStatus.Started:
                    _notePanStartX = NoteSticker.TranslationX;
                    _notePanStartY = NoteSticker.TranslationY;
                    break;
                case GestureStatus.Running:
                    NoteSticker.TranslationX = _notePanStartX + e.TotalX;
                    NoteSticker.TranslationY = _notePanStartY + e.TotalY;
                    break;
            }
        }

        private void OnNoteTextChanged(object s, TextChangedEventArgs e) {
            // Every text change writes the notes into the project and goes through MarkDirty,
            // which can also change the tournament state.
            _currentProject.Notes = NoteEditor.Text ?? "";
            MarkDirty();
        }

        private void OnNoteStickerResize(object s, PanUpdatedEventArgs e) {
            switch (e.StatusType) {
                case GestureStatus.Started:
                    _noteResizeStartW = NoteSticker.WidthRequest;
                    _noteResizeStartH = NoteSticker.HeightRequest;
                    // While dragging only the ghost outline is resized; the
                    // sticker takes the ghost's size when the drag ends.
                    NoteResizeGhost.TranslationX = NoteSticker.TranslationX;
                    NoteResizeGhost.TranslationY = NoteSticker.TranslationY;
                    NoteResizeGhost.WidthRequest = _noteResizeStartW;
                    NoteResizeGhost.HeightRequest = _noteResizeStartH;
                    NoteResizeGhost.IsVisible = true;
                    break;
                case GestureStatus.Running:
                    // The ghost stays at least 160 by 120; a 200-wide start dragged by -70 gives
                    // 160, not 130.
                    NoteResizeGhost.WidthRequest = Math.Max(160, _noteResizeStartW + e.TotalX);
                    NoteResizeGhost.HeightRequest = Math.Max(120, _noteResizeStartH + e.TotalY);
                    break;
                case GestureStatus.Completed:
                // A cancelled drag also commits the ghost's size to the sticker.
                case GestureStatus.Canceled:
                    NoteResizeGhost.IsVisible = false;
                    NoteSticker.WidthRequest = NoteResizeGhost.WidthRequest;
                    NoteSticker.HeightRequest = NoteResizeGhost.HeightRequest;
                    break;
            }
        }

        private void OnNoteFontIncrease(object s, TappedEventArgs e) {
            // Font size moves in steps of 2 and stops at 28 going up and at 8 going down.
            if (_noteFontSize >= 28) return;
            _noteFontSize += 2;
            NoteEditor.FontSize = _noteFontSize;
        }

        private void OnNoteFontDecrease(object s, TappedEventArgs e) {
            if (_noteFontSize <= 8) return;
            _noteFontSize -= 2;
            NoteEditor.FontSize = _noteFontSize;
        }

        /// <summary>
        /// Ignored while _suppressDirty is set. The first edit after a clean tournament submission
        /// clears that flag and marks the student inside again, so later WasInside checks treat
        /// them as entered; this happens once per submission and only when a tournament id exists.
        /// </summary>
        private void MarkDirty() {
            if (_suppressDirty) return;
            _isDirty = true;
            if (_tournamentSubmittedClean) {
                string tourneyId = _classChallenge?.TournamentId;
                if (tourneyId != null) {
                    _tournamentSubmittedClean = false;
                    TournamentGuard.MarkInside(tourneyId);
                }
            }
        }

        // بطولة شغالة فعلًا.
        private bool IsLiveTournament =>
            _classChallenge is { TournamentId: not null }
            && !_classChallenge.IsTestRun
            && !_classChallenge.TournamentEnded
            && !ClassroomService.Instance.IsTeacher;

        /// <summary>
        /// The body runs once per page. In a live tournament, a student already marked inside gets
        /// an exit recorded with the reason of closing the app or screen mid-challenge, and is then
        /// marked inside again.
        /// </summary>
        private async Task ApplyTournamentRulesOnceAsync() {
            if (_tournamentRulesApplied) return;
            _tournamentRulesApplied = true;
            if (IsLiveTournament) {
                if (TournamentGuard.WasInside(_classChallenge.TournamentId))
                    TournamentGuard.RecordExit(_classChallenge,
                        "قفل التطبيق أو الشاشة أثناء التحدي من غير تسليم");
                TournamentGuard.MarkInside(_classChallenge.TournamentId);
                return;
            }
            // Otherwise the lock check is skipped for view-only pages, teacher edits, test runs,
            // any tournament challenge and teachers.
            if (_viewOnly || _editTarget != null || _classChallenge?.IsTestRun == true ||
                _classChallenge?.TournamentId != null ||
                ClassroomService.Instance.IsTeacher) return;
            // The fetch is awaited before ActiveLock is read, and the lock comes from
            // TournamentGuard, not from the fetch's return value.
            await TournamentService.Instance.GetActiveTournamentAsync();
            var held = TournamentGuard.ActiveLock;
            if (held == null) return;
            _isDirty = false; // ما فيش حاجة بيخسرها — ما يعطلش الرجوع
            // The end time is converted to local time and formatted as hour, minutes and AM/PM
            // marker in the ar-EG culture, then passed through Theme.Digits.
            string when = Theme.Digits(held.Value.end.ToLocalTime().ToString(
                "h:mm tt", new System.Globalization.CultureInfo("ar-EG")));
            await SafeAlertAsync("🔒 المحاكي مقفول أثناء البطولة",
                $"بطولة «{held.Value.title}» شغالة دلوقتي لحد الساعة " +
                $"{when}.\nادخل التحدي من صفحة البطولة — المحاكي هيفتح " +
                "تاني أول ما البطولة تخلص.", "حسناً");
            // نرجع للصفحة اللي قبلنا بس لو إحنا لسه آخر صفحة في الستاك.
            try {
                // Window is null once the page is detached, and the top-of-stack check keeps a
                // page pushed meanwhile from being popped instead; a failed pop is logged, not
                // thrown.
                if (Window != null && Navigation.NavigationStack.LastOrDefault() == this)
                    await Navigation.PopAsync();
            } catch (Exception ex) {
                CrashLogger.Write("TournamentLock/pop", ex);
            }
        }

        private void MarkClean() => _isDirty = false;

        // ── Page back / top bar ──────────────────────────────────────────────

        private async Task<bool> ConfirmLeaveAsync() {
            // Returns true when leaving may go ahead. Checks run in priority order: a live
            // tournament the student entered always asks and records an exit on confirm; any other
            // live tournament leaves silently; then clean, view-only or code-return pages leave
            // freely; teacher edits, challenges and ordinary projects each get their own prompt.
            if (IsLiveTournament && _classChallenge != null &&
                TournamentGuard.WasInside(_classChallenge.TournamentId)) {
                // بطولة شغالة والدخول صار فعلًا: الخروج بيتحسب محاولة
                // (عدد المحاولات بيحدد البونص) — بنقول ده صراحة.
                if (!await DisplayAlertAsync(
                        "⚠️ الخروج هيتحسب محاولة",
                        "لو خرجت من التحدي دلوقتي من غير ما تسلّم، هتتسجّل " +
                        "عليك محاولة فاشلة وهتقلّ فرصتك في بونص الحل " +
                        "المبكر.\n\nحلّك محفوظ وتقدر تكمّله بعدين.",
                        "خروج وتسجيل المحاولة", "أكمّل التحدي"))
                    return false;
                TournamentGuard.RecordExit(_classChallenge,
                    "خرج من التحدي قبل التسليم");
                return true;
            }
            if (IsLiveTournament) return true;
            if (!_isDirty || _viewOnly || _codeReturn != null) return true;
            // المعلم بيعدّل حل التحدي ولسه ما حفظهوش (زرار 💾).
            if (_editTarget != null)
                return await DisplayAlertAsync("مغادرة بدون حفظ",
                    "التعديلات على حل التحدي لسه ما اتحفظتش على الطلاب (زرار 💾 فوق).\n" +
                    "تغادر بدونها؟", "نعم، غادر", "إلغاء");
            if (_challenge != null)
                return await DisplayAlertAsync("مغادرة التحدي",
                    "هل تريد مغادرة الصفحة؟ ستفقد التقدم الحالي.",
                    "نعم، غادر", "إلغاء");
            string choice = await DisplayActionSheetAsync("تغييرات غير محفوظة",
                "إلغاء", null, "💾 حفظ ومغادرة", "🚪 مغادرة بدون حفظ");
            // Only the save option depends on SaveProjectAsync's result; cancel or a dismissed
            // sheet (null) returns false.
            if (choice == "💾 حفظ ومغادرة") return await SaveProjectAsync(false);
            return choice == "🚪 مغادرة بدون حفظ";
        }

        private void OnToggleLeftPanel(object sender, EventArgs e) {
            // Manual override: turns off the narrow-window auto-hide so it
            // doesn't instantly fight this toggle back.
            _leftAutoHidden = false;
            SetLeftPanel(!_leftPanelVisible);
        }

        private void SetLeftPanel(bool visible) {
            // Keeps the flag, the border and the arrow glyph in step, then lets the floating
            // controls reposition around the panel.
            _leftPanelVisible = visible;
            LeftPanelBorder.IsVisible = visible;
            LeftPanelToggleBtn.Text = visible ? "◀" : "▶";
            UpdateFloatCtrlDodge(); // مربعات التصغير والتسجيل تتفاده
        }

        private void OnToggleRightToolbar(object sender, EventArgs e) {
            // Each bar toggle flips its flag and keeps visibility and the arrow glyph in step; the
            // glyph direction depends on the new state.
            _rightToolbarVisible = !_rightToolbarVisible;
            RightToolbarBorder.IsVisible = _rightToolbarVisible;
            RightToolbarToggleBtn.Text = _rightToolbarVisible ? "▶" : "◀";
        }

        private void OnToggleTopBar(object sender, EventArgs e) {
            _topBarVisible = !_topBarVisible;
            TopBar.IsVisible = _topBarVisible;
            TopBarToggleBtn.Text = _topBarVisible ? "▲" : "▼";
        }

        private void OnToggleBottomBar(object sender, EventArgs e) {
            _bottomBarVisible = !_bottomBarVisible;
            BottomBarBorder.IsVisible = _bottomBarVisible;
            BottomBarToggleBtn.Text = _bottomBarVisible ? "▼" : "▲";
        }

        private void OnToggleFullscreen(object sender, EventArgs e) {
            // Passes the inverse of the current fullscreen state to SetFullscreen.
            SetFullscreen(!_canvasFullscreen);
        }
    }
}
