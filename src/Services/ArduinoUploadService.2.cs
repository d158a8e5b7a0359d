/*
 * Compiles and uploads Arduino sketches to a USB-connected board by driving an external
 * arduino-cli executable, and can also hand a sketch file to the system share sheet. A one-time
 * setup path does several things: it downloads and extracts the CLI into a per-user tools folder
 * when no copy is found, confirms the CLI runs, installs the AVR board core with retries, and
 * installs a small set of libraries. Uploading looks up the CLI through a cached search and takes
 * the port from the caller or from board-list JSON. It writes the sketch into a temp folder named
 * after it, then loops over compile-and-upload. Inside that loop it switches board settings on
 * sync failures, repairs a missing core or header library, and remembers the working setting per
 * port in app preferences. All CLI calls go through one helper that merges stdout and stderr under
 * a timeout, and setup and upload report failures as ArduinoUploadResult values rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using CylaRex.Models;

namespace CylaRex.Services;

/// <summary>
/// Holds only static state: a shared HttpClient, the cached CLI path and the last progress-report
/// time.
/// </summary>
public static class ArduinoUploadService
{
    public const string CliDownloadUrl = "https://arduino.github.io/arduino-cli/latest/installation/";

    // FQBN بتاع لوحة أردونو أونو
    private const string DefaultFqbn = "arduino:avr:uno";

    // نسخة أداة الرفع اللي هنحملها تلقائي
    private const string CliVersion = "1.2.2";

    // لوحات نانو — ATmega328 زي الأونو
    private const string NanoFqbn = "arduino:avr:nano";
    /// <summary>
    /// IsAtmega328Fqbn accepts this value because it starts with NanoFqbn, so it gets the same
    /// fallback treatment as the plain Nano and Uno.
    /// </summary>
    private const string NanoOldFqbn = "arduino:avr:nano:cpu=atmega328old"; // البوتلودر القديم (نانو الصيني)

    // الحزم اللي بنتأكد إنها متثبتة في بداية الرفع
    private static readonly (string Header, string Install, string NameAr)[] SetupLibraries =
    {
        ("Servo", "Servo", "السيرفو"),
        ("LiquidCrystal I2C", "LiquidCrystal I2C", "شاشة LCD"),
    };

    // لو الرفع فشل بسبب هري مش مثبت، نعرف نثبته لوحدنا
    private static readonly Dictionary<string, (string Install, string NameAr)> HeaderLibraries =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Servo.h"] = ("Servo", "السيرفو"),
            ["LiquidCrystal_I2C.h"] = ("LiquidCrystal I2C", "شاشة LCD"),
            ["QTRSensors.h"] = ("QTRSensors", "حساسات الخط QTR"),
            ["NeoSWSerial.h"] = ("NeoSWSerial", "NeoSWSerial"),
        };

    /// <summary>مشاركة ملف الكود (للوحات الأردونو الخارجية)</summary>
    public static async Task ShareSketchAsync(string sketchCode)
    {
        // The name carries a per-second timestamp, so two shares only reuse a file name if they
        // happen within the same second.
        var fileName = $"ArdSim_sketch_{DateTime.Now:yyyyMMdd_HHmmss}.ino";
        var path = Path.Combine(FileSystem.CacheDirectory, fileName);
        // UTF8Encoding(false) writes no byte-order mark, so the sketch file starts directly with
        // its code.
        await File.WriteAllTextAsync(path, sketchCode, new UTF8Encoding(false));
        await Share.Default.RequestAsync(new ShareFileRequest
        {
            Title = "مشاركة كود Arduino",
            File = new ShareFile(path)
        });
    }

    // ===== الرفع المباشر إلى لوحة الأردونو عبر USB-OTG + arduino-cli =====

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(20) };
    /// <summary>
    /// Set by FindArduinoCli and reset to null after a fresh extraction, which forces the next
    /// lookup to rescan every location.
    /// </summary>
    private static string _cachedCli;

    public static bool IsDirectUploadSupported => true;

    /// <summary>مجلد الأدوات الثابت اللي بنحط فيه arduino-cli</summary>
    private static string ToolsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cylarex", "tools");
    /// <summary>
    /// Listed first in FindArduinoCli, so a copy extracted here wins over any CLI on PATH or in an
    /// install folder.
    /// </summary>
    private static string ManagedCliPath => Path.Combine(ToolsDir, "arduino-cli.exe");

    /// <summary>هل أدوات الرفع مجهّزة على الجهاز؟</summary>
    public static bool IsCliReady => FindArduinoCli() != null;

    /// <summary>
    /// Only an X86 OS gets the 32-bit archive; every other architecture gets the 64-bit one.
    /// Passing "latest" instead of a version number builds the fallback URL.
    /// </summary>
    private static string CliZipUrl(string version) =>
        "https://downloads.arduino.cc/arduino-cli/arduino-cli_" + version + "_Windows_" +
        (RuntimeInformation.OSArchitecture == Architecture.X86 ? "32bit" : "64bit") + ".zip";

    /// <summary>هل مكتبات أردونو AVR متثبتة؟ (بتأكل وقت أول رفع لو كانت ناقصة)</summary>
    public static async Task<bool> IsAvrCoreReadyAsync()
    {
        // Without a CLI there is nothing to query, so the core counts as not ready.
        var cli = FindArduinoCli();
        if (cli == null) return false;
        var (ok, output) = await RunCliAsync(cli, "core list", TimeSpan.FromMinutes(3), null);
        // This is a plain text search of the core list output. A timeout or launch failure makes
        // ok false, so those cases also count as not ready.
        return ok && output.Contains("arduino:avr", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fraction is 0 to 1 for measurable progress; the default of -1 marks a step with no known
    /// percentage.
    /// </summary>
    public record SetupProgress(SetupStage Stage, string Message, double Fraction = -1);
    public enum SetupStage { Download, Extract, Core, Ready }

    /// <summary>
    /// This throttle timestamp is shared by every ReportCliLine call. Starting at MinValue lets the
    /// first line through.
    /// </summary>
    private static DateTime _lastCliReport = DateTime.MinValue;

    /// <summary>تجهيز جهاز المستخدم لمرّة واحدة: تنزيل arduino-cli لو مش موجود + تثبيت حزمة لوحات أردونو.</summary>
    public static async Task<ArduinoUploadResult> EnsureToolchainAsync(
        IProgress<SetupProgress> progress = null, CancellationToken ct = default)
    {
        // Setup runs in this order: ensure the CLI exists and runs, then ensure the AVR core, then
        // ensure the setup libraries. Cancellation anywhere becomes a "cancelled" result.
        try
        {
            var cli = FindArduinoCli();
            if (cli == null)
            {
                Directory.CreateDirectory(ToolsDir);
                var zipPath = Path.Combine(ToolsDir, "arduino-cli.zip");
                progress?.Report(new SetupProgress(SetupStage.Download, "جارٍ تنزيل أداة الرفع...", 0));
                // Converts a download fraction into a percent message. For example, 0.437 becomes
                // "43%" because of the int cast.
                var pct = new Progress<double>(f => progress?.Report(new SetupProgress(SetupStage.Download,
                    $"جارٍ تنزيل أداة الرفع — {(int)(f * 100)}%", f)));
                // محاولة بالنسخة المثبتة، وإلا بآخر نسخة متاحة
                bool got = await DownloadFileAsync(CliZipUrl(CliVersion), zipPath, pct, ct);
                // If the pinned version fails to download, the second attempt overwrites the same
                // zip path with the newest release.
                if (!got) got = await DownloadFileAsync(CliZipUrl("latest"), zipPath, pct, ct);
                if (!got) return new ArduinoUploadResult
                {
                    Success = false,
                    NeedsCli = true,
                    Message = "تعذّر تنزيل أداة الرفع.\nتأكد من الاتصال بالإنترنت وجرّب تاني."
                };
                ct.ThrowIfCancellationRequested();
                progress?.Report(new SetupProgress(SetupStage.Extract, "جارٍ فك الضغط وتثبيت الأداة...", -1));
                // Extraction runs on the thread pool. The token only stops it from starting, not
                // from finishing once it has begun.
                var extracted = await Task.Run(() => ExtractCli(zipPath), ct);
                // The archive is removed whether or not extraction worked, and a failed delete is
                // ignored.
                try { File.Delete(zipPath); } catch { }
                // Clearing the cache makes FindArduinoCli look at disk again instead of returning
                // a stale null or old path.
                _cachedCli = null;
                cli = extracted ? FindArduinoCli() : null;
                if (cli == null) return new ArduinoUploadResult
                {
                    Success = false,
                    NeedsCli = true,
                    Message = "تم التنزيل لكن تعذّر تثبيت الأداة.\nجرّب تاني، ولو اتكرر شغّل البرنامج كمسؤول (Run as administrator)."
                };
                // أول تشغيل: ويندوز/مضاد الفيروسات أحياناً بيمنع تشغيل exe اللي ماشي. نأكد إنها بتشتغل
                var (verOk, verOut) = await RunCliAsync(cli, "version", TimeSpan.FromSeconds(45), null);
                // Running "version" proves the extracted exe can actually be launched. Any nonzero
                // exit or timeout ends setup here and keeps the output tail for details.
                if (!verOk) return new ArduinoUploadResult
                {
                    Success = false,
                    NeedsCli = true,
                    Message = "الأداة اتثبتت لكن مش بتشتغل على الجهاز ده.\nغالبًا مضاد الفيروسات مانعها — اسمح للملف وجرّب تاني.",
                    Details = Tail(verOut, 600)
                };
            }

            ct.ThrowIfCancellationRequested();
            // فحص وتثبيت حزمة لوحات أردونو
            progress?.Report(new SetupProgress(SetupStage.Core, "جارٍ فحص حزم اللوحات...", -1));
            // Each output line is forwarded, throttled, to the UI. If listing fails, the code
            // treats the core as missing and installs it anyway.
            var (haveOk, archList) = await RunCliAsync(cli, "core list", TimeSpan.FromMinutes(6), l => ReportCliLine(progress, l));
            if (!haveOk || !archList.Contains("arduino:avr", StringComparison.OrdinalIgnoreCase))
            {
                // تثبيت حزمة اللوحات مع إعادة المحاولة لو النت قطع
                bool coreDone = false;
                string coreOut = "";
                // Tries at most three times and stops early once an install exits with code 0.
                for (int attempt = 1; attempt <= 3 && !coreDone; attempt++)
                {
                    ct.ThrowIfCancellationRequested();
                    if (attempt > 1)
                    {
                        progress?.Report(new SetupProgress(SetupStage.Core, $"النت وقف في النص — بنحاول تاني ({attempt} من {3})...", -1));
                        // Before each retry it deletes the Arduino15 staging folder and waits 3
                        // seconds, honoring cancellation during the wait.
                        ClearDownloadStaging();
                        await Task.Delay(TimeSpan.FromSeconds(3), ct);
                    }
                    progress?.Report(new SetupProgress(SetupStage.Core, "جارٍ تحديث قائمة اللوحات...", -1));
                    // The index update result is ignored; only the core install exit code decides
                    // success.
                    await RunCliAsync(cli, "core update-index", TimeSpan.FromMinutes(5), null);
                    ct.ThrowIfCancellationRequested();
                    progress?.Report(new SetupProgress(SetupStage.Core, "جارٍ تثبيت حزمة لوحات Arduino...", -1));
                    var (coreOk, kOut) = await RunCliAsync(cli, "core install arduino:avr", TimeSpan.FromMinutes(25), l => ReportCliLine(progress, l));
                    coreDone = coreOk;
                    coreOut = kOut;
                }
                if (!coreDone) return new ArduinoUploadResult
                {
                    Success = false,
                    Message = $"تعذّر تثبيت حزمة اللوحات بعد {3} محاولات.\n" +
                              "النت غالبًا بيقطع أو بطيء جدًا. جرّب على نت تاني (أو موبايل هوت سبوت) واضغط زر الرفع تاني — اللي نزل قبل كده مش هيتنزّل من الأول.",
                    Details = Tail(coreOut, 800)
                };
            }

            ct.ThrowIfCancellationRequested();
            // نثبت مكتبات الهيدر الشائعة لو مش موجودة
            var (libOk, libList) = await RunCliAsync(cli, "lib list", TimeSpan.FromMinutes(3), null);
            foreach (var (hdr, installName, nameAr) in SetupLibraries)
            {
                if (!libOk || !libList.Contains(hdr, StringComparison.OrdinalIgnoreCase))
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Report(new SetupProgress(SetupStage.Core, $"جارٍ تثبيت مكتبة {nameAr}...", -1));
                    // Install results are not checked. A library that still fails to install
                    // surfaces later as a missing header during upload.
                    await RunCliAsync(cli, $"lib install \"{installName}\"", TimeSpan.FromMinutes(5), null);
                }
            }

            // Fraction 1 marks completion for progress bars.
            progress?.Report(new SetupProgress(SetupStage.Ready, "تم التجهيز", 1));
            return new ArduinoUploadResult { Success = true, Message = "جهازك بقى جاهز للرفع على اللوحة 🎉" };
        }
        catch (OperationCanceledException)
        {
            return new ArduinoUploadResult { Success = false, Message = "تم إلغاء التجهيز." };
        }
        catch (Exception ex)
        {
            // Any other exception is reduced to its message in Details.
            return new ArduinoUploadResult { Success = false, Message = "حصل خطأ أثناء التجهيز.", Details = ex.Message };
        }
    }

    /// <summary>
    /// Removes the CLI's staging folder under local app data. Missing folders and delete errors are
    /// both ignored.
    /// </summary>
    private static void ClearDownloadStaging()
    {
        try
        {
            var staging = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Arduino15", "staging");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
        catch { /* مش مهم */ }
    }

    /// <summary>
    /// Returns false on a non-success status or any error. It rethrows cancellation only when this
    /// token asked for it, so an HttpClient timeout (also an OperationCanceledException) returns
    /// false instead.
    /// </summary>
    private static async Task<bool> DownloadFileAsync(string url, string dest, IProgress<double> pct, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) return false;
            // A missing Content-Length gives -1, which turns off progress reporting but still lets
            // the download finish.
            var total = resp.Content.Headers.ContentLength ?? -1;
            using var src = await resp.Content.ReadAsStreamAsync(ct);
            // File.Create truncates any partial file left by an earlier failed attempt at the same
            // path.
            using var dst = File.Create(dest);
            var buffer = new byte[81920];
            long done = 0;
            int read, lastPct = -1;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                if (total > 0)
                {
                    // Reports only when the whole percent changes. For example, 40,960 of
                    // 1,000,000 bytes gives 4 and reports 0.04, so there are at most about 101
                    // reports.
                    var p = (int)(done * 100 / total);
                    if (p != lastPct) { lastPct = p; pct?.Report(p / 100.0); }
                }
            }
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// Finds the exe by file name anywhere in the archive, ignoring folders. It returns true only
    /// if the file exists after extraction.
    /// </summary>
    private static bool ExtractCli(string zipPath)
    {
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
            var entry = archive.Entries.FirstOrDefault(e =>
                e.Name.Equals("arduino-cli.exe", StringComparison.OrdinalIgnoreCase));
            if (entry == null) return false;
            entry.ExtractToFile(ManagedCliPath, overwrite: true);
            return File.Exists(ManagedCliPath);
        }
        catch { return false; }
    }

    /// <summary>
    /// Drops lines that arrive within 250 ms of the last report, except lines mentioning downloaded
    /// or installed, which always pass and reset the timer.
    /// </summary>
    private static void ReportCliLine(IProgress<SetupProgress> progress, string line)
    {
        if (progress == null) return;
        // التثبيت بيطلع آلاف السطور — نخلي الواجهة تهدأ ونعرض العناصر اللي بتتحمل والمتثبت منها فقط
        bool important = line.Contains("downloaded", StringComparison.OrdinalIgnoreCase) ||
                         line.Contains("installed", StringComparison.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;
        if (!important && (now - _lastCliReport).TotalMilliseconds < 250) return;
        _lastCliReport = now;
        progress.Report(new SetupProgress(SetupStage.Core, ShortenCliLine(line)));
    }

    /// <summary>
    /// Turns a CLI line into a short status. For example, "foo@2 downloaded" has the id "foo" and
    /// gets the download marker; other lines are cut to 70 characters.
    /// </summary>
    private static string ShortenCliLine(string line)
    {
        line = line.Trim();
        // An empty or whitespace-only line falls back to the generic installing message.
        if (line.Length == 0) return "جارٍ تثبيت حزمة لوحات Arduino...";
        var id = line.Split(' ')[0].Split('@')[0];
        // The package id is capped at 32 characters.
        if (id.Length > 32) id = id[..32];
        if (line.Contains("downloaded", StringComparison.OrdinalIgnoreCase)) return "📥 " + id;
        if (line.Contains("installed", StringComparison.OrdinalIgnoreCase)) return "📦 " + id;
        return line.Length > 70 ? line[..70] : line;
    }

    /// <summary>
    /// For example, port "COM3" maps to "upload_fqbn_COM3".
    /// </summary>
    private static string PortPrefKey(string port) => "upload_fqbn_" + port;

    /// <summary>
    /// ترتيب إعدادات اللوحة اللي بنجربها لما المزامنة تفشل:
    /// اللوحة المكتشفة فعلاً، ثم آخر إعداد نجح على المنفذ، ثم أونو ونانو الجديد ونانو بالبوتلودر القديم
    /// (ولو المستخدم اختار نانو بنبدأ بالنانو).
    /// </summary>
    private static List<string> FqbnCandidates(string port, string detectedFqbn, bool detectedForReal, bool nano)
    {
        // A real detection of a non-ATmega328 board yields only that FQBN, so sync failures never
        // switch it to Uno or Nano settings.
        if (detectedForReal && !IsAtmega328Fqbn(detectedFqbn))
            return new List<string> { detectedFqbn }; // لوحة غير ATmega328 (ميجا/ليوناردو...) — الباقي بيفشل يقيناً
        var list = new List<string>();
        void Add(string f)
        {
            if (!string.IsNullOrEmpty(f) && !list.Contains(f)) list.Add(f);
        }
        if (detectedForReal) Add(detectedFqbn);
        // A failed preference read is ignored, and an empty stored value is skipped by Add.
        try { Add(Preferences.Default.Get(PortPrefKey(port), "")); } catch { }
        // Add drops duplicates. For example, with nano set, no real detection and no saved value,
        // the list is old Nano, Nano, Uno; a saved Uno moves Uno to the front instead.
        if (nano) { Add(NanoOldFqbn); Add(NanoFqbn); Add(DefaultFqbn); }
        else { Add(DefaultFqbn); Add(NanoOldFqbn); Add(NanoFqbn); }
        return list;
    }

    /// <summary>
    /// This is a prefix check, so FQBNs with options such as the cpu suffix still match.
    /// </summary>
    private static bool IsAtmega328Fqbn(string fqbn) =>
        fqbn.StartsWith(DefaultFqbn, StringComparison.OrdinalIgnoreCase) ||
        fqbn.StartsWith(NanoFqbn, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are text markers of a programmer that got no proper reply from the bootloader. Only
    /// they trigger the switch to the next board setting.
    /// </summary>
    private static bool IsSyncFailure(string output) =>
        output.Contains("not in sync", StringComparison.OrdinalIgnoreCase) ||
        output.Contains("not responding", StringComparison.OrdinalIgnoreCase) ||
        output.Contains("resp=0x", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Labels come from exact matches only; any other FQBN is shown as is.
    /// </summary>
    private static string BoardLabel(string fqbn) => fqbn switch
    {
        NanoOldFqbn => "Arduino Nano (Old Bootloader)",
        NanoFqbn => "Arduino Nano",
        DefaultFqbn => "Arduino Uno",
        _ => fqbn,
    };

    /// <summary>
    /// رفع الكود لوحده على اللوحة الموصّلة بكابل USB.
    /// - لو <paramref name="target"/> مش null بنرفع عليها مباشرة (واجهة الاختيار).
    /// - غير كده بنكتشف اللوحات ونفضّل أول لوحة معروفة غير الأونو، وإلا أول لوحة.
    /// - لو المزامنة فشلت بنجرّب FQBN تاني واحد تلقائي، ولو بعده حزمة ناقصة بنثبتها لوحدنا.
    /// </summary>
    private static async Task<ArduinoUploadResult> UploadInternalAsync(string sketchCode, string sketchName, IProgress<string> progress = null, DetectedPort target = null, bool nano = false)
    {
        // Without a CLI it returns NeedsCli, so the caller can run EnsureToolchainAsync and try
        // again.
        try
        {
            var cli = FindArduinoCli();
            if (cli == null)
            {
                return new ArduinoUploadResult
                {
                    Success = false,
                    NeedsCli = true,
                    Message = "أدوات الرفع مش مجهّزة لسّة على الجهاز ده.\nاضغط زر الرفع تاني والتطبيق هيجهّزها لوحده."
                };
            }

            // تحديد اللوحة والمنفذ
            string port, boardFqbn, boardName;
            if (target != null)
            {
                port = target.Port; boardFqbn = target.Fqbn; boardName = target.BoardName;
            }
            else
            {
                progress?.Report("🔍 جارٍ البحث عن اللوحة...");
                var ports = await DetectPortsAsync(cli);
                // Uno and unrecognized clones both carry DefaultFqbn, so any port with a different
                // FQBN is preferred. Otherwise the first port, with clones already sorted last, is
                // used.
                var chosen = ports.FirstOrDefault(p => p.Fqbn != DefaultFqbn) ?? ports.FirstOrDefault();
                if (chosen != null) { port = chosen.Port; boardFqbn = chosen.Fqbn; boardName = chosen.BoardName; }
                else { port = null; boardFqbn = DefaultFqbn; boardName = null; }
            }

            // No port means nothing was detected; boardFqbn is irrelevant here.
            if (port == null)
            {
                return new ArduinoUploadResult
                {
                    Success = false,
                    Message = "لم يتم العثور على لوحة Arduino.\nتأكد من توصيل اللوحة بكابل USB (كابل بيانات مش شحن فقط)."
                };
            }

            // كتابة الكود في مجلد مؤقت (اسم المجلد لازم = اسم الملف)
            var workDir = Path.Combine(Path.GetTempPath(), "ArdSimUpload", sketchName);
            Directory.CreateDirectory(workDir);
            // arduino-cli needs the folder name to equal the .ino name. The same temp folder is
            // reused on every upload, and the file is overwritten.
            await File.WriteAllTextAsync(Path.Combine(workDir, sketchName + ".ino"), sketchCode, new UTF8Encoding(false));

            // A board name containing the clone marker means the FQBN is a guess, so it is not
            // placed first and the result message uses the label instead.
            bool detectedReal = boardName != null && !boardName.Contains("مستنسخة");
            var candidates = FqbnCandidates(port, boardFqbn ?? DefaultFqbn, detectedReal, nano);
            int idx = 0;
            boardFqbn = candidates[0];
            var tryLog = new StringBuilder();
            bool avrInstalled = false;               // بنثبت حزمة أونو/نانو مرة واحدة بس
            // Each library is installed at most once, so a header that stays missing falls through
            // to the generic failure. The loop budget is candidates plus headers plus 2; for
            // example, 3 + 4 + 2 = 9 passes.
            var hdrFixed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // محاولات = الإعدادات المحتملة + مساحة لمكتبة مفقودة + تثبيت الحزمة + إعدادات تانية بعد الإصلاح
            for (int attempt = 0; attempt < candidates.Count + HeaderLibraries.Count + 2; attempt++)
            {
                // The first pass uses the generic message; later passes name the board setting
                // being tried.
                progress?.Report(idx == 0 ? "⚙️ جارٍ التجميع والرفع..." : $"🔁 بجرّب إعداد {BoardLabel(boardFqbn)}...");
                var (ok, output) = await RunCliAsync(cli,
                    $"compile --upload -b {boardFqbn} -p {port} \"{workDir}\"",
                    TimeSpan.FromMinutes(5));

                if (ok)
                {
                    // The working FQBN is stored for this port, so FqbnCandidates tries it right
                    // after a real detection next time.
                    try { Preferences.Default.Set(PortPrefKey(port), boardFqbn); } catch { }
                    // The detected name is used only for a real detection; otherwise the label of
                    // the FQBN that worked is shown.
                    return new ArduinoUploadResult { Success = true, Message = $"تم رفع الكود بنجاح إلى {(detectedReal ? boardName : BoardLabel(boardFqbn)) ?? "اللوحة"} على {port} 🎉" };
                }

                // المزامنة فشلت → نجرّب الإعدادات المحتملة واحدة واحدة (أول إعداد بينجح بنحفظه للمنفذ)
                if (IsSyncFailure(output) && idx + 1 < candidates.Count)
                {
                    tryLog.AppendLine($"✗ {BoardLabel(boardFqbn)}");
                    // Moves to the next setting only while one remains; the last sync failure is
                    // handled further down.
                    boardFqbn = candidates[++idx];
                    continue;
                }

                // حزمة اللوحات نزلت ناقصة (انقطاع النت) → نكمّلها
                if (!avrInstalled && output.Contains("arduino:avr", StringComparison.OrdinalIgnoreCase) &&
                    output.Contains("not installed", StringComparison.OrdinalIgnoreCase))
                {
                    // The flag is set before installing, so a failed core install is not repeated
                    // on later passes.
                    avrInstalled = true;
                    progress?.Report("📦 تثبيت دعم اللوحات (مرة واحدة)...");
                    // Up to three install tries, clearing staging before the second and third.
                    for (int r = 0; r < 3; r++)
                    {
                        if (r > 0) ClearDownloadStaging();
                        await RunCliAsync(cli, "core update-index", TimeSpan.FromMinutes(3), null);
                        var (installed, _) = await RunCliAsync(cli, "core install arduino:avr", TimeSpan.FromMinutes(25), null);
                        if (installed) break;
                    }
                    // Retries with the same board setting, since the core was the problem, not the
                    // board.
                    continue;
                }

                // مكتبة هري مفقودة → تثبّتها والرفع يعيد لوحده
                var missing = Regex.Match(output, @"([\w\-]+\.h): No such file");
                // For example, "Servo.h: No such file" captures "Servo.h" and installs "Servo".
                // Headers not in the table, or already fixed, fall through to the failure results.
                if (missing.Success && HeaderLibraries.TryGetValue(missing.Groups[1].Value, out var need) &&
                    hdrFixed.Add(need.Install))
                {
                    progress?.Report($"📦 تثبيت مكتبة {need.NameAr}...");
                    await RunCliAsync(cli, $"lib install \"{need.Install}\"", TimeSpan.FromMinutes(5), null);
                    continue;
                }

                // Reached when every candidate setting has failed to sync.
                if (IsSyncFailure(output))
                {
                    return new ArduinoUploadResult
                    {
                        Success = false,
                        Message = "اللوحة موصّلة بس مش بترد على الرفع، حتى بعد تجربة إعدادات أونو ونانو.\n" +
                                  "• اقفل Serial Monitor أو أي برنامج فاتح المنفذ\n" +
                                  "• جرّب كابل تاني أو منفذ USB تاني\n" +
                                  "• لو اللوحة نانو: اضغط زرار RESET اللي عليها أول ما يظهر «جارٍ التجميع والرفع»",
                        Details = tryLog + Tail(output, 900)
                    };
                }
                // Any other failure stops immediately, with the last 1,200 characters of output as
                // details.
                return new ArduinoUploadResult
                {
                    Success = false,
                    Message = "فشل رفع الكود. تأكد أن اللوحة موصّلة وأن المنفذ غير مستخدم من برنامج آخر.",
                    Details = Tail(output, 1200)
                };
            }
            // Reached only when repairs and retries used up the whole loop budget.
            return new ArduinoUploadResult { Success = false, Message = "فشل الرفع بعد محاولات الإصلاح التلقائي." };
        }
        catch (Exception ex)
        {
            return new ArduinoUploadResult { Success = false, Message = "حصل خطأ أثناء الرفع.", Details = ex.Message };
        }
    }

    /// <summary>مسار arduino-cli (مجلد الأدوات، أو PATH، أو أماكن التثبيت المعروفة).</summary>
    private static string FindArduinoCli()
    {
        // The cache holds only while the file still exists on disk.
        if (_cachedCli != null && File.Exists(_cachedCli)) return _cachedCli;
        _cachedCli = null;

        var candidates = new List<string> { ManagedCliPath };

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH is split on ';' and blank entries are skipped; each folder is checked for the exe.
        candidates.AddRange(path.Split(';').Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => Path.Combine(d.Trim(), "arduino-cli.exe")));

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        candidates.Add(Path.Combine(local, "Programs", "Arduino CLI", "arduino-cli.exe"));
        candidates.Add(Path.Combine(programFiles, "Arduino CLI", "arduino-cli.exe"));
        candidates.Add(Path.Combine(programFiles, "Arduino IDE", "resources", "app", "lib", "backend", "resources", "arduino-cli.exe"));

        // Takes the first path that exists, in list order: tools folder, PATH, user install,
        // Program Files, then the IDE's bundled copy.
        _cachedCli = candidates.FirstOrDefault(File.Exists);
        return _cachedCli;
    }

    /// <summary>
    /// رفع الفيرموير ArdSimFirmware.ino على اللوحة عبر USB،
    /// عشان تقدر بعدها تستقبل البرامج من تطبيق الموبايل.
    /// </summary>
    public static async Task<ArduinoUploadResult> FlashAndroidFirmwareAsync(IProgress<string> progress = null, DetectedPort target = null, bool nano = false)
    {
        // The firmware sketch is read from the app package, outside any try, so a missing asset
        // throws to the caller.
        string code;
        using (var asset = await FileSystem.OpenAppPackageFileAsync("ArdSimFirmware.ino"))
        using (var reader = new StreamReader(asset))
            code = await reader.ReadToEndAsync();

        // Uses the fixed sketch name ArdSimFirmware, so its temp folder is separate from normal
        // uploads.
        var result = await UploadInternalAsync(code, "ArdSimFirmware", progress, target, nano);
        if (result.Success)
        {
            return new ArduinoUploadResult
            {
                Success = true,
                Message = "تم تجهيز اللوحة بنجاح 📲\nدلوقتي تقدر ترفع برامجك عليها من تطبيق الموبايل عبر كابل OTG."
            };
        }
        // Failures pass through unchanged; only the success message is replaced.
        return result;
    }

    public record DetectedPort(string Port, string BoardName, string Fqbn)
    {
        /// <summary>
        /// Text shown in the port picker, port first and board name second.
        /// </summary>
        public string Label => $"{Port} · {BoardName}";
    }

    /// <summary>
    /// رفع الكود على اللوحة المختارة، أو على أول لوحة متصلة (بالكشف التلقائي).
    /// </summary>
    public static Task<ArduinoUploadResult> UploadAsync(string sketchCode, IProgress<string> progress = null, DetectedPort target = null, bool nano = false)
        => UploadInternalAsync(sketchCode, "ArdSimSketch", progress, target, nano);

    /// <summary>يعرض كل الأجهزة المتصلة من نوع Arduino، ومعاها هل أدوات الرفع ناقصة.</summary>
    public static async Task<(List<DetectedPort> Ports, bool NeedsCli)> ListPortsAsync()
    {
        var cli = FindArduinoCli();
        // A missing CLI gives an empty list and NeedsCli true instead of running detection.
        if (cli == null) return (new List<DetectedPort>(), true);
        return (await DetectPortsAsync(cli), false);
    }

    // اكتشاف لوحات Arduino المتصلة — المستنسخات غير المعروفة بتيجي في الآخر
    private static async Task<List<DetectedPort>> DetectPortsAsync(string cli)
    {
        // The second call spells the JSON flag differently. If both fail, the result is an empty
        // list.
        var (ok, output) = await RunCliAsync(cli, "board list --json", TimeSpan.FromSeconds(30));
        if (!ok) (ok, output) = await RunCliAsync(cli, "board list --format json", TimeSpan.FromSeconds(30));
        if (!ok) return new List<DetectedPort>();

        var found = new List<DetectedPort>();
        try
        {
            using var doc = JsonDocument.Parse(output);
            var root = doc.RootElement;
            // Accepts either a bare array or an object with detected_ports; any other shape yields
            // an empty list.
            var arr = root.ValueKind == JsonValueKind.Array ? root
                : (root.TryGetProperty("detected_ports", out var dp) ? dp : default);
            if (arr.ValueKind != JsonValueKind.Array) return new List<DetectedPort>();

            foreach (var entry in arr.EnumerateArray())
            {
                if (!entry.TryGetProperty("port", out var portObj)) continue;
                var protocol = portObj.TryGetProperty("protocol", out var proto) ? proto.GetString() : null;
                var address = portObj.TryGetProperty("address", out var addr) ? addr.GetString() : null;
                // Only serial ports with an address are kept; other protocols are skipped.
                if (protocol != "serial" || string.IsNullOrEmpty(address)) continue;

                if (entry.TryGetProperty("matching_boards", out var boards) && boards.ValueKind == JsonValueKind.Array && boards.GetArrayLength() > 0)
                {
                    // Only the first matching board is used; missing fields default to "Arduino"
                    // and the Uno FQBN.
                    var first = boards[0];
                    var fqbn = first.TryGetProperty("fqbn", out var f) ? f.GetString() : null;
                    var name = first.TryGetProperty("name", out var n) ? n.GetString() : null;
                    found.Add(new DetectedPort(address, name ?? "Arduino", fqbn ?? DefaultFqbn));
                }
                else
                {
                    // متصل منفذ تسلسلي لكن مش معروف من arduino-cli → مستنسخة عادةً
                    found.Add(new DetectedPort(address, "Arduino (مستنسخة)", DefaultFqbn));
                }
            }
        }
        catch { }

        // OrderBy is stable, so clones with the Uno FQBN move to the end while everything else
        // keeps the CLI's order.
        return found.OrderBy(p => p.Fqbn == DefaultFqbn && p.BoardName.Contains("مستنسخة") ? 1 : 0).ToList();
    }

    // تنفيذ arduino-cli مع التقاط كل المخرجات (stdout + stderr)
    private static async Task<(bool Ok, string Output)> RunCliAsync(string cli, string args, TimeSpan timeout, Action<string> onLine = null)
    {
        // Starts the CLI without a window and returns (exit code 0, combined output). A timeout
        // kills the process tree and returns (false, "timeout"), and a launch error returns its
        // message.
        try
        {
            using var proc = new Process();
            proc.StartInfo = new ProcessStartInfo
            {
                FileName = cli,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            proc.Start();
            var sb = new StringBuilder();
            Task<string> stdout = null, stderr = null;
            // Without a callback, both streams are drained at the same time, so a full pipe cannot
            // block the process while it waits.
            if (onLine == null)
            {
                stdout = proc.StandardOutput.ReadToEndAsync();
                stderr = proc.StandardError.ReadToEndAsync();
            }
            else
            {
                // ريل تايم: نقرا سطر سطر (stdout و stderr) ونبلّغ المتابعة عشان الواجهة تتحدث
                DataReceivedEventHandler onData = (_, e) =>
                {
                    if (e.Data == null) return;
                    // Output and error events can fire on different threads, so appending to the
                    // shared builder is locked.
                    lock (sb) sb.AppendLine(e.Data);
                    try { onLine(e.Data); } catch { }
                };
                proc.OutputDataReceived += onData;
                proc.ErrorDataReceived += onData;
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
            }
            using var cts = new CancellationTokenSource(timeout);
            // The timeout token only limits the wait. On expiry the whole process tree is killed,
            // so child tools stop too.
            try { await proc.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { proc.Kill(entireProcessTree: true); } catch { } return (false, "timeout"); }
            string text;
            if (onLine == null)
            {
                var s = await stdout; var e = await stderr;
                // In this mode stdout comes first and stderr after; in callback mode lines stay in
                // arrival order.
                text = s + "\n" + e;
            }
            else
            {
                lock (sb) text = sb.ToString();
            }
            // Success is judged only by exit code 0, not by output text.
            return (proc.ExitCode == 0, text);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Keeps the end of the output, where errors usually are. For example, 1,000 characters with
    /// max 600 gives "…" plus the last 600, trimmed.
    /// </summary>
    private static string Tail(string s, int max) => s.Length <= max ? s.Trim() : "…" + s[^max..].Trim();
}
