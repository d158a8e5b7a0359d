/*
 * Builds the per-student result cards and the daily lesson summary for a classroom dashboard, and
 * sends warnings to parents. MakeStudentCard turns each student's result entries, the challenge
 * lists and the deadlines into one colored line per challenge, and tapping a line opens the
 * adjustment dialog. The daily summary overlay keeps a note per class and per local day in
 * Preferences, rebuilds its content from _report and _deadlines, and can be captured as a PNG and
 * shared. Static helpers read attempt history from result entries to give the latest debug text, a
 * progress line and a struggling flag.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Helpers;
using CylaRex.Models.Robot;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class ClassroomDashboardPage
{
    /// <summary>
    /// Tries the WhatsApp URI scheme first. If TryOpenAsync returns false or throws, the text goes
    /// to the system share sheet, and an alert appears only when that share also throws.
    /// </summary>
    async Task ShareWarningOnWhatsAppAsync(string studentName, string message)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("⚠️ تحذير من المعلم");
        sb.AppendLine($"🎓 فصل: {_class.Name}");
        sb.AppendLine($"👨‍🎓 الطالب: {studentName}");
        sb.AppendLine();
        sb.AppendLine(message);
        sb.AppendLine();
        sb.Append("🤖 ArdSim — محاكي الأردوينو والروبوتات");
        var text = sb.ToString();

        try
        {
            // EscapeDataString percent-encodes the Arabic text, emoji and line breaks so the whole
            // message fits in one query value.
            var waUri = "whatsapp://send?text=" + Uri.EscapeDataString(text);
            if (await Launcher.Default.TryOpenAsync(waUri)) return;
        }
        catch { }
        try
        {
            await Share.Default.RequestAsync(new ShareTextRequest { Title = "تحذير الطالب", Text = text });
        }
        catch { await DisplayAlertAsync("تعذّرت المشاركة", "أعد المحاولة", "حسناً"); }
    }

    /// <summary>
    /// Each student gets a card. A header row holds the report and manage buttons and a summary
    /// label, and below it comes one label per challenge, plus an optional debug line for each
    /// result.
    /// </summary>
    View MakeStudentCard(ClassroomService.StudentReport student)
    {
        var panel = new VerticalStackLayout { Spacing = 6 };
        // Stars are summed over every result the student holds, so challenges that are not
        // assigned also count toward the header total.
        var total = student.Results.Values.Sum(r => r.Stars);

        var shareBtn = new Button { Text = "📤", BackgroundColor = Theme.BoardRaised, TextColor = Colors.White, FontSize = 13, CornerRadius = 8, WidthRequest = 40, HeightRequest = 36 };
        // The student is copied into a local so both button lambdas refer to this card's student.
        var capturedStudent = student;
        shareBtn.Clicked += (_, _) => ShowReport(capturedStudent);
        ToolTipProperties.SetText(shareBtn, "تقرير لولي الأمر");

        var gearBtn = new Button { Text = "⚙️", BackgroundColor = Theme.BoardRaised, TextColor = Colors.White, FontSize = 13, CornerRadius = 8, WidthRequest = 40, HeightRequest = 36 };
        gearBtn.Clicked += async (_, _) => await OnManageStudentAsync(capturedStudent);
        ToolTipProperties.SetText(gearBtn, "إدارة الطالب");

        var solved = student.Results.Values.Count(r => r.Solved);
        var headLabel = new Label
        {
            Text = student.IsBlocked
                ? $"⛔ {student.Name}   ·   محظور: {student.BlockReason}"
                : $"{student.Name}   ·   ⭐ {total}   ·   أنجز {solved} تحدٍ",
            TextColor = student.IsBlocked ? Theme.Copper : Theme.Teal,
            FontSize = 15, FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.End
        };

        var headerGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        Grid.SetColumn(shareBtn, 0);
        Grid.SetColumn(gearBtn, 1);
        Grid.SetColumn(headLabel, 2);
        headerGrid.Children.Add(shareBtn);
        headerGrid.Children.Add(gearBtn);
        headerGrid.Children.Add(headLabel);
        panel.Children.Add(headerGrid);

        var circuitIds = _circuitChs.Select(c => c.Id).ToHashSet();
        // Assigned challenges come first, followed by circuit challenges that are not already
        // assigned; Distinct keeps the first occurrence. For example, assigned [A, B] with
        // circuits {B, C} gives A, B, C.
        var orderedIds = _assigned.Concat(circuitIds).Distinct().ToList();
        // With no assigned and no circuit challenges, the card falls back to whatever challenges
        // the student has results for, in dictionary order.
        if (orderedIds.Count == 0)
            orderedIds = student.Results.Keys.ToList();

        foreach (var chId in orderedIds)
        {
            var isCircuit = circuitIds.Contains(chId);
            // Any id in circuitIds came from _circuitChs, so First finds a match. A non-circuit id
            // with no known challenge is shown as the raw id.
            var title = isCircuit
                ? "⚡ " + _circuitChs.First(c => c.Id == chId).Title
                : _allChallenges.FirstOrDefault(c => c.Id == chId)?.TitleAr ?? chId;

            string text; Color color;
            // r stays null when the student has no result for this challenge, and that selects the
            // "not solved yet" branch.
            student.Results.TryGetValue(chId, out var r);
            if (r != null && r.Solved)
            {
                // With 2 stars this gives ★★☆. Math.Max keeps the empty-star count at zero when
                // Stars is above 3.
                var stars = new string('★', r.Stars) + new string('☆', Math.Max(0, 3 - r.Stars));
                text = isCircuit
                    ? $"{title}:  {stars}  ·  دائرة {r.CircuitScore}/10  ·  كود {r.BuilderScore}/10"
                    : $"{title}:  {stars}  ·  دائرة {r.CircuitScore}/10  ·  روبوت {r.BuilderScore}/10";
                // الدرجة النهائية على النهاية العظمى المحفوظة
                if (isCircuit)
                {
                    // The final grade is added only for circuit challenges whose max grade
                    // CircuitMaxGrade can find.
                    var max = CircuitMaxGrade(chId);
                    if (max is int mg)
                    {
                        // Bonus and compensation are added and the deduction subtracted, with a
                        // floor at 0. If FinalGrade returns 14 with max 20, a bonus of 2 and a
                        // deduction of 5 give 11/20.
                        int final = Math.Max(0, CylaRex.Services.CircuitChallengeEvaluator
                                                   .FinalGrade(r.CircuitScore, r.BuilderScore, mg) + r.Bonus + r.Compensation - r.Deduction);
                        text += $"  ·  📊 {final}/{mg}" + (r.Bonus > 0 ? $"  🎁+{r.Bonus}" : "");
                    }
                }
                // The retry marker appears only from the second attempt on.
                if (r.Attempts > 1) text += $"  🔁{r.Attempts}";
                // A solved result is green unless CompletedAt is after the stored deadline. It
                // then gets the late marker and turns amber.
                color = Theme.Led;
                // مقارنة وقت الإنجاز بالموعد النهائي
                if (_deadlines.TryGetValue(chId, out var dlS) && r.CompletedAt is DateTime compAt && compAt > dlS)
                { text += "  🕒 متأخر"; color = Theme.Amber; }
            }
            else if (r != null && r.Attempts > 0)
            {
                // The entry was attempted but not solved, so it shows amber with the attempt
                // count.
                text = $"{title}:  🔄 يحاول ({r.Attempts})"; color = Theme.Amber;
            }
            else
            {
                text = $"{title}:  لم يُحل بعد"; color = Theme.SilkscreenDim;
                // An unsolved challenge whose deadline is before UtcNow switches from dim to
                // copper with the missed-deadline text.
                if (_deadlines.TryGetValue(chId, out var dl) && dl < DateTime.UtcNow)
                { text = $"{title}:  ⏳ فات الموعد ولم يُحل"; color = Theme.Copper; }
            }

            // Deduction is checked before compensation, so when both apply the line ends green.
            // Either one overrides the color chosen above.
            if (r != null && r.IsDeducted)
            { text += $"  🔻-{r.Deduction}: {r.DeductionReason}"; color = Theme.Copper; }
            if (r != null && r.IsCompensated)
            { text += $"  ➕{r.Compensation}: {r.CompensationReason}"; color = Theme.Led; }
            if (r != null && r.FromHistory) text += "  📜 من سجل المحاولات";

            var label = new Label
            {
                Text = text, TextColor = color, FontSize = 13, HorizontalTextAlignment = TextAlignment.End
            };
            panel.Children.Add(label);

            // اضغط النتيجة لتعديلها (خصم/تعويض)
            if (r != null)
            {
                // Every existing result can be tapped, solved or not. The locals pin this
                // iteration's values for the handler.
                var tap = new TapGestureRecognizer();
                var capturedStudentForDed = student;
                var capturedChId = chId;
                var capturedTitle = title;
                var capturedR = r;
                tap.Tapped += async (_, _) => await ApplyAdjustmentAsync(capturedStudentForDed, capturedChId, capturedTitle, capturedR);
                label.GestureRecognizers.Add(tap);
            }

            // آخر تقرير مطوّر للمعلم
            if (r != null)
            {
                // LatestDebug returns an empty string rather than null, so the length check is
                // what hides the line.
                var debug = LatestDebug(r);
                if (debug is not null && debug.Length > 0)
                    panel.Children.Add(new Label
                    {
                        Text = "🛠 " + debug, TextColor = Theme.Amber, FontSize = 11,
                        HorizontalTextAlignment = TextAlignment.End, Margin = new Thickness(0, 0, 12, 4)
                    });
            }
        }

        return new Border
        {
            BackgroundColor = Theme.BoardDeep,
            Stroke = Theme.TraceLine,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(14, 10),
            Content = panel
        };
    }

    /// <summary>
    /// The key joins the class code with the local date, so each class gets a separate note per
    /// local day, and a new day starts empty.
    /// </summary>
    string DailyNoteKey => $"daily_note_{_class.Code}_{DateTime.Now:yyyyMMdd}";

    void OnDailySummaryClicked(object sender, EventArgs e)
    {
        // The saved note is loaded before the card is built, because BuildDailyCard reads the
        // editor text.
        LessonNoteEditor.Text = Preferences.Get(DailyNoteKey, "");
        BuildDailyCard();
        DailyOverlay.IsVisible = true;
    }
    void OnRebuildDailyClicked(object sender, EventArgs e) => BuildDailyCard();
    void OnCloseDailyClicked(object sender, EventArgs e)
    {
        // Closing the overlay stores the editor text, and null is stored as an empty string.
        Preferences.Set(DailyNoteKey, LessonNoteEditor.Text ?? "");
        DailyOverlay.IsVisible = false;
    }

    /// <summary>
    /// Same title rule as the card lines: circuit challenges get the ⚡ prefix, then the Arabic
    /// title, then the raw id.
    /// </summary>
    string ChallengeTitleOf(string chId)
    {
        var ch = _circuitChs.FirstOrDefault(c => c.Id == chId);
        if (ch is not null) return "⚡ " + ch.Title;
        return _allChallenges.FirstOrDefault(c => c.Id == chId)?.TitleAr ?? chId;
    }

    /// <summary>
    /// The editor text is saved first, so a rebuild or a share also keeps the note. The content is
    /// then cleared and rebuilt from scratch.
    /// </summary>
    void BuildDailyCard()
    {
        Preferences.Set(DailyNoteKey, LessonNoteEditor.Text ?? "");
        DailyContent.Children.Clear();

        DailyContent.Children.Add(CenterLabel("📅 ملخص حصة اليوم", "#4BE6EC", 17, true, TextAlignment.Center));
        DailyContent.Children.Add(CenterLabel($"فصل «{_class.Name}»  ·  {DateTime.Now:yyyy/MM/dd}", "#A9B8D6", 12, false, TextAlignment.Center));
        DailyContent.Children.Add(Sep());

        var note = (LessonNoteEditor.Text ?? "").Trim();
        DailyContent.Children.Add(CenterLabel("📖 درس اليوم:", "#F0BB5C", 14, true, TextAlignment.End));
        // An empty note is replaced by a default practice-session line.
        DailyContent.Children.Add(CenterLabel(string.IsNullOrEmpty(note) ? "حصة تدريب عملي على المحاكي" : note, "#EAF0FA", 14, false, TextAlignment.End));
        DailyContent.Children.Add(Sep());

        var today = DateTime.UtcNow.Date;
        // Every result whose CompletedAt date equals the UTC date becomes a (student, title,
        // stars) tuple, and the list is sorted by student name.
        var donePairs = _report
            .SelectMany(s => s.Results.Where(r => r.Value.CompletedAt is DateTime c && c.Date == today)
                                      .Select(r => (Student: s.Name, Title: ChallengeTitleOf(r.Key), r.Value.Stars)))
            .OrderBy(x => x.Student).ToList();

        DailyContent.Children.Add(CenterLabel("🏆 إنجازات النهارده:", "#5FE3A6", 14, true, TextAlignment.End));
        if (donePairs.Count == 0)
            DailyContent.Children.Add(CenterLabel("حصة شرح وتدريب — التسليمات في الحصص الجاية", "#A9B8D6", 12, false, TextAlignment.End));
        else
        {
            // At most 15 lines are shown. With 18 done, 15 lines appear plus "and 3 more", and the
            // total line still reports 18 and the number of distinct students.
            foreach (var d in donePairs.Take(15))
            {
                var stars = new string('★', d.Stars) + new string('☆', Math.Max(0, 3 - d.Stars));
                DailyContent.Children.Add(CenterLabel($"✅ {d.Student} — {d.Title}  {stars}", "#EAF0FA", 12, false, TextAlignment.End));
            }
            if (donePairs.Count > 15)
                DailyContent.Children.Add(CenterLabel($"و{donePairs.Count - 15} إنجازات أخرى 👏", "#A9B8D6", 11, false, TextAlignment.End));
            DailyContent.Children.Add(CenterLabel($"إجمالي اليوم: {donePairs.Count} تحدٍ مكتمل من {donePairs.Select(d => d.Student).Distinct().Count()} طالب 👏", "#5FE3A6", 12, true, TextAlignment.Center));
        }

        // Up to four deadlines that are still in the future are listed, earliest first.
        var upcoming = _deadlines.Where(kv => kv.Value > DateTime.UtcNow).OrderBy(kv => kv.Value).Take(4).ToList();
        if (upcoming.Count > 0)
        {
            DailyContent.Children.Add(Sep());
            DailyContent.Children.Add(CenterLabel("📝 الواجب القادم:", "#F0BB5C", 14, true, TextAlignment.End));
            foreach (var (chId, due) in upcoming)
            {
                // Only the first item of the DeadlineLabel tuple is used, as the relative text
                // beside the local due date.
                var txt = ClassroomService.DeadlineLabel(due).Item1;
                DailyContent.Children.Add(CenterLabel($"• {ChallengeTitleOf(chId)} — قبل {due.ToLocalTime():MM/dd} ({txt})", "#EAF0FA", 12, false, TextAlignment.End));
            }
        }

        DailyContent.Children.Add(Sep());
        DailyContent.Children.Add(CenterLabel("🤖 ArdSim — محاكي الأردوينو والروبوتات", "#8A9CC2", 10, false, TextAlignment.Center));
    }

    BoxView Sep() => new BoxView { HeightRequest = 1, BackgroundColor = Theme.TraceLine, Margin = new Thickness(0, 6) };

    /// <summary>
    /// The whole body of this async void handler sits inside try, so a failure shows an alert
    /// instead of escaping the event.
    /// </summary>
    async void OnShareDailyClicked(object sender, EventArgs e)
    {
        try
        {
            // The card is rebuilt before capture so the image matches the current note.
            BuildDailyCard();
            var shot = await CaptureCardAsync(DailyCard);
            if (shot is null) { await DisplayAlertAsync("تعذّر إنشاء الصورة", "أعد المحاولة", "حسناً"); return; }
            // Files are named to the local minute, so two shares in the same minute write to the
            // same cache file.
            var path = System.IO.Path.Combine(FileSystem.CacheDirectory, $"ArdSim_daily_{DateTime.Now:yyyyMMdd_HHmm}.png");
            // Both streams are disposed before the share request, so the file is complete when it
            // is handed over.
            await using (var stream = await shot.OpenReadAsync()) await using (var fs = File.Create(path)) await stream.CopyToAsync(fs);
            await Share.Default.RequestAsync(new ShareFileRequest { Title = "ملخص حصة اليوم", File = new ShareFile(path) });
        }
        catch { await DisplayAlertAsync("تعذّرت المشاركة", "أعد المحاولة", "حسناً"); }
    }

    /// <summary>
    /// Returns null when there is no history. With 3 attempts, 1 failed try, a first try of 4+3 and
    /// a current score of 8+9, it gives the attempts, the failures and 7→17/20, indented by five
    /// spaces.
    /// </summary>
    static string? JourneyLine(ClassroomService.ResultEntry r)
    {
        if (r.History.Count == 0) return null;
        var bits = new List<string> { $"🔁 {r.Attempts} محاولة" };
        if (r.FailedTries > 0) bits.Add($"✗ {r.FailedTries} متعثّرة");
        var first = r.FirstTry;
        if (first is not null)
        {
            int f = first.Circuit + first.Builder, l = r.CircuitScore + r.BuilderScore;
            // The progress part appears only when the current combined score is higher than the
            // first try.
            if (l > f) bits.Add($"📈 {f}→{l}/20");
        }
        return "     " + string.Join("  ·  ", bits);
    }

    /// <summary>
    /// Null when the id is not a circuit challenge, and the card then skips the final grade.
    /// </summary>
    int? CircuitMaxGrade(string chId) =>
        _circuitChs.FirstOrDefault(c => c.Id == chId)?.MaxGrade;

    /// <summary>
    /// The history is scanned from its last entry backwards, and the first non-blank debug text is
    /// returned trimmed. If there is none, the result is an empty string.
    /// </summary>
    static string LatestDebug(ClassroomService.ResultEntry r)
    {
        for (int i = r.History.Count - 1; i >= 0; i--)
            if (!string.IsNullOrWhiteSpace(r.History[i].Debug)) return r.History[i].Debug.Trim();
        return "";
    }

    /// <summary>
    /// True for two or more failed tries, four or more attempts, or any attempted entry that is
    /// still unsolved. A solve on the third attempt with one failed try gives false.
    /// </summary>
    static bool IsStruggling(ClassroomService.ResultEntry r) =>
        r.FailedTries >= 2 || r.Attempts >= 4 || (!r.Solved && r.Attempts > 0);
}
