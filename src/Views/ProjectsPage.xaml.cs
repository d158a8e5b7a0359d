/*
 * Lists saved projects as cards and reloads them from ProjectService each time the page appears.
 * RefreshAsync fills _projects and calls RebuildList, which replaces every card except EmptyState,
 * then sets the status label with Arabic count wording. Each card's buttons call the open, rename
 * or delete handlers for that one project. Delete reloads the whole list, while rename only
 * updates the card's name label. A project with a non-null ChallengeId opens RobotSimulationPage;
 * any other opens SimulationPage2.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class ProjectsPage : ContentPage
{
    /// <summary>
    /// Holds the most recently loaded list, which RefreshAsync replaces as a whole; it is empty
    /// until the page first appears.
    /// </summary>
    List<Project> _projects = new();

    public ProjectsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every appearance, including returning from a pushed simulation page, so projects
    /// saved there show up without a manual refresh.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await RefreshAsync();
    }

    async Task RefreshAsync()
    {
        // Set before the await so the loading text stays visible while the load is pending.
        StatusLabel.Text = "جارٍ التحميل...";
        _projects = await ProjectService.Instance.LoadAllAsync();
        RebuildList();
        // Counts 1 and 2 get their own singular and dual wording; for example, 5 projects gives
        // Digits(5) followed by the plural word, and 0 gives the no-projects message.
        StatusLabel.Text = _projects.Count switch
        {
            0 => "مفيش مشاريع محفوظة",
            1 => "مشروع واحد",
            2 => "مشروعان",
            _ => Helpers.Theme.Digits(_projects.Count) + " مشاريع",
        };
    }

    /// <summary>
    /// The children to remove are copied with ToList first, because removing from Children while
    /// enumerating it directly would invalidate the enumeration.
    /// </summary>
    void RebuildList()
    {
        // تفضي القائمة من غير حالة الفراغ، وتبني كروت لكل مشروع
        foreach (var v in ProjectList.Children.Where(v => !ReferenceEquals(v, EmptyState)).ToList())
            ProjectList.Children.Remove(v);
        // EmptyState is never removed, only shown or hidden, so the cards are added after it.
        EmptyState.IsVisible = _projects.Count == 0;
        foreach (var p in _projects) ProjectList.Children.Add(MakeCard(p));
    }

    View MakeCard(Project proj)
    {
        // This one test decides the info text, the leading visual and which page the open button
        // pushes.
        bool isChallenge = proj.ChallengeId != null;
        var card = new Border
        {
            BackgroundColor = Helpers.Theme.BoardSurface,
            Stroke = new SolidColorBrush(Helpers.Theme.TraceLine),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Padding = new Thickness(14),
        };

        var nameLabel = Helpers.Theme.Title(proj.Name, 15);
        var dateLabel = Helpers.Theme.PinLtr(Helpers.Theme.Mono(proj.LastModified.ToString("yyyy-MM-dd  HH:mm"),
            Helpers.Theme.SilkscreenFaint, 11));
        // A challenge project reports its code block count; any other project reports component
        // and wire counts.
        var info = Helpers.Theme.Body(isChallenge
            ? "تحدٍ · " + Helpers.Theme.Digits(proj.CodeBlocks.Count) + " بلوك"
            : Helpers.Theme.Digits(proj.Components.Count) + " مكوّن · " + Helpers.Theme.Digits(proj.Wires.Count) + " سلك",
            11.5, Helpers.Theme.SilkscreenFaint);

        var openBtn = new Button
        {
            Text = "افتح", FontFamily = "TajawalBold",
            BackgroundColor = Helpers.Theme.TealSoft, TextColor = Helpers.Theme.Teal,
            FontSize = 12.5, CornerRadius = 10, WidthRequest = 74, HeightRequest = 36, Padding = 0,
        };
        openBtn.Clicked += async (_, _) => await OpenProjectAsync(proj);

        var renameBtn = new Button
        {
            Text = "\uF303", FontFamily = "FA", // أيقونة تعديل
            BackgroundColor = Helpers.Theme.BoardRaised, TextColor = Helpers.Theme.SilkscreenDim,
            FontSize = 13, CornerRadius = 10, WidthRequest = 38, HeightRequest = 36, Padding = 0,
        };
        // The card's own label is passed in so a rename can update this card without rebuilding
        // the list.
        renameBtn.Clicked += async (_, _) => await RenameProjectAsync(proj, nameLabel);

        var deleteBtn = new Button
        {
            Text = "\uF00D", FontFamily = "FA", // أيقونة حذف
            BackgroundColor = Helpers.Theme.BoardRaised, TextColor = Helpers.Theme.Copper,
            FontSize = 13, CornerRadius = 10, WidthRequest = 38, HeightRequest = 36, Padding = 0,
        };
        deleteBtn.Clicked += async (_, _) => await DeleteProjectAsync(proj);

        var actions = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.End };
        actions.Children.Add(openBtn);
        actions.Children.Add(renameBtn);
        actions.Children.Add(deleteBtn);

        var details = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        details.Children.Add(nameLabel);
        details.Children.Add(info);
        details.Children.Add(dateLabel);

        View leading;
        // The thumbnail is used only when the screenshot file exists on disk; a missing or null
        // path falls back to the icon chip below.
        if (isChallenge && proj.ScreenshotPath != null && File.Exists(proj.ScreenshotPath))
        {
            var thumb = new Image
            {
                Source = ImageSource.FromFile(proj.ScreenshotPath),
                Aspect = Aspect.AspectFill,
                WidthRequest = 80,
                HeightRequest = 55,
            };
            var thumbFrame = new Border
            {
                StrokeThickness = 1,
                Stroke = new SolidColorBrush(Helpers.Theme.TraceLine),
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                VerticalOptions = LayoutOptions.Center,
                Content = thumb,
                Margin = new Thickness(0, 0, 12, 0),
            };
            var h1 = new HorizontalStackLayout { VerticalOptions = LayoutOptions.Center };
            h1.Children.Add(thumbFrame);
            h1.Children.Add(details);
            leading = h1;
        }
        else
        {
            var chip = Helpers.Theme.IconChip(isChallenge ? "\uF091" : "\uF2DB",
                isChallenge ? Helpers.Theme.Amber : Helpers.Theme.Teal,
                isChallenge ? Helpers.Theme.AmberSoft : Helpers.Theme.TealSoft, 40, 17);
            chip.VerticalOptions = LayoutOptions.Center;
            chip.Margin = new Thickness(0, 0, 12, 0);
            var h2 = new HorizontalStackLayout { VerticalOptions = LayoutOptions.Center };
            h2.Children.Add(chip);
            h2.Children.Add(details);
            leading = h2;
        }

        // The star column gives the name and details all remaining width, and the auto column
        // sizes to the three buttons.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            VerticalOptions = LayoutOptions.Center,
        };
        row.SetColumn(leading, 0);
        row.SetColumn(actions, 1);
        row.Children.Add(leading);
        row.Children.Add(actions);

        card.Content = row;
        return card;
    }

    void OnBackClicked(object s, EventArgs e) => Navigation.PopAsync();
    async void OnNewProject(object s, EventArgs e)
        => await Navigation.PushAsync(new SimulationPage2());

    async Task OpenProjectAsync(Project proj)
    {
        // مشروع التحدي بيرجع لشاشة التحدي نفسها بملفاته
        if (proj.ChallengeId != null)
        {
            var challenge = Models.Robot.ChallengeLibrary.GetAll().FirstOrDefault(c => c.Id == proj.ChallengeId);
            // Config comes from the project if saved, else from the matched challenge, else a new
            // default; if no library challenge has this Id, challenge is null and is passed as is.
            var robotCfg = proj.RobotConfig?.Clone()
                ?? challenge?.RequiredConfig?.Clone()
                ?? new Models.Robot.RobotConfig();
            await Navigation.PushAsync(new RobotSimulationPage(
                robotCfg, challenge, proj.CodeBlocks, proj.ElseAdded));
            return;
        }
        await Navigation.PushAsync(new SimulationPage2(proj));
    }

    async Task RenameProjectAsync(Project proj, Label nameLabel)
    {
        string? result = await DisplayPromptAsync(
            "إعادة تسمية", "اكتب الاسم الجديد:", "OK", "Cancel",
            maxLength: 60, keyboard: Keyboard.Text, initialValue: proj.Name);

        // Cancel gives null, so cancel, a blank entry or an unchanged name saves nothing.
        if (string.IsNullOrWhiteSpace(result) || result == proj.Name) return;

        proj.Name = result.Trim();
        // The label and status change only after the save completes, so a failed save leaves the
        // old name shown.
        await ProjectService.Instance.SaveAsync(proj);
        nameLabel.Text = proj.Name;
        StatusLabel.Text = "تم تغيير الاسم";
    }

    async Task DeleteProjectAsync(Project proj)
    {
        bool confirm = await DisplayAlertAsync("حذف المشروع",
            $"تحذف «{proj.Name}»؟ مفيش تراجع بعد كده.", "احذف", "إلغاء");
        if (!confirm) return;

        // After deleting by Id the list is reloaded from the service instead of removing only the
        // card, so the counts and empty state are recomputed.
        await ProjectService.Instance.DeleteAsync(proj.Id);
        await RefreshAsync();
    }
}
