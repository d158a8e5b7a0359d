using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using CylaRex.Canvas.Robot;
#nullable disable

namespace CylaRex.Views {
public partial class RobotBuilderPage : ContentPage {

    [System.Diagnostics.CodeAnalysis.MemberNotNull("View3DBtn")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("HintBtn")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("CircuitRefPanelBuilder")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("CircuitRefImgBuilder")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("CircuitScoreLbl")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("ChallengeInfoCard")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("ChallengeTitleLbl")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("ChallengeDescLbl")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("LegoCanvas")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("LeftToolsPanel")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("ChassisColorPanel")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("WheelColorPanel")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("LeftToolsToggle")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("RightToolsToggle")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("RightToolsPanel")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("ShapePanel")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("ElectronicsPanel")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("ConfigSummaryLbl")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("ValidateBtn")]
    [System.Diagnostics.CodeAnalysis.MemberNotNull("StartBtn")]
    private void InitializeComponent() {
        Microsoft.Maui.Controls.Internals.INameScope nameScope =
            Microsoft.Maui.Controls.Internals.NameScope.GetNameScope(this) ?? new Microsoft.Maui.Controls.Internals.NameScope();
        Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, nameScope);

        void Register(string name, Element element) {
            nameScope.RegisterName(name, element);
            if (element.StyleId == null)
                element.StyleId = name;
        }

        NavigationPage.SetHasNavigationBar(this, false);
        BackgroundColor = ResourceColor("BoardDeep");

