// ─────────────────────────────────────────────
// Canvas/CanvasController.cs
// ─────────────────────────────────────────────
using CylaRex.Canvas.Components;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Services;
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas;

/// <summary>
/// CanvasController sits between the page's touch and pointer events, the SimulationEngine and the
/// CircuitDrawable. Each Add* call creates an engine model, wraps it in a CanvasComponent view and
/// registers that view. Wiring calls Connect/Disconnect on the engine while keeping each
/// PinPoint.IsConnected flag and the Wires list in step. Sync hands the Components and Wires lists
/// to the drawable. Undo/redo, save/load and board swapping share one snapshot form: components in
/// list order, and wires as component indices plus pin names.
/// </summary>
public class CanvasController
{
    // ── Mascot state ──────────────────────────────────────
    public bool IsMascotActive { get; private set; }

    /// <summary>
    /// The robot helper; ToggleMascot gives it callbacks into this controller only while the mascot
    /// is active.
    /// </summary>
    public readonly SyvoRioRobot Mascot = new();

    /// <summary>
    /// Flips the mascot on or off and, in the same step, installs or clears every callback the
    /// mascot uses to act on the circuit. With the mascot off, every callback and the drawable's
    /// mascot reference are set to null.
    /// </summary>
    public void ToggleMascot()
    {
        IsMascotActive = !IsMascotActive;
        Drawable.Mascot = IsMascotActive ? Mascot : null;
        Drawable.IsMascotActive = IsMascotActive;
        // ObstacleMoved reuses UpdateUltrasonicDistances, so an obstacle moved by the mascot
        // refreshes sensor distances exactly as a user drag does.
        Mascot.ObstacleMoved = IsMascotActive ? UpdateUltrasonicDistances : null;
        // The mascot's press only ever presses: a button that is already pressed is left alone,
        // because ToggleButton would otherwise release it.
        Mascot.PressButton = IsMascotActive
            ? (ButtonComponent btn) => { if (!btn.Model.IsPressed) ToggleButton(btn); }
            : null;
        // Reports whether the point (mx, my) is close to a component that is currently live, so
        // the mascot can react to powered parts; the first qualifying component ends the scan with
        // true.
        Mascot.IsNearPoweredComponent = IsMascotActive
            ? (mx, my) =>
            {
                foreach (var c in Components)
                {
                    // Distance is measured from each component's centre (X + W/2, Y + H/2), not
                    // from its top-left corner.
                    float cx = c.X + c.W / 2f, cy = c.Y + c.H / 2f;
                    float dx = cx - mx, dy = cy - my;
                    // Squared distances are compared against 8100, which is 90 squared, so no
                    // square root is needed per component. Example: a centre 60 right and 70 below
                    // the point gives 3600 + 4900 = 8500, which is skipped.
                    if (dx * dx + dy * dy > 8100f) continue;
                    // Each branch tests the live state its type exposes. An LED needs brightness
                    // above 0.05 rather than any non-zero value, so a barely glowing LED does not
                    // count.
                    if (c is LedComponent led && led.Model.Brightness > 0.05f) return true;
                    if (c is RgbLedComponent rgb && rgb.Model.IsOn) return true;
                    if (c is DcMotorComponent mot && mot.Model.SpinState != DcMotorState.Stopped) return true;
                    if (c is AcLampComponent lamp && lamp.Model.IsOn) return true;
                    // A battery counts as live when its Positive pin currently reads
                    // PinState.High.
                    if (c is Battery9VComponent bat && bat.Model.Positive.State == PinState.High) return true;
                    if (c is BuzzerComponent bz && bz.Model.IsActive) return true;
                }
                return false;
            }
            : null;
        // Evaluated afresh on every call, so the mascot sees danger as soon as any component
        // raises IsDanger, with nothing cached here.
        Mascot.IsDangerActive = IsMascotActive
            ? () => Components.Any(c => c.IsDanger)
            : null;
        // Cutting goes through RemoveWire, so a mascot cut pushes an undo step and disconnects the
        // engine just like a user delete.
        Mascot.CutWire = IsMascotActive
            ? (WireModel wire) => RemoveWire(wire)
            : null;
        // frac is scaled onto 0..1023 and clamped, so a fraction outside 0..1 still gives a valid
        // level. Example: 0.5 gives 511.5, truncated to 511; 1.2 gives 1227.6, clamped to 1023.
        Mascot.TweakSmoke = IsMascotActive
            ? (SmokeSensorComponent comp, float frac) =>
            {
                comp.Model.SmokeLevel = (int)Math.Clamp(frac * 1023f, 0f, 1023f);
            }
            : null;
        // Same 0..1023 mapping as the smoke tweak, applied to the light sensor's Brightness.
        Mascot.TweakLdr = IsMascotActive
            ? (LightSensorComponent comp, float frac) =>
            {
                comp.Model.Brightness = (int)Math.Clamp(frac * 1023f, 0f, 1023f);
            }
            : null;
        // isHum picks which reading changes: humidity maps frac onto 0..100 and temperature onto
        // 0..50. Example: frac 0.4 gives humidity 40 or temperature 20.
        Mascot.TweakDht = IsMascotActive
            ? (DhtSensorComponent comp, float frac, bool isHum) =>
            {
                if (isHum)
                    comp.Model.Humidity = (int)Math.Clamp(frac * 100f, 0f, 100f);
                else
                    comp.Model.Temperature = (int)Math.Clamp(frac * 50f, 0f, 50f);
                // Update runs after either reading changes, so the model recomputes from its new
                // value.
                comp.Model.Update();
            }
            : null;
    }

    // Public state — readable by the page for button highlight
    public InteractionMode Mode { get; private set; } = InteractionMode.Select;
    /// <summary>
    /// While PendingPlacement is not None, the next TouchUp drops that component on the 20-unit
    /// grid, and TouchDown ignores the tap.
    /// </summary>
    public PlacementType PendingPlacement { get; private set; } = PlacementType.None;

    /// <summary>
    /// The single engine whose Components the views map onto, via pins.
    /// </summary>
    private readonly SimulationEngine _engine;
    /// <summary>
    /// Last motor state seen by CheckMotorSound, so the motor sound loop starts and stops only when
    /// that state changes.
    /// </summary>
    private bool _motorsWereRunning;

    /// <summary>
    /// The controller pushes its state into Drawable (lists, selection, live wire, hovered pin,
    /// placement preview, trash highlight) and raises Invalidated to ask the page for a repaint.
    /// </summary>
    public readonly CircuitDrawable Drawable = new();
    /// <summary>
    /// Maps between world and screen coordinates; the constructor shares it with Drawable, so pan
    /// and zoom here move what is drawn.
    /// </summary>
    public CanvasTransform Transform { get; } = new();

    /// <summary>
    /// Order matters: saved wires refer to components by index in this list, and hit tests using
    /// LastOrDefault treat later entries as lying on top.
    /// </summary>
    public List<CanvasComponent> Components { get; } = [];
    /// <summary>
    /// A WireModel with a null EndPin is unfinished; snapshots, saves and the lost-wire count all
    /// skip such wires.
    /// </summary>
    public List<WireModel> Wires { get; } = [];

    /// <summary>
    /// The component under a body or handle drag, set in TouchDown and cleared by TouchUp or
    /// CancelTouch.
    /// </summary>
    private CanvasComponent? _dragging;
    /// <summary>
    /// The wire being drawn from a start pin. It never enters Wires itself; FinaliseWire builds a
    /// separate completed WireModel.
    /// </summary>
    private WireModel? _liveWire;

    // Pin currently under the finger (drag or hover) — shown as green highlight
    private PinPoint? _hovered;

    /// <summary>
    /// When false, RunAsync keeps Drawable.IsSimulationRunning false and does not advance the
    /// current-flow phase.
    /// </summary>
    public bool WireAnimationEnabled { get; set; } = true;

    // Selected component — highlighted + delete button shown
    private CanvasComponent? _selected;

    /// <summary>
    /// TouchDown sets one of these when a touch lands on that control. TouchMove checks them in a
    /// fixed order and returns after handling the first one set, and TouchUp clears one and
    /// returns.
    /// </summary>
    private SmokeSensorComponent?     _smokeDragging;
    private LightSensorComponent?     _lightDragging;
    private QtrSensorComponent?       _qtrDragging;
    private PotentiometerComponent?   _potDragging;
    private DhtSensorComponent?       _dhtTempDragging;
    private DhtSensorComponent?       _dhtHumDragging;

    // ── Wire selection / editing ──────────────────────────
    private WireModel? _selectedWire;

    // Manual wire bend: what wire is being dragged, and its index
    private WireModel? _draggingSegWire;
    /// <summary>
    /// Indices into the dragged wire's Waypoints. Waypoints are the path points without the start
    /// pin, so path point i is waypoint i - 1; -1 means no segment drag is in progress.
    /// </summary>
    private int        _draggingWpA = -1, _draggingWpB = -1; // waypoint indices of the two endpoints
    /// <summary>
    /// True when the grabbed segment is horizontal, so the drag moves it in Y; a vertical segment
    /// moves in X.
    /// </summary>
    private bool       _draggingSegIsHoriz;
    /// <summary>
    /// Each segment endpoint's original coordinate on the moving axis; TouchMove uses A as the base
    /// of the drag, and CancelTouch restores both.
    /// </summary>
    private float      _draggingSegAxisA, _draggingSegAxisB;
    /// <summary>
    /// Finger position where a wire drag began; the segment moves by the finger's offset from this
    /// point.
    /// </summary>
    private float      _wireDragStartX, _wireDragStartY;
    private const float WireDragThreshold = 7f;
    /// <summary>
    /// Largest distance from a wire path segment at which WireAt still counts a tap as hitting that
    /// wire.
    /// </summary>
    private const float WireHitThreshold  = 9f;
    private const float SegDragHitThreshold = 13f;   // tighter than WireHitThreshold — inner-only
    private const float GrabPad = 8f;

    // ── Undo ──────────────────────────────────────────────
    private const int MaxUndoSteps = 30;
    /// <summary>
    /// Lets a bend drag push a single undo step however long it lasts; cleared by TouchUp,
    /// CancelTouch and every snapshot restore.
    /// </summary>
    private bool _wireBendUndoPushed = false;
    /// <summary>
    /// Each entry is a full snapshot of components and wires from CaptureCircuitSnapshot.
    /// Annotations, pan and zoom are not part of it.
    /// </summary>
    private readonly Stack<(
        List<SavedComponent> comps,
        List<SavedWire> wires
    )> _undoStack = new();

    public bool CanUndoCircuit => _undoStack.Count > 0;

    /// <summary>
    /// Raised after each push, undo and redo, so the page can enable or disable its undo and redo
    /// buttons.
    /// </summary>
    public event Action? UndoRedoStateChanged;

    // Events
    public event Action? Invalidated;
    /// <summary>
    /// Carries a short status-line message; most user actions report through it.
    /// </summary>
    public event Action<string>? StatusChanged;
    /// <summary>
    /// Carries only the confirmation prompt text; raising it removes nothing by itself.
    /// </summary>
    public event Action<string>? DeleteRequested;   // fires when selected item needs deleting
    public event Action<float, float>? TextPlacementRequested; // (worldX, worldY) — page shows dialog
    /// <summary>
    /// Raised when a pin is picked as a wire start or end, and on hover changes while a wire is
    /// live. The name is null when the pointer has left every pin.
    /// </summary>
    public event Action<string?, float, float>? PinTouchDetected; // (pinName?, worldX, worldY)

    // Pin-selection popup. When a swipe ends near MORE than one pin, the
    // page asks the user which one they meant — parallel "5-volt / VCC"
    // headers, "AC/pos / DC/neg" battery terminals, ... Fired with the
    // candidate pins plus a callback to carry on once chosen.
    public event Action<List<(PinPoint Pin, string Section)>, Action<PinPoint?>>? PinChoiceRequested;

    // Wire topology change: fired after wire is added/removed/completed
    // Page listens to this to invalidate trace simulation
    public event Action? WireTopologyChanged;

    // Fired when a component is placed or removed, so list UI stays in sync
    public event Action? ComponentListChanged;
    /// <summary>
    /// Freehand strokes and text notes, shared with Drawable and written out by CaptureCircuit.
    /// They are not part of circuit undo snapshots.
    /// </summary>
    public readonly AnnotationLayer Annotation = new();

    /// <summary>
    /// Every PushUndoSnapshot clears _redoStack, so redo is only possible straight after one or
    /// more undos.
    /// </summary>
    public bool CanRedoCircuit => _redoStack.Count > 0;
    private readonly Stack<(List<SavedComponent> comps,List<SavedWire> wires)> _redoStack = [];

    // ── Routing display mode ──────────────────────────────

    public DisplayMode DisplayMode { get; private set; }
    /// <summary>
    /// Each component's position by Id, recorded when entering schematic view so that leaving it
    /// restores the user's layout.
    /// </summary>
    private readonly Dictionary<string, (float x, float y)> _physicalPositions = new();

    // ── Theme ─────────────────────────────────────────────
    public CanvasTheme Theme
    {
        // The theme is stored on Drawable; setting it also triggers a repaint.
        get => Drawable.Theme;
        set { Drawable.Theme = value; Invalidate(); }
    }

    /// <summary>
    /// Switching to Schematic saves every position, relays components into three columns and makes
    /// wires ignore their manual bends. Switching back restores the saved positions and re-enables
    /// the bends. Both directions then let each component switch its own drawing.
    /// </summary>
    public void SetDisplayMode(DisplayMode mode)
    {
        DisplayMode = mode;
        Drawable.DisplayMode = mode;

        if (mode == DisplayMode.Schematic)
        {
            _physicalPositions.Clear();
            // Positions are saved before the layout below overwrites X and Y.
            foreach (var c in Components) _physicalPositions[c.Id] = (c.X, c.Y);

            var arduinos=new List<CanvasComponent>();var drivers=new List<CanvasComponent>();
            var actuators =new List<CanvasComponent>();var batteries=new List<CanvasComponent>();
            foreach (var c in Components)
            {
                // The first matching branch wins. Every type not listed, sensors included, lands
                // in the middle column together with the drivers.
                if      (c is ArduinoComponent)                                              arduinos.Add(c);
                else if (c is L298DriverComponent)                                           drivers.Add(c);
                else if (c is Battery9VComponent)                                            batteries.Add(c);
                else if (c is DcMotorComponent or ServoComponent or LedComponent or RgbLedComponent or BuzzerComponent) actuators.Add(c);
                else                                                                          drivers.Add(c);
            }
            // Column 1: batteries + Arduinos :: 220pt :: Column 3: actuators
            float col1X=60, startY=40, col2X=col1X+220f, col3X=col1X+220f*2;
            // With col1X 60, the middle column is at x 280 and the actuator column at x 500. Each
            // column stacks downward from y 40, with a 30-unit gap (40 between boards).
            float curY=startY;
            foreach (var b in batteries) { b.X=col1X; b.Y=curY; curY+=b.H+30f; }
            // Boards start 40 below the lowest battery bottom. Example: one 50-tall battery at y
            // 40 puts the first board at 40 + 50 + 40 = 130; with no batteries, boards start at
            // 40.
            curY=batteries.Count>0? batteries.Max(c=>c.Y+c.H)+40f : startY;
            foreach (var c in arduinos)  { c.X=col1X; c.Y=curY; curY+=c.H+40f; }
            curY=startY;
            foreach (var c in drivers)   { c.X=col2X; c.Y=curY; curY+=c.H+30f; }
            curY=startY;
            foreach (var c in actuators) { c.X=col3X; c.Y=curY; curY+=c.H+30f; }
            // IgnoreManualBend makes routing disregard user waypoints without deleting them, so
            // the bends come back when the view leaves schematic.
            foreach (var w in Wires) { w.IgnoreManualBend=true; }
        }
        else
        {
            foreach (var c in Components)
                if (_physicalPositions.TryGetValue(c.Id, out var p)) { c.X=p.x; c.Y=p.y; }
            _physicalPositions.Clear();
            foreach (var w in Wires) w.IgnoreManualBend = false;
        }

        // Runs after positions are final. EnsureContentVisible then keeps the relaid or restored
        // circuit on screen.
        foreach (var c in Components) c.SwitchDisplayMode(mode);
        EnsureContentVisible();
        Invalidate();
    }

