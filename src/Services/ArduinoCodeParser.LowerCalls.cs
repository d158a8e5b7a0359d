/*
 * Lowers each parsed call expression into simulator CodeBlock entries appended to the caller's
 * output list, reporting problems through Err (stop the call) or Warn (keep the block). LowerCall
 * is the single entry point: it dispatches free calls by name and method calls by their receiver,
 * looked up in the registries _bts, _servos and _lcds. The per-area helpers share the Lowerer's
 * state, which they read and update as they go: _outputPins, _inputPins, _writes, _btBegun,
 * _serialBegun and the first-use line numbers. Arguments are resolved through Const, Pin, Source
 * and SetValue, and a failed resolution always ends the call without adding a block.
 */
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Services;

public static partial class ArduinoCodeParser
{
    private sealed partial class Lowerer
    {
        /// <summary>
        /// A call either appends zero or more blocks or reports an error and returns. Several cases
        /// return without adding anything, such as webLoop, matrixStart, readGamepad and
        /// setupLineSensors, so the call is accepted but has no effect in the simulator.
        /// </summary>
        private void LowerCall(CallE c, List<CodeBlock> outList)
        {
            // A null Target means a free function call, which is matched by name. Method calls on
            // an object fall through to the receiver lookup after the switch.
            if (c.Target == null)
            {
                switch (c.Name)
                {
                    case "pinMode":
                        LowerPinMode(c, outList);
                        return;

                    case "digitalWrite":
                        LowerDigitalWrite(c, outList);
                        return;

                    case "analogWrite":
                        LowerAnalogWrite(c, outList);
                        return;

                    case "wifiStart":
                        // ("الاسم", "الباسورد") — بيشتغل على ESP32 بس
                        if (c.Args.Count != 2 || c.Args[0] is not StrE ns || c.Args[1] is not StrE ps) { Err(c.Line, "الشكل:  wifiStart(\"ArdSim\", \"12345678\");"); return; }
                        // This is only a warning. The WifiStart block is still added when _esp is
                        // false.
                        if (!_esp)
                            Warn(c.Line, "الواي فاي في لوحة ESP32 بس — بدّل لوحة الدايرة لـ ESP32");
                        // An empty password skips the warning, and lengths 1 to 7 warn. For
                        // example, "1234" (length 4) warns, while "12345678" (length 8) does not.
                        int pl = ps.V.Length;
                        if (pl > 0 && pl < 8)
                            Warn(c.Line, "باسورد الواي فاي لازم ٨ حروف على الأقل — الأقصر ده هيخلّي الشبكة مفتوحة من غير باسورد");
                        outList.Add(new CodeBlock { BlockType = CodeBlockType.WifiStart, WifiName = ns.V, WifiPassword = ps.V });
                        return;

                    // The three names share one validation. WebKind is chosen by name: webButton
                    // gives Button, webSlider gives Slider, and the remaining name here,
                    // webSwitch, gives Switch.
                    case "webButton":
                    case "webSwitch":
                    case "webSlider":
                        // ("الاسم") — زرار/سويتش/سلايدر في صفحة الموقع
                        if (c.Args.Count != 1 || c.Args[0] is not StrE wn)
                        {
                            Err(c.Line, "الشكل:  " + c.Name + "(\"الاسم\");");
                            return;
                        }
                        outList.Add(new CodeBlock
                        {
                            BlockType = CodeBlockType.WebControl,
                            WebName = wn.V,
                            WebKind = c.Name == "webButton"
                                ? WebControlKind.Button
                                : c.Name == "webSlider"
                                    ? WebControlKind.Slider
                                    : WebControlKind.Switch,
                        });
                        return;

                    case "webShow":
                        // ("الاسم", المصدر) — تعرض القيمة لحظيّاً في الموقع
                        if (c.Args.Count != 2 || c.Args[0] is not StrE wsn)
                        {
                            Err(c.Line, "الشكل:  webShow(\"الحرارة\", analogRead(A6));");
                            return;
                        }
                        {
                            // Source resolves the live value to show. A null result ends the call
                            // with no block, and the inner braces only scope v.
                            string? v = Source(c.Args[1], false);
                            if (v == null) return;
                            outList.Add(new CodeBlock { BlockType = CodeBlockType.WebShow, WebName = wsn.V, WebSource = v });
                        }
                        return;

                    case "webLoop":
                        // تكرار صفحة الموقع — المحاكي بيحدّثها على طول، فلا حاجة له
                        return;

                    // The check needs exactly eight arguments that each resolve through Const to
                    // 0..255. A non-constant row yields null, which fails the range pattern, so it
                    // is rejected the same way as 256 or -1.
                    case "matrixDraw":
                        // matrixDraw(ص0, ص1, ص2, ص3, ص4, ص5, ص6, ص7) — كل صف ٨ بت
                        if (c.Args.Count != 8 || c.Args.Any(a => Const(a) is not (>= 0 and <= 255)))
                        {
                            Err(c.Line, "\u200FmatrixDraw محتاجة ٨ صفوف، كل صف رقم زي 0b01100110");
                            return;
                        }
                        {
                            // The null-forgiving Value and the byte cast hold because the check
                            // above proved every row is a constant in 0..255. RowsHex then turns
                            // the eight bytes into the MatrixRows text.
                            byte[] rows = c.Args.Select(a => (byte)Const(a)!.Value).ToArray();
                            outList.Add(new CodeBlock
                            {
                                BlockType = CodeBlockType.MatrixDraw,
                                MatrixRows = Models.Components.LedMatrix.RowsHex(rows),
                            });
                        }
                        return;

                    // x and y must be constants in 0..7, and the third argument must resolve to
                    // exactly 0 or 1. Any non-constant argument fails the pattern.
                    case "matrixDot":
                        // matrixDot(x, y, true) — نقطة
                        if (c.Args.Count != 3 ||
                            Const(c.Args[0]) is not (>= 0 and <= 7) ||
                            Const(c.Args[1]) is not (>= 0 and <= 7) ||
                            Const(c.Args[2]) is not (0 or 1))
                        {
                            Err(c.Line, "الشكل:  matrixDot(x, y, true);  — x و y من 0 لـ 7");
                            return;
                        }
                        // A third argument of 1 lights the dot (High) and 0 clears it (Low).
                        outList.Add(new CodeBlock
                        {
                            BlockType = CodeBlockType.MatrixDot,
                            MatrixX = (int)Const(c.Args[0])!.Value,
                            MatrixY = (int)Const(c.Args[1])!.Value,
                            SelectedState = Const(c.Args[2])!.Value == 1
                                ? PinState.High
                                : PinState.Low,
                        });
                        return;

                    // The speed must be a Const value. Otherwise only the shape is checked before
                    // it is cast to int for MatrixSpeed.
                    case "matrixText":
                        // matrixText("HELLO", 100) — نص، سرعة
                        if (c.Args.Count != 2 || c.Args[0] is not StrE mts || Const(c.Args[1]) is not long mtd)
                        { Err(c.Line, "الشكل:  matrixText(\"HELLO\", 100);"); return; }
                        outList.Add(new CodeBlock
                        {
                            BlockType = CodeBlockType.MatrixText,
                            MatrixText = mts.V,
                            MatrixSpeed = (int)mtd,
                        });
                        return;

                    case "matrixStart":
                        return;

                    case "matrixClear":
                        outList.Add(new CodeBlock { BlockType = CodeBlockType.MatrixClear });
                        return;

                    // Brightness must be a constant in 0..15. A variable fails because Const
                    // returns null.
                    case "matrixBrightness":
                        if (c.Args.Count != 1 || Const(c.Args[0]) is not (>= 0 and <= 15))
                        { Err(c.Line, "سطوع المصفوفة من 0 لـ 15"); return; }
                        outList.Add(new CodeBlock
                        {
                            BlockType = CodeBlockType.MatrixBrightness,
                            MatrixBrightness = (int)Const(c.Args[0])!.Value,
                        });
                        return;

                    // delay and webDelay both produce the same Delay block. SetValue either stores
                    // a constant into DelayMs or marks the block as reading a variable.
                    case "delay":
                    case "webDelay":
                        if (!Args(c, 1)) return;
                        {
                            var b = new CodeBlock { BlockType = CodeBlockType.Delay };
                            if (!SetValue(c.Args[0], b, v => b.DelayMs = v, "delay")) return;
                            // The negative check applies only to constants, since a variable's
                            // value is unknown here. So delay(-5) is an error but delay(t) passes.
                            if (!b.UseVariableForValue && b.DelayMs < 0)
                            { Err(c.Line, "delay مينفعش يكون بالسالب"); return; }
                            outList.Add(b);
                        }
                        return;

                    case "readGamepad":
                        return;

                    // Every Bluetooth object already declared in _bts is marked as begun. The
                    // single BluetoothBegin block carries a 9600 baud and no RX/TX pins.
                    case "startBluetooth":
                        _btBegun.UnionWith(_bts.Keys);
                        outList.Add(new CodeBlock
                        {
                            BlockType = CodeBlockType.BluetoothBegin,
                            BtBaud = 9600,
                        });
                        return;

                    case "setupLineSensors":
                        // سينسورات الخط بتتقري بـ analogRead عادي من غير تجهيز
                        return;

                    case "readUltrasonic":
                        {
                            // Ultrasonic returns null after reporting its own error, so nothing is
                            // added in that case.
                            CodeBlock? u = Ultrasonic(c);
                            if (u != null) outList.Add(u);
                            return;
                        }

                    default:
                        // User functions are called with no arguments only. A call with arguments
                        // is an error rather than silently dropping them.
                        if (_userFuncs.Contains(c.Name))
                        {
                            if (c.Args.Count > 0)
                            { Err(c.Line, $"الدالة «{c.Name}» مالهاش مدخلات — اكتبها {c.Name}();"); return; }
                            outList.Add(new CodeBlock
                            { BlockType = CodeBlockType.CallFunction, FunctionName = c.Name });
                            return;
                        }
                        // Explicit calls to setup or loop are rejected because the runner already
                        // invokes them.
                        if (c.Name is "setup" or "loop")
                        { Err(c.Line, $"\u200F{c.Name}() الأردوينو بيشغّلها لوحده — متناديهاش"); return; }
                        // Names listed in KnownButUnsupported get their own tailored message. Any
                        // other name gets the generic unknown-function message, which points out
                        // that letter case matters.
                        Err(c.Line, KnownButUnsupported.TryGetValue(c.Name, out string? fix)
                            ? fix
                            : $"الدالة «{c.Name}» مش معروفة — اتأكد من الاسم (الحروف الكبيرة والصغيرة بتفرق)");
                        return;
                }
            }

            // The receiver is checked against Serial, then Bluetooth objects, servos and LCDs, in
            // that order, and the first match handles the call. A receiver found in none of them
            // is reported as undeclared, with example declarations.
            string t = c.Target;
            if (t == "Serial") { LowerSerial(c, outList, false); return; }
            if (_bts.ContainsKey(t)) { LowerSerial(c, outList, true); return; }
            if (_servos.ContainsKey(t)) { LowerServo(c, outList); return; }
            if (_lcds.Contains(t)) { LowerLcd(c, outList); return; }

            Err(c.Line, $"«{t}» مش متعرّف — عرّفه فوق خالص، زي:  Servo {t};  أو  LiquidCrystal_I2C {t}(0x27, 16, 2);");
        }

