namespace CylaRex.Models.Components;

/// <summary>
/// Electro‑mechanical relay module. COM / NO / NC behave like real relay
/// contact points: energise VCC/IN and the common switches to NO, otherwise
/// it falls through to NC.
/// </summary>
public class RelayModel : Component
{
    public Pin VCC { get; }
    public Pin IN { get; }
    public Pin GND { get; }
    public Pin COM { get; }
    public Pin NO { get; }
    public Pin NC { get; }

    public bool IsActivated { get; private set; }

    public RelayModel(float x = 0, float y = 0)
    {
        Name = "Relay";
        X = x; Y = y;
        VCC = new Pin("VCC", PinType.Power);
        IN = new Pin("IN", PinType.Digital);
        GND = new Pin("GND", PinType.Ground);
        COM = new Pin("COM", PinType.Digital);
        NO = new Pin("NO", PinType.Digital);
        NC = new Pin("NC", PinType.Digital);
        Pins.AddRange(new[] { VCC, IN, GND, COM, NO, NC });
    }

    public override void Update()
    {
        // Needs both VCC and IN High; an unpowered relay stays at rest even with IN High.
        IsActivated = VCC.State == PinState.High && IN.State == PinState.High;

        if (IsActivated)
        {
            // Only a copy from COM to the active contact: a level driven on NO or NC never reaches
            // COM, and the idle contact is forced Low instead of being left floating.
            NO.State = COM.State;
            NC.State = PinState.Low;
        }
        else
        {
            NC.State = COM.State;
            NO.State = PinState.Low;
        }
    }

    public override List<SimulationError> Validate() => new();
}
