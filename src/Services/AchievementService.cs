/*
 * Keeps the set of unlocked achievements in one lazily created shared instance, loads it once from
 * a JSON file in the app data directory, and rewrites the whole file after each new unlock. The
 * constructor starts the load, and TryUnlockAsync and EvaluateAsync await it before touching the
 * set, while IsUnlocked, UnlockedList and UnlockedCount read the dictionary as it currently
 * stands. EvaluateAsync takes the latest result values and a ChallengeProgressService, tests each
 * condition, and gathers the definitions that TryUnlockAsync reports as newly unlocked. Read and
 * write errors are swallowed, so a missing or unreadable file simply yields an empty set.
 */
using System.Text.Json;
using CylaRex.Models.Robot;

namespace CylaRex.Services;

/// <summary>
/// Tracks achievements unlocked by the student.
/// Persisted to FileSystem.AppDataDirectory/achievements.json.
/// </summary>
public class AchievementService
{
    // ═════ Singleton ══════
    private static AchievementService? _instance;
    /// <summary>
    /// Created on first access, and that first access also starts loading from disk.
    /// </summary>
    public static AchievementService Instance => _instance ??= new AchievementService();

    // ═════ Storage ══════
    private readonly string _filePath;
    /// <summary>
    /// Keyed by achievement id; LoadAsync replaces it only when the file parses into a non-null
    /// list.
    /// </summary>
    private Dictionary<string, AchievementRecord> _unlocked = new();
    /// <summary>
    /// Started once and shared by every caller, so awaiting it again never reloads the file.
    /// </summary>
    private readonly Task _loadTask;

    private AchievementService()
    {
        _filePath = Path.Combine(FileSystem.AppDataDirectory, "achievements.json");
        // The load starts here without being awaited, so until it finishes IsUnlocked and
        // UnlockedCount see the empty initial dictionary; callers should await EnsureLoadedAsync
        // first.
        _loadTask = LoadAsync();
    }

    /// <summary>
    /// Awaitable that completes once the saved achievements have been loaded from
    /// disk.
    /// </summary>
    public Task EnsureLoadedAsync() => _loadTask;

    // ═════ Achievement definitions (single source of truth) ══════
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    /// <summary>
    /// Ids must be unique, because building the lookup map from this list with ToDictionary throws
    /// on a duplicate key.
    /// </summary>
    public static readonly List<AchievementDef> All = new()
    {
        new() { Id = "first_circuit",    Icon = "🔌", TitleAr = "أول دائرة صحيحة",       DescAr = "أكمل مرحلة الدائرة بنجاح لأول مرة",                                  ColorHex = "#00D4FF" },
        new() { Id = "first_challenge",  Icon = "🎯", TitleAr = "أول تحدي",               DescAr = "أكمل أي تحدي بنجاح",                                                 ColorHex = "#4CAF50" },
        new() { Id = "five_consecutive", Icon = "🔥", TitleAr = "5 تحديات متتالية",         DescAr = "أكمل 5 تحديات مختلفة بنجاح",                                          ColorHex = "#FF6B35" },
        new() { Id = "all_three_stars",  Icon = "🌟", TitleAr = "3 نجوم في الكل",            DescAr = "احصل على 3 نجوم في كل التحديات المتاحة",                              ColorHex = "#FFD700" },
        new() { Id = "lightning_speed",  Icon = "⚡", TitleAr = "سرعة البرق",                DescAr = "أنهِ تحدي بأقل من نصف الوقت المحدد",                                  ColorHex = "#E040FB" },
        new() { Id = "sensor_engineer",  Icon = "📡", TitleAr = "مهندس الحساسات",            DescAr = "أكمل تحديات تستخدم كل أنواع الحساسات (IR + Ultrasonic)",                ColorHex = "#00BCD4" },
        new() { Id = "perfect_circuit",  Icon = "💎", TitleAr = "الدائرة المثالية",         DescAr = "احصل على 10/10 في مرحلة الدائرة",                                     ColorHex = "#7C4DFF" },
        new() { Id = "perfect_builder",  Icon = "🏗", TitleAr = "البناء المثالي",            DescAr = "احصل على 10/10 في مرحلة بناء الروبوت",                                ColorHex = "#FF9800" },
        new() { Id = "star_collector",   Icon = "⭐", TitleAr = "جامع النجوم",              DescAr = "اجمع 15 نجمة أو أكثر",                                                ColorHex = "#FFC107" },
        new() { Id = "the_persistent",   Icon = "💪", TitleAr = "المثابر",                  DescAr = "حاول في تحدي واحد 5 مرات أو أكثر",                                     ColorHex = "#F44336" },
    };

