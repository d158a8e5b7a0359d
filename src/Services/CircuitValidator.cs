/*
 * Grades a student's circuit against a challenge and produces a 0–10 score, a pass flag, per-item
 * check lists and bilingual feedback. Validate drives the work: it counts placed canvas components
 * against the challenge's required counts, then gathers connection checks, and when a
 * SimulationEngine is given it also gathers polarity and Arduino pin-misuse findings from the
 * engine's live pins. When code blocks are supplied and an L298 driver is required, it also checks
 * that the motor-control blocks write to Arduino pins that are wired to the driver's IN pins.
 * GetCriticalDangers reuses the short-circuit and per-component polarity logic on its own, without
 * scoring.
 */
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Models.Robot;

namespace CylaRex.Services;

public static class CircuitValidator
{
    /// <summary>
    /// Display names keyed by canvas class name. A required type missing here falls back to its raw
    /// class name in both languages.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ar)> TypeLabels = new()
    {
        ["ArduinoComponent"]    = ("Arduino Uno",         "أردوينو"),
        ["L298DriverComponent"] = ("L298N Driver",         "درايفر L298N"),
        ["DcMotorComponent"]    = ("DC Motor",             "محرك DC"),
        ["InfraredComponent"]   = ("IR Sensor",            "حساس IR"),
        ["UltrasonicComponent"] = ("Ultrasonic Sensor",    "حساس مسافة"),
        ["Battery9VComponent"]  = ("9V Battery",           "بطارية 9V"),
        ["LedComponent"]        = ("LED",                  "ليد"),
        ["RgbLedComponent"]     = ("RGB LED",              "ليد RGB"),
        ["ResistorComponent"]   = ("Resistor",             "مقاومة"),
        ["ServoComponent"]      = ("Servo Motor",          "سيرفو"),
        ["BuzzerComponent"]     = ("Buzzer",               "بازر"),
    };

    /// <summary>
    /// Translates canvas class names, as counted in Validate, to engine class names, which
    /// BuildEngineConnectionChecks matches by runtime type name. A required type with no entry gets
    /// no pin checks.
    /// </summary>
    private static readonly Dictionary<string, string> EngineTypeMap = new()
    {
        ["ArduinoComponent"]    = "ArduinoUno",
        ["L298DriverComponent"] = "L298Driver",
        ["DcMotorComponent"]    = "DcMotor",
        ["InfraredComponent"]   = "InfraredSensor",
        ["UltrasonicComponent"] = "UltrasonicSensor",
        ["Battery9VComponent"]  = "Battery9V",
        ["LedComponent"]        = "Led",
        ["RgbLedComponent"]     = "RgbLed",
        ["ResistorComponent"]   = "Resistor",
        ["ServoComponent"]      = "ServoMotor",
        ["BuzzerComponent"]     = "Buzzer",
    };

    /// <summary>وزن المكوّن في النتيجة (٦ نقاط = المكوّنات الناقصة + ٤ = الوصلات - خصم القطبية).</summary>
    private static int Weight(string typeName) => typeName switch
    {
        "ArduinoComponent"    => 3,
        "L298DriverComponent" => 3,
        "InfraredComponent"   => 2,
        "UltrasonicComponent" => 2,
        "DcMotorComponent"    => 1,
        "Battery9VComponent"  => 1,
        _                     => 1,
    };

