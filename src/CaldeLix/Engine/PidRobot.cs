using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaRex.CaldeLix.Engine
{
    // PID_Line_Control — feel a line‑follower's PID, then TUNE it.
    // This lab runs all three terms and closes with automatic tuning
    // (twiddle).
    //
    // Everything here is UI-free and deterministic:
    //   - PidRobot: line sense -> position
    //     (value = sum(sensor_value * position) / sum(sensor_value))
    //     -> error = (position - 3500)/3500 -> PID correction.
    //   - Differential drive with motor lag.
    public readonly record struct PidGains(double Kp, double Ki, double Kd)
    {
        /// <summary>
        /// Index 0 sets Kp, 1 sets Ki, and any other index sets Kd, so an index out of range
        /// changes Kd instead of throwing.
        /// </summary>
        public PidGains With(int i, double v) => i switch
        {
            0 => this with { Kp = v },
            1 => this with { Ki = v },
            _ => this with { Kd = v },
        };

        /// <summary>
        /// Same mapping as With: 0 is Kp, 1 is Ki, anything else is Kd.
        /// </summary>
        public double this[int i] => i switch
        {
            0 => Kp,
            1 => Ki,
            _ => Kd,
        };
    }

    public sealed class PidRobot
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Heading { get; set; }        // radians
        public float LeftSpeed { get; private set; }
        public float RightSpeed { get; private set; }

        // The eight ground sensors straddle the line: a spacing-6 row
        // perpendicular to the heading, 14 units ahead.
        public const int SensorCount = 8;
        public const float SensorSpacing = 6f;
        public const float SensorAhead = 14f;
        public const float WheelBase = 24f;
        public const float MotorLag = 0.10f;

        public (float X, float Y) SensorPosition(int i)
        {
            var cosH = MathF.Cos(Heading);
            var sinH = MathF.Sin(Heading);
            // Unit vector to the right of the heading, so sensor 0 (offset +21) sits on the left
            // side and sensor 7 (offset -21) on the right.
            float px = MathF.Sin(Heading), py = -MathF.Cos(Heading); // perpendicular to the heading
            // Sensor 0 gives (3.5 - 0) * 6 = 21 and sensor 7 gives -21, so the row is centred on
            // the heading line.
            var offset = (3.5f - i) * SensorSpacing;                 // 21..-21
            return (X + cosH * SensorAhead + px * offset,
                    Y + sinH * SensorAhead + py * offset);
        }

        // Each sensor reads 1 within 6 units of the line, fading
        // linearly to 0 at 10 units.
        public double[] ReadSensors(LineTrack track)
        {
            var sensors = new double[SensorCount];
            for (int i = 0; i < SensorCount; i++)
            {
                var (x, y) = SensorPosition(i);
                float d = track.DistanceTo(x, y);     // distance to the path
                // A distance of 8 gives 1 - (8 - 6) / 4 = 0.5. The clamp holds every reading in
                // 0..1.
                sensors[i] = Math.Clamp(1.0 - (d - 6f) / 4.0, 0, 1);  // soft tape 6‑10
            }
            return sensors;
        }

        // position = sum(value * index * 1000) / sum(value).  With no
        // line seen, report the edge (0 or 7000) the line was last toward,
        // so a line that runs off the row keeps steering instead of
        // snapping straight.
        public double ReadPosition(double[] sensors, out bool lineSeen)
        {
            double sum = 0, weighted = 0;
            for (int i = 0; i < sensors.Length; i++)
            {
                sum += sensors[i];
                weighted += sensors[i] * i * 1000.0;
            }
            // A total below 0.3 counts as no line, so a faint edge reading can't pull the average
            // toward one sensor.
            lineSeen = sum > 0.3;
            // Returns the edge without updating _lastPosition, so every later blind step keeps
            // steering toward the same side.
            if (!lineSeen) return _lastPosition < 3500 ? 0 : 7000;
            // With readings only on sensors 3 and 4, equal in value, this gives 3500 (centred).
            // Only sensor 7 gives 7000.
            _lastPosition = weighted / sum;            // 0 .. 7000, line position
            return _lastPosition;
        }

        /// <summary>
        /// Starts centred, so losing the line on the first read reports 7000, since the test is
        /// strictly below 3500.
        /// </summary>
        private double _lastPosition = 3500;

        // dt in seconds.  Wheel speeds follow the commands with a
        // first-order lag of MotorLag, then the differential drive
        // integrates the pose.
        public void Drive(float leftCmd, float rightCmd, float dt)
        {
            // When dt is 1/60 this is about 0.167 of the gap per step. Any dt of MotorLag or more
            // snaps straight to the command.
            float blend = Math.Clamp(dt / MotorLag, 0, 1);
            LeftSpeed += (leftCmd - LeftSpeed) * blend;
            RightSpeed += (rightCmd - RightSpeed) * blend;
            float v = (LeftSpeed + RightSpeed) / 2;
            // A faster left wheel gives positive omega, turning toward increasing heading.
            float omega = (LeftSpeed - RightSpeed) / WheelBase;
            Heading += omega * dt;
            X += MathF.Cos(Heading) * v * dt;
            Y += MathF.Sin(Heading) * v * dt;
        }
    }

    public sealed class PidRun
    {
        public const float TimeLimit = 40f;
        private const float OffTrackDistance = 34f;
        /// <summary>
        /// The clamp holds the accumulated integral within ±2, so Ki can't drive unbounded
        /// correction after a long spell off-centre.
        /// </summary>
        private const double IntegralLimit = 2.0; // anti-windup: bounds the integral term
        public const int LatencySteps = 2;

        public LineTrack Track { get; }
        public PidGains Gains { get; }
        public float BaseSpeed { get; }

        public PidRobot Robot { get; } = new PidRobot();
        public float Time { get; private set; }
        public LineRunState State { get; private set; }
        public double Error { get; private set; }
        public double[] Sensors { get; private set; } = new double[PidRobot.SensorCount];
        // Normalized error over time for the trace pane.
        public List<(float Time, double Error)> ErrorTrace { get; } = new();

        /// <summary>
        /// Uses the absolute sweep, so a lap driven in either direction counts toward 1.
        /// </summary>
        public float LapProgress => Math.Clamp(Math.Abs(_swept) / (2f * MathF.PI), 0f, 1f);
        public double MeanAbsError => _steps == 0 ? 0 : _absErrSum / _steps;

        private double _integral, _lastError;
        private float _swept, _lastAngle;
        private double _absErrSum;
        private int _steps;

        public PidRun(LineTrack track, PidGains gains, float baseSpeed)
        {
            Track = track; Gains = gains; BaseSpeed = baseSpeed;
            // Start a quarter of the way round the track, ON the line,
            // nose along it.
            int start = track.Points.Count / 4;
            var (x, y) = track.Points[start];
            var (nx, ny) = track.Points[(start + 1) % track.Points.Count];
            Robot.X = x; Robot.Y = y;
            Robot.Heading = MathF.Atan2(ny - y, nx - x);
            // Seeds the lap angle from the start pose, so the first step's delta measures only
            // real motion.
            _lastAngle = Angle();
        }

        /// <summary>
        /// The sweep is measured around the fixed point (200, 130). This only counts laps if the
        /// track circles that point.
        /// </summary>
        private float Angle() => MathF.Atan2(Robot.Y - 130, Robot.X - 200);

        public LineRunState Step(float dt = 1f / 60f)
        {
            if (State != LineRunState.Running) return State;

            // Line sensors -> line position -> error normalized to -1..1.
            Sensors = Robot.ReadSensors(Track);
            // When the line is lost this returns 0 or 7000, giving an error of ±1 and full
            // steering toward the last side seen.
            double position = Robot.ReadPosition(Sensors, out _);
            Error = (position - 3500) / 3500;                     // -1..1

            _integral = Math.Clamp(_integral + Error * dt, -IntegralLimit, IntegralLimit);
            // No derivative on the first step, because _lastError has no earlier reading to
            // compare with.
            double derivative = _steps == 0 ? 0 : (Error - _lastError) / dt;
            _lastError = Error;

            double correction = Gains.Kp * Error + Gains.Ki * _integral + Gains.Kd * derivative;
            // A correction of ±1 sends one wheel to 2 * BaseSpeed and the other to 0. Larger
            // corrections saturate there.
            float left = (float)Math.Clamp(BaseSpeed * (1 + correction), 0, 2 * BaseSpeed);
            float right = (float)Math.Clamp(BaseSpeed * (1 - correction), 0, 2 * BaseSpeed);
            // Commands reach the motors LatencySteps steps late; until then
            // the robot drives straight at base speed.
            _pending.Enqueue((left, right));
            (float L, float R) applied;
            // The queue fills to LatencySteps + 1 before the first dequeue. After that, each
            // step's command takes effect LatencySteps steps later.
            if (_pending.Count <= LatencySteps)
            {
                applied = (BaseSpeed, BaseSpeed);
            }
            else
            {
                applied = _pending.Dequeue();
            }
            Robot.Drive(applied.L, applied.R, dt);
            Time += dt;
            _steps++;
            _absErrSum += Math.Abs(Error);
            // With the default dt of 1/60, this records 20 samples per simulated second.
            if (_steps % 3 == 0) ErrorTrace.Add((Time, Error));  // every third step is plenty for a trace pane

            // Lap accounting: arc swept around the centroid.
            float angle = Angle();
            float delta = angle - _lastAngle;
            // Unwraps the atan2 jump across ±π, so crossing the seam adds a small delta instead of
            // about 2π.
            if (delta > MathF.PI) delta -= 2 * MathF.PI;
            if (delta < -MathF.PI) delta += 2 * MathF.PI;
            _swept += delta;
            _lastAngle = angle;

            // A lap is checked before leaving the track, so a run that reaches both on the same
            // step counts as a lap.
            if (Math.Abs(_swept) >= 2 * MathF.PI) State = LineRunState.Lap;
            else if (Track.DistanceTo(Robot.X, Robot.Y) > OffTrackDistance) State = LineRunState.LeftTrack;
            else if (Time >= TimeLimit) State = LineRunState.TimeUp;
            return State;
        }

        /// <summary>
        /// Holds commands not yet applied. Its length sets the actuation delay.
        /// </summary>
        private readonly Queue<(float L, float R)> _pending = new();

        public PidRun RunToEnd()
        {
            // Each step uses the default dt. The run always ends because Time grows to TimeLimit.
            while (Step() == LineRunState.Running) { }
            return this;
        }

        // The twiddle cost: lap time plus what was off the line,
        // so a run that never completes still has a cost to minimize.
        public double Cost => State == LineRunState.Lap
            ? Time + 20.0 * MeanAbsError
            : 1000f - 500f * LapProgress;
    }

    // Twiddle: lower cost is better.  Try the current gain UP by its
    // step first; on a failure try it DOWN; on an improvement keep it and
    // grow the step by 1.1, after two failures keep the gain and shrink
    // the step by 0.9; then move on, cycling Kp -> Ki -> Kd.
    public sealed record TwiddleTrial(
        int Number, int Param, bool Up, double Step,
        PidGains Before, PidGains Tried, double BestBefore,
        double Cost, bool Improved,
        TwiddleNext Next, double StepAfter)
    {
        public string GainName => Param switch { 0 => "Kp", 1 => "Ki", _ => "Kd" };
    }

    public sealed class Twiddle
    {
        private readonly Func<PidGains, double> _cost;
        private readonly double[] _step;
        private int _param;
        private int _phase;    // 0 = add, 1 = subtract

        public PidGains Best { get; private set; }
        public double BestCost { get; private set; }
        public int Trials { get; private set; }
        public double StepSum => _step.Sum();

        public Twiddle(PidGains start, Func<PidGains, double> cost, double[]? initialStep = null)
        {
            _cost = cost;
            // One step per gain, indexed 0 = Kp, 1 = Ki, 2 = Kd. A caller's array is used as given
            // and changes as steps grow and shrink.
            _step = initialStep ?? new[] { 0.5, 0.2, 0.05 };
            Best = start;
            BestCost = cost(start);
            // Counts the baseline evaluation, so the first tried trial is number 2.
            Trials = 1;
        }

        public (PidGains Tried, double Cost, bool Improved) Next()
        {
            var t = NextTrial();
            return (t.Tried, t.Cost, t.Improved);
        }

        public TwiddleTrial NextTrial()
        {
            int p = _param;
            bool up = _phase == 0;
            // The step in use before this trial changes it. StepAfter records the value after.
            double delta = _step[p];
            var before = Best;
            double bestBefore = BestCost;
            double move = Best[p] + (up ? _step[p] : -_step[p]);
            // With Kd at 0.02 and a step of 0.05, the down move gives 0, not -0.03.
            var tried = Best.With(p, Math.Max(0, move));   // gains stay non-negative
            double cost = _cost(tried);
            Trials++;

            // Strictly lower cost is needed, so a tie counts as a failure.
            bool improved = cost < BestCost;
            TwiddleNext next;

            if (improved)
            {
                Best = tried; BestCost = cost;
                // With a step of 0.5, the new step is 0.55 after one improvement and 0.45 after a
                // double failure.
                _step[p] *= 1.1;
                Advance();
                next = TwiddleNext.KeepAndGrowStep;
            }
            else if (_phase == 0)
            {
                _phase = 1;                    // retry the other way, step unchanged
                next = TwiddleNext.TryOtherWay;
            }
            else
            {
                _step[p] *= 0.9;
                Advance();
                next = TwiddleNext.ShrinkStepMoveOn;
            }
            return new TwiddleTrial(Trials, p, up, delta, before, tried, bestBefore, cost, improved, next, _step[p]);
        }

        private void Advance() { _phase = 0; _param = (_param + 1) % 3; }
    }
}
