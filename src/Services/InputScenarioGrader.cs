using System;
using System.Collections.Generic;
using System.Linq;
using CylaRex.Models;

namespace CylaRex.Services
{
    // بيصحح دايرة الطالب بإنه يجرب تركيبات المداخل (مفعّل / مش مفعّل)
    // ويقارن المخرجات بتسجيلات المعلم لنفس التركيبات
    // مداخل الطالب ممكن تكون بأسماء أو ترتيب مختلف، فبندور على أنسب توزيع ليها
    public static class InputScenarioGrader
    {
        // "سيناريو / تجربة" بنسجلها
        // كل تجربة بتحط مداخل معينة في وضع النشاط والباقي في وضع الخمول ونسجل السلسلة اللي بتتكتب
        public sealed class ScenarioSet
        {
            public List<string> Channels { get; init; } = new List<string>();
            public Dictionary<int, List<string>> Traces { get; init; } = new Dictionary<int, List<string>>();
        }

        // نتيجة التصحيح
        public sealed class Result
        {
            public bool Match;
            public bool OutputsSwapped;
            public CircuitChallengeEvaluator.BehaviorResult Fail;
            public bool FailIsIdle;
            public double Fraction = 1.0;
            public string FailScenarioAr = "";
        }

        // من غير ما نغيّر أي مدخل
        public static readonly IReadOnlyDictionary<string, bool> NoOverrides =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        // أقصى عدد مداخل بنجرب تجاربها كلها 2^n = 64 
        public const int MaxExhaustiveChannels = 6;

        // أقصى عدد مداخل بنتعامل معاه؛ فوق الـ 6 بنجرب جزء بس من التركيبات
        public const int MaxChannels = 8;

        // حدود البحث عن توزيع المداخل: الأول للتطابق الكامل والتاني لحساب الدرجة الجزئية
        private const int PerfectSearchBudget = 5000;
        private const int CreditSearchBudget = 20000;
        // بنشغّل الدايرة من غير تغيير عشان نعرف أسماء المداخل، وبعدين نسجل كل تركيبة؛ ولو ظهرت مداخل جديدة بنعيد
        public static ScenarioSet Explore(Func<IReadOnlyDictionary<string, bool>, bool, (List<string> Frames, IReadOnlyCollection<string> KeyNames)> trace)
        {
            var keyNames = new SortedSet<string>(StringComparer.Ordinal);
            // The idle circuit is traced twice, with the flag false and then true, and the input
            // names of both runs are merged.
            keyNames.UnionWith(trace(NoOverrides, false).KeyNames);
            keyNames.UnionWith(trace(NoOverrides, true).KeyNames);

            var set = new ScenarioSet();
            for (var pass = 0; pass < 2 * MaxChannels; pass++)
            {
                // Channels are the first eight names in ordinal order, so the same circuit always
                // gets the same bit positions whichever run found its inputs.
                var channels = keyNames.Take(MaxChannels).ToList();
                var traces = new Dictionary<int, List<string>>();
                foreach (var mask in ScenarioMasks(channels.Count))
                {
                    var (frames, names) = trace(Overrides(channels, mask), false);
                    traces[mask] = frames;
                    keyNames.UnionWith(names);
                }
                set = new ScenarioSet { Channels = channels, Traces = traces };
                // A mask run can show input names the idle run never read. If that changes the
                // first eight, every trace is recorded again, for at most 16 passes.
                if (keyNames.Take(MaxChannels).SequenceEqual(channels)) break;
            }
            return set;
        }

        // لحد 6 مداخل بنجرب كل التركيبات؛ فوق كده بنكتفي بالتركيبات اللي فيها مدخلين مفعّلين أو أقل،
        // أو كل المداخل مفعّلة أو كلها إلا واحد
        public static IEnumerable<int> ScenarioMasks(int channelCount)
        {
            // A negative count clamps to 0 and yields the single all-idle mask 0. Counts above 8
            // act as 8.
            var n = Math.Clamp(channelCount, 0, MaxChannels);
            for (var mask = 0; mask < (1 << n); mask++)
            {
                var pressed = System.Numerics.BitOperations.PopCount((uint)mask);
                // With 7 inputs this keeps 1+7+21 low masks plus 7+1 high ones, 37 of 128. With 8
                // it keeps 46 of 256.
                if (n <= MaxExhaustiveChannels || pressed <= 2 || pressed >= n - 1)
                    yield return mask;
            }
        }

