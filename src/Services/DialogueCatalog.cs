using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaRex.Services;

/// <summary>
/// One place for error dialogues: merges the built-in bank (source) with the
/// author's own options (optional additions kept on this device).
///
/// Enabled/disabled choices + your own questions are stored in
/// dialogue_custom.json (AppDataDirectory). The built-in bank ships with the
/// app and is never modified — this only layers your overrides on top.
/// </summary>
public class DialogueCatalog
{
    /// <summary>
    /// Lazily created on first access with no locking, so two threads racing the first access could
    /// each build a catalog and each start a load.
    /// </summary>
    public static DialogueCatalog Instance => _instance ??= new DialogueCatalog();
    private static DialogueCatalog? _instance;

    /// <summary>
    /// Drives the settings screen: only rules listed here get a summary row, and a custom
    /// question's skill comes from this table, so a new rule needs an entry here as well as in the
    /// bank.
    /// </summary>
    public static readonly Dictionary<string, (string Title, string Skill)> RuleTitles = new()
    {
        [ErrorDialogueBank.Rules.PwmPinNotPwm] = ("الكتابة التناظرية على دبوس غير PWM", ErrorDialogueBank.Skills.Pwm),
        [ErrorDialogueBank.Rules.MapTargetNotPwm] = ("مخرج map على دبوس غير PWM", ErrorDialogueBank.Skills.Pwm),
        [ErrorDialogueBank.Rules.MotorWithoutDriver] = ("تحكم في محرك بدون درايفر", ErrorDialogueBank.Skills.MotorDriver),
        [ErrorDialogueBank.Rules.ServoWithoutComponent] = ("تحريك سيرفو غير موجود", ErrorDialogueBank.Skills.Servo),
        [ErrorDialogueBank.Rules.ForeverWithoutDelay] = ("حلقة دائمة بدون مهلة", ErrorDialogueBank.Skills.Timing),
        [ErrorDialogueBank.Rules.WhileWithoutDelay] = ("حلقة شرطية بدون مهلة", ErrorDialogueBank.Skills.Timing),
        [ErrorDialogueBank.Rules.RgbWithoutComponent] = ("تحكم في LED ملوّن غير موجود", ErrorDialogueBank.Skills.Pwm),
    };

    /// <summary>
    /// Shared by load and save; the store file is written indented and read back with the same
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    private readonly string _filePath;
    private readonly Task _loadTask;

    /// <summary>Ids the author turned off.</summary>
    private HashSet<string> _disabled = new(StringComparer.Ordinal);

    /// <summary>Questions the author added themselves.</summary>
    private List<DialogueQuestion> _custom = [];

    private DialogueCatalog()
    {
        // FileSystem.AppDataDirectory is the MAUI per-app data folder, so the store is per device
        // and per install.
        _filePath = Path.Combine(FileSystem.AppDataDirectory, "dialogue_custom.json");
        // Loading starts in the constructor and is never awaited here; readers that run before it
        // finishes see the empty defaults, which is why every mutating method awaits _loadTask
        // first.
        _loadTask = LoadAsync();
    }

    /// <summary>Awaits the persisted store. Call before relying on the catalog.</summary>
    public Task EnsureLoadedAsync() => _loadTask;

    /// <summary>Bank + the author's own questions for one rule (built-in first).</summary>
    public IReadOnlyList<DialogueQuestion> AllForRule(string ruleId)
    {
        // Built-in questions come before custom ones; both ForRule and the settings counts depend
        // on this order.
        return ErrorDialogueBank.ForRule(ruleId)
            .Concat(_custom.Where(q => q.RuleId == ruleId))
            .ToArray();
    }

    /// <summary>Enabled questions for one rule — what the dialogue actually uses.</summary>
    public IReadOnlyList<DialogueQuestion> ForRule(string ruleId)
        => AllForRule(ruleId).Where(q => !_disabled.Contains(q.Id)).ToArray();

    /// <summary>
    /// Any id not in the disabled set counts as enabled, including ids that belong to no question.
    /// </summary>
    public bool IsEnabled(string questionId) => !_disabled.Contains(questionId);
    public bool IsCustom(string questionId) => _custom.Any(q => q.Id == questionId);

