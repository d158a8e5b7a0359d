/*
 * Runs group challenge tournaments against a realtime JSON database reached over REST, where a
 * read of a missing path comes back as the text "null". A teacher publishes one current tournament
 * per skill level, toggles its flags, reads attempts, solutions, stats and the leaderboard,
 * assigns awards and violations, and finally archives it and credits season points. A student
 * posts every evaluation as an attempt, queues attempts in Preferences when offline, uploads
 * sealed solutions and submits a score that only replaces a lower one. Help use and try-based
 * bonuses are reconciled between local Preferences counters and the attempt entries stored on the
 * server.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Storage;
using CylaRex.Models;

namespace CylaRex.Services;

// خدمة المسابقات الجماعية (يوم off tournament):
//  - المعلم: بينشر تحدي + وقت بداية وانتهاء، والتحدي بيظهر للطلاب المسجّلين في لوحة الصف في الوقت ده بس.
//  - الطالب: في وقت المسابقة عنده زر "حل التحدي" يفتح بيئة التحدي، ودرجته بتتسجل تلقائياً لو ناجح.
//  - لوحة الشرف: ترتيب الطلاب في المسابقة حسب الدرجة (والوقت لو تساوت).
public class TournamentService
{
    /// <summary>
    /// Used by ComputeTeamStandings: only a class's five best scores are summed, so a large class
    /// cannot win just by headcount.
    /// </summary>
    public const int TeamTopN = 5;       // عدد أعلى درجات الصف اللي بتتجمع في ترتيب الفرق
    public const int MaxHelps = 3;       // أقصى عدد مساعدات في المسابقة
    public const int HelpPenalty = 2;    // خصم كل مساعدة

    /// <summary>
    /// Single shared instance; all instance state, such as the HTTP clients, the last publish error
    /// and the rehearsal log, lives here and is shared by every caller.
    /// </summary>
    public static TournamentService Instance { get; } = new();
    // ⚠️ الـ URL لازم يكون مطابق لـ FirebaseService (من غير / في الآخر)
    private static string BaseUrl => FirebaseService.DatabaseUrl;
    /// <summary>
    /// Case-insensitive reads let camelCase server keys like showLeaderboard bind to the PascalCase
    /// properties when tournaments and archive entries are deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    // رقم نسخة التطبيق — من AssemblyMetadata (BuildNumber) + احتياط من AppInfo.
    // بيتحفظ مع المحاولات والنتايج عشان نعرف مين شغال بنسخة قديمة.
    public static int AppBuild { get; } = ReadAppBuild();
    /// <summary>
    /// Prefers a positive integer BuildNumber from assembly metadata, then a numeric AppInfo build
    /// string, and returns 0 when neither can be read, so AppBuild is never negative from a failed
    /// parse.
    /// </summary>
    private static int ReadAppBuild()
    {
        // TryParse on a null Value (no such attribute) simply fails, so a missing attribute falls
        // through to the AppInfo branch instead of throwing.
        if (int.TryParse(System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .Cast<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildNumber")?.Value, out var b1) && b1 > 0) return b1;
        // AppInfo can throw when the MAUI platform layer is not available, for example in unit
        // tests, so the exception is swallowed and treated as build 0.
        try { return int.TryParse(Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString, out var b2) ? b2 : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Capacity of one and taken with a zero timeout, so at most one flush of queued attempts runs
    /// at a time and later callers skip instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim _flushGate = new(1, 1);
    /// <summary>
    /// Guards the read-modify-write of the pending list stored in Preferences, so concurrent queue
    /// and remove calls cannot overwrite each other's changes.
    /// </summary>
    private static readonly object _queueLock = new();

    /// <summary>
    /// Computed from server time against Start and End; see Tournament.Phase.
    /// </summary>
    public enum TournamentPhase { Upcoming, Running, Ended }

    /// <summary>
    /// Ok is success; Rejected is a 401 or 403 answer; NoNetwork is a transport failure or timeout;
    /// Failed covers any other status or exception.
    /// </summary>
    public enum PublishOutcome { Ok, NoNetwork, Rejected, Failed }

    /// <summary>
    /// Serialized as-is to the level's current path when publishing and read back by
    /// GetActiveTournamentAsync, so property names here are the stored field names.
    /// </summary>
    public class Tournament
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Desc { get; set; } = "";
        public string LevelId { get; set; } = "";    // المستوى اللي المسابقة للطلاب بتاعته
        public string Prize { get; set; } = "";      // هدف أو جائزة اختيارية
        // UTC ISO‑8601 (…Z) — التوقيت بيتحدد كده على كل الأجهزة بغض النظر عن منطقتها الزمنية
        public string StartUtc { get; set; } = "";
        public string EndUtc { get; set; } = "";
        // كل إعدادات تحدي المسابقة (الحلول المقفلة، الوقت، المعيار، الدبجر، التيم، الختام، المتاح) في نفس CircuitChallenge مع باقي تحديات الصف
        public CircuitChallenge Challenge { get; set; } = new();
        public bool ShowLeaderboard { get; set; } = true;   // إخفاء/إظهار لوحة الصدارة
        /// <summary>
        /// Copied onto the challenge by TagChallenge; an empty key becomes null there, and
        /// UploadSolutionAsync then uploads nothing.
        /// </summary>
        public string SolutionKey { get; set; } = "";        // مفتاح تشفير حلول الطلاب
        public bool IsDraft { get; set; } = false;           // مسودة = لسه مانشرتش للطلاب
        /// <summary>
        /// Only carried in the stored record; the phase logic in this class still reads Start and
        /// End.
        /// </summary>
        public int DurationMinutes { get; set; } = 0;        // >0 = مسابقة سرعة (مدة ثابتة باستمرار)
        public bool NoSeasonPoints { get; set; } = false;    // مسابقة تدريب — نتايجها ما بتدخلش في نقاط الموسم
        /// <summary>
        /// Filled by PublishTournamentDetailedAsync from StartUtc, and also written into the
        /// compact active index entry.
        /// </summary>
        public long StartAtMs { get; set; }                  // البداية بالملي ثانية من 1970 (UTC)
        public long EndAtMs { get; set; }                    // النهاية بالملي ثانية من 1970 (UTC)
        public int MinBuild { get; set; }                    // أقل نسخة تطبيق للمسابقة

        // الأوقات مخزّنة UTC (بـ Z) وبتترجع UTC
        public DateTime? Start => ParseUtc(StartUtc);
        public DateTime? End => ParseUtc(EndUtc);

        // توقيت السيرفر الموحّد — الجهاز لو ساعته متظبطة غلط بيبان المسابقة خلصت وهو لسه شغال
        public TournamentPhase Phase
        {
            // A missing or unparseable Start never yields Upcoming, and a missing End never yields
            // Ended, so a tournament with neither time is treated as always Running.
            get
            {
                // Server-aligned time, so a device with a wrong clock does not see the tournament
                // end early or start late.
                var now = ServerClock.UtcNow;
                // Strict comparisons make the exact start and end instants count as Running.
                if (Start is { } s && now < s) return TournamentPhase.Upcoming;
                if (End is { } e && now > e) return TournamentPhase.Ended;
                return TournamentPhase.Running;
            }
        }

        /// <summary>
        /// AssumeUniversal plus AdjustToUniversal gives a UTC DateTime; a string without a zone
        /// such as "2024-05-01T10:00" is read as UTC, not local, and an unparseable string gives
        /// null.
        /// </summary>
        static DateTime? ParseUtc(string? s) =>
            DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
    }

    // ربط تحدي المسابقة بيها: المعرّف، وقت الانتهاء، مفتاح الحلول، أقل نسخة
    private static void TagChallenge(Tournament t)
    {
        // Stamps the tournament id, end time, solution key and minimum build onto the embedded
        // challenge, so code that only holds the CircuitChallenge, such as UploadSolutionAsync,
        // can tell it belongs to this tournament.
        t.Challenge.TournamentId = t.Id;
        t.Challenge.TournamentEndUtc = t.EndUtc;
        // Null rather than empty, because UploadSolutionAsync skips uploading when the key is null
        // or empty.
        t.Challenge.TournamentSolutionKey = string.IsNullOrEmpty(t.SolutionKey) ? null : t.SolutionKey;
        t.Challenge.TournamentMinBuild = t.MinBuild;
    }

    /// <summary>
    /// One current tournament per level: publishing overwrites this node, and clearing deletes it.
    /// </summary>
    private static string CurrentUrl(SkillLevel level) => $"{BaseUrl}/tournaments/levels/{SkillLevels.Id(level)}/current.json";
    // لو مفيش مستوى محدد نستخدم مستوى الطالب
    private static SkillLevel? Resolve(SkillLevel? level) => level ?? ClassroomService.Instance.MyLevel;

    /// <summary>
    /// Returns the published tournament for a level, or null when there is none, it is a draft and
    /// drafts were not requested, the id is blank, or the request fails.
    /// </summary>
    public async Task<Tournament?> GetActiveTournamentAsync(bool includeDraft = false, SkillLevel? level = null)
    {
        // With no explicit level and no student level yet known there is nothing to look up, so
        // null is returned before any request.
        if (Resolve(level) is not { } lv) return null;   // مستوى الطالب لسه ما اتحددش
        // Only a lookup of the caller's own level updates TournamentGuard; peeking at another
        // level must not replace the remembered tournament.
        var ownLeague = level == null;   // فحص المستوى التاني بيمشي من غير ما يسمم حارس المستوى الأساسي
        try
        {
            // Uses the 12-second client; a timeout throws and ends up in the empty catch, which
            // returns null without touching the guard.
            var json = await _http.GetStringAsync(CurrentUrl(lv));
            // A missing node is returned as the JSON literal null, which here means there is no
            // tournament.
            if (json != "null")
            {
                var t = JsonSerializer.Deserialize<Tournament>(json, _json);
                // Blank ids are treated as no tournament, and drafts stay hidden from students
                // unless includeDraft is set.
                if (t != null && !string.IsNullOrWhiteSpace(t.Id) && (!t.IsDraft || includeDraft))
                {
                    TagChallenge(t);
                    // Older records may lack LevelId, so it is filled from the level that was
                    // actually queried.
                    if (string.IsNullOrEmpty(t.LevelId)) t.LevelId = SkillLevels.Id(lv);
                    // The tournament that was found is remembered only for the caller's own level.
                    if (ownLeague) TournamentGuard.Remember(t);
                    return t;
                }
            }
            // Reached when the node is empty, blank or a hidden draft, so the guard forgets any
            // earlier tournament; a failed request skips this line and leaves the guard unchanged.
            if (ownLeague) TournamentGuard.Remember(null);
        }
        catch { }
        // Every failure path ends here with null, so callers cannot tell "no tournament" from
        // "network error".
        return null;
    }

    /// <summary>
    /// Holds the reason for the latest failed publish: "HTTP &lt;code&gt;", "timeout" or an
    /// exception message; it is reset at the start of each publish.
    /// </summary>
    public string LastPublishError { get; private set; } = "";

    /// <summary>
    /// Convenience wrapper that reduces the detailed outcome to true only for Ok.
    /// </summary>
    public async Task<bool> PublishTournamentAsync(Tournament t, SkillLevel level) =>
        await PublishTournamentDetailedAsync(t, level) == PublishOutcome.Ok;

    // نشر المسابقة على المستوى + تسجيلها في قائمة المسابقات النشطة
    public async Task<PublishOutcome> PublishTournamentDetailedAsync(Tournament t, SkillLevel level)
    {
        // Cleared first so a successful publish does not leave an old error visible.
        LastPublishError = "";
        try
        {
            // The level argument wins over any LevelId already set on t.
            t.LevelId = SkillLevels.Id(level);
            TagChallenge(t);
            // The Unix epoch in UTC; Start and End are already UTC, so the differences are exact
            // epoch milliseconds.
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // If Start cannot be parsed, StartAtMs keeps whatever value it had. Example:
            // "1970-01-01T00:00:10Z" gives 10000.
            if (t.Start is { } s) t.StartAtMs = (long)(s - epoch).TotalMilliseconds;
            if (t.End is { } en) t.EndAtMs = (long)(en - epoch).TotalMilliseconds;
            // PUT replaces the whole current node, so fields set by earlier PATCH calls are
            // overwritten by t's own values.
            var resp = await _http.PutAsync(CurrentUrl(level),
                new StringContent(JsonSerializer.Serialize(t), Encoding.UTF8, "application/json"));
            // The second write to the active index happens only after the main record was stored.
            if (resp.IsSuccessStatusCode)
            {
                // The active index holds only start and end milliseconds, level and minimum build;
                // a failure here is swallowed and the publish still reports Ok.
                try { await _http.PutAsync($"{BaseUrl}/tournaments/active/{Uri.EscapeDataString(t.Id)}.json",
                    new StringContent(JsonSerializer.Serialize(new { s = t.StartAtMs, e = t.EndAtMs, l = t.LevelId, b = t.MinBuild }),
                        Encoding.UTF8, "application/json")); } catch { }
                return PublishOutcome.Ok;
            }
            // Stored before the status is classified, so callers can show the code for both
            // Rejected and Failed.
            LastPublishError = $"HTTP {(int)resp.StatusCode}";
            // 401 and 403 map to Rejected so callers can tell a permissions refusal from other
            // server errors.
            return (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                    resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                ? PublishOutcome.Rejected : PublishOutcome.Failed;
        }
        catch (HttpRequestException ex) { LastPublishError = ex.Message; return PublishOutcome.NoNetwork; }
        catch (TaskCanceledException) { LastPublishError = "timeout"; return PublishOutcome.NoNetwork; }
        catch (Exception ex) { LastPublishError = ex.Message; return PublishOutcome.Failed; }
    }

    // إظهار/إخفاء لوحة الصدارة بسرعة من غير ما يلمس باقي المسابقة
    public async Task<bool> SetLeaderboardVisibleAsync(bool visible, SkillLevel level)
    {
        // PATCH merges only showLeaderboard into the current node, leaving the rest of the
        // tournament untouched.
        try
        {
            var body = new StringContent(JsonSerializer.Serialize(new { showLeaderboard = visible }),
                Encoding.UTF8, "application/json");
            var r = await _http.PatchAsync(CurrentUrl(level), body);
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // مسابقة ودية: نتايجها ما تدخلش في نقاط الموسم
    public async Task<bool> SetNoSeasonPointsAsync(bool friendly, SkillLevel level)
    {
        // Same partial merge as the leaderboard toggle, for the noSeasonPoints flag.
        try
        {
            var body = new StringContent(JsonSerializer.Serialize(new { noSeasonPoints = friendly }),
                Encoding.UTF8, "application/json");
            var r = await _http.PatchAsync(CurrentUrl(level), body);
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // إغلاق المسابقة (مسح المسار الحالي)
    public async Task<bool> ClearTournamentAsync(SkillLevel level)
    {
        // Deletes only the level's current node; scores, attempts and the active index entry are
        // not removed here.
        try { var r = await _http.DeleteAsync(CurrentUrl(level)); return r.IsSuccessStatusCode; }
        catch { return false; }
    }

    // أرشيف المسابقات — قراءة عامة، كتابة للناشر بس
    public async Task<bool> ArchiveTournamentAsync(Tournament t)
    {
        try
        {
            // Uses the full leaderboard order, so the champions below are the first three
            // non-violators in points, then time, then completion order.
            var scores = await GetScoresAsync(t.Id, t.Start, t.Challenge.Id);
            // A null board means the read failed; an empty one means nobody scored. Both return
            // false before anything is written.
            if (scores == null || scores.Count == 0) return false;   // ما حدش سجّل نتيجة → ما نكتبش أرشيف فاضي
            // Violators are skipped, so a disqualified first place lets fourth place become a
            // champion; blank names get a generic label.
            var champions = scores.Where(s => !s.IsViolator).Take(3)
                .Select(s => new ArchivedChampion { Name = string.IsNullOrWhiteSpace(s.Name) ? "لاعب" : s.Name, Points = s.Points }).ToList();
            // Counts devices that attempted or scored; it returns 0 on failure, so the Math.Max
            // below keeps at least the score count.
            var participants = await GetEntrantCountAsync(t.Id);     // العدّاد: كل اللي حاولوا، مش بس اللي أرسلوا النتيجة
            // Example: 2 entrants read from attempts and scores but 3 scores present gives
            // Participants = 3.
            var data = new ArchivedTournament
            {
                Id = t.Id, Title = t.Title, Prize = t.Prize, StartUtc = t.StartUtc, EndUtc = t.EndUtc,
                Participants = Math.Max(participants, scores.Count),
                Champions = champions,
                NoSeasonPoints = t.NoSeasonPoints,
            };
            var json = JsonSerializer.Serialize(data);
            var resp = await _http.PutAsync($"{BaseUrl}/tournaments/archive/{Uri.EscapeDataString(t.Id)}.json",
                new StringContent(json, Encoding.UTF8, "application/json"));
            // Season credit happens only for non-friendly tournaments whose LevelId parses, and it
            // runs whether or not the archive PUT succeeded.
            if (!t.NoSeasonPoints && SkillLevels.Parse(t.LevelId) is { } lvA)
            {
                try { await SeasonService.Instance.CreditTournamentAsync(t.Id, scores, lvA, false); }
                catch { }
            }
            // The result reflects only the archive write; a season credit failure is swallowed and
            // does not change it.
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<List<ArchivedTournament>?> GetArchiveAsync()
    {
        try
        {
            // Reads the whole archive node in one request; each child is one tournament keyed by
            // id.
            var json = await _http.GetStringAsync($"{BaseUrl}/tournaments/archive.json");
            var list = new List<ArchivedTournament>();
            // Each child is deserialized on its own, so the child keys themselves are not used.
            if (json != "null")
            {
                using var doc = JsonDocument.Parse(json);
                foreach (var kv in doc.RootElement.EnumerateObject())
                {
                    // Entries with a blank title are dropped.
                    var t = JsonSerializer.Deserialize<ArchivedTournament>(kv.Value.GetRawText(), _json);
                    if (t != null && !string.IsNullOrWhiteSpace(t.Title)) list.Add(t);
                }
            }
            // Newest first by End, where an unparseable End sorts last, limited to the 12 most
            // recent.
            return list.OrderByDescending(a => a.End ?? DateTime.MinValue).Take(12).ToList();
        }
        catch { return null; }
    }

    /// <summary>
    /// 12-second client for small reads and writes; both clients are built with FirebaseAuthHandler
    /// as their message handler.
    /// </summary>
    private readonly HttpClient _http = new(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// 40-second client used for the bulk reads of whole attempts, solutions and debug subtrees.
    /// </summary>
    private readonly HttpClient _httpLong = new(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(40) };

    /// <summary>
    /// Compact record written by ArchiveTournamentAsync and listed by GetArchiveAsync.
    /// </summary>
    public class ArchivedTournament
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Prize { get; set; } = "";
        public string StartUtc { get; set; } = "";
        public string EndUtc { get; set; } = "";
        public int Participants { get; set; }
        public List<ArchivedChampion> Champions { get; set; } = new();
        public bool NoSeasonPoints { get; set; }   // تجريبية — ما اتحسبتش نقاطها في الموسم
        /// <summary>
        /// Parsed the same way as Tournament.End, so a zone-less string is read as UTC and failure
        /// gives null.
        /// </summary>
        public DateTime? End => DateTime.TryParse(EndUtc, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
    }
    public class ArchivedChampion
    {
        public string Name { get; set; } = "";
        public int Points { get; set; }
    }

    // ═════ تسجيل الطلاب + رفع حل الطالب للمدرس + إعادة المحاولة ═════

    // طالب مشارك في المسابقة + محاولاته ومساعداته
    public class TournamentParticipant
    {
        /// <summary>
        /// Key of the device node under scores or attempts.
        /// </summary>
        public string DeviceId { get; set; } = "";
        public string Name { get; set; } = "";
        public int Points { get; set; }
        public int Helps { get; set; }
        public List<TournamentAttempt> Attempts { get; } = new();
        /// <summary>
        /// Every flag here is derived from Attempts. Struggling example: one failed try gives
        /// TryCount 1 and not solved, which is true; two fails then a pass gives FailedTries 2,
        /// also true; a pass on the first try is false.
        /// </summary>
        public int TryCount => Attempts.Count;
        public int FailedTries => Attempts.Count(a => !a.Passed);
        public bool Solved => Attempts.Any(a => a.Passed);
        // محتاج مساعدة = فشل مرتين أو أكتر / حاول 4 مرات أو أكتر / حاول ولسه ما حلّش
        public bool Struggling => FailedTries >= 2 || TryCount >= 4 || (TryCount > 0 && !Solved);
    }

    public class TournamentAttempt
    {
        public DateTime At { get; set; }
        public int Points { get; set; }
        public bool Passed { get; set; }
        public string Debug { get; set; } = "";
    }

    /// <summary>
    /// One queued attempt as stored in Preferences: the serialized attempt body plus the full debug
    /// text posted separately after it.
    /// </summary>
    private sealed class PendingAttempt
    {
        public string TournamentId { get; set; } = "";
        public string Json { get; set; } = "";
        public string FullDebug { get; set; } = "";
    }

    /// <summary>
    /// One leaderboard row built by GetScoresAsync from the score node, then enriched with awards
    /// and violations.
    /// </summary>
    public class TournamentScore
    {
        public const string SharedRankPrefix = "🤝";
        public string DeviceId { get; set; } = "";
        public string Name { get; set; } = "";
        public string ClassCode { get; set; } = "";
        public string ClassName { get; set; } = "";
        public int Points { get; set; }
        public double TimeSec { get; set; }
        public bool TimeApprox { get; set; }
        public DateTime? CompletedAt { get; set; }
        public bool IsMe { get; set; }
        public string Award { get; set; } = "";
        public string Violation { get; set; } = "";
        /// <summary>
        /// Any non-blank violation reason marks the row, which removes it from champions and team
        /// standings.
        /// </summary>
        public bool IsViolator => !string.IsNullOrWhiteSpace(Violation);
        // مركز مشترك بيتسجل كلقب يدوي من المدرس
        public int SharedRank => ParseSharedRank(Award);

        /// <summary>
        /// Builds the award text that ParseSharedRank later reads back, so both must keep the same
        /// prefix.
        /// </summary>
        public static string SharedRankAward(int rank) => "🤝 مركز " + CylaRex.Helpers.Theme.Digits(rank) + " مشترك";

        /// <summary>
        /// Returns the first run of digits in an award that starts with the shared-rank prefix, or
        /// 0 otherwise.
        /// </summary>
        private static int ParseSharedRank(string award)
        {
            // Manual awards without the prefix are never read as shared ranks, even if they
            // contain digits.
            if (string.IsNullOrEmpty(award) || !award.StartsWith(SharedRankPrefix)) return 0;
            int value = 0;
            bool found = false;
            foreach (var ch in award)
            {
                // Accepts both ASCII and Arabic-Indic digits, so the parse works whichever form
                // Theme.Digits produced.
                int digit = ch >= '0' && ch <= '9' ? ch - '0'
                          : ch >= '٠' && ch <= '٩' ? ch - '٠' : -1;
                // Digits build the number and the first non-digit after them stops the scan.
                // Example: "🤝 مركز ١٢ مشترك" gives 1, then 12, and stops at the following space.
                if (digit >= 0) { value = value * 10 + digit; found = true; }
                else if (found) break;
            }
            // A prefix with no digit yields 0, which means no shared rank.
            return found ? value : 0;
        }
    }

    /// <summary>
    /// One class in ComputeTeamStandings. Example: non-violator scores 20, 18, 15, 12, 10 and 8
    /// give Pts = 75 from the top five and Solvers = 6, because every non-violator with that class
    /// code counts. Ties break by Solvers, then by ordinal name.
    /// </summary>
    public class TeamStanding
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public int Pts { get; set; }
        public int Solvers { get; set; }
    }

    /// <summary>
    /// Score is 0 when missing; WrongKey means a blob existed but could not be opened, while a blob
    /// that opens but fails to deserialize leaves Project null with WrongKey false.
    /// </summary>
    public sealed record OpenedSolution(string DeviceId, string Slot, Project? Project, bool WrongKey, DateTime? At, int Score);

    // تسجيل محاولة الطالب (ناجحة أو لا) — لو النت فاصل بتتحفظ وتترفع بعدين
    public async Task RecordAttemptAsync(string tournamentId, int points, bool passed, string debug)
    {
        try
        {
            // The full text is capped at 1200 characters plus an ellipsis; a null debug becomes an
            // empty string.
            var full = (debug ?? "").Trim();
            // The capped full text goes to attempts_debug, and the short version goes inside the
            // attempt itself.
            if (full.Length > 1200) full = full.Substring(0, 1200) + "…";
            var shortDebug = full;
            // Shortening tries to end at a line break between index 180 and 220; otherwise it cuts
            // at 220.
            if (shortDebug.Length > 220)
            {
                // Example: a 500-character text with its first newline from index 180 onward at
                // 200 is cut to 200 characters plus " …"; a newline first found at 260 gives a
                // hard cut at 220.
                int cut = shortDebug.IndexOf('\n', Math.Min(180, shortDebug.Length - 1));
                shortDebug = (cut > 0 && cut <= 220 ? shortDebug.Substring(0, cut) : shortDebug.Substring(0, 220)) + " …";
            }
            // The errs field is counted on the full text, so errors past the short cut still count
            // in the stats.
            var payload = JsonSerializer.Serialize(new
            {
                at = FirebaseService.ServerTimestamp,
                name = PlayerName,
                points,
                passed,
                debug = shortDebug,
                errs = CountOccurrences(full, "🔴"),
                b = AppBuild,
            });
            // Sends older queued attempts first, which keeps their server keys before the new one
            // when the network is back.
            await FlushPendingAttemptsAsync();
            // A failed post queues the same payload, so the retry sends identical JSON, including
            // the server timestamp placeholder.
            if (!await PostAttemptAsync(tournamentId, payload, full))
                QueuePendingAttempt(new PendingAttempt { TournamentId = tournamentId, Json = payload, FullDebug = full });
        }
        catch { }
    }

    /// <summary>
    /// Returns true once the attempt itself is stored; the separate debug upload is best effort and
    /// never turns a success into false.
    /// </summary>
    private async Task<bool> PostAttemptAsync(string tournamentId, string payload, string fullDebug)
    {
        try
        {
            // The device id in the path groups all of this device's attempts under one node.
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var id = Uri.EscapeDataString(tournamentId);
            // POST appends under a new generated key; the response body carries that key in its
            // "name" field.
            var resp = await _http.PostAsync($"{BaseUrl}/tournaments/{id}/attempts/{deviceId}.json",
                new StringContent(payload, Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode) return false;
            try
            {
                // رسالة الدبجر الكاملة بتتحفظ لوحدها تحت نفس مفتاح المحاولة
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // The generated key is reused, so the full debug text sits at the same key as its
                // attempt under attempts_debug.
                var key = doc.RootElement.GetProperty("name").GetString();
                // Help entries pass an empty debug text, so nothing is written for them here.
                if (!string.IsNullOrEmpty(key) && fullDebug.Length > 0)
                    await _http.PutAsync($"{BaseUrl}/tournaments/{id}/attempts_debug/{deviceId}/{key}.json",
                        new StringContent(JsonSerializer.Serialize(fullDebug), Encoding.UTF8, "application/json"));
            }
            catch { }
            // True even when the debug write failed, so the attempt is not queued again and
            // duplicated.
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The queue holds at most 30 entries: the 31st drops the oldest, so a long offline spell loses
    /// its earliest attempts.
    /// </summary>
    private static void QueuePendingAttempt(PendingAttempt attempt)
    {
        try
        {
            // Loading, trimming and saving happen under one lock so a concurrent remove cannot be
            // undone.
            lock (_queueLock)
            {
                var list = LoadPendingAttempts();
                // Only one entry is removed, which is enough because each add keeps the count at
                // 30 or fewer.
                if (list.Count >= 30) list.RemoveAt(0);
                list.Add(attempt);
                // The whole list is stored again as one JSON string under a single Preferences
                // key.
                Preferences.Set("t_pending_attempts", JsonSerializer.Serialize(list));
            }
        }
        catch { }
    }

    /// <summary>
    /// A missing key reads as "[]", and corrupt JSON yields an empty list instead of throwing, so a
    /// bad value is overwritten by the next save.
    /// </summary>
    private static List<PendingAttempt> LoadPendingAttempts()
    {
        // A JSON null gives an empty list through the ?? operator.
        try { return JsonSerializer.Deserialize<List<PendingAttempt>>(Preferences.Get("t_pending_attempts", "[]")) ?? new List<PendingAttempt>(); }
        catch { return new List<PendingAttempt>(); }
    }

    /// <summary>
    /// Retries every queued attempt in stored order; failures stay in the queue for the next call.
    /// </summary>
    public async Task FlushPendingAttemptsAsync()
    {
        // Cheap early exit so the common case with nothing queued does not touch the gate.
        if (LoadPendingAttempts().Count == 0) return;
        // A zero timeout means a flush already in progress makes this call return at once instead
        // of waiting.
        if (!await _flushGate.WaitAsync(0)) return;
        try
        {
            // The snapshot is read once; attempts queued during the loop wait for the next flush.
            foreach (var p in LoadPendingAttempts())
                if (await PostAttemptAsync(p.TournamentId, p.Json, p.FullDebug))
                    RemovePendingAttempt(p);
        }
        finally { _flushGate.Release(); }
    }

    /// <summary>
    /// Removes the first entry matching both tournament id and payload; if two identical payloads
    /// were queued, each successful post removes one of them.
    /// </summary>
    private static void RemovePendingAttempt(PendingAttempt attempt)
    {
        try
        {
            lock (_queueLock)
            {
                var list = LoadPendingAttempts();
                // Matching on content rather than position still works after QueuePendingAttempt
                // has trimmed or appended entries.
                int idx = list.FindIndex(p => p.TournamentId == attempt.TournamentId && p.Json == attempt.Json);
                if (idx < 0) return;
                list.RemoveAt(idx);
                Preferences.Set("t_pending_attempts", JsonSerializer.Serialize(list));
            }
        }
        catch { }
    }

    // رفع حل الطالب مشفّر (آخر حل + أحسن حل ناجح)
    public async Task UploadSolutionAsync(CircuitChallenge cc, string snapshotJson, bool passed, int score)
    {
        // Only challenges tagged as tournament challenges with a solution key upload anything.
        var tid = cc.TournamentId;
        if (tid == null || string.IsNullOrEmpty(cc.TournamentSolutionKey)) return;
        try
        {
            // Sealing runs on the thread pool so the caller's thread is not blocked.
            var blob = await Task.Run(() => SolutionVault.Seal(snapshotJson, cc.TournamentSolutionKey));
            var payload = JsonSerializer.Serialize(new { at = FirebaseService.ServerTimestamp, passed, score, blob, b = AppBuild });
            var url = $"{BaseUrl}/tournaments/{Uri.EscapeDataString(tid)}/solutions/{FirebaseService.GetOrCreateDeviceId()}";
            // The last submission is always overwritten, whether or not it passed.
            await _http.PutAsync(url + "/last.json", new StringContent(payload, Encoding.UTF8, "application/json"));
            var bestKey = "tsolbest_" + tid;
            // best is rewritten only for a passing score at least as high as this device's
            // remembered best; with no stored value the default -1 lets any passing score through.
            if (passed && score >= Preferences.Get(bestKey, -1))
            {
                var r = await _http.PutAsync(url + "/best.json", new StringContent(payload, Encoding.UTF8, "application/json"));
                // The local best moves only after the server accepted it, so a failed write is
                // retried on the next passing upload.
                if (r.IsSuccessStatusCode) Preferences.Set(bestKey, score);
            }
        }
        catch { }
    }

    // حلول الطلاب للمدرس — بتتفك بمفتاح المسابقة
    public async Task<List<OpenedSolution>?> GetSolutionsAsync(string tournamentId)
    {
        // Walks every device and every slot under it (the last and best nodes written by
        // UploadSolutionAsync), returning an empty list for no data and null on a failed read.
        try
        {
            // Uses the 40-second client because the whole solutions subtree is downloaded at once.
            var json = await _httpLong.GetStringAsync($"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/solutions.json");
            var list = new List<OpenedSolution>();
            // "null" means no solutions were uploaded yet, which gives an empty list rather than
            // null.
            if (json == "null") return list;
            using var doc = JsonDocument.Parse(json);
            foreach (var dev in doc.RootElement.EnumerateObject())
            {
                foreach (var slot in dev.Value.EnumerateObject())
                {
                    var v = slot.Value;
                    // Slots without a blob are skipped entirely.
                    if (!v.TryGetProperty("blob", out var blobEl)) continue;
                    var sealedBlob = JsonSerializer.Deserialize<SolutionVault.Sealed>(blobEl);
                    // A missing timestamp stays null, and a non-numeric score becomes 0.
                    DateTime? at = v.TryGetProperty("at", out var atEl) ? FirebaseService.ParseTimestamp(atEl) : null;
                    int score = v.TryGetProperty("score", out var sc) && sc.ValueKind == JsonValueKind.Number ? sc.GetInt32() : 0;
                    // Opening runs on the thread pool per slot; a null result with a blob present
                    // is reported as WrongKey.
                    var opened = sealedBlob == null ? null : await Task.Run(() => SolutionVault.Open(sealedBlob));
                    Project? project = null;
                    try { if (opened != null) project = JsonSerializer.Deserialize<Project>(opened); }
                    catch { }
                    // Device and slot names come from the JSON keys, so each device can produce up
                    // to two entries.
                    list.Add(new OpenedSolution(dev.Name, slot.Name, project, sealedBlob != null && opened == null, at, score));
                }
            }
            return list;
        }
        catch { return null; }
    }

    // رسايل الدبجر الكاملة لطالب واحد
    public async Task<string?> GetAttemptDebugTextAsync(string tournamentId, string deviceId)
    {
        try
        {
            // Reads every full debug text stored for one device, keyed by attempt.
            var json = await _httpLong.GetStringAsync($"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/attempts_debug/{deviceId}.json");
            if (json == "null") return null;
            using var doc = JsonDocument.Parse(json);
            // A non-object root, such as a single string, gives null.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var sb = new StringBuilder();
            foreach (var kv in doc.RootElement.EnumerateObject())
            {
                var text = kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString() : null;
                if (string.IsNullOrWhiteSpace(text)) continue;
                // A separator line goes between texts, never before the first, and texts follow
                // the server's key order.
                if (sb.Length > 0) sb.AppendLine("\n──────────────");
                sb.Append(text);
            }
            // Null when every entry was blank or not a string.
            return sb.Length == 0 ? null : sb.ToString();
        }
        catch { return null; }
    }

    // مسجّلي المسابقة + محاولاتهم — للمدرس: يعرف مين بيحل وفين ناس بتاخد وقتها
    public async Task<List<TournamentParticipant>?> GetParticipantsAsync(string tournamentId)
    {
        try
        {
            // Keyed by device id, so devices that scored and devices that only attempted merge
            // into one participant each.
            var map = new Dictionary<string, TournamentParticipant>();
            // Scores are read first, so their names and points win over values found in attempts.
            var scoresJson = await _http.GetStringAsync($"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/scores.json");
            if (scoresJson != "null")
            {
                using var doc = JsonDocument.Parse(scoresJson);
                foreach (var kv in doc.RootElement.EnumerateObject())
                {
                    var p = new TournamentParticipant { DeviceId = kv.Name };
                    var v = kv.Value;
                    if (v.TryGetProperty("name", out var nm)) p.Name = nm.GetString() ?? "";
                    if (v.TryGetProperty("points", out var pt)) p.Points = pt.GetInt32();
                    map[kv.Name] = p;
                }
            }
            // Attempts come from the 40-second client because the whole subtree is read.
            var attJson = await _httpLong.GetStringAsync($"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/attempts.json");
            if (attJson != "null")
            {
                using var doc = JsonDocument.Parse(attJson);
                foreach (var devProp in doc.RootElement.EnumerateObject())
                {
                    // A device with attempts but no score still appears, with zero points.
                    if (!map.TryGetValue(devProp.Name, out var p))
                    {
                        p = new TournamentParticipant { DeviceId = devProp.Name };
                        map[devProp.Name] = p;
                    }
                    foreach (var att in devProp.Value.EnumerateObject())
                    {
                        var v = att.Value;
                        // Help entries only raise the help count and never become attempts, so
                        // they do not affect TryCount or Struggling.
                        if (IsHelpEntry(v)) { p.Helps++; continue; }
                        var a = new TournamentAttempt();
                        if (v.TryGetProperty("points", out var pt)) a.Points = pt.GetInt32();
                        if (v.TryGetProperty("passed", out var ps)) a.Passed = ps.GetBoolean();
                        if (v.TryGetProperty("debug", out var dbg)) a.Debug = dbg.GetString() ?? "";
                        // A name from an attempt is used only when the score node gave none.
                        if (v.TryGetProperty("name", out var nm) && string.IsNullOrEmpty(p.Name)) p.Name = nm.GetString() ?? "";
                        // Attempts without a parsable time keep the default DateTime and sort
                        // first below.
                        if (v.TryGetProperty("at", out var at) && FirebaseService.ParseTimestamp(at) is { } att2) a.At = att2;
                        p.Attempts.Add(a);
                    }
                    // Oldest first, so the attempt list reads in time order.
                    p.Attempts.Sort((x, y) => x.At.CompareTo(y.At));
                }
            }
            // Highest points first, then solvers before non-solvers at equal points.
            return map.Values
                .OrderByDescending(p => p.Points)
                .ThenByDescending(p => p.Solved)
                .ToList();
        }
        catch { return null; }
    }

    // تسجيل درجة الطالب — بتتكتب بس لو أعلى من المسجّلة
    public async Task<bool> SubmitScoreAsync(string tournamentId, int points, double timeSec = 0)
    {
        try
        {
            // Writes only when the new points beat the stored points; at equal points it fills
            // missing time or class fields.
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var url = $"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/scores/{deviceId}.json";
            var classCode = ClassroomService.Instance.JoinedClassCode ?? "";
            var className = ClassroomService.Instance.JoinedClassName;
            // -1 means no stored score, so any points, even 0, count as higher.
            int existingPoints = -1;
            double existingTime = 0;
            bool hasClass = false;
            // A failed read returns false before writing, so a network error cannot overwrite a
            // higher score with a lower one.
            try
            {
                var current = await _http.GetStringAsync(url);
                if (current != "null")
                {
                    using var doc = JsonDocument.Parse(current);
                    if (doc.RootElement.TryGetProperty("points", out var ep)) existingPoints = ep.GetInt32();
                    if (doc.RootElement.TryGetProperty("timeSec", out var et) && et.ValueKind == JsonValueKind.Number) existingTime = et.GetDouble();
                    // A class code stored as an empty string counts as missing, so it can be
                    // filled later.
                    hasClass = doc.RootElement.TryGetProperty("classCode", out var ec) && !string.IsNullOrEmpty(ec.GetString());
                }
            }
            catch { return false; }
            // A lower score is treated as success without writing, since the better stored result
            // stands.
            if (points < existingPoints) return true;
            // At equal points the stored completion time is kept, so the leaderboard tie-break is
            // not reset.
            if (points == existingPoints)
            {
                // نفس الدرجة: نكمّل بس الوقت أو الصف لو ناقصين
                var patch = new Dictionary<string, object?>();
                // Example: a stored timeSec of 0 and a new 73.46 patches timeSec to 73.5; a stored
                // 60 is left unchanged.
                if (timeSec >= 1 && existingTime < 1) patch["timeSec"] = Math.Round(timeSec, 1);
                // The class is added only when missing, so moving to another class never rewrites
                // an existing entry.
                if (!hasClass && classCode.Length > 0)
                {
                    patch["classCode"] = classCode;
                    patch["className"] = className;
                }
                // The build number is patched only alongside a real change.
                if (patch.Count > 0)
                {
                    patch["b"] = AppBuild;
                    await _http.PatchAsync(url, new StringContent(JsonSerializer.Serialize(patch), Encoding.UTF8, "application/json"));
                }
                return true;
            }
            // A higher score replaces the whole node, resetting name, time, completion time and
            // class together.
            var data = new Dictionary<string, object?>
            {
                ["name"] = PlayerName,
                ["points"] = points,
                ["timeSec"] = Math.Round(timeSec, 1),
                ["completedAt"] = FirebaseService.ServerTimestamp,
                ["b"] = AppBuild,
            };
            if (classCode.Length > 0)
            {
                data["classCode"] = classCode;
                data["className"] = className;
            }
            // PUT drops any other fields the old node had.
            var r = await _http.PutAsync(url, new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json"));
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> UpdatePlayerNameAsync(string tournamentId, string name)
    {
        // A null name is treated as empty and surrounding spaces are trimmed.
        name = (name ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name)) return false;
        // The name is saved locally before the network call, so it is kept even when the PATCH
        // fails.
        SetPlayerName(name);
        try
        {
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var tid = Uri.EscapeDataString(tournamentId);
            var body = new StringContent(JsonSerializer.Serialize(new { name }), Encoding.UTF8, "application/json");
            var r = await _http.PatchAsync($"{BaseUrl}/tournaments/{tid}/scores/{deviceId}.json", body);
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // تعديل اسم طالب في لوحة الصدارة (للمدرس)
    public async Task<bool> UpdateScoreNameAsync(string tournamentId, string deviceId, string name)
    {
        // The teacher variant escapes the device id and changes only the given device's name.
        name = (name ?? "").Trim();
        // Blank names or device ids return false without a request.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(deviceId)) return false;
        try
        {
            var tid = Uri.EscapeDataString(tournamentId);
            var did = Uri.EscapeDataString(deviceId);
            var body = new StringContent(JsonSerializer.Serialize(new { name }), Encoding.UTF8, "application/json");
            var r = await _http.PatchAsync($"{BaseUrl}/tournaments/{tid}/scores/{did}.json", body);
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // لوحة الصدارة: الدرجة ↓ ثم الوقت ↑ ثم وقت الإنهاء
    public async Task<List<TournamentScore>?> GetScoresAsync(string tournamentId, DateTime? startUtc = null, string? challengeId = null)
    {
        try
        {
            // Marks this device's own row with IsMe.
            var myId = FirebaseService.GetOrCreateDeviceId();
            var json = await _http.GetStringAsync($"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/scores.json");
            var list = new List<TournamentScore>();
            if (json != "null")
            {
                using var doc = JsonDocument.Parse(json);
                foreach (var kv in doc.RootElement.EnumerateObject())
                {
                    var v = kv.Value;
                    // Rows are built from the score node, keyed by device.
                    var s = new TournamentScore { DeviceId = kv.Name, IsMe = kv.Name == myId };
                    if (v.TryGetProperty("name", out var nm)) s.Name = nm.GetString() ?? "";
                    if (v.TryGetProperty("classCode", out var cc)) s.ClassCode = cc.GetString() ?? "";
                    if (v.TryGetProperty("className", out var cn)) s.ClassName = cn.GetString() ?? "";
                    if (v.TryGetProperty("points", out var pt)) s.Points = pt.GetInt32();
                    if (v.TryGetProperty("timeSec", out var ts) && ts.ValueKind == JsonValueKind.Number) s.TimeSec = ts.GetDouble();
                    if (v.TryGetProperty("completedAt", out var ca)) s.CompletedAt = FirebaseService.ParseTimestamp(ca);
                    // When both completedAt and solvedAt are present, solvedAt wins.
                    if (v.TryGetProperty("solvedAt", out var sa) && FirebaseService.ParseTimestamp(sa) is { } solved) s.CompletedAt = solved;
                    list.Add(s);
                }
            }

            // اللي ما عندهمش وقت: نجيبه من نتايج الصف
            var missingTime = list.Where(s => s.TimeSec < 1).Select(s => s.DeviceId).ToHashSet();
            // Rows with a time under one second count as having no time and are looked up from
            // class results.
            if (missingTime.Count > 0)
            {
                // Falls back to the tournament id as the challenge id when none is given.
                var times = await GetClassSolveTimesAsync(challengeId ?? tournamentId, missingTime);
                if (times != null)
                {
                    foreach (var s in list)
                    {
                        // Only rows still missing a time are filled from class results.
                        if (s.TimeSec < 1 && times.TryGetValue(s.DeviceId, out var t))
                        {
                            s.TimeSec = t;
                            s.TimeApprox = false;
                            // Only the teacher writes a recovered time back to the score node; the
                            // PATCH is not awaited and its result is ignored.
                            if (ClassroomService.Instance.IsTeacher)
                            {
                                var body = JsonSerializer.Serialize(new { timeSec = Math.Round(t, 1) });
                                // The device id comes from a JSON key and is placed in the path
                                // without escaping.
                                _ = _http.PatchAsync($"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/scores/{s.DeviceId}.json",
                                    new StringContent(body, Encoding.UTF8, "application/json"));
                            }
                        }
                    }
                }
            }

            // A failed awards or violations read leaves those fields empty instead of failing the
            // whole board.
            var awards = await GetAwardsAsync(tournamentId);
            if (awards != null)
                foreach (var s in list)
                    if (awards.TryGetValue(s.DeviceId, out var award)) s.Award = award;

            // A violation reason marks the row, which later excludes it from champions and team
            // standings.
            var violations = await GetViolationsAsync(tournamentId);
            if (violations != null)
                foreach (var s in list)
                    if (violations.TryGetValue(s.DeviceId, out var reason)) s.Violation = reason;

            // Example: 20 points in 50 s beats 20 points in 80 s, and both beat 20 points with no
            // time, because times under one second sort as double.MaxValue; missing completion
            // times sort last.
            return list
                .OrderByDescending(s => s.Points)
                .ThenBy(s => s.TimeSec >= 1 ? s.TimeSec : double.MaxValue)
                .ThenBy(s => s.CompletedAt ?? DateTime.MaxValue)
                .ToList();
        }
        catch { return null; }
    }

    // ترتيب الفرق (الصفوف): مجموع أعلى TeamTopN درجات في كل صف
    public static List<TeamStanding> ComputeTeamStandings(List<TournamentScore> board) =>
        board.Where(s => !s.IsViolator && !string.IsNullOrEmpty(s.ClassCode))
            .GroupBy(s => s.ClassCode)
            .Select(g => new TeamStanding
            {
                Code = g.Key,
                Name = g.Select(s => s.ClassName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? g.Key,
                Pts = g.OrderByDescending(s => s.Points).Take(TeamTopN).Sum(s => s.Points),
                Solvers = g.Count(),
            })
            .OrderByDescending(t => t.Pts)
            .ThenByDescending(t => t.Solvers)
            .ThenBy(t => t.Name, StringComparer.Ordinal)
            .ToList();

    // أوقات الحل من نتايج الصفوف اللي الجهاز ده عضو فيها
    private async Task<Dictionary<string, double>?> GetClassSolveTimesAsync(string challengeId, ICollection<string> deviceIds)
    {
        try
        {
            // Classes come from the joined class plus every class this device manages, without
            // duplicates; with none the result is null and no time is filled.
            var codes = new List<string>();
            var joined = ClassroomService.Instance.JoinedClassCode;
            if (joined != null) codes.Add(joined);
            foreach (var mc in ClassroomService.Instance.GetMyClasses())
                if (!codes.Contains(mc.Code)) codes.Add(mc.Code);
            // Example: a student joined to one class queries just that class; a teacher with three
            // classes queries three.
            if (codes.Count == 0) return null;
            var chId = Uri.EscapeDataString(challengeId);

            // Shallow reads fetch only device keys per class, in parallel, and a failed class
            // reads as "null" so the others still count.
            var shallow = await Task.WhenAll(codes.Select(async code =>
            {
                try
                {
                    var js = await _http.GetStringAsync($"{BaseUrl}/classrooms/{Uri.EscapeDataString(code)}/results.json?shallow=true");
                    return (Code: code, Json: js);
                }
                catch { return (Code: code, Json: "null"); }
            }));

            // Maps each wanted device to the classes where it has results, so the detailed reads
            // below skip classes without that device.
            var deviceClasses = new Dictionary<string, List<string>>();
            foreach (var (code, js) in shallow)
            {
                if (js == "null") continue;
                using var doc = JsonDocument.Parse(js);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                foreach (var kv in doc.RootElement.EnumerateObject())
                {
                    // Devices not asked for are ignored even when present in a class.
                    if (!deviceIds.Contains(kv.Name)) continue;
                    if (!deviceClasses.TryGetValue(kv.Name, out var lst))
                        deviceClasses[kv.Name] = lst = new List<string>();
                    lst.Add(code);
                }
            }

            // One task per device; inside it the classes are tried in order and the first usable
            // time wins.
            var found = await Task.WhenAll(deviceClasses.Select(async kv =>
            {
                foreach (var code in kv.Value)
                {
                    try
                    {
                        var js = await _http.GetStringAsync($"{BaseUrl}/classrooms/{Uri.EscapeDataString(code)}/results/{kv.Key}/{chId}.json");
                        if (js == "null") continue;
                        using var doc = JsonDocument.Parse(js);
                        var t = BestSolveTime(doc.RootElement);
                        // A time under one second counts as unusable, and the next class is tried.
                        if (t >= 1) return (Device: kv.Key, Time: t);
                    }
                    catch { }
                }
                // A device with no usable time in any class returns 0 and is left out of the
                // result.
                return (Device: kv.Key, Time: 0d);
            }));

            // Only real times of one second or more are returned.
            var result = new Dictionary<string, double>();
            foreach (var (device, time) in found)
                if (time >= 1) result[device] = time;
            return result;
        }
        catch { return null; }
    }

    // وقت أول محاولة ناجحة في السجل، ولو مفيش نستخدم الوقت العام
    private static double BestSolveTime(JsonElement root)
    {
        // Only a literal JSON true counts as passed; strings or numbers do not.
        static bool Passed(JsonElement v) => v.TryGetProperty("passed", out var p) && p.ValueKind == JsonValueKind.True;

        // A missing or non-object result gives 0, which callers treat as no time.
        if (root.ValueKind != JsonValueKind.Object) return 0;
        double fallback = 0;
        // The top-level timeSec is the fallback when history has no usable passing entry.
        if (root.TryGetProperty("timeSec", out var ts) && ts.ValueKind == JsonValueKind.Number) fallback = ts.GetDouble();
        double best = double.MaxValue;
        // Among passing history entries with a time of one second or more, the one with the
        // earliest at wins.
        if (root.TryGetProperty("history", out var hist) && hist.ValueKind == JsonValueKind.Object)
        {
            double earliest = double.MaxValue;
            foreach (var h in hist.EnumerateObject())
            {
                var v = h.Value;
                // Failed or malformed history entries are skipped.
                if (v.ValueKind != JsonValueKind.Object || !Passed(v)) continue;
                // Times under one second are not accepted.
                if (!v.TryGetProperty("timeSec", out var t) || t.ValueKind != JsonValueKind.Number || t.GetDouble() < 1) continue;
                // An entry without a numeric at gets double.MaxValue, which never beats the
                // starting earliest, so it is never chosen.
                double at = v.TryGetProperty("at", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDouble() : double.MaxValue;
                // Example: passes at 1000 with 90 s and at 500 with 120 s return 120 s, the
                // earlier pass, not the shorter time.
                if (at < earliest)
                {
                    earliest = at;
                    best = t.GetDouble();
                }
            }
        }
        // If no entry qualified, the top-level timeSec is returned, which may itself be 0.
        return best == double.MaxValue ? fallback : best;
    }

    // إحصائيات المسابقة للمدرّس
    public class TournamentStats
    {
        /// <summary>
        /// Union of device keys under attempts and under scores.
        /// </summary>
        public int Participants;         // كل اللي حاولوا أو سجّلوا نتيجة
        public int Evaluations;          // عدد مرات ضغط "قيّم الدائرة"
        public int Solves;               // عدد النجاحات
        public int Solvers;              // عدد الطلاب اللي نجحوا
        /// <summary>
        /// Example: 7 solvers out of 20 participants gives 35, and zero participants gives 0
        /// instead of a division by zero.
        /// </summary>
        public int SuccessRatePct => Participants == 0 ? 0 : (int)Math.Round(100.0 * Solvers / Participants);
        public int ErrorsFixed;          // العيوب اللي الدبجر كشفها (مسارات الخطأ اللي الطالب مرّ عليها)
        public string TopErrorCategory = ""; // أكثر فئة عيب ظهرت في رسائل الدبجر
        public TimeSpan? FastestSolve;   // أسرع حلّ
        public int TopScore;             // أعلى درجة
        /// <summary>
        /// Score nodes with 20 points or more count as perfect solves.
        /// </summary>
        public int PerfectSolves;        // عدد الدرجات اللي وصلت 20 نقطة أو أكتر
    }

    /// <summary>
    /// Aggregates attempts and scores in one pass each; any failure is logged and gives null.
    /// </summary>
    public async Task<TournamentStats?> GetTournamentStatsAsync(string tournamentId)
    {
        try
        {
            // All counters start at zero and are filled from both subtrees below.
            var s = new TournamentStats();
            var tid = Uri.EscapeDataString(tournamentId);

            // محاولات ودبجر — هنا جوهر التشخيص
            var attJson = await _httpLong.GetStringAsync($"{BaseUrl}/tournaments/{tid}/attempts.json");
            // A set, so a device present in both attempts and scores counts once.
            var tries = new HashSet<string>();                          // الطلاب اللي حاولوا
            var catCounts = new Dictionary<string, int>();              // فئات العيوب
            // A missing attempts subtree just leaves the attempt counters at zero.
            if (attJson != "null")
            {
                using var doc = JsonDocument.Parse(attJson);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var dev in doc.RootElement.EnumerateObject())
                    {
                        if (dev.Value.ValueKind != JsonValueKind.Object) continue;
                        // Every device node is a participant, even when it holds only help
                        // entries.
                        tries.Add(dev.Name);
                        DateTime? firstAt = null, firstPass = null;
                        var solved = false;
                        foreach (var att in dev.Value.EnumerateObject())
                        {
                            // Help entries are not evaluations and never count toward solves or
                            // errors.
                            if (IsHelpEntry(att.Value)) continue;
                            s.Evaluations++;
                            DateTime at = default;
                            // The assignment inside the condition copies the parsed time; a
                            // default DateTime counts as not parsed.
                            bool atOk = att.Value.TryGetProperty("at", out var atEl)
                                && FirebaseService.ParseTimestamp(atEl) is { } aDt && (at = aDt) != default;
                            // A missing passed field counts as a failure.
                            bool passed = att.Value.TryGetProperty("passed", out var pEl) && pEl.GetBoolean();
                            if (atOk)
                            {
                                // Tracks the earliest attempt time of the device, passed or
                                // failed.
                                if (firstAt == null || at < firstAt) firstAt = at;
                            }
                            if (passed)
                            {
                                s.Solves++; solved = true;
                                if (atOk)
                                {
                                    // Tracks the earliest passing time, which ends the solve
                                    // duration.
                                    if (firstPass == null || at < firstPass) firstPass = at;
                                }
                            }
                            else
                            {
                                // Only failed attempts add to the error counts and categories.
                                var db = att.Value.TryGetProperty("debug", out var dbEl) ? dbEl.GetString() ?? "" : "";
                                // عدد العيوب: من الحقل errs لو موجود، وإلا من علامات 🔴 في رسالة الدبجر
                                s.ErrorsFixed += att.Value.TryGetProperty("errs", out var er) && er.ValueKind == JsonValueKind.Number
                                    ? er.GetInt32() : CountOccurrences(db, "🔴");
                                // التاج الثابت بيجي من الدبجر مباشرة، مش من تخمين تراكيب الرسالة
                                var first = (db.Split('\n').FirstOrDefault() ?? "");
                                // Categories come from a first debug line starting with the tag
                                // marker, split on bullets. Example: "🏷 wiring • order" adds one
                                // each to "wiring" and "order".
                                if (first.StartsWith("🏷", StringComparison.Ordinal))
                                    foreach (var c in first.Replace("🏷", "").Split('•', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                                        catCounts[c] = catCounts.GetValueOrDefault(c) + 1;
                            }
                        }
                        // A device counts once as a solver however many times it passed.
                        if (solved) s.Solvers++;
                        // Only a first pass strictly after the first attempt gives a duration, so
                        // a pass on the very first try adds none.
                        if (firstAt is { } fa && firstPass is { } fp && fp > fa)
                        {
                            var d = fp - fa;           // من أول محاولة لحد أول نجاح
                            if (s.FastestSolve == null || d < s.FastestSolve) s.FastestSolve = d;
                        }
                    }
                }
            }

            // الدرجات: 20 نقطة أو أكتر = حل كامل
            TimeSpan? fastest = null;
            // Scores are read after attempts and add any device that scored without attempts.
            var scoresJson = await _httpLong.GetStringAsync($"{BaseUrl}/tournaments/{tid}/scores.json");
            if (scoresJson != "null")
            {
                using var doc = JsonDocument.Parse(scoresJson);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var sp in doc.RootElement.EnumerateObject())
                    {
                        // Added before the kind check, so even a malformed score node counts as a
                        // participant.
                        tries.Add(sp.Name);
                        if (sp.Value.ValueKind != JsonValueKind.Object) continue;
                        if (sp.Value.TryGetProperty("points", out var pt) && pt.ValueKind == JsonValueKind.Number)
                        {
                            // Non-integer numbers are truncated to int.
                            int pts = pt.TryGetInt32(out var pi) ? pi : (int)pt.GetDouble();
                            if (pts > s.TopScore) s.TopScore = pts;
                            // The 20-point threshold is the only rule for a perfect solve.
                            if (pts >= 20) s.PerfectSolves++;
                        }
                        // Only score times of 60 seconds or more are considered for the fastest
                        // time from scores.
                        if (sp.Value.ValueKind == JsonValueKind.Object && sp.Value.TryGetProperty("timeSec", out var ts)
                            && ts.ValueKind == JsonValueKind.Number && ts.GetDouble() >= 60)
                        { var span = TimeSpan.FromSeconds(ts.GetDouble()); if (fastest == null || span < fastest) fastest = span; }
                    }
                }
            }
            // When any score qualified, its shortest time replaces the duration measured from
            // attempts.
            if (fastest != null) s.FastestSolve = fastest;
            // The category with the highest count; on ties the first one reached in enumeration
            // order wins.
            s.TopErrorCategory = catCounts.Count == 0 ? "" : catCounts.OrderByDescending(kv => kv.Value).First().Key;
            // Set last, after both passes have filled the device set.
            s.Participants = tries.Count;      // اللي حاولوا ولو محصلوش النجاح
            return s;
        }
        catch (Exception ex) { CrashLogger.Write("GetTournamentStatsAsync", ex); return null; }
    }

    /// <summary>
    /// Counts non-overlapping ordinal matches; an empty haystack gives 0.
    /// </summary>
    private static int CountOccurrences(string s, string sub)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        int count = 0, idx = 0;
        // Moving past the whole match keeps counts non-overlapping. Example: two 🔴 markers give 2.
        while ((idx = s.IndexOf(sub, idx, StringComparison.Ordinal)) >= 0)
        {
            count++;
            idx += sub.Length;
        }
        return count;
    }

    // عدد أجهزة الطلاب اللي حاولت المسابقة — بيشمل اللي ما حصلوش النجاح (مش بس اللي أرسلوا النتيجة)
    public async Task<int> GetEntrantCountAsync(string tournamentId)
    {
        // Shallow reads return only device keys, so large attempt subtrees are not downloaded.
        try
        {
            var id = Uri.EscapeDataString(tournamentId);
            var devices = new HashSet<string>();
            // Attempts first, then scores, merged into one set.
            foreach (var leaf in new[] { "attempts", "scores" })   // محاولاتهم + اللي أرسلوا نتيجة
            {
                // Any failed read throws and makes the whole count 0.
                var json = await _http.GetStringAsync($"{BaseUrl}/tournaments/{id}/{leaf}.json?shallow=true");
                if (json == "null") continue;
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                foreach (var kv in doc.RootElement.EnumerateObject()) devices.Add(kv.Name);
            }
            // Example: 5 devices with attempts and 6 with scores, 4 of them shared, gives 7.
            return devices.Count;
        }
        catch { return 0; }
    }

    // لقب/أوسمة تخصيصية يدويّة من المدرّس (بديل عن المركز التلقائي) — بتحلّ محلّه للي محدده بس
    public async Task<Dictionary<string, string>?> GetAwardsAsync(string tournamentId)
    {
        // Values may be a bare string or an object with a title; blank values are skipped.
        try
        {
            var js = await _http.GetStringAsync($"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/awards.json");
            var d = new Dictionary<string, string>();
            if (js != "null")
            {
                using var doc = JsonDocument.Parse(js);
                foreach (var kv in doc.RootElement.EnumerateObject())
                {
                    // An object without a title, or a title that is not a string, yields no award.
                    var t = kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString()
                          : kv.Value.TryGetProperty("title", out var tt) ? tt.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(t)) d[kv.Name] = t!;
                }
            }
            // An empty dictionary means no awards, while null means the read failed.
            return d;
        }
        catch { return null; }
    }
    /// <summary>
    /// Trims the title; an empty title deletes the award, otherwise the title is stored as a JSON
    /// string.
    /// </summary>
    public async Task<bool> SetAwardAsync(string tournamentId, string deviceId, string title)
    {
        try
        {
            var url = $"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/awards/{Uri.EscapeDataString(deviceId)}.json";
            title = (title ?? "").Trim();
            // Clearing returns the delete's status, so removing an award that does not exist still
            // succeeds when the server accepts it.
            if (string.IsNullOrEmpty(title)) return (await _http.DeleteAsync(url)).IsSuccessStatusCode;
            var body = new StringContent(JsonSerializer.Serialize(title), Encoding.UTF8, "application/json");
            return (await _http.PutAsync(url, body)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // المخالفين: جهاز الطالب → سبب المخالفة
    public async Task<Dictionary<string, string>?> GetViolationsAsync(string tournamentId)
    {
        // Same layout as awards: a bare string or an object with a reason field.
        try
        {
            var json = await _http.GetStringAsync($"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/violations.json");
            var d = new Dictionary<string, string>();
            if (json != "null")
            {
                using var doc = JsonDocument.Parse(json);
                foreach (var kv in doc.RootElement.EnumerateObject())
                {
                    // A non-string reason inside an object yields no violation.
                    var r = kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString()
                          : kv.Value.TryGetProperty("reason", out var rr) ? rr.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(r)) d[kv.Name] = r!;
                }
            }
            return d;
        }
        catch { return null; }
    }
    /// <summary>
    /// Returns null both when this device has no violation and when the read failed.
    /// </summary>
    public async Task<string?> GetMyViolationReasonAsync(string tournamentId)
    {
        var all = await GetViolationsAsync(tournamentId);
        // Looks up this device's own id in the full violation map.
        return all != null && all.TryGetValue(FirebaseService.GetOrCreateDeviceId(), out var r) ? r : null;
    }
    /// <summary>
    /// Trims the reason; an empty reason deletes the violation, otherwise the reason is stored as a
    /// JSON string.
    /// </summary>
    public async Task<bool> SetViolationAsync(string tournamentId, string deviceId, string reason)
    {
        try
        {
            var url = $"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/violations/{Uri.EscapeDataString(deviceId)}.json";
            reason = (reason ?? "").Trim();
            // A null reason also ends up here after trimming.
            if (string.IsNullOrEmpty(reason))
                return (await _http.DeleteAsync(url)).IsSuccessStatusCode;   // سبب فاضي = إلغاء المخالفة
            var body = new StringContent(JsonSerializer.Serialize(reason), Encoding.UTF8, "application/json");
            return (await _http.PutAsync(url, body)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ═════ بروفة المدرس: يجرب التحدي بنفسه قبل النشر ═════

    public DateTime? RehearsalStartedAt { get; private set; }
    /// <summary>
    /// Filled by LogRehearsalAttempt in memory only and reset by BeginRehearsal.
    /// </summary>
    public List<TournamentAttempt> RehearsalLog { get; } = new();

    /// <summary>
    /// Resets the rehearsal so the teacher starts as a fresh student: the log, the per-challenge
    /// local counters and the saved work file for that challenge.
    /// </summary>
    public void BeginRehearsal(string rehearsalChallengeId)
    {
        RehearsalLog.Clear();
        // Local time, used only for the rehearsal.
        RehearsalStartedAt = DateTime.Now;
        // These keys include the best score, bonus and first-pass time that LocalPointsFor and
        // LocalTimeFor read, so stale values cannot leak into the rehearsal.
        foreach (var prefix in new[] { "ccpassed_", "ccattempts_", "ccbonus_", "ccbest_", "ccfirstpass_", "cctime_", "ccstarted_", "cctimerstop_" })
            Preferences.Remove(prefix + rehearsalChallengeId);
        try
        {
            // A failed delete is ignored and the rest of the reset stays in place.
            var path = Path.Combine(FileSystem.AppDataDirectory, "ChallengeSaves", rehearsalChallengeId + ".json");
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// A null debug text is stored as empty.
    /// </summary>
    public void LogRehearsalAttempt(int points, bool passed, string debug) =>
        RehearsalLog.Add(new TournamentAttempt { At = DateTime.Now, Points = points, Passed = passed, Debug = (debug ?? "").Trim() });

    /// <summary>
    /// Returns null when nothing was logged, otherwise a short summary of what the teacher tried.
    /// </summary>
    public string? BuildRehearsalReport()
    {
        var log = RehearsalLog;
        // Checked first because Max below would throw on an empty log.
        if (log.Count == 0) return null;
        int total = log.Count;
        int fails = log.Count(a => !a.Passed);
        bool passed = log.Any(a => a.Passed);
        int bestPoints = log.Max(a => a.Points);
        // Newest failing debug texts first, at most two. Example: failures A, B, C in order give C
        // then B.
        var lastDebugs = log.Where(a => !a.Passed && !string.IsNullOrWhiteSpace(a.Debug))
            .Select(a => a.Debug).Reverse().Take(2).ToList();
        var debugPart = lastDebugs.Count == 0 ? ""
            : "\n🐞 رسايل الدبجر اللي ظهرت (دي اللي الطلاب هيشوفوها):\n" + string.Join("\n---\n", lastDebugs) + "\n";
        // The tip depends on coverage: both passed and failed runs, only passes, or only failures.
        var tip = passed && fails > 0
            ? "✅ غطيت مسار النجاح ورسائل الأخطاء — شفت تجربة الطالب من كل جوانبها."
            : passed
                ? "💡 شفت مسار النجاح. جرّب كمان حل غلط متعمد (وصلة ناقصة / ترتيب معكوس / حساس من غير else) عشان تشوف رسايل الدبجر اللي هتظهر للطلاب."
                : "💡 جرّبت سيناريوهات الأخطاء. لو حابب، جرّب الحل الصح مرة عشان تشوف رسالة النجاح والدرجة اللي هياخدها الطالب.";
        // Example: 3 attempts with 2 failures and 1 pass give the header with "(2 … + …)", then
        // the best passing score.
        return string.Concat(
            $"🔬 غطيت {total} سيناريو",
            fails > 0 && passed ? $" ({fails} خطأ 🐞 + مسار النجاح ✅)" : fails > 0 ? $" ({fails} خطأ 🐞)" : " (نجاح ✅)",
            "\n",
            passed ? $"🏁 درجة الحل الناجح: {bestPoints} نقطة\n" : "",
            debugPart,
            "\n",
            tip);
    }

    // ═════ النقاط والمساعدات ═════

    public static int? LocalPointsFor(string challengeId)
    {
        // Returns best plus bonus from local counters only, with no help penalty and no server
        // cap; -1 means never passed, which gives null.
        int best = Preferences.Get("ccbest_" + challengeId, -1);
        if (best < 0) return null;
        int bonus = Preferences.Get("ccbonus_" + challengeId, 0);
        // Example: best 15 and bonus 8 give 23.
        return best + bonus;
    }

    // بونص المحاولة: الأولى 10، التانية 8، التالتة 4، الرابعة 2، بعد كده 0
    private static int BonusForTry(int tryNo) => tryNo switch
    {
        <= 1 => 10,
        2 => 8,
        3 => 4,
        4 => 2,
        _ => 0,
    };

    // الدرجة اللي بتتسجل: أحسن درجة + البونص (بحد عدد المحاولات على السيرفر) − خصم المساعدات
    public async Task<int?> PointsForSubmissionAsync(string challengeId, string tournamentId)
    {
        // Local best and bonus are the starting point; no stored best means nothing to submit.
        int best = Preferences.Get("ccbest_" + challengeId, -1);
        if (best < 0) return null;
        int bonus = Preferences.Get("ccbonus_" + challengeId, 0);
        int helps = HelpsUsed(challengeId);
        try
        {
            // Server counts win over local ones, since help and attempt entries are stored on the
            // server.
            var (tries, serverHelps) = await CountMyAttemptsAsync(tournamentId);
            helps = Math.Max(helps, serverHelps);
            // The bonus is capped by the server try count, where zero tries counts as the first.
            // Example: local bonus 10 with 3 server tries gives min(10, 4) = 4.
            if (bonus > 0) bonus = Math.Min(bonus, BonusForTry(Math.Max(tries, 1)));
        }
        catch { }
        // Example: best 15, bonus 4 and 2 helps give 15 + 4 − 4 = 15, never below 0; if the server
        // read fails, local values are used unchanged.
        return Math.Max(0, best + bonus - helps * HelpPenalty);
    }

    /// <summary>
    /// Counts this device's attempt entries on the server, split into helps and evaluations.
    /// </summary>
    private async Task<(int Tries, int Helps)> CountMyAttemptsAsync(string tournamentId)
    {
        var deviceId = FirebaseService.GetOrCreateDeviceId();
        var json = await _http.GetStringAsync($"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/attempts/{deviceId}.json");
        int tries = 0, helps = 0;
        // An empty or missing node gives (0, 0).
        if (json != "null" && !string.IsNullOrWhiteSpace(json))
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var kv in doc.RootElement.EnumerateObject())
                {
                    // Entries flagged as help count toward helps, and every other entry counts as
                    // a try.
                    if (IsHelpEntry(kv.Value)) helps++;
                    else tries++;
                }
        }
        // Errors are not caught here, so callers decide the fallback.
        return (tries, helps);
    }

    /// <summary>
    /// Local Preferences key for the help count of one challenge.
    /// </summary>
    public static string HelpKey(string challengeId) => "cchelp_" + challengeId;

    /// <summary>
    /// Missing key reads as 0 helps.
    /// </summary>
    public static int HelpsUsed(string challengeId) => Preferences.Get(HelpKey(challengeId), 0);

    /// <summary>
    /// Only a literal JSON true in help marks a help entry, the same test used everywhere entries
    /// are counted.
    /// </summary>
    private static bool IsHelpEntry(JsonElement v) =>
        v.ValueKind == JsonValueKind.Object && v.TryGetProperty("help", out var h) && h.ValueKind == JsonValueKind.True;

    /// <summary>
    /// The larger of the local and server counts; the local count is used alone if the server read
    /// fails.
    /// </summary>
    public async Task<int> HelpsUsedAsync(string challengeId, string tournamentId)
    {
        int local = HelpsUsed(challengeId);
        try
        {
            var (_, serverHelps) = await CountMyAttemptsAsync(tournamentId);
            // Max covers helps posted from this device but still queued, and helps recorded on the
            // server but not locally.
            return Math.Max(local, serverHelps);
        }
        catch { return local; }
    }

    // استخدام مساعدة: بتتسجل كمحاولة مساعدة وبتخصم من الدرجة المسجّلة
    public async Task<int> SpendHelpAsync(string challengeId, string tournamentId, int alreadyUsed)
    {
        // Builds on the larger of the caller's count and the stored one, so a stale caller value
        // cannot lower it. Example: alreadyUsed 1 with stored 2 gives 3.
        int used = Math.Max(alreadyUsed, HelpsUsed(challengeId)) + 1;
        Preferences.Set(HelpKey(challengeId), used);
        // The help is posted as an attempt entry with help true and zero points, so counts on the
        // server pick it up.
        var payload = JsonSerializer.Serialize(new
        {
            at = FirebaseService.ServerTimestamp,
            name = PlayerName,
            points = 0,
            passed = false,
            help = true,
            debug = $"🆘 استخدم المساعدة ({used} من {MaxHelps}) — خصم {HelpPenalty} درجة",
            b = AppBuild,
        });
        try
        {
            // Queued like any attempt when the post fails.
            if (!await PostAttemptAsync(tournamentId, payload, ""))
                QueuePendingAttempt(new PendingAttempt { TournamentId = tournamentId, Json = payload, FullDebug = "" });
        }
        catch { }
        try
        {
            // The penalty is also applied directly to any already-stored score.
            var deviceId = FirebaseService.GetOrCreateDeviceId();
            var url = $"{BaseUrl}/tournaments/{Uri.EscapeDataString(tournamentId)}/scores/{deviceId}.json";
            var json = await _http.GetStringAsync(url);
            if (json != "null" && !string.IsNullOrWhiteSpace(json))
            {
                using var doc = JsonDocument.Parse(json);
                // Without a stored numeric score nothing is deducted here.
                if (doc.RootElement.TryGetProperty("points", out var pt) && pt.ValueKind == JsonValueKind.Number)
                {
                    // Example: a stored 12 becomes 10, and a stored 1 becomes 0, never negative.
                    var body = JsonSerializer.Serialize(new { points = Math.Max(0, pt.GetInt32() - HelpPenalty), b = AppBuild });
                    await _http.PatchAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
                }
            }
        }
        catch { }
        // Returns the new local count whatever happened on the network.
        return used;
    }

    /// <summary>
    /// The first-pass time wins when it is one second or more; otherwise the general timer value
    /// for the challenge is used.
    /// </summary>
    public static double LocalTimeFor(string challengeId)
    {
        // Missing values read as 0.
        double firstPass = Preferences.Get(FirstPassTimeKey(challengeId), 0d);
        return firstPass >= 1 ? firstPass : Preferences.Get("cctime_" + challengeId, 0d);
    }

    /// <summary>
    /// Shared key builder, so writers and LocalTimeFor use the same key.
    /// </summary>
    public static string FirstPassTimeKey(string challengeId) => "ccfirstpass_" + challengeId;

    /// <summary>
    /// The classroom student name wins; otherwise the signed-in username, or an empty string.
    /// </summary>
    public string PlayerName
    {
        get
        {
            // A whitespace-only student name is ignored.
            var name = ClassroomService.Instance.StudentName;
            if (!string.IsNullOrWhiteSpace(name)) return name;
            return AuthService.Instance.CurrentUsername ?? "";
        }
    }

    public void SetPlayerName(string name)
    {
        // Blank names are ignored and others are trimmed before saving under the local student
        // name key.
        if (!string.IsNullOrWhiteSpace(name)) Preferences.Set("class_student_name", name.Trim());
    }
}
