/*
 * Part of the simulator page that holds fixed lookup data and small helpers: code-highlighting
 * token rules and word lists, component photos and labels, condition-operator and gamepad tables,
 * and polarity checks for pins. The polarity helpers look only at each pin's own connections and
 * the pin type at the far end of each wire. The instance helpers depend on page state such as the
 * code-panel flag, the controller and the component scroll view.
 */
using CylaRex.Canvas;
using CylaRex.Canvas.Components;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    /// <summary>
    /// Alternatives are tried left to right, so a line comment wins over everything else, then a
    /// string literal, a preprocessor line, an integer, an identifier, a bracket, whitespace, and
    /// finally any single other character. The closing quote is optional, so an unterminated string
    /// still forms one token. Without RegexOptions.Multiline, ^ and $ refer to the start and end of
    /// the whole input passed in.
    /// </summary>
    private static readonly Regex CodeToken = new Regex(
       @"(//.*$)|(""(?:\\.|[^""\\])*""?)|(^\s*#.*$)|(\b\d+\b)|([A-Za-z_]\w*)|([(){}\[\]])|(\s+)|(.)",
        RegexOptions.Compiled);
    private static readonly HashSet<string> Keywords = new()
    {
        "void","const","if","else","while","for","return","static","unsigned","do","switch","case","break"
    };
    private static readonly HashSet<string> Types = new()
    {
        "int","long","byte","bool","boolean","char","float","String","Servo","LiquidCrystal_I2C","SoftwareSerial"
    };
    private static readonly HashSet<string> Constants = new()
    {
        "HIGH","LOW","OUTPUT","INPUT","INPUT_PULLUP","LED_BUILTIN","true","false","A0","A1","A2","A3","A4","A5","A6","A7"
    };
    private static readonly Color[] BracketColors = { Theme.Amber, Theme.Teal, Theme.Copper };
    /// <summary>Maps a component type to its photo file and label.</summary>
    private static readonly Dictionary<Type, (string File, string Label)> _compPhotoMap = new()
    {
        [typeof(LedComponent)] = ("led.webp", "LED"),
        [typeof(RgbLedComponent)] = ("rgb.png", "RGB LED"),
        [typeof(ResistorComponent)] = ("resisostor.png", "Resistor"),
        [typeof(PotentiometerComponent)] = ("potentiometer.png", "Potentiom."),
        [typeof(ButtonComponent)] = ("button.jpg", "Button"),
        [typeof(BuzzerComponent)] = ("buzzer.png", "Buzzer"),
        [typeof(ServoComponent)] = ("servo.jpg", "Servo"),
        [typeof(DcMotorComponent)] = ("dcMotor.jpg", "DC Motor"),
        [typeof(L298DriverComponent)] = ("l298n.jpg", "L298N"),
        [typeof(SmokeSensorComponent)] = ("gassensor.jpg", "Smoke"),
        [typeof(LightSensorComponent)] = ("ldr.jpg", "LDR"),
        [typeof(QtrSensorComponent)] = (null!, "QTR-8"),
        [typeof(InfraredComponent)] = ("ir.jpg", "IR"),
        [typeof(UltrasonicComponent)] = ("ultra.jpg", "Ultrasonic"),
        [typeof(DhtSensorComponent)] = ("dht.jpg", "DHT"),
        [typeof(LcdDisplayComponent)] = (null!, "LCD"),
        [typeof(ArduinoComponent)] = (null!, "Arduino"),
        [typeof(Battery9VComponent)] = (null!, "Battery"),
        [typeof(MiniBreadboardComponent)] = (null!, "Breadboard"),
        [typeof(BluetoothComponent)] = (null!, "Bluetooth"),
    };
    /// <summary>
    /// Component types are listed by class-name string rather than by Type, so a match depends on
    /// the exact name text.
    /// </summary>
    private static readonly HashSet<string> ValidatableComponentTypes = new()
    {
        "ArduinoComponent","L298DriverComponent","DcMotorComponent","InfraredComponent","UltrasonicComponent",
        "Battery9VComponent","LedComponent","RgbLedComponent","ResistorComponent","ServoComponent",
        "BuzzerComponent","PotentiometerComponent","LightSensorComponent","DhtSensorComponent","QtrSensorComponent",
        "LcdDisplayComponent","SmokeSensorComponent","ButtonComponent","RelayComponent","BluetoothComponent"
    };
    /// <summary>
    /// Matched by exact double equality in ChallengeTextScaleIndex, so a stored preference must
    /// equal one of these values exactly.
    /// </summary>
    private static readonly double[] ChallengeTextScales = { 1.0, 1.25, 1.5, 1.75, 2.0 };

    /// <summary>
    /// Parallel to _opValues: the label at index i stands for the operator at index i, so both
    /// arrays must keep the same length and order.
    /// </summary>
    private static readonly string[] _opLabels = { "==", "!=", ">", "<", ">=", "<=" };
    private static readonly ConditionOperator[] _opValues = {
        ConditionOperator.Equal, ConditionOperator.NotEqual,
        ConditionOperator.Greater, ConditionOperator.Less,
        ConditionOperator.GreaterOrEqual, ConditionOperator.LessOrEqual,
    };

    private static readonly string[] GamepadPinNames = {
        "GP_UP","GP_DOWN","GP_LEFT","GP_RIGHT",
        "GP_TRIANGLE","GP_CIRCLE","GP_CROSS","GP_SQUARE",
        "GP_START","GP_SELECT","GP_X","GP_Y","GP_ANGLE","GP_RADIAL" };

    internal static readonly string[] LineSideLabels = { "مش شايف الخط", "الخط على الشمال", "الخط في النص", "الخط على اليمين" };

    private void ShowCodePanel()
    {
        // OnToggleCodePanel flips the panel state, so it is called only when the panel is closed.
        // A null Handler means the page is not attached yet, and nothing happens.
        if (!_codePanelOpen && Handler != null)
            OnToggleCodePanel(null, new TappedEventArgs(null));
    }

    private async void ShowDeleteConfirmation(string message)
    {
        // The alert and the deletion both run on the main thread. The selection is deleted only
        // when the user picks the confirm button.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var confirm = await DisplayAlertAsync("تأكيد الحذف", message, "🗑 حذف", "إلغاء");
            if (confirm)
                _controller.DeleteSelected();
        });
    }

    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        // Height is zero or negative before the first layout pass, so those calls are ignored.
        if (Height <= 0)
            return;
        // Leaves 70 units for the rest of the page, with a floor of 150. For example, a height of
        // 800 gives 730, and a height of 200 gives 150.
        ComponentScroll.MaximumHeightRequest = Math.Max(150, Height - 70);
    }

    internal static int ChallengeTextScaleIndex()
    {
        // A stored 1.25 returns index 1. A value not in the table, such as 1.3, gives -1 and falls
        // back to index 0, which is scale 1.0.
        int i = System.Array.IndexOf(ChallengeTextScales,
            Microsoft.Maui.Storage.Preferences.Get(ChallengeTextScaleKey, 1.0));
        return i >= 0 ? i : 0;
    }

    /// <summary>
    /// Zero, one and two have their own wordings. Every other value, including a negative one, uses
    /// the numeric form.
    /// </summary>
    internal static string LedCountText(int n) => n switch
    {
        0 => "كله مطفأ",
        1 => "لمبة واحدة منوّرة",
        2 => "لمبتين منوّرين",
        _ => $"{n} لمبات منوّرة",
    };

    /// <summary>
    /// A wire counts in either direction: whichever end is not p must be a Ground pin.
    /// </summary>
    internal static bool IsConnectedToGround(Pin p) =>
        p.Connections.Any(c =>
            (c.SourcePin == p && c.TargetPin.Type == PinType.Ground) ||
            (c.TargetPin == p && c.SourcePin.Type == PinType.Ground));

    internal static bool IsConnectedToPower(Pin p) =>
        p.Connections.Any(c =>
            (c.SourcePin == p && c.TargetPin.Type == PinType.Power) ||
            (c.TargetPin == p && c.SourcePin.Type == PinType.Power));

    /// <summary>
    /// A pin that should be positive is flagged as reversed when it reaches ground, and a negative
    /// pin when it reaches power. Otherwise Ok only means the pin has at least one connection of
    /// any kind. For example, a positive pin with no wires returns Ok false with missingFix, and a
    /// positive pin wired to anything other than ground returns Ok true.
    /// </summary>
    internal static (string Label, bool Ok, string Fix) CheckPolarity(Pin p, string label, bool positive, string missingFix)
    {
        bool connected = p.Connections.Any();
        if (positive ? IsConnectedToGround(p) : IsConnectedToPower(p))
        {
            return (label + " ⚠\uFE0F قطبية مقلوبة!", false,
                positive
                    ? "موصول للأرضي (GND)! افصل السلك وأعد توصيله للقطب الصحيح (+)"
                    : "موصول لـ VCC! افصل السلك وأعد توصيله للقطب الصحيح (−)");
        }
        return (label, connected, missingFix);
    }

    /// <summary>
    /// Any operator other than And or Or shows the full-width plus sign.
    /// </summary>
    internal static string LogicOperatorSymbol(LogicOperator op) => op switch
    {
        LogicOperator.And => "&&",
        LogicOperator.Or => "||",
        _ => "＋",
    };

    /// <summary>
    /// DrivesAnyOutput passes the idle trace, the active trace, every gamepad trace and every
    /// input-scenario trace to AnyOutput. Timings are not included in that check.
    /// </summary>
    private sealed record ReferenceTrace(List<string> Idle, List<string> Active, List<int> Timings, Dictionary<string, List<string>> Gamepad, Services.InputScenarioGrader.ScenarioSet Inputs)
    {
        /// <summary>هل الكود ده بيدي حاجة خالص؟</summary>
        public bool DrivesAnyOutput =>
            Services.InputScenarioGrader.AnyOutput(
                new[] { Idle, Active }.Concat(Gamepad.Values).Concat(Inputs.Traces.Values));
    }
    private sealed class BlocksSnapshot
    {
        /// <summary>
        /// Both lists start empty, so a newly created snapshot never holds null lists.
        /// </summary>
        public List<CodeBlock> Blocks { get; set; } = new List<CodeBlock>();
        public List<string> ElseAdded { get; set; } = new List<string>();
    }
}
