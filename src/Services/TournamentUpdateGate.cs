using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using CylaRex.Helpers;
using CylaRex.Models;

namespace CylaRex.Services;

/// <summary>
/// Tournament-aware update gating: a tournament can demand a minimum app build (Tournament.MinBuild),
/// and players on an older build don't count in it. This gate:
///   • prompts a student to update (Play Store on Android, the download page elsewhere)
///   • warns the student on startup when a live or upcoming tournament needs a newer build
///   • lets a teacher list the students at their OWN levels on an older build, so a tournament they
///     were asked to run isn't silently downgraded to practice.
/// </summary>
public static class TournamentUpdateGate
{
    private const string StoreId = "com.example.ardsim";

    /// <summary>True when a tournament's minimum build is set and this app build is below it.</summary>
    public static bool NeedsUpdate(TournamentService.Tournament t) => NeedsUpdate(t.MinBuild);

    /// <summary>
    /// A zero or negative minBuild means the tournament sets no floor. Teachers are never gated, so
    /// they can open any tournament whatever their own build.
    /// </summary>
    public static bool NeedsUpdate(int minBuild) =>
        minBuild > 0 && !ClassroomService.Instance.IsTeacher && TournamentService.AppBuild < minBuild;

    /// <summary>Shared prompt — join blocked, or a pre-start warning.</summary>
    public static async Task PromptAsync(Page page, int minBuild, string? title = null)
    {
        // Only the last line of the message depends on the platform; the Android path ends in the
        // Play listing, the others at the download page.
        bool android = DeviceInfo.Platform == DevicePlatform.Android;
        var ok = await page.DisplayAlertAsync("⬆️ لازم تحدّث التطبيق",
            $"{(!string.IsNullOrEmpty(title) ? $"بطولة «{title}» " : "البطولة دي ")}محتاجة إصدار {Theme.Digits(minBuild)} أو أحدث، ونسختك {Theme.Digits(TournamentService.AppBuild)}.\n\n" +
            "بالنسخة دي نتيجتك مش هتتحسب — حدّث قبل ما البطولة تبدأ.\n" +
            (android ? "حدّث من Google Play وارجع تاني." : "نزّل النسخة الجديدة من موقعنا وثبّتها."),
            "حدّث الآن", "لاحقاً");
        // Picking "later" just closes the alert; nothing is blocked and the caller decides what
        // happens next.
        if (ok) await OpenUpdateAsync();
    }

