namespace CylaRex.CaldeLix.Engine;

/// <summary>
/// The trigger and echo pins of an ultrasonic range sensor. The two legs are separate
/// pins and are always set together.
/// </summary>
public sealed record UltrasonicPins(string Trig, string Echo);
