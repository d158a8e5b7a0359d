using CylaRex.Engine;

namespace CylaRex.Services;

/// <summary>
/// تصحيح تحدّي الدائرة: تطابق الإطارات مع تسامح لقيم السطوع وسرعة المحرك، تطبيع أرقام الأطراف
/// (الترقيم بأول استخدام أو بملف الطرف)، نسبة التطابق و LCS لتحديد نوع الاختلاف، مقارنة التوقيت،
/// مقارنة المسار التناظري، مطابقة أيزومورفية للمخارج، ودرجة البرمجة (10−2×الناقص، أرضية صفر).
/// </summary>
public static class CircuitChallengeEvaluator
{
    private static readonly HashSet<CodeBlockType> Ignored = new()
    {
        CodeBlockType.WhenRun, CodeBlockType.Forever, CodeBlockType.Loop,
    };

    /// <summary>تسمية عربية للبلوكات المعروضة في قسم القاعدة.</summary>
    private static readonly Dictionary<string, string> LabelsAr = new()
    {
        ["DigitalWrite"] = "أمر تشغيل/إطفاء مخرج", ["DigitalRead"] = "قراءة مدخل رقمي",
        ["AnalogWrite"] = "أمر إخراج تناظري (PWM)", ["AnalogRead"] = "قراءة مدخل تناظري",
        ["Delay"] = "أمر انتظار (Delay)", ["If"] = "جملة شرطية (If)",
        ["While"] = "حلقة While", ["For"] = "حلقة تكرار For",
        ["MapValue"] = "تحويل قيمة (Map)", ["MotorControl"] = "تحكم في محرك",
        ["ServoWrite"] = "تحريك سيرفو", ["SerialBegin"] = "تهيئة Serial",
        ["SerialPrint"] = "طباعة Serial", ["SerialPrintln"] = "طباعة سطر Serial",
        ["SerialRead"] = "قراءة Serial", ["BluetoothBegin"] = "تهيئة البلوتوث",
        ["BluetoothPrint"] = "إرسال بلوتوث", ["BluetoothPrintln"] = "إرسال سطر بلوتوث",
        ["BluetoothRead"] = "استقبال بلوتوث", ["UltrasonicRead"] = "قراءة حساس مسافة",
        ["SetVariable"] = "تعريف متغير", ["ChangeVariable"] = "تغيير متغير",
        ["DefineFunction"] = "تعريف دالة", ["CallFunction"] = "استدعاء دالة",
        ["RgbWrite"] = "تحكم ليد RGB", ["LcdPrint"] = "طباعة على LCD",
        ["LcdClear"] = "مسح LCD", ["LcdBacklight"] = "إضاءة LCD",
        ["LcdSetCursor"] = "تحريك مؤشر LCD", ["PinMode"] = "ضبط وضع الطرف (pinMode)",
    };

    public static string LabelAr(string blockTypeName) =>
        LabelsAr.TryGetValue(blockTypeName, out var l) ? l : blockTypeName;

    /// <summary>ترجمة اسم طرف جهاز التحكم لعربي واضح لكل رسالة feedback — الاسم الفني نفسه إنجليزي قصير («UP»، «TRIANGLE»).</summary>
    static readonly Dictionary<string, string> GamepadLabelsAr = new()
    {
        ["GP_UP"] = "سهم فوق ▲", ["GP_DOWN"] = "سهم تحت ▼",
        ["GP_LEFT"] = "سهم شمال ◀", ["GP_RIGHT"] = "سهم يمين ▶",
        ["GP_TRIANGLE"] = "زرار مثلث △", ["GP_CIRCLE"] = "زرار دائرة ○",
        ["GP_CROSS"] = "زرار إكس ✕", ["GP_SQUARE"] = "زرار مربع □",
        ["GP_START"] = "زرار START", ["GP_SELECT"] = "زرار SELECT",
        ["GP_X"] = "محور العصا X", ["GP_Y"] = "محور العصا Y",
        ["GP_ANGLE"] = "زاوية العصا", ["GP_RADIAL"] = "مقدار ميل العصا",
    };

    public static string GamepadLabelAr(string pin) =>
        GamepadLabelsAr.TryGetValue(pin, out var l) ? l : pin;

    // ===================== تجزئة الدرجة =====================
    // النقاط المعيارية 0–10 للدائرة وللبرمجة تتحول كل منها لنصف النهائية بالميزان نفسه
    // (والدائرة تأخذ النقطة الزائدة لو النهائية فردية)، فمجموع الاثنين هو النهائية (مثلاً 10 = 5+5، 7 = 4+3).

    /// <summary>نصف النهائية — المرجع لكل تجزئة (نهائية = 6 ⇒ دائرة/برمجة = 3).</summary>
    public static int HalfMax(int maxGrade) => Math.Max(1, maxGrade) / 2;

    /// <summary>درجة الدائرة (0 حتى النهائية ناقص HalfMax) من النقاط المعيارية 0–10.</summary>
    public static int CircuitGrade(int circuitScore, int maxGrade) =>
        (int)Math.Round(circuitScore / 10.0 * (Math.Max(0, maxGrade) - HalfMax(maxGrade)));