        /// <summary>
        /// Returns true only when the argument count is exactly n. Otherwise it reports the call as
        /// Target.Name (or just Name) with the count from Ar(n), using the singular noun when n is
        /// 1. Callers return as soon as it gives false.
        /// </summary>
        private bool Args(CallE c, int n)
        {
            if (c.Args.Count == n) return true;
            int l = c.Line;
            Err(l, $"\u200F{(c.Target != null ? c.Target + "." : "")}{c.Name} محتاجة {Ar(n)} "
                + $"{(n == 1 ? "مدخل" : "مدخلات")}");
            return false;
        }

        private void LowerPinMode(CallE c, List<CodeBlock> outList)
        {
            if (!Args(c, 2)) return;
            string? pin = Pin(c.Args[0], false);
            if (pin == null) return;

            // Only a bare name is taken as the mode. A number or string becomes "" and lands in
            // the default error.
            string mode = c.Args[1] is NameE mn ? mn.Name : "";
            PinMode inMode;
            switch (mode)
            {
                case "OUTPUT":
                    // OUTPUT emits no block. It only records the pin in _outputPins after
                    // OutputBlocked clears it, and it returns before _inputPins is touched.
                    if (OutputBlocked(pin, c.Line)) return;
                    _outputPins.Add(pin);
                    return;
                case "INPUT":
                    inMode = PinMode.Input;
                    break;
                case "INPUT_PULLUP":
                    inMode = PinMode.InputPullup;
                    // With _esp set, pins in Esp32InputOnlyPinNames get a warning, but
                    // INPUT_PULLUP is still recorded and may still produce a block.
                    if (_esp && Array.Exists(ArduinoUno.Esp32InputOnlyPinNames, x => x == pin))
                        Warn(c.Line, $"الطرف {ArduinoUno.Esp32AnalogGpio[pin]} في ESP32 مفيهوش مقاومة pull-up جوّاه — INPUT_PULLUP مش هتعمل حاجة. حط مقاومة ١٠ كيلو من الطرف لـ 3V3");
                    break;
                default:
                    Err(c.Line, "\u200FpinMode محتاجة OUTPUT أو INPUT أو INPUT_PULLUP");
                    return;
            }

            // This is a dictionary overwrite, so a later pinMode on the same pin replaces the
            // earlier input mode.
            _inputPins[pin] = inMode;

            // Inside setup, plain INPUT adds no block, and neither does INPUT_PULLUP when
            // _buttonOnGround returns true for the pin. A null delegate counts as false. Outside
            // setup, both input modes always add a PinMode block.
            if (_inSetup && (inMode == PinMode.Input || (_buttonOnGround?.Invoke(pin) ?? false)))
                return;

            outList.Add(new CodeBlock
            {
                BlockType = CodeBlockType.PinMode,
                SelectedPin = pin,
                InputMode = inMode,
            });
        }

