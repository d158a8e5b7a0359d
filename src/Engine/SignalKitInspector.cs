/*
 * Checks a simulated circuit against an exercise by first grouping every wired-together pin with a
 * union-find keyed on object identity, then running checks in a fixed order: board, required board
 * pins, button, potentiometer, then LEDs for each requested pin. The first failed check returns at
 * once through Bad, so later checks assume the earlier ones passed. On success the Result carries
 * the matched parts and the LEDs found on each pin, which LedBrightness and Result.Colors read
 * afterwards.
 */
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Engine;

/// <summary>
/// يقرا دايرة المستخدم من المحرّك (اللوحة + الزراير + المتغيّرات + اللمبات + المقاومات + الأسلاك) ويرجّع: هل
/// هي الدايرة اللي نطلبها ولا لأ، زرارها فين، نوع الدخل، وألوان اللمبات.
/// لو فيه غلط بيرجّع أول مشكلة بجملة بتشرح إزاي تتصلّح.
/// </summary>
public static class SignalKitInspector
{
    /// <summary>
    /// These names are matched exactly against the board's pin Name values.
    /// </summary>
    public const string ButtonPin = "D2";
    public const string PotPin = "A0";
    public const string LedPin = "D9";

    public const string KindButton = "button";
    public const string KindPot = "pot";
    /// <summary>لعبة الكروت: صفّ من اللمبات، والمدخلات المطلوبة حسب الكارد.</summary>
    public const string KindCards = "cards";

    /// <summary>صفّ اللمبات اللي بتتفحص في لعبة الكروت.</summary>
    public static readonly string[] LampPins = new[] { LedPin, "D10", "D11" };

