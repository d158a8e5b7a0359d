// CaldeLix AI lab and the maze lab (issue 10): the Explorer's stop/go perceptron and toy
// sorter, the sign network, the PID line lab, flood fill and the wall follower.
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Maze;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Host;
using CylaRex.Views;
using Xunit;

namespace CylaRex.Tests;

public class CaldeLixTests
{
    static Task<T> Main<T>(Func<T> f) => HostPlatform.RunOnMain(() => Task.FromResult(f()));

    static async Task Until(Func<bool> cond, string what, int ms = 30000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!await Main(cond))
        {
            if (DateTime.UtcNow > end) Assert.Fail("timed out waiting for: " + what);
            await Task.Delay(40);
        }
    }

    static async Task<CaldeLixPage> Page()
    {
        TestEnv.Init();
        return await Main(() => { var p = new CaldeLixPage(); HostPlatform.Show(p); return p; });
    }

    static bool Busy(CaldeLixPage p) => TestEnv.Field<bool>(p, "_busy");

    [Fact]
    public async Task Explorer_PerceptronTaughtStopGo_SeparatesTheSixSpots()
    {
        var page = await Page();
        for (int i = 0; i < 6; i++)
        {
            int spot = await Main(() => TestEnv.Field<List<int>>(page, "_exQueue")[TestEnv.Field<int>(page, "_exAsked")]);
            await Main(() => TestEnv.Invoke(page, spot < 3 ? "OnExplorerStop" : "OnExplorerGo", null, null));
            await Until(() => TestEnv.Field<int>(page, "_exAsked") == i + 1 && !Busy(page), "answer " + (i + 1));
        }
        var brain = await Main(() => TestEnv.Field<Perceptron>(page, "_ep"));
        for (int spot = 0; spot < 6; spot++)
            Assert.Equal(spot < 3, brain.Predict(new[] { spot }));
    }

    [Fact]
    public async Task Explorer_SortLab_LearnsTheTaughtRule_AndSortsAnUnseenToy()
    {
        var page = await Page();
        var scene = await Main(() => TestEnv.Field<SortSceneDrawable>(page, "_sortScene"));
        for (int i = 0; i < SortLab.Teach.Count; i++)
        {
            var toy = await Main(() => scene.Current!);
            await Main(() => TestEnv.Invoke(page, toy.Round ? "OnExSortRight" : "OnExSortLeft", null, null));
            await Until(() => TestEnv.Field<List<(Thing, bool)>>(page, "_sortExamples").Count == i + 1 && !Busy(page), "toy " + i);
        }
        Assert.Equal(new SortRule(ThingFeature.Round, true), await Main(() => TestEnv.Field<SortRule?>(page, "_sortBrain")));

        await Main(() => TestEnv.Invoke(page, "OnExSortRun", null, null));
        await Until(() => !Busy(page) && TestEnv.Field<Thing?>(page, "_sortTrying") != null, "sorted a toy");
        var tried = await Main(() => TestEnv.Field<Thing?>(page, "_sortTrying")!);
        Assert.Contains(tried, SortLab.Unseen);
        Assert.Equal(tried.Round, await Main(() => TestEnv.Field<bool>(page, "_sortGuessRight")));
    }

    [Fact]
    public async Task Signs_NetworkTrainsOnDrawnSigns_AndRecognisesANewOne()
    {
        var page = await Page();
        var pad = await Main(() => TestEnv.Field<SignPadDrawable>(page, "_signPad"));
        var kids = SignLab.OtherKids;
        string[] teach = { "OnSignTeachRight", "OnSignTeachLeft", "OnSignTeachStop" };
        foreach (var sign in new[] { Sign.Right, Sign.Left, Sign.Stop })
            foreach (var d in kids.Where(k => k.Label == sign).Take(3))
                await Main(() => { d.Cells.CopyTo(pad.Cells, 0); return TestEnv.Invoke(page, teach[(int)sign], null, null); });

        await Main(() => TestEnv.Invoke(page, "OnSignTrain", null, null));
        await Until(() => TestEnv.Field<Mlp?>(page, "_signBrain") != null && !Busy(page), "sign network trained", 60000);

        var unseenRight = kids.Where(k => k.Label == Sign.Right).Skip(3).First();
        var guess = await Main(() =>
        {
            unseenRight.Cells.CopyTo(pad.Cells, 0);
            TestEnv.Invoke(page, "ShowSignGuess");
            return TestEnv.Field<Label>(page, "SignGuessLbl").Text;
        });
        Assert.Contains(SignLab.NamesAr[(int)Sign.Right], guess);
        Assert.True(SignLab.CountCorrect(await Main(() => TestEnv.Field<Mlp?>(page, "_signBrain")!), kids) > kids.Count / 2);
    }

    [Fact]
    public void PidLab_DefaultGains_LapTheLineTrack()
    {
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        var gains = (PidGains)typeof(CaldeLixPage).GetField("DefaultGains", flags)!.GetValue(null)!;
        var speed = (float)typeof(CaldeLixPage).GetField("DefaultSpeed", flags)!.GetValue(null)!;
        var run = new PidRun(LineTrack.Default(), gains, speed).RunToEnd();
        Assert.Equal(LineRunState.Lap, run.State);
    }

    [Fact]
    public void Maze_FloodFillReachesTheGoal_AndTheSpeedRunIsShorter()
    {
        var maze = MazeGrid.Generate(6, 6, 1);
        maze.AddIslands(2, 7);
        var ff = new FloodFillSolver(maze);
        Assert.Equal(FloodEvent.ReachedGoal, ff.RunPhase().Event);
        Assert.Equal(FloodEvent.ReachedStart, ff.RunPhase().Event);
        var path = ff.SpeedRunPath()!;
        Assert.Equal(maze.Goal, path[^1]);
        Assert.True(path.Count - 1 < ff.StepsToGoal + ff.StepsBack);
        Assert.True(path.Count - 1 <= ff.StepsToGoal);
    }

    [Fact]
    public void Maze_WallFollowerShortenedPath_ReplaysToTheGoal()
    {
        var maze = MazeGrid.Generate(6, 6, 3);
        var wf = new WallFollower(maze, "RFL");
        for (int i = 0; i < 500 && wf.Finished == null; i++) wf.Step();
        Assert.Equal(FollowOutcome.ReachedGoal, wf.Finished);
        var shortPath = PathShortener.Reduce(Moves.Text(wf.Path));
        var replay = PathShortener.Replay(maze, shortPath);
        Assert.True(replay.Reached);
        Assert.True(replay.Cells.Count - 1 <= wf.Steps);
        Assert.Equal(maze.ShortestPathLength(), replay.Cells.Count - 1);
    }
}
