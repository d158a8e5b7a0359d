/*
 * Tracks one team's path through a knockout cup and turns the bracket into a deduplicated stream
 * of notices. LoadAsync reads the team's cup id, the cup meta, the bracket and the team names from
 * the realtime database. Notes then derives every notice the current bracket implies, each with a
 * stable key. CheckAndNotifyAsync filters out the keys already stored in Preferences and shows the
 * rest, then reports whether polling should continue. StartForeground runs that check at once and
 * then every 20 seconds, and the Gate semaphore keeps checks from overlapping.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using CylaRex.Helpers;

namespace CylaRex.Services;

/// <summary>
/// مراقبة مباريات فريقك في البطولة وإظهار إشعار لكل حدث جديد مرة واحدة بس.
///
/// أدوار الإشعار: اتعملت القرعة · مباراتكم الجاية · فتحت غرفة مباراة فريقك (ادخل السباق) · فزتم (تأهّلتم
/// للجاية) · بطلتم🏆 · خسرتم.
/// </summary>
public static class CupWatcher
{
    private static bool _fgStarted;
    /// <summary>
    /// Key is the dedupe identity stored in Preferences, and Slot groups the kind: 0 draw, 1 next
    /// match, 2 room open, 3 result.
    /// </summary>
    public sealed record Note(string Key, int Slot, string Title, string Msg);

    /// <summary>
    /// One client is shared by all requests, each request goes through FirebaseAuthHandler, and a
    /// request times out after 8 seconds.
    /// </summary>
    static readonly HttpClient Http = new(new FirebaseAuthHandler()) { Timeout = TimeSpan.FromSeconds(8) };
    static readonly SemaphoreSlim Gate = new(1, 1);

    static string Url(string path) => FirebaseService.DbUrl + path + ".json";

    /// <summary>
    /// حساب إشعارات الفريق من شجرة البطولة.
    /// <paramref name="done"/> = الفريق خلّص البطولة (خسر أو بقى بطل) أو البطولة خلصت.
    /// </summary>
    public static List<Note> Notes(string squad, JsonObject? bracket, IReadOnlyDictionary<string, string> names, out bool done)
    {
        var notes = new List<Note>();
        done = false;
        var rounds = bracket?["rounds"] as JsonObject;
        if (rounds == null) return notes;
        int size = (int)(bracket!["size"] ?? 2);
        // totR is the smallest power-of-two exponent covering size, so size 8 gives 3 rounds and
        // size 6 also gives 3.
        int totR = 0; while ((1 << totR) < size) totR++;
        // Shows the team's display name, falling back to the raw id when no name or an empty name
        // exists; a null id becomes an empty string.
        string Name(string? s) => s == null ? "" : (names.TryGetValue(s, out var nm) && nm.Length > 0 ? nm : s);
        JsonObject? Match(int r, int m) => (rounds[$"r{r}"] as JsonObject)?[$"m{m}"] as JsonObject;

        (int r, int m)? my = null;                               // أول ماتش الفريقين فيه معروفين ولسه ما اتلعبش ولا اتفتحتله غرفة
        // Scans the whole bracket, not just our team, for the earliest match that is ready but not
        // started; round r holds size >> r matches (size 8: 4, 2, 1).
        for (int r = 1; r <= totR && my == null; r++)
            for (int m = 1; m <= (size >> r) && my == null; m++)
            {
                var x = Match(r, m)!;
                var a = Str(x, "a"); var b = Str(x, "b"); var w = Str(x, "w"); var room = Str(x, "room");
                if (a != null && b != null && w == null && room == null) my = (r, m);
            }
        bool firstByeAnnounced = false;
        for (int r = 1; r <= totR; r++)
            for (int m = 1; m <= (size >> r); m++)
            {
                var x = Match(r, m)!;
                var a = Str(x, "a"); var b = Str(x, "b"); var w = Str(x, "w"); var room = Str(x, "room");
                if (a != squad && b != squad) continue;
                var opp = a == squad ? b : a;
                string rn = CupService.RoundName(r, totR);
                // A bye is only possible in round 1 and means the b slot is empty, so our team
                // sits in a with no opponent.
                bool bye = r == 1 && opp == null && b == null; // تأهّل تلقائي

                // القرعة: ماتش الفريق في الدور الأول.
                if (r == 1)
                {
                    // Set for any round-1 match of ours, with or without a bye; it is checked
                    // after the loop.
                    firstByeAnnounced = true;
                    notes.Add(bye
                        ? new("draw", 0, "📋 القرعة اتعملت!", "فريقكم عدّى الدور الأول من غير مباراة — استعدّوا للدور اللي بعده وجهّزوا الروبوت.")
                        : new("draw", 0, "📋 القرعة اتعملت!", $"مباراتكم في {rn} ضد «{Name(opp)}» — استعدّوا وجهّزوا الروبوت."));
                }
                if (opp != null && !bye)
                {
                    if (w == null)
                    {
                        // The next-match notice fires only when our match is the earliest pending
                        // one in the bracket, which is why its text says it comes after the match
                        // now running.
                        if (my == (r, m)) notes.Add(new("next:" + r + ":" + m, 1, "⏭ مباراتكم الجاية!", $"بعد الماتش اللي شغّال دلوقتي: {rn} ضد «{Name(opp)}». افتحوا «فريقي» وجهّزوا الروبوت."));
                        // The room id is part of the key, so a new room for the same match
                        // produces a new notice.
                        if (room != null) notes.Add(new("room:" + r + ":" + m + ":" + room, 2, "🚦 غرفة مباراتكم اتفتحت!", rn + " ضد «" + Name(opp) + "» — ادخلوا دلوقتي: «فريقي» ← ادخل السباق."));
                    }
                    else if (w == squad)
                    {
                        // Winning the last round (r == totR) is the final, so the title notice
                        // replaces the advancement notice.
                        if (r == totR)
                        {
                            notes.Add(new Note("win:" + r + ":" + m, 3, "🏆 أبطال البطولة!", $"فزتم في النهائي على «{Name(opp)}»{ResText(x)} — ألف مبروك!"));
                            done = true;                        // البطولة خلصت بالنسبة لنا
                        }
                        else
                            notes.Add(new Note("win:" + r + ":" + m, 3, "🎉 فزتم على «" + Name(opp) + "»!", $"{rn}{ResText(x)} · اتأهلتم إلى {CupService.RoundName(r + 1, totR)}."));
                    }
                    else
                    {
                        notes.Add(new Note("lose:" + r + ":" + m, 3, "خسرتم أمام «" + Name(opp) + "»", rn + " — شرّفتونا، وبرافو على التعب. اتعلّموا منها وارجعوا أقوى! 💪"));
                        done = true;                            // البطولة خلصت بالنسبة لنا
                    }
                }
            }
        // الفريق مش في الدور الأول → متوقفش المراقبة
        if (!firstByeAnnounced) done = false;
        var champ = (string?)bracket?["champ"];
        // A recorded champion ends polling whatever our team's state is.
        if (champ != null && champ.Length > 0) done = true;
        return notes;
    }

    static string ResText(JsonObject? x)
    {
        var res = x?["res"] as JsonObject;
        if (res == null) return "";
        // Only a positive time is shown, formatted to one decimal in invariant culture, so 12.34
        // becomes "12.3" and then Arabic-Indic digits with the Arabic decimal separator.
        if ((res["t"] as JsonValue)?.TryGetValue<double>(out var t) == true && t > 0) return " · وصلتم في " + Digits(t.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Replace('.', '٫') + " ث";
        return "";
    }
    /// <summary>
    /// Maps ASCII digits onto the Arabic-Indic digit block starting at U+0660 and leaves every
    /// other character unchanged.
    /// </summary>
    static string Digits(string s) => new string(s.Select(c => c is >= '0' and <= '9' ? (char)(0x0660 + (c - '0')) : c).ToArray());

    /// <summary>
    /// The sent-notice record is kept per cup and team pair, so joining a new cup starts a fresh
    /// history.
    /// </summary>
    static string SentKey(string cup, string squad) => $"cupw_{cup}_{squad}";

    static async Task<(string cup, string squad, JsonObject? bracket, Dictionary<string, string> names, long execAt)?> LoadAsync()
    {
        var squad = TeamService.Instance.CurrentCode;
        // Returns null, which stops polling, when there is no current team, no cup id, or no cup
        // meta.
        if (squad.Length == 0) return null;
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        var cup = (string?)JsonNode.Parse(await Http.GetStringAsync(Url($"squads/{squad}/meta/cup"))) ?? "";
        if (cup.Length == 0) return null;
        var meta = JsonNode.Parse(await Http.GetStringAsync(Url($"cups/{cup}/meta")));
        if (meta == null) return null;                               // البطولة اتمسحت
        var bracket = JsonNode.Parse(await Http.GetStringAsync(Url($"cups/{cup}/bracket"))) as JsonObject;
        var names = new Dictionary<string, string>();
        if (bracket != null)
        {
            try
            {
                // Name loading is best effort: on failure the dictionary stays empty and Name
                // shows raw ids.
                var tm = JsonNode.Parse(await Http.GetStringAsync(Url($"cups/{cup}/teams"))) as JsonObject;
                if (tm != null) foreach (var (k, v) in tm) names[k] = (string?)v?["name"] ?? k;
            }
            catch { }
        }
        // A missing execAt becomes 0, which the caller treats as having no scheduled start.
        return (cup, squad, bracket, names, (long)(meta["execAt"] ?? 0L));
    }

    /// <summary>افحص مرة واحدة: يدوّر الإشعارات الناقصة ويظهرها. ترجّع false لما المراقبة مش لازمة.</summary>
    public static async Task<bool> CheckAndNotifyAsync()
    {
        // With a zero timeout the wait fails at once if a check is already running; returning true
        // keeps polling alive.
        if (!await Gate.WaitAsync(0)) return true;                    // فحص جاري — متتداخلش
        try
        {
            var s = await LoadAsync();
            if (s == null) return false;                             // مفيش بطولة، وقف العد
            var (cup, squad, bracket, names, execAt) = s.Value;

            var notes = Notes(squad, bracket, names, out var done);

            // اللي اتبعت قبل كده متسجّل، فمش بيتبعت تاني.
            var key = SentKey(cup, squad);
            var prev = Preferences.Get(key, null);
            // The stored value is a pipe-joined list of note keys.
            var sent = new HashSet<string>((prev ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries));
            var fresh = notes.Where(n => !sent.Contains(n.Key)).ToList();
            foreach (var n in fresh) sent.Add(n.Key);
            // first observation of an already drawn cup: seed silently
            if (prev == null && bracket != null) fresh.Clear();
            // Writing on the first check, even with an empty set, leaves a stored value, so later
            // checks announce new events instead of seeding them silently again.
            if (prev == null || fresh.Count > 0)
                Preferences.Set(key, string.Join('|', sent));

            var draw = fresh.FirstOrDefault(n => n.Key == "draw");
            // When the draw and a next-match notice arrive together, they merge into one notice:
            // the draw takes the next-match text with its running-match prefix swapped for a "your
            // match is first" wording.
            if (draw != null && fresh.FirstOrDefault(n => n.Slot == 1) is { } firstPair)
            {
                fresh.Remove(firstPair);
                fresh[fresh.IndexOf(draw)] = draw with { Msg = firstPair.Msg.Replace("بعد الماتش اللي شغّال دلوقتي: ", "مباراتكم أول ماتش — ") };
            }

            foreach (var n in fresh) { await ShowAsync(cup, n); }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Polling stops once done, and also before the draw while the cup's start is more than
            // 10800000 ms (three hours) away; without execAt it continues.
            return !done && (bracket != null || execAt == 0L || !(now < execAt - 10800000L));
        }
        catch (Exception ex)
        {
            // Every failure returns true so the next tick retries; only non-transient errors are
            // logged.
            if (!CrashLogger.IsTransientNetwork(ex)) CrashLogger.Write("CupWatcher", ex);
            return true;                                             // شبكة — حاول تاني بعدين
        }
        finally { Gate.Release(); }
    }

    static async Task ShowAsync(string cup, Note n)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = AppWindow.RootPage;
            if (page != null) await page.DisplayAlertAsync(n.Title, n.Msg, "تمام");
        });
    }

    /// <summary>
    /// بدء المراقبة وقت ما التطبيق شغّال: فحص فوري، وبعدين فحص كل 20 ثانية.
    /// </summary>
    public static void StartForeground()
    {
        // Guards against starting twice, which would otherwise stack a second 20-second timer.
        if (_fgStarted || Application.Current == null) return;
        _fgStarted = true;
        _ = TickAsync(askPermission: true);
        // The callback returns true so the dispatcher timer keeps repeating.
        Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(20), () => { _ = TickAsync(askPermission: false); return true; });
    }

    static async Task TickAsync(bool askPermission)
    {
        // Without a team there is nothing to watch, so background watching is turned off.
        if (TeamService.Instance.CurrentCode.Length == 0) { ArmBackground(false); return; }
        var alive = await CheckAndNotifyAsync();
        ArmBackground(alive);
    }

    public static void ArmBackground(bool on)
    {
    }

    /// <summary>
    /// Gives null for a missing key, a non-string value or an empty string, so callers test a
    /// single null case.
    /// </summary>
    internal static string? Str(JsonObject? x, string k) => (x?[k] as JsonValue)?.TryGetValue<string>(out var s) == true && s.Length > 0 ? s : null;
}
