/*
 * Builds a collapsible card that draws a vertical chain of flow steps as bordered boxes, where
 * question steps get a dashed outline and a pair of answer chips beneath them. The constructor
 * lays out the header, hint and step boxes once. While building each step it records the step's
 * border and chips in _ui by step Id, and the step's resting background in _bg. Light later
 * restyles those recorded borders to highlight the given Ids and, for question steps, the chosen
 * branch. A compact Mini view of numbered dots and a status line is built on first access, and
 * Light updates it only after that point.
 */
using Microsoft.Maui.Graphics;

namespace CylaRex.CaldeLix;

/// <summary>
/// الفلوتشارت كرت بيتطوي، والرسم بيعكس الخطوات اللي بتتبعت له في Light.
/// </summary>
public sealed class AiFlowView : ContentView
{
    /// <summary>
    /// Keyed by FlowStep.Id, so a later step with the same Id overwrites the earlier entry and only
    /// the last such box can be lit. Yes and No stay null for non-question steps, which is how
    /// Light tells question steps apart.
    /// </summary>
    private readonly Dictionary<string, (Border Step, Border Yes, Border No)> _ui = [];
    /// <summary>
    /// Holds each step border's original background, which Light restores when a step is no longer
    /// lit, because lighting replaces the background.
    /// </summary>
    private readonly Dictionary<Border, Color> _bg = [];
    private readonly VerticalStackLayout _body = new VerticalStackLayout { Spacing = 0 };
    private readonly Label _chevron = new Label();
    private readonly Label _hint = new Label();
    /// <summary>
    /// Kept in the same order as the input, because the Mini dot at index i stands for _steps[i]
    /// and UpdateMini indexes _miniDots with the same i.
    /// </summary>
    private readonly List<FlowStep> _steps = [];
    private readonly List<Border> _miniDots = [];
    private readonly Label _miniText = new Label();
    /// <summary>
    /// Stays null until Mini is first read, and UpdateMini does nothing while it is null.
    /// </summary>
    private Border? _mini;

    /// <summary>
    /// Falls back to gray when there is no application, the key is missing or the value is not a
    /// Color, so a missing theme color never throws.
    /// </summary>
    private static Color T(string key) => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.Gray;
    /// <summary>
    /// Unlike T, this throws when the style key is absent or Application.Current is null.
    /// </summary>
    private static Style S(string key) => (Style)Application.Current!.Resources[key]!;

