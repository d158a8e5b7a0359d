// CaldeLix AI lab and the maze lab: the Explorer's stop/go perceptron and toy
// sorter, the sign network, the PID line lab, flood fill and the wall follower.
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Maze;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Host;
using CylaRex.Views;
using Xunit;
using static CylaRex.Tests.TestEnv;

namespace CylaRex.Tests;

/// <summary>
/// Drives the lab pages through their private handlers and fields by reflection. Every step runs on
/// the main thread, and a step waits until the page is no longer busy before the next one starts.
/// </summary>
public class CaldeLixTests
{
    /// <summary>
    /// The page is built and shown inside Main, so it is created on the main thread.
    /// </summary>
    static async Task<CaldeLixPage> Page()
    {
        TestEnv.Init();
        return await Main(() => { var p = new CaldeLixPage(); HostPlatform.Show(p); return p; });
    }

    /// <summary>
    /// Reads the page's private _busy flag. The tests wait for it to clear before they read any
    /// results.
    /// </summary>
    static bool Busy(CaldeLixPage p) => TestEnv.Field<bool>(p, "_busy");

    [Fact]
    public async Task Explorer_PerceptronTaughtStopGo_SeparatesTheSixSpots()
    {
        var page = await Page();
        for (int i = 0; i < 6; i++)
        {
            // The page chooses the order of the spots: the next spot is the one at index _exAsked
            // in _exQueue. Spots 0–2 are answered Stop and 3–5 Go; for example, a queue starting
            // with 4 gets Go first.
            int spot = await Main(() => TestEnv.Field<List<int>>(page, "_exQueue")[TestEnv.Field<int>(page, "_exAsked")]);
            await Main(() => TestEnv.Invoke(page, spot < 3 ? "OnExplorerStop" : "OnExplorerGo", null, null));
            // Waits until the answer is counted and the page is idle; otherwise the next read
            // would see the same spot again.
            await Until(() => TestEnv.Field<int>(page, "_exAsked") == i + 1 && !Busy(page), "answer " + (i + 1));
        }
        var brain = await Main(() => TestEnv.Field<Perceptron>(page, "_ep"));
        // Predict must give true (stop) for spots 0, 1 and 2, and false for 3, 4 and 5.
        for (int spot = 0; spot < 6; spot++)
            Assert.Equal(spot < 3, brain.Predict(new[] { spot }));
    }

    [Fact]
    public async Task Explorer_SortLab_LearnsTheTaughtRule_AndSortsAnUnseenToy()
    {
        var page = await Page();
        var scene = await Main(() => TestEnv.Field<SortSceneDrawable>(page, "_sortScene"));
        // One toy per teaching example: round toys go right, all others go left. The rule the page
        // should learn is therefore "Round means right".
        for (int i = 0; i < SortLab.Teach.Count; i++)
        {
            var toy = await Main(() => scene.Current!);
            await Main(() => TestEnv.Invoke(page, toy.Round ? "OnExSortRight" : "OnExSortLeft", null, null));
            await Until(() => TestEnv.Field<List<(Thing, bool)>>(page, "_sortExamples").Count == i + 1 && !Busy(page), "toy " + i);
        }
        Assert.Equal(new SortRule(ThingFeature.Round, true), await Main(() => TestEnv.Field<SortRule?>(page, "_sortBrain")));

        await Main(() => TestEnv.Invoke(page, "OnExSortRun", null, null));
        // The run is finished once the page is idle and has a toy in _sortTrying.
        await Until(() => !Busy(page) && TestEnv.Field<Thing?>(page, "_sortTrying") != null, "sorted a toy");
        var tried = await Main(() => TestEnv.Field<Thing?>(page, "_sortTrying")!);
        Assert.Contains(tried, SortLab.Unseen);
        // The page's guess about the side must match the toy's Round flag.
        Assert.Equal(tried.Round, await Main(() => TestEnv.Field<bool>(page, "_sortGuessRight")));
    }

