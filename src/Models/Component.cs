/*
 * Abstract base for placed parts: each gets a fresh GUID id, a position and a pin list, while
 * subclasses supply Update and Validate.
 */
namespace CylaRex.Models;

public abstract class Component
{
    public string Id     { get; set; } = Guid.NewGuid().ToString();
    public string Name   { get; set; } = string.Empty;
    public double X      { get; set; }
    public double Y      { get; set; }
    public List<Pin> Pins { get; set; } = new();
    public abstract void Update();
    /// <summary>
    /// Returns the first pin whose name matches exactly, or null when none does.
    /// </summary>
    protected Pin? GetPin(string name) => Pins.FirstOrDefault(p => p.Name == name);
    public abstract List<SimulationError> Validate();
}
