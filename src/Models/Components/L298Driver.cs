/*
 * Simulates a two-channel H-bridge. Update reads each channel's enable and two input pins, writes
 * that channel's pair of output pins, and records a direction and a speed of 0 or 100. Channel A
 * (ENA, IN1, IN2 to OUT1, OUT2) and channel B (ENB, IN3, IN4 to OUT3, OUT4) follow the same rule
 * independently. VCC and GND are listed in Pins but Update does not read them, and Validate
 * reports nothing.
 */
namespace CylaRex.Models.Components;

/// <summary>
/// Dual-channel H-bridge motor driver. Each channel: ENx + INx1 + INx2 drive OUTx1 / OUTx2,
/// and together they become a DcMotorState (Forward / Backward / Stopped).
/// </summary>
public class L298Driver : Component
{
    public Pin ENA { get; }
    public Pin IN1 { get; }
    public Pin IN2 { get; }
    public Pin ENB { get; }
    public Pin IN3 { get; }
    public Pin IN4 { get; }
    public Pin VCC { get; }
    public Pin GND { get; }
    public Pin OUT1 { get; }
    public Pin OUT2 { get; }
    public Pin OUT3 { get; }
    public Pin OUT4 { get; }

    /// <summary>
    /// These states can be set from outside, but every Update call overwrites them from the pin
    /// states.
    /// </summary>
    public DcMotorState MotorAState { get; set; } = DcMotorState.Stopped;
    public DcMotorState MotorBState { get; set; } = DcMotorState.Stopped;

    /// <summary>Duty percent (0..100) each channel is being run at.</summary>
    public int MotorASpeed { get; set; }
    public int MotorBSpeed { get; set; }

    public L298Driver(float x = 0, float y = 0)
    {
        Name = "L298N";
        X = x; Y = y;
        ENA = new Pin("ENA", PinType.Digital);
        IN1 = new Pin("IN1", PinType.Digital);
        IN2 = new Pin("IN2", PinType.Digital);
        ENB = new Pin("ENB", PinType.Digital);
        IN3 = new Pin("IN3", PinType.Digital);
        IN4 = new Pin("IN4", PinType.Digital);
        VCC = new Pin("VCC", PinType.Power);
        GND = new Pin("GND", PinType.Ground);
        OUT1 = new Pin("OUT1", PinType.Digital);
        OUT2 = new Pin("OUT2", PinType.Digital);
        OUT3 = new Pin("OUT3", PinType.Digital);
        OUT4 = new Pin("OUT4", PinType.Digital);

        Pins.AddRange(new[] { ENA, IN1, IN2, ENB, IN3, IN4, VCC, GND, OUT1, OUT2, OUT3, OUT4 });
    }

    public override void Update()
    {
        // Only High counts as true, so a floating enable or input behaves the same as Low and
        // leaves the channel Stopped.
        bool ena = ENA.State == PinState.High;
        bool in1 = IN1.State == PinState.High;
        bool in2 = IN2.State == PinState.High;
        bool enb = ENB.State == PinState.High;
        bool in3 = IN3.State == PinState.High;
        bool in4 = IN4.State == PinState.High;

        // Channel A — only energised when enabled; stopped when not
        if (ena && in1 && !in2) { MotorAState = DcMotorState.Forward; OUT1.State = PinState.High; OUT2.State = PinState.Low; }
        else if (ena && !in1 && in2) { MotorAState = DcMotorState.Backward; OUT1.State = PinState.Low; OUT2.State = PinState.High; }
        else { MotorAState = DcMotorState.Stopped; OUT1.State = PinState.Low; OUT2.State = PinState.Low; }

        // Channel B
        if (enb && in3 && !in4) { MotorBState = DcMotorState.Forward; OUT3.State = PinState.High; OUT4.State = PinState.Low; }
        else if (enb && !in3 && in4) { MotorBState = DcMotorState.Backward; OUT3.State = PinState.Low; OUT4.State = PinState.High; }
        else { MotorBState = DcMotorState.Stopped; OUT3.State = PinState.Low; OUT4.State = PinState.Low; }

        // Speed follows the state. For example, ENA High, IN1 High and IN2 Low give Forward, OUT1
        // High, OUT2 Low and MotorASpeed 100. IN1 and IN2 both High give Stopped, both outputs Low
        // and speed 0.
        MotorASpeed = MotorAState == DcMotorState.Stopped ? 0 : 100;
        MotorBSpeed = MotorBState == DcMotorState.Stopped ? 0 : 100;
    }

    public override List<SimulationError> Validate() => new();
}