    public static Result Inspect(
        SimulationEngine engine,
        string kind = KindButton,
        bool requireResistor = false,
        IReadOnlyCollection<string>? needs = null)
    {
        // بيقبل «pot» و cards بس؛ أي قيمة تانية = زرار.
        kind = kind is KindPot or KindCards ? kind : KindButton;
        // Button kind wants only the button, pot kind only the potentiometer, and cards wants both
        // unless needs overrides them.
        bool wantsButton = kind != KindPot;
        bool wantsPot = kind != KindButton;
        // في لعبة الكروت، `needs` بتحدّد الزرار ("btn") والمتغيّر ("pot") واللمبات
        // المطلوبة جنب D9. غيابها = زرار ومتغيّر ولمبة D9 بس.
        bool haveNeeds = kind == KindCards && needs is { Count: > 0 };
        if (haveNeeds)
        {
            // The button is requested by "btn" but the potentiometer by "pot", and lamps by their
            // pin names. For example, needs {"pot","D11"} gives no button, a potentiometer, and
            // LEDs on D9 and D11.
            wantsButton = needs!.Contains("btn");
            wantsPot = needs!.Contains(KindPot);
        }

        // The pins keep LampPins order and always include D9, which is why ledsByPin[LedPin] is
        // present when the final Result is built.
        string[] ledPins = haveNeeds
            ? LampPins.Where(p => needs!.Contains(p) || p == LedPin).ToArray()
            : new[] { LedPin };
        // Failure results carry empty part lists, and LedPins keeps its empty default, so Colors
        // gives null for every pin.
        Result Bad(string problem) => new(
            kind, problem,
            Array.Empty<CylaRex.Models.Components.Button>(),
            Array.Empty<Potentiometer>(),
            Array.Empty<Led>());

        // 1) اللوحة والأطراف المطلوبة موجودين
        var uno = engine.Arduino;
        if (uno is null)
        {
            return Bad("محتاجين لوحة أردوينو في الدايرة.");
        }

        var d2 = uno.Pins.FirstOrDefault(p => p.Name == ButtonPin);
        var a0 = uno.Pins.FirstOrDefault(p => p.Name == PotPin);
        var anode = uno.Pins.FirstOrDefault(p => p.Name == LedPin);
        // All three pins must exist on the board whatever the kind, even if the exercise uses only
        // some of them.
        if (d2 is null || a0 is null || anode is null)
        {
            return Bad("اللوحة دي مفيهاش الأطراف المطلوبة (D2 وA0 وD9).");
        }

        // 2) الأسلاك: النقط المتوصّلة ببعض بتبقى مجموعة واحدة
        var parent = new Dictionary<Pin, Pin>(ReferenceEqualityComparer.Instance);

        // A pin not seen before becomes its own root, so unwired pins form single-pin groups. The
        // loop does path halving: each visited node is pointed at its grandparent, which shortens
        // later lookups.
        Pin Find(Pin p)
        {
            if (!parent.ContainsKey(p))
            {
                parent[p] = p;
            }

            while (!ReferenceEquals(p, parent[p]))
            {
                parent[p] = parent[parent[p]];
                p = parent[p];
            }

            return p;
        }

        void Union(Pin a, Pin b)
        {
            var ra = Find(a);
            var rb = Find(b);
            if (!ReferenceEquals(ra, rb))
            {
                // The root of a is hung under the root of b. No rank is kept, and the grouping
                // comes out the same either way.
                parent[ra] = rb;
            }
        }

        // Every wire is merged before any check runs, so all later Joined calls see the complete
        // connectivity.
        foreach (var wire in engine.Connections)
        {
            Union(wire.SourcePin, wire.TargetPin);
        }

        var resistors = engine.Components.OfType<Resistor>().ToList();

        bool Joined(Pin a, Pin b) => ReferenceEquals(Find(a), Find(b));

        // GND and GND2 are separate board pins, so a pin counts as grounded if it shares a group
        // with either one.
        bool TouchesGrounds(Pin p) => Joined(p, uno.GND) || Joined(p, uno.GND2);
        bool TouchesVcc(Pin p) => Joined(p, uno.VCC5V);

        // هل الطرف p بيوصل للهدف بسلك، أو من خلال مقاومة واحدة.
        // viaResistor = true لو عدّى بمقاومة.
        bool StartsAt(Pin p, Func<Pin, bool> target, out bool viaResistor)
        {
            viaResistor = false;
            if (target(p))
            {
                return true;
            }

            // Only a single resistor hop is followed, and the first resistor that bridges p to the
            // target decides the answer.
            foreach (var resistor in resistors)
            {
                // Example: the LED anode is wired to resistor PinA, and PinB is wired to D9. Then
                // throughA is true and viaResistor is set.
                bool throughA = Joined(resistor.PinA, p) && target(resistor.PinB);
                bool throughB = Joined(resistor.PinB, p) && target(resistor.PinA);
                if (throughA || throughB)
                {
                    viaResistor = true;
                    return true;
                }
            }

            return false;
        }

        // 3) الزرار: رجل واصلة بالطرف D2، والتانية بـGND أو 5V
        var buttons = new List<CylaRex.Models.Components.Button>();
        if (wantsButton)
        {
            var onD2 = engine.Components.OfType<CylaRex.Models.Components.Button>()
                .Where(b => Joined(b.Pin1, d2!) || Joined(b.Pin2, d2!))
                .ToList();
            // Buttons count as on D2 when either leg shares D2's group.
            if (onD2.Count == 0)
            {
                return Bad("وصّلوا رجل من الزرار بالطرف D2 — ده الزرار اللي الاستاد هيضغطه.");
            }

            buttons = onD2.Where(b =>
            {
                Pin other = Joined(b.Pin1, d2!) ? b.Pin2 : b.Pin1;
                // Either supply rail is accepted because the required code mode (pull-up or
                // pull-down) follows from which rail is used.
                return TouchesGrounds(other) || TouchesVcc(other);
            }).ToList();

            if (buttons.Count == 0)
            {
                return Bad("رجل الزرار التانية لازم تتوصّل بـGND (ومعاها INPUT_PULLUP في الكود)، أو بـ5V ومعاها مقاومة pull-down.");
            }
        }
        
        // 4) المتغيّر: وسطه واصل A0، أطرافه واحدة على 5V وواحدة على GND
        var pots = new List<Potentiometer>();
        if (wantsPot)
        {
            // Only the wiper's group is checked against A0 here; the ends are checked below.
            var onA0 = engine.Components.OfType<Potentiometer>()
                .Where(p => Joined(p.Wiper, a0!))
                .ToList();
            if (onA0.Count == 0)
            {
                // لو المتغيّر واصل A0 بطرفه مش بوسطه، توجيه مختلف عن «وصّل الوسط»:
                // الاستاد بيغيّر دوران الوسط، مش الرجلين الجنبيتين.
                bool asEnds = engine.Components.OfType<Potentiometer>()
                    .Any(p => Joined(p.VCC, a0!) || Joined(p.GND, a0!));
                return Bad(asEnds
                    ? "الرجل اللي في النص في المقاومة المتغيرة هي اللي تتوصّل بـA0، مش رجل من الطرفين."
                    : "وصّلوا الرجل اللي في النص في المقاومة المتغيرة بالطرف A0 — دي اللي الاستاد هيلفّها.");
            }

            // The ends may be wired either way round, but one must reach 5V and the other ground.
            // Both ends on the same rail is rejected.
            pots = onA0.Where(p =>
                    (TouchesVcc(p.VCC) && TouchesGrounds(p.GND))
                    || (TouchesVcc(p.GND) && TouchesGrounds(p.VCC)))
                .ToList();
            if (pots.Count == 0)
            {
                return Bad("رجلين الطرف في المقاومة المتغيرة: واحدة بـ5V والتانية بـGND.");
            }
        }


        // 5) اللمبات: لكل طرف في ledPins — anode واصل الطرف، cathode واصل GND، لمبة
        // واحدة على الأقل. requireResistor من غير مقاومة على المسار = «حطّوا مقاومة».
        var ledsByPin = new Dictionary<string, IReadOnlyList<Led>>();
        foreach (var pinName in ledPins)
        {
            var anodePin = uno.Pins.FirstOrDefault(p => p.Name == pinName);
            // D9 was checked earlier, but D10 and D11 may be missing from the board.
            if (anodePin is null)
            {
                return Bad("اللوحة دي مفيهاش الطرف " + pinName + ".");
            }

            var leds = new List<Led>();
            bool missingResistor = false;
            bool reversed = false;
            foreach (var led in engine.Components.OfType<Led>())
            {
                bool goodAnode = StartsAt(led.Anode, p => Joined(p, anodePin), out bool viaResistor);
                // A resistor on either the anode or the cathode side satisfies requireResistor.
                bool goodCathode = StartsAt(led.Cathode, TouchesGrounds, out bool cathodeViaResistor);
                if (goodAnode && goodCathode)
                {
                    if (viaResistor || cathodeViaResistor || !requireResistor)
                    {
                        leds.Add(led);
                    }
                    else
                    {
                        // A correctly oriented LED without a resistor is not counted. It only
                        // flags the message used if no LED qualifies.
                        missingResistor = true;
                    }

                    continue;
                }

                // لمبة طرفيها مقلوبين: كانت هتبقى صح لو اتعكست.
                bool swapped = StartsAt(led.Cathode, p => Joined(p, anodePin), out _)
                    && StartsAt(led.Anode, TouchesGrounds, out _);
                if (swapped)
                {
                    reversed = true;
                }
            }

            if (leds.Count == 0)
            {
                // Message priority: a reversed LED wins over a missing resistor, which wins over
                // the generic wiring hint. These messages appear only when no LED on this pin
                // qualified.
                return Bad(reversed
                    ? "اللمبة اللي على " + pinName + " متوصّلة بالعكس: الرجل الطويلة (+) ناحية " + pinName + " والقصيرة (−) ناحية GND."
                    : missingResistor
                        ? "حطّوا مقاومة مع اللمبة اللي على " + pinName + " (٢٢٠ أوم مثلًا) — من غيرها اللمبة والطرف ممكن يتحرقوا في الحقيقة."
                        : "وصّلوا لمبة: الرجل الطويلة (+) بالطرف " + pinName + " والقصيرة (−) بـGND.");
            }

            ledsByPin[pinName] = leds;
        }

        // Leds holds only the D9 list; LedPins holds the lists for every pin that was checked.
        return new Result(
            kind,
            null,
            buttons,
            pots,
            ledsByPin[LedPin])
        { LedPins = ledsByPin };
    }

