/*
 * Holds the page's controls as plain fields (buttons, panels, labels, the Lego canvas and the part
 * panels), so the handlers in the other partial files can reach them by name.
 */
using CylaRex.Canvas.Robot;

namespace CylaRex.Views;

// Named elements that RobotBuilderPage.Layout.cs builds and registers.
public partial class RobotBuilderPage
{
    private Button View3DBtn, HintBtn, LeftToolsToggle, RightToolsToggle, ValidateBtn, StartBtn;
    private Border CircuitRefPanelBuilder, ChallengeInfoCard, LeftToolsPanel, RightToolsPanel;
    private Image CircuitRefImgBuilder;
    private Label CircuitScoreLbl, ChallengeTitleLbl, ChallengeDescLbl, ConfigSummaryLbl;
    private LegoBuilderCanvasView LegoCanvas;
    private FlexLayout ChassisColorPanel, WheelColorPanel;
    private VerticalStackLayout ShapePanel, ElectronicsPanel;
}
