/*
 * Turns a parsed sketch condition into the condition fields of an editor block, and supplies
 * helpers for the rest of the lowering. FillCondition calls Linearize, which flattens an && / ||
 * tree into an ordered list of (join, term) pairs. Each term comes from MakeTerm, which uses Flip
 * and Negate to turn every comparison into the form "source op constant" or "source op variable".
 * Every failure returns false or null and reports through Err, unless quiet is set. The other
 * helpers check array indexes, recognise counting for-loops, unwrap single statements and search
 * for a name, all keyed on the shared _vars set and _loopVar.
 */
using CylaRex.Engine;
using CylaRex.Models;

namespace CylaRex.Services;

public static partial class ArduinoCodeParser
{
    private enum TokenKind
    {
        Ident,
        Num,
        Float,
        Str,
        Punct,
        Pre,
        End
    }

    private sealed partial class Lowerer
    {
        /// <summary>
        /// With quiet set, a failure returns false without any message. This lets a caller test
        /// whether a condition fits before committing to it. On failure the block is left exactly
        /// as it was, because no field is written until Linearize and the count check have both
        /// passed.
        /// </summary>
        private bool FillCondition(Expr cond, CodeBlock block, bool quiet = false)
        {
            var terms = new List<(LogicOperator join, Term t)>();
            if (!Linearize(cond, terms, quiet)) return false;

            // Only six parts are accepted: the first term, the second term and at most four extra
            // terms.
            if (terms.Count > 6)
            {
                if (!quiet) Err(cond.Line, $"الشرط فيه أكتر من {Ar(6)} أجزاء — قسّمه على if جوّه if");
                return false;
            }

            // The editor edits a left-to-right chain, so every boolean operator in a condition
            // is written explicitly (parentheses are not kept in the AST): to evaluate anything
            // but left-to-right — `a || b && c`, `a && (b || c)` — split it into nested ifs.
            var first = terms[0].t;
            // Linearize adds at least one term whenever it succeeds, so terms[0] always exists
            // here. The first term has no join, so LogicOp is reset to None until a second term
            // sets it.
            block.ConditionPin = first.Pin;
            block.ConditionState = first.State;
            block.ConditionOp = first.Op;
            block.ConditionValue = first.Value;
            block.ConditionValueVar = first.ValueVar;
            block.LogicOp = LogicOperator.None;
            // ExtraConditions is replaced rather than cleared, so terms from a previous fill of
            // this block never survive. For example, "a && b || c" gives the first fields a,
            // Condition2 (And, b) and ExtraConditions [(Or, c)].
            block.ExtraConditions = new List<ConditionTerm>();

            if (terms.Count > 1)
            {
                var (join, t) = terms[1];
                block.LogicOp = join;
                block.Condition2Pin = t.Pin;
                block.Condition2State = t.State;
                block.Condition2Op = t.Op;
                block.Condition2Value = t.Value;
                block.Condition2ValueVar = t.ValueVar;

                // From the third term on, each term keeps its own join, so a chain of mixed && and
                // || stays in source order.
                foreach (var (nextJoin, next) in terms.Skip(2))
                    block.ExtraConditions.Add(new ConditionTerm { LogicOp = nextJoin, Pin = next.Pin, State = next.State,
                        Op = next.Op, Value = next.Value, ValueVar = next.ValueVar });
            }
            return true;
        }

        /// <summary>
        /// True only for a binary &amp;&amp; or ||. Comparisons and ! count as plain terms.
        /// </summary>
        private static bool IsLogic(Expr e) => e is BinE b && (b.Op == "&&" || b.Op == "||");

