/*
 * Runs pre-flight checks on a learner's block program and circuit, and returns the problems as
 * AnalysisIssue lists with Arabic text. AnalyzeCode first stores the board in a thread-static
 * field, which the PWM rules read. It then walks the block tree once for per-block and loop
 * checks, and runs whole-tree WiFi and LED-matrix checks after that. AnalyzePinWiring compares the
 * pins the blocks reference with the Arduino pins that have wires. AnalyzeCompatibility compares
 * the block types in use with the component types on the canvas. Every walk goes into Children,
 * ElseIfBranches and ElseChildren, so nesting never hides a block.
 */
using System.Linq;
using CylaRex.Canvas;
using CylaRex.Canvas.Components;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Services;

/// <summary>
/// Static analyzer that inspects a simulation's code blocks + canvas components
/// and emits human-readable <see cref="AnalysisIssue"/> diagnostics in plain Arabic,
/// always pairing the "problem" with an actionable fix.
///
/// Checks:
/// - Empty code
/// - Forever / While loops with no Delay inside
/// - Pin blocks (DigitalWrite, DigitalRead, PinMode, AnalogWrite, motor, ultrasonic, servo, RGB) without pins
/// - AnalogWrite and map outputs on non-PWM pins
/// - Calls to undefined functions, default function and variable names
/// - If/While conditions with empty variable names
/// - Pins used by code but not wired, and code blocks whose hardware is missing from the circuit
/// - WiFi control-page and LED-matrix setup blocks
/// </summary>
public static class CodeAnalyzer
{
    // Board-aware PWM lists, so the PWM rules don't fire on the board's real PWM pins.
    [ThreadStatic] private static BoardKind _board;
    /// <summary>
    /// Recomputed on every read from whatever _board holds, so it only matches the analysed board
    /// after AnalyzeCode has stored it on the current thread.
    /// </summary>
    private static string[] Pwm => ArduinoUno.PwmPinsFor(_board);
    /// <summary>
    /// Text used inside messages, not for membership tests. Mega and ESP32 get fixed wording, and
    /// every other board falls back to joining ArduinoUno.PwmPinNames.
    /// </summary>
    private static string PwmList => _board == BoardKind.Mega ? "D2…D13, D44, D45, D46"
        : _board == BoardKind.Esp32 ? "أي طرف خرج (كل الأطراف ماعدا 34 و35 و36 و39)"
        : string.Join(", ", ArduinoUno.PwmPinNames);

    /// <summary>"بلوكات اللوحة": فتح صفحة التحكّم (WiFi) م محتاج لوحة ESP32
    /// والشبكة الي بيعملها بلوك WiFi network مرة لكل كود.</summary>
    private static void CheckWifiPage(IList<CodeBlock> blocks, List<AnalysisIssue> issues)
    {
        // Materialised once because the flattened tree is searched twice below (Any, then
        // FirstOrDefault), and Flatten is a lazy recursive enumeration that would otherwise be
        // re-walked.
        var all = Flatten(blocks).ToList();
        // Only the control-page block types trigger the check; a program with a WifiStart
        // block but no control-page block gets no WiFi issues at all.
        if (!all.Any(b => b.BlockType is CodeBlockType.WebControl or CodeBlockType.WebShow))
            return;

        // This error does not return early, so a non-ESP32 program can also receive the
        // missing-network or short-password warning below.
        if (_board != BoardKind.Esp32)
            issues.Add(new AnalysisIssue
            {
                Icon = "❌",
                TitleAr = "بلوكات الواي فاي محتاجة ESP32",
                ExplanationAr = "الأونو والنانو والميجا مفيهمش واي فاي. صفحة التحكّم بتشتغل على لوحة ESP32 بس.",
                FixAr = "💡 بدّل لوحة الدايرة لـ ESP32 من قايمة المتحكّمات",
                Severity = IssueSeverity.Error,
                Category = IssueCategory.Code,
            });

        // Only the first WifiStart found is examined, in parent-before-child order, so a second
        // WiFi block's password is never checked.
        var wifi = all.FirstOrDefault(b => b.BlockType == CodeBlockType.WifiStart);
        if (wifi == null)
        {
            // The early return after this warning skips the password check, because there is no
            // block whose password could be read.
            issues.Add(new AnalysisIssue
            {
                Icon = "⚠️",
                TitleAr = "مفيش بلوك «WiFi network»",
                ExplanationAr = "الأزرار والقيم بتظهر في صفحة على الموبايل — والصفحة دي محتاجة الشبكة اللي بيعملها بلوك WiFi network الأول.",
                FixAr = "💡 حط بلوك WiFi network فوق خالص قبل forever",
                Severity = IssueSeverity.Warning,
                Category = IssueCategory.Code,
            });
            return;
        }
        var pwdLen = wifi.WifiPassword.Length;
        // An empty password is accepted as a deliberate open network, so only lengths 1 to 7 warn;
        // for example "abc" gives pwdLen 3 and adds the warning, while "" or "abcdefgh" adds
        // nothing.
        if (pwdLen > 0 && pwdLen < 8)
            issues.Add(new AnalysisIssue
            {
                Icon = "⚠️",
                TitleAr = "باسورد الواي فاي قصير",
                ExplanationAr = "ESP32 بيرفض باسورد أقل من ٨ حروف — والشبكة هتشتغل مفتوحة من غير باسورد.",
                FixAr = "💡 اكتب باسورد ٨ حروف أو أكتر، أو سيبه فاضي لو عايزها مفتوحة",
                Severity = IssueSeverity.Warning,
                Category = IssueCategory.Code,
            });
    }

