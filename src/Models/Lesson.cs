/*
 * Plain data holders for lesson content: a lesson carries its order, reward, duration, quiz and
 * sections, and each section holds text, bullet points and nested subsections.
 */
namespace CylaRex.Models;

public class LessonSection
{
    public string TitleAr { get; set; } = "";
    public string Icon { get; set; } = "";
    public string AccentHex { get; set; } = "#F59E0B";
    public string ContentAr { get; set; } = "";
    public List<string> Points { get; set; } = new();
    public List<LessonSubSection> SubSections { get; set; } = new();
}

public class Lesson
{
    public string Id { get; set; } = "";
    public string TitleAr { get; set; } = "";
    public string IntroText { get; set; } = "";
    public string DescAr { get; set; } = "";
    public string Icon { get; set; } = "";
    /// <summary>
    /// Unless set, a new lesson is worth 40 XP and lasts 30 minutes.
    /// </summary>
    public int XpReward { get; set; } = 40;
    public int DurationMinutes { get; set; } = 30;
    /// <summary>
    /// OrderIndex has no initializer, so it stays zero unless it is assigned.
    /// </summary>
    public int OrderIndex { get; set; }
    public bool HasPractical { get; set; } = false;
    public List<LessonSection> Sections { get; set; } = new();
    public string PracticalTitleAr { get; set; } = "";
    public string PracticalDescAr { get; set; } = "";
    public List<QuizQuestion> Quiz { get; set; } = new();
}