    // ── Constructor ───────────────────────────────────────

    public CanvasController(SimulationEngine engine)
    {
        _engine          = engine;
        // Drawable must share this Transform and Annotation, so that drawing, hit tests and saving
        // all use the same state.
        Drawable.Transform = Transform;
        Drawable.Annotation = Annotation;
        // Each wire topology change also tells the drawable to recompute wire routes before the
        // next paint.
        WireTopologyChanged += () => Drawable.InvalidateRoutes();
    }

    // ── Board swap (Nano ↔ Uno/Mega) ──────────────────────────────────────────

    /// <summary>
    /// Replaces the Arduino with its Nano or full-size equivalent by replaying the
    /// circuit snapshot with the other board. Wires whose pins don't exist on the
    /// new board are dropped; returns how many were lost so the page can warn the
    /// student. Pushes an undo step.
    /// </summary>
    public int SwapArduinoBoard(BoardKind board)
    {
        // Swapping edits the board tag in a fresh snapshot and rebuilds the whole circuit from it.
        // Wires naming a pin the new board lacks are dropped during the rebuild, because
        // FindSavedPin finds no pin of that name.
        var snap  = CaptureCircuitSnapshot();
        // Only the first component saved as "Arduino" is swapped. With none, the method returns 0
        // without pushing an undo step.
        int boardIdx = snap.comps.FindIndex(c => c.Type == "Arduino");
        if (boardIdx < 0) return 0;

        PushUndoSnapshot();
        int wiresBefore = snap.wires.Count;
        // A null board means the Uno when the component is rebuilt.
        snap.comps[boardIdx].Board = ArduinoUno.BoardTag(board);
        ApplyCircuitSnapshot(snap);
        ComponentListChanged?.Invoke();
        // The lost count is the saved completed-wire count minus the rebuilt count, and Math.Max
        // keeps it from going negative. Example: 12 saved wires and 10 rebuilt gives 2.
        return Math.Max(0, wiresBefore - Wires.Count);
    }

    /// <summary>
    /// How many wires SwapArduinoBoard(board) would drop, counted before anything changes: those
    /// on a pin of the current board that the new board does not have.
    /// </summary>
    public int WiresLostBySwap(BoardKind board)
    {
        // Only the first ArduinoComponent is considered, the same board SwapArduinoBoard would
        // change.
        var current = Components.OfType<ArduinoComponent>().FirstOrDefault();
        if (current is null) return 0;
        // A throwaway ArduinoComponent for the target board supplies the pin names that would
        // survive. It is never registered, and only its pin names are read.
        var kept = new ArduinoComponent(new ArduinoUno(board)).Pins.Select(p => p.PinName).ToHashSet();
        // A pin counts as lost only if it belongs to the current board and its name is missing on
        // the new one; pins of other components never count.
        bool Lost(PinPoint? p) => p is not null && current.Pins.Contains(p) && !kept.Contains(p.PinName);
        // Unfinished wires are not counted, matching the snapshot, which also drops them.
        return Wires.Count(w => w.EndPin is not null && (Lost(w.StartPin) || Lost(w.EndPin)));
    }

    // ─────────────────────────────────────────────
    // PLACEMENT
    // ─────────────────────────────────────────────

    public ArduinoComponent AddArduino(float x, float y, bool nano)
        => AddArduino(x, y, nano ? BoardKind.Nano : BoardKind.Uno);

    /// <summary>
    /// Every Add* method follows the same order: the engine model is created first, the view is
    /// built over it at the same position, and Register makes it visible. The bool overload above
    /// maps true to BoardKind.Nano and false to BoardKind.Uno.
    /// </summary>
    public ArduinoComponent AddArduino(float x=40f, float y=60f, BoardKind board=BoardKind.Uno)
    { var c=new ArduinoComponent(_engine.AddArduino(board), x, y); Register(c); return c; }

    public LedComponent AddLed(CylaRex.Models.Components.LedColor color=CylaRex.Models.Components.LedColor.Red, float x=360f, float y=100f)
    { var c=new LedComponent(_engine.AddLed(color, x, y), x, y); Register(c); return c; }

    public RgbLedComponent AddRgbLed(float x=360f, float y=100f)
    { var c=new RgbLedComponent(_engine.AddRgbLed(x, y), x, y); Register(c); return c; }

    public ButtonComponent AddButton(float x=360f, float y=260f)
    { var c=new ButtonComponent(_engine.AddButton(x, y), x, y); Register(c); return c; }

    public ResistorComponent AddResistor(float x=300f, float y=200f)
    { var c=new ResistorComponent(_engine.AddResistor(x, y), x, y); Register(c); return c; }

    public PotentiometerComponent AddPotentiometer(float x=300f, float y=200f)
    { var c=new PotentiometerComponent(_engine.AddPotentiometer(x, y), x, y); Register(c); return c; }

    public BuzzerComponent AddBuzzer(float x=300f, float y=200f)
    { var c=new BuzzerComponent(_engine.AddBuzzer(x, y), x, y); Register(c); return c; }

    public ServoComponent AddServo(float x=300f, float y=200f)
    { var c=new ServoComponent(_engine.AddServo(x, y), x, y); Register(c); return c; }

    public SmokeSensorComponent AddSmokeSensor(float x=300f, float y=200f)
    { var c=new SmokeSensorComponent(_engine.AddSmokeSensor(x,y),x,y); Register(c); return c; }

    public QtrSensorComponent AddQtrSensor(float x=300f, float y=200f)
    { var c=new QtrSensorComponent(_engine.AddQtrSensor(x,y),x,y); Register(c); return c; }

    public LightSensorComponent AddLightSensor(float x=300f, float y=200f)
    { var c=new LightSensorComponent(_engine.AddLightSensor(x,y),x,y); Register(c); return c; }


    public DcMotorComponent AddDcMotor(float x=300f, float y=200f)
    { var c=new DcMotorComponent(_engine.AddDcMotor(x,y),x,y); Register(c); return c; }
    public L298DriverComponent AddL298Driver(float x=300f, float y=200f)
    { var c=new L298DriverComponent(_engine.AddL298Driver(x,y),x,y); Register(c); return c; }
    /// <summary>
    /// Detection is recomputed at once, so a sensor dropped beside a reflective target starts
    /// detecting without needing a drag.
    /// </summary>
    public InfraredComponent AddInfraredSensor(float x=300f, float y=200f)
    { var c=new InfraredComponent(_engine.AddInfraredSensor(x,y),x,y); Register(c); UpdateInfraredDetection(); return c; }
    public UltrasonicComponent AddUltrasonicSensor(float x=300f, float y=200f)
    { var c=new UltrasonicComponent(_engine.AddUltrasonicSensor(x,y),x,y); Register(c); return c; }
    /// <summary>
    /// A new target refreshes both ultrasonic distances and infrared detection, because both kinds
    /// of sensor measure against targets.
    /// </summary>
    public ObstacleTargetComponent AddObstacleTarget(float x=300f, float y=200f)
    { var c=new ObstacleTargetComponent(_engine.AddObstacleTarget(x,y),x,y); Register(c); UpdateUltrasonicDistances(); UpdateInfraredDetection(); return c; }
    public RelayComponent AddRelay(float x=300f, float y=200f)
    { var c=new RelayComponent(_engine.AddRelay(x,y),x,y); Register(c); return c; }
    public AcLampComponent AddAcLamp(float x=300f, float y=200f)
    { var c=new AcLampComponent(_engine.AddAcLamp(x,y),x,y); Register(c); return c; }
    public Battery9VComponent AddBattery9V(float x=300f, float y=200f)
    { var c=new Battery9VComponent(_engine.AddBattery9V(x,y),x,y); Register(c); return c; }
    public MiniBreadboardComponent AddMiniBreadboard(float x=300f, float y=200f)
    { var c=new MiniBreadboardComponent(_engine.AddMiniBreadboard(x,y),x,y); Register(c); return c; }
    public DhtSensorComponent AddDhtSensor(float x=300f, float y=200f)
    { var c=new DhtSensorComponent(_engine.AddDhtSensor(x,y),x,y); Register(c); return c; }
    public LcdDisplayComponent AddLcdDisplay(float x=300f, float y=200f)
    { var c=new LcdDisplayComponent(_engine.AddLcdDisplay(x,y),x,y); Register(c); return c; }
    public BluetoothComponent AddBluetoothModule(float x=300f, float y=200f)
    { var c=new BluetoothComponent(_engine.AddBluetoothModule(x,y),x,y); Register(c); return c; }
    public LedMatrixComponent AddLedMatrix(float x=300f, float y=200f)
    { var c=new LedMatrixComponent(_engine.AddLedMatrix(x,y),x,y); Register(c); return c; }

    /// <summary>
    /// Sets ComponentId to the Id of the engine component that owns any of this view's model pins,
    /// or to an empty string when none matches. It then adds the view, re-syncs the drawable,
    /// repaints and notifies list listeners.
    /// </summary>
    private void Register(CanvasComponent c)
    {
        // The engine part behind the view is the one that owns its pins.
        c.ComponentId = _engine.Components.FirstOrDefault(m => c.Pins.Any(p => p.ModelPin != null && m.Pins.Contains(p.ModelPin)))?.Id ?? "";
        Components.Add(c);
        Sync(); Invalidate();
        ComponentListChanged?.Invoke();
    }

    /// <summary>
    /// The first component whose Label matches wins. Returns null if either pin is missing,
    /// otherwise whatever FinaliseWire returns, which is null when both ends are the same pin or a
    /// non-rail end already has a wire.
    /// </summary>
    public WireModel? ConnectByName(string compALabel, string pinAName,
                                    string compBLabel, string pinBName)
    {
        var pinA = FindPin(compALabel, pinAName);
        var pinB = FindPin(compBLabel, pinBName);
        if (pinA == null || pinB == null) return null;
        return FinaliseWire(pinA, pinB);
    }

    /// <summary>
    /// Power and ground pins may carry any number of wires; every other role is limited to one wire
    /// per pin.
    /// </summary>
    private static bool IsRailPin(PinPoint p) => p.Role is PinRole.Power or PinRole.Ground;
    /// <summary>
    /// When several pins share a name, a free one (or a rail) is preferred, so restored wires
    /// spread across duplicate-named pins. Otherwise it falls back to the first pin of that name,
    /// which the caller may still reject as already connected.
    /// </summary>
    private static PinPoint? FindSavedPin(CanvasComponent c, string name) =>
        c.Pins.FirstOrDefault(p => p.PinName == name && (!p.IsConnected || IsRailPin(p))) ??
        c.Pins.FirstOrDefault(p => p.PinName == name);

    /// <summary>
    /// Wires not in the list are ignored. The engine is disconnected only for completed wires, and
    /// both ends' IsConnected flags are cleared before the wire leaves the list.
    /// </summary>
    public void RemoveWire(WireModel wire)
    {
        if (!Wires.Contains(wire)) return;
        PushUndoSnapshot();
        if (wire.EndPin != null) _engine.Disconnect(wire.StartPin.ModelPin, wire.EndPin.ModelPin);
        wire.StartPin.IsConnected = false;
        if (wire.EndPin != null) wire.EndPin.IsConnected = false;
        Wires.Remove(wire);
        Sync(); Invalidate(); WireTopologyChanged?.Invoke();
    }

    // ── Engineer mode: problem detection ──────────────────

    public List<EngineerIssue> GetEngineerIssues()
    {
        // Two passes. The first flags every completed wire running directly from Power to Ground
        // as a short. The second pairs each unconnected Power or Ground pin with the nearest
        // same-role pin on another component, as a suggested connection.
        var issues = new List<EngineerIssue>();
        foreach (var w in Wires.Where(w=>w.IsCompleted))
        {
            var s=w.StartPin; var e=w.EndPin!;
            // Either direction counts, and every such wire is reported: the six-issue cap below
            // applies only to the floating-pin pass.
            if ((s.Role==PinRole.Power&&e.Role==PinRole.Ground)||(s.Role==PinRole.Ground&&e.Role==PinRole.Power))
                issues.Add(new EngineerIssue { Kind=EngineerIssueKind.ShortCircuit, BadWire=w, DescriptionAr="دائرة قصيرة! VCC متصل مباشرةً بـ GND 🔥" });
        }
        foreach (var c in Components)
        {
            foreach (var p in c.Pins.Where(p=>!p.IsConnected))
            {
                if (p.Role!=PinRole.Power&&p.Role!=PinRole.Ground) continue;
                // A floating pin with no same-role pin on any other component produces no
                // suggestion.
                var best=FindNearestPinOfRole(c,p.Role); if (best==null) continue;
                // Shorts count toward the cap of six, so six or more shorts leave no room for
                // floating-pin issues. The outer break then stops scanning further components.
                if (issues.Count>=6) break;
                issues.Add(new EngineerIssue { Kind=EngineerIssueKind.FloatingPin, PinFrom=p, PinTo=best, CompFrom=c, DescriptionAr=$"وصّل {p.PinName} الخاص بـ {c.Label} 🔌" });
            }
            if (issues.Count>=6) break;
        }
        return issues;
    }
    /// <summary>
    /// Distance is measured from the source component's centre. The nearest pin of that role that
    /// already has a wire is preferred; only if none exists is the nearest pin of that role
    /// returned.
    /// </summary>
    private PinPoint? FindNearestPinOfRole(CanvasComponent source, PinRole role)
    {
        PinPoint? best=null,bestAny=null; float bd=float.MaxValue,bda=float.MaxValue;
        float sx=source.X+source.W/2,sy=source.Y+source.H/2;
        foreach (var c in Components)
        {
            if (c==source) continue;
            foreach (var p in c.Pins.Where(p=>p.Role==role))
            {
                // Squared distance is enough for choosing the nearest, so no square root is taken.
                float dx=p.CanvasX-sx,dy=p.CanvasY-sy,d=dx*dx+dy*dy;
                if (p.IsConnected&&d<bd){bd=d;best=p;}
                if (d<bda){bda=d;bestAny=p;}
            }
        }
        return best??bestAny;
    }

    // ── Circuit master undo ───────────────────────────────

    public void PushUndoSnapshot()
    {
        // Any new action discards redo history before the current circuit is stacked.
        _redoStack.Clear(); // new user action invalidates redo history
        _undoStack.Push(CaptureCircuitSnapshot());
        // ToArray lists entries newest first. With 31 entries, Take(30) keeps the 30 newest, and
        // Reverse pushes the oldest of them first so the newest ends up on top again.
        while (_undoStack.Count > MaxUndoSteps)
        {
            // Stack doesn't trim easily — drain and rebuild with exactly the 30 newest
            var all = _undoStack.ToArray();
            _undoStack.Clear();
            foreach (var s in all.Take(MaxUndoSteps).Reverse())
                _undoStack.Push(s);
        }
        UndoRedoStateChanged?.Invoke();
    }

    /// <summary>
    /// The current state goes onto the redo stack before the popped snapshot is restored, so
    /// RedoCircuit can return to it. Each step is a full teardown and rebuild.
    /// </summary>
    public void UndoCircuit()
    {
        if (_undoStack.Count == 0) return;
        _redoStack.Push(CaptureCircuitSnapshot());
        ApplyCircuitSnapshot(_undoStack.Pop());
        UndoRedoStateChanged?.Invoke();
    }

