/*
 * Connects a configured robot to a circuit simulation and moves it according to the simulated
 * motor driver. SetupVirtualCircuit adds an Arduino, an L298 driver, two DC motors and any IR or
 * ultrasonic sensors to the engine and wires them. It wires either from default pins plus an
 * optional pin map or, for a strict map, exactly as placed. Each PhysicsStep then turns the
 * driver's motor outputs into wheel speeds, advances the pose, resolves arena collisions and
 * refreshes the sensors. The sensor dictionaries filled during setup are what
 * UpdateSensorsFromArena walks, writing readings into both the sensor components and RobotState.
 */
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Models.Robot;
using System.Diagnostics;

namespace CylaRex.Engine;

public class RobotBridge
{
    private readonly SimulationEngine _engine;
    private readonly RobotConfig _config;
    /// <summary>
    /// Assigned in SetupVirtualCircuit; Wire and Cj look up Arduino pins here, so setup must add
    /// the Arduino before any wiring.
    /// </summary>
    private ArduinoUno _arduino = null!;
    private L298Driver _l298 = null!;
    private DcMotor _motorLeft = null!;
    private DcMotor _motorRight = null!;
    private bool _hasQtr;
    /// <summary>
    /// Spacing between the eight QTR sensors; offsets run from -3.5 × 0.95 = -3.325 at index 0 to
    /// +3.325 at index 7.
    /// </summary>
    private const float QtrPitch = 0.95f;
    /// <summary>
    /// Distance outside the line at which reflectance reaches zero; 0.3 outside gives 1 - 0.3/0.6 =
    /// 0.5, stored as 500.
    /// </summary>
    private const float QtrFalloff = 0.6f;

    private readonly Dictionary<SlotPosition, InfraredSensor> _irSensors = new();
    private readonly Dictionary<SlotPosition, UltrasonicSensor> _usSensors = new();
    private readonly int[] _qtrValues = new int[8];
    /// <summary>
    /// Centre of the 0..7000 line-position scale, which is the sensor index times 1000 averaged
    /// over eight sensors.
    /// </summary>
    private int _qtrLastPosition = 3500;
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Contact state from the previous moved frame, so CollisionCount rises once per new contact
    /// rather than once per frame.
    /// </summary>
    private bool _wasTouching;
    private long _lastStepTicks;

    /// <summary>
    /// Cleared only by SetupStrictCircuit; a disabled motor makes PhysicsStep use a wheel speed of
    /// 0 whatever the driver outputs.
    /// </summary>
    private bool _motorAEnabled = true;
    private bool _motorBEnabled = true;

    public RobotBridge(SimulationEngine engine, RobotConfig config)
    {
        _engine = engine;
        _config = config;
    }

    public const string PinENA = "D5";
    public const string PinIN1 = "D6";
    public const string PinIN2 = "D7";
    public const string PinENB = "D10";
    public const string PinIN3 = "D8";
    public const string PinIN4 = "D9";
    public const string PinTrig = "D11";
    public const string PinEcho = "D12";

    public RobotState RobotState { get; set; } = null!;
    public Arena Arena { get; set; } = null!;

