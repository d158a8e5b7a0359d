/*
 * Fullscreen mode saves the four bar-visibility flags, hides every bar and its toggle button, and
 * later restores the saved flags. ApplyBarsVisibility is the one place that keeps the flags, the
 * bar views and the arrow glyphs in step. Both the on-screen back button and the hardware back key
 * ask for confirmation, cancel running work and pop the page. OnDisappearing then returns a copy
 * of the blocks through the callback, stops timers and sound, saves progress and detaches the
 * window handlers.
 */
using CylaRex.Engine;
using System.Linq;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    private void SetFullscreen(bool on)
    {
        // Repeating the current state does nothing, so a second "on" call cannot overwrite the
        // saved flags with the all-hidden fullscreen state.
        if (on == _canvasFullscreen) return;
        _canvasFullscreen = on;

        if (_canvasFullscreen)
        {
            // خزّن الحالة وأخف كل الأشرطة
            _fsPrevLeft = _leftPanelVisible;
            _fsPrevRight = _rightToolbarVisible;
            _fsPrevTop = _topBarVisible;
            _fsPrevBottom = _bottomBarVisible;
            // Going through ApplyBarsVisibility also sets the tracked flags to false, while the
            // toggle buttons below are hidden separately because that method changes only their
            // text.
            ApplyBarsVisibility(false, false, false, false);
            LeftPanelToggleBtn.IsVisible = false;          // نخفي مفاتيح التبديل أيضاً
            RightToolbarToggleBtn.IsVisible = false;
            TopBarToggleBtn.IsVisible = false;
            BottomBarToggleBtn.IsVisible = false;
            FullscreenBtn.Text = "♦";
            ToolTipProperties.SetText(FullscreenBtn, "خروج من ملء الشاشة");
        }
        else
        {
            // استعادة كل الأشرطة لما كانت عليه
            ApplyBarsVisibility(_fsPrevLeft, _fsPrevRight, _fsPrevTop, _fsPrevBottom);
            // The bars were restored from the flags saved on entry, so a bar that was hidden
            // before fullscreen stays hidden.
            LeftPanelToggleBtn.IsVisible = true;
            RightToolbarToggleBtn.IsVisible = true;
            TopBarToggleBtn.IsVisible = true;
            BottomBarToggleBtn.IsVisible = true;
            FullscreenBtn.Text = "⛶";
            ToolTipProperties.SetText(FullscreenBtn, "ملء الشاشة");
        }
    }

    private void ApplyBarsVisibility(bool left, bool right, bool top, bool bottom)
    {
        // The flags are updated together with the views so that the next fullscreen entry saves
        // the real current state.
        _leftPanelVisible = left;
        _rightToolbarVisible = right;
        _topBarVisible = top;
        _bottomBarVisible = bottom;

        LeftPanelBorder.IsVisible = left;
        RightToolbarBorder.IsVisible = right;
        TopBar.IsVisible = top;
        BottomBarBorder.IsVisible = bottom;

        LeftPanelToggleBtn.Text = left ? "◀" : "▶";
        RightToolbarToggleBtn.Text = right ? "▶" : "◀";
        TopBarToggleBtn.Text = top ? "▲" : "▼";
        BottomBarToggleBtn.Text = bottom ? "▼" : "▲";
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
        if (!await ConfirmLeaveAsync()) return;
        // Work is cancelled and the controller is stopped before popping, and Stop runs only while
        // a run is active.
        _cts?.Cancel();
        if (_running) _controller.Stop();
        await Navigation.PopAsync();
    }

    // حارس زر الرجوع: عند فتح «لوحة الكود» على الهاتف يُغلقها زر الرجوع نفسه بدل الخروج من الصفحة
    protected override bool OnBackButtonPressed()
    {
        if (_blocklyPhone && _codePanelOpen)
        {
            // Closing the panel reuses the tap handler, passing a null sender and empty tap
            // arguments.
            OnToggleCodePanel(null, new Microsoft.Maui.Controls.TappedEventArgs(null));
            return true; // تمّ التعامل
        }
        // The task is not awaited; returning true always blocks the default back action, and the
        // page is popped only after confirmation.
        _ = HandleBackPressAsync();
        return true; // نمنع الرجوع الافتراضي ونتحكم فيه يدوياً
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
        // أوقف عدّاد الوقت الحيّ قبل ترك الصفحة
        StopLiveTimer();
        base.OnDisappearing();

        if (_codeReturn is not null)
        {
            // The serialize-then-deserialize round trip gives the caller a separate list, so later
            // edits here cannot change it; a null result becomes an empty list.
            var blocksCopy = System.Text.Json.JsonSerializer.Deserialize<List<CodeBlock>>(
                System.Text.Json.JsonSerializer.Serialize(_blocks))
                ?? new List<CodeBlock>();
            _codeReturn(blocksCopy, _elseAdded.ToList());
        }
        _cts?.Cancel();
        // A failure while stopping sounds is ignored so that the rest of the cleanup still runs.
        try { CylaRex.Services.SoundService.StopAll(); } catch { }

        if (_running) _controller.Stop();

        SaveChallengeProgress();

        BankWorkTime();

        _solveTicker?.Stop();

        CylaRex.Services.ScreenshotGuard.Disable(this);
        // Without a native WinUI window the key handlers cannot be removed, so that step is
        // skipped.
#if WINDOWS
        var win = (this.Window)?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (win is not null)
        {
            if (_keyDownHnd is not null) win.Content.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, _keyDownHnd);
            if (_keyUpHnd is not null) win.Content.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyUpEvent, _keyUpHnd);
        }

        // فك معالج إغلاق النافذة عند مغادرة الصفحة
        if (_appWindow is not null && _closingHandler is not null)
        {
            // Clearing both fields makes a later OnDisappearing skip this block instead of
            // unsubscribing twice.
            _appWindow.Closing -= _closingHandler;
            _closingHandler = null;
            _appWindow = null;
        }
#endif
    }
}
