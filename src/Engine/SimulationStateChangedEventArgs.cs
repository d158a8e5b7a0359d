/*
 * Event data reporting whether the simulation is running, along with its components.
 */
using CylaRex.Models;

namespace CylaRex.Engine;

public class SimulationStateChangedEventArgs : EventArgs
{
    public bool IsRunning { get; set; }
    public List<Component> Components { get; set; } = new();
}
