/*
 * Runs one screen for both roles, picking which cards and forms are visible from the
 * ClassroomService singleton's teacher flag and joined class code. RefreshUi is the hub: the
 * constructor calls it after prefilling the name, and it starts the student progress load or the
 * teacher's code, inbox and class list without awaiting them. Inbox cards carry their own
 * handlers, which upload a challenge to a chosen class or discard it, then rebuild the inbox from
 * the service. Student progress merges assigned and circuit challenge ids and renders one row per
 * id; circuit rows open a simulation page when tapped.
 */
using CylaRex.Helpers;
using CylaRex.Models.Robot;
using CylaRex.Services;
using System.Threading.Tasks;

namespace CylaRex.Views;

// صفحة "قاعة الدرس" — شاشة واحدة للطالب والمعلم:
// · الطالب: يكتب اسمه + كود الفصل → يدخل الفصل؛ يشوف تحدياته ونتائجه.
// · المعلم: ينشئ فصولاً، ويختار التحديات المطلوبة لكل فصل.
public partial class ClassroomPage : ContentPage
{
    private bool _busy;
    private bool _archiveOpen;

    /// <summary>
    /// Role, joined class and student name are read from this shared service on every refresh, so
    /// the page keeps no copy of that state.
    /// </summary>
    private readonly ClassroomService _svc = ClassroomService.Instance;
    /// <summary>
    /// Loaded once per page; used only to find the display title of non-circuit challenge ids.
    /// </summary>
    private readonly List<Challenge> _allChallenges = ChallengeLibrary.GetAll();
    private readonly HashSet<string> _expanded = new();

    public ClassroomPage()
    {
        InitializeComponent();
        // Prefill order: saved student name first, then the logged-in username, else an empty
        // string so the Entry never receives null.
        StudentNameEntry.Text =
            !string.IsNullOrEmpty(_svc.StudentName)
                ? _svc.StudentName
                : (AuthService.Instance.CurrentUsername ?? "");
        // Must follow InitializeComponent, because RefreshUi touches the named controls it
        // creates.
        RefreshUi();
    }

    // ─── بناء الواجهة حسب الدور/الحالة ───
    private void RefreshUi()
    {
        bool isTeacher = _svc.IsTeacher;
        bool joined = _svc.JoinedClassCode != null;

        StudentCard.IsVisible = !isTeacher;
        // A user who has not joined and is not a teacher sees both cards (join form and teacher
        // activation); a joined student sees only the student card; a teacher sees only the
        // teacher card.
        TeacherCard.IsVisible = isTeacher || !joined;

        JoinForm.IsVisible = !joined;
        JoinedView.IsVisible = joined;
        if (joined)
        {
            JoinedClassLbl.Text = $"أنت في فصل «{_svc.JoinedClassName}»  ·  الكود: {_svc.JoinedClassCode}";
            StudentNameLbl.Text = $"👨‍🎓 {_svc.StudentName}";
            // Started without awaiting so RefreshUi stays synchronous and returns before the
            // network calls finish.
            _ = LoadStudentProgressAsync();
        }

        // The activation form and the teacher panel are mutually exclusive on the same flag.
        TeacherActivateForm.IsVisible = !isTeacher;
        TeacherPanel.IsVisible = isTeacher;
        if (isTeacher)
        {
            RebuildMyClassesList();
            _ = LoadTeacherCodeAndInboxAsync();
        }
    }

    // ─── كود المعلم الدائم + صندوق الوارد (تحديات من الفصول) ───
    private async Task LoadTeacherCodeAndInboxAsync()
    {
        var code = await _svc.GetOrCreateMyTeacherCodeAsync();
        // A null code means generation failed, so the label shows a connectivity hint instead of a
        // code.
        MyTeacherCodeLbl.Text = code != null ? $"🔗 كود مشاركتك: {code}" : "🔗 تعذّر توليد كودك — تحقق من الإنترنت";
        await RebuildInboxListAsync();
    }

    private async Task RebuildInboxListAsync()
    {
        // Cleared before the await, so old cards disappear while the inbox is being fetched.
        InboxList.Children.Clear();
        var inbox = await _svc.GetMyInboxAsync();
        InboxEmptyLbl.IsVisible = inbox.Count == 0;
        foreach (var item in inbox)
        {
            InboxList.Children.Add(BuildInboxCard(item));
        }
    }

    private async void OnRefreshInboxClicked(object sender, EventArgs e)
    {
        RefreshInboxBtn.IsEnabled = false;
        RefreshInboxBtn.Text = "⏳";
        // try/finally puts the button back to its idle icon and re-enables it even if the rebuild
        // throws.
        try { await RebuildInboxListAsync(); }
        finally
        {
            RefreshInboxBtn.Text = "🔄";
            RefreshInboxBtn.IsEnabled = true;
        }
    }

