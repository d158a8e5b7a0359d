/*
 * Keeps the user's saved stories in one JSON file in app data through a single shared instance.
 * Loading starts once in the constructor, and every method that reads or changes the list awaits
 * that load first. Each change rewrites the whole file. A story is keyed by hero name, character
 * kind and problem kind: saving a matching story replaces it, and a new one goes to the front.
 */
using System.Text.Json;
using CylaRex.Models.Buddy;

namespace CylaRex.Services;

public class StoryLibrary
{
    private static StoryLibrary? _instance;
    public static StoryLibrary Instance => _instance ??= new StoryLibrary();

    static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    readonly string _filePath;
    readonly Task _loadTask;
    List<SavedStory> _stories = new();

    StoryLibrary()
    {
        _filePath = Path.Combine(FileSystem.AppDataDirectory, "stories.json");
        // The load is started here and not awaited; callers that need the list ready await
        // EnsureLoadedAsync.
        _loadTask = LoadAsync();
    }

    public Task EnsureLoadedAsync() => _loadTask;

    /// <summary>
    /// Returns a new list, so callers can't change the stored order; Count reads the live list
    /// without waiting, so it is zero until loading ends.
    /// </summary>
    public List<SavedStory> GetAll() => new(_stories);
    public int Count => _stories.Count;

    public async Task SaveAsync(SavedStory story)
    {
        await _loadTask;
        // نفس الشخصية + نفس المشكلة ⇒ قصة واحدة (نحدّث بدل ما تتكرر)
        int i = _stories.FindIndex(s => s.HeroName == story.HeroName
                                     && s.CharKind == story.CharKind
                                     && s.ProblemKind == story.ProblemKind);
        if (i >= 0)
        {
            // When the replacement carries no voice path, the old recording is kept so re-saving
            // text does not lose its audio.
            if (string.IsNullOrEmpty(story.VoicePath)) story.VoicePath = _stories[i].VoicePath;
            _stories[i] = story;
        }
        else _stories.Insert(0, story);
        await PersistAsync();
    }

    // القصة المحفوظة لنفس الشخصية + نفس المشكلة (لإعادة القراءة بدون تحميل شبكة)
    public async Task<SavedStory?> FindAsync(string hero, StoryChar c, StoryProblem p)
    {
        await _loadTask;
        return _stories.FirstOrDefault(s => s.HeroName == hero && s.CharKind == c && s.ProblemKind == p);
    }

    public async Task SetVoiceAsync(string id, string voicePath)
    {
        await _loadTask;
        var s = _stories.FirstOrDefault(x => x.Id == id);
        if (s == null) return;
        s.VoicePath = voicePath;
        await PersistAsync();
    }

    public async Task RemoveAsync(string id)
    {
        await _loadTask;
        var s = _stories.FirstOrDefault(x => x.Id == id);
        // The voice file is deleted before the record and its failure is ignored; an unknown id
        // still rewrites the file.
        if (s != null && !string.IsNullOrEmpty(s.VoicePath))
            try { File.Delete(s.VoicePath); } catch { }
        _stories.RemoveAll(x => x.Id == id);
        await PersistAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // With no file or a null result the list stays empty.
            if (!File.Exists(_filePath)) return;
            var json = await File.ReadAllTextAsync(_filePath);
            var list = JsonSerializer.Deserialize<List<SavedStory>>(json, _json);
            if (list != null) _stories = list;
        }
        catch
        {
            // Keep a copy of the unreadable file so the next save does not destroy its contents.
            try { File.Copy(_filePath, _filePath + ".bak", true); } catch { }
        }
    }

    /// <summary>
    /// Write errors are swallowed, leaving memory updated while disk keeps the old contents.
    /// </summary>
    private async Task PersistAsync()
    {
        try
        {
            var json = JsonSerializer.Serialize(_stories, _json);
            await File.WriteAllTextAsync(_filePath, json);
        }
        catch { }
    }
}
