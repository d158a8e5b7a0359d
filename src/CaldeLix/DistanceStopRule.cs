namespace CylaRex.CaldeLix;

/// when to stop the wall follower. Read off the neuron's own weights,
/// so the sign the rover learned is the sign the circuit obeys
public sealed record DistanceStopRule(StopWhen When, int Cm)
{
    /// <summary>
    /// Closer stops strictly below Cm, FartherOrEqual stops at Cm and above, so a reading exactly
    /// on Cm goes opposite ways.
    /// </summary>
    public bool StopsAt(int cm) => When switch
    {
        StopWhen.Never => false,
        StopWhen.Always => true,
        StopWhen.Closer => cm < Cm,
        StopWhen.FartherOrEqual => cm >= Cm,
        _ => false,
    };
}
