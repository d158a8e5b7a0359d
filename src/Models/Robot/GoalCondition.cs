using System;

namespace CylaRex.Models.Robot;

/// <summary>
/// يمثل شرطاً واحداً أو هدفاً من أهداف إكمال التحدي الحركي أو الاستشعاري.
/// </summary>
public class GoalCondition
{
    /// <summary>نوع الشرط المطلوب تحقيقه.</summary>
    public GoalType Type { get; set; }

    /// <summary>القيمة المستهدفة للهدف.</summary>
    public float Value { get; set; }

    /// <summary>هامش الخطأ أو التسامح في الوصول.</summary>
    public float Tolerance { get; set; }
}
