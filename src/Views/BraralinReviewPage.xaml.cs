/*
 * Runs a chat-style lesson review for a circuit challenge, one message bubble at a time. The
 * constructor turns the challenge into a list of points and posts the intro, which sets `_step` to
 * 0. Each Next tap posts the next point with a lead-in phrase and scrolls down. Once every point
 * has been shown, the next tap posts a closing message and swaps the action area for a start
 * button and a finish button. The start button picks the guided build or the free build.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Helpers;
using CylaRex.Models;

namespace CylaRex.Views;

/// <summary>
/// وضع المراجعة مع Braralin — المدرّب بيقولك كل نقطة في الدرس (من درس المعلم
/// اللي مضيفه) نقطة نقطة برسايل في المحادثة، وبعد كده يقرّر إنك جاهز تبني
/// التحدي بنفسك. كل نقطة بتظهر بالـ «التالي» عشان الطالب يستوعبها وحده.
/// </summary>
public partial class BraralinReviewPage : ContentPage
{
    private readonly CircuitChallenge _cc;
    private readonly List<string> _points;
    /// <summary>
    /// ShowIntro sets this to 0, so from then on it counts how many points have been shown.
    /// </summary>
    private int _step = -1;   // -1 قبل أول نقطة

    public BraralinReviewPage(CircuitChallenge cc)
    {
        InitializeComponent();
        _cc = cc;
        TitleLbl.Text = "Braralin — " + cc.Title;
        // LessonPoints اللي المعلم كتبها، بالترتيب. لو فاضي بنرجع للوصف ورسالة بديلة.
        _points = ExtractPoints(cc);
        ShowIntro();
    }

    private void ShowIntro()
    {
        AddBraralinBubble($"أهلاً يا بطل! 👋 أنا Braralin.\n\nهنراجع مع بعض درس «{_cc.Title}». هوريك النقاط المهمة نقطة نقطة، وبعدها تقدر تجرّب التحدي بنفسك. جاهز؟ اضغط «التالي».");
        _step = 0;
        UpdateNextButton();
    }

    private async void OnNextClicked(object? sender, EventArgs e)
    {
        if (_step < _points.Count)
        {
            // The index is clamped to the last phrase. With 7 points, points 1–4 get their own
            // phrases and points 5–7 all get "وأخيراً:".
            var lead = LeadIns[Math.Min(_step, LeadIns.Length - 1)];
            AddBraralinBubble($"🔹 {lead}\n{_points[_step]}");
            _step++;
            UpdateNextButton();
            await ScrollToEndAsync();
        }
        else
        {
            // Reached when `_step == _points.Count`, that is, after the last point has already
            // been shown.
            ShowFinale();
            await ScrollToEndAsync();
        }
    }

    private void UpdateNextButton()
    {
        NextBtn.Text = _step < _points.Count ? "التالي  👇" : "خلّصنا المراجعة  ✅";
    }

    private void ShowFinale()
    {
        // The guided build is offered only for challenges that have guided steps and no
        // tournament.
        var guided = _cc.HasGuidedSteps && _cc.TournamentId == null;
        AddBraralinBubble(guided
            ? "كده راجعنا الدرس كله! 🎉\n\nدلوقتي أحلى جزء: هنبني التحدي مع بعض خطوة بخطوة. أنا هقولك تعمل إيه، وأتأكد من كل خطوة قبل ما ننتقل للي بعدها. يلا! 💪"
            : "كده راجعنا الدرس كله! 🎉\n\nأحسن طريقة تتأكد إنك فهمت إنك تجرّب بنفسك. اضغط «جرّب التحدي» وأنا هساعدك أصحّح أي غلطة وإنت بتبني. يلا! 💪");

        ActionStack.Children.Clear();
        var go = new Button
        {
            Text = guided ? "🚶  ابنيه معايا خطوة بخطوة" : "🧩  جرّب التحدي دلوقتي",
            HeightRequest = 48,
            CornerRadius = 14,
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb(guided ? "#4BE6EC" : "#5FE3A6"),
        };
        go.Clicked += async (_, _) =>
        {
            // Navigation is captured before the push. RemovePage then drops this review page, so
            // going back skips it.
            var nav = Navigation;
            await nav.PushAsync(guided ? new SimulationPage2(_cc, true) : new SimulationPage2(_cc));
            nav.RemovePage(this);
        };

        var later = new Button
        {
            Text = "✅  خلّصت المراجعة",
            HeightRequest = 44,
            CornerRadius = 14,
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            TextColor = Theme.SilkscreenDim,
            BackgroundColor = Theme.BoardSurface,
        };
        later.Clicked += async (_, _) => await Navigation.PopAsync();

        ActionStack.Children.Add(go);
        ActionStack.Children.Add(later);
    }

    private void AddBraralinBubble(string text)
    {
        var border = new Border
        {
            BackgroundColor = Theme.BoardSurface,
            StrokeThickness = 1,
            Stroke = Theme.TraceLine,
            Padding = new Thickness(14, 12),
            HorizontalOptions = LayoutOptions.Fill,
        };
        border.StrokeShape = new RoundRectangle { CornerRadius = 16 };
        border.Content = new Label
        {
            Text = text,
            TextColor = Theme.Silkscreen,
            FontSize = 13.5,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        // The bubble is added fully transparent and fades in over 220 ms. The fade is not awaited,
        // so the caller goes on straight away.
        border.Opacity = 0;
        ChatStack.Children.Add(border);
        border.FadeToAsync(1, 220);
    }

    private async Task ScrollToEndAsync()
    {
        // A short pause gives the layout time to include the new bubble. Scrolling to
        // double.MaxValue then reaches the bottom.
        await Task.Delay(60);
        await Scroller.ScrollToAsync(0, double.MaxValue, animated: true);
    }

    // عبارات ربط بسيطة عشان المراجعة تحس إنها رسايل محادثة مش قايمة مكرّرة.
    private static readonly string[] LeadIns = { "أول نقطة مهمة:", "خلّي بالك من دي:", "كمان نقطة:", "ومهم جداً:", "وأخيراً:" };

    private static List<string> ExtractPoints(CircuitChallenge cc)
    {
        // نقطة = سطر.
        if (cc.HasLessonPoints)
        {
            // Each line is trimmed and its leading bullet marks are stripped, so "* - resistor"
            // becomes "resistor". Lines made only of marks end up empty and are dropped.
            var pts = cc.LessonPoints.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim().TrimStart('-', '•', '*', '.', ' ').Trim())
                .Where(l => l.Length > 0)
                .ToList();
            if (pts.Count > 0)
                return pts;
        }

        // Used when there are no lesson points, or when every line was blank. The result is the
        // trimmed description, if any, followed by a fixed suggestion to try the challenge.
        var desc = new List<string>();
        if (!string.IsNullOrWhiteSpace(cc.Desc))
            desc.Add(cc.Desc.Trim());
        desc.Add("المعلم مضافش نقاط تفصيلية للدرس ده، فأحسن حاجة تجرّب التحدي بنفسك وأنا معاك.");
        return desc;
    }
}
