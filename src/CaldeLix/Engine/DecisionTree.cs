using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaRex.CaldeLix.Engine;

/// <summary>
/// A binary decision tree over [left, mid, right] obstacle distances (cm), trained by
/// Gini-impurity splits and capped at a maximum depth. Pure int/double, no platform
/// dependency; the trained tree can be exported as a RuleSet.
/// </summary>
public sealed class DecisionTree
{
    /// <summary>
    /// A split node becomes a leaf in place when Collapse clears Sensor, so Leaf and Count stay
    /// filled on every node.
    /// </summary>
    private sealed class Node
    {
        public int Sensor = -1;          // -1 == leaf
        public int Cm;                   // threshold: cm < Cm -> Lo, else Hi
        public Node? Lo;
        public Node? Hi;
        public DriveAction Leaf;
        public int Count;

        public bool IsLeaf => Sensor < 0;
    }

    private readonly Node _root;
    /// <summary>
    /// Keyed by node identity and rebuilt on each Flow call, so the ids match the latest layout.
    /// </summary>
    private Dictionary<Node, int>? _ids;          // built lazily by Flow()
    public int MaxDepth { get; }

    private DecisionTree(Node root, int maxDepth)
    {
        _root = root;
        MaxDepth = maxDepth;
    }

    /// <summary>Grows a tree on <paramref name="data"/>, greedily maximising Gini-impurity
    /// reduction down to at most <paramref name="maxDepth"/> levels, with every child
    /// holding at least <paramref name="minLeaf"/> examples (by default a twentieth of the
    /// data, but no fewer than 3). Afterwards any split whose two leaf children agree is
    /// folded back into a single leaf, recursively.</summary>
    public static DecisionTree Fit(IReadOnlyList<CorridorExample> data, int maxDepth = 3, int minLeaf = 0)
    {
        // A non-positive minLeaf picks the default; with 100 examples that is max(3, 5) = 5 per
        // child.
        if (minLeaf <= 0) minLeaf = Math.Max(3, data.Count / 20);
        // An empty set still yields a usable tree that always drives forward.
        if (data.Count == 0) return new DecisionTree(new Node { Leaf = DriveAction.Forward }, maxDepth);
        var root = Grow(data.ToList(), depth: maxDepth, minLeaf: minLeaf);
        Collapse(root);
        return new DecisionTree(root, maxDepth);
    }

    public DriveAction Decide(double[] cm)
    {
        var n = _root;
        while (!n.IsLeaf)
            n = cm[n.Sensor] < n.Cm ? n.Lo! : n.Hi!;
        return n.Leaf;
    }

    /// <summary>Node ids visited from root to the deciding leaf for this reading; keys
    /// the animated highlight on <see cref="Flow"/>.</summary>
    public IReadOnlyList<int> PathIds(double[] cm)
    {
        // PathIds needs the numbering that only Flow assigns, so it lays the tree out once if
        // needed.
        if (_ids == null) Flow();
        var path = new List<int>();
        var n = _root;
        while (true)
        {
            path.Add(_ids![n]);
            if (n.IsLeaf) break;
            n = cm[n.Sensor] < n.Cm ? n.Lo! : n.Hi!;
        }
        return path;
    }

    public double Accuracy(IReadOnlyList<CorridorExample> data) =>
        data.Count == 0 ? 0 : (double)data.Count(e => Decide(e.Cm) == e.Action) / data.Count;

    /// <summary>Layout for the Flow page: split-then-NO left, split-then-YES right,
    /// leaves spread out below, each split centred over its children. Also numbers
    /// the nodes used by <see cref="PathIds"/>.</summary>
    public IReadOnlyList<FlowNode> Flow()
    {
        var nodes = new List<FlowNode>();
        var ids = new Dictionary<Node, int>();
        _ids = ids;
        int nextColumn = 0;

        double Place(Node n, int parent, bool yes, int depth)
        {
            int id = nodes.Count;
            nodes.Add(null!);
            ids[n] = id;
            double column;
            if (n.IsLeaf)
            {
                // Leaves take consecutive columns left to right, so the leaf order fixes the
                // horizontal spread.
                column = nextColumn++;
            }
            else
            {
                // Hi is the NO branch, placed first so it lands in the left columns; ids are given
                // in pre-order.
                double noColumn = Place(n.Hi!, id, false, depth + 1);
                double yesColumn = Place(n.Lo!, id, true, depth + 1);
                // A split with children in columns 0 and 3 sits at 1.5.
                column = (noColumn + yesColumn) / 2;
            }
            nodes[id] = new FlowNode(id, parent, yes, depth, column, n.IsLeaf, n.Sensor, n.Cm, n.Leaf, n.Count);
            return column;
        }

        Place(_root, -1, false, 0);
        return nodes;
    }

