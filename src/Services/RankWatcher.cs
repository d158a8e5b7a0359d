/*
 * Turns the player's position in the running tournament into an optional title and body message.
 * The last seen rank is kept per tournament in Preferences. SeedBaseline can set that rank ahead
 * of time, and CheckAsync compares against it, stores the new rank and builds text only when the
 * rank changed.
 */
using System.Text.Json;

namespace CylaRex.Services
{
    /// <summary>
    /// Compares the player's current tournament rank against the last-seen
    /// one and reports upward/downward movement.
    /// </summary>
    public static class RankWatcher
    {
        /// <summary>
        /// PreferenceSnapshot types keys with the "trank_" prefix as int, so a restored snapshot
        /// brings stored ranks back as numbers.
        /// </summary>
        private static string RankKey(string tournamentId) => "trank_" + tournamentId;

        public static void SeedBaseline(string tournamentId, int rank)
        {
            // Ranks of zero or below are ignored, leaving any stored baseline in place.
            if (rank > 0) Preferences.Set(RankKey(tournamentId), rank);
        }

        public static async Task<(string Title, string Body)?> CheckAsync()
        {
            var t = await TournamentService.Instance.GetActiveTournamentAsync();
            if (t == null || t.Phase != TournamentService.TournamentPhase.Running
                || !t.ShowLeaderboard) return null;
            var scores = await TournamentService.Instance.GetScoresAsync(t.Id, t.Start, t.Challenge.Id);
            if (scores == null) return null;
            // Rank counts non-violators only; the bumper is the player ranked
            // directly above the current player.
            int rank = 0, pos = 0; string bumper = "";
            foreach (var s in scores)
            {
                if (s.IsViolator) continue;
                pos++;
                if (s.IsMe) { rank = pos; break; }
                // Updated for each counted player before the current one, so after the break it
                // holds the player just above. If the current player is first, it stays empty.
                // Blank names get a fixed placeholder.
                bumper = string.IsNullOrWhiteSpace(s.Name) ? "لاعب" : s.Name;
            }
            if (rank == 0) return null; // not on the board (yet / filtered out)
            string key = RankKey(t.Id);
            int before = Preferences.Get(key, 0);
            Preferences.Set(key, rank);
            // The new rank is stored first, and a first sighting (before is 0) only records it.
            // For example, going from 5 to rank 3 takes the upward branch with the third-place
            // medal. Rank 4 gets no medal, and TrimEnd drops the trailing space.
            if (before == 0 || before == rank) return null;
            if (rank < before)
            {
                string medal = rank switch { 1 => "🥇 إنت في الصدارة!", 2 => "🥈", 3 => "🥉", _ => "" };
                return (("🥳 أحسنت! صعدت للمركز " + rank + " " + medal).TrimEnd(),
                        $"طلعت من {before} → {rank} في بطولة «{t.Title}» — كمّل تألق! 🚀");
            }
            string who = bumper.Length > 0 ? "«" + bumper + "» عدّاك" : "حد عدّاك";
            return ("😱 تراجع ترتيبك في البطولة!",
                    $"{who} — نزلت من المركز {before} → {rank} في «{t.Title}». ادخل استرد مركزك! 🔥");
        }

        public static async Task CheckAndNotifyAsync()
        {
            // Any exception from the tournament lookup is logged through CrashLogger and not
            // rethrown.
            try
            {
                var move = await CheckAsync();
                if (move == null) return;
                // In-app tournament notifications are disabled; the rank
                // movement is only recorded.
                return;
            }
            catch (Exception ex) { CrashLogger.Write("RankWatcher", ex); }
        }

        public static void SyncBackgroundWatch(bool tournamentRunning)
        {
        }
    }
}