    /// <summary>
    /// Score is componentScore (0–6) plus connectionScore (0–4), minus 2 per polarity Error and 1
    /// per Warning, then rounded. Example: required Arduino×1, L298×1, DcMotor×2 with Arduino×1 and
    /// DcMotor×1 placed gives weights 3+3+1·2=8 and matched 3+0+1=4, so 3 points. With 3 of 5
    /// engine checks passing, that adds 2.4, and one warning subtracts 1. The total of 4.4 rounds
    /// to 4, which fails.
    /// </summary>
    public static CircuitValidationResult Validate(
        IReadOnlyList<CanvasComponent> components,
        IReadOnlyList<WireModel> wires,
        Challenge challenge,
        SimulationEngine? engine = null,
        IReadOnlyList<CodeBlock>? codeBlocks = null)
    {
        var result = new CircuitValidationResult();

        // Returns before any counting, wire or code check, so a challenge with no required
        // components always scores 10 whatever is on the canvas.
        if (challenge.RequiredCircuitComponents.Count == 0)
        {
            // Educational challenges with no wiring requirement
            result.Score        = 10;
            result.FeedbackEn   = "Circuit validated! No specific requirements for this challenge.";
            result.FeedbackAr   = "تم التحقق من الدائرة! لا توجد متطلبات خاصة لهذا التحدي.";
            return result;
        }

        // ── 1. Component presence (worth up to 6 points) ──────────────────────
        var placed = new Dictionary<string, int>();
        foreach (var comp in components)
        {
            // Counts by the runtime type's simple name, so keys line up with the challenge's
            // RequiredCircuitComponents keys and the TypeLabels and EngineTypeMap keys.
            var typeName = comp.GetType().Name;
            placed[typeName] = placed.GetValueOrDefault(typeName, 0) + 1;
        }

        float totalWeight = 0, matchedWeight = 0;
        foreach (var (typeName, needed) in challenge.RequiredCircuitComponents)
        {
            int w       = Weight(typeName);
            int got     = placed.GetValueOrDefault(typeName, 0);
            // Extra copies beyond the required count earn nothing, so surplus parts can't make up
            // for a missing type.
            int cappedN = Math.Min(got, needed);

            totalWeight   += w * needed;
            matchedWeight += w * cappedN;

            (string En, string Ar) label = TypeLabels.TryGetValue(typeName, out var l) ? l : (typeName, typeName);
            // The label shows the required count only when more than one is needed, e.g. "DC Motor
            // ×2  /  محرك DC ×2".
            string name = needed > 1
                ? $"{label.En} ×{needed}  /  {label.Ar} ×{needed}"
                : $"{label.En}  /  {label.Ar}";

            // A check passes only when the full required count is present, even though partial
            // counts still earn partial weight in the score.
            result.ComponentChecks.Add((name, got >= needed));
        }

        // The fallback of 6 applies only when every required count is zero.
        float componentScore = totalWeight > 0 ? 6f * (matchedWeight / totalWeight) : 6f;

        // ── 2. Connection checks (worth up to 4 points) + polarity deductions ─
        float connectionScore = 0f;

        // Polarity findings come only from the engine, so without an engine there are never any
        // deductions.
        if (engine != null)
        {
            var connChecks = BuildEngineConnectionChecks(engine, challenge);
            result.ConnectionChecks.AddRange(connChecks);

            // The score is 4 times the share of checks whose bool is true. When the engine yields
            // no checks (no required type mapped or present), the full 4 points are given.
            int passed_connCount = connChecks.Count;
            int total_connCount  = connChecks.Count(c => c.Item2);
            connectionScore = passed_connCount > 0
                ? 4f * total_connCount / passed_connCount
                : 4f;

            // These are kept apart from ConnectionChecks and feed only the deductions and the
            // error gate on passing.
            result.PolarityWarnings.AddRange(BuildPolarityChecks(engine));
        }
        else
        {
            // Without an engine, any single completed wire earns all 4 connection points and adds
            // one check.
            int wireCount   = wires.Count(w => w.IsCompleted);
            connectionScore = wireCount > 0 ? 4f : 0f;
            result.ConnectionChecks.Add(
                wireCount > 0 ? ("أسلاك موصلة", true) : ("لا توجد أسلاك", false));
        }

        // ── 2c. Code-driver check (content check, separate from wires) ─────
        if (codeBlocks != null && challenge.RequiredCircuitComponents.ContainsKey("L298DriverComponent"))
        {
            // Searches the whole block tree, including nested and else branches, so a motor block
            // inside a loop or condition still counts.
            var motorBlocksForValidation = CollectBlocksByType(codeBlocks, CodeBlockType.MotorControl);
            bool hasMotorBlocks          = motorBlocksForValidation.Count > 0;
            result.ConnectionChecks.Add(("⌨ بلوك Motor Control موجود في الكود", hasMotorBlocks));

            if (engine != null)
            {
                // Only the first L298 in the engine is compared. If the engine has no L298 or no
                // Arduino, only the presence check above is added.
                var h_l298 = engine.Components.OfType<L298Driver>().FirstOrDefault();
                var h_ard  = engine.Arduino;

                if (h_l298 is not null && h_ard is not null)
                {
                    if (hasMotorBlocks)
                    {
                        // At least one motor block needs both of its IN1 and IN2 pin names to
                        // reach some L298 IN pin. Each name may match any of IN1–IN4, not the
                        // matching numbered pin.
                        bool eitherInMatched = motorBlocksForValidation.Any(mb =>
                            IsArdPinLinkedToL298In(mb.MotorIn1Pin, h_ard, h_l298) &&
                            IsArdPinLinkedToL298In(mb.MotorIn2Pin, h_ard, h_l298));
                        result.ConnectionChecks.Add(("⌨ أطراف الكود (IN1/IN2) موصلة فعلاً بالـ L298", eitherInMatched));

                        // On a mismatch a second failing entry is added, so the mismatch counts
                        // twice against the half-passing rule.
                        if (!eitherInMatched)
                            result.ConnectionChecks.Add(("⌨ الكود يكتب على أطراف غير موصلة بمدخلات الـ L298 — الموتور لن يتحرك", false));
                    }
                    else
                    {
                        result.ConnectionChecks.Add(("⌨ لا توجد بلوكات Motor Control — الـ L298 بدون كود تحكم", false));
                    }
                }
            }
        }

        // ── 3. Polarity deductions ─────────────────────────────────────────────
        int errorCount   = 0;
        int warningCount = 0;
        // Severities other than Error and Warning add nothing to the deduction.
        foreach (var (_, sev) in result.PolarityWarnings)
        {
            if      (sev == ErrorSeverity.Error)   errorCount++;
            else if (sev == ErrorSeverity.Warning) warningCount++;
        }

        float deduction  = errorCount * 2f + warningCount * 1f;
        float finalScore = Math.Max(0f, componentScore + connectionScore - deduction);
        // MathF.Round rounds halves to even by default, so 6.5 becomes 6 and 7.5 becomes 8. The
        // clamp keeps the result within 0–10 even though the raw sum can't exceed 10.
        result.Score     = Math.Clamp((int)MathF.Round(finalScore), 0, 10);

        // Passing: score ≥ 6, at least half of connection checks pass, no critical polarity errors
        int connPassed = result.ConnectionChecks.Count;
        int connTotal  = result.ConnectionChecks.Count(c => c.OK);
        // This ratio uses every ConnectionCheck, including the code-driver entries added after
        // connectionScore was computed, so those entries affect passing but not the score. An
        // empty list counts as OK.
        bool connOk    = connPassed == 0 || (float)connTotal / connPassed >= 0.5f;
        bool noErrors  = errorCount == 0;
        // Any polarity Error fails the circuit whatever the score.
        result.Passed  = result.Score >= 6 && connOk && noErrors;

        // ── 4. Feedback messages ───────────────────────────────────────────────
        if (errorCount > 0)
        {
            // This branch needs no Passed check, because any error already forces Passed to false.
            result.FeedbackAr = $"⚠️ خطر! توجد {errorCount} أخطاء قطبية خطيرة (دائرة قصر/عكس القطبية). النتيجة: {result.Score}/10";
            result.FeedbackEn = $"⚠️ DANGER! {errorCount} critical polarity error(s) detected (short circuit / reversed polarity). Score: {result.Score}/10";
        }
        else if (warningCount > 0)
        {
            // Warnings alone do not block passing; the message changes only with Passed.
            result.FeedbackAr = result.Passed
                ? $"الدائرة مقبولة لكن توجد {warningCount} تحذيرات توصيل. النتيجة: {result.Score}/10 ✓"
                : $"الدائرة ناقصة وتوجد {warningCount} تحذيرات توصيل. النتيجة: {result.Score}/10";
            result.FeedbackEn = result.Passed
                ? $"Circuit OK but {warningCount} wiring warning(s). Score: {result.Score}/10 ✓"
                : $"Circuit incomplete with {warningCount} wiring warning(s). Score: {result.Score}/10";
        }
        else
        {
            result.FeedbackAr = result.Passed
                ? $"دائرة ممتازة! النتيجة: {result.Score}/10 ✓"
                : $"الدائرة ناقصة. النتيجة: {result.Score}/10 — راجع المكوّنات والتوصيلات.";
            result.FeedbackEn = result.Passed
                ? $"Great circuit! Score: {result.Score}/10 ✓"
                : $"Circuit incomplete. Score: {result.Score}/10 — check components and wiring.";
        }

        return result;
    }

