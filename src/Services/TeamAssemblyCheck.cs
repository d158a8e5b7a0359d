/*
 * Builds a readiness report for a team robot from up to three submitted parts: "builder" (the
 * chassis config), "wiring" and "coder". Run reads each part, then keeps the wiring's pin map only
 * when it is marked Strict. It fills four stations, in the order builder, wiring, link, coder. The
 * link and coder stations depend on that pin map and are marked pending while it is absent. Only
 * Error-level findings count against the result. Ready needs zero errors; Complete also needs
 * every station to be non-pending.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CylaRex.Engine;
using CylaRex.Models.Robot;
using static CylaRex.Services.TeamBuildService;

namespace CylaRex.Services;

/// <summary>
/// Deliberately shallow: a small team can't build to a blueprint, and
/// matching a drawing is a judgement call, not a pass/fail test. So this
/// only answers "what will actually stop it working?" — which parts never
/// turned up, which sensors the code will ever listen to on a pin that
/// isn't wired, and what the wiring drew that the chassis has no place for.
/// </summary>
public static class TeamAssemblyCheck
{
    /// <summary>
    /// One check's outcome. Notes and Ok lines sit in Findings beside errors, but only Error-level
    /// entries raise Errors.
    /// </summary>
    public sealed class Station
    {
        public string Key { get; init; } = "";
        public string Title { get; init; } = "";
        public List<TeamFinding> Findings { get; } = [];
        /// <summary>A check that had to be abandoned half-way (e.g. the
        /// wiring came from a version that kept no pin map). It does not
        /// count as an error.</summary>
        public bool Pending { get; set; }
        public int Errors => Findings.Count(x => x.Level == TeamFinding.Error);
    }

    /// <summary>
    /// Stations are added by Run, so ErrorsOf and PendingOf look them up by key and return 0 or
    /// false for a key that was never added.
    /// </summary>
    public sealed class Result
    {
        public List<Station> Stations { get; } = [];
        public int Errors => Stations.Sum(s => s.Errors);
        public bool Ready => Errors == 0;
        public int ErrorsOf(string key) => Stations.FirstOrDefault(s => s.Key == key)?.Errors ?? 0;
        public bool PendingOf(string key) => Stations.FirstOrDefault(s => s.Key == key)?.Pending ?? false;
        public bool Complete => Errors == 0 && Stations.All(s => !s.Pending);
    }

    /// <summary>
    /// A missing part comes back as null from GetValueOrDefault, and its timestamp falls back to 0.
    /// The link station is produced together with the builder station but is added after wiring, to
    /// keep the listed order.
    /// </summary>
    public static Result Run(Dictionary<string, PartInfo> parts)
    {
        var result = new Result();
        var builderPart = parts.GetValueOrDefault("builder");
        var wiringPart = parts.GetValueOrDefault("wiring");
        var coderPart = parts.GetValueOrDefault("coder");

        var cfg = Read<RobotConfig>(builderPart);
        var wiring = Read<WiringPart>(wiringPart);
        var code = Read<CoderPart>(coderPart);

        // A pin map not marked Strict is treated exactly like no pin map at all.
        var pins = wiring?.Pins is { Strict: true } p ? p : null;

        AssemblyStation(parts, cfg, wiring, pins, out var builderStation, out var linkStation);
        result.Stations.Add(builderStation);
        WiringStation(wiring, pins, out var wiringStation);
        result.Stations.Add(wiringStation);
        result.Stations.Add(linkStation);
        result.Stations.Add(CoderStation(code?.Blocks, pins, coderPart?.At ?? 0L, builderPart?.At ?? 0L, wiringPart?.At ?? 0L));
        return result;

    }

    /// <summary>
    /// Builder and link are built together because both need cfg. Without cfg, the builder station
    /// gets a single error and the link station is left pending with a note.
    /// </summary>
    private static void AssemblyStation(Dictionary<string, PartInfo> parts, RobotConfig? cfg, WiringPart? wiring, CircuitPinMap? pins, out Station builder, out Station link)
    {
        builder = new Station { Key = "builder", Title = "الهيكل والمكوّنات" };
        link = new Station { Key = "link", Title = "الهيكل ↔ التوصيلات" };

        if (cfg == null)
        {
            builder.Findings.Add(TeamFinding.Err("الهيكل لسه ما اتبعتش."));
            link.Pending = true;
            link.Findings.Add(TeamFinding.Note("بيتفحص لما الهيكل والتوصيلات يتبعتوا."));
            return;
        }

        // A slot only counts when both its position and its component type match.
        bool Has(SlotPosition pos, string type) =>
            cfg.Slots.Any(s => s.Position == pos && s.ComponentType == type);

        if (!Has(SlotPosition.LeftWheel, "DcMotor")) builder.Findings.Add(TeamFinding.Err("مفيش موتور على العجلة الشمال."));
        if (!Has(SlotPosition.RightWheel, "DcMotor")) builder.Findings.Add(TeamFinding.Err("مفيش موتور على العجلة اليمين."));
        if (!Has(SlotPosition.Top, "ArduinoL298N")) builder.Findings.Add(TeamFinding.Err("الأردوينو والدرايفر مش متركّبين فوق الشاسيه."));
        if (!Has(SlotPosition.Caster, "CasterWheel")) builder.Findings.Add(TeamFinding.Note("مفيش عجلة حرة — الروبوت بعجلتين بس مش هيتوازن."));

        // Only sensor slots are counted, so an IR part placed in a non-sensor position is ignored
        // here.
        int ir = Count(cfg, "IR");
        int us = Count(cfg, "Ultrasonic");

        if (cfg.HasQtr) builder.Findings.Add(TeamFinding.Note("لوحة QTR-8 لسه مش بتتفحص في وضع الفريق."));

        if (ir + us == 0 && !cfg.HasQtr)
            builder.Findings.Add(TeamFinding.Note("مفيش حساسات — الروبوت مش هيشوف العوائق."));

        // The caster and sensor notes never block this Ok line; only the three errors above do.
        // For example, two ultrasonic sensors and one IR sensor give "الهيكل كامل: " followed by
        // both names joined with " و", with the ultrasonic sensors first.
        if (builder.Errors == 0)
        {
            var names = new[] { us > 0 ? TeamWiringInspector.Sensors(us, "مسافة") : null,
                                ir > 0 ? TeamWiringInspector.Sensors(ir, "IR") : null }
                .Where(x => x != null).ToList();
            builder.Findings.Add(TeamFinding.Ok(names.Count == 0
                ? "الهيكل كامل" : "الهيكل كامل: " + string.Join(" و", names)));
        }

        // The comparison needs both the wiring's report and a strict pin map; missing either one
        // leaves the link station pending rather than failing it.
        if (wiring?.Report == null || pins == null)
        {
            link.Pending = true;
            link.Findings.Add(TeamFinding.Note("بيتفحص لما الهيكل والتوصيلات يتبعتوا."));
            return;
        }

        int irWired = Count(cfg, "IR"), usWired = Count(cfg, "Ultrasonic");
        // Each sensor kind is compared three ways: sensors mounted on the chassis, sensors with
        // correct pins in the map, and sensors drawn in the circuit.
        Match(link, "IR", irWired, pins.IrPins.Count, wiring.Report.IrTotal);
        Match(link, "مسافة", usWired, pins.UsPins.Count, wiring.Report.UsTotal);

        // The board check only runs when the circuit actually contains an Arduino.
        if (wiring.Report.HasArduino && wiring.Report.Nano != cfg.Nano)
            link.Findings.Add(TeamFinding.Err($"الهيكل عليه {(cfg.Nano ? "نانو" : "أونو")} والدايرة متوصّلة على {(wiring.Report.Nano ? "نانو" : "أونو")} — لازم نفس اللوحة."));

        // Assemble merges all parts into one config, so the actual pins can be listed for each
        // mounted IR or distance sensor. A sensor slot that is not wired is skipped without a
        // finding, since Match has already counted it.
        var allSensors = TeamBuildService.Assemble(parts);
        foreach (var s in allSensors.Slots.Where(s => RobotConfig.IsSensorSlot(s.Position) && s.ComponentType is "IR" or "Ultrasonic"))
        {
            if (!allSensors.SensorWired(s.Position)) continue;
            var (a, t, e) = allSensors.PinsFor(s.Position);
            link.Findings.Add(TeamFinding.Ok(s.ComponentType == "IR"
                ? $"IR {SlotName(s.Position)} ← {a}"
                : $"المسافة {SlotName(s.Position)} ← Trig {t} / Echo {e}"));
        }

        return;

        // An error is raised when more sensors are mounted than correctly wired. The wording
        // depends on whether some drawn sensors exist but are miswired. Mounted 3, wired 1, drawn
        // 2 reports that only 1 of the 3 is wired correctly. Mounted 3, wired 2, drawn 2 reports
        // that the extra one is not in the circuit. Otherwise, more drawn than mounted gives only
        // a note, and equal counts give nothing.
        void Match(Station st, string kind, int mounted, int wired, int drawn)
        {
            string S(int n) => TeamWiringInspector.Sensors(n, kind);
            if (mounted > wired)
                st.Findings.Add(TeamFinding.Err(drawn > wired
                    ? (wired == 0 ? $"على الروبوت {S(mounted)}، ومفيش ولا واحد متوصّل صح — مش هيقروا حاجة."
                                  : $"على الروبوت {S(mounted)}، واللي متوصّل منهم صح {S(wired)} — الباقي مش هيقرا حاجة.")
                    : $"على الروبوت {S(mounted)}، وفي الدايرة {S(drawn)} — الزيادة مش متوصّلة ومش هتقرا حاجة."));
            else if (drawn > mounted)
                st.Findings.Add(TeamFinding.Note($"في الدايرة {S(drawn)}، وعلى الروبوت {S(mounted)} — الزيادة مالهاش مكان على الشاسيه."));
        }
    }

    /// <summary>
    /// Unlike the link and coder stations, a missing report or non-strict pin map is an error here,
    /// asking the team to reopen and resend the wiring.
    /// </summary>
    private static void WiringStation(WiringPart? wiring, CircuitPinMap? pins, out Station st)
    {
        st = new Station { Key = "wiring", Title = "التوصيلات" };
        if (wiring == null)
        {
            st.Findings.Add(TeamFinding.Err("التوصيلات لسه ما اتبعتش — الروبوت مش هيتحرك من غير توصيل."));
            return;
        }
        if (wiring.Report == null || pins == null)
        {
            st.Findings.Add(TeamFinding.Err("التوصيلات دي اتبعتت من نسخة قديمة — افتحوها وابعتوها تاني عشان تتفحص."));
            return;
        }
        // Carry the inspector's own lines straight across: a team mid-build gets
        // the same words as a student working solo.
        st.Findings.AddRange(wiring.Report.Findings);
    }

    /// <summary>
    /// The checks short-circuit in order: no blocks, or an empty list, is an error; a missing pin
    /// map is pending; otherwise the code is checked.
    /// </summary>
    private static Station CoderStation(List<CodeBlock>? source, CircuitPinMap? pins, long codeAt, long builderAt, long wiringAt)
    {
        var st = new Station { Key = "coder", Title = "الكود ↔ التوصيلات" };
        var blocks = source?.ToList();

        if (blocks == null || blocks.Count == 0) { st.Findings.Add(TeamFinding.Err("الكود لسه ما اتبعتش.")); return st; }
        if (pins == null) { st.Pending = true; st.Findings.Add(TeamFinding.Note("بيتفحص على التوصيلات لما تتبعت.")); return st; }

        // The code is flagged as stale when it is older than the newer of the other two parts. For
        // example, codeAt 100, builderAt 150 and wiringAt 120 gives the note.
        if (codeAt < Math.Max(wiringAt, builderAt)) st.Findings.Add(TeamFinding.Note("الهيكل أو التوصيلات اتغيّروا بعد آخر كود — جرّبوا الكود تاني على الروبوت الحالي."));

        CheckCode(blocks, pins, st.Findings);
        return st;
    }

    private static void CheckCode(List<CodeBlock> blocks, CircuitPinMap pins, List<TeamFinding> f)
    {
        // Clone so resolving motor references never touches the team's own blocks.
        var copy = JsonSerializer.Deserialize<List<CodeBlock>>(JsonSerializer.Serialize(blocks)) ?? [];
        // Motor references are resolved on the clone, so the MotorControl checks below see the
        // resolved pin fields.
        CodeBlock.ResolveMotorReferences(copy);

        var all = new List<CodeBlock>();
        // The walk is depth-first and includes nested children, else-if branches and else
        // children, so every block is checked exactly once per occurrence.
        void Walk(IEnumerable<CodeBlock> list) { foreach (var x in list) { all.Add(x); Walk(x.Children); Walk(x.ElseIfBranches); Walk(x.ElseChildren); } }
        Walk(copy);

        // Else-if branches carry their own conditions, so they are treated like If and While when
        // collecting read pins.
        var loose = new HashSet<CodeBlock>(all.SelectMany(x => x.ElseIfBranches));

        var said = new HashSet<string>();
        // Findings are deduplicated by text, so many blocks misusing the same pin produce one
        // line.
        void F(TeamFinding x) { if (said.Add(x.Text)) f.Add(x); }

        var reads = new List<string?>();        // pins the code takes a value from
        var writes = new List<string?>();       // pins the code sends a value to
        // Sensor outputs (IR pins and Echo pins) are what the code may read. Driver pins and Trig
        // pins are what it may drive.
        var inputs = new HashSet<string?>(pins.IrPins.Concat(pins.UsPins.Select(u => u.Echo)));
        var outputs = new HashSet<string?>(new[] { pins.Ena, pins.In1, pins.In2, pins.Enb, pins.In3, pins.In4 }.Where(x => x != null).Select(x => x!)
                          .Concat(pins.UsPins.Select(u => u.Trig)));

        // These flags record which driver side, A or B, any motor block matched. They are used
        // below to warn about a robot that only spins.
        bool anyEnaA = false, anyEnaB = false, usedUltrasonic = false;
        foreach (var x in all)
        {
            var readsConditions = x.BlockType is CodeBlockType.If or CodeBlockType.While || loose.Contains(x);
            switch (x.BlockType)
            {
                case CodeBlockType.DigitalRead: case CodeBlockType.AnalogRead: reads.Add(x.SelectedPin); break;
                case CodeBlockType.DigitalWrite: case CodeBlockType.AnalogWrite: writes.Add(x.SelectedPin); break;
                case CodeBlockType.MapValue:
                    reads.Add(x.MapSourcePin);
                    writes.Add(x.MapTargetPin);
                    break;
                case CodeBlockType.SetVariable:
                    if (x.VariableFromPin) reads.Add(x.VariableSourcePin);
                    break;
                case CodeBlockType.UltrasonicRead:
                    usedUltrasonic = true;
                    // A distance read must match a wired sensor's Trig and Echo as an exact pair.
                    if (!pins.UsPins.Any(u => u.Trig == x.UltrasonicTrigPin && u.Echo == x.UltrasonicEchoPin))
                        F(TeamFinding.Err($"قراءة المسافة على Trig {x.UltrasonicTrigPin} / Echo {x.UltrasonicEchoPin} ومفيش حساس مسافة متوصّل كده."));
                    break;
                case CodeBlockType.MotorControl:
                {
                    // The block's two direction pins are matched against each driver pair, in
                    // either order. A reversed order is tagged with "!". For example, with In1=D7
                    // and In2=D8, a block using D8/D7 matches ("A!") and gets a reversed-direction
                    // note.
                    var in1 = x.MotorIn1Pin; var in2 = x.MotorIn2Pin;
                    (string? ena, string dir)? found =
                        in1 == pins.In1 && in2 == pins.In2 ? (pins.Ena, "A") :
                        in1 == pins.In2 && in2 == pins.In1 ? (pins.Ena, "A!") :
                        in1 == pins.In3 && in2 == pins.In4 ? (pins.Enb, "B") :
                        in1 == pins.In4 && in2 == pins.In3 ? (pins.Enb, "B!") : null;
                    var tag = string.IsNullOrWhiteSpace(x.MotorName) ? "" : $" ({x.MotorName})";
                    if (found == null)
                    {
                        // While the driver inputs are only partly wired, a block on
                        // one of them points at the unfinished wiring, not at the code.
                        var touchesDriver = (pins.In1 == null || pins.In2 == null || pins.In3 == null || pins.In4 == null)
                            && new[] { pins.In1, pins.In2, pins.In3, pins.In4 }.Any(p => p != null && (p == in1 || p == in2));
                        if (touchesDriver)
                            F(TeamFinding.Note($"بلوك الموتور{tag} على {in1}/{in2} — توصيل الموتور ده ناقص، شوف التوصيلات."));
                        else
                            F(TeamFinding.Err($"بلوك الموتور{tag} بيكتب على {in1}/{in2} — ده مش طرفين موتور في التوصيلات (A: {pins.In1 ?? "—"}/{pins.In2 ?? "—"} · B: {pins.In3 ?? "—"}/{pins.In4 ?? "—"})."));
                        break;
                    }
                    var (ena, raw) = found.Value;
                    var side = raw.TrimEnd('!');
                    if (side == "A") anyEnaA = true; else anyEnaB = true;
                    if (raw.EndsWith('!')) F(TeamFinding.Note($"بلوك الموتور{tag} عاكس IN1/IN2 — الموتور {side} هيلف عكس الاتجاه اللي في الكود."));
                    // A null EN pin means the enable is jumpered. Speeds of exactly 0 or 255 are
                    // not flagged in that case, only values strictly between them.
                    if (ena != null && x.MotorEnaPin != ena)
                        F(TeamFinding.Err($"الموتور {side} مش هيتحرك: EN متوصّل على {ena} والكود بيكتب السرعة على {x.MotorEnaPin}."));
                    else if (ena == null && x.MotorSpeed is > 0 and < 255)
                        F(TeamFinding.Note($"سرعة الموتور {side} في الكود مش هتأثر — EN عليه جمبر فالسرعة كاملة دايمًا."));
                    break;
                }
            }
            // ConditionPin is always collected; the second pin only when a logic operator is set.
            // Null entries can land in reads and are filtered out below.
            if (readsConditions)
            {
                reads.Add(x.ConditionPin);
                if (x.LogicOp != LogicOperator.None)  reads.Add(x.Condition2Pin);
                foreach (var t in ConditionTerm.Active(x.LogicOp, x.Condition2Pin, x.ExtraConditions))
                    reads.Add(t.Pin);
            }
        }

        // Reading the ULTRASONIC value only works on the real board when some block actually
        // triggers a measurement.
        if (reads.Contains("ULTRASONIC") && !all.Any(x => x.BlockType == CodeBlockType.UltrasonicRead))
            F(TeamFinding.Err("الكود بيستخدم ULTRASONIC من غير بلوك Ultrasonic Read — على الأردوينو الحقيقي المسافة هتفضل صفر."));

        // Each read is classified in order: an encoded Trig/Echo pair, the literal ULTRASONIC,
        // then any plain pin name that matches PinRx. Anything else, such as a variable name,
        // passes without a finding.
        foreach (var r in reads)
        {
            if (SimulationEngine.TryParseUsPin(r, out var rt, out var re))
            {
                usedUltrasonic = true;
                if (!pins.UsPins.Any(u => u.Trig == rt && u.Echo == re))
                    F(TeamFinding.Err($"الكود بيقرا المسافة من Trig {rt} / Echo {re} ومفيش حساس مسافة متوصّل كده."));
            }
            else if (r == "ULTRASONIC")
            {
                usedUltrasonic = true;
                if (pins.UsPins.Count == 0)
                    F(TeamFinding.Err("الكود بيقرا المسافة ومفيش حساس مسافة متوصّل."));
            }
            else if (r != null && PinRx.IsMatch(r) && !inputs.Contains(r))
                F(outputs.Contains(r)
                    ? TeamFinding.Err($"الكود بيقرا {r} — ده طرف بيطلّع أوامر، مش حساس.")
                    : TeamFinding.Err($"الكود بيقرا {r} ومفيش حساس متوصّل عليه — الطرف السايب قيمته مش مضمونة."));
        }

        // Writes to a sensor output are errors. Writes to an unconnected pin are only notes, and
        // D13 is exempt from that note.
        foreach (var r in writes)
        {
            if (r is not { } w || !PinRx.IsMatch(w)) continue;
            if (inputs.Contains(w))
                F(TeamFinding.Err($"الكود بيكتب على {w} وده خرج حساس — الاتنين هيشدّوا الطرف عكس بعض."));
            else if (!outputs.Contains(w) && w != "D13")
                F(TeamFinding.Note($"الكود بيكتب على {w} ومفيش حاجة متوصّلة عليه."));
        }

        // The one-sided warning only considers MotorControl blocks; code driving motors purely
        // through raw writes is not checked for balance.
        if (!all.Any(x => x.BlockType is CodeBlockType.DigitalWrite or CodeBlockType.AnalogWrite or CodeBlockType.MotorControl))
            F(TeamFinding.Err("الكود مافيهوش أوامر للموتورات — الروبوت مش هيتحرك."));
        else if (all.Any(x => x.BlockType == CodeBlockType.MotorControl) && anyEnaA != anyEnaB)
            F(TeamFinding.Note($"الكود بيحرّك الموتور {(anyEnaA ? "A" : "B")} بس — الروبوت هيلف حوالين نفسه."));
        // This note is skipped as soon as any distance read happens, or any read hits a sensor
        // output.
        if (!usedUltrasonic && pins.IrPins.Count + pins.UsPins.Count > 0 && !reads.Any(r => r != null && inputs.Contains(r)))
            F(TeamFinding.Note("في حساسات متوصّلة والكود مش بيقرا أي واحد منهم."));

        // The Ok line is added straight to f, bypassing deduplication. The stale-code note does
        // not prevent it, because only Error-level findings do.
        if (f.All(x => x.Level != TeamFinding.Error))
            f.Add(TeamFinding.Ok("كل الأطراف اللي الكود بيستخدمها متوصّلة صح."));

    }

    private static int Count(RobotConfig cfg, string type)
        => cfg.Slots.Count(s => s.ComponentType == type && RobotConfig.IsSensorSlot(s.Position));

    /// <summary>
    /// Matches D followed by one or two digits, or A followed by one digit. "D13" and "A0" match;
    /// "A10" and "d5" do not.
    /// </summary>
    private static readonly Regex PinRx = new("^(D\\d{1,2}|A\\d)$", RegexOptions.Compiled);

    /// <summary>
    /// Only the five front sensor positions have names; any other position yields an empty string.
    /// </summary>
    private static string SlotName(SlotPosition p) => p switch
    {
        SlotPosition.FrontFarLeft => "أقصى الشمال",
        SlotPosition.FrontLeft => "الشمال",
        SlotPosition.FrontCenter => "النص",
        SlotPosition.FrontRight => "اليمين",
        SlotPosition.FrontFarRight => "أقصى اليمين",
        _ => ""
    };
}
