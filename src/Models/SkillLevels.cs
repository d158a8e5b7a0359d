using System;

namespace CylaRex.Models;

/// <summary>توسيعات مستوى المهارة: الترميز والاسم واسم مفتاح اللون.</summary>
public static class SkillLevels
{
    /// <summary>كل المستويات بترتيبها (للحلقات والتعداد).</summary>
    public static readonly SkillLevel[] All =
    {
        SkillLevel.Beginner,
        SkillLevel.Intermediate,
        SkillLevel.Advanced
    };

    /// <summary>المعرّف النصي المستقر.</summary>
    public static string Id(this SkillLevel level) => level switch
    {
        SkillLevel.Beginner      => "beginner",
        SkillLevel.Intermediate  => "intermediate",
        _                        => "advanced",
    };

    /// <summary>الاسم العربي المعروض.</summary>
    public static string NameAr(this SkillLevel level) => level switch
    {
        SkillLevel.Beginner      => "مبتدئ",
        SkillLevel.Intermediate  => "متوسط",
        _                        => "متقدم",
    };

    /// <summary>مفتاح ThemeTokens. المبتدئ → Led، المتوسط → Teal، المتقدم → Copper.</summary>
    public static string TokenKey(this SkillLevel level) => level switch
    {
        SkillLevel.Beginner      => "Led",
        SkillLevel.Intermediate  => "Teal",
        _                        => "Copper",
    };

    /// <summary>مفتاح الخلفية الرقيقة المقابلة. مثلاً: ‎"LedSoft"‎.</summary>
    public static string SoftTokenKey(this SkillLevel level)
        => level.TokenKey() + "Soft";

    /// <summary>تحويل معرّف نصّي إلى مستوى المهارة، أو null إذا لم يُعرف.</summary>
    public static SkillLevel? Parse(string id)
        => id?.Trim().ToLowerInvariant() switch
        {
            "beginner"      => SkillLevel.Beginner,
            "intermediate"  => SkillLevel.Intermediate,
            "advanced"      => SkillLevel.Advanced,
            _               => null,
        };
}
