/*
 * Declares the control fields shared by the page's partial files, such as the sliders
 * OnSizeChanged reads and the pick card ShowPick fills.
 */
namespace CylaRex.Views;

// The elements Builder3DLabPage builds in code (Builder3DLabPage.Layout.cs InitializeComponent) and keeps for later use.
public partial class Builder3DLabPage
{
    Grid RootGrid, SketchOverlay, WRow, DRow, HRow;
    HybridWebView Web;
    Label StatsLbl, BodyTitleLbl, ErrorLbl, IssueLbl, WLbl, DLbl, HLbl, FloatRunGlyph,
          PickTitle, PickBody, PickSilk, PickHint, PickToggleGlyph, SketchMsg;
    Border FloatRun, IssueBar, PickCard, PickToggle;
    FlexLayout BodiesTab, PartsTab, ColorHost, MaterialHost, PickActions, PresetHost, SizeHost,
               SketchActions, SketchToolHost, TabHost;
    VerticalStackLayout BodyTab, PickDetails, RunInputs;
    HorizontalStackLayout ToolHost;
    ScrollView PanelScroll, ToolScroll;
    /// <summary>
    /// WSlider carries a cylinder's diameter and any other body's width, while DSlider is hidden
    /// for cylinders and drawn profiles.
    /// </summary>
    Slider WSlider, DSlider, HSlider;
    GraphicsView SketchView;
}
