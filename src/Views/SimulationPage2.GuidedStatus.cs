/*
 * Builds a per-part wiring checklist and turns its failures, together with code-analysis findings,
 * into issues for the on-screen mascot's debugger mode. BuildWireCheckItems walks the canvas
 * parts, finds each one's engine model, and emits (label, ok, hint) tuples with Arabic labels and
 * hints. GetDebuggerIssues maps the prefix of each failing label back to a canvas component type,
 * picks an instance, and appends the analyzer results. OnDebuggerMode clears the mascot's issue
 * list and refills it before activating it. The remaining handlers keep controller, service and
 * label state in step with the sound, hot reload, wire animation and slider switches.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    // ══════════════════════════════════════════════════════════
    //  Wire Check Helpers
    // ══════════════════════════════════════════════════════════

    private List<(string Label, bool Ok, string Hint)> BuildWireCheckItems()
    {
        // Resolve L298N motor references
        CodeBlock.ResolveMotorReferences(_blocks);

        // Each tuple is (label, ok, hint); ok true means the check passed, and the resistor's
        // passing item carries an empty hint.
        var items = new List<(string, bool, string)>();
        // Read once and captured by IsPwmPin, so every servo check in this pass tests against the
        // same pin list.
        string[] boardPwm = BoardPwmPins;

        // True when IsWiredToPower or IsWiredToGround reports the pin, and used only to flag motor
        // leads that go straight to a rail.
        bool ToRail(Pin d) => IsWiredToPower(d) || IsWiredToGround(d);
        // A connection's other end is TargetPin when this pin is the SourcePin and SourcePin
        // otherwise; the wiper passes only if some other end has PinType.Analog.
        bool ToAnalog(Pin @as) => @as.Connections.Any(at => (at.SourcePin == @as ? at.TargetPin : at.SourcePin).Type == PinType.Analog);

        // Like ToAnalog, but the signal passes only if some other end's Name is in boardPwm.
        bool IsPwmPin(Pin @as) => @as.Connections.Any(at => boardPwm.Contains((at.SourcePin == @as ? at.TargetPin : at.SourcePin).Name));

        // Items follow the order of _controller.Components, and each part's items stay together in
        // the order they are added.
        foreach (var canvasComp in _controller.Components)
        {
            // The engine model is the first engine component owning any of this canvas part's
            // model pins; a canvas part with no match produces no items.
            var model = _engine.Components.FirstOrDefault(ec => canvasComp.Pins.Any(cp => ec.Pins.Contains(cp.ModelPin)));
            if (model == null) continue;

            // The switch has no default, so a model type without a case, such as the board itself,
            // adds nothing to the checklist.
            switch (model)
            {
                // Input pairs pass if either input of the pair is connected, while output pairs
                // need both outputs connected.
                case L298Driver drv:
                    items.Add(CheckPolarity(drv.VCC,    "L298N — طاقة VCC",        true,  "وصّل VCC بـ (+) البطارية 9V"));
                    items.Add(CheckPolarity(drv.GND,    "L298N — أرضي GND",        false, "وصّل GND بـ (−) البطارية أو GND الأردوينو"));
                    items.Add(("L298N — IN1/IN2 (موتور A)",  drv.IN1.Connections.Any() || drv.IN2.Connections.Any(), "وصّل IN1 أو IN2 بـ Digital Pin (مثل D2, D3)"));
                    items.Add(("L298N — IN3/IN4 (موتور B)",  drv.IN3.Connections.Any() || drv.IN4.Connections.Any(), "وصّل IN3 أو IN4 بـ Digital Pin (مثل D4, D5)"));
                    items.Add(("L298N — OUT1/OUT2 → موتور A", drv.OUT1.Connections.Any() && drv.OUT2.Connections.Any(), "وصّل OUT1 وOUT2 بـ Motor+ وMotor− للموتور A"));
                    items.Add(("L298N — OUT3/OUT4 → موتور B", drv.OUT3.Connections.Any() && drv.OUT4.Connections.Any(), "وصّل OUT3 وOUT4 بـ Motor+ وMotor− للموتور B"));
                    break;
                case DcMotor mot:
                    // A lead wired to a rail fails even if it has other connections, and its label
                    // gets the warning text; an unconnected lead fails with the plain label.
                    bool mp = ToRail(mot.MotorPlus), mm = ToRail(mot.MotorMinus);
                    items.Add((mp ? "موتور DC — Motor+ ⚠️ موصل لطاقة مباشرة!" : "موتور DC — Motor+", mot.MotorPlus.Connections.Any() && !mp, mp ? "افصل Motor+ عن VCC/GND — وصّله بـ OUT1 أو OUT3 من L298N" : "وصّل Motor+ بـ OUT1 أو OUT3 من L298N"));
                    items.Add((mm ? "موتور DC — Motor− ⚠️ موصل لطاقة مباشرة!" : "موتور DC — Motor−", mot.MotorMinus.Connections.Any() && !mm, mm ? "افصل Motor− عن VCC/GND — وصّله بـ OUT2 أو OUT4 من L298N" : "وصّل Motor− بـ OUT2 أو OUT4 من L298N"));
                    break;
                case InfraredSensor ir:
                    items.Add(CheckPolarity(ir.VCC, "IR — VCC",         true,  "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(CheckPolarity(ir.GND, "IR — GND",         false, "وصّل GND بالأرضي"));
                    items.Add(("IR — OUT (إشارة)", ir.OUT.Connections.Any(), "وصّل OUT بـ Digital Pin على الأردوينو"));
                    break;
                case UltrasonicSensor us:
                    items.Add(CheckPolarity(us.VCC,  "HC-SR04 — VCC", true,  "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(CheckPolarity(us.GND,  "HC-SR04 — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("HC-SR04 — TRIG", us.Trig.Connections.Any(), "وصّل TRIG بـ Digital Pin (مثل D9)"));
                    items.Add(("HC-SR04 — ECHO", us.Echo.Connections.Any(), "وصّل ECHO بـ Digital Pin (مثل D10)"));
                    break;
                case ServoMotor srv:
                    // Three outcomes: unconnected fails with a plain hint, connected to a non-PWM
                    // pin fails with a warning label, and only connected plus PWM passes.
                    bool sConn = srv.Signal.Connections.Any(), sPwm = IsPwmPin(srv.Signal);
                    items.Add(CheckPolarity(srv.VCC, "Servo — VCC", true,  "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(CheckPolarity(srv.GND, "Servo — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("Servo — Signal" + (sConn && !sPwm ? " ⚠️ مش على PWM Pin!" : ""), sConn && sPwm, sConn && !sPwm ? "افصل Signal وأعد توصيله بـ PWM Pin (D3,D5,D6,D9,D10,D11)" : "وصّل Signal بـ PWM Pin (مثل D9, D10, D11)"));
                    break;
                case Potentiometer pot:
                    // Same three-way split as the servo, except the wiper is judged by the type of
                    // the pins it connects to rather than by their names.
                    bool wConn = pot.Wiper.Connections.Any(), wAn = ToAnalog(pot.Wiper);
                    items.Add(CheckPolarity(pot.VCC, "Pote — VCC", true,  "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(CheckPolarity(pot.GND, "Pote — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("Pote — Wiper" + (wConn && !wAn ? " ⚠️ مش على Analog Pin!" : ""), wConn && wAn, wConn && !wAn ? "افصل Wiper وأعد توصيله بـ Analog Pin (مثل A0, A1)" : "وصّل Wiper بـ Analog Pin (مثل A0, A1)"));
                    break;
                case LightSensor ls:
                    items.Add(CheckPolarity(ls.VCC, "LDR — VCC",         true,  "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(CheckPolarity(ls.GND, "LDR — GND",         false, "وصّل GND بالأرضي"));
                    items.Add(("LDR — OUT (إشارة)", ls.OUT.Connections.Any(), "وصّل OUT بـ Digital Pin على الأردوينو"));
                    break;
                case Led led:
                    // Checks whether any wire goes from the anode directly to the engine's
                    // FivePin; a hit produces an item that always fails, and its marker makes
                    // GetDebuggerIssues treat it as an error.
                    bool anodeOr5v = led.Anode.Connections.Any(ac => (ac.SourcePin == led.Anode ? ac.TargetPin : ac.SourcePin) == _engine.FivePin);
                    if (anodeOr5v)
                        items.Add(("LED — Anode (+) 🚨 موصول مباشرة لـ 5V — سيحترق!", false, "افصل فوراً! أضف مقاومة 220Ω بين الأنود وأي Digital Pin"));
                    else
                        items.Add(CheckPolarity(led.Anode, "LED — Anode (+)", true, "وصّل الأنود (+) بـ Digital Pin عبر مقاومة 220Ω"));
                    items.Add(CheckPolarity(led.Cathode, "LED — Cathode (−)", false, "وصّل الكاثود (−) بالأرضي GND"));
                    break;
                case Buzzer bz:
                    items.Add(CheckPolarity(bz.Positive, "Buzzer — (+)", true, "وصّل (+) بـ Digital Pin"));
                    items.Add(CheckPolarity(bz.Negative, "Buzzer — (−)", false, "وصّل (−) بالأرضي GND"));
                    break;
                case RgbLed rgb:
                    items.Add(CheckPolarity(rgb.RedPin,   "RGB LED — R (+) أحمر",    true,  "وصّل R(+) بـ Digital/PWM Pin عبر مقاومة (مثل D9)"));
                    items.Add(CheckPolarity(rgb.GreenPin, "RGB LED — G (+) أخضر",    true,  "وصّل G(+) بـ Digital/PWM Pin عبر مقاومة (مثل D10)"));
                    items.Add(CheckPolarity(rgb.BluePin,  "RGB LED — B (+) أزرق",    true,  "وصّل B(+) بـ Digital/PWM Pin عبر مقاومة (مثل D11)"));
                    items.Add(CheckPolarity(rgb.Cathode,  "RGB LED — Cathode (−)",    false, "وصّل الكاثود (−) بالأرضي GND"));
                    break;
                case Resistor res:
                    bool aOk = res.PinA.Connections.Any();
                    bool bOk = res.PinB.Connections.Any();
                    // Neither end connected, exactly one end connected, and both ends connected
                    // give three different items, and only the last one passes.
                    if (!aOk && !bOk)
                        items.Add(("مقاومة — طرفاها غير موصولَين", false, "وصّل المقاومة بين الـ LED/مكوّن وأي دبوس أو GND"));
                    else if (!aOk || !bOk)
                        items.Add(("مقاومة — طرف واحد فقط موصول ⚠️", false, "وصّل الطرف الثاني للمقاومة لإكمال الدائرة"));
                    else
                        items.Add(("مقاومة — موصولة ✔", true, ""));
                    break;
                case DhtSensor dht:
                    items.Add(CheckPolarity(dht.VCC,  "DHT — VCC",           true,  "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(CheckPolarity(dht.GND,  "DHT — GND",           false, "وصّل GND بالأرضي"));
                    items.Add(("DHT — Data (بيانات)", dht.Data.Connections.Any(), "وصّل Data بـ Digital Pin (مثل D2)"));
                    break;
                case BluetoothModule bt:
                    items.Add(CheckPolarity(bt.VCC, "Bluetooth — VCC", true,  "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(CheckPolarity(bt.GND, "Bluetooth — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("Bluetooth — TXD (إرسال)", bt.TXD.Connections.Any(), "وصّل TXD بـ RX الأردوينو"));
                    items.Add(("Bluetooth — RXD (استقبال)", bt.RXD.Connections.Any(), "وصّل RXD بـ TX الأردوينو"));
                    break;
                case LedMatrix ledM:
                    items.Add(CheckPolarity(ledM.VCC, "Matrix — VCC", true, "وصّل VCC بـ 5V"));
                    items.Add(CheckPolarity(ledM.GND, "Matrix — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("Matrix — DIN", ledM.DIN.Connections.Any(), "وصّل DIN بطرف ديجيتال"));
                    items.Add(("Matrix — CS", ledM.CS.Connections.Any(), "وصّل CS بطرف ديجيتال"));
                    items.Add(("Matrix — CLK", ledM.CLK.Connections.Any(), "وصّل CLK بطرف ديجيتال"));
                    break;
                case LcdDisplay lcd:
                    items.Add(CheckPolarity(lcd.VCC, "LCD — VCC", true, "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(CheckPolarity(lcd.GND, "LCD — GND", false, "وصّل GND بالأرضي"));
                    // The SDA and SCL hints change with CurrentBoard, but whether they pass
                    // depends only on the pin having any connection.
                    items.Add(("LCD — SDA (I2C Data)", lcd.SDA.Connections.Any(), CurrentBoard == BoardKind.Esp32 ? "وصّل SDA بـ D21 على ESP32" : "وصّل SDA بـ A4 على الأردوينو Uno"));
                    items.Add(("LCD — SCL (I2C Clock)", lcd.SCL.Connections.Any(), CurrentBoard == BoardKind.Esp32 ? "وصّل SCL بـ D22 على ESP32" : "وصّل SCL بـ A5 على الأردوينو Uno"));
                    break;
                case SmokeSensor smoke:
                    items.Add(CheckPolarity(smoke.VCC, "Smoke — VCC", true, "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(CheckPolarity(smoke.GND, "Smoke — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("Smoke — DO (رقمي)", smoke.DO.Connections.Any(), "وصّل DO بـ Digital Pin (مثل D3)"));
                    items.Add(("Smoke — AO (تماثلي، اختياري)", smoke.AO.Connections.Any(), "وصّل AO بـ Analog Pin (مثل A0) لقراءة القيم الدقيقة"));
                    break;
                case Battery9V bat:
                    // Uses the same direct-to-FivePin test as the LED anode; a match replaces the
                    // normal positive-terminal check with an item that always fails.
                    if (bat.Positive.Connections.Any(at => (at.SourcePin == bat.Positive ? at.TargetPin : at.SourcePin) == _engine.FivePin))
                        items.Add(("بطارية 9V — (+) 🚨 موصولة بـ 5V الأردوينو — خطر تلف!", false, "افصل فوراً! 9V على دبوس 5V يتلف الأردوينو — وصّل (+) بـ VIN أو VCC من L298N"));
                    else
                        items.Add(CheckPolarity(bat.Positive, "بطارية 9V — (+)", true, "وصّل (+) بـ VIN الأردوينو أو VCC من L298N"));
                    items.Add(CheckPolarity(bat.Negative, "بطارية 9V — (−)", false, "وصّل (−) بالأرضي GND"));
                    break;
            }
        }

        // Returns an empty list when the canvas has no recognized parts.
        return items;
    }

    // Map a wire-check label to a component type name for mascot tracking.
    // Returns null if the label doesn't map to a tracked component.
    private static string? LabelToComponentType(string label)
    {
        // Order matters: more specific first
        if (label.StartsWith("RGB LED"))      return "RgbLedComponent";
        // The returned names are compared with GetType().Name of canvas components, so each must
        // match a class name exactly or the label's issue is dropped.
        if (label.StartsWith("LED"))          return "LedComponent";
        if (label.StartsWith("L298N"))        return "L298DriverComponent";
        if (label.StartsWith("HC-SR04"))      return "UltrasonicComponent";
        if (label.StartsWith("موتور DC"))    return "DcMotorComponent";
        if (label.StartsWith("بطارية 9V"))   return "Battery9VComponent";
        if (label.StartsWith("Smoke"))        return "SmokeSensorComponent";
        if (label.StartsWith("DHT"))          return "DhtSensorComponent";
        if (label.StartsWith("LCD"))          return "LcdDisplayComponent";
        if (label.StartsWith("Servo"))        return "ServoComponent";
        if (label.StartsWith("Pote"))         return "PotentiometerComponent";
        if (label.StartsWith("LDR"))          return "LightSensorComponent";
        if (label.StartsWith("IR"))           return "InfraredComponent";
        if (label.StartsWith("Buzzer"))       return "BuzzerComponent";
        if (label.StartsWith("مقاومة"))       return "ResistorComponent";
        if (label.StartsWith("Bluetooth"))    return "BluetoothComponent";
        // Labels without a listed prefix, such as the "Matrix" items, return null and are skipped
        // by the debugger.
        return null;
    }

    // ══════════════════════════════════════════════════════════
    //  Mascot Debugger
    // ══════════════════════════════════════════════════════════

    private List<DebugIssue> GetDebuggerIssues()
    {
        // Wiring issues are added before code issues, and this order decides what survives the cap
        // of eight.
        var issues = new List<DebugIssue>();
        // Code-analysis issues are attached to this component, so without it they are not
        // collected at all.
        var arduinoComp = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");

        // track occurrence index per component type so two LEDs point at different instances
        var typeCount = new Dictionary<string, int>(StringComparer.Ordinal);

        // The checklist is rebuilt on each call, so issues reflect the wiring as it is when
        // debugging starts.
        var wireItems = BuildWireCheckItems();
        var typeTotals = wireItems.GroupBy(i => LabelToComponentType(i.Label) ?? "")
                                  .ToDictionary(g => g.Key, g => g.Count());
        foreach (var (label, ok, hint) in wireItems)
        {
            // Passing items and labels with no mapped type are skipped, and so is any type with no
            // canvas instance.
            var typeName = LabelToComponentType(label);
            if (typeName == null) continue;
            // The counter advances once per item of the type, passing or not, and is scaled by the
            // items per part. With two LEDs of two items each, items 0 and 1 target candidates[0]
            // and items 2 and 3 target candidates[1].
            typeCount.TryGetValue(typeName, out int idx);
            typeCount[typeName] = idx + 1;
            if (ok) continue;
            var candidates = _controller.Components.Where(c => c.GetType().Name == typeName).ToList();
            if (candidates.Count == 0) continue;
            var target = candidates[Math.Min(idx * candidates.Count / typeTotals[typeName], candidates.Count - 1)];
            // Only failures marked with the alarm emoji or containing the polarity word count as
            // errors; every other wiring failure is a non-error issue.
            bool isError = label.Contains("🚨") || label.Contains("قطبية");
            string explanation = GetCircuitExplanation(label);
            string text = $"🐞 {CleanWireLabel(label)}\n{explanation}";
            // The hint line is added only when the hint has content.
            if (!string.IsNullOrWhiteSpace(hint)) text += $"\n💡 {hint}";
            issues.Add(new DebugIssue { Target = target, ExplanationAr = text, IsError = isError });
        }

        if (arduinoComp != null)
        {
            var analysisIssues = new List<AnalysisIssue>();
            analysisIssues.AddRange(CodeAnalyzer.AnalyzeCompatibility(_blocks, _controller.Components));
            analysisIssues.AddRange(CodeAnalyzer.AnalyzePinWiring(_blocks, _controller.Components));
            // Compatibility and pin-wiring findings are kept at any severity, but general code
            // findings are kept only when they are errors.
            analysisIssues.AddRange(CodeAnalyzer.AnalyzeCode(_blocks, CurrentBoard).Where(i => i.Severity == IssueSeverity.Error));

            foreach (var anaIssue in analysisIssues)
            {
                var expl = $"🐞 {anaIssue.TitleAr}\n{anaIssue.ExplanationAr}\n{anaIssue.FixAr}";
                issues.Add(new DebugIssue { Target = arduinoComp, ExplanationAr = expl, IsError = anaIssue.Severity == IssueSeverity.Error });
            }
        }

        // Example: six wiring issues and five code issues make eleven; Take(8) keeps all six
        // wiring issues and the first two code issues.
        if (issues.Count > 8) issues = issues.Take(8).ToList();

        return issues;
    }

    /// <summary>
    /// Acts as a toggle. A second press while the debugger runs stops it, and otherwise it prepares
    /// the mascot and starts a new session.
    /// </summary>
    private void OnDebuggerMode(object s, EventArgs e)
    {
        // Both conditions are needed because IsDebugging is only consulted when the mascot is
        // active.
        if (_controller.IsMascotActive && _controller.Mascot.IsDebugging)
        {
            _controller.Mascot.StopDebugging();
            SetDebuggerButtonActive(false);
            return;
        }
        // Tries to switch the mascot on first; if that fails to activate it, the handler leaves
        // without touching debugger state.
        if (!_controller.IsMascotActive) { OnToggleMascot(null, EventArgs.Empty); if (!_controller.IsMascotActive) return; }
        // Calls OnMascotPause when _mascotPaused is set, before activation.
        if (_mascotPaused) OnMascotPause(null, EventArgs.Empty);
        // Teaching is stopped and its button reset so teacher and debugger modes are not shown as
        // active together.
        if (_controller.Mascot.IsTeaching) _controller.Mascot.StopTeaching();
        SetTeacherButtonActive(false);
        // Clearing before AddRange stops issues from an earlier session from piling up alongside
        // the new ones.
        _controller.Mascot.DebugIssues.Clear();
        _controller.Mascot.DebugIssues.AddRange(GetDebuggerIssues());
        _controller.Mascot.ActivateDebugger();
        // The button follows IsDebugging after activation rather than assuming success, so it
        // stays inactive if the debugger did not start.
        SetDebuggerButtonActive(_controller.Mascot.IsDebugging);
    }

    /// <summary>
    /// The inactive colours come from Theme, so the button's default look follows the theme while
    /// the active look is fixed red.
    /// </summary>
    private void SetDebuggerButtonActive(bool active)
    {
        DebuggerBtn.BackgroundColor = active
            ? Color.FromArgb("#3A1A1A") : Theme.BoardRaised;
        DebuggerBtn.TextColor       = active ? Color.FromArgb("#FF5C5C")  : Color.FromArgb("#888888");
        DebuggerBtn.BorderColor     = active ? Color.FromArgb("#FF5C5C")  : Theme.TraceLine;
    }

    // ══════════════════════════════════════════════════════════
    //  Switches
    // ══════════════════════════════════════════════════════════

    private void OnSliderCtrlSwitchToggled(object s, ToggledEventArgs e)
    {
        // The switch value goes straight to the mascot flag, and the label colour mirrors it.
        _controller.Mascot.SliderControlEnabled      = e.Value;
        SliderCtrlSwitchLbl.TextColor = e.Value ? Color.FromArgb("#00CCBB") : Color.FromArgb("#888888");
    }

    private void OnSoundSwitchToggled(object s, ToggledEventArgs e)
    {
        // The switch is on when sound is enabled, so muted is its inverse.
        bool muted = !e.Value;
        SoundService.Muted = muted;
        // Runs after SoundService.Muted is set, so any options it rebuilds are produced with the
        // new mute state.
        RefreshBlocklyOptions();

        if (muted)
        {
            // Any exception from StopAll is swallowed, so the label below is always updated even
            // if stopping playback fails.
            try { SoundService.StopAll(); } catch { }
        }

        SoundSwitchLbl.Text      = muted ? "🔇 صامت" : "🔊 الصوت";
        SoundSwitchLbl.TextColor = muted ? Color.FromArgb("#FF5C5C") : Color.FromArgb("#44EE44");
    }

    private void OnToggleHotReload(object s, EventArgs e)
    {
        // Only the flag and the button background change here; nothing else is refreshed when hot
        // reload is toggled.
        _hotReloadEnabled        = !_hotReloadEnabled;
        HotReloadBtn.BackgroundColor = _hotReloadEnabled ? Color.FromArgb("#0F5000") : Theme.BoardRaised;
    }

    private void OnWireAnimSwitchToggled(object s, ToggledEventArgs e)
    {
        _wireAnimEnabled = e.Value;
        _controller.WireAnimationEnabled = _wireAnimEnabled;
        // The drawable counts as running only when animation is on and the simulation is running.
        // Turning the switch off mid-run clears the flag immediately, and turning it on while
        // stopped leaves it false.
        _controller.Drawable.IsSimulationRunning = _wireAnimEnabled && _running;  // immediate flash sync
        WireAnimSwitchLbl.TextColor = _wireAnimEnabled
            ? Color.FromArgb("#FFCC00") : Theme.SilkscreenFaint;
        // Requests a redraw so the canvas shows the new animation state without waiting for the
        // next simulation update.
        _controller.RequestRedraw();
    }
}
