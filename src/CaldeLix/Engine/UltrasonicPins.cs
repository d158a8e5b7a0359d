namespace CylaRex.CaldeLix.Engine;

/// <summary>Trigger and echo pin names of one simulated ultrasonic sensor.</summary>
public sealed record UltrasonicPins(string Trig, string Echo);
