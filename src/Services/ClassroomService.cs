/*
 * Keeps a device's classroom role and data in step between local Preferences and a Firebase
 * Realtime Database, reached through its REST paths, using one shared instance. A teacher first
 * turns on a local teacher flag with a code. The teacher can then create classes with
 * six-character join codes and manage deadlines, ratings, blocks, warnings, assigned challenges
 * and reports under classrooms/{code}. A student joins with a code and a name; from then on,
 * results, attempts, heroes and sealed solutions are written under the student's device id in that
 * class. Network failures are caught and turned into false, null, empty collections or the last
 * cached copy, so callers read those values as "unknown" or "offline". Result uploads go through a
 * pending queue kept in Preferences, so a failed upload is retried by a later SubmitResultAsync or
 * FlushPendingAsync.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Storage;
using CylaRex.Models;

namespace CylaRex.Services;

/// <summary>
/// نظام فصول الطلبة 🎓
///  • المعلم يفعّل وضعه بكود (teacher_codes) → له قائمة فصول
///  • كل فصل له كود انضمام (6 حروف) يوزَّع على الطلبة
///  • الطالب: كود الفصل + اسمه → تُحفظ نتائجه في classrooms/{code}/results/{deviceId}
///  • العمليات تفشل بصمت عند انقطاع الإنترنت
/// </summary>
public class ClassroomService
{
    /// <summary>
    /// Shared instance. The in-memory class key cache and the single HttpClient are reused through
    /// it across all calls.
    /// </summary>
    public static ClassroomService Instance { get; } = new();
    /// <summary>
    /// Every request in this class goes through this client and its FirebaseAuthHandler. The
    /// 12-second timeout is raised as an exception, and each method's catch turns it into that
    /// method's offline result, so a slow network behaves like no network.
    /// </summary>
    private readonly HttpClient _http = new(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(12) };
    // المفتاح العام لكل فصل (من solution_key/pk) — ذاكرة مؤقتة
    private readonly Dictionary<string, string> _classKeys = new();

    /// <summary>
    /// Every path below is appended to this root and ends in ".json", the form the database's REST
    /// interface uses. A missing node comes back as the literal body null, which the methods
    /// compare against.
    /// </summary>
    private static string BaseUrl => FirebaseService.DatabaseUrl;
    // أبجدية الكود: حروف كبيرة وأرقام — بدون أحرف ملتبسة (O/0/I/1/L)
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    // ── الهوية المحلية ──
    public bool IsTeacher => Preferences.Get("class_teacher", false);
    /// <summary>
    /// An empty preference is mapped to null, so null means "not joined to a class".
    /// LeaveClassAsync removes the key, which gives the same null.
    /// </summary>
    public string? JoinedClassCode
    {
        get { var c = Preferences.Get("class_joined_code", ""); return string.IsNullOrEmpty(c) ? null : c; }
    }
    /// <summary>
    /// JoinClassAsync writes this together with the code and the student name. LeaveClassAsync
    /// clears this one but keeps the student name.
    /// </summary>
    public string JoinedClassName => Preferences.Get("class_joined_name", "");
    /// <summary>
    /// UpdateStudentNameAsync also sets this on its own, and EnsureNameSyncedAsync pushes it to the
    /// member node when the cloud name differs.
    /// </summary>
    public string StudentName => Preferences.Get("class_student_name", "");

    /// <summary>بيانات فصل كما تُخزَّن في classrooms/{code}/info</summary>
    public class ClassroomInfo
    {
        public string Name { get; set; } = "";
        public string TeacherId { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }

    /// <summary>فصل أنشأه المعلم على هذا الجهاز</summary>
    public class MyClass
    {
        /// <summary>
        /// Archived only filters the class out of GetActiveClasses; the class stays in the stored
        /// list and in the database. Level holds the SkillLevels id string, which TeacherOwnLevel
        /// parses back.
        /// </summary>
        public bool Archived { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Level { get; set; } = "";
    }

    /// <summary>
    /// The stored JSON is deserialized on every call, so each caller gets its own copy, and changes
    /// persist only when passed to SaveMyClasses. A missing key reads as "[]", and unreadable JSON
    /// also gives an empty list instead of throwing.
    /// </summary>
    public List<MyClass> GetMyClasses()
    {
        try { return JsonSerializer.Deserialize<List<MyClass>>(Preferences.Get("class_my_classes", "[]")) ?? new(); }
        catch { return new(); }
    }
    /// <summary>
    /// Replaces the whole stored list in one write. This is why every caller loads the full list,
    /// changes it and passes all of it back.
    /// </summary>
    private static void SaveMyClasses(List<MyClass> list) =>
        Preferences.Set("class_my_classes", JsonSerializer.Serialize(list));

    // الفصول النشطة (غير المؤرشفة)
    public List<MyClass> GetActiveClasses() => GetMyClasses().Where(c => !c.Archived).ToList();
    /// <summary>
    /// Both views filter the same stored list on Archived, so each class appears in exactly one of
    /// them.
    /// </summary>
    public List<MyClass> GetArchivedClasses() => GetMyClasses().Where(c => c.Archived).ToList();

    /// <summary>أرشفة/إلغاء أرشفة فصل (المعلم). يرجع true عند التغيير</summary>
    public bool SetClassArchived(string code, bool archived)
    {
        var list = GetMyClasses();
        // Codes are compared ignoring case, so "abc234" finds a class saved as "ABC234".
        var c = list.FirstOrDefault(x => string.Equals(x.Code, code, System.StringComparison.OrdinalIgnoreCase));
        // An unknown code and an unchanged flag both return false without writing, so the caller
        // cannot tell these two cases apart.
        if (c == null || c.Archived == archived) return false;
        c.Archived = archived;
        // Archiving is stored locally only; nothing is sent to the database, so the class stays
        // reachable for students.
        SaveMyClasses(list);
        return true;
    }

    // ── وضع المعلم ──
    public async Task<(bool ok, string msg)> ActivateTeacherAsync(string code)
    {
        // The code is normalized before lookup, so " abc " and "ABC" hit the same teacher_codes
        // key. Whitespace-only input becomes empty and is refused before any request.
        var c = code.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(c)) return (false, "الرجاء إدخال كود المعلم");
        try
        {
            var n = BaseUrl + "/teacher_codes/" + Uri.EscapeDataString(c) + ".json";
            // GetStringAsync throws on a non-success status or a timeout. Both reach the catch and
            // are reported as a connection problem, not as a wrong code.
            var raw = await _http.GetStringAsync(n);
            if (raw == "null") return (false, "كود المعلم غير صحيح");
            using var doc = JsonDocument.Parse(raw);
            // An absent "active" field counts as active; only an explicit false blocks activation.
            if (doc.RootElement.TryGetProperty("active", out var a) && !a.GetBoolean()) return (false, "هذا الكود موقوف");
            // Expiry is checked only when it is present and parses as a date; an unparseable
            // expiry is ignored and the code is accepted. A parsed expiry earlier than the current
            // UTC time returns the expired message.
            if (doc.RootElement.TryGetProperty("expiry", out var ex) && DateTime.TryParse(ex.GetString(), out var d) && d < DateTime.UtcNow)
                return (false, "انتهت صلاحية هذا الكود");
            // Only the local teacher flag is stored, not the code itself, so later checks rely on
            // IsTeacher alone.
            Preferences.Set("class_teacher", true);
            return (true, "تم تفعيل وضع المعلم 🎓");
        }
        catch { return (false, "تعذّر الاتصال. تحقق من الإنترنت وأعد المحاولة"); }
    }

    // ── إنشاء فصل (المعلم) ──
    private static string GenerateJoinCode()
    {
        // Each of the six characters is drawn independently from the 31-symbol alphabet, which
        // gives 31^6 = 887,503,681 possible codes. Uniqueness is not decided here; both callers
        // check the database and retry.
        var rnd = Random.Shared;
        var sb = new StringBuilder(6);
        for (int i = 0; i < 6; i++) sb.Append(CodeAlphabet[rnd.Next(CodeAlphabet.Length)]);
        return sb.ToString();
    }
    public async Task<(bool ok, string msg)> CreateClassAsync(string className, SkillLevel level)
    {
        className = className.Trim();
        // Length is measured after trimming, so a one-character name with padding is refused.
        if (className.Length < 2) return (false, "اكتب اسماً للفصل (حرفين على الأقل)");
        // This check comes after the name check, so a bad name reports the name error first, even
        // for a non-teacher.
        if (!IsTeacher) return (false, "فعّل كود المعلم أولاً");
        try
        {
            // Up to five fresh codes are tried, and a code whose info node already exists is
            // skipped. The method gives up with the unique-code message only after five collisions
            // in a row.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                var code = GenerateJoinCode();
                var url = BaseUrl + "/classrooms/" + code + "/info.json";
                var exists = await _http.GetStringAsync(url);
                // Any body other than the literal null means the code is already taken.
                if (exists != "null") continue;
                // The level is stored as the SkillLevels id string. JoinClassAsync copies it into
                // class_level, and RefreshMyLevelAsync reads it from the level leaf.
                var info = JsonSerializer.Serialize(new
                {
                    name = className,
                    level = SkillLevels.Id(level),
                    teacherId = FirebaseService.GetOrCreateDeviceId(),
                    createdAt = DateTime.UtcNow.ToString("O")
                });
                // PUT writes the whole info node at the new code. A failed status ends the method
                // at once instead of trying another code.
                var resp = await _http.PutAsync(url, new StringContent(info, Encoding.UTF8, "application/json"));
                if (!resp.IsSuccessStatusCode) return (false, "تعذّر إنشاء الفصل. أعد المحاولة");
                // The class is added to the local list only after the cloud write succeeds, so a
                // failed write leaves the list unchanged.
                var list = GetMyClasses();
                list.Add(new MyClass { Code = code, Name = className, Level = SkillLevels.Id(level) });
                SaveMyClasses(list);
                // On success the second element is the new join code itself, not a message.
                return (true, code);
            }
            return (false, "تعذّر توليد كود فريد. أعد المحاولة");
        }
        catch { return (false, "تعذّر الاتصال. تحقق من الإنترنت وأعد المحاولة"); }
    }

    // مستوى الفصل المنضم إليه هو المصدر، وإلا مستوى أحد فصول المعلم
    public SkillLevel? MyLevel => SkillLevels.Parse(Preferences.Get("class_level", "")) ?? TeacherOwnLevel;

    // مستوى أول فصل نشط للمعلم له مستوى صالح
    private SkillLevel? TeacherOwnLevel => IsTeacher
        ? GetActiveClasses().Select(c => SkillLevels.Parse(c.Level)).FirstOrDefault(l => l != null) : null;

    /// <summary>يجلب مستوى فصل الطالب من السحابة ويحدّث التخزين — يكتشف تغيير المعلم للمستوى</summary>
    public async Task RefreshMyLevelAsync()
    {
        var code = JoinedClassCode;
        // A device that never joined returns at once, with no request.
        if (string.IsNullOrEmpty(code)) return;
        try
        {
            // Only the level leaf is read, so a change made through SetClassLevelAsync reaches the
            // student on the next refresh.
            var raw = await _http.GetStringAsync(BaseUrl + "/classrooms/" + Uri.EscapeDataString(code) + "/info/level.json");
            var level = JsonSerializer.Deserialize<string>(raw);   // null إذا لم تكن القيمة موجودة
            // A missing or blank level leaves the stored value as it was. For example, a class
            // whose level leaf was deleted keeps the level saved at join time.
            if (!string.IsNullOrWhiteSpace(level)) Preferences.Set("class_level", level);
        }
        catch { /* بلا إنترنت أو فصل محذوف — يبقى المستوى المخزّن */ }
    }

    /// <summary>يغيّر مستوى فصل في السحابة (المعلم)</summary>
    public async Task<bool> SetClassLevelAsync(string code, SkillLevel level)
    {
        try
        {
            // The id is wrapped in quotes by hand so the body is a JSON string, the same form
            // JoinClassAsync and RefreshMyLevelAsync read back as a string.
            var resp = await _http.PutAsync(BaseUrl + "/classrooms/" + Uri.EscapeDataString(code) + "/info/level.json",
                new StringContent("\"" + SkillLevels.Id(level) + "\"", Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode) return false;
            var mine = GetMyClasses();
            // This lookup compares codes exactly, case included, unlike SetClassArchived. The
            // local Level is updated only on an exact match, and the cloud write has already
            // happened either way.
            var m = mine.FirstOrDefault(c => c.Code == code);
            if (m != null) { m.Level = SkillLevels.Id(level); SaveMyClasses(mine); }
            return true;
        }
        catch { return false; }
    }

    /// <summary>بصمة بناء التطبيق — تظهر عند المعلم ليعرف طلابه الذين تأخّر تحديثهم</summary>
    public async Task ReportMyBuildAsync()
    {
        if (IsTeacher || JoinedClassCode == null) return;   // الإبلاغ للطلبة فقط
        var build = TournamentService.AppBuild;
        // A build number of zero or less is not reported; GetClassReportAsync reads a missing b as
        // 0.
        if (build <= 0) return;
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(JoinedClassCode)}/members/{Uri.EscapeDataString(FirebaseService.GetOrCreateDeviceId())}";
            var raw = await _http.GetStringAsync(url + ".json");
            // The member node must already exist. This method only updates it and does not create
            // membership, so a student removed by the teacher is not re-added here.
            if (raw == "null") return;   // لا عضوية ⇒ لا كتابة
            using var doc = JsonDocument.Parse(raw);
            // A member value that is not an object is left untouched.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            // بصمة مطابقة ⇒ لا كتابة
            if (doc.RootElement.TryGetProperty("b", out var bProp)
                && bProp.ValueKind == JsonValueKind.Number && bProp.GetInt32() == build) return;
            // PATCH changes only the b field and keeps name and joinedAt. The read above skips the
            // write when the stored build already matches; for example, stored 42 and current 42
            // cause no request.
            await _http.PatchAsync(url + ".json",
                new StringContent(JsonSerializer.Serialize(new { b = build }), Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    // ── الانضمام (الطالب) ──
    public async Task<(bool ok, string msg)> JoinClassAsync(string joinCode, string studentName)
    {
        var code = joinCode.Trim().ToUpperInvariant();
        studentName = studentName.Trim();
        // Only the trimmed, upper-cased code is used, so lower-case input joins the same class. A
        // code must be exactly six characters before any request is made.
        if (code.Length != 6) return (false, "كود الفصل 6 حروف");
        if (studentName.Length < 2) return (false, "اكتب اسمك (حرفين على الأقل)");
        try
        {
            var n = BaseUrl + "/classrooms/" + Uri.EscapeDataString(code) + "/info.json";
            var raw = await _http.GetStringAsync(n);
            // A missing info node means no class has this code; nothing is written in that case.
            if (raw == "null") return (false, "لا يوجد فصل بهذا الكود");
            // Name and level stay empty when the info node lacks them, and an empty levelId is
            // stored as class_level as it is.
            string className = "", levelId = "";
            using (var doc = JsonDocument.Parse(raw))
            {
                if (doc.RootElement.TryGetProperty("name", out var nm)) className = nm.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("level", out var lv)) levelId = lv.GetString() ?? "";
            }
            // تسجيل العضوية: classrooms/{code}/members/{deviceId}
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var mUrl = $"{BaseUrl}/classrooms/{code}/members/{deviceId}.json";
            var member = JsonSerializer.Serialize(new { name = studentName, joinedAt = DateTime.UtcNow.ToString("O") });
            // PUT replaces any earlier member node for this device in this class. Rejoining
            // therefore resets joinedAt and drops a stored build number b until ReportMyBuildAsync
            // writes it again.
            var mResp = await _http.PutAsync(mUrl, new StringContent(member, Encoding.UTF8, "application/json"));
            // If this write fails, nothing local has changed and the device stays in its previous
            // class.
            if (!mResp.IsSuccessStatusCode) return (false, "تعذّر الانضمام للفصل. أعد المحاولة");
            // عضوية في فصل سابق؟ امسحها
            var oldCode = JoinedClassCode;
            // The old membership is removed only after the new one is written, and only when the
            // code differs, so rejoining the same class skips the delete. Its own catch keeps a
            // failed delete from undoing the join.
            if (!string.IsNullOrEmpty(oldCode) && oldCode != code)
            {
                try { await _http.DeleteAsync($"{BaseUrl}/classrooms/{Uri.EscapeDataString(oldCode)}/members/{Uri.EscapeDataString(deviceId)}.json"); }
                catch { }
            }
            // Local state switches to the new class only after the membership write succeeded.
            // Results, ratings and solutions stored under the old class are not touched.
            Preferences.Set("class_joined_code", code);
            Preferences.Set("class_joined_name", className);
            Preferences.Set("class_student_name", studentName);
            Preferences.Set("class_level", levelId);
            return (true, "انضممت لفصل «" + className + "» 🎉");
        }
        catch { return (false, "تعذّر الاتصال. تحقق من الإنترنت وأعد المحاولة"); }
    }

    /// <summary>نتيجة مزامنة الاسم</summary>
    public enum NameSyncResult { Invalid, NotInClass, Updated, Failed }

    /// <summary>
    /// تغيير الاسم يحدّث كل فصل مسجّل فيه الطالب: العضوية +
    /// الاسم داخل results بكل فصل (وإلا يعود الاسم القديم عند تحديثها).
    /// </summary>
    public async Task<NameSyncResult> UpdateStudentNameAsync(string newName)
    {
        // Null is treated as empty, so a null or one-character name returns Invalid without saving
        // anything.
        newName = (newName ?? "").Trim();
        if (newName.Length < 2) return NameSyncResult.Invalid;
        // The name is saved locally before any network call, so it stays even when every cloud
        // write fails. EnsureNameSyncedAsync can push it later.
        Preferences.Set("class_student_name", newName);

        // Collects the joined class and every code in the teacher's own list, with duplicates
        // ignored regardless of case, so that results this device stored in any of them are
        // renamed.
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (JoinedClassCode is { } cur) codes.Add(cur);
        foreach (var c in GetMyClasses())
            if (!string.IsNullOrEmpty(c.Code)) codes.Add(c.Code);
        // With no joined class and no own classes, nothing is sent and the result is NotInClass,
        // although the local name was already saved.
        if (codes.Count == 0) return NameSyncResult.NotInClass;

        var deviceId = FirebaseService.GetOrCreateDeviceId();
        // anyWritten records a successful membership PATCH; anyFailed records a failed PATCH or an
        // exception for any class.
        bool anyWritten = false, anyFailed = false;
        foreach (var raw in codes)
        {
            try
            {
                var esc = Uri.EscapeDataString(raw);
                var body = new StringContent(JsonSerializer.Serialize(new { name = newName }),
                    Encoding.UTF8, "application/json");
                // العضوية في الفصل المنضم إليه فقط — فصول المعلم لا تُنشأ له فيها عضوية
                if (string.Equals(raw, JoinedClassCode, StringComparison.OrdinalIgnoreCase)
                    && await _http.GetStringAsync($"{BaseUrl}/classrooms/{esc}/members/{deviceId}.json") != "null")   // لا عضوية ⇒ لا كتابة
                {
                    // The member node is patched only for the joined class and only when it
                    // already exists. This creates no membership in the teacher's own classes and
                    // does not re-add a student who was removed.
                    var resp = await _http.PatchAsync(
                        $"{BaseUrl}/classrooms/{esc}/members/{deviceId}.json", body);
                    if (resp.IsSuccessStatusCode) anyWritten = true; else anyFailed = true;
                }
                // Result names are rewritten in every collected class, whether or not a membership
                // was patched. Failures inside are swallowed and do not change the returned
                // status.
                await RestampResultNamesAsync(esc, deviceId, newName);
            }
            catch { anyFailed = true; }
        }
        // Updated needs at least one successful membership PATCH. Otherwise any failure gives
        // Failed, and no failure gives NotInClass. For example, a teacher with two own classes and
        // no joined class gets NotInClass even after the result names were rewritten.
        return anyWritten ? NameSyncResult.Updated
             : anyFailed ? NameSyncResult.Failed
             : NameSyncResult.NotInClass;
    }

    /// <summary>يعيد كتابة الاسم داخل كل نتيجة للطالب في فصل</summary>
    private async Task RestampResultNamesAsync(string escapedCode, string deviceId, string newName)
    {
        try
        {
            // The caller passes the class code already escaped, and the challenge ids are escaped
            // below. All of this device's results in the class are read in one request.
            var url = $"{BaseUrl}/classrooms/{escapedCode}/results/{deviceId}.json";
            var raw = await _http.GetStringAsync(url);
            // A device with no results in the class has nothing to rename.
            if (raw == "null") return;
            using var doc = JsonDocument.Parse(raw);
            foreach (var ch in doc.RootElement.EnumerateObject())
            {
                var challengeUrl = $"{BaseUrl}/classrooms/{escapedCode}/results/" +
                                   $"{deviceId}/{Uri.EscapeDataString(ch.Name)}.json";
                var body = new StringContent(JsonSerializer.Serialize(new { name = newName }),
                    Encoding.UTF8, "application/json");
                // Each challenge node gets a PATCH of name only, so scores, adjustments and
                // history stay. Responses are not checked, and the first exception ends the loop,
                // so later challenges can keep the old name until the next call.
                await _http.PatchAsync(challengeUrl, body);
            }
        }
        catch { }
    }

    /// <summary>
    /// يصحّح اسم العرض إذا اختلف الاسم المخزن محلياً عمّا هو مسجّل في السحابة.
    /// يفشل بصمت عند انقطاع الإنترنت.
    /// </summary>
    public async Task EnsureNameSyncedAsync()
    {
        var code = JoinedClassCode;
        var name = StudentName;
        // Does nothing without a joined class or a stored name of at least two characters.
        if (code == null || name.Length < 2) return;
        try
        {
            var esc = Uri.EscapeDataString(code);
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var url = $"{BaseUrl}/classrooms/{esc}/members/{deviceId}.json";
            var raw = await _http.GetStringAsync(url);
            // No member node means no write, so this method does not recreate a membership.
            if (raw == "null") return;   // لا عضوية ⇒ لا كتابة
            string? cloudName = null;
            using (var doc = JsonDocument.Parse(raw))
                if (doc.RootElement.TryGetProperty("name", out var cn))
                    cloudName = cn.GetString();
            // Uses ordinal string equality. A member node without a name gives null, which differs
            // from the local name and leads to the write.
            if (cloudName == name) return;
            // The anonymous object serializes as {"name": ...}, so the PATCH changes only that
            // field.
            var body = new StringContent(JsonSerializer.Serialize(new { name }), Encoding.UTF8, "application/json");
            await _http.PatchAsync(url, body);
            // Results are rewritten only when the membership name differed, so a matching cloud
            // name costs one read and no writes.
            await RestampResultNamesAsync(esc, deviceId, name);
        }
        catch { }
    }

    /// <summary>ينهي العضوية ويمسح بيانات الفصل المحلية</summary>
    public async Task LeaveClassAsync()
    {
        var code = JoinedClassCode;
        var deviceId = FirebaseService.GetOrCreateDeviceId();
        // Local state is cleared before the network call, so the device leaves the class even
        // offline. The student name is kept for a later join.
        Preferences.Remove("class_joined_code");
        Preferences.Remove("class_joined_name");
        Preferences.Remove("class_level");
        // A device that was not in a class stops here after clearing; no request is sent.
        if (string.IsNullOrEmpty(code)) return;
        try
        {
            var mUrl = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(code)}/members/{Uri.EscapeDataString(deviceId)}.json";
            // Only the member node is deleted; results, heroes and solutions written for this
            // device stay in the class. A failed delete is ignored and leaves the member node in
            // place.
            await _http.DeleteAsync(mUrl);
        }
        catch { }
    }

    /// <summary>يضيف نتيجة إلى طابور الرفع المعلّق — الأحدث لنفس التحدّي يسود</summary>
    private void QueuePending(PendingResult r)
    {
        try
        {
            var list = LoadPending();
            // An older pending entry for the same class and challenge is dropped before adding, so
            // the queue holds at most one entry per pair. For example, two unsent results for
            // challenge c1 in class ABC234 leave only the later one.
            list.RemoveAll(p => p.ClassCode == r.ClassCode && p.ChallengeId == r.ChallengeId);   // الأحدث يسود
            list.Add(r);
            // The whole queue is rewritten as JSON under one preference key on each change.
            Preferences.Set("class_pending_results", JsonSerializer.Serialize(list));
        }
        catch { }
    }
    /// <summary>
    /// يحذف النسخة المعلّقة بعد نجاح رفعها — فقط إن طابقت المحتوى المرفوع
    /// (نتيجة أحدث لنفس التحدّي تبقى معلّقة)
    /// </summary>
    private void RemovePending(string classCode, string challengeId, string json)
    {
        try
        {
            var list = LoadPending();
            int before = list.Count;
            // An entry is removed only when its Json equals, as a string, the text that was
            // uploaded. If a newer result for the same challenge replaced it in the meantime, the
            // newer one stays queued.
            list.RemoveAll(p => p.ClassCode == classCode && p.ChallengeId == challengeId && p.Json == json);
            // The Preferences write is skipped when nothing matched.
            if (list.Count != before)
                Preferences.Set("class_pending_results", JsonSerializer.Serialize(list));
        }
        catch { }
    }
    private List<PendingResult> LoadPending()
    {
        // Missing or unreadable stored JSON gives an empty list, and the next save then overwrites
        // the stored value.
        try { return JsonSerializer.Deserialize<List<PendingResult>>(Preferences.Get("class_pending_results", "[]")) ?? new(); }
        catch { return new(); }
    }
    /// <summary>
    /// يرفع النتائج المعلّقة ويحذف المرفوع فقط — ما فشل رفعه يبقى للمحاولة اللاحقة
    /// </summary>
    public async Task FlushPendingAsync()
    {
        // Works on a snapshot loaded once. Each success reloads and saves the queue through
        // RemovePending, and entries that fail stay queued for the next call.
        var attempts = LoadPending();
        if (attempts.Count == 0) return;
        foreach (var r in attempts)
        {
            // Each entry carries its own class code, so it uploads to the class it was made in
            // even after the student joins another class.
            if (await PutResultAsync(r.ClassCode, r.ChallengeId, r.Json))
                RemovePending(r.ClassCode, r.ChallengeId, r.Json);
        }
    }

    /// <summary>نتيجة طالب محلية معلّقة بانتظار الرفع (مع الفصل الذي صدرت فيه)</summary>
    private class PendingResult
    {
        /// <summary>
        /// Stored with System.Text.Json's default PascalCase names. Json holds the exact payload
        /// string, which lets RemovePending match it.
        /// </summary>
        public string ClassCode { get; set; } = "";
        public string ChallengeId { get; set; } = "";
        public string Json { get; set; } = "";
    }

    // ── النتائج (من التحدّي) ──
    /// <summary>يرفع نتيجة الطالب لفصله المفعّل — تُحفظ أولاً في طابور الرفع وتُحذف منه عند النجاح</summary>
    public async Task SubmitResultAsync(string challengeId, int circuitScore, int builderScore, int stars,
                                        float timeSec, int bonus = 0)
    {
        var classCode = JoinedClassCode;
        // A device outside a class submits nothing and queues nothing.
        if (classCode == null) return;
        // The payload is serialized once, and this same string is queued, uploaded and compared.
        // timeSec is rounded to one decimal; for example, 12.46 becomes 12.5.
        var payload = JsonSerializer.Serialize(new
        {
            name = StudentName,
            circuitScore, builderScore, stars, bonus,
            timeSec = Math.Round((double)timeSec, 1),
            completedAt = FirebaseService.ServerTimestamp
        });
        // Older queued results are flushed first, so they are sent before this one.
        await FlushPendingAsync();
        // The result is queued before the upload, so a failed or interrupted upload still leaves
        // it for a later retry.
        QueuePending(new PendingResult { ClassCode = classCode, ChallengeId = challengeId, Json = payload });
        if (await PutResultAsync(classCode, challengeId, payload))
            RemovePending(classCode, challengeId, payload);
    }

    #region بطاقة الطالب في المتصدر
    /// <summary>
    /// عنصر في متصدر الفصل: الاسم + الشارات + جسد الشخصيّة
    /// </summary>
    public class ClassHero
    {
        /// <summary>
        /// GetHeroesAsync sets DeviceId from the node key under heroes; it is not a field in the
        /// stored object.
        /// </summary>
        public string DeviceId { get; set; } = "";
        public string StudentName { get; set; } = "";
        public string HeroName { get; set; } = "";
        public List<string> Badges { get; set; } = new();
        /// <summary>جسد الشخصيّة المسلسل</summary>
        public string BodyJson { get; set; } = "";
        /// <summary>آخر تعديل له — لفرز المتصدر من الأحدث للأقدم</summary>
        public DateTime? At { get; set; }
    }

    /// <summary>
    /// يرفع شخصيّة الطالب لفصله: {name, heroName, badges, body, at}
    /// </summary>
    public async Task<bool> PublishHeroAsync(string classCode, string heroName,
        List<string> badges, string bodyJson)
    {
        try
        {
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            // Uses the stored student name when it has visible text, otherwise a teacher or a
            // student label chosen by IsTeacher.
            var payload = JsonSerializer.Serialize(new
            {
                name = !string.IsNullOrWhiteSpace(StudentName) ? StudentName
                       : (IsTeacher ? "المعلم 🎓" : "طالب"),
                heroName,
                badges,
                body = bodyJson,
                at = FirebaseService.ServerTimestamp
            });
            // PUT replaces the device's whole hero node, so each device has one hero per class.
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/heroes/{deviceId}.json";
            var resp = await _http.PutAsync(url,
                new StringContent(payload, Encoding.UTF8, "application/json"));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>يجلب كل شخصيّات الفصل المنشورة، الأحدث أولاً</summary>
    public async Task<List<ClassHero>?> GetHeroesAsync(string classCode)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/heroes.json";
            var raw = await _http.GetStringAsync(url);
            var list = new List<ClassHero>();
            // An empty heroes node returns an empty list, while any failure returns null, so
            // callers can tell "no heroes" from "could not load".
            if (raw == "null") return list;
            using var doc = JsonDocument.Parse(raw);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var e = prop.Value;
                var h = new ClassHero { DeviceId = prop.Name };
                // Each field is optional, and missing fields keep their defaults. Badge entries
                // that are null or empty strings are skipped.
                if (e.TryGetProperty("name", out var n)) h.StudentName = n.GetString() ?? "";
                if (e.TryGetProperty("heroName", out var hn)) h.HeroName = hn.GetString() ?? "";
                if (e.TryGetProperty("body", out var bd)) h.BodyJson = bd.GetString() ?? "";
                if (e.TryGetProperty("at", out var at)) h.At = FirebaseService.ParseTimestamp(at);
                if (e.TryGetProperty("badges", out var bg) && bg.ValueKind == JsonValueKind.Array)
                    foreach (var b in bg.EnumerateArray())
                    { var s = b.GetString(); if (!string.IsNullOrEmpty(s)) h.Badges.Add(s); }
                list.Add(h);
            }
            // Heroes with no parsed timestamp sort as DateTime.MinValue and so come last.
            return list.OrderByDescending(x => x.At ?? DateTime.MinValue).ToList();
        }
        catch { return null; }
    }

    public async Task<bool> DeleteHeroAsync(string classCode, string deviceId)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/heroes/{Uri.EscapeDataString(deviceId)}.json";
            // Returns the delete's status; a failure or timeout gives false.
            return (await _http.DeleteAsync(url)).IsSuccessStatusCode;
        }
        catch { return false; }
    }
    #endregion

    #region مواعيد نهائية للتحديات (المعلم)
    /// <summary>يضبط/يحذف موعداً نهائياً لتحدٍّ</summary>
    public async Task<bool> SetDeadlineAsync(string classCode, string challengeId, DateTime? deadlineUtc)
    {
        try
        {
            // challengeId is escaped, so an id with reserved characters maps to a single key.
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/deadlines/{Uri.EscapeDataString(challengeId)}.json";
            HttpResponseMessage resp;
            // A null deadline deletes the node instead of writing a JSON null.
            if (deadlineUtc == null)
                resp = await _http.DeleteAsync(url);
            else
                resp = await _http.PutAsync(url, new StringContent(
                    JsonSerializer.Serialize(deadlineUtc.Value.ToString("O")), Encoding.UTF8, "application/json"));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>يجلب مواعيد التحديات النهائية للفصل — يحفظ نسخة محلية لعمل وضع عدم الاتصال</summary>
    public async Task<Dictionary<string, DateTime>> GetDeadlinesAsync(string classCode)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/deadlines.json";
            var raw = await _http.GetStringAsync(url);
            // The dictionary is cached below even when the node is null, so deleting every
            // deadline online also clears them offline.
            var dict = new Dictionary<string, DateTime>();
            if (raw != "null")
            {
                using var doc = JsonDocument.Parse(raw);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // AssumeUniversal and AdjustToUniversal make a string without an offset count
                    // as UTC and convert a string with an offset to UTC. Unparseable strings are
                    // skipped, while a non-string value makes GetString throw, which sends the
                    // whole call to the cached copy.
                    if (DateTime.TryParse(prop.Value.GetString(), null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d))
                        dict[prop.Name] = d;
                }
            }
            // نسخة محلية للعمل بلا إنترنت
            Preferences.Set("class_deadlines_cache", JsonSerializer.Serialize(
                dict.ToDictionary(k => k.Key, k => k.Value.ToString("O"))));
            return dict;
        }
        catch
        {
            // بلا إنترنت: آخر نسخة محلية
            try
            {
                // The cache holds the last successful read, whatever classCode that read used.
                // Entries whose text no longer parses are dropped.
                var cached = JsonSerializer.Deserialize<Dictionary<string, string>>(Preferences.Get("class_deadlines_cache", "{}")) ?? new();
                return cached.Where(kv => DateTime.TryParse(kv.Value, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out _))
                             .ToDictionary(kv => kv.Key, kv => DateTime.Parse(kv.Value, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal));
            }
            catch { return new(); }
        }
    }

    /// <summary>نص + لون الموعد النهائي بحسب الوقت المتبقي</summary>
    public static (string Text, string Color) DeadlineLabel(DateTime deadlineUtc)
    {
        var left = deadlineUtc - DateTime.UtcNow;
        // A deadline at or before the current time is shown as ended.
        if (left <= TimeSpan.Zero) return ("⏳ انتهى الموعد", "#F85149");
        int days = (int)Math.Ceiling(left.TotalDays);
        // Under 24 hours the label counts whole hours, rounded down but never below one: 5.5 hours
        // gives 5, and 20 minutes gives 1.
        if (left.TotalHours < 24)
        {
            int hrs = Math.Max(1, (int)left.TotalHours);
            var h = hrs switch { 1 => "ساعة", 2 => "ساعتين", _ => $"{hrs} ساعات" };
            return ("⏰ باقي " + h + " — بسرعة!", "#F85149");
        }
        // days is the remaining time rounded up to whole days, so 30 hours gives 2 and exactly 24
        // hours gives 1. The first two arms match 1 and 2 exactly, 3 to 10 share the third colour,
        // and more than 10 days uses the last arm.
        return days switch
        {
            <= 10 and 1 => ("⏰ باقي يوم واحد", "#FFB74D"),
            <= 10 and 2 => ("⏰ باقي يومين", "#FFB74D"),
            <= 10 => ($"⏰ باقي {days} أيام", "#E3B341"),
            _ => ($"⏰ باقي {days} يوم", "#8B949E"),
        };
    }
    #endregion

    /// <summary>
    /// يتحقق من وجود فصل بكود الانضمام ويعيد اسمه
    /// </summary>
    public async Task<(bool ok, string name)> LookupClassroomAsync(string joinCode)
    {
        var code = (joinCode ?? "").Trim().ToUpperInvariant();
        // Null input is treated as empty. Unlike JoinClassAsync, this only reads the info node and
        // changes nothing, locally or remotely.
        if (code.Length != 6) return (false, "");
        try
        {
            var n = BaseUrl + "/classrooms/" + Uri.EscapeDataString(code) + "/info.json";
            var raw = await _http.GetStringAsync(n);
            if (raw == "null") return (false, "");
            using var doc = JsonDocument.Parse(raw);
            // A class without a name still returns true, with an empty name.
            return (true, doc.RootElement.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "");
        }
        catch { return (false, ""); }
    }

    /// <summary>تحدّي دائرة ينشره المعلم للفصل</summary>
    public async Task<bool> UploadCircuitChallengeAsync(string classCode, Models.CircuitChallenge ch)
    {
        try
        {
            // PUT replaces the whole challenge node under its id, so uploading the same id again
            // updates it.
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/circuit_challenges/{ch.Id}.json";
            var resp = await _http.PutAsync(url, new StringContent(JsonSerializer.Serialize(ch), Encoding.UTF8, "application/json"));
            // The local cache is updated only after a successful upload. It is the same list that
            // GetCircuitChallengesAsync falls back to offline.
            if (resp.IsSuccessStatusCode)
                // تحديث النسخة المحلية (تعمل بلا إنترنت)
                try
                {
                    var cache = JsonSerializer.Deserialize<List<Models.CircuitChallenge>>(
                                    Preferences.Get("class_circuit_ch_cache", "[]")) ?? new();
                    // A copy with the same id is replaced, and the list is saved sorted by
                    // CreatedAt, matching the order GetCircuitChallengesAsync stores.
                    cache.RemoveAll(c => c.Id == ch.Id);
                    cache.Add(ch);
                    Preferences.Set("class_circuit_ch_cache", JsonSerializer.Serialize(
                        cache.OrderBy(c => c.CreatedAt).ToList()));
                }
                catch { }
            // A failure while updating the cache does not change the result, which depends only on
            // the upload.
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    #region بنك المعلم
    /// <summary>كود المعلم المشارك (يُولَّد عند أوّل حاجة)</summary>
    public string? MyTeacherCode
    {
        // An empty stored value means no teacher-bank code yet; GetOrCreateMyTeacherCodeAsync
        // fills it in.
        get { var c = Preferences.Get("class_my_teacher_code", ""); return string.IsNullOrEmpty(c) ? null : c; }
    }

    public async Task<string?> GetOrCreateMyTeacherCodeAsync()
    {
        var existing = MyTeacherCode;
        // Once a code is stored it is returned without any network call.
        if (existing != null) return existing;
        try
        {
            // Up to five random codes are tried. A taken code or a failed PUT moves on to a new
            // code, and null means no code could be claimed or the network failed.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                var code = GenerateJoinCode();
                // The code uses only letters and digits from the alphabet, so it goes into the
                // path unescaped.
                var url = BaseUrl + "/teachers/" + code + ".json";
                var exists = await _http.GetStringAsync(url);
                if (exists != "null") continue;
                var body = JsonSerializer.Serialize(new
                {
                    deviceId = FirebaseService.GetOrCreateDeviceId(),
                    createdAt = DateTime.UtcNow.ToString("O")
                });
                var resp = await _http.PutAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
                if (resp.IsSuccessStatusCode)
                {
                    // The code is stored only after the server accepted the PUT, so a failed
                    // attempt leaves MyTeacherCode null.
                    Preferences.Set("class_my_teacher_code", code);
                    return code;
                }
            }
            return null;
        }
        catch { return null; }
    }

    public async Task<bool> TeacherCodeExistsAsync(string teacherCode)
    {
        var code = (teacherCode ?? "").Trim().ToUpperInvariant();
        // Normalized like join codes. Anything not exactly six characters returns false without a
        // request, and a failure also returns false, so offline looks the same as "not found".
        if (code.Length != 6) return false;
        try
        {
            var url = BaseUrl + "/teachers/" + Uri.EscapeDataString(code) + ".json";
            var raw = await _http.GetStringAsync(url);
            return raw != "null";
        }
        catch { return false; }
    }

    /// <summary>
    /// جهة اتصال معلّم (كود معلم آخر + اسم مستعار) — تُخزَّن محلياً فقط.
    /// </summary>
    public class TeacherContact
    {
        public string Code { get; set; } = "";
        public string Nickname { get; set; } = "";
    }

    public List<TeacherContact> GetTeacherContacts()
    {
        // Contacts live only in Preferences as a JSON list; unreadable data gives an empty list.
        try { return JsonSerializer.Deserialize<List<TeacherContact>>(Preferences.Get("class_teacher_contacts", "[]")) ?? new(); }
        catch { return new(); }
    }

    public void SaveTeacherContact(string code, string nickname)
    {
        var list = GetTeacherContacts();
        // Saving a code that is already present replaces its nickname and moves it to the end of
        // the list. Codes are matched exactly, case included.
        list.RemoveAll(c => c.Code == code);
        list.Add(new TeacherContact { Code = code, Nickname = nickname });
        Preferences.Set("class_teacher_contacts", JsonSerializer.Serialize(list));
    }

    public void RemoveTeacherContact(string code)
    {
        var list = GetTeacherContacts();
        // Removing an unknown code still rewrites the list unchanged.
        list.RemoveAll(c => c.Code == code);
        Preferences.Set("class_teacher_contacts", JsonSerializer.Serialize(list));
    }

    /// <summary>بند في بنك المعلم كما يُخزَّن سحابياً</summary>
    private class InboxEntry
    {
        /// <summary>
        /// Stored in the cloud with default PascalCase names, with SharedAt kept as text; InboxItem
        /// is the form handed out, with the time parsed.
        /// </summary>
        public Models.CircuitChallenge Challenge { get; set; } = new();
        public string FromClassName { get; set; } = "";
        public string SharedAt { get; set; } = "";
    }
    public class InboxItem
    {
        public Models.CircuitChallenge Challenge { get; set; } = new();
        public string FromClassName { get; set; } = "";
        public DateTime? SharedAt { get; set; }
    }

    /// <summary>يشارك تحدّي دائرة مع معلّم آخر (بحسب كوده) في بنكه</summary>
    public async Task<bool> ShareChallengeToTeacherInboxAsync(string teacherCode,
        Models.CircuitChallenge ch, string fromClassName)
    {
        try
        {
            var entry = new InboxEntry
            {
                Challenge = ch, FromClassName = fromClassName,
                SharedAt = DateTime.UtcNow.ToString("O")
            };
            // The entry goes into the other teacher's inbox under the challenge id, so sharing the
            // same challenge again replaces the earlier entry.
            var url = $"{BaseUrl}/teachers/{Uri.EscapeDataString(teacherCode)}/inbox/{ch.Id}.json";
            var resp = await _http.PutAsync(url,
                new StringContent(JsonSerializer.Serialize(entry), Encoding.UTF8, "application/json"));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>ما أرسله المعلمون المشاركون إلى بنكي — مع مصدر الإرسال للعرض</summary>
    public async Task<List<InboxItem>> GetMyInboxAsync()
    {
        var code = MyTeacherCode;
        // Without a teacher-bank code there is no inbox, and an empty list is returned without a
        // request.
        if (code == null) return new();
        try
        {
            var url = $"{BaseUrl}/teachers/{Uri.EscapeDataString(code)}/inbox.json";
            var raw = await _http.GetStringAsync(url);
            var list = new List<InboxItem>();
            if (raw != "null")
            {
                // Property names are matched ignoring case when binding each entry.
                var o = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                using var doc = JsonDocument.Parse(raw);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // Each entry has its own try, so one unreadable entry is skipped without
                    // losing the rest.
                    try
                    {
                        var e = JsonSerializer.Deserialize<InboxEntry>(prop.Value.GetRawText(), o);
                        // Entries without a challenge or without a challenge id are dropped.
                        if (e?.Challenge == null || string.IsNullOrEmpty(e.Challenge.Id)) continue;
                        // SharedAt is parsed with DateTime.TryParse; an unparseable time becomes
                        // null. The descending order below puts null times after all dated
                        // entries.
                        DateTime? sent = DateTime.TryParse(e.SharedAt, out var pd) ? pd : null;
                        list.Add(new InboxItem { Challenge = e.Challenge, FromClassName = e.FromClassName, SharedAt = sent });
                    }
                    catch { }
                }
            }
            return list.OrderByDescending(i => i.SharedAt).ToList();
        }
        catch { return new(); }
    }

    /// <summary>يحذف تحدّياً من بنكي</summary>
    public async Task RemoveFromInboxAsync(string challengeId)
    {
        var code = MyTeacherCode;
        if (code == null) return;
        try
        {
            // Deletes the entry under this teacher's own code; a failure is ignored.
            var url = $"{BaseUrl}/teachers/{Uri.EscapeDataString(code)}/inbox/{Uri.EscapeDataString(challengeId)}.json";
            await _http.DeleteAsync(url);
        }
        catch { }
    }
    #endregion

    #region متصدر الفصل (المعلم)
    /// <summary>classrooms/{code}/hideRanking = true ⇒ إخفاء المتصدر عن الطلبة</summary>
    public async Task<bool> IsRankingHiddenAsync(string classCode)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/hideRanking.json";
            var raw = await _http.GetStringAsync(url);
            // Only the exact JSON value true hides the ranking. false, null, any other value or a
            // failed request all mean shown.
            return raw.Trim() == "true";
        }
        catch { return false; }
    }

    public async Task<bool> SetRankingHiddenAsync(string classCode, bool hidden)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/hideRanking.json";
            // Writes the raw JSON literal true or false.
            var resp = await _http.PutAsync(url, new StringContent(
                hidden ? "true" : "false", Encoding.UTF8, "application/json"));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>تحدّي دائرة واحد منشور في الفصل</summary>
    public async Task<Models.CircuitChallenge?> GetCircuitChallengeAsync(string classCode, string challengeId)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/circuit_challenges/{Uri.EscapeDataString(challengeId)}.json";
            var raw = await _http.GetStringAsync(url);
            // A missing node gives null, the same as a failure, so callers cannot tell the two
            // apart.
            return raw == "null" ? null :
                JsonSerializer.Deserialize<Models.CircuitChallenge>(raw);
        }
        catch { return null; }
    }

    /// <summary>حذف تحدٍّ منشور في الفصل سحابياً (المعلم)</summary>
    public async Task<bool> DeleteCircuitChallengeAsync(string classCode, string challengeId)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/circuit_challenges/{Uri.EscapeDataString(challengeId)}.json";
            // Returns the delete's status; any failure gives false.
            return (await _http.DeleteAsync(url)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>تحدّيات الدائرة المنشورة سحابياً لفصل — للدمج مع القائمة المحلية عند الطالب</summary>
    public async Task<List<Models.CircuitChallenge>> GetCircuitChallengesAsync(string classCode)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/circuit_challenges.json";
            var raw = await _http.GetStringAsync(url);
            var list = new List<Models.CircuitChallenge>();
            if (raw != "null")
            {
                using var doc = JsonDocument.Parse(raw);
                // Each child is deserialized with default options. One child that fails to
                // deserialize throws and sends the whole call to the cached list.
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    var c = JsonSerializer.Deserialize<Models.CircuitChallenge>(prop.Value.GetRawText());
                    if (c != null) list.Add(c);
                }
            }
            // The list is sorted by CreatedAt and written to the single cache key, replacing the
            // previous cache.
            list = list.OrderBy(c => c.CreatedAt).ToList();
            Preferences.Set("class_circuit_ch_cache", JsonSerializer.Serialize(list));
            return list;
        }
        catch
        {
            // بلا إنترنت: آخر نسخة محلية
            try { return JsonSerializer.Deserialize<List<Models.CircuitChallenge>>(Preferences.Get("class_circuit_ch_cache", "[]")) ?? new(); }
            catch { return new(); }
        }
    }

    /// <summary>حظر طالب بفصل (المعلم) — reason فارغ ⇒ رفع الحظر</summary>
    public async Task<bool> SetBlockedAsync(string classCode, string deviceId, string reason)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/blocked/{Uri.EscapeDataString(deviceId)}.json";
            // A null or whitespace-only reason deletes the node and lifts the block. Otherwise the
            // trimmed reason is stored as a plain JSON string, the only form GetBlockedAsync
            // reads.
            reason = (reason ?? "").Trim();
            if (string.IsNullOrEmpty(reason))
                return (await _http.DeleteAsync(url)).IsSuccessStatusCode;
            var body = new StringContent(JsonSerializer.Serialize(reason), Encoding.UTF8, "application/json");
            return (await _http.PutAsync(url, body)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>يجلب كل الطلبة المحظورين بفصل: deviceId → سبب الحظر</summary>
    public async Task<Dictionary<string, string>> GetBlockedAsync(string classCode)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/blocked.json";
            var raw = await _http.GetStringAsync(url);
            var dict = new Dictionary<string, string>();
            if (raw != "null")
            {
                using var doc = JsonDocument.Parse(raw);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // السبب قيمة نصية بسيطة — غيرها يُتجاهل بصمت
                    var reason = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString() : null;
                    // Blank reasons are skipped, so a stored "" or "  " counts as not blocked.
                    if (!string.IsNullOrWhiteSpace(reason)) dict[prop.Name] = reason;
                }
            }
            // Any failure returns an empty dictionary, which reads as "nobody blocked" both here
            // and in the class report.
            return dict;
        }
        catch { return new(); }
    }

    /// <summary>سبب حظر الطالب الحالي بالفصل (null = غير محظور)</summary>
    public async Task<string?> GetMyBlockReasonAsync(string classCode)
    {
        var dict = await GetBlockedAsync(classCode);
        // The lookup uses this device's id. Because a failed fetch yields an empty dictionary, it
        // also returns null, the same as not blocked.
        return dict.TryGetValue(FirebaseService.GetOrCreateDeviceId(), out var r) ? r : null;
    }

    /// <summary>إرسال إنذار (المعلم): يظهر للطالب عند دخوله التطبيق — آخر إنذار يسود</summary>
    public async Task<bool> SendWarningAsync(string classCode, string deviceId, string message)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/warnings/{Uri.EscapeDataString(deviceId)}.json";
            // PUT replaces any earlier warning for the device, so only the latest message is kept,
            // with a server timestamp.
            var body = JsonSerializer.Serialize(new { message = message.Trim(), at = FirebaseService.ServerTimestamp });
            return (await _http.PutAsync(url, new StringContent(body, Encoding.UTF8, "application/json"))).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public class ClassWarning
    {
        public string Message { get; set; } = "";
        public DateTime? At { get; set; }
    }

    /// <summary>أحدث إنذار للطالب الحالي بفصله (null = لا يوجد)</summary>
    public async Task<ClassWarning?> GetMyWarningAsync(string classCode)
    {
        try
        {
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/warnings/{deviceId}.json";
            var raw = await _http.GetStringAsync(url);
            if (raw == "null") return null;
            using var doc = JsonDocument.Parse(raw);
            var msg = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            // A warning whose message is missing or blank is treated as no warning.
            if (string.IsNullOrWhiteSpace(msg)) return null;
            // A missing time leaves At null while the message is still returned.
            DateTime? at = doc.RootElement.TryGetProperty("at", out var a)
                ? FirebaseService.ParseTimestamp(a) : null;
            return new ClassWarning { Message = msg, At = at };
        }
        catch { return null; }
    }

    /// <summary>طالب بالفصل: الاسم + كل نتائجه (classrooms/{code}/results/{deviceId})</summary>
    public class StudentReport
    {
        /// <summary>
        /// GetClassReportAsync fills this. DeviceId is the key used under members, results and
        /// blocked, and Name falls back to it when no name is known.
        /// </summary>
        public string DeviceId { get; set; } = "";
        public string Name { get; set; } = "";
        public int Build { get; set; }            // بصمة البناء (0 = قديم لا يبلّغ)
        public string? BlockReason { get; set; }  // سبب الحظر (null/فارغ = غير محظور)
        public bool IsBlocked => !string.IsNullOrWhiteSpace(BlockReason);
        public Dictionary<string, ResultEntry> Results { get; } = new();
    }
    public class ResultEntry
    {
        public int CircuitScore { get; set; }
        public int BuilderScore { get; set; }
        public int Stars { get; set; }
        public int Bonus { get; set; }
        public double TimeSec { get; set; }
        public DateTime? CompletedAt { get; set; }
        /// <summary>
        /// Deduction and its reason are written by SetDeductionAsync beside the score fields and
        /// read back here; zero means none.
        /// </summary>
        public int Deduction { get; set; }           // خصم المعلم (نقاط)
        public string DeductionReason { get; set; } = "";
        public bool IsDeducted => Deduction > 0;
        /// <summary>
        /// Compensation and its reason are written by SetCompensationAsync in the same node; zero
        /// means none.
        /// </summary>
        public int Compensation { get; set; }        // تعويض المعلم (نقاط تُضاف فوق الدرجة)
        public string CompensationReason { get; set; } = "";
        public bool IsCompensated => Compensation > 0;
        /// <summary>
        /// تفاصيل المحاولات (الناجحة والفاشلة)
        /// </summary>
        public List<AttemptEntry> History { get; } = new();
        /// <summary>
        /// Attempts and FailedTries are counts over History. Only GetClassReportAsync fills
        /// History, so both are 0 on entries from GetMyResultsAsync.
        /// </summary>
        public int Attempts => History.Count;
        public int FailedTries => History.Count(h => !h.Passed);
        /// <summary>المحاولة الأولى — للمقارنة عبر المحاولات</summary>
        public AttemptEntry? FirstTry => History.Count > 0 ? History[0] : null;
        /// <summary>
        /// Any one signal is enough. For example, a result with Stars 0 and no completion time but
        /// one passed attempt counts as solved.
        /// </summary>
        public bool Solved => Stars > 0 || CompletedAt != null || History.Any(h => h.Passed);
        // النتيجة مبنية من سجل المحاولات لا من الدرجة المرفوعة
        public bool FromHistory { get; set; }
    }

    /// <summary>
    /// يجلب تقرير كل طلبة الفصل: بيانات العضوية + نتائج كل منهم
    /// </summary>
    public async Task<List<StudentReport>?> GetClassReportAsync(string classCode)
    {
        try
        {
            var esc = Uri.EscapeDataString(classCode);
            // Members and results are fetched in two requests. A failure of either makes the whole
            // report null, while a failed block fetch does not.
            var mRaw = await _http.GetStringAsync($"{BaseUrl}/classrooms/{esc}/members.json");
            var rRaw = await _http.GetStringAsync($"{BaseUrl}/classrooms/{esc}/results.json");
            var dict = new Dictionary<string, StudentReport>();
            if (mRaw != "null")
            {
                using var mDoc = JsonDocument.Parse(mRaw);
                foreach (var m in mDoc.RootElement.EnumerateObject())
                {
                    // Name falls back to the device id when the member node has no name, and Build
                    // is 0 when b is missing or not a number.
                    var name = m.Value.TryGetProperty("name", out var n) ? n.GetString() ?? m.Name : m.Name;
                    dict[m.Name] = new StudentReport { DeviceId = m.Name, Name = name,
                        Build = m.Value.TryGetProperty("b", out var bp) && bp.ValueKind == JsonValueKind.Number ? bp.GetInt32() : 0 };
                }
            }
            if (rRaw != "null")
            {
                using var rDoc = JsonDocument.Parse(rRaw);
                foreach (var s in rDoc.RootElement.EnumerateObject())
                {
                    // A device that has results but no member node still gets a row, named by its
                    // device id until one of its results carries a name.
                    if (!dict.TryGetValue(s.Name, out var report))
                    {
                        report = new StudentReport { DeviceId = s.Name, Name = s.Name };
                        dict[s.Name] = report;
                    }
                    foreach (var ch in s.Value.EnumerateObject())
                    {
                        var e = new ResultEntry();
                        // Missing fields keep zero or empty. A present field of the wrong JSON
                        // type makes GetInt32 throw, and the whole report returns null.
                        if (ch.Value.TryGetProperty("circuitScore", out var cs)) e.CircuitScore = cs.GetInt32();
                        if (ch.Value.TryGetProperty("builderScore", out var bs)) e.BuilderScore = bs.GetInt32();
                        if (ch.Value.TryGetProperty("stars", out var st)) e.Stars = st.GetInt32();
                        if (ch.Value.TryGetProperty("bonus", out var bo)) e.Bonus = bo.GetInt32();
                        if (ch.Value.TryGetProperty("deduction", out var de)) e.Deduction = de.GetInt32();
                        if (ch.Value.TryGetProperty("deductionReason", out var dr)) e.DeductionReason = dr.GetString() ?? "";
                        if (ch.Value.TryGetProperty("compensation", out var co)) e.Compensation = co.GetInt32();
                        if (ch.Value.TryGetProperty("compensationReason", out var cr)) e.CompensationReason = cr.GetString() ?? "";
                        if (ch.Value.TryGetProperty("timeSec", out var ts)) e.TimeSec = ts.GetDouble();
                        // The completion time goes through FirebaseService.ParseTimestamp, the
                        // same parser used for attempts and heroes.
                        if (ch.Value.TryGetProperty("completedAt", out var ca))
                            e.CompletedAt = FirebaseService.ParseTimestamp(ca);
                        // طالب بلا بطاقة عضوية: الاسم من نتائجه
                        if (report.Name == report.DeviceId && ch.Value.TryGetProperty("name", out var rn))
                            report.Name = rn.GetString() ?? report.Name;
                        // سجل المحاولات (history) — مرتب حسب الوقت
                        if (ch.Value.TryGetProperty("history", out var hist) && hist.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var hp in hist.EnumerateObject())
                            {
                                var a = hp.Value;
                                var at = new AttemptEntry();
                                if (a.TryGetProperty("circuit", out var ac)) at.Circuit = ac.GetInt32();
                                if (a.TryGetProperty("builder", out var ab)) at.Builder = ab.GetInt32();
                                if (a.TryGetProperty("stars", out var asx)) at.Stars = asx.GetInt32();
                                if (a.TryGetProperty("timeSec", out var atm)) at.TimeSec = atm.GetDouble();
                                if (a.TryGetProperty("passed", out var ap)) at.Passed = ap.GetBoolean();
                                if (a.TryGetProperty("debug", out var adb)) at.Debug = adb.GetString() ?? "";
                                if (a.TryGetProperty("at", out var aad))
                                {
                                    // An attempt whose time cannot be parsed keeps the default
                                    // DateTime, which sorts before every real time.
                                    var pt = FirebaseService.ParseTimestamp(aad);
                                    if (pt != null) at.At = pt.Value;
                                }
                                e.History.Add(at);
                            }
                            // Sorting by At puts attempts in time order, which FirstTry relies on.
                            e.History.Sort((x, y) => x.At.CompareTo(y.At));
                        }
                        // بلا درجة مرفوعة + محاولة ناجحة في السجل ⇒ النتيجة من أفضل محاولة
                        if (!ch.Value.TryGetProperty("circuitScore", out _))
                        {
                            // When no score was uploaded, the best passed attempt stands in:
                            // highest Circuit + Builder, with ties going to the earliest. For
                            // example, passed attempts of 60+30 at 10:00 and 70+20 at 10:05 both
                            // total 90, so the 10:00 one is used.
                            var best = e.History.Where(h => h.Passed)
                                               .OrderByDescending(h => h.Circuit + h.Builder)
                                               .ThenBy(h => h.At).FirstOrDefault();
                            if (best != null)
                            {
                                e.CircuitScore = best.Circuit; e.BuilderScore = best.Builder;
                                e.Stars = best.Stars; e.TimeSec = best.TimeSec;
                                // وقت أفضل محاولة هو وقت الإنهاء (إن وُجد)
                                e.CompletedAt = best.At == default ? null : best.At;
                                // FromHistory marks that the scores above were taken from an
                                // attempt rather than uploaded.
                                e.FromHistory = true;
                            }
                        }
                        // Keyed by challenge id, so each challenge appears once per student.
                        report.Results[ch.Name] = e;
                    }
                }
            }
            // حظر كل طالب — فشل جلب الحظر لا يُسقط التقرير
            foreach (var (dev, reason) in await GetBlockedAsync(classCode))
                if (dict.TryGetValue(dev, out var rep)) rep.BlockReason = reason;
            // The final list is ordered by Name with the default string comparison, so device-id
            // names sort among real names.
            return dict.Values.OrderBy(s => s.Name).ToList();
        }
        catch { return null; }
    }

    /// <summary>
    /// معلّم: يضبط خصم الطالب لتحدٍّ بالفصل. amount صفر يُلغي الخصم.
    /// </summary>
    public async Task<bool> SetDeductionAsync(string classCode, string deviceId, string challengeId, int amount, string reason)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}" +
                      $"/results/{Uri.EscapeDataString(deviceId)}/{Uri.EscapeDataString(challengeId)}.json";
            // Negative amounts are clamped to 0, and 0 also clears the reason, so an amount of -5
            // with a reason clears the deduction. The PATCH changes only the two deduction fields.
            amount = Math.Max(0, amount);
            var body = JsonSerializer.Serialize(new { deduction = amount, deductionReason = amount == 0 ? "" : (reason ?? "").Trim() });
            // PATCH: يحدّث حقلي الخصم فقط دون المسّ بالدرجة
            return (await _http.PatchAsync(url, new StringContent(body, Encoding.UTF8, "application/json"))).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// معلّم: يضبط تعويض الطالب لتحدٍّ بالفصل. amount صفر يُلغي التعويض.
    /// </summary>
    public async Task<bool> SetCompensationAsync(string classCode, string deviceId, string challengeId, int amount, string reason)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}" +
                      $"/results/{Uri.EscapeDataString(deviceId)}/{Uri.EscapeDataString(challengeId)}.json";
            // Works like deductions: the amount is clamped at 0, 0 clears the reason, and only the
            // two compensation fields change, leaving deductions and scores as they were.
            amount = Math.Max(0, amount);
            var body = JsonSerializer.Serialize(new { compensation = amount, compensationReason = amount == 0 ? "" : (reason ?? "").Trim() });
            return (await _http.PatchAsync(url, new StringContent(body, Encoding.UTF8, "application/json"))).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// الطالب: يجلب درجاته بالفصل المفعّل (classrooms/{code}/results/{deviceId}) مع الخصوم
    /// والتعويضات التي ضبطها المعلم.
    /// عند الفشل (بلا إنترنت/مهلة) يعيد null بدل قاموس فارغ لتفادي محو النتائج المحلية.
    /// </summary>
    public async Task<Dictionary<string, ResultEntry>?> GetMyResultsAsync()
    {
        var classCode = JoinedClassCode;
        // Not being joined returns null, the same value as a failed fetch.
        if (classCode == null) return null;
        try
        {
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/results/{deviceId}.json";
            var raw = await _http.GetStringAsync(url);
            var dict = new Dictionary<string, ResultEntry>();
            if (raw != "null")
            {
                using var doc = JsonDocument.Parse(raw);
                // Only score, adjustment and time fields are read here, not history, so
                // FromHistory stays false and the attempt counts stay 0.
                foreach (var ch in doc.RootElement.EnumerateObject())
                {
                    var e = new ResultEntry();
                    if (ch.Value.TryGetProperty("circuitScore", out var cs)) e.CircuitScore = cs.GetInt32();
                    if (ch.Value.TryGetProperty("builderScore", out var bs)) e.BuilderScore = bs.GetInt32();
                    if (ch.Value.TryGetProperty("stars", out var st)) e.Stars = st.GetInt32();
                    if (ch.Value.TryGetProperty("bonus", out var bo)) e.Bonus = bo.GetInt32();
                    if (ch.Value.TryGetProperty("deduction", out var de)) e.Deduction = de.GetInt32();
                    if (ch.Value.TryGetProperty("deductionReason", out var dr)) e.DeductionReason = dr.GetString() ?? "";
                    if (ch.Value.TryGetProperty("compensation", out var co)) e.Compensation = co.GetInt32();
                    if (ch.Value.TryGetProperty("compensationReason", out var cr)) e.CompensationReason = cr.GetString() ?? "";
                    if (ch.Value.TryGetProperty("timeSec", out var ts)) e.TimeSec = ts.GetDouble();
                    if (ch.Value.TryGetProperty("completedAt", out var ca))
                        e.CompletedAt = FirebaseService.ParseTimestamp(ca);
                    dict[ch.Name] = e;
                }
            }
            // An empty dictionary means the cloud holds no results for this device, which differs
            // from null.
            return dict;
        }
        catch { return null; }  // null = سحابة متعذّرة (لا تُعاملها كمحو)
    }
    #endregion

    #region تقييم المعلم للطالب
    /// <summary>تقييم المعلم: عدد النجوم + تعليق اختياري — classrooms/{code}/ratings/{deviceId}</summary>
    public class TeacherRating
    {
        public int Stars { get; set; }
        public string Comment { get; set; } = "";
        // التحدّي الذي قُيّم عليه الطالب
        public string ChallengeId { get; set; } = "";
        // عنوان التحدّي وقت التقييم
        public string ChallengeTitle { get; set; } = "";
        /// <summary>
        /// RatedAt is whatever text the caller set. The whole object is serialized with default
        /// PascalCase names and read back with the same defaults, so the names match.
        /// </summary>
        public string RatedAt { get; set; } = "";
    }

    /// <summary>المعلم: يضبط نجوم الطالب وتعليقه (يستبدل السابق)</summary>
    public async Task<bool> SetStudentRatingAsync(string classCode, string deviceId, TeacherRating rating)
    {
        try
        {
            // PUT replaces the earlier rating completely, so each student has one rating per
            // class, whatever challenge it names.
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/ratings/{Uri.EscapeDataString(deviceId)}.json";
            var body = JsonSerializer.Serialize(rating);
            var resp = await _http.PutAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>المعلم: يصحح اسم الطالب بفصل (classrooms/{code}/members/{deviceId})</summary>
    public async Task<bool> RenameStudentAsync(string classCode, string deviceId, string newName)
    {
        newName = (newName ?? "").Trim();
        // A name under two characters after trimming, or a blank device id, returns false without
        // a request.
        if (newName.Length < 2 || string.IsNullOrWhiteSpace(deviceId)) return false;
        try
        {
            var code = Uri.EscapeDataString(classCode);
            var dev = Uri.EscapeDataString(deviceId);
            var body = new StringContent(JsonSerializer.Serialize(new { name = newName }),
                Encoding.UTF8, "application/json");
            // The returned status reflects only this membership PATCH. Result renaming runs
            // afterwards, and its failures are swallowed.
            var resp = await _http.PatchAsync($"{BaseUrl}/classrooms/{code}/members/{dev}.json", body);
            // الاسم داخل كل نتيجة للطالب في هذا الفصل أيضاً — وإلا يعود الاسم القديم
            await RestampResultNamesAsync(code, dev, newName);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>المعلم: يزيل طالباً من فصل — العضوية ونتائجه وتقييمه</summary>
    public async Task<bool> RemoveStudentAsync(string classCode, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        try
        {
            var code = Uri.EscapeDataString(classCode);
            var dev = Uri.EscapeDataString(deviceId);
            // The three deletes run in order, and only the membership delete decides the return
            // value. The results and ratings deletes are not checked, and solutions, heroes,
            // warnings and blocks for the device are left in place.
            var resp = await _http.DeleteAsync($"{BaseUrl}/classrooms/{code}/members/{dev}.json");
            await _http.DeleteAsync($"{BaseUrl}/classrooms/{code}/results/{dev}.json");
            await _http.DeleteAsync($"{BaseUrl}/classrooms/{code}/ratings/{dev}.json");
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>كل تقييمات الطلبة بفصل: deviceId → تقييم</summary>
    public async Task<Dictionary<string, TeacherRating>> GetRatingsAsync(string classCode)
    {
        // The dictionary is declared outside the try, so a failure partway through returns the
        // entries already read, and an early failure returns it empty.
        var dict = new Dictionary<string, TeacherRating>();
        try
        {
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/ratings.json";
            var raw = await _http.GetStringAsync(url);
            if (raw != "null")
            {
                using var doc = JsonDocument.Parse(raw);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // Default, case-sensitive deserialization matches the PascalCase names
                    // SetStudentRatingAsync writes.
                    var r = JsonSerializer.Deserialize<TeacherRating>(prop.Value.GetRawText());
                    if (r != null) dict[prop.Name] = r;
                }
            }
        }
        catch { }
        return dict;
    }

    /// <summary>الطالب: يجلب تقييم المعلم لنفسه في فصله المفعّل</summary>
    public async Task<TeacherRating?> GetMyRatingAsync()
    {
        var classCode = JoinedClassCode;
        // Not being joined returns null, the same as no rating or a failed fetch.
        if (classCode == null) return null;
        try
        {
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/ratings/{deviceId}.json";
            var raw = await _http.GetStringAsync(url);
            if (raw == "null") return null;
            return JsonSerializer.Deserialize<TeacherRating>(raw);
        }
        catch { return null; }
    }
    #endregion

    #region نتائج الطلبة في وضع التحديات
    /// <summary>محاولة طالب لتحدّي دائرة (من classrooms/.../results/{deviceId}/{id}/history/*)</summary>
    public class AttemptEntry
    {
        /// <summary>
        /// At keeps the default DateTime when the stored time cannot be parsed. Debug holds the
        /// text passed to RecordAttemptAsync after trimming and truncation.
        /// </summary>
        public DateTime At { get; set; }
        public string Debug { get; set; } = "";
        public int Circuit { get; set; }
        public int Builder { get; set; }
        public int Stars { get; set; }
        public double TimeSec { get; set; }
        public bool Passed { get; set; }
    }

    /// <summary>
    /// يسجّل محاولة طالب بتحدّي دائرة سواء نجحت أم لا — تُضاف إلى سجل المحاولات (POST)
    /// </summary>
    public async Task RecordAttemptAsync(string challengeId, int circuitScore, int builderScore,
                                         int stars, float timeSec, bool passed, string? debug = null)
    {
        var code = JoinedClassCode;
        // A device outside a class records nothing.
        if (code == null) return;
        try
        {
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var hUrl = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(code)}/results/{deviceId}/" +
                       $"{Uri.EscapeDataString(challengeId)}/history.json";
            var dbg = (debug ?? "").Trim();
            // Debug text over 1200 characters is cut to its first 1200 plus an ellipsis; for
            // example, 1500 characters become 1201.
            if (dbg.Length > 1200) dbg = dbg.Substring(0, 1200) + "…";
            var attempt = JsonSerializer.Serialize(new
            {
                at = FirebaseService.ServerTimestamp,
                circuit = circuitScore, builder = builderScore, stars,
                timeSec = Math.Round((double)timeSec, 1),
                passed,
                debug = dbg
            });
            // POST adds a new child with a generated key under history, so each attempt is
            // appended and none replaces another. The response is not checked.
            await _http.PostAsync(hUrl, new StringContent(attempt, Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    /// <summary>
    /// يرفع نتيجة الطالب لتحدٍّ في فصل (PATCH) — يرجع true عند النجاح
    /// </summary>
    private async Task<bool> PutResultAsync(string classCode, string challengeId, string json)
    {
        try
        {
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            // The challenge id is escaped here, while the class code is inserted as the caller
            // passed it.
            var url = $"{BaseUrl}/classrooms/{classCode}/results/{deviceId}/{Uri.EscapeDataString(challengeId)}.json";
            // PATCH merges the payload into the challenge node, so teacher deductions,
            // compensations and history already stored there stay when a new score arrives.
            var resp2 = await _http.PatchAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
            return resp2.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// هل سبق رفع نتيجة (الدرجة الرسمية) لهذا التحدّي بهذا الفصل.
    /// لا إنترنت ⇒ يعتبرها موجودة.
    /// </summary>
    public async Task<bool> HasResultSnapshotAsync(string challengeId)
    {
        var code = JoinedClassCode;
        // Not being joined and being offline both answer true, meaning "already present".
        if (code == null) return true;
        try
        {
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(code)}/results/{deviceId}/" +
                      $"{Uri.EscapeDataString(challengeId)}/circuitScore.json";
            var raw = await _http.GetStringAsync(url);
            // Only the circuitScore leaf is checked, so a node holding only history or adjustments
            // counts as having no snapshot.
            return raw.Trim() != "null";
        }
        catch { return true; }
    }
    #endregion

    #region تسليم الحلول
    /// <summary>ينشر مفتاح الفصل العام ليقفل الطالب به حلّه: classrooms/CODE/solution_key/pk</summary>
    public async Task<SolutionKeyState> EnsureSolutionKeyPublishedAsync(string classCode)
    {
        try
        {
            var url = BaseUrl + "/classrooms/" + Uri.EscapeDataString(classCode) + "/solution_key.json";
            // The local public key comes from SolutionVault on each call.
            var mine = SolutionVault.MyPublicKey();
            var raw = await _http.GetStringAsync(url);
            // An existing key is not overwritten. A matching pk gives Mine, and a different or
            // missing pk gives OtherDevice.
            if (raw != "null")
            {
                using var doc = JsonDocument.Parse(raw);
                return doc.RootElement.TryGetProperty("pk", out var pk) &&
                       pk.GetString() == mine ? SolutionKeyState.Mine : SolutionKeyState.OtherDevice;
            }
            // The key is published only when the node is absent. This does not update _classKeys.
            var body = JsonSerializer.Serialize(new { pk = mine, at = FirebaseService.ServerTimestamp });
            return (await _http.PutAsync(url,
                new StringContent(body, Encoding.UTF8, "application/json"))).IsSuccessStatusCode
                ? SolutionKeyState.Published : SolutionKeyState.Failed;
        }
        catch { return SolutionKeyState.Failed; }
    }

    /// <summary>حالة نشر مفتاح القفل</summary>
    public enum SolutionKeyState { Published, Mine, OtherDevice, Failed }

    /// <summary>المفتاح العام لفصل — من الذاكرة ثم الخادم</summary>
    private async Task<string?> GetClassSolutionKeyAsync(string classCode)
    {
        // Per-instance cache keyed by class code, so a published key is fetched once per instance
        // lifetime. Exceptions are not caught here; the caller's catch handles them.
        if (_classKeys.TryGetValue(classCode, out var cached)) return cached;
        var raw = await _http.GetStringAsync(BaseUrl + "/classrooms/" + Uri.EscapeDataString(classCode) + "/solution_key/pk.json");
        if (raw == "null") return null;
        var key = JsonSerializer.Deserialize<string>(raw);
        // An empty key is returned but not cached, so the next call asks the server again.
        if (!string.IsNullOrEmpty(key)) _classKeys[classCode] = key;
        return key;
    }

    /// <summary>
    /// الطالب: يشفّر حلّه تحت مفتاح الفصل ويرفعه.
    /// last: آخر محاولة دائماً — best: الأعلى درجة عند النجاح.
    /// </summary>
    public async Task UploadSolutionAsync(string challengeId, string snapshotJson, bool passed, int score)
    {
        var classCode = JoinedClassCode;
        if (classCode == null) return;
        try
        {
            var pk = await GetClassSolutionKeyAsync(classCode);
            // With no published key nothing is uploaded, and no error is reported.
            if (pk == null) return;
            // التشفير ثقيل ⇒ في الخلفية
            var sealedBlob = await Task.Run(() => SolutionVault.Seal(snapshotJson, pk));
            var payload = JsonSerializer.Serialize(new { at = FirebaseService.ServerTimestamp, passed, score, blob = sealedBlob });
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var baseUrl = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/solutions/" +
                          $"{deviceId}/{Uri.EscapeDataString(challengeId)}";
            // last is overwritten on every upload, whatever the result, and the response is not
            // checked.
            await _http.PutAsync(baseUrl + "/last.json",
                new StringContent(payload, Encoding.UTF8, "application/json"));
            // The best score is remembered locally per class and challenge. It starts at -1, so
            // any first passed score of 0 or more qualifies.
            var bestKey = "solbest_" + classCode + "_" + challengeId;
            // Uses >=, so an equal score replaces best with the newer snapshot: stored 80 and new
            // 80 rewrites best, while new 79 does not. The local value is raised only after the
            // server accepted the PUT, so a failed write is retried on the next passing upload.
            if (passed && score >= Preferences.Get(bestKey, -1))
            {
                var putRes = await _http.PutAsync(baseUrl + "/best.json",
                    new StringContent(payload, Encoding.UTF8, "application/json"));
                if (putRes.IsSuccessStatusCode)
                    Preferences.Set(bestKey, score);
            }
        }
        catch { }
    }

    /// <summary>حالة جلب حل</summary>
    public enum SolutionFetch { Ok, Missing, WrongKey, Offline }

    /// <summary>
    /// المعلم: يجلب حل طالب ويفكّه بمفتاح الفصل المحفوظ.
    /// slot: "last" أو "best".
    /// </summary>
    public async Task<(SolutionFetch status, Models.Project? project, DateTime? at, int score)>
        GetSolutionAsync(string classCode, string deviceId, string challengeId, string slot)
    {
        // Only HttpRequestException maps to Offline. Timeouts (TaskCanceledException), parse
        // errors and a missing blob field all reach the general catch and map to Missing.
        try
        {
            // slot names the child node, last or best, as written by UploadSolutionAsync.
            var url = $"{BaseUrl}/classrooms/{Uri.EscapeDataString(classCode)}/solutions/" +
                      $"{Uri.EscapeDataString(deviceId)}/{Uri.EscapeDataString(challengeId)}/{slot}.json";
            var raw = await _http.GetStringAsync(url);
            if (raw == "null") return (SolutionFetch.Missing, null, null, 0);
            using var doc = JsonDocument.Parse(raw);
            var e = doc.RootElement;
            // GetProperty throws when blob is absent, which ends in the general catch as Missing.
            var blob = JsonSerializer.Deserialize<SolutionVault.Sealed>(e.GetProperty("blob"));
            DateTime? at = e.TryGetProperty("at", out var at0) ? FirebaseService.ParseTimestamp(at0) : null;
            int score = e.TryGetProperty("score", out var s) ? s.GetInt32() : 0;
            if (blob == null) return (SolutionFetch.Missing, null, null, 0);
            // فك التشفير في الخلفية
            var v = await Task.Run(() => SolutionVault.Open(blob));
            // A null from Open is reported as WrongKey, and the time and score are kept in the
            // result.
            if (v == null)
                return (SolutionFetch.WrongKey, null, at, score);
            var proj = JsonSerializer.Deserialize<Models.Project>(v);
            return (SolutionFetch.Ok, proj, at, score);
        }
        catch (HttpRequestException) { return (SolutionFetch.Offline, null, null, 0); }
        catch { return (SolutionFetch.Missing, null, null, 0); }
    }
    #endregion

    #region التحديات المختارة
    /// <summary>
    /// المعلم: يعيّن التحديات المختارة لفصله. القائمة الفارغة تبقي كل التحديات مفتوحة.
    /// </summary>
    public async Task<bool> SetAssignedChallengesAsync(string classCode, List<string> challengeIds)
    {
        try
        {
            var url = BaseUrl + "/classrooms/" + Uri.EscapeDataString(classCode) + "/assigned.json";
            // The whole list replaces the previous selection; an empty list means every challenge
            // is open.
            var body = JsonSerializer.Serialize(challengeIds);
            var resp = await _http.PutAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// الطالب: يجلب التحديات المختارة لفصله. إذا انقطع الإنترنت: يستخدم آخر قراءة
    /// محفوظة (فارغة ⇒ كل التحديات متاحة).
    /// </summary>
    public async Task<List<string>> GetAssignedChallengesAsync(string classCode)
    {
        try
        {
            var url = BaseUrl + "/classrooms/" + Uri.EscapeDataString(classCode) + "/assigned.json";
            var raw = await _http.GetStringAsync(url);
            if (raw == "null")
            {
                // A missing node is cached as an empty list too, so later offline reads also mean
                // all challenges.
                Preferences.Set("class_assigned_cache", "[]");
                return new List<string>();
            }
            // Null or empty ids are dropped before the list is cached and returned.
            var list = JsonSerializer.Deserialize<List<string>>(raw)?
                .Where(s => !string.IsNullOrEmpty(s)).Select(s => s).ToList() ?? new List<string>();
            Preferences.Set("class_assigned_cache", JsonSerializer.Serialize(list));   // نسخة محلية للعمل بلا إنترنت
            return list;
        }
        catch
        {
            // بلا إنترنت: آخر نسخة اختيار محفوظة (فارغة ⇒ الافتراضي = كل التحديات)
            try { return JsonSerializer.Deserialize<List<string>>(Preferences.Get("class_assigned_cache", "[]")) ?? new List<string>(); }
            catch { return new List<string>(); }
        }
    }
    #endregion
}
