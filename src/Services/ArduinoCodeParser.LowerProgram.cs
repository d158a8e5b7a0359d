/*
 * Lowers an already-parsed sketch held in _prog into a flat list of CodeBlock objects, reporting
 * errors and warnings through Err and Warn. Run folds defines and never-reassigned globals into
 * _consts and sorts object globals into the servo, LCD, matrix and serial tables. It then checks
 * the functions and lowers helper bodies, setup and loop, in that order. Source comments are
 * attached to the first block each statement produces; TakeComments marks each comment as used so
 * it is attached only once. Hardware checks run last and only warn, but any error means no blocks
 * are added to _res.Blocks.
 */
using CylaRex.Engine;
using CylaRex.Models;
using System.Linq;

namespace CylaRex.Services;

/// <summary>
/// Reads an Arduino sketch: #define, globals (object declarations — Servo,
/// LiquidCrystal_I2C — as well as values), functions, if/else chains,
/// while/for and the LCD calls.
///
/// Anything that isn't supported yet (switch, return …) produces ONE message
/// in the user's language that says the line number and what to write instead.
/// </summary>
public static partial class ArduinoCodeParser
{
    private sealed partial class Lowerer
    {
        /// <summary>
        /// The order of steps matters. Defines and the mutation scan must finish before globals are
        /// sorted, because that scan decides which globals become constants. ScanAttach runs over
        /// every body before any body is lowered, so a servo's pin is known even when the attach
        /// call comes later in the file.
        /// </summary>
        public void Run()
        {
            // Errors already found by the parser are reported through Err along with the lowering
            // errors.
            foreach (var (line, text) in _prog.TopErrors)
                Err(line, text);

            foreach (var (name, expr) in _prog.Defines)
            {
                var value = Const(expr);
                // A define that does not fold to a constant reports an error and is left out of
                // _consts.
                if (value == null) Err(expr.Line, "\u200F#define " + name + " لازم تكون رقم أو طرف ثابت");
                else _consts[name] = value.Value;
            }

            // Holds every name declared or assigned in any function body, locals included. A local
            // that shares a global's name therefore also marks that global as mutated.
            var mutated = new HashSet<string>();
            foreach (var fn in _prog.Funcs.Where(f => f.Body != null))
                CollectMutated(fn.Body!, mutated);

            var staticBlocks = new List<CodeBlock>();
            var declared = new HashSet<string>();
            foreach (var d in _prog.Globals)
            {
                // A repeated name reports an error and the later declaration is skipped. Names in
                // ExporterGlobals or GamepadVars are passed over silently.
                if (!declared.Add(d.Name))
                    Err(d.Line, $"«{d.Name}» متعرّف قبل كده — مينفعش تعرّف نفس الاسم مرتين");
                else if (!ExporterGlobals.Contains(d.Name) && !GamepadVars.ContainsKey(d.Name))
                {
                    // Each object type handled here ends with continue, so it never reaches the
                    // value handling below.
                    switch (d.Type)
                    {
                        case "QTRSensors": continue;
                        // A servo starts with a null pin; ScanAttach fills it in from
                        // servo.attach(pin).
                        case "Servo": _servos[d.Name] = null; continue;
                        case "LiquidCrystal_I2C": _lcds.Add(d.Name); continue;
                        case "LedControl": // LedControl lc(DIN, CLK, CS[, numDevices]);
                            {
                                string? din = null, clk = null, cs = null;
                                // Needs at least three constructor arguments, and all three must
                                // resolve as pins. A fourth argument, the device count, is
                                // ignored.
                                if (d.Ctor != null && d.Ctor.Count >= 3)
                                {
                                    din = Pin(d.Ctor[0], false); clk = Pin(d.Ctor[1], false); cs = Pin(d.Ctor[2], false);
                                }

                                if (din == null || clk == null || cs == null)
                                {
                                    Err(d.Line, "الشكل:  LedControl matrix(12, 11, 10, 1);  — DIN, CLK, CS"); continue;
                                }

                                staticBlocks.Add(new CodeBlock
                                {
                                    BlockType = CodeBlockType.MatrixInit,
                                    MatrixDinPin = din,
                                    MatrixClkPin = clk,
                                    MatrixCsPin = cs
                                });
                                continue;
                            }
                        case "SoftwareSerial" or "BT_SERIAL_TYPE" or "NeoSWSerial":
                            {
                                string? rx = null, tx = null;
                                // The first two constructor arguments are rx then tx; if either is
                                // missing or not a pin, an error is reported.
                                if (d.Ctor != null && d.Ctor.Count >= 2) { rx = Pin(d.Ctor[0], false); tx = Pin(d.Ctor[1], false); }
                                if (rx == null || tx == null) Err(d.Line, $"\u200F{d.Type} محتاج طرفين: {d.Type} {d.Name}(rx, tx);");
                                _bts[d.Name] = (rx!, tx!); continue;
                            }
                        case "HardwareSerial" or "BluetoothSerial":
                            // Hardware serial objects are registered with no pins.
                            _bts[d.Name] = (null!, null!); continue;
                        case "float" or "double": Err(d.Line, $"الأرقام العشرية ({d.Type}) مش مدعومة — استخدم int"); continue;
                        case "String" or "char": Err(d.Line, $"المتغيرات النصية ({d.Type}) مش مدعومة — المتغيرات أرقام صحيحة بس"); continue;
                    }

                    // Arrays go to RegisterArray. Any other constructor call here means a type
                    // that was not matched above.
                    if (d.Array) { RegisterArray(d, true); }
                    else if (d.Ctor != null) Err(d.Line, $"النوع «{d.Type}» مش معروف");
                    else if (d.Const || !mutated.Contains(d.Name)) // a single-init "int" is fine too as long as nothing in the file gives it a second value
                    {
                        // A missing initializer counts as 0. Example: int led = 13; with no
                        // assignment to led anywhere gives _consts["led"] = 13, so no variable is
                        // created.
                        var v = d.Init == null ? 0 : Const(d.Init);
                        if (v == null) { Err(d.Line, $"القيمة الأولى لـ «{d.Name}» لازم تكون رقم ثابت"); continue; }
                        _consts[d.Name] = v.Value;
                        // A const that is assigned somewhere is still folded, but it also reports
                        // an error.
                        if (d.Const && mutated.Contains(d.Name)) Err(d.Line, $"«{d.Name}» ثابت (const) ومينفعش يتغيّر في الكود");
                    }
                    else
                    {
                        // A mutated, non-const global becomes a variable. Example: int count = 5;
                        // with count = count + 1 in loop adds count to _vars plus a SetVariable 5
                        // static block. An initializer of 0 adds no block.
                        _vars.Add(d.Name);
                        if (d.Init != null)
                        {
                            var val = Const(d.Init);
                            if (val == null) Err(d.Line, $"القيمة الأولى لـ «{d.Name}» لازم تكون رقم ثابت");
                            else if (val.Value != 0) staticBlocks.Add(new CodeBlock { BlockType = CodeBlockType.SetVariable, VariableName = d.Name, VariableValue = (int)val.Value });
                        }
                    }
                }
            }

            foreach (var fn in _prog.Funcs)
            {
                // Skipped functions and setup/loop are left out here. Any other function must be
                // void and take no parameters to be registered in _userFuncs.
                if (fn.Skipped || fn.Name is "setup" or "loop") continue;
                if (fn.RetType != "void" || fn.HasParams)
                    Err(fn.Line, $"الدالة «{fn.Name}» لازم تكون void ومن غير مدخلات — زي void {fn.Name}()");
                else
                    _userFuncs.Add(fn.Name);
            }

            var setup = _prog.Funcs.FirstOrDefault(f => f.Name == "setup");
            var loop = _prog.Funcs.FirstOrDefault(f => f.Name == "loop");
            if (setup == null || loop == null)
            {
                Err(1, setup == null && loop == null
                    ? "الأردوينو محتاج دالتين: void setup() و void loop()"
                    : "ناقص void " + (setup == null ? "setup" : "loop") + "() — الأردوينو محتاج الاتنين حتى لو واحدة فاضية");
                return;
            }

            foreach (var fn in _prog.Funcs.Where(f => f.Name is "setup" or "loop"))
                if (fn.RetType != "void" || fn.HasParams)
                    Err(fn.Line, "اكتبها كده: void " + fn.Name + "()");

            foreach (var fn in _prog.Funcs.Where(f => f.Body != null))
                ScanAttach(fn.Body!);

            // The final order is: DefineFunction blocks, then static blocks (MatrixInit,
            // SetVariable), then the setup body, then loop. funcCount marks where the function
            // definitions end.
            var blocks = new List<CodeBlock>();
            foreach (var fn in _prog.Funcs.Where(f => f.Body != null && _userFuncs.Contains(f.Name)))
            {
                var def = new CodeBlock { BlockType = CodeBlockType.DefineFunction, FunctionName = fn.Name };
                def.Children.AddRange(LowerList(fn.Body!, fn.Line));
                blocks.Add(def);
            }
            int funcCount = blocks.Count;
            blocks.AddRange(staticBlocks);

            // _inSetup is true only while the setup body is being lowered.
            _inSetup = true;
            blocks.AddRange(LowerList(setup.Body!, setup.Line));
            _inSetup = false;

            var loopBody = loop.Body!.Where(s => s is not EmptyS).ToList();
            // When loop holds nothing but while(true), that while is lowered directly, because it
            // already repeats forever. Anything else is wrapped in a Forever block.
            if (loopBody.Count == 1 && loopBody[0] is WhileS w && IsTrue(w.Cond))
                blocks.AddRange(LowerList(loopBody, loop.Line));
            else
            {
                var forever = new CodeBlock { BlockType = CodeBlockType.Forever };
                forever.Children.AddRange(LowerList(loop.Body!, loop.Line));
                blocks.Add(forever);
            }

            // _staticInits go right after the function definitions. ArrayCreate blocks for globals
            // without one are then inserted at the same index, and at advances so they keep their
            // order. Example: with funcCount 2 and two arrays, they land at 2 and 3, and the
            // static inits shift to 4.
            blocks.InsertRange(funcCount, _staticInits);
            int at = funcCount;
            foreach (var (name, (rows, cols)) in _globalArrays)
                if (!MakesArray(blocks, name))
                    blocks.Insert(at++, new CodeBlock { BlockType = CodeBlockType.ArrayCreate, ArrayName = name, ArrayRows = rows, ArrayCols = cols });

            // Hardware checks only warn; any error recorded so far still stops output here.
            HardwareChecks();
            if (_res.Errors.Count > 0) return;

            _res.Blocks.Add(new CodeBlock { BlockType = CodeBlockType.WhenRun });
            _res.Blocks.AddRange(blocks);
            // The WhenRun block heads the list, and Renumber then assigns Order to every block.
            Renumber(_res.Blocks);
        }

