using System.Text.Json;

namespace CylaRex.Services
{
    /// <summary>
    /// The definition of one concept skill and its knowledge-tracing parameters.
    /// </summary>
    public sealed class SkillDef
    {
        public required string Id { get; init; }
        public required string NameAr { get; init; }

        /// <summary>The fixed teaching order — from the very basic to the most advanced.</summary>
        public required int Order { get; init; }

        /// <summary>P(correct | the concept is not known).</summary>
        public required double Guess { get; init; }

        /// <summary>P(wrong | the concept is known).</summary>
        public required double Slip { get; init; }

        /// <summary>P(known) before the first observation.</summary>
        public double Init { get; init; } = 0.2;

        /// <summary>P(learns the concept at an opportunity | doesn't know it yet).</summary>
        public double Transit { get; init; } = 0.15;
    }

    /// <summary>
    /// The registry of concept skills, and the derivation of each circuit's skills from the
    /// components and blocks it requires.
    /// </summary>
    public static class SkillMap
    {
        /// <summary>The registry, in teaching order.</summary>
        public static readonly SkillDef[] All =
        [
            new SkillDef { Id = "digital_out",  NameAr = "المخرج الرقمي",           Order = 1, Guess = 0.35, Slip = 0.08 },
            new SkillDef { Id = "timing",       NameAr = "التوقيت والتتابع",         Order = 2, Guess = 0.20, Slip = 0.10 },
            new SkillDef { Id = "digital_in",   NameAr = "المدخل الرقمي ومنطق الزر",  Order = 3, Guess = 0.40, Slip = 0.10 },
            new SkillDef { Id = "branching",    NameAr = "التفريع الشرطي",           Order = 4, Guess = 0.25, Slip = 0.12 },
            new SkillDef { Id = "analog_in",    NameAr = "القراءة التناظرية",         Order = 5, Guess = 0.15, Slip = 0.10 },
            new SkillDef { Id = "pwm",          NameAr = "الإخراج التناظري",         Order = 6, Guess = 0.12, Slip = 0.10 },
            new SkillDef { Id = "motor_driver", NameAr = "درايفر المحرك",             Order = 7, Guess = 0.05, Slip = 0.08 },
            new SkillDef { Id = "servo",        NameAr = "السيرفو",                 Order = 8, Guess = 0.10, Slip = 0.15 },
        ];

        private static readonly Dictionary<string, SkillDef> ById = All.ToDictionary(s => s.Id, StringComparer.Ordinal);
        private static readonly Dictionary<string, int> EmptyCounts = new();

        public static SkillDef? Get(string id) => id != null && ById.TryGetValue(id, out var d) ? d : null;

        /// <summary>The skill's Arabic name. Empty when unknown.</summary>
        public static string NameOf(string id) => Get(id)?.NameAr ?? "";

        public static IReadOnlyList<string> Derive(CylaRex.Models.CircuitChallenge cc) =>
            Derive(cc.RequiredComponents, cc.RequiredBlocks);

        /// <param name="comps">Required hardware type names (CircuitChallenge.RequiredComponents), or null.</param>
        /// <param name="blocks">Required block type names (CircuitChallenge.RequiredBlocks), or null.</param>
        public static IReadOnlyList<string> Derive(IReadOnlyDictionary<string, int>? comps, IReadOnlyDictionary<string, int>? blocks)
        {
            // Counts of zero or below count as absent, same as missing keys.
            bool Comp(string name) => (comps ?? EmptyCounts).GetValueOrDefault(name) > 0;
            bool Block(string name) => (blocks ?? EmptyCounts).GetValueOrDefault(name) > 0;

            var d = new List<string>();
            // A binary output: DigitalWrite driving an LED, a buzzer or a relay.
            if (Block("DigitalWrite") && (Comp("LedComponent") || Comp("BuzzerComponent") || Comp("RelayComponent")))
                d.Add("digital_out");
            // A pattern needs at least two delays — one produces no pattern.
            if (blocks?.GetValueOrDefault("Delay") >= 2) d.Add("timing");
            // The button is read either directly or through a conditional.
            if (Comp("ButtonComponent") && (Block("DigitalRead") || Block("If"))) d.Add("digital_in");
            if (Block("If")) d.Add("branching");
            if (Block("AnalogRead") || Comp("PotentiometerComponent") || Comp("LightSensorComponent") || Comp("SmokeSensorComponent")) d.Add("analog_in");
            if (Block("AnalogWrite") || Block("MapValue") || Block("RgbWrite") || Comp("RgbLedComponent")) d.Add("pwm");
            if (Comp("L298DriverComponent") || Block("MotorInit") || Block("MotorControl")) d.Add("motor_driver");
            if (Comp("ServoComponent") || Block("ServoWrite")) d.Add("servo");
            return d;
        }
    }

