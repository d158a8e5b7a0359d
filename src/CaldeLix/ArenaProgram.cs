/*
 * Turns learned neurons into block programs for the rover, each a WhenRun block followed by a
 * Forever loop. Wall reads a single weight and bias through StopRule and gets one centimetre
 * threshold, which goes into an If block that stops or drives both wheels. Line asks two
 * perceptrons for the wheel states in each of the four sensor-reading cases and emits one If block
 * per case. LineCase and ElseIds read such programs back. LineCase relies on Drive always adding
 * the left motor before the right, and on Motor marking an idle wheel "Stop". Program sets every
 * block's Order before returning.
 */
using CylaRex.CaldeLix.Engine;
using CylaRex.Engine;
using CylaRex.Models;

namespace CylaRex.CaldeLix;

/// the block program built from the learned neuron, ready for the real Arduino
public static class ArenaProgram
{
    /// <summary>
    /// Width of one distance square in centimetres. Squares and StopRule both use it, so their
    /// rounding edges meet at the half-square points.
    /// </summary>
    public const int SquareCm = 10;
    public const int MaxSquares = 5;

    public const int WallSpeed = 150;
    public const int LineSpeed = 120;

    /// <summary>
    /// Rounds to the nearest square and clamps to 0..MaxSquares: 27 cm gives (27+5)/10 = 3, 63 cm
    /// gives 6 and then 5, and -20 cm gives -15/10 = -1 and then 0.
    /// </summary>
    public static int Squares(int cm) => Math.Min(MaxSquares, Math.Max(0, (cm + SquareCm / 2) / SquareCm));

    /// the rule behind one distance cell
    public static DistanceStopRule StopRule(int weight, int bias)
    {
        // answers[d] is true when the neuron says stop at d squares. Because the test is linear in
        // d, the answers flip at most once, so a single threshold describes them.
        var answers = Enumerable.Range(0, MaxSquares + 1).Select(d => weight * d + bias > 0).ToArray();
        if (answers.All(s => !s)) return new DistanceStopRule(StopWhen.Never, 0);
        if (answers.All(s => s)) return new DistanceStopRule(StopWhen.Always, 0);
        // Example: weight -2 and bias 5 give true for d = 0..2 and false from 3 on, so the rule
        // stops below 2*10+5 = 25 cm. This agrees with Squares, which rounds 24 cm to 2 and 25 cm
        // to 3.
        if (answers[0])
        {
            var stopsTo = Array.FindLastIndex(answers, s => s);
            return new DistanceStopRule(StopWhen.Closer, stopsTo * SquareCm + SquareCm / 2);
        }
        else
        {
            // In this branch answers[0] is false, so stopsFrom is at least 1 and Cm at least 5.
            // For example, weight 2 and bias -3 give stopsFrom = 2 and a 15 cm threshold.
            var stopsFrom = Array.FindIndex(answers, s => s);
            return new DistanceStopRule(StopWhen.FartherOrEqual, stopsFrom * SquareCm - SquareCm / 2);
        }
    }

    public sealed record MotorPins(string Ena, string In1, string In2, string Enb, string In3, string In4);

    public static List<CodeBlock> Wall(int weight, int bias, string trig, string echo, MotorPins m)
    {
        var rule = StopRule(weight, bias);
        var r = "الخلية: الأهمية " + Signed(weight) + " والميل " + Signed(bias);
        var forever = new CodeBlock { BlockType = CodeBlockType.Forever };
        forever.Children.Add(new CodeBlock
        {
            BlockType = CodeBlockType.UltrasonicRead, UltrasonicTrigPin = trig, UltrasonicEchoPin = echo,
            Comment = "الحساس بيقيس المسافة للعائق بالسنتيمتر",
        });
        switch (rule.When)
        {
            // Children[^2] is the left motor block just added, so the cell's text is attached to
            // the first motor of the pair.
            case StopWhen.Never: forever.Children.AddRange(Drive(m, true, true, WallSpeed)); forever.Children[^2].Comment = r + " ← عمرها ما بتقول اقف"; break;
            case StopWhen.Always: forever.Children.AddRange(Drive(m, false, false, WallSpeed)); forever.Children[^2].Comment = r + " ← بتقول اقف في كل مكان"; break;
            default:
                // The then-branch stops both wheels and the else-branch drives both, so the If
                // condition has to be exactly the rule's stop condition.
                var closer = rule.When == StopWhen.Closer;
                var @if = new CodeBlock
                {
                    BlockType = CodeBlockType.If, ConditionPin = "ULTRASONIC",
                    ConditionOp = closer ? ConditionOperator.Less : ConditionOperator.GreaterOrEqual,
                    ConditionValue = rule.Cm,
                    Comment = r + (closer ? $" ← بتقف لما المسافة أقل من {rule.Cm} سم" : $" ← بتقف لما المسافة {rule.Cm} سم أو أكتر (اتعلّمت العكس)"),
                };
                @if.Children.AddRange(Drive(m, false, false, WallSpeed));
                @if.ElseChildren.AddRange(Drive(m, true, true, WallSpeed));
                forever.Children.Add(@if);
                break;
        }
        return Program(forever);
    }

