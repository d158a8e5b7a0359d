/*
 * A recursive-descent parser that turns a token list for an Arduino sketch into a Program tree of
 * global declarations, functions, #define expressions, #include names and top-level errors.
 * ParseProgram walks the tokens once, sending preprocessor tokens to ParsePre and everything else
 * to ParseTopDecl. ParseTopDecl decides between a function and a global variable after reading a
 * type and a name. Hard errors are thrown as ParseError carrying a line and an Arabic message,
 * while #define problems are collected in TopErrors so parsing can continue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaRex.Services;

/// <summary>
/// كود حقيقي (Arduino/C++) ⇒ نفس شجرة الـ DebugEngine نفسها + شرح عربي لجدول المتغيرات.
/// نفس القاعدة: الكود ده بيقول "ليه" مش بس "إيه" — وقيمة كل متغير في كل خطوة حساب محسوب
/// من الكود الحقيقي مش رسالة جاهزة.
/// </summary>
public static partial class ArduinoCodeParser
{
    // ════════ الشجرة ════════
    sealed record Func(int Line, string RetType, string Name, bool HasParams, List<Stmt>? Body, bool Skipped);
    sealed partial record ForS;
    sealed record BlockS(int Line, int EndLine, List<Stmt> Body) : Stmt(Line, EndLine);
    sealed record EmptyS(int Line, int EndLine) : Stmt(Line, EndLine);
    sealed record Unsupported(int Line, int EndLine, string What) : Stmt(Line, EndLine);
    sealed class Program
    {
        public List<DeclS> Globals = new();
        /// <summary>
        /// Functions in source order; a known helper is stored with a null Body and Skipped set to
        /// true.
        /// </summary>
        public List<Func> Funcs = new();
        /// <summary>
        /// Maps each #define name to its parsed expression; a later #define of the same name
        /// overwrites the earlier one.
        /// </summary>
        public Dictionary<string, Expr> Defines = new();
        /// <summary>
        /// Library name to the line of its first #include; repeats keep the first line because
        /// ParsePre uses TryAdd.
        /// </summary>
        public Dictionary<string, int> Includes = new();
        public List<(int Line, string Msg)> TopErrors = new();
    }

    // ════════ المحلل (Parser) — نزول تكراري على التوكنز ════════
    sealed partial class Parser
    {
        readonly List<Tok> _t;
        int _p;
        /// <summary>
        /// Set by ParseType and read by ParseDeclarator, so every declarator after one type,
        /// including comma-separated ones, gets the same static flag.
        /// </summary>
        bool _lastStatic;

        public Parser(List<Tok> toks) { _t = toks; }
        Tok Cur => _t[_p];
        /// <summary>
        /// The index is clamped to the last token, so looking past the end keeps returning the
        /// final token instead of throwing.
        /// </summary>
        Tok PeekAt(int k) => _t[Math.Min(_p + k, _t.Count - 1)];
        bool Is(string punct) => Cur.Kind == K.Punct && Cur.Text == punct;
        bool IsId(string id) => Cur.Kind == K.Ident && Cur.Text == id;
        Tok Next() => _t[_p++];
        Tok Expect(string punct, string? msg = null)
            => Is(punct) ? Next() : throw new ParseError(ErrLine(punct), msg ?? Missing(punct));

        /// <summary>
        /// For a missing ";" the error is reported on the previous token's line when the current
        /// token has already moved to a later line, so the message points at the unfinished
        /// statement.
        /// </summary>
        int ErrLine(string punct)
            => punct == ";" && _p > 0 && _t[_p - 1].Line < Cur.Line ? _t[_p - 1].Line : Cur.Line;

        string Missing(string punct) => punct switch
        {
            ";" => "ناقص ; في آخر السطر",
            ")" => "ناقص قوس ) يقفل",
            "(" => "ناقص قوس (",
            "{" => "ناقص قوس { يفتح",
            "}" => "ناقص قوس } يقفل",
            _ => "متوقع «" + punct + "» هنا" + (Cur.Kind == K.End ? "" : " بدل «" + Cur.Text + "»"),
        };

        string IdentOrFail(string what)
            => Cur.Kind == K.Ident ? Next().Text
                : throw new ParseError(Cur.Line, "متوقع " + what + " هنا"
                    + (Cur.Kind == K.End ? "" : " بدل «" + Cur.Text + "»"));

        // ───────── برنامج كامل: Program { pre* decl* } ─────────
        public Program ParseProgram()
        {
            var prog = new Program();
            while (Cur.Kind != K.End)
            {
                if (Cur.Kind == K.Pre) { ParsePre(prog, Next()); continue; }
                if (Is(";")) { Next(); continue; }
                ParseTopDecl(prog);
            }
            return prog;
        }

        static void ParsePre(Program prog, Tok t)
        {
            var text = t.Text;
            if (text.StartsWith("#include", StringComparison.Ordinal))
            {
                // Skips the 8 characters of "#include" and strips the angle brackets or quotes, so
                // "#include <Servo.h>" is stored as "Servo.h".
                var lib = text[8..].Trim().Trim('<', '>', '"').Trim();
                prog.Includes.TryAdd(lib, t.Line);
                return;
            }
            if (!text.StartsWith("#define", StringComparison.Ordinal)) return;
            var rest = text[7..].Trim();
            int i = 0; while (i < rest.Length && (char.IsLetterOrDigit(rest[i]) || rest[i] == '_')) i++;
            var name = rest[..i];
            if (name.Length == 0) return;
            var body = rest[i..].Trim();
            // A macro with parameters has "(" directly after its name; "#define F(x) x" is
            // rejected, while "#define N (5)" has a space before "(" and is parsed as an
            // expression.
            if (body.StartsWith("(", StringComparison.Ordinal) && i < rest.Length && rest[i] == '(')
            { prog.TopErrors.Add((t.Line, "\u200F#define بمدخلات (ماكرو) مش مدعوم")); return; }
            if (name == "BT_SERIAL_TYPE") return;     // إعداد مرجعي معروف
            // A #define with no value, used only as a flag, is ignored without an error.
            if (body.Length == 0) return;
            try
            {
                var (toks, _) = Lexer.Run(body);
                // Every token is given the #define's own line, so errors from the sub-parser point
                // at the directive.
                var sub = new Parser(toks.Select(x => x with { Line = t.Line }).ToList());
                var expr = sub.ParseExpr();
                // Tokens left after one expression mean the value is not a single expression; the
                // empty message is replaced by the catch below.
                if (sub.Cur.Kind != K.End) throw new ParseError(t.Line, "");
                prog.Defines[name] = expr;
            }
            catch (ParseError)
            { prog.TopErrors.Add((t.Line, "\u200F#define " + name + " لازم تكون قيمة بسيطة زي رقم أو طرف")); }
        }

        // ───────── نوع: {const|constexpr|static}* multi-word-type {* | const}* ─────────
        (string Type, bool IsConst) ParseType()
        {
            // The static flag is reset here, so ParseType must run before each ParseDeclarator
            // that reads it.
            bool isConst = false; _lastStatic = false;
            while (Cur.Kind == K.Ident && Qualifiers.Contains(Cur.Text))
            {
                if (Cur.Text is "const" or "constexpr") isConst = true;
                if (Cur.Text == "static") _lastStatic = true;
                Next();
            }
            if (Cur.Kind != K.Ident)
                throw new ParseError(Cur.Line, "«" + Cur.Text + "» مش مفهوم هنا");
            var type = Next().Text;
            // Joins multi-word integer types one word at a time: "unsigned long int" becomes
            // "unsigned", then "unsigned long", then "unsigned long int".
            while (Cur.Kind == K.Ident && Cur.Text is "int" or "long" or "short" or "char"
                   && type is "unsigned" or "signed" or "long" or "short"
                           or "unsigned long" or "signed long" or "long long")
                type += " " + Next().Text;
            while (Cur.Kind == K.Ident && Qualifiers.Contains(Cur.Text))
            { if (Cur.Text == "const") isConst = true; Next(); }
            // Pointers and references are checked only after the type and its trailing qualifiers,
            // which rejects "int* p" and "int& r".
            if (Is("*") || Is("&")) throw new ParseError(Cur.Line, "المؤشرات (* و &) مش مدعومة");
            return (type, isConst);
        }

        /// <summary>هل التوكن الحالي يبدأ بداية "تعريف"؟ نوع معروف، أو أي كلمة متبوعة باسم
        /// موضوع في CamelCase (MyLib يوستو نوع مخصص).</summary>
        bool LooksLikeType()
        {
            if (Cur.Kind != K.Ident) return false;
            if (Qualifiers.Contains(Cur.Text)) return true;
            if (TypeWords.Contains(Cur.Text)) return true;
            // A capitalized word followed by another identifier, as in "Servo arm", counts as a
            // declaration of a custom type.
            return PeekAt(1).Kind == K.Ident
                && Cur.Text.Length > 0 && char.IsUpper(Cur.Text[0]);   // نوع مخصص زي Stepper/MyLib
        }

        // ───────── تعريف أعلى المستوى: نوع اسم (=أو()...) أو دالة ─────────
        // نوع من ObjectTypes متبوع بـ "(" = تعريف كائن بمدخلات، مش دالة.
        void ParseTopDecl(Program prog)
        {
            var line = Cur.Line;
            if (!LooksLikeType())
                throw new ParseError(line, Cur.Kind == K.Ident
                    ? "الأوامر لازم تكون جوّه دالة زي setup أو loop — «" + Cur.Text + "» برّاهم"
                    : "«" + Cur.Text + "» مش في مكانه");
            var (type, isConst) = ParseType();
            var name = IdentOrFail("اسم");
            // For a type in ObjectTypes, "(" starts constructor arguments, so the name goes to the
            // declarator path instead of being parsed as a function.
            if (Is("(") && !ObjectTypes.Contains(type))
            {
                Next();
                bool hasParams = false;
                if (!Is(")"))
                {
                    // "(void)" is read as having no parameters; any other parameter list only sets
                    // hasParams.
                    if (IsId("void") && PeekAt(1).Kind == K.Punct && PeekAt(1).Text == ")") Next();
                    else hasParams = true;
                    // Parameter tokens are skipped while nested parentheses are counted; the loop
                    // stops on the matching ")" without consuming it, leaving it for Expect.
                    int d = 1;
                    while (d > 0)
                    {
                        if (Cur.Kind == K.End) throw new ParseError(line, "ناقص قوس ) يقفل");
                        if (Is("(")) d++; else if (Is(")")) { d--; if (d == 0) break; }
                        Next();
                    }
                }
                Expect(")");
                // A prototype adds nothing to the tree; only the definition with a body is
                // recorded.
                if (Is(";")) { Next(); return; }                            // prototype
                if (!Is("{")) throw new ParseError(Cur.Line, Missing("{"));
                if (KnownHelpers.Contains(name))                            // دالة مساعدة معروفة
                { SkipBraces(); prog.Funcs.Add(new Func(line, type, name, hasParams, null, true)); return; }
                var body = ParseBlock();
                prog.Funcs.Add(new Func(line, type, name, hasParams, body, false));
                return;
            }
            // "int a = 1, b;" yields one DeclS per name, all sharing the type, const flag and
            // start line.
            while (true)
            {
                prog.Globals.Add(ParseDeclarator(type, isConst, name, line));
                if (Is(",")) { Next(); name = IdentOrFail("اسم"); continue; }
                break;
            }
            Expect(";");
        }

        DeclS ParseDeclarator(string type, bool isConst, string name, int line)
        {
            bool isArray = false;
            if (Is("["))
            { isArray = true; while (!Is("]")) { if (Cur.Kind == K.End) throw new ParseError(line, "ناقص ]"); Next(); } Next(); }
            Expr? init = null; List<Expr>? ctor = null;
            if (Is("="))
            { Next(); if (Is("{")) { isArray = true; SkipBraces(); } else init = ParseExpr(); }
            else if (Is("("))
            { Next(); ctor = new List<Expr>(); if (!Is(")")) { ctor.Add(ParseExpr()); while (Is(",")) { Next(); ctor.Add(ParseExpr()); } } Expect(")"); }
            // EndLine is taken from the token after the declarator, usually the "," or ";" that
            // follows it.
            return new DeclS(line, Cur.Line, type, isConst, name, init, ctor, isArray, _lastStatic);
        }

        void SkipBraces()
        {
            var line = Cur.Line; Expect("{");
            // Counts brace depth and consumes the matching "}"; an unclosed block is reported at
            // the line of its opening brace.
            int d = 1;
            while (d > 0)
            {
                if (Cur.Kind == K.End) throw new ParseError(line, "القوس { ده مفتوح ومتقفلش بـ }");
                if (Is("{")) d++; else if (Is("}")) d--;
                Next();
            }
        }

        List<Stmt> ParseBlock()
        {
            var line = Cur.Line; Expect("{");
            var body = new List<Stmt>();
            while (!Is("}"))
            {
                if (Cur.Kind == K.End) throw new ParseError(line, "القوس { ده مفتوح ومتقفلش بـ }");
                body.Add(ParseStmt());
            }
            // Consumes the closing "}" so the caller continues after the block.
            Next();
            return body;
        }

        /// <summary>
        /// A body without braces, such as "if (x) y();", is wrapped as a list holding that one
        /// statement.
        /// </summary>
        List<Stmt> ParseBody() => Is("{") ? ParseBlock() : new List<Stmt> { ParseStmt() };
    }
}