    [Fact]
    public async Task Signs_NetworkTrainsOnDrawnSigns_AndRecognisesANewOne()
    {
        var page = await Page();
        var pad = await Main(() => TestEnv.Field<SignPadDrawable>(page, "_signPad"));
        var kids = SignLab.OtherKids;
        string[] teach = { "OnSignTeachRight", "OnSignTeachLeft", "OnSignTeachStop" };
        // Three drawings of each sign are copied onto the pad and taught. teach[(int)sign] only
        // picks the right handler if Sign.Right, Sign.Left and Sign.Stop are 0, 1 and 2, in the
        // array's order.
        foreach (var sign in new[] { Sign.Right, Sign.Left, Sign.Stop })
            foreach (var d in kids.Where(k => k.Label == sign).Take(3))
                await Main(() => { d.Cells.CopyTo(pad.Cells, 0); return TestEnv.Invoke(page, teach[(int)sign], null, null); });

        await Main(() => TestEnv.Invoke(page, "OnSignTrain", null, null));
        // Training gets a 60 s limit instead of Until's default.
        await Until(() => TestEnv.Field<Mlp?>(page, "_signBrain") != null && !Busy(page), "sign network trained", 60000);

        // The fourth Right drawing, which was skipped during teaching, so the network has never
        // seen it.
        var unseenRight = kids.Where(k => k.Label == Sign.Right).Skip(3).First();
        var guess = await Main(() =>
        {
            unseenRight.Cells.CopyTo(pad.Cells, 0);
            TestEnv.Invoke(page, "ShowSignGuess");
            return TestEnv.Field<Label>(page, "SignGuessLbl").Text;
        });
        Assert.Contains(SignLab.NamesAr[(int)Sign.Right], guess);
        // Requires more than half of all the drawings to be recognised. Because of integer
        // division, 20 drawings need 11 correct, and 21 drawings also need 11.
        Assert.True(SignLab.CountCorrect(await Main(() => TestEnv.Field<Mlp?>(page, "_signBrain")!), kids) > kids.Count / 2);
    }

    // "Clear" while a drive tap is still stepping: the moments are gone and stay gone.
    [Fact]
    public async Task Think_ClearDuringDriveTap_KeepsNoMoments()
    {
        var page = await Page();
        var drive = await Main(() => TestEnv.Field<List<CorridorExample>>(page, "_drive"));
        // Both handlers run in one main-thread call, so Clear comes before the drive tap can take
        // a single step.
        await Main(() =>
        {
            TestEnv.Invoke(page, "OnThinkDriveForward", null, null);
            TestEnv.Invoke(page, "OnThinkDriveClear", null, null);
        });
        // Waits until the drive animation is over, so any step that came late would already show
        // in the list.
        await Until(() => !TestEnv.Field<bool>(page, "_driveAnimating"), "the drive tap");
        // The list is copied on the main thread, so it is not read while the page might still
        // change it.
        Assert.Empty(await Main(() => drive.ToList()));
        Assert.StartsWith("لسه ما سقتش", await Main(() => TestEnv.Field<Label>(page, "ThinkDriveStatusLbl").Text));
    }

    // Two quick taps on "copy the code": the label still returns to its own text.
    [Fact]
    public async Task CopySketch_TwoQuickTaps_LabelReturns()
    {
        var page = await Page();
        var label = await Main(() => TestEnv.Field<Label>(page, "RealCopyLbl"));
        var original = await Main(() => label.Text);
        await Main(() => TestEnv.Invoke(page, "OnRealRobotCopy", null, null));
        await Until(() => label.Text == "اتنسخ!", "copied shown");
        await Main(() => TestEnv.Invoke(page, "OnRealRobotCopy", null, null));
        // The test expects the label to go back to its own text within 2.5 s of the second tap.
        await Task.Delay(2500);
        Assert.Equal(original, await Main(() => label.Text));
    }

    [Fact]
    public async Task PidLab_DefaultGains_LapTheLineTrack()
    {
        TestEnv.Init();
        // Built with PidHardware.Lab, so the page opens on the PID stage.
        var page = await Main(() => { var p = new CaldeLixPage(PidHardware.Lab); HostPlatform.Show(p); return p; });
        await Until(() => TestEnv.Field<VerticalStackLayout>(page, "PidStage").IsVisible, "the PID stage");
        await Main(() => TestEnv.Invoke(page, "OnPidRun", null, null));
        await Until(() => !Busy(page), "the PID run", 60000);
        // The result starts with U+2066 (left-to-right isolate) followed by "lap ".
        Assert.StartsWith("\u2066lap ", await Main(() => TestEnv.Field<Label>(page, "PidResultLbl").Text));

        // Twiddle from the defaults: the replay runs on the sliders, which must hold the rounded best.
        Slider S(string n) => TestEnv.Field<Slider>(page, n);
        // Reads the default gains and speed before Twiddle, because Twiddle changes the sliders.
        var (start, speed) = await Main(() => (new PidGains(S("KpSlider").Value, S("KiSlider").Value, S("KdSlider").Value), (float)S("SpeedSlider").Value));
        await Main(() => TestEnv.Invoke(page, "OnTwiddle", null, null));
        await Until(() => !Busy(page), "Twiddle and its replay", 120000);
        // Runs Twiddle again outside the page: same start, the page's own RunRecorded as the cost,
        // and 30 trials. The sliders can only match the rounded best if the page ran the same 30
        // trials and each run repeats exactly.
        var tw = new Twiddle(start, g => ((PidRun)TestEnv.Invoke(page, "RunRecorded", g, speed, new List<(float, float)>())!).Cost);
        for (int i = 0; i < 30; i++) tw.NextTrial();
        Assert.Equal(TestEnv.Invoke(page, "RoundGains", tw.Best), await Main(() => new PidGains(S("KpSlider").Value, S("KiSlider").Value, S("KdSlider").Value)));
    }

