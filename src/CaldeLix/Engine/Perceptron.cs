using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaRex.CaldeLix.Engine;

/// <summary>
/// One row of a truth table: a 0/1 input vector and a bool target.
/// </summary>
public sealed record BinaryExample(int[] X, bool Target);

/// <summary>What one perceptron update did.</summary>
public readonly record struct PerceptronStep(
    bool Predicted,
    bool Target,
    int[] WeightDelta,
    int BiasDelta)
{
    public bool WasCorrect => Predicted == Target;
}

/// <summary>
/// The outcome of training: whether a separating line was found, how many epochs it took, the mistakes
/// after each epoch, and any contradictory rows that made training impossible.
/// </summary>
public sealed record PerceptronTrainResult(
    bool Converged,
    int Epochs,
    IReadOnlyList<int> MistakesPerEpoch,
    // Populated only when the data contradicts itself: (x, the distinct targets it wanted).
    IReadOnlyList<(int[] X, bool[] Targets)> Contradictions);

public sealed class Perceptron
{
    public int[] Weights { get; }
    public int Bias { get; set; }

    public Perceptron(int inputs)
    {
        if (inputs < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(inputs));
        }

        Weights = new int[inputs];
    }

    public int InputCount => Weights.Length;

    /// <summary>w·x + b, and nothing else.</summary>
    public int Sum(IReadOnlyList<int> x)
    {
        CheckInputs(x);
        int total = Bias;
        for (int j = 0; j < Weights.Length; j++)
        {
            total += Weights[j] * x[j];
        }
        return total;
    }

    /// <summary>
    /// 1 if the sum is strictly above zero, else 0.
    /// </summary>
    public bool Predict(IReadOnlyList<int> x) => Sum(x) > 0;

    /// <summary>
    /// The boundary in 1-D: the x with w·x + b = 0, i.e. x = -b / w.
    /// null when there is not exactly one weight, or when that weight is 0.
    /// </summary>
    public double? Boundary1D => Weights.Length == 1 && Weights[0] != 0
        ? -(double)Bias / Weights[0]
        : null;

    /// <summary>One step of the perceptron rule: delta = target - predicted, so a correct example
    /// changes nothing.</summary>
    public PerceptronStep Learn(BinaryExample ex)
    {
        bool predicted = Predict(ex.X);
        // delta is only ever -1, 0 or +1. A missed true row (delta +1) adds x to the weights and
        // adds 1 to the bias.
        int delta = (ex.Target ? 1 : 0) - (predicted ? 1 : 0);
        // This is allocated even when nothing changes, so a correct step reports all-zero deltas
        // instead of null.
        int[] dw = new int[Weights.Length];
        if (delta != 0)
        {
            for (int j = 0; j < Weights.Length; j++)
            {
                // Predict has already checked that ex.X has exactly Weights.Length entries.
                dw[j] = delta * ex.X[j];
                Weights[j] += dw[j];
            }
            Bias += delta;
        }
        return new PerceptronStep(predicted, ex.Target, dw, delta);
    }

    /// <summary>How many rows the CURRENT weights get wrong. 0 means this line explains all of them.</summary>
    public int CountMistakes(IEnumerable<BinaryExample> data) =>
        data.Count(e => Predict(e.X) != e.Target);

    /// <summary>
    /// Train until zero mistakes or maxEpochs, and report which one it was.
    ///
    /// On non-convergence the weights are rolled back to the BEST epoch seen. If the data contradicts
    /// itself, no epoch is run and Contradictions says which x wanted which targets.
    /// </summary>
    public PerceptronTrainResult Train(IReadOnlyList<BinaryExample> data, int maxEpochs = 20)
    {
        var contradictions = FindContradictions(data);
        if (contradictions.Count > 0)
        {
            // Epochs 0: there was nothing TO train.
            return new PerceptronTrainResult(false, 0, Array.Empty<int>(), contradictions);
        }
        var mistakes = new List<int>();
        // best starts from the weights before training. If no epoch beats them, they are what gets
        // restored.
        int best = CountMistakes(data);
        var bestWeights = (int[])Weights.Clone();
        int bestBias = Bias;

        for (int epoch = 0; epoch < maxEpochs; epoch++)
        {
            foreach (var ex in data)
            {
                Learn(ex);
            }

            int m = CountMistakes(data);
            mistakes.Add(m);
            // The strict comparison keeps the earliest epoch among ties.
            if (m < best)
            {
                best = m;
                bestWeights = (int[])Weights.Clone();
                bestBias = Bias;
            }
            if (m == 0)
            {
                // Epochs counts from 1, so converging in the first pass reports 1.
                return new PerceptronTrainResult(true, epoch + 1, mistakes, contradictions);
            }
        }

        // No convergence: put back the line that got closest.
        System.Array.Copy(bestWeights, Weights, Weights.Length);
        Bias = bestBias;
        // With maxEpochs of 0 or less, no epoch runs and Converged is false, even if the starting
        // weights already make no mistakes.
        return new PerceptronTrainResult(false, maxEpochs, mistakes, contradictions);
    }

    public void Reset()
    {
        System.Array.Clear(Weights);
        Bias = 0;
    }

    /// <summary>
    /// For single-input examples: tries every threshold between the distinct inputs, in both
    /// directions, and returns the split with the fewest misplaced examples. Separable is true when
    /// some single threshold explains every example.
    /// </summary>
    public static (bool Separable, List<BinaryExample> Misplaced) BestSplit1D(
        IReadOnlyList<BinaryExample> data)
    {
        if (data.Any(e => e.X.Length != 1))
        {
            throw new System.ArgumentException("Single-input examples only.", nameof(data));
        }

        if (data.Count == 0)
        {
            return (true, new List<BinaryExample>());
        }

        var xs = data.Select(e => e.X[0]).Distinct().OrderBy(v => v).ToList();
        // Cuts lie below the smallest input and just above each one. For inputs {0, 1}, the cuts
        // are -0.5, 0.5 and 1.5, so "everything on one side" is also tried.
        var cuts = new List<double> { xs[0] - 0.5 };
        cuts.AddRange(xs.Select(v => v + 0.5));

        List<BinaryExample>? best = null;
        foreach (bool trueWhenSmall in new[] { true, false })
        {
            foreach (double t in cuts)
            {
                // This parses as ((x < t) != trueWhenSmall) == Target. The left side is the
                // negated prediction, so a row counts as misplaced when its prediction differs
                // from its target.
                var mis = data.Where(e => (e.X[0] < t) != trueWhenSmall == e.Target)
                              .ToList();
                // The strict comparison keeps the first split found among ties, and trueWhenSmall
                // = true is tried first.
                if (best is null || mis.Count < best.Count)
                {
                    best = mis;
                }
            }
        }

        return (best!.Count == 0, best!);
    }

    /// <summary>True if ONE perceptron (weights AND bias) can explain every example. Threshold is
    /// "strictly above 0", as in Predict.</summary>
    public static bool CanSeparate(IReadOnlyList<BinaryExample> data)
    {
        if (data.Count == 0)
        {
            return true;
        }

        // Every row is assumed to have as many inputs as the first row.
        int n = data[0].X.Length;
        if (n == 1)
        {
            return BestSplit1D(data).Separable;
        }
        // The 0/1 check comes after the 1-D branch, so a single input may hold any integers.
        if (n > 3 || data.Any(e => e.X.Any(v => v is not (0 or 1))))
        {
            throw new System.NotSupportedException(
                "Exact check covers one input, or up to three 0/1 inputs.");
        }

        // Exhaustive search over small integer weights and biases.
        var w = new int[n];
        return Search(0);

        bool Search(int i)
        {
            if (i == n)
            {
                // Weights range over -4..4 and the bias over -8..8. With three inputs, that is at
                // most 9³·17 = 12393 candidates.
                for (int b = -8; b <= 8; b++)
                {
                    if (data.All(e => Dot(w, e.X) + b > 0 == e.Target))
                    {
                        return true;
                    }
                }
                return false;
            }
            // Every recursion level writes into the same shared w array in place, which Search
            // reads at the leaf.
            for (w[i] = -4; w[i] <= 4; w[i]++)
            {
                if (Search(i + 1))
                {
                    return true;
                }
            }
            return false;
        }
    }

    private static int Dot(int[] w, int[] x)
    {
        int t = 0;
        for (int i = 0; i < w.Length; i++)
        {
            t += w[i] * x[i];
        }
        return t;
    }

    /// <summary>
    /// Inputs that are identical while their targets disagree: no perceptron can ever explain those.
    /// </summary>
    public static List<(int[] X, bool[] Targets)> FindContradictions(IEnumerable<BinaryExample> data) =>
        data.GroupBy(e => string.Join(',', e.X))
            .Where(g => g.Select(e => e.Target).Distinct().Count() > 1)
            .Select(g => (g.First().X, g.Select(e => e.Target).Distinct().ToArray()))
            .ToList();

    private void CheckInputs(IReadOnlyList<int> x)
    {
        // Only the length is checked. Any integer values pass.
        if (x.Count != Weights.Length)
        {
            throw new System.ArgumentException(
                $"Expected {Weights.Length} inputs, got {x.Count}.", nameof(x));
        }
    }
}
