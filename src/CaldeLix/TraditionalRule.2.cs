/*
 * Pulls a single distance-threshold rule out of a block program and describes it in text. Read
 * walks the program twice in Order sequence. The first pass takes the sensor pins from the first
 * ultrasonic read and collects the variables set from the ultrasonic pin. The second pass looks
 * for an If block that reads the sensor, either directly or through one of those variables. Its
 * comparison is normalized to a "closer than ThresholdCm" form, and each branch is reduced to a
 * RuleAction.
 */
using CylaRex.Engine;

namespace CylaRex.CaldeLix
{
    public sealed record TraditionalRule(
        string TrigPin,
        string EchoPin,
        int ThresholdCm,
        RuleAction Near,
        RuleAction Far,
        bool FromSimulator,
        CylaRex.Engine.ConditionOperator Op = CylaRex.Engine.ConditionOperator.Less,
        int Value = 0)
    {
        /// <summary>
        /// True only for the pattern of stopping when near and going forward when far.
        /// </summary>
        public bool IsStopBeforeWall => Near == RuleAction.Stop && Far == RuleAction.Go;

        /// <summary>
        /// Strict comparison: with ThresholdCm 20, 19.9 counts as near and 20 does not.
        /// </summary>
        public bool StopsAt(double cm) => cm < ThresholdCm;

        public static string ActionAr(RuleAction a) => a switch
        {
            RuleAction.Stop => "الموتور يقف",
            RuleAction.Go => "يمشي قدّام",
            RuleAction.Back => "يرجع لورا",
            RuleAction.Other => "يعمل حاجة تانية",
            _ => "مفيش أمر",
        };

        public string Summary
        {
            get
            {
                // Read stores the raw condition value in Value, so the text shows what the program
                // compared against. For example, "greater than 20" reads back as 20 even though
                // ThresholdCm is 21; a Value of 0 falls back to ThresholdCm.
                var th = Value > 0 ? Value : ThresholdCm;
                // For Greater and GreaterOrEqual, the true branch is the far side, so Far is named
                // first. Every other Op uses the "less than" wording.
                return Op switch
                {
                    CylaRex.Engine.ConditionOperator.Greater =>        $"لو المسافة أكبر من {th} سم: {ActionAr(Far)}. وغير كده: {ActionAr(Near)}.",
                    CylaRex.Engine.ConditionOperator.GreaterOrEqual => $"لو المسافة {th} سم أو أكتر: {ActionAr(Far)}. وغير كده: {ActionAr(Near)}.",
                    CylaRex.Engine.ConditionOperator.LessOrEqual =>    $"لو المسافة {th} سم أو أقل: {ActionAr(Near)}. وغير كده: {ActionAr(Far)}.",
                    _ =>                                                $"لو المسافة أقل من {th} سم: {ActionAr(Near)}. وغير كده: {ActionAr(Far)}.",
                };
            }
        }

        public static TraditionalRule? Read(IReadOnlyList<CodeBlock> program)
        {
            string? trig = null, echo = null;
            var sensorVars = new HashSet<string>();
            foreach (var b in Walk(program))
            {
                // Only the first ultrasonic read is kept; later reads with other pins are ignored.
                if (b.BlockType == CodeBlockType.UltrasonicRead && trig == null)
                {
                    trig = b.UltrasonicTrigPin;
                    echo = b.UltrasonicEchoPin;
                }
                if (b.BlockType == CodeBlockType.SetVariable && b.VariableFromPin && b.VariableSourcePin == "ULTRASONIC")
                {
                    sensorVars.Add(b.VariableName);
                }
            }

            foreach (var b in Walk(program))
            {
                if (b.BlockType != CodeBlockType.If || b.LogicOp != LogicOperator.And)
                {
                    continue;
                }
                var src = b.ConditionPin ?? "";
                // A "VAR:" source counts only when the name after the prefix was assigned from the
                // ultrasonic pin in the first pass.
                bool readsSensor = src == "ULTRASONIC" || (src.StartsWith("VAR:") && sensorVars.Contains(src["VAR:".Length..]));
                if (!readsSensor)
                {
                    continue;
                }

                var near = ActionOf(b.Children);
                var far = ActionOf(b.ElseChildren);
                // Rewrites each operator as "near means distance < th" for whole-centimetre
                // readings. "<= 20" becomes th 21, and "> 20" becomes th 21 with the branches
                // swapped, so the else branch is the near action. Operators not listed yield th
                // -1.
                var (th, nearAct, farAct) = b.ConditionOp switch
                {
                    CylaRex.Engine.ConditionOperator.Less => (b.ConditionValue, near, far),
                    CylaRex.Engine.ConditionOperator.LessOrEqual => (b.ConditionValue + 1, near, far),
                    CylaRex.Engine.ConditionOperator.Greater => (b.ConditionValue + 1, far, near),
                    CylaRex.Engine.ConditionOperator.GreaterOrEqual => (b.ConditionValue, far, near),
                    _ => (-1, RuleAction.None, RuleAction.None),
                };
                // A threshold of zero or below, including the -1 for an unknown operator, skips
                // this If and moves on to the next one.
                if (th > 0)
                {
                    return new TraditionalRule(trig!, echo!, th, nearAct, farAct, true, b.ConditionOp, b.ConditionValue);
                }
            }
            return null;
        }

        /// <summary>
        /// The first motor block met in walk order decides the action, and a Stop direction or a
        /// speed of 0 counts as Stop. A branch with no motor block gives Other when it has any
        /// blocks and None when it is empty.
        /// </summary>
        private static RuleAction ActionOf(IEnumerable<CodeBlock> branch)
        {
            foreach (var b in Walk(branch.ToList()))
            {
                if (b.BlockType == CodeBlockType.MotorControl)
                {
                    if (b.MotorDirection == "Stop" || b.MotorSpeed == 0)
                    {
                        return RuleAction.Stop;
                    }
                    return b.MotorDirection switch
                    {
                        "Forward" => RuleAction.Go,
                        "Backward" => RuleAction.Back,
                        _ => RuleAction.Other,
                    };
                }
            }
            return branch.Any() ? RuleAction.Other : RuleAction.None;
        }

        /// <summary>
        /// Depth-first pre-order walk that visits siblings sorted by Order and yields each block,
        /// then its Children, then its ElseChildren.
        /// </summary>
        private static IEnumerable<CodeBlock> Walk(IReadOnlyList<CodeBlock> blocks)
        {
            foreach (var b in blocks.OrderBy(x => x.Order))
            {
                yield return b;
                foreach (var c in Walk(b.Children))
                {
                    yield return c;
                }
                foreach (var c in Walk(b.ElseChildren))
                {
                    yield return c;
                }
            }
        }
    }
}
