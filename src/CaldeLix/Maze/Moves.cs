namespace CylaRex.CaldeLix.Maze;

/// <summary>
/// The mouse's moves, relative to its heading: left, forward, right, back.
/// </summary>
public static class Moves
{
    public static readonly Move[] All = { Move.L, Move.F, Move.R, Move.B };

    public static char Letter(this Move m) => "LFRB"[(int)m];

    public static Move FromLetter(char c) => c switch
    {
        'L' => Move.L,
        'F' or 'S' => Move.F,     // S for straight is accepted too
        'R' => Move.R,
        'B' => Move.B,
        _ => throw new ArgumentException($"'{c}' is not a move letter.", nameof(c)),
    };

    public static int QuarterTurns(this Move m) => m switch
    {
        Move.L => 3,
        Move.F => 0,
        Move.R => 1,
        _ => 2,
    };

    public static int Degrees(this Move m) => m.QuarterTurns() * 90;

    public static Move FromDegrees(int deg) => ((deg % 360 + 360) % 360) switch
    {
        0 => Move.F,
        90 => Move.R,
        180 => Move.B,
        270 => Move.L,
        _ => throw new ArgumentException("Not a quarter turn.", nameof(deg)),
    };

    /// <summary>The compass the mouse faces after turning in place.</summary>
    public static Dir Apply(this Dir heading, Move m) => (Dir)(((int)heading + m.QuarterTurns()) % 4);

    /// <summary>The move that turns from one compass face to another.</summary>
    public static Move Between(Dir heading, Dir target) => (((int)target - (int)heading + 4) % 4) switch
    {
        0 => Move.F,
        1 => Move.R,
        2 => Move.B,
        _ => Move.L,
    };

    public static string Text(IEnumerable<Move> moves) => new(moves.Select(Letter).ToArray());
}
