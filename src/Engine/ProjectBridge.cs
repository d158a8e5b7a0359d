using System.Linq;
using CylaRex.Canvas;
using CylaRex.Canvas.Components;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Models.Structures;

namespace CylaRex.Engine;

/// <summary>
/// Programmatic face of the simulator for embedders. Owns a headless
/// circuit built from a composed project plus its block program, and
/// speaks in terms of composed part names rather than
/// components. The host (any MAUI app) constructs it, feeds it sensor
/// inputs, runs it, and polls outputs each frame; none of the
/// circuit/canvas/MAUI view layer is visible to the caller.
/// </summary>
public sealed class ProjectBridge
{
    private readonly CylaRex.Canvas.CanvasController _circuit;
    private readonly SimulationEngine _engine = new();
    private readonly Dictionary<string, CylaRex.Canvas.CanvasComponent> _parts = new();
    private readonly List<CodeBlock> _blocks;
    private CancellationTokenSource? _cts;

    public bool IsRunning { get; private set; }
    /// <summary>
    /// Builds the circuit and the name-to-component index from the project, then shares the
    /// project's own block list rather than a copy.
    /// </summary>
    public ProjectBridge(EnclosureProject project) : this(FromProject(project)) { }
    private ProjectBridge( (Project Circuit, Dictionary<string, int> Index, List<CodeBlock> Blocks) t)
       : this(t.Circuit, t.Index, t.Blocks) { }

    private static (Project Circuit, Dictionary<string, int> Index, List<CodeBlock> Blocks) FromProject( EnclosureProject p)
    {
        var (circuit, index) = EnclosureCircuit.Build(p);
        return (circuit, index, p.CodeBlocks);
    }
    
    public ProjectBridge( Project circuit, IReadOnlyDictionary<string, int> index,
        List<CodeBlock> blocks)
    {
        _circuit = new CanvasController(_engine);
        _circuit.RestoreCircuit(circuit);

        // Index entries pointing past the restored component list are skipped, so a part name can
        // be missing from the bridge without an error.
        foreach (var (name, i) in index)
            if (i < _circuit.Components.Count)
                _parts[name] = _circuit.Components[i];

        _blocks = blocks;
    }

    /// <summary>
    /// True only if some block other than WhenRun exists at top level; blocks nested under WhenRun
    /// are not counted.
    /// </summary>
    public bool HasCode => _blocks.Any(b => b.BlockType != CodeBlockType.WhenRun);

    /// <summary>
    /// Run the project's program until Stop is called. Generates the
    /// instruction stream from the composed blocks and hands it to the
    /// circuit's program engine.
    /// </summary>
    public async Task RunAsync()
    {
        // Stops any earlier run first, so only one run owns the circuit at a time.
        Stop();
        var cts = _cts = new CancellationTokenSource();
        // Motor references are resolved before conversion, because ToInstruction reads the pins
        // that this step copies onto Motor Control blocks.
        CodeBlock.ResolveMotorReferences(_blocks);
        // Top-level WhenRun blocks are skipped entirely, including any children they hold; only
        // the other top-level blocks become the program.
        var instructions = _blocks.Where(b => b.BlockType != CodeBlockType.WhenRun)
            .OrderBy(b => b.Order).Select(b => b.ToInstruction()).Where(i => i != null).Cast<CodeInstruction>().ToList();
        IsRunning = true;
        try
        {
            await _circuit.RunAsync(instructions, cts.Token);
        }
        catch (OperationCanceledException) { }
        finally { if (_cts == cts) IsRunning = false; }
    }

    public void Stop()
    {
        _cts?.Cancel();
        // The circuit is stopped only while a run is active, but buzzers are silenced on every
        // call.
        if (IsRunning) _circuit.Stop();
        IsRunning = false;
        foreach (var buzzerComponent in _parts.Values.OfType<BuzzerComponent>()) buzzerComponent.StopAudio();
    }

