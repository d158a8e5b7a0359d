/*
 * Turns the token stream of a sketch into a syntax tree by recursive descent. ParseTopDecl handles
 * each file-level function or global, ParseStmt handles statements, and ParseExpr descends through
 * assignment, ternary, ten binary precedence levels, unary, postfix and primary expressions. All
 * methods share one token cursor (Cur, Next, _p, _t), and each consumes exactly what it
 * recognizes, leaving Cur on the next token. Constructs outside the subset, such as switch,
 * return, do-while and ?:, are consumed and kept only as placeholder nodes, while fatal problems
 * throw ParseError with a line and an Arabic message. Lowerer holds the board choice, tables of
 * tracked names, pins and arrays, and adds errors and warnings without repeats.
 */
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Services;

public static partial class ArduinoCodeParser
{
    /// Recursive-descent parser covering the Arduino C++ subset the parser supports.
    private sealed partial class Parser
    {
        /// <summary>
        /// Parses one file-level item starting at Cur: a function definition, a prototype, or one
        /// or more global declarators. A name followed by "(" is a function unless the type is in
        /// ObjectTypes, in which case "(" starts constructor arguments and the declarator path
        /// takes it.
        /// </summary>
        private void ParseTopDecl(Program prog)
        {
            int line = Cur.Line;
            // Anything that does not start with a type is rejected. A bare identifier gets a
            // message saying statements belong inside setup or loop, and any other token gets a
            // generic misplaced message.
            if (!LooksLikeType())
            {
                throw new ParseError(line, Cur.Kind == TokenKind.Ident
                    ? "الأوامر لازم تكون جوّه دالة زي setup أو loop — «" + Cur.Text + "» برّاهم"
                    : "«" + Cur.Text + "» مش في مكانه");
            }

            (string type, bool isConst) = ParseType();
            string name = IdentOrFail();
            if (Is("(") && !ArduinoCodeParser.ObjectTypes.Contains(type))
            {
                Next();
                bool hasParams = false;
                // Parameters are not modeled; only whether any exist is recorded. The list is
                // skipped by paren depth, so nested parentheses inside it do not end it early.
                if (!Is(")"))
                {
                    // "(void)" counts as no parameters: void is consumed, and the loop below sees
                    // ")" at once and stops.
                    if (IsId("void") && PeekAt(1).Kind == TokenKind.Punct && PeekAt(1).Text == ")")
                    {
                        Next();
                    }
                    else
                    {
                        hasParams = true;
                    }

                    int depth = 1;
                    while (depth > 0)
                    {
                        if (Cur.Kind == TokenKind.End)
                        {
                            throw new ParseError(line, "ناقص قوس ) يقفل");
                        }

                        if (Is("("))
                        {
                            depth++;
                        }
                        else if (Is(")"))
                        {
                            depth--;
                            // Breaking before Next leaves the closing ")" as Cur for the Expect
                            // after the loop.
                            if (depth == 0)
                            {
                                break;
                            }
                        }

                        Next();
                    }
                }

                Expect(")");
                // A prototype such as "int f(int);" adds nothing to the program.
                if (Is(";"))
                {
                    Next();
                    return;
                }

                if (!Is("{"))
                {
                    throw new ParseError(Cur.Line, Missing("{"));
                }

                // Bodies of names in KnownHelpers are skipped without parsing and stored with a
                // null body and the flag set, so their contents are never checked.
                if (ArduinoCodeParser.KnownHelpers.Contains(name))
                {
                    SkipBraces();
                    prog.Funcs.Add(new Func(line, type, name, hasParams, null, true));
                    return;
                }

                var body = ParseBlock();
                prog.Funcs.Add(new Func(line, type, name, hasParams, body, false));
                return;
            }

            // Handles lines like "int a = 1, b[3];". Each comma-separated name shares the type and
            // const flag and becomes its own global DeclS carrying the item's first line.
            while (true)
            {
                prog.Globals.Add(ParseDeclarator(type, isConst, name, line));
                if (!Is(","))
                {
                    break;
                }

                Next();
                name = IdentOrFail();
            }

            Expect(";");
        }

