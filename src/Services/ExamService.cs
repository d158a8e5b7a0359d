/*
 * Manages per-device theory-exam codes and results in the shared Firebase realtime database over
 * its REST interface. A device-id index points to a code, and the code's record holds the device,
 * exam tag, class and used flag. Results are stored separately, keyed by code or by device. The
 * teacher-side generator reuses or mints a code for each class member, writing the record before
 * the index. The student-side readers (study link, gate, banner, status, archive) follow the chain
 * device id → code → record or result, and most of them turn any failure into a permissive or
 * empty answer. All requests share one static HttpClient with an 8-second timeout.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CylaRex.Services;

/// <summary>
/// الامتحان النظري عبر الموقع — الرموز في قاعدة Firebase المشتركة:
/// exam_codes (الرمز↔الجهاز)، exam_results (النتيجة)،
/// exam_config/current (تشغيل/إيقاف).
/// </summary>
public class ExamService
{
    /// <summary>
    /// Always set to the static Shared client, so every ExamService instance reuses the same
    /// connections and timeout and holds no other state.
    /// </summary>
    private readonly HttpClient _http;

    // HttpClient واحد مشترك للخدمة بدلاً من إنشائه لكل طلب
    private static readonly HttpClient Shared = new(new FirebaseAuthHandler())
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    public ExamService()
    {
        _http = Shared;
    }

    public const string ExamUrl = "https://exam-portal.example/exam";
    public const string RevisionUrl = "https://exam-portal.example/review#adv=1";
    public const string Level2Url = "https://exam-portal.example/level2#adv=1";

    /// <summary>
    /// رابط المراجعة/البرنامج 2 مع الرمز المحفوظ للجهاز (لو موجود) كي لا
    /// يُدخله الطالب يدوياً. لا رمز → الرابط العادي.
    /// </summary>
    public async Task<string> BuildStudyUrlAsync(string baseUrl, string examTag)
    {
        // Fallback returned on every miss or error: baseUrl plus "#adv=1". The success path
        // instead appends "#code=...", so the two fragments are never combined.
        var advUrl = baseUrl + "#adv=1";
        try
        {
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var pRaw = await _http.GetStringAsync(
                $"{BaseUrl}/exam_codes_by_device/{Uri.EscapeDataString(deviceId)}.json");
            // A missing database node reads back as the literal text null, which is tested before
            // any parsing.
            if (pRaw == "null") return advUrl;
            // The index stores the code as a JSON string, so it is deserialized to strip the
            // quotes, e.g. "ABCD-2345" in quotes becomes ABCD-2345.
            var code = JsonSerializer.Deserialize<string>(pRaw);
            if (string.IsNullOrEmpty(code)) return advUrl;

            var rRaw = await _http.GetStringAsync(
                $"{BaseUrl}/exam_codes/{Uri.EscapeDataString(code)}.json");
            if (rRaw == "null") return advUrl;
            using var rec = JsonDocument.Parse(rRaw);
            var r = rec.RootElement;
            // A record with no deviceId passes this test, and only a mismatching one falls back.
            // The exam tag, by contrast, must be present and equal to examTag.
            if (r.TryGetProperty("deviceId", out var od) && od.GetString() != deviceId)
                return advUrl;
            if (!r.TryGetProperty("exam", out var oe) || oe.GetString() != examTag)
                return advUrl;
            // Example: code ABCD-2345 gives baseUrl + "#code=ABCD-2345". Escaping leaves the
            // letters, digits and hyphen unchanged.
            return baseUrl + "#code=" + Uri.EscapeDataString(code);
        }
        catch { return advUrl; }
    }

    // رموز فصول الصف الثاني
    public static readonly IReadOnlySet<string> QualifyClasses =
        new HashSet<string> { "69G2Q4", "92RN3Z", "8SW8CR" };

    /// <summary>
    /// Written as the exam field of every code this generator creates, and required by
    /// ExistingQualifyCodeAsync before a code is reused.
    /// </summary>
    public const string QualifyTag = "g1";

    /// <summary>
    /// Delegates to FirebaseService so every path here is built on the same database root.
    /// </summary>
    private static string BaseUrl => FirebaseService.BaseUrl;

    // أحرف بلا لبس (بلا 0/O/1/I): الكود يُقرأ ويُطبع يدوياً
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// يضمن لكل طالب في الفصل: إن كان عنده كود الصف الثاني من قبل يُعاد
    /// كما هو حتى لا يتغير، وإلا يولد ويحفظ. المسجّل لامتحان آخر يُعاد
    /// في قائمة منفصلة.
    /// </summary>
    public async Task<(List<(string Name, string Code, bool New)> Rows, int Failed, List<string> OtherClass)>
        GenerateQualifyCodesAsync(string classCode)
    {
        var rows = new List<(string, string, bool)>();
        var otherClass = new List<string>();
        int failed = 0;
        // This fetch is outside any try, so a network or HTTP failure for the member list
        // propagates to the caller, while per-member failures are only counted.
        var mRaw = await _http.GetStringAsync($"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/members.json");
        // A class with no members node yields empty rows, zero failures and an empty other-class
        // list.
        if (mRaw == "null") return (rows, 0, otherClass);
        using var members = JsonDocument.Parse(mRaw);
        // Each property key is taken as a device id, and its value may be an object carrying the
        // student's name.
        foreach (var m in members.RootElement.EnumerateObject())
        {
            var dev = m.Name;
            // Falls back to the default student label when the member value is not an object or
            // its name is missing or not a string.
            var name = m.Value.ValueKind == JsonValueKind.Object
                       && m.Value.TryGetProperty("name", out var nEl)
                       && nEl.ValueKind == JsonValueKind.String ? nEl.GetString() ?? "طالب" : "طالب";
            try
            {
                // The check has three outcomes: a reusable code is listed as not new, a device
                // tied up elsewhere goes to otherClass, and anything else gets a fresh code.
                var (existing, otherExam) = await ExistingQualifyCodeAsync(dev, classCode);
                if (existing != null) { rows.Add((name, existing, false)); continue; }
                // مسجّل مسبقاً لامتحان آخر (أو رمزه مُستخدم) → لا يُمنح رمزاً
                // خارج صفّه؛ يُسجَّل في قائمة «مسجلون قبل الفصل» بدلاً من ذلك
                if (otherExam) { otherClass.Add(name); continue; }

                // Throws after eight taken draws; the catch below then counts this member as
                // failed.
                var code = await FreshCodeAsync();
                var rec = new Dictionary<string, object?>
                {
                    ["deviceId"] = dev, ["name"] = name,
                    ["classCode"] = classCode, ["used"] = false,
                    ["exam"] = QualifyTag
                };
                // The code record is written before the device index. If this PUT throws, the
                // index is never pointed at a record that was not stored. The path is not escaped
                // because codes use only alphanumerics and a hyphen.
                await PutJsonAsync($"exam_codes/{code}", rec);
                // Overwrites any earlier index entry for this device, e.g. an unused code for a
                // different exam, so the device now resolves to the new code.
                await PutJsonAsync(
                    $"exam_codes_by_device/{Uri.EscapeDataString(dev)}", code);
                rows.Add((name, code, true));
            }
            catch { failed++; }
        }
        // Rows follow the order in which the members object enumerates, with the reused codes and
        // new codes interleaved.
        return (rows, failed, otherClass);
    }

    /// <summary>(رمز موجود للطالب في هذا الفصل، مسجل_قبل_الفصل).</summary>
    private async Task<(string? Code, bool OtherExam)> ExistingQualifyCodeAsync(
        string deviceId, string classCode)
    {
        // Unlike the student-side readers, this method has no catch. Request or parse errors reach
        // the per-member catch in GenerateQualifyCodesAsync.
        var pRaw = await _http.GetStringAsync(
            $"{BaseUrl}/exam_codes_by_device/{Uri.EscapeDataString(deviceId)}.json");
        if (pRaw == "null") return (null, false);
        var code = JsonSerializer.Deserialize<string>(pRaw);
        if (string.IsNullOrEmpty(code)) return (null, false);
        var rRaw = await _http.GetStringAsync($"{BaseUrl}/exam_codes/{Uri.EscapeDataString(code)}.json");
        if (rRaw == "null") return (null, false);
        using var rec = JsonDocument.Parse(rRaw);
        var r = rec.RootElement;
        // Each of the three tests treats a missing property as false, so a record lacking deviceId
        // is never counted as this device's.
        bool mine = r.TryGetProperty("deviceId", out var od) && od.GetString() == deviceId;
        bool thisExam = r.TryGetProperty("exam", out var oe) && oe.GetString() == QualifyTag;
        bool thisClass = r.TryGetProperty("classCode", out var oc) && oc.GetString() == classCode;
        // A code is reused only when device, the g1 tag and this class all match.
        if (mine && thisExam && thisClass) return (code, false);
        bool used = r.TryGetProperty("used", out var ou) && ou.ValueKind == JsonValueKind.True;
        // Otherwise OtherExam is set only for this device's own record that is either a g1 code of
        // another class or a used code of any exam. Example: an unused code tagged for another
        // exam yields (null, false), so a new g1 code is minted.
        return (null, mine && (thisExam || used));
    }

    /// <summary>
    /// Draws up to eight random codes and returns the first whose record node is absent.
    /// </summary>
    private async Task<string> FreshCodeAsync()
    {
        for (int attempt = 0; attempt < 8; attempt++)
        {
            var chars = new char[8];
            for (int i = 0; i < 8; i++)
                chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
            // Formats as two groups of four joined by a hyphen, e.g. ABCD-2345.
            var code = new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
            var raw = await _http.GetStringAsync($"{BaseUrl}/exam_codes/{code}.json");
            if (raw == "null") return code;
        }
        // Reached only when all eight candidates already had records.
        throw new InvalidOperationException("no free code");
    }

    /// <summary>
    /// PUT replaces whatever is stored at path with the JSON of value, e.g. a plain string for the
    /// device index or an object for a code record.
    /// </summary>
    private async Task PutJsonAsync(string path, object? value)
    {
        using var body = new StringContent(
            JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
        var resp = await _http.PutAsync($"{BaseUrl}/{path}.json", body);
        // A non-success status throws, which makes GenerateQualifyCodesAsync count the member as
        // failed.
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// حالة البوّابة قبل البرنامج: هل الامتحان مفروض ولماذا (لا كود /
    /// لم يؤدِّ / نجح). أي خطأ يعني الإباحة بدلاً من القفل.
    /// </summary>
    public class GateStatus
    {
        /// <summary>
        /// Set only when the config's gate field is JSON true; every other flag stays at its
        /// default until then.
        /// </summary>
        public bool GateEnabled;
        /// <summary>إعلام لا قفل: الامتحان قائم لكن لا يوقف البرنامج.</summary>
        public bool WarnOnly;
        public bool HasCode;
        public bool TookExam;
        public int Score;
        /// <summary>
        /// Default pass mark, replaced by an integer passMark from the config when present.
        /// </summary>
        public int PassMark = 5;
        /// <summary>
        /// Computed as Score &gt;= PassMark once a matching result exists, and false otherwise.
        /// </summary>
        public bool Passed;
    }

    /// <summary>
    /// Fills GateStatus step by step, so each early return leaves the later flags false. Any
    /// exception returns a fresh status with GateEnabled false, which opens the gate rather than
    /// locking it.
    /// </summary>
    public async Task<GateStatus> GetGateStatusAsync()
    {
        var gate = new GateStatus();
        try
        {
            var cfgRaw = await _http.GetStringAsync($"{BaseUrl}/exam_config/current.json");
            if (cfgRaw == "null") return gate;
            using var cfgDoc = JsonDocument.Parse(cfgRaw);
            var c = cfgDoc.RootElement;
            // Only the boolean true enables the gate; a string "true", a number or a missing field
            // leaves it off.
            if (!c.TryGetProperty("gate", out var og) || og.ValueKind != JsonValueKind.True)
                return gate;
            gate.GateEnabled = true;
            // A non-integer passMark makes GetInt32 throw, as does a non-string gateMode in
            // GetString below. Either lands in the catch and disables the gate entirely.
            if (c.TryGetProperty("passMark", out var pm) && pm.ValueKind == JsonValueKind.Number)
                gate.PassMark = pm.GetInt32();
            // إعلام لا قفل
            if (c.TryGetProperty("gateMode", out var gm) && gm.GetString() == "warn")
                gate.WarnOnly = true;

            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var pRaw = await _http.GetStringAsync(
                $"{BaseUrl}/exam_codes_by_device/{Uri.EscapeDataString(deviceId)}.json");
            if (pRaw == "null") return gate;
            var code = JsonSerializer.Deserialize<string>(pRaw);
            if (string.IsNullOrEmpty(code)) return gate;
            // HasCode is set as soon as the index holds a non-empty code, before the code record
            // or result is checked.
            gate.HasCode = true;

            // Results here are keyed by code, unlike GetMyStatusAsync, which reads results keyed
            // by device.
            var rRaw = await _http.GetStringAsync(
                $"{BaseUrl}/exam_results/{Uri.EscapeDataString(code)}.json");
            if (rRaw == "null") return gate;
            using var resDoc = JsonDocument.Parse(rRaw);
            var r = resDoc.RootElement;
            // A result without a matching deviceId counts as not taken, so TookExam, Score and
            // Passed stay false.
            if (!r.TryGetProperty("deviceId", out var od) || od.GetString() != deviceId)
                return gate;
            gate.TookExam = true;
            if (r.TryGetProperty("score", out var os) && os.ValueKind == JsonValueKind.Number)
                gate.Score = os.GetInt32();
            // Example: score 4 with passMark 5 gives Passed false. A result without a numeric
            // score keeps Score at 0.
            gate.Passed = gate.Score >= gate.PassMark;
            return gate;
        }
        catch { return new GateStatus(); }
    }

    // ======================= بانر الامتحان على الواجهة =======================

    /// <summary>
    /// حالة بانر الامتحان حسب exam_config/current/banner.
    /// يرجع null لو البانر غير فعّال. عند انتهاء مهلة القبول يبقى البانر
    /// بوضع "ended" فقط إن كان للطالب نتيجة، وإلا يرجع null ويختفي.
    /// </summary>
    public async Task<ExamBannerInfo?> GetBannerAsync()
    {
        // The device id is read outside the try, so a failure there propagates instead of hiding
        // the banner.
        var deviceId = FirebaseService.GetOrCreateDeviceId();
        Task<string>? codeTask = null;
        try
        {
            // طلب رمز الجهاز يبدأ بالتوازي مع جلب إعداد البانر
            codeTask = _http.GetStringAsync(
                $"{BaseUrl}/exam_codes_by_device/{Uri.EscapeDataString(deviceId)}.json");
            var cfgRaw = await _http.GetStringAsync(
                $"{BaseUrl}/exam_config/current/banner.json");
            // Every early return hands the already-started code request to Swallow so that its
            // possible failure is observed.
            if (cfgRaw == "null") { Swallow(codeTask); return null; }
            using var doc = JsonDocument.Parse(cfgRaw);
            var c = doc.RootElement;
            if (c.ValueKind != JsonValueKind.Object)
            { Swallow(codeTask); return null; }
            if (!c.TryGetProperty("active", out var act) || act.ValueKind != JsonValueKind.True)
            { Swallow(codeTask); return null; }

            var info = new ExamBannerInfo();
            if (c.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String)
                info.Title = t.GetString() ?? info.Title;
            if (c.TryGetProperty("sub", out var s) && s.ValueKind == JsonValueKind.String)
                info.Sub = s.GetString() ?? "";
            if (c.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String)
                info.Action = a.GetString() ?? info.Action;
            if (c.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                info.Url = u.GetString() ?? info.Url;
            if (c.TryGetProperty("examTag", out var tag) && tag.ValueKind == JsonValueKind.String)
                info.ExamTag = tag.GetString();
            if (c.TryGetProperty("startAt", out var sa) && sa.ValueKind == JsonValueKind.Number)
                info.StartAt = sa.GetInt64();
            if (c.TryGetProperty("endAt", out var en) && en.ValueKind == JsonValueKind.Number)
                info.EndAt = en.GetInt64();
            // EndAt of 0 means no deadline. Otherwise the banner is ended once the server clock in
            // Unix milliseconds passes EndAt, e.g. now 1000 with EndAt 999 gives Ended true.
            info.Ended = info.EndAt > 0
                         && new DateTimeOffset(ServerClock.UtcNow, TimeSpan.Zero).ToUnixTimeMilliseconds() > info.EndAt;
            info.Active = true;

            // Awaits the parallel code request and may set Code, Used and Score; errors inside it
            // are ignored rather than hiding the banner.
            await AttachDeviceCodeAsync(info, codeTask, deviceId);

            // انتهت المهلة: يبقى البانر بوضع الإغلاق فقط إن كان الطالب قد
            // قدّم (له نتيجة) ليرى التقدير أعلى الواجهة؛ غير المقدّم → null
            if (info.Ended && !info.Score.HasValue) return null;
            // Reached when the banner is still open, or when it has ended but the student has a
            // score to show.
            return info;
        }
        catch
        {
            // طلب رمز الجهاز يبقى بلا قارئ حينها
            if (codeTask != null) Swallow(codeTask);
            // Any failure in reading or parsing the banner config hides the banner.
            return null;
        }
    }

    /// <summary>
    /// Attaches a continuation that runs only when the task faults; reading its Exception marks the
    /// fault as observed, so it is not reported as unobserved.
    /// </summary>
    private static void Swallow(Task task)
    {
        _ = task.ContinueWith(t => { _ = t.Exception; },
            TaskContinuationOptions.NotOnRanToCompletion
            | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously);
    }

    /// <summary>
    /// يربط البانر بكود الجهاز (رابط الامتحان برمزه) ويجلب النتيجة لو
    /// الكود مستخدم. يقبل فقط رمز هذا الجهاز وامتحان هذا البانر؛ أي خطأ
    /// يُتجاهل.
    /// </summary>
    private async Task AttachDeviceCodeAsync(ExamBannerInfo info, Task<string> codeTask,
        string deviceId)
    {
        try
        {
            // Awaiting rethrows a failed index request, and the empty catch below turns that into
            // leaving the banner without a code.
            var pRaw = await codeTask;
            if (pRaw == "null") return;
            var code = JsonSerializer.Deserialize<string>(pRaw);
            if (string.IsNullOrEmpty(code)) return;

            var rRaw = await _http.GetStringAsync(
                $"{BaseUrl}/exam_codes/{Uri.EscapeDataString(code)}.json");
            if (rRaw == "null") return;
            using var rec = JsonDocument.Parse(rRaw);
            var r = rec.RootElement;
            // As in BuildStudyUrlAsync, a record with no deviceId is accepted and only a different
            // device is rejected.
            if (r.TryGetProperty("deviceId", out var od) && od.GetString() != deviceId)
                return; // الرمز لجهاز آخر
            // امتحان مختلف عن البانر الحالي: لا تربط الرمز ولا نتيجته
            if (!string.IsNullOrEmpty(info.ExamTag)
                && (!r.TryGetProperty("exam", out var oe) || oe.GetString() != info.ExamTag))
                return;

            // Reached only when the banner has no ExamTag or the record's exam matches it; with no
            // tag, any code of this device is linked.
            info.Code = code;
            info.Used = r.TryGetProperty("used", out var ou)
                        && ou.ValueKind == JsonValueKind.True;
            // An unused code gets no result lookup, so Score stays null.
            if (!info.Used) return;

            var res = await _http.GetStringAsync(
                $"{BaseUrl}/exam_results/{Uri.EscapeDataString(code)}.json");
            if (res == "null") return;
            using var resDoc = JsonDocument.Parse(res);
            // A result whose score is missing or not a number leaves Score null.
            if (resDoc.RootElement.TryGetProperty("score", out var os)
                && os.ValueKind == JsonValueKind.Number)
                info.Score = os.GetInt32();
        }
        catch { }
    }

    /// <summary>
    /// حالة بانر الامتحان المعروض: الأساسيات من Firebase نفسه
    /// (exam_config/current/banner) وربط الرمز بالجهاز اختياري (GetBannerAsync).
    /// </summary>
    public class ExamBannerInfo
    {
        public bool Active;
        /// <summary>
        /// Defaults are used whenever the banner config lacks a field or gives it as a non-string
        /// value.
        /// </summary>
        public string Title = "📝 امتحان نظري متاح";
        public string Sub = "";
        public string Action = "ادخل ←";
        public string Url = ExamUrl;
        public long StartAt;
        public long EndAt;
        /// <summary>وسم الامتحان؛ الربط يقبل رمز امتحان مطابق.</summary>
        public string? ExamTag;
        /// <summary>ملء مسبق: الرابط مع #code= الخاص بهذا الجهاز (إن وُجد).</summary>
        public string? Code;
        public bool Used;
        public int? Score;
        /// <summary>انتهت مهلة القبول.</summary>
        public bool Ended;

        /// <summary>
        /// Example: Code ABCD-2345 gives Url + "#code=ABCD-2345"; with a null or empty Code the
        /// plain Url is returned.
        /// </summary>
        public string LinkWithCode =>
            string.IsNullOrEmpty(Code) ? Url : Url + "#code=" + Uri.EscapeDataString(Code);
    }

    // ========================== أرشيف الامتحانات ==========================

    /// <summary>بند في أرشيف الامتحانات: امتحان أُغلق.</summary>
    public class ArchivedExam
    {
        public string Id = "";
        public string Title = "";
        public string Url = "";
        /// <summary>
        /// 0 when the entry has no numeric closedAt, which sorts it after every dated entry.
        /// </summary>
        public long ClosedAt;
    }

    /// <summary>
    /// أرشيف الامتحانات المغلقة (exam_config/current/archive)، الأحدث أولاً.
    /// </summary>
    public async Task<List<ArchivedExam>> GetArchiveAsync()
    {
        var list = new List<ArchivedExam>();
        try
        {
            var raw = await _http.GetStringAsync(
                $"{BaseUrl}/exam_config/current/archive.json");
            if (raw == "null") return list;
            using var doc = JsonDocument.Parse(raw);
            // A root that is not an object, such as an array or scalar, yields an empty archive.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return list;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var v = p.Value;
                // Entries that are not objects are skipped, while their siblings are still listed.
                if (v.ValueKind != JsonValueKind.Object) continue;
                // The entry key serves as Id and as the title fallback; a missing url falls back
                // to ExamUrl.
                list.Add(new ArchivedExam
                {
                    Id = p.Name,
                    Title = v.TryGetProperty("title", out var ti)
                            && ti.ValueKind == JsonValueKind.String
                        ? ti.GetString() ?? p.Name : p.Name,
                    Url = v.TryGetProperty("url", out var ou)
                            && ou.ValueKind == JsonValueKind.String
                        ? ou.GetString() ?? ExamUrl : ExamUrl,
                    ClosedAt = v.TryGetProperty("closedAt", out var ca)
                               && ca.ValueKind == JsonValueKind.Number
                        ? ca.GetInt64() : 0
                });
            }
            // Sorts by ClosedAt descending, newest first; undated entries with 0 come last.
            list.Sort((x, y) => y.ClosedAt.CompareTo(x.ClosedAt));
        }
        catch { }
        // On an error partway through, the entries read so far are returned unsorted.
        return list;
    }

    public class ExamStatus
    {
        public bool Active;
        public bool HasCode;
        public string? Code;
        public bool Used;   // رمز الطالب مُستخدم (قدّم الامتحان)
        public int? Score;  // النتيجة لو موجودة فعلاً
    }

    /// <summary>
    /// يفحص حالة الامتحان لهذا الجهاز. يرجع null لو تعذر الوصول.
    /// الامتحان غير مفعّل → Active=false فقط؛ النتيجة تُقرأ من
    /// exam_results_by_device إن كان الرمز مستخدماً.
    /// </summary>
    public async Task<ExamStatus?> GetMyStatusAsync()
    {
        try
        {
            // This reader checks the config's active field, not the gate field used by
            // GetGateStatusAsync.
            var cfgRaw = await _http.GetStringAsync($"{BaseUrl}/exam_config/current.json");
            bool configActive = false;
            if (cfgRaw != "null")
            {
                using var doc = JsonDocument.Parse(cfgRaw);
                if (doc.RootElement.TryGetProperty("active", out var act)
                    && act.ValueKind == JsonValueKind.True)
                    configActive = true;
            }
            // When the exam is inactive, only Active=false is returned and no device data is read.
            if (!configActive)
                return new ExamStatus { Active = false };

            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var pRaw = await _http.GetStringAsync(
                $"{BaseUrl}/exam_codes_by_device/{Uri.EscapeDataString(deviceId)}.json");
            if (pRaw == "null")
                return new ExamStatus { Active = configActive, HasCode = false };
            var code = JsonSerializer.Deserialize<string>(pRaw);
            if (string.IsNullOrEmpty(code))
                return new ExamStatus { Active = configActive, HasCode = false };

            bool used = false;
            var rRaw = await _http.GetStringAsync(
                $"{BaseUrl}/exam_codes/{Uri.EscapeDataString(code)}.json");
            // A missing code record leaves used false while HasCode is still reported true.
            if (rRaw != "null")
            {
                using var rec = JsonDocument.Parse(rRaw);
                if (rec.RootElement.TryGetProperty("used", out var ou)
                    && ou.ValueKind == JsonValueKind.True)
                    used = true;
            }

            int? score = null;
            // The score comes from exam_results_by_device, keyed by device id, not from
            // exam_results keyed by code as in the gate and banner paths.
            if (used)
            {
                // النتيجة المفهرسة بالجهاز؛ تعذّر قراءتها لا يُلغي الحالة
                try
                {
                    var rdRaw = await _http.GetStringAsync(
                        $"{BaseUrl}/exam_results_by_device/{Uri.EscapeDataString(deviceId)}.json");
                    if (rdRaw != "null")
                    {
                        using var resDoc = JsonDocument.Parse(rdRaw);
                        // A non-numeric score makes GetInt32 throw; the inner catch keeps the
                        // status and leaves Score null.
                        if (resDoc.RootElement.TryGetProperty("score", out var os))
                            score = os.GetInt32();
                    }
                }
                catch { }
            }

            // A null return from the outer catch means unreachable, which differs from the
            // inactive status with Active false.
            return new ExamStatus { Active = true, HasCode = true, Code = code, Used = used, Score = score };
        }
        catch { return null; }
    }
}