        private void LowerDigitalWrite(CallE c, List<CodeBlock> outList)
        {
            if (!Args(c, 2)) return;
            string? pin = Pin(c.Args[0], false);
            if (pin == null || OutputBlocked(pin, c.Line)) return;
            // The write is recorded with its line before the value is checked, so even a call
            // rejected below stays in _writes.
            _writes.Add((pin, c.Line));

            // A constant value must be 0 or 1. For example, digitalWrite(13, 1) gives one High
            // block, while digitalWrite(13, 2) is an error.
            if (Const(c.Args[1]) is { } cst)
            {
                if (cst is not (0 or 1))
                { Err(c.Line, "\u200FdigitalWrite محتاجة HIGH أو LOW"); return; }
                outList.Add(new CodeBlock
                {
                    BlockType = CodeBlockType.DigitalWrite,
                    SelectedPin = pin,
                    SelectedState = cst == 1 ? PinState.High : PinState.Low,
                });
                return;
            }

            // digitalWrite(pin, قيمة) بيترجم لـ if/else فيه عنصر التحكم
            var cond = new CodeBlock { BlockType = CodeBlockType.If };
            // A non-constant value becomes an If block whose condition FillCondition builds from
            // the expression. For example, digitalWrite(13, state) becomes: if state then write
            // High, else write Low.
            if (!FillCondition(c.Args[1], cond, true))
            { Err(c.Line, "\u200FdigitalWrite محتاجة HIGH أو LOW أو متغير"); return; }
            cond.Children.Add(new CodeBlock
            {
                BlockType = CodeBlockType.DigitalWrite,
                SelectedPin = pin,
                SelectedState = PinState.High,
            });
            cond.ElseChildren.Add(new CodeBlock
            {
                BlockType = CodeBlockType.DigitalWrite,
                SelectedPin = pin,
                SelectedState = PinState.Low,
            });
            outList.Add(cond);
        }

