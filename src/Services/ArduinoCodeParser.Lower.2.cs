/*
 * Turns parsed sketch expressions into the simulator's condition and read data. Source maps a read
 * expression to a string key such as "D8", "A1", "LINE_3" or "VAR:name", and uses Pin to turn a
 * constant pin number into its board name. FillCondition calls Linearize, which flattens a chain
 * of && and || into a list. MakeTerm builds each part of that list, using CmpOp, Flip and Negate,
 * and the list is copied into a CodeBlock's fields. Errors go through Err; the quiet flag lets a
 * caller test whether an expression would lower without reporting anything.
 */
using System.Globalization;
using CylaRex.Engine;
using CylaRex.Models;

namespace CylaRex.Services;

public static partial class ArduinoCodeParser
{
    /// <summary>
    /// Lowers the parsed sketch to the steps the simulator runs: it resolves pin names,
    /// folds constant values and linearises compound conditions.
    /// </summary>
    private sealed partial class Lowerer
    {
        /// <summary>
        /// Maps each gamepad name a sketch may use to the source key Source returns for it. Source
        /// checks this table before declared variables, so a variable with one of these names is
        /// read as the gamepad value.
        /// </summary>
        private static readonly Dictionary<string, string> GamepadVars = new()
        {
            ["gpUp"]       = "GP_UP",        ["gpLeft"]   = "GP_LEFT",  ["gpRight"]  = "GP_RIGHT",
            ["gpDown"]     = "GP_DOWN",      ["gpTriangle"] = "GP_TRIANGLE", ["gpCircle"] = "GP_CIRCLE",
            ["gpCross"]    = "GP_CROSS",     ["gpSquare"] = "GP_SQUARE", ["gpStart"]  = "GP_START",
            ["gpSelect"]   = "GP_SELECT",    ["gpX"] = "GP_X", ["gpY"] = "GP_Y",
            ["gpAngle"]    = "GP_ANGLE",     ["gpRadial"] = "GP_RADIAL",
        };

        private static readonly HashSet<string> ExporterGlobals = ["ultrasonicDistance", "gpBuf", "gpLen"];

        private static readonly string[] ExporterComments =
            ["Serial.read() —", "bluetooth.read() —", "button to GND", "Pin definitions", "Variables"];

        // Named features the simulator doesn't model, each with its own hint.
        private static readonly Dictionary<string, string> KnownButUnsupported = new()
        {
            ["tone"]         = "\u200Ftone() لسه مش مدعومة في وضع الكتابة",
            ["noTone"]       = "\u200FnoTone() لسه مش مدعومة في وضع الكتابة",
            ["millis"]       = "\u200Fmillis() لسه مش مدعومة — استخدم delay",
            ["micros"]       = "\u200Fmicros() لسه مش مدعومة",
            ["random"]       = "\u200Frandom() لسه مش مدعومة",
            ["delayMicroseconds"] = "\u200FdelayMicroseconds() مش مدعومة — استخدم delay",
            ["pulseIn"]      = "\u200FpulseIn() مش مدعومة — للحساس الألتراسونيك استخدم readUltrasonic(trig, echo)",
            ["map"]          = "\u200Fmap() مدعومة جوّه analogWrite بس:  analogWrite(9, map(analogRead(A0), 0, 1023, 0, 255));",
            ["digitalRead"]  = "\u200FdigitalRead لوحدها مش بتعمل حاجة — خزّنها في متغير أو حطها في شرط if",
            ["analogRead"]   = "\u200FanalogRead لوحدها مش بتعمل حاجة — خزّنها في متغير أو حطها في شرط if",
            ["attachInterrupt"] = "المقاطعات (attachInterrupt) مش مدعومة",
        };

        /// <summary>
        /// One comparison in a condition. Pin holds a source key from Source. Digital terms keep
        /// their HIGH/LOW in State with Value 0, and every other term keeps State High and compares
        /// against Value.
        /// </summary>
        private sealed record Term(string Pin, PinState State, ConditionOperator Op, int Value);

