namespace CylaRex.CaldeLix.Engine;

using System;
using System.Collections.Generic;

/// <summary>How a run on the track ended.</summary>
public enum RunEnd { Finished, Crashed, Stuck, TimeUp }

/// <summary>
/// Progress is the best distance reached, not the last; Fraction is that over the track length,
/// clamped to 0..1.
/// </summary>
public sealed record RunResult(RunEnd End, double Progress, double Fraction, int Ticks,
    IReadOnlyList<P2> Path)
{
    public bool Finished => End == RunEnd.Finished;

    /// <summary>How far along, out of 100 — floored, and a finish is always 100.</summary>
    public int Percent => Finished ? 100 : (int)Math.Floor(Fraction * 100);
}

public static class ThinkSim
{
    /// <summary>Run a policy to the end of the track, or until it crashes, stalls or runs out of time.</summary>
    public static RunResult Run(ThinkTrack t, Func<double[], DriveAction> policy,
        bool keepPath = true, double headingOffset = 0)
    {
        (P2 p, double h) = t.Start;
        // A nonzero offset starts the car aimed off the track to test recovery.
        h += headingOffset;
        var r = new ThinkRobot(p, h);
        List<P2> path = keepPath ? new List<P2> { p } : null;
        // Progress at the start is about 22, not 0, since the car starts 22 along.
        double best = t.Progress(p);

        RunResult Done(RunEnd end, int ticks) =>
            new(end, best, Math.Clamp(best / t.Length, 0, 1), ticks,
                (IReadOnlyList<P2>)path ?? Array.Empty<P2>());

        // Tick of the last real progress; the stuck check counts from here.
        int bestAt = 0;
        // Three times the ticks a straight run at forward speed would need.
        int budget = (int)(t.Length / ThinkRobot.ForwardSpeed / ThinkRobot.Dt * 3);
        for (int step = 1; step <= budget; step++)
        {
            DriveAction a = policy(r.Sense(t));
            r.Step(a); path?.Add(r.Pos);

            // A wall closer than the body's radius is a crash.
            if (t.Clearance(r.Pos) < ThinkRobot.Radius) return Done(RunEnd.Crashed, step);

            double s = t.Progress(r.Pos);
            // Only a gain over 1 counts, so creeping or wobbling in place still ends as stuck.
            if (s > best + 1) { best = s; bestAt = step; }
            // A 4 unit margin counts near-the-end as finished, since the car's centre cannot reach
            // the open far end exactly.
            if (s >= t.Length - 4) return Done(RunEnd.Finished, step);

            // 80 ticks without new progress is stuck.
            if (step - bestAt > 80) return Done(RunEnd.Stuck, step);
        }
        return Done(RunEnd.TimeUp, budget);
    }

    /// <summary>The answer key: steer at a point a short way further down the line.</summary>
    public static DriveAction Oracle(ThinkTrack t, ThinkRobot r)
    {
        // Looking 28 ahead cuts corners smoothly; past the end PointAt extends the last segment.
        double want = t.Progress(r.Pos) + 28;    // a marker a short way down the line
        P2 target = PointAt(t, want);
        // Wraps the error into −π..π so the car turns the short way round.
        double err = Math.IEEERemainder(Math.Atan2(target.Y - r.Pos.Y, target.X - r.Pos.X) - r.Heading, 2 * Math.PI);
        // A dead band of 0.12 rad (about 7°) keeps the car from weaving on straights.
        if (err > 0.12) return DriveAction.Right;
        if (err < -0.12) return DriveAction.Left;
        return DriveAction.Forward;
    }

    /// <summary>The point <paramref name="s"/> along the line.</summary>
    public static P2 PointAt(ThinkTrack t, double s)
    {
        double at = 0;
        for (int i = 1; i < t.Center.Count; i++)
        {
            P2 ab = t.Center[i] - t.Center[i - 1]; double len = ab.Length;
            // Negative s returns a point behind the first point along the first segment.
            if (at + len >= s) return t.Center[i - 1] + ab * ((s - at) / len);
            at += len;
        }
        // Beyond Length the point keeps going straight along the last segment.
        P2 d = (t.Center[^1] - t.Center[^2]).Unit;   // off the end — carry on in line
        return t.Center[^1] + d * (s - at);
    }
}
