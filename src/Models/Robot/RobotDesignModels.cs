namespace CylaRex.Models.Robot
{
    public enum MotorDriverKind
    {
        /// <summary>
        /// Members are numbered by position, so reordering changes any stored integer value.
        /// </summary>
        L298N,
        BTS7960,
    }

    public enum LineArrayKind
    {
        /// <summary>
        /// RC arrays read each sensor as 1 or 0, while Analog arrays read a value from 0 to 1023.
        /// </summary>
        RC,      // digital 1/0
        Analog,  // analog 0–1023
    }

    /// <summary>
    /// Generic chassis slot definitions.
    /// </summary>
    public enum SlotPosition
    {
        // Five-sensor chassis
        FrontFarLeft,    // FAR Left  (top, leftmost)
        /// <summary>
        /// The five front slots run left to right in this order, so comparing their numeric values
        /// gives their order across the chassis.
        /// </summary>
        FrontLeft,       // Left      (bottom, 2nd from left)
        FrontCenter,     // Center    (bottom, middle)
        FrontRight,      // Right     (bottom, 2nd from right)
        FrontFarRight,   // FAR Right (top, rightmost)
        // Rear / wheels
        LeftWheel,       // Left motor wheel
        /// <summary>
        /// Wheel slots follow the front sensors.
        /// </summary>
        RightWheel,      // Right motor wheel
        // Top mount
        Top,             // Top mount
        /// <summary>
        /// Caster is the last member.
        /// </summary>
        Caster,          // Rear caster
    }

    /// <summary>
    /// Challenge categories.
    /// </summary>
    public enum ChallengeCategory
    {
        BasicMovement,
        LineFollowing,
        ObstacleAvoidance,
        Mixed,
    }

    /// <summary>
    /// Goal types used when configuring a challenge level.
    /// </summary>
    public enum GoalType
    {
        /// <summary>
        /// Goal values are numbered by position, so a new goal type belongs at the end to keep
        /// earlier numbers unchanged.
        /// </summary>
        ReachGoalZone,
        DriveDistance,
        FollowLine,
        AvoidObstacles,
        CompleteInTime,
    }
}
