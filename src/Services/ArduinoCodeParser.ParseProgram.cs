/*
 * Turns a token list into a Program. ParseProgram walks the tokens until the End token: it sends
 * preprocessor tokens to ParsePre, skips stray semicolons and hands everything else to
 * ParseTopDecl. #include names and #define values are stored in the Program's dictionaries. A
 * #define value is parsed as an expression by a nested Parser that reads only the value's own
 * tokens. Most errors abort through a ParseError that carries a line number, but bad directives
 * only add an entry to TopErrors, so parsing goes on. Every helper reads or moves the single
 * cursor _p.
 */
namespace CylaRex.Services;

/// <summary>
/// محلل كود أردوينو (لغة C++ التي يستخدمها الأردوينو): بيقرأ الكود المكتوب
/// ويحوّله لتعليمات خطوة خطوة عشان المحاكي يقدر ينفذها.
///
/// المحلل ده بنكته صغير قاعدتين خطيين (recursive-descent):
/// طبقة للتعبيرات (تعبيرات حسابية زي 1+2*3 ومكالقات دوال وأرقام
/// ومتغيرات) وطبقة للتعليمات (#define وتعريف متغيرات وربط بطر وفنكشن
/// setup/loop ويوايل وفور وإيف وريترن...).
/// </summary>
public static partial class ArduinoCodeParser
{
    #region ===== ASTs =====

    private sealed record BlockS(int Line, int EndLine, List<Stmt> Body) : Stmt(Line, EndLine);

    private sealed record EmptyS(int Line, int EndLine) : Stmt(Line, EndLine);

    private sealed record Unsupported(int Line, int EndLine, string What) : Stmt(Line, EndLine);

    /// <summary>
    /// Init, Cond and Step are each nullable, so a header such as for(;;) can leave any of them
    /// empty. Init is a statement, while Cond and Step are expressions.
    /// </summary>
    private sealed record ForS(int Line, int EndLine, Stmt? Init, Expr? Cond, Expr? Step, List<Stmt> Body) : Stmt(Line, EndLine);

    /// <summary>دالة في الكود (زي void setup() أو void loop()).</summary>
    private sealed record Func(int Line, string RetType, string Name, bool HasParams,
        List<Stmt> Body, bool Skipped);

    /// <summary>برنامج كامل متقطع لأجزاؤه الأساسية: متغيرات عامة ودوال و#define وبيانات الـ#include.</summary>
    private sealed class Program
    {
        public List<DeclS> Globals = new();
        public List<Func> Funcs = new();
        public Dictionary<string, Expr> Defines = new();
        /// <summary>
        /// Maps each included file name to the line where it first appeared.
        /// </summary>
        public Dictionary<string, int> Includes = new();
        /// <summary>
        /// Collects errors found outside functions that do not stop the parse.
        /// </summary>
        public List<(int Line, string Msg)> TopErrors = new();
    }
    #endregion

    #region ===== المحلل (ParseErrors + ParseProgram بيرجعوا اللي فوق) =====

    private sealed partial class Parser
    {
        private readonly List<Tok> _t;
        /// <summary>
        /// Index of the current token. It only moves forward, through Next.
        /// </summary>
        private int _p;

        public Parser(List<Tok> toks) { _t = toks; }

        /// <summary>
        /// Reads without a bounds check, so the token list must end with an End token that parsing
        /// never steps past.
        /// </summary>
        private Tok Cur => _t[_p];

        /// <summary>
        /// Clamps to the last index, so looking ahead past the end returns the final token instead
        /// of throwing.
        /// </summary>
        private Tok PeekAt(int k) => _t[Math.Min(_p + k, _t.Count - 1)];

        private bool Is(string punct) => Cur.Kind == TokenKind.Punct && Cur.Text == punct;

        private bool IsId(string id) => Cur.Kind == TokenKind.Ident && Cur.Text == id;

        private Tok Next() => _t[_p++];

        /// <summary>
        /// Consumes and returns the token when it is the expected punctuation. Otherwise it throws
        /// with the caller's message, or with the wording from Missing when none is given.
        /// </summary>
        private Tok Expect(string punct, string? msg = null)
        {
            if (Is(punct)) return Next();
            throw new ParseError(ErrLine(punct), msg ?? Missing(punct));
        }

        // الخطأ لو ناقص ";" بيتعرض على السطر اللي فات في الأغلب عشان
        // رسالة الخطأ تبقى واضحة (السطر اللي محتاج ";" مش اللي جابو).
        private int ErrLine(string punct) =>
            punct == ";" && _p > 0 && _t[_p - 1].Line < Cur.Line ? _t[_p - 1].Line : Cur.Line;

        /// <summary>
        /// The fallback names both tokens, for example expected «]» instead of «)». At End it names
        /// only the expected one.
        /// </summary>
        private string Missing(string punct) => punct switch
        {
            ";" => "ناقص ; في آخر السطر",
            ")" => "ناقص قوس ) يقفل",
            "(" => "ناقص قوس (",
            "{" => "ناقص قوس { يفتح",
            "}" => "ناقص قوس } يقفل",
            _ => "متوقع «" + punct + "» هنا" + (Cur.Kind == TokenKind.End ? "" : " بدل «" + Cur.Text + "»"),
        };

        private string IdentOrFail(string what = "اسم")
        {
            if (Cur.Kind == TokenKind.Ident) return Next().Text;
            throw new ParseError(Cur.Line, "متوقع " + what + " هنا" + (Cur.Kind == TokenKind.End ? "" : " بدل «" + Cur.Text + "»"));
        }

