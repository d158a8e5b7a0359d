/*
 * A plain settable container for two totals, two flags and a list of TeamFinding results.
 */
namespace CylaRex.Services;

public sealed class TeamWiringReport
{
    public int IrTotal { get; set; }

    public int UsTotal { get; set; }

    public bool HasArduino { get; set; }

    public bool Nano { get; set; }

    public List<TeamFinding> Findings { get; set; } = new();
}
