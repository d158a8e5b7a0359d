/*
 * Converts statement and expression nodes from inside sketch functions into simulator CodeBlock
 * lists, appending to the list each caller passes in. Each Lower method checks one statement
 * shape. If the shape is supported it adds blocks; if not it reports an error through Err with the
 * statement's line and returns without adding anything, so the rest of the sketch keeps lowering.
 * The methods share scope state on the Lowerer. _vars and _consts hold declared names and folded
 * constants. _loopVar holds the counter of the innermost for loop. Static initial values go into
 * _staticInits, and empty else markers go into _res.ElseAdded, so declarations must be lowered
 * before the statements that use them.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CylaRex.Engine;

namespace CylaRex.Services
{
    public static partial class ArduinoCodeParser
    {
        // ——— المُخفِّض: بيحوّل شجرة الجمل لبلوكات المحاكي ———
        private sealed partial class Lowerer
        {
            /// <summary>
            /// Rejections are checked in a fixed order, and the first match wins. A declaration
            /// like `float t = 1.5;` fails on its type before its initial value is ever looked at.
            /// </summary>
            private void LowerLocalDecl(DeclS d, List<CodeBlock> outList)
            {
                if (d.Type == "float" || d.Type == "double")
                {
                    Err(d.Line, $"الأرقام العشرية ({d.Type}) مش مدعومة — استخدم int"); return;
                }
                if (d.Type == "String" || d.Type == "char")
                {
                    Err(d.Line, $"المتغيرات النصية ({d.Type}) مش مدعومة"); return;
                }
                if (d.Array)
                {
                    // Arrays add at most one ArrayCreate block. When RegisterArray returns no
                    // dimensions, nothing is added, and the array is not entered in _vars.
                    var r = RegisterArray(d, false);
                    if (r.HasValue)
                        outList.Add(new CodeBlock {
                            BlockType = CodeBlockType.ArrayCreate, ArrayName = d.Name,
                            ArrayRows = r.Value.Item1, ArrayCols = r.Value.Item2 });
                    return;
                }
                if (d.Ctor != null || d.Type == "Servo" || d.Type == "LiquidCrystal_I2C"
                    || d.Type == "SoftwareSerial" || d.Type == "NeoSWSerial")
                {
                    Err(d.Line, $"«{d.Type} {d.Name}» لازم يتعرّف برّه الدوال، فوق خالص");
                    return;
                }
                // A local may not reuse the name of the enclosing for counter, because LowerAssign
                // and the loop checks identify the counter by name alone.
                if (d.Name == _loopVar) { Err(d.Line, $"الاسم «{d.Name}» مستخدم كعدّاد للحلقة"); return; }
                // A const whose initial value folds through Const adds no block; later reads use
                // the folded value. A const whose value does not fold falls through and is handled
                // as an ordinary variable.
                if (d.Const && d.Init != null && Const(d.Init) is { } k)
                { _consts[d.Name] = k; return; }
                // Removing the name from _consts lets a later non-const declaration take over a
                // name that was folded earlier.
                _consts.Remove(d.Name);
                _vars.Add(d.Name);
                // Static locals never add to outList. A nonzero constant initial value becomes a
                // SetVariable in _staticInits. A zero initial value adds nothing. A value that
                // does not fold is reported as an error.
                if (d.Static)
                {
                    if (d.Init != null && Const(d.Init) is { } sv && sv != 0)
                        _staticInits.Add(new CodeBlock { BlockType = CodeBlockType.SetVariable,
                            VariableName = d.Name, VariableValue = (int)sv });
                    else if (d.Init != null && Const(d.Init) == null)
                        Err(d.Line, $"القيمة الأولى لـ «{d.Name}» لازم تكون رقم ثابت");
                    return;
                }
                // The initial value is lowered as the assignment `name = init`, so `int x = a +
                // 2;` follows every rule of LowerAssign. A declaration without an initial value
                // adds no block.
                if (d.Init != null)
                    LowerAssign(new AssignE(d.Line, "=", new NameE(d.Line, d.Name), d.Init), outList);
            }

            private void LowerIf(IfS s, List<CodeBlock> outList)
            {
                // The pattern `if (BT.available()) { c = BT.read(); }`, with no else, becomes a
                // single IfSerialInput or IfBTInput block. The read statement is absorbed into
                // that block and not lowered. With an else, the condition takes the general path
                // below.
                if (IsAvailableCheck(s.Cond, out var port) && s.Else == null)
                {
                    var inner = s.Then.Where(t => t is not EmptyS).ToList();
                    if (inner.Count == 1 && ReadsPort(inner[0], port))
                    {
                        outList.Add(new CodeBlock { BlockType = port == "Serial"
                            ? CodeBlockType.SerialRead : CodeBlockType.BluetoothRead });
                        // Only the first Serial input check is recorded; later ones keep the
                        // earlier line.
                        if (port == "Serial") _serialUseLine = _serialUseLine == 0 ? s.Line : _serialUseLine;
                        return;
                    }
                    Err(s.Line, $"{port}.available() مش مدعومة في الشروط — استخدم الشرط على SERIAL (Serial.parseInt())");
                    return;
                }
                var b = new CodeBlock { BlockType = CodeBlockType.If };
                // If the condition of the head or of any else-if fails to fill, the whole if block
                // is dropped, including branches already built.
                if (!FillCondition(s.Cond, b, quiet: false)) return;
                b.Children.AddRange(LowerList(s.Then, s.Line));
                var elsePart = s.Else;
                // An else whose only non-empty statement is another if is flattened into
                // ElseIfBranches on the same block. For example, `if (a) … else if (b) … else if
                // (c) … else …` gives one If block with two branches plus ElseChildren. A nested
                // available check is not flattened; it stays as ordinary else content.
                while (elsePart != null)
                {
                    var inner = elsePart.Where(t => t is not EmptyS).ToList();
                    if (inner.Count == 1 && inner[0] is IfS nested && !IsAvailableCheck(nested.Cond, out _))
                    {
                        var branch = new CodeBlock { BlockType = CodeBlockType.If };
                        if (!FillCondition(nested.Cond, branch, quiet: false)) return;
                        branch.Children.AddRange(LowerList(nested.Then, nested.Line));
                        b.ElseIfBranches.Add(branch);
                        elsePart = nested.Else;   // 入れ子のelse を今度はこの分岐へ
                        // An `else {}` written at the end of a flattened chain is recorded by the
                        // head block's Id.
                        if (nested.ElseWritten && (elsePart == null || elsePart.Count == 0))
                        { _res.ElseAdded.Add(b.Id); }
                        continue;
                    }
                    b.ElseChildren.AddRange(LowerList(elsePart, s.Line));
                    // The head's Id is also recorded when the final else lowers to no blocks.
                    if (b.ElseChildren.Count == 0) _res.ElseAdded.Add(b.Id);
                    break;
                }
                outList.Add(b);
            }

            /// <summary>(ب.ب).available() > 0 / != 0 ولا SERIAL.available()</summary>
            private bool IsAvailableCheck(Expr cond, out string port)
            {
                port = "";
                Expr c = cond;
                // Both `X.available() > 0` and `X.available() != 0` are reduced to the call
                // itself, so a bare `X.available()` is accepted too. The target must be Serial or
                // a key of _bts.
                if (c is BinE bb && (bb.Op == ">" || bb.Op == "!=") && Const(bb.R) is { } z && z == 0)
                    c = bb.L;
                if (c is CallE { Name: "available", Target: not null } call
                    && (call.Target == "Serial" || _bts.ContainsKey(call.Target)))
                { port = call.Target; return true; }
                return false;
            }

            /// <summary>var = SERIAL.read() (مع أو من غير تحويل)</summary>
            private static bool ReadsPort(Stmt s, string port)
            {
                // Three shapes count as a read: `int c = X.read();`, `c = X.read();` and a bare
                // `X.read();`. The read is matched only when it is the direct call, with nothing
                // wrapped around it.
                CallE call = s switch {
                    DeclS d when d.Init is CallE c => c,
                    ExprS { E: AssignE { Value: CallE c } } => c,
                    ExprS { E: CallE c } => c,
                    _ => null };
                return call is { Name: "read" } && call.Target == port;
            }

            private void LowerWhile(WhileS w, List<CodeBlock> outList)
            {
                // A condition that IsTrue accepts, such as `while (true)`, becomes a Forever block
                // with no condition to fill.
                if (IsTrue(w.Cond))
                {
                    var blk = new CodeBlock { BlockType = CodeBlockType.Forever };
                    blk.Children.AddRange(LowerList(w.Body, w.Line));
                    outList.Add(blk);
                    return;
                }
                var b = new CodeBlock { BlockType = CodeBlockType.While };
                if (!FillCondition(w.Cond, b, quiet: false)) return;
                b.Children.AddRange(LowerList(w.Body, w.Line));
                outList.Add(b);
            }

            private void LowerFor(ForS f, List<CodeBlock> outList)
            {
                // `for (;;)` is the only header with all three parts missing; it also becomes a
                // Forever block.
                if (f.Init == null && f.Cond == null && f.Step == null)
                {
                    var fo = new CodeBlock { BlockType = CodeBlockType.Forever };
                    fo.Children.AddRange(LowerList(f.Body, f.Line));
                    outList.Add(fo);
                    return;
                }
                // ArrayFill gets the first chance at the loop; when it returns a block, the loop
                // is replaced entirely by that fill.
                if (ArrayFill(f) is { } fill) { outList.Add(fill); return; }
                long? init = null; string name = null;
                if (f.Init is DeclS d)
                { name = d.Name; if (d.Init is { } init0) init = Const(init0); }
                else if (f.Init is ExprS { E: AssignE { Op: "=", Target: NameE n } a })
                { name = n.Name; if (a.Value is { } v) init = Const(v); }
                // Supported headers need a counter that starts from a constant, a condition of the
                // form `counter < / <= / != bound`, and a step that IsIncrement accepts.
                if (name == null || init == null || f.Cond is not BinE { L: NameE cond, Op: "<" or "<=" or "!=" } br
                    || cond.Name != name || !IsIncrement(f.Step, name))
                { Err(f.Line, "الحلقة for المدعومة شكلها: for (int i = 0; i < 10; i++)"); return; }

                var blk = new CodeBlock { BlockType = CodeBlockType.For };
                // A constant bound sets the repeat count to bound minus start, plus one for `<=`,
                // and never below zero. For example, `i = 2; i <= 5` gives 5 - 2 + 1 = 4, `i = 0;
                // i < 10` gives 10, and `i = 7; i < 3` gives 0. The operator `!=` is counted like
                // `<`.
                if (Const(br.R) is { } reps) blk.RepeatCount = (int)Math.Max(0, reps - init.Value + (br.Op == "<=" ? 1 : 0));
                else if (br.R is NameE bound && _vars.Contains(bound.Name) && init == 0 && br.Op is "<" or "!=")
                { blk.UseVariableForValue = true; blk.ValueVariableName = bound.Name; }
                else { Err(f.Line, "الحلقة for المدعومة شكلها: for (int i = 0; i < 10; i++)"); return; }
                // The body may not mention the counter, because the For block only repeats and
                // keeps no counter value that the body could read.
                if (Mentions(f.Body, name))
                { Err(f.Line, $"العدّاد «{name}» مش متاح جوّه الحلقة في المحاكي — لو محتاج رقم بيزيد، اعمل متغير منفصل (int x = 0;) وزوّده جوّه الحلقة بـ x++"); return; }
                // The previous counter is saved and restored, so after a nested loop finishes, the
                // outer counter is protected again.
                var prev = _loopVar;
                _loopVar = name;
                blk.Children.AddRange(LowerList(f.Body, f.Line));
                _loopVar = prev;
                outList.Add(blk);
            }

            /// <summary>
            /// Accepted steps are `i++`, `i += 1` and `i = i + 1`. The form `i = 1 + i` is not
            /// accepted.
            /// </summary>
            private static bool IsIncrement(Expr e, string v) => e switch
            {
                AssignE { Op: "++", Target: NameE t } => t.Name == v,
                AssignE { Op: "+=", Target: NameE t, Value: NumE { V: 1 } } => t.Name == v,
                AssignE { Op: "=", Target: NameE t, Value: BinE { Op: "+", L: NameE l, R: NumE { V: 1 } } } => t.Name == v && l.Name == v,
                _ => false,
            };

            /// <summary>متغير الحلقة بيتقري جوّاها؟</summary>
            private static bool Mentions(IEnumerable<Stmt> body, string name)
                => body.Any(s => MentionsNameIn(s, name));

            private void LowerExprStmt(Expr e, List<CodeBlock> outList)
            {
                // Only assignments and calls are statements with an effect; an expression such as
                // `x + 1;` falls through to the error.
                switch (e)
                {
                    case AssignE a:
                        LowerAssign(a, outList);
                        return;
                    case CallE call:
                        LowerCall(call, outList);
                        return;
                }
                Err(e.Line, "السطر ده مش بيعمل حاجة — كل سطر لازم يكون أمر أو تخزين قيمة");
            }

            private void LowerAssign(AssignE a, List<CodeBlock> outList)
            {
                if (a.Target is IdxE ix)
                { LowerArraySet(a, ix, outList); return; }
                // var = arr[...]
                if (a.Target is NameE tn && a.Op == "=" && a.Value is IdxE idxv)
                {
                    // The same counter protection as below, checked here because this shape
                    // returns early.
                    if (tn.Name == _loopVar)
                    { Err(a.Line, $"العدّاد «{tn.Name}» مينفعش يتغيّر جوّه الحلقة"); return; }
                    if (!CheckVarTarget(tn.Name, a.Line)) return;
                    if (ArrayBlock(idxv, CodeBlockType.ArrayGet) is not { } ag) return;
                    ag.VariableName = tn.Name; outList.Add(ag); return;
                }
                if (a.Target is not NameE name)
                { Err(a.Line, "التخزين لازم يكون في متغير باسمه"); return; }
                var v = name.Name;
                if (v == _loopVar)
                { Err(a.Line, $"العدّاد «{v}» مينفعش يتغيّر جوّه الحلقة"); return; }
                // `readUltrasonic()` first adds the measuring block. A copy block then stores the
                // measured distance in v.
                if (a.Op == "=" && a.Value is CallE { Target: null, Name: "readUltrasonic" } ucall)
                {
                    if (Ultrasonic(ucall) is not { } uc) return;
                    outList.Add(uc);
                    if (v != "ultrasonicDistance")   // اسم الأمر نفسه — زيادة بلوك هنا يبوّظ 1+ultrasonicDistance
                    {
                        if (!CheckVarTarget(v, a.Line)) return;
                        outList.Add(new CodeBlock { BlockType = CodeBlockType.SetVariable,
                            VariableName = v, VariableFromPin = true, VariableSourcePin = "ULTRASONIC" });
                    }
                    return;
                }
                if (!CheckVarTarget(v, a.Line)) return;
                long? delta = null;
                switch (a.Op)
                {
                    case "++": delta = 1; break;
                    case "--": delta = -1; break;
                    // Compound operators that do not fold become TryArith with v as the left
                    // operand. For example, `x *= y` is handled as `x = x * y`, and Substring(0,
                    // 1) takes "*" from "*=".
                    case "+=" or "-=" or "*=" or "/=" or "%=":
                        // `x -= 3` becomes the delta -3.
                        if ((a.Op is "+=" or "-=") && a.Value is { } valC && Const(valC) is { } cv)
                        { delta = a.Op == "+=" ? cv : -cv; break; }
                        if (a.Value is { } && TryArith(v, a.Op.Substring(0, 1), new NameE(a.Line, v), a.Value, outList)) return;
                        ArithErr(a); return;
                    case "=":
                        if (a.Value is BinE { Op: "+" or "-" } z && z.L is NameE zl && zl.Name == v && Const(z.R) is { } zr)
                        { delta = z.Op == "+" ? zr : -zr; break; }
                        if (a.Value is BinE { Op: "+" } z2 && z2.R is NameE zr2 && zr2.Name == v && Const(z2.L) is { } zl2)
                        { delta = zl2; break; }
                        break;
                    default:
                        ArithErr(a); return;
                }
                // Deltas are added as ChangeVariable blocks. The long is cast to int, so values
                // outside the int range do not keep their value.
                if (delta is { } dv) { outList.Add(new CodeBlock { BlockType = CodeBlockType.ChangeVariable,
                    VariableName = v, VariableValue = (int)dv }); return; }
                var Value = a.Value;
                if (Const(Value) is { } lit)
                { outList.Add(new CodeBlock { BlockType = CodeBlockType.SetVariable,
                    VariableName = v, VariableValue = (int)lit }); return; }
                if (Source(Value, true) is { } src)
                { outList.Add(new CodeBlock { BlockType = CodeBlockType.SetVariable,
                    VariableName = v, VariableFromPin = true, VariableSourcePin = src }); return; }
                if (Value is CallE { Target: null, Name: "digitalRead" or "analogRead" })
                { Source(Value, false); return; }              // بنطلع برسالة القراءة على المنفذ
                // متغيرين أو رقم وواحد في حسبة: v = a + b ، v = a * 9
                if (Value is BinE { Op: "+" or "-" or "*" or "/" or "%" } bm
                    && TryArith(v, bm.Op, bm.L, bm.R, outList)) return;
                ArithErr(a);
            }

            /// <summary>name op= l op r ، أمر تخزين واحد بحسابة（計算1つで保存）</summary>
            private bool TryArith(string name, string op, Expr l, Expr r, List<CodeBlock> outList)
            {
                string operand;
                // The right operand must be a constant or a declared variable. It is stored as
                // text: a number in invariant culture, such as "9", or "VAR:" followed by the
                // variable's name.
                if (Const(r) is { } k) operand = k.ToString(CultureInfo.InvariantCulture);
                else if (r is NameE n && _vars.Contains(n.Name)) operand = "VAR:" + n.Name;
                else return false;
                var blk = new CodeBlock { BlockType = CodeBlockType.SetVariable, VariableName = name,
                    VariableOp = op, VariableOperand = operand };
                // The left operand must be a constant or something Source resolves; anything else
                // returns false, and the caller then reports an error.
                if (Const(l) is { } kl) blk.VariableValue = (int)kl;
                else if (Source(l, true) is { } sl) { blk.VariableFromPin = true; blk.VariableSourcePin = sl; }
                else return false;
                outList.Add(blk);
                return true;
            }

            private bool CheckVarTarget(string name, int line)
            {
                // The message that a name is constant is used only when the name is not also a
                // variable; an unknown name gets the message asking the user to declare it.
                if (_consts.ContainsKey(name) && !_vars.Contains(name))
                { Err(line, $"«{name}» ثابت ومينفعش يتغيّر"); return false; }
                if (!_vars.Contains(name))
                { Err(line, $"المتغير «{name}» مش متعرّف — عرّفه الأول:  int {name} = 0;"); return false; }
                return true;
            }

            /// <summary>
            /// The same message is shared by every unsupported arithmetic form, listing the forms
            /// that LowerAssign accepts.
            /// </summary>
            private void ArithErr(AssignE a)
                => Err(a.Line,
                    "الحساب ده لسه مش مدعوم — المسموح: x = رقم ، x = قراءة حساس أو متغير ، "
                    + "x = a + b (عملية واحدة: + - * / %) ، x += y ، x++ ، x--");
        }
    }
}