        /// <summary>
        /// Integer folding; a missing operand or a division by zero gives null, and the
        /// caller leaves the expression to the runtime.
        /// </summary>
        private static long? Fold(string op, long? l, long? r) => op switch
        {
            "+" => l.HasValue && r.HasValue ? l.Value + r.Value : null,
            "-" => l.HasValue && r.HasValue ? l.Value - r.Value : null,
            "*" => l.HasValue && r.HasValue ? l.Value * r.Value : null,
            "/" => r == 0 ? null : l.HasValue && r.HasValue ? l.Value / r.Value : null,
            "%" => r == 0 ? null : l.HasValue && r.HasValue ? l.Value % r.Value : null,
            _ => null,
        };

        // --- Pin parameter ----------------------------------------------------------------

        private string? Pin(Expr e, bool analogOnly = false)
        {
            // A non-const variable is refused because a pin must be known before the sketch runs;
            // the hint asks the user to make it const.
            if (e is NameE n && _vars.Contains(n.Name))
            {
                Err(e.Line, $"رقم الطرف لازم يكون ثابت — خلّي «{n.Name}» const:  const int {n.Name} = …;");
                return null;
            }
            var k = Const(e);
            if (k is null)
            {
                Err(e.Line, e is NameE m ? $"«{m.Name}» مش متعرّف — اكتب فوق خالص:  const int {m.Name} = 13;"
                    : "رقم الطرف لازم يكون رقم ثابت زي 13 أو A0");
                return null;
            }
            // Numbers 0–13 become digital names and 14–19 become A0–A5, so a constant 15 gives
            // "A1".
            if (k >= 0 && k <= 13) return "D" + k.Value.ToString(CultureInfo.InvariantCulture);
            if (k >= 14 && k <= 19) return "A" + (k.Value - 14).ToString(CultureInfo.InvariantCulture);
            // 20 and 21 stand for A6 and A7. They are accepted only on a Nano and only when the
            // caller passes analogOnly, which only analogRead does.
            if (k is 20 or 21)
            {
                string s = k == 20 ? "A6" : "A7";
                if (!_nano)
                {
                    Err(e.Line, "الطرف " + s + " موجود في أردوينو نانو بس — الأونو أطرافه التناظرية من A0 لـ A5");
                    return null;
                }
                if (!analogOnly)
                {
                    Err(e.Line, $"الطرف {s} في النانو تناظري للقراءة بس — اقراه بـ analogRead({s})، ومينفعش معاه digitalRead ولا digitalWrite ولا pinMode");
                    return null;
                }
                return s;
            }
            Err(e.Line, _nano
                ? $"الأردوينو نانو أطرافه من 0 لـ 13 ومن A0 لـ A7 — مفيش طرف {k}"
                : $"الأردوينو أونو أطرافه من 0 لـ 13 ومن A0 لـ A5 — مفيش طرف {k}");
            return null;
        }

        // --- Read sources -----------------------------------------------------------------

