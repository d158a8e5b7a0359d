/*
 * Builds the condition rows of logic blocks and the pin lists they offer, and reads pin wiring for
 * a line sensor and an LED matrix from the drawn circuit. MakeConditionHeader puts together a
 * primary row, a second row and up to four extra terms, using ConditionPinPicker and
 * OperatorPicker for the pin and comparison. Each edit goes through getter/setter lambdas into the
 * CodeBlock, refreshes the matching value holder and calls NotifyCodeModified. Pin choices are
 * computed from CurrentBoard and the canvas each time a picker is built. Simulation parts come
 * from _engine.Components, while drawn parts and wires come from _controller.
 */
using CylaRex.Canvas;
using CylaRex.Canvas.Components;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Services;
using Plugin.InAppBilling;
using CylaRex.Models.Robot;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    /// <summary>
    /// Returns a vertical stack of row1 (primary condition), row2 (second condition, shown only
    /// when LogicOp is not None) and a host for the extra terms. withDelete=false leaves column 6
    /// of row1 empty.
    /// </summary>
    private Microsoft.Maui.Controls.View MakeConditionHeader(CodeBlock block,
                                       string label, string accentColor,
                                       bool withDelete = true)
    {
        var container = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 3 };

        // الـholder اللي فيه قيمة الشرط (مكان الـguidance) فيتجدد عند تغيير الـpin/المقارنة
        var valueHolder1 = new Microsoft.Maui.Controls.ContentView { HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill };
        // Each holder is created before the rows and passed to the matching OperatorPicker, so the
        // value area can be rebuilt later without rebuilding the row.
        var valueHolder2 = new Microsoft.Maui.Controls.ContentView { HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill };
        void RefreshValue() => valueHolder1.Content = ConditionValueControl(block, b => b.ConditionPin, b => b.ConditionOp,
            b => b.ConditionState, (b, v) => b.ConditionState = v, b => b.ConditionValue, (b, v) => b.ConditionValue = v);
        void RefreshValue2() => valueHolder2.Content = ConditionValueControl(block, b => b.Condition2Pin, b => b.Condition2Op,
            b => b.Condition2State, (b, v) => b.Condition2State = v, b => b.Condition2Value, (b, v) => b.Condition2Value = v);
        // Filled once here, before any row exists. The same callbacks are handed to the pickers,
        // which call them after every pin or operator change.
        RefreshValue();
        RefreshValue2();

        // One badge instance is placed in row2 and also given to the logic toggle in row1, which
        // receives it together with row2.
        var andBadge = Lbl(block.LogicOp == LogicOperator.And ? "AND" : "OR", accentColor, true);

        // Uses the same seven column widths as row1 so the two rows line up: 4 bar, auto label, 76
        // pin, 50 operator, star value, 40 button, 30 delete.
        var row2 = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(4)),
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(76)),
                new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(50)),
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(40)),
                new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(30)),
            },
            ColumnSpacing = 5,
            Margin = new Microsoft.Maui.Thickness(0, 1, 0, 0),
            IsVisible = block.LogicOp != LogicOperator.None,
        };
        row2.Add(new Microsoft.Maui.Controls.BoxView
        {
            Color = Microsoft.Maui.Graphics.Color.FromArgb(accentColor),
            WidthRequest = 2,
            CornerRadius = 1,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        }, 0);
        row2.Add(andBadge, 1);
        // Choosing any pin that starts with GP_ also resets the second compared value to 1. The
        // primary row does the same for ConditionValue.
        row2.Add(ConditionPinPicker(block, b => b.Condition2Pin,
                                     (b, v) => { b.Condition2Pin = v; if (v.StartsWith("GP_", StringComparison.Ordinal)) b.Condition2Value = 1; },
                                     RefreshValue2),              2);
        row2.Add(OperatorPicker(block, b => b.Condition2Op,
                                 (b, v) => b.Condition2Op = v,
                                 valueHolder2, RefreshValue2),     3);
        row2.Add(valueHolder2, 4);

        // شروط إضافية (حتى 4): تظهر تحت السطرين لما الـOP مش None
        var extrasHost = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 3 };
        // Extras follow row2's visibility, so setting the logic to None hides them too while
        // block.ExtraConditions keeps its terms.
        extrasHost.SetBinding(Microsoft.Maui.Controls.VisualElement.IsVisibleProperty,
            new Microsoft.Maui.Controls.Binding("IsVisible", source: row2));
        // Declared as null first so RebuildExtras can capture it. The null check inside covers any
        // call made before the button is assigned.
        Microsoft.Maui.Controls.Button? addCondBtn = null;
        // Throws away every extra row and rebuilds one per term in list order. This callback is
        // handed to each row, and it also keeps the add button enabled only while there are fewer
        // than 4 terms.
        void RebuildExtras()
        {
            extrasHost.Children.Clear();
            foreach (var extra in block.ExtraConditions)
                extrasHost.Children.Add(MakeExtraConditionRow(block, extra, RebuildExtras));
            if (addCondBtn != null)
                addCondBtn.IsEnabled = block.ExtraConditions.Count < 4;
        }
        // Builds the initial rows directly. The button's enabled state is set in its own
        // initializer instead.
        foreach (var extra in block.ExtraConditions)
            extrasHost.Children.Add(MakeExtraConditionRow(block, extra, RebuildExtras));

        addCondBtn = new Microsoft.Maui.Controls.Button
        {
            Text = "＋",
            BackgroundColor = CylaRex.Helpers.Theme.BoardRaised,
            TextColor = Microsoft.Maui.Graphics.Colors.White,
            FontSize = 11, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
            CornerRadius = 6, WidthRequest = 36, HeightRequest = 28,
            Padding = new Microsoft.Maui.Thickness(0),
            IsEnabled = block.ExtraConditions.Count < 4
        };
        Microsoft.Maui.Controls.ToolTipProperties.SetText(addCondBtn, "إضافة شرط تالت");
        // Adds a new term that starts as AND. The final RebuildExtras rebuilds all rows from the
        // list, so the list alone decides what is shown. Going from 3 to 4 terms disables the
        // button.
        addCondBtn.Clicked += (_, _) =>
        {
            // Guards against a click that arrives before IsEnabled is updated.
            if (block.ExtraConditions.Count >= 4) return;
            var term = new ConditionTerm { LogicOp = LogicOperator.And };
            block.ExtraConditions.Add(term);
            extrasHost.Children.Add(MakeExtraConditionRow(block, term, RebuildExtras));
            RebuildExtras();
            // Reports the change, because adding a term changes the block's structure, not just a
            // value.
            NotifyCodeModified();
        };
        row2.Add(addCondBtn, 5);

        // سطر 1
        var row1 = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(4)),
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(76)),
                new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(50)),
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(40)),
                new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(30)),
            },
            ColumnSpacing = 5,
        };
        // Same column layout as row2 so the pickers and value holders stack in aligned columns.
        row1.Add(AccentBar(accentColor),   0);
        row1.Add(Lbl(label, accentColor, true),            1);
        row1.Add(ConditionPinPicker(block, b => b.ConditionPin,
                                     (b, v) => { b.ConditionPin = v; if (v.StartsWith("GP_", StringComparison.Ordinal)) b.ConditionValue = 1; },
                                     RefreshValue),              2);
        row1.Add(OperatorPicker(block, b => b.ConditionOp,
                                 (b, v) => b.ConditionOp = v,
                                 valueHolder1, RefreshValue),     3);
        row1.Add(valueHolder1, 4);
        // The toggle gets row2 and the badge so it can show or hide the second row and relabel the
        // operator.
        row1.Add(LogicToggleBtn(block, accentColor, row2, andBadge), 5);
        if (withDelete) row1.Add(DeleteBtn(block),         6);

        container.Children.Add(row1);
        container.Children.Add(row2);
        container.Children.Add(extrasHost);
        return container;
    }

    // أزرار المقارنة (= ≠ < > ≤ ≥) - بدل الـPicker لكل شرط
    private Microsoft.Maui.Controls.View OperatorPicker(CodeBlock block,
        Func<CodeBlock, ConditionOperator> getter, Action<CodeBlock, ConditionOperator> setter,
        Microsoft.Maui.Controls.ContentView valueHolder, Action refreshValue)
    {
        // Looks up the current operator in _opValues. The _opLabels array must be parallel to it
        // and of the same length.
        int idx = Array.IndexOf(_opValues, getter(block));
        // An operator that is not in the list is shown with the first label.
        if (idx < 0) idx = 0;
        var btn = new Microsoft.Maui.Controls.Button
        {
            Text = _opLabels[idx],
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A2830"),
            TextColor = Microsoft.Maui.Graphics.Colors.White,
            FontSize = BlkFont, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
            CornerRadius = 6, WidthRequest = 46, HeightRequest = 28,
            Padding = new Microsoft.Maui.Thickness(0)
        };
        // Reads the current value again on every click instead of using idx, so a change made
        // elsewhere is cycled from correctly.
        btn.Clicked += (_, _) =>
        {
            int i = Array.IndexOf(_opValues, getter(block));
            // Moves one step forward and wraps around. With 6 operators, index 5 goes to 0, and an
            // unknown value (-1) is treated as 0 and goes to 1.
            i = ((i < 0 ? 0 : i) + 1) % _opValues.Length;
            setter(block, _opValues[i]);
            btn.Text = _opLabels[i];
            refreshValue();
            NotifyCodeModified(); // ⚠️ دايماً ننبّه بالتغيير
        };
        return btn;
    }

    // دروب داون للمكوّنات/المتغيرات اللي تشوفها في الكود (D2..D13، A0..A5، LINE_*، GP_*، SERIAL، dist)
    private Microsoft.Maui.Controls.View ConditionPinPicker(CodeBlock block,
        Func<CodeBlock, string> getter, Action<CodeBlock, string> setter,
        Action refreshValue)
    {
        // Ultrasonic keys map to display labels. Computed once per picker, so sensors wired later
        // appear only after the row is rebuilt.
        var _usOpts = UsSensorOptions();
        // Order of choices: board digital pins, analog pins, line channels (only when a line
        // sensor is drawn), one key per wired distance sensor, SERIAL, ULTRASONIC, then gamepad
        // pins.
        string[] pins = BoardDigitalPins
            .Concat(ReadableAnalogPins)
            .Concat(LinePinNames)
            .Concat(_usOpts.Keys)
            .Append("SERIAL")
            .Append("ULTRASONIC")
            .Concat(GamepadPinNames)
            .ToArray();
        var frame = new Microsoft.Maui.Controls.Border
        {
            Padding = new Microsoft.Maui.Thickness(4, 0),
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#1565C0"),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6f }
        };
        var picker = new Microsoft.Maui.Controls.Picker
        {
            TextColor = Microsoft.Maui.Graphics.Colors.White, FontSize = BlkFont,
            BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill
        };
        // The last argument formats each option: per-sensor keys get their label, ULTRASONIC gets
        // a note, and every other name is shown as is.
        BindVariablePicker(picker, pins, () => getter(block), p =>
        {
            setter(block, p);
            refreshValue();
            NotifyCodeModified(); // ⚠️ دايماً ننبّه بالتغيير
        }, p => _usOpts.TryGetValue(p, out var nm) ? nm : UltrasonicLabel(p));
        frame.Content = picker;
        return frame;
    }

    /// <summary>
    /// Only the ULTRASONIC entry gets an explanatory suffix. Every other value comes back
    /// unchanged.
    /// </summary>
    private static string UltrasonicLabel(string p) =>
        p == "ULTRASONIC" ? "ULTRASONIC  (من بلوك Ultrasonic Read)" : p;

    // دايناميك على عدد/مواضع حساسات المسافة الموصّلة فعلاً
    private Dictionary<string, string> UsSensorOptions()
    {
        // Returns an empty map when no ArduinoUno is in the engine, so the picker then offers no
        // per-sensor distance entries.
        var opts = new Dictionary<string, string>();
        var ard = _engine.Components.OfType<ArduinoUno>().FirstOrDefault();
        if (ard == null) return opts;
        // A set of the board's pins for lookups by FindPin.
        var ardPins = new HashSet<Pin>(ard.Pins);

        // Sensors are ordered by their canvas X position, left to right, and the same model is
        // counted once even if it appears on several components.
        var sensors = _controller.Components
            .Select(c => (pos: c.X, sensor: (c as UltrasonicComponent)?.Model))
            .Where(t => t.sensor != null)
            .OrderBy(t => t.pos)
            .Select(t => t.sensor!)
            .Distinct()
            .ToList();

        int n = 0;
        foreach (var s in sensors)
        {
            // n counts before the wiring checks, so numbers follow canvas order. With three
            // sensors and the middle one unwired, the labels are 1 and 3.
            n++;
            var trig = PinNameOf(s.Trig, ardPins);
            // A sensor whose trigger or echo pin is not on the board is left out of the map.
            if (trig == null) continue;
            var echo = PinNameOf(s.Echo, ardPins);
            if (echo == null) continue;
            // Converts each decimal digit to its Arabic-Indic form by offsetting from U+0660, so
            // 12 becomes ١٢. This only affects the label.
            var num = string.Concat(n.ToString().Select(c => (char)('\u0660' + (c - '0')))); // أرقام عربية للتمييز بس، المفتاح الإنجليزي يفضل
            var key = SimulationEngine.UsPin(trig, echo);
            // The plain label is used only when exactly one sensor model exists on the canvas,
            // wired or not.
            var label = sensors.Count == 1
                ? $"المسافة  ({trig}/{echo})"
                : $"المسافة · حساس {num}  ({trig}/{echo})";
            // Two sensors that produce the same key keep the first label.
            opts.TryAdd(key, label);
        }
        return opts;
    }

    // قراءة تسلسلية من الشاشة - اختيار الدبوس هو اختيار النوع
    private Microsoft.Maui.Controls.View SerialValuePicker(CodeBlock block,
        Func<CodeBlock, string> getter, Action<CodeBlock, string> setter)
    {
        // Same pin sources as the condition picker but without SERIAL or per-sensor distance keys.
        // Picking a name selects what kind of value is read.
        string[] pins = BoardDigitalPins
            .Concat(ReadableAnalogPins)
            .Concat(LinePinNames)
            .Append("ULTRASONIC")
            .Concat(GamepadPinNames)
            .ToArray();
        var frame = new Microsoft.Maui.Controls.Border
        {
            Padding = new Microsoft.Maui.Thickness(4, 0),
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#1565C0"),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6f }
        };
        var picker = new Microsoft.Maui.Controls.Picker
        {
            TextColor = Microsoft.Maui.Graphics.Colors.White, FontSize = BlkFont,
            BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill
        };
        // No display formatter and no value refresh. A change is only stored and reported.
        BindVariablePicker(picker, pins, () => getter(block), p =>
        {
            setter(block, p);
            NotifyCodeModified();
        }, null);
        frame.Content = picker;
        return frame;
    }

    // ربط دبابيس حساس الخطوط من الدائرة المرئية
    private RobotHardware? CircuitHardware()
    {
        // Only the first drawn line sensor is used. With none, there is no hardware to describe.
        var sensor = _controller.Components.OfType<QtrSensorComponent>().FirstOrDefault();
        if (sensor == null) return null;
        var ard = _controller.Components.OfType<ArduinoComponent>().FirstOrDefault();
        // Always 8 entries, one per sensor channel, so sensor.Pins must have at least 8 pins.
        var pins = new string[8];
        for (int i = 0; i < 8; i++)
        {
            // Searches the drawn wires for the first one that joins this sensor pin to a pin of
            // the first drawn Arduino.
            var target = sensor.Pins[i];
            string? found = null;
            foreach (var wire in _controller.Wires)
            {
                // Wires that have no end pin cannot join two pins, so they are skipped.
                if (wire.EndPin == null) continue;
                // The wire may run in either direction, so the other end is whichever side is not
                // the sensor pin.
                PinPoint? other = wire.StartPin == target ? wire.EndPin : wire.EndPin == target ? wire.StartPin : null;
                // Only a board pin counts. A wire to another part is ignored and the search goes
                // on.
                if (other != null && ard != null && ard.Pins.Contains(other)) { found = other.PinName; break; }
            }
            // A channel with no wire to the board, or any channel when no Arduino is drawn, is
            // marked NC.
            pins[i] = found ?? "NC";
        }
        // المحاكي بيستخدم درايفر L298N دايماً
        return new RobotHardware(
            _engine.Arduino?.IsNano ?? false,
            MotorDriverKind.L298N,
            sensor.Model.Analog ? LineArrayKind.Analog : LineArrayKind.RC)
        { QtrPinsOverride = pins };
    }

    // لوحة الأردوينو الحالية - هى اللى بتحدد شكل الدبابيس المتاحة في كل الدروب داون
    private BoardKind CurrentBoard => _engine.Arduino?.Board ?? BoardKind.Uno;

    /// <summary>
    /// True if any Bluetooth module exists in the simulation model, wired or not.
    /// </summary>
    private bool HasBtModule => _engine.Components.OfType<BluetoothModule>().Any();

    // دبابيس مصفوفة LED 8x8 الموصّلة فى الكانفاس (DIN/CLK/CS) - null لو مفيش مصفوفة
    // مشبوكة فعلاً.
    private (string Din, string Clk, string Cs)? MatrixPins
    {
        get
        {
            // Only the first matrix is looked at, and an Arduino must also exist.
            var m = _engine.Components.OfType<LedMatrix>().FirstOrDefault();
            var ard = _engine.Arduino;
            if (m == null || ard == null) return null;
            // Each signal is resolved with PinNameOf. If any of DIN, CLK or CS comes back null, the
            // whole result is null.
            return (PinNameOf(m.DIN, ard.Pins), PinNameOf(m.CLK, ard.Pins), PinNameOf(m.CS, ard.Pins)) is var (din, clk, cs)
                && din != null && clk != null && cs != null
                ? (din, clk, cs) : null;
        }
    }

    // اسم اللوحة الحالية للعرض بالعربي
    private string BoardNameAr => CurrentBoard switch
    {
        CylaRex.Models.Components.BoardKind.Nano => "النانو",
        CylaRex.Models.Components.BoardKind.Mega => "الميجا",
        CylaRex.Models.Components.BoardKind.Esp32 => "ESP32",
        _ => "الأونو"
    };

    // أسماء دبابيس اللوحة الحالية - مصدر واحد في ArduinoUno يشوفها نفس اللي
    // يوصّل الأسلاك ويقرا الكود
    private string[] BoardDigitalPins => ArduinoUno.DigitalPinsFor(CurrentBoard);
    /// <summary>
    /// These lists are recomputed on every access, so switching boards changes what new pickers
    /// offer.
    /// </summary>
    private string[] BoardPwmPins => ArduinoUno.PwmPinsFor(CurrentBoard);
    private string[] BoardAnalogIoPins => ArduinoUno.AnalogIoPinsFor(CurrentBoard);
    /// <summary>
    /// Analog pins that conditions and serial reads can offer for the current board.
    /// </summary>
    private string[] ReadableAnalogPins => ArduinoUno.AnalogPinsFor(CurrentBoard);
    // قنوات حساس الخطوط (لو موجود في الكانفاس)
    private IEnumerable<string> LinePinNames => _controller.Components.OfType<QtrSensorComponent>().Any()
        ? new[] { "LINE_SIDE", "LINE_POS" }.Concat(Enumerable.Range(1, 8).Select(i => $"LINE_{i}"))
        : Enumerable.Empty<string>();
}