        // المداخل اللي البت بتاعها 1 في الـ mask في النشاط والباقي في وضع الخمول 
        public static Dictionary<string, bool> Overrides(IReadOnlyList<string> channels, int mask)
        {
            var ov = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Names past the eighth are left out of the dictionary, so the circuit keeps its
            // default state for them.
            for (var i = 0; i < channels.Count && i < MaxChannels; i++)
                ov[channels[i]] = (mask & (1 << i)) != 0;
            return ov;
        }

        // بيحول النتائج لاشكال مخزنة
        public static Dictionary<string, List<string>> ToStored(ScenarioSet set)
        {
            var stored = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // With no inputs nothing is stored, even though the idle trace for mask 0 exists.
            if (set.Channels.Count == 0) return stored;
            foreach (var (mask, frames) in set.Traces)
            {
                // Bit i of the mask becomes character i+1, lowest input first. For example, mask 5
                // with 3 inputs is stored as "m101".
                var bits = new char[set.Channels.Count + 1];
                bits[0] = 'm';
                for (var i = 0; i < set.Channels.Count; i++) bits[i + 1] = (mask & (1 << i)) != 0 ? '1' : '0';
                stored[new string(bits)] = frames;
            }
            return stored;
        }

        static bool TryParseKey(string key, out int mask, out int channels)
        {
            // بيقرا مفتاح زي m011011: أول حرف m وبعده بت لكل مدخل (8 مداخل على الأكثر)

            mask = 0;
            // If the key is empty, this gives -1 and the key is rejected before key[0] is read.
            channels = key.Length - 1;
            if (channels < 1 || channels > MaxChannels || key[0] != 'm') return false;
            for (var i = 0; i < channels; i++)
            {
                if (key[i + 1] == '1') mask |= 1 << i;
                else if (key[i + 1] != '0') return false;
            }
            return true;
        }

        public static bool AnyOutput(IEnumerable<List<string>> signatures)
            => signatures.Any(frames => frames is not null && frames.Any(f => !string.IsNullOrEmpty(f)));