    // ── Connection checks based on actual engine pin state ────────────────────

    private static List<(string, bool)> BuildEngineConnectionChecks(SimulationEngine engine, Challenge challenge)
    {
        var checks = new List<(string, bool)>();

        // Only the type keys matter here; the required counts are ignored.
        foreach (var (typeName, _) in challenge.RequiredCircuitComponents)
        {
            if (!EngineTypeMap.TryGetValue(typeName, out var engineTypeName)) continue;

            // Matches by the engine object's runtime type name. A required type with no engine
            // instance adds no checks, so it can't lower the connection share.
            var engComps = engine.Components.Where(c => c.GetType().Name == engineTypeName).ToList();
            if (engComps.Count == 0) continue;

            // Only the first instance of each type is inspected. Other copies, such as a second
            // motor, are not checked.
            var comp = engComps[0];
            checks.AddRange(PinChecksFor(comp, typeName));
        }

        return checks;
    }

    /// <summary>
    /// Each check only asks whether a pin has any connection, not what it connects to. For the
    /// L298, each input pair passes if either pin is wired, but each output pair needs both. Types
    /// not listed, such as Arduino and Resistor, yield no checks.
    /// </summary>
    private static List<(string, bool)> PinChecksFor(Component comp, string challengeKey) => comp switch
    {
        L298Driver h => new()
        {
            ("L298N: أوامر الموتور A (IN1/IN2)", h.IN1.Connections.Any()  || h.IN2.Connections.Any()),
            ("L298N: أوامر الموتور B (IN3/IN4)", h.IN3.Connections.Any()  || h.IN4.Connections.Any()),
            ("L298N: خرج الموتور A (OUT1/OUT2)", h.OUT1.Connections.Any() && h.OUT2.Connections.Any()),
            ("L298N: خرج الموتور B (OUT3/OUT4)", h.OUT3.Connections.Any() && h.OUT4.Connections.Any()),
            ("L298N: طاقة VCC",                  h.VCC.Connections.Any()),
        },
        InfraredSensor h => new()
        {
            ("حساس IR: إشارة OUT", h.OUT.Connections.Any()),
            ("حساس IR: طاقة VCC",  h.VCC.Connections.Any()),
        },
        UltrasonicSensor h => new()
        {
            ("أولتراسونيك: Trig → أردوينو", h.Trig.Connections.Any()),
            ("أولتراسونيك: Echo → أردوينو", h.Echo.Connections.Any()),
            ("أولتراسونيك: طاقة VCC",        h.VCC.Connections.Any()),
        },
        DcMotor h => new()
        {
            ("محرك DC: توصيل (Motor+/Motor−)", h.MotorPlus.Connections.Any() && h.MotorMinus.Connections.Any()),
        },
        Battery9V h => new()
        {
            ("بطارية: موجب (+)", h.Positive.Connections.Any()),
            ("بطارية: سالب (−)",  h.Negative.Connections.Any()),
        },
        ServoMotor h => new()
        {
            ("سيرفو: إشارة Signal", h.Signal.Connections.Any()),
            ("سيرفو: طاقة VCC",     h.VCC.Connections.Any()),
        },
        Led h => new()
        {
            ("LED: أنود", h.Anode.Connections.Any()),
            ("LED: كاثود", h.Cathode.Connections.Any()),
        },
        RgbLed h => new()
        {
            ("RGB LED: أحمر R (+)",   h.RedPin.Connections.Any()),
            ("RGB LED: أخضر G (+)",   h.GreenPin.Connections.Any()),
            ("RGB LED: أزرق B (+)",   h.BluePin.Connections.Any()),
            ("RGB LED: كاثود (−)",    h.Cathode.Connections.Any()),
        },
        Buzzer h => new()
        {
            ("بازر: موجب",  h.Positive.Connections.Any()),
            ("بازر: سالب", h.Negative.Connections.Any()),
        },
        _ => new(),
    };

