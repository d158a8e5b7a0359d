/*
 * Shows a tournament's participants as ranked cards under a summary line. The summary lists
 * participant counts and the most common tagged mistakes, and each card offers a debug report and
 * a link to open the student's saved solution. A second panel runs a similarity check across
 * solutions. LoadAsync runs on every appearance and on refresh: it fetches participants from
 * TournamentService, rebuilds the summary and cards, and resets the cached solutions and the
 * similarity panel. Solutions are fetched lazily through EnsureSolutionsAsync and shared by the
 * open-solution taps and the similarity check, while a load counter drops the results of any load
 * overtaken by a newer one.
 */
using CylaRex.Helpers;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>
/// هدف 17 — داشبورد المدرّس: بيفتح من بطاقة البطولة. النتائج بترجع عند كل فتح ويدوي (🔄).
/// كل صف: رتبة + لقب + نقاط + (✅ حلّ / محاولات / مساعدات) + بطاقات أخطاء (جسر تعليمي).
/// </summary>
public partial class TournamentDashboardPage : ContentPage
{
    private readonly string _tournamentId;
    private readonly string _tournamentTitle;
    /// <summary>
    /// Solutions cached for the current load; null means not fetched yet or the fetch failed, so
    /// the next EnsureSolutionsAsync call asks the service again.
    /// </summary>
    private List<TournamentService.OpenedSolution>? _solutions;
    // مشاركو البطولة.
    private List<TournamentService.TournamentParticipant> _people = new();
    /// <summary>
    /// Bumped at the start of each LoadAsync so that a slower, older load can tell it has been
    /// superseded.
    /// </summary>
    private int _loadVersion;

    public TournamentDashboardPage(string tournamentId, string tournamentTitle)
    {
        InitializeComponent();
        _tournamentId = tournamentId;
        _tournamentTitle = tournamentTitle;
        HeaderLbl.Text = "🏆 " + tournamentTitle;
    }

    /// <summary>
    /// An async void override, so any exception escaping LoadAsync is not caught here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
        => await LoadAsync();

    private async void OnBackClicked(object? sender, EventArgs e)
        => await Navigation.PopAsync();

