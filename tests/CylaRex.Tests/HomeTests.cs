// Account and home screens: activation, onboarding, login, Home tiles, paywall,
// profile rename, theme switch — driven as a user would, through the host stand-in.
using CylaRex.Helpers;
using CylaRex.Host;
using CylaRex.Models;
using CylaRex.Services;
using CylaRex.Views;
using Xunit;
using static CylaRex.Tests.TestEnv;

namespace CylaRex.Tests;

/// <summary>
/// Opens the whole app or single pages on a fresh device and checks activation, onboarding, login,
/// Home tiles, paywall, profile rename and theme switching. It reads named controls, and the alerts
/// and current page that HostPlatform records.
/// </summary>
public class HomeTests
{
    // A fresh device; the subscription (and the seen flags) are set in test code only.
    static void FreshDevice(SubscriptionTier tier, bool onboardingSeen = true, bool whatsNewSeen = true)
    {
        // Besides TestEnv.FreshDevice, this sets the onboarding flag and, unless told otherwise,
        // marks the current WhatsNewPage.Release as seen. The page under test then opens without
        // onboarding or the release sheet in front.
        TestEnv.FreshDevice(tier);
        Preferences.Default.Set("onboarding_seen", onboardingSeen);
        if (whatsNewSeen) Preferences.Default.Set("whats_new_seen", WhatsNewPage.Release);
    }
    [Fact]
    public async Task Start_WithoutSubscription_ShowsActivation_AndRefusesEmptyAndUnknownCodes()
    {
        FreshDevice(SubscriptionTier.None);
        // Starting the full app runs its own start-up routing. With no active plan it lands on the
        // activation page.
        await HostPlatform.RunOnMain(() => { HostPlatform.Start(MauiProgram.CreateMauiApp); });
        var page = await Main(() => HostPlatform.CurrentPage);
        Assert.IsType<StudentActivationPage>(page);

        var status = Named<Label>(page!, "StatusLbl");
        // A blank code is refused within the click, so the status is read straight after, without
        // polling.
        await Main(() => { Named<Entry>(page!, "CodeEntry").Text = "  "; Named<Button>(page!, "ActivateBtn").SendClicked(); return 0; });
        Assert.Equal("الرجاء إدخال كود الاشتراك", await Main(() => status.Text));

        // The database stand-in holds no codes: the check stays in force.
        await Main(() => { Named<Entry>(page!, "CodeEntry").Text = "NO-SUCH-CODE"; Named<Button>(page!, "ActivateBtn").SendClicked(); return 0; });
        // An unknown code is answered later. The button enabled again and the status shown mark
        // the answer.
        await Until(() => Named<Button>(page!, "ActivateBtn").IsEnabled && status.IsVisible, "activation answered");
        Assert.Equal("الكود غير صحيح", await Main(() => status.Text));
        Assert.False(SubscriptionService.Instance.Current.IsActive);
        Assert.IsType<StudentActivationPage>(await Main(() => HostPlatform.CurrentPage));
    }

    [Fact]
    public async Task Onboarding_NextToTheEnd_SetsSeen_AndGoesHome()
    {
        FreshDevice(SubscriptionTier.Basic, onboardingSeen: false);
        // isFirstLaunch is set, so finishing should go on to Home.
        var page = await ShowAsync(() => new OnboardingPage(isFirstLaunch: true));
        var next = Named<Button>(page, "NextBtn");
        var prev = Named<Button>(page, "PrevBtn");
        // Three Next taps reach slides 1 to 3. On the last one SkipBtn is hidden, so at i = 3 the
        // wait needs SkipBtn not visible.
        for (int i = 1; i <= 3; i++)
        {
            await Main(() => { next.SendClicked(); return 0; });
            bool last = i == 3;
            // A tap during a fade is dropped: wait for the slide to settle.
            await Until(() => prev.IsVisible && Named<Button>(page, "SkipBtn").IsVisible != last
                && !TestEnv.Field<bool>(page, "_transitioning"), "slide " + i);
        }
        // Reaching the last slide does not set the flag; only the final Next does.
        Assert.False(Preferences.Default.Get("onboarding_seen", false));
        await Main(() => { next.SendClicked(); return 0; });
        await Until(() => HostPlatform.CurrentPage is HomePage, "home after onboarding");
        Assert.True(Preferences.Default.Get("onboarding_seen", false));
    }

