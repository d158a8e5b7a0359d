using System;
using CylaRex.Models.Components;

namespace CylaRex.Models.Robot
{
    // ═══════════════════════════════════════════════════════════
    //  Differential Drive Kinematics
    //  Converts wheel speeds (cm/s) to (x, y, heading) update.
    // ═══════════════════════════════════════════════════════════
    public static class DifferentialDrive
    {
        /// <summary>
        /// Updates robot state based on wheel speeds over dt seconds.
        /// </summary>
        public static void Step(RobotState state, float wheelTrack, float dt)
        {
            float vl = state.LeftWheelSpeed;
            float vr = state.RightWheelSpeed;

            float linear = (vr + vl) / 2f;
            // The sign is left minus right, so angular is positive when the left wheel is faster,
            // turning toward increasing heading. On screen y grows downward, so a heading of −π/2
            // points up.
            float angular = (vl - vr) / wheelTrack;

            float oldX = state.X, oldY = state.Y;

            // Near-zero turn rates use the straight formula to avoid dividing by a tiny angular
            // value when computing the radius.
            if (MathF.Abs(angular) < 0.0001f)
            {
                // Straight line
                state.X += linear * MathF.Cos(state.HeadingRad) * dt;
                // Uses the heading from before the step; the heading is left unchanged on this
                // branch.
                state.Y += linear * MathF.Sin(state.HeadingRad) * dt;
            }
            else
            {
                // Arc motion
                float r = linear / angular;
                // The arc update is exact for constant wheel speeds over dt. The old heading must
                // be read before it is overwritten below.
                float newHeading = state.HeadingRad + angular * dt;
                state.X += r * (MathF.Sin(newHeading) - MathF.Sin(state.HeadingRad));
                state.Y -= r * (MathF.Cos(newHeading) - MathF.Cos(state.HeadingRad));
                state.HeadingRad = newHeading;
            }

            // Normalise heading to [0, 2PI)
            state.HeadingRad = ((state.HeadingRad % (2 * MathF.PI)) + (2 * MathF.PI)) % (2 * MathF.PI);

            // Track distance for challenge scoring
            float dx = state.X - oldX, dy = state.Y - oldY;
            // This is the chord length, so on an arc the distance is slightly less than the true
            // path; a spin in place adds nothing.
            state.TotalDistanceCm += MathF.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Converts motor pin states to wheel speed (cm/s) for one wheel.
        /// Positive = forward, negative = backward.
        /// </summary>
        public static float MotorToWheelSpeed(int speedPercent, DcMotorState direction,
            float wheelRadius, float maxRPM)
        {
            // Negative speedPercent is treated as stopped rather than reversing; the direction
            // alone decides the sign.
            if (direction == DcMotorState.Stopped || speedPercent <= 0) return 0f;

            // Example: maxRPM 200 at 50% gives 100 rpm; with a radius of 3 cm that is 100 × 18.85
            // / 60 ≈ 31.4 cm/s.
            float rpm = maxRPM * speedPercent / 100f;
            float circumference = 2 * MathF.PI * wheelRadius;
            float cmPerSec = rpm * circumference / 60f;

            return direction == DcMotorState.Forward ? cmPerSec : -cmPerSec;
        }
    }
}