    public AiFlowView(string title, IReadOnlyList<FlowStep> steps, string? hint = null, bool open = true)
    {
        var header = new Label { Text = title, Style = S("SectionTitle"), VerticalOptions = LayoutOptions.Center };
        var kicker = new Label { Text = "FLOWCHART", Style = S("SilkLabel") };
        _chevron.Style = S("IconGlyph"); _chevron.FontSize = 16; _chevron.TextColor = T("SilkscreenDim"); _chevron.VerticalOptions = LayoutOptions.Center;

        // الرأس: شارة + عنوان + السهم اللي بيطوي
        var head = new Grid { ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        head.Add(new Border
        {
            WidthRequest = 40, HeightRequest = 40, StrokeThickness = 0, BackgroundColor = T("TealSoft"), VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = new Label { Style = S("IconGlyph"), Text = "\uF542", FontSize = 17, TextColor = T("Teal") }
        }, 0, 0);
        head.Add(new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center, Children = { header, kicker } }, 1, 0);
        head.Add(_chevron, 2, 0);
        // Tapping anywhere on the header flips the state, using the body's current visibility as
        // the open flag.
        head.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SetOpen(!_body.IsVisible)) });

        _hint.Style = S("BodyText"); _hint.FontSize = 12.5; _hint.Text = hint ?? "المربع المنوّر = الخطوة اللي بتحصل دلوقتي.";

        _steps.AddRange(steps);
        // A connector glyph goes before every step except the first, so 3 steps give step, arrow,
        // step, arrow, step.
        for (var i = 0; i < steps.Count; i++)
        {
            if (i > 0) _body.Children.Add(new Label { Style = S("IconGlyph"), Text = "\uF063", FontSize = 14, TextColor = T("TraceLine"), HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 4) });
            _body.Children.Add(BuildStep(steps[i]));
        }

        var card = new Border
        {
            Style = S("Surface"),
            Content = new VerticalStackLayout { Spacing = 10, Children = { head, _hint, _body } }
        };
        Content = card;
        // Runs after the card is assembled so that the initial visibility and the chevron glyph
        // match the open argument.
        SetOpen(open);
    }

    private void SetOpen(bool open)
    {
        // Only the hint and body hide, so the header stays visible and can be tapped to reopen the
        // card.
        _body.IsVisible = _hint.IsVisible = open;
        _chevron.Text = open ? "\uF077" : "\uF078";
    }

    private View BuildStep(FlowStep s)
    {
        // Start and End steps get the raised background and corner radius 22, while question steps
        // get 4 and all others get 10.
        var term = s.Kind is FlowKind.Start or FlowKind.End;
        var txt = new Label { Text = s.Text, Style = S(s.Kind == FlowKind.Ask ? "TileTitle" : "BodyText"), FontSize = 14.5, TextColor = T("SilkscreenWhite"), HorizontalTextAlignment = TextAlignment.Center };

        var inner = new VerticalStackLayout { Spacing = 2, HorizontalOptions = LayoutOptions.Center };
        if (s.Kind == FlowKind.Ask)
        {
            inner.Add(new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Center, Children =
            {
                new Label { Style = S("IconGlyph"), Text = "\uF128", FontSize = 13, TextColor = T("Amber"), VerticalOptions = LayoutOptions.Center },
                txt
            } });
        }
        else inner.Add(txt);

        // The formula line is forced left to right with a monospaced font, whatever the
        // surrounding flow direction.
        if (s.Formula != null)
            inner.Add(new Label { Text = s.Formula, FontFamily = "Mono", FontSize = 13.5, TextColor = T("SilkscreenDim"), FlowDirection = FlowDirection.LeftToRight, HorizontalTextAlignment = TextAlignment.Center });

        var step = new Border
        {
            Padding = new Thickness(14, 10),
            BackgroundColor = T(term ? "BoardRaised" : "BoardSurface"),
            Stroke = T(s.Kind == FlowKind.Ask ? "Amber" : "TraceLine"), StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = term ? 22 : s.Kind == FlowKind.Ask ? 4 : 10 },
            Content = inner
        };
        if (s.Kind == FlowKind.Ask) step.StrokeDashArray = [4, 3];

        Border? chipY = null, chipN = null;
        View node = step;
        if (s.Kind == FlowKind.Ask)
        {
            // A missing Yes or No text becomes an empty string, so the chip still shows its label.
            chipY = Chip("أيوه", s.Yes ?? "", "Led");
            chipN = Chip("لأ", s.No ?? "", "Copper");
            var row = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 6, 0, 0), ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) } };
            row.Add(chipY, 0, 0); row.Add(chipN, 1, 0);
            node = new VerticalStackLayout { Spacing = 0, Children = { step, row } };
        }
        // Stores the inner step border rather than node, so Light can restyle the box even when it
        // is wrapped together with the chip row.
        _ui[s.Id] = (step, chipY, chipN);
        _bg[step] = step.BackgroundColor;
        return node;
    }

    private static Border Chip(string head, string text, string color) => new()
    {
        Padding = new Thickness(10, 6), BackgroundColor = T("BoardSurface"),
        Stroke = T("TraceLine"), StrokeThickness = 1,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
        Content = new Label
        {
            FormattedText = new FormattedString { Spans =
            {
                new Span { Text = head + ": ", FontFamily = "TajawalBold", FontSize = 13, TextColor = T(color) },
                new Span { Text = text, FontFamily = "Tajawal", FontSize = 13, TextColor = T("SilkscreenWhite") }
            } },
            HorizontalTextAlignment = TextAlignment.Center
        }
    };

    /// <summary>
    /// نسخة مصغّرة: سطر نقط مترقّمة بيتنوّر عليه الخطوات + سطر نص بيوصف الخطوة الحالية.
    /// </summary>
    public View Mini
    {
        get
        {
            // Built once, and every later read returns the same instance.
            if (_mini != null) return _mini;

            var row = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Center };
            // Creates one dot per step, numbered from 1, from the steps captured at construction.
            for (var i = 0; i < _steps.Count; i++)
            {
                var dot = new Border
                {
                    WidthRequest = 24, HeightRequest = 24, StrokeThickness = 1, Stroke = T("TraceLine"), BackgroundColor = T("BoardSurface"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                    Content = new Label { Text = (i + 1).ToString(), FontFamily = "Mono", FontSize = 11, TextColor = T("SilkscreenWhite"), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }
                };
                _miniDots.Add(dot);
                row.Add(dot);
            }

            _miniText.Style = S("BodyText"); _miniText.FontSize = 13.5; _miniText.TextColor = T("SilkscreenWhite"); _miniText.HorizontalTextAlignment = TextAlignment.Center;
            _miniText.Text = "الخطوات هتنوّر هنا وهو شغّال.";

            _mini = new Border
            {
                BackgroundColor = T("BoardRaised"), Stroke = T("TraceLine"), StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Padding = new Thickness(10, 8), Margin = new Thickness(6, 0),
                Content = new VerticalStackLayout { Spacing = 6, Children = { row, _miniText } }
            };
            return _mini;
        }
    }

    /// <summary>نوّر الخطوات اللي اتبعتت، و(لو على خطوة سؤال) أنهي فرع هو دلوقتي.</summary>
    public void Light(params (string Node, bool? YesOrNo)[] lit)
    {
        // A later entry for the same Id overwrites an earlier one, so ("a", true), ("a", false)
        // leaves "a" on the No branch.
        var litBranch = new Dictionary<string, bool?>();
        foreach (var (node, yn) in lit) litBranch[node] = yn;
        UpdateMini(lit);
        // Every recorded step is restyled on each call, so steps missing from lit revert to their
        // resting look and a call with no arguments clears all highlights.
        foreach (var (id, (step, chipY, chipN)) in _ui)
        {
            var on = litBranch.TryGetValue(id, out var yn);
            // Only question steps have chips.
            var isAsk = chipY != null;
            step.Stroke = T(on ? "Teal" : isAsk ? "Amber" : "TraceLine");
            step.StrokeThickness = on ? 2.5 : 1;
            step.BackgroundColor = on ? T("TealSoft") : _bg[step];
            if (chipY != null && chipN != null)
            {
                // A chip is marked only when its step is lit with the matching answer, so a null
                // answer lights the step but neither chip.
                Mark(chipY, on && yn == true, "Led");
                Mark(chipN, on && yn == false, "Copper");
            }
        }
    }

    private void UpdateMini((string Node, bool? YesOrNo)[] lit)
    {
        if (_mini == null) return;
        // The dots reflect only whether an Id appears in lit; the branch value is ignored here.
        var done = lit.Select(l => l.Node).ToHashSet();
        for (var i = 0; i < _steps.Count; i++)
        {
            var on = done.Contains(_steps[i].Id);
            _miniDots[i].Stroke = T(on ? "Teal" : "TraceLine");
            _miniDots[i].BackgroundColor = T(on ? "TealSoft" : "BoardSurface");
            ((Label)_miniDots[i].Content).TextColor = T(on ? "Teal" : "SilkscreenDim");
        }
        // An empty call keeps the previous status text.
        if (lit.Length == 0) return;
        // The status line describes the last entry passed in, not the last step in flow order. For
        // example, Light(("s", null), ("q", true)) shows q's text followed by the yes marker and
        // q's Yes text.
        var (id, yn) = lit[^1];
        // Takes the first step with that Id, and an unknown Id leaves the text unchanged.
        var s = _steps.FirstOrDefault(x => x.Id == id);
        if (s == null) return;
        var text = s.Text;
        if (s.Kind == FlowKind.Ask && yn != null) text += yn.Value ? "  ← أيوه: " + s.Yes : "  ← لأ: " + s.No;
        _miniText.Text = text;
    }

    /// <summary>
    /// Also resets chips that are off, which clears a branch marked by an earlier call.
    /// </summary>
    private static void Mark(Border chip, bool on, string color)
    {
        chip.Stroke = T(on ? color : "TraceLine");
        chip.StrokeThickness = on ? 2.5 : 1;
    }
}