    [Fact]
    public async Task Login_RefusesShortName_ThenNameReachesHome()
    {
        FreshDevice(SubscriptionTier.Basic);
        var page = await ShowAsync(() => new LoginPage());
        var error = Named<Label>(page, "ErrorLbl");

        await Main(() => { Named<Entry>(page, "UsernameEntry").Text = "ab"; Named<Button>(page, "LoginBtn").SendClicked(); return 0; });
        // The wait also needs LoginBtn enabled again, so the refusal has finished before the error
        // text is read.
        await Until(() => error.IsVisible && Named<Button>(page, "LoginBtn").IsEnabled, "short name refused");
        Assert.Equal("الاسم يجب أن يكون 3 أحرف على الأقل", await Main(() => error.Text));
        Assert.False(AuthService.Instance.IsLoggedIn);

        // Surrounding spaces are trimmed before the name is stored, as the next assert shows.
        await Main(() => { Named<Entry>(page, "UsernameEntry").Text = "  Omar  "; Named<Button>(page, "LoginBtn").SendClicked(); return 0; });
        await Until(() => HostPlatform.CurrentPage is HomePage, "home after login");
        Assert.Equal("Omar", AuthService.Instance.CurrentUsername);
        // Back from Home does not return to the login screen.
        Assert.DoesNotContain(await Main(() => HostPlatform.CurrentPage!.Navigation.NavigationStack.ToList()), p => p is LoginPage);
    }

    /// <summary>
    /// Each tile's CommandParameter mapped to the page type it must open. The keys must equal the
    /// set of tiles found on Home.
    /// </summary>
    static readonly Dictionary<string, Type> TilePages = new()
    {
        ["simulator"] = typeof(SimulationPage2), ["projects"] = typeof(ProjectsPage),
        ["challenges"] = typeof(ChallengesPage), ["sandbox"] = typeof(SandboxPage),
        ["caldelix"] = typeof(CaldeLixPage), ["lessons"] = typeof(LessonsPage),
        ["review"] = typeof(SmartReviewPage), ["hero"] = typeof(BuddyBuilderPage),
        ["remote"] = typeof(JoystickPage), ["builder3d"] = typeof(Builder3DLabPage),
    };

    /// <summary>
    /// Waits for the three sections to be added. It then collects every tap recognizer under
    /// TilesFlex whose CommandParameter is a string, keyed by that string. ToDictionary throws if
    /// two tiles share one.
    /// </summary>
    internal static async Task<Dictionary<string, TapGestureRecognizer>> TilesAsync(HomePage home)
    {
        await Until(() => Named<FlexLayout>(home, "TilesFlex").Children.Count == 3, "three sections");
        return await Main(() => ((IVisualTreeElement)Named<FlexLayout>(home, "TilesFlex")).GetVisualTreeDescendants()
            .OfType<View>().SelectMany(v => v.GestureRecognizers.OfType<TapGestureRecognizer>())
            .Where(t => t.CommandParameter is string)
            .ToDictionary(t => (string)t.CommandParameter, t => t));
    }

    [Fact]
    public async Task Home_EachTileOpensItsPage()
    {
        FreshDevice(SubscriptionTier.Advanced);
        var home = await ShowAsync(() => new HomePage());
        var tiles = await TilesAsync(home);
        // Keys are sorted on both sides so only the set is compared, not the order.
        Assert.Equal(TilePages.Keys.OrderBy(k => k), tiles.Keys.OrderBy(k => k));

        foreach (var (route, type) in TilePages)
        {
            // Each tile's command is run with its own parameter, as a tap would do.
            await Main(() => { tiles[route].Command.Execute(tiles[route].CommandParameter); return 0; });
            await Until(() => HostPlatform.CurrentPage?.GetType() == type, route + " opens " + type.Name);
            // Pops back to Home without animation, so each tile is opened from Home.
            await HostPlatform.RunOnMain(async () => await home.Navigation.PopToRootAsync(false));
            await Until(() => HostPlatform.CurrentPage == home, "back home from " + route);
        }
    }

