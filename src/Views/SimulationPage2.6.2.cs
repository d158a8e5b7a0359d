using Microsoft.Maui.Graphics;
using CylaRex.Components;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Helpers;
using CylaRex.Services;
using System.Globalization;
using System.Timers;
using CylaRex.Simulation;
using TimerElapsedEventArgs = System.Timers.ElapsedEventArgs;
using Microsoft.Maui.Storage;
using UwpFileSavePicker = Windows.Storage.Pickers.FileSavePicker;
using UwpStorageFile    = Windows.Storage.StorageFile;
using UwpPickerLocationId      = Windows.Storage.Pickers.PickerLocationId;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;
using MauiBinding     = Microsoft.Maui.Controls.Binding;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    private async Task DismissTipToastAsync()
    {
        // Animations in progress are stopped first so an appearing animation does not fight the
        // fade-out.
        TipToastBorder.CancelAnimations();
        await Task.WhenAll(
            TipToastBorder.FadeToAsync(0, 280, Easing.CubicIn),
            TipToastBorder.TranslateToAsync(0, 20, 280, Easing.CubicIn));
        TipToastBorder.IsVisible = false;
    }

    private async void OnCloseTipToast(object? s, EventArgs e)
    {
        // Cancels the pending auto-dismiss so it does not run a second fade after this one.
        _tipCts?.Cancel();
        await DismissTipToastAsync();
    }

    // 📚 / 🔖 Projects button in the top bar.
    private async void OnOpenProjects(object? s, EventArgs e)
    {
        // Captura al project actual antes de dejarlo
        _controller.CaptureCircuit(_currentProject);
        // Orders are renumbered before the copy so the saved project matches the on-screen block
        // positions.
        NormalizeBlockOrder(_blocks);
        _currentProject.CodeBlocks  = _blocks.ToList();
        _currentProject.ElseAdded   = _elseAdded.ToList();
        _currentProject.CodeText    = CodeTextForSave();
        // v7.2 (F3): keep Write-Code notes through the trip via the current project draft.
        _currentProject.Notes       = NoteEditor.Text ?? "";

        // Commit the departing project to the device library.
        // v11 (#71): the cap's "reject over-limit edits" happens inside SaveAsync — if it's
        // blocked, say so instead of silently dropping the project. The canvas stays usable.
        if (await ProjectService.Instance.SaveAsync(_currentProject)
            == ProjectService.SaveOutcome.BlockedByLimit)
        {
            await ShowToastAsync("🔒",
                $"مشروعك مش اتحفظ — الأساسي بيسمح بـ{5} مشاريع",
                "#F0BB5C", 3500);
        }
        else
        {
            // Marked clean only when the save went through; a blocked save leaves the page dirty
            // so leaving still prompts.
            MarkClean();   // tabs are jump-points — re-entering should NOT re-prompt save
        }

        // Navigation happens in both cases; when the save is blocked the project is not stored,
        // and the toast is the only notice.
        await Navigation.PushAsync(new ProjectsPage());
    }

    private void RestoreCodeBlocks(Project p)
    {
        _blocks.Clear(); _elseAdded.Clear();
        // An empty block list, such as a new project, gets the default WhenRun then Forever pair,
        // and ElseAdded is then left empty as well.
        if (p.CodeBlocks.Count > 0)
        {
            foreach (var b in p.CodeBlocks) _blocks.Add(b);
            foreach (var o in p.ElseAdded)  _elseAdded.Add(o);
        }
        else
        {
            _blocks.Add(new CodeBlock { BlockType = CodeBlockType.WhenRun, Order = 0 });
            _blocks.Add(new CodeBlock { BlockType = CodeBlockType.Forever,  Order = 1 });
        }
        NormalizeBlockOrder(_blocks);
        // Motor references are resolved after the final list and orders are in place, and before
        // the UI is rebuilt from them.
        CodeBlock.ResolveMotorReferences(_blocks);
        RebuildCodeUI();
        RestoreCodeText(p.CodeText);
    }

    /// <summary>
    /// Recursive: each nested list gets its own orders starting from 0, so a child's Order is its
    /// index inside its parent list and not a global index.
    /// </summary>
    private static void NormalizeBlockOrder(List<CodeBlock> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            list[i].Order = i;
            NormalizeBlockOrder(list[i].Children);
            NormalizeBlockOrder(list[i].ElseIfBranches);
            NormalizeBlockOrder(list[i].ElseChildren);
        }
    }

    private void OnToggleNotes(object? s, EventArgs e)
    {
        _notesPanelOpen = !_notesPanelOpen;
        NoteSticker.IsVisible = _notesPanelOpen;
        NotesBtn.BackgroundColor = _notesPanelOpen
            ? Color.FromArgb("#3D3200") : Theme.BoardRaised;
    }

    // v7.2 (F3): small palette-cycle button on the top bar (ThemeBtn). Cycles the canvas
    // theme in CanvasThemePalette.Next order and re-icons the button.
    private void OnCycleTheme(object? s, EventArgs e)
    {
        var next = CanvasThemePalette.Next(_controller.Theme);
        _controller.Theme     = next;
        ThemeBtn.Text         = CanvasThemePalette.Icon(next);
        // Page shell — repaint the page background once per cycle.
        BackgroundColor = CanvasThemePalette.Background(next);
        // Any theme other than Light or PcbGreen falls to the dark entry.
        var (glyph, label, toastHex) = next switch
        {
            CanvasTheme.Light    => ("☀", "فاتح", "#FFD700"),
            CanvasTheme.PcbGreen => ("🟢", "زيتي", "#3FB950"),
            _                    => ("🌙", "كحلي", "#58A6FF"),
        };
        _ = ShowToastAsync(glyph, "الثيم: " + label, toastHex, 2200);
    }

    // ── v7.3.3 (#21): sticky-note interaction handlers ─────────────────
    // Typing in the note marks the project dirty for the Save/discard-on-leave prompt.
    private void OnNoteStickerPan(object? s, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case Microsoft.Maui.GestureStatus.Started:
                _notePanStartX = NoteSticker.TranslationX;
                _notePanStartY = NoteSticker.TranslationY;
                break;
            case Microsoft.Maui.GestureStatus.Running:
                NoteSticker.TranslationX = _notePanStartX + e.TotalX;
                NoteSticker.TranslationY = _notePanStartY + e.TotalY;
                break;
        }
    }

    private void OnNoteTextChanged(object? s, TextChangedEventArgs e)
    {
        _currentProject.Notes = NoteEditor.Text ?? "";
        MarkDirty();
    }

    // v7.3.5 (#29): resizing drags a ghost outline; the sticker takes the new size on release.
    private void OnNoteStickerResize(object? s, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case Microsoft.Maui.GestureStatus.Started:
                _noteResizeStartW        = NoteSticker.WidthRequest;
                _noteResizeStartH        = NoteSticker.HeightRequest;
                // v7.3.6 (#29): place the ghost exactly over the sticker at grab time.
                NoteResizeGhost.TranslationX = NoteSticker.TranslationX;
                NoteResizeGhost.TranslationY = NoteSticker.TranslationY;
                NoteResizeGhost.WidthRequest  = _noteResizeStartW;
                NoteResizeGhost.HeightRequest = _noteResizeStartH;
                NoteResizeGhost.IsVisible     = true;
                break;
            case Microsoft.Maui.GestureStatus.Running:
                // v7.3: drag only MOVES the ghost outline.
                NoteResizeGhost.WidthRequest  = Math.Max(160, _noteResizeStartW + e.TotalX);
                NoteResizeGhost.HeightRequest = Math.Max(120, _noteResizeStartH + e.TotalY);
                break;
            case Microsoft.Maui.GestureStatus.Completed:
            case Microsoft.Maui.GestureStatus.Canceled:
                NoteResizeGhost.IsVisible     = false;
                // Canceled commits too, so an interrupted drag still keeps the size the ghost last
                // showed.
                NoteSticker.WidthRequest  = NoteResizeGhost.WidthRequest;   // commit on release
                NoteSticker.HeightRequest = NoteResizeGhost.HeightRequest;
                break;
        }
    }

    private void OnNoteFontIncrease(object? s, TappedEventArgs e)
    {
        // Steps by 2 within 8..28; starting from an even size such as 14, the sizes are 8, 10, …
        // 28.
        if (_noteFontSize < 28) { _noteFontSize += 2; NoteEditor.FontSize = _noteFontSize; }
    }
    private void OnNoteFontDecrease(object? s, TappedEventArgs e)
    {
        if (_noteFontSize > 8) { _noteFontSize -= 2; NoteEditor.FontSize = _noteFontSize; }
    }

    /// <summary>Flags unsaved changes (edits to blocks, notes, header fields, or a
    /// corrected solution). Loading never counts — it sets fields directly.</summary>
    private void MarkDirty()
    {
        // Set while loading so that filling fields programmatically never counts as an edit.
        if (_suppressDirty) return;
        _isDirty = true;
        // v7.3.6 (#70): any actual edit after a clean tournament submission revokes the
        // review allowance and re-arms the lock tracking.
        if (_tournamentSubmittedClean)
        {
            // Only a tournament challenge with an id can be re-armed; without one the
            // submitted-clean flag is left as it is.
            var tcid = _classChallenge?.TournamentId;
            if (tcid != null)
            {
                _tournamentSubmittedClean = false;
                TournamentGuard.MarkInside(tcid);   // editing resumed — re-arm lock tracking
            }
        }
    }

    /// <summary>v7.3.6 (#9): live tournament — active until teacher closes or time runs out.</summary>
    private bool IsLiveTournament =>
        _classChallenge is { TournamentId: not null } tcc
        && !tcc.IsTestRun && !tcc.TournamentEnded
        && !ClassroomService.Instance.IsTeacher;

    /// <summary>v7.4.1 (#2): a live tournament visit gets its lock state applied ONCE —
    /// handles the catastrophic app-close/re-open case. The sim re-fits after layout settles,
    /// so OnCanvasLoaded re-runs; re-applying on the 2nd+ pass would pop the page it's loading on.</summary>
    private async Task ApplyTournamentRulesOnceAsync()
    {
        // The flag is set before any await, so a second OnCanvasLoaded pass that arrives while the
        // first is still awaiting also returns here instead of re-applying the lock.
        if (_tournamentRulesApplied) return;
        _tournamentRulesApplied = true;
        if (IsLiveTournament)
        {
            var tcc = _classChallenge;
            if (tcc?.TournamentId is { } tid)
            {
                // v7.5.2: app re-opened → the page is fresh; the persistent per-challenge
                // lock tracking (TournamentGuard.WasInside) reveals an unsubmitted exit.
                if (TournamentGuard.WasInside(tid))
                    TournamentGuard.RecordExit(tcc, "قفل التطبيق أو الشاشة أثناء التحدي من غير تسليم");
                TournamentGuard.MarkInside(tid);
            }
            return;
        }

        // The lock below applies only to a plain free-build visit; viewing, teacher edits, test
        // runs, tournament challenges and teachers all skip it.
        if (_viewOnly || _editTarget != null
            || _classChallenge?.IsTestRun == true || _classChallenge?.TournamentId != null
            || ClassroomService.Instance.IsTeacher) return;
        await TournamentService.Instance.GetActiveTournamentAsync();
        var lk = TournamentGuard.ActiveLock;
        if (lk == null) return;
        // Cleared so that a later ConfirmLeaveAsync on this page does not raise the save prompt
        // when the lock sends the learner away.
        _isDirty = false;   // leave without the save prompt — nothing in this page changed
        var hm = Theme.Digits(
            lk.Value.endUtc.ToLocalTime().ToString("h:mm tt", new System.Globalization.CultureInfo("ar-EG")));
        await SafeAlertAsync("🔒 المحاكي مقفول أثناء البطولة",
            $"بطولة «{lk.Value.title}» شغالة دلوقتي لحد الساعة {hm}.\n" +
            "ادخل التحدي من صفحة البطولة — المحاكي هيفتح تاني أول ما البطولة تخلص.", "حسناً");
        // v7.4.1: a page still on top of the stack under an open tournament is popped off.
        try
        {
            // Pops only when this page is still on top and attached to a window; otherwise
            // PopAsync would remove a different page or fail.
            if (Window != null && Navigation.NavigationStack.LastOrDefault() == this)
                await Navigation.PopAsync();
        }
        catch (Exception popEx) { CrashLogger.Write("TournamentLock/pop", popEx); }
    }

    private void MarkClean() { _isDirty = false; }

    /// <summary>True if it's OK to leave this page right now (saved, discarded, or no
    /// unsaved work). Shows Save? / Discard? / Cancel when there are pending edits.
    /// Teacher "edit target" mode gets a simpler leave-without-saving confirm — the
    /// teacher's correction save button is the real save.</summary>
    private async Task<bool> ConfirmLeaveAsync()
    {
        // v7.3.6: live tournament — leaving unsubmitted = a recorded failed attempt.
        if (IsLiveTournament && _classChallenge is { TournamentId: { } tid }
            && TournamentGuard.WasInside(tid))
        {
            if (!await DisplayAlertAsync("⚠️ الخروج هيتحسب محاولة",
                    "لو خرجت من التحدي دلوقتي من غير ما تسلّم، هتتسجّل عليك محاولة فاشلة وهتقلّ فرصتك في بونص الحل المبكر.\n\nحلّك محفوظ وتقدر تكمّله بعدين.",
                    "خروج وتسجيل المحاولة", "أكمّل التحدي"))
                return false;
            // The exit is recorded only after the learner confirms; choosing to continue returns
            // false and leaves the guard state unchanged.
            TournamentGuard.RecordExit(_classChallenge!, "خرج من التحدي قبل التسليم");
            return true;
        }
        // A live tournament submission was an explicit Solve — leaving is always fine.
        if (IsLiveTournament) return true;
        if (!_isDirty) return true;
        if (_viewOnly) return true;          // viewing an old solution edits nothing
        if (_codeReturn != null) return true;// v6.5: caller keeps the normalized copy
        if (_editTarget != null)
            return await DisplayAlertAsync("مغادرة بدون حفظ",
                "التعديلات على حل التحدي لسه ما اتحفظتش على الطلاب (زرار 💾 فوق).\nتغادر بدونها؟",
                "نعم، غادر", "إلغاء");
        if (_challenge != null)
            return await DisplayAlertAsync("مغادرة التحدي",
                "هل تريد مغادرة الصفحة؟ ستفقد التقدم الحالي.", "نعم، غادر", "إلغاء");

        var choice = await DisplayActionSheetAsync("تغييرات غير محفوظة", "إلغاء", null,
            "💾 حفظ ومغادرة", "🚪 مغادرة بدون حفظ");
        // Leaving depends on the save result, so a blocked or failed save keeps the learner on the
        // page.
        if (choice == "💾 حفظ ومغادرة") return await SaveProjectAsync(false);
        // Cancel, or dismissing the sheet (null), both count as stay.
        return choice == "🚪 مغادرة بدون حفظ";
    }

    private void OnToggleLeftPanel(object sender, EventArgs e)
    {
        // A manual toggle clears the auto-hidden state so the panel is not shown again
        // automatically.
        _leftAutoHidden = false;
        SetLeftPanel(!_leftPanelVisible);
    }

    private void SetLeftPanel(bool visible)
    {
        _leftPanelVisible     = visible;
        LeftPanelBorder.IsVisible = visible;
        LeftPanelToggleBtn.Text   = visible ? "◀" : "▶";
        UpdateFloatCtrlDodge();   // v11.1: keep motor controls clear of the opaque panel
    }

    private void OnToggleRightToolbar(object sender, EventArgs e)
    {
        _rightToolbarVisible          = !_rightToolbarVisible;
        RightToolbarBorder.IsVisible  = _rightToolbarVisible;
        RightToolbarToggleBtn.Text    = _rightToolbarVisible ? "▶" : "◀";
    }

    private void OnToggleTopBar(object sender, EventArgs e)
    {
        _topBarVisible               = !_topBarVisible;
        TopBar.IsVisible             = _topBarVisible;
        TopBarToggleBtn.Text         = _topBarVisible ? "▲" : "▼";
    }

    private void OnToggleBottomBar(object sender, EventArgs e)
    {
        _bottomBarVisible              = !_bottomBarVisible;
        BottomBarBorder.IsVisible      = _bottomBarVisible;
        BottomBarToggleBtn.Text        = _bottomBarVisible ? "▼" : "▲";
    }

    // Fullscreen: hide all four bars + their handles, leaving only the fullscreen button.
    private void OnToggleFullscreen(object sender, EventArgs e)
    {
        SetFullscreen(!_canvasFullscreen);
    }

    private void SetFullscreen(bool on)
    {
        // Repeating the same state is ignored; otherwise entering twice would overwrite the saved
        // bar states with all-false.
        if (on == _canvasFullscreen) return;
        _canvasFullscreen = on;

        if (_canvasFullscreen)
        {
            // The bar states are remembered so that leaving fullscreen puts back exactly the bars
            // the user had, not all four.
            _fsPrevLeft   = _leftPanelVisible;
            _fsPrevRight  = _rightToolbarVisible;
            _fsPrevTop    = _topBarVisible;
            _fsPrevBottom = _bottomBarVisible;
            ApplyBarsVisibility(left: false, right: false, top: false, bottom: false);
            LeftPanelToggleBtn.IsVisible   = false;
            RightToolbarToggleBtn.IsVisible = false;
            TopBarToggleBtn.IsVisible       = false;
            BottomBarToggleBtn.IsVisible    = false;
            FullscreenBtn.Text = "♦";
            ToolTipProperties.SetText(FullscreenBtn, "خروج من ملء الشاشة");
        }
        else
        {
            ApplyBarsVisibility(left: _fsPrevLeft, right: _fsPrevRight,
                                top: _fsPrevTop,   bottom: _fsPrevBottom);
            LeftPanelToggleBtn.IsVisible    = true;
            RightToolbarToggleBtn.IsVisible = true;
            TopBarToggleBtn.IsVisible       = true;
            BottomBarToggleBtn.IsVisible    = true;
            FullscreenBtn.Text = "⛶";
            ToolTipProperties.SetText(FullscreenBtn, "ملء الشاشة");
        }
    }

    /// <summary>
    /// This also updates the visibility fields and the handle arrows, so later single toggles start
    /// from the real state.
    /// </summary>
    private void ApplyBarsVisibility(bool left, bool right, bool top, bool bottom)
    {
        _leftPanelVisible    = left;
        _rightToolbarVisible = right;
        _topBarVisible       = top;
        _bottomBarVisible    = bottom;

        LeftPanelBorder.IsVisible      = left;
        RightToolbarBorder.IsVisible   = right;
        TopBar.IsVisible               = top;
        BottomBarBorder.IsVisible      = bottom;

        LeftPanelToggleBtn.Text   = left   ? "◀" : "▶";
        RightToolbarToggleBtn.Text = right ? "▶" : "◀";
        TopBarToggleBtn.Text       = top    ? "▲" : "▼";
        BottomBarToggleBtn.Text    = bottom ? "▼" : "▲";
    }

    private async void OnBackClicked(object? s, EventArgs e)
    {
        // Unsaved work → ask Save / Discard / Cancel before leaving (v6.3.0).
        if (!await ConfirmLeaveAsync()) return;
        // The running simulation is cancelled and stopped only after leave is confirmed, so
        // choosing Cancel keeps it running.
        _cts?.Cancel();
        if (_running) _controller.Stop();
        await Navigation.PopAsync();
    }

    // Android/WinUI system back — runs the same save/discard prompt.
    protected override bool OnBackButtonPressed()
    {
        // The task is not awaited because this override must return synchronously; returning true
        // always swallows the system back, and the pop happens later only if ConfirmLeaveAsync
        // agrees.
        HandleBackPressAsync();
        return true;
    }

    private async Task HandleBackPressAsync()
    {
        if (!await ConfirmLeaveAsync()) return;
        _cts?.Cancel();
        if (_running) _controller.Stop();
        await Navigation.PopAsync();
    }

    protected override void OnDisappearing()
    {
        // Runs before base.OnDisappearing and before teardown, so no tick can fire against a
        // half-torn-down page.
        StopLiveTimer();   // v7.5.7: the per-second timer must not outlive this visit
        base.OnDisappearing();
        // v6.5 (#37): edit mode (مرحلة واحدة) — hand the normalized block list back to the
        // Lessons solution form BEFORE teardown. Copies via a JSON round-trip
        // so the caller's list is independent of this page's list.
        if (_codeReturn != null)
        {
            // The JSON round-trip gives a deep copy, so later changes to this page's blocks cannot
            // reach the caller's list; a null result becomes an empty list.
            var copy = System.Text.Json.JsonSerializer.Deserialize<List<CodeBlock>>(
                System.Text.Json.JsonSerializer.Serialize(_blocks)) ?? [];
            _codeReturn(copy, _elseAdded.ToList());
        }
        _cts?.Cancel();
        // Sound shutdown failures are swallowed so the rest of the teardown still runs.
        try { CylaRex.Services.SoundService.StopAll(); } catch { }
        if (_running) _controller.Stop();
        // Persist challenge progress on the way out.
        SaveChallengeProgress();
        BankWorkTime();                 // v11 (#78): this visit's work time
        _solveTicker?.Stop();           // v6.9 (#6): stop the results-pill refresh
        ScreenshotGuard.Disable(this);  // v7.5.3 (#17)
        // The key handlers were attached to the WinUI window content, so they must be removed here
        // or they keep firing for a page that is gone.
        var win = Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (win != null)
        {
            if (_keyDownHnd != null) win.Content.RemoveHandler(
                Microsoft.UI.Xaml.UIElement.KeyDownEvent, _keyDownHnd);
            if (_keyUpHnd != null) win.Content.RemoveHandler(
                Microsoft.UI.Xaml.UIElement.KeyUpEvent, _keyUpHnd);
        }
        // Detach close-guard so the handler doesn't linger after page is gone
        if (_appWindow != null && _closingHandler != null)
        {
            // Both references are nulled so a second OnDisappearing does not detach twice.
            _appWindow.Closing -= _closingHandler;
            _closingHandler     = null;
            _appWindow          = null;
        }
    }
}
