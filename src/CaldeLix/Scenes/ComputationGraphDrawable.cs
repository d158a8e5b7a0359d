/*
 * Draws one neuron's computation graph at fixed positions from Graph: a box per node, edges from
 * each input to the node that uses it, and a separate box for the target y that feeds Diff.
 * Current and GradDone are set from outside. Current picks the node ringed in Teal, and GradDone
 * decides which nodes show a gradient. Nothing is drawn while Graph is null.
 */
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>The computation graph: inputs X(t), w → Xw → B,+Z→ŷ→ℓ — fixed schematic
/// positions, with three lines in each node: label and op symbol, data, ∂.
/// Nodes already differentiated this step carry their own ∂ in
/// <see cref="GradDone"/>; the rest read "?". The current-value node is ringed
/// in Teal.</summary>
public sealed class ComputationGraphDrawable : IDrawable
{
    public NeuronGraph? Graph { get; set; }
    public Value? Current { get; set; }
    /// <summary>
    /// Membership is by reference, so only the exact Value objects added count as done.
    /// </summary>
    public HashSet<Value> GradDone { get; } = new(ReferenceEqualityComparer.Instance);

    public void Draw(ICanvas cv, RectF r)
    {
        NeuronGraph? g = Graph; if (g is null) return;
        var board = ThemeTokens.ColorOf("BoardRaised"); var line = ThemeTokens.ColorOf("TraceLine");
        var live = ThemeTokens.ColorOf("TraceLive"); var teal = ThemeTokens.ColorOf("Teal");
        var white = ThemeTokens.ColorOf(""); var text = ThemeTokens.ColorOf("CopperText");
        var key = ThemeTokens.ColorOf("Copper");

        // The width is split into six equal columns, and Cx gives a column's centre; for example,
        // width 600 gives colW 100 and Cx(2) = 250.
        float colW = r.Width / 6;
        float Cx(int c) => colW * c + colW / 2;
        float row1 = r.Height * 0.25f, row2 = r.Height * 0.55f, row3 = r.Height * 0.82f;
        var pos = new Dictionary<Value, PointF>(ReferenceEqualityComparer.Instance) // right values: the graph is reference-only
        {
            [g.X] = new(Cx(0), row1), [g.W] = new(Cx(0), row2),
            [g.Xw] = new(Cx(1), (row1 + row2) / 2), [g.B] = new(Cx(1), row3),
            [g.Z] = new(Cx(2), (row2 + row3) / 2 - 10), [g.YHat] = new(Cx(3), (row2 + row3) / 2 - 10),
            [g.Diff] = new(Cx(4), (row2 + row3) / 2 - 10), [g.Loss] = new(Cx(5), (row2 + row3) / 2 - 10),
        };
        PointF diffY = new(Cx(3), row3 + 6);
        float boxW = Math.Min(colW - 8, 70), boxH = 46;

        cv.StrokeColor = line; cv.StrokeSize = 1.5f;
        // Children without a place in pos get no edge here. Each edge runs from the child box's
        // right edge to the parent box's left edge, and the y box gets its own line below.
        foreach (var (node, p) in pos)
            foreach (var c in node.Children)
                if (pos.TryGetValue(c, out var cp))
                    cv.DrawLine(cp.X + boxW / 2, cp.Y, p.X - boxW / 2, p.Y);
        cv.DrawLine(diffY.X + boxW / 2, diffY.Y, pos[g.Diff].X - boxW / 2, pos[g.Diff].Y); // y ∥→ Diff

        cv.FontSize = 11;
        foreach (var (node, p) in pos)
        {
            bool isCur = ReferenceEquals(node, Current);
            cv.FillColor = board;
            cv.FillRoundedRectangle(p.X - boxW / 2, p.Y - boxH / 2, boxW, boxH, 8);
            cv.StrokeColor = isCur ? teal : live; cv.StrokeSize = isCur ? 2.5f : 1.2f;
            cv.DrawRoundedRectangle(p.X - boxW / 2, p.Y - boxH / 2, boxW, boxH, 8);
            // An empty label falls back to the op. The op is appended after two spaces only when
            // it is non-empty and differs from the label.
            string op = node.Label.Length > 0 ? node.Label : node.Op;
            cv.FontColor = text;
            cv.DrawString(op + (node.Op.Length > 0 && node.Label != node.Op ? "  " + node.Op : ""),
                          p.X - boxW / 2, p.Y - boxH / 2 + 2, boxW, 14, HorizontalAlignment.Center, VerticalAlignment.Center);
            cv.FontColor = white;
            cv.DrawString(ThemeTokens.Number(node.Data), p.X - boxW / 2, p.Y - 6, boxW, 14, HorizontalAlignment.Center, VerticalAlignment.Center);
            cv.FontColor = key;
            // Grad is shown only for nodes in GradDone, whatever value it holds.
            cv.DrawString(GradDone.Contains(node) ? "∂ " + ThemeTokens.Number(node.Grad) : "∂ ?",
                          p.X - boxW / 2, p.Y + 8, boxW, 14, HorizontalAlignment.Center, VerticalAlignment.Center);
        }
        cv.FillColor = board;
        cv.FillRoundedRectangle(diffY.X - boxW / 2, diffY.Y - 16, boxW, 32, 8);
        cv.StrokeColor = line; cv.StrokeSize = 1;
        cv.DrawRoundedRectangle(diffY.X - boxW / 2, diffY.Y - 16, boxW, 32, 8);
        cv.FontColor = white;
        // Diff's second child, when present, supplies y; otherwise 0 is shown.
        cv.DrawString("y = " + ThemeTokens.Number(g.Diff.Children.Count > 1 ? g.Diff.Children[1].Data : 0, "0"),
                      diffY.X - boxW / 2, diffY.Y - 8, boxW, 16, HorizontalAlignment.Center, VerticalAlignment.Center);
    }
}