        /// Enough for "A || B", "A && B", "A && B && C", "A || B && C"... — everything but left-to-right evaluation.
        private bool Linearize(Expr e, List<(LogicOperator, Term)> into, bool quiet)
        {
            // The tree is walked down its left side, and the right child must be a single term.
            // For example, ((a && b) || c) flattens to a, (And, b), (Or, c).
            if (e is BinE { Op: "&&" or "||"} b)
            {
                var l = b.L;
                var r = b.R;
                // Swapping the children lets a right-nested operand be walked. For "A || B && C",
                // parsed as A || (B && C), the swap gives the list B, (And, C), (Or, A), and
                // reading that left to right gives (B && C) || A, which is equivalent because ||
                // is commutative.
                if (IsLogic(r) && !IsLogic(l)) (l, r) = (r, l);
                // If both children are && / || groups, such as (a || b) && (c || d), they cannot
                // form one chain.
                if (IsLogic(r)) { if (!quiet) Err(e.Line, "الشرط متداخل أكتر من اللازم — قسّمه على if جوّه if"); return false; }

                if (!Linearize(l, into, quiet)) return false;

                var t = MakeTerm(r, quiet);
                if (t == null) return false;

                // The join stored with a term is the operator that links it to everything before
                // it.
                into.Add((b.Op == "&&" ? LogicOperator.And : LogicOperator.Or, t));
                return true;
            }
            var term = MakeTerm(e, quiet);
            if (term == null) return false;
            // A lone term starts the chain, so it carries no join.
            into.Add((LogicOperator.None, term));

            return true;
        }

        // ============================================================ CONDITIONS

        private static ConditionOperator? CmpOp(string op) => op switch
        {
            "==" => ConditionOperator.Equal,
            "!=" => ConditionOperator.NotEqual,
            ">" => ConditionOperator.Greater,
            "<" => ConditionOperator.Less,
            ">=" => ConditionOperator.GreaterOrEqual,
            "<=" => ConditionOperator.LessOrEqual,
            _ => null
        };

        /// <summary>
        /// Flip mirrors an operator for swapped operands, not for negation. Thus 7 &lt; x becomes x
        /// &gt; 7, and == or != stay unchanged.
        /// </summary>
        private static ConditionOperator Flip(ConditionOperator op) => op switch
        {
            ConditionOperator.Greater => ConditionOperator.Less,
            ConditionOperator.Less => ConditionOperator.Greater,
            ConditionOperator.GreaterOrEqual => ConditionOperator.LessOrEqual,
            ConditionOperator.LessOrEqual => ConditionOperator.GreaterOrEqual,
            _ => op          // == !=
        };

