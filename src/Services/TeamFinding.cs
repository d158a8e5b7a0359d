/*
 * A text line tagged with a level; the factories give Ok level 0, Note level 1 and Err level
 * Error, which is 2.
 */
namespace CylaRex.Services;

public sealed class TeamFinding
{
    /// <summary>Level of a finding made by Err.</summary>
    public const int Error = 2;

    public int Level { get; set; }

    public string Text { get; set; } = "";

    public static TeamFinding Ok(string t)   => new() { Level = 0, Text = t };

    public static TeamFinding Note(string t) => new() { Level = 1, Text = t };

    public static TeamFinding Err(string t)  => new() { Level = Error, Text = t };
}
