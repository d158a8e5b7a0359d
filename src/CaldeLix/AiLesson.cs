namespace CylaRex.CaldeLix;

using System.Collections.Generic;

/// <summary>一个课程。</summary>
public sealed record AiLesson(
    string Id,
    string Title,
    string Code,
    IReadOnlyList<string> Paragraphs,
    string? Formula = null);
