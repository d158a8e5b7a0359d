using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;
using Microsoft.Maui.Graphics;

namespace CylaRex.Views;

/// <summary>👆 The draw activity inside the explorer’s card: the lab’s
/// FreeDraw.Train + ToGrid + Guess on the child’s own arrows, teaching first,
/// then the guess→judge loop, with the robot turning the guessed way.</summary>
public partial class CaldeLixPage
{
    /// <summary>At page creation: bind the pad and the turn view, set up the
    /// brain’s tree, wire resize, add the four progress dots, and open on the
    /// obstacle activity with a fresh drawing lesson.</summary>
    void InitExplorerDraw()
    {
        ExPad.Drawable     = _exPad;
        ExTurnView.Drawable = _exTurn;
        _exTree = new KidTreeView(150)
        {
            Tree =
            {
                Root = (cv, box) => KidTreeDrawable.Thumb(cv, _exLastStrokes, box, Token("Silkscreen")),
                Leaf = DrawExAnswer,
            },
        };
        ExDrawTreeHost.Content = _exTree;
        // The pad height follows its width at 0.6 of it, up to 240.
        ExPad.SizeChanged += (_, _) =>
        { if (ExPad.Width > 0) ExPad.HeightRequest = Math.Min(ExPad.Width * 0.6, 240); };
        // Four dots, one for each teaching example needed before testing.
        for (int i = 0; i < 4; i++)
        {
            var d = new Microsoft.Maui.Controls.Border
            {
                WidthRequest = 18, HeightRequest = 18,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 },
                StrokeThickness = 2,
            };
            _exDrawDots.Add(d);
            ExDrawDots.Children.Add(d);
        }
        ShowExplorerActivity(0);
        ExDrawStart();
    }

    void OnExTabStop(object? s, TappedEventArgs e)
    { if (!_busy) ShowExplorerActivity(0); }
    void OnExTabDraw(object? s, TappedEventArgs e)
    { if (!_busy) ShowExplorerActivity(1); }

    void OnExTabSort(object? s, TappedEventArgs e)
    { if (!_busy) ShowExplorerActivity(2); }

    void OnExTabReward(object? s, TappedEventArgs e)
    { if (!_busy) ShowExplorerActivity(3); }

    void ShowExplorerActivity(int activity)
    {
        ExplorerSceneCard.IsVisible = activity == 0;
        ExDrawCard.IsVisible = activity == 1;
        ExSortCard.IsVisible = activity == 2;
        ExRewardCard.IsVisible = activity == 3;
        MarkTab(ExTabStop, activity == 0);
        MarkTab(ExTabDraw, activity == 1);
        MarkTab(ExTabSort, activity == 2);
        MarkTab(ExTabReward, activity == 3);
        SpeakExplorerActivity(activity);
        // The obstacle card is not scrolled to; the other cards are brought into view.
        if (activity > 0)
            _ = ScrollToAsync(activity == 1 ? ExDrawCard
                            : activity == 2 ? ExSortCard : ExRewardCard);
    }
}

public partial class CaldeLixPage
{
    /// <summary>Starts the lesson over: clears the examples, the brain and the
    /// pad, and asks again.</summary>
    void ExDrawStart()
    {
        _exDrawExamples.Clear();
        _exDrawStrokes.Clear();
        _exBrain = null; _exLast = null;
        ClearExPad();
        ExDrawAsk();
    }

