/*
 * Finds the app's first window and its page, and opens a URL with the system launcher, falling
 * back to copying the URL to the clipboard and showing it in an alert.
 */
using Microsoft.Maui.Platform;
namespace CylaRex.Helpers;

// ═══════════════════════════════════════════════════════════════════════════
// النافذة الرئيسية وصفحتها، وفتح الروابط.
// ═══════════════════════════════════════════════════════════════════════════
public static class AppWindow
{
    public static Microsoft.Maui.Controls.Window? Main
    {
        get
        {
            Microsoft.Maui.Controls.Application a = Microsoft.Maui.Controls.Application.Current;
            // Null when there is no running app or it has no windows yet.
            return a != null && a.Windows.Count > 0 ? a.Windows[0] : null;
        }
    }

    /// <summary>
    /// Callers get null when Main is null, despite the non-nullable type.
    /// </summary>
    public static Microsoft.Maui.Controls.Page RootPage =>
        Main is Microsoft.Maui.Controls.Window w ? w.Page : null!;

    // ───────────────────────────────────────────────────────────────────
    // يفتح الرابط في المتصفح الافتراضي، ولو ما فيش متصفح ننسخ الرابط
    // ونعرضه للمستخدم.
    public static async Task OpenLinkAsync(Microsoft.Maui.Controls.Page? page, string url)
    {
        // A successful open returns at once; any exception goes on to the fallback.
        try { await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(url); return; }
        catch  { /* ما فيش متصفح — نكمّل بالنسخ */ }

        bool copied = false;
        // copied chooses between the two alert messages.
        try { await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(url); copied = true; }
        catch { }

        try
        {
            page ??= RootPage;
            // A page that is not attached to a window shows no alert; together with the catches,
            // the method never throws.
            if (page?.Window == null) return;
            await page.DisplayAlertAsync("مفيش متصفح يفتح اللينك",
                (copied ? "نسخنا لك اللينك — افتح أي متصفح والصقه فيه:" : "افتح أي متصفح واكتب اللينك ده:") + "\n\n" + url,
                "تمام");
        }
        catch { }
        return;
    }
}
