/*
 * Tracks per-challenge results and stores them in challenge_progress.json in the app data
 * directory. Each result holds completion, best stars, best time, attempt count and the best
 * circuit and builder scores. The shared instance begins loading as soon as it is created. The
 * read-only queries use whatever is in memory. SaveResultAsync awaits the load, merges the new
 * attempt into the stored record and rewrites the whole file. Results are kept in a dictionary
 * keyed by ChallengeId and written to the file as a plain list.
 */
using System.Text.Json;

namespace CylaRex.Services;

public class ChallengeProgressService
{
    private static ChallengeProgressService? _instance;
    public static ChallengeProgressService Instance => _instance ??= new ChallengeProgressService();

    public class ChallengeResult
    {
        public string ChallengeId { get; set; } = "";
        public bool Completed { get; set; }
        public int Stars { get; set; }
        public float BestTimeSec { get; set; }
        public int Attempts { get; set; }
        public DateTime CompletedAt { get; set; }
        public int CircuitScore { get; set; }
        public int BuilderScore { get; set; }
    }

    private Dictionary<string, ChallengeResult> _results = new();
    private readonly string _filePath;
    private readonly Task _loadTask;
    private ChallengeProgressService()
    {
        _filePath = Path.Combine(FileSystem.AppDataDirectory, "challenge_progress.json");
        _loadTask = LoadAsync();
    }
    public Task EnsureLoadedAsync() => _loadTask;

    /// <summary>
    /// Unknown ids give null, false or 0 stars rather than throwing.
    /// </summary>
    public ChallengeResult? GetResult(string challengeId) =>
        _results.TryGetValue(challengeId, out var r) ? r : null;

    public bool IsCompleted(string challengeId) =>
        _results.TryGetValue(challengeId, out var r) && r.Completed;

    public int GetStars(string challengeId) =>
        _results.TryGetValue(challengeId, out var r) ? r.Stars : 0;

    /// <summary>
    /// Sums the best stars of every stored challenge; challenges with only failed attempts add 0.
    /// </summary>
    public int TotalStars => _results.Values.Sum(r => r.Stars);

    public int CompletedCount => _results.Values.Count(r => r.Completed);

    public async Task SaveResultAsync(string challengeId, float timeSec, bool completed, int stars,
        int circuitScore = 0, int builderScore = 0)
    {
        await _loadTask;
        if (_results.TryGetValue(challengeId, out var existing))
        {
            // Every call counts as an attempt, whether or not it completed.
            existing.Attempts++;
            if (completed)
            {
                // Completion is never cleared: a later failed attempt leaves Completed, Stars and
                // BestTimeSec unchanged.
                existing.Completed = true;
                // A stored time of 0 means no completed run yet, because a first failed attempt
                // records 0, so the first completion replaces it. For example, after a failed try
                // a 42 s finish sets 42, and a later 50 s finish keeps 42.
                if (timeSec < existing.BestTimeSec || existing.BestTimeSec <= 0)
                    existing.BestTimeSec = timeSec;
                if (stars > existing.Stars) existing.Stars = stars;
                // CompletedAt is refreshed on every successful run, not only on a new best.
                existing.CompletedAt = DateTime.Now;
            }
            // Circuit and builder scores keep their maximum, even from attempts that did not
            // complete.
            if (circuitScore > existing.CircuitScore) existing.CircuitScore = circuitScore;
            if (builderScore > existing.BuilderScore) existing.BuilderScore = builderScore;
        }
        else
        {
            // A first attempt that failed stores 0 stars, 0 time and the default date, but keeps
            // the given circuit and builder scores.
            _results[challengeId] = new ChallengeResult
            {
                ChallengeId = challengeId,
                Completed   = completed,
                Stars       = completed ? stars : 0,
                BestTimeSec = completed ? timeSec : 0f,
                Attempts    = 1,
                CompletedAt = completed ? DateTime.Now : default,
                CircuitScore = circuitScore,
                BuilderScore = builderScore
            };
        }
        await PersistAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            var json = await File.ReadAllTextAsync(_filePath);
            var list = JsonSerializer.Deserialize<List<ChallengeResult>>(json, _json);
            // Duplicate ChallengeId values in the file keep the first record seen.
            if (list is not null)
                _results = list.GroupBy(r => r.ChallengeId).ToDictionary(g => g.Key, g => g.First());
        }
        catch { }
    }

    private async Task PersistAsync()
    {
        try
        {
            // Only the values are written; LoadAsync rebuilds the keys from each record's
            // ChallengeId.
            var json = JsonSerializer.Serialize(_results.Values.ToList(), _json);
            await File.WriteAllTextAsync(_filePath, json);
        }
        catch { }
    }

    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };
}
