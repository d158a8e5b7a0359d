// The simulator's tools (instruments, board setup on the upload path, teacher authoring),
// driven on SimulationPage2 with the helpers in SimulationPageTests.cs.
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Host;
using CylaRex.Models;
using CylaRex.Services;
using CylaRex.Views;
using Xunit;
using static CylaRex.Tests.TestEnv;

namespace CylaRex.Tests;

public partial class SimulationPageTests
{
    // D13 picked on the scope and a Serial Println block in the loop; while running, the
    // serial monitor shows the line and the scope holds samples of D13.
    [Fact]
    public async Task Instruments_SerialMonitorShowsPrintln_ScopeSamplesPin()
    {
        var page = await OpenSimulator();
        await BuildBlinkCircuit(page);
        await Main(() => Btn(TestEnv.Field<VerticalStackLayout>(page, "DynamicBlocks"), "+  Add inside").SendClicked());
        await Main(() => Tap(Tree(TestEnv.Field<Grid>(page, "CodePanelGrid")).OfType<Border>()
            .First(b => b.GestureRecognizers.Count > 0 && Tree(b).OfType<Label>().Any(l => l.Text == "Serial Println"))));
        await Until(() => !TestEnv.Field<bool>(page, "_panelAnimating"), "code panel slid in");
        await Main(() =>
        {
            TestEnv.Field<Button>(page, "OscBtn").SendClicked();
            Tap(Tree(TestEnv.Field<HorizontalStackLayout>(page, "OscPinRow")).OfType<Border>()
                .First(b => Tree(b).OfType<Label>().Any(l => l.Text == "D13")));
            TestEnv.Field<Button>(page, "SerialBtn").SendClicked();
            TestEnv.Field<Button>(page, "RunBtn").SendClicked();
        });
        await Until(() => TestEnv.Field<Label>(page, "SerialOutputLabel").Text?.Contains("Hello\n") == true, "println in the serial monitor");
        Assert.True(await Main(() => TestEnv.Field<Border>(page, "SerialMonitorPanel").IsVisible));

        var traces = (System.Collections.IList)TestEnv.Field<object>(TestEnv.Field<OscilloscopeDrawable>(page, "_oscDrawable"), "_traces");
        var samples = TestEnv.Field<List<(long T, int V)>>(traces[0]!, "Samples");
        await Until(() => { lock (TestEnv.Field<object>(TestEnv.Field<OscilloscopeDrawable>(page, "_oscDrawable"), "_lock")) return samples.Any(x => x.V == 1023); }, "D13 high on the scope");
        await Main(() => TestEnv.Field<Button>(page, "StopBtn").SendClicked());
    }

    // The upload button, with the arduino-cli stand-in where the service looks, passes the
    // board-setup gate and flashes the exported sketch; the setup page itself, run by hand,
    // reports the device ready and closes with "ready".
    [Fact]
    public async Task Upload_PassesBoardSetup_AndSetupPageReportsReady()
    {
        var board = InstallCliStub();
        var page = await OpenSimulator();
        await BuildBlinkCircuit(page);
        await Main(() => TestEnv.Field<Button>(page, "UploadBoardBtn").SendClicked());
        var flashed = Path.Combine(board, "flashed.ino");
        await Until(() => File.Exists(flashed) && TestEnv.Field<Button>(page, "UploadBoardBtn").IsEnabled, "sketch flashed", 30000);
        Assert.Contains("digitalWrite(PIN_D13, HIGH);", File.ReadAllText(flashed));
        Assert.DoesNotContain(HostPlatform.Alerts, a => a.Title == "فشل الرفع");

        var setup = await Main(() => new ArduinoSetupPage());
        await Main(() => page.Navigation.PushModalAsync(setup));
        await Main(() => TestEnv.Field<Button>(setup, "PrimaryBtn").SendClicked());
        await Until(() => TestEnv.Field<Label>(setup, "HeadlineLbl").Text == "تمام! جهازك جاهز", "setup ready", 30000);
        Assert.Equal("✓", await Main(() => TestEnv.Field<Label>(setup, "Step3Mark").Text));
        await Main(() => TestEnv.Field<Button>(setup, "PrimaryBtn").SendClicked());
        Assert.True(await TestEnv.Field<TaskCompletionSource<bool>>(setup, "_done").Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    // A teacher publishes the blink circuit as a class challenge from the 🎓 button, keeps
    // the guided steps the editor suggests, and the challenge lands in the class in the database.
    [Fact]
    public async Task Teacher_PublishesCircuitAsClassChallenge_WithGuidedSteps()
    {
        var page = await OpenSimulator(teacher: true);
        Assert.True(await Main(() => TestEnv.Field<Button>(page, "TeacherChallengeBtn").IsVisible));
        FirebaseAuthService.Instance.ResetCachedToken();
        await FirebaseAuthService.Instance.EnsureSignedInAsync();
        var (ok, code) = await ClassroomService.Instance.CreateClassAsync("Sim 6B", SkillLevel.Beginner);
        Assert.True(ok, code);
        await BuildBlinkCircuit(page);

        foreach (var a in new[] { "🎓 تحدي لطلاب فصلي", "Blink D13", "Light the LED", "", "", "⭐⭐ متوسط", "50", "✅ يساعد على طول", "✅ ابنيها من حلّي (تقدر تعدّلها)" })
            HostPlatform.Answers.Enqueue(a);
        await Main(() => TestEnv.Field<Button>(page, "TeacherChallengeBtn").SendClicked());
        await Until(() => HostPlatform.CurrentPage is GuidedStepsEditorPage, "guided steps editor");
        await Main(() => Btn(HostPlatform.CurrentPage!, "💾 حفظ الخطوات").SendClicked());
        await Until(() => HostPlatform.Alerts.Any(a => a.Title == "تم النشر 🎉"), "published");

        var cc = Assert.Single(await ClassroomService.Instance.GetCircuitChallengesAsync(code));
        Assert.Equal(("Blink D13", "Light the LED", 2, 50), (cc.Title, cc.Desc, cc.Difficulty, cc.MaxGrade));
        Assert.Equal(1, cc.RequiredComponents["LedComponent"]);
        Assert.NotEmpty(cc.GuidedSteps);
        Assert.Contains("D13=1", cc.ExpectedBehavior);
    }
}