    public void SetupVirtualCircuit()
    {
        _arduino = _engine.AddArduino(_config.Nano);
        _hasQtr = _config.HasQtr;
        _l298 = _engine.AddL298Driver();
        _motorLeft = _engine.AddDcMotor();
        _motorRight = _engine.AddDcMotor();

        // Tuple order is ENA, IN1, IN2, ENB, IN3, IN4, matching the drv table below.
        var mp = _config.MotorPins;
        // Wires are nodes, not segments: several controller pins may share one driver bus.
        // WireOnce keeps only the first attachment of each Arduino pin so duplicate wires
        // are never stacked on the same segment.
        var used = new HashSet<string>();
        void WireOnce(string pin, Pin target) { if (used.Add(pin)) Wire(pin, target); }

        // A strict pin map wires exactly what the user placed.
        var cpm = _config.CircuitPins;
        // The strict path returns early, so none of the default driver wiring, power wiring or
        // sensor wiring below runs.
        if (cpm != null && cpm.Strict) { SetupStrictCircuit(cpm); return; }

        (string? p, string dflt, Pin target)[] drv = {
            (cpm?.Ena, mp.Item1, _l298.ENA), (cpm?.In1, mp.Item2, _l298.IN1),
            (cpm?.In2, mp.Item3, _l298.IN2), (cpm?.Enb, mp.Item4, _l298.ENB),
            (cpm?.In3, mp.Item5, _l298.IN3), (cpm?.In4, mp.Item6, _l298.IN4) };
        // No pin map (legacy robots): every driver input is wired to its default pin.
        // With a pin map, only the assigned inputs are wired at this point.
        foreach (var (p, dflt, target) in drv)
            if (cpm == null || p != null) WireOnce(dflt, target);

        // Driver outputs OUT1/OUT2 drive the left motor and OUT3/OUT4 the right; these and the
        // power lines are connected regardless of the pin map.
        _engine.Connect(_l298.OUT1, _motorLeft.MotorPlus);
        _engine.Connect(_l298.OUT2, _motorLeft.MotorMinus);
        _engine.Connect(_l298.OUT3, _motorRight.MotorPlus);
        _engine.Connect(_l298.OUT4, _motorRight.MotorMinus);
        _engine.Connect(_arduino.VCC5V, _l298.VCC);
        _engine.Connect(_arduino.GND, _l298.GND);

        foreach (var slot in _config.Slots)
        {
            // Only movable IR or Ultrasonic slots in a sensor position get a component; IR uses
            // the first pin from PinsFor, ultrasonic the second and third.
            if (!slot.IsFixed && (slot.ComponentType == "IR" || slot.ComponentType == "Ultrasonic") && RobotConfig.IsSensorSlot(slot.Position))
            {
                var (dataA, trigB, echoB) = _config.PinsFor(slot.Position);
                if (slot.ComponentType == "IR")
                {
                    var ir = _engine.AddInfraredSensor();
                    WireOnce(dataA, ir.OUT);
                    _engine.Connect(_arduino.VCC5V, ir.VCC);
                    _engine.Connect(_arduino.GND, ir.GND);
                    // Keyed by slot position, so a second slot at the same position replaces the
                    // first in the dictionary.
                    _irSensors[slot.Position] = ir;
                }
                else if (slot.ComponentType == "Ultrasonic")
                {
                    var us = _engine.AddUltrasonicSensor();
                    WireOnce(trigB, us.Trig);
                    WireOnce(echoB, us.Echo);
                    _engine.Connect(_arduino.VCC5V, us.VCC);
                    _engine.Connect(_arduino.GND, us.GND);
                    _usSensors[slot.Position] = us;
                }
            }
        }

        // With a pin map, unassigned driver inputs fall back to their default pins
        // once the sensors have claimed theirs.
        if (cpm != null)
            foreach (var (p, dflt, target) in drv)
                if (p == null) WireOnce(dflt, target);
    }

