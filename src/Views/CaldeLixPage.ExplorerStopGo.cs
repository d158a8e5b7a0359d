/*
 * The stop/go activity. A one-input classifier (_ep) learns from the child's stop/go labels on up
 * to six queued floor squares. A ride then drives the robot from square 5 toward 0, asks the
 * classifier at each whole square, and halts at the first stop. ExplorerTeach retrains on every
 * label so far. RefreshExplorer repaints the boundary, markers and progress dots, and the stump
 * tree draws the squares where the classifier would stop. Each tap handler returns early while
 * _busy is set.
 */
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;
using Microsoft.Maui.Graphics;
namespace CylaRex.Views;

public partial class CaldeLixPage
{
    async void ExplorerTeach(bool stop)
    {
        // Six questions in all; once the sixth is answered, further teach taps do nothing.
        if (_busy || _exAsked >= 6) return;
        int q = _exQueue[_exAsked];
        // Examples are keyed by square, so a square labelled twice keeps only its latest answer.
        _exExamples[q] = stop;
        // Reset comes before Train, so each call fits the whole current label set again.
        _ep.Reset();
        _ep.Train(_exExamples.Select(kv
            => new BinaryExample(new[] { kv.Key }, kv.Value)).ToList(), maxEpochs: 30);
        // The counter moves before RefreshExplorer, so the new progress dot fills during the
        // pause.
        _exAsked++;
        SetBusy(true);
        try
        {
            _exScene.Decision = stop;
            ExplorerSayLbl.Text = "فهمت!";
            RefreshExplorer();
            await Task.Delay(700);
        }
        finally { SetBusy(false); }
        ExplorerAsk();
    }

    /* ─── the robot ride ─── */
    async void OnExplorerRun(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        // Each ride gets its own token; cancelling it makes Task.Delay throw
        // OperationCanceledException, which is caught below and ends the ride quietly.
        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;
        try
        {
            await ScrollToAsync(ExplorerSceneCard);
            ExplorerSayLbl.Text = "شوف!";
            // The ride starts at the farthest square, 5; stoppedAt stays -1 if the classifier
            // never says stop.
            double pos = 5; int stoppedAt = -1;
            for (int k = 5; k >= 0; k--)
            {
                while (pos > k)
                {
                    // The robot moves 0.0224 squares per 16 ms frame and is clamped at k so it
                    // lands exactly on the square. One square takes 45 frames (1 / 0.0224 ≈ 44.6),
                    // about 0.7 s.
                    pos = Math.Max(k, pos - 0.0224);
                    _exScene.RobotPos = pos;
                    const float period = 0.02f;          // in phase-units per 16 ms frame
                    // A negative phase marks the sonar as paused, so it restarts at 0; otherwise
                    // it wraps within [0, 1).
                    _exScene.SonarPhase = _exScene.SonarPhase < 0
                        ? 0f : ((_exScene.SonarPhase + period) % 1f);
                    _exScene.Decision = false;
                    ExplorerView.Invalidate();
                    await Task.Delay(16, ct);
                }
                // The question is only asked at whole squares. At k = 5 it is asked at once,
                // because pos already equals 5.
                bool stop = _ep.Predict(new[] { k });
                ShowStopTree(k, stop);
                if (stop) { stoppedAt = k; break; }
            }
            _exScene.SonarPhase = -1;                    // hold still while the verdict lands
            // No stop anywhere: the robot ends at square 0 against the wall, with no decision
            // shown.
            if (stoppedAt < 0)
            {
                _exScene.RobotPos = 0;
                _exScene.Decision = null;
                ExplorerView.Invalidate();
                await Task.Delay(300, ct);
            }
            else _exScene.Decision = true;

            // Checked in order: a reversed lesson praises any result; stopping at 5 means it never
            // moved; stopping at 1–4 counts as success; stopping at 0 or never falls to "still
            // learning".
            if (_exReversed)
                ExplorerSayLbl.Text = "عملت اللي علّمتهولي!";
            else if (stoppedAt == 5)
                ExplorerSayLbl.Text = "وقفت مكاني!\nعلّمتني أقف وأنا بعيد.";
            else if (stoppedAt >= 1)
            {
                ExplorerSayLbl.Text = "شاطر! اتعلّمت منك.";
                EarnExplorerStar(0);
                SoundService.PlayGentle();
                _exSucceededOnce = true;
                // A first success unlocks the reversed lesson.
                ExplorerReverseBtn.IsVisible = true;
            }
            else ExplorerSayLbl.Text = "لسه بتعلّم…\nعلّمني تاني؟";
        }
        catch (OperationCanceledException) { }
        finally { _exScene.SonarPhase = -1; SetBusy(false); RefreshExplorer(); }
    }

    void OnExplorerAgain(object? s, TappedEventArgs e)
    { if (!_busy) ExplorerStart(false); }

    void OnExplorerReverse(object? s, TappedEventArgs e)
    { if (!_busy) ExplorerStart(true); }

    /// <summary>The squares, near to far, where the brain would stop.</summary>
    List<int> ExStopSquares()
        => Enumerable.Range(0, 6).Where(k => _ep.Predict(new[] { k })).ToList();

