using CylaRex.Views;
using CylaRex.Services;
using CylaRex.Helpers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace CylaRex;

public partial class App : Application
{
    [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

    public App()
    {
        InitializeComponent();
        // The saved light/dark choice, before any screen is built.
        AppThemes.ApplyAtStartup(this);
        AppThemes.HookPages(this);
    }

    protected override void OnStart()
    {
        base.OnStart();

        // Surface any crash from the previous run FIRST — on the main
        // thread, before the license / subscription checks change pages
        // and before the user navigates away. Still reachable afterwards
        // from Settings → "تقرير آخر عطل" as a second chance.
        _ = ShowLastCrashIfAnyAsync();

        // فحص الاشتراك من السيرفر
        _ = CheckSubscriptionAsync();

        // رفع أي نتائج متأخرة (بتاع اختبارات ويفي / الكلاسات) كانت مستنية
        // اتصال — مش هنستنى حد يجرب يفتح اختبار الأول عشان ده يحصل.
        _ = Services.ClassroomService.Instance.FlushPendingAsync();
        // Each task in OnStart is fire-and-forget: none awaits another, so they run concurrently
        // and their order of completion is not fixed.
        _ = Services.TournamentService.Instance.FlushPendingAttemptsAsync();

        // تأكّد إن فيه جلسة Firebase نظيفة على الجهاز (مجهول على الأقل) —
        // ده اللي بيخلّي كل أمر بعدها يطلع بهوية الجهاز الصحيحة.
        _ = Services.FirebaseAuthService.Instance.EnsureSignedInAsync();

        // ساعة السيرفر — لو ده ما نجحش/ما اتعلمش مفيش اشتراك بيفتح
        _ = Services.ServerClock.SyncAsync();

        // فحص التحديث (لكل الطلاب) + تسجيل الإصدار اللي متركّب فعلاً
        _ = Services.UpdateNudgeService.CheckAsync();
        _ = Services.ClassroomService.Instance.ReportMyBuildAsync();
        _ = Services.TournamentUpdateGate.CheckOnStartAsync();
        // إشعارات البطولة وقت ما التطبيق شغّال
        Services.CupWatcher.StartForeground();

        // حسابي منقول لجهاز تاني؟ (لو الـ QR اتفحص والكلمة السرية اتاخدت
        // والسيرفر مديني token) — اخرج فورًا هنا وما تستنيش الـ Resume.
        _ = SettleAccountTransferAsync();
    }

    protected override void OnResume()
    {
        base.OnResume();
        // فحص الاشتراك عند العودة للتطبيق
        _ = CheckSubscriptionAsync();

        // تحديث ساعة السيرفر عند العودة (المستخدم ممكن يكون نام طويلاً
        // والجهاز صحي بقى، أو العكس)
        _ = Services.ServerClock.SyncAsync();

        // حسابي منقول لجهاز تاني؟ (نفس الفحص اللي في OnStart)
        _ = SettleAccountTransferAsync();
    }

    /// <summary>
    /// لو الحساب بتاع الجهاز ده اتنقل لجهاز تاني: راسل السيرفر إنك اتقفلت،
    /// ولو السيرفر أكّد توكن الإصدار، اعمل الـ logout المحلي (نسخة احتياطية
    /// → مسح بيانات → مسح الهوية) واقفل التطبيق.
    /// </summary>
    private static async Task SettleAccountTransferAsync()
    {
        try
        {
            var svc = Services.AccountTransferService.Instance;
            // Order matters: the done signal goes out first, and the clock is synced before the
            // issued codes are checked against it.
            await svc.TrySendDoneAsync();
            await Services.ServerClock.SyncAsync();
            bool handoff = await svc.CheckIssuedCodesAsync();
            if (!handoff) return;

            // The 800 ms delay gives the first page time to exist, so RootPage is not null when
            // the alert is shown.
            await Task.Delay(800);
            await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var p = RootPage();
                if (p is not null)
                    await p.DisplayAlertAsync("اتنقل حسابك",
                        "حسابك اتنقل لجهاز تاني، واتمسح من الجهاز ده." + "\n\n" +
                        "التطبيق هيتقفل دلوقتي.", "تمام");
            });

            // The app exits even when no page could show the alert; the handoff alone decides it.
            Services.AccountTransferService.ExitApp();
        }
        catch { /* لا يعطّل فتح التطبيق لو فشل */ }
    }

    /// <summary>If the previous session crashed, show its report once.</summary>
    private static async Task ShowLastCrashIfAnyAsync()
    {
        string log = CrashLogger.ReadLast();
        if (string.IsNullOrEmpty(log)) return;
        // Cleared before the alert is shown, so a report is offered at most once, even if the
        // alert never appears because no page exists yet.
        CrashLogger.Clear();

        await Task.Delay(800); // let the first page settle
        await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var p = RootPage();
            if (p is null) return;
            // Long logs are cut to their first 3500 characters plus a truncation note, so a
            // 5000-character log shows 3500 characters and the marker.
            string body = log.Length > 3500 ? log[..3500] + "\n…(مقتطع)" : log;
            await p.DisplayAlertAsync("⚠️ تقرير عطل سابق", body, "حسناً");
        });
    }

    /// <summary>The current app page (root of the first window), if any.</summary>
    private static Page? RootPage()
    {
        var app = Current;
        if (app is null || app.Windows.Count == 0) return null;
        // Only the first window is considered; with no window, every caller skips its alert.
        return app.Windows[0]?.Page;
    }

    /// <summary>Our own full-page "paid." screen is already up — don't stack another.</summary>
    private static bool PaywallAlreadyShown()
    {
        var nav = Current?.Windows.Count > 0
            ? Current.Windows[0]?.Page?.Navigation
            : null;
        // True only when a PaywallPage sits in the modal stack of the first window's page; an
        // empty or missing stack gives false.
        return nav?.ModalStack?.Any(p => p is PaywallPage) == true;
    }

    /// <summary>فحص حالة الاشتراك والإشعارات عند فتح التطبيق</summary>
    private static async Task CheckSubscriptionAsync()
    {
        var sub = SubscriptionService.Instance;

        // RefreshAsync رجع Active طبيعي — كل حالات NoSubscription
        // بقت Active بـ DaysRemaining = 0 فما بتعديش من هنا ولا ميثودهم.
        await sub.RefreshAsync();

        // Any block reason ends the check here, so the reminder below runs only for an unblocked
        // subscription.
        if (sub.LastBlockReason != SubscriptionBlockReason.None)
        {
            // حالة منع: رسالة للمستخدم، ومع الوقت المعدّل أو انقطاع الاتصال
            // يرجع على شاشة تسجيل الدخول.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var p = RootPage();
                if (p is null) return;

                switch (sub.LastBlockReason)
                {
                    case SubscriptionBlockReason.ClockTampered:
                        await p.DisplayAlertAsync(
                            "تنبيه أمني",
                            "تم رصد تعديل في تاريخ ووقت الجهاز.\n\nيرجى ضبط الوقت بشكل صحيح ثم أعد تسجيل الدخول.",
                            "حسناً");
                        NavigateToLoginPage("⚠️ يرجى ضبط تاريخ ووقت الجهاز بشكل صحيح ثم أعد تسجيل الدخول.");
                        break;

                    case SubscriptionBlockReason.OfflineGraceExpired:
                        await p.DisplayAlertAsync(
                            "تحقق من الاتصال",
                            "لم نتمكن من التحقق من اشتراكك منذ أكثر من 48 ساعة.\n\nيرجى تشغيل الإنترنت ثم أعد تسجيل الدخول.",
                            "حسناً");
                        NavigateToLoginPage("📶 يرجى تشغيل الإنترنت للتحقق من الاشتراك ثم أعد تسجيل الدخول.");
                        break;

                    case SubscriptionBlockReason.PromoExpired:
                        // كود بروموشن انتهت صلاحيته — الرسالة بتفرق، باقي
                        // المسار زي NoSubscription.
                        await p.DisplayAlertAsync(
                            "انتهى الاشتراك",
                            "انتهت صلاحية كود الاشتراك الخاص بك.\n\nيمكنك تجديده أو الاشتراك مباشرة.",
                            "حسناً");
                        // Unlike the other two cases, this one stays on the current page after the
                        // alert.
                        break;
                }
            });
            return;
        }

        // The RootPage method itself is passed, so the reminder gets the current page when it
        // needs it rather than at this moment.
        await SubscriptionReminder.CheckAsync(RootPage);
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // Runs before the subscription and login state are read below, so a staged restore is
        // applied before the first page is chosen.
        AccountTransferService.ResumeStagedRestore();

        // من غير اشتراك نشط دي الشاشة اللي هتتكلم. مفيش تطبيق عادي لحد
        // ما يخلص التفعيل.
        if (!SubscriptionService.Instance.Current.IsActive)
            return new Window(new NavigationPage(new StudentActivationPage())
            {
                BarBackgroundColor = Theme.BoardDeep,
                BarTextColor       = Theme.Silkscreen
            });

        bool onboardingSeen = Preferences.Default.Get("onboarding_seen", false);

        // فحص حالة تسجيل الدخول
        var auth = AuthService.Instance;

        Page startPage;
        if (!onboardingSeen)
            // أول تشغيل: Onboarding، واخر شاشته هى اللى توديك للأبروفال
            // فى الأول لو معاش اتركّب وبعدين لشاشة الدخول/الهوم.
            startPage = new OnboardingPage(isFirstLaunch: true);
        else if (auth.IsLoggedIn && auth.IsRemembered)
            startPage = new HomePage();
        else
            startPage = new LoginPage();

        var nav = new NavigationPage(startPage)
        {
            BarBackgroundColor = Theme.BoardDeep,
            BarTextColor = Theme.Silkscreen
        };

        // Open the shell maximized (full available screen) instead of MAUI's
        // default small ~800x600 window. Done once, on first activation.
        // The bare MAUI Window has no size API (Docked is read-only), so we
        // reach the native WinUI window on activation and Maximize it.
        var window = new Window(nav);
