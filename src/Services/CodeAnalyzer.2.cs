/*
 * Inspects a tree of visual code blocks, alone or against the components on the canvas, and
 * returns lists of AnalysisIssue records with Arabic title, explanation and fix text plus a
 * severity and category. AnalyzeCode checks each block's own settings and loop timing,
 * AnalyzePinWiring compares the pins that blocks name with wires on the Arduino component, and
 * AnalyzeCompatibility checks that block kinds needing a part have that part's component type on
 * the canvas. Every recursive helper descends a block's Children, then ElseIfBranches, then
 * ElseChildren. No state is kept between calls: each call builds fresh sets and lists, and only
 * AnalyzeCode first runs CodeBlock.ResolveMotorReferences.
 */
using CylaRex.Canvas;
using CylaRex.Canvas.Components;
using CylaRex.Engine;

namespace CylaRex.Services;

/// <summary>
/// Represents a student-facing explanation issue found by the analyzer.
/// </summary>
public class AnalysisIssue
{
    /// <summary>Emoji prefix: ❌ error, ⚠️ warning.</summary>
    public required string Icon { get; init; }

    /// <summary>Short Arabic title for the issue.</summary>
    public required string TitleAr { get; init; }

    /// <summary>Arabic explanation paragraph.</summary>
    public required string ExplanationAr { get; init; }

    /// <summary>Arabic fix suggestion (starts with 💡).</summary>
    public required string FixAr { get; init; }

    /// <summary>
    /// Severity and Category are not marked required, so an initializer that leaves them out gets
    /// each enum's default value. Every issue built in this class sets both of them explicitly.
    /// </summary>
    public IssueSeverity Severity { get; init; }
    /// <summary>
    /// In this class Category takes only two values: Code for problems in a block's own settings,
    /// and Compatibility for mismatches between the blocks and the canvas.
    /// </summary>
    public IssueCategory Category { get; init; }

    /// <summary>
    /// Identifier of the rule this issue was derived from
    /// (e.g. "motor_without_driver"). Null for issues without a rule id.
    /// </summary>
    public string? RuleId { get; init; }

    /// <summary>
    /// Skill id for this issue's category (e.g. "pwm", "motor_driver").
    /// Null when the issue doesn't map to a skill.
    /// </summary>
    public string? SkillId { get; init; }

    /// <summary>
    /// The pin involved, when the issue concerns a specific pin
    /// (e.g. "D13"). Null for other issues.
    /// </summary>
    public string? PinRef { get; init; }
}

/// <summary>
/// Analyzes simulation code (blocks and pin wiring) to find logical issues
/// and returns student-facing explanations in Arabic.
/// Stateless static service.
/// </summary>
public static class CodeAnalyzer
{
    // ─── Code Logic Analysis ─────────────────────────────────────

    /// <summary>
    /// Analyzes the code block tree for common logical issues.
    /// </summary>
    public static List<AnalysisIssue> AnalyzeCode(IList<CodeBlock> blocks)
    {
        // Resolve motor references on the blocks before any analysis runs.
        CodeBlock.ResolveMotorReferences(blocks);

        // The resolve call above runs before the empty check, so it is made even for an empty
        // list. A new list is built for each call and handed back to the caller.
        var issues = new List<AnalysisIssue>();

        // An empty top-level list yields exactly one Error issue and returns early, so no other
        // check runs.
        if (blocks.Count == 0)
        {
            issues.Add(new AnalysisIssue
            {
                Icon = "❌",
                TitleAr = "الكود فارغ — لا توجد بلوكات",
                ExplanationAr = "لم تضف أي بلوكات كود بعد. الكود الفارغ لن يفعل شيئاً عند الضغط على RUN.",
                FixAr = "💡 اضغط على زر + في لوحة الكود لإضافة بلوكات",
                Severity = IssueSeverity.Error,
                Category = IssueCategory.Code
            });
            return issues;
        }

        // Function names are gathered from the whole tree before any block is checked, so a
        // CallFunction placed above its DefineFunction still resolves. For example, a call to
        // "blink" at the top and a DefineFunction "blink" inside a Forever produce no issue.
        // Matching is ordinal, so "Blink" and "blink" are different names.
        var functionNames = new HashSet<string>(StringComparer.Ordinal);
        CollectFunctionNames(blocks, functionNames);

        // Variable names are gathered the same way, from SetVariable blocks only, and passed into
        // the walk alongside the function names.
        var variableNames = new HashSet<string>(StringComparer.Ordinal);
        CollectVariableNames(blocks, variableNames);

        // WalkBlocks appends into the one shared issues list depth first. Issues therefore come
        // out in tree order, with a block's own issues ahead of those of its nested blocks.
        WalkBlocks(blocks, issues, functionNames, variableNames);

        return issues;
    }

