/*
 * Reads and writes team cups in the realtime database over its REST form, through one shared
 * HttpClient. GetAsync builds a CupInfo from the cup's meta, maze and team keys. RegisterAsync
 * reuses GetAsync to check the cup and its phase, then writes the team entry and the squad's cup
 * pointer. GetMatchAsync joins the bracket with team names to place a squad in the draw. RoundName
 * and When turn numbers into Arabic display text with Arabic-Indic digits.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CylaRex.Services;

/// <summary>
/// بطولات الفرق: التسجيل، ومواعيد المراحل، ومباراة الفريق في القرعة.
/// </summary>
public sealed class CupService
{
    public static CupService Instance { get; } = new();
    /// <summary>
    /// Shared by every request here; each one passes through FirebaseAuthHandler and fails after 8
    /// seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new FirebaseAuthHandler())
    { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly System.Globalization.CultureInfo Ar
        = System.Globalization.CultureInfo.GetCultureInfo("ar-EG");

    /// <summary>
    /// For example, the path "cups/ABC123/meta" becomes DbUrl + "cups/ABC123/meta.json", the REST
    /// address of that node.
    /// </summary>
    private static string Url(string path) =>
        FirebaseService.DbUrl + path + ".json";
    private static StringContent Json(JsonNode n) =>
        new(n.ToJsonString(), System.Text.Encoding.UTF8, "application/json");

// ===== بطولة الفرق المحلية =====
    // أربع مراحل، وكلها من الساعة: تسجيل ثم تدريب ثم انتظار ثم تنفيذ.

    /// <summary>بطولة الفرق على الشبكة: اسم + مسارح + توقيتات المراحل.</summary>
    public sealed class CupInfo
    {
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public long TrainFrom { get; init; }
        public long TrainTo { get; init; }
        public long ExecAt { get; init; }
        public StadiumMaze? Maze { get; init; }
        public int TeamCount { get; init; }

        /// <summary>
        /// The checks run in order against the current UTC milliseconds. With TrainFrom=1000,
        /// TrainTo=2000 and ExecAt=3000, t=2500 gives BeforeExecution. If all three are 0 because
        /// meta lacked them, every check fails and the result is Execution.
        /// </summary>
        public Phase Now()
        {
            var t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (t < TrainFrom) return Phase.Waiting;      // التسجيل مفتوح
            if (t < TrainTo) return Phase.Training;       // تدريب
            if (t < ExecAt) return Phase.BeforeExecution; // انتظار التنفيذ
            return Phase.Execution;
        }
        public enum Phase { Waiting, Training, BeforeExecution, Execution }
    }

    /// <summary>حالة الفريق في القرعة.</summary>
    public enum MatchState { NoDraw, Waiting, Ready, Live, Out, Champion }

    /// <summary>مباراة الفريق الحالية في القرعة.</summary>
    public sealed record CupMatch(MatchState State, string RoundName, string? OpponentName,
        string? Room, int Round, int Rounds);

    public async Task<CupInfo?> GetAsync(string code)
    {
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        // A missing cup returns the body "null", which parses to null and yields null here. A
        // non-success status makes GetStringAsync throw to the caller instead.
        var meta = JsonNode.Parse(await Http.GetStringAsync(Url("cups/" + code + "/meta")));
        if (meta == null) return null;
        StadiumMaze? maze = null;
        // The maze is optional: a failed request leaves Maze null instead of failing the whole
        // call.
        using (var r = await Http.GetAsync(Url("cups/" + code + "/maze")))
            if (r.IsSuccessStatusCode)
                maze = StadiumMaze.FromJson(
                    JsonNode.Parse(await r.Content.ReadAsStringAsync()));
        int teams = 0;
        try
        {
            // دي بس عدد الفرق للعرض.
            if (JsonNode.Parse(await Http.GetStringAsync(
                    Url("cups/" + code + "/teams") + "?shallow=true")) is JsonObject toj)
                teams = toj.Count;
        }
        catch { }
        return new CupInfo
        {
            Code = code,
            Name = (string?)meta["name"] ?? "",
            TrainFrom = (long?)meta["trainFrom"] ?? 0,
            TrainTo = (long?)meta["trainTo"] ?? 0,
            ExecAt = (long?)meta["execAt"] ?? 0,
            Maze = maze,
            TeamCount = teams,
        };
    }

    /// <summary>مباراة الفريق في القرعة: من آخر دور لأوله، أول مباراة فيها الفريق.</summary>
    public async Task<CupMatch> GetMatchAsync(string cupCode, string squad)
    {
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        using var resp = await Http.GetAsync(Url("cups/" + cupCode + "/bracket"));
        if (!resp.IsSuccessStatusCode)
            return new CupMatch(MatchState.NoDraw, "", null, null, 0, 0);
        // A missing bracket, or one without a "rounds" object, means no draw yet.
        if (JsonNode.Parse(await resp.Content.ReadAsStringAsync()) is not JsonObject bracket
            || bracket["rounds"] is not JsonObject rounds)
            return new CupMatch(MatchState.NoDraw, "", null, null, 0, 0);

        // totalRounds is the smallest k with 2^k >= size. Size 8 gives 3, size 6 also gives 3, and
        // a missing size gives 2 and so 1 round.
        var size = (int?)bracket["size"] ?? 2;
        int totalRounds = 0;
        while (1 << totalRounds < size) totalRounds++;

        var names = new Dictionary<string, string>();
        try
        {
            if (JsonNode.Parse(await Http.GetStringAsync(Url("cups/" + cupCode + "/teams"))) is JsonObject teams)
                foreach (var (id, team) in teams)
                    names[id] = (string?)team?["name"] ?? id;
        }
        catch { }

        string TeamName(string? id)
        {
            if (id == null) return "";
            return names.TryGetValue(id, out var n) ? n : id;
        }

        // This is checked before the scan because the squad also appears in the final match with
        // itself as winner. Without it, that match would report Ready or Live.
        if ((string?)bracket["champ"] == squad)
            return new CupMatch(MatchState.Champion, RoundName(totalRounds, totalRounds), null, null,
                totalRounds, totalRounds);

        // The scan runs from the last round down, so the squad's latest match is found before
        // earlier ones it already won.
        for (int round = totalRounds; round >= 1; round--)
        {
            if (rounds[$"r{round}"] is not JsonObject matches) continue;
            foreach (var (_, node) in matches)
            {
                if (node is not JsonObject match) continue;
                var a = (string?)match["a"];
                var b = (string?)match["b"];
                var winner = (string?)match["w"];
                var room = (string?)match["room"];
                if (a != squad && b != squad) continue;

                var opponent = a == squad ? b : a;
                var roundName = RoundName(round, totalRounds);
                // Another team won this match, so the squad is out and no room is passed.
                if (winner != null && winner != squad)
                    return new CupMatch(MatchState.Out, roundName, TeamName(opponent), null, round, totalRounds);
                // A null opponent means the other slot is not filled yet.
                if (opponent == null)
                    return new CupMatch(MatchState.Waiting, roundName, null, null, round, totalRounds);
                // A match with no room is Ready; once a room is set it is Live.
                return new CupMatch(room == null ? MatchState.Ready : MatchState.Live, roundName,
                    TeamName(opponent), room, round, totalRounds);
            }
        }
        // The squad is in no match, but the round count is still returned.
        return new CupMatch(MatchState.NoDraw, "", null, null, 0, totalRounds);
    }

    /// <summary>اسم الدور بالعربي: النهائي، نصف النهائي، ربع النهائي، دور الـ١٦ ...</summary>
    public static string RoundName(int r, int R)
    {
        // left counts the rounds after r. Past the quarter final, the round is named by its team
        // count 2^(left+1) in Arabic-Indic digits. For example, R=5 and r=2 give left=3, 16 teams,
        // and "دور الـ١٦".
        var left = R - r;
        return left switch
        {
            0 => "النهائي",
            1 => "نصف النهائي",
            2 => "ربع النهائي",
            _ => "دور الـ" + string.Concat((1 << (left + 1)).ToString()
                .Select(ch => (char)('٠' + (ch - '0')))),
        };
    }

    /// <summary>تسجيل الفريق في بطولة. بيرجّع null لو نجح، وإلا رسالة الخطأ.</summary>
    public async Task<string?> RegisterAsync(string cupCode, TeamService.TeamState team)
    {
        // After CleanCode, only a 6-character code is accepted. Otherwise no request is made.
        cupCode = TeamService.CleanCode(cupCode);
        if (cupCode.Length != 6)
            return "كود البطولة ٦ حروف وأرقام — خده من المدرّب.";
        try
        {
            var cup = await GetAsync(cupCode);
            if (cup == null)
                return "مفيش بطولة بالكود ده. اتأكّد منه مع المدرّب.";
            // Registration stays open through Waiting, Training and BeforeExecution. Only
            // Execution refuses it here.
            if (cup.Now() == CupInfo.Phase.Execution)
                return "التسجيل في البطولة دي اتقفل.";

            var entry = new JsonObject
            {
                ["name"] = team.Name,
                ["captainUid"] = FirebaseAuthService.Instance.Uid,
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            // The entry is keyed by the team code, so registering again overwrites it. A 401 or
            // 403 is reported apart from other failures.
            using var r1 = await Http.PutAsync(Url("cups/" + cupCode + "/teams/" + team.Code), Json(entry));
            if (!r1.IsSuccessStatusCode)
                return r1.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? "مش مسموح: الكابتن بس هو اللي يسجّل، والتسجيل بيتقفل وقت التنفيذ."
                    : "تعذّر التسجيل. حاول تاني.";

            // This write runs only after the cup entry succeeded. If it fails, the team stays
            // listed in the cup, and the message says so.
            using var r2 = await Http.PutAsync(Url("squads/" + team.Code + "/meta/cup"),
                Json(JsonValue.Create(cupCode)!));
            return r2.IsSuccessStatusCode ? null : "اتسجّلتم، بس تعذّر حفظ البطولة في الفريق. حاول تاني.";
        }
        catch
        {
            return "تعذّر الاتصال. تأكّد من الإنترنت.";
        }
    }

    /// <summary>إلغاء تسجيل الفريق. بيرجّع null لو نجح، وإلا رسالة الخطأ.</summary>
    public async Task<string?> UnregisterAsync(string cupCode, TeamService.TeamState team)
    {
        try
        {
            // Both deletes are sent in sequence, and the second runs even if the first failed.
            // Success needs both.
            using var r1 = await Http.DeleteAsync(Url("cups/" + cupCode + "/teams/" + team.Code));
            using var r2 = await Http.DeleteAsync(Url("squads/" + team.Code + "/meta/cup"));
            return r1.IsSuccessStatusCode && r2.IsSuccessStatusCode ? null : "تعذّر إلغاء التسجيل.";
        }
        catch
        {
            return "تعذّر الاتصال. تأكّد من الإنترنت.";
        }
    }

    /// <summary>الموعد بالتوقيت المحلي وبالأرقام العربية: «اليوم ١٢ الشهر · ٣:٠٥ م».</summary>
    public static string When(long ms)
    {
        // Zero or negative means the time is unset and shows a dash.
        if (ms <= 0) return "—";
        var t = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        // This converts to a 12-hour clock: hour 0 shows 12 and hour 13 shows 1.
        var hour = t.Hour % 12 == 0 ? 12 : t.Hour % 12;
        var text = $"{Ar.DateTimeFormat.GetDayName(t.DayOfWeek)} {t.Day} {Ar.DateTimeFormat.GetMonthName(t.Month)} · {hour}:{t.Minute:00} {(t.Hour < 12 ? "ص" : "م")}";
        // Each ASCII digit is shifted onto '٠', so "3:05" becomes "٣:٠٥". Other characters are
        // kept.
        return string.Concat(text.Select(c => c >= '0' && c <= '9' ? (char)('٠' + (c - '0')) : c));
    }
}
