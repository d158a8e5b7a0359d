/*
 * Bundles an intro card's code, title, lines and glyphs, optionally with a question and choices.
 */
using System.Collections.Generic;

namespace CylaRex.CaldeLix
{
    /// <summary>
    /// Question and Choices default to null when omitted.
    /// </summary>
    public sealed record IntroCard(
        string Code,
        string Title,
        IReadOnlyList<string> Lines,
        IReadOnlyList<string> Glyphs,
        string? Question = null,
        IReadOnlyList<IntroChoice>? Choices = null);
}
