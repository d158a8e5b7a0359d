/*
 * Turns a sketch's source text into a CodeParseResult in three stages. Lexer.Run splits the text
 * into tokens and comments, Parser builds a Program from the tokens, and Lowerer fills the result
 * using that program, the collected comments, the button callback and the board kind. Every stage
 * reports a problem by throwing ParseError with a line number, and Parse turns the first such
 * error into a single diagnostic. Ar renders numbers with Arabic-Indic digits.
 */
namespace CylaRex.Services;

public static partial class ArduinoCodeParser
{
	/// <summary>
	/// QTRSensors appears in ObjectTypes but not here; every other object type is in both sets.
	/// </summary>
	static readonly HashSet<string> TypeWords = new()
	{
		"int","long","short","byte","bool","boolean","char","unsigned","signed","word","void",
		"uint8_t","int8_t","uint16_t","int16_t","uint32_t","int32_t","size_t","float","double","String",
		"Servo","LiquidCrystal_I2C","SoftwareSerial","NeoSWSerial","BT_SERIAL_TYPE","BluetoothSerial",
		"HardwareSerial","WebServer","LedControl"
	};
	static readonly HashSet<string> ObjectTypes = new()
	{
		"Servo","LiquidCrystal_I2C","SoftwareSerial","NeoSWSerial","BT_SERIAL_TYPE","QTRSensors",
		"BluetoothSerial","HardwareSerial","WebServer","LedControl"
	};
	static readonly HashSet<string> Qualifiers = new() { "const","static","volatile","constexpr" };
	static readonly HashSet<string> KnownHelpers = new()
	{
		"readUltrasonic","applyGamepad","readGamepad","setupLineSensors","readLinePosition","readLineSensor",
		"readLineSide","startBluetooth","wifiStart","webButton","webSwitch","webSlider","webValue","webShow",
		"webLoop","webDelay","webPage","webSet","webState","webAdd","webFind","matrixDraw","matrixDot",
		"matrixText","matrixClear","matrixBrightness","matrixTextColumn","matrixShowFrom","matrixStart"
	};

	/// <summary>
	/// Carries the source line so that a failure in any stage maps to a CodeDiagnostic at that
	/// line.
	/// </summary>
	sealed class ParseError : Exception
	{
		public int Line { get; }
		public ParseError(int line, string msg) : base(msg) { Line=line; }
	}

	// ==================================================================== lexer
	sealed record Tok(TokenKind Kind, string Text, int Line, long Value = 0);
	/// <summary>
	/// OwnLine is true when no token came earlier on the comment's first line: "// note" alone is
	/// own-line, but "x=1; // note" is not.
	/// </summary>
	sealed record Comment(int Line, string Text, bool OwnLine);

