/*
 * Maps the states of the motor's two terminals to a spin direction and a speed. The speed is
 * either 0 or 100, with nothing in between.
 */
namespace CylaRex.Models.Components;

/// <summary>
/// Simple two-wire DC motor — no direction driver.
/// MotorPlus HIGH while MotorMinus not HIGH = Forward, swapped = Backward, otherwise Stopped.
/// </summary>
public class DcMotor : Component
{
    public Pin MotorPlus { get; }
    public Pin MotorMinus { get; }

    public DcMotorState SpinState { get; set; } = DcMotorState.Stopped;
    public int          SpeedPercent { get; set; } = 0;

    public DcMotor(float x = 0, float y = 0)
    {
        Name = "DC Motor";
        X = x; Y = y;
        MotorPlus = new Pin("Motor+", PinType.Digital);
        MotorMinus = new Pin("Motor-", PinType.Digital);
        Pins.AddRange(new[] { MotorPlus, MotorMinus });
    }

    public override void Update()
    {
        bool plus = MotorPlus.State == PinState.High;
        bool minus = MotorMinus.State == PinState.High;

        // Only High counts here, and Low and Floating both read as not-High. Plus High with Minus
        // floating gives Forward, while both High or both Low gives Stopped.
        if      (plus && !minus) SpinState = DcMotorState.Forward;
        else if (!plus && minus) SpinState = DcMotorState.Backward;
        else                     SpinState = DcMotorState.Stopped;

        // Any spinning state gives full speed, because there is no duty-cycle input to scale it.
        SpeedPercent = SpinState == DcMotorState.Stopped ? 0 : 100;
    }

    public override List<SimulationError> Validate() => new();
}