        /// <summary>
        /// Parses what follows a declared name: array brackets, then either "=" with an initializer
        /// or "(" with constructor arguments. dims holds the size expressions; it is null when
        /// there are none, after "[]", or with a brace initializer, so isArray true with null dims
        /// means no size expressions were kept.
        /// </summary>
        private DeclS ParseDeclarator(string type, bool isConst, string name, int line)
        {
            bool isArray = false;
            List<Expr>? dims = null;
            while (Is("["))
            {
                isArray = true;
                int at = Next().Line;
                // "[]" discards any sizes already read and stops reading further brackets.
                if (Is("]"))
                {
                    dims = null;
                    Next();
                    break;
                }

                (dims ??= new List<Expr>()).Add(ParseExpr());
                if (!Is("]"))
                {
                    throw new ParseError(at, "ناقص ]");
                }

                Next();
            }

            Expr? init = null;
            List<Expr>? callArgs = null;
            if (Is("="))
            {
                Next();
                // A brace list such as "{1, 2, 3}" is skipped whole. The declaration is marked as
                // an array, but neither its elements nor their count are kept.
                if (Is("{"))
                {
                    isArray = true;
                    dims = null;
                    SkipBraces();
                }
                else
                {
                    init = ParseExpr();
                }
            }
            else if (Is("("))
            {
                Next();
                callArgs = new List<Expr>();
                if (!Is(")"))
                {
                    callArgs.Add(ParseExpr());
                    while (Is(","))
                    {
                        Next();
                        callArgs.Add(ParseExpr());
                    }
                }

                Expect(")");
            }

            // The end line comes from the token after the declarator, normally the "," or ";" that
            // follows it. _lastStatic is passed on as it stands at this moment.
            return new DeclS(line, Cur.Line, type, isConst, name, init, callArgs, isArray, _lastStatic, dims);
        }

        /// <summary>
        /// Skips a balanced "{ ... }" group without building nodes and leaves Cur after the
        /// matching "}". For "{ {1,2}, {3,4} }" the depth goes 1, 2, 1, 2, 1, 0. An unclosed group
        /// is reported at the line of its opening brace.
        /// </summary>
        private void SkipBraces()
        {
            int at = Cur.Line;
            Expect("{");
            int depth = 1;
            while (depth > 0)
            {
                if (Cur.Kind == TokenKind.End)
                {
                    throw new ParseError(at, "القوس { ده مفتوح ومتقفلش بـ }");
                }

                if (Is("{"))
                {
                    depth++;
                }
                else if (Is("}"))
                {
                    depth--;
                }

                Next();
            }
        }

        /// <summary>
        /// Reads statements until the matching "}" and consumes it. Nested braces are consumed by
        /// the statements themselves, so this loop only meets its own closing brace. Running out of
        /// tokens first is reported at the opening brace's line.
        /// </summary>
        private List<Stmt> ParseBlock()
        {
            int line = Cur.Line;
            Expect("{");
            var stmts = new List<Stmt>();
            while (!Is("}"))
            {
                if (Cur.Kind == TokenKind.End)
                {
                    throw new ParseError(line, "القوس { ده مفتوح ومتقفلش بـ }");
                }

                stmts.Add(ParseStmt());
            }

            Next();
            return stmts;
        }

        /// <summary>
        /// Lets if, while, for and do bodies be either braced or a single statement; callers get a
        /// list either way.
        /// </summary>
        private List<Stmt> ParseBody()
        {
            if (Is("{"))
            {
                return ParseBlock();
            }

            return new List<Stmt> { ParseStmt() };
        }

