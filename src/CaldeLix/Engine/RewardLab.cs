using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaRex.CaldeLix.Engine;

/// <summary>
/// The experiment-AI logic of the CylaRex app: a brainless ant that learns by
/// REWARD ALONE. The ant walks from its nest in the bottom-left cell towards the
/// food in the top-right cell and, ONLY if it finds the food, is rewarded - every
/// step it walked gets +1. No map, no coordinates are given; the better of its
/// two options at each cell (up/right) is chosen directly in numbers - two marks
/// per cell - and a tie is broken at random. A blocked step lowers that option's
/// mark by one, so the ant learns to go another way.
/// </summary>
public sealed class RewardLab
{
    public const int Size = 4;
    public const int Up = 0, Right = 1;
    public const int MaxSteps = 24;
    /// <summary>
    /// Shared by every instance; a change alters the grid for all of them.
    /// </summary>
    public static readonly bool[,] Blocked = new bool[Size, Size];
    public static (int R, int C) Start => (Size-1, 0);
    public static (int R, int C) Goal => (0, Size-1);

    static RewardLab()
    {
        Blocked[1, 0] = true;
        Blocked[2, 2] = true;
    }

    /// <summary>
    /// Indexed by row, column and move (Up or Right).
    /// </summary>
    public int[,,] Marks { get; } = new int[Size, Size, 2];
    readonly Random _rng;
    public RewardLab(int seed) { _rng = new Random(seed); }
    public void Forget() { Array.Clear(Marks); }

    public int Choose(int r, int c)
    {
        int u = Marks[r,c,0], rt = Marks[r,c,1];
        // All marks start at zero, so early tries are random walks; equal marks are always settled
        // by the seeded coin.
        return u != rt ? (u > rt ? Up : Right) : _rng.Next(2);
    }

    public static (int R, int C)? Target(int r, int c, int move)
    {
        int a = r - (move == Up ? 1 : 0), b = c + (move == Right ? 1 : 0);
        // Row 0 is the top, so Up lowers the row. Null means the step would leave the grid or
        // enter a blocked cell; from Start (3,0), Up gives (2,0), and Up again is null because
        // (1,0) is blocked.
        return a < 0 || b >= Size || Blocked[a,b] ? null : (a, b);
    }

    public List<StepRecord> Try()
    {
        var steps = new List<StepRecord>();
        var (r, c) = Start;
        var path = new List<(int, int, int)>();
        // Bumps count as steps too, so an ant that keeps bumping runs out of its 24 steps and ends
        // unrewarded.
        while ((r, c) != Goal && steps.Count < MaxSteps)
        {
            int m = Choose(r, c);
            var t = Target(r, c, m);
            // A bump leaves the ant in place with that option one lower, so after enough bumps the
            // other option wins at that cell.
            if (t is null) { Bump(r, c, m); steps.Add(new(r, c, m, true)); }
            else { path.Add((r, c, m)); steps.Add(new(r, c, m, false)); (r, c) = t.Value; }
        }
        // Only a try that reaches the food is rewarded, and only its real moves; its bumps keep
        // their penalty.
        if ((r, c) == Goal) Reward(path);
        return steps;
    }

    public void Bump(int r, int c, int move) { Marks[r,c,move]--; }

    public void Reward(IEnumerable<(int R,int C,int Move)> path)
    {
        foreach (var (r,c,m) in path) Marks[r,c,m]++;
    }

    public sealed record StepRecord(int R, int C, int Move, bool Bumped);
}

/// <summary>
/// What a pin role needs of the pin it is wired to: any digital pin, a PWM
/// pin, or an analog input.
/// </summary>
public enum PinNeed { Digital, Pwm, Analog }

public sealed record PinRole(string Key, string Default, PinNeed Need = PinNeed.Digital);

public sealed record PinGroup(string Title, IReadOnlyList<PinRole> Roles);

