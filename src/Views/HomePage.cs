/*
 * Home page handlers that gate tournament entry on the theory-exam status, fill the season and
 * exam banners from server calls, style the subscription card by tier, and open child pages. Most
 * taps go through OpenAsync, whose _opening flag lets only one page push run at a time. Both
 * banner loaders return false when the call throws, leaving what is on screen untouched. They
 * return true once they have filled or hidden the banner, and on that path they also set a
 * snapshot and a hidden flag. MaybeShowWhatsNewAsync uses _whatsNewChecked so its modal is tried
 * once per page instance, unless the user had already left the page.
 */
namespace CylaRex.Views
{
	public partial class HomePage : global::Microsoft.Maui.Controls.ContentPage
	{

    /// <summary>
    /// The catch falls through to opening the tournament, so a failed gate call never blocks entry;
    /// only the locked, non-WarnOnly branch returns before OpenAsync.
    /// </summary>
    async void OnTournamentTapped(object? sender, TappedEventArgs e)
    {
        // البطولة مبنية على النظري: بنتحقق من البوابة الأول، ولو لسه مانجحش نوضّح
        // إنه محتاج اجتياز النظري. لو السيرفر مش واصل بنكمّل من غير قفل.
        try
        {
            var gate = await new CylaRex.Services.ExamService().GetGateStatusAsync();
            if (gate.GateEnabled && !gate.Passed)
            {
                // The message depends on whether an exam was taken. For example, TookExam true,
                // Score 4 and PassMark 6 give the score-versus-pass-mark text, while TookExam
                // false gives the not-taken text.
                var why = !gate.TookExam
                    ? "لسه محلتش الامتحان النظري."
                    : $"درجتك في النظري {gate.Score}/10 والمطلوب {gate.PassMark} على الأقل.";
                // المرة دي تجريبية (WarnOnly): بننبّه ونسمح بالدخول من غير ما نقفل
                if (gate.WarnOnly)
                {
                    await DisplayAlertAsync("⚠️ تنبيه — بطولة تجريبية",
                        $"{why}\n\nالمرة دي هندخّلك، لكن من البطولة الجاية " +
                        $"اجتياز الامتحان النظري ({gate.PassMark}/10) شرط للدخول. ذاكر واستعد! 📚",
                        "فاهم، كمّل");
                }
                else
                {
                    // DisplayAlertAsync with two buttons returns true for the first one. That
                    // button offers to open the exam only when no exam was taken, so the link
                    // opens only in that case.
                    var want = await DisplayAlertAsync("🔒 البطولة مقفولة",
                        $"{why}\n\nدخول البطولة محتاج اجتياز الامتحان النظري الأول " +
                        $"({gate.PassMark}/10 على الأقل). لو فاتك الامتحان كلّم المعلم عشان فرصة الإعادة.",
                        gate.TookExam ? "تمام" : "افتح الامتحان",
                        "إغلاق");
                    if (want && !gate.TookExam)
                        await CylaRex.Helpers.AppWindow.OpenLinkAsync(this, "https://aldavia.com/exam");
                    // This early return is the only path that keeps a student out of the
                    // tournament.
                    return;
                }
            }
        }
        catch { }
        // Reached after a warn-only alert, when the gate is off or already passed, or when the
        // gate call threw.
        await OpenAsync(() => new CylaRex.Views.TournamentPage(), "TournamentPage");
    }

