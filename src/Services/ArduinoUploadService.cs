/*
 * Compiles a sketch and flashes it onto a board connected over a serial port by running an
 * external arduino-cli executable. It can also fetch that tool, the board support package and
 * common libraries when they are missing. FindArduinoCli locates the executable and caches the
 * path. RunCliAsync launches it and gathers its output, and DetectPortsAsync turns `board list`
 * JSON into DetectedPort records. UploadInternalAsync loops compile-and-upload attempts and reads
 * each failure's text to decide the next step: try another board setting, install a core or
 * library and retry, or stop with a message. Upload entry points return NeedsCli when no tool is
 * found, so callers run EnsureToolchainAsync first. That method downloads, extracts and verifies
 * the tool, then installs the arduino:avr core and SetupLibraries while reporting SetupProgress.
 * The board setting that succeeds on each port is remembered in Preferences.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CylaRex.Services;

/// <summary>
/// رفع الكود على لوحة أردوينو حقيقية عبر الكابل بدون ما المستخدم يلمس أي أداة.
/// التطبيق بيدوَّر على arduino-cli جوّا البرنامج نفسه.
/// ملاحظة: الرفع على أندرويد متاح عبر OTG (كابل OTG + لوحة نانو).
/// </summary>
public static class ArduinoUploadService
{
    /// <summary>
    /// Always true, on every platform this code builds for.
    /// </summary>
    public static bool IsDirectUploadSupported => true;

    /// <summary>بيحفظ الكود في ملف .ino مؤقت وبيفتح شيت المشاركة (واتساب/إيميل) عشان تبعته وتعدّله بعد ما تفتحه في Arduino IDE.</summary>
    public static async Task ShareSketchAsync(string sketchCode)
    {
        // The name is built from the local time to the second, so two shares within the same
        // second reuse one cache file and the later write replaces the earlier.
        var name = $"ArdSim_sketch_{DateTime.Now:yyyyMMdd_HHmmss}.ino";
        var path = Path.Combine(FileSystem.CacheDirectory, name);
        // UTF8Encoding(false) writes the sketch without a byte-order mark.
        await File.WriteAllTextAsync(path, sketchCode, new UTF8Encoding(false));
        await Share.Default.RequestAsync(new ShareFileRequest
        {
            Title = "مشاركة كود Arduino",
            File = new ShareFile(path),
        });
    }

    /// <summary>
    /// The tool's private folder under the user profile; ManagedCliPath inside it is where
    /// ExtractCli writes and the first place FindArduinoCli looks.
    /// </summary>
    private static string ToolsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cylarex", "tools");
    private static string ManagedCliPath => Path.Combine(ToolsDir, "arduino-cli.exe");
    /// <summary>
    /// Runs the full search on every read, so it also refreshes _cachedCli.
    /// </summary>
    public static bool IsCliReady => FindArduinoCli() is not null;

    /// <summary>
    /// Last executable path found. FindArduinoCli re-checks it with File.Exists before trusting it,
    /// and EnsureToolchainAsync clears it after extracting a fresh copy.
    /// </summary>
    private static string? _cachedCli;

    /// <summary>مكتبات بنثبتها وقت التجهيز (اسم الكويري + البادج + الاسم اللي بيظهر للمستخدم). اللي جايلها «include» من الكود بيثبتها تلقائي وقت الرفع زي ما هو.</summary>
    private static readonly (string Query, string Pkg, string Name)[] SetupLibraries =
    {
        ("Servo", "Servo", "السيرفو"),
        ("LiquidCrystal I2C", "LiquidCrystal I2C", "شاشة LCD"),
    };

    /// <summary>هيدر #include → مكتبة تتنزّل تلقائياً.</summary>
    private static readonly Dictionary<string, (string Query, string Name)> HeaderLibraries =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Servo.h"] = ("Servo", "السيرفو"),
            ["LiquidCrystal_I2C.h"] = ("LiquidCrystal I2C", "شاشة LCD"),
            ["QTRSensors.h"] = ("QTRSensors", "حساسات الخط QTR"),
            ["NeoSWSerial.h"] = ("NeoSWSerial", "NeoSWSerial"),
            ["ESP32Servo.h"] = ("ESP32Servo", "السيرفو لـ ESP32"),
            ["LedControl.h"] = ("LedControl", "مصفوفة LED"),
        };

    /// <summary>
    /// Fraction is -1 when no amount is known; the download stage reports 0 to 1 and the Ready
    /// stage reports 1.
    /// </summary>
    public record SetupProgress(SetupStage Stage, string Message, double Fraction = -1);

    /// <summary>
    /// Stages are reported in this order by EnsureToolchainAsync; Download and Extract are skipped
    /// when a tool already exists.
    /// </summary>
    public enum SetupStage { Download, Extract, Core, Ready }

    /// <summary>
    /// One shared client with a long timeout sized for the tool zip; the caller's CancellationToken
    /// can still stop a download sooner.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(20) };
    public const string CliDownloadUrl = "https://arduino.github.io/arduino-cli/latest/installation/";
    /// <summary>
    /// Uno setting, used for ports whose board was not identified and as the marker that sorts such
    /// clone ports last.
    /// </summary>
    private const string DefaultFqbn = "arduino:avr:uno";
    // نانو فيها نوعين لودر: الجديد (ATmega328P) والقديم (ATmega328P old bootloader) اللي معظم النانو الشرقيات فيها.
    // لو الرفع فشل، النظام بيجرب الإعداد التاني تلقائي.
    private const string CliVersion = "1.2.2";
    private const string NanoFqbn = "arduino:avr:nano";
    /// <summary>
    /// Same Nano board with the cpu option that selects the older bootloader.
    /// </summary>
    private const string NanoOldFqbn = "arduino:avr:nano:cpu=atmega328old";
    private const string MegaFqbn = "arduino:avr:mega:cpu=atmega2560";
    /// <summary>
    /// The only setting tried for ESP32 circuits; EspIndexUrl is passed as --additional-urls
    /// whenever that core is updated or installed.
    /// </summary>
    private const string EspFqbn = "esp32:esp32:esp32doit-devkit-v1";
    private const string EspIndexUrl =
        "https://espressif.github.io/arduino-esp32/package_esp32_index.json";

    /// <summary>
    /// Returns an empty list when both invocations fail; a malformed reply keeps only the ports
    /// parsed before the error.
    /// </summary>
    private static async Task<List<DetectedPort>> DetectPortsAsync(string cli)
    {
        // بنجرّب صيغة --json الأول، ولو مااشتغلتش بنجرّب --format json.
        var (ok, json) = await RunCliAsync(cli, "board list --json", TimeSpan.FromSeconds(30));
        // Retried with the other flag spelling only when the first run exits non-zero or times
        // out.
        if (!ok)
            (ok, json) = await RunCliAsync(cli, "board list --format json", TimeSpan.FromSeconds(30));
        if (!ok) return new List<DetectedPort>();

        var result = new List<DetectedPort>();
        try
        {
            // Parse errors are swallowed by the catch below, so detection never throws to the
            // caller.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // arduino-cli 1.x returns an object with detected_ports; 0.x returns a bare array.
            var ports = root.ValueKind == JsonValueKind.Array ? root :
                        root.TryGetProperty("detected_ports", out var dp) ? dp : default;
            // A root that is neither an array nor an object holding detected_ports yields no
            // ports.
            if (ports.ValueKind != JsonValueKind.Array) return result;
            foreach (var e in ports.EnumerateArray())
            {
                if (!e.TryGetProperty("port", out var portInfo)) continue;
                var proto = portInfo.TryGetProperty("protocol", out var pr) ? pr.GetString() : null;
                string? addr = portInfo.TryGetProperty("address", out var ad) ? ad.GetString() : null;
                // Only serial ports with a non-empty address are kept; entries with other
                // protocols are skipped.
                if (proto != "serial" || string.IsNullOrEmpty(addr)) continue;
                if (e.TryGetProperty("matching_boards", out var boards) &&
                    boards.ValueKind == JsonValueKind.Array && boards.GetArrayLength() > 0)
                {
                    // When several boards match, only the first is used.
                    var b = boards[0];
                    string? fqbn = b.TryGetProperty("fqbn", out var fq) ? fq.GetString() : null;
                    string? name = b.TryGetProperty("name", out var nm) ? nm.GetString() : null;
                    // A match without an fqbn falls back to the Uno setting.
                    result.Add(new DetectedPort(addr, name ?? "Arduino", fqbn ?? DefaultFqbn));
                }
                else
                {
                    // Clone boards that report an unknown VID:PID — still flashable.
                    result.Add(new DetectedPort(addr, "Arduino (مستنسخة)", DefaultFqbn));
                }
            }
        }
        catch { }
        // Known boards first; unknown (clone) ports after them.
        return result.OrderBy(p => p.Fqbn == DefaultFqbn && p.BoardName.Contains("مستنسخة") ? 1 : 0).ToList();
    }

    /// <summary>
    /// Never throws: any exception becomes (false, its message), a timeout kills the process tree
    /// and returns (false, "timeout"), and ok is true only when the exit code is 0.
    /// </summary>
    private static async Task<(bool ok, string output)> RunCliAsync(
        string cli, string args, TimeSpan timeout, Action<string>? onLine = null)
    {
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
                StandardErrorEncoding = Encoding.UTF8,
            };
            proc.Start();

            var sb = new StringBuilder();
            Task<string>? outTask = null, errTask = null;
            // With no line callback, both streams are read to the end at the same time so a full
            // pipe on one cannot stall the child process.
            if (onLine is null)
            {
                // بدون إبلاغ التقدم: نقرا الاتنين في نفس الوقت زي الأول.
                outTask = proc.StandardOutput.ReadToEndAsync();
                errTask = proc.StandardError.ReadToEndAsync();
            }
            else
            {
                // مع التقدم: لازم نقرا سطر بسطر عشان الشريط يمشي مع التحميل.
                proc.OutputDataReceived += (_, e) =>
                {
                    if (e.Data is null) return;
                    // Output and error events can arrive on different threads, so every append to
                    // the shared builder takes its lock.
                    lock (sb) sb.AppendLine(e.Data);
                    // Exceptions from the callback are swallowed so a failing reporter never stops
                    // output capture.
                    try { onLine(e.Data); } catch { }
                };
                proc.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data is null) return;
                    lock (sb) sb.AppendLine(e.Data);
                    try { onLine(e.Data); } catch { }
                };
                // Asynchronous line reading can only begin after Start, which is why these calls
                // come after it.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
            }

            // The timeout counts from this point, after the process has started.
            using var cts = new CancellationTokenSource(timeout);
            try { await proc.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { proc.Kill(entireProcessTree: true); } catch { } return (false, "timeout"); }

            string output;
            if (onLine is null)
            {
                var stdout = await outTask!;
                var stderr = await errTask!;
                // Both streams are joined, so callers' Contains checks match error text and normal
                // output alike; in line mode lines stay in arrival order instead.
                output = stdout + "\n" + stderr;
            }
            else
            {
                lock (sb) output = sb.ToString();
            }
            // Success is judged only by exit code; callers read the text for the reason.
            return (proc.ExitCode == 0, output);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Keeps the last max characters behind an ellipsis: a 1000-character log with max 900 becomes
    /// "…" plus its final 900 characters, trimmed; shorter text is only trimmed.
    /// </summary>
    private static string Tail(string s, int max) => s.Length <= max ? s.Trim() : "…" + s[^max..].Trim();

    /// <summary>بيرجّع المنافذ اللي عليها لوح متوصّلة، ومعاها هل أداة الرفع لسه ناقصة.</summary>
    public static async Task<(List<DetectedPort> Ports, bool NeedsCli)> ListPortsAsync()
    {
        // An empty list with NeedsCli true means no tool; an empty list with false means the tool
        // ran but found no board.
        var cli = FindArduinoCli();
        if (cli is null) return (new List<DetectedPort>(), true);
        return (await DetectPortsAsync(cli), false);
    }

    /// <summary>بيرفع الفيرموير المرفق مع التطبيق على اللوحة عشان تشتغل بعد كده مع تطبيق الموبايل.</summary>
    /// <param name="target">منفذ محدد بالـID؛ لو null بيلاقي واحد جاهز تلقائي.</param>
    public static async Task<ArduinoUploadResult> FlashAndroidFirmwareAsync(IProgress<string>? progress = null, DetectedPort? target = null, bool nano = false)
    {
        // The firmware is a sketch shipped inside the app package and goes through the same upload
        // path as user code.
        using var asset = await FileSystem.OpenAppPackageFileAsync("ArdSimFirmware.ino");
        using var reader = new StreamReader(asset);
        var code = await reader.ReadToEndAsync();
        // The sketch name becomes both the temp folder and the .ino name, since arduino-cli
        // expects a sketch file named after its folder.
        var result = await UploadInternalAsync(code, "ArdSimFirmware", progress, target, nano);
        // Only a success message is replaced; failures are returned unchanged.
        if (result.Success)
            return new ArduinoUploadResult
            {
                Success = true,
                Message = "تم تجهيز اللوحة بنجاح 📲\nدلوقتي تقدر ترفع برامجك عليها من تطبيق الموبايل عبر كابل OTG."
            };
        return result;
    }
    /// <summary>
    /// This overload never requests Mega or ESP32 settings.
    /// </summary>
    public static Task<ArduinoUploadResult> UploadAsync(string sketchCode, IProgress<string>? progress = null, DetectedPort? target = null, bool nano = false)
        => UploadInternalAsync(sketchCode, "ArdSimSketch", progress, target, nano);

    /// <summary>نسخة بتاخد نوع اللوحة من الدايرة بدل التخمين.</summary>
    public static Task<ArduinoUploadResult> UploadAsync(string sketchCode, IProgress<string>? progress, DetectedPort? target, CylaRex.Models.Components.BoardKind board)
        => UploadInternalAsync(sketchCode, "ArdSimSketch", progress, target,
            board == CylaRex.Models.Components.BoardKind.Nano,
            board == CylaRex.Models.Components.BoardKind.Mega,
            board == CylaRex.Models.Components.BoardKind.Esp32);

    /// <summary>
    /// A null setting counts as not ESP32.
    /// </summary>
    private static bool IsEspFqbn(string? fqbn) =>
        fqbn?.StartsWith("esp32:", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsMegaFqbn(string? fqbn) =>
        fqbn?.StartsWith("arduino:avr:mega", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Settings are remembered per port name, e.g. "COM3" gives "upload_fqbn_COM3", so another
    /// board later plugged into that port inherits the entry.
    /// </summary>
    private static string PortPrefKey(string port) => "upload_fqbn_" + port;

    /// <summary>
    /// Builds the ordered list of board settings to try, without duplicates. Example: nano true,
    /// board not really detected, cached "arduino:avr:uno" gives Uno, then the old-bootloader Nano,
    /// then Nano; the final Uno add is dropped as a duplicate.
    /// </summary>
    private static List<string> FqbnCandidates(string port, string detectedFqbn,
        bool detectedForReal, bool nano, bool mega = false, bool esp = false)
    {
        // ESP32 circuits get exactly one setting, so a sync failure never switches away from it.
        if (esp) return new List<string> { EspFqbn };

        if (mega)
        {
            // الدايرة فيها أردوينو ميجا: نجرّب إعداد الميجا بس، مفيش معنى يجرّب أونو على اللوحة
            return new List<string>
            {
                detectedForReal && IsMegaFqbn(detectedFqbn) ? detectedFqbn : MegaFqbn
            };
        }

        // اللوحة متعرّف عليها فعلاً ومش أونو ولا نانو: نستخدم إعدادها زي ما هو
        if (detectedForReal && !IsAtmega328Fqbn(detectedFqbn)) return new List<string> { detectedFqbn };

        // Reached only for Uno/Nano-family boards or boards not really identified.
        var list = new List<string>();
        // A real detected Uno or Nano setting is tried first, ahead of the cached one.
        if (detectedForReal) Add(detectedFqbn);
        // كل مرة توصّلها على نفس المنفذ بنفتكر إعدادها، مهما الدايرة قالت
        try { var cached = Preferences.Default.Get(PortPrefKey(port), ""); if (IsAtmega328Fqbn(cached)) Add(cached); }
        catch { }
        // الدايرة على نانو: النانو القديم (atmega328old) هو الأشيع في النانو الشرقي، بعده الجديد وبعده أونو للفحص
        if (nano) { Add(NanoOldFqbn); Add(NanoFqbn); Add(DefaultFqbn); }
        else { Add(DefaultFqbn); Add(NanoOldFqbn); Add(NanoFqbn); }
        // The list always holds at least one entry, so UploadInternalAsync can index it at 0.
        return list;

        // Skips null, empty and repeated settings so no setting is tried twice.
        void Add(string? f) { if (!string.IsNullOrEmpty(f) && !list.Contains(f)) list.Add(f); }
    }

    /// <summary>
    /// Prefix match, so the old-bootloader Nano setting also counts while the Mega and ESP32
    /// settings do not; cached values outside this family are ignored.
    /// </summary>
    private static bool IsAtmega328Fqbn(string fqbn) =>
        fqbn.StartsWith(DefaultFqbn, StringComparison.OrdinalIgnoreCase)
        || fqbn.StartsWith(NanoFqbn, StringComparison.OrdinalIgnoreCase);

    // المتحكم رد بـ bootloader غلط: يا مش لوحة بـ atmega328p (نانو، واحيانا اونو)
    private static bool IsSyncFailure(string output) =>
        output.Contains("not in sync", StringComparison.OrdinalIgnoreCase)
        || output.Contains("not responding", StringComparison.OrdinalIgnoreCase)
        || output.Contains("resp=0x", StringComparison.OrdinalIgnoreCase)
        || output.Contains("stk500v2_ReceiveMessage", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Settings not listed here are shown as their raw fqbn text.
    /// </summary>
    private static string BoardLabel(string fqbn) => IsEspFqbn(fqbn) ? "ESP32 DevKit V1"
        : IsMegaFqbn(fqbn) ? "Arduino Mega 2560"
        : fqbn == NanoOldFqbn ? "Arduino Nano (Old Bootloader)"
        : fqbn == NanoFqbn ? "Arduino Nano"
        : fqbn == DefaultFqbn ? "Arduino Uno"
        : fqbn;

    /// <summary>
    /// Finds a port, writes the sketch to a temp folder and repeats compile-and-upload until it
    /// succeeds or a branch returns. Each failing branch either switches setting, installs
    /// something and retries, or ends with a user message plus a log tail.
    /// </summary>
    private static async Task<ArduinoUploadResult> UploadInternalAsync(string sketchCode, string sketchName, IProgress<string>? progress = null, DetectedPort? target = null, bool nano = false, bool mega = false, bool esp = false)
{
    // Returns NeedsCli instead of installing, leaving setup to the caller.
    var cli = FindArduinoCli();
    if (cli is null)
        return new ArduinoUploadResult { Success = false, NeedsCli = true,
            Message = "أدوات الرفع مش مجهّزة لسّة على الجهاز ده.\nاضغط زر الرفع تاني والتطبيق هيجهّزها لوحده." };

    string? port;
    string? fqbn;
    string? boardOnPort = null;
    // An explicit target is used as-is without re-detecting ports.
    if (target is not null)
    {
        port = target.Port;
        fqbn = target.Fqbn;
        boardOnPort = target.BoardName;
    }
    else
    {
        progress?.Report("🔍 جارٍ البحث عن اللوحة...");
        var ports = await DetectPortsAsync(cli);
        // Prefers the first port whose board reported a setting other than Uno; Uno and clone
        // ports are taken only when nothing else is connected.
        var found = ports.FirstOrDefault(p => p.Fqbn != DefaultFqbn) ?? ports.FirstOrDefault();
        if (found is not null) { port = found.Port; fqbn = found.Fqbn; boardOnPort = found.BoardName; }
        else { port = null; fqbn = DefaultFqbn; }
    }

    // Detection found nothing, so there is no port to pass to the upload command.
    if (port is null)
        return new ArduinoUploadResult { Success = false, Message = "لم يتم العثور على لوحة Arduino.\nتأكد من توصيل اللوحة بكابل USB (كابل بيانات مش شحن فقط)." };

    // The temp folder is reused per sketch name, and each upload overwrites the .ino in it.
    var dir = Path.Combine(Path.GetTempPath(), "ArdSimUpload", sketchName);
    Directory.CreateDirectory(dir);
    await File.WriteAllTextAsync(Path.Combine(dir, $"{sketchName}.ino"), sketchCode, new UTF8Encoding(false));

    // اللوحة المتوصّلة متعرّف عليها فعلاً، بس لو مش من نوع الدايرة → نقول كده بدل
    // ما نرفع على لوحة غلط ونطلع خطأ مايفيدش
    var realUno = target is not null && !target.BoardName.Contains("مستنسخة");
    // Mismatch checks apply only to real targets: e.g. a Mega circuit with a target reporting the
    // Uno setting has mega true and IsMegaFqbn false, so it returns at once without uploading.
    if (realUno && esp && !IsEspFqbn(fqbn))
        return new ArduinoUploadResult { Success = false,
            Message = $"اللوحة المتوصّلة {boardOnPort} — لكن الدايرة فيها ESP32.\nبدّل لوحة الدايرة أو وصّل ESP32." };
    if (realUno && !esp && mega != IsMegaFqbn(fqbn))
        return new ArduinoUploadResult { Success = false,
            Message = mega
                ? $"اللوحة المتوصّلة {boardOnPort} — لكن الدايرة فيها أردوينو ميجا.\nبدّل لوحة الدايرة أو وصّل ميجا."
                : $"اللوحة المتوصّلة أردوينو ميجا — لكن الدايرة فيها {(nano ? "نانو" : "أونو")}.\nبدّل لوحة الدايرة لميجا من قايمة الأردوينو." };

    // A null setting falls back to Uno before building the candidate list.
    var candidates = FqbnCandidates(port, fqbn ?? DefaultFqbn, boardOnPort is not null && !boardOnPort.Contains("مستنسخة"), nano, mega, esp);
    var idx = 0;
    fqbn = candidates[0];

    var attempts = new StringBuilder();
    var corePrepAttempted = false;
    var installedLibs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Attempt budget: two for a core install, one per known header library, one per candidate
    // setting; e.g. 6 libraries and 3 candidates allow 11 runs.
    for (var attempt = 0; attempt < 2 + HeaderLibraries.Count + candidates.Count; attempt++)
    {
        progress?.Report(idx == 0 ? "⚙️ جارٍ التجميع والرفع..." : $"🔁 بجرّب إعداد {BoardLabel(fqbn!)}...");
        // The folder path is quoted so spaces in the temp path survive as one argument.
        var (ok, output) = await RunCliAsync(cli, $"compile --upload -b {fqbn} -p {port} \"{dir}\"", TimeSpan.FromMinutes(5));

        if (ok)
        {
            // بنفتكر الإعداد اللي نجح على المنفذ ده للمرة الجاية
            try { Preferences.Default.Set(PortPrefKey(port), fqbn); } catch { }
            // لو اللوحة متعرّف عليها بنعرض اسمها، غير كده اسم الإعداد اللي نجح
            var shown = realUno ? boardOnPort : BoardLabel(fqbn);
            return new ArduinoUploadResult { Success = true, Message = $"تم رفع الكود بنجاح إلى {shown ?? "اللوحة"} على {port} 🎉" };
        }

        // الإعداد ده مش متزامن مع اللوحة: نجرّب الإعداد الجاي
        if (IsSyncFailure(output) && idx + 1 < candidates.Count)
        {
            attempts.AppendLine($"✗ {BoardLabel(fqbn!)}");
            fqbn = candidates[++idx];
            continue;
        }

        // دعم ESP32 مش متسطّب على الجهاز: نسطّبه أوتوماتيك من النت ونكمّل الرفع
        if (esp && !corePrepAttempted && (output.Contains("esp32:esp32", StringComparison.OrdinalIgnoreCase) &&
            (output.Contains("not installed", StringComparison.OrdinalIgnoreCase) ||
             output.Contains("not found", StringComparison.OrdinalIgnoreCase))))
        {
            corePrepAttempted = true;
            progress?.Report("📦 تثبيت دعم ESP32 (مرة واحدة — حجمه كبير وممكن ياخد وقت)...");
            // Up to three install tries, clearing partial downloads between them; the loop
            // continues either way, and the next compile shows whether the install worked.
            for (var r = 0; r < 3; r++)
            {
                if (r > 0) ClearDownloadStaging();
                await RunCliAsync(cli, $"core update-index --additional-urls {EspIndexUrl}", TimeSpan.FromMinutes(5));
                var (espInstalled, _) = await RunCliAsync(cli,
                    $"core install esp32:esp32 --additional-urls {EspIndexUrl}", TimeSpan.FromMinutes(60));
                if (espInstalled) break;
            }
            continue; // رجّع بتجميع التاني بنفس الإعداد
        }

        // ESP32 متوصّلش للمتحكم: غالباً اللوحة مش في وضع الرفع — نرشد المستخدم بدل رسالة الأوامر
        if (esp && (output.Contains("Failed to connect to ESP32", StringComparison.OrdinalIgnoreCase)
            || output.Contains("Wrong boot mode", StringComparison.OrdinalIgnoreCase)))
            return new ArduinoUploadResult { Success = false,
                Message = "اللوحة موصّلة بس ESP32 ما دخلش وضع الرفع.\n• دوس على زرار BOOT اللي على اللوحة وسيبه أول ما يظهر «Connecting...»\n• اقفل Serial Monitor أو أي برنامج فاتح المنفذ\n• جرّب كابل بيانات تاني",
                Details = Tail(output, 900) };

        // دعم اللوحات (arduino:avr) ناقص على الجهاز ده: نثبّته من غير ما نسيب المستخدم
        if (!corePrepAttempted && output.Contains("arduino:avr", StringComparison.OrdinalIgnoreCase)
            && output.Contains("not installed", StringComparison.OrdinalIgnoreCase))
        {
            corePrepAttempted = true;
            progress?.Report("📦 تثبيت دعم اللوحات (مرة واحدة)...");
            for (var r = 0; r < 3; r++)
            {
                if (r > 0) ClearDownloadStaging();
                await RunCliAsync(cli, "core update-index", TimeSpan.FromMinutes(3));
                var (avrInstalled, _) = await RunCliAsync(cli, "core install arduino:avr", TimeSpan.FromMinutes(25));
                if (avrInstalled) break;
            }
            continue; // رجّع بتجميع الكود من جديد بعد التثبيت
        }

        // مكتبة ناقصة: ثبتها واحدة واحدة (حتى لو أكتر من واحدة ورا بعض) وبعدين نعيد التجميع.
        {
            // بنطابق باسم ملف الهيدر بس، من غير المسار.
            var m = System.Text.RegularExpressions.Regex.Match(output, @"([\w\-]+\.h): No such file");
            // installedLibs.Add fails for a library already installed in this upload, so a header
            // still missing after install falls through to the generic failure instead of looping.
            if (m.Success && HeaderLibraries.TryGetValue(m.Groups[1].Value, out var libInfo) && installedLibs.Add(libInfo.Query))
            {
                progress?.Report($"📦 تثبيت مكتبة {libInfo.Name}...");
                // The install result is not checked; the recompile that follows shows whether it
                // helped.
                await RunCliAsync(cli, $"lib install \"{libInfo.Query}\"", TimeSpan.FromMinutes(5));
                continue;
            }
        }

        // مش خطأ إعداد: فشل بين المتحكم والكود
        if (IsSyncFailure(output))
            return new ArduinoUploadResult
            {
                Success = false,
                Message = "اللوحة موصّلة بس مش بترد على الرفع، حتى بعد تجربة إعدادات أونو ونانو.\n• اقفل Serial Monitor أو أي برنامج فاتح المنفذ\n• جرّب كابل تاني أو منفذ USB تاني\n• لو اللوحة نانو: اضغط زرار RESET اللي عليها أول ما يظهر «جارٍ التجميع والرفع»",
                Details = attempts + Tail(output, 900)
            };
        // Any failure not matched above ends the upload at once with a longer log tail.
        return new ArduinoUploadResult { Success = false, Message = "فشل رفع الكود. تأكد أن اللوحة موصّلة وأن المنفذ غير مستخدم من برنامج آخر.", Details = Tail(output, 1200) };
    }
    // Reached only when every attempt in the budget was used by a retry branch.
    return new ArduinoUploadResult { Success = false, Message = "فشل الرفع بعد محاولات الإصلاح التلقائي." };
}

private static string? FindArduinoCli()
{
    // A cached path is trusted only while the file still exists.
    if (_cachedCli is not null && File.Exists(_cachedCli)) return _cachedCli;
    _cachedCli = null; // تفادي كاش قديم بيشاور على ملف اتحذف بعد كده
    var candidates = new List<string>();
    // Search order: the managed copy, each PATH folder, a per-user install, a Program Files
    // install, then the copy bundled inside the IDE.
    candidates.Add(ManagedCliPath);
    // PATH is split on the Windows separator, and blank entries are skipped.
    candidates.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(';')
        .Where(d => !string.IsNullOrWhiteSpace(d))
        .Select(d => Path.Combine(d.Trim(), "arduino-cli.exe")));
    var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    candidates.Add(Path.Combine(lad, "Programs", "Arduino CLI", "arduino-cli.exe"));
    candidates.Add(Path.Combine(pf, "Arduino CLI", "arduino-cli.exe"));
    candidates.Add(Path.Combine(pf, "Arduino IDE", "resources", "app", "lib", "backend", "resources", "arduino-cli.exe"));
    // Null when no candidate exists; callers treat that as NeedsCli.
    _cachedCli = candidates.FirstOrDefault(File.Exists);
    return _cachedCli;
}

public record DetectedPort(string Port, string BoardName, string Fqbn)
{
    /// <summary>
    /// Display text, e.g. "COM3 · Arduino Uno".
    /// </summary>
    public string Label => $"{Port} · {BoardName}";
}

/// <summary>
/// x86 gets the 32bit build; every other architecture gets the 64bit build.
/// </summary>
private static string CliZipUrl(string version) =>
    "https://downloads.arduino.cc/arduino-cli/arduino-cli_" + version + "_Windows_" +
    (RuntimeInformation.OSArchitecture == Architecture.X86 ? "32bit" : "64bit") + ".zip";

/// <summary>بيمسح ملفات التنزيل الناقصة عشان المحاولة الجاية تبدأ نضيفة.</summary>
private static void ClearDownloadStaging()
{
    try
    {
        // arduino-cli keeps partial downloads in this folder, so deleting it makes the next try
        // start over; errors are ignored.
        var staging = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Arduino15", "staging");
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
    }
    catch { }
}

/// <summary>
/// Returns false on an HTTP error status or any failure, but rethrows when the caller's token
/// cancelled; a partial file stays at dest and is overwritten next time.
/// </summary>
private static async Task<bool> DownloadFileAsync(
    string url, string dest, IProgress<double>? pct, CancellationToken ct)
{
    try
    {
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode) return false;
        // With no Content-Length the total is -1 and no progress is reported.
        var total = resp.Content.Headers.ContentLength ?? -1;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(dest);
        var buffer = new byte[81920];
        long done = 0;
        int lastPct = -1;
        int read;
        while ((read = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            if (total > 0)
            {
                // Progress is reported only when the whole percent changes: a 10,000,000-byte file
                // read in 81,920-byte chunks takes about 123 reads but reports about 100 times.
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
/// Takes the first entry named arduino-cli.exe at any depth in the archive; returns false when none
/// exists or extraction fails.
/// </summary>
private static bool ExtractCli(string zipPath)
{
    try
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var entry = archive.Entries.FirstOrDefault(e => e.Name.Equals("arduino-cli.exe", StringComparison.OrdinalIgnoreCase));
        if (entry is null) return false;
        entry.ExtractToFile(ManagedCliPath, overwrite: true);
        return File.Exists(ManagedCliPath);
    }
    catch { return false; }
}

/// <summary>
/// Substring check on `core list` output; false when the tool is missing or the listing fails.
/// </summary>
public static async Task<bool> IsAvrCoreReadyAsync()
{
    var cli = FindArduinoCli();
    if (cli is null) return false;
    var (ok, list) = await RunCliAsync(cli, "core list", TimeSpan.FromMinutes(3));
    return ok && list.Contains("arduino:avr", StringComparison.OrdinalIgnoreCase);
}

/// <summary>تجهيز أداة الرفع: بتحمّل arduino-cli جوّا مجلد التطبيق وبتسطّب عليه حزمة لوحات أردوينو والمكتبات الأساسية.</summary>
public static async Task<ArduinoUploadResult> EnsureToolchainAsync(IProgress<SetupProgress>? progress = null, CancellationToken ct = default)
{
    // Runs in order: download and install the tool if none is found, check or install the
    // arduino:avr core, then install missing setup libraries; cancellation and errors become
    // results rather than exceptions.
    try
    {
        var cli = FindArduinoCli();
        // A tool found anywhere, including PATH, skips the download entirely.
        if (cli is null)
        {
            Directory.CreateDirectory(ToolsDir);
            var zipPath = Path.Combine(ToolsDir, "arduino-cli.zip");
            progress?.Report(new SetupProgress(SetupStage.Download, "جارٍ تنزيل أداة الرفع...", 0));
            var pct = new Progress<double>(f =>
                progress?.Report(new SetupProgress(SetupStage.Download, $"جارٍ تنزيل أداة الرفع — {(int)(f * 100)}%", f)));
            // The pinned version is tried first, then the latest release, both writing the same
            // zip path.
            var failed = !await DownloadFileAsync(CliZipUrl(CliVersion), zipPath, pct, ct);
            if (failed)
                failed = !await DownloadFileAsync(CliZipUrl("latest"), zipPath, pct, ct);
            if (failed)
                return new ArduinoUploadResult { Success = false, NeedsCli = true,
                    Message = "تعذّر تنزيل أداة الرفع.\nتأكد من الاتصال بالإنترنت وجرّب تاني." };

            ct.ThrowIfCancellationRequested();
            progress?.Report(new SetupProgress(SetupStage.Extract, "جارٍ فك الضغط وتثبيت الأداة..."));
            // Extraction runs off the calling thread; the zip is deleted afterwards even if
            // extraction failed.
            var extracted = await Task.Run(() => ExtractCli(zipPath), ct);
            try { File.Delete(zipPath); } catch { }
            // Clears the cache so the search below picks up the newly extracted managed copy.
            _cachedCli = null;
            cli = extracted ? FindArduinoCli() : null;
            if (cli is null)
                return new ArduinoUploadResult { Success = false, NeedsCli = true,
                    Message = "تم التنزيل لكن تعذّر تثبيت الأداة.\nجرّب تاني، ولو اتكرر شغّل البرنامج كمسؤول (Run as administrator)." };

            // Running `version` shows whether the extracted file can actually start on this
            // machine; failure keeps NeedsCli set.
            var (runs, versionOutput) = await RunCliAsync(cli, "version", TimeSpan.FromSeconds(45));
            if (!runs)
                return new ArduinoUploadResult { Success = false, NeedsCli = true,
                    Message = "الأداة اتثبتت لكن مش بتشتغل على الجهاز ده.\nغالبًا مضاد الفيروسات مانعها — اسمح للملف وجرّب تاني.",
                    Details = Tail(versionOutput, 600) };
        }

        ct.ThrowIfCancellationRequested();
        progress?.Report(new SetupProgress(SetupStage.Core, "جارٍ فحص حزم اللوحات..."));
        // A failed listing is treated like a missing core, so the install path runs.
        var (listed, cores) = await RunCliAsync(cli, "core list", TimeSpan.FromMinutes(6), line => ReportCliLine(progress, line));
        if (!listed || !cores.Contains("arduino:avr", StringComparison.OrdinalIgnoreCase))
        {
            const int maxAttempts = 3;
            var lastOutput = "";
            var installed = false;
            // Up to three tries; each retry clears staged downloads and waits 3 seconds, and a
            // cancel during that wait is caught below.
            for (var attempt = 1; attempt <= maxAttempts && !installed; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                if (attempt > 1)
                {
                    progress?.Report(new SetupProgress(SetupStage.Core, $"النت وقف في النص — بنحاول تاني ({attempt} من {maxAttempts})..."));
                    ClearDownloadStaging();
                    await Task.Delay(TimeSpan.FromSeconds(3), ct);
                }
                progress?.Report(new SetupProgress(SetupStage.Core, "جارٍ تحديث قائمة اللوحات..."));
                // The index update result is ignored; only the install result decides success.
                await RunCliAsync(cli, "core update-index", TimeSpan.FromMinutes(5));
                ct.ThrowIfCancellationRequested();
                progress?.Report(new SetupProgress(SetupStage.Core, "جارٍ تثبيت حزمة لوحات Arduino..."));
                (installed, lastOutput) = await RunCliAsync(cli, "core install arduino:avr", TimeSpan.FromMinutes(25),
                    line => ReportCliLine(progress, line));
            }
            // lastOutput holds the final try's log for Details.
            if (!installed)
                return new ArduinoUploadResult { Success = false,
                    Message = $"تعذّر تثبيت حزمة اللوحات بعد {maxAttempts} محاولات.\n" +
                              "النت غالبًا بيقطع أو بطيء جدًا. جرّب على نت تاني (أو موبايل هوت سبوت) واضغط زر الرفع تاني — اللي نزل قبل كده مش هيتنزّل من الأول.",
                    Details = Tail(lastOutput, 800) };
        }

        ct.ThrowIfCancellationRequested();
        // If listing libraries fails, every setup library is installed without checking.
        var (libOk, libList) = await RunCliAsync(cli, "lib list", TimeSpan.FromMinutes(3));
        foreach (var (query, pkg, name) in SetupLibraries)
        {
            // Substring match on the Query value against the whole listing.
            if (libOk && libList.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
            ct.ThrowIfCancellationRequested();
            progress?.Report(new SetupProgress(SetupStage.Core, "جارٍ تثبيت مكتبة " + name + "..."));
            // Install failures are not reported; setup still ends as Ready.
            await RunCliAsync(cli, $"lib install \"{pkg}\"", TimeSpan.FromMinutes(5));
        }

        progress?.Report(new SetupProgress(SetupStage.Ready, "تم التجهيز", 1));
        return new ArduinoUploadResult { Success = true, Message = "جهازك بقى جاهز للرفع على اللوحة 🎉" };
    }
    catch (OperationCanceledException)
    {
        // Covers both ThrowIfCancellationRequested and a download cancelled through its token.
        return new ArduinoUploadResult { Success = false, Message = "تم إلغاء التجهيز." };
    }
    catch (Exception ex)
    {
        return new ArduinoUploadResult { Success = false, Message = "حصل خطأ أثناء التجهيز.", Details = ex.Message };
    }
}

/// <summary>بنفتكر آخر مرة بعتنا تقدم، عشان ما نتعبش الشاشة بسطر كل أقل من ربع ثانية.</summary>
private static DateTime _lastCliReport = DateTime.MinValue;

/// <summary>بتقسم سطر arduino-cli لعنوان قصير للرفع: «downloaded» → 📥، «installed» → 📦.</summary>
private static void ReportCliLine(IProgress<SetupProgress>? progress, string line)
{
    // Nothing is formatted when no one listens.
    if (progress is null) return;
    // «downloaded» و«installed» لازم يوصّلوا فوراً، مش مخنوقين بتحديد المعدل
    var action = line.Contains("downloaded", StringComparison.OrdinalIgnoreCase)
              || line.Contains("installed", StringComparison.OrdinalIgnoreCase);
    var now = DateTime.UtcNow;
    // Other lines are throttled through the shared static timestamp: lines at 0, 100 and 300 ms
    // report the first and the third.
    if (!action && (now - _lastCliReport).TotalMilliseconds < 250) return;
    _lastCliReport = now;
    progress.Report(new SetupProgress(SetupStage.Core, ShortenCliLine(line)));
}

/// <summary>
/// Shortens a CLI line for the progress text.
/// </summary>
private static string ShortenCliLine(string line)
{
    line = line.Trim();
    if (line.Length == 0) return "جارٍ تثبيت حزمة لوحات Arduino...";
    // «arduino:avr@1.8.6 downloaded» → «📥 arduino:avr»، «... installed» → «📦 ...»
    var name = line.Split(' ')[0].Split('@')[0];
    if (name.Length > 32) name = name[..32];
    if (line.Contains("downloaded", StringComparison.OrdinalIgnoreCase)) return "📥 " + name;
    if (line.Contains("installed", StringComparison.OrdinalIgnoreCase)) return "📦 " + name;
    // Lines without those words are shown whole, cut to 70 characters.
    return line.Length <= 70 ? line : line[..70];
}

}
