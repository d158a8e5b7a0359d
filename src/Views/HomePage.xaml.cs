/*
 * HomePage is the code-behind for the home screen. It turns tile taps into page pushes, and almost
 * every push goes through OpenAsync, which lets only one open run at a time and checks that the
 * page is still attached. It also fills several banners (season, exam, subscription) from service
 * calls, and each load records what it showed in snapshot and hidden fields. Other parts of the
 * page handle the competition gate before the tournament opens, a once-per-session offline alert
 * and a delayed What's New modal. The flags _opening, _whatsNewChecked and
 * _offlineAlertShownThisSession are per-instance state that stops overlapping calls from repeating
 * work.
 */
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class HomePage : ContentPage
{
    /// <summary>
    /// When online, this records the online time and clears the session flag so a later offline
    /// stretch can alert again. When offline, it alerts at most once per session, and only when
    /// AuthService reports the alert as due.
    /// </summary>
    private async Task CheckConnectivityAsync()
    {
        var auth = AuthService.Instance;

        if (auth.IsInternetAvailable)
        {
            auth.RecordOnlineTime();
            _offlineAlertShownThisSession = false;
            return;
        }

        // Both guards must pass: no alert has been shown yet this session, and the service says
        // enough offline time has built up.
        if (_offlineAlertShownThisSession || !auth.IsOfflineAlertDue) return;
        // The flag is set before the await, so a second call that overlaps this one returns early
        // instead of showing a second alert.
        _offlineAlertShownThisSession = true;

        // The dialog is marshalled to the main thread, so it shows correctly whichever thread
        // called this method.
        await MainThread.InvokeOnMainThreadAsync(async () =>
            await DisplayAlertAsync(
                "⚠️ تنبيه أماني",
                $"لم يتم الاتصال بالإنترنت منذ {auth.OfflineDays()} أيام.\n\n" +
                $"يُنصح بالاتصال بالإنترنت بشكل دوري لضمان أمان حسابك وتحديث البيانات.",
                "حسناً"));
    }

    private async void NavigateTo(string page)
    {
        // Only the key "simulation2" is handled; any other string does nothing.
        if (page == "simulation2")
        {
            await OpenAsync(() => new SimulationPage2(), nameof(SimulationPage2));
        }
    }

    private async void OnGuideClicked(object? sender, EventArgs e)
    {
        // The onboarding guide opens with fromMenu false here.
        await OpenAsync(() => new OnboardingPage(fromMenu: false), nameof(OnboardingPage));
    }

    private async Task MaybeShowWhatsNewAsync()
    {
        // _whatsNewChecked limits this to one attempt per page instance unless an attempt is
        // abandoned and reset below.
        if (_whatsNewChecked || !WhatsNewPage.ShouldShow())
            return;
        // The flag is set before the 900 ms delay, so repeated appearances during the wait cannot
        // queue a second modal.
        _whatsNewChecked = true;

        // Let the OnAppearing navigation settle before layering a modal over it.
        await Task.Delay(900);
        // لو خرج من الرئيسية في الأثناء متفرضش عليه العرض
        if (Navigation.ModalStack.Count > 0 ||
            Navigation.NavigationStack.LastOrDefault() != this)
        {
            // The flag is cleared because the user left the home page during the delay, so a later
            // appearance can try again.
            _whatsNewChecked = false;
            return;
        }

        try
        {
            // The callback given to WhatsNewPage pushes a fresh SimulationPage2 and calls
            // OpenBlocksSoon on it only after that push completes.
            await Navigation.PushModalAsync(new WhatsNewPage(async () =>
            {
                var project = new SimulationPage2();
                await Navigation.PushAsync(project);
                project.OpenBlocksSoon();
            }));
            // Only mark it read once it's actually on screen — if PushModalAsync
            // throws, the modal never shows and the feature would vanish forever.
            WhatsNewPage.MarkSeen();
        }
        catch (Exception ex)
        {
            // Because the exception skips MarkSeen, the modal stays eligible for a later attempt.
            CrashLogger.Write("WhatsNew/show", ex);
        }
    }

    private async void OnStartSimulationClicked(object? sender, EventArgs e)
    {
        await OpenAsync(() => new SimulationPage2(), nameof(SimulationPage2));
    }

    private async void Button_Clicked(object? sender, EventArgs e)
    {
        await OpenAsync(() => new ProjectsPage(), nameof(ProjectsPage));
    }

    private async void OnChallengesClicked(object? sender, EventArgs e)
    {
        await OpenAsync(() => new ChallengesPage(), nameof(ChallengesPage));
    }

    private async void OnFreePlayClicked(object? sender, EventArgs e)
    {
        // null means "free build session" — no challenge is loaded.
        await OpenAsync(() => new RobotBuilderPage(challenge: null), nameof(RobotBuilderPage));
    }

    private async void OnSandboxClicked(object? sender, EventArgs e)
    {
        await OpenAsync(() => new SandboxPage(), nameof(SandboxPage));
    }

    private async void OnJoystickClicked(object? sender, EventArgs e)
    {
        await OpenAsync(() => new JoystickPage(), nameof(JoystickPage));
    }

    private async void OnProjectBuilderClicked(object? sender, EventArgs e)
    {
        // The subscription check runs before the factory, so a user without access never
        // constructs Builder3DLabPage and sees the upgrade prompt instead.
        if (!SubscriptionService.Instance.CanUseProjectBuilder())
        {
            await SubscriptionService.Instance.ShowUpgradePromptAsync(Navigation, "باني المشاريع 3D");
            return;
        }
        await OpenAsync(() => new Builder3DLabPage(), nameof(Builder3DLabPage));
    }

    private async void OnBuddyClicked(object? sender, EventArgs e)
    {
        // BuddyBuilderPage is constructed with null here.
        await OpenAsync(() => new BuddyBuilderPage(null), nameof(BuddyBuilderPage));
    }

    private async void OnProfileClicked(object? sender, EventArgs e)
    {
        await OpenAsync(() => new ProfilePage(), nameof(ProfilePage));
    }

    private async void OnClassroomTabTapped(object? sender, TappedEventArgs e)
    {
        await OpenAsync(() => new ClassroomPage(), nameof(ClassroomPage));
    }

    // ── Competition banner ───────────────────────────────────────────
    private async void OnTournamentTapped(object? sender, TappedEventArgs e)
    {
        // The current state is saved so the banner can return to it after the temporary Opening
        // state.
        CompState priorState = _compState;
        SetCompetitionStatus(CompState.Opening);   // guard against a double tap
        try
        {
            // A failure in this call lands in the bare catch, and the tournament still opens.
            var gate = await new ExamService().GetGateStatusAsync();
            // The prior state is restored before any dialog, so the banner does not stay in
            // Opening while an alert waits for the user.
            SetCompetitionStatus(priorState);

            // Only an enabled gate that the student has not passed produces a message; a disabled
            // or passed gate falls straight through to opening the tournament.
            if (gate.GateEnabled && !gate.Passed)
            {
                // The reason text depends on TookExam: an untaken exam gets a "not taken yet"
                // line, otherwise the score is shown against the pass mark, for example 4/10 with
                // PassMark 6.
                string why = !gate.TookExam
                    ? "لسه محلتش الامتحان النظري."
                    : $"درجتك في النظري {gate.Score}/10 والمطلوب {gate.PassMark} على الأقل.";

                // Trial tournaments warn but never block — we let them in so
                // they can still prove themselves on the strip.
                if (gate.WarnOnly)
                {
                    await DisplayAlertAsync(
                        "⚠️ تنبيه — بطولة تجريبية",
                        $"{why}\n\nالمرة دي هندخّلك، لكن من البطولة الجاية " +
                        $"اجتياز الامتحان النظري ({gate.PassMark}/10) شرط للدخول. ذاكر واستعد! 📚",
                        "فاهم، كمّل");
                }
                else
                {
                    // The accept button reads differently depending on TookExam, and go is true
                    // only when accept is pressed.
                    bool go = await DisplayAlertAsync(
                        "🔒 البطولة مقفولة",
                        $"{why}\n\nدخول البطولة محتاج اجتياز الامتحان النظري الأول " +
                        $"({gate.PassMark}/10 على الأقل). لو فاتك الامتحان كلّم المعلم عشان فرصة الإعادة.",
                        gate.TookExam ? "تمام" : "افتح الامتحان", "إغلاق");

                    // The exam link opens only for a student who has not taken the exam; one who
                    // took it and scored too low just closes the dialog.
                    if (go && !gate.TookExam)
                        await AppWindow.OpenLinkAsync(this, "https://exam-portal.example/exam");
                    // This return blocks the tournament; the finally block still runs before
                    // leaving.
                    return;
                }
            }
        }
        catch { /* backend unreachable → don't block a legitimate player */ }
        finally { if (_compState == CompState.Opening) SetCompetitionStatus(priorState); }

        // Execution reaches this line when the gate is disabled or passed, when it only warns, or
        // when the gate request threw.
        await OpenAsync(() => new TournamentPage(), nameof(TournamentPage));
    }

    // ===============================================================
    //  📅 SEASON BANNER — rivalry + how points work
    // ===============================================================

    private async Task<bool> LoadSeasonBannerAsync()
    {
        // The method returns true when the banner state was resolved, whether shown or hidden, and
        // false only when an exception occurred.
        try
        {
            var season = await SeasonService.Instance.GetCurrentSeasonAsync();
            // No current season hides the banner and clears the snapshot.
            if (season == null)
            {
                SeasonBanner.IsVisible = false;
                _seasonSnapshot = null;
                _seasonHidden = true;
                return true;
            }

            string title = "🏁 دوري الموسم — " + season.Title;

            // Null standings become an empty list, so FindIndex gives -1 and the generic "join
            // every tournament" text is used.
            var board = await SeasonService.Instance.GetStandingsAsync() ?? new();
            string myDev = FirebaseService.GetOrCreateDeviceId();
            // The index is zero-based and is shown as myRank + 1; for example, index 2 on a
            // 10-entry board displays rank 3 of 10 with that entry's points.
            int myRank = board.FindIndex(s => s.DeviceId == myDev);
            // The first-place points are what the banner presents as the reward for winning a
            // tournament.
            int winPts = SeasonService.PointsForRank(1);
            string sub = myRank >= 0
                ? $"مركزك: {myRank + 1} من {board.Count} · {board[myRank].Pts} نقطة · " +
                  $"الفوز بالبطولة = {winPts} نقطة — كمّل!"
                : $"الفوز بالبطولة = {winPts} نقطة · والمشاركة بتكسّب برضه — " +
                  "شارك في كل بطولة وكن بطل الموسم!";

            SeasonBanner.IsVisible = true;
            // The labels get the text after StripEmoji, while _seasonSnapshot keeps the unstripped
            // strings.
            SeasonBannerTitleLbl.Text = StripEmoji(title);
            SeasonBannerSubLbl.Text = StripEmoji(sub);
            _seasonSnapshot = (title, sub);
            _seasonHidden = false;
            return true;
        }
        catch { return false; }
    }

    private async void OnSeasonBannerTapped(object? sender, TappedEventArgs e)
    {
        await OpenAsync(() => new LeaderboardPage(showSeason: true), nameof(LeaderboardPage));
    }

    // ===============================================================
    //  📘 EXAM BANNER
    // ===============================================================

    private async Task<bool> LoadExamBannerAsync()
    {
        try
        {
            // The schedule banner from GetBannerAsync takes priority; the per-student status is
            // consulted only when that banner is null.
            var svc = new ExamService();

            // 1) Smart schedule banner
            var banner = await svc.GetBannerAsync();
            if (banner != null)
            {
                // These two fields are what the banner and code-chip tap handlers later read.
                _examUrl  = banner.LinkWithCode;
                _examCode = banner.Code;

                ExamBanner.IsVisible    = true;
                ExamBannerTitleLbl.Text = banner.Title;

                // The copy chip appears only for a non-empty code that has not been used yet.
                bool showChip = !string.IsNullOrEmpty(banner.Code) && !banner.Used;
                ExamCodeChip.IsVisible  = showChip;
                if (showChip)
                    ExamCodeLbl.Text = banner.Code;

                // nowMs is server time in Unix milliseconds, the same unit as StartAt, which it is
                // compared with below.
                long nowMs = new DateTimeOffset(
                    ServerClock.UtcNow, TimeSpan.Zero).ToUnixTimeMilliseconds();

                // The branch order matters: an ended exam with a score wins over Used, and Used
                // wins over a not-yet-open start time.
                if (banner.Ended && banner.Score.HasValue)
                {
                    // The window closed — the score now lights up with review.
                    int s = banner.Score.Value;
                    // This banner uses a fixed pass mark of 6 out of 10.
                    bool passed = s >= 6;
                    ExamCodeChip.IsVisible  = false;
                    ExamBannerTitleLbl.Text = $"نتيجتك: {s} من 10";
                    ExamBannerSubLbl.Text   = passed
                        ? "برافو — ناجح! افتح تشوف شرح كل سؤال"
                        : "محتاج مراجعة (النجاح من 6) — افتح تشوف شرح كل سؤال";
                    ExamBannerActionLbl.Text = "الشرح ←";
                }
                else if (banner.Used)
                {
                    ExamBannerSubLbl.Text    = "سلّمت إجاباتك ✓ — ارجع بعد قفل الامتحان تشوف الشرح";
                    ExamBannerActionLbl.Text = "افتح ←";
                }
                else if (banner.StartAt > nowMs)
                {
                    // Timer hasn't opened the exam yet — don't send students to
                    // a page that just locks them out. Show the countdown.
                    var left = TimeSpan.FromMilliseconds(banner.StartAt - nowMs);
                    // The countdown uses truncated units: 30 hours shows 1 day, 90 minutes shows 1
                    // hour, and 45 minutes shows 45 minutes.
                    string when = left.TotalHours >= 24 ? $"{(int)left.TotalDays} يوم"
                                : left.TotalHours >= 1   ? $"{(int)left.TotalHours} ساعة"
                                :                          $"{(int)left.TotalMinutes} دقيقة";
                    // When the schedule supplies its own subtitle, the countdown is appended to it
                    // instead of replacing it.
                    ExamBannerSubLbl.Text    = string.IsNullOrEmpty(banner.Sub)
                        ? "يفتح بعد " + when
                        : banner.Sub + " — يفتح بعد " + when;
                    ExamBannerActionLbl.Text = "قريبًا";
                }
                else
                {
                    ExamBannerSubLbl.Text    = banner.Sub;
                    ExamBannerActionLbl.Text = banner.Action;
                }

                // The snapshot captures the labels as they read after whichever branch ran, plus
                // the URL, code, chip flag and EndAt.
                _examSnapshot = new BannerSnapshot(
                    ExamBannerTitleLbl.Text, ExamBannerSubLbl.Text,
                    ExamBannerActionLbl.Text, _examUrl, banner.Code, showChip, banner.EndAt);
                _examHidden = false;
                return true;
            }

            // 2) Per-student banner — shows when the access window is open or
            // when the student has already submitted.
            _examUrl  = "https://exam-portal.example/exam";
            _examCode = null;
            ExamCodeChip.IsVisible = false;

            var status = await svc.GetMyStatusAsync();
            // A null status counts as a failed load and leaves the banner's visibility unchanged.
            if (status == null) return false;

            // Visibility follows status.Active, and an inactive window clears the snapshot and
            // marks the banner hidden.
            ExamBanner.IsVisible = status.Active;
            if (!status.Active)
            {
                _examSnapshot = null;
                _examHidden = true;
                return true;
            }

            // A used code takes priority over an available code, and a student with no code is
            // told to enter the one from their teacher.
            if (status.HasCode && status.Used)
            {
                ExamBannerTitleLbl.Text  = "خلّصت الامتحان النظري";
                ExamBannerSubLbl.Text    = status.Score.HasValue
                    ? $"درجتك: {status.Score}/10 — مبروك!"
                    : "نتيجتك اتسجّلت بنجاح";
                ExamBannerActionLbl.Text = "";
            }
            else if (status.HasCode)
            {
                ExamBannerTitleLbl.Text  = "امتحان نظري متاح";
                ExamBannerSubLbl.Text    = "كودك: " + status.Code + " — عندك ساعة من لحظة البدء";
                ExamBannerActionLbl.Text = "ادخل ←";
            }
            else
            {
                ExamBannerTitleLbl.Text  = "امتحان نظري متاح";
                ExamBannerSubLbl.Text    = "افتح الصفحة واكتب الكود اللي وصلك من معلمك";
                ExamBannerActionLbl.Text = "ادخل ←";
            }

            // The fallback snapshot always records the chip as hidden and an EndAt of 0.
            _examSnapshot = new BannerSnapshot(
                ExamBannerTitleLbl.Text, ExamBannerSubLbl.Text,
                ExamBannerActionLbl.Text, _examUrl, status.Code, false, 0);
            _examHidden = false;
            return true;
        }
        catch { return false; }
    }

    private async void OnExamBannerTapped(object? sender, TappedEventArgs e)
    {
        // The handler opens whichever URL the most recent successful load stored.
        await AppWindow.OpenLinkAsync(this, _examUrl);
    }

    private async void OnExamCodeTapped(object? sender, TappedEventArgs e)
    {
        // With no code stored there is nothing to copy.
        if (string.IsNullOrEmpty(_examCode)) return;
        try
        {
            await Clipboard.Default.SetTextAsync(_examCode);
            // Pending animations are cancelled so a quick second tap restarts the pulse instead of
            // stacking scale animations.
            ExamCodeChip.CancelAnimations();
            ExamCodeLbl.Text = "اتنسخ ✓";
            // The chip pulses to 1.08 and back in two 90 ms steps, then the confirmation text
            // stays up for 900 ms.
            await ExamCodeChip.ScaleToAsync(1.08, 90, Easing.CubicOut);
            await ExamCodeChip.ScaleToAsync(1.00, 90, Easing.CubicIn);
            await Task.Delay(900);
        }
        catch { /* clipboard unavailable */ }
        finally { ExamCodeLbl.Text = _examCode; }
    }

    private async void OnLessonsClicked(object? sender, EventArgs e)
    {
        await OpenAsync(() => new LessonsPage(), nameof(LessonsPage));
    }

    private async void OnSmartReviewTapped(object? sender, EventArgs e)
    {
        await OpenAsync(() => new SmartReviewPage(), nameof(SmartReviewPage));
    }

    // ── Subscription banner ──────────────────────────────────────────
    private void RefreshSubscriptionBanner()
    {
        // Advanced and Basic get their own styling, and every other tier falls into the
        // no-subscription branch.
        var info = SubscriptionService.Instance.Current;

        if (info.Tier == SubscriptionTier.Advanced)
        {
            SubStatusBorder.Stroke          = Token("Amber");
            SubIconBorder.BackgroundColor   = Token("AmberSoft");
            SubIconLbl.Text                 = "\uF521";   // crown
            SubIconLbl.TextColor            = Token("Amber");
            SubTierLbl.Text                 = "اشتراك متقدم";
            SubTierLbl.TextColor            = Token("Amber");
            // Advanced shows the expiry date when one exists and hides the action button, since
            // there is no higher tier to offer.
            SubDetailLbl.Text               = info.ExpiryDate.HasValue
                ? $"صالح حتى {info.ExpiryDate.Value:dd/MM/yyyy}"
                : "جميع الميزات مفعّلة — يتجدد تلقائياً";
            SubActionBorder.IsVisible       = false;
        }
        else if (info.Tier == SubscriptionTier.Basic)
        {
            SubStatusBorder.Stroke          = Token("TraceLive");
            SubIconBorder.BackgroundColor   = Token("TealSoft");
            SubIconLbl.Text                 = "\uF005";   // star
            SubIconLbl.TextColor            = Token("Teal");
            SubTierLbl.Text                 = "اشتراك أساسي";
            SubTierLbl.TextColor            = Token("Teal");
            SubDetailLbl.Text               = info.ExpiryDate.HasValue
                ? $"صالح حتى {info.ExpiryDate.Value:dd/MM/yyyy} — اضغط للترقية"
                : "يتجدد تلقائياً — اضغط للترقية للمتقدم";
            SubActionBorder.IsVisible       = true;
            SubActionLbl.Text               = "ترقية";
            SubActionLbl.TextColor          = Token("Teal");
        }
        else
        {
            SubStatusBorder.Stroke          = Token("TraceLine");
            SubIconBorder.BackgroundColor   = Token("CopperSoft");
            SubIconLbl.Text                 = "\uF023";   // lock
            SubIconLbl.TextColor            = Token("Copper");
            SubTierLbl.Text                 = "لا يوجد اشتراك نشط";
            SubTierLbl.TextColor            = Token("Copper");
            SubDetailLbl.Text               = "اضغط للاشتراك والوصول لكامل الميزات";
            SubActionBorder.IsVisible       = true;
            SubActionLbl.Text               = "اشترك";
            SubActionLbl.TextColor          = Token("Copper");
        }
    }

    private async void OnSubBannerTapped(object? sender, EventArgs e)
    {
        await Navigation.PushModalAsync(new PaywallPage(showCurrentTier: true));
        // The refresh runs as soon as the modal push completes, not when the paywall is closed.
        RefreshSubscriptionBanner();
    }

    private async void OnLeaderboardTapped(object? sender, TappedEventArgs e)
    {
        await OpenAsync(() => new LeaderboardPage(showSeason: false), nameof(LeaderboardPage));
    }

    private async void OnCaldeLixTapped(object? sender, TappedEventArgs e)
    {
        if (!SubscriptionService.Instance.CanUseCaldeLix())
        {
            bool wants;
            try
            {
                // If showing the alert throws, the handler returns without navigating.
                wants = await DisplayAlertAsync(
                    "معمل الذكاء الاصطناعي",
                    "معمل الذكاء متاح في الاشتراك الأساسي والمتقدم.",
                    "عرض الخطط", "لاحقاً");
            }
            catch { return; }

            // Handler is checked because the page may have been detached while the alert was open.
            if (wants && Handler != null)
                await Navigation.PushModalAsync(new PaywallPage());
            return;
        }

        await OpenAsync(() => new CaldeLixPage(), nameof(CaldeLixPage));
    }

    private async void OnDismissComingSoon(object? sender, EventArgs e)
    {
        // The overlay fades out over 180 ms before it is hidden, so the hide happens after the
        // animation.
        await ComingSoonOverlay.FadeToAsync(0, 180);
        ComingSoonOverlay.IsVisible = false;
    }

    /// <summary>
    /// Push a tile's page. One page at a time, and only while the page is
    /// attached to a handler and a window.
    /// </summary>
    /// <remarks>
    /// The <paramref name="make"/> factory is invoked inside the guarded try.
    /// An <see cref="IndexOutOfRangeException"/> while building the page gets one
    /// brief retry after being logged; any other failure is logged by
    /// <see cref="CrashLogger"/>.
    /// </remarks>
    private async Task OpenAsync(Func<Page> make, string name)
    {
        // A push already in progress, or a page detached from its handler or window, makes this
        // call return without doing anything.
        if (_opening || Handler is null || Window is null) return;
        // The flag is set before any await, so a second tap during page construction or the push
        // is dropped.
        _opening = true;
        try
        {
            Page page;
            try
            {
                page = make();
            }
            catch (IndexOutOfRangeException ex)
            {
                CrashLogger.Write($"Open {name} (retry)", ex);
                await Task.Delay(150);
                // The retry runs once; if it throws again, the outer catch logs the failure under
                // the plain name.
                page = make();
            }
            // The attachment is checked again because the page may have detached during the
            // factory call or the retry delay.
            if (Handler is null || Window is null) return;
            await Navigation.PushAsync(page);
        }
        catch (Exception ex)
        {
            CrashLogger.Write($"Open {name}", ex);
        }
        finally { _opening = false; }
    }
}