	static class Lexer
	{
		public static (List<Tok> Toks, List<Comment> Comments) Run(string s)
		{
			var toks=new List<Tok>(); var comments=new List<Comment>();
			// lastTokLine holds the line of the most recent token and is compared with each
			// comment's line to set OwnLine.
			int i=0, line=1, lastTokLine=0;
			while(i<s.Length)
			{
				char c=s[i];
				if(c=='\n') { line++; i++; }
				else if(char.IsWhiteSpace(c)) i++;
				else if(c=='/' && i+1<s.Length && s[i+1]=='/')
				{
					int start=i+2;
					while(i<s.Length && s[i]!='\n') i++;
					// The text stops before the newline, which is left for the main loop so that
					// the line count still advances.
					comments.Add(new Comment(line, s.Substring(start,i-start).Trim(), lastTokLine!=line));
				}
				else if(c=='/' && i+1<s.Length && s[i+1]=='*')
				{
					int startLine=line, start=i+2;
					int end=s.IndexOf("*/",start,StringComparison.Ordinal);
					// An unclosed block comment is reported at the line where it opened, not at
					// the end of input.
					if(end<0) throw new ParseError(startLine,"تعليق /* مفتوح ومتقفلش بـ */");
					string body=s.Substring(start,end-start);
					// The newlines inside the body are counted so that later tokens keep correct
					// line numbers.
					line+=body.Count(ch=>ch=='\n');
					string text=string.Join(" ", body.Split('\n').Select(l=>l.Trim().TrimStart('*').Trim()).Where(l=>l.Length>0));
					if(text.Length>0) comments.Add(new Comment(startLine,text,lastTokLine!=startLine));
					i=end+2;
				}
				else if(c=='#')
				{
					int start=i;
					while(i<s.Length && s[i]!='\n')
					{
						// A backslash-newline continues the directive, so it stays one Pre token
						// tagged with its last line.
						if(s[i]=='\\' && i+1<s.Length && s[i+1]=='\n') { i+=2; line++; }
						else i++;
					}
					string text=s.Substring(start,i-start);
					// A trailing // comment is cut off here and is never recorded as a Comment.
					int cut=text.IndexOf("//",StringComparison.Ordinal);
					if(cut>=0) text=text.Substring(0,cut);
					toks.Add(new Tok(TokenKind.Pre,text.Trim(),line));
					lastTokLine=line;
				}
				else if(char.IsLetter(c) || c=='_')
				{
					int start=i;
					while(i<s.Length && (char.IsLetterOrDigit(s[i]) || s[i]=='_')) i++;
					string word=s.Substring(start,i-start);
					// char.IsLetter accepts any Unicode letter, so the whole word is read first
					// and then rejected if any character is non-ASCII, and the message names that
					// word.
					if(!word.All(ch=>ch<128))
						throw new ParseError(line,"الاسم «"+word+"» فيه حروف مش إنجليزي — الأسماء في الكود بالإنجليزي بس");
					toks.Add(new Tok(TokenKind.Ident,word,line));
					lastTokLine=line;
				}
				else if(char.IsAsciiDigit(c))
				{
					int start=i; long value;
					if(c=='0' && i+1<s.Length && (s[i+1]=='x' || s[i+1]=='X'))
					{
						i+=2; int h=i;
						while(i<s.Length && Uri.IsHexDigit(s[i])) i++;
						// A bare "0x" leaves an empty digit string, which fails TryParse and is
						// reported.
						if(!long.TryParse(s.Substring(h,i-h),System.Globalization.NumberStyles.HexNumber,
							System.Globalization.CultureInfo.InvariantCulture,out value))
							throw new ParseError(line,"الرقم ده مش مكتوب صح");
					}
					else if(c=='0' && i+1<s.Length && (s[i+1]=='b' || s[i+1]=='B'))
					{
						i+=2; int h=i;
						while(i<s.Length && (s[i]=='0' || s[i]=='1')) i++;
						string bits=s.Substring(h,i-h);
						// An empty or longer-than-64-bit digit run is rejected before
						// Convert.ToInt64 sees it.
						if(bits.Length==0 || bits.Length>64) throw new ParseError(line,"الرقم ده مش مكتوب صح");
						value=Convert.ToInt64(bits,2);
					}
					else
					{
						while(i<s.Length && char.IsAsciiDigit(s[i])) i++;
						// A decimal point or exponent makes a Float token whose Text is the literal,
						// for example "2.5e-3f", with Value left at 0; continue skips the suffix
						// and letter checks below.
						if(i<s.Length && (s[i]=='.' || s[i]=='e' || s[i]=='E'))
						{
							if(s[i]=='.') { i++; while(i<s.Length && char.IsAsciiDigit(s[i])) i++; }
							if(i<s.Length && (s[i]=='e' || s[i]=='E'))
							{
								i++;
								if(i<s.Length && (s[i]=='+' || s[i]=='-')) i++;
								while(i<s.Length && char.IsAsciiDigit(s[i])) i++;
							}
							if(i<s.Length && (s[i]=='f' || s[i]=='F')) i++;
							toks.Add(new Tok(TokenKind.Float,s.Substring(start,i-start),line));
							lastTokLine=line;
							continue;
						}
						// NumberStyles.None allows digits only; 9223372036854775808 exceeds long
						// and is reported as too large.
						if(!long.TryParse(s.Substring(start,i-start),System.Globalization.NumberStyles.None,
							System.Globalization.CultureInfo.InvariantCulture,out value))
							throw new ParseError(line,"الرقم ده كبير جدًا");
					}
					while(i<s.Length && s[i] is 'L' or 'U' or 'l' or 'u') i++;
					// After the L/U suffixes, a following letter such as in "2abc" is an error;
					// the Text keeps the suffixes, so "10UL" has Value 10.
					if(i<s.Length && (char.IsLetter(s[i]) || s[i]=='_')) throw new ParseError(line,"اسم مينفعش يبدأ برقم");
					toks.Add(new Tok(TokenKind.Num,s.Substring(start,i-start),line,value));
					lastTokLine=line;
				}
				else if(c=='"')
				{
					var sb=new System.Text.StringBuilder(); i++;
					while(true)
					{
						// A string cannot span lines, so a newline or the end of input before the
						// closing quote is an error.
						if(i>=s.Length || s[i]=='\n')
							throw new ParseError(line,"النص اللي بين \" \" مفتوح — ناقص علامة \" في آخره");
						if(s[i]=='"') { i++; break; }
						if(s[i]=='\\' && i+1<s.Length)
						{
							char e=s[i+1];
							// Only \n and \t are translated; any other escaped character is kept
							// as itself, so \" yields a quote.
							sb.Append(e switch { 'n'=>'\n', 't'=>'\t', _=>e });
							i+=2;
						}
						else { sb.Append(s[i]); i++; }
					}
					toks.Add(new Tok(TokenKind.Str,sb.ToString(),line));
					lastTokLine=line;
				}
				else if(c=='\'')
				{
					int end=s.IndexOf('\'',i+1);
					// The closing quote must be at most three characters on, so 'A' and '\n' pass
					// and longer literals fail early.
					if(end<0 || end-i>3) throw new ParseError(line,"الحرف بين ' ' مش مقفول");
					string body=s.Substring(i+1,end-i-1);
					char ch;
					if(body.Length==2 && body[0]=='\\') ch=body[1] switch { 'n'=>'\n', 't'=>'\t', '0'=>'\0', _=>body[1] };
					else if(body.Length==1) ch=body[0];
					else throw new ParseError(line,"الحرف بين ' ' لازم يكون حرف واحد");
					// A character literal becomes a Num token whose Value is the character code,
					// so 'A' gives 65; the Text keeps the quotes.
					toks.Add(new Tok(TokenKind.Num,s.Substring(i,end+1-i),line,ch));
					i=end+1;
					lastTokLine=line;
				}
				else
				{
					// Multi is searched in order, so "<<=" matches before "<<" or "<=".
					string? op=Multi.FirstOrDefault(p=>string.CompareOrdinal(s,i,p,0,p.Length)==0);
					if(op!=null) { toks.Add(new Tok(TokenKind.Punct,op,line)); i+=op.Length; lastTokLine=line; }
					else if("{}()[];,=<>!+-*/%&|^~?:.".IndexOf(c)>=0) { toks.Add(new Tok(TokenKind.Punct,c.ToString(),line)); i++; lastTokLine=line; }
					else if(c=='\u060C' || c=='\u061B')
						throw new ParseError(line,$"العلامة «{c}» عربي — استخدم الإنجليزي ({(c=='\u061B'?";":",")})");
					else throw new ParseError(line,$"الرمز «{c}» مش مفهوم هنا");
				}
			}
			// The End token carries the final line, so errors at end of input point to the last
			// line.
			toks.Add(new Tok(TokenKind.End,"",line));
			return (toks,comments);
		}

