namespace CylaRex.Services;

/// <summary>
/// نافذة حفظ ملف نصي.
/// </summary>
public static class FileSaverService
{
    internal static string? PendingContent;

    public static async Task<string?> SaveTextFileAsync(string content, string defaultFileName)
    {
#if WINDOWS
        return await SaveOnWindowsAsync(content, defaultFileName);
#else
        // أي منصة أخرى: حفظ في مجلد البيانات
        return await SaveFallbackAsync(content, defaultFileName);
#endif
    }

#if WINDOWS
    private static async Task<string?> SaveOnWindowsAsync(string content, string defaultFileName)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
            SuggestedFileName = Path.GetFileNameWithoutExtension(defaultFileName)
        };
        picker.FileTypeChoices.Add("Arduino Sketch", new List<string> { ".ino" });
        picker.FileTypeChoices.Add("C++ Source", new List<string> { ".cpp" });
        picker.FileTypeChoices.Add("Text File", new List<string> { ".txt" });

        var handle = ((MauiWinUIWindow)Microsoft.Maui.Controls.Application.Current!.Windows[0].Handler!.PlatformView!).WindowHandle;
        WinRT.Interop.InitializeWithWindow.Initialize(picker, handle);
        var file = await picker.PickSaveFileAsync();
        if (file is null) return null;
        await Windows.Storage.FileIO.WriteTextAsync(file, content);
        return file.Path;
    }
#endif

    private static async Task<string?> SaveFallbackAsync(string content, string defaultFileName)
    {
        var dir = Path.Combine(FileSystem.AppDataDirectory, "Exports");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, defaultFileName);
        await File.WriteAllTextAsync(path, content);
        return path;
    }
}
