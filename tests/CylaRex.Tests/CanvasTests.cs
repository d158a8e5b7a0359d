// Canvas: the circuit board as SimulationPage2 drives it — parts placed from the
// palette, wires dragged pin to pin, the sketch run through CanvasController — and the
// robot/hero drawables painted onto a canvas.
using System.Reflection;
using CylaRex.Canvas;
using CylaRex.Canvas.Buddy;
using CylaRex.Canvas.Components;
using CylaRex.Canvas.Robot;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Models.Buddy;
using CylaRex.Models.Components;
using CylaRex.Models.Structures;
using Microsoft.Maui.Graphics;

namespace CylaRex.Tests;

public class CanvasTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so TestEnv.Init runs before every test.
    /// </summary>
    public CanvasTests() => TestEnv.Init();

    /// <summary>An ICanvas that keeps every fill colour it is given.</summary>
    public class FillRecorder : DispatchProxy
    {
        public List<Color> Fills { get; } = new();
        /// <summary>
        /// DispatchProxy.Create sends every ICanvas call here; only the FillColor setter is
        /// recorded.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            if (m!.Name == "set_FillColor") Fills.Add((Color)a![0]!);
            // A call that returns a value type gets that type's default, because a null result
            // cannot be unboxed into a value type.
            return m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
        }
    }

    /// <summary>An ICanvas that keeps every path it draws.</summary>
    public class PathRecorder : DispatchProxy
    {
        public List<PathF> Paths { get; } = new();
        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            // Same as FillRecorder, but it keeps the paths given to DrawPath.
            if (m!.Name == "DrawPath") Paths.Add((PathF)a![0]!);
            return m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
        }
    }

    /// <summary>
    /// Each call gives a fresh engine and a fresh controller, so boards made in one test never
    /// share state.
    /// </summary>
    static (CanvasController ctl, SimulationEngine eng) NewBoard()
    {
        var eng = new SimulationEngine();
        var ctl = new CanvasController(eng);
        // The page shows a chooser when several pins sit under the finger; the nearest is the one tapped.
        ctl.PinChoiceRequested += (cands, choose) => choose(cands[0].Pin);
        return (ctl, eng);
    }

    static T Place<T>(CanvasController ctl, PlacementType type) where T : CanvasComponent
    {
        // Places the part at the centre of a 1000×700 view; the newest part is the last one in
        // Components.
        ctl.PlaceAtViewCenter(type, 1000, 700);
        return (T)ctl.Components[^1];
    }

    /// <summary>
    /// First throws if the part has no pin with that name.
    /// </summary>
    static PinPoint Pin(CanvasComponent c, string name) => c.Pins.First(p => p.PinName == name);

    /// <summary>Drags a wire from one pin to another, as a finger does.</summary>
    static void Wire(CanvasController ctl, PinPoint a, PinPoint b)
    {
        // Down on the first pin, a move to the second, then lift there: the touch sequence that
        // makes a wire.
        ctl.TouchDown(a.CanvasX, a.CanvasY);
        ctl.TouchMove(b.CanvasX, b.CanvasY);
        ctl.TouchUp(b.CanvasX, b.CanvasY);
    }

    static List<CodeInstruction> Sketch(params CodeBlock[] blocks) =>
        blocks.Select(b => b.ToInstruction()!).ToList();

    /// <summary>
    /// Counts the translucent fills (alpha below 0.5) whose RGB is within 0.01 of the LED's own
    /// colour, which is the glow. The opaque body of the LED, even in the same colour, is not
    /// counted.
    /// </summary>
    static int Glow(LedComponent led)
    {
        var rec = DispatchProxy.Create<ICanvas, FillRecorder>();
        led.Draw(rec);
        var lit = Color.FromArgb(led.Model.ColorHex);
        return ((FillRecorder)(object)rec).Fills.Count(c => c.Alpha < 0.5f
            && Math.Abs(c.Red - lit.Red) < 0.01f && Math.Abs(c.Green - lit.Green) < 0.01f && Math.Abs(c.Blue - lit.Blue) < 0.01f);
    }

    [Fact]
    public async Task LedWiredToD9GlowsAfterTheSketchDrivesIt()
    {
        var (ctl, eng) = NewBoard();
        var board = Place<ArduinoComponent>(ctl, PlacementType.Arduino);
        var led = Place<LedComponent>(ctl, PlacementType.Led);
        Wire(ctl, Pin(board, "D9"), Pin(led, "Anode (+)"));
        Wire(ctl, Pin(led, "Cathode (−)"), Pin(board, "GND"));
        Assert.Equal(2, ctl.Wires.Count);
        Assert.Equal(0, Glow(led));
        // The controller registers its own model object in the engine, not a copy.
        Assert.Same(led.Model, eng.GetComponent(led.ComponentId));

        await ctl.RunAsync(Sketch(new CodeBlock { BlockType = CodeBlockType.DigitalWrite, SelectedPin = "D9", SelectedState = PinState.High }),
                           CancellationToken.None);

        Assert.True(led.Model.IsOn);
        Assert.True(Glow(led) > 0);
    }

    [Fact]
    public async Task StadiumSignalKitIsInspectedDrivenAndRead()
    {
        var (ctl, _) = NewBoard();
        var board = Place<ArduinoComponent>(ctl, PlacementType.Arduino);
        var btn = Place<ButtonComponent>(ctl, PlacementType.Button);
        var led = Place<LedComponent>(ctl, PlacementType.Led);
        var pot = Place<PotentiometerComponent>(ctl, PlacementType.Potentiometer);
        var gnd = Pin(board, "GND");
        Wire(ctl, Pin(board, "D2"), Pin(btn, "Signal"));
        Wire(ctl, Pin(btn, "GND"), gnd);

        // No LED on D9 yet: the technical check refuses with its message.
        var bad = ctl.InspectSignalKit(SignalKitInspector.KindButton, false, null);
        Assert.False(bad.Ok);
        Assert.Contains("D9", bad.Problem);

        Wire(ctl, Pin(board, "D9"), Pin(led, "Anode (+)"));
        Wire(ctl, Pin(led, "Cathode (−)"), gnd);
        Wire(ctl, Pin(board, "A0"), Pin(pot, "Wiper (OUT)"));
        Wire(ctl, Pin(pot, "VCC"), Pin(board, "5V"));
        Wire(ctl, Pin(pot, "GND"), gnd);
        var kit = ctl.InspectSignalKit(SignalKitInspector.KindCards, false, new[] { "btn", "pot" });
        Assert.True(kit.Ok, kit.Problem);
        Assert.Same(btn.Model, Assert.Single(kit.Buttons));
        Assert.Same(pot.Model, Assert.Single(kit.Pots));

        ctl.SetSignalButtonsPressed(kit, true);
        Assert.True(btn.Model.IsPressed);
        ctl.SetSignalButtonsPressed(kit, false);
        Assert.False(btn.Model.IsPressed);
        ctl.SetSignalPot(kit, 100);
        Assert.Equal(100, pot.Model.Value);

        await ctl.RunAsync(Sketch(new CodeBlock { BlockType = CodeBlockType.AnalogWrite, SelectedPin = "D9", PwmValue = 51 }),
                           CancellationToken.None);
        // An AnalogWrite of 51 gives a duty of 51/255 = 0.2. D10 is never driven, so its duty
        // reads 0.
        Assert.Equal(0.2f, ctl.SignalPinDuty(), 3);
        Assert.Equal(0f, ctl.SignalPinDuty("D10"));
    }

    [Fact]
    public void BoardSwapCountsLostWiresAndUndoRestoresThem()
    {
        var (ctl, _) = NewBoard();
        var board = Place<ArduinoComponent>(ctl, PlacementType.Arduino);
        var led = Place<LedComponent>(ctl, PlacementType.Led);
        Wire(ctl, Pin(board, "D9"), Pin(led, "Anode (+)"));
        Wire(ctl, Pin(led, "Cathode (−)"), Pin(board, "GND"));

        // The Nano keeps both wires; the ESP32 keeps GND but drops the D9 wire. SwapArduinoBoard
        // returns that same count.
        Assert.Equal(0, ctl.WiresLostBySwap(BoardKind.Nano));
        // The ESP32 DevKit has a GND but no D9.
        Assert.Equal(1, ctl.WiresLostBySwap(BoardKind.Esp32));
        Assert.Equal(1, ctl.SwapArduinoBoard(BoardKind.Esp32));
        Assert.True(ctl.Components.OfType<ArduinoComponent>().Single().Model.IsEsp32);
        Assert.Single(ctl.Wires);

        // One undo brings back both the Uno and the dropped wire.
        ctl.UndoCircuit();
        Assert.Equal(BoardKind.Uno, ctl.Components.OfType<ArduinoComponent>().Single().Model.Board);
        Assert.Equal(2, ctl.Wires.Count);
    }

    [Fact]
    public void MegaAndLedMatrixSurviveSaveAndReopen()
    {
        var (ctl, _) = NewBoard();
        var board = Place<ArduinoComponent>(ctl, PlacementType.ArduinoMega);
        var matrix = Place<LedMatrixComponent>(ctl, PlacementType.LedMatrix);
        Wire(ctl, Pin(matrix, "VCC"), Pin(board, "5V"));
        var p = new Project { Name = "m" };
        // CaptureCircuit writes into the project; RestoreCircuit then rebuilds the circuit on a
        // new controller with its own engine.
        ctl.CaptureCircuit(p);

        var (again, eng) = NewBoard();
        again.RestoreCircuit(p);
        Assert.True(again.Components.OfType<ArduinoComponent>().Single().Model.IsMega);
        Assert.Same(eng.Components.OfType<LedMatrix>().Single(), again.Components.OfType<LedMatrixComponent>().Single().Model);
        Assert.Single(again.Wires);
    }

    // A board dropped from a palette drag lands on the canvas; clearing the canvas empties the engine too.
    [Fact]
    public void PaletteDropPlacesABoard_ClearAllEmptiesTheEngine()
    {
        var (ctl, eng) = NewBoard();
        ctl.BeginPlacement(PlacementType.ArduinoNano);
        // Lifting the finger after BeginPlacement drops the board at that point.
        ctl.TouchUp(200, 200);
        Assert.Equal(BoardKind.Nano, Assert.IsType<ArduinoComponent>(Assert.Single(ctl.Components)).Model.Board);
        Place<LedComponent>(ctl, PlacementType.Led);
        ctl.ClearAll();
        Assert.Empty(eng.Components);
    }

    [Fact]
    public void DrawablesPaintOntoARecordingCanvas()
    {
        var (ctl, _) = NewBoard();
        foreach (var t in new[] { PlacementType.Arduino, PlacementType.Led, PlacementType.RgbLed, PlacementType.Servo,
                                  PlacementType.LcdDisplay, PlacementType.LedMatrix, PlacementType.L298Driver, PlacementType.DcMotor })
            ctl.PlaceAtViewCenter(t, 1000, 700);
        var rect = new RectF(0, 0, 1000, 700);
        // There are no asserts here; the test passes if drawing in both display modes throws
        // nothing.
        ctl.Drawable.Draw(new PictureCanvas(0, 0, 1000, 700), rect);
        ctl.SetDisplayMode(DisplayMode.Schematic);
        ctl.Drawable.Draw(new PictureCanvas(0, 0, 1000, 700), rect);

        // Hero and robot builder pictures.
        var body = new ProjectStructure();
        BuddyTemplates.Apply(body, BuddyTemplates.Robot);
        new RoboBuilderDrawable { Structure = body }.Draw(new PictureCanvas(0, 0, 600, 400), new RectF(0, 0, 600, 400));
        new LegoBuilderDrawable().Draw(new PictureCanvas(0, 0, 600, 400), new RectF(0, 0, 600, 400));
    }

    [Fact]
    public void ScopeStepsWhenTheLevelChanges()
    {
        // D13 low at 0 s, high at 10 s, low at 20 s; 1000 px of plot after the 42 px labels.
        var scope = new OscilloscopeDrawable();
        scope.TogglePin("D13");
        scope.AddSample("D13", false, 0);
        scope.AddSample("D13", true, 10_000);
        scope.AddSample("D13", false, 20_000);
        var rec = DispatchProxy.Create<ICanvas, PathRecorder>();
        scope.Draw(rec, new RectF(0, 0, 1048, 200));

        // A single pin gives a single traced path.
        var trace = ((PathRecorder)(object)rec).Paths.Single().Points.ToList();
        var highY = trace.Min(p => p.Y);
        // Y grows downwards, so the high level is the smallest Y; the x values at that Y span the
        // high stretch.
        var high = trace.Where(p => Math.Abs(p.Y - highY) < 0.01f).Select(p => p.X).ToList();
        // The asserts imply a 30 s window starting at the first sample: 10 s lands at 42 + 333.3 =
        // 375.3 px and 20 s at 42 + 666.7 = 708.7 px.
        Assert.Equal(42 + 1000 / 3f, high.Min(), 1);
        Assert.Equal(42 + 2000 / 3f, high.Max(), 1);
    }

    [Fact]
    public void NewArenaAfterAGoalIsNotShownSolved()
    {
        var ctl = new ArenaController();
        var arena = new CylaRex.Models.Robot.Arena { Id = "a", Width = 200, Height = 200, StartX = 40, StartY = 170 };
        ctl.LoadArena(arena, new CylaRex.Models.Robot.RobotConfig());
        ctl.MarkGoalReached();
        Assert.True(ctl.Drawable.GoalReached);

        // Loading another arena must clear the goal flag and the status text.
        ctl.LoadArena(new CylaRex.Models.Robot.Arena { Id = "b", Width = 200, Height = 200, StartX = 20, StartY = 20 }, ctl.Config);
        Assert.False(ctl.Drawable.GoalReached);
        Assert.Equal("", ctl.Drawable.StatusText);
    }

    [Fact]
    public async Task RobotBuilderSelectsTiltedPartsAndKeepsWiringTicking()
    {
        // A 20-unit-high board tilted about X still answers a tap where it is painted (720x520: scale 10, ground at y 426.4).
        var body = new ProjectStructure();
        var part = new StructurePart { Type = PartType.Box, X = 0, Z = 0, W = 6, H = 20, TiltX = 1.4f };
        body.Parts.Add(part);
        var d = new RoboBuilderDrawable { Structure = body };
        // The tap is at mid-width of the 720 px view, 180 px above the ground line, which is 18
        // units at scale 10.
        Assert.Equal(part.Id, d.HitPart(360, 426.4f - 180, 720, 520));

        // Play toggled on and off while wiring: the wiring animation keeps its ticker.
        var running = await TestEnv.Main(() =>
        {
            var view = new RoboBuilderView { Structure = body };
            view.WiringMode = true;
            view.Simulating = true;
            view.Simulating = false;
            // Read before StopTimers, which stops the timer.
            var live = TestEnv.Field<Microsoft.Maui.Dispatching.IDispatcherTimer>(view, "_timer").IsRunning;
            view.StopTimers();
            return live;
        });
        Assert.True(running);
    }
}
