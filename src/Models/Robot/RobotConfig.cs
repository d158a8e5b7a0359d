using CylaRex.Models.Components;
using System.Collections.Generic;
using System.Linq;

namespace CylaRex.Models.Robot
{
    // ═══════════════════════════════════════════════════════════
    //  Robot Config — student builds their robot here
    // ═══════════════════════════════════════════════════════════
    public class RobotSlot
    {
        /// <summary>
        /// Identifies the slot; the challenge helpers look slots up by this value with First.
        /// </summary>
        public SlotPosition Position { get; set; }

        /// <summary>
        /// Null means the slot is empty; the challenge helpers write "IR" and "Ultrasonic" here.
        /// </summary>
        public string? ComponentType { get; set; }
        public bool IsFixed { get; set; }  // can't be removed
    }

    // ═══════════════════════════════════════════════════════════
    //  Ultrasonic multi-sensor support
    // ═══════════════════════════════════════════════════════════
    /// <summary>One sensor's Trig + Echo Arduino pins.</summary>
    public class UsPinPair
    {
        /// <summary>
        /// Pin names are kept as strings, so they can hold labels such as analog pins as well as
        /// numbers.
        /// </summary>
        public string Trig { get; set; } = "";
        public string Echo { get; set; } = "";
    }

    /// <summary>
    /// Pin map built from the robot's wiring. Carries L298 motor pins and sensor pins.
    /// </summary>
    public class CircuitPinMap
    {
        /// <summary>
        /// These are the L298 pins: enable and two inputs for each channel. Null means that pin is
        /// not wired.
        /// </summary>
        public string? Ena { get; set; }
        public string? In1 { get; set; }
        public string? In2 { get; set; }
        public string? Enb { get; set; }
        public string? In3 { get; set; }
        public string? In4 { get; set; }
        /// <summary>
        /// Each sensor keeps its Trig and Echo together in one pair, so the two lists stay
        /// index-aligned per sensor.
        /// </summary>
        public List<string> IrPins { get; set; } = new();
        public List<UsPinPair> UsPins { get; set; } = new();
        public bool Strict { get; set; }
        public bool MotorA { get; set; }
        public bool MotorB { get; set; }

        /// <summary>
        /// Clone copies every property; adding a property here requires adding it to Clone too, or
        /// copies will lose it.
        /// </summary>
        public bool DriverPowered { get; set; }
        /// <summary>Deep copy.</summary>
        public CircuitPinMap Clone() => new()
        {
            Strict = Strict, MotorA = MotorA, MotorB = MotorB, DriverPowered = DriverPowered,
            Ena = Ena, In1 = In1, In2 = In2, Enb = Enb, In3 = In3, In4 = In4,
            IrPins = IrPins.ToList(),
            UsPins = UsPins.Select(u => new UsPinPair { Trig = u.Trig, Echo = u.Echo }).ToList(),
        };
    }
}