        var rootGrid = new Grid {
            RowDefinitions = {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            Padding = new Thickness(0)
        };

        // Header
        var headerGrid = new Grid {
            Padding = new Thickness(16, 18, 16, 10),
            BackgroundColor = ResourceColor("BoardSurface"),
            ColumnDefinitions = {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        Grid.SetRow(headerGrid, 0);

        var backButton = new Button {
            Text = "←",
            TextColor = ResourceColor("Teal"),
            BackgroundColor = Colors.Transparent,
            FontSize = 22,
            WidthRequest = 44,
            HeightRequest = 44
        };
        backButton.Clicked += OnBackClicked;
        Grid.SetColumn(backButton, 0);
        headerGrid.Children.Add(backButton);

        var titleLabel = new Label {
            Text = "🤖  بناء الروبوت",
            TextColor = Colors.White,
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(titleLabel, 1);
        headerGrid.Children.Add(titleLabel);

        var headerButtons = new HorizontalStackLayout { Spacing = 6 };
        Grid.SetColumn(headerButtons, 2);

        View3DBtn = new Button {
            Text = "3D",
            BackgroundColor = ResourceColor("BoardRaised"),
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 8,
            WidthRequest = 50,
            HeightRequest = 36
        };
        Register("View3DBtn", View3DBtn);
        View3DBtn.Clicked += OnToggle3DClicked;
        headerButtons.Children.Add(View3DBtn);

        HintBtn = new Button {
            Text = "💡",
            BackgroundColor = ResourceColor("BoardRaised"),
            TextColor = ResourceColor("Amber"),
            FontSize = 12,
            CornerRadius = 8,
            WidthRequest = 40,
            HeightRequest = 36
        };
        Register("HintBtn", HintBtn);
        HintBtn.Clicked += OnHintClicked;
        headerButtons.Children.Add(HintBtn);

        headerGrid.Children.Add(headerButtons);
        rootGrid.Children.Add(headerGrid);

        // Body
        var bodyGrid = new Grid {
            ColumnDefinitions = {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            }
        };
        Grid.SetRow(bodyGrid, 1);

        // Circuit reference panel
        CircuitRefPanelBuilder = new Border {
            IsVisible = false,
            WidthRequest = 270,
            BackgroundColor = ResourceColor("BoardSurface"),
            StrokeThickness = 1,
            VerticalOptions = LayoutOptions.Fill,
            Stroke = new SolidColorBrush(ResourceColor("Teal"))
        };
        Register("CircuitRefPanelBuilder", CircuitRefPanelBuilder);
        Grid.SetColumn(CircuitRefPanelBuilder, 0);

        var circuitRefStack = new VerticalStackLayout { Spacing = 0 };

        var circuitRefHeader = new Grid {
            Padding = new Thickness(10, 8),
            BackgroundColor = ResourceColor("BoardRaised"),
            ColumnDefinitions = {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        circuitRefHeader.Children.Add(new Label {
            Text = "🔌 الدائرة (مرجع)",
            TextColor = ResourceColor("Teal"),
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        });
        var closeCircuitRefButton = new Button {
            Text = "✕",
            TextColor = ResourceColor("SilkscreenDim"),
            BackgroundColor = Colors.Transparent,
            FontSize = 14,
            WidthRequest = 30,
            HeightRequest = 30,
            Padding = new Thickness(0)
        };
        Grid.SetColumn(closeCircuitRefButton, 1);
        closeCircuitRefButton.Clicked += OnCloseCircuitRefBuilder;
        circuitRefHeader.Children.Add(closeCircuitRefButton);
        circuitRefStack.Children.Add(circuitRefHeader);

        CircuitRefImgBuilder = new Image {
            Aspect = Aspect.AspectFit,
            HeightRequest = 220,
            BackgroundColor = ResourceColor("BoardDeep")
        };
        Register("CircuitRefImgBuilder", CircuitRefImgBuilder);
        circuitRefStack.Children.Add(new Border {
            Margin = new Thickness(6),
            StrokeThickness = 1,
            Stroke = new SolidColorBrush(ResourceColor("TraceLine")),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            Content = CircuitRefImgBuilder
        });

        circuitRefStack.Children.Add(new Label {
            Text = "الدائرة المصمَّمة",
            TextColor = ResourceColor("SilkscreenFaint"),
            FontSize = 10,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 6)
        });

        CircuitScoreLbl = new Label {
            Text = "الدائرة: 0/10",
            TextColor = ResourceColor("Led"),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center
        };
        Register("CircuitScoreLbl", CircuitScoreLbl);
        circuitRefStack.Children.Add(new Border {
            Margin = new Thickness(8, 0, 8, 12),
            Padding = new Thickness(8, 5),
            BackgroundColor = ResourceColor("LedSoft"),
            StrokeThickness = 1,
            Stroke = new SolidColorBrush(ResourceColor("Led")),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            Content = CircuitScoreLbl
        });

        var stagesStack = new VerticalStackLayout { Spacing = 4 };
        stagesStack.Children.Add(new Label {
            Text = "المراحل",
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 10,
            HorizontalOptions = LayoutOptions.Center
        });
        stagesStack.Children.Add(new Label {
            Text = "① الدائرة ✓",
            TextColor = ResourceColor("Led"),
            FontSize = 11,
            HorizontalOptions = LayoutOptions.Center
        });
        stagesStack.Children.Add(new Label {
            Text = "② البناء  ◀",
            TextColor = ResourceColor("Amber"),
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center
        });
        stagesStack.Children.Add(new Label {
            Text = "③ التنفيذ",
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 11,
            HorizontalOptions = LayoutOptions.Center
        });
        circuitRefStack.Children.Add(new Border {
            Margin = new Thickness(8, 0, 8, 10),
            Padding = new Thickness(8, 5),
            BackgroundColor = ResourceColor("BoardSurface"),
            StrokeThickness = 1,
            Stroke = new SolidColorBrush(ResourceColor("TraceLine")),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            Content = stagesStack
        });

        CircuitRefPanelBuilder.Content = circuitRefStack;
        bodyGrid.Children.Add(CircuitRefPanelBuilder);

        // Builder area
        var builderGrid = new Grid {
            RowDefinitions = {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };
        Grid.SetColumn(builderGrid, 1);

        ChallengeTitleLbl = new Label {
            TextColor = ResourceColor("Amber"),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        };
        Register("ChallengeTitleLbl", ChallengeTitleLbl);

        ChallengeDescLbl = new Label {
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 12
        };
        Register("ChallengeDescLbl", ChallengeDescLbl);

        var challengeStack = new VerticalStackLayout { Spacing = 3 };
        challengeStack.Children.Add(ChallengeTitleLbl);
        challengeStack.Children.Add(ChallengeDescLbl);

        ChallengeInfoCard = new Border {
            IsVisible = false,
            Padding = new Thickness(10, 8),
            StrokeThickness = 1,
            Stroke = new SolidColorBrush(ResourceColor("Amber")),
            Margin = new Thickness(8, 6, 8, 0),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Background = new LinearGradientBrush {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops = {
                    new GradientStop(ResourceColor("CopperSoft"), 0f),
                    new GradientStop(ResourceColor("AmberSoft"), 1f)
                }
            },
            Content = challengeStack
        };
        Register("ChallengeInfoCard", ChallengeInfoCard);
        Grid.SetRow(ChallengeInfoCard, 0);
        builderGrid.Children.Add(ChallengeInfoCard);

        var canvasGrid = new Grid();
        Grid.SetRow(canvasGrid, 1);

        LegoCanvas = new LegoBuilderCanvasView {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            BackgroundColor = ResourceColor("BoardDeep")
        };
        Register("LegoCanvas", LegoCanvas);
        canvasGrid.Children.Add(LegoCanvas);

        // Left tools
        var leftToolsRow = new HorizontalStackLayout {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Spacing = 0,
            InputTransparent = false
        };

        ChassisColorPanel = new FlexLayout {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Row
        };
        Register("ChassisColorPanel", ChassisColorPanel);

        WheelColorPanel = new FlexLayout {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Row
        };
        Register("WheelColorPanel", WheelColorPanel);

        var leftToolsStack = new VerticalStackLayout { Spacing = 6 };
        leftToolsStack.Children.Add(new Label {
            Text = "🎨 الهيكل",
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 11
        });
        leftToolsStack.Children.Add(ChassisColorPanel);
        leftToolsStack.Children.Add(new Label {
            Text = "⚙ العجلات",
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0)
        });
        leftToolsStack.Children.Add(WheelColorPanel);

        LeftToolsPanel = new Border {
            WidthRequest = 138,
            BackgroundColor = new Color(0.02745098f, 0.08627451f, 0.21960784f, 0.9019608f),
            Padding = new Thickness(8, 8),
            StrokeThickness = 1,
            Stroke = new SolidColorBrush(ResourceColor("TraceLine")),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(0, 12, 12, 0) },
            Content = leftToolsStack
        };
        Register("LeftToolsPanel", LeftToolsPanel);
        leftToolsRow.Children.Add(LeftToolsPanel);

        LeftToolsToggle = new Button {
            Text = "◀",
            TextColor = ResourceColor("Teal"),
            BackgroundColor = new Color(0.02745098f, 0.08627451f, 0.21960784f, 0.8f),
            FontSize = 12,
            Padding = new Thickness(0),
            CornerRadius = 8,
            WidthRequest = 22,
            HeightRequest = 56,
            VerticalOptions = LayoutOptions.Center
        };
        Register("LeftToolsToggle", LeftToolsToggle);
        LeftToolsToggle.Clicked += OnToggleLeftTools;
        leftToolsRow.Children.Add(LeftToolsToggle);

        canvasGrid.Children.Add(leftToolsRow);

        // Right tools
        var rightToolsRow = new HorizontalStackLayout {
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Spacing = 0,
            InputTransparent = false
        };

        RightToolsToggle = new Button {
            Text = "▶",
            TextColor = ResourceColor("Teal"),
            BackgroundColor = new Color(0.02745098f, 0.08627451f, 0.21960784f, 0.8f),
            FontSize = 12,
            Padding = new Thickness(0),
            CornerRadius = 8,
            WidthRequest = 22,
            HeightRequest = 56,
            VerticalOptions = LayoutOptions.Center
        };
        Register("RightToolsToggle", RightToolsToggle);
        RightToolsToggle.Clicked += OnToggleRightTools;
        rightToolsRow.Children.Add(RightToolsToggle);

        ShapePanel = new VerticalStackLayout { Spacing = 4 };
        Register("ShapePanel", ShapePanel);

        ElectronicsPanel = new VerticalStackLayout { Spacing = 4 };
        Register("ElectronicsPanel", ElectronicsPanel);

        var rightToolsStack = new VerticalStackLayout { Spacing = 6 };
        rightToolsStack.Children.Add(new Label {
            Text = "📐 الشكل",
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 11
        });
        rightToolsStack.Children.Add(ShapePanel);
        rightToolsStack.Children.Add(new Label {
            Text = "🧠 الإلكترونيات",
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0)
        });
        rightToolsStack.Children.Add(ElectronicsPanel);

        RightToolsPanel = new Border {
            WidthRequest = 120,
            BackgroundColor = new Color(0.02745098f, 0.08627451f, 0.21960784f, 0.9019608f),
            Padding = new Thickness(8, 8),
            StrokeThickness = 1,
            Stroke = new SolidColorBrush(ResourceColor("TraceLine")),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12, 0, 0, 12) },
            Content = rightToolsStack
        };
        Register("RightToolsPanel", RightToolsPanel);
        rightToolsRow.Children.Add(RightToolsPanel);

        canvasGrid.Children.Add(rightToolsRow);
        builderGrid.Children.Add(canvasGrid);
        bodyGrid.Children.Add(builderGrid);
        rootGrid.Children.Add(bodyGrid);

        // Footer
        var footerBorder = new Border {
            Padding = new Thickness(16, 8),
            BackgroundColor = ResourceColor("BoardSurface")
        };
        Grid.SetRow(footerBorder, 2);

        var footerStack = new VerticalStackLayout { Spacing = 6 };

        var footerGrid = new Grid {
            ColumnDefinitions = {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };

        var summaryGrid = new Grid { VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(summaryGrid, 0);
        ConfigSummaryLbl = new Label {
            TextColor = ResourceColor("SilkscreenDim"),
            FontSize = 12
        };
        Register("ConfigSummaryLbl", ConfigSummaryLbl);
        summaryGrid.Children.Add(ConfigSummaryLbl);
        footerGrid.Children.Add(summaryGrid);

        ValidateBtn = new Button {
            Text = "✓ تحقق من البناء",
            TextColor = Colors.White,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 22,
            Padding = new Thickness(20, 10),
            IsVisible = false,
            Background = new LinearGradientBrush {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                GradientStops = {
                    new GradientStop(ResourceColor("Amber"), 0f),
                    new GradientStop(ResourceColor("Copper"), 1f)
                }
            }
        };
        Register("ValidateBtn", ValidateBtn);
        Grid.SetColumn(ValidateBtn, 1);
        ValidateBtn.Clicked += OnValidateBuild;
        footerGrid.Children.Add(ValidateBtn);

        StartBtn = new Button {
            Text = "▶  START",
            TextColor = Colors.White,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 22,
            Padding = new Thickness(24, 10),
            Background = new LinearGradientBrush {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                GradientStops = {
                    new GradientStop(ResourceColor("Led"), 0f),
                    new GradientStop(ResourceColor("Led"), 1f)
                }
            }
        };
        Register("StartBtn", StartBtn);
        Grid.SetColumn(StartBtn, 2);
        StartBtn.Clicked += OnStartClicked;
        footerGrid.Children.Add(StartBtn);

        footerStack.Children.Add(footerGrid);
        footerBorder.Content = footerStack;
        rootGrid.Children.Add(footerBorder);

        Content = rootGrid;
    }

    private static Color ResourceColor(string key) {
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
            return value as Color;
        return null;
    }
}
}
