/*
 * Lets the user activate the app on this device. The page shows the machine code and can copy it
 * to the clipboard. It takes a pasted signed license, installs it through LicenseService and
 * reloads the subscription cache. On success it replaces the first window's root page with a
 * navigation stack for onboarding, home or login; on failure it shows an error and shakes the
 * editor.
 */
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

using System.Threading.Tasks;

namespace CylaRex.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ActivationPage : ContentPage
{
    public ActivationPage() { InitializeComponent(); }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        MachineCodeLbl.Text = LicenseService.GetMachineCode();
    }

    async void OnCopyCodeClicked(object sender, System.EventArgs e)
    {
        try
        {
            await Clipboard.Default.SetTextAsync(LicenseService.GetMachineCode());
            CopyCodeBtn.Text = "✅  تم النسخ";
            // After 1.4 seconds the copy label goes back to its default text. A clipboard failure
            // is caught and leaves the label as it was.
            await Task.Delay(1400);
            CopyCodeBtn.Text = "📋  نسخ كود الجهاز";
        }
        catch { }
    }

    void OnActivateClicked(object sender, System.EventArgs e) => TryActivateAsync();

    async Task TryActivateAsync()
    {
        ErrorLbl.IsVisible = false;
        // The button stays disabled after a successful activation. Only ShowError enables it
        // again.
        ActivateBtn.IsEnabled = false;

        var license = LicenseEditor.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(license))
        { ShowError("الرجاء لصق ملف الترخيص"); await ShakeAsync(); return; }

        if (!LicenseService.InstallSignedLicense(license))
        { ShowError("الترخيص غير صحيح أو غير مخصّص لهذا الجهاز"); await ShakeAsync(); return; }

        // Reloads the subscription from cache so the next page sees the new license.
        SubscriptionService.Instance.ReloadFromCache();

        ActivateBtn.Text = "✅  تم التفعيل بنجاح!";
        ActivateBtn.BackgroundColor = Theme.Led;
        await Task.Delay(700);

        bool isOnboardingSeen = Preferences.Default.Get("onboarding_seen", false);
        AuthService auth = AuthService.Instance;
        ContentPage dest;
        // Onboarding comes first. A remembered login goes to home, and anything else goes to
        // login.
        if (!isOnboardingSeen)
            dest = new OnboardingPage(isFirstLaunch: true);
        else if (auth.IsLoggedIn && auth.IsRemembered)
            dest = new HomePage();
        else
            dest = new LoginPage();

        var nav = new NavigationPage(dest)
        { BarBackgroundColor = Theme.BoardDeep, BarTextColor = Colors.White };
        // If there is no window, the page stays where it is.
        if (Application.Current?.Windows is { Count: > 0 } w)
            w[0].Page = nav;
    }

    void ShowError(string msg)
    {
        ActivateBtn.IsEnabled = true;
        ErrorLbl.Text      = "❌  " + msg;
        ErrorLbl.IsVisible = true;
    }

    async Task ShakeAsync()
    {
        // Stops any running shake, so the new one starts from the current position.
        LicenseEditor.CancelAnimations();
        await LicenseEditor.TranslateToAsync(-8, 0, 50);
        await LicenseEditor.TranslateToAsync( 8, 0, 50);
        await LicenseEditor.TranslateToAsync(-5, 0, 40);
        await LicenseEditor.TranslateToAsync( 5, 0, 40);
        await LicenseEditor.TranslateToAsync( 0, 0, 30);
    }
}