        /// <summary>
        /// Order is a block's index within its own list. Children, else-if branches and else
        /// children each start again at 0.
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
            // A warning is raised for each recorded write to a pin that was never set to OUTPUT,
            // at the line of that write.
            foreach (var (pin, line) in _writes)
                if (!_outputPins.Contains(pin))
                    Warn(line, $"الطرف {PinLabel(pin)} مش متعرّف OUTPUT — على الأردوينو الحقيقي هيطلع ضعيف (اللمبة تنوّر خافت). ضيف في setup:  pinMode({PinCode(pin)}, OUTPUT);");

            foreach (var (pin, line) in _reads)
            {
                // Pins whose names start with 'A' skip the pull-up check. A null _buttonOnGround
                // callback counts as not grounded.
                if (pin.StartsWith('A')) continue;
                bool onGround = _buttonOnGround?.Invoke(pin) ?? false;
                bool hasMode = _inputPins.TryGetValue(pin, out var mode);
                if (onGround && (!hasMode || mode != PinMode.InputPullup))
                    Warn(line, $"الزرار على الطرف {PinLabel(pin)} متوصل بـ GND — من غير INPUT_PULLUP الطرف بيبقى عايم وبيقرا عشوائي على الأردوينو الحقيقي. اكتب:  pinMode({PinCode(pin)}, INPUT_PULLUP);");
            }