/// <summary>
/// A robot simulator's physical wiring: each hardware group names a part and
/// its own pins, and every wireable function points at an Arduino pin via a
/// key. A wiring is a map from function key to pin.
/// </summary>
public sealed class RobotPinLayout
{
    public string Id { get; }
    public IReadOnlyList<PinGroup> Groups { get; }
    public IEnumerable<PinRole> Roles => Groups.SelectMany(g => g.Roles);
    public IReadOnlyList<string> BoardPins { get; }

    RobotPinLayout(string id, params PinGroup[] groups) : this(id, UnoPins, groups) { }

    RobotPinLayout(string id, IReadOnlyList<string> boardPins, params PinGroup[] groups)
    {
        Id = id;
        Groups = groups;
        BoardPins = boardPins;
    }

    // The board's pins, named as drawn.
    public static readonly IReadOnlyList<string> UnoPins =
        new[] { "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12",
                "A0", "A1", "A2", "A3", "A4", "A5" };
    public static readonly IReadOnlySet<string> PwmPins = new HashSet<string> { "3", "5", "6", "9", "10", "11" };

    static PinGroup L298N() => new("L298N", new PinRole[]
    {
        new("ENA", "5", PinNeed.Pwm),
        new("IN1", "7", PinNeed.Digital), new("IN2", "8", PinNeed.Digital),
        new("ENB", "6", PinNeed.Pwm),
        new("IN3", "4", PinNeed.Digital), new("IN4", "3", PinNeed.Digital),
    });

    public static readonly RobotPinLayout
    Pid = new("pid",
        new PinGroup("QTR-8RC", Enumerable.Range(1, 8)
            .Select(i => new PinRole($"S{i}", new[] { "2", "9", "10", "11", "12", "A0", "A1", "A2" }[i - 1])).ToArray()),
        L298N()),
    Obstacle = new("obstacle",
        new PinGroup("HC-SR04", new PinRole[] { new("TRIG_PIN", "9"), new("ECHO_PIN", "10") }),
        L298N(),
        new PinGroup("BUTTONS", new PinRole[] { new("BTN_STOP", "A0"), new("BTN_GO", "A1"), new("BTN_RUN", "A2") }));

    // What the hardware the panel models comes to.
    public static RobotPinLayout PidFor(PidHardware hw)
    {
        // The default hardware reuses the stock layout and its id "pid".
        if (hw == PidHardware.Lab) return Pid;
        var bar = hw.AnalogBar
            ? new PinGroup("QTR-8A", Enumerable.Range(1, 8)
                .Select(i => new PinRole($"S{i}", $"A{i - 1}", PinNeed.Analog)).ToArray())
            : new PinGroup("QTR-8RC", Enumerable.Range(1, 8)
                .Select(i => new PinRole($"S{i}", new[] { "2", "3", "4", "11", "12", "A0", "A1", "A2" }[i - 1])).ToArray());
        var motor = hw.Bts
            ? new PinGroup("BTS7960", new PinRole[] { new("RPWM_L", "5", PinNeed.Pwm), new("LPWM_L", "6", PinNeed.Pwm),
                              new("RPWM_R", "10", PinNeed.Pwm), new("LPWM_R", "9", PinNeed.Pwm) })
            : new PinGroup("L298N", new PinRole[] { new("ENA", "5", PinNeed.Pwm), new("IN1", "6"), new("IN2", "7"),
                                    new("ENB", "10", PinNeed.Pwm), new("IN3", "8"), new("IN4", "9") });
        // The id names the variant, e.g. a Nano with a BTS7960 gives "sim_pid_nano_bts".
        return new RobotPinLayout("sim_pid" + (hw.Nano ? "_nano" : "") + (hw.AnalogBar ? "_a" : "") + (hw.Bts ? "_bts" : ""),
            hw.Nano ? NanoPins : UnoPins, bar, motor);
    }
    public static readonly RobotPinLayout
    Line = new("line",
        new PinGroup("IR", new PinRole[] { new("IR_LEFT", "2"), new("IR_RIGHT", "12") }),
        L298N()),
    Network = new("network", ThreeSonars(), L298N()),
    Corridor = new("corridor", ThreeSonars(), L298N());