        /// <summary>A read that yields a number: digitalRead(pin), analogRead(Apin),
        /// readLinePosition(), readLineSide(), readLineSensor(n), readUltrasonic(trig, echo),
        /// ultrasonicDistance, gamepad variables (GP_* sources, `gpLeft` == 1 …), a
        /// variable, or Serial.parseInt().
        /// Returns the source KEY ("D8"/"A4"/"LINE_POS"/"LINE_SIDE"/"LINE_3"/"ULTRASONIC"/"GP_*"/"VAR:name").</summary>
        private string? Source(Expr e, bool quiet = false)
        {
            switch (e)
            {
                case CallE { Target: null, Name: "digitalRead", Args.Count: 1 } c:
                    // In quiet mode a non-constant argument returns null before Pin runs, so the
                    // Pin checks that report errors are skipped. A constant that is out of range
                    // still reaches Pin, and Pin reports it.
                    if (quiet && Const(c.Args[0]) is null) return null;
                    if (Pin(c.Args[0]) is not { } dp) return null;
                    if (dp.StartsWith('A')) { if (!quiet) Err(e.Line, $"للطرف {dp} استخدم analogRead({dp}) — بيرجع رقم من ٠ لـ ١٠٢٣"); return null; }
                    // Only digital reads are logged in _reads with their line; analog and other
                    // sources are not.
                    _reads.Add((dp, e.Line));
                    return dp;
                case CallE { Target: null, Name: "analogRead", Args.Count: 1 } a:
                    if (quiet && Const(a.Args[0]) is null) return null;
                    if (Pin(a.Args[0], analogOnly: true) is not { } ap) return null;
                    if (!ap.StartsWith('A')) { if (!quiet) Err(e.Line, $"\u200FanalogRead بتقرا الأطراف {AnalogRange} — اكتب الطرف بحرف A زي analogRead(A0)"); return null; }
                    return ap;
                case CallE { Target: null, Name: "readLinePosition", Args.Count: 0 }:
                    return "LINE_POS";
                case CallE { Target: null, Name: "readLineSide", Args.Count: 0 }:
                    return "LINE_SIDE";
                case CallE { Target: null, Name: "readLineSensor", Args.Count: 1 } ls:
                    {
                        // Sensor indexes are zero-based in the sketch but one-based in the key:
                        // readLineSensor(0) gives "LINE_1" and readLineSensor(7) gives "LINE_8".
                        long? sv = Const(ls.Args[0]);
                        if (sv is >= 0 and <= 7)
                        {
                            return "LINE_" + (sv.Value + 1).ToString(CultureInfo.InvariantCulture);
                        }
                        if (!quiet) Err(e.Line, "\u200FreadLineSensor بتاخد رقم حساس من 0 لـ 7 (0 = الحساس الأول)");
                        return null;
                    }
                case CallE { Target: "Serial", Name: "parseInt", Args.Count: 0 }:
                    return "SERIAL";
                case NameE { Name: "ultrasonicDistance" }:  // `ultrasonicDistance` alone — the last distance the sensor read
                    return "ULTRASONIC";
                case CallE { Target: null, Name: "readUltrasonic", Args.Count: 2 } us:  // `readUltrasonic(trigPin, echoPin)` — an inline read, keyed by its two pins
                    // Both trig and echo must be constants in quiet mode. The key comes from
                    // SimulationEngine.UsPin applied to the pins that Ultrasonic resolves.
                    if (quiet && Const(us.Args[0]) is null || quiet && Const(us.Args[1]) is null) return null;
                    if (Ultrasonic(us) is { } usb) return SimulationEngine.UsPin(usb.UltrasonicTrigPin, usb.UltrasonicEchoPin);
                    return null;
                case NameE g when GamepadVars.TryGetValue(g.Name, out var gv):  // Gamepad variables — the first use is remembered
                    if (_gamepadUseLine == 0) _gamepadUseLine = e.Line;
                    return gv;
                // Only names in _vars get here. Names such as ultrasonicDistance and the gamepad
                // names have already matched an earlier case.
                case NameE v when _vars.Contains(v.Name):  // A variable read returns its current value
                    return "VAR:" + v.Name;
                case NameE l when l.Name == _loopVar:  // The loop counter can't be read inside the loop in the simulator — say so instead of the "typo" hint
                    if (!quiet) Err(e.Line, "العدّاد «" + l.Name + "» مش متاح جوّه الحلقة في المحاكي");
                    return null;
            }
            // A name that is not a declared const gets the "define it as a variable" hint. A known
            // const, or any other expression, gets the general list of allowed reads.
            if (!quiet) Err(e.Line, e is NameE miss && !_consts.ContainsKey(miss.Name)
                ? $"«{miss.Name}» مش متعرّف — لو متغير عرّفه:  int {miss.Name} = 0;"
                : "المتاح هنا: digitalRead أو analogRead أو متغير");
            return null;
        }

        /// <summary>
        /// True only for a non-zero number literal or the names true or HIGH; any other expression,
        /// including a named const, counts as not true.
        /// </summary>
        private static bool IsTrue(Expr e) => e is NumE { V: not 0 } or NameE { Name: "true" or "HIGH" };

        // --- Conditions -------------------------------------------------------------------