    public void RedoCircuit()
    {
        if (_redoStack.Count == 0) return;
        // The pre-redo state is pushed directly rather than through PushUndoSnapshot, so the
        // remaining redo entries are kept and the 30-step trim is not applied here.
        _undoStack.Push(CaptureCircuitSnapshot());
        ApplyCircuitSnapshot(_redoStack.Pop());
        UndoRedoStateChanged?.Invoke();
    }

    /// <summary>
    /// Components are recorded in list order with a type tag, position and any per-type settings.
    /// Wires become indices into Components plus pin names, which is what ApplyCircuitSnapshot and
    /// FindSavedPin rely on.
    /// </summary>
    private (List<SavedComponent> comps, List<SavedWire> wires) CaptureCircuitSnapshot()
    {
        var savedComps = new List<SavedComponent>();
        foreach (var c in Components)
        {
            var sc = new SavedComponent { X = c.X, Y = c.Y };
            switch (c)
            {
                case ArduinoComponent ac:      sc.Type = "Arduino";        sc.Board = ArduinoUno.BoardTag(ac.Model.Board); break;
                case LedComponent lc:          sc.Type = "Led";            sc.LedColor = (int)lc.Model.Color;       break;
                case ButtonComponent:          sc.Type = "Button";                                                    break;
                case ResistorComponent rc:     sc.Type = "Resistor";       sc.ResistorValueIndex = rc.Model.ValueIndex; break;
                case PotentiometerComponent pc:sc.Type = "Potentiometer";  sc.PotValue = pc.Model.Value;             break;
                case BuzzerComponent:          sc.Type = "Buzzer";                                                    break;
                case ServoComponent:           sc.Type = "Servo";                                                     break;
                case SmokeSensorComponent ssc: sc.Type = "SmokeSensor";    sc.SmokeValue = ssc.Model.SmokeLevel;    break;
                case LightSensorComponent lsc: sc.Type = "LightSensor";    sc.LightValue = lsc.Model.Brightness;   break;
                case QtrSensorComponent qsc:   sc.Type = "QtrSensor";      sc.QtrOffset = (float)qsc.Model.LineOffset;   sc.QtrAnalog=qsc.Model.Analog; break;
                case DcMotorComponent:              sc.Type = "DcMotor";     break;
                case L298DriverComponent:           sc.Type = "L298Driver";  break;
                case InfraredComponent:             sc.Type = "Infrared";    break;
                case UltrasonicComponent:            sc.Type = "Ultrasonic"; break;
                case Battery9VComponent bc:          sc.Type = "Battery9V"; sc.BatteryVoltage = (int)bc.Model.Voltage; break;
                case MiniBreadboardComponent:        sc.Type = "MiniBreadboard"; break;
                case DhtSensorComponent dhtc:        sc.Type = "DhtSensor"; sc.DhtTemp = dhtc.Model.Temperature; sc.DhtHumidity = dhtc.Model.Humidity; break;
                case RgbLedComponent:               sc.Type = "RgbLed"; break;
                case ObstacleTargetComponent obc:   sc.Type = "ObstacleTarget"; sc.ObstacleValue = obc.Model.DistanceCm; sc.ObstacleSurface=(int)obc.Model.Surface; break;
                case RelayComponent:                sc.Type = "Relay"; break;
                case AcLampComponent:               sc.Type = "AcLamp"; break;
                case LcdDisplayComponent lcdc:      sc.Type = "LcdDisplay"; sc.LcdFontSize = lcdc.Model.FontSize; sc.LcdFontColor = lcdc.Model.FontColor; break;
                case BluetoothComponent:            sc.Type = "BluetoothModule"; break;
                case LedMatrixComponent:            sc.Type = "LedMatrix"; break;
                default: continue;
            }
            savedComps.Add(sc);
        }
        var savedWires = new List<SavedWire>();
        foreach (var w in Wires)
        {
            // Unfinished wires are not saved.
            if (w.EndPin == null) continue;
            // Indices are positions in Components; a rebuild recreates components in the same
            // order, so the same index finds the new component.
            int srcIdx=Components.FindIndex(c=>c.Pins.Contains(w.StartPin));
            int tgtIdx=Components.FindIndex(c=>c.Pins.Contains(w.EndPin));
            if (srcIdx<0||tgtIdx<0) continue;
            // Colour is saved as a six-digit hex string without alpha. Waypoints are saved as [x,
            // y] pairs, or null when the wire has none, so auto routing resumes after a restore.
            savedWires.Add(new SavedWire {
                SrcIdx=srcIdx, SrcPin=w.StartPin.PinName,
                TgtIdx=tgtIdx, TgtPin=w.EndPin.PinName,
                Color=ColorToHex(w.WireColor), Routing=(int)w.Routing,
                BendX=w.BendX, BendY=w.BendY,
                WaypointsXY=w.Waypoints.Count>0?w.Waypoints.Select(p=>new[]{p.X,p.Y}).ToList():null });
        }
        return (savedComps, savedWires);
    }

    /// <summary>
    /// All interaction state and the engine are torn down first. Components are then replayed
    /// through the Add* methods, so each gets a fresh engine model, their saved settings are
    /// reapplied, and finally the wires are reconnected by index and pin name.
    /// </summary>
    private void ApplyCircuitSnapshot((List<SavedComponent> comps, List<SavedWire> wires) snap)
    {
        Wires.Clear(); Components.Clear();
        // The old views are discarded, so every reference to them (live wire, drag, selection,
        // segment drag) is dropped here.
        _liveWire = null; _dragging = null; _selected = null; Drawable.SelectedComponent = null;
        _selectedWire = null; _draggingSegWire = null; _draggingWpA=-1; _draggingWpB=-1; _wireBendUndoPushed=false;
        // The engine must be empty before the Add* calls below create new models in it.
        _engine.Reset();
        Sync();
        foreach (var sc in snap.comps)
        {
            CanvasComponent comp = sc.Type switch
            {
                "Arduino"    => AddArduino(sc.X, sc.Y, ArduinoUno.ParseBoard(sc.Board)),
                "Led"        => AddLed((CylaRex.Models.Components.LedColor)sc.LedColor, sc.X, sc.Y),
                "Button"     => AddButton(sc.X, sc.Y),
                "Resistor"   => AddResistor(sc.X, sc.Y),
                "Potentiometer" => AddPotentiometer(sc.X, sc.Y),
                "Buzzer"     => AddBuzzer(sc.X, sc.Y),
                "Servo"      => AddServo(sc.X, sc.Y),
                "SmokeSensor"=> AddSmokeSensor(sc.X, sc.Y),
                "LightSensor" => AddLightSensor(sc.X, sc.Y),
                "QtrSensor"   => AddQtrSensor(sc.X, sc.Y),
                "DcMotor"    => AddDcMotor(sc.X, sc.Y),
                "L298Driver" => AddL298Driver(sc.X, sc.Y),
                "Infrared"   => AddInfraredSensor(sc.X, sc.Y),
                "Ultrasonic"  => AddUltrasonicSensor(sc.X, sc.Y),
                "Battery9V"  => AddBattery9V(sc.X, sc.Y),
                "MiniBreadboard" => AddMiniBreadboard(sc.X, sc.Y),
                "DhtSensor"  => AddDhtSensor(sc.X, sc.Y),
                "RgbLed"     => AddRgbLed(sc.X, sc.Y),
                "ObstacleTarget" => AddObstacleTarget(sc.X, sc.Y),
                "Relay"      => AddRelay(sc.X, sc.Y),
                "AcLamp"     => AddAcLamp(sc.X, sc.Y),
                "LcdDisplay" => AddLcdDisplay(sc.X, sc.Y),
                "BluetoothModule" => AddBluetoothModule(sc.X, sc.Y),
                "LedMatrix"  => AddLedMatrix(sc.X, sc.Y),
                _ => null!
            };
            // Board kind and LED colour are already passed through the Add* calls. A saved 0 for
            // light, temperature, humidity or obstacle distance is treated as unset and replaced
            // with 800, 25, 60 or 50.
            if (comp is ResistorComponent rc)             rc.Model.ValueIndex = sc.ResistorValueIndex;
            else if (comp is PotentiometerComponent pc)   pc.Model.Value = sc.PotValue;
            else if (comp is SmokeSensorComponent ssc)    ssc.Model.SmokeLevel = sc.SmokeValue;
            else if (comp is LightSensorComponent lsc2)      lsc2.Model.Brightness = sc.LightValue > 0 ? sc.LightValue : 800;
            else if (comp is QtrSensorComponent qc2)         { qc2.Model.LineOffset=sc.QtrOffset; qc2.Model.Analog=sc.QtrAnalog; }
            else if (comp is DhtSensorComponent dhtc2)       { dhtc2.Model.Temperature = sc.DhtTemp > 0 ? sc.DhtTemp : 25; dhtc2.Model.Humidity = sc.DhtHumidity > 0 ? sc.DhtHumidity : 60; }
            else if (comp is ObstacleTargetComponent obc2) { obc2.Model.DistanceCm = sc.ObstacleValue > 0 ? sc.ObstacleValue : 50; obc2.Model.Surface=(CylaRex.Models.Components.ObstacleSurface)sc.ObstacleSurface; }
            else if (comp is Battery9VComponent bc2)       bc2.Model.Voltage = (CylaRex.Models.Components.BatteryVoltage)sc.BatteryVoltage;
            else if (comp is LcdDisplayComponent lcdc2)    { if (sc.LcdFontSize > 0f) lcdc2.Model.FontSize = sc.LcdFontSize; if (!string.IsNullOrEmpty(sc.LcdFontColor)) lcdc2.Model.FontColor = sc.LcdFontColor; }
        }
        foreach (var sw in snap.wires)
        {
            // Indices outside the rebuilt list are skipped.
            if (sw.SrcIdx<0||sw.SrcIdx>=Components.Count||sw.TgtIdx<0||sw.TgtIdx>=Components.Count) continue;
            var srcPin=FindSavedPin(Components[sw.SrcIdx],sw.SrcPin);
            var tgtPin=FindSavedPin(Components[sw.TgtIdx],sw.TgtPin);
            if (srcPin==null||tgtPin==null) continue;
            // A non-rail pin already used by an earlier wire in this list rejects the later one,
            // the same one-wire rule StartWire applies.
            if (srcPin.IsConnected&&!IsRailPin(srcPin)) continue;
            if (tgtPin.IsConnected&&!IsRailPin(tgtPin)) continue;
            // The engine link always gets the colour "#FF4444"; the visible colour comes from the
            // saved hex.
            _engine.Connect(srcPin.ModelPin, tgtPin.ModelPin, "#FF4444");
            var w=new WireModel{StartPin=srcPin,Routing=(WireRouting)sw.Routing,BendX=sw.BendX,BendY=sw.BendY,WireColor=Microsoft.Maui.Graphics.Color.FromArgb(sw.Color)};
            if (sw.WaypointsXY?.Count>0) w.Waypoints.AddRange(sw.WaypointsXY.Select(xy=>new Microsoft.Maui.Graphics.PointF(xy[0],xy[1])));
            // Both pins are marked connected only once the wire is fully built, and the wire is
            // then added to the list.
            w.EndPin=tgtPin; srcPin.IsConnected=true; tgtPin.IsConnected=true;
            Wires.Add(w);
        }
        // A single sync, repaint and topology event after the whole rebuild, rather than one per
        // wire.
        Sync(); Invalidate(); WireTopologyChanged?.Invoke();
    }

    private WireModel? FinaliseWire(PinPoint start, PinPoint end)
    {
        // Joining a pin to itself returns null before anything else happens.
        if (start == end) return null;
        PushUndoSnapshot();
        // A non-rail end that already has a wire makes FinaliseWire return null without a status
        // message.
        if (start.IsConnected && !IsRailPin(start)) return null;
        if (end.IsConnected && !IsRailPin(end)) return null;
        // The engine connection is made before the view-side wire exists; the pins' IsConnected
        // flags follow below.
        _engine.Connect(start.ModelPin, end.ModelPin, "#FF4444");

        var wire = new WireModel { StartPin = start };
        wire.Complete(end);
        // VCC/GND can be tied to as many pins as a student wants.
        start.IsConnected = true;
        end.IsConnected   = true;
        Wires.Add(wire);
        Sync(); Invalidate();
        // Status shows the two pin names joined.
        StatusChanged?.Invoke($"✅ {start.PinName} → {end.PinName}");
        // Topology listeners run after the wire is in Wires and synced, so any rerouting they
        // trigger sees the new wire.
        WireTopologyChanged?.Invoke();
        return wire;
    }

