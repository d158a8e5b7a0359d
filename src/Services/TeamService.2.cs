using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Storage;

namespace CylaRex.Services;

/// <summary>
/// Team identity for classroom challenges. A captain creates a team and shares its code;
/// everyone enters the same code, picks their name, and joins. The captain assigns the
/// three mission roles.
///
/// "Captain-only" actions are offered by the UI only to the captain; a write the server
/// refuses is reported as refused rather than as a network problem.
///
/// Squad node:
///   meta/     { captainUid, name, created, locked }
///   seats/1   { uid, name, joinedAt }          — 1 = captain, 2-3 = members. A sparse object:
///                                                RTDB silently drops empty branches, so an
///                                                empty array would stop existing and read back null.
///   roles/<key> = uid                          — builder | wiring | coder
/// </summary>
public sealed class TeamService
{
    public sealed record Member(int Seat, string Uid, string Name);

    public sealed class TeamState
    {
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string CaptainUid { get; init; } = "";
        public bool Locked { get; init; }
        public string Cup { get; init; } = "";
        public List<Member> Members { get; init; } = new();
        public Dictionary<string, string> Roles { get; init; } = new();

        /// <summary>
        /// An empty uid is never captain, even against a meta with no captainUid.
        /// </summary>
        public bool IsCaptain(string uid) => uid.Length > 0 && uid == CaptainUid;
        public Member? Find(string uid) => Members.FirstOrDefault(m => m.Uid == uid);
        /// <summary>
        /// Returns null when the uid holds no role, because the default KeyValuePair has a null
        /// key.
        /// </summary>
        public string RoleOf(string uid) =>
            Roles.FirstOrDefault(kv => kv.Value == uid).Key;
        public string NameOf(string uid) => Find(uid)?.Name ?? "";
    }

    public static readonly string[] RoleKeys = { "builder", "wiring", "coder" };
    public static string RoleTitle(string role) => role switch
    {
        "builder" => "الهيكل والمكوّنات",
        "wiring" => "التوصيلات",
        "coder" => "الكود",
        _ => role,
    };

    private const string PrefKey = "team_code";

    /// <summary>
    /// One shared client for the whole app; the 8-second timeout throws, and callers turn that into
    /// the connection message.
    /// </summary>
    private static readonly HttpClient Http = new(new FirebaseAuthHandler())
    { Timeout = TimeSpan.FromSeconds(8) };

    public static TeamService Instance { get; } = new();

    /// <summary>The 6-character code of the team the device is on, or "" if none.</summary>
    public string CurrentCode
    {
        // Stored in device preferences, so the team survives app restarts until it is left or
        // forgotten.
        get => Preferences.Get(PrefKey, "");
        private set => Preferences.Set(PrefKey, value);
    }

    public string MyUid => FirebaseAuthService.Instance.Uid;

    private static string Url(string code, string path = "") =>
        $"{FirebaseService.DatabaseUrl}/squads/{code}{(path.Length > 0 ? "/" + path : "")}.json";

    private static StringContent Json(JsonNode n) =>
        new(n.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>Keeps letters and digits only, uppercases letters, and caps at 6 characters.
    /// A code pastes in with a newline or a space and the field is a phone keyboard,
    /// so cleaning here is kinder than refusing.</summary>
    public static string CleanCode(string raw)
    {
        var sb = new StringBuilder();
        // Only ASCII letters and digits survive, so Arabic-Indic digits typed on the keyboard are
        // removed, not converted.
        foreach (var ch in (raw ?? "").ToUpperInvariant())
            if (char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch))
                sb.Append(ch);
        // Example: " ab-c 12\n3x " becomes "ABC123"; anything past six kept characters is dropped.
        return sb.Length <= 6 ? sb.ToString() : sb.ToString(0, 6);
    }

    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // no I, O, L, 0, 1 — read over a desk