    /// <summary>درجة البرمجة (0–HalfMax) من النقاط المعيارية 0–10 بالتجزئة نفسها.</summary>
    public static int CodeGrade(int codeScore, int maxGrade) =>
        (int)Math.Round(codeScore / 10.0 * HalfMax(maxGrade));

    /// <summary>النهائية = درجة جزأي التحدي معاً.</summary>
    public static int FinalGrade(int circuitScore, int codeScore, int maxGrade) =>
        CircuitGrade(circuitScore, maxGrade) + CodeGrade(codeScore, maxGrade);

    public static Dictionary<string, int> CountBlocks(IEnumerable<CodeBlock> blocks)
    {
        var counts = new Dictionary<string, int>();
        void Walk(CodeBlock b)
        {
            // Start and forever/loop wrappers are not counted, but their children still are.
            if (!Ignored.Contains(b.BlockType))
            {
                var k = b.BlockType.ToString();
                counts[k] = counts.GetValueOrDefault(k) + 1;
            }
            // Every nested branch (children, else-if, else) is walked, so blocks anywhere in the
            // tree count.
            foreach (var c in b.Children) Walk(c);
            foreach (var c in b.ElseIfBranches) Walk(c);
            foreach (var c in b.ElseChildren) Walk(c);
        }
        foreach (var b in blocks) Walk(b);
        return counts;
    }

    /// <summary>نوع أول اختلاف بين الإطارات: إطار غلط، إطار زائد، إطار ناقص.</summary>
    public enum BehaviorDiffKind { None, WrongFrame, ExtraFrame, MissingFrame }

    /// <summary>نتيجة مقارنة سلوك الدائرة: تطابق/جزئي مع نسبة وكيف وأين اختلف.</summary>
    public class BehaviorResult
    {
        public bool Evaluated;
        public int MatchedFrames;
        public int TotalFrames;
        public BehaviorDiffKind DiffKind = BehaviorDiffKind.None;
        /// <summary>خرج أطراف غير مطلوبة (عدد الأطراف المميزة في المحاكاة أكبر من الدائرة الصحيحة).</summary>
        public bool ExtraOutputs;
        public bool Match = true;
        public int FirstDiffIndex = -1;
        public string ExpectedFrame = "";
        public string ActualFrame = "";
        public string ActualFrameRaw = "";
        /// <summary>
        /// The defaults describe an unevaluated result that counts as a full match, which is
        /// returned when there are no expected frames.
        /// </summary>
        public double Fraction { get; set; } = 1;
    }

    /// <summary>مقارنة تسلسل إطارات الطالب بالمرجع: أولاً بترقيم الأطراف حسب ملفها، ثم بأول استخدام،
    /// ويُؤخذ الأنسب منهما.</summary>
    public static BehaviorResult CompareBehavior(
        System.Collections.Generic.List<string> expected,
        System.Collections.Generic.List<string> actual)
    {
        // An empty or null reference is treated as a pass with Evaluated false.
        if (expected == null || expected.Count == 0) return new BehaviorResult();
        var act = actual ?? new System.Collections.Generic.List<string>();
        // Pins are first renumbered by their profile across frames, so a student who wired a
        // different pin with the same behaviour still matches. The raw actual list is passed along
        // for feedback and for the extra-output check.
        var byProfile = CompareCore(NormalizeByProfile(expected), NormalizeByProfile(act), act, expected);
        if (byProfile.Match) return byProfile;
        // First-use numbering is the fallback. It wins only when it gives a full match or a
        // strictly higher fraction, so on a tie the profile result is kept.
        var byFirstUse = CompareCore(NormalizeByFirstUse(expected), NormalizeByFirstUse(act), act, expected);
        return byFirstUse.Match || byFirstUse.Fraction > byProfile.Fraction ? byFirstUse : byProfile;
    }

    /// <summary>تطابق كامل، ثم LCS لعدد الإطارات المتطابقة ونوع أول اختلاف وموضعه.</summary>
    private static BehaviorResult CompareCore(
        System.Collections.Generic.List<string> exp,
        System.Collections.Generic.List<string> act,
        System.Collections.Generic.List<string> rawAct,
        System.Collections.Generic.List<string> expected)
    {
        var res = new BehaviorResult { Evaluated = true };
        int n = exp.Count, m = act.Count;
        res.TotalFrames = n;
        bool same = n == m;
        for (int i = 0; same && i < n; i++) same = FramesEqual(exp[i], act[i]);
        res.Match = same;

        // This is a suffix LCS table: lcs[i,j] is the longest common subsequence of exp[i..] and
        // act[j..]. Row n and column m stay 0 as the base case.
        var lcs = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                lcs[i, j] = FramesEqual(exp[i], act[j])
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
        res.MatchedFrames = lcs[0, 0];
        // The fraction divides by the longer sequence, so extra frames lower it just as missing
        // ones do. Example: 4 of 5 expected frames matched inside 8 actual frames gives 0.5.
        res.Fraction = (double)res.MatchedFrames / Math.Max(n, m);

        if (!res.Match)
        {
            int i = 0, j = 0;
            // This skips the common prefix. The first mismatch is classed by which single-step
            // skip keeps the longer LCS: dropping an expected frame means a frame is missing,
            // dropping an actual frame means one is extra, and a tie means a wrong frame.
            while (i < n && j < m && FramesEqual(exp[i], act[j])) { i++; j++; }
            if (i < n && j < m)
                res.DiffKind = lcs[i + 1, j] > lcs[i, j + 1] ? BehaviorDiffKind.MissingFrame
                    : lcs[i, j + 1] > lcs[i + 1, j] ? BehaviorDiffKind.ExtraFrame
                    : BehaviorDiffKind.WrongFrame;
            else
                res.DiffKind = i < n ? BehaviorDiffKind.MissingFrame : BehaviorDiffKind.ExtraFrame;
            res.FirstDiffIndex = i;
            res.ExpectedFrame = i < n ? exp[i] : "";
            res.ActualFrame = j < m ? act[j] : "";
            res.ActualFrameRaw = j < m ? rawAct[j] : "";
        }
        // Raw pin names are compared here, not normalized ones, so this flags outputs the
        // reference circuit never drives.
        res.ExtraOutputs = DistinctPinCount(rawAct) > DistinctPinCount(expected);
        return res;
    }

