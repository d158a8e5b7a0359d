using CylaRex.Engine;
using CylaRex.Models;

namespace CylaRex.Services;

/// <summary>
/// Translates block code to the tiny bytecode the on-board virtual machine runs,
/// so each level step can be solved on the real board, not just in the simulator.
///
///   image: "AS" 0x01, init_len lo,hi, code_len lo,hi, then the VM code (init_len = bytes of the setup part).
///   ops (opcode, operands LE; ext = 0 → constant operand, 1 → variable id):
///     0x00 end of main ;  0x01 DWrite :: +8 pin, +8 ext, +16 value ;  0x02 AWrite :: +8 pin, +8 ext, +16 value
///     0x03 Delay :: +8 ext, +16 ms ;  0x04 Servo :: +8 pin, +8 ext, +16 angle
///     0x05 Jump :: +16 target ;  0x06 JumpIfFalse :: +16 target
///     0x07 SetVar :: +8 id, +8 port, +16 value ;  0x08 AddVar :: +8 id, +16 d
///     0x0A Cmp :: +8 port, +16 source, +8 op, +8 ext, +16 value ;  0x0B/0x0C/0x0D chain another comparison (start / AND / OR)
///     0x0E Ultrasonic :: +8 trig, +8 echo ;  0x0F Call :: +16 target ;  0x10 Ret
///     0x12 Map :: +8 source, +8 target, +16 ×4 ranges ;  0x13 Bluetooth :: +8 rx, +8 tx, +16 baud/100
/// </summary>
public class BlockBytecodeCompiler
{
    const int MaxVars = 16;   // VM has 16 variable slots (ids 0..11 free; 12..15 = temps)
    const int MaxTemp = 4;
    const int MaxCode = 700;  // largest code size accepted for the board

    readonly List<byte> _code = new();
    readonly Dictionary<string, int> _varIndex = new();  // name → slot 0..11
    readonly Dictionary<string, int> _funcAddr = new();  // function name → code address
    /// <summary>
    /// Each entry records the offset of the 16-bit operand, not of the 0x0F opcode; the opcode sits
    /// at offset minus one.
    /// </summary>
    readonly List<(int at, string fn)> _callFixups = new(); // call-site placeholders to patch once all function bodies compiled
    readonly CompileResult _result = new();
    int _tempDepth = 0;
    int _callDepth = 0;   // deepest for-nesting at which a function call was emitted
    HashSet<int> _outputPins = new();

    public class CompileResult
    {
        public byte[] Image { get; set; } = Array.Empty<byte>();
        public List<string> SkippedAr { get; } = new();
        public string? Error { get; set; }
        public bool RequiresFirmwareV2 { get; set; }
    }

    public static CompileResult Compile(List<CodeBlock> blocks) => new BlockBytecodeCompiler().Run(blocks);

