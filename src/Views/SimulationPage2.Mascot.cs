using CylaRex.Canvas;
using CylaRex.Models;
using CylaRex.Helpers;
using CylaRex.Services;
using CylaRex.Engine;
using System.Text;
using Microsoft.Maui.Graphics;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // ── Mascot ────────────────────────────────────────────────────────────────

    void OnToggleMascot(object s, EventArgs e)
    {
        _controller.ToggleMascot();
        bool on = _controller.IsMascotActive;
        // On = green-outline style; off = regular raised button style
        MascotBtn.BackgroundColor = on ? Color.FromArgb("#1A3020")    : Theme.BoardRaised;
        MascotBtn.TextColor       = on ? Color.FromArgb("#44EE44")    : Color.FromArgb("#888888");
        MascotBtn.BorderColor     = on ? Color.FromArgb("#44EE44")    : Theme.TraceLine;

        if (on)
        {
            // New visit to the page = new session so debug sessions no longer grow every time it's opened
            _controller.Mascot.ResetSession();
            _controller.Mascot.ShowSpeech = ShowMascotSpeech;
            // Spawn it in the viewport center (in world coords)
            var tr = _controller.Transform;
            float canvasW = (float)CircuitCanvas.Width;
            float canvasH = (float)CircuitCanvas.Height;
            // Screen-to-world inverse of screen = world * Scale + Offset, so the mascot lands at
            // the visible center whatever the pan and zoom. Example: an 800 px wide canvas with
            // OffsetX 100 and Scale 2 gives wx = (400 - 100) / 2 = 150.
            float wx = (canvasW / 2f - tr.OffsetX) / tr.Scale;
            float wy = (canvasH / 2f - tr.OffsetY) / tr.Scale;
            _controller.Mascot.X = wx;
            _controller.Mascot.Y = wy;
            // Reset the tick clock before the timer starts, otherwise the first tick's dt would
            // span the whole time the mascot was off and it would jump.
            _mascotLastTick = DateTime.UtcNow;
            _mascotPaused = false;
            MascotPauseBtn.Text = "⏸";
            MascotPauseBtn.TextColor = Color.FromArgb("#44EE44");
            MascotPauseBtn.BackgroundColor = Theme.BoardRaised;
            MascotPauseBtn.IsVisible = true;
            // A fresh timer is created on every switch-on; the off branch stops and drops the old
            // one, so only one timer should drive OnMascotTick at a time.
            _mascotTimer = Dispatcher.CreateTimer();
            _mascotTimer.Interval = TimeSpan.FromMilliseconds(50);
            _mascotTimer.Tick += OnMascotTick;
            _mascotTimer.Start();
        }
        else
        {
            // Unhook the speech callback first so no late mascot update can reopen the bubble
            // after it is hidden below.
            _controller.Mascot.ShowSpeech = null;
            // A sound failure must not stop the rest of the shutdown from resetting buttons and
            // hiding the bubble.
            try { SoundService.StopAll(); } catch { }
            _mascotTimer?.Stop();
            _mascotTimer = null;
            _mascotPaused = false;
            MascotPauseBtn.IsVisible = false;
            SetTeacherButtonActive(false);
            SetDebuggerButtonActive(false);
            HideMascotSpeech();
            CircuitCanvas.Invalidate();
        }
    }

    // ── Engineer mode — qa-checker scan + SWOT ────────────────────────────────

    void OnEngineerMode(object s, EventArgs e)
    {
        if (!_controller.IsMascotActive)
        {
            // Engineer mode needs a live mascot; if switching it on did not take effect, stop here
            // instead of filling issues on an inactive mascot.
            OnToggleMascot(null, EventArgs.Empty);
            if (!_controller.IsMascotActive) return;
        }
        // Calling the pause handler while paused flips it back to running, so the engineer scan is
        // shown with the timer ticking.
        if (_mascotPaused) OnMascotPause(null, EventArgs.Empty);

        var issues = _controller.GetEngineerIssues();
        // Clear then refill so issues from a previous scan never pile up with the new ones.
        _controller.Mascot.EngineerIssues.Clear();
        _controller.Mascot.EngineerIssues.AddRange(issues);
        _controller.Mascot.ActivateEngineer();

        // Visually stop the teacher button
        SetTeacherButtonActive(false);

        // Flash engineer button briefly active
        EngineerBtn.BackgroundColor = Color.FromArgb("#0D1E38");
        EngineerBtn.TextColor       = Color.FromArgb("#4499FF");
        EngineerBtn.BorderColor     = Color.FromArgb("#4499FF");

        // The colours are reset after 4 seconds regardless of whether engineer mode is still
        // running; this is only a brief visual flash.
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(4), () =>
        {
            EngineerBtn.BackgroundColor = Theme.BoardRaised;
            EngineerBtn.TextColor       = Color.FromArgb("#888888");
            EngineerBtn.BorderColor     = Theme.TraceLine;
        });
    }

    // ── Teacher mode ──────────────────────────────────────────────────────────

    void OnTeacherMode(object s, EventArgs e)
    {
        // If mascot is active and already teaching → stop
        if (_controller.IsMascotActive && _controller.Mascot.IsTeaching)
        {
            // A second press while teaching acts as a stop toggle and returns before any restart.
            _controller.Mascot.StopTeaching();
            SetTeacherButtonActive(false);
            return;
        }

        // Activate mascot if not already on
        if (!_controller.IsMascotActive)
        {
            OnToggleMascot(null, EventArgs.Empty);
            if (!_controller.IsMascotActive) return;
        }

        // Unpause if paused
        if (_mascotPaused) OnMascotPause(null, EventArgs.Empty);

        // Start teaching
        _controller.Mascot.ActivateTeacher(_controller.Components);
        // Reflect the real teaching state, since ActivateTeacher may not start teaching for the
        // current components.
        SetTeacherButtonActive(_controller.Mascot.IsTeaching);
    }

    void SetTeacherButtonActive(bool active)
    {
        TeacherBtn.BackgroundColor = active
            ? Color.FromArgb("#241A38")
            : Theme.BoardRaised;
        TeacherBtn.TextColor   = active ? Color.FromArgb("#9B6DFF") : Color.FromArgb("#888888");
        TeacherBtn.BorderColor = active ? Color.FromArgb("#9B6DFF") : Theme.TraceLine;
    }

    void OnMascotPause(object s, EventArgs e)
    {
        if (!_controller.IsMascotActive) return;
        // The same handler both pauses and resumes; callers use it to unpause by calling it only
        // when _mascotPaused is true.
        _mascotPaused = !_mascotPaused;
        if (_mascotPaused)
        {
            _mascotTimer?.Stop();
            MascotPauseBtn.Text = "▶";
            MascotPauseBtn.TextColor = Color.FromArgb("#FFAA00");
            MascotPauseBtn.BackgroundColor = Color.FromArgb("#1A1A10");
            _mascotLastTick = DateTime.UtcNow;
        }
        else
        {
            // Restart the tick clock on resume so the paused span is not counted as one huge dt
            // step in the mascot update.
            _mascotLastTick = DateTime.UtcNow;
            _mascotTimer?.Start();
            MascotPauseBtn.Text = "⏸";
            MascotPauseBtn.TextColor = Color.FromArgb("#44EE44");
            MascotPauseBtn.BackgroundColor = Theme.BoardRaised;
        }
    }

    // ── تثبيت المساعد في مركز شاشة العمل وقت شرح التحدي ─────────
    void PinMascotToViewportCenter()
    {
        if (!_controller.IsMascotActive) return;
        float w = (float)CircuitCanvas.Width, h = (float)CircuitCanvas.Height;
        // Before layout Width and Height are zero or negative; skipping avoids pinning to a wrong
        // spot, and the next tick pins again.
        if (w <= 0 || h <= 0) return;        // الكانفاس لسه معملش لاي (هتصحح في أول تيك)
        var center = _controller.Transform.ScreenToWorld(w / 2, h / 2);
        _controller.Mascot.X = center.X;
        _controller.Mascot.Y = center.Y;
    }

    // ── سبب منع سابق أو حالي من الطالب من تنفيذ التحدي (أو null) ─────────
    // تحدي البطولة → سجل مخالفات السيرفر،
    // تحدي الفصل → كود الحجب العام مع الفصل.
    static async System.Threading.Tasks.Task<string> GetMyBlockReasonForChallengeAsync(Models.CircuitChallenge cc)
    {
        // Test runs are never checked against tournament violations or class blocks.
        if (cc.IsTestRun) return null;
        if (cc.TournamentId != null)
            return await TournamentService.Instance.GetMyViolationReasonAsync(cc.TournamentId);
        string joined = ClassroomService.Instance.JoinedClassCode;
        // A student who joined no class has no class block to look up, so null means not blocked.
        return joined == null ? null : await ClassroomService.Instance.GetMyBlockReasonAsync(joined);
    }

    // ── Welcome + slow reading of the challenge, then the timer starts ───────
    async System.Threading.Tasks.Task RunChallengeWelcomeAsync()
    {
        if (_classChallenge is not { } cc) return;
        // مهارات الطالب لكل تحدي = من وقت الدخول
        SkillMasteryService.Instance.ResetSession();

        // ── حجب: سبق للتحدي (مخالفة بالسيرفر) أو مبعد من الفصل — نعرض الرسالة ونرجع
        string blockReason = await GetMyBlockReasonForChallengeAsync(cc);
        // Any non-null reason bars the student: show the reason, clear the tournament inside flag
        // and leave the page before any timer or restore step runs.
        if (blockReason != null)
        {
            await DisplayAlertAsync("⛔️⚠️ تم استبعادك من هذا التحدي",
                "معلمك استبعدك من تنفيذ هذا التحدي.\nالسبب: " + blockReason, "حسناً");
            // نظّف علم الدخول صراحة قبل الرجوع
            if (cc.TournamentId is { } blockedTid) TournamentGuard.ClearInside(blockedTid);
            await Navigation.PopAsync();
            return;
        }
        // ── نسخة الطالب أقدم من المطلوب للبطولة
        if (IsLiveTournament && TournamentUpdateGate.NeedsUpdate(cc.TournamentMinBuild))
        {
            // Clear the inside flag before prompting, so leaving for an update does not leave the
            // student marked as inside the tournament.
            if (cc.TournamentId is { } neededTid) TournamentGuard.ClearInside(neededTid);
            await TournamentUpdateGate.PromptAsync(this, cc.TournamentMinBuild, cc.Title);
            await Navigation.PopAsync();
            return;
        }

        try
        {
            // Block interaction during the intro only for a challenge not yet started; the finally
            // block always lifts it again.
            if (!ChallengeStarted) SetIntroBlocker(true);
            await System.Threading.Tasks.Task.Delay(900);

            // استرجاع الحل المحفوظ — الخيار قبل المساعد عشان رسايله ما تطغاش
            var saved = LoadChallengeProgress(cc.Id);
            // Offer restore only when the save holds at least one component; an empty save is
            // treated as no save.
            if (saved is { Components.Count: > 0 })
            {
                // When a first successful time is already stored, warn that starting over keeps
                // that first time as the recorded one.
                bool first100done = Preferences.ContainsKey(TournamentService.FirstPassTimeKey(cc.Id));
                if (await DisplayAlertAsync("💾 لقينا حلّك المحفوظ",
                        "عايز تكمّل على الحل اللي حفظته قبل كده، ولا تبدأ من جديد؟" +
                        (first100done ? "\n\n⏱️ البدء من جديد مش هيلغي زمن حلّك السابق: تقدر تزوّد درجتك، لكن زمن أول محاولة ناجحة هو زمنك." : ""),
                        "📂 أكمّل حلّي", "🆕 ابدأ من جديد"))
                {
                    ApplyChallengeSave(saved);
                    // Continuing an earlier attempt resumes a stopped timer instead of resetting
                    // it, so elapsed time keeps adding up.
                    if (TimerStopped) ResumeChallengeTimer(); // استكمال الحل = تايمر مستمر
                }
                else
                {
                    DeleteChallengeProgress(cc.Id);
                    ResetChallengeTimer(); // البدء من جديد = محاولة جديدة بتايمر جديد
                }
            }

            // ── إظهار المساعد ──
            if (!_controller.IsMascotActive)
                OnToggleMascot(this, EventArgs.Empty); // appears at the viewport center

            // A student returning to a started challenge gets one short line and skips the welcome
            // and reading, so the timer is not restarted.
            if (ChallengeStarted)
            {
                ShowMascotSpeech(TimerStopped ? "أهلاً من جديد! 👋 تقدر تحسّن حلّك براحتك."
                                              : "أكمل حلّك — التايمر شغال ⏱ إنت قدها! 💪");
                await System.Threading.Tasks.Task.Delay(2400);
                ShowMascotSpeech(null);
                return; // already doing the challenge — no welcome/reading again
            }

            // ثبّت المساعد في مركز شاشة العمل طوال الشرح
            _mascotPresenting = true;
            PinMascotToViewportCenter();

            ShowMascotSpeech("أهلاً! أنا Braralin AI، مرافقتك في التحدي 👋");
            await System.Threading.Tasks.Task.Delay(2400);

            // حدّ المساعد = عدد المحاولات الأولى اللي هيساعد فيها (0 = لا يساعد، -1 = دايماً)
            string limitMsg = cc.AssistantHelpLimit switch
            {
                -1 => "هساعدك في أي وقت محتاجني 💪",
                0  => "التحدي ده اختبار — مش هقدر أساعدك، ركّز وإنت قدها! 💪",
                _  => $"هساعدك في أول {cc.AssistantHelpLimit} محاولات بس، بعدها هتعتمد على نفسك 💪",
            };
            ShowMascotSpeech(limitMsg);
            await System.Threading.Tasks.Task.Delay(2800);

            // The weak-skill hint is given only when the assistant helps on the first attempt, so
            // AssistantHelpLimit 0 stays silent.
            if (cc.AssistantHelpsOn(1))
                await SpeakWeakSkillIfAnyAsync();

            // Read it slowly, sentence by sentence; offer to replay before the timer begins
            string choice;
            do
            {
                await ReadChallengeSlowlyAsync(cc);

                // The inner loop repeats until one of the two buttons is chosen, because the sheet
                // can return null or another value when dismissed.
                do { choice = await DisplayActionSheetAsync("خلصت قراءة التحدي 📖", null, null, "▶️ ابدأ التحدي", "🔁 أعيد القراءة"); }
                while (choice != "▶️ ابدأ التحدي" && choice != "🔁 أعيد القراءة");
            }
            while (choice == "🔁 أعيد القراءة");

            SetIntroBlocker(false);
            // The timer starts only after reading ends, so reading time is never counted.
            BeginChallengeTimer();           // بدء التايمر؛ وقت القراءة ما يتحسبش
            CollapseClassBanner();           // يطوي بانر التحدي
            ShowMascotSpeech("يلا بينا، التايمر بدأ ⏱ بالتوفيق! 🚀");
            await System.Threading.Tasks.Task.Delay(1600);
            ShowMascotSpeech(null);
        }
        catch
        {
            // Any failure during the intro only clears the bubble; finally still unblocks and
            // unpins.
            ShowMascotSpeech(null);
        }
        finally
        {
            SetIntroBlocker(false);
            _mascotPresenting = false;
        }
    }

    // Reads one sentence at a time, with a pause that grows with the sentence length
    async System.Threading.Tasks.Task ReadChallengeSlowlyAsync(CircuitChallenge cc)
    {
        ShowMascotSpeech("📖 التحدي: " + cc.Title);
        await System.Threading.Tasks.Task.Delay(2200);

        foreach (string line in SplitForReading(cc.Desc))
        {
            ShowMascotSpeech(line);
            // The pause is 85 ms per character, kept between 1.6 s and 5 s. A 30 character
            // sentence waits 2550 ms, a 10 character one 1600 ms, and a 100 character one 5000 ms.
            await System.Threading.Tasks.Task.Delay(System.Math.Clamp(line.Length * 85, 1600, 5000));
        }
    }

    static IEnumerable<string> SplitForReading(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        char[] seps = { '\n', '.', '،', '؛', '!', '؟' };
        var sb = new StringBuilder();
        foreach (char c in text)
        {
            sb.Append(c);
            // Split only once the buffer is longer than 8 characters, so a separator right after a
            // short piece does not make a tiny sentence; that piece joins the next one.
            if (Array.IndexOf(seps, c) >= 0 && sb.Length > 8)
            {
                string s = sb.ToString().Trim();
                if (s.Length > 0) yield return s;
                sb.Clear();
            }
        }
        // Text after the last split, even with no ending separator, is still read.
        string rest = sb.ToString().Trim();
        if (rest.Length > 0) yield return rest;
    }

    // ── Speech bubble ─────────────────────────────────────────────────────────

    string _lastMascotSpeech;

    void ShowMascotSpeech(string text)
    {
        // Null or empty means hide; it also clears the last text so the same message is spoken
        // again next time.
        if (string.IsNullOrEmpty(text))
        {
            _lastMascotSpeech = null;
            MainThread.BeginInvokeOnMainThread(() => MascotSpeechRoot.IsVisible = false);
            return;
        }
        // Ticks can call this again with the same text, so sound plays only when the text changes.
        if (text != _lastMascotSpeech)       // ما ينطقش نفس الرسالة كل تيك
        {
            _lastMascotSpeech = text;
            SpeakMascot(text);
        }
        bool irritated = text.Contains("سئمت");
        Color accent   = _controller.IsMascotActive && _controller.Mascot.IsDebugging
                         ? Color.FromArgb("#FF5C5C")
                         : (irritated ? Color.FromArgb("#8090B0") : Color.FromArgb("#FF8800")); // debugger red, irritated grey, otherwise orange
        // UI changes go to the main thread because this is also called from async and callback
        // paths.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            MascotSpeechLabel.Text = text;
            MascotSpeechBubble.Stroke = accent;
            MascotTailLineLeft.Stroke = new SolidColorBrush(accent);
            MascotTailLineRight.Stroke = new SolidColorBrush(accent);
            MascotSpeechBubble.Shadow = new Shadow
            {
                Brush = new SolidColorBrush(accent),
                Offset = new Microsoft.Maui.Graphics.Point(0, 0),
                Radius = 9,
                Opacity = 0.4f,
            };
            MascotSpeechRoot.IsVisible = true;
            UpdateSpeechBubblePosition();
        });
    }

    // ── صوت المساعد (كلام مبهم) ──
    void SpeakMascot(string text)
    {
        if (SoundService.Muted) return;
        SoundService.PlayGibberish(text);
    }

    void HideMascotSpeech()
    {
        MascotSpeechRoot.IsVisible = false;
    }

    // يبلغ المساعد إن المحاكاة شغالة أو واقفة
    void SetMascotSimRunning(bool running)
    {
        if (_controller.IsMascotActive) _controller.Mascot.IsSimulationRunning = running;
    }

    void UpdateSpeechBubblePosition()
    {
        if (!MascotSpeechRoot.IsVisible) return;

        // Anchor at the mascot's speech anchor (in world coords), converted to screen coords,
        // so the bubble appears just above it. The bubble also follows the canvas zoom.
        var (ax, ay) = _controller.Mascot.SpeechAnchorWorld;
        var tr = _controller.Transform;
        // Same world-to-screen mapping used for the canvas, so the bubble tracks pan and zoom.
        float sx = ax * tr.Scale + tr.OffsetX;
        float sy = ay * tr.Scale + tr.OffsetY;

        MascotSpeechLabel.FontSize     = BaseSpeechFontSize * tr.Scale;
        MascotSpeechLabel.MaximumWidthRequest = BaseSpeechMaxWidth  * tr.Scale;

        // Positioning: horizontal center at the anchor, bottom edge above it.
        // If the root hasn't measured its width/height yet, use typical values.
        double measW = MascotSpeechRoot.Width  > 5 ? MascotSpeechRoot.Width  : 200;
        double measH = MascotSpeechRoot.Height > 5 ? MascotSpeechRoot.Height : 70;
        MascotSpeechRoot.TranslationX = sx - measW / 2;
        MascotSpeechRoot.TranslationY = sy - measH;
    }

    void OnMascotTick(object s, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // dt is real elapsed seconds, so the mascot moves at the same speed even when ticks arrive
        // late.
        double dt = (now - _mascotLastTick).TotalSeconds;
        _mascotLastTick = now;
        if (_mascotPresenting)
            PinMascotToViewportCenter();                     // speech: fixed at the center of the working screen
        else
            _controller.Mascot.Update(dt, _controller.Components);
        // Repaint the canvas every tick and keep the bubble's position in step
        CircuitCanvas.Invalidate();
        UpdateSpeechBubblePosition();
        // Button state is read back from its text colour; the colours must match those set by the
        // Set*ButtonActive methods or the auto-reset stops working.
        if (Color.FromArgb("#FF5C5C").Equals(DebuggerBtn.TextColor) && !_controller.Mascot.IsDebugging)
            SetDebuggerButtonActive(false);
        if (Color.FromArgb("#9B6DFF").Equals(TeacherBtn.TextColor) && !_controller.Mascot.IsTeaching)
            SetTeacherButtonActive(false);
    }

    // ── Auto-run on code modification ─────────────────────────────────────────

    async void NotifyCodeModified()
    {
        MarkDirty();
        NormalizeBlockOrder(_blocks);

        if (!_running || !_hotReloadEnabled) return;

        // Each edit cancels the pending run, so only the last edit within 500 ms starts OnRun.
        _hrDebounce?.Cancel();
        _hrDebounce = new CancellationTokenSource();
        var token = _hrDebounce.Token;
        try
        {
            await Task.Delay(500, token);
            if (!token.IsCancellationRequested)
                OnRun(null, EventArgs.Empty);
        }
        catch (OperationCanceledException) { }
    }

    // ── زرّ تشغيل/قفل نافذة اختيار الطرف ──
    async void OnTogglePinChoice(object sender, EventArgs e)
    {
        _pinChoiceEnabled = !_pinChoiceEnabled;
        Preferences.Set("pin_choice_popup", _pinChoiceEnabled);
        ApplyPinChoiceButtonLook();
        await ShowToastAsync(_pinChoiceEnabled ? "🎯" : "🤫",
            _pinChoiceEnabled
                ? "نافذة اختيار الطرف: شغّالة"
                : "نافذة اختيار الطرف: مقفولة — هيتم اختيار أقرب طرف تلقائياً",
            _pinChoiceEnabled ? "#1565C0" : "#4A6080", 2200);
    }

    void ApplyPinChoiceButtonLook()
    {
        PinHelpBtn.BackgroundColor = Color.FromArgb(_pinChoiceEnabled ? "#1565C0" : "#0D2047");
        PinHelpBtn.TextColor = Color.FromArgb(_pinChoiceEnabled ? "#FFFFFF" : "#8B949E");
    }

    // اختيار الطرف من الجسم: candidates = الأطراف المتقاربة مرتبة، choose(null) = إلغاء
    void OnPinChoiceRequested(List<(PinPoint Pin, string Name)> candidates, Action<PinPoint> choose)
    {
        // With the popup off the first candidate is chosen; candidates must be non-empty and
        // sorted nearest first.
        if (!_pinChoiceEnabled) { choose(candidates[0].Pin); return; } // المفتاح مقفول: أقرب طرف مباشرة
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var labels = candidates.Select(c => $"{c.Name} ← {c.Pin.PinName}").ToArray();
            string choice = await DisplayActionSheetAsync(
                "👇 إصبعك غطّى أكتر من طرف — اختر الطرف المقصود:", "إلغاء", null, labels);
            // Cancel or dismissal gives an index of -1, which passes null to choose to cancel the
            // pick.
            int idx = Array.IndexOf(labels, choice);
            choose(idx >= 0 ? candidates[idx].Pin : null);
        });
    }

    // ── شريط التحكم العائم ──
    void OnFloatRun(object sender, EventArgs e) { if (RunBtn.IsEnabled) OnRun(sender, e); }
    void OnFloatStop(object sender, EventArgs e) { if (StopBtn.IsEnabled) OnStop(sender, e); }
    void OnFloatStep(object sender, EventArgs e) { if (StepBtn.IsEnabled) OnStep(sender, e); }
    void OnFloatCode(object sender, EventArgs e) { OnToggleCodePanel(sender, new TappedEventArgs(null)); }

    // ── Toggle left panel (smooth slide animation) ────────────────────────────

    void OnToggleCodeExpand(object? s, TappedEventArgs e)
    {
        _codeExpanded = !_codeExpanded;
        if (_codeExpanded)
        {
            _preExpandWidth = CodeDrawer.WidthRequest;
            CodeDrawer.WidthRequest = Width > MinDrawerWidth ? Width : MaxDrawerWidth;
            ExpandLbl.Text = "⊟";
        }
        else
        {
            CodeDrawer.WidthRequest = _preExpandWidth;
            ExpandLbl.Text = "⛶";
        }
    }

    async void OnToggleCodePanel(object? s, TappedEventArgs e)
    {
        // Presses during the slide are ignored so opening and closing animations never overlap.
        if (_panelAnimating) return;
        _panelAnimating = true;

        _codePanelOpen = !_codePanelOpen;
        if (_codePanelOpen)
        {
            CodeDrawer.IsVisible = true;
            EnsureCodeUi();
            CodeToggleBtn.BackgroundColor = Color.FromArgb("#1565C0");
            await CodeDrawer.TranslateToAsync(0, 0, 270, Easing.CubicOut);
        }
        else
        {
            CodeToggleBtn.BackgroundColor = Theme.BoardRaised;
            await CodeDrawer.TranslateToAsync(DrawerWidth, 0, 210, Easing.CubicIn);
            CodeDrawer.IsVisible = false;
        }
        _panelAnimating = false;
        UpdateLiveTimer();
        FloatUndoBtn.IsVisible = !_running && !_codePanelOpen; // undo only while stopped with the code panel closed

        // فتح لوحة الكود يخفي اللوحة اليسرى، وقفلها يرجّعها لو كانت اتخفت تلقائياً
        if (_codePanelOpen && _leftPanelVisible) { _leftAutoHidden = true; SetLeftPanel(false); }
        else if (!_codePanelOpen && _leftAutoHidden)
        {
            _leftAutoHidden = false;
            if (!_running) SetLeftPanel(true);
        }
    }

    void OnDynamicBlocksSizeChanged(object? sender, EventArgs e)
    {
        // keep the palette column wide enough for the operation blocks that pop out beside it
        if (_codeExpanded || _codeMode) return; // full-width elements handle their own fit
        // Adds 28 and 24 px of margin to the blocks width, clamped to the drawer limits. Example:
        // blocks 300 wide give 352 if within range.
        double fit = Math.Clamp(DynamicBlocks.Width + 28 + 24, MinDrawerWidth, MaxDrawerWidth);
        // Changes under 2 px are skipped to avoid layout loops from tiny size swings.
        if (Math.Abs(fit - CodeDrawer.WidthRequest) < 2) return;
        CodeDrawer.WidthRequest = fit;
        if (!_codePanelOpen) CodeDrawer.TranslationX = fit; // keep a closed panel flush off-screen
    }

    void OnAddBlock(object s, EventArgs e)
    {
        if (_selectedIds.Count == 1)
        {
            var loc = FindBlockLocation(_selectedIds.First(), _blocks);
            // When a block other than the start block is selected, the new block goes right after it in the same
            // list; otherwise -1 is passed with the top-level list.
            if (loc is { } l && l.Item1[l.Item2].BlockType != CodeBlockType.WhenRun)
            { ShowAddBlockPanel(l.Item1, l.Item2 + 1); return; }
        }
        ShowAddBlockPanel(_blocks, -1);
    }

    (List<CodeBlock>, int)? FindBlockLocation(string id, List<CodeBlock> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].Id == id) return (list, i);
            // Search goes depth-first through Children, then ElseChildren, returning the list that
            // actually holds the block and its index.
            if (list[i].Children?.Count > 0 && FindBlockLocation(id, list[i].Children) is { } r) return r;
            if (list[i].ElseChildren?.Count > 0 && FindBlockLocation(id, list[i].ElseChildren) is { } r2) return r2;
        }
        return null;
    }
}