    /// <summary>Wires exactly what the user put on the strip. Null/empty control inputs are left
    /// unconnected, a missing enable is tied to 5V, and sensors are only powered when wired.</summary>
    private void SetupStrictCircuit(CircuitPinMap c)
    {
        var used = new HashSet<string>();

        // Connects a strict-wiring pin by name wherever it exists (null/dup/absent-safe).
        void Cj(string? pin, Pin target)
        {
            // Skips null or empty names and any pin already used; the check on the next line also
            // ignores names the Arduino lacks, where Wire would throw.
            if (string.IsNullOrEmpty(pin) || !used.Add(pin!)) return;
            if (_arduino.Pins.Any(p => p.Name == pin)) Wire(pin!, target);
        }

        // A motor moves only when it was placed and the driver is powered; e.g. MotorA true with
        // DriverPowered false still yields zero left speed.
        _motorAEnabled = c.MotorA && c.DriverPowered;
        _motorBEnabled = c.MotorB && c.DriverPowered;
        if (c.DriverPowered)
        {
            Cj(c.In1, _l298.IN1); Cj(c.In2, _l298.IN2);
            Cj(c.In3, _l298.IN3); Cj(c.In4, _l298.IN4);
            // Only a null enable is tied to 5V; an empty string goes to Cj, which ignores it and
            // leaves the enable unconnected.
            if (c.Ena is null) _engine.Connect(_arduino.VCC5V, _l298.ENA); else Cj(c.Ena, _l298.ENA);
            if (c.Enb is null) _engine.Connect(_arduino.VCC5V, _l298.ENB); else Cj(c.Enb, _l298.ENB);
            _engine.Connect(_arduino.GND, _l298.GND);
        }
        // Motors are connected even when the driver is unpowered; their enabled flags are already
        // false in that case.
        if (c.MotorA) { _engine.Connect(_l298.OUT1, _motorLeft.MotorPlus); _engine.Connect(_l298.OUT2, _motorLeft.MotorMinus); }
        if (c.MotorB) { _engine.Connect(_l298.OUT3, _motorRight.MotorPlus); _engine.Connect(_l298.OUT4, _motorRight.MotorMinus); }

        foreach (var slot in _config.Slots)
        {
            if (slot.IsFixed || slot.ComponentType is not ("IR" or "Ultrasonic") || !RobotConfig.IsSensorSlot(slot.Position))
                continue;
            // Unwired sensors are still created and stored below, so they are read each frame and
            // appear in RobotState, just with no circuit connection.
            bool wired = _config.SensorWired(slot.Position);
            var (dataA, trigB, echoB) = _config.PinsFor(slot.Position);
            if (slot.ComponentType == "IR")
            {
                var ir = _engine.AddInfraredSensor();
                if (wired)
                {
                    Cj(dataA, ir.OUT);
                    _engine.Connect(_arduino.VCC5V, ir.VCC);
                    _engine.Connect(_arduino.GND, ir.GND);
                }
                _irSensors[slot.Position] = ir;
            }
            else
            {
                var us = _engine.AddUltrasonicSensor();
                if (wired)
                {
                    Cj(trigB, us.Trig); Cj(echoB, us.Echo);
                    _engine.Connect(_arduino.VCC5V, us.VCC);
                    _engine.Connect(_arduino.GND, us.GND);
                }
                _usSensors[slot.Position] = us;
            }
        }
    }

    private void Wire(string arduinoPinName, Pin componentPin)
    {
        // First throws if no pin has this name, so the non-strict path depends on the configured
        // pin names existing on the Arduino.
        var arduinoPin = _arduino.Pins.First(p => p.Name == arduinoPinName);
        _engine.Connect(arduinoPin, componentPin);
    }

    /// <summary>
    /// The argument is ignored; elapsed time comes from the stopwatch instead.
    /// </summary>
    public void PhysicsStep(float _unused)
    {
        // Does nothing until setup has run and both RobotState and Arena are assigned.
        if (RobotState == null || Arena == null || _l298 == null)
            return;

        // The first call only starts the clock and samples the sensors, so no motion is integrated
        // over an unmeasured interval.
        if (!_stopwatch.IsRunning)
        {
            _stopwatch.Start();
            _lastStepTicks = _stopwatch.ElapsedTicks;
            UpdateSensorsFromArena();
            return;
        }

        // Time is accounted in stopwatch TICKS, never converted to milliseconds: every
        // sub-millisecond physics frame would otherwise round its dt to 0. Ticks also keep
        // the wheel-odometry integration independent of the `dt` argument.
        long nowTicks = _stopwatch.ElapsedTicks;
        // Example: with Frequency at 10,000,000 ticks per second, 120,000 elapsed ticks give dt =
        // 0.012 s.
        float dt = (nowTicks - _lastStepTicks) / (float)Stopwatch.Frequency;
        // Frames shorter than 5 ms refresh the sensors but do not move the robot. _lastStepTicks
        // is not advanced, so the skipped time is carried into the next step rather than
        // dropped.
        if (dt < 0.005f)
        {
            UpdateSensorsFromArena();
            return;
        }
        _lastStepTicks = nowTicks;
        // Caps a long stall at 0.1 s of motion; since _lastStepTicks has already advanced, the
        // remaining time is dropped rather than carried.
        dt = MathF.Min(dt, 0.1f);

        float leftSpeed = _motorAEnabled
            ? DifferentialDrive.MotorToWheelSpeed(
                _l298.MotorASpeed, _l298.MotorAState,
                _config.WheelRadius, _config.MaxWheelRPM)
            : 0;

        float rightSpeed = _motorBEnabled
            ? DifferentialDrive.MotorToWheelSpeed(
                _l298.MotorBSpeed, _l298.MotorBState,
                _config.WheelRadius, _config.MaxWheelRPM)
            : 0;

        RobotState.LeftWheelSpeed = leftSpeed;
        RobotState.RightWheelSpeed = rightSpeed;

        // The collision pass below reads RobotState.X, Y and HeadingRad as left by this call.
        DifferentialDrive.Step(RobotState, _config.ChassisWidth, dt);

        // Synchronous collision resolution: runs before we commit the new pose,
        // so the renderer always sees a safe position.
        var (resolvedX, resolvedY, isTouching) = ArenaSensorReader.ResolveCollisions(
            RobotState.X,
            RobotState.Y,
            RobotState.HeadingRad,
            _config.ChassisWidth,
            _config.ChassisLength,
            Arena);

        RobotState.X = resolvedX;
        RobotState.Y = resolvedY;
        // HasCollided is only ever set here, never cleared, so it stays true after the first
        // contact.
        if (isTouching)
        {
            RobotState.HasCollided = true;
        }

        // Counts contact onsets: ten consecutive touching frames add one, and leaving then
        // touching again adds another.
        if (isTouching && !_wasTouching)
            RobotState.CollisionCount++;
        _wasTouching = isTouching;

        UpdateSensorsFromArena();

        // Trail and elapsed time are updated only on frames that moved the robot, so skipped short
        // frames add neither.
        RobotState.AddTrailPoint();
        RobotState.ElapsedSeconds += dt;
    }

