/*
 * Handles the tournament page's teacher and student actions: sharing certificates, honor boards
 * and stats reports as PNG images, editing a student's name, award or violation from the
 * leaderboard, and changing the player's own name. Each sharing path runs the same way: fill a
 * card, hide any preview-only hint, capture the card through CaptureCardAsync, write the PNG to
 * the cache directory, and pass the file to the system share sheet. Leaderboard edits go through
 * TournamentService and then call LoadBoardAsync, whether or not the save succeeded. The
 * certificate card is shared state: callers fill it with RenderCertificate, capture it, and then
 * reset it with RenderCertificate(null).
 */
using CylaRex.Helpers;
using CylaRex.Services;
using Microsoft.Maui.Storage;

namespace CylaRex.Views;

public partial class TournamentPage : ContentPage
{
    // ─── مشاركة الشهادة كصورة ──────────────────────────────────────────────
    private async Task CaptureAndShareCertAsync()
    {
        // نخبّي التلميح من التصوير بس، ونرجّعه بحالته الأصلية بعد ما الصورة تخلص.
        var hintWasVisible = CertAvatarHint.IsVisible;
        // The hint is restored in the finally block, so a failed capture still leaves it as it
        // was. Only the capture runs inside that try; the file writing and sharing come
        // afterwards.
        CertAvatarHint.IsVisible = false;
        IScreenshotResult? shot;
        try   { shot = await CaptureCardAsync(CertCard); }
        finally { CertAvatarHint.IsVisible = hintWasVisible; }
        try
        {
            // A null shot means the capture produced nothing. The user is told, and no file is
            // written.
            if (shot is null)
            {
                await DisplayAlertAsync("تعذّر إنشاء الصورة", "أعد المحاولة", "حسناً");
                return;
            }
            // The timestamp down to the second keeps each share in its own cache file. Two shares
            // in the same second would write to the same path.
            var path = Path.Combine(FileSystem.CacheDirectory,
                $"ArdSim_certificate_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            // Both streams are disposed before sharing starts, so the file is fully flushed and
            // closed when the share sheet opens it.
            await using (var stream = await shot.OpenReadAsync(Microsoft.Maui.Media.ScreenshotFormat.Png, 100))
            await using (var fs = File.Create(path))
                await stream.CopyToAsync(fs);          // مشاركة الصورة نفسها (مش نص)

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "شهادة بطولة ArdSim",
                File = new ShareFile(path),
            });
        }
        catch (Exception ex)
        {
            // Any failure in writing or sharing is shown as an alert with the exception message
            // instead of propagating out of this method.
            await DisplayAlertAsync("تعذّر المشاركة", ex.Message, "حسناً");
        }
    }

    // ─── إدارة الترتيب (داخل صف الطالب) — للمعلم فقط ────────────────────────
    private async void OnBoardRowTapped(TournamentService.TournamentScore s)
    {
        // Only a teacher with a loaded tournament gets the menu. For anyone else, tapping a row
        // does nothing.
        if (_tournament is null || !ClassroomService.Instance.IsTeacher) return;
        var name = string.IsNullOrWhiteSpace(s.Name) ? "اللاعب" : s.Name;
        var options = new List<string> { "✏️ تعديل اسم الطالب", "🏅 منح/تغيير جائزة خاصة", "📤 مشاركة شهادة الطالب" };
        // Only one of the two violation entries is offered, depending on the row's current state.
        // The matching branch below can therefore only be reached for the right case.
        if (s.IsViolator) options.Add("✅ إزالة المخالفة (إرجاع للترتيب)");
        else options.Add("⛔ تحديد كمخالف (استبعاد)");
        // The remove-award entry appears only when the row already has a non-blank award.
        if (!string.IsNullOrWhiteSpace(s.Award)) options.Add("❌ إزالة الجائزة");
        var choice = await DisplayActionSheetAsync("الطالب: " + name, "إلغاء", null, options.ToArray());
        // The dispatch compares the returned text with the exact option literals above. Renaming
        // an option means changing its comparison too, or that choice silently does nothing.
        // Cancel and null fall through every branch.
        if (choice == "✏️ تعديل اسم الطالب") await RenameStudentAsync(s);
        else if (choice == "🏅 منح/تغيير جائزة خاصة") await AssignAwardAsync(s);
        else if (choice == "📤 مشاركة شهادة الطالب") await ShareStudentCertAsync(s);
        else if (choice == "⛔ تحديد كمخالف (استبعاد)") await SetViolationAsync(s);
        else if (choice == "✅ إزالة المخالفة (إرجاع للترتيب)")
        {
            // Passing null as the reason clears the violation. The board is then reloaded so the
            // student shows up again in the numbering.
            await TournamentService.Instance.SetViolationAsync(_tournament.Id, s.DeviceId, null);
            await LoadBoardAsync();
        }
        else if (choice == "❌ إزالة الجائزة")
        {
            // Passing null clears the award, the same way the violation is cleared above.
            await TournamentService.Instance.SetAwardAsync(_tournament.Id, s.DeviceId, null);
            await LoadBoardAsync();
        }
    }

    private async Task RenameStudentAsync(TournamentService.TournamentScore s)
    {
        if (_tournament is null) return;
        // The prompt starts with the current name and limits input to 40 characters.
        var nn = await DisplayPromptAsync("تعديل اسم الطالب", "الاسم زي ما تحب يظهر في الترتيب والشهادة:", "حفظ", "إلغاء", maxLength: 40, initialValue: s.Name);
        // A blank entry, or one that matches the current name after trimming, is treated as no
        // change, so no save is made. The untrimmed text is what gets sent to the service.
        if (string.IsNullOrWhiteSpace(nn) || nn.Trim() == s.Name) return;
        if (!await TournamentService.Instance.UpdateScoreNameAsync(_tournament.Id, s.DeviceId, nn))
            await DisplayAlertAsync("تعذّر الحفظ", "تأكّد من الاتصال وحاول تاني", "حسناً");
        // The board is reloaded after both success and failure, so it shows what the service
        // holds.
        await LoadBoardAsync();
    }

    private async Task SetViolationAsync(TournamentService.TournamentScore s)
    {
        if (_tournament is null) return;
        // The preset reasons come first and the custom-reason entry is added last. Choosing that
        // last entry opens a free-text prompt.
        var options = PresetViolations.Append("✏️ سبب مخصّص").ToArray();
        var choice = await DisplayActionSheetAsync("سبب مخالفة " + s.Name, "إلغاء", null, options);
        // Both a dismissed sheet (null or blank) and an explicit cancel end the flow without
        // saving anything.
        if (string.IsNullOrWhiteSpace(choice) || choice == "إلغاء") return;
        var reason = choice;
        if (choice == "✏️ سبب مخصّص")
        {
            // A cancelled prompt returns null, which is turned into an empty string so the blank
            // check below also covers cancel.
            reason = await DisplayPromptAsync("سبب المخالفة", "اكتب سبب الاستبعاد:", "حفظ", "إلغاء", maxLength: 40, initialValue: s.Violation) ?? "";
            if (string.IsNullOrWhiteSpace(reason)) return;
        }
        // This confirmation is the last chance to back out. Only "yes" goes on to save the
        // violation.
        if (!await DisplayAlertAsync("تأكيد الاستبعاد", $"هيتشال «{s.Name}» من الترتيب (بخط أحمر) وميداليته، ويعاد ترقيم الباقي. متأكد؟", "نعم، استبعد", "إلغاء")) return;
        if (!await TournamentService.Instance.SetViolationAsync(_tournament.Id, s.DeviceId, reason))
            await DisplayAlertAsync("تعذّر الحفظ", "تأكّد من الاتصال وحاول تاني", "حسناً");
        await LoadBoardAsync();
    }

    private async Task AssignAwardAsync(TournamentService.TournamentScore s)
    {
        if (_tournament is null) return;
        // This is the same preset-plus-custom pattern as violations, built from PresetAwards.
        var options = PresetAwards.Append("✏️ جائزة مخصّصة").ToArray();
        var choice = await DisplayActionSheetAsync("اختر الجائزة الخاصة", "إلغاء", null, options);
        if (string.IsNullOrWhiteSpace(choice) || choice == "إلغاء") return;
        var award = choice;
        if (choice == "✏️ جائزة مخصّصة")
        {
            // The prompt starts with the student's current award, so editing a custom award begins
            // from its text.
            award = await DisplayPromptAsync("جائزة مخصّصة", "اكتب اسم الجائزة:", "حفظ", "إلغاء", maxLength: 40, initialValue: s.Award) ?? "";
            if (string.IsNullOrWhiteSpace(award)) return;
        }
        if (!await TournamentService.Instance.SetAwardAsync(_tournament.Id, s.DeviceId, award))
            await DisplayAlertAsync("تعذّر الحفظ", "تأكّد من الاتصال وحاول تاني", "حسناً");
        await LoadBoardAsync();
    }

    // شهادة طالب ظاهر — المعلم يشارك صورته
    private async Task ShareStudentCertAsync(TournamentService.TournamentScore s)
    {
        // The certificate card is filled with this student's data. manual: false marks it as a
        // leaderboard entry, not a hand-issued one.
        RenderCertificate(s, manual: false);
        await CaptureAndShareCertAsync();
        // Resetting the card afterwards keeps the student's data from staying on the visible
        // certificate.
        RenderCertificate(null);
    }

    private async void OnIssueManualCertClicked(object? sender, EventArgs e)
    {
        if (_tournament is null || !ClassroomService.Instance.IsTeacher) return;
        // Handles a teacher-issued certificate for someone who may not be on the board: first a
        // name, then an award.
        var name = await DisplayPromptAsync("🎖️ شهادة خاصة", "اسم الطالب زي ما تحب يظهر في الشهادة:", "التالي", "إلغاء", maxLength: 40, initialValue: "");
        if (string.IsNullOrWhiteSpace(name)) return;
        var options = PresetAwards.Append("✏️ جائزة مخصّصة").ToArray();
        var choice = await DisplayActionSheetAsync("اختر جائزة " + name.Trim(), "إلغاء", null, options);
        if (string.IsNullOrWhiteSpace(choice) || choice == "إلغاء") return;
        var award = choice;
        if (choice == "✏️ جائزة مخصّصة")
        {
            award = await DisplayPromptAsync("جائزة مخصّصة", "اكتب اسم الجائزة:", "حفظ", "إلغاء", maxLength: 40, initialValue: "") ?? "";
            if (string.IsNullOrWhiteSpace(award)) return;
        }
        // The score object exists only to render this one certificate and is never passed to
        // TournamentService. Its DeviceId is "manual:" plus the trimmed name, which keeps it apart
        // from real device ids.
        var s = new TournamentService.TournamentScore { Name = name.Trim(), Award = award, DeviceId = "manual:" + name.Trim() };
        RenderCertificate(s, manual: true);
        await CaptureAndShareCertAsync();
        RenderCertificate(null);
    }

    private async void OnPublishHonorClicked(object? sender, EventArgs e)
    {
        if (_tournament is null) return;
        // Publishing needs at least one non-violator. With an empty or fully excluded board, the
        // user gets a message instead.
        if (!_board.Any(s => !s.IsViolator))
        {
            await DisplayAlertAsync("لوحة الشرف", "لسه مفيش نتائج كفاية لعرضها.", "حسناً");
            return;
        }
        BuildHonorBoard();
        HonorSection.IsVisible = true;
        // The short delay gives the newly visible honor section time to lay out before it is
        // captured.
        await Task.Delay(180);              // خلي الرندر يثبت
        await CaptureAndShareHonorAsync();
    }

    private async void OnShareHonorClicked(object? sender, EventArgs e) => await CaptureAndShareHonorAsync();

    private async Task CaptureAndShareHonorAsync()
    {
        // The preview label is hidden only for the capture and restored in the finally block, even
        // if the capture throws.
        var previewWas = HonorPreviewLbl.IsVisible;
        HonorPreviewLbl.IsVisible = false;
        IScreenshotResult? shot;
        try { shot = await CaptureCardAsync(HonorCard); }
        finally { HonorPreviewLbl.IsVisible = previewWas; }
        await ShareHonorPdfAsync(shot);
    }

    private async Task ShareHonorPdfAsync(IScreenshotResult? shot)
    {
        // A null capture is reported here, before ShareScreenshotAsync, which would also catch it.
        if (shot is null) { await DisplayAlertAsync("تعذّر إنشاء الصورة", "أعد المحاولة", "حسناً"); return; }
        await ShareScreenshotAsync(shot, "لوحة شرف بطولة ArdSim", "ArdSim_honor_board");
    }

    /// <summary>يبني محتوى HonorCard: توب ١٠ في صفوف، ثم الباقي في سطر واحد بأسمائهم (بترتيب عشوائي).</summary>
    private void BuildHonorBoard()
    {
        if (_tournament is null) return;
        HonorTopList.Children.Clear();
        // The subtitle joins the challenge title with a line naming the current month.
        HonorSubtitleLbl.Text = _tournament.Challenge.Title + "\nدوري ArdSim للدوائر والروبوتات — " + ArabicMonth(DateTime.Now);
        HonorDateLbl.Text = "📅 " + DateTime.Now.ToString("dd / MM / yyyy");

        // Violators are dropped before numbering, so positions are counted over the rest in the
        // order _board holds them. For example, 13 rankable entries give 10 numbered rows and 3
        // names in the rest line.
        var rankable = _board.Where(s => !s.IsViolator).ToList();
        var topList = rankable.Take(10).ToList();
        var restList = rankable.Skip(10).ToList();

        for (int i = 0; i < topList.Count; i++)
        {
            var s = topList[i];
            int pos = i + 1;
            bool top3 = pos <= 3;
            // Positions 1 to 3 get medal emoji and larger amber text; from 4 on, the plain number
            // is shown.
            var prefix = pos switch { 1 => "🥇", 2 => "🥈", 3 => "🥉", _ => $"{pos}" };

            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(34)), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8, Padding = new Thickness(2, top3 ? 3 : 1) };
            row.Add(new Label { Text = prefix, TextColor = top3 ? Theme.Amber : Theme.SilkscreenFaint, FontSize = top3 ? 21 : 15, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }, 0, 0);
            row.Add(new Label { Text = string.IsNullOrWhiteSpace(s.Name) ? "لاعب" : s.Name, TextColor = Theme.TraceLine, FontSize = top3 ? 16.5 : 13.5, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation }, 1, 0);
            HonorTopList.Children.Add(row);
            // Dividers go only between rows, so 10 rows get 9 dividers and there is never a
            // trailing line.
            if (i < topList.Count - 1)
                HonorTopList.Children.Add(new BoxView { HeightRequest = 1, Color = Theme.Silkscreen });
        }

        // The divider, header and rest line are all hidden together when 10 or fewer students are
        // ranked.
        var hasRest = restList.Count > 0;
        HonorRestDivider.IsVisible = hasRest;
        HonorRestHeaderLbl.IsVisible = hasRest;
        HonorRestLbl.IsVisible = hasRest;
        if (hasRest)
        {
            // ترتيب عشوائي مختلف تماماً عن اللوحة — عشان متحسش إنها نفس اللستة بس مكملة
            var rng = new Random();
            // Ordering by a fresh random key per element shuffles the names differently on each
            // build. Blank names show as a generic placeholder.
            var shuffled = restList.OrderBy(_ => rng.Next()).Select(s => string.IsNullOrWhiteSpace(s.Name) ? "لاعب" : s.Name).ToList();
            HonorRestLbl.Text = string.Join("   •   ", shuffled);
        }
    }

    // ─── تقرير البطولة (إحصاءات) ────────────────────────────────────────────
    private async void OnReportClicked(object? sender, EventArgs e)
    {
        if (_tournament is null) return;
        // The button is disabled and its label changed while the stats are fetched, so it can't be
        // pressed a second time during the request. Both are restored once the call returns.
        ReportBtn.IsEnabled = false;
        ReportBtn.Text = "⏳ جارٍ التجميع…";
        var st = await TournamentService.Instance.GetTournamentStatsAsync(_tournament.Id);
        ReportBtn.IsEnabled = true;
        ReportBtn.Text = "📊 تقرير البطولة (إحصاءات)";
        // A null result is treated as a failed fetch, so the report is neither filled nor shared.
        if (st is null)
        {
            await DisplayAlertAsync("تعذّر التجميع", "تأكّد من الاتصال وحاول تاني.", "حسناً");
            return;
        }
        StatsMonthLbl.Text = ArabicMonth(DateTime.Now);
        StatsDateLbl.Text = DateTime.Now.ToString("dd / MM / yyyy");
        StatLine1.Text = $"🏆 {st.Participants} طالبًا شاركوا في البطولة";
        StatLine2.Text = $"⚡ تم إنجاز {st.Solves} تحديًا بنجاح";
        StatLine3.Text = $"🤖 Braralin AI قيّم {st.Evaluations} محاولة حل";
        StatLine4.Text = $"💡 اكتشف الطلاب {st.ErrorsFixed} خطأ وأصلحوها بأنفسهم";
        // The fastest-solve line appears only when the stats carry a duration; otherwise a fixed
        // encouraging line stands in its place.
        StatLine5.Text = st.FastestSolve is { } f ? "⏱️ أسرع حل استغرق " + FormatDuration(f) : "⏱️ أبطال البطولة في تحسّن مستمر";
        // The success-rate line is hidden unless there were both participants and solvers. Its
        // text is set regardless.
        StatLine6.IsVisible = st.Participants > 0 && st.Solvers > 0;
        StatLine6.Text = $"⭐ نسبة النجاح بعد التصحيح الذاتي: {st.SuccessRatePct}%";
        StatLine7.IsVisible = st.PerfectSolves > 0 || st.TopScore > 0;
        // Perfect solves take precedence. The top-score line is used only when there are none, and
        // the line is hidden when both are zero.
        StatLine7.Text = st.PerfectSolves > 0 ? $"🎯 {st.PerfectSolves} حلًا متكاملًا بالعلامة الكاملة" : $"🏆 أعلى نتيجة وصلها بطل: {st.TopScore} نقطة";
        StatLine8.IsVisible = st.TopErrorCategory.Length > 0;
        StatLine8.Text = "📚 أكثر خطأ تعلّموا منه: " + st.TopErrorCategory;
        // The message box appears only if at least one evaluation happened. Its second sentence
        // depends on whether any errors were fixed.
        BraralinMsgBox.IsVisible = st.Evaluations > 0;
        BraralinMsgLbl.Text = $"راقبت هذا الشهر {st.Evaluations} محاولة حل. " +
                             (st.ErrorsFixed > 0 ? $"أكثر ما أسعدني أن الطلاب لم يكتفوا بالحل — اكتشفوا {st.ErrorsFixed} خطأ وصححوها بأنفسهم. هذا يعني أنهم يتعلمون… لا يحفظون." : "أكثر ما أسعدني إصرار الطلاب على الوصول للحل الصحيح.") +
                             "\nأراكم في بطولة الشهر القادم! 🦋";
        StatsSection.IsVisible = true;
        // This gives the stats section time to render before it is captured.
        await Task.Delay(150); // خلي الرندر يثبت قبل الالتقاط
        await CaptureAndShareStatsAsync();
    }

    private async void OnShareReportClicked(object? sender, EventArgs e) => await CaptureAndShareStatsAsync();

    private async Task CaptureAndShareStatsAsync()
    {
        var shot = await CaptureCardAsync(StatsCard);
        await ShareScreenshotAsync(shot, "تقرير دوري ArdSim", "ArdSim_report");
    }

    private static string FormatDuration(TimeSpan t)
    {
        // Whole minutes come from TotalMinutes and the leftover seconds from Seconds. For example,
        // 75 s gives 1 minute and 15 seconds, which uses the singular minute word plus a seconds
        // part.
        var minutes = (int)t.TotalMinutes;
        var seconds = t.Seconds;
        // Under a minute, the seconds are shown with a floor of 1, so 0.4 s still reads as 1
        // second.
        if (minutes < 1) return $"{Math.Max(1, (int)t.TotalSeconds)} ثانية";
        // The Arabic number forms depend on the minute count: 1 and 2 have their own words, 3 to
        // 10 use the plural form, and 11 and up use the singular form after the number.
        string part = minutes switch { 1 => "دقيقة", 2 => "دقيقتين", _ when minutes <= 10 => $"{minutes} دقائق", _ => $"{minutes} دقيقة" };
        return seconds > 0 ? part + " و" + seconds + " ثانية" : part;
    }

    /// <summary>
    /// يحفظ الصورة الملتقطة (Screenshot) كملف PNG ويشاركها مباشرة.
    /// </summary>
    private async Task ShareScreenshotAsync(IScreenshotResult? shot, string title, string prefix)
    {
        try
        {
            if (shot is null)
            {
                await DisplayAlertAsync("تعذّر إنشاء الصورة", "أعد المحاولة", "حسناً");
                return;
            }
            // The prefix argument names the file, so honor boards and reports stay apart in the
            // cache.
            var path = Path.Combine(FileSystem.CacheDirectory, $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            await using (var stream = await shot.OpenReadAsync(Microsoft.Maui.Media.ScreenshotFormat.Png, 100))
            await using (var fs = File.Create(path))
                await stream.CopyToAsync(fs);

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = title,
                File = new ShareFile(path),
            });
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("تعذّر المشاركة", ex.Message, "حسناً");
        }
    }

    /// <summary>
    /// يلتقط صورة الكارت بعد إزالة إطاره مؤقتاً، مع إيقاف حارس لقطات الشاشة أثناء الالتقاط.
    /// </summary>
    private static async Task<IScreenshotResult?> CaptureCardAsync(Border card)
    {
        // The border shape is saved so the finally block can put it back after the borderless
        // capture.
        var shape = card.StrokeShape;
        // The guard stays suspended until the method ends, including after the shape is restored,
        // because the using declaration disposes at the end of the scope.
        using var _ = CylaRex.Services.ScreenshotGuard.Suspend();
        try
        {
            card.StrokeShape = null;
            // خلي اللاي أوت يتحدّث الأول قبل الالتقاط.
            await Task.Yield();
            // Yielding and then waiting briefly lets the layout update with the removed stroke
            // before the capture.
            await Task.Delay(50);
            return await card.CaptureAsync();
        }
        finally
        {
            card.StrokeShape = shape;
        }
    }

    // لو مفيش اسم محفوظ، نسأل الطالب عن اسمه عشان يظهر في الترتيب والشهادة.
    private async Task<bool> EnsurePlayerNameAsync()
    {
        // An already stored name counts as success without prompting. Returning false tells the
        // caller the user cancelled or left the field blank.
        if (!string.IsNullOrWhiteSpace(TournamentService.Instance.PlayerName)) return true;
        var entered = await DisplayPromptAsync(
            "اسمك في البطولة", "اكتب اسمك عشان يظهر في الترتيب والشهادة:",
            "حفظ", "إلغاء", maxLength: 30, initialValue: "");
        if (string.IsNullOrWhiteSpace(entered)) return false;
        // The entered text is handed to the service as typed, limited to 30 characters by the
        // prompt.
        TournamentService.Instance.SetPlayerName(entered);
        return true;
    }

    private async void OnChangeNameClicked(object? sender, EventArgs e)
    {
        if (_tournament is null) return;
        var current = TournamentService.Instance.PlayerName;
        var entered = await DisplayPromptAsync(
            "تغيير الاسم", "اكتب اسمك زي ما عايزه يظهر في الترتيب والشهادة:",
            "حفظ", "إلغاء", maxLength: 30, initialValue: current);
        // As with renaming, a blank entry or one matching the current name after trimming skips
        // the update.
        if (string.IsNullOrWhiteSpace(entered) || entered.Trim() == current) return;
        await TournamentService.Instance.UpdatePlayerNameAsync(_tournament.Id, entered);
        await LoadBoardAsync();
    }

    private void OnShowPhotoToggled(object? sender, ToggledEventArgs e)
    {
        // The toggle is saved right away, so the choice carries over to later visits. The
        // certificate is then re-rendered in its reset state.
        Preferences.Set(ShowPhotoPrefKey, e.Value);
        RenderCertificate(null);
    }

    private async void OnBackClicked(object? sender, EventArgs e) => await Navigation.PopAsync();
}