		static readonly string[] Multi =
			{ "<<=",">>=","==","!=","<=",">=","&&","||","++","--","+=","-=","*=","/=","%=","->","::","<<",">>" };
	}

	// ---- expressions (each carries its source line for diagnostics)
	abstract record Expr(int Line);
	sealed record NumE(int Line, long V) : Expr(Line);
	sealed partial record StrE(int Line, string V) : Expr(Line);

	/// <summary>
	/// The nano flag chooses BoardKind.Nano; otherwise BoardKind.Uno is used.
	/// </summary>
	public static CodeParseResult Parse(string source, Func<string,bool>? buttonOnGround=null, bool nano=false)
		=> Parse(source, buttonOnGround,
			nano ? Models.Components.BoardKind.Nano : Models.Components.BoardKind.Uno);

	public static CodeParseResult Parse(string source, Func<string,bool>? buttonOnGround,
		Models.Components.BoardKind board)
	{
		var r=new CodeParseResult();
		List<Tok> toks; List<Comment> comments;
		// A lexer failure returns at once, before parsing.
		try { (toks,comments)=Lexer.Run(source); }
		catch(ParseError e) { r.Errors.Add(new CodeDiagnostic(e.Line,e.Message)); return r; }
		Program prog;
		try { prog=new Parser(toks).ParseProgram(); }
		catch(ParseError e) { r.Errors.Add(new CodeDiagnostic(e.Line,e.Message)); return r; }
		// On a lowering failure, Blocks is cleared so that no partial blocks are returned
		// alongside the error.
		try { new Lowerer(prog,comments,r,buttonOnGround,board).Run(); }
		catch(ParseError e) { r.Blocks.Clear(); r.Errors.Add(new CodeDiagnostic(e.Line,e.Message)); }
		// أي غلط جوا المحلّل (نوع معلمة مجهول، شكل غير متوقع…) لازم يتمسك هنا
		catch(Exception ex) { CrashLogger.Write("ArduinoCodeParser.Lower",ex);
			r.Blocks.Clear(); r.Errors.Add(new CodeDiagnostic(1,"المحاكي مش قادر يفهم الكود ده دلوقتي — راجع آخر سطر كتبته")); }
		return r;
	}

	/// <summary>
	/// The number is formatted with the invariant culture, then each ASCII digit is shifted into
	/// the U+0660 range, so 12 becomes "١٢"; a minus sign stays unchanged.
	/// </summary>
	public static string Ar(int n) => new(n.ToString(System.Globalization.CultureInfo.InvariantCulture)
		.Select(c => c>='0' && c<='9' ? (char)(0x0660+(c-'0')) : c).ToArray());
}
