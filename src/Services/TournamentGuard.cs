using System.Globalization;
using Microsoft.Maui.Storage;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Services;

/// <summary>
/// Keeps a tournament challenge on screen while one is running.
///
/// The lock window is stored in Preferences so that it survives the app being
/// closed; <see cref="ActiveLock"/> answers on a later launch whether a
/// challenge is still in effect.
/// </summary>
public static class TournamentGuard
{
    const string KId    = "tlock_id";
    const string KTitle = "tlock_title";
    const string KStart = "tlock_start";
    const string KEnd   = "tlock_end";

    /// <summary>
    /// Record (or clear) the lock window from a tournament.
    /// </summary>
    public static void Remember(TournamentService.Tournament? t)
    {
        try
        {
            // A draft, or a tournament missing either bound, clears the lock instead of storing a
            // partial window.
            if (t == null || t.IsDraft || t.Start == null || t.End == null)
            {
                // Only the id is removed. ActiveLock treats an empty id as "no lock", so any title
                // or times left behind are ignored.
                Preferences.Remove(KId);
                return;
            }
            Preferences.Set(KId, t.Id);
            Preferences.Set(KTitle, t.Title);
            // The round-trip "O" format keeps the DateTime kind and offset. ActiveLock parses it
            // back with RoundtripKind, so the two formats must stay paired.
            Preferences.Set(KStart, t.Start.Value.ToString("O"));
            Preferences.Set(KEnd, t.End.Value.ToString("O"));
        }
        catch { }
    }

    /// <summary>
    /// The tournament this device is locked into right now, or null.
    /// Compared against the server clock.
    /// </summary>
    public static (string id, string title, DateTime end)? ActiveLock
    {
        get
        {
            try
            {
                // A device that is acting as teacher is never locked.
                if (ClassroomService.Instance.IsTeacher) return null;

                // An empty id means either nothing was ever remembered or the lock was cleared.
                var id = Preferences.Get(KId, "");
                if (id.Length == 0) return null;

                // A missing or unparsable start or end counts as no lock rather than an error.
                if (!DateTime.TryParse(Preferences.Get(KStart, ""), null,
                        DateTimeStyles.RoundtripKind, out var s) ||
                    !DateTime.TryParse(Preferences.Get(KEnd, ""), null,
                        DateTimeStyles.RoundtripKind, out var e))
                    return null;

                // Both bounds are normalised to UTC so they can be compared with the server's UTC
                // time.
                var start = s.ToUniversalTime();
                var end = e.ToUniversalTime();
                // ServerClock, not DateTime.UtcNow.
                var now = ServerClock.UtcNow;
                // Both ends of the window are inclusive. The stored title falls back to an empty
                // string if it is missing.
                return (now >= start && now <= end)
                    ? (id, Preferences.Get(KTitle, ""), end)
                    : null;
            }
            catch { return null; }
        }
    }

    // ── Tournament exit detection ────────────────────────────────────────
    // Tracks whether a student is inside a timed challenge and records every
    // exit from one.

    static string InsideKey(string tournamentId) => "tinside_" + tournamentId;

    /// <summary>Called once the student is actually in a timed section.</summary>
    public static void MarkInside(string tournamentId)
    {
        // The flag is stored per tournament id, so it outlives the process and can be checked on
        // the next launch.
        Preferences.Set(InsideKey(tournamentId), true);
    }

    public static void ClearInside(string tournamentId)
    {
        Preferences.Remove(InsideKey(tournamentId));
    }

    /// <summary>True if the student was mid-challenge the last time they left.</summary>
    public static bool WasInside(string tournamentId)
    {
        return Preferences.Get(InsideKey(tournamentId), false);
    }

    /// <summary>
    /// A challenge attempt is being abandoned. Clears the inside flag and,
    /// unless this is a test run or the tournament has ended, counts the
    /// attempt (when the challenge is not already passed) and logs the exit.
    /// </summary>
    public static void RecordExit(CircuitChallenge cc, string reason)
    {
        // A challenge with no tournament id is outside any tournament, so there is nothing to
        // clear or log.
        var tid = cc.TournamentId;
        if (tid == null) return;

        // The inside flag is cleared before the test-run and ended checks. This means even those
        // exits leave no stale flag behind.
        ClearInside(tid);
        if (cc.IsTestRun || cc.TournamentEnded) return;

        // Attempt counter.
        if (!Preferences.Get("ccpassed_" + cc.Id, false))
        {
            // The attempt count is kept per challenge id and only increases while the challenge is
            // not marked passed.
            var a = "ccattempts_" + cc.Id;
            Preferences.Set(a, Preferences.Get(a, 0) + 1);
        }

        // Log the exit as a failed attempt with no score
        var info = "🏷 خروج من التحدي\n🔴 🚪 " + reason;
        // This runs as fire-and-forget with a score of 0 and passed set to false. The exit path
        // does not wait for the record, and it does not see any failure from it.
        _ = TournamentService.Instance.RecordAttemptAsync(tid, 0, false, info);
    }
}