        // بيقارن المعلم بالطالب تجربة تجربة بعد ما يلاقي أنسب توزيع لمداخل الطالب
        // وبيرجع التطابق، أو الدرجة الجزئية وأول تجربة فاشلة موصوفة كنص مفهوم
        public static Result Grade(
            IReadOnlyDictionary<string, List<string>> expectedByInputs,
            IReadOnlyList<string> teacherChannels,
            IReadOnlyList<string> studentChannels,
            Func<int, List<string>> studentTrace,
            IReadOnlyList<(List<string> Expected, List<string> Actual)> fixedPairs,
            Func<string, bool?>? pressedWhenActive = null)
        {
            // جدول التسجيلات اللي عند المعلم 
            var expected = new Dictionary<int, List<string>>();
            var k = 0;
            foreach (var (key, frames) in expectedByInputs)
            {
                if (!TryParseKey(key, out var mask, out var channels)) continue;
                // The first key that parses sets k. Keys with a different input count are skipped,
                // so iteration order decides which width wins.
                if (expected.Count == 0) k = channels;
                else if (channels != k) continue;
                // بناخد بس المفاتيح اللي بنفس عدد مداخل أول مفتاح
                expected[mask] = frames ?? new List<string>();
            }
            // Masks are sorted so the combined traces in TryWhole are joined in one fixed order.
            var masks = expected.Keys.OrderBy(m => m).ToList();

            // عدد مداخل الطالب اللي بنقدر نتحكم فيها (8 على الأكثر)
            var n = Math.Min(studentChannels.Count, MaxChannels);

            // بنخزن مخرجات الطالب لكل تركيبة عشان منشغلش نفس التجربة مرتين
            var studentCache = new Dictionary<int, List<string>>();
            List<string> StudentFrames(int mask)
                => studentCache.TryGetValue(mask, out var cached) ? cached : studentCache[mask] = studentTrace(mask) ?? new List<string>();

            // بيحوّل تركيبة المعلم لتركيبة الطالب حسب التوزيع p (‎-1 يعني المدخل مالوش مقابل عند الطالب)
            int Mapped(int teacherMask, int[] p)
            {
                var mask = 0;
                for (var t = 0; t < k; t++)
                    if ((teacherMask & (1 << t)) != 0 && p[t] >= 0) mask |= 1 << p[t];
                return mask;
            }

            // هل مخرجات تجربة المعلم t شبه مخرجات تجربة الطالب s
            var pairOk = new Dictionary<(int T, int S), bool>();
            bool PairOk(int t, int s)
                => pairOk.TryGetValue((t, s), out var ok)
                    ? ok : pairOk[(t, s)] = CircuitChallengeEvaluator.OutputsIsomorphic(expected[t], StudentFrames(s));

            // Each combination can match on its own while the whole run still fails. Joining every
            // trace and the fixed pairs checks that one output mapping holds for all of them
            // together.
            bool TryWhole(int[] p)
            {
                var expectedFrames = new List<string>();
                var actualFrames = new List<string>();
                foreach (var mask in masks)
                {
                    expectedFrames.AddRange(expected[mask]);   // الصح اللي عند المعلم
                    actualFrames.AddRange(StudentFrames(Mapped(mask, p)));    // مخرجات الطالب للتركيبة المقابلة
                }
                foreach (var (exp, act) in fixedPairs)
                {
                    expectedFrames.AddRange(exp);
                    actualFrames.AddRange(act);
                }
                return CircuitChallengeEvaluator.OutputsIsomorphic(expectedFrames, actualFrames);
            }

            // لكل مدخل عند المعلم بنجرب الأول مدخل الطالب اللي بنفس الاسم، وآخر اختيار إنه مالوش مقابل
            var order = new int[k][];
            for (var t = 0; t < k; t++)
            {
                var name = t < teacherChannels.Count ? teacherChannels[t] : null;
                // Student inputs with the teacher's name come first, and -1 (no partner) comes
                // last. The greedy first result therefore prefers matching names.
                order[t] = Enumerable.Range(0, n).OrderBy(s => studentChannels[s] == name ? 0 : 1).Append(-1).ToArray();
            }
            var perm = new int[k];
            var used = new bool[n];

            // التجارب مقسمة حسب أعلى مدخل مفعّل فيها عشان نفحصها أول ما المدخل ده يتوزع
            var byTop = new List<int>[k];
            for (var t = 0; t < k; t++) byTop[t] = new List<int>();
            foreach (var mask in masks)
                if (mask != 0) byTop[31 - System.Numerics.BitOperations.LeadingZeroCount((uint)mask)].Add(mask);

            // بيجرب كل توزيعات مداخل المعلم على مداخل الطالب لحد ما visit ترجع true
            bool Search(int i, Func<int, bool> accept, Func<bool> visit)
            {
                // A full assignment is reached here. If visit returns false, the search backtracks
                // and keeps looking.
                if (i == k) return visit();
                foreach (var s in order[i])
                {
                    if (s >= 0 && used[s]) continue;
                    perm[i] = s;
                    // used is set before recursing and cleared afterwards, so a student input is
                    // never given to two teacher inputs in one assignment.
                    if (s >= 0) used[s] = true;
                    var found = accept(i) && Search(i + 1, accept, visit);
                    if (s >= 0) used[s] = false;
                    if (found) return true;
                }
                return false;
            }

            // الأول بندور على توزيع يطابق كل التجارب
            var fixedOk = fixedPairs.All(p => CircuitChallengeEvaluator.OutputsIsomorphic(p.Expected, p.Actual));
            var tried = 0;
            // This prunes a branch as soon as any combination ending at input i fails on its own,
            // or once the budget is spent.
            var tryPerm = new Func<int, bool>(i => tried < PerfectSearchBudget && byTop[i].All(t => PairOk(t, Mapped(t, perm))));
            var toTry = new Func<bool>(() => ++tried <= PerfectSearchBudget && TryWhole(perm));

            // Mask 0 belongs to no byTop list, so the all-idle case is checked here, before the
            // search starts.
            if (fixedOk && (!expected.ContainsKey(0) || PairOk(0, 0)) && Search(0, tryPerm, toTry))
                return new Result { Match = true };

            // لو مفيش تطابق بنقارن السلوك تجربة تجربة عشان الدرجة الجزئية
            var compared = new Dictionary<(int T, int S), CircuitChallengeEvaluator.BehaviorResult>();
            CircuitChallengeEvaluator.BehaviorResult Compared(int t, int s)
                => compared.TryGetValue((t, s), out var result)
                    ? result : compared[(t, s)] = CircuitChallengeEvaluator.CompareBehavior(expected[t], StudentFrames(s));

            var best = new int[k];
            var bestCredit = -1.0;
            var scored = 0;

            // بنختار التوزيع اللي بياخد أعلى درجة
            Search(0, _ => true, () =>
            {
                var credit = 0.0;
                foreach (var mask in masks)
                {
                    var s = Mapped(mask, perm);
                    // A combination that matches counts as 1. Otherwise its partial behaviour
                    // fraction is used, so credit runs from 0 to masks.Count.
                    credit += PairOk(mask, s) ? 1.0 : Compared(mask, s).Fraction;
                }
                if (credit > bestCredit)
                {
                    bestCredit = credit;
                    perm.CopyTo(best, 0);
                }
                // Stop after 20000 full assignments or on a perfect score. The earliest assignment
                // with the highest credit is kept.
                return ++scored >= CreditSearchBudget || bestCredit >= masks.Count;
            });

            // بنشيل من الدرجة اللي الطالب كان هياخدها لو الدايرة مبتطلعش حاجة خالص
            double FixCredit(double credit)
            {
                if (masks.Count == 0) return 1.0;
                var nothing = new List<string> { "" };
                // Baseline is the credit a circuit would get with one empty output frame for every
                // combination.
                var baseline = masks.Sum(t => CircuitChallengeEvaluator.OutputsIsomorphic(expected[t], nothing)
                    ? 1.0 : CircuitChallengeEvaluator.CompareBehavior(expected[t], nothing).Fraction);
                // If silence already scores full marks, the rescaling would divide by zero, so the
                // plain ratio is used instead.
                if (baseline >= masks.Count) return credit / masks.Count;
                // Credit is rescaled so the baseline scores 0 and all combinations score 1. For
                // example, with 4 masks, baseline 1 and credit 2.5, the result is 0.5.
                return Math.Clamp((credit - baseline) / (masks.Count - baseline), 0.0, 1.0);
            }

            var graded = new Result { Fraction = FixCredit(bestCredit) };
            var badMask = masks.FirstOrDefault(t => !PairOk(t, Mapped(t, best)), -1);
            if (badMask < 0)
            {
                // Every combination matches on its own here. A combined match can still succeed
                // with the best credit mapping, even when the budgeted perfect search missed it.
                if (fixedOk && TryWhole(best))
                {
                    return new Result { Match = true };
                }
                // كل تجربة لوحدها صح، فالغلط في المخرجات الثابتة أو في ترتيب المخرجات
                graded.OutputsSwapped = fixedOk;
                return graded;
            }

            var studentMask = Mapped(badMask, best);
            graded.Fail = Compared(badMask, studentMask);
            graded.FailIsIdle = badMask == 0;
            graded.FailScenarioAr = DescribeAr(badMask, studentMask, best, teacherChannels, studentChannels, n, pressedWhenActive);
            return graded;
        }

