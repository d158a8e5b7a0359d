/*
 * Runs block-program instructions against a simulated board and its wired parts, keeping per-run
 * variables, arrays, functions, PWM duties and serial and controller input in shared fields.
 * ExecuteCodeAsync walks the instruction tree through ExecuteInstructionAsync, and after each
 * output change PropagateAndRefresh pushes levels along wires, resistors and driver outputs,
 * updates components and reapplies PWM duty. Conditions read board pins or virtual sources named
 * by prefix, such as VAR:, SERIAL, US:, LINE_ and GP_. Trace replays the same tree synchronously
 * with canned inputs to record capped output snapshots. Pause, single-step and step-mode flags are
 * checked around every leaf instruction.
 */
using System.Diagnostics;
using CylaRex.Models;
using CylaRex.Models.Components;
using Button = CylaRex.Models.Components.Button;

namespace CylaRex.Engine;

/// <summary>
/// Owns the component list, the wire list and the board reference. Every Add method appends to the
/// same list that propagation, updates and validation iterate, so a component takes part in the
/// simulation as soon as it is added.
/// </summary>
public class SimulationEngine
{
    /// <summary>
    /// Order matters: lookups such as ReadLinePin, CurrentUltrasonicCm and the LCD blocks take the
    /// first matching component in this list.
    /// </summary>
    private List<Component> _components = [];
    /// <summary>
    /// Each wire is also stored in both endpoint pins' Connections lists (see Connect), so searches
    /// through this list and searches through Pin.Connections must stay in step.
    /// </summary>
    private List<Connection> _connections = [];
    /// <summary>
    /// The board that all execution and propagation use. It is null until AddArduino runs and again
    /// after Reset or removing it; the run methods then return a failure at once.
    /// </summary>
    private ArduinoUno? _arduino;
    /// <summary>
    /// Duty from 0 to 1 per board pin name, set by analogWrite, map, motor, servo and RGB blocks.
    /// ReapplyAllPwmBrightness turns it into LED brightness, servo angle, motor speed or buzzer
    /// pitch after every refresh, and a plain digitalWrite removes the pin's entry.
    /// </summary>
    private readonly Dictionary<string, float> _pwmOverrides = new();
    /// <summary>
    /// Cleared at the start of each run, so PwmOutOfRange fires at most once per pin per run.
    /// </summary>
    private readonly HashSet<string> _pwmRangeWarned = new(); // أطراف اديتها قيمة برّه 0–255
    /// <summary>
    /// A concurrent queue because SendSerialInput can be called outside the execution task while
    /// read blocks dequeue from it. Serial and Bluetooth read blocks share this one queue.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> _serialInputQueue = new();
    /// <summary>
    /// Current controller readings used by GP_ conditions and values; SetWebValue writes its keys
    /// into the same dictionary. ClearSerialInput and Reset zero every key rather than removing it,
    /// so reads keep finding 0.
    /// </summary>
    private readonly Dictionary<string, int> _gamepadState = new()
    {
        ["GP_UP"] = 0, ["GP_DOWN"] = 0, ["GP_LEFT"] = 0, ["GP_RIGHT"] = 0,
        ["GP_TRIANGLE"] = 0, ["GP_CIRCLE"] = 0, ["GP_CROSS"] = 0, ["GP_SQUARE"] = 0,
        ["GP_START"] = 0, ["GP_SELECT"] = 0, ["GP_X"] = 0, ["GP_Y"] = 0,
        ["GP_ANGLE"] = 0, ["GP_RADIAL"] = 0
    };
    /// <summary>
    /// Fallback line-sensor state, used only when no QtrSensor is in the circuit, and locked
    /// because SetLineArray may run on another thread. LINE_POS starts at 3500, which LineSide
    /// would place in the centre band, while LINE_SIDE starts as lost.
    /// </summary>
    private readonly Dictionary<string, int> _lineState = new()
    {
        ["LINE_SIDE"] = 0, ["LINE_POS"] = 3500,
        ["LINE_1"] = 0, ["LINE_2"] = 0, ["LINE_3"] = 0, ["LINE_4"] = 0,
        ["LINE_5"] = 0, ["LINE_6"] = 0, ["LINE_7"] = 0, ["LINE_8"] = 0
    };
    /// <summary>
    /// Integer variables of the block program. A missing name reads as 0 everywhere through
    /// TryGetValue, so reading a variable before setting it never throws.
    /// </summary>
    private readonly Dictionary<string, int> _variables = new();
    /// <summary>
    /// Arrays are stored flat in row-major order, and a one-dimensional array has Rows = 1. Both
    /// dimensions are clamped to 1..16 when the array is created.
    /// </summary>
    private readonly Dictionary<string, (int Rows, int Cols, int[] Cells)> _arrays = new();
    /// <summary>
    /// Function bodies keyed by name. Top-level DefineFunction blocks are registered before
    /// execution starts, so a call placed above its definition still runs.
    /// </summary>
    private readonly Dictionary<string, List<CodeInstruction>> _functions = new();
    /// <summary>آخر رقم وصل من Serial — بيتقري لمّا الشرط «SERIAL».</summary>
    private volatile int _serialLastValue;
    /// <summary>المسافة اللي المستشعر بيقيسها دلوقت (سم) — بيتحدّث على خطوط الـecho بتاعته.</summary>
    private volatile int _ultrasonicDistanceCm;
    /// <summary>
    /// Echo pin name from the most recent ultrasonic read block. Once set, the bare ULTRASONIC
    /// source reads the sensor on that echo pin instead of the first sensor found.
    /// </summary>
    private volatile string? _lastUsEcho = null;
    /// <summary>
    /// Values stored under LINE_SIDE; LineSide chooses among them from the position.
    /// </summary>
    public const int LineSideLost = 0;
    public const int LineSideLeft = 1;
    public const int LineSideCenter = 2;
    public const int LineSideRight = 3;

    /// <summary>
    /// Latched by the first array or division warning, so a loop repeating the same mistake raises
    /// ArrayProblem only once per run.
    /// </summary>
    private bool _arrayWarned;
    /// <summary>
    /// True only inside Trace. It suppresses pauses, real delays, warnings and matrix scroll
    /// delays, and routes inputs through the canned trace values.
    /// </summary>
    private bool _traceMode;
    private List<string>? _trace;
    /// <summary>
    /// Maximum snapshots per trace; top-level execution, Forever, While and For all stop once this
    /// many are recorded.
    /// </summary>
    private const int TraceCap = 16;

    public bool Paused => _paused;
    private bool _traceInputsActive;
    /// <summary>
    /// Canned analog readings in 10-bit units for an idle or active input during a deterministic
    /// trace, before Adc scaling: 100 stays 100 on a 10-bit board and becomes 400 on ESP32.
    /// </summary>
    private const int TraceAnalogIdle = 100;
    private const int TraceAnalogActive = 900; // كبّست
    /// <summary>
    /// The two canned distances give a condition such as distance &lt; 20 a definite false when
    /// idle and true when active during a trace.
    /// </summary>
    private const int TraceUltraIdleCm = 200;  // ما فيش حد قدّام المستشعر
    private const int TraceUltraActiveCm = 10; // حد قدّامه
    /// <summary>
    /// When false, a trace reads real sensor and pin values instead of the canned ones.
    /// </summary>
    private bool _traceDeterministicInputs;
    private bool _traceIncludeMotorState;
    /// <summary>
    /// During a trace only this gamepad or web key reads 1; every other key reads 0.
    /// </summary>
    private string? _traceGamepadFocus;
    /// <summary>
    /// Per-channel active flags that win over the global inputs-active flag in TraceInputActive.
    /// </summary>
    private IReadOnlyDictionary<string, bool>? _traceInputOverrides;
    /// <summary>
    /// Pin names from the matrix pins block in DIN, CS, CLK order. It is null until that block runs
    /// in the current run, and while null no matrix is driven outside trace.
    /// </summary>
    private (string Din, string Cs, string Clk)? _matrixPins;
    /// <summary>
    /// Lets MatrixNotDriven fire at most once per run; reset at the start of ExecuteCodeAsync.
    /// </summary>
    private bool _matrixWarned;

    /// <summary>
    /// Pause state is polled rather than awaited: WaitWhilePausedAsync checks it every 30 ms. These
    /// flags are volatile because the UI writes them from another thread.
    /// </summary>
    private volatile bool _paused;
    /// <summary>
    /// StepOnce sets this and clears _paused. The next leaf instruction converts it into
    /// _pauseAfterThis, so exactly one leaf runs before pausing again; containers skip the
    /// conversion so the step lands inside them.
    /// </summary>
    private volatile bool _stepOnce;
    private volatile bool _pauseAfterThis;
    /// <summary>
    /// Step-mode gate with a maximum count of 1. Each leaf instruction waits on it and ContinueStep
    /// releases it once.
    /// </summary>
    private readonly SemaphoreSlim _stepGate = new(0, 1);
    /// <summary>
    /// Per-instruction cache for ComputeOnly, keyed by reference so two identical-looking blocks
    /// are cached separately. It is cleared every run because function bodies may differ between
    /// runs.
    /// </summary>
    private readonly Dictionary<CodeInstruction, bool> _computeOnly = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Time since the last visible loop pause; LoopPauseAsync lets pure computation loops skip
    /// their per-iteration delay until 15 ms have passed.
    /// </summary>
    private readonly Stopwatch _loopClock = Stopwatch.StartNew();

    /// <summary>
    /// Cap on For counts and on While loops whose condition reads a board pin. While loops on
    /// variables or virtual inputs have no cap outside trace.
    /// </summary>
    private const int MaxLoopIterations = 100;

    /// <summary>
    /// Set at the start of a run and cleared when a run fails, is cancelled or is stopped.
    /// </summary>
    public bool IsRunning { get; private set; }

