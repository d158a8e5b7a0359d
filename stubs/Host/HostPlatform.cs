// Stand-in for the Windows platform host: installs the UI thread, the dispatcher and
// the Essentials parts, creates the app's window as the platform does, raises start, opens and
// closes the windows the app asks for, and answers alerts, action sheets and prompts
// (recorded, answered from Answers).
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace CylaRex.Host;

public record HostAlert(string Title, string Message);

public static class HostPlatform
{
    static readonly object Gate = new();
    public static MainLoop? Loop { get; private set; }
    public static string DataFolder { get; private set; } = "";
    public static RecordingLauncher Launcher { get; } = new();
    public static RecordingShare Share { get; } = new();
    public static MemoryClipboard Clipboard { get; } = new();

    /// <summary>Every alert, action sheet and prompt the app showed, in order.</summary>
    public static ConcurrentQueue<HostAlert> Alerts { get; } = new();
    /// <summary>Answers to give, in order: "accept"/"cancel", an action-sheet choice, a prompt's text.</summary>
    public static ConcurrentQueue<string> Answers { get; } = new();
    public static ConcurrentQueue<Exception> Errors { get; } = new();

    public static string RepoRoot { get; } = FindRepoRoot();

    static string FindRepoRoot()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "src", "Resources"))) return d.FullName;
        return Directory.GetCurrentDirectory();
    }

    /// <summary>Installs the platform parts once; the data folder holds preferences and app data.</summary>
    public static void Init(string? dataFolder = null)
    {
        lock (Gate)
        {
            if (Loop != null) return;
            Loop = new MainLoop();
            DispatcherProvider.SetCurrent(Loop);
            Call(typeof(MainThread), "SetCustomImplementation",
                (Func<bool>)(() => Loop.IsMainThread), (Action<Action>)(a => Loop.Dispatch(a)));
            Call(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), "SetDefault", Clipboard);
            Call(typeof(Microsoft.Maui.ApplicationModel.Launcher), "SetDefault", Launcher);
            Call(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Share), "SetDefault", Share);
            Call(typeof(TextToSpeech), "SetDefault", new SilentSpeech());
            Call(typeof(MediaPicker), "SetDefault", new NoMediaPicker());
            Call(typeof(AppInfo), "SetCurrent", new HostAppInfo());
            Call(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
            Call(typeof(Connectivity), "SetCurrent", new HostConnectivity());
            UseDataFolder(dataFolder ?? Environment.GetEnvironmentVariable("CYLAREX_DATA")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CylaRex"));
        }
    }

    /// <summary>Points preferences, app data and cache at another folder (another device's data).</summary>
    public static void UseDataFolder(string folder)
    {
        DataFolder = Path.GetFullPath(folder);
        Call(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(DataFolder, "Settings", "preferences.dat")));
        Call(typeof(FileSystem), "SetCurrent", new FolderFileSystem(
            Path.Combine(DataFolder, "appdata"), Path.Combine(DataFolder, "cache"),
            Path.Combine(RepoRoot, "src", "Resources", "Raw")));
    }

    static void Call(Type t, string name, params object[] args)
        => t.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);

    internal static void Unhandled(Exception ex)
    {
        Errors.Enqueue(ex);
        Console.Error.WriteLine("unhandled on main thread: " + ex);
    }

    public static Task RunOnMain(Func<Task> work) => RunOnMain(async () => { await work(); return true; });
    public static Task RunOnMain(Action work) => RunOnMain(() => { work(); return Task.CompletedTask; });

    public static Task<T> RunOnMain<T>(Func<Task<T>> work)
    {
        Init();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Loop!.Dispatch(async () =>
        {
            try { tcs.SetResult(await work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    // ---- the window ----

    static readonly List<Window> Windows = new();
    /// <summary>The window on top: the last one opened and not yet closed.</summary>
    public static Window? Window => Windows.LastOrDefault();

    /// <summary>Does what the platform does at launch: builds the app, asks it for its window, raises start.</summary>
    public static Window Start(Func<MauiApp> createMauiApp)
    {
        var mauiApp = createMauiApp();
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        var context = new MauiContext(new HostServices(mauiApp.Services, Loop!));
        ((Application)app).Handler = new HostAppHandler(context);
        return OpenWindow(app, new ActivationState(context));
    }

    /// <summary>Does what the platform does for Application.OpenWindow: asks the app for the
    /// requested window, attaches it, raises its start and puts it on top.</summary>
    internal static Window OpenWindow(IApplication app, IActivationState state)
    {
        var window = (Window)app.CreateWindow(state);
        (Window as IWindow)?.Deactivated();
        Attach(window);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        return window;
    }

    /// <summary>Does what the platform does for Application.CloseWindow: the window goes, the one under it is on top again.</summary>
    internal static void CloseWindow(Window window)
    {
        bool top = window == Window;
        if (!Windows.Remove(window)) return;
        if (top) ((IWindow)window).Deactivated();
        ((IWindow)window).Destroying();
        if (top) (Window as IWindow)?.Activated();
    }

    /// <summary>Hooks a window's alerts to the host and marks its pages as shown on the platform.</summary>
    public static void Attach(Window window)
    {
        Windows.Add(window);
        window.DescendantAdded += (_, e) => Enable(e.Element);
        // A new root page drops the window's alert subscription once the change is done:
        // hook it again after that.
        window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Window.Page)) return;
            Enable(window);
            Loop!.Dispatch(() => HookAlerts(window));
        };
        if (window.Parent is Application app)
            app.ModalPushing += (_, e) => Enable(e.Modal);
        Enable(window);
        // Giving the page its handler drops the window's alert subscription: hook it after that.
        HookAlerts(window);
    }

    static void HookAlerts(Window window)
    {
        var manager = typeof(Window).GetProperty("AlertManager", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        var iface = typeof(Window).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription")!;
        var proxy = typeof(DispatchProxy).GetMethods().First(m => m.Name == "Create" && m.IsGenericMethod)
            .MakeGenericMethod(iface, typeof(AlertAnswerer)).Invoke(null, null);
        manager.GetType().GetField("_subscription", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(manager, proxy);
    }

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScrollView, object> Scrollers = new();

    static readonly PropertyInfo PlatformEnabled =
        typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!;

    /// <summary>Marks pages as shown by the platform, so alerts reach the host.</summary>
    public static void Enable(Element? element)
    {
        if (element is null) return;
        if (element is Page p)
        {
            PlatformEnabled.SetValue(p, true);
            // The platform gives every shown content page a handler, and a navigation page one
            // that finishes its navigation (so pages hear NavigatedTo/From and a page that leaves
            // the stack is disconnected).
            if (p.Handler is null && p is not (FlyoutPage or TabbedPage or Shell)
                && Application.Current?.Handler?.MauiContext is { } context)
            {
                IViewHandler handler = p is NavigationPage ? new HostNavigationHandler() : new HostPageHandler();
                handler.SetMauiContext(context);
                p.Handler = handler;
            }
        }
        // The platform scrolls at once and reports the scroll finished.
        if (element is ScrollView sv && Scrollers.TryAdd(sv, true))
            sv.ScrollToRequested += (_, _) => Loop!.Dispatch(() => ((IScrollView)sv).ScrollFinished());
        foreach (var child in ((IElementController)element).LogicalChildren) Enable(child);
    }

    /// <summary>The page on top: the last modal page, else the navigation stack's top.</summary>
    public static Page? CurrentPage
    {
        get
        {
            var root = Window?.Page;
            if (root is null) return null;
            var modal = root.Navigation.ModalStack.LastOrDefault();
            var page = modal ?? root;
            while (true)
            {
                if (page is NavigationPage nav && nav.CurrentPage is Page top) page = top;
                else if (page is FlyoutPage fly) page = fly.Detail;
                else if (page is TabbedPage tab && tab.CurrentPage is Page cur) page = cur;
                else break;
            }
            Enable(page);
            return page;
        }
    }

    /// <summary>Shows a page in the window (inside a NavigationPage), as a test's first page.</summary>
    public static void Show(Page page)
    {
        if (Window is null)
        {
            Attach(new Window(new NavigationPage(page)));
            return;
        }
        Window.Page = page is NavigationPage ? page : new NavigationPage(page);
        HookAlerts(Window);
    }

    // ---- the alert answerer ----

    public class AlertAnswerer : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var arg = args is { Length: > 1 } ? args[1] : null;
            Answers.TryDequeue(out var answer);
            switch (arg)
            {
                case AlertArguments a:
                    Alerts.Enqueue(new HostAlert(a.Title ?? "", a.Message ?? ""));
                    a.SetResult(answer is null ? a.Accept != null : answer != "cancel");
                    break;
                case ActionSheetArguments s:
                    Alerts.Enqueue(new HostAlert(s.Title ?? "", string.Join(" | ", s.Buttons ?? Enumerable.Empty<string>())));
                    s.SetResult(answer ?? s.Buttons?.FirstOrDefault() ?? s.Cancel);
                    break;
                case PromptArguments pr:
                    Alerts.Enqueue(new HostAlert(pr.Title ?? "", pr.Message ?? ""));
                    pr.SetResult(answer == "cancel" ? null : answer ?? pr.InitialValue);
                    break;
            }
            return null;
        }
    }
}