    /// <summary>"بلوكات اللوحة": كود مصفوفة الليدات لازم يحدّد الأطراف
    /// (matrix pins) — إلا المحاكي بيفتكره بالأطراف الافتراضية فاللوحة الحقيقية
    /// هتنوّر غلط لو الوصلات مش كده.</summary>
    private static void CheckMatrixPins(IList<CodeBlock> blocks, List<AnalysisIssue> issues)
    {
        // Same materialise-once reason as in CheckWifiPage: the list is scanned twice.
        var all = Flatten(blocks).ToList();
        // Any one of the drawing block types counts as using the matrix; without one of them the
        // missing-init check does not run.
        if (!all.Any(b => b.BlockType is CodeBlockType.MatrixDot or CodeBlockType.MatrixClear or CodeBlockType.MatrixText or CodeBlockType.MatrixDraw or CodeBlockType.MatrixBrightness))
            return;
        // A MatrixInit anywhere in the tree satisfies the rule, whatever its position relative to
        // the drawing blocks.
        if (all.Any(b => b.BlockType == CodeBlockType.MatrixInit))
            return;
        issues.Add(new AnalysisIssue
        {
            Icon = "⚠️",
            TitleAr = "ناقص بلوك «matrix pins»",
            ExplanationAr = "الكود لازم يعرف المصفوفة متوصّلة بأنهي أطراف (DIN وCS وCLK)، وإلا مش هتنوّر — في المحاكي ولا على اللوحة.",
            FixAr = "💡 حط بلوك matrix pins فوق خالص، واختار فيه نفس الأطراف اللي الأسلاك متوصّلة بيها",
            Severity = IssueSeverity.Warning,
            Category = IssueCategory.Code,
        });
    }

    // Every block in the tree, parents before their nested blocks.
    private static IEnumerable<CodeBlock> Flatten(IEnumerable<CodeBlock> blocks) =>
        blocks.SelectMany(b => new[] { b }
            .Concat(Flatten(b.Children))
            .Concat(Flatten(b.ElseIfBranches))
            .Concat(Flatten(b.ElseChildren)));

    // ── Pre-flight code checks ──

    public static List<AnalysisIssue> AnalyzeCode(IList<CodeBlock> blocks, BoardKind board = BoardKind.Uno)
    {
        // Must come before any check, because CheckBlock reads Pwm and PwmList, which depend on
        // this per-thread value.
        _board = board;
        // Runs on the whole tree before any check reads block fields.
        CodeBlock.ResolveMotorReferences(blocks);
        var issues = new List<AnalysisIssue>();
        // Only the top-level count is tested. An empty program yields exactly one error and
        // returns early, so none of the later checks add anything.
        if (blocks.Count == 0)
        {
            issues.Add(new AnalysisIssue
            {
                Icon = "❌",
                TitleAr = "الكود فارغ — لا توجد بلوكات",
                ExplanationAr = "لم تضف أي بلوكات كود بعد. الكود الفارغ لن يفعل شيئاً عند الضغط على RUN.",
                FixAr = "💡 اضغط على زر + في لوحة الكود لإضافة بلوكات",
                Severity = IssueSeverity.Error,
                Category = IssueCategory.Code,
            });
            return issues;
        }

        // Definitions are gathered from the entire tree before the walk, so a call placed above
        // its DefineFunction still resolves. Matching is ordinal, so "Blink" and "blink" are
        // different names.
        var definedFunctions = new HashSet<string>(StringComparer.Ordinal);
        CollectFunctionNames(blocks, definedFunctions);

        var definedVariables = new HashSet<string>(StringComparer.Ordinal);
        CollectVariableNames(blocks, definedVariables);

        // Order of the returned list: per-block and loop issues first in depth-first order, then
        // WiFi issues, then the matrix issue.
        WalkBlocks(blocks, issues, definedFunctions, definedVariables);
        CheckWifiPage(blocks, issues);
        CheckMatrixPins(blocks, issues);

        return issues;
    }

