/*
 * Builds the classroom dashboard entirely in code, right-to-left: a header row, a scrolling column
 * of three cards, and three hidden overlays that span both rows at ZIndex 100. Colors are looked
 * up through StaticRes.
 */
namespace CylaRex.Views;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

#nullable disable
public partial class ClassroomDashboardPage : ContentPage
{
	/// <summary>
	/// Every field listed here is assigned below, so keep this list and those assignments in step.
	/// </summary>
	[MemberNotNull(nameof(TitleLbl))]
	[MemberNotNull(nameof(AssignList))]
	[MemberNotNull(nameof(SaveAssignedBtn))]
	[MemberNotNull(nameof(CircuitChHeader))]
	[MemberNotNull(nameof(CircuitChList))]
	[MemberNotNull(nameof(StatusLbl))]
	[MemberNotNull(nameof(StudentsList))]
	[MemberNotNull(nameof(DailyOverlay))]
	[MemberNotNull(nameof(LessonNoteEditor))]
	[MemberNotNull(nameof(DailyCard))]
	[MemberNotNull(nameof(DailyContent))]
	[MemberNotNull(nameof(WeeklyOverlay))]
	[MemberNotNull(nameof(WeeklyCard))]
	[MemberNotNull(nameof(WeeklyContent))]
	[MemberNotNull(nameof(ReportOverlay))]
	[MemberNotNull(nameof(ReportCard))]
	[MemberNotNull(nameof(ReportContent))]
	private void InitializeComponent()
	{
		NavigationPage.SetHasNavigationBar(this, false);
		SetValue(BackgroundColorProperty, StaticRes("BoardDeep"));
		FlowDirection = FlowDirection.RightToLeft;

		var root = new Grid
		{
			RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
		};

		// Header row
		var header = new Grid
		{
			Padding = new Thickness(16, 18, 16, 12),
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)
			}
		};
		Grid.SetRow(header, 0);
		header.SetValue(BackgroundColorProperty, StaticRes("BoardSurface"));

		var backBtn = new Button
		{
			Text = "←",
			BackgroundColor = Colors.Transparent,
			FontSize = 22,
			WidthRequest = 44,
			HeightRequest = 44
		};
		backBtn.SetValue(Button.TextColorProperty, StaticRes("Teal"));
		backBtn.Clicked += OnBackClicked;
		header.Children.Add(backBtn);

		TitleLbl = new Label
		{
			Text = "📊 متابعة الفصل",
			TextColor = Colors.White,
			FontSize = 18,
			FontAttributes = FontAttributes.Bold,
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center
		};
		Grid.SetColumn(TitleLbl, 1);
		header.Children.Add(TitleLbl);

		var utilBox = new HorizontalStackLayout { Spacing = 6 };
		Grid.SetColumn(utilBox, 2);

		var weeklyBtn = new Button
		{
			Text = "🗓️",
			FontSize = 16,
			TextColor = Colors.White,
			CornerRadius = 10,
			WidthRequest = 44,
			HeightRequest = 40,
			Padding = new Thickness(0)
		};
		ToolTipProperties.SetText(weeklyBtn, "تقرير الفصل الأسبوعي");
		weeklyBtn.SetValue(BackgroundColorProperty, StaticRes("Copper"));
		weeklyBtn.Clicked += OnWeeklyReportClicked;
		utilBox.Children.Add(weeklyBtn);

		var dailySummaryBtn = new Button
		{
			Text = "📅",
			FontSize = 16,
			TextColor = Colors.White,
			CornerRadius = 10,
			WidthRequest = 44,
			HeightRequest = 40,
			Padding = new Thickness(0)
		};
		ToolTipProperties.SetText(dailySummaryBtn, "ملخص حصة اليوم لأولياء الأمور");
		dailySummaryBtn.SetValue(BackgroundColorProperty, StaticRes("Teal"));
		dailySummaryBtn.Clicked += OnDailySummaryClicked;
		utilBox.Children.Add(dailySummaryBtn);

		var refreshBtn = new Button
		{
			Text = "🔄",
			FontSize = 16,
			TextColor = Colors.White,
			CornerRadius = 10,
			WidthRequest = 44,
			HeightRequest = 40,
			Padding = new Thickness(0)
		};
		refreshBtn.SetValue(BackgroundColorProperty, StaticRes("BoardRaised"));
		refreshBtn.Clicked += OnRefreshClicked;
		utilBox.Children.Add(refreshBtn);

		header.Children.Add(utilBox);
		root.Children.Add(header);

		// Main scrolling content
		var scroll = new ScrollView { Padding = new Thickness(16, 12) };
		Grid.SetRow(scroll, 1);

		var mainStack = new VerticalStackLayout { Spacing = 16, MaximumWidthRequest = 640 };

		// Assigned challenges card
		var tasksOutlet = new Border
		{
			StrokeThickness = 1,
			Padding = new Thickness(18),
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) }
		};
		tasksOutlet.SetValue(BackgroundColorProperty, StaticRes("BoardSurface"));
		tasksOutlet.SetValue(Border.StrokeProperty, StaticRes("TraceLine"));

		var assignStack = new VerticalStackLayout { Spacing = 10 };

		var outletHdr = new Label
		{
			Text = "📌 تحديات الفصل المطلوبة",
			FontSize = 16,
			FontAttributes = FontAttributes.Bold,
			HorizontalTextAlignment = TextAlignment.End
		};
		outletHdr.SetValue(Label.TextColorProperty, StaticRes("Amber"));
		assignStack.Children.Add(outletHdr);

		var outletSub = new Label
		{
			Text = "علّم على التحديات اللي عايز طلابك يحلوها:",
			FontSize = 13,
			HorizontalTextAlignment = TextAlignment.End
		};
		outletSub.SetValue(Label.TextColorProperty, StaticRes("SilkscreenDim"));
		assignStack.Children.Add(outletSub);

		AssignList = new VerticalStackLayout { Spacing = 6 };
		assignStack.Children.Add(AssignList);

		SaveAssignedBtn = new Button
		{
			Text = "💾 حفظ التحديات المطلوبة",
			TextColor = Colors.White,
			FontSize = 14,
			CornerRadius = 10,
			HeightRequest = 44
		};
		SaveAssignedBtn.SetValue(BackgroundColorProperty, StaticRes("Teal"));
		SaveAssignedBtn.Clicked += OnSaveAssignedClicked;
		assignStack.Children.Add(SaveAssignedBtn);

		CircuitChHeader = new Label
		{
			Text = "⚡ تحديات الدوائر اللي نشرتها:",
			FontSize = 14,
			FontAttributes = FontAttributes.Bold,
			HorizontalTextAlignment = TextAlignment.End,
			Margin = new Thickness(0, 10, 0, 0),
			IsVisible = false
		};
		CircuitChHeader.SetValue(Label.TextColorProperty, StaticRes("Amber"));
		assignStack.Children.Add(CircuitChHeader);

		CircuitChList = new VerticalStackLayout { Spacing = 6 };
		assignStack.Children.Add(CircuitChList);

		tasksOutlet.Content = assignStack;
		mainStack.Children.Add(tasksOutlet);

		// Mistake dialogue card
		var beginnerChatOutlet = new Border
		{
			StrokeThickness = 1,
			Padding = new Thickness(18),
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) }
		};
		beginnerChatOutlet.SetValue(BackgroundColorProperty, StaticRes("BoardSurface"));
		beginnerChatOutlet.SetValue(Border.StrokeProperty, StaticRes("TraceLine"));

		var beginnerChatStack = new VerticalStackLayout { Spacing = 10 };

		var chatHdr = new Label
		{
			Text = "🤖 حوار Braralin على الأخطاء",
			FontSize = 16,
			FontAttributes = FontAttributes.Bold,
			HorizontalTextAlignment = TextAlignment.End
		};
		chatHdr.SetValue(Label.TextColorProperty, StaticRes("Teal"));
		beginnerChatStack.Children.Add(chatHdr);

		var chatSub = new Label
		{
			Text = "لما الطالب يغلط، Braralin بيسأله ليه بدل ما يقوله الحل. جرّب الأسئلة، اقفل اللي مش عاجبك، واكتب من عندك.",
			FontSize = 13,
			HorizontalTextAlignment = TextAlignment.End
		};
		chatSub.SetValue(Label.TextColorProperty, StaticRes("SilkscreenDim"));
		beginnerChatStack.Children.Add(chatSub);

		var dialogueStudioBtn = new Button
		{
			Text = "🔧 افتح حوار الأخطاء",
			TextColor = Colors.White,
			FontSize = 14,
			CornerRadius = 10,
			HeightRequest = 44
		};
		dialogueStudioBtn.SetValue(BackgroundColorProperty, StaticRes("Teal"));
		dialogueStudioBtn.Clicked += OnDialogueStudioClicked;
		beginnerChatStack.Children.Add(dialogueStudioBtn);

		beginnerChatOutlet.Content = beginnerChatStack;
		mainStack.Children.Add(beginnerChatOutlet);

		// Student progress card
		var studentsWrapper = new Border
		{
			StrokeThickness = 1,
			Padding = new Thickness(18),
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) }
		};
		studentsWrapper.SetValue(BackgroundColorProperty, StaticRes("BoardSurface"));
		studentsWrapper.SetValue(Border.StrokeProperty, StaticRes("TraceLine"));

		var studentsStack = new VerticalStackLayout { Spacing = 10 };

		var studentsHdr = new Label
		{
			Text = "👨‍🎓 تقدم الطلاب",
			FontSize = 16,
			FontAttributes = FontAttributes.Bold,
			HorizontalTextAlignment = TextAlignment.End
		};
		studentsHdr.SetValue(Label.TextColorProperty, StaticRes("Teal"));
		studentsStack.Children.Add(studentsHdr);

		StatusLbl = new Label
		{
			Text = "⏳ جارٍ التحميل...",
			FontSize = 13,
			HorizontalTextAlignment = TextAlignment.Center
		};
		StatusLbl.SetValue(Label.TextColorProperty, StaticRes("SilkscreenDim"));
		studentsStack.Children.Add(StatusLbl);

		StudentsList = new VerticalStackLayout { Spacing = 10 };
		studentsStack.Children.Add(StudentsList);

		studentsWrapper.Content = studentsStack;
		mainStack.Children.Add(studentsWrapper);

		scroll.Content = mainStack;
		root.Children.Add(scroll);

		// Daily summary overlay
		DailyOverlay = new Grid
		{
			IsVisible = false,
			BackgroundColor = new Color(0f, 0f, 0f, 0.8f),
			ZIndex = 100
		};
		Grid.SetRowSpan(DailyOverlay, 2);

		var dailyScroll = new ScrollView();
		var dailyStack = new VerticalStackLayout
		{
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
			Spacing = 10,
			Margin = new Thickness(20),
			MaximumWidthRequest = 460
		};

		var noteWrapper = new Border
		{
			StrokeThickness = 1,
			Padding = new Thickness(12, 8),
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) }
		};
		noteWrapper.SetValue(BackgroundColorProperty, StaticRes("BoardSurface"));
		noteWrapper.SetValue(Border.StrokeProperty, StaticRes("TraceLine"));

		var noteStack = new VerticalStackLayout { Spacing = 6 };

		var noteLabel = new Label
		{
			Text = "📖 درسنا اليوم إيه؟ (سطر أو اتنين)",
			FontSize = 12,
			HorizontalTextAlignment = TextAlignment.End
		};
		noteLabel.SetValue(Label.TextColorProperty, StaticRes("SilkscreenDim"));
		noteStack.Children.Add(noteLabel);

		LessonNoteEditor = new Editor
		{
			HeightRequest = 64,
			TextColor = Colors.White,
			FontSize = 14,
			Placeholder = "مثال: اتعلمنا حساس المسافة وعملنا دائرة إشارة المرور"
		};
		LessonNoteEditor.SetValue(BackgroundColorProperty, StaticRes("BoardDeep"));
		LessonNoteEditor.SetValue(Editor.PlaceholderColorProperty, StaticRes("SilkscreenFaint"));
		noteStack.Children.Add(LessonNoteEditor);

		var rebuildDailyBtn = new Button
		{
			Text = "🔄 حدّث المعاينة",
			FontSize = 12,
			CornerRadius = 9,
			HeightRequest = 34
		};
		rebuildDailyBtn.SetValue(BackgroundColorProperty, StaticRes("BoardRaised"));
		rebuildDailyBtn.SetValue(Button.TextColorProperty, StaticRes("Teal"));
		rebuildDailyBtn.Clicked += OnRebuildDailyClicked;
		noteStack.Children.Add(rebuildDailyBtn);

		noteWrapper.Content = noteStack;
		dailyStack.Children.Add(noteWrapper);

		DailyCard = new Border
		{
			StrokeThickness = 2,
			Padding = new Thickness(22, 18),
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) }
		};
		DailyCard.SetValue(BackgroundColorProperty, StaticRes("BoardDeep"));
		DailyCard.SetValue(Border.StrokeProperty, StaticRes("Teal"));

		DailyContent = new VerticalStackLayout { Spacing = 6 };
		DailyCard.Content = DailyContent;
		dailyStack.Children.Add(DailyCard);

		var dailyButtons = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center };

		var shareDailyBtn = new Button
		{
			Text = "📤 إرسال لجروب أولياء الأمور",
			TextColor = Colors.White,
			FontSize = 13,
			FontAttributes = FontAttributes.Bold,
			CornerRadius = 10,
			HeightRequest = 44,
			Padding = new Thickness(14, 0)
		};
		shareDailyBtn.SetValue(BackgroundColorProperty, StaticRes("Led"));
		shareDailyBtn.Clicked += OnShareDailyClicked;
		dailyButtons.Children.Add(shareDailyBtn);

		var closeDailyBtn = new Button
		{
			Text = "إغلاق",
			TextColor = Colors.White,
			FontSize = 13,
			CornerRadius = 10,
			HeightRequest = 44,
			Padding = new Thickness(14, 0)
		};
		closeDailyBtn.SetValue(BackgroundColorProperty, StaticRes("BoardRaised"));
		closeDailyBtn.Clicked += OnCloseDailyClicked;
		dailyButtons.Children.Add(closeDailyBtn);

		dailyStack.Children.Add(dailyButtons);
		dailyScroll.Content = dailyStack;
		DailyOverlay.Children.Add(dailyScroll);
		root.Children.Add(DailyOverlay);

		// Weekly report overlay
		WeeklyOverlay = new Grid
		{
			IsVisible = false,
			BackgroundColor = new Color(0f, 0f, 0f, 0.8f),
			ZIndex = 100
		};
		Grid.SetRowSpan(WeeklyOverlay, 2);

		var weeklyScroll = new ScrollView();
		var weeklyStack = new VerticalStackLayout
		{
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
			Spacing = 12,
			Margin = new Thickness(20),
			MaximumWidthRequest = 460
		};

		WeeklyCard = new Border
		{
			StrokeThickness = 2,
			Padding = new Thickness(22, 18),
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) }
		};
		WeeklyCard.SetValue(BackgroundColorProperty, StaticRes("BoardDeep"));
		WeeklyCard.SetValue(Border.StrokeProperty, StaticRes("Copper"));

		WeeklyContent = new VerticalStackLayout { Spacing = 6 };
		WeeklyCard.Content = WeeklyContent;
		weeklyStack.Children.Add(WeeklyCard);

		var weeklyButtons = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center };

		var shareWeeklyBtn = new Button
		{
			Text = "📤 مشاركة التقرير",
			TextColor = Colors.White,
			FontSize = 14,
			CornerRadius = 10,
			HeightRequest = 44,
			Padding = new Thickness(18, 0)
		};
		shareWeeklyBtn.SetValue(BackgroundColorProperty, StaticRes("Led"));
		shareWeeklyBtn.Clicked += OnShareWeeklyClicked;
		weeklyButtons.Children.Add(shareWeeklyBtn);

		var closeWeeklyBtn = new Button
		{
			Text = "إغلاق",
			TextColor = Colors.White,
			FontSize = 14,
			CornerRadius = 10,
			HeightRequest = 44,
			Padding = new Thickness(18, 0)
		};
		closeWeeklyBtn.SetValue(BackgroundColorProperty, StaticRes("BoardRaised"));
		closeWeeklyBtn.Clicked += OnCloseWeeklyClicked;
		weeklyButtons.Children.Add(closeWeeklyBtn);

		weeklyStack.Children.Add(weeklyButtons);
		weeklyScroll.Content = weeklyStack;
		WeeklyOverlay.Children.Add(weeklyScroll);
		root.Children.Add(WeeklyOverlay);

		// Student report overlay
		ReportOverlay = new Grid
		{
			IsVisible = false,
			BackgroundColor = new Color(0f, 0f, 0f, 0.8f),
			ZIndex = 100
		};
		Grid.SetRowSpan(ReportOverlay, 2);

		var reportScroll = new ScrollView();
		var reportStack = new VerticalStackLayout
		{
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
			Spacing = 12,
			Margin = new Thickness(20),
			MaximumWidthRequest = 440
		};

		ReportCard = new Border
		{
			StrokeThickness = 2,
			Padding = new Thickness(22, 18),
			StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) }
		};
		ReportCard.SetValue(BackgroundColorProperty, StaticRes("BoardDeep"));
		ReportCard.SetValue(Border.StrokeProperty, StaticRes("Amber"));

		ReportContent = new VerticalStackLayout { Spacing = 6 };
		ReportCard.Content = ReportContent;
		reportStack.Children.Add(ReportCard);

		var reportButtons = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center };

		var shareReportBtn = new Button
		{
			Text = "📤 مشاركة التقرير",
			TextColor = Colors.White,
			FontSize = 14,
			CornerRadius = 10,
			HeightRequest = 44,
			Padding = new Thickness(18, 0)
		};
		shareReportBtn.SetValue(BackgroundColorProperty, StaticRes("Led"));
		shareReportBtn.Clicked += OnShareReportClicked;
		reportButtons.Children.Add(shareReportBtn);

		var closeReportBtn = new Button
		{
			Text = "إغلاق",
			TextColor = Colors.White,
			FontSize = 14,
			CornerRadius = 10,
			HeightRequest = 44,
			Padding = new Thickness(18, 0)
		};
		closeReportBtn.SetValue(BackgroundColorProperty, StaticRes("BoardRaised"));
		closeReportBtn.Clicked += OnCloseReportClicked;
		reportButtons.Children.Add(closeReportBtn);

		reportStack.Children.Add(reportButtons);
		reportScroll.Content = reportStack;
		ReportOverlay.Children.Add(reportScroll);
		root.Children.Add(ReportOverlay);

		Content = root;
	}

	// Resolves a StaticResource key from the page, then from the application.
	private object StaticRes(string key)
	{
		// Page resources are checked first, so a page key shadows an application key of the same
		// name.
		if (Resources != null && Resources.TryGetValue(key, out var local))
			return local;
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
			return value;
		// A missing key throws mid-build, so every key used above must exist in one of the two
		// dictionaries.
		throw new KeyNotFoundException($"StaticResource not found for key {key}");
	}
}
