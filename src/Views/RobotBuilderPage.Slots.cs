/*
 * Builds the robot-assembly screen's part tray and handles every edit to the robot's slots. A part
 * or tool is armed from the tray with Arm, and then a tap on a 3D slot either mounts it, deletes
 * what is there, or, with nothing armed, opens an action sheet of parts that suit that position.
 * Mount keeps the sensor row consistent and plays a snap sound, and after each edit the summary
 * label and the views are refreshed. OnValidateBuild checks the required parts, scores the build
 * against the challenge, saves a snapshot of the robot and passes everything on to the simulation
 * page.
 */
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models.Robot;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class RobotBuilderPage
{
    // ==================== 3D BUILD PALETTE ====================

    private View BuildPalette3D()
    {
        // Holds one tile per part; it sits in a horizontal ScrollView below, so a long tray
        // scrolls instead of overflowing.
        var row = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Center };

        foreach (var (type, icon, name, badge) in PaletteParts)
        {
            // The delete tool always gets a tile, but a part gets one only when at least one
            // non-fixed slot fits it, so _paletteTiles holds only the tiles that were actually
            // shown.
            if (type != DeleteTool && !_config.Slots.Any(s => !s.IsFixed && Fits(type, s.Position))) continue;
            var tile = new Border
            {
                Padding = new Thickness(10, 8),
                WidthRequest = 76,
                BackgroundColor = Theme.BoardRaised,
                Stroke = new SolidColorBrush(Theme.TraceLine),
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Content = new VerticalStackLayout
                {
                    Spacing = 4,
                    Children =
                    {
                        Theme.IconChip(icon, Theme.Copper, Theme.CopperSoft, 34, 16),
            new Label { Text = name, FontSize = 12, TextColor = Theme.Silkscreen,
                HorizontalTextAlignment = TextAlignment.Center },
            Theme.Silk(badge)
                    }
                }
            };
            ((View)((VerticalStackLayout)tile.Content).Children[0]).HorizontalOptions = LayoutOptions.Center;
            ((Label)((VerticalStackLayout)tile.Content).Children[2]).HorizontalTextAlignment = TextAlignment.Center;

            // The tap handler needs this tile's own type so that it can compare it with _armed.
            var captured = type;
            var tap = new TapGestureRecognizer();
            // Tapping the tile that is already armed disarms it; tapping any other tile arms that
            // one instead.
            tap.Tapped += (_, _) => Arm(_armed == captured ? null : captured);
            tile.GestureRecognizers.Add(tap);
            _paletteTiles[type] = tile;
            row.Children.Add(tile);
        }

        // Assigned before Arm(null) runs below, so the initial hint text is set on it.
        _paletteHint = new Label
        {
            FontSize = 12,
            TextColor = Theme.SilkscreenDim,
            HorizontalTextAlignment = TextAlignment.Center
        };

        // Tiles and hint share one rounded bar anchored to the bottom centre of the view.
        var bar = new Border
        {
            Padding = new Thickness(10, 8),
            Margin = new Thickness(8, 0, 8, 8),
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.Center,
            BackgroundColor = Color.FromArgb("#E6071638"),
            Stroke = new SolidColorBrush(Theme.TraceLine),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    _paletteHint,
                    new ScrollView
                    {
                        Orientation = ScrollOrientation.Horizontal,
                        Content = row
                    }
                }
            }
        };

        // Puts every tile in its inactive style and shows the hint for the unarmed state.
        Arm(null);
        return bar;
    }

    // Arm a part/tool from the tray (null disarms), update tile highlights,
    // status text and the ring highlight on the model.
    private void Arm(string? type)
    {
        _armed = type;
        foreach (var (t, border) in _paletteTiles)
        {
            // At most one tile matches the armed type; every other tile is reset to the normal
            // stroke and background.
            var active = t == type;
            border.Stroke = new SolidColorBrush(active ? Theme.Copper : Theme.TraceLine);
            border.StrokeThickness = active ? 2 : 1;
            border.BackgroundColor = active ? Theme.CopperSoft : Theme.BoardRaised;
        }
        if (_paletteHint is not null)
            _paletteHint.Text = type switch
            {
                DeleteTool => "المس القطعة التي تريد إزالتها",
                null => "اختر قطعة، ثم المس مكانها المضيء على الروبوت",
                _ => "المس دائرة مضيئة لتركيب القطعة — أو المس القطعة مرة أخرى للإلغاء",
            };
        // With nothing armed the ring highlight is cleared; otherwise the model lights up the
        // targets TargetsFor returns for that type.
        _view3d?.Highlight(type is null ? null : TargetsFor(type));
    }

    /// <summary>
    /// Any position without its own name falls back to the enum name.
    /// </summary>
    private static string SlotNameAr(SlotPosition p) => p switch
    {
        SlotPosition.FrontFarLeft => "أقصى يسار المقدّمة",
        SlotPosition.FrontLeft => "يسار المقدّمة",
        SlotPosition.FrontCenter => "منتصف المقدّمة",
        SlotPosition.FrontRight => "يمين المقدّمة",
        SlotPosition.FrontFarRight => "أقصى يمين المقدّمة",
        SlotPosition.LeftWheel => "العجلة اليسرى",
        SlotPosition.RightWheel => "العجلة اليمنى",
        SlotPosition.Top => "سطح الروبوت",
        SlotPosition.Caster => "العجلة الخلفية",
        _ => p.ToString()
    };

    /// <summary>
    /// Tap handler for a slot ring on the 3D model; it ignores fixed or unknown positions.
    /// </summary>
    private async void OnSlot3DTapped(SlotPosition pos)
    {
        // Blocks a second action sheet while one is still being awaited.
        if (_slotSheetOpen) return;
        var slot = _config.Slots.FirstOrDefault(s => s.Position == pos);
        if (slot is null || slot.IsFixed) return;

        // Armed tool from the tray: place it here, or delete what's here
        if (_armed is not null)
        {
            // The delete tool does nothing on an empty slot, so no sound, summary or redraw
            // happens.
            if (_armed == DeleteTool)
            {
                if (slot.ComponentType is null) return;
                slot.ComponentType = null;
            }
            else
            {
                // A part that does not fit leaves the slot unchanged and only swaps the hint text.
                if (!Fits(_armed, pos))
                {
                    if (_paletteHint is not null)
                        _paletteHint.Text = "هذا المكان لا يناسب هذه القطعة — جرّب دائرة مضيئة";
                    return;
                }
                Mount(slot, _armed);
            }
            UpdateSummary();
            RefreshViews();
            // Re-applies the tile and ring highlight for the same type, so the next placement
            // needs no new tray tap.
            Arm(_armed); // keep the same part armed for the next placement
            return;
        }

        // With nothing armed, the choices depend on the position: the three sensor kinds on sensor
        // slots, one part each for the wheels, top and caster, and none for any other position.
        var options = RobotConfig.IsSensorSlot(pos) ? new[]
        {
            ("حساس IR (تتبّع الخط)", "IR"),
            ("حساس المسافة HC-SR04", "Ultrasonic"),
            ("شريط الخط QTR-8", "QTR8")
        } : pos switch
        {
            SlotPosition.LeftWheel or SlotPosition.RightWheel => new[] { ("محرك DC بعجلة", "DcMotor") },
            SlotPosition.Top => new[] { ("أردوينو + درايفر المحركات", "ArduinoL298N") },
            SlotPosition.Caster => new[] { ("عجلة حرة", "CasterWheel") },
            _ => Array.Empty<(string, string)>()
        };

        // The flag is cleared in finally, so the sheet guard is released even if the sheet throws.
        _slotSheetOpen = true;
        string? pick;
        try
        {
            // The remove button is offered only when the slot already holds something.
            pick = await DisplayActionSheetAsync(SlotNameAr(pos), "إلغاء",
                slot.ComponentType is not null ? "إزالة القطعة" : null,
                options.Select(o => o.Item1).ToArray());
        }
        finally { _slotSheetOpen = false; }
        // A null pick means the sheet was dismissed without a choice.
        if (pick is null || pick == "إلغاء") return;

        if (pick == "إزالة القطعة") slot.ComponentType = null;
        else
        {
            // The picked label is matched back to its type string; a label with no match gives a
            // default tuple whose Item2 is null, so nothing is mounted.
            var type = options.FirstOrDefault(o => o.Item1 == pick).Item2;
            if (type is not null) Mount(slot, type);
        }
        UpdateSummary();
        RefreshViews();
    }

    // Place a component in a slot, enforcing the physical one-per-place rule
    // (QTR-8 displaces the individual line sensors and vice-versa)
    private void Mount(RobotSlot slot, string type)
    {
        // QTR-8 consumes the whole 5-sensor row, so every non-fixed sensor
        // slot is cleared first.
        if (type == "QTR8")
        {
            // Clears all non-fixed sensor slots first, so no single sensor is left next to the
            // array.
            foreach (var s in _config.Slots.Where(s => RobotConfig.IsSensorSlot(s.Position) && !s.IsFixed))
                s.ComponentType = null;
            // Stored at FrontCenter regardless of which slot was tapped
            var front = _config.Slots.FirstOrDefault(s => s.Position == SlotPosition.FrontCenter);
            // The whole array is stored on FrontCenter, whichever sensor slot was tapped.
            if (front is not null) front.ComponentType = "QTR8";
        }
        else
        {
            // Putting a single part on a sensor slot removes the array from any slot that holds
            // it.
            if (RobotConfig.IsSensorSlot(slot.Position))
                foreach (var s in _config.Slots.Where(s => s.ComponentType == "QTR8"))
                    s.ComponentType = null;
            slot.ComponentType = type;
        }
        SoundService.PlaySnap();
    }

    // ==================== ZOOM — via ZoomHelper ====================
    private void SetupZoom()
    {
        // Links the circuit reference panel to its image for zooming.
        ZoomHelper.Attach(CircuitRefPanelBuilder, CircuitRefImgBuilder);
    }

    private async void OnValidateBuild(object s, EventArgs e)
    {
        // Validation needs a challenge to compare against; without one the button does nothing.
        if (_challenge is null) return;

        // Unless the robot comes with fixed parts, the chassis needs both
        // drive motors and the controller before it can be validated.
        bool hasLeft = _config.Slots.Any(s => s.Position == SlotPosition.LeftWheel && s.ComponentType == "DcMotor");
        bool hasRight = _config.Slots.Any(s => s.Position == SlotPosition.RightWheel && s.ComponentType == "DcMotor");
        bool hasCtrl = _config.Slots.Any(s => s.Position == SlotPosition.Top && s.ComponentType == "ArduinoL298N");
        // A robot with any fixed slot skips the required-parts check entirely.
        bool hasFixed = _config.Slots.Any(s => s.IsFixed);
        if (!hasFixed && (!hasLeft || !hasRight || !hasCtrl))
        {
            // Only the missing parts are listed; for example, with the left motor and the
            // controller missing, two names are joined by the Arabic comma.
            var missing = string.Join("، ", new[]
            {
                hasLeft ? null : "محرك يسار",
                hasRight ? null : "محرك يمين",
                hasCtrl ? null : "أردوينو"
            }.Where(m => m is not null));
            await DisplayAlertAsync("⚠️ البناء غير مكتمل", "يجب وضع المكوّنات الأساسية أولاً:\n" + missing, "حسناً");
            return;
        }

        // Each slot check is a pair of label text (Item1) and pass flag (Item2), shown one per
        // line with a tick or a cross.
        var result = BuilderValidator.Validate(_config, _challenge.RequiredConfig);
        var details = string.Join("\n", result.SlotChecks.Select(c => (c.Item2 ? "✅ " : "❌ ") + c.Item1));
        var header = $"نتيجة البناء: {result.Score}/10";
        var body = result.FeedbackAr + "\n\n" + details;

        if (!result.Passed)
        {
            await DisplayAlertAsync(header, body, "حسناً، سأكمل البناء");
            return;
        }
        // The two-button alert returns true only for the accept button, which continues to the
        // simulation.
        if (!await DisplayAlertAsync("✓ " + header, body + "\n\nهل تريد الانتقال لتنفيذ التحدي الآن؟",
            "تنفيذ التحدي ▶", "أكمل البناء"))
            return;

        // A failed capture gives null, and the simulation page is opened with a null path.
        var builderPath = await CaptureBuilderAsync();
        // Carries the build score together with the code blocks, circuit screenshot and circuit
        // score held by this page.
        await Navigation.PushAsync(new RobotSimulationPage(_config, _challenge, _codeBlocks, _elseAdded, _circuitScreenshotPath, builderPath, _circuitScore, result.Score));
    }

    // Save the built robot image into the app data Screenshots folder.
    private async Task<string?> CaptureBuilderAsync()
    {
        // Any error while creating the folder, capturing or writing is caught, and the method
        // returns null.
        try
        {
            var dir = Path.Combine(FileSystem.AppDataDirectory, "Screenshots");
            Directory.CreateDirectory(dir);
            // The name combines the challenge id (or "unknown") with a local timestamp down to the
            // second.
            string name = $"builder_{_challenge?.Id ?? "unknown"}_{DateTime.Now:yyyyMMdd_HHmmss}.png";
            var path = Path.Combine(dir, name);
            // In 3D mode the model's PNG bytes are written directly; otherwise the 2D canvas
            // screenshot is streamed into the file as PNG.
            if (_is3D && _view3d is not null)
            {
                var png = await _view3d.SnapshotAsync();
                if (png is null) return null;
                await File.WriteAllBytesAsync(path, png);
                return path;
            }
            var shot = await LegoCanvas.CaptureAsync();
            if (shot is null) return null;
            using var stream = await shot.OpenReadAsync(ScreenshotFormat.Png);
            using var fs = File.Create(path);
            await stream.CopyToAsync(fs);
            return path;
        }
        catch { return null; }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
    }

    // Stop the builder Lego canvas's running timers when navigating away
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Called after the base handler whenever the page leaves the screen.
        LegoCanvas.StopTimers();
    }

    private void OnToggleLeftTools(object s, EventArgs e)
    {
        LeftToolsPanel.IsVisible = !LeftToolsPanel.IsVisible;
        // The arrow flips to show which way the panel will move next.
        LeftToolsToggle.Text = LeftToolsPanel.IsVisible ? "◀" : "▶";
    }

    private void OnToggleRightTools(object s, EventArgs e)
    {
        RightToolsPanel.IsVisible = !RightToolsPanel.IsVisible;
        RightToolsToggle.Text = RightToolsPanel.IsVisible ? "▶" : "◀";
    }

    private async void OnBackClicked(object s, EventArgs e) => await Navigation.PopAsync();

    private async void OnStartClicked(object s, EventArgs e)
    {
        // Sends the team bar update, if there is one, before navigating away.
        if (_teamBar is not null) await _teamBar.SendAsync(false);
        await Navigation.PushAsync(new RobotSimulationPage(_config, _challenge));
    }

    // Show/Hide 3D toggle — switches between 2D canvas and 3D model view
    private void OnToggle3DClicked(object s, EventArgs e)
    {
        // Apply3DMode switches the visible view; the 2D canvas is invalidated so it redraws with
        // any slot changes made while in 3D.
        _is3D = !_is3D;
        Apply3DMode();
        if (!_is3D) LegoCanvas.Invalidate();
    }

    private async void OnHintClicked(object s, EventArgs e)
    {
        // The challenge hint is shown in both languages; without a challenge, a generic how-to is
        // chosen for the current mode.
        var msg = _challenge is not null
            ? $"🇬🇧 {_challenge.HintText}\n\n🇪🇬 {_challenge.HintAr}"
            : (_is3D
                ? "🇬🇧 Tap a glowing ring on the chassis and pick the part to mount there, then press START! Drag to turn the robot, pinch to zoom.\n\n🇪🇬 المس دائرة مضيئة على الشاسيه واختر القطعة التي تريد تركيبها، ثم اضغط START! اسحب لتدوير الروبوت، واقرص للتكبير."
                : "🇬🇧 Drag component bricks from the palette onto the robot's sensor slots, then press START!\n\n🇪🇬 اسحب القطع من القائمة السفلية وضعها على المواضع المضيئة في الشاسيه، ثم اضغط START!");
        // In 3D, a note about tapping the glowing ring is added to the challenge hint.
        if (_challenge is not null && _is3D) msg += "\n\n🇪🇬 المس دائرة مضيئة على الشاسيه لتركيب القطعة.";
        await DisplayAlertAsync("💡 تلميح", msg, "حسناً");
    }

    private void OnCloseCircuitRefBuilder(object s, EventArgs e) => CircuitRefPanelBuilder.IsVisible = false;

    private void UpdateSummary()
    {
        // Counts occupied, non-fixed front sensor slots; an array stored on FrontCenter counts as
        // one.
        var sensorCount = _config.Slots.Count(s => !s.IsFixed && s.ComponentType is not null &&
            s.Position is SlotPosition.FrontFarLeft or SlotPosition.FrontLeft or SlotPosition.FrontCenter or SlotPosition.FrontRight or SlotPosition.FrontFarRight);
        var hasMotors = _config.Slots.Any(s => s.Position == SlotPosition.LeftWheel && s.ComponentType == "DcMotor")
                     && _config.Slots.Any(s => s.Position == SlotPosition.RightWheel && s.ComponentType == "DcMotor");
        // A fixed Top slot counts as having a controller even if it holds no component type.
        var hasCtrl = _config.Slots.Any(s => s.Position == SlotPosition.Top && s.ComponentType == "ArduinoL298N")
                   || _config.Slots.Any(s => s.Position == SlotPosition.Top && s.IsFixed);
        var hasCaster = _config.Slots.Any(s => s.Position == SlotPosition.Caster && s.ComponentType == "CasterWheel");
        var lFixed = _config.Slots.Any(s => s.Position == SlotPosition.LeftWheel && s.IsFixed);
        var hw = _config.Hardware;
        // Uses the hardware's array name when it has one; otherwise it shows the count out of
        // five, such as "3 / 5".
        string arrayName = hw.LineArrayName ?? $"{sensorCount} / 5";
        string hwLine = $"{(hw.Nano ? "NANO" : "UNO")} · {hw.DriverName}";

        // A fixed left wheel marks a ready-made robot, whose summary shows only sensors and
        // hardware, with no part checks.
        if (lFixed)
        {
            // Built robot supplied ready-made — show its fixed hardware
            ConfigSummaryLbl.Text = $"الحساسات: {arrayName}   ·   {hwLine}";
        }
        else
        {
            var m = hasMotors ? "✅" : "❌";
            var c = hasCtrl ? "✅" : "❌";
            // A missing caster shows an empty box instead of a cross, because validation does not
            // require it.
            var ca = hasCaster ? "✅" : "⬜";
            ConfigSummaryLbl.Text = $"{m}محركين  {c}أردوينو  {ca}عجلة  📡{arrayName}   ·   {hwLine}";
        }
    }
}
