/*
 * Shows the subscription paywall, either as a forced gate or, in manage mode, as a page that can
 * simply be dismissed. Plan buttons call the shared subscription service to purchase or restore. A
 * successful result, or a subscription found active, closes the page through one guarded close
 * routine. When the gate is forced and the user has no active subscription, back or close quits
 * the app instead of leaving the paywall. The monthly or yearly toggle picks both the displayed
 * prices and the product id sent to the store.
 */
using CylaRex.Services;
using CylaRex.Helpers;
using System;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CylaRex.Views;

public partial class PaywallPage : ContentPage
{
    /// <summary>
    /// Shared service instance whose Current.IsActive decides, in several handlers, whether the
    /// page closes or the app exits.
    /// </summary>
    readonly SubscriptionService _sub = SubscriptionService.Instance;

    /// <summary>
    /// The parameterless constructor opens the page in forced mode, not manage mode.
    /// </summary>
    public PaywallPage()
        : this(manageMode: false)
    {
    }

    /// <summary>
    /// Setting manageMode to true lets back and close dismiss the page even when no subscription is
    /// active.
    /// </summary>
    public PaywallPage(bool manageMode)
    {
        _manageMode = manageMode;
        InitializeComponent();
    }

    bool _isYearly = false;
    bool _manageMode = false;
    /// <summary>
    /// Set while a close is in progress, so overlapping close requests from several handlers are
    /// ignored.
    /// </summary>
    bool _closing = false;

    // سياسة الخصوصية
    const string PrivacyUrl = "https://app-privacy.example/policy/";

    // ?? Back button / close ??????????????????????????
    protected override bool OnBackButtonPressed()
    {
        // manage-mode أو مشترك فعلاً — رجوع طبيعي
        if (_manageMode || _sub.Current.IsActive)
        {
            // Returning true consumes the back press, so the platform does not also pop the page
            // while ClosePaywallAsync handles it.
            _ = ClosePaywallAsync();
            return true;
        }

        // paywall إجباري + مش مشترك ? اضغط إغلاق يقفل التطبيق
        ExitApp();
        return true;
    }

    void OnCloseTapped(object sender, EventArgs e)
    {
        // manage-mode أو مشترك ? رجوع طبيعي
        if (_manageMode || _sub.Current.IsActive)
        {
            _ = ClosePaywallAsync();
            return;
        }

        // مش مشترك ? إغلاق التطبيق
        ExitApp();
    }

    /// <summary>
    /// Application.Current is null-checked, so nothing happens when no application instance is
    /// available.
    /// </summary>
    static void ExitApp()
    {
        // MAUI الطريقة الصحيحة لإغلاق التطبيق على Android
        Application.Current?.Quit();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Refreshing first means the auto-close check below sees the latest subscription state,
        // not a cached one.
        await _sub.RefreshAsync();

        // لو الاشتراك نشط خلاص ? ارجع تلقائي
        if (!_manageMode && _sub.Current.IsActive)
            await ClosePaywallAsync();
    }

    // ?? Toggle ?????????????????????????????????????????
    void OnMonthlyTapped(object sender, TappedEventArgs e)
    {
        _isYearly = false;
        UpdateToggleUI();
        UpdatePriceLabels();
    }

    void OnYearlyTapped(object sender, TappedEventArgs e)
    {
        _isYearly = true;
        UpdateToggleUI();
        UpdatePriceLabels();
    }

    void UpdateToggleUI()
    {
        // The selected tab gets the teal background and white text, and the other tab gets dim
        // text.
        MonthlyBorder.BackgroundColor = _isYearly ? Color.FromArgb("#00000000") : Theme.Teal;
        YearlyBorder.BackgroundColor = _isYearly ? Theme.Teal : Color.FromArgb("#00000000");
        (MonthlyBorder.Content as Label)!.TextColor = _isYearly ? Theme.SilkscreenDim : Colors.White;
        (YearlyBorder.Content as Label)!.TextColor = _isYearly ? Colors.White : Theme.SilkscreenDim;
    }

    /// <summary>
    /// Yearly shows 550 ج for basic and 999.99 ج for advanced. Monthly shows 49.99 ج and 99.99 ج,
    /// each with a matching renewal notice.
    /// </summary>
    void UpdatePriceLabels()
    {
        if (_isYearly)
        {
            BasicPriceLbl.Text = "550 ج";
            BasicPeriodLbl.Text = "/سنة";
            AdvPriceLbl.Text = "999.99 ج";
            AdvPeriodLbl.Text = "/سنة";
            RenewalNoticeLbl.Text = "• يتجدد الاشتراك تلقائيًا كل سنة بنفس السعر ما لم يتم الإلغاء قبل 24 ساعة من موعد التجديد.";
        }
        else
        {
            BasicPriceLbl.Text = "49.99 ج";
            BasicPeriodLbl.Text = "/شهر";
            AdvPriceLbl.Text = "99.99 ج";
            AdvPeriodLbl.Text = "/شهر";
            RenewalNoticeLbl.Text = "• يتجدد الاشتراك تلقائيًا كل شهر بنفس السعر ما لم يتم الإلغاء قبل 24 ساعة من موعد التجديد.";
        }
    }

