/*
 * Builds a swipeable lesson as one full-screen page: a title slide, one slide per section, an
 * optional practical slide, and one slide per quiz question, all stacked in a single grid with
 * only the current one visible. Slides move by horizontal pan or by the bottom arrow buttons, and
 * both routes go through AnimateSlide, which keeps `_current` and the header dots and counter in
 * step via UpdateNav. Quiz slides block forward movement until they are answered, and each
 * question locks after its first tap. The last step scores the answers against a 75% bar and, on a
 * pass, marks the lesson completed through LessonProgressService and closes. In floating mode, the
 * back button closes the page's own window and the simulator opens in a second window instead of
 * being pushed onto the navigation stack.
 */
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>درس تفاعلي بالسحب الجانبي + اختبار إجباري — Arabic RTL</summary>
public partial class LessonDetailPage : ContentPage
{
    /// <summary>
    /// Lesson being shown; it supplies the section and quiz counts that fix the slide layout and
    /// the QuizStart offset.
    /// </summary>
    readonly Lesson _lesson;
    /// <summary>
    /// Chosen option index per quiz question, in quiz order; -1 means unanswered, and TapOption
    /// only ever replaces a -1.
    /// </summary>
    readonly int[]  _answers;
    /// <summary>
    /// Feedback label per question, filled by BuildQuizSlide at the question's index and revealed
    /// by TapOption.
    /// </summary>
    readonly Label[] _feedbackLabels;

    /// <summary>
    /// Index into `_slides` of the visible slide; it changes only at the end of a successful
    /// AnimateSlide.
    /// </summary>
    int  _current;
    /// <summary>
    /// Set for the duration of a slide transition so that pans and button taps arriving
    /// mid-animation are ignored.
    /// </summary>
    bool _animating;
    /// <summary>
    /// Horizontal drag distance of the current pan; its sign picks the direction at gesture
    /// completion.
    /// </summary>
    double _panTotal;

    // flag for floating window mode
    bool _isFloating;

    /// <summary>
    /// These controls are assigned in BuildPage before any handler can run, so the null-forgiving
    /// initialisers are never read.
    /// </summary>
    Grid       _slideDeck   = null!;
    Label      _counterLbl  = null!;
    Button     _prevBtn     = null!;
    Button     _nextBtn     = null!;
    Button     _backBtn     = null!;

    /// <summary>
    /// Slide order is title at 0, sections at 1..N, then the practical slide if present, then quiz
    /// slides.
    /// </summary>
    int PracticalIndex  => _lesson.HasPractical ? 1 + _lesson.Sections.Count : -1;
    /// <summary>
    /// First quiz slide index; for example, 3 sections with a practical slide give 1 + 3 + 1 = 5,
    /// so question 0 is slide 5.
    /// </summary>
    int QuizStart       => 1 + _lesson.Sections.Count + (_lesson.HasPractical ? 1 : 0);
    int LastIndex       => _slides.Count - 1;
    /// <summary>
    /// Before layout the deck width can be 0 or -1, so a fixed 420 is used as the off-screen
    /// distance until a real width exists.
    /// </summary>
    double SlideW       => _slideDeck.Width > 20 ? _slideDeck.Width : 420;

    /// <summary>
    /// One array of option borders per question, added in quiz order so index qi here matches
    /// `_answers[qi]`.
    /// </summary>
    readonly List<Border[]>  _optionBorders = new();
    /// <summary>
    /// One indicator dot per slide, restyled by UpdateNav.
    /// </summary>
    readonly List<BoxView>   _dots          = new();
    /// <summary>
    /// All slides in navigation order; an index here is the same index used for `_dots` and
    /// `_current`.
    /// </summary>
    readonly List<View>      _slides        = new();

    /// <summary>
    /// Page palette aliases taken from the shared theme, read once at type initialisation.
    /// </summary>
    private static readonly Color Accent   = Helpers.Theme.Amber;
    private static readonly Color TextW    = Helpers.Theme.Silkscreen;
    private static readonly Color TextGray = Helpers.Theme.SilkscreenDim;
    private static readonly Color Green    = Helpers.Theme.Led;
    private static readonly Color Red      = Helpers.Theme.Copper;
    private static readonly Color Blue     = Helpers.Theme.Teal;
    /// <summary>
    /// Option letters chosen by option index, so a question can show at most five lettered options.
    /// </summary>
    private static readonly string[] Letters = { "أ", "ب", "ج", "د", "هـ" };

