/*
 * These helpers turn parsed sketch expressions into the simulator's block labels and numbers.
 * Const folds constant expressions, and the other helpers rely on it: Pin, Source, RegisterArray,
 * LowerArraySet and ArrayFill all call it to decide whether a value is fixed. Pin checks the
 * number against the board flags (_esp, _mega, _nano) and turns it into a label such as "D7" or
 * "A2". Source resolves a value into a pin, environment or variable label. The array helpers
 * record array sizes in _arrays and then build ArraySet or ArrayCreate blocks from them. On
 * failure, each helper reports through Err with the expression's line and returns null, and
 * callers stop at that null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CylaRex.Engine;
using CylaRex.Models.Components;

namespace CylaRex.Services;

public static partial class ArduinoCodeParser
{
    private sealed partial class Lowerer
    {
        // قيمة تعبير ثابت وقت الترجمة، أو null لو مش ثابت: أرقام وثوابت const
        // والإسم المتعرّف كـ #define رقمي (بيتوسّع هنا كالـ C).
        private long? Const(Expr e)
        {
            // Cases are tried in order and the first match wins, so HIGH, true, LED_BUILTIN and
            // analog names resolve before any user constant or #define with the same name is
            // looked at.
            switch (e)
            {
                case NumE n: return n.V;
                case NameE t when t.Name is "HIGH" or "true": return 1;
                case NameE t when t.Name is "LOW" or "false": return 0;
                // LED_BUILTIN gives 2 on ESP32 and 13 on the other boards. Both numbers then go
                // through Pin like any other pin.
                case NameE t when t.Name == "LED_BUILTIN": return _esp ? 2 : 13;
                // ESP32: اسم الطرف التناظري بيتحوّل لرقم الـ GPIO بتاعه
                case NameE t when _esp
                    && ArduinoUno.Esp32AnalogGpio.TryGetValue(t.Name, out int ag): return ag;
                // A0 وما بعده: رقم الطرف = AnalogBase + رقم القناة
                case NameE t when !_esp && AnalogName(t.Name) is int ai:
                    // The result is a plain number that Pin later maps back to an A-name using the
                    // board's numbering.
                    return AnalogBase + ai;
                // A name that is also in _vars is never folded, so a value the sketch can reassign
                // is never treated as fixed.
                case NameE t when _consts.TryGetValue(t.Name, out long v) && !_vars.Contains(t.Name):
                    return v;
                // _expanding.Add returns false when this name is already being expanded. A
                // self-referencing define then falls through to default and yields null instead of
                // recursing.
                case NameE t when _prog.Defines.TryGetValue(t.Name, out Expr body)
                    && !_consts.ContainsKey(t.Name) && _expanding.Add(t.Name):
                    return ExpandDefine(t.Name, body);
                // A non-constant operand gives null through the pattern. For example, -(2+3) gives
                // -5, while -x with x not constant gives null.
                case UnE { Op: "-" } u: return Const(u.E) is long nv ? -nv : null;
                case UnE { Op: "!" } u: return Const(u.E) is long bv ? (bv == 0 ? 1 : 0) : null;
                // Both sides are always evaluated, and Fold returns null if either one is null.
                case BinE b: return Fold(b.Op, Const(b.L), Const(b.R));
                default: return null;
            }
        }

        // A<n> على اللوحة دي (والقيمة رقم القناة)، أو null —
        // للأونو والنانو والميجا بس (ESP32 بتاخذ القنوات من ArduinoUno.Esp32AnalogGpio)
        private int? AnalogName(string name)
        {
            // Only two or three characters starting with 'A' can qualify. For example, "A5" and
            // "A12" pass this line, but "A" and "A123" do not.
            if (name.Length < 2 || name.Length > 3 || name[0] != 'A') return null;
            // NumberStyles.None rejects signs and spaces, so names like "A-1" or "A 3" are not
            // analog names.
            if (!int.TryParse(name.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture,
                              out int n)) return null;
            // A00 مش اسم طرف — متنقبلهاش
            if (name.Length == 3 && name[1] == '0') return null;
            // This is only a channel range check (0..15 on Mega, 0..7 otherwise). Pin decides
            // whether the resulting pin exists on the chosen board.
            return n <= (_mega ? 15 : 7) ? n : null;
        }

        // الأسماء المعرّفة بـ #define كرقم بتتوسّع كثابت وقت الترجمة زي الـ C،
        // ولو التعبير مش ثابت بترجع null.
        // المنع من الإعادة اللانهائية بيتراقب على _expanding — من غيره
        // A عبارة عن B، B عبارة عن A كانت هتضرب StackOverflow.
        private long? ExpandDefine(string name, Expr body)
        {
            // The finally block removes the name even if folding fails. A define used twice in one
            // expression, such as N+N, therefore expands on each use, and only a real cycle is
            // blocked.
            try { return Const(body); }
            finally { _expanding.Remove(name); }
        }

        /// <summary>
        /// Division or remainder by zero returns null rather than throwing. Any other operator,
        /// such as comparisons or bitwise ops, also returns null. Long division truncates toward
        /// zero, so -7/2 gives -3.
        /// </summary>
        private static long? Fold(string op, long? l, long? r) => (l, r) switch
        {
            (long a, long b) when op == "+" => a + b,
            (long a, long b) when op == "-" => a - b,
            (long a, long b) when op == "*" => a * b,
            (long a, long b) when op == "/" => b == 0 ? null : a / b,
            (long a, long b) when op == "%" => b == 0 ? null : a % b,
            _ => null
        };

        // رقم الطرف لازم يكون ثابت — المتغيّر (int Pin = 5;) بيطلع رسالة واضحة
        // إنه يتكتب const بدل خطأ ناشف.
        private string Pin(Expr e, bool analogOnly = false)
        {
            // This runs before Const. For a variable, Const would only return null, which would
            // lead to the generic "not defined" message instead of this hint to make it const.
            if (e is NameE pn && _vars.Contains(pn.Name))
            {
                Err(e.Line, $"رقم الطرف لازم يكون ثابت — خلّي «{pn.Name}» const:  const int {pn.Name} = …;");
                return null;
            }
            long? v = Const(e);
            // A8-A15 موجودة في الميجا بس — على الأونو والنانو بنقول كده
            // بدل «مش متعرّف»
            if (v == null && !_mega && !_esp && e is NameE mn
                && mn.Name.Length is 2 or 3 && mn.Name[0] == 'A'
                && int.TryParse(mn.Name.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int ga)
                && ga >= 8 && ga <= 15)
            {
                Err(e.Line, $"الطرف {mn.Name} موجود في أردوينو ميجا بس — {(_nano ? "النانو" : "الأونو")} أطرافه التناظرية من {AnalogRange}");
                return null;
            }
            // Reached when the value is not constant and is not the A8–A15 case handled above. An
            // undefined name gets a suggested const declaration, while any other expression gets
            // the generic message.
            if (v == null)
            {
                Err(e.Line, e is NameE nm
                    ? $"«{nm.Name}» مش متعرّف — اكتب فوق خالص:  const int {nm.Name} = 13;"
                    : "رقم الطرف لازم يكون رقم ثابت زي 13 أو A0");
                return null;
            }
            // On ESP32, Esp32PinForGpio returns the board label, or null when the GPIO is not
            // available. GPIO 6–11 get their own message because the number exists but cannot be
            // used.
            if (_esp)
            {
                // ESP32: الرقم هو رقم الـ GPIO نفسه — 6 لـ 11 متوصّلة بالفلاش
                if (ArduinoUno.Esp32PinForGpio(v.Value) is string gp) return gp;
                Err(e.Line,
                    v is >= 6 and <= 11
                        ? $"GPIO {v} متوصّل بذاكرة الفلاش جوّه موديول ESP32 — ممنوع تستخدمه، ومش طالع على لوحة DevKit أصلاً"
                        : $"لوحة ESP32 DevKit مفيهاش طرف {v} — أطرافها: 2 و4 و5 و12 لـ 19 و21 و22 و23 و25 و26 و27 و32 لـ 36 و39");
                return null;
            }
            if (_mega)
            {
                // Mega numbering: 0–53 become digital labels and 54–69 become A0–A15. For example,
                // 60 gives "A6" and 70 is rejected.
                if (v is >= 0 and <= 53) return "D" + v.Value;
                if (v is >= 54 and <= 69) return "A" + (v.Value - 54);
                Err(e.Line, $"الأردوينو ميجا أطرافه من 0 لـ 53 ومن A0 لـ A15 — مفيش طرف {v}");
                return null;
            }
            // Uno and Nano numbering: 0–13 are digital and 14–19 are A0–A5. For example, 16 gives
            // "A2".
            if (v is >= 0 and <= 13) return "D" + v.Value;
            if (v is >= 14 and <= 19) return "A" + (v.Value - 14);
            // A6 و A7 (20 و 21) في النانو بس، وتناظرية للقراءة بس
            if (v is 20 or 21)
            {
                // 20 becomes A6 and 21 becomes A7. Only the Nano has these pins, and only an
                // analog read may use them.
                string an = v == 20 ? "A6" : "A7";
                if (!_nano)
                {
                    Err(e.Line, $"الطرف {an} موجود في أردوينو نانو بس — الأونو أطرافه التناظرية من A0 لـ A5");
                    return null;
                }
                // analogOnly is true only when the call comes from the analogRead case in Source.
                // pinMode and digital use therefore reach this error.
                if (!analogOnly)
                {
                    Err(e.Line, $"الطرف {an} في النانو تناظري للقراءة بس — اقراه بـ analogRead({an})، ومينفعش معاه digitalRead ولا digitalWrite ولا pinMode");
                    return null;
                }
                return an;
            }
            // Any remaining number, such as 25 or a negative value, is outside every Uno and Nano
            // range.
            Err(e.Line, _nano
                ? $"الأردوينو نانو أطرافه من 0 لـ 13 ومن A0 لـ A7 — مفيش طرف {v}"
                : $"الأردوينو أونو أطرافه من 0 لـ 13 ومن A0 لـ A5 — مفيش طرف {v}");
            return null;
        }

        // مصدر قيمة: digitalRead/analogRead لطرف، أو ليبلات البيئة
        // (LINE_POS و LINE_SIDE و LINE_n و SERIAL و ULTRASONIC)، أو متغيّر.
        // لو `quiet` ما بيطلعش رسالة خطأ.
        private string Source(Expr e, bool quiet = false)
        {
            switch (e)
            {
                // In quiet mode a non-constant pin argument bails out before Pin, so Pin cannot
                // report an error. A constant but invalid pin still goes through Pin, which does
                // report.
                case CallE c when c.Target is null && c.Name == "digitalRead"
                    && c.Args.Count == 1:
                    if (quiet && Const(c.Args[0]) is null) return null;
                    if (Pin(c.Args[0]) is not string p) return null;
                    // الطرف التناظري بيتقري بـ analogRead — digitalRead عليه بيطلع رسالة
                    if (p.StartsWith('A'))
                    {
                        if (!quiet)
                            Err(e.Line, $"للطرف {p} استخدم analogRead({p}) — بيرجع رقم من ٠ لـ {AnalogMaxAr}");
                        return null;
                    }
                    // Only digital reads are recorded in _reads with their line. The analogRead
                    // case below adds nothing to it.
                    _reads.Add((p, e.Line));
                    return p;
                case CallE c when c.Target is null && c.Name == "analogRead"
                    && c.Args.Count == 1:
                    if (quiet && Const(c.Args[0]) is null) return null;
                    if (Pin(c.Args[0], analogOnly: true) is not string ap) return null;
                    // Pin can return a digital label for a valid number. In this case analogRead
                    // still refuses it, because only A-labels are accepted as analog sources.
                    if (!ap.StartsWith('A'))
                    {
                        if (!quiet)
                            Err(e.Line, _esp
                                ? $"\u200FanalogRead في المحاكي بتقرا أطراف {AnalogRange} بس — الباقي (ADC2) بيقف لما الواي فاي يشتغل"
                                : $"\u200FanalogRead بتقرا الأطراف {AnalogRange} — اكتب الطرف بحرف A زي analogRead(A0)");
                        return null;
                    }
                    return ap;
                case CallE c when c.Target is null && c.Name == "readLinePosition"
                    && c.Args.Count == 0:
                    return "LINE_POS";
                case CallE c when c.Target is null && c.Name == "webValue"
                    && c.Args.Count == 1 && c.Args[0] is StrE ws:
                    return CodeBlock.WebPin(ws.V);
                case CallE c when c.Target is null && c.Name == "readLineSide"
                    && c.Args.Count == 0:
                    return "LINE_SIDE";
                // Sensor indexes 0–7 map to LINE_1..LINE_8. For example, readLineSensor(2) gives
                // "LINE_3". An index that is out of range or not constant drops to the next case.
                case CallE c when c.Target is null && c.Name == "readLineSensor"
                    && c.Args.Count == 1 && Const(c.Args[0]) is long i
                    && i >= 0 && i <= 7:
                    return "LINE_" + (i + 1);
                case CallE c when c.Target is null && c.Name == "readLineSensor"
                    && c.Args.Count == 1:
                    if (!quiet)
                        Err(e.Line, "\u200FreadLineSensor بتاخد رقم حساس من 0 لـ 7 (0 = الحساس الأول)");
                    return null;
                case CallE c when c.Target == "Serial" && c.Name == "parseInt"
                    && c.Args.Count == 0:
                    return "SERIAL";
                // ultrasonicDistance is matched as a bare name, not as a call.
                case NameE { Name: "ultrasonicDistance" }:
                    return "ULTRASONIC";
                case CallE c when c.Target is null && c.Name == "readUltrasonic"
                    && c.Args.Count == 2:
                    // في الوضع الهادي الطرفين لازم يكونوا ثابتين
                    if (quiet && Const(c.Args[0]) is null) return null;
                    if (quiet && Const(c.Args[1]) is null) return null;
                    // The trig and echo pins of the block that Ultrasonic builds are combined into
                    // a single source label by SimulationEngine.UsPin. A null result stops here.
                    var cb = Ultrasonic(c);
                    if (cb == null) return null;
                    return SimulationEngine.UsPin(cb.UltrasonicTrigPin, cb.UltrasonicEchoPin);
                // قيم ذراع التحكّم — وأول سطر بيستخدمها بيتسجّل
                case NameE n when GamepadVars.TryGetValue(n.Name, out string fgc):
                    // Zero means no use has been seen yet, so only the first line that reads a
                    // gamepad value is kept.
                    if (_gamepadUseLine == 0) _gamepadUseLine = e.Line;
                    return fgc;
                // متغيّر متعرّف (int val = 10; وبعدين val) بيرجع كليبل VAR:<الاسم>
                case NameE n when _vars.Contains(n.Name):
                    // This case comes after the gamepad case, so a gamepad name always wins over a
                    // variable of the same name. It also comes before the loop-counter case, so a
                    // counter that is also in _vars is returned as VAR.
                    return "VAR:" + n.Name;
                // عدّاد حلقة for جوّه جسمها مش متاح في المحاكي
                case NameE n when n.Name == _loopVar:
                    if (!quiet)
                        Err(e.Line, $"العدّاد «{n.Name}» مش متاح جوّه الحلقة في المحاكي");
                    return null;
                // قراءة خانة مباشرة في التعبير (if (grid[r][c] == 1) ...):
                // لازم تتقري الأول في متغير والشرط يستخدم المتغيّر
                case IdxE:
                    if (!quiet)
                        Err(e.Line, "اقرا الخانة في متغير الأول، وبعدين استخدم المتغير:  x = grid[r][c];");
                    return null;
                // A name that is a known constant still lands here, because a constant is not a
                // readable source. It gets the generic message instead of the "not defined" hint.
                default:
                    if (!quiet)
                        Err(e.Line, e is NameE nx && !_consts.ContainsKey(nx.Name)
                            ? $"«{nx.Name}» مش متعرّف — لو متغير عرّفه:  int {nx.Name} = 0;"
                            : "المتاح هنا: digitalRead أو analogRead أو متغير");
                    return null;
            }
        }

        // تسجيل المصفوفة: أرقام صحيحة بس، صف أو جدول، وكل بُعد من ١ لـ ١٦
        private (int Rows, int Cols)? RegisterArray(DeclS d, bool global)
        {
            // Only integer element types are allowed. float, char, bool and the like are rejected
            // before any size is checked.
            if (d.Type is not ("int" or "long" or "byte" or "word" or "short"
                or "uint8_t" or "int16_t" or "int32_t" or "int8_t" or "signed"
                or "uint16_t" or "uint32_t" or "unsigned"))
            { Err(d.Line, "المصفوفات أرقام صحيحة بس — اكتبها  int " + d.Name + "[…];"); return null; }
            // Null Dims means the declaration has no brackets. Any initializer list is rejected,
            // so every array starts unfilled.
            if (d.Dims == null || d.Init != null)
            { Err(d.Line, "القيم الأولى بين { } مش مدعومة — اكتب  int " + d.Name + "[5];  وبعدين املاها"); return null; }
            if (d.Dims.Count > 2)
            { Err(d.Line, "المصفوفة يا صف واحد [ ] يا جدول [ ][ ] — مش أكتر"); return null; }
            var ns = new List<int>();
            foreach (var de in d.Dims)
            {
                // Each size must fold to a constant from 1 to 16. For example, int g[4][8] gives
                // (4, 8), and int a[N] works when N is a const or numeric #define.
                if (Const(de) is not long v || v < 1 || v > 16)
                { Err(d.Line, "مقاس المصفوفة لازم يكون رقم من ١ لـ" + Ar(16)); return null; }
                ns.Add((int)v);
            }
            // A one-dimensional array is stored as a single row, so int a[5] becomes (1, 5).
            // ArrayBlock treats Rows == 1 as one-dimensional.
            var dim = ns.Count == 1 ? (1, ns[0]) : (ns[0], ns[1]);
            // Name clashes are checked only after the sizes. A bad size is reported first, and a
            // clashing array is never added to _arrays.
            if (_arrays.ContainsKey(d.Name) || _vars.Contains(d.Name) || _consts.ContainsKey(d.Name))
            { Err(d.Line, "الاسم «" + d.Name + "» متعرّف قبل كده"); return null; }
            _arrays[d.Name] = dim;
            // Global arrays are also listed in _globalArrays, together with their dimensions.
            if (global) _globalArrays.Add((d.Name, dim));
            return dim;
        }

        // خانة من مصفوفة → بلوك بالنوع المطلوب، والصف والعمود من الفهارس
        private CodeBlock ArrayBlock(IdxE e, CodeBlockType type)
        {
            var subs = new List<Expr>();
            Expr o = e;
            // This walks the nested index expressions from the outside in, inserting at the front
            // so subscripts end up in source order. For example, grid[r][c] gives subs [r, c] and
            // base grid.
            while (o is IdxE i) { subs.Insert(0, i.Index); o = i.Arr; }
            if (o is not NameE an || !_arrays.TryGetValue(an.Name, out var dim))
            { Err(e.Line, o is NameE u ? $"«{u.Name}» مش مصفوفة — عرّفها الأول:  int {u.Name}[5];" : "المصفوفة لازم تكون باسمها"); return null; }
            bool oneD = dim.Rows == 1;
            if (subs.Count != (oneD ? 1 : 2))
            { Err(e.Line, oneD ? $"«{an.Name}» صف واحد: اكتب {an.Name}[i]" : $"«{an.Name}» جدول: اكتب {an.Name}[صف][عمود]"); return null; }
            // ArrayRow defaults to "0" so that a one-dimensional access always addresses the
            // single row.
            var b = new CodeBlock { BlockType = type, ArrayName = an.Name, ArrayRow = "0" };
            if (oneD)
            {
                // Each subscript is checked against its own dimension: the column count for a row
                // array, and rows then columns for a table.
                if (IndexText(subs[0], dim.Cols, e, an) is not string k) return null;
                b.ArrayCol = k;
            }
            else
            {
                if (IndexText(subs[0], dim.Rows, e, an) is not string r) return null;
                if (IndexText(subs[1], dim.Cols, e, an) is not string c) return null;
                b.ArrayRow = r;
                b.ArrayCol = c;
            }
            return b;
        }

        // خانة = قيمة
        private void LowerArraySet(AssignE a, IdxE target, List<CodeBlock> outList)
        {
            // Compound forms such as += and ++ are refused. Only a plain = with a value produces
            // an ArraySet block.
            if (a.Op != "=" || a.Value == null)
            { Err(a.Line, "في المصفوفة اكتب الخانة بـ = بس — لو عايز تزوّدها: اقراها في متغير، زوّده، ورجّعه"); return; }
            if (ArrayBlock(target, CodeBlockType.ArraySet) is not CodeBlock b) return;
            // A constant value is stored directly. The (int) cast keeps only the low 32 bits of a
            // larger long.
            if (Const(a.Value) is long v)
            { b.VariableValue = (int)v; outList.Add(b); return; }
            // Source runs in quiet mode so that this single message replaces its generic one. A
            // constant but invalid pin inside the value can still be reported by Pin.
            if (Source(a.Value, true) is not string s)
            { Err(a.Line, a.Value is IdxE ? "انقل الخانة على مرحلتين:  x = a[…];  وبعدين  b[…] = x;" : "القيمة لازم تكون رقم أو متغير أو قراءة حساس — الحساب (+ -) اعمله في متغير الأول"); return; }
            b.VariableFromPin = true;
            b.VariableSourcePin = s;
            outList.Add(b);
        }

        // لفّة واحدة للصورة الشائعة، وبلوك ArrayCreate واحد بدلها:
        //  - صف:  for (i …) arr[i]     = ثابت;
        //  - جدول: for (r …) { for (c …) arr[r][c] = ثابت; }
        // العدّاد لازم يلف على المصفوفة كلها بالظبط، وإلا null.
        private CodeBlock ArrayFill(ForS f)
        {
            // The loop must be a counting loop according to CountingLoop. Its first item is the
            // counter name matched against the subscripts, and its second is the count compared
            // with the array size.
            if (CountingLoop(f) is not { } outer) return null;
            var bodyStmt = SingleStatement(f.Body);
            // صف
            if (bodyStmt is ExprS es && es.E is AssignE col1
                && col1.Op == "=" && col1.Target is IdxE c1
                && c1.Arr is NameE a1 && c1.Index is NameE i1
                && col1.Value is Expr va1
                && i1.Name == outer.Item1 && _arrays.TryGetValue(a1.Name, out var d1)
                && d1.Rows == 1 && outer.Item2 == d1.Cols && Const(va1) is long c1v)
                return new CodeBlock { BlockType = CodeBlockType.ArrayCreate,
                    ArrayName = a1.Name, ArrayRows = 1, ArrayCols = d1.Cols, VariableValue = (int)c1v };
            // جدول بحلقتين
            if (bodyStmt is ForS inner && CountingLoop(inner) is { } innerLoop
                && SingleStatement(inner.Body) is ExprS es2 && es2.E is AssignE ce
                && ce.Op == "=" && ce.Target is IdxE ete
                && ete.Arr is IdxE ia && ia.Arr is NameE an
                && ia.Index is NameE ir && ete.Index is NameE ic
                && ce.Value is Expr va2
                && ir.Name == outer.Item1 && ic.Name == innerLoop.Item1
                && _arrays.TryGetValue(an.Name, out var d2)
                && d2.Rows == outer.Item2 && d2.Cols == innerLoop.Item2
                && Const(va2) is long c2v)
                return new CodeBlock { BlockType = CodeBlockType.ArrayCreate,
                    ArrayName = an.Name, ArrayRows = d2.Rows, ArrayCols = d2.Cols, VariableValue = (int)c2v };
            // Any other loop shape returns null, and no error is reported here.
            return null;
        }

        // فيه بلوك بيعمل المصفوفة دي في أي مستوى؟
        private static bool MakesArray(IEnumerable<CodeBlock> blocks, string name)
            => blocks.Any(b => (b.BlockType == CodeBlockType.ArrayCreate && b.ArrayName == name)
                || MakesArray(b.Children, name)
                || MakesArray(b.ElseIfBranches, name)
                || MakesArray(b.ElseChildren, name));

        // ثابت صح: رقم غير الصفر أو true أو HIGH
        private static bool IsTrue(Expr e)
            => e is NumE { V: not 0 } || e is NameE { Name: "true" or "HIGH" };
    }
}
