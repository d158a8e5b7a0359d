/*
 * Runs the login screen: a trimmed name and the remember-me flag go to AuthService.LoginOrCreate,
 * then SubscriptionService is refreshed before HomePage is pushed. Login stops on an empty name, a
 * failed auth result, or two subscription block reasons. Each of these shows a message in ErrorLbl
 * and shakes it. A block message given to the constructor is shown once, when the page first
 * appears.
 */
using CylaRex.Helpers;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class LoginPage : ContentPage
{
    /// <summary>
    /// Holds the constructor's message until OnAppearing shows it once.
    /// </summary>
    private string? _blockMessage;

    public LoginPage(string? blockMessage = null)
    {
        InitializeComponent();
        _blockMessage = blockMessage;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (!string.IsNullOrEmpty(_blockMessage))
        {
            ShowError(_blockMessage);
            // Cleared so the message is not shown again when the page reappears later, such as
            // after returning from the restore page.
            _blockMessage = null;
        }
    }

    private async void OnLoginClicked(object? sender, EventArgs e)
    {
        // Null text becomes empty and surrounding spaces are trimmed, so a name of only spaces is
        // rejected.
        var username = (UsernameEntry.Text?.Trim()) ?? "";
        if (string.IsNullOrEmpty(username))
        {
            ShowError("يرجى إدخال اسمك");
            ShakeError();
            return;
        }

        SetLoading(true);
        await Task.Delay(200);

        // LoginOrCreate is not awaited, so it runs on this thread after the 200 ms pause.
        var (ok, message) = AuthService.Instance.LoginOrCreate(username, RememberMeCheck.IsChecked);
        SetLoading(false);

        if (!ok)
        {
            ShowError(message);
            ShakeError();
            return;
        }

        // ── Subscription check after login ───────────────────────────────────
        SetLoading(true);
        var sub = SubscriptionService.Instance;
        await sub.RefreshAsync();
        SetLoading(false);

        // Only these two reasons stop the login here. Any other LastBlockReason value goes on to
        // HomePage.
        if (sub.LastBlockReason == SubscriptionBlockReason.OfflineGraceExpired)
        {
            ShowError("📶 يرجى تشغيل الإنترنت للتحقق من الاشتراك.");
            ShakeError();
            return;
        }

        if (sub.LastBlockReason == SubscriptionBlockReason.ClockTampered)
        {
            ShowError("⚠️ يرجى ضبط تاريخ ووقت الجهاز بشكل صحيح.");
            ShakeError();
            return;
        }

        await GoHomeAsync();
    }

    private async void OnRestoreClicked(object? sender, EventArgs e)
    {
        try
        {
            await Navigation.PushAsync(new AccountTransferPage(AccountTransferPage.Mode.Receive));
        }
        catch { }
    }

    private async Task GoHomeAsync()
    {
        if (AppWindow.RootPage is NavigationPage np)
        {
            np.BarBackgroundColor = Theme.BoardDeep;
            np.BarTextColor = Colors.White;
        }
        await Navigation.PushAsync(new HomePage());
        // بعد ما الهوم تتعرض، نشيل شاشة الدخول من الخلفية عشان زر الرجوع
        // في الهوم ما يرجعش للدخول
        try
        {
            var stack = Navigation.NavigationStack;
            // This page is removed only when Home is on top of the stack and this page is still
            // below it.
            if (stack.Count > 1 && stack[^1] != this && stack.Contains(this))
            {
                Navigation.RemovePage(this);
            }
        }
        catch { }
    }

    private void ShowError(string message)
    {
        ErrorLbl.Text = message;
        ErrorLbl.IsVisible = true;
    }

    private void SetLoading(bool loading)
    {
        LoadingOverlay.IsVisible = loading;
        // The button stays disabled while loading, so a second login cannot start.
        LoginBtn.IsEnabled = !loading;
    }

    private async void ShakeError()
    {
        // Cancelling first stops shakes from overlapping. Each of the seven 50 ms moves adds up to
        // about 350 ms in all.
        ErrorLbl.CancelAnimations();
        for (int i = 0; i < 3; i++)
        {
            await ErrorLbl.TranslateToAsync(-8, 0, 50);
            await ErrorLbl.TranslateToAsync(8, 0, 50);
        }
        await ErrorLbl.TranslateToAsync(0, 0, 50);
    }
}
