/*
 * Onboarding is shown as a row of slides built in code from a static text table, with one
 * pagination dot per slide, and the index _current decides which slide, dot highlight and buttons
 * are shown. Next and Prev go through Transition, which fades the container out, swaps its
 * content, refreshes the controls and fades it back in. Skip, and Next on the last slide, call
 * Finish. Finish saves the "onboarding_seen" preference, then either replaces the main window's
 * page with a navigation stack rooted at HomePage or pops back, depending on the constructor flag.
 */
using CylaRex.Helpers;

namespace CylaRex.Views;

public partial class OnboardingPage : ContentPage
{
    /// <summary>
    /// Fixed at construction and read only by Finish, where it picks between replacing the window
    /// page and popping back.
    /// </summary>
    private readonly bool   _isFirstLaunch;
    /// <summary>
    /// Built once from SlideInfo, and the constructor reads _slides[0], so the table must hold at
    /// least one entry.
    /// </summary>
    private readonly View[] _slides;
    private readonly List<Border> _dots = [];
    /// <summary>
    /// Stays between 0 and _slides.Length - 1 because Next finishes instead of advancing on the
    /// last slide and Prev returns early at zero.
    /// </summary>
    private int  _current;
    /// <summary>
    /// Cleared in a finally block, so a fade that throws does not leave navigation locked.
    /// </summary>
    private bool _transitioning;   // guard against rapid button taps

    // ── slide descriptor (for the table-driven builder below) ──
    private record SlideData(string Emoji, string Badge, string Title, string Body);

    // ── constructor ──────────────────────────────────────────
    public OnboardingPage(bool isFirstLaunch = true)
    {
        InitializeComponent();
        _isFirstLaunch = isFirstLaunch;

        // Build slides from the descriptor table. Built in code (rather than 4 near-identical
        // XAML DataTemplates) because every slide shares the same layout — only the four text
        // fields differ, which is clearer as data.
        _slides = SlideInfo.Select(s => MakeSlide(s.Emoji, s.Badge, s.Title, s.Body)).ToArray();

        // build pagination dots
        for (int i = 0; i < _slides.Length; i++)
        {
            var dot = new Border
            {
                WidthRequest    = 10,
                HeightRequest   = 10,
                StrokeThickness = 0,
                BackgroundColor = Theme.TraceLine,
                StrokeShape     = new Microsoft.Maui.Controls.Shapes.Ellipse()
            };
            _dots.Add(dot);
            DotsRow.Children.Add(dot);
        }

        // The first slide is set directly with no fade, and UpdateUI then highlights dot 0 and
        // hides Prev.
        SlideContainer.Content = _slides[0];
        UpdateUI();
    }

    /// <summary>
    /// Stacks the emoji, an optional badge pill, the title and the word-wrapped body. It depends
    /// only on its arguments and Theme colours, so it can be static.
    /// </summary>
    private static View MakeSlide(string emoji, string badge, string title, string body)
    {
        var root = new VerticalStackLayout
        {
            Spacing             = 18,
            VerticalOptions     = LayoutOptions.Center,
            HorizontalOptions   = LayoutOptions.Fill
        };

        root.Children.Add(new Label
        {
            Text            = emoji,
            FontSize        = 72,
            HorizontalOptions = LayoutOptions.Center
        });

        // The first table entry has an empty badge, so that slide gets three children instead of
        // four.
        if (!string.IsNullOrEmpty(badge))
        {
            root.Children.Add(new Border
            {
                BackgroundColor   = Theme.Amber,
                StrokeThickness   = 0,
                StrokeShape       = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                                    { CornerRadius = 16 },
                Padding           = new Thickness(16, 6),
                HorizontalOptions = LayoutOptions.Center,
                Content = new Label
                {
                    Text       = badge,
                    TextColor  = Colors.White,
                    FontSize   = 15,
                    FontAttributes = FontAttributes.Bold
                }
            });
        }

        root.Children.Add(new Label
        {
            Text            = title,
            TextColor       = Colors.White,
            FontSize        = 26,
            FontAttributes  = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        });

        root.Children.Add(new Label
        {
            Text            = body,
            TextColor       = Theme.SilkscreenDim,
            FontSize        = 15,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode   = LineBreakMode.WordWrap
        });

        return root;
    }