    // Maps achievement ids to definitions for quick lookups.
    private static readonly Dictionary<string, AchievementDef> _defMap =
        All.ToDictionary(a => a.Id);

    // ═════ Public API ══════

    /// <summary>
    /// Returns definition for given id, or null.
    /// </summary>
    public static AchievementDef? GetDef(string id) =>
        _defMap.TryGetValue(id, out var def) ? def : null;

    /// <summary>
    /// Try to unlock the specified achievement. Returns definition if newly unlocked,
    /// or null if already unlocked.
    /// </summary>
    public async Task<AchievementDef?> TryUnlockAsync(string id)
    {
        // Waiting for the load first keeps an achievement already saved on disk from being
        // reported as new and written again.
        await _loadTask;

        if (_unlocked.ContainsKey(id))
            return null;

        // Stored as local time, and UnlockedList orders records by this value.
        _unlocked[id] = new AchievementRecord { Id = id, UnlockedAt = DateTime.Now };
        // If the write fails, the unlock still holds in memory for this session but is lost on the
        // next start.
        await PersistAsync();
        // An id with no definition is still recorded and saved, yet it returns null, so the caller
        // treats it as if it had already been unlocked.
        return _defMap.TryGetValue(id, out var def) ? def : null;
    }

    public bool IsUnlocked(string id) => _unlocked.ContainsKey(id);

    /// <summary>
    /// Builds a new copy on each access, sorted from oldest to newest unlock.
    /// </summary>
    public IReadOnlyList<AchievementRecord> UnlockedList =>
        _unlocked.Values.OrderBy(r => r.UnlockedAt).ToList();

    public int UnlockedCount => _unlocked.Count;

    /// <summary>
    /// Evaluate all achievement conditions against current state, unlock any newly met ones.
    /// Returns the definitions of the newly unlocked achievements.
    /// </summary>
    public async Task<List<AchievementDef>> EvaluateAsync(
        ChallengeProgressService progress,
        float? latestTimeSec = null,
        int? latestTimeLimitSec = null,
        int? latestCircuitScore = null,
        int? latestBuilderScore = null,
        string? latestChallengeCategory = null)
    {
        // The service's own load and the progress load must both finish before any condition reads
        // state.
        await _loadTask;

        // Ensure adequate state is loaded.
        await progress.EnsureLoadedAsync();

        // Results are appended in the order of the checks below, not the order of All, and each
        // unlock saves the file separately. For example, lightning_speed needs both time values:
        // 40 s against a 90 s limit compares with 45 and unlocks, while 45 s does not.
        var newlyUnlocked = new List<AchievementDef>();

        // first_circuit: circuit mission completed with score >= 6
        if (latestCircuitScore is >= 6)
            await TryAdd("first_circuit", newlyUnlocked);

        // first_challenge: any completion
        if (progress.CompletedCount >= 1)
            await TryAdd("first_challenge", newlyUnlocked);

        // five_consecutive: 5 distinct completions
        if (progress.CompletedCount >= 5)
            await TryAdd("five_consecutive", newlyUnlocked);

        // lightning_speed: current result finished in < half of time limit
        if (latestTimeSec.HasValue && latestTimeLimitSec.HasValue &&
            latestTimeSec.Value < latestTimeLimitSec.Value * 0.5f)
            await TryAdd("lightning_speed", newlyUnlocked);

        // perfect_circuit: circuit score >= 10
        if (latestCircuitScore is >= 10)
            await TryAdd("perfect_circuit", newlyUnlocked);

        // perfect_builder: builder score >= 10 (all bonus checks passed)
        if (latestBuilderScore is >= 10)
            await TryAdd("perfect_builder", newlyUnlocked);

        // star_collector: total stars >= 15
        if (progress.TotalStars >= 15)
            await TryAdd("star_collector", newlyUnlocked);

        // the_persistent: any challenge with attempts >= 5
        if (await HasPersistentAttempts(progress))
            await TryAdd("the_persistent", newlyUnlocked);

        // sensor_engineer: across completed challenges, used IR and Ultrasonic
        if (await HasUsedAllSensors(progress))
            await TryAdd("sensor_engineer", newlyUnlocked);

        // all_three_stars: every challenge in the library has all 3 stars
        if (await HasAllThreeStars(progress))
            await TryAdd("all_three_stars", newlyUnlocked);

        // Comes back empty when nothing new was unlocked, because achievements already held make
        // TryUnlockAsync return null.
        return newlyUnlocked;
    }

