using System.Net.Http;
using System.Text;
using System.Text.Json;
using CylaRex.Models;

namespace CylaRex.Services;

/// <summary>
/// Season league: tournament ranks → points; highest cumulative points = champion.
///   /seasons/levels/{levelId}/current/meta     — one active season per level
///   /seasons/levels/{levelId}/current/points   — {deviceId:{name,pts,t}}
///   /seasons/levels/{levelId}/current/credited — tournamentId:true (no double count)
///   /seasons/archive/{seasonId}                — champions, written on end
///
/// Every current-season path is level-scoped so one level's league and
/// crediting can't bleed into another's. Callers may pass a null level to
/// mean "my current Classroom level" (resolved via <see cref="Resolve"/>).
/// </summary>
public class SeasonService
{
    public static SeasonService Instance { get; } = new();
    /// <summary>
    /// All calls go through the auth handler. A call that runs past 12 seconds throws, and each
    /// method's catch turns that into its failure value.
    /// </summary>
    private readonly HttpClient _http = new(new FirebaseAuthHandler())
        { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly JsonSerializerOptions _json = new()
        { PropertyNameCaseInsensitive = true };

    private static string BaseUrl => FirebaseService.DatabaseUrl;

    public class Season
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string StartUtc { get; set; } = "";
        public string EndUtc { get; set; } = "";
        public string AnnounceUtc { get; set; } = "";

        [System.Text.Json.Serialization.JsonIgnore]
        public DateTime? Start => ParseUtc(StartUtc);

        [System.Text.Json.Serialization.JsonIgnore]
        public DateTime? End => ParseUtc(EndUtc);

        [System.Text.Json.Serialization.JsonIgnore]
        public DateTime? Announce => ParseUtc(AnnounceUtc) ?? End;
        [System.Text.Json.Serialization.JsonIgnore]
        public bool Ended => End.HasValue && ServerClock.UtcNow > End.Value;

        /// <summary>The stored values are UTC (...Z) and are parsed as UTC.</summary>
        private static DateTime? ParseUtc(string s)
        {
            // AssumeUniversal together with AdjustToUniversal keeps text with no offset as UTC
            // instead of local time. It also converts text that carries an offset to UTC.
            if (!DateTime.TryParse(s, null,
                    System.Globalization.DateTimeStyles.AssumeUniversal
                    | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d))
                return null;
            return d;
        }
    }

    public class SeasonStanding
    {
        public string DeviceId { get; set; } = "";
        public string Name { get; set; } = "";
        public int Pts { get; set; }
        public int T { get; set; }
    }

