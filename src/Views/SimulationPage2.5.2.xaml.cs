/*
 * Partial page logic for the circuit canvas. The toolbar handlers call the shared `_controller` to
 * change modes, clear the circuit, restyle wires and switch between pin-label and display modes,
 * then redraw the canvas. The placement handlers drop parts at the centre of the visible canvas.
 * Arduino placement goes through `AddBoard`, which keeps a single board: it surfaces an existing
 * board of the same model, or swaps the model and reports what happened to its wires. The photo
 * strip and the info overlay are rebuilt from the controller's component list and `_compPhotoMap`,
 * and their visibility is gated by the `_showPhotoStrip` flag.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using CylaRex.Canvas;
using CylaRex.Cloud;

using CylaRex.Canvas.Components;
using CylaRex.Exam;
using CylaRex.MyComponents.Components;
using CylaRex.MyComponents.Managers;
using CylaRex.Services;
using CylaRex.Services.CodeExecution;
using CylaRex.Views.Components;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    #region Classic canvas interaction handlers

    /// <summary>
    /// Puts the controller into wire-drawing mode and recolours two buttons: Wire is highlighted
    /// and Select is dimmed. No other tool button is touched here.
    /// </summary>
    private void OnWireMode(object? s, TappedEventArgs e)
    {
        _controller.SetMode(InteractionMode.Wire);
        ToolWire.BackgroundColor   = Color.FromArgb("#1565C0");
        ToolSelect.BackgroundColor = Helpers.Theme.BoardRaised;
    }

    /// <summary>
    /// Deletion of the current selection is left entirely to the controller; unlike clear-all
    /// below, no confirmation is asked.
    /// </summary>
    private void OnDeleteSelected(object? s, TappedEventArgs e) => _controller.DeleteSelected();

    /// <summary>
    /// async void because it is an event handler that must await the confirmation dialog before
    /// anything is removed.
    /// </summary>
    private async void OnClearAll(object? s, TappedEventArgs e)
    {
        // No dialog is shown when there are neither components nor wires; a canvas holding only
        // wires, or only components, still prompts.
        if (_controller.Components.Count == 0 && _controller.Wires.Count == 0) return;
        // DisplayAlertAsync returns true only for the accept button (the delete-all label), so
        // Cancel or dismissing the dialog leaves the circuit untouched.
        if (await DisplayAlertAsync("تأكيد المسح", "هيتم مسح الدائرة كلها، متأكد؟", "🗑 مسح الكل", "إلغاء"))
            _controller.ClearAll();
    }

    /// <summary>
    /// Changing the wire colour is delegated to the controller; this handler adds no state of its
    /// own.
    /// </summary>
    private void OnCycleWireColor(object? s, TappedEventArgs e) => _controller.CycleWireColor();

    /// <summary>
    /// Flipping the wire routing is likewise handled wholly by the controller.
    /// </summary>
    private void OnFlipWire(object? s, TappedEventArgs e) => _controller.FlipWireRouting();

    /// <summary>
    /// Cycles the pin-label mode Always → OnSelect → Off → Always. The discard arm maps Off, and
    /// any other value, back to Always.
    /// </summary>
    private void OnCyclePinLabelMode(object? s, TappedEventArgs e)
    {
        var d = _controller.Drawable;
        d.LabelMode = d.LabelMode switch
        {
            CircuitDrawable.PinLabelMode.Always   => CircuitDrawable.PinLabelMode.OnSelect,
            CircuitDrawable.PinLabelMode.OnSelect => CircuitDrawable.PinLabelMode.Off,
            _                                     => CircuitDrawable.PinLabelMode.Always,
        };
        // The caption shows the mode just chosen, not the previous one; the discard arm covers
        // Off.
        PinLabelsModeLbl.Text = d.LabelMode switch
        {
            CircuitDrawable.PinLabelMode.Always   => "دائماً",
            CircuitDrawable.PinLabelMode.OnSelect => "عند اللمس",
            _                                     => "مخفي",
        };
        // The drawable reads LabelMode when it paints, so without this redraw the labels would not
        // change until something else repaints the canvas.
        CircuitCanvas.Invalidate();
    }

    private void OnSchematicToggleTapped(object? s, TappedEventArgs e)
    {
        // The mode is captured before switching, so the label and the colour below describe the
        // new mode. Example: Physical → SetDisplayMode(Schematic), caption "Schematic", background
        // TraceLine.
        bool nowPhysical = _controller.DisplayMode == DisplayMode.Physical;
        _controller.SetDisplayMode(nowPhysical ? DisplayMode.Schematic : DisplayMode.Physical);
        SchematicToggleLbl.Text             = nowPhysical ? "Schematic" : "Physical";
        SchematicToggleBorder.BackgroundColor = nowPhysical ? Helpers.Theme.TraceLine : Helpers.Theme.BoardRaised;
        CircuitCanvas.Invalidate();
    }

    #endregion

    #region Component placement + photo strip + component info

    /// <summary>
    /// The canvas size is read again on every access and cast to float for the placement calls, so
    /// each new part is centred on the canvas as it is sized now.
    /// </summary>
    private float CW => (float)CircuitCanvas.Width;
    private float CH => (float)CircuitCanvas.Height;

    // Arduino exists at most once per build: "add" brings the existing one to view,
    // or swaps it for the other model; a missing board is placed.
    private void OnAddArduino(object? s, EventArgs e)     => AddBoard(nano: false);
    /// <summary>
    /// Both board buttons route through AddBoard, which enforces the one-board rule; only the model
    /// flag differs.
    /// </summary>
    private void OnAddArduinoNano(object? s, EventArgs e) => AddBoard(nano: true);

    /// <summary>
    /// Handles three cases. If there is no board, it places one. If the same model is already
    /// there, it scrolls to that board and shows a toast. If the model differs, it swaps the board
    /// and shows one toast that sums up the rewiring.
    /// </summary>
    private async void AddBoard(bool nano)
    {
        // FirstOrDefault assumes at most one ArduinoComponent is on the canvas; the swap path
        // below keeps it that way.
        var existing = _controller.Components.OfType<ArduinoComponent>().FirstOrDefault();
        if (existing is null)
        {
            _controller.PlaceAtViewCenter(nano ? PlacementType.ArduinoNano : PlacementType.Arduino, CW, CH);
            return;
        }
        // Example: a Nano is present and the Nano button is tapped. IsNano == nano is true, so
        // nothing is added.
        if (existing.Model.IsNano == nano)      // re-pick the one already there → just surface it
        {
            _controller.CenterOn(existing);
            await ShowToastAsync("🧠", "يوجد أردوينو بالفعل في الدائرة — تم إظهاره", "#E3B341");
            return;
        }
        // Halts any running simulation before the board under the program is replaced.
        StopIfRunning();
        // Computed before the swap, because afterwards the old board's pins are no longer in the
        // circuit. A wire counts if either end touches the board; EndPin is null-checked because a
        // wire may lack an end pin.
        bool hadWires = _controller.Wires.Any(w => existing.Pins.Contains(w.StartPin) || (w.EndPin is not null && existing.Pins.Contains(w.EndPin)));
        // The returned count is the number of wires that could not be moved to the new board, and
        // it is used only for the message below.
        int orphaned = _controller.SwapArduinoBoard(nano);
        // The component list is queried again because the swap put a different component in place;
        // the null check guards the case where none is found.
        var placed = _controller.Components.OfType<ArduinoComponent>().FirstOrDefault();
        if (placed is not null) _controller.CenterOn(placed);
        var kind = nano ? "نانو" : "أونو";
        var msg = hadWires ? $"اتبدّل الأردوينو بـ{kind} — الأسلاك اتنقلت لنفس الأطراف" : $"اتبدّل الأردوينو بـ{kind}";
        // The count is shown in Arabic-Indic digits with a singular or plural noun; for example,
        // orphaned = 3 shows "٣" followed by the plural word.
        if (orphaned > 0) msg += $"\n{ArabicDigits(orphaned)} {(orphaned == 1 ? "سلك" : "أسلاك")} اتشال لأن طرفه مش موجود في ال{kind}";
        // Checked only when switching to the Uno, since the message warns that A6/A7 exist only on
        // the Nano.
        if (!nano && UsesNanoOnlyPins()) msg += "\n⚠️ الكود بيقرا A6 أو A7 — الطرفين دول في النانو بس";
        msg += "\n↩ تقدر ترجع بالتراجع";
        // Passes an explicit duration, unlike the shorter toast above, because this message can
        // run to several lines.
        await ShowToastAsync("🧠", msg, "#E3B341", 4500);
    }

    /// <summary>
    /// Turns each ASCII digit into an Arabic-Indic digit by offsetting from U+0660. Example: 12 →
    /// "12" → '1' becomes U+0661 and '2' becomes U+0662. The invariant culture keeps ToString to
    /// plain ASCII digits. The input is assumed non-negative; the only caller passes a count above
    /// zero.
    /// </summary>
    private static string ArabicDigits(int n)
        => new string(n.ToString(System.Globalization.CultureInfo.InvariantCulture).Select(c => (char)(0x0660 + (c - '0'))).ToArray());

    // Does the generated code read/write A6/A7 (nano-only pins)?
    private bool UsesNanoOnlyPins()
    {
        // In code mode the user's text is scanned directly; otherwise the block program is
        // exported to Arduino source with the same inputs the rest of the page uses, so both paths
        // are checked as source text.
        string code = _codeMode ? _codeText
            : ArduinoExporter.Export(_blocks, _engine.IsButtonOnGround, true, null);
        // The word boundaries match whole tokens only. "analogRead(A6)" and "A7;" match, while
        // "A60" or "A7x" do not. A null text is treated as empty, so it reports no use.
        return System.Text.RegularExpressions.Regex.IsMatch(code ?? "", @"\bA[67]\b");
    }

    /// <summary>
    /// Each non-board part is placed through the same call, centred on the current view; the
    /// controller decides the actual position and any offset.
    /// </summary>
    private void OnAddLed(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Led, CW, CH);
    private void OnAddRgbLed(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.RgbLed, CW, CH);
    private void OnAddButton(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Button, CW, CH);
    private void OnAddResistor(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Resistor, CW, CH);
    private void OnAddPotentiometer(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Potentiometer, CW, CH);
    private void OnAddBuzzer(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Buzzer, CW, CH);
    private void OnAddServo(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Servo, CW, CH);
    private void OnAddRelay(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Relay, CW, CH);
    private void OnAddAcLamp(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.AcLamp, CW, CH);
    private void OnAddSmokeSensor(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.SmokeSensor, CW, CH);
    private void OnAddLightSensor(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.LightSensor, CW, CH);
    private void OnAddQtrSensor(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.QtrSensor, CW, CH);
    private void OnAddDcMotor(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.DcMotor, CW, CH);
    private void OnAddL298Driver(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.L298Driver, CW, CH);
    private void OnAddInfrared(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Infrared, CW, CH);
    private void OnAddUltrasonic(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Ultrasonic, CW, CH);
    private void OnAddBattery9V(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.Battery9V, CW, CH);
    private void OnAddMiniBreadboard(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.MiniBreadboard, CW, CH);

    /// <summary>
    /// These four follow the same direct placement path. Only the Arduino boards go through
    /// AddBoard's single-board logic.
    /// </summary>
    private void OnAddDhtSensor(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.DhtSensor, CW, CH);
    private void OnAddObstacleTarget(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.ObstacleTarget, CW, CH);
    private void OnAddLcdDisplay(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.LcdDisplay, CW, CH);
    private void OnAddBluetoothModule(object? s, EventArgs e) => _controller.PlaceAtViewCenter(PlacementType.BluetoothModule, CW, CH);

    // ── Photo strip ──────────────────────────────────────────────────────────

    // Refresh strip whenever a component is added/removed from the canvas
    private void OnComponentListChanged() =>
        MainThread.BeginInvokeOnMainThread(RefreshPhotoStrip);

    /// <summary>
    /// Toggles the strip and restyles its toggle button to match.
    /// </summary>
    private void OnTogglePhotoStrip(object? s, EventArgs e)
    {
        _showPhotoStrip = !_showPhotoStrip;
        PhotoToggleLbl.Text = _showPhotoStrip ? "عرض ✓" : "إخفاء";
        PhotoToggleBorder.BackgroundColor = _showPhotoStrip ? Color.FromArgb("#1F3D1F") : Helpers.Theme.BoardRaised;
        PhotoStripBorder.IsVisible = _showPhotoStrip;
        // A rebuild is needed on show because RefreshPhotoStrip does nothing while the strip is
        // hidden, so any changes made meanwhile are not yet drawn.
        if (_showPhotoStrip) RefreshPhotoStrip();
    }

    /// <summary>
    /// Rebuilds the whole strip from scratch on every call instead of patching it, so removed parts
    /// disappear without extra bookkeeping.
    /// </summary>
    private void RefreshPhotoStrip()
    {
        if (!_showPhotoStrip) return;
        PhotoStripPanel.Children.Clear();
        var added = new HashSet<Type>();
        foreach (var c in _controller.Components)
        {
            Type t = c.GetType();
            // Cards are deduplicated by runtime type. Example: three LEDs and one button give two
            // cards, ordered by first appearance in the component list.
            if (!added.Add(t)) continue;
            // Types missing from the map get no card and no error. Item1 is an optional image file
            // and Item2 is the caption.
            if (_compPhotoMap.TryGetValue(t, out var info))
                PhotoStripPanel.Children.Add(BuildPhotoCard(info.Item1, info.Item2));
        }
        // The hint appears whenever no card was added, including when components exist but none of
        // their types is in the map.
        if (PhotoStripPanel.Children.Count == 0)
            PhotoStripPanel.Children.Add(new Label
            {
                Text = "أضف مكونات للكانفس",
                TextColor = Helpers.Theme.SilkscreenDim,
                FontSize = 11, VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(4, 0),
            });
    }

    /// <summary>
    /// Builds one fixed-size card: a rounded 54-unit frame with 2 units of padding around a 50-unit
    /// picture, over a caption capped at the stack's 58-unit width.
    /// </summary>
    private static View BuildPhotoCard(string? imageSource, string label)
    {
        var imgBorder = new Border
        {
            WidthRequest = 54, HeightRequest = 54, Padding = new Thickness(2),
            BackgroundColor = Helpers.Theme.BoardSurface,
            StrokeThickness = 1,
            Stroke = new SolidColorBrush(Helpers.Theme.TraceLine),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(9) },
        };
        // With no image file, a centred emoji placeholder fills the frame instead.
        View imgContent = imageSource is null
            ? new Label { Text = "📦", FontSize = 24, HorizontalOptions = LayoutOptions.Center,
                          VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center }
            : new Image { Source = ImageSource.FromFile(imageSource),
                          WidthRequest = 50, HeightRequest = 50, Aspect = Aspect.AspectFit };
        imgBorder.Content = imgContent;

        var lbl = new Label
        {
            Text = label, FontSize = 8, TextColor = Helpers.Theme.Silkscreen,
            HorizontalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center,
            MaximumWidthRequest = 58, LineBreakMode = LineBreakMode.TailTruncation,
        };
        // The caption's MaximumWidthRequest matches this width, so long names are tail-truncated
        // instead of widening the card.
        return new VerticalStackLayout { Spacing = 4, WidthRequest = 58, Children = { imgBorder, lbl } };
    }

    /// <summary>
    /// Fills the shared overlay and shows it; each info handler below reuses these same controls.
    /// </summary>
    private void ShowComponentInfo(string title, string description, string? imageSource)
    {
        CompInfoTitle.Text = title;
        CompInfoText.Text  = description;
        if (imageSource is not null)
        {
            CompInfoImage.Source            = ImageSource.FromFile(imageSource);
            CompInfoImageBorder.IsVisible   = true;
        }
        else
        {
            // Source is cleared so the previous part's picture does not linger in the hidden frame
            // and reappear later.
            CompInfoImage.Source            = null;
            CompInfoImageBorder.IsVisible   = false;
        }
        CompInfoOverlay.IsVisible = true;
    }

    /// <summary>
    /// Closing only hides the overlay; the text and image stay until the next ShowComponentInfo
    /// overwrites them.
    /// </summary>
    private void OnCloseCompInfo(object? s, EventArgs e) => CompInfoOverlay.IsVisible = false;
    /// <summary>
    /// Each info handler passes a title, an Arabic paragraph, a blank line and an English
    /// paragraph, then an image file name that ImageSource.FromFile resolves.
    /// </summary>
    private void OnInfoLed(object? s, EventArgs e) => ShowComponentInfo("💡 LED",
        "🇪🇬  ليد بيضوء بالكهرباء. وصّله دايماً بمقاومة (220Ω–1kΩ).\n" +
        "الرجل الطويلة هي (+) والقصيرة هي (–)\n\n" +
        "🇬🇧  Light-emitting diode. Always connect with a resistor (220Ω–1kΩ).\n" +
        "Long leg = Anode (+)  |  Short leg = Cathode (–)", "led.webp");

    private void OnInfoRgbLed(object? s, EventArgs e) => ShowComponentInfo("🎨 RGB LED",
        "🇪🇬  RGB LED كاثود مشترك — 4 أرجل: R(+), G(+), B(+), كاثود(−).\n" +
        "وصّل كل قناة لون بـ PWM pin.\n" +
        "استخدم بلوك 🎨 RGB Write لتحديد قيم R وG وB (0–255).\n\n" +
        "🇬🇧  Common-cathode RGB LED — 4 pins: R(+), G(+), B(+), Cathode(−).\n" +
        "Connect each colour channel to a PWM pin (D3/D5/D6/D9/D10/D11).\n" +
        "Use the 🎨 RGB Write block to set R, G, B values (0–255).", "rgb.png");

    private void OnInfoResistor(object? s, EventArgs e) => ShowComponentInfo("⚡ Resistor — مقاومة",
        "🇪🇬  بيحد التيار الكهربائي. استخدمه دايماً مع LED عشان تحميه.\n" +
        "قيم شائعة: 220Ω، 330Ω، 1kΩ. الألوان بتحدد القيمة.\n\n" +
        "🇬🇧  Limits current flow. Always use with LEDs to protect them.\n" +
        "Common values: 220Ω, 330Ω, 1kΩ. Colour bands show the value.", "resisostor.png");

    private void OnInfoPotentiometer(object? s, EventArgs e) => ShowComponentInfo("🎛 Potentiometer — مقاومة متغيرة",
        "🇪🇬  مقاومة متغيرة. دوّر المؤشر لتغيير الإخراج من 0 لـ 1023.\n" +
        "وصّل السلك الأوسط بـ Analog pin (A0–A5) على الأردوينو.\n\n" +
        "🇬🇧  Variable resistor. Turn the knob to change output 0–1023.\n" +
        "Connect middle pin to Analog pin (A0–A5) on Arduino.", "potentiometer.png");

    private void OnInfoButton(object? s, EventArgs e) => ShowComponentInfo("🔘 Button — زرار",
        "🇪🇬  الزرار بيوصّل الطرف بالسلك التاني وهو مضغوط بس. وهو مش مضغوط الطرف بيبقى سايب (Floating) وبيقرا عشوائي.\n" +
        "الحل: وصّل طرف الزرار التاني بـ GND وحط بلوك pinMode INPUT_PULLUP — مش مضغوط = HIGH، مضغوط = LOW.\n\n" +
        "🇬🇧  A pushbutton only connects the pin while pressed; released, the pin floats and reads at random.\n" +
        "Wire the other leg to GND and use INPUT_PULLUP: released = HIGH, pressed = LOW.", "button.jpg");

    private void OnInfoBuzzer(object? s, EventArgs e) => ShowComponentInfo("🔔 Buzzer — بازر",
        "🇪🇬  بيعمل صوت لما يجيله HIGH. اوصله بـ Digital pin.\n" +
        "استخدم PWM pins (3،5،6،9،10،11) لأصوات بترددات مختلفة.\n\n" +
        "🇬🇧  Emits a beep when HIGH. Connect to a digital pin.\n" +
        "Use PWM pins (3,5,6,9,10,11) for different tones.", "buzzer.png");

    private void OnInfoServo(object? s, EventArgs e) => ShowComponentInfo("⚙ Servo Motor — سيرفو",
        "🇪🇬  بيتحرك لزاوية محددة من 0° لـ 180°.\n" +
        "لازم يتوصل بـ PWM pins: 3، 5، 6، 9، 10 أو 11.\n\n" +
        "🇬🇧  Rotates to a precise angle (0° – 180°).\n" +
        "Must connect to PWM pins: 3, 5, 6, 9, 10 or 11.", "servo.jpg");

    private void OnInfoAcLamp(object? s, EventArgs e) => ShowComponentInfo("💡 AC Lamp — لمبة تيار متردد",
        "🇪🇬  لمبة خارجية للدائرة الثانية.\n" +
        "وصّل طرف L بـ NO أو NC الخاص بالريلاي.\n" +
        "وصّل طرف N بالطرف الراجع من مصدر الطاقة الثاني.\n" +
        "اللمبة بتضوي لما يوصلها تيار من الريلاي (220V~ بصري فقط).\n\n" +
        "🇬🇧  External lamp for the relay secondary circuit.\n" +
        "Connect L to relay NO or NC contact.\n" +
        "Connect N to the return side of the secondary supply.\n" +
        "Lamp glows when current flows from relay (220V~ is visual only).", "aclamp.jpg");

    private void OnInfoRelay(object? s, EventArgs e) => ShowComponentInfo("⚡ Relay — ريلاي كهرومغناطيسي",
        "🇪🇬  مفتاح كهرومغناطيسي يتحكم فيه الأردوينو.\n" +
        "طرف VCC يتوصل بـ 5V، وطرف IN بـ Digital pin.\n" +
        "لما IN يبقى HIGH يغلق الدائرة الثانية (NO ← COM).\n" +
        "لما IN يبقى LOW يبقى الدائرة مفتوحة (NC ← COM).\n" +
        "اللمبة 220V بصرية فقط — تعبّر عن حالة الدائرة الثانية.\n\n" +
        "🇬🇧  Electromagnetically switches a secondary circuit.\n" +
        "VCC → 5V, IN → Digital pin.\n" +
        "IN HIGH: NO connects to COM (secondary circuit ON).\n" +
        "IN LOW: NC connects to COM (secondary circuit OFF).\n" +
        "The 220V lamp is visual only — represents circuit state.", "relay.jpg");

    private void OnInfoDcMotor(object? s, EventArgs e) => ShowComponentInfo("🔄 DC Motor — موتور",
        "🇪🇬  موتور بيدور للأمام والخلف. لا تربطه مباشرة بالأردوينو!\n" +
        "يحتاج L298N Driver Module عشان يتحكم فيه بالاتجاه والسرعة.\n\n" +
        "🇬🇧  Spins forward or backward. Never connect directly to Arduino!\n" +
        "Requires an L298N driver module for safe speed & direction control.", "dcmotor.jpg");

    private void OnInfoL298N(object? s, EventArgs e) => ShowComponentInfo("🔧 L298N Motor Driver — درايفر",
        "🇪🇬  بيتحكم في اتجاه وسرعة لغاية موتورين DC.\n" +
        "بيتغذى من مصدر خارجي (6–12V). أطراف EN للسرعة بـ PWM.\n\n" +
        "🇬🇧  Controls direction & speed of up to 2 DC motors.\n" +
        "Needs external power (6–12V). EN pins control speed via PWM.", "l298n.jpg");

    private void OnInfoSmoke(object? s, EventArgs e) => ShowComponentInfo("💨 Smoke Sensor — حساس دخان",
        "🇪🇬  بيحس بالدخان أو الغاز القابل للاشتعال. مخرج رقمي DO: بيبقى LOW لما يحس، وHIGH في الهوا النضيف.\n" +
        "عنده مخرج Analog لقراءة مستوى الحساسية (0–1023).\n\n" +
        "🇬🇧  Detects smoke or combustible gas. Digital output DO: LOW on detection, HIGH in clean air.\n" +
        "Has analog output for reading sensitivity level (0–1023).", "gassensor.jpg");

    private void OnInfoLdr(object? s, EventArgs e) => ShowComponentInfo("☀ LDR — حساس ضوء",
        "🇪🇬  حساس ضوء. بيرجع قيمة من 0 لـ 1023 حسب الإضاءة.\n" +
        "اوصله بـ Analog pin (A0–A5). ضوء أكتر = قيمة أعلى.\n" +
        "ولو قريته بـ digitalRead: بيبقى LOW في النور وHIGH في الضلمة.\n\n" +
        "🇬🇧  Light-Dependent Resistor. Returns 0–1023 based on brightness.\n" +
        "Connect to Analog pin (A0–A5). More light = higher value.\n" +
        "With digitalRead: LOW in the light, HIGH in the dark.", "ldr.jpg");

    /// <summary>
    /// Passes no image, so the overlay hides its picture frame for this part.
    /// </summary>
    private void OnInfoQtr(object? s, EventArgs e) => ShowComponentInfo("📏 QTR-8 — حساس خط بثمانية حساسات",
        "🇪🇬  عارضة فيها ٨ حساسات جنب بعض (S1 على شمال الروبوت). اسحب الخط اللي تحتها وشوف كل حساس شايف قد إيه.\n" +
        "وصّل VCC على 5V وGND على GND، وS1 لـ S8 على أطراف الأردوينو.\n" +
        "في البلوكات: LINE_POS = مكان الخط من 0 لـ 7000 (3500 = في النص)، وLINE_1 لـ LINE_8 = كل حساس من 0 لـ 1000.\n" +
        "دوس على اسم العارضة عشان تبدّل بين QTR-8RC (أطراف رقمية) وQTR-8A (تناظرية — محتاجة ٨ أطراف A، يعني نانو).\n\n" +
        "🇬🇧  Eight reflectance sensors side by side (S1 = robot's left). Drag the line under the bar.\n" +
        "Blocks: LINE_POS = line position 0–7000 (3500 = centred), LINE_1..LINE_8 = each sensor 0–1000.\n" +
        "Tap the board name to switch QTR-8RC (digital) ⇄ QTR-8A (analog, needs A0–A7 → Nano).", null);

    private void OnInfoInfrared(object? s, EventArgs e) => ShowComponentInfo("🔴 Infrared Sensor — حساس IR",
        "🇪🇬  بيكشف الأجسام القريبة أو العوائق بالأشعة تحت الحمراء.\n" +
        "مخرج رقمي: بيبقى LOW لما يحس بجسم في النطاق، وHIGH لما مفيش.\n\n" +
        "🇬🇧  Detects nearby objects or obstacles using infrared light.\n" +
        "Digital output: LOW when an object is detected in range, HIGH otherwise.", "ir.jpg");

    private void OnInfoUltrasonic(object? s, EventArgs e) => ShowComponentInfo("🔊 Ultrasonic Sensor — حساس مسافة",
        "🇪🇬  بيقيس المسافة (2–400 سم) بالموجات فوق الصوتية.\n" +
        "Trig = بيبعت النبضة  |  Echo = بيقيس وقت رجوعها.\n\n" +
        "🇬🇧  Measures distance (2–400 cm) using sound waves.\n" +
        "Trig pin = sends pulse  |  Echo pin = measures return time.", "ultra.jpg");

    private void OnInfoDht(object? s, EventArgs e) => ShowComponentInfo("🌡 DHT Sensor — حساس حرارة",
        "🇪🇬  بيقيس الحرارة (°C) والرطوبة (%).\n" +
        "سلك واحد للبيانات. DHT11 = عادي، DHT22 = دقيق.\n\n" +
        "🇬🇧  Measures Temperature (°C) and Humidity (%).\n" +
        "Single data pin. DHT11 = basic, DHT22 = high accuracy.", "dht.jpg");

    /// <summary>
    /// No image is passed here either, so only the text is shown.
    /// </summary>
    private void OnInfoLcd(object? s, EventArgs e) => ShowComponentInfo("🖥 LCD 20×4 — شاشة LCD",
        "🇪🇬  شاشة LCD تعمل بـ I2C. 4 صفوف × 20 حرف في كل صف.\n" +
        "اوصّل VCC بـ 5V، GND بـ GND، SDA بـ A4، SCL بـ A5.\n" +
        "استخدم بلوك LCD Print لعرض النصوص والأرقام.\n\n" +
        "🇬🇧  I2C LCD display. 4 rows × 20 characters per row.\n" +
        "Connect VCC→5V, GND→GND, SDA→A4, SCL→A5.\n" +
        "Use LCD Print blocks to display text or variable values.", null);

    private void OnInfoBluetooth(object? s, EventArgs e) => ShowComponentInfo("📶 Bluetooth HC-05 — وحدة بلوتوث",
        "🇪🇬  وحدة بلوتوث تسيريال بتوصّل الأردوينو بالهاتف لاسلكيًا.\n" +
        "TXD (إرسال الوحدة) تتوصّل بـ RX الأردوينو، وRXD (استقبال الوحدة) بـ TX الأردوينو.\n" +
        "استخدم بلوكات Serial Print / Serial Read للتخاطب معاها.\n\n" +
        "🇬🇧  Bluetooth serial module for wireless Arduino ↔ phone communication.\n" +
        "TXD (module transmit) → Arduino RX, RXD (module receive) → Arduino TX.\n" +
        "Use Serial Print / Serial Read blocks to talk to it.", null);
    /// <summary>
    /// Reuses the ultrasonic sensor's picture, since the target is described as the object in front
    /// of that sensor.
    /// </summary>
    private void OnInfoObstacleTarget(object? s, EventArgs e) => ShowComponentInfo("📏 Obstacle Target — هدف المسافة",
        "🇪🇬  جسم/جدار وهمي أمام حساس الـ Ultrasonic.\n" +
        "اسحب السلايدر لتغيير المسافة (2–400 سم).\n" +
        "لما المسافة أقل من 30 سم، Echo يبقى HIGH.\n\n" +
        "🇬🇧  A virtual wall/object in front of the HC-SR04.\n" +
        "Drag the slider to set distance (2–400 cm).\n" +
        "When distance ≤ 30 cm, Echo pin goes HIGH.", "ultra.jpg");

    /// <summary>
    /// The battery info has no picture; the frame is hidden.
    /// </summary>
    private void OnInfoBattery(object? s, EventArgs e) => ShowComponentInfo("🔋 9V Battery — بطارية",
        "🇪🇬  بطارية 9 فولت تغذية خارجية للدايرة.\n" +
        "اوصل (+) بـ VIN على الأردوينو و(–) بـ GND.\n\n" +
        "🇬🇧  External 9V power supply for the circuit.\n" +
        "Connect (+) to Arduino VIN and (–) to GND.", null);

    /// <summary>
    /// The breadboard info likewise passes null, so it shows text only.
    /// </summary>
    private void OnInfoBreadboard(object? s, EventArgs e) => ShowComponentInfo("🟫 Breadboard — لوحة توصيل",
        "🇪🇬  لوحة توصيل للتجارب بدون لحيم.\n" +
        "كل صف أفقي (5 ثقوب) متوصل كهربائياً مع بعض.\n\n" +
        "🇬🇧  Prototyping board. Build circuits without soldering.\n" +
        "Each horizontal row (5 holes) is electrically connected.", null);

    #endregion


}
