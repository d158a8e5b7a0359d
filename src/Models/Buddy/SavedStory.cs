using System.Text.Json.Serialization;

namespace CylaRex.Models.Buddy;

/// <summary>A finished story saved on the child's phone — the chosen
/// character, the problem, and the hero's name.</summary>
public class SavedStory
{
    /// <summary>
    /// A new Guid on each construction; a deserialized story overwrites it with the stored Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public StoryChar CharKind { get; set; }                 // the video character
    public StoryProblem ProblemKind { get; set; }           // the problem that struck
    public string HeroName { get; set; } = "بطلي";          // the child as the hero
    /// <summary>The finished Arabic script.</summary>
    public string Text { get; set; } = "";
    /// <summary>
    /// Local time, not UTC, so the stored value carries the device's zone.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>Path of the recorded voice audio.</summary>
    public string VoicePath { get; set; } = "";
    /// <summary>
    /// JsonIgnore keeps this computed value out of the saved JSON; it is rebuilt from CharKind when
    /// read.
    /// </summary>
    [JsonIgnore] public string CharEmoji => StoryMaker.CharCard(CharKind).Emoji;       // card in the library
    /// <summary>
    /// A microphone marker is added only when a voice recording path is set.
    /// </summary>
    [JsonIgnore] public string Title => "🎬 حدوتة " + HeroName + " و" + StoryMaker.CharCard(CharKind).Name + (string.IsNullOrEmpty(VoicePath) ? "" : "  🎤");
}