    // ─── Pin Wiring vs. Code Analysis ───────────────────────────

    /// <summary>
    /// Checks whether the pins referenced by the code blocks are
    /// actually wired up on the simulation board. If code says
    /// <c>BlockType.DigitalWrite</c> on D13 but nothing is connected
    /// to D13, I return a ⚠️ issue explaining the gap.
    /// </summary>
    public static List<AnalysisIssue> AnalyzePinWiring(
        IList<CodeBlock> blocks,
        IReadOnlyList<CanvasComponent> canvasComponents)
    {
        // Unlike AnalyzeCode, an empty block list gives no issues here; the empty-code error comes
        // only from AnalyzeCode.
        var issues = new List<AnalysisIssue>();

        if (blocks.Count == 0)
            return issues;

        // Only the first ArduinoComponent on the canvas is examined. With no board at all, the
        // method returns an empty list instead of flagging every pin.
        var arduino = canvasComponents.OfType<ArduinoComponent>().FirstOrDefault();
        if (arduino is null)
            return issues;

        // Collect all wired pins on the Arduino board
        var wiredPins = new Dictionary<string, bool>(StringComparer.Ordinal);
        // A pin name can occur more than once on the board, so the dictionary ends up holding a
        // logical OR of the wiring of all pins that share a name.
        foreach (var pin in arduino.Pins)
        {
            // A pin counts as wired when its model pin has at least one connection, whatever that
            // connection leads to.
            bool hasWire = pin.ModelPin.Connections.Any();
            // An entry is written when its name is first seen, or raised from false to true; a
            // true entry is never lowered. Example: two pins named "GND", the first unwired and
            // the second wired, give false and then true. In the reverse order the second pin is
            // skipped, because the stored value is already true.
            if (!wiredPins.TryGetValue(pin.PinName, out bool existing) || (!existing && hasWire))
            {
                wiredPins[pin.PinName] = hasWire;
            }
        }

        // Collect pin names referenced in code blocks
        var referencedPins = new HashSet<string>(StringComparer.Ordinal);
        // This is the same collector that CollectGamepadPins filters. Duplicates across blocks
        // collapse, so each distinct pin name is checked once.
        CollectReferencedPins(blocks, referencedPins);

        // Check each referenced pin against actual wiring
        foreach (string pinName in referencedPins)
        {
            // Skip power pins -- they're typically pre-wired
            if (pinName is "5V" or "3.3V" or "AREF" or "GND" or "VIN" or "RST" or "IOREF")
                continue;

            // Skip software game-controller input pins (GP_*); they have no
            // physical board connection.
            if (pinName.StartsWith("GP_", StringComparison.Ordinal))
                continue;

            // Skip virtual VAR: pins — these are in-code variables, not physical board pins.
            if (pinName.StartsWith("VAR:", StringComparison.Ordinal))
                continue;

            // Skip the SERIAL and ULTRASONIC sentinel pins.
            if (pinName == "SERIAL" || pinName == "ULTRASONIC")
                continue;

            // Names accepted by SimulationEngine.IsUsPin are also left out of the wiring check,
            // along with the fixed names and prefixes above.
            if (SimulationEngine.IsUsPin(pinName))
                continue;

            // A pin is reported in two cases: when the board's pin list has no entry with that
            // name, and when it has one that is unwired. A block naming a pin the board does not
            // have therefore gets this warning too.
            if (!wiredPins.TryGetValue(pinName, out bool isWired) || !isWired)
            {
                // One Warning is produced per distinct unwired pin name, in the set's enumeration
                // order. The pin name goes into the title, explanation and fix text, but PinRef is
                // left null.
                issues.Add(new AnalysisIssue
                {
                    Icon = "⚠️",
                    TitleAr = $"الكود يستخدم {pinName} لكنه غير موصول!",
                    ExplanationAr = $"أحد البلوكات يشير للدبوس {pinName} على الأردوينو، لكن لا يوجد سلك موصول على هذا الدبوس في الدائرة. الكود سيعمل بدون أي تأثير حقيقي.",
                    FixAr = $"💡 وصّل سلكاً من دبوس {pinName} للمكوّن المقصود",
                    Severity = IssueSeverity.Warning,
                    Category = IssueCategory.Compatibility
                });
            }
        }

        return issues;
    }

    // ─── Compatibility Analysis ─────────────────────────────────

