/*
 * Defines an issue record that is set once at creation; object initializers must supply the four
 * text fields, or the code won't compile.
 */
using CylaRex.Models;

namespace CylaRex.Services
{
    public class AnalysisIssue {
        public required string Icon { get; init; }
        public required string TitleAr { get; init; }
        public required string ExplanationAr { get; init; }
        public required string FixAr { get; init; }
        /// <summary>
        /// Severity and Category are optional and fall back to their enums' default values when not
        /// set.
        /// </summary>
        public IssueSeverity Severity { get; init; }
        public IssueCategory Category { get; init; }
        /// <summary>
        /// A null reference means no rule, skill or pin is linked.
        /// </summary>
        public string? RuleId     { get; init; }
        public string? SkillId    { get; init; }
        public string? PinRef     { get; init; }
    }
}
