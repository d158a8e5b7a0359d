/*
 * Speaks text aloud, preferring bundled recorded clips and falling back to platform text-to-speech
 * with an Arabic voice when one exists. PlayLineAsync tries a clip by id, and SpeakAsync tries a
 * clip whose install-line text matches exactly; only when no clip plays does SpeakAsync run TTS.
 * Both call Stop first, so only one utterance is active at a time. Clips are copied from the app
 * package into a cache folder before they are played. The shared cancellation source and
 * IsSpeaking tie a running TTS call to Stop and to any newer call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;

namespace CylaRex.Services
{
    public static class NarrationService
    {
        private static CancellationTokenSource? _cts;
        private static Microsoft.Maui.Media.Locale? _arLocale;
        private static bool _localeChecked;
        private static Dictionary<string, string>? _recorded;

        public static bool IsSpeaking { get; private set; }

        private static async System.Threading.Tasks.Task EnsureLocaleAsync()
        {
            if (_localeChecked) return;
            // Set before the lookup, so the locale search runs at most once per process. If it
            // throws, _arLocale stays null and TTS uses the default voice from then on.
            _localeChecked = true;
            try
            {
                var locales = await Microsoft.Maui.Media.TextToSpeech.Default.GetLocalesAsync();
                _arLocale = locales.FirstOrDefault(l =>
                    l.Language?.StartsWith("ar", System.StringComparison.OrdinalIgnoreCase) == true);
            }
            catch { }
        }

        public static async System.Threading.Tasks.Task<bool> HasArabicVoiceAsync()
        {
            await EnsureLocaleAsync();
            return _arLocale != null;
        }

        private static Dictionary<string, string> RecordedLines()
        {
            if (_recorded != null) return _recorded;
            var map = new Dictionary<string, string>();
            // Keyed by the exact install-line text of each MountType, so SpeakAsync finds a clip
            // only when given that identical string. The map is built once and cached.
            foreach (MountType mt in System.Enum.GetValues(typeof(MountType)))
                map[RoboCatalog.InstallLine(mt)] = $"voice/install_{mt}.mp3";
            return _recorded = map;
        }

        private static async System.Threading.Tasks.Task<bool> TryPlayRecordedAsync(string text)
        {
            if (!RecordedLines().TryGetValue(text, out var asset)) return false;
            return await PlayAssetAsync(asset);
        }

        private static async System.Threading.Tasks.Task<bool> PlayAssetAsync(string asset)
        {
            if (!VoiceRecorderService.IsSupported) return false;
            try
            {
                string cacheDir = System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "voice_v3");
                System.IO.Directory.CreateDirectory(cacheDir);
                string local = System.IO.Path.Combine(cacheDir, System.IO.Path.GetFileName(asset));
                // Copies the packaged asset only when no cached copy exists. A missing asset or a
                // playback error lands in the catch and returns false, which sends callers on to
                // TTS.
                if (!System.IO.File.Exists(local))
                {
                    using var src = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(asset);
                    using var dst = System.IO.File.Create(local);
                    await src.CopyToAsync(dst);
                }
                await VoiceRecorderService.PlayAsync(local);
                return true;
            }
            catch { return false; }
        }

        public static async System.Threading.Tasks.Task PlayLineAsync(string id, string fallbackText)
        {
            Stop();
            if (await PlayAssetAsync("voice/line_" + id + ".mp3"))
            {
                IsSpeaking = true;
                return;
            }
            await SpeakAsync(fallbackText);
        }

        public static async System.Threading.Tasks.Task SpeakAsync(string text)
        {
            Stop();
            if (await TryPlayRecordedAsync(text))
            {
                IsSpeaking = true;
                return;
            }
            var cts = _cts = new CancellationTokenSource();
            IsSpeaking = true;
            try
            {
                await EnsureLocaleAsync();
                var options = new Microsoft.Maui.Media.SpeechOptions { Pitch = 1.15f, Volume = 1.0f };
                if (_arLocale != null) options.Locale = _arLocale;
                await Microsoft.Maui.Media.TextToSpeech.Default.SpeakAsync(text, options, cts.Token);
            }
            catch (OperationCanceledException) { }
            catch { }
            finally
            {
                // Only the call that still owns _cts clears state. Once Stop or a newer SpeakAsync
                // has replaced it, this older call leaves IsSpeaking alone.
                if (ReferenceEquals(_cts, cts))
                {
                    IsSpeaking = false;
                    _cts = null;
                }
            }
        }

        public static void Stop()
        {
            VoiceRecorderService.StopPlayback();
            try { _cts?.Cancel(); } catch { }
            _cts = null;
            IsSpeaking = false;
        }
    }
}