        /// <summary>
        /// Each branch returns a node whose second line is the last line the statement used, read
        /// from the token just consumed (_t[_p - 1]).
        /// </summary>
        private Stmt ParseStmt()
        {
            int line = Cur.Line;
            // Preprocessor tokens inside a function are rejected rather than skipped.
            if (Cur.Kind == TokenKind.Pre)
            {
                throw new ParseError(line, "أوامر # (زي #include و #define) مكانها أول الملف مش جوّه دالة");
            }

            if (Is(";"))
            {
                Next();
                return new EmptyS(line, line);
            }

            if (Is("{"))
            {
                List<Stmt> body = ParseBlock();
                return new BlockS(line, _t[_p - 1].Line, body);
            }

            // Keywords are matched first. Any other identifier may start a declaration or an
            // expression, and the token after it decides which.
            if (Cur.Kind == TokenKind.Ident)
            {
                string w = Cur.Text;
                switch (w)
                {
                    case "if":
                    {
                        Next();
                        Expect("(");
                        Expr cond = ParseExpr();
                        Expect(")");
                        List<Stmt> thenS = ParseBody();
                        List<Stmt>? elseS = null;
                        bool hadElse = false;
                        // An "else" right after the then-body binds to the nearest if. In "if (a)
                        // if (b) x; else y;" the inner if reaches this check first and takes it.
                        // hadElse records that else was written.
                        if (IsId("else"))
                        {
                            Next();
                            hadElse = true;
                            elseS = ParseBody();
                        }

                        return new IfS(line, _t[_p - 1].Line, cond, thenS, elseS, hadElse);
                    }
                    case "while":
                    {
                        Next();
                        Expect("(");
                        Expr cond = ParseExpr();
                        Expect(")");
                        List<Stmt> body = ParseBody();
                        return new WhileS(line, _t[_p - 1].Line, cond, body);
                    }
                    case "for":
                    {
                        Next();
                        Expect("(");
                        Stmt? declInit = null;
                        // The init part may be a declaration such as "int i = 0" or an expression
                        // such as "i = 0". An empty part leaves declInit null, and only one
                        // declarator is read.
                        if (!Is(";"))
                        {
                            if (LooksLikeType())
                            {
                                (string ft, bool fc) = ParseType();
                                string fname = IdentOrFail();
                                declInit = ParseDeclarator(ft, fc, fname, line);
                            }
                            else
                            {
                                declInit = new ExprS(line, line, ParseExpr());
                            }
                        }

                        Expect(";");
                        // An empty condition or step gives null, so "for (;;)" yields a ForS with
                        // all three parts null.
                        Expr? cond = Is(";") ? null : ParseExpr();
                        Expect(";");
                        Expr? step = Is(")") ? null : ParseExpr();
                        Expect(")");
                        List<Stmt> body = ParseBody();
                        return new ForS(line, _t[_p - 1].Line, declInit, cond, step, body);
                    }
                    // A do-while is consumed for syntax only. Its body and condition are parsed
                    // and discarded, so DoS carries just its lines. The while part is optional
                    // here, and the trailing ";" is required.
                    case "do":
                    {
                        Next();
                        ParseBody();
                        if (IsId("while"))
                        {
                            Next();
                            Expect("(");
                            ParseExpr();
                            Expect(")");
                        }

                        Expect(";");
                        return new DoS(line, _t[_p - 1].Line);
                    }
                    // These words are skipped as one unit and returned as Unsupported holding the
                    // word. Skipping stops after a ";" at brace depth 0, or after ":" for case and
                    // default. It also stops after the "}" closing a brace opened here, so "switch
                    // (x) { ... }" goes whole. A "}" at depth 0 stops it too but is left
                    // unconsumed for the enclosing ParseBlock. "return x + 1;" ends after ";", and
                    // "case 2:" ends after ":".
                    case "break" or "continue" or "return" or "goto" or "default" or "switch" or "case":
                    {
                        string word = Next().Text;
                        int depth = 0;
                        while (Cur.Kind != TokenKind.End)
                        {
                            if (Is("{"))
                            {
                                depth++;
                            }

                            if (Is("}"))
                            {
                                if (depth == 0)
                                {
                                    break;
                                }

                                depth--;
                                if (depth == 0)
                                {
                                    Next();
                                    break;
                                }
                            }

                            if (Is(";") && depth == 0)
                            {
                                Next();
                                break;
                            }

                            if (Is(":") && depth == 0 && word is "case" or "default")
                            {
                                Next();
                                break;
                            }

                            Next();
                        }

                        return new Unsupported(line, _t[_p - 1].Line, word);
                    }
                }

                // a local declaration (int seconds = 30, i;)
                if (LooksLikeType() && !(PeekAt(1).Kind == TokenKind.Punct && PeekAt(1).Text is "++" or "--" or "+=" or "-=" or "(" or "." or "="))
                {
                    (string dt, bool dc) = ParseType();
                    // Each name after a comma becomes its own DeclS sharing the type. Several are
                    // wrapped in a BlockS whose lines are both the first line; a single one is
                    // returned as the DeclS itself.
                    string dn = IdentOrFail();
                    var decls = new List<Stmt>();
                    while (true)
                    {
                        decls.Add(ParseDeclarator(dt, dc, dn, line));
                        if (!Is(","))
                        {
                            break;
                        }

                        Next();
                        dn = IdentOrFail();
                    }

                    Expect(";");
                    return decls.Count == 1 ? decls[0] : new BlockS(line, line, decls);
                }
            }

            // Everything else is an expression statement, such as "digitalWrite(13, HIGH);" or
            // "x++;", and must end with ";".
            var e = ParseExpr();
            Expect(";");
            return new ExprS(line, _t[_p - 1].Line, e);
        }