    // ?? Purchase ??????????????????????????????????????
    async void OnBasicSubscribe(object sender, EventArgs e)
    {
        // For example, the basic plan with yearly selected requests "basic_sub_yearly".
        string productId = _isYearly ? "basic_sub_yearly" : "basic_sub_monthly";
        await DoPurchaseAsync(productId);
    }

    async void OnAdvancedSubscribe(object sender, EventArgs e)
    {
        string productId = _isYearly ? "advanced_sub_yearly" : "advanced_sub_monthly";
        await DoPurchaseAsync(productId);
    }

    async System.Threading.Tasks.Task DoPurchaseAsync(string productId)
    {
        // Disables both subscribe buttons during the store call, so a second purchase cannot start
        // meanwhile.
        SetLoading(true);
        ClearStatus();

        var (ok, msg) = await _sub.PurchaseAsync(productId);

        SetLoading(false);

        if (ok)
        {
            // The confirmation alert is awaited before closing, so the page stays visible until
            // the user dismisses it.
            await DisplayAlertAsync("مبروك!", "تم تفعيل اشتراكك بنجاح", "ابدأ الاستخدام");
            await ClosePaywallAsync();
        }
        else
        {
            // On failure the page stays open and the service's message is shown in the status
            // label.
            ShowStatus(msg);
        }
    }

    async void OnPromoCodeTapped(object sender, EventArgs e)
    {
        // لو نجح التنشيط (بدون منهج)، هنرجع للمحاكي
        await Navigation.PushModalAsync(new PromoCodePage(false));
        if (_sub.Current.IsActive)
            await ClosePaywallAsync();
    }

    async void OnReceiveAccountTapped(object sender, EventArgs e)
    {
        try
        {
            // Any error while opening the transfer page is swallowed and the paywall stays as it
            // is.
            await Navigation.PushModalAsync(new AccountTransferPage(AccountTransferPage.Mode.Receive));
        }
        catch { /* ignore */ }
    }

    async void OnRestoreTapped(object sender, EventArgs e)
    {
        SetLoading(true);
        ClearStatus();

        // Follows the same loading, status and close steps as a purchase, but shows the service's
        // message in the success alert.
        var (ok, msg) = await _sub.RestorePurchasesAsync();

        SetLoading(false);

        if (ok)
        {
            await DisplayAlertAsync("تم", msg, "حسناً");
            await ClosePaywallAsync();
        }
        else
        {
            ShowStatus(msg);
        }
    }

    async void OnPrivacyTapped(object sender, TappedEventArgs e)
    {
        // Failures to launch the browser, or to parse the URL, are ignored.
        try { await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri(PrivacyUrl)); }
        catch { /* ignore */ }
    }

    // ?? Helpers ???????????????????????????????????????
    void SetLoading(bool loading)
    {
        // Only the two subscribe buttons are disabled, and the restore and promo handlers stay
        // reachable while loading.
        LoadingIndicator.IsRunning = loading;
        LoadingIndicator.IsVisible = loading;
        BasicBtn.IsEnabled = !loading;
        AdvBtn.IsEnabled = !loading;
    }

    void ShowStatus(string msg)
    {
        StatusLbl.Text = msg;
        StatusLbl.IsVisible = true;
    }

    void ClearStatus()
    {
        StatusLbl.IsVisible = false;
        StatusLbl.Text = "";
    }

    /// <summary>إغلاق الصفحة بأمان — يتجنب استثناء لو الصفحة مش في الـ modal stack.</summary>
    async Task ClosePaywallAsync()
    {
        if (_closing)
            return;

        _closing = true;
        try
        {
            var stack = Navigation.ModalStack;
            // ^1 is the top of the modal stack, so the page pops only when it is itself the
            // topmost modal. Otherwise nothing is popped.
            if (stack.Count > 0 && ReferenceEquals(stack[^1], this))
                await Navigation.PopModalAsync();
        }
        catch (InvalidOperationException)
        {
            // تجاهل: الصفحة اتقفلت بالفعل
        }
        finally
        {
            // Reset in finally, so a later close can still run after a pop that threw or did
            // nothing.
            _closing = false;
        }
    }
}
