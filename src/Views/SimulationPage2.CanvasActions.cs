/*
 * Toolbar, palette and info-panel handlers for the simulator page. Most handlers forward to the
 * shared _controller, which owns the components, wires, drawable and interaction mode, then
 * restyle their own toolbar button and call CircuitCanvas.Invalidate so the canvas repaints. Every
 * board button goes through AddBoard, because only one board is ever kept on the canvas: it places
 * a board, re-centres the current one, or swaps it after counting wires that would be lost and
 * scanning the program text for pins the new board lacks. Changes to the component list are
 * marshalled to the main thread to rebuild the photo strip, which shows one card per component
 * type. The info handlers all fill one shared overlay with bilingual text and an optional photo.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using System.Globalization;
using CylaRex.Canvas.Components;
using CylaRex.Canvas;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Services;
using QRCoder;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    void OnWireMode(object s, TappedEventArgs e)
    {
        // The mode change goes to the controller first; the two colour lines below only restyle
        // the buttons so that the wire tool is the one that looks active.
        _controller.SetMode(InteractionMode.Wire);
        ToolWire.BackgroundColor = Color.FromArgb("#1565C0");
        // The select tool goes back to the neutral raised colour so that two tools never look
        // selected at the same time.
        ToolSelect.BackgroundColor = Theme.BoardRaised;
    }
    void OnDeleteSelected(object s, TappedEventArgs e) => _controller.DeleteSelected();
    async void OnClearAll(object s, TappedEventArgs e)
    {
        // Ignore when the canvas is already empty — a stray/double tap would
        // otherwise pop a pointless confirmation dialog.
        if (_controller.Components.Count == 0 && _controller.Wires.Count == 0) return;
        var ok = await DisplayAlertAsync("تأكيد المسح", "هيتم مسح الدائرة كلها، متأكد؟", "🗑 مسح الكل", "إلغاء");
        // The clear runs only when the destructive first button is tapped; the cancel button
        // returns false and leaves the circuit untouched.
        if (ok) _controller.ClearAll();
    }

    void OnCycleWireColor(object s, TappedEventArgs e) => _controller.CycleWireColor();

    void OnFlipWire(object s, TappedEventArgs e) => _controller.FlipWireRouting();

    void OnCyclePinLabelMode(object s, TappedEventArgs e)
    {
        var dr = _controller.Drawable;
        // The label mode steps in a fixed ring, Always → OnSelect → Off → Always. The default arm
        // catches Off and any other value, so the ring always restarts at Always.
        dr.LabelMode = dr.LabelMode switch
        {
            CircuitDrawable.PinLabelMode.Always   => CircuitDrawable.PinLabelMode.OnSelect,
            CircuitDrawable.PinLabelMode.OnSelect => CircuitDrawable.PinLabelMode.Off,
            _                                     => CircuitDrawable.PinLabelMode.Always
        };
        // The text is mapped from the value just assigned, so the chip always names the mode now
        // in force and not the previous one.
        PinLabelsModeLbl.Text = dr.LabelMode switch
        {
            CircuitDrawable.PinLabelMode.Always   => "دائماً",
             CircuitDrawable.PinLabelMode.OnSelect => "عند اللمس",
             _                                     => "مخفي"
        };
        // Changing LabelMode on the drawable does not repaint the canvas by itself, so an explicit
        // invalidate is needed for the new labels to show.
        CircuitCanvas.Invalidate();
    }

    void OnSchematicToggleTapped(object s, TappedEventArgs e)
    {
        // The current mode is captured before the switch, and every line below keys off it.
        // Starting from Physical, the mode becomes Schematic, the label reads "Schematic" and the
        // border takes the TraceLine colour. The reverse path restores "Physical" and BoardRaised.
        bool isPhysical = _controller.DisplayMode == DisplayMode.Physical;
        _controller.SetDisplayMode(isPhysical ? DisplayMode.Schematic : DisplayMode.Physical);
        SchematicToggleLbl.Text = isPhysical ? "Schematic" : "Physical";
        SchematicToggleBorder.BackgroundColor = isPhysical
            ? Theme.TraceLine
            : Theme.BoardRaised;
        CircuitCanvas.Invalidate();
    }

    // ------------------------------------------------------------------ //
    //  Helpers
    // ------------------------------------------------------------------ //

    private float CW => (float)CircuitCanvas.Width;
    /// <summary>
    /// CW and CH read the live canvas size on every use, so placements follow the canvas after a
    /// resize. PlaceAtViewCenter needs both values to find the middle of the visible area.
    /// </summary>
    private float CH => (float)CircuitCanvas.Height;

    // ------------------------------------------------------------------ //
    //  Component palette — place fast via controller
    // ------------------------------------------------------------------ //


    void OnAddArduino     (object s, EventArgs e) => AddBoard(BoardKind.Uno);
    /// <summary>
    /// All four board buttons share AddBoard, so the single-board rules below apply to each of
    /// them.
    /// </summary>
    void OnAddArduinoNano (object s, EventArgs e) => AddBoard(BoardKind.Nano);
    void OnAddArduinoMega (object s, EventArgs e) => AddBoard(BoardKind.Mega);
    void OnAddEsp32       (object s, EventArgs e) => AddBoard(BoardKind.Esp32);

    /// <summary>
    /// Places the requested board onto the canvas.
    ///
    /// The canvas is a single-board simulation, so this is SWAP, not place:
    ///   - none placed yet       -> just place it in the viewport centre
    ///   - same board already in -> bring it into view, no-op for everything else
    ///   - a different board in  -> confirm, then swap the board while keeping
    ///     the wires that still fit.
    /// </summary>
    async void AddBoard(BoardKind board)
    {
        // The choice is remembered before any check, so it is stored even when the board is only
        // re-centred or the user cancels the swap.
        RememberLastBoard(board);
        // Only the first ArduinoComponent is examined, because the swap logic keeps at most one
        // board on the canvas.
        var existing = _controller.Components.OfType<ArduinoComponent>().FirstOrDefault();

        if (existing is null)
        {
            // Maps the board kind to its placement type. Uno and any unlisted kind fall through to
            // PlacementType.Arduino.
            _controller.PlaceAtViewCenter(board switch
            {
                BoardKind.Nano  => PlacementType.ArduinoNano,
                BoardKind.Mega  => PlacementType.ArduinoMega,
                BoardKind.Esp32 => PlacementType.Esp32,
                _               => PlacementType.Arduino
            }, CW, CH);
            return;
        }

        if (existing.Model.Board == board)
        {
            // Picking the board that is already placed changes nothing in the circuit. It only
            // scrolls the board into view and shows a short toast.
            _controller.CenterOn(existing);
            await ShowToastAsync("🧠", "يوجد أردوينو بالفعل في الدائرة — تم إظهاره",
                "#E3B341", 2200);
            return;
        }

        // The Arabic board name is reused in every message below, including the confirmation text
        // and the pin warnings.
        string name = board switch { BoardKind.Nano => "نانو", BoardKind.Mega => "ميجا", BoardKind.Esp32 => "ESP32", _ => "أونو" };
        // The controller is asked how many wires the target board cannot keep before anything is
        // changed, so the user can still cancel.
        int lost = _controller.WiresLostBySwap(board);
        // Confirmation is only asked for when wires would be lost. A swap that keeps every wire
        // goes ahead without a prompt.
        if (lost > 0)
        {
            // The message picks the singular or the plural wording from lost == 1, and the count
            // is shown in Arabic-Indic digits.
            bool proceed = await DisplayAlert("تبديل الأردوينو",
                $"{ArabicDigits(lost)} {(lost == 1 ? "سلك متوصّل بطرف" : "أسلاك متوصّلة بأطراف")} مش موجودة في ال{name}، وهتتشال.\nتقدر ترجعها بالتراجع.",
                "بدّل", "إلغاء");
            if (!proceed) return;
        }

        // A running simulation is stopped before the board underneath it is replaced.
        StopIfRunning();

        // Replacing the board is a circuit edit, so it belongs on the Undo
        // stack.
        bool hadWires = _controller.Wires.Any(w =>
            existing.Pins.Contains(w.StartPin) || (w.EndPin != null && existing.Pins.Contains(w.EndPin)));
        int kept = _controller.SwapArduinoBoard(board);

        // What happened to the wires decides what the user reads next: kept
        // and moved, or dropped because the new board doesn't have those pins.
        var placed = _controller.Components.OfType<ArduinoComponent>().FirstOrDefault();
        if (placed is not null) _controller.CenterOn(placed);

        // The toast is built in parts: a base line that depends on hadWires, then optional lines
        // for the count from the swap, the board-specific pin warnings and the undo hint.
        string msg = hadWires
            ? $"اتبدّلت اللوحة بـ{name} — الأسلاك اتنقلت لنفس الأطراف"
            : $"اتبدّلت اللوحة بـ{name}";
        if (kept > 0) msg += $"\n{ArabicDigits(kept)} {(kept == 1 ? "سلك" : "أسلاك")} اتشال لأن طرفه مش موجود في ال{name}";

        // The A6/A7 check only matters when moving to an Uno.
        if (board == BoardKind.Uno && UsesNanoOnlyPins())
            msg += "\n⚠️ الكود بيقرا A6 أو A7 — الطرفين دول مش في الأونو";
        // The Mega-only pin check runs for both Uno and Nano targets, and the warning names
        // whichever board was chosen.
        if ((board == BoardKind.Uno || board == BoardKind.Nano) && UsesMegaOnlyPins())
            msg += "\n⚠️ الكود بيستخدم أطراف بعد D13 أو بعد A7 — مش موجودة في ال" + name;
        // ESP32 always gets the voltage and analog-range warning, whatever the code contains.
        if (board == BoardKind.Esp32)
            msg += "\n⚠️ ESP32 شغّال على ٣٫٣ فولت، وقراءته التناظرية من ٠ لـ ٤٠٩٥ — راجع أرقام الشروط في الكود";

        msg += "\n↩ تقدر ترجع بالتراجع";
        await ShowToastAsync("🧠", msg, "#E3B341", 4500);
    }

    /// <summary>
    /// Each character of the invariant decimal string is shifted by its distance from '0' onto the
    /// Arabic-Indic zero '٠'. For example, 12 becomes "١٢". It is only called here with counts
    /// above zero.
    /// </summary>
    static string ArabicDigits(int n) => string.Concat(n.ToString(CultureInfo.InvariantCulture)
        .Select(c => (char)('٠' + (c - '0'))));

    /// <summary>True when the generated program references A6/A7 — the two
    /// analog pins only a Nano carries. Reads the live editor when the user
    /// wrote code themselves, otherwise regenerates the code from the blocks.
    /// Only ever consulted for Uno, where A6/A7 don't exist.</summary>
    bool UsesNanoOnlyPins()
    {
        // In code mode the user's editor text is scanned as written. Otherwise the blocks are
        // exported.
        string code = _codeMode
            ? _codeText
            : ArduinoExporter.Export(_blocks, _engine.IsButtonOnGround);
        // A null export is treated as empty text, which gives false. The word boundaries match
        // "A6" or "A7" as whole tokens, so "A60" or "A7x" do not count.
        return System.Text.RegularExpressions.Regex.IsMatch(code ?? "", @"\bA[67]\b");
    }

    /// <summary>True when the generated program reaches past what an Uno or
    /// Nano has: a pin numbered 14–53 (D14+) or an analog pin
    /// A8–A15. A pin 0–13 is left out of the regex entirely because both
    /// boards carry them.</summary>
    bool UsesMegaOnlyPins()
    {
        // The export targets the Mega, so high pin numbers in the blocks stay in the text where
        // the regex can see them.
        string code = _codeMode
            ? _codeText
            : ArduinoExporter.Export(_blocks, _engine.IsButtonOnGround, board: BoardKind.Mega);
        // The first alternative catches the analog names A8 to A15. The second catches a pinMode,
        // digitalWrite, digitalRead or analogWrite call whose first argument is 14 to 53. For
        // example, "digitalWrite(22, HIGH)" matches through [2-4][0-9], while "digitalWrite(54"
        // and "pinMode(140" fail on the trailing word boundary.
        return System.Text.RegularExpressions.Regex.IsMatch(code ?? "",
            @"\bA(8|9|1[0-5])\b|\b(pinMode|digitalWrite|digitalRead|analogWrite)\s*\(\s*(1[4-9]|[2-4][0-9]|5[0-3])\b");
    }

    /// <summary>
    /// Every non-board part uses the same one-line pattern: place the part at the centre of the
    /// visible canvas. Unlike boards, these parts have no limit on how many can be placed.
    /// </summary>
    void OnAddLed            (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Led, CW, CH);
    void OnAddRgbLed         (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.RgbLed, CW, CH);
    void OnAddButton         (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Button, CW, CH);
    void OnAddResistor       (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Resistor, CW, CH);
    void OnAddPotentiometer  (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Potentiometer, CW, CH);
    void OnAddBuzzer         (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Buzzer, CW, CH);
    void OnAddServo          (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Servo, CW, CH);
    void OnAddRelay          (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Relay, CW, CH);
    void OnAddAcLamp         (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.AcLamp, CW, CH);
    void OnAddSmokeSensor    (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.SmokeSensor, CW, CH);
    void OnAddLightSensor    (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.LightSensor, CW, CH);
    void OnAddQtrSensor      (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.QtrSensor, CW, CH);
    void OnAddDcMotor        (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.DcMotor, CW, CH);
    void OnAddL298Driver     (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.L298Driver, CW, CH);
    void OnAddInfrared       (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Infrared, CW, CH);
    void OnAddUltrasonic     (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Ultrasonic, CW, CH);
    void OnAddBattery9V      (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Battery9V, CW, CH);
    void OnAddMiniBreadboard (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.MiniBreadboard, CW, CH);
    void OnAddDhtSensor          (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.DhtSensor, CW, CH);
    void OnAddObstacleTarget     (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.ObstacleTarget, CW, CH);
    void OnAddLcdDisplay         (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.LcdDisplay, CW, CH);
    void OnAddBluetoothModule    (object s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.BluetoothModule, CW, CH);

    // Keep the live photo strip in sync with the circuit. Handlers may run off
    // the UI thread, so marshal back; RefreshPhotoStrip is itself a no-op while
    // the strip is hidden.
    private void OnComponentListChanged()
    {
        // Both refreshes are posted as one action, so the photo strip and the web-page button
        // update together on the UI thread.
        MainThread.BeginInvokeOnMainThread(() => { RefreshPhotoStrip(); RefreshWebPageButton(); });
    }

    // ------------------------------------------------------------------ //
    //  Photo strip — one photo card per component currently on the board
    // ------------------------------------------------------------------ //

    void OnTogglePhotoStrip(object s, EventArgs e)
    {
        // The flag is flipped first, because the label, the colour, the visibility and
        // RefreshPhotoStrip all read the new value.
        _showPhotoStrip = !_showPhotoStrip;
        PhotoToggleLbl.Text    = _showPhotoStrip ? "عرض ✓" : "إخفاء";
        PhotoToggleBorder.BackgroundColor = _showPhotoStrip
            ? Color.FromArgb("#1F3D1F")
            : Theme.BoardRaised;
        PhotoStripBorder.IsVisible = _showPhotoStrip;
        // The strip is rebuilt only when it is being shown, since RefreshPhotoStrip returns at
        // once while the flag is false.
        if (_showPhotoStrip) RefreshPhotoStrip();
    }

    /// <summary>Rebuild the floating Reference panel from the components placed on the
    /// board. Each distinct component type that has a photo gets a card (image + label).
    /// No-op while the panel is hidden.</summary>
    private void RefreshPhotoStrip()
    {
        if (!_showPhotoStrip) return;
        // The panel is cleared and rebuilt from scratch on each call, so removed components drop
        // out and cards are never duplicated.
        PhotoStripPanel.Children.Clear();
        var seen = new HashSet<Type>();
        foreach (var comp in _controller.Components)
        {
            var t = comp.GetType();
            // The runtime type is recorded even when it has no entry in the photo map, so later
            // instances of that type skip the lookup too. Cards follow the order in which each
            // type first appears in Components.
            if (!seen.Add(t)) continue;                              // one card per type
            if (_compPhotoMap.TryGetValue(t, out var info))
                PhotoStripPanel.Children.Add(BuildPhotoCard(info.Photo, info.Label));
        }
        // The hint label appears both for an empty canvas and for a canvas whose components have
        // no mapped photos.
        if (PhotoStripPanel.Children.Count == 0)
            PhotoStripPanel.Children.Add(new Label
            {
                Text = "أضف مكونات للكانفس",
                TextColor = Theme.SilkscreenDim,
                FontSize = 11,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(4, 0),
            });
    }

    /// <summary>A single photo card: a 50×50 rounded, bordered image with a short label
    /// underneath. imageFile null → a neutral placeholder (📦).</summary>
    private static View BuildPhotoCard(string? imageFile, string label)
    {
        View content;
        // A null file name gets the icon label instead of an image, so the card keeps the same
        // size and shape.
        if (imageFile is null)
        {
            // No photo asset, show a neutral icon.
            content = new Label
            {
                Text = "📦",
                FontSize = 24,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
            };
        }
        else
        {
            // AspectFill fills the whole 50×50 box and crops any overflow, so photos with other
            // proportions do not leave gaps.
            content = new Image
            {
                Source = ImageSource.FromFile(imageFile),
                WidthRequest = 50,
                HeightRequest = 50,
                Aspect = Aspect.AspectFill,
            };
        }

        // The 54-pixel border is the 50-pixel image plus 2 pixels of padding on each side. The
        // 58-pixel stack below leaves room for the 1-pixel stroke.
        var inner = new Border
        {
            WidthRequest = 54,
            HeightRequest = 54,
            Padding = new Thickness(2),
            BackgroundColor = Theme.BoardSurface,
            StrokeThickness = 1,
            Stroke = new SolidColorBrush(Theme.TraceLine),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(9) },
            Content = content,
        };

        return new VerticalStackLayout
        {
            Spacing = 4,
            WidthRequest = 58,
            Children =
            {
                inner,
                new Label
                {
                    Text = label,
                    FontSize = 8,
                    TextColor = Theme.Silkscreen,
                    HorizontalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    MaximumWidthRequest = 58,
                    LineBreakMode = LineBreakMode.TailTruncation,
                },
            }
        };
    }

    // ------------------------------------------------------------------ //
    //  Component info banner + explanation
    // ------------------------------------------------------------------ //


    private void ShowComponentInfo(string title, string description, string? imageSource = null)
    {
        CompInfoTitle.Text = title;
        CompInfoText.Text  = description;
        // When no image is given, both the source and the border are reset, so a photo from a
        // previously shown part does not stay on screen.
        if (imageSource is not null)
        {
            CompInfoImage.Source = ImageSource.FromFile(imageSource);
            CompInfoImageBorder.IsVisible = true;
        }
        else
        {
            CompInfoImage.Source = null;
            CompInfoImageBorder.IsVisible = false;
        }
        // The overlay is made visible last, after all of its content has been set.
        CompInfoOverlay.IsVisible = true;
    }

    void OnCloseCompInfo(object s, EventArgs e)
    {
        // Closing only hides the overlay. The next ShowComponentInfo call overwrites the title,
        // the text and the image.
        CompInfoOverlay.IsVisible = false;
    }

    // ── Info handlers ───────────────────────────────────────────

    void OnInfoLed(object s, EventArgs e) =>
        ShowComponentInfo("💡 LED",
            "🇪🇬  ليد بيضوء بالكهرباء. وصّله دايماً بمقاومة (220Ω–1kΩ).\nالرجل الطويلة هي (+) والقصيرة هي (–)\n\n" +
            "🇬🇧  Light-emitting diode. Always connect with a resistor (220Ω–1kΩ).\nLong leg = Anode (+)  |  Short leg = Cathode (–)",
            "led.webp");

    void OnInfoRgbLed(object s, EventArgs e) =>
        ShowComponentInfo("🎨 RGB LED",
            "🇪🇬  RGB LED كاثود مشترك — 4 أرجل: R(+), G(+), B(+), كاثود(−).\nوصّل كل قناة لون بـ PWM pin.\nاستخدم بلوك 🎨 RGB Write لتحديد قيم R وG وB (0–255).\n\n" +
            "🇬🇧  Common-cathode RGB LED — 4 pins: R(+), G(+), B(+), Cathode(−).\nConnect each colour channel to a PWM pin (D3/D5/D6/D9/D10/D11).\nUse the 🎨 RGB Write block to set R, G, B values (0–255).",
            "rgb.png");

    void OnInfoResistor(object s, EventArgs e) =>
        ShowComponentInfo("⚡ Resistor — مقاومة",
            "🇪🇬  بيحد التيار الكهربائي. استخدمه دايماً مع LED عشان تحميه.\nقيم شائعة: 220Ω، 330Ω، 1kΩ. الألوان بتحدد القيمة.\n\n" +
            "🇬🇧  Limits current flow. Always use with LEDs to protect them.\nCommon values: 220Ω, 330Ω, 1kΩ. Colour bands show the value.",
            "resisostor.png");

    void OnInfoPotentiometer(object s, EventArgs e) =>
        ShowComponentInfo("🎛 Potentiometer — مقاومة متغيرة",
            "🇪🇬  مقاومة متغيرة. دوّر المؤشر لتغيير الإخراج من 0 لـ 1023.\nوصّل السلك الأوسط بـ Analog pin (A0–A5) على الأردوينو.\n\n" +
            "🇬🇧  Variable resistor. Turn the knob to change output 0–1023.\nConnect middle pin to Analog pin (A0–A5) on Arduino.",
            "potentiometer.png");

    void OnInfoButton(object s, EventArgs e) =>
        ShowComponentInfo("🔘 Button — زرار",
            "🇪🇬  الزرار بيوصّل الطرف بالسلك التاني وهو مضغوط بس. وهو مش مضغوط الطرف بيبقى سايب (Floating) وبيقرا عشوائي.\nالحل: وصّل طرف الزرار التاني بـ GND وحط بلوك pinMode INPUT_PULLUP — مش مضغوط = HIGH، مضغوط = LOW.\n\n" +
            "🇬🇧  A pushbutton only connects the pin while pressed; released, the pin floats and reads at random.\nWire the other leg to GND and use INPUT_PULLUP: released = HIGH, pressed = LOW.",
            "button.jpg");

    void OnInfoBuzzer(object s, EventArgs e) =>
        ShowComponentInfo("🔔 Buzzer — بازر",
            "🇪🇬  بيعمل صوت لما يجيله HIGH. اوصله بـ Digital pin.\nاستخدم PWM pins (3،5،6،9،10،11) لأصوات بترددات مختلفة.\n\n" +
            "🇬🇧  Emits a beep when HIGH. Connect to a digital pin.\nUse PWM pins (3,5,6,9,10,11) for different tones.",
            "buzzer.png");

    void OnInfoServo(object s, EventArgs e) =>
        ShowComponentInfo("⚙ Servo Motor — سيرفو",
            "🇪🇬  بيتحرك لزاوية محددة من 0° لـ 180°.\nلازم يتوصل بـ PWM pins: 3، 5، 6، 9، 10 أو 11.\n\n" +
            "🇬🇧  Rotates to a precise angle (0° – 180°).\nMust connect to PWM pins: 3, 5, 6, 9, 10 or 11.",
            "servo.jpg");

    void OnInfoAcLamp(object s, EventArgs e) =>
        ShowComponentInfo("💡 AC Lamp — لمبة تيار متردد",
            "🇪🇬  لمبة خارجية للدائرة الثانية.\nوصّل طرف L بـ NO أو NC الخاص بالريلاي.\nوصّل طرف N بالطرف الراجع من مصدر الطاقة الثاني.\nاللمبة بتضوي لما يوصلها تيار من الريلاي (220V~ بصري فقط).\n\n" +
            "🇬🇧  External lamp for the relay secondary circuit.\nConnect L to relay NO or NC contact.\nConnect N to the return side of the secondary supply.\nLamp glows when current flows from relay (220V~ is visual only).",
            "aclamp.jpg");

    void OnInfoRelay(object s, EventArgs e) =>
        ShowComponentInfo("⚡ Relay — ريلاي كهرومغناطيسي",
            "🇪🇬  مفتاح كهرومغناطيسي يتحكم فيه الأردوينو.\nطرف VCC يتوصل بـ 5V، وطرف IN بـ Digital pin.\nلما IN يبقى HIGH يغلق الدائرة الثانية (NO ← COM).\nلما IN يبقى LOW يبقى الدائرة مفتوحة (NC ← COM).\nاللمبة 220V بصرية فقط — تعبّر عن حالة الدائرة الثانية.\n\n" +
            "🇬🇧  Electromagnetically switches a secondary circuit.\nVCC → 5V, IN → Digital pin.\nIN HIGH: NO connects to COM (secondary circuit ON).\nIN LOW: NC connects to COM (secondary circuit OFF).\nThe 220V lamp is visual only — represents circuit state.",
            "relay.jpg");

    void OnInfoDcMotor(object s, EventArgs e) =>
        ShowComponentInfo("🔄 DC Motor — موتور",
            "🇪🇬  موتور بيدور للأمام والخلف. لا تربطه مباشرة بالأردوينو!\nيحتاج L298N Driver Module عشان يتحكم فيه بالاتجاه والسرعة.\n\n" +
            "🇬🇧  Spins forward or backward. Never connect directly to Arduino!\nRequires an L298N driver module for safe speed & direction control.",
            "dcmotor.jpg");

    void OnInfoL298N(object s, EventArgs e) =>
        ShowComponentInfo("🔧 L298N Motor Driver — درايفر",
            "🇪🇬  بيتحكم في اتجاه وسرعة لغاية موتورين DC.\nبيتغذى من مصدر خارجي (6–12V). أطراف EN للسرعة بـ PWM.\n\n" +
            "🇬🇧  Controls direction & speed of up to 2 DC motors.\nNeeds external power (6–12V). EN pins control speed via PWM.",
            "l298n.jpg");

    void OnInfoSmoke(object s, EventArgs e) =>
        ShowComponentInfo("💨 Smoke Sensor — حساس دخان",
            "🇪🇬  بيحس بالدخان أو الغاز القابل للاشتعال. مخرج رقمي DO: بيبقى LOW لما يحس، وHIGH في الهوا النضيف.\nعنده مخرج Analog لقراءة مستوى الحساسية (0–1023).\n\n" +
            "🇬🇧  Detects smoke or combustible gas. Digital output DO: LOW on detection, HIGH in clean air.\nHas analog output for reading sensitivity level (0–1023).",
            "gassensor.jpg");

    void OnInfoLdr(object s, EventArgs e) =>
        ShowComponentInfo("☀ LDR — حساس ضوء",
            "🇪🇬  حساس ضوء. بيرجع قيمة من 0 لـ 1023 حسب الإضاءة.\nاوصله بـ Analog pin (A0–A5). ضوء أكتر = قيمة أعلى.\nولو قريته بـ digitalRead: بيبقى LOW في النور وHIGH في الضلمة.\n\n" +
            "🇬🇧  Light-Dependent Resistor. Returns 0–1023 based on brightness.\nConnect to Analog pin (A0–A5). More light = higher value.\nWith digitalRead: LOW in the light, HIGH in the dark.",
            "ldr.jpg");

    /// <summary>
    /// This handler passes no image argument, so imageSource stays null and the image area of the
    /// overlay is hidden.
    /// </summary>
    void OnInfoQtr(object s, EventArgs e) =>
        ShowComponentInfo("📏 QTR-8 — حساس خط بثمانية حساسات",
            "🇪🇬  عارضة فيها ٨ حساسات جنب بعض (S1 على شمال الروبوت). اسحب الخط اللي تحتها وشوف كل حساس شايف قد إيه.\nوصّل VCC على 5V وGND على GND، وS1 لـ S8 على أطراف الأردوينو.\nفي البلوكات: LINE_POS = مكان الخط من 0 لـ 7000 (3500 = في النص)، وLINE_1 لـ LINE_8 = كل حساس من 0 لـ 1000.\nدوس على اسم العارضة عشان تبدّل بين QTR-8RC (أطراف رقمية) وQTR-8A (تناظرية — محتاجة ٨ أطراف A، يعني نانو).\n\n" +
            "🇬🇧  Eight reflectance sensors side by side (S1 = robot's left). Drag the line under the bar.\nBlocks: LINE_POS = line position 0–7000 (3500 = centred), LINE_1..LINE_8 = each sensor 0–1000.\nTap the board name to switch QTR-8RC (digital) ⇄ QTR-8A (analog, needs A0–A7 → Nano).");
}
