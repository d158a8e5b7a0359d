/*
 * Keeps a per-lesson completion flag in a JSON dictionary in the app data directory, read once
 * when the shared instance is built and rewritten whole on each completion. Completions wait on a
 * one-slot semaphore so writes don't overlap, while reads use the dictionary directly. Load and
 * save swallow all exceptions, so an unreadable or corrupt file starts with no progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace CylaRex.Services
{
    public class LessonProgressService
    {
        private const string FileName = "lesson_progress.json";

        public static LessonProgressService Instance { get; } = new();

        private Dictionary<string, bool> _completed = new();

        private readonly SemaphoreSlim _saveLock = new(1, 1);

        private LessonProgressService()
        {
            Load();
        }

        public bool IsCompleted(string lessonId) =>
            _completed.TryGetValue(lessonId, out var v) && v;

        /// <summary>
        /// Only true values count, so a false entry loaded from the file is ignored.
        /// </summary>
        public int CompletedCount => _completed.Count(x => x.Value);

        public async Task MarkCompletedAsync(string lessonId)
        {
            await _saveLock.WaitAsync();
            try
            {
                // The flag is set before saving, so the lesson stays completed in memory even if
                // the write fails.
                _completed[lessonId] = true;
                await SaveAsync();
            }
            finally
            {
                _saveLock.Release();
            }
        }

        private void Load()
        {
            try
            {
                var path = Path.Combine(FileSystem.AppDataDirectory, FileName);
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    _completed = JsonSerializer.Deserialize<Dictionary<string, bool>>(json)
                                 ?? new Dictionary<string, bool>();
                }
            }
            catch { }
        }

        private async Task SaveAsync()
        {
            try
            {
                var path = Path.Combine(FileSystem.AppDataDirectory, FileName);
                await File.WriteAllTextAsync(path, JsonSerializer.Serialize(_completed));
            }
            catch { }
        }
    }
}
