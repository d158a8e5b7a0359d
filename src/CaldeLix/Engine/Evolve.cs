/*
 * Models a driving controller as an ordered list of threshold rules over three distance readings,
 * and evolves such lists with a genetic search. A RuleCondition compares one reading with a
 * centimetre threshold, and a Rule needs all of its conditions to hold. A RuleSet returns the
 * action of the first matching rule, or its fallback, and can render itself as Arabic lines or C
 * source. RuleEvolution scores each set by running ThinkSim on every track from every offset in
 * Starts, keeps an elite, and fills the rest with mutated tournament winners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CylaRex.CaldeLix.Engine;

// ============ تطوير القواعد ============================================
// "قواعد الذكاء" = لو <الحساس> <أقل من|أكبر من أو يساوي> <قياس>،
// فحمّل كذا. أول قاعدة تتحقق هي القيادة، وإلا فـ "وغير كده".

/// <summary>حالة واحدة: <c>حساس</c> <c>أقل من/أكبر من أو يساوي</c> قياس (سم).</summary>
public sealed record RuleCondition(int Sensor, bool Less, int Cm)
{
    internal static readonly string[] CName = { "left", "front", "right" };

    /// <summary>
    /// Sensor indexes the readings directly. A reading equal to Cm counts as not less: with Cm 30
    /// and a reading of 30, the condition holds only when Less is false.
    /// </summary>
    public bool Holds(double[] cm) => Less ? cm[Sensor] < Cm : cm[Sensor] >= Cm;

    public string Ar => Less
        ? $"{ThinkRobot.SensorNamesAr[Sensor]} أقل من {Cm} سم"
        : $"{ThinkRobot.SensorNamesAr[Sensor]} {Cm} سم أو أكتر";

    /// <summary>
    /// Sensor 0, 1 and 2 map to left, front and right, so Sensor 1, Less true and Cm 25 give "front
    /// &lt; 25".
    /// </summary>
    public string C => $"{CName[Sensor]} {(Less ? "<" : ">=")} {Cm}";
}

public sealed record Rule(IReadOnlyList<RuleCondition> When, DriveAction Then)
{
    /// <summary>
    /// A rule with no conditions always holds, because All on an empty list is true.
    /// </summary>
    public bool Holds(double[] cm) => When.All(c => c.Holds(cm));
}

/// <summary>مجموعة قواعد = القيادة. أول قاعدة تتحقق هي الفعل.</summary>
public sealed class RuleSet
{
    public IReadOnlyList<Rule> Rules { get; }
    public DriveAction Otherwise { get; }

    public RuleSet(IReadOnlyList<Rule> rules, DriveAction otherwise)
    { Rules = rules; Otherwise = otherwise; }

    public DriveAction Decide(double[] cm)
    {
        // Earlier rules shadow later ones, so swapping two rules in Mutate can change the
        // behaviour.
        foreach (var r in Rules) if (r.Holds(cm)) return r.Then;
        return Otherwise;
    }

    public int ConditionCount => Rules.Sum(r => r.When.Count);

    /// <summary>وصف بالعربي: كل قاعدة في سطر + "وغير كده".</summary>
    public IReadOnlyList<string> LinesAr()
    {
        var lines = Rules.Select(r => "لو " + WhenAr(r.When) + ": " + ThinkRobot.ActionNamesAr[(int)r.Then]).ToList();
        // With no rules, the fallback is worded as unconditional instead of "otherwise".
        lines.Add(Rules.Count == 0
            ? "دايمًا: " + ThinkRobot.ActionNamesAr[(int)Otherwise]
            : "وغير كده: " + ThinkRobot.ActionNamesAr[(int)Otherwise]);
        return lines;
    }

    /// <summary>
    /// حالات القاعدة مجمّعة حسب الحساس. لو على نفس الحساس فيه شرط "أكبر أو يساوي"
    /// وشرط "أقل من"، بنطبعهم كمجال واحد: أكبر قياس "أكبر أو يساوي" وأصغر قياس "أقل من".
    /// </summary>
    public static string WhenAr(IReadOnlyList<RuleCondition> when)
    {
        var parts = new List<string>();
        foreach (var g in when.GroupBy(c => c.Sensor))
        {
            // The tightest bounds are kept: >= 20, >= 30 and < 60 on one sensor print as a range
            // from 30 to 60.
            var greater = g.Where(c => !c.Less).MaxBy(c => c.Cm);
            var less = g.Where(c => c.Less).MinBy(c => c.Cm);
            parts.Add(greater is not null && less is not null
                ? $"{ThinkRobot.SensorNamesAr[g.Key]} بين {greater.Cm} و{less.Cm} سم"
                : (greater ?? less)!.Ar);
        }
        return string.Join(" و", parts);
    }

    /// <summary>كود C للقواعد بشكل يشبه اللي عايزين نتحط في ملف Arduino.</summary>
    public string ToC(string indent = "  ")
    {
        var sb = new StringBuilder();
        for (int i = 0; i < Rules.Count; i++)
        {
            var r = Rules[i];
            string cond = r.When.Count == 0 ? "true" : string.Join(" && ", r.When.Select(c => c.C));
            // The first rule becomes if and the rest become else if, one per line, so the C chain
            // keeps first-match order.
            sb.AppendLine($"{indent}{(i == 0 ? "if" : "else if")} ({cond}) {ActionC(r.Then)}");
        }
        // The fallback becomes the final else, or a bare call when there is nothing to chain it
        // to.
        sb.AppendLine(Rules.Count == 0 ? indent + ActionC(Otherwise) : indent + "else " + ActionC(Otherwise));
        return sb.ToString();
    }

    /// <summary>
    /// Every action except Left and Right becomes goForward.
    /// </summary>
    internal static string ActionC(DriveAction a) => a switch
    {
        DriveAction.Left    => "turnLeft();",
        DriveAction.Right   => "turnRight();",
        _                   => "goForward();",
    };
}

/// <summary>
/// تطوير مجموعات القواعد: حتى <see cref="MaxRules"/> قاعدة،
/// كل قاعدة فيها حتى <see cref="MaxConditions"/> حالات.
/// </summary>
public sealed class RuleEvolution
{
    public const int MaxRules = 4;
    public const int MaxConditions = 2;
    public const int Elite = 6;

    private readonly Random _rng;
    private readonly IReadOnlyList<ThinkTrack> _tracks;
    private List<RuleSet> _pop;

    public int PopulationSize { get; }
    public int Generation { get; private set; }
    public RuleSet Best { get; private set; }
    public IReadOnlyList<RuleSet> Population => _pop;
    public double BestScore { get; private set; } = double.MinValue;
    public List<double> History { get; } = new();

    public RuleEvolution(IReadOnlyList<ThinkTrack> tracks, int seed = 13, int population = 50)
    {
        _tracks = tracks;
        _rng = new Random(seed);
        PopulationSize = population;
        // Each initial set has exactly one single-condition rule plus a random fallback.
        _pop = Enumerable.Range(0, population).Select(_ => new RuleSet(
            new[] { new Rule(new[] { RandomCondition() }, (DriveAction)_rng.Next(3)) },
            (DriveAction)_rng.Next(3))).ToList();
        // Best starts untested, and BestScore stays at MinValue until the first NextGeneration
        // replaces both.
        Best = _pop[0];
    }

    /// <summary>
    /// 1.7 per track is a Fraction of 1 plus the full 0.5 + 0.2 finishing bonus, each start
    /// weighted by 1/Starts.Length.
    /// </summary>
    public double MaxScore => _tracks.Count * 1.7;

    public double Score(RuleSet rs)
    {
        double s = 0;
        foreach (var t in _tracks)
            foreach (var o in Starts)
            {
                var r = ThinkSim.Run(t, rs.Decide, false, o);
                s += r.Fraction / Starts.Length;
                // The reference tick count is Length / 30 / 0.1 * 3. For a length of 300 that is
                // 300 ticks, so finishing in 150 ticks adds (0.5 + 0.2 * 0.5) = 0.6, divided by
                // the number of starts.
                if (r.Finished)
                    s += (0.5 + 0.2 * Math.Clamp(1 - r.Ticks / (t.Length / 30d / 0.1 * 3d), 0, 1))
                         / Starts.Length;
            }
        // Each condition costs 0.004, so of two equally driving sets the smaller one ranks higher.
        return s - 0.004 * rs.ConditionCount;
    }

    /// <summary>
    /// Runs fresh simulations for Best, and requires a finish from every start on every track.
    /// </summary>
    public bool Solved => _tracks.All(t => Starts.All(o => ThinkSim.Run(t, Best.Decide, false, o).Finished));

    public static readonly int[] ShowSeeds = { 13, 39, 2, 16 };

    /// <summary>إزاحات البداية الجانبية اللي بيتجرب منها كل مسار.</summary>
    public static double[] Starts { get; set; } = { 0.0, 0.2, -0.2 };

    public void NextGeneration()
    {
        var scored = _pop.Select(r => (r, Score: Score(r))).OrderByDescending(x => x.Score).ToList();
        // Best changes only on strict improvement, so it survives even after it drops out of the
        // current ranking.
        if (scored[0].Score > BestScore) { BestScore = scored[0].Score; Best = scored[0].r; }
        History.Add(BestScore);
        Generation++;

        // Best is placed first and then the top Elite - 1 are added, so the same set can fill two
        // elite slots.
        var next = new List<RuleSet> { Best };
        next.AddRange(scored.Take(Elite - 1).Select(x => x.r));
        while (next.Count < PopulationSize)
        {
            // A tournament of three is drawn from the top half of the ranking, and the winner is
            // mutated.
            var child = Mutate(Enumerable.Range(0, 3).Select(_ => scored[_rng.Next(PopulationSize / 2)]).MaxBy(x => x.Score).r);
            // A 30% chance of a second mutation.
            if (_rng.NextDouble() < 0.3) child = Mutate(child);
            next.Add(child);
        }
        _pop = next;
    }

    private RuleSet RandomRuleSet()
    {
        int n = 1 + _rng.Next(MaxRules);
        return new RuleSet(Enumerable.Range(0, n).Select(_ => RandomRule()).ToList(), (DriveAction)_rng.Next(3));
    }

    private Rule RandomRule()
        => new(Enumerable.Range(0, 1 + _rng.Next(MaxConditions)).Select(_ => RandomCondition()).ToList(), (DriveAction)_rng.Next(3));

    /// <summary>
    /// Thresholds run from 10 to 95 in steps of 5 (10 + 5 * 17).
    /// </summary>
    private RuleCondition RandomCondition()
        => new(_rng.Next(3), _rng.Next(2) == 0, 10 + 5 * _rng.Next(18));

    private RuleSet Mutate(RuleSet p)
    {
        // Rules and their condition lists are copied so that the parent, which may still be in the
        // population, stays unchanged.
        var r = new List<Rule>(p.Rules.Select(x => new Rule(x.When.ToList(), x.Then)));
        var o = p.Otherwise;
        // With no rules, only adding a rule or changing the fallback is possible. Otherwise there
        // are nine outcomes, and three of them fall to default.
        switch (_rng.Next(r.Count == 0 ? 2 : 9))
        {
            case 0: if (r.Count < MaxRules) r.Insert(_rng.Next(r.Count + 1), RandomRule()); break;
            case 1: o = (DriveAction)_rng.Next(3); break;
            // Removing the last rule leaves a set that always returns Otherwise.
            case 2: r.RemoveAt(_rng.Next(r.Count)); break;
            case 3: { int i = _rng.Next(r.Count); r[i] = r[i] with { Then = (DriveAction)_rng.Next(3) }; break; }
            case 4: if (r.Count > 1) { int i = _rng.Next(r.Count - 1); (r[i], r[i + 1]) = (r[i + 1], r[i]); } break;
            case 5:
            {
                int i = _rng.Next(r.Count);
                var when = r[i].When.ToList();
                // A one-condition rule gains a condition, and a two-condition rule loses one, so
                // every rule keeps at least one condition for default to pick.
                if (when.Count < MaxConditions && (when.Count == 1 || _rng.Next(2) == 0)) when.Add(RandomCondition());
                else if (when.Count > 1) when.RemoveAt(_rng.Next(when.Count));
                r[i] = r[i] with { When = when };
                break;
            }
            default:
            {
                int i = _rng.Next(r.Count);
                var when = r[i].When.ToList();
                int ci = _rng.Next(when.Count);
                var c = when[ci];
                // One in six flips the comparison, one in six picks a new sensor, and four in six
                // shift Cm by 5, 10 or 15 within 5..100. For example, 10 - 15 clamps to 5.
                when[ci] = (_rng.Next(6)) switch
                {
                    0 => c with { Less = !c.Less },
                    1 => c with { Sensor = _rng.Next(3) },
                    _ => c with { Cm = Math.Clamp(c.Cm + 5 * (_rng.Next(2) == 0 ? -1 : 1) * (1 + _rng.Next(3)), 5, 100) },
                };
                r[i] = r[i] with { When = when };
                break;
            }
        }
        return new RuleSet(r, o);
    }
}