    /// <summary>
    /// Decides what a touch starts, in priority order: annotation, pending placement, finishing a
    /// live wire, trash, pins, controls, wire bending, component drag, wire selection. The first
    /// that applies wins and returns.
    /// </summary>
    public void TouchDown(float x, float y)
    {
        // Any touch resets the mascot's idle state.
        if (IsMascotActive) Mascot.ResetIdle();
        // In text mode a tap places text: the mode turns off after one use, and the page is asked
        // to collect the text for this point.
        if (Mode == InteractionMode.Annotate && Annotation.IsTextMode)
        {
            Annotation.IsTextMode = false;
            TextPlacementRequested?.Invoke(x, y);
            return;
        }
        if (Mode == InteractionMode.Annotate) { Annotation.BeginStroke(x, y); Invalidate(); return; }
        // The placement itself happens in TouchUp; TouchDown only swallows the touch.
        if (PendingPlacement != PlacementType.None) return;

        // Wire-end attempt — a live wire is finished (or cancelled) before
        // anything else under the finger is considered.
        if (_liveWire != null)
        {
            var startPin = _liveWire.StartPin;
            // The start pin is excluded, so tapping it again never counts as the target.
            var candidates = PinCandidatesAt(x, y, startPin);
            // With two or more candidates and a subscriber, the wire stays live until the page
            // calls back; a null choice leaves it live and only repaints. With no subscriber, two
            // or more candidates fall to the else branch and cancel the wire.
            if (candidates.Count >= 2 && PinChoiceRequested != null)
            {
                // Several parallel / grouped pins sit under the finger — ask
                // which one the student meant.
                PinChoiceRequested(candidates, chosen =>
                {
                    if (chosen != null)
                    {
                        PinTouchDetected?.Invoke(chosen.PinName, x, y);
                        FinaliseWire(startPin, chosen);
                        _liveWire = null;
                        Drawable.LiveWire = null;
                    }
                    Invalidate();
                });
                return;
            }
            // Exactly one candidate completes the wire and no candidate cancels it; either way the
            // live wire ends below.
            if (candidates.Count == 1)
            {
                PinTouchDetected?.Invoke(candidates[0].Pin.PinName, x, y);
                FinaliseWire(startPin, candidates[0].Pin);
            }
            else
                StatusChanged?.Invoke("Wire cancelled");
            _liveWire = null;
            Drawable.LiveWire = null;
            Invalidate();
            return;
        }

        // Trash bin — delete whatever is currently selected (wire or component)
        if (IsOverTrash(x, y))
        {
            // The trash bin acts only when a wire or component is selected, with the wire checked
            // first. Otherwise the touch falls through to normal hit testing.
            if (_selectedWire != null) { DeleteRequested?.Invoke("تريد حذف هذا السلك؟"); return; }
            if (_selected     != null) { DeleteRequested?.Invoke("تريد حذف \"" + _selected.Label + "\"؟"); return; }
        }

        var pinCandidates = PinCandidatesAt(x, y);
        // Button caps sit directly ON the button's legs — the cap only wins
        // over a pin when it is clearly the nearer target.
        var hitBtn = Components.OfType<ButtonComponent>().FirstOrDefault(b => b.HitCap(x, y));
        // The cap wins only when the touch is strictly nearer its centre than the nearest pin.
        // Example: 5 from the centre against 8 from a pin compares 25 with 64, so the button
        // toggles.
        if (hitBtn != null && pinCandidates.Count > 0)
        {
            float bdx = x - (hitBtn.X + hitBtn.W/2f);
            float bdy = y - (hitBtn.Y + hitBtn.H/2f);
            float pdx = x - pinCandidates[0].Pin.CanvasX;
            float pdy = y - pinCandidates[0].Pin.CanvasY;
            if (bdx*bdx + bdy*bdy < pdx*pdx + pdy*pdy) { SelectWire(null); ToggleButton(hitBtn); return; }
        }

        // With several pins under the finger, the wire starts only inside the callback, once the
        // page reports a choice.
        if (pinCandidates.Count >= 2 && PinChoiceRequested != null)
        {
            // Several parallel / grouped pins sit under the finger — ask which
            // one the student meant.
            PinChoiceRequested(pinCandidates, chosen =>
            {
                if (chosen == null) return;
                PinTouchDetected?.Invoke(chosen.PinName, x, y);
                SelectWire(null);
                StartWire(chosen);
                Invalidate();
            });
            return;
        }

        // A single pin starts a wire. With no pin, the else-if chain below tries, in order: button
        // cap, pot knob, the sliders, QTR type toggle, drag handle, resistor body, obstacle colour
        // toggle, ultrasonic body, battery voltage toggle, DHT sliders, inner wire segment,
        // component body, wire, and finally empty canvas, which clears the selection.
        if (pinCandidates.Count == 1)
        {
            var pin = pinCandidates[0].Pin;
            PinTouchDetected?.Invoke(pin.PinName, x, y);
            SelectWire(null);
            StartWire(pin);
        }
        else if (Components.OfType<ButtonComponent>().FirstOrDefault(b => b.HitCap(x, y)) is { } btn) { SelectWire(null); ToggleButton(btn); }
        else if (Components.OfType<PotentiometerComponent>().FirstOrDefault(p => p.HitKnob(x, y)) is { } pot) { SelectWire(null); _potDragging = pot; pot.BeginRotate(x, y); }
        else if (Components.OfType<SmokeSensorComponent>().FirstOrDefault(s => s.HitSlider(x, y)) is { } sens) { SelectWire(null); _smokeDragging = sens; }
        else if (Components.OfType<LightSensorComponent>().FirstOrDefault(l => l.HitSlider(x, y)) is { } ldr) { SelectWire(null); _lightDragging = ldr; }
        else if (Components.OfType<QtrSensorComponent>().FirstOrDefault(q => q.HitSlider(x, y)) is { } qrc) { SelectWire(null); _qtrDragging = qrc; DragQtr(x); }
        else if (Components.OfType<QtrSensorComponent>().FirstOrDefault(q => q.HitTypeToggle(x, y)) is { } qrt)
        {
            SelectWire(null);
            // The toggle flips the QTR model between analog and timed digital output, and the
            // status line explains which wiring each mode expects.
            qrt.Model.Analog = !qrt.Model.Analog;
            StatusChanged?.Invoke(qrt.Model.Analog
                ? "QTR-8A: analog outputs — wire S1..S8 to A0..A7 (a Nano has all eight)"
                : "QTR-8RC: timed digital outputs — any digital pins");
            Invalidate();
        }
        // Component drag handle
        else if (Components.LastOrDefault(c => c.HitDragHandle(x, y)) is { } containedComp)
        { PushUndoSnapshot(); SelectWire(null); Select(containedComp); containedComp.BeginDrag(x, y); _dragging = containedComp; }
        else if (Components.OfType<ResistorComponent>().FirstOrDefault(r => r.HitBody(x, y)) is { } res) { SelectWire(null); CycleResistor(res); }
        else if (Components.OfType<ObstacleTargetComponent>().FirstOrDefault(c => c.HitColorToggle(x, y)) is { } obt) { SelectWire(null); ToggleObstacleSurface(obt); }
        else if (Components.OfType<UltrasonicComponent>().FirstOrDefault(c => c.HitBody(x, y)) is { } us) { SelectWire(null); CycleUltrasonic(us); }
        else if (Components.OfType<Battery9VComponent>().FirstOrDefault(c => c.HitVoltageToggle(x, y)) is { } bat) { SelectWire(null); CycleBatteryVoltage(bat); }
        else if (Components.OfType<DhtSensorComponent>().FirstOrDefault(c => c.HitTempSlider(x, y)) is { } dhtT) { SelectWire(null); _dhtTempDragging = dhtT; }
        else if (Components.OfType<DhtSensorComponent>().FirstOrDefault(c => c.HitHumSlider(x, y)) is { } dhtH) { SelectWire(null); _dhtHumDragging = dhtH; }

        // ── Manual wire bend: drag inner segment ──────────
        else if (_selectedWire is { IsCompleted: true } selW && Drawable.DisplayMode != DisplayMode.Schematic
                 && BuildWirePath(selW) is var path
                 && HitInnerSegment(x, y, path, out bool horiz, out int idxA, out int idxB, out float axA, out float axB))
        {
            // Bending applies only to the already selected, completed wire, and never in schematic
            // view. It starts only when the touch is on an axis-aligned inner segment of the
            // wire's current path.
            var w = selW;

            // First bend — promote auto-route to manual waypoints
            if (w.Waypoints.Count == 0)
            {
                // The first bend turns the auto route into manual waypoints: the path minus its
                // two pin endpoints becomes Waypoints, and BendX/BendY are cleared so only the
                // waypoints shape the wire. Path index i then maps to waypoint i - 1.
                w.Waypoints.AddRange(path.Skip(1).SkipLast(1));
                w.BendX = null; w.BendY = null;
            }
            // Only one undo step is pushed per bend gesture.
            if (!_wireBendUndoPushed) { PushUndoSnapshot(); _wireBendUndoPushed = true; }
            _draggingSegWire       = w;
            _draggingWpA           = idxA;
            _draggingWpB           = idxB;
            _draggingSegIsHoriz    = horiz;
            _draggingSegAxisA      = axA;
            _draggingSegAxisB      = axB;
            // The touch point is the base against which TouchMove measures the drag offset.
            _wireDragStartX        = x;
            _wireDragStartY        = y;
            Invalidate();
        }
        // Full-footprint hit: the whole component is touchable, not just the
        // little drag handle overlapping its pins.
        else if ((Components.LastOrDefault(c => c.HitBody(x, y))
                 ?? Components.LastOrDefault(c => c.HitBodyPadded(x, y, 8f))) is { } comp)
        { PushUndoSnapshot(); Select(comp); comp.BeginDrag(x, y); _dragging = comp; }
        // Wire hit — select it to show delete button
        else if (WireAt(x, y) is { } wire)
        {
            // A plain wire hit selects the wire, so its delete, colour and flip actions become
            // available.
            SelectWire(wire);
            _wireDragStartX = x; _wireDragStartY = y;
        }
        else { SelectWire(null); Select(null); }
    }

    /// <summary>
    /// Annotation draws strokes. A pending placement moves the preview snapped to 20 units but does
    /// not return, so later steps still run. Slider drags update their model and the engine;
    /// segment drags move waypoints; otherwise the hover, a component drag or the live wire's loose
    /// end follows the finger.
    /// </summary>
    public void TouchMove(float x, float y)
    {
        if (Mode == InteractionMode.Annotate) { Annotation.AddPoint(x, y); Invalidate(); return; }
        // Snapping rounds to the nearest multiple of 20: x 47 gives round(2.35) = 2, so 40; x 51
        // gives round(2.55) = 3, so 60.
        if (PendingPlacement != PlacementType.None) { Drawable.PlacementPreviewX = MathF.Round(x / 20f) * 20f; Drawable.PlacementPreviewY = MathF.Round(y / 20f) * 20f; Invalidate(); }
        // Each slider drag runs PropagateAll and UpdateAll straight away, so wired parts see the
        // new value before the next step. Percentages use integer division: level 512 gives 512 *
        // 100 / 1023 = 50.
        if (_smokeDragging != null) { _smokeDragging.DragSlider(x); _smokeDragging.Model.Update(); _engine.PropagateAll(); _engine.UpdateAll(); Invalidate(); StatusChanged?.Invoke($"💨 Smoke: {_smokeDragging.Model.SmokeLevel}/1023  ({_smokeDragging.Model.SmokeLevel*100/1023}%)  DO: {(_smokeDragging.Model.IsDetecting?"LOW ⚠":"HIGH")}"); return; }
        if (_potDragging    != null) { _potDragging.RotateBy(x, y); _potDragging.Model.Update(); _engine.PropagateAll(); _engine.UpdateAll(); Invalidate(); StatusChanged?.Invoke($"🎛 Pot  {_potDragging.Model.Value}/1023  ({_potDragging.Model.Fraction*100f:F0}%)"); return; }
        if (_qtrDragging != null) { DragQtr(x); return; }
        if (_lightDragging != null) { _lightDragging.DragSlider(x); _lightDragging.Model.Update(); _engine.PropagateAll(); _engine.UpdateAll(); Invalidate(); int pct=_lightDragging.Model.Brightness*100/1023; StatusChanged?.Invoke($"☀ Light: {_lightDragging.Model.Brightness}/1023  ({pct}%)  OUT: {(_lightDragging.Model.OUT.State==PinState.High?"HIGH":"LOW")}"); return; }

        // DHT temp/humidity drag
        if (_dhtTempDragging != null) { _dhtTempDragging.DragTempSlider(x); _engine.PropagateAll(); _engine.UpdateAll(); Invalidate(); StatusChanged?.Invoke($"🌡 DHT Temp: {_dhtTempDragging.Model.Temperature}°C  💧 {_dhtTempDragging.Model.Humidity}%"); return; }
        // Both DHT branches print temperature and humidity together, whichever slider moved.
        if (_dhtHumDragging != null)  { _dhtHumDragging.DragHumSlider(x); _engine.PropagateAll(); _engine.UpdateAll(); Invalidate(); StatusChanged?.Invoke($"🌡 DHT Temp: {_dhtHumDragging.Model.Temperature}°C  💧 {_dhtHumDragging.Model.Humidity}%"); return; }

        // ── Manual wire bend ──────────────────────────────
        if (_draggingSegWire != null)
        {
            // Both waypoints get the same new axis value, so the segment stays straight and its
            // neighbours stretch. Example: base axis 100, drag start y 200 and finger at y 230
            // give a new y of 130.
            var w = _draggingSegWire!;
            if (_draggingSegIsHoriz)
            {
                float newY = _draggingSegAxisA + (y - _wireDragStartY);
                w.Waypoints[_draggingWpA] = new PointF(w.Waypoints[_draggingWpA].X, newY);
                w.Waypoints[_draggingWpB] = new PointF(w.Waypoints[_draggingWpB].X, newY);
            }
            else
            {
                float newX = _draggingSegAxisA + (x - _wireDragStartX);
                w.Waypoints[_draggingWpA] = new PointF(newX, w.Waypoints[_draggingWpA].Y);
                w.Waypoints[_draggingWpB] = new PointF(newX, w.Waypoints[_draggingWpB].Y);
            }
            Invalidate();
            return;
        }

        // Hover is reached only after the early returns above, so it is not updated during slider
        // or segment drags.
        UpdateHover(x, y);

        if (_dragging != null)
        {
            _dragging.MoveDrag(x, y);
            // The trash highlight follows the finger so the user sees that releasing here will
            // delete.
            Drawable.TrashHot = IsOverTrash(x, y);
            // Routes are recomputed because the moved component's pins, and any obstacle its body
            // forms, have changed position.
            Drawable.InvalidateRoutes(); // component moved → wires must re-route
            if (_dragging is UltrasonicComponent or ObstacleTargetComponent)
            {
                UpdateUltrasonicDistances();
                // Distances are refreshed for every target, but only the first target's distance
                // is reported; 30 cm or less is labelled near.
                int? dist = Components.OfType<ObstacleTargetComponent>().FirstOrDefault()?.Model.DistanceCm;
                if (dist.HasValue) StatusChanged?.Invoke($"📏 {dist.Value} cm  {(dist.Value <= 30 ? "NEAR ⚠ Echo: HIGH" : "Echo: LOW")}");
            }
            // Infrared detection depends on sensor-to-target gaps, so it is refreshed whenever
            // either side moves.
            if (_dragging is InfraredComponent or ObstacleTargetComponent) UpdateInfraredDetection();
            Invalidate();
        }
        else if (_liveWire != null)
        { _liveWire.DragX = x; _liveWire.DragY = y; Invalidate(); }
    }
    public void HoverMove(float worldX, float worldY)
    {
        // In annotate mode only the eraser uses hover, to draw its cursor ring; pin hover is left
        // untouched.
        if (Mode == InteractionMode.Annotate)
        {
            // Only the eraser wants desktop hover — update its cursor ring.
            if (Annotation.IsErasing) { Annotation.UpdateEraserCursor(worldX, worldY); Invalidate(); }
            return;
        }
        // Hover updates the pin highlight, and during placement the preview follows the pointer on
        // the same 20-unit grid as TouchMove.
        UpdateHover(worldX, worldY);
        if (PendingPlacement != PlacementType.None)
        {
            Drawable.PlacementPreviewX = MathF.Round(worldX / 20f) * 20f;
            Drawable.PlacementPreviewY = MathF.Round(worldY / 20f) * 20f;
            Invalidate();
        }
    }
    public void ClearHover()
    {
        // Does nothing when no pin is highlighted, so repeated calls cost no repaint.
        if (_hovered == null) return;
        _hovered.IsHovered = false;
        _hovered = null;
        Drawable.HoveredPin = null;
        Invalidate();
    }
    public void TouchUp(float x, float y)
    {
        if (Mode == InteractionMode.Annotate) { Annotation.EndStroke(); Invalidate(); return; }
        // Placement pushes undo, clears the pending type on both controller and drawable before
        // placing, snaps the point to the 20-unit grid and creates the component.
        if (PendingPlacement != PlacementType.None)
        {
            PushUndoSnapshot();
            var type  = PendingPlacement;
            PendingPlacement = PlacementType.None;
            Drawable.PendingPlacement = PlacementType.None;
            float gx  = MathF.Round(x / 20f) * 20f;
            float gy  = MathF.Round(y / 20f) * 20f;
            DoPlaceComponent(type, gx, gy);
            StatusChanged?.Invoke($"✅ Component placed — drag to reposition or wire pins");
            Invalidate(); return;
        }
        // Ending a slider drag only drops the reference; the value was already applied during
        // TouchMove.
        if (_smokeDragging != null) { _smokeDragging = null; return; }
        if (_lightDragging != null) { _lightDragging = null; return; }
        if (_qtrDragging != null) { _qtrDragging = null; return; }
        if (_potDragging != null)  { _potDragging = null; return; }
        if (_dhtTempDragging != null) { _dhtTempDragging = null; return; }
        if (_dhtHumDragging != null)  { _dhtHumDragging  = null; return; }

        // Manual wire bend — snap to grid on release
        if (_draggingSegWire != null)
        {
            // On release every waypoint, not only the two dragged ones, is snapped to the 20-unit
            // grid. Example: (133, 47) becomes (140, 40).
            var w = _draggingSegWire!;
            for (int i = 0; i < w.Waypoints.Count; i++)
            {
                var pt = w.Waypoints[i];
                w.Waypoints[i] = new PointF(MathF.Round(pt.X/20f)*20f, MathF.Round(pt.Y/20f)*20f);
            }
            _draggingSegWire       = null;
            _draggingWpA           = -1;
            _draggingWpB           = -1;
            _wireBendUndoPushed    = false;
            Drawable.InvalidateRoutes();
            Invalidate();
            return;
        }
        // Reset here as well, so a touch that did not bend still leaves the next bend free to push
        // its undo step.
        _wireBendUndoPushed = false; // reset for next drag

        if (_dragging != null)
        {
            // The trash test uses the release point and runs before EndDrag. Dropping on the bin
            // deletes through DeleteComponent, which pushes another undo step after the one pushed
            // when the drag began.
            bool overTrash = IsOverTrash(x, y);
            _dragging.EndDrag();
            var inProgress = _dragging;
            _dragging = null;
            Drawable.TrashHot = false;
            if (overTrash) { DeleteComponent(inProgress); return; }
            // After a normal drop, sensors are re-measured and routes recomputed around the new
            // position.
            UpdateUltrasonicDistances();
            UpdateInfraredDetection();
            Drawable.InvalidateRoutes(); // drag finished → re-route around obstacle
            Invalidate();
            return;
        }

        if (_liveWire != null)
        {
            var dragStart = _liveWire.StartPin;
            // Same candidate rules as finishing a wire in TouchDown, again excluding the start
            // pin.
            var candidates = PinCandidatesAt(x, y, dragStart);
            if (candidates.Count >= 2 && PinChoiceRequested != null)
            {
                PinChoiceRequested(candidates, chosen =>
                {
                    if (chosen != null)
                    {
                        PinTouchDetected?.Invoke(chosen.PinName, x, y);
                        FinaliseWire(dragStart, chosen);
                        _liveWire = null;
                        Drawable.LiveWire = null;
                    }
                    Invalidate();
                });
                return;
            }
            // With exactly one candidate the wire completes on release; two or more with no
            // subscriber leave target null, so the wire is then kept open or cancelled.
            PinPoint? target = candidates.Count == 1 ? candidates[0].Pin : null;
            if (target != null)
            {
                PinTouchDetected?.Invoke(target.PinName, x, y);
                FinaliseWire(_liveWire.StartPin, target);
                _liveWire = null;
                Drawable.LiveWire = null;
                Invalidate();
            }
            else if (_liveWire.StartPin.HitTest(x,y,22f))
            {
                // Released close to start pin — keep live wire open, user can tap target pin
                StatusChanged?.Invoke($"Wiring from {_liveWire.StartPin.PinName} — tap target pin");
            }
            else
            {
                // A release more than 22 units from the start pin, over no pin, cancels the wire.
                // A release within 22 keeps it open, so the next TouchDown can finish it
                // tap-to-tap.
                StatusChanged?.Invoke("Wire cancelled — tap a valid pin");
                _liveWire = null;
                Drawable.LiveWire = null;
                Invalidate();
            }
            return;
        }

    }

