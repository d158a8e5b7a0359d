/*
 * Keeps a crash log on the device and sends crash reports to the Firebase Realtime Database. Init
 * hooks the two global exception events, and both of them feed WriteCore. WriteCore appends a text
 * block to a file in app data, then starts an upload; for fatal errors it blocks briefly so the
 * report can leave before the process ends. Report uploads without writing the file. ReadLast and
 * Clear let a later launch show the log and then discard it.
 */
namespace CylaRex.Services;

/// <summary>
/// يكتب آخر استثناء قاتل في ملف (ويرفعه إلى Firebase إن أمكن)، فيظهر بعد إعادة
/// التشغيل على شاشة الاستعادة.
/// </summary>
public static class CrashLogger
{
    /// <summary>
    /// The file is only appended to, so it holds every entry written since the last Clear.
    /// </summary>
    static readonly string LogPath = Path.Combine(FileSystem.AppDataDirectory, "last_crash.log");

    public static void Init()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            WriteFatal("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        // Every unobserved task exception is marked observed, whether or not it was logged;
        // transient network ones are dropped without an entry.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // أخطاء الشبكة العابرة (DNS/انقطاع) تُستوعَب فقط.
            if (!IsTransientNetwork(e.Exception)) Write("TaskScheduler.UnobservedTaskException", e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>
    /// هل الاستثناء (أو أيّ من داخليّاته) خطأ شبكة/اتصال عابر لا يستحقّ كسر التطبيق؟
    /// نطابق بالاسم لأنّ أنواع المنصّات المختلفة غير متاحة كلّها هنا.
    /// </summary>
    internal static bool IsTransientNetwork(Exception? ex)
    {
        // Walks the InnerException chain, and a match at any depth counts. An AggregateException
        // ends the walk: it is transient only if it has at least one inner exception and every one
        // of them is transient, checked recursively.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is AggregateException ag)
                return ag.InnerExceptions.Count > 0 && ag.InnerExceptions.All(IsTransientNetwork);
            // Only the simple type name is compared, so a type with one of these names matches
            // whatever its namespace.
            switch (e.GetType().Name)
            {
                case "HttpRequestException": case "UnknownHostException": case "SocketException":
                case "WebException": case "EOFException": case "SSLException":
                case "TaskCanceledException": case "SSLHandshakeException":
                case "OperationCanceledException": case "SSLPeerUnverifiedException":
                case "IOException": case "ConnectException": case "SocketTimeoutException":
                case "AuthenticationException":
                    return true;
            }
        }
        return false;
    }

    /// <summary>عطل غير حرج: يُكتب في الملف ويُرفع دون انتظار.</summary>
    public static void Write(string source, Exception? ex) =>
        WriteCore(source, ex, 0);

    /// <summary>عطل قاتل: يُرفع قبل أن تنهي المنصّة العملية.</summary>
    public static void WriteFatal(string source, Exception? ex, int waitMs = 4000) =>
        WriteCore(source, ex, waitMs);

    /// <summary>تقرير يدوي من زرّ «أبلغ عن خطأ»: يُرفع ضمن السقف اليومي.</summary>
    public static void Report(string source, Exception? ex) => _ = UploadAsync(source, ex);

    static void WriteCore(string source, Exception? ex, int waitMs)
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("════════════════════════════════════════");
            sb.AppendLine($"TIME   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"SOURCE : {source}");
            sb.AppendLine($"TYPE   : {ex?.GetType().FullName}");
            sb.AppendLine($"MESSAGE: {ex?.Message}");
            sb.AppendLine("STACK  :");
            sb.AppendLine(ex?.ToString() ?? "(no exception object)");
            sb.AppendLine();
            File.AppendAllText(LogPath, sb.ToString());
        }
        catch { /* لا نُسقط المسقِط */ }

        // Non-fatal path: the upload is fire-and-forget and the caller returns at once.
        if (waitMs <= 0) { _ = UploadAsync(source, ex); return; }

        // عطل قاتل: احجز العملية حتى يُرفع الخبر قبل أن تُنهيها المنصّة.
        try { Task.Run(() => UploadAsync(source, ex)).Wait(waitMs); } catch { }
    }

    // ── الرفع إلى Firebase ──
    static async Task UploadAsync(string source, Exception? ex)
    {
        try
        {
            // سقف يومي لعدد الرفعات من هذا الجهاز.
            var dayKey = "crash_up_" + DateTime.UtcNow.ToString("yyyyMMdd");
            // The key carries the UTC date, so the count restarts each day. It is bumped before
            // the request is sent, so failed uploads also use up one of the eight slots.
            int done = Preferences.Get(dayKey, 0);
            if (done >= 8) return;
            Preferences.Set(dayKey, done + 1);

            var msg = ex?.ToString() ?? "(no exception object)";
            if (msg.Length > 1500) msg = msg[..1500] + "…";
            var payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                at = FirebaseService.ServerTimestamp,   // خادم لا جهاز
                src = source,
                ver = AppInfo.Current.BuildString,
                type = ex?.GetType().Name ?? "",
                ex = msg
            });
            var url = FirebaseService.DbUrl + "crashes/" + FirebaseService.GetOrCreateDeviceId() + ".json";
            // عميل مستقلّ بمهلة ١٠ث.
            using var http = new HttpClient(new FirebaseAuthHandler())
                { Timeout = TimeSpan.FromSeconds(10) };
            // A POST adds a new child under the device's node instead of replacing earlier
            // reports. The response status is not checked.
            await http.PostAsync(url, new StringContent(payload, System.Text.Encoding.UTF8, "application/json"));
        }
        catch { /* الرفع اختياري — الملف المحلي موجود دائماً */ }
    }

    /// <summary>آخر عطل محفوظ؟ (null إن لا يوجد)</summary>
    public static string? ReadLast()
    {
        // Returns the whole file, so several appended entries come back together; a read error is
        // reported as no crash.
        try { return File.Exists(LogPath) ? File.ReadAllText(LogPath) : null; }
        catch { return null; }
    }

    public static void Clear()
    {
        try { if (File.Exists(LogPath)) File.Delete(LogPath); } catch { }
    }
}
