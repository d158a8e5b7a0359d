namespace CylaRex.CaldeLix.Engine;

/// <summary>A sensor reading and the movement the pilot chose for it.</summary>
public sealed record LabeledExample(double[] X, int Label);

/// <summary>The pilot's taught examples. Pure data, no framework references.
/// Readings are normalised against a maximum detectable range so the numbers sit
/// in roughly 0..1, the range a network's inputs want.</summary>
public sealed class Dataset
{
    public int InputCount { get; }
    public IReadOnlyList<string> ActionNames { get; }

    /// <summary>The range treated as "far away" for normalisation, in centimetres.
    /// Anything at or beyond it, or unreadable, clamps to 1.</summary>
    public double MaxRangeCm { get; }

    private readonly List<LabeledExample> _items = new();
    public IReadOnlyList<LabeledExample> Items => _items;
    public int Count => _items.Count;

    public Dataset(int inputCount, IReadOnlyList<string> actionNames, double maxRangeCm = 200.0)
    {
        if (inputCount < 1) throw new ArgumentOutOfRangeException(nameof(inputCount));
        if (actionNames.Count < 2) throw new ArgumentException("Need at least two actions.", nameof(actionNames));
        if (maxRangeCm <= 0) throw new ArgumentOutOfRangeException(nameof(maxRangeCm));
        InputCount = inputCount;
        ActionNames = actionNames;
        MaxRangeCm = maxRangeCm;
    }

    /// <summary>Normalise one raw reading. A missing or far reading reads as full
    /// range, which is the "nothing there" a robot means by no object near.</summary>
    public static double Normalize(double cm, double maxRangeCm)
        => cm <= 0 || cm >= maxRangeCm ? 1.0 : cm / maxRangeCm;

    public double Normalize(double cm) => Normalize(cm, MaxRangeCm);

    /// <summary>Record a teaching example, normalising raw readings.</summary>
    public LabeledExample AddRaw(IReadOnlyList<double> cm, int label)
    {
        if (cm.Count != InputCount) throw new ArgumentException($"Expected {InputCount} readings.", nameof(cm));
        return Add(cm.Select(c => Normalize(c)).ToArray(), label);
    }

    public LabeledExample Add(double[] normalized, int label)
    {
        if (normalized.Length != InputCount) throw new ArgumentException($"Expected {InputCount} inputs.", nameof(normalized));
        if (label < 0 || label >= ActionNames.Count) throw new ArgumentOutOfRangeException(nameof(label));
        var e = new LabeledExample(normalized, label);
        _items.Add(e);
        return e;
    }

    public void RemoveAt(int index) => _items.RemoveAt(index);
    public void Clear() => _items.Clear();

    /// <summary>Shuffled, so order never decides which examples are held out.</summary>
    public (IReadOnlyList<LabeledExample> Train, IReadOnlyList<LabeledExample> Test) Split(
        double testFraction = 0.2, int seed = 7)
    {
        if (testFraction < 0 || testFraction >= 1) throw new ArgumentOutOfRangeException(nameof(testFraction));
        if (_items.Count < 5) return (_items.ToList(), Array.Empty<LabeledExample>());
        var order = Enumerable.Range(0, _items.Count).ToArray();
        new Random(seed).Shuffle(order);
        int testCount = Math.Max(1, (int)Math.Round(_items.Count * testFraction));
        var test = order.Take(testCount).Select(i => _items[i]).ToList();
        var train = order.Skip(testCount).Select(i => _items[i]).ToList();
        return (train, test);
    }
}