    // ─────────────────────────────────────────────
    // CANVAS INTERACTION
    // ─────────────────────────────────────────────

    public void SetMode(InteractionMode mode)
    {
        // Entering annotate clears the pin highlight; leaving it turns the eraser off.
        if (mode == InteractionMode.Annotate) ClearHover();
        if (Mode == InteractionMode.Annotate && mode != InteractionMode.Annotate) Annotation.IsErasing = false;
        Mode = mode;
        StatusChanged?.Invoke(mode switch {
            InteractionMode.Wire     => "Wire mode — tap a pin to start",
            InteractionMode.Annotate => "✏ Annotation mode — draw on canvas",
            _                        => "Select mode — drag or tap components"
        });
    }

    // ── Centre-of-view placement (accessibility path) ─────────────────────────
    // Drops the component at the centre of the CURRENT view instead of needing
    // a drag from the palette, nudged a touch down-right so stacked placements
    // stay findable.
    public void PlaceAtViewCenter(PlacementType type, float viewW, float viewH)
    {
        // Places the component near the current view centre without needing a drag from the
        // palette.
        if (type == PlacementType.None) return;
        // n cycles 0..4 with the component count, and each step shifts the drop point 20 units
        // right and down. Example: 7 components gives n = 2.
        int n = Components.Count % 5; // successive placements fan out, not overlap
        // Converts the screen centre to world coordinates as (viewW/2 - OffsetX) / Scale, then
        // adds 140 + 20n across and -20 + 20n down. Example: viewW 800, OffsetX 0, Scale 1 and n =
        // 2 gives 400 + 140 + 40 = 580, which is already on the grid.
        float wx = (viewW * 0.5f - Transform.OffsetX) / Transform.Scale + 140f + n * 20f;
        float wy = (viewH * 0.5f - Transform.OffsetY) / Transform.Scale - 20f + n * 20f;
        float gx = MathF.Round(wx / 20f) * 20f;
        float gy = MathF.Round(wy / 20f) * 20f;
        PushUndoSnapshot();
        DoPlaceComponent(type, gx, gy);
        PendingPlacement = PlacementType.None;
        Drawable.PendingPlacement = PlacementType.None;
        // A live wire is dropped so the new component does not appear mid-wiring.
        if (_liveWire != null) { _liveWire = null; Drawable.LiveWire = null; }
        StatusChanged?.Invoke("✅ Component added at centre — drag to reposition or wire pins");
        Invalidate();
    }

    private void DoPlaceComponent(PlacementType type, float gx, float gy)
    {
        // A type with no case, such as None, places nothing.
        switch (type)
        {
            case PlacementType.Arduino:       AddArduino(gx, gy); break;
            case PlacementType.ArduinoNano:   AddArduino(gx, gy, BoardKind.Nano); break;
            case PlacementType.ArduinoMega:   AddArduino(gx, gy, BoardKind.Mega); break;
            case PlacementType.Esp32:         AddArduino(gx, gy, BoardKind.Esp32); break;
            case PlacementType.LedMatrix:     AddLedMatrix(gx, gy); break;
            case PlacementType.Led:           AddLed(CylaRex.Models.Components.LedColor.Red, gx, gy); break;
            case PlacementType.RgbLed:        AddRgbLed(gx, gy); break;
            case PlacementType.Button:        AddButton(gx, gy); break;
            case PlacementType.Resistor:      AddResistor(gx, gy); break;
            case PlacementType.Potentiometer: AddPotentiometer(gx, gy); break;
            case PlacementType.Buzzer:        AddBuzzer(gx, gy); break;
            case PlacementType.Servo:         AddServo(gx, gy); break;
            case PlacementType.SmokeSensor:   AddSmokeSensor(gx, gy); break;
            case PlacementType.LightSensor:   AddLightSensor(gx, gy); break;
            case PlacementType.QtrSensor:     AddQtrSensor(gx, gy); break;
            case PlacementType.DcMotor:       AddDcMotor(gx, gy); break;
            case PlacementType.L298Driver:    AddL298Driver(gx, gy); break;
            case PlacementType.Infrared:      AddInfraredSensor(gx, gy); break;
            case PlacementType.Ultrasonic:    AddUltrasonicSensor(gx, gy); break;
            case PlacementType.Battery9V:     AddBattery9V(gx, gy); break;
            case PlacementType.MiniBreadboard: AddMiniBreadboard(gx, gy); break;
            case PlacementType.DhtSensor:     AddDhtSensor(gx, gy); break;
            case PlacementType.ObstacleTarget: AddObstacleTarget(gx, gy); break;
            case PlacementType.Relay:         AddRelay(gx, gy); break;
            case PlacementType.AcLamp:        AddAcLamp(gx, gy); break;
            case PlacementType.LcdDisplay:    AddLcdDisplay(gx, gy); break;
            case PlacementType.BluetoothModule: AddBluetoothModule(gx, gy); break;
        }
    }

    public void BeginPlacement(PlacementType type)
    {
        // Choosing the type that is already pending cancels it, so the palette button works as a
        // toggle.
        if (PendingPlacement == type) { CancelPlacement(); return; }
        // A live wire is dropped when placement begins.
        if (_liveWire != null) { _liveWire = null; Drawable.LiveWire = null; }
        PendingPlacement = type;
        Drawable.PendingPlacement = type;
        // The display name for the status line; types without an entry show "Component".
        string name = type switch {
            PlacementType.ArduinoNano => "Arduino Nano", PlacementType.Led    => "LED 💡", PlacementType.RgbLed => "RGB LED 🎨",
            PlacementType.Button => "Button 🔘", PlacementType.Resistor => "Resistor ⚡",
            PlacementType.Potentiometer => "Potentiometer 🎛", PlacementType.Buzzer => "Buzzer 🔔",
            PlacementType.Servo  => "Servo ⚙",        PlacementType.SmokeSensor => "Smoke Sensor 💨",
            PlacementType.LightSensor => "Light Sensor ☀",     PlacementType.QtrSensor => "QTR-8 Line Sensor",
            PlacementType.DcMotor => "DC Motor 🔄",            PlacementType.L298Driver => "L298N Driver 🔧",
            PlacementType.Infrared => "IR Sensor 🔴",          PlacementType.Ultrasonic => "Ultrasonic HC-SR04 🔊",
            PlacementType.Battery9V => "9V Battery 🔋", PlacementType.MiniBreadboard => "Mini Breadboard 🟫",
            PlacementType.DhtSensor => "DHT11 Temp+Humidity 🌡", PlacementType.ObstacleTarget => "Obstacle Target 📏",
            PlacementType.LcdDisplay => "LCD 20x4 🖥", PlacementType.BluetoothModule => "Bluetooth HC-05 📶",
            _ => "Component"
        };
        StatusChanged?.Invoke($"Tap on canvas to place {name}  •  tap button again to cancel");
        Invalidate();
    }

    /// <summary>
    /// Aborts the current gesture. Slider drags stop, and a segment drag restores both endpoints to
    /// their original axis values. A component drag moves back to the touch-down point and ends,
    /// and a live wire is dropped. Undo steps already pushed stay on the stack.
    /// </summary>
    public void CancelTouch(float downX, float downY)
    {
        if (Mode == InteractionMode.Annotate) { Annotation.EndStroke(); Invalidate(); return; }
        _smokeDragging = null; _lightDragging = null; _qtrDragging = null; _potDragging = null; _dhtTempDragging = null; _dhtHumDragging = null;

        if (_draggingSegWire != null)
        {
            var w = _draggingSegWire!;
            if (_draggingSegIsHoriz)
            { w.Waypoints[_draggingWpA] = new PointF(w.Waypoints[_draggingWpA].X, _draggingSegAxisA);
              w.Waypoints[_draggingWpB] = new PointF(w.Waypoints[_draggingWpB].X, _draggingSegAxisB); }
            else
            { w.Waypoints[_draggingWpA] = new PointF(_draggingSegAxisA,              w.Waypoints[_draggingWpA].Y);
              w.Waypoints[_draggingWpB] = new PointF(_draggingSegAxisB,              w.Waypoints[_draggingWpB].Y); }
            _draggingSegWire       = null; _draggingWpA = -1; _draggingWpB = -1; _wireBendUndoPushed = false;
            Drawable.InvalidateRoutes();
        }
        if (_dragging != null)
        {
            // MoveDrag receives the same point TouchDown passed to BeginDrag, which puts the
            // component back before EndDrag.
            _dragging.MoveDrag(downX, downY);
            _dragging.EndDrag(); _dragging = null; Drawable.TrashHot = false;
            Drawable.InvalidateRoutes();
            // Sensors are re-measured after the component returns to its old position.
            UpdateUltrasonicDistances();
            UpdateInfraredDetection();
        }
        if (_liveWire != null) { _liveWire = null; Drawable.LiveWire = null; }
        Invalidate();
    }

    public void CancelPlacement()
    {
        PendingPlacement = PlacementType.None;
        Drawable.PendingPlacement = PlacementType.None;
        StatusChanged?.Invoke("Placement cancelled");
        Invalidate();
    }

    public void DeleteSelected()
    {
        // A selected wire is deleted in preference to a selected component; the component path
        // also removes every wire attached to it.
        PushUndoSnapshot();
        if (_selectedWire != null)
        {
            if (_selectedWire.EndPin != null)
                _engine.Disconnect(_selectedWire.StartPin.ModelPin, _selectedWire.EndPin.ModelPin);
            _selectedWire.StartPin.IsConnected = false;
            if (_selectedWire.EndPin != null) _selectedWire.EndPin.IsConnected = false;
            Wires.Remove(_selectedWire);
            _selectedWire.IsSelected = false;
            _selectedWire = null;
            CylaRex.Services.SoundService.PlayTrash();
            Sync(); Invalidate();
            StatusChanged?.Invoke("Wire deleted");
            WireTopologyChanged?.Invoke();
            return;
        }
        if (_selected == null) return;
        RemoveComponentInternal(_selected);
        _selected = null;
        CylaRex.Services.SoundService.PlayTrash();
        Sync(); Invalidate(); StatusChanged?.Invoke("Component deleted");
        WireTopologyChanged?.Invoke();
        ComponentListChanged?.Invoke();
    }

    /// Deletes a specific component chosen from the circuit list: every wire
    /// attached to it is removed (with undo), then the component itself goes.
    public void DeleteComponent(CanvasComponent comp)
    {
        // Null components and components not on the canvas are ignored, with no undo step pushed.
        if (comp == null || !Components.Contains(comp)) return;
        PushUndoSnapshot();
        RemoveComponentInternal(comp);
        // The selection is cleared only when the deleted component was the selected one.
        if (ReferenceEquals(_selected, comp)) _selected = null;
        SoundService.PlayTrash();
        Sync(); Invalidate();
        StatusChanged?.Invoke("🗑 تم حذف المكوّن");
        WireTopologyChanged?.Invoke();
        ComponentListChanged?.Invoke();
    }

    private void RemoveComponentInternal(CanvasComponent comp)
    {
        // Collect and remove all attached wires
        var attached=Wires.Where(w=>comp.Pins.Contains(w.StartPin)||(w.EndPin!=null&&comp.Pins.Contains(w.EndPin))).ToList();
        // Each attached wire is disconnected in the engine (when completed), its ends are
        // unflagged and it is removed; a selected wire among them is deselected. The list was
        // copied first with ToList, so removing from Wires inside the loop is allowed.
        foreach (var w in attached)
        {
            if (w.EndPin!=null) _engine.Disconnect(w.StartPin.ModelPin,w.EndPin.ModelPin);
            w.StartPin.IsConnected=false;
            if (w.EndPin!=null) w.EndPin.IsConnected=false;
            if (w==_selectedWire) _selectedWire=null;
            Wires.Remove(w);
        }
        // Remove from engine component list via pin mapping
        var eng=_engine.Components.FirstOrDefault(ec=>comp.Pins.Any(cp=>ec.Pins.Contains(cp.ModelPin)));
        // The matching engine component, found through shared model pins, is removed from the
        // engine before the view leaves Components.
        if (eng!=null) _engine.RemoveComponent(eng);
        // A buzzer's audio is stopped explicitly, so sound does not outlive the deleted part.
        if (comp is BuzzerComponent bz) bz.StopAudio();
        Components.Remove(comp);
    }
    // ── Trash bin hit test ─────────────────────────────────────────────────
    private bool IsOverTrash(float worldX, float worldY)
    {
        // The trash rectangle is in screen coordinates, so the world point is converted first; a
        // hidden or not-yet-measured bin never matches.
        if (!Drawable.ShowTrashBin || Drawable.TrashRectScreen.Width <= 0f) return false;
        var screen = Transform.WorldToScreen(worldX, worldY);
        return Drawable.TrashRectScreen.Contains(screen.X, screen.Y);
    }

    public void RightClickAt(float x, float y)
    {
        // A right-click on a pin does nothing, so context deletion never starts from a pin.
        // Components are tried before wires, and later components before earlier ones.
        if (PinAt(x, y) != null) return;
        var hit = Components.LastOrDefault(c => c.HitBody(x, y) || c.HitDragHandle(x, y));
        if (hit != null)
        {
            Select(hit); Invalidate();
            DeleteRequested?.Invoke("Delete \"" + hit.Label + "\"?");
            return;
        }
        var wire = WireAt(x, y);
        if (wire != null)
        {
            SelectWire(wire); Invalidate();
            DeleteRequested?.Invoke("Delete this wire?");
        }
    }