    /// <summary>
    /// The learner's knowledge state per concept skill, updated by Bayesian Knowledge Tracing
    /// from circuit attempts and dialogue answers, and persisted as JSON in the app data folder.
    /// </summary>
    public class SkillMasteryService
    {
        public class SkillState
        {
            public string Id { get; set; } = "";

            /// <summary>P(he understands this concept).</summary>
            public double P { get; set; }

            /// <summary>How many times this concept has been observed.</summary>
            public int N { get; set; }

            /// <summary>Whether mastery of this skill has already been celebrated (once only).</summary>
            public bool Celebrated { get; set; }

            /// <summary>Most recent observation time.</summary>
            public DateTime LastSeenUtc { get; set; }

            /// <summary>Last time this skill was picked as weak and spoken about; drives a cooldown.</summary>
            public DateTime LastSpokenUtc { get; set; }
        }

        private static SkillMasteryService? _instance;
        public static SkillMasteryService Instance => _instance ??= new SkillMasteryService();

        public const double WeakThreshold = 0.4;
        public const double MasteryThreshold = 0.9;
        public const int MinObservations = 3;
        private static readonly TimeSpan SpeakCooldown = TimeSpan.FromMinutes(10);

        private Dictionary<string, SkillState> _skills = new(StringComparer.Ordinal);
        private readonly HashSet<string> _spokenThisSession = new(StringComparer.Ordinal);
        private readonly string _filePath;

        private SkillMasteryService()
        {
            _filePath = Path.Combine(FileSystem.AppDataDirectory, "skill_mastery.json");
            // Loading starts in the constructor; public mutators await this task before touching
            // _skills.
            _loadTask = LoadAsync();
        }

        private readonly Task _loadTask;
        public Task EnsureLoadedAsync() => _loadTask;

        /// <summary>This skill's mastery estimate, or its prior when it has not been observed.</summary>
        public double GetP(string skillId) => _skills.TryGetValue(skillId, out var s) ? s.P : SkillMap.Get(skillId)?.Init ?? 0;

        public int GetN(string skillId) => _skills.TryGetValue(skillId, out var s) ? s.N : 0;

        /// <summary>The observed skills, in their teaching order.</summary>
        public IReadOnlyList<(string Id, string NameAr, double P, int N)> Snapshot() => SkillMap.All
            .Where(d => _skills.ContainsKey(d.Id))
            .OrderBy(d => d.Order)
            .Select(d => (d.Id, d.NameAr, GetP(d.Id), GetN(d.Id)))
            .ToArray();

        /// <summary>
        /// Attributes a circuit attempt's verdict to the circuit's skills (see Attribute) and
        /// records one observation per attributed skill.
        /// </summary>
        public async Task ObserveAttemptAsync(CylaRex.Models.CircuitChallenge cc, bool passed, IReadOnlyList<AnalysisIssue>? issues = null)
        {
            await _loadTask;
            // Awaiting the load first keeps observations from being overwritten when LoadAsync
            // replaces _skills.
            var attributions = Attribute(SkillMap.Derive(cc), passed, issues);
            if (attributions.Count == 0) return;
            foreach (var (skill, correct) in attributions)
                ObserveCore(skill, correct);
            await PersistAsync();
        }

        /// <summary>
        /// The pure attribution rule: which skills a verdict is about.
        /// A pass credits every skill of the circuit. A failure is charged to the skills named
        /// by the analysis issues; without such issues it is charged only when the circuit has a
        /// single skill, and otherwise to none.
        /// </summary>
        public static IReadOnlyList<(string Skill, bool Correct)> Attribute(
            IReadOnlyList<string> skills, bool passed, IReadOnlyList<AnalysisIssue>? issues)
        {
            if (skills.Count == 0) return Array.Empty<(string, bool)>();
            // A pass credits every derived skill, one observation each.
            if (passed) return skills.Select(s => (s, true)).ToArray();

            // Skills named by the issues found in the program.
            var targeted = (issues ?? Array.Empty<AnalysisIssue>())
                .Select(i => i.SkillId)
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // When issues name skills, blame goes to them even if the circuit's derived skills do
            // not include them; unknown ids are dropped later by ObserveCore.
            if (targeted.Length > 0) return targeted.Select(s => (s, false)).ToArray();

            // No issue points at a skill: only a single-skill circuit can be blamed unambiguously.
            if (skills.Count != 1) return Array.Empty<(string, bool)>();
            return new[] { (skills[0], false) };
        }

        public async Task ObserveDialogueAnswerAsync(string skillId, bool correct)
        {
            await _loadTask;
            ObserveCore(skillId, correct);
            await PersistAsync();
        }

