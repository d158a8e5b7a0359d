/*
 * Runs the assistant mascot, the welcome that opens a timed challenge, pin choice for crowded
 * taps, and the code drawer. Turning the mascot on starts a 50 ms dispatcher timer. Each tick
 * measures elapsed time from _mascotLastTick, then either holds the mascot at the view centre
 * (while _mascotPresenting) or advances it, and repositions the speech bubble. All speech,
 * including the mascot's own through its ShowSpeech callback, goes through ShowMascotSpeech. The
 * welcome checks exclusion and build requirements, offers saved work, greets, reads the challenge
 * in chunks, and only then starts the challenge timer. Code edits can restart a running simulation
 * after a debounce, and the drawer toggle keeps the float controls and left library panel in step.
 */
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Platform;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // ===============================
    // ==== INTERACTIVE MASCOT =======
    // ===============================
    private void OnToggleMascot(object? s, EventArgs e)
    {
        // ToggleMascot flips the controller's state, and everything below reads the new
        // IsMascotActive value, so the button look and the branch taken always match the state
        // after the flip.
        _controller.ToggleMascot();
        bool Active = _controller.IsMascotActive;
        MascotBtn.BackgroundColor = Active ? Color.FromArgb("#1A3020") : Theme.BoardRaised;
        MascotBtn.TextColor       = Active ? Color.FromArgb("#44EE44") : Color.FromArgb("#888888");
        MascotBtn.BorderColor     = Active ? Color.FromArgb("#44EE44") : Theme.TraceLine;

        if (Active)
        {
            // Clearing the previous session first means a mascot turned off and on again starts
            // fresh.
            _controller.Mascot.ResetSession();
            // Wire the speech callback
            _controller.Mascot.ShowSpeech = ShowMascotSpeech;
            // Place mascot near center of view
            var tr = _controller.Transform;
            // Inverts screen = world * Scale + Offset, the mapping UpdateSpeechBubblePosition
            // applies forward; e.g. canvas width 800, OffsetX 100, Scale 2 gives wx = (400 - 100)
            // / 2 = 150.
            float wx = ((float)CircuitCanvas.Width  / 2  - tr.OffsetX) / tr.Scale;
            float wy = ((float)CircuitCanvas.Height / 2  - tr.OffsetY) / tr.Scale;
            _controller.Mascot.X = wx; _controller.Mascot.Y = wy;

            // Stamping the clock now makes the first tick's dt about 50 ms, not the time since the
            // mascot was last shown.
            _mascotLastTick = DateTime.UtcNow;
            _mascotPaused = false;
            MascotPauseBtn.Text = "⏸"; MascotPauseBtn.TextColor = Color.FromArgb("#44EE44");
            MascotPauseBtn.BackgroundColor = Theme.BoardRaised;
            MascotPauseBtn.IsVisible = true;

            // A new timer is made on every activation, and deactivation stops it and drops the
            // reference, so ticks from earlier sessions never pile up.
            _mascotTimer = Dispatcher.CreateTimer();
            // The 50 ms interval gives about 20 updates a second; each tick measures real elapsed
            // time, so motion does not rely on the interval being exact.
            _mascotTimer.Interval = TimeSpan.FromMilliseconds(50);
            _mascotTimer.Tick += OnMascotTick;
            _mascotTimer.Start();
        }
        else
        {
            // The callback is unwired first, so the mascot cannot raise speech while the rest of
            // the teardown runs.
            _controller.Mascot.ShowSpeech = null;
            // A failure while stopping sounds is swallowed so the timer, buttons and bubble still
            // get reset.
            try { SoundService.StopAll(); } catch { }
            _mascotTimer?.Stop(); _mascotTimer = null; _mascotPaused = false;
            MascotPauseBtn.IsVisible = false;
            // Teacher and debugger modes end with the mascot, so their buttons go back to the idle
            // look.
            SetTeacherButtonActive(false); SetDebuggerButtonActive(false);
            HideMascotSpeech();
            CircuitCanvas.Invalidate();
        }
    }

    /// <summary>الإنجنير: حلّل الدائرة ومشّيها قطعة قطعة لحد ما تشتغل.</summary>
    private void OnEngineerMode(object? s, EventArgs e)
    {
        // Engineer mode needs the mascot, and turning it on here also starts the tick timer; the
        // second check bails out if it still did not come on.
        if (!_controller.IsMascotActive)
        {
            OnToggleMascot(null, EventArgs.Empty);
            if (!_controller.IsMascotActive) return;
        }
        // Resume if the user paused the clock — otherwise the status never updates.
        if (_mascotPaused) OnMascotPause(null, EventArgs.Empty);
        // The issue list is replaced, not appended to, so issues from an earlier analysis never
        // mix with the current one.
        var issues = _controller.GetEngineerIssues();
        _controller.Mascot.EngineerIssues.Clear();
        _controller.Mascot.EngineerIssues.AddRange(issues);
        _controller.Mascot.ActivateEngineer();
        SetTeacherButtonActive(false);   // engineer and teacher are exclusive
        EngineerBtn.BackgroundColor = Color.FromArgb("#0D1E38");
        EngineerBtn.TextColor = Color.FromArgb("#4499FF");
        EngineerBtn.BorderColor = Color.FromArgb("#4499FF");
        // The blue highlight is only a 4-second confirmation flash; unlike the teacher button it
        // does not follow the mode's state.
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(4), () =>
        {
            EngineerBtn.BackgroundColor = Theme.BoardRaised;
            EngineerBtn.TextColor = Color.FromArgb("#888888");
            EngineerBtn.BorderColor = Theme.TraceLine;
        });
    }

    /// <summary>Teacher mode: mascot analyses the circuit and teaches.</summary>
    private void OnTeacherMode(object? s, EventArgs e)
    {
        // A second tap while teaching acts as the off switch.
        if (_controller.IsMascotActive && _controller.Mascot.IsTeaching)
        {
            _controller.Mascot.StopTeaching();
            SetTeacherButtonActive(false);
            return;
        }
        if (!_controller.IsMascotActive)
        {
            OnToggleMascot(null, EventArgs.Empty);
            if (!_controller.IsMascotActive) return;
        }
        // Resume if the user paused the clock — otherwise no speech callback.
        if (_mascotPaused) OnMascotPause(null, EventArgs.Empty);
        // The button is set from IsTeaching as read after this call, not forced on.
        _controller.Mascot.ActivateTeacher(_controller.Components);
        SetTeacherButtonActive(_controller.Mascot.IsTeaching);  // visible light only when it's genuinely on
    }

    /// <summary>
    /// The violet text colour is also the state marker: OnMascotTick compares TeacherBtn.TextColor
    /// against it to turn the button off, so both places must use the same colour.
    /// </summary>
    private void SetTeacherButtonActive(bool active)
    {
        TeacherBtn.BackgroundColor = active ? Color.FromArgb("#241A38") : Theme.BoardRaised;
        TeacherBtn.TextColor = active ? Color.FromArgb("#9B6DFF") : Color.FromArgb("#888888");
        TeacherBtn.BorderColor = active ? Color.FromArgb("#9B6DFF") : Theme.TraceLine;
    }

    private void OnMascotPause(object? s, EventArgs e)
    {
        // Pausing means nothing without an active mascot, and there is no timer to stop.
        if (!_controller.IsMascotActive) return;
        _mascotPaused = !_mascotPaused;
        if (_mascotPaused)
        {
            _mascotTimer?.Stop();
            MascotPauseBtn.Text = "▶"; MascotPauseBtn.TextColor = Color.FromArgb("#FFAA00");
            MascotPauseBtn.BackgroundColor = Color.FromArgb("#1A1A10");
            // Without this reset, a 30-second pause would make the first tick after resuming see
            // dt of about 30 and jump the mascot forward.
            _mascotLastTick = DateTime.UtcNow; // Reset timer so no huge dt jump on resume
        }
        else
        {
            // Stamped again just before restarting, so the first tick's dt covers only the wait
            // since resume.
            _mascotLastTick = DateTime.UtcNow; // Reset before restart for clean dt
            _mascotTimer?.Start();
            MascotPauseBtn.Text = "⏸"; MascotPauseBtn.TextColor = Color.FromArgb("#44EE44");
            MascotPauseBtn.BackgroundColor = Theme.BoardRaised;
        }
    }

    /// <summary>
    /// Keeps the mascot pinned to the CENTER of the visible circuit area: every
    /// tick the viewport may have been dragged/zoomed underneath it, so we
    /// re-anchor it to the current viewport's centre, which makes it look like
    /// it's standing still in the middle as the board slides around.
    /// </summary>
    private void PinMascotToViewportCenter()
    {
        if (!_controller.IsMascotActive) return;
        float vw = (float)CircuitCanvas.Width, vh = (float)CircuitCanvas.Height;
        // Before layout the canvas reports zero size, and the centre would be meaningless, so the
        // mascot is left where it is.
        if (vw <= 0 || vh <= 0) return;
        // Screen centre is (vw/2, vh/2); ScreenToWorld maps it into board coordinates, so the
        // mascot stays centred however the board is panned or zoomed.
        var world = _controller.Transform.ScreenToWorld(vw / 2f, vh / 2f);
        _controller.Mascot.X = world.X;
        _controller.Mascot.Y = world.Y;
    }

    /// <summary>
    /// Reason this student is blocked from the challenge, or null if they're
    /// allowed in. Uses the SAME path the challenge itself is delivered through:
    /// a tournament's exclusion list (<see cref="TournamentService.GetMyViolationReasonAsync"/>)
    /// or, for a classroom challenge, the classroom's.
    /// </summary>
    private static async Task<string?> GetMyBlockReasonForChallengeAsync(CircuitChallenge cc)
    {
        // Test runs skip every exclusion check.
        if (cc.IsTestRun) return null;   // managers may always preview a challenge
        // A tournament challenge is judged only by the tournament's list, even if the student is
        // also in a class.
        if (cc.TournamentId != null)
            return await TournamentService.Instance.GetMyViolationReasonAsync(cc.TournamentId);
        string? code = ClassroomService.Instance.JoinedClassCode;
        // A student not in a class has no classroom to be blocked by, so they are allowed in.
        return code != null ? await ClassroomService.Instance.GetMyBlockReasonAsync(code) : null;
    }

    /// <summary>
    /// Welcomes the student when a challenge opens: greets, reads the challenge aloud
    /// (slowly, so a 5-year-old can keep up), lets them re-read if they want it again,
    /// then starts the timer and hands the screen over to them.
    /// </summary>
    private async Task RunChallengeWelcomeAsync()
    {
        // The field is copied to a local so every step after an await works on the same challenge.
        var cc = _classChallenge;
        if (cc == null) return;
        // Skill tracking restarts for each challenge, before any gate can send the student back.
        SkillMasteryService.Instance.ResetSession();   // a challenge is a fresh session

        // A student the teacher has excluded from this challenge is sent back out.
        string? blocked = await GetMyBlockReasonForChallengeAsync(cc);
        if (blocked != null)
        {
            await DisplayAlertAsync("⛔️⚠️ تم استبعادك من هذا التحدي",
                "معلمك استبعدك من تنفيذ هذا التحدي.\n" + "السبب: " + blocked, "حسناً");
            string? bid = cc.TournamentId;
            // The inside marker is cleared before leaving, so this exit is not counted as a crash.
            if (bid != null) TournamentGuard.ClearInside(bid);   // booted BEFORE finishing — not a crash
            await Navigation.PopAsync();
            return;
        }
        // A live tournament that needs a newer build than this one.
        if (IsLiveTournament && TournamentUpdateGate.NeedsUpdate(cc.TournamentMinBuild))
        {
            string? bid = cc.TournamentId;
            if (bid != null) TournamentGuard.ClearInside(bid);   // not a crash — the student updates, it stays live
            await TournamentUpdateGate.PromptAsync(this, cc.TournamentMinBuild, cc.Title);
            await Navigation.PopAsync();
            return;
        }

        try
        {
            // Lock the student out while the welcome runs, so nothing can be dragged mid-intro.
            if (!ChallengeStarted) SetIntroBlocker(true);

            // A short pause before the first dialog or speech.
            await Task.Delay(900);

            // Returning with saved work: ask whether to continue or start fresh.
            var saved = LoadChallengeProgress(cc.Id);
            // Only a save with at least one component is offered; a null or empty save skips the
            // question.
            if (saved?.Components is { Count: > 0 })
            {
                // Starting over doesn't erase the recorded first-pass time; tell the student so.
                bool hasFirstTime = Preferences.ContainsKey(TournamentService.FirstPassTimeKey(cc.Id));
                var begin = await DisplayAlertAsync(
                    "💾 لقينا حلّك المحفوظ",
                    "عايز تكمّل على الحل اللي حفظته قبل كده، ولا تبدأ من جديد؟"
                    + (hasFirstTime ? "\n\n⏱️ البدء من جديد مش هيلغي زمن حلّك السابق: تقدر تزوّد درجتك، لكن زمن أول محاولة ناجحة هو زمنك." : ""),
                    "📂 أكمّل حلّي", "🆕 ابدأ من جديد");

                // Continuing restores the save and restarts a stopped timer; starting fresh
                // deletes the save and resets the timer.
                if (begin) { ApplyChallengeSave(saved); if (TimerStopped) ResumeChallengeTimer(); }
                else { DeleteChallengeProgress(cc.Id); ResetChallengeTimer(); }
            }

            // Bring the mascot out if it isn't showing yet.
            if (!_controller.IsMascotActive) OnToggleMascot(this, EventArgs.Empty);

            // Mid-challenge: no reading, no teaching — the clock is already running.
            if (ChallengeStarted)
            {
                ShowMascotSpeech(TimerStopped ? "أهلاً من جديد! 👋 تقدر تحسّن حلّك براحتك."
                                              : "أكمل حلّك — التايمر شغال ⏱ إنت قدها! 💪");
                // The greeting stays up 2.4 s before the bubble is cleared; the return still runs
                // the finally block.
                await Task.Delay(2400);   // give it time to be read before disappearing
                ShowMascotSpeech(null);
                return;
            }

            // While this is set, OnMascotTick holds the mascot at the view centre instead of
            // updating it; the finally block always clears it.
            _mascotPresenting = true;
            PinMascotToViewportCenter();
            ShowMascotSpeech("أهلاً! أنا Braralin AI، مرافقتك في التحدي 👋");
            await Task.Delay(2400);

            // AssistantHelpLimit: -1 means help always, 0 means none, and any other value is the
            // number of helped attempts, e.g. 3 puts 3 in the message.
            string help = cc.AssistantHelpLimit switch
            {
                -1 => "هساعدك في أي وقت محتاجني 💪",
                0  => "التحدي ده اختبار — مش هقدر أساعدك، ركّز وإنت قدها! 💪",
                _  => $"هساعدك في أول {cc.AssistantHelpLimit} محاولات بس، بعدها هتعتمد على نفسك 💪",
            };
            ShowMascotSpeech(help);
            await Task.Delay(2800);

            // Mention a weak skill only when the assistant helps on the first attempt.
            if (cc.AssistantHelpsOn(1))
                await SpeakWeakSkillIfAnyAsync();

            // Read the challenge, then let the student start or hear it again.
            string[] opts = { "▶️ ابدأ التحدي", "🔁 أعيد القراءة" };
            bool reread;
            do
            {
                await ReadChallengeSlowlyAsync(cc);
                string? choice;
                // The sheet is shown again until one of the two options is picked; a dismissal
                // returns neither, so it cannot skip the start.
                do
                {
                    choice = await DisplayActionSheetAsync("خلصت قراءة التحدي 📖", null, null, opts);
                } while (choice != opts[0] && choice != opts[1]);
                // The outer loop reads the whole challenge again for as long as the reread option
                // is picked.
                reread = choice == opts[1];
            } while (reread);

            // The blocker comes down before the timer starts, so the student can act from the
            // clock's first second.
            SetIntroBlocker(false);
            BeginChallengeTimer();
            CollapseClassBanner();
            ShowMascotSpeech("يلا بينا، التايمر بدأ ⏱ بالتوفيق! 🚀");
            await Task.Delay(1600);
            ShowMascotSpeech(null);
        }
        catch
        {
            // Any failure during the welcome is swallowed here, and only the bubble is cleared.
            ShowMascotSpeech(null);   // never leave it stuck if something fails mid-welcome
        }
        finally
        {
            // Runs on every exit, early returns included, so the blocker never stays up and
            // presenting mode never sticks.
            SetIntroBlocker(false);
            _mascotPresenting = false;
        }
    }

    /// <summary>
    /// Reads the challenge title + description out in small slow chunks, paced per
    /// line/sentence so a 5-year-old can actually follow it.
    /// </summary>
    private async Task ReadChallengeSlowlyAsync(CircuitChallenge cc)
    {
        ShowMascotSpeech("📖 التحدي: " + cc.Title);
        await Task.Delay(2200);
        foreach (string part in SplitForReading(cc.Desc))
        {
            ShowMascotSpeech(part);
            // 85 ms per character, kept between 1.6 and 5 s: 10 characters gives 850, raised to
            // 1600; 40 gives 3400; 80 gives 6800, cut to 5000.
            await Task.Delay(Math.Clamp(part.Length * 85, 1600, 5000));
        }
    }

    /// <summary>Splits text into short bite-sized chunks at line breaks and sentence/clause
    /// endings, so each moment on screen is tiny.</summary>
    private static IEnumerable<string> SplitForReading(string text)
    {
        // Null, empty or whitespace text produces no chunks, so only the title is read.
        if (string.IsNullOrWhiteSpace(text)) yield break;
        // "\n" alone doesn't break a long one-line description into chunks — a student
        // would still get the whole paragraph at once. Periods/commas are added too.
        char[] seps = { '\n', '.', '،', '؛', '!', '؟' };
        var sb = new System.Text.StringBuilder();
        foreach (char c in text)
        {
            sb.Append(c);
            // A separator only ends a chunk once the buffer is over 8 characters, so a short piece
            // like "Hi." runs on into the next sentence.
            if (Array.IndexOf(seps, c) >= 0 && sb.Length > 8)
            {
                // The separator stays at the end of the chunk; Trim only drops surrounding
                // whitespace.
                string t = sb.ToString().Trim();
                if (t.Length > 0) yield return t;
                sb.Clear();
            }
        }
        // Any text after the last separator that ended a chunk is returned as a final chunk.
        string last = sb.ToString().Trim();
        if (last.Length > 0) yield return last;
    }

    private void ShowMascotSpeech(string? text)
    {
        // Null or empty hides the bubble and clears _lastMascotSpeech, so the same line shown
        // again later is voiced again.
        if (string.IsNullOrEmpty(text))
        {
            _lastMascotSpeech = null;
            MainThread.BeginInvokeOnMainThread(() => MascotSpeechRoot.IsVisible = false);
            return;
        }
        // Speak a short stock phrase (gibberish, Sims-style) alongside the subtitle.
        if (text != _lastMascotSpeech)
        {
            _lastMascotSpeech = text;
            SpeakMascot(text);
        }
        // Frustrated timeout — distinct muted-blue border so the student sees it's different
        bool isTimeout = text.Contains("سئمت");
        // Debugging red wins over the timeout grey-blue, which wins over the normal orange.
        Color accent = _controller.IsMascotActive && _controller.Mascot.IsDebugging
            ? Color.FromArgb("#FF5C5C")
            : isTimeout
                ? Color.FromArgb("#8090B0")   // soft grey-blue: frustration, not an error
                : Color.FromArgb("#FF8800");  // normal orange speech

        // The bubble is updated on the main thread, because this is also called from the mascot
        // callback and from async flows.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            MascotSpeechLabel.Text = text;
            MascotSpeechBubble.Stroke = accent;
            MascotTailLineLeft.Stroke  = new SolidColorBrush(accent);
            MascotTailLineRight.Stroke = new SolidColorBrush(accent);
            // Subtle glow: matching-colour shadow around the bubble only (no halo over canvas)
            MascotSpeechBubble.Shadow = new Shadow
            {
                Brush   = new SolidColorBrush(accent),
                Offset  = new Microsoft.Maui.Graphics.Point(0, 0),
                Radius  = 9f,
                Opacity = 0.40f,
            };
            MascotSpeechRoot.IsVisible = true;
            UpdateSpeechBubblePosition();
        });
    }

    private void SpeakMascot(string text)
    {
        // When sound is muted, the subtitle still appears and only the sound is skipped.
        if (SoundService.Muted) return;
        SoundService.PlayGibberish(text);   // Sims-style sound every time the speech bubble appears
    }

    private void HideMascotSpeech()
    {
        MascotSpeechRoot.IsVisible = false;
    }

    /// <summary>Tells the mascot whether the simulation is running right now — it reacts when it starts/stops.</summary>
    private void SetMascotSimRunning(bool running)
    {
        // Without an active mascot the run state is not passed on.
        if (_controller.IsMascotActive) _controller.Mascot.IsSimulationRunning = running;
    }

    private void UpdateSpeechBubblePosition()
    {
        // A hidden bubble is not moved.
        if (!MascotSpeechRoot.IsVisible) return;
        var (wx, wy) = _controller.Mascot.SpeechAnchorWorld;
        var tr = _controller.Transform;
        // World to screen: e.g. wx 150, Scale 2, OffsetX 100 gives sx = 400.
        float sx = wx * tr.Scale + tr.OffsetX;
        float sy = wy * tr.Scale + tr.OffsetY;
        // Font size and maximum width scale with zoom, so the bubble keeps its size relative to
        // the board.
        MascotSpeechLabel.FontSize        = BaseSpeechFontSize * tr.Scale;
        MascotSpeechLabel.MaximumWidthRequest = BaseSpeechMaxWidth * tr.Scale;
        // Bottom edge of the bubble sits above the mascot
        double w = MascotSpeechRoot.Width  > 5 ? MascotSpeechRoot.Width  : 200;
        double h = MascotSpeechRoot.Height > 5 ? MascotSpeechRoot.Height : 70;
        MascotSpeechRoot.TranslationX = sx - w / 2;
        // Shifting up by the full height puts the bubble's bottom edge at the anchor point.
        MascotSpeechRoot.TranslationY = sy - h;
    }

    private void OnMascotTick(object? s, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // dt is real elapsed wall-clock time, which covers late or skipped ticks.
        double dt = (now - _mascotLastTick).TotalSeconds;
        _mascotLastTick = now;

        // During the welcome the mascot is held at the centre and not updated, so it does not
        // wander off mid-intro.
        if (_mascotPresenting) PinMascotToViewportCenter();
        else _controller.Mascot.Update(dt, _controller.Components);
        // The canvas is redrawn every tick so the mascot's new position shows.
        CircuitCanvas.Invalidate();
        UpdateSpeechBubblePosition();

        // The debugger button turns itself off once the mascot stops debugging.
        if (Color.FromArgb("#FF5C5C").Equals(DebuggerBtn.TextColor)
            && !_controller.Mascot.IsDebugging)
            SetDebuggerButtonActive(false);

        // Same self-revert for the teacher button once teaching ends.
        if (Color.FromArgb("#9B6DFF").Equals(TeacherBtn.TextColor)
            && !_controller.Mascot.IsTeaching)
            SetTeacherButtonActive(false);
    }

    /// <summary>
    /// Called after every code edit: marks the project dirty and normalizes block
    /// order. While the simulation runs with hot reload on, the edit restarts the
    /// run after a short debounce; a newer edit supersedes a pending restart.
    /// </summary>
    private async void NotifyCodeModified()
    {
        // Every edit marks the project dirty and normalizes block order, whether or not a run is
        // going.
        MarkDirty();
        NormalizeBlockOrder(_blocks);

        // The debounce and restart apply only while running with hot reload on.
        if (!_running || !_hotReloadEnabled) return;

        // Cancelling the pending delay means only the last of several quick edits restarts the
        // run, e.g. three edits 200 ms apart give one restart 500 ms after the last.
        _hrDebounce?.Cancel();
        _hrDebounce = new CancellationTokenSource();
        var token = _hrDebounce.Token;
        try
        {
            // Wait for typing to settle before restarting.
            await Task.Delay(500, token);
            // Stops if a newer edit cancelled this one after the delay finished.
            if (token.IsCancellationRequested) return;
            // Restart the run with the freshly edited code.
            OnRun(null, EventArgs.Empty);
        }
        catch (OperationCanceledException) { } // superseded by a newer edit
    }

    // ===============================
    // ==== PIN-CLICK CHOICE =========
    // ===============================

    private async void OnTogglePinChoice(object sender, EventArgs e)
    {
        _pinChoiceEnabled = !_pinChoiceEnabled;
        // The choice is saved to preferences.
        Preferences.Set("pin_choice_popup", _pinChoiceEnabled);
        ApplyPinChoiceButtonLook();
        await ShowToastAsync(_pinChoiceEnabled ? "🎯" : "🤫",
            _pinChoiceEnabled
                ? "نافذة اختيار الطرف: شغّالة"
                : "نافذة اختيار الطرف: مقفولة — هيتم اختيار أقرب طرف تلقائياً",
            _pinChoiceEnabled ? "#1565C0" : "#4A6080", 2200);
    }

    private void ApplyPinChoiceButtonLook()
    {
        PinHelpBtn.BackgroundColor = Color.FromArgb(_pinChoiceEnabled ? "#1565C0" : "#0D2047");
        PinHelpBtn.TextColor = Color.FromArgb(_pinChoiceEnabled ? "#FFFFFF" : "#8B949E");
    }

    /// <summary>
    /// Asks which pin the student meant when a tap covers several. Falls back to the
    /// first candidate when the choice popup is turned off.
    /// </summary>
    private void OnPinChoiceRequested(List<(PinPoint Pin, string Label)> candidates, Action<PinPoint?> choose)
    {
        // With the popup off, the first candidate is chosen straight away.
        if (!_pinChoiceEnabled)
        {
            choose(candidates[0].Pin);
            return;
        }
        // The sheet is shown on the main thread, and choose is called only after the student
        // answers.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Each option reads as the candidate's label, an arrow, then the pin name.
            var labels = candidates.Select(c => c.Label + " ← " + c.Pin.PinName).ToArray();
            string? pick = await DisplayActionSheetAsync(
                "👇 إصبعك غطّى أكتر من طرف — اختر الطرف المقصود:", "إلغاء", null, labels);
            // Cancel or dismissal gives -1, so choose gets null; identical labels resolve to the
            // first match.
            int i = Array.IndexOf(labels, pick);
            choose(i >= 0 ? candidates[i].Pin : null);
        });
    }

    // ===============================
    // ==== FLOAT CONTROL BUTTONS ====
    // ===============================

    /// <summary>Float ▶ — starts the simulation (full-screen play mode).</summary>
    private void OnFloatRun(object sender, EventArgs e)
    { if (RunBtn.IsEnabled) OnRun(sender, e); }

    /// <summary>Float ■ — stops the simulation.</summary>
    private void OnFloatStop(object sender, EventArgs e)
    { if (StopBtn.IsEnabled) OnStop(sender, e); }

    /// <summary>Float ↷ — advance one microstep (while stopped/paused).</summary>
    private void OnFloatStep(object sender, EventArgs e)
    { if (StepBtn.IsEnabled) OnStep(sender, e); }

    /// <summary>Float 📝 — open the code drawer.</summary>
    private void OnFloatCode(object sender, EventArgs e)
    { OnToggleCodePanel(sender, new TappedEventArgs(null)); }

    /// <summary>Toggle between the current drawer width and the full page width.</summary>
    private void OnToggleCodeExpand(object s, TappedEventArgs e)
    {
        _codeExpanded = !_codeExpanded;
        if (_codeExpanded)
        {
            // The current width is saved so collapsing returns to it, not to a default.
            _preExpandWidth = CodeDrawer.WidthRequest;
            // Uses the full page width when it exceeds MinDrawerWidth, otherwise MaxDrawerWidth.
            CodeDrawer.WidthRequest = Width > MinDrawerWidth ? Width : MaxDrawerWidth;
            ExpandLbl.Text = "⊟";
        }
        else
        {
            CodeDrawer.WidthRequest = _preExpandWidth;
            ExpandLbl.Text = "⛶";
        }
    }

    /// <summary>
    /// Slides the code drawer in or out, then updates the live timer and the float
    /// controls, and hides or restores the left library panel around it.
    /// </summary>
    private async void OnToggleCodePanel(object s, TappedEventArgs e)
    {
        // Taps during the slide are ignored, so the open state flips once per finished animation.
        if (_panelAnimating) return;
        _panelAnimating = true;
        _codePanelOpen = !_codePanelOpen;
        if (_codePanelOpen)
        {
            // The drawer becomes visible before sliding in and is hidden only after sliding out,
            // so the slide is seen both ways.
            CodeDrawer.IsVisible = true;
            EnsureCodeUi();
            RefreshBlocklyOptions();
            CodeToggleBtn.BackgroundColor = Color.FromArgb("#1565C0");
            await CodeDrawer.TranslateToAsync(0, 0, 270, Easing.CubicOut);
        }
        else
        {
            CodeToggleBtn.BackgroundColor = Theme.BoardRaised;
            // The drawer slides right by DrawerWidth to leave the screen.
            await CodeDrawer.TranslateToAsync(DrawerWidth, 0, 210, Easing.CubicIn);
            CodeDrawer.IsVisible = false;
        }
        _panelAnimating = false;
        UpdateLiveTimer();
        // Float undo shows only when nothing is running and the drawer is closed.
        FloatUndoBtn.IsVisible = !_running && !_codePanelOpen;
        PlaceFloatControls();
        // The code editor covers the left panel when open, so opening it auto-hides the library
        if (_codePanelOpen && _leftPanelVisible)
        { _leftAutoHidden = true; SetLeftPanel(false); }
        else if (!_codePanelOpen && _leftAutoHidden)
        {
            _leftAutoHidden = false;
            if (!_running) SetLeftPanel(true);
        }
    }

    private void OnDynamicBlocksSizeChanged(object? sender, EventArgs e)
    {
        // Auto-fit is skipped while expanded or in code mode.
        if (_codeExpanded || _codeMode) return;       // an expanded drawer or code mode keeps its own width
        // Fit the drawer to the blocks plus padding, within the allowed range.
        double w = Math.Clamp(DynamicBlocks.Width + 28 + 24, MinDrawerWidth, MaxDrawerWidth);
        // Changes under 2 px are ignored, so tiny layout shifts do not keep resizing the drawer.
        if (Math.Abs(w - CodeDrawer.WidthRequest) < 2) return;
        CodeDrawer.WidthRequest = w;
        // A closed drawer's offset follows its new width so no edge shows on screen.
        if (!_codePanelOpen) CodeDrawer.TranslationX = w;   // keep the closed drawer flush, not overhanging
    }

    // ===============================
    // ==== ADD-BLOCK BUTTON =========
    // ===============================
    /// <summary>
    /// «➕ إضافة بلوك» — opens the palette; with a single block selected the new
    /// block goes right after it in that block's own list, otherwise at the top level.
    /// </summary>
    private void OnAddBlock(object? s, EventArgs e)
    {
        // Only a single selection picks the insert point; a function definition
        // is not used as one, and a group selection falls back to the top level.
        if (_selectedIds.Count == 1)
        {
            // The lookup searches nested lists, so a selected child block puts the new block into
            // its own list.
            var sel = FindBlockLocation(_selectedIds.First(), _blocks);
            // If the block is not found or is a function definition, the check falls through to
            // the top-level path.
            if (sel != null && sel.Value.List[sel.Value.Index].BlockType != BlockType.FunctionDefine)
            { ShowAddBlockPanel(sel.Value.List, sel.Value.Index + 1); return; }
        }
        // -1 is passed with the root list instead of a position.
        ShowAddBlockPanel(_blocks, -1);
    }

    /// <summary>Depth-first locate of a uid's CONTAINING list and index — handlers at any
    /// depth carry children; returning root-only would strand deep blocks.</summary>
    private (List<CodeBlock> List, int Index)? FindBlockLocation(string id, List<CodeBlock> list)
    {
        // Depth-first: each block's Children, then its ElseChildren, are searched before the next
        // sibling, and the first match found is returned.
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].Id == id) return (list, i);
            var kids = list[i].Children; if (kids is { Count: > 0 })
            { var s = FindBlockLocation(id, kids); if (s != null) return s; }
            var els = list[i].ElseChildren; if (els is { Count: > 0 })
            { var s = FindBlockLocation(id, els); if (s != null) return s; }
        }
        // Returns null when the id is in neither this list nor anything under it.
        return null;
    }
}
