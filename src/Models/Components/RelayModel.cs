/*
 * Models a relay that is energised when VCC and IN are both High. Update then copies COM's current
 * state to NO and forces NC Low, or does the reverse when the relay is released. COM is read at
 * the moment Update runs, so a change on COM appears on NO or NC only after the next Update.
 * Validate never reports anything.
 */
using System.Collections.Generic;
using CylaRex.Models;

namespace CylaRex.Models.Components;

public class RelayModel : Component
{
    public Pin VCC { get; }
    public Pin IN  { get; }
    public Pin GND { get; }
    public Pin COM { get; }
    public Pin NO  { get; }
    public Pin NC  { get; }
    public bool IsActivated { get; private set; }

    public RelayModel(float x = 0, float y = 0)
    {
        Name = "Relay";
        X = x; Y = y;
        VCC = new Pin("VCC", PinType.Power);
        IN  = new Pin("IN",  PinType.Digital);
        GND = new Pin("GND", PinType.Ground);
        COM = new Pin("COM", PinType.Digital);
        NO  = new Pin("NO",  PinType.Digital);
        NC  = new Pin("NC",  PinType.Digital);
        Pins.AddRange(new[] { VCC, IN, GND, COM, NO, NC });
    }

    public override void Update()
    {
        // A floating IN or VCC counts as not High, so the relay rests with NC following COM.
        IsActivated = VCC.State == PinState.High && IN.State == PinState.High;

        if (IsActivated)
        {
            NO.State = COM.State;  // NO follows COM
            NC.State = PinState.Low;
        }
        else
        {
            NC.State = COM.State;  // NC follows COM
            NO.State = PinState.Low;
        }
    }

    public override List<SimulationError> Validate() => new();
}