        private void LowerAnalogWrite(CallE c, List<CodeBlock> outList)
        {
            if (!Args(c, 2)) return;
            string? pin = Pin(c.Args[0], false);
            if (pin == null || OutputBlocked(pin, c.Line)) return;

            // analogWrite(pin, map(analogRead(Ax), ...)) شكل شائع جدًا
            if (c.Args[1] is CallE m && m.Target == null && m.Name == "map")
            {
                // map needs exactly five arguments, and the first must be an analogRead call with
                // one argument. Any other shape reports the one supported form.
                if (m.Args.Count != 5 || m.Args[0] is not CallE ai || ai.Name != "analogRead" || ai.Args.Count != 1)
                { Err(c.Line, "الشكل المدعوم:  analogWrite(9, map(analogRead(A0), 0, 1023, 0, 255));"); return; }
                string? src = Pin(ai.Args[0], true);
                // The four range ends are resolved before src is checked. The call still stops on
                // a null src, and then on any non-constant end.
                var nums = m.Args.Skip(1).Select(Const).ToList();
                if (src == null) return;
                if (nums.Any(n => n == null)) { Err(c.Line, "أرقام map لازم تكون ثابتة"); return; }
                // The source pin name must begin with 'A'. For example, A0 passes, but a digital
                // pin such as 7 is rejected.
                if (!src.StartsWith('A'))
                { Err(c.Line, $"\u200FanalogRead بتشتغل على أطراف {AnalogRange} بس — مش {src}"); return; }
                // For map(analogRead(A0), 0, 1023, 0, 255), this stores source A0, FromLow 0,
                // FromHigh 1023, ToLow 0 and ToHigh 255, with each long cast to int.
                outList.Add(new CodeBlock
                {
                    BlockType = CodeBlockType.MapValue,
                    MapSourcePin = src,
                    MapTargetPin = pin,
                    MapFromLow = (int)nums[0]!.Value,
                    MapFromHigh = (int)nums[1]!.Value,
                    MapToLow = (int)nums[2]!.Value,
                    MapToHigh = (int)nums[3]!.Value,
                });
                return;
            }

            var b = new CodeBlock { BlockType = CodeBlockType.AnalogWrite, SelectedPin = pin };
            if (!SetValue(c.Args[1], b, v => b.PwmValue = v, "analogWrite")) return;
            // A pin missing from PwmPinsFor(_board) only warns, and the block is still added.
            // _mega only selects which list of PWM pins the message quotes.
            if (!ArduinoUno.PwmPinsFor(_board).Contains(pin))
                Warn(c.Line, _mega
                    ? $"الطرف {pin} مش PWM — على الأردوينو ميجا analogWrite بتشتغل بجد على ٢ لـ ١٣ و٤٤ و٤٥ و٤٦ بس، والباقي يا مطفي يا منوّر"
                    : $"الطرف {pin} مش PWM — على الأردوينو أونو analogWrite بتشتغل بجد على 3 و5 و6 و9 و10 و11 بس، والباقي يا مطفي يا منوّر");
            outList.Add(b);
        }