    /// <summary>
    /// Checks if the code blocks require components that are NOT on the canvas.
    /// For example: MotorControl block but no L298N driver on the board.
    /// </summary>
    public static List<AnalysisIssue> AnalyzeCompatibility(
        IList<CodeBlock> blocks,
        IReadOnlyList<CanvasComponent> canvasComponents)
    {
        var issues = new List<AnalysisIssue>();

        // This is the same early return on an empty block list as in AnalyzePinWiring, so no
        // component types are gathered when there are no blocks.
        if (blocks.Count == 0)
            return issues;

        // Types are compared by exact runtime type through the HashSet. A component whose type
        // derives from one of the required types does not count as that type in the checks below.
        var componentTypes = canvasComponents
            .Select(c => c.GetType())
            .ToHashSet();

        // Each flag searches the whole tree, branches included, and stops at the first match. One
        // matching block anywhere is enough, and each block kind yields at most one issue however
        // many such blocks exist.
        bool hasMotorBlock = HasBlockType(blocks, CodeBlockType.MotorControl);
        bool hasUltrasonicBlock = HasBlockType(blocks, CodeBlockType.UltrasonicRead);
        bool hasServoBlock = HasBlockType(blocks, CodeBlockType.ServoWrite);
        bool hasRgbBlock = HasBlockType(blocks, CodeBlockType.RgbWrite);

        // Motor and ultrasonic mismatches are Errors, while the servo and RGB mismatches below are
        // Warnings. Throughout the class the "❌" icon goes with Error and "⚠️" with Warning.
        if (hasMotorBlock && !componentTypes.Contains(typeof(L298DriverComponent)))
        {
            issues.Add(new AnalysisIssue
            {
                Icon = "❌",
                TitleAr = "كود التحكم في المحرك بدون درايفر L298N",
                ExplanationAr = "الكود يحتوي على بلوك MotorControl للتحكم في محرك، لكن لا يوجد درايفر L298N في الدائرة. الأردوينو وحده لا يستطيع تشغيل محرك DC — يحتاج وسيطاً (درايفر) لتضخيم التيار.",
                FixAr = "💡 أضف مكوّن L298N Driver للدائرة ووصّله بالأردوينو والمحرك",
                Severity = IssueSeverity.Error,
                Category = IssueCategory.Compatibility,
                RuleId = "motor_without_driver",
                SkillId = "motor_driver"
            });
        }

        // This rule sets neither RuleId nor SkillId, so both stay null on the issue it produces.
        if (hasUltrasonicBlock && !componentTypes.Contains(typeof(UltrasonicComponent)))
        {
            issues.Add(new AnalysisIssue
            {
                Icon = "❌",
                TitleAr = "كود قراءة المسافة بدون مستشعر صوتي",
                ExplanationAr = "الكود يحتوي على بلوك UltrasonicRead لقياس المسافة، لكن لا يوجد مستشعر HC-SR04 في الدائرة. بدون المستشعر، الكود لن يستطيع قراءة أي قيمة مسافة وسيعطي نتائج خاطئة.",
                FixAr = "💡 أضف مستشعر Ultrasonic للدائرة ووصّل TRIG وECHO بالدبابيس الصحيحة",
                Severity = IssueSeverity.Error,
                Category = IssueCategory.Compatibility
            });
        }

        if (hasServoBlock && !componentTypes.Contains(typeof(ServoComponent)))
        {
            issues.Add(new AnalysisIssue
            {
                Icon = "⚠️",
                TitleAr = "كود تحريك سيرفو بدون موتور سيرفو",
                ExplanationAr = "الكود يحتوي على بلوك ServoWrite لتحريك سيرفو، لكن لا يوجد موتور سيرفو في الدائرة. الكود لن يؤثر على أي مكوّن.",
                FixAr = "💡 أضف موتور Servo للدائرة وصّله بدبوس PWM",
                Severity = IssueSeverity.Warning,
                Category = IssueCategory.Compatibility,
                RuleId = "servo_without_component",
                SkillId = "servo"
            });
        }

        // The RGB rule uses the "pwm" skill id, the same one used by the AnalogWrite and map pin
        // errors.
        if (hasRgbBlock && !componentTypes.Contains(typeof(RgbLedComponent)))
        {
            issues.Add(new AnalysisIssue
            {
                Icon = "⚠️",
                TitleAr = "كود تحكم RGB بدون LED ملوّن",
                ExplanationAr = "الكود يحتوي على بلوك RgbWrite للتحكم في ألوان LED، لكن لا يوجد مكوّن RGB LED في الدائرة.",
                FixAr = "💡 أضف مكوّن RGB LED للدائرة",
                Severity = IssueSeverity.Warning,
                Category = IssueCategory.Compatibility,
                RuleId = "rgb_without_component",
                SkillId = "pwm"
            });
        }

        return issues;
    }

