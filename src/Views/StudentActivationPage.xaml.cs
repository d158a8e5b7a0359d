/*
 * Lets a student enter a subscription code, submits it through the shared SubscriptionService, and
 * shows the result in a status label. While the request runs, the entry and button are locked and
 * a spinner shows. After a successful activation, the first window's root page is replaced with
 * onboarding, home or login, depending on stored state.
 */
using Microsoft.Maui.Controls.Xaml;
using CylaRex.Helpers;
using CylaRex.Services;

namespace CylaRex.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class StudentActivationPage : ContentPage
{
    private readonly SubscriptionService _sub = SubscriptionService.Instance;

    public StudentActivationPage()
    {
        InitializeComponent();
    }

    private async void OnActivate(object sender, EventArgs e)
    {
        // A null or whitespace-only entry becomes empty and is rejected before any service call.
        string code = CodeEntry.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(code))
        {
            ShowStatus("الرجاء إدخال كود الاشتراك", true);
            return;
        }

        // Inputs are disabled before awaiting so the same code cannot be submitted twice
        // meanwhile.
        SetLoading(true);
        ClearStatus();

        var (success, message) = await _sub.ApplyPromoCodeAsync(code);

        SetLoading(false);
        if (success)
        {
            ShowStatus("✅ تم التفعيل بنجاح!", false);
            // Brief pause keeps the success message visible before the page is replaced.
            await Task.Delay(900);
            GoToStart();
        }
        else
        {
            ShowStatus(message, true);
        }
    }

    private void GoToStart()
    {
        bool onboardingSeen = Preferences.Default.Get("onboarding_seen", false);
        var auth = AuthService.Instance;

        ContentPage start;
        // Unseen onboarding takes priority; home needs both logged-in and remembered flags.
        if (!onboardingSeen)
            start = new OnboardingPage(isFirstLaunch: true);
        else if (auth.IsLoggedIn && auth.IsRemembered)
            start = new HomePage();
        else
            start = new LoginPage(null);

        var nav = new NavigationPage(start)
        {
            BarBackgroundColor = Theme.BoardDeep,
            BarTextColor = Colors.White,
        };
        // With no open window, nothing is replaced.
        if (Application.Current?.Windows is { Count: > 0 } w)
            w[0].Page = nav;
    }

    private void SetLoading(bool loading)
    {
        Loading.IsRunning         = loading;
        Loading.IsVisible         = loading;
        ActivateBtn.IsEnabled     = !loading;
        CodeEntry.IsEnabled       = !loading;
    }

    private void ShowStatus(string msg, bool isError)
    {
        StatusLbl.Text      = msg;
        StatusLbl.TextColor = isError ? Theme.Copper : Theme.Led;
        StatusLbl.IsVisible = true;
    }

    private void ClearStatus()
    {
        StatusLbl.IsVisible = false;
        StatusLbl.Text      = "";
    }
}