        private void LowerServo(CallE c, List<CodeBlock> outList)
        {
            switch (c.Name)
            {
                // attach adds no block. Only write is lowered, and every other method is an error.
                case "attach":
                    // بيتعمل في setup، وفي المحاكي الغلاف المرئي بيـattach لوحده
                    return;

                case "write":
                    if (!Args(c, 1)) return;
                    break;

                default:
                    Err(c.Line, $"\u200F{c.Target}.{c.Name} مش مدعومة — المتاح attach و write");
                    return;
            }

            // _servos maps the servo name to its attached pin, and null means no attach was
            // recorded. The lookup comes after the method check, so unsupported methods are
            // reported first.
            string? pin = _servos[c.Target!];
            if (pin == null)
            { Err(c.Line, $"السيرفو «{c.Target}» مش متوصّل — اكتب في setup:  {c.Target}.attach(9);"); return; }

            var b = new CodeBlock { BlockType = CodeBlockType.ServoWrite, ServoPin = pin };
            if (!SetValue(c.Args[0], b, v => b.ServoAngle = v, "write")) return;
            // The 0..180 range is checked only for constants. For example, write(200) is an error,
            // while write(angle) with a variable passes.
            if (b.UseVariableForValue == false && (b.ServoAngle < 0 || b.ServoAngle > 180))
            { Err(c.Line, "زاوية السيرفو من ٠ لـ ١٨٠"); return; }
            outList.Add(b);
        }

