using System.Reflection;
using CylaRex.Rtdb;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CylaRex.Tests;

/// <summary>One database stand-in and one host platform for the whole test run.</summary>
public static class TestEnv
{
    static readonly object Gate = new();
    static RtdbServer? _db;

    public static RtdbServer Db { get { Init(); return _db!; } }

    public static void Init()
    {
        lock (Gate)
        {
            if (_db != null) return;
            _db = RtdbServer.Start();
            Environment.SetEnvironmentVariable("CYLAREX_DATABASE_URL", _db.BaseUrl);
            Environment.SetEnvironmentVariable("CYLAREX_AUTH_URL", _db.AuthUrl);
            HostPlatform.Init(NewDataFolder());
            // The app as the program starts it: its resources, theme and window are there for every page.
            HostPlatform.RunOnMain(() => { HostPlatform.Start(MauiProgram.CreateMauiApp); }).GetAwaiter().GetResult();
        }
    }

    /// <summary>A fresh, empty folder for one device's data.</summary>
    public static string NewDataFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cylarex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Calls a page's private handler as its XAML wiring would.</summary>
    public static object? Invoke(object target, string method, params object?[] args)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
            if (m != null) return m.Invoke(m.IsStatic ? null : target, args);
        }
        throw new MissingMethodException(target.GetType().Name, method);
    }

    /// <summary>Reads a page's private field (a named element or state).</summary>
    public static T Field<T>(object target, string name)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (f != null) return (T)f.GetValue(f.IsStatic ? null : target)!;
        }
        throw new MissingFieldException(target.GetType().Name, name);
    }

    /// <summary>Runs f on the app's main thread and returns its value.</summary>
    public static Task<T> Main<T>(Func<T> f) => HostPlatform.RunOnMain(() => Task.FromResult(f()));
    public static Task Main(Action a) => HostPlatform.RunOnMain(a);

    /// <summary>Waits (polling on the main thread) until cond holds; fails after ms.</summary>
    public static async Task Until(Func<bool> cond, string what, int ms = 30000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!await Main(cond))
        {
            if (DateTime.UtcNow > end) Assert.Fail("timed out waiting for: " + what + " | alerts: "
                + string.Join(" / ", HostPlatform.Alerts.Select(a => a.Title)) + " | errors: " + string.Join(" / ", HostPlatform.Errors.Select(e => e.Message)));
            await Task.Delay(40);
        }
    }

    /// <summary>Shows a page in the host's window and waits until it is on top.</summary>
    public static async Task<T> ShowAsync<T>(Func<T> make) where T : Page
    {
        var page = await Main(() => { var p = make(); HostPlatform.Show(p); return p; });
        await Until(() => HostPlatform.CurrentPage == page, typeof(T).Name + " shown");
        return page;
    }

    /// <summary>A tap on a view, as the platform raises it on its first tap recognizer.</summary>
    public static void Tap(View v)
    {
        var tap = v.GestureRecognizers.OfType<TapGestureRecognizer>().First();
        var m = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;
        var args = new object?[m.GetParameters().Length];
        args[0] = v;
        m.Invoke(tap, args);
    }

    public static T Named<T>(Page page, string name) where T : Element => page.FindByName<T>(name);

    /// <summary>An element and everything drawn inside it.</summary>
    public static IEnumerable<Element> Tree(Element e) =>
        new[] { e }.Concat(((IVisualTreeElement)e).GetVisualChildren().OfType<Element>().SelectMany(Tree));

    /// <summary>A new device: an empty data folder; the subscription is set in test code only.</summary>
    public static void FreshDevice(Models.SubscriptionTier tier = Models.SubscriptionTier.None)
    {
        Init();
        HostPlatform.UseDataFolder(NewDataFolder());
        if (tier != Models.SubscriptionTier.None)
        {
            Preferences.Default.Set("sub_tier", (int)tier);
            Preferences.Default.Set("sub_expiry", DateTime.UtcNow.AddMonths(1).ToString("O"));
        }
        Services.SubscriptionService.Instance.ReloadFromCache();
        HostPlatform.Alerts.Clear();
        HostPlatform.Answers.Clear();
    }

    // The stand-in is built with the tests (ProjectReference); it goes where the service looks
    // first: <user profile>/.cylarex/tools/arduino-cli.exe. Returns the stand-in board's folder.
    public static string InstallCliStub()
    {
        var tools = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cylarex", "tools");
        Directory.CreateDirectory(tools);
        foreach (var f in new[] { "arduino-cli.dll", "arduino-cli.runtimeconfig.json", "arduino-cli.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(tools, f), true);
        File.Copy(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "arduino-cli.exe" : "arduino-cli"),
            Path.Combine(tools, "arduino-cli.exe"), true);
        var board = Path.Combine(tools, "board");
        if (Directory.Exists(board)) Directory.Delete(board, true);
        return board;
    }
}