    CompileResult Run(List<CodeBlock> blocks)
    {
        try
        {
            CodeBlock.ResolveMotorReferences(blocks);
            // Bluetooth setup goes before anything else
            foreach (var bt in blocks.Where(b => b.BlockType == CodeBlockType.BluetoothBegin).OrderBy(b => b.Order))
                EmitBluetoothBegin(bt);
            // pinMode next — pins used by an output block are skipped
            _outputPins = OutputPins(blocks);
            foreach (var pm in blocks.Where(b => b.BlockType == CodeBlockType.PinMode).OrderBy(b => b.Order)) EmitPinMode(pm);
            foreach (var iv in blocks.Where(b => b.BlockType == CodeBlockType.SetVariable).OrderBy(b => b.Order)) EmitSetVariable(iv);
            // Everything before this offset is one-time setup; the first byte after it is the main
            // code that a top-level forever loop would repeat.
            int varInitEnd = _code.Count;
            // function bodies are NOT top-level code (a call emits 0x0F Call + a placeholder patched once body addresses are known)
            var main = blocks
                .Where(b => b.BlockType != CodeBlockType.WhenRun && b.BlockType != CodeBlockType.SerialBegin
                         && b.BlockType != CodeBlockType.SetVariable && b.BlockType != CodeBlockType.DefineFunction
                         && b.BlockType != CodeBlockType.BluetoothBegin && b.BlockType != CodeBlockType.MotorInit && b.BlockType != CodeBlockType.PinMode)
                .OrderBy(b => b.Order).ToList();
            // top-level forever → skip the forever wrapper and emit its body once
            if (main.Count == 1 && main[0].BlockType == CodeBlockType.Forever)
                EmitList(main[0].Children);
            else
                EmitList(main);
            Emit(0x00); // end of main code
            // Bodies follow the 0x00 end marker, so main never falls through into them; they are
            // reached only through Call.
            foreach (var fn in blocks.Where(b => b.BlockType == CodeBlockType.DefineFunction))
            {
                // A repeated function name overwrites the address, so calls go to the last body
                // compiled, while earlier bodies stay in the code unreachable.
                _funcAddr[Sanitize(fn.FunctionName)] = _code.Count;
                _tempDepth = _callDepth;
                EmitList(fn.Children);
                Emit(0x10); // Ret       (end of function body)
            }
            // patch every 0x0F Call placeholder with the function's address; an undefined call becomes a Jump to the next op
            foreach (var (at, fn) in _callFixups)
            {
                // Call targets are absolute code offsets, not image offsets, so the seven-byte
                // header never shifts them.
                if (_funcAddr.TryGetValue(fn, out int addr)) Patch16(at, addr);
                else { Patch16(at, at + 2); _code[at - 1] = 0x05; _result.SkippedAr.Add("استدعاء دالة غير معرّفة: " + fn); }
            }
            // The limit is checked on the VM code only; the seven header bytes are not counted, so
            // an accepted image can be up to 707 bytes.
            if (_code.Count > 700)
            {
                _result.Error = $"البرنامج كبير على ذاكرة اللوحة ({_code.Count} بايت من {700}). بسّط الكود أو قلل البلوكات.";
                return _result;
            }
            // image header: "AS" 0x01, init_len, code_len, then the VM code
            var img = new List<byte> { (byte)'A', (byte)'S', 0x01 };
            // Both lengths are little-endian 16-bit, matching the operand encoding; init_len
            // covers Bluetooth, pinMode and variable setup only.
            img.Add((byte)(varInitEnd & 0xFF)); img.Add((byte)(varInitEnd >> 8));
            img.Add((byte)(_code.Count & 0xFF)); img.Add((byte)(_code.Count >> 8));
            img.AddRange(_code);
            _result.Image = img.ToArray();
            return _result;
        }
        catch (Exception ex) { _result.Error = "خطأ أثناء ترجمة البلوكات: " + ex.Message; return _result; }
    }

    void Emit(byte b) => _code.Add(b);
    void Emit16(int v) { _code.Add((byte)(v & 0xFF)); _code.Add((byte)((v >> 8) & 0xFF)); }
    int Reserve16() { int at = _code.Count; Emit16(0); return at; }
    void Patch16(int at, int v) { _code[at] = (byte)(v & 0xFF); _code[at + 1] = (byte)((v >> 8) & 0xFF); }
    static string Sanitize(string name) => string.IsNullOrWhiteSpace(name) ? "_fn" : name.Trim();

    static int PinNumber(string pin)
    {
        // pin string formats: "D13" → 13, "A0".."A5" → 14..19
        if (string.IsNullOrEmpty(pin)) return 0;
        // "A0" gives 14 and "A5" gives 19; unparseable names fall back to 0, which is also digital
        // pin 0.
        if (pin.StartsWith('D') && int.TryParse(pin.AsSpan(1), out int dd)) return dd;
        if (pin.StartsWith('A') && int.TryParse(pin.AsSpan(1), out int aa)) return 14 + aa;
        return 0;
    }

