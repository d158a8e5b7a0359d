/*
 * Posts one JSON report about a device-clock rollback to the Firebase database under the device
 * id, then stores the post time in Preferences as UTC ticks. That stored time suppresses further
 * reports for six hours. A failed or non-success post leaves the stamp unchanged, so the next call
 * tries again. Every exception is swallowed, so callers can start it without awaiting.
 */
using CylaRex.Helpers;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CylaRex.Services;

/// <summary>
/// بلاغ محاولة العبث بساعة الجهاز إلى Firebase.
/// يُرسَل مرة كل 6 ساعات على الأكثر، ولا يعيق التعافي.
/// </summary>
public static class TamperReporter
{
    private static readonly TimeSpan Dedupe = TimeSpan.FromHours(6);

    private const string LastReportKey = "tamper_reported_ts";

    public static async Task ReportAsync(
        DateTime deviceClockUtc,
        DateTime? lastConfirmedServerUtc,
        bool recovered)
    {
        try
        {
            // An empty or non-numeric stamp fails TryParse and the report goes ahead; a stamp two
            // hours old returns here, one seven hours old does not.
            if (long.TryParse(Preferences.Get(LastReportKey, ""), out long raw)
                && DateTime.UtcNow - new DateTime(raw, DateTimeKind.Utc) < Dedupe)
                return;

            string deviceId = FirebaseService.GetOrCreateDeviceId();

            // اسم الطالب وكود الفصل ليظهرا للأدمن مع البلاغ.
            string name = Preferences.Get("class_student_name", "");
            string classCode = Preferences.Get("class_joined_code", "");

            // rollbackHours is last server time minus device clock, e.g. server 12:00 and device
            // 09:30 give 2.5; it is null when no server time was confirmed. The ".sv" timestamp
            // entry makes the database fill in its own time.
            var payload = new Dictionary<string, object?>
            {
                ["deviceId"]     = deviceId,
                ["name"]         = string.IsNullOrWhiteSpace(name) ? null : name,
                ["classCode"]    = string.IsNullOrWhiteSpace(classCode) ? null : classCode,
                ["deviceClock"]  = deviceClockUtc.ToString("o"),
                ["lastServerTime"] = lastConfirmedServerUtc?.ToString("o"),
                ["rollbackHours"] = lastConfirmedServerUtc.HasValue
                    ? Math.Round((lastConfirmedServerUtc.Value - deviceClockUtc).TotalHours, 2)
                    : null,
                ["recovered"] = recovered,
                ["detectedAt"] = new Dictionary<string, string> { [".sv"] = "timestamp" },
                ["appVersion"] = AppInfo.Current.VersionString,
            };
            string url = FirebaseService.DbUrl + "tamper_events/"
                         + Uri.EscapeDataString(deviceId) + ".json";

            using var http = new HttpClient(new FirebaseAuthHandler());
            http.Timeout = TimeSpan.FromSeconds(8);
            var content = new StringContent(
                JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            var response = await http.PostAsync(url, content);
            // Only a success status records the stamp, so a rejected post does not start the
            // six-hour quiet period.
            if (response.IsSuccessStatusCode)
                Preferences.Set(LastReportKey, DateTime.UtcNow.Ticks.ToString());
        }
        catch
        {
            // شبكة غير متاحة أو خطأ تسلسل — يعيد المحاولة عند العبث التالي
        }
    }
}
