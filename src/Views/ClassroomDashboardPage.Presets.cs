/*
 * Supplies fixed Arabic reason texts for grade deductions, compensations and blocks. It also has
 * three static factories that build identically configured word-wrapping labels for the page.
 */
using CylaRex.Services;
using System.Text.Json;

namespace CylaRex.Views;

/// <summary>
/// لوحة تحكم الفصل — للمعلم: قائمة الطلاب + إحصاءات ملخّصة.
/// للطالب: ملخّص بسيط لدرجاته + إنجازاتي.
/// </summary>
public partial class ClassroomDashboardPage : ContentPage
{
    /// <summary>
    /// Fixed deduction reasons. The first entry is the same text as the first block reason, held
    /// separately, so editing one does not change the other.
    /// </summary>
    private static readonly string[] PresetDeductionReasons = new[]
    {
        "حل من حساب احتياطي ثم أعاد الحل بالحساب الأساسي",
        "غش / نسخ حل من زميل",
        "حل بمساعدة خارجية غير مسموحة",
        "تأخر عن الموعد النهائي",
        "سلوك غير لائق"
    };

    /// <summary>
    /// Fixed compensation reasons, separate from the deduction list. One entry refers back to
    /// reconsidering an earlier deduction.
    /// </summary>
    private static readonly string[] PresetCompensationReasons = new[]
    {
        "مشكلة تقنية أثناء الحل (انقطاع نت/تجميد)",
        "إعادة نظر في خصم سابق",
        "درجة تشجيعية إضافية",
        "تعويض عن موعد نهائي غير عادل"
    };

    /// <summary>
    /// Fixed block reasons. Some texts repeat entries from the deduction list, but each array holds
    /// its own copy.
    /// </summary>
    private static readonly string[] PresetBlockReasons = new[]
    {
        "حل من حساب احتياطي ثم أعاد الحل بالحساب الأساسي",
        "غش / نسخ حل",
        "حساب مكرّر",
        "سلوك غير لائق",
        "مخالفة قواعد الفصل"
    };

    // ========== Labels موحّدة ==========
    internal static Label CreateLabel(string text, string color, double size, bool bold = false, TextAlignment align = TextAlignment.End)
        => new() { Text = text, TextColor = Color.FromArgb(color), FontSize = size, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, HorizontalTextAlignment = align, LineBreakMode = LineBreakMode.WordWrap };
    /// <summary>
    /// Builds the same label as CreateLabel. The color string goes through Color.FromArgb, bold
    /// selects FontAttributes.Bold, and alignment defaults to End rather than Center.
    /// </summary>
    internal static Label CenterLabel(string text, string color, double size, bool bold = false, TextAlignment align = TextAlignment.End)
        => new() { Text = text, TextColor = Color.FromArgb(color), FontSize = size, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, HorizontalTextAlignment = align, LineBreakMode = LineBreakMode.WordWrap };
    /// <summary>
    /// Same settings again under a shorter name, so output matches the other two factories for
    /// identical arguments.
    /// </summary>
    internal static Label Lbl(string text, string color, double size, bool bold = false, TextAlignment align = TextAlignment.End)
        => new() { Text = text, TextColor = Color.FromArgb(color), FontSize = size, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, HorizontalTextAlignment = align, LineBreakMode = LineBreakMode.WordWrap };
}
