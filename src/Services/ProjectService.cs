/*
 * Stores each project as its own indented JSON file, named by project id, under a Projects folder
 * in app data. Challenge reference projects go in a separate ChallengeRefs folder. A single lazily
 * created instance holds the folder path, and its constructor makes sure the folder exists.
 * Loading skips or returns null for files that are missing or fail to parse, and saving stamps
 * LastModified before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CylaRex.Models;

namespace CylaRex.Services
{
    public class ProjectService
    {
        public enum SaveOutcome { Saved, BlockedByLimit }
        private static ProjectService? _instance;
        private readonly string _projectsDir;

        private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };
        public const string ChallengeIdPrefix = "challenge_";

        public static ProjectService Instance => _instance ??= new ProjectService();

        private ProjectService()
        {
            _projectsDir = Path.Combine(
                Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "Projects");
            Directory.CreateDirectory(_projectsDir);
        }

        public async Task<List<Project>> LoadAllAsync()
        {
            var projects = new List<Project>();
            foreach (var file in Directory.EnumerateFiles(_projectsDir, "*.json"))
            {
                try
                {
                    var json = await File.ReadAllTextAsync(file);
                    var p = JsonSerializer.Deserialize<Project>(json, _json);
                    if (p != null) projects.Add(p);
                }
                catch { /* weka wa7da malfat2a mish htw2ef el App */ }
            }
            // Unreadable or invalid files were skipped above. The rest are sorted newest first by
            // LastModified.
            return projects.OrderByDescending(p => p.LastModified).ToList();
        }

        public async Task<Project?> LoadAsync(string projectId)
        {
            var path = Path.Combine(_projectsDir, projectId + ".json");
            if (!File.Exists(path)) return null;
            try
            {
                var json = await File.ReadAllTextAsync(path);
                return JsonSerializer.Deserialize<Project>(json, _json);
            }
            catch { return null; }
        }

        public async Task<SaveOutcome> SaveAsync(Project project)
        {
            var path = Path.Combine(_projectsDir, project.Id + ".json");
            bool isNew = !File.Exists(path);
            // The subscription limit applies only when creating a new non-challenge project.
            // Overwriting an existing file or saving a project with a ChallengeId is never
            // blocked.
            if (isNew && project.ChallengeId == null)
            {
                // Counts the files whose names do not start with the challenge prefix. For
                // example, with 3 regular files and 2 "challenge_" files, saved is 3.
                int saved = Directory.EnumerateFiles(_projectsDir, "*.json")
                    .Count(f => !Path.GetFileName(f).StartsWith(ChallengeIdPrefix, StringComparison.Ordinal));
                if (!SubscriptionService.Instance.CanSaveProject(saved))
                    return SaveOutcome.BlockedByLimit;
            }
            project.LastModified = DateTime.Now;
            string json = JsonSerializer.Serialize(project, _json);
            await File.WriteAllTextAsync(path, json);
            return SaveOutcome.Saved;
        }

        private string ChallengeRefsDir => Path.Combine(
            Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "ChallengeRefs");

        public async Task SaveChallengeReferenceAsync(string challengeId, Project reference)
        {
            Directory.CreateDirectory(ChallengeRefsDir);
            reference.LastModified = DateTime.Now;
            string json = JsonSerializer.Serialize(reference, _json);
            await File.WriteAllTextAsync(
                Path.Combine(ChallengeRefsDir, Path.GetFileName(challengeId) + ".json"), json);
        }

        public async Task<Project?> LoadChallengeReferenceAsync(string challengeId)
        {
            var path = Path.Combine(ChallengeRefsDir, Path.GetFileName(challengeId) + ".json");
            // The folder is created only on save, so this returns null until a reference has been
            // saved.
            if (!File.Exists(path)) return null;
            try
            {
                var json = await File.ReadAllTextAsync(path);
                return JsonSerializer.Deserialize<Project>(json, _json);
            }
            catch { return null; }
        }

        public Task DeleteAsync(string projectId)
        {
            var path = Path.Combine(_projectsDir, projectId + ".json");
            // Deleting an id with no file does nothing. The work is synchronous and the returned
            // task is already complete.
            if (File.Exists(path)) File.Delete(path);
            return Task.CompletedTask;
        }
    }
}