        private void LowerSerial(CallE c, List<CodeBlock> outList, bool isBt)
        {
            switch (c.Name)
            {
                case "begin":
                    // With _esp set, a four-argument begin on a Bluetooth object reads the baud
                    // from the first argument and RX/TX from the third and fourth; the second
                    // argument is not read. It then replaces that object's pins in _bts, so later
                    // uses of it see them.
                    if (isBt && _esp && c.Args.Count == 4)
                    {
                        long? x = Const(c.Args[0]);
                        string? brx = Pin(c.Args[2], false);
                        string? btx = Pin(c.Args[3], false);
                        if (x == null || brx == null || btx == null)
                        { Err(c.Line, "الشكل:  bluetooth.begin(9600, SERIAL_8N1, 16, 17);"); return; }
                        _btBegun.Add(c.Target!);
                        _bts[c.Target!] = (brx, btx);
                        outList.Add(new CodeBlock { BlockType = CodeBlockType.BluetoothBegin, BtBaud = (int)x.Value, BtRxPin = brx, BtTxPin = btx });
                        return;
                    }
                    // bluetooth.begin("الاسم") — البلوتوث الأصلي في ESP32
                    if (isBt && _esp && c.Args.Count == 1 && c.Args[0] is StrE)
                    {
                        _btBegun.Add(c.Target!);
                        outList.Add(new CodeBlock { BlockType = CodeBlockType.BluetoothBegin, BtBaud = 9600 });
                        return;
                    }
                    // All remaining forms need one constant baud. A Bluetooth begin reuses the
                    // RX/TX pair stored in _bts for that object.
                    if (!Args(c, 1)) return;
                    if (Const(c.Args[0]) is not { } baud)
                    { Err(c.Line, "سرعة begin لازم تكون رقم زي 9600"); return; }
                    if (isBt)
                    {
                        _btBegun.Add(c.Target!);
                        (string rx, string tx) = _bts[c.Target!];
                        outList.Add(new CodeBlock
                        {
                            BlockType = CodeBlockType.BluetoothBegin,
                            BtBaud = (int)baud,
                            BtRxPin = rx,
                            BtTxPin = tx,
                        });
                        return;
                    }
                    // Only Serial sets _serialBegun, while Bluetooth objects are tracked in
                    // _btBegun instead.
                    _serialBegun = true;
                    outList.Add(new CodeBlock
                    {
                        BlockType = CodeBlockType.SerialBegin,
                        SerialBaud = (int)baud,
                    });
                    return;

                case "print":
                case "println":
                    // Only the first Serial print line is kept, since 0 means no print has been
                    // seen yet. Bluetooth prints never set it.
                    if (!isBt && _serialUseLine == 0) _serialUseLine = c.Line;
                    bool ln = c.Name == "println";
                    var b = new CodeBlock
                    {
                        BlockType = isBt
                            ? (ln ? CodeBlockType.BluetoothPrintln : CodeBlockType.BluetoothPrint)
                            : (ln ? CodeBlockType.SerialPrintln : CodeBlockType.SerialPrint),
                    };
                    // println() with no arguments prints an empty line, but print() with no
                    // arguments is an error.
                    if (c.Args.Count == 0)
                    {
                        // println() من غير حاجة = سطر فارغ؛ print() لازم حاجة
                        if (!ln) { Err(c.Line, "\u200Fprint محتاجة حاجة تطبعها"); return; }
                        b.SerialMessage = "";
                    }
                    else if (c.Args.Count == 1)
                    {
                        // A string literal is printed as is. A constant is turned into
                        // invariant-culture text, so 1000 prints as "1000" whatever the system
                        // locale.
                        if (c.Args[0] is StrE s)
                        {
                            b.SerialMessage = s.V;
                        }
                        else if (Const(c.Args[0]) is { } cval)
                        {
                            // رقم ثابت
                            b.SerialMessage = cval.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // قيمة متغيرة
                            string? src = Source(c.Args[0], false);
                            if (src == null) return;
                            // Any other single argument is resolved by Source into a live value.
                            // SerialPrintPin marks the block as printing that source rather than
                            // fixed text.
                            b.SerialPrintPin = true;
                            b.SerialPin = src;
                        }
                    }
                    else
                    { Err(c.Line, $"\u200F{c.Name} بتاخد حاجة واحدة بس — اطبع كل حاجة في سطر لوحدها"); return; }
                    outList.Add(b);
                    return;

                // read takes no arguments and adds a Serial or Bluetooth read block, chosen by
                // isBt.
                case "read":
                    if (!Args(c, 0)) return;
                    outList.Add(new CodeBlock
                    {
                        BlockType = isBt ? CodeBlockType.BluetoothRead : CodeBlockType.SerialRead,
                    });
                    return;

                default:
                    Err(c.Line, $"\u200F{c.Target}.{c.Name} مش مدعومة — المتاح begin و print و println و read");
                    return;
            }
        }

