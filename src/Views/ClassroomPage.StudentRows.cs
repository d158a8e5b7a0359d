/*
 * Builds the teacher's card for one student and handles this page's student and teacher button
 * events. BuildStudentRow turns a StudentReport into a bordered stack with a header, the teacher's
 * current rating, and one status line per challenge, each followed by its latest debug note. The
 * rating button runs RateStudentAsync. That method uses the student's most recent challenge as
 * context, saves stars and a comment through the service, and reloads the student list into the
 * parent box. It can then pass the rating to ShareRatingOnWhatsAppAsync. Rating, join, teacher
 * activation and class creation return early while the page's _busy flag is set, and set it
 * themselves around their service calls.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Robot;
using CylaRex.Services;
using System.Text;

namespace CylaRex.Views;

public partial class ClassroomPage : ContentPage
{
    // ---------------- صف طالب في لوحة المعلم ----------------
    View BuildStudentRow(ClassroomService.MyClass c,
                         ClassroomService.StudentReport student,
                         List<string> assigned,
                         List<CircuitChallenge> circuit,
                         HashSet<string> circuitIds,
                         ClassroomService.TeacherRating? rating,
                         VerticalStackLayout parentBox)
    {
        var box = new VerticalStackLayout { Spacing = 4 };

        // Sums stars over every recorded result, solved or not, while the header's challenge count
        // includes only solved results.
        int stars = student.Results.Values.Sum(r => r.Stars);

        // زر التقييم
        var rateBtn = new Button
        {
            Text = "⭐ تقييم",
            BackgroundColor = Theme.Amber,
            TextColor = Colors.White,
            FontSize = 12,
            CornerRadius = 8,
            HeightRequest = 34,
            Padding = new Thickness(8, 0)
        };
        // parentBox is passed through so that, after a rating is saved, the whole student list can
        // be rebuilt in the same container.
        rateBtn.Clicked += async (_, _) =>
            await RateStudentAsync(c, student, circuit, circuitIds, parentBox);

        var nameLbl = new Label
        {
            Text = $"{student.Name}   ·   ⭐ {stars}   ·   أنجز {student.Results.Values.Count(r => r.Solved)} تحدٍ",
            TextColor = Theme.Teal,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Start
        };

        // The Auto column keeps the rating button at its natural width, and the name label takes
        // the remaining space.
        var nameRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };
        Grid.SetColumn(rateBtn, 0);
        Grid.SetColumn(nameLbl, 1);
        nameRow.Children.Add(rateBtn);
        nameRow.Children.Add(nameLbl);
        box.Children.Add(nameRow);

        // تقييم المعلم الحالي
        if (rating is not null && rating.Stars > 0)
        {
            // Teacher ratings are out of five, so Stars = 3 gives ★★★☆☆. Math.Max stops the
            // empty-star count from going negative if Stars is above 5.
            string starStr = new string('★', rating.Stars) + new string('☆', Math.Max(0, 5 - rating.Stars));
            string ratingText = "📣 تقييمك: " + starStr;
            if (!string.IsNullOrEmpty(rating.Comment))
                ratingText += "  «" + rating.Comment + "»";

            box.Children.Add(new Label
            {
                Text = ratingText,
                TextColor = Theme.Amber,
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.TailTruncation
            });
        }

        // قائمة التحديات المعينة (عادي + دائرة) — أو كل المسجّل له إن لم يُحدَّد شيء
        var idsToShow = assigned.Concat(circuitIds).Distinct().ToList();
        // Distinct drops ids that are both assigned and circuit. If nothing was assigned at all,
        // every challenge the student has a result for is listed instead.
        if (idsToShow.Count == 0)
            idsToShow = student.Results.Keys.ToList();

        foreach (string chId in idsToShow)
        {
            // Circuit ids take priority: an id found in both sources gets the circuit title. Other
            // ids use the catalogue's TitleAr and fall back to the raw id when no entry matches.
            bool isCircuit = circuitIds.Contains(chId);
            string title = isCircuit
                ? "⚡ " + circuit.First(x => x.Id == chId).Title
                : (_allChallenges.FirstOrDefault(x => x.Id == chId)?.TitleAr ?? chId);

            // entry stays null when the student has no result for this id, which leads to the
            // not-done branch below.
            student.Results.TryGetValue(chId, out var entry);

            string line;
            Color col;
            if (entry is not null && entry.Solved)
            {
                // Challenge stars are out of three, unlike the teacher's five-star rating, so
                // Stars = 2 gives ★★☆.
                string starStr = new string('★', entry.Stars) + new string('☆', Math.Max(0, 3 - entry.Stars));

                string scoreStr;
                if (isCircuit)
                {
                    scoreStr = $"دائرة {entry.CircuitScore}/10 · كود {entry.BuilderScore}/10";
                    var cc = circuit.First(x => x.Id == chId);
                    // The grade shown is the evaluator's final grade plus bonus and compensation,
                    // minus deduction, floored at zero. For example, FinalGrade 7, Bonus 1,
                    // Compensation 0 and Deduction 10 gives -2, which is displayed as 0/MaxGrade.
                    int best = Math.Max(0, CircuitChallengeEvaluator.FinalGrade(entry.CircuitScore, entry.BuilderScore, cc.MaxGrade) + entry.Bonus + entry.Compensation - entry.Deduction);
                    // Bonus appears only when it is positive, while deduction and compensation
                    // appear according to their IsDeducted and IsCompensated flags, not their
                    // amounts.
                    scoreStr += $" · 📊 {best}/{cc.MaxGrade}" + (entry.Bonus > 0 ? $" 🎁+{entry.Bonus}" : "") + (entry.IsDeducted ? $"  🔻-{entry.Deduction}" : "") + (entry.IsCompensated ? $"  ➕{entry.Compensation}" : "");
                }
                else
                {
                    // Regular challenges get no combined grade here, and their builder score is
                    // labelled as the robot score.
                    scoreStr = $"دائرة {entry.CircuitScore}/10 · روبوت {entry.BuilderScore}/10";
                }

                line = $"✅ {title}  ·  {starStr}  ·  {scoreStr}";
                // The retry counter is added only after more than one attempt.
                if (entry.Attempts > 1) line += $"  🔁{entry.Attempts}";
                col = Theme.Led;
            }
            else if (entry is not null && entry.Attempts > 0)
            {
                // Unsolved results with at least one attempt show in amber with the count. Zero
                // attempts falls through to the dimmed not-done line.
                line = $"🔄 {title} — يحاول ({entry.Attempts})";
                col = Theme.Amber;
            }
            else
            {
                line = $"⬜ {title} — لم يُنفَّذ";
                col = Theme.SilkscreenDim;
            }

            box.Children.Add(new Label
            {
                Text = line,
                TextColor = col,
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.TailTruncation
            });

            // آخر خطأ/تنبيه برمجي من «المصحح الذكي» — يظهر فقط إن وُجد
            string lastErr = "";
            if (entry is not null)
            {
                // Scans the history from the last entry backwards and keeps only the first
                // non-blank Debug text it meets, so earlier notes are never shown.
                for (int i = entry.History.Count - 1; i >= 0; i--)
                {
                    var h = entry.History[i];
                    if (!string.IsNullOrWhiteSpace(h.Debug))
                    {
                        lastErr = h.Debug.Trim();
                        break;
                    }
                }
            }
            if (lastErr.Length > 0)
            {
                box.Children.Add(new Label
                {
                    Text = "🛠 " + lastErr,
                    TextColor = Theme.Amber,
                    FontSize = 11,
                    HorizontalTextAlignment = TextAlignment.Start,
                    LineBreakMode = LineBreakMode.TailTruncation
                });
            }
        }

        // Each student row is returned wrapped in its own rounded, outlined card.
        return new Border
        {
            BackgroundColor = Theme.BoardSurface,
            Stroke = Theme.TraceLine,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(12, 8),
            Content = box
        };
    }

    // ---------------- تقييم طالب مع تعليق وإرسال لولي الأمر ----------------
    async Task RateStudentAsync(ClassroomService.MyClass c,
                                ClassroomService.StudentReport student,
                                List<CircuitChallenge> circuit,
                                HashSet<string> circuitIds,
                                VerticalStackLayout parentBox)
    {
        // Does nothing while another page operation holds _busy.
        if (_busy) return;

        // أحدث تحدٍّ أنجزه الطالب (للسياق) — تحدٍّ عادي أو دائرة
        var last = student.Results
            .Where(kv => kv.Value.CompletedAt is not null)
            .OrderByDescending(kv => kv.Value.CompletedAt)
            .Select(kv => (kv.Key, kv.Value))
            .FirstOrDefault();
        // If no result has CompletedAt, the default tuple leaves Key null, so the first result in
        // dictionary order is used instead. With no results at all, last stays default and the
        // rating carries no challenge context.
        if (last.Key is null && student.Results.Count > 0)
            last = (student.Results.Keys.First(), student.Results.Values.First());

        string challengeTitle = "";
        if (last.Key is not null)
        {
            // Uses the same title lookup as the row, except that circuit ids also fall back to the
            // raw id when the circuit list has no match.
            challengeTitle = circuitIds.Contains(last.Key)
                ? "⚡ " + (circuit.FirstOrDefault(x => x.Id == last.Key)?.Title ?? last.Key)
                : (_allChallenges.FirstOrDefault(x => x.Id == last.Key)?.TitleAr ?? last.Key);
        }

        string[] options =
        {
            "★★★★★ ممتاز",
            "★★★★☆ جيد جداً",
            "★★★☆☆ جيد",
            "★★☆☆☆ مقبول",
            "★☆☆☆☆ يحتاج مجهود"
        };
        // The sheet title names the context challenge in guillemets only when one was found.
        string choice = await DisplayActionSheetAsync(
            "تقييم " + student.Name + (string.IsNullOrEmpty(challengeTitle) ? "" : " على «" + challengeTitle + "»"),
            "إلغاء", null, options);
        // Dismissing the sheet or choosing cancel exits without saving anything.
        if (choice is null || choice == "إلغاء") return;

        // Stars are counted from the leading ★ characters of the chosen option, so "★★★★☆ …"
        // yields 4. An option that does not start with ★ yields 0 and ends the method.
        int stars = choice[0] == '★'
            ? choice.TakeWhile(ch => ch == '★').Count() : 0;
        if (stars <= 0) return;

        string? comment = await DisplayPromptAsync(
            "تعليق المعلم (اختياري)",
            "اكتب كلمة تشجيع أو ملاحظة للطالب:",
            accept: "حفظ",
            cancel: "تخطّي",
            placeholder: "مثال: ممتاز، خليك كده!",
            maxLength: 120,
            initialValue: "");
        // Skipping the prompt returns null, which becomes an empty comment instead of cancelling
        // the rating.
        comment = (comment ?? "").Trim();

        _busy = true;
        try
        {
            // RatedAt is UTC in the round-trip "O" format, and ChallengeId becomes empty when
            // there was no context challenge.
            var rating = new ClassroomService.TeacherRating
            {
                Stars = stars,
                Comment = comment,
                ChallengeId = last.Key ?? "",
                ChallengeTitle = challengeTitle,
                RatedAt = DateTime.UtcNow.ToString("O")
            };

            bool ok = await _svc.SetStudentRatingAsync(c.Code, student.DeviceId, rating);
            // If the save fails, nothing is reloaded, and the finally block still clears _busy.
            if (!ok)
            {
                await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
                return;
            }

            // إعادة تحميل لوحة الطالب لإظهار التقييم الجديد
            await LoadStudentsInlineAsync(c, parentBox);

            // مشاركة تقرير للطالب/ولي الأمر
            bool share = await DisplayAlertAsync(
                "اتسجّل التقييم ✅",
                "تحب تبعت التقييم لولي الأمر على واتساب؟",
                "📤 واتساب", "لا، شكراً");
            // Sharing is offered only after both the save and the reload have finished.
            if (share)
                await ShareRatingOnWhatsAppAsync(c, student.Name, rating);
        }
        finally { _busy = false; }
    }

    // تجميع رسالة التقييم ومشاركتها واتساب
    async Task ShareRatingOnWhatsAppAsync(ClassroomService.MyClass c,
                                          string studentName,
                                          ClassroomService.TeacherRating rating)
    {
        // Builds the same five-star string as the student row, so the message matches what the
        // teacher sees.
        string starStr = new string('★', rating.Stars) + new string('☆', Math.Max(0, 5 - rating.Stars));
        var sb = new StringBuilder();
        sb.AppendLine($"📋 تقييم الطالب: {studentName}");
        sb.AppendLine($"🎓 فصل: {c.Name}");
        if (!string.IsNullOrEmpty(rating.ChallengeTitle))
            sb.AppendLine($"📝 التحدي: {rating.ChallengeTitle}");
        sb.AppendLine($"⭐ التقييم: {starStr}");
        if (!string.IsNullOrEmpty(rating.Comment))
            sb.AppendLine($"💬 ملاحظة المعلم: {rating.Comment}");
        sb.AppendLine();
        sb.Append("🤖 ArdSim — محاكي الأردوينو والروبوتات");

        string text = sb.ToString();

        // النية الأساسية: تطبيق واتساب
        try
        {
            // The whole message is percent-escaped into the text parameter of the whatsapp scheme.
            // When TryOpenAsync returns false or throws, control falls through to the system share
            // sheet.
            string uri = "whatsapp://send?text=" + Uri.EscapeDataString(text);
            if (await Launcher.TryOpenAsync(uri)) return;
        }
        catch { /* الرجوع للمشاركة العامة */ }

        // بديل: نافذة المشاركة العامة للنظام
        try
        {
            // Reached only when WhatsApp could not be opened. A failure here ends with an alert
            // instead of an exception.
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "تقييم الطالب",
                Text = text
            });
        }
        catch
        {
            await DisplayAlertAsync("تعذّرت المشاركة", "أعد المحاولة", "حسناً");
        }
    }

    // ---------------- التنقل ----------------
    async void OnBackClicked(object sender, EventArgs e)
    {
        // Pops only when a page lies beneath this one. If this is the root page, the button does
        // nothing.
        if (Navigation.NavigationStack.Count > 1)
            await Navigation.PopAsync();
    }

    // ---------------- الطالب: انضمام للفصل ----------------
    async void OnJoinClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        // Null entry text becomes empty, and validation is left to JoinClassAsync, whose message
        // is shown whether or not the join succeeds.
        string code = JoinCodeEntry.Text ?? "";
        string name = StudentNameEntry.Text ?? "";

        _busy = true;
        JoinBtn.IsEnabled = false;
        JoinBtn.Text = "⏳ جارٍ الانضمام...";
        try
        {
            var (ok, msg) = await _svc.JoinClassAsync(code, name);
            await DisplayAlertAsync(ok ? "تم ✅" : "تعذّر الانضمام", msg, "حسناً");
            // The UI is refreshed only after a successful join.
            if (ok) RefreshUi();
        }
        finally
        {
            // The finally block restores the button and clears _busy even if the service call or
            // the alert throws.
            JoinBtn.Text = "انضمام للفصل";
            JoinBtn.IsEnabled = true;
            _busy = false;
        }
    }

    // ---------------- الطالب: مغادرة الفصل ----------------
    async void OnLeaveClicked(object sender, EventArgs e)
    {
        bool confirm = await DisplayAlertAsync(
            "مغادرة الفصل",
            "هتتشال من قائمة الفصل، ونتائجك القديمة هتفضل عند المعلم.\nمتأكد؟",
            "نعم، غادر", "إلغاء");
        if (!confirm) return;

        // No result is read from the leave call, so the UI is refreshed afterwards whether or not
        // it succeeded, as long as the page is still attached.
        await _svc.LeaveClassAsync();
        if (Handler == null) return; // الصفحة أُغلقت خلال المغادرة
        RefreshUi();
    }

    // ---------------- المعلم: تفعيل الوضع ----------------
    async void OnActivateTeacherClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        string code = TeacherCodeEntry.Text ?? "";

        _busy = true;
        ActivateTeacherBtn.IsEnabled = false;
        ActivateTeacherBtn.Text = "⏳ جارٍ التفعيل...";
        try
        {
            // Follows the same pattern as joining: the service decides whether the code is valid
            // and supplies the message to display.
            var (ok, msg) = await _svc.ActivateTeacherAsync(code);
            await DisplayAlertAsync(ok ? "تم ✅" : "تعذّر التفعيل", msg, "حسناً");
            if (ok) RefreshUi();
        }
        finally
        {
            ActivateTeacherBtn.Text = "تفعيل وضع المعلم";
            ActivateTeacherBtn.IsEnabled = true;
            _busy = false;
        }
    }

    // ---------------- المعلم: إنشاء فصل ----------------
    async void OnCreateClassClicked(object sender, EventArgs e)
    {
        if (_busy) return;

        // مستوى الفصل
        string[] levelNames = SkillLevels.All.Select(l => SkillLevels.NameAr(l)).ToArray();
        string levelChoice = await DisplayActionSheetAsync("مستوى الفصل", "إلغاء", null, levelNames);
        // IndexOf maps the chosen display name back to SkillLevels.All by position. Cancel or
        // dismissal is not in levelNames, so idx is -1 and the method returns before anything is
        // created.
        int idx = Array.IndexOf(levelNames, levelChoice);
        if (idx < 0) return;
        var level = SkillLevels.All[idx];

        _busy = true;
        CreateClassBtn.IsEnabled = false;
        CreateClassBtn.Text = "⏳";
        try
        {
            // On success, the second tuple value is the new join code rather than an error
            // message.
            var (ok, msgOrCode) = await _svc.CreateClassAsync(ClassNameEntry.Text ?? "", level);
            if (ok)
            {
                ClassNameEntry.Text = "";
                // The name entry is cleared and the class list rebuilt before the join code is
                // shown.
                RebuildMyClassesList();
                await DisplayAlertAsync("تم إنشاء الفصل 🎉",
                    $"كود الانضمام:\n\n{msgOrCode}\n\nأعطِ الكود ده لطلابك.", "حسناً");
            }
            else
            {
                await DisplayAlertAsync("تعذّر الإنشاء", msgOrCode, "حسناً");
            }
        }
        finally
        {
            CreateClassBtn.Text = "➕ إنشاء";
            CreateClassBtn.IsEnabled = true;
            _busy = false;
        }
    }
}