    static int GamepadIndex(string pin) => pin switch
    {
        "GP_UP" => 0, "GP_LEFT" => 1, "GP_RIGHT" => 2, "GP_DOWN" => 3, "GP_TRIANGLE" => 4, "GP_CIRCLE" => 5,
        "GP_CROSS" => 6, "GP_SQUARE" => 7, "GP_START" => 8, "GP_SELECT" => 9, "GP_X" => 10, "GP_Y" => 11,
        "GP_ANGLE" => 12, "GP_RADIAL" => 13, _ => -1
    };

    // ----- sources: port 0 = zero, 1 = variable, 2 = digital pin, 3 = analog pin, 4 = ultrasonic, 5 = gamepad button -----
    int VarIdx(string name) { name = Sanitize(name); if (_varIndex.TryGetValue(name, out int i)) return i; int n = _varIndex.Count; if (n >= (MaxVars - 4)) throw new InvalidOperationException($"عدد المتغيرات أكبر من خانات اللوحة ({MaxVars - 4})"); _varIndex[name] = n; return n; }

    (byte ext, int val) ValueOrVar(CodeBlock b, int literal) =>
        b.UseVariableForValue && !string.IsNullOrEmpty(b.ValueVariableName)
            ? ((byte)1, VarIdx(b.ValueVariableName))
            : ((byte)0, literal);
    (byte ext, int val) ReadSource(string pin)
    {
        if (string.IsNullOrEmpty(pin)) return ((byte)0, 0);
        if (pin == "ULTRASONIC") return ((byte)4, 0);
        if (SimulationEngine.TryParseUsPin(pin, out string? trig, out string? echo))
        {
            // ultrasonic pin pair as a source: measure first (0x0E), then read the ultrasonic port
            Emit(0x0E); Emit((byte)PinNumber(trig!)); Emit((byte)PinNumber(echo!));
            return ((byte)4, 0);
        }
        if (pin == "SERIAL") return ((byte)0, 0);  // Serial isn't representable on the VM: treat as zero
        if (pin.StartsWith("GP_"))
        {
            int gi = GamepadIndex(pin); if (gi < 0) return ((byte)0, 0);
            _result.RequiresFirmwareV2 = true;
            return ((byte)5, gi);
        }
        if (pin.StartsWith("VAR:")) return ((byte)1, VarIdx(pin.Substring(4)));
        int p = PinNumber(pin);
        // A pin name that fails to parse becomes digital pin 0 rather than an error.
        if (p < 14) return ((byte)2, p); // digital pin
        return ((byte)3, p);             // analog pin
    }

    // ----- pinMode(X, INPUT/INPUT_PULLUP) on digital pins 2..13 -----
    void EmitPinMode(CodeBlock b)
    {
        int p = PinNumber(b.SelectedPin);
        // Only digital pins 2..13 get input setup; analog pins, 0, 1 and unparseable names are
        // silently ignored.
        if (p < 2 || p > 13) return;
        if (_outputPins.Contains(p)) { _result.SkippedAr.Add($"pinMode على {b.SelectedPin} (الطرف ده مستخدم كمخرج في نفس البرنامج)"); return; }
        // This comparison of digital pin p against constant 0 is emitted ahead of the write for
        // the board's setup; its result is not consumed by a jump.
        Emit(0x0A); Emit(2); Emit16(p); Emit(0); Emit(0); Emit16(0);
        // Writing HIGH to an input pin selects INPUT_PULLUP; plain INPUT writes LOW.
        Emit(0x01); Emit((byte)p); Emit(0); Emit16(b.InputMode == PinMode.InputPullup ? 1 : 0);
    }

