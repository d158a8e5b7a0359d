namespace CylaRex.Models;

/// <summary>A coloured box of bullet items inside a lesson section.</summary>
public class LessonSubSection
{
    public string Header { get; set; } = "";
    public string ColorHex { get; set; } = "";
    public List<string> Items { get; set; } = new();
}

/// <summary>A multiple-choice question; CorrectIndex is a zero-based position in Options.</summary>
public class QuizQuestion
{
    public string QuestionAr { get; set; } = "";
    public List<string> Options { get; set; } = new();
    public int CorrectIndex { get; set; }
    public string ExplanationAr { get; set; } = "";
}
