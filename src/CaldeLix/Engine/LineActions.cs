namespace CylaRex.CaldeLix.Engine;

public static class LineActions
{
    /// <summary>Which motors run for a movement. Forward turns both wheels, so the
    /// robot goes straight; a turn stops one wheel and the robot spins that way.</summary>
    public static (bool Left, bool Right) Motors(this LineAction a) => a switch
    {
        LineAction.Forward   => (true, true),
        LineAction.TurnLeft  => (false, true),
        LineAction.TurnRight => (true, false),
        _                    => (false, false),
    };

    public static LineAction FromMotors(bool left, bool right)
        => (left, right) switch
        {
            (true, true)  => LineAction.Forward,
            (false, true) => LineAction.TurnLeft,
            (true, false) => LineAction.TurnRight,
            _             => LineAction.Stop,
        };
}
