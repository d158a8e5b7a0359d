using System.Text.Json;

namespace CylaRex.CaldeLix;

/// <summary>One node of an algorithm flowchart.</summary>
public sealed record FlowStep(string Id, FlowKind Kind, string Text, string? Formula = null, string? Yes = null, string? No = null);
