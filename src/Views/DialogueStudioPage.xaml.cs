/*
 * Shows a screen where the dialogue questions in the shared DialogueCatalog can be listed, muted
 * and extended, grouped into one card per rule. Each card comes from the catalog's rule summary
 * and holds one row per question, and each row has an enable switch, a preview button and, for
 * custom questions only, a delete button. The catalog must be loaded before anything is drawn, and
 * every change (toggle, delete, reset) is written to the catalog first. After that, the whole page
 * is rebuilt from the catalog rather than patched in place.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>the scholar's dialogue — which questions Braralin asks each error, and the bench's own." The class is the lesson on screen: read it, mute what the class never needs, or add the teacher's own.</summary>
public partial class DialogueStudioPage : ContentPage
{
    /// <summary>
    /// The single shared catalog instance; every read and write on this page goes through it, so
    /// the page keeps no question state of its own.
    /// </summary>
    private readonly DialogueCatalog _catalog = DialogueCatalog.Instance;

    public DialogueStudioPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every appearance, not just the first, so returning from the editor or preview page
    /// redraws the list with any question added there; loading is awaited first because Rebuild
    /// reads the catalog synchronously.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _catalog.EnsureLoadedAsync();
        Rebuild();
    }

    /// <summary>
    /// Throws away all cards and recreates them, which keeps each card's enabled/total counter and
    /// row list in step with the catalog after any change.
    /// </summary>
    private void Rebuild()
    {
        ContentStack.Children.Clear();
        // One card per tuple from RuleSummary, in the order the catalog yields them; the footnote
        // label is appended after the last card.
        foreach (var (ruleId, titleAr, skillId, enabled, total) in _catalog.RuleSummary())
            ContentStack.Children.Add(RuleCard(ruleId, titleAr, skillId, enabled, total));

        ContentStack.Children.Add(new Label
        {
            Text = "الأسئلة المقفولة مش بتتشال — Braralin بيرجع يشرح الغلط عادي من غير سؤال.",
            Style = AppStyle("BodyText"),
            FontSize = 12,
            TextColor = Res<Color>("SilkscreenFaint"),
            Margin = new Thickness(4, 8, 4, 0),
        });
    }

    private Border RuleCard(string ruleId, string titleAr, string skillId, int enabled, int total)
    {
        var outer = new VerticalStackLayout { Spacing = 8 };

        // the rule's reason, and how much of the bank is speaking
        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new(GridLength.Star), new(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        var titles = new VerticalStackLayout { Spacing = 2 };
        titles.Children.Add(new Label { Text = titleAr, Style = AppStyle("TileTitle"), FontSize = 15 });
        titles.Children.Add(new Label
        {
            Text = "مهارة: " + SkillMap.NameOf(skillId),
            Style = AppStyle("BodyText"),
            FontSize = 11,
            TextColor = Res<Color>("SilkscreenDim"),
        });
        head.Add(titles);
        // Placed in column 1 of the header grid; for example enabled 0 of total 3 shows "0/3" in
        // the faint color, while 2 of 3 shows "2/3" in teal.
        head.Add(new Label
        {
            Text = $"{enabled}/{total}",
            Style = AppStyle("MonoData"),
            FontSize = 13,
            TextColor = enabled == 0 ? Res<Color>("SilkscreenFaint") : Res<Color>("Teal"),
            VerticalOptions = LayoutOptions.Center,
        }, 1, 0);
        outer.Children.Add(head);

        outer.Children.Add(new BoxView { HeightRequest = 1, BackgroundColor = Res<Color>("TraceLine") });

        // Each question the catalog returns for the rule gets a row, followed by the add button
        // for that rule.
        foreach (var q in _catalog.AllForRule(ruleId))
            outer.Children.Add(QuestionRow(q));

        outer.Children.Add(AddButton(ruleId, titleAr));

        return new Border
        {
            Style = AppStyle("Surface"),
            Padding = new Thickness(14, 12),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = outer,
        };
    }

    private View QuestionRow(DialogueQuestion q)
    {
        // Both flags are read once when the row is built; later changes show up only through a
        // rebuild.
        var enabled = _catalog.IsEnabled(q.Id);
        var custom = _catalog.IsCustom(q.Id);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto),
            },
            ColumnSpacing = 6,
            Padding = new Thickness(0, 4),
        };

        var toggle = new Switch
        {
            IsToggled = enabled,
            OnColor = Res<Color>("Teal"),
            VerticalOptions = LayoutOptions.Center,
        };
        // The prompt is rendered with the same "D7" argument that the preview page is given, so
        // the row text and the preview match.
        var text = new Label
        {
            Text = ErrorDialogueBank.Render(q.PromptAr, "D7"),
            Style = AppStyle("BodyText"),
            FontSize = 13,
            LineHeight = 1.35,
            Opacity = enabled ? 1 : 0.45,
            VerticalOptions = LayoutOptions.Center,
        };
        // Opacity is set before the await so the label dims or brightens at once; the rebuild
        // afterwards replaces this row, including the switch that fired.
        toggle.Toggled += async (_, e) =>
        {
            text.Opacity = e.Value ? 1 : 0.45;
            await _catalog.SetEnabledAsync(q.Id, e.Value);
            // the card shows enabled/total, so it is redrawn
            Rebuild();
        };

        var firePreview = new Button
        {
            Text = "جرّب",
            FontSize = 12,
            HeightRequest = 34,
            MinimumWidthRequest = 54,
            Padding = new Thickness(10, 0),
            CornerRadius = 8,
            BackgroundColor = Res<Color>("TealSoft"),
            TextColor = Res<Color>("Teal"),
            VerticalOptions = LayoutOptions.Center,
        };
        // Opens a preview for this one question; nothing in the catalog changes, so no rebuild
        // follows here.
        firePreview.Clicked += async (_, _) => await Navigation.PushAsync(new DialoguePreviewPage(q, "D7", true));

        grid.Add(toggle);
        grid.Add(text, 1, 0);
        grid.Add(firePreview, 2, 0);

        // Only custom questions get a delete button; built-in questions can be muted with the
        // switch but never removed.
        if (custom)
        {
            var deleteBtn = new Button
            {
                Text = "🗑",
                FontSize = 13,
                HeightRequest = 34,
                WidthRequest = 38,
                Padding = new Thickness(0),
                CornerRadius = 8,
                BackgroundColor = Colors.Transparent,
                TextColor = Res<Color>("SilkscreenDim"),
                VerticalOptions = LayoutOptions.Center,
            };
            deleteBtn.Clicked += async (_, _) => await ConfirmDeleteAsync(q);
            grid.Add(deleteBtn, 3, 0);
        }

        return grid;
    }

    private Button AddButton(string ruleId, string titleAr)
    {
        var btn = new Button
        {
            Text = "+  سؤال من عندك",
            FontSize = 13,
            HeightRequest = 40,
            CornerRadius = 10,
            BackgroundColor = Colors.Transparent,
            BorderColor = Res<Color>("TraceLine"),
            BorderWidth = 1,
            TextColor = Res<Color>("Teal"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        btn.Clicked += async (_, _) => await Navigation.PushAsync(new DialogueEditorPage(ruleId, titleAr));
        return btn;
    }

    private async Task ConfirmDeleteAsync(DialogueQuestion q)
    {
        if (!await DisplayAlertAsync("حذف السؤال", "هيتشال خالص. السؤال ده إنت اللي كتبته، فمش هيرجع تاني.", "احذف", "إلغاء"))
            return;
        await _catalog.RemoveCustomAsync(q.Id);
        // The rebuild is skipped if the page has left the navigation stack during the awaits;
        // OnAppearing redraws it when it comes back anyway.
        if (Navigation.NavigationStack.Contains(this)) Rebuild();
    }

    /// <summary>
    /// Asks for confirmation, then resets the catalog and redraws under the same navigation-stack
    /// check as deletion.
    /// </summary>
    private async void OnResetClicked(object sender, EventArgs e)
    {
        if (!await DisplayAlertAsync("رجوع للأصل", "كل الأسئلة المقفولة هترجع تشتغل، وكل الأسئلة اللي كتبتها هتتشال. تمام؟", "رجّع", "إلغاء"))
            return;
        await _catalog.ResetAsync();
        if (Navigation.NavigationStack.Contains(this)) Rebuild();
    }

    // resource + type-safe lookups — a missing key never throws, the key just goes quiet.
    private static Style AppStyle(string key)
    {
        // Falls back to a new empty Label style when there is no current application, the key is
        // absent, or the resource is not a Style.
        return Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Style s ? s : new Style(typeof(Label));
    }

    private static T? Res<T>(string key)
    {
        // Returns default(T) on the same three misses, which is null for a reference type such as
        // Color.
        return Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var v) == true && v is T t ? t : default;
    }
}
