using System;
using System.Linq;

namespace CylaRex.CaldeLix.Engine;

/// <summary>
/// An 8x8 picture, 64 inputs: 1 where the pixel is on, 0 where off, stored row by row.
/// </summary>
public sealed record Drawing(bool[] Cells, Sign Label)
{
    /// <summary>
    /// Cells must hold N*N = 64 entries in row-major order.
    /// </summary>
    public const int N = 8;

    public bool this[int row, int col] =>
        row is >= 0 and < N && col is >= 0 && col < N && Cells[row * N + col];

    public int Count => Cells.Count(c => c);

    /// <summary>The flattened 0/1 input vector, in row-major order.</summary>
    public double[] Inputs() => [.. Cells.Select(c => c ? 1d : 0d)];
}
