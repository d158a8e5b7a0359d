namespace CylaRex.Models.Components;

/// <summary>
/// DHT-11 style temperature/humidity module with a single-wire digital output.
///
/// Temperature is a knob (0..50 °C, the DHT11's native range); humidity is a
/// knob (0..100 %). Exposes Temperature/Humidity directly so the readout
/// panel can live-bind.
/// </summary>
public class DhtSensor : Component
{
    public Pin VCC { get; }
    public Pin Data { get; }
    public Pin GND { get; }

    private int _temperature = 25;
    public int Temperature
    {
        get => _temperature;
        // Out-of-range values are clamped, not rejected: 60 becomes 50 and -5 becomes 0.
        set     => _temperature = Math.Clamp(value, 0, 50);
    }

    private int _humidity = 60;
    public int Humidity
    {
        get => _humidity;
        set     => _humidity = Math.Clamp(value, 0, 100);
    }

    public float TemperatureC => Temperature;
    public float HumidityPct => Humidity;

    public string ReadingLabel => $"🌡 {Temperature}°C  💧 {Humidity}%";

    public DhtSensor(float x = 0, float y = 0)
    {
        Name = "DHT11";
        X = x; Y = y;
        VCC = new Pin("VCC", PinType.Power);
        Data = new Pin("Data", PinType.Digital);
        GND = new Pin("GND", PinType.Ground);
        Pins.AddRange(new[] { VCC, Data, GND });
    }

    /// <summary>
    /// Data is only ever set High; losing VCC leaves it at its last level rather than pulling it
    /// Low.
    /// </summary>
    public override void Update()
    {
        // Data pulled high by the onboard pull-up when the module is powered.
        if (VCC.State == PinState.High) Data.State = PinState.High;
    }

    public override List<SimulationError> Validate() => new();
}
