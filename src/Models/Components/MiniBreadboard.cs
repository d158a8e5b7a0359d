/*
 * Models a mini breadboard as a passive set of pins with no behaviour of its own: PWR+, PWR−, then
 * TP1 to TP10. Update does nothing and Validate never reports anything.
 */
using System.Collections.Generic;
namespace CylaRex.Models.Components;

/// <summary>Compact breadboard: 2 power rails + 10 tie points.</summary>
public class MiniBreadboard : Component
{
    public Pin PowerPositive { get; private set; }
    public Pin PowerNegative { get; private set; }
    /// <summary>Tie points TP1..TP10.</summary>
    public Pin[] TiePoints { get; private set; }

    public MiniBreadboard()
    {
        Name      = "Mini Breadboard";
        PowerPositive = new Pin("PWR+", PinType.Power);
        PowerNegative = new Pin("PWR-", PinType.Ground);
        Pins.Add(PowerPositive);
        Pins.Add(PowerNegative);
        TiePoints = new Pin[10];
        for (int i = 0; i < 10; i++)
        {
            // TiePoints[i] is named TP{i+1}, and the same Pin object is also added to Pins, so
            // either list reaches it.
            TiePoints[i] = new Pin($"TP{i + 1}", PinType.Digital);
            Pins.Add(TiePoints[i]);
        }
    }

    public override void Update()  { }
    public override List<SimulationError> Validate() => new();
}
