/*
 * Builds the teacher's list of simulation (circuit) challenges for a class and handles the actions
 * on each row: edit, publish to other classes, delete, rehearse and schedule. RebuildCircuitChList
 * turns each entry of _circuitChs into a two-row grid. Its button handlers call the scheduling and
 * editing methods below, or call _svc, which uploads or deletes the challenge under _class.Code.
 * Scheduling and detail edits change the shared CircuitChallenge object in place before uploading.
 * Only scheduling rolls back the field it changed when the upload fails. Rehearsing and solution
 * editing set a page flag (_rehearsing or _editingSolution) before pushing SimulationPage2.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class ClassroomDashboardPage : ContentPage
{
    void RebuildCircuitChList()
    {
        // Re-draws the simulation-challenge (circuit) rows from _circuitChs (the solution/test
        // area, under the header above CircuitChList). Hidden entirely while empty.
        CircuitChList.Children.Clear();
        CircuitChHeader.IsVisible = _circuitChs.Count > 0;
        foreach (var cc in _circuitChs)
        {
            var editBtn = new Button
            {
                Text = "✏️", BackgroundColor = Theme.BoardRaised, TextColor = Theme.SilkscreenDim,
                FontSize = 13, CornerRadius = 8, WidthRequest = 40, HeightRequest = 36
            };
            // foreach already gives each pass its own cc, so every copy taken here refers to this
            // row's challenge.
            var editCaptured = cc;
            editBtn.Clicked += async (_, _) => await EditCircuitChallengeAsync(editCaptured);

            var publishBtn = new Button
            {
                Text = "📤", BackgroundColor = Theme.BoardRaised, TextColor = Theme.Led,
                FontSize = 13, CornerRadius = 8, WidthRequest = 40, HeightRequest = 36
            };
            var publishCaptured = cc;
            publishBtn.Clicked += async (_, _) => await PublishToOtherClassesAsync(publishCaptured);

            var delBtn = new Button
            {
                Text = "🗑", BackgroundColor = Theme.BoardRaised, TextColor = Theme.Copper,
                FontSize = 13, CornerRadius = 8, WidthRequest = 40, HeightRequest = 36
            };
            // The rehearse and schedule handlers below also capture this local.
            var captured = cc;
            delBtn.Clicked += async (_, _) =>
            {
                if (!await DisplayAlertAsync("حذف التحدي",
                        $"هيتشال تحدي «{captured.Title}» من الفصل.\nنتائج الطلاب القديمة هتفضل محفوظة.\nمتأكد؟", "نعم، احذف", "إلغاء"))
                    return;
                // A successful delete reloads the whole dashboard through LoadAsync instead of
                // removing the row locally. A failed delete changes nothing.
                if (await _svc.DeleteCircuitChallengeAsync(_class.Code, captured.Id)) await LoadAsync();
                else await DisplayAlertAsync("تعذّر الحذف", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
            };
            var rehearseBtn = new Button
            {
                Text = "🧪", BackgroundColor = Theme.BoardRaised, TextColor = Theme.Amber,
                FontSize = 13, CornerRadius = 8, WidthRequest = 40, HeightRequest = 36
            };
            rehearseBtn.Clicked += async (_, _) =>
            {
                // The shadow copy gets new lists, and new dictionaries with copied inner lists, so
                // whatever the rehearsal does to them cannot reach the teacher's challenge. The
                // "rehearsal_" prefix keeps its Id apart from the real one, and IsTestRun marks it
                // as a test.
                var shadow = new CircuitChallenge
                {
                    Id = "rehearsal_" + captured.Id,
                    Title = captured.Title, Desc = captured.Desc, Hint = captured.Hint,
                    Difficulty = captured.Difficulty, MaxGrade = captured.MaxGrade,
                    AssistantHelpLimit = captured.AssistantHelpLimit, LockBlocks = captured.LockBlocks,
                    RequiredComponents = new(captured.RequiredComponents), RequiredBlocks = new(captured.RequiredBlocks),
                    ExpectedBehavior = new(captured.ExpectedBehavior), ExpectedBehaviorActive = new(captured.ExpectedBehaviorActive),
                    ExpectedTimings = new(captured.ExpectedTimings),
                    ExpectedBehaviorByGamepad = captured.ExpectedBehaviorByGamepad.ToDictionary(kv => kv.Key, kv => new List<string>(kv.Value)),
                    ExpectedInputChannels = new(captured.ExpectedInputChannels),
                    ExpectedBehaviorByInputs = captured.ExpectedBehaviorByInputs.ToDictionary(kv => kv.Key, kv => new List<string>(kv.Value)),
                    TraceVersion = captured.TraceVersion,
                    IsTestRun = true,
                };
                // The rehearsal is registered with TournamentService under the shadow's Id before
                // the simulator opens, and the flag is set before navigation.
                TournamentService.Instance.BeginRehearsal(shadow.Id);
                _rehearsing = true;
                await Navigation.PushAsync(new SimulationPage2(shadow));
            };
            var scheduleBtn = new Button
            {
                Text = "🗓", BackgroundColor = Theme.BoardRaised, TextColor = Theme.SilkscreenDim,
                FontSize = 13, CornerRadius = 8, WidthRequest = 40, HeightRequest = 36
            };
            scheduleBtn.Clicked += async (_, _) => await ScheduleCircuitChallengeAsync(captured);
            // Stars repeat Difficulty times, so 2 shows "★★", and a negative Difficulty would
            // throw in new string. A locked challenge dereferences Start!, which assumes Start has
            // a value whenever IsLocked is true.
            var title = new Label
            {
                Text = $"⚡ {cc.Title}  {new string('★', cc.Difficulty)}" +
                       (cc.IsLocked ? $"\n🔒 يفتح {cc.Start!.Value.ToLocalTime():dd/MM HH:mm}" : ""),
                TextColor = Colors.White, FontSize = 14, FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = TextAlignment.End
            };
            // Returns this challenge's deadline button and label. The label is filled by
            // RefreshDeadlineLabel once both are in the grid.
            var (dlBtn, dlLbl) = MakeDeadlineControls(cc.Id);

            // The seven controls of the second row use columns 0–6. The trailing star column
            // absorbs leftover width.
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                // title on the first row; ✏️ 📤 🗑 🧪 🗓 and the deadline controls on the second
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                ColumnSpacing = 8, RowSpacing = 6
            };
            grid.Children.Add(title);
            // The title spans the same seven columns as the controls beneath it.
            Grid.SetRow(title, 0); Grid.SetColumn(title, 0); Grid.SetColumnSpan(title, 7);
            grid.Children.Add(editBtn);     Grid.SetRow(editBtn, 1);     Grid.SetColumn(editBtn, 0);
            grid.Children.Add(publishBtn);  Grid.SetRow(publishBtn, 1);  Grid.SetColumn(publishBtn, 1);
            grid.Children.Add(delBtn);      Grid.SetRow(delBtn, 1);      Grid.SetColumn(delBtn, 2);
            grid.Children.Add(rehearseBtn); Grid.SetRow(rehearseBtn, 1); Grid.SetColumn(rehearseBtn, 3);
            grid.Children.Add(scheduleBtn); Grid.SetRow(scheduleBtn, 1); Grid.SetColumn(scheduleBtn, 4);
            grid.Children.Add(dlBtn);       Grid.SetRow(dlBtn, 1);       Grid.SetColumn(dlBtn, 5);
            grid.Children.Add(dlLbl);       Grid.SetRow(dlLbl, 1);       Grid.SetColumn(dlLbl, 6);
            RefreshDeadlineLabel(cc.Id);

            CircuitChList.Children.Add(grid);
        }
    }

    // ── Simulation challenges (circuit / solution tasks authored here) ───────
    async Task ScheduleCircuitChallengeAsync(CircuitChallenge cc)
    {
        // As in the title label, a locked challenge must have a Start value here.
        var current = !cc.IsLocked ? "متاح للطلاب الآن" : $"مجدول — يفتح {cc.Start!.Value.ToLocalTime():dd/MM HH:mm}";
        var choice = await DisplayActionSheetAsync($"🗓 «{cc.Title}» ({current})", "إلغاء", null,
            "▶️ متاح فورًا", "يفتح بعد ساعة", "يفتح بكرة نفس الوقت", "⏱ يفتح بعد مدة مخصّصة");
        // Dismissing the sheet or pressing cancel leaves the schedule untouched.
        if (choice is null or "إلغاء") return;
        TimeSpan delay;
        switch (choice)
        {
            case "▶️ متاح فورًا":    delay = TimeSpan.Zero; break;
            case "يفتح بعد ساعة":    delay = TimeSpan.FromHours(1); break;
            case "يفتح بكرة نفس الوقت": delay = TimeSpan.FromDays(1); break;
            // A custom delay is read as separate hour and minute prompts. Cancelling either prompt
            // aborts.
            default:
                // FA-63: نفس منع الوقت السالب بتاع ScheduleDialog.
                var hStr = await DisplayPromptAsync("⏱ بعد كام ساعة؟", "عدد الساعات (حط 0 لو دقائق بس):",
                    "التالي", "إلغاء", maxLength: 4, keyboard: Keyboard.Numeric, initialValue: "1");
                if (hStr is null) return;
                var mStr = await DisplayPromptAsync("⏱ والدقائق؟", "عدد الدقائق:",
                    "تمام", "إلغاء", maxLength: 3, keyboard: Keyboard.Numeric, initialValue: "0");
                if (mStr is null) return;
                // A failed parse leaves 0 and negatives are clamped to 0. TimeSpan normalises
                // minutes, so hours "0" and minutes "90" give 1:30. Hours "2" and minutes "30"
                // give 2:30.
                int.TryParse(hStr.Trim(), out var h); int.TryParse(mStr.Trim(), out var mi);
                delay = new TimeSpan(Math.Max(0, h), Math.Max(0, mi), 0);
                // A zero total aborts, so the custom path can never make the challenge open
                // immediately.
                if (delay <= TimeSpan.Zero) return;
                break;
        }
        // Kept so a failed upload can restore the in-memory object.
        var prevStartUtc = cc.StartUtc;
        // An empty StartUtc means open now. Otherwise the UTC opening time is stored in round-trip
        // "O" format. For example, "one hour" picked at 10:00 UTC stores 11:00 UTC.
        cc.StartUtc = delay == TimeSpan.Zero ? "" : DateTime.UtcNow.Add(delay).ToString("O");
        if (await _svc.UploadCircuitChallengeAsync(_class.Code, cc))
        {
            await DisplayAlertAsync(
                "اتجدول 🗓",
                delay == TimeSpan.Zero
                    ? $"«{cc.Title}» بقى متاحًا للطلاب فورًا."
                    : $"«{cc.Title}» هيفتح للطلاب {cc.Start!.Value.ToLocalTime():dd/MM/yyyy HH:mm} — لحد وقتها هيظهرلهم مقفول 🔒.",
                "تمام");
            // Only the rows are redrawn here, with no reload from the service.
            RebuildCircuitChList(); // refresh status label
        }
        else
        {
            cc.StartUtc = prevStartUtc;
            await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وحاول تاني", "حسناً");
        }
    }

    async Task EditCircuitChallengeAsync(CircuitChallenge cc)
    {
        // Two doors on the same card: the details, or the reference solution. FA-66.
        var what = await DisplayActionSheetAsync($"✏️ تعديل «{cc.Title}»", "إلغاء", null,
            "📝 البيانات (العنوان، الوصف، الدرجة…)", "🔧 الحل (المكونات، التوصيلات، الكود)");
        // Any other answer, including cancel or a dismissed sheet, falls through to the check
        // below and returns.
        if (what == "📝 البيانات (العنوان، الوصف، الدرجة…)") { await EditCircuitChallengeDetailsAsync(cc); return; }
        if (what != "🔧 الحل (المكونات، التوصيلات، الكود)") return;
        await EditCircuitChallengeSolutionAsync(cc);
    }

    async Task EditCircuitChallengeSolutionAsync(CircuitChallenge cc)
    {
        // When ok is true, project is treated as non-null. When it is false, nothing is opened.
        var (ok, project) = await SimulationPage2.PickEditReferenceAsync(this, cc.Id);
        if (!ok) return;
        // The flag is set before the solution editor is pushed.
        _editingSolution = true;
        await Navigation.PushAsync(new SimulationPage2(project!, cc, _class.Code));
    }

    /// <summary>
    /// The prompts run in sequence and most cancels abort the whole edit. Because cc is only
    /// changed after the final confirmation, an abort leaves the challenge exactly as it was.
    /// </summary>
    async Task EditCircuitChallengeDetailsAsync(CircuitChallenge cc)
    {
        string? title = await DisplayPromptAsync(
            "✏️ تعديل التحدي", "اسم التحدي:", "التالي", "إلغاء", initialValue: cc.Title, maxLength: 40);
        // A cancelled or blank title aborts.
        if (string.IsNullOrWhiteSpace(title)) return;

        string? desc = await DisplayPromptAsync(
            "وصف التحدي", "اكتب المطلوب من الطالب بكلماتك:", "التالي", "إلغاء",
            initialValue: cc.Desc, maxLength: 800);
        // An empty description is accepted; only cancel (null) aborts.
        if (desc is null) return;

        string? hint = await DisplayPromptAsync(
            "تلميح (اختياري)", "تلميح يظهر للطالب لو طلبه — سيبه فاضي لو مش عايز:",
            "التالي", "بدون تلميح", initialValue: cc.Hint, maxLength: 250);
        // The hint prompt's cancel button means "no hint", so null becomes empty instead of
        // aborting.
        hint ??= "";

        string editAct = await DisplayActionSheetAsync("📚 نقاط الدرس", "إلغاء", null,
            "سيبها زي ما هي", "امسح وأعد الكتابة");
        if (editAct is null or "إلغاء") return;
        // Keeping the points reuses the stored text unchanged.
        string lessonPoints = cc.LessonPoints;
        if (editAct == "امسح وأعد الكتابة")
        {
            var lessonList = new List<string>();
            // Collects at most 15 points and stops at the first blank or cancelled prompt. Points
            // "A" and "B" are joined as "A\nB". Skipping the first prompt clears the points to "".
            while (lessonList.Count < 15)
            {
                var first = lessonList.Count == 0;
                string? p = await DisplayPromptAsync(
                    first ? "📚 نقاط الدرس" : $"📚 نقطة رقم {lessonList.Count + 1}",
                    first ? "اكتب أول نقطة من نقاط الدرس (تظهر في «مركز المراجعة»). سيبها فاضية للتخطي:"
                          : "اكتب نقطة تانية، أو سيبها فاضية للإنهاء:",
                    "➕ أضف", first ? "تخطّي" : "خلاص", maxLength: 300);
                if (string.IsNullOrWhiteSpace(p)) break;
                lessonList.Add(p.Trim());
            }
            lessonPoints = string.Join("\n", lessonList);
        }

        var diffChoice = await DisplayActionSheetAsync("مستوى الصعوبة", "إلغاء", null,
            "⭐ سهل", "⭐⭐ متوسط", "⭐⭐⭐ صعب");
        if (diffChoice is null or "إلغاء") return;
        // Three stars are tested first because "⭐⭐⭐" also starts with "⭐⭐".
        int difficulty = diffChoice.StartsWith("⭐⭐⭐") ? 3 : diffChoice.StartsWith("⭐⭐") ? 2 : 1;

        var gradeText = await DisplayPromptAsync(
            "📊 الدرجة النهائية",
            "أقصى درجة للتحدي — الطالب ياخد نسبته منها:",
            "التالي", "إلغاء", keyboard: Keyboard.Numeric, initialValue: cc.MaxGrade.ToString(),
            maxLength: 4);
        if (gradeText is null) return;
        // Input that is unparsable, zero or negative keeps the current MaxGrade. For example, "0"
        // leaves it unchanged.
        int maxGrade = int.TryParse(gradeText.Trim(), out var g) && g > 0 ? g : cc.MaxGrade;

        var aiChoice = await DisplayActionSheetAsync("🤖 المساعد الذكي (Braralin AI)", "إلغاء", null,
            "✅ يساعد على طول", "🔢 يساعد عدد محاولات محدّد", "🚫 بدون مساعدة (اختبار)");
        if (aiChoice is null or "إلغاء") return;
        // The "always helps" option stores -1, the no-help test stores 0, and a limited count
        // stores a positive number.
        int assistantLimit = -1;
        if (aiChoice.StartsWith("🚫")) assistantLimit = 0;
        else if (aiChoice.StartsWith("🔢"))
        {
            var atext = await DisplayPromptAsync(
                "عدد المحاولات بمساعدة", "المساعد يفضل شغّال لأول كام محاولة؟ (بعدها يتوقف)",
                "تمام", "إلغاء", keyboard: Keyboard.Numeric, initialValue: Math.Max(1, cc.AssistantHelpLimit).ToString(), maxLength: 2);
            if (atext is null) return;
            // A count that is invalid or not positive falls back to 3.
            assistantLimit = int.TryParse(atext.Trim(), out var a) && a > 0 ? a : 3;
        }

        bool lockBlocks = cc.LockBlocks;
        // The lock question is asked only if blocks are already locked or the class level parses
        // as Advanced. GetValueOrDefault turns a null parse into the enum's default. Otherwise the
        // existing setting is kept.
        if (cc.LockBlocks || SkillLevels.Parse(_class.Level).GetValueOrDefault() == SkillLevel.Advanced)
        {
            var ask = await SimulationPage2.AskLockBlocksAsync(this, cc.LockBlocks);
            // Null means the teacher cancelled the question.
            if (ask is null) return;
            lockBlocks = ask.Value;
        }

        // The message still shows the old title, because cc has not been updated yet.
        if (!await DisplayAlertAsync("حفظ التعديلات",
                $"تحديث تحدي «{cc.Title}» بالتفاصيل الجديدة؟\nالدائرة/الكود المرجعي هيفضلوا زي ما هما.", "نعم، احفظ", "إلغاء")) return;

        // Mutate the existing object in place; the reference circuit/code stay untouched.
        cc.Title = title.Trim(); cc.Desc = desc.Trim(); cc.Hint = hint.Trim();
        // All edited text fields are stored trimmed.
        cc.LessonPoints = lessonPoints.Trim();
        cc.Difficulty = difficulty; cc.MaxGrade = maxGrade;
        cc.AssistantHelpLimit = assistantLimit; cc.LockBlocks = lockBlocks;
        // A successful upload reloads the dashboard. A failed one only shows an alert, and the
        // fields stay as set above.
        if (await _svc.UploadCircuitChallengeAsync(_class.Code, cc))
        {
            await DisplayAlertAsync("تم ✅", "اتحدّث التحدي.", "تمام");
            await LoadAsync();
        }
        else await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
    }
}