        private Term? MakeTerm(Expr e, bool quiet)
        {
            // A negation is handled by building the inner term and then inverting it. Negating a
            // compound && / || is refused rather than rewritten.
            if (e is UnE { Op: "!" } u)
            {
                if (IsLogic(u.E)) { if (!quiet) Err(e.Line, "\u200F! قبل شرط مركّب مش مدعومة — اكتب كل جزء لوحده"); return null; }
                var inner = MakeTerm(u.E, quiet);
                return inner == null ? null : Negate(inner, e.Line, quiet);
            }

            if (e is BinE { Op: "==" or "!=" or "<" or ">" or "<=" or ">=" } c)
            {
                // The non-null assertion holds because the pattern above admits only the six
                // operators that CmpOp maps.
                var op = CmpOp(c.Op)!.Value;
                var l = c.L;
                var r = c.R;

                // 7 <= x is exactly x >= 7 — put the reading/variable on the left.
                if (Const(c.L) != null && Const(c.R) == null)
                {
                    l = c.R;
                    r = c.L;
                    op = Flip(op);
                }

                // rc is taken after the first swap, so it is the constant side whenever exactly
                // one side was constant.
                var rc = Const(r);

                // best != x is exactly x != best — put the variable on the right.
                if (rc == null && !(r is NameE rn && _vars.Contains(rn.Name))
                               && c.L is NameE ln && _vars.Contains(ln.Name) && c.R is not NameE)
                {
                    l = c.R;
                    r = c.L;
                    op = Flip(op);
                }

                // Comparing against a declared variable stores the variable name in ValueVar and
                // leaves Value at 0. State is fixed at High, because only the op and the variable
                // matter here.
                if (rc == null && r is NameE vn && _vars.Contains(vn.Name))
                {
                    var pin2 = Source(l, quiet);
                    if (pin2 == null) return null;

                    if (IsDigitalPin(pin2))
                    {
                        if (!quiet) Err(e.Line, "\u200FdigitalRead بترجع HIGH أو LOW — قارنها بـ HIGH أو LOW مش بمتغير");
                        return null;
                    }

                    return new Term(pin2, PinState.High, op, 0, vn.Name);
                }

                // Two non-constant sides that are not a source-against-declared-variable pair,
                // such as x < y + 1, end up here.
                if (rc == null)
                {
                    if (!quiet) Err(e.Line, "الشرط لازم يقارن قراءة أو متغير برقم أو بمتغير — زي  x > 5  أو  x < best");
                    return null;
                }

                var pin = Source(l, quiet);
                if (pin == null) return null;

                // digitalRead: only == and != against HIGH/LOW make sense.
                if (IsDigitalPin(pin))
                {
                    // A constant 1 maps to the High state and 0 to Low, and the operator is kept.
                    // So a reading == 0 gives (Low, Equal), and a reading != 1 gives (High,
                    // NotEqual).
                    if ((op is ConditionOperator.Equal or ConditionOperator.NotEqual) && rc.Value is 0 or 1)
                        return new Term(pin, rc.Value == 1 ? PinState.High : PinState.Low, op, 0);

                    if (!quiet) Err(e.Line, "\u200FdigitalRead بترجع HIGH أو LOW بس — قارنها بـ == أو !=");
                    return null;
                }

                // Any other source compares numerically against the constant, which is narrowed to
                // int.
                return new Term(pin, PinState.High, op, (int)rc.Value);
            }

            // The first Source call is quiet, a probe to see whether the bare expression is a
            // source. Only when it is not and messages are wanted is the cause reported.
            var src = Source(e, true);
            if (src == null)
            {
                if (quiet) return null;
                var k = Const(e);
                if (k != null) Err(e.Line, "الشرط ده ثابت دايمًا — قارن قراءة أو متغير");
                else Source(e, false);          // print the real reason
                return null;
            }

            // A bare non-digital source counts as true when it is non-zero, like C truthiness. A
            // bare digital read means "equals HIGH".
            if (!IsDigitalPin(src))
                return new Term(src, PinState.High, ConditionOperator.NotEqual, 0);

            return new Term(src, PinState.High, ConditionOperator.Equal, 0);
        }

        /// <summary>
        /// For digital sources only the state or the ==/!= sense can change: !(d == LOW) becomes d
        /// == HIGH, and !(d != HIGH) becomes d == HIGH. For other sources the operator is replaced
        /// by its complement, so !(x &gt; 5) becomes x &lt;= 5. The default arm covers
        /// GreaterOrEqual and gives Less.
        /// </summary>
        private Term? Negate(Term t, int line, bool quiet)
        {
            if (IsDigitalPin(t.Pin))
            {
                return t.Op switch
                {
                    ConditionOperator.Equal => t with { State = t.State == PinState.High ? PinState.Low : PinState.High },
                    ConditionOperator.NotEqual => t with { Op = ConditionOperator.Equal },
                    _ => null
                };
            }
            return t with
            {
                Op = t.Op switch
                {
                    ConditionOperator.Equal => ConditionOperator.NotEqual,
                    ConditionOperator.NotEqual => ConditionOperator.Equal,
                    ConditionOperator.Greater => ConditionOperator.LessOrEqual,
                    ConditionOperator.LessOrEqual => ConditionOperator.Greater,
                    ConditionOperator.Less => ConditionOperator.GreaterOrEqual,
                    _ => ConditionOperator.Less
                }
            };
        }

        /// <summary>
        /// A source counts as digital when its name is "D" followed by a digit. Only the second
        /// character is checked.
        /// </summary>
        private static bool IsDigitalPin(string pin) => pin.Length >= 2 && pin[0] == 'D' && char.IsDigit(pin[1]);

