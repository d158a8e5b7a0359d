using System.Collections.Generic;
using System.Linq;
using CylaRex.Engine;

namespace CylaRex.CaldeLix;

/// <summary>
/// The two-branch obstacle rule any beginner already writes:
/// if (distance &lt; N) → Near; else → Far.
///
/// It's derived from a built program (Read),
/// never stored separately, so it can't drift out of sync with the code.
/// </summary>
public sealed record TraditionalRule(string TrigPin, string EchoPin,
    int ThresholdCm, RuleAction Near, RuleAction Far, bool FromSimulator,
    ConditionOperator Op = ConditionOperator.Less, int Value = 0)
{
    /// <summary>The low two-action shape: one test, Stop one way and Go the
    /// other.</summary>
    public bool IsStopBeforeWall => Near is RuleAction.Stop && Far is RuleAction.Go;

    /// <summary>
    /// Does this rule's test pass at this distance? The comparison the
    /// program actually makes, not a guess about wiring.
    /// </summary>
    public bool StopsAt(double cm) => cm < ThresholdCm;

    public static string ActionAr(RuleAction a) => a switch
    {
        RuleAction.Stop  => "الموتور يقف",
        RuleAction.Go    => "يمشي قدّام",
        RuleAction.Back  => "يرجع لورا",
        RuleAction.Other => "يعمل حاجة تانية",
        _                => "مفيش أمر",
    };

    public string Summary
    {
        get
        {
            var n = Value > 0 ? Value : ThresholdCm;
            // Read the actual comparison, not an assumption about it.
            return Op switch
            {
                ConditionOperator.Greater        => $"لو المسافة أكبر من {n} سم: {ActionAr(Far)}. وغير كده: {ActionAr(Near)}.",
                ConditionOperator.GreaterOrEqual => $"لو المسافة {n} سم أو أكتر: {ActionAr(Far)}. وغير كده: {ActionAr(Near)}.",
                ConditionOperator.LessOrEqual    => $"لو المسافة {n} سم أو أقل: {ActionAr(Near)}. وغير كده: {ActionAr(Far)}.",
                _                                => $"لو المسافة أقل من {n} سم: {ActionAr(Near)}. وغير كده: {ActionAr(Far)}.",
            };
        }
    }

    /// <summary>Find the sonar read and the two actions in the program's
    /// blocks. Returns null if it isn't that shape.</summary>

    public static TraditionalRule Read(IReadOnlyList<CodeBlock> program)
    {
        string trig = null, echo = null;
        var vars = new HashSet<string>();

        foreach (var b in Walk(program))
        {
            if (b.BlockType == CodeBlockType.UltrasonicRead && trig is null)
            {
                trig = b.UltrasonicTrigPin;
                echo = b.UltrasonicEchoPin;
            }
            if (b.BlockType == CodeBlockType.SetVariable && b.VariableFromPin && b.VariableSourcePin == "ULTRASONIC")
                vars.Add(b.VariableName);
        }

        foreach (var b in Walk(program))
        {
            if (b.BlockType != CodeBlockType.If || b.LogicOp != LogicOp.None) continue;
            var pin = b.ConditionPin ?? "";
            bool usesSensor = pin == "ULTRASONIC" || (pin.StartsWith("VAR:") && vars.Contains(pin[4..]));
            if (!usesSensor) continue;

            var branchA = ActionOf(b.Children);
            var branchB = ActionOf(b.ElseChildren);

            // Pick the positive threshold and say which branch owns the wall.
            // <N keeps N with A; <=N uses N+1 with A; >N uses N+1 with B; >=N keeps N with B.
            var (thr, near, far) = b.ConditionOp switch
            {
                ConditionOperator.Less         => (b.ConditionValue,     branchA, branchB),
                ConditionOperator.LessOrEqual  => (b.ConditionValue + 1, branchA, branchB),
                ConditionOperator.Greater      => (b.ConditionValue + 1, branchB, branchA),
                ConditionOperator.GreaterOrEqual => (b.ConditionValue, branchB, branchA),
                _ => (-1, RuleAction.None, RuleAction.None),
            };
            if (thr > 0)
                return new TraditionalRule(trig, echo, thr, near, far, true, b.ConditionOp, b.ConditionValue);
        }

        return null; // not the canonical two-branch obstacle shape
    }

    private static RuleAction ActionOf(IEnumerable<CodeBlock> branch)
    {
        foreach (var b in Walk(branch.ToList()))
        {
            if (b.BlockType == CodeBlockType.MotorControl)
                return b.MotorDirection == "Stop" || b.MotorSpeed == 0 ? RuleAction.Stop
                    : b.MotorDirection switch
                    {
                        "Forward"  => RuleAction.Go,
                        "Backward" => RuleAction.Back,
                        _          => RuleAction.Other,
                    };
        }
        return branch.Any() ? RuleAction.Other : RuleAction.None;
    }

    private static IEnumerable<CodeBlock> Walk(IReadOnlyList<CodeBlock> blocks)
    {
        foreach (var b in blocks.OrderBy(x => x.Order))
        {
            yield return b;
            foreach (var c in Walk(b.Children)) yield return c;
            foreach (var c in Walk(b.ElseChildren)) yield return c;
        }
    }
}
