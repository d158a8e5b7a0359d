/*
 * Shows one dialogue question as a chat: a prompt bubble followed by a tappable row for each
 * choice, with all text passed through ErrorDialogueBank.Render using the optional pin. The first
 * tap locks every row and colours them. It then appends the reply bubble and a close button.
 * Outside teacher mode it also reports the result to SkillMasteryService, then scrolls to the end.
 * Answered and WasCorrect are set at that first tap, so the page that pushed this one can read
 * them after it is popped.
 */
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>واجهة المعاينة. الطالب يجاوب، يسمع الرد، وتدخل في تقديره
/// المخفي. المعلم يجرّب بدون ما يلوّث بيانات أي حد.</summary>
public partial class DialoguePreviewPage : ContentPage
{
    private readonly DialogueQuestion _q;
    private readonly string? _pin;
    private readonly bool _teacherMode;

    /// <summary>لما يرجع، الصفحة اللي قفلته تعرف هل عدّى ولا لأ.</summary>
    public bool Answered { get; private set; }
    public bool WasCorrect { get; private set; }
    public string QuestionId => _q.Id;

    /// <summary>
    /// Each row is kept with its label and choice so that OnPicked can restyle every option after a
    /// pick. ChoiceRow is the only method that adds to this list.
    /// </summary>
    private readonly List<(Border row, Label label, DialogueChoice choice)>
        _rows = new();

    public DialoguePreviewPage(DialogueQuestion q, string? pin = null,
                               bool teacherMode = false)
    {
        InitializeComponent();
        _q = q;
        _pin = pin;
        _teacherMode = teacherMode;
        // Only teacher mode replaces the subtitle; otherwise the XAML text stays.
        if (teacherMode) SubtitleLbl.Text =
            "معاينة المعلم — مش هتتسجّل على أي طالب";
        BuildAsk();
    }

    // ===== الشات =====

    private void BuildAsk()
    {
        // The prompt bubble comes first, then one row per choice in the order of _q.Choices.
        ContentStack.Children.Add(Bubble(ErrorDialogueBank.Render(
            _q.PromptAr, _pin)));
        foreach (var c in _q.Choices)
            ContentStack.Children.Add(ChoiceRow(c));
    }

    private Border Bubble(string text)
    {
        var stack = new VerticalStackLayout { Spacing = 5 };
        // اسم المتكلّم.
        stack.Children.Add(new Label
        {
            Text = "Braralin",
            Style = AppStyle("SilkLabel"),
            FontSize = 11
        });
        stack.Children.Add(new Label
        {
            Text = text,
            Style = AppStyle("BodyText"),
            FontSize = 15,
            LineHeight = 1.5
        });
        return new Border
        {
            Style = AppStyle("Surface"),
            Padding = new Thickness(14, 12),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            { CornerRadius = 12 },
            Content = stack
        };
    }

    private Border ChoiceRow(DialogueChoice c)
    {
        var label = new Label
        {
            Text = ErrorDialogueBank.Render(c.TextAr, _pin),
            Style = AppStyle("BodyText"),
            FontSize = 14,
            LineHeight = 1.4
        };
        var row = new Border
        {
            Style = AppStyle("Surface"),
            Padding = new Thickness(14, 12),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            { CornerRadius = 10 },
            Content = label,
            // أقل من ده مش بيطبس كويس خالص على تليفون.
            MinimumHeightRequest = 44
        };
        var tap = new TapGestureRecognizer();
        // The lambda captures this row's choice, so each row reports its own option to OnPicked.
        tap.Tapped += (_, _) => OnPicked(c);
        row.GestureRecognizers.Add(tap);
        AddPressStates(row);
        _rows.Add((row, label, c));
        return row;
    }