    // The maze lab as CaldeLixPage opens it, at the Trainer level (flood fill and wall follow).
    static async Task<MazeLabPage> Maze()
    {
        TestEnv.Init();
        return await Main(() => { var p = new MazeLabPage(CaldeLixLevel.Trainer); HostPlatform.Show(p); return p; });
    }

    /// <summary>
    /// Calls a private handler with a null sender and null arguments, in place of a real tap.
    /// </summary>
    static Task Tap(MazeLabPage p, string handler) => Main(() => TestEnv.Invoke(p, handler, null, null));

    // The robot stands still: no run, no animation, nothing busy.
    static bool Idle(MazeLabPage p) => !TestEnv.Field<bool>(p, "_running") && !TestEnv.Field<bool>(p, "_busy")
        && TestEnv.Field<System.Collections.IList>(p, "_tweens").Count == 0;

    // Waits out a playback and checks the robot stands on the goal; gives the path's step count.
    static async Task<int> PlayedToGoal(MazeLabPage p)
    {
        // A null _playback means the replay queue has been used up.
        await Until(() => Idle(p) && TestEnv.Field<Queue<(int, int)>?>(p, "_playback") == null, "the playback", 60000);
        return await Main(() =>
        {
            var scene = TestEnv.Field<MazeSceneDrawable>(p, "_scene");
            // The robot's position is truncated to whole cells and must be the goal cell.
            Assert.Equal(TestEnv.Field<MazeGrid>(p, "_maze").Goal, ((int)scene.Robot.X, (int)scene.Robot.Y));
            // FinalPath includes the start cell, so a path of 5 cells counts as 4 steps.
            return scene.FinalPath.Count - 1;
        });
    }

    [Fact]
    public async Task Maze_FloodFillReachesTheGoal_AndTheSpeedRunIsShorter()
    {
        var page = await Maze();
        var ff = await Main(() => TestEnv.Field<FloodFillSolver>(page, "_ff"));
        await Tap(page, "OnRunClicked");
        // The first run explores out to the goal; once the robot is idle the solver should be
        // heading home.
        await Until(() => Idle(page) && ff.Phase != FloodPhase.ToGoal, "the way out", 90000);
        Assert.Equal(FloodPhase.ToStart, ff.Phase);
        await Tap(page, "OnRunClicked");
        // The second run brings the robot back home; only after that is the speed run enabled.
        await Until(() => Idle(page) && ff.Phase != FloodPhase.ToStart, "the way home", 90000);
        Assert.True(await Main(() => TestEnv.Field<Border>(page, "SpeedRunBtn").IsEnabled));

        await Tap(page, "OnSpeedRun");
        var run = await PlayedToGoal(page);
        // The speed run must be shorter than the explore round trip and no longer than the trip
        // out.
        Assert.True(run < ff.StepsToGoal + ff.StepsBack);
        Assert.True(run <= ff.StepsToGoal);
    }

    [Fact]
    public async Task Maze_WallFollowerShortenedPath_ReplaysToTheGoal()
    {
        var page = await Maze();
        await Tap(page, "OnWallTab");
        var wf = await Main(() => TestEnv.Field<WallFollower>(page, "_wf"));
        await Tap(page, "OnRunClicked");
        // Finished stays null while the follower is still walking.
        await Until(() => Idle(page) && wf.Finished != null, "the wall follower", 90000);
        Assert.Equal(FollowOutcome.ReachedGoal, wf.Finished);
        Assert.True(await Main(() => TestEnv.Field<Border>(page, "ShortenBtn").IsEnabled));

        await Tap(page, "OnShorten");
        await Until(() => TestEnv.Field<Border>(page, "ReplayBtn").IsEnabled, "the shortened path", 60000);
        await Tap(page, "OnReplay");
        var replay = await PlayedToGoal(page);
        // The shortened replay must take fewer steps than the wall follower's own walk.
        Assert.True(replay < wf.Steps);
    }
}