    // ─── Recursive Block Walker ─────────────────────────────────

    private static void WalkBlocks(IList<CodeBlock> blocks, List<AnalysisIssue> issues, HashSet<string> definedFunctions, HashSet<string> definedVariables)
    {
        // Each list is visited in order, and the method calls itself for the three nested lists.
        // Recursion depth therefore equals the nesting depth of the block tree.
        foreach (var block in blocks)
        {
            // The settings check runs for every block, including else-if branch blocks, which are
            // walked as ordinary blocks in their branch list.
            CheckBlock(block, issues, definedFunctions, definedVariables);

            // Check for missing delay in Forever loops
            if (block.BlockType == CodeBlockType.Forever && !HasDelay(block.Children))
            {
                // HasDelay searches the whole loop body, so a Delay inside a nested If, an else
                // branch or even an inner loop satisfies the outer loop. For example, Forever { If
                // { Delay } } gives no warning, while Forever { DigitalWrite } gives one.
                issues.Add(new AnalysisIssue
                {
                    Icon = "⚠️",
                    TitleAr = "حلقة Forever بدون Delay",
                    ExplanationAr = "حلقة Forever تعمل بلا توقف. بدون بلوك Delay بداخلها، المعالج يدور بأقصى سرعة ولا يعطي فرصة لأي عملية أخرى، مما قد يبطئ المحاكاة.",
                    FixAr = "💡 أضف بلوك Delay (ولو 10ms) داخل حلقة Forever",
                    Severity = IssueSeverity.Warning,
                    Category = IssueCategory.Code,
                    RuleId = "forever_without_delay",
                    SkillId = "timing"
                });
            }

            // Check while loops without delay (potential freeze)
            if (block.BlockType == CodeBlockType.While && !HasDelay(block.Children))
            {
                // A While block can get this timing warning and also the empty-comparison-variable
                // error from CheckBlock, because the two checks run independently.
                issues.Add(new AnalysisIssue
                {
                    Icon = "⚠️",
                    TitleAr = "حلقة While بدون Delay — خطر تجميد!",
                    ExplanationAr = "حلقة While بدون Delay قد تتحول لحلقة لانهائية إذا لم يتغير الشرط. الأردوينو الحقيقي سيعلق والمحاكاة ستبطئ.",
                    FixAr = "💡 أضف بلوك Delay داخل حلقة While",
                    Severity = IssueSeverity.Warning,
                    Category = IssueCategory.Code,
                    RuleId = "while_without_delay",
                    SkillId = "timing"
                });
            }

            // Recurse into children
            if (block.Children.Count > 0)
                WalkBlocks(block.Children, issues, definedFunctions, definedVariables);

            // ElseIfBranches and ElseChildren are walked after Children, in the same order every
            // other recursive helper here uses.
            if (block.ElseIfBranches.Count > 0)
                WalkBlocks(block.ElseIfBranches, issues, definedFunctions, definedVariables);

            if (block.ElseChildren.Count > 0)
                WalkBlocks(block.ElseChildren, issues, definedFunctions, definedVariables);
        }
    }

    /// <summary>
    /// Returns true on the first Delay found at any depth of the given lists, checking each block
    /// before its Children, ElseIfBranches and ElseChildren. An empty list returns false.
    /// </summary>
    private static bool HasDelay(IList<CodeBlock> blocks)
    {
        foreach (var b in blocks)
        {
            if (b.BlockType == CodeBlockType.Delay)
                return true;

            if (b.Children.Count > 0 && HasDelay(b.Children))
                return true;

            if (b.ElseIfBranches.Count > 0 && HasDelay(b.ElseIfBranches))
                return true;

            if (b.ElseChildren.Count > 0 && HasDelay(b.ElseChildren))
                return true;
        }
        return false;
    }

    // ─── Single Block Check ─────────────────────────────────────

