#if WINDOWS
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Media.Core;
#endif

namespace CylaRex.Services;

/// <summary>Native Windows recording/playback for audio personalization.
/// Capture writes an .m4a using MediaCapture + MediaEncodingProfile; playback uses
/// MediaPlayer directly from the file path.</summary>
public static class VoiceRecorderService
{
#if WINDOWS
    static MediaCapture? _capture;
    static MediaPlayer? _player;
    static string _path = "";

    public static bool IsSupported => true;
#else
    // Recording and playback use Windows media types only.
    public static bool IsSupported => false;
#endif
    public static bool IsRecording { get; private set; }
    public static bool IsPlaying { get; private set; }

    public static async Task<bool> EnsureMicPermissionAsync()
    {
        try
        {
            var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<Permissions.Microphone>();
            return status == PermissionStatus.Granted;
        }
        catch { return false; }
    }

    public static async Task<bool> StartAsync(string path)
    {
        // Any clip still playing is stopped first so the file it reads can be overwritten by a new
        // recording of the same path.
        StopPlayback();
        // Only one capture may run at a time; a second start is refused rather than replacing the
        // live session.
        if (IsRecording) return false;
#if WINDOWS
        try
        {
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            var capture = new MediaCapture();
            // Audio-only mode keeps the camera out of initialization, so a machine without a
            // webcam can still record.
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = StreamingCaptureMode.Audio,
                MediaCategory = MediaCategory.Speech
            });
            var folder = await StorageFolder.GetFolderFromPathAsync(dir);
            // ReplaceExisting lets re-recording the same path overwrite the earlier clip instead
            // of failing.
            var file = await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.ReplaceExisting);
            await capture.StartRecordToStorageFileAsync(MediaEncodingProfile.CreateM4a(AudioEncodingQuality.Auto), file);
            // State is committed only after recording has actually started, so a failure above
            // leaves the service idle.
            _capture = capture;
            _path = path;
            IsRecording = true;
            return true;
        }
        catch
        {
            try { _capture?.Dispose(); } catch { }
            _capture = null;
            IsRecording = false;
            return false;
        }
#else
        return false;
#endif
    }

    public static async Task<string?> StopAsync()
    {
        // Calling stop while idle is harmless and returns null.
#if WINDOWS
        if (!IsRecording || _capture == null) return null;
        string? path = _path;
        // A failed stop yields null so callers never treat a possibly incomplete file as a
        // finished clip.
        try { await _capture.StopRecordAsync(); }
        catch { path = null; }
        finally
        {
            // The capture is released and the flags reset even when stopping throws, so the next
            // start is not blocked.
            try { _capture.Dispose(); } catch { }
            _capture = null;
            IsRecording = false;
        }
        return path;
#else
        return null;
#endif
    }

    public static Task PlayAsync(string path)
    {
        StopPlayback();
#if WINDOWS
        try
        {
            // A missing file is ignored silently; IsPlaying stays false.
            if (!File.Exists(path)) return Task.CompletedTask;
            var player = new MediaPlayer { Source = MediaSource.CreateFromUri(new Uri(path)) };
            // Finishing naturally runs the same cleanup as a manual stop, so IsPlaying drops back
            // to false.
            player.MediaEnded += (_, _) => StopPlayback();
            _player = player;
            IsPlaying = true;
            player.Play();
        }
        catch { StopPlayback(); }
#endif
        return Task.CompletedTask;
    }

    public static void StopPlayback()
    {
#if WINDOWS
        try
        {
            // Errors during teardown are swallowed so the fields below are always reset.
            _player?.Pause();
            _player?.Dispose();
        }
        catch { }
        _player = null;
#endif
        IsPlaying = false;
    }
}
