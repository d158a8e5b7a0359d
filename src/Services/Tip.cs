namespace CylaRex.Services;

/// <summary>
/// A block's usage tip: its name, an Arabic title and prose, a technical note
/// (may include &lt;br&gt; for line breaks), and an English translation.
/// </summary>
public sealed record Tip(
    string Name,
    string TitleAr,
    string Ar,
    string Tech,
    string En);