    // pins that any NORMAL OUTPUT block touches — pinMode must not program them as inputs
    static HashSet<int> OutputPins(IEnumerable<CodeBlock> blocks)
    {
        var set = new HashSet<int>();
        // A pin name that fails to parse is recorded as 0, so it never blocks pinMode on 2..13.
        void add(string p) { if (p != null) set.Add(PinNumber(p)); }
        void walk(IEnumerable<CodeBlock> list)
        {
            foreach (var b in list)
            {
                switch (b.BlockType)
                {
                    case CodeBlockType.DigitalWrite:
                    case CodeBlockType.AnalogWrite: add(b.SelectedPin); break;
                    case CodeBlockType.ServoWrite: add(b.ServoPin); break;
                    case CodeBlockType.RgbWrite: add(b.RgbRedPin); add(b.RgbGreenPin); add(b.RgbBluePin); break;
                    case CodeBlockType.MotorControl:
                    case CodeBlockType.MotorInit: add(b.MotorEnaPin); add(b.MotorIn1Pin); add(b.MotorIn2Pin); break;
                    case CodeBlockType.MapValue: add(b.MapTargetPin); break;
                    case CodeBlockType.UltrasonicRead: add(b.UltrasonicTrigPin); break;
                    case CodeBlockType.BluetoothBegin: add(b.BtTxPin); break;
                }
                walk(b.Children); walk(b.ElseIfBranches); walk(b.ElseChildren);
            }
        }
        walk(blocks);
        return set;
    }

    void EmitList(IEnumerable<CodeBlock> blocks) { foreach (var b in blocks.OrderBy(b => b.Order)) EmitBlock(b); }

    void EmitBlock(CodeBlock b)
    {
        switch (b.BlockType)
        {
            case CodeBlockType.DigitalWrite:
                Emit(0x01); Emit((byte)PinNumber(b.SelectedPin)); Emit(0); Emit16(b.SelectedState == PinState.High ? 1 : 0); break;
            case CodeBlockType.AnalogWrite:
                { var (ext, v) = ValueOrVar(b, b.PwmValue); Emit(0x02); Emit((byte)PinNumber(b.SelectedPin)); Emit(ext); Emit16(v); } break;   // a = 1 → operand is a variable
            case CodeBlockType.Delay:
                { var (ext, v) = ValueOrVar(b, b.DelayMs); Emit(0x03); Emit(ext); Emit16(v); } break;  // a = 1 → ms come from a variable
            case CodeBlockType.ServoWrite:
                { var (ext, v) = ValueOrVar(b, b.ServoAngle); Emit(0x04); Emit((byte)PinNumber(b.ServoPin)); Emit(ext); Emit16(v); } break; // a = 1 → angle from variable
            case CodeBlockType.RgbWrite:
                Emit(0x02); Emit((byte)PinNumber(b.RgbRedPin)); Emit(0); Emit16(b.RgbRedValue);
                Emit(0x02); Emit((byte)PinNumber(b.RgbGreenPin)); Emit(0); Emit16(b.RgbGreenValue);
                Emit(0x02); Emit((byte)PinNumber(b.RgbBluePin)); Emit(0); Emit16(b.RgbBlueValue);
                break;
            case CodeBlockType.MotorControl:
                int in1 = PinNumber(b.MotorIn1Pin), in2 = PinNumber(b.MotorIn2Pin), ena = PinNumber(b.MotorEnaPin);
                // An unknown direction string drives both inputs LOW like Stop, but still writes
                // the speed to enable.
                var (d1, d2) = b.MotorDirection switch { "Forward" => (1, 0), "Backward" => (0, 1), _ => (0, 0) };  // Stop → both LOW
                Emit(0x01); Emit((byte)in1); Emit(0); Emit16(d1);
                Emit(0x01); Emit((byte)in2); Emit(0); Emit16(d2);
                if (b.MotorDirection == "Stop")
                    { Emit(0x02); Emit((byte)ena); Emit(0); Emit16(0); }  // enable goes 0 on stop
                else
                    { var (sext, sv) = ValueOrVar(b, b.MotorSpeed); Emit(0x02); Emit((byte)ena); Emit(sext); Emit16(sv); }  // a = 1 → speed from var
                break;
            case CodeBlockType.UltrasonicRead:
                Emit(0x0E); Emit((byte)PinNumber(b.UltrasonicTrigPin)); Emit((byte)PinNumber(b.UltrasonicEchoPin));
                break;
            case CodeBlockType.MapValue:
                // map(source, target, fromLow, fromHigh, toLow, toHigh)
                Emit(0x12); Emit((byte)PinNumber(b.MapSourcePin)); Emit((byte)PinNumber(b.MapTargetPin));
                Emit16(b.MapFromLow); Emit16(b.MapFromHigh); Emit16(b.MapToLow); Emit16(b.MapToHigh);
                break;
            case CodeBlockType.SetVariable:
                EmitSetVariable(b); break;
            case CodeBlockType.PinMode:
                EmitPinMode(b); break;
            case CodeBlockType.ChangeVariable:
                Emit(0x08); Emit((byte)VarIdx(b.VariableName)); Emit16(b.VariableValue); break;
            case CodeBlockType.If:
                EmitIf(b); break;
            case CodeBlockType.While:
                EmitWhile(b); break;
            case CodeBlockType.For:
                EmitFor(b); break;
            case CodeBlockType.Forever:
                int loop = _code.Count;
                EmitList(b.Children);
                Emit(0x05); Emit16(loop);
                break;
            case CodeBlockType.CallFunction:
                Emit(0x0F); _callFixups.Add((Reserve16(), Sanitize(b.FunctionName))); // call record — patched to the body's address once every body has been compiled
                _callDepth = Math.Max(_callDepth, _tempDepth);
                break;
            case CodeBlockType.WhenRun:
            case CodeBlockType.SerialBegin:
            case CodeBlockType.DefineFunction:
            case CodeBlockType.BluetoothBegin:
            case CodeBlockType.MotorInit:
                break;
            default:
                // blocks the board's VM can't run are reported once each
                string unsupported = CircuitChallengeEvaluator.LabelAr(b.BlockType.ToString());
                if (!_result.SkippedAr.Contains(unsupported)) _result.SkippedAr.Add(unsupported);
                break;
        }
    }

