/*
 * Builds the page's visual tree in code: a header, a web viewport with floating overlays, a
 * scrolling panel, a tool bar, and a hidden sketch overlay covering rows 1–3.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using RoundRectangle = Microsoft.Maui.Controls.Shapes.RoundRectangle;

namespace CylaRex.Views;

public partial class Builder3DLabPage : ContentPage
{
    // App-wide resource lookup (styles, colours).
    private static T Res<T>(string key)
        => Application.Current?.Resources.TryGetValue(key, out var value) == true ? (T)value : default!;

    /// <summary>
    /// Creates every named field the event handlers use, so it must run before them; a resource key
    /// that is missing yields default.
    /// </summary>
    private void InitializeComponent()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        FlowDirection = FlowDirection.RightToLeft;
        BackgroundColor = Res<Color>("BoardDeep");

        RootGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };

        // ----- header -----
        var header = new Grid
        {
            Padding = new Thickness(14, 12, 14, 10),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
            BackgroundColor = Res<Color>("BoardSurface"),
        };
        Grid.SetRow(header, 0);
        Grid.SetColumnSpan(header, 2);

        var backLbl = new Label
        {
            Style = Res<Style>("IconGlyph"),
            FontSize = 17,
            Text = "\uF054",
            TextColor = Res<Color>("SilkscreenDim"),
            WidthRequest = 40,
            HeightRequest = 40,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(backLbl, 0);
        var backTap = new TapGestureRecognizer();
        backTap.Tapped += OnBackTapped;
        backLbl.GestureRecognizers.Add(backTap);
        header.Add(backLbl);

        var titleStack = new VerticalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(titleStack, 1);
        titleStack.Add(new Label
        {
            Style = Res<Style>("AppName"),
            FontSize = 17,
            Text = "باني المشاريع 3D",
            LineBreakMode = LineBreakMode.NoWrap,
        });
        titleStack.Add(new Label
        {
            Style = Res<Style>("SilkLabel"),
            Text = "PANEL WORKSHOP",
        });
        header.Add(titleStack);

        StatsLbl = new Label
        {
            Style = Res<Style>("MonoData"),
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalTextAlignment = TextAlignment.End,
            MaximumWidthRequest = 150,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 2,
            VerticalOptions = LayoutOptions.Center,
            Text = "— FPS",
        };
        Grid.SetColumn(StatsLbl, 2);
        header.Add(StatsLbl);
        RootGrid.Add(header);

        // ----- viewport -----
        var viewport = new Grid();
        Grid.SetRow(viewport, 1);

        Web = new HybridWebView
        {
            HybridRoot = "builder3d",
            DefaultFile = "index.html",
            FlowDirection = FlowDirection.LeftToRight,
        };
        Web.RawMessageReceived += OnRawMessage;
        viewport.Add(Web);

        // ----- pick card -----
        PickCard = new Border
        {
            IsVisible = false,
            Style = Res<Style>("Surface"),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(10),
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            MaximumWidthRequest = 320,
        };
        var pickStack = new VerticalStackLayout { Spacing = 3 };
        var pickHead = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        var pickHeadText = new VerticalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center,
        };
        PickSilk = new Label
        {
            Style = Res<Style>("SilkLabel"),
            FontSize = 9,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        pickHeadText.Add(PickSilk);
        PickTitle = new Label
        {
            Style = Res<Style>("TileTitle"),
            FontSize = 15,
        };
        pickHeadText.Add(PickTitle);
        pickHead.Add(pickHeadText);

        PickToggle = new Border
        {
            WidthRequest = 34,
            HeightRequest = 34,
            StrokeThickness = 0,
            BackgroundColor = Res<Color>("BoardRaised"),
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(PickToggle, 1);
        var pickToggleTap = new TapGestureRecognizer();
        pickToggleTap.Tapped += OnPickToggle;
        PickToggle.GestureRecognizers.Add(pickToggleTap);
        PickToggleGlyph = new Label
        {
            Style = Res<Style>("IconGlyph"),
            FontSize = 13,
            TextColor = Res<Color>("SilkscreenDim"),
            Text = "\uF077",
        };
        PickToggle.Content = PickToggleGlyph;
        pickHead.Add(PickToggle);
        pickStack.Add(pickHead);

        PickDetails = new VerticalStackLayout { Spacing = 3 };
        PickBody = new Label
        {
            Style = Res<Style>("BodyText"),
            FontSize = 11.5,
            TextColor = Res<Color>("SilkscreenDim"),
        };
        PickDetails.Add(PickBody);
        PickHint = new Label
        {
            Style = Res<Style>("BodyText"),
            FontSize = 10.5,
            TextColor = Res<Color>("SilkscreenFaint"),
        };
        PickDetails.Add(PickHint);
        PickActions = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.End,
            Margin = new Thickness(0, 3, 0, 0),
        };
        PickDetails.Add(PickActions);
        pickStack.Add(PickDetails);
        PickCard.Content = pickStack;
        viewport.Add(PickCard);

        // ----- floating run button -----
        FloatRun = new Border
        {
            WidthRequest = 62,
            HeightRequest = 62,
            Margin = new Thickness(18),
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.End,
            BackgroundColor = Res<Color>("LedSoft"),
        };
        FloatRun.SetValue(Border.StrokeProperty, Res<object>("Led"));
        FloatRun.StrokeThickness = 3;
        FloatRun.StrokeShape = new RoundRectangle { CornerRadius = 31 };
        var floatRunTap = new TapGestureRecognizer();
        floatRunTap.Tapped += OnFloatRun;
        FloatRun.GestureRecognizers.Add(floatRunTap);
        VisualStateManager.SetVisualStateGroups(FloatRun, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                Name = "CommonStates",
                States =
                {
                    new VisualState { Name = "Normal" },
                    new VisualState
                    {
                        Name = "PointerOver",
                        Setters = { new Setter { Property = VisualElement.ScaleProperty, Value = 1.06 } },
                    },
                    new VisualState
                    {
                        Name = "Pressed",
                        Setters = { new Setter { Property = VisualElement.ScaleProperty, Value = 0.94 } },
                    },
                },
            },
        });
        FloatRunGlyph = new Label
        {
            Style = Res<Style>("IconGlyph"),
            FontSize = 22,
            Text = "\uF04B",
            TextColor = Res<Color>("Led"),
        };
        FloatRun.Content = FloatRunGlyph;
        viewport.Add(FloatRun);

        ErrorLbl = new Label
        {
            IsVisible = false,
            Margin = new Thickness(16),
            Style = Res<Style>("MonoData"),
            FlowDirection = FlowDirection.LeftToRight,
            VerticalOptions = LayoutOptions.Start,
        };
        viewport.Add(ErrorLbl);
        RootGrid.Add(viewport);

        // ----- panel -----
        PanelScroll = new ScrollView
        {
            BackgroundColor = Res<Color>("BoardSurface"),
        };
        Grid.SetRow(PanelScroll, 2);
        Grid.SetColumnSpan(PanelScroll, 2);

        var panel = new VerticalStackLayout
        {
            Padding = new Thickness(12, 8, 12, 12),
            Spacing = 8,
        };

        IssueBar = new Border
        {
            IsVisible = false,
            BackgroundColor = Res<Color>("CopperSoft"),
            StrokeThickness = 0,
            Padding = new Thickness(10, 6),
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
        };
        var issueGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8,
        };
        issueGrid.Add(new Label
        {
            Style = Res<Style>("IconGlyph"),
            FontSize = 13,
            Text = "\uF071",
            TextColor = Res<Color>("Copper"),
        });
        IssueLbl = new Label
        {
            Style = Res<Style>("BodyText"),
            FontSize = 12,
            TextColor = Res<Color>("Silkscreen"),
        };
        Grid.SetColumn(IssueLbl, 1);
        issueGrid.Add(IssueLbl);
        IssueBar.Content = issueGrid;
        panel.Add(IssueBar);

        TabHost = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.End,
        };
        panel.Add(TabHost);

        BodyTab = new VerticalStackLayout { Spacing = 4 };
        BodyTitleLbl = new Label
        {
            Style = Res<Style>("BodyText"),
            FontSize = 12,
            TextColor = Res<Color>("SilkscreenDim"),
        };
        BodyTab.Add(BodyTitleLbl);

        SizeHost = new FlexLayout
        {
            Direction = FlexDirection.Column,
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Start,
        };

        WRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(96)),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8,
        };
        WLbl = new Label
        {
            Style = Res<Style>("BodyText"),
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
        };
        WRow.Add(WLbl);
        WSlider = new Slider
        {
            Minimum = 60,
            Maximum = 260,
            MinimumTrackColor = Res<Color>("Copper"),
            ThumbColor = Res<Color>("Copper"),
        };
        Grid.SetColumn(WSlider, 1);
        WSlider.ValueChanged += OnSizeChanged;
        WRow.Add(WSlider);
        SizeHost.Add(WRow);

        DRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(96)),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8,
        };
        DLbl = new Label
        {
            Style = Res<Style>("BodyText"),
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
        };
        DRow.Add(DLbl);
        DSlider = new Slider
        {
            Minimum = 60,
            Maximum = 200,
            MinimumTrackColor = Res<Color>("Copper"),
            ThumbColor = Res<Color>("Copper"),
        };
        Grid.SetColumn(DSlider, 1);
        DSlider.ValueChanged += OnSizeChanged;
        DRow.Add(DSlider);
        SizeHost.Add(DRow);

        HRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(96)),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8,
        };
        HLbl = new Label
        {
            Style = Res<Style>("BodyText"),
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
        };
        HRow.Add(HLbl);
        HSlider = new Slider
        {
            Minimum = 40,
            Maximum = 140,
            MinimumTrackColor = Res<Color>("Copper"),
            ThumbColor = Res<Color>("Copper"),
        };
        Grid.SetColumn(HSlider, 1);
        HSlider.ValueChanged += OnSizeChanged;
        HRow.Add(HSlider);
        SizeHost.Add(HRow);
        BodyTab.Add(SizeHost);

        BodyTab.Add(new Label
        {
            Style = Res<Style>("SilkLabel"),
            Text = "MATERIAL",
            Margin = new Thickness(0, 2, 0, 0),
        });
        MaterialHost = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.End,
        };
        BodyTab.Add(MaterialHost);
        ColorHost = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.End,
            IsVisible = false,
        };
        BodyTab.Add(ColorHost);
        panel.Add(BodyTab);

        BodiesTab = new FlexLayout
        {
            IsVisible = false,
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.End,
        };
        panel.Add(BodiesTab);
        PartsTab = new FlexLayout
        {
            IsVisible = false,
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.End,
        };
        panel.Add(PartsTab);
        RunInputs = new VerticalStackLayout
        {
            IsVisible = false,
            Spacing = 6,
        };
        panel.Add(RunInputs);
        PanelScroll.Content = panel;
        RootGrid.Add(PanelScroll);

        // ----- tool bar -----
        var toolBar = new Border
        {
            BackgroundColor = Res<Color>("BoardSurface"),
            StrokeThickness = 0,
            Padding = new Thickness(12, 6, 12, 4),
            HeightRequest = 56,
        };
        Grid.SetRow(toolBar, 3);
        Grid.SetColumnSpan(toolBar, 2);
        ToolScroll = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalOptions = LayoutOptions.Start,
        };
        ToolHost = new HorizontalStackLayout { VerticalOptions = LayoutOptions.Center };
        ToolScroll.Content = ToolHost;
        toolBar.Content = ToolScroll;
        RootGrid.Add(toolBar);

        // ----- sketch overlay -----
        SketchOverlay = new Grid
        {
            IsVisible = false,
            BackgroundColor = Res<Color>("BoardDeep"),
            Padding = new Thickness(14, 10, 14, 14),
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            RowSpacing = 8,
        };
        Grid.SetRow(SketchOverlay, 1);
        Grid.SetRowSpan(SketchOverlay, 3);
        Grid.SetColumnSpan(SketchOverlay, 2);

        var sketchHead = new VerticalStackLayout { Spacing = 2 };
        Grid.SetRow(sketchHead, 0);
        sketchHead.Add(new Label
        {
            Style = Res<Style>("SilkLabel"),
            Text = "DRAW & RAISE",
        });
        sketchHead.Add(new Label
        {
            Style = Res<Style>("TileTitle"),
            Text = "ارسم شكلك",
        });
        sketchHead.Add(new Label
        {
            Style = Res<Style>("BodyText"),
            FontSize = 12,
            TextColor = Res<Color>("SilkscreenDim"),
            Text = "الرسمة هتبقى أرضية المجسم والحيطة هتطلع لفوق حواليها — ولو عايزه واقف اقلبه لقدّام بعد ما يتعمل.",
        });
        SketchOverlay.Add(sketchHead);

        var sketchTools = new VerticalStackLayout { Spacing = 2 };
        Grid.SetRow(sketchTools, 1);
        SketchToolHost = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.End,
        };
        sketchTools.Add(SketchToolHost);
        PresetHost = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.End,
        };
        sketchTools.Add(PresetHost);
        SketchOverlay.Add(sketchTools);

        var sketchFrame = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
        };
        Grid.SetRow(sketchFrame, 2);
        sketchFrame.SetValue(Border.StrokeProperty, Res<object>("TraceLine"));
        sketchFrame.StrokeThickness = 1;
        sketchFrame.BackgroundColor = Res<Color>("BoardSurface");
        SketchView = new GraphicsView { FlowDirection = FlowDirection.LeftToRight };
        SketchView.StartInteraction += OnSketchStart;
        SketchView.DragInteraction += OnSketchDrag;
        SketchView.EndInteraction += OnSketchEnd;
        sketchFrame.Content = SketchView;
        SketchOverlay.Add(sketchFrame);

        SketchMsg = new Label
        {
            Style = Res<Style>("BodyText"),
            FontSize = 12,
            TextColor = Res<Color>("SilkscreenDim"),
        };
        Grid.SetRow(SketchMsg, 3);
        SketchOverlay.Add(SketchMsg);

        SketchActions = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.End,
        };
        Grid.SetRow(SketchActions, 4);
        SketchOverlay.Add(SketchActions);
        RootGrid.Add(SketchOverlay);

        Content = RootGrid;
    }
}