    /// <summary>Exports the trained tree as an ordered rule set: one rule per leaf whose
    /// action differs from the baseline, leaves visited Lo-before-Hi, with the baseline as
    /// the otherwise action. Traversal carries every ancestor condition on the path;
    /// <see cref="Simplify"/> then keeps only the binding bound per (sensor, direction), so
    /// a re-test of the same axis collapses to the tighter condition instead of compiling a
    /// redundant rule.</summary>
    public RuleSet ToRuleSet()
    {
        var paths = new List<(List<RuleCondition> Conds, DriveAction Action, int Count)>();

        void Walk(Node n, List<RuleCondition> path)
        {
            if (n.IsLeaf)
            {
                paths.Add((path.ToList(), n.Leaf, n.Count));
                return;
            }
            path.Add(new RuleCondition(n.Sensor, true, n.Cm));
            Walk(n.Lo!, path);
            // The same slot is overwritten for the Hi branch, so the path never holds both
            // directions of one split.
            path[path.Count - 1] = new RuleCondition(n.Sensor, false, n.Cm);
            Walk(n.Hi!, path);
            path.RemoveAt(path.Count - 1);
        }

        Walk(_root, []);
        // A single leaf: a bare RuleSet whose otherwise is that action.
        if (paths.Count == 1) return new RuleSet([], paths[0].Action);

        // Baseline = the action on the most leaves (ties: most examples, then the earliest
        // leaf); the surviving rules are the exceptions to it.
        var otherwise = paths.GroupBy(p => p.Action)
            .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Sum(p => p.Count))
            .First().Key;
        var rules = paths
            .Where(p => p.Action != otherwise)
            .Select(p => new Rule(Simplify(p.Conds), p.Action))
            .ToList();
        return new RuleSet(rules, otherwise);
    }

    /// <summary>Keeps the tightest clause per (sensor, direction): the smallest bound for
    /// "less than", the largest for "at least"; survivors are ordered mid sensor first,
    /// then by sensor. Empty means "otherwise".</summary>
    private static List<RuleCondition> Simplify(List<RuleCondition> conds)
    {
        var kept = new List<RuleCondition>();
        foreach (var g in conds.GroupBy(c => (c.Sensor, c.Less)))
            kept.Add(g.Key.Less ? g.MinBy(c => c.Cm)! : g.MaxBy(c => c.Cm)!);
        // The sort keys are stable, so equal sensors keep their grouping order.
        return [.. kept.OrderBy(c => c.Sensor == 1 ? 0 : 1).ThenBy(c => c.Sensor)];
    }

    private static Node Grow(List<CorridorExample> data, int depth, int minLeaf)
    {
        var leaf = new Node { Leaf = Majority(data), Count = data.Count };
        // Stops at the depth cap, when no split could give both children minLeaf, or when the node
        // is already pure.
        if (depth == 0 || data.Count < 2 * minLeaf || data.All(e => e.Action == data[0].Action))
            return leaf;

        var gini = Gini(data);
        // A split must beat this small floor, so zero-gain splits never grow the tree.
        double bestGain = 1e-6;
        int bestSensor = -1, bestCm = 0;
        for (int s = 0; s < 3; s++)
        {
            // Readings are rounded to whole cm, so thresholds are integers and near-equal readings
            // share a value.
            var values = data.Select(e => (int)Math.Round(e.Cm[s])).Distinct().OrderBy(v => v).ToList();
            // Candidate thresholds at midpoints; both children must keep at least
            // minLeaf examples.
            for (int i = 1; i < values.Count; i++)
            {
                // Rounds the midpoint up: 10 and 13 give 12, and 10 and 11 give 11, so 10 goes Lo
                // and 11 goes Hi.
                int cm = (values[i - 1] + values[i] + 1) / 2;
                var lo = data.Where(e => e.Cm[s] < cm).ToList();
                var hi = data.Count - lo.Count;
                // Counting Lo first skips building the Hi list for candidates that fail minLeaf.
                if (lo.Count < minLeaf || hi < minLeaf) continue;
                var hiData = data.Where(e => e.Cm[s] >= cm).ToList();
                var gain = gini - (lo.Count * Gini(lo) + hiData.Count * Gini(hiData)) / data.Count;
                // Only a strictly better gain replaces the best, so ties keep the earlier sensor
                // and lower threshold.
                if (gain > bestGain + 1e-12) { bestGain = gain; bestSensor = s; bestCm = cm; }
            }
        }
        // No candidate cleared the gain floor and minLeaf, so the node stays a leaf.
        if (bestSensor < 0) return leaf;

        leaf.Sensor = bestSensor;
        leaf.Cm = bestCm;
        leaf.Lo = Grow(data.Where(e => e.Cm[bestSensor] < bestCm).ToList(), depth - 1, minLeaf);
        leaf.Hi = Grow(data.Where(e => e.Cm[bestSensor] >= bestCm).ToList(), depth - 1, minLeaf);
        return leaf;
    }

    /// <summary>Fold a split back into a leaf when growing it bought nothing: both
    /// children are leaves and agree. Children are already collapsed (bottom-up), so
    /// this never strands a subtree, only converges on uniform agreement.</summary>
    private static void Collapse(Node n)
    {
        if (n.IsLeaf) return;
        Collapse(n.Lo!);
        Collapse(n.Hi!);
        // Only two agreeing leaves merge; agreeing subtrees with inner splits are kept.
        if (n.Lo!.IsLeaf && n.Hi!.IsLeaf && n.Lo.Leaf == n.Hi.Leaf)
        {
            n.Leaf = n.Lo.Leaf;
            n.Sensor = -1;
            n.Lo = n.Hi = null;
        }
    }

    private static DriveAction Majority(List<CorridorExample> d) =>
        d.Count == 0
            ? DriveAction.Forward
            : d.GroupBy(e => e.Action).OrderByDescending(g => g.Count()).ThenBy(g => g.Key != DriveAction.Forward).First().Key;

    private static double Gini(List<CorridorExample> d)
    {
        if (d.Count == 0) return 0;
        double g = 1;
        // Assumes DriveAction values 0 to 2; any other action adds nothing to the sum.
        for (int a = 0; a < 3; a++)
        {
            double p = (double)d.Count(e => (int)e.Action == a) / d.Count;
            // Three equal classes give 1 - 3(1/9) = 2/3; a pure set gives 0.
            g -= p * p;
        }
        return g;
    }
}