    // ── Polarity & danger detection ───────────────────────────────────────────

    private static List<(string, ErrorSeverity)> BuildPolarityChecks(SimulationEngine engine)
    {
        var warnings = new List<(string, ErrorSeverity)>();

        // 1. Direct short circuits (direct power↔ground wire)
        foreach (var conn in engine.Connections)
        {
            // Looks only at the two end pins of each single wire. Power reaching ground through
            // other parts is not detected here.
            bool isDirectShort =
                (conn.SourcePin.Type == PinType.Power  && conn.TargetPin.Type == PinType.Ground) ||
                (conn.SourcePin.Type == PinType.Ground  && conn.TargetPin.Type == PinType.Power);

            if (isDirectShort)
                warnings.Add(($"🔴 دائرة قصر مباشرة! ({conn.SourcePin.Name} ← → {conn.TargetPin.Name}) — سيحترق المكوّن", ErrorSeverity.Error));
        }

        // 2. Per-component polarity checks
        ArduinoUno? arduino = null;
        // When several Arduinos exist, the last one found is the one checked for pin logic.
        foreach (var comp in engine.Components)
        {
            warnings.AddRange(ComponentPolarityChecks(comp));
            if (comp is ArduinoUno a) arduino = a;
        }

        // 3. Arduino pin logic errors
        if (arduino != null)
            warnings.AddRange(ArduinoPinLogicChecks(arduino, engine));

        return warnings;
    }

