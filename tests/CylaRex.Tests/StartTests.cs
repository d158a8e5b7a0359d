using System.Diagnostics;
using CylaRex.Services;
using CylaRex.Views;

namespace CylaRex.Tests;

public class StartTests
{
    [Fact] // The host starts the app; without a subscription the first page is the activation page.
    public async Task Start_ShowsActivationPage_AndStartTasksSignIn()
    {
        TestEnv.Init();
        // A new device: nothing stored, as a first start reads it.
        HostPlatform.UseDataFolder(TestEnv.NewDataFolder());
        SubscriptionService.Instance.ReloadFromCache();
        var first = await HostPlatform.RunOnMain(() =>
        {
            HostPlatform.Start(MauiProgram.CreateMauiApp);
            return Task.FromResult(HostPlatform.CurrentPage);
        });
        Assert.IsType<StudentActivationPage>(first);

        // OnStart's tasks run against the database stand-in: the anonymous sign-in completes.
        var sw = Stopwatch.StartNew();
        while (FirebaseAuthService.Instance.Uid == "" && sw.Elapsed < TimeSpan.FromSeconds(10))
            await Task.Delay(100);
        Assert.NotEqual("", FirebaseAuthService.Instance.Uid);
        Assert.Empty(HostPlatform.Errors);
    }

    [Fact] // The launcher starts app/CylaRex.exe beside itself: 1 when it is missing, 0 when it is there.
    public void Launcher_ExitCodeTellsWhetherTheAppIsThere()
    {
        var dir = TestEnv.NewDataFolder();
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "CylaRexLauncher*"))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        var launcher = Path.Combine(dir, OperatingSystem.IsWindows() ? "CylaRexLauncher.exe" : "CylaRexLauncher");

        Assert.Equal(1, Run(launcher));

        Directory.CreateDirectory(Path.Combine(dir, "app"));
        var app = Path.Combine(dir, "app", "CylaRex.exe");
        File.WriteAllText(app, "#!/bin/sh\nexit 0\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Assert.Equal(0, Run(launcher));
    }

    static int Run(string exe)
    {
        using var p = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false })!;
        p.WaitForExit(30000);
        return p.ExitCode;
    }
}
