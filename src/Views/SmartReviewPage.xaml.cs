/*
 * Builds the review hub at runtime from the classroom singleton: each time the page appears,
 * LoadAsync clears the stack and rebuilds it. A teacher's active classes come first, each as its
 * own collapsible section. The class the user joined as a student follows, and it is skipped if
 * its code already appeared as one of the teacher's classes. Each challenge becomes a card from
 * MakeReviewCard whose buttons push review or simulator pages or show the lesson points in an
 * alert. The MakeNotice, MakeInlineHint and MakeLoadingLabel helpers fill the empty, error and
 * waiting states.
 */
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>
/// مركز المراجعة — تعلّم ذكي.
/// يجمع «تحديات الفصل المنشورة» (دروس المعلم) في مكان واحد، ولكل تحدي ٣ أزرار:
///   • راجع مع Braralin → BraralinReviewPage
///   • أعِد التحدي     → SimulationPage2(cc) (نفس التحدي في المحاكي)
///   • ملخص النقاط      → نقاط الدرس أو وصف التحدي
/// الطالب يرى التحديات غير المقفلة في فصله، والمعلم يرى كل تحديات فصوله النشطة.
/// </summary>
public partial class SmartReviewPage : ContentPage
{
    /// <summary>
    /// Shared service instance that supplies the role flag, the teacher's active classes, the
    /// joined class code and name, and the challenge lists fetched by class code.
    /// </summary>
    private readonly ClassroomService _svc = ClassroomService.Instance;
    /// <summary>
    /// Re-entrancy flag for LoadAsync. It is set before the first await and cleared in the finally
    /// block, so an appearance that fires during a load is ignored rather than building a second
    /// copy of the list.
    /// </summary>
    private bool _loading;

