/*
 * Tracks finished lab stages as a comma-joined string of stage ids under one preferences key,
 * re-read on every query and rewritten on each new mark. StagesOf supplies the fixed, ordered
 * stage list per level; DoneCount and LevelDone count stored ids against it. MigrateExplorerStars
 * turns an older digit-string value into stage marks, then deletes it. PinSlot holds one role's
 * pin and shows PWM pins with a leading tilde; PinGroupRow pairs a hint with its slots.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Maui.Storage;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix;

/// <summary>ثلاثة مستويات المخ الإلكتروني (المتدرب 4 استكشافية · المدرب 5 تدريبية · المهندس 6 هندسية) بعنوان منظومة واحدة — مخرَج الطفل: منظومة تعرف. تقدم مستدام عبر LabProgress.</summary>
public static class LabProgress
{
    private const string Key = "caldelix_done";

    /// <summary>مراحل كل مستوى بترتيبها (Explorer/Trainer/Engineer).</summary>
    public static IReadOnlyList<LabStage> StagesOf(CaldeLixLevel level) => level switch
    {
        CaldeLixLevel.Explorer => new[]
        {
            new LabStage("x.stop", "اقف"), new LabStage("x.draw", "ارسم"),
            new LabStage("x.sort", "صنّف"), new LabStage("x.reward", "لوحده"),
        },
        CaldeLixLevel.Trainer => new[]
        {
            new LabStage("t.wall", "أ · الروبوت والعائق"),
            new LabStage("t.line", "ب · متتبّع الخط"),
            new LabStage("t.compare", "ج · برنامجك ضد الذكاء الاصطناعي"),
            new LabStage("t.think", "د · حل ما خطرش على بالك"),
            new LabStage("t.sign", "ه · قاعدة مستحيلة"),
        },
        _ => new[]
        {
            new LabStage("e.neuron", "أ · خلية بتتعلّم"), new LabStage("e.graph", "ب · رسم الحسبة"),
            new LabStage("e.net", "ج · شبكة الروبوت"), new LabStage("e.pid", "د · متتبّع خط بـ PID"),
            new LabStage("e.think", "ه · يكتب قاعدته"), new LabStage("e.sign", "و · يقرا الرسم"),
        },
    };

    /// <summary>
    /// RemoveEmptyEntries makes an empty or missing value an empty set; the comma is the separator,
    /// so ids must not contain one.
    /// </summary>
    private static HashSet<string> Load() =>
        ((string)Preferences.Get(Key, "")).Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    public static bool IsDone(string id) => Load().Contains(id);

    /// <summary>يسجّل إتمام المرحلة ويعيد true إن كانت جديدة.</summary>
    public static bool Mark(string id)
    {
        var done = Load();
        // HashSet.Add returns false for an id already present, so a repeat mark skips the write
        // and reports false.
        if (!done.Add(id)) return false;
        Preferences.Set(Key, string.Join(",", done));
        return true;
    }

    /// <summary>عدد المراحل المنجزة في المستوى.</summary>
    public static int DoneCount(CaldeLixLevel level)
    {
        var done = Load();
        // Only ids in this level's list count, so marks from other levels are ignored; Trainer
        // with t.wall and t.line done gives 2 of 5.
        return StagesOf(level).Count(s => done.Contains(s.Id));
    }

    /// <summary>
    /// Any level other than Explorer or Trainer falls to the six-stage list in StagesOf.
    /// </summary>
    public static bool LevelDone(CaldeLixLevel level) => DoneCount(level) == StagesOf(level).Count;

    /// <summary>نقل صامت لمفاتيح مخطط النجوم القديم إلى مفاتيح المراحل.</summary>
    public static void MigrateExplorerStars()
    {
        var old = (string)Preferences.Get("caldelix_ex_stars", "");
        if (old.Length == 0) return;
        var ids = new[] { "x.stop", "x.draw", "x.sort", "x.reward" };
        foreach (var ch in old)
            if (ch is >= '0' and <= '3') Mark(ids[ch - '0']);
        // Removing the old key after marking means later calls return early at the length check.
        Preferences.Remove("caldelix_ex_stars");
    }
}

/// <summary>خانة دبوس لدور واحد؛ تعرض ~ قبل دبابيس PWM.</summary>
public sealed class PinSlot : INotifyPropertyChanged
{
    private string _pin;
    public PinRole Role { get; }
    public string Name { get; }
    public string Pin
    {
        get => _pin;
        set
        {
            if (_pin == value) return;
            _pin = value;
            // Only PinText is announced, since it is the value derived from the pin.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PinText)));
        }
    }
    public string PinText => RobotPinLayout.PwmPins.Contains(_pin) ? $"~{_pin}" : _pin;

    public PinSlot(PinRole role, string pin)
    {
        Role = role;
        _pin = pin;
        // "_FRONT", "_LEFT" and "_RIGHT" shorten to " F", " L" and " R", while "BTN_" and "_PIN"
        // are dropped.
        Name = role.Key.Replace("_FRONT", " F").Replace("_LEFT", " L").Replace("_RIGHT", " R")
            .Replace("BTN_", "").Replace("_PIN", "");
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>صف مجموعة دبابيس: تلميح وخاناته.</summary>
public sealed record PinGroupRow(string Hint, ObservableCollection<PinSlot> Slots);
