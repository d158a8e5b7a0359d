using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Models.Robot;
using CylaRex.Services;

namespace CylaRex.Services;

// Checks a team's own wiring every time they Start:
//   • the Arduino is there
//   • the motor driver has power and a shared ground, each motor sits on one output pair,
//     and the driver's IN/EN pins reach the Arduino
//   • every sensor is wired to 5V, GND and an Arduino pin
//
// Findings are written in plain language for teachers. Everything is decided from wire
// connectivity: each pin's net is followed through the wire list, so the Arduino pin a
// part uses comes from the wiring, never from a guess.
public static class TeamWiringInspector
{
    static readonly HashSet<string> Pwm = new(ArduinoUno.PwmPinNames);

    public static (CircuitPinMap Map, TeamWiringReport Report) Inspect(
        SimulationEngine engine, IReadOnlyList<Component> leftToRight, Func<Component, string>? where = null)
    {
        // Strict marks the map as coming purely from the wiring; unset entries stay null rather
        // than falling back to defaults.
        var map = new CircuitPinMap { Strict = true };
        var report = new TeamWiringReport();
        var f = report.Findings;

        report.IrTotal = leftToRight.OfType<InfraredSensor>().Count();
        report.UsTotal = leftToRight.OfType<UltrasonicSensor>().Count();

        var arduino = engine.Components.OfType<ArduinoUno>().FirstOrDefault();
        if (arduino is null)
        {
            f.Add(TeamFinding.Err("مفيش أردوينو في الدايرة — هو اللي بيشغّل الكود."));
            // Without an Arduino no pin can be traced, so the empty map is returned with only this
            // finding.
            return (map, report);                                  // nothing else to check
        }
        report.HasArduino = true;
        report.Nano = arduino.IsNano;

        // Each net is walked once and cached for every pin on it, so asking
        // "who does this pin talk to" costs nothing after the first time.
        var nets = new Dictionary<Pin, HashSet<Pin>>();
        HashSet<Pin> Net(Pin p)
        {
            if (nets.TryGetValue(p, out var hit)) return hit;

            var net = new HashSet<Pin> { p };
            var queue = new Queue<Pin>();
            queue.Enqueue(p);
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                foreach (var c in cur.Connections)
                {
                    // A wire's two ends are both pins; whichever end is not the current pin is the
                    // neighbour, so the walk follows wires in either direction.
                    var other = ReferenceEquals(c.SourcePin, cur) ? c.TargetPin : c.SourcePin;
                    if (net.Add(other)) queue.Enqueue(other);
                }
            }
            // Every pin reached shares the same set instance, so a later lookup from any pin on
            // this net returns at once without another walk.
            foreach (var q in net) nets[q] = net;
            return net;
        }

        var ardSignal = arduino.Pins.Where(p => p.Type is PinType.Digital or PinType.Analog).ToHashSet();
        var batteries = engine.Components.OfType<Battery9V>().ToList();
        var logic5V = new HashSet<Pin> { arduino.VCC5V, arduino.VCC33 };
        // The pattern match always succeeds, so raw always holds every battery's positive terminal
        // plus VIN; the empty-set branch is never taken.
        var raw = batteries.Select(b => b.Positive) is var p1 ? new HashSet<Pin>(p1) { arduino.VIN } : new HashSet<Pin>();
        var gnd = new HashSet<Pin> { arduino.GND, arduino.GND2 };
        // Sensor grounds may return to either Arduino ground or a battery negative, while the
        // driver's ground must reach an Arduino ground.
        var nd = new HashSet<Pin>(gnd.Concat(batteries.Select(b => b.Negative)));

        string? ArdSignal(Pin p) => Net(p).FirstOrDefault(ardSignal.Contains)?.Name;
        bool On(Pin p, HashSet<Pin> set) => Net(p).Overlaps(set);

        // A pin may serve only one purpose; a second use of the same pin is reported.
        var used = new Dictionary<string, string>();
        void Use(string pin, string what)
        {
            if (used.TryGetValue(pin, out var first))
                f.Add(TeamFinding.Err($"{pin} متوصّل عليه حاجتين ({first} و{what}) — كل طرف لحاجة واحدة بس."));
            else used[pin] = what;
        }

        // Critical dangers come from the circuit validator, so every screen reports the same ones.
        foreach (var (_, lead) in CircuitValidator.GetCriticalDangers(engine))
            f.Add(TeamFinding.Err(CleanLead(lead)));

