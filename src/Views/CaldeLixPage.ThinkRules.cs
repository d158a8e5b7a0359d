/*
 * Turns the student's if-then lines into a rule set, runs it on every training track in the
 * background, animates the selected track's path and lists each track's result. InitThink has to
 * run first: it builds one tab per training track, seeds a first line and shows track 0. The only
 * rule state is _myLines plus _myOtherwise. Each chip changes one field of a line and then
 * rebuilds every row from that state, so the screen always matches the lists. Taps and edits are
 * ignored while _busy is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;

namespace CylaRex.Views;

// The robot that thinks: the student writes if-then rules over the robot's
// distance sensors and tries them on every training track.
public partial class CaldeLixPage
{
    // The selected training track, or the unseen one when none is selected.
    private CylaRex.CaldeLix.Engine.ThinkTrack CurrentThinkTrack => _thinkTrack >= 0
        ? CylaRex.CaldeLix.Engine.ThinkTrack.Training[_thinkTrack]
        : CylaRex.CaldeLix.Engine.ThinkTrack.Unseen;

    /// <summary>
    /// Each student line becomes a Rule with exactly one condition, kept in list order, and
    /// _myOtherwise is passed to the RuleSet as the fallback action.
    /// </summary>
    private RuleSet MyRuleSet() => new RuleSet(
        _myLines.Select(l => new Rule(new[] { new RuleCondition(l.Sensor, l.Less, l.Cm) }, l.Then))
            .ToList(),
        _myOtherwise);

    private void InitThink()
    {
        ThinkView.Drawable = _thinkScene;
        // Refit the board to the track whenever its width changes.
        ThinkView.SizeChanged += (_, _) => FitThinkView();
        // One tab per training track, placed in row 0 of the tab grid at column i.
        for (int i = 0; i < CylaRex.CaldeLix.Engine.ThinkTrack.Training.Count; i++)
        {
            // The for-loop variable is shared by every iteration, so without this copy every tap
            // handler would see the final value of i.
            int idx = i;
            var tab = new Microsoft.Maui.Controls.Border
            {
                Style = (Microsoft.Maui.Controls.Style)Resources["LabButton"],
                HeightRequest = 40,
                Content = new Microsoft.Maui.Controls.Label
                {
                    Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current.Resources["BodyText"],
                    Text = CylaRex.CaldeLix.Engine.ThinkTrack.Training[i].NameAr.Split('·')[0].Trim(),
                    TextColor = Token("Silkscreen"),
                    HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                    VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                },
            };
            var tap = new Microsoft.Maui.Controls.TapGestureRecognizer();
            // Tabs ignore taps during a run, so _thinkTrack stays on the track whose results are
            // being played.
            tap.Tapped += (_, _) => { if (!_busy) ShowThinkTrack(idx); };
            tab.GestureRecognizers.Add(tap);
            _thinkTabs.Add(tab);
            ThinkTrackTabs.Add(tab, column: i, row: 0);
        }
        // Seeds one line (sensor 1, less than 30 cm, then Right) so the rule area never opens with
        // only the fallback row.
        _myLines.Add(new StudentLine { Sensor = 1, Less = true, Cm = 30, Then = DriveAction.Right });
        BuildRuleRows();
        ShowThinkTrack(0);
        ThinkStatusLbl.Text = "اكتب قاعدتك تحت ودوس «جرّب قاعدتك».";
        ThinkDepthLbl.Text = "3";
        UpdateDriveStatus();
    }

    /// <summary>
    /// Sets _thinkTrack, stops any drive, highlights the matching tab and resets the scene to this
    /// track with a single non-AI robot at the track's start pose.
    /// </summary>
    private void ShowThinkTrack(int index)
    {
        _thinkTrack = index;
        _driving = false;
        for (int i = 0; i < _thinkTabs.Count; i++) MarkTab(_thinkTabs[i], i == index);
        var t = CurrentThinkTrack;
        var (p0, h0) = t.Start;
        _thinkScene.Track = t;
        // Ghost paths and crash flags are cleared so paths from the previous track are not drawn
        // over the new one.
        _thinkScene.GhostPaths = Array.Empty<IReadOnlyList<P2>>();
        _thinkScene.GhostCrashed = Array.Empty<bool>();
        _thinkScene.Robots = new[] { new ThinkMarker(p0, h0, IsAi: false, ShowRays: true) };
        FitThinkView();
        ThinkView.Invalidate();
    }

    // Sizes the board to the course's shape, between 170 and 360 high. Does
    // nothing until the view has a real width.
    private void FitThinkView()
    {
        // Before layout the view's Width is 0 or negative, and sizing from it would give a
        // meaningless height.
        if (ThinkView.Width <= 0) return;
        var (lo, hi) = CurrentThinkTrack.Bounds;
        // The height follows the track's aspect ratio plus 20. For example, a width of 400 on
        // bounds 300 wide and 150 tall gives 400*150/300+20 = 220. Square bounds would give 420,
        // which is clamped to 360.
        double wanted = Math.Clamp(
            ThinkView.Width * (hi.Y - lo.Y) / (hi.X - lo.X) + 20, 170, 360);
        // Setting HeightRequest can raise SizeChanged, which calls this method again, so changes
        // of 1 or less are skipped to stop repeated re-layouts.
        if (Math.Abs(ThinkView.HeightRequest - wanted) > 1)
            ThinkView.HeightRequest = wanted;
    }

    /// <summary>
    /// Clears and rebuilds every row from _myLines. Each chip's lambda captures its own StudentLine
    /// and edits it in place.
    /// </summary>
    private void BuildRuleRows()
    {
        ThinkRuleRows.Children.Clear();
        for (int i = 0; i < _myLines.Count; i++)
        {
            var line = _myLines[i];
            var row = RowFlex();
            row.Add(Word("لو"));
            row.Add(Chip(CylaRex.CaldeLix.Engine.ThinkRobot.SensorNamesAr[line.Sensor],
                () => line.Sensor = (line.Sensor + 1) % 3));
            row.Add(Chip(line.Less ? "أقل من" : "أكتر من", () => line.Less = !line.Less));
            // The minus and plus chips step by 5 cm within 5 to 100. Minus at 5 stays at 5, and
            // plus at 100 stays at 100.
            row.Add(Chip("−", () => line.Cm = Math.Max(5, line.Cm - 5), strong: false, mono: true));
            var limit = new Microsoft.Maui.Controls.Label
            {
                Text = $"{line.Cm} cm",
                Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current.Resources["TileTitle"],
                FontSize = 15,
                FlowDirection = Microsoft.Maui.FlowDirection.LeftToRight,
                VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                Margin = new Microsoft.Maui.Thickness(2, 0),
            };
            row.Add(limit);
            row.Add(Chip("+", () => line.Cm = Math.Min(100, line.Cm + 5), strong: false, mono: true));
            row.Add(Word("يبقى"));
            // Cycles the action through the first three DriveAction values by their integer value.
            row.Add(Chip(CylaRex.CaldeLix.Engine.ThinkRobot.ActionNamesAr[(int)line.Then],
                () => line.Then = (DriveAction)(((int)line.Then + 1) % 3), strong: true));
            // Because every change rebuilds all rows, the indices captured here always match the
            // list after a removal.
            int idx = i;
            // An icon-only delete action.
            row.Add(Chip("\uF00D", () => _myLines.RemoveAt(idx), icon: true));
            ThinkRuleRows.Children.Add(RowFrame(row));
        }
        var otherwise = RowFlex();
        // With no lines the fallback is the only action, so its row reads as "always" rather than
        // "otherwise".
        otherwise.Add(Word(_myLines.Count == 0 ? "دايمًا" : "وغير كده"));
        otherwise.Add(Chip(CylaRex.CaldeLix.Engine.ThinkRobot.ActionNamesAr[(int)_myOtherwise],
            () => _myOtherwise = (DriveAction)(((int)_myOtherwise + 1) % 3), strong: true));
        ThinkRuleRows.Children.Add(RowFrame(otherwise));
        // The cap of five lines matches the guard in OnThinkAddRule.
        ThinkAddRuleBtn.IsEnabled = !_busy && _myLines.Count < 5;
    }

    // Each rule as one rounded row, so it reads as a sentence.
    private static Microsoft.Maui.Controls.FlexLayout RowFlex() => new Microsoft.Maui.Controls.FlexLayout
    {
        Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
        AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Start,
        AlignContent = Microsoft.Maui.Layouts.FlexAlignContent.End,
    };

    private static Microsoft.Maui.Controls.Border RowFrame(Microsoft.Maui.Controls.View content) => new Microsoft.Maui.Controls.Border
    {
        BackgroundColor = Token("BoardRaised"),
        Stroke = Token("TraceLine"),
        StrokeThickness = 1,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
        Padding = new Microsoft.Maui.Thickness(8, 6),
        Content = content,
    };

    private static Microsoft.Maui.Controls.Label Word(string text) => new Microsoft.Maui.Controls.Label
    {
        Text = text,
        Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current.Resources["BodyText"],
        TextColor = Token("SilkscreenDim"),
        VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        Margin = new Microsoft.Maui.Thickness(4, 0),
    };

    /// <summary>
    /// The label style is chosen as IconGlyph if icon, else TileTitle if strong, else BodyText. A
    /// tap runs change and then rebuilds all rows, which discards this chip and creates a new one.
    /// </summary>
    private Microsoft.Maui.Controls.Border Chip(string text, Action change, bool strong = false,
        bool mono = false, bool icon = false)
    {
        var label = new Microsoft.Maui.Controls.Label
        {
            Text = text,
            Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current.Resources[
                icon ? "IconGlyph" : strong ? "TileTitle" : "BodyText"],
            FontSize = icon ? 12 : 14,
            TextColor = Token(icon ? "SilkscreenDim" : "Silkscreen"),
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        };
        if (mono) label.FontFamily = "Mono";
        var chip = new Microsoft.Maui.Controls.Border
        {
            Style = (Microsoft.Maui.Controls.Style)Resources["LabButton"],
            HeightRequest = 40,
            MinimumWidthRequest = (icon || mono) ? 40 : 0,
            Padding = new Microsoft.Maui.Thickness(10, 0),
            Margin = new Microsoft.Maui.Thickness(2, 3),
            Content = label,
            IsEnabled = !_busy,
        };
        var tap = new Microsoft.Maui.Controls.TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            // IsEnabled was fixed from _busy when the chip was built, so the flag is checked again
            // at tap time.
            if (_busy) return;
            change();
            BuildRuleRows();
        };
        chip.GestureRecognizers.Add(tap);
        return chip;
    }

    private void OnThinkAddRule(object s, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        // Same five-line cap as the add button's enabled state.
        if (_busy || _myLines.Count >= 5) return;
        _myLines.Add(new StudentLine { Sensor = 0, Less = true, Cm = 20,
            Then = DriveAction.Right });
        BuildRuleRows();
    }

    /// <summary>
    /// Runs the current rules on every training track, animates only the selected track's path,
    /// then fills in the result rows and the tries message.
    /// </summary>
    private async void OnThinkTryRules(object s, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        if (_busy) return;
        // Results exist only for training tracks and are indexed by _thinkTrack below, so the
        // unseen track (-1) is switched to track 0 first.
        if (_thinkTrack < 0) ShowThinkTrack(0);
        SetBusy(true);
        // A cancel on this token ends the run through the OperationCanceledException catch. The
        // finally block still clears the busy state.
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;
        try
        {
            // Counted before the run, so the message shows the number of this attempt, including
            // ones that are cancelled.
            _myTries++;
            // Built on the UI thread from the line values as they are now. The background
            // simulation gets its own Rule objects, not the editable lines.
            var myRules = MyRuleSet();
            var results = await Task.Run(() =>
                CylaRex.CaldeLix.Engine.ThinkTrack.Training
                    .Select(t => ThinkSim.Run(t, myRules.Decide, true, 0)).ToList(), ct);

            await ScrollToAsync(ThinkSceneCard);
            ThinkStatusLbl.Text = "قاعدتك بتسوق…";
            // Only the selected track is animated. The other tracks appear only as result rows.
            await PlayAsync(new[] { (results[_thinkTrack].Path, false) }, ct);

            ShowResultRows(ThinkMyResults, results);
            int finished = results.Count(r => r.Finished);
            ThinkStatusLbl.Text = Describe(results[_thinkTrack], "قاعدتك");
            ThinkTriesLbl.IsVisible = true;
            // One message when every track finished. Otherwise the message gives the finished
            // count and the attempt number.
            ThinkTriesLbl.Text = finished == results.Count
                ? $"برافو! قاعدتك عدّت التلات ممرات في المحاولة رقم {_myTries}."
                : $"عدّت {finished} من {results.Count} ممرات. دي المحاولة رقم {_myTries}. عدّل سطر أو ضيف سطر وجرّب تاني، أو شوف الذكاء الاصطناعي هيعمل إيه.";
            SoundService.PlayGentle();
            // An open comparison card is refreshed so it reflects this latest run.
            if (ThinkCompareCard.IsVisible) RefreshThinkCompare(null);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { CrashLogger.Write("CaldeLixPage.OnThinkTryRules", ex); }
        finally { SetBusy(false); }
    }

    private static string Pct(int p)
    // Isolated left-to-right so "N%" stays readable inside Arabic text.
        => "\u2066" + p + "%" + "\u2069";

    /// <summary>
    /// The discard arm covers every RunEnd value other than Finished, Crashed and Stuck.
    /// </summary>
    private static string Describe(RunResult r, string who) => r.End switch
    {
        RunEnd.Finished => $"{who} عدّت الممر ده!",
        RunEnd.Crashed => $"{who} خبطت في العائق بعد ما قطعت " + Pct(r.Percent) + " من الممر.",
        RunEnd.Stuck => $"{who} فضلت تلف في مكانها بعد " + Pct(r.Percent) + " من الممر.",
        _ => "الوقت خلص و" + who + " لسه ما وصلتش.",
    };

    /// <summary>
    /// Rows are paired with Training by index, so the results must be in Training order. The Select
    /// in OnThinkTryRules keeps that order.
    /// </summary>
    private void ShowResultRows(Microsoft.Maui.Controls.VerticalStackLayout host, IReadOnlyList<RunResult> results)
    {
        host.Children.Clear();
        for (int i = 0; i < results.Count; i++)
            host.Children.Add(ResultRow(CylaRex.CaldeLix.Engine.ThinkTrack.Training[i].NameAr, results[i]));
    }

    private static Microsoft.Maui.Controls.View ResultRow(string name, RunResult r)
    {
        var grid = new Microsoft.Maui.Controls.Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition { Width = Microsoft.Maui.GridLength.Star });
        grid.ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition { Width = Microsoft.Maui.GridLength.Auto });
        grid.ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition { Width = Microsoft.Maui.GridLength.Auto });
        grid.Add(new Microsoft.Maui.Controls.Label
        {
            Text = name,
            Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current.Resources["BodyText"],
            FontSize = 13.5,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        }, 0, 0);
        // Finished is checked first, then Crashed, then Stuck, and any other end gets the last
        // word.
        grid.Add(new Microsoft.Maui.Controls.Label
        {
            Text = r.Finished ? "عدّى" : r.End == RunEnd.Crashed ? "خبط" : r.End == RunEnd.Stuck ? "لفّ مكانه" : "ما وصلش",
            Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current.Resources["TileTitle"],
            FontSize = 13.5,
            TextColor = Token(r.Finished ? "Silkscreen" : "SilkscreenDim"),
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        }, 1, 0);
        // The percent is shown as text. Forcing left-to-right keeps the number before its % sign
        // in the right-to-left layout.
        var bar = new Microsoft.Maui.Controls.Label
        {
            Text = r.Percent + "%",
            FontFamily = "Mono",
            FontSize = 13,
            TextColor = Token("Silkscreen"),
            FlowDirection = Microsoft.Maui.FlowDirection.LeftToRight,
            WidthRequest = 46,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.End,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        };
        grid.Add(bar, 2, 0);
        return grid;
    }
}
