using CylaRex.Engine;
using CylaRex.Models;

namespace CylaRex.Services;

/// <summary>
/// Spots solutions that look copied from one another, and says why.
///
/// Two solutions are "the same" when several INDEPENDENT signals agree — identical block programs,
/// shared variable names, parts sitting in the same places, and the same wire colours. Every one
/// of those is rare on its own; all of them at once is not something strangers produce.
/// </summary>
public static class SolutionSimilarity
{
    const string DefaultVar = "myVar";          // the name a fresh block gets — meaningless on its own
    const string DefaultWireColor = "#4FC3F7";  // unchanged wire = part of no deliberate design

    public sealed class Fingerprint
    {
        public string DeviceId { get; init; } = "";
        public string Name { get; init; } = "";
        public List<string> Code { get; } = new();            // the block program, flattened in order
        public HashSet<string> Vars { get; } = new();         // meaningful variable names
        public List<(string Type, float X, float Y)> Parts { get; } = new();   // board excluded
        public HashSet<string> WireColors { get; } = new();   // colours someone actually chose
    }

    public static Fingerprint Of(string deviceId, string name, Project p)
    {
        var f = new Fingerprint { DeviceId = deviceId, Name = name };
        foreach (var b in p.CodeBlocks.OrderBy(b => b.Order)) Walk(b, f);
        // Any type containing "Arduino" is treated as the board. Every solution has one, so it
        // would match in all of them.
        foreach (var sc in p.Components)
            if (!sc.Type.Contains("Arduino", StringComparison.OrdinalIgnoreCase))
                f.Parts.Add((sc.Type, sc.X, sc.Y));
        foreach (var w in p.Wires)
            if (!string.Equals(w.Color, DefaultWireColor, StringComparison.OrdinalIgnoreCase))
                f.WireColors.Add(w.Color.ToUpperInvariant());
        return f;
    }

    // Every configurable field of every block, in order — so "same pin / numbers / textbox", not
    // just "same shape."
    static void Walk(CodeBlock b, Fingerprint f)
    {
        f.Code.Add(string.Join('|',
            b.BlockType, b.SelectedPin, b.SelectedState, b.PwmValue, b.DelayMs,
            b.ConditionPin, b.ConditionState, b.ConditionOp, b.ConditionValue,
            b.LogicOp, b.Condition2Pin, b.Condition2State,
            b.RepeatCount, b.VariableName, b.VariableValue, b.UseVariableForValue, b.ValueVariableName));

        // Only names that a block declares or reads are collected. Names are trimmed, so spacing
        // differences still match, but case is kept.
        if (b.BlockType is CodeBlockType.SetVariable or CodeBlockType.ChangeVariable) AddVar(f, b.VariableName);
        if (b.UseVariableForValue) AddVar(f, b.ValueVariableName);

        // Children, then else-if branches, then else children: this order is part of the sequence,
        // so reordering it changes every CodeMatch score.
        foreach (var c in b.Children.OrderBy(c => c.Order))    Walk(c, f);
        foreach (var c in b.ElseIfBranches.OrderBy(c => c.Order)) Walk(c, f);
        foreach (var c in b.ElseChildren.OrderBy(c => c.Order))   Walk(c, f);
    }

    static void AddVar(Fingerprint f, string? name)
    {
        if (!string.IsNullOrWhiteSpace(name) && name.Trim() != DefaultVar)
            f.Vars.Add(name.Trim());
    }

    // ---- 1. Code: longest-common-subsequence similarity, 0..1 ---------------------------------
    public static double CodeMatch(List<string> a, List<string> b)
    {
        if (a.Count == 0 || b.Count == 0) return 0;
        // Rolling two-row LCS keeps memory at O(b) instead of a full table.
        var prev = new int[b.Count + 1];
        var cur = new int[b.Count + 1];
        for (int i = 1; i <= a.Count; i++)
        {
            for (int j = 1; j <= b.Count; j++)
                cur[j] = a[i - 1] == b[j - 1] ? prev[j - 1] + 1 : Math.Max(prev[j], cur[j - 1]);
            (prev, cur) = (cur, prev);
        }
        // Dice-style ratio 2·LCS/(|a|+|b|): after the final swap prev holds the last row. Example:
        // 10 and 12 blocks sharing an 8-long subsequence give 16/22 ≈ 0.73.
        return 2.0 * prev[b.Count] / (a.Count + b.Count);
    }

