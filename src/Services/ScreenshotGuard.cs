using System.Runtime.InteropServices;

namespace CylaRex.Services;

/// <summary>
/// Makes the app's own window refuse screen captures by setting
/// WDA_EXCLUDEFROMCAPTURE on the hosting HWND. Failures are ignored.
/// </summary>
public static class ScreenshotGuard
{
    const uint WDA_NONE = 0x0;
    /// <summary>
    /// Excludes the window from capture instead of blacking it out.
    /// </summary>
    const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    static object? _owner;

    /// <summary>Block capture and record <paramref name="owner"/> as holder of the claim.</summary>
    public static void Enable(object owner)
    {
        // The last caller replaces any previous owner. Claims are not counted.
        _owner = owner;
        Apply(secure: true);
    }

    /// <summary>Re-allow capture, but only when <paramref name="owner"/> still holds the claim.</summary>
    public static void Disable(object owner)
    {
        // Compared by reference, so only the exact object passed to Enable can release the claim.
        if (_owner != owner) return;   // another owner holds the claim
        _owner = null;
        Apply(secure: false);
    }

    /// <summary>Let capture through temporarily and restore the original
    /// state when the returned scope is disposed.</summary>
    public static IDisposable Suspend()
    {
        // Capture is re-blocked on dispose only if a claim existed when the scope started.
        var was = _owner is not null;
        if (was) Apply(secure: false);
        return new Restorer(was);
    }

    sealed class Restorer(bool restore) : IDisposable
    {
        public void Dispose() { if (restore && _owner is not null) Apply(secure: true); }
    }

    static void Apply(bool secure)
    {
#if WINDOWS
        try
        {
            // Only the app's first window is protected. If there is no window yet, nothing is
            // applied.
            var win = Microsoft.Maui.Controls.Application.Current?.Windows
                .FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            if (win is null) return;
            NativeMethods.SetWindowDisplayAffinity(
                WinRT.Interop.WindowNative.GetWindowHandle(win),
                secure ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE);
        }
        catch { /* platform lookup failed: app stays usable */ }
#endif
    }

#if WINDOWS
    static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);
    }
#endif
}
