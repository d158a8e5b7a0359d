/*
 * Builds the editing controls for code blocks on the simulation page: pin and source pickers, the
 * value input of a condition row, the AND/OR toggle, and the shells of conditional and repeat
 * blocks. The pin lists join the fixed ArduinoUno name tables with entries taken from the canvas:
 * QTR line names when a QTR sensor is placed, ultrasonic sensors wired to the Arduino, and gamepad
 * names. Each control writes the user's choice back through a setter delegate and then calls
 * NotifyCodeModified. The condition pin picker also runs refreshValue, so ConditionValueControl
 * can rebuild the value side to suit the new pin kind.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Canvas;
using CylaRex.Canvas.Components;
using CylaRex.Canvas.Drawing;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Models.Robot;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // ── Control-block UI helpers ──

    // الدبابيس الرقمية D0..D13 (INPUT / INPUT_PULLUP / OUTPUT) والتماثلية A0..A5.
    private View ConditionPinPicker(CodeBlock block, Func<CodeBlock, string> getter, Action<CodeBlock, string> setter, Action refreshValue)
    {
        // Keys are pin keys built by SimulationEngine.UsPin from a sensor's Trig and Echo pins,
        // and values are their display labels. The same map feeds both the item list and the label
        // lookup below.
        var usOpts = UsSensorOptions();   // حساسات الموجات (مرتّبة حسب المسافة من الاردوينو)
        // Item order is digital, readable analog, line names (only with a QTR), per-sensor
        // ultrasonic keys, SERIAL, ULTRASONIC, then gamepad names.
        var names = ArduinoUno.DigitalPinNames.Concat(ReadableAnalogPins).Concat(LinePinNames)
                        .Concat(usOpts.Keys).Append("SERIAL").Append("ULTRASONIC").Concat(GamepadPinNames).ToArray();
        var border = new Border { Padding = new Thickness(4, 0), BackgroundColor = Color.FromArgb("#1565C0"),
            StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 6 } };
        var picker = new Picker { TextColor = Colors.White, FontSize = BlkFont, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.Fill};
        // The last delegate turns a stored key into its displayed text. Per-sensor keys get their
        // distance label, ULTRASONIC gets its explanatory suffix, and any other name is shown as
        // is.
        BindVariablePicker(picker, names, () => getter(block),
            p => { setter(block, p); refreshValue(); NotifyCodeModified(); },
            p => usOpts.TryGetValue(p, out var labeled) ? labeled : UltrasonicLabel(p));
        border.Content = picker;
        return border;
    }
    /// <summary>
    /// Only the generic ULTRASONIC key gets the note about the Ultrasonic Read block; every other
    /// name passes through unchanged.
    /// </summary>
    private static string UltrasonicLabel(string p) => p == "ULTRASONIC" ? "ULTRASONIC  (من بلوك Ultrasonic Read)" : p;

    /// <summary>حساسات الموجات (الأقرب للاردوينو أولاً) → قيمة "TRIG/ECHO" + وسم يوضّح الأقرب.</summary>
    private Dictionary<string, string> UsSensorOptions()
    {
        var opts = new Dictionary<string, string>();
        var ard = _engine.Components.OfType<ArduinoUno>().FirstOrDefault();
        // With no ArduinoUno in the engine the map stays empty, so pickers show no per-sensor
        // entries.
        if (ard == null) return opts;
        var ardPins = new HashSet<Pin>(ard.Pins);
        // For each canvas component, finds the squared distance from the sensor's Trig pin to the
        // nearest Arduino pin, using absolute positions (pin offset plus component position).
        // Gamepads are excluded even if they expose an ultrasonic sensor.
        var usCols = _controller.Components.Select(c =>
        {
            var us = c is GamepadComponent ? (UltrasonicSensor?)null : (c as IUltrasonicCanvas)?.Us;
            // Squared distances are enough because they are only used for ordering. For example,
            // dx = 3 and dy = 4 give s = 25. Non-sensors keep float.MaxValue and are filtered out
            // next.
            float d = float.MaxValue;
            if (us != null)
                foreach (var p in ardPins)
                {
                    float dx = us.Trig.X + us.X - (p.X + ard.X), dy = us.Trig.Y + us.Y - (p.Y + ard.Y);
                    var s = dx * dx + dy * dy;
                    if (s < d) d = s;
                }
            return (d, us);
        }).Where(t => t.us != null).OrderBy(t => t.d).Select(t => t.us!).Distinct().ToList();
        int idx = 0;
        foreach (var us in usCols)
        {
            // The counter advances before the wiring checks, so a sensor without Arduino pins
            // still uses up a number. If the second-nearest sensor is not wired, the third one is
            // labelled 3.
            idx++;
            // Sensors whose Trig or Echo cannot be resolved to an Arduino pin by PinAt get no
            // entry.
            var trig = ard.PinAt(us.Trig); if (trig == null) continue;
            var echo = ard.PinAt(us.Echo); if (echo == null) continue;
            // Maps each decimal digit to its Arabic-Indic form by offsetting from U+0660, so 12
            // becomes "١٢".
            var lbl = string.Concat(idx.ToString().Select(c => (char)(0x0660 + (c - '0'))));   // ١ ٢ …
            // TryAdd keeps the first, nearer label when two sensors produce the same key. The
            // unnumbered label is used only when exactly one sensor was found, counting skipped
            // ones.
            opts.TryAdd(SimulationEngine.UsPin(trig, echo), usCols.Count == 1
                ? $"المسافة  ({trig}/{echo})"
                : $"المسافة · حساس {lbl}  ({trig}/{echo})");
        }
        return opts;
    }

    /// <summary>Value picker over the readable pins: digital, analog, line, ULTRASONIC and gamepad.</summary>
    private View SerialValuePicker(CodeBlock block, Func<CodeBlock, string> getter, Action<CodeBlock, string> setter)
    {
        // Same sources as the condition picker, but without SERIAL or the per-sensor keys. No
        // label delegate is passed, so raw names are shown.
        var names = ArduinoUno.DigitalPinNames.Concat(ReadableAnalogPins).Concat(LinePinNames)
                        .Append("ULTRASONIC").Concat(GamepadPinNames).ToArray();
        var border = new Border { Padding = new Thickness(4, 0), BackgroundColor = Color.FromArgb("#1565C0"),
            StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 6 } };
        var picker = new Picker { TextColor = Colors.White, FontSize = BlkFont, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.Fill};
        BindVariablePicker(picker, names, () => getter(block),
            p => { setter(block, p); NotifyCodeModified(); }, null);
        border.Content = picker;
        return border;
    }

    /// <summary>
    /// Describes the canvas circuit as RobotHardware for the line array. For each of the first
    /// eight QTR pins it looks for a wire joining that pin to a pin of the first ArduinoComponent
    /// and records that Arduino pin name, or "NC" when there is none.
    /// </summary>
    private CylaRex.Models.Robot.RobotHardware CircuitHardware()
    {
        var qtr = _controller.Components.OfType<QtrSensorComponent>().FirstOrDefault();
        // Returns null despite the non-nullable return type when no QTR is on the canvas, so
        // callers must check for it.
        if (qtr == null) return null!;
        var unoC = _controller.Components.OfType<ArduinoComponent>().FirstOrDefault();
        var order = new string[8];
        for (int i = 0; i < 8; i++)
        {
            var qtrPt = qtr.Pins[i];
            string? via = null;
            foreach (var w in _controller.Wires)
            {
                // Wires without an EndPin are skipped before the end comparison.
                if (w.EndPin == null) continue;
                // Wire direction does not matter: whichever end is the QTR pin, the other end is
                // the candidate. The first matching wire wins because of the break.
                var other = w.StartPin == qtrPt ? w.EndPin : w.EndPin == qtrPt ? w.StartPin : null;
                if (other != null && unoC != null && unoC.Pins.Contains(other)) { via = other.PinName; break; }
            }
            order[i] = via ?? "NC";
        }
        // Board type comes from the engine's Arduino and is false when there is none. The driver
        // is always L298N, and the QTR model's Analog flag picks the line array kind.
        return new CylaRex.Models.Robot.RobotHardware(_engine.Arduino?.IsNano ?? false, CylaRex.Models.Robot.MotorDriverKind.L298N,
            qtr.Model.Analog ? CylaRex.Models.Robot.LineArrayKind.Qtr8AAnalog : CylaRex.Models.Robot.LineArrayKind.Qtr8ADigital)
        { QtrPinsOverride = order };
    }

    /// <summary>Readable analog pins (ArduinoUno.AnalogPinNames, board-aware).</summary>
    private string[] ReadableAnalogPins => ArduinoUno.AnalogPinsFor(_engine.Arduino?.IsNano ?? false);
    /// <summary>Synthetic line-array names — present only with the QTR on the canvas.</summary>
    private IEnumerable<string> LinePinNames => _controller.Components.OfType<QtrSensorComponent>().Any()
        ? new[] { "LINE_SIDE", "LINE_POS" }.Concat(Enumerable.Range(1, 8).Select(i => $"LINE_{i}")) : Enumerable.Empty<string>();

    /// <summary>Every Uno pin (D0..D13 + A0..A5), grouped digital then analog. Void
    /// blocks (SET_PIN/TOGGLE/PWM) drive any of them — unlike the conditional picker,
    /// which is limited to what readState can observe.</summary>
    private View AllPinPicker(CodeBlock block, Func<CodeBlock, string> getter, Action<CodeBlock, string> setter,
        Action? afterChange = null, bool analogSource = false)
    {
        // حساسات الموجات المتصلة فقط (بعيداً عن القطع المنعزلة) — مقروءة كدبابيس تماثلية.
        var usOpts = analogSource ? UsSensorOptions() : new Dictionary<string, string>();
        // With analogSource the list holds the readable analog pins, line names, sensor keys and
        // ULTRASONIC. Otherwise it holds every name in ArduinoUno.AnalogPinNames.
        var names = ArduinoUno.DigitalPinNames
            .Concat(analogSource ? ReadableAnalogPins.Concat(LinePinNames).Concat(usOpts.Keys).Append("ULTRASONIC") : ArduinoUno.AnalogPinNames).ToArray();
        var border = new Border { Padding = new Thickness(4, 0), BackgroundColor = Color.FromArgb("#1565C0"),
            StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 6 } };
        var picker = new Picker { TextColor = Colors.White, FontSize = BlkFont, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.Fill};
        // Items show labels while names keeps the keys, and both share the same index.
        foreach (var n in names) picker.Items.Add(usOpts.TryGetValue(n, out var labeled) ? labeled : UltrasonicLabel(n));
        int idx = Array.IndexOf(names, getter(block));
        // A stored value not found in the list shows item 0 but is not written back until the user
        // changes the selection.
        picker.SelectedIndex = idx >= 0 ? idx : 0;
        picker.SelectedIndexChanged += (_, _) =>
        {
            // NotifyCodeModified and afterChange still run when the index falls outside names.
            if (picker.SelectedIndex >= 0 && picker.SelectedIndex < names.Length) setter(block, names[picker.SelectedIndex]);   // displayed label → pin key
            NotifyCodeModified();
            afterChange?.Invoke();
        };
        border.Content = picker;
        return border;
    }

    /// <summary>A picker limited to PWM-capable pins (~ marked).</summary>
    private View PwmPinPicker(CodeBlock block, Func<CodeBlock, string> getter, Action<CodeBlock, string> setter)
    {
        var picker = new Picker { TextColor = Colors.White, FontSize = BlkFont, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.Fill};
        foreach (var n in ArduinoUno.PwmPinNames) picker.Items.Add(n);
        // A null pin is displayed as D9 without being written. A stored pin that is not
        // PWM-capable is replaced by D9 in the block itself when the control is built.
        string cur = getter(block) ?? "D9";
        int idx = Array.IndexOf(ArduinoUno.PwmPinNames, cur);
        if (idx < 0) { setter(block, "D9"); idx = Array.IndexOf(ArduinoUno.PwmPinNames, "D9"); }
        picker.SelectedIndex = idx;
        picker.SelectedIndexChanged += (_, _) =>
        {
            // Items are the raw pin names, so the selected text can be stored directly.
            if (picker.SelectedItem is string s) setter(block, s);
            NotifyCodeModified();
        };
        { var pw = new Border { Padding = new Thickness(4, 0), BackgroundColor = Color.FromArgb("#1B4F72"),
            StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 6 } }; pw.Content = picker; return pw; };
    }

    /// <summary>
    /// Builds the right input for the value side of a condition row, based on
    /// what kind of reading the selected PIN gives:
    ///   LINE_SIDE                              → left/right picker
    ///   D* (digital) with an = / ≠ operator    → state picker
    ///   anything else (A*, SERIAL, ultrasonic, GP_*, VAR:*, line readings, or a
    ///   digital pin compared with > / &lt;)     → numeric value input
    /// </summary>
    private View ConditionValueControl(CodeBlock block,
        Func<CodeBlock, string> pinGetter,
        Func<CodeBlock, ConditionOperator> opGetter,
        Func<CodeBlock, PinState> stateGetter,
        Action<CodeBlock, PinState> stateSetter,
        Func<CodeBlock, int> valGetter,
        Action<CodeBlock, int> valSetter)
    {
        var pin = pinGetter(block);
        // Any of these sources is compared numerically. Only a pin outside this set (a digital
        // pin) can get the state picker.
        bool analog = pin?.StartsWith("A", StringComparison.Ordinal) == true
            || pin == "SERIAL"
            || SimulationEngine.IsUsPin(pin) || pin == "ULTRASONIC"
            || pin?.StartsWith("GP_", StringComparison.Ordinal) == true
            || pin?.StartsWith("VAR:", StringComparison.Ordinal) == true
            || SimulationEngine.IsLinePin(pin);   // synthetic line readings read like analog
        var op = opGetter(block);

        if (pin == "LINE_SIDE")
            return LineSidePicker(block, valGetter, valSetter);   // left/right only is unambiguous

        // Example: D7 with = gives the state picker, while D7 with > gives a number entry.
        bool state = !analog && op is ConditionOperator.Equal or ConditionOperator.NotEqual;

        if (state)
            return StatePicker(block, stateGetter, stateSetter);

        // Entries are clamped symmetrically: LINE_POS to ±7000, everything else to ±1023. Typing
        // 5000 for A0 stores 1023.
        int maxMag = pin == "LINE_POS" ? 7000 : 1023;
        return NumberEntry(valGetter(block), v => valSetter(block, Math.Clamp(v, -maxMag, maxMag)), "#1A1830", true);
    }

    /// <summary>Left/right value picker for LINE_SIDE conditions.</summary>
    private View LineSidePicker(CodeBlock block, Func<CodeBlock, int> valGetter, Action<CodeBlock, int> valSetter)
    {
        var picker = new Picker
        {
            TextColor = Colors.White,
            FontSize = BlkFont,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
        };
        foreach (var label in LineSideLabels) picker.Items.Add(label);
        var current = valGetter(block);
        // Values outside 0..3 are reset to 2 and written back, so the block never keeps an index
        // the picker cannot show.
        if (current is < 0 or > 3) { current = 2; valSetter(block, current); }
        picker.SelectedIndex = current;
        picker.SelectedIndexChanged += (_, _) =>
        {
            // The stored value is the picker index, so the order of LineSideLabels defines what
            // each value means.
            if (picker.SelectedIndex >= 0) valSetter(block, picker.SelectedIndex);
            NotifyCodeModified();
        };
        var w = new Border { Padding = new Thickness(4, 0), BackgroundColor = Color.FromArgb("#1A1830"),
            StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 6 } };
        w.Content = picker;
        return w;
    }

    /// <summary>The block's logic connector button cycling its AND/OR operator.
    /// <paramref name="row2"/> = the extra condition row, shown while an operator is set.
    /// <paramref name="logicLabel2"/> = the mirrored label on that row so
    /// the AND/OR never disappears when the second row is showing.</summary>
    private Button LogicToggleBtn(CodeBlock block, string accentColor, View row2, Label logicLabel2)
    {
        var inactive = Helpers.Theme.BoardRaised;
        var active   = Color.FromArgb(accentColor);
        var btn = new Button
        {
            Text = LogicText(block.LogicOp),
            BackgroundColor = block.LogicOp == LogicOperator.None ? inactive : active,
            TextColor = Colors.White, FontSize = 11, FontAttributes = FontAttributes.Bold,
            CornerRadius = 6, WidthRequest = 36, HeightRequest = 28,
            Padding = new Thickness(0),
        };
        btn.Clicked += (_, _) =>
        {
            // Cycles None → AND → OR → None. When extra conditions exist, OR returns to AND
            // instead, so the rows are never hidden while they hold conditions.
            block.LogicOp = block.LogicOp == LogicOperator.None ? LogicOperator.And
                          : block.LogicOp == LogicOperator.And  ? LogicOperator.Or
                          : (block.ExtraConditions.Count > 0 ? LogicOperator.And : LogicOperator.None);
            btn.Text = LogicText(block.LogicOp);
            btn.BackgroundColor = block.LogicOp == LogicOperator.None ? inactive : active;
            // Shows OR whenever the operator is not AND, including None, but row2 is hidden in
            // that case.
            logicLabel2.Text = block.LogicOp == LogicOperator.And ? "AND" : "OR";
            row2.IsVisible = block.LogicOp != LogicOperator.None;
            NotifyCodeModified();
        };
        return btn;
    }

    /// <summary>
    /// Stacks the header row above the nested children inside the shell from BlockShell. label and
    /// accentColor only style these parts.
    /// </summary>
    private View MakeConditionalBlock(CodeBlock block, string label, string accentColor, string bgColor)
    {
        var shell = BlockShell(bgColor, block);
        var stack = new VerticalStackLayout { Spacing = 6 };

        // Header (label + add/del) goes in its OWN row — putting it in the same row as
        // the condition + children container forced the children container to wrap its
        // own rows to fit the column width left over after the header, cascading into
        // heights taller than the conditional block itself.
        stack.Children.Add(MakeConditionHeader(block, label, accentColor, isConditional: true));
        stack.Children.Add(BuildChildrenContainer(block, accentColor));
        shell.Content = stack;
        return shell;
    }

    private View MakeForBlock(CodeBlock block)
    {
        var shell = BlockShell("#2D1528", block);
        var stack = new VerticalStackLayout { Spacing = 6 };

        // Returns a fixed-count entry, a variable caption and a switch. The first two share one
        // grid cell, and the switch chooses between them.
        var (repFrame, varCap, varSwitch) = ValueOrVarControls(block, block.RepeatCount, v => block.RepeatCount = v, "#6E3060", false);

        // Columns hold the accent bar, label, 60-wide count, "times", "var", the switch, a star
        // spacer that pushes delete to the right, and the 30-wide delete button.
        var rowH = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(60)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(30)),
            },
            ColumnSpacing = 6
        };
        rowH.Add(AccentBar("#F778BA"), 0, 0);
        rowH.Add(Lbl("🔢 repeat", "#F778BA", true), 1, 0);
        rowH.Add(repFrame, 2, 0);
        rowH.Add(varCap, 2, 0);    // same spot — swapped by the var switch
        rowH.Add(Lbl("times"), 3, 0);
        rowH.Add(Lbl("var", "#888", false), 4, 0);
        rowH.Add(varSwitch, 5, 0);
        rowH.Add(DeleteBtn(block), 7, 0);
        stack.Children.Add(rowH);
        stack.Children.Add(BuildChildrenContainer(block, "#F778BA"));

        shell.Content = stack;
        return shell;
    }
}