    public void ResetTimer()
    {
        // A stopped stopwatch makes the next PhysicsStep take the first-call branch again;
        // _wasTouching is not reset here.
        _stopwatch.Reset();
        _lastStepTicks = 0;
        _qtrLastPosition = 3500;
    }

    /// <summary>
    /// Reads sensors directly against the arena geometry — no async cache that
    /// could lag the simulation by a frame.
    /// </summary>
    private void UpdateSensorsFromArena()
    {
        if (Arena == null || RobotState == null)
            return;

        // Cleared and refilled each call, so readings exist only for slots that currently have an
        // IR sensor.
        RobotState.IrReadings.Clear();

        foreach (var (slot, ir) in _irSensors)
        {
            var (wx, wy) = GetSlotWorldPosition(slot);
            bool onLine = ArenaSensorReader.IsOverLine(wx, wy, Arena);
            // The component reports detecting when the point is off the line, the inverse of what
            // RobotState stores.
            ir.IsDetecting = !onLine;
            RobotState.IrReadings[slot] = onLine;
        }

        // The left flag is true if either left-side front slot is over the line; the right flag
        // mirrors this.
        RobotState.IrLeftDetecting = RobotState.IrReadings.Any(p =>
            (p.Key == SlotPosition.FrontLeft || p.Key == SlotPosition.FrontFarLeft) && p.Value);
        RobotState.IrRightDetecting = RobotState.IrReadings.Any(p =>
            (p.Key == SlotPosition.FrontRight || p.Key == SlotPosition.FrontFarRight) && p.Value);

        RobotState.UltrasonicReadings.Clear();
        // With no sensor closer than 400 the reported distance is 400; with no ultrasonic sensors
        // UltrasonicDistanceCm keeps its previous value.
        int minDist = 400;
        foreach (var (slot, us) in _usSensors)
        {
            var (wx, wy) = GetSlotWorldPosition(slot);
            var (dirX, dirY) = GetSlotFacingDir(slot);
            int dist = ArenaSensorReader.RaycastDistance(wx, wy, dirX, dirY, Arena);
            us.DistanceCm = dist;
            RobotState.UltrasonicReadings[slot] = dist;
            if (dist < minDist) minDist = dist;
        }
        if (_usSensors.Count > 0)
            RobotState.UltrasonicDistanceCm = minDist;

        if (_hasQtr)
            UpdateQtrFromArena();
    }