    /// <summary>Drive a whole-project Button between pressed and released.</summary>
    public void SetButton(string partId, bool pressed)
    {
        if(_parts.GetValueOrDefault(partId) is not ButtonComponent btn) return;
        if (pressed) btn.Model.Press(); else btn.Model.Release();
        // Each input change re-propagates the whole circuit, so outputs read afterwards reflect
        // it.
        _engine.PropagateAll();
    }

    /// <summary>Set the simulated distance on a whole-project UltrasonicSensor.</summary>
    public void SetDistance(string partId, int cm) {
        if (_parts.GetValueOrDefault(partId) is not UltrasonicComponent ultrasonic) return;
        // Distances are held between 2 and 400 cm; for example, 0 becomes 2 and 1000 becomes 400.
        ultrasonic.Model.DistanceCm = Math.Clamp(cm, 2, 400);
        ultrasonic.Model.Update();
        _engine.PropagateAll();
    }

    /// <summary>Set the simulated brightness on a whole-project LightSensor.</summary>
    public void SetLight(string partId, int brightness) {
        if (_parts.GetValueOrDefault(partId) is not LightSensorComponent light) return;
        light.Model.Brightness = brightness;
        light.Model.Update();
        _engine.PropagateAll();
    }

    /// <summary>Set the simulated smoke level on a whole-project SmokeSensor.</summary>
    public void SetSmoke(string partId, int level) {
        if (_parts.GetValueOrDefault(partId) is not SmokeSensorComponent smoke) return;
        smoke.Model.SmokeLevel = level;
        smoke.Model.Update();
        _engine.PropagateAll();
    }

    /// <summary>Snapshot of output parts by composed name for a view
    /// layer to observe between propagations (off the simulation step).
    /// Buttons report their pressed state; dc motors resolve through the
    /// first L298 driver, channel A then B, because a motor has no model
    /// of its own in composed circuits.</summary>
    public Dictionary<string, (bool On, float Level)> ReadOutputs(bool audio = true)
    {
        var state = new Dictionary<string, (bool, float)>();
        // Only the first L298 driver is used. With no driver, every motor reads as stopped with
        // speed 0.
        var drv = _circuit.Components.OfType<L298DriverComponent>()
            .FirstOrDefault()?.Model;
        int motorIx = 0;
        foreach (var (name, current) in _parts)
        {
            switch (current)
            {
                case LedComponent led:
                    state[name] = (led.Model.IsOn, led.Model.Brightness);
                    break;
                case BuzzerComponent buzzer:
                    if (audio) buzzer.SyncAudio();
                    state[name] = (buzzer.Model.IsActive, buzzer.Model.IsActive ? 1 : 0);
                    break;
                case RgbLedComponent rgbLed:
                    // An RGB LED reports only its red brightness as its level.
                    state[name] = (rgbLed.Model.IsOn, rgbLed.Model.RedBrightness);
                    break;
                case ServoComponent servo:
                    // A servo counts as on at 45 degrees or more, and its level is the raw angle,
                    // not a fraction.
                    state[name] = (servo.Model.Angle >= 45, servo.Model.Angle);
                    break;
                case ButtonComponent button:
                    state[name] = (button.Model.IsPressed, 0);
                    break;
                case DcMotorComponent:
                    // The first motor in dictionary order maps to channel A and every later one to
                    // channel B, so a third motor repeats channel B.
                    var useB = motorIx++ != 0;
                    var performState = useB
                        ? drv?.MotorBState ?? DcMotorState.Stopped
                        : drv?.MotorAState ?? DcMotorState.Stopped;
                    var performSpeed = (useB
                        ? drv?.MotorBSpeed
                        : drv?.MotorASpeed) ?? 0;
                    var direction = performState == DcMotorState.Backward ? -1 : 1;
                    // Level is signed speed over 100; for example, Backward at speed 50 gives
                    // -0.5.
                    state[name] = (performState != DcMotorState.Stopped, direction * performSpeed / 100f);
                    break;
            }
        }
        return state;
    }
}