        private bool FillCondition(Expr cond, CodeBlock block, bool quiet = false)
        {
            // Each entry pairs a term with the operator that joins it to the one before. The first
            // entry always carries LogicOperator.None.
            var terms = new List<(LogicOperator Logic, Term T)>();
            if (!Linearize(cond, terms, quiet)) return false;
            // Six terms fill the primary slot, the second slot and four ExtraConditions. For
            // example "a && b || c" fills the primary slot with a, the second slot with And b, and
            // adds one extra term, Or c.
            if (terms.Count > 6) { if (!quiet) Err(cond.Line, "الشرط فيه أكتر من " + Ar(6) + " أجزاء — قسّمه على if جوّه if"); return false; }
            var t = terms[0].T;
            block.ConditionPin = t.Pin;
            block.ConditionState = t.State;
            block.ConditionOp = t.Op;
            block.ConditionValue = t.Value;
            // LogicOp and ExtraConditions are reset first so a reused block keeps nothing from an
            // earlier condition when the new one has fewer terms.
            block.LogicOp = LogicOperator.None;
            block.ExtraConditions = [];
            if (terms.Count > 1)
            {
                var (logic, t1) = terms[1];
                block.LogicOp = logic;
                block.Condition2Pin = t1.Pin;
                block.Condition2State = t1.State;
                block.Condition2Op = t1.Op;
                block.Condition2Value = t1.Value;
                foreach (var (xl, xt) in terms.Skip(2))
                {
                    block.ExtraConditions.Add(new ConditionTerm { LogicOp = xl,
                        Pin = xt.Pin, State = xt.State, Op = xt.Op, Value = xt.Value });
                }
            }
            return true;
        }

        private static bool IsLogic(Expr e) => e is BinE { Op: "&&" or "||" };

        // Flatten a chain of && / || into a flat list of terms, left to right, no
        // operator precedence.
        private bool Linearize(Expr e, List<(LogicOperator, Term)> into, bool quiet)
        {
            if (e is BinE { Op: "&&" or "||" } b)
            {
                var (l, r) = (b.L, b.R);
                // The swap relies on && and || giving the same truth value either way round. For
                // example a && (b || c) becomes (b || c) && a and flattens to [b, Or c, And a].
                if (IsLogic(r) && !IsLogic(l)) (l, r) = (r, l);  // a compound side goes on the left, so the chain stays flat
                // If both sides are still compound after the swap, the expression cannot become
                // one left-to-right list, so it is refused.
                if (IsLogic(r)) { if (!quiet) Err(e.Line, "الشرط متداخل أكتر من اللازم — قسّمه على if جوّه if"); return false; }
                // The left side is flattened first so its terms come before r, which keeps the
                // list in reading order.
                if (!Linearize(l, into, quiet)) return false;
                var term = MakeTerm(r, quiet);
                if (term is null) return false;
                into.Add((b.Op == "&&" ? LogicOperator.And : LogicOperator.Or, term));
                return true;
            }
            var tm = MakeTerm(e, quiet);
            if (tm is null) return false;
            into.Add((LogicOperator.None, tm));
            return true;
        }

        /// <summary>
        /// MakeTerm only calls this with one of the six operators it has already matched, so the
        /// null branch is not reached from there.
        /// </summary>
        private static ConditionOperator? CmpOp(string op) => op switch
        {
            "==" => ConditionOperator.Equal,
            "!=" => ConditionOperator.NotEqual,
            ">" => ConditionOperator.Greater,
            "<" => ConditionOperator.Less,
            ">=" => ConditionOperator.GreaterOrEqual,
            "<=" => ConditionOperator.LessOrEqual,
            _ => null,
        };

        /// <summary>
        /// Mirrors an operator for swapped operands, so 5 &lt; x becomes x &gt; 5. == and != read
        /// the same either way and pass through.
        /// </summary>
        private static ConditionOperator Flip(ConditionOperator op) => op switch
        {
            ConditionOperator.Greater => ConditionOperator.Less,
            ConditionOperator.Less => ConditionOperator.Greater,
            ConditionOperator.GreaterOrEqual => ConditionOperator.LessOrEqual,
            ConditionOperator.LessOrEqual => ConditionOperator.GreaterOrEqual,
            _ => op,
        };

