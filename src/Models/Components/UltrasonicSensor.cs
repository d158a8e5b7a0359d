/*
 * Models an ultrasonic distance sensor with a preset range that cycles Near, Mid and Far, setting
 * DistanceCm to 10, 50 or 200 cm. Update raises Echo while the distance is 30 cm or less.
 * DistanceCm can also be set on its own without changing Range, and RangeLabel shows both as they
 * stand. Validate never reports anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaRex.Models;

namespace CylaRex.Models.Components;

public class UltrasonicSensor : Component
{
    public Pin VCC  { get; }
    public Pin Trig { get; }  // Trigger pin (digital input from Arduino)
    public Pin Echo { get; }  // Echo pin (digital output to Arduino)
    public Pin GND  { get; }

    public UltrasonicRange Range { get; private set; } = UltrasonicRange.Far;

    public string RangeLabel => Range switch
    {
        UltrasonicRange.Near => $"📏 {DistanceCm} cm  (NEAR)",
        UltrasonicRange.Mid  => $"📏 {DistanceCm} cm  (MID)",
        _                    => $"📏 {DistanceCm} cm  (FAR)"
    };

    public int DistanceCm { get; set; } = 200;

    public UltrasonicSensor(float x = 0, float y = 0)
    {
        Name = "HC-SR04";
        X = x; Y = y;
        VCC  = new Pin("VCC",  PinType.Power);
        Trig = new Pin("Trig", PinType.Digital);
        Echo = new Pin("Echo", PinType.Digital);
        GND  = new Pin("GND",  PinType.Ground);
        Pins.AddRange(new[] { VCC, Trig, Echo, GND });
    }

    public void CycleRange()
    {
        // From Far, or from any other value, the next cycle goes back to Near.
        Range = Range switch
        {
            UltrasonicRange.Near => UltrasonicRange.Mid,
            UltrasonicRange.Mid  => UltrasonicRange.Far,
            _                    => UltrasonicRange.Near
        };
        DistanceCm = Range switch
        {
            UltrasonicRange.Near => 10,
            UltrasonicRange.Mid  => 50,
            _                    => 200
        };
    }

    /// <summary>
    /// Of the presets, only Near at 10 cm falls within 30 cm, so Echo is High for Near and Low for
    /// Mid and Far.
    /// </summary>
    public override void Update()
    {
        // Echo is HIGH while an object is within 30 cm
        Echo.State = DistanceCm <= 30 ? PinState.High : PinState.Low;
    }

    public override List<SimulationError> Validate() => new();
}
