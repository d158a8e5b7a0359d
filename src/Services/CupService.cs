/*
 * Reads tournament data from the Firebase Realtime Database REST API and writes team
 * registrations. GetAsync signs in, then loads a cup's meta, its optional maze and a shallow team
 * count into a CupInfo, whose Now places the current time in one of four phases. GetMatchAsync
 * reads the bracket and team names to find a squad's current match. RegisterAsync validates the
 * code, loads the cup through GetAsync and refuses once execution has begun, then writes the team
 * under the cup and the cup under the team; UnregisterAsync deletes both. RoundName names rounds
 * before the quarter-final by team count, so three rounds before the final gives 16.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace CylaRex.Services;

/// <summary>
/// بطولة — بياناتها ومراحلها، والتسجيل فيها، ومباراة الفريق في الشجرة.
///
/// التسجيل يُقفل وقت التنفيذ.
/// </summary>
public sealed class CupService
{
    public static CupService Instance { get; } = new();
    public CupService() { }

    /// <summary>
    /// One client is shared by every request in this class, with an 8-second timeout, and all
    /// requests go through FirebaseAuthHandler.
    /// </summary>
    static readonly HttpClient Http = new(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// The REST API addresses a path by its .json suffix, so cups/X/meta becomes DbUrl plus
    /// cups/X/meta.json.
    /// </summary>
    static string Url(string path) => FirebaseService.DbUrl + path + ".json";

    // ── بطولة (cups/<كود>) ──

    public sealed class CupInfo
    {
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public long TrainFrom { get; init; }
        public long TrainTo { get; init; }
        public long ExecAt { get; init; }
        /// <summary>"maze" | "signal"</summary>
        public string Mode { get; init; } = "maze";
        /// <summary>لغز الضغط: "button" | "pot" | "cards" — الافتراضي زرّ.</summary>
        public string SignalKind { get; init; } = "button";
        public StadiumMaze? Maze { get; init; }
        /// <summary>عدد الفرق المسجَّلة.</summary>
        public int TeamCount { get; init; }

        public bool IsShootout => Mode == "signal";

        /// <summary>
        /// The boundaries are checked in order, so they are expected to rise from TrainFrom to
        /// ExecAt. Missing fields read as 0; with all three at 0, any current time falls through to
        /// Execution.
        /// </summary>
        public Phase Now()
        {
            var t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (t < TrainFrom) return Phase.Waiting;
            if (t < TrainTo) return Phase.Training;
            if (t < ExecAt) return Phase.BeforeExecution;
            return Phase.Execution;
        }
        public enum Phase { Waiting, Training, BeforeExecution, Execution }
    }

    /// <summary>قراءة البطولة: الميتا والمتاهة وعدد الفرق.</summary>
    public async Task<CupInfo?> GetAsync(string code)
    {
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        // GetStringAsync throws on a non-success status. A missing path returns the JSON literal
        // null, which parses to null and makes this method return null.
        var meta = await Http.GetStringAsync(Url($"cups/{code}/meta"));
        if (JsonNode.Parse(meta) is not { } o) return null;

        // متاهة البطولة إن وُجدت.
        using var mazeResp = await Http.GetAsync(Url($"cups/{code}/maze"));
        // Only the HTTP status decides whether a maze is parsed; a failed request leaves the cup
        // without one.
        StadiumMaze? cupMaze = mazeResp.IsSuccessStatusCode
            ? StadiumMaze.FromJson(JsonNode.Parse(await mazeResp.Content.ReadAsStringAsync()))
            : null;

        int teamCount = 0;
        try
        {
            // shallow: العدّ وحده يكفي.
            if (JsonNode.Parse(await Http.GetStringAsync(
                    Url($"cups/{code}/teams") + "?shallow=true")) is JsonObject tj)
                teamCount = tj.Count;
        }
        catch { /* فشلها لا تُسقط البطولة */ }
        // Mode becomes signal only for that exact string, otherwise maze. SignalKind passes
        // through only pot or cards; an absent or other value becomes button.
        return new CupInfo
        {
            Code = code,
            Name = (string?)o["name"] ?? "",
            TrainFrom = (long?)o["trainFrom"] ?? 0,
            TrainTo = (long?)o["trainTo"] ?? 0,
            ExecAt = (long?)o["execAt"] ?? 0,
            // المتاهة تعتمد على وجودها لا على الحقل.
            Maze = cupMaze,
            TeamCount = teamCount,
            Mode = (string?)o["mode"] == "signal" ? "signal" : "maze",
            SignalKind = ((string?)o["signal"]?["kind"]) is string sk && sk is "pot" or "cards" ? (string)o["signal"]!["kind"]! : "button"
        };
    }

    public async Task<CupMatch?> GetMatchAsync(string cupCode, string squad)
    {
        await FirebaseAuthService.Instance.EnsureSignedInAsync();   // الشجرة محجوبة بلا تسجيل دخول
        using var resp = await Http.GetAsync(Url($"cups/{cupCode}/bracket"));
        if (!resp.IsSuccessStatusCode) return new CupMatch(MatchState.NoDraw, "", null, null, 0, 0);
        if (JsonNode.Parse(await resp.Content.ReadAsStringAsync()) is not JsonObject b
            || b["rounds"] is not JsonObject rounds) return new CupMatch(MatchState.NoDraw, "", null, null, 0, 0);

        // R is the number of rounds, the smallest power of two not below size. Size 8 gives R=3,
        // size 6 also gives 3, and a missing size defaults to 2, giving 1.
        int size = (int?)b["size"] ?? 2, R = 0; while (1 << R < size) R++;
        // أسماء الفرق لبطاقة المباراة.
        var names = new Dictionary<string, string>();
        try
        {
            // Maps team codes to display names. A team without a name, or a failed read, falls
            // back to showing the code itself.
            if (JsonNode.Parse(await Http.GetStringAsync(Url($"cups/{cupCode}/teams"))) is JsonObject tj)
                foreach (var kv in tj)
                {
                    var o = kv.Value;
                    names[kv.Key] = ((string?)o?["name"]) ?? kv.Key;
                }
        } catch { /* الشجرة وحدها كافية — الاسم زينة */ }
        string Name(string? c)
        {
            if (c is null) return "";
            return names.TryGetValue(c, out var n) ? n : c;
        }
        var champ = (string?)b["champ"];
        // The champion check runs before the scan, so a winner gets the final's name with Round
        // equal to Rounds.
        if (champ == squad) return new CupMatch(MatchState.Champion, RoundName(R, R), null, null, R, R);

        // الأعلى أوّلاً: أعلى دور ظهر فيه الفريق هو دوره الحالي.
        for (int r = R; r >= 1; r--)
        {
            // Rounds are scanned from the last one down, so the first match that holds the squad
            // is its furthest. With R=3, a squad found in both r1 and r2 is judged by its r2
            // match.
            if (rounds[$"r{r}"] is not JsonObject round) continue;
            foreach (var kv in round)
            {
                if (kv.Value is not JsonObject m) continue;
                var (pa, pb, w, room) = ((string?)m["a"], (string?)m["b"], (string?)m["w"], (string?)m["room"]);
                if (pa != squad && pb != squad) continue;
                var opp = pa == squad ? pb : pa;
                var rn = RoundName(r, R);
                // A winner other than the squad means it lost here. No opponent yet means it is
                // waiting for a pairing. Otherwise the room field decides: Ready without a room,
                // Live with one.
                if (w != null && w != squad) return new CupMatch(MatchState.Out, rn, Name(opp), null, r, R);
                if (opp is null) return new CupMatch(MatchState.Waiting, rn, null, null, r, R);
                return new CupMatch(room is null ? MatchState.Ready : MatchState.Live, rn, Name(opp), room, r, R);
            }
        }
        // Rounds is R here, while the earlier NoDraw results report 0 because no bracket was read.
        return new CupMatch(MatchState.NoDraw, "", null, null, 0, R);
    }

    public enum MatchState { NoDraw, Waiting, Ready, Live, Out, Champion }

    public sealed record CupMatch(MatchState State, string RoundName, string? OpponentName, string? Room, int Round, int Rounds);
    /// <summary>
    /// The Egyptian Arabic culture is used only by When, for day and month names.
    /// </summary>
    static readonly System.Globalization.CultureInfo Ar = System.Globalization.CultureInfo.GetCultureInfo("ar-EG");

    /// <summary>اسم الدور من موقعه من النهاية.</summary>
    public static string RoundName(int r, int R) => (R - r) switch
    {
        0 => "النهائي",
        1 => "نصف النهائي",
        2 => "ربع النهائي",
        int k => "دور الـ" + string.Concat((1 << (k + 1)).ToString().Select(ch => (char)(1632 + (ch - '0')))),
    };

    // ── التسجيل في البطولة ──

    public async Task<string?> RegisterAsync(string cupCode, TeamService.TeamState team)
    {
        // CleanCode normalizes the code before the length check, and only a six-character result
        // reaches the network.
        cupCode = TeamService.CleanCode(cupCode);
        if (cupCode.Length != 6) return "كود البطولة ٦ حروف وأرقام — خده من المدرّب.";
        try
        {
            // GetAsync also performs the sign-in, so that happens before the writes below. A cup
            // already in its execution phase is refused here.
            var cup = await GetAsync(cupCode);
            if (cup is null) return "مفيش بطولة بالكود ده. اتأكّد منه مع المدرّب.";
            if (cup.Now() == CupInfo.Phase.Execution) return "التسجيل في البطولة دي اتقفل.";

            var role = new JsonObject
            {
                ["name"] = team.Name,
                ["captainUid"] = FirebaseAuthService.Instance.Uid, // التسجيل قيادي
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // PUT replaces the team's entry under the cup, so registering twice overwrites it
            // rather than adding a second one. A 401 or 403 returns the permission message; any
            // other failure returns the generic retry message.
            using var resp = await Http.PutAsync(Url($"cups/{cupCode}/teams/{team.Code}"), Json(role));
            if (!resp.IsSuccessStatusCode)
                return resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    ? "مش مسموح: الكابتن بس هو اللي يسجّل، والتسجيل بيتقفل وقت التنفيذ."
                    : "تعذّر التسجيل. حاول تاني.";
            // ربط البطولة بالفريق.
            using var link = await Http.PutAsync(Url($"squads/{team.Code}/meta/cup"), Json(JsonValue.Create(cupCode)!));
            // The two writes are separate. If this second one fails, the team stays registered
            // under the cup and the message says so. Null means both writes succeeded.
            return link.IsSuccessStatusCode ? null : "اتسجّلتم، بس تعذّر حفظ البطولة في الفريق. حاول تاني.";
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    /// <summary>إلغاء التسجيل وفكّ ربط البطولة بالفريق.</summary>
    public async Task<string?> UnregisterAsync(string cupCode, TeamService.TeamState team)
    {
        try
        {
            // Both deletes are always sent, even if the first fails, and success needs both. The
            // code is used as given, without CleanCode.
            using var resp = await Http.DeleteAsync(Url($"cups/{cupCode}/teams/{team.Code}"));
            using var link = await Http.DeleteAsync(Url($"squads/{team.Code}/meta/cup"));
            return resp.IsSuccessStatusCode && link.IsSuccessStatusCode ? null : "تعذّر إلغاء التسجيل.";
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    static StringContent Json(JsonNode n) => new(n.ToJsonString(), System.Text.Encoding.UTF8, "application/json");

    public static string When(long ms)
    {
        // A zero or negative value, which is what missing cup times read as, shows as a dash.
        if (ms <= 0) return "—";
        var t = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        // Uses a 12-hour clock: hour 0 becomes 12 and hour 15 becomes 3, and the suffix is chosen
        // by Hour < 12.
        int h = t.Hour % 12 == 0 ? 12 : t.Hour % 12;
        var s = $"{Ar.DateTimeFormat.GetDayName(t.DayOfWeek)} {t.Day} {Ar.DateTimeFormat.GetMonthName(t.Month)} · {h}:{t.Minute:00} {(t.Hour < 12 ? "ص" : "م")}";
        // Each ASCII digit is shifted onto the Unicode Arabic-Indic digits starting at 1632, so
        // 3:05 is shown in those digits.
        return string.Concat(s.Select(c => c is >= '0' and <= '9' ? (char)(1632 + (c - '0')) : c));
    }
}
