/*
 * Models one named pin with a type, a three-state level, a mode and its connections.
 */
using CylaRex.Models.Robot;

namespace CylaRex.Models
{
    public class Pin
    {
        public string Name { get; set; } = string.Empty;
        public PinType Type { get; set; }
        public PinState State { get; set; } = PinState.Floating;
        public PinMode Mode { get; set; } = PinMode.Output;
        public List<Connection> Connections { get; set; } = new();

        // Helper for three-state logic
        public bool IsHigh => State == PinState.High;
        public bool IsLow => State == PinState.Low;
        public bool IsFloating => State == PinState.Floating;

        public Pin(string name, PinType type = PinType.Digital)
        {
            Name = name;
            Type = type;
            // Ground pins start Low and Power pins start High, which overrides the Floating
            // initializer; every other type starts Floating.
            State = type == PinType.Ground ? PinState.Low :
                    type == PinType.Power ? PinState.High : PinState.Floating;
        }
    }
}
