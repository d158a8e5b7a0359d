/*
 * Builds a question form in code: a prompt editor, then three choice cards, each holding a radio
 * button, an answer entry and a reply editor. Each card adds its controls to three parallel lists,
 * so index i in _correct, _texts and _replies always means the same choice. Saving runs checks in
 * order and shows the first failure in ErrorLbl. When all checks pass, blank replies get default
 * text, the trimmed data goes to DialogueCatalog.Instance.AddCustomAsync, and the page pops
 * itself.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>
/// Editor for an author-added dialogue question.
/// </summary>
public partial class DialogueEditorPage : ContentPage
{
    /// <summary>
    /// Sets both the number of cards Build creates and the number of choices the save loop reads,
    /// so each list ends up with exactly this many entries.
    /// </summary>
    private const int ChoiceCount = 3;
    /// <summary>
    /// Fallback replies for choices left blank, picked with i % Length so any ChoiceCount still
    /// finds one; for example, a fifth choice (i=4) would get entry 4 % 3 = 1.
    /// </summary>
    private static readonly string[] DefaultMisses =
    {
        "مش ده السبب. فكّر تاني في اللي الكود بيعمله بالظبط.",
        "قريب، بس مش ده. جرّب تفكر في حتة تانية.",
        "لأ، دي مش المشكلة هنا. بص على السبب الأساسي."
    };

    private readonly string _ruleId;
    private readonly List<Entry> _texts = new();
    private readonly List<Editor> _replies = new();
    private readonly List<RadioButton> _correct = new();
    /// <summary>
    /// Assigned in Build, which the constructor calls, so it is set before any handler can run.
    /// </summary>
    private Editor _prompt = null!;

    public DialogueEditorPage(string ruleId, string ruleTitleAr)
    {
        // Must run first, because RuleLbl and ContentStack come from the XAML and are used right
        // after.
        InitializeComponent();
        _ruleId = ruleId;
        RuleLbl.Text = ruleTitleAr;
        Build();
    }

    private void Build()
    {
        _prompt = new Editor
        {
            Placeholder = "اكتب السؤال… مثلاً: ليه الكود ده مش هيشتغل؟",
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 72,
            FontFamily = "Tajawal",
            FontSize = 14,
            TextColor = Colors.White,
            BackgroundColor = Colors.Transparent
        };
        // The hint only tells authors a {pin} token is accepted; this page stores the prompt as
        // typed, without replacing anything.
        ContentStack.Children.Add(Section("السؤال", _prompt,
            "تقدر تكتب {pin} وهتتبدل باسم الدبوس اللي غلط فيه الطالب."));

        for (int i = 0; i < ChoiceCount; i++)
            ContentStack.Children.Add(ChoiceCard(i));
    }

    /// <summary>One labelled field, in the app's own card style.</summary>
    private Border Section(string title, View field, string? hint = null)
    {
        var body = new VerticalStackLayout { Spacing = 6 };
        body.Children.Add(new Label { Text = title, Style = AppStyle("TileTitle"), FontSize = 14 });
        body.Children.Add(field);
        if (hint != null)
            body.Children.Add(new Label
            {
                Text = hint,
                Style = AppStyle("BodyText"),
                FontSize = 11,
                TextColor = Res<Color>("SilkscreenFaint")
            });

        return new Border
        {
            Style = AppStyle("Surface"),
            Padding = new Thickness(14, 12),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = body
        };
    }

    private Border ChoiceCard(int index)
    {
        var body = new VerticalStackLayout { Spacing = 7 };

        // The shared GroupName lets only one card be checked at a time. The first card starts
        // checked, so a correct index normally exists.
        var correct = new RadioButton
        {
            Content = $"الإجابة {index + 1}  —  دي الصح",
            GroupName = "correct",
            IsChecked = index == 0,
            FontFamily = "Tajawal",
            FontSize = 13,
            TextColor = Res<Color>("Led")
        };
        _correct.Add(correct);
        body.Children.Add(correct);

        var t = new Entry
        {
            Placeholder = "نص الإجابة",
            FontFamily = "Tajawal",
            FontSize = 14,
            TextColor = Colors.White,
            BackgroundColor = Colors.Transparent
        };
        _texts.Add(t);
        body.Children.Add(t);

        var r = new Editor
        {
            Placeholder = "رد Braralin على الإجابة دي",
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 56,
            FontFamily = "Tajawal",
            FontSize = 13,
            TextColor = Res<Color>("SilkscreenDim"),
            BackgroundColor = Colors.Transparent
        };
        _replies.Add(r);
        body.Children.Add(r);

        return new Border
        {
            Style = AppStyle("Surface"),
            Padding = new Thickness(14, 12),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = body
        };
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        // Returns -1 when no radio is checked, which the third check below turns into an error
        // message.
        int correctIndex = _correct.FindIndex(r => r.IsChecked);

        // The checks return on the first failure, so only one message shows at a time, in this
        // order: prompt, answer texts, chosen correct answer, its reply.
        if (string.IsNullOrWhiteSpace(_prompt.Text))
        {
            Fail("اكتب السؤال الأول.");
            return;
        }
        if (_texts.Any(t => string.IsNullOrWhiteSpace(t.Text)))
        {
            Fail("لازم تكتب نص الإجابات التلاتة.");
            return;
        }
        if (correctIndex < 0)
        {
            Fail("حدّد أنهي إجابة هي الصح.");
            return;
        }
        if (string.IsNullOrWhiteSpace(_replies[correctIndex].Text))
        {
            // The one the student reads: if this one is blank the whole point of the
            // feature ("misses explained") is lost on exactly the question that counts.
            Fail("رد Braralin على الإجابة الصح مطلوب — هو اللي بيشرح للطالب.");
            return;
        }

        ErrorLbl.IsVisible = false;
        // Stops a second tap from adding the same question twice while the save is awaited;
        // nothing on this page enables the button again.
        SaveBtn.IsEnabled  = false;

        var choices = new List<(string, string)>();
        for (int i = 0; i < ChoiceCount; i++)
        {
            var reply = _replies[i].Text;
            if (string.IsNullOrWhiteSpace(reply))
                reply = DefaultMisses[i % DefaultMisses.Length];   // no orphan choices
            // Answer text cannot be null here because the earlier check rejected blank or null
            // entries.
            choices.Add((_texts[i].Text.Trim(), reply.Trim()));
        }

        await DialogueCatalog.Instance.AddCustomAsync(_ruleId, _prompt.Text.Trim(), choices, correctIndex);

        // Pops only if this page is still on the stack, so it does not pop some other page if this
        // one was already removed during the await.
        if (Navigation.NavigationStack.Contains(this))
            await Navigation.PopAsync();
    }

    private void Fail(string message)
    {
        ErrorLbl.Text = message;
        ErrorLbl.IsVisible = true;
    }

    /// <summary>
    /// If the key is missing or is not a Style, this returns a new empty style aimed at Label
    /// instead of null.
    /// </summary>
    private static Style AppStyle(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var o) == true && o is Style s
            ? s
            : new Style(typeof(Label));

    /// <summary>
    /// If the key is missing or has the wrong type, this returns default, which is null for
    /// reference types such as Color.
    /// </summary>
    private static T? Res<T>(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var o) == true && o is T v ? v : default;
}
