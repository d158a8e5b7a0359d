/*
 * Turns Arduino source into simulator blocks in two stages. The Parser reads tokens by recursive
 * descent: statements first, then expressions through assignment, ternary, a table of binary
 * precedence levels, unary, postfix and primary forms. Constructs it skips become Unsupported, DoS
 * or OtherE nodes instead of being dropped. The Lowerer then walks the parsed program in a fixed
 * order: defines, then globals, then user functions, then setup and loop, then hardware checks. It
 * records every problem in the shared CodeParseResult and adds blocks only when no error was
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaRex.Engine;
using CylaRex.Models;

namespace CylaRex.Services;

/// <summary>
/// بيقرا كود الأردوينو اللي المستخدم كاتبه في وضع «كتابة كود» ويحوّله لبلوكات
/// المحاكي — كود بسيط (for / while / if / pinMode / digitalWrite ...) والمحاكاة
/// بتنفّذه فعلاً.
///
/// الفلسفة: «قوانين البلوكات مش كود الأردوينو» — علشان كده كل حاجة مش مفهومة
/// بنقولها صراحة في عدد «غلطات» مش مدعومة (تظهر تحت المحرر) بدل ما نتجاهلها
/// صامتين. لو «غلطات» منعت التحويل الكود يفضل مكتوب وكل اللي بيتقال للمستخدم
/// إن التعديل كتابي بس.
/// </summary>
public static partial class ArduinoCodeParser
{
    private sealed partial class Parser
    {
        // ---------- Statements ----------
        private Stmt ParseStmt()
        {
            // Every node built below starts at this line. Its end line is read from the token just
            // before the cursor, once the statement has been consumed.
            int l = Cur.Line;
            // A token of kind Pre inside a function body stops the whole parse with a ParseError
            // instead of becoming an unsupported statement.
            if (Cur.Kind == K.Pre)
            {
                throw new ParseError(l, "أوامر # (زي #include و #define) مكانها أول الملف مش جوّه دالة");
            }
            // A lone semicolon becomes an EmptyS that starts and ends on one line. Run ignores
            // EmptyS when it tests whether loop holds a single while(true).
            if (Is(";"))
            {
                Next();
                return new EmptyS(l, l);
            }
            if (Is("{"))
            {
                // The previous token gives the closing line, so the end line of the BlockS is the
                // line where its closing brace sits.
                List<Stmt> b = ParseBlock();
                return new BlockS(l, _t[_p - 1].Line, b);
            }
            // كلمات مفتاحية
            if (Cur.Kind == K.Ident)
            {
                switch (Cur.Text)
                {
                    // The condition is parsed with the full expression grammar, so an assignment
                    // such as if (x = 3) is accepted here. The else branch goes through the same
                    // ParseBody as the then branch.
                    case "if":
                    {
                        Next();
                        Expect("(", null);
                        Expr cond = ParseExpr();
                        Expect(")", null);
                        List<Stmt> body = ParseBody();
                        List<Stmt>? elts = null;
                        bool hasElse = false;
                        if (IsId("else"))
                        {
                            Next();
                            hasElse = true;
                            elts = ParseBody();
                        }
                        return new IfS(l, _t[_p - 1].Line, cond, body, elts, hasElse);
                    }
                    case "while":
                    {
                        Next();
                        Expect("(", null);
                        Expr cond = ParseExpr();
                        Expect(")", null);
                        List<Stmt> body = ParseBody();
                        return new WhileS(l, _t[_p - 1].Line, cond, body);
                    }
                    // Each of the three clauses may be empty and is then null. For example,
                    // for(;;) yields null init, cond and step.
                    case "for":
                    {
                        Next();
                        Expect("(", null);
                        Stmt? init = null;
                        if (!Is(";"))
                        {
                            // LooksLikeType picks between a declaration and an expression. for(int
                            // i = 0; ...) builds a declarator, while for(i = 0; ...) builds an
                            // ExprS.
                            if (LooksLikeType())
                            {
                                (string tp, bool arr) = ParseType();
                                string nm = IdentOrFail("اسم");
                                init = ParseDeclarator(tp, arr, nm, l);
                            }
                            else
                            {
                                init = new ExprS(l, l, ParseExpr());
                            }
                        }
                        Expect(";", null);
                        Expr? cond = Is(";") ? null : ParseExpr();
                        Expect(";", null);
                        Expr? step = Is(")") ? null : ParseExpr();
                        Expect(")", null);
                        List<Stmt> body = ParseBody();
                        return new ForS(l, _t[_p - 1].Line, init, cond, step, body);
                    }
                    // do-while is consumed only so the parser stays in step. The body and the
                    // condition are thrown away, and DoS keeps just the line range. The while part
                    // is optional here, but the closing ";" is always required.
                    case "do":
                    {
                        Next();
                        ParseBody();
                        if (IsId("while"))
                        {
                            Next();
                            Expect("(", null);
                            ParseExpr();
                            Expect(")", null);
                        }
                        Expect(";", null);
                        return new DoS(l, _t[_p - 1].Line);
                    }
                    case "break":
                    case "continue":
                    case "return":
                    case "switch":
                    case "case":
                    case "default":
                    case "goto":
                    {
                        // These keywords are not parsed structurally. Tokens are skipped up to a
                        // stopping point, and an Unsupported node keeps the keyword.
                        string w = Next().Text;
                        // depth counts braces opened after the keyword. A "}" at depth 0 belongs
                        // to the enclosing block and is left unconsumed. A "}" that brings depth
                        // back to 0 is consumed and ends the skip. For example, in switch (x) {
                        // case 1: f(); } the "{" raises depth to 1, the inner ";" is passed over,
                        // and the final "}" stops the skip.
                        int depth = 0;
                        while (Cur.Kind != K.End)
                        {
                            if (Is("{"))
                            {
                                depth++;
                            }
                            else if (Is("}"))
                            {
                                if (depth == 0)
                                {
                                    break;
                                }
                                if (--depth == 0)
                                {
                                    Next();
                                    break;
                                }
                            }
                            else if (Is(";") && depth == 0)
                            {
                                Next();
                                break;
                            }
                            else if (Is(":") && depth == 0 && (w == "case" || w == "default"))
                            {
                                Next();
                                break;
                            }
                            // Tokens that did not end the skip are consumed here, including "{"
                            // and any "}" that leaves depth above 0.
                            Next();
                        }
                        return new Unsupported(l, _t[_p - 1].Line, w);
                    }
                }
            }
            // تعريف متغير:  int x = 5;
            if (Cur.Kind == K.Ident && LooksLikeType() && !(PeekAt(1).Kind == K.Punct && PeekAt(1).Text is "++" or "--" or "+=" or "-=" or "(" or "." or "="))
            {
                (string tp, bool arr) = ParseType();
                // This branch is taken only when the identifier looks like a type and the next
                // token is not ++, --, +=, -=, (, . or =. A word that could be a type still parses
                // as an expression when it is used like "x = 5".
                string nm = IdentOrFail("اسم");
                List<Stmt> decls = new();
                // Comma-separated names share the type parsed once. For example, "int a = 1, b;"
                // produces two declarators that are wrapped in one BlockS.
                for (; ; )
                {
                    decls.Add(ParseDeclarator(tp, arr, nm, l));
                    if (Is(","))
                    {
                        Next();
                        nm = IdentOrFail("اسم");
                        continue;
                    }
                    Expect(";", null);
                    break;
                }
                // A single name returns its declarator directly, with no BlockS around it.
                return decls.Count == 1 ? decls[0] : new BlockS(l, l, decls);
            }
            // Anything else is an expression statement that must end with ";". A missing semicolon
            // is reported through Expect.
            Expr e = ParseExpr();
            Expect(";", null);
            return new ExprS(l, _t[_p - 1].Line, e);
        }

        // ---------- Expressions (أولوية) ----------
        public Expr ParseExpr() => ParseAssign();

        /// <summary>
        /// Assignment is right-associative because the right side recurses back into ParseAssign.
        /// So a = b = 3 becomes AssignE(a, AssignE(b, 3)). The left side is not checked here to be
        /// a name.
        /// </summary>
        private Expr ParseAssign()
        {
            Expr left = ParseTernary();
            if (Cur.Kind == K.Punct && Cur.Text is "=" or "+=" or "-=" or "*=" or "/=" or "%=" or "<<=" or ">>=")
            {
                Tok op = Next();
                Expr right = ParseAssign();
                return new AssignE(op.Line, op.Text, left, right);
            }
            return left;
        }

        /// <summary>
        /// The ternary operator is parsed in full so the token stream stays aligned. Only an OtherE
        /// marked "?:" is returned, and the condition and both branches are dropped.
        /// </summary>
        private Expr ParseTernary()
        {
            Expr cond = ParseBin(0);
            if (Is("?"))
            {
                int l = Next().Line;
                ParseAssign();
                Expect(":", null);
                ParseAssign();
                return new OtherE(l, "?:"); // مش مدعوم
            }
            return cond;
        }

        /// <summary>الأولويات من الأدنى (||) للأعلى (الضرب)</summary>
        private static readonly string[][] Levels =
        {
            new[] { "||" },
            new[] { "&&" },
            new[] { "|" },
            new[] { "^" },
            new[] { "&" },
            new[] { "==", "!=" },
            new[] { "<", ">", "<=", ">=" },
            new[] { "<<", ">>" },
            new[] { "+", "-" },
            new[] { "*", "/", "%" },
        };

        /// <summary>
        /// Precedence climbing over Levels. Level 0 (||) calls level 1, and so on, until ParseUnary
        /// is reached past the last level. The while loop makes each level left-associative. For
        /// example, 1 - 2 - 3 builds BinE(-, BinE(-, 1, 2), 3), and in a + b * c the * node sits
        /// under the + node because * is one level deeper.
        /// </summary>
        private Expr ParseBin(int level)
        {
            if (level >= Levels.Length)
            {
                return ParseUnary();
            }
            Expr left = ParseBin(level + 1);
            // Only operators in the current level's set are taken here. Lower-precedence operators
            // are left for the calling level.
            while (Cur.Kind == K.Punct && Array.IndexOf(Levels[level], Cur.Text) >= 0)
            {
                Tok op = Next();
                Expr right = ParseBin(level + 1);
                left = new BinE(op.Line, op.Text, left, right);
            }
            return left;
        }

        /// <summary>
        /// Prefix ++ and -- become AssignE with a null right side, the same shape as the postfix
        /// form, so ++i and i++ look identical afterwards. Unary + returns its operand unchanged,
        /// and !, - and ~ become UnE, so -5 is UnE("-", NumE(5)) and not a folded number.
        /// </summary>
        private Expr ParseUnary()
        {
            if (Cur.Kind == K.Punct && Cur.Text is "!" or "-" or "+" or "~" or "++" or "--")
            {
                Tok op = Next();
                Expr operand = ParseUnary();
                if (op.Text is "++" or "--")
                {
                    return new AssignE(op.Line, op.Text, operand, null); // i++ كإشارة
                }
                if (op.Text == "+")
                {
                    return operand;
                }
                return new UnE(op.Line, op.Text, operand);
            }
            // (int) تحويل نوع
            if (Is("(") && PeekAt(1).Kind == K.Ident && TypeWords.Contains(PeekAt(1).Text) && PeekAt(2).Kind == K.Punct && PeekAt(2).Text == ")")
            {
                // A cast is recognized by "(", a TypeWords entry and ")". All three tokens are
                // skipped and the cast leaves no trace, so (int)x parses as x. A parenthesized
                // name that is not a type word, such as (x), falls through to ParsePrimary as
                // grouping.
                Next();
                Next();
                Next();
                return ParseUnary();
            }
            return ParsePostfix();
        }

        /// <summary>
        /// Postfix operators repeat, so a[i]++ works. Indexing yields OtherE "[]", which drops both
        /// the array and the index, and ++ then wraps that node in AssignE.
        /// </summary>
        private Expr ParsePostfix()
        {
            Expr e = ParsePrimary();
            for (; ; )
            {
                if (Is("++") || Is("--"))
                {
                    Tok op = Next();
                    e = new AssignE(op.Line, op.Text, e, null); // i++ كإشارة
                }
                else if (Is("["))
                {
                    int l = Next().Line;
                    ParseExpr();
                    Expect("]", null);
                    e = new OtherE(l, "[]");
                }
                else
                {
                    return e;
                }
            }
        }

        private Expr ParsePrimary()
        {
            Tok t = Cur;
            switch (t.Kind)
            {
                // Integer literals keep the token's Value. Float literals throw at once, which
                // stops the whole parse instead of producing an unsupported node.
                case K.Num:
                    Next();
                    return new NumE(t.Line, t.Value);
                case K.Str:
                    Next();
                    return new StrE(t.Line, t.Text);
                case K.Float:
                    throw new ParseError(t.Line, "الأرقام العشرية (" + t.Text + ") مش مدعومة — الأعداد الصحيحة بس");
                case K.Ident:
                {
                    Next();
                    string? obj = null;
                    string nm = t.Text;
                    // Member access through ".", "->" or "::" moves the first name into obj and
                    // reads one more identifier as the member name.
                    if (Is(".") || Is("->") || Is("::"))
                    {
                        Next();
                        obj = nm; // مثال: Serial.print  /  mySerial.begin
                        nm = IdentOrFail("اسم الدالة");
                    }
                    if (Is("("))
                    {
                        Next();
                        List<Expr> args = new();
                        if (!Is(")"))
                        {
                            // Arguments are parsed with ParseAssign and separated by commas. There
                            // is no comma operator, so a comma always starts the next argument.
                            args.Add(ParseAssign());
                            while (Is(","))
                            {
                                Next();
                                args.Add(ParseAssign());
                            }
                        }
                        Expect(")", null);
                        return new CallE(t.Line, obj, nm, args);
                    }
                    // A member that is not called, such as obj.field, becomes an OtherE with the
                    // text "obj.field", whichever separator was written.
                    if (obj != null)
                    {
                        return new OtherE(t.Line, obj + "." + nm);
                    }
                    return new NameE(t.Line, nm);
                }
                // Parentheses only group: the inner expression is returned without a wrapper node.
                case K.Punct when t.Text == "(":
                {
                    Next();
                    Expr e = ParseExpr();
                    Expect(")", null);
                    return e;
                }
                case K.End:
                    throw new ParseError(t.Line, "الكود خلص فجأة — غالبًا ناقص قوس } أو ;");
            }
            // Any other token, such as a stray ")" or a binary operator in operand position, is
            // reported with its own text.
            throw new ParseError(t.Line, "«" + t.Text + "» مش في مكانه");
        }
    }

    // =====================================================================
    //  المرحلة الثانية — من الشجرة للبلوكات
    // =====================================================================

    private sealed partial class Lowerer
    {
        /// <summary>
        /// Text of the allowed analog pin range, chosen by _nano: A0 to A7 when it is set, A0 to A5
        /// otherwise.
        /// </summary>
        private string AnalogRange => _nano ? "A0 لـ A7" : "A0 لـ A5";

        private readonly Program _prog;
        private readonly List<Comment> _comments;
        private readonly CodeParseResult _res;
        private readonly Func<string, bool>? _buttonOnGround;
        /// <summary>
        /// HardwareChecks reads _serialBegun and the three use-line fields. A use line above 0
        /// means the feature was used on that line.
        /// </summary>
        private bool _serialBegun;
        private int _serialUseLine;
        private int _ultrasonicUseLine;
        private int _gamepadUseLine;
        private string? _loopVar;
        private bool _inSetup;
        private readonly bool _nano;

        /// <summary>
        /// Names with a value known ahead of time: #define values, plus globals that are const or
        /// never changed, each mapped to its integer.
        /// </summary>
        private readonly Dictionary<string, long> _consts = new();
        /// <summary>
        /// Globals that some function changes. They become simulator variables.
        /// </summary>
        private readonly HashSet<string> _vars = new();
        /// <summary>
        /// Servo objects are registered here with a null pin when they are declared.
        /// </summary>
        private readonly Dictionary<string, string?> _servos = new();   // اسم → طرف
        private readonly HashSet<string> _lcds = new();
        /// <summary>
        /// Bluetooth serial objects with their rx and tx pins. Either pin is null when the
        /// constructor had fewer than two arguments or Pin did not resolve one.
        /// </summary>
        private readonly Dictionary<string, (string? rx, string? tx)> _bts = new();
        private readonly HashSet<string> _userFuncs = new();
        private readonly HashSet<int> _usedComments = new();
        private readonly HashSet<string> _outputPins = new();
        private readonly Dictionary<string, PinMode> _inputPins = new();
        /// <summary>
        /// Pin writes and reads with the line of each use. HardwareChecks checks them against
        /// _outputPins and _inputPins once lowering is done.
        /// </summary>
        private readonly List<(string Pin, int Line)> _writes = new();
        private readonly List<(string Pin, int Line)> _reads = new();
        private readonly HashSet<string> _btBegun = new();
        /// <summary>
        /// Inserted at initsAt, ahead of the global initializer blocks.
        /// </summary>
        private readonly List<CodeBlock> _staticInits = new();
        private readonly HashSet<string> _expanding = new();

        public Lowerer(Program prog, List<Comment> comments, CodeParseResult res, Func<string, bool>? buttonOnGround, bool nano)
        {
            _prog = prog;
            _comments = comments;
            _res = res;
            _buttonOnGround = buttonOnGround;
            _nano = nano;
        }

        /// <summary>
        /// Contains compares with CodeDiagnostic equality, so an equal diagnostic is not added
        /// twice.
        /// </summary>
        private void Err(int line, string msg)
        {
            CodeDiagnostic d = new(line, msg);
            if (!_res.Errors.Contains(d))
            {
                _res.Errors.Add(d);
            }
        }

        /// <summary>
        /// Warnings are deduplicated by message only, so the same warning on several lines is kept
        /// once, with the first line.
        /// </summary>
        private void Warn(int line, string msg)
        {
            if (!_res.Warnings.Any(w => w.Message == msg))
            {
                _res.Warnings.Add(new CodeDiagnostic(line, msg));
            }
        }

        public void Run()
        {
            // Top-level parse errors are copied first so they count in the final error check that
            // decides whether any blocks are added.
            foreach ((int l, string m) in _prog.TopErrors)
            {
                Err(l, m);
            }

            // ---- #define: أسماء ثابتة ----
            foreach ((string name, Expr e) in _prog.Defines)
            {
                // A define must fold to a constant. One that does not is reported and left out of
                // _consts.
                long? v = Const(e);
                if (v == null)
                {
                    Err(e.Line, "\u200F#define " + name + " لازم تكون رقم أو طرف ثابت");
                    continue;
                }
                _consts[name] = v.Value;
            }

            // المتغيرات اللي بتتغيّر جوّا الدوال مش ثابتة
            HashSet<string> mutated = new();
            // Every body is scanned before globals are classified, so a global changed anywhere,
            // in any function, is known as mutable.
            foreach (Func f in _prog.Funcs.Where(f => f.Body != null))
            {
                CollectMutated(f.Body!, mutated);
            }

            // ---- المتغيرات العامة ----
            List<CodeBlock> inits = new();
            HashSet<string> seen = new();
            foreach (DeclS g in _prog.Globals)
            {
                // seen.Add returns false for a repeated name. The repeat is reported and skipped,
                // and the first declaration stays in effect.
                if (!seen.Add(g.Name))
                {
                    Err(g.Line, "«" + g.Name + "» متعرّف قبل كده — مينفعش تعرّف نفس الاسم مرتين");
                    continue;
                }
                // Names in ExporterGlobals and GamepadVars are skipped with no error and no block.
                if (ExporterGlobals.Contains(g.Name))
                {
                    continue;
                }
                if (GamepadVars.ContainsKey(g.Name)) // gpUp … صاحبها readGamepad
                {
                    continue;
                }
                // Known library object types are registered and skipped. float, double, String and
                // char are rejected with an error.
                switch (g.Type)
                {
                    case "QTRSensors":
                        continue;
                    case "Servo":
                        _servos[g.Name] = null;
                        continue;
                    case "LiquidCrystal_I2C":
                        _lcds.Add(g.Name);
                        continue;
                    case "SoftwareSerial":
                    case "BT_SERIAL_TYPE":
                    case "NeoSWSerial":
                        string? rx = null,
                            tx = null;
                        // Both pins come from the first two constructor arguments. The object is
                        // stored even after an error, with null pins, so the name is still
                        // recognized.
                        if (g.Ctor is { Count: >= 2 })
                        {
                            rx = Pin(g.Ctor[0], false);
                            tx = Pin(g.Ctor[1], false);
                        }
                        if (rx == null || tx == null)
                        {
                            Err(g.Line, $"\u200F{g.Type} محتاج طرفين: {g.Type} {g.Name}(rx, tx);");
                        }
                        _bts[g.Name] = (rx, tx);
                        continue;
                    case "float":
                    case "double":
                        Err(g.Line, "الأرقام العشرية (" + g.Type + ") مش مدعومة — استخدم int");
                        continue;
                    case "String":
                    case "char":
                        Err(g.Line, "المتغيرات النصية (" + g.Type + ") مش مدعومة — المتغيرات أرقام صحيحة بس");
                        continue;
                }

                // Arrays, and unknown types that have constructor arguments, are rejected before
                // any value is checked.
                if (g.Array)
                {
                    Err(g.Line, "المصفوفات ([ ]) مش مدعومة لسه");
                    continue;
                }
                if (g.Ctor != null)
                {
                    Err(g.Line, "النوع «" + g.Type + "» مش معروف");
                    continue;
                }
                // A const or never-changed global becomes a constant, and with no initializer its
                // value is 0. For example, int led = 13; with no assignment anywhere gives
                // _consts["led"] = 13. A const that is changed still gets its constant and also an
                // error.
                if (g.Const || !mutated.Contains(g.Name))
                {
                    long? v = g.Init == null ? 0 : Const(g.Init);
                    if (v == null)
                    {
                        Err(g.Line, "القيمة الأولى لـ «" + g.Name + "» لازم تكون رقم ثابت");
                        continue;
                    }
                    _consts[g.Name] = v.Value;
                    if (g.Const && mutated.Contains(g.Name))
                    {
                        Err(g.Line, "«" + g.Name + "» ثابت (const) ومينفعش يتغيّر في الكود");
                    }
                    continue;
                }

                // A changed global becomes a variable. A zero initial value adds no block, so int
                // n; and int n = 0; add nothing, while int n = 5; adds SetVariable n = 5.
                _vars.Add(g.Name);
                if (g.Init != null)
                {
                    long? v2 = Const(g.Init);
                    if (v2 == null)
                    {
                        Err(g.Line, "القيمة الأولى لـ «" + g.Name + "» لازم تكون رقم ثابت");
                    }
                    else if (v2.Value != 0)
                    {
                        inits.Add(new CodeBlock { BlockType = CodeBlockType.SetVariable, VariableName = g.Name, VariableValue = (int)v2.Value });
                    }
                }
            }

            // ---- الدوال ----
            foreach (Func f in _prog.Funcs)
            {
                // Skipped functions and setup/loop are passed over here. Any other function must
                // be void with no parameters to enter _userFuncs; otherwise it is reported.
                if (f.Skipped)
                {
                    continue;
                }
                if (f.Name is "setup" or "loop")
                {
                    continue;
                }
                if (f.RetType != "void" || f.HasParams)
                {
                    Err(f.Line, $"الدالة «{f.Name}» لازم تكون void ومن غير مدخلات — زي void {f.Name}()");
                    continue;
                }
                _userFuncs.Add(f.Name);
            }

            // FirstOrDefault takes the first function with each name. If either is missing, Run
            // returns after one error, before lowering and before hardware checks.
            Func? setup = _prog.Funcs.FirstOrDefault(f => f.Name == "setup");
            Func? loop = _prog.Funcs.FirstOrDefault(f => f.Name == "loop");
            if (setup == null || loop == null)
            {
                Err(1, setup == null && loop == null
                    ? "الأردوينو محتاج دالتين: void setup() و void loop()"
                    : "ناقص void " + (setup == null ? "setup" : "loop") + "() — الأردوينو محتاج الاتنين حتى لو واحدة فاضية");
                return;
            }
            // A wrong signature for setup or loop is only reported; lowering continues.
            foreach (Func f in _prog.Funcs.Where(f => f.Name is "setup" or "loop"))
            {
                if (f.RetType != "void" || f.HasParams)
                {
                    Err(f.Line, "اكتبها كده: void " + f.Name + "()");
                }
            }

            // ScanAttach passes over every body before any body is lowered.
            foreach (Func f in _prog.Funcs.Where(f => f.Body != null))
            {
                ScanAttach(f.Body!);
            }

            List<CodeBlock> blocks = new();
            foreach (Func f in _prog.Funcs.Where(f => f.Body != null && _userFuncs.Contains(f.Name)))
            {
                CodeBlock def = new() { BlockType = CodeBlockType.DefineFunction, FunctionName = f.Name };
                def.Children.AddRange(LowerList(f.Body!, f.Line));
                blocks.Add(def);
            }
            // Final order: function definitions, then _staticInits, then global initializers, then
            // setup, then loop. initsAt marks where the initializers begin, so _staticInits can be
            // inserted in front of them after loop is lowered.
            int initsAt = blocks.Count;
            blocks.AddRange(inits);

            // _inSetup is true only while setup's body is being lowered.
            _inSetup = true;
            blocks.AddRange(LowerList(setup.Body!, setup.Line));
            _inSetup = false;

            // If loop holds, apart from empty statements, a single while whose condition IsTrue,
            // that statement is lowered without an extra Forever block. Otherwise the whole body,
            // empty statements included, goes inside one Forever block.
            List<Stmt> loopStmts = loop.Body!.Where(s => s is not EmptyS).ToList();
            if (loopStmts.Count == 1 && loopStmts[0] is WhileS w && IsTrue(w.Cond))
            {
                blocks.AddRange(LowerList(loopStmts, loop.Line));
            }
            else
            {
                CodeBlock forever = new() { BlockType = CodeBlockType.Forever };
                forever.Children.AddRange(LowerList(loop.Body!, loop.Line));
                blocks.Add(forever);
            }
            blocks.InsertRange(initsAt, _staticInits);

            // HardwareChecks runs even when errors already exist, and only adds warnings. Any
            // error then returns here, so no blocks at all are added to _res.Blocks.
            HardwareChecks();
            if (_res.Errors.Count > 0)
            {
                return;
            }
            // WhenRun always comes first, then the lowered blocks.
            _res.Blocks.Add(new CodeBlock { BlockType = CodeBlockType.WhenRun });
            _res.Blocks.AddRange(blocks);
            Renumber(_res.Blocks);
        }

        /// <summary>
        /// Order is set to the index within each list, recursing into Children, ElseIfBranches and
        /// ElseChildren, so numbering restarts at 0 in every nested list.
        /// </summary>
        private static void Renumber(List<CodeBlock> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                list[i].Order = i;
                Renumber(list[i].Children);
                Renumber(list[i].ElseIfBranches);
                Renumber(list[i].ElseChildren);
            }
        }

        private void HardwareChecks()
        {
            // A write to a pin never set to OUTPUT warns. The message includes the pin, so
            // message-based deduplication keeps one warning per pin.
            foreach ((string pin, int line) in _writes)
            {
                if (!_outputPins.Contains(pin))
                {
                    Warn(line, $"الطرف {PinLabel(pin)} مش متعرّف OUTPUT — على الأردوينو الحقيقي هيطلع ضعيف (اللمبة تنوّر خافت). ضيف في setup:  pinMode({PinCode(pin)}, OUTPUT);");
                }
            }
            foreach ((string pin, int line) in _reads)
            {
                // Reads of pins whose name starts with 'A' are not checked.
                if (pin.StartsWith('A'))
                {
                    continue;
                }
                // With no callback, onGround is false and no warning is raised. TryGetValue leaves
                // mode at its default when the pin is absent, which is why declared is tested
                // separately.
                bool onGround = _buttonOnGround?.Invoke(pin) ?? false;
                _inputPins.TryGetValue(pin, out PinMode mode);
                bool declared = _inputPins.ContainsKey(pin);
                if (onGround && (!declared || mode != PinMode.InputPullup))
                {
                    Warn(line, $"الزرار على الطرف {PinLabel(pin)} متوصل بـ GND — من غير INPUT_PULLUP الطرف بيبقى عايم وبيقرا عشوائي على الأردوينو الحقيقي. اكتب:  pinMode({PinCode(pin)}, INPUT_PULLUP);");
                }
            }

            Dictionary<string, int> globalLine = new();
            void NeedInclude(string header, int line, string what)
            {
                // The header is checked against the Includes keys as an exact name.
                if (!_prog.Includes.ContainsKey(header))
                {
                    Warn(line, $"ناقص #include <{header}> في أول الملف — من غيره {what} مش هيترفع على الأردوينو الحقيقي");
                }
            }
            int LineOf(string name) => globalLine.TryGetValue(name, out int ln) ? ln : 1;
            bool Has(string fn) => _prog.Funcs.Any(f => f.Name == fn);

            foreach (DeclS g in _prog.Globals)
            {
                globalLine.TryAdd(g.Name, g.Line);
            }
            if (_servos.Count > 0)
            {
                NeedInclude("Servo.h", LineOf(_servos.Keys.First()), "السيرفو");
            }
            if (_lcds.Count > 0)
            {
                NeedInclude("LiquidCrystal_I2C.h", LineOf(_lcds.First()), "الشاشة");
            }
            // Only SoftwareSerial and NeoSWSerial need a header named after their type;
            // BT_SERIAL_TYPE globals get no include check.
            foreach (DeclS g in _prog.Globals.Where(g => g.Type is "SoftwareSerial" or "NeoSWSerial"))
            {
                NeedInclude(g.Type + ".h", g.Line, "البلوتوث");
            }
            // Any function in the file with the right name satisfies Has, whatever its signature.
            if (_ultrasonicUseLine > 0 && !Has("readUltrasonic"))
            {
                Warn(_ultrasonicUseLine, "readUltrasonic مش دالة جاهزة في الأردوينو — لازم تكون مكتوبة في الملف. اكتب الكود ببلوك الحساس مرة وهتلاقيها اتكتبت لوحدها");
            }
            if (_gamepadUseLine > 0 && !Has("readGamepad"))
            {
                Warn(_gamepadUseLine, "متغيرات الجيم باد (gpUp …) محتاجة الدالة readGamepad في الملف — اكتبها ببلوك الجيم باد مرة وهتتكتب لوحدها");
            }
            if (_serialUseLine > 0 && !_serialBegun)
            {
                Warn(_serialUseLine, "مفيش Serial.begin(9600) في setup — على الأردوينو الحقيقي مش هيظهر حاجة في الشاشة التسلسلية");
            }
        }

        private static string PinLabel(string pin) => pin;

        /// <summary>
        /// Drops a leading 'D' to give the pin as it is written in source: "D13" gives "13", and
        /// "A0" stays "A0".
        /// </summary>
        private static string PinCode(string pin) => pin.StartsWith('D') ? pin.Substring(1) : pin;
    }
}
