using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using CylaRex.Models;
using CylaRex.Models.Robot;

namespace CylaRex.Services;

/// <summary>
/// العربية على الشاشة الكبيرة (الأونلاين 2)، ربطها من الموبايل بالغرفة على Firebase
/// (<c>stadium/&lt;CODE&gt;</c>). مش بدنا نفتح البورت من موضوع الراوتر: الموبايل ماشي
/// بحسابه على الداتابيز عادي، فيبعت وضعية العربية، وبيسمع العداد والنتيجة والرسائل.
/// الشاشة الكبيرة هي اللي بتحسم النتيجة (الوضعية والأهداف والكورة كلهم عندها اللحظة دي).
/// </summary>
public sealed class StadiumLink
{
    // نفس Firebase بتاع الموبايل (FirebaseAuthService.DatabaseUrl): الموبايل
    // بيكتب الوضعية هناك، ولازم الشاشة تقرأ نفس القاعدة.
    private static readonly HttpClient Http = new(new FirebaseAuthHandler())
        { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>حالة اللعب اللي بترجع من الشاشة (للعرض بس، الحكم عند الشاشة).</summary>
    public sealed record LiveState(
        int ScoreA,
        int ScoreB,
        int ClockSec,
        string State,
        string Message,
        long MazeSeed = 0,
        int CellsLeft = -1,
        double FinishSec = -1);

    private readonly string _uid;
    private int _sending;
    private RtdbSocket? _sock;
    private int _sendingPose;

    public string Code { get; }
    public string TeamName { get; }
    /// <summary>0 = الفريق A، 1 = الفريق B.</summary>
    public int Side { get; }
    public string SideKey => Side == 0 ? "a" : "b";
    /// <summary>وضع اللعب على الشاشة: "football" أو "maze".</summary>
    public string Mode { get; private set; } = "football";
    /// <summary>متاهة هذا المضمار (لوضع المتاهة بس).</summary>
    public StadiumMaze? Maze { get; private set; }

    private StadiumLink(string code, string team, int side, string uid)
    {
        Code = code;
        TeamName = team;
        Side = side;
        _uid = uid;
    }

    private void ApplyMeta(JsonNode meta)
    {
        Mode = (string?)meta["mode"] ?? "football";
        // من غير متاهة صالحة الوضع بيرجع football.
        Maze = StadiumMaze.FromJson(meta["maze"]);
        // Mode is forced back to football when the meta says maze but carries no usable maze, so
        // Mode "maze" always comes with a non-null Maze.
        if (Mode == "maze" && Maze == null) Mode = "football";
    }

    /// <summary>
    /// تحديث دوري لبيانات الغرفة: وضع المباراة (كورة / متاهة) ممكن يتغيّر بعد
    /// ما فريقكم دخل. من غيرها هتلعبوا كورة فوق شاشة متاهة من غير ما حد يعرف ليه.
    /// </summary>
    public async Task<bool> RefreshMetaAsync()
    {
        try
        {
            string json = await Http.GetStringAsync(Url(Code, "meta"));
            JsonNode? meta = JsonNode.Parse(json);
            if (meta == null) return false;
            ApplyMeta(meta);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// وضعية العربية (سم / سم / راد + عدد الاصطدامات) للشاشة.
    /// قناة الوضعية صغيرة عن قصد: أرقام بتقريب خفيف وخمس حقول، والشاشة
    /// بتعرض آخر وضعية معروفة، فالعينة اللي واقعة مفيش داعي تتكرر.
    /// </summary>
    public void SendPose(float x, float y, float headingRad, int collisions)
    {
        var body = new JsonObject
        {
            ["x"] = Math.Round((double)x, 1),
            ["y"] = Math.Round((double)y, 1),
            ["h"] = Math.Round((double)headingRad, 3),
            ["n"] = collisions,
            ["t"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        if (_sock is { IsReady: true })
        {
            _sock.Put("stadium/" + Code + "/pose/" + SideKey, body);
            return;
        }
        // احتياطي REST (قبل ما القناة تتفتح): دفعة واحدة بس في نفس الوقت.
        if (Interlocked.Exchange(ref _sendingPose, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                using var resp = await Http.PutAsync(Url(Code, "pose/" + SideKey), Json(body));
            }
            catch
            {
                /* الاتصال بيتقطع في الميدان: العينة الجاية بتكمّل */
            }
            finally
            {
                // The flag is cleared in finally, so a failed or timed-out PUT (six-second client
                // timeout) never blocks later samples for good.
                Interlocked.Exchange(ref _sendingPose, 0);
            }
        });
    }

    // ----------------------------------------------------------------- الدخول

    private static string Url(string code, string path) =>
        FirebaseAuthService.DatabaseUrl + "/stadium/" + code + "/" + path + ".json";

    /// <summary>تنظيف الكود اللي اتكتب أو اتلصق: حروف كابيتال وأرقام بس.</summary>
    public static string CleanCode(string raw)
    {
        var sb = new StringBuilder();
        foreach (char c in (raw ?? "").ToUpperInvariant())
        {
            if (char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)) sb.Append(c);
        }
        // Input longer than six valid characters is cut to the first six; for example " ab-12 cd9x
        // " becomes "AB12CD". Shorter results are returned as is and rejected by JoinAsync.
        return sb.Length > 6 ? sb.ToString(0, 6) : sb.ToString();
    }

    /// <summary>
    /// دخول الملعب بالكود اللي ظاهر على شاشة الاستاد: الفريق بياخد جانب فاضي (أو جانبه
    /// لو كان داخل بنفس الحساب)، وبينزل في الفتحة <c>teams/&lt;a|b&gt;</c>.
    /// مباريات البطولة: <paramref name="squad"/> هو رقم الفريق، وبيحدد الجانب حسب المباراة.
    /// </summary>
    public static async Task<(StadiumLink? Link, string? Error)> JoinAsync(
        string code, string teamName, RobotConfig robot, string? squad = null)
    {
        code = CleanCode(code);
        if (code.Length != 6)
            return (null, "كود الغرفة ٦ حروف وأرقام، تلاقيه على شاشة الملعب.");
        if (string.IsNullOrWhiteSpace(teamName)) return (null, "اكتب اسم الفريق.");
        teamName = teamName.Trim();
        // Names are trimmed first and then capped at 22 characters, so surrounding spaces don't
        // count toward the limit.
        if (teamName.Length > 22) teamName = teamName[..22];

        try
        {
            string uid;
            await FirebaseAuthService.Instance.EnsureSignedInAsync();
            uid = FirebaseAuthService.Instance.Uid ?? "";
            if (uid == "") return (null, "تعذّر تسجيل الدخول. تأكّد من الإنترنت وحاول تاني.");

            // الغرفة لازم توجد وتفضل متاحة.
            using var metaResp = await Http.GetAsync(Url(code, "meta"));
            if (metaResp.StatusCode is System.Net.HttpStatusCode.Unauthorized
                or System.Net.HttpStatusCode.Forbidden)
                return (null, "الاستاد مش متاح أونلاين لسه. اسأل المدرّب.");
            if (!metaResp.IsSuccessStatusCode) return (null, "تعذّر الاتصال بالاستاد. حاول تاني.");
            string mJson = await metaResp.Content.ReadAsStringAsync();
            JsonNode? meta = JsonNode.Parse(mJson);
            // Reading a missing node returns the JSON literal null with a success status, so a
            // null parse result means no room exists under this code.
            if (meta == null) return (null, "مفيش غرفة بالكود ده. راجع الكود على شاشة الملعب.");
            if ((string?)meta["state"] == "closed") return (null, "الغرفة دي اتقفلت.");

            // الفتحات: لو حد فريقكم هو فيهم بنفس الحساب، ارجعوا له (فتح الصفحة تاني / رجوع).
            string tJson = await Http.GetStringAsync(Url(code, "teams"));
            var teams = JsonNode.Parse(tJson) as JsonObject;
            string? byA = (string?)teams?["a"]?["uid"], byB = (string?)teams?["b"]?["uid"];
            int slot;
            // Slot order matters: the caller's own uid is checked before any free slot, so
            // reopening the page puts a team back on its old side instead of taking the other
            // empty one.
            if (byA == uid) slot = 0;
            else if (byB == uid) slot = 1;
            else if (byA == null) slot = 0;
            else if (byB == null) slot = 1;
            else slot = -1;

            // بطولة: الجانب بيتحدد من المباراة نفسها، وجهاز واحد بس لكل فريق.
            if (meta["cup"] is JsonObject cupInfo)
            {
                if (string.IsNullOrEmpty(squad))
                    return (null, "دي مباراة بطولة — ادخلوها من «فريقي» ← «ادخل السباق».");
                string cupA = (string?)cupInfo["a"] ?? "", cupB = (string?)cupInfo["b"] ?? "";
                int fromCup = squad == cupA ? 0 : squad == cupB ? 1 : -1;
                // In a cup match the cup entry decides the side and overrides the free-slot choice
                // above, even when that side is taken by someone else's uid; that case is rejected
                // just below.
                slot = fromCup;
                if (fromCup < 0)
                    return (null, $"المباراة دي بين «{(string?)cupInfo["na"]}» و«{(string?)cupInfo["nb"]}» — مش لفريقكم.");
                string? fromHere = fromCup == 0 ? byA : byB;
                // Another account already in this cup side means a second device of the same
                // squad; the same account is allowed through so it can rejoin.
                if (fromHere != null && fromHere != uid)
                    return (null, "زميل في فريقكم دخل المباراة خلاص من جهاز تاني — جهاز واحد بس لكل فريق.");
            }
            if (slot < 0) return (null, "الملعب مليان: الفريقين دخلوا خلاص.");

            var teamNode = new JsonObject
            {
                ["uid"] = uid,
                ["name"] = teamName,
                ["robot"] = new JsonObject
                {
                    ["src"] = "app",
                    ["w"] = Math.Round(robot.ChassisWidth, 1),
                    ["l"] = Math.Round(robot.ChassisLength, 1),
                    ["wheelR"] = Math.Round(robot.WheelRadius, 2),
                    ["rpm"] = Math.Round(robot.MaxWheelRPM),
                },
                ["joinedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            if (!string.IsNullOrEmpty(squad)) teamNode["squad"] = squad;

            using var putResp = await Http.PutAsync(
                Url(code, "teams/" + (slot == 0 ? "a" : "b")), Json(teamNode));
            // A rejected write here is treated as another team having claimed the slot between the
            // read and the write, so the message asks the team to try again.
            if (putResp.StatusCode is System.Net.HttpStatusCode.Unauthorized
                or System.Net.HttpStatusCode.Forbidden)
                return (null, "فريق تاني لحق المكان قبلكم. جرّبوا تاني.");
            if (!putResp.IsSuccessStatusCode)
                return (null, "تعذّر دخول الملعب. حاول تاني.");

            var link = new StadiumLink(code, teamName, slot, uid);
            // The meta read before joining is applied as it stood then; later mode changes arrive
            // only through RefreshMetaAsync.
            link.ApplyMeta(meta);
            // القناة الدائمة: الوضعية والدفع بيتبعتوا فيها (مع احتياطي REST لو قطعت).
            link._sock = new RtdbSocket();
            // The socket is started after the slot write succeeds; until it reports ready,
            // SendPose and SendInput fall back to REST.
            link._sock.Start();
            return (link, null);
        }
        catch (Exception)
        {
            return (null, "تعذّر الاتصال بالاستاد. تأكّد من الإنترنت.");
        }
    }

    /// <summary>دفع التحكم (x / y / ركلة) للشاشة.</summary>
    public void SendInput(int x, int y, int kick)
    {
        var body = new JsonObject
        {
            ["x"] = Math.Clamp(x, -100, 100),
            ["y"] = Math.Clamp(y, -100, 100),
            ["k"] = kick,
            ["t"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        // القناة الدائمة أصل (مع احتياطي REST لو قطعت).
        if (_sock is { IsReady: true })
        {
            _sock.Put("stadium/" + Code + "/input/" + SideKey, body);
            return;
        }
        // Same one-in-flight rule as the pose: while a REST input write is pending, newer inputs
        // are discarded, not queued.
        if (Interlocked.Exchange(ref _sending, 1) == 1) return; // دفعة قبلها لسه ماشية
        _ = Task.Run(async () =>
        {
            try
            {
                using var resp = await Http.PutAsync(Url(Code, "input/" + SideKey), Json(body));
            }
            catch
            {
                /* الشبكة بتقطع في الميدان: الدفعة الجاية بتكمّل */
            }
            finally
            {
                Interlocked.Exchange(ref _sending, 0);
            }
        });
    }

    /// <summary>حالة اللعب الحالية (لعرض الموبايل). null لو الاتصال قطع.</summary>
    public async Task<LiveState?> GetLiveAsync()
    {
        try
        {
            string json = await Http.GetStringAsync(Url(Code, "live"));
            JsonNode? n = JsonNode.Parse(json);
            if (n == null) return null;
            // A missing or non-array score gives 0 for both sides through Num's default fallback.
            JsonArray? sc = n["s"] as JsonArray;
            JsonNode? mzn = n["mz"];
            return new LiveState(
                Num(sc, 0),
                Num(sc, 1),
                n["c"]?.GetValue<int>() ?? 0,
                (string?)n["st"] ?? "lobby",
                (string?)n["msg"] ?? "",
                n["ms"]?.GetValue<long>() ?? 0,
                // من غير كتلة المتاهة: -1.
                mzn == null ? -1 : Num(mzn["d"] as JsonArray, Side, fallback: -1),
                mzn == null ? -1 : NumD(mzn["f"] as JsonArray, Side, fallback: -1));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// هل حسابنا لسه في الفتحة دي على الشاشة؟ يتنده من متابع الحالة بعد انقطاع طويل،
    /// عشان يرجّع الرسالة الصحيحة بدل «الاستاد مش متاح» لما المعلم يقفل الغرفة أو
    /// حد تاني ياخد المكان فعلاً.
    /// </summary>
    public async Task<bool?> StillInRoomAsync()
    {
        try
        {
            string json = await Http.GetStringAsync(Url(Code, "meta"));
            // A null meta body means the room node is gone, which is read as closed and answered
            // with false rather than null, so the caller can tell a closed room from a dropped
            // connection.
            if (JsonNode.Parse(json) == null) return false; // اتقفلت
            string txt = await Http.GetStringAsync(Url(Code, "teams/" + SideKey + "/uid"));
            JsonNode? owner = JsonNode.Parse(txt);
            // False covers both an empty slot and a slot now owned by another account; null is
            // returned only when a request throws.
            return owner != null && (string?)owner == _uid;
        }
        catch
        {
            return null; // لسه مقطوع: نحاول تاني بعد شوية
        }
    }

    /// <summary>إغلاق القناة الدائمة من غير ما نمسح ولا حاجة على الشاشة (الخروج من الشاشة).</summary>
    public void Close()
    {
        _sock?.Dispose();
        _sock = null;
    }

    /// <summary>خروج من الملعب: مسح الفتحة والدفع (الغرفة نفسها بيقفلها صاحب البث).</summary>
    public async Task LeaveAsync()
    {
        // The socket is closed before the deletes, so no socket write can recreate the input node
        // after it is removed.
        _sock?.Dispose();
        _sock = null;
        try
        {
            // Input is deleted before the team slot; if the network drops between the two, the
            // slot stays until the screen clears it.
            using var inputResp = await Http.DeleteAsync(Url(Code, "input/" + SideKey));
            using var teamResp = await Http.DeleteAsync(Url(Code, "teams/" + SideKey));
        }
        catch
        {
            /* قطع الشبكة: الفتحة بتفضل لحد ما تتمسح من الشاشة */
        }
    }

    /// <summary>
    /// The double is truncated toward zero by the cast, so 2.9 becomes 2; out-of-range doubles are
    /// not guarded.
    /// </summary>
    private static int Num(JsonArray? a, int i, int fallback = 0) =>
        (int)NumD(a, i, fallback);

    private static double NumD(JsonArray? a, int i, double fallback)
    {
        try
        {
            // A negative index is not checked here; it throws and is caught, giving the fallback.
            if (a == null || i >= a.Count) return fallback;
            // القيمة ممكن توصل رقم أو نص رقمي؛ غير كده بنرجع القيمة الاحتياطية.
            if (a[i] is not JsonValue v)
            {
                return fallback;
            }
            // A numeric value is read directly; a string such as "3.5" is parsed with the
            // invariant culture so a device locale using commas does not change the result.
            if (v.TryGetValue<double>(out double d)) { return d; }
            if (v.TryGetValue<string>(out string? s)
                && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { return d; }
        }
        catch { }
        return fallback;
    }

    private static StringContent Json(JsonNode node) =>
        new(node.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>ثواني إلى m:ss (للوحة النتيجة على الموبايل).</summary>
    public static string FormatClock(int sec)
    {
        // Negative seconds show as 0:00; for example 125 becomes "2:05".
        sec = Math.Max(0, sec);
        return $"{sec / 60}:{sec % 60:00}";
    }

    /// <summary>رسالة الموبايل لحالة اللعب.</summary>
    public static string PhaseText(string state) => state switch
    {
        "lobby"     => "تدريب حرّ — استنّوا البداية",
        "countdown" => "استعداد…",
        "playing"   => "العب!",
        "goal"      => "هدف!",
        "paused"    => "إيقاف مؤقت",
        "ended"     => "انتهت المباراة",
        _ => "",
    };
}