    void EmitBluetoothBegin(CodeBlock b)
    {
        _result.RequiresFirmwareV2 = true;
        // The baud rate is clamped to 300..115200 and sent in hundreds, so 9600 becomes 96,
        // fitting 16 bits, and odd rates such as 115200 round down to 1152.
        Emit(0x13); Emit((byte)PinNumber(b.BtRxPin)); Emit((byte)PinNumber(b.BtTxPin)); Emit16(Math.Clamp(b.BtBaud, 300, 115200) / 100);
    }

    void EmitSetVariable(CodeBlock b)
    {
        byte id = (byte)VarIdx(b.VariableName);
        if (b.VariableFromPin)
        {
            var (ext, val) = ReadSource(b.VariableSourcePin);
            Emit(0x07); Emit(id); Emit(ext); Emit16(val);
            return;
        }
        Emit(0x07); Emit(id); Emit(0); Emit16(b.VariableValue); // a = 0 → operand is a constant
    }

    // one comparison "source [STATE] operator value", further terms chained with AND/OR
    void EmitCondition(CodeBlock b)
    {
        EmitSingleCmp(b.ConditionPin, b.ConditionState, b.ConditionOp, b.ConditionValue);
        // A second term with a null pin ends the chain, so extra conditions are ignored too.
        if (b.LogicOp == LogicOperator.None || b.Condition2Pin == null) return;
        // Each extra term is bracketed by a start marker and followed by its AND/OR combiner, in
        // postfix order.
        Emit(0x0B); EmitSingleCmp(b.Condition2Pin, b.Condition2State, b.Condition2Op, b.Condition2Value);
        Emit(b.LogicOp == LogicOperator.And ? (byte)0x0C : (byte)0x0D);
        foreach (var t in ConditionTerm.Active(b.LogicOp, b.Condition2Pin, b.ExtraConditions))
        {
            Emit(0x0B); EmitSingleCmp(t.Pin, t.State, t.Op, t.Value);
            Emit(t.LogicOp == LogicOperator.And ? (byte)0x0C : (byte)0x0D);
        }
    }

