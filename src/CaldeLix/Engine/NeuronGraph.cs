namespace CylaRex.CaldeLix.Engine;

/// <summary>
/// One neuron with one input, and every named node a lesson needs to draw.
/// </summary>
public sealed record NeuronGraph(
    Value X,
    Value W,
    Value Xw,
    Value B,
    Value Z,
    Value YHat,
    Value Diff,
    Value Loss);

/// <summary>
/// W and B are read each time Build runs, so a graph shows the weight and bias as they were when it
/// was built.
/// </summary>
public sealed class NeuronLesson
{
    public double W { get; set; } = 0.5;
    public double B { get; set; } = 0;

    public double LearningRate { get; set; } = 0.5;

    /// <summary>
    /// Build one training step, without touching the weights. This is the whole forward pass:
    ///   z   = x*w + b
    ///   ŷ   = sigmoid(z)
    ///   L   = (ŷ − y)^2
    /// and the named Values are what the screen shows.
    /// </summary>
    public NeuronGraph Build(double x, double target)
    {
        Value X = new(x, "x");
        Value w = new(W, "w");
        Value b = new(B, "b");
        // Each intermediate gets its own Label so the screen can name every node in the chain x·w
        // → z → ŷ → L.
        Value Xw = X * w;
        Xw.Label = "x·w";
        Value Z = Xw + b;
        Z.Label = "z";
        Value YHat = Z.Sigmoid();
        YHat.Label = "ŷ";
        Value D = YHat - target;
        D.Label = "ŷ − y";
        Value L = D.Pow(2);
        L.Label = "L";
        return new NeuronGraph(X, w, Xw, b, Z, YHat, D, L);
    }

    /// <summary>Forward + backward, so every node carries its Grad. Still no weight update.</summary>
    public NeuronGraph Evaluate(double x, double target)
    {
        NeuronGraph graph = Build(x, target);
        graph.Loss.Backward();
        return graph;
    }

    /// <summary>
    /// One full step: forward, backward, then w -= lr · dL/dw and b -= lr · dL/db.
    /// </summary>
    public NeuronGraph Step(double x, double target)
    {
        NeuronGraph graph = Evaluate(x, target);
        // The gradients come from a graph built with the old W and B. The returned graph still
        // shows the values from before this update.
        W -= LearningRate * graph.W.Grad;
        B -= LearningRate * graph.B.Grad;
        return graph;
    }

    /// <summary>
    /// Computes the same loss as Build with plain doubles and no graph. For example, x=1, w=0.5,
    /// b=0 and target=1 give z=0.5, ŷ≈0.6225 and L≈0.1425.
    /// </summary>
    public static double LossAt(double x, double w, double b, double target)
    {
        double y = 1.0 / (1.0 + System.Math.Exp(-(x * w + b)));
        return (y - target) * (y - target);
    }
}
