namespace CylaRex.Models.Robot;

/// <summary>
/// يمثل خطاً مستقيماً يربط نقطتين داخل الساحة. مثالي للمسار الأسود على الأرضية.
/// </summary>
public class LineSegment
{
    /// <summary>الإحداثي الأفقي للنقطة الأولى بالسنتيمتر.</summary>
    public float X1 { get; set; }

    /// <summary>الإحداثي العمودي للنقطة الأولى بالسنتيمتر.</summary>
    public float Y1 { get; set; }

    /// <summary>الإحداثي الأفقي للنقطة الثانية بالسنتيمتر.</summary>
    public float X2 { get; set; }

    /// <summary>الإحداثي العمودي للنقطة الثانية بالسنتيمتر.</summary>
    public float Y2 { get; set; }

    /// <summary>سمك الخط بالسنتيمتر (افتراضياً 2 سم).</summary>
    public float Thickness { get; set; } = 2f;

    /// <summary>لون مخصص اختيارياً للخط (مثلاً "#4FC3F7").</summary>
    public string? ColorHex { get; set; }
}