    /// <summary>Teach ↔ test, the explorer way: TEACH until four are drawn, then
    /// TEST — the child draws any arrow and taps to try.</summary>
    void ExDrawAsk(string? lead = null)
    {
        bool teaching = _exDrawExamples.Count < 4;
        ExDrawTeachRow.IsVisible = ExDrawDots.IsVisible = teaching;
        // Hides the tree and brings the pad back, so the child can draw again.
        ShowExDrawBrain(-1);                       // (re)drawn only while showing its answer
        ExDrawRunBtn.IsVisible = !teaching;
        ExJudgeRow.IsVisible = false;
        _exTurn.T = 0; _exTurn.Way = null; _exTurn.Arrived = false;
        if (teaching)
        {
            // Guide the next draw with an arrow hint.
            bool goRight = _exDrawExamples.Count % 2 == 0;
            ExDrawHintGlyph.Text = goRight ? "\uf061" : "\uf060";
            ExDrawHintGlyph.IsVisible = true;
            ExDrawSayLbl.Text = lead == null ? "ارسم ده\nوقولّي هو إيه" : $"{lead}\nارسم ده";
        }
        else
        {
            ExDrawHintGlyph.IsVisible = false;
            ExDrawSayLbl.Text = lead == null ? "ارسم أي سهم\nودوس جرّب!"
                                             : $"{lead}\nارسم أي سهم";
        }
        RefreshExDraw();
    }

    /* ─── teach: a stroke, the way, the robot, retrain ─── */
    void OnExTeachRight(object? s, TappedEventArgs e) => ExTeach(Sign.Right);
    void OnExTeachLeft(object? s, TappedEventArgs e) => ExTeach(Sign.Left);

    async void ExTeach(Sign way)
    {
        if (_busy) return;
        if (_exPad.IsEmpty) { ExDrawSayLbl.Text = "ارسم الأول!"; return; }
        // Both the grid and a copy of the strokes are stored, side by side at the same index,
        // because DrawExAnswer draws the thumbs from the strokes.
        AddExDrawExample(new Drawing(FreeDraw.ToGrid(_exPad.Points()), way), PadStrokes());
        SetBusy(true);
        try
        {
            ExDrawHintGlyph.IsVisible = false;
            ExDrawSayLbl.Text = "فهمت!";
            RefreshExDraw();
            await ScrollToAsync(ExDrawCard);
            await DriveTurnAsync(way);
            // Training happens once, on the fourth example; until then _exBrain stays null and
            // testing stays hidden.
            if (_exDrawExamples.Count == 4) await ExTrainAsync();
        }
        catch (Exception ex) { CrashLogger.Write(nameof(CaldeLixPage) + ".ExTeach", ex); }
        finally { SetBusy(false); }
        // Clearing and re-asking happen after the finally, so they run even when the teach step
        // threw an exception.
        ClearExPad();
        ExDrawAsk();
    }

    void AddExDrawExample(Drawing d, List<List<PointF>> strokes)
    { _exDrawExamples.Add(d); _exDrawStrokes.Add(strokes); }

    List<List<PointF>> PadStrokes()
        => _exPad.Strokes.Select(st => st.ToList()).ToList();

    /// <summary>Retrain off the UI thread on a snapshot of the child’s
    /// examples.</summary>
    async Task ExTrainAsync()
    {
        // A copy, so taps that add examples while training runs off the UI thread cannot change
        // the list being read.
        var examples = _exDrawExamples.ToList();
        _exBrain = await Task.Run(() => FreeDraw.Train(examples));
    }

    /* ─── test: guess, judge ─── */
    async void OnExDrawRun(object? s, TappedEventArgs e)
    {
        if (_busy || _exBrain == null) return;
        if (_exPad.IsEmpty) { ExDrawSayLbl.Text = "ارسم الأول!"; return; }
        // Guess reads only the grid; the label is replaced when the child judges.
        _exLast = new Drawing(FreeDraw.ToGrid(_exPad.Points()), Sign.Right);   // placeholder label; judging sets the real one
        _exLastGuess = FreeDraw.Guess(_exBrain, _exLast);
        _exLastStrokes = PadStrokes();
        SetBusy(true);
        try
        {
            await ScrollToAsync(ExDrawCard);
            ExDrawSayLbl.Text = "شوف!";
            // Lights the stored example that MostAlike returns for this drawing and guess.
            ShowExDrawBrain(FreeDrawCompare.MostAlike(_exDrawExamples, _exLast, _exLastGuess));
            await DriveTurnAsync(_exLastGuess);
            ExDrawRunBtn.IsVisible = false;
            ExJudgeRow.IsVisible = true;
            ExDrawSayLbl.Text = _exLastGuess == Sign.Right ? "رحت يمين.\nصح؟" : "رحت شمال.\nصح؟";
        }
        catch (Exception ex) { CrashLogger.Write(nameof(CaldeLixPage) + ".OnExDrawRun", ex); }
        finally { SetBusy(false); }
    }

