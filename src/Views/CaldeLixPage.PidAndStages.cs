/*
 * Runs the Twiddle search for PID gains and builds the per-level progress display. OnTwiddle
 * scores the user's current gains first, then runs 30 further trials. Each trial's score is
 * computed off the UI thread, then logged, drawn and, when it improves, pushed to the sliders.
 * InitProgress must run before the stage and end-card methods, because it creates the marks,
 * labels and card they update. Stage completion flows through LabProgress. CompleteStage, the
 * intro's Completed handler and PlaceEndCard all call RefreshEndCard, which rebuilds the card from
 * LabProgress state each time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.Services;
using ArduinoExporter = CylaRex.CaldeLix.Engine.ArduinoExporter;

namespace CylaRex.Views;



public partial class CaldeLixPage : global::Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// The UI thread awaits each search step, so the log, the drawn path and the sliders update
    /// between trials.
    /// </summary>
    async void OnTwiddle(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        // The finally block always calls SetBusy(false), so an exception or a cancellation leaves
        // the page usable again.
        SetBusy(true);
        await ScrollToAsync(PidSceneCard);
        // Only _runCts.Token is used here; a cancellation raises OperationCanceledException, which
        // is caught silently.
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;
        // Speed and starting gains are read once, so every trial uses the values in place at the
        // tap.
        float speed = CurrentSpeed;
        var start = CurrentGains;
        try
        {
            TwiddleLog.Children.Clear();
            TwiddleLogScroll.IsVisible = true;
            TwiddleTrialLbl.IsVisible = true;
            TwiddleRuleLbl.Text = "كل تجربة = لفة كاملة بأرقام جديدة، وبتاخد درجة: زمن اللفة + 20 × الاهتزاز (في السجل: الزمن ± الاهتزاز = الدرجة). الأقل أحسن. ولو الروبوت خرج من الخط، الدرجة بتبقى 1000 ناقص 500 × الجزء اللي مشيه من اللفة، فبتبقى أوحش من أي لفة كاملة.";
            PidStatusLbl.Text = "خوارزمية Twiddle بتجرّب، وكل تجربة بتترسم على الحلبة.";
            // The cost callback writes these two locals, and the UI thread reads them after each
            // await to show the score and the path of the most recent run.
            PidRun? last = null;
            var lastPath = new List<(float X, float Y)>();
            // The optimizer simulation is the expensive part: run it off the UI
            // thread so the log renders as the search goes instead of appearing
            // all at once when it's done.
            var tw = await Task.Run(() =>
                new Twiddle(start, g =>
                {
                    // Each run records into a new list, so a path already handed to DrawTrialAsync
                    // is not changed by later runs.
                    var path = new List<(float X, float Y)>();
                    last = RunRecorded(g, speed, path);
                    lastPath = path;
                    return last.Cost;
                }, null), ct);
            // The next lines dereference last, so they rely on the Twiddle constructor having
            // already scored the start gains through the callback.
            double startCost = tw.BestCost;
            // The FIRST row is always the child's own numbers, so the very first
            // line of the log is the number they can go and beat.
            TwiddleTrialLbl.Text = $"تجربة 1: أرقامك زي ما هي. {ScoreAr(last!)}، والدرجة {Ltr(G1(startCost))}. دي الدرجة اللي لازم نغلبها.";
            AddTwiddleRow($"#1  Kp {G2(start.Kp)} Ki {G2(start.Ki)} Kd {G2(start.Kd)}  {ScoreEn(last!, startCost)}  start", true);
            await DrawTrialAsync(lastPath, ct);
            await Task.Delay(900, ct);
            // The start run plus these 30 trials give the total of 31 shown in the labels.
            for (int i = 0; i < 30; i++)
            {
                // NextTrial invokes the cost callback, so after this await last and lastPath
                // describe the trial just made, and prev below is that run.
                var t = await Task.Run(tw.NextTrial, ct);
                // Each measured step gets its own on-screen explanation: what was
                // just done, and what Twiddle will do about it next.
                var prev = last!;
                string name = t.GainName, what = t.Up
                    ? $"زوّدنا {Ltr(name)} من {Ltr(G2(t.Before[t.Param]))} لـ {Ltr(G2(t.Tried[t.Param]))}"
                    : $"قلّلنا {Ltr(name)} من {Ltr(G2(t.Before[t.Param]))} لـ {Ltr(G2(t.Tried[t.Param]))}";
                // The outcome decides the text: keeping the change with a larger step, trying the
                // opposite direction, or restoring the old value with a smaller step.
                string after = t.Next switch
                {
                    TwiddleNext.KeepAndGrowStep => $"الدرجة {Ltr(G1(t.Cost))} أحسن من {Ltr(G1(t.BestBefore))}، فاحتفظنا بالرقم الجديد. المرة الجاية هنغيّر {Ltr(name)} بخطوة أكبر ({Ltr(G2(t.StepAfter))}).",
                    TwiddleNext.TryOtherWay => $"الدرجة {Ltr(G1(t.Cost))} مش أحسن من {Ltr(G1(t.BestBefore))}. التجربة الجاية هنجرّب نقلّل {Ltr(name)} بدل ما نزوّده.",
                    _ => $"الدرجة {Ltr(G1(t.Cost))} برضه مش أحسن من {Ltr(G1(t.BestBefore))}، فرجعنا للرقم القديم. المرة الجاية هنغيّر {Ltr(name)} بخطوة أصغر ({Ltr(G2(t.StepAfter))})."
                };
                TwiddleTrialLbl.Text = $"تجربة {Ltr(t.Number.ToString())} من {Ltr("31")}: {what}. {ScoreAr(prev)}. {after}";
                PidStatusLbl.Text = $"تجربة {Ltr(t.Number.ToString())}: {what}. " +
                    (t.Improved ? "الدرجة " + Ltr(G1(t.Cost)) + " أحسن، فاتقبلت."
                                : $"الدرجة {Ltr(G1(t.Cost))} مش أحسن من {Ltr(G1(t.BestBefore))}، فاترفضت.");
                // Improved rows are highlighted and end in a check; rejected rows end in a cross.
                var row = AddTwiddleRow($"#{t.Number,-2} {t.GainName} {G2(t.Before[t.Param])}→{G2(t.Tried[t.Param])}  {ScoreEn(prev, t.Cost)} {(t.Improved ? "✓" : "✗")}", t.Improved);
                // The sliders show RoundGains(tw.Best), clamped and rounded, while tw.Best keeps
                // full precision. For example, a raw Kp of 8.37 shows as 8.
                if (t.Improved)
                    SetSliders(RoundGains(tw.Best), speed);
                TwiddleLbl.Text = Ltr($"best so far · Kp {G2(tw.Best.Kp)} Ki {G2(tw.Best.Ki)} Kd {G2(tw.Best.Kd)} · score {G1(tw.BestCost)}");
                await DrawTrialAsync(lastPath, ct);
                // Keep the newest row at the bottom.
                await TwiddleLogScroll.ScrollToAsync(row, ScrollToPosition.End, false);
                // Accepted trials stay on screen twice as long (900 ms against 450 ms).
                await Task.Delay(t.Improved ? 900 : 450, ct);
            }
            // This is set again after the loop, so the sliders end on the best gains even when no
            // trial improved.
            SetSliders(RoundGains(tw.Best), speed);
            TwiddleLbl.Text = Ltr($"best · Kp {G2(tw.Best.Kp)} Ki {G2(tw.Best.Ki)} Kd {G2(tw.Best.Kd)} · score {G1(startCost)} → {G1(tw.BestCost)} (lower = better)");
            // The comparison is strict, so a best cost equal to the start cost counts as no
            // improvement.
            TwiddleTrialLbl.Text = tw.BestCost < startCost
                ? $"بعد {Ltr("31")} تجربة الدرجة نزلت من {Ltr(G1(startCost))} لـ {Ltr(G1(tw.BestCost))}. الأرقام اللي في الخطوط الخضرا هي اللي اتقبلت. دلوقتي الروبوت هيجرّب أحسنهم."
                : "ولا تجربة غلبت أرقامك. جرّب تبدأ من أرقام تانية.";
            // The replay uses whatever CurrentGains returns here, which is after the sliders were
            // set to the rounded best.
            await RunPidAnimatedAsync(CurrentGains, speed, ct);
            // On success, the text the animated run left in PidStatusLbl is kept and this sentence
            // is put in front of it.
            PidStatusLbl.Text = tw.BestCost < startCost
                ? $"خوارزمية Twiddle لقت أرقام أحسن بعد {Ltr("31")} تجربة، والروبوت جرّبها دلوقتي. " + PidStatusLbl.Text
                : "خوارزمية Twiddle ما لقتش أحسن من أرقامك في التجارب دي. جرّب تبدأ من أرقام تانية.";
        }
        catch (OperationCanceledException) { }
        finally { SetBusy(false); }
    }

    /// <summary>The values it found, rounded and clamped to the slider range so they're safe to export.</summary>
    static PidGains RoundGains(PidGains g) => new(
        Math.Round(Math.Clamp(g.Kp, 0, 8), 1),
        Math.Round(Math.Clamp(g.Ki, 0, 4), 1),
        Math.Round(Math.Clamp(g.Kd, 0, 0.5), 2));

    // The EXACT sketch the on-screen robot is running right now: its wired pins and its current gains.
    string PidRobotSketch() => ArduinoExporter.GeneratePidRobot(CurrentGains, PidPinsView.Pins, _pidHw);


    /// <summary>
    /// Both handlers build the sketch at tap time, so it carries the gains and pins in place at
    /// that moment.
    /// </summary>
    async void OnPidRealUpload(object? s, TappedEventArgs e) => await UploadOrShareAsync(PidRobotSketch(), PidRealUploadBtn, PidRealUploadLbl);
    async void OnPidRealCopy(object? s, TappedEventArgs e) => await CopySketchAsync(PidRobotSketch(), PidRealCopyLbl);

    /// <summary>
    /// Builds the stage marks and the end card once. The order matters: the marks must exist before
    /// RefreshStageMarks, and _endCard must be assigned before any RefreshEndCard call can do work.
    /// </summary>
    void InitProgress()
    {
        LabProgress.MigrateExplorerStars();
        var r = Application.Current!.Resources;

        // Each id pairs a progress key with its tab. The prefix groups them: x. for Explorer, t.
        // for Trainer, e. for Engineer.
        foreach (var (id, tab) in new (string, Border)[]
        {
            ("x.stop", ExTabStop), ("x.draw", ExTabDraw), ("x.sort", ExTabSort), ("x.reward", ExTabReward),
            ("t.wall", StageWallTab), ("t.line", StageLineTab), ("t.compare", StageCompareTab), ("t.think", StageThinkTab), ("t.sign", StageSignTab),
            ("e.neuron", EngNeuronTab), ("e.graph", EngGraphTab), ("e.net", EngNetTab), ("e.pid", EngPidTab), ("e.think", EngThinkTab), ("e.sign", EngSignTab),
        })
        {
            // Explorer tab checkmarks are stars.
            var mark = new Label { Text = id.StartsWith("x.") ? "\uF005" : "\uF058", Style = (Style)r["IconGlyph"],
                FontSize = 12, TextColor = (Color)r["Copper"], HorizontalOptions = LayoutOptions.Center };
            (tab.Content as Layout)?.Add(mark);
            // The marks are shown or hidden later through opacity, never removed, so this
            // dictionary is the only handle to them.
            _stageMarks[id] = mark;
        }

        // Card header: badge + title.
        var badge = new Border { WidthRequest = 46, HeightRequest = 46, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 }, BackgroundColor = (Color)r["CopperSoft"],
            Content = new Label { Text = "\uF091", Style = (Style)r["IconGlyph"], FontSize = 20, TextColor = (Color)r["Copper"],
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center } };
        var head = new Grid { ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star) }, ColumnSpacing = 12 };
        head.Add(badge, 0, 0);
        var titles = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
        titles.Add(new Label { Text = "ختام المستوى", Style = (Style)r["TileTitle"], FontSize = 18 });
        titles.Add(new Label { Text = "LEVEL COMPLETE", Style = (Style)r["SilkLabel"] });
        head.Add(titles, 1, 0);

        _endProgressLbl = new Label { Style = (Style)r["BodyText"], FontSize = 14 };
        _endList = new VerticalStackLayout { Spacing = 6 };
        _endBtnLbl = new Label { Style = (Style)r["TileTitle"], FontSize = 17, TextColor = (Color)r["Copper"], VerticalOptions = LayoutOptions.Center };
        var btnRow = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        btnRow.Add(new Label { Text = "\uF091", Style = (Style)r["IconGlyph"], FontSize = 20, TextColor = (Color)r["Copper"], VerticalOptions = LayoutOptions.Center });
        btnRow.Add(_endBtnLbl);
        // LabButton is looked up in the page's own resources, unlike the other styles, which come
        // from the application resources.
        _endBtn = new Border { Style = (Style)Resources["LabButton"], HeightRequest = 64, BackgroundColor = (Color)r["CopperSoft"], Content = btnRow };
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => OpenOutro();
        _endBtn.GestureRecognizers.Add(tap);
        _endDoneLbl = new Label { Style = (Style)r["TileTitle"], FontSize = 17, TextColor = (Color)r["Copper"], HorizontalTextAlignment = TextAlignment.Center };

        // The intro starts hidden and is shown again only by code outside this method.
        _endIntro.IsVisible = false;
        _endIntro.Completed += (_, _) =>
        {
            // Completing the intro records a per-level outro key, which RefreshEndCard reads to
            // switch the button text and show the medal line.
            LabProgress.Mark("outro." + CaldeLixIntro.KeyOf(_endLevel));
            _endIntro.IsVisible = false;
            SoundService.PlayGentle();
            RefreshEndCard();
            // The scroll is started without awaiting it, because the event handler does not return
            // a task.
            _ = ScrollToAsync(_endCard);
        };

        var colBody = new VerticalStackLayout { Spacing = 12 };
        colBody.Add(head);
        colBody.Add(_endProgressLbl);
        colBody.Add(_endList);
        colBody.Add(_endDoneLbl);
        colBody.Add(_endBtn);
        colBody.Add(_endIntro);
        _endCard = new Border { Style = (Style)r["Surface"], Padding = new Thickness(16), Content = colBody };
        RefreshStageMarks();
        RestoreWork();
    }

    void CompleteStage(string id)
    {
        // When Mark returns false, neither the marks nor the card are redrawn.
        if (!LabProgress.Mark(id)) return;
        RefreshStageMarks();
        RefreshEndCard();
    }

    // Stages shared by the Trainer and the Engineer: "t.*" for the Trainer, "e.*" for the Engineer.
    string SharedStage(string name) => (_level == CaldeLixLevel.Engineer ? "e." : "t.") + name;

    /// <summary>
    /// Opacity is 1 for finished stages and 0 otherwise, so each tab keeps its layout space whether
    /// or not it shows a mark.
    /// </summary>
    void RefreshStageMarks()
    {
        foreach (var (id, mark) in _stageMarks)
            mark.Opacity = LabProgress.IsDone(id) ? 1 : 0;
    }

    // The end card goes at the bottom of the level's panel, once the level's intro is done.

    void PlaceEndCard(CaldeLixLevel level, bool introDone)
    {
        // The level is stored even when the card is not placed, so later RefreshEndCard calls read
        // that level's stages.
        _endLevel = level;
        (_endCard.Parent as Layout)?.Children.Remove(_endCard);
        _endIntro.IsVisible = false;
        // If the level's intro is not done, the card stays detached and hidden.
        if (!introDone) return;
        // Any level other than Explorer or Trainer goes to EngineerPanel.
        var host = level == CaldeLixLevel.Explorer ? ExplorerPanel : level == CaldeLixLevel.Trainer ? TrainerPanel : EngineerPanel;
        host.Children.Add(_endCard);
        RefreshEndCard();
    }

    void RefreshEndCard()
    {
        // Before InitProgress runs, _endCard is null and this method does nothing.
        if (_endCard == null) return;
        var r = Application.Current!.Resources;
        var stages = LabProgress.StagesOf(_endLevel);
        int done = LabProgress.DoneCount(_endLevel);
        // All stages count as done only when the done count equals the number of stages. For
        // example, 3 of 4 shows the "3 of 4" progress text.
        bool allDone = done == stages.Count;
        bool outroDone = LabProgress.IsDone("outro." + CaldeLixIntro.KeyOf(_endLevel));
        _endProgressLbl.Text = allDone
            ? "خلّصت كل المراحل! فاضل الختام: ملخّص صغير وتلات أسئلة."
            : $"خلّصت {done} من {stages.Count}. كل مرحلة بتاخد علامة لما تنجح فيها.";
        // The list is cleared and rebuilt on every refresh rather than updated in place.
        _endList.Children.Clear();
        foreach (var st in stages)
        {
            bool dn = LabProgress.IsDone(st.Id);
            var row = new HorizontalStackLayout { Spacing = 10 };
            // Done stages get a check, pending ones a circle in the TraceLine colour.
            row.Add(new Label { Text = dn ? "\uF058" : "\uF111", Style = (Style)r["IconGlyph"],
                FontSize = 15, TextColor = (Color)r[dn ? "Copper" : "TraceLine"], VerticalOptions = LayoutOptions.Center });
            row.Add(new Label { Text = st.NameAr, Style = (Style)r["BodyText"], FontSize = 14, VerticalOptions = LayoutOptions.Center,
                TextColor = (Color)r[dn ? "Silkscreen" : "SilkscreenDim"] });
            _endList.Children.Add(row);
        }
        bool isTeacher = ClassroomService.Instance.IsTeacher;
        // A teacher can open the finale before all stages are done; the button text then marks it
        // as the teacher view.
        bool canShowFinale = allDone || isTeacher;
        // The button is hidden while the intro is playing, even when the finale is allowed.
        _endBtn.IsVisible = canShowFinale && !_endIntro.IsVisible;
        _endBtnLbl.Text = outroDone ? "شوف الختام تاني"
                        : allDone ? "ابدأ الختام"
                        : "شوف الختام (للمعلم)";
        // The medal line appears only after the outro is done. Any level other than Explorer or
        // Trainer gets the engineer text.
        _endDoneLbl.IsVisible = outroDone;
        // The medal: the level's learner title as a keepsake.
        _endDoneLbl.Text = _endLevel switch
        {
            CaldeLixLevel.Explorer => "خلّصت المستوى! إنت مدرّب روبوتات.",
            CaldeLixLevel.Trainer => "خلّصت المستوى! جاهز للمستوى المتقدّم.",
            _ => "خلّصت المستوى! إنت مهندس ذكاء اصطناعي.",
        };
    }
}
