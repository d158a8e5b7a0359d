namespace CylaRex.Models.Buddy;

/// <summary>
/// One "if SOMETHING, DO SOMETHING" step of the hero's brain.
/// </summary>
public class BrainRule
{
    public BrainSense Sense { get; set; }
    public BrainAct Act { get; set; }
    /// <summary>
    /// This is the default for a new rule.
    /// </summary>
    public int Amount { get; set; } = 70;

    public BrainRule() { }
}
