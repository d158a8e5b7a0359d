/*
 * Builds the classroom page in code: a header row sits above a scrolling column that holds a
 * student card and a teacher card. Controls kept in fields let other members swap forms and fill
 * labels and lists, and button handlers are attached here.
 */
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.Views;

public partial class ClassroomPage : ContentPage
{
    // ---------- عناصر الواجهة المسمّاة ----------

    private Border StudentCard = null!;
    /// <summary>
    /// These fields stay null until InitializeComponent assigns them, so nothing may use them
    /// before it runs.
    /// </summary>
    private VerticalStackLayout JoinForm = null!;
    private Entry JoinCodeEntry = null!;
    private Entry StudentNameEntry = null!;
    private Button JoinBtn = null!;
    private VerticalStackLayout JoinedView = null!;
    private Label JoinedClassLbl = null!;
    private Label StudentNameLbl = null!;
    private Border MyRatingCard = null!;
    private Label MyRatingStarsLbl = null!;
    private Label MyRatingChallengeLbl = null!;
    private Label MyRatingCommentLbl = null!;
    private Label StudentProgressStatus = null!;
    private VerticalStackLayout StudentProgressList = null!;
    private Border TeacherCard = null!;
    private VerticalStackLayout TeacherActivateForm = null!;
    private Entry TeacherCodeEntry = null!;
    private Button ActivateTeacherBtn = null!;
    private VerticalStackLayout TeacherPanel = null!;
    private Button CopyTeacherCodeBtn = null!;
    private Label MyTeacherCodeLbl = null!;
    private Button RefreshInboxBtn = null!;
    private Label InboxEmptyLbl = null!;
    private VerticalStackLayout InboxList = null!;
    private Button CreateClassBtn = null!;
    private Entry ClassNameEntry = null!;
    private VerticalStackLayout MyClassesList = null!;

    /// <summary>
    /// Returns Transparent when there is no current application, the key is absent, or the value
    /// isn't a Color, so a missing key hides that color instead of throwing.
    /// </summary>
    private static Color ResourceColor(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color color
            ? color
            : Colors.Transparent;

    /// <summary>
    /// JoinedView, TeacherPanel, MyRatingCard and InboxEmptyLbl start hidden, so only the join and
    /// teacher activation forms show until other code changes their visibility.
    /// </summary>
    private void InitializeComponent()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        BackgroundColor = ResourceColor("BoardDeep");
        FlowDirection = FlowDirection.RightToLeft;

        // ------------------------------------------------------------------ header

        var backBtn = new Button
        {
            Text = "←",
            TextColor = ResourceColor("Teal"),
            BackgroundColor = Colors.Transparent,
            FontSize = 22,
            WidthRequest = 44,
            HeightRequest = 44
        };
        backBtn.Clicked += OnBackClicked;

        var titleLbl = new Label
        {
            Text = "🎓 الفصل الدراسي",
            TextColor = Colors.White,
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(titleLbl, 1);

        var header = new Grid
        {
            Padding = new Thickness(16, 18, 16, 12),
            BackgroundColor = ResourceColor("BoardSurface"),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Children = { backBtn, titleLbl }
        };
        Grid.SetRow(header, 0);

        // ===================================================================
        // بطاقة الطالب
        // ===================================================================

        JoinCodeEntry = new Entry
        {
            Placeholder = "كود الفصل (6 حروف)",
            MaxLength = 6,
            TextColor = Colors.White,
            PlaceholderColor = ResourceColor("SilkscreenFaint"),
            BackgroundColor = ResourceColor("BoardDeep"),
            FontSize = 16,
            HorizontalTextAlignment = TextAlignment.Center
        };

        StudentNameEntry = new Entry
        {
            Placeholder = "اسمك",
            MaxLength = 25,
            TextColor = Colors.White,
            PlaceholderColor = ResourceColor("SilkscreenFaint"),
            BackgroundColor = ResourceColor("BoardDeep"),
            FontSize = 16,
            HorizontalTextAlignment = TextAlignment.Center
        };

        JoinBtn = new Button
        {
            Text = "انضمام للفصل",
            BackgroundColor = ResourceColor("Led"),
            TextColor = Colors.White,
            FontSize = 15,
            CornerRadius = 10,
            HeightRequest = 44
        };
        JoinBtn.Clicked += OnJoinClicked;

        JoinForm = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new Label
                {
                    Text = "اكتب كود الفصل اللي المعلم أعطاه لك واسمك:",
                    TextColor = ResourceColor("SilkscreenDim"),
                    FontSize = 13,
                    HorizontalTextAlignment = TextAlignment.End
                },
                JoinCodeEntry,
                StudentNameEntry,
                JoinBtn
            }
        };

        JoinedClassLbl = new Label
        {
            Text = "",
            TextColor = ResourceColor("Led"),
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        };