#if WINDOWS
        bool placed = false;
        window.Activated += (s, e) =>
        {
            if (placed) return;
            // Returns without setting placed while the native window is not yet attached, so a
            // later Activated event gets another try; after the first success every further
            // activation is ignored.
            if (((Element)window).Handler?.PlatformView is not Microsoft.UI.Xaml.Window native)
                return;
            placed = true;
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(
                Microsoft.UI.Win32Interop.GetWindowIdFromWindow(
                    WinRT.Interop.WindowNative.GetWindowHandle(native)));
            var area = Microsoft.UI.Windowing.DisplayArea.Primary.WorkArea;
            // Only the overlapped presenter exposes Restore and Maximize; with any other presenter
            // the window keeps its default size and position.
            if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter op)
            {
                // Put the window in a real normal state, move it onto the
                // primary monitor's work area, THEN maximize — Maximize()
                // always works from a Normal window.
                if (op.State == Microsoft.UI.Windowing.OverlappedPresenterState.Maximized)
                    op.Restore();
                // Moving before maximizing places the window on the primary display's work area,
                // so Maximize fills that monitor; the 40-pixel offset keeps the normal-state
                // corner inside the area, e.g. a work area at (0,0) puts it at (40,40).
                appWindow.Move(new Windows.Graphics.PointInt32(area.X + 40, area.Y + 40));
                op.Maximize();
            }
        };
