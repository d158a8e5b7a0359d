namespace CylaRex.CaldeLix.Maze;

/// <summary>
/// Moves relative to the robot's heading, and the quarter turns that carry them out.
/// </summary>
public static class Moves
{
    public static readonly Move[] All = { Move.L, Move.F, Move.R, Move.B };

    /// <summary>
    /// This relies on the Move values being 0 to 3 in the order L, F, R, B; a new value would index
    /// past the string.
    /// </summary>
    public static char Letter(this Move m) => "LFRB"[(int)m];

    /// <summary>L, F, R, B - the move letters; S is read as F.</summary>
    public static Move FromLetter(char c) => c switch
    {
        'L' => Move.L,
        'F' or 'S' => Move.F,
        'R' => Move.R,
        'B' => Move.B,
        _ => throw new ArgumentException($"'{c}' is not a move letter.", nameof(c))
    };

    /// <summary>Quarter turns clockwise: B is two, L is three.</summary>
    public static int QuarterTurns(this Move m) => m switch
    {
        Move.L => 3,
        Move.F => 0,
        Move.R => 1,
        _ => 2,
    };

    /// <summary>The same move in degrees.</summary>
    public static int Degrees(this Move m) => m.QuarterTurns() * 90;

    /// <summary>
    /// The double modulo maps negatives into 0 to 359, for example -90 gives 270, which is L.
    /// </summary>
    public static Move FromDegrees(int deg) => (((deg % 360) + 360) % 360) switch
    {
        0 => Move.F,
        90 => Move.R,
        180 => Move.B,
        270 => Move.L,
        _ => throw new ArgumentException("Not a quarter turn.", nameof(deg))
    };

    /// <summary>Which way the robot faces once it has made this move.</summary>
    public static Dir Apply(this Dir heading, Move m) => (Dir)(((int)heading + m.QuarterTurns()) % 4);

    /// <summary>The move that takes facing <paramref name="heading"/> to facing <paramref name="target"/>.</summary>
    public static Move Between(Dir heading, Dir target) => (((int)target - (int)heading + 4) % 4) switch
    {
        0 => Move.F,
        1 => Move.R,
        2 => Move.B,
        _ => Move.L,
    };

    public static string Text(IEnumerable<Move> moves) => new(moves.Select(Letter).ToArray());
}