    /// one case for each pair of line sensor readings
    public static List<CodeBlock> Line(Perceptron left, Perceptron right, string irLeft, string irRight, MotorPins m)
    {
        var forever = new CodeBlock { BlockType = CodeBlockType.Forever };
        foreach (var (l, r) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) })
        {
            int[] sees = [l, r];
            // Each perceptron decides one wheel from the same pair of readings.
            var leftWheel = left.Predict(sees);
            var rightWheel = right.Predict(sees);
            // A reading of 1 means the sensor is on the line and is tested as a LOW pin, while 0
            // is tested as HIGH. Both pins must match for the case to run.
            var @if = new CodeBlock
            {
                BlockType = CodeBlockType.If,
                ConditionPin = irLeft, ConditionOp = ConditionOperator.Equal, ConditionState = l == 1 ? PinState.Low : PinState.High,
                LogicOp = LogicOperator.And, Condition2Pin = irRight, Condition2Op = ConditionOperator.Equal, Condition2State = r == 1 ? PinState.Low : PinState.High,
                Comment = CaseAr(l, r) + " ← " + LineActions.FromMotors(leftWheel, rightWheel) switch
                {
                    LineAction.Forward => "قدّام",
                    LineAction.TurnLeft => "لف شمال",
                    LineAction.TurnRight => "لف يمين",
                    _ => "اقف",
                },
            };
            @if.Children.AddRange(Drive(m, leftWheel, rightWheel, LineSpeed));
            forever.Children.Add(@if);
        }
        return Program(forever);
    }

    /// reading back which wheels each case turns on
    public static (bool Left, bool Right) LineCase(
        IReadOnlyList<CodeBlock> program, bool leftHigh, bool rightHigh)
    {
        // Only the first Forever block is searched, and First throws if the program has none.
        foreach (var @if in program.First(b => b.BlockType == CodeBlockType.Forever).Children
                     .Where(b => b.BlockType == CodeBlockType.If))
        {
            // leftHigh true stands for the left pin reading HIGH, which Line uses for a sensor
            // that is off the line.
            var matchesLeft = (@if.ConditionState == PinState.High) == leftHigh;
            var matchesRight = (@if.Condition2State == PinState.High) == rightHigh;
            if (matchesLeft && matchesRight)
            {
                var motors = @if.Children.Where(b => b.BlockType == CodeBlockType.MotorControl).ToList();
                // motors[0] is the left wheel and motors[1] the right, because Drive adds them in
                // that order.
                return (motors[0].MotorDirection != "Stop", motors[1].MotorDirection != "Stop");
            }
        }
        // Reached when no If block covers this pair of readings, for example in a program built by
        // Wall.
        throw new InvalidOperationException("No case matched.");
    }

    /// the ids of every if block that has an else branch
    public static List<string> ElseIds(IEnumerable<CodeBlock> blocks)
    {
        // Depth first: a block's id comes before any ids found inside its then and else branches.
        var ids = new List<string>();
        foreach (var b in blocks)
        {
            if (b.BlockType == CodeBlockType.If && b.ElseChildren.Count > 0) ids.Add(b.Id);
            ids.AddRange(ElseIds(b.Children));
            ids.AddRange(ElseIds(b.ElseChildren));
        }
        return ids;
    }

    private static string CaseAr(int l, int r) => (l, r) switch
    {
        (0, 0) => "الحساسين على الأرض",
        (1, 0) => "الشمال بس على الخط",
        (0, 1) => "اليمين بس على الخط",
        _ => "الاتنين على الخط",
    };

    /// <summary>
    /// Negative values are written with a word in front instead of a minus sign.
    /// </summary>
    private static string Signed(int v) => v < 0 ? $"سالب {-v}" : v.ToString();

    private static IEnumerable<CodeBlock> Drive(MotorPins m, bool leftOn, bool rightOn, int speed) =>
    [
        Motor(m.Ena, m.In1, m.In2, leftOn, speed),
        Motor(m.Enb, m.In3, m.In4, rightOn, speed),
    ];

    /// <summary>
    /// A wheel that is off gets direction "Stop" and speed 0, and LineCase compares against that
    /// same string.
    /// </summary>
    private static CodeBlock Motor(string en, string in1, string in2, bool on, int speed) => new()
    {
        BlockType = CodeBlockType.MotorControl, MotorEnaPin = en, MotorIn1Pin = in1, MotorIn2Pin = in2,
        MotorDirection = on ? "Forward" : "Stop", MotorSpeed = on ? speed : 0,
    };

    /// renumbered along the way
    private static List<CodeBlock> Program(CodeBlock forever)
    {
        // The WhenRun block takes Order 0 and the loop takes Order 1.
        var list = new List<CodeBlock> { new() { BlockType = CodeBlockType.WhenRun }, forever };
        Renumber(list);
        return list;
    }

    private static void Renumber(List<CodeBlock> list)
    {
        // Each Children and ElseChildren list is numbered from 0 on its own, so Order is a
        // position among siblings.
        for (var i = 0; i < list.Count; i++) { list[i].Order = i; Renumber(list[i].Children); Renumber(list[i].ElseChildren); }
    }
}