    // ===== Season banner — مركز الطالب في دوري الموسم =====
    async Task<bool> LoadSeasonBannerAsync()
    {
        try
        {
            var season = await CylaRex.Services.SeasonService.Instance.GetCurrentSeasonAsync();
            // A null season counts as no active season, unlike an exception. The banner is hidden,
            // the snapshot is cleared and the method reports success.
            if (season == null)
            { SeasonBanner.IsVisible = false; _seasonSnapshot = null; _seasonHidden = true; return true; }
            var title = "🏁 دوري الموسم — " + season.Title;
            // A null standings list becomes empty, so FindIndex gives -1 and the generic subtitle
            // is shown.
            var standings = await CylaRex.Services.SeasonService.Instance.GetStandingsAsync() ?? new();
            var myDev = CylaRex.Services.FirebaseService.GetOrCreateDeviceId();
            // Rank is the list position plus one. For example, index 2 in 15 entries reads as
            // place 3 of 15.
            int my = standings.FindIndex(s => s.DeviceId == myDev);
            // The win reward shown is the point value for first place.
            int winPts = CylaRex.Services.SeasonService.PointsForRank(1);
            var sub = my >= 0
                ? $"مركزك: {my + 1} من {standings.Count} · {standings[my].Pts} نقطة · " + $"الفوز بالبطولة = {winPts} نقطة — كمّل!"
                : $"الفوز بالبطولة = {winPts} نقطة · والمشاركة بتكسّب برضه — " + "شارك في كل بطولة وكن بطل الموسم!";
            SeasonBanner.IsVisible = true;
            // The labels get emoji-stripped text, while the snapshot keeps the original strings.
            SeasonBannerTitleLbl.Text = StripEmoji(title); SeasonBannerSubLbl.Text = StripEmoji(sub);
            _seasonSnapshot = (title, sub); _seasonHidden = false; return true;
        }
        catch { return false; } // السيرفر مش واصل → ابقِ اللي ظاهر (ماتمسحش)
    }
    /// <summary>
    /// Opens the leaderboard in season mode, unlike OnLeaderboardTapped.
    /// </summary>
    async void OnSeasonBannerTapped(object? sender, TappedEventArgs e)
        => await OpenAsync(() => new CylaRex.Views.LeaderboardPage(season: true), "LeaderboardPage");

