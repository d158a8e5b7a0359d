using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace CylaRex.Services;

/// <summary>
/// Tells classroom students who forgot to update to go update (Android only).
/// Reads a server-published node (/app_update) holding a minimum supported build, the latest build
/// and an optional message, and compares them with this install's build number.
/// </summary>
public static class UpdateNudgeService
{
    private const string StoreId = "com.example.ardsim";
    private const string NudgeKey = "update_nudge_last";               // soft-nudge throttle (24h)

    /// <summary>
    /// Runs a version check and nudges the student when they're behind.
    /// • Below <c>min</c> → a non-dismissable loop (update, or leave the app) until they update.
    /// • Below <c>latest</c> → a gentle, at-most-once-a-day dialog.
    /// Everything here is best-effort; a failure just means no nudge.
    /// </summary>
    public static async Task CheckAsync()
    {
        // The min/latest check covers Android only; other platforms return before any network
        // call.
        if (DeviceInfo.Platform != DevicePlatform.Android) return;

        try
        {
            // The 10 second timeout keeps a slow network from holding the startup check open.
            using var http = new HttpClient(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(10) };
            var json = await http.GetStringAsync(FirebaseService.DbUrl + "app_update.json");
            // The database answers a missing node with the literal text null, not an error, so
            // this is the unpublished case.
            if (json == "null") return;                                // node not published → no-op

            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return;

            // A missing or non-numeric min or latest stays 0, which no real build is below, so
            // that check never fires.
            int min = 0, latest = 0;
            string msg = "";
            if (root.TryGetProperty("min", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Number) min = m.GetInt32();
            if (root.TryGetProperty("latest", out var l) && l.ValueKind == System.Text.Json.JsonValueKind.Number) latest = l.GetInt32();
            if (root.TryGetProperty("msg", out var mm)) msg = mm.GetString() ?? "";

            // this install's versionCode
            if (!int.TryParse(AppInfo.Current.BuildString, out var build)) return;
            // The hard floor comes first; a build below both min and latest gets only the forced
            // loop.
            if (build < min) await ForceUpdateLoopAsync(msg);
            else if (build < latest) await SoftNudgeOnceAsync(msg);
        }
        catch { /* best-effort — never show an error to a kid */ }
    }

    /// <summary>
    /// The hard floor: an outdated install is sent to the Play listing until it's recent enough. The
    /// alert comes back a few seconds after each visit to the store; the only way out short of
    /// updating is to close the app.
    /// </summary>
    private static async Task ForceUpdateLoopAsync(string msg)
    {
        var body = string.IsNullOrWhiteSpace(msg)
            ? "نسختك قديمة ولازم تتحدث عشان تكمل — فيه تحسينات مهمة للتحديات والبطولات."
            : msg;
        // The loop has no exit, so only updating or closing the app stops the alert.
        while (true)
        {
            await Task.Delay(900);                                     // let the shell settle first
            var page = RootPage();
            // With no page yet the loop tries again after the 900 ms wait and does not give up.
            if (page == null) continue;
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await page.DisplayAlertAsync("⬆️ تحديث مطلوب", body, "التحديث الآن من Google Play");
                await OpenStoreAsync();
            });
            // This pause gives the user time to reach the store before the alert comes back.
            await Task.Delay(4000);
        }
    }

    private static async Task SoftNudgeOnceAsync(string msg)
    {
        // The stored DateTime defaults to MinValue, so the first run is never throttled.
        var last = Preferences.Get(NudgeKey, DateTime.MinValue);
        if ((DateTime.UtcNow - last).TotalHours < 24) return;          // throttle: once a day max
        // The day is stamped before the page check, so a skipped dialog still counts as today's
        // nudge.
        Preferences.Set(NudgeKey, DateTime.UtcNow);

        await Task.Delay(1500);   // let the classroom banner / shell settle before we interrupt

        var page = RootPage();
        if (page == null) return;

        var body = string.IsNullOrWhiteSpace(msg)
            ? "فيه نسخة أحدث من ArdSim فيها تحسينات وإصلاحات — حدّث لما يتيسر لك 🙌"
            : msg;

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (await page.DisplayAlertAsync("✨ تحديث متاح", body, "التحديث الآن", "لاحقاً"))
                await OpenStoreAsync();
        });
    }

    /// <summary>Open the Play Store. Falls back to the web listing when there's no Play Store app.</summary>
    private static async Task OpenStoreAsync()
    {
        try { await Launcher.OpenAsync($"market://details?id={StoreId}"); }
        catch
        {
            try { await Launcher.OpenAsync($"https://play.google.com/store/apps/details?id={StoreId}"); }
            catch { }
        }
    }

    private static Page? RootPage()
    {
        var app = Application.Current;
        if (app == null || app.Windows.Count == 0) return null;
        return app.Windows[0]?.Page;
    }
}
