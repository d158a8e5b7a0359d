using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CylaRex.WinUI;

public partial class App : MauiWinUIApplication
{
    // ── Single-instance ───────────────────────────────────────────────────────
    // Prevents two copies of the app (e.g. a second double-click of the EXE)
    // from running at the same time. Windows only lets one process hold this
    // named mutex at a time; a later launch sees it already taken, finds the
    // already-running window, brings it to the front, and exits instead of
    // starting a duplicate.
    static System.Threading.Mutex? _singleInstance;
    const string MutexName = "Global\\CylaRex_SingleInstance_aldaVia";
    const int   SW_RESTORE = 9;

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    public App()
    {
        // A second launch must exit before InitializeComponent so it never builds a window of its
        // own.
        if (!TryClaimSingleInstance())
        {
            FocusExistingWindow();
            Environment.Exit(0);
            return;
        }
        this.InitializeComponent();
    }

    /// <returns>true if THIS process is the first/only instance; false if one is already running.</returns>
    static bool TryClaimSingleInstance()
    {
        try
        {
            // Requesting ownership at creation means the first process holds the mutex for its
            // whole lifetime; the static field keeps it from being collected.
            _singleInstance = new System.Threading.Mutex(true, MutexName, out bool createdNew);
            if (createdNew) return true;
            // Mutex already exists — another instance owns (or owned) it.
            // Check whether the owner is still alive by trying to acquire without waiting.           
            try
            {
                // A zero timeout only tests the mutex; it succeeds when the previous holder
                // released it without the name disappearing.
                bool acquired = _singleInstance.WaitOne(0, false);
                if (acquired) return true; // previous owner crashed, we own it now
            }
            catch (AbandonedMutexException) { return true; } // previous owner crashed
            return false;
        }
        catch { return true; } // if anything odd happens, fail open rather than locking out a legit launch
    }

    static void FocusExistingWindow()
    {
        try
        {
            var current = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(current.ProcessName))
            {
                if (p.Id == current.Id) continue;
                // Processes with no main window are skipped.
                if (p.MainWindowHandle == IntPtr.Zero) continue;
                // Restoring first brings a minimized window back, since focusing it alone leaves
                // it minimized.
                ShowWindow(p.MainWindowHandle, SW_RESTORE);
                SetForegroundWindow(p.MainWindowHandle);
                break;
            }
        }
        catch { }
    }

    
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