    void OnExJudgeRight(object? s, TappedEventArgs e)
    {
        if (_busy || _exLast is not { } d) return;
        // A correct guess is kept as a new example labelled with the guess.
        AddExDrawExample(d with { Label = _exLastGuess }, _exLastStrokes);
        _exLast = null;
        EarnExplorerStar(1);
        SoundService.PlayGentle();
        ClearExPad();
        // Fire-and-forget: the page is not set busy, so the child can keep drawing while it
        // trains; RetrainQuietlyAsync logs its failures.
        _ = RetrainQuietlyAsync();
        ExDrawAsk("شاطر! فهمتك.");
    }

    async void OnExJudgeWrong(object? s, TappedEventArgs e)
    {
        if (_busy || _exLast is not { } d) return;
        // Only two ways exist, so a wrong guess means the other one.
        var right = _exLastGuess == Sign.Right ? Sign.Left : Sign.Right;
        AddExDrawExample(d with { Label = right }, _exLastStrokes);
        _exLast = null;
        SetBusy(true);
        try
        {
            ExJudgeRow.IsVisible = false;
            ShowExDrawBrain(-1);
            ExDrawSayLbl.Text = "شكرًا! اتعلّمت.";
            await ScrollToAsync(ExDrawCard);
            // Retrain before driving, so the next guess already includes the correction.
            await ExTrainAsync();
            await DriveTurnAsync(right);              // the fix, shown the same way
        }
        catch (Exception ex) { CrashLogger.Write(nameof(CaldeLixPage) + ".OnExJudgeWrong", ex); }
        finally { SetBusy(false); }
        ClearExPad();
        ExDrawAsk("شكرًا! اتعلّمت.");
    }

    async Task RetrainQuietlyAsync()
    {
        try { await ExTrainAsync(); }
        catch (Exception ex) { CrashLogger.Write(nameof(CaldeLixPage) + ".RetrainQuietly", ex); }
    }

    /// <summary>Animates the robot’s turn the given way over a hundred frames,
    /// then holds the arrival for half a second.</summary>
    async Task DriveTurnAsync(Sign way)
    {
        _exTurn.Way = way; _exTurn.Arrived = false;
        // 101 frames take T from 0 to exactly 1, about 1.6 s at 16 ms each.
        for (int i = 0; i <= 100; i++) { _exTurn.T = i / 100.0; ExTurnView.Invalidate(); await Task.Delay(16); }
        _exTurn.Arrived = true; ExTurnView.Invalidate();
        await Task.Delay(500);
    }

    /* ─── the pad: one stroke per touch ─── */
    void OnExPadStart(object? s, TouchEventArgs e)
    {
        // Drawing is blocked while a guess waits to be judged, so the judged strokes stay the ones
        // saved in _exLastStrokes.
        if (_busy || e.Touches.Length == 0 || ExJudgeRow.IsVisible) return;
        if (!_exPad.Board.Contains(e.Touches[0])) return;
        _exPad.Strokes.Add(new List<PointF> { e.Touches[0] });
        ExPad.Invalidate();
    }

    void OnExPadDrag(object? s, TouchEventArgs e)
    {
        // A drag without a started stroke is ignored, so Strokes[^1] always exists.
        if (_busy || e.Touches.Length == 0 || _exPad.Strokes.Count == 0 || ExJudgeRow.IsVisible) return;
        var p = e.Touches[0];
        if (!_exPad.Board.Contains(p)) return;
        _exPad.Strokes[^1].Add(p);
        ExPad.Invalidate();
    }