    // ── Constructor ───────────────────────────────────────────────────────────
    public LessonDetailPage(Lesson lesson, bool isFloating = false)
    {
        // XAML components must exist before BuildPage replaces Content with the code-built layout.
        InitializeComponent();
        _lesson     = lesson;
        _isFloating = isFloating;
        // Both arrays are sized from the quiz before BuildPage runs, because BuildQuizSlide writes
        // into `_feedbackLabels` by question index.
        _answers    = Enumerable.Repeat(-1, lesson.Quiz.Count).ToArray();
        _feedbackLabels = new Label[lesson.Quiz.Count];
        BuildPage();
    }

    // ── Build ─────────────────────────────────────────────────────────────────
    void BuildPage()
    {
        // Slides are appended in the exact order that PracticalIndex and QuizStart assume.
        _slides.Add(BuildTitleSlide());
        for (int i = 0; i < _lesson.Sections.Count; i++)
            _slides.Add(BuildSectionSlide(_lesson.Sections[i], i));
        if (_lesson.HasPractical)
            _slides.Add(BuildPracticalSlide());
        for (int qi = 0; qi < _lesson.Quiz.Count; qi++)
            _slides.Add(BuildQuizSlide(_lesson.Quiz[qi], qi));

        _slideDeck = new Grid();
        // Every slide shares the same grid cell, and visibility alone decides which one shows;
        // AnimateSlide makes the incoming slide visible and hides the outgoing one.
        foreach (var s in _slides) { s.IsVisible = false; _slideDeck.Children.Add(s); }
        _slides[0].IsVisible = true;

        // A single pan recognizer on the deck serves every slide, and OnPan moves whichever slide
        // is current.
        var pan = new PanGestureRecognizer();
        pan.PanUpdated += OnPan;
        _slideDeck.GestureRecognizers.Add(pan);

        var dotsH = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Center };
        // The first dot starts wide and accented to match `_current` = 0; UpdateNav recomputes all
        // dots after each move.
        for (int i = 0; i < _slides.Count; i++)
        {
            var d = new BoxView { WidthRequest = i == 0 ? 22 : 8, HeightRequest = 8, CornerRadius = 4,
                Color = i == 0 ? Accent : Helpers.Theme.BoardRaised };
            _dots.Add(d); dotsH.Children.Add(d);
        }
        // Ar converts the counts to Arabic-Indic digits, for example 1 / 7 shown as ١ / ٧.
        _counterLbl = new Label { Text = Ar(1) + " / " + Ar(_slides.Count), TextColor = TextGray, FontSize = 11, HorizontalOptions = LayoutOptions.Center };

        // Back button — compact for floating, standard for normal page
        _backBtn = new Button
        {
            Text      = _isFloating ? "✕" : "←",
            FontSize  = _isFloating ? 16 : 20,
            TextColor = _isFloating ? Helpers.Theme.Copper : Accent,
            BackgroundColor = _isFloating ? Helpers.Theme.CopperSoft : Colors.Transparent,
            BorderColor = _isFloating ? Helpers.Theme.CopperSoft : Colors.Transparent,
            BorderWidth = _isFloating ? 1 : 0,
            CornerRadius = 10,
            WidthRequest  = _isFloating ? 48 : 44,
            HeightRequest = _isFloating ? 32 : 44,
            Padding = Thickness.Zero
        };
        // The same handler serves both modes; CloseOrPop decides between closing the window and
        // popping the page.
        _backBtn.Clicked += (_, _) => CloseOrPop();

        // Right side: display chip + XP chip (floating) or XP chip (normal)
        View rightWidget;
        // In floating mode the header's right column carries a small screen label beside the XP
        // chip; otherwise it carries the XP chip alone.
        if (_isFloating)
        {
            var simBtn = new Border
            {
                Padding = new Thickness(8, 4),
                Stroke  = Helpers.Theme.TraceLine, StrokeThickness = 1,
                StrokeShape = Rr(8),
                BackgroundColor = Helpers.Theme.BoardSurface
            };
            // The screen chip is a Border with a label, and no gesture recognizer is attached to
            // it here.
            simBtn.Content = new Label { Text = "🖥  شاشة عرض", TextColor = Helpers.Theme.Teal, FontSize = 10 };

            rightWidget = new HorizontalStackLayout
            {
                Spacing = 8,
                Children = { simBtn, Chip($"⭐ +{_lesson.XpReward} XP", "#F0BB5C", "#332C18") }
            };
        }
        else
        {
            rightWidget = Chip($"⭐ +{_lesson.XpReward} XP", "#F0BB5C", "#332C18");
        }

