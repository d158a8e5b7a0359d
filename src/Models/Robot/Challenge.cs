using System.Collections.Generic;

namespace CylaRex.Models.Robot;

/// <summary>
/// يمثل تحدياً أو تمريناً عملياً للطالب.
/// </summary>
public class Challenge
{
    /// <summary>معرف التحدي الفريد.</summary>
    public string Id { get; set; } = "";

    /// <summary>عنوان التحدي.</summary>
    public string Title { get; set; } = "";

    /// <summary>عنوان التحدي بالعربية.</summary>
    public string TitleAr { get; set; } = "";

    /// <summary>وصف التحدي.</summary>
    public string Description { get; set; } = "";

    /// <summary>وصف التحدي بالعربية.</summary>
    public string DescAr { get; set; } = "";

    /// <summary>مستوى الصعوبة.</summary>
    public int Difficulty { get; set; } = 1;

    /// <summary>تصنيف التحدي ضمن المجموعات الحركية والاستشعارية.</summary>
    public ChallengeCategory Category { get; set; }

    /// <summary>معرف الساحة المرتبطة بالتحدي.</summary>
    public string ArenaId { get; set; } = "";

    /// <summary>قائمة الشروط الواجب تحقيقها بنجاح.</summary>
    public List<GoalCondition> Goals { get; set; } = new();

    /// <summary>تلميح برمجي مخفي يمنحه الطالب عند طلب المساعدة.</summary>
    public string HintText { get; set; } = "";

    /// <summary>تلميح مخفي بالعربية.</summary>
    public string HintAr { get; set; } = "";

    /// <summary>المهلة الزمنية القصوى للتحدي بالثواني.</summary>
    public int TimeLimitSeconds { get; set; } = 60;

    /// <summary>مكافأة نقاط الخبرة (XP) عند الإتمام والنجاح.</summary>
    public int XpReward { get; set; } = 50;

    /// <summary>المكونات الإضافية المطلوبة لإتمام التحدي.</summary>
    public Dictionary<string, int> RequiredCircuitComponents { get; set; } = new();

    /// <summary>هل هو تحدي مخصص؟</summary>
    public bool IsCustom { get; set; }

    /// <summary>الساحة المخصصة إذا كانت مخصصة، null للتحديات الأساسية.</summary>
    public Arena? CustomArena { get; set; }

    /// <summary>الإعداد الذي يختاره المستخدم للروبوت داخل هذا التحدي المخصص (يأخذ "basic" كافتراضي).</summary>
    public string CustomConfigChoice { get; set; } = "basic";

    /// <summary>إعداد الروبوت المطلوب للتحدي.</summary>
    public RobotConfig? RequiredConfig { get; set; }
}