        public Program ParseProgram()
        {
            var prog = new Program();
            while (Cur.Kind != TokenKind.End)
            {
                if (Cur.Kind == TokenKind.Pre) { ParsePre(prog, Next()); continue; }
                if (Is(";")) { Next(); continue; } // فاضية برا دالة = مشرطة مهملة بس
                ParseTopDecl(prog);
            }
            return prog;
        }

        private static void ParsePre(Program prog, Tok t)
        {
            string txt = t.Text;
            if (txt.StartsWith("#include", StringComparison.Ordinal))
            {
                // "#include <...>" أو "#include "-": بنسجل بس اسم الملف
                // والسطر اللي اتذكر فيه.
                string file = txt[8..].Trim().Trim('<', '>', '"').Trim();
                // TryAdd keeps the first line on duplicates. For example, "#include <Servo.h>"
                // records "Servo.h".
                prog.Includes.TryAdd(file, t.Line);
                return;
            }
            if (txt.StartsWith("#define", StringComparison.Ordinal))
            {
                string rest = txt[7..].Trim();
                int k = 0;
                while (k < rest.Length && (char.IsLetterOrDigit(rest[k]) || rest[k] == '_')) k++;
                string name = rest[..k];
                if (name.Length == 0) return; // #define فاضية مبالش لازمة
                string value = rest[k..].Trim();
                // macros with arguments (#define MAX(a,b) ...) is out of scope.
                if (value.StartsWith("(", StringComparison.Ordinal) && k < rest.Length && rest[k] == '(')
                {
                    // Parameters are detected only when "(" directly follows the name. "#define
                    // MAX(a,b) ..." is rejected, but "#define X (5)" reaches the expression parser
                    // because rest[k] is a space there.
                    prog.TopErrors.Add((t.Line, "\u200F#define بمدخلات (ماكرو) مش مدعوم"));
                    return;
                }
                if (name == "BT_SERIAL_TYPE") return;
                if (value.Length == 0) return;
                try
                {
                    // Every token is relabelled with the directive's line, so any error from the
                    // sub-parser points at the #define.
                    var toks = Lexer.Run(value).Toks.Select(x => x with { Line = t.Line }).ToList();
                    var sub = new Parser(toks);
                    var e = sub.ParseExpr();
                    // The value must be consumed completely. With "#define X 5 6" a token is left
                    // over, and the empty-message ParseError is caught below and replaced with the
                    // readable message.
                    if (sub.Cur.Kind != TokenKind.End)
                        throw new ParseError(t.Line, "");
                    // A later #define with the same name overwrites the earlier value.
                    prog.Defines[name] = e;
                }
                catch (ParseError)
                {
                    prog.TopErrors.Add((t.Line, "\u200F#define " + name + " لازم تكون قيمة بسيطة زي رقم أو طرف"));
                }
            }
            // بقية التوجيهات (pragma/if/undef) متجاهلة.
        }

        /// <summary>
        /// Returns the base type text and whether const or constexpr appeared before or after it.
        /// As a side effect it sets _lastStatic.
        /// </summary>
        private (string RetType, bool HasConstVar) ParseType()
        {
            bool hasConstVar = false;
            // Reset on every call, so the flag reflects only the most recent type.
            _lastStatic = false;
            while (Cur.Kind == TokenKind.Ident && Qualifiers.Contains(Cur.Text))
            {
                if (Cur.Text is "const" or "constexpr")
                    hasConstVar = true;
                if (Cur.Text == "static")
                    _lastStatic = true;
                Next(); // تجاهل: const, static, volatile, ...
            }
            if (Cur.Kind != TokenKind.Ident)
                throw new ParseError(Cur.Line, "«" + Cur.Text + "» مش مفهوم هنا");
            string t = Next().Text;
            // For example, "unsigned long long" builds "unsigned", then "unsigned long", then
            // "unsigned long long", and stops there because that text is not in the list.
            while (Cur.Kind == TokenKind.Ident && (Cur.Text is "int" or "long" or "short" or "char")
                   && (t is "unsigned" or "signed" or "long" or "short" or "unsigned long" or "signed long" or "long long"))
                // unsigned/long/short تتحط وراء بعض زي "unsigned long" و "long long"
                t += " " + Next().Text;
            while (Cur.Kind == TokenKind.Ident && Qualifiers.Contains(Cur.Text))
            {
                if (Cur.Text == "const")
                    hasConstVar = true; // int const x؛
                Next();
            }
            // A pointer or reference mark right after the type fails here, before any name is
            // read.
            if (Is("*") || Is("&"))
                throw new ParseError(Cur.Line, "المؤشرات (* و &) مش مدعومة");
            return (t, hasConstVar);
        }

        /// <summary>
        /// Holds whether the last ParseType call saw static, for code that reads it after the call.
        /// </summary>
        private bool _lastStatic;

        /// <summary>
        /// Peeks without consuming anything. A capitalised identifier followed by another
        /// identifier, as in "String name", counts as a type even when it is not in TypeWords.
        /// </summary>
        private bool LooksLikeType()
        {
            return Cur.Kind == TokenKind.Ident && (
                Qualifiers.Contains(Cur.Text) ||
                TypeWords.Contains(Cur.Text) ||
                // هوية بتبدأ بحرف كبير ووراها اسم، زي String من مكتبات أردوينو
                (PeekAt(1).Kind == TokenKind.Ident && Cur.Text.Length > 0 && char.IsUpper(Cur.Text[0])));
        }
    }
    #endregion
}
