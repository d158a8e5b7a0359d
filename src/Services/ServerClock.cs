using System.Diagnostics;
using System.Text.Json;

namespace CylaRex.Services
{
    /// <summary>
    /// A cached, monotonic UTC clock for the device.
    ///
    /// Freshness checks prefer ServerClock.UtcNow over DateTime.UtcNow, which the user can
    /// change. The clock is anchored to the issue time (<c>iat</c>) of the current ID token.
    /// From then on a <c>Stopwatch</c> drives it, so it:
    ///   - matches the issuer's time from the last sync onward;
    ///   - never goes backwards (the Stopwatch is monotonic);
    ///   - does not follow changes made to the device clock.
    /// Until a sync succeeds, the clock falls back to device UTC; callers can detect this via IsSynced.
    /// </summary>
    public static class ServerClock
    {
        // Guards _baseUtc, _since and _lastAttemptUtc. The anchor is in-memory only.
        private static readonly object _lock = new();
        private static readonly Stopwatch _since = new();

        // Wall-clock the cache was anchored on; UtcNow returns
        // _baseUtc + _since.Elapsed.
        private static DateTime _baseUtc;

        // Sync throttle: once anchored, calls inside the 10-minute window are no-ops
        // unless forced.
        private static DateTime _lastAttemptUtc = DateTime.MinValue;
        private static readonly TimeSpan ResyncAfter = TimeSpan.FromMinutes(10);

        /// <summary>
        /// True iff the clock has an anchored time. False if no sync has succeeded yet,
        /// in which case the clock falls back to device UTC.
        /// </summary>
        public static bool IsSynced
        {
            get
            {
                lock (_lock)
                {
                    // The stopwatch only starts on a successful sync, so its running state doubles
                    // as the synced flag.
                    return _since.IsRunning;
                }
            }
        }

        /// <summary>
        /// The current anchored wall-clock UTC. When not anchored, returns
        /// DateTime.UtcNow (device clock) — callers that need to know whether
        /// the clock is actually anchored should use TryGetTrustedUtcNow.
        /// </summary>
        public static DateTime UtcNow
        {
            get
            {
                // SyncAsync writes _baseUtc and restarts the stopwatch together; the lock
                // gives one self-consistent snapshot of both.
                lock (_lock)
                {
                    if (!_since.IsRunning)
                    {
                        return DateTime.UtcNow;
                    }
                    return _baseUtc + _since.Elapsed;
                }
            }
        }

        /// <summary>
        /// One atomic read of the clock that tells the caller BOTH the time and whether
        /// that reading is anchored. Use this instead of reading IsSynced and UtcNow
        /// separately, which is non-atomic: a concurrent SyncAsync could replace _baseUtc
        /// between the two calls.
        /// </summary>
        public static bool TryGetTrustedUtcNow(out DateTime utc)
        {
            lock (_lock)
            {
                if (!_since.IsRunning)
                {
                    utc = DateTime.UtcNow;
                    return false;
                }
                utc = _baseUtc + _since.Elapsed;
                return true;
            }
        }

        /// <summary>
        /// Attempts to anchor the clock on the issue time of the current ID token,
        /// corrected by the time elapsed since the token was received. Throttled unless
        /// <paramref name="force"/> is set. On any failure the existing anchor is kept.
        /// </summary>
        public static async Task SyncAsync(bool force = false)
        {
            lock (_lock)
            {
                // Throttle only applies once anchored; before the first success every call
                // retries.
                if (!force && _since.IsRunning && DateTime.UtcNow - _lastAttemptUtc < ResyncAfter)
                {
                    return;
                }
                // Stamped before the fetch, so a failed attempt also starts the 10-minute window.
                _lastAttemptUtc = DateTime.UtcNow;
            }

            try
            {
                var rec = await FirebaseAuthService.Instance.GetIdTokenWithReceiptAsync();
                // A null receipt or empty token keeps the current anchor and the throttle stamp.
                if (string.IsNullOrEmpty(rec?.Token)) return;

                if (TryReadIssuedAt(rec.Value.Token, out var issuedUtc))
                {
                    lock (_lock)
                    {
                        // The token was received Mono ticks ago, so adding that elapsed time moves
                        // iat forward to now; without it the anchor lags by the fetch latency.
                        _baseUtc = issuedUtc + Stopwatch.GetElapsedTime(rec.Value.Mono);
                        _since.Restart();
                    }
                }
            }
            catch { /* best-effort; the cached anchor (if any) is fine */ }
        }

        /// <summary>
        /// Parse and return the `iat` claim (seconds-since-epoch UTC) from a JWT, or
        /// false if the claim is missing / malformed.
        /// </summary>
        private static bool TryReadIssuedAt(string jwt, out DateTime issuedUtc)
        {
            issuedUtc = default;
            try
            {
                var parts = jwt.Split('.');
                // Only the payload segment is read; the signature is not checked here.
                if (parts.Length < 2) return false;
                using var doc = JsonDocument.Parse(Base64UrlDecode(parts[1]));
                if (!doc.RootElement.TryGetProperty("iat", out var iatEl)) return false;
                if (!iatEl.TryGetInt64(out var iatSec)) return false;
                // iat is whole seconds, so the anchor can be up to one second behind the issuer.
                issuedUtc = DateTimeOffset.FromUnixTimeSeconds(iatSec).UtcDateTime;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static byte[] Base64UrlDecode(string s)
        {
            // Base64url uses '-' and '_' and drops padding; restoring both lets
            // Convert.FromBase64String accept it. A length of 1 mod 4 is left as is and the decode
            // throws.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