        // بيوصف التجربة الفاشلة بمداخل الطالب 
        static string DescribeAr(int teacherMask, int studentMask, int[] p, IReadOnlyList<string> teacherChannels,
            IReadOnlyList<string> studentChannels, int m, Func<string, bool?>? pressedWhenActive)
        {
            if (m == 0)
            {
                if (teacherMask == 0) return "مفيش ولا مدخل مفعّل";
                // الطالب مالوش مداخل، فبنوصفها بمداخل المعلم
                return string.Join("، ", Enumerable.Range(0, p.Length)
                    .Select(i => ChannelStateAr(i < teacherChannels.Count ? teacherChannels[i] : $"المدخل {i + 1}", (teacherMask & (1 << i)) != 0, null)));
            }

            // تجربة المعلم فيها مدخل مفعّل مالوش مقابل عند الطالب
            var extra = Enumerable.Range(0, p.Length).Any(i => p[i] < 0 && (teacherMask & (1 << i)) != 0);
            // Where the callback gives a value, that input is described as pressed or not pressed
            // instead of on or off.
            var pressed = Enumerable.Range(0, m).Select(j => pressedWhenActive?.Invoke(studentChannels[j])).ToArray();
            var studentPart = studentMask != 0 || extra || pressed.Any(x => x.HasValue)
                ? string.Join("، ", Enumerable.Range(0, m).Select(j => ChannelStateAr(studentChannels[j], (studentMask & (1 << j)) != 0, pressed[j])))
                : "مفيش ولا مدخل مفعّل";
            return extra ? studentPart + "، ومعاهم مدخل مفعّل الكود بتاعك مابيقراهوش" : studentPart;
        }

        static string ChannelStateAr(string channel, bool on, bool? pressedWhenActive = null)
        {
            // The input counts as pressed when its state equals the wanted state.
            if (pressedWhenActive is bool wanted) return channel + (on == wanted ? " مضغوط" : " مش مضغوط");
            if (channel == "ULTRASONIC") return on ? "فيه عائق قريب" : "مفيش عائق";
            // Names shaped like A followed by a digit are described as high or low readings, not
            // on or off.
            if (channel.Length > 1 && channel[0] == 'A' && char.IsDigit(channel[1])) return channel + (on ? " قراءته عالية" : " قراءته واطية");
            return channel + (on ? " مفعّل" : " مش مفعّل");
        }
    }
}
