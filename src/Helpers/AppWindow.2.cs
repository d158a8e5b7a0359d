namespace CylaRex.Helpers;

/// <summary>
/// Lookups return null when no application or window exists, so callers must tolerate a missing
/// root page.
/// </summary>
public static class AppWindow
{
    // بديل موحّد عن Application.Current.Windows[0]
    public static Window? Main => Application.Current is { Windows.Count: > 0 } app ? app.Windows[0] : null;
    public static Page? RootPage => Main?.Page;

    /// <summary>بيفتح الرابط في متصفح الجهاز. لو مفيش متصفح على الجهاز (شائع في الأجهزة
    /// المحدودة) بيورّي اللينك للطالب وبيعرض نسخه — عشان يقدر يكمّل من أي متصفح تاني.</summary>
    public static async Task OpenLinkAsync(Page? page, string url)
    {
        // Any launch failure is treated as having no browser; a successful open returns without
        // touching the clipboard or showing an alert.
        try { await Launcher.OpenAsync(url); return; } catch { }
        // مفيش متصفح — نسخ اللينك وقول للطالب
        var copied = false;
        // A clipboard failure only changes the wording of the alert; the URL is shown either way
        // so the child can type it.
        try { await Clipboard.SetTextAsync(url); copied = true; } catch { }
        try
        {
            page ??= RootPage;
            // Without an attached window there is nowhere to show the alert, so the link is
            // silently dropped.
            if (page?.Window is null) return;
            await page.DisplayAlertAsync("مفيش متصفح يفتح اللينك",
                (copied ? "نسخنا لك اللينك — افتح أي متصفح والصقه فيه:" : "افتح أي متصفح واكتب اللينك ده:")
                + "\n\n" + url, "تمام");
        }
        catch { }
    }
}
