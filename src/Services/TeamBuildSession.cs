namespace CylaRex.Services;

/// <summary>دور واحد مفتوح من «فريقي»: الفريق، الدور، ومين صاحبه وهل ده أنا.</summary>
public sealed class TeamBuildSession
{
    public string Team { get; init; } = "";
    public string Role { get; init; } = "";
    public bool CanEdit { get; init; }
    public string OwnerName { get; init; } = "";
}