    // ── navigation ───────────────────────────────────────────
    private void UpdateUI()
    {
        // With four slides and _current = 3, dot 3 turns amber and the rest use the trace colour.
        // Prev is shown, Skip is hidden and Next shows the start label.
        for (int i = 0; i < _dots.Count; i++)
            _dots[i].BackgroundColor = i == _current ? Theme.Amber : Theme.TraceLine;

        PrevBtn.IsVisible = _current > 0;
        SkipBtn.IsVisible = _current < _slides.Length - 1;
        NextBtn.Text      = _current == _slides.Length - 1 ? "هيّا نبدأ! 🚀" : "التالي ←";
    }

    private async void OnNextClicked(object sender, EventArgs e)
    {
        // Next becomes the finish action on the last slide, so the index never goes past the end.
        if (_current == _slides.Length - 1) await Finish();
        else await Transition(_current + 1);
    }

    private async void OnPrevClicked(object sender, EventArgs e)
    {
        // Prev is hidden at zero, but this check still blocks a stray click.
        if (_current == 0) return;
        await Transition(_current - 1);
    }

    /// <summary>
    /// UpdateUI hides Skip on the last slide, where Next already calls Finish.
    /// </summary>
    private async void OnSkipClicked(object sender, EventArgs e)
        => await Finish();

    private async Task Transition(int target)
    {
        // Taps during a fade are dropped, not queued, because the async void handlers would
        // otherwise run Transition at the same time.
        if (_transitioning) return;
        _transitioning = true;
        try
        {
            // CancelAnimations stops any half-finished fade from a previous tap before we start
            // a new one — otherwise two concurrent fades run and the slide ends up stuck
            // mid-fade (e.g. translucent), which reads as "the app froze".
            SlideContainer.CancelAnimations();
            await SlideContainer.FadeToAsync(0, 180);
            // The index and the content change only while the container is faded out, so the swap
            // is never visible.
            _current = target;
            SlideContainer.Content = _slides[_current];
            UpdateUI();
            await SlideContainer.FadeToAsync(1, 180);
        }
        finally { _transitioning = false; }
    }

    private async Task Finish()
    {
        // Saved before either branch runs, so the flag is stored whether the page is replaced or
        // popped.
        Preferences.Default.Set("onboarding_seen", true);

        if (_isFirstLaunch)
        {
            // Swap the main window's Page to the home screen.
            var win = Helpers.AppWindow.Main;
            if (win is not null)
            {
                // Setting the window's Page replaces this page instead of pushing on top of it, so
                // the new stack starts at HomePage.
                win.Page = new NavigationPage(new HomePage())
                {
                    BarBackgroundColor = Helpers.Theme.BoardDeep,
                    BarTextColor       = Colors.White
                };
            }
            else
            {
                // Fallback when no main window is available.
                await Navigation.PushAsync(new HomePage());
            }
        }
        else
        {
            // When opened from Settings — just pop back.
            await Navigation.PopAsync();
        }
    }

    // ── descriptor table (one entry per slide) ───────────────
    private static readonly SlideData[] SlideInfo =
    [
        new("🎉", "",          "مرحباً بـ ArdSim!",
            "التطبيق بيعلّمك تصميم الدوائر وبرمجة الروبوتات\nعبر 3 مراحل تفاعلية متصلة ببعض."),
        new("⚡", "المرحلة ①", "صمّم الدائرة الكهربائية",
            "اسحب المكونات، وصلها بالأسلاك، واكتب الكود.\nكل شيء هنا بيتنقل للمراحل التالية تلقائياً."),
        new("🔩", "المرحلة ②", "اصنع روبوتك",
            "ركّب الحساسات على الشاسيه وحدد مكانها.\nمكان الحساس بيأثر مباشرةً على أداء الروبوت!"),
        new("🏁", "المرحلة ③", "شغّل واختبر",
            "الروبوت بيتحرك في الساحة والكود اللي كتبته بيتنفذ هنا.\nحقق أهداف التحدي واكسب النجوم!"),
    ];
}
