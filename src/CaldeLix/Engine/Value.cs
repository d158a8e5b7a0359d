using System;
using System.Collections.Generic;

namespace CylaRex.CaldeLix.Engine;

/// <summary>
/// <c>Value</c> is a scalar in a computation graph. It remembers what produced it
/// (<see cref="Children"/>, <see cref="Op"/>), holds its own gradient (<see cref="Grad"/>),
/// and knows how to push the gradient back one step.
/// </summary>
public sealed class Value
{
    /// <summary>The number itself.</summary>
    public double Data { get; set; }

    /// <summary>How much this node contributed to the root.</summary>
    public double Grad { get; set; }

    /// <summary>The operation that produced this node, for display.</summary>
    public string Op { get; }

    /// <summary>Debug name, shown instead of the operation when set.</summary>
    public string Label { get; set; }

    /// <summary>
    /// What produced this node.
    /// </summary>
    public IReadOnlyList<Value> Children { get; }

    public Value(double data, string label = "")
        : this(data, Array.Empty<Value>(), "", label)
    {
    }

    /// <summary>
    /// Pushes this node's gradient to its children; nothing for a leaf.
    /// </summary>
    private Action _backward = () => { };

    /// <summary>
    /// Only the operators build nodes with children; the public constructor always makes a leaf.
    /// </summary>
    private Value(double data, Value[] children, string op, string label = "")
    {
        Data = data;
        Children = children;
        Op = op;
        Label = label;
    }

    /// <summary>
    /// Sum — on backward, both children get the output's grad.
    /// </summary>
    public static Value operator +(Value a, Value b)
    {
        Value output = new Value(a.Data + b.Data, new[] { a, b }, "+", "");
        output._backward = () =>
        {
            // Grads add rather than assign, so a node used twice gets both contributions.
            a.Grad = a.Grad + output.Grad;
            b.Grad = b.Grad + output.Grad;
        };
        return output;
    }

    /// <summary>
    /// Product — the local derivative of x*y with respect to x is y (and vice versa).
    /// </summary>
    public static Value operator *(Value a, Value b)
    {
        Value output = new Value(a.Data * b.Data, new[] { a, b }, "×", "");
        output._backward = () =>
        {
            a.Grad = a.Grad + b.Data * output.Grad;
            b.Grad = b.Grad + a.Data * output.Grad;
        };
        return output;
    }

    /// <summary>
    /// Negation — multiplication by -1.
    /// </summary>
    public static Value operator -(Value a) => a * new Value(-1.0, "");

    /// <summary>
    /// Difference — the first child gets +grad, the second -grad.
    /// </summary>
    public static Value operator -(Value a, Value b)
    {
        Value output = new Value(a.Data - b.Data, new[] { a, b }, "−", "");
        output._backward = () =>
        {
            a.Grad = a.Grad + output.Grad;
            // Subtraction is its own node, so a − b shows one "−" node rather than a negation plus
            // a sum.
            b.Grad = b.Grad - output.Grad;
        };
        return output;
    }

    public static Value operator +(Value a, double b) => a + new Value(b, "");

    public static Value operator *(Value a, double b) => a * new Value(b, "");

    public static Value operator -(Value a, double b) => a - new Value(b, "");

    /// <summary>
    /// Power by a constant exponent — the exponent is a plain number, not a Value.
    /// </summary>
    public Value Pow(double k)
    {
        Value output = new Value(Math.Pow(Data, k), new[] { this }, k == 2.0 ? "^2" : $"^{k}", "");
        // Uses the input's Data at backward time, so changing Data between forward and backward
        // changes the gradient.
        output._backward = () => Grad = Grad + k * Math.Pow(Data, k - 1) * output.Grad;
        return output;
    }

    public Value Exp()
    {
        Value output = new Value(Math.Exp(Data), new[] { this }, "exp", "");
        // The derivative of exp is exp itself, so the output's value is reused.
        output._backward = () => Grad = Grad + (output.Data * output.Grad);
        return output;
    }

    public Value Tanh()
    {
        // Captured at forward time; the backward step uses this, not the current Data.
        double tanh = Math.Tanh(Data);
        Value output = new Value(tanh, new[] { this }, "tanh", "");
        output._backward = () =>
        {
            double local = (1 - tanh * tanh) * output.Grad;
            Grad = Grad + local;
        };
        return output;
    }

    public Value Sigmoid()
    {
        double sigmoid = 1.0 / (1.0 + Math.Exp(-Data));
        Value output = new Value(sigmoid, new[] { this }, "σ", "");
        output._backward = () => Grad = Grad + (sigmoid * (1.0 - sigmoid) * output.Grad);
        return output;
    }

    public Value Relu()
    {
        Value output = new Value(Data > 0.0 ? Data : 0.0, new[] { this }, "ReLU", "");
        // Testing the output is the same as testing the input: the output is positive only when
        // the input is.
        output._backward = () => Grad = Grad + ((output.Data > 0.0 ? 1 : 0) * output.Grad);
        return output;
    }

    /// <summary>
    /// Post-order walk over the graph below this node: every node comes after its children.
    /// </summary>
    public List<Value> Topological()
    {
        List<Value> topo = new List<Value>();
        // Reference equality, so two nodes with equal data are still distinct.
        HashSet<Value> visited = new HashSet<Value>(ReferenceEqualityComparer.Instance);

        // Recursive; a very deep chain of nodes can overflow the stack.
        void BuildTopo(Value v)
        {
            // A node shared by several parents is visited once, so its backward runs once with its
            // full gradient.
            if (!visited.Add(v))
            {
                return;
            }

            foreach (Value child in v.Children)
            {
                BuildTopo(child);
            }

            topo.Add(v);
        }

        BuildTopo(this);
        return topo;
    }

    /// <summary>
    /// Clears every grad and sets the root's grad to 1. It then runs each node's backward
    /// step in reverse topological order.
    /// </summary>
    public void Backward()
    {
        List<Value> topo = Topological();

        // Only nodes below this root are cleared; other graphs keep their grads.
        foreach (Value value in topo)
        {
            value.Grad = 0;
        }

        Grad = 1.0;

        // Reverse post-order: each node's grad is complete before it pushes to its children.
        for (int i = topo.Count - 1; i >= 0; i--)
        {
            topo[i]._backward();
        }
    }

    /// <summary>
    /// Works like <see cref="Backward"/>, but yields each node once its backward step has run.
    /// </summary>
    public IEnumerable<Value> BackwardSteps()
    {
        // Lazy: nothing is cleared until enumeration begins, and stopping early leaves the grads
        // partial.
        List<Value> topo = Topological();

        foreach (Value value in topo)
        {
            value.Grad = 0;
        }

        Grad = 1.0;

        for (int i = topo.Count - 1; i >= 0; i--)
        {
            topo[i]._backward();
            yield return topo[i];
        }
    }

    public override string ToString() =>
        $"{(Label.Length > 0 ? Label : Op)}: data={Data:0.####} grad={Grad:0.####}";
}