    void EmitSingleCmp(string? pin, PinState state, ConditionOperator op, int value)
    {
        // A missing pin compiles to a port-0 (zero) comparison so the following chain byte still
        // has a term to pair with.
        if (pin == null) { Emit(0x0A); Emit(0); Emit16(0); Emit(0); Emit(0); Emit16(0); return; }
        var (port, at) = ReadSource(pin);
        byte opb = op switch { ConditionOperator.Equal => 0, ConditionOperator.NotEqual => 1, ConditionOperator.Greater => 2, ConditionOperator.Less => 3, ConditionOperator.GreaterOrEqual => 4, _ => 5 };
        // Digital pin compared with ==/!= → operand = the state itself (HIGH=1, LOW=0)
        int cmpVal = (port == 2 && (op == ConditionOperator.Equal || op == ConditionOperator.NotEqual)) ? (state == PinState.High ? 1 : 0) : value;
        Emit(0x0A); Emit(port); Emit16(at); Emit(opb); Emit(0); Emit16(cmpVal);
    }

    void EmitIf(CodeBlock b)
    {
        var ups = new List<int>();
        // IF + ELSE-IF chain: each condition's jump-if-false goes to the NEXT condition; each Then-branch body ends with a Jump to END
        EmitCondition(b);
        Emit(0x06); int jzBg = Reserve16();
        EmitList(b.Children);
        // The jump to END is emitted only when another branch follows; with no else-if or else the
        // body simply falls through.
        if (b.ElseIfBranches.Count > 0 || b.ElseChildren.Count > 0) { Emit(0x05); ups.Add(Reserve16()); }
        Patch16(jzBg, _code.Count);                             // first condition failed → next condition's start (or straight to Else/end)
        for (int i = 0; i < b.ElseIfBranches.Count; i++)
        {
            var c = b.ElseIfBranches[i];
            EmitCondition(c);
            Emit(0x06); int jzC = Reserve16();
            EmitList(c.Children);
            // The last else-if skips its jump to END unless an else branch follows, since END is
            // right after it.
            if (i < b.ElseIfBranches.Count - 1 || b.ElseChildren.Count > 0) { Emit(0x05); ups.Add(Reserve16()); }
            Patch16(jzC, _code.Count);                          // condition failed → next condition / Else
        }
        if (b.ElseChildren.Count > 0) EmitList(b.ElseChildren); // Else branch
        foreach (var p in ups) Patch16(p, _code.Count);         // Then-bodies jump here (END)
    }

    void EmitWhile(CodeBlock b)
    {
        int top = _code.Count;
        EmitCondition(b);
        Emit(0x06); int jz = Reserve16();
        EmitList(b.Children);
        // The backward jump re-evaluates the whole condition, including any inline ultrasonic
        // measure.
        Emit(0x05); Emit16(top);
        Patch16(jz, _code.Count);
    }

    void EmitFor(CodeBlock b)
    {
        // Nested for loops take counters from slot 15 downwards (15, 14, 13, 12); a fifth
        // nesting level is rejected.
        if (_tempDepth >= MaxTemp) throw new InvalidOperationException("تداخل حلقات التكرار أعمق من المسموح على اللوحة");
        byte ctr = (byte)(15 - Math.Min(_tempDepth, MaxTemp - 1));
        _tempDepth++;
        var (ext, val) = ValueOrVar(b, b.RepeatCount);
        // The counter resets on every entry, so an enclosing loop restarts the inner count each
        // time.
        Emit(0x07); Emit(ctr); Emit(0); Emit16(0); // ctr = 0
        int top = _code.Count;
        // The operator byte is 3 (Less), so the loop runs while ctr < count; a count of 0 or below
        // skips the body entirely.
        Emit(0x0A); Emit(1); Emit16(ctr);  // compare variable ctr
        Emit(0x03); Emit(ext); Emit16(val); // < count → a = 0 (constant) or 1 (count from a variable)
        Emit(0x06); int jz = Reserve16();   // counter reached count → end
        EmitList(b.Children);
        Emit(0x08); Emit(ctr); Emit16(1);                 // ctr++
        Emit(0x05); Emit16(top);
        Patch16(jz, _code.Count);
        _tempDepth--;
    }
}