            var globalLine = new Dictionary<string, int>();
            void NeedInclude(string header, int line, string what)
            {
                if (!_prog.Includes.ContainsKey(header))
                    Warn(line, $"ناقص #include <{header}> في أول الملف — من غيره {what} مش هيترفع على الأردوينو الحقيقي");
            }
            int LineOf(string name) => globalLine.TryGetValue(name, out var l) ? l : 1;
            bool Has(string fn) => _prog.Funcs.Any(f => f.Name == fn);

            foreach (var g in _prog.Globals)
                globalLine.TryAdd(g.Name, g.Line);

            // The header required for servos depends on _esp.
            if (_servos.Count > 0)
                NeedInclude(_esp ? "ESP32Servo.h" : "Servo.h", LineOf(_servos.Keys.First()), "السيرفو");
            foreach (var g in _prog.Globals.Where(g => g.Type == "BluetoothSerial"))
                NeedInclude("BluetoothSerial.h", g.Line, "البلوتوث");
            if (_lcds.Count > 0)
                NeedInclude("LiquidCrystal_I2C.h", LineOf(_lcds.First()), "الشاشة");
            // The header name is built from the type, e.g. SoftwareSerial gives SoftwareSerial.h.
            foreach (var g in _prog.Globals.Where(g => g.Type is "SoftwareSerial" or "NeoSWSerial"))
                NeedInclude(g.Type + ".h", g.Line, "البلوتوث");