        // Three columns keep the back button and the right widget at their natural widths, while
        // the dots and counter take the middle space.
        var header = new Grid
        {
            BackgroundColor = Color.FromArgb(_isFloating ? "#010C29" : "#010C29"),
            Padding = new Thickness(12, _isFloating ? 10 : 14, 12, 8),
            ColumnDefinitions = Cols("Auto,*,Auto")
        };
        header.Add(_backBtn, 0, 0);
        header.Add(new VerticalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Center,
            Children = { dotsH, _counterLbl } }, 1, 0);
        header.Add(rightWidget, 2, 0);

        View topSection;
        // Floating mode wraps the header with a one-unit gradient line beneath it; normal mode
        // uses the header directly.
        if (_isFloating)
        {
            var grid = new Grid { RowDefinitions = Rows("*,Auto") };
            grid.Add(header, 0, 0);
            // Thin gradient separator under the header
            var dragBar = new BoxView { HeightRequest = 1 };
            // The horizontal brush fades from transparent at both ends to the trace colour across
            // the middle 30%–70%.
            dragBar.Background = new LinearGradientBrush(
                new GradientStopCollection {
                    new GradientStop(Colors.Transparent, 0),
                    new GradientStop(Helpers.Theme.TraceLine, 0.3f),
                    new GradientStop(Helpers.Theme.TraceLine, 0.7f),
                    new GradientStop(Colors.Transparent, 1)
                },
                new Point(0,0), new Point(1,0));
            grid.Add(dragBar, 0, 1);
            topSection = grid;
        }
        else
        {
            topSection = header;
        }

        // Navigation bar (arrows)
        _prevBtn = NavBtn("السابق  →", false);
        _nextBtn = NavBtn("←  التالي", true);
        // Previous passes `_current - 1` straight to AnimateSlide, which rejects -1, so the button
        // does nothing on the title slide even if tapped.
        _prevBtn.Clicked += async (_, _) => await AnimateSlide(_current - 1, false);
        // Next goes through OnNextTapped so that the final slide shows the result instead of
        // trying to move past the end.
        _nextBtn.Clicked += async (_, _) => await OnNextTapped();

        var navBar = new Grid
        {
            Padding = new Thickness(16, 10, 16, 22),
            BackgroundColor = Helpers.Theme.BoardDeep,
            ColumnDefinitions = Cols("*,*"),
            ColumnSpacing = 12
        };
        navBar.Add(_prevBtn, 0, 0);
        navBar.Add(_nextBtn, 1, 0);

        // The rows put the header on top, give the deck all remaining height, and place the nav
        // bar at the bottom.
        var root = new Grid
        {
            RowDefinitions = Rows("Auto,*,Auto"),
            Background = PageGradient()
        };
        root.Add(topSection, 0, 0);
        root.Add(_slideDeck, 0, 1);
        root.Add(navBar, 0, 2);
        Content = root;
        // Called once so the buttons start in the right state; on the title slide Previous is
        // disabled and dimmed.
        UpdateNav();
    }

    // ── Title slide ───────────────────────────────────────────────────────────
    View BuildTitleSlide()
    {
        // Centred right-to-left column holding the icon, title, divider, description, stat chips,
        // optional intro text and swipe hint.
        var col = new VerticalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Padding = new Thickness(28, 24),
            FlowDirection = FlowDirection.RightToLeft
        };
        col.Children.Add(new Label
        {
            Text = _lesson.Icon, FontSize = 84,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 14)
        });
        col.Children.Add(new Label
        {
            Text = _lesson.TitleAr, TextColor = Colors.White, FontSize = 26,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        });
        col.Children.Add(new BoxView
        {
            HeightRequest = 3, WidthRequest = 56, CornerRadius = 2,
            Color = Accent,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 12, 0, 12)
        });
        col.Children.Add(new Label
        {
            Text = _lesson.DescAr, TextColor = TextGray, FontSize = 13.5,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
            Margin = new Thickness(0, 0, 0, 28)
        });
        var chips = new HorizontalStackLayout
        {
            Spacing = 10, HorizontalOptions = LayoutOptions.Center,
            FlowDirection = FlowDirection.RightToLeft
        };
        // The stat chips read their counts straight from the lesson, so they match the number of
        // slides that were built.
        chips.Children.Add(Chip($"📖 {_lesson.Sections.Count} أقسام",  "#4BE6EC", "#0C2E46"));
        chips.Children.Add(Chip($"❓ {_lesson.Quiz.Count} أسئلة",      "#4BE6EC", "#010C29"));
        chips.Children.Add(Chip($"⏱️ {_lesson.DurationMinutes} دقيقة", "#4BE6EC", "#010C29"));
        chips.Children.Add(Chip($"⭐ {_lesson.XpReward} XP",           "#F0BB5C", "#332C18"));
        col.Children.Add(chips);

        // The intro card is added only when IntroText is non-empty; null and "" both skip it.
        if (!string.IsNullOrEmpty(_lesson.IntroText))
        {
            col.Children.Add(new Border
            {
                Padding = new Thickness(16, 12),
                BackgroundColor = Helpers.Theme.BoardSurface,
                Stroke = Helpers.Theme.TraceLine, StrokeThickness = 1,
                StrokeShape = Rr(14),
                Margin = new Thickness(0, 0, 0, 4),
                Content = new Label
                {
                    Text = _lesson.IntroText, TextColor = Helpers.Theme.Teal, FontSize = 12,
                    LineBreakMode = LineBreakMode.WordWrap,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontAttributes = FontAttributes.Italic
                }
            });
        }
        col.Children.Add(new Label
        {
            Text = "← اسحب للبدء", TextColor = Helpers.Theme.SilkscreenFaint, FontSize = 12,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        });
        // Each slide is wrapped in a ScrollView so long text scrolls vertically inside the slide
        // while the deck pans horizontally.
        return new ScrollView { Content = col };
    }

    // ── Content section slide ─────────────────────────────────────────────────
    View BuildSectionSlide(LessonSection sec, int idx)
    {
        // The section's accent colour drives the badge, the divider line and, through DimBg, the
        // badge background.
        string accentHex = sec.AccentHex;
        var col = new VerticalStackLayout
        {
            Spacing = 16, Padding = new Thickness(20, 18, 20, 24),
            FlowDirection = FlowDirection.RightToLeft
        };

        var badgeRow = new HorizontalStackLayout
        {
            Spacing = 10, FlowDirection = FlowDirection.RightToLeft
        };
        // The badge numbers sections from 1; for example, idx 0 of 3 reads as section ١ of ٣.
        badgeRow.Children.Add(Chip($"القسم {Ar(idx + 1)} من {Ar(_lesson.Sections.Count)}",
            accentHex, DimBg(accentHex)));
        badgeRow.Children.Add(new Label { Text = sec.Icon, FontSize = 28, VerticalOptions = LayoutOptions.Center });
        col.Children.Add(badgeRow);
        col.Children.Add(new Label
        {
            Text = sec.TitleAr, TextColor = Colors.White, FontSize = 21,
            FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Start
        });
        col.Children.Add(new BoxView { HeightRequest = 2, Color = Color.FromArgb(accentHex), Opacity = 0.4 });

        // Body text is optional, and a null or empty ContentAr adds no label.
        if (!string.IsNullOrEmpty(sec.ContentAr))
            col.Children.Add(new Label
            {
                Text = sec.ContentAr, TextColor = TextGray, FontSize = 13,
                LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Start
            });

        // Bullet points are added only when there is at least one, so an empty list leaves no
        // container behind.
        if (sec.Points.Count > 0)
        {
            var pts = new VerticalStackLayout { Spacing = 8 };
            foreach (var pt in sec.Points)
                pts.Children.Add(new Border
                {
                    Padding = new Thickness(14, 10),
                    BackgroundColor = Helpers.Theme.BoardDeep,
                    Stroke = Helpers.Theme.BoardRaised, StrokeThickness = 1,
                    StrokeShape = Rr(10),
                    Content = new Label
                    {
                        Text = "◄  " + pt, TextColor = TextW, FontSize = 12.5,
                        LineBreakMode = LineBreakMode.WordWrap,
                        HorizontalTextAlignment = TextAlignment.Start
                    }
                });
            col.Children.Add(pts);
        }

        foreach (var sub in sec.SubSections)
            col.Children.Add(BuildSubSectionCard(sub));

        return new ScrollView { Content = col };
    }

    /// <summary>
    /// Builds a card with a tinted header strip and a stacked list of items, all drawn in the
    /// sub-section's own colour.
    /// </summary>
    View BuildSubSectionCard(LessonSubSection sub)
    {
        string hex = sub.ColorHex;
        var inner = new VerticalStackLayout { Spacing = 0 };
        // Only the top corners of the header are rounded, so that it joins the item list below it.
        inner.Children.Add(new Border
        {
            Padding = new Thickness(14, 9),
            BackgroundColor = Color.FromArgb(DimBg(hex)),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                { CornerRadius = new CornerRadius(12, 12, 0, 0) },
            Content = new Label
            {
                Text = sub.Header, TextColor = Color.FromArgb(hex),
                FontSize = 12, FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start
            }
        });
        var items = new VerticalStackLayout { Spacing = 0 };
        for (int i = 0; i < sub.Items.Count; i++)
        {
            // Only the last item gets rounded bottom corners to close the card; earlier items are
            // square so they stack flush.
            bool last = i == sub.Items.Count - 1;
            items.Children.Add(new Border
            {
                Padding = new Thickness(18, 9),
                BackgroundColor = Helpers.Theme.BoardDeep,
                StrokeThickness = 0,
                StrokeShape = last
                    ? new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(0, 0, 12, 12) }
                    : new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(0) },
                Content = new Label
                {
                    Text = sub.Items[i], TextColor = TextW, FontSize = 12.5,
                    LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Start
                }
            });
            // Separators go between items only, so n items get n − 1 separators.
            if (!last)
                items.Children.Add(new BoxView { HeightRequest = 1, Color = Helpers.Theme.BoardDeep, Margin = new Thickness(18, 0) });
        }
        inner.Children.Add(items);
        // The outer border supplies the coloured outline and a faint shadow in the same hue, with
        // zero padding so the inner corners meet the stroke.
        return new Border
        {
            Stroke = Color.FromArgb(hex), StrokeThickness = 1.2,
            StrokeShape = Rr(13), Padding = Thickness.Zero,
            Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Color.FromArgb(hex)),
                Opacity = 0.12f, Offset = new Point(0, 3), Radius = 10
            },
            Content = inner
        };
    }

    /// <summary>
    /// Maps a known accent hex to its darker background by exact string match; any other string,
    /// including the same colour in lowercase, gets the default background.
    /// </summary>
    static string DimBg(string hex) => hex switch
    {
        "#4BE6EC" => "#0C2E46",
        "#DE9358" => "#33251C",
        "#F0BB5C" => "#332C18",
        "#5FE3A6" => "#10352B",
        _         => "#071638"
    };

    // ── Practical slide ───────────────────────────────────────────────────────
    View BuildPracticalSlide()
    {
        // The practical slide shows an icon, title, divider, description box, a button that opens
        // the simulator and a hint to continue to the quiz.
        var col = new VerticalStackLayout
        {
            Spacing = 0,
            VerticalOptions   = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Padding = new Thickness(28, 20),
            FlowDirection = FlowDirection.RightToLeft
        };

        // Icon
        col.Children.Add(new Label
        {
            Text = "🔬", FontSize = 76, HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });
        col.Children.Add(new Label
        {
            Text = _lesson.PracticalTitleAr, TextColor = Colors.White, FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6)
        });
        col.Children.Add(new BoxView
        {
            WidthRequest = 50, HeightRequest = 3, CornerRadius = 2, Color = Helpers.Theme.Led,
            HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 0, 16)
        });

        col.Children.Add(new Border
        {
            Padding = new Thickness(18, 14),
            BackgroundColor = Helpers.Theme.LedSoft,
            Stroke = Helpers.Theme.LedSoft, StrokeThickness = 1,
            StrokeShape = Rr(16),
            Margin = new Thickness(0, 0, 0, 20),
            Content = new Label
            {
                Text = _lesson.PracticalDescAr, TextColor = Helpers.Theme.Silkscreen, FontSize = 13.5,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Start
            }
        });

        // The gradient has the same colour at both stops, so the button fill appears solid.
        var openBtn = new Button
        {
            Text = "افتح محاكي الأردوينو  🔌",
            FontSize = 15, FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            HeightRequest = 54, CornerRadius = 16,
            Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Helpers.Theme.Led), Opacity = 0.45f,
                Offset = new Point(0, 6), Radius = 20
            },
            Background = new LinearGradientBrush(
                new GradientStopCollection { new GradientStop(Helpers.Theme.Led, 0), new GradientStop(Helpers.Theme.Led, 1) },
                new Point(0,0), new Point(1,0))
        };
        // The simulator opens alongside the lesson, so slide position and recorded answers stay as
        // they are.
        openBtn.Clicked += (_, _) => OpenSimulator();
        col.Children.Add(openBtn);

        col.Children.Add(new Label
        {
            Text = "يمكنك المتابعة للاختبار بعد التطبيق  ←",
            TextColor = Helpers.Theme.SilkscreenFaint, FontSize = 11,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0)
        });

        return new ScrollView { Content = col };
    }

    /// <summary>
    /// Floating mode opens the simulator in a separate window wrapped in its own NavigationPage;
    /// otherwise it is pushed onto this page's navigation stack.
    /// </summary>
    void OpenSimulator()
    {
        if (_isFloating)
        {
            // Open simulator inside a second window
            var nav = new NavigationPage(new SimulationPage2());
            var win = new Window(nav) { Title = "🔌  محاكي الأردوينو — ArdSim", Width = 1200, Height = 820 };
            // Application.Current is null-checked, and when it is null no window opens.
            Application.Current?.OpenWindow(win);
        }
        else
        {
            // The push Task is not awaited, so this method returns before navigation finishes.
            Navigation.PushAsync(new SimulationPage2());
        }
    }

    // ── Quiz slide ────────────────────────────────────────────────────────────
    View BuildQuizSlide(QuizQuestion q, int qi)
    {
        // The option borders are kept per question so TapOption can recolour every option once an
        // answer is given.
        var optBorders = new Border[q.Options.Count];
        _optionBorders.Add(optBorders);

        // The feedback label starts hidden and is coloured and filled only after the first tap.
        var feedback = new Label
        {
            TextColor = Green, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false, HorizontalTextAlignment = TextAlignment.Start,
            Margin = new Thickness(0, 6, 0, 0)
        };
        _feedbackLabels[qi] = feedback;

        var col = new VerticalStackLayout
        {
            Spacing = 14, Padding = new Thickness(24, 20, 24, 24),
            FlowDirection = FlowDirection.RightToLeft
        };
        var badgeRow = new HorizontalStackLayout
        {
            Spacing = 10, FlowDirection = FlowDirection.RightToLeft
        };
        // The badge numbers questions from 1 in Arabic-Indic digits.
        badgeRow.Children.Add(Chip($"سؤال {Ar(qi + 1)} من {Ar(_lesson.Quiz.Count)}", "#4BE6EC", "#010C29"));
        badgeRow.Children.Add(new Label { Text = "❓", FontSize = 22, VerticalOptions = LayoutOptions.Center });
        col.Children.Add(badgeRow);
        col.Children.Add(new Label
        {
            Text = q.QuestionAr, TextColor = Colors.White, FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Start,
            LineBreakMode = LineBreakMode.WordWrap
        });
        col.Children.Add(new BoxView { HeightRequest = 1, Color = Helpers.Theme.BoardRaised });

        for (int oi = 0; oi < q.Options.Count; oi++)
        {
            // The for-loop variable is shared across iterations, so copies are taken to make each
            // tap command carry its own question and option index.
            int capturedQi = qi, capturedOi = oi;
            var optBorder = new Border
            {
                Padding = new Thickness(14, 12),
                BackgroundColor = Helpers.Theme.BoardSurface,
                Stroke = Helpers.Theme.TraceLine, StrokeThickness = 1.5,
                StrokeShape = Rr(12)
            };
            var optLabel = new Label { Text = Letters[oi], TextColor = Accent, FontSize = 13, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, WidthRequest = 22 };
            var optText  = new Label { Text = q.Options[oi], TextColor = TextW, FontSize = 13, VerticalOptions = LayoutOptions.Center };
            var row = new HorizontalStackLayout { Spacing = 12, FlowDirection = FlowDirection.RightToLeft };
            row.Children.Add(optLabel);
            row.Children.Add(optText);
            optBorder.Content = row;
            optBorders[oi] = optBorder;
            // Taps use a Command on the border so the whole option row, letter and text together,
            // responds.
            var tap = new TapGestureRecognizer { Command = new Command(() => TapOption(capturedQi, capturedOi, q)) };
            optBorder.GestureRecognizers.Add(tap);
            col.Children.Add(optBorder);
        }
        // Feedback is added after all options so it appears below them.
        col.Children.Add(feedback);
        return new ScrollView { Content = col };
    }

    // ── Pan gesture ───────────────────────────────────────────────────────────
    async void OnPan(object? sender, PanUpdatedEventArgs e)
    {
        // Gestures are ignored while a transition runs, so a slide is never dragged mid-animation.
        if (_animating) return;
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                // Stopping any spring-back still running keeps it from fighting the finger.
                _slides[_current].CancelAnimations();
                _panTotal = 0;
                break;
            case GestureStatus.Running:
                // TotalX is measured from the gesture start, so the slide follows the finger
                // directly.
                _panTotal = e.TotalX;
                _slides[_current].TranslationX = _panTotal;
                break;
            case GestureStatus.Completed:
                // A drag past 60 units either way changes slides if a neighbour exists: leftward
                // (negative) goes forward, rightward goes back, and anything shorter or at an end
                // springs back.
                if (_panTotal < -60 && _current < LastIndex)
                    await AnimateSlide(_current + 1, true);
                else if (_panTotal > 60 && _current > 0)
                    await AnimateSlide(_current - 1, false);
                else
                    await SpringBackAsync();
                break;
        }
    }

    /// <summary>
    /// Returns the current slide to x = 0 over 200 ms with a spring easing, used both for short
    /// drags and for blocked moves.
    /// </summary>
    Task SpringBackAsync()
    {
        var s = _slides[_current];
        s.CancelAnimations();
        return s.TranslateToAsync(0, 0, 200, Easing.SpringOut);
    }

    async Task AnimateSlide(int index, bool forward)
    {
        // Out-of-range targets and calls made during a transition are dropped, which is how
        // Previous on slide 0 and Next past the end become no-ops.
        if (_animating || index < 0 || index > LastIndex) return;
        // Only the slide's drag offset needs undoing when the target is the slide already shown.
        if (index == _current) { await SpringBackAsync(); return; }
        // Moving forward off an unanswered quiz slide is refused with a spring-back; moving
        // backward is always allowed.
        if (forward && _current >= QuizStart)
        {
            int qi = _current - QuizStart;
            if (_answers[qi] == -1) { await SpringBackAsync(); return; }
        }
        _animating = true;
        var outgoing = _slides[_current];
        var incoming = _slides[index];
        double W = SlideW;
        // The incoming slide starts one deck width off-screen on the side it enters from, right
        // for forward and left for backward.
        incoming.TranslationX = forward ? W : -W;
        incoming.IsVisible    = true;
        outgoing.CancelAnimations();
        incoming.CancelAnimations();
        // Both slides slide together over 270 ms, so the incoming one finishes at 0 just as the
        // outgoing one leaves.
        await Task.WhenAll(
            outgoing.TranslateToAsync(forward ? -W : W, 0, 270, Easing.CubicInOut),
            incoming.TranslateToAsync(0, 0, 270, Easing.CubicInOut));
        // After the move the outgoing slide is hidden and reset to 0, so it reappears in place the
        // next time it is entered.
        outgoing.IsVisible   = false;
        outgoing.TranslationX = 0;
        // `_current` is updated only after the animation ends, so UpdateNav reflects the slide now
        // shown.
        _current = index;
        _animating = false;
        UpdateNav();
    }

    async Task OnNextTapped()
    {
        // On the last slide Next shows the result instead; UpdateNav keeps Next disabled there
        // until a final quiz question is answered.
        if (_current == LastIndex) { await ShowResult(); return; }
        await AnimateSlide(_current + 1, true);
    }

    void UpdateNav()
    {
        for (int i = 0; i < _dots.Count; i++)
        {
            bool active = i == _current;
            _dots[i].WidthRequest = active ? 22 : 8;
            // The current dot is wide and accented, earlier dots use the trace colour to show
            // progress, and later dots stay dim.
            _dots[i].Color = active ? Accent : i < _current ? Helpers.Theme.TraceLine : Helpers.Theme.BoardRaised;
        }
        _counterLbl.Text = Ar(_current + 1) + " / " + Ar(_slides.Count);

        bool hasPrev = _current > 0;
        _prevBtn.IsEnabled = hasPrev;
        _prevBtn.Opacity   = hasPrev ? 1.0 : 0.25;

        // needAnswer is true only on a quiz slide whose answer is still -1; it disables and dims
        // Next.
        bool inQuiz   = _current >= QuizStart;
        int  quizIdx  = inQuiz ? _current - QuizStart : -1;
        bool needAnswer = inQuiz && _answers[quizIdx] == -1;
        bool lastSlide  = _current == LastIndex;
        _nextBtn.IsEnabled = !needAnswer;
        _nextBtn.Opacity   = needAnswer ? 0.3 : 1.0;
        // The result label replaces Next's text only on the last slide once it is answered, or
        // when the last slide is not a quiz.
        _nextBtn.Text = lastSlide && !needAnswer ? "النتيجة  🎯" : "←  التالي";
    }

    void TapOption(int qi, int oi, QuizQuestion q)
    {
        // Each question takes only its first tap, and later taps return here without changing
        // anything.
        if (_answers[qi] != -1) return;
        _answers[qi] = oi;
        bool correct = oi == q.CorrectIndex;
        var borders = _optionBorders[qi];
        for (int i = 0; i < q.Options.Count; i++)
        {
            // The correct option is always highlighted green, a wrong pick is additionally marked
            // red, and every other option is faded to half opacity.
            if (i == q.CorrectIndex) { borders[i].Stroke = Green; borders[i].StrokeThickness = 2.5; borders[i].BackgroundColor = Helpers.Theme.LedSoft; }
            else if (i == oi && !correct) { borders[i].Stroke = Red; borders[i].StrokeThickness = 2.5; borders[i].BackgroundColor = Helpers.Theme.CopperSoft; }
            else { borders[i].Opacity = 0.5; borders[i].StrokeThickness = 1; }
        }
        var fb = _feedbackLabels[qi];
        fb.IsVisible = true;
        if (correct)
        {
            fb.TextColor = Green;
            fb.Text = "✓ صحيح!  " + q.ExplanationAr;
        }
        else
        {
            fb.TextColor = Red;
            // A wrong answer shows the correct option's text before the explanation, on separate
            // lines.
            fb.Text = "✗ الإجابة الصحيحة:  " + q.Options[q.CorrectIndex] + "\n" + q.ExplanationAr;
        }
        // Refreshing the nav re-enables Next now that this question has an answer.
        UpdateNav();
    }

    // Close window if floating, pop navigation otherwise
    void CloseOrPop()
    {
        // The window reference is null-forgiven here; in normal mode the page is popped instead.
        if (_isFloating)
            Application.Current?.CloseWindow(this.Window!);
        else
            Navigation.PopAsync();
    }

    async Task ShowResult()
    {
        int correct = 0;
        // A question counts as correct only when its stored index equals CorrectIndex; unanswered
        // (-1) entries never match.
        for (int i = 0; i < _lesson.Quiz.Count; i++) if (_answers[i] == _lesson.Quiz[i].CorrectIndex) correct++;
        int total = _lesson.Quiz.Count;
        // The pass mark is ceil(75% of total): 4 questions need 3, 5 need ceil(3.75) = 4, and with
        // 0 questions 0 correct passes.
        if (correct >= (int)Math.Ceiling(total * 0.75))
        {
            // Completion is recorded and awaited before the alert appears, and the page closes
            // only after the user dismisses it.
            await Services.LessonProgressService.Instance.MarkCompletedAsync(_lesson.Id);
            await DisplayAlertAsync("🎉 أحسنت!", $"حصلت على {correct}/{total} — اجتزت الدرس وكسبت {_lesson.XpReward} XP! 🌟", "رائع!");
            CloseOrPop();
        }
        else
        {
            // On a fail, the alert is the only effect, and the page stays open on the current
            // slide.
            await DisplayAlertAsync("💪 حاول مجدداً", $"حصلت على {correct}/{total} — تحتاج 75% على الأقل. راجع المحتوى من البداية.", "حسناً");
        }
    }

    // ── Static helpers ────────────────────────────────────────────────────────
    static string Ar(int n)
    {
        // The Arabic-Indic digits are ordered 0–9, so digit c maps to `d[c - '0']`.
        char[] d = { '٠','١','٢','٣','٤','٥','٦','٧','٨','٩' };
        // Non-digit characters pass through unchanged, so -12 becomes -١٢.
        return string.Concat(n.ToString().Select(c => char.IsDigit(c) ? d[c - '0'] : c));
    }

    /// <summary>
    /// A rounded pill whose text and outline share one colour, over a separate background colour.
    /// </summary>
    static Border Chip(string text, string hex, string bgHex)
        => new Border
        {
            Padding = new Thickness(10, 5),
            BackgroundColor = Color.FromArgb(bgHex),
            Stroke = Color.FromArgb(hex), StrokeThickness = 1,
            StrokeShape = Rr(10),
            Content = new Label { Text = text, TextColor = Color.FromArgb(hex), FontSize = 11, FontAttributes = FontAttributes.Bold }
        };

    /// <summary>
    /// A primary button gets white text on the amber fill with an accent border; a secondary one is
    /// transparent with a dim border.
    /// </summary>
    static Button NavBtn(string text, bool primary)
    {
        var b = new Button
        {
            Text = text, FontSize = 14, FontAttributes = FontAttributes.Bold,
            TextColor = primary ? Colors.White : Helpers.Theme.SilkscreenDim,
            BackgroundColor = primary ? Helpers.Theme.AmberSoft : Colors.Transparent,
            BorderColor = primary ? Accent : Helpers.Theme.TraceLine,
            BorderWidth = 1.5, CornerRadius = 14, HeightRequest = 48
        };
        return b;
    }

    static Microsoft.Maui.Controls.Shapes.RoundRectangle Rr(double r)
        => new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(r) };

    /// <summary>
    /// Each comma-separated token becomes a column: "*" is star, "Auto" is auto, and any other
    /// token is parsed as an absolute width.
    /// </summary>
    static ColumnDefinitionCollection Cols(string spec)
    {
        var dc = new ColumnDefinitionCollection();
        foreach (var s in spec.Split(','))
            dc.Add(new ColumnDefinition { Width = s.Trim() == "*" ? GridLength.Star : s.Trim() == "Auto" ? GridLength.Auto : new GridLength(double.Parse(s.Trim())) });
        return dc;
    }

    /// <summary>
    /// Same token rules as Cols, but building row heights.
    /// </summary>
    static RowDefinitionCollection Rows(string spec)
    {
        var dc = new RowDefinitionCollection();
        foreach (var s in spec.Split(','))
            dc.Add(new RowDefinition { Height = s.Trim() == "*" ? GridLength.Star : s.Trim() == "Auto" ? GridLength.Auto : new GridLength(double.Parse(s.Trim())) });
        return dc;
    }

    /// <summary>
    /// A vertical gradient whose three stops all use the same theme colour, so the page background
    /// is uniform.
    /// </summary>
    static LinearGradientBrush PageGradient()
        => new LinearGradientBrush(
            new GradientStopCollection {
                new GradientStop(Helpers.Theme.BoardDeep,    0f),
                new GradientStop(Helpers.Theme.BoardDeep, 0.5f),
                new GradientStop(Helpers.Theme.BoardDeep,    1f)
            }, new Point(0,0), new Point(0,1));
}