    static PinGroup ThreeSonars() => new PinGroup("HC-SR04 x3", new PinRole[]
    {
        new("TRIG_LEFT", "A0"), new("ECHO_LEFT", "A1"),
        new("TRIG_FRONT", "9"), new("ECHO_FRONT", "10"),
        new("TRIG_RIGHT", "A2"), new("ECHO_RIGHT", "A3"),
    });

    public Dictionary<string, string> Defaults() => Roles.ToDictionary(r => r.Key, r => r.Default);

    /// <summary>
    /// An analog need accepts any pin named with 'A'.
    /// </summary>
    public static bool Fits(PinRole role, string pin) => role.Need switch
    {
        PinNeed.Pwm => PwmPins.Contains(pin),
        PinNeed.Analog => pin.StartsWith('A'),
        _ => pin != "A6" && pin != "A7",             // the Nano-only pins stay out of reach
    };

    /// <summary>
    /// A saved wiring must still fit this board and keep one function per pin;
    /// a layout or board change would otherwise leave a sketch that cannot
    /// compile or two functions wired to one pin.
    /// </summary>
    public static readonly RobotPinLayout Maze = new("maze",
        new PinGroup("HC-SR04 x3", new PinRole[]
        {
            new("TRIG_FRONT", "9"), new("ECHO_FRONT", "10"),
            new("TRIG_LEFT", "11"), new("ECHO_LEFT", "12"),
            new("TRIG_RIGHT", "2"), new("ECHO_RIGHT", "A3"),
        }),
        L298N(),
        new PinGroup("BUTTON", new PinRole[] { new("BTN_RUN", "A2") }));

    public static readonly IReadOnlyList<string> NanoPins = UnoPins.Concat(new[] { "A6", "A7" }).ToArray();

    public Dictionary<string, string> Sanitize(IReadOnlyDictionary<string, string>? saved)
    {
        // With nothing saved, the stock wiring is used.
        if (saved is null) return Defaults();
        var clean = new Dictionary<string, string>();
        foreach (var role in Roles)
        {
            // A saved wiring is kept whole or not at all: one missing, off-board or unfitting pin
            // discards it for the defaults. Keys for functions this layout lacks are ignored.
            if (!saved.TryGetValue(role.Key, out var pin) || !BoardPins.Contains(pin) || !Fits(role, pin))
                return Defaults();
            clean[role.Key] = pin;
        }
        // Two functions saved on one pin make the whole wiring fall back to defaults.
        return clean.Values.Distinct().Count() == clean.Count
            ? clean : Defaults();
    }

    /// <summary>
    /// The pins a function can be wired to: every pin of the board that fits
    /// the function, except its own. A pin another function holds is offered
    /// only if that function fits the pin given up, since assigning swaps the
    /// two - two functions on one pin is never offered.
    /// </summary>
    public IEnumerable<string> Choices(IReadOnlyDictionary<string, string> map, PinRole role)
    {
        string mine = map[role.Key];
        foreach (var pin in BoardPins)
        {
            if (pin == mine || !Fits(role, pin)) continue;
            // Every role key must be in the map, or the lookup throws.
            var owner = Roles.FirstOrDefault(r => map[r.Key] == pin);
            // Assigning swaps the two functions, so a held pin is offered only if its owner can
            // take the pin given up.
            if (owner is not null && !Fits(owner, mine)) continue;
            yield return pin;
        }
    }

    public PinRole? Owner(IReadOnlyDictionary<string, string> map, string pin)
        => Roles.FirstOrDefault(r => map[r.Key] == pin);

    public void Assign(Dictionary<string, string> map, PinRole role, string pin)
    {
        // A pin not among the choices is ignored without a change, so the map keeps one function
        // per pin.
        if (!Choices(map, role).Contains(pin)) return;
        var owner = Owner(map, pin);
        // The owner must take this function's old pin before that entry is overwritten; reversing
        // the two lines would hand the owner the new pin, leaving two functions on one pin.
        if (owner is not null) map[owner.Key] = map[role.Key];
        map[role.Key] = pin;
    }
}