            // These use-line fields stay 0 unless the feature was used, so the > 0 test means it
            // was used.
            if (_ultrasonicUseLine > 0 && !Has("readUltrasonic"))
                Warn(_ultrasonicUseLine, "readUltrasonic مش دالة جاهزة في الأردوينو — لازم تكون مكتوبة في الملف. اكتب الكود ببلوك الحساس مرة وهتلاقيها اتكتبت لوحدها");
            if (_gamepadUseLine > 0 && !Has("readGamepad"))
                Warn(_gamepadUseLine, "متغيرات الجيم باد (gpUp …) محتاجة الدالة readGamepad في الملف — اكتبها ببلوك الجيم باد مرة وهتتكتب لوحدها");
            if (_serialUseLine > 0 && !_serialBegun)
                Warn(_serialUseLine, "مفيش Serial.begin(9600) في setup — على الأردوينو الحقيقي مش هيظهر حاجة في الشاشة التسلسلية");
        }

        private static string PinLabel(string pin) => pin;

        /// <summary>
        /// Strips a leading 'D' so "D13" becomes "13"; "A0" and other names are returned unchanged.
        /// </summary>
        private static string PinCode(string pin)
            => pin.StartsWith('D') ? pin[1..] : pin;

        #region ---- mutation analysis ----
        /// <summary>
        /// Collects every name the list declares or assigns to.
        /// </summary>
        private static void CollectMutated(IEnumerable<Stmt> list, HashSet<string> into)
        {
            // Conditions are scanned as well, since they may contain assignments. A for init is
            // scanned as a statement and its step as an expression.
            foreach (var s in list)
                switch (s)
                {
                    case ExprS e: CollectMutated(e.E, into); break;
                    case DeclS d: into.Add(d.Name); if (d.Init != null) CollectMutated(d.Init, into); break;
                    case IfS i: CollectMutated(i.Cond, into); CollectMutated(i.Then, into); if (i.Else != null) CollectMutated(i.Else, into); break;
                    case WhileS w: CollectMutated(w.Cond, into); CollectMutated(w.Body, into); break;
                    case ForS f: if (f.Init != null) CollectMutated(new[] { f.Init }, into); if (f.Step != null) CollectMutated(f.Step, into); CollectMutated(f.Body, into); break;
                    case BlockS b: CollectMutated(b.Body, into); break;
                }
        }

        /// <summary>
        /// Only an assignment whose target is a plain name is recorded. Other targets add nothing,
        /// although the assigned value is still scanned.
        /// </summary>
        private static void CollectMutated(Expr e, HashSet<string> into)
        {
            switch (e)
            {
                case AssignE a:
                    if (a.Target is NameE n) into.Add(n.Name);
                    if (a.Value != null) CollectMutated(a.Value, into);
                    break;
                case BinE b: CollectMutated(b.L, into); CollectMutated(b.R, into); break;
                case UnE u: CollectMutated(u.E, into); break;
                case CallE c:
                    foreach (var arg in c.Args) CollectMutated(arg, into);
                    break;
            }
        }
        #endregion

        /// <summary>Records the pin of every `servo.attach(pin)` on a declared servo.</summary>
        private void ScanAttach(IEnumerable<Stmt> list)
        {
            foreach (var s in list)
                switch (s)
                {
                    case ExprS { E: CallE call }:
                        // Only method calls named attach that have a target are considered.
                        if (call.Target == null || call.Name != "attach") break;
                        // The target must be a declared servo and the call needs an argument. An
                        // argument that does not resolve as a pin leaves the previous value, and a
                        // later attach overwrites an earlier one.
                        if (!_servos.ContainsKey(call.Target) || call.Args.Count < 1) break;
                        var pin = Pin(call.Args[0], false);
                        if (pin != null) _servos[call.Target] = pin;
                        break;
                    // Recurses into nested bodies only; conditions and for headers are not
                    // searched.
                    case IfS i: ScanAttach(i.Then); if (i.Else != null) ScanAttach(i.Else); break;
                    case WhileS w: ScanAttach(w.Body); break;
                    case ForS f: ScanAttach(f.Body); break;
                    case BlockS b: ScanAttach(b.Body); break;
                }
        }

