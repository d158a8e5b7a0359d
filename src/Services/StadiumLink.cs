/*
 * Joins a student's device to a six-character stadium room under stadium/{code} in Firebase
 * Realtime Database through its REST API, and keeps the team's slot at teams/a or teams/b in step
 * during a match. JoinAsync reads the room's meta and teams and picks a side. It then either
 * writes a fresh slot or returns a spectator link when a teammate or the captain already drives;
 * both paths start a realtime socket. Pose, input and circuit sends use that socket when it is
 * ready, otherwise one background PUT at a time, and nothing is sent while IsDriver is false.
 * Repeated StillInRoomAsync calls re-read the slot, reclaim it after a teammate leaves and flip
 * IsDriver, queuing a one-shot notice that TakeDriverNotice hands out.
 */
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Maui.Storage;
using CylaRex.Models.Robot;

namespace CylaRex.Services;

/// <summary>
/// مكان الفريق في الملعب أونلاين: غرفة في RTDB بكود من ٦ حروف وأرقام. الكلاس ده
/// بيحجز خانة الفريق في الغرفة، ويبعت وضعية الروبوت والتحكم وحالة الدايرة،
/// ويقرا حالة المباراة الحية.
/// </summary>
public sealed class StadiumLink
{
    /// <summary>
    /// One client is shared by every link. The 6-second timeout makes a stalled request throw, and
    /// every caller here catches that and turns it into null, false or an error message.
    /// </summary>
    static readonly HttpClient Http = new(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(6) };
    readonly string _uid;
    /// <summary>
    /// Empty when the student joined without a registered team. The slot-ownership decisions in
    /// StillInRoomAsync and LeaveAsync branch on whether this is empty.
    /// </summary>
    readonly string _squad;             // فريق مسجّل في تطبيق الفرق — مكتوب في الغرفة
    /// <summary>
    /// Last slot object we wrote. StillInRoomAsync reuses it as the template when reclaiming the
    /// slot, so name, squad and robot sizes carry over. It stays null for spectator links.
    /// </summary>
    JsonObject? _slot;                  // آخر نسخة من خانتنا في الغرفة
    /// <summary>
    /// Pending one-shot message. JoinAsync and SetDriver set it, and TakeDriverNotice clears it.
    /// </summary>
    string? _driverNotice;
    /// <summary>
    /// Busy flag for SendInput's HTTP fallback: 1 while a PUT is in flight. Interlocked swaps mean
    /// overlapping calls are dropped rather than queued.
    /// </summary>
    int _sending;
    /// <summary>
    /// Null after Close or LeaveAsync. Every send then takes the HTTP fallback path.
    /// </summary>
    RtdbSocket? _sock;

    /// <summary>
    /// فريق الطالب المسجّل في تبويب «فريقي»، علشان مكانه في الغرفة يتحجز باسم
    /// فريقه. null لو ما فيش فريق مسجّل.
    /// </summary>
    public static async Task<(string Code, string Name, string CaptainUid)?> MySquadAsync()
    {
        // Team codes are exactly six characters, so any other length, including empty, means no
        // registered team and skips the network call.
        string code = TeamService.Instance.CurrentCode;
        if (code.Length != 6) return null;
        try
        {
            var t = await TeamService.Instance.GetAsync(code);
            // The team must exist and list this device's uid. Otherwise null is returned, and so
            // is any exception, so joining continues without a squad.
            if (t == null || t.Find(TeamService.Instance.MyUid) == null) return null;
            return (code, t.Name, t.CaptainUid);
        }
        catch { return null; }
    }

    /// <summary>
    /// آخر غرفة دخلها الطالب، لو لسه مفعّل الدخول التلقائي.
    /// </summary>
    public static string? RememberedRoom =>
        Preferences.Get("stadium_auto", false)
        && CleanCode(Preferences.Get("stadium_code", "")) is { Length: 6 } c
            ? c
            : null;

    /// <summary>
    /// Turning the auto flag on makes RememberedRoom return the code. ForgetRoom clears only that
    /// flag, so the stored code and team name remain.
    /// </summary>
    public static void RememberRoom(string code, string team)
    {
        Preferences.Set("stadium_code", code);
        Preferences.Set("stadium_team", team);
        Preferences.Set("stadium_auto", true);
    }

    public static void ForgetRoom() => Preferences.Set("stadium_auto", false);

