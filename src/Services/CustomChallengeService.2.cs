using System.IO;
using System.Text.Json;
using CylaRex.Models.Robot;

namespace CylaRex.Services;

/// <summary>
/// خدمة تخزين التحديات المخصصة
/// </summary>
public class CustomChallengeService
{
    private static CustomChallengeService _instance;
    public static CustomChallengeService Instance => _instance ??= new CustomChallengeService();

    private readonly string _filePath;
    private List<Challenge> _challenges = new();
    /// <summary>
    /// Loading starts once, in the constructor. Every caller awaits this same task, so the file is
    /// read only one time.
    /// </summary>
    private readonly Task _loadTask; // لضمان تحميل البيانات مرة واحدة فقط

    private CustomChallengeService()
    {
        _filePath = Path.Combine(FileSystem.AppDataDirectory, "custom_challenges.json");
        _loadTask = LoadAsync();
    }

    /// <summary>
    /// ضمان تحميل البيانات (آمن للنداء من أي مكان ولأي عدد من المرات)
    /// </summary>
    public Task EnsureLoadedAsync() => _loadTask;

    /// <summary>
    /// الحصول على جميع التحديات
    /// </summary>
    public List<Challenge> GetAll() => new(_challenges);

    /// <summary>
    /// الحصول على تحدي بواسطة ID
    /// </summary>
    public Challenge GetById(string id) => _challenges.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// عدد التحديات المخصصة
    /// </summary>
    public int Count => _challenges.Count;

    /// <summary>
    /// إضافة تحدي جديد
    /// </summary>
    public async Task AddAsync(Challenge challenge)
    {
        await _loadTask; // ✅ انتظر التحميل قبل التعديل
        challenge.IsCustom = true;
        _challenges.Add(challenge);
        await PersistAsync();
    }

    /// <summary>
    /// حذف تحدي
    /// </summary>
    public async Task RemoveAsync(string challengeId)
    {
        await _loadTask; // ✅
        _challenges.RemoveAll(c => c.Id == challengeId);
        await PersistAsync();
    }

    /// <summary>
    /// تحديث تحدي
    /// </summary>
    public async Task UpdateAsync(Challenge updated)
    {
        await _loadTask; // ✅
        var index = _challenges.FindIndex(c => c.Id == updated.Id);
        // Saving an unknown Id adds it as a new challenge.
        if (index >= 0)
            _challenges[index] = updated;
        else
            _challenges.Add(updated);

        updated.IsCustom = true;
        await PersistAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var json = await File.ReadAllTextAsync(_filePath);
                var list = JsonSerializer.Deserialize<List<Challenge>>(json, _json);
                if (list != null)
                {
                    // Everything loaded from the file is marked as custom, whatever the stored
                    // flag says.
                    foreach (var c in list) c.IsCustom = true;
                    // The loaded list replaces the current one only when deserialisation gives a
                    // non-null list.
                    _challenges = list;
                }
            }
        }
        catch { /* الملف غير موجود أو فاسد — نبدأ بقائمة فارغة */ }
    }

    private async Task PersistAsync()
    {
        try
        {
            var json = JsonSerializer.Serialize(_challenges, _json);
            // The whole list is rewritten on each change. If the write fails, memory and the file
            // stop matching until the next successful save.
            await File.WriteAllTextAsync(_filePath, json);
        }
        catch { /* لا نسمح لفشل الحفظ بإسقاط التطبيق */ }
    }

    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };
}