        private void LowerLcd(CallE c, List<CodeBlock> outList)
        {
            switch (c.Name)
            {
                // init and begin need no block, since nothing is emitted for them.
                case "init":
                case "begin":
                    return;

                case "backlight":
                    // backlight adds no block inside setup and adds an on block elsewhere.
                    // noBacklight always adds an off block.
                    if (_inSetup) return;
                    outList.Add(new CodeBlock { BlockType = CodeBlockType.LcdBacklight, LcdBacklightOn = true });
                    return;

                case "noBacklight":
                    outList.Add(new CodeBlock { BlockType = CodeBlockType.LcdBacklight, LcdBacklightOn = false });
                    return;

                case "clear":
                    outList.Add(new CodeBlock { BlockType = CodeBlockType.LcdClear });
                    return;

                case "setCursor":
                    if (!Args(c, 2)) return;
                    // Column and row must both be constants. No range check is made here.
                    if (Const(c.Args[0]) is not { } col || Const(c.Args[1]) is not { } row)
                    { Err(c.Line, "\u200FsetCursor محتاجة رقمين ثابتين (العمود، الصف)"); return; }
                    outList.Add(new CodeBlock
                    {
                        BlockType = CodeBlockType.LcdSetCursor,
                        LcdCol = (int)col,
                        LcdRow = (int)row,
                    });
                    return;

                case "print":
                    // A standalone print is rejected. Printing is only lowered through LcdPrint,
                    // which pairs a print with the setCursor on the line just before it.
                    Err(c.Line, $"اكتب {c.Target}.setCursor(عمود, صف); في السطر اللي قبل {c.Target}.print مباشرة");
                    return;

                default:
                    Err(c.Line, $"\u200F{c.Target}.{c.Name} مش مدعومة — المتاح setCursor و print و clear و backlight و noBacklight");
                    return;
            }
        }

