/*
 * Checks cloud-backed services: promo activation, the clock guard on subscriptions, account
 * transfer between two data folders, crash log upload, and single navigation from the what's-new
 * sheet. Each test selects a fresh data folder before touching services or Preferences. It then
 * checks outcomes through page controls, Preferences and direct database reads. Offline steps
 * point CYLAREX_DATABASE_URL at an unreachable local port and restore it in finally.
 */
using System.Reflection;
using System.Text.Json;
using CylaRex.Models;
using CylaRex.Services;
using CylaRex.Views;
using Microsoft.Maui.Storage;

namespace CylaRex.Tests;

public class CloudTests
{
    /// <summary>
    /// Runs before each fact, because xUnit creates a new instance per test.
    /// </summary>
    public CloudTests() => TestEnv.Init();

    /// <summary>
    /// Reads a database path as raw JSON text, appending ".json". A path that holds nothing reads
    /// as "null".
    /// </summary>
    static async Task<string> DbGet(string path)
    {
        using var http = new HttpClient(new FirebaseAuthHandler());
        return await http.GetStringAsync(FirebaseService.DbUrl + path + ".json");
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about 5 seconds, and returns without failing. Callers assert
    /// afterwards.
    /// </summary>
    static async Task Until(Func<Task<bool>> done)
    {
        for (int i = 0; i < 100 && !await done(); i++) await Task.Delay(50);
    }

    // The stand-in holds no codes, so the activation page refuses any code with its message.
    [Fact]
    public async Task PromoCodeRefused_LeavesSubscriptionInactive()
    {
        HostPlatform.UseDataFolder(TestEnv.NewDataFolder());
        // Reloads the subscription from the new empty folder so no earlier state carries over.
        SubscriptionService.Instance.ReloadFromCache();
        await HostPlatform.RunOnMain(async () =>
        {
            var page = new StudentActivationPage();
            var entry = TestEnv.Field<Entry>(page, "CodeEntry");
            var status = TestEnv.Field<Label>(page, "StatusLbl");
            var button = TestEnv.Field<Button>(page, "ActivateBtn");

            // A click with an empty entry shows the prompt message right away.
            button.SendClicked();
            Assert.Equal("الرجاء إدخال كود الاشتراك", status.Text);

            entry.Text = "ABCD-1234";
            button.SendClicked();
            // Waits until the button is enabled again and the status label is visible, the state
            // the page reaches after answering a code.
            await Until(() => Task.FromResult(button.IsEnabled && status.IsVisible));
            Assert.Equal("الكود غير صحيح", status.Text);
        });
        Assert.False(SubscriptionService.Instance.Current.IsActive);
        // A refused code leaves no promo stored and the subscription inactive.
        Assert.Equal("", Preferences.Get("sub_promo", ""));
    }

    // A clock more than the guard's margin behind the last server time blocks a promo
    // subscription while the server cannot vouch for it; once the server answers, it recovers.
    [Fact]
    public async Task ClockSetBack_BlocksWithClockTampered()
    {
        HostPlatform.UseDataFolder(TestEnv.NewDataFolder());
        // Seeds a cached promo subscription with 20 days left, then records a server time 3 hours
        // ahead of the device.
        Preferences.Set("sub_tier", (int)SubscriptionTier.Basic);
        Preferences.Set("sub_promo", "SOMECODE");
        Preferences.Set("sub_expiry", DateTime.UtcNow.AddDays(20).ToString("O"));
        SubscriptionGuard.RecordOnlineCheck(DateTime.UtcNow.AddHours(3));   // device now 3 h behind
        var sub = SubscriptionService.Instance;
        sub.ReloadFromCache();
        // Active from the cache before any refresh.
        Assert.True(sub.Current.IsActive);

        var url = Environment.GetEnvironmentVariable("CYLAREX_DATABASE_URL");
        Environment.SetEnvironmentVariable("CYLAREX_DATABASE_URL", "http://127.0.0.1:1");   // offline
        // The offline refresh cannot get server time, so the guard blocks the subscription and
        // sets the tamper flag.
        try { await sub.RefreshAsync(); }
        finally { Environment.SetEnvironmentVariable("CYLAREX_DATABASE_URL", url); }
        Assert.Equal(SubscriptionBlockReason.ClockTampered, sub.LastBlockReason);
        Assert.False(sub.Current.IsActive);
        Assert.True(SubscriptionGuard.IsTamperFlagSet());
        Assert.Equal("SOMECODE", Preferences.Get("sub_promo", ""));   // suspended, not cleared

        // Online, the server's time agrees with the device: the flag clears and the check goes on
        // to the subscription record.
        await sub.RefreshAsync();
        Assert.False(SubscriptionGuard.IsTamperFlagSet());
        Assert.NotEqual(SubscriptionBlockReason.ClockTampered, sub.LastBlockReason);
    }

    // Send on one device's data, receive on another's; the sender retires once it is done.
    [Fact]
    public async Task AccountTransfer_RoundTrip()
    {
        var svc = AccountTransferService.Instance;
        var oldFolder = TestEnv.NewDataFolder();
        HostPlatform.UseDataFolder(oldFolder);
        FirebaseAuthService.Instance.ResetCachedToken();
        // Seeds a project file and a preference so the transfer has data to carry.
        Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "Projects"));
        File.WriteAllText(Path.Combine(FileSystem.AppDataDirectory, "Projects", "led.json"), "{\"name\":\"led\"}");
        Preferences.Set("onboarding_seen", true);
        var oldDevice = FirebaseService.GetOrCreateDeviceId();

