namespace CylaRex.CaldeLix.Engine;

/// <summary>
/// The hardware of the PID line follower: which board, which QTR sensor bar
/// and which motor driver.
/// </summary>
public sealed record PidHardware(bool Nano, bool AnalogBar, bool Bts)
{
    /// <summary>
    /// Display names; each follows from one flag alone.
    /// </summary>
    public string BarName => AnalogBar ? "QTR-8A" : "QTR-8RC";
    public string BoardName => Nano ? "ARDUINO NANO" : "ARDUINO UNO";
    public string DriverName => Bts ? "BTS7960" : "L298N";

    /// <summary>The default hardware: an Uno, a QTR-8RC bar and an L298N driver,
    /// wired as the stock PID layout.</summary>
    public static readonly PidHardware Lab = new(false, false, false);
}