    /// <summary>
    /// Detect blocks that reference a physical pin (digitalWrite/digitalRead/analogRead/If
    /// condition/motor/ultrasonic/servo/rgb) while NO wire is connected to that pin on the
    /// Arduino. The code would then run, but its effect is invisible and the student gets
    /// no feedback.
    /// </summary>
    public static List<AnalysisIssue> AnalyzePinWiring(
        IList<CodeBlock> blocks,
        IReadOnlyList<CanvasComponent> canvasComponents)
    {
        var issues = new List<AnalysisIssue>();
        // No blocks means no references, so an empty list comes back; the empty-code error itself
        // only comes from AnalyzeCode.
        if (blocks.Count == 0) return issues;

        var arduino = canvasComponents.OfType<ArduinoComponent>().FirstOrDefault();
        // Without an Arduino component on the canvas, wiring is not checked and no issues are
        // reported.
        if (arduino == null) return issues;

        // Which physical Arduino pins currently have at least one wire (pinName → wired).
        var wired = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Several pin entries can share one name. This loop keeps true if any of them has a
        // connection. For example, with two "GND" entries, the first unwired and the second wired:
        // false is stored, then existing=false and hasWire=true overwrites it with true. A later
        // unwired entry cannot turn it back, because existing is true.
        foreach (var pp in arduino.Pins)
        {
            var hasWire = pp.ModelPin.Connections.Any();
            if (!wired.TryGetValue(pp.PinName, out var existing) || (!existing && hasWire))
                wired[pp.PinName] = hasWire;
        }

        // Pin names referenced anywhere in the block tree.
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        // Set semantics mean a pin used by many blocks produces at most one warning.
        CollectReferencedPins(blocks, referenced);

        // Issues follow the HashSet's enumeration order, not block order.
        foreach (var name in referenced)
        {
            // Power / reset / AREF / 5V aren't meaningful "wire to consume" checks here.
            if (name is "5V" or "3.3V" or "AREF" or "GND" or "VIN" or "RST" or "IOREF") continue;
            // GamePad pins are left to CollectGamepadPins and never count as unwired Arduino pins.
            if (name.StartsWith("GP_", StringComparison.Ordinal)) continue;
            // Entries with the VAR: prefix hold a variable reference rather than a pin name, so
            // the wire check does not apply.
            if (name.StartsWith("VAR:", StringComparison.Ordinal)) continue; // variable, not pin
            if (name is "SERIAL" or "ULTRASONIC") continue;
            // Any name that SimulationEngine.IsUsPin reports is also skipped here.
            if (SimulationEngine.IsUsPin(name)) continue;

            // A name missing from the Arduino's pin list is treated the same as an unwired pin.
            // For example, a block using "D7" where D7 has no connections, or where the board has
            // no pin called "D7", adds one warning naming D7.
            if (!wired.TryGetValue(name, out var isWired) || !isWired)
            {
                issues.Add(new AnalysisIssue
                {
                    Icon = "⚠️",
                    TitleAr = "الكود يستخدم " + name + " لكنه غير موصول!",
                    ExplanationAr = "أحد البلوكات يشير للدبوس " + name + " على الأردوينو، لكن لا يوجد سلك موصول على هذا الدبوس في الدائرة. الكود سيعمل بدون أي تأثير حقيقي.",
                    FixAr = "💡 وصّل سلكاً من دبوس " + name + " للمكوّن المقصود",
                    Severity = IssueSeverity.Warning,
                    Category = IssueCategory.Compatibility,
                });
            }
        }

        return issues;
    }