    public static async Task OpenUpdateAsync()
    {
        try
        {
            // On Android the market: scheme hands off to the Play Store app; the return keeps the
            // download page from opening as well.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                await Launcher.OpenAsync($"market://details?id={StoreId}");
                return;
            }
            // Windows/desktop has no store self-update — the site serves the latest package.
            await Launcher.OpenAsync("https://downloads.example/download");
        }
        catch
        {
            // No Play Store on the device — fall back to the web page.
            try { await Launcher.OpenAsync($"https://play.google.com/store/apps/details?id={StoreId}"); }
            catch { }
        }
    }

    // ---------------- student: startup heads-up ----------------

    /// <summary>
    /// If a live or upcoming tournament needs a newer build than this one, warn the student (at most
    /// once every 6 hours per tournament). Nothing is blocked here.
    /// </summary>
    public static async Task CheckOnStartAsync()
    {
        try
        {
            // Only students who belong to a level can sit in a tournament, so teachers and
            // students without a level are skipped.
            if (ClassroomService.Instance.IsTeacher || ClassroomService.Instance.MyLevel == null) return;
            // The 4 second wait runs before any network call, so the warning appears after the
            // banner rather than on top of it.
            await Task.Delay(4000);   // give the tournament banner the same head start it gets

            var t = await TournamentService.Instance.GetActiveTournamentAsync();
            // Drafts and ended tournaments can't be joined any more, so a warning about them would
            // be noise.
            if (t == null || t.IsDraft || t.Phase == TournamentService.TournamentPhase.Ended) return;
            if (!NeedsUpdate(t)) return;

            // The throttle key holds the tournament id, so each tournament has its own 6 hour
            // window.
            var key = "tupd_shown_" + t.Id;
            // A missing key reads as 0 ticks, which is year 1, so the first check always gets
            // through.
            var last = new DateTime(Preferences.Get(key, 0L), DateTimeKind.Utc);
            if (DateTime.UtcNow - last < TimeSpan.FromHours(6)) return;
            // The timestamp is written before the prompt, so a prompt that fails or finds no page
            // still waits 6 hours before trying again.
            Preferences.Set(key, DateTime.UtcNow.Ticks);

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // The startup check may finish while no window exists yet; in that case it quietly
                // skips the warning.
                var page = Application.Current?.Windows.FirstOrDefault()?.Page;
                if (page == null) return;
                await PromptAsync(page, t.MinBuild, t.Title);
            });
        }
        catch (Exception ex) { CrashLogger.Write("TournamentUpdateGate/start", ex); }
    }

    // ---------------- teacher: who'd be locked out ----------------

    public record OutdatedStudent(string ClassName, string Name, int Build);

    /// <summary>
    /// All of the teacher's students who live at `level` but are on a build below `minBuild` (or don't
    /// report one at all). Blocked students are skipped — they won't sit in a tournament anyway.
    /// </summary>
    public static async Task<List<OutdatedStudent>> FindOutdatedStudentsAsync(SkillLevel level, int minBuild)
    {
        var result = new List<OutdatedStudent>();
        // Without a minimum build nobody is outdated, so no class report is fetched.
        if (minBuild <= 0) return result;

        // Classes count only when their level parses to the tournament level; other classes are
        // skipped, even when they are the teacher's own.
        foreach (var c in ClassroomService.Instance.GetActiveClasses().Where(c => SkillLevels.Parse(c.Level) == level))
        {
            var report = await ClassroomService.Instance.GetClassReportAsync(c.Code);
            // A class whose report can't be loaded is skipped instead of stopping the whole list.
            if (report == null) continue;
            // A student who reports no build has Build at or below 0, so any positive minimum
            // lists them as outdated.
            result.AddRange(report
                .Where(s => s.Build < minBuild && !s.IsBlocked)
                .Select(s => new OutdatedStudent(c.Name, s.Name, s.Build)));
        }
        return result;
    }

    /// <summary>
    /// Teacher side: if any of this teacher's students at the tournament level are below its minimum
    /// build, warn them and offer to share the list (so they can ask the parents).
    /// </summary>
    public static async Task WarnTeacherAsync(Page page, TournamentService.Tournament t, SkillLevel level)
    {
        // With no minimum build there is nothing to warn about and nothing is fetched.
        if (t.MinBuild <= 0) return;

        List<OutdatedStudent> outdated;
        try { outdated = await FindOutdatedStudentsAsync(level, t.MinBuild); }
        catch (Exception ex) { CrashLogger.Write("TournamentUpdateGate/teacher", ex); return; }
        if (outdated.Count == 0) return;

        // Sorting by class and then name keeps each class together for a teacher scanning the
        // list.
        var lines = outdated
            .OrderBy(s => s.ClassName).ThenBy(s => s.Name)
            .Select(s => $"• {s.Name} ({s.ClassName}) — نسخته {BuildLabel(s.Build)}")
            .ToList();

        // The alert shows at most 25 names and counts the rest, for example 30 students give 25
        // lines and "… 5 more". The shared note below lists all of them.
        var msg =
            $"البطولة محتاجة إصدار {Theme.Digits(t.MinBuild)} أو أحدث. " +
            $"دول {Theme.Digits(outdated.Count)} طالب نتيجتهم مش هتتحسب لو ما حدّثوش قبل البداية:\n\n" +
            string.Join("\n", lines.Take(25)) + (lines.Count > 25 ? $"\n… و{Theme.Digits(lines.Count - 25)} كمان" : "") +
            "\n\n«قديمة» = نسخة قبل ما الميزة دي تتضاف، أو ما فتحش التطبيق من ساعة ما حدّث.";
        // Any answer but "send" ends here, so the share sheet opens only on request.
        if (!await page.DisplayAlertAsync("⬆️ طلاب محتاجين يحدّثوا", msg, "📤 ابعت القائمة", "تمام")) return;

        // Ready-to-forward note for the parents.
        var note =
            $"🏆 بطولة «{t.Title}»\n" +
            $"لازم تحدّث تطبيق ArdSim لإصدار {Theme.Digits(t.MinBuild)} أو أحدث قبل البداية، وإلا نتيجتك مش هتتحسب:\n" +
            "أندرويد: Google Play — ويندوز: https://downloads.example/download\n\n" +
            string.Join("\n", outdated.Select(s => $"• {s.Name} ({s.ClassName})"));
        try
        {
            await Share.Default.RequestAsync(new ShareTextRequest { Text = note, Title = "طلاب محتاجين يحدّثوا" });
        }
        catch (Exception ex) { CrashLogger.Write("TournamentUpdateGate/share", ex); }
    }

    /// <summary>
    /// A build of 0 or less means the student sent no build number and is labelled old, not shown
    /// as 0.
    /// </summary>
    internal static string BuildLabel(int b) => b <= 0 ? "قديمة" : Theme.Digits(b);
}
