// Machine licence, promo code page and account transfer page, driven as a user
// would, through the host stand-in. The checks stay in force: no key is made, no code exists.
using CylaRex.Host;
using CylaRex.Models;
using CylaRex.Services;
using CylaRex.Views;
using Xunit;
using static CylaRex.Tests.TestEnv;

namespace CylaRex.Tests;

/// <summary>
/// Each test resets the device first, then works the pages the way a user would. It sets the
/// controls on the main thread and polls with Until until the page has answered.
/// </summary>
public class AccountTests
{
    /// <summary>
    /// Besides the device reset, this drops the token that FirebaseAuthService keeps cached, so a
    /// sign-in left by an earlier test cannot carry over.
    /// </summary>
    static void FreshDevice(SubscriptionTier tier)
    {
        TestEnv.FreshDevice(tier);
        FirebaseAuthService.Instance.ResetCachedToken();
    }
    /// <summary>
    /// Polls until the host's current page is a T, then reads it on the main thread. The text given
    /// to Until names what is being waited for.
    /// </summary>
    static async Task<T> OpenedAsync<T>() where T : Page
    {
        await Until(() => HostPlatform.CurrentPage is T, typeof(T).Name + " opened");
        return (T)(await Main(() => HostPlatform.CurrentPage))!;
    }

    // No licence on this machine; the page shows the machine code and refuses a licence
    // that is empty, or not signed by the vendor's key.
    [Fact]
    public async Task Licence_NotInstalled_AndActivationRefusesUnsignedLicence()
    {
        FreshDevice(SubscriptionTier.None);
        Assert.Equal(LicenseStatus.InvalidOrMissing, LicenseService.GetStatus());
        Assert.False(LicenseService.IsAuthorized());

        var page = await ShowAsync(() => new ActivationPage());
        Assert.Equal(LicenseService.GetMachineCode(), await Main(() => Named<Label>(page, "MachineCodeLbl").Text));
        var error = Named<Label>(page, "ErrorLbl");
        var button = Named<Button>(page, "ActivateBtn");

        // Hides the error label before clicking, so Until waits for this attempt's answer and not
        // the one still shown from the previous attempt. The button being enabled again marks the
        // end of the activation.
        async Task<string> ActivateAsync(string text)
        {
            await Main(() => { error.IsVisible = false; Named<Editor>(page, "LicenseEditor").Text = text; button.SendClicked(); return 0; });
            await Until(() => error.IsVisible && button.IsEnabled, "licence answered");
            return await Main(() => error.Text);
        }

        // Whitespace-only input counts as empty and gets the paste prompt, not the invalid-licence
        // message.
        Assert.Equal("❌  الرجاء لصق ملف الترخيص", await ActivateAsync("  "));
        // Shaped like a licence for this machine: the machine code, "|FULL|", a blank line, then a
        // 256-byte signature block that is not the vendor's signature.
        var forged = LicenseService.GetMachineCode() + "|FULL|\r\n\r\n" + Convert.ToBase64String(new byte[256]);
        Assert.Equal("❌  الترخيص غير صحيح أو غير مخصّص لهذا الجهاز", await ActivateAsync(forged));
        Assert.Equal(LicenseStatus.InvalidOrMissing, LicenseService.GetStatus());
        // A refused licence leaves the user on the activation page.
        Assert.Same(page, await Main(() => HostPlatform.CurrentPage));
    }

    // The paywall's "I have a code" opens the promo page; the stand-in holds no codes.
    [Fact]
    public async Task PromoPage_FromPaywall_RefusesUnknownCode()
    {
        FreshDevice(SubscriptionTier.None);
        var pay = await ShowAsync(() => new PaywallPage());
        // Calls the page's private tap handler by name, with a null sender and EventArgs.Empty, in
        // place of a real tap.
        await Main(() => { TestEnv.Invoke(pay, "OnPromoCodeTapped", null, EventArgs.Empty); return 0; });
        var promo = await OpenedAsync<PromoCodePage>();

        var status = Named<Label>(promo, "StatusLbl");
        var button = Named<Button>(promo, "ActivateBtn");
        // The code is typed and the button clicked in one main-thread step, so nothing runs in
        // between.
        await Main(() => { Named<Entry>(promo, "CodeEntry").Text = "no-such-code"; button.SendClicked(); return 0; });
        await Until(() => status.IsVisible && button.IsEnabled, "promo answered");
        Assert.Equal("الكود غير صحيح", await Main(() => status.Text));
        // A refused code must not switch on any subscription.
        Assert.False(SubscriptionService.Instance.Current.IsActive);
        Assert.Same(promo, await Main(() => HostPlatform.CurrentPage));
    }

    // Profile opens the send side, which shows a code; the receive side refuses a code
    // that is not on the server.
    [Fact]
    public async Task TransferPage_FromProfile_SendShowsCode_ReceiveRefusesWrongCode()
    {
        FreshDevice(SubscriptionTier.Basic);
        Assert.True(AuthService.Instance.LoginOrCreate("Mona", true).success);
        var profile = await ShowAsync(() => new ProfilePage());

        // The first handler opens the send side; the receive side is reached later through
        // OnReceiveClicked.
        await Main(() => { TestEnv.Invoke(profile, "OnTransferClicked", null, EventArgs.Empty); return 0; });
        var send = await OpenedAsync<AccountTransferPage>();
        await Main(() => { Named<Button>(send, "StartBtn").SendClicked(); return 0; });
        await Until(() => Named<Border>(send, "CodeCard").IsVisible, "transfer code shown");
        // Two groups of five characters taken from A–Z and 2–9; a code containing the digit 0 or 1
        // fails the check.
        Assert.Matches("^[A-Z2-9]{5}-[A-Z2-9]{5}$", await Main(() => Named<Label>(send, "CodeLbl").Text));
        await Main(() => { Named<Button>(send, "CancelCodeBtn").SendClicked(); return 0; });
        await Until(() => Named<Button>(send, "StartBtn").IsVisible, "code cancelled");
        // Returns to the profile, so the receive side is opened from there just as the send side
        // was.
        await HostPlatform.RunOnMain(async () => await profile.Navigation.PopToRootAsync(false));

        await Main(() => { TestEnv.Invoke(profile, "OnReceiveClicked", null, EventArgs.Empty); return 0; });
        var receive = await OpenedAsync<AccountTransferPage>();
        Assert.True(await Main(() => Named<VerticalStackLayout>(receive, "ReceivePanel").IsVisible));
        var error = Named<Label>(receive, "ErrorLbl");
        // A code of the right shape that the server does not hold.
        await Main(() => { Named<Entry>(receive, "CodeEntry").Text = "abcde-fghjk"; Named<Button>(receive, "ReceiveBtn").SendClicked(); return 0; });
        await Until(() => error.IsVisible && Named<Button>(receive, "ReceiveBtn").IsEnabled, "receive answered");
        Assert.Contains("الكود ده مش موجود", await Main(() => error.Text));
        // A failed receive keeps the current account signed in.
        Assert.Equal("Mona", AuthService.Instance.CurrentUsername);
    }
}
