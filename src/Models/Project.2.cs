using System;
using System.Collections.Generic;
using CylaRex.Engine;
using CylaRex.Models.Robot;

namespace CylaRex.Models;

/// <summary>
/// يمثل المشروع المحفوظ والمليء ببيانات المخطط، الكود، وإعدادات الروبوت.
/// </summary>
public class Project
{
    /// <summary>
    /// المعرف الفريد للمشروع.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// اسم المشروع كما يظهر في قائمة المشاريع.
    /// </summary>
    public string Name { get; set; } = "مشروع جديد";

    /// <summary>
    /// تاريخ آخر تعديل للمشروع.
    /// </summary>
    public DateTime LastModified { get; set; } = DateTime.Now;

    /// <summary>
    /// إزاحة عرض المخطط (Pan X).
    /// </summary>
    public float PanX { get; set; } = 0;

    /// <summary>
    /// إزاحة عرض المخطط (Pan Y).
    /// </summary>
    public float PanY { get; set; } = 0;

    /// <summary>
    /// قائمة المكونات الإلكترونية المحفوظة في المشروع.
    /// </summary>
    public List<SavedComponent> Components { get; set; } = new List<SavedComponent>();

    /// <summary>
    /// قائمة الأسلاك الموصلة بين المكونات.
    /// </summary>
    public List<SavedWire> Wires { get; set; } = new List<SavedWire>();

    /// <summary>
    /// قائمة الرسم اليدوي (Annotations / Strokes).
    /// </summary>
    public List<SavedStroke> Annotations { get; set; } = new List<SavedStroke>();

    /// <summary>
    /// قائمة النصوص الإرشادية.
    /// </summary>
    public List<SavedText> TextAnnotations { get; set; } = new List<SavedText>();

    /// <summary>
    /// نص كود Arduino كنمط احتياطي أو نص مخصص.
    /// </summary>
    public string CodeText { get; set; }

    /// <summary>
    /// قائمة كتل البرمجة الرسومية (Visual Blocks).
    /// </summary>
    public List<CodeBlock> CodeBlocks { get; set; } = new List<CodeBlock>();

    /// <summary>
    /// قائمة معرفات else if/elif المضافة.
    /// </summary>
    public List<string> ElseAdded { get; set; } = new List<string>();

    // ══════════════════════════════════════════════════
    // Robot & Challenge Support
    // ══════════════════════════════════════════════════

    /// <summary>
    /// إعدادات الروبوت.
    /// </summary>
    public RobotConfig RobotConfig { get; set; }

    /// <summary>
    /// معرف التحدي المرتبط بهذا المشروع.
    /// </summary>
    public string ChallengeId { get; set; }

    /// <summary>
    /// عنوان التحدي لطباعته في شاشة التقرير.
    /// </summary>
    public string ChallengeTitle { get; set; }

    /// <summary>
    /// ملاحظات الطالب في شاشة التقرير.
    /// </summary>
    public string Notes { get; set; } = "";

    /// <summary>
    /// مسار صورة مصغرة ملتقطة للمشهد.
    /// </summary>
    public string ScreenshotPath { get; set; }

    /// <summary>
    /// مستوى تكبير المخطط (Zoom).
    /// </summary>
    public float Zoom { get; set; } = 1f;
}

/// <summary>
/// صيغة تخزين مدمجة وسريعة لمكون إلكتروني.
/// </summary>
public class SavedComponent
{
    /// <summary>
    /// Type is free text rather than an enum. The other fields are a flat union across all
    /// component kinds, so each kind reads only the fields that apply to it and ignores the rest.
    /// </summary>
    public string Type { get; set; } = "";        // اسم نوع المكون (مثلاً LED, Resistor, HcSr04, Lcd16x2, Led5050, InfraredAvoider, Gamepad...)
    public string Board { get; set; }             // نوع البورد لللوحات المتكاملة
    public float X { get; set; }
    public float Y { get; set; }
    public int LedColor { get; set; }
    public int ResistorValueIndex { get; set; }
    public int PotValue { get; set; }
    public int SmokeValue { get; set; }
    public int LightValue { get; set; }
    public int ObstacleValue { get; set; }
    public int ObstacleSurface { get; set; }
    public int DhtTemp { get; set; }
    public int DhtHumidity { get; set; }
    public int BatteryVoltage { get; set; }
    public float QtrOffset { get; set; }
    public bool QtrAnalog { get; set; }
    public float LcdFontSize { get; set; } = 18;   // حجم خط الشاشة
    public string LcdFontColor { get; set; } = "#44EE44"; // لون خط الشاشة
}

/// <summary>
/// صيغة تخزين قياسية للسلك والتوصيل مع قنوات توجيه (Routing Style) ونقاط المفاصل.
/// </summary>
public class SavedWire
{
    /// <summary>
    /// The wire's two ends are stored as SrcIdx/TgtIdx plus pin names. The pin names are kept as
    /// strings, so renaming a pin breaks matching on load.
    /// </summary>
    public int SrcIdx { get; set; }
    public int TgtIdx { get; set; }
    public string SrcPin { get; set; } = "";
    public string TgtPin { get; set; } = "";
    public string Color { get; set; } = "#4FC3F7";
    public int Routing { get; set; } = 0;

    /// <summary>
    /// BendX and BendY are nullable. Null means no bend point was saved, which is distinct from a
    /// bend at 0.
    /// </summary>
    public float? BendX { get; set; }
    public float? BendY { get; set; }

    /// <summary>
    /// This list has no initializer and may be null when the wire has no waypoints.
    /// </summary>
    public List<float[]> WaypointsXY { get; set; }
}

/// <summary>
/// صيغة تخزين مسار رسم يدوي (Stroke) كقائمة من إحداثيات النقاط.
/// </summary>
public class SavedStroke
{
    /// <summary>
    /// Points starts empty, so a stroke that has no points still yields a list rather than null.
    /// </summary>
    public List<float[]> Points { get; set; } = new List<float[]>();
    public string Color { get; set; } = "#FFFF00";
    public float Thickness { get; set; } = 4;
}

/// <summary>
/// صيغة تخزين نص تعليمي أو إرشادي في المخطط.
/// </summary>
public class SavedText
{
    public string Text { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public string Color { get; set; } = "#FFFF00";
    public float FontSize { get; set; } = 14;
}
