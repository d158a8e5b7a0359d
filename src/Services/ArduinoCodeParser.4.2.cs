/*
 * Lowers parsed Arduino statement trees into lists of simulator CodeBlocks, reporting every
 * construct it cannot map through Err. LowerList walks a statement list in order and hands each
 * statement to LowerStmt, which routes it to the declaration, if, while, for or expression
 * lowerers; those call back into LowerList for nested bodies. While doing so, LowerList attaches
 * the source comments that TakeComments finds for each statement. Two helpers gather facts over
 * statement trees: CollectMutated records names that are written, and ScanAttach maps servo
 * objects to pins. Shared state includes _usedComments, _consts, _vars, _staticInits and _loopVar;
 * LowerFor sets _loopVar only while lowering its body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaRex.Engine;

namespace CylaRex.Services
{
    public static partial class ArduinoCodeParser
    {
        private sealed partial class Lowerer
        {
            // Collects every name that is declared or assigned somewhere in the statements.
            static void CollectMutated(IEnumerable<Stmt> list, HashSet<string> into)
            {
                foreach (var s in list)
                {
                    switch (s)
                    {
                        case ExprS es: CollectMutated(es.E, into); break;
                        // Declared names count as written even without an initialiser, and the
                        // initialiser is still scanned because it may itself contain an assignment
                        // such as int a = (b = 3).
                        case DeclS d: into.Add(d.Name); if (d.Init != null) CollectMutated(d.Init, into); break;
                        case IfS i:
                            CollectMutated(i.Cond, into); CollectMutated(i.Then, into);
                            if (i.Else != null) CollectMutated(i.Else, into); break;
                        case WhileS w: CollectMutated(w.Cond, into); CollectMutated(w.Body, into); break;
                        case ForS f:
                            // The for initialiser is a statement, so it is wrapped in a
                            // one-element array to reuse the statement overload; only the
                            // initialiser, step and body are visited here.
                            if (f.Init != null) CollectMutated(new[] { f.Init }, into);
                            if (f.Step != null) CollectMutated(f.Step, into);
                            CollectMutated(f.Body, into); break;
                        case BlockS b: CollectMutated(b.Body, into); break;
                    }
                }
            }

            static void CollectMutated(Expr e, HashSet<string> into)
            {
                switch (e)
                {
                    // Only plain names are recorded, so an assignment whose target is not a NameE
                    // adds nothing, though its value is still scanned. Expression kinds not listed
                    // here contribute nothing.
                    case AssignE a: if (a.Target is NameE n) into.Add(n.Name); if (a.Value != null) CollectMutated(a.Value, into); break;
                    case BinE b: CollectMutated(b.L, into); CollectMutated(b.R, into); break;
                    case UnE u: CollectMutated(u.E, into); break;
                    case CallE c: foreach (var x in c.Args) CollectMutated(x, into); break;
                }
            }

            // Maps each servo variable to its attach() pin.
            void ScanAttach(IEnumerable<Stmt> list)
            {
                foreach (var s in list)
                {
                    switch (s)
                    {
                        // Only method-style x.attach(...) calls count, and _servos must already
                        // hold the target, so attach on an unregistered object is ignored. The
                        // first argument goes through Pin; a null pin leaves the entry unchanged,
                        // and a later attach on the same servo overwrites an earlier pin.
                        case ExprS es when es.E is CallE c && c.Target != null && c.Name == "attach":
                            if (_servos.ContainsKey(c.Target) && c.Args.Count >= 1)
                            {
                                var pin = Pin(c.Args[0], false);
                                if (pin != null) _servos[c.Target] = pin;
                            }
                            break;
                        // Only the bodies of nested statements are searched, not their conditions.
                        case IfS i: ScanAttach(i.Then); if (i.Else != null) ScanAttach(i.Else); break;
                        case WhileS w: ScanAttach(w.Body); break;
                        case ForS f: ScanAttach(f.Body); break;
                        case BlockS b: ScanAttach(b.Body); break;
                    }
                }
            }

            // --------- comments ---------

            string? TakeComments(int fromLine, int toLine, int stmtLine)
            {
                // Gathers the comments belonging to one statement: own-line comments strictly
                // after fromLine and before stmtLine, plus trailing comments that sit on toLine.
                // Returns null when nothing usable is found.
                var found = new List<string>();
                for (int i = 0; i < _comments.Count; i++)
                {
                    var c = _comments[i];
                    // _usedComments makes each comment attach to at most one block across the
                    // whole lowering, even when line ranges of neighbouring calls overlap.
                    if (_usedComments.Contains(i)) continue;
                    bool own = c.OwnLine && c.Line > fromLine && c.Line < stmtLine;
                    bool trail = !c.OwnLine && c.Line == toLine;
                    if (!own && !trail) continue;
                    // The comment is marked used before the exporter-prefix and empty-text filters
                    // run. Those comments are therefore consumed and dropped, not left for a later
                    // statement.
                    _usedComments.Add(i);
                    if (ExporterComments.Any(x => c.Text.StartsWith(x, StringComparison.Ordinal)))
                        continue;
                    if (c.Text.Length > 0) found.Add(c.Text);
                }
                if (found.Count == 0) return null;
                // Example: the comments "turn on" and "wait" join to "turn on — wait". Anything
                // past 200 characters is cut, possibly mid-word.
                var joined = string.Join(" — ", found);
                return joined.Length > 200
                    ? joined[..200] : joined;
            }

            /// <summary>
            /// Lowers statements in order. Each statement's comments go to the first block that
            /// statement produced. prevEnd is the last source line already covered; it starts at
            /// the enclosing construct's opening line, so an own-line comment between two
            /// statements goes to the one after it.
            /// </summary>
            List<CodeBlock> LowerList(List<Stmt> list, int openLine)
            {
                var outList = new List<CodeBlock>();
                int prevEnd = openLine;
                for (int k = 0; k < list.Count; k++)
                {
                    var s = list[k];
                    int before = outList.Count;

                    // lcd.setCursor(c,r) + lcd.print("...") pair -> LcdPrintText
                    if (s is ExprS es0 && es0.E is CallE cc && cc.Name == "setCursor" && cc.Target != null
                        && _lcds.Contains(cc.Target)
                        && k + 1 < list.Count && list[k + 1] is ExprS es1 && es1.E is CallE pp
                        && pp.Name == "print" && pp.Target == cc.Target)
                    {
                        // LcdPrint may return null. In that case no block is added, and the
                        // comments taken below are marked used but attached nowhere.
                        var blk = LcdPrint(pp, cc);
                        if (blk != null) outList.Add(blk);
                        var cmt = TakeComments(prevEnd, s.EndLine, s.Line);
                        // Because stmtLine equals the setCursor end line, no own-line comment can
                        // qualify here, so this only picks up a trailing comment on the print
                        // line.
                        var cmtPrint = TakeComments(s.EndLine, list[k + 1].EndLine, s.EndLine);
                        if (cmtPrint != null) cmt = cmt == null ? cmtPrint : cmt + " — " + cmtPrint;
                        if (cmt != null && outList.Count > before) outList[before].Comment = cmt;
                        prevEnd = list[k + 1].EndLine;
                        // Skips the print statement, because it was consumed as part of the pair.
                        k++;
                        continue;
                    }

                    LowerStmt(s, outList);
                    // For if, while and for, a trailing comment is looked for on the header line,
                    // not on the closing line. prevEnd still advances to the statement's EndLine.
                    int end = (s is IfS || s is WhileS || s is ForS) ? s.Line : s.EndLine;
                    var c2 = TakeComments(prevEnd, end, s.Line);
                    // A comment is kept only when the statement produced at least one block.
                    // Otherwise TakeComments has already marked it used, and it is lost.
                    if (c2 != null && outList.Count > before) outList[before].Comment = c2;
                    prevEnd = s.EndLine;
                }
                return outList;
            }

            void LowerStmt(Stmt s, List<CodeBlock> outList)
            {
                switch (s)
                {
                    case EmptyS:
                        break;
                    case BlockS bs:
                        // A nested block is flattened into the surrounding list. Its statements
                        // look for comments starting from the brace statement's line.
                        outList.AddRange(LowerList(bs.Body, bs.Line));
                        break;
                    case Unsupported un:
                        int line = un.Line;
                        // An unsupported construct reports an error at its own line and emits no
                        // block. The message is chosen by the construct's keyword, with a generic
                        // message for any other keyword.
                        string msg = un.What switch
                        {
                            "switch" or "case" or "default" => "switch لسه مش مدعومة — استخدم if و else if",
                            "return" => "return مش مدعومة — الدالة بتخلص لوحدها في آخرها",
                            "break" or "continue" => un.What + " مش مدعومة — اكتب شرط الحلقة بحيث تقف لوحدها",
                            _ => "«" + un.What + "» مش مدعومة"
                        };
                        Err(line, msg);
                        break;
                    case DoS d:
                        Err(d.Line, "do … while مش مدعومة — استخدم while");
                        break;

                    case DeclS d: LowerLocalDecl(d, outList); break;
                    case IfS i: LowerIf(i, outList); break;
                    case WhileS w: LowerWhile(w, outList); break;
                    case ForS f: LowerFor(f, outList); break;
                    case ExprS es: LowerExprStmt(es.E, outList); break;
                }
            }

            /// <summary>
            /// The checks run in this order: fractional types, text types, arrays, object
            /// declarations, and names clashing with the running loop counter. The first match
            /// reports an error and declares nothing.
            /// </summary>
            void LowerLocalDecl(DeclS d, List<CodeBlock> outList)
            {
                if (d.Type is "float" or "double")
                {
                    Err(d.Line, "الأرقام العشرية (" + d.Type + ") مش مدعومة — استخدم int");
                    return;
                }
                if (d.Type is "String" or "char")
                {
                    Err(d.Line, "المتغيرات النصية (" + d.Type + ") مش مدعومة");
                    return;
                }
                if (d.Array)
                {
                    Err(d.Line, "المصفوفات ([ ]) مش مدعومة لسه");
                    return;
                }
                // A declaration with a constructor argument list, or of one of these object types,
                // is refused here, inside a function body.
                if (d.Ctor != null || d.Type is "Servo" or "LiquidCrystal_I2C" or "SoftwareSerial" or "NeoSWSerial")
                {
                    Err(d.Line, $"«{d.Type} {d.Name}» لازم يتعرّف برّه الدوال، فوق خالص");
                    return;
                }

                // _loopVar is non-null only while LowerFor is lowering that loop's body, so this
                // rejects redeclaring the counter of any enclosing for.
                if (d.Name == _loopVar)
                {
                    // a declaration reusing the name of the running loop counter
                    Err(d.Line, "الاسم «" + d.Name + "» مستخدم كعدّاد للحلقة");
                    return;
                }

                // A const initialised with a constant value is recorded as a known value,
                // not as a variable.
                if (d.Const && d.Init != null && Const(d.Init) is long cv)
                {
                    _consts[d.Name] = cv;
                    return;
                }
                // Drops any constant recorded earlier under the same name, because from here on
                // the name is a variable.
                _consts.Remove(d.Name);

                // Arduino static: only a constant initialiser is supported; a non-zero value
                // becomes a SetVariable init block, a zero value needs none.
                _vars.Add(d.Name);
                // For example, static int x = 5; adds SetVariable x = 5 to _staticInits instead of
                // outList, so nothing is emitted at the declaration's position. static int x = 0;
                // and static int x; add nothing, and a non-constant initialiser is an error.
                if (d.Static)
                {
                    if (d.Init != null && Const(d.Init) is long sv)
                    {
                        if (sv != 0)
                            _staticInits.Add(new CodeBlock { BlockType = CodeBlockType.SetVariable,
                                VariableName = d.Name, VariableValue = (int)sv });
                    }
                    else if (d.Init != null && Const(d.Init) == null)
                        Err(d.Line, "القيمة الأولى لـ «" + d.Name + "» لازم تكون رقم ثابت");
                    return;
                }

                // A declaration without an initialiser emits no block. One with an initialiser is
                // lowered as the assignment name = init at the declaration's line, so int a = 3;
                // yields the same blocks as a = 3;.
                if (d.Init == null)
                    return;
                LowerAssign(new AssignE(d.Line, "=", new NameE(d.Line, d.Name), d.Init), outList);
            }

            void LowerIf(IfS s, List<CodeBlock> outList)
            {
                // if (Serial.available() > 0) { … }   with no else
                if (IsAvailableCheck(s.Cond, out var port) && s.Else == null)
                {
                    var listen = s.Then.Where(t => t is not EmptyS).ToList();
                    // After empty statements are removed, the body must be exactly one statement
                    // that reads from the same port that was checked. Anything else, including a
                    // read from another port, is an error. An available() check that has an else
                    // takes the ordinary path below.
                    if (listen.Count == 1 && ReadsPort(listen[0], port))
                    {
                        outList.Add(new CodeBlock { BlockType = port == "Serial" ? CodeBlockType.ListenSerial : CodeBlockType.ListenBluetooth });
                        if (port == "Serial")
                            _serialUseLine = _serialUseLine == 0 ? s.Line : _serialUseLine;
                        return;
                    }
                    Err(s.Line, port + ".available() مش مدعومة في الشروط — استخدم الشرط على SERIAL (Serial.parseInt())");
                    return;
                }

                var main = new CodeBlock { BlockType = CodeBlockType.If };
                // If the condition cannot be filled, the whole if, including its else chain, is
                // dropped.
                if (!FillCondition(s.Cond, main, false)) return;
                main.Children.AddRange(LowerList(s.Then, s.Line));

                var rest = s.Else;
                // An else body that is exactly one if (empty statements ignored) becomes an
                // else-if branch of main, and the loop continues with that if's own else. So if
                // (a) … else if (b) … else if (c) … else … stays one If block with two
                // ElseIfBranches.
                while (rest != null)
                {
                    var stmts = rest.Where(t => t is not EmptyS).ToList();
                    if (stmts.Count == 1 && stmts[0] is IfS nested && !IsAvailableCheck(nested.Cond, out _))
                    {
                        var b = new CodeBlock { BlockType = CodeBlockType.If };
                        // A failing else-if condition returns before outList.Add, so the entire if
                        // is dropped, not just this branch.
                        if (!FillCondition(nested.Cond, b, false)) return;
                        b.Children.AddRange(LowerList(nested.Then, nested.Line));
                        main.ElseIfBranches.Add(b);
                        rest = nested.Else;
                        // An else that was written but is empty at the end of the chain is
                        // recorded in ElseAdded under main's Id.
                        if (nested.ElseWritten && (rest == null || rest.Count == 0))
                            _res.ElseAdded.Add(main.Id);
                        continue;
                    }
                    // Any other else body becomes plain ElseChildren. If it lowers to no blocks,
                    // main's Id is recorded in ElseAdded in the same way.
                    main.ElseChildren.AddRange(LowerList(rest, s.Line));
                    if (main.ElseChildren.Count == 0)
                        _res.ElseAdded.Add(main.Id);
                    break;
                }

                outList.Add(main);
            }

            /// <summary>Matches Serial/BT.available(), bare or compared (&gt; or !=) against 0.</summary>
            bool IsAvailableCheck(Expr cond, out string port)
            {
                port = "";
                var e = cond;
                // Example: Serial.available() > 0 and Serial.available() != 0 both reduce to the
                // bare call. A comparison with >= or with a non-zero right side is left as it is
                // and does not match.
                if (e is BinE b && (b.Op == ">" || b.Op == "!=") && Const(b.R) == 0)
                    e = b.L;
                // Ports other than Serial must be keys of _bts. port stays empty when nothing
                // matches.
                if (e is CallE c && c.Name == "available" && c.Target != null
                    && (c.Target == "Serial" || _bts.ContainsKey(c.Target)))
                {
                    port = c.Target;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Three shapes are accepted: a declaration initialised by port.read(), an assignment
            /// whose value is port.read(), and a bare port.read(); call. For the declaration shape,
            /// the result depends only on the read target matching the port.
            /// </summary>
            static bool ReadsPort(Stmt s, string port) =>
                s is DeclS d && d.Init is CallE c1 && c1.Name == "read" ? c1.Target == port
                : s is ExprS es && es.E is AssignE a0 && a0.Value is CallE c0 && c0.Name == "read" && c0.Target == port ? true
                : s is ExprS es1 && es1.E is CallE c2 && c2.Name == "read" && c2.Target == port;

            void LowerWhile(WhileS w, List<CodeBlock> outList)
            {
                // A condition that IsTrue accepts becomes a Forever block, with no condition to
                // fill.
                if (IsTrue(w.Cond))
                {
                    var forever = new CodeBlock { BlockType = CodeBlockType.Forever };
                    forever.Children.AddRange(LowerList(w.Body, w.Line));
                    outList.Add(forever);
                    return;
                }
                var wb = new CodeBlock { BlockType = CodeBlockType.While };
                if (!FillCondition(w.Cond, wb, false)) return;
                wb.Children.AddRange(LowerList(w.Body, w.Line));
                outList.Add(wb);
            }

            void LowerFor(ForS f, List<CodeBlock> outList)
            {
                // for (;;) becomes Forever, the same as while (true).
                if (f.Init == null && f.Cond == null && f.Step == null)
                {
                    var forever = new CodeBlock { BlockType = CodeBlockType.Forever };
                    forever.Children.AddRange(LowerList(f.Body, f.Line));
                    outList.Add(forever);
                    return;
                }

                // Only counting loops like `for (int i = a; i < limit; i++)` — the simulator's For
                // block is a counter with a constant or variable bound.
                string? v = null; long? start = null;
                // The counter comes from either int i = start or i = start. start must reduce
                // through Const to a constant; otherwise it stays null and the loop is rejected
                // below.
                switch (f.Init)
                {
                    case DeclS d when d.Init != null:
                        v = d.Name; start = Const(d.Init); break;
                    case ExprS { E: AssignE { Op: "=", Target: NameE n } a } when a.Value != null:
                        v = n.Name; start = Const(a.Value); break;
                }
                // The condition must have the same counter on its left and use <, <= or !=, and
                // the step must be one of the forms IsIncrement accepts.
                if (v == null || start == null || f.Cond is not BinE cond || cond.L is not NameE lv2
                    || lv2.Name != v || cond.Op is not ("<" or "<=" or "!=") || !IsIncrement(f.Step, v))
                {
                    Err(f.Line, "الحلقة for المدعومة شكلها: for (int i = 0; i < 10; i++)");
                    return;
                }

                var b = new CodeBlock { BlockType = CodeBlockType.For };
                if (Const(cond.R) is long limit)
                {
                    // Example: for (int i = 2; i <= 5; i++) gives 5 - 2 + 1 = 4. for (int i = 0; i
                    // != 10; i++) gives 10, because != is counted like <. for (int i = 5; i < 3;
                    // i++) gives -2, which is clamped to 0.
                    long cnt = limit - start.Value + (cond.Op == "<=" ? 1 : 0);
                    b.RepeatCount = (int)Math.Max(0, cnt);
                }
                else if (cond.R is NameE vn && _vars.Contains(vn.Name) && start.Value == 0
                    && cond.Op is "<" or "!=")
                {
                    // A variable bound is accepted only when it is a known variable, the counter
                    // starts at 0 and the operator is < or !=. The variable's name is then stored
                    // instead of a fixed RepeatCount.
                    b.UseVariableForValue = true;
                    b.ValueVariableName = vn.Name;
                }
                else
                {
                    Err(f.Line, "الحلقة for المدعومة شكلها: for (int i = 0; i < 10; i++)");
                    return;
                }

                // Mentions rejects the loop if any statement in the body assigns to the counter.
                // The callback it passes to Walk looks only for AssignE targets with the counter's
                // name.
                if (Mentions(f.Body, v))
                {
                    Err(f.Line, $"العدّاد «{v}» مش متاح جوّه الحلقة في المحاكي — لو محتاج رقم بيزيد، اعمل متغير منفصل (int x = 0;) وزوّده جوّه الحلقة بـ x++");
                    return;
                }
                // _loopVar is saved and restored around the body. A nested for then sets its own
                // counter, and the outer counter is back in force once the nested loop has been
                // lowered.
                var prev = _loopVar;
                _loopVar = v;
                b.Children.AddRange(LowerList(f.Body, f.Line));
                _loopVar = prev;
                outList.Add(b);
            }

            /// <summary>
            /// The accepted steps are i++, i += 1 and i = i + 1. i += 2, i = 1 + i, and increments
            /// of a different name all return false.
            /// </summary>
            static bool IsIncrement(Expr e, string v) => e is AssignE a && a.Op switch
            {
                "++" => a.Target is NameE t && t.Name == v,
                "+=" => a.Target is NameE t && a.Value is NumE n && n.V == 1 && t.Name == v,
                "=" => a.Target is NameE t && a.Value is BinE b && b.Op == "+" && b.L is NameE l
                       && b.R is NumE r && r.V == 1 && t.Name == v && l.Name == v,
                _ => false
            };

            /// <summary>
            /// body.Any stops at the first statement in which hit gets set.
            /// </summary>
            static bool Mentions(IEnumerable<Stmt> body, string name) => body.Any(s =>
            {
                string? hit = null;
                Walk(Arg(s), s, e =>
                {
                    if (e is AssignE { Target: NameE n } && n.Name == name) hit = name;
                    return false;
                });
                return hit != null;
            });

            // Statement-position expressions: a bare variable or arithmetic is not an action,
            // so it is rejected instead of being lowered.
            void LowerExprStmt(Expr e, List<CodeBlock> outList)
            {
                // Increments such as x++ are AssignE nodes, as IsIncrement shows, so they take the
                // LowerAssign path here.
                switch (e)
                {
                    case AssignE a: LowerAssign(a, outList); break;
                    case CallE c: LowerCall(c, outList); break;
                    default: Err(e.Line, "السطر ده مش بيعمل حاجة — كل سطر لازم يكون أمر أو تخزين قيمة"); break;
                }
            }
        }
    }
}
