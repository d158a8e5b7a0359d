/*
 * Client for timed practice rooms stored in a Firebase Realtime Database through its REST
 * interface, where each path is addressed by appending .json. A room holds meta with its name and
 * open window, one maze shared by all players, per-squad boards with each member's best run keyed
 * by user id, and a separate per-member activity record. Every network method first ensures a
 * signed-in user, except the maze read. Most methods turn errors into null or false so screens can
 * degrade quietly. The last room code each squad entered is kept in device preferences.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CylaRex.Models.Structures;

namespace CylaRex.Services;

/// <summary>
/// غرفة التدريب (استراحة الساحة) — الأدمن يفتح يومها بفترة من الساعة إلى الساعة.
/// خريطة واحدة متوحّدة للجميع (/practice/{CODE}/maze).
/// </summary>
public sealed class PracticeService
{
    public static PracticeService Instance { get; } = new();
    /// <summary>
    /// One shared client serves every request; the 8 second timeout bounds each call and surfaces
    /// as an exception that most callers catch.
    /// </summary>
    static readonly HttpClient Http = new(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(8) };
    static string Url(string path) => FirebaseService.DbUrl + path + ".json";
    static StringContent Json(JsonNode n) =>
        new(n.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>حالة الغرفة: الموعد + الخريطة في طلب واحد.</summary>
    public sealed class Info
    {
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public long From { get; init; }
        public long To { get; init; }
        public StadiumMaze? Maze { get; init; }

        public enum Phase { Waiting, Open, Closed }
        /// <summary>
        /// From and To are Unix milliseconds and the window is inclusive: with From 1000 and To
        /// 2000, time 2000 is Open and 2001 is Closed. Meta lacking both fields gives 0 for each
        /// and always reads as Closed.
        /// </summary>
        public Phase Now()
        {
            var n = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (n < From) return Phase.Waiting;
            return n <= To ? Phase.Open : Phase.Closed;
        }
    }

    public async Task<Info?> GetAsync(string code)
    {
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        // Unlike the other calls this one is not wrapped in try, so network and sign-in errors
        // reach the caller.
        var json = await Http.GetStringAsync(Url($"practice/{code}/meta"));
        // لا يوجد غرفة بهذا الكود
        if (JsonNode.Parse(json) is not JsonNode o) return null;
        // The maze comes from a second request; if it fails, Maze is null while the room info is
        // still returned.
        return new Info
        {
            Code = code,
            Name = (string?)o["name"] ?? "",
            From = (long?)o["from"] ?? 0,
            To   = (long?)o["to"] ?? 0,
            Maze = await GetMazeAsync(code),
        };
    }

    /// <summary>
    /// خطّ الفريق في لوحة الغرفة. Best و BestBy بياخدوا في الاعتبار بس مرّات
    /// اليوم/الصبغة الحالية؛ وMyBest زمنك أنت وعدد مرّاتك الناجحة.
    /// </summary>
    public sealed record TeamLine(double? Best, string? BestBy, double? MyBest, int MyOk);

    public async Task<TeamLine?> GetTeamLineAsync(string code, string squad, long mazeSeed)
    {
        try
        {
            await FirebaseAuthService.Instance.EnsureSignedInAsync();
            var json = await Http.GetStringAsync(Url($"practice/{code}/board/{squad}/m"));
            // An empty board parses to null and yields an empty line rather than null, which is
            // kept for failures.
            if (JsonNode.Parse(json) is not JsonObject o) return new(null, null, null, 0);
            var uid = FirebaseAuthService.Instance.Uid;
            double? best = null, mine = null;
            string? bestBy = null;
            int ok = 0;
            foreach (var kv in o)
            {
                if (kv.Value is not JsonObject m) continue;
                var b = (double?)m["best"];
                if (b == null || b <= 0) continue;
                // المرّة اللي من غير صبغة بتتحسب؛ غير كده لازم تطابق صبغة اليوم
                var s = (long?)m["s"];
                // Entries with no seed always count, and a mazeSeed of 0 disables the filter. With
                // mazeSeed 42: A at 12.3 with seed 42 counts, B at 9.1 with seed 7 is skipped, and
                // C at 10.0 with no seed counts, so Best is 10.0 by C.
                if (s != null && mazeSeed != 0 && s != mazeSeed) continue;
                // Strict less-than keeps the earlier entry on ties.
                if (best == null || b < best) { best = b; bestBy = (string?)m["n"]; }
                // My own time and count are reported only when my entry passed the filters above.
                if (kv.Key == uid) { mine = b; ok = (int?)m["ok"] ?? 0; }
            }
            return new TeamLine(best, bestBy, mine, ok);
        }
        catch { return null; }
    }

    /// <summary>الخريطة المتوحّدة اليومية — نفس الطلب عند الجميع.</summary>
    public async Task<StadiumMaze?> GetMazeAsync(string code)
    {
        try
        {
            var http = Http;
            // This read does not await sign-in itself. A non-success status yields null, and parse
            // or FromJson failures are caught to null as well.
            using var r = await http.GetAsync(Url($"practice/{code}/maze"));
            return r.IsSuccessStatusCode
                ? StadiumMaze.FromJson(JsonNode.Parse(await r.Content.ReadAsStringAsync())) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// تسجّل مرّة ناجحة — لوحة الغرفة بتعدّ كل مرّة ناجحة (المتعثّرة مش بتدخل).
    /// </summary>
    public async Task<string?> ReportAsync(string code, string squad, string teamName, string myName,
        double seconds, int tries, long mazeSeed)
    {
        try
        {
            await FirebaseAuthService.Instance.EnsureSignedInAsync();
            var uid = FirebaseAuthService.Instance.Uid;
            var path = $"practice/{code}/board/{squad}/m/{uid}";

            // اقرا القديم: ملف المتسابق بيعدّ كل مرّة ناجحة
            JsonNode? old = null;
            // A missing record leaves old null and the counters restart; a failed read stops the
            // report without writing.
            try { old = JsonNode.Parse(await Http.GetStringAsync(Url(path))); } catch { return "تعذّر تسجيل الزمن. تأكّد من الإنترنت."; }

            // ١ — زمنك المتوحّد: أقلّ زمن عبر كل مرّاتك (المتعثّرة مش بتدخل)
            var secs = Math.Round(seconds, 1);
            // A record with no seed reads as 0, so it counts as the same day only when mazeSeed is
            // also 0.
            var sameDay = old != null && ((long?)old["s"] ?? 0) == mazeSeed;
            var oldBest = sameDay ? (double?)old["best"] : null;

            var root = new JsonObject { ["n"] = string.IsNullOrWhiteSpace(myName) ? "؟" : myName.Trim()[..Math.Min(30, myName.Trim().Length)] };
            // The stored best only goes down. An earlier 11.2 stays against a new 12.46, which
            // rounds to 12.5, while a new 10.04 replaces it with 10.0.
            root["best"] = oldBest is > 0 and var ob && ob <= secs ? ob : secs;
            root["ok"] = (sameDay ? (int?)old["ok"] ?? 0 : 0) + 1;
            // Each report adds at least one try, even when tries is zero or negative.
            root["tries"] = (sameDay ? (int?)old["tries"] ?? 0 : 0) + Math.Max(1, tries);
            root["last"] = secs;
            root["s"] = mazeSeed; // صبغة اليوم/الجلسة — يعرف المتصدّر أي الخريطتين هي
            // Firebase server-value placeholder; the database fills in its own timestamp on write.
            root["at"] = new JsonObject { [".sv"] = "timestamp" };

            // PUT replaces the whole member record, which is why every field is rebuilt above from
            // the old values.
            using var put = await Http.PutAsync(Url(path), Json(root));
            // 401 or 403 is taken as the room being closed. Returned text is a user-facing
            // message, and null means success.
            if (put.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return "الساحة مقفولة دلوقتي — الزمن ما اتسجّلش.";
            if (!put.IsSuccessStatusCode) return $"تعذّر تسجيل الزمن. تأكّد من الإنترنت.";

            // اسم الفريق — ببعته وبس لو مسمّى، عشان ما نكتبش اسم فاضي يمسح اسم الليدر
            try
            {
                var team = teamName.Trim();
                if (team.Length > 30) team = team[..30];
                // The team-name write is best effort, and a blank name is never sent; its failure
                // does not turn a recorded time into an error.
                if (team.Length > 0)
                    using (await Http.PutAsync(Url($"practice/{code}/board/{squad}/name"), Json(JsonValue.Create(team)))) { }
            }
            catch { }
            return null;
        }
        catch { return "تعذّر تسجيل الزمن. تأكّد من الإنترنت."; }
    }

    /// <summary>عملي الفردي: كام مرّة فكّك التحدّي الموحّد + زمن أول مرّة ناجحة.</summary>
    public async Task<(int Runs, long First)?> GetActivityAsync(string code, string squad)
    {
        try
        {
            await FirebaseAuthService.Instance.EnsureSignedInAsync();
            using var r = await Http.GetAsync(Url($"practice/{code}/act/{squad}/{FirebaseAuthService.Instance.Uid}"));
            if (!r.IsSuccessStatusCode) return null;
            var n = JsonNode.Parse(await r.Content.ReadAsStringAsync());
            // A success with no record gives (0, 0), while null is kept for failures, so callers
            // can tell a missing record from an unreachable one.
            return n is JsonObject o ? ((int?)o["runs"] ?? 0, (long?)o["first"] ?? 0) : (0, 0);
        }
        catch { return null; }
    }

    /// <summary>
    /// يسجّل نشاطك الفردي في الغرفة ويحدّث اسم الفريق.
    /// </summary>
    public async Task<bool> PutActivityAsync(string code, string squad, string teamName, string myName,
        int runs, long first)
    {
        try
        {
            await FirebaseAuthService.Instance.EnsureSignedInAsync();
            var me = string.IsNullOrWhiteSpace(myName) ? "؟" : myName.Trim()[..Math.Min(30, myName.Trim().Length)];
            // Negative runs are clamped to 0, first is stored as given, and the PUT replaces the
            // whole activity record.
            var o = new JsonObject
            {
                ["n"] = me, ["runs"] = Math.Max(0, runs), ["first"] = first,
                ["at"] = new JsonObject { [".sv"] = "timestamp" },
            };
            using var resp = await Http.PutAsync(Url($"practice/{code}/act/{squad}/{FirebaseAuthService.Instance.Uid}"),
                                                  Json(o));
            if (!resp.IsSuccessStatusCode) return false;
            try // الاسم برضه بيلحق المنافسة
            {
                var team = teamName.Trim();
                if (team.Length > 30) team = team[..30];
                if (team.Length > 0) using (await Http.PutAsync(Url($"practice/{code}/board/{squad}/name"), Json(JsonValue.Create(team)))) { }
            }
            catch { }
            // True once the activity is stored, whether or not the team-name write succeeded.
            return true;
        }
        catch { return false; }
    }

    // رمز الغرفة اللي اتدخل آخر مرّة لكل فريق — محفوظ على الجهاز
    public static string SavedCode(string squad) => Preferences.Get($"practice_room_{squad}", "");
    public static void SaveCode(string squad, string code) => Preferences.Set($"practice_room_{squad}", code);
    public static void ForgetCode(string squad) => Preferences.Remove($"practice_room_{squad}");
}
