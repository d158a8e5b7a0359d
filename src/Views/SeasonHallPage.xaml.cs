/*
 * Builds a read-only page that lists closed seasons. LoadAsync fetches the archive from
 * SeasonService and fills SeasonsStack with either one card per season or an empty-state block.
 * SeasonCard assembles each card from a header (the title, the date span from Span and an optional
 * level badge), one LeaderRow per champion and a footnote. If loading throws, LoadSafeAsync
 * replaces whatever was added with the error text in StatusLbl.
 */
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

using static CylaRex.Helpers.Theme;

namespace CylaRex.Views;

/// <summary>
/// قاعة أوائل المواسم — كل موسم اتقفل: عنوانه وفترته وأصحاب الأوائل فيه.
///
/// عرض فقط.
/// </summary>
public partial class SeasonHallPage : ContentPage
{
    /// <summary>
    /// This is the threshold for the footnote. With 1 to 9 saved champions, the card says only that
    /// many were kept. With 0 or with 10 or more, it shows the participant count instead. For
    /// example, 7 champions gives the short-list note, and 10 gives the participant count.
    /// </summary>
    private const int ExpectedTop = 10;

    public SeasonHallPage()
    {
        InitializeComponent();
        // The constructor cannot await, so loading starts here and the task is discarded; an
        // exception thrown inside LoadAsync is caught in LoadSafeAsync and shown in StatusLbl.
        _ = LoadSafeAsync();
    }

    private async Task LoadSafeAsync()
    {
        try { await LoadAsync(); }
        catch (Exception)
        {
            // Clearing first removes any cards already added before the failure. StatusLbl is then
            // added back, because the same Clear also takes it out of the stack.
            SeasonsStack.Children.Clear();
            StatusLbl.Text = "تعذّر تحميل المواسم، حاول تاني.";
            SeasonsStack.Children.Add(StatusLbl);
        }
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
        try { await Navigation.PopAsync(); }
        catch (InvalidOperationException) { /* مفيش صفحة تانية ترجع ليها */ }
    }

    private async Task LoadAsync()
    {
        var archive = await SeasonService.Instance.GetSeasonArchiveAsync();
        // The clear runs only after the archive has arrived, so the existing children stay visible
        // while the fetch is pending.
        SeasonsStack.Children.Clear();

        if (archive.Count == 0)
        {
            SeasonsStack.Children.Add(EmptyState());
            return;
        }

        // Cards appear in the order the archive returns them. No sorting is done here.
        foreach (var season in archive)
            SeasonsStack.Children.Add(SeasonCard(season));
    }

    private static View EmptyState()
    {
        var col = new VerticalStackLayout { Spacing = 14, Margin = new Thickness(0, 60, 0, 0), HorizontalOptions = LayoutOptions.Center };
        var chip = IconChip("\uF091", Amber, AmberSoft, 64, 28);
        chip.HorizontalOptions = LayoutOptions.Center;
        col.Children.Add(chip);
        var title = Title("مفيش مواسم منتهية لسه", 16);
        title.HorizontalTextAlignment = TextAlignment.Center;
        col.Children.Add(title);
        var body = Body("أول ما يقفل موسم، أوائله هيتسجّلوا هنا.", 13.5);
        body.HorizontalTextAlignment = TextAlignment.Center;
        col.Children.Add(body);
        return col;
    }

    /// <summary>كارت الموسم: العنوان والفترة، وبعدهم صف لكل من اتشرّف.</summary>
    private static View SeasonCard(SeasonService.ArchivedSeason season)
    {
        var col = new VerticalStackLayout { Spacing = 12 };

        // رأس الكارت: عنوان الموسم والفترة، وجنبهم مستوى الموسم لو كان متحدد
        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = 10,
        };
        var labels = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        labels.Children.Add(Title(season.Title, 16));
        labels.Children.Add(Mono(Span(season), SilkscreenFaint, 11).PinLtr());
        Grid.SetColumn(labels, 0);
        head.Children.Add(labels);