        // ============================================================ EXPORTER / UNSUPPORTED

        private static readonly Dictionary<string, string> GamepadVars = new()
        {
            ["gpUp"]       = "GP_UP",       ["gpLeft"]     = "GP_LEFT",     ["gpRight"]    = "GP_RIGHT",
            ["gpDown"]     = "GP_DOWN",     ["gpTriangle"] = "GP_TRIANGLE", ["gpCircle"]   = "GP_CIRCLE",
            ["gpCross"]    = "GP_CROSS",    ["gpSquare"]   = "GP_SQUARE",   ["gpStart"]    = "GP_START",
            ["gpSelect"]   = "GP_SELECT",   ["gpX"]        = "GP_X",        ["gpY"]        = "GP_Y",
            ["gpAngle"]    = "GP_ANGLE",    ["gpRadial"]   = "GP_RADIAL"
        };

        /// <summary>Identifiers the sketch always declares itself in its own header — seeing
        /// them must not make an exported project look wrong ("status" etc are NOT listed, so
        /// a real variable with one of those names is flagged like any other).</summary>
        private static readonly HashSet<string> ExporterGlobals = new()
        {
            "ultrasonicDistance", "gpBuf", "gpLen", "web", "WEB_MAX", "webNames", "webKinds",
            "webVals", "webCount", "showNames", "showVals", "showCount", "webTitle", "matrixUnused"
        };

        /// <summary>Comment lines the exporter itself writes into the sketch it emits — they
        /// are documentation, not code.</summary>
        private static readonly string[] ExporterComments =
        {
            "Serial.read() —", "bluetooth.read() —", "button to GND", "Pin definitions", "Variables"
        };

