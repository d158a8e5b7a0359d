/*
 * Keeps a three-seat team in Firebase Realtime Database under /squads/{code} and reads and writes
 * it through REST calls on one shared HttpClient. CreateAsync writes the meta and seat 1 in a
 * single PUT. JoinAsync reads the whole team through GetAsync and then PUTs into a free seat 2 or
 * 3. Leaving, removal, roles and logo write narrow paths or multi-path PATCHes. The team code
 * lives in device Preferences, so LeaveAsync, SetLogoAsync and AssignRoleAsync act on the team
 * last created or joined. The mutating methods turn failures into a user-facing message and return
 * null on success.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Maui.Storage;

namespace CylaRex.Services;

/// <summary>
/// الفريق. ٣ طلاب على تحدٍّ واحد. هنا يتكوّن الفريق.
///
/// المخطط تحت `/squads/{CODE}` برغم التسمية.
///
///   /meta          captainUid, name, logo?, cup?, locked, created
///   /seats/1|2|3   كائنات {uid,name,joinedAt} — الشاغر غياب، مش null
///   /roles         builder|wiring|coder → uid
/// </summary>
public sealed class TeamService
{
    public static TeamService Instance { get; } = new();
    /// <summary>
    /// Every request passes through FirebaseAuthHandler, and an 8-second timeout surfaces as an
    /// exception that callers turn into the connection message.
    /// </summary>
    private static readonly HttpClient Http = new(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(8) };

    private static string RtdbUrl => FirebaseService.DatabaseUrl;
    private const string PrefKey = "team_code";
    /// <summary>
    /// Holds 31 characters, with I, L, O, 0 and 1 absent, which gives 31^6 = 887,503,681 possible
    /// codes; CleanCode still accepts any A–Z or 0–9, so a typed code using an absent character
    /// simply finds no team.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const string CodeAsNameError =
        "اكتب اسمك الحقيقي، مش كود — الاسم ده هيظهر لأهلك في صفحة البطولة.";

    /// <summary>
    /// GetAsync only reads these keys under /roles, and AssignRoleAsync rejects anything else.
    /// </summary>
    public static readonly string[] RoleKeys = ["builder", "wiring", "coder"];

    /// <summary>
    /// Unknown keys fall through unchanged, so a caller never gets an empty title.
    /// </summary>
    public static string RoleTitle(string role) => role switch
    {
        "builder" => "الهيكل والمكوّنات",
        "wiring" => "التوصيلات",
        "coder" => "الكود",
        _ => role
    };

    public sealed record Member(int Seat, string Uid, string Name);

    /// <summary>لقطة كاملة للفريق — اللي باقي الشاشات بتقرأها.</summary>
    public sealed class TeamState
    {
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string CaptainUid { get; init; } = "";
        public int Logo { get; init; }
        public string Cup { get; init; } = "";
        public bool Locked { get; init; }
        public List<Member> Members { get; init; } = [];
        /// <summary>builder|wiring|coder → uid</summary>
        public Dictionary<string, string> Roles { get; init; } = [];

        /// <summary>
        /// An empty uid never counts, so a signed-out user is not treated as captain of a team
        /// whose meta lacks captainUid.
        /// </summary>
        public bool IsCaptain(string uid) => uid.Length > 0 && uid == CaptainUid;
        public Member? Find(string uid) => Members.FirstOrDefault(m => m.Uid == uid);
        /// <summary>الدور اللي الشخص ماسك.</summary>
        public string? RoleOf(string uid) => Roles.FirstOrDefault(kv => kv.Value == uid).Key;
        /// <summary>
        /// Returns an empty string, not null, for a uid with no seat.
        /// </summary>
        public string NameOf(string uid) => Find(uid)?.Name ?? "";
    }

    /// <summary>
    /// Stored in Preferences, so it survives restarts; an empty string means no current team, and
    /// only this class can set it.
    /// </summary>
    public string CurrentCode
    {
        get => Preferences.Get(PrefKey, "");
        private set => Preferences.Set(PrefKey, value);
    }

    public string MyUid => FirebaseAuthService.Instance.Uid;

    /// <summary>
    /// For example, Url("AB12CD", "seats/2") ends in /squads/AB12CD/seats/2.json, while an empty
    /// path addresses the whole team node.
    /// </summary>
    private static string Url(string code, string path = "") =>
        $"{RtdbUrl}/squads/{code}{(path.Length > 0 ? "/" + path : "")}.json";

    private static StringContent Json(JsonNode n) =>
        new(n.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>حروف إنجليزية كبيرة وأرقام بس، أقصاها ٦.</summary>
    public static string CleanCode(string raw)
    {
        // Trace: " ab-12 cd9 " becomes "AB-12 CD9", keeps "AB12CD9", and is cut to "AB12CD"; null
        // yields an empty string.
        var sb = new StringBuilder();
        foreach (var ch in (raw ?? "").ToUpperInvariant())
        {
            if (char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch)) sb.Append(ch);
        }
        return sb.Length <= 6 ? sb.ToString() : sb.ToString(0, 6);
    }

    private static string NewCode()
    {
        // Each character is drawn uniformly from CodeAlphabet with a cryptographic generator.
        Span<char> code = stackalloc char[6];
        for (var i = 0; i < 6; i++)
            code[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
        return new string(code);
    }

    private static string CleanName(string name)
    {
        // Null or blank input becomes an empty string, which callers reject; longer names are cut
        // to 30 UTF-16 characters.
        name = (name ?? "").Trim();
        return name.Length <= 30 ? name : name.Substring(0, 30);
    }

    /// <summary>
    /// الاسم يتعتبر كود لو فيه رقم وشكله مقاطع حروف/أرقام بينها شرطات
    /// (TM-78A)، أو ٦ خانات أو أكتر كلها حروف كبيرة وأرقام وشرطات (BKCSS7T5CF).
    /// </summary>
    public static bool LooksLikeCode(string name)
    {
        // A digit is required first: "IRON-SKULL" matches the dash pattern but has no digit, so it
        // passes as a name, while "TM-78A" and "BKCSS7T5CF" are rejected; "Ahmed 2" contains a
        // space and matches neither pattern.
        name = (name ?? "").Trim();
        return name.Any(char.IsDigit)
            && (Regex.IsMatch(name, @"^[A-Za-z0-9]{2,}(-[A-Za-z0-9]{2,})+$")  // TM-78A, IRON-SKULL, WHISPER-48 — كل مقطع حروف أو أرقام
                || Regex.IsMatch(name, @"^[A-Z0-9-]{6,}$"));                  // كلهم كبير ٦+ زي BKCSS7T5CF
    }

    /// <summary>الفريق كله بطلب واحد. null لو مفيش فريق بالكود ده.</summary>
    public async Task<TeamState?> GetAsync(string code)
    {
        // GetStringAsync throws on a non-success status, so a denied read propagates as an
        // exception rather than null; JoinAsync and LeaveAsync catch it.
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        var raw = await Http.GetStringAsync(Url(code));
        // An absent node comes back as the JSON literal null, which parses to a null node and ends
        // here.
        if (JsonNode.Parse(raw) is not JsonObject root) return null;
        // A team whose seats exist without meta is treated as absent.
        if (root["meta"] is not JsonObject meta) return null;
        var members = new List<Member>();
        if (root["seats"] is JsonObject seatsMap)
        {
            foreach (var (k, v) in seatsMap)
            {
                if (int.TryParse(k, out var seat)) AddMember(seat, v, members);
            }
        }
        else if (root["seats"] is JsonArray seatsList)       // مفاتيح رقمية متتالية بترجع كمصفوفة
        {
            for (var i = 0; i < seatsList.Count; i++) AddMember(i, seatsList[i], members);
        }
        // Ordering by seat puts the captain first and makes LeaveAsync pick the lowest-seated
        // member as heir.
        members.Sort((a, b) => a.Seat.CompareTo(b.Seat));
        var roles = new Dictionary<string, string>();
        if (root["roles"] is JsonObject rolesObj)
        {
            // A role is kept only when its holder currently has a seat, so a role left behind by a
            // departed uid vanishes from the snapshot while it stays in the database.
            foreach (var key in RoleKeys)
            {
                var uid = (string?)rolesObj[key];
                if (!string.IsNullOrEmpty(uid) && members.Any(m => m.Uid == uid)) roles[key] = uid;
            }
        }
        return new TeamState
        {
            Code = code,
            Name = (string?)meta["name"] ?? "",
            CaptainUid = (string?)meta["captainUid"] ?? "",
            Locked = (bool?)meta["locked"] == true,
            Cup = (string?)meta["cup"] ?? "",
            Logo = meta["logo"] is JsonValue lv && lv.TryGetValue<int>(out var logo) ? logo : 0,
            Members = members,
            Roles = roles
        };
    }

    private static void AddMember(int seat, JsonNode? v, List<Member> members)
    {
        // A seat whose object lacks a uid or has an empty uid is also skipped, and a missing name
        // becomes "".
        if (v is not JsonObject o) return;                   // فاضي → null، بيتفسّر شاغر
        if ((string?)o["uid"] is not { Length: > 0 } uid) return;
        members.Add(new Member(seat, uid, (string?)o["name"] ?? ""));
    }

    /// <summary>كابتن جديد — بيكوّن الفريق ويبقى هو فيه. يرجّع الكود.</summary>
    public async Task<(string? Code, string? Error)> CreateAsync(string teamName, string myName)
    {
        teamName = CleanName(teamName);
        myName = CleanName(myName);
        if (teamName.Length == 0) return (null, "اكتب اسم الفريق.");
        if (myName.Length == 0) return (null, "اكتب اسمك.");
        // All validation runs before any network call, so bad input never signs in or writes.
        if (LooksLikeCode(myName)) return (null, CodeAsNameError);
        try
        {
            System.Console.WriteLine("[Team] create: signing in");
            await FirebaseAuthService.Instance.EnsureSignedInAsync();
            var uid = MyUid;
            System.Console.WriteLine($"[Team] create: uid={uid.Length > 0}");
            if (uid.Length == 0) return (null, "تعذّر تسجيل الدخول. تأكّد من الإنترنت.");
            // A code counts as taken when its meta node exists; after five taken codes in a row it
            // gives up.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var code = NewCode();
                // الكود متاخد لو /meta موجود — جرّب كود تاني.
                var raw = await Http.GetStringAsync(Url(code, "meta"));
                if (JsonNode.Parse(raw) is not null) continue;
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var team = new JsonObject
                {
                    ["meta"] = new JsonObject
                    {
                        ["captainUid"] = uid, ["name"] = teamName, ["created"] = now,
                        ["locked"] = false
                    },
                    ["seats"] = new JsonObject
                    {
                        ["1"] = new JsonObject { ["uid"] = uid, ["name"] = myName, ["joinedAt"] = now }
                    }
                };
                // PUT replaces the whole node at this code, writing meta and the captain's seat 1
                // together.
                using var r = await Http.PutAsync(Url(code), Json(team));
                System.Console.WriteLine($"[Team] create: PUT {(int)r.StatusCode}");
                if (!r.IsSuccessStatusCode)
                    return (null, Denied(r) ? "الفرق مش متاحة أونلاين لسه. اسأل المدرّب."
                                            : "تعذّر إنشاء الفريق. حاول تاني.");
                // The code is stored locally only after the write succeeded.
                CurrentCode = code;
                return (code, null);
            }
            return (null, "تعذّر إنشاء كود للفريق. حاول تاني.");
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[Team] create failed: {ex}");
            return (null, "تعذّر الاتصال. تأكّد من الإنترنت.");
        }
    }

    /// <summary>انضمام — بياخد أول مقعد شاغر بعد الكابتن.</summary>
    public async Task<string?> JoinAsync(string code, string myName)
    {
        code = CleanCode(code);
        myName = CleanName(myName);
        // Length is checked after cleaning, so "ab 12" becomes "AB12" and is rejected.
        if (code.Length != 6) return "كود الفريق ٦ حروف وأرقام — خده من الكابتن.";
        if (myName.Length == 0) return "اكتب اسمك.";
        if (LooksLikeCode(myName)) return CodeAsNameError;
        try
        {
            var team = await GetAsync(code);
            if (team is null) return "مفيش فريق بالكود ده. اتأكّد منه مع الكابتن.";
            var uid = MyUid;
            // An already-seated user succeeds without writing, and this comes before the lock
            // check, so a member can rejoin a locked team.
            if (team.Find(uid) is not null) { CurrentCode = code; return null; }   // مقعدي أصلًا
            if (team.Locked) return "الفريق ده اتقفل — التحدي بدأ.";
            // Picks the lowest free seat among 2 and 3; with seats 1 and 3 taken it picks 2, and
            // FirstOrDefault yields 0 when both are taken. Seat 1 is never offered.
            var seat = new[] { 2, 3 }.FirstOrDefault(s => team.Members.All(m => m.Seat != s));
            if (seat == 0) return "الفريق كامل: ٣ طلاب.";
            var me = new JsonObject
            {
                ["uid"] = uid, ["name"] = myName,
                ["joinedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            using var r = await Http.PutAsync(Url(code, $"seats/{seat}"), Json(me));
            // الـ rules بترفض لو المقعد اتاخد أو الفريق اتقفل.
            if (!r.IsSuccessStatusCode)
                return Denied(r) ? "حد تاني لحق المكان ده، أو الفريق اتقفل. حاول تاني."
                                 : "تعذّر الانضمام. حاول تاني.";
            CurrentCode = code;
            return null;
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    /// <summary>
    /// خروج طالب — يفضّي مقعده. الكابتن بيسلّم الكابتنية لأول عضو تاني
    /// ويتشال أي دور عنده، ولو لوحده الفريق بيتمسح.
    /// يرجّع رسالة لو الفريق مقفول.
    /// </summary>
    public async Task<string?> LeaveAsync()
    {
        var code = CurrentCode;
        // With no stored code there is nothing to leave, and it reports success.
        if (code.Length == 0) return null;
        try
        {
            var team = await GetAsync(code);
            var uid = MyUid;
            // A vanished team or a lost seat clears the stored code so the device stops pointing
            // at it.
            if (team is null || team.Find(uid) is null) { CurrentCode = ""; return null; }  // اختفى الفريق — مفيش حاجة تخرج منها
            if (team.Locked) return "مينفعش تخرج دلوقتي — التحدي بدأ.";
            if (team.IsCaptain(uid))
            {
                var heir = team.Members.FirstOrDefault(m => m.Uid != uid);
                if (heir is null)
                {
                    // A captain alone deletes the entire team node.
                    using var d0 = await Http.DeleteAsync(Url(code));
                    if (!d0.IsSuccessStatusCode) return "تعذّر حذف الفريق. حاول تاني.";
                }
                else
                {
                    // Keys containing slashes make this a multi-path update applied as one write,
                    // and null values delete those paths. With members in seats 2 and 3, the
                    // seat-2 member moves into seat 1 with a fresh joinedAt and becomes captain,
                    // seat 2 is emptied, and seat 3 stays.
                    var fix = new JsonObject
                    {
                        ["meta/captainUid"] = heir.Uid,
                        ["seats/1"] = new JsonObject { ["uid"] = heir.Uid, ["name"] = heir.Name,
                                                       ["joinedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                        [$"seats/{heir.Seat}"] = null
                    };
                    // Only the leaving captain's roles are cleared; the heir keeps any role they
                    // held.
                    foreach (var (role, holder) in team.Roles)
                        if (holder == uid) fix[$"roles/{role}"] = null;
                    using var r = await Http.PatchAsync(Url(code), Json(fix));
                    if (!r.IsSuccessStatusCode) return "تعذّر تسليم الكابتنية. حاول تاني.";
                }
            }
            else
            {
                // The member's roles are left in the database; GetAsync drops them from later
                // snapshots because the uid no longer has a seat.
                using var r = await Http.DeleteAsync(Url(code, $"seats/{team.Find(uid)!.Seat}"));
                if (!r.IsSuccessStatusCode) return "تعذّر الخروج. حاول تاني.";
            }
            // Reached only after a successful write, so a failed leave keeps the code.
            CurrentCode = "";
            return null;
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    /// <summary>شعار الفريق — الكابتن فقط عن طريق الـ rules. 0 = الافتراضي.</summary>
    public async Task<string?> SetLogoAsync(int logo)
    {
        try
        {
            // Writes the number as given with no range check here; 401 or 403 is read as a
            // non-captain attempt.
            using var r = await Http.PutAsync(Url(CurrentCode, "meta/logo"), Json(JsonValue.Create(logo)!));
            return r.IsSuccessStatusCode ? null
                 : Denied(r) ? "الكابتن بس هو اللي يغيّر الشعار."
                 : "تعذّر الحفظ. حاول تاني.";
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    /// <summary>
    /// يوزّع الدور. uid = null يلغي الدور.
    /// </summary>
    public async Task<string?> AssignRoleAsync(string role, string? uid)
    {
        // The role key is checked, but the uid is not checked against members; GetAsync ignores a
        // holder without a seat.
        if (!RoleKeys.Contains(role)) return "دور غير معروف.";
        try
        {
            // A null uid deletes the role path; otherwise the uid is stored as a JSON string.
            using var r = uid is null
                ? await Http.DeleteAsync(Url(CurrentCode, $"roles/{role}"))
                : await Http.PutAsync(Url(CurrentCode, $"roles/{role}"), Json(JsonValue.Create(uid)!));
            return r.IsSuccessStatusCode ? null
                 : Denied(r) ? "الكابتن بس هو اللي يوزّع الأدوار."
                 : "تعذّر الحفظ. حاول تاني.";
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    /// <summary>الكابتن بيشيل طالب — بيطهّر مقعده وأي دور عنده في طلب واحد.</summary>
    public async Task<string?> RemoveMemberAsync(TeamState team, Member m)
    {
        // The captain is recognised by seat 1, not by uid.
        if (m.Seat == 1) return "مينفعش تشيل الكابتن.";
        try
        {
            // The seat and every role the member holds in this snapshot are cleared in one
            // multi-path PATCH on team.Code.
            var fix = new JsonObject { [$"seats/{m.Seat}"] = null };
            foreach (var (role, holder) in team.Roles)
                if (holder == m.Uid) fix[$"roles/{role}"] = null;
            using var r = await Http.PatchAsync(Url(team.Code), Json(fix));
            return r.IsSuccessStatusCode ? null : "تعذّر الحذف. حاول تاني.";
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    /// <summary>
    /// Clears only the stored code; nothing on the server changes.
    /// </summary>
    public void Forget() => CurrentCode = "";

    /// <summary>
    /// Only 401 and 403 count as a rules rejection; any other failure gets the generic message.
    /// </summary>
    private static bool Denied(HttpResponseMessage r) =>
        r.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized;
}