    public void ClearAll()
    {
        // Clearing is undoable and keeps annotations, pan and zoom.
        PushUndoSnapshot();
        // Buzzers are silenced and the engine is reset with the canvas, as a deleted part is.
        foreach (var bz in Components.OfType<BuzzerComponent>()) bz.StopAudio();
        _engine.Reset();
        Wires.Clear(); Components.Clear(); _liveWire = null;
        _dragging = null; _selected = null; Drawable.SelectedComponent = null; _selectedWire = null;
        _draggingSegWire = null; _draggingWpA = -1; _draggingWpB = -1;
        Sync(); Invalidate(); StatusChanged?.Invoke("Canvas cleared");
        ComponentListChanged?.Invoke();
    }

    // New Project: clears everything — wires, annotations and the engine
    // state — but leaves the undo stack untouched.
    public void ResetAll()
    {
        // Unlike ClearAll, nothing is pushed to undo, and annotations are cleared too.
        _engine.Reset();
        Annotation.Clear();
        Wires.Clear(); Components.Clear(); _liveWire = null;
        _dragging = null; _selected = null; Drawable.SelectedComponent = null; _selectedWire = null;
        _draggingSegWire = null; _draggingWpA = -1; _draggingWpB = -1;
        Sync(); Invalidate();
        ComponentListChanged?.Invoke();
    }

    // ─────────────────────────────────────────────
    // SAVE / LOAD CIRCUIT
    // ─────────────────────────────────────────────

    public void CaptureCircuit(Models.Project p)
    {
        // Rewrites the project's component, wire and stroke lists with the same mapping
        // CaptureCircuitSnapshot uses, then adds text notes and the current pan and zoom.
        p.Components.Clear(); p.Wires.Clear(); p.Annotations.Clear();
        foreach (var c in Components)
        {
            var sc = new SavedComponent { X=c.X, Y=c.Y };
            switch (c)
            {
                case ArduinoComponent ac:         sc.Type="Arduino";        sc.Board = ArduinoUno.BoardTag(ac.Model.Board); break;
                case LedComponent lc:             sc.Type="Led";            sc.LedColor=(int)lc.Model.Color;  break;
                case ButtonComponent:             sc.Type="Button";                                           break;
                case ResistorComponent rc:        sc.Type="Resistor";       sc.ResistorValueIndex=rc.Model.ValueIndex; break;
                case PotentiometerComponent pc:   sc.Type="Potentiometer";  sc.PotValue=pc.Model.Value;        break;
                case BuzzerComponent:             sc.Type="Buzzer";                                           break;
                case ServoComponent:              sc.Type="Servo";                                            break;
                case SmokeSensorComponent ssc:    sc.Type="SmokeSensor";    sc.SmokeValue=ssc.Model.SmokeLevel; break;
                case LightSensorComponent lsc:    sc.Type="LightSensor";    sc.LightValue=lsc.Model.Brightness; break;
                case QtrSensorComponent qsc:      sc.Type="QtrSensor";      sc.QtrOffset=(float)qsc.Model.LineOffset; sc.QtrAnalog=qsc.Model.Analog; break;
                case DcMotorComponent:            sc.Type="DcMotor";                                          break;
                case L298DriverComponent:          sc.Type="L298Driver";                                        break;
                case InfraredComponent:            sc.Type="Infrared";                                          break;
                case UltrasonicComponent:           sc.Type="Ultrasonic";                                          break;
                case Battery9VComponent bzc:         sc.Type="Battery9V"; sc.BatteryVoltage=(int)bzc.Model.Voltage; break;
                case MiniBreadboardComponent:           sc.Type="MiniBreadboard";                                          break;
                case DhtSensorComponent dhtc:           sc.Type="DhtSensor"; sc.DhtTemp=dhtc.Model.Temperature; sc.DhtHumidity=dhtc.Model.Humidity; break;
                case RgbLedComponent:   sc.Type="RgbLed"; break;
                case ObstacleTargetComponent obc: sc.Type="ObstacleTarget"; sc.ObstacleValue=obc.Model.DistanceCm; sc.ObstacleSurface=(int)obc.Model.Surface; break;
                case RelayComponent:    sc.Type="Relay";   break;
                case AcLampComponent:   sc.Type="AcLamp";  break;
                case LcdDisplayComponent lcd: sc.Type="LcdDisplay"; sc.LcdFontSize=lcd.Model.FontSize; sc.LcdFontColor=lcd.Model.FontColor; break;
                case BluetoothComponent:      sc.Type="BluetoothModule"; break;
                case LedMatrixComponent:      sc.Type="LedMatrix"; break;
                default: continue;
            }
            // The saved component order matches Components, so the wire indices computed below
            // stay valid.
            p.Components.Add(sc);
        }
        foreach (var w in Wires)
        {
            if (w.EndPin == null) continue;
            int srcIdx = Components.FindIndex(c => c.Pins.Contains(w.StartPin));
            int tgtIdx = Components.FindIndex(c => c.Pins.Contains(w.EndPin));
            if (srcIdx < 0 || tgtIdx < 0) continue;
            p.Wires.Add(new SavedWire {
                SrcIdx=srcIdx, SrcPin=w.StartPin.PinName,
                TgtIdx=tgtIdx, TgtPin=w.EndPin.PinName,
                Color=ColorToHex(w.WireColor), Routing=(int)w.Routing,
                BendX=w.BendX, BendY=w.BendY,
                WaypointsXY=w.Waypoints.Count>0 ? w.Waypoints.Select(pt=>new[]{pt.X,pt.Y}).ToList() : null
            });
        }
        // Stroke points are stored as [x, y] pairs, with colour as six-digit hex.
        foreach (var s in Annotation.Strokes)
            p.Annotations.Add(new SavedStroke { Points=s.Points.Select(pt=>new[]{pt.X,pt.Y}).ToList(), Color=ColorToHex(s.Color), Thickness=s.Thickness });
        p.TextAnnotations.Clear();
        foreach (var t in Annotation.Texts)
            p.TextAnnotations.Add(new SavedText { X=t.X, Y=t.Y, Text=t.Text, Color=ColorToHex(t.Color), FontSize=t.FontSize });
        // Pan and zoom are saved, so RestoreCircuit can put the view back before checking
        // visibility.
        p.PanX=Transform.OffsetX; p.PanY=Transform.OffsetY; p.Zoom=Transform.Scale;
    }

    /// <summary>
    /// Starts from ResetAll, so no undo step is pushed and the undo history is left as it was.
    /// Components and their settings come back in saved order, then wires by index and pin name,
    /// then annotations and the view.
    /// </summary>
    public void RestoreCircuit(Models.Project p)
    {
        ResetAll();
        foreach (var sc in p.Components)
        {
            CanvasComponent? comp = sc.Type switch
            {
                "Arduino"    => AddArduino(sc.X, sc.Y, ArduinoUno.ParseBoard(sc.Board)),
                "Led"        => AddLed((CylaRex.Models.Components.LedColor)sc.LedColor, sc.X, sc.Y),
                "Button"     => AddButton(sc.X, sc.Y),
                "Resistor"   => AddResistor(sc.X, sc.Y),
                "Potentiometer" => AddPotentiometer(sc.X, sc.Y),
                "Buzzer"     => AddBuzzer(sc.X, sc.Y),
                "Servo"      => AddServo(sc.X, sc.Y),
                "SmokeSensor"=> AddSmokeSensor(sc.X, sc.Y),
                "LightSensor" => AddLightSensor(sc.X, sc.Y),
                "QtrSensor"   => AddQtrSensor(sc.X, sc.Y),
                "DcMotor"    => AddDcMotor(sc.X, sc.Y),
                "L298Driver" => AddL298Driver(sc.X, sc.Y),
                "Infrared"   => AddInfraredSensor(sc.X, sc.Y),
                "Ultrasonic"  => AddUltrasonicSensor(sc.X, sc.Y),
                "Battery9V"  => AddBattery9V(sc.X, sc.Y),
                "MiniBreadboard" => AddMiniBreadboard(sc.X, sc.Y),
                "DhtSensor"  => AddDhtSensor(sc.X, sc.Y),
                "RgbLed"     => AddRgbLed(sc.X, sc.Y),
                "ObstacleTarget" => AddObstacleTarget(sc.X, sc.Y),
                "Relay"   => AddRelay(sc.X, sc.Y),
                "AcLamp"  => AddAcLamp(sc.X, sc.Y),
                "LcdDisplay" => AddLcdDisplay(sc.X, sc.Y),
                "BluetoothModule" => AddBluetoothModule(sc.X, sc.Y),
                "LedMatrix"  => AddLedMatrix(sc.X, sc.Y),
                _ => null
            };
            // Same reapplication rules as ApplyCircuitSnapshot: a saved 0 for light, DHT readings
            // or obstacle distance becomes the default.
            if (comp is ResistorComponent rc)               rc.Model.ValueIndex  = sc.ResistorValueIndex;
            else if (comp is PotentiometerComponent pc)     pc.Model.Value       = sc.PotValue;
            else if (comp is SmokeSensorComponent ssc)      ssc.Model.SmokeLevel = sc.SmokeValue;
            else if (comp is LightSensorComponent lsc2)     lsc2.Model.Brightness = sc.LightValue > 0 ? sc.LightValue : 800;
            else if (comp is QtrSensorComponent qc2)        { qc2.Model.LineOffset=sc.QtrOffset; qc2.Model.Analog=sc.QtrAnalog; }
            else if (comp is DhtSensorComponent dhtc2)      { dhtc2.Model.Temperature = sc.DhtTemp > 0 ? sc.DhtTemp : 25; dhtc2.Model.Humidity = sc.DhtHumidity > 0 ? sc.DhtHumidity : 60; }
            else if (comp is ObstacleTargetComponent obc2)  { obc2.Model.DistanceCm = sc.ObstacleValue > 0 ? sc.ObstacleValue : 50; obc2.Model.Surface=(CylaRex.Models.Components.ObstacleSurface)sc.ObstacleSurface; }
            else if (comp is Battery9VComponent bc2)        bc2.Model.Voltage    = (CylaRex.Models.Components.BatteryVoltage)sc.BatteryVoltage;
            else if (comp is LcdDisplayComponent lcdc2)     { if (sc.LcdFontSize>0f) lcdc2.Model.FontSize=sc.LcdFontSize; if (!string.IsNullOrEmpty(sc.LcdFontColor)) lcdc2.Model.FontColor=sc.LcdFontColor; }
        }
        foreach (var sw in p.Wires)
        {
            if (sw.SrcIdx < 0 || sw.SrcIdx >= Components.Count) continue;
            if (sw.TgtIdx < 0 || sw.TgtIdx >= Components.Count) continue;
            var srcPin = FindSavedPin(Components[sw.SrcIdx], sw.SrcPin);
            var tgtPin = FindSavedPin(Components[sw.TgtIdx], sw.TgtPin);
            if (srcPin == null || tgtPin == null) continue;
            // A second wire on a non-rail pin is dropped, as the live wiring rules would also
            // refuse it.
            if (srcPin.IsConnected && !IsRailPin(srcPin)) continue;
            if (tgtPin.IsConnected && !IsRailPin(tgtPin)) continue;

            // The engine link is made before the WireModel so the model pins are joined whatever
            // happens to the view wire.
            _engine.Connect(srcPin.ModelPin, tgtPin.ModelPin, "#FF4444");
            var w = new WireModel { StartPin=srcPin, Routing=(WireRouting)sw.Routing, BendX=sw.BendX, BendY=sw.BendY,
                                    WireColor=Microsoft.Maui.Graphics.Color.FromArgb(sw.Color) };
            if (sw.WaypointsXY?.Count > 0)
                w.Waypoints.AddRange(sw.WaypointsXY.Select(xy => new Microsoft.Maui.Graphics.PointF(xy[0], xy[1])));
            w.EndPin = tgtPin;
            srcPin.IsConnected = true;
            tgtPin.IsConnected = true;
            Wires.Add(w);
        }
        // Annotations are cleared once more before loading, then strokes and text are read back
        // from the project.
        Annotation.Clear();
        foreach (var ss in p.Annotations) Annotation.LoadStroke(ss);
        foreach (var st in p.TextAnnotations) Annotation.LoadText(st);
        // The saved view is applied first; EnsureContentVisible then corrects it if the circuit
        // would be off screen, or defers the fit until the viewport size is known.
        Transform.Set(p.PanX, p.PanY, p.Zoom);
        EnsureContentVisible();
        Sync();
        Drawable.InvalidateRoutes();
        Invalidate();
        StatusChanged?.Invoke($"📂 Project \"{p.Name}\" loaded");
        ComponentListChanged?.Invoke();
    }

    /// <summary>
    /// Each channel, from 0 to 1, is scaled by 255 and truncated, and alpha is dropped. Example:
    /// red 1.0, green 0.5 and blue 0 give #FF7F00, since 127.5 truncates to 127.
    /// </summary>
    private static string ColorToHex(Microsoft.Maui.Graphics.Color c) =>
        $"#{(int)(c.Red*255):X2}{(int)(c.Green*255):X2}{(int)(c.Blue*255):X2}";

    // ── Wire editing ─────────────────────────────────────

    public void CycleWireColor()
    {
        // Needs a selected wire; without one, only a hint is shown.
        if (_selectedWire == null) { StatusChanged?.Invoke("Tap a wire to select it first"); return; }
        _selectedWire.CycleColor();
        Invalidate();
        StatusChanged?.Invoke("Wire colour changed");
    }

    public void FlipWireRouting()
    {
        // Flipping clears manual bend and waypoints first, so the new routing shows. It then
        // cycles Auto → HorizontalFirst → VerticalFirst → Auto.
        if (_selectedWire == null) { StatusChanged?.Invoke("اضغط على سلك أولاً لاختياره، ثم اضغط Flip"); return; }
        // Reset manual bend so routing takes effect cleanly
        _selectedWire.BendX = null;
        _selectedWire.BendY = null;
        _selectedWire.Waypoints.Clear();
        _selectedWire.Routing = _selectedWire.Routing switch
        {
            WireRouting.Auto             => WireRouting.HorizontalFirst,
            WireRouting.HorizontalFirst   => WireRouting.VerticalFirst,
            _ => WireRouting.Auto
        };
        // The label names the routing the wire now uses, for the status line.
        string label = _selectedWire.Routing switch {
            WireRouting.VerticalFirst   => "عمودي أولاً",
            WireRouting.HorizontalFirst => "أفقي أولاً",
            _ => "تلقائي (تجنب + توزيع)"
        };
        Invalidate();
        StatusChanged?.Invoke($"مسار السلك: {label}");
    }

    public void UndoAnnotation() { Annotation.Undo(); Invalidate(); }
    public void RedoAnnotation() { Annotation.Redo(); Invalidate(); }
    public void ClearAnnotations() { Annotation.Clear(); Invalidate(); }
    /// <summary>
    /// Picking a pen colour also leaves eraser mode.
    /// </summary>
    public void SetAnnotationColor(Microsoft.Maui.Graphics.Color c) { Annotation.PenColor = c; Annotation.IsErasing = false; }
    public void SetAnnotationEraser(bool on) { Annotation.IsErasing = on; }
    public void AddAnnotationText(float x, float y, string text) { Annotation.AddText(x, y, text); Invalidate(); }

    // ── QTR sensor drag ───────────────────────────────────

