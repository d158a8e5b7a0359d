/*
 * Keeps a list of buddy configurations in memory and mirrors it to buddies.json in the app data
 * directory. The shared instance starts loading the file as soon as it is created. SaveAsync and
 * RemoveAsync await that load before changing the list, then rewrite the whole file. A missing or
 * unreadable file leaves the list empty, and write errors are swallowed, so memory and file can
 * differ.
 */
using System.Text.Json;
using CylaRex.Models.Buddy;

namespace CylaRex.Services;

public class BuddyStore
{
    private static BuddyStore? _instance;
    public static BuddyStore Instance => _instance ??= new BuddyStore();

    private List<BuddyConfig> _buddies = new();
    private readonly string _filePath;
    private readonly Task _loadTask;
    private BuddyStore()
    {
        _filePath = Path.Combine(FileSystem.AppDataDirectory, "buddies.json");
        _loadTask = LoadAsync();
    }
    public Task EnsureLoadedAsync() => _loadTask;

    /// <summary>
    /// Returns a copy of the list, so callers can change it without touching the store. Count and
    /// GetAll do not wait for the load and may see an empty list until EnsureLoadedAsync finishes.
    /// </summary>
    public List<BuddyConfig> GetAll() => new(_buddies);
    public int Count => _buddies.Count;

    public async Task SaveAsync(BuddyConfig buddy)
    {
        await _loadTask; // wait for initial load before modifying
        // Id acts as the key: a buddy with a matching Id is replaced in place, otherwise it is
        // appended.
        var existing = _buddies.FindIndex(b => b.Id == buddy.Id);
        if (existing >= 0) _buddies[existing] = buddy;
        else _buddies.Add(buddy);
        await PersistAsync();
    }

    public async Task RemoveAsync(string id)
    {
        await _loadTask;
        _buddies.RemoveAll(b => b.Id == id);
        await PersistAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            var json = await File.ReadAllTextAsync(_filePath);
            var list = JsonSerializer.Deserialize<List<BuddyConfig>>(json, _json);
            if (list is not null) _buddies = list;
        }
        catch { }
    }

    private async Task PersistAsync()
    {
        try
        {
            var json = JsonSerializer.Serialize(_buddies, _json);
            await File.WriteAllTextAsync(_filePath, json);
        }
        catch { }
    }

    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };
}
