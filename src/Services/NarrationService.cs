/*
 * Speaks the companion's lines. It prefers recorded clips packaged with the app and falls back to
 * system text-to-speech, using an Arabic voice when the device has one. Every public entry point
 * calls Stop first, so only one clip or utterance plays at a time. Recorded clips go through
 * VoiceRecorderService, while speech is tracked by a cancellation source held in static state. The
 * Arabic locale lookup runs once and is cached, and each recorded clip is copied from the app
 * package into the cache directory on first use.
 */
using System.Linq;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using Microsoft.Maui.Media;
namespace CylaRex.Services;

/// <summary>
/// صوت البادي — بسمة حقيقية متسجّلة (voice/*.mp3) كأولوية، وتسقط لصوت النظام العربي
/// لو ناقصة. مسار واحد لكل الأسطر: PlayLineAsync.
/// </summary>
public static class NarrationService
{
    static CancellationTokenSource? _cts;
    static Locale? _arLocale;
    static bool _localeChecked;

    public static bool IsSpeaking { get; private set; }

    static async Task EnsureLocaleAsync()
    {
        if (_localeChecked) return;
        // The flag is set before the lookup awaits, so the lookup runs at most once per process,
        // even when it throws. A caller arriving mid-lookup returns at once and sees no locale
        // yet.
        _localeChecked = true;
        try
        {
            var locales = (await TextToSpeech.Default.GetLocalesAsync()).ToList();
            // لو موجود صوت عربي فعلي بنستخدمه. مفيش → الـNullable يفضل فاضي
            _arLocale = locales.FirstOrDefault(l => l.Language?.StartsWith("ar",
                System.StringComparison.OrdinalIgnoreCase) == true);
        }
        catch { }
    }

    public static async Task<bool> HasArabicVoiceAsync()
    {
        await EnsureLocaleAsync();
        return _arLocale != null;
    }

    /// <summary>
    /// Built lazily and keyed by the exact install-line text of every MountType, so only text
    /// matching one of those lines character for character finds a recording.
    /// </summary>
    static Dictionary<string, string>? _recorded;

    /// <summary>كل نصّ متسجّل حقيقياً → ملف بسمة البادي، محسوب من الكتالوجات.</summary>
    static Dictionary<string, string> RecordedLines()
    {
        if (_recorded != null) return _recorded;
        var d = new Dictionary<string, string>();
        foreach (var m in System.Enum.GetValues<MountType>())
            d[RoboCatalog.InstallLine(m)] = $"voice/install_{m}.mp3";
        return _recorded = d;
    }

    /// <summary>يشغّل ملف متسجّل لو مطابق للنصّ. يرجع false لو مفيش تسجيل مطابق.</summary>
    static async Task<bool> TryPlayRecordedAsync(string text)
    {
        if (!RecordedLines().TryGetValue(text, out var asset)) return false;
        return await PlayAssetAsync(asset);
    }

    /// <summary>فتح ملف تسجيل من أصول التطبيق وتشغيله بأمان.</summary>
    static async Task<bool> PlayAssetAsync(string asset)
    {
        if (!VoiceRecorderService.IsSupported) return false;
        try
        {
            // Assets are flattened by file name into one cache folder; for example,
            // voice/install_X.mp3 is stored there as install_X.mp3.
            var dir = System.IO.Path.Combine(FileSystem.CacheDirectory, "voice_v3");
            System.IO.Directory.CreateDirectory(dir);
            var local = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(asset));
            // كل سطر يتنسخ من الأصول مرة واحدة
            if (!System.IO.File.Exists(local))
            {
                await using var src = await FileSystem.OpenAppPackageFileAsync(asset);
                await using var dst = System.IO.File.Create(local);
                await src.CopyToAsync(dst);
            }
            await VoiceRecorderService.PlayAsync(local);
            // Any failure, including an asset absent from the package, returns false so the caller
            // can fall back to speech.
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// مقطع مُسجَّل بالاسم (مربوط بكود أو حدث). يلعب voice/line_{id}.mp3 لو موجود،
    /// وإلا بيسقط على النص العربي الطبيعي. استخدمه للافتتاح والنصائح والتنبيهات.
    /// </summary>
    public static async Task PlayLineAsync(string id, string fallbackText)
    {
        Stop();
        // When the named clip is missing, SpeakAsync still gets a chance to match fallbackText
        // against the install-line recordings before using synthesized speech.
        if (await PlayAssetAsync($"voice/line_{id}.mp3")) { IsSpeaking = true; return; }
        await SpeakAsync(fallbackText);
    }

    public static async Task SpeakAsync(string text)
    {
        // لو المستخدم بدأ نطق أو تسجيل جديد → بنوقف اللي شغال وما نخلّيهمش يتراكموا
        Stop();
        // التسجيل الحقيقي أولاً
        if (await TryPlayRecordedAsync(text))
        {
            IsSpeaking = true;
            return;
        }
        // The source is kept in shared state so Stop or a newer call can cancel this utterance.
        var cts = _cts = new CancellationTokenSource();
        IsSpeaking = true;
        try
        {
            await EnsureLocaleAsync();
            var opts = new SpeechOptions
            {
                Pitch = 1.15f,
                Volume = 1.0f
            };
            // With no Arabic locale found, the engine's default voice reads the text.
            if (_arLocale != null) opts.Locale = _arLocale;
            await TextToSpeech.Default.SpeakAsync(text, opts, cts.Token);
        }
        catch (OperationCanceledException) { }
        catch { /* مفيش محرك + التسجيل ناقص → صمت، والحوار مكتوب على الشاشة أصلاً */ }
        finally
        {
            // Only the call that still owns _cts clears the flag; if a newer call replaced it,
            // that call's speaking state is left intact.
            if (_cts == cts) { IsSpeaking = false; _cts = null; }
        }
    }

    public static void Stop()
    {
        // إيقاف أي تسجيل شغال بالتزامن (المقدّمة)
        VoiceRecorderService.StopPlayback();
        // Cancelling wakes the pending SpeakAsync, whose OperationCanceledException is swallowed
        // there.
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        IsSpeaking = false;
    }
}
