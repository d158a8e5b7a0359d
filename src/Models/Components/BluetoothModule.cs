namespace CylaRex.Models.Components;

/// <summary>
/// Bluetooth Serial module — HC-05-style, with VCC, TXD, RXD and GND pins.
/// </summary>
public class BluetoothModule : Component
{
    public Pin VCC { get; }
    public Pin TXD { get; }
    public Pin RXD { get; }
    public Pin GND { get; }

    /// <summary>Powered through VCC.</summary>
    public bool IsPowered => VCC.State == PinState.High;

    /// <summary>
    /// Pin order in Pins is VCC, TXD, RXD, GND.
    /// </summary>
    public BluetoothModule(float x = 0f, float y = 0f)
    {
        Name = "HC-05";
        X = x; Y = y;
        VCC = new Pin("VCC", PinType.Power);
        TXD = new Pin("TXD", PinType.Digital);
        RXD = new Pin("RXD", PinType.Digital);
        GND = new Pin("GND", PinType.Ground);
        Pins.AddRange(new[] { VCC, TXD, RXD, GND });
    }

    /// <summary>
    /// No behaviour: the pins are never driven, and IsPowered reads whatever level the circuit puts
    /// on VCC.
    /// </summary>
    public override void Update() { }

    public override List<SimulationError> Validate() => new();
}