    public IReadOnlyList<Component> Components => _components;
    public IReadOnlyList<Connection> Connections => _connections;
    public ArduinoUno? Arduino => _arduino;
    /// <summary>The board's 5V pin, or null without a board.</summary>
    public Pin? FivePin => _arduino?.VCC5V;
    /// <summary>The component with this Id, or null.</summary>
    public Component? GetComponent(string id) => _components.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Channels consulted through TraceInputActive during the last Trace, so a caller can see which
    /// inputs the program actually read. Cleared at the start of each Trace.
    /// </summary>
    public HashSet<string> LastTraceInputChannels { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// One entry per Delay block reached in the last trace, holding its delay in ms (negative
    /// values recorded as 0) next to the snapshot it triggered. The fallback snapshot taken when no
    /// delay ran adds no timing.
    /// </summary>
    public List<int> LastTraceTimings { get; } = new();

    /// <summary>
    /// Returns 0 unless the pin is High, and a High pin with no PWM entry counts as fully on.
    /// Example: analogWrite 128 stores 128/255 ≈ 0.502 and sets the pin High, so this returns about
    /// 0.502; after digitalWrite LOW the pin is Low and this returns 0.
    /// </summary>
    public float PinDuty(string pin)
    {
        var p = _arduino?.Pins.FirstOrDefault(x => x.Name == pin);
        if (p == null || p.State != PinState.High) return 0f;
        return _pwmOverrides.TryGetValue(pin, out float duty) ? duty : 1f;
    }

    public event EventHandler<SimulationStateChangedEventArgs>? StateChanged;
    public event EventHandler<List<SimulationError>>? ErrorsDetected;
    public event Action<string>? SerialDataSent;
    public event Action<string, int>? AnalogPinRead;
    /// <summary>
    /// Receives the pin name, the value the block asked for and the wrapped value actually used.
    /// </summary>
    public event Action<string, int, int>? PwmOutOfRange;
    public event Action<string, int>? WebValueShown;
    public event Action<string>? ArrayProblem;
    public event Action<string>? MatrixNotDriven;

    /// <summary>
    /// Called whenever the display should redraw. Trace clears it for the replay and restores it
    /// afterwards.
    /// </summary>
    public Action? OnVisualStep { get; set; }
    /// <summary>
    /// Receives the SourceBlockId of each instruction just before it runs, including containers, so
    /// the current block can be highlighted.
    /// </summary>
    public Action<string>? OnBlockStep { get; set; }
    /// <summary>
    /// When true, every leaf instruction blocks on _stepGate after running until ContinueStep is
    /// called.
    /// </summary>
    public bool StepMode { get; set; }

    /// <summary>
    /// Gamepad keys and web values share one lookup path, both read from _gamepadState.
    /// </summary>
    private static bool IsGamepadPin(string? p) =>
        p != null && (p.StartsWith("GP_", StringComparison.Ordinal) || p.StartsWith("WEB:", StringComparison.Ordinal));

    /// <summary>
    /// Stores the value under the key CodeBlock.WebPin builds for the name, in the dictionary that
    /// controller conditions and value reads use.
    /// </summary>
    public void SetWebValue(string name, int value) => _gamepadState[CodeBlock.WebPin(name)] = value;

    /// <summary>The value last set for a web control; 0 before any.</summary>
    public int GetWebValue(string name) => _gamepadState.GetValueOrDefault(CodeBlock.WebPin(name));

    public static bool IsLinePin(string? p) => p != null && p.StartsWith("LINE_", StringComparison.Ordinal);

    public static bool IsUsPin(string? p) => p != null && p.StartsWith("US:", StringComparison.Ordinal);

    /// <summary>
    /// Builds the combined name that TryParseUsPin splits; for example UsPin("D9", "D10") gives
    /// "US:D9:D10".
    /// </summary>
    public static string UsPin(string trig, string echo) => "US:" + trig + ":" + echo;

    /// <summary>
    /// Accepts only exactly three colon-separated parts with a non-empty trigger and echo. "US:D9"
    /// or "US::D10" fail and leave both outputs empty, and a pin name that itself contains a colon
    /// also fails.
    /// </summary>
    public static bool TryParseUsPin(string? p, out string trig, out string echo)
    {
        trig = echo = "";
        if (!IsUsPin(p)) return false;
        string[] parts = p!.Split(':');
        if (parts.Length != 3 || parts[1].Length == 0 || parts[2].Length == 0) return false;
        trig = parts[1];
        echo = parts[2];
        return true;
    }

    /// <summary>
    /// Bands the sensor position: below 2500 is left, 2500 to 4500 inclusive is centre, above 4500
    /// is right, and off the line is always lost. Example: 4500 gives centre and 4501 gives right.
    /// </summary>
    public static int LineSide(int position, bool onLine)
    {
        if (!onLine) return LineSideLost;
        if (position < 2500) return LineSideLeft;
        if (position <= 4500) return LineSideCenter;
        return LineSideRight;
    }

    /// <summary>
    /// Only the first eight values are stored. A shorter list leaves the remaining LINE_n entries
    /// at their earlier values.
    /// </summary>
    public void SetLineArray(int position, IReadOnlyList<int> values, bool onLine = true)
    {
        lock (_lineState)
        {
            _lineState["LINE_SIDE"] = LineSide(position, onLine);
            _lineState["LINE_POS"] = position;
            for (int i = 0; i < values.Count && i < 8; i++)
                _lineState[$"LINE_{i + 1}"] = values[i];
        }
    }

    /// <summary>
    /// The first QtrSensor in the component list answers every LINE_ read whether or not it is
    /// wired, and an unpowered sensor reads 0. The stored line state is used only when no QtrSensor
    /// exists.
    /// </summary>
    private int ReadLinePin(string pin)
    {
        foreach (var comp in _components)
            if (comp is QtrSensor qtr)
                return qtr.Powered ? qtr.LineValue(pin) : 0;
        lock (_lineState)
            return _lineState.GetValueOrDefault(pin);
    }

    /// <summary>
    /// Chooses 32-bit results in Arith; all other boards wrap results to 16 bits.
    /// </summary>
    private bool _board32 => _arduino?.Board == BoardKind.Esp32;

    /// <summary>
    /// Resolves an index or operand: "VAR:name" reads that variable (0 if unset), anything else is
    /// parsed as an integer, and null or unparsable text gives 0.
    /// </summary>
    private int ArrayIndex(string? idx)
    {
        if (idx != null && idx.StartsWith("VAR:", StringComparison.Ordinal))
        {
            _variables.TryGetValue(idx.Substring(4), out int v);
            return v;
        }
        return int.TryParse(idx, out int n) ? n : 0;
    }

    /// <summary>
    /// Converts the ASCII digits of n to the Arabic-Indic digit range for the warning text and
    /// leaves a minus sign unchanged; for example 12 becomes ١٢.
    /// </summary>
    private static string ArD(int n) =>
        new string(n.ToString().Select(ch => ch >= '0' && ch <= '9' ? (char)('٠' + (ch - '0')) : ch).ToArray());

    /// <summary>
    /// Shows an index as the block wrote it: a variable index without its VAR: prefix, a literal
    /// unchanged, and null as 0.
    /// </summary>
    private static string ArrayIdxText(string? idx)
    {
        if (idx == null) return "0";
        return idx.StartsWith("VAR:", StringComparison.Ordinal) ? idx.Substring(4) : idx;
    }

    /// <summary>
    /// Returns a flat row-major index and hands out the array's backing cells, or returns -1 with
    /// cells null after warning about a missing array or an out-of-range index. Example: a 3×4
    /// array at [2][1] gives 2·4 + 1 = 9.
    /// </summary>
    private int ArrayCell(CodeInstruction i, out int[]? cells)
    {
        cells = null;
        if (i.ArrayName == null || !_arrays.TryGetValue(i.ArrayName, out var arr))
        {
            WarnArray($"المصفوفة «{i.ArrayName}» لسه ماتعملتش. حط بلوك array {i.ArrayName} قبل ما تكتب فيها أو تقرا منها.");
            return -1;
        }
        int row = ArrayIndex(i.ArrayRow);
        int col = ArrayIndex(i.ArrayCol);
        // Bounds are checked before any access, so a bad index never throws here; the warning
        // explains that real hardware would quietly overwrite another variable instead.
        if (row < 0 || row >= arr.Rows || col < 0 || col >= arr.Cols)
        {
            // A one-row array gets the one-dimensional message that names only the column.
            WarnArray(arr.Rows == 1
                ? $"{i.ArrayName}[{col}] برّه المصفوفة: الأرقام المسموحة من ٠ لـ{ArD(arr.Cols - 1)}. "
                  + "على الأردوينو الحقيقي ده مابيطلعش خطأ، بيبوّظ متغير تاني من غير ما تحس."
                : $"{i.ArrayName}[{row}][{col}] برّه المصفوفة: الصف من ٠ لـ{ArD(arr.Rows - 1)} والعمود من ٠ لـ{ArD(arr.Cols - 1)} (الصف = {ArrayIdxText(i.ArrayRow)}، العمود = {ArrayIdxText(i.ArrayCol)}). "
                  + "على الأردوينو الحقيقي ده مابيطلعش خطأ، بيبوّظ متغير تاني من غير ما تحس.");
            return -1;
        }
        cells = arr.Cells;
        return row * arr.Cols + col;
    }

    /// <summary>
    /// Division or modulo by zero warns and yields 0 instead of throwing. On non-ESP32 boards the
    /// result is truncated to 16 bits: 300 * 200 = 60000 becomes 60000 − 65536 = −5536, and 32767 +
    /// 1 becomes −32768. An unknown operator returns a unchanged.
    /// </summary>
    private int Arith(int a, string op, int b)
    {
        if ((op == "/" || op == "%") && b == 0)
        {
            WarnArray("قسمة على صفر! على الأردوينو الحقيقي النتيجة بتطلع رقم غلط من غير أي رسالة. اتأكد إن الرقم اللي بتقسم عليه مش صفر.");
            return 0;
        }
        int result = op switch
        {
            "+" => a + b,
            "-" => a - b,
            "*" => a * b,
            "/" => a / b,
            "%" => a % b,
            _ => a
        };
        return _board32 ? result : (short)result;
    }

    /// <summary>
    /// Silent during a trace, so replaying a program never raises warnings; the latch is reset at
    /// the start of each run.
    /// </summary>
    private void WarnArray(string msg)
    {
        if (_arrayWarned || _traceMode) return;
        _arrayWarned = true;
        ArrayProblem?.Invoke(msg);
    }

    /// <summary>
    /// Records the channel before deciding, so every input a trace reads is listed even when an
    /// override supplies its value.
    /// </summary>
    private bool TraceInputActive(string channel)
    {
        LastTraceInputChannels.Add(channel);
        if (_traceInputOverrides != null && _traceInputOverrides.TryGetValue(channel, out bool active))
            return active;
        return _traceInputsActive;
    }

    /// <summary>
    /// A line starting with "GP," whose fields all parse updates controller state and is not
    /// queued. Any other text is queued for read blocks and also becomes the SERIAL condition
    /// value, with non-numeric text giving 0.
    /// </summary>
    public void SendSerialInput(string text)
    {
        if (TryParseGamepadLine(text, out var values))
        {
            foreach (var (key, value) in values)
                _gamepadState[key] = value;
            return;
        }
        _serialInputQueue.Enqueue(text);
        _serialLastValue = int.TryParse(text.Trim(), out int n) ? n : 0;
    }

    /// <summary>
    /// Order of the twelve numeric fields after the "GP," prefix; it differs from the key order of
    /// _gamepadState, with LEFT and RIGHT before DOWN.
    /// </summary>
    private static readonly string[] GamepadFieldOrder =
        { "GP_UP","GP_LEFT","GP_RIGHT","GP_DOWN","GP_TRIANGLE","GP_CIRCLE","GP_CROSS","GP_SQUARE","GP_START","GP_SELECT","GP_X","GP_Y" };

    /// <summary>
    /// All twelve fields must parse as integers or nothing is applied, and extra fields are
    /// ignored. Angle and radial come from X and Y: X = 0, Y = −50 gives atan2 = −90°, shifted to
    /// 270, and radial 50; X = Y = 100 gives radial 141, capped at 100.
    /// </summary>
    private static bool TryParseGamepadLine(string text, out Dictionary<string, int> values)
    {
        values = new Dictionary<string, int>();
        string t = text.Trim();
        if (!t.StartsWith("GP,", StringComparison.OrdinalIgnoreCase)) return false;
        string[] parts = t.Split(',');
        if (parts.Length - 1 < GamepadFieldOrder.Length) return false;
        for (int i = 0; i < GamepadFieldOrder.Length; i++)
            if (!int.TryParse(parts[i + 1].Trim(), out int v)) return false;
            else values[GamepadFieldOrder[i]] = v;
        int gx = values["GP_X"], gy = values["GP_Y"];
        // The cast truncates toward zero, so 45.9° becomes 45 before any negative angle is shifted
        // up by 360.
        int angle = (int)(Math.Atan2(gy, gx) * 180.0 / Math.PI);
        if (angle < 0) angle += 360;
        values["GP_ANGLE"] = angle;
        values["GP_RADIAL"] = Math.Min(100, (int)Math.Sqrt((double)gx * gx + (double)gy * gy));
        return true;
    }

    /// <summary>
    /// Zeroes controller keys rather than removing them, so controller conditions keep reading 0
    /// afterwards.
    /// </summary>
    public void ClearSerialInput()
    {
        _serialInputQueue.Clear();
        _serialLastValue = 0;
        foreach (var key in _gamepadState.Keys.ToList())
            _gamepadState[key] = 0;
    }

    /// <summary>
    /// Only the list entry is dropped. Removing the board clears the reference, so the run methods
    /// fail at once until another board is added.
    /// </summary>
    public void RemoveComponent(Component c)
    {
        _components.Remove(c);
        if (c == _arduino) _arduino = null;
    }

    /// <summary>
    /// Empties the circuit and all per-run program state, then notifies listeners with the empty
    /// component list and IsRunning false.
    /// </summary>
    public void Reset()
    {
        IsRunning = false;
        _components.Clear();
        _connections.Clear();
        _arduino = null;
        _pwmOverrides.Clear();
        _serialInputQueue.Clear();
        _serialLastValue = 0;
        _ultrasonicDistanceCm = 0;
        foreach (var key in _gamepadState.Keys.ToList())
            _gamepadState[key] = 0;
        _variables.Clear();
        _arrays.Clear();
        _arrayWarned = false;
        _computeOnly.Clear();
        _lastUsEcho = null;
        _functions.Clear();
        NotifyStateChanged();
    }

    public ArduinoUno AddArduino(bool nano = false) => AddArduino(nano ? BoardKind.Nano : BoardKind.Uno);

    /// <summary>
    /// Places the board at a fixed position and makes it the board that execution, propagation and
    /// pin lookups use.
    /// </summary>
    public ArduinoUno AddArduino(BoardKind board)
    {
        _arduino = new ArduinoUno(board) { X = 50, Y = 80 };
        _components.Add(_arduino);
        return _arduino;
    }

    /// <summary>
    /// Each Add method only constructs, positions and appends the part; wiring is made separately
    /// through Connect.
    /// </summary>
    public Led AddLed(LedColor color = LedColor.Red, double x = 400, double y = 100)
    {
        var led = new Led(color) { X = x, Y = y };
        _components.Add(led);
        return led;
    }

    public RgbLed AddRgbLed(double x = 400, double y = 100)
    {
        var led = new RgbLed { X = x, Y = y };
        _components.Add(led);
        return led;
    }

    public Button AddButton(double x = 400, double y = 250)
    {
        var button = new Button { X = x, Y = y };
        _components.Add(button);
        return button;
    }

    public Resistor AddResistor(double x = 300, double y = 200)
    {
        var resistor = new Resistor { X = x, Y = y };
        _components.Add(resistor);
        return resistor;
    }

    public Potentiometer AddPotentiometer(double x = 300, double y = 200)
    {
        var pot = new Potentiometer { X = x, Y = y };
        _components.Add(pot);
        return pot;
    }

    public Buzzer AddBuzzer(double x = 300, double y = 200)
    {
        var buzzer = new Buzzer { X = x, Y = y };
        _components.Add(buzzer);
        return buzzer;
    }

    public ServoMotor AddServo(double x = 300, double y = 200)
    {
        var servo = new ServoMotor { X = x, Y = y };
        _components.Add(servo);
        return servo;
    }

    public SmokeSensor AddSmokeSensor(double x = 300, double y = 200)
    {
        var sensor = new SmokeSensor { X = x, Y = y };
        _components.Add(sensor);
        return sensor;
    }

    public QtrSensor AddQtrSensor(double x = 300, double y = 200)
    {
        var sensor = new QtrSensor { X = x, Y = y };
        _components.Add(sensor);
        return sensor;
    }

    public LightSensor AddLightSensor(double x = 300, double y = 200)
    {
        var sensor = new LightSensor { X = x, Y = y };
        _components.Add(sensor);
        return sensor;
    }

    public DcMotor AddDcMotor(double x = 300, double y = 200)
    {
        var motor = new DcMotor((float)x, (float)y);
        _components.Add(motor);
        return motor;
    }

    public L298Driver AddL298Driver(double x = 300, double y = 200)
    {
        var driver = new L298Driver((float)x, (float)y);
        _components.Add(driver);
        return driver;
    }

    public InfraredSensor AddInfraredSensor(double x = 300, double y = 200)
    {
        var sensor = new InfraredSensor((float)x, (float)y);
        _components.Add(sensor);
        return sensor;
    }

    public UltrasonicSensor AddUltrasonicSensor(double x = 300, double y = 200)
    {
        var sensor = new UltrasonicSensor((float)x, (float)y);
        _components.Add(sensor);
        return sensor;
    }

    public ObstacleTarget AddObstacleTarget(double x = 300, double y = 200)
    {
        var target = new ObstacleTarget { X = x, Y = y };
        _components.Add(target);
        return target;
    }

    public Battery9V AddBattery9V(double x = 300, double y = 200)
    {
        var battery = new Battery9V { X = x, Y = y };
        _components.Add(battery);
        return battery;
    }

    public MiniBreadboard AddMiniBreadboard(double x = 300, double y = 200)
    {
        var board = new MiniBreadboard { X = x, Y = y };
        _components.Add(board);
        return board;
    }

    public DhtSensor AddDhtSensor(double x = 300, double y = 200)
    {
        var sensor = new DhtSensor((float)x, (float)y);
        _components.Add(sensor);
        return sensor;
    }

    public RelayModel AddRelay(double x = 300, double y = 200)
    {
        var relay = new RelayModel((float)x, (float)y);
        _components.Add(relay);
        return relay;
    }

    public AcLampModel AddAcLamp(double x = 300, double y = 200)
    {
        var lamp = new AcLampModel((float)x, (float)y);
        _components.Add(lamp);
        return lamp;
    }

    /// <summary>
    /// Decides which matrices respond to drawing blocks. With no matrix pins block none do;
    /// otherwise only matrices whose DIN, CS and CLK are each wired directly to the board pin the
    /// block names. During a trace every matrix is returned without checks or warnings.
    /// </summary>
    private List<LedMatrix> DrivenMatrices()
    {
        var all = _components.OfType<LedMatrix>().ToList();
        if (all.Count == 0 || _traceMode) return all;

        string? problem = null;
        var driven = new List<LedMatrix>();
        if (_matrixPins is not { } pins)
        {
            problem = "المصفوفة مش هتنوّر: ناقص بلوك «matrix pins» — حطّه فوق خالص وقول فيه DIN وCS وCLK متوصّلين بأنهي أطراف";
        }
        else
        {
            foreach (var matrix in all)
            {
                var wrong = new[]
                    {
                        (Label: "DIN", Pin: matrix.DIN, Expected: pins.Din),
                        (Label: "CS", Pin: matrix.CS, Expected: pins.Cs),
                        (Label: "CLK", Pin: matrix.CLK, Expected: pins.Clk)
                    }
                    .Where(t => WiredTo(t.Pin) != t.Expected)
                    .ToList();
                if (wrong.Count == 0)
                {
                    driven.Add(matrix);
                    continue;
                }
                var (label, pin, expected) = wrong[0];
                string? actual = WiredTo(pin);
                // Only the first fault found across all matrices is kept, naming either a missing
                // board wire or the pin actually used.
                problem ??= actual == null
                    ? "المصفوفة مش هتنوّر: طرف " + label + " مش متوصّل بالأردوينو — البلوك بيقول " + expected
                    : $"المصفوفة مش هتنوّر: {label} متوصّل بـ {actual} لكن بلوك «matrix pins» بيقول {expected}";
            }
        }

        if (problem != null && !_matrixWarned)
        {
            _matrixWarned = true;
            MatrixNotDriven?.Invoke(problem);
        }
        return driven;

        // Returns the name of the first board pin at the other end of any wire on p, or null when
        // no wire reaches the board directly, so wiring through a breadboard or resistor counts as
        // not connected.
        string? WiredTo(Pin p) =>
            p.Connections
                .Select(c => c.SourcePin == p ? c.TargetPin : c.SourcePin)
                .FirstOrDefault(o => _arduino?.Pins.Contains(o) ?? false)?.Name;
    }

    public LedMatrix AddLedMatrix(double x = 300, double y = 200)
    {
        var matrix = new LedMatrix((float)x, (float)y);
        _components.Add(matrix);
        return matrix;
    }

    public LcdDisplay AddLcdDisplay(double x = 300, double y = 200)
    {
        var lcd = new LcdDisplay((float)x, (float)y);
        _components.Add(lcd);
        return lcd;
    }

    public BluetoothModule AddBluetoothModule(double x = 300, double y = 200)
    {
        var module = new BluetoothModule((float)x, (float)y);
        _components.Add(module);
        return module;
    }

    /// <summary>
    /// Registers the wire with both pins and with the global list; there is no check for an
    /// existing wire between the same pins.
    /// </summary>
    public Connection Connect(Pin source, Pin target, string wireColor = "#FF4444")
    {
        var connection = new Connection(source, target, wireColor);
        source.Connections.Add(connection);
        target.Connections.Add(connection);
        _connections.Add(connection);
        return connection;
    }

    /// <summary>
    /// Removes the first wire found between a and b in either direction, leaves both endpoints Low
    /// unless they are power or ground pins, and recomputes the circuit. Returns false without any
    /// change when no such wire exists.
    /// </summary>
    public bool Disconnect(Pin a, Pin b)
    {
        var conn = _connections.FirstOrDefault(c =>
            (c.SourcePin == a && c.TargetPin == b) || (c.SourcePin == b && c.TargetPin == a));
        if (conn == null) return false;

        conn.SourcePin.Connections.Remove(conn);
        conn.TargetPin.Connections.Remove(conn);
        _connections.Remove(conn);
        ResetIsolatedPin(conn.SourcePin);
        ResetIsolatedPin(conn.TargetPin);
        if (conn.SourcePin.Type != PinType.Power && conn.SourcePin.Type != PinType.Ground)
            conn.SourcePin.State = PinState.Low;
        if (conn.TargetPin.Type != PinType.Power && conn.TargetPin.Type != PinType.Ground)
            conn.TargetPin.State = PinState.Low;
        UpdateAll();
        NotifyStateChanged();
        return true;
    }

    /// <summary>
    /// A pin with no wires left becomes Floating; power and ground pins keep their fixed level.
    /// </summary>
    private static void ResetIsolatedPin(Pin pin)
    {
        if (!pin.Connections.Any() && pin.Type != PinType.Power && pin.Type != PinType.Ground)
            pin.State = PinState.Floating;
    }

    /// <summary>
    /// Clearing the step flags keeps a pending single step from turning into a pause later on.
    /// </summary>
    public void Pause()
    {
        _pauseAfterThis = _stepOnce = false;
        _paused = true;
    }

    public void Resume()
    {
        _pauseAfterThis = _stepOnce = false;
        _paused = false;
    }

    /// <summary>
    /// Ignored unless paused. Unpausing with the step flag set lets exactly one leaf instruction
    /// run before ExecuteInstructionAsync pauses again.
    /// </summary>
    public void StepOnce()
    {
        if (!_paused) return;
        _stepOnce = true;
        _paused = false;
    }

    /// <summary>
    /// Polls every 30 ms. A cancelled token makes Task.Delay throw OperationCanceledException,
    /// which ends the run.
    /// </summary>
    private async Task WaitWhilePausedAsync(CancellationToken ct)
    {
        while (_paused)
            await Task.Delay(30, ct);
    }

    /// <summary>
    /// Releasing a SemaphoreSlim beyond its maximum of 1 would throw, so presses made while a
    /// release is still pending are dropped.
    /// </summary>
    public void ContinueStep()
    {
        if (_stepGate.CurrentCount == 0)
            _stepGate.Release();
    }

    /// <summary>
    /// Synchronous one-shot execution in which only digital writes and pin modes take effect, with
    /// no loops, conditions or delays. Variables and other per-run state are not cleared here.
    /// </summary>
    public SimulationResult ExecuteCode(List<CodeInstruction> instructions)
    {
        if (_arduino == null)
            return SimulationResult.Fail("No Arduino in circuit", null);

        IsRunning = true;
        try
        {
            foreach (var ins in instructions)
                if (ins.Type == InstructionType.DefineFunction && ins.FunctionName != null)
                    _functions[ins.FunctionName] = ins.Children;

            foreach (var ins in instructions)
                ExecuteInstruction(ins);

            // Propagate, update, propagate: components may change pin levels during Update, so the
            // second pass carries those changes along the wires before validation.
            PropagateAll();
            UpdateAll();
            PropagateAll();

            // Only Error severity fails the run; warnings do not.
            var errors = ValidateCircuit();
            if (errors.Any(e => e.Severity == ErrorSeverity.Error))
            {
                IsRunning = false;
                ErrorsDetected?.Invoke(this, errors);
                return SimulationResult.Fail("Circuit has errors", errors);
            }

            UpdateAll();
            NotifyStateChanged();
            return SimulationResult.Success();
        }
        catch (Exception ex)
        {
            IsRunning = false;
            return SimulationResult.Fail(ex.Message, null);
        }
    }

    /// <summary>
    /// Handles only DigitalWrite and PinMode; every other instruction type, including containers,
    /// does nothing here.
    /// </summary>
    private void ExecuteInstruction(CodeInstruction instruction)
    {
        if (_arduino == null) return;
        switch (instruction.Type)
        {
            case InstructionType.DigitalWrite:
                _arduino.DigitalWrite(instruction.PinName, instruction.State);
                break;
            case InstructionType.PinMode:
                _arduino.SetPinMode(instruction.PinName, instruction.PinMode);
                break;
            case InstructionType.DigitalRead:
            case InstructionType.Delay:
                break;
        }
    }

    /// <summary>
    /// Pure computation loops (see ComputeOnly) skip the delay while under 15 ms have passed since
    /// the last pause, so they run quickly yet still yield and redraw roughly every 15 ms. Loops
    /// that touch outputs always wait 10 ms per iteration so each change stays visible.
    /// </summary>
    private async Task LoopPauseAsync(CodeInstruction loop, CancellationToken ct)
    {
        if (ComputeOnly(loop.Children, 0) && _loopClock.ElapsedMilliseconds < 15)
            return;
        await Task.Delay(10, ct);
        await WaitWhilePausedAsync(ct);
        OnVisualStep?.Invoke();
        _loopClock.Restart();
    }

    /// <summary>
    /// True when every instruction only changes variables or arrays, recursing into branches, loop
    /// bodies and called functions. Nesting deeper than 8 counts as not pure, which also ends
    /// recursion through a function that calls itself. Each instruction's result is cached.
    /// </summary>
    private bool ComputeOnly(List<CodeInstruction> list, int depth)
    {
        if (depth > 8) return false;
        foreach (var ins in list)
        {
            if (_computeOnly.TryGetValue(ins, out bool cached))
            {
                if (cached) continue;
                return false;
            }

            bool pure;
            switch (ins.Type)
            {
                case InstructionType.SetVariable:
                case InstructionType.ChangeVariable:
                case InstructionType.ArrayCreate:
                case InstructionType.ArraySet:
                case InstructionType.ArrayGet:
                    pure = true;
                    break;
                case InstructionType.If:
                    pure = ComputeOnly(ins.Children, depth + 1)
                        && ins.ElseIfBranches.All(b => ComputeOnly(b.Children, depth + 1))
                        && ComputeOnly(ins.ElseChildren, depth + 1);
                    break;
                case InstructionType.While:
                case InstructionType.For:
                    pure = ComputeOnly(ins.Children, depth + 1);
                    break;
                case InstructionType.CallFunction:
                    pure = ins.FunctionName != null
                        && _functions.TryGetValue(ins.FunctionName, out var body)
                        && ComputeOnly(body, depth + 1);
                    break;
                default:
                    pure = false;
                    break;
            }

            _computeOnly[ins] = pure;
            if (!pure) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the canned distance in a deterministic trace. Otherwise it reads the sensor wired
    /// directly to the named echo pin, or 0 if the name is malformed or no sensor is found there;
    /// the trigger part is not used.
    /// </summary>
    private int ReadNamedUltrasonic(string pin)
    {
        if (_traceMode && _traceDeterministicInputs)
            return TraceInputActive("ULTRASONIC") ? TraceUltraActiveCm : TraceUltraIdleCm;
        if (!TryParseUsPin(pin, out _, out string echo)) return 0;
        var sensor = UltrasonicOnEcho(echo);
        return sensor == null ? 0 : sensor.DistanceCm;
    }

    /// <summary>
    /// Finds the ultrasonic sensor with any pin wired directly to the named board pin; the first
    /// wire and component that match win.
    /// </summary>
    private UltrasonicSensor? UltrasonicOnEcho(string? echoName)
    {
        var echo = echoName != null ? _arduino?.Pins.FirstOrDefault(p => p.Name == echoName) : null;
        if (echo == null) return null;
        foreach (var conn in _connections)
        {
            var other = conn.TargetPin == echo ? conn.SourcePin : conn.SourcePin == echo ? conn.TargetPin : null;
            if (other == null) continue;
            foreach (var comp in _components)
                if (comp is UltrasonicSensor sensor && sensor.Pins.Contains(other))
                    return sensor;
        }
        return null;
    }

    /// <summary>
    /// After an ultrasonic read block, follows that block's echo pin and gives 0 if no sensor is
    /// wired there. Before any read it uses the first sensor in the circuit, and only with no
    /// sensor at all does it fall back to the last stored distance.
    /// </summary>
    private int CurrentUltrasonicCm()
    {
        if (_lastUsEcho != null)
            return UltrasonicOnEcho(_lastUsEcho)?.DistanceCm ?? 0;
        foreach (var comp in _components)
            if (comp is UltrasonicSensor sensor)
                return sensor.DistanceCm;
        return _ultrasonicDistanceCm;
    }

    /// <summary>
    /// Main run path: resets per-run state, starts every digital and analog board pin Low,
    /// registers functions, then runs the top-level list in order; a Forever block ends only
    /// through cancellation. Cancellation counts as success, while other exceptions and circuit
    /// errors return failure.
    /// </summary>
    public async Task<SimulationResult> ExecuteCodeAsync(List<CodeInstruction> instructions, CancellationToken ct)
    {
        if (_arduino == null)
            return SimulationResult.Fail("No Arduino in circuit", null);

        IsRunning = true;
        try
        {
            _variables.Clear();
            _arrays.Clear();
            _arrayWarned = false;
            _computeOnly.Clear();
            _lastUsEcho = null;
            _functions.Clear();
            _pwmOverrides.Clear();
            _pwmRangeWarned.Clear();
            _matrixPins = null;
            _matrixWarned = false;

            if (_arduino != null)
            {
                // Only digital and analog pins are reset; power and ground keep their fixed
                // levels.
                foreach (var pin in _arduino.Pins)
                    if (pin.Type == PinType.Digital || pin.Type == PinType.Analog)
                        pin.State = PinState.Low;
            }
            PropagateAll();
            UpdateAll();
            // Driver outputs are pushed to the motors once here, so motors start from the reset
            // levels before the first block runs.
            PropagateDriverOutputs();

            // Registering definitions first lets a call appear above its definition at top level.
            foreach (var ins in instructions)
                if (ins.Type == InstructionType.DefineFunction && ins.FunctionName != null)
                    _functions[ins.FunctionName] = ins.Children;

            foreach (var ins in instructions)
            {
                ct.ThrowIfCancellationRequested();
                await ExecuteInstructionAsync(ins, ct);
            }

            PropagateAll();
            UpdateAll();
            PropagateAll();

            var errors = ValidateCircuit();
            if (errors.Any(e => e.Severity == ErrorSeverity.Error))
            {
                IsRunning = false;
                ErrorsDetected?.Invoke(this, errors);
                return SimulationResult.Fail("Circuit has errors", errors);
            }

            IsRunning = false;
            UpdateAll();
            NotifyStateChanged();
            return SimulationResult.Success();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a normal finish rather than a failure; IsRunning is
            // still cleared.
            IsRunning = false;
            return SimulationResult.Success();
        }
        catch (Exception ex)
        {
            IsRunning = false;
            return SimulationResult.Fail(ex.Message, null);
        }
    }

    /// <summary>
    /// Replays the program synchronously without real waiting and records one output snapshot per
    /// Delay block, up to TraceCap, so behaviour can be compared as text. inputsActive makes every
    /// canned input active or idle unless inputOverrides names that channel, and gamepadFocus picks
    /// the one controller key that reads 1.
    /// </summary>
    public List<string> Trace(List<CodeInstruction> instructions, bool inputsActive = false, bool deterministicInputs = true,
        bool includeMotorState = true, string? gamepadFocus = null, IReadOnlyDictionary<string, bool>? inputOverrides = null)
    {
        LastTraceInputChannels.Clear();
        var trace = new List<string>();
        if (_arduino == null) return trace;

        // The callbacks are detached so the replay neither redraws nor highlights blocks, and the
        // finally block restores them even if the replay throws.
        var savedVisualStep = OnVisualStep;
        var savedBlockStep = OnBlockStep;
        OnVisualStep = null;
        OnBlockStep = null;
        _trace = trace;
        _traceMode = true;
        _traceInputsActive = inputsActive;
        _traceDeterministicInputs = deterministicInputs;
        _traceIncludeMotorState = includeMotorState;
        _traceGamepadFocus = gamepadFocus;
        _traceInputOverrides = inputOverrides;
        LastTraceTimings.Clear();
        try
        {
            _variables.Clear();
            _arrays.Clear();
            _arrayWarned = false;
            _computeOnly.Clear();
            _lastUsEcho = null;
            _functions.Clear();
            _pwmOverrides.Clear();
            // Both the Pin objects and the board's PinStates map are reset, because snapshots are
            // read from PinStates.
            foreach (var pin in _arduino.Pins)
                if (pin.Type == PinType.Digital || pin.Type == PinType.Analog)
                    pin.State = PinState.Low;
            foreach (var key in _arduino.PinStates.Keys.ToList())
                _arduino.PinStates[key] = PinState.Low;
            PropagateAll();
            UpdateAll();

            foreach (var ins in instructions)
                if (ins.Type == InstructionType.DefineFunction && ins.FunctionName != null)
                    _functions[ins.FunctionName] = ins.Children;

            foreach (var ins in instructions)
            {
                if (trace.Count >= TraceCap) break;
                // Each top-level instruction runs to completion synchronously. Any exception ends
                // the replay early, and the snapshots recorded so far are still returned.
                ExecuteInstructionAsync(ins, CancellationToken.None).GetAwaiter().GetResult();
            }

            // A program with no Delay still yields one snapshot of its final outputs.
            if (trace.Count == 0)
                CaptureSnapshot();
        }
        catch
        {
        }
        finally
        {
            // Every trace flag is cleared and board pins are driven Low again, so the replay
            // leaves no PWM duty or pin level behind for the next run.
            _traceMode = false;
            _traceInputsActive = false;
            _traceDeterministicInputs = false;
            _traceIncludeMotorState = false;
            _traceGamepadFocus = null;
            _traceInputOverrides = null;
            _trace = null;
            if (_arduino != null)
            {
                foreach (var pin in _arduino.Pins)
                    if (pin.Type == PinType.Digital || pin.Type == PinType.Analog)
                        pin.State = PinState.Low;
            }
            _pwmOverrides.Clear();
            PropagateAll();
            UpdateAll();
            OnVisualStep = savedVisualStep;
            OnBlockStep = savedBlockStep;
        }
        return trace;
    }

    /// <summary>
    /// Each PWM pin with nonzero duty appears as "pin=%percent", each other High pin as "pin=1",
    /// with F or B inserted when the pin feeds an L298 enable input, plus motor and driver
    /// direction counts. Entries are sorted ordinally so the same outputs always give the same
    /// string. Example: D9 at duty 128/255 on a forward channel and D13 High give "D13=1,D9=F%50".
    /// </summary>
    private void CaptureSnapshot()
    {
        if (_arduino == null || _trace == null) return;

        var parts = new List<string>();
        foreach (var (pin, state) in _arduino.PinStates)
        {
            // A zero duty falls through to the High check, and since a zero duty leaves the pin
            // Low that pin is omitted.
            if (_pwmOverrides.TryGetValue(pin, out float duty) && duty > 0f)
            {
                char dir = _traceIncludeMotorState ? ChannelDirection(pin) : '\0';
                int percent = (int)Math.Round(duty * 100f);
                parts.Add(dir != '\0' ? $"{pin}={dir}%{percent}" : $"{pin}=%{percent}");
            }
            else if (state == PinState.High)
            {
                char dir = _traceIncludeMotorState ? ChannelDirection(pin) : '\0';
                parts.Add(dir != '\0' ? $"{pin}={dir}1" : pin + "=1");
            }
        }

        if (_traceIncludeMotorState)
        {
            // Counts directly simulated DC motors by spin state; stopped motors are not counted,
            // and the entry is left out when none are spinning.
            int forward = 0, backward = 0;
            foreach (var comp in _components)
            {
                if (comp is not DcMotor motor) continue;
                if (motor.SpinState == DcMotorState.Forward) forward++;
                else if (motor.SpinState == DcMotorState.Backward) backward++;
            }
            if (forward + backward > 0)
                parts.Add($"MOTORS=*F{forward}B{backward}");

            // Each driver adds up to two channels, A and B, to the same pair of counts.
            int driverForward = 0, driverBackward = 0;
            foreach (var comp in _components)
            {
                if (comp is not L298Driver driver) continue;
                if (driver.MotorAState == DcMotorState.Forward) driverForward++;
                else if (driver.MotorAState == DcMotorState.Backward) driverBackward++;
                if (driver.MotorBState == DcMotorState.Forward) driverForward++;
                else if (driver.MotorBState == DcMotorState.Backward) driverBackward++;
            }
            if (driverForward + driverBackward > 0)
                parts.Add($"DRIVER=*F{driverForward}B{driverBackward}");
        }

        parts.Sort(StringComparer.Ordinal);
        _trace.Add(string.Join(",", parts));
    }

    /// <summary>
    /// Returns F or B for the driver channel whose ENA or ENB is wired directly to this board pin,
    /// using the first matching wire. Returns '\0' when the pin feeds no enable input or that
    /// channel is stopped.
    /// </summary>
    private char ChannelDirection(string arduinoPinName)
    {
        var pin = _arduino?.Pins.FirstOrDefault(p => p.Name == arduinoPinName);
        if (pin == null) return '\0';

        foreach (var conn in _connections)
        {
            var other = conn.SourcePin == pin ? conn.TargetPin : conn.TargetPin == pin ? conn.SourcePin : null;
            if (other == null) continue;
            foreach (var comp in _components)
            {
                if (comp is not L298Driver driver) continue;
                if (other == driver.ENA) return Dir(driver.MotorAState);
                if (other == driver.ENB) return Dir(driver.MotorBState);
            }
        }
        return '\0';

        static char Dir(DcMotorState s) => s switch
        {
            DcMotorState.Backward => 'B',
            DcMotorState.Forward => 'F',
            _ => '\0'
        };
    }

    /// <summary>
    /// When the block is set to use a variable, that variable replaces the literal even if it was
    /// never set, in which case the value is 0.
    /// </summary>
    private int ResolveValue(CodeInstruction i, int literal)
    {
        if (!i.UseVariableForValue || i.ValueVariableName == null) return literal;
        _variables.TryGetValue(i.ValueVariableName, out int v);
        return v;
    }

    /// <summary>
    /// Executes one instruction and, recursively, any nested body. Before running it highlights the
    /// block and waits while paused; afterwards it handles a pending single-step pause and the
    /// step-mode gate. Containers are left out of stepping so each step or gate stop lands on a
    /// leaf instruction.
    /// </summary>
    private async Task ExecuteInstructionAsync(CodeInstruction instruction, CancellationToken ct)
    {
        if (_arduino == null) return;

        bool isContainer = instruction.Type is InstructionType.If or InstructionType.Forever
            or InstructionType.While or InstructionType.For or InstructionType.CallFunction;

        OnBlockStep?.Invoke(instruction.SourceBlockId);
        if (!_traceMode)
        {
            await WaitWhilePausedAsync(ct);
            if (_stepOnce && !isContainer)
            {
                _stepOnce = false;
                _pauseAfterThis = true;
            }
        }

        switch (instruction.Type)
        {
            case InstructionType.DigitalWrite:
                // Dropping any PWM entry makes the pin a plain on-or-off output; without this the
                // refresh would keep reapplying the old duty.
                _pwmOverrides.Remove(instruction.PinName ?? "");
                _arduino.DigitalWrite(instruction.PinName, instruction.State);
                PropagateAndRefresh();
                break;

            case InstructionType.AnalogWrite:
            {
                int requested = ResolveValue(instruction, instruction.PwmValue);
                // Out-of-range values wrap like an 8-bit byte instead of clamping: 300 becomes 300
                // & 255 = 44 and −1 becomes 255. The warning fires once per pin per run and never
                // during a trace.
                int pwm = requested & 255;
                if ((requested < 0 || requested > 255) && !_traceMode && _pwmRangeWarned.Add(instruction.PinName))
                    PwmOutOfRange?.Invoke(instruction.PinName, requested, pwm);
                float duty = Math.Clamp(pwm / 255f, 0f, 1f);
                // The pin is High for any nonzero duty, so PinDuty and trace snapshots see it as
                // on.
                _arduino.DigitalWrite(instruction.PinName, pwm > 0 ? PinState.High : PinState.Low);
                _pwmOverrides[instruction.PinName] = duty;
                PropagateAndRefresh();
                break;
            }

            case InstructionType.MapValue:
            {
                // Reads the source (a pin, variable or virtual input), scales it with MapRange,
                // wraps it to a byte and stores the result as the target pin's duty. Example: 512
                // mapped from 0–1023 to 0–255 gives 512·255/1023 = 127 in integer arithmetic, so
                // duty 127/255 ≈ 0.498.
                if (instruction.MapSourcePin == null || instruction.MapTargetPin == null) break;
                float level = (MapRange(GetAnalogValue(instruction.MapSourcePin), instruction.MapFromLow, instruction.MapFromHigh,
                    instruction.MapToLow, instruction.MapToHigh) & 255) / 255f;
                var target = _arduino.Pins.FirstOrDefault(p => p.Name == instruction.MapTargetPin);
                if (target != null)
                {
                    // Forces the target to output mode so propagation drives the wire from it.
                    target.Mode = PinMode.Output;
                    target.State = level > 0f ? PinState.High : PinState.Low;
                }
                _pwmOverrides[instruction.MapTargetPin] = level;
                PropagateAndRefresh();
                break;
            }

            case InstructionType.PinMode:
                _arduino.SetPinMode(instruction.PinName, instruction.PinMode);
                break;

            case InstructionType.Delay:
            {
                // During a trace a delay only records its length and a snapshot, so a trace holds
                // one snapshot per delay reached.
                if (_traceMode)
                {
                    LastTraceTimings.Add(Math.Max(0, ResolveValue(instruction, instruction.DelayMs)));
                    CaptureSnapshot();
                    break;
                }
                // Waits in slices of at most 30 ms and redraws after each, stopping the stopwatch
                // while paused so paused time does not count. Example: a 100 ms delay runs as
                // slices of 30, 30, 30 and about 10 ms.
                int delayMs = Math.Max(0, ResolveValue(instruction, instruction.DelayMs));
                var elapsed = Stopwatch.StartNew();
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    if (_paused)
                    {
                        elapsed.Stop();
                        await WaitWhilePausedAsync(ct);
                        elapsed.Start();
                    }
                    long remaining = delayMs - elapsed.ElapsedMilliseconds;
                    if (remaining <= 0) break;
                    await Task.Delay((int)Math.Min(remaining, 30), ct);
                    OnVisualStep?.Invoke();
                }
                break;
            }

            // During a trace the body repeats until the cap is reached or a pass records no new
            // snapshot, which keeps a body without delays from looping endlessly. Outside a trace
            // it repeats until cancellation, with a 10 ms wait, a pause check and a redraw between
            // passes.
            case InstructionType.Forever:
                if (_traceMode)
                {
                    while (_trace!.Count < TraceCap)
                    {
                        int before = _trace.Count;
                        await ExecuteChildrenAsync(instruction.Children, ct);
                        if (_trace.Count == before) break;
                    }
                }
                else
                {
                    while (!ct.IsCancellationRequested)
                    {
                        await ExecuteChildrenAsync(instruction.Children, ct);
                        await Task.Delay(10, ct);
                        await WaitWhilePausedAsync(ct);
                        OnVisualStep?.Invoke();
                    }
                }
                break;

            case InstructionType.If:
            {
                // The condition's pins are made inputs and the circuit is settled before reading,
                // so the test sees the level currently on the wire. Each else-if does the same
                // before its own test; the first true branch runs and the rest are skipped.
                PrepareConditionPin(instruction);
                PropagateAll();
                UpdateAll();
                PropagateAll();
                if (EvaluateCondition(instruction))
                {
                    await ExecuteChildrenAsync(instruction.Children, ct);
                    break;
                }
                bool handled = false;
                foreach (var branch in instruction.ElseIfBranches)
                {
                    PrepareConditionPin(branch);
                    PropagateAll();
                    UpdateAll();
                    PropagateAll();
                    if (!EvaluateCondition(branch)) continue;
                    await ExecuteChildrenAsync(branch.Children, ct);
                    handled = true;
                    break;
                }
                if (!handled && instruction.ElseChildren.Count > 0)
                    await ExecuteChildrenAsync(instruction.ElseChildren, ct);
                break;
            }

            case InstructionType.While:
            {
                string? condPin = instruction.ConditionPin;
                // Conditions on variables or virtual inputs can change between iterations without
                // the loop touching any pin, so they get no iteration cap outside a trace;
                // conditions on board pins stop after MaxLoopIterations passes.
                bool unbounded = condPin == "SERIAL" || condPin == "ULTRASONIC" || IsUsPin(condPin)
                    || IsGamepadPin(condPin) || IsLinePin(condPin)
                    || (condPin?.StartsWith("VAR:", StringComparison.Ordinal) ?? false);
                for (int iteration = 0; unbounded || iteration < MaxLoopIterations; iteration++)
                {
                    ct.ThrowIfCancellationRequested();
                    // A trace always stops at MaxLoopIterations or at the snapshot cap, and also
                    // when an iteration records nothing new.
                    if (_traceMode && (_trace!.Count >= TraceCap || iteration >= MaxLoopIterations)) break;
                    PrepareConditionPin(instruction);
                    PropagateAll();
                    UpdateAll();
                    PropagateAll();
                    if (!EvaluateCondition(instruction)) break;
                    int before = _traceMode ? _trace!.Count : 0;
                    await ExecuteChildrenAsync(instruction.Children, ct);
                    if (_traceMode)
                    {
                        if (_trace!.Count == before) break;
                    }
                    else
                    {
                        await LoopPauseAsync(instruction, ct);
                    }
                }
                break;
            }

            case InstructionType.For:
            {
                // Counts above 100 are cut to 100, and zero or negative counts run the body not at
                // all.
                int count = Math.Min(ResolveValue(instruction, instruction.RepeatCount), MaxLoopIterations);
                for (int i = 0; i < count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    if (_traceMode && _trace!.Count >= TraceCap) break;
                    await ExecuteChildrenAsync(instruction.Children, ct);
                    if (!_traceMode)
                        await LoopPauseAsync(instruction, ct);
                }
                break;
            }

            case InstructionType.MotorControl:
            {
                if (instruction.MotorIn1Pin == null || instruction.MotorIn2Pin == null || instruction.MotorEnaPin == null) break;
                // Any direction other than Forward or Backward drives both inputs Low.
                var (in1, in2) = instruction.MotorDirection switch
                {
                    "Forward" => (PinState.High, PinState.Low),
                    "Backward" => (PinState.Low, PinState.High),
                    _ => (PinState.Low, PinState.Low)
                };
                _arduino.DigitalWrite(instruction.MotorIn1Pin, in1);
                _arduino.DigitalWrite(instruction.MotorIn2Pin, in2);
                // Speed is clamped rather than wrapped: 300 runs at 255 and −5 at 0. Speed 200
                // gives duty 200/255 ≈ 0.784 on the enable pin, which the refresh shows as 78% on
                // the driver channel.
                int speed = Math.Clamp(ResolveValue(instruction, instruction.MotorSpeed), 0, 255);
                float duty = Math.Clamp(speed / 255f, 0f, 1f);
                _arduino.DigitalWrite(instruction.MotorEnaPin, speed > 0 ? PinState.High : PinState.Low);
                _pwmOverrides[instruction.MotorEnaPin] = duty;
                PropagateAndRefresh();
                break;
            }

            case InstructionType.ServoWrite:
            {
                if (instruction.ServoPin == null) break;
                // The angle, clamped to 0–180, becomes duty = angle/180, which the refresh turns
                // back into the servo angle: 90° gives duty 0.5. An angle of 0 leaves the pin Low
                // and the servo marked inactive.
                float duty = Math.Clamp(Math.Clamp(ResolveValue(instruction, instruction.ServoAngle), 0, 180) / 180f, 0f, 1f);
                _arduino.DigitalWrite(instruction.ServoPin, duty > 0f ? PinState.High : PinState.Low);
                _pwmOverrides[instruction.ServoPin] = duty;
                PropagateAndRefresh();
                break;
            }

            // Each colour is clamped to a duty between 0 and 1 instead of being wrapped; a channel
            // set to 0 drives its pin Low but keeps a 0 entry, so its brightness is set to 0 on
            // refresh.
            case InstructionType.RgbWrite:
                SetPwm(instruction.RgbRedPin, instruction.RgbRedValue);
                SetPwm(instruction.RgbGreenPin, instruction.RgbGreenValue);
                SetPwm(instruction.RgbBluePin, instruction.RgbBlueValue);
                PropagateAndRefresh();
                break;

            // A read block only echoes the dequeued line to the serial output with an RX prefix;
            // the text is not stored anywhere, and an empty queue does nothing. Bluetooth reads
            // take from the same queue.
            case InstructionType.SerialRead:
                if (_serialInputQueue.TryDequeue(out string? received))
                    SerialDataSent?.Invoke("RX: " + received + "\n");
                break;

            case InstructionType.SerialPrint:
            {
                // Printing a pin prints its reading through ReadValue, so D pins print 0 or 1 and
                // other sources print their analog or virtual value.
                string text = instruction.SerialPrintPin && instruction.SerialPin != null
                    ? ReadValue(instruction.SerialPin).ToString()
                    : instruction.SerialMessage ?? "";
                if (instruction.SerialNewline) text += "\n";
                SerialDataSent?.Invoke(text);
                break;
            }

            case InstructionType.WebShow:
            {
                string? source = instruction.SerialPin;
                // The message text is the label, sent with the source's current reading, or 0 when
                // no source is set.
                WebValueShown?.Invoke(instruction.SerialMessage ?? "", source != null ? ReadValue(source) : 0);
                break;
            }

            case InstructionType.BluetoothRead:
                if (_serialInputQueue.TryDequeue(out string? btReceived))
                    SerialDataSent?.Invoke("[BT] RX: " + btReceived + "\n");
                break;

            case InstructionType.BluetoothPrint:
            {
                string text = instruction.SerialPrintPin && instruction.SerialPin != null
                    ? ReadValue(instruction.SerialPin).ToString()
                    : instruction.SerialMessage ?? "";
                if (instruction.SerialNewline) text += "\n";
                SerialDataSent?.Invoke("[BT] " + text);
                break;
            }

            case InstructionType.UltrasonicRead:
            {
                string? trigName = instruction.UltrasonicTrigPin;
                string? echoName = instruction.UltrasonicEchoPin;
                if (trigName == null || echoName == null) break;
                // A deterministic trace sets the distance directly and skips the trigger pulse.
                if (_traceMode && _traceDeterministicInputs)
                {
                    _ultrasonicDistanceCm = TraceInputActive("ULTRASONIC") ? TraceUltraActiveCm : TraceUltraIdleCm;
                    break;
                }
                // A short High pulse on the trigger pin is propagated so a wired sensor can react
                // before the distance is read from the sensor on the echo pin; with no sensor
                // there the distance is 0.
                var trig = _arduino.Pins.FirstOrDefault(p => p.Name == trigName);
                if (trig != null)
                {
                    trig.Mode = PinMode.Output;
                    trig.State = PinState.High;
                    PropagateAndRefresh();
                    await Task.Delay(1, ct);
                    trig.State = PinState.Low;
                }
                var sensor = UltrasonicOnEcho(echoName);
                int distance = sensor?.DistanceCm ?? 0;
                if (distance > 0 && sensor != null)
                    sensor.DistanceCm = distance;
                // Remembering the echo pin makes later bare ULTRASONIC reads follow this sensor.
                _lastUsEcho = echoName;
                _ultrasonicDistanceCm = distance;
                PropagateAndRefresh();
                break;
            }

            case InstructionType.SetVariable:
            {
                if (instruction.VariableName == null) break;
                // The optional operator applies to the value just obtained, with the operand
                // resolved by ArrayIndex: "VAR:n" uses variable n and a literal is parsed, so 7
                // with "*" and "3" stores 21. On 16-bit boards the result wraps as in Arith.
                int value = instruction.VariableFromPin && instruction.VariableSourcePin != null
                    ? ReadValue(instruction.VariableSourcePin)
                    : instruction.VariableValue;
                if (!string.IsNullOrEmpty(instruction.VariableOp))
                    value = Arith(value, instruction.VariableOp, ArrayIndex(instruction.VariableOperand));
                _variables[instruction.VariableName] = value;
                break;
            }

            case InstructionType.AnalogRead:
            {
                if (instruction.PinName == null || instruction.VariableName == null) break;
                // Stores the reading in the named variable and reports it so the reading can be
                // shown.
                int value = GetAnalogValue(instruction.PinName);
                _variables[instruction.VariableName] = value;
                AnalogPinRead?.Invoke(instruction.PinName, value);
                break;
            }

            case InstructionType.ChangeVariable:
            {
                if (instruction.VariableName == null) break;
                // An unset variable starts at 0, so a first change of +5 stores 5.
                _variables.TryGetValue(instruction.VariableName, out int current);
                _variables[instruction.VariableName] = current + instruction.VariableValue;
                break;
            }

            case InstructionType.ArrayCreate:
            {
                if (instruction.ArrayName == null) break;
                // Dimensions are clamped to 1..16 and every cell starts at VariableValue; creating
                // the same name again replaces the array and all its contents.
                int rows = Math.Clamp(instruction.ArrayRows, 1, 16);
                int cols = Math.Clamp(instruction.ArrayCols, 1, 16);
                var cells = new int[rows * cols];
                Array.Fill(cells, instruction.VariableValue);
                _arrays[instruction.ArrayName] = (rows, cols, cells);
                break;
            }

            case InstructionType.ArraySet:
            {
                int index = ArrayCell(instruction, out var cells);
                if (index < 0 || cells == null) break;
                // The stored value is a pin reading or the literal. ArrayCell has already warned
                // when the index was bad, and such a write is skipped.
                cells[index] = instruction.VariableFromPin && instruction.VariableSourcePin != null
                    ? ReadValue(instruction.VariableSourcePin)
                    : instruction.VariableValue;
                break;
            }

            case InstructionType.ArrayGet:
            {
                if (instruction.VariableName == null) break;
                int index = ArrayCell(instruction, out var cells);
                if (index < 0 || cells == null) break;
                // A failed lookup leaves the target variable unchanged.
                _variables[instruction.VariableName] = cells[index];
                break;
            }

            // Definitions are also registered when reached during execution, so one nested inside
            // another block becomes callable from that point on.
            case InstructionType.DefineFunction:
                if (instruction.FunctionName != null)
                    _functions[instruction.FunctionName] = instruction.Children;
                break;

            case InstructionType.CallFunction:
                // Calling a name with no registered body does nothing.
                if (instruction.FunctionName != null && _functions.TryGetValue(instruction.FunctionName, out var body))
                    await ExecuteChildrenAsync(body, ct);
                break;

            case InstructionType.LcdPrint:
            {
                // Only the first LCD in the component list responds to LCD blocks.
                var lcd = _components.OfType<LcdDisplay>().FirstOrDefault();
                if (lcd == null) break;
                string text;
                if (instruction.LcdPrintVar && instruction.LcdVarName != null)
                {
                    _variables.TryGetValue(instruction.LcdVarName, out int v);
                    text = v.ToString();
                }
                else
                {
                    text = instruction.LcdText;
                }
                lcd.Print(instruction.LcdRow, instruction.LcdCol, text);
                OnVisualStep?.Invoke();
                break;
            }

            case InstructionType.LcdClear:
                _components.OfType<LcdDisplay>().FirstOrDefault()?.Clear();
                OnVisualStep?.Invoke();
                break;

            case InstructionType.LcdBacklight:
            {
                var lcd = _components.OfType<LcdDisplay>().FirstOrDefault();
                if (lcd == null) break;
                lcd.BacklightOn = instruction.LcdBacklightOn;
                OnVisualStep?.Invoke();
                break;
            }

            case InstructionType.LcdSetFont:
            {
                var lcd = _components.OfType<LcdDisplay>().FirstOrDefault();
                if (lcd == null) break;
                // Font size is clamped to 6..48.
                lcd.FontSize = Math.Clamp(instruction.LcdFontSize, 6f, 48f);
                lcd.FontColor = instruction.LcdFontColor;
                OnVisualStep?.Invoke();
                break;
            }

            case InstructionType.MatrixInit:
            {
                // Expects exactly three comma-separated pin names for DIN, CS and CLK; any other
                // count clears the setting, so no matrix is driven until a valid block runs.
                string[] parts = (instruction.SerialMessage ?? "").Split(',');
                _matrixPins = parts.Length == 3 ? (parts[0], parts[1], parts[2]) : null;
                break;
            }

            case InstructionType.MatrixDraw:
                foreach (var matrix in DrivenMatrices())
                    matrix.SetRows(LedMatrix.ParseRows(instruction.SerialMessage));
                OnVisualStep?.Invoke();
                break;

            case InstructionType.MatrixDot:
                foreach (var matrix in DrivenMatrices())
                    matrix.SetDot(instruction.LcdRow, instruction.LcdCol, instruction.State == PinState.High);
                OnVisualStep?.Invoke();
                break;

            case InstructionType.MatrixClear:
                foreach (var matrix in DrivenMatrices())
                    matrix.Clear();
                OnVisualStep?.Invoke();
                break;

            case InstructionType.MatrixBrightness:
                // Brightness is clamped to 0..15.
                foreach (var matrix in DrivenMatrices())
                    matrix.Brightness = Math.Clamp(instruction.PwmValue, 0, 15);
                OnVisualStep?.Invoke();
                break;

            case InstructionType.MatrixText:
            {
                string text = instruction.SerialMessage ?? "";
                var matrices = DrivenMatrices();
                // Text of zero or one characters is shown once without scrolling. Longer text
                // scrolls one offset per frame from −8 to Length·6, so "HI" takes 21 frames, each
                // waiting at least 10 ms outside a trace and not at all during one.
                if (text.Length <= 1)
                {
                    foreach (var matrix in matrices)
                        matrix.ShowTextWindow(text, -1);
                    OnVisualStep?.Invoke();
                    break;
                }
                int stepMs = Math.Max(10, instruction.DelayMs);
                for (int offset = -8; offset <= text.Length * 6; offset++)
                {
                    foreach (var matrix in matrices)
                        matrix.ShowTextWindow(text, offset);
                    OnVisualStep?.Invoke();
                    if (!_traceMode)
                        await Task.Delay(stepMs, ct);
                }
                break;
            }

            case InstructionType.LcdSetCursor:
            {
                var lcd = _components.OfType<LcdDisplay>().FirstOrDefault();
                if (lcd != null)
                {
                    // The cursor is clamped to rows 0..3 and columns 0..19.
                    lcd.CursorRow = Math.Clamp(instruction.LcdRow, 0, 3);
                    lcd.CursorCol = Math.Clamp(instruction.LcdCol, 0, 19);
                    OnVisualStep?.Invoke();
                }
                break;
            }
        }

        // A pending single step ends here: the run pauses and the display is redrawn before the
        // next instruction can start.
        if (_pauseAfterThis)
        {
            _pauseAfterThis = false;
            _paused = true;
            OnVisualStep?.Invoke();
        }

        // Task.Yield makes the rest of this method continue asynchronously, so the caller is not
        // blocked synchronously; the instruction then waits until ContinueStep releases the gate
        // or the token is cancelled.
        if (StepMode && !isContainer && !_traceMode)
        {
            OnVisualStep?.Invoke();
            await Task.Yield();
            await _stepGate.WaitAsync(ct);
        }

        // Values above 255 give full duty, and zero or negative values give duty 0 with the pin
        // driven Low.
        void SetPwm(string? pin, int value)
        {
            if (pin == null) return;
            float duty = Math.Clamp(value / 255f, 0f, 1f);
            _arduino!.DigitalWrite(pin, value > 0 ? PinState.High : PinState.Low);
            _pwmOverrides[pin] = duty;
        }
    }

    /// <summary>
    /// After the whole body finishes the circuit is settled once more, so the body's final state
    /// shows even if its last instruction did not refresh.
    /// </summary>
    private async Task ExecuteChildrenAsync(List<CodeInstruction> children, CancellationToken ct)
    {
        foreach (var child in children)
        {
            ct.ThrowIfCancellationRequested();
            await ExecuteInstructionAsync(child, ct);
        }
        PropagateAndRefresh();
    }

    /// <summary>
    /// Two propagate–update rounds settle changes that components make during Update, such as
    /// driver outputs, before motors are updated. PWM is reapplied last, so duty-based brightness,
    /// angle and speed are the final values before the redraw.
    /// </summary>
    private void PropagateAndRefresh()
    {
        PropagateAll();
        UpdateAll();
        PropagateAll();
        UpdateAll();
        PropagateDriverOutputs();
        ReapplyAllPwmBrightness();
        OnVisualStep?.Invoke();
    }

    /// <summary>
    /// Copies each L298 output level onto every pin wired directly to it, then updates every DC
    /// motor so it reacts to its new terminal levels.
    /// </summary>
    private void PropagateDriverOutputs()
    {
        foreach (var driver in _components.OfType<L298Driver>())
        {
            foreach (var output in new[] { driver.OUT1, driver.OUT2, driver.OUT3, driver.OUT4 })
            {
                foreach (var conn in _connections)
                {
                    Pin? other = null;
                    if (conn.SourcePin == output) other = conn.TargetPin;
                    else if (conn.TargetPin == output) other = conn.SourcePin;
                    if (other != null) other.State = output.State;
                }
            }
        }
        foreach (var motor in _components.OfType<DcMotor>())
            motor.Update();
    }

    /// <summary>
    /// Makes the condition's board pins inputs so propagation reads them from the wire instead of
    /// driving it. Only digital pins change, pins already set to INPUT_PULLUP keep that mode, and
    /// virtual names are skipped. Extra terms are handled only when a second condition is in use,
    /// as in EvaluateCondition.
    /// </summary>
    private void PrepareConditionPin(CodeInstruction instruction)
    {
        if (_arduino == null) return;
        if (!IsVirtual(instruction.ConditionPin))
            MakeInput(instruction.ConditionPin);
        if (instruction.LogicOp != LogicOperator.None && !IsVirtual(instruction.Condition2Pin))
            MakeInput(instruction.Condition2Pin);
        if (instruction.LogicOp != LogicOperator.None && instruction.Condition2Pin != null)
        {
            foreach (var term in instruction.ExtraConditions)
                if (term.LogicOp != LogicOperator.None && !IsVirtual(term.Pin))
                    MakeInput(term.Pin);
        }

        static bool IsVirtual(string? p) =>
            p == "SERIAL" || p == "ULTRASONIC" || IsUsPin(p) || IsGamepadPin(p) || IsLinePin(p)
            || (p?.StartsWith("VAR:", StringComparison.Ordinal) ?? false);

        void MakeInput(string? name)
        {
            if (name == null) return;
            var pin = _arduino!.Pins.FirstOrDefault(p => p.Name == name);
            if (pin != null && pin.Type == PinType.Digital && pin.Mode != PinMode.InputPullup)
                pin.Mode = PinMode.Input;
        }
    }

    /// <summary>
    /// Combines terms strictly left to right with no precedence, so A or B and C means (A or B) and
    /// C. The non-short-circuit &amp; and | evaluate every term, so every trace input read is
    /// recorded. A null first pin gives false, and terms with no operator or pin are skipped.
    /// </summary>
    private bool EvaluateCondition(CodeInstruction instruction)
    {
        if (instruction.ConditionPin == null) return false;

        bool allVirtual = IsVirtual(instruction.ConditionPin)
            && (instruction.LogicOp == LogicOperator.None || instruction.Condition2Pin == null
                || (IsVirtual(instruction.Condition2Pin) && ExtrasVirtual(instruction)));
        // A condition built only from virtual inputs can be evaluated without a board; any board
        // pin requires one.
        if (!allVirtual && _arduino == null) return false;

        bool first = EvaluateSingle(instruction.ConditionPin, instruction.ConditionOp, instruction.ConditionState,
            Threshold(instruction.ConditionValue, instruction.ConditionValueVar));
        if (instruction.LogicOp == LogicOperator.None || instruction.Condition2Pin == null)
            return first;

        bool second = EvaluateSingle(instruction.Condition2Pin, instruction.Condition2Op, instruction.Condition2State,
            Threshold(instruction.Condition2Value, instruction.Condition2ValueVar));
        bool result = instruction.LogicOp == LogicOperator.And ? first & second : first | second;

        foreach (var term in instruction.ExtraConditions)
        {
            if (term.LogicOp == LogicOperator.None || term.Pin == null) continue;
            bool value = EvaluateSingle(term.Pin, term.Op, term.State, Threshold(term.Value, term.ValueVar));
            result = term.LogicOp == LogicOperator.And ? result & value : result | value;
        }
        return result;

        static bool IsVirtual(string? pin) =>
            pin == "SERIAL" || pin == "ULTRASONIC" || IsUsPin(pin) || IsGamepadPin(pin) || IsLinePin(pin)
            || (pin?.StartsWith("VAR:", StringComparison.Ordinal) ?? false);

        static bool ExtrasVirtual(CodeInstruction ins)
        {
            foreach (var term in ins.ExtraConditions)
                if (term.LogicOp != LogicOperator.None && term.Pin != null && !IsVirtual(term.Pin))
                    return false;
            return true;
        }
    }

    /// <summary>
    /// A non-empty variable name replaces the literal, and an unset variable compares as 0.
    /// </summary>
    private int Threshold(int literal, string? valueVar)
    {
        if (string.IsNullOrEmpty(valueVar)) return literal;
        _variables.TryGetValue(valueVar, out int v);
        return v;
    }

    /// <summary>
    /// An unrecognised operator always compares as false.
    /// </summary>
    private static bool Compare(int value, ConditionOperator op, int threshold) => op switch
    {
        ConditionOperator.Equal => value == threshold,
        ConditionOperator.NotEqual => value != threshold,
        ConditionOperator.Greater => value > threshold,
        ConditionOperator.Less => value < threshold,
        ConditionOperator.GreaterOrEqual => value >= threshold,
        ConditionOperator.LessOrEqual => value <= threshold,
        _ => false
    };

    /// <summary>
    /// Sources are tried in a fixed order: variable, SERIAL, named ultrasonic, bare ULTRASONIC,
    /// line sensor, controller, then board pin. An unknown board pin name gives false.
    /// </summary>
    private bool EvaluateSingle(string pinName, ConditionOperator op, PinState digitalState, int analogThreshold)
    {
        if (pinName.StartsWith("VAR:", StringComparison.Ordinal))
        {
            _variables.TryGetValue(pinName.Substring(4), out int v);
            return Compare(v, op, analogThreshold);
        }

        if (pinName == "SERIAL")
            return Compare(_serialLastValue, op, analogThreshold);

        if (IsUsPin(pinName))
            return Compare(ReadNamedUltrasonic(pinName), op, analogThreshold);

        if (pinName == "ULTRASONIC")
        {
            // This condition uses the canned distances only when overrides are supplied; otherwise
            // even a trace reads the current sensor.
            if (_traceMode && _traceDeterministicInputs && _traceInputOverrides != null)
                _ultrasonicDistanceCm = TraceInputActive("ULTRASONIC") ? TraceUltraActiveCm : TraceUltraIdleCm;
            else
                _ultrasonicDistanceCm = CurrentUltrasonicCm();
            return Compare(_ultrasonicDistanceCm, op, analogThreshold);
        }

        if (IsLinePin(pinName))
            return Compare(ReadLinePin(pinName), op, analogThreshold);

        if (IsGamepadPin(pinName))
        {
            // During a trace only the focus key reads 1, so the controller state from live input
            // has no effect there.
            int value = _traceMode ? (pinName == _traceGamepadFocus ? 1 : 0) : _gamepadState.GetValueOrDefault(pinName);
            return Compare(value, op, analogThreshold);
        }

        var pin = _arduino?.Pins.FirstOrDefault(p => p.Name == pinName);
        if (pin == null) return false;

        // Analog pins and any ordered comparison (>, <, >=, <=) use the numeric reading, even on a
        // digital pin; with no sensor wired such a pin reads 1023 (4095 on ESP32) when High and 0
        // otherwise.
        if (pin.Type == PinType.Analog || op is ConditionOperator.Greater or ConditionOperator.Less
                or ConditionOperator.GreaterOrEqual or ConditionOperator.LessOrEqual)
            return Compare(GetAnalogValue(pinName), op, analogThreshold);

        var state = pin.State;
        // In a deterministic trace an active input reads Low on an INPUT_PULLUP pin and High on a
        // plain input, and an idle input reads the opposite level.
        if (_traceMode && _traceDeterministicInputs && pin.Mode is PinMode.Input or PinMode.InputPullup)
        {
            bool pullup = pin.Mode == PinMode.InputPullup;
            state = TraceInputActive(pinName) != pullup ? PinState.High : PinState.Low;
        }

        // Only NotEqual inverts the match; every other operator reaching this point compares for
        // equality.
        return op == ConditionOperator.NotEqual ? state != digitalState : state == digitalState;
    }

    /// <summary>
    /// Outside a trace, pins named D followed by a digit read 0 or 1 from their level. All other
    /// names, and every name during a trace, go through GetAnalogValue so trace readings stay
    /// canned.
    /// </summary>
    private int ReadValue(string pinName)
    {
        if (!_traceMode && pinName.Length >= 2 && pinName[0] == 'D' && char.IsDigit(pinName[1]))
        {
            var pin = _arduino?.Pins.FirstOrDefault(x => x.Name == pinName);
            if (pin != null && pin.Type != PinType.Analog)
                return pin.State == PinState.High ? 1 : 0;
        }
        return GetAnalogValue(pinName);
    }

    /// <summary>
    /// Returns a number for any source name. A board pin is read from the part wired directly to
    /// it: the first potentiometer, light sensor, smoke sensor or QTR channel found wins, and a pin
    /// with none reads full scale when High and 0 otherwise. A deterministic trace replaces every
    /// board pin reading with the canned analog values.
    /// </summary>
    private int GetAnalogValue(string pinName)
    {
        if (pinName.StartsWith("VAR:", StringComparison.Ordinal))
        {
            _variables.TryGetValue(pinName.Substring(4), out int v);
            return v;
        }

        if (IsGamepadPin(pinName))
            return _traceMode ? (pinName == _traceGamepadFocus ? 1 : 0) : _gamepadState.GetValueOrDefault(pinName);

        if (IsLinePin(pinName))
            return ReadLinePin(pinName);

        if (IsUsPin(pinName))
            return ReadNamedUltrasonic(pinName);

        if (pinName == "ULTRASONIC")
        {
            if (_traceMode && _traceDeterministicInputs)
                return _ultrasonicDistanceCm = TraceInputActive("ULTRASONIC") ? TraceUltraActiveCm : TraceUltraIdleCm;
            return _ultrasonicDistanceCm = CurrentUltrasonicCm();
        }

        var pin = _arduino?.Pins.FirstOrDefault(p => p.Name == pinName);
        if (pin == null) return 0;

        if (_traceMode && _traceDeterministicInputs)
            return Adc(TraceInputActive(pinName) ? TraceAnalogActive : TraceAnalogIdle);

        foreach (var conn in _connections)
        {
            Pin? other = null;
            if (conn.TargetPin == pin) other = conn.SourcePin;
            else if (conn.SourcePin == pin) other = conn.TargetPin;
            if (other == null) continue;

            foreach (var comp in _components)
            {
                if (comp is Potentiometer pot && pot.Pins.Contains(other))
                    return Adc(pot.Value);
                if (comp is LightSensor light && light.Pins.Contains(other))
                    return Adc(light.AnalogValue);
                if (comp is SmokeSensor smoke && smoke.Pins.Contains(other))
                    return Adc(smoke.AnalogValue);
                if (comp is QtrSensor qtr)
                {
                    int index = qtr.IndexOf(other);
                    if (index >= 0)
                        return qtr.Powered ? Adc(qtr.Raw(index)) : 0;
                }
            }
        }

        return pin.State != PinState.High ? 0 : Adc(1023);
    }

    /// <summary>
    /// Scales 10-bit readings to the ESP32's 12-bit range with rounding: 1023 gives 4095, 100 gives
    /// 400 and 900 gives 3603. Other boards get the value unchanged.
    /// </summary>
    private int Adc(int tenBit)
    {
        if (!(_arduino?.IsEsp32 ?? false)) return tenBit;
        return (int)Math.Round(tenBit * 4095.0 / 1023.0);
    }

    /// <summary>
    /// Runs after every update so PWM duty wins over anything components set during Update.
    /// </summary>
    private void ReapplyAllPwmBrightness()
    {
        foreach (var (pin, brightness) in _pwmOverrides)
            ApplyPwmBrightnessForPin(pin, brightness);
    }

    /// <summary>
    /// Applies one pin's duty to every component pin wired directly to it. Example: duty 0.5 sets
    /// an LED to half brightness, a servo to 90°, a DC motor or L298 channel to 50% speed, and a
    /// buzzer to 100 + 0.5·4900 = 2550 Hz, or 5000 Hz at full duty.
    /// </summary>
    private void ApplyPwmBrightnessForPin(string pinName, float brightness)
    {
        var pin = _arduino?.Pins.FirstOrDefault(p => p.Name == pinName);
        if (pin == null) return;

        foreach (var conn in _connections)
        {
            Pin? other = null;
            if (conn.SourcePin == pin) other = conn.TargetPin;
            else if (conn.TargetPin == pin) other = conn.SourcePin;
            if (other == null) continue;

            foreach (var comp in _components)
            {
                if (comp is Led led && comp.Pins.Contains(other))
                    led.Brightness = Math.Clamp(brightness, 0f, 1f);

                if (comp is RgbLed rgb && rgb.Pins.Contains(other))
                {
                    float level = Math.Clamp(brightness, 0f, 1f);
                    if (other == rgb.RedPin) rgb.RedBrightness = level;
                    if (other == rgb.GreenPin) rgb.GreenBrightness = level;
                    if (other == rgb.BluePin) rgb.BlueBrightness = level;
                }

                if (comp is ServoMotor servo && comp.Pins.Contains(other))
                {
                    // A servo at duty 0 is marked inactive and its angle is set to 0.
                    servo.IsActive = brightness > 0f;
                    servo.Angle = Math.Clamp(brightness * 180f, 0f, 180f);
                }

                if (comp is DcMotor motor && comp.Pins.Contains(other))
                {
                    int speed = (int)Math.Round(brightness * 100f);
                    // The terminal being driven decides the spin direction, and duty 0 stops the
                    // motor.
                    if (other == motor.MotorPlus)
                    {
                        motor.SpinState = brightness > 0f ? DcMotorState.Forward : DcMotorState.Stopped;
                        motor.SpeedPercent = speed;
                    }
                    else if (other == motor.MotorMinus)
                    {
                        motor.SpinState = brightness > 0f ? DcMotorState.Backward : DcMotorState.Stopped;
                        motor.SpeedPercent = speed;
                    }
                }

                if (comp is L298Driver driver && comp.Pins.Contains(other))
                {
                    int speed = (int)Math.Round(brightness * 100f);
                    if (other == driver.ENA)
                    {
                        driver.MotorASpeed = speed;
                        // Zero duty on an enable input stops that channel; a nonzero duty keeps
                        // the direction set from the IN pins and passes the speed to the motors on
                        // that channel's outputs.
                        if (brightness == 0f) driver.MotorAState = DcMotorState.Stopped;
                        SetSpeedOnConnectedDcMotors(driver.OUT1, driver.OUT2, driver.MotorAState, speed);
                    }
                    else if (other == driver.ENB)
                    {
                        driver.MotorBSpeed = speed;
                        if (brightness == 0f) driver.MotorBState = DcMotorState.Stopped;
                        SetSpeedOnConnectedDcMotors(driver.OUT3, driver.OUT4, driver.MotorBState, speed);
                    }
                }

                // A zero duty leaves the buzzer's last frequency in place.
                if (comp is Buzzer buzzer && comp.Pins.Contains(other) && brightness > 0f)
                    buzzer.FrequencyHz = 100 + (int)(brightness * 4900f);
            }
        }
    }

    /// <summary>
    /// Sets the speed of every DC motor wired directly to either output; 0% also stops the motor,
    /// while a nonzero speed keeps its current direction.
    /// </summary>
    private void SetSpeedOnConnectedDcMotors(Pin out1, Pin out2, DcMotorState motorState, int speedPercent)
    {
        Pin[] outputs = { out1, out2 };
        foreach (var conn in _connections)
        {
            Pin? other = null;
            if (outputs.Contains(conn.SourcePin)) other = conn.TargetPin;
            else if (outputs.Contains(conn.TargetPin)) other = conn.SourcePin;
            if (other == null) continue;

            foreach (var comp in _components)
            {
                if (comp is DcMotor motor && comp.Pins.Contains(other))
                {
                    motor.SpeedPercent = speedPercent;
                    if (speedPercent == 0) motor.SpinState = DcMotorState.Stopped;
                }
            }
        }
    }

    /// <summary>
    /// Integer form of the usual linear map, truncating toward zero; an empty source range returns
    /// toLow instead of dividing by zero. Example: 300 from 0–600 to 0–100 gives 300·100/600 + 0 =
    /// 50.
    /// </summary>
    private static int MapRange(int value, int fromLow, int fromHigh, int toLow, int toHigh)
    {
        if (fromHigh == fromLow) return toLow;
        return (value - fromLow) * (toHigh - toLow) / (fromHigh - fromLow) + toLow;
    }

    /// <summary>
    /// One pass of level propagation over the wires in list order. Board pins drive or sense
    /// depending on their mode, driver outputs and relay contacts override the far end of their
    /// wires, and other wires merge levels with High beating Low beating Floating. A single pass
    /// can leave longer chains unsettled, which is why callers alternate it with UpdateAll.
    /// </summary>
    public void PropagateAll()
    {
        _arduino?.Update();

        // Driver outputs and relay NO/NC contacts act as sources, so a wire touching one copies
        // its level outward instead of merging.
        var drivenPins = _components.OfType<L298Driver>()
            .SelectMany(d => new[] { d.OUT1, d.OUT2, d.OUT3, d.OUT4 })
            .ToHashSet();
        foreach (var relay in _components.OfType<RelayModel>())
        {
            drivenPins.Add(relay.NO);
            drivenPins.Add(relay.NC);
        }

        foreach (var conn in _connections)
        {
            bool sourceOnArduino = _arduino != null && _arduino.Pins.Contains(conn.SourcePin);
            bool targetOnArduino = _arduino != null && _arduino.Pins.Contains(conn.TargetPin);
            if (sourceOnArduino && !targetOnArduino)
            {
                var ardPin = conn.SourcePin;
                // A board pin in an input mode takes the level of the part it is wired to; in any
                // other mode it imposes its own level on that part.
                if (ardPin.Mode is PinMode.Input or PinMode.InputPullup)
                    ardPin.State = conn.TargetPin.State;
                else
                    conn.TargetPin.State = ardPin.State;
            }
            else if (targetOnArduino && !sourceOnArduino)
            {
                var ardPin = conn.TargetPin;
                if (ardPin.Mode is PinMode.Input or PinMode.InputPullup)
                    ardPin.State = conn.SourcePin.State;
                else
                    conn.SourcePin.State = ardPin.State;
            }
            else if (drivenPins.Contains(conn.TargetPin))
            {
                conn.SourcePin.State = conn.TargetPin.State;
            }
            else if (drivenPins.Contains(conn.SourcePin))
            {
                conn.TargetPin.State = conn.SourcePin.State;
            }
            else
            {
                var s = conn.SourcePin.State;
                var t = conn.TargetPin.State;
                // A Floating end never writes: with the source Floating and the target Low the
                // merge is Low and only the source is updated, while two Floating ends leave both
                // unchanged. High on either end wins over Low.
                var merged = s == PinState.High || t == PinState.High ? PinState.High
                    : s == PinState.Low || t == PinState.Low ? PinState.Low
                    : PinState.Floating;
                if (s != PinState.Floating) conn.TargetPin.State = merged;
                if (t != PinState.Floating) conn.SourcePin.State = merged;
            }
        }

        // Each resistor copies a defined level from A to B, or from B to A when only B is defined;
        // A wins when both are defined.
        bool hasResistor = false;
        foreach (var comp in _components)
        {
            if (comp is not Resistor resistor) continue;
            hasResistor = true;
            if (resistor.PinA.State is PinState.High or PinState.Low)
                resistor.PinB.State = resistor.PinA.State;
            else if (resistor.PinB.State is PinState.High or PinState.Low)
                resistor.PinA.State = resistor.PinB.State;
        }

        // With resistors present, wires are merged again so the copied levels spread, then whole
        // nets are resolved across resistors.
        if (hasResistor)
        {
            foreach (var conn in _connections)
            {
                bool sourceOnArduino = _arduino != null && _arduino.Pins.Contains(conn.SourcePin);
                bool targetOnArduino = _arduino != null && _arduino.Pins.Contains(conn.TargetPin);
                if (sourceOnArduino || targetOnArduino || drivenPins.Contains(conn.SourcePin) || drivenPins.Contains(conn.TargetPin))
                    continue;
                var s = conn.SourcePin.State;
                var t = conn.TargetPin.State;
                var merged = s == PinState.High || t == PinState.High ? PinState.High
                    : s == PinState.Low || t == PinState.Low ? PinState.Low
                    : PinState.Floating;
                if (s != PinState.Floating) conn.TargetPin.State = merged;
                if (t != PinState.Floating) conn.SourcePin.State = merged;
            }
            DriveThroughResistors(drivenPins);
        }

        // A pull-up pin still Floating after all wiring reads High, like an internal pull-up.
        if (_arduino != null)
        {
            foreach (var pin in _arduino.Pins)
                if (pin.Mode == PinMode.InputPullup && pin.State == PinState.Floating)
                    pin.State = PinState.High;
        }
    }

    /// <summary>
    /// Groups wired pins into nets with a union-find, works out the level each net is driven to,
    /// then pushes levels across resistors into undriven nets until nothing changes. Nets
    /// containing board, driver output or rail pins are fixed and never overwritten, and two
    /// drivers disagreeing on one net leave it without a usable level.
    /// </summary>
    private void DriveThroughResistors(HashSet<Pin> driverOutPins)
    {
        var resistors = _components.OfType<Resistor>().ToList();
        if (resistors.Count == 0 || _connections.Count == 0) return;

        var parent = new Dictionary<Pin, Pin>(ReferenceEqualityComparer.Instance);

        foreach (var conn in _connections)
        {
            var a = Find(conn.SourcePin);
            var b = Find(conn.TargetPin);
            // Every wire joins the nets of its two ends; a resistor pin on no wire never enters
            // the map and is skipped later.
            if (a != b) parent[a] = b;
        }

        var arduinoPins = _arduino != null
            ? new HashSet<Pin>(_arduino.Pins, ReferenceEqualityComparer.Instance)
            : new HashSet<Pin>(ReferenceEqualityComparer.Instance);
        var railPins = new HashSet<Pin>(ReferenceEqualityComparer.Instance);
        foreach (var comp in _components)
        {
            if (comp is MiniBreadboard board)
            {
                railPins.Add(board.PowerPositive);
                railPins.Add(board.PowerNegative);
            }
            else if (comp is Battery9V battery)
            {
                railPins.Add(battery.Positive);
                railPins.Add(battery.Negative);
            }
        }

        var netLevel = new Dictionary<Pin, PinState?>(ReferenceEqualityComparer.Instance);
        var fixedNets = new HashSet<Pin>(ReferenceEqualityComparer.Instance);
        foreach (var pin in parent.Keys.ToList())
        {
            var root = Find(pin);
            bool isArduino = arduinoPins.Contains(pin);
            bool isDriver = driverOutPins.Contains(pin);
            // A net is fixed when any member is a board, driver or supply-rail pin, even if that
            // pin is not driving at the moment.
            if (isArduino || isDriver || railPins.Contains(pin))
                fixedNets.Add(root);

            // Only defined levels from driver outputs or board output pins drive a net; a second
            // driver with a different level sets the net's level to null.
            bool drives = pin.State != PinState.Floating
                && (isDriver || (isArduino && pin.Mode == PinMode.Output && pin.Type is PinType.Digital or PinType.Analog));
            if (drives)
                netLevel[root] = netLevel.TryGetValue(root, out var existing) && existing != pin.State ? null : pin.State;
        }

        if (netLevel.Count == 0) return;

        var used = new HashSet<Resistor>();
        bool changed = true;
        // Repeats because pushing a level across one resistor can give the next resistor in a
        // chain a driven side. A resistor crosses only when exactly one side has a level and the
        // other net is not fixed, and each resistor is used once, so the loop ends.
        while (changed)
        {
            changed = false;
            foreach (var resistor in resistors)
            {
                if (used.Contains(resistor) || !parent.ContainsKey(resistor.PinA) || !parent.ContainsKey(resistor.PinB))
                    continue;
                var netA = Find(resistor.PinA);
                var netB = Find(resistor.PinB);
                if (netA == netB) continue;

                bool hasA = netLevel.TryGetValue(netA, out var levelA);
                bool hasB = netLevel.TryGetValue(netB, out var levelB);
                if (hasA == hasB) continue;

                // Example: D9 High drives net A, and a resistor joins A to an LED's net B with no
                // driver, so B becomes High. A null level from conflicting drivers is never
                // pushed.
                var (target, level) = hasA ? (netB, levelA) : (netA, levelB);
                if (level.HasValue && !fixedNets.Contains(target))
                {
                    netLevel[target] = level;
                    used.Add(resistor);
                    changed = true;
                }
            }
        }

        if (used.Count == 0) return;

        var touched = new HashSet<Pin>(ReferenceEqualityComparer.Instance);
        foreach (var resistor in used)
        {
            touched.Add(Find(resistor.PinA));
            touched.Add(Find(resistor.PinB));
        }

        // Only pins in nets touched by a used resistor are rewritten, and board, driver and rail
        // pins keep their own state.
        foreach (var pin in parent.Keys.ToList())
        {
            if (arduinoPins.Contains(pin) || driverOutPins.Contains(pin) || railPins.Contains(pin)) continue;
            var root = Find(pin);
            if (touched.Contains(root) && netLevel.TryGetValue(root, out var level) && level.HasValue)
                pin.State = level.Value;
        }

        // Path-halving find: each step points a node at its grandparent, and a pin seen for the
        // first time becomes its own root.
        Pin Find(Pin p)
        {
            if (!parent.TryGetValue(p, out var root))
            {
                parent[p] = p;
                return p;
            }
            while (root != parent[root])
            {
                parent[root] = parent[parent[root]];
                root = parent[root];
            }
            parent[p] = root;
            return root;
        }
    }

    /// <summary>
    /// Updates every component except the board, then reapplies PWM duty so it has the last word on
    /// brightness, angle and speed.
    /// </summary>
    public void UpdateAll()
    {
        foreach (var comp in _components.Where(c => c is not ArduinoUno))
            comp.Update();
        ReapplyAllPwmBrightness();
    }

    /// <summary>
    /// Collects every component's own validation results; filtering by severity is left to the
    /// caller.
    /// </summary>
    public List<SimulationError> ValidateCircuit()
    {
        var errors = new List<SimulationError>();
        foreach (var comp in _components)
            errors.AddRange(comp.Validate());
        return errors;
    }

    /// <summary>
    /// Static check of button wiring for If and While conditions. For each digital pin compared
    /// with == or !=, it finds which rail the button's far leg reaches and whether the program sets
    /// INPUT_PULLUP on that pin anywhere, and reports each unworkable combination once per pin.
    /// </summary>
    public List<string> FindImpossibleConditions(List<CodeInstruction> instructions)
    {
        var messages = new List<string>();
        if (_arduino == null) return messages;

        // Pull-up blocks are collected from the whole program, nested bodies included, before
        // scanning, so their position relative to the condition does not matter.
        var pullups = new HashSet<string>();
        CollectPullups(instructions);
        var reported = new HashSet<string>();
        Scan(instructions);
        return messages;

        void CollectPullups(List<CodeInstruction> list)
        {
            foreach (var ins in list)
            {
                if (ins.Type == InstructionType.PinMode && ins.PinName != null && ins.PinMode == PinMode.InputPullup)
                    pullups.Add(ins.PinName);
                CollectPullups(ins.Children);
                CollectPullups(ins.ElseIfBranches);
                CollectPullups(ins.ElseChildren);
            }
        }

        void Check(string? pinName, ConditionOperator op)
        {
            if (pinName == null || reported.Contains(pinName)) return;
            if (op is not (ConditionOperator.Equal or ConditionOperator.NotEqual)) return;

            var pin = _arduino!.Pins.FirstOrDefault(p => p.Name == pinName);
            if (pin == null || pin.Type != PinType.Digital) return;

            var rail = TraceButtonRail(pin);
            if (!rail.HasValue) return;

            string message;
            // With INPUT_PULLUP a button to ground is the working case and is not reported; a
            // button to the positive rail reads HIGH whether pressed or not.
            if (pullups.Contains(pinName))
            {
                if (rail.Value == PinState.Low) return;
                message = "الزر على " + pinName + " طرفه التاني متوصّل بـ5V ومعاه INPUT_PULLUP، فالطرف هيقرا HIGH على طول، مضغوط أو مش مضغوط — الزر مش هيغيّر حاجة. مع INPUT_PULLUP وصّل طرف الزر التاني بـGND: مش مضغوط = HIGH، ومضغوط = LOW.";
            }
            else
            {
                // Without a pull-up the pin floats when released only if the button is its sole
                // connection; any extra wire could be a pull resistor, so no warning is given
                // then.
                if (!OnlyButtonOnPin(pin)) return;
                message = rail.Value == PinState.Low
                    ? "الزر على " + pinName + " طرفه التاني متوصّل بـGND، ومفيش pull-up. وهو مضغوط الطرف بيقرا LOW، لكن وهو مش مضغوط الطرف بيبقى سايب (Floating): في الأردوينو الحقيقي بيقرا HIGH مرة وLOW مرة بشكل عشوائي، فالشرط مش هيشتغل صح. الحل: حط بلوك pinMode على " + pinName + " واختار INPUT_PULLUP — وقتها مش مضغوط = HIGH، ومضغوط = LOW."
                    : "الزر على " + pinName + " طرفه التاني متوصّل بـ5V، ومفيش مقاومة pull-down. وهو مضغوط الطرف بيقرا HIGH، لكن وهو مش مضغوط الطرف بيبقى سايب (Floating): في الأردوينو الحقيقي بيقرا HIGH مرة وLOW مرة بشكل عشوائي، فالشرط مش هيشتغل صح. الحل الأسهل: وصّل طرف الزر التاني بـGND بدل 5V، وحط بلوك pinMode على " + pinName + " واختار INPUT_PULLUP — وقتها مضغوط = LOW.";
            }
            reported.Add(pinName);
            messages.Add(message);
        }

        void Scan(List<CodeInstruction> list)
        {
            foreach (var ins in list)
            {
                if (ins.Type is InstructionType.If or InstructionType.While)
                {
                    Check(ins.ConditionPin, ins.ConditionOp);
                    if (ins.LogicOp != LogicOperator.None)
                        Check(ins.Condition2Pin, ins.Condition2Op);
                    foreach (var term in ConditionTerm.Active(ins.LogicOp, ins.Condition2Pin, ins.ExtraConditions))
                        Check(term.Pin, term.Op);
                }
                Scan(ins.Children);
                Scan(ins.ElseIfBranches);
                Scan(ins.ElseChildren);
            }
        }
    }

    /// <summary>
    /// True only when the board pin has exactly one wire, that wire ends on a button leg, and every
    /// wire on that leg leads back to this board pin.
    /// </summary>
    private bool OnlyButtonOnPin(Pin ardPin)
    {
        if (ardPin.Connections.Count != 1) return false;
        var conn = ardPin.Connections[0];
        var near = conn.SourcePin == ardPin ? conn.TargetPin : conn.SourcePin;
        if (!_components.OfType<Button>().Any(b => b.Pin1 == near || b.Pin2 == near))
            return false;
        return near.Connections.All(c => c.SourcePin == ardPin || c.TargetPin == ardPin);
    }

    /// <summary>
    /// True when the button wired to this pin has its other leg connected only to ground.
    /// </summary>
    public bool IsButtonOnGround(string pinName)
    {
        var pin = _arduino?.Pins.FirstOrDefault(p => p.Name == pinName);
        if (pin == null || pin.Type != PinType.Digital) return false;
        return TraceButtonRail(pin) == PinState.Low;
    }

    /// <summary>
    /// Whether pressing the button drives the pin to its active level, Low with INPUT_PULLUP and
    /// High otherwise. Example: on a pull-up pin a button to ground gives true and a button to 5V
    /// gives false. Null when the pin is not digital or the rail cannot be determined.
    /// </summary>
    public bool? ButtonPressedWhenActive(string pinName)
    {
        var pin = _arduino?.Pins.FirstOrDefault(p => p.Name == pinName);
        if (pin == null || pin.Type != PinType.Digital) return null;
        var rail = TraceButtonRail(pin);
        if (!rail.HasValue) return null;
        var activeLevel = pin.Mode == PinMode.InputPullup ? PinState.Low : PinState.High;
        return rail == activeLevel;
    }

    /// <summary>
    /// Uses the first button wired directly to the pin and looks at its other leg: every wire there
    /// must end on a Power or Ground pin, all agreeing, to give High or Low. A leg with no wires, a
    /// wire to any other kind of pin, or wires to both rails give null.
    /// </summary>
    private PinState? TraceButtonRail(Pin ardPin)
    {
        foreach (var conn in ardPin.Connections)
        {
            var other = conn.SourcePin == ardPin ? conn.TargetPin : conn.SourcePin;
            var button = _components.OfType<Button>().FirstOrDefault(b => b.Pin1 == other || b.Pin2 == other);
            if (button == null) continue;

            var far = button.Pin1 == other ? button.Pin2 : button.Pin1;
            PinState? rail = null;
            foreach (var c in far.Connections)
            {
                PinState? level = (c.SourcePin == far ? c.TargetPin : c.SourcePin).Type switch
                {
                    PinType.Power => PinState.High,
                    PinType.Ground => PinState.Low,
                    _ => null
                };
                if (!level.HasValue) return null;
                if (rail.HasValue && rail != level) return null;
                rail = level;
            }
            return rail;
        }
        return null;
    }

    /// <summary>
    /// Sends listeners the component list and the current running flag.
    /// </summary>
    private void NotifyStateChanged()
    {
        StateChanged?.Invoke(this, new SimulationStateChangedEventArgs { Components = _components, IsRunning = IsRunning });
    }

    /// <summary>
    /// Returns the circuit to idle: digital board pins Low as outputs, analog pins Floating as
    /// inputs, PWM cleared, every non-supply component pin Low, matrices and LCDs cleared with the
    /// cursor at row 0, column 0, then one update and a notification.
    /// </summary>
    public void Stop()
    {
        IsRunning = false;
        if (_arduino != null)
        {
            foreach (var pin in _arduino.Pins)
            {
                if (pin.Type == PinType.Digital)
                {
                    pin.State = PinState.Low;
                    pin.Mode = PinMode.Output;
                }
                else if (pin.Type == PinType.Analog)
                {
                    pin.State = PinState.Floating;
                    pin.Mode = PinMode.Input;
                }
            }
        }
        _pwmOverrides.Clear();

        foreach (var comp in _components.Where(c => c is not ArduinoUno))
            foreach (var pin in comp.Pins)
                if (pin.Type != PinType.Power && pin.Type != PinType.Ground)
                    pin.State = PinState.Low;

        foreach (var matrix in _components.OfType<LedMatrix>())
            matrix.Clear();

        foreach (var lcd in _components.OfType<LcdDisplay>())
        {
            lcd.Clear();
            lcd.CursorRow = 0;
            lcd.CursorCol = 0;
        }

        UpdateAll();
        NotifyStateChanged();
    }
}
