// Stand-in for the Windows platform host (src/WinUI/App.xaml.cs): starts the app as the
// platform does, lets its start tasks run, then prints the page shown with its texts.
// Usage: CylaRex.Host [seconds-to-wait]   (data folder: CYLAREX_DATA)
using CylaRex;
using CylaRex.Host;

var wait = args.Length > 0 && int.TryParse(args[0], out var s) ? s : 5;
HostPlatform.Init();
var shown = await HostPlatform.RunOnMain(() =>
{
    HostPlatform.Start(MauiProgram.CreateMauiApp);
    return Task.FromResult(HostPlatform.CurrentPage?.GetType().Name);
});
Console.WriteLine($"started: {shown}");
await Task.Delay(TimeSpan.FromSeconds(wait));
var page = await HostPlatform.RunOnMain(() => Task.FromResult(HostPlatform.CurrentPage));
Console.WriteLine(page is null ? "(no page)" : await HostPlatform.RunOnMain(() => Task.FromResult(TextRenderer.Render(page))));
foreach (var a in HostPlatform.Alerts) Console.WriteLine($"alert: {a.Title}: {a.Message}");
return HostPlatform.Errors.IsEmpty ? 0 : 1;
