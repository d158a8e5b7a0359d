/*
 * Builds two shareable cards inside overlay layouts: a per-student follow-up report in
 * ReportContent and a seven-day class summary in WeeklyContent. Both read page state that was
 * already loaded, such as _report, _assigned, _circuitChs and _allChallenges, and each rebuilds
 * its layout before its overlay becomes visible. The share handlers capture only the bordered card
 * as a PNG, write it to the cache directory and pass it to the OS share sheet. The refresh and
 * save handlers share the _busy flag, so only one reload or save runs at a time.
 */
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class ClassroomDashboardPage : ContentPage
{
    /// <summary>
    /// The challenge list comes from the class's assigned and circuit challenges, not only from
    /// what the student attempted, so challenges the student never opened still get a "not started"
    /// row.
    /// </summary>
    void ShowReport(ClassroomService.StudentReport student)
    {
        // Clearing first stops rows from an earlier student piling up when the overlay is
        // reopened.
        ReportContent.Children.Clear();
        ReportContent.Children.Add(Lbl("📋 تقرير متابعة الطالب", "#F0BB5C", 17, true));
        ReportContent.Children.Add(Lbl("الفصل: " + _class.Name, "#A9B8D6", 12));
        ReportContent.Children.Add(Lbl(DateTime.Now.ToString("yyyy/MM/dd"), "#8A9CC2", 11));
        ReportContent.Children.Add(new BoxView
        {
            HeightRequest = 1, BackgroundColor = Theme.TraceLine, Margin = new Thickness(0, 6)
        });

        // Stars are summed over every result, including challenges not in toShow, so the header
        // total can exceed the listed rows; results with 3, 2 and 0 stars give 5.
        var totalStars = student.Results.Values.Sum(r => r.Stars);
        ReportContent.Children.Add(Lbl("👨‍🎓 " + student.Name, "#4BE6EC", 16, true));
        ReportContent.Children.Add(Lbl($"⭐ {totalStars} نجمة   ·   أنجز {student.Results.Values.Count(r => r.Solved)} تحدٍ",
            "#5FE3A6", 13));
        ReportContent.Children.Add(new BoxView
        {
            HeightRequest = 1, BackgroundColor = Theme.TraceLine, Margin = new Thickness(0, 6)
        });

        // What this class was asked to do.
        var circuitIds = _circuitChs.Select(c => c.Id).ToHashSet();
        // Assigned ids come first, then circuit ids, and rows appear in that order; Distinct keeps
        // an id that is both assigned and a circuit from being listed twice.
        var toShow = _assigned.Concat(circuitIds).Distinct().ToList();
        // Only a class with no assignments and no circuit challenges falls back to the student's
        // own attempted ids.
        if (toShow.Count == 0) toShow = student.Results.Keys.ToList(); // fallback: anything attempted

        // The list is still empty here only when the class has nothing assigned, has no circuits,
        // and the student has no results.
        if (toShow.Count == 0)
        {
            ReportContent.Children.Add(Lbl("لم يبدأ التحديات بعد", "#A9B8D6", 13, false, TextAlignment.End));
        }
        else
        {
            var struggling = new List<string>();
            foreach (var chId in toShow)
            {
                var isCircuit = circuitIds.Contains(chId);
                // First cannot fail for circuit ids because they were taken from _circuitChs;
                // other ids show the raw id when _allChallenges has no match.
                var chName = isCircuit
                    ? "⚡ " + _circuitChs.First(c => c.Id == chId).Title
                    : _allChallenges.FirstOrDefault(c => c.Id == chId)?.TitleAr ?? chId;

                // r stays null when the student has no result for this id, which leads to the "not
                // started" branch.
                student.Results.TryGetValue(chId, out var r);

                if (r != null && r.Solved)
                {
                    // Filled stars followed by empty stars up to three, so Stars = 2 gives "★★☆";
                    // Math.Max stops a negative count, which new string would reject, when Stars
                    // is above 3.
                    var stars = new string('★', r.Stars) + new string('☆', Math.Max(0, 3 - r.Stars));
                    string scoreLine;
                    if (isCircuit)
                    {
                        scoreLine = $"دائرة {r.CircuitScore}/10 · كود {r.BuilderScore}/10";
                        // The graded total appears only when CircuitMaxGrade returns a value;
                        // otherwise the line shows just the two scores.
                        var max = CircuitMaxGrade(chId);
                        if (max is { } cMax)
                        {
                            // The final grade is adjusted by bonus, compensation and deduction and
                            // floored at zero, but it is not capped at cMax. Final 7 with bonus 1
                            // and deduction 3 gives 5; final 2 with deduction 4 gives 0.
                            var grade = Math.Max(0,
                                CircuitChallengeEvaluator.FinalGrade(r.CircuitScore, r.BuilderScore, cMax)
                                + r.Bonus + r.Compensation - r.Deduction);
                            scoreLine += $" · 📊 {grade}/{cMax}" + (r.Bonus > 0 ? $" 🎁+{r.Bonus}" : "");
                        }
                    }
                    else
                    {
                        scoreLine = $"دائرة {r.CircuitScore}/10 · روبوت {r.BuilderScore}/10";
                    }

                    ReportContent.Children.Add(Lbl("✅ " + chName, "#EAF0FA", 13, true, TextAlignment.End));
                    ReportContent.Children.Add(Lbl("     " + stars + "   " + scoreLine, "#5FE3A6", 12, false, TextAlignment.End));
                    // Each flag below adds its own note line under the solved row, and several can
                    // appear together.
                    if (r.FromHistory)
                        ReportContent.Children.Add(Lbl("     📜 الدرجة من سجل المحاولات — التسليم ما وصلش كامل",
                            "#EAF0FA", 11, false, TextAlignment.End));
                    if (r.IsCompensated)
                        ReportContent.Children.Add(Lbl($"     ➕ زيادة {r.Compensation} نقطة — السبب: {r.CompensationReason}",
                            "#5FE3A6", 11, false, TextAlignment.End));
                    if (r.IsDeducted)
                        ReportContent.Children.Add(Lbl($"     🔻 خصم {r.Deduction} نقطة — السبب: {r.DeductionReason}",
                            "#DE9358", 11, false, TextAlignment.End));
                    if (JourneyLine(r) is { } l)
                        ReportContent.Children.Add(Lbl(l, "#A9B8D6", 11, false, TextAlignment.End));
                }
                else if (r != null && r.Attempts > 0)
                {
                    // This branch covers results that exist but are unsolved with at least one
                    // attempt; an unsolved result with zero attempts falls through to "not
                    // started".
                    ReportContent.Children.Add(Lbl("🔄 " + chName + " — يحاول", "#F0BB5C", 13, true, TextAlignment.End));
                    if (JourneyLine(r) is { } l)
                        ReportContent.Children.Add(Lbl(l, "#F0BB5C", 11, false, TextAlignment.End));
                }
                else
                {
                    ReportContent.Children.Add(Lbl("⬜ " + chName + " — لم يبدأ بعد", "#A9B8D6", 13, false, TextAlignment.End));
                }

                // The struggle check runs whatever branch was taken, so a solved challenge can
                // still be flagged.
                if (r != null && IsStruggling(r)) struggling.Add(chName);
            }

            // Teaching hint — which challenges this student needs help on.
            if (struggling.Count > 0)
            {
                ReportContent.Children.Add(new BoxView
                {
                    HeightRequest = 1, BackgroundColor = Theme.TraceLine, Margin = new Thickness(0, 6)
                });
                ReportContent.Children.Add(Lbl("💡 يحتاج متابعة في:", "#F0BB5C", 13, true));
                // Distinct drops repeated names, for example two ids that resolve to the same
                // title.
                ReportContent.Children.Add(Lbl("• " + string.Join("\n• ", struggling.Distinct()), "#F0BB5C", 12, false, TextAlignment.End));
            }
        }

        ReportContent.Children.Add(new BoxView
        {
            HeightRequest = 1, BackgroundColor = Theme.TraceLine, Margin = new Thickness(0, 6)
        });
        ReportContent.Children.Add(Lbl("🤖 ArdSim — محاكي الأردوينو والروبوتات", "#8A9CC2", 10));

        // The overlay is shown only after all rows have been added.
        ReportOverlay.IsVisible = true;
    }

    /// <summary>
    /// Returns whatever CaptureAsync returns, including null, which the callers report as a failed
    /// image.
    /// </summary>
    static async Task<Microsoft.Maui.Media.IScreenshotResult?> CaptureCardAsync(Border card)
    {
        // Capture without the card's stroke shape, then put it back.
        var shape = card.StrokeShape;
        try
        {
            card.StrokeShape = null;
            // The yield and a 50 ms delay give the layout time to apply the removed stroke before
            // the capture reads it.
            await Task.Yield();        // let the layout commit before measuring
            await Task.Delay(50);
            return await card.CaptureAsync(); // the card only — not the page behind
        }
        finally
        {
            // This runs in finally, so the rounded shape is restored even when the capture throws.
            card.StrokeShape = shape;  // put the rounded corners back
        }
    }

    // Capture ONLY the report card (not the overlay's dim backdrop) and hand it
    // to the OS share sheet.
    async void OnShareReportClicked(object sender, EventArgs e)
    {
        try
        {
            var shot = await CaptureCardAsync(ReportCard);
            if (shot is null)
            {
                await DisplayAlertAsync("تعذّر إنشاء الصورة", "أعد المحاولة", "حسناً");
                return;
            }

            // The name has seconds precision, so shares in different seconds get separate files;
            // File.Create overwrites a file with the same name.
            var path = Path.Combine(FileSystem.CacheDirectory,
                $"ArdSim_report_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            // Both streams are disposed before the share request, so the PNG is fully written by
            // the time the share sheet reads it.
            await using (var stream = await shot.OpenReadAsync())
            {
                await using var fs = File.Create(path);
                await stream.CopyToAsync(fs);
            }

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "تقرير متابعة الطالب",
                File = new ShareFile(path)
            });
        }
        catch
        {
            // Any failure in capture, file writing or sharing ends here with one generic alert;
            // because the handler is async void, nothing propagates to the caller.
            await DisplayAlertAsync("تعذّرت المشاركة", "أعد المحاولة", "حسناً");
        }
    }

    void OnCloseReportClicked(object sender, EventArgs e)
    {
        ReportOverlay.IsVisible = false;
    }

    void OnWeeklyReportClicked(object sender, EventArgs e)
    {
        // The card is rebuilt on each open so it reflects the current _report.
        BuildWeeklyCard();
        WeeklyOverlay.IsVisible = true;
    }

    void OnCloseWeeklyClicked(object sender, EventArgs e)
    {
        WeeklyOverlay.IsVisible = false;
    }

    async void OnShareWeeklyClicked(object sender, EventArgs e)
    {
        try
        {
            var shot = await CaptureCardAsync(WeeklyCard);
            if (shot is null)
            {
                await DisplayAlertAsync("تعذّر إنشاء الصورة", "أعد المحاولة", "حسناً");
                return;
            }

            var path = Path.Combine(FileSystem.CacheDirectory,
                $"ArdSim_weekly_{DateTime.Now:yyyyMMdd_HHmm}.png");
            await using (var stream = await shot.OpenReadAsync())
            {
                await using var fs = File.Create(path);
                await stream.CopyToAsync(fs);
            }

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "تقرير الفصل الأسبوعي",
                File = new ShareFile(path)
            });
        }
        catch
        {
            await DisplayAlertAsync("تعذّرت المشاركة", "أعد المحاولة", "حسناً");
        }
    }

    /// <summary>
    /// Summarises what the class did in the last 7 days, from the attempt
    /// timestamps and completion times already loaded.
    /// </summary>
    void BuildWeeklyCard()
    {
        // A thin divider line — reused throughout the card.
        BoxView Sep() => new()
        {
            HeightRequest = 1, BackgroundColor = Theme.TraceLine, Margin = new Thickness(0, 6)
        };

        WeeklyContent.Children.Clear();

        // The window is computed in UTC and compared directly with h.At and CompletedAt; only the
        // displayed dates are converted to local time.
        var now = DateTime.UtcNow;
        var weekAgo = now.AddDays(-7);

        WeeklyContent.Children.Add(Lbl("🗓️ تقرير الفصل الأسبوعي", "#4BE6EC", 17, true));
        WeeklyContent.Children.Add(Lbl("الفصل: " + _class.Name, "#A9B8D6", 12));
        WeeklyContent.Children.Add(Lbl($"{weekAgo.ToLocalTime():yyyy/MM/dd} — {now.ToLocalTime():yyyy/MM/dd}",
            "#8A9CC2", 11));
        WeeklyContent.Children.Add(Sep());

        var activeStudents = 0;
        var totalSolved = 0;
        var totalAttempts = 0;
        // Per-student weekly activity, for the leaderboard.
        var perStudent = new List<(string Name, int Stars, int Solved, int Attempts, bool Struggling)>();
        var strugglingCounts = new Dictionary<string, int>();

        foreach (var student in _report)
        {
            var stars = 0;
            var solvedNow = 0;
            var attemptsNow = 0;
            var struggled = false;

            foreach (var (chId, r) in student.Results)
            {
                // The number of logged attempts that fall inside the last seven days.
                var recent = r.History.Count(h => h.At >= weekAgo);
                var solvedThisWeek = r.Solved && r.CompletedAt is { } done && done >= weekAgo;
                // A result counts only if it had an attempt or a completed solve inside the
                // window.
                if (recent == 0 && !solvedThisWeek) continue;

                // A solve this week with no logged attempt counts as one attempt; three recent
                // attempts count as three.
                attemptsNow += recent == 0 ? 1 : recent; // a solve with no logged attempt still counts
                if (solvedThisWeek) { solvedNow++; stars += r.Stars; }
                // Struggle is checked only for results active this week, and each student adds at
                // most one per challenge id.
                if (IsStruggling(r))
                {
                    struggled = true;
                    strugglingCounts[chId] = strugglingCounts.GetValueOrDefault(chId) + 1;
                }
            }

            // attemptsNow is zero only when every result was skipped, so inactive students stay
            // off the leaderboard and out of the totals.
            if (attemptsNow == 0) continue; // did nothing this week
            activeStudents++;
            totalSolved += solvedNow;
            totalAttempts += attemptsNow;
            perStudent.Add((student.Name, stars, solvedNow, attemptsNow, struggled));
        }

        // The denominator is every student in _report, active or not.
        WeeklyContent.Children.Add(Lbl($"👥 طلاب نشطون هذا الأسبوع: {activeStudents} / {_report.Count}",
            "#4BE6EC", 13, true));
        WeeklyContent.Children.Add(Lbl($"✅ تحديات أُنجزت: {totalSolved}    ·    🔁 محاولات: {totalAttempts}",
            "#5FE3A6", 12));
        WeeklyContent.Children.Add(Sep());

        if (perStudent.Count == 0)
        {
            WeeklyContent.Children.Add(Lbl("لا يوجد نشاط هذا الأسبوع", "#A9B8D6", 13, false, TextAlignment.Center));
        }
        else
        {
            var rank = 0;
            // Students are ranked by stars, then solved count, then attempts; the sort is stable,
            // so ties keep _report order and still get different medals because medals follow
            // position.
            foreach (var r in perStudent.OrderByDescending(r => r.Stars)
                                        .ThenByDescending(r => r.Solved)
                                        .ThenByDescending(r => r.Attempts))
            {
                rank++;
                var medal = rank switch { 1 => "🥇", 2 => "🥈", 3 => "🥉", _ => "•" };
                var suffix = r.Struggling ? "  ·  💡" : "";
                WeeklyContent.Children.Add(Lbl(
                    $"{medal} {r.Name}:  ⭐{r.Stars}  ·  ✅{r.Solved}  ·  🔁{r.Attempts}{suffix}",
                    r.Struggling ? "#F0BB5C" : "#EAF0FA", 13, false, TextAlignment.End));
            }
        }

        // Most-struggled challenge this week — a teaching pointer.
        if (strugglingCounts.Count > 0)
        {
            // Ties in struggle counts go to whichever entry the dictionary enumerates first.
            var worst = strugglingCounts.OrderByDescending(kv => kv.Value).First();
            WeeklyContent.Children.Add(Sep());
            WeeklyContent.Children.Add(Lbl("⚠️ الأكثر تعثّراً في الفصل:", "#F0BB5C", 13, true));
            WeeklyContent.Children.Add(Lbl($"{ChallengeTitleOf(worst.Key)} — {worst.Value} طالب",
                "#F0BB5C", 12, false, TextAlignment.Center));
        }

        WeeklyContent.Children.Add(Sep());
        WeeklyContent.Children.Add(Lbl("🤖 ArdSim — محاكي الأردوينو والروبوتات", "#8A9CC2", 10));
    }

    async void OnBackClicked(object sender, EventArgs e)
    {
        // The page pops only when there is a page below it.
        if (Navigation.NavigationStack.Count > 1)
            await Navigation.PopAsync();
    }

    async void OnRefreshClicked(object sender, EventArgs e)
    {
        // _busy is shared with the save handler, so a tap during a reload or save is ignored.
        if (_busy) return;
        _busy = true;
        try { await LoadAsync(); }
        finally { _busy = false; }
    }

    async void OnDialogueStudioClicked(object sender, EventArgs e)
    {
        // Navigation errors are logged rather than rethrown, because an exception from an async
        // void handler would escape to the UI thread.
        try { await Navigation.PushAsync(new DialogueStudioPage()); }
        catch (Exception ex) { CrashLogger.Write("OnDialogueStudioClicked", ex); }
    }

    async void OnSaveAssignedClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        _busy = true;
        SaveAssignedBtn.IsEnabled = false;
        SaveAssignedBtn.Text = "⏳ جارٍ الحفظ...";

        try
        {
            // The keys of the checked boxes become the new assigned list; an empty list clears
            // every assignment.
            var selected = _checkBoxes
                .Where(kv => kv.Value.IsChecked)
                .Select(kv => kv.Key)
                .ToList();

            var ok = await _svc.SetAssignedChallengesAsync(_class.Code, selected);
            if (ok)
            {
                // _assigned changes only after the service reports success, so ShowReport keeps
                // the saved list when saving fails.
                _assigned = selected;
                await DisplayAlertAsync("تم ✅",
                    selected.Count == 0
                        ? "اتشالت كل التحديات المطلوبة"
                        : $"تم تحديد {selected.Count} تحدٍ لطلاب الفصل",
                    "حسناً");
                // LoadAsync runs while _busy is still true, which keeps refresh and save blocked
                // until the reload finishes.
                await LoadAsync(); // refresh report with new challenge list
            }
            else
            {
                await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
            }
        }
        finally
        {
            // The button text, button state and _busy flag are restored in finally, even when the
            // service call or an alert throws.
            SaveAssignedBtn.Text = "💾 حفظ التحديات المطلوبة";
            SaveAssignedBtn.IsEnabled = true;
            _busy = false;
        }
    }
}