    // ===== بانر الامتحان النظري (كود الطالب) =====
    async Task<bool> LoadExamBannerAsync()
    {
        try
        {
            var svc = new CylaRex.Services.ExamService();
            // ① بانر رسمي مجدول من الأدمن
            var banner = await svc.GetBannerAsync();
            if (banner != null)
            {
                // The stored link is what OnExamBannerTapped opens, and the stored code is what
                // OnExamCodeTapped copies.
                _examUrl = banner.LinkWithCode;   // الامتحان يفتح بالكود جاهز
                _examCode = banner.Code;
                ExamBanner.IsVisible = true;
                ExamBannerTitleLbl.Text = banner.Title;
                // The copy chip is shown only for a non-empty code that has not been used yet.
                var hasCode = !string.IsNullOrEmpty(banner.Code) && !banner.Used;
                ExamCodeChip.IsVisible = hasCode;
                if (hasCode) ExamCodeLbl.Text = banner.Code;
                // ServerClock.UtcNow is taken as UTC and converted to Unix milliseconds so it can
                // be compared with StartAt.
                var nowMs = new DateTimeOffset(CylaRex.Services.ServerClock.UtcNow, TimeSpan.Zero).ToUnixTimeMilliseconds();
                // The order of checks matters: a graded, ended exam wins over Used, and Used wins
                // over the countdown. A student who has submitted therefore never sees an
                // opens-soon message.
                if (banner.Ended && banner.Score.HasValue)
                {
                    // ① خلص + اتصحّح → النتيجة والشرح
                    var sc = banner.Score.Value;
                    // The pass mark here is a fixed 6 out of 10, not read from the gate's
                    // PassMark.
                    bool pass = sc >= 6;   // عتبة النجاح في الامتحان النظري = 6
                    ExamCodeChip.IsVisible = false;
                    ExamBannerTitleLbl.Text = $"نتيجتك: {sc} من 10";
                    ExamBannerSubLbl.Text = pass
                        ? "برافو — ناجح! افتح تشوف شرح كل سؤال"
                        : "محتاج مراجعة (النجاح من 6) — افتح تشوف شرح كل سؤال";
                    ExamBannerActionLbl.Text = "الشرح ←";
                }
                else if (banner.Used)
                {
                    // ② سلّم إجاباته ولسه مفيش نتيجة
                    ExamBannerSubLbl.Text = "سلّمت إجاباتك ✓ — ارجع بعد قفل الامتحان تشوف الشرح";
                    ExamBannerActionLbl.Text = "افتح ←";
                }
                else if (banner.StartAt > nowMs)
                {
                    // ③ قبل الفتح → الوقت المتبقي
                    var left = TimeSpan.FromMilliseconds(banner.StartAt - nowMs);
                    // Picks the largest whole unit and truncates. For example, 30 hours left shows
                    // 1 day, 90 minutes shows 1 hour, and 59.9 minutes shows 59 minutes.
                    string when = left.TotalHours >= 24 ? $"{(int)left.TotalDays} يوم"
                                : left.TotalHours >= 1 ? $"{(int)left.TotalHours} ساعة" : $"{(int)left.TotalMinutes} دقيقة";
                    ExamBannerSubLbl.Text = string.IsNullOrEmpty(banner.Sub) ? $"يفتح بعد {when}" : $"{banner.Sub} — يفتح بعد {when}";
                    ExamBannerActionLbl.Text = "قريبًا";
                }
                else { ExamBannerSubLbl.Text = banner.Sub; ExamBannerActionLbl.Text = banner.Action; }
                // The snapshot captures the label text chosen by whichever branch ran, plus the
                // link, code, chip flag and EndAt.
                _examSnapshot = new BannerSnapshot(
                    ExamBannerTitleLbl.Text, ExamBannerSubLbl.Text, ExamBannerActionLbl.Text,
                    _examUrl, banner.Code, hasCode, banner.EndAt);
                _examHidden = false;
                return true;
            }

            // ② حالة الكود اليدوي (لو مفيش بانر مجدول)
            _examUrl = "https://aldavia.com/exam"; _examCode = null;
            ExamCodeChip.IsVisible = false;
            // Manual-code mode keeps the chip hidden and stores no code, so the copy tap does
            // nothing here.
            var st = await svc.GetMyStatusAsync();
            // null من السيرفر مش إلغاء → ابقِ اللي ظاهر، ماتمسحش البانر
            if (st == null) return false;
            // An inactive status hides the banner and still counts as a successful load.
            ExamBanner.IsVisible = st.Active;
            if (!st.Active) { _examSnapshot = null; _examHidden = true; return true; }
            // Three states: a used code shows the result or a saved note with no action, an unused
            // code is shown inline, and no code asks for the teacher's code.
            if (st.HasCode && st.Used)
            { ExamBannerTitleLbl.Text = "خلّصت الامتحان النظري"; ExamBannerSubLbl.Text = st.Score != null ? $"درجتك: {st.Score}/10 — مبروك!" : "نتيجتك اتسجّلت بنجاح"; ExamBannerActionLbl.Text = ""; }
            else if (st.HasCode)
            { ExamBannerTitleLbl.Text = "امتحان نظري متاح"; ExamBannerSubLbl.Text = "كودك: " + st.Code + " — عندك ساعة من لحظة البدء"; ExamBannerActionLbl.Text = "ادخل ←"; }
            else
            { ExamBannerTitleLbl.Text = "امتحان نظري متاح"; ExamBannerSubLbl.Text = "افتح الصفحة واكتب الكود اللي وصلك من معلمك"; ExamBannerActionLbl.Text = "ادخل ←"; }
            // The chip flag is false and EndAt is 0 because manual mode has no scheduled end.
            _examSnapshot = new BannerSnapshot(ExamBannerTitleLbl.Text, ExamBannerSubLbl.Text, ExamBannerActionLbl.Text, _examUrl, st.Code, false, 0);
            _examHidden = false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Opens whichever link the last successful exam-banner load stored.
    /// </summary>
    async void OnExamBannerTapped(object? sender, TappedEventArgs e)
        => await CylaRex.Helpers.AppWindow.OpenLinkAsync(this, _examUrl);

    async void OnExamCodeTapped(object? sender, TappedEventArgs e)
    {
        if (string.IsNullOrEmpty(_examCode)) return;
        try
        {
            await Clipboard.Default.SetTextAsync(_examCode);
            // Cancelling first stops an earlier copy animation so repeated taps do not stack. The
            // copied note stays for about 1080 ms (two 90 ms scales plus 900 ms).
            ExamCodeChip.CancelAnimations();
            ExamCodeLbl.Text = "اتنسخ ✓";
            await ExamCodeChip.ScaleToAsync(1.08, 90, Easing.CubicOut);
            await ExamCodeChip.ScaleToAsync(1.0, 90, Easing.CubicIn);
            await Task.Delay(900);
            // Restores from _examCode as it is now, which a banner reload during the delay may
            // have changed.
            ExamCodeLbl.Text = _examCode;
        }
        catch { ExamCodeLbl.Text = _examCode; }
    }

    // ===== مسارات التعلم =====
    async void OnLessonsClicked(object? sender, EventArgs e)
        => await OpenAsync(() => new CylaRex.Views.LessonsPage(), "LessonsPage");

    // مراجعة ذكية
    async void OnSmartReviewTapped(object? sender, EventArgs e)
        => await OpenAsync(() => new CylaRex.Views.SmartReviewPage(), "SmartReviewPage");

    /// <summary>
    /// Any tier other than Advanced or Basic is shown as no subscription. Advanced hides the action
    /// button, while the other two show it with upgrade or subscribe text.
    /// </summary>
    void RefreshSubscriptionBanner()
    {
        var sub = CylaRex.Services.SubscriptionService.Instance.Current;
        if (sub.Tier == CylaRex.Models.SubscriptionTier.Advanced)
        {
            SubStatusBorder.Stroke = (Brush)Token("Amber");
            SubIconBorder.BackgroundColor = Token("AmberSoft");
            SubIconLbl.Text = "\uF521"; SubIconLbl.TextColor = Token("Amber");
            SubTierLbl.Text = "اشتراك متقدم"; SubTierLbl.TextColor = Token("Amber");
            // With no expiry date the card shows auto-renew text; otherwise it shows the date as
            // dd/MM/yyyy.
            SubDetailLbl.Text = sub.ExpiryDate.HasValue
                ? $"صالح حتى {sub.ExpiryDate.Value:dd/MM/yyyy}" : "جميع الميزات مفعّلة — يتجدد تلقائياً";
            SubActionBorder.IsVisible = false;
        }
        else if (sub.Tier == CylaRex.Models.SubscriptionTier.Basic)
        {
            SubStatusBorder.Stroke = (Brush)Token("TraceLive");
            SubIconBorder.BackgroundColor = Token("TealSoft");
            SubIconLbl.Text = "\uF005"; SubIconLbl.TextColor = Token("Teal");
            SubTierLbl.Text = "اشتراك أساسي"; SubTierLbl.TextColor = Token("Teal");
            SubDetailLbl.Text = sub.ExpiryDate.HasValue
                ? $"صالح حتى {sub.ExpiryDate.Value:dd/MM/yyyy} — اضغط للترقية"
                : "يتجدد تلقائياً — اضغط للترقية للمتقدم";
            SubActionBorder.IsVisible = true; SubActionLbl.Text = "ترقية";
            SubActionLbl.TextColor = Token("Teal");
        }
        else
        {
            SubStatusBorder.Stroke = (Brush)Token("TraceLine");
            SubIconBorder.BackgroundColor = Token("CopperSoft");
            SubIconLbl.Text = "\uF023"; SubIconLbl.TextColor = Token("Copper");
            SubTierLbl.Text = "لا يوجد اشتراك نشط"; SubTierLbl.TextColor = Token("Copper");
            SubDetailLbl.Text = "اضغط للاشتراك والوصول لكامل الميزات";
            SubActionBorder.IsVisible = true; SubActionLbl.Text = "اشترك";
            SubActionLbl.TextColor = Token("Copper");
        }
    }

    async void OnSubBannerTapped(object? sender, EventArgs e)
    {
        // The refresh runs as soon as the modal push task completes.
        await Navigation.PushModalAsync(new PaywallPage(manageMode: true));
        RefreshSubscriptionBanner();
    }

    async void OnLeaderboardTapped(object? sender, TappedEventArgs e)
        => await OpenAsync(() => new CylaRex.Views.LeaderboardPage(season: false), "LeaderboardPage");

    async void OnCaldeLixTapped(object? sender, TappedEventArgs e)
    {
        if (!CylaRex.Services.SubscriptionService.Instance.CanUseCaldeLix())
        {
            bool go;
            // If the alert itself throws, the tap ends quietly without opening the paywall.
            try { go = await DisplayAlertAsync("معمل الذكاء الاصطناعي", "معمل الذكاء متاح في الاشتراك الأساسي والمتقدم.", "عرض الخطط", "لاحقاً"); }
            catch { return; }
            // The Handler check skips pushing when the page is no longer attached.
            if (go && Handler != null)
                await Navigation.PushModalAsync(new PaywallPage());
            return;
        }
        await OpenAsync(() => new CylaRex.Views.CaldeLixPage(), "CaldeLixPage");
    }

    // ما الجديد: مرة واحدة لكل إصدار، فوق الرئيسية بعد ما تستقر
    bool _whatsNewChecked;

    async Task MaybeShowWhatsNewAsync()
    {
        if (_whatsNewChecked || !WhatsNewPage.ShouldShow())
            return;
        // Set before the await so a second call during the delay returns early.
        _whatsNewChecked = true;

        // Let the OnAppearing navigation settle before layering a modal over it.
        await Task.Delay(900);
        // لو خرج من الرئيسية في الأثناء متفرضش عليه العرض
        if (Navigation.ModalStack.Count > 0 ||
            Navigation.NavigationStack.LastOrDefault() != this)
        {
            // Reset so a later appearance can try again, because the user left the home page or
            // another modal is open.
            _whatsNewChecked = false;
            return;
        }

        try
        {
            await Navigation.PushModalAsync(new WhatsNewPage(async () =>
            {
                // After the simulation page is pushed, the what's-new action calls OpenBlocksSoon
                // on it.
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
            // On failure MarkSeen is skipped, so the modal can show on a later check.
            CylaRex.Services.CrashLogger.Write("WhatsNew/show", ex);
        }
    }

    async void OnDismissComingSoon(object? sender, EventArgs e)
    {
        // Hidden only after the 180 ms fade, so the overlay stops taking taps once it is
        // invisible.
        await ComingSoonOverlay.FadeToAsync(0, 180);
        ComingSoonOverlay.IsVisible = false;
    }

    async Task OpenAsync(Func<Page> make, string name)
    {
        // Drops taps while another open is in progress or when the page has no handler or window.
        if (_opening || Handler == null || Window == null) return;
        // Set before any await so rapid double taps cannot push two pages.
        _opening = true;
        try
        {
            Page page;
            try { page = make(); }
            catch (IndexOutOfRangeException retryEx)
            {
                // بنعيد المحاولة مرة مع تأخير صغير قبل ما نعرض أي خطأ
                CylaRex.Services.CrashLogger.Write("Open " + name + " (retry)", retryEx);
                // Only IndexOutOfRangeException gets one retry after 150 ms. If the second make()
                // throws, the outer catch logs it and nothing is pushed.
                await Task.Delay(150);
                page = make();
            }
            // The page may have been detached during the retry delay, so it is checked again
            // before pushing.
            if (Handler == null || Window == null) return;   // اتقفلت أثناء الانتظار
            await Navigation.PushAsync(page);
        }
        catch (Exception ex)
        {
            // نسجّل السبب بدل ما التطبيق يقع
            CylaRex.Services.CrashLogger.Write("Open " + name, ex);
        }
        finally { _opening = false; }
    }
}
}
