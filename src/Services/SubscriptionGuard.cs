/*
 * Guards offline subscription checks against a turned-back device clock, using server times saved
 * in Preferences. RecordOnlineCheck stores the server time and clears the tamper flag;
 * IsClockTampered compares the device clock with that time and sets a flag that stays until the
 * next online check. IsGracePeriodExpired allows 48 hours of use after the last online check.
 */
using Microsoft.Maui.Storage;

namespace CylaRex.Services;

public static class SubscriptionGuard
{
    private const string LastSeenKey = "sub_guard_ts";
    private const string LastOnlineKey = "sub_guard_online";
    private const string TamperFlagKey = "sub_guard_tamper";
    private const double TamperToleranceHours = 2.0;
    public const double GracePeriodHours = 48.0;

    public static bool IsTamperFlagSet() => Preferences.Get(TamperFlagKey, false);

    /// <summary>
    /// Null when nothing is stored or the text is not a tick count.
    /// </summary>
    public static DateTime? LastConfirmedServerUtc =>
        long.TryParse(Preferences.Get(LastSeenKey, ""), out var t) ? new DateTime(t, DateTimeKind.Utc) : null;

    public static void SetTamperFlag() => Preferences.Set(TamperFlagKey, true);
    public static void ClearTamperFlag() => Preferences.Set(TamperFlagKey, false);

    public static bool IsClockTampered()
    {
        if (IsTamperFlagSet()) return true;

        var stored = Preferences.Get(LastSeenKey, "");
        // With no recorded server time there is nothing to compare, so the clock is not treated as
        // tampered.
        if (string.IsNullOrEmpty(stored) || !long.TryParse(stored, out var ticks))
            return false;

        var lastSeen = new DateTime(ticks, DateTimeKind.Utc);

        // With last seen at 12:00 UTC, a device time of 09:59 is tampered while 10:30 is within
        // the 2-hour tolerance.
        if (DateTime.UtcNow < lastSeen.AddHours(-TamperToleranceHours))
        {
            SetTamperFlag();
            return true;
        }

        return false;
    }

    public static void RecordOnlineCheck(DateTime serverTime)
    {
        Preferences.Set(LastSeenKey, serverTime.Ticks.ToString());
        Preferences.Set(LastOnlineKey, serverTime.Ticks.ToString());
        ClearTamperFlag();
    }

    public static bool IsGracePeriodExpired()
    {
        var stored = Preferences.Get(LastOnlineKey, "");
        if (string.IsNullOrEmpty(stored) || !long.TryParse(stored, out var ticks))
            return true;

        var lastOnline = new DateTime(ticks, DateTimeKind.Utc);
        // A device clock earlier than the last online check counts as expired, as does a missing
        // record.
        if (DateTime.UtcNow < lastOnline) return true;

        return DateTime.UtcNow > lastOnline.AddHours(GracePeriodHours);
    }
}