        /// <summary>
        /// Returns the index as text: a constant in range as invariant-culture digits, or "VAR:"
        /// plus the name of a declared variable. Anything else reports an error at the indexing
        /// expression and returns null. For example, with max 4 an index of 4 is rejected, because
        /// the allowed range is 0 to 3.
        /// </summary>
        private string? IndexText(Expr x, int max, IdxE at, NameE array)
        {
            var k = Const(x);
            if (k != null)
            {
                if (k.Value < 0 || k.Value >= max)
                {
                    Err(at.Line, $"الرقم {Ar((int)k.Value)} برّه «{array.Name}»: المسموح من ٠ لـ{Ar(max - 1)}");
                    return null;
                }
                // Invariant culture keeps the digits and signs independent of the machine's
                // locale.
                return k.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // an integer variable as an index, looked up at run time
            if (x is NameE n && _vars.Contains(n.Name))
                return "VAR:" + n.Name;

            // This check runs only when the name is not a declared variable.
            if (x is NameE nl && nl.Name == _loopVar)
            {
                Err(at.Line, $"العدّاد «{nl.Name}» مش متاح جوّه الحلقة — استخدم متغير عادي وزوّده بـ ++");
                return null;
            }

            Err(at.Line, "الرقم اللي جوّه [ ] لازم يكون رقم أو متغير — الحساب (+ -) اعمله في متغير الأول");
            return null;
        }

        /// <summary>
        /// Maps a recognised but unhandled call name to the message shown for it. Messages that
        /// begin with Latin code start with U+200F, the right-to-left mark, so they read correctly
        /// in Arabic text.
        /// </summary>
        private static readonly Dictionary<string, string> KnownButUnsupported = new()
        {
            ["tone"] = "\u200Ftone() لسه مش مدعومة في وضع الكتابة",
            ["noTone"] = "\u200FnoTone() لسه مش مدعومة في وضع الكتابة",
            ["millis"] = "\u200Fmillis() لسه مش مدعومة — استخدم delay",
            ["micros"] = "\u200Fmicros() لسه مش مدعومة",
            ["random"] = "\u200Frandom() لسه مش مدعومة",
            ["delayMicroseconds"] = "\u200FdelayMicroseconds() مش مدعومة — استخدم delay",
            ["pulseIn"] = "\u200FpulseIn() مش مدعومة — للحساس الألتراسونيك استخدم readUltrasonic(trig, echo)",
            ["map"] = "\u200Fmap() مدعومة جوّه analogWrite بس:  analogWrite(9, map(analogRead(A0), 0, 1023, 0, 255));",
            ["digitalRead"] = "\u200FdigitalRead لوحدها مش بتعمل حاجة — خزّنها في متغير أو حطها في شرط if",
            ["analogRead"] = "\u200FanalogRead لوحدها مش بتعمل حاجة — خزّنها في متغير أو حطها في شرط if",
            ["attachInterrupt"] = "المقاطعات (attachInterrupt) مش مدعومة"
        };

        /// <summary>A for-loop that counts its own variable from 0 up to a constant length,
        /// one step each pass. Returns the loop variable and the length.</summary>
        private (string name, long length)? CountingLoop(ForS l)
        {
            // Matches only the form for (int v = 0; v < N; step), where the step increments v as
            // judged by IsIncrement. The bound must be a constant, so for (int i = 0; i < n; i++)
            // with a variable n returns null.
            if (l.Init is not DeclS { Name: var v, Init: NumE { V: 0 } })
                return null;
            if (l.Cond is not BinE { Op: "<", L: NameE c } || c.Name != v || !IsIncrement(l.Step, v))
                return null;
            if (Const(((BinE)l.Cond).R) is not { } len)
                return null;
            return (v, len);
        }

        /// <summary>
        /// Empty statements are ignored, and a lone block is unwrapped recursively. So { { x++; ; }
        /// } yields x++, while two real statements yield null.
        /// </summary>
        internal static Stmt? SingleStatement(List<Stmt> body)
        {
            var ok = body.Where(x => x is not EmptyS).ToList();
            if (ok.Count == 1 && ok[0] is BlockS bs) return SingleStatement(bs.Body);
            return ok.Count == 1 ? ok[0] : null;
        }

        /// <summary>
        /// Searches an expression tree for a bare use of the name. A null expression, and any
        /// expression kind without an arm here, gives false.
        /// </summary>
        private static bool MentionsName(Expr? e, string? name) => e switch
        {
            NameE n => n.Name == name,
            CallE c => c.Args.Any(a => MentionsName(a, name)),
            BinE b => MentionsName(b.L, name) || MentionsName(b.R, name),
            UnE u => MentionsName(u.E, name),
            AssignE a => MentionsName(a.Target, name) || MentionsName(a.Value, name),
            _ => false
        };

        /// <summary>
        /// Covers every part of a statement: conditions, loop init and step, and both branches of
        /// an if, where a missing else counts as no match.
        /// </summary>
        private static bool MentionsNameIn(Stmt? s, string? name) => s switch
        {
            ExprS x => MentionsName(x.E, name),
            DeclS d => MentionsName(d.Init, name),
            IfS i => MentionsName(i.Cond, name) || i.Then.Any(x => MentionsNameIn(x, name))
                     || (i.Else?.Any(x => MentionsNameIn(x, name)) ?? false),
            WhileS w => MentionsName(w.Cond, name) || w.Body.Any(x => MentionsNameIn(x, name)),
            ForS f => (f.Init != null && MentionsNameIn(f.Init, name)) || MentionsName(f.Cond, name)
                      || MentionsName(f.Step, name) || f.Body.Any(x => MentionsNameIn(x, name)),
            BlockS b => b.Body.Any(x => MentionsNameIn(x, name)),
            _ => false
        };

        /// <summary>
        /// One comparison in normalized form. Value is ignored when ValueVar is set, and State
        /// matters only for digital sources. The record form lets Negate build changed copies with
        /// "with".
        /// </summary>
        private sealed record Term(string Pin, PinState State, ConditionOperator Op, int Value, string? ValueVar = null);
    }
}