    private View BuildInboxCard(ClassroomService.InboxItem item)
    {
        var title = new Label
        {
            Text = $"⚡ {item.Challenge.Title}",
            TextColor = Colors.White,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.End
        };

        var from = new Label
        {
            Text = $"📇 من فصل «{item.FromClassName}»"
                + (item.SharedAt.HasValue ? $" · {item.SharedAt:yyyy-MM-dd}" : ""),
            TextColor = Theme.SilkscreenDim,
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.End
        };

        var receiveBtn = new Button
        {
            Text = "✅ استلام لفصل",
            BackgroundColor = Theme.Led,
            TextColor = Colors.White,
            FontSize = 13,
            CornerRadius = 8,
            HeightRequest = 38
        };
        var discardBtn = new Button
        {
            Text = "🗑",
            BackgroundColor = Theme.BoardRaised,
            TextColor = Theme.Copper,
            FontSize = 13,
            CornerRadius = 8,
            WidthRequest = 40,
            HeightRequest = 38
        };

        // Both handlers capture this card's item, so each button acts on its own challenge.
        receiveBtn.Clicked += async (_, _) => await AcceptInboxItemAsync(item);
        discardBtn.Clicked += async (_, _) =>
        {
            // Cancelling the confirmation leaves the inbox untouched; confirming removes by
            // challenge Id and rebuilds from the service instead of removing the view locally.
            if (!await DisplayAlertAsync("تجاهل التحدي", $"تمسح «{item.Challenge.Title}» من صندوق واردك؟", "نعم", "إلغاء")) return;
            await _svc.RemoveFromInboxAsync(item.Challenge.Id);
            await RebuildInboxListAsync();
        };

        var btnRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        // Receive fills the star column; discard keeps its fixed 40-wide auto column.
        receiveBtn.SetValue(Grid.ColumnProperty, 0);
        discardBtn.SetValue(Grid.ColumnProperty, 1);
        btnRow.Children.Add(receiveBtn);
        btnRow.Children.Add(discardBtn);

        var content = new VerticalStackLayout
        {
            Spacing = 4,
            Children = { title, from, btnRow }
        };

        return new Border
        {
            BackgroundColor = Theme.BoardSurface,
            Stroke = Theme.TraceLine,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(12, 10),
            Content = content
        };
    }

    // يرفع التحدي لفصل يختاره المعلم، ثم يشيله من صندوق الوارد
    private async Task AcceptInboxItemAsync(ClassroomService.InboxItem item)
    {
        // Only active classes are offered as targets; with none, the teacher is told to create one
        // and nothing changes.
        var classes = _svc.GetActiveClasses();
        if (classes.Count == 0)
        {
            await DisplayAlertAsync("مفيش فصول", "أنشئ فصلاً الأول عشان تقدر تستلم التحدي عليه.", "حسناً");
            return;
        }

        string? code;
        // With exactly one class a yes/no confirmation replaces the picker; yes yields that
        // class's code, no yields null.
        if (classes.Count == 1)
        {
            code = await DisplayAlertAsync("✅ استلام التحدي",
                $"تنزّل «{item.Challenge.Title}» على فصل «{classes[0].Name}» ({classes[0].Code})؟", "نعم", "إلغاء")
                ? classes[0].Code : null;
        }
        else
        {
            // Labels are "Name (Code)", and the chosen text is mapped back by index. Example:
            // classes A/X1 and B/Y2 give ["A (X1)", "B (Y2)"]; picking "B (Y2)" is index 1, so the
            // code is Y2. A null result or the cancel text both mean no choice.
            var labels = classes.Select(c => $"{c.Name} ({c.Code})").ToArray();
            var choice = await DisplayActionSheetAsync($"استلام «{item.Challenge.Title}» لأي فصل؟", "إلغاء", null, labels);
            code = choice == null || choice == "إلغاء" ? null : classes[Array.IndexOf(labels, choice)].Code;
        }
        if (code == null) return;

        // The inbox entry is removed only after the upload reports success; on failure it stays so
        // the teacher can try again.
        var ok = await _svc.UploadCircuitChallengeAsync(code, item.Challenge);
        if (ok)
        {
            await _svc.RemoveFromInboxAsync(item.Challenge.Id);
            await RebuildInboxListAsync();
            await DisplayAlertAsync("تم الاستلام ✅", $"«{item.Challenge.Title}» بقى منشور على فصلك.", "تمام");
        }
        else
        {
            await DisplayAlertAsync("تعذّر الاستلام", "تحقق من الإنترنت وأعد المحاولة.", "حسناً");
        }
    }