    private async Task LoadAsync()
    {
        int version = ++_loadVersion;
        SummaryLbl.Text = "⏳ بنحمّل…";
        ListHost.Children.Clear();
        EmptyLbl.IsVisible = false;

        var people = await TournamentService.Instance.GetParticipantsAsync(_tournamentId);
        // If the page reappeared or refresh was tapped while waiting, a newer load now owns the UI
        // and this one must not write to it.
        if (version != _loadVersion) return;
        // Null signals a failed fetch, which is kept apart from an empty list; an empty list falls
        // through and shows EmptyLbl.
        if (people == null)
        {
            SummaryLbl.Text = "⚠️ تعذّر التحميل — تحقق من الإنترنت واضغط 🔄";
            return;
        }

        int solvedCount = people.Count(p => p.Solved);
        int strugglingCount = people.Count(p => p.Struggling);
        SummaryLbl.Text = $"👥 {people.Count} مشارك · ✅ {solvedCount} حلّوا · 💡 {strugglingCount} يحتاجوا متابعة";

        // For each failed attempt whose Debug text starts with 🏷 on its first line, the rest of
        // that line is split on • into trimmed, non-empty tags. For example, "🏷 A • B" counts A
        // and B once each, and the same tag found on other attempts keeps adding up.
        var mistakeCounts = new Dictionary<string, int>();
        foreach (var participant in people)
        {
            foreach (var attempt in participant.Attempts.Where(a => !a.Passed))
            {
                // A null Debug becomes an empty string, whose first line is empty and then fails
                // the prefix test below.
                var firstLine = (attempt.Debug ?? "").Split('\n').FirstOrDefault() ?? "";
                if (!firstLine.StartsWith("🏷", StringComparison.Ordinal)) continue;
                foreach (var tag in firstLine.Replace("🏷", "").Split('•', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    mistakeCounts[tag] = mistakeCounts.GetValueOrDefault(tag) + 1;
            }
        }
        if (mistakeCounts.Count > 0)
        {
            // Keeps only the three highest counts; OrderByDescending is stable, so tied tags stay
            // in dictionary enumeration order.
            SummaryLbl.Text += "\n🐞 أكتر الأخطاء شيوعًا: " + string.Join(" · ",
                mistakeCounts.OrderByDescending(kv => kv.Value).Take(3).Select(kv => $"{kv.Key} ({kv.Value})"));
        }

        EmptyLbl.IsVisible = people.Count == 0;
        _people = people;
        // Dropping the cache makes the next solution request refetch, so solutions always belong
        // to the freshly loaded participants.
        _solutions = null;
        // The button only needs two solved participants to appear, but the check itself later
        // counts opened solutions, which may be fewer.
        SimilarityBtn.IsVisible = people.Count(p => p.Solved) >= 2;
        SimilarityHost.IsVisible = false;
        SimilarityHost.Children.Clear();

        // Rank is list position plus one, so the order returned by GetParticipantsAsync decides
        // the medals.
        for (int i = 0; i < people.Count; i++)
            ListHost.Children.Add(BuildCard(people[i], i + 1));
    }

    private async Task<List<TournamentService.OpenedSolution>?> EnsureSolutionsAsync()
    {
        // Assigns only when the cache is null, so a failed (null) fetch is retried on the next
        // call; two calls made before the first one finishes can each start a fetch.
        _solutions ??= await TournamentService.Instance.GetSolutionsAsync(_tournamentId);
        return _solutions;
    }

    private static TournamentService.OpenedSolution? PickFor(IEnumerable<TournamentService.OpenedSolution> all, string deviceId)
    {
        var mine = all.Where(s => s.DeviceId == deviceId).ToList();
        // Prefers the device's "best" slot and falls back to "last"; returns null when the device
        // has neither.
        return mine.FirstOrDefault(s => s.Slot == "best") ?? mine.FirstOrDefault(s => s.Slot == "last");
    }

    /// <summary>
    /// Takes one of four outcomes: fetch failed, no saved solution, solution without a Project, or
    /// success, which pushes SimulationPage2 titled with the name, slot label and score.
    /// </summary>
    private async Task OpenSolutionAsync(TournamentService.TournamentParticipant p)
    {
        var solutions = await EnsureSolutionsAsync();
        if (solutions == null)
        {
            await DisplayAlertAsync("تعذّر التحميل", "تحقق من الإنترنت وحاول تاني.", "حسناً");
            return;
        }

        var solution = PickFor(solutions, p.DeviceId);
        if (solution is null)
        {
            await DisplayAlertAsync("مفيش حل محفوظ", "الطالب ده ما اترفعلوش حل — يا إما نسخته قديمة، يا إما البطولة اتعملت قبل خزنة الحلول.", "حسناً");
            return;
        }
        // A null Project means the solution could not be opened; WrongKey picks the message about
        // a key from another device over the generic one.
        if (solution.Project == null)
        {
            await DisplayAlertAsync("🔐 الحل متشفّر",
                solution.WrongKey
                    ? "الحل متشفّر بمفتاح الجهاز اللي أنشأ البطولة. افتحه من الجهاز ده، أو انقل المفتاح من «🔑 نسخ مفتاح الحلول» في داشبورد الفصل."
                    : "تعذّر فتح الحل.",
                "حسناً");
            return;
        }

        var slotLabel = solution.Slot == "best" ? "أحسن حل ناجح" : "آخر محاولة";
        await Navigation.PushAsync(new SimulationPage2(solution.Project, $"{p.Name} — {slotLabel} ({solution.Score})"));
    }

    private async void OnSimilarityClicked(object? sender, EventArgs e)
    {
        // The button is disabled while working and restored in finally, which also runs on the
        // early returns below.
        SimilarityBtn.IsEnabled = false;
        SimilarityBtn.Text = "⏳ بنفتح الحلول ونقارن…";
        try
        {
            var solutions = await EnsureSolutionsAsync();
            SimilarityHost.Children.Clear();
            SimilarityHost.IsVisible = true;
            if (solutions == null)
            {
                AddNote("⚠️ تعذّر التحميل — تحقق من الإنترنت.", Theme.Copper);
                return;
            }

            // Only participants whose picked solution has a Project are fingerprinted; WrongKey
            // ones are counted as locked and the rest are skipped without a note.
            var fingerprints = new List<SolutionSimilarity.Fingerprint>();
            int lockedCount = 0;
            foreach (var participant in _people)
            {
                var solution = PickFor(solutions, participant.DeviceId);
                if (solution?.Project != null)
                    fingerprints.Add(SolutionSimilarity.Of(participant.DeviceId, participant.Name, solution.Project));
                else if (solution is not null && solution.WrongKey)
                    lockedCount++;
            }

            // Comparison needs at least two fingerprints; the message depends on whether any
            // solutions were locked.
            if (fingerprints.Count < 2)
            {
                AddNote(lockedCount > 0
                        ? "🔐 الحلول متشفّرة بمفتاح جهاز تاني — افتح الداشبورد من الجهاز اللي أنشأ البطولة."
                        : "مفيش حلول محفوظة كفاية للمقارنة (محتاجة نسخة الطلاب الجديدة وبطولة جديدة).",
                    Theme.SilkscreenDim);
                return;
            }

            // The average is printed with P0 as a whole percentage, e.g. 0.734 shows as about 73 %
            // depending on culture formatting.
            var (pairs, average) = SolutionSimilarity.Compare(fingerprints);
            AddNote($"قارنّا {fingerprints.Count} حل. متوسط تشابه الكود بين الكل: {average:P0} — "
                    + "الحلول الصح لنفس التحدي بتتشابه طبيعي، فالأهم الاختيارات الحرة (أسماء المتغيرات، أماكن القطع، ألوان الأسلاك).",
                Theme.SilkscreenDim);
            if (pairs.Count == 0)
            {
                AddNote("✅ مفيش تشابه يلفت النظر.", Theme.Led);
                return;
            }

            // Shows at most 15 pair cards, in the order Compare returned them.
            foreach (var pair in pairs.Take(15))
                SimilarityHost.Children.Add(BuildPairCard(pair));
        }
        finally
        {
            SimilarityBtn.IsEnabled = true;
            SimilarityBtn.Text = "🔍 كشف التشابه بين الحلول";
        }
    }

    private void AddNote(string text, Color color)
    {
        SimilarityHost.Children.Add(new Label
        {
            Text = text,
            TextColor = color,
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap,
        });
    }

    private View BuildPairCard(SolutionSimilarity.Pair pr)
    {
        // A Strength of 3 or more marks the pair as strong: it gets a flag icon, copper evidence
        // text and a thicker copper border.
        bool strong = pr.Strength >= 3;
        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Children.Add(new Label
        {
            Text = $"{(strong ? "🚩" : "⚠️")} {pr.A.Name}  ↔  {pr.B.Name}",
            TextColor = Colors.White,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
        });
        stack.Children.Add(new Label
        {
            Text = $"تشابه الكود: {pr.CodeMatch:P0}",
            TextColor = Theme.SilkscreenDim,
            FontSize = 11.5,
        });
        foreach (var evidence in pr.Evidence)
        {
            stack.Children.Add(new Label
            {
                Text = evidence,
                TextColor = strong ? Theme.Copper : Theme.SilkscreenDim,
                FontSize = 12,
                LineBreakMode = LineBreakMode.WordWrap,
            });
        }

        return new Border
        {
            StrokeThickness = strong ? 1.5 : 1,
            Stroke = strong ? Theme.Copper : Theme.TraceLine,
            BackgroundColor = Theme.BoardSurface,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Padding = new Thickness(12, 10),
            Content = stack,
        };
    }

    private View BuildCard(TournamentService.TournamentParticipant p, int rank)
    {
        // Ranks 1 to 3 get medals; any other rank shows as "4.", "5." and so on.
        string medal = rank switch
        {
            1 => "🥇",
            2 => "🥈",
            3 => "🥉",
            _ => $"{rank}.",
        };

        var stack = new VerticalStackLayout { Spacing = 5 };
        var header = new Grid();
        // The header has three columns: a fixed 34 units for the medal, a star width for the
        // truncating name, and an auto width for the points.
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(34)));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.Add(new Label
        {
            Text = medal,
            TextColor = Theme.Amber,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        }, 0, 0);
        // A blank or whitespace name falls back to a generic player label.
        header.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(p.Name) ? "لاعب" : p.Name,
            TextColor = Colors.White,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        }, 1, 0);
        header.Add(new Label
        {
            Text = $"{p.Points} نقطة",
            TextColor = Theme.Led,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        }, 2, 0);
        stack.Children.Add(header);

        // Solved takes priority; otherwise any try counts as still trying, and no tries shows a
        // dash.
        string status = p.Solved ? "✅ حلّ" : p.TryCount > 0 ? "🔄 بيحاول" : "—";
        // The help segment appears only when Helps is above zero and shows twice that count as a
        // negative, e.g. 3 helps shows −6.
        stack.Children.Add(new Label
        {
            Text = $"{status} · 🔁 {p.TryCount} محاولة · ✗ {p.FailedTries} متعثّرة"
                   + (p.Helps > 0 ? $" · 🆘 {p.Helps} مساعدة (−{p.Helps * 2})" : ""),
            TextColor = Theme.SilkscreenDim,
            FontSize = 11.5,
        });

        if (p.Struggling)
        {
            stack.Children.Add(new Label
            {
                Text = "💡 محتاج متابعة",
                TextColor = Theme.Copper,
                FontSize = 11.5,
                FontAttributes = FontAttributes.Bold,
            });
        }

        // Reverse then Take(3) keeps the last three failed attempts with debug text in list order,
        // shown last-first.
        var recentFailures = p.Attempts
            .Where(a => !a.Passed && !string.IsNullOrWhiteSpace(a.Debug))
            .Reverse()
            .Take(3)
            .ToList();
        if (recentFailures.Count > 0)
        {
            stack.Children.Add(new Label
            {
                Text = "🐞 أبرز الأخطاء:",
                TextColor = Theme.Copper,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 3, 0, 0),
            });
            foreach (var attempt in recentFailures)
            {
                stack.Children.Add(new Label
                {
                    Text = attempt.Debug,
                    TextColor = Theme.SilkscreenDim,
                    FontSize = 11,
                    LineBreakMode = LineBreakMode.WordWrap,
                    Margin = new Thickness(6, 0, 0, 0),
                });
            }
        }

        // Both the report link and the open-solution link are built only when there is at least
        // one try and a DeviceId, since both lookups key on that id.
        if (p.TryCount > 0 && !string.IsNullOrEmpty(p.DeviceId))
        {
            var more = new Label
            {
                Text = "🔍 التقرير الكامل",
                TextColor = Theme.Teal,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 4, 0, 0),
            };
            var moreTap = new TapGestureRecognizer();
            moreTap.Tapped += async (_, _) =>
            {
                more.Text = "⏳ بنجيب التقرير…";
                // The server report is preferred; if it comes back blank, the local attempts'
                // Debug texts are joined with a separator line instead.
                var report = await TournamentService.Instance.GetAttemptDebugTextAsync(_tournamentId, p.DeviceId);
                if (string.IsNullOrWhiteSpace(report))
                {
                    report = string.Join("\n──────────────\n",
                        p.Attempts.Where(a => !string.IsNullOrWhiteSpace(a.Debug)).Select(a => a.Debug));
                }
                more.Text = "🔍 التقرير الكامل";
                if (string.IsNullOrWhiteSpace(report))
                {
                    await DisplayAlertAsync("التقرير", "لا يوجد تقرير مسجّل لهذا الطالب.", "حسناً");
                    return;
                }
                // Reports longer than 3800 characters are cut to that length and marked as cut
                // before being shown in the alert.
                if (report.Length > 3800)
                    report = report.Substring(0, 3800) + "\n…(مقتطع)";
                await DisplayAlertAsync("🐞 تقرير " + p.Name, report, "حسناً");
            };
            more.GestureRecognizers.Add(moreTap);
            stack.Children.Add(more);

            var eye = new Label
            {
                Text = "👁 افتح حلّه",
                TextColor = Theme.Teal,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
            };
            var eyeTap = new TapGestureRecognizer();
            // The finally block restores the link text even when OpenSolutionAsync throws.
            eyeTap.Tapped += async (_, _) =>
            {
                eye.Text = "⏳ بنفتح الحل…";
                try
                {
                    await OpenSolutionAsync(p);
                }
                finally
                {
                    eye.Text = "👁 افتح حلّه";
                }
            };
            eye.GestureRecognizers.Add(eyeTap);
            stack.Children.Add(eye);
        }

        // Cards for struggling participants get the thicker copper border, matching the follow-up
        // count in the summary.
        return new Border
        {
            StrokeThickness = p.Struggling ? 1.5 : 1,
            Stroke = p.Struggling ? Theme.Copper : Theme.TraceLine,
            BackgroundColor = Theme.BoardSurface,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            Padding = new Thickness(14, 12),
            Content = stack,
        };
    }
}