    // تسامح المقارنة: السطوع على سلم 0..1 بفارق ≤0.26 (حوالي مستوى واحد من 0..4)،
    // وسرعة المحرك (B/F) بفارق ≤0.03. الاتجاه وأسماء الأطراف وعدد القيم تبقى حرفية.
    private const double FrameBrightnessTolerance = 0.26;
    private const double MotorSpeedTolerance = 0.03;
    private const double TimingFractionSpan = 0.6;
    private const double TimingShapeThreshold = 0.12;
    private const int PenaltyPerMissingBlock = 2;

    private static (char dir, string rest) SplitDir(string val)
    {
        // Only a leading B, F or * is treated as a direction. Anything else leaves the value whole
        // with the direction '\0'.
        var dir = val.Length > 0 && (val[0] == 'B' || val[0] == 'F' || val[0] == '*') ? val[0] : '\0';
        return dir == '\0' ? (dir, val) : (dir, val[1..]);
    }

    /// <summary>مستوى السطوع 0..4 من قيمة الطرف؛ -1 لما ليس قيمة سطوع. القيمة 1 (HIGH) = المستوى 4.</summary>
    private static int TokenLevel(string raw)
    {
        var (dir, body) = SplitDir(raw);
        if (body == "1") return 4; // HIGH
        if (body.Length >= 2 && body[0] == '~' && int.TryParse(body[1..], out var shade)) return shade;
        if (body.Length >= 2 && body[0] == '%' && int.TryParse(body[1..], out var pct))
        {
            // النسبة المئوية تتحول لمستوى 0..4 (كل 25٪ مستوى)
            return (int)Math.Round(pct / 25.0);
        }
        return -1;
    }

    /// <summary>لمعان/سطوع بسلم واحد 0..1 للمكوّنات؛ -1 لغير المكوّن.</summary>
    private static double TokenBrightness(string raw)
    {
        var (dir, body) = SplitDir(raw);
        if (body == "1") return 1;
        if (body.Length >= 2 && body[0] == '~' && int.TryParse(body[1..], out var shade)) return shade / 4.0;
        if (body.Length >= 2 && body[0] == '%' && int.TryParse(body[1..], out var pct)) return pct / 100.0;
        return -1;
    }

    /// <summary>تطابق الإطار: نفس الأطراف بالترتيب نفسه، وقيمة كل طرف متساوية بتسامح السطوع أو سرعة المحرك.
    /// </summary>
    private static bool FramesEqual(string a, string b)
    {
        if (a == b) return true;
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        var ta = a.Split(',');
        var tb = b.Split(',');
        if (ta.Length != tb.Length) return false;
        for (int i = 0; i < ta.Length; i++)
        {
            var ka = ta[i].IndexOf('=');
            var kb = tb[i].IndexOf('=');
            // A token without "=" is compared as a literal string.
            if (ka < 0 || kb < 0) { if (ta[i] != tb[i]) return false; continue; }
            // Pin names must be identical and in the same position. Only the values get the
            // tolerance.
            if (ka != kb || !ta[i].AsSpan(0, ka).SequenceEqual(tb[i].AsSpan(0, kb))) return false;
            if (!TokenValuesEqual(ta[i][(ka + 1)..], tb[i][(kb + 1)..])) return false;
        }
        return true;
    }

    /// <summary>قيمة متطابقة = الاتجاه نفسه + سطوع/سرعة متقاربة؛ القيم غير الرقمية تُقارن حرفياً. ~سطوع و%٪ بعتبة السطوع، والمحرك B/F بعتبة السرعة (3٪)</summary>
    private static bool TokenValuesEqual(string a, string b)
    {
        if (a == b) return true;
        var (da, ba) = SplitDir(a);
        var (db, bb) = SplitDir(b);
        if (da != db) return false;
        var va = TokenBrightness(ba);
        var vb = TokenBrightness(bb);
        // If either side is not a numeric level, the bodies must match literally.
        if (va < 0 || vb < 0) return ba == bb;
        // The direction prefix must match exactly. Motor values use the tighter 0.03 tolerance.
        // Example: ~3 against %70 is 0.75 against 0.70, a difference of 0.05, which is equal as
        // brightness but not equal for a B/F motor.
        return Math.Abs(va - vb) <= (da is 'B' or 'F' ? MotorSpeedTolerance : FrameBrightnessTolerance);
    }

