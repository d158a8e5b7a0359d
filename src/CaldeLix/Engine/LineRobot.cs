namespace CylaRex.CaldeLix.Engine;

/// <summary>A robot with two wheels and two line sensors pointing down at the
/// floor, trying to stay over the tape and go around the track.
/// <para>Each wheel is driven on or off. With both on the robot drives forward,
/// with only one the robot turns on the spot, with neither it stops.</para>
/// <para>The sensors sit one on each side, just ahead of the wheels. Each reads
/// 1 over the tape and 0 over the background.</para></summary>
public sealed class LineRobot
{
    /// <summary>Body-space distance from the wheel axle to each sensor.</summary>
    public const float SensorAhead = 16f;

    /// <summary>Body-space distance from the centreline to each sensor.</summary>
    public const float SensorSide = 9f;

    /// <summary>Both wheels on, pixels per second.</summary>
    public const float Speed = 48f;

    /// <summary>Distance between the two wheels, pixels.</summary>
    public const float WheelBase = 24f;

    public float X { get; set; }
    public float Y { get; set; }

    /// <summary>Radians, clockwise from the +X axis to +Y since the screen's Y axis points down.</summary>
    public float Heading { get; set; }

    public (float X, float Y) LeftSensor => Offset(SensorAhead, SensorSide);
    public (float X, float Y) RightSensor => Offset(SensorAhead, -SensorSide);

    private (float X, float Y) Offset(float ahead, float side)
    {
        float fx = MathF.Cos(Heading), fy = MathF.Sin(Heading);
        return (X + fx * ahead + fy * side, Y + fy * ahead - fx * side);
    }

    /// <summary>The two line sensors: 1 over the tape, 0 over the background.</summary>
    public int[] Read(LineTrack track) =>
    [
        track.IsOnLine(LeftSensor.X, LeftSensor.Y) ? 1 : 0,
        track.IsOnLine(RightSensor.X, RightSensor.Y) ? 1 : 0,
    ];

    /// <summary>Advance one step with each wheel on or off. Forward is both wheels
    /// on, turning is one: that is why Forward and Turn differ.</summary>
    public void Step(bool leftOn, bool rightOn, float dt)
    {
        float vl = leftOn ? Speed : 0f;
        float vr = rightOn ? Speed : 0f;
        float forward = (vl + vr) / 2;
        float turn = (vl - vr) / WheelBase;
        Heading += turn * dt;
        X += MathF.Cos(Heading) * forward * dt;
        Y += MathF.Sin(Heading) * forward * dt;
    }
}

/// <summary>One run over the track by one controller.
/// <para>Swept angle decides whether a circuit is complete: the track is closed,
/// so a robot that follows it through completes 360 degrees of motion around its
/// centre. A robot that turns back and forth, or sits still, never reaches that.</para></summary>
public sealed class LineFollowerRun
{
    public const float TimeLimit = 40f;
    private const float OffTrackDistance = 34f;

    private float _swept;
    private float _lastAngle;
    private float _stillFor;

    public LineTrack Track { get; }
    public LineRobot Robot { get; } = new();

    public float Time { get; private set; }
    public LineRunState State { get; private set; }
    public LineAction LastAction { get; private set; }
    public int[] LastReading { get; private set; } = new[] { 0, 0 };

    /// <summary>How much of a lap has been swept, 0..1.</summary>
    public float LapProgress => Math.Clamp(Math.Abs(_swept) / MathF.Tau, 0f, 1f);

    public LineFollowerRun(LineTrack track)
    {
        Track = track;
        // Start at an actual point of the line, heading along it.
        var start = track.Points[track.Points.Count / 4];
        var next = track.Points[(track.Points.Count / 4 + 1) % track.Points.Count];
        Robot.X = start.X;
        Robot.Y = start.Y;
        Robot.Heading = MathF.Atan2(next.Y - start.Y, next.X - start.X);
        _lastAngle = AngleRoundCentre();
    }

    /// <summary>A starting pose for a test case, derived from the run's normal start.</summary>
    public static LineRobot PoseForCase(LineTrack track, int caseIndex)
    {
        var a = new LineRobot { X = new LineFollowerRun(track).Robot.X,
                                 Y = new LineFollowerRun(track).Robot.Y,
                                 Heading = new LineFollowerRun(track).Robot.Heading };
        float fx = MathF.Cos(a.Heading), fy = MathF.Sin(a.Heading);
        // Cases 1 and 2 shift the start nine pixels to either side of the line;
        // case 3 turns it ninety degrees off heading and moves it back sixteen
        // pixels along that new heading.
        switch (caseIndex)
        {
            default: return a;
            case 1: return new LineRobot { X = a.X - fy * 9, Y = a.Y + fx * 9, Heading = a.Heading };
            case 2: return new LineRobot { X = a.X + fy * 9, Y = a.Y - fx * 9, Heading = a.Heading };
            case 3:
            {
                float h = a.Heading - MathF.PI / 2;
                return new LineRobot { Heading = h, X = a.X - MathF.Cos(h) * 16, Y = a.Y - MathF.Sin(h) * 16 };
            }
        }
    }

    private float AngleRoundCentre() =>
        MathF.Atan2(Robot.Y - LineTrack.Height / 2, Robot.X - LineTrack.Width / 2);

    public LineRunState Step(Func<int[], LineAction> controller, float dt = 1f / 30f)
    {
        if (State != LineRunState.Running) return State;

        LastReading = Robot.Read(Track);
        LastAction = controller(LastReading);
        var (left, right) = LastAction.Motors();
        Robot.Step(left, right, dt);
        Time += dt;

        float angle = AngleRoundCentre();
        float delta = angle - _lastAngle;
        // Wrap, so crossing the -X axis is a small turn rather than almost a full one.
        if (delta > MathF.PI) delta -= 2 * MathF.PI;
        if (delta < -MathF.PI) delta += 2 * MathF.PI;
        _swept += delta;
        _lastAngle = angle;

        _stillFor = LastAction == LineAction.Stop ? _stillFor + dt : 0f;
        if (Math.Abs(_swept) >= MathF.Tau) State = LineRunState.Lap;
        else if (Track.DistanceTo(Robot.X, Robot.Y) > OffTrackDistance) State = LineRunState.LeftTrack;
        else if (_stillFor >= 1.5f) State = LineRunState.Stuck;
        else if (Time >= TimeLimit) State = LineRunState.TimeUp;
        return State;
    }
}