    /// <summary>Picks one enabled question for a rule.</summary>
    /// <param name="alreadyAsked">Prefer ids not already asked this session; repeat only if all are used up.</param>
    public DialogueQuestion? Pick(string ruleId, ISet<string>? alreadyAsked = null)
    {
        // Null or empty rule ids yield no question rather than an empty pool lookup.
        if (string.IsNullOrEmpty(ruleId)) return null;
        var pool = ForRule(ruleId);
        if (pool.Count == 0) return null;

        // With a null set every enabled question is eligible; otherwise only unasked ones, e.g. 2
        // enabled and 1 asked leaves a pool of 1.
        var unseen = alreadyAsked is null
            ? pool
            : pool.Where(q => !alreadyAsked.Contains(q.Id)).ToArray();
        // Once every enabled question has been asked, the full pool is reused so the learner still
        // gets a question.
        var source = unseen.Count > 0 ? unseen : pool;

        return source[Random.Shared.Next(source.Count)];
    }

    /// <summary>Counts for the settings screen: one row per rule.</summary>
    public IReadOnlyList<(string RuleId, string Title, string Skill, int Enabled, int Total)> RuleSummary()
        => RuleTitles.Select(kv =>
        {
            // Total counts disabled questions too, so a row reads e.g. 1 enabled of 3.
            var all = AllForRule(kv.Key);
            return (kv.Key, kv.Value.Title, kv.Value.Skill,
                    all.Count(q => IsEnabled(q.Id)), all.Count);
        }).ToArray();

    public async Task SetEnabledAsync(string questionId, bool enabled)
    {
        // Waiting for the load stops the loaded file from replacing this change a moment later.
        await _loadTask;
        if (enabled) _disabled.Remove(questionId);
        else _disabled.Add(questionId);
        await PersistAsync();
    }

    public async Task<DialogueQuestion> AddCustomAsync(string ruleId, string promptAr,
        IReadOnlyList<(string Text, string Reply)> choices, int correctIndex)
    {
        await _loadTask;
        // An unknown rule id is still accepted, but the question gets an empty skill.
        var (_, skill) = RuleTitles.TryGetValue(ruleId, out var meta) ? meta : ("", "");

        // The id uses the first 8 hex digits of a new GUID behind the custom. prefix, which keeps
        // it apart from the built-in ids that start with a rule name.
        var q = new DialogueQuestion
        {
            Id = "custom." + Guid.NewGuid().ToString("N")[..8],
            RuleId = ruleId,
            SkillId = skill,
            PromptAr = promptAr,
            Choices = choices
                .Select((c, i) => new DialogueChoice { TextAr = c.Text, ReplyAr = c.Reply, IsCorrect = i == correctIndex })
                .ToArray(),
        };

        _custom.Add(q);
        await PersistAsync();
        return q;
    }

    /// <summary>Only the author's own questions can be deleted — the bank stays.</summary>
    public async Task RemoveCustomAsync(string questionId)
    {
        await _loadTask;
        // Built-in ids never match here because only the custom list is searched.
        _custom.RemoveAll(q => q.Id == questionId);
        // Clearing the disabled entry keeps the store free of ids for questions that no longer
        // exist.
        _disabled.Remove(questionId);
        await PersistAsync();
    }

    public async Task ResetAsync()
    {
        await _loadTask;
        _disabled.Clear();
        _custom.Clear();
        await PersistAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            // A file that is empty or not valid JSON throws and is swallowed below, leaving the
            // defaults.
            var store = JsonSerializer.Deserialize<StoreFile>(await File.ReadAllTextAsync(_filePath), _json);
            if (store is null) return;

            // Null lists in the file are treated as empty.
            _disabled = new HashSet<string>(store.Disabled ?? [], StringComparer.Ordinal);
            // Loaded questions must have at least two choices and exactly one correct one, since
            // DialogueQuestion.Correct throws when none is marked.
            _custom = (store.Custom ?? [])
                .Where(q => q.Choices is { Length: >= 2 } && q.Choices.Count(c => c.IsCorrect) == 1)
                .ToList();
        }
        catch { /* first run / corrupt store — built-in bank still works */ }
    }

    private async Task PersistAsync()
    {
        try
        {
            var store = new StoreFile { Disabled = [.. _disabled], Custom = _custom };
            // Written straight over the file with no temporary copy, and any failure is ignored,
            // so a change may live only in memory.
            await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(store, _json));
        }
        catch { /* best effort */ }
    }

    private sealed class StoreFile
    {
        /// <summary>
        /// Format version marker written with each save; loading does not read it.
        /// </summary>
        public int V { get; set; } = 1;
        public List<string>? Disabled { get; set; } = [];
        public List<DialogueQuestion>? Custom { get; set; } = [];
    }
}