    private void DragQtr(float x)
    {
        // Moves the QTR slider, updates the model and re-runs the engine. The status line shows
        // the line position and all eight sensor readings, indices 0 to 7.
        var qrc=_qtrDragging!; qrc.DragSlider(x); qrc.Model.Update(); _engine.PropagateAll(); _engine.UpdateAll(); Invalidate();
        StatusChanged?.Invoke($"QTR-8  LINE_POS {qrc.Model.Position}  ·  " +
            string.Join(" ", Enumerable.Range(0,8).Select(i=>qrc.Model.Value(i))));
    }

    // ── Empty canvas area ─────────────────────────────────

    public bool IsEmptyAt(float wx, float wy)
    {
        // True only when nothing would react to a touch at the point. While annotating or wiring,
        // no point counts as empty.
        if (Mode == InteractionMode.Annotate) return false;
        if (_liveWire != null) return false;
        if (PinAt(wx, wy) != null) return false;
        if (WireAt(wx, wy) != null) return false;
        if (Components.OfType<ButtonComponent>().Any(b => b.HitCap(wx, wy))) return false;
        if (Components.OfType<PotentiometerComponent>().Any(p => p.HitKnob(wx, wy))) return false;
        if (Components.OfType<SmokeSensorComponent>().Any(s => s.HitSlider(wx, wy))) return false;
        if (Components.OfType<LightSensorComponent>().Any(l => l.HitSlider(wx, wy))) return false;
        if (Components.OfType<QtrSensorComponent>().Any(q => q.HitSlider(wx, wy))) return false;
        if (Components.OfType<UltrasonicComponent>().Any(c => c.HitBody(wx, wy))) return false;
        if (Components.OfType<DhtSensorComponent>().Any(c => c.HitBody(wx, wy))) return false;
        if (Components.Any(c => c.HitBody(wx, wy))) return false;
        // Padded body test last: a spot just around a part still counts as
        // part of it, not as empty canvas.
        if (Components.Any(c => c.HitBodyPadded(wx, wy, 8f))) return false;
        return true;
    }

    // ── Unified pan + zoom ────────────────────────────────

    public void PanTo(float offsetX, float offsetY)
    {
        // Each pan or zoom is followed by ClampToContent, so the circuit cannot be scrolled
        // entirely out of view.
        Transform.Pan(offsetX, offsetY);
        ClampToContent();
        Invalidate();
    }

    public void ZoomAt(float sx, float sy, float factor)
    {
        // ZoomAt multiplies the current scale by factor, while ZoomTo below sets an absolute
        // scale; both keep the screen point (sx, sy) as the zoom anchor.
        Transform.ZoomAt(sx, sy, Transform.Scale * factor);
        ClampToContent();
        Invalidate();
    }

    public void ZoomTo(float newScale, float sx, float sy)
    {
        Transform.ZoomAt(sx, sy, newScale);
        ClampToContent();
        Invalidate();
    }

    // Direct (absolute) pinch-zoom: keeps the anchor world-point screen-fixed.
    // Continuous, smooth, no drift — used by the pinch handler.
    public void PinchTo(float newScale, float anchorWorldX, float anchorWorldY,
                        float screenX, float screenY)
    {
        // Non-finite scales from a noisy pinch are ignored, and others are clamped to 0.2..5.
        if (!float.IsFinite(newScale)) return;
        newScale = Math.Clamp(newScale, 0.2f, 5f);
        // The offset is solved from screen = world * scale + offset, so the anchor stays under the
        // finger. Example: anchor 100, screen 300 and scale 2 give offset 300 - 200 = 100.
        Transform.Set(screenX - anchorWorldX * newScale,
                      screenY - anchorWorldY * newScale, newScale);
        ClampToContent();
        Invalidate();
    }

    /// <summary>
    /// Reports the actual canvas viewport size, in canvas points. Call this
    /// from the page whenever the canvas view's size changes (initial layout,
    /// window resize). The keep-visible pan clamps need the real viewport.
    /// </summary>
    public void SetViewportSize(float width, float height)
    {
        // Non-positive sizes are ignored. A restore that arrived before measurement gets its
        // deferred fit here; otherwise the view is just re-clamped to the new size.
        if (width <= 0 || height <= 0) return;
        _viewW = width;
        _viewH = height;
        if (_ensureVisiblePending)
        {
            // Circuit was restored before the viewport existed — now fit it
            // with the measured viewport.
            _ensureVisiblePending = false;
            EnsureContentVisible();
        }
        else
            ClampToContent();
        Invalidate();
    }

    /// <summary>
    /// Bounds are the union of component rectangles. Components with a non-finite position are
    /// skipped, and the method returns false when no component contributes.
    /// </summary>
    private bool TryGetContentBounds(out RectF bounds)
    {
        bounds = default;
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        foreach (var c in Components)
        {
            if (!float.IsFinite(c.X) || !float.IsFinite(c.Y)) continue;
            minX = MathF.Min(minX, c.X);            minY = MathF.Min(minY, c.Y);
            maxX = MathF.Max(maxX, c.X + c.W);      maxY = MathF.Max(maxY, c.Y + c.H);
        }
        // minX stays above maxX only if the loop added nothing.
        if (minX > maxX) return false;
        bounds = new RectF(minX, minY, maxX - minX, maxY - minY);
        return true;
    }

    /// Minimum overlap, in points, that the circuit keeps with the viewport on each axis.
    private const float KeepOnScreen = 64f;

    /// Canvas logical pixels per centimetre.
    internal const float PxPerCm = 2f;

    /// <summary>
    /// Zero until the page calls SetViewportSize, and every fit, clamp and centring method does
    /// nothing while it is zero.
    /// </summary>
    private float _viewW, _viewH; // actual viewport size, set by the page once laid out
    private bool _ensureVisiblePending; // circuit arrived before the viewport was measured

    /// <summary>
    /// Pans the canvas just enough that the circuit's bounding box keeps at
    /// least KeepOnScreen points of overlap with the viewport on each axis.
    /// </summary>
    private void ClampToContent()
    {
        // Requires a measured viewport and at least one component. The content box is projected to
        // screen as world * Scale + Offset.
        if (_viewW <= 0 || _viewH <= 0 || !TryGetContentBounds(out RectF bounds)) return;
        float k = Transform.Scale;
        float sL = bounds.Left * k + Transform.OffsetX;
        float sR = bounds.Right * k + Transform.OffsetX;
        float sT = bounds.Top * k + Transform.OffsetY;
        float sB = bounds.Bottom * k + Transform.OffsetY;

        // The required overlap is 64, or less when the circuit or the viewport is narrower.
        // Example: a 30-wide circuit needs only 30.
        float needW = MathF.Min(KeepOnScreen, MathF.Min(sR - sL, _viewW));
        float needH = MathF.Min(KeepOnScreen, MathF.Min(sB - sT, _viewH));
        // If the right edge is left of needW the view shifts right; if the left edge is beyond
        // viewW - needW it shifts left. Example: viewW 800, sL -500 and sR -200 give dx = 64 + 200
        // = 264, so sR lands at 64.
        float dx = sR < needW ? needW - sR : (sL > _viewW - needW ? _viewW - needW - sL : 0f);
        float dy = sB < needH ? needH - sB : (sT > _viewH - needH ? _viewH - needH - sT : 0f);
        if (dx != 0 || dy != 0) Transform.Pan(Transform.OffsetX + dx, Transform.OffsetY + dy);
    }

    /// <summary>
    /// Makes sure the loaded circuit can be seen: if it lies entirely outside
    /// the viewport the view is fitted to it, otherwise it is only clamped so
    /// part of it stays on screen. Before the viewport is measured the fit is
    /// deferred until SetViewportSize.
    /// </summary>
    public void EnsureContentVisible()
    {
        // Before measurement the fit is deferred. Afterwards, a circuit lying wholly off screen on
        // either axis is refitted, and one partly visible is only clamped.
        if (_viewW <= 0 || _viewH <= 0)
        { _ensureVisiblePending = true; return; } // sizeless path: fit once measured
        if (!TryGetContentBounds(out RectF bounds)) return;
        float k = Transform.Scale;
        float sL = bounds.Left * k + Transform.OffsetX;
        float sR = bounds.Right * k + Transform.OffsetX;
        float sT = bounds.Top * k + Transform.OffsetY;
        float sB = bounds.Bottom * k + Transform.OffsetY;

        // Fully off-screen → recentre on the bbox.
        if (sR <= 0 || sL >= _viewW || sB <= 0 || sT >= _viewH)
            FitToContent();
        else
            ClampToContent();
        Invalidate();
    }

    /// <summary>
    /// Pans the canvas so the circuit's bounding box is fully visible, and
    /// ZOOMS OUT (never in past 1.0) if the circuit is larger than the
    /// viewport — like a map fitting a region. Only ever shrinks the zoom,
    /// so a small circuit doesn't get unexpectedly enlarged.
    /// </summary>
    public void FitToContent()
    {
        // Scale is the smaller of the two axis ratios with a 40-unit margin on each side, clamped
        // to 0.2..1.0. The box centre then goes to the view centre.
        if (_viewW <= 0 || _viewH <= 0) return; // viewport not measured yet — nothing to fit to
        if (!TryGetContentBounds(out RectF bounds)) return;
        const float margin = 40f;

        // Example: a 800x600 view and a 1000x400 circuit give 800/1080 ≈ 0.74 and 600/480 = 1.25,
        // so the scale is 0.74.
        float need = MathF.Min(_viewW / (bounds.Width + margin * 2),
                               _viewH / (bounds.Height + margin * 2));
        float newScale = Math.Clamp(need, 0.2f, 1.0f); // never zoom in past 1.0

        // Center the circuit's bounding box on the viewport center at that scale.
        Transform.Set(_viewW * 0.5f - bounds.Center.X * newScale,
                      _viewH * 0.5f - bounds.Center.Y * newScale,
                      newScale);
        Invalidate();
    }

    /// <summary>Centers a component in the current view without changing zoom — gives the
    /// student visible feedback when they pick an item from the circuit list.</summary>
    public void CenterOn(CanvasComponent c)
    {
        // Only panning changes: the component centre is placed at the view centre at the current
        // scale, and nothing happens before measurement.
        if (_viewW <= 0 || _viewH <= 0) return;
        float k = Transform.Scale;
        float cx = c.X + c.W * 0.5f, cy = c.Y + c.H * 0.5f;
        Transform.Pan(_viewW * 0.5f - cx * k, _viewH * 0.5f - cy * k);
        Invalidate();
    }

    /// <summary>
    /// Resets pan and zoom through Transform.Reset, with no clamping afterwards.
    /// </summary>
    public void ResetZoom() { Transform.Reset(); Invalidate(); }

    // ─────────────────────────────────────────────
    // SIMULATION
    // ─────────────────────────────────────────────

    public SimulationResult Run(List<CodeInstruction> instructions)
    {
        // Synchronous run: the result comes straight from the engine, followed by one repaint.
        var result = _engine.ExecuteCode(instructions);
        Invalidate();
        return result;
    }

    public async Task<SimulationResult> RunAsync(
        List<CodeInstruction> instructions, CancellationToken ct)
    {
        // Board power LEDs turn on for the run; only Stop turns them off again.
        SetArduinoPowerLed(true);
        Drawable.IsSimulationRunning = WireAnimationEnabled;
        Drawable.CurrentFlowPhase = 0f;
        _motorsWereRunning = false;

        // Called by the engine on each visual step. It advances the wire-flow phase by 0.25 when
        // animation is on, updates the motor sound and repaints.
        _engine.OnVisualStep = () => {
            if (WireAnimationEnabled)
                Drawable.CurrentFlowPhase += 0.25f;
            CheckMotorSound();
            Invalidate();
        };

        // After the run, the callback is removed and the motor loop is stopped whether the run
        // finished or was cancelled normally; the power LEDs stay on.
        var result = await _engine.ExecuteCodeAsync(instructions, ct);

        _engine.OnVisualStep = null;
        CylaRex.Services.SoundService.StopMotorLoop();
        _motorsWereRunning = false;
        Drawable.IsSimulationRunning = false;
        Invalidate();
        return result;
    }

    public void Stop()
    {
        // Stops the engine, silences the motor loop, turns board power LEDs off and ends the flow
        // animation.
        _engine.Stop();
        CylaRex.Services.SoundService.StopMotorLoop();
        _motorsWereRunning = false;
        SetArduinoPowerLed(false);
        Drawable.IsSimulationRunning = false;
        Invalidate();
    }

    /// <summary>
    /// A motor counts as running if any driver output or DC motor is not Stopped. The sound starts
    /// or stops only on a change from the previous call, so the loop is not restarted on every
    /// step.
    /// </summary>
    private void CheckMotorSound()
    {
        bool isRunning = false;
        foreach (var c in Components)
        {
            if (c is L298DriverComponent l298)
            {
                if (l298.Model.MotorAState != DcMotorState.Stopped ||
                    l298.Model.MotorBState != DcMotorState.Stopped)
                { isRunning = true; break; }
            }
            else if (c is DcMotorComponent dc &&
                dc.Model.SpinState != DcMotorState.Stopped)
            { isRunning = true; break; }
        }

        if (isRunning && !_motorsWereRunning)
            CylaRex.Services.SoundService.StartMotorLoop();
        else if (!isRunning && _motorsWereRunning)
            CylaRex.Services.SoundService.StopMotorLoop();

        _motorsWereRunning = isRunning;
    }

    private void SetArduinoPowerLed(bool on)
    {
        // Applies to every ArduinoComponent on the canvas.
        foreach (var c in Components)
            if (c is ArduinoComponent ac)
                ac.PowerLedOn = on;
    }

    // ─────────────────────────────────────────────
    // PRIVATE HELPERS
    // ─────────────────────────────────────────────

    private void ToggleButton(ButtonComponent btn)
    {
        // Flips the button, then re-runs the engine so connected pins and code see the new level
        // at once.
        if (btn.Model.IsPressed) btn.Model.Release(); else btn.Model.Press();
        _engine.PropagateAll(); _engine.UpdateAll();
        Invalidate();
        StatusChanged?.Invoke(btn.Model.IsPressed ? "Button pressed ▼" : "Button released ▲");
    }
    private void StepPotentiometer(PotentiometerComponent pot)
    {
        pot.Model.StepValue(); pot.Model.Update();
        _engine.PropagateAll(); _engine.UpdateAll(); Invalidate();
        string pct = $"{pot.Model.Fraction*100f:F0}%";
        string state = pot.Model.Wiper.State==PinState.High ? "HIGH ↑" : "LOW ↓";
        StatusChanged?.Invoke($"🎛 Pot  {pot.Model.Value}/1023  ({pct})  →  Wiper: {state}");
    }

    private void CycleResistor(ResistorComponent res)
    {
        // Changes only the resistor's value; the engine is not re-run here.
        res.Model.CycleValue();
        Invalidate();
        StatusChanged?.Invoke("Resistor: " + res.Model.ResistanceLabel);
    }

    private void CycleBatteryVoltage(Battery9VComponent bat)
    {
        // NextVoltage gives the following step in the model's cycle, and the status shows 120 V,
        // 220 V or, for any other value, 9 V.
        bat.Model.Voltage = bat.Model.NextVoltage;
        Invalidate();
        string msg=bat.Model.Voltage switch
        {
            CylaRex.Models.Components.BatteryVoltage.V120 => "🔋 120V DC",
            CylaRex.Models.Components.BatteryVoltage.V220 => "🔋 220V DC",
            _ => "🔋 9V"
        };
        StatusChanged?.Invoke(msg);
    }