        StudentNameLbl = new Label
        {
            Text = "",
            TextColor = Colors.White,
            FontSize = 14,
            HorizontalTextAlignment = TextAlignment.Center
        };

        MyRatingStarsLbl = new Label
        {
            Text = "",
            FontSize = 20,
            TextColor = ResourceColor("Amber"),
            HorizontalTextAlignment = TextAlignment.Center
        };

        MyRatingChallengeLbl = new Label
        {
            Text = "",
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.Center
        };

        MyRatingCommentLbl = new Label
        {
            Text = "",
            TextColor = ResourceColor("Silkscreen"),
            FontSize = 14,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };

        MyRatingCard = new Border
        {
            IsVisible = false,
            BackgroundColor = ResourceColor("BoardSurface"),
            Stroke = ResourceColor("Amber"),
            StrokeThickness = 1,
            Padding = new Thickness(14),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Content = new VerticalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    new Label
                    {
                        Text = "📣 تقييم معلمك",
                        TextColor = ResourceColor("Amber"),
                        FontSize = 14,
                        FontAttributes = FontAttributes.Bold,
                        HorizontalTextAlignment = TextAlignment.Center
                    },
                    MyRatingStarsLbl,
                    MyRatingChallengeLbl,
                    MyRatingCommentLbl
                }
            }
        };

        StudentProgressStatus = new Label
        {
            Text = "⏳ جارٍ التحميل...",
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 13,
            HorizontalTextAlignment = TextAlignment.Center
        };

        StudentProgressList = new VerticalStackLayout { Spacing = 6 };

        var leaveBtn = new Button
        {
            Text = "مغادرة الفصل",
            BackgroundColor = ResourceColor("BoardRaised"),
            TextColor = ResourceColor("Copper"),
            FontSize = 13,
            CornerRadius = 10,
            HeightRequest = 40
        };
        leaveBtn.Clicked += OnLeaveClicked;

        JoinedView = new VerticalStackLayout
        {
            Spacing = 10,
            IsVisible = false,
            Children =
            {
                JoinedClassLbl,
                StudentNameLbl,
                MyRatingCard,
                new Label
                {
                    Text = "📋 تحدياتك المطلوبة:",
                    TextColor = ResourceColor("Teal"),
                    FontSize = 14,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.End,
                    Margin = new Thickness(0, 4, 0, 0)
                },
                StudentProgressStatus,
                StudentProgressList,
                new Label
                {
                    Text = "نتائجك في التحديات بتتبعت للمعلم تلقائياً ✓",
                    TextColor = ResourceColor("SilkscreenDim"),
                    FontSize = 12,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0)
                },
                leaveBtn
            }
        };

        StudentCard = new Border
        {
            BackgroundColor = ResourceColor("BoardSurface"),
            Stroke = ResourceColor("TraceLine"),
            StrokeThickness = 1,
            Padding = new Thickness(18),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    new Label
                    {
                        Text = "👨\u200D🎓 أنا طالب",
                        TextColor = ResourceColor("Teal"),
                        FontSize = 16,
                        FontAttributes = FontAttributes.Bold,
                        HorizontalTextAlignment = TextAlignment.End
                    },
                    JoinForm,
                    JoinedView
                }
            }
        };

        // ===================================================================
        // بطاقة المعلم
        // ===================================================================

        TeacherCodeEntry = new Entry
        {
            Placeholder = "كود المعلم",
            MaxLength = 32,
            TextColor = Colors.White,
            PlaceholderColor = ResourceColor("SilkscreenFaint"),
            BackgroundColor = ResourceColor("BoardDeep"),
            FontSize = 16,
            HorizontalTextAlignment = TextAlignment.Center
        };

        ActivateTeacherBtn = new Button
        {
            Text = "تفعيل وضع المعلم",
            BackgroundColor = ResourceColor("Amber"),
            TextColor = Colors.White,
            FontSize = 15,
            CornerRadius = 10,
            HeightRequest = 44
        };
        ActivateTeacherBtn.Clicked += OnActivateTeacherClicked;

        TeacherActivateForm = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new Label
                {
                    Text = "عندك كود معلم؟ فعّله من هنا:",
                    TextColor = ResourceColor("SilkscreenDim"),
                    FontSize = 13,
                    HorizontalTextAlignment = TextAlignment.End
                },
                TeacherCodeEntry,
                ActivateTeacherBtn
            }
        };

        CopyTeacherCodeBtn = new Button
        {
            Text = "📋",
            BackgroundColor = ResourceColor("BoardRaised"),
            TextColor = Colors.White,
            FontSize = 13,
            CornerRadius = 8,
            WidthRequest = 40,
            HeightRequest = 36
        };
        CopyTeacherCodeBtn.Clicked += OnCopyTeacherCodeClicked;

        MyTeacherCodeLbl = new Label
        {
            Text = "🔗 جارٍ تجهيز كودك...",
            TextColor = ResourceColor("Amber"),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.End
        };
        Grid.SetColumn(MyTeacherCodeLbl, 1);

        var teacherCodeBox = new Border
        {
            BackgroundColor = ResourceColor("BoardSurface"),
            Stroke = ResourceColor("Amber"),
            StrokeThickness = 1,
            Padding = new Thickness(12),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition(GridLength.Auto),
                            new ColumnDefinition(GridLength.Star)
                        },
                        ColumnSpacing = 8,
                        Children = { CopyTeacherCodeBtn, MyTeacherCodeLbl }
                    },
                    new Label
                    {
                        Text = "امنح الكود ده لمدرب تاني عشان يشاركك تحدياته (مش كود تفعيل المعلم).",
                        TextColor = ResourceColor("SilkscreenDim"),
                        FontSize = 11,
                        HorizontalTextAlignment = TextAlignment.End,
                        LineBreakMode = LineBreakMode.WordWrap
                    }
                }
            }
        };

        RefreshInboxBtn = new Button
        {
            Text = "🔄",
            BackgroundColor = ResourceColor("BoardRaised"),
            TextColor = Colors.White,
            FontSize = 13,
            CornerRadius = 8,
            WidthRequest = 40,
            HeightRequest = 34
        };
        RefreshInboxBtn.Clicked += OnRefreshInboxClicked;

        var inboxTitleLbl = new Label
        {
            Text = "📥 تحديات وصلتلك من مدربين تانيين:",
            TextColor = ResourceColor("Amber"),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.End
        };
        Grid.SetColumn(inboxTitleLbl, 1);

        var inboxHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 4, 0, 0),
            Children = { RefreshInboxBtn, inboxTitleLbl }
        };

        InboxEmptyLbl = new Label
        {
            Text = "لسه مفيش تحديات وصلتلك — لو مدرب بعتلك حاجة اضغط 🔄",
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.End,
            IsVisible = false
        };

        InboxList = new VerticalStackLayout { Spacing = 8 };

        CreateClassBtn = new Button
        {
            Text = "➕ إنشاء",
            BackgroundColor = ResourceColor("Teal"),
            TextColor = Colors.White,
            FontSize = 14,
            CornerRadius = 10,
            HeightRequest = 44
        };
        CreateClassBtn.Clicked += OnCreateClassClicked;

        ClassNameEntry = new Entry
        {
            Placeholder = "اسم الفصل (مثلاً: مجموعة الأحد)",
            MaxLength = 40,
            TextColor = Colors.White,
            PlaceholderColor = ResourceColor("SilkscreenFaint"),
            BackgroundColor = ResourceColor("BoardDeep"),
            FontSize = 15,
            HorizontalTextAlignment = TextAlignment.End
        };
        Grid.SetColumn(ClassNameEntry, 1);

        var createClassRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8,
            Children = { CreateClassBtn, ClassNameEntry }
        };

        MyClassesList = new VerticalStackLayout { Spacing = 8 };

        TeacherPanel = new VerticalStackLayout
        {
            Spacing = 10,
            IsVisible = false,
            Children =
            {
                teacherCodeBox,
                inboxHeader,
                InboxEmptyLbl,
                InboxList,
                new Label
                {
                    Text = "أنشئ فصلاً جديداً وأعطِ الكود لطلابك:",
                    TextColor = ResourceColor("SilkscreenDim"),
                    FontSize = 13,
                    HorizontalTextAlignment = TextAlignment.End
                },
                createClassRow,
                new Label
                {
                    Text = "فصولي:",
                    TextColor = ResourceColor("Amber"),
                    FontSize = 14,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.End,
                    Margin = new Thickness(0, 8, 0, 0)
                },
                new Label
                {
                    Text = "اضغط 👥 لعرض الطلاب وتقييماتهم وتحدياتهم تحت كل فصل.",
                    TextColor = ResourceColor("SilkscreenDim"),
                    FontSize = 11,
                    HorizontalTextAlignment = TextAlignment.End
                },
                MyClassesList
            }
        };

        TeacherCard = new Border
        {
            BackgroundColor = ResourceColor("BoardSurface"),
            Stroke = ResourceColor("TraceLine"),
            StrokeThickness = 1,
            Padding = new Thickness(18),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    new Label
                    {
                        Text = "🎓 أنا معلم",
                        TextColor = ResourceColor("Amber"),
                        FontSize = 16,
                        FontAttributes = FontAttributes.Bold,
                        HorizontalTextAlignment = TextAlignment.End
                    },
                    TeacherActivateForm,
                    TeacherPanel
                }
            }
        };

        // ------------------------------------------------------------------ body

        var scroll = new ScrollView
        {
            Padding = new Thickness(16, 12),
            Content = new VerticalStackLayout
            {
                Spacing = 16,
                MaximumWidthRequest = 560,
                Children = { StudentCard, TeacherCard }
            }
        };
        Grid.SetRow(scroll, 1);

        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            Children = { header, scroll }
        };
    }
}