        /// <summary>
        /// Entry point for any expression. The comma is not an operator here, so callers use "," to
        /// separate arguments and declarators.
        /// </summary>
        public Expr ParseExpr()
        {
            return ParseAssign();
        }

        /// <summary>
        /// Assignment groups right to left: "a = b += 2" becomes AssignE("=", a, AssignE("+=", b,
        /// 2)). The left side is whatever ParseTernary returned.
        /// </summary>
        private Expr ParseAssign()
        {
            Expr left = ParseTernary();
            if (Cur.Kind == TokenKind.Punct && Cur.Text is
                "=" or "+=" or "-=" or "*=" or "/=" or "%=" or "<<=" or ">>=")
            {
                Tok op = Next();
                Expr val = ParseAssign();
                return new AssignE(op.Line, op.Text, left, val);
            }

            return left;
        }

        /// <summary>
        /// Both branches of "c ? x : y" are parsed for syntax and discarded, and so is the
        /// condition. Only an OtherE marked "?:" at the "?" line remains.
        /// </summary>
        private Expr ParseTernary()
        {
            Expr cond = ParseBin(0);
            if (Is("?"))
            {
                int line = Next().Line;
                ParseAssign();
                Expect(":");
                ParseAssign();
                return new OtherE(line, "?:");
            }

            return cond;
        }

        // precedence, lowest first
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
        /// Climbs the Levels table. Each level reads operands from the next, tighter level and
        /// loops, so operators on one level group left to right. "a - b * c - d" gives BinE("-",
        /// BinE("-", a, BinE("*", b, c)), d). Past the last level it hands off to ParseUnary.
        /// </summary>
        private Expr ParseBin(int level)
        {
            if (level >= Levels.Length)
            {
                return ParseUnary();
            }

            Expr left = ParseBin(level + 1);
            while (Cur.Kind == TokenKind.Punct && Levels[level].Contains(Cur.Text))
            {
                Tok op = Next();
                Expr right = ParseBin(level + 1);
                left = new BinE(op.Line, op.Text, left, right);
            }

            return left;
        }

        /// <summary>
        /// Prefix operators nest by recursion, so "!-x" gives UnE("!", UnE("-", x)). Prefix ++ and
        /// -- become AssignE with a null value, the same shape the postfix forms produce, so the
        /// tree cannot tell "++i" from "i++". Unary "+" leaves no node.
        /// </summary>
        private Expr ParseUnary()
        {
            if (Cur.Kind == TokenKind.Punct && Cur.Text is "!" or "-" or "+" or "~" or "++" or "--")
            {
                Tok op = Next();
                Expr e = ParseUnary();
                if (op.Text is "++" or "--")
                {
                    return new AssignE(op.Line, op.Text, e, null);
                }

                if (op.Text == "+")
                {
                    return e;
                }

                return new UnE(op.Line, op.Text, e);
            }

            // a cast: (int)x or (unsigned int)(a * b)
            if (Is("(") && PeekAt(1).Kind == TokenKind.Ident && ArduinoCodeParser.TypeWords.Contains(PeekAt(1).Text) &&
                PeekAt(2).Kind == TokenKind.Punct && PeekAt(2).Text == ")")
            {
                // The "(", the type word and the ")" are dropped, so the cast leaves no node and
                // only its operand is returned. This check matches only one word between the
                // parentheses.
                Next();
                Next();
                Next();
                return ParseUnary();
            }

            return ParsePostfix();
        }

