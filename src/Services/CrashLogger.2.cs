using System.Net.Http.Headers;
using System.Text;
 
namespace CylaRex.Services;
 
/// <summary>
/// <para>
/// يكتب آخر استثناء «متجاهَل» على الملف
/// <c>last_crash.log</c> في مجلد بيانات التطبيق، ويبعته للسيرفر كمان.
/// </para>
/// </summary>
public static class CrashLogger
{
    private static readonly string LogPath =
        Path.Combine(FileSystem.AppDataDirectory, "last_crash.log");
 
    public static void Init()
    {
        // استثناء بيطلع من أي مكان في التطبيق (المعالجات وغيرها).
        // بدون اللوق ده ما بيظهرش في أي حتة → «التطبيق بنفسه يقفل من غير سبب».
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write("AppDomain.UnhandledException", e.ExceptionObject as Exception);
 
        // مهام فاشلة ما تتابعتش (من غير أي طباعة).
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // انقطاع الشبكة طبيعي ومش تحطّم.
            if (!IsTransientNetwork(e.Exception)) Write("TaskScheduler.UnobservedTaskException", e.Exception);
            // Marking every unobserved exception as observed keeps it from being rethrown,
            // including transient network ones that are not logged.
            e.SetObserved();
        };
    }

    /// <summary>
    /// هل الاستثناء (حتى لو لفّته <c>AggregateException</c>) من خطأ شبكة عابر؟
    /// بنفحص الأنواع بالاسم لأن المنصة لا تُرجع دلائل مشتركة بين واجهاتها.
    /// </summary>
    private static bool IsTransientNetwork(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            // An AggregateException ends the walk here: it counts as transient only when it has at
            // least one inner exception and every one of them is transient. An empty aggregate is
            // logged.
            if (e is AggregateException ae)
                return ae.InnerExceptions.Count > 0
                    && ae.InnerExceptions.All(IsTransientNetwork);
            // The match is on the short type name only, so same-named types from any namespace
            // match, while subclasses with other names do not.
            switch (e.GetType().Name)
            {
                case "HttpRequestException": case "WebException":
                case "SocketException": case "IOException":
                case "UnknownHostException": case "ConnectException":
                case "SSLException": case "SSLHandshakeException":
                case "SSLPeerUnverifiedException": case "SocketTimeoutException":
                case "TaskCanceledException": case "OperationCanceledException":
                case "EOFException": case "AuthenticationException":
                    return true;
            }
        }
        return false;
    }
 
    /// <summary>
    /// This never throws. File errors are swallowed, and the upload is fire-and-forget with its own
    /// catch, so it is safe to call from the crash handlers.
    /// </summary>
    public static void Write(string source, Exception? ex)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("════════════════════════════════════════");
            sb.AppendLine($"TIME   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"SOURCE : {source}");
            sb.AppendLine($"TYPE   : {ex?.GetType().FullName}");
            sb.AppendLine($"MESSAGE: {ex?.Message}");
            sb.AppendLine("STACK  :");
            sb.AppendLine(ex?.ToString() ?? "(no exception object)");
            sb.AppendLine();
            // The file is appended to, never truncated, so it grows with every crash until Clear
            // is called.
            File.AppendAllText(LogPath, sb.ToString());
        }
        catch { }
 
        // وبنبعته للسيرفر كمان. بنعدّ رسائل اليوم الواحد لكل موبايل، فانقطاع
        // الشبكة الطويل ما يبقاش طوفان من غير مْعنى.
        _ = UploadAsync(source, ex);
    }

    private static async Task UploadAsync(string source, Exception? ex)
    {
        try
        {
            // The counter key is per UTC day, so the limit resets at UTC midnight, not local
            // midnight. For example, a crash on 5 March UTC uses key crash_up_20240305.
            var key = "crash_up_" + DateTime.UtcNow.ToString("yyyyMMdd");
            var n = Preferences.Get(key, 0);
            // The ninth upload on a given day and every one after it are dropped, but the local
            // file write above still happens.
            if (n >= 8) return;   // ٨ رسائل كافية لتشخيص حادثة في اليوم
            // The counter goes up before the post, so failed or timed-out uploads still use up the
            // day's quota.
            Preferences.Set(key, n + 1);

            var type = ex?.GetType().Name ?? "";
            var msg = ex?.ToString() ?? "(no exception object)";
            // This keeps the first 1500 characters and adds one ellipsis character, so the message
            // is at most 1501 characters long.
            if (msg.Length > 1500) msg = msg[..1500] + "…";
            var body = System.Text.Json.JsonSerializer.Serialize(new
            {
                at = FirebaseService.ServerTimestamp,
                source,
                build = AppInfo.Current.BuildString,
                type,
                msg,
            });
            using var http = new HttpClient(new FirebaseAuthHandler())
            { Timeout = TimeSpan.FromSeconds(10) };
            await http.PostAsync(
                "https://YOUR_PROJECT_ID-default-rtdb.firebasedatabase.app/crashes/"
                    + FirebaseService.GetOrCreateDeviceId() + ".json",
                new StringContent(body, Encoding.UTF8, "application/json"));
        }
        catch { }
    }
 
    /// <summary>
    /// This returns the whole log file, not only the last entry. It returns null when the file is
    /// missing or cannot be read.
    /// </summary>
    public static string? ReadLast()
    {
        try { return File.Exists(LogPath) ? File.ReadAllText(LogPath) : null; }
        catch { return null; }
    }
 
    public static void Clear()
    {
        try { if (File.Exists(LogPath)) File.Delete(LogPath); }
        catch { }
    }
}