    void OnExPadEnd(object? s, TouchEventArgs e) { }

    void OnExErase(object? s, TappedEventArgs e)
    { if (_busy) return; ClearExPad();
        // Erasing while a judgement is pending drops the guess unjudged and returns to asking.
        if (ExJudgeRow.IsVisible) { _exLast = null; ExDrawAsk(); } }

    void OnExDrawAgain(object? s, TappedEventArgs e)
    { if (_busy) return; ExDrawStart(); }

    void ClearExPad() { _exPad.Strokes.Clear(); ExPad.Invalidate(); }

    /// <summary>The brain’s tree replaces the pad while it shows its answer,
    /// the example it found most alike lit; −1 hides it.</summary>
    void ShowExDrawBrain(int lit)
    {
        _exTreeLit = lit;
        bool show = lit >= 0;
        ExDrawTreeHost.IsVisible = show;
        ExPad.IsVisible = !show;
        if (!show) return;
        // lit must be a valid index into _exDrawExamples; -1 returns above before it is used.
        bool right = _exDrawExamples[lit].Label == Sign.Right;
        _exTree.Set("شبه أنهي رسومات؟", "رسومات الشمال", "رسومات اليمين",
            "شبه رسمتك دي، فرحت " + (right ? "يمين" : "شمال") + ".", right);
    }
}

public partial class CaldeLixPage
{
    /// <summary>A leaf: the last three examples on this side as thumbs, the lit
    /// one ringed and swapped in if it would otherwise be left out.</summary>
    void DrawExAnswer(ICanvas cv, RectF box, bool right, Color ink)
    {
        var side = right ? Sign.Right : Sign.Left;
        var onThis = Enumerable.Range(0, _exDrawExamples.Count)
                               .Where(i => _exDrawExamples[i].Label == side).ToList();
        var near = onThis.TakeLast(3).ToList();
        // The lit example replaces the oldest of the three shown, so it is always visible.
        if (onThis.Contains(_exTreeLit) && !near.Contains(_exTreeLit)) near[0] = _exTreeLit;
        float th = Math.Min(box.Height * 0.9f, box.Width / 3f - 6);
        // Centres the row: each thumb is th wide with 6 between them, and no gap after the last.
        float left = box.Center.X - (near.Count * (th + 6) - 6) / 2;
        var brass = Token("Teal");
        foreach (int i in near)
        {
            var r = new RectF(left, box.Center.Y - th / 2, th, th);
            if (i == _exTreeLit)                         // the one it found most alike
            {
                cv.StrokeColor = brass; cv.StrokeSize = 2f;
                cv.DrawRoundedRectangle(r.Inflate(1, 1), 6f);
            }
            KidTreeDrawable.Thumb(cv, _exDrawStrokes[i],
                r, i == _exTreeLit ? brass : ink);
            left += th + 6;
        }
    }

    void RefreshExDraw()
    {
        for (int i = 0; i < _exDrawDots.Count; i++)
        {
            bool got = i < _exDrawExamples.Count;
            _exDrawDots[i].Stroke = Token(got ? "Copper" : "TraceLine");
            _exDrawDots[i].BackgroundColor = Token(got ? "Copper" : "BoardSurface");
        }
        ExTurnView.Invalidate();
    }

    void SetExDrawBusy(bool busy)
    {
        foreach (var v in new Microsoft.Maui.Controls.View[]
        { ExTabStop, ExTabDraw, ExTabSort, ExTabReward, ExTeachLeftBtn, ExTeachRightBtn, ExDrawRunBtn,
          ExRightBtn, ExWrongBtn, ExEraseBtn, ExDrawAgainBtn })
            v.IsEnabled = !busy;
    }
}