    /// <summary>
    /// An empty result switches off every captain comparison below, since those all require a
    /// non-empty captain.
    /// </summary>
    static async Task<string> CaptainOfAsync(string squad)
    {
        try { return (await TeamService.Instance.GetAsync(squad))?.CaptainUid ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Starts true so a freshly joined device sends at once. Spectator links are built with it set
    /// to false.
    /// </summary>
    public bool IsDriver { get; private set; } = true;
    public string Code { get; }
    public string TeamName { get; }
    public int Side { get; }               // 0 = A, 1 = B
    public string SideKey => Side == 0 ? "a" : "b";
    public string Mode { get; private set; } = "football";
    /// <summary>
    /// ApplyMeta falls back to football mode when the room asks for a maze but this is null.
    /// </summary>
    public StadiumMaze? Maze { get; private set; }     // نفس المتاهة في كل الأجهزة
    string _captain = "";
    public string SignalKind { get; private set; } = "button";
    public bool SignalRequireResistor { get; private set; }
    /// <summary>
    /// Null when meta has no nd array; otherwise only the non-empty strings from it.
    /// </summary>
    public string[]? SignalNeeds { get; private set; }

    StadiumLink(string code, string team, int side, string uid, string squad)
    { Code = code; TeamName = team; Side = side; _uid = uid; _squad = squad; }

    /// <summary>خبر بيتـبلَّغ مرة واحدة لما التحكم ينتقل بين جهازك والكابتن.</summary>
    public string? TakeDriverNotice()
    {
        string? n = _driverNotice;
        // Read-and-clear, so each notice is shown once. A newer SetDriver message overwrites one
        // that was never read.
        _driverNotice = null;
        return n;
    }

    void SetDriver(bool driver, bool byCaptain = false)
    {
        // Only a real change produces a notice. StillInRoomAsync calls this on every check, and
        // without the guard the same message would repeat each time.
        if (driver == IsDriver) return;
        IsDriver = driver;
        _driverNotice = driver
            ? "التحكم رجع لجهازك — إنت اللي بتشغّل للفريق دلوقتي."
            : byCaptain
                ? "الكابتن دخل وخد التحكم في روبوت الفريق. إنت بتتفرّج."
                : "زميلك دخل من جهازه وبقى هو اللي بيشغّل للفريق. إنت بتتفرّج.";
    }

    /// <summary>
    /// Uppercases, keeps only ASCII A–Z and 0–9, and cuts to six. Example: " ab-12 cd9x" becomes
    /// "AB12CD9X" and then "AB12CD". Shorter input comes back as is, so callers must still check
    /// Length == 6.
    /// </summary>
    public static string CleanCode(string? raw)
    {
        var sb = new StringBuilder();
        foreach (char c in (raw ?? "").ToUpperInvariant())
            if (char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)) sb.Append(c);
        return sb.Length <= 6 ? sb.ToString() : sb.ToString(0, 6);
    }

    /// <summary>ينضم لغرفة بكودها: بيملأ خانة فريقنا بالروبوت بتاعنا وبعدها بيقرا الحالة باستمرار.</summary>
    public static async Task<(StadiumLink? Link, string? Error)> JoinAsync(
        string code, string teamName, RobotConfig? robot, string? squad = null)
    {
        code = CleanCode(code);
        if (code.Length != 6) return (null, "كود الغرفة ٦ حروف وأرقام، تلاقيه على شاشة الملعب.");
        if (string.IsNullOrWhiteSpace(teamName)) return (null, "اكتب اسم الفريق.");
        teamName = teamName.Trim();
        // Trimming happens before the 22-character cap, so surrounding spaces never use up the
        // limit.
        if (teamName.Length > 22) teamName = teamName[..22];

        try
        {
            // Sign-in must finish before any request, because the uid is written into the slot and
            // compared against the existing holders.
            await FirebaseAuthService.Instance.EnsureSignedInAsync();
            string uid = FirebaseAuthService.Instance.Uid;
            if (string.IsNullOrEmpty(uid)) return (null, "تعذّر تسجيل الدخول. تأكّد من الإنترنت وحاول تاني.");
            // اقرأ الغرفة الأول — علشان منكتبش في غرفة مش موجودة أو اتقفلت.
            JsonNode meta;
            // Meta is read before anything is written. A 401 or 403 is reported as the stadium not
            // being online, and other failures get a generic message. A missing room comes back as
            // the JSON literal null, which parses to a null node.
            using (var mr = await Http.GetAsync(Url(code, "meta")))
            {
                if (mr.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                    return (null, "الاستاد مش متاح أونلاين لسه. اسأل المدرّب.");
                if (!mr.IsSuccessStatusCode) return (null, "تعذّر الاتصال بالاستاد. حاول تاني.");
                string mraw = await mr.Content.ReadAsStringAsync();
                if (JsonNode.Parse(mraw) is not { } meta0)
                    return (null, "مفيش غرفة بالكود ده. راجع الكود على شاشة الملعب.");
                if ((string?)meta0["state"] == "closed")
                    return (null, "الغرفة دي اتقفلت.");
                meta = meta0;
            }
            // لو الفريق مسجّل في تطبيق الفرق فالاسم والمكان بتوعه: الاسم بيجي
            // من فريقه، ومكان فريقه في الغرفة هو المتاح ليه.
            string captain = "";
            // Only a null squad triggers the lookup of the student's own team. An explicit empty
            // string opts out, and the typed name is kept.
            if (squad is null)
            {
                var own = await MySquadAsync();
                // A registered team's name replaces the typed name and gets the same 22-character
                // cap.
                if (own is { } m) { squad = m.Code; captain = m.CaptainUid; teamName = m.Name.Length > 22 ? m.Name[..22] : m.Name; }
            }
            squad ??= "";
            // When the caller supplied the squad, the captain has not been fetched yet, so it is
            // looked up separately.
            if (squad.Length > 0 && captain.Length == 0) captain = await CaptainOfAsync(squad);

            // Side choice, by priority: first a slot already tagged with our squad, then a slot
            // holding our uid, then the first empty slot. Example: with squad "QW12ER" and teams.a
            // tagged "QW12ER" under another uid, we get side 0. With no squad, a held by someone
            // else and b empty, we get side 1. With both held by others, -1.
            string teamsRaw = await Http.GetStringAsync(Url(code, "teams"));
            var teams = JsonNode.Parse(teamsRaw) as JsonObject;
            string? aUid = (string?)teams?["a"]?["uid"], bUid = (string?)teams?["b"]?["uid"];
            string? aSquad = (string?)teams?["a"]?["squad"], bSquad = (string?)teams?["b"]?["squad"];
            // مكان الفريق أولاً — العضو في فريقه بيدخل معاه حتى لو الجهاز
            // طلعله UID جديد، وبعدين خانتنا القديمة، وبعدين أول خانة فاضية.
            int side = squad.Length > 0 && aSquad == squad ? 0
                : squad.Length > 0 && bSquad == squad ? 1
                : aUid == uid ? 0 : bUid == uid ? 1
                : aUid is null ? 0 : bUid is null ? 1 : -1;
            // بطولة: الغرفة بتعرف مين فريق أ ومين فريق ب قبل ما حد يدخل، فكل جهاز
            // في الجدول بيدخل مكانه هو بس — مش أول خانة فاضية.
            if (meta?["cup"] is JsonObject cup)
            {
                if (string.IsNullOrEmpty(squad))
                    return (null, "دي مباراة بطولة — ادخلوها من «فريقي» ← «ادخل السباق».");
                // In a cup match this replaces the side chosen above. Only the squad named for a
                // or b may enter, whatever slots are free.
                side = squad == ((string?)cup["a"]) ? 0 : squad == ((string?)cup["b"]) ? 1 : -1;
                if (side < 0)
                    return (null, $"المباراة دي بين «{(string?)cup["na"]}» و«{(string?)cup["nb"]}» — مش لفريقكم.");
                string? holder = side == 0 ? aUid : bUid;
                // Cup rooms refuse only when the slot is held by a different device that is not
                // tagged with our squad. Teammates pass and go on to the takeover rules.
                if (holder is not null && holder != uid && (side == 0 ? aSquad : bSquad) != squad)
                    return (null, "المكان ده محجوز لجهاز تاني. اسأل المدرّب.");
            }
            // -1 here covers both a full room and a cup squad that matched neither side.
            if (side < 0) return (null, "الملعب مليان: الفريقين دخلوا خلاص.");

            JsonNode? prev = side == 0 ? teams?["a"] : teams?["b"];
            // The uid currently in the chosen slot, if any, decides between a fresh join, a
            // takeover and watching.
            string? otherUid = (string?)prev?["uid"];
            // زميل في نفس فريق الطالب (الكابتن أو أي عضو)، ومش مكان قديم فاضي.
            bool takeover = otherUid is not null && otherUid != uid && squad.Length > 0
                && (string?)prev!["squad"] == squad && prev["left"] is null;
            // Both flags stay false when the captain is unknown, so a team with no captain found
            // never gets the captain's priority.
            bool iAmCaptain = captain.Length > 0 && captain == uid;
            bool otherIsCaptain = captain.Length > 0 && otherUid == captain;
            string collision = (string?)meta["state"] ?? "lobby";
            // Any state outside this list, including a missing one read as "lobby", lets a
            // teammate take over the slot.
            bool live = collision is "countdown" or "playing" or "paused" or "goal";
            // الزميل اللي في الخانة هو الكابتن، أو السباق شغّال: ندخل نتفرّج بس
            // من غير ما نمسّ الخانة — إلا لو إحنا الكابتن.
            if (takeover && !iAmCaptain && (otherIsCaptain || live))
            {
                // Watch-only link: no slot is written and _slot stays null. The team name shown is
                // the one already in the slot.
                var spectator = new StadiumLink(code, (string?)prev?["name"] ?? teamName, side, uid, squad)
                { IsDriver = false, _captain = captain };
                // Applied even for spectators, so mode, maze and signal settings match the room
                // while watching.
                spectator.ApplyMeta(meta);
                spectator._driverNotice = otherIsCaptain
                    ? "الكابتن هو اللي بيشغّل للفريق دلوقتي — إنت بتتفرّج."
                    : "السباق شغّال وزميلك هو اللي بيشغّل للفريق — إنت بتتفرّج لحد ما يخلص.";
                // The socket starts now but carries nothing until StillInRoomAsync promotes this
                // link to driver.
                spectator._sock = new RtdbSocket();
                spectator._sock.Start();
                return (spectator, null);
            }
            var mine = new JsonObject
            {
                ["uid"] = uid,
                ["name"] = teamName,
                // مقاسات روبوت الطالب بتتنقل للملعب، ومن غير روبوت الخانة بتتعلّم إنها دايرة بس.
                ["robot"] = robot is null
                    ? new JsonObject
                    {
                        ["src"] = "app",
                        ["kind"] = "circuit"
                    }
                    : new JsonObject
                    {
                        ["src"] = "app",
                        ["w"] = Math.Round(robot.ChassisWidth, 1),
                        ["l"] = Math.Round(robot.ChassisLength, 1),
                        ["wheelR"] = Math.Round(robot.WheelRadius, 2),
                        ["rpm"] = Math.Round(robot.MaxWheelRPM)
                    },
                ["joinedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // Tagging the slot with the squad lets teammates on other devices find and take over
            // this side later.
            if (squad.Length > 0) mine["squad"] = squad;  // بيثبّت المكان لفريق الطالب في الغرفة
            // The PUT replaces the whole slot. On 401 or 403 the message depends on the previous
            // holder: a teammate under another uid gets the team-entry message, and anyone else
            // means another team took the place.
            using (var pr = await Http.PutAsync(Url(code, $"teams/{(side == 0 ? "a" : "b")}"), Json(mine)))
            {
                if (!pr.IsSuccessStatusCode)
                {
                    if (pr.StatusCode is not (System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden))
                        return (null, "تعذّر دخول الملعب. حاول تاني.");
                    return (null, otherUid is not null && otherUid != uid && (string?)prev?["squad"] == squad
                        ? "زميلك في الغرفة، بس الاستاد لسه مش مجهّز لدخول الفريق كله. اسأل المدرّب."
                        : "فريق تاني لحق المكان قبلكم. جرّبوا تاني.");
                }
            }
            // Unlike the spectator path, this link keeps the slot it wrote, for later reclaiming.
            var link = new StadiumLink(code, teamName, side, uid, squad)
            { _slot = mine, _captain = captain };
            // The takeover notice only fires when a teammate's active slot was replaced. A fresh
            // or stale slot gives no message.
            if (takeover) link._driverNotice = iAmCaptain
                ? "إنت الكابتن: التحكم بقى معاك، وزميلك اللي كان بيشغّل بقى بيتفرّج."
                : "دخلت مكان فريقك وبقيت إنت اللي بتشغّل. زميلك اللي كان بيشغّل بقى بيتفرّج.";
            link.ApplyMeta(meta);
            link._sock = new RtdbSocket();
            link._sock.Start();   // اللحظي أولاً، والـ polling يفضل شبكة أمان
            return (link, null);
        }
        catch
        {
            return (null, "تعذّر الاتصال بالاستاد. تأكّد من الإنترنت.");
        }
    }

    void ApplyMeta(JsonNode meta)
    {
        // Only "pot" and "cards" are recognised. A missing signal node or any other kind becomes
        // "button".
        string? kind = (string?)meta["signal"]?["kind"];
        SignalKind = kind is "pot" or "cards" ? (string)meta["signal"]!["kind"]! : "button";
        // True only for an explicit JSON true; a missing value or a string reads as false.
        SignalRequireResistor = (bool?)meta["signal"]?["res"] == true;
        var need = meta["signal"]?["nd"] as JsonArray;
        SignalNeeds = need is null ? null
            : need.Select(x => (string?)x ?? "").Where(x => x.Length > 0).ToArray();
        Mode = (string?)meta["mode"] ?? "football";
        Maze = StadiumMaze.FromJson(meta["maze"]);
        // This keeps Mode from claiming a maze that Maze cannot supply.
        if (Mode == "maze" && Maze is null) Mode = "football";   // مفيش متاهة في الغرفة
    }

    /// <summary>بيعيد قراءة إعدادات الغرفة (الوضع، المتاهة، الإشارة).</summary>
    public async Task<bool> RefreshMetaAsync()
    {
        // Returns false on a missing room or any failure. In both cases the previous settings stay
        // untouched.
        try
        {
            string raw = await Http.GetStringAsync(Url(Code, "meta"));
            if (JsonNode.Parse(raw) is not { } meta) return false;
            ApplyMeta(meta);
            return true;
        }
        catch { return false; }
    }

    /// <summary>وضعية الروبوت (x,y,h): لحظي على السوكت لو جاهز، وإلا PUT واحد في المرة.</summary>
    public void SendPose(float x, float y, float headingRad, int collisions, float elapsed)
    {
        // The body is built before the driver check, so watchers pay for the allocation but never
        // send it.
        var body = new JsonObject
        {
            ["x"] = Math.Round(x, 1), ["y"] = Math.Round(y, 1),
            ["h"] = Math.Round(headingRad, 3), ["n"] = collisions, ["e"] = Math.Round(elapsed, 1),
            ["t"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        if (!IsDriver) return;      // زميلك هو اللي بيشغّل
        if (_sock is { IsReady: true })
        { _sock.Put($"stadium/{Code}/pose/{SideKey}", body); return; }  // لحظي
        // Only one fallback PUT per stream runs at a time; poses arriving meanwhile are dropped,
        // not queued.
        if (Interlocked.Exchange(ref _sendingPose, 1) == 1) return;
        // Fire-and-forget: the response is disposed and errors are swallowed. Clearing the flag in
        // finally matters, because otherwise one failed request would block every later fallback
        // send.
        _ = Task.Run(async () =>
        {
            try { using var r = await Http.PutAsync(Url(Code, $"pose/{SideKey}"), Json(body)); }
            catch { }
            finally { Interlocked.Exchange(ref _sendingPose, 0); }
        });
    }
    /// <summary>
    /// Separate busy flags keep pose and circuit traffic from blocking each other.
    /// </summary>
    int _sendingPose;
    int _sendingOut;
    /// <summary>الكرت اللي الطالب جاهز عليه؛ بيتبعت مع حالة الدايرة لو أكبر من صفر.</summary>
    public long ReadyCard { get; set; }

    /// <summary>حالة الدايرة من جهاز الطالب: السيريال وعمر القراءة والإضاءة والـ duty.</summary>
    public void SendCircuitOut(long serial, int ageMs, bool lit, float brightness, float duty)
    {
        // Example: duty 0.5 becomes 127.5, which MathF.Round rounds to even, giving 128.
        // Brightness 1.3 is clamped to 1, and a negative age is sent as 0.
        var body = new JsonObject
        {
            ["q"] = serial,
            ["a"] = Math.Max(0, ageMs),
            ["l"] = lit ? 1 : 0,
            ["v"] = Math.Round(Math.Clamp(brightness, 0, 1), 2),
            ["d"] = (int)MathF.Round(Math.Clamp(duty, 0, 1) * 255f),
            ["t"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["cv"] = 1                    // نسخة العقد
        };
        // A card of zero or below is left out of the body.
        if (ReadyCard > 0) body["rd"] = ReadyCard;
        // The tuple is read once, so all four extras come from the same assignment. Its default
        // gives d10 and d11 as 0 with no colors and no recording.
        var outExtra = OutExtras;
        body["d10"] = outExtra.D10;
        body["d11"] = outExtra.D11;
        if (outExtra.LineColors is { } lc) body["lc"] = new JsonArray(
            lc.Select(c => (JsonNode?)c).ToArray());
        // Cloned because a JsonNode can have only one parent. Adding the caller's object directly
        // would throw if it is already attached, or tie it to this body.
        if (outExtra.Recorded is { } rec) body["rec"] = rec.DeepClone();
        if (!IsDriver) return;
        if (_sock is { IsReady: true })
        { _sock.Put($"stadium/{Code}/out/{SideKey}", body); return; }  // لحظي
        // The circuit stream has its own in-flight flag, separate from input and pose.
        if (Interlocked.Exchange(ref _sendingOut, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try { using var r = await Http.PutAsync(Url(Code, $"out/{SideKey}"), Json(body)); }
            catch { }
            finally { Interlocked.Exchange(ref _sendingOut, 0); }
        });
    }

    /// <summary>قيم إضافية بتتبعت مع حالة الدايرة: d10 وd11 وألوان الخط والتسجيل.</summary>
    public (int D10, int D11, string[]? LineColors, JsonObject? Recorded) OutExtras { get; set; }

    /// <summary>تحكم الجويستيك والضربة: لحظي على السوكت لو جاهز، وإلا PUT واحد في المرة.</summary>
    public void SendInput(int x, int y, int kick)
    {
        // Joystick axes are clamped to -100..100, while the kick value is sent as given.
        var body = new JsonObject
        {
            ["x"] = Math.Clamp(x, -100, 100), ["y"] = Math.Clamp(y, -100, 100),
            ["k"] = kick,
            ["t"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        if (!IsDriver) return;
        if (_sock is { IsReady: true })
        { _sock.Put($"stadium/{Code}/input/{SideKey}", body); return; }  // لحظي
        if (Interlocked.Exchange(ref _sending, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try { using var r = await Http.PutAsync(Url(Code, $"input/{SideKey}"), Json(body)); }
            catch { }
            finally { Interlocked.Exchange(ref _sending, 0); }
        });
    }

    /// <summary>
    /// Three-way result: true while we hold or watch our side, false when the room or our team's
    /// claim is gone, and null when the check itself failed, so a caller can tell a network error
    /// from being removed.
    /// </summary>
    public async Task<bool?> StillInRoomAsync()
    {
        try
        {
            // الغرفة لو اتمسحت يبقى إحنا مش فيها.
            if (JsonNode.Parse(await Http.GetStringAsync(Url(Code, "meta"))) is null) return false;
            string slotRaw = await Http.GetStringAsync(Url(Code, $"teams/{SideKey}"));
            var slot = JsonNode.Parse(slotRaw);
            if (slot is null) return false;
            // Our uid is still in the slot, so we are the driver again. This also promotes a
            // spectator whose uid was restored.
            if ((string?)slot["uid"] == _uid) { SetDriver(true); return true; }       // الخانة لسه باسمنا
            // Without a squad, or once the slot carries a different squad, we have no claim left.
            if (_squad.Length == 0 || (string?)slot["squad"] != _squad) return false;  // الخانة بقت لفريق تاني
            // زميلنا ساب الخانة: نرجع نحجزها لنفسنا.
            if (slot["left"] is not null)
            {
                // A slot marked "left" is taken back under our uid. It is rebuilt from our last
                // written slot, or for a spectator from the room's name, squad and robot data.
                JsonObject mine = (JsonObject)(_slot?.DeepClone()
                    ?? new JsonObject { ["name"] = TeamName, ["squad"] = _squad,
                        ["robot"] = slot["robot"]?.DeepClone() });
                mine["uid"] = _uid;
                mine["joinedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                using var pr = await Http.PutAsync(Url(Code, $"teams/{SideKey}"), Json(mine));
                // If the reclaim PUT fails, control falls through and we stay a watcher.
                if (pr.IsSuccessStatusCode) { _slot = mine; SetDriver(true); return true; }
            }
            // A teammate holds the slot. The notice names the captain only when the captain's uid
            // is the holder.
            SetDriver(false, _captain.Length > 0 && (string?)slot["uid"] == _captain);
            return true;
        }
        catch { return null; }
    }

    /// <summary>بيقفل الاتصال اللحظي من غير ما يسيب الخانة.</summary>
    public void Close() { _sock?.Dispose(); _sock = null; }

    /// <summary>
    /// Disposes the socket first, so no realtime send can race the cleanup below.
    /// </summary>
    public async Task LeaveAsync()
    {
        _sock?.Dispose();
        _sock = null;
        try
        {
            // With a squad, the slot is kept and only stamped with "left", so StillInRoomAsync on
            // a teammate's device, or ours on return, can reclaim it.
            if (_squad.Length > 0)
            {
                // زميل بيشغّل دلوقتي: الخانة مش بتاعتنا فمنمسّهاش.
                if (!IsDriver) return;
                // Deletes the control node for the current mode: out in signal mode, input
                // otherwise.
                using (await Http.DeleteAsync(Url(Code, (Mode == "signal" ? "out/" : "input/") + SideKey))) { }
                // الخانة بتفضل باسم الفريق مع «left» بس، علشان زميلنا (أو إحنا
                // لو رجعنا) يستردّها.
                using (await Http.PatchAsync(Url(Code, $"teams/{SideKey}"),
                    Json(new JsonObject { ["left"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }))) { }
                return;
            }
            // من غير فريق: بنمسح الخانة كلها.
            using (await Http.DeleteAsync(Url(Code, (Mode == "signal" ? "out/" : "input/") + SideKey))) { }
            // Without a squad the whole slot is removed, freeing the side for the next team that
            // joins.
            using var r = await Http.DeleteAsync(Url(Code, $"teams/{SideKey}"));
        }
        catch { }
    }

    /// <summary>
    /// The int cast truncates, so 2.9 becomes 2. An index past the end or a null array gives the
    /// fallback.
    /// </summary>
    static int Num(JsonArray? a, int i, int fallback = 0) => (int)NumD(a, i, fallback);
    static double NumD(JsonArray? a, int i, double fallback) =>
        a is not null && i < a.Count ? Val(a[i], fallback) : fallback;

    /// <summary>أرقام RTDB ممكن ترجع كرقم أو نص أو null. اللي يفشل يرجّع القيمة البديلة مش رمية.</summary>
    static double Val(JsonNode? node, double fallback)
    {
        try
        {
            // Accepts both numbers and numeric strings parsed with the invariant culture, so "3.5"
            // reads as 3.5 on any device locale. Objects, arrays, null and unparsable text give
            // the fallback.
            if (node is not JsonValue v) return fallback;
            if (v.TryGetValue<double>(out double d)) return d;
            if (v.TryGetValue<string>(out string? s) && double.TryParse(
                    s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out d))
                return d;
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// CellsLeft and FinishSec are -1 when the live node has no mz entry. MazeSeed is 0 when ms is
    /// missing.
    /// </summary>
    public sealed record LiveState(
        int ScoreA, int ScoreB, int ClockSec, string State, string Message,
        long MazeSeed = 0, int CellsLeft = -1, double FinishSec = -1,    // متاهة: البذرة واللي لسه (-1 = مش متاهة)
        SignalState? Signal = null);
    public sealed record SignalState(long Serial, bool Pressed, int Kick, int Kicks,
        string Expect, string[] Results, string Kind = "button", int Pot = 512,
        bool RequireResistor = false, SignalCard? Card = null);
    public sealed record SignalCard(string Id, string Title, string Rule, string Phase,
        int SecondsLeft, long CardSerial, long ResetSerial, int[] Points,
        bool[] Ready, bool SuddenDeath, bool IsSequence = false,
        int RecordMs = 0, string[]? Needs = null);

    /// <summary>بيقرا حالة المباراة الحية: النتيجة والساعة والمتاهة والإشارة.</summary>
    public async Task<LiveState?> GetLiveAsync()
    {
        try
        {
            // Returns null when the live node is missing or not an object, or when any step fails.
            string raw = await Http.GetStringAsync(Url(Code, "live"));
            if (JsonNode.Parse(raw) is not JsonObject o) return null;
            var s = o["s"] as JsonArray;
            var mz = o["mz"];
            SignalState? signal = null;
            if (o["sg"] is JsonObject sg)
            {
                var r = sg["r"] as JsonArray;
                // Takes the result at position i when it is a string. Missing entries, other types
                // and JSON nulls become "".
                string Result(int i) => r is not null && i < r.Count
                    && r[i] is JsonValue j && j.TryGetValue(out string? c) ? c ?? "" : "";
                long serial = (long)Val(sg["q"], 0);
                // Flags are stored as numbers, so any value of 1 or more counts as true.
                bool pressed = Val(sg["b"], 0) >= 1;
                // Defaults when absent: kick -1, five kicks, and pot 512 clamped to 0..1023 below.
                int kick = (int)Val(sg["k"], -1);
                int kicks = (int)Val(sg["n"], 5);
                string expect = (string?)sg["x"] ?? "";
                string[] results = { Result(0), Result(1) };
                string? kd = (string?)sg["kd"];
                string kind = kd is "pot" or "cards" ? (string)sg["kd"]! : "button";
                int pot = (int)Math.Clamp(Val(sg["p"], 512), 0, 1023);
                bool resistor = Val(sg["rs"], 0) >= 1;
                // A card is built only when the signal kind is "cards". Points and ready flags are
                // read per side, a and b, and the record length is capped at 60000 ms.
                SignalCard? card = (string?)sg["kd"] != "cards" ? null : new(
                    (string?)sg["cd"] ?? "", (string?)sg["ct"] ?? "",
                    (string?)sg["cx"] ?? "", (string?)sg["cp"] ?? "",
                    (int)Val(sg["cl"], 0), (long)Val(sg["ck"], 0), (long)Val(sg["rst"], 0),
                    new[] { Num(sg["pt"] as JsonArray, 0), Num(sg["pt"] as JsonArray, 1) },
                    new[] { Num(sg["rd"] as JsonArray, 0) >= 1, Num(sg["rd"] as JsonArray, 1) >= 1 },
                    Val(sg["sd"], 0) >= 1, Val(sg["cq"], 0) >= 1,
                    (int)Math.Clamp(Val(sg["dur"], 0), 0, 60000),
                    sg["nd"] is JsonArray cardNeeds
                        ? cardNeeds.Select(x => (string?)x ?? "").Where(x => x.Length > 0).ToArray()
                        : null);
                signal = new SignalState(serial, pressed, kick, kicks, expect, results,
                    kind, pot, resistor, card);
            }
            // The score comes from the s array as [A, B]. The maze's d and f arrays are indexed by
            // our Side, so each device reads only its own cells left and finish time.
            return new LiveState(
                Num(s, 0, 0), Num(s, 1, 0), (int?)o["c"] ?? 0,
                (string?)o["st"] ?? "lobby", (string?)o["msg"] ?? "",
                (long?)o["ms"] ?? 0,
                mz is null ? -1 : Num(mz["d"] as JsonArray, Side, -1),
                mz is null ? -1.0 : NumD(mz["f"] as JsonArray, Side, -1.0),
                signal);
        }
        catch { return null; }
    }

    /// <summary>
    /// Every request goes to a path under stadium/{code}, with .json appended as the REST API
    /// requires.
    /// </summary>
    static string Url(string code, string path) => $"{FirebaseService.DatabaseUrl}/stadium/{code}/{path}.json";
    static StringContent Json(JsonNode node) =>
        new(node.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>
    /// Negative seconds show as 0:00. Example: 125 gives "2:05".
    /// </summary>
    public static string FormatClock(int sec)
    {
        sec = Math.Max(0, sec);
        return $"{sec / 60}:{sec % 60:00}";
    }

    /// <summary>
    /// Unknown or empty states map to an empty string.
    /// </summary>
    public static string PhaseText(string state) => state switch
    {
        "lobby" => "تدريب حرّ — استنّوا البداية",
        "countdown" => "استعداد…",
        "playing" => "العب!",
        "goal" => "هدف!",
        "paused" => "إيقاف مؤقت",
        "ended" => "انتهت المباراة",
        _ => ""
    };
}
