namespace CylaRex.Services;

/// <summary>
/// A discovered Bluetooth device. IsBle = true → Bluetooth LE; false → Bluetooth Classic (SPP).
/// </summary>
public record BtDevice(string Name, string Address, bool IsBle)
{
    /// <summary>
    /// The two spaces set the suffix apart from names that contain parentheses.
    /// </summary>
    public string Label => IsBle ? $"{Name}  (BLE)" : $"{Name}  (SPP)";
}