        // Issuing the code also syncs the server clock, as asserted below.
        var issued = await svc.StartAsync();
        var uid = FirebaseAuthService.Instance.Uid;
        Assert.NotEqual("", uid);
        Assert.True(ServerClock.IsSynced);

        HostPlatform.UseDataFolder(TestEnv.NewDataFolder());   // the new device
        FirebaseAuthService.Instance.ResetCachedToken();
        // An unknown code fails with a TransferException.
        var wrong = await Assert.ThrowsAsync<TransferException>(() => svc.FetchAsync("ABCDEFGHJK"));
        Assert.Contains("مش موجود", wrong.Message);
        // The display form in lower case is accepted, and the manifest names the old device.
        var incoming = await svc.FetchAsync(AccountTransferService.Display(issued.Code).ToLowerInvariant());
        Assert.Equal(oldDevice, incoming.Manifest.DeviceId);
        await svc.ApplyAsync(incoming);

        Assert.Equal("{\"name\":\"led\"}", File.ReadAllText(Path.Combine(FileSystem.AppDataDirectory, "Projects", "led.json")));
        Assert.True(Preferences.Get("onboarding_seen", false));
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        // After applying, signing in on the new folder gives back the old account's uid.
        Assert.Equal(uid, FirebaseAuthService.Instance.Uid);
        // A code that was already used is refused.
        var again = await Assert.ThrowsAsync<TransferException>(() => svc.FetchAsync(issued.Code));
        Assert.Contains("اتستخدم", again.Message);

        // Back on the old device: the done signal retires its copy.
        HostPlatform.UseDataFolder(oldFolder);
        FirebaseAuthService.Instance.ResetCachedToken();
        // The old device sees the done signal and deletes its local copy. The transfers node in
        // the database is left empty.
        Assert.True(await svc.CheckIssuedCodesAsync());
        Assert.False(File.Exists(Path.Combine(FileSystem.AppDataDirectory, "Projects", "led.json")));
        Assert.Equal("null", await DbGet("transfers"));
    }

    // A crash is kept for the next start, shown once, and uploaded under the device.
    [Fact]
    public async Task CrashLogger_ReadBackOnceAndUploaded()
    {
        HostPlatform.UseDataFolder(TestEnv.NewDataFolder());
        FirebaseAuthService.Instance.ResetCachedToken();
        // Clearing first means the read below sees only this test's crash.
        CrashLogger.Clear();
        CrashLogger.Write("CloudTests", new InvalidOperationException("boom"));
        Assert.Contains("boom", CrashLogger.ReadLast());

        // The private static App method is invoked by reflection with no target.
        var show = typeof(App).GetMethod("ShowLastCrashIfAnyAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        await (Task)show.Invoke(null, null)!;
        // Showing the crash clears it, so it is shown once.
        Assert.True(string.IsNullOrEmpty(CrashLogger.ReadLast()));

        string json = "null";
        // Polls until a node appears under this device's crashes path, keeping the last JSON read.
        await Until(async () => (json = await DbGet("crashes/" + FirebaseService.GetOrCreateDeviceId())) != "null");
        using var doc = JsonDocument.Parse(json);
        // Single picks the one report written by this test's source name.
        var report = doc.RootElement.EnumerateObject().Select(p => p.Value)
            .Single(r => r.GetProperty("src").GetString() == "CloudTests");
        Assert.Equal("InvalidOperationException", report.GetProperty("type").GetString());
        Assert.True(report.GetProperty("at").GetInt64() > 0);
    }
    // The what's-new sheet: a double tap on "try the blocks" opens the blocks screen once.
    [Fact]
    public async Task WhatsNew_DoubleTapTryBlocks_OpensBlocksOnce()
    {
        // Init is repeated here, although the constructor already ran it.
        TestEnv.Init();
        int opened = 0;
        var host = await TestEnv.ShowAsync(() => new ContentPage());
        // The callback counts how often the blocks screen would open.
        var sheet = await TestEnv.Main(() => new WhatsNewPage(() => { opened++; return Task.CompletedTask; }));
        await TestEnv.Main(() => host.Navigation.PushModalAsync(sheet));
        await TestEnv.Until(() => HostPlatform.CurrentPage == sheet, "sheet shown");
        await TestEnv.Main(() =>
        {
            var tryBlocks = TestEnv.Tree(sheet).OfType<Button>().First(b => b.Text == "جرّب البلوكات");
            // Both clicks run in the same main-thread call, before the sheet can close.
            tryBlocks.SendClicked();
            tryBlocks.SendClicked();
        });
        await TestEnv.Until(() => HostPlatform.CurrentPage == host, "sheet closed");
        // The pause lets a late second open register before the count is checked.
        await Task.Delay(300);
        Assert.Equal(1, await TestEnv.Main(() => opened));
    }
}