        private Term? MakeTerm(Expr e, bool quiet)
        {
            if (e is UnE { Op: "!" } u)  // ! cond → flip the term's test
            {
                if (IsLogic(u.E)) { if (!quiet) Err(e.Line, "\u200F! قبل شرط مركّب مش مدعومة — اكتب كل جزء لوحده"); return null; }
                return MakeTerm(u.E, quiet) is { } ut ? Negate(ut, e.Line, quiet) : null;
            }
            if (e is BinE { Op: "==" or "!=" or "<" or ">" or "<=" or ">=" } b)
            {
                // The non-null assertion holds because the pattern above admits only operators
                // that CmpOp maps.
                var testOp = CmpOp(b.Op)!.Value;
                Expr subject = b.L, numE = b.R;
                // Operands are swapped only when the left is constant and the right is not. If
                // both are constant, the subject stays on the left and Source then reports it.
                if (Const(b.L) is not null && Const(b.R) is null)  // Accept `5 < x` as well as `x < 5` — you read a condition either way round.
                {
                    (subject, numE, testOp) = (b.R, b.L, Flip(testOp));
                }
                long? num = Const(numE);
                if (num is null) { if (!quiet) Err(e.Line, "الشرط لازم يقارن قراءة أو متغير برقم ثابت — زي  x > 5"); return null; }
                if (Source(subject, quiet) is not { } pin) return null;
                if (IsDigitalPin(pin))
                {
                    if (testOp is not (ConditionOperator.Equal or ConditionOperator.NotEqual)
                        || num is not (0 or 1))  // digitalRead only ever returns HIGH or LOW — refuse a test of it that could never be true
                    {
                        if (!quiet) Err(e.Line, "\u200FdigitalRead بترجع HIGH أو LOW بس — قارنها بـ == أو !=");
                        return null;
                    }
                    // Only a comparison with 0 or 1 is accepted. For example digitalRead(8) != 0
                    // becomes a term with State Low and Op NotEqual.
                    return new Term(pin, num == 1 ? PinState.High : PinState.Low, testOp, 0);
                }
                // The folded long is cast to int for ConditionValue.
                return new Term(pin, PinState.High, testOp, (int)num.Value);
            }
            // A bare read with no comparison is first tried quietly, so a constant can get its own
            // "always constant" message instead of Source's.
            var pinOnly = Source(e, quiet: true);
            if (pinOnly is null)
            {
                if (quiet) return null;
                if (Const(e) is not null) Err(e.Line, "الشرط ده ثابت دايمًا — قارن قراءة أو متغير");
                else Source(e);  // reports why the read isn't valid
                return null;
            }
            // A bare digital read tests the same way as a comparison with 1 (Equal, High). Any
            // other bare source tests as not equal to 0, so "if (x)" means x is non-zero.
            return IsDigitalPin(pinOnly)
                ? new Term(pinOnly, PinState.High, ConditionOperator.Equal, 0)
                : new Term(pinOnly, PinState.High, ConditionOperator.NotEqual, 0);
        }

        /// <summary>
        /// Negate a simple term by flipping its test: digitalRead has two values (flip
        /// High/Low at ==, turn != into ==), everything else runs through the closed
        /// comparison set. A digital-read term with any other test has no negation here.
        /// </summary>
        private Term? Negate(Term t, int line, bool quiet)
        {
            // Digital terms only ever come from MakeTerm with Equal or NotEqual. !(pin == HIGH)
            // becomes pin == LOW, and !(pin != HIGH) becomes pin == HIGH.
            if (IsDigitalPin(t.Pin))
            {
                return t.Op switch
                {
                    ConditionOperator.Equal => t with { State = t.State is PinState.High ? PinState.Low : PinState.High },
                    ConditionOperator.NotEqual => t with { Op = ConditionOperator.Equal },
                    _ => null,
                };
            }
            // Each operator maps to its complement, so !(x > 5) becomes x <= 5. The default arm
            // covers GreaterOrEqual, which becomes Less.
            ConditionOperator op = t.Op switch
            {
                ConditionOperator.Equal => ConditionOperator.NotEqual,
                ConditionOperator.NotEqual => ConditionOperator.Equal,
                ConditionOperator.Greater => ConditionOperator.LessOrEqual,
                ConditionOperator.LessOrEqual => ConditionOperator.Greater,
                ConditionOperator.Less => ConditionOperator.GreaterOrEqual,
                _ => ConditionOperator.Less,
            };
            return t with { Op = op };
        }

        /// <summary>
        /// Matches "D" followed by a digit, as Pin builds for pins 0–13. This sets those keys apart
        /// from "VAR:…", "GP_…" and "LINE_…" keys, which do not have a digit second.
        /// </summary>
        private static bool IsDigitalPin(string pin) => pin.Length >= 2 && pin[0] == 'D' && char.IsDigit(pin[1]);
    }
}
