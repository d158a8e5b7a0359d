/*
 * Lets the user choose which board pin each robot role is wired to, for whichever RobotPinLayout
 * is set, and keeps the choices in Preferences as JSON under a key per layout id. Setting
 * PinLayout loads the saved map, runs it through the layout's Sanitize, and builds one row of
 * slots per layout group. Tapping a slot opens an action sheet of the pins the layout allows; the
 * chosen pin goes through Assign, then Refresh saves it and raises Changed. Reset replaces the map
 * with the layout defaults. The _picking flag stops a second sheet opening while one is on screen.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using CylaRex.CaldeLix.Engine;
using CylaRex.Services;

namespace CylaRex.CaldeLix;

// «الطرف اللي إنت وصّلته فين».
//
// كل خانة بتفتح قايمة بالبنات اللي ينفع تتوصّل عليها.
// والبن المستخدم بيدخل في القايمة مع اسم اللي ماسك فيه — فتختار اللي وصّلته
// من غير ما الـ2 أطراف يبقوا نفس البن.
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class RobotPinsView : ContentView
{
    public RobotPinsView()
    {
        InitializeComponent();
        // The XAML binds to Groups and the other members of the view itself.
        BindingContext = this;
    }

    public ObservableCollection<PinGroupRow> Groups { get; } = new();

    RobotPinLayout? _layout;
    public RobotPinLayout? PinLayout
    {
        get => _layout;
        // Every set reloads the rows; setting null just clears them.
        set { _layout = value; Load(); }
    }

    Dictionary<string, string> _map = new();
    public IReadOnlyDictionary<string, string> Pins => _map;

    public event EventHandler? Changed;

    /// <summary>
    /// Only read after the callers have checked that _layout is not null.
    /// </summary>
    string PrefKey => "caldelix_pins_" + _layout!.Id;

    // النص العربي والأرقام ما بيعيدوش نفسهم في الاتجاه، فالـLTR بيتحط بعلامات
    // isolate حوالينهم بدل ما الجملة كلها تبقى LRM.
    static string Ltr(string t) => "\u2066" + t + "\u2069";

    static string Hint(string group) => group switch
    {
        "QTR-8RC"   => "حساسات العارضة " + Ltr("QTR-8RC") + " من ١ لـ٨ (١ على شمال الروبوت)",
        "QTR-8A"    => "حساسات العارضة " + Ltr("QTR-8A") + " من ١ لـ٨ على أطراف تناظرية (١ على شمال الروبوت)",
        "BTS7960"   => $"موتورات {Ltr("BTS7960")}: كل طرف لازم بن عليه {Ltr("~")}. وطرفين التشغيل {Ltr("R_EN · L_EN")} يتوصّلوا على {Ltr("5V")}",
        "HC-SR04"   => "حساس المسافة " + Ltr("HC-SR04"),
        "HC-SR04 x3" => $"حساسات المسافة: قدّام {Ltr("F")} · شمال {Ltr("L")} · يمين {Ltr("R")}",
        "IR"        => "حساسات الخط: شمال " + Ltr("L") + " · يمين " + Ltr("R"),
        "BUTTONS"   => "الزراير (رجلها التانية على " + Ltr("GND") + ")",
        "L298N"     => $"الموتورات {Ltr("L298N")}: {Ltr("ENA")} و{Ltr("ENB")} لازم على بن عليه {Ltr("~")} (PWM)",
        "BUTTON"    => "زرار التشغيل (رجله التانية على " + Ltr("GND") + ")",
        _           => group,
    };

    void Load()
    {
        Groups.Clear();
        if (_layout == null) return;

        Dictionary<string, string>? saved = null;
        try
        {
            // An empty result means nothing is saved, so saved stays null; bad JSON is logged and
            // also leaves saved null before Sanitize runs.
            var json = Preferences.Get(PrefKey, "");
            if (json.Length > 0)
                saved = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        }
        catch (Exception ex) { CrashLogger.Write("RobotPinsView.Load", ex); }

        _map = _layout.Sanitize(saved);

        // The label shows NANO only when BoardPins equals NanoPins; anything else shows UNO.
        BoardLbl.Text = _layout.BoardPins == RobotPinLayout.NanoPins
            ? "PINS · ARDUINO NANO" : "PINS · ARDUINO UNO";

        foreach (var g in _layout.Groups)
        {
            Groups.Add(new PinGroupRow(Hint(g.Title),
                new ObservableCollection<PinSlot>(g.Roles.Select(r => new PinSlot(r, _map[r.Key])))));
        }
        // save false, so a load neither rewrites the preference nor raises Changed.
        Refresh(save: false);
    }

    void Refresh(bool save)
    {
        // Every slot is re-read from the map, so a slot changed by Assign on another role shows
        // its new pin too.
        foreach (var s in Groups.SelectMany(g => g.Slots)) s.Pin = _map[s.Role.Key];
        // Reset shows only if at least one role differs from its default.
        ResetBtn.IsVisible = _layout != null && _layout.Roles.Any(r => _map[r.Key] != r.Default);

        if (!save) return;
        try { Preferences.Set(PrefKey, JsonSerializer.Serialize(_map)); }
        catch (Exception ex) { CrashLogger.Write("RobotPinsView.Save", ex); }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    bool _picking;
    async void OnSlotTapped(object? sender, TappedEventArgs e)
    {
        if (_picking || _layout == null || e.Parameter is not PinSlot slot) return;
        var page = this.GetParentPage();
        if (page == null) return;

        _picking = true;
        try
        {
            var layout = _layout;
            var options = new Dictionary<string, string>();
            foreach (var pin in layout.Choices(_map, slot.Role))
            {
                // PWM pins get a leading "~"; for example, "9" shows as "~9" if PwmPins contains
                // it.
                var name = RobotPinLayout.PwmPins.Contains(pin) ? "~" + pin : pin;
                var other = layout.Owner(_map, pin);
                // The key is the displayed label and the value is the raw pin, so the chosen text
                // maps back to a pin.
                options[other == null
                    ? Ltr(name)
                    : Ltr(name) + "  ⇄  بدّل مع " + Ltr(new PinSlot(other, pin).Name)] = pin;
            }

            var title = Ltr(slot.Name) + " متوصّل على أنهي بن؟";
            var answer = await page.DisplayActionSheetAsync(title, "إلغاء", null, options.Keys.ToArray());
            // Dismissing the sheet gives null, and the cancel text is not a key, so both return
            // without a change.
            if (answer == null || layout != _layout || !options.TryGetValue(answer, out var pick)) return;

            layout.Assign(_map, slot.Role, pick);
            Refresh(save: true);
        }
        catch (Exception ex) { CrashLogger.Write("RobotPinsView.OnSlotTapped", ex); }
        finally { _picking = false; }
    }

    void OnReset(object? sender, TappedEventArgs e)
    {
        if (_layout == null) return;
        // The whole map is replaced, and the save raises Changed.
        _map = _layout.Defaults();
        Refresh(save: true);
    }
}
