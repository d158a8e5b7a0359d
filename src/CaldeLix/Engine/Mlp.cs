namespace CylaRex.CaldeLix.Engine;

/// <summary>A small multilayer perceptron: tanh hidden layers, softmax output,
/// cross entropy.
/// <para>The update is one loop: for every weight, subtract rate times its share
/// of the blame.</para></summary>
public sealed class Mlp
{
    /// <summary>Layer widths including input and output.</summary>
    public IReadOnlyList<int> Sizes { get; }

    /// <summary>Weights of layer l: W[l][j] is output j's weights against every input.</summary>
    public double[][][] W { get; }

    /// <summary>Biases of layer l, one per output.</summary>
    public double[][] B { get; }

    public int LayerCount => W.Length;
    public int ParameterCount => W.Sum(l => l.Sum(r => r.Length)) + B.Sum(b => b.Length);

    public Mlp(IReadOnlyList<int> sizes, int seed = 1)
    {
        if (sizes.Count < 2 || sizes.Any(s => s < 1)) throw new ArgumentException("Need at least input and output sizes.", nameof(sizes));
        if (sizes[^1] < 2) throw new ArgumentException("Softmax output needs at least two classes.", nameof(sizes));
        Sizes = sizes.ToArray();

        var rng = new Random(seed);
        W = new double[sizes.Count - 1][][];
        B = new double[sizes.Count - 1][];
        for (int l = 0; l < W.Length; l++)
        {
            int n = sizes[l], m = sizes[l + 1];
            // Xavier uniform initialisation for every layer.
            double scale = Math.Sqrt(6.0 / (n + m));
            W[l] = new double[m][];
            for (int j = 0; j < m; j++)
            {
                W[l][j] = new double[n];
                for (int i = 0; i < n; i++) W[l][j][i] = (rng.NextDouble() * 2 - 1) * scale;
            }
            B[l] = new double[m];
        }
    }

    private Mlp(IReadOnlyList<int> sizes, double[][][] w, double[][] b)
    {
        Sizes = sizes;
        W = w;
        B = b;
    }

    /// <summary>A copy sharing no weight arrays, for keeping an undo point.</summary>
    public Mlp Snapshot() => new(Sizes,
        W.Select(l => l.Select(r => (double[])r.Clone()).ToArray()).ToArray(),
        B.Select(b => (double[])b.Clone()).ToArray());

    /// <summary>Every layer's activations. Index 0 is the input; the last entry is
    /// the output probabilities, which sum to 1.</summary>
    public double[][] ForwardAll(IReadOnlyList<double> x)
    {
        if (x.Count != Sizes[0]) throw new ArgumentException($"Expected {Sizes[0]} inputs, got {x.Count}.", nameof(x));
        var acts = new double[LayerCount + 1][];
        acts[0] = x.ToArray();
        for (int l = 0; l < LayerCount; l++)
        {
            var z = Affine(l, acts[l]);
            if (l == LayerCount - 1) Softmax(z);
            else for (int j = 0; j < z.Length; j++) z[j] = Math.Tanh(z[j]);
            acts[l + 1] = z;
        }
        return acts;
    }

    public double[] Predict(IReadOnlyList<double> x)
    {
        var acts = ForwardAll(x);
        return acts[^1];
    }

    public int Classify(IReadOnlyList<double> x) => ArgMax(Predict(x));

    public double Loss(IReadOnlyList<LabeledExample> data)
    {
        if (data.Count == 0) return 0;
        double sum = 0;
        foreach (var ex in data) sum += -Math.Log(Math.Max(Predict(ex.X)[ex.Label], 1e-12));
        return sum / data.Count;
    }

    public double Accuracy(IReadOnlyList<LabeledExample> data) =>
        data.Count == 0 ? 0 : (double)data.Count(ex => Classify(ex.X) == ex.Label) / data.Count;

    /// <summary>Mean gradients over the data, without touching the weights.
    /// <para>Standard backpropagation: at the output the blame for a class is
    /// (probability - 1) if it was the truth and (probability - 0) otherwise,
    /// and that same vector is exactly what softmax with cross entropy needs.
    /// Each layer turns its blame into its own weight gradient and passes blame
    /// W^T*delta back down, scaled by the tanh slope it crossed on the way up.</para></summary>
    public (double[][][] WGrad, double[][] BGrad) Gradients(IReadOnlyList<LabeledExample> data)
    {
        var wGrad = W.Select(l => l.Select(r => new double[r.Length]).ToArray()).ToArray();
        var bGrad = B.Select(b => new double[b.Length]).ToArray();
        if (data.Count == 0) return (wGrad, bGrad);

        foreach (var ex in data)
        {
            var a = ForwardAll(ex.X);
            var delta = (double[])a[^1].Clone();
            delta[ex.Label] -= 1;

            for (int l = LayerCount - 1; l >= 0; l--)
            {
                var inp = a[l];
                for (int j = 0; j < delta.Length; j++)
                {
                    bGrad[l][j] += delta[j];
                    for (int i = 0; i < inp.Length; i++) wGrad[l][j][i] += delta[j] * inp[i];
                }
                if (l == 0) break;
                var next = new double[inp.Length];
                for (int i = 0; i < inp.Length; i++)
                {
                    double s = 0;
                    for (int j = 0; j < delta.Length; j++) s += W[l][j][i] * delta[j];
                    next[i] = s * (1 - inp[i] * inp[i]);
                }
                delta = next;
            }
        }

        double scale = 1.0 / data.Count;
        foreach (var layer in wGrad) foreach (var row in layer) for (int i = 0; i < row.Length; i++) row[i] *= scale;
        foreach (var row in bGrad) for (int j = 0; j < row.Length; j++) row[j] *= scale;
        return (wGrad, bGrad);
    }

    /// <summary>One plain gradient step: w -= rate * gradient.</summary>
    public double TrainStep(IReadOnlyList<LabeledExample> data, double learningRate)
    {
        double before = Loss(data);
        var (wGrad, bGrad) = Gradients(data);
        for (int l = 0; l < LayerCount; l++)
            for (int j = 0; j < W[l].Length; j++)
            {
                for (int i = 0; i < W[l][j].Length; i++) W[l][j][i] -= learningRate * wGrad[l][j][i];
                B[l][j] -= learningRate * bGrad[l][j];
            }
        return before;
    }

    public static int ArgMax(IReadOnlyList<double> v)
    {
        int best = 0;
        for (int i = 1; i < v.Count; i++) if (v[i] > v[best]) best = i;
        return best;
    }

    private double[] Affine(int l, double[] aIn)
    {
        var z = new double[W[l].Length];
        for (int j = 0; j < z.Length; j++)
        {
            double s = B[l][j];
            var row = W[l][j];
            for (int i = 0; i < row.Length; i++) s += row[i] * aIn[i];
            z[j] = s;
        }
        return z;
    }

    private static void Softmax(double[] z)
    {
        double max = z.Max();
        double sum = 0;
        for (int j = 0; j < z.Length; j++) { z[j] = Math.Exp(z[j] - max); sum += z[j]; }
        for (int j = 0; j < z.Length; j++) z[j] /= sum;
    }
}
