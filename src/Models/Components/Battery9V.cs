namespace CylaRex.Models.Components;

/// <summary>
/// Power source with a fixed positive and negative terminal; the Voltage setting only changes
/// labels, not pin levels.
/// </summary>
public class Battery9V : Component
{
    public Pin Positive { get; private set; }
    public Pin Negative { get; private set; }

    // ── Voltage tiers ─────────────────────────────────────────────────────────
    // The battery holds one of three discrete voltages.  9 V is the default;
    // 120 V and 220 V are surfaced in the UI via VoltageLabel/VoltageSubLabel.
    public BatteryVoltage Voltage { get; set; } = BatteryVoltage.V9;

    /// <summary>Short text painted above/overlapping the battery drawing.</summary>
    public string VoltageLabel => Voltage switch
    {
        BatteryVoltage.V120 => "120V",
        BatteryVoltage.V220 => "220V",
        _                    => "9V",      // default
    };

    /// <summary>Long-form label painted under the battery.</summary>
    public string VoltageSubLabel => Voltage switch
    {
        BatteryVoltage.V120 => "120 V DC",
        BatteryVoltage.V220 => "220 V DC",
        _                    => "6LR61  9 Volt",
    };

    /// <summary>Cycles through V9 → V120 → V220 → V9.</summary>
    public BatteryVoltage NextVoltage => Voltage switch
    {
        BatteryVoltage.V9   => BatteryVoltage.V120,
        BatteryVoltage.V120 => BatteryVoltage.V220,
        _                    => BatteryVoltage.V9,
    };

    public Battery9V()
    {
        Name = "9V Battery";
        Positive = new Pin("VCC9", PinType.Power);
        Negative = new Pin("GND", PinType.Ground);
        Pins.Add(Positive);
        Pins.Add(Negative);
    }

    /// <summary>
    /// Fills in only floating terminals, so a level already driven onto either pin by the circuit
    /// is left as it is.
    /// </summary>
    public override void Update()
    {
        if (Positive.State == PinState.Floating) Positive.State = PinState.High;
        if (Negative.State == PinState.Floating) Negative.State = PinState.Low;
    }

    public override List<SimulationError> Validate()
    {
        var errors = new List<SimulationError>();
        // Warns only when both terminals are unwired; a battery with just one side connected
        // passes.
        if (!Positive.Connections.Any() && !Negative.Connections.Any())
        {
            errors.Add(new SimulationError
            {
                ComponentId = Id,
                ComponentName = Name,
                Message = "Battery is not connected to the circuit",
                Severity = ErrorSeverity.Warning
            });
        }
        return errors;
    }
}
