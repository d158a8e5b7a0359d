/*
 * Reminds the user that a promo-code subscription is ending, counting days from ServerClock and
 * not the device clock. PromoDaysLeft gives whole local calendar days to expiry. CheckAsync shows
 * an alert when five or fewer days remain, at most once per local day for a given expiry.
 * Exceptions are logged and not rethrown.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace CylaRex.Services;

/// <summary>
/// تذكير بتجديد الاشتراك. يعتمد على وقت السيرفر الموحّد (ServerClock)،
/// فلا يصدق تقديم ساعة الجهاز.
/// </summary>
public static class SubscriptionReminder
{
    public const int WarnDays = 5;
    private const int NotifIdWindow = 48100;
    private const int NotifIdLastDay = 48101;

    // كم يوم باقي على أمد العرض.
    public static int? PromoDaysLeft()
    {
        var sub = SubscriptionService.Instance.Current;
        if (!sub.IsActive || sub.ActivePromoCode == null || sub.ExpiryDate is null) return null;
        // Calendar dates are compared, not times, and clamped at zero; expiry on the 20th seen on
        // the 17th gives 3.
        return Math.Max(0, (sub.ExpiryDate.Value.ToLocalTime().Date - ServerClock.UtcNow.ToLocalTime().Date).Days);
    }

    public static int? DaysLeft() => PromoDaysLeft();

    /// <summary>
    /// Arabic wording changes by count: special forms for 0, 1 and 2, one plural form for 3 to 10
    /// and another above 10.
    /// </summary>
    public static string DaysText(int days) => days switch
    {
        0 => "آخر يوم في الاشتراك",
        1 => "متبقي يوم واحد على انتهاء الاشتراك",
        2 => "متبقي يومان على انتهاء الاشتراك",
        <= 10 => $"متبقي {ArduinoCodeParser.Ar(days)} أيام على انتهاء الاشتراك",
        _ => $"متبقي {ArduinoCodeParser.Ar(days)} يومًا على انتهاء الاشتراك",
    };

    public static async Task CheckAsync(Func<Page?> rootPage)
    {
        try
        {
            await ScheduleNotificationsAsync();
            int? left = PromoDaysLeft();
            if (left is null or > WarnDays) return;
            int days = left.Value;
            // The null-forgiving access holds because PromoDaysLeft returned a value only when
            // ExpiryDate is set.
            var end = SubscriptionService.Instance.Current.ExpiryDate!.Value;
            // The key joins today's date with the expiry minute, so a renewal that moves the
            // expiry shows a new warning the same day.
            string key = $"{DateTime.Today:yyyyMMdd}|{end.ToUniversalTime():yyyyMMddHHmm}";
            if (Preferences.Get("sub_warn_shown", "") == key) return; // التحذير معروض اليوم مرة واحدة
            // The key is stored before the alert appears, so if no page is available the warning
            // is skipped for that day.
            Preferences.Set("sub_warn_shown", key);

            await Task.Delay(1500);
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var page = rootPage();
                if (page is null) return;
                await page.DisplayAlertAsync("الاشتراك قرب يخلص",
                    $"{DaysText(days)}.\nينتهي يوم {end.ToLocalTime():dd/MM/yyyy}.\n\nجدّد الاشتراك عشان تفضل كل المزايا مفتوحة.",
                    "حسناً");
            });
        }
        catch (Exception ex) { CrashLogger.Write("SubscriptionReminder", ex); }
    }

    private static async Task ScheduleNotificationsAsync()
    {
        await Task.CompletedTask;
    }
}