        #region ---- comments ----
        /// <summary>
        /// Takes the comments that belong to a statement: own-line comments between the previous
        /// statement and this one, plus a trailing comment on its last line. Comments the exporter
        /// writes itself are dropped; the rest are joined and cut to 200 characters.
        /// </summary>
        private string? TakeComments(int fromLine, int toLine, int stmtLine)
        {
            var texts = new List<string>();
            for (int i = 0; i < _comments.Count; i++)
            {
                var c = _comments[i];
                // Comments already used are skipped, so each one attaches to a single block.
                if (_usedComments.Contains(i)) continue;
                bool above = c.OwnLine && c.Line > fromLine && c.Line < stmtLine;
                bool trailing = !c.OwnLine && c.Line == toLine;
                if (!above && !trailing) continue;
                _usedComments.Add(i);
                if (!ExporterComments.Any(x => c.Text.StartsWith(x, StringComparison.Ordinal)) && c.Text.Length > 0)
                    texts.Add(c.Text);
            }
            if (texts.Count == 0) return null;
            var joined = string.Join(" — ", texts);
            // Joined text longer than 200 characters is cut to its first 200.
            return joined.Length <= 200 ? joined : joined[..200];
        }
        #endregion

        /// <summary>
        /// openLine is the line of the enclosing construct, so the first statement's leading
        /// comments are the ones after that line. prevEnd then moves to each statement's end.
        /// </summary>
        private List<CodeBlock> LowerList(List<Stmt> list, int openLine)
        {
            var result = new List<CodeBlock>();
            int prevEnd = openLine;
            for (int i = 0; i < list.Count; i++)
            {
                var s = list[i];
                // start is the index of the first block this statement produces. If the statement
                // produces none, its comments are still consumed and are dropped.
                int start = result.Count;
                // lcd.setCursor(c, r); lcd.print(x); — one block
                if (s is ExprS { E: CallE cursor } && cursor.Name == "setCursor" && cursor.Target != null && _lcds.Contains(cursor.Target)
                    && i + 1 < list.Count && list[i + 1] is ExprS { E: CallE print } && print.Name == "print" && print.Target == cursor.Target)
                {
                    // The print statement is consumed by i++. If LcdPrint returns null, no block
                    // is added and the pair's comments are dropped.
                    var block = LcdPrint(print, cursor);
                    if (block != null) result.Add(block);
                    var pairComment = TakeComments(prevEnd, s.EndLine, s.Line);
                    var printComment = TakeComments(s.EndLine, list[i + 1].EndLine, s.EndLine);
                    if (printComment != null) pairComment = pairComment == null ? printComment : pairComment + " — " + printComment;
                    if (pairComment != null && result.Count > start) result[start].Comment = pairComment;
                    prevEnd = list[i + 1].EndLine;
                    i++;
                    continue;
                }

                LowerStmt(s, result);
                // For if, while and for, trailing comments are looked for only on the header line,
                // leaving comments inside the body to the inner statements.
                bool headerOnly = s is IfS or WhileS or ForS;
                var comment = TakeComments(prevEnd, headerOnly ? s.Line : s.EndLine, s.Line);
                if (comment != null && result.Count > start) result[start].Comment = comment;
                prevEnd = s.EndLine;
            }
            return result;
        }

        /// <summary>
        /// Appends zero or more blocks to outList. Empty statements add nothing, nested blocks are
        /// flattened into the same list, and each unsupported construct reports one error.
        /// </summary>
        private void LowerStmt(Stmt s, List<CodeBlock> outList)
        {
            switch (s)
            {
                case EmptyS:
                    return;
                case BlockS block:
                    outList.AddRange(LowerList(block.Body, block.Line));
                    return;
                case Unsupported u:
                    var message = u.What switch
                    {
                        "switch" or "case" or "default" => "switch لسه مش مدعومة — استخدم if و else if",
                        "return" => "return مش مدعومة — الدالة بتخلص لوحدها في آخرها",
                        "break" or "continue" => u.What + " مش مدعومة — اكتب شرط الحلقة بحيث تقف لوحدها",
                        _ => "«" + u.What + "» مش مدعومة",
                    };
                    Err(u.Line, message);
                    return;
                case DoS doS:
                    Err(doS.Line, "do … while مش مدعومة — استخدم while");
                    return;
                case DeclS decl:
                    LowerLocalDecl(decl, outList);
                    return;
                case IfS ifS:
                    LowerIf(ifS, outList);
                    return;
                case WhileS whileS:
                    LowerWhile(whileS, outList);
                    return;
                case ForS forS:
                    LowerFor(forS, outList);
                    return;
                case ExprS exprS:
                    LowerExprStmt(exprS.E, outList);
                    return;
            }
        }
    }
}