        // A motor wired STRAIGHT onto an Arduino pin doesn't spin — and the pin burns.
        // Motors belong on the L298N's OUT pins, with the Arduino steering them.
        var motors = engine.Components.OfType<DcMotor>().ToList();
        foreach (var mot in motors)
            if (ArdSignal(mot.MotorPlus) is not null || ArdSignal(mot.MotorMinus) is not null)
                f.Add(TeamFinding.Err("موتور متوصّل بطرف أردوينو مباشرة — الطرف مايقدرش يدّي تيار موتور ويتحرق. الموتور بيتوصّل على مخارج الدرايفر."));

        // ---- The motor driver: its own power, its own ground, named pins. ----
        var drv = engine.Components.OfType<L298Driver>().FirstOrDefault();
        if (drv is null)
        {
            f.Add(TeamFinding.Err("مفيش درايفر موتورات (L298N) — الأردوينو لوحده مايقدرش يشغّل الموتورات."));
        }
        else
        {
            var vccRaw = On(drv.VCC, raw);
            // Battery voltage wins: a VCC net touching both battery and 5V counts as battery-fed,
            // so only one of the two power findings is raised.
            var vccLogic = !vccRaw && On(drv.VCC, logic5V);
            var drvGndOk = On(drv.GND, gnd);
            // Only a driver fed from battery voltage must return to a battery's negative; with no
            // batteries, or with VCC not on battery voltage, this check passes.
            var battOk = batteries.Count == 0 || !vccRaw || batteries.Any(b => On(drv.GND, new HashSet<Pin> { b.Negative }));

            if (!vccRaw && !vccLogic)
                f.Add(TeamFinding.Err("الدرايفر مش واخد كهربا (VCC) — وصّل موجب البطارية على VCC بتاع الدرايفر."));
            else if (vccLogic)
                f.Add(TeamFinding.Note("الدرايفر واخد كهربته من 5V الأردوينو. الموتورات الحقيقية محتاجة بطارية على VCC الدرايفر — 5V الأردوينو مش كفاية."));

            if (!drvGndOk)
                f.Add(TeamFinding.Err("GND الدرايفر مش متوصّل بـGND الأردوينو — من غير أرضي مشترك أوامر الأردوينو مالهاش مرجع والموتور مش هيستجيب."));
            if (!battOk)
                f.Add(TeamFinding.Err("سالب البطارية مش راجع على GND الدرايفر — الدايرة مش مقفولة، فمفيش تيار للموتورات."));

            map.DriverPowered = (vccRaw || vccLogic) && drvGndOk && battOk;

            // Each motor belongs on ONE output pair: OUT1/OUT2 one side, OUT3/OUT4 the other.
            bool SamePair(Pin a, Pin b) => motors.Any(m =>
                On(a, new HashSet<Pin> { m.MotorPlus }) && On(b, new HashSet<Pin> { m.MotorMinus })
             || On(a, new HashSet<Pin> { m.MotorMinus }) && On(b, new HashSet<Pin> { m.MotorPlus }));

            map.MotorA = SamePair(drv.OUT1, drv.OUT2);
            map.MotorB = SamePair(drv.OUT3, drv.OUT4);
            if (!map.MotorA) f.Add(TeamFinding.Err("الموتور الشمال (A) مش متوصّل على OUT1 وOUT2 بتوع الدرايفر."));
            if (!map.MotorB) f.Add(TeamFinding.Err("الموتور اليمين (B) مش متوصّل على OUT3 وOUT4 بتوع الدرايفر."));

            // Without PWM on the enable pin a motor is either at full speed or stopped,
            // and the team is told why.
            void SideMotor(string name, Pin ena, Pin inA, Pin inB, string enaName, string aName, string bName,
                Action<string?> setEn, Action<string?> setA, Action<string?> setB)
            {
                var ra = ArdSignal(inA);
                var rb = ArdSignal(inB);

                if (ra is null && rb is null)
                    f.Add(TeamFinding.Err($"{aName} و{bName} مش متوصّلين بالأردوينو — الموتور {name} مش هياخد أوامر."));
                else if (ra is null || rb is null)
                    f.Add(TeamFinding.Err((ra is null ? aName : bName) + " مش متوصّل بالأردوينو — الطرف السايب قيمته مش مضمونة، والموتور " + name + " مش هيتحكّم فيه صح."));

                // A6/A7 on the Nano are analog inputs only and cannot drive a direction pin.
                foreach (var (r, what) in new[] { (ra, aName), (rb, bName) })
                {
                    if (r is null) continue;
                    if (ArduinoUno.IsAnalogOnlyPin(r))
                        f.Add(TeamFinding.Err($"{what} على {r} — الطرف ده في النانو قراءة تناظرية بس، مايطلّعش أوامر."));
                    else
                        Use(r, what);
                }

                // Analog-only pins are reported above and left unmapped, so the map never names a
                // pin that cannot drive an output.
                setA(ra is not null && !ArduinoUno.IsAnalogOnlyPin(ra) ? ra : null);
                setB(rb is not null && !ArduinoUno.IsAnalogOnlyPin(rb) ? rb : null);

                // ENA tied to a supply overrides any Arduino pin on the same net, so no enable pin
                // is mapped or claimed in that case.
                if (On(ena, logic5V) || On(ena, raw))
                {
                    setEn(null);
                    f.Add(TeamFinding.Note(enaName + " على 5V زي الجمبر: الموتور " + name + " سرعته كاملة دايمًا، والسرعة في الكود مش هتأثر."));
                    return;
                }

                // An enable pin on a non-PWM pin is still mapped; the team is only told that
                // speeds in between will not work.
                if (ArdSignal(ena) is { } enPin)
                {
                    if (ArduinoUno.IsAnalogOnlyPin(enPin))
                    {
                        setEn(null);
                        f.Add(TeamFinding.Err($"{enaName} على {enPin} — الطرف ده في النانو قراءة تناظرية بس، مايطلّعش أوامر."));
                        return;
                    }
                    Use(enPin, enaName);
                    setEn(enPin);
                    if (!Pwm.Contains(enPin))
                        f.Add(TeamFinding.Note($"{enaName} على {enPin} وده مش طرف PWM (~) — الموتور {name} يا شغّال بسرعة كاملة يا واقف، من غير سرعات وسط."));
                }
                else
                {
                    setEn(null);
                    f.Add(TeamFinding.Note(enaName + " مش متوصّل: على الموديول الحقيقي لازم الجمبر يفضل متركّب عليه، والموتور " + name + " سرعته كاملة دايمًا."));
                }
            }
            SideMotor("A", drv.ENA, drv.IN1, drv.IN2, "ENA", "IN1", "IN2",
                v => map.Ena = v, v => map.In1 = v, v => map.In2 = v);
            SideMotor("B", drv.ENB, drv.IN3, drv.IN4, "ENB", "IN3", "IN4",
                v => map.Enb = v, v => map.In3 = v, v => map.In4 = v);

            // The summary appears only when both motors sit on their output pairs, the driver is
            // powered and all four direction pins are mapped.
            if (map.MotorA && map.MotorB && map.DriverPowered && map.In1 != null && map.In2 != null && map.In3 != null && map.In4 != null)
                f.Add(TeamFinding.Ok($"الموتورات: A على {map.In1}/{map.In2} · B على {map.In3}/{map.In4}"));
        }