    public class ArchivedSeason
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string StartUtc { get; set; } = "";
        public string EndUtc { get; set; } = "";
        /// <summary>Level this season belonged to (level id).</summary>
        public string LevelId { get; set; } = "";
        /// <summary>Parsed <see cref="LevelId"/>.</summary>
        public SkillLevel? Level => SkillLevels.Parse(LevelId);
        public List<ArchivedLeader> Champions { get; set; } = new();
        public int Participants { get; set; }
    }

    public class ArchivedLeader
    {
        public string Name { get; set; } = "";
        public int Points { get; set; }
        public int Tournaments { get; set; }
    }

    /// <summary>Points ladder: rank 1 → 100, a fixed -10 per rank down to
    /// rank 10 → 10; any other rank → 5.</summary>
    public static int PointsForRank(int rank)
        => rank is < 1 or > 10 ? 5 : 110 - rank * 10;

    /// <summary>
    /// This is null when no level is passed and there is no Classroom level; the public readers
    /// then return null.
    /// </summary>
    private static SkillLevel? Resolve(SkillLevel? level)
        => level ?? ClassroomService.Instance.MyLevel;

    /// <summary>Level-scoped root for one level's season data.</summary>
    private static string Root(SkillLevel level)
        => $"{BaseUrl}/seasons/levels/{level.Id()}/current";

    /// <summary>The current season, or null if none exists. Level defaults to my
    /// Classroom level (a student's own league).</summary>
    public async Task<Season?> GetCurrentSeasonAsync(SkillLevel? level = null)
    {
        var lvl = Resolve(level);
        if (lvl is null) return null;
        try
        {
            var raw = await _http.GetStringAsync(Root(lvl.Value) + "/meta.json");
            // The literal "null" body means no season node exists for this level.
            if (raw == "null") return null;
            var s = JsonSerializer.Deserialize<Season>(raw, _json);
            // A season with a blank title is treated as no season.
            if (string.IsNullOrWhiteSpace(s?.Title)) return null;
            return s;
        }
        catch { return null; }   // offline/denied: no season
    }

    /// <summary>Starts a new season for one level (any prior current season for that
    /// level is displaced, not archived).</summary>
    public async Task<bool> CreateSeasonAsync(string title, DateTime endUtc, SkillLevel level)
    {
        try
        {
            var s = new Season
            {
                Id = $"s_{DateTime.UtcNow:yyyyMMddHHmmss}",
                Title = title.Trim(),
                StartUtc = DateTime.UtcNow.ToString("o"),
                EndUtc = endUtc.ToString("o"),
                AnnounceUtc = endUtc.ToString("o")
            };
            return (await _http.PutAsync(Root(level) + "/meta.json",
                new StringContent(JsonSerializer.Serialize(s), Encoding.UTF8, "application/json"))).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Standings by cumulative points, for one level (defaults to my Classroom level).</summary>
    public async Task<List<SeasonStanding>?> GetStandingsAsync(SkillLevel? level = null)
    {
        var lvl = Resolve(level);
        if (lvl is null) return null;
        try
        {
            var raw = await _http.GetStringAsync(Root(lvl.Value) + "/points.json");
            var list = new List<SeasonStanding>();
            if (raw != "null")
            {
                using var doc = JsonDocument.Parse(raw);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    var st = JsonSerializer.Deserialize<SeasonStanding>(prop.Value.GetRawText(), _json);
                    if (st == null) continue;
                    st.DeviceId = prop.Name;
                    // A fallback display name is applied when the stored name is blank.
                    if (string.IsNullOrWhiteSpace(st.Name)) st.Name = "لاعب";
                    list.Add(st);
                }
            }
            // Ties on points go to fewer tournaments played, then to an ordinal name compare, so
            // the order is the same on every device.
            return list.OrderByDescending(s => s.Pts).ThenBy(s => s.T).ThenBy(s => s.Name, StringComparer.Ordinal).ToList();
        }
        catch { return null; }
    }

    /// <summary>Archives the current season's standings (top 10) and clears it, for one level.</summary>
    public async Task<(Season season, List<SeasonStanding> standings)?> EndSeasonAsync(SkillLevel level)
    {
        try
        {
            var season = await GetCurrentSeasonAsync(level);
            if (season is null) return null;
            // If standings cannot be read, the season is still archived, with zero participants.
            var standings = await GetStandingsAsync(level) ?? new List<SeasonStanding>();
            var payload = new
            {
                season.Id, season.Title, season.StartUtc,
                EndUtc = DateTime.UtcNow.ToString("o"),
                LevelId = level.Id(),
                Participants = standings.Count,
                Champions = standings.Take(10).Select(s => new { s.Name, Points = s.Pts, Tournaments = s.T }).ToList()
            };
            var json = JsonSerializer.Serialize(payload);
            var r = await _http.PutAsync(
                $"{BaseUrl}/seasons/archive/{Uri.EscapeDataString(season.Id)}.json",
                new StringContent(json, Encoding.UTF8, "application/json"));
            if (!r.IsSuccessStatusCode) return null;
            // The whole level root (meta, points and credited) is removed only after the archive
            // write succeeded. If removal fails, the season stays current.
            await _http.DeleteAsync(Root(level) + ".json");
            return (season, standings);
        }
        catch { return null; }
    }

    /// <summary>Updates a current season's editable meta.</summary>
    public async Task<bool> UpdateSeasonMetaAsync(Season meta, SkillLevel level)
    {
        try
        {
            return (await _http.PutAsync(Root(level) + "/meta.json",
                new StringContent(JsonSerializer.Serialize(meta), Encoding.UTF8, "application/json"))).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Whether a tournament has already been credited toward a level's season
    /// (prevents double counting the same tournament).</summary>
    public async Task<bool> IsTournamentCreditedAsync(string tournamentId, SkillLevel level)
    {
        try
        {
            var raw = await _http.GetStringAsync(Root(level) + "/credited/" + Uri.EscapeDataString(tournamentId) + ".json");
            return raw != "null";
        }
        catch { return false; }
    }

    /// <summary>All archived seasons, most recently ended first.</summary>
    public async Task<List<ArchivedSeason>> GetSeasonArchiveAsync()
    {
        try
        {
            var raw = await _http.GetStringAsync(BaseUrl + "/seasons/archive.json");
            if (raw == "null") return new List<ArchivedSeason>();
            var dict = JsonSerializer.Deserialize<Dictionary<string, ArchivedSeason>>(raw, _json);
            if (dict == null) return new List<ArchivedSeason>();
            // Archive entries without a stored id take their key as the id.
            foreach (var (id, archived) in dict)
                if (string.IsNullOrEmpty(archived.Id)) archived.Id = id;
            return dict.Values.OrderByDescending(a => a.EndUtc).ToList();
        }
        catch { return new List<ArchivedSeason>(); }
    }

    /// <summary>Outcome of one credit attempt, with the reason when it fails.</summary>
    public enum CreditStatus { Ok, NoSeason, SeasonEnded, AlreadyCredited, EmptyBoard,
                               ReadFailed, WriteRejected, Error }
    public readonly record struct CreditResult(CreditStatus Status, string Detail = "")
    {
        public bool Ok => Status == CreditStatus.Ok;
    }

    /// <summary>
    /// Credits a tournament's board onto a level's current season: each
    /// non-violating device earns <see cref="PointsForRank"/> for its position,
    /// added to its cumulative points, and the tournament is then marked
    /// credited so it is never counted twice. <see cref="CreditResult"/>
    /// reports why if not.
    /// </summary>
    public async Task<CreditResult> CreditTournamentAsync(string tournamentId,
                                                           List<TournamentService.TournamentScore> board,
                                                           SkillLevel level,
                                                           bool allowAfterSeasonEnd = false)
    {
        try
        {
            var season = await GetCurrentSeasonAsync(level);
            if (season is null) return new(CreditStatus.NoSeason);
            // allowAfterSeasonEnd lets a late tournament still count. The detail carries the end
            // date in local time for display.
            if (season.Ended && !allowAfterSeasonEnd)
                return new(CreditStatus.SeasonEnded, season.End?.ToLocalTime().ToString("yyyy-MM-dd") ?? "");

            var creditedUrl = $"{Root(level)}/credited/{Uri.EscapeDataString(tournamentId)}.json";
            var nRaw = await _http.GetStringAsync(creditedUrl);
            // The store returns the literal text "null" for a missing node, so any other body
            // means this tournament was already credited.
            if (nRaw != "null") return new(CreditStatus.AlreadyCredited);

            // A failed read must stop the credit. Otherwise the patch would rebuild totals from an
            // empty base and overwrite earlier points.
            var existing = await GetStandingsAsync(level);
            if (existing is null) return new(CreditStatus.ReadFailed);

            // Keys come from the property names of one JSON object, so device ids are unique and
            // ToDictionary cannot hit a duplicate.
            var dict = existing.ToDictionary(s => s.DeviceId);
            var actual = 0;
            foreach (var r in board)
            {
                // Violators and entries without a device id earn nothing and do not take up a
                // rank.
                if (r.IsViolator || string.IsNullOrWhiteSpace(r.DeviceId)) continue;
                actual++;
                if (!dict.TryGetValue(r.DeviceId, out var st))
                    dict[r.DeviceId] = st = new SeasonStanding { DeviceId = r.DeviceId };
                // Rank counts only the entries that passed the filter, so a skipped violator does
                // not open a gap. For a board of [A, violator, B], A gets rank 1 (100) and B gets
                // rank 2 (90).
                st.Pts += PointsForRank(actual);
                st.T += 1;
                if (!string.IsNullOrWhiteSpace(r.Name)) st.Name = r.Name;
            }

            // When every entry was skipped, nothing is written and the tournament stays
            // uncredited.
            if (actual == 0)
                return new(CreditStatus.EmptyBoard);

            // The patch sends absolute totals (read values plus this board) for every known
            // device, addressed by child path. Devices not on this board are rewritten with their
            // unchanged values.
            var updates = new Dictionary<string, object>();
            foreach (var st in dict.Values)
            {
                updates[st.DeviceId + "/name"] = st.Name;
                updates[st.DeviceId + "/pts"] = st.Pts;
                updates[st.DeviceId + "/t"] = st.T;
            }
            var body = JsonSerializer.Serialize(updates);
            var resp = await _http.PatchAsync(Root(level) + "/points.json",
                new StringContent(body, Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode)
            {
                var detail = "";
                // The error body is read only for the detail text, and failing to read it must not
                // hide the status code.
                try { detail = await resp.Content.ReadAsStringAsync(); } catch { }
                return new(CreditStatus.WriteRejected,
                    $"{(int)resp.StatusCode} {resp.ReasonPhrase}: {Tail(detail, 300)}");
            }

            // The credited marker is written only after the points patch succeeded. A rejected
            // write therefore leaves the tournament open to be credited again.
            await _http.PutAsync(creditedUrl,
                new StringContent("true", Encoding.UTF8, "application/json"));
            return new(CreditStatus.Ok);
        }
        catch (Exception ex)
        {
            return new(CreditStatus.Error, ex.Message);
        }
    }

    private static string Tail(string s, int max)
        => s.Length <= max ? s.Trim() : "…" + s[^max..].Trim();
}