    /// <summary>أيزومورفية الخرج: نفس عدد الإطارات ونفس عدد الأطراف، وكل مخرج في الدائرة الصحيحة
    /// يقابله مخرج مختلف في المحاكاة بنفس عمود القيم عبر الإطارات، حتى لو اختلف رقم الطرف.
    /// </summary>
    public static bool OutputsIsomorphic(
        System.Collections.Generic.IReadOnlyList<string> expected,
        System.Collections.Generic.IReadOnlyList<string> actual)
    {
        if (expected.Count != actual.Count) return false;
        var exp = OutputColumns(expected);
        var act = OutputColumns(actual);
        if (exp.Count != act.Count) return false;
        var expNames = exp.Keys.ToList();
        var actNames = act.Keys.ToList();
        var edges = new List<int>[expNames.Count];
        for (int r = 0; r < expNames.Count; r++)
        {
            edges[r] = new List<int>();
            for (int c = 0; c < actNames.Count; c++)
            {
                // الأطراف المركّبة لا تقابل إلا نفسها بالاسم
                bool expTok = IsWholeCircuitToken(expNames[r]), actTok = IsWholeCircuitToken(actNames[c]);
                // Composite tokens (MOTORS/DRIVER) may pair only with the same name. Ordinary pins
                // may pair with any ordinary pin whose value column matches.
                if (expTok != actTok) continue;
                if (expTok && expNames[r] != actNames[c]) continue;
                if (ColumnsEqual(exp[expNames[r]], act[actNames[c]])) edges[r].Add(c);
            }
            // An expected output with no candidate column can never be matched, so the function
            // fails early.
            if (edges[r].Count == 0) return false;
        }
        var owner = new int[actNames.Count];
        Array.Fill(owner, -1);
        // This is Kuhn's augmenting-path bipartite matching. owner[c] is the expected row
        // currently holding actual column c. Success requires every expected row to get a distinct
        // actual column.
        bool Augment(int r, bool[] seen)
        {
            foreach (int c in edges[r])
            {
                if (seen[c]) continue;
                seen[c] = true;
                if (owner[c] < 0 || Augment(owner[c], seen)) { owner[c] = r; return true; }
            }
            return false;
        }
        for (int r = 0; r < expNames.Count; r++)
            if (!Augment(r, new bool[actNames.Count])) return false;
        return true;
    }

    /// <summary>أطراف مركّبة تغطي الدائرة كلها (المحرك/السائق = كل المحركات)</summary>
    private static bool IsWholeCircuitToken(string name) =>
        name == "MOTORS" || name == "DRIVER";

    private static Dictionary<string, string[]> OutputColumns(
        System.Collections.Generic.IReadOnlyList<string> frames)
    {
        var cols = new Dictionary<string, string[]>(StringComparer.Ordinal);
        for (int f = 0; f < frames.Count; f++)
        {
            if (string.IsNullOrEmpty(frames[f])) continue;
            foreach (var tok in frames[f].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int k = tok.IndexOf('=');
                var pin = k < 0 ? tok : tok[..k];
                if (!cols.TryGetValue(pin, out var col))
                    cols[pin] = col = new string[frames.Count];
                // A cell stays null for frames where the pin is absent, and an empty string when
                // the token has no value. ColumnsEqual requires absence to line up exactly.
                col[f] = k < 0 ? "" : tok[(k + 1)..];
            }
        }
        return cols;
    }

    private static bool ColumnsEqual(string[] a, string[] b)
    {
        // Both columns have the frame count as their length, because OutputsIsomorphic already
        // checked that the frame counts are equal.
        for (int i = 0; i < a.Length; i++)
        {
            if ((a[i] == null) != (b[i] == null)) return false;
            if (a[i] != null && !TokenValuesEqual(a[i], b[i])) return false;
        }
        return true;
    }

    /// <summary>عدد الأطراف المميّزة عبر الإطارات كلها.</summary>
    private static int DistinctPinCount(System.Collections.Generic.List<string> frames)
    {
        var set = new System.Collections.Generic.HashSet<string>();
        foreach (var f in frames)
        {
            if (string.IsNullOrEmpty(f)) continue;
            foreach (var tok in f.Split(',', StringSplitOptions.None))
            {
                int k = tok.IndexOf('=');
                set.Add(k < 0 ? tok : tok[..k]);
            }
        }
        return set.Count;
    }


