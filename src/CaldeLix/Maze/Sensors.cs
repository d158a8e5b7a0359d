namespace CylaRex.CaldeLix.Maze;

/// <summary>
/// <para>What the robot can actually measure: a wall LEFT, FRONT and/or RIGHT of it.</para>
///
/// <para>The maze stores all four faces of every cell; the robot never gets more than
/// these three wall sensors, relative to its own heading.</para>
/// </summary>
public readonly record struct Sensors(bool Left, bool Front, bool Right)
{
    /// <summary>Whether there is a wall in the direction of the given move; never for B.</summary>
    public bool WallOn(Move m) => m switch
    {
        Move.L => Left,
        Move.F => Front,
        Move.R => Right,
        _ => false
    };

    /// <summary>How many of the three neighbours are reachable (3 = intersection, 1 = dead end).</summary>
    public int OpenCount => (Left ? 0 : 1) + (Front ? 0 : 1) + (Right ? 0 : 1);

    /// <summary>The three walls as inputs, 1 for a wall and 0 for open.</summary>
    public double[] ToInputs() => [Left ? 1 : 0, Front ? 1 : 0, Right ? 1 : 0];

    /// <summary>As a 3-bit number, for table lookups: L=4, F=2, R=1.</summary>
    public int Index => (Left ? 4 : 0) + (Front ? 2 : 0) + (Right ? 1 : 0);

    /// <summary>
    /// The inverse of Index; only the low three bits are read, so any int gives a valid Sensors.
    /// </summary>
    public static Sensors FromIndex(int i) => new((i & 4) != 0, (i & 2) != 0, (i & 1) != 0);
}
