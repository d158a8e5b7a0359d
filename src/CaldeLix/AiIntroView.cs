/*
 * Shows a sequence of intro cards one at a time, with a row of progress dots, optional glyph
 * tiles, text lines and an optional multiple-choice question. Load stores the cards and display
 * settings, rebuilds one dot per card and calls Show, which refills the reused containers for the
 * current index. The Next and Back buttons call Go, which moves the index or raises Completed once
 * the user steps past the last card. On cards with choices, Next stays disabled until a choice is
 * tapped. Tapping a choice highlights it, shows its feedback and enables Next.
 */
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.CaldeLix;

/// <summary>
/// One answer option on a quiz card. Correct selects the highlight and feedback colors and whether
/// a sound plays, and Feedback is the text shown after the option is tapped.
/// </summary>
public sealed record IntroChoice(string Glyph, string Text, bool Correct, string Feedback);

public sealed class AiIntroView : ContentView
{
    /// <summary>
    /// Stays empty until Load is called, and Show returns early while it is empty.
    /// </summary>
    private IReadOnlyList<IntroCard> _cards = Array.Empty<IntroCard>();
    private int _index;
    /// <summary>
    /// Switches every size in Show to the larger value and centers the body lines.
    /// </summary>
    private bool _big;
    /// <summary>
    /// Used as the Next label on the last card, replacing the default from Load's finishText
    /// argument.
    /// </summary>
    private string _finish = "يلا للمعمل";

    private readonly Label _code = new(), _title = new();
    private readonly HorizontalStackLayout _glyphs = new() { Spacing = 18, HorizontalOptions = LayoutOptions.Center };
    private readonly VerticalStackLayout _lines = new() { Spacing = 10 };
    private readonly VerticalStackLayout _quiz = new() { Spacing = 10 };
    private readonly Label _feedback = new();
    private readonly HorizontalStackLayout _dots = new() { Spacing = 8, HorizontalOptions = LayoutOptions.Center };
    private readonly Border _next = new(), _back = new();
    private readonly Label _nextLbl = new(), _skip = new();
    public event EventHandler? Completed;

    /// <summary>
    /// Looks up a color resource and falls back to gray when there is no running application, the
    /// key is missing or the value is not a Color.
    /// </summary>
    private static Color T(string key) =>
        (Application.Current?.Resources.TryGetValue(key, out var c) ?? false) && c is Color color
            ? color : Colors.Gray;

