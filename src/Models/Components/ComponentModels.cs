namespace CylaRex.Models.Components
{
    /// <summary>
    /// Battery source voltage options.
    /// </summary>
    public enum BatteryVoltage
    {
        /// <summary>
        /// Each member's numeric value equals its voltage in volts, so a cast to int gives 9, 120
        /// or 220.
        /// </summary>
        V9   = 9,
        V120 = 120,
        V220 = 220,
    }

    /// <summary>
    /// Line sensor: surface colour beneath detector.
    /// </summary>
    public enum ObstacleSurface
    {
        /// <summary>
        /// No numeric values are set, so White is 0 and Black is 1.
        /// </summary>
        White,
        Black,
    }

    /// <summary>
    /// Ultrasonic sensor distance range.
    /// </summary>
    public enum UltrasonicRange
    {
        Near,
        Mid,
        Far,
    }

    /// <summary>
    /// Illumination level from light sensor.
    /// </summary>
    public enum LightLevel
    {
        /// <summary>
        /// Members rise in brightness order from 0 to 2.
        /// </summary>
        Dark,
        Dim,
        Bright,
    }

    /// <summary>
    /// DC motor logical state.
    /// </summary>
    public enum DcMotorState
    {
        /// <summary>
        /// Stopped is 0, so a default-initialised motor state reads as stopped.
        /// </summary>
        Stopped,
        Forward,
        Backward,
    }

    /// <summary>
    /// LED colours.
    /// </summary>
    public enum LedColor { Red, Green, Blue, Yellow, White, Orange }
}
