namespace CylaRex.Models;

/// <summary>
/// A wiring or run problem reported by a component's Validate or by the engine.
/// </summary>
public class SimulationError
{
    public string ComponentId { get; set; } = string.Empty;
    public string ComponentName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public ErrorSeverity Severity { get; set; } = ErrorSeverity.Error;
}