    private async void OnCopyTeacherCodeClicked(object sender, EventArgs e)
    {
        // Uses the cached code if present, otherwise asks the service; if that also yields null
        // the tap does nothing.
        var code = _svc.MyTeacherCode ?? await _svc.GetOrCreateMyTeacherCodeAsync();
        if (code == null) return;
        await Clipboard.Default.SetTextAsync(code);
        // Shows a check mark for 1.2 seconds as copy feedback, then restores the clipboard icon.
        CopyTeacherCodeBtn.Text = "✅";
        await Task.Delay(1200);
        CopyTeacherCodeBtn.Text = "📋";
    }

    // ─── تقدّم الطالب في الفصل الحالي ───
    private async Task LoadStudentProgressAsync()
    {
        var code = _svc.JoinedClassCode;
        // Nothing to load once the student has no joined class.
        if (code == null) return;
        _ = _svc.EnsureNameSyncedAsync();

        // Resets the area to a loading state and hides the rating card so a previous rating does
        // not linger during the fetch.
        StudentProgressStatus.Text = "⏳ جارٍ التحميل...";
        StudentProgressStatus.TextColor = Theme.SilkscreenDim;
        StudentProgressStatus.IsVisible = true;
        StudentProgressList.Children.Clear();
        MyRatingCard.IsVisible = false;

        // تنبيه المعلم — يظهر مرة لكل تحذير جديد
        var warning = await _svc.GetMyWarningAsync(code);
        if (warning != null)
        {
            // Per-class key holding the ticks of the last warning shown. A dated warning shows
            // only if newer: stored 500, warning 700 → shown and 700 stored; the next load
            // compares 700 > 700 and stays silent. An undated warning shows once, when the key is
            // absent, and the current time is stored so it does not repeat.
            var ackKey = "class_warning_ack_" + code;
            var seen = Preferences.Get(ackKey, 0L);
            var ticks = warning.At?.Ticks ?? 0L;
            if (ticks > seen || (ticks == 0 && !Preferences.ContainsKey(ackKey)))
            {
                Preferences.Set(ackKey, ticks > 0 ? ticks : System.DateTime.UtcNow.Ticks);
                await DisplayAlertAsync("⚠️ تحذير من معلمك", warning.Message, "تمام");
            }
        }

        var blockReason = await _svc.GetMyBlockReasonAsync(code);
        // A block ends the load before any challenge data is fetched, leaving only the reason in
        // the status label.
        if (blockReason != null)
        {
            StudentProgressStatus.Text =
                $"⛔️⚠️ تم استبعادك من فصل «{_svc.JoinedClassName}»\nالسبب: {blockReason}";
            StudentProgressStatus.TextColor = Theme.Copper;
            return;
        }

        var rating = await _svc.GetMyRatingAsync();
        var assigned = await _svc.GetAssignedChallengesAsync(code);
        var circuit = await _svc.GetCircuitChallengesAsync(code);
        var results = await _svc.GetMyResultsAsync();

        // The card needs at least one star. Stars are out of 5, and Math.Max keeps the filler
        // count from going negative: 3 gives ★★★☆☆.
        if (rating != null && rating.Stars > 0)
        {
            MyRatingStarsLbl.Text = new string('★', rating.Stars) + new string('☆', Math.Max(0, 5 - rating.Stars));
            MyRatingChallengeLbl.Text = string.IsNullOrEmpty(rating.ChallengeTitle) ? "" : $"على: {rating.ChallengeTitle}";
            MyRatingChallengeLbl.IsVisible = !string.IsNullOrEmpty(rating.ChallengeTitle);
            MyRatingCommentLbl.Text = rating.Comment ?? "";
            MyRatingCommentLbl.IsVisible = !string.IsNullOrEmpty(rating.Comment);
            MyRatingCard.IsVisible = true;
        }

        // Only a null results map counts as a load failure; a rating card filled above stays
        // visible.
        if (results == null)
        {
            StudentProgressStatus.Text = "⚠️ تعذّر التحميل — تحقق من الإنترنت";
            return;
        }

        var circuitIds = circuit.Select(c => c.Id).ToHashSet();
        // Assigned ids come first, then circuit ids not already listed, since Distinct keeps first
        // occurrences. If both lists are empty, the ids the student already has results for are
        // shown instead.
        var shown = assigned.Concat(circuitIds).Distinct().ToList();
        if (shown.Count == 0)
            shown = results.Keys.ToList();

        if (shown.Count == 0)
        {
            StudentProgressStatus.Text = "لسه المعلم ما حددش تحديات مطلوبة 👍";
            return;
        }

        StudentProgressStatus.IsVisible = false;

        foreach (var chId in shown)
        {
            var isCircuit = circuitIds.Contains(chId);
            // Circuit challenges use their own title with a ⚡ prefix; others use the library's
            // TitleAr, falling back to the raw id when the library has no match.
            var chTitle = isCircuit
                ? "⚡ " + circuit.First(c => c.Id == chId).Title
                : _allChallenges.FirstOrDefault(c => c.Id == chId)?.TitleAr ?? chId;
            string text;
            Color color;
            if (results.TryGetValue(chId, out var r))
            {
                // Result stars are out of 3 here: 2 gives ★★☆.
                var stars = new string('★', r.Stars) + new string('☆', Math.Max(0, 3 - r.Stars));
                string scores;
                if (isCircuit)
                {
                    scores = $"دائرة {r.CircuitScore}/10 · كود {r.BuilderScore}/10";
                    var maxGrade = circuit.First(c => c.Id == chId).MaxGrade;
                    // Shown grade = FinalGrade + Bonus − Deduction + Compensation, floored at 0
                    // with no upper cap. Example: FinalGrade 8, bonus 1, deduction 3 → 6, shown as
                    // 6/maxGrade with a +1 tag.
                    var displayFinal = Math.Max(0,
                        CircuitChallengeEvaluator.FinalGrade(r.CircuitScore, r.BuilderScore, maxGrade) + r.Bonus - r.Deduction + r.Compensation);
                    scores += $" · 📊 {displayFinal}/{maxGrade}" + (r.Bonus > 0 ? $" 🎁+{r.Bonus}" : "");
                }
                else scores = $"دائرة {r.CircuitScore}/10 · روبوت {r.BuilderScore}/10";
                text = $"✅ {chTitle}  ·  {stars}  ·  {scores}";
                color = Theme.Led;
                // A deduction turns the row copper and adds its reason; a compensation adds a line
                // but keeps the current colour.
                if (r.IsDeducted)
                {
                    text += $"\n🔻 خُصم {r.Deduction} نقطة — السبب: {r.DeductionReason}";
                    color = Theme.Copper;
                }
                if (r.IsCompensated)
                {
                    text += $"\n➕ تعويض {r.Compensation} نقطة — السبب: {r.CompensationReason}";
                }
            }
            else
            {
                // Challenges with no result yet are listed in the dim colour as unsolved.
                text = $"⬜ {chTitle} — لسه ما اتحلش";
                color = Theme.SilkscreenDim;
            }

            var lbl = new Label
            {
                Text = text,
                TextColor = color,
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.WordWrap
            };

            // Only circuit rows are wrapped in a tappable card; cc is captured per iteration, so
            // each tap opens SimulationPage2 with that row's challenge.
            if (isCircuit)
            {
                var cc = circuit.First(c => c.Id == chId);
                var inner = new VerticalStackLayout { Spacing = 2 };
                inner.Add(lbl);
                inner.Add(new Label
                {
                    Text = "▶️ اضغط لفتح التحدي",
                    TextColor = Theme.Teal,
                    FontSize = 11,
                    HorizontalTextAlignment = TextAlignment.End
                });
                var card = new Border
                {
                    Content = inner,
                    Padding = new Thickness(10, 8),
                    BackgroundColor = Theme.BoardSurface,
                    Stroke = Theme.TraceLine,
                    StrokeThickness = 1,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 }
                };
                var gesture = new TapGestureRecognizer();
                gesture.Tapped += async (_, _) => await Navigation.PushAsync(new SimulationPage2(cc));
                card.GestureRecognizers.Add(gesture);
                StudentProgressList.Children.Add(card);
            }
            else
            {
                StudentProgressList.Children.Add(lbl);
            }
        }
    }

    private void RebuildMyClassesList()
    {
        // Rebuilt synchronously from the service's local lists, with no network wait.
        MyClassesList.Children.Clear();

        var active = _svc.GetActiveClasses();
        var archived = _svc.GetArchivedClasses();

        // With no classes at all, a single hint is shown and the archive section is skipped.
        if (active.Count == 0 && archived.Count == 0)
        {
            MyClassesList.Children.Add(new Label
            {
                Text = "لسه مفيش فصول — أنشئ أول فصل من فوق",
                TextColor = Theme.SilkscreenFaint,
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.Center
            });
            return;
        }

        // With only archived classes, this hint comes first and the archive section still follows
        // below.
        if (active.Count == 0)
        {
            MyClassesList.Children.Add(new Label
            {
                Text = "كل فصولك في الأرشيف — استرجع واحد أو أنشئ جديد",
                TextColor = Theme.SilkscreenFaint,
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.Center
            });
        }

        foreach (var mc in active)
        {
            MyClassesList.Children.Add(BuildClassCard(mc));
        }

        // The archive section is always appended after every active class card, and only when
        // archived classes exist.
        if (archived.Count > 0)
        {
            MyClassesList.Children.Add(BuildArchiveSection(archived));
        }
    }

}