    private static void CheckBlock(
        CodeBlock block,
        List<AnalysisIssue> issues,
        HashSet<string> definedFunctions,
        HashSet<string> definedVariables)
    {
        // Block types without a case leave the switch with no issue, and each case adds at most
        // one issue per block.
        switch (block.BlockType)
        {
            // ── No pin selected (digital pin ops) ────────────────
            case CodeBlockType.DigitalWrite:
            case CodeBlockType.DigitalRead:
            case CodeBlockType.PinMode:
                // IsNullOrWhiteSpace treats null, "" and "   " alike as no pin chosen. The block
                // type enters the message through the enum's name.
                if (string.IsNullOrWhiteSpace(block.SelectedPin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "⚠️",
                        TitleAr = $"بلوك {block.BlockType} بدون تحديد دبوس",
                        ExplanationAr = $"بلوك {block.BlockType} لم يُحدَّد له دبوس. الأردوينو لن يعرف أي دبوس يستخدم.",
                        FixAr = "💡 افتح البلوك واختر الدبوس المناسب",
                        Severity = IssueSeverity.Warning,
                        Category = IssueCategory.Code
                    });
                }
                break;

            // ── AnalogWrite on non-PWM pin ──────────────────────
            case CodeBlockType.AnalogWrite:
                // This is an Error only when a pin is chosen and ArduinoUno.PwmPinNames does not
                // contain it. The blank case is handled separately below as a Warning, so one
                // block never gets both issues.
                if (!string.IsNullOrWhiteSpace(block.SelectedPin)
                    && !CylaRex.Models.Components.ArduinoUno.PwmPinNames.Contains(block.SelectedPin))
                {
                    // PinRef carries the offending pin for consumers. For example, SelectedPin
                    // "D7" yields this error whenever the PWM set does not contain "D7".
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = $"AnalogWrite على دبوس غير PWM ({block.SelectedPin})",
                        ExplanationAr = $"بلوك AnalogWrite يكتب قيمة متدرّجة (PWM) على الدبوس {block.SelectedPin}، لكنه ليس دبوس PWM. الإخراج المتدرّج (مثل تعتيم LED) يعمل فقط على دبابيس PWM: D3, D5, D6, D9, D10, D11 (المعلَّمة بـ ~).",
                        FixAr = "💡 وصّل المكوّن على دبوس PWM (مثل D9) وغيّر الدبوس في البلوك",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code,
                        RuleId = "pwm_pin_not_pwm",
                        SkillId = "pwm",
                        PinRef = block.SelectedPin
                    });
                }
                else if (string.IsNullOrWhiteSpace(block.SelectedPin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "⚠️",
                        TitleAr = "بلوك AnalogWrite بدون تحديد دبوس",
                        ExplanationAr = "بلوك AnalogWrite يحتاج دبوس PWM (مثل D3, D5, D6, D9, D10, D11). لم يُحدَّد أي دبوس.",
                        FixAr = "💡 اختر دبوس PWM من قائمة الدبابيس في البلوك",
                        Severity = IssueSeverity.Warning,
                        Category = IssueCategory.Code
                    });
                }
                break;

            // ── map(val, low, high) output not on PWM ───────────
            case CodeBlockType.MapValue:
                // The PWM test applies only to target names starting with an uppercase "D". An
                // empty target, or one such as "A0", passes with no issue; a "D" name missing from
                // the PWM set is flagged.
                if (!string.IsNullOrWhiteSpace(block.MapTargetPin)
                    && block.MapTargetPin.StartsWith("D", StringComparison.Ordinal)
                    && !CylaRex.Models.Components.ArduinoUno.PwmPinNames.Contains(block.MapTargetPin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = $"مخرج map على دبوس غير PWM ({block.MapTargetPin})",
                        ExplanationAr = $"بلوك map يُخرِج قيمة متدرّجة (PWM) على الدبوس {block.MapTargetPin}، لكنه ليس دبوس PWM. التدرّج (مثل تعتيم LED حسب البوتانشومتر) يحتاج دبوس PWM: D3, D5, D6, D9, D10, D11.",
                        FixAr = "💡 وصّل الـ LED على دبوس PWM (مثل D9) واجعل مخرج map على نفس الدبوس",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code,
                        RuleId = "map_target_not_pwm",
                        SkillId = "pwm",
                        PinRef = block.MapTargetPin
                    });
                }
                break;

            // ── MotorControl without all 3 pins ──────────────────
            case CodeBlockType.MotorControl:
                // A single Error covers any combination of missing pins. For example, with ENA set
                // but IN1 empty, the block still gets exactly this one issue.
                if (string.IsNullOrWhiteSpace(block.MotorEnaPin)
                    || string.IsNullOrWhiteSpace(block.MotorIn1Pin)
                    || string.IsNullOrWhiteSpace(block.MotorIn2Pin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = "بلوك التحكم في المحرك بدون دبابيس",
                        ExplanationAr = "بلوك MotorControl يحتاج ثلاثة دبابيس: ENA (سرعة PWM) + IN1 + IN2 (اتجاه الدوران). دبابيس ناقصة تعني أن الكود لن يتحكم في المحرك.",
                        FixAr = "💡 افتح البلوك وحدد دبابيس ENA وIN1 وIN2",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code
                    });
                }
                break;

            // ── UltrasonicRead without TRIG/ECHO ────────────────
            case CodeBlockType.UltrasonicRead:
                // Either blank pin is enough to raise the Error; only a block with both TRIG and
                // ECHO chosen passes.
                if (string.IsNullOrWhiteSpace(block.UltrasonicTrigPin)
                    || string.IsNullOrWhiteSpace(block.UltrasonicEchoPin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = "بلوك UltrasonicRead بدون دبابيس TRIG/ECHO",
                        ExplanationAr = "المستشعر الصوتي يحتاج دبوسين: TRIG لإرسال الموجة + ECHO لاستقبالها. بدون تحديدهما، المستشعر لن يعمل ولن يقرأ أي مسافة.",
                        FixAr = "💡 حدد دبوس TRIG ودبوس ECHO في البلوك",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code
                    });
                }
                break;

            // ── ServoWrite without pin ──────────────────────────
            case CodeBlockType.ServoWrite:
                // Only the presence of a pin is tested here; unlike AnalogWrite, the servo pin is
                // not looked up in the PWM set.
                if (string.IsNullOrWhiteSpace(block.ServoPin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = "بلوك ServoWrite بدون تحديد دبوس",
                        ExplanationAr = "بلوك ServoWrite يحتاج دبوس PWM لإرسال إشارة التحكم للسيرفو. بدون الدبوس، السيرفو لن يتحرك.",
                        FixAr = "💡 اختر دبوس PWM (D3, D5, D6, D9, D10, D11) في البلوك",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code
                    });
                }
                break;

            // ── RgbWrite without all 3 color pins ───────────────
            case CodeBlockType.RgbWrite:
                // This is raised once, as a Warning, when any of the three colour pins is blank.
                if (string.IsNullOrWhiteSpace(block.RgbRedPin)
                    || string.IsNullOrWhiteSpace(block.RgbGreenPin)
                    || string.IsNullOrWhiteSpace(block.RgbBluePin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "⚠️",
                        TitleAr = "بلوك RgbWrite بدون دبابيس ألوان",
                        ExplanationAr = "بلوك RgbWrite يحتاج ثلاثة دبابيس PWM: واحد للأحمر وواحد للأخضر وواحد للأزرق. الدبابيس الناقصة تعني أن اللون الناقص لن يعمل.",
                        FixAr = "💡 حدد دبابيس الأحمر والأخضر والأزرق في البلوك",
                        Severity = IssueSeverity.Warning,
                        Category = IssueCategory.Code
                    });
                }
                break;

            // ── CallFunction referencing non-existent function ──
            case CodeBlockType.CallFunction:
                // A blank function name gives no issue here. Only a non-blank name missing from
                // the collected set is an Error, for example a call to "blinkk" when only "blink"
                // is defined.
                if (!string.IsNullOrWhiteSpace(block.FunctionName)
                    && !definedFunctions.Contains(block.FunctionName))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = $"استدعاء دالة غير معرّفة: \"{block.FunctionName}\"",
                        ExplanationAr = $"البلوك يستدعي دالة اسمها \"{block.FunctionName}\" لكن لا يوجد بلوك DefineFunction بهذا الاسم. في البرمجة، يجب تعريف الدالة قبل أو بعد استدعائها — لكنها يجب أن تُعرَّف.",
                        FixAr = $"💡 أضف بلوك DefineFunction باسم \"{block.FunctionName}\" وضع فيه الكود المطلوب",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code
                    });
                }
                break;

            // ── DefineFunction with empty name ──────────────────
            case CodeBlockType.DefineFunction:
                // The default name "myFunc" is treated like a blank name. A definition still named
                // "myFunc" is collected by CollectFunctionNames, so a call to "myFunc" resolves
                // while the definition itself gets this Warning.
                if (string.IsNullOrWhiteSpace(block.FunctionName) || block.FunctionName == "myFunc")
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "⚠️",
                        TitleAr = "تعريف دالة بدون اسم مخصص",
                        ExplanationAr = "بلوك DefineFunction لا يزال بالاسم الافتراضي \"myFunc\". يُنصح بإعطاء الدالة اسماً يصف ما تفعله لتسهيل قراءة الكود.",
                        FixAr = "💡 اضغط على البلوك وغيّر اسم الدالة لاسم وصفي",
                        Severity = IssueSeverity.Warning,
                        Category = IssueCategory.Code
                    });
                }
                break;

            // ── SetVariable/ChangeVariable with empty or default variable ──
            case CodeBlockType.SetVariable:
            case CodeBlockType.ChangeVariable:
                // ChangeVariable shares this check, so a ChangeVariable still named "myVar" gets
                // the same Warning. String == is ordinal, so "MyVar" passes.
                if (string.IsNullOrWhiteSpace(block.VariableName) || block.VariableName == "myVar")
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "⚠️",
                        TitleAr = $"بلوك {block.BlockType} بدون اسم متغير مخصص",
                        ExplanationAr = "المتغير لا يزال باسم \"myVar\" الافتراضي. استخدام أسماء وصفية للمتغيرات يجعل الكود أسهل للفهم والتصحيح.",
                        FixAr = "💡 غيّر اسم المتغير لشيء يصف محتواه مثل \"speed\" أو \"distance\"",
                        Severity = IssueSeverity.Warning,
                        Category = IssueCategory.Code
                    });
                }
                break;

            // ── If/While with variable mode but empty variable name ──
            case CodeBlockType.If:
            case CodeBlockType.While:
                // This applies only when the block is set to compare against a variable, and only
                // blankness of the variable name is tested.
                if (block.UseVariableForValue
                    && string.IsNullOrWhiteSpace(block.ValueVariableName))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = $"بلوك {block.BlockType}: متغير مقارنة فارغ",
                        ExplanationAr = "البلوك مضبوط على استخدام متغير للمقارنة، لكن اسم المتغير فارغ. الكود لن يعمل لأنه لا يعرف أي متغير يقارن.",
                        FixAr = "💡 اختر اسم المتغير المراد مقارنته في البلوك",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code
                    });
                }
                break;
        }
    }

    // ─── Function name collector ────────────────────────────────

    private static void CollectFunctionNames(IList<CodeBlock> blocks, HashSet<string> names)
    {
        // Names come from DefineFunction blocks at any depth, so a definition nested inside a loop
        // or branch still counts as defined. Duplicate definitions collapse into one entry in the
        // set.
        foreach (var block in blocks)
        {
            if (block.BlockType == CodeBlockType.DefineFunction
                && !string.IsNullOrWhiteSpace(block.FunctionName))
            {
                names.Add(block.FunctionName);
            }

            if (block.Children.Count > 0)
                CollectFunctionNames(block.Children, names);

            if (block.ElseIfBranches.Count > 0)
                CollectFunctionNames(block.ElseIfBranches, names);

            if (block.ElseChildren.Count > 0)
                CollectFunctionNames(block.ElseChildren, names);
        }
    }

    // ─── Variable name collector ────────────────────────────────

    private static void CollectVariableNames(IList<CodeBlock> blocks, HashSet<string> names)
    {
        foreach (var block in blocks)
        {
            // Only SetVariable contributes a name; a ChangeVariable whose name is never set adds
            // nothing.
            if (block.BlockType == CodeBlockType.SetVariable
                && !string.IsNullOrWhiteSpace(block.VariableName))
            {
                names.Add(block.VariableName);
            }

            if (block.Children.Count > 0)
                CollectVariableNames(block.Children, names);

            if (block.ElseIfBranches.Count > 0)
                CollectVariableNames(block.ElseIfBranches, names);

            if (block.ElseChildren.Count > 0)
                CollectVariableNames(block.ElseChildren, names);
        }
    }

    // ─── Gamepad Pin Collector ──────────────────────────────────

    /// <summary>
    /// Collects software game-controller input pins ("GP_*") referenced by code blocks
    /// (pin components, If/While conditions, SetVariable).
    /// </summary>
    public static HashSet<string> CollectGamepadPins(IList<CodeBlock> blocks)
    {
        // The set is built with the same collector as the wiring check and then filtered. GP_ pins
        // are therefore found in every field that collector reads, not only the places named in
        // the summary.
        var pins = new HashSet<string>(StringComparer.Ordinal);
        CollectReferencedPins(blocks, pins);
        // The prefix test is ordinal and case-sensitive: "GP_A" is kept, while "gp_a" and "GPA"
        // are dropped.
        pins.RemoveWhere(p => !p.StartsWith("GP_", StringComparison.Ordinal));
        return pins;
    }

    // ─── Pin Collector Helper ───────────────────────────────────

    private static void CollectReferencedPins(IList<CodeBlock> blocks, HashSet<string> pins)
    {
        // Adds every non-blank pin a block names. SelectedPin is read for any block type; the
        // other fields are read only for the block types that use them.
        foreach (var block in blocks)
        {
            if (!string.IsNullOrWhiteSpace(block.SelectedPin))
                pins.Add(block.SelectedPin);

            if (block.BlockType is CodeBlockType.If or CodeBlockType.While)
            {
                // ConditionPin is taken from If and While blocks whatever logic operator is set.
                if (!string.IsNullOrWhiteSpace(block.ConditionPin))
                    pins.Add(block.ConditionPin);
                // The second condition's pin counts only while a logic operator joins it. With
                // LogicOp None, a Condition2Pin left on the block is ignored.
                if (block.LogicOp != LogicOperator.None && !string.IsNullOrWhiteSpace(block.Condition2Pin))
                    pins.Add(block.Condition2Pin);

                // Chained extra terms (3+ conditions) collect their pins too.
                foreach (var t in ConditionTerm.Active(block.LogicOp, block.Condition2Pin, block.ExtraConditions))
                {
                    // Pins of the terms that ConditionTerm.Active returns are added as well. The
                    // set ignores repeats, so a pin already added above is not counted twice.
                    if (!string.IsNullOrWhiteSpace(t.Pin)) pins.Add(t.Pin);
                }
            }

            // MotorControl references three pins (ENA/IN1/IN2)
            if (block.BlockType == CodeBlockType.MotorControl)
            {
                // All three motor pins are collected, so each one is checked for wiring separately
                // and can raise its own warning.
                if (!string.IsNullOrWhiteSpace(block.MotorEnaPin)) pins.Add(block.MotorEnaPin);
                if (!string.IsNullOrWhiteSpace(block.MotorIn1Pin)) pins.Add(block.MotorIn1Pin);
                if (!string.IsNullOrWhiteSpace(block.MotorIn2Pin)) pins.Add(block.MotorIn2Pin);
            }

            // UltrasonicRead references TRIG + ECHO
            if (block.BlockType == CodeBlockType.UltrasonicRead)
            {
                if (!string.IsNullOrWhiteSpace(block.UltrasonicTrigPin)) pins.Add(block.UltrasonicTrigPin);
                if (!string.IsNullOrWhiteSpace(block.UltrasonicEchoPin)) pins.Add(block.UltrasonicEchoPin);
            }

            // ServoWrite references its PWM pin
            if (block.BlockType == CodeBlockType.ServoWrite && !string.IsNullOrWhiteSpace(block.ServoPin))
                pins.Add(block.ServoPin);

            // RgbWrite references R + G + B
            if (block.BlockType == CodeBlockType.RgbWrite)
            {
                if (!string.IsNullOrWhiteSpace(block.RgbRedPin)) pins.Add(block.RgbRedPin);
                if (!string.IsNullOrWhiteSpace(block.RgbGreenPin)) pins.Add(block.RgbGreenPin);
                if (!string.IsNullOrWhiteSpace(block.RgbBluePin)) pins.Add(block.RgbBluePin);
            }

            // MapValue references source (analog) + target (PWM) pins
            if (block.BlockType == CodeBlockType.MapValue)
            {
                // Both map pins are collected, including a target that is not a D pin. Names
                // starting with VAR: are later skipped by the wiring check.
                if (!string.IsNullOrWhiteSpace(block.MapSourcePin)) pins.Add(block.MapSourcePin);
                if (!string.IsNullOrWhiteSpace(block.MapTargetPin)) pins.Add(block.MapTargetPin);
            }

            // SetVariable with VariableFromPin references its source pin
            if (block.BlockType == CodeBlockType.SetVariable
                && block.VariableFromPin
                && !string.IsNullOrWhiteSpace(block.VariableSourcePin))
            {
                // The source pin counts only when the variable is set to read from a pin;
                // otherwise a VariableSourcePin left on the block is ignored.
                pins.Add(block.VariableSourcePin);
            }

            // The nested lists are walked as well, so pins used inside loops and branches are also
            // checked for wiring.
            if (block.Children.Count > 0)
                CollectReferencedPins(block.Children, pins);

            if (block.ElseIfBranches.Count > 0)
                CollectReferencedPins(block.ElseIfBranches, pins);

            if (block.ElseChildren.Count > 0)
                CollectReferencedPins(block.ElseChildren, pins);
        }
    }

    // ─── Utility ────────────────────────────────────────────────

    /// <summary>
    /// Recursively checks if any block in the tree matches the given type.
    /// </summary>
    private static bool HasBlockType(IList<CodeBlock> blocks, CodeBlockType type)
    {
        // A depth-first search that returns as soon as any block matches, checking each block
        // before its nested lists. An empty tree gives false.
        foreach (var block in blocks)
        {
            if (block.BlockType == type)
                return true;

            if (block.Children.Count > 0 && HasBlockType(block.Children, type))
                return true;

            if (block.ElseIfBranches.Count > 0 && HasBlockType(block.ElseIfBranches, type))
                return true;

            if (block.ElseChildren.Count > 0 && HasBlockType(block.ElseChildren, type))
                return true;
        }

        return false;
    }
}