    /// <summary>
    /// Every finding here is an Error, and each component type checks only its own positive and
    /// negative pins, so at most two findings per part (four for an RGB LED).
    /// </summary>
    private static List<(string, ErrorSeverity)> ComponentPolarityChecks(Component comp)
    {
        var list = new List<(string, ErrorSeverity)>();

        switch (comp)
        {
            case Battery9V batt:
                // Each checks whether any wire from this pin ends directly on a pin of the
                // opposite type.
                if (ConnectedToGround(batt.Positive))
                    list.Add(("🔴 البطارية: القطب الموجب (+) موصل للأرضي (GND) — قطبية مقلوبة!", ErrorSeverity.Error));
                if (ConnectedToPower(batt.Negative))
                    list.Add(("🔴 البطارية: القطب السالب (−) موصل لـ VCC — قطبية مقلوبة!", ErrorSeverity.Error));
                break;

            case Led led:
                if (ConnectedToGround(led.Anode))
                    list.Add(("🔴 LED: الأنود (+) موصل للأرضي (GND) — القطبية معكوسة، اللمبة لن تضيء!", ErrorSeverity.Error));
                if (ConnectedToPower(led.Cathode))
                    list.Add(("🔴 LED: الكاثود (−) موصل لـ VCC — خطأ قطبية خطير!", ErrorSeverity.Error));
                break;

            case Buzzer bz:
                if (ConnectedToGround(bz.Positive))
                    list.Add(("🔴 البازر: القطب الموجب (+) موصل للأرضي (GND) — قطبية مقلوبة!", ErrorSeverity.Error));
                if (ConnectedToPower(bz.Negative))
                    list.Add(("🔴 البازر: القطب السالب (−) موصل لـ VCC — خطأ قطبية خطير!", ErrorSeverity.Error));
                break;

            case L298Driver h:
                if (ConnectedToGround(h.VCC))
                    list.Add(("🔴 درايفر L298N: VCC موصل للأرضي (GND) — قطبية مقلوبة!", ErrorSeverity.Error));
                if (ConnectedToPower(h.GND))
                    list.Add(("🔴 درايفر L298N: GND موصل لـ VCC — خطأ قطبية خطير!", ErrorSeverity.Error));
                break;

            case InfraredSensor ir:
                if (ConnectedToGround(ir.VCC))
                    list.Add(("🔴 حساس IR: VCC موصل للأرضي (GND) — قطبية مقلوبة!", ErrorSeverity.Error));
                if (ConnectedToPower(ir.GND))
                    list.Add(("🔴 حساس IR: GND موصل لـ VCC — خطأ قطبية خطير!", ErrorSeverity.Error));
                break;

            case UltrasonicSensor us:
                if (ConnectedToGround(us.VCC))
                    list.Add(("🔴 أولتراسونيك: VCC موصل للأرضي (GND) — قطبية مقلوبة!", ErrorSeverity.Error));
                if (ConnectedToPower(us.GND))
                    list.Add(("🔴 أولتراسونيك: GND موصل لـ VCC — خطأ قطبية خطير!", ErrorSeverity.Error));
                break;

            case ServoMotor sv:
                if (ConnectedToGround(sv.VCC))
                    list.Add(("🔴 سيرفو: VCC موصل للأرضي (GND) — قطبية مقلوبة!", ErrorSeverity.Error));
                if (ConnectedToPower(sv.GND))
                    list.Add(("🔴 سيرفو: GND موصل لـ VCC — خطأ قطبية خطير!", ErrorSeverity.Error));
                break;

            case RgbLed rgb:
                if (ConnectedToGround(rgb.RedPin))   list.Add(("🔴 RGB LED: قناة الأحمر R(+) موصلة للأرضي — قطبية مقلوبة!", ErrorSeverity.Error));
                if (ConnectedToGround(rgb.GreenPin)) list.Add(("🔴 RGB LED: قناة الأخضر G(+) موصلة للأرضي — قطبية مقلوبة!", ErrorSeverity.Error));
                if (ConnectedToGround(rgb.BluePin))  list.Add(("🔴 RGB LED: قناة الأزرق B(+) موصلة للأرضي — قطبية مقلوبة!", ErrorSeverity.Error));
                if (ConnectedToPower(rgb.Cathode))   list.Add(("🔴 RGB LED: الكاثود (−) موصل لـ VCC — خطأ قطبية خطير!", ErrorSeverity.Error));
                break;
        }

        return list;
    }