        // Checked outside the driver branch, so a circuit without a driver still reports a missing
        // motor.
        if (motors.Count < 2)
            f.Add(TeamFinding.Err((motors.Count == 0 ? "مفيش موتورات في الدايرة" : "في الدايرة موتور واحد بس") + " — الروبوت محتاج موتورين."));

        // Sensors are numbered left to right, in the order the caller lays them out,
        // so "the 3rd one" is unambiguous.
        int ir = 0, us = 0;
        foreach (var s in leftToRight)
        {
            if (s is not (InfraredSensor or UltrasonicSensor)) continue;
            bool isUs = s is UltrasonicSensor;
            string name = isUs ? "حساس المسافة" : "حساس IR";
            // Totals come from the caller's list, so numbering and "more than one" agree with the
            // order in which sensors are counted.
            int total = isUs ? report.UsTotal : report.IrTotal;
            int number = isUs ? ++us : ++ir;
            string? place = where?.Invoke(s);

            Pin pPlus, pMinus;
            switch (s)
            {
                case InfraredSensor ir2: pPlus = ir2.VCC; pMinus = ir2.GND; break;
                case UltrasonicSensor u: pPlus = u.VCC; pMinus = u.GND; break;
                default: continue;
            }

            var us2 = s as UltrasonicSensor;
            var pins = (us2 == null ? new[] { ("OUT", ((InfraredSensor)s).OUT) } : new[] { ("Trig", us2.Trig), ("Echo", us2.Echo) })
                       .Select(x => (x.Item1, ArdSignal(x.Item2))).ToList();

            bool vccRaw   = On(pPlus, raw);
            bool vccLogic = !vccRaw && On(pPlus, logic5V);
            bool gndOk    = On(pMinus, nd);

            // A sensor counts as wholly unwired only when neither supply pin has any wire at all;
            // a wire to nowhere useful still yields the detailed missing-wire finding.
            if (!vccLogic && !vccRaw && !gndOk && pins.All(x => x.Item2 == null)
                && pPlus.Connections.Count == 0 && pMinus.Connections.Count == 0)
            {
                f.Add(TeamFinding.Err($"فيه {name} مش متوصّل خالص{(place == null ? "" : " " + place)} — وصّله أو امسحه من الدايرة."));
                continue;
            }

            // The sensor is named by its first wired signal pin when there is one, otherwise by
            // its place, otherwise by its left-to-right number; the number is shown only when
            // there is more than one of that kind.
            var chosen = pins.FirstOrDefault(x => x.Item2 != null);
            string oWhat = chosen.Item2 != null
                ? $"{name} اللي {chosen.Item1} بتاعه على {chosen.Item2}"
                : place != null ? name + " " + place
                : total > 1 ? name + " رقم " + Ar(number) + " من الشمال"
                : name;

            if (vccRaw)
                f.Add(TeamFinding.Err(oWhat + " واخد VCC من جهد البطارية — الحساس بيشتغل على 5V وهيتحرق."));

            var missing = new List<string>();
            if (!vccLogic && !vccRaw) missing.Add("VCC من 5V");
            if (!gndOk) missing.Add("GND");
            missing.AddRange(pins.Where(x => x.Item2 == null).Select(x => x.Item1 + " للأردوينو"));
            if (missing.Count > 0)
                f.Add(TeamFinding.Err(oWhat + " ناقصه سلك " + string.Join(" وسلك ", missing) + " — كده مش هيشتغل."));

            // Reached only when every signal pin is wired, so the analog-only test never sees a
            // null pin name; the sensor is then left out of the map.
            if (!vccRaw && missing.Count == 0 && pins.Any(x => ArduinoUno.IsAnalogOnlyPin(x.Item2)))
            {
                f.Add(TeamFinding.Err(oWhat + " — A6 وA7 في النانو قراءة تناظرية بس، مينفعوش للحساس ده."));
                continue;
            }
            // Only sensors that are fully and correctly wired reach the map, and each of their
            // pins is claimed so clashes with motor pins are reported.
            if (vccRaw || missing.Count > 0) continue;

            foreach (var (label, pin) in pins) Use(pin!, name + " " + label);
            if (s is UltrasonicSensor) { map.UsPins.Add(new UsPinPair { Trig = pins[0].Item2!, Echo = pins[1].Item2! }); f.Add(TeamFinding.Ok($"{name} ← Trig {pins[0].Item2} / Echo {pins[1].Item2}")); }
            else if (!map.IrPins.Contains(pins[0].Item2!)) { map.IrPins.Add(pins[0].Item2!); f.Add(TeamFinding.Ok(name + " ← " + pins[0].Item2)); }
        }

        return (map, report);
    }

    static string CleanLead(string s)
    {
        // Skips any leading non-letter characters of the validator's text; an input with no letter
        // gives an empty string.
        int i = 0; while (i < s.Length && !char.IsLetter(s[i])) i++; return s[i..];
    }
    /// <summary>
    /// Maps each decimal digit to its Arabic-Indic form by adding its offset to U+0660, e.g. 12
    /// becomes "١٢". Only digits are expected; a minus sign would not map to a digit.
    /// </summary>
    public static string Ar(int n) => new(n.ToString().Select(c => (char)(0x0660 + (byte)c - '0')).ToArray());

    /// <summary>
    /// Follows Arabic counting: a special form for 1 and 2, plural for 3 to 10, and singular again
    /// above 10, e.g. 11 gives "١١ حساس".
    /// </summary>
    public static string Sensors(int n, string kind) => n switch
    {
        0     => "ولا حساس " + kind,
        1     => "حساس " + kind + " واحد",
        2     => "حساسين " + kind,
        <= 10 => Ar(n) + " حساسات " + kind,
        _     => Ar(n) + " حساس " + kind,
    };
}