    /* ─── the explorer’s tree: one stump, the brain’s own question ─── */
    void ShowStopTree(double? at, bool? stop)
    {
        var squares = ExStopSquares();
        // The stump is shown only after all six answers, and only if the classifier stops on some
        // squares but not all six.
        bool show = _exAsked >= 6 && squares.Count > 0 && squares.Count <= 5;
        ExStopTreeHost.IsVisible = show;
        if (!show) return;
        // The lesson is read from square 0: if it is a stop, near means stop; otherwise far does.
        bool near = squares.Contains(0);                 // near ⇒ stop, far ⇒ go
        _exStopTreeAt = at;
        string lesson = stop == null
            ? (near ? "اتعلّمت: لو قريب أقف، ولو بعيد أمشي."
                    : "اتعلّمت: لو بعيد أقف، ولو قريب أمشي.")
            : (bool)stop
                ? (near ? "أنا قريب، فوقفت." : "أنا بعيد، فوقفت.")
                : (near ? "لسه بعيد، فبمشي." : "لسه قريب، فبمشي.");
        // The last argument is !stop, so true means go, the side DrawStopAnswer draws as an arrow.
        // It is null before any ride.
        _exStopTree.Set(near ? "قريب من العائق؟" : "بعيد عن العائق؟",
            "أيوه: اقف", "لأ: امشي", lesson, stop is { } b ? !b : null);
    }

    /// <summary>The stump’s question: the floor sketched small beside the wall, the
    /// brain’s own stopping squares filled, and — once the robot has ridden — a mark
    /// over the square where it asked.</summary>
    void DrawStopQuestion(ICanvas cv, RectF box)
    {
        var squares = ExStopSquares();
        var brass = Token("Silkscreen");
        var ink   = Token("TraceLine");
        var cell  = Token("SilkscreenDim");
        const int w = 6;
        const float sonarW = 6f, wall = 4f;     // the floor spans the WALL → the sonar
        // Six squares share the width left after the wall strip and gap. A 130-wide box gives (130
        // − 6 − 4) / 6 = 20 per square.
        float sq   = (box.Width - sonarW - wall) / w;
        float size = Math.Min(sq * 0.8f, box.Height * 0.4f);
        float left = box.Right - sonarW;
        float y    = box.Center.Y + size * 0.3f;
        cv.FillColor = cell;                                            // the wall
        cv.FillRectangle(left, box.Y + 4f, sonarW, box.Height - 8f);
        for (int i = 0; i < w; i++)
        {
            // Square 0 sits next to the wall and each higher index lies further left.
            float x = left - 2f - (i + 1) * sq;                         // the floor: outward = far
            var rect = new RectF(x + 1f, y - size / 2, sq - 2f, size);
            if (squares.Contains(i))                                    // the brain’s stop zone
            {
                cv.FillColor = brass.WithAlpha(0.55f);
                cv.FillRoundedRectangle(rect, 3f);
            }
            cv.StrokeColor = ink; cv.StrokeSize = 1f;
            cv.DrawRoundedRectangle(rect, 3f);
        }
        if (_exStopTreeAt is double at)                  // the robot has ridden: mark its ask
        {
            // The mark centres on square at; a fractional position lands between squares.
            float mx = left - 2f - ((float)at + 0.5f) * sq;
            cv.FillColor = brass;
            cv.FillRoundedRectangle(mx - sq * 0.35f, y - size / 2 - size * 0.9f,
                                    sq * 0.7f, size * 0.7f, 3f);
        }
    }

    /// <summary>Stop vs go — an octagon with a bar = stop, the arrow = go
    /// (never on colour alone).</summary>
    static void DrawStopAnswer(ICanvas cv, RectF box, bool right, Color ink)
    {
        float cx = box.Center.X, cy = box.Center.Y, r = Math.Min(box.Height, box.Width) * 0.36f;
        if (!right)
        {
            var p = new PathF();
            for (int i = 0; i < 8; i++)
            {
                // Starting at π/8 gives the octagon flat top and bottom edges, like a stop sign.
                double a = Math.PI / 8 + i * Math.PI / 4;
                var pt = new PointF(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a));
                if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            p.Close();
            cv.StrokeColor = ink; cv.StrokeSize = 3f;
            cv.DrawPath(p);
            cv.StrokeLineCap = LineCap.Round;
            cv.DrawLine(cx - r * 0.45f, cy, cx + r * 0.45f, cy);
        }
        else
            KidTreeDrawable.Arrow(cv, cx, cy, r * 0.8f, right: true, ink);
    }

    void RefreshExplorer()
    {
        // No boundary is drawn before the first label.
        _exScene.Boundary = _exExamples.Count == 0 ? null : _ep.Boundary1D;
        _exScene.Markers = _exExamples.Select(kv
            => new FloorMarker(kv.Key, kv.Value, false)).ToList();
        ExplorerView.Invalidate();
        for (int i = 0; i < _exDots.Count; i++)
        {
            bool got = i < _exAsked;
            _exDots[i].Stroke = Token(got ? "Copper" : "TraceLine");
            _exDots[i].BackgroundColor = Token(got ? "Copper" : "BoardSurface");
        }
    }
}