    private static string NewCode()
    {
        Span<char> c = stackalloc char[6];
        // 31 symbols to the power of 6 is about 887M codes; RandomNumberGenerator keeps codes
        // unpredictable.
        for (int i = 0; i < 6; i++) c[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
        return new string(c);
    }

    /// <summary>Trims the name and keeps its first 30 characters.</summary>
    private static string CleanName(string name)
    {
        name = (name ?? "").Trim();
        // Cutting at 30 UTF-16 units can split a surrogate pair at the boundary.
        return name.Length <= 30 ? name : name[..30];
    }

    // ── Reads ─────────────────────────────────────────────

    /// <summary>null when the team does not exist (deleted, or the code is wrong) or has no
    /// readable <c>meta</c> — the caller needs the difference between "nobody's here" and
    /// "I had a bad moment".</summary>
    public async Task<TeamState?> GetAsync(string code)
    {
        await FirebaseAuthService.Instance.EnsureSignedInAsync();

        var body = await Http.GetStringAsync(Url(code));
        // Null here covers both a missing team (RTDB returns the literal null body) and a team
        // with no meta object; seats and roles are never read without meta.
        if (JsonNode.Parse(body) is not { } root || root["meta"] is not JsonObject meta)
            return null;

        var members = new List<Member>();
        if (root["seats"] is JsonObject seatsObj) // sparse {"1":{...},"3":{...}} — RTDB's normal shape
        {
            // Keys that do not parse as integers are ignored rather than failing the whole read.
            foreach (var (key, v) in seatsObj)
                if (int.TryParse(key, out var n)) Add(n, v);
        }
        else if (root["seats"] is JsonArray seatsArr) // dense array — tolerate, index = seat
            for (int i = 0; i < seatsArr.Count; i++) Add(i, seatsArr[i]);
        // Members come back in seat order, so the captain (seat 1) is first and LeaveAsync's heir
        // is the lowest remaining seat.
        members.Sort((a, b) => a.Seat.CompareTo(b.Seat));

        void Add(int seat, JsonNode? v)
        {
            // A seat that is not an object, or has an empty uid, is skipped; a member always has a
            // non-empty uid.
            if (v is not JsonObject o) return;
            string? uid = (string?)o["uid"];
            if (!string.IsNullOrEmpty(uid))
                members.Add(new Member(seat, uid, (string?)o["name"] ?? ""));
        }

        var roles = new Dictionary<string, string>();
        if (root["roles"] is JsonObject r)
            foreach (var k in RoleKeys)
                if ((string?)r[k] is { Length: > 0 } u && members.Any(m => m.Uid == u))
                    roles[k] = u; // a role whose holder left the team reads as unassigned

        return new TeamState
        {
            Code = code,
            Name = (string?)meta["name"] ?? "",
            CaptainUid = (string?)meta["captainUid"] ?? "",
            Locked = (bool?)meta["locked"] ?? false,
            Cup = (string?)meta["cup"] ?? "",
            Members = members,
            Roles = roles,
        };
    }

    // ── Writes ────────────────────────────────────────────

    /// <summary>Creates a team and joins as seat 1 (captain). Returns (code, null) or (null, error).</summary>
    public async Task<(string? code, string? error)> CreateAsync(string teamName, string myName)
    {
        teamName = CleanName(teamName);
        myName = CleanName(myName);
        if (teamName.Length == 0) return (null, "اكتب اسم الفريق.");
        if (myName.Length == 0) return (null, "اكتب اسمك.");

        // Console output goes to the native log, so an auth failure, a 401 and a network drop
        // can be told apart when a student reproduces a failed creation.
        try
        {
            Console.WriteLine("[Team] create: signing in");
            await FirebaseAuthService.Instance.EnsureSignedInAsync();
            var uid = MyUid;
            Console.WriteLine($"[Team] create: uid={uid.Length > 0}");
            if (uid.Length == 0) return (null, "تعذّر تسجيل الدخول. تأكّد من الإنترنت.");

            // Pick a code nobody else holds. With a 31-symbol alphabet, six characters give
            // ~887M codes, so a collision is rare — but the check costs one read and saves a
            // captain from finding out the hard way that they are on someone else's team.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                var code = NewCode();
                // The existence check reads only meta, so a squad with seats but no meta counts as
                // free and is overwritten by the PUT below.
                var existing = await Http.GetStringAsync(Url(code, "meta"));
                if (JsonNode.Parse(existing) == null)
                {
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var node = new JsonObject
                    {
                        ["meta"] = new JsonObject
                        {
                            // cup is left out rather than written as "".
                            ["captainUid"] = uid,
                            ["name"] = teamName,
                            ["created"] = now,
                            ["locked"] = false,
                        },
                        ["seats"] = new JsonObject
                        {
                            ["1"] = new JsonObject { ["uid"] = uid, ["name"] = myName, ["joinedAt"] = now },
                        },
                    };
                    // PUT replaces the whole squad node, so no leftover seats or roles from an
                    // earlier team survive under this code.
                    var put = await Http.PutAsync(Url(code), Json(node));
                    // A non-2xx is a failure: the code is kept only when the team was written.
                    try
                    {
                    Console.WriteLine($"[Team] create: PUT {(int)put.StatusCode}");
                    if (!put.IsSuccessStatusCode)
                        return (null, Denied(put) ? "الفرق مش متاحة أونلاين لسه. اسأل المدرّب." : "تعذّر إنشاء الفريق. حاول تاني.");

                    // The code is stored only after a 2xx, so a refused or failed write never
                    // leaves the phone pointing at a team that was not created.
                    CurrentCode = code;
                    return (code, null);
                    }
                    finally { put.Dispose(); }
                }
            }
            // Reached only after five codes in a row were already taken.
            return (null, "تعذّر إنشاء كود للفريق. حاول تاني.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Team] create failed: " + ex);
            return (null, "تعذّر الاتصال. تأكّد من الإنترنت.");
        }
    }