#endif

        return window;
    }

    /// <summary>يوصل لشاشة تسجيل الدخول مع رسالة توضيحية — إجراء المستخدم
    /// بس لازم ما يحصلش من غير ما يعرف ليه اتطرد من اللي كان فيه.</summary>
    private static void NavigateToLoginPage(string blockMessage)
    {
        var nav = new NavigationPage(new LoginPage(blockMessage))
        {
            BarBackgroundColor = Theme.BoardDeep,
            BarTextColor = Theme.Silkscreen
        };
        // With no main window the call does nothing, and the user stays where they were.
        var w = AppWindow.Main;
        if (w != null)
            w.Page = nav;
    }

    private static void ShowUnauthorizedMessage(LicenseStatus status)
    {
        // افحص إذا كان السبب ملف ترخيص مفقود
        string licensePath = Path.Combine(AppContext.BaseDirectory, "license.key");
        // An empty license file is treated the same as a missing one.
        bool fileMissing = !File.Exists(licensePath) || new FileInfo(licensePath).Length == 0;

        string message = status switch
        {
            LicenseStatus.DemoExpired =>
                "انتهت صلاحية النسخة التجريبية.\n\n" +
                "مدة الـ 7 أيام التجريبية قد انتهت.\n" +
                "يرجى التواصل مع الدعم الفني للحصول على الترخيص الكامل.",
            _ when fileMissing =>
                "ملف الترخيص مفقود.\n\n" +
                "هذه النسخة غير مفعّلة.\n" +
                "يرجى التواصل مع الدعم الفني للتفعيل.",
            _ =>
                "هذه النسخة مرتبطة بجهاز آخر.\n" +
                "لا يمكن تشغيل التطبيق على هذا الجهاز."
        };

        string title = status == LicenseStatus.DemoExpired ? "انتهت الصلاحية — CylaRex" : "غير مصرح — CylaRex";

        // إظهار رسالة فورية عبر Win32 API
        MessageBox(IntPtr.Zero, message, title, 0x10); // MB_ICONERROR = 0x10
    }

    private static async Task ShowDemoReminderAsync()
    {
        // نستنى شوية حتى يحمل التطبيق
        await Task.Delay(1200);

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var p = RootPage();
            if (p is null) return;

            int days = LicenseService.GetDemoRemainingDays();
            // Zero remaining days is shown as the last day of the trial, not as expired.
            string dayText = days == 0
                ? "هذا هو آخر يوم في التجربة!"
                : days == 1
                    ? "متبقي يوم واحد فقط."
                    : $"متبقي {days} أيام.";

            await p.DisplayAlertAsync(
                "نسخة تجريبية",
                "أنت تستخدم النسخة التجريبية من CylaRex.\n" +
                $"{dayText}\n\n" +
                "للحصول على الترخيص الكامل تواصل مع الدعم الفني.",
                "حسناً");
        });
    }
}