    /// <summary>
    /// Cross-domain analysis: compare code blocks against circuit components.
    /// Flags code that references hardware not actually in the circuit (e.g., motor blocks
    /// but no driver, ultrasonic blocks but no sensor).
    /// </summary>
    public static List<AnalysisIssue> AnalyzeCompatibility(
        IList<CodeBlock> blocks,
        IReadOnlyList<CanvasComponent> canvasComponents)
    {
        var issues = new List<AnalysisIssue>();
        // An empty program never reports missing hardware.
        if (blocks.Count == 0) return issues;

        // Matching is on the exact runtime type, so a component whose class derives from one of
        // these types does not count as present.
        var componentTypes = canvasComponents.Select(c => c.GetType()).ToHashSet();
        var hasMotorDriver = componentTypes.Contains(typeof(L298DriverComponent));
        var hasUltrasonic = componentTypes.Contains(typeof(UltrasonicComponent));
        var hasServo = componentTypes.Contains(typeof(ServoComponent));
        var hasRgb = componentTypes.Contains(typeof(RgbLedComponent));

        // Each flag searches the whole nested tree. One matching component satisfies any number of
        // blocks of that kind.
        bool hasMotorBlocks = HasBlockType(blocks, CodeBlockType.MotorControl);
        bool hasUltrasonicBlocks = HasBlockType(blocks, CodeBlockType.UltrasonicRead);
        bool hasServoBlocks = HasBlockType(blocks, CodeBlockType.ServoWrite);
        bool hasRgbBlocks = HasBlockType(blocks, CodeBlockType.RgbWrite);

        // Missing motor driver and missing ultrasonic sensor are errors, while a missing servo or
        // RGB LED is only a warning.
        if (hasMotorBlocks && !hasMotorDriver)
        {
            // RuleId and SkillId are set on this issue, as on the servo and RGB issues; the
            // ultrasonic issue leaves them unset.
            issues.Add(new AnalysisIssue
            {
                Icon = "❌",
                TitleAr = "كود التحكم في المحرك بدون درايفر L298N",
                ExplanationAr = "الكود يحتوي على بلوك MotorControl للتحكم في محرك، لكن لا يوجد درايفر L298N في الدائرة. الأردوينو وحده لا يستطيع تشغيل محرك DC — يحتاج وسيطاً (درايفر) لتضخيم التيار.",
                FixAr = "💡 أضف مكوّن L298N Driver للدائرة ووصّله بالأردوينو والمحرك",
                Severity = IssueSeverity.Error,
                Category = IssueCategory.Compatibility,
                RuleId = "motor_without_driver",
                SkillId = "motor_driver",
            });
        }

        if (hasUltrasonicBlocks && !hasUltrasonic)
        {
            issues.Add(new AnalysisIssue
            {
                Icon = "❌",
                TitleAr = "كود قراءة المسافة بدون مستشعر صوتي",
                ExplanationAr = "الكود يحتوي على بلوك UltrasonicRead لقياس المسافة، لكن لا يوجد مستشعر HC-SR04 في الدائرة. بدون المستشعر، الكود لن يستطيع قراءة أي قيمة مسافة وسيعطي نتائج خاطئة.",
                FixAr = "💡 أضف مستشعر Ultrasonic للدائرة ووصّل TRIG وECHO بالدبابيس الصحيحة",
                Severity = IssueSeverity.Error,
                Category = IssueCategory.Compatibility,
            });
        }

        if (hasServoBlocks && !hasServo)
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
                SkillId = "servo",
            });
        }

        if (hasRgbBlocks && !hasRgb)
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
                SkillId = "pwm",
            });
        }

        return issues;
    }

    /// <summary>
    /// Visits every block depth-first. Each block gets its own field checks first, then the
    /// loop-delay checks, and then the walk descends into its branches, so a parent's issues always
    /// come before its children's.
    /// </summary>
    private static void WalkBlocks(
        IList<CodeBlock> blocks,
        List<AnalysisIssue> issues,
        HashSet<string> definedFunctions,
        HashSet<string> definedVariables)
    {
        foreach (var b in blocks)
        {
            CheckBlock(b, issues, definedFunctions, definedVariables);

            // ── Infinite loop / missing delay check ──────────────────────
            if (b.BlockType == CodeBlockType.Forever && !HasDelay(b.Children))
            {
                issues.Add(new AnalysisIssue
                {
                    Icon = "⚠️",
                    TitleAr = "حلقة Forever بدون Delay",
                    ExplanationAr = "حلقة Forever تعمل بلا توقف. بدون بلوك Delay بداخلها، المعالج يدور بأقصى سرعة ولا يعطي فرصة لأي عملية أخرى، مما قد يبطئ المحاكاة.",
                    FixAr = "💡 أضف بلوك Delay (ولو 10ms) داخل حلقة Forever",
                    Severity = IssueSeverity.Warning,
                    Category = IssueCategory.Code,
                    RuleId = "forever_without_delay",
                    SkillId = "timing",
                });
            }

            // Only the loop's direct Children are passed in; the While block's own else-if and
            // else lists are not treated as part of its body.
            if (b.BlockType == CodeBlockType.While && !HasDelay(b.Children))
            {
                issues.Add(new AnalysisIssue
                {
                    Icon = "⚠️",
                    TitleAr = "حلقة While بدون Delay — خطر تجميد!",
                    ExplanationAr = "حلقة While بدون Delay قد تتحول لحلقة لانهائية إذا لم يتغير الشرط. الأردوينو الحقيقي سيعلق والمحاكاة ستبطئ.",
                    FixAr = "💡 أضف بلوك Delay داخل حلقة While",
                    Severity = IssueSeverity.Warning,
                    Category = IssueCategory.Code,
                    RuleId = "while_without_delay",
                    SkillId = "timing",
                });
            }

            // Each nested list is walked with the same shared sets and issue list, so definitions
            // collected at top level apply inside every branch.
            if (b.Children.Count > 0)
                WalkBlocks(b.Children, issues, definedFunctions, definedVariables);
            if (b.ElseIfBranches.Count > 0)
                WalkBlocks(b.ElseIfBranches, issues, definedFunctions, definedVariables);
            if (b.ElseChildren.Count > 0)
                WalkBlocks(b.ElseChildren, issues, definedFunctions, definedVariables);
        }
    }

    /// <summary>
    /// Returns on the first Delay found in any nested list, so the search stops early. An empty
    /// list returns false.
    /// </summary>
    private static bool HasDelay(IList<CodeBlock> blocks)
    {
        foreach (var b in blocks)
        {
            if (b.BlockType == CodeBlockType.Delay) return true;
            if (b.Children.Count > 0 && HasDelay(b.Children)) return true;
            if (b.ElseIfBranches.Count > 0 && HasDelay(b.ElseIfBranches)) return true;
            if (b.ElseChildren.Count > 0 && HasDelay(b.ElseChildren)) return true;
        }
        return false;
    }

    /// <summary>
    /// Validates one block's own fields according to its type. Nesting is handled by WalkBlocks,
    /// and block types without a case add nothing.
    /// </summary>
    private static void CheckBlock(CodeBlock b, List<AnalysisIssue> issues,
        HashSet<string> definedFunctions, HashSet<string> definedVariables)
    {
        switch (b.BlockType)
        {
            case CodeBlockType.DigitalWrite:
            case CodeBlockType.DigitalRead:
            case CodeBlockType.PinMode:
                // SelectedPin is the only pin field these three block types are checked on; blank
                // or whitespace counts as missing.
                if (string.IsNullOrWhiteSpace(b.SelectedPin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "⚠️",
                        TitleAr = "بلوك " + b.BlockType + " بدون تحديد دبوس",
                        ExplanationAr = "بلوك " + b.BlockType + " لم يُحدَّد له دبوس. الأردوينو لن يعرف أي دبوس يستخدم.",
                        FixAr = "💡 افتح البلوك واختر الدبوس المناسب",
                        Severity = IssueSeverity.Warning,
                        Category = IssueCategory.Code,
                    });
                }
                break;

            case CodeBlockType.AnalogWrite:
                // A missing pin is a warning. A chosen pin that is not in the current board's Pwm
                // list is an error, and that error also carries PinRef, naming the offending pin.
                if (string.IsNullOrWhiteSpace(b.SelectedPin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "⚠️",
                        TitleAr = "بلوك AnalogWrite بدون تحديد دبوس",
                        ExplanationAr = string.Format("بلوك {0} يحتاج دبوس PWM (مثل {1}). لم يُحدَّد أي دبوس.", "AnalogWrite", PwmList),
                        FixAr = "💡 اختر دبوس PWM من قائمة الدبابيس في البلوك",
                        Severity = IssueSeverity.Warning,
                        Category = IssueCategory.Code,
                    });
                }
                else if (!Pwm.Contains(b.SelectedPin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = "AnalogWrite على دبوس غير PWM (" + b.SelectedPin + ")",
                        ExplanationAr = string.Format("بلوك {0} يكتب قيمة متدرّجة (PWM) على الدبوس {1}، لكنه ليس دبوس PWM. الإخراج المتدرّج (مثل تعتيم LED) يعمل فقط على دبابيس PWM: {2} (المعلَّمة بـ ~).", "AnalogWrite", b.SelectedPin, PwmList),
                        FixAr = "💡 وصّل المكوّن على دبوس PWM (مثل D9) وغيّر الدبوس في البلوك",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code,
                        RuleId = "pwm_pin_not_pwm",
                        SkillId = "pwm",
                        PinRef = b.SelectedPin,
                    });
                }
                break;

            // map() outputs its value on a digital pin as PWM — same
            // PWM requirement as AnalogWrite
            case CodeBlockType.MapValue:
                // Only targets that start with "D" are tested, so a blank target or one such as
                // "A0" adds nothing here. Blank targets are not reported as missing by this case.
                if (!string.IsNullOrWhiteSpace(b.MapTargetPin)
                    && b.MapTargetPin.StartsWith("D", StringComparison.Ordinal)
                    && !Pwm.Contains(b.MapTargetPin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = "مخرج map على دبوس غير PWM (" + b.MapTargetPin + ")",
                        ExplanationAr = string.Format("بلوك map يُخرِج قيمة متدرّجة (PWM) على الدبوس {0}، لكنه ليس دبوس PWM. التدرّج (مثل تعتيم LED حسب البوتانشومتر) يحتاج دبوس PWM: {1}.", b.MapTargetPin, PwmList),
                        FixAr = "💡 وصّل الـ LED على دبوس PWM (مثل D9) واجعل مخرج map على نفس الدبوس",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code,
                        RuleId = "map_target_not_pwm",
                        SkillId = "pwm",
                        PinRef = b.MapTargetPin,
                    });
                }
                break;

            case CodeBlockType.MotorControl:
                // If any of the three pins is blank, a single error is added for the block; it
                // does not say which pin is missing.
                if (string.IsNullOrWhiteSpace(b.MotorEnaPin) ||
                    string.IsNullOrWhiteSpace(b.MotorIn1Pin) ||
                    string.IsNullOrWhiteSpace(b.MotorIn2Pin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = "بلوك التحكم في المحرك بدون دبابيس",
                        ExplanationAr = "بلوك MotorControl يحتاج ثلاثة دبابيس: ENA (سرعة PWM) + IN1 + IN2 (اتجاه الدوران). دبابيس ناقصة تعني أن الكود لن يتحكم في المحرك.",
                        FixAr = "💡 افتح البلوك وحدد دبابيس ENA وIN1 وIN2",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code,
                    });
                }
                break;

            case CodeBlockType.UltrasonicRead:
                // Either blank pin triggers the same single error.
                if (string.IsNullOrWhiteSpace(b.UltrasonicTrigPin) || string.IsNullOrWhiteSpace(b.UltrasonicEchoPin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = "بلوك UltrasonicRead بدون دبابيس TRIG/ECHO",
                        ExplanationAr = "المستشعر الصوتي يحتاج دبوسين: TRIG لإرسال الموجة + ECHO لاستقبالها. بدون تحديدهما، المستشعر لن يعمل ولن يقرأ أي مسافة.",
                        FixAr = "💡 حدد دبوس TRIG ودبوس ECHO في البلوك",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code,
                    });
                }
                break;

            case CodeBlockType.ServoWrite:
                // This case tests only that a pin has been chosen.
                if (string.IsNullOrWhiteSpace(b.ServoPin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = "بلوك ServoWrite بدون تحديد دبوس",
                        ExplanationAr = string.Format("بلوك {0} يحتاج دبوس PWM لإرسال إشارة التحكم للسيرفو. بدون الدبوس، السيرفو لن يتحرك.", "ServoWrite"),
                        FixAr = "💡 اختر دبوس PWM (" + PwmList + ") في البلوك",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code,
                    });
                }
                break;

            case CodeBlockType.RgbWrite:
                // Any of the three colour pins being blank gives one warning for the whole block.
                if (string.IsNullOrWhiteSpace(b.RgbRedPin) || string.IsNullOrWhiteSpace(b.RgbGreenPin) || string.IsNullOrWhiteSpace(b.RgbBluePin))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "⚠️",
                        TitleAr = "بلوك RgbWrite بدون دبابيس ألوان",
                        ExplanationAr = "بلوك RgbWrite يحتاج ثلاثة دبابيس PWM: واحد للأحمر وواحد للأخضر وواحد للأزرق. الدبابيس الناقصة تعني أن اللون الناقص لن يعمل.",
                        FixAr = "💡 حدد دبابيس الأحمر والأخضر والأزرق في البلوك",
                        Severity = IssueSeverity.Warning,
                        Category = IssueCategory.Code,
                    });
                }
                break;

            case CodeBlockType.CallFunction:
                // A blank name is ignored here. Lookup is against the ordinal set built before the
                // walk, so a difference in letter case alone counts as undefined.
                if (!string.IsNullOrWhiteSpace(b.FunctionName) && !definedFunctions.Contains(b.FunctionName))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = "استدعاء دالة غير معرّفة: \"" + b.FunctionName + "\"",
                        ExplanationAr = "البلوك يستدعي دالة اسمها \"" + b.FunctionName + "\" لكن لا يوجد بلوك DefineFunction بهذا الاسم. في البرمجة، يجب تعريف الدالة قبل أو بعد استدعائها — لكنها يجب أن تُعرَّف.",
                        FixAr = "💡 أضف بلوك DefineFunction باسم \"" + b.FunctionName + "\" وضع فيه الكود المطلوب",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code,
                    });
                }
                break;

            case CodeBlockType.DefineFunction:
                // A blank name and the default "myFunc" both produce this warning. A blank name is
                // also never added to definedFunctions, so calls to it are not checked either.
                if (string.IsNullOrWhiteSpace(b.FunctionName) || b.FunctionName == "myFunc")
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "⚠️",
                        TitleAr = "تعريف دالة بدون اسم مخصص",
                        ExplanationAr = "بلوك DefineFunction لا يزال بالاسم الافتراضي \"myFunc\". يُنصح بإعطاء الدالة اسماً يصف ما تفعله لتسهيل قراءة الكود.",
                        FixAr = "💡 اضغط على البلوك وغيّر اسم الدالة لاسم وصفي",
                        Severity = IssueSeverity.Warning,
                        Category = IssueCategory.Code,
                    });
                }
                break;

            case CodeBlockType.SetVariable:
            case CodeBlockType.ChangeVariable:
                // Both variable-writing block types are treated alike; a blank name or the default
                // "myVar" gives the warning.
                if (string.IsNullOrWhiteSpace(b.VariableName) || b.VariableName == "myVar")
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "⚠️",
                        TitleAr = $"بلوك {b.BlockType} بدون اسم متغير مخصص",
                        ExplanationAr = "المتغير لا يزال باسم \"myVar\" الافتراضي. استخدام أسماء وصفية للمتغيرات يجعل الكود أسهل للفهم والتصحيح.",
                        FixAr = "💡 غيّر اسم المتغير لشيء يصف محتواه مثل \"speed\" أو \"distance\"",
                        Severity = IssueSeverity.Warning,
                        Category = IssueCategory.Code,
                    });
                }
                break;

            case CodeBlockType.If:
            case CodeBlockType.While:
                // Only checked when the block compares against a variable. A literal comparison
                // value with an empty variable name adds nothing.
                if (b.UseVariableForValue && string.IsNullOrWhiteSpace(b.ValueVariableName))
                {
                    issues.Add(new AnalysisIssue
                    {
                        Icon = "❌",
                        TitleAr = $"بلوك {b.BlockType}: متغير مقارنة فارغ",
                        ExplanationAr = "البلوك مضبوط على استخدام متغير للمقارنة، لكن اسم المتغير فارغ. الكود لن يعمل لأنه لا يعرف أي متغير يقارن.",
                        FixAr = "💡 اختر اسم المتغير المراد مقارنته في البلوك",
                        Severity = IssueSeverity.Error,
                        Category = IssueCategory.Code,
                    });
                }
                break;
        }
    }

    /// <summary>
    /// Gathers every non-blank DefineFunction name in the tree, including definitions nested inside
    /// other blocks. Duplicates collapse in the set.
    /// </summary>
    private static void CollectFunctionNames(IList<CodeBlock> blocks, HashSet<string> names)
    {
        foreach (var b in blocks)
        {
            if (b.BlockType == CodeBlockType.DefineFunction && !string.IsNullOrWhiteSpace(b.FunctionName))
                names.Add(b.FunctionName);
            if (b.Children.Count > 0) CollectFunctionNames(b.Children, names);
            if (b.ElseIfBranches.Count > 0) CollectFunctionNames(b.ElseIfBranches, names);
            if (b.ElseChildren.Count > 0) CollectFunctionNames(b.ElseChildren, names);
        }
    }

    /// <summary>
    /// Names from both SetVariable and ArrayGet blocks are collected; blank names are skipped.
    /// </summary>
    private static void CollectVariableNames(IList<CodeBlock> blocks, HashSet<string> names)
    {
        foreach (var b in blocks)
        {
            if ((b.BlockType == CodeBlockType.SetVariable || b.BlockType == CodeBlockType.ArrayGet) && !string.IsNullOrWhiteSpace(b.VariableName))
                names.Add(b.VariableName);
            if (b.Children.Count > 0) CollectVariableNames(b.Children, names);
            if (b.ElseIfBranches.Count > 0) CollectVariableNames(b.ElseIfBranches, names);
            if (b.ElseChildren.Count > 0) CollectVariableNames(b.ElseChildren, names);
        }
    }

    /// <summary>
    /// The GamePad pins (GP_ prefix) the student's code actually drives or reads.
    /// </summary>
    public static HashSet<string> CollectGamepadPins(IList<CodeBlock> blocks)
    {
        // Reuses the full pin collector and then keeps only names with the ordinal "GP_" prefix.
        // An empty tree gives an empty set.
        var pins = new HashSet<string>(StringComparer.Ordinal);
        CollectReferencedPins(blocks, pins);
        pins.RemoveWhere(p => !p.StartsWith("GP_", StringComparison.Ordinal));
        return pins;
    }

    /// <summary>
    /// Adds every non-blank pin name a block refers to, plus the type-specific pin fields below,
    /// then recurses into all three nested lists. The caller supplies the set, so repeats collapse.
    /// </summary>
    private static void CollectReferencedPins(IList<CodeBlock> blocks, HashSet<string> pins)
    {
        foreach (var b in blocks)
        {
            // Taken from every block type, not only the pin blocks CheckBlock validates.
            if (!string.IsNullOrWhiteSpace(b.SelectedPin))
                pins.Add(b.SelectedPin);

            if (b.BlockType is CodeBlockType.If or CodeBlockType.While)
            {
                if (!string.IsNullOrWhiteSpace(b.ConditionPin))
                    pins.Add(b.ConditionPin);
                // The second condition pin is counted only when a logic operator other than the
                // enum default is set, so a leftover Condition2Pin on a single-condition block is
                // ignored.
                if (b.LogicOp != default && !string.IsNullOrWhiteSpace(b.Condition2Pin))
                    pins.Add(b.Condition2Pin);
                // Extra (2nd+) condition terms count as referenced pins too.
                foreach (var t in ConditionTerm.Active(b.LogicOp, b.Condition2Pin, b.ExtraConditions))
                    if (!string.IsNullOrWhiteSpace(t.Pin))
                        pins.Add(t.Pin);
            }

            if (b.BlockType == CodeBlockType.MotorControl)
            {
                if (!string.IsNullOrWhiteSpace(b.MotorEnaPin)) pins.Add(b.MotorEnaPin);
                if (!string.IsNullOrWhiteSpace(b.MotorIn1Pin)) pins.Add(b.MotorIn1Pin);
                if (!string.IsNullOrWhiteSpace(b.MotorIn2Pin)) pins.Add(b.MotorIn2Pin);
            }

            if (b.BlockType == CodeBlockType.UltrasonicRead)
            {
                if (!string.IsNullOrWhiteSpace(b.UltrasonicTrigPin)) pins.Add(b.UltrasonicTrigPin);
                if (!string.IsNullOrWhiteSpace(b.UltrasonicEchoPin)) pins.Add(b.UltrasonicEchoPin);
            }

            if (b.BlockType == CodeBlockType.ServoWrite && !string.IsNullOrWhiteSpace(b.ServoPin))
                pins.Add(b.ServoPin);

            if (b.BlockType == CodeBlockType.RgbWrite)
            {
                if (!string.IsNullOrWhiteSpace(b.RgbRedPin)) pins.Add(b.RgbRedPin);
                if (!string.IsNullOrWhiteSpace(b.RgbGreenPin)) pins.Add(b.RgbGreenPin);
                if (!string.IsNullOrWhiteSpace(b.RgbBluePin)) pins.Add(b.RgbBluePin);
            }

            // Both ends of a map count as references, so a wire is expected on the read pin and on
            // the output pin.
            if (b.BlockType == CodeBlockType.MapValue)
            {
                if (!string.IsNullOrWhiteSpace(b.MapSourcePin)) pins.Add(b.MapSourcePin);
                if (!string.IsNullOrWhiteSpace(b.MapTargetPin)) pins.Add(b.MapTargetPin);
            }

            // set var from analogRead reads its source analog pin — so a wire on
            // that pin is as real as an analogRead block's own pin
            if (b.BlockType == CodeBlockType.SetVariable
                && b.VariableFromPin
                && !string.IsNullOrWhiteSpace(b.VariableSourcePin))
                pins.Add(b.VariableSourcePin);

            if (b.Children.Count > 0) CollectReferencedPins(b.Children, pins);
            if (b.ElseIfBranches.Count > 0) CollectReferencedPins(b.ElseIfBranches, pins);
            if (b.ElseChildren.Count > 0) CollectReferencedPins(b.ElseChildren, pins);
        }
    }

    /// <summary>
    /// Depth-first search that returns on the first block of the given type at any nesting level;
    /// false for an empty tree.
    /// </summary>
    private static bool HasBlockType(IList<CodeBlock> blocks, CodeBlockType type)
    {
        foreach (var b in blocks)
        {
            if (b.BlockType == type) return true;
            if (b.Children.Count > 0 && HasBlockType(b.Children, type)) return true;
            if (b.ElseIfBranches.Count > 0 && HasBlockType(b.ElseIfBranches, type)) return true;
            if (b.ElseChildren.Count > 0 && HasBlockType(b.ElseChildren, type)) return true;
        }
        return false;
    }
}