    /// <summary>
    /// A Connection can list the pin as either its source or its target, so both directions are
    /// tested and the opposite end's type is read.
    /// </summary>
    private static bool ConnectedToGround(Pin pin) =>
        pin.Connections.Any(c =>
            (c.SourcePin == pin && c.TargetPin.Type == PinType.Ground) ||
            (c.TargetPin == pin && c.SourcePin.Type == PinType.Ground));

    private static bool ConnectedToPower(Pin pin) =>
        pin.Connections.Any(c =>
            (c.SourcePin == pin && c.TargetPin.Type == PinType.Power) ||
            (c.TargetPin == pin && c.SourcePin.Type == PinType.Power));

    // ── Arduino-specific pin logic deductions ────────────────────────────────

    private static List<(string, ErrorSeverity)> ArduinoPinLogicChecks(ArduinoUno arduino,
        SimulationEngine engine)
    {
        var list = new List<(string, ErrorSeverity)>();
        var pwmNames = new HashSet<string>(ArduinoUno.PwmPinNames);

        // Maps each engine pin to its owning component so that the far end of a wire can be
        // identified by part type. If a pin appeared in two components, the later one would win.
        var pinOwner = new Dictionary<Pin, Component>();
        foreach (var c in engine.Components)
            foreach (var p in c.Pins)
                pinOwner[p] = c;

        foreach (var pin in arduino.Pins)
        {
            // Only PWM-capable digital pins and analog pins are examined. Other digital pins and
            // power pins are skipped entirely.
            bool isPwm    = pin.Type == PinType.Digital && pwmNames.Contains(pin.Name);
            bool isAnalog = pin.Type == PinType.Analog;
            if (!isPwm && !isAnalog) continue;
            if (!pin.Connections.Any()) continue;

            foreach (var conn in pin.Connections)
            {
                // The far end is whichever side of the connection is not this pin. otherComp stays
                // null when the far pin belongs to no engine component, and every type test on it
                // then simply fails.
                var other = conn.SourcePin == pin ? conn.TargetPin : conn.SourcePin;
                pinOwner.TryGetValue(other, out var otherComp);

                // Each wire yields at most one finding, chosen by the first matching branch. For
                // PWM pins, the power and ground tests come before the driver-output test. In the
                // sensor test, && binds tighter than ||, so it reads as (IR and "OUT") or
                // (ultrasonic and Echo/Trig).
                if (isPwm)
                {
                    if (other.Type == PinType.Power)
                        list.Add(($"🔴 أردوينو {pin.Name} (PWM~): موصل لـ VCC مباشرة — يعطّل الخرج ويضر الدائرة!", ErrorSeverity.Error));
                    else if (other.Type == PinType.Ground)
                        list.Add(($"🔴 أردوينو {pin.Name} (PWM~): موصل لـ GND مباشرة — إشارة PWM ميتة دائماً (LOW)!", ErrorSeverity.Error));
                    else if (otherComp is L298Driver && other.Name.StartsWith("OUT"))
                        list.Add(($"🔴 أردوينو {pin.Name} (PWM~): موصل لخرج الدرايفر ({other.Name}) — جهد المحرك سيحرق الأردوينو!", ErrorSeverity.Error));
                    else if (otherComp is InfraredSensor && other.Name == "OUT" ||
                             otherComp is UltrasonicSensor && other.Name is "Echo" or "Trig")
                        list.Add(($"⚠️ أردوينو {pin.Name} (PWM~): موصل لخرج حساس ({other.Name}) — تعارض في اتجاه الإشارة!", ErrorSeverity.Warning));
                }
                else // Analog
                {
                    // Analog pins test for a driver output first and only then for power or
                    // ground, and here power and ground are Warnings rather than Errors.
                    if (otherComp is L298Driver && other.Name.StartsWith("OUT"))
                        list.Add(($"🔴 أردوينو {pin.Name} (Analog): موصل لخرج الدرايفر ({other.Name}) — جهد المحرك سيحرق مدخل الأردوينو!", ErrorSeverity.Error));
                    else if (other.Type == PinType.Power)
                        list.Add(($"⚠️ أردوينو {pin.Name} (Analog): موصل لـ VCC مباشرة — سيقرأ دائماً 1023 بدون فائدة!", ErrorSeverity.Warning));
                    else if (other.Type == PinType.Ground)
                        list.Add(($"⚠️ أردوينو {pin.Name} (Analog): موصل لـ GND مباشرة — سيقرأ دائماً 0 بدون فائدة!", ErrorSeverity.Warning));
                    else if (otherComp is ArduinoUno && other.Type == PinType.Digital && other.Mode == PinMode.Output)
                        list.Add(($"⚠️ أردوينو {pin.Name} (Analog): موصل لخرج رقمي ({other.Name}) — الـ Analog سيقرأ HIGH/LOW فقط، مش إشارة Analog حقيقية!", ErrorSeverity.Warning));
                }
            }
        }

        return list;
    }

