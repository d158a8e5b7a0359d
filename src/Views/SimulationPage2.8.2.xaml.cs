using Microsoft.Maui.Graphics;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Services;
using AVColor = Microsoft.Maui.Graphics.Color;
using AVFont = Microsoft.Maui.Font;
using AVPoint = Microsoft.Maui.Graphics.Point;
#if WINDOWS
using WinPoint = Windows.Foundation.Point;
#endif

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // ── Sound toggle ───────────────────────────────────────────────────────
    void OnSoundSwitchToggled(object? s, ToggledEventArgs e)
    {
        bool muted = !e.Value;
        SoundService.Muted = muted;
        if (muted) { try { SoundService.StopAll(); } catch { } }
        SoundSwitchLbl.Text      = muted ? "🔇 صامت" : "🔊 الصوت";
        SoundSwitchLbl.TextColor = muted
            ? AVColor.FromArgb("#FF5C5C") : AVColor.FromArgb("#44EE44");
    }

    // ── Hot Reload toggle ─────────────────────────────────────────────────
    void OnToggleHotReload(object s, EventArgs e)
    {
        _hotReloadEnabled = !_hotReloadEnabled;
        HotReloadBtn.BackgroundColor = _hotReloadEnabled
            ? AVColor.FromArgb("#0F5000")
            : Theme.BoardRaised;
    }

    // ── Wire animation switch ──────────────────────────────────────────────
    void OnWireAnimSwitchToggled(object s, ToggledEventArgs e)
    {
        _wireAnimEnabled = e.Value;
        _controller.WireAnimationEnabled         = _wireAnimEnabled;
        _controller.Drawable.IsSimulationRunning = _wireAnimEnabled && _running;
        WireAnimSwitchLbl.TextColor = _wireAnimEnabled
            ? AVColor.FromArgb("#FFCC00") : Theme.SilkscreenFaint;
        _controller.RequestRedraw();
    }

    // ── Slider control toggle ──────────────────────────────────────────────
    void OnSliderCtrlSwitchToggled(object s, ToggledEventArgs e)
    {
        _controller.Mascot.SliderControlEnabled = e.Value;
        SliderCtrlSwitchLbl.TextColor = e.Value
            ? AVColor.FromArgb("#00CCBB") : AVColor.FromArgb("#888888");
    }

    // ── Wire check items ──────────────────────────────────────────────────
    List<(string Label, bool Done, string Hint)> BuildWireCheckItems()
    {
        bool ToRail(Pin pin) => ToVccRail(pin) || ToGndRail(pin);

        bool ToAnalog(Pin pin) => pin.Connections.Any(c =>
            (c.SourcePin == pin ? c.TargetPin : c.SourcePin).Type == PinType.Analog);

        bool ToPwmPin(Pin pin) => pin.Connections.Any(c =>
            ArduinoUno.PwmPinNames.Contains((c.SourcePin == pin ? c.TargetPin : c.SourcePin).Name));

        // Refresh motor references first
        CodeBlock.ResolveMotorReferences(_blocks);

        var items = new List<(string Label, bool Done, string Hint)>();

        foreach (var canvasComp in _controller.Components)
        {
            var modelComp = _engine.Components.FirstOrDefault(ec =>
                canvasComp.Pins.Any(cp => ec.Pins.Contains(cp.ModelPin)));
            if (modelComp == null) continue;

            switch (modelComp)
            {
                case L298Driver l298:
                    items.Add(Cp(l298.VCC, "L298N — طاقة VCC", true, "وصّل VCC بـ (+) البطارية 9V"));
                    items.Add(Cp(l298.GND, "L298N — أرضي GND", false, "وصّل GND بـ (−) البطارية أو GND الأردوينو"));
                    items.Add(("L298N — IN1/IN2 (موتور A)",
                        l298.IN1.Connections.Any() || l298.IN2.Connections.Any(),
                        "وصّل IN1 أو IN2 بـ Digital Pin (مثل D2, D3)"));
                    items.Add(("L298N — IN3/IN4 (موتور B)",
                        l298.IN3.Connections.Any() || l298.IN4.Connections.Any(),
                        "وصّل IN3 أو IN4 بـ Digital Pin (مثل D4, D5)"));
                    items.Add(("L298N — OUT1/OUT2 → موتور A",
                        l298.OUT1.Connections.Any() && l298.OUT2.Connections.Any(),
                        "وصّل OUT1 وOUT2 بـ Motor+ وMotor− للموتور A"));
                    items.Add(("L298N — OUT3/OUT4 → موتور B",
                        l298.OUT3.Connections.Any() && l298.OUT4.Connections.Any(),
                        "وصّل OUT3 وOUT4 بـ Motor+ وMotor− للموتور B"));
                    break;

                case DcMotor dcMotor:
                {
                    bool plusOnRail  = ToRail(dcMotor.MotorPlus);
                    bool minusOnRail = ToRail(dcMotor.MotorMinus);
                    items.Add((plusOnRail  ? "موتور DC — Motor+ ⚠️ موصل لطاقة مباشرة!" : "موتور DC — Motor+",
                        dcMotor.MotorPlus.Connections.Any()  && !plusOnRail,
                        plusOnRail  ? "افصل Motor+ عن VCC/GND — وصّله بـ OUT1 أو OUT3 من L298N" : "وصّل Motor+ بـ OUT1 أو OUT3 من L298N"));
                    items.Add((minusOnRail ? "موتور DC — Motor− ⚠️ موصل لطاقة مباشرة!" : "موتور DC — Motor−",
                        dcMotor.MotorMinus.Connections.Any() && !minusOnRail,
                        minusOnRail ? "افصل Motor− عن VCC/GND — وصّله بـ OUT2 أو OUT4 من L298N" : "وصّل Motor− بـ OUT2 أو OUT4 من L298N"));
                    break;
                }

                case InfraredSensor ir:
                    items.Add(Cp(ir.VCC, "IR — VCC", true, "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(Cp(ir.GND, "IR — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("IR — OUT (إشارة)", ir.OUT.Connections.Any(), "وصّل OUT بـ Digital Pin على الأردوينو"));
                    break;

                case UltrasonicSensor us:
                    items.Add(Cp(us.VCC, "HC-SR04 — VCC", true, "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(Cp(us.GND, "HC-SR04 — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("HC-SR04 — TRIG", us.Trig.Connections.Any(), "وصّل TRIG بـ Digital Pin (مثل D9)"));
                    items.Add(("HC-SR04 — ECHO", us.Echo.Connections.Any(), "وصّل ECHO بـ Digital Pin (مثل D10)"));
                    break;

                case ServoMotor sv:
                {
                    bool sigConn = sv.Signal.Connections.Any();
                    bool onPwm   = ToPwmPin(sv.Signal);
                    items.Add(Cp(sv.VCC, "Servo — VCC", true, "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(Cp(sv.GND, "Servo — GND", false, "وصّل GND بالأرضي"));
                    items.Add((sigConn && !onPwm ? "Servo — Signal ⚠️ مش على PWM Pin!" : "Servo — Signal",
                        sigConn && onPwm,
                        sigConn && !onPwm ? "افصل Signal وأعد توصيله بـ PWM Pin (D3,D5,D6,D9,D10,D11)" : "وصّل Signal بـ PWM Pin (مثل D9, D10, D11)"));
                    break;
                }

                case Potentiometer pot:
                {
                    bool wiperConn = pot.Wiper.Connections.Any();
                    bool wiperOnAnalog = ToAnalog(pot.Wiper);
                    items.Add(Cp(pot.VCC, "Pote — VCC", true, "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(Cp(pot.GND, "Pote — GND", false, "وصّل GND بالأرضي"));
                    items.Add((wiperConn && !wiperOnAnalog ? "Pote — Wiper ⚠️ مش على Analog Pin!" : "Pote — Wiper",
                        wiperConn && wiperOnAnalog,
                        wiperConn && !wiperOnAnalog
                            ? "افصل Wiper وأعد توصيله بـ Analog Pin (مثل A0, A1)"
                            : "وصّل Wiper بـ Analog Pin (مثل A0, A1)"));
                    break;
                }

                case LightSensor ldr:
                    items.Add(Cp(ldr.VCC, "LDR — VCC", true, "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(Cp(ldr.GND, "LDR — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("LDR — OUT (إشارة)", ldr.OUT.Connections.Any(), "وصّل OUT بـ Digital Pin على الأردوينو"));
                    break;

                case Led led:
                    if (led.Anode.Connections.Any(c =>
                        (c.SourcePin == led.Anode ? c.TargetPin : c.SourcePin) is Pin np
                        && np.Type == PinType.Voltage && np.Voltage > 3.3))
                        items.Add(("LED — Anode (+) 🚨 موصول مباشرة لـ 5V — سيحترق!", false,
                                   "افصل فوراً! أضف مقاومة 220Ω بين الأنود وأي Digital Pin"));
                    else
                        items.Add(Cp(led.Anode, "LED — Anode (+)", true, "وصّل الأنود (+) بـ Digital Pin عبر مقاومة 220Ω"));
                    items.Add(Cp(led.Cathode, "LED — Cathode (−)", false,
                                 "وصّل الكاثود (−) بالأرضي GND"));
                    break;

                case Buzzer bz:
                    items.Add(Cp(bz.Positive, "Buzzer — (+)", true, "وصّل (+) بـ Digital Pin"));
                    items.Add(Cp(bz.Negative, "Buzzer — (−)", false, "وصّل (−) بالأرضي GND"));
                    break;

                case RgbLed rgbLed:
                    items.Add(Cp(rgbLed.RedPin,   "RGB LED — R (+) أحمر", true, "وصّل R(+) بـ Digital/PWM Pin عبر مقاومة (مثل D9)"));
                    items.Add(Cp(rgbLed.GreenPin, "RGB LED — G (+) أخضر",  true, "وصّل G(+) بـ Digital/PWM Pin عبر مقاومة (مثل D10)"));
                    items.Add(Cp(rgbLed.BluePin,  "RGB LED — B (+) أزرق",  true, "وصّل B(+) بـ Digital/PWM Pin عبر مقاومة (مثل D11)"));
                    items.Add(Cp(rgbLed.Cathode,  "RGB LED — Cathode (−)", false,  "وصّل الكاثود (−) بالأرضي GND"));
                    break;

                case Resistor res:
                {
                    // Two-terminal part: it needs BOTH pins wired. Either side being
                    // open means the resistor is still awaiting its connection.
                    bool aConn = res.PinA.Connections.Any();
                    bool bConn = res.PinB.Connections.Any();
                    if (!aConn && !bConn)
                        items.Add(("مقاومة — طرفاها غير موصولَين", false,
                                   "وصّل المقاومة بين الـ LED/مكوّن وأي دبوس أو GND"));
                    else if (!aConn || !bConn)
                        items.Add(("مقاومة — طرف واحد فقط موصول ⚠️", false,
                                   "وصّل الطرف الثاني للمقاومة لإكمال الدائرة"));
                    else
                        items.Add(("مقاومة — موصولة ✔", true, ""));
                    break;
                }

                case DhtSensor dht:
                    items.Add(Cp(dht.VCC, "DHT — VCC", true, "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(Cp(dht.GND, "DHT — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("DHT — Data (بيانات)", dht.Data.Connections.Any(), "وصّل Data بـ Digital Pin (مثل D2)"));
                    break;

                case BluetoothModule bt:
                    items.Add(Cp(bt.VCC, "Bluetooth — VCC", true, "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(Cp(bt.GND, "Bluetooth — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("Bluetooth — TXD (إرسال)", bt.TXD.Connections.Any(), "وصّل TXD بـ RX الأردوينو"));
                    items.Add(("Bluetooth — RXD (استقبال)", bt.RXD.Connections.Any(), "وصّل RXD بـ TX الأردوينو"));
                    break;

                case LcdDisplay lcd:
                    items.Add(Cp(lcd.VCC, "LCD — VCC", true, "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(Cp(lcd.GND, "LCD — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("LCD — SDA (I2C Data)", lcd.SDA.Connections.Any(), "وصّل SDA بـ A4 على الأردوينو Uno"));
                    items.Add(("LCD — SCL (I2C Clock)", lcd.SCL.Connections.Any(), "وصّل SCL بـ A5 على الأردوينو Uno"));
                    break;

                case SmokeSensor sk:
                    items.Add(Cp(sk.VCC, "Smoke — VCC", true, "وصّل VCC بـ 5V الأردوينو"));
                    items.Add(Cp(sk.GND, "Smoke — GND", false, "وصّل GND بالأرضي"));
                    items.Add(("Smoke — DO (رقمي)", sk.DO.Connections.Any(), "وصّل DO بـ Digital Pin (مثل D3)"));
                    items.Add(("Smoke — AO (تماثلي، اختياري)", sk.AO.Connections.Any(), "وصّل AO بـ Analog Pin (مثل A0) لقراءة القيم الدقيقة"));
                    break;

                case Battery9V bat:
                    if (bat.Positive.Connections.Any(c => ToRail(c.SourcePin == bat.Positive ? c.TargetPin : c.SourcePin)))
                        items.Add(("بطارية 9V — (+) 🚨 موصولة بـ 5V الأردوينو — خطر تلف!", false,
                                   "افصل فوراً! 9V على دبوس 5V يتلف الأردوينو — وصّل (+) بـ VIN أو VCC من L298N"));
                    else
                        items.Add(Cp(bat.Positive, "بطارية 9V — (+)", true, "وصّل (+) بـ VIN الأردوينو أو VCC من L298N"));
                    items.Add(Cp(bat.Negative, "بطارية 9V — (−)", false, "وصّل (−) بالأرضي GND"));
                    break;
            }
        }
        return items;
    }

    // Maps a wire-check label to the canvas component TYPE NAME it points at.
    // Ordered prefix mapping — "RGB LED" is checked before "LED".
    static string? LabelToComponentType(string label) => label switch
    {
        _ when label.StartsWith("RGB LED")     => "RgbLedComponent",
        _ when label.StartsWith("LED")        => "LedComponent",
        _ when label.StartsWith("L298N")      => "L298DriverComponent",
        _ when label.StartsWith("HC-SR04")    => "UltrasonicComponent",
        _ when label.StartsWith("موتور DC")  => "DcMotorComponent",
        _ when label.StartsWith("بطارية 9V")  => "Battery9VComponent",
        _ when label.StartsWith("Smoke")      => "SmokeSensorComponent",
        _ when label.StartsWith("DHT")        => "DhtSensorComponent",
        _ when label.StartsWith("LCD")        => "LcdDisplayComponent",
        _ when label.StartsWith("Servo")      => "ServoComponent",
        _ when label.StartsWith("Pote")       => "PotentiometerComponent",
        _ when label.StartsWith("LDR")        => "LightSensorComponent",
        _ when label.StartsWith("IR")         => "InfraredComponent",
        _ when label.StartsWith("Buzzer")     => "BuzzerComponent",
        _ when label.StartsWith("مقاومة")   => "ResistorComponent",
        _ when label.StartsWith("Bluetooth")  => "BluetoothComponent",
        _ => null
    };

    // Debugger items: unfinished wiring first, then code-analysis findings.
    List<DebugIssue> GetDebuggerIssues()
    {
        var issues = new List<DebugIssue>();
        var arduino = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");

        // ── A) Wiring — each unfinished wire-check item points at its component ──
        var localCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var wireItems = BuildWireCheckItems();
        var typeTotals = wireItems.GroupBy(i => LabelToComponentType(i.Label) ?? "")
                                  .ToDictionary(g => g.Key, g => g.Count());
        foreach (var (Label, Done, Hint) in wireItems)
        {
            var typeName = LabelToComponentType(Label);
            if (typeName is null) continue;           // no matching component type
            localCounts.TryGetValue(typeName, out var k);
            localCounts[typeName] = k + 1;
            if (Done) continue;                       // already wired — nothing to fix
            var targets = _controller.Components.Where(c => c.GetType().Name == typeName).ToList();
            if (targets.Count == 0) continue;
            var target = targets[Math.Min(k * targets.Count / typeTotals[typeName], targets.Count - 1)];
            bool isError = Label.Contains("🚨") || Label.Contains("قطبية");
            var reason = GetCircuitExplanation(Label);
            // label → reason → action. Clean the pin from the label's "Part — Pin" form.
            var text = $"🐞 {CleanWireLabel(Label)}\n{reason}";
            if (!string.IsNullOrWhiteSpace(Hint)) text += $"\n💡 {Hint}";
            issues.Add(new DebugIssue { Target = target, ExplanationAr = text, IsError = isError });
        }

        // ── B) Code issues — static compatibility, pin-wiring, code-quality ──
        if (arduino is not null)
        {
            var diag = new List<AnalysisIssue>();
            diag.AddRange(CodeAnalyzer.AnalyzeCompatibility(_blocks, _controller.Components));
            diag.AddRange(CodeAnalyzer.AnalyzePinWiring(_blocks, _controller.Components));
            diag.AddRange(CodeAnalyzer.AnalyzeCode(_blocks).Where(i => i.Severity == IssueSeverity.Error));

            foreach (var issue in diag)
            {
                var text = $"🐞 {issue.TitleAr}\n{issue.ExplanationAr}\n{issue.FixAr}";
                issues.Add(new DebugIssue { Target = arduino, ExplanationAr = text, IsError = issue.Severity == IssueSeverity.Error });
            }
        }

        // Cap the list so a messy project doesn't overwhelm a kid — 8 lessons max.
        if (issues.Count > 8) issues = issues.Take(8).ToList();

        return issues;
    }

    void OnDebuggerMode(object? s, EventArgs e)
    {
        // Already debugging → button acts as a clean EXIT back to normal mode.
        if (_controller.IsMascotActive && _controller.Mascot.IsDebugging)
        {
            _controller.Mascot.StopDebugging();
            SetDebuggerButtonActive(false);
            return;
        }

        // Debugger is a mascot-only lesson — the mascot must be visible to drive it.
        if (!_controller.IsMascotActive)
        {
            OnToggleMascot(null, EventArgs.Empty);
            if (!_controller.IsMascotActive) return; // mascot could not be shown
        }

        // Leave pause mode, drop any running Teacher lesson, reset Teacher button.
        if (_mascotPaused) OnMascotPause(null, EventArgs.Empty);
        if (_controller.Mascot.IsTeaching) _controller.Mascot.StopTeaching();
        SetTeacherButtonActive(false);

        _controller.Mascot.DebugIssues.Clear();
        _controller.Mascot.DebugIssues.AddRange(GetDebuggerIssues());
        _controller.Mascot.ActivateDebugger();
        SetDebuggerButtonActive(_controller.Mascot.IsDebugging);
    }

    // Debugger-button feedback — red while a debugging session is active,
    // so the user can SEE it's on.
    void SetDebuggerButtonActive(bool active)
    {
        DebuggerBtn.BackgroundColor = active
            ? AVColor.FromArgb("#3A1A1A")
            : Theme.BoardRaised;
        DebuggerBtn.TextColor = active
            ? AVColor.FromArgb("#FF5C5C")
            : AVColor.FromArgb("#888888");
        DebuggerBtn.BorderColor = active
            ? AVColor.FromArgb("#FF5C5C")
            : Theme.TraceLine;
    }
}