        // الشاشة بتجيب النص بين " " أو قيمة متغير بتتحدث لحظة لحظة
        private CodeBlock? LcdPrint(CallE print, CallE setCursor)
        {
            // A wrong argument count is reported on the print line, and a non-constant position on
            // the setCursor line. The method returns null on error and otherwise returns the block
            // without adding it to any list.
            if (setCursor.Args.Count != 2 || print.Args.Count != 1)
            { Err(print.Line, "الشكل:  lcd.setCursor(0, 0);  lcd.print(\"Hello\");"); return null; }
            if (Const(setCursor.Args[0]) is not { } col || Const(setCursor.Args[1]) is not { } row)
            { Err(setCursor.Line, "\u200FsetCursor محتاجة رقمين ثابتين (العمود، الصف)"); return null; }

            var b = new CodeBlock
            {
                BlockType = CodeBlockType.LcdPrint,
                LcdCol = (int)col,
                LcdRow = (int)row,
            };
            // The print argument is tried in order. A string literal becomes fixed text, a name in
            // _vars becomes a live variable read, and a constant becomes invariant-culture text.
            // Anything else is an error.
            var clr = print.Args[0];
            if (clr is StrE s) b.LcdText = s.V;
            else if (clr is NameE name && _vars.Contains(name.Name))
            {
                // متغير من متغيرات الكود — بيتقري في اللحظة اللي الكود الموازي بيوصلها
                b.LcdPrintVar = true;
                b.LcdVarName = name.Name;
            }
            else if (Const(print.Args[0]) is { } cv)
                b.LcdText = cv.ToString(System.Globalization.CultureInfo.InvariantCulture);
            else
            { Err(print.Line, "الشاشة بتطبع نص بين \" \" أو متغير — خزّن القراءة في متغير الأول"); return null; }
            return b;
        }

        private CodeBlock? Ultrasonic(CallE c)
        {
            // The first-use line is recorded before the arguments are checked, so even a malformed
            // call sets it.
            if (_ultrasonicUseLine == 0) _ultrasonicUseLine = c.Line;

            if (c.Args.Count != 2)
            { Err(c.Line, "الشكل:  readUltrasonic(trig, echo)"); return null; }
            // Both trig and echo must resolve through Pin. If either gives null, the method
            // returns null without a block.
            string? trig = Pin(c.Args[0], false);
            string? echo = Pin(c.Args[1], false);
            if (trig == null || echo == null) return null;
            return new CodeBlock
            {
                BlockType = CodeBlockType.UltrasonicRead,
                UltrasonicTrigPin = trig,
                UltrasonicEchoPin = echo,
            };
        }

        // رقم، أو متغير عندنا
        private bool SetValue(Expr e, CodeBlock b, Action<int> set, string fn)
        {
            // A constant goes straight to the setter, cast to int. For a variable in _vars, the
            // setter is not called; instead UseVariableForValue and ValueVariableName are set, so
            // for example delay(t) stores the name "t".
            if (Const(e) is { } v) { set((int)v); return true; }
            if (e is NameE n && _vars.Contains(n.Name))
            { b.UseVariableForValue = true; b.ValueVariableName = n.Name; return true; }
            // The loop counter is rejected by name. After that, a name that is neither a variable
            // nor in _consts is reported as undeclared.
            if (e is NameE un && un.Name == _loopVar)
            { Err(e.Line, $"العدّاد «{un.Name}» مش متاح جوّه الحلقة في المحاكي"); return false; }
            if (e is NameE bad && !_consts.ContainsKey(bad.Name))
            { Err(e.Line, $"«{bad.Name}» مش متعرّف — لو متغير عرّفه:  int {bad.Name} = 0;"); return false; }
            // The remaining cases fall here: an expression such as a sum, or a name found in
            // _consts that Const did not resolve. The message asks the learner to compute the
            // value in a variable first.
            Err(e.Line, $"\u200F{fn} بتاخد رقم أو متغير — الحساب جوّه القوس لسه مش مدعوم، احسبه في متغير الأول");
            return false;
        }
    }
}
