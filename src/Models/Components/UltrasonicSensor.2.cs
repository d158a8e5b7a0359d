using CylaRex.Engine;
using CylaRex.ML;

namespace CylaRex.Models.Components;

/// <summary>
/// HC-SR04 ultrasonic distance sensor (4-pin module: VCC, Trig, Echo, GND).
/// The student SETS the measured (simulated) distance by cycling through distance
/// bands. Echo is HIGH when something is within ~30cm so a sketch can read it as "near".
/// </summary>
public enum UltrasonicRange { Near, Mid, Far }

public class UltrasonicSensor : Component
{
    public Pin VCC { get; }
    public Pin Trig { get; }
    public Pin Echo { get; }
    public Pin GND { get; }

    /// <summary>Distance band = the setting (0–50 / 50–150 / 150–250 cm).</summary>
    public UltrasonicRange Range { get; private set; } = UltrasonicRange.Far;
    /// <summary>Representative distance for the selected band.</summary>
    public int DistanceCm { get; set; } = 200;

    /// <summary>Tap the sensor on the board to cycle the measured distance
    /// through the bands — the "set the sensor" control (no Input field).</summary>
    public void CycleRange()
    {
        Range = Range switch
        {
            UltrasonicRange.Near => UltrasonicRange.Mid,
            UltrasonicRange.Mid  => UltrasonicRange.Far,
            _                    => UltrasonicRange.Near,
        };
        // Each band resets DistanceCm to its representative value, which overwrites any distance
        // set directly.
        DistanceCm = Range switch
        {
            UltrasonicRange.Near => 10,
            UltrasonicRange.Mid  => 50,
            _                    => 200,
        };
    }

    public string RangeLabel => Range switch
    {
        UltrasonicRange.Near => $"📏 {DistanceCm} cm  (NEAR)",
        UltrasonicRange.Mid  => $"📏 {DistanceCm} cm  (MID)",
        _                    => $"📏 {DistanceCm} cm  (FAR)",
    };

    public UltrasonicSensor(float x = 0, float y = 0)
    {
        Name = "HC-SR04";
        X = x;
        Y = y;
        VCC = new Pin("VCC", PinType.Power);
        Trig = new Pin("Trig", PinType.Digital);
        Echo = new Pin("Echo", PinType.Digital);
        GND = new Pin("GND", PinType.Ground);
        Pins.AddRange([VCC, Trig, Echo, GND]);
    }

    public override void Update()
    {
        // Echo goes HIGH when an object is within ~30cm.
        Echo.State = DistanceCm <= 30 ? PinState.High : PinState.Low;
    }

    /// <summary>
    /// This sensor never reports wiring problems.
    /// </summary>
    public override List<SimulationError> Validate() => new();
}