    private void ToggleObstacleSurface(ObstacleTargetComponent obt)
    {
        // Flips White and Black and re-runs infrared detection, since only reflective targets are
        // detected.
        obt.Model.Surface = obt.Model.Surface == CylaRex.Models.Components.ObstacleSurface.White
            ? CylaRex.Models.Components.ObstacleSurface.Black
            : CylaRex.Models.Components.ObstacleSurface.White;
        UpdateInfraredDetection();
        Invalidate();
        string status = obt.Model.IsReflective
            ? "⬜ White — IR reflects (detects)"
            : "⬛ Black — IR absorbed (no detect)";
        StatusChanged?.Invoke(status);
    }

    /// <summary>
    /// An IR sensor detects when any reflective target's gap is within 22 units. Targets that do
    /// not reflect never count, however close.
    /// </summary>
    public void UpdateInfraredDetection()
    {
        var irs  = Components.OfType<InfraredComponent>().ToList();
        var targets = Components.OfType<ObstacleTargetComponent>().ToList();
        foreach (var ir in irs)
        {
            float irCx = ir.X + ir.W / 2f, irCy = ir.Y + ir.H / 2f;
            bool detecting = false;
            foreach (var obs in targets)
            {
                float obsCx = obs.X + obs.W / 2f, obsCy = obs.Y + obs.H / 2f;
                float dist = MathF.Sqrt(MathF.Pow(irCx - obsCx, 2) + MathF.Pow(irCy - obsCy, 2));
                // The gap is the centre distance minus half of each width, floored at 0. Example:
                // centres 100 apart, an IR sensor 40 wide and a target 60 wide give 100 - 20 - 30
                // = 50, which is too far.
                float gap  = MathF.Max(0f, dist - ir.W / 2f - obs.W / 2f);
                if (gap <= 22f && obs.Model.IsReflective)
                { detecting = true; break; }
            }
            // Every sensor's state is set and updated, even when it does not change; the engine is
            // re-run once after all of them.
            ir.Model.IsDetecting = detecting;
            ir.Model.Update();
        }
        _engine.PropagateAll();
        _engine.UpdateAll();
    }

    private void CycleUltrasonic(UltrasonicComponent us)
    {
        // Cycles the sensor's range setting and re-runs the engine so the new range affects its
        // output straight away.
        us.Model.CycleRange();
        us.Model.Update();
        _engine.PropagateAll();
        _engine.UpdateAll();
        Invalidate();
        StatusChanged?.Invoke("🔊 Ultrasonic: " + us.Model.RangeLabel);
    }

    public void DoubleTap(float x, float y)
    {
        // An LED under a double tap cycles its colour. Otherwise, on empty canvas with at least
        // one component and no pending placement, the view fits the circuit.
        var led = Components.OfType<LedComponent>().LastOrDefault(c => c.HitBody(x, y));
        if (led != null) { CycleLedColor(led); return; }

        // Empty canvas only — never interferes with wires/pins/components.
        if (PendingPlacement == PlacementType.None && IsEmptyAt(x, y) && Components.Count > 0)
        {
            FitToContent();
            StatusChanged?.Invoke("🔍 Fit circuit to screen");
        }
    }

    private void CycleLedColor(LedComponent led)
    {
        var colors = Enum.GetValues<CylaRex.Models.Components.LedColor>();
        // The next index is the colour's underlying value plus one, wrapped by the number of
        // LedColor values, so the last value returns to index 0.
        int next   = ((int)led.Model.Color + 1) % colors.Length;
        led.Model.Color = colors[next];
        // The model name is rebuilt to include the new colour.
        led.Model.Name  = $"LED ({led.Model.Color})";
        Invalidate();
        StatusChanged?.Invoke($"💡 LED color → {led.Model.Color}  (double-tap to cycle)");
    }

    private void StartWire(PinPoint pin)
    {
        // A rail may feed any number of branches; anything else is ONE wire per
        // pin, so a second wire on it is refused.
        if (pin.IsConnected && !IsRailPin(pin))
        {
            StatusChanged?.Invoke($"{pin.PinName} already connected");
            return;
        }

        // The loose end starts at the pin itself, so the live wire first appears with no length
        // until the pointer moves.
        _liveWire = new WireModel
        {
            StartPin  = pin,
            DragX     = pin.CanvasX,
            DragY     = pin.CanvasY,
        };
        // Wire colour follows the start pin's role.
        _liveWire.WireColor = pin.Role switch
        {
            PinRole.Ground  => WireModel.GroundColor,
            PinRole.Power   => Microsoft.Maui.Graphics.Color.FromArgb("#FF8800"),
            PinRole.Digital => Microsoft.Maui.Graphics.Color.FromArgb("#FF4444"),
            _               => Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF"),
        };
        Drawable.LiveWire = _liveWire;
        StatusChanged?.Invoke($"Wiring from {pin.PinName} — tap target pin");
        Invalidate();
    }

    private void Select(CanvasComponent? c)
    {
        // Selecting a component deselects any wire, and the old component loses its highlight
        // before the new one gains it.
        if (c != null) SelectWire(null); // deselect any wire
        if (_selected != null) _selected.IsSelected = false;
        _selected = c;
        if (_selected != null)
        {
            _selected.IsSelected = true;
            StatusChanged?.Invoke($"Selected: {_selected.Label}");
        }
        Drawable.SelectedComponent = _selected;
    }

    /// <summary>
    /// Changing the wire selection always clears segment-drag state. Selecting a wire also
    /// deselects any component, so wire and component selections never coexist.
    /// </summary>
    private void SelectWire(WireModel? w)
    {
        if (_selectedWire != null) _selectedWire.IsSelected = false;
        _selectedWire = w;
        _draggingWpA = -1; _draggingWpB = -1;
        _draggingSegWire = null;
        if (_selectedWire != null)
        {
            _selectedWire.IsSelected = true;
            if (_selected != null) { _selected.IsSelected = false; _selected = null; Drawable.SelectedComponent = null; }
            StatusChanged?.Invoke("اختر السلك — اسحب ◆ لتحريك أي قطعة  |  🎨 Color  |  ↕ Flip");
        }
        Invalidate();
    }

    private void UpdateHover(float x, float y)
    {
        // While wiring, the start pin is excluded so it is never highlighted as a target.
        var pin = PinAt(x, y, _liveWire?.StartPin);
        // A repaint and event happen only when the hovered pin changes.
        if (pin == _hovered) return;
        if (_hovered != null) _hovered.IsHovered = false;
        _hovered = pin;
        if (_hovered != null) _hovered.IsHovered = true;
        Drawable.HoveredPin = _hovered;
        Invalidate();
        // During wiring, listeners hear every change, including a null name when the pointer
        // leaves all pins.
        if (_liveWire != null) PinTouchDetected?.Invoke(_hovered?.PinName, x, y);
    }

    /// <summary>
    /// Every pin whose tap pad covers the point, nearest first — parallel /
    /// grouped pins (5-volt & VCC, DC & AC) all sit in the same spot, so taps
    /// can match more than one. OrderBy is stable, so attachment order is the
    /// tie-break for equal distances.
    /// </summary>
    private List<(PinPoint Pin, string Section)> PinCandidatesAt(
        float x, float y, PinPoint? exclude = null)
    {
        // Every pin within its 22-unit tap pad of the point is collected with the owning
        // component's Label as its section, then sorted by true distance.
        var candidates = new List<(PinPoint Pin, string Section, float Dist)>();
        foreach (var c in Components)
            foreach (var p in c.Pins)
                if (p != exclude && p.HitTest(x, y, 22f))
                {
                    float dx = x - p.CanvasX, dy = y - p.CanvasY;
                    candidates.Add((p, c.Label, MathF.Sqrt(dx*dx + dy*dy)));
                }
        return candidates.OrderBy(t => t.Dist).Select(t => (t.Pin, t.Section)).ToList();
    }
    /// <summary>
    /// The nearest candidate, or null; the exclusion works as in PinCandidatesAt.
    /// </summary>
    private PinPoint? PinAt(float x, float y, PinPoint? exclude = null)
    {
        var c = PinCandidatesAt(x, y, exclude);
        return c.Count > 0 ? c[0].Pin : null;
    }

    private WireModel? WireAt(float x, float y)
    {
        // Wires are scanned from last to first, so the most recently added wire wins where wires
        // overlap.
        for (int i = Wires.Count - 1; i >= 0; i--)
        {
            var pts = BuildWirePath(Wires[i]);
            for (int j = 0; j < pts.Length - 1; j++)
                if (SegmentDist(x, y, pts[j].X, pts[j].Y, pts[j+1].X, pts[j+1].Y) <= WireHitThreshold)
                    return Wires[i];
        }
        return null;
    }

    /// <summary>
    /// With manual waypoints the path is start pin, waypoints, then end pin (if any); otherwise it
    /// is the drawable's computed route. Hit tests and bending therefore see the same path that is
    /// drawn.
    /// </summary>
    private PointF[] BuildWirePath(WireModel w)
    {
        if (w.Waypoints.Count > 0)
        {
            var list = new List<PointF>(w.Waypoints.Count + 2) { new(w.StartPin.CanvasX, w.StartPin.CanvasY) };
            list.AddRange(w.Waypoints);
            if (w.EndPin != null) list.Add(new(w.EndPin.CanvasX, w.EndPin.CanvasY));
            return list.ToArray();
        }
        return Drawable.ComputeRoute(w);
    }

    private static bool HitInnerSegment(float x, float y, PointF[] path,
        out bool isHoriz, out int wpA, out int wpB, out float axisA, out float axisB)
    {
        // All outputs are reset first, so callers get -1 indices on a miss.
        isHoriz = false; wpA = -1; wpB = -1; axisA = 0; axisB = 0;
        // Only inner waypoints (index ≥ 1) — outer endpoint segments blocked so
        // the waypoint nearest a pin can never be grabbed by a drag
        for (int i = 1; i <= path.Length - 3; i++)
        {
            var a = path[i]; var b = path[i + 1];
            // Only axis-aligned segments (within 1 unit) can be dragged, since moving both
            // endpoints on one axis only keeps such a segment straight.
            bool horiz = MathF.Abs(b.Y - a.Y) < 1f;
            bool vert  = MathF.Abs(b.X - a.X) < 1f;
            if (!horiz && !vert) continue;
            // The first segment within reach wins; its endpoints become waypoints i - 1 and i.
            if (SegmentDist(x, y, a.X, a.Y, b.X, b.Y) <= SegDragHitThreshold)
            { isHoriz = horiz; wpA = i - 1; wpB = i; axisA = horiz ? a.Y : a.X; axisB = horiz ? b.Y : b.X; return true; }
        }
        return false;
    }

    /// <summary>
    /// Distance from a point to a segment. The projection parameter t is clamped to 0..1 so points
    /// beyond either end measure to that end, and a zero-length segment falls back to point
    /// distance.
    /// </summary>
    private static float SegmentDist(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay, lenSq = dx*dx+dy*dy;
        if (lenSq < 0.001f) return MathF.Sqrt((px-ax)*(px-ax)+(py-ay)*(py-ay));
        float t  = Math.Clamp(((px-ax)*dx+(py-ay)*dy)/lenSq, 0f, 1f);
        float fx = ax + t*dx, fy = ay + t*dy;
        return MathF.Sqrt((px-fx)*(px-fx)+(py-fy)*(py-fy));
    }

    // ─────────────────────────────────────────────
    // NAMED CONNECTION
    // ─────────────────────────────────────────────

    private PinPoint? FindPin(string compLabel, string pinName)
    {
        // Exact, case-sensitive match on Label and then PinName; the first match wins.
        var comp = Components.FirstOrDefault(c => c.Label == compLabel);
        if (comp == null) return null;
        return comp.Pins.FirstOrDefault(p => p.PinName == pinName);
    }

    // ─────────────────────────────────────────────
    // SYNC / INVALIDATE
    // ─────────────────────────────────────────────

    private void Sync()
    {
        // Points the drawable at the current Components and Wires lists.
        Drawable.Components = Components;
        Drawable.Wires      = Wires;
    }

    private void Invalidate() => Invalidated?.Invoke();

    // ── Ultrasonic distance bridge ──────────────────────────────────────────
    // Finds the nearest sensor to each ObstacleTarget and syncs the distance.
    // Called after drags and placements.
    public void UpdateUltrasonicDistances()
    {
        // Each target measures to its nearest sensor, and both get the same distance. When two
        // targets share a sensor, the sensor keeps the value from the later target in the list.
        var sensors = Components.OfType<UltrasonicComponent>().ToList();
        var targets = Components.OfType<ObstacleTargetComponent>().ToList();

        // With no sensor or no target, nothing changes and the engine is not re-run.
        if (sensors.Count == 0 || targets.Count == 0) return;

        // Each target finds its NEAREST sensor and sets it as the one being measured
        foreach (var target in targets)
        {
            float tx = target.X + target.W/2f, ty = target.Y + target.H/2f;
            float minDist = float.MaxValue;
            UltrasonicComponent? nearest = null;

            foreach (var sensor in sensors)
            {
                float sx = sensor.X + sensor.W/2f, sy = sensor.Y + sensor.H/2f;
                float d  = MathF.Sqrt((tx-sx)*(tx-sx) + (ty-sy)*(ty-sy));
                if (d < minDist) { minDist = d; nearest = sensor; }
            }

            if (nearest != null)
            {
                // The centre gap minus half of each width, divided by 2 (two canvas units per
                // centimetre, as PxPerCm states), clamped to 2..400 cm. Example: centres 300 apart
                // with widths 80 and 60 give (300 - 40 - 30) / 2 = 115 cm.
                int dist = Math.Clamp((int)(Math.Max(0f, minDist - nearest.W/2f - target.W/2f) / 2f), 2, 400);
                target.Model.DistanceCm  = dist;
                nearest.Model.DistanceCm = dist;
                nearest.Model.Update();
            }
        }

        // The engine is re-run once after all targets are measured.
        _engine.PropagateAll();
        _engine.UpdateAll();
    }

    // Asks the page to redraw the canvas
    public void RequestRedraw() => Invalidated?.Invoke();

    // ── Stadium signal kit (penalty room) ─────────────────────────────────────
    // The room drives the student's own button on D2 and pot on A0 and reads the duty on the LED
    // pins; SignalKitInspector checks the wiring first.

    public SignalKitInspector.Result InspectSignalKit(string kind, bool requireResistor,
                                                      IReadOnlyCollection<string>? needs)
        => SignalKitInspector.Inspect(_engine, kind, requireResistor, needs);

    /// <summary>Duty 0..1 the sketch drives on a board pin (D9, the kit's LED pin, by default).</summary>
    public float SignalPinDuty(string pin = SignalKitInspector.LedPin) => _engine.PinDuty(pin);

    /// <summary>
    /// Presses or releases every button the inspector found, then re-runs the engine once.
    /// </summary>
    public void SetSignalButtonsPressed(SignalKitInspector.Result kit, bool pressed)
    {
        foreach (var b in kit.Buttons)
            if (pressed) b.Press(); else b.Release();
        _engine.PropagateAll(); _engine.UpdateAll();
        Invalidate();
    }

    /// <summary>Turns the kit's pots to the room's value (0..1023).</summary>
    public void SetSignalPot(SignalKitInspector.Result kit, int value)
    {
        // Each pot gets the value as given and updates its own output before the engine re-runs.
        foreach (var p in kit.Pots) { p.Value = value; p.Update(); }
        _engine.PropagateAll(); _engine.UpdateAll();
        Invalidate();
    }

    /// <summary>
    /// Re-applies every button and pot to the pins after a restart, once the sketch has set its
    /// pin modes again.
    /// </summary>
    public void RefreshSignalInputs()
    {
        // Updates every button and pot model so their outputs drive the pins again, then runs a
        // single propagation.
        foreach (var b in Components.OfType<ButtonComponent>()) b.Model.Update();
        foreach (var p in Components.OfType<PotentiometerComponent>()) p.Model.Update();
        _engine.PropagateAll(); _engine.UpdateAll();
        Invalidate();
    }

}
