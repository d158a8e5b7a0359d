/*
 * Captures the app's saved preferences as typed key/value entries and writes them back later.
 * Capture reads the raw Windows preferences file and drops excluded keys and null values. It
 * infers each type from exact-key and prefix tables and defaults to string. Restore skips the same
 * excluded keys, parses each value by its recorded type with invariant culture and stores it
 * through Preferences, optionally rewriting string values first. IsExcluded serves both
 * directions, so an excluded key is neither captured nor restored.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace CylaRex.Services
{
    public static class PreferenceSnapshot
    {
        private static readonly string[] ExcludedPrefixes =
        {
            "xfer_",
            "sub_guard_",
            "crash_up_",
            "review_",
        };
        private static readonly HashSet<string> ExcludedKeys = new()
        {
            "update_nudge_last",
            "tamper_reported_ts",
            "dev_allow_capture",
        };

        /// <summary>
        /// Scanned in order, and the first matching prefix wins, so a longer prefix must come
        /// before a shorter one it extends. For example, "buddy_adv_stars_2" resolves to int
        /// because its entry precedes "buddy_adv_", which would give bool.
        /// </summary>
        private static readonly (string Prefix, string Type)[] PrefixTypes =
        {
            ("ccbest_", "int"),
            ("ccbonus_", "int"),
            ("ccattempts_", "int"),
            ("cchelp_", "int"),
            ("solbest_", "int"),
            ("tsolbest_", "int"),
            ("trank_", "int"),
            ("journey_seen_", "int"),
            ("buddy_adv_stars_", "int"),
            ("ccpassed_", "bool"),
            ("ccstarted_", "bool"),
            ("cctimerstop_", "bool"),
            ("tinside_", "bool"),
            ("tnotif_", "bool"),
            ("tceremony_", "bool"),
            ("buddy_story_", "bool"),
            ("buddy_adv_", "bool"),
            ("class_warning_ack_", "long"),
            ("buddy_energy_", "float"),
        };

        private static readonly Dictionary<string, string> ExactTypes = new()
        {
            ["sub_tier"] = "int",
            ["sub_curriculum"] = "bool",
            ["onboarding_seen"] = "bool",
            ["pin_choice_popup"] = "bool",
            ["class_teacher"] = "bool",
            ["auth_remember_me"] = "bool",
            ["cert_show_photo"] = "bool",
            ["fb_claimed"] = "bool",
            ["buddy_tts_ar_hint_shown"] = "bool",
            ["buddy_last_visit"] = "long",
        };

        public static bool IsExcluded(string key)
        {
            return ExcludedKeys.Contains(key)
                || ExcludedPrefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal));
        }

        private static string? KnownType(string key)
        {
            // Exact names take precedence over prefixes.
            if (ExactTypes.TryGetValue(key, out var exact)) return exact;
            foreach (var (prefix, type) in PrefixTypes)
                if (key.StartsWith(prefix, StringComparison.Ordinal)) return type;
            return null;
        }

        public static List<Entry> Capture()
        {
            var list = new List<Entry>();
            foreach (var (key, type, value) in ReadRaw())
            {
                if (IsExcluded(key) || value == null) continue;
                // ReadRaw yields no type, so the tables decide, and any key listed in neither is
                // kept as a string.
                string t = type ?? KnownType(key) ?? "string";
                list.Add(new Entry(key, t, value));
            }
            return list;
        }

        // Preferences on Windows live in Settings\preferences.dat beside the app
        // data folder, as JSON { "sharedName": { key: "stringified value" } }.
        // Value types are not stored, and the file may be open by the app —
        // read it with shared access.
        private static IEnumerable<(string Key, string? Type, string? Value)> ReadRaw()
        {
            string? path = WindowsPreferencesPath();
            if (path == null) yield break;
            Dictionary<string, Dictionary<string, string?>>? root = null;
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                root = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string?>>>(fs);
            }
            catch { /* unreadable file → captured as empty */ }
            if (root == null) yield break;
            // Only the container stored under an empty shared name is read. Keys kept under any
            // other shared name are left out.
            if (!root.TryGetValue("", out Dictionary<string, string?>? shared)) yield break;
            foreach (var kvp in shared) yield return (kvp.Key, null, kvp.Value);
        }

        private static string? WindowsPreferencesPath()
        {
            string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                FileSystem.AppDataDirectory, "..", "Settings", "preferences.dat"));
            return File.Exists(path) ? path : null;
        }

        public static int Restore(
            IEnumerable<Entry> entries,
            Func<string, string, string?>? rewriteString = null)
        {
            int count = 0;
            var inv = CultureInfo.InvariantCulture;
            foreach (var entry in entries)
            {
                if (IsExcluded(entry.Key)) continue;
                // Each entry is parsed inside its own try, so a bad value such as "abc" under type
                // int is skipped without stopping the rest. A skipped entry is not counted in the
                // returned total.
                try
                {
                    switch (entry.Type)
                    {
                        case "int":
                            Preferences.Set(entry.Key, int.Parse(entry.Value!, inv));
                            break;
                        case "long":
                            Preferences.Set(entry.Key, long.Parse(entry.Value!, inv));
                            break;
                        case "bool":
                            // bool.Parse accepts "True" or "false" in any letter case. Any other
                            // text throws, and the entry is skipped.
                            Preferences.Set(entry.Key, bool.Parse(entry.Value!));
                            break;
                        case "float":
                            Preferences.Set(entry.Key, float.Parse(entry.Value!, inv));
                            break;
                        default:
                            // If the rewrite callback is absent or returns null, the captured
                            // string is stored unchanged.
                            string sv = rewriteString?.Invoke(entry.Key, entry.Value!) ?? entry.Value!;
                            Preferences.Set(entry.Key, sv);
                            break;
                    }
                    count++;
                }
                catch { /* skip malformed entries */ }
            }
            return count;
        }

        public sealed record Entry(string Key, string Type, string Value);
    }
}
