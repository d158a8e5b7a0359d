/*
 * Data holder for one validation outcome: a score, a pass flag, labelled check results,
 * severity-tagged polarity warnings and two feedback strings.
 */
namespace CylaRex.Services;

public class CircuitValidationResult
{
    public int Score { get; set; }
    public bool Passed { get; set; }
    /// <summary>
    /// Each list starts empty rather than null, so callers can add entries without creating it
    /// first.
    /// </summary>
    public List<(string Label, bool OK)> ComponentChecks { get; set; } = new();
    public List<(string Label, bool OK)> ConnectionChecks { get; set; } = new();
    public List<(string Description, Models.ErrorSeverity Severity)> PolarityWarnings { get; set; } = new();
    public string FeedbackEn { get; set; } = "";
    public string FeedbackAr { get; set; } = "";
}
