/*
 * Holds the result of parsing code: the blocks produced, line-numbered errors and warnings, and
 * ElseAdded strings. Ok is true only when there are no errors.
 */
using CylaRex.Engine;

namespace CylaRex.Services;

public sealed record CodeDiagnostic(int Line, string Message);

public sealed class CodeParseResult
{
    public List<CodeBlock> Blocks { get; } = new();
    public List<CodeDiagnostic> Errors { get; } = new();
    public List<CodeDiagnostic> Warnings { get; } = new();
    public List<string> ElseAdded { get; } = new();

    public bool Ok => Errors.Count == 0;
}
