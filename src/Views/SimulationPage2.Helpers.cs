/*
 * Holds shared lookup tables and small helpers for the simulation page. A token regex and word
 * sets support colouring sketch code, and a map pairs each component type with a picture file and
 * short label. Pin helpers check wiring and polarity, and the challenge text scale is read back
 * from preferences as an index. The instance helpers confirm deletion and limit the component list
 * height when the page is resized.
 */
using Microsoft.Maui.Layouts;
using CylaRex.Canvas;
using CylaRex.Canvas.Components;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Timers;
using Color = Microsoft.Maui.Graphics.Color;
using Timer = System.Timers.Timer;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    /// <summary>
    /// The alternatives are tried left to right at each position, so a line comment wins, then a
    /// string, a # line, a number, an identifier, a bracket, whitespace, and finally any single
    /// character. The last alternative means every character lands in some group. The closing quote
    /// is optional, so an unterminated string still matches. Without RegexOptions.Multiline, ^ and
    /// $ anchor to the whole input, so the comment and # groups reach only the input's end.
    /// </summary>
    static readonly Regex CodeToken = new(
        @"(//.*$)" +
        @"|(""(?:\\.|[^""\\])*""?)" +
        @"|(^\s*#.*$)" +
        @"|(\b\d+\b)" +
        @"|([A-Za-z_]\w*)" +
        @"|([(){}\[\]])" +
        @"|(\s+)" +
        @"|(.)",
        RegexOptions.Compiled);
    /// <summary>
    /// Lookups in these sets are case-sensitive because they use the default string comparer.
    /// </summary>
    static readonly HashSet<string> Keywords = new()
    {
        "void", "const", "if", "else", "while", "for", "return", "static", "unsigned", "do", "switch", "case", "break"
    };
    static readonly HashSet<string> Types = new()
    {
        "int", "long", "byte", "bool", "boolean", "char", "float", "String", "Servo",
        "LiquidCrystal_I2C", "SoftwareSerial"
    };
    static readonly HashSet<string> Constants = new()
    {
        "HIGH", "LOW", "OUTPUT", "INPUT", "INPUT_PULLUP", "LED_BUILTIN", "true", "false",
        "A0", "A1", "A2", "A3", "A4", "A5", "A6", "A7"
    };
    static readonly Color[] BracketColors = { Theme.Amber, Theme.Teal, Theme.Copper };

    /// <summary>
    /// A null Photo marks a type that is shown with its label only.
    /// </summary>
    static readonly Dictionary<Type, (string? Photo, string Label)> _compPhotoMap = new()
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
        [typeof(QtrSensorComponent)] = (null, "QTR-8"),
        [typeof(InfraredComponent)] = ("ir.jpg", "IR"),
        [typeof(UltrasonicComponent)] = ("ultra.jpg", "Ultrasonic"),
        [typeof(DhtSensorComponent)] = ("dht.jpg", "DHT"),
        [typeof(LcdDisplayComponent)] = (null, "LCD"),
        [typeof(ArduinoComponent)] = (null, "Arduino"),
        [typeof(Battery9VComponent)] = (null, "Battery"),
        [typeof(MiniBreadboardComponent)] = (null, "Breadboard"),
        [typeof(BluetoothComponent)] = (null, "Bluetooth"),
    };

    /// <summary>
    /// Shows the dialog on the main thread and deletes only if the user confirms.
    /// </summary>
    async void ConfirmDeleteSelected(string message)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            bool ok = await DisplayAlertAsync("تأكيد الحذف", message, "🗑 حذف", "إلغاء");
            if (ok) _controller.DeleteSelected();
        });
    }

    /// <summary>
    /// Holds simple type names from nameof, so a lookup needs a name string rather than a Type.
    /// RelayComponent is listed here but has no entry in the photo map.
    /// </summary>
    static readonly HashSet<string> ValidatableComponentTypes = new()
    {
        nameof(ArduinoComponent), nameof(L298DriverComponent), nameof(DcMotorComponent),
        nameof(InfraredComponent), nameof(UltrasonicComponent), nameof(Battery9VComponent),
        nameof(LedComponent), nameof(RgbLedComponent), nameof(ResistorComponent), nameof(ServoComponent),
        nameof(BuzzerComponent), nameof(PotentiometerComponent), nameof(LightSensorComponent),
        nameof(DhtSensorComponent), nameof(QtrSensorComponent), nameof(LcdDisplayComponent),
        nameof(SmokeSensorComponent), nameof(ButtonComponent), nameof(RelayComponent),
        nameof(BluetoothComponent),
    };

    void OnPageSizeChanged(object? sender, System.EventArgs e)
    {
        // Height is not positive before layout, so those calls are skipped.
        if (Height <= 0) return;
        // Leaves 70 units for the rest of the page with a floor of 150. For example, a height of
        // 600 gives 530, and a height of 180 gives 150.
        ComponentScroll.MaximumHeightRequest = Math.Max(150, Height - 70);
    }

    static readonly double[] ChallengeTextScales = { 1.0, 1.25, 1.5, 1.75, 2.0 };

    internal static int GetSavedChallengeTextScaleIndex()
    {
        double saved = Preferences.Get(ChallengeTextScaleKey, 1.0);
        // This is an exact double match, so a stored 1.3 gives -1 and falls back to index 0 (scale
        // 1.0).
        int idx = Array.IndexOf(ChallengeTextScales, saved);
        return idx >= 0 ? idx : 0;
    }

    /// <summary>
    /// These are parallel arrays: the label at index i belongs to the operator at index i, so both
    /// must keep the same order and length.
    /// </summary>
    static readonly string[] _opLabels = { "==", "!=", ">", "<", ">=", "<=" };
    static readonly ConditionOperator[] _opValues =
        { ConditionOperator.Equal, ConditionOperator.NotEqual,
          ConditionOperator.Greater, ConditionOperator.Less,
          ConditionOperator.GreaterOrEqual, ConditionOperator.LessOrEqual };

    /// <summary>
    /// Counts 0, 1 and 2 get their own wording; any other count, negatives included, is placed into
    /// a general phrase.
    /// </summary>
    internal static string DescribeLitLeds(int n) => n switch
    {
        2 => "لمبتين منوّرين",
        1 => "لمبة واحدة منوّرة",
        0 => "كله مطفأ",
        _ => $"{n} لمبات منوّرة",
    };

    internal static readonly string[] LineSideLabels =
        { "مش شايف الخط", "الخط على الشمال", "الخط في النص", "الخط على اليمين" };

    /// <summary>
    /// A wire may hold the pin at either end, so both directions compare the opposite end's type.
    /// </summary>
    internal static bool IsWiredToGround(CylaRex.Models.Pin p)
        => p.Connections.Any(c => (c.SourcePin == p && c.TargetPin.Type == CylaRex.Models.PinType.Ground)
                               || (c.TargetPin == p && c.SourcePin.Type == CylaRex.Models.PinType.Ground));

    internal static bool IsWiredToPower(CylaRex.Models.Pin p)
        => p.Connections.Any(c => (c.SourcePin == p && c.TargetPin.Type == CylaRex.Models.PinType.Power)
                               || (c.TargetPin == p && c.SourcePin.Type == CylaRex.Models.PinType.Power));

    /// <summary>
    /// A positive pin wired to ground, or a negative pin wired to power, returns a warning label,
    /// false and a reversal hint. Otherwise Ok only means the pin has at least one connection, so
    /// an unwired pin returns false with missingFix.
    /// </summary>
    internal static (string Label, bool Ok, string Fix) CheckPolarity(CylaRex.Models.Pin p,
        string label, bool positive, string missingFix)
    {
        bool any = p.Connections.Any();
        bool wrong = positive ? IsWiredToGround(p) : IsWiredToPower(p);
        if (wrong)
        {
            string reverse = positive
                ? "موصول للأرضي (GND)! افصل السلك وأعد توصيله للقطب الصحيح (+)"
                : "موصول لـ VCC! افصل السلك وأعد توصيله للقطب الصحيح (−)";
            return ($"{label} ⚠️ قطبية مقلوبة!", false, reverse);
        }
        return (label, any, missingFix);
    }

    /// <summary>
    /// Any operator other than And or Or maps to a full-width plus sign.
    /// </summary>
    internal static string LogicOperatorSymbol(LogicOperator op) => op switch
    {
        LogicOperator.And => "&&",
        LogicOperator.Or => "||",
        _ => "＋",
    };

    sealed record ReferenceTrace(List<string> Idle, List<string> Active, List<int> Timings,
                                 Dictionary<string, List<string>> Gamepad,
                                 InputScenarioGrader.ScenarioSet Inputs)
    {
        /// <summary>
        /// Checks the idle, active, every gamepad and every scenario trace for output; Timings are
        /// not included.
        /// </summary>
        public bool DrivesAnyOutput => InputScenarioGrader.AnyOutput(
            new[] { Idle, Active }.Concat(Gamepad.Values).Concat(Inputs.Traces.Values));
    }

    sealed class BlocksSnapshot
    {
        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        public List<CodeBlock> Blocks { get; set; } = new();
        public List<string> ElseAdded { get; set; } = new();
    }

    static readonly string[] GamepadPinNames =
        { "GP_UP", "GP_DOWN", "GP_LEFT", "GP_RIGHT",
          "GP_TRIANGLE", "GP_CIRCLE", "GP_CROSS", "GP_SQUARE",
          "GP_START", "GP_SELECT", "GP_X", "GP_Y", "GP_ANGLE", "GP_RADIAL" };
}