        /// <summary>
        /// Loops so suffixes chain: "a[i][j]" gives IdxE(IdxE(a, i), j), and "a[i]++" wraps that in
        /// an AssignE with a null value.
        /// </summary>
        private Expr ParsePostfix()
        {
            Expr e = ParsePrimary();
            while (true)
            {
                if (Is("++") || Is("--"))
                {
                    Tok op = Next();
                    e = new AssignE(op.Line, op.Text, e, null);
                    continue;
                }

                if (Is("["))
                {
                    int at = Next().Line;
                    Expr idx = ParseExpr();
                    Expect("]");
                    e = new IdxE(at, e, idx);
                    continue;
                }

                break;
            }

            return e;
        }

        /// <summary>
        /// Handles literals, names, calls and parenthesized groups. One ".", "-&gt;" or "::" after
        /// a name makes that name the receiver, so "Serial.println(x)" becomes a CallE with
        /// receiver "Serial" and name "println". Only one receiver level is read.
        /// </summary>
        private Expr ParsePrimary()
        {
            Tok t = Cur;
            switch (t.Kind)
            {
                case TokenKind.Num:
                    Next();
                    return new NumE(t.Line, t.Value);
                case TokenKind.Str:
                    Next();
                    return new StrE(t.Line, t.Text);
                // Float tokens end parsing with an error, since only integers are supported.
                case TokenKind.Float:
                    throw new ParseError(t.Line, "الأرقام العشرية (" + t.Text + ") مش مدعومة — الأعداد الصحيحة بس");
                case TokenKind.Ident:
                    Next();
                    string? recv = null;
                    string name = t.Text;
                    if (Is(".") || Is("->") || Is("::"))
                    {
                        Next();
                        recv = name;
                        name = IdentOrFail("اسم الدالة");
                    }

                    if (Is("("))
                    {
                        Next();
                        var args = new List<Expr>();
                        if (!Is(")"))
                        {
                            // Arguments use ParseAssign, which is what ParseExpr calls, so each
                            // stops at "," or ")".
                            args.Add(ParseAssign());
                            while (Is(","))
                            {
                                Next();
                                args.Add(ParseAssign());
                            }
                        }

                        Expect(")");
                        return new CallE(t.Line, recv, name, args);
                    }

                    if (recv != null)
                    {
                        // a field reference or an enum constant — neither is in the language subset
                        return new OtherE(t.Line, recv + "." + name);
                    }

                    return new NameE(t.Line, name);
                // Grouping parentheses produce no node, so "(a + b) * c" yields BinE("*",
                // BinE("+", a, b), c).
                case TokenKind.Punct when t.Text == "(":
                {
                    Next();
                    Expr e = ParseExpr();
                    Expect(")");
                    return e;
                }
                case TokenKind.End:
                    throw new ParseError(t.Line, "الكود خلص فجأة — غالبًا ناقص قوس } أو ;");
                default:
                    throw new ParseError(t.Line, "«" + t.Text + "» مش في مكانه");
            }
        }
    }

    private sealed partial class Lowerer
    {
        private readonly Program _prog;

        private readonly List<Comment> _comments;

        private readonly CodeParseResult _res;

        private readonly Func<string, bool> _buttonOnGround;

        private bool _serialBegun;

        private int _serialUseLine;

        private int _ultrasonicUseLine;

        private int _gamepadUseLine;

        private bool _nano => _board == BoardKind.Nano;

        private bool _mega => _board == BoardKind.Mega;

        private bool _esp => _board == BoardKind.Esp32;

        /// <summary>
        /// Text for messages listing the analog inputs of the chosen board: GPIO numbers on ADC1
        /// for ESP32, A0 to A15 for Mega, A0 to A7 for Nano, and A0 to A5 for any other board.
        /// </summary>
        private string AnalogRange => _esp ? "32 و33 و34 و35 و36 و39 (ADC1)" : _mega ? "A0 لـ A15" : _nano ? "A0 لـ A7" : "A0 لـ A5";

