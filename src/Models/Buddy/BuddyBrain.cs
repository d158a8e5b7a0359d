/*
 * Turns IF→DO buddy rules into Arabic sentences and Arduino `if` lines. SenseCard and ActCard map
 * each sense or act to an emoji, an Arabic phrase and a component type. ArduinoLine uses the first
 * body component of the matching type to build the condition and action. HasSensorFor and
 * HasActuatorFor apply the same type matching to test whether such a component exists.
 */
using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

/// One rule card: an emoji and its Arabic title.
public record BuddyRule(string Emoji, string TitleAr);

/// Buddy behaviour as IF→DO rules — WHEN something happens, the buddy does
/// something about it. Sensors and actuators match by TYPE, and each rule
/// turns into one line of Arduino code.
public static class BuddyBrain
{
    public static readonly BrainSense[] Senses = { BrainSense.Dark, BrainSense.Obstacle, BrainSense.Poke };
    public static readonly BrainAct[]   Acts   = { BrainAct.Light, BrainAct.Sound, BrainAct.Wave, BrainAct.Move, BrainAct.Stop };

    /// <summary>
    /// Only Dark and Obstacle have their own arms, so every other sense falls to the Button card.
    /// </summary>
    public static (string Emoji, string Ar, MountType MatchTypes) SenseCard(BrainSense s) => s switch
    {
        BrainSense.Dark     => ("🌙", "لما الدنيا تضلم", MountType.Light),
        BrainSense.Obstacle => ("👀", "لما يشوف عائق قدامه", MountType.Ultrasonic),
        _                   => ("👆", "لما تدوس عليه", MountType.Button),
    };

    /// <summary>
    /// The default arm covers Stop, which shares Motor with Move.
    /// </summary>
    public static (string Emoji, string Ar, MountType? MatchType) ActCard(BrainAct a) => a switch
    {
        BrainAct.Light => ("💡", "ينوّر", MountType.Led),
        BrainAct.Sound => ("🔊", "يزمّر", MountType.Buzzer),
        BrainAct.Wave  => ("💪", "يلوّح بذراعه", MountType.Servo),
        BrainAct.Move  => ("🏃", "يجري", MountType.Motor),
        _              => ("🛑", "يقف", MountType.Motor),
    };

    /// <summary>
    /// Light, Stop and any other act get the generic label.
    /// </summary>
    public static string AmountLabel(BrainAct a) => a switch
    {
        BrainAct.Sound => "قد إيه صوت",
        BrainAct.Move  => "قد إيه سرعة",
        BrainAct.Wave  => "قد إيه تلويح",
        _              => "قد إيه",
    };

    /// <summary>
    /// A Light act accepts any of these three types, so a lamp or RGB LED can stand in for an LED.
    /// </summary>
    public static readonly MountType[] LightTypes =
        { MountType.Led, MountType.RgbLed, MountType.Lamp };

    public static string Sentence(BrainRule r)
    {
        var (_, sAr, _) = SenseCard(r.Sense);
        var (_, aAr, _) = ActCard(r.Act);
        return $"{sAr} {aAr}";
    }

    /// <summary>
    /// Strips a leading 'D', so "D7" becomes "7" while "A0" stays as is. A missing component yields
    /// "?".
    /// </summary>
    internal static string PinOf(MountedComponent? c) =>
        c is { } ? (c.Pin.StartsWith('D') ? c.Pin[1..] : c.Pin) : "?";

    /// `if (sensing) { acting }` wired to the body's REAL pins.
    public static string ArduinoLine(BrainRule r, ProjectStructure body)
    {
        var (_, _, senseType) = SenseCard(r.Sense);
        // Takes the first component of the sensor type. With none, the pin prints as "?".
        var s = body.Components.FirstOrDefault(c => c.Type == senseType);

        var cond = r.Sense switch
        {
            BrainSense.Dark     => $"digitalRead({PinOf(s)}) == HIGH",
            BrainSense.Obstacle => $"readDistanceCm({PinOf(s)}) < 15",
            _                    => $"digitalRead({PinOf(s)}) == LOW", // Poke: button pressed (pulled up)
        };

        // Move and Stop take the first Servo or Motor, whichever comes first in the body.
        var a = r.Act switch
        {
            BrainAct.Light => body.Components.FirstOrDefault(c => LightTypes.Contains(c.Type)),
            BrainAct.Sound => body.Components.FirstOrDefault(c => c.Type == MountType.Buzzer),
            BrainAct.Wave  => body.Components.FirstOrDefault(c => c.Type == MountType.Servo),
            _              => body.Components.FirstOrDefault(c => c.Type is MountType.Servo or MountType.Motor),
        };

        // With Amount 50: tone 200+400=600, servo angle 30+50=80, and PWM (int)(127.5)=127. The
        // Wave line uses a fixed `servo` object, not the pin.
        var act = r.Act switch
        {
            BrainAct.Light  => $"digitalWrite({PinOf(a)}, HIGH);",
            BrainAct.Sound  => $"tone({PinOf(a)}, {200 + r.Amount * 8});",
            BrainAct.Wave   => $"servo.write({30 + r.Amount});",
            BrainAct.Move   => $"analogWrite({PinOf(a)}, {(int)(r.Amount * 2.55f)});",
            _               => $"digitalWrite({PinOf(a)}, LOW);",
        };

        // The doubled braces emit literal braces, e.g. "if (digitalRead(7) == LOW) { tone(3, 600);
        // }".
        return $"if ({cond}) {{ {act} }}";
    }

    /// Did the builder wire a sensor of this kind?
    public static bool HasSensorFor(ProjectStructure body, BrainSense s) =>
        body.Components.Any(c => c.Type == SenseCard(s).MatchTypes);

    /// <summary>
    /// Uses the same type choices as the actuator lookup in ArduinoLine.
    /// </summary>
    public static bool HasActuatorFor(ProjectStructure body, BrainAct a) => a switch
    {
        BrainAct.Light => body.Components.Any(c => LightTypes.Contains(c.Type)),
        BrainAct.Sound => body.Components.Any(c => c.Type == MountType.Buzzer),
        BrainAct.Wave  => body.Components.Any(c => c.Type == MountType.Servo),
        _              => body.Components.Any(c => c.Type is MountType.Servo or MountType.Motor),
    };
}