    public SmartReviewPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The lifecycle override has to be async void. LoadAsync catches its own exceptions, so a
    /// failed load shows a notice and does not reach this handler. The content is rebuilt on every
    /// appearance, so returning from a pushed review page refreshes it.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    /// <summary>يبني الصفحة: يحمل تحديات فصول المعلم (قابلة للطي) أو التحديات غير المقفلة لفصل الطالب.</summary>
    private async Task LoadAsync()
    {
        // A skipped call leaves whatever the running load is about to produce. No reload is queued
        // for later.
        if (_loading) return;
        _loading = true;
        try
        {
            // Clears the previous build first, so repeated appearances never stack duplicate
            // cards.
            ContentStack.Children.Clear();

            bool isTeacher = _svc.IsTeacher;
            // Non-teachers get an empty list, so the teacher-class loop below does nothing for
            // them.
            var teacherClasses = isTeacher ? _svc.GetActiveClasses() : new List<ClassroomService.MyClass>();
            string? joinedCode = _svc.JoinedClassCode;

            // طالب بلا فصل ← لوحة إرشادات فقط
            if (!isTeacher && joinedCode == null)
            {
                ContentStack.Children.Add(MakeNotice("🎓", "لست في فصل بعد",
                    "مركز المراجعة يعرض دروس فصلك. انضم لفصل من تبويب «فصلي» عشان تراجع دروسك هنا."));
                return;
            }

            // Placeholder shown during the awaited fetches. Sections are collected off-screen and
            // swapped in at once after the stack is cleared again further down.
            ContentStack.Children.Add(MakeLoadingLabel());

            // ── 1) فصول المعلم النشطة — كل فصل مستقل وقابل للطي (مفتوح إذا كان فصلًا واحدًا) ──
            var sections = new List<View>();
            // Compares codes case-insensitively. The set both drops duplicate teacher classes and
            // hides a joined class whose code differs only in letter case.
            var shownCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cls in teacherClasses)
            {
                // Add returns false for a code already seen, so a blank or repeated class code
                // produces no section.
                if (string.IsNullOrEmpty(cls.Code) || !shownCodes.Add(cls.Code)) continue;
                var all = await _svc.GetCircuitChallengesAsync(cls.Code);
                var cards = new List<View>();
                if (all.Count == 0)
                    cards.Add(MakeInlineHint("لسه مفيش تحديات منشورة في الفصل ده."));
                else
                    foreach (var cc in all)
                        cards.Add(MakeReviewCard(cc));

                // Teacher sections list every challenge, locked ones included. A section starts
                // expanded only when the service returned exactly one active class; with two or
                // more, every section starts collapsed.
                sections.Add(MakeCollapsibleClass("🧑\u200D🏫", "فصلك: " + cls.Name, $"كود {cls.Code} · {all.Count} تحدي",
                    "#F0BB5C", cards, startExpanded: teacherClasses.Count == 1));
            }

            // ── 2) الفصل المنضم إليه كطالب (إن لم يظهر ضمن فصول المعلم) ──
            if (joinedCode != null && !shownCodes.Contains(joinedCode))
            {
                // Only challenges with IsLocked false are kept for the joined class, in both the
                // teacher and the student branch.
                var unlocked = (await _svc.GetCircuitChallengesAsync(joinedCode)).Where(c => !c.IsLocked).ToList();
                // A teacher who also joined a class gets that class as an extra section that
                // starts collapsed, colored differently from their own classes.
                if (isTeacher)
                {
                    var studentCards = new List<View>();
                    if (unlocked.Count > 0) foreach (var cc in unlocked) studentCards.Add(MakeReviewCard(cc));
                    else studentCards.Add(MakeInlineHint("مفيش دروس متاحة للمراجعة في الفصل ده."));
                    sections.Add(MakeCollapsibleClass("🎒", "فصلك كطالب: " + _svc.JoinedClassName,
                        $"{unlocked.Count} درس للمراجعة", "#4BE6EC", studentCards, startExpanded: false));
                }
                else
                {
                    // الطالب يرى دروس فصله مباشرةً دون غلاف قابل للطي
                    foreach (var cc in unlocked) sections.Add(MakeReviewCard(cc));
                }
            }

            // Removes the loading label before any result is shown. Because this clear happens
            // after every await, a load that succeeds never leaves the placeholder on screen.
            ContentStack.Children.Clear();
            // Empty when a teacher has no active classes and no joined class, or when a student's
            // class has no unlocked challenges. A teacher class with zero challenges still adds a
            // section holding a hint, so it never triggers this notice.
            if (sections.Count == 0)
            {
                ContentStack.Children.Add(MakeNotice("📭", "مفيش دروس للمراجعة لسه",
                    isTeacher ? "انشر تحدي لأحد فصولك (من المحاكي 🎓) وضيف نقاط الدرس، وهيظهر هنا للمراجعة."
                              : "أول ما معلمك ينشر تحدي للفصل هيظهر هنا عشان تراجعه في أي وقت."));
                return;
            }
            foreach (var v in sections) ContentStack.Children.Add(v);
        }
        catch
        {
            // Any exception during the fetches, such as a network failure, replaces partial
            // content and the placeholder with a single retry notice.
            ContentStack.Children.Clear();
            ContentStack.Children.Add(MakeNotice("⚠️", "تعذّر التحميل", "تحقق من الإنترنت وارجع تاني."));
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// بطاقة فصل قابلة للطي: رأس تنقر عليه يُظهر/يخفي محتواها، وتبدأ مفتوحة أو مطويّة
    /// حسب startExpanded.
    /// </summary>
    private View MakeCollapsibleClass(string emoji, string title, string subtitle, string strokeHex,
        IList<View> content, bool startExpanded)
    {
        // The content's visibility is the only toggle state. The chevron is re-derived from it on
        // each tap, so the two cannot drift apart.
        var contentStack = new VerticalStackLayout { Spacing = 12, Margin = new Thickness(0, 8, 0, 0), IsVisible = startExpanded };
        foreach (var v in content) contentStack.Children.Add(v);

        var chevron = new Label
        {
            Text = startExpanded ? "▾" : "▸",
            TextColor = Color.FromArgb(strokeHex),
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        var emojiLabel = new Label { Text = emoji, FontSize = 20, VerticalOptions = LayoutOptions.Center };
        // The header grid has three columns: emoji (Auto), title and subtitle (Star, taking the
        // remaining width), chevron (Auto).
        Grid.SetColumn(emojiLabel, 0);
        var titleStack = new VerticalStackLayout
        {
            Spacing = 1, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = title, TextColor = Colors.White, FontSize = 13, FontAttributes = FontAttributes.Bold },
                new Label { Text = subtitle, TextColor = Theme.SilkscreenDim, FontSize = 10 },
            },
        };
        Grid.SetColumn(titleStack, 1);
        Grid.SetColumn(chevron, 2);
        var header = new Border
        {
            BackgroundColor = Theme.BoardSurface,
            Padding = new Thickness(12, 10), StrokeThickness = 1, Stroke = Color.FromArgb(strokeHex),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Content = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
                ColumnSpacing = 10,
                Children =
                {
                    emojiLabel,
                    titleStack,
                    chevron,
                },
            },
        };
        var group = new VerticalStackLayout
        {
            Spacing = 0, Margin = new Thickness(0, 6, 0, 0),
            Children = { header, contentStack },
        };
        var tap = new TapGestureRecognizer();
        // Each header owns its own recognizer and closure, so tapping one class expands or
        // collapses only that class.
        tap.Tapped += (_, _) =>
        {
            contentStack.IsVisible = !contentStack.IsVisible;
            chevron.Text = contentStack.IsVisible ? "▾" : "▸";
        };
        header.GestureRecognizers.Add(tap);
        return group;
    }

    /// <summary>
    /// Used inside a section in place of cards when the section has nothing to list.
    /// </summary>
    private static Label MakeInlineHint(string text) => new()
    {
        Text = text,
        TextColor = Theme.SilkscreenFaint,
        FontSize = 12,
        Margin = new Thickness(6, 0, 6, 4),
    };

    /// <summary>بطاقة تحدي واحد مع ٣ أزرار العمل.</summary>
    private View MakeReviewCard(CircuitChallenge cc)
    {
        var card = new Border
        {
            BackgroundColor = Theme.BoardSurface,
            Padding = new Thickness(14, 12),
            StrokeThickness = 1,
            Stroke = Theme.TraceLive,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
        };

        var stack = new VerticalStackLayout { Spacing = 8 };
        // The star count is clamped to 1–3. For example, a Difficulty of 0 shows one star and a
        // Difficulty of 5 shows three.
        stack.Children.Add(new Label
        {
            Text = $"📘 {cc.Title}  " + new string('★', Math.Clamp(cc.Difficulty, 1, 3)),
            TextColor = Colors.White, FontSize = 15, FontAttributes = FontAttributes.Bold,
        });

        // FirstLine splits on '\n', drops empty pieces and trims the first one. "\nOhm's
        // law\r\nV=IR" gives "Ohm's law", with the '\r' removed by Trim. A whitespace-only first
        // line trims to "", so no description label is shown.
        string desc = cc.HasLessonPoints ? FirstLine(cc.LessonPoints) : cc.Desc;
        if (!string.IsNullOrWhiteSpace(desc))
        {
            stack.Children.Add(new Label
            {
                Text = desc,
                TextColor = Theme.SilkscreenDim, FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2,
            });
        }

        // ——— صف الأزرار الثلاثة ———
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 2, 0, 0),
        };

        // Each handler captures this card's challenge, so a button always opens the challenge it
        // was built for.
        var btnReview = MakeActionButton("🤖", "راجع مع Braralin", "#4BE6EC", "#071638");
        btnReview.Clicked += async (_, _) =>
            await Navigation.PushAsync(new BraralinReviewPage(cc));
        Grid.SetColumn(btnReview, 0);
        row.Children.Add(btnReview);

        var btnRetry = MakeActionButton("🧩", "أعِد التحدي", "#5FE3A6", "#10352B");
        btnRetry.Clicked += async (_, _) =>
            await Navigation.PushAsync(new SimulationPage2(cc));
        Grid.SetColumn(btnRetry, 1);
        row.Children.Add(btnRetry);

        var btnSummary = MakeActionButton("📝", "ملخص النقاط", "#A9B8D6", "#071638");
        btnSummary.Clicked += async (_, _) => await ShowSummaryAsync(cc);
        Grid.SetColumn(btnSummary, 2);
        row.Children.Add(btnSummary);

        stack.Children.Add(row);

        // The guided button is added only when the challenge reports guided steps. Otherwise the
        // card ends at the three-button row.
        if (cc.HasGuidedSteps)
        {
            // ——— زر ثانٍ: راجع بخطوات مع Braralin (تعلّم خطوة خطوة على المحاكي) ———
            var btnGuided = new Button
            {
                Text = "🚶 راجع بخطوات مع Braralin",
                FontSize = 12, FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                BackgroundColor = Theme.Teal,
                CornerRadius = 12, HeightRequest = 42,
                Margin = new Thickness(0, 8, 0, 0),
            };
            // Opens the same simulator page as the retry button but through the two-argument
            // constructor with true.
            btnGuided.Clicked += async (_, _) =>
                await Navigation.PushAsync(new SimulationPage2(cc, true));
            stack.Children.Add(btnGuided);
        }

        card.Content = stack;
        return card;
    }

    /// <summary>زر مدوّر الزوايا مناسب للشاشات الصغيرة (نص إلى سطرين).</summary>
    private static Button MakeActionButton(string emoji, string label, string textHex, string bgHex) => new()
    {
        Text = emoji + "\n" + label,
        FontSize = 11, FontAttributes = FontAttributes.Bold,
        TextColor = Color.FromArgb(textHex),
        BackgroundColor = Color.FromArgb(bgHex),
        CornerRadius = 12,
        HeightRequest = 58,
        Padding = new Thickness(2, 6),
        LineBreakMode = LineBreakMode.WordWrap,
    };

    /// <summary>
    /// Unlike the card preview, this shows the full lesson points. It falls back to the
    /// description, then to a fixed message when the description is blank.
    /// </summary>
    private async Task ShowSummaryAsync(CircuitChallenge cc)
    {
        string points = cc.HasLessonPoints
            ? cc.LessonPoints
            : (string.IsNullOrWhiteSpace(cc.Desc) ? "المعلم لم يضف نقاط لهذا الدرس بعد." : cc.Desc);
        await DisplayAlertAsync("📝 " + cc.Title, points, "تمام");
    }

    /// <summary>
    /// Full-width centered card used for the no-class, nothing-to-review and load-failure states.
    /// Each of these replaces all other content in the stack.
    /// </summary>
    private View MakeNotice(string emoji, string title, string body)
    {
        var card = new Border
        {
            BackgroundColor = Theme.BoardSurface,
            Padding = new Thickness(18, 22),
            Margin = new Thickness(0, 40, 0, 0),
            StrokeThickness = 1, Stroke = Theme.TraceLine,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
        };
        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Children.Add(new Label { Text = emoji, FontSize = 44, HorizontalOptions = LayoutOptions.Center });
        stack.Children.Add(new Label { Text = title, TextColor = Colors.White, FontSize = 16, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center });
        stack.Children.Add(new Label
        {
            Text = body, TextColor = Theme.SilkscreenDim, FontSize = 12,
            HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap,
        });
        card.Content = stack;
        return card;
    }

    /// <summary>
    /// Added by LoadAsync only after the no-class check passes, and removed by the clear that
    /// follows the fetches.
    /// </summary>
    private static Label MakeLoadingLabel() => new()
    {
        Text = "⏳ جارٍ تحميل دروسك…",
        TextColor = Theme.SilkscreenDim, FontSize = 13,
        HorizontalOptions = LayoutOptions.Center,
        Margin = new Thickness(0, 30, 0, 0),
    };

    /// <summary>أول سطر من نقاط الدرس لتظهر كعنوان ثانوي في البطاقة.</summary>
    private static string FirstLine(string text)
        => text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
}