        /// <summary>
        /// The largest analog reading shown in messages, written in Arabic-Indic digits: 4095 on
        /// ESP32, 1023 on every other board.
        /// </summary>
        private string AnalogMaxAr => _esp ? "٤٠٩٥" : "١٠٢٣";

        /// <summary>
        /// Returns true and records an error when an ESP32 input-only pin is used as an output. On
        /// other boards, or for other pins, it returns false without a message. The GPIO lookup
        /// uses the indexer, so every input-only name must also be a key of Esp32AnalogGpio.
        /// </summary>
        private bool OutputBlocked(string pin, int line)
        {
            if (ArduinoUno.Esp32InputOnlyPinNames.Contains(pin) && _esp)
            {
                int gpio = ArduinoUno.Esp32AnalogGpio[pin];
                Err(line, $"الطرف {gpio} في ESP32 دخل بس (input only) — مينفعش يطلّع كهربا. وصّل اللي عايز تشغّله على طرف زي 25 أو 26 أو 27");
                return true;
            }

            return false;
        }

        /// <summary>
        /// 54 on Mega and 14 on every other board. Adding an analog index of 2 gives 56 on Mega and
        /// 16 elsewhere.
        /// </summary>
        private int AnalogBase => _mega ? 54 : 14;

        private string _loopVar;

        /// <summary>
        /// Maps a name to a long value.
        /// </summary>
        private readonly Dictionary<string, long> _consts = new();

        private readonly HashSet<string> _vars = new();

        private readonly Dictionary<string, string> _servos = new();

        private readonly HashSet<string> _lcds = new();

        private readonly Dictionary<string, (string Rx, string Tx)> _bts = new();

        private readonly HashSet<string> _userFuncs = new();

        private readonly HashSet<int> _usedComments = new();

        private readonly HashSet<string> _outputPins = new();

        private readonly Dictionary<string, PinMode> _inputPins = new();

        private readonly List<(string Target, int Line)> _writes = new();

        private readonly List<(string Name, int Line)> _reads = new();

        private readonly HashSet<string> _btBegun = new();

        private readonly List<CodeBlock> _staticInits = new();

        private readonly HashSet<string> _expanding = new();

        /// <summary>
        /// Maps a name to its rows and columns. Since it is keyed by name, a later entry for the
        /// same name replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, (int Rows, int Cols)> _arrays
            = new Dictionary<string, (int Rows, int Cols)>();

        /// <summary>
        /// Name and (rows, cols) pairs kept as a list, which preserves order and allows repeated
        /// names, unlike _arrays.
        /// </summary>
        private readonly List<(string Name, (int Rows, int Cols))> _globalArrays = new();

        private bool _inSetup;

        private readonly BoardKind _board;

        /// <summary>
        /// Err and Warn write into the lists of the result passed in here; board fixes the _nano,
        /// _mega and _esp checks for the whole run.
        /// </summary>
        public Lowerer(Program prog, List<Comment> comments, CodeParseResult res, Func<string, bool> buttonOnGround,
            BoardKind board)
        {
            _prog = prog;
            _comments = comments;
            _res = res;
            _buttonOnGround = buttonOnGround;
            _board = board;
        }

        /// <summary>
        /// Skips the error when List.Contains finds an equal CodeDiagnostic already listed, so
        /// equality decides what counts as a repeat.
        /// </summary>
        private void Err(int line, string msg)
        {
            var d = new CodeDiagnostic(line, msg);
            if (!_res.Errors.Contains(d))
            {
                _res.Errors.Add(d);
            }
        }

        /// <summary>
        /// Drops a warning whose message text is already listed, even when it comes from another
        /// line. Each warning text appears once, with the line that first raised it.
        /// </summary>
        private void Warn(int line, string msg)
        {
            if (_res.Warnings.Any(w => w.Message == msg))
            {
                return;
            }

            _res.Warnings.Add(new CodeDiagnostic(line, msg));
        }
    }
}