        // When Level is null, no badge is added. The Auto column then takes no width, and the
        // title block fills the row.
        if (season.Level is { } level)
        {
            var badge = new Border
            {
                Padding = new Thickness(9, 4),
                StrokeThickness = 0,
                BackgroundColor = LevelSoft(level),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Content = Mono(SkillLevels.NameAr(level), LevelAccent(level), 11),
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(badge, 1);
            head.Children.Add(badge);
        }

        col.Children.Add(head);
        col.Children.Add(new BoxView { HeightRequest = 1, Color = TraceLine });

        if (season.Champions.Count == 0)
        {
            col.Children.Add(Body("الموسم ده اتقفل من غير مشاركين.", 13.5));
        }
        else
        {
            // The list position is taken as the rank. The first entry gets rank 1 and therefore
            // the top medal colour in LeaderRow.
            for (var i = 0; i < season.Champions.Count; i++)
                col.Children.Add(LeaderRow(i + 1, season.Champions[i]));
        }

        // ملحوظة لما يكون المحفوظ من الأوائل أقل من العدد المتوقع
        var note = season.Champions.Count > 0 && season.Champions.Count < ExpectedTop
            ? "المحفوظ من الموسم ده " + Digits(season.Champions.Count) + " أوائل بس — "
              + "الجدول الكامل بيتمسح مع إقفال الموسم، والمواسم الأقدم كانت بتحفظ المنصة فقط."
            : "عدد المشاركين: " + Digits(season.Participants);
        var foot = Body(note, 11.5, SilkscreenFaint);
        foot.LineBreakMode = LineBreakMode.WordWrap;
        col.Children.Add(foot);

        return Surface(col, 14, 18);
    }

    /// <summary>صف الشرف: المركز ثم الاسم ثم النقط (وعدد البطولات لو فيه).</summary>
    private static View LeaderRow(int rank, SeasonService.ArchivedLeader leader)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = new GridLength(30) },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = 10,
        };

        // The ranks 1 to 3 each get their own colour, and every lower rank shares the faint one.
        // The same colour is reused for the points text.
        var medal = rank switch
        {
            1 => Amber,
            2 => Silkscreen,
            3 => Copper,
            _ => SilkscreenFaint,
        };
        // The top three ranks are drawn at size 14, and all others at 12.
        var rankCell = Mono(Digits(rank), medal, rank <= 3 ? 14 : 12);
        rankCell.HorizontalTextAlignment = TextAlignment.Center;
        rankCell.VerticalOptions = LayoutOptions.Center;
        Grid.SetColumn(rankCell, 0);
        row.Children.Add(rankCell);

        var name = Body(leader.Name, 13.5, rank <= 3 ? Silkscreen : SilkscreenDim);
        // The name sits in the Star column. Tail truncation shortens long names instead of letting
        // them push the fixed rank column or the points column.
        name.LineBreakMode = LineBreakMode.TailTruncation;
        name.VerticalOptions = LayoutOptions.Center;
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        var stats = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
        var points = Mono(Digits(leader.Points) + " نقطة", medal, 12.5);
        points.HorizontalTextAlignment = TextAlignment.End;
        stats.Children.Add(points);
        // The tournament line is shown only for a positive count. With zero it is omitted and the
        // points line stands alone.
        if (leader.Tournaments > 0)
        {
            var tour = Silk(Digits(leader.Tournaments) + " بطولة");
            tour.HorizontalTextAlignment = TextAlignment.End;
            stats.Children.Add(tour);
        }
        Grid.SetColumn(stats, 2);
        row.Children.Add(stats);

        return row;
    }

    private static string Span(SeasonService.ArchivedSeason season)
    {
        // AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal keeps
        // the parsed value as UTC. ToLocalTime then converts it before the date is formatted. A
        // string that fails to parse yields an empty string rather than an exception.
        static string D(string utc)
            => DateTime.TryParse(utc, null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
               ? d.ToLocalTime().ToString("yyyy-MM-dd") : "";
        var start = D(season.StartUtc);
        var end = D(season.EndUtc);
        // If the start date fails to parse, only the end date is shown. If just the end date
        // fails, the result is the start date followed by the arrow and nothing after it.
        return string.IsNullOrEmpty(start) ? end : start + "  →  " + end;
    }

    private static Color Token(string key)
        => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.White;
}