    [Fact]
    public async Task Home_GatedTilesOnFreeTier_ShowUpgradePromptOrPaywall()
    {
        // Free tier: the gated tiles must refuse.
        FreshDevice(SubscriptionTier.None);
        var home = await ShowAsync(() => new HomePage());
        var tiles = await TilesAsync(home);

        // 3D builder: the upgrade prompt, then the mandatory paywall.
        await Main(() => { tiles["builder3d"].Command.Execute("builder3d"); return 0; });
        await Until(() => HostPlatform.CurrentPage is PaywallPage, "paywall from 3D builder");
        Assert.Contains(HostPlatform.Alerts, a => a.Title == "ترقية مطلوبة");
        // The paywall is modal, so it is closed with PopModalAsync.
        await HostPlatform.RunOnMain(async () => await home.Navigation.PopModalAsync(false));

        // CaldeLix lab: its own prompt; "later" stays home, accepting opens the paywall.
        HostPlatform.Answers.Enqueue("cancel");
        // The queued answer replies to this tile's prompt.
        await Main(() => { tiles["caldelix"].Command.Execute("caldelix"); return 0; });
        await Until(() => HostPlatform.Alerts.Any(a => a.Title == "معمل الذكاء الاصطناعي"), "caldelix prompt");
        // A short pause gives any wrong navigation after the refusal time to happen before Home is
        // checked.
        await Task.Delay(200);
        Assert.Same(home, await Main(() => HostPlatform.CurrentPage));
        // No answer is queued this time. The paywall opening shows the prompt was accepted.
        await Main(() => { tiles["caldelix"].Command.Execute("caldelix"); return 0; });
        await Until(() => HostPlatform.CurrentPage is PaywallPage, "paywall from caldelix");
    }

    [Fact]
    public async Task Paywall_PurchaseAndRestore_AnswerUnpaid()
    {
        FreshDevice(SubscriptionTier.None);
        var home = await ShowAsync(() => new HomePage());
        // The banner text is set after Home loads, so it is polled.
        await Until(() => Named<Label>(home, "SubActionLbl").Text == "اشترك", "banner offers to subscribe");
        // The subscription banner opens the paywall in manage mode.
        await Main(() => { TestEnv.Invoke(home, "OnSubBannerTapped", null, EventArgs.Empty); return 0; });
        await Until(() => HostPlatform.CurrentPage is PaywallPage, "paywall from the banner");
        var pay = (PaywallPage)(await Main(() => HostPlatform.CurrentPage))!;
        var status = Named<Label>(pay, "StatusLbl");

        // Switching to yearly changes the price shown for Basic.
        await Main(() => { TestEnv.Invoke(pay, "OnYearlyTapped", null, new TappedEventArgs(null)); return 0; });
        Assert.Equal("550 ج", await Main(() => Named<Label>(pay, "BasicPriceLbl").Text));

        await Main(() => { Named<Button>(pay, "BasicBtn").SendClicked(); return 0; });
        // The wait needs BasicBtn enabled again, so the purchase attempt has ended before the
        // status is read.
        await Until(() => status.IsVisible && Named<Button>(pay, "BasicBtn").IsEnabled, "purchase answered");
        Assert.Equal("لم يكتمل الشراء", await Main(() => status.Text));

        await Main(() => { TestEnv.Invoke(pay, "OnRestoreTapped", null, EventArgs.Empty); return 0; });
        // Restore finds no earlier purchase and leaves the plan inactive.
        await Until(() => status.IsVisible && status.Text == "لم يُعثر على اشتراكات سابقة", "restore answered");
        Assert.False(SubscriptionService.Instance.Current.IsActive);

        // Manage mode may be closed without a subscription.
        await Main(() => { TestEnv.Invoke(pay, "OnCloseTapped", null, EventArgs.Empty); return 0; });
        // Closing in manage mode returns to Home.
        await Until(() => HostPlatform.CurrentPage == home, "paywall closed");
    }