    /// <summary>أعلى سطوع بين لمبات الطرف D9 في النتيجة — صفر لو مفيش.</summary>
    public static float LedBrightness(Result kit)
    {
        // Starting at zero means an empty list gives 0 and negative brightness values never win.
        float best = 0f;
        foreach (var led in kit.Leds)
        {
            if (led.Brightness > best)
            {
                best = led.Brightness;
            }
        }

        return best;
    }

    /// <summary>
    /// What the inspector found about the user's circuit.
    /// </summary>
    /// <param name="Kind">The kind of circuit checked ('button', 'pot' or 'cards').</param>
    /// <param name="Problem">The problem diagnosis if something is wrong.</param>
    /// <param name="Buttons">Detected button components.</param>
    /// <param name="Pots">Detected potentiometer components.</param>
    /// <param name="Leds">Detected LED components.</param>
    public sealed record Result(
        string Kind,
        string? Problem,
        IReadOnlyList<CylaRex.Models.Components.Button> Buttons,
        IReadOnlyList<Potentiometer> Pots,
        IReadOnlyList<Led> Leds)
    {
        public bool Ok => Problem is null;

        /// <summary>اللمبات المحسوبة لكل طرف شفناه في الفحص (D9 الأصلية، وD10/D11 في
        /// لعبة الكروت).</summary>
        public IReadOnlyDictionary<string, IReadOnlyList<Led>> LedPins { get; init; }
            = new Dictionary<string, IReadOnlyList<Led>>();

        /// <summary>ألوان الطرف D9 و D10 و D11 واحداً واحداً (null لطرف من غير لمبة).</summary>
        public string?[] Colors() => new[] { LedPin, "D10", "D11" }
            .Select(p => LedPins.TryGetValue(p, out var leds) && leds.Count > 0
                ? leds[0].Color.ToString().ToLowerInvariant()
                : null)
            .ToArray();
    }
}
