using System.Collections.Generic;
using System.Linq;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Maze;

/// <summary>One example for the maze car: 3 wall bits in, the move out.</summary>
public readonly record struct DriveExample(Sensors Sensors, Move Move);

/// <summary>What training a maze network took: the steps run, whether it now
/// gets every example right, and the loss of each step.</summary>
public sealed record MazeTrainResult(int Steps, bool Perfect, System.Collections.Generic.IReadOnlyList<double> LossHistory);

/// <summary>How the maze's drives are wired into the shared neural network,
/// gathered in one place: turning drives into examples, training, and letting
/// the trained network drive through <see cref="NetPolicy"/>.</summary>
public static class MazeLearning
{
    /// <summary>3 sensor bits in, a hidden layer of 4 units, 4 outputs.</summary>
    public static readonly int[] Layers = { 3, 4, 4 };

    /// <summary>A fresh network with the <see cref="Layers"/> shape.</summary>
    public static Mlp NewNetwork(int seed = 1) => new(Layers, seed);

    /// <summary>What a wall-following order decides for each of the eight 3-bit
    /// senses, in <see cref="Sensors.FromIndex"/> order.</summary>
    public static Move[] RuleTable(string order)
    {
        // Index i in 0..7 covers every combination of the three wall bits, so the table is
        // complete.
        var rule = WallFollower.OrderPolicy(order);
        // Its order is the FromIndex order that ToExample's labels and Decide's outputs rely on.
        return Enumerable.Range(0, 8).Select(i => rule(Sensors.FromIndex(i))).ToArray();
    }

    public static LabeledExample ToExample(DriveExample e) =>
        new(e.Sensors.ToInputs(), (int)e.Move);

    public static List<LabeledExample> ToExamples(IEnumerable<DriveExample> data) =>
        data.Select(ToExample).ToList();

    /// <summary><b>Which input patterns ask for more than one answer?</b> The same
    /// wall bits can turn up in the data with different moves, and no rule this
    /// network can learn from those bits alone gives both answers. Reported, not
    /// asserted: each such pattern comes back with its distinct moves, sorted.</summary>
    public static List<(Sensors Sensors, Move[] Moves)> FindContradictions(
        IEnumerable<DriveExample> data)
        => data.GroupBy(e => e.Sensors.Index)
               .Where(g => g.Select(e => e.Move).Distinct().Count() > 1)
               .Select(g => (Sensors.FromIndex(g.Key), g.Select(e => e.Move).Distinct()
                                                      .OrderBy(m => m).ToArray()))
               .ToList();

    /// <summary>Trains until every example is classified right or
    /// <paramref name="maxSteps"/> runs out; once it is perfect, runs
    /// <paramref name="settleSteps"/> more steps to settle. The loss of every
    /// step is kept.</summary>
    public static MazeTrainResult Train(Mlp net, IReadOnlyList<LabeledExample> data,
        double learningRate = 0.5, int maxSteps = 600, int settleSteps = 60)
    {
        var losses = new List<double>();
        // With no data Accuracy has nothing to measure, so an empty set returns at once with zero
        // steps and Perfect false.
        if (data.Count == 0) return new MazeTrainResult(0, false, losses);

        var step = 0;
        // The check runs before each step, so data the network already classifies correctly costs
        // no training steps.
        while (step < maxSteps && net.Accuracy(data) < 1.0)
        { losses.Add(net.TrainStep(data, learningRate)); step++; }

        // Settling runs only when the loop ended perfect, so a run that hit maxSteps gets no extra
        // steps.
        var perfect = net.Accuracy(data) >= 1.0;
        for (var j = 0; j < settleSteps && perfect; j++)
            losses.Add(net.TrainStep(data, learningRate));

        // Steps excludes the settle steps, so LossHistory can be longer than Steps by up to
        // settleSteps.
        return new MazeTrainResult(step, perfect, losses);
    }

    /// <summary>What the trained maze network would do with this view — a
    /// one-sample forward pass and argmax, which is why <see cref="NetPolicy"/>
    /// is one line too.</summary>
    public static Move Decide(Mlp net, Sensors s) => (Move)net.Classify(s.ToInputs());

    /// <summary>How sure it is: the winning output's probability.</summary>
    public static double Confidence(Mlp net, Sensors s) => net.Predict(s.ToInputs()).Max();

    /// <summary>A trained maze network as a maze policy, so the network can drive
    /// the maze by itself.</summary>
    public static System.Func<Sensors, Move> NetPolicy(Mlp net) =>
        s => Decide(net, s);
}
