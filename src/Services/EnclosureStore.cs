using System.Text.Json;

namespace CylaRex.Services;

/// <summary>Autosaves the enclosure design as JSON in the app's private data folder.</summary>
public static class EnclosureStore
{
    private static readonly string FilePath =
        Path.Combine(FileSystem.AppDataDirectory, "enclosure_current.json");

    /// <summary>
    /// Serialises saves so two autosaves never write the same temp file at once.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<CylaRex.Models.Structures.EnclosureProject?> LoadAsync()
    {
        try
        {
            // A missing file means no saved design yet, reported as null just like a read or parse
            // failure.
            if (!File.Exists(FilePath)) return null;
            await using var s = File.OpenRead(FilePath);
            return await JsonSerializer.DeserializeAsync<CylaRex.Models.Structures.EnclosureProject>(s);
        }
        catch { return null; }
    }

    public static async Task SaveAsync(CylaRex.Models.Structures.EnclosureProject project)
    {
        // Serialised before taking the gate so the lock is held only for the file work.
        var json = JsonSerializer.Serialize(project);
        await Gate.WaitAsync();
        try
        {
            // Write to a temp file and move it over for an atomic replace —
            // a crash mid-write never corrupts the saved project.
            var tmp = FilePath + ".tmp";
            await File.WriteAllTextAsync(tmp, json);
            // Replacing with overwrite means the saved file is either the old design or the new
            // one, never half of each.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { /* best effort */ }
        finally { Gate.Release(); }
    }
}
