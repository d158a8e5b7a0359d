/*
 * Keeps user-made challenges in a JSON file in the app data folder. The file is read once, in the
 * background, when the singleton is built. Each change first awaits that load, then edits the
 * in-memory list and rewrites the whole file.
 */
using System.Text.Json;
using CylaRex.Models.Robot;

namespace CylaRex.Services;

public class CustomChallengeService
{
    private static CustomChallengeService? _instance;
    public static CustomChallengeService Instance => _instance ??= new CustomChallengeService();

    private List<Challenge> _challenges = new();
    private readonly string _filePath;
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    private readonly Task _loadTask;

    private CustomChallengeService()
    {
        _filePath = Path.Combine(FileSystem.AppDataDirectory, "custom_challenges.json");
        _loadTask = LoadAsync();
    }

    public Task EnsureLoadedAsync() => _loadTask;

    /// <summary>
    /// Returns a copy so callers cannot change the stored list; it does not await loading, so it
    /// can be empty until EnsureLoadedAsync completes.
    /// </summary>
    public List<Challenge> GetAll() => new(_challenges);
    public Challenge? GetById(string id) => _challenges.FirstOrDefault(c => c.Id == id);
    public int Count => _challenges.Count;

    public async Task AddAsync(Challenge challenge)
    {
        await _loadTask;
        challenge.IsCustom = true;
        _challenges.Add(challenge);
        await PersistAsync();
    }

    public async Task RemoveAsync(string challengeId)
    {
        await _loadTask;
        _challenges.RemoveAll(c => c.Id == challengeId);
        await PersistAsync();
    }

    public async Task UpdateAsync(Challenge updated)
    {
        await _loadTask;
        var idx = _challenges.FindIndex(c => c.Id == updated.Id);
        // Works as an upsert: an unknown id is appended rather than rejected.
        if (idx >= 0)
            _challenges[idx] = updated;
        else
            _challenges.Add(updated);
        updated.IsCustom = true;
        await PersistAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            var json = await File.ReadAllTextAsync(_filePath);
            var data = JsonSerializer.Deserialize<List<Challenge>>(json, _json);
            if (data != null)
            {
                // Every loaded entry is marked custom, whatever the file says.
                foreach (var c in data) c.IsCustom = true;
                _challenges = data;
            }
        }
        catch { }
    }

    private async Task PersistAsync()
    {
        try
        {
            var json = JsonSerializer.Serialize(_challenges, _json);
            await File.WriteAllTextAsync(_filePath, json);
        }
        catch { }
    }
}
