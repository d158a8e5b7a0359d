using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;
using ArduinoExporter = CylaRex.CaldeLix.Engine.ArduinoExporter;

namespace CylaRex.Views;

public partial class CaldeLixPage
{
    // Learning to Act (think track)
    //
    // Rules for a small robot are evolved on the training corridors: every
    // generation is shown driving, the best rule is read back in words, set
    // beside the person's own rule, tried on a corridor neither has seen, and
    // written out as an Arduino sketch for the robot's pins.

    /// <summary>
    /// Evolve rules. Every generation's runs are shown as ghosts, then the best
    /// rule of that generation drives the course.
    /// </summary>
    async void OnThinkEvolve(object s, TappedEventArgs e)
    {
        if (_busy) return;
        if (_thinkTrack < 0) ShowThinkTrack(0);
        SetBusy(true);
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;
        try
        {
            // Cycles through the fixed seeds, so each press starts from a different but repeatable
            // population.
            var seed = RuleEvolution.ShowSeeds[_evoRuns++ % RuleEvolution.ShowSeeds.Length];
            var evo  = new RuleEvolution(ThinkTrack.Training, seed, 50);
            // Cleared before the run, so the compare, unseen and export actions stay unavailable
            // until this run solves. If it is cancelled or fails, they stay off.
            _evo = null;
            _evoAttempts = 0;

            ThinkCompareCard.IsVisible = ThinkRealCard.IsVisible = false;
            ThinkGenLbl.IsVisible = ThinkAiRuleBox.IsVisible = true;
            ThinkAiRuleLines.Children.Clear();
            await ScrollToAsync(ThinkSceneCard);

            var track = CurrentThinkTrack;
            var solved = false;
            for (var gen = 1; gen <= 30 && !solved; gen++)
            {
                // Copied before the background run, so the ghosts shown belong to the generation
                // that is then scored.
                var pop = evo.Population.ToList();   // each generation is the kids of the last

                // ALL the kids at once: every one tries the course.
                var runs = await Task.Run(() => pop.Select(r => ThinkSim.Run(track, r.Decide)).ToList(), ct);
                ThinkGenLbl.Text   = $"الجيل {gen}";
                _flowEvolve.Light((gen == 1 ? "v1" : "v2", null));
                ThinkStatusLbl.Text = gen == 1
                    ? "الجيل الأول: 50 روبوت بسطور عشوائية. ولا واحد يعرف حاجة."
                    : $"الجيل {gen}: ولاد أحسن روبوتات الجيل اللي فات، كل واحد باختلاف صغير.";
                await PlayGhostsAsync(runs, ct);

                // Then they are scored and the best one is picked.
                _flowEvolve.Light(("v3", null));
                // Scoring and training run on the same RuleEvolution the next loop pass reads.
                // This is awaited before the loop continues, so the two never overlap.
                var (passed, best) = await Task.Run(() => EvolveOnce(evo), ct);
                // Counts every run this generation cost: each rule of the population on each
                // training corridor from each start. The finish message reports this total.
                _evoAttempts += evo.PopulationSize * ThinkTrack.Training.Count * RuleEvolution.Starts.Length;

                // Every training corridor finished by the pruned best rule is not enough on its
                // own. The evolution must also report itself solved before the loop stops and the
                // compare cards open.
                solved = passed == ThinkTrack.Training.Count && evo.Solved;
                _flowEvolve.Light(("v4", solved));
                ShowAiLines(ThinkAiRuleLines, best);
                ThinkStatusLbl.Text = solved
                    ? $"الجيل {gen}: لقى قاعدة بتعدّي التلات ممرات!"
                    : $"الجيل {gen}: أحسن روبوت عدّى {passed} من {ThinkTrack.Training.Count} ممرات.";
                if (InEngineerHost)
                    ThinkGenLbl.Text = $"الجيل {gen} · النتيجة {F2(evo.BestScore)} من {F2(evo.MaxScore)}";

                // and then it is driven, so the finish is always shown.
                var finish = await Task.Run(() => ThinkSim.Run(track, best.Decide), ct);
                await PlayAsync(new[] { (finish.Path, true) }, ct, fast: true);
            }

            if (solved)
            {
                _evo = evo;
                ThinkGenLbl.Text = $"اتعلّم في {evo.Generation} أجيال";
                ThinkStatusLbl.Text = $"محدش قاله ولا قاعدة. جرّب {_evoAttempts} مرة في ثواني، وكتب قاعدته بنفسه.";
                ThinkEvolveLbl.Text = "خلّيه يفكّر من الأول";
                ThinkCompareCard.IsVisible = ThinkRealCard.IsVisible = true;
                RefreshThinkCompare(null);
                SoundService.PlayGentle();
                CompleteStage(SharedStage("think"));
            }
            else
            {
                ThinkStatusLbl.Text = $"بعد {30} جيل لسه ما لقاش قاعدة للتلات ممرات. دوس تاني يجرّب من بداية مختلفة.";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { CrashLogger.Write("CaldeLixPage.OnThinkEvolve", ex); }
        finally { SetBusy(false); }
    }

    /// <summary>One generation. Pure, so it runs on a thread.</summary>
    static (int passed, RuleSet best) EvolveOnce(RuleEvolution evo)
    {
        // NextGeneration scores the population, keeps the best so far and breeds the next one.
        evo.NextGeneration();

        var best = evo.Best;
        var passed = ThinkTrack.Training.Count(t => ThinkSim.Run(t, best.Decide).Finished);
        return (passed, best);
    }

    static void ShowAiLines(VerticalStackLayout host, RuleSet rules)
    {
        host.Children.Clear();
        foreach (var line in rules.LinesAr())
            host.Children.Add(new Label { Text = line, Style = (Style)Application.Current.Resources["TileTitle"],
                                          FontSize = 14, TextColor = Token("Silkscreen") });
    }

    void RefreshThinkCompare(
        (RunResult mine, RunResult ai)? unseen)
    {
        // Until a rule has solved the training corridors there is no AI rule to compare against.
        if (_evo == null) return;

        var mine = MyRuleSet();
        var ai   = _evo.Best;
        ShowAiLines(ThinkMyLines, mine);
        ShowAiLines(ThinkAiLines, ai);

        ThinkCompareRows.Children.Clear();
        ThinkCompareRows.Children.Add(CompareHeader());
        foreach (var track in ThinkTrack.Training)
            ThinkCompareRows.Children.Add(CompareRow(track.NameAr,
                ThinkSim.Run(track, mine.Decide), ThinkSim.Run(track, ai.Decide)));
        if (unseen.HasValue)
            ThinkCompareRows.Children.Add(CompareRow(ThinkTrack.Unseen.NameAr,
                unseen.Value.mine, unseen.Value.ai));

        ThinkInsightLbl.Text = Insight(mine, ai, unseen);
    }

    static View CompareHeader()
    {
        var g = CompareGrid();
        g.Add(Cell("", header: true), 0, 0);
        g.Add(Cell("قاعدتك", header: true), 1, 0);
        g.Add(Cell("قاعدته", header: true), 2, 0);
        return g;
    }

    static View CompareRow(string name, RunResult mine, RunResult ai)
    {
        string Short(RunResult r) => r.Finished ? "عدّى" : "وقف عند " + Pct(r.Percent);
        var g = CompareGrid();
        g.Add(Cell(name, header: false, dim: true), 0, 0);
        g.Add(Cell(Short(mine), header: false), 1, 0);
        g.Add(Cell(Short(ai), header: false), 2, 0);
        return g;
    }

    static Grid CompareGrid() => new()
    {
        ColumnSpacing = 8,
        ColumnDefinitions =
        {
            new ColumnDefinition(new GridLength(1.3, GridUnitType.Star)),
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Star),
        },
    };

    static Label Cell(string text, bool header, bool dim = false) => new()
    {
        Text = text,
        Style = (Style)Application.Current.Resources[header ? "TileTitle" : "BodyText"],
        FontSize = 13.5,
        TextColor = Token(dim ? "SilkscreenDim" : "Silkscreen"),
    };

    /// <summary>
    /// What just happened, in words: how long each rule is, which side sensor
    /// the AI's rule relies on if it uses only one, and how both rules did on
    /// the unseen track.
    /// </summary>
    string Insight(RuleSet mine, RuleSet ai, (RunResult mine, RunResult ai)? unseen)
    {
        string lines(int n) => n == 1 ? "سطر" : "سطور";
        string tries(int n) => n == 1 ? "مرة" : "مرات";

        var parts = new List<string>();
        // The catch-all line is not stored in Rules, so both counts add one for it.
        var myLen = mine.Rules.Count + 1;          // + the catch-all
        var aiLen = ai.Rules.Count + 1;
        parts.Add(_myTries == 0
            ? $"قاعدتك فيها {myLen} {lines(myLen)}، وإنت لسه ما جرّبتهاش. هو كتب {aiLen} {lines(aiLen)} لوحده."
            : $"إنت كتبت {myLen} {lines(myLen)} وجرّبت {_myTries} {tries(_myTries)}. هو كتب {aiLen} {lines(aiLen)} لوحده.");

        // Which sensors does the AI's whole rule use? (0 is the left one, 1 the front one.)
        var used = ai.Rules.SelectMany(r => r.When).Select(c => c.Sensor).Distinct().ToList();
        // A rule that reads only the front sensor (1) is not treated as following an obstacle.
        // Only a single side sensor gets the obstacle-following message.
        if (used.Count == 1 && used[0] != 1)
        {
            var near = used[0] == 0 ? "الشمال" : "اليمين";
            parts.Add($"بص على قاعدته: بتستخدم حساس {near} بس، ومش مهتمة باللي قدّامها. يعني اخترع طريقة «امشي جنب العائق»: يفضل على مسافة ثابتة من عائق {near} ويمشي معاه لحد ما يخرج. الطريقة دي ليها اسم في الروبوتات: «تتبّع العائق»، وهو لقاها لوحده من التجربة.");
        }
        else
        {
            parts.Add("بص على قاعدته: يمكن تكون غريبة ومش هي اللي كنت هتكتبها، بس بتشتغل. هو مش بيفكّر زيّنا، هو بيجرّب ويحتفظ باللي نجح.");
        }

        if (unseen is { } u)
        {
            if (u.ai.Finished && !u.mine.Finished)
                parts.Add("وعلى الممر الجديد اللي ولا حد فيكم شافه: قاعدته عدّت، وقاعدتك لأ.");
            else if (u.ai.Finished && u.mine.Finished)
                parts.Add("وعلى الممر الجديد الاتنين عدّوا. برافو عليك!");
            else if (!u.ai.Finished && u.mine.Finished)
                parts.Add("وعلى الممر الجديد قاعدتك عدّت وقاعدته لأ! هو اتعلّم على قد الممرات اللي جرّب فيها بس. عشان يبقى أشطر لازم يتدرّب على ممرات أكتر ومختلفة.");
            else
                parts.Add("وعلى الممر الجديد ولا واحد فيكم عدّى. الذكاء الاصطناعي اتعلّم على قد الممرات اللي جرّب فيها بس. عشان يبقى أشطر لازم يتدرّب على ممرات أكتر ومختلفة.");
        }
        else
        {
            parts.Add("دلوقتي الاختبار الحقيقي: ممر جديد ما حدش فيكم شافه.");
        }

        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Your rule and the AI's rule driven down the unseen track at the same time.
    /// </summary>
    async void OnThinkUnseen(object s, TappedEventArgs e)
    {
        if (_busy || _evo == null) return;
        SetBusy(true);
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;
        try
        {
            var mine = MyRuleSet();
            var ai   = _evo.Best;
            // Both rules run on the unseen corridor before anything is drawn, so the playback
            // starts with both paths complete.
            var (rMine, rAi) = await Task.Run(() =>
                (ThinkSim.Run(ThinkTrack.Unseen, mine.Decide, true),
                 ThinkSim.Run(ThinkTrack.Unseen, ai.Decide, true)), ct);

            // -1 selects the unseen corridor in the scene, in place of a training one.
            ShowThinkTrack(-1);
            await ScrollToAsync(ThinkSceneCard);
            ThinkStatusLbl.Text = "ممر جديد ما حدش فيكم شافه. الأبيض = قاعدتك، والتاني = قاعدته.";
            await PlayAsync(new[] { (rMine.Path, false), (rAi.Path, true) }, ct);
            ThinkStatusLbl.Text = $"{Describe(rMine, "قاعدتك")}\n{Describe(rAi, "قاعدته")}";
            // Passing the unseen results adds the unseen row to the table and switches the insight
            // to the ending that matches them.
            RefreshThinkCompare((rMine, rAi));
            SoundService.PlayGentle();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { CrashLogger.Write("CaldeLixPage.OnThinkUnseen", ex); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Drive the scene along recorded paths together, all of them moving at
    /// once, until the longest one ends.
    /// </summary>
    async Task PlayAsync(IReadOnlyList<(IReadOnlyList<P2> Path, bool Solid)> robots,
                         CancellationToken ct, bool fast = false,
                         Action<ThinkRobot>? onFrame = null)
    {
        _thinkScene.GhostPaths   = robots.Select(r => r.Path).ToList();
        _thinkScene.GhostCrashed = Array.Empty<bool>();

        // Max throws on an empty list, so callers must pass at least one robot.
        var longest = robots.Max(r => r.Path.Count);

        // Fast playback moves three points per frame instead of one.
        var step = fast ? 3 : 1;
        // Starts at the second point so the first frame already has a step behind it for the
        // heading. The last frame is clamped to the final point, so every path ends drawn in full
        // even when the step overshoots.
        for (var i = 1; ; i += step)
        {
            var at = Math.Min(i, longest - 1);
            _thinkScene.PathLimit = at + 1;
            _thinkScene.Robots = robots.Select(r =>
            {
                // Shorter paths stay parked on their last point while longer ones keep moving.
                var k = Math.Min(at, r.Path.Count - 1);
                return new ThinkMarker(r.Path[k], HeadingAt(r.Path, k), r.Solid, robots.Count == 1);
            }).ToList();
            ThinkView.Invalidate();
            if (onFrame != null)
            {
                var k = Math.Min(at, robots[0].Path.Count - 1);
                onFrame(new ThinkRobot(robots[0].Path[k], HeadingAt(robots[0].Path, k)));
            }
            if (at >= longest - 1) break;
            await Task.Delay(16, ct);
        }
    }

    /// <summary>Many ground robots at once, as pale ghosts - one per attempt.</summary>
    async Task PlayGhostsAsync(IReadOnlyList<RunResult> runs, CancellationToken ct)
    {
        // Solid markers are cleared, so the scene draws only the ghosts during the race.
        _thinkScene.Robots = Array.Empty<ThinkMarker>();      // only the ghosts race
        _thinkScene.GhostPaths   = runs.Select(r => r.Path).ToList();
        _thinkScene.GhostCrashed = runs.Select(r => r.End == RunEnd.Crashed).ToList();

        // Max throws if the generation produced no runs, so the population must never be empty
        // here.
        var longest = runs.Max(r => r.Path.Count);
        // Spreads the ghost race over about 90 frames at most, never fewer than two points per
        // frame: a longest path of 450 points gives a step of 5, and one of 100 points gives a
        // step of 2.
        var step = Math.Max(2, (int)Math.Ceiling(longest / 90.0));
        for (var limit = 2; ; limit += step)
        {
            _thinkScene.PathLimit = limit;
            ThinkView.Invalidate();
            if (limit >= longest) break;
            await Task.Delay(16, ct);
        }
        // The finished race is held briefly. PathLimit is then lifted so later frames draw the
        // full paths.
        await Task.Delay(400, ct);
        // Lifted so whole paths draw until the next PlayAsync sets its own limit.
        _thinkScene.PathLimit = int.MaxValue;
    }

    /// <summary>
    /// The robot's heading where it stands, read off the step it just took;
    /// 0 where it did not move at all.
    /// </summary>
    static double HeadingAt(IReadOnlyList<P2> path, int k)
    {
        // At k = 0 this reads the step from point 0 to point 1, so the first frame already faces
        // the way the robot is about to go.
        var from = Math.Max(0, k - 1);
        var to   = Math.Min(path.Count - 1, Math.Max(k, 1));
        var d = path[to] - path[from];
        // A zero step would make Atan2 return an arbitrary angle, so a standing robot is given
        // heading 0.
        return d.Length < 1e-6 ? 0 : Math.Atan2(d.Y, d.X);
    }

    /// <summary>
    /// The rule the AI wrote, as an Arduino sketch for the chosen robot pins.
    /// </summary>
    string ThinkRobotSketch()
    {
        if (_evo != null)
            return ArduinoExporter.GenerateRuleRobot(_evo.Best, $"Rule written by the AI (evolution, generation {_evo.Generation})", ThinkPinsView.Pins);
        // An empty sketch is returned when no rule has been evolved. Both export handlers also
        // return early in that case.
        return "";
    }

    // ---------- a ground robot, not a sketch to type ----------

    async void OnThinkRealUpload(object s, TappedEventArgs e)
    {
        if (_evo == null) return;
        await UploadOrShareAsync(ThinkRobotSketch(), ThinkRealUploadBtn, ThinkRealUploadLbl);
    }

    async void OnThinkRealCopy(object s, TappedEventArgs e)
    {
        if (_evo == null) return;
        await CopySketchAsync(ThinkRobotSketch(), ThinkRealCopyLbl);
    }

    public System.Windows.Input.ICommand RemoveExampleCommand { get; }
    public System.Windows.Input.ICommand OpenLessonCommand { get; }

    void SetThinkBusy(bool busy)
    {
        foreach (var v in new View[] { StageThinkTab, ThinkAddRuleBtn, ThinkTryBtn, ThinkEvolveBtn, ThinkUnseenBtn })
            v.IsEnabled = !busy;
        foreach (var b in _thinkTabs) b.IsEnabled = !busy;
        foreach (var row in ThinkRuleRows.Children.OfType<Border>())
        {
            if (row.Content is FlexLayout f)
                foreach (var pill in f.Children.OfType<Border>()) pill.IsEnabled = !busy;
        }
        // Re-enabling honours the five-line cap on the person's own rule instead of turning the
        // add button back on unconditionally.
        if (!busy) ThinkAddRuleBtn.IsEnabled = _myLines.Count < 5;
    }
}