    /// <summary>تسمية عربية لإطار واحد: أسماء الأطراف فقط بترتيب الظهور.</summary>
    public static string FramePinsAr(string rawFrame)
    {
        if (rawFrame == null) return "";
        var pins = rawFrame.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => { int k = t.IndexOf('='); return k < 0 ? t : t[..k]; });
        return string.Join("، ", pins);
    }


    /// <summary>وصف حركة المحركات بالعربية من القيمة المجمّعة في الإطار (*F‹عدد›B‹عدد›): أمام/خلف/الاثنين.</summary>
    public static string MotorMotionAr(string frame)
    {
        string Many(int n, string dir) => n == 1 ? "محرك واحد بيلف " + dir : $"{n} محركات بيلفّوا {dir}";
        if (string.IsNullOrEmpty(frame)) return "";
        foreach (var tok in frame.Split(',', StringSplitOptions.None))
        {
            int k = tok.IndexOf('=');
            if (k < 0) continue;
            var v = tok[(k + 1)..];
            // This expects a combined value of the form *F<count>B<count>, which needs at least 5
            // characters. Tokens that do not parse, or where both counts are zero, are skipped and
            // the next one is tried.
            if (v.Length < 5 || v[0] != '*' || v[1] != 'F') continue;
            int bi = v.IndexOf('B');
            // bi must be at least 3 so there is at least one digit between F and B.
            if (bi < 3 || !int.TryParse(v.Substring(2, bi - 2), out var f)
                || !int.TryParse(v[(bi + 1)..], out var b) || f + b == 0) continue;
            if (b == 0) return Many(f, "للأمام");
            if (f == 0) return Many(b, "للخلف");
            return Many(f, "للأمام") + " و" + Many(b, "للخلف");
        }
        return "";
    }

    /// <summary>قنوات المحركات في إطار: (اتجاه، سرعة) مرتّبة بالاتجاه ثم السرعة حتى تتقابل القنوات بالترتيب.</summary>
    private static System.Collections.Generic.List<(char dir, double speed)> MotorChannels(string frame)
    {
        var list = new System.Collections.Generic.List<(char dir, double speed)>();
        if (string.IsNullOrEmpty(frame)) return list;
        foreach (var tok in frame.Split(',', StringSplitOptions.None))
        {
            int k = tok.IndexOf('=');
            if (k < 0) continue;
            var (dir, body) = SplitDir(tok[(k + 1)..]);
            if (dir != 'B' && dir != 'F') continue; // ليست قناة محرك
            double sp = TokenBrightness(body);
            // This sorts by direction and then speed, so channels pair up by rank rather than by
            // pin. Swapping which pin carries which speed therefore does not count as a
            // difference.
            list.Add((dir, sp < 0 ? 0 : sp)); // سرعة غير مفهومة تُعد 0
        }
        list.Sort((x, y) => x.dir != y.dir ? x.dir.CompareTo(y.dir) : x.speed.CompareTo(y.speed));
        return list;
    }

    /// <summary>رسالة فرق سرعة المحرك عندما يتطابق عدد القنوات والفرق الأكبر يتعدّى التسامح؛ وإلا نص فارغ.</summary>
    public static string MotorSpeedMismatchAr(string expected, string actual)
    {
        var e = MotorChannels(expected);
        var a = MotorChannels(actual);
        if (e.Count == 0 || e.Count != a.Count) return "";
        double worst = 0;
        int at = -1;
        for (int i = 0; i < e.Count; i++)
        {
            double d = Math.Abs(e[i].speed - a[i].speed);
            if (d > worst) { worst = d; at = i; }
        }
        // لا رسالة داخل تسامح السرعة (3٪)
        if (at < 0 || worst <= MotorSpeedTolerance) return "";
        // Speeds on the 0..1 scale are shown to the student on the PWM 0..255 scale. Example: 0.5
        // becomes 128.
        int wantedPwm = (int)Math.Round(e[at].speed * 255);
        int actualPwm = (int)Math.Round(a[at].speed * 255);
        var dirWord = a[at].speed > e[at].speed ? "أسرع" : "أبطأ";
        // جملتان قصيرتان: القيمتان بمقياس 0..255 + نصيحة أين تُغيَّر القيمة.
        return $"سرعة المحرك مش زي المطلوب: المفروض حوالي {wantedPwm} وعندك حوالي {actualPwm} " +
               $"— يعني المحرك بيلف {dirWord} من المطلوب.\n" +
               "💡 اتجاه اللف صح، القيمة بس هي الغلط — غيّر رقم «السرعة» في بلوك المحرك.";
    }

    /// <summary>الاتجاهات مبدّلة بين المحركات: الإطاران مختلفان لكن لهما نفس عدد القنوات للأمام وللخلف
    /// بنفس السرعات، والمرجع فيه اتجاهان مختلفان.</summary>
    public static bool MotorDirectionFlipped(string expected, string actual)
    {
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(actual)) return false;
        if (expected == actual) return false; // أصلاً صحيح
        var e = MotorChannels(expected);
        var a = MotorChannels(actual);
        if (e.Count == 0 || e.Count != a.Count) return false;
        // If every reference channel has the same direction, the sorted lists cannot differ only
        // by a flip.
        if (e.All(c => c.dir == e[0].dir)) return false;      // كل المحركات باتجاه واحد: لا تبديل ممكن
        for (int i = 0; i < e.Count; i++)
            if (e[i].dir != a[i].dir || Math.Abs(e[i].speed - a[i].speed) > MotorSpeedTolerance) return false;
        return true;
    }

    /// <summary>شيل قيم المكوّنات (محركات/سائق وأي قيمة باتجاه * أو B أو F) من كل إطار.</summary>
    public static System.Collections.Generic.List<string> StripMotorTokens(System.Collections.Generic.List<string> frames)
    {
        return (frames ?? new System.Collections.Generic.List<string>()).Select(f =>
            string.Join(",", (f ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(t =>
            {
                int k = t.IndexOf('=');
                if (k < 0) return true;
                var pin = t[..k];
                if (pin.StartsWith("MOTOR", StringComparison.Ordinal) || pin.StartsWith("DRIVER", StringComparison.Ordinal)) return false;
                var (dir, _) = SplitDir(t[(k + 1)..]);
                return dir is not ('*' or 'B' or 'F');
            }))).ToList();
    }

    /// <summary>
    /// This counts comma-separated tokens, not frames. Empty tokens are kept.
    /// </summary>
    public static int FrameCount(string frame) =>
        string.IsNullOrEmpty(frame) ? 0 : frame.Split(',', StringSplitOptions.None).Length;

    /// <summary>تقسيم التسمية عن القيمة: "p0=H" → ("p0","=H")</summary>
    private static (string name, string rest) SplitToken(string token)
    {
        int k = token.IndexOf('=');
        return k < 0 ? (token, "") : (token[..k], token[k..]);
    }

    /// <summary>ترقيم الأطراف حسب أول ظهور (p0، p1…) مع فرز القيم داخل كل إطار، فلا يؤثر رقم الطرف
    /// الموصَّل فعلاً على المقارنة.
    /// </summary>
    private static List<string> NormalizeByFirstUse(System.Collections.Generic.List<string> frames)
    {
        var map = new Dictionary<string, int>();
        int next = 0;
        var result = new System.Collections.Generic.List<string>(frames.Count);
        foreach (var f in frames)
        {
            if (string.IsNullOrEmpty(f)) { result.Add(""); continue; }
            var toks = f.Split(',', StringSplitOptions.None);
            var tagged = new System.Collections.Generic.List<string>(toks.Length);
            foreach (var tok in toks)
            {
                var (name, rest) = SplitToken(tok);
                if (!map.TryGetValue(name, out int idx)) { idx = next++; map[name] = idx; }
                tagged.Add($"p{idx}{rest}");
            }
            // Tokens inside a frame are sorted after renaming, so the order in which pins were
            // written does not affect equality. FramesEqual compares tokens position by position.
            tagged.Sort(StringComparer.Ordinal);
            result.Add(string.Join(",", tagged));
        }
        return result;
    }

    /// <summary>ترقيم الأطراف حسب ملف كل طرف عبر الإطارات (مستوى 0..4 في كل إطار، '.' للغياب، 'x' لغير المفهوم):
    /// الترتيب بشكل الظهور ثم بالمستويات ثم بالاسم، مع فرز القيم داخل كل إطار.
    /// </summary>
    private static List<string> NormalizeByProfile(System.Collections.Generic.List<string> frames)
    {
        int n = frames.Count;
        var entries = new System.Collections.Generic.List<(string pin, string rest)>[n];
        var profile = new Dictionary<string, char[]>();
        for (int i = 0; i < n; i++)
        {
            var list = new System.Collections.Generic.List<(string, string)>();
            if (!string.IsNullOrEmpty(frames[i]))
                foreach (var tok in frames[i].Split(',', StringSplitOptions.None))
                {
                    var (pin, rest) = SplitToken(tok);
                    list.Add((pin, rest));
                    if (!profile.TryGetValue(pin, out var col))
                        profile[pin] = col = Enumerable.Repeat('.', n).ToArray();
                    // A token with no "=value" or with a bare "=" is treated as level 4, the same
                    // as HIGH.
                    int lvl = rest.Length > 1 ? TokenLevel(rest[1..]) : 4;
                    col[i] = lvl < 0 ? 'x' : (char)('0' + lvl); // غير مفهوم ⇒ حرف خاص
                }
            entries[i] = list;
        }
        var map = new Dictionary<string, int>();
        foreach (var p in profile.Keys
            .OrderBy(p => new string(Array.ConvertAll(profile[p], c => c == '.' ? '.' : '#')), StringComparer.Ordinal)
            .ThenBy(p => new string(profile[p]), StringComparer.Ordinal)
            .ThenBy(p => p, StringComparer.Ordinal))
            map[p] = map.Count;
        var result = new System.Collections.Generic.List<string>(n);
        for (int i = 0; i < n; i++)
        {
            if (entries[i].Count == 0) { result.Add(""); continue; }
            var tagged = entries[i].Select(t => $"p{map[t.pin]}{t.rest}").ToList();
            tagged.Sort(StringComparer.Ordinal);
            result.Add(string.Join(",", tagged));
        }
        return result;
    }

    // ===================== توقيت الإطارات =====================
    /// <summary>
    /// نتيجة مقارنة التوقيت: هل للمرجع توقيت متغيّر، هل الطالب خارج التسامح، ونسبة التطابق 0..1.
    /// </summary>
    public class TimingResult
    {
        public double Fraction = 1.0;       // نسبة تطابق التوقيت 0..1
        public bool Meaningful;              // مدد المرجع متغيّرة بين الإطارات
        public int Reason = -1;              // الإطار الأشدّ انحرافاً، أو -2 المدة الكلية مختلفة، أو -3 الطالب بلا زمن
        public bool StudentLonger;            // الطالب أطول (أبطأ) من المطلوب
        public bool Off;                      // خارج التسامح
    }

    /// <summary>توقيت الطالب مقابل مدد المرجع. لو مدد المرجع شبه ثابتة تُقارن المدة الكلية فقط (بين ⅔ و1.5 مقبول)،
    /// وإلا يُقارن توزيع المدد كنسبة من الزمن الكلي لكل إطار.</summary>
    public static TimingResult CompareTiming(System.Collections.Generic.List<int> expected, System.Collections.Generic.List<int> actual)
    {
        var outRes = new TimingResult();
        if (expected == null || expected.Count == 0) return outRes;
        // Timing is compared only when the frame counts match one to one. Otherwise the result
        // keeps its defaults: not Meaningful, Fraction 1.
        if (actual == null || actual.Count != expected.Count) return outRes;
        // Negative durations are clamped to 0 before summing.
        double[] exp = expected.Select(t => (double)Math.Max(0, t)).ToArray();
        double[] act = actual.Select(t => (double)Math.Max(0, t)).ToArray();
        double totalExp = exp.Sum();
        if (totalExp <= 0) return outRes;
        double totalAct = act.Sum();
        var meaningful = TimingVaries(exp);
        outRes.Meaningful = meaningful;
        // A student total of zero while the reference has time is reported as Reason -3 with
        // Fraction 0.
        if (totalAct <= 0) { outRes.Off = true; outRes.Fraction = 0; outRes.Reason = -3; return outRes; }

        if (!meaningful)
        {
            double ratio = totalAct / totalExp;
            // A ratio between two thirds and 1.5 counts as on time. Beyond that, the fraction
            // falls off by log distance: a ratio of 3 or 1/3 scores 0. Example: a ratio of 2 gives
            // 1 − ln2/ln3 ≈ 0.37.
            if (ratio is > 1.5 or < 2.0 / 3.0)
            {
                outRes.Off = true;
                outRes.Reason = -2;
                outRes.StudentLonger = ratio > 1;
                outRes.Fraction = Math.Clamp(1 - Math.Abs(Math.Log(ratio)) / Math.Log(3), 0, 1);
            }
            return outRes;
        }

        // توزيع المدد كنسبة من الزمن الكلي: مجموع الفروق وأكبر فرق لإطار واحد
        double maxDiff = 0, worstFrac = 0;
        int worstIdx = 0;
        for (int i = 0; i < exp.Length; i++)
        {
            // Each frame's share of its own total is compared, so a uniformly slower or faster run
            // with the same rhythm still matches.
            double fe = exp[i] / totalExp, fa = act[i] / totalAct;
            double d = Math.Abs(fe - fa);
            maxDiff += d;
            if (d > worstFrac) { worstFrac = d; worstIdx = i; }
        }
        // مجموع فروق 0 ⇒ تطابق تام، و0.6 فأكثر ⇒ صفر
        outRes.Fraction = Math.Clamp(1 - maxDiff / TimingFractionSpan, 0, 1);
        // خارج التسامح: مجموع الفروق فوق 0.12 أو إطار واحد فوق 0.15
        outRes.Off = maxDiff > TimingShapeThreshold || worstFrac > 0.15;
        outRes.Reason = worstIdx;
        // StudentLonger here means the worst frame takes a larger share of the student's time, not
        // a longer absolute time.
        outRes.StudentLonger = (act[worstIdx] / totalAct) > (exp[worstIdx] / totalExp);
        return outRes;
    }

    /// <summary>هل المدد متغيّرة؟ نعم لو فيها صفر بين مدد غير صفرية، أو أكبر مدة تزيد عن أصغرها × 1.35.</summary>
    private static bool TimingVaries(double[] t)
    {
        double min = double.MaxValue, max = 0;
        foreach (var v in t) { min = Math.Min(min, v); max = Math.Max(max, v); }
        if (max <= 0) return false;          // كل الأزمنة صفر
        if (min <= 0) return true;           // صفر ضمن غير صفر ⇒ متغيّر
        // Durations vary only when the longest exceeds the shortest by more than 35%. Example: 100
        // and 130 are steady, while 100 and 140 vary.
        return max > min * 1.35;
    }

    // ===================== المسار التناظري (سطوع/سرعة عبر الإطارات) =====================
    /// <summary>نتيجة مقارنة المسار التناظري: متوسط الانحراف وأسوأ إطار واتجاه انحراف الطالب.</summary>
    public class AnalogResult
    {
        public bool Meaningful;     // قيمة طرف واحد على الأقل في المرجع تتغيّر بأكثر من 0.2
        public bool Off;            // الأطراف متطابقة لكن الانحراف فوق العتبة
        public double Drift;        // أكبر متوسط فرق لطرف عبر الإطارات (0 = لا فرق)
        public bool StudentBrighter; // الطالب أعلى من المرجع في أسوأ إطار
        public int WorstFrame = -1;  // الإطار صاحب أكبر فرق للطرف الأسوأ
    }

    /// <summary>عتبة متوسط الانحراف التناظري على سلم 0..1.
    /// </summary>
    private const double AnalogDriftThreshold = 0.08;

    /// <summary>
    /// مقارنة المسار التناظري بعد ترقيم الأطراف بأول استخدام: لكل طرف متغيّر في المرجع يُحسب متوسط
    /// الفرق عن الطالب عبر الإطارات، ويُعتبر خارجاً لو الأطراف متطابقة والانحراف فوق العتبة.
    /// </summary>
    public static AnalogResult CompareAnalogTrajectory(
        System.Collections.Generic.List<string> expected,
        System.Collections.Generic.List<string> actual)
    {
        Dictionary<string, double> Levels(string frame)
        {
            var levels = new Dictionary<string, double>();
            if (string.IsNullOrEmpty(frame)) return levels;
            foreach (var tok in frame.Split(',', StringSplitOptions.None))
            {
                int k = tok.IndexOf('=');
                if (k >= 0) levels[tok[..k]] = TokenBrightness(tok[(k + 1)..]);
            }
            return levels;
        }

        if (expected == null || actual == null || expected.Count == 0 || expected.Count != actual.Count)
            return new AnalogResult();
        var relEx = NormalizeByFirstUse(expected);
        var relAc = NormalizeByFirstUse(actual);
        var maxDiff = new System.Collections.Generic.Dictionary<string, (double sum, int n, double min, double max, double worst, int at, bool sign)>();
        bool structMatch = true;
        for (int f = 0; f < relEx.Count; f++)
        {
            var exLevels = Levels(relEx[f]);
            var acLevels = Levels(relAc[f]);
            // Structure must match frame by frame, meaning the same number of pins and the same
            // normalized names. Otherwise drift is still measured but never reported as Off.
            if (exLevels.Count != acLevels.Count || !exLevels.Keys.All(acLevels.ContainsKey)) structMatch = false;
            foreach (var pair in exLevels)
            {
                var (pin, level) = pair;
                if (level < 0) continue; // ليست قيمة سطوع/سرعة
                // A pin that is missing or non-numeric on the student side counts as level 0.
                double got = acLevels.TryGetValue(pin, out var g) && g >= 0 ? g : 0;
                double d = Math.Abs(level - got);
                // Each pin accumulates the sum and count of differences, the reference min and
                // max, and the frame with the largest difference along with the sign of the
                // student side there.
                var cur = maxDiff.TryGetValue(pin, out var mm) ? mm : (sum: 0.0, n: 0, min: level, max: level, worst: 0.0, at: f, sign: got > level);
                cur = (cur.sum + d, cur.n + 1, Math.Min(cur.min, level), Math.Max(cur.max, level), cur.worst, cur.at, cur.sign);
                if (d > cur.worst) cur = (cur.sum, cur.n, cur.min, cur.max, d, f, got > level);
                maxDiff[pin] = cur;
            }
        }
        bool meaningful = false;
        double drift = 0;
        int worstFrame = -1;
        bool studentBrighter = false;
        foreach (var m in maxDiff.Values)
        {
            // Pins whose reference level spans 0.2 or less are ignored. Example: ~0..~1 spans 0.25
            // and counts.
            if (m.max - m.min <= 0.2)
                continue; // الطرف شبه ثابت في المرجع
            meaningful = true;
            // The worst pin is chosen by average difference, and WorstFrame is the largest
            // single-frame difference of that pin.
            double avg = m.n > 0 ? m.sum / m.n : 0;
            if (avg > drift)
            {
                drift = avg;
                worstFrame = m.at;
                studentBrighter = m.sign;
            }
        }
        var outRes = new AnalogResult
        {
            Drift = drift,
            Meaningful = meaningful,
            Off = meaningful && structMatch && drift > AnalogDriftThreshold,
            StudentBrighter = studentBrighter,
            WorstFrame = worstFrame,
        };
        return outRes;
    }

    // ===================== درجة البرمجة (من الكود نفسه) =====================
    /// <summary>نتيجة درجة البرمجة: النقاط (على 10) وتفصيل كل بلوك مطلوب.</summary>
    public class CodeScoreResult
    {
        public int Score { get; set; }                 // 0..10
        public List<(string label, bool ok)> Checks { get; } = new();
    }

    /// <summary>
    /// درجة البرمجة من البلوكات المطلوبة: -2 لكل بلوك مطلوب ناقص (ولكل نسخة ناقصة منه)، أرضية صفر، و10 لو لا
    /// متطلب برمجي. بلوكات البداية والحلقات الدائمة لا تُحسب.
    /// </summary>
    public static CodeScoreResult ScoreCode(System.Collections.Generic.IEnumerable<CodeBlock> studentBlocks,
        Dictionary<string, int> required)
    {
        var outRes = new CodeScoreResult();
        // A challenge with no required blocks gives full code marks regardless of the student's
        // blocks.
        if (required.Count == 0) { outRes.Score = 10; return outRes; } // لا بلوكات مطلوبة في هذا التحدّي
        var counts = CountBlocks(studentBlocks);
        int missing = 0;
        // Required blocks are sorted by key so the checklist order is stable.
        foreach (var (type, want) in required.OrderBy(kv => kv.Key))
        {
            int have = counts.GetValueOrDefault(type);
            bool ok = have >= want;
            // Each missing copy costs a penalty. Example: want 3 and have 1 gives 2 missing, for a
            // score of 10 − 4 = 6.
            missing += Math.Max(0, want - have);
            string name = want > 1 ? $"{LabelAr(type)} ×{want} (عندك {Math.Min(have, want)})" : LabelAr(type);
            outRes.Checks.Add((name, ok));
        }
        outRes.Score = Math.Max(0, 10 - PenaltyPerMissingBlock * missing);
        return outRes;
    }
}