    /// <summary>
    /// Resets the view to the first card and rebuilds the dots so their count always matches the
    /// card list before Show colors them by index.
    /// </summary>
    public void Load(IReadOnlyList<IntroCard> cards, bool big, bool canSkip,
        string finishText = "يلا للمعمل", string skipText = "تخطّي التمهيد (للمعلم)")
    {
        _skip.Text = skipText;
        _finish = finishText;
        _cards = cards;
        _big = big;
        _index = 0;
        _skip.IsVisible = canSkip;
        _dots.Children.Clear();
        for (var i = 0; i < cards.Count; i++)
            _dots.Children.Add(new Border
            {
                WidthRequest = 10, HeightRequest = 10, StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 5 }
            });
        Show();
    }

    /// <summary>
    /// Unlike T, this has no fallback, so a null application or a missing or non-Style resource
    /// fails here.
    /// </summary>
    private static Style S(string key) => (Style)Application.Current!.Resources[key];

    public AiIntroView()
    {
        _code.Style = S("SilkLabel");
        _code.HorizontalTextAlignment = TextAlignment.Center;
        _title.Style = S("AppName");
        _title.HorizontalTextAlignment = TextAlignment.Center;
        _feedback.Style = S("BodyText");
        _feedback.HorizontalTextAlignment = TextAlignment.Center;
        _feedback.IsVisible = false;
        // Only the Next label is kept so Show can swap its text for the finish text on the last
        // card.
        _next = Button(out _nextLbl, "التالي", "\uF053", primary: true);
        _back = Button(out _, "اللي قبله", "\uF054", primary: false);
        Tap(_next, () => Go(1));
        Tap(_back, () => Go(-1));
        _skip.Style = S("BodyText");
        _skip.FontSize = 12.5;
        _skip.TextDecorations = TextDecorations.Underline;
        _skip.HorizontalOptions = LayoutOptions.Center;
        _skip.Text = "تخطّي التمهيد (للمعلم)";
        _skip.IsVisible = false;
        var skip = new TapGestureRecognizer();
        // Skipping raises Completed directly and bypasses any remaining cards and unanswered
        // questions.
        skip.Tapped += (_, _) => Completed?.Invoke(this, EventArgs.Empty);
        _skip.GestureRecognizers.Add(skip);

        var nav = new Grid { ColumnSpacing = 10 };
        nav.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        nav.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Next takes column 0 and Back takes column 1, and both columns share the width equally.
        Grid.SetColumn(_next, 0);
        Grid.SetColumn(_back, 1);
        nav.Add(_next);
        nav.Add(_back);

        var card = new Border { Style = S("Surface"), Padding = new Thickness(18, 22) };
        card.Content = new VerticalStackLayout
        {
            Spacing = 16,
            Children =
            {
                _dots,
                new VerticalStackLayout { Spacing = 2, Children = { _code, _title } },
                _glyphs,
                _lines,
                _quiz,
                _feedback,
                nav,
                _skip
            }
        };
        Content = card;
    }

    /// <summary>
    /// With 3 cards at index 2, Go(1) gives 3, which is not less than Count, so Completed fires and
    /// the index stays 2. Go(-1) at index 0 gives -1 and is ignored.
    /// </summary>
    private void Go(int delta)
    {
        var next = _index + delta;
        if (next >= _cards.Count) { Completed?.Invoke(this, EventArgs.Empty); return; }
        if (next < 0) return;
        _index = next;
        Show();
    }

    private void Show()
    {
        if (_cards.Count == 0) return;
        var c = _cards[_index];
        // This body size is shared by the text lines and by the feedback label set in the choice
        // handler.
        var body = _big ? 21d : 15.5;

        _code.Text = c.Code;
        _title.Text = c.Title;
        _title.FontSize = _big ? 26 : 20;

        // Each container is cleared and rebuilt on every Show, so nothing from the previous card
        // remains.
        _glyphs.Children.Clear();
        foreach (var g in c.Glyphs)
        {
            _glyphs.Children.Add(new Border
            {
                WidthRequest = _big ? 84 : 64, HeightRequest = _big ? 84 : 64,
                StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 18 },
                BackgroundColor = T("TealSoft"),
                Content = new Label
                {
                    Style = S("IconGlyph"), Text = g, FontSize = _big ? 40 : 30,
                    TextColor = T("Teal")
                }
            });
        }

        _lines.Children.Clear();
        foreach (var line in c.Lines)
            _lines.Add(new Label
            {
                Style = S("BodyText"), Text = line, FontSize = body, TextColor = T(""),
                HorizontalTextAlignment = _big ? TextAlignment.Center : TextAlignment.Start
            });

        _feedback.IsVisible = false;
        _quiz.Children.Clear();
        // Cards without choices enable Next at once. If Choices is present but empty, no chip is
        // built and nothing in this view enables Next, so only Back or Skip remain.
        var plain = c.Choices is null;
        if (c.Choices is { } choices)
        {
            if (c.Question is { } q)
                _quiz.Add(new Label
                {
                    Style = S("TileTitle"), Text = q, FontSize = _big ? 20 : 15
                });
            var grid = new Grid { ColumnSpacing = 10 };
            // Each choice gets its own star column, so the chips share the row width equally.
            for (var i = 0; i < choices.Count; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                var ch = choices[i];
                var chip = new Border
                {
                    Style = (Style)Application.Current!.Resources["Surface"],
                    Padding = new Thickness(8, _big ? 16 : 12),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 6, HorizontalOptions = LayoutOptions.Center,
                        Children =
                        {
                            new Label { Style = S("IconGlyph"), Text = ch.Glyph,
                                FontSize = _big ? 36 : 26, TextColor = T("") },
                            new Label { Style = S("TileTitle"), Text = ch.Text,
                                FontSize = _big ? 20 : 14.5, HorizontalTextAlignment = TextAlignment.Center }
                        }
                    }
                };
                Tap(chip, () =>
                {
                    // All chips in this card's grid are reset to the thin neutral stroke first, so
                    // only the most recent tap stays highlighted.
                    foreach (var b in grid.Children.OfType<Border>())
                    {
                        b.Stroke = T("TraceLine");
                        b.StrokeThickness = 1;
                    }
                    chip.Stroke = T(ch.Correct ? "Teal" : "Copper");
                    chip.StrokeThickness = 2.5;
                    _feedback.Text = ch.Feedback;
                    _feedback.FontSize = body;
                    _feedback.TextColor = T(ch.Correct ? "Silkscreen" : "SilkscreenDim");
                    _feedback.IsVisible = true;
                    // Any tapped choice enables Next, whether it is correct or not, and the sound
                    // plays only for the correct one.
                    if (ch.Correct) CylaRex.Services.SoundService.PlayGentle();
                    SetNextEnabled(true);
                });
                Grid.SetColumn(chip, i);
                grid.Add(chip);
            }
            _quiz.Children.Add(grid);
        }

        // Dots up to and including the current card are copper. At index 1 of 4, dots 0 and 1 are
        // copper and dots 2 and 3 are trace-line.
        for (var i = 0; i < _dots.Children.Count; i++)
            ((Border)_dots.Children[i]).BackgroundColor = T(i <= _index ? "Copper" : "TraceLine");

        _back.IsVisible = _index > 0;
        _nextLbl.Text = _index == _cards.Count - 1 ? _finish : "التالي";
        // This runs last and sets Next from the card type. For a quiz card it disables Next again
        // until a chip tap re-enables it.
        SetNextEnabled(plain);
    }

    private void SetNextEnabled(bool on)
    {
        _next.IsEnabled = on;
        // The button is also dimmed so the disabled state is visible.
        _next.Opacity = on ? 1 : 0.4;
    }

    /// <summary>
    /// Builds a pill-shaped button with a text label and a glyph. The primary style uses teal
    /// colors and a thicker stroke, and the other style uses neutral colors.
    /// </summary>
    private Border Button(out Label label, string text, string glyph, bool primary)
    {
        label = new Label
        {
            Style = S("TileTitle"), Text = text, FontSize = 15.5,
            TextColor = T(primary ? "Teal" : "Silkscreen"),
            VerticalOptions = LayoutOptions.Center
        };
        return new Border
        {
            HeightRequest = 54, StrokeThickness = primary ? 1.5 : 1,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Stroke = T(primary ? "Teal" : "TraceLine"),
            BackgroundColor = T(primary ? "TealSoft" : "BoardSurface"),
            Content = new HorizontalStackLayout
            {
                Spacing = 8, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
                Children = { label, new Label { Style = S("IconGlyph"), Text = glyph, FontSize = 13,
                    TextColor = T(primary ? "Teal" : "SilkscreenDim") } }
            }
        };
    }

    /// <summary>
    /// Adds a new recognizer on each call. Show builds fresh chips every time, so handlers do not
    /// pile up on them.
    /// </summary>
    private static void Tap(View v, Action a)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => a();
        v.GestureRecognizers.Add(tap);
    }
}
