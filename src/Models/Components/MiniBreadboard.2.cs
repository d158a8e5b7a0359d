/*
 * Builds a breadboard with a PWR+ power pin, a PWR- ground pin and ten digital tie points, all
 * registered in Pins. Update and Validate do nothing, so the board holds no simulated state.
 */
namespace CylaRex.Models.Components;

public class MiniBreadboard : Component
{
    public Pin PowerPositive { get; private set; }
    public Pin PowerNegative { get; private set; }
    public Pin[] TiePoints { get; private set; }

    public MiniBreadboard()
    {
        Name = "Mini Breadboard";
        PowerPositive = new Pin("PWR+", PinType.Power);
        PowerNegative = new Pin("PWR-", PinType.Ground);
        Pins.Add(PowerPositive);
        Pins.Add(PowerNegative);

        // Tie-point names count from 1, so TiePoints[0] is named "TP1" and TiePoints[9] is "TP10".
        TiePoints = new Pin[10];
        for (int i = 0; i < 10; i++)
        {
            TiePoints[i] = new Pin($"TP{i + 1}", PinType.Digital);
            Pins.Add(TiePoints[i]);
        }
    }

    public override void Update() { }
    public override List<SimulationError> Validate() => new List<SimulationError>();
}
