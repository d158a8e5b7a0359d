using System.Collections.Generic;
using Microsoft.Maui.Graphics;

namespace CylaRex.Models.Robot;

/// <summary>
/// يمثل ساحة المنافسة الوهمية للروبوت (أرضية، خطوط، أو موانع دائرية/مستطيلة).
/// </summary>
public class Arena
{
    /// <summary>معرف الساحة الفريد (مثلاً: "line-follower").</summary>
    public string Id { get; set; } = "";

    /// <summary>اسم الساحة بالعربية لطباعته في الواجهة.</summary>
    public string Name { get; set; } = "";

    /// <summary>عرض الساحة بالسنتيمتر.</summary>
    public float Width { get; set; } = 200f;

    /// <summary>ارتفاع الساحة بالسنتيمتر.</summary>
    public float Height { get; set; } = 200f;

    /// <summary>نقطة انطلاق الروبوت الأفقية للتحدي.</summary>
    public float StartX { get; set; }

    /// <summary>نقطة انطلاق الروبوت العمودية للتحدي.</summary>
    public float StartY { get; set; }

    /// <summary>زاوية انطلاق الروبوت الابتدائية (بالراديان).</summary>
    public float StartHeadingRad { get; set; }

    /// <summary>الخطوط الملونة الموجودة على أرضية الساحة.</summary>
    public List<LineSegment> Lines { get; set; } = new();

    /// <summary>الموانع الصلبة المنتشرة داخل الساحة.</summary>
    public List<ArenaObstacle> Obstacles { get; set; } = new();

    /// <summary>منطقة الهدف الاختيارية.</summary>
    public RectF? GoalZone { get; set; }
}
