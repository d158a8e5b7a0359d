using System.Globalization;
using System.Text.Json.Serialization;
using CylaRex.Services;

namespace CylaRex.Models;

/// <summary>
/// A circuit challenge a teacher publishes to a class or a tournament, stored as JSON under
/// classrooms/{code}/circuit_challenges/{Id} (and inside a tournament). The grader compares the
/// student's traced behaviour with the Expected* traces the teacher's solution produced.
/// </summary>
public class CircuitChallenge
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Hint { get; set; } = "";
    /// <summary>1–3 stars.</summary>
    public int Difficulty { get; set; } = 1;
    public int MaxGrade { get; set; } = 100;
    /// <summary>UTC ISO-8601; orders the class list.</summary>
    public string CreatedAt { get; set; } = DateTime.UtcNow.ToString("O");
    /// <summary>UTC ISO-8601 opening time; "" = open now.</summary>
    public string StartUtc { get; set; } = "";
    /// <summary>What the challenge teaches, one point a line (review pages).</summary>
    public string LessonPoints { get; set; } = "";
    public List<GuidedStep> GuidedSteps { get; set; } = new();
    /// <summary>First attempts the assistant helps with: 0 = never, -1 = always.</summary>
    public int AssistantHelpLimit { get; set; } = -1;
    public bool LockBlocks { get; set; }

    // Component type name / block type → minimum count.
    public Dictionary<string, int> RequiredComponents { get; set; } = new();
    public Dictionary<string, int> RequiredBlocks { get; set; } = new();

    // Reference traces of the teacher's solution.
    public List<string> ExpectedBehavior { get; set; } = new();
    public List<string> ExpectedBehaviorActive { get; set; } = new();
    public List<string> ExpectedInputChannels { get; set; } = new();
    public List<int> ExpectedTimings { get; set; } = new();
    public Dictionary<string, List<string>> ExpectedBehaviorByGamepad { get; set; } = new();
    public Dictionary<string, List<string>> ExpectedBehaviorByInputs { get; set; } = new();
    /// <summary>Which trace options the references were recorded with (0 = legacy).</summary>
    public int TraceVersion { get; set; }

    // Tournament link, set by TournamentService when it loads the tournament.
    public string? TournamentId { get; set; }
    public string? TournamentEndUtc { get; set; }
    public string? TournamentSolutionKey { get; set; }
    public int TournamentMinBuild { get; set; }

    /// <summary>A teacher's rehearsal copy: nothing is recorded.</summary>
    [JsonIgnore] public bool IsTestRun { get; set; }

    [JsonIgnore] public DateTime? Start => ParseUtc(StartUtc);
    /// <summary>Scheduled and not yet open, by the server clock.</summary>
    [JsonIgnore] public bool IsLocked => Start is { } s && ServerClock.UtcNow < s;
    [JsonIgnore] public bool TournamentEnded => ParseUtc(TournamentEndUtc) is { } e && ServerClock.UtcNow > e;
    [JsonIgnore] public bool HasLessonPoints => !string.IsNullOrWhiteSpace(LessonPoints);
    [JsonIgnore] public bool HasGuidedSteps => GuidedSteps is { Count: > 0 };

    /// <summary>Whether the assistant still helps on this attempt (1-based).</summary>
    public bool AssistantHelpsOn(int attemptNo) =>
        AssistantHelpLimit < 0 || attemptNo <= AssistantHelpLimit;

    private static DateTime? ParseUtc(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
}

/// <summary>One step of a guided review: add a component, wire it as the solution does, or write the code.</summary>
public class GuidedStep
{
    /// <summary>"component", "wiring" or "code".</summary>
    public string Kind { get; set; } = "component";
    public string Instruction { get; set; } = "";
    /// <summary>Canvas component type name the step is about; null for the code step.</summary>
    public string? Target { get; set; }
    public int Count { get; set; } = 1;
    /// <summary>Own pin name → pin it should reach in the solution.</summary>
    public Dictionary<string, string> ExpectedWiring { get; set; } = new();
}
