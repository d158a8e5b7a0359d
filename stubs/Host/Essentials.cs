// Stand-in for the Windows platform host: the Essentials parts the app calls
// (preferences in a file under the data folder, app data and cache folders,
// package files from src/Resources/Raw, clipboard, launcher, speech, media
// picker, app/device info, connectivity, share). What a desktop without a
// person at it cannot do answers "nothing happened" instead of throwing.
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace CylaRex.Host;

/// <summary>Preferences kept as the Windows host keeps them: one JSON file
/// (shared name → key → invariant text), Settings/preferences.dat beside the app-data folder.</summary>
public sealed class FilePreferences : IPreferences
{
    readonly string _file;
    readonly object _gate = new();
    public FilePreferences(string file) => _file = file;

    Dictionary<string, Dictionary<string, string>> LoadAll()
        => File.Exists(_file)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_file)) ?? new()
            : new();

    Dictionary<string, string> Load(string? sharedName)
        => LoadAll().TryGetValue(sharedName ?? "", out var m) ? m : new();

    void Save(string? sharedName, Dictionary<string, string> map)
    {
        var all = LoadAll();
        all[sharedName ?? ""] = map;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(all));
    }

    public bool ContainsKey(string key, string? sharedName = null)
    { lock (_gate) return Load(sharedName).ContainsKey(key); }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_gate) { var m = Load(sharedName); if (m.Remove(key)) Save(sharedName, m); }
    }

    public void Clear(string? sharedName = null)
    { lock (_gate) Save(sharedName, new()); }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_gate)
        {
            var m = Load(sharedName);
            if (value is null) m.Remove(key);
            else m[key] = value switch
            {
                DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
                DateTimeOffset o => o.ToString("o", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()!,
            };
            Save(sharedName, m);
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? text;
        lock (_gate) { if (!Load(sharedName).TryGetValue(key, out text)) return defaultValue; }
        try
        {
            var t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object v = t == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
                : t == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            return (T)v;
        }
        catch (FormatException) { return defaultValue; }
    }
}

public sealed class FolderFileSystem : IFileSystem
{
    public FolderFileSystem(string appData, string cache, string packageFolder)
    {
        AppDataDirectory = appData; CacheDirectory = cache; PackageFolder = packageFolder;
        Directory.CreateDirectory(appData); Directory.CreateDirectory(cache);
    }
    public string PackageFolder { get; }
    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }
    string PackagePath(string name) => Path.Combine(PackageFolder, name.Replace('\\', '/'));
    public Task<Stream> OpenAppPackageFileAsync(string filename)
        => File.Exists(PackagePath(filename))
            ? Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)))
            : Task.FromException<Stream>(new FileNotFoundException(filename));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));
}

public sealed class MemoryClipboard : IClipboard
{
    string? _text;
    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task SetTextAsync(string? text) { _text = text; ClipboardContentChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

/// <summary>Records what the app asks to open; nothing is opened on this machine.</summary>
public sealed class RecordingLauncher : ILauncher
{
    public List<string> Opened { get; } = new();
    /// <summary>
    /// CanOpenAsync answers true for any URI here, whereas the platform launcher asks the system
    /// whether something can handle it, so TryOpenAsync here always opens, records and reports
    /// true.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { Opened.Add(uri.ToString()); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { Opened.Add(request.File?.FullPath ?? ""); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

/// <summary>No voices here: speaking finishes at once.</summary>
public sealed class SilentSpeech : ITextToSpeech
{
    public Task<IEnumerable<Locale>> GetLocalesAsync() => Task.FromResult(Enumerable.Empty<Locale>());
    public Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default) => Task.CompletedTask;
}

/// <summary>No camera and no one to pick a photo: every pick is cancelled (null).</summary>
public sealed class NoMediaPicker : IMediaPicker
{
    public bool IsCaptureSupported => false;
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
}

public sealed class HostAppInfo : IAppInfo
{
    public string PackageName => "com.cylarex.app";
    public string Name => "CylaRex";
    public string VersionString => Version.ToString();
    public Version Version => typeof(HostAppInfo).Assembly.GetName().Version ?? new Version(1, 0);
    public string BuildString => "1";
    /// <summary>
    /// Theme and layout direction are fixed here (dark, right-to-left), while the platform reports
    /// the system's own settings; ShowSettingsUI does nothing instead of opening the app's settings
    /// page.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Dark;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.RightToLeft;
    public void ShowSettingsUI() { }
}

/// <summary>The host stands in for a Windows desktop.</summary>
public sealed class HostDeviceInfo : IDeviceInfo
{
    /// <summary>
    /// Model and manufacturer are fixed text here rather than read from the machine, as the
    /// platform does.
    /// </summary>
    public string Model => "Host";
    public string Manufacturer => "CylaRex";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

public sealed class HostConnectivity : IConnectivity
{
    /// <summary>
    /// The profile and network access are fixed here, and ConnectivityChanged ignores handlers
    /// being added or removed, so it never fires, unlike the platform, which raises it when the
    /// connection changes.
    /// </summary>
    public IEnumerable<ConnectionProfile> ConnectionProfiles => new[] { ConnectionProfile.Ethernet };
    public NetworkAccess NetworkAccess => NetworkAccess.Internet;
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

/// <summary>Records what the app shares; there is no share sheet here.</summary>
public sealed class RecordingShare : IShare
{
    public List<object> Requests { get; } = new();
    public Task RequestAsync(ShareTextRequest request) { Requests.Add(request); return Task.CompletedTask; }
    public Task RequestAsync(ShareFileRequest request) { Requests.Add(request); return Task.CompletedTask; }
    public Task RequestAsync(ShareMultipleFilesRequest request) { Requests.Add(request); return Task.CompletedTask; }
}