    // ---- 2. Layout: parts sitting in the same places, board not counted -----------------------
    // Greedy one-at-a-time matching is good enough here — a false match needs the same type
    // within a few pixels.
    static int SamePlaceCount(Fingerprint a, Fingerprint b, HashSet<string> commonSpots)
    {
        var rest = b.Parts.ToList();
        int n = 0;
        foreach (var pa in a.Parts)
        {
            // A spot that is itself common says nothing about the circuit.
            if (commonSpots.Contains(Spot(pa))) continue;
            // Tolerance is under 4 px on each axis, which is tighter than the 8 px Spot grid. Each
            // part of b is removed once it is matched so it can pair only once.
            int i = rest.FindIndex(pb => pb.Type == pa.Type
                                      && Math.Abs(pb.X - pa.X) < 4 && Math.Abs(pb.Y - pa.Y) < 4);
            if (i >= 0) { rest.RemoveAt(i); n++; }
        }
        return n;
    }

    // A part's type and its cell on an 8px grid, so the same spot can be counted across solutions.
    static string Spot((string Type, float X, float Y) p) => $"{p.Type}@{MathF.Round(p.X / 8)}:{MathF.Round(p.Y / 8)}";

    public static (List<Pair> Pairs, double BaselineCode) Compare(IReadOnlyList<Fingerprint> all)
    {
        var pairs = new List<Pair>();
        double codeSum = 0; int codeN = 0;

        // A variable shared by one or two designs is informative; one nearly everybody uses
        // says nothing at all.
        var varUse = all.SelectMany(f => f.Vars)
            .GroupBy(v => v).ToDictionary(g => g.Key, g => g.Count());
        // Floor of 2 so small classes still treat a name or spot shared by two solutions as rare.
        // With 40 solutions the limit is 10.
        int rareMax = Math.Max(2, all.Count / 4);      // appears in at most ~25% of solutions

        // Spots used by more than ~25% of the solutions — a match there is no evidence.
        var commonSpots = all.SelectMany(f => f.Parts.Select(Spot).Distinct())
            .GroupBy(x => x).Where(g => g.Count() > rareMax)
            .Select(g => g.Key).ToHashSet();

        for (int i = 0; i < all.Count; i++)
            for (int j = i + 1; j < all.Count; j++)
            {
                var a = all[i]; var b = all[j];
                double cm = CodeMatch(a.Code, b.Code);
                codeSum += cm; codeN++;

                var ev = new List<string>();
                int strength = 0;

                // Exact identity counts for strength only on programs of at least 8 blocks, since
                // short programs match by chance. A near-match adds evidence text but no strength.
                if (cm >= 0.999 && a.Code.Count >= 8) { ev.Add($"🧩 الكود متطابق حرفيًا ({a.Code.Count} بلوك)"); strength += 2; }
                else if (cm >= 0.9)                   { ev.Add($"🧩 الكود متشابه {cm:P0}"); }

                // Names everyone uses carry zero signal — match only the RARE ones, which are
                // the designer's own choice.
                var shared = a.Vars.Intersect(b.Vars).Where(v => varUse[v] <= rareMax).ToList();
                if (shared.Count > 0) { ev.Add($"🔤 نفس أسماء المتغيرات: {string.Join("، ", shared.Take(5))}"); strength += shared.Count >= 2 ? 3 : 1; }

                int place = SamePlaceCount(a, b, commonSpots);
                int total = Math.Min(a.Parts.Count, b.Parts.Count);
                // Needs at least 3 matched parts and at least 75% of the smaller layout. Example:
                // 6 and 9 parts with 5 matched gives 20 >= 18, so it is flagged.
                if (place >= 3 && place * 4 >= total * 3) { ev.Add($"📍 نفس أماكن القطع بالظبط ({place} من {total})"); strength += 3; }

                // Same set of non-default colours, at least two of them.
                int colours = a.WireColors.Intersect(b.WireColors).Count();
                // SetEquals requires identical sets, so one extra colour on either side drops this
                // signal even when two are shared.
                if (colours >= 2 && a.WireColors.SetEquals(b.WireColors)) { ev.Add($"🎨 نفس ألوان الأسلاك ({colours} ألوان)"); strength++; }

                // Only flag pairs that are suspiciously close on their own (code 90%+ alike)
                // OR carry real corroborating evidence.
                if (strength > 0 || cm >= 0.9) pairs.Add(new Pair(a, b, cm, ev, strength));
            }

        // Baseline is the mean code match over every pair, not only the flagged ones, so a single
        // reported score can be read against the class norm. It is 0 when there are fewer than two
        // solutions.
        return (pairs.OrderByDescending(p => p.Strength).ThenByDescending(p => p.CodeMatch).ToList(),
                codeN == 0 ? 0 : codeSum / codeN);
    }

    public sealed record Pair(Fingerprint A, Fingerprint B, double CodeMatch, List<string> Evidence, int Strength);
}
