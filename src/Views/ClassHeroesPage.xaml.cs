using Microsoft.Maui.Controls.Shapes;
using CylaRex.Canvas.Buddy;
using CylaRex.Helpers;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;
using System.Text.Json;

namespace CylaRex.Views;

/// <summary>
/// Gallery of the class's heroes: one screen with every hero published to the
/// class, each with its blueprint picture, its creator and its badges. When we
/// have a built hero of our own, a publish card sends it to the gallery. A hero
/// can be removed by whoever published it, or by the teacher.
/// </summary>
public partial class ClassHeroesPage : ContentPage
{
    // Our own built hero, if any — source of the publish card.
    private readonly BuddyConfig _mine;
    private readonly string _classCode;
    private readonly string _myDeviceId = FirebaseService.GetOrCreateDeviceId();

    public ClassHeroesPage(string classCode, BuddyConfig? mine = null)
    {
        InitializeComponent();
        _classCode = classCode;
        _mine = mine;
        // The publish card only appears for a hero with at least one part or component; an empty
        // build, or no hero at all, leaves the card hidden as the XAML declares it.
        if (_mine is not null && (_mine.Body.Parts.Count > 0 || _mine.Body.Components.Count > 0))
        {
            // Same fallback name as the publish handler, so the card text and the published hero
            // name agree.
            string name = string.IsNullOrWhiteSpace(_mine.Name) ? "بطلي" : _mine.Name;
            PublishLbl.Text = $"اعرض «{name}» لكل زمايلك في الفصل!";
            PublishCard.IsVisible = true;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async void OnBackClicked(object sender, EventArgs e) => await Navigation.PopAsync();
    private async void OnRefresh(object sender, EventArgs e) => await LoadAsync();

    /// <summary>
    /// Display OUR built project as our hero for this class, with our current
    /// badges, then reload the gallery.
    /// </summary>
    private async void OnPublishMine(object sender, EventArgs e)
    {
        if (_mine is null) return;
        // The button stays disabled until the finally block runs, so a second tap cannot start a
        // second publish while the first is still in flight, whether it succeeds, fails or throws.
        PublishBtn.IsEnabled = false;
        PublishBtn.Text = "...";
        try
        {
            string heroName = string.IsNullOrWhiteSpace(_mine.Name) ? "بطلي" : _mine.Name;
            // Only the second item of each badge tuple is sent, and the gallery shows those
            // strings as they stand in the ribbon.
            var badges = BuddyBadges.For(_mine).Select(b => b.Item2).ToList();
            // The body goes up as a JSON string and is read back by ParseBody into
            // ProjectStructure, so the type of Body and ProjectStructure must keep serializing to
            // compatible shapes or older gallery entries lose their picture.
            string bodyJson = JsonSerializer.Serialize(_mine.Body);
            bool ok = await ClassroomService.Instance.PublishHeroAsync(
                _classCode, heroName, badges, bodyJson);
            if (ok)
            {
                SoundService.PlayCelebration();
                PublishLbl.Text = $"«{heroName}» معروض في المعرض — زمايلك شايفينه!";
                await LoadAsync();
            }
            else
            {
                await DisplayAlertAsync("معلش", "ما قدرناش نعرض البطل. اتأكد من الإنترنت وجرّب تاني.", "تمام");
            }
        }
        finally
        {
            PublishBtn.IsEnabled = true;
            PublishBtn.Text = "اعرضه";
        }
    }

    private async Task LoadAsync()
    {
        StatusLbl.IsVisible = true;
        StatusLbl.Text = "بنجيب أبطال الفصل...";
        // Existing cards are cleared before the fetch, so a failed or empty reload shows only the
        // status line and never a stale list.
        HeroHost.Clear();
        var heroes = await ClassroomService.Instance.GetHeroesAsync(_classCode);
        // A null result means the fetch failed, which is told apart from an empty class, where
        // Count is zero.
        if (heroes is null)
        { StatusLbl.Text = "تعذّر الاتصال — اسحب وجرّب تاني"; return; }
        if (heroes.Count == 0)
        {
            // The empty message invites the child to publish first only when this page was given a
            // hero of their own.
            StatusLbl.Text = _mine is not null ? "المعرض لسه فاضي… كن أول بطل يتعرض!" : "لسه محدش عرض بطله هنا";
            return;
        }
        StatusLbl.IsVisible = false;
        foreach (var h in heroes) HeroHost.Add(MakeHeroCard(h));
    }

    /// <summary>
    /// One hero's card: name, creator, the blueprint (decoded from the stored
    /// body JSON) and badges. A hero whose body is missing or malformed still
    /// shows its name and badges — the gallery never blanks for one bad entry.
    /// </summary>
    private View MakeHeroCard(ClassroomService.ClassHero h)
    {
        // Ownership is matched by device id alone, so the same child on another device sees their
        // hero as someone else's and gets no delete button unless the teacher role is on.
        bool isMine = h.DeviceId == _myDeviceId;
        bool canDelete = isMine || ClassroomService.Instance.IsTeacher;
        var card = new VerticalStackLayout { Spacing = 6 };

        var top = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        var text = new VerticalStackLayout { Spacing = 1 };
        text.Children.Add(new Label
        {
            Text = h.HeroName + (isMine ? "  (بطلك)" : ""),
            TextColor = Colors.White,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
        });
        text.Children.Add(new Label
        {
            Text = "صنعه: " + h.StudentName,
            TextColor = Theme.SilkscreenDim,
            FontSize = 12,
        });
        top.Add(text);
        if (canDelete)
        {
            var del = new Button
            {
                Text = "\uf1f8",
                FontFamily = "FA",
                BackgroundColor = Theme.CopperSoft,
                TextColor = Theme.Copper,
                FontSize = 13,
                CornerRadius = 9,
                WidthRequest = 40,
                HeightRequest = 34,
                Padding = 0,
            };
            // The handler captures this hero and whether it was ours when the card was built; the
            // card is rebuilt on every reload, so these values stay current.
            del.Clicked += async (_, _) => await DeleteHeroAsync(h, isMine);
            top.Add(del, 1, 0);
        }
        card.Add(top);

        // The hero picture — drawn by the same drawable the builder uses;
        // a body that can't be read simply leaves the picture out.
        var body = ParseBody(h.BodyJson);
        if (body is not null)
        {
            card.Add(new Border
            {
                BackgroundColor = Theme.BoardDeep,
                Stroke = Theme.BoardRaised,
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                Padding = 0,
                Content = new GraphicsView
                {
                    Drawable = new RoboBuilderDrawable { Structure = body },
                    HeightRequest = 170,
                    InputTransparent = true,
                },
            });
        }

        // Badge ribbon.
        if (h.Badges.Count > 0)
        {
            var row = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, JustifyContent = Microsoft.Maui.Layouts.FlexJustify.Center };
            foreach (string b in h.Badges)
                row.Add(new Border
                {
                    BackgroundColor = Theme.BoardSurface,
                    Stroke = Theme.TraceLine,
                    StrokeThickness = 1,
                    StrokeShape = new RoundRectangle { CornerRadius = 10 },
                    Padding = new Thickness(8, 3),
                    Margin = new Thickness(2),
                    Content = new Label { Text = b, TextColor = Theme.Amber, FontSize = 11, FontAttributes = FontAttributes.Bold },
                });
            card.Add(row);
        }

        return new Border
        {
            BackgroundColor = Theme.BoardSurface,
            Stroke = Color.FromArgb(isMine ? "#5FE3A6" : "#0D2047"),
            StrokeThickness = 1.5,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Padding = new Thickness(12, 10),
            Content = card,
        };
    }

    private static ProjectStructure? ParseBody(string json)
    {
        // A blank body skips deserialization, so entries published without a body show without a
        // picture.
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Any exception, not just a JSON error, yields null, so one bad entry cannot stop the rest
        // of the cards from being built.
        try { return JsonSerializer.Deserialize<ProjectStructure>(json); }
        catch { return null; } // malformed body — the hero still shows by name/badges
    }

    private async Task DeleteHeroAsync(ClassroomService.ClassHero h, bool isMine)
    {
        // The confirmation wording differs for our own hero versus a teacher removing a
        // classmate's; declining returns before any network call.
        if (!await DisplayAlertAsync(isMine ? "شيل بطلك من المعرض؟" : $"شيل بطل {h.StudentName}؟",
            isMine ? "تقدر تعرضه تاني في أي وقت من ورشة البناء." : "هيتشال من معرض الفصل (إشراف المعلم).", "شيل", "إلغاء"))
            return;
        // Deletion is keyed by class code and device id, which implies one hero per device per
        // class; the hero's name plays no part in which entry is removed.
        bool ok = await ClassroomService.Instance.DeleteHeroAsync(_classCode, h.DeviceId);
        if (ok) await LoadAsync();
        else await DisplayAlertAsync("معلش", "ما قدرناش نشيله. جرّب تاني.", "تمام");
    }
}
