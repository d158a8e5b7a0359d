namespace CylaRex.Models.Robot;

/// <summary>
/// مانع في الساحة قد يكون دائرياً أو مستطيلاً. يصطدم به الروبوت ميكانيكياً برمجياً.
/// </summary>
public class ArenaObstacle
{
    /// <summary>الإحداثي الأفقي لزاوية المانع العلوية اليسرى بالسنتيمتر.</summary>
    public float X { get; set; }

    /// <summary>الإحداثي العمودي لزاوية المانع العلوية اليسرى بالسنتيمتر.</summary>
    public float Y { get; set; }

    /// <summary>عرض المانع الأفقي بالسنتيمتر (أو القطر إذا كان دائرياً).</summary>
    public float Width { get; set; }

    /// <summary>ارتفاع المانع العمودي بالسنتيمتر (أو القطر إذا كان دائرياً).</summary>
    public float Height { get; set; }

    /// <summary>هل المانع دائري؟ إذا كانت true، يتم احتساب الاصطدام مركزياً بنصف القطر.</summary>
    public bool IsCircle { get; set; }
}