    /// <summary>
    /// يرجع قائمة بالمكونات الخطيرة التي سيحترق فيها شيء (للماحية الدائرة).
    /// </summary>
    public static List<(Component component, string msg)> GetCriticalDangers(SimulationEngine engine)
    {
        var dangers = new List<(Component, string)>();

        // Direct power↔ground short
        foreach (var conn in engine.Connections)
        {
            // Uses the same single-wire power-to-ground rule as BuildPolarityChecks, but reports
            // the first component owning either end pin.
            bool isShort =
                (conn.SourcePin.Type == PinType.Power  && conn.TargetPin.Type == PinType.Ground) ||
                (conn.SourcePin.Type == PinType.Ground && conn.TargetPin.Type == PinType.Power);
            if (!isShort) continue;
            var comp = engine.Components.FirstOrDefault(c => c.Pins.Contains(conn.SourcePin) || c.Pins.Contains(conn.TargetPin));
            dangers.Add((comp!, $"💥 قصر مباشر! ({conn.SourcePin.Name} ↔ {conn.TargetPin.Name}) — سيحترق المكوّن!"));
        }

        // Component polarity
        foreach (var comp in engine.Components)
        {
            // Only Error-level polarity findings are kept. Arduino pin-logic findings are not part
            // of this list.
            var checks = ComponentPolarityChecks(comp);
            foreach (var (msg, sev) in checks)
                if (sev == ErrorSeverity.Error)
                    dangers.Add((comp, msg));
        }

        return dangers;
    }

    // ── L298 / Code cross-validation helpers ─────────────────────────────────

    private static List<CodeBlock> CollectBlocksByType(IReadOnlyList<CodeBlock> blocks, CodeBlockType type)
    {
        // Depth-first: a block is added before any matches among its children, then its else
        // children, then its else-if branches.
        var result = new List<CodeBlock>();
        foreach (var b in blocks)
        {
            if (b.BlockType == type) result.Add(b);
            result.AddRange(CollectBlocksByType(b.Children,      type));
            result.AddRange(CollectBlocksByType(b.ElseChildren,  type));
            result.AddRange(CollectBlocksByType(b.ElseIfBranches, type));
        }
        return result;
    }

    private static bool IsArdPinLinkedToL298In(string? ardPinName, ArduinoUno ard, L298Driver l298)
    {
        // A null or unknown pin name means the block can't be linked, so it yields false instead
        // of failing.
        if (ardPinName == null) return false;
        var ardPin = ard.Pins.FirstOrDefault(p => p.Name == ardPinName);
        if (ardPin == null) return false;
        var l298InPins = new[] { l298.IN1, l298.IN2, l298.IN3, l298.IN4 };
        // True if any wire from this Arduino pin, in either direction, ends on one of the four
        // L298 input pins.
        return ardPin.Connections.Any(c =>
        {
            var other = c.SourcePin == ardPin ? c.TargetPin : c.SourcePin;
            return l298InPins.Contains(other);
        });
    }
}