    private async void OnPicked(DialogueChoice picked)
    {
        // Only the first pick counts. A second tap that lands before the recognizers are cleared
        // returns here, so mastery is recorded at most once.
        if (Answered) return;
        Answered = true;
        WasCorrect = picked.IsCorrect;

        // قفل كل الاختيارات وتلوين اللي يستاهله — الغلط بيبان بإعتام.
        foreach (var (row, label, c) in _rows)
        {
            row.GestureRecognizers.Clear();
            // There are four cases. A picked correct row gets the full Led highlight, and a picked
            // wrong row dims to 0.55. An unpicked correct row gets a Led outline and text, which
            // reveals the answer. Every other row fades to 0.4.
            if (c == picked && c.IsCorrect)
            {
                row.BackgroundColor = Res<Color>("LedSoft");
                row.Stroke = Res<Color>("Led");
                label.TextColor = Res<Color>("Led");
            }
            else if (c == picked)
            {
                row.Opacity = 0.55;
                label.TextColor = Res<Color>("SilkscreenDim");
            }
            else if (c.IsCorrect)
            {
                row.Stroke = Res<Color>("Led");
                label.TextColor = Res<Color>("Led");
            }
            else
            {
                row.Opacity = 0.4;
            }
        }

        // The reply shown is always the picked choice's ReplyAr, whether or not it is correct.
        ContentStack.Children.Add(Bubble(
            ErrorDialogueBank.Render(picked.ReplyAr, _pin)));
        ContentStack.Children.Add(CloseButton());

        // المعلم بيجرّب شكل الحوار مش بيقيّم، فإجابته مش بتتسجّل.
        if (!_teacherMode)
            await SkillMasteryService.Instance
                .ObserveDialogueAnswerAsync(_q.SkillId, picked.IsCorrect);

        // Scrolling happens after the reply and button are added, so they come into view.
        await ScrollToEndAsync();
    }

    private Button CloseButton()
    {
        var btn = new Button
        {
            // النص بيختلف حسب هل الإجابة اتسجّلت ولا لأ.
            Text = _teacherMode ? "تمام، رجّعني" : "فهمت — أجرّب تاني",
            HeightRequest = 46,
            CornerRadius = 12,
            FontFamily = "TajawalBold",
            FontSize = 15,
            TextColor = Colors.White,
            BackgroundColor = Res<Color>("Teal"),
            Margin = new Thickness(0, 6, 0, 0)
        };
        btn.Clicked += async (_, _) =>
        {
            // This check avoids popping when this page is no longer on the stack, for example
            // after a repeated click has already popped it.
            if (Navigation.NavigationStack.Contains(this))
                await Navigation.PopAsync();
        };
        return btn;
    }

    private async Task ScrollToEndAsync()
    {
        try
        {
            // The short delay lets layout grow ContentSize to include the new children before
            // scrolling. Any exception is swallowed.
            await Task.Delay(60);
            await Scroller.ScrollToAsync(0, Scroller.ContentSize.Height,
                                         animated: true);
        }
        catch { /* مفيش حركة كفاية لسه — مش مشكلة */ }
    }

    // ----- أدوات -----

    // حالات الـ hover والضغط للعنصر القابل للضغط.
    private static void AddPressStates(VisualElement v)
    {
        // The group name and state names match the MAUI visual state names, so the manager
        // switches to them on hover and press. Hover fades to 0.85 and press shrinks to 0.98.
        var group = new VisualStateGroup { Name = "CommonStates" };
        group.States.Add(new VisualState { Name = "Normal" });
        group.States.Add(new VisualState
        {
            Name = "PointerOver",
            Setters = { new Setter { Property = VisualElement.OpacityProperty,
                                     Value = 0.85 } }
        });
        group.States.Add(new VisualState
        {
            Name = "Pressed",
            Setters = { new Setter { Property = VisualElement.ScaleProperty,
                                     Value = 0.98 } }
        });
        VisualStateManager.SetVisualStateGroups(v,
            new VisualStateGroupList { group });
    }

    /// <summary>
    /// If there is no current Application, or the key is missing or not a Style, this returns a new
    /// empty Style targeting Label.
    /// </summary>
    private static Style AppStyle(string key)
        => Application.Current?.Resources.TryGetValue(key, out var o) == true
           && o is Style s ? s : new Style(typeof(Label));

    /// <summary>
    /// If there is no current Application, or the key is missing or of another type, this returns
    /// default (null for Color).
    /// </summary>
    private static T? Res<T>(string key)
        => Application.Current?.Resources.TryGetValue(key, out var o) == true
           && o is T t ? t : default;
}