    /// <summary>Writes seat 2 or 3 — a full team errors here rather than being silently lost.</summary>
    public async Task<string?> JoinAsync(string code, string myName)
    {
        code = CleanCode(code);
        myName = CleanName(myName);
        if (code.Length != 6) return "كود الفريق ٦ حروف وأرقام — خده من الكابتن.";
        if (myName.Length == 0) return "اكتب اسمك.";

        try
        {
            var team = await GetAsync(code);
            if (team is null) return "مفيش فريق بالكود ده. اتأكّد منه مع الكابتن.";

            var uid = MyUid;
            // Rejoining with the same uid only restores the local code; it does not rewrite the
            // seat or the name.
            if (team.Find(uid) is not null) { CurrentCode = code; return null; }  // already in
            if (team.Locked) return "الفريق ده اتقفل — التحدي بدأ.";

            // FirstOrDefault on an int array yields 0 when both seats 2 and 3 are taken, so 0
            // means full; seat 1 is never offered here.
            int seat = new[] { 2, 3 }.FirstOrDefault(s => team.Members.All(m => m.Seat != s));
            if (seat == 0) return "الفريق كامل: ٣ طلاب.";

            var node = new JsonObject
            {
                ["uid"] = uid,
                ["name"] = myName,
                ["joinedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            // The seat is chosen from a read that may be stale; two phones can pick the same seat,
            // and only the server's answer settles it.
            var put = await Http.PutAsync(Url(code, $"seats/{seat}"), Json(node));
            try
            {
            if (!put.IsSuccessStatusCode)
                // Most likely cause after all our own checks: another phone beat this one to the
                // seat, or the captain locked. Said plainly instead of "check your internet".
                return Denied(put) ? "حد تاني لحق المكان ده، أو الفريق اتقفل. حاول تاني."
                                   : "تعذّر الانضمام. حاول تاني.";

            CurrentCode = code;
            return null;
            }
            finally { put.Dispose(); }
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    /// <summary>Leaves the team on this phone. A captain with nobody else on the team deletes it;
    /// a captain with members hands seat 1 and the captaincy to the first of them.</summary>
    public async Task<string?> LeaveAsync()
    {
        var code = CurrentCode;
        if (code.Length == 0) return null;

        try
        {
            var team = await GetAsync(code);
            var uid = MyUid;
            var me = team?.Find(uid);
            // A missing team or a missing seat clears the local code and reports success, so
            // leaving twice is harmless.
            if (team is null || me is null) { CurrentCode = ""; return null; }  // already gone
            if (team.Locked) return "مينفعش تخرج دلوقتي — التحدي بدأ.";

            if (team.IsCaptain(uid))
            {
                // The captain is seat 1, so the heir is the remaining member with the lowest seat.
                var heir = team.Members.FirstOrDefault(m => m.Uid != uid);
                if (heir is null)
                {
                    using var del = await Http.DeleteAsync(Url(code));
                    if (!del.IsSuccessStatusCode) return "تعذّر حذف الفريق. حاول تاني.";
                }
                else
                {
                    // One PATCH with path keys updates captainUid, moves the heir into seat 1,
                    // empties the heir's old seat and clears the leaving captain's roles together;
                    // if any part is refused, none of it applies.
                    var patch = new JsonObject { ["meta/captainUid"] = heir.Uid };
                    patch["seats/1"] = new JsonObject
                    {
                        ["uid"] = heir.Uid,
                        ["name"] = heir.Name,
                        ["joinedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    };
                    // The heir's roles stay theirs, since roles are stored by uid and not by seat.
                    patch[$"seats/{heir.Seat}"] = null;
                    foreach (var kv in team.Roles)
                        if (kv.Value == uid) patch["roles/" + kv.Key] = null;

                    using var r = await Http.PatchAsync(Url(code), Json(patch));
                    if (!r.IsSuccessStatusCode) return "تعذّر تسليم الكابتنية. حاول تاني.";
                }
            }
            else
            {
                // A member leaving keeps their role entries on the server; GetAsync reads them
                // back as unassigned because the uid is no longer seated.
                using var r = await Http.DeleteAsync(Url(code, $"seats/{me.Seat}"));
                if (!r.IsSuccessStatusCode) return "تعذّر الخروج. حاول تاني.";
            }

            // The local code is cleared only after the server accepted the change.
            CurrentCode = "";
            return null;
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    /// <summary>Captain-only on the client; a refused write is reported as such.</summary>
    public async Task<string?> AssignRoleAsync(string role, string? uid)
    {
        // Only builder, wiring and coder are accepted, so an arbitrary path can never be written
        // under roles.
        if (!RoleKeys.Contains(role)) return "دور غير معروف.";
        try
        {
            // A null uid clears the role. With no current team the URL has an empty code and
            // points at the squads root, and the server decides whether to accept it.
            var r = uid is null
                ? await Http.DeleteAsync(Url(CurrentCode, "roles/" + role))
                : await Http.PutAsync(Url(CurrentCode, "roles/" + role), Json(JsonValue.Create(uid)!));
            try
            {
                return r.IsSuccessStatusCode ? null : (Denied(r) ? "الكابتن بس هو اللي يوزّع الأدوار." : "تعذّر الحفظ. حاول تاني.");
            }
            finally { r.Dispose(); }
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    /// <summary>Captain removes a member. Their role slot goes with them — a role nobody holds
    /// reads back as unassigned anyway, but clearing it keeps the captain's picture honest.</summary>
    public async Task<string?> RemoveMemberAsync(TeamState team, Member m)
    {
        // Seat 1 is always the captain; captaincy moves only through LeaveAsync.
        if (m.Seat == 1) return "مينفعش تشيل الكابتن.";
        try
        {
            // A null value in a PATCH deletes that path, so the seat and the removed member's
            // roles go in one request.
            var patch = new JsonObject { [$"seats/{m.Seat}"] = null! };
            foreach (var kv in team.Roles)
                if (kv.Value == m.Uid) patch["roles/" + kv.Key] = null;

            var r = await Http.PatchAsync(Url(team.Code), Json(patch));
            try
            {
                return r.IsSuccessStatusCode ? null : $"تعذّر الحذف. حاول تاني.";
            }
            finally { r.Dispose(); }
        }
        catch { return "تعذّر الاتصال. تأكّد من الإنترنت."; }
    }

    /// <summary>A 401/403 on one of the team writes means the server said no —
    /// worth saying that, rather than blaming the network.</summary>
    private static bool Denied(System.Net.Http.HttpResponseMessage r) =>
        r.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    /// <summary>Local only: the team on this phone is gone (the captain deleted it, or the
    /// student left). Turns the screen back into "create or join".</summary>
    public void Forget() => CurrentCode = "";
}
