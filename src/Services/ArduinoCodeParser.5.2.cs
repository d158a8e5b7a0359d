/*
 * Turns parsed Arduino statements (assignments and function or method calls) into flat lists of
 * `CodeBlock` entries, checking each against what the block model can express and reporting
 * anything else through `Err` or `Warn`. `LowerAssign` and `LowerCall` are the entry points. They
 * dispatch to per-device lowerers for pins, servos, Serial or Bluetooth, and the LCD, and those
 * share `SetValue`, `Pin`, `Source` and `Const` to resolve arguments. Lowering reads declaration
 * state (`_vars`, `_consts`, `_servos`, `_bts`, `_lcds`, `_userFuncs`) and records usage
 * (`_inputPins`, `_outputPins`, `_writes`, begun ports, first-use lines) for later passes. On an
 * error a lowerer adds nothing for that statement and returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CylaRex.Engine;
using CylaRex.Models;

namespace CylaRex.Services
{
    public static partial class ArduinoCodeParser
    {
        private sealed partial class Lowerer
        {
            /// <summary>
            /// Handles plain, compound and increment assignments to a named variable, emitting at
            /// most two blocks. A non-name target, or assigning to the current loop counter, is
            /// rejected before anything else is checked.
            /// </summary>
            private void LowerAssign(AssignE a, List<CodeBlock> outList)
            {
                if (a.Target is not NameE nm) { Err(a.Line, "التخزين لازم يكون في متغير باسمه"); return; }
                string name = nm.Name;
                if (name == _loopVar)
                    { Err(a.Line, $"العدّاد «{name}» مينفعش يتغيّر جوّه الحلقة"); return; }

                // خاص: قراءة السونار
                if (a.Op == "=" && a.Value is CallE cs && cs.Target == null
                    && cs.Name == "readUltrasonic")
                {
                    // `Ultrasonic` returns null after reporting its own error, so nothing more is
                    // added.
                    var b = Ultrasonic(cs);
                    if (b == null) return;
                    outList.Add(b);
                    // القراءة بتتخزّن أوتوماتيك في ultrasonicDistance —
                    // لو المتغير اسمه غير كده، خزّن فيه القراءة كمان.
                    if (name != "ultrasonicDistance")
                    {
                        // This special case runs before the general `CheckVarTarget`, so storing
                        // into `ultrasonicDistance` itself needs no declaration. Any other name
                        // must be a declared variable and gets a second block copying the reading
                        // in from the `ULTRASONIC` source.
                        if (!CheckVarTarget(name, a.Line)) return;
                        outList.Add(new CodeBlock
                        {
                            BlockType = CodeBlockType.SetVariable,
                            VariableName = name,
                            VariableFromPin = true,
                            VariableSourcePin = "ULTRASONIC",
                        });
                    }
                    return;
                }

                // From here every assignment target must be a declared variable rather than a
                // constant.
                if (!CheckVarTarget(name, a.Line)) return;

                // يقبل:
                //   x = رقم | x = حساس | x = متغير
                //   x += رقم | x -= رقم | x++ | x--
                // والباقي يقول بالعربي إيه المسموح.
                long? step = a.Op switch
                {
                    "++" => 1,
                    "--" => -1,
                    "+=" => a.Value != null ? Const(a.Value) : null,
                    "-=" => a.Value != null ? Const(a.Value) is { } k ? -k : null : null,
                    "="  => null, // بعدين
                    _    => null,
                };
                // Increments become a signed `ChangeVariable` step. For example, `x -= 3` gives
                // step -3, and `x++` gives +1. A compound operator whose right side does not fold
                // to a constant leaves `step` null and falls through to the arithmetic error
                // below.
                if (step.HasValue) { outList.Add(new CodeBlock { BlockType = CodeBlockType.ChangeVariable, VariableName = name, VariableValue = (int)step.Value }); return; }
                // Operators other than `=` that did not produce a step, such as `*=`, are
                // unsupported.
                if (a.Op != "=") { ArithErr(a); return; }

                // أ: x = x + n / x - n / n + x  → ChangeVariable اتوماتيك
                if (a.Value is BinE bin && bin.Op is "+" or "-")
                {
                    // `x = x - 4` folds to `ChangeVariable` -4, and `x = x + 4` to +4, but only
                    // when the other operand is a compile-time constant.
                    if (bin.L is NameE ln && ln.Name == name && Const(bin.R) is { } k) { outList.Add(new CodeBlock { BlockType = CodeBlockType.ChangeVariable, VariableName = name, VariableValue = (int)(bin.Op == "+" ? k : -k) }); return; }
                    // Only addition is commutative, so `5 + x` maps to +5 while `5 - x` is left to
                    // the arithmetic error.
                    if (bin.Op == "+" && bin.R is NameE rn && rn.Name == name && Const(bin.L) is { } k2) { outList.Add(new CodeBlock { BlockType = CodeBlockType.ChangeVariable, VariableName = name, VariableValue = (int)k2 }); return; }
                }

                // بنحاول ندي Block واحد لو الجانب اليمين:
                //   ثابت، متغير تاني، أو حساس واحد

                // 1) ثابت: x = 5
                if (Const(a.Value) is { } lit) { outList.Add(new CodeBlock { BlockType = CodeBlockType.SetVariable, VariableName = name, VariableValue = (int)lit }); return; }

                // 2) متغير تاني أو حساس: x = y، أو x = حساس
                if (Source(a.Value, allowVar: true) is { } pin) { outList.Add(new CodeBlock { BlockType = CodeBlockType.SetVariable, VariableName = name, VariableFromPin = true, VariableSourcePin = pin }); return; }

                // قراءة حساس اترفضت فوق — ناديها تاني عشان الخطأ بتاعها يطلع
                if (a.Value is CallE call && call.Target == null && (call.Name == "digitalRead" || call.Name == "analogRead"))
                {
                    Source(a.Value); // surface the error
                    return;
                }
                // الطرف الأيمن حساب من غير صيغة x + n → لسه مش مدعوم
                ArithErr(a);
            }

            /// <summary>
            /// Returns true only for names in `_vars`. A name that is in `_consts` and not in
            /// `_vars` gets the constant error, and any other unknown name gets the
            /// undeclared-variable error with a declaration hint.
            /// </summary>
            private bool CheckVarTarget(string name, int line)
            {
                if (_consts.ContainsKey(name) && !_vars.Contains(name))
                    { Err(line, $"«{name}» ثابت ومينفعش يتغيّر"); return false; }
                if (!_vars.Contains(name))
                { Err(line, $"المتغير «{name}» مش متعرّف — عرّفه الأول:  int {name} = 0;"); return false; }
                return true;
            }

            /// <summary>
            /// Shared error listing the assignment forms that `LowerAssign` accepts.
            /// </summary>
            private void ArithErr(AssignE a) => Err(a.Line, "الحساب ده لسه مش مدعوم — المسموح: x = رقم ، x = قراءة حساس أو متغير ، x += رقم ، x -= رقم ، x++ ، x--");

            /// <summary>
            /// Free calls (no target) dispatch by function name; method calls dispatch by the
            /// object they are called on.
            /// </summary>
            private void LowerCall(CallE c, List<CodeBlock> outList)
            {
                if (c.Target == null)
                {
                    switch (c.Name)
                    {
                        case "pinMode": LowerPinMode(c, outList); return;
                        case "digitalWrite": LowerDigitalWrite(c, outList); return;
                        case "analogWrite": LowerAnalogWrite(c, outList); return;
                        case "delay":
                            // `delay` takes exactly one argument, either a constant or a declared
                            // variable.
                            if (!Args(c, 1)) return;
                            var d = new CodeBlock { BlockType = CodeBlockType.Delay };
                            if (!SetValue(c.Args[0], d, v => d.DelayMs = v, "delay")) return;
                            // القيمة لو ثابتة لازم تبقى ≥ 0
                            if (!d.UseVariableForValue && d.DelayMs < 0) { Err(c.Line, "delay مينفعش يكون بالسالب"); return; }
                            outList.Add(d);
                            return;
                        // A bare `readUltrasonic` still emits the read block, so the distance
                        // lands in `ultrasonicDistance`.
                        case "readUltrasonic":
                        {
                            // نداء لوحده: بيقرا بس مش بيخزن في متغير. لو عايز
                            // تخزنه، اكتب `x = readUltrasonic(trig, echo);` بدل كده.
                            var b = Ultrasonic(c);
                            if (b != null) outList.Add(b);
                            return;
                        }
                        // Accepted and dropped: it produces no block.
                        case "readGamepad":
                            // مفيش block — النداء بيتقبل وخلاص
                            return;
                        case "setupLineSensors":
                            // مفيش block — النداء بيتقبل وخلاص
                            return;
                        // Names that are not built-ins are tried in order as a declared user
                        // function, then `setup` or `loop`, then the `KnownButUnsupported` table
                        // for a tailored message, then a generic case-sensitive unknown-name
                        // error.
                        default:
                            // دالة كتبها المستخدم — ناديها بالاسم
                            if (_userFuncs.Contains(c.Name))
                            {
                                // User functions are called without parameters, so any argument is
                                // an error.
                                if (c.Args.Count > 0)
                                    { Err(c.Line, $"الدالة «{c.Name}» مالهاش مدخلات — اكتبها {c.Name}();"); return; }
                                outList.Add(new CodeBlock { BlockType = CodeBlockType.CallFunction, FunctionName = c.Name });
                                return;
                            }
                            // setup و loop الأردوينو بيشغّلهم لوحده — متتناداش.
                            if (c.Name is "setup" or "loop")
                            { Err(c.Line, $"‏{c.Name}() الأردوينو بيشغّلها لوحده — متناديهاش"); return; }
                            Err(c.Line, KnownButUnsupported.TryGetValue(c.Name, out var km)
                                ? km
                                : $"الدالة «{c.Name}» مش معروفة — اتأكد من الاسم (الحروف الكبيرة والصغيرة بتفرق)");
                            return;
                    }
                }

                // `Serial` is matched by name before the declared Bluetooth ports, servos and
                // LCDs. `t!` is safe here because the null-target case returned above.
                switch (c.Target)
                {
                    case "Serial": LowerSerial(c, outList, isBt: false); return;
                    case var t when _bts.ContainsKey(t!): LowerSerial(c, outList, isBt: true); return;
                    case var t when _servos.ContainsKey(t!): LowerServo(c, outList); return;
                    case var t when _lcds.Contains(t!): LowerLcd(c, outList); return;
                    default:
                        Err(c.Line, $"«{c.Target}» مش متعرّف — عرّفه فوق خالص، زي:  Servo {c.Target};  أو  LiquidCrystal_I2C {c.Target}(0x27, 16, 2);");
                        return;
                }
            }

            /// <summary>
            /// Checks the exact argument count, and on mismatch reports an error that names
            /// `Target.Name` and picks the singular or plural word when `n` is 1.
            /// </summary>
            private bool Args(CallE c, int n)
            {
                if (c.Args.Count == n) return true;
                Err(c.Line, $"‏{(c.Target != null ? c.Target + "." : "")}{c.Name} محتاجة {Ar(n)} {(n == 1 ? "مدخل" : "مدخلات")}");
                return false;
            }

            /// <summary>
            /// `OUTPUT` is only recorded in `_outputPins`, while input modes are recorded in
            /// `_inputPins` (a later call overwrites the earlier mode). A non-name mode argument
            /// becomes "" and hits the error case.
            /// </summary>
            private void LowerPinMode(CallE c, List<CodeBlock> outList)
            {
                if (!Args(c, 2)) return;
                if (Pin(c.Args[0]) is not string pin) return;

                // OUTPUT بيتسجّل بس. INPUT و INPUT_PULLUP بيتسجّلوا وبينزلوا block.
                string? which = (c.Args[1] as NameE)?.Name ?? "";
                switch (which)
                {
                    case "OUTPUT":
                        _outputPins.Add(pin);
                        break;
                    case "INPUT" or "INPUT_PULLUP":
                    {
                        var mode = which == "INPUT" ? PinMode.Input : PinMode.InputPullup;
                        // Recording happens even when no block is emitted below, so later reads of
                        // this pin see its mode.
                        _inputPins[pin] = mode;  // سجّلها قبل ما أي أمر يقراها

                        // في setup(): INPUT العادي، أو دبوس زره على الأرض، مش محتاج block.
                        if (_inSetup)
                        {
                            if (mode == PinMode.Input) return;
                            // A null `_buttonOnGround` counts as false, so the pull-up block is
                            // kept. Outside `setup` both input modes always emit a block.
                            if (_buttonOnGround?.Invoke(pin) ?? false) return;
                        }

                        outList.Add(new CodeBlock { BlockType = CodeBlockType.PinMode, SelectedPin = pin, InputMode = mode });
                        break;
                    }
                    default: Err(c.Line, "‏pinMode محتاجة OUTPUT أو INPUT أو INPUT_PULLUP"); return;
                }
            }

            private void LowerDigitalWrite(CallE c, List<CodeBlock> outList)
            {
                if (!Args(c, 2)) return;
                if (Pin(c.Args[0]) is not string pin) return;
                // Every write with a resolvable pin is logged with its line, including ones
                // rejected just below.
                _writes.Add((pin, c.Line));

                if (Const(c.Args[1]) is long v)
                {
                    // Only constants folding to 0 or 1 (HIGH, LOW, true, false) are accepted; for
                    // example `digitalWrite(13, 2)` is an error.
                    if (v is not (0 or 1)) { Err(c.Line, "‏digitalWrite محتاجة HIGH أو LOW"); return; }
                    outList.Add(new CodeBlock { BlockType = CodeBlockType.DigitalWrite, SelectedPin = pin, SelectedState = v == 1 ? PinState.High : PinState.Low });
                }
                else
                {
                    // digitalWrite(pin, x) — بنعمل If block بسيط.
                    // الشكل:  If (x) { digitalWrite(pin, HIGH); } else { digitalWrite(pin, LOW); }
                    var cond = new CodeBlock { BlockType = CodeBlockType.If };
                    // A non-constant value becomes an If on that value, with a HIGH write in the
                    // branch and a LOW write in the else branch.
                    if (!FillCondition(c.Args[1], cond, true))
                        { Err(c.Line, "‏digitalWrite محتاجة HIGH أو LOW أو متغير"); return; }
                    cond.Children.Add(new CodeBlock { BlockType = CodeBlockType.DigitalWrite, SelectedPin = pin, SelectedState = PinState.High });
                    cond.ElseChildren.Add(new CodeBlock { BlockType = CodeBlockType.DigitalWrite, SelectedPin = pin, SelectedState = PinState.Low });
                    outList.Add(cond);
                }
            }

            private void LowerAnalogWrite(CallE c, List<CodeBlock> outList)
            {
                if (!Args(c, 2)) return;
                if (Pin(c.Args[0]) is not string pin) return;

                // Only the exact shape `map(analogRead(pin), a, b, c, d)` with four constant
                // bounds is supported. `analogWrite(9, map(analogRead(A0), 0, 1023, 0, 255))`
                // gives a `MapValue` block from A0 to D9 with range 0..1023 mapped to 0..255.
                if (c.Args[1] is CallE m && m.Target == null && m.Name == "map")
                {
                    if (m.Args.Count != 5 || m.Args[0] is not CallE { Name: "analogRead" } ar || ar.Args.Count != 1)
                        { Err(c.Line, "الشكل المدعوم:  analogWrite(9, map(analogRead(A0), 0, 1023, 0, 255));"); return; }
                    if (Pin(ar.Args[0], allowLocalA: true) is not string src) return;
                    var nums = m.Args.Skip(1).Select(Const).ToList();
                    if (nums.Any(n => n == null)) { Err(c.Line, "أرقام map لازم تكون ثابتة"); return; }
                    // The resolved source must be an A-prefixed pin; a digital pin is rejected
                    // even if `Pin` accepted it.
                    if (!src.StartsWith('A')) { Err(c.Line, $"‏analogRead بتشتغل على أطراف {AnalogRange} بس — مش {src}"); return; }
                    outList.Add(new CodeBlock
                    {
                        BlockType = CodeBlockType.MapValue,
                        MapSourcePin = src, MapTargetPin = pin,
                        MapFromLow = (int)nums[0]!, MapFromHigh = (int)nums[1]!,
                        MapToLow = (int)nums[2]!,   MapToHigh = (int)nums[3]!,
                    });
                    return;
                }

                // غير map: قيمة ثابتة أو متغير
                var b = new CodeBlock { BlockType = CodeBlockType.AnalogWrite, SelectedPin = pin };
                // Non-PWM pins only get a warning; the block is still added.
                if (!SetValue(c.Args[1], b, v => b.PwmValue = v, "analogWrite")) return;
                if (!IsPwmPin(pin))
                    Warn(c.Line, $"الطرف {pin} مش PWM — على الأردوينو أونو analogWrite بتشتغل بجد على 3 و5 و6 و9 و10 و11 بس، والباقي يا مطفي يا منوّر");
                outList.Add(b);
            }

            /// <summary>
            /// Only the six PWM pin strings of the Uno match, so every A-prefixed pin returns
            /// false.
            /// </summary>
            private static bool IsPwmPin(string pin) =>
                pin is "D3" or "D5" or "D6" or "D9" or "D10" or "D11";

            /// <summary>
            /// `attach` emits no block. `write` needs the servo's entry in `_servos` to hold a pin
            /// string, and a null entry is reported as not attached.
            /// </summary>
            private void LowerServo(CallE c, List<CodeBlock> outList)
            {
                switch (c.Name)
                {
                    case "attach": return;
                    case "write":
                        if (!Args(c, 1)) return;
                        if (_servos[c.Target!] is not string pin)
                            { Err(c.Line, $"السيرفو «{c.Target}» مش متوصّل — اكتب في setup:  {c.Target}.attach(9);"); return; }
                        var b = new CodeBlock { BlockType = CodeBlockType.ServoWrite, ServoPin = pin };
                        if (!SetValue(c.Args[0], b, v => b.ServoAngle = v, "write")) return;
                        // Range 0..180 is enforced only for constant angles; a variable angle is
                        // not checked here.
                        if (!b.UseVariableForValue && (b.ServoAngle < 0 || b.ServoAngle > 180))
                            { Err(c.Line, "زاوية السيرفو من ٠ لـ ١٨٠"); return; }
                        outList.Add(b);
                        return;
                }
                Err(c.Line, $"‏{c.Target}.{c.Name} مش مدعومة — المتاح attach و write");
            }

            /// <summary>
            /// Shared by hardware `Serial` and declared Bluetooth ports; `isBt` selects the block
            /// types and the state that is updated.
            /// </summary>
            private void LowerSerial(CallE c, List<CodeBlock> outList, bool isBt)
            {
                switch (c.Name)
                {
                    case "begin":
                        if (!Args(c, 1)) return;
                        if (Const(c.Args[0]) is not long baud) { Err(c.Line, "سرعة begin لازم تكون رقم زي 9600"); return; }
                        if (isBt)
                        {
                            // The Bluetooth RX/TX pins come from the port's declaration in `_bts`
                            // and are copied into the begin block.
                            _btBegun.Add(c.Target!);
                            var (rx, tx) = _bts[c.Target!];
                            outList.Add(new CodeBlock { BlockType = CodeBlockType.BluetoothBegin, BtBaud = (int)baud, BtRxPin = rx, BtTxPin = tx });  // strings مش enums
                        }
                        else
                        {
                            _serialBegun = true;
                            outList.Add(new CodeBlock { BlockType = CodeBlockType.SerialBegin, SerialBaud = (int)baud });
                        }
                        return;

                    case "print" or "println":
                        // Keeps only the first hardware Serial print line; 0 means not yet seen.
                        // Bluetooth prints do not set it.
                        if (!isBt && _serialUseLine == 0) _serialUseLine = c.Line;
                        // `bt` is true for `println`, not for Bluetooth.
                        var bt = c.Name == "println";
                        var blk = new CodeBlock
                        {
                            BlockType = isBt
                                ? (bt ? CodeBlockType.BluetoothPrintln : CodeBlockType.BluetoothPrint)
                                : (bt ? CodeBlockType.SerialPrintln : CodeBlockType.SerialPrint)
                        };
                        // An empty `println()` prints an empty message, while an empty `print()`
                        // is an error.
                        if (c.Args.Count == 0)
                        {
                            if (!bt) { Err(c.Line, "‏print محتاجة حاجة تطبعها"); return; }
                            blk.SerialMessage = "";
                        }
                        else if (c.Args.Count > 1)
                            { Err(c.Line, $"‏{c.Name} بتاخد حاجة واحدة بس — اطبع كل حاجة في سطر لوحدها"); return; }
                        else if (c.Args[0] is StrE s) blk.SerialMessage = s.V;
                        else if (Const(c.Args[0]) is long lv) blk.SerialMessage = lv.ToString(CultureInfo.InvariantCulture);
                        else if (Source(c.Args[0]) is string p) { blk.SerialPrintPin = true; blk.SerialPin = p; }
                        else return;
                        outList.Add(blk);
                        return;

                    case "read":
                        // `read` takes no arguments.
                        if (!Args(c, 0)) return;
                        outList.Add(new CodeBlock { BlockType = isBt ? CodeBlockType.BluetoothRead : CodeBlockType.SerialRead });
                        return;
                }
                Err(c.Line, $"‏{c.Target}.{c.Name} مش مدعومة — المتاح begin و print و println و read");
            }

            /// <summary>
            /// `init` and `begin` need no block. `backlight` needs one only outside `setup`, while
            /// `noBacklight` always emits one.
            /// </summary>
            private void LowerLcd(CallE c, List<CodeBlock> outList)
            {
                switch (c.Name)
                {
                    case "init" or "begin": return;
                    case "backlight":
                        // في setup() مفيش لازمة للـ block
                        if (_inSetup) return;
                        outList.Add(new CodeBlock { BlockType = CodeBlockType.LcdBacklight, LcdBacklightOn = true }); return;
                    case "noBacklight":
                        outList.Add(new CodeBlock { BlockType = CodeBlockType.LcdBacklight, LcdBacklightOn = false }); return;
                    case "clear":
                        outList.Add(new CodeBlock { BlockType = CodeBlockType.LcdClear }); return;
                    case "setCursor":
                        if (!Args(c, 2)) return;
                        if (Const(c.Args[0]) is not long col || Const(c.Args[1]) is not long row)
                            { Err(c.Line, "‏setCursor محتاجة رقمين ثابتين (العمود، الصف)"); return; }
                        outList.Add(new CodeBlock { BlockType = CodeBlockType.LcdSetCursor, LcdCol = (int)col, LcdRow = (int)row });
                        return;
                    // Printing is lowered only as a `setCursor` plus `print` pair through
                    // `LcdPrint`, so a `print` that reaches here is reported.
                    case "print":
                        // print لازم ييجي بعد setCursor مباشرة — غير كده بنطلع رسالة واضحة.
                        Err(c.Line, $"اكتب {c.Target}.setCursor(عمود, صف); في السطر اللي قبل {c.Target}.print مباشرة");
                        return;
                }
                Err(c.Line, $"‏{c.Target}.{c.Name} مش مدعومة — المتاح setCursor و print و clear و backlight و noBacklight");
            }

            /// <summary>
            /// Builds one `LcdPrint` block from a `setCursor` and `print` pair, taking the position
            /// from constant cursor arguments. It returns null after reporting any error.
            /// </summary>
            private CodeBlock? LcdPrint(CallE print, CallE setCursor)
            {
                // الشكل المعروف:  lcd.setCursor(0, 0); lcd.print("...");
                if (setCursor.Args.Count != 2 || print.Args.Count != 1)
                    { Err(print.Line, $"الشكل:  lcd.setCursor(0, 0);  lcd.print(\"Hello\");"); return null; }
                if (Const(setCursor.Args[0]) is not long col || Const(setCursor.Args[1]) is not long row)
                    { Err(setCursor.Line, "‏setCursor محتاجة رقمين ثابتين (العمود، الصف)"); return null; }

                // نص ثابت، أو متغير، أو رقم ثابت.
                var blk = new CodeBlock { BlockType = CodeBlockType.LcdPrint, LcdCol = (int)col, LcdRow = (int)row };
                // String literals are tried first, then declared variables, then constants. A name
                // in both `_vars` and `_consts` therefore prints as a variable, and `lcd.print(5)`
                // stores the text "5".
                if (print.Args[0] is StrE s) blk.LcdText = s.V;
                else if (print.Args[0] is NameE nm && _vars.Contains(nm.Name))
                    { blk.LcdPrintVar = true; blk.LcdVarName = nm.Name; }
                else if (Const(print.Args[0]) is { } lv)
                    blk.LcdText = lv.ToString(CultureInfo.InvariantCulture);
                else { Err(print.Line, "الشاشة بتطبع نص بين \" \" أو متغير — خزّن القراءة في متغير الأول"); return null; }

                return blk;
            }

            // readUltrasonic(trig, echo) → block واحد بيقرا المسافة وبيخزنها في ultrasonicDistance.
            private CodeBlock? Ultrasonic(CallE c)
            {
                // The first use line is recorded before the argument check, so even a malformed
                // call counts as a use.
                if (_ultrasonicUseLine == 0) _ultrasonicUseLine = c.Line;
                if (c.Args.Count != 2)
                    { Err(c.Line, $"الشكل:  readUltrasonic(trig, echo)"); return null; }
                var trig = Pin(c.Args[0]);
                // Both pins are resolved before the null check, so each `Pin` call runs even if
                // the first one fails.
                var echo = Pin(c.Args[1]);
                if (trig == null || echo == null) return null;
                // نخزن في ultrasonicDistance (مش variable user-defined)
                return new CodeBlock
                {
                    BlockType     = CodeBlockType.UltrasonicRead,
                    UltrasonicTrigPin = trig,
                    UltrasonicEchoPin = echo,
                };
            }

            // القيمة تقبل: ثابت أو متغير
            private bool SetValue(Expr e, CodeBlock b, Action<int> set, string fn)
            {
                // Returns true after either calling `set` with a constant or marking the block as
                // reading a declared variable. The checks run in order: constant, declared
                // variable, loop counter, undeclared name, then any other expression.
                if (Const(e) is { } n) { set((int)n); return true; }
                if (e is NameE v && _vars.Contains(v.Name))
                {
                    b.UseVariableForValue = true;
                    b.ValueVariableName = v.Name;
                    return true;
                }
                if (e is NameE lv && lv.Name == _loopVar)
                    { Err(e.Line, $"العدّاد «{lv.Name}» مش متاح جوّه الحلقة في المحاكي"); return false; }
                if (e is NameE u && !_consts.ContainsKey(u.Name))
                    { Err(e.Line, $"«{u.Name}» مش متعرّف — لو متغير عرّفه:  int {u.Name} = 0;"); return false; }
                Err(e.Line, $"\u200F{fn} بتاخد رقم أو متغير — الحساب جوّه القوس لسه مش مدعوم، احسبه في متغير الأول");
                return false;
            }

            /// <summary>
            /// Folds an expression to a compile-time value, or null when it is not constant.
            /// `LED_BUILTIN` is 13 and `A0`..`A7` map to 14..21 (so `A3` is 17); a character below
            /// '0' wraps to a large char and is rejected. Named constants count only when not also
            /// declared as variables. `-` and `Fold` propagate null, and `!` turns 0 into 1 and any
            /// other value into 0.
            /// </summary>
            private long? Const(Expr e) => e switch
            {
                NumE(var v) => v,
                NameE { Name: "HIGH" or "true"  } => 1,
                NameE { Name: "LOW"  or "false" } => 0,
                NameE { Name: "LED_BUILTIN" } => 13,
                NameE a when a.Name.Length == 2
                    && a.Name[0] == 'A' && (char)(a.Name[1] - '0') is >= (char)0 and <= (char)7
                       => 14 + (a.Name[1] - '0'),
                NameE n when _consts.TryGetValue(n.Name, out var v) && !_vars.Contains(n.Name) => v,
                // #define: بنفكّه مرة واحدة بس عشان ميلفّش على نفسه
                NameE d when _prog.Defines.TryGetValue(d.Name, out var body)
                    && !_consts.ContainsKey(d.Name) && _expanding.Add(d.Name)
                       => ExpandDefine(d.Name, body),
                UnE { Op: "-", E: var x } => -Const(x),
                UnE { Op: "!", E: var x } => Const(x) is { } v ? (v == 0 ? 1 : 0) : null,
                BinE b => Fold(b.Op, Const(b.L), Const(b.R)),
                _ => null,
            };

            /// <summary>
            /// Folds a `#define` body while its name sits in `_expanding`. The `finally` removes
            /// the name even if folding throws, so later uses can expand it again, while a
            /// self-referencing define folds to null.
            /// </summary>
            private long? ExpandDefine(string name, Expr body)
            {
                try { return Const(body); }
                finally { _expanding.Remove(name); }
            }
        }
    }

}
