/*
 * Runs the simulation page's window-level lifecycle and commands: showing the page, closing the
 * window, keyboard shortcuts, saving, exporting, uploading to a board, and transient
 * notifications. OnAppearing refreshes the header and starts the session work. It forces the
 * toolbars and component groups open, then wires the top-bar wheel scrolling, the close
 * interception and the key handlers onto the native WinUI window. Because appearing can happen
 * more than once, each hook keeps its delegate in a field and removes it before adding it, or
 * checks a field first, so repeated visits do not stack registrations. Saving, closing and upload
 * share page state such as _isDirty and _uploadInProgress. The toast and tip banners each own a
 * cancellation source that a newer banner cancels before taking over the same visual element.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    /// <summary>
    /// Runs every time the page is shown, not once per page instance, so everything below must
    /// tolerate being repeated.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        ProjectNameLabel.Text = _currentProject.Name;
        UpdateSubExpiryChip();
        StartWorkClock();
        // The returned work is not awaited here, so the rest of OnAppearing carries on while it
        // may still be pending.
        ApplyTournamentRulesOnceAsync();  // ربط نتيجة التحدي قبل أي حفظ (مرة واحدة)
        // The lock check runs on the UI dispatcher half a second later and is skipped once
        // _blocksLockChecked is true.
        if (!_blocksLockChecked)
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500),
                () => { ApplyBlocksLockOnceAsync(); });  // بعد ما الصفحة تستقر

        // Expand a component group (and flip its arrow) if it is collapsed
        void OpenGroup(VerticalStackLayout group, Label arrow)
        {
            // Acts only when the group is hidden, so an already open group and its arrow glyph are
            // left untouched.
            if (!group.IsVisible)
            {
                group.IsVisible = true;
                arrow.Text = "▼";
            }
        }

        // دخول التحدي كإدارة: وضع التحدي المحمي
        if (_classChallenge?.TournamentId is not null)
            ScreenshotGuard.Enable(this);

        // رحلة البداية للطالب قبل أي نافذة تاني
        if (_classChallenge is not null && !_shownTestIntro && !_guided)
        {
            // The flag is set before the tour starts, so a later appearance does not launch it
            // again. The tours are mutually exclusive: a guided user inside a challenge gets the
            // guided intro, because this branch requires !_guided.
            _shownTestIntro = true;
            _ = RunChallengeWelcomeAsync();
        }

        // رحلة تعريفية تفاعلية للمستخدم الحر
        if (_guided && !_shownTestIntro)
        {
            // Shares _shownTestIntro with the challenge welcome, so at most one of the two tours
            // runs per page instance.
            _shownTestIntro = true;
            _ = RunGuidedIntroAsync();
        }

        // تحريك الزر العائم تحت الشريط/الأزرار لو لازم
        UpdateFloatCtrlDodge();

        // Show main UI panels by default
        
        if (!_topBarVisible)
        {
            // The flag, the visibility and the toggle glyph are set together so they stay in step
            // whatever state the bar was left in.
            _topBarVisible = true;
            TopBar.IsVisible = true;
            TopBarToggleBtn.Text = "▲";
        }
        if (!_rightToolbarVisible)
        {
            _rightToolbarVisible = true;
            RightToolbarBorder.IsVisible = true;
            RightToolbarToggleBtn.Text = "▶";
        }
        if (!_bottomBarVisible)
        {
            _bottomBarVisible = true;
            BottomBarBorder.IsVisible = true;
            BottomBarToggleBtn.Text = "▼";
        }
        // Every component group opens by default.
        OpenGroup(LightsGroup, LightsArrow);
        OpenGroup(PassiveGroup, PassiveArrow);
        OpenGroup(ActuatorsGroup, ActuatorsArrow);
        OpenGroup(MotorsGroup, MotorsArrow);
        OpenGroup(SensorsGroup, SensorsArrow);
        OpenGroup(PowerGroup, PowerArrow);

        // G25: scroll the top bar with the mouse wheel (after the layout exists)
        HookTopBarWheelScroll();

        // اعتراض زر الإغلاق + اختصارات لوحة المفاتيح
        if (Window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window win) return;
        // Reached only when the page's window is a WinUI Window. Otherwise the method returned
        // above, and the close hook, the shortcuts and the daily tip are all skipped.
        HookWindowClosing(win);
        // Caching the delegates gives RemoveHandler and AddHandler the same instances on every
        // appearance, so the removal below matches the earlier registration.
        _keyDownHnd ??= OnKeyDown;
        _keyUpHnd   ??= OnKeyUp;
        // إزالة التسجيل القديم قبل الإضافة: handledEventsToo:true بيخلّي
        // الـhandler يشتغل حتى لو الحدث اتبلع جوّا الشجرة، فلو رجعنا نعمل
        // OnAppearing تاني لازم نتأكد إن مفيش نسخة قديمة متسجّلة قبل ما
        // نضيف نسخة جديدة. الـRemove بدون تأثير لو مفيش handler متسجّل،
        // فالكود ده آمن.
        win.Content.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, _keyDownHnd);
        win.Content.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyUpEvent, _keyUpHnd);
        // Registered on the window's root content, so shortcuts are seen wherever focus sits
        // inside the page.
        win.Content.AddHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, _keyDownHnd,
            handledEventsToo: true);
        win.Content.AddHandler(Microsoft.UI.Xaml.UIElement.KeyUpEvent, _keyUpHnd,
            handledEventsToo: true);

        // تلميح اليوم — مرة يومياً فقط
        if (_classChallenge is null) _ = ShowTipToastAsync();
    }

    // ───────── Top-bar mouse-wheel scroll ─────────
    private void HookTopBarWheelScroll()
    {
        // Does nothing when the bar has not been created.
        if (TopBar is null) return;
        // G25: the native platform view may not exist yet during OnAppearing —
        // attach whenever the handler/layout appears (idempotent)
        TopBar.HandlerChanged -= OnTopBarHandlerChanged;
        // Unsubscribing first keeps exactly one subscription per event even though this runs on
        // every appearance.
        TopBar.HandlerChanged += OnTopBarHandlerChanged;
        TopBar.Loaded -= OnTopBarLoaded;
        TopBar.Loaded += OnTopBarLoaded;
        // Also tries at once, in case the native view already exists and neither event fires
        // again.
        AttachTopBarWheel();
    }
    private void OnTopBarHandlerChanged(object? s, EventArgs e) => AttachTopBarWheel();
    private void OnTopBarLoaded(object? s, EventArgs e) => AttachTopBarWheel();
    private void AttachTopBarWheel()
    {
        // Can be reached up to three times per hook (directly, on handler change, on load). It
        // returns quietly until a native view exists.
        if (TopBar?.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement native) return;
        // G25: a native pointer-wheel handler scrolls the bar horizontally and
        // marks the event handled.
        _topBarWheelHnd ??= (s, e) =>
        {
            // The wheel delta is positive when the wheel rolls away from the user. A delta of 0
            // carries no scroll and is ignored.
            int d = e.GetCurrentPoint(s as Microsoft.UI.Xaml.UIElement).Properties.MouseWheelDelta;
            if (d == 0) return;
            // Acts only when the event's sender is a ScrollViewer. Any other sender leaves the
            // event unhandled so it can bubble on.
            if (s is Microsoft.UI.Xaml.Controls.ScrollViewer sv)
            {
                // The vertical scroll becomes horizontal movement: with the offset at 300 and a
                // delta of 120, the bar moves to 180, toward its start.
                sv.ChangeView(sv.HorizontalOffset - d, null, null, disableAnimation: true);
                e.Handled = true;
            }
        };
        // Remove-then-add with the cached delegate leaves a single registration. The final true
        // lets the handler run even when an inner element already handled the wheel.
        native.RemoveHandler(
            Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent, _topBarWheelHnd);
        native.AddHandler(
            Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent, _topBarWheelHnd, true);
    }

    private void HookWindowClosing(Microsoft.UI.Xaml.Window win)
    {
        // Once a handler is stored, later appearances do not subscribe again. If the AppWindow
        // lookup fails, the field stays null and the next appearance retries.
        if (_closingHandler is not null) return;
        // Goes from the WinUI window to its HWND, then to a WindowId, then to the AppWindow,
        // because the cancellable Closing event lives on AppWindow.
        var hwnd = WindowNative.GetWindowHandle(win);
        WindowId wid = Win32Interop.GetWindowIdFromWindow(hwnd);
        _appWindow = AppWindow.GetFromWindowId(wid);
        if (_appWindow is null) return;
        // Intercept the close button: confirm before losing unsaved work
        _closingHandler = async (_, args) =>
        {
            // G32: live tournament + WAS actually inside = closing forfeits an
            // attempt → confirm (a team must not escape by closing the app)
            if (IsLiveTournament)
            {
                var tid = _classChallenge?.TournamentId;
                // The forfeit confirmation appears only when the guard reports the user was inside
                // this tournament. Otherwise control falls through to the unsaved-work check.
                if (tid is not null && TournamentGuard.WasInside(tid))
                {
                    // Cancel must be set before the first await: the event source reads
                    // args.Cancel when the async handler yields, so setting it after awaiting
                    // would be too late. The app is then quit explicitly once the user confirms.
                    args.Cancel = true;
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        bool close = await DisplayAlertAsync(
                            "⚠️ الخروج هيتحسب محاولة",
                            "لو قفلت البرنامج من غير ما تسلّم، هتتسجّل عليك محاولة فاشلة أول ما تفتحه تاني.",
                            "قفل وتسجيل المحاولة", "أكمّل التحدي");
                        if (close)
                        {
                            // Progress and worked time are recorded before the dirty flag is
                            // cleared and the app quits, so the forfeited attempt is stored before
                            // exit.
                            SaveChallengeProgress();  // حفظ التقدّم + المحاولة الفاشلة
                            BankWorkTime();
                            _isDirty = false;
                            Application.Current?.Quit();
                        }
                    });
                    // Skips the unsaved-work prompt, so in this case the dialog above is the only
                    // close confirmation.
                    return;
                }
            }
            // No unsaved work → close silently.
            if (!_isDirty) return;
            // Cancelled synchronously for the same reason as above; each branch that really closes
            // calls Quit itself.
            args.Cancel = true;
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var action = await DisplayActionSheetAsync(
                    "تغييرات غير محفوظة", "إلغاء", null,
                    "💾 حفظ وإغلاق", "🚪 إغلاق بدون حفظ");
                // The choice is matched by exact button text, so these strings must stay identical
                // to the ones passed to the sheet. Cancelling or dismissing matches neither
                // branch, which leaves the window open.
                if (action == "💾 حفظ وإغلاق")
                {
                    // A save that fails or is blocked by the plan limit returns here, leaving the
                    // work dirty and the window open.
                    if (!await SaveProjectAsync(false)) return;
                    _isDirty = false;
                    Application.Current?.Quit();
                }
                else if (action == "🚪 إغلاق بدون حفظ")
                {
                    // The dirty flag is cleared before Quit so that a close reaching this handler
                    // again is not held back by the unsaved-work prompt.
                    _isDirty = false;
                    Application.Current?.Quit();
                }
            });
        };
        _appWindow.Closing += _closingHandler;
    }

    // ─────────────── Keyboard shortcuts ───────────────
    private void OnKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Ctrl is tracked as a flag set here and cleared in OnKeyUp, rather than read from
        // modifier state on each key.
        if (e.Key is Windows.System.VirtualKey.Control
                  or Windows.System.VirtualKey.LeftControl
                  or Windows.System.VirtualKey.RightControl)
        {
            _ctrlDown = true;
            return;
        }

        // محرر الكود عليه الفوكس: الاختصارات تابعة للمحرر.
        if (_codeMode && _codeWebFocused) return;
        // While the notes box has focus, keys such as Delete edit its text instead of deleting
        // blocks.
        if (NoteEditor.IsFocused) return;

        // Annotation mode takes precedence over a pending placement, and one Escape press ends
        // only one of them. With neither active, the key stays unhandled.
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            // Escape cancels any pending placement or mode.
            if (_annotating)
            {
                ToggleAnnotation();
                e.Handled = true;
            }
            else if (_controller.PendingPlacement != PlacementMode.None)
            {
                _controller.CancelPlacement();
                e.Handled = true;
            }
        }
        else if (e.Key == Windows.System.VirtualKey.Delete && _selectedIds.Count > 0)
        {
            DeleteSelectedBlock();
            e.Handled = true;
        }
        else if (_ctrlDown)
        {
            switch (e.Key)
            {
                // Only Z, Y, C and V are handled with Ctrl held; any other key is left unhandled
                // for the focused control.
                case Windows.System.VirtualKey.Z:
                    // The running simulation is stopped before undo and redo, but not before copy
                    // or paste.
                    StopIfRunning();
                    _controller.UndoCircuit();
                    e.Handled = true;
                    break;
                case Windows.System.VirtualKey.Y:
                    StopIfRunning();
                    _controller.RedoCircuit();
                    e.Handled = true;
                    break;
                case Windows.System.VirtualKey.C:
                    CopySelectedBlock();
                    e.Handled = true;
                    break;
                case Windows.System.VirtualKey.V:
                    PasteBlock();
                    e.Handled = true;
                    break;
            }
        }
    }

    private void OnKeyUp(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key is Windows.System.VirtualKey.Control
                  or Windows.System.VirtualKey.LeftControl
                  or Windows.System.VirtualKey.RightControl)
            _ctrlDown = false;
    }

    private async void OnSaveProject(object? s, EventArgs e)
    {
        // The boolean result is discarded; a blocked save has already shown its upgrade prompt
        // inside SaveProjectAsync.
        await SaveProjectAsync();
    }

    // Modal-safe wrappers: when the page's window or handler is null at that
    // moment, a direct DisplayPromptAsync/DisplayAlertAsync would crash.
    // Guard the window and push to the UI thread.
    private async Task<string?> SafeDisplayPromptAsync(string title, string message,
        string? initialValue = null, int maxLength = -1,
        Keyboard? keyboard = null, string? fallback = null)
    {
        try
        {
            // Returns the fallback without showing anything when the page is detached from its
            // window or handler.
            if (Window is null || Handler is null) return fallback;
            // Cancelling returns null, and a maxLength of -1 leaves the input unlimited.
            return await MainThread.InvokeOnMainThreadAsync(() =>
                DisplayPromptAsync(title, message, "OK", "Cancel", null,
                    maxLength, keyboard ?? Keyboard.Default, initialValue ?? ""));
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so callers receive the fallback instead of a
            // throw.
            CrashLogger.Write("SafeDisplayPromptAsync", ex);
            return fallback;
        }
    }

    /// <summary>
    /// The single-button variant returns nothing, so callers cannot tell whether the alert was
    /// shown or skipped.
    /// </summary>
    private async Task SafeAlertAsync(string title, string message, string cancel)
    {
        try
        {
            if (Window is null || Handler is null) return;
            await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync(title, message, cancel));
        }
        catch (Exception ex)
        {
            CrashLogger.Write("SafeAlertAsync", ex);
        }
    }

    /// <summary>
    /// Returns true when the accept button is chosen, and the fallback when the page is detached or
    /// showing the alert throws.
    /// </summary>
    private async Task<bool> SafeAlertAsync(string title, string message,
        string accept, string cancel, bool fallback = false)
    {
        try
        {
            if (Window is null || Handler is null) return fallback;
            return await MainThread.InvokeOnMainThreadAsync(() =>
                DisplayAlertAsync(title, message, accept, cancel));
        }
        catch (Exception ex)
        {
            CrashLogger.Write("SafeAlertAsync", ex);
            return fallback;
        }
    }

    // Returns false when the limit blocked the save.
    private async Task<bool> SaveProjectAsync(bool showToast = true)
    {
        // Prompt for name if untitled AND the circuit has meaningful content.
        if (_currentProject.Name == "Untitled" && _controller.Components.Count > 0)
        {
            // Prefilled with a default name and capped at 60 characters. Cancel or whitespace-only
            // input keeps "Untitled", and "  Lamp  " is stored as "Lamp". An untitled project with
            // no components saves without asking.
            var name = await SafeDisplayPromptAsync("حفظ المشروع", "اختر اسماً للمشروع:", "مشروعي الجديد", 60, Keyboard.Text);
            if (!string.IsNullOrWhiteSpace(name)) _currentProject.Name = name.Trim();
        }
        // The circuit is captured, then the block order normalized, before the lists are copied,
        // so the project receives the normalized order.
        _controller.CaptureCircuit(_currentProject);
        NormalizeBlockOrder(_blocks);
        // ToList stores a new list, so later additions or removals in _blocks do not change the
        // saved project's list.
        _currentProject.CodeBlocks = _blocks.ToList();
        _currentProject.ElseAdded = _elseAdded.ToList();
        _currentProject.CodeText = CodeTextForSave();   // the code EDITOR text
        _currentProject.Notes = NoteEditor.Text ?? "";

        var outcome = await ProjectService.Instance.SaveAsync(_currentProject);
        // The limit outcome is the only one treated as a failure; any other outcome continues as a
        // successful save.
        if (outcome == ProjectService.SaveOutcome.BlockedByLimit)
        {
            await SubscriptionService.Instance.ShowUpgradePromptAsync(Navigation,
                $"الاشتراك الأساسي يسمح بحفظ {5} مشاريع فقط");
            return false;   // keep dirty → close stays blocked
        }

        // Refreshed here because the prompt above may have renamed the project.
        ProjectNameLabel.Text = _currentProject.Name;
        // Reached only after a save that was not blocked by the limit.
        MarkClean();
        if (showToast) await ShowToastAsync("✅", "تم الحفظ بنجاح!", "#3FB950", 2200);
        return true;
    }

    // ───────────────── Screenshot circuit ─────────────────
    private async void OnScreenshotCircuit(object? s, EventArgs e)
    {
        var path = await CaptureCircuitAsync();
        // A null path is taken as a failed capture.
        if (path is null)
        {
            await ShowToastAsync("⚠️", "فشل حفظ صورة الدائرة", "#F44336", 2200);
            return;
        }
        await ShowToastAsync("📸", "تم حفظ صورة الدائرة!", "#A371F7", 2200);
    }

    // ───────────────── Export Arduino ─────────────────
    private void OnExportArduino(object? sender, EventArgs e)
    {
        // Runs first, before the editor text or the blocks are read.
        FlushPendingParse();
        // Code mode exports the editor text with normalized newlines. Block mode generates the
        // sketch from the blocks, and the board counts as non-Nano when no Arduino exists.
        // OnUploadBoard uses the same expression.
        _exportedCode = _codeMode
            ? NormalizeNewlines(_codeText)
            : ArduinoExporter.Export(_blocks,
                _engine.IsButtonOnGround, _engine.Arduino?.IsNano ?? false,
                CircuitHardware());
        ExportCodeLbl.Text = _exportedCode;
        ExportOverlay.IsVisible = true;
    }

    private void OnExportClose(object? sender, EventArgs e)
    {
        ExportOverlay.IsVisible = false;
    }

    private async void OnExportCopy(object? sender, EventArgs e)
    {
        // Copies the text captured when the overlay opened; the code is not regenerated here.
        await Clipboard.Default.SetTextAsync(_exportedCode);
        ExportCopyBtn.Text = "✅ تم النسخ!";
        // The confirmation label reverts after 1.5 seconds.
        await Task.Delay(1500);
        ExportCopyBtn.Text = "📋 نسخ الكود";
    }

    private async void OnExportSaveFile(object? sender, EventArgs e)
    {
        try
        {
            // The name carries a local timestamp to the second, so two saves within the same
            // second share a name.
            var filename = $"ArdSim_sketch_{DateTime.Now:yyyyMMdd_HHmmss}.ino";
            var savedPath = await FileSaverService.SaveTextFileAsync(_exportedCode, filename);
            // A null path means the user cancelled the save dialog.
            if (savedPath is not null)
                await ShowToastAsync("💾", "تم حفظ الملف بنجاح!", "#1F6FEB", 2200);
            else
                await ShowToastAsync("ℹ️", "تم الإلغاء", "#4A6080", 2200);
        }
        catch
        {
            // Any exception from the file saver ends in the failure toast rather than propagating
            // out of the async void handler.
            await ShowToastAsync("⚠️", "فشل حفظ الملف", "#F44336", 2200);
        }
    }

    // ───────────────── Upload to board ─────────────────
    private async void OnUploadBoard(object? sender, EventArgs e)
    {
        // The flag is set before the action sheet, so a second tap while the sheet is open is
        // ignored.
        if (_uploadInProgress) return;                      // منع الضغط المزدوج
        // Both this readiness check and the code generation below happen before the flag is set,
        // so a failed check leaves the flag untouched.
        if (!CodeReadyToRun()) return;
        var code = _codeMode
            ? NormalizeNewlines(_codeText)
            : ArduinoExporter.Export(_blocks,
                _engine.IsButtonOnGround, _engine.Arduino?.IsNano ?? false,
                CircuitHardware());

        _uploadInProgress = true;
        var choice = await DisplayActionSheetAsync(
            "رفع للوحة Arduino",
            "إلغاء",
            null,
            "⬆️ رفع الكود الحالي",
            "📲 تجهيز اللوحة للأندرويد (مرة واحدة)");

        // A null choice (sheet dismissed) or Cancel clears the flag, because the finally below has
        // not been entered yet.
        if (choice is null or "إلغاء") { _uploadInProgress = false; return; }
        // The action is told apart by the emoji prefix of its button text.
        bool flashFirmware = choice.StartsWith("📲");

        _uploadInProgress = true;
        // From here on, the finally block restores the button and clears the flag on every exit,
        // including the early returns inside try.
        UploadBoardBtn.IsEnabled = false;
        UploadBoardBtn.Text = "⏳";
        try
        {
            // Stops when board setup is declined or not completed.
            if (!await ArduinoSetupPage.EnsureAsync(this)) return;

            await ShowToastAsync("🔍", "جارٍ البحث عن المنافذ...", "#58A6FF", 1500);
            var (ports, setupNeeded) = await ArduinoUploadService.ListPortsAsync();
            // Incomplete tooling is reported before the port count is considered.
            if (setupNeeded)
            {
                await DisplayAlertAsync("أدوات الرفع مش جاهزة",
                    "التجهيز ما اكتملش. اضغط زر الرفع تاني عشان نكمّله.", "حسناً");
                return;
            }
            if (ports.Count == 0)
            {
                await DisplayAlertAsync("لا توجد لوحة",
                    "لم يتم العثور على أي منفذ USB متصل بلوحة.\n" +
                    "تأكد من الكابل (بيانات مش شحن فقط) وجرب تاني.", "حسناً");
                return;
            }

            ArduinoUploadService.DetectedPort? target;
            // A single port is used without asking. With several, the user picks by label;
            // duplicate labels resolve to the first match, and cancelling finds no match and
            // returns.
            if (ports.Count == 1)
            {
                target = ports[0];
            }
            else
            {
                var labels = ports.Select(p => p.Label).ToArray();
                var pick = await DisplayActionSheetAsync("اختر منفذ USB", "إلغاء", null, labels);
                target = ports.FirstOrDefault(p => p.Label == pick);
                if (target is null) return;
            }

            // Progress<T> captures the synchronization context it was created on, so each message
            // is posted back to the UI thread. Each message shows a toast that replaces the
            // previous one.
            var progress = new Progress<string>(msg =>
                _ = ShowToastAsync("⚙️", msg, "#58A6FF", 2500));
            bool isNano = _engine.Arduino?.IsNano ?? false;
            var result = flashFirmware
                ? await ArduinoUploadService.FlashAndroidFirmwareAsync(progress, target, isNano)
                : await ArduinoUploadService.UploadAsync(code, progress, target, isNano);

            if (result.Success)
            {
                await ShowToastAsync("✅", result.Message, "#3FB950", 3500);
                return;
            }
            // Details, when present, are appended after a blank line below the message.
            var details = string.IsNullOrEmpty(result.Details)
                ? result.Message
                : result.Message + "\n\n" + result.Details;
            await DisplayAlertAsync("فشل الرفع", details, "حسناً");
        }
        finally
        {
            UploadBoardBtn.Text = "⬆️";
            UploadBoardBtn.IsEnabled = true;
            _uploadInProgress = false;
        }
    }

    // ───────────────── Toast notifications ─────────────────
    private async Task ShowToastAsync(string icon, string message, string accentHex = "#3FB950", int durationMs = 2200)
    {
        // Cancel any pending toast and take the shared slot atomically.
        _toastCts?.Cancel();
        var cts = new CancellationTokenSource();
        _toastCts = cts;

        // Interrupt any leftover animation before reusing the border
        ToastBorder.CancelAnimations();
        ToastIcon.Text = icon;
        ToastText.Text = message;
        ToastBorder.Stroke = new SolidColorBrush(Color.FromArgb(accentHex));
        // Starts transparent and 12 units above its resting place, then fades in while sliding
        // down to 0 over 180 ms.
        ToastBorder.Opacity = 0;
        ToastBorder.IsVisible = true;
        ToastBorder.TranslationY = -12;

        // Animate in
        try
        {
            await Task.WhenAll(
                ToastBorder.FadeToAsync(1, 180, Easing.CubicOut),
                ToastBorder.TranslateToAsync(0, 0, 180, Easing.CubicOut));
            // The delay is the cancellable step; a newer toast arriving during it skips the
            // fade-out.
            await Task.Delay(durationMs, cts.Token);

            // Animate out
            await Task.WhenAll(
                ToastBorder.FadeToAsync(0, 240, Easing.CubicIn),
                ToastBorder.TranslateToAsync(0, -8, 240, Easing.CubicIn));
        }
        catch (TaskCanceledException) { /* superseded by a newer toast */ }
        catch (ObjectDisposedException) { }
        finally
        {
            // Only a call that was not superseded hides the border. A superseded call leaves
            // visibility to the newer toast.
            if (!cts.IsCancellationRequested)
            {
                // The page may already be torn down when the finally runs.
                try { ToastBorder.IsVisible = false; }
                catch (ObjectDisposedException) { }
            }
        }
    }

    // analogWrite value over 255: warn that a real board wraps around.
    private void OnPwmOutOfRange(string pin, int raw, int actual)
    {
        // The caller supplies both the written value and the wrapped value; this method only
        // formats them into the message.
        var msg = $"قيمة analogWrite على {pin} وصلت {Helpers.Theme.Digits(raw)}، والحد الأقصى ٢٥٥. " +
                  $"الأردوينو الحقيقي بيلفّ ويبدأ من الأول (بقت {Helpers.Theme.Digits(actual)})، " +
                  "فاللمبة هتطفى وترجع تنوّر. صفّر المتغير أو حطّ حد: لو var > 255 خليه 255.";

        // Marshalled to the main thread because the toast updates UI elements. It stays for 7
        // seconds, well beyond the default 2.2.
        MainThread.BeginInvokeOnMainThread(() => _ = ShowToastAsync("⚠️", msg, "#E3B341", 7000));
    }

    // Warns about conditions in the code that can never be true.
    private void WarnAboutImpossibleConditions(List<CodeInstruction> instructions)
    {
        List<string> found;
        // Any exception from the check is swallowed, and no warning is shown.
        try { found = _engine.FindImpossibleConditions(instructions); }
        catch { return; }   // never let a heuristic crash the load flow
        if (found.Count == 0) return;

        var msg = found[0];
        // Only the first finding is shown, followed by a count of the rest: three findings give
        // the first message plus "(+2 ...)".
        if (found.Count > 1) msg += $"  (+{found.Count - 1} شرط تاني بنفس المشكلة)";
        // Kept for 10 seconds so the longer message can be read.
        _ = ShowToastAsync("⚠️", msg, "#E3B341", 10000);
    }

    // تلميح اليوم — شريط سفلي بمعلومة واحدة يومياً.
    private async Task ShowTipToastAsync()
    {
        // Compared as a string against the stored day, so the tip appears on the first visit of
        // each calendar day.
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        // Once per day
        if (Preferences.Get("SimTipLastShownDate", "") == today) return;
        // Stored before the delay and before display, so if the page is left during the wait, the
        // tip still counts as shown for today.
        Preferences.Set("SimTipLastShownDate", today);       // يتعرض مرة واحدة فقط — مش كل دخول
        await Task.Delay(700);                                 // مهلة بعد ثبات الصفحة
        // Cancels any earlier tip countdown, so its delayed dismissal cannot close this tip.
        _tipCts?.Cancel();
        var cts = new CancellationTokenSource();
        _tipCts = cts;
        TipToastBorder.CancelAnimations();
        var tip = TipsService.GetDailyTip();
        TipToastTitle.Text = tip.TitleAr;
        TipToastAr.Text = tip.Ar;
        TipToastTech.Text = tip.Tech;
        // The technical line is hidden when the tip has none.
        TipToastTech.IsVisible = tip.Tech is not null;
        TipToastEn.Text = tip.En;
        TipProgressBar.Progress = 1;
        TipToastBorder.Opacity = 0;
        // Slides up from 30 units below its resting place while fading in over 380 ms.
        TipToastBorder.TranslationY = 30;
        TipToastBorder.IsVisible = true;
        await Task.WhenAll(
            TipToastBorder.FadeToAsync(1, 380, Easing.CubicOut),
            TipToastBorder.TranslateToAsync(0, 0, 380, Easing.CubicOut));
        // The progress animation is not awaited; it drains alongside the 30-second delay so the
        // bar empties as the tip expires.
        TipProgressBar.ProgressTo(0, 30000u, Easing.Linear);   // count down 30s
        // When _tipCts is cancelled before 30 seconds pass, the automatic dismissal is skipped and
        // the exception is swallowed.
        try { await Task.Delay(30000, cts.Token); await DismissTipToastAsync(); }
        catch (OperationCanceledException) { /* dismissed early */ }
    }
}
