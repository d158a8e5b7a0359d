/*
 * Lets the user assemble a robot by choosing the chassis and wheel colors, the chassis shape and
 * the electronics, and by placing parts on a 2D canvas or in a 3D web preview docked above a part
 * palette. Every control changes the one shared `_config`, so each tap rebuilds its panel to move
 * the highlight and then redraws the canvas and sends the config to the 3D view. The page can be
 * built in three ways: from a seed or challenge, in gameplay mode with code blocks and a circuit
 * screenshot, or through `ForTeam`, which also adds a team bar. Every constructor calls
 * `InitializeComponent` before `SetupLegoCanvas`, because the 3D view and the palette are inserted
 * next to `LegoCanvas` inside its parent `Grid`.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Canvas.Robot;
using CylaRex.Helpers;
using CylaRex.Models.Robot;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class RobotBuilderPage : ContentPage
{
    /// <summary>
    /// Set only by `ForTeam`. When it is null, leaving the page sends nothing.
    /// </summary>
    private TeamBuildBar? _teamBar;
    /// <summary>
    /// The page edits a clone of the seed, or a fresh config with empty slots, and the team's pins
    /// replace any pins the seed carried. The bar's callback clones the current config each time it
    /// is invoked, so every send reflects the latest edits.
    /// </summary>
    public static RobotBuilderPage ForTeam(TeamBuildSession session, RobotConfig? seed, CircuitPinMap? teamPins)
    {
        var c = seed?.Clone() ?? new RobotConfig { Slots = RobotConfig.EmptySlots() };
        c.CircuitPins = teamPins?.Clone();
        // A null challenge keeps the challenge card hidden and the Validate button in its default
        // state.
        var page = new RobotBuilderPage(null, c);
        page._teamBar = new TeamBuildBar(session, () => page._config.Clone());
        if (page.Content is Grid root)
        {
            // Spans every row, with a minimum of 1 so that a grid with no row definitions still
            // gets a valid span.
            Grid.SetRowSpan(page._teamBar, System.Math.Max(1, root.RowDefinitions.Count));
            root.Children.Add(page._teamBar);
        }
        return page;
    }
    protected override async void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // `NavigatedFrom` also fires when another page is pushed on top. The stack check limits
        // the send to the case where this page has actually been removed. Failures are swallowed
        // because an exception escaping an `async void` method cannot be caught by any caller.
        if (_teamBar != null && !Navigation.NavigationStack.Contains(this))
        { try { await _teamBar.SendAsync(false); } catch { } }  // send only when leaving the screen
    }
    public RobotBuilderPage(Challenge? challenge = null) : this(challenge, null) { }

    private bool _is3D = true; // المعاينة الحية الافتراضية ثلاثية الأبعاد
    private readonly Models.Robot.Challenge? _challenge;
    private readonly Models.Robot.RobotConfig _config;
    private readonly List<Engine.CodeBlock>? _codeBlocks;
    private readonly List<string>? _elseAdded;
    private readonly int _circuitScore;
    private readonly string? _circuitScreenshotPath;
    private Robot3DView? _view3d;
    private readonly Dictionary<string, Border> _paletteTiles = new();
    private View? _palette3d;
    private Label? _paletteHint;
    private string? _armed;          // armed tool: a palette item or the delete tool
    private const string DeleteTool = "Delete";
    private bool _slotSheetOpen;

    public RobotBuilderPage(Models.Robot.Challenge? challenge, Models.Robot.RobotConfig? seed)
    {
        InitializeComponent();
        // The config is chosen in order: the seed, then a clone of the challenge's required
        // config, then a new default config. Unlike gameplay mode, this path does not fill empty
        // slots itself.
        _challenge = challenge; _config = seed ?? challenge?.RequiredConfig?.Clone() ?? new Models.Robot.RobotConfig();

        if (challenge != null)
        {
            ChallengeInfoCard.IsVisible = true;
            ChallengeTitleLbl.Text = challenge.Title + "  —  " + challenge.TitleAr;
            ChallengeDescLbl.Text = challenge.Description + "\n" + challenge.DescAr;
        }

        SetupLegoCanvas();
        BuildSkinPanels();
        UpdateSummary();
        SetupZoom();
    }

    // ═══ Gameplay mode ═══
    public RobotBuilderPage(Models.Robot.Challenge challenge,
        List<Engine.CodeBlock> codeBlocks, int circuitScore, string? circuitScreenshotPath,
        List<string>? elseAdded = null, Models.Robot.CircuitPinMap? circuitPins = null)
    {
        InitializeComponent();
        _challenge = challenge;
        _codeBlocks = codeBlocks;
        _circuitScore = circuitScore;
        _circuitScreenshotPath = circuitScreenshotPath;
        _elseAdded = elseAdded;
        // Gameplay always starts from empty slots and keeps the circuit pins passed in from the
        // circuit step.
        _config = new Models.Robot.RobotConfig { Slots = Models.Robot.RobotConfig.EmptySlots(), CircuitPins = circuitPins };

        ChallengeInfoCard.IsVisible = true;
        ChallengeTitleLbl.Text = challenge.Title + "  —  " + challenge.TitleAr;
        ChallengeDescLbl.Text = challenge.Description + "\n" + challenge.DescAr;

        // The reference panel and the score label are filled only when a path is given and the
        // file exists. Otherwise the score label keeps its default text.
        if (circuitScreenshotPath != null && System.IO.File.Exists(circuitScreenshotPath))
        {
            CircuitRefImgBuilder.Source = ImageSource.FromFile(circuitScreenshotPath);
            CircuitRefPanelBuilder.IsVisible = true;
            CircuitScoreLbl.Text = $"الدائرة: {circuitScore}/10";
        }

        // Gameplay mode swaps the Start button for Validate.
        ValidateBtn.IsVisible = true;
        StartBtn.IsVisible = false;

        SetupLegoCanvas();
        BuildSkinPanels();
        UpdateSummary();
        SetupZoom();
    }

    private void BuildSkinPanels()
    {
        // ── Chassis color ──
        ChassisColorPanel.Children.Clear();
        // A null color means the default swatch. The case-insensitive comparison below lets
        // "#2a3a5a" also mark that swatch as active.
        var curChassis = _config.ChassisColorHex ?? "#2A3A5A";
        foreach (var (hex, name) in ChassisColors)
        {
            bool active = hex.Equals(curChassis, System.StringComparison.OrdinalIgnoreCase);
            var swatch = new Border
            {
                WidthRequest = 22, HeightRequest = 22, Margin = 2,
                BackgroundColor = Color.FromArgb(hex),
                StrokeThickness = active ? 2.5 : 1,
                Stroke = active ? Colors.White : Theme.TraceLine,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 11 },
            };
            var captured = hex;
            // Picking the default swatch stores null rather than its hex, so the config carries no
            // override. The panels are then rebuilt to move the white ring, and both views are
            // redrawn.
            swatch.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { _config.ChassisColorHex = captured == "#2A3A5A" ? null : captured; BuildSkinPanels(); RefreshViews(); }),
            });
            ChassisColorPanel.Children.Add(swatch);
        }
        // ── Wheel color ──
        WheelColorPanel.Children.Clear();
        var curWheel = _config.WheelColorHex ?? "#2A2A2A";
        foreach (var (hex, name) in WheelColors)
        {
            bool active = hex.Equals(curWheel, System.StringComparison.OrdinalIgnoreCase);
            var swatch = new Border
            {
                WidthRequest = 22, HeightRequest = 22, Margin = 2,
                BackgroundColor = Color.FromArgb(hex),
                StrokeThickness = active ? 2.5 : 1,
                Stroke = active ? Colors.White : Theme.TraceLine,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 11 },
            };
            var captured = hex;
            // Works the same way as the chassis swatches, with its own default hex mapped back to
            // null.
            swatch.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { _config.WheelColorHex = captured == "#2A2A2A" ? null : captured; BuildSkinPanels(); RefreshViews(); }),
            });
            WheelColorPanel.Children.Add(swatch);
        }
        // ── Chassis shape ──
        ShapePanel.Children.Clear();
        foreach (var (id, icon, name) in ShapeOptions)
        {
            // Exact, case-sensitive match against the shape ids.
            bool active = id == _config.ChassisShape;
            var btn = new Border
            {
                Padding = new Thickness(8, 6),
                BackgroundColor = active ? Color.FromArgb("#1F4E8C") : Theme.BoardRaised,
                StrokeThickness = 1, Stroke = active ? Color.FromArgb("#58A6FF") : Theme.TraceLine,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                HorizontalOptions = LayoutOptions.Fill,
            };
            btn.Content = new Label { Text = icon + " " + name, TextColor = active ? Colors.White : Theme.SilkscreenDim, FontSize = 11 };
            var capturedId = id;
            btn.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { _config.ChassisShape = capturedId; BuildSkinPanels(); RefreshViews(); }),
            });
            ShapePanel.Children.Add(btn);
        }

        // Chained here, so every color or shape tap also rebuilds the electronics rows.
        BuildElectronicsPanel();
    }

    private void BuildElectronicsPanel()
    {
        ElectronicsPanel.Children.Clear();

        // These picks keep one rule: line array "A" exists only with Nano. Switching to UNO while
        // "A" is set falls back to "RC", and picking 8A below forces Nano on.
        AddChoiceRow("اللوحة",
            ("UNO", !_config.Nano, () => { _config.Nano = false; if (_config.LineArray == "A") _config.LineArray = "RC"; }),
            ("NANO", _config.Nano, () => { _config.Nano = true; }));

        // Any driver value other than "BTS7960" shows L298N as active, including null or unknown
        // values.
        AddChoiceRow("الدرايفر",
            ("L298N", _config.Driver != "BTS7960", () => _config.Driver = "L298N"),
            ("BTS7960", _config.Driver == "BTS7960", () => _config.Driver = "BTS7960"));

        AddChoiceRow("حساس الخط QTR-8",
            ("8RC", _config.LineArray != "A", () => _config.LineArray = "RC"),
            ("8A", _config.LineArray == "A", () => { _config.LineArray = "A"; _config.Nano = true; }));

        // The hint appears only while the "A" array is selected. After a switch to UNO it is never
        // shown, because that pick clears "A".
        if (_config.LineArray == "A")
        {
            ElectronicsPanel.Children.Add(new Label
            {
                Text = "8A محتاج نانو (٨ أطراف تناظرية)",
                FontSize = 10,
                TextColor = Theme.SilkscreenDim,
            });
        }
    }

    /// <summary>صف اختيار — option items are (label, isActive, pick) tuples.</summary>
    private void AddChoiceRow(string title, params (string label, bool active, Action pick)[] options)
    {
        ElectronicsPanel.Children.Add(new Label { Text = title, FontSize = 10, TextColor = Theme.SilkscreenDim });
        var row = new Grid { ColumnSpacing = 4 };
        // Each option gets an equal star-sized column, so two options each take half the width.
        for (int i = 0; i < options.Length; i++)
        {
            var (label, active, act) = options[i];
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var btn = new Border
            {
                Padding = new Thickness(2, 6),
                BackgroundColor = active ? Color.FromArgb("#1F4E8C") : Theme.BoardRaised,
                StrokeThickness = 1, Stroke = active ? Color.FromArgb("#58A6FF") : Theme.TraceLine,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Content = new Label
                {
                    Text = label, FontSize = 10, FontFamily = "Mono",
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = active ? Colors.White : Theme.SilkscreenDim,
                },
            };
            // Runs the pick first, then rebuilds only the electronics rows and the summary and
            // redraws the views, so the skin panels are left untouched.
            btn.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { act(); BuildElectronicsPanel(); UpdateSummary(); RefreshViews(); }),
            });
            Grid.SetColumn(btn, i);
            row.Children.Add(btn);
        }
        ElectronicsPanel.Children.Add(row);
    }

    // ═══ Lego Canvas setup ═══
    private void SetupLegoCanvas()
    {
        LegoCanvas.Config = _config;
        // A placement plays the snap sound, while a removal (next line) does not. Both update the
        // summary and send the config to the 3D view, which is a no-op while the 3D view is
        // absent.
        LegoCanvas.PiecePlaced += (type, slot) =>
        {
            SoundService.PlaySnap();
            UpdateSummary();
            _view3d?.SetRobot(_config, true);
        };
        LegoCanvas.PieceRemoved += slot => { UpdateSummary(); _view3d?.SetRobot(_config, true); };
        Setup3D();
    }

    private void Setup3D()
    {
        // When the canvas is not a direct child of a `Grid`, no 3D view or palette is created.
        // `_view3d` and `_palette3d` then stay null, and the `?.` and null-checked calls elsewhere
        // skip them.
        if (LegoCanvas.Parent is not Grid parent) return;
        _view3d = new Robot3DView("build");
        // Inserted right after the canvas in the child order, with the palette after it. This is
        // why the canvas must already be in place.
        parent.Children.Insert(parent.Children.IndexOf(LegoCanvas) + 1, _view3d.Web);

        _view3d.SlotTapped += OnSlot3DTapped;

        // Sends the initial config before the toggle below hides or shows the web view.
        _view3d.SetRobot(_config, true);

        // palette docked under the 3D view
        _palette3d = BuildPalette3D();
        parent.Children.Insert(parent.Children.IndexOf(_view3d.Web) + 1, _palette3d);

        // تظهر المعاينة ثلاثية الأبعاد افتراضياً
        Apply3DMode();
    }

    private void Apply3DMode()
    {
        // The canvas's own 3D mode is always turned off; the toggle only swaps which view is
        // visible. The button shows the mode it would switch to, so it reads "2D" while 3D is
        // showing.
        LegoCanvas.Is3DMode = false;
        LegoCanvas.IsVisible = !_is3D;
        if (_view3d != null) _view3d.Web.IsVisible = _is3D;
        if (_palette3d != null) _palette3d.IsVisible = _is3D;
        View3DBtn.Text = _is3D ? "2D" : "3D";
    }

    private void RefreshViews()
    {
        // Both views are refreshed on every change, even the one that is hidden, so toggling never
        // shows a stale robot.
        LegoCanvas.Invalidate();
        _view3d?.SetRobot(_config, true);
    }

    /// <summary>Slot rules: which component types fit a slot.</summary>
    private static bool Fits(string type, SlotPosition pos) => type switch
    {
        "IR" or "Ultrasonic" or "QTR8" => RobotConfig.IsSensorSlot(pos),
        "DcMotor" => pos is SlotPosition.LeftWheel or SlotPosition.RightWheel,
        "ArduinoL298N" => pos is SlotPosition.Top,
        "CasterWheel" => pos is SlotPosition.Caster,
        _ => false,
    };

    /// <summary>Non-fixed board slots matching a palette tool — the delete tool
    /// targets the occupied ones instead.</summary>
    private System.Collections.Generic.IEnumerable<SlotPosition> TargetsFor(string type) =>
        _config.Slots.Where(s => !s.IsFixed && (type == DeleteTool ? s.ComponentType != null : Fits(type, s.Position)))
            .Select(s => s.Position);
}
