namespace CylaRex.Services
{
    /// <summary>
    /// App-review prompt hook. Counts app opens; the review request itself
    /// is currently disabled.
    /// </summary>
    public static class ReviewService
    {
        private const string LastAskKey = "review_last_ask_utc";
        private const string OpenCountKey = "review_open_count";
        private const int MinOpensBeforeAsking = 4;
        private static readonly TimeSpan MinInterval = TimeSpan.FromDays(10);
        private static bool _sessionTracked;

        /// <summary>Call once per app session — counts real opens and
        /// requests after a few early ones.</summary>
        public static async Task TrackSessionAndMaybeAskAsync()
        {
            // The guard is in memory only, so opens are counted once per process.
            if (_sessionTracked) return;
            _sessionTracked = true;
            // Counts every launch; from the fourth one on it calls MaybeRequestAsync, which does
            // nothing.
            int opens = Preferences.Get(OpenCountKey, 0) + 1;
            Preferences.Set(OpenCountKey, opens);
            if (opens >= MinOpensBeforeAsking)
                await MaybeRequestAsync(false);
        }

        public static async Task MaybeRequestAsync(bool bypassThrottle)
        {
            // Permanently disabled: no review prompts.
            await Task.CompletedTask;
        }
    }
}