    /// <summary>
    /// Adds to the list only when the id was newly unlocked and has a definition.
    /// </summary>
    private async Task TryAdd(string id, List<AchievementDef> list)
    {
        var def = await TryUnlockAsync(id);
        if (def != null)
            list.Add(def);
    }

    /// <summary>
    /// Only challenges in the library are checked, so progress kept for other ids is ignored; the
    /// result is an already completed task.
    /// </summary>
    private Task<bool> HasPersistentAttempts(ChallengeProgressService progress)
    {
        foreach (var c in ChallengeLibrary.GetAll())
        {
            var r = progress.GetResult(c.Id);
            if (r != null && r.Attempts >= 5)
                return Task.FromResult(true);
        }
        return Task.FromResult(false);
    }

    private Task<bool> HasUsedAllSensors(ChallengeProgressService progress)
    {
        // Despite the name, this holds every library challenge; the loop below skips the ones not
        // completed.
        var completed = ChallengeLibrary.GetAll();
        bool usedIR = false, usedUltrasonic = false;
        foreach (var c in completed)
        {
            if (!progress.IsCompleted(c.Id)) continue;
            // Component keys are matched by their literal type name, and a challenge with a null
            // component map counts as neither sensor.
            if (c.RequiredCircuitComponents?.ContainsKey("InfraredComponent") == true) usedIR = true;
            if (c.RequiredCircuitComponents?.ContainsKey("UltrasonicComponent") == true) usedUltrasonic = true;
        }
        // Both sensors are needed, but they may come from different completed challenges.
        return Task.FromResult(usedIR && usedUltrasonic);
    }

    private Task<bool> HasAllThreeStars(ChallengeProgressService progress)
    {
        foreach (var c in ChallengeLibrary.GetAll())
        {
            // Returns at the first challenge below 3 stars; if the library is empty the loop never
            // runs and the result is true.
            if (progress.GetStars(c.Id) < 3)
                return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    // ═════ Persistence ══════

    private async Task LoadAsync()
    {
        try
        {
            // With no file yet, the dictionary stays empty.
            if (!File.Exists(_filePath))
                return;

            var json = await File.ReadAllTextAsync(_filePath);
            // If the JSON is the literal null, the list is null and the existing dictionary is
            // kept.
            var list = JsonSerializer.Deserialize<List<AchievementRecord>>(json, _json);
            // Duplicate ids in the file keep the first record seen.
            if (list != null)
            {
                var map = new Dictionary<string, AchievementRecord>();
                foreach (var r in list)
                    map.TryAdd(r.Id, r);
                // The map is swapped in only after the whole list is read, so a parse error leaves
                // the previous dictionary in place.
                _unlocked = map;
            }
        }
        catch
        {
            // ignore
        }
    }

    private async Task PersistAsync()
    {
        try
        {
            // Records are written in dictionary order rather than unlock order; UnlockedList sorts
            // them when read.
            var json = JsonSerializer.Serialize(_unlocked.Values.ToList(), _json);
            await File.WriteAllTextAsync(_filePath, json);
        }
        catch
        {
            // ignore
        }
    }
}

/// <summary>
/// A static, init-only description of one achievement, with Arabic display text, as listed in All.
/// </summary>
public class AchievementDef
{
    public string Id { get; init; } = "";
    public string Icon { get; init; } = "";
    public string TitleAr { get; init; } = "";
    public string DescAr { get; init; } = "";
    /// <summary>
    /// Gold is used when a definition leaves out its color.
    /// </summary>
    public string ColorHex { get; init; } = "#FFD700";
}

/// <summary>
/// The per-id entry written to and read from the achievements file.
/// </summary>
public class AchievementRecord
{
    public string Id { get; set; } = "";
    public DateTime UnlockedAt { get; set; }
}
