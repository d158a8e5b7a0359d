/*
 * Simulates an Arduino circuit that is driven by a block program. Components and wires are kept in
 * lists, instructions change Arduino pins and PWM duties, and PropagateAll, UpdateAll and the PWM
 * reapply step carry those levels across wires into LEDs, motors, servos, buzzers and displays.
 * Three entry points run a program: ExecuteCode applies top-level pin writes synchronously;
 * ExecuteCodeAsync runs it in real time with delays, loops, step mode and cancellation; Trace runs
 * it synchronously with fixed input values and records one pin snapshot per delay. Serial,
 * gamepad, line-array, ultrasonic and VAR: channels are read through GetAnalogValue and
 * EvaluateSingle instead of physical pins. All three entry points share one set of variable,
 * function and PWM dictionaries, and Trace switches shared fields and callbacks for its duration
 * before restoring them in its finally block.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Engine;

public class SimulationEngine
{
    /// <summary>
    /// List order matters: lookups such as the first QtrSensor, the first LcdDisplay and the first
    /// ObstacleTarget take the earliest added instance.
    /// </summary>
    private List<Component> _components = new();
    private List<Connection> _connections = new();
    /// <summary>
    /// Null until AddArduino is called; each run method returns a failure or an empty trace while
    /// it is null.
    /// </summary>
    private ArduinoUno? _arduino;
    /// <summary>
    /// Duties run from 0.0 to 1.0 and are keyed by Arduino pin name. ReapplyAllPwmBrightness writes
    /// every entry onto the wired devices after each update, and a plain DigitalWrite removes the
    /// pin's entry.
    /// </summary>
    private readonly Dictionary<string, float> _pwmOverrides = new(); // PWM output tracking per pin
    /// <summary>
    /// Cleared when ExecuteCodeAsync starts. Trace adds nothing here because the warning is skipped
    /// in trace mode.
    /// </summary>
    private readonly HashSet<string> _pwmRangeWarned = new(); // out-of-range analogWrite already reported in this run
    /// <summary>
    /// SerialRead and BluetoothRead both dequeue from this one queue, so each line is consumed by
    /// whichever read block runs first.
    /// </summary>
    private readonly ConcurrentQueue<string> _serialInputQueue = new(); // queued Serial Monitor lines
    /// <summary>
    /// Set when a line is sent, not when SerialRead dequeues it, so a SERIAL condition sees the
    /// newest line even if the program never reads it; non-numeric text stores 0.
    /// </summary>
    private volatile int _serialLastValue; // most recent parsed line, used by conditions
    /// <summary>
    /// Written by UltrasonicRead and by every ULTRASONIC read; CurrentUltrasonicCm falls back to it
    /// when no sensor is in the component list.
    /// </summary>
    private volatile int _ultrasonicDistanceCm; // last distance measured (used by conditions)
    /// <summary>
    /// Once set, plain ULTRASONIC reads use the sensor wired to this echo pin rather than the first
    /// sensor in the list; Reset and each run clear it.
    /// </summary>
    private volatile string? _lastUsEcho; // echo pin of the last ultrasonicRead, to locate its sensor
    // Values reported on the LINE_SIDE channel.
    public const int LineSideLost = 0, LineSideLeft = 1, LineSideCenter = 2, LineSideRight = 3;

    private bool _traceMode; // True while Trace() is running
    private List<string>? _trace; // snapshots collected by Trace(); null when not tracing
    /// <summary>
    /// Forever, While, For and Trace's top-level loop stop once this many snapshots exist.
    /// </summary>
    private const int TraceCap = 16;
    // Trace options: inputsActive flips every input away from its idle state at once;
    // deterministicInputs replaces live sensor readings with fixed idle/active values.
    private bool _traceInputsActive;
    private bool _traceDeterministicInputs;
    /// <summary>
    /// When set, snapshots tag PWM and HIGH pins that feed a driver enable with F or B and append
    /// MOTORS and DRIVER direction counts.
    /// </summary>
    private bool _traceIncludeMotorState;
    // While tracing, only the gamepad channel with this name reads 1; every other GP_* reads 0.
    private string? _traceGamepadFocus;
    // Per-channel override that supersedes _traceInputsActive when an entry exists.
    private IReadOnlyDictionary<string, bool>? _traceInputOverrides;
    // Every input channel the last Trace() consulted. Cleared at the start of every Trace() call.
    public HashSet<string> LastTraceInputChannels { get; } =
        new(StringComparer.Ordinal);
    // Delay durations (in order) the last Trace() recorded.
    public List<int> LastTraceTimings { get; } = new();
    /// <summary>
    /// Deterministic trace readings for physical pins: a channel judged active reads 900 and an
    /// idle one reads 100, whatever is wired to it.
    /// </summary>
    private const int TraceAnalogIdle = 100, TraceAnalogActive = 900;
    /// <summary>
    /// Deterministic ultrasonic distances: an active ULTRASONIC channel means an obstacle at 10 cm,
    /// an idle one means 200 cm.
    /// </summary>
    private const int TraceUltraIdleCm = 200, TraceUltraActiveCm = 10;

    /// <summary>
    /// Caps For repeats, While loops on physical pins in real time, and every While loop in trace
    /// mode.
    /// </summary>
    const int MaxLoopIterations = 100;
    // Pause between loop iterations in real-time runs, so the UI can show each step.
    const int LoopTickMs = 10;

    // Variables and user-defined functions (used by tick-based execution)
    private readonly Dictionary<string, int> _variables = new();
    /// <summary>
    /// Top-level definitions are registered before each run starts, so a CallFunction block can
    /// appear before its DefineFunction block.
    /// </summary>
    private readonly Dictionary<string, List<CodeInstruction>> _functions = new();

    // Pause control for step mode: the gate suspends execution after every instruction.
    private readonly SemaphoreSlim _stepGate = new(0, 1);

    public IReadOnlyList<Component> Components => _components;
    public IReadOnlyList<Connection> Connections => _connections;
    public ArduinoUno? Arduino => _arduino;
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Invoked after pin changes, delay slices and loop ticks; Trace sets it to null while it runs
    /// and restores it afterwards.
    /// </summary>
    public Action? OnVisualStep { get; set; }
    /// <summary>
    /// Receives each instruction's SourceBlockId just before that instruction runs, so a parent
    /// block is reported before its children.
    /// </summary>
    public Action<string>? OnBlockStep { get; set; }
    /// <summary>
    /// Read after every instruction in real-time runs, so it can be switched on or off while a run
    /// is in progress.
    /// </summary>
    public bool StepMode { get; set; }

    public event EventHandler<SimulationStateChangedEventArgs>? StateChanged;
    public event EventHandler<List<SimulationError>>? ErrorsDetected;
    public event Action<string>? SerialDataSent;
    public event Action<string, int>? AnalogPinRead;
    public event Action<string, int, int>? PwmOutOfRange; // (pin, requested, applied) — fires once per pin per run

    // === Built-in Gamepad controller (D-pad, face buttons, start/select, stick X/Y) ===
    private static readonly string[] GamepadFieldOrder =
        { "GP_UP", "GP_LEFT", "GP_RIGHT", "GP_DOWN",
          "GP_TRIANGLE", "GP_CIRCLE", "GP_CROSS", "GP_SQUARE", "GP_START", "GP_SELECT",
          "GP_X", "GP_Y" };
    /// <summary>
    /// Every key starts at 0. GP_ANGLE and GP_RADIAL have no slot in the parsed field order and are
    /// filled only from values derived in TryParseGamepadLine.
    /// </summary>
    private readonly Dictionary<string, int> _gamepadState = new()
    {
        ["GP_UP"] = 0, ["GP_DOWN"] = 0, ["GP_LEFT"] = 0, ["GP_RIGHT"] = 0,
        ["GP_TRIANGLE"] = 0, ["GP_CIRCLE"] = 0, ["GP_CROSS"] = 0, ["GP_SQUARE"] = 0,
        ["GP_START"] = 0, ["GP_SELECT"] = 0,
        ["GP_X"] = 0, ["GP_Y"] = 0, ["GP_ANGLE"] = 0, ["GP_RADIAL"] = 0
    };
    /// <summary>
    /// Matches every GP_ channel, including the derived GP_ANGLE and GP_RADIAL.
    /// </summary>
    private static bool IsGamepadPin(string? p) =>
        p != null && p.StartsWith("GP_", StringComparison.Ordinal);

    // === Built-in line-sensor array (LINE_1..LINE_8) plus the LINE_SIDE and LINE_POS summary channels ===
    private readonly Dictionary<string, int> _lineState = new()
    {
        ["LINE_SIDE"] = 0, ["LINE_POS"] = 3500,
        ["LINE_1"] = 0, ["LINE_2"] = 0, ["LINE_3"] = 0, ["LINE_4"] = 0,
        ["LINE_5"] = 0, ["LINE_6"] = 0, ["LINE_7"] = 0, ["LINE_8"] = 0
    };
    public static bool IsLinePin(string? p) =>
        p != null && p.StartsWith("LINE_", StringComparison.Ordinal);
    public static bool IsUsPin(string? p) => p != null && p.StartsWith("US:", StringComparison.Ordinal);

    // Ultrasonic sensors are addressed per trigger/echo pair as "US:<trigPin>:<echoPin>".
    public static string UsPin(string trig, string echo) => $"US:{trig}:{echo}";
    /// <summary>
    /// Example: "US:D9:D10" yields trig D9 and echo D10. "US::D10", a missing prefix, or a pin name
    /// containing an extra colon returns false with both outputs empty.
    /// </summary>
    public static bool TryParseUsPin(string? p, out string trig, out string echo)
    {
        trig = echo = "";
        if (!IsUsPin(p)) return false;
        var parts = p!.Split(':');
        if (parts.Length != 3 || parts[1].Length == 0 || parts[2].Length == 0) return false;
        trig = parts[1]; echo = parts[2]; return true;
    }
    /// <summary>
    /// Example: position 2499 gives Left, 3500 gives Center, 4500 gives Center and 4501 gives
    /// Right; onLine false gives Lost whatever the position.
    /// </summary>
    public static int LineSide(int position, bool onLine)
    {
        if (!onLine) return LineSideLost;
        if (position < 2500) return LineSideLeft;
        if (position <= 4500) return LineSideCenter;
        return LineSideRight;
    }
    /// <summary>
    /// At most eight values are stored; missing entries keep their previous readings. The lock
    /// pairs with the one in ReadLinePin, so a reader sees a whole update or none of it.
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
    // A line sensor on the board answers with its live readings; otherwise the
    // last values written through SetLineArray are used.
    private int ReadLinePin(string pin)
    {
        // The first QtrSensor in the list answers, whether or not it is wired; an unpowered array
        // reads 0 on every channel.
        foreach (Component c in _components)
            if (c is QtrSensor q) return q.Powered ? q.LineValue(pin) : 0;
        lock (_lineState) return _lineState.GetValueOrDefault(pin);
    }

    // Executes one instruction. Used both by the cancellable real-time path
    // (ExecuteCodeAsync) and synchronously by Trace().
    private async Task ExecuteInstructionAsync(CodeInstruction instruction, CancellationToken ct)
    {
        // With no board, the instruction is skipped entirely, including OnBlockStep and the
        // step-mode pause.
        if (_arduino == null) return;
        OnBlockStep?.Invoke(instruction.SourceBlockId);

        switch (instruction.Type)
        {
            case InstructionType.DigitalWrite:
                // Removing the PWM entry matters: otherwise ReapplyAllPwmBrightness would keep
                // writing the old duty onto the wired LED or motor after this plain write.
                _pwmOverrides.Remove(instruction.PinName ?? ""); // clear PWM track on digital write
                _arduino.DigitalWrite(instruction.PinName, instruction.State);
                PropagateAndRefresh();
                break;

            case InstructionType.AnalogWrite:
                // The value can come from a variable through ResolveValue; a variable that was
                // never set reads 0.
                int pwmRequested = ResolveValue(instruction, instruction.PwmValue);
                // Example: 300 & 0xFF gives 44 and -1 gives 255; values from 0 to 255 pass
                // unchanged.
                int pwmClamped = pwmRequested & 0xFF; // the value is wrapped to 8 bits
                if (pwmRequested < 0 || pwmRequested > 255)
                {
                    // Report the out-of-range value once per pin per run.
                    if (!_traceMode && _pwmRangeWarned.Add(instruction.PinName!))
                        PwmOutOfRange?.Invoke(instruction.PinName!, pwmRequested, pwmClamped);
                }
                // Example: 128 gives a duty of about 0.502, which a wired DcMotor shows as 50
                // percent.
                float pwmBrightness = Math.Clamp(pwmClamped / 255f, 0f, 1f);
                // The pin level only records whether any duty is present: components wired to it
                // see HIGH for any nonzero value and LOW for 0.
                PinState pwmState = pwmClamped > 0 ? PinState.High : PinState.Low;
                _arduino.DigitalWrite(instruction.PinName, pwmState);
                _pwmOverrides[instruction.PinName!] = pwmBrightness;
                PropagateAndRefresh();
                break;

            case InstructionType.MapValue:
                // Map formula: output = map(value, fromLow, fromHigh, toLow, toHigh)
                // Reads the source pin, maps it and stores the result as a 0.0-1.0 duty
                // on the target pin (in _pwmOverrides); the pin is driven HIGH while the duty is above 0.
                if (instruction.MapSourcePin == null || instruction.MapTargetPin == null)
                    break;
                {
                    // Reads through GetAnalogValue, so the source can be a physical pin, a VAR:
                    // variable, or a gamepad, line or ultrasonic channel.
                    int rawValue = GetAnalogValue(instruction.MapSourcePin);
                    // Example: 512 from 0..1023 to 0..255 gives 127, because MapRange truncates
                    // integer division.
                    int mapped = MapRange(rawValue, instruction.MapFromLow, instruction.MapFromHigh,
                                          instruction.MapToLow, instruction.MapToHigh);
                    int outLow = instruction.MapToLow, outHigh = instruction.MapToHigh;
                    // The duty is the mapped value's position inside the output range: 127 in
                    // 0..255 gives about 0.498. Results outside the range clamp to 0 or 1. When
                    // toLow equals toHigh, the duty is 1 if the mapped value is positive and 0
                    // otherwise.
                    float brightness = outLow != outHigh
                        ? Math.Clamp((float)(mapped - outLow) / (float)(outHigh - outLow), 0f, 1f)
                        : (mapped > 0 ? 1f : 0f);
                    // The target pin object is written directly and forced to output mode, instead
                    // of going through DigitalWrite; a name not on the board only records the
                    // duty.
                    Pin? targetPin = _arduino.Pins.FirstOrDefault(p => p.Name == instruction.MapTargetPin);
                    if (targetPin != null)
                    {
                        targetPin.Mode = PinMode.Output;
                        targetPin.State = brightness > 0 ? PinState.High : PinState.Low;
                    }
                    _pwmOverrides[instruction.MapTargetPin] = brightness;
                    PropagateAndRefresh();
                }
                break;

            case InstructionType.PinMode:
                // Only the mode changes; nothing is propagated until a later write, condition or
                // child-list refresh.
                _arduino.SetPinMode(instruction.PinName, instruction.PinMode);
                break;

            case InstructionType.Delay:
            {
                // Negative delays become 0: in real time that means no wait, and in a trace it
                // still records a 0 and a snapshot.
                int delayMs = Math.Max(0, ResolveValue(instruction, instruction.DelayMs));
                if (_traceMode)
                {
                    // Trace: no waiting, one snapshot per delay.
                    LastTraceTimings.Add(delayMs);
                    // Each delay is a snapshot point, so a blink loop with two delays produces an
                    // on snapshot and an off snapshot on every pass.
                    CaptureSnapshot();
                    break;
                }
                // Wait in short slices so cancellation and the UI stay responsive.
                var delayTimer = Stopwatch.StartNew();
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    long remainingMs = delayMs - delayTimer.ElapsedMilliseconds;
                    if (remainingMs <= 0) break;
                    // Example: a 100 ms delay sleeps 30, 30 and 30 ms, then the remainder, with a
                    // visual refresh after each slice. The stopwatch keeps the total close to the
                    // request even if one slice overruns.
                    await Task.Delay((int)Math.Min(remainingMs, 30L), ct);
                    OnVisualStep?.Invoke();
                }
                break;
            }

            case InstructionType.Forever:
                if (_traceMode)
                {
                    // Trace: repeat the body until it stops adding snapshots or TraceCap is hit.
                    while (_trace!.Count < TraceCap)
                    {
                        // A body that records no snapshot would repeat forever, so a pass that
                        // adds nothing ends the loop. A body with two delays runs eight passes
                        // before 16 snapshots reach TraceCap.
                        int before = _trace.Count;
                        await ExecuteChildrenAsync(instruction.Children, ct);
                        if (_trace.Count == before) break;
                    }
                }
                else
                {
                    // Real time: repeat the body until cancelled.
                    while (!ct.IsCancellationRequested)
                    {
                        await ExecuteChildrenAsync(instruction.Children, ct);
                        // The tick gives every pass a real await, so an empty body does not spin.
                        // Cancelling during the tick throws OperationCanceledException, which ends
                        // the run.
                        await Task.Delay(LoopTickMs, ct);
                        OnVisualStep?.Invoke();
                    }
                }
                break;

            case InstructionType.If:
            {
                // Inputs are settled before evaluation: the pin is made an input, then levels are
                // propagated, components are updated and levels are propagated again, so a button
                // or sensor state reaches the Arduino pin the condition reads.
                PrepareConditionPin(instruction);
                PropagateAll();
                UpdateAll();
                PropagateAll();
                // Every term of a combined condition is evaluated with no short-circuit, so a
                // trace records each input channel the condition names.
                bool conditionMet = EvaluateCondition(instruction);
                if (conditionMet)
                    await ExecuteChildrenAsync(instruction.Children, ct);
                else
                {
                    bool handled = false;
                    // Branches are tried in order, and each settles its own pins first; the first
                    // true branch runs and the rest are skipped.
                    foreach (var branch in instruction.ElseIfBranches)
                    {
                        PrepareConditionPin(branch);
                        PropagateAll();
                        UpdateAll();
                        PropagateAll();
                        if (EvaluateCondition(branch)) { await ExecuteChildrenAsync(branch.Children, ct); handled = true; break; }
                    }
                    // The else body runs only when neither the main condition nor any else-if
                    // branch matched.
                    if (!handled && instruction.ElseChildren.Count > 0)
                        await ExecuteChildrenAsync(instruction.ElseChildren, ct);
                }
                break;
            }

            case InstructionType.While:
            {
                // Re-evaluates condition every iteration until cancelled or condition false
                bool isVirtual = instruction.ConditionPin is "SERIAL" or "ULTRASONIC" ||
                                 IsUsPin(instruction.ConditionPin) || IsGamepadPin(instruction.ConditionPin) ||
                                 IsLinePin(instruction.ConditionPin) || (instruction.ConditionPin?.StartsWith("VAR:", StringComparison.Ordinal) == true);
                int whileIterations = 0;

                while (isVirtual || whileIterations < MaxLoopIterations) // loops on virtual inputs are uncapped in real time
                {
                    ct.ThrowIfCancellationRequested(); // Allow stop button to interrupt while loops

                    // In trace mode every While loop, virtual or not, stops at MaxLoopIterations
                    // or once TraceCap snapshots exist.
                    if (_traceMode && (whileIterations >= MaxLoopIterations || _trace!.Count >= TraceCap)) break;

                    // Re-evaluate condition/sensors fresh every iteration
                    PrepareConditionPin(instruction);
                    PropagateAll();
                    UpdateAll();
                    PropagateAll();

                    if (!EvaluateCondition(instruction))
                        break; // Condition became false

                    // A traced loop whose body records nothing would only repeat the same state,
                    // so it stops after the first pass that adds no snapshot.
                    int traceCountBefore = _traceMode ? _trace!.Count : 0;
                    await ExecuteChildrenAsync(instruction.Children, ct);

                    if (!_traceMode)
                    {
                        await Task.Delay(LoopTickMs, ct);
                        OnVisualStep?.Invoke();
                    }
                    else if (_trace!.Count == traceCountBefore)
                        break; // body recorded no snapshot — nothing new to record
                    whileIterations++;
                }
                break;
            }

            case InstructionType.For:
                // Execute children 'repeat' times, with per-iteration visual feedback (real-time mode)
                int iterations = ResolveValue(instruction, instruction.RepeatCount);
                // Math.Min(100, 500) is 100, so a repeat count of 250 runs 100 times; zero or
                // negative counts skip the body.
                if (iterations > System.Math.Min(MaxLoopIterations, 500)) iterations = System.Math.Min(MaxLoopIterations, 500);

                for (int i = 0; i < iterations; i++)
                {
                    ct.ThrowIfCancellationRequested();

                    // Exit early if trace limit reached
                    if (_traceMode && _trace!.Count >= TraceCap)
                        break;

                    // Execute child instructions (e.g., digital write inside loop)
                    await ExecuteChildrenAsync(instruction.Children, ct);

                    // Per-iteration visual feedback in real-time mode only
                    if (!_traceMode)
                    {
                        await Task.Delay(LoopTickMs, ct);
                        OnVisualStep?.Invoke();
                    }
                }
                break;

            case InstructionType.MotorControl:
                // Set the direction pins first, then the PWM speed on the enable pin.
                if (instruction.MotorIn1Pin == null || instruction.MotorIn2Pin == null || instruction.MotorEnaPin == null)
                    break;

                PinState in1, in2;
                // Any direction string other than Forward or Backward, including null, drives both
                // inputs LOW, which stops the motor.
                switch (instruction.MotorDirection)
                {
                    case "Forward":  in1 = PinState.High; in2 = PinState.Low; break;
                    case "Backward": in1 = PinState.Low;  in2 = PinState.High; break;
                    default:          in1 = PinState.Low;  in2 = PinState.Low; break; // Stop
                }
                _arduino.DigitalWrite(instruction.MotorIn1Pin, in1);
                _arduino.DigitalWrite(instruction.MotorIn2Pin, in2);
                // Speed is clamped rather than wrapped as in AnalogWrite: 300 becomes 255 and -20
                // becomes 0. A speed of 200 gives a duty of about 0.784, shown as 78 percent on
                // the driver channel.
                int motorSpeed = Math.Clamp(ResolveValue(instruction, instruction.MotorSpeed), 0, 255);
                float motorBrightness = Math.Clamp(motorSpeed / 255f, 0f, 1f);
                PinState motorState = motorSpeed > 0 ? PinState.High : PinState.Low;
                _arduino.DigitalWrite(instruction.MotorEnaPin, motorState);
                // Keeping the duty on the enable pin lets ApplyPwmBrightnessForPin set the driver
                // channel speed on every refresh.
                _pwmOverrides[instruction.MotorEnaPin] = motorBrightness;
                PropagateAndRefresh();
                break;

            case InstructionType.ServoWrite:
                // Map angle 0-180 to a 0.0-1.0 duty
                if (instruction.ServoPin == null)
                    break;
                int servoAngle = ResolveValue(instruction, instruction.ServoAngle);
                // Example: 90 degrees gives a duty of 0.5, which ApplyPwmBrightnessForPin turns
                // back into a 90 degree servo angle. 0 degrees gives duty 0, a LOW pin and an
                // inactive servo; 270 is clamped to 180.
                float servoBrightness = Math.Clamp(Math.Clamp(servoAngle, 0, 180) / 180f, 0f, 1f);
                PinState servoState = servoBrightness > 0f ? PinState.High : PinState.Low;
                _arduino.DigitalWrite(instruction.ServoPin, servoState);
                _pwmOverrides[instruction.ServoPin] = servoBrightness;
                PropagateAndRefresh();
                break;

            case InstructionType.RgbWrite:
                // Map 0-255 to a 0.0-1.0 duty per color channel; a channel pin is HIGH while its value is above 0.
                void writeRgbChannel(string? pin, int value)
                {
                    if (pin == null) return;
                    float brightness = Math.Clamp(value / 255f, 0f, 1f);
                    _arduino.DigitalWrite(pin, value > 0 ? PinState.High : PinState.Low);
                    _pwmOverrides[pin] = brightness;
                }

                // All three channels are written before a single refresh, so the LED changes
                // colour in one step.
                writeRgbChannel(instruction.RgbRedPin, instruction.RgbRedValue);
                writeRgbChannel(instruction.RgbGreenPin, instruction.RgbGreenValue);
                writeRgbChannel(instruction.RgbBluePin, instruction.RgbBlueValue);
                PropagateAndRefresh();
                break;

            // === Serial IO ===

            case InstructionType.SerialRead:
                // Pops and logs one queued line; conditions read the last value via _serialLastValue.
                if (_serialInputQueue.TryDequeue(out string? rxLine))
                    SerialDataSent?.Invoke($"RX: {rxLine}\n");
                break;

            case InstructionType.SerialPrint:
                string txLine;
                // Prints a pin reading when one is requested and a pin is named, otherwise the
                // message text; a null message prints as empty text.
                if (instruction.SerialPrintPin && instruction.SerialPin != null)
                {
                    // ReadValue gives 0 or 1 for D pins in real time, and GetAnalogValue readings
                    // for every other case.
                    int val = ReadValue(instruction.SerialPin);
                    txLine = val.ToString();
                }
                else
                {
                    txLine = instruction.SerialMessage ?? "";
                }
                if (instruction.SerialNewline) txLine += "\n";
                SerialDataSent?.Invoke(txLine);
                break;

            // === Bluetooth IO (same shape as Serial IO, tagged [BT]) ===
            case InstructionType.BluetoothRead:
                // Shares _serialInputQueue with SerialRead, so serial and Bluetooth reads consume
                // the same lines.
                if (_serialInputQueue.TryDequeue(out string? btRxLine))
                    SerialDataSent?.Invoke($"[BT] RX: {btRxLine}\n");
                break;

            case InstructionType.BluetoothPrint:
                string btTx;
                if (instruction.SerialPrintPin && instruction.SerialPin != null)
                {
                    int val = ReadValue(instruction.SerialPin);
                    btTx = val.ToString();
                }
                else
                {
                    btTx = instruction.SerialMessage ?? "";
                }
                if (instruction.SerialNewline) btTx += "\n";
                // The tag is added after the newline, so it appears once at the start of the
                // output.
                SerialDataSent?.Invoke($"[BT] {btTx}");
                break;

            case InstructionType.UltrasonicRead:
            {
                string? trigName = instruction.UltrasonicTrigPin, echoName = instruction.UltrasonicEchoPin;
                if (trigName == null || echoName == null) break;
                // With deterministic trace inputs the distance is fixed, and no trigger pulse,
                // sensor lookup or _lastUsEcho update takes place.
                if (_traceMode && _traceDeterministicInputs)
                {
                    _ultrasonicDistanceCm = TraceInputActive("ULTRASONIC") ? TraceUltraActiveCm : TraceUltraIdleCm;
                    break;
                }
                Pin? trig = _arduino.Pins.FirstOrDefault(p => p.Name == trigName);
                if (trig != null)
                {
                    // Short trigger pulse: HIGH, wait, LOW.
                    trig.Mode = PinMode.Output;
                    trig.State = PinState.High;
                    PropagateAndRefresh();
                    // Inside Trace this 1 ms delay is waited on synchronously through GetResult;
                    // it is the only await that blocks there.
                    await Task.Delay(1, ct);
                    trig.State = PinState.Low;
                }

                // The sensor wired to the echo pin reports the distance; an obstacle on the board overrides it.
                UltrasonicSensor? us = UltrasonicOnEcho(echoName);
                int cm = us?.DistanceCm ?? 0;
                if (us != null)
                    foreach (Component c in _components)
                        if (c is ObstacleTarget obstacleTarget) { cm = obstacleTarget.DistanceCm; break; }
                if (cm > 0 && us != null) us.DistanceCm = cm;
                // Remembering the echo pin makes later plain ULTRASONIC reads use this sensor.
                _lastUsEcho = echoName;
                _ultrasonicDistanceCm = cm;
                PropagateAndRefresh();
                break;
            }

            case InstructionType.SetVariable:
                // Set a named variable to a numeric value (literal or pin reading)
                if (instruction.VariableName == null) break;
                // A literal VariableValue is taken as it is, without going through ResolveValue.
                int setValue = instruction.VariableFromPin && instruction.VariableSourcePin != null
                    ? ReadValue(instruction.VariableSourcePin)
                    : instruction.VariableValue;
                _variables[instruction.VariableName] = setValue;
                break;

            case InstructionType.AnalogRead:
                // Read analog value from pin and store it in a variable
                if (instruction.PinName == null || instruction.VariableName == null) break;
                // Uses GetAnalogValue, so a digital pin with no analog source reads 1023 when HIGH
                // and 0 otherwise; a trace with deterministic inputs gives 100 or 900.
                int readValue = GetAnalogValue(instruction.PinName);
                _variables[instruction.VariableName] = readValue;

                // Emit analogPinRead event for UI plot/display
                AnalogPinRead?.Invoke(instruction.PinName, readValue);

                break;

            case InstructionType.ChangeVariable:
                // Add/subtract from an existing variable
                if (instruction.VariableName == null) break;
                // A missing variable starts at 0, and a negative VariableValue subtracts. Example:
                // x = 5 changed by -2 gives 3.
                _variables.TryGetValue(instruction.VariableName, out int currentVal);
                _variables[instruction.VariableName] = currentVal + instruction.VariableValue;
                break;

            case InstructionType.DefineFunction:
                // Store function children in functions dictionary keyed by function name
                if (instruction.FunctionName == null) break;
                // A later definition with the same name replaces the earlier body.
                _functions[instruction.FunctionName] = instruction.Children;
                break;

            case InstructionType.CallFunction:
                // Execute stored function body if it exists
                if (instruction.FunctionName == null || !_functions.TryGetValue(instruction.FunctionName, out var functionBody))
                    break;
                // The body takes no parameters and shares the global variables. In step mode the
                // call itself does not pause, but each instruction inside it does.
                await ExecuteChildrenAsync(functionBody, ct);
                break;

            case InstructionType.LcdPrint:
                // Only the first LcdDisplay in the component list is used; without one the block
                // does nothing.
                Models.Components.LcdDisplay? lcd = _components.OfType<Models.Components.LcdDisplay>().FirstOrDefault();
                if (lcd == null) break;
                string lcdText;
                if (instruction.LcdPrintVar && instruction.LcdVarName != null)
                {
                    // A variable that was never set prints as 0.
                    _variables.TryGetValue(instruction.LcdVarName, out int varVal);
                    lcdText = varVal.ToString();
                }
                else
                {
                    lcdText = instruction.LcdText;
                }
                lcd.Print(instruction.LcdRow, instruction.LcdCol, lcdText);
                OnVisualStep?.Invoke();
                break;

            case InstructionType.LcdClear:
                Models.Components.LcdDisplay? lcdClear = _components.OfType<Models.Components.LcdDisplay>().FirstOrDefault();
                lcdClear?.Clear();
                OnVisualStep?.Invoke();
                break;

            case InstructionType.LcdBacklight:
                Models.Components.LcdDisplay? lcdBl = _components.OfType<Models.Components.LcdDisplay>().FirstOrDefault();
                if (lcdBl == null) break;
                lcdBl.BacklightOn = instruction.LcdBacklightOn;
                OnVisualStep?.Invoke();
                break;

            case InstructionType.LcdSetFont:
                Models.Components.LcdDisplay? lcdFont = _components.OfType<Models.Components.LcdDisplay>().FirstOrDefault();
                if (lcdFont == null) break;
                // Sizes below 6 or above 48 are clamped into that range.
                lcdFont.FontSize = Math.Clamp(instruction.LcdFontSize, 6f, 48f);
                lcdFont.FontColor = instruction.LcdFontColor;
                OnVisualStep?.Invoke();
                break;

            case InstructionType.LcdSetCursor:
                Models.Components.LcdDisplay? lcdCursor = _components.OfType<Models.Components.LcdDisplay>().FirstOrDefault();
                if (lcdCursor != null)
                {
                    // Keeps the cursor inside a 4-row by 20-column grid: row 5 becomes 3 and
                    // column -1 becomes 0.
                    lcdCursor.CursorRow = Math.Clamp(instruction.LcdRow, 0, 3);
                    lcdCursor.CursorCol = Math.Clamp(instruction.LcdCol, 0, 19);
                    OnVisualStep?.Invoke();
                }
                break;
        }

        // Step-through mode: pause after every instruction except control-flow wrappers,
        // whose children are already stepped one by one.
        if (StepMode && !_traceMode)
        {
            InstructionType t = instruction.Type;
            bool isControlFlowWrapper = t is InstructionType.If or InstructionType.While
                or InstructionType.While2 or InstructionType.For or InstructionType.CallFunction;
            if (!isControlFlowWrapper)
            {
                // Refreshes, then waits on the gate until ContinueStep releases it; cancelling
                // while waiting throws OperationCanceledException, which ends the run.
                OnVisualStep?.Invoke();
                await Task.Yield();
                await _stepGate.WaitAsync(ct);
            }
        }
    }

    /// <summary>
    /// The gate holds at most one permit, so releasing only when it is empty avoids
    /// SemaphoreFullException. A click while nothing is waiting leaves one permit, which lets the
    /// next step pass at once.
    /// </summary>
    public void ContinueStep()
    {
        if (_stepGate.CurrentCount == 0)
            _stepGate.Release();
    }

    /// <summary>
    /// Cancellation is checked between children, and one refresh after the whole list settles
    /// outputs, even when the list is empty.
    /// </summary>
    private async Task ExecuteChildrenAsync(List<CodeInstruction> children, CancellationToken ct)
    {
        foreach (CodeInstruction child in children)
        {
            ct.ThrowIfCancellationRequested();
            await ExecuteInstructionAsync(child, ct);
        }
        PropagateAndRefresh();
    }

    /// <summary>
    /// PropagateAll is one pass over the wire list, so two propagate-and-update rounds let a level
    /// cross a chain such as pin, resistor, LED. Driver outputs and PWM duties are applied last, so
    /// they override what plain propagation wrote.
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

    // Copies each motor driver's output levels onto whatever is wired to them, then updates the motors.
    private void PropagateDriverOutputs()
    {
        // For each L298 output, the state is pushed to whichever end of a wire is not the output
        // itself.
        foreach (L298Driver driver in _components.OfType<L298Driver>())
        {
            foreach (Pin output in new[] { driver.OUT1, driver.OUT2, driver.OUT3, driver.OUT4 })
            {
                foreach (Connection conn in _connections)
                {
                    Pin? other = null;
                    if (conn.SourcePin == output) other = conn.TargetPin;
                    else if (conn.TargetPin == output) other = conn.SourcePin;
                    if (other != null) other.State = output.State;
                }
            }
        }
        // Motors are updated only after every driver's outputs have been copied, so each motor
        // sees both of its input levels.
        foreach (DcMotor motor in _components.OfType<DcMotor>())
            motor.Update();
    }

    /// <summary>
    /// Example: with UseVariableForValue set and speed = 120, a ValueVariableName of speed returns
    /// 120. A name that was never set returns 0; otherwise the block's literal is used.
    /// </summary>
    private int ResolveValue(CodeInstruction instruction, int literal)
    {
        if (!instruction.UseVariableForValue || instruction.ValueVariableName == null)
            return literal;
        _variables.TryGetValue(instruction.ValueVariableName, out int value);
        return value;
    }

    // Puts the physical pins a condition reads into input mode before it is evaluated.
    private void PrepareConditionPin(CodeInstruction instruction)
    {
        if (_arduino == null) return;

        if (!IsVirtualConditionPin(instruction.ConditionPin))
            SettleConditionPin(instruction.ConditionPin);

        // Second and extra pins are settled only under a logic operator, matching which pins
        // EvaluateCondition actually reads.
        if (instruction.LogicOp != LogicOperator.None && !IsVirtualConditionPin(instruction.Condition2Pin))
            SettleConditionPin(instruction.Condition2Pin);

        if (instruction.LogicOp != LogicOperator.None && instruction.Condition2Pin != null)
            foreach (ConditionTerm cterm in instruction.ExtraConditions)
            {
                if (cterm.LogicOp == LogicOperator.None) continue;
                if (IsVirtualConditionPin(cterm.Pin))
                    continue; // GP_/SERIAL/ULTRASONIC/VAR: pins aren't physical — leave their mode alone
                SettleConditionPin(cterm.Pin);
            }
    }

    private static bool IsVirtualConditionPin(string? p) =>
        p is "SERIAL" or "ULTRASONIC" || IsUsPin(p) || IsGamepadPin(p) || IsLinePin(p) ||
        (p?.StartsWith("VAR:", StringComparison.Ordinal) ?? false);

    // A digital pin used in a condition becomes an input unless it already has a pull-up.
    private void SettleConditionPin(string? name)
    {
        // Analog pins and pins already set to INPUT_PULLUP keep their mode, so a condition never
        // removes a pull-up; unknown names are ignored.
        if (name == null) return;
        Pin? pin = _arduino!.Pins.FirstOrDefault(p => p.Name == name);
        if (pin != null && pin.Type == PinType.Digital && pin.Mode != PinMode.InputPullup)
            pin.Mode = PinMode.Input;
    }

    private bool EvaluateCondition(CodeInstruction instruction)
    {
        // True when every active extra term reads a virtual channel; inactive or pinless terms are
        // ignored.
        bool ExtrasVirtual(CodeInstruction ins)
        {
            foreach (ConditionTerm term in ins.ExtraConditions)
                if (term.LogicOp != LogicOperator.None && term.Pin != null && !IsVirtualConditionPin(term.Pin))
                    return false;
            return true;
        }

        if (instruction.ConditionPin == null) return false;

        // Conditions built only from virtual channels can be checked without a board; any physical
        // pin makes the result false while _arduino is null.
        bool allVirtual = IsVirtualConditionPin(instruction.ConditionPin) &&
            (instruction.LogicOp == LogicOperator.None || instruction.Condition2Pin == null ||
             IsVirtualConditionPin(instruction.Condition2Pin) && ExtrasVirtual(instruction));
        if (!allVirtual && _arduino == null) return false;

        // Terms are combined strictly left to right with no AND-over-OR precedence: A OR B AND C
        // is evaluated as (A OR B) AND C.
        bool first = EvaluateSingle(instruction.ConditionPin, instruction.ConditionOp, instruction.ConditionState, instruction.ConditionValue);
        if (instruction.LogicOp == LogicOperator.None || instruction.Condition2Pin == null)
            return first;

        // The second term and each extra term are always evaluated, even once the result is
        // already decided.
        bool second = EvaluateSingle(instruction.Condition2Pin, instruction.Condition2Op, instruction.Condition2State, instruction.Condition2Value);
        bool combined = instruction.LogicOp == LogicOperator.And ? first && second : first || second;
        foreach (ConditionTerm term in instruction.ExtraConditions)
        {
            if (term.LogicOp == LogicOperator.None || term.Pin == null) continue;
            bool termResult = EvaluateSingle(term.Pin, term.Op, term.State, term.Value);
            combined = term.LogicOp == LogicOperator.And ? combined && termResult : combined || termResult;
        }
        return combined;
    }

    private bool EvaluateSingle(string pinName, ConditionOperator op, PinState digitalState, int analogThreshold)
    {
        // An operator not listed compares as false.
        bool Compare(int value) => op switch
        {
            ConditionOperator.Equal => value == analogThreshold,
            ConditionOperator.NotEqual => value != analogThreshold,
            ConditionOperator.Greater => value > analogThreshold,
            ConditionOperator.Less => value < analogThreshold,
            ConditionOperator.GreaterOrEqual => value >= analogThreshold,
            ConditionOperator.LessOrEqual => value <= analogThreshold,
            _ => false
        };

        // Example: VAR:speed reads the variable speed; an unset variable reads 0.
        if (pinName.StartsWith("VAR:", StringComparison.Ordinal))
        {
            _variables.TryGetValue(pinName.Substring(4), out int varValue);
            return Compare(varValue);
        }

        if (pinName == "SERIAL")
            return Compare(_serialLastValue);

        if (IsUsPin(pinName))
            return Compare(ReadNamedUltrasonic(pinName));

        if (pinName == "ULTRASONIC")
        {
            // Fixed trace distances apply here only when inputOverrides were passed to Trace;
            // otherwise the live sensor distance is read, even in a deterministic trace.
            int distance = _traceMode && _traceDeterministicInputs && _traceInputOverrides != null
                ? (TraceInputActive("ULTRASONIC") ? TraceUltraActiveCm : TraceUltraIdleCm)
                : CurrentUltrasonicCm();
            _ultrasonicDistanceCm = distance;
            return Compare(distance);
        }

        if (IsLinePin(pinName))
            return Compare(ReadLinePin(pinName));

        // In a trace only the focus channel reads 1, and with no focus every GP_ channel reads 0;
        // live gamepad state is ignored.
        if (IsGamepadPin(pinName))
            return Compare(_traceMode ? (pinName == _traceGamepadFocus ? 1 : 0) : _gamepadState.GetValueOrDefault(pinName));

        Pin? pin = _arduino?.Pins.FirstOrDefault(p => p.Name == pinName);
        if (pin == null) return false;

        // Ordered operators force an analog read even on a digital pin: a HIGH digital pin with no
        // analog source reads 1023, so D2 > 500 is true.
        if (pin.Type == PinType.Analog ||
            op is ConditionOperator.Greater or ConditionOperator.Less or ConditionOperator.GreaterOrEqual or ConditionOperator.LessOrEqual)
            return Compare(GetAnalogValue(pinName));

        PinState state = pin.State;
        // Example: an INPUT_PULLUP pin reads HIGH when idle and LOW when active, while a plain
        // INPUT pin reads LOW when idle and HIGH when active.
        if (_traceMode && _traceDeterministicInputs && pin.Mode is PinMode.Input or PinMode.InputPullup)
        {
            // An active input reads the opposite of its idle rail.
            bool pullup = pin.Mode == PinMode.InputPullup;
            state = TraceInputActive(pinName) != pullup ? PinState.High : PinState.Low;
        }

        // NotEqual inverts the match; every other operator that reaches this line tests equality.
        return op == ConditionOperator.NotEqual ? state != digitalState : state == digitalState;
    }

    // Digital pins read 0/1 in real time; everything else goes through GetAnalogValue.
    private int ReadValue(string pinName)
    {
        // Only names made of D followed by a digit read as 0 or 1 here. In a trace they go through
        // GetAnalogValue, which with deterministic inputs returns 100 or 900.
        if (!_traceMode && pinName.Length >= 2 && pinName[0] == 'D' && char.IsDigit(pinName[1]))
        {
            Pin? pin = _arduino?.Pins.FirstOrDefault(x => x.Name == pinName);
            if (pin != null && pin.Type != PinType.Analog)
                return pin.State == PinState.High ? 1 : 0;
        }
        return GetAnalogValue(pinName);
    }

    private int GetAnalogValue(string pinName)
    {
        if (pinName.StartsWith("VAR:", StringComparison.Ordinal))
        {
            _variables.TryGetValue(pinName.Substring(4), out int varValue);
            return varValue;
        }

        if (IsGamepadPin(pinName))
            return _traceMode ? (pinName == _traceGamepadFocus ? 1 : 0) : _gamepadState.GetValueOrDefault(pinName);

        if (IsLinePin(pinName))
            return ReadLinePin(pinName);

        if (IsUsPin(pinName))
            return ReadNamedUltrasonic(pinName);

        if (pinName == "ULTRASONIC")
        {
            int distance = _traceMode && _traceDeterministicInputs
                ? (TraceInputActive("ULTRASONIC") ? TraceUltraActiveCm : TraceUltraIdleCm)
                : CurrentUltrasonicCm();
            _ultrasonicDistanceCm = distance;
            return distance;
        }

        // A name that is not on the board reads 0.
        Pin? pin = _arduino?.Pins.FirstOrDefault(p => p.Name == pinName);
        if (pin == null) return 0;

        // Deterministic trace values replace the wiring for any physical pin, whether it is an
        // input or an output.
        if (_traceMode && _traceDeterministicInputs)
            return TraceInputActive(pinName) ? TraceAnalogActive : TraceAnalogIdle;

        // The first analog source wired to the pin supplies the reading.
        foreach (Connection conn in _connections)
        {
            Pin? other = null;
            if (conn.TargetPin == pin) other = conn.SourcePin;
            else if (conn.SourcePin == pin) other = conn.TargetPin;
            if (other == null) continue;

            foreach (Component c in _components)
            {
                // For each wired partner, components are searched in list order and the first
                // matching analog source wins.
                if (c is Potentiometer pot && pot.Pins.Contains(other)) return pot.Value;
                if (c is LightSensor light && light.Pins.Contains(other)) return light.AnalogValue;
                if (c is SmokeSensor smoke && smoke.Pins.Contains(other)) return smoke.AnalogValue;
                if (c is QtrSensor qtr)
                {
                    int index = qtr.IndexOf(other);
                    // An unpowered QTR array reads 0 on every channel.
                    if (index >= 0) return qtr.Powered ? qtr.Raw(index) : 0;
                }
            }
        }

        // Fallback for pins with no analog source: HIGH reads 1023, while LOW or floating reads 0.
        return pin.State == PinState.High ? 1023 : 0;
    }

    private void ReapplyAllPwmBrightness()
    {
        // Called from UpdateAll and PropagateAndRefresh, so each stored duty is written after the
        // components' own updates.
        foreach (var kv in _pwmOverrides)
            ApplyPwmBrightnessForPin(kv.Key, kv.Value);
    }

    // Applies a pin's PWM duty to every output device wired to it.
    private void ApplyPwmBrightnessForPin(string pinName, float brightness)
    {
        // Pin names not on the board are skipped.
        Pin? pin = _arduino?.Pins.FirstOrDefault(p => p.Name == pinName);
        if (pin == null) return;

        foreach (Connection conn in _connections)
        {
            Pin? other = null;
            if (conn.SourcePin == pin) other = conn.TargetPin;
            else if (conn.TargetPin == pin) other = conn.SourcePin;
            if (other == null) continue;

            foreach (Component c in _components)
            {
                // Every component at the far end of every wire on the pin receives the duty, so
                // one pin can drive several devices.
                if (c is Led led && c.Pins.Contains(other))
                    led.Brightness = Math.Clamp(brightness, 0f, 1f);

                if (c is RgbLed rgb && rgb.Pins.Contains(other))
                {
                    float channel = Math.Clamp(brightness, 0f, 1f);
                    if (other == rgb.RedPin) rgb.RedBrightness = channel;
                    if (other == rgb.GreenPin) rgb.GreenBrightness = channel;
                    if (other == rgb.BluePin) rgb.BlueBrightness = channel;
                }

                if (c is ServoMotor servo && c.Pins.Contains(other))
                {
                    // Example: duty 0.25 sets the servo to 45 degrees; duty 0 marks it inactive at
                    // angle 0.
                    servo.IsActive = brightness > 0f;
                    servo.Angle = Math.Clamp(brightness * 180f, 0f, 180f);
                }

                if (c is DcMotor motor && c.Pins.Contains(other))
                {
                    // Example: duty 0.6 gives 60 percent. The plus terminal spins the motor
                    // forward, the minus terminal backward, and duty 0 stops it.
                    int speed = (int)Math.Round(brightness * 100f);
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

                if (c is L298Driver driver && c.Pins.Contains(other))
                {
                    int speed = (int)Math.Round(brightness * 100f);
                    // The enable duty sets the channel speed, and duty 0 also marks the channel
                    // stopped. The speed is then pushed to motors wired to that channel's outputs:
                    // OUT1 and OUT2 for channel A, OUT3 and OUT4 for channel B.
                    if (other == driver.ENA)
                    {
                        driver.MotorASpeed = speed;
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

                // Example: duty 0.5 gives 100 + 2450 = 2550 Hz, and duty 1 gives 5000 Hz; a zero
                // duty leaves the last frequency in place.
                if (c is Buzzer buzzer && c.Pins.Contains(other) && brightness > 0f)
                    buzzer.FrequencyHz = 100 + (int)(brightness * 4900f);
            }
        }
    }

    /// <summary>
    /// Sets the speed on every DcMotor wired to either output. A speed of 0 also stops the motor;
    /// other speeds leave its spin direction as it is.
    /// </summary>
    private void SetSpeedOnConnectedDcMotors(Pin out1, Pin out2, DcMotorState motorState, int speedPercent)
    {
        Pin[] outputs = { out1, out2 };
        foreach (Connection conn in _connections)
        {
            Pin? other = null;
            if (Array.IndexOf(outputs, conn.SourcePin) >= 0) other = conn.TargetPin;
            else if (Array.IndexOf(outputs, conn.TargetPin) >= 0) other = conn.SourcePin;
            if (other == null) continue;

            foreach (Component c in _components)
            {
                if (c is DcMotor motor && c.Pins.Contains(other))
                {
                    motor.SpeedPercent = speedPercent;
                    if (speedPercent == 0) motor.SpinState = DcMotorState.Stopped;
                }
            }
        }
    }

    /// <summary>
    /// Integer arithmetic truncates and does not clamp: 512 from 0..1023 to 0..255 gives 130560 /
    /// 1023 = 127, and 2000 gives 498. An empty input range returns toLow instead of dividing by
    /// zero.
    /// </summary>
    private static int MapRange(int value, int fromLow, int fromHigh, int toLow, int toHigh)
    {
        if (fromHigh == fromLow) return toLow;
        return (value - fromLow) * (toHigh - toLow) / (fromHigh - fromLow) + toLow;
    }

    // Ultrasonic reading for a "US:<trig>:<echo>" pin.
    private int ReadNamedUltrasonic(string pin)
    {
        // Deterministic traces use the single ULTRASONIC channel for every named sensor, so all of
        // them read the same fixed distance.
        if (_traceMode && _traceDeterministicInputs) return TraceInputActive("ULTRASONIC") ? TraceUltraActiveCm : TraceUltraIdleCm;
        if (!TryParseUsPin(pin, out _, out string echoPin)) return 0;
        UltrasonicSensor? us = UltrasonicOnEcho(echoPin);
        // With no sensor on the echo pin the result is 0, even when an obstacle is on the board.
        if (us == null) return 0;
        // An obstacle on the board overrides the sensor's own distance.
        foreach (Component c in _components)
            if (c is ObstacleTarget obstacleTarget)
                return obstacleTarget.DistanceCm;
        return us.DistanceCm;
    }

    /// <summary>
    /// Returns the first UltrasonicSensor that owns a pin at the far end of any wire on the echo
    /// pin; returns null for unknown names or unwired pins.
    /// </summary>
    private UltrasonicSensor? UltrasonicOnEcho(string? echoName)
    {
        // Resolve which sensor this echo pin belongs to via the connection graph.
        Pin? echoPin = echoName is null ? null : _arduino?.Pins.FirstOrDefault(p => p.Name == echoName);
        if (echoPin == null) return null;
        foreach (Connection conn in _connections)
        {
            Pin? other = conn.TargetPin == echoPin ? conn.SourcePin : conn.SourcePin == echoPin ? conn.TargetPin : null;
            if (other == null) continue;
            foreach (Component c in _components)
                if (c is UltrasonicSensor u && u.Pins.Contains(other)) return u;
        }
        return null;
    }

    private int CurrentUltrasonicCm()
    {
        // Priority: the sensor on the last echo pin used by UltrasonicRead (0 if that pin no
        // longer reaches a sensor), then the first sensor in the list, then the cached distance.
        // Obstacles are not consulted here.
        if (_lastUsEcho != null)
            return UltrasonicOnEcho(_lastUsEcho)?.DistanceCm ?? 0;
        foreach (Component c in _components)
            if (c is UltrasonicSensor us) return us.DistanceCm;
        return _ultrasonicDistanceCm;
    }

    // Resolves one input for an active Trace(): a per-channel override wins when one
    // is set, otherwise the trace-wide inputsActive flag applies.
    private bool TraceInputActive(string channel)
    {
        // Every channel consulted is recorded even when an override decides it, so
        // LastTraceInputChannels lists each input the program touched.
        LastTraceInputChannels.Add(channel);
        return _traceInputOverrides != null && _traceInputOverrides.TryGetValue(channel, out bool overrideVal)
            ? overrideVal
            : _traceInputsActive;
    }

    public void SendSerialInput(string text)
    {
        // Gamepad lines update _gamepadState only; they never reach the queue or _serialLastValue.
        if (TryParseGamepadLine(text, out var gp))
        {
            foreach (var (key, value) in gp) _gamepadState[key] = value;
            return;
        }
        _serialInputQueue.Enqueue(text);
        // Example: " 42 " stores 42 and "hello" stores 0; the untrimmed text is what gets queued.
        _serialLastValue = int.TryParse(text.Trim(), out int v) ? v : 0;
    }

    // Gamepad lines: "GP,<up>,<left>,<right>,<down>,<triangle>,<circle>,<cross>,<square>,<start>,<select>,<x>,<y>".
    // GP_ANGLE and GP_RADIAL are derived from the stick X/Y. Any other line is treated as ordinary serial input.
    private static bool TryParseGamepadLine(string text, out Dictionary<string, int> values)
    {
        values = new Dictionary<string, int>();
        string trimmed = text.Trim();
        // The prefix test ignores case, so a line starting "gp," is accepted too.
        if (!trimmed.StartsWith("GP,", StringComparison.OrdinalIgnoreCase)) return false;
        string[] fields = trimmed.Split(',');
        // At least twelve values must follow the prefix; any extra fields are ignored.
        if (fields.Length - 1 < GamepadFieldOrder.Length) return false;
        for (int i = 0; i < GamepadFieldOrder.Length; i++)
        {
            // A single non-integer field rejects the whole line, which is then treated as plain
            // serial input.
            if (!int.TryParse(fields[i + 1].Trim(), out int v)) return false;
            values[GamepadFieldOrder[i]] = v;
        }
        int gx = values["GP_X"], gy = values["GP_Y"];
        // Example: X 0, Y 100 gives 90; X -100, Y 0 gives 180; X 0, Y -50 gives -90, which becomes
        // 270.
        int angle = (int)(Math.Atan2(gy, gx) * 180.0 / Math.PI);
        if (angle < 0) angle += 360;
        values["GP_ANGLE"] = angle;
        // Example: X 60, Y 80 gives 100; X 100, Y 100 gives 141, capped at 100.
        values["GP_RADIAL"] = Math.Min(100, (int)Math.Sqrt(gx * (double)gx + gy * (double)gy));
        return true;
    }

    public void ClearSerialInput()
    {
        _serialInputQueue.Clear();
        _serialLastValue = 0;
        // Every gamepad key returns to 0, including GP_ANGLE and GP_RADIAL; the line-array
        // readings are not touched.
        foreach (string key in _gamepadState.Keys.ToList()) _gamepadState[key] = 0;
    }

    public void RemoveComponent(Component c)
    {
        _components.Remove(c);
        // Clearing the reference makes each run method fail with "No Arduino in circuit" until
        // AddArduino is called again.
        if (c == _arduino) _arduino = null;
    }

    public void Reset()
    {
        IsRunning = false;
        _components.Clear();           // All components (Arduino + circuit)
        _connections.Clear();
        _arduino = null;
        _pwmOverrides.Clear();
        _serialInputQueue.Clear();     // Serial buffer
        _serialLastValue = 0;
        _ultrasonicDistanceCm = 0;
        // Keys are copied to a list first because writing a value while enumerating the
        // dictionary's Keys would throw.
        foreach (string key in _gamepadState.Keys.ToList()) _gamepadState[key] = 0; // Gamepad state
        _variables.Clear();            // Variables dictionary
        _lastUsEcho = null;            // Ultrasonic sensor memory
        _functions.Clear();            // User-defined functions
        NotifyStateChanged();
    }

    public ArduinoUno AddArduino(bool nano = false)
    {
        _arduino = new ArduinoUno(nano) { X = 50, Y = 80 };
        _components.Add(_arduino);
        return _arduino;
    }

    /// <summary>
    /// Each Add method below creates a component at the given canvas position, appends it to
    /// _components and returns it; list order decides which instance first-match lookups find.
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
        var btn = new Button { X = x, Y = y };
        _components.Add(btn);
        return btn;
    }

    public Resistor AddResistor(double x = 300, double y = 200)
    {
        var r = new Resistor { X = x, Y = y };
        _components.Add(r);
        return r;
    }

    public Potentiometer AddPotentiometer(double x = 300, double y = 200)
    {
        var p = new Potentiometer { X = x, Y = y };
        _components.Add(p);
        return p;
    }

    public Buzzer AddBuzzer(double x = 300, double y = 200)
    {
        var b = new Buzzer { X = x, Y = y };
        _components.Add(b);
        return b;
    }

    public ServoMotor AddServo(double x = 300, double y = 200)
    {
        var s = new ServoMotor { X = x, Y = y };
        _components.Add(s);
        return s;
    }

    public SmokeSensor AddSmokeSensor(double x = 300, double y = 200)
    {
        var s = new SmokeSensor { X = x, Y = y };
        _components.Add(s);
        return s;
    }

    public QtrSensor AddQtrSensor(double x = 300, double y = 200)
    {
        var q = new QtrSensor { X = x, Y = y };
        _components.Add(q);
        return q;
    }

    public LightSensor AddLightSensor(double x = 300, double y = 200)
    {
        var s = new LightSensor { X = x, Y = y };
        _components.Add(s);
        return s;
    }

    public DcMotor AddDcMotor(double x = 300, double y = 200)
    {
        // These components take float coordinates in their constructors instead of X/Y
        // initialisers, so the doubles are narrowed.
        var m = new DcMotor((float)x, (float)y);
        _components.Add(m);
        return m;
    }

    public L298Driver AddL298Driver(double x = 300, double y = 200)
    {
        var d = new L298Driver((float)x, (float)y);
        _components.Add(d);
        return d;
    }

    public InfraredSensor AddInfraredSensor(double x = 300, double y = 200)
    {
        var s = new InfraredSensor((float)x, (float)y);
        _components.Add(s);
        return s;
    }

    public UltrasonicSensor AddUltrasonicSensor(double x = 300, double y = 200)
    {
        var s = new UltrasonicSensor((float)x, (float)y);
        _components.Add(s);
        return s;
    }

    public ObstacleTarget AddObstacleTarget(double x = 300, double y = 200)
    {
        var t = new ObstacleTarget { X = x, Y = y };
        _components.Add(t);
        return t;
    }

    public Battery9V AddBattery9V(double x = 300, double y = 200)
    {
        var b = new Battery9V { X = x, Y = y };
        _components.Add(b);
        return b;
    }

    public MiniBreadboard AddMiniBreadboard(double x = 300, double y = 200)
    {
        var m = new MiniBreadboard { X = x, Y = y };
        _components.Add(m);
        return m;
    }

    public DhtSensor AddDhtSensor(double x = 300, double y = 200)
    {
        var d = new DhtSensor((float)x, (float)y);
        _components.Add(d);
        return d;
    }

    public RelayModel AddRelay(double x = 300, double y = 200)
    {
        var r = new RelayModel((float)x, (float)y);
        _components.Add(r);
        return r;
    }

    public AcLampModel AddAcLamp(double x = 300, double y = 200)
    {
        var a = new AcLampModel((float)x, (float)y);
        _components.Add(a);
        return a;
    }

    public LcdDisplay AddLcdDisplay(double x = 300, double y = 200)
    {
        var d = new LcdDisplay((float)x, (float)y);
        _components.Add(d);
        return d;
    }

    public BluetoothModule AddBluetoothModule(double x = 300, double y = 200)
    {
        var b = new BluetoothModule((float)x, (float)y);
        _components.Add(b);
        return b;
    }

    public Connection Connect(Pin source, Pin target, string wireColor = "#FF4444")
    {
        // The wire is registered on both pins and in the engine list: button checks walk the pin
        // lists, while propagation walks the engine list. Calling twice with the same pins adds a
        // second wire.
        var conn = new Connection(source, target, wireColor);
        source.Connections.Add(conn);
        target.Connections.Add(conn);
        _connections.Add(conn);
        return conn;
    }

    public bool Disconnect(Pin a, Pin b)
    {
        // Matches a wire in either direction, and only the first match is removed.
        Connection? conn = _connections.FirstOrDefault(c =>
            (c.SourcePin == a && c.TargetPin == b) ||
            (c.SourcePin == b && c.TargetPin == a));
        if (conn == null)
            return false;
        conn.SourcePin.Connections.Remove(conn);
        conn.TargetPin.Connections.Remove(conn);
        _connections.Remove(conn);
        // A pin left with no wires becomes floating unless it is a power or ground pin.
        ResetIsolatedPin(conn.SourcePin);
        ResetIsolatedPin(conn.TargetPin);
        // Each end that is not power or ground is then written LOW before components are updated
        // and listeners notified.
        if (conn.SourcePin.Type is not (PinType.Power or PinType.Ground)) conn.SourcePin.State = PinState.Low;
        if (conn.TargetPin.Type is not (PinType.Power or PinType.Ground))
            conn.TargetPin.State = PinState.Low;
        UpdateAll();
        NotifyStateChanged();
        return true;
    }

    private static void ResetIsolatedPin(Pin pin)
    {
        if (!pin.Connections.Any() && pin.Type is not (PinType.Power or PinType.Ground))
            pin.State = PinState.Floating;
    }

    public SimulationResult ExecuteCode(List<CodeInstruction> instructions)
    {
        // Synchronous one-shot run: only top-level DigitalWrite and PinMode change anything,
        // nested blocks are not entered, and the circuit is then settled and validated. Within
        // this method IsRunning goes back to false only on failure.
        if (_arduino == null)
            return SimulationResult.Fail("No Arduino in circuit");

        IsRunning = true;

        try
        {
            // Pre-register user-defined functions so CallFunction can resolve them at runtime.
            foreach (var ins in instructions)
                if (ins.Type == InstructionType.DefineFunction && ins.FunctionName != null)
                    _functions[ins.FunctionName] = ins.Children;

            // Execute in order: Setup → Loop
            foreach (var instruction in instructions)
            {
                ExecuteInstruction(instruction);
            }

            // Propagate, recompute components, propagate again so outputs settle.
            PropagateAll();
            UpdateAll();
            PropagateAll();

            // Final validation
            var errors = ValidateCircuit();
            // Warnings do not fail the run; only Error severity does, and then ErrorsDetected
            // receives the full list.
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
            // Any exception, including one thrown by a component update, becomes a failed result
            // carrying its message.
            return SimulationResult.Fail(ex.Message);
        }
    }

    private void ExecuteInstruction(CodeInstruction instruction)
    {
        // Handles top-level blocks only: If, loops, PWM and every other type fall through the
        // switch without effect.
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
                // The synchronous run ignores reads and delays
                break;
        }
    }

    // Real-time run: clears the previous run's state, then executes the program until it
    // finishes or is cancelled.
    public async Task<SimulationResult> ExecuteCodeAsync(List<CodeInstruction> instructions, CancellationToken ct)
    {
        if (_arduino == null)
            return SimulationResult.Fail("No Arduino in circuit");

        IsRunning = true;

        try
        {
            // Variables, functions, PWM duties and range warnings are cleared, and digital and
            // analog pins are set LOW, so each run starts from the same levels; pin modes are
            // kept.
            _variables.Clear();
            _lastUsEcho = null;
            _functions.Clear();
            _pwmOverrides.Clear();
            _pwmRangeWarned.Clear();
            if (_arduino != null)
            {
                foreach (Pin pin in _arduino.Pins)
                    if (pin.Type is PinType.Digital or PinType.Analog)
                        pin.State = PinState.Low;
            }
            PropagateAll();
            UpdateAll();
            // Settling once before the first instruction lets motors and LEDs reflect the cleared
            // pins.
            PropagateDriverOutputs();

            foreach (var ins in instructions)
                if (ins.Type == InstructionType.DefineFunction && ins.FunctionName != null)
                    _functions[ins.FunctionName] = ins.Children;

            foreach (var instruction in instructions)
            {
                ct.ThrowIfCancellationRequested();
                await ExecuteInstructionAsync(instruction, ct);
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
            IsRunning = false;
            return SimulationResult.Success();
        }
        catch (Exception ex)
        {
            IsRunning = false;
            return SimulationResult.Fail(ex.Message);
        }
    }

    // Runs the program without delays or visual updates and returns one snapshot per
    // delay (at most TraceCap). The pins are restored to LOW afterwards.
    public List<string> Trace(List<CodeInstruction> instructions, bool inputsActive = false, bool deterministicInputs = true,
        bool includeMotorState = true, string? gamepadFocus = null, IReadOnlyDictionary<string, bool>? inputOverrides = null)
    {
        // Traces run the shared instruction code with _traceMode set; the caller chooses whether
        // inputs read active, which gamepad channel is held, and per-channel overrides.
        LastTraceInputChannels.Clear();
        var snapshots = new List<string>();
        if (_arduino == null) return snapshots;

        // Callbacks are saved and set to null so a trace triggers no UI updates or block
        // highlights; the finally block restores them even after an exception.
        Action? savedVisualStep = OnVisualStep;
        Action<string>? savedBlockStep = OnBlockStep;
        OnVisualStep = null;
        OnBlockStep = null;
        _trace = snapshots;
        // These fields are read deep inside the shared instruction code, and all of them are reset
        // in finally so a later real-time run sees none of them.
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
            _lastUsEcho = null;
            _functions.Clear();
            _pwmOverrides.Clear();
            foreach (Pin pin in _arduino.Pins)
                if (pin.Type is PinType.Digital or PinType.Analog)
                    pin.State = PinState.Low;
            // PinStates is reset as well as the Pin objects because CaptureSnapshot reads
            // PinStates.
            foreach (string key in _arduino.PinStates.Keys.ToList())
                _arduino.PinStates[key] = PinState.Low;
            PropagateAll();
            UpdateAll();

            foreach (var ins in instructions)
                if (ins.Type == InstructionType.DefineFunction && ins.FunctionName != null)
                    _functions[ins.FunctionName] = ins.Children;

            foreach (var instruction in instructions)
            {
                // No new top-level block starts once TraceCap snapshots exist.
                if (snapshots.Count >= TraceCap) break;
                // The trace runs synchronously. Delays do not wait and step mode does not pause
                // while tracing, so the only await left is the ultrasonic trigger pulse.
                ExecuteInstructionAsync(instruction, CancellationToken.None).GetAwaiter().GetResult();
            }

            // A program with no delay still yields one snapshot of its final state.
            if (snapshots.Count == 0)
                CaptureSnapshot();
        }
        catch
        {
            // A failing program yields the snapshots collected so far.
        }
        finally
        {
            _traceMode = false;
            _traceInputsActive = false;
            _traceDeterministicInputs = false;
            _traceIncludeMotorState = false;
            _traceGamepadFocus = null;
            _traceInputOverrides = null;
            _trace = null;
            // Pins go back to LOW and duties are cleared so the canvas does not keep the traced
            // state; variables and functions from the trace remain until the next run clears them.
            if (_arduino != null)
            {
                foreach (Pin pin in _arduino.Pins)
                    if (pin.Type is PinType.Digital or PinType.Analog)
                        pin.State = PinState.Low;
            }
            _pwmOverrides.Clear();
            PropagateAll();
            UpdateAll();
            OnVisualStep = savedVisualStep;
            OnBlockStep = savedBlockStep;
        }

        return snapshots;
    }

    // One snapshot: every pin that is HIGH or carries a PWM duty, plus (optionally)
    // motor and driver direction counts, sorted for a stable order.
    private void CaptureSnapshot()
    {
        // Example: D9 at duty 0.5 feeding an L298 enable with channel A forward, plus D13 HIGH,
        // gives "D13=1,D9=F%50,DRIVER=*F1B0". Ordinal sorting puts D13 before D9 and D9 before
        // DRIVER.
        if (_arduino == null || _trace == null) return;
        List<string> parts = new();
        foreach (var kv in _arduino.PinStates)
        {
            // A duty above 0 takes precedence over the plain HIGH level; LOW pins and zero duties
            // are left out.
            if (_pwmOverrides.TryGetValue(kv.Key, out float duty) && duty > 0f)
            {
                // '\0' means no direction, which keeps the plain "pin=%percent" form.
                char dir = _traceIncludeMotorState ? ChannelDirection(kv.Key) : '\0';
                int percent = (int)Math.Round(duty * 100f);
                parts.Add(dir != '\0' ? $"{kv.Key}={dir}%{percent}" : $"{kv.Key}=%{percent}");
            }
            else if (kv.Value == PinState.High)
            {
                char dir = _traceIncludeMotorState ? ChannelDirection(kv.Key) : '\0';
                parts.Add(dir != '\0' ? $"{kv.Key}={dir}1" : kv.Key + "=1");
            }
        }
        if (_traceIncludeMotorState)
        {
            int forward = 0, backward = 0;
            foreach (Component c in _components)
            {
                if (c is DcMotor d)
                {
                    if (d.SpinState == DcMotorState.Forward) forward++;
                    else if (d.SpinState == DcMotorState.Backward) backward++;
                }
            }
            // Counts are added only when at least one motor or channel is turning; stopped ones
            // are never counted.
            if (forward + backward > 0) parts.Add($"MOTORS=*F{forward}B{backward}");

            int driverForward = 0, driverBackward = 0;
            foreach (Component c in _components)
                if (c is L298Driver drv)
                {
                    if (drv.MotorAState == DcMotorState.Forward) driverForward++;
                    else if (drv.MotorAState == DcMotorState.Backward) driverBackward++;
                    if (drv.MotorBState == DcMotorState.Forward) driverForward++;
                    else if (drv.MotorBState == DcMotorState.Backward) driverBackward++;
                }
            if (driverForward + driverBackward > 0) parts.Add($"DRIVER=*F{driverForward}B{driverBackward}");
        }
        parts.Sort(StringComparer.Ordinal);
        _trace.Add(string.Join(",", parts));
    }

    // 'F' or 'B' when the pin drives a motor driver's enable input, by that channel's direction.
    private char ChannelDirection(string arduinoPinName)
    {
        static char Dir(DcMotorState state) => state switch
        {
            DcMotorState.Backward => 'B',
            DcMotorState.Forward => 'F',
            _ => '\0'
        };

        // Returns the direction of the first L298 enable found at the far end of any wire from the
        // pin, or '\0' when none is found or that channel is stopped.
        Pin? pin = _arduino?.Pins.FirstOrDefault(p => p.Name == arduinoPinName);
        if (pin == null) return '\0';

        foreach (Connection conn in _connections)
        {
            Pin? other = conn.SourcePin == pin ? conn.TargetPin : conn.TargetPin == pin ? conn.SourcePin : null;
            if (other == null) continue;
            foreach (Component c in _components)
            {
                if (c is L298Driver driver)
                {
                    if (other == driver.ENA) return Dir(driver.MotorAState);
                    if (other == driver.ENB) return Dir(driver.MotorBState);
                }
            }
        }
        return '\0';
    }

    // Carries pin levels across wires: Arduino inputs read their partner, Arduino outputs
    // drive it, driver/relay outputs drive their partner, and anything else merges
    // (HIGH beats LOW beats floating). Resistors then pass levels through.
    public void PropagateAll()
    {
        // The board updates first, so its pin states are current before the wires copy them.
        _arduino?.Update();

        // L298 outputs and relay NO/NC contacts act as sources: wires from them are driven, not
        // merged.
        HashSet<Pin> driverOutPins = _components.OfType<L298Driver>()
            .SelectMany(d => new[] { d.OUT1, d.OUT2, d.OUT3, d.OUT4 })
            .ToHashSet();
        foreach (RelayModel relay in _components.OfType<RelayModel>())
        {
            driverOutPins.Add(relay.NO);
            driverOutPins.Add(relay.NC);
        }

        foreach (Connection conn in _connections)
        {
            bool sourceIsArduino = _arduino != null && _arduino.Pins.Contains(conn.SourcePin);
            bool targetIsArduino = _arduino != null && _arduino.Pins.Contains(conn.TargetPin);
            // Arduino-to-component wires follow the board pin's mode: an input reads its partner,
            // and any other mode drives it. A wire between two board pins matches neither of these
            // branches and falls through to the later ones.
            if (sourceIsArduino && !targetIsArduino)
            {
                Pin ardPin = conn.SourcePin;
                if (ardPin.Mode is PinMode.Input or PinMode.InputPullup)
                    ardPin.State = conn.TargetPin.State;
                else
                    conn.TargetPin.State = ardPin.State;
            }
            else if (targetIsArduino && !sourceIsArduino)
            {
                Pin ardPin = conn.TargetPin;
                if (ardPin.Mode is PinMode.Input or PinMode.InputPullup)
                    ardPin.State = conn.SourcePin.State;
                else
                    conn.SourcePin.State = ardPin.State;
            }
            else if (driverOutPins.Contains(conn.TargetPin))
            {
                conn.SourcePin.State = conn.TargetPin.State;
            }
            else if (driverOutPins.Contains(conn.SourcePin))
            {
                conn.TargetPin.State = conn.SourcePin.State;
            }
            else
            {
                PinState s = conn.SourcePin.State, t = conn.TargetPin.State;
                // Example: HIGH and floating gives HIGH on both ends, and LOW with HIGH gives HIGH
                // on both; two floating ends stay floating. A floating end can be overwritten but
                // is never copied from.
                PinState merged = s == PinState.High || t == PinState.High ? PinState.High
                    : s == PinState.Low || t == PinState.Low ? PinState.Low
                    : PinState.Floating;
                if (s != PinState.Floating) conn.TargetPin.State = merged;
                if (t != PinState.Floating) conn.SourcePin.State = merged;
            }
        }

        bool hasResistor = false;
        foreach (Component c in _components)
        {
            if (c is Resistor r)
            {
                hasResistor = true;
                // A level passes from A to B, or from B to A when A floats; when both sides hold a
                // level, A's level wins.
                if (r.PinA.State is PinState.High or PinState.Low)
                    r.PinB.State = r.PinA.State;
                else if (r.PinB.State is PinState.High or PinState.Low)
                    r.PinA.State = r.PinB.State;
            }
        }

        if (hasResistor)
        {
            // A second merge over component-only wires spreads what the resistors passed on,
            // before nets are driven through resistors.
            foreach (Connection conn in _connections)
            {
                bool sourceIsArduino = _arduino != null && _arduino.Pins.Contains(conn.SourcePin);
                bool targetIsArduino = _arduino != null && _arduino.Pins.Contains(conn.TargetPin);
                if (sourceIsArduino || targetIsArduino || driverOutPins.Contains(conn.SourcePin) || driverOutPins.Contains(conn.TargetPin))
                    continue;
                PinState s = conn.SourcePin.State, t = conn.TargetPin.State;
                PinState merged = s == PinState.High || t == PinState.High ? PinState.High
                    : s == PinState.Low || t == PinState.Low ? PinState.Low
                    : PinState.Floating;
                if (s != PinState.Floating) conn.TargetPin.State = merged;
                if (t != PinState.Floating) conn.SourcePin.State = merged;
            }
            DriveThroughResistors(driverOutPins);
        }

        if (_arduino != null)
        {
            // At the end of each pass, a floating INPUT_PULLUP pin reads HIGH, so merges cannot
            // leave a pulled-up input floating.
            foreach (Pin pin in _arduino.Pins)
                if (pin.Mode == PinMode.InputPullup && pin.State == PinState.Floating)
                    pin.State = PinState.High;
        }
    }

    // Groups wired pins into nets, finds the level each net is driven to (by an Arduino
    // output or a driver output; conflicting drivers cancel), and passes that level
    // through resistors into undriven nets.
    private void DriveThroughResistors(HashSet<Pin> driverOutPins)
    {
        List<Resistor> resistors = _components.OfType<Resistor>().ToList();
        // With no resistors or no wires there is nothing to pass through.
        if (resistors.Count == 0 || _connections.Count == 0) return;

        var parent = new Dictionary<Pin, Pin>(ReferenceEqualityComparer.Instance);
        // Union-find lookup with path halving; a pin seen for the first time becomes its own net
        // root.
        Pin Find(Pin pin)
        {
            if (!parent.TryGetValue(pin, out Pin? root))
            {
                parent[pin] = pin;
                return pin;
            }
            while (root != parent[root])
            {
                parent[root] = parent[parent[root]];
                root = parent[root];
            }
            parent[pin] = root;
            return root;
        }

        // Each wire joins its two pins' nets, so every pin touched by a wire ends up as a key in
        // parent.
        foreach (Connection conn in _connections)
        {
            Pin a = Find(conn.SourcePin);
            Pin b = Find(conn.TargetPin);
            if (a != b) parent[a] = b;
        }

        var arduinoPins = _arduino != null
            ? new HashSet<Pin>(_arduino.Pins, ReferenceEqualityComparer.Instance)
            : new HashSet<Pin>(ReferenceEqualityComparer.Instance);
        // Breadboard power rails and battery terminals mark their nets as fixed, so a resistor
        // never overwrites them.
        var railPins = new HashSet<Pin>(ReferenceEqualityComparer.Instance);
        foreach (Component c in _components)
        {
            if (c is MiniBreadboard board)
            {
                railPins.Add(board.PowerPositive);
                railPins.Add(board.PowerNegative);
            }
            else if (c is Battery9V battery)
            {
                railPins.Add(battery.Positive);
                railPins.Add(battery.Negative);
            }
        }

        var netLevel = new Dictionary<Pin, PinState?>(ReferenceEqualityComparer.Instance);
        var fixedNets = new HashSet<Pin>(ReferenceEqualityComparer.Instance);
        foreach (Pin pin in parent.Keys.ToList())
        {
            Pin root = Find(pin);
            bool isArduino = arduinoPins.Contains(pin);
            bool isDriverOut = driverOutPins.Contains(pin);
            // Any net holding a board pin, driver output or rail pin is fixed even when nothing
            // drives it; for example, a net containing an Arduino input is not filled through a
            // resistor here.
            if (isArduino || isDriverOut || railPins.Contains(pin))
                fixedNets.Add(root);

            // Only non-floating board output pins (digital or analog) and non-floating driver or
            // relay outputs drive a net.
            bool drives = pin.State != PinState.Floating &&
                (isDriverOut || isArduino && pin.Mode == PinMode.Output && pin.Type is PinType.Digital or PinType.Analog);
            if (!drives) continue;

            // Two drivers at different levels mark the net null; such a net counts as driven but
            // passes nothing on.
            if (netLevel.TryGetValue(root, out PinState? existing) && existing != pin.State)
                netLevel[root] = null;
            else
                netLevel[root] = pin.State;
        }
        if (netLevel.Count == 0) return;

        var usedResistors = new HashSet<Resistor>();
        bool changed = true;
        // Repeats until no resistor adds a net, so a chain such as output, resistor, net,
        // resistor, net is filled in one call; each resistor is used at most once.
        while (changed)
        {
            changed = false;
            foreach (Resistor r in resistors)
            {
                if (usedResistors.Contains(r) || !parent.ContainsKey(r.PinA) || !parent.ContainsKey(r.PinB)) continue;
                Pin rootA = Find(r.PinA);
                Pin rootB = Find(r.PinB);
                if (rootA == rootB) continue;

                bool hasA = netLevel.TryGetValue(rootA, out PinState? levelA);
                bool hasB = netLevel.TryGetValue(rootB, out PinState? levelB);
                // Only a resistor between one driven net and one undriven net passes a level;
                // pairs that are both driven or both undriven are skipped.
                if (hasA == hasB) continue;

                Pin undriven = hasA ? rootB : rootA;
                PinState? level = hasA ? levelA : levelB;
                if (level.HasValue && !fixedNets.Contains(undriven))
                {
                    netLevel[undriven] = level;
                    usedResistors.Add(r);
                    changed = true;
                }
            }
        }
        if (usedResistors.Count == 0) return;

        var resistorNets = new HashSet<Pin>(ReferenceEqualityComparer.Instance);
        foreach (Resistor r in usedResistors)
        {
            resistorNets.Add(Find(r.PinA));
            resistorNets.Add(Find(r.PinB));
        }

        // Only pins in nets touched by a used resistor are written, and board, driver and rail
        // pins are never changed.
        foreach (Pin pin in parent.Keys.ToList())
        {
            if (arduinoPins.Contains(pin) || driverOutPins.Contains(pin) || railPins.Contains(pin)) continue;
            Pin root = Find(pin);
            if (resistorNets.Contains(root) && netLevel.TryGetValue(root, out PinState? level) && level.HasValue)
                pin.State = level.Value;
        }
    }

    public void UpdateAll()
    {
        // The board is skipped here because PropagateAll updates it.
        foreach (Component c in _components.Where(c => c is not ArduinoUno))
            c.Update();
        ReapplyAllPwmBrightness();
    }

    public List<SimulationError> ValidateCircuit()
    {
        // Collects every component's own Validate results; the run methods treat only Error
        // severity as a failure.
        var errors = new List<SimulationError>();
        foreach (Component c in _components)
            errors.AddRange(c.Validate());
        return errors;
    }

    // Finds button conditions that cannot work with the current wiring and returns a
    // message for each affected pin.
    public List<string> FindImpossibleConditions(List<CodeInstruction> instructions)
    {
        // An INPUT_PULLUP pinMode anywhere in the program counts for the pin, wherever it sits and
        // whether or not it runs; each pin is reported at most once.
        var messages = new List<string>();
        if (_arduino == null) return messages;
        var pullups = new HashSet<string>();
        CollectPullups(instructions);
        var reported = new HashSet<string>();
        ScanConditions(instructions);
        return messages;

        void CollectPullups(List<CodeInstruction> list)
        {
            foreach (CodeInstruction ins in list)
            {
                if (ins.Type == InstructionType.PinMode && ins.PinName != null && ins.PinMode == PinMode.InputPullup)
                    pullups.Add(ins.PinName);
                CollectPullups(ins.Children);
                CollectPullups(ins.ElseIfBranches);
                CollectPullups(ins.ElseChildren);
            }
        }

        void CheckButtonCondition(string? pinName, ConditionOperator op)
        {
            if (pinName == null || reported.Contains(pinName)) return;
            // Only equality tests are checked, since ordered comparisons read analog values
            // instead of the button level.
            if (op is not (ConditionOperator.Equal or ConditionOperator.NotEqual)) return;

            Pin? pin = _arduino!.Pins.FirstOrDefault(p => p.Name == pinName);
            if (pin == null || pin.Type != PinType.Digital) return;

            PinState? rail = TraceButtonRail(pin);
            if (!rail.HasValue) return;

            string message;
            if (pullups.Contains(pinName))
            {
                // With INPUT_PULLUP, a button whose far side is on GND works, so only a 5V far
                // side is reported: the pin then reads HIGH whether or not the button is pressed.
                if (rail == PinState.Low) return;
                message = "الزر على " + pinName + " طرفه التاني متوصّل بـ5V ومعاه INPUT_PULLUP، فالطرف هيقرا HIGH على طول، مضغوط أو مش مضغوط — الزر مش هيغيّر حاجة. مع INPUT_PULLUP وصّل طرف الزر التاني بـGND: مش مضغوط = HIGH، ومضغوط = LOW.";
            }
            else
            {
                // Without a pull-up, the pin is reported only when the button is the only thing on
                // it; any other wire on the pin or on the button's near leg stops the report.
                if (!OnlyButtonOnPin(pin)) return;
                // The message depends on the rail: a GND far side suggests INPUT_PULLUP, and a 5V
                // far side suggests moving it to GND and using INPUT_PULLUP.
                message = rail == PinState.Low
                    ? "الزر على " + pinName + " طرفه التاني متوصّل بـGND، ومفيش pull-up. وهو مضغوط الطرف بيقرا LOW، لكن وهو مش مضغوط الطرف بيبقى سايب (Floating): في الأردوينو الحقيقي بيقرا HIGH مرة وLOW مرة بشكل عشوائي، فالشرط مش هيشتغل صح. الحل: حط بلوك pinMode على " + pinName + " واختار INPUT_PULLUP — وقتها مش مضغوط = HIGH، ومضغوط = LOW."
                    : "الزر على " + pinName + " طرفه التاني متوصّل بـ5V، ومفيش مقاومة pull-down. وهو مضغوط الطرف بيقرا HIGH، لكن وهو مش مضغوط الطرف بيبقى سايب (Floating): في الأردوينو الحقيقي بيقرا HIGH مرة وLOW مرة بشكل عشوائي، فالشرط مش هيشتغل صح. الحل الأسهل: وصّل طرف الزر التاني بـGND بدل 5V، وحط بلوك pinMode على " + pinName + " واختار INPUT_PULLUP — وقتها مضغوط = LOW.";
            }
            reported.Add(pinName);
            messages.Add(message);
        }

        void ScanConditions(List<CodeInstruction> list)
        {
            foreach (CodeInstruction ins in list)
            {
                // Only If and While blocks are checked, but every block's children, else-if
                // branches and else bodies are searched.
                if (ins.Type is InstructionType.If or InstructionType.While)
                {
                    CheckButtonCondition(ins.ConditionPin, ins.ConditionOp);
                    if (ins.LogicOp != LogicOperator.None)
                        CheckButtonCondition(ins.Condition2Pin, ins.Condition2Op);
                    foreach (ConditionTerm term in ConditionTerm.Active(ins.LogicOp, ins.Condition2Pin, ins.ExtraConditions))
                        CheckButtonCondition(term.Pin, term.Op);
                }
                ScanConditions(ins.Children);
                ScanConditions(ins.ElseIfBranches);
                ScanConditions(ins.ElseChildren);
            }
        }
    }

    // True when the pin's only wire leads to a button that is wired to nothing else.
    private bool OnlyButtonOnPin(Pin ardPin)
    {
        // Example: D2 wired only to a button leg that has no other wire returns true; a resistor
        // on that leg, or a second wire on D2, returns false.
        if (ardPin.Connections.Count != 1) return false;
        Connection conn = ardPin.Connections[0];
        Pin near = conn.SourcePin == ardPin ? conn.TargetPin : conn.SourcePin;
        if (!_components.OfType<Button>().Any(b => b.Pin1 == near || b.Pin2 == near))
            return false;
        return near.Connections.All(c => c.SourcePin == ardPin || c.TargetPin == ardPin);
    }

    /// <summary>
    /// True only for a digital pin whose first button has its far leg wired to ground pins alone.
    /// </summary>
    public bool IsButtonOnGround(string pinName)
    {
        Pin? pin = _arduino?.Pins.FirstOrDefault(p => p.Name == pinName);
        if (pin != null && pin.Type == PinType.Digital)
            return TraceButtonRail(pin) == PinState.Low;
        return false;
    }

    // Whether the pin reads "pressed" when its button's far side rail is applied;
    // null when the pin is not wired to a button on a single rail.
    public bool? ButtonPressedWhenActive(string pinName)
    {
        Pin? pin = _arduino?.Pins.FirstOrDefault(p => p.Name == pinName);
        if (pin == null || pin.Type != PinType.Digital) return null;
        PinState? rail = TraceButtonRail(pin);
        if (!rail.HasValue) return null;
        // Example: INPUT_PULLUP with the far side on GND gives true, while a plain INPUT with the
        // far side on GND gives false.
        PinState pressedLevel = pin.Mode == PinMode.InputPullup ? PinState.Low : PinState.High;
        return rail == pressedLevel;
    }

    // The rail (5V → HIGH, GND → LOW) on the far side of the first button wired to the
    // pin; null when there is no such button or its far side is not on one rail only.
    private PinState? TraceButtonRail(Pin ardPin)
    {
        // Only the first button found is examined. Its far leg must lead only to power pins or
        // only to ground pins, and a far leg with no wires gives null.
        foreach (Connection conn in ardPin.Connections)
        {
            Pin other = conn.SourcePin == ardPin ? conn.TargetPin : conn.SourcePin;
            Button? button = _components.OfType<Button>().FirstOrDefault(b => b.Pin1 == other || b.Pin2 == other);
            if (button == null) continue;

            Pin far = button.Pin1 == other ? button.Pin2 : button.Pin1;
            PinState? rail = null;
            foreach (Connection farConn in far.Connections)
            {
                PinType type = (farConn.SourcePin == far ? farConn.TargetPin : farConn.SourcePin).Type;
                PinState? level = type switch
                {
                    PinType.Power => PinState.High,
                    PinType.Ground => PinState.Low,
                    _ => null
                };
                // Any wire to a non-rail pin, or a mix of power and ground, gives null.
                if (!level.HasValue) return null;
                if (rail.HasValue && rail != level) return null;
                rail = level;
            }
            return rail;
        }
        return null;
    }

    private void NotifyStateChanged()
    {
        StateChanged?.Invoke(this, new SimulationStateChangedEventArgs { Components = _components, IsRunning = IsRunning });
    }

    public void Stop()
    {
        // Digital pins return to LOW outputs and analog pins to floating inputs. Every component
        // pin that is not power or ground is set LOW, duties are cleared, and LCDs are blanked
        // with the cursor at 0,0 before components update and listeners are notified.
        IsRunning = false;
        if (_arduino != null)
        {
            foreach (Pin pin in _arduino.Pins)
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
        foreach (Component c in _components.Where(c => c is not ArduinoUno))
        {
            foreach (Pin pin in c.Pins)
                if (pin.Type is not (PinType.Power or PinType.Ground))
                    pin.State = PinState.Low;
        }
        foreach (LcdDisplay lcd in _components.OfType<LcdDisplay>())
        {
            lcd.Clear();
            lcd.CursorRow = 0;
            lcd.CursorCol = 0;
        }
        UpdateAll();
        NotifyStateChanged();
    }
}