        /// <summary>
        /// The belief update, in order:
        ///   1. the posterior on the observation, where slip and guess enter;
        ///   2. the transition — the chance of learning the concept at this opportunity.
        /// A degenerate denominator leaves the estimate unchanged before the transition.
        /// </summary>
        public static double Next(double p, bool correct, SkillDef def)
        {
            // Example with digital_out, p = 0.2, correct: numerator 0.2*0.92 = 0.184, denominator
            // 0.184 + 0.8*0.35 = 0.464, posterior ≈ 0.397, then + 0.603*0.15 ≈ 0.487.
            double numerator = correct ? p * (1 - def.Slip) : p * def.Slip;
            double denominator = correct
                ? numerator + (1 - p) * def.Guess
                : numerator + (1 - p) * (1 - def.Guess);
            // Guards against dividing by near zero, e.g. p = 1 with Slip = 0 on a wrong answer
            // gives 0/0.
            double posterior = denominator > 1e-9 ? numerator / denominator : p;
            // The transition is applied after every observation, so even a wrong answer can raise
            // P when the posterior is low.
            return Math.Clamp(posterior + (1 - posterior) * def.Transit, 0, 1);
        }

        private void ObserveCore(string skillId, bool correct)
        {
            var def = SkillMap.Get(skillId);
            // Ids outside the registry are ignored and never stored.
            if (def == null) return;
            if (!_skills.TryGetValue(skillId, out var s))
                _skills[skillId] = s = new SkillState { Id = skillId, P = def.Init };

            s.P = Next(s.P, correct, def);
            s.N++;
            // Timestamps use the device clock, not ServerClock.
            s.LastSeenUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// The earliest skill (in teaching order) that is observed enough, weak,
        /// not already spoken this session, and past its speaking cooldown; null if none.
        /// </summary>
        public string? PickWeakSkill()
        {
            var now = DateTime.UtcNow;

            return SkillMap.All
                .Where(d => _skills.ContainsKey(d.Id))
                .Where(s => { var v = _skills[s.Id]; return v.N >= MinObservations && v.P < WeakThreshold; })
                .Where(s => !_spokenThisSession.Contains(s.Id))
                .Where(s => now - _skills[s.Id].LastSpokenUtc >= SpeakCooldown)
                .OrderBy(s => SkillMap.Get(s.Id)!.Order)
                .Select(s => s.Id)
                .FirstOrDefault();
        }

        public async Task MarkSpokenAsync(string skillId)
        {
            await _loadTask;
            // Only observed skills can be marked; unknown ids are ignored without persisting.
            if (!_skills.TryGetValue(skillId, out var s)) return;
            s.LastSpokenUtc = DateTime.UtcNow;
            _spokenThisSession.Add(skillId);
            await PersistAsync();
        }

        /// <summary>
        /// Selects and marks the earliest mastered skill that hasn't been celebrated yet in one
        /// step, so that it is celebrated only once. Returns null if there is none.
        /// </summary>
        public async Task<string?> TakeCelebrationAsync()
        {
            await _loadTask;
            var st = _skills.Values
                .Where(s => !s.Celebrated && s.N >= MinObservations && s.P >= MasteryThreshold)
                .OrderBy(s => SkillMap.Get(s.Id)!.Order)
                .FirstOrDefault();
            if (st == null) return null;
            // Marked before persisting and returned once, so later calls skip this skill even if
            // the write fails.
            st.Celebrated = true;
            await PersistAsync();
            return st.Id;
        }

        public void ResetSession() => _spokenThisSession.Clear();

        private async Task LoadAsync()
        {
            try
            {
                // A missing or unreadable file leaves an empty model; an unreadable one is copied aside.
                if (!File.Exists(_filePath)) return;
                var f = JsonSerializer.Deserialize<StoreFile>(await File.ReadAllTextAsync(_filePath), _json);
                if (f?.Skills == null) return;
                // Entries for ids no longer in the registry are dropped on load; for duplicate ids
                // the last entry is kept.
                _skills = f.Skills.Where(s => SkillMap.Get(s.Id) != null)
                    .GroupBy(s => s.Id, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
            }
            catch
            {
                // Keep a copy of the unreadable file so the next save does not erase it.
                try { File.Copy(_filePath, _filePath + ".bak", true); } catch { }
            }
        }

        private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

        private sealed class StoreFile
        {
            /// <summary>
            /// Format marker written with every save; it is not checked on load.
            /// </summary>
            public int V { get; set; } = 1;
            public List<SkillState> Skills { get; set; } = new();
        }

        private async Task PersistAsync()
        {
            try
            {
                var f = new StoreFile { Skills = _skills.Values.ToList() };
                // The whole file is rewritten on every change; write errors are ignored, so
                // progress may be lost silently.
                await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(f, _json));
            }
            catch { }
        }

        /// <summary>Clears the learned model.</summary>
        public async Task ClearAsync()
        {
            await _loadTask;
            // Clearing and persisting an empty list also erases the celebrated flags, so mastery
            // can be celebrated again.
            _skills.Clear();
            _spokenThisSession.Clear();
            await PersistAsync();
        }
    }
}