    private void UpdateQtrFromArena()
    {
        // The QTR row sits at the front edge, half the chassis length ahead of the centre, across
        // the heading.
        float chassisHalf = _config.ChassisLength / 2f;
        float cosH = MathF.Cos(RobotState.HeadingRad);
        float sinH = MathF.Sin(RobotState.HeadingRad);

        long weightedSum = 0;
        long sumWeights = 0;
        bool anyOver = false;

        for (int i = 0; i < _qtrValues.Length; i++)
        {
            float perpLocal = (i - 3.5f) * QtrPitch;
            float localX = chassisHalf;
            float localY = perpLocal;

            // Rotates the local offset by the heading and adds the robot position, the same
            // transform GetSlotWorldPosition uses.
            float wx = RobotState.X + localX * cosH - localY * sinH;
            float wy = RobotState.Y + localX * sinH + localY * cosH;

            float outsideDist = ArenaSensorReader.DistanceOutsideLine(wx, wy, Arena);
            float normalized = 1f - (outsideDist / QtrFalloff);
            // Zero distance outside the line, i.e. on it, gives 1000; anything at least 0.6
            // outside gives 0.
            int reflectance = (int)(Math.Clamp(normalized, 0f, 1f) * 1000);
            _qtrValues[i] = reflectance;

            // Above 200 counts as seeing the line; above 50 the sensor contributes to the weighted
            // average.
            if (reflectance > 200) anyOver = true;

            if (reflectance > 50)
            {
                // weightedSum holds the total reflectance and sumWeights the reflectance times
                // index times 1000; e.g. sensors 3 and 4 at 1000 give (3,000,000 + 4,000,000) /
                // 2000 = 3500.
                weightedSum += reflectance;
                sumWeights += (long)reflectance * i * 1000;
            }
        }

        if (anyOver && weightedSum > 0)
        {
            _qtrLastPosition = (int)(sumWeights / weightedSum);
        }
        else
        {
            // When the line is lost, the position snaps to the end on the side last seen; a
            // previous value of exactly 3500 goes to 7000.
            _qtrLastPosition = _qtrLastPosition < 3500 ? 0 : 7000;
        }

        // Allocated once and then filled by copying, so RobotState never holds the internal
        // _qtrValues array.
        RobotState.LineReadings ??= new int[_qtrValues.Length];
        Array.Copy(_qtrValues, RobotState.LineReadings, _qtrValues.Length);
        RobotState.LinePosition = _qtrLastPosition;

        _engine.SetLineArray(_qtrLastPosition, _qtrValues, anyOver);
    }

    /// <summary>World (top-down, +x right, +y DOWN) position of a sensor slot for the CURRENT heading.</summary>
    private (float x, float y) GetSlotWorldPosition(SlotPosition slot)
    {
        float halfLength = _config.ChassisLength / 2f;
        float halfWidth = _config.ChassisWidth / 2f;

        // Far slots sit back at 70% of half the length and full half width; inner slots at the
        // front edge and 55% of half width; other slots map to the chassis centre.
        float localFwd = slot switch
        {
            SlotPosition.FrontFarLeft => halfLength * 0.7f,
            SlotPosition.FrontLeft => halfLength,
            SlotPosition.FrontCenter => halfLength,
            SlotPosition.FrontRight => halfLength,
            SlotPosition.FrontFarRight => halfLength * 0.7f,
            _ => 0f
        };

        float localLat = slot switch
        {
            SlotPosition.FrontFarLeft => -halfWidth,
            SlotPosition.FrontLeft => -halfWidth * 0.55f,
            SlotPosition.FrontCenter => 0f,
            SlotPosition.FrontRight => halfWidth * 0.55f,
            SlotPosition.FrontFarRight => halfWidth,
            _ => 0f
        };

        float cosH = MathF.Cos(RobotState.HeadingRad);
        float sinH = MathF.Sin(RobotState.HeadingRad);
        // Example: at heading 0, FrontLeft lands at (X + halfLength, Y - 0.55 × halfWidth), which
        // with +y down is the robot's left.
        return (RobotState.X + localFwd * cosH - localLat * sinH,
                RobotState.Y + localFwd * sinH + localLat * cosH);
    }

    /// <summary>World unit vector a sensor slot faces (slight outward splay on the far corners).</summary>
    private (float dx, float dy) GetSlotFacingDir(SlotPosition slot)
    {
        // Far corners turn 45° outward; with +y down, a negative angle turns toward the robot's
        // left, matching FrontFarLeft's negative lateral offset.
        float splay = slot switch
        {
            SlotPosition.FrontFarLeft => -MathF.PI / 4f,
            SlotPosition.FrontFarRight => MathF.PI / 4f,
            _ => 0f,
        };
        float angle = RobotState.HeadingRad + splay;
        return (MathF.Cos(angle), MathF.Sin(angle));
    }
}