    [Fact]
    public async Task Profile_Rename_Persists_AndBadNamesAreRefused()
    {
        FreshDevice(SubscriptionTier.Basic);
        // Two accounts are created. The first name is then taken, and the second account is the
        // one logged in.
        Assert.True(AuthService.Instance.LoginOrCreate("Other", true).success);
        Assert.True(AuthService.Instance.LoginOrCreate("Sara", true).success);
        var profile = await ShowAsync(() => new ProfilePage());
        await Until(() => Named<Label>(profile, "UsernameLbl").Text == "@Sara", "profile shows the user");

        // Queues one answer for the name prompt and waits for two new alerts, the prompt and its
        // result, so Alerts.Last() is the result.
        async Task RenameAsync(string answer)
        {
            int before = HostPlatform.Alerts.Count;
            HostPlatform.Answers.Enqueue(answer);
            await Main(() => { TestEnv.Invoke(profile, "OnEditNameTapped", null, new TappedEventArgs(null)); return 0; });
            await Until(() => HostPlatform.Alerts.Count >= before + 2, "rename answered");
        }

        // A two-letter name is refused.
        await RenameAsync("Al");
        Assert.Equal("تعذّر التغيير", HostPlatform.Alerts.Last().Title);
        // The taken-name check ignores case: the lowercase form of an existing account's name is
        // refused, and the name stays as it was.
        await RenameAsync("other");
        Assert.Equal("الاسم مستخدم بالفعل، اختر اسماً آخر", HostPlatform.Alerts.Last().Message);
        Assert.Equal("Sara", AuthService.Instance.CurrentUsername);

        // A valid name changes both the service's name and the profile label.
        await RenameAsync("Laila");
        Assert.Equal("تغيير الاسم", HostPlatform.Alerts.Last().Title);
        Assert.Equal("Laila", AuthService.Instance.CurrentUsername);
        Assert.Equal("@Laila", await Main(() => Named<Label>(profile, "UsernameLbl").Text));
        // The account moved to the new name, keeping its join date.
        Assert.Equal("Laila", AuthService.Instance.CurrentUser.Username);
    }

    [Fact]
    public async Task WhatsNew_ShowsOnceOverHome_AndThemeSwitchSwapsDictionaries()
    {
        // The release is not marked seen, so the sheet should appear over Home.
        FreshDevice(SubscriptionTier.Basic, whatsNewSeen: false);
        // Starting the app sets Application.Current, whose resources are read below.
        await HostPlatform.RunOnMain(() => { HostPlatform.Start(MauiProgram.CreateMauiApp); });
        var home = await ShowAsync(() => new HomePage());
        await Until(() => HostPlatform.CurrentPage is WhatsNewPage, "what's new over home");
        // The release is marked seen as soon as the sheet shows.
        Assert.Equal(WhatsNewPage.Release, Preferences.Default.Get("whats_new_seen", ""));
        var sheet = (WhatsNewPage)(await Main(() => HostPlatform.CurrentPage))!;

        var app = Application.Current!;
        Color BoardDeep() => (Color)app.Resources["BoardDeep"];
        // If the app is in the light theme, dark is picked first and a fresh sheet pushed. The
        // checks below then always start from dark.
        if (AppThemes.IsLight)
        {
            await Main(() => { TestEnv.Invoke(sheet, "OnPickDark", null, new TappedEventArgs(null)); return 0; });
            await Until(() => HostPlatform.CurrentPage is HomePage, "home rebuilt dark");
            // Picking a theme rebuilds Home, so a new sheet is made; its callback does nothing.
            sheet = await Main(() => new WhatsNewPage(() => Task.CompletedTask));
            await HostPlatform.RunOnMain(async () => await HostPlatform.CurrentPage!.Navigation.PushModalAsync(sheet));
        }
        // The dark dictionary's values for two keys.
        Assert.Equal(Color.FromArgb("#010C29"), await Main(BoardDeep));
        Assert.Equal(Color.FromArgb("#1565C0"), await Main(() => (Color)app.Resources["Primary"]));

        // Picking light swaps the dictionaries, saves the theme under app_theme and rebuilds Home.
        await Main(() => { TestEnv.Invoke(sheet, "OnPickLight", null, new TappedEventArgs(null)); return 0; });
        await Until(() => HostPlatform.CurrentPage is HomePage, "home rebuilt light");
        Assert.True(AppThemes.IsLight);
        Assert.Equal("light", Preferences.Default.Get("app_theme", ""));
        Assert.Equal(Color.FromArgb("#F3ECE3"), await Main(BoardDeep));
        Assert.Equal(Color.FromArgb("#145F78"), await Main(() => (Color)app.Resources["Primary"]));
    }
}
