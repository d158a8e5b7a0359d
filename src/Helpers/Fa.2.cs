using System.Text.RegularExpressions;

namespace CylaRex.Helpers;

/// <summary>
/// أيقونات الصفحة: الإيموجي اللي جوه الكود بيترجم لحرف في خط Font Awesome
/// المحلي (الخط "FA"). أي إيموجي مش في الخريطة بيتعرض نجمة بدل المربعات.
/// </summary>
public static partial class Fa
{
    /// <summary>
    /// Same glyph as the star entry in Map and Theme.Icon.Star.
    /// </summary>
    public const string Fallback = "\uF005"; // نجمة

    /// <summary>
    /// إيموجي ← الحرف بتاعه على خط FA المحلي. لو الإيموجي مش موجود بالظبط،
    /// أول مفتاح يبدأ بيه النص هو اللي بيتاخد.
    /// </summary>
    static readonly Dictionary<string, string> Map = new()
    {
        ["⭐"] = "\uF005",
        ["✨"] = "\uE2CA", // sparkles (من الإصدار 6 من خط Font Awesome)
        ["🎬"] = "\uF008", // فيلم سينما
        ["🧠"] = "\uF5DC", // دماغ
        ["🤖"] = "\uF544", // روبوت
        ["⚡"] = "\uF0E7", // صاعقة
        ["🌙"] = "\uF186", // قمر
        ["💡"] = "\uF0EB", // لمبة
        ["📤"] = "\uF1E0", // شير
        ["📖"] = "\uF518", // كتاب مفتوح
        ["🛠"] = "\uF7D9", // مفكّ
        ["🗺"] = "\uF279", // خريطة
        ["🔌"] = "\uF1E6", // فيشة
        ["💦"] = "\uF043", // قطرة
        ["🦸"] = "\uF3ED", // سوبرمان
        ["📡"] = "\uF7C0", // هوائي ردار
        ["✅"] = "\uF058", // دائرة صح
        ["🐱"] = "\uF6BE", // قطة
        ["🗑"] = "\uF1F8", // سلّة مهملات
        ["🔴"] = "\uF111", ["🔊"] = "\uF028", ["🔥"] = "\uF06D",
        ["🏫"] = "\uF549",
        ["🎉"] = "\uF79F", // بوق احتفال
        ["🎤"] = "\uF130", // ميكروفون
        ["🚨"] = "\uF071", // علامة تعجّب
        ["💨"] = "\uF72E", // ريح
        ["😄"] = "\uF5B8",
        ["🏞"] = "\uE52F", // صورة/منظر طبيعي (من v6)
        ["⚫"] = "\uF111", // نقطة

        ["👀"] = "\uF06E", ["🌞"] = "\uF185", ["🚀"] = "\uF135",
        ["🛑"] = "\uF28D", ["🦘"] = "\uF102", ["🦹"] = "\uF504",
        ["💾"] = "\uF0C7", ["🔄"] = "\uF2F1", ["⚙"] = "\uF013",
        ["🔋"] = "\uF240", ["🟡"] = "\uF111", ["💛"] = "\uF004",
        ["⬜"] = "\uF0C8",

        ["📂"] = "\uF07C", ["⬆"] = "\uF062", ["😵"] = "\uF567",
        ["😍"] = "\uF584", ["🛞"] = "\uF655", ["🪫"] = "\uF244",
        ["😨"] = "\uF5C2", ["✋"] = "\uF256", ["💪"] = "\uF6DE",
        ["🚗"] = "\uF1B9", ["⏳"] = "\uF252", ["↩"] = "\uF2EA",
        ["🧱"] = "\uF1B3", ["🦋"] = "\uF4BA", ["👇"] = "\uF0A7",
        ["📋"] = "\uF0C5", ["💓"] = "\uF21E", ["😴"] = "\uF236",
        ["😎"] = "\uF581", ["🏅"] = "\uF5A2", ["⏹"] = "\uF04D",
        ["👆"] = "\uF0A6", ["😅"] = "\uF583", ["😭"] = "\uF5B3",
        ["🚶"] = "\uF554", ["🏆"] = "\uF091", ["🎨"] = "\uF53F",
        ["🚒"] = "\uF134", ["🌱"] = "\uF4D8", ["🏃"] = "\uF70C",
        ["↔"] = "\uF337", ["↕"] = "\uF338", ["🧊"] = "\uF1B2",
        ["📍"] = "\uF3C5", ["➕"] = "\uF067",

        ["😋"] = "\uF589", ["🤧"] = "\uF5C8", ["🙃"] = "\uF5A5",
        ["⬇"] = "\uF063", ["📜"] = "\uF70E",

        ["👈"] = "\uF0A5", ["🎓"] = "\uF19D", ["👃"] = "\uF72E",
        ["🔘"] = "\uF192", ["🔔"] = "\uF0F3", ["🤚"] = "\uF256",
        ["🔆"] = "\uF185", ["📣"] = "\uF0A1",

        ["📺"] = "\uF26C", // تليفزيون
        ["📱"] = "\uF3CD", // تليفون محمول

        ["👣"] = "\uF54B", // خطوات
        ["💚"] = "\uF004", // قلب أخضر
        ["🏠"] = "\uF015", // بيت
        ["😂"] = "\uF59B", // ابتسامة والدموع
        ["👴"] = "\uE53C", // راجل عجوز (FA6)
        ["🐥"] = "\uF535", // كتكوت
        ["🧸"] = "\uF06B", // دبدوب
        ["📦"] = "\uF466", // صندوق
        ["👑"] = "\uF521", // تاج
        ["🔧"] = "\uF0AD", // مفتاح فك
        ["🏗"] = "\uF807", // بناء
        ["⚠"] = "\uF071",  // تحذير
        ["🦾"] = "\uF4FB", // ذراع آلي
        ["🎯"] = "\uF140", // هدف

        // أسهم + واجهة
        ["⬅"] = "\uF060", ["➜"] = "\uF060", ["→"] = "\uF060",
        ["←"] = "\uF054", ["✕"] = "\uF00D", ["🦇"] = "\uF72E",
        ["⬛"] = "\uF0C8", ["🟢"] = "\uF111", ["🔵"] = "\uF111",
    };

    /// <summary>
    /// Covers arrows, symbol and dingbat blocks, the variation selector, the zero-width joiner and
    /// surrogate pairs in the supplementary planes, so multi-code-unit emoji are removed whole.
    /// </summary>
    static readonly Regex EmojiRx = new(
        @"[\u2190-\u21ff\u2300-\u23ff\u2600-\u27bf\u2b00-\u2bff\ufe0f\u200d\u2705\u274c]|\uD83C[\uDC00-\uDFFF]|\uD83D[\uDC00-\uDFFF]|\uD83E[\uDC00-\uDFFF]");

    /// <summary>الحرف اللي يرسم الإيموجي على خط FA — أو نجمة لو مفيش بديل.</summary>
    public static string Of(string emoji)
    {
        if (string.IsNullOrEmpty(emoji)) return Fallback;
        // Dropping the variation selector and joiner lets "⚠️" and "⚠" hit the same key.
        var clean = emoji.Replace("\uFE0F", "").Replace("\u200D", "").Trim();
        if (Map.TryGetValue(clean, out var ic)) return ic;
        // Prefix fallback walks Map in enumeration order, so with several matching keys the first
        // one met wins; for "👴🏽" the skin-tone suffix is ignored and "👴" matches.
        foreach (var (pre, mapped) in Map)
            if (clean.StartsWith(pre, StringComparison.Ordinal)) return mapped;
        return Fallback;
    }

    /// <summary>سطر فيه أيقونة FA + نص عربي.</summary>
    public static HorizontalStackLayout Row(string emoji, string text, Color color,
        double size, bool bold = true, bool center = false) => new()
    {
        Spacing = size * 0.45,
        HorizontalOptions = center ? LayoutOptions.Center : LayoutOptions.Start,
        Children =
        {
            new Label { Text = Of(emoji), FontFamily = "FA", FontSize = size, TextColor = color, VerticalOptions = LayoutOptions.Center },
            new Label { Text = text, FontSize = size, TextColor = color, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, VerticalOptions = LayoutOptions.Center },
        }
    };

    /// <summary>أيقونة لوحدها — مثلاً زرار 🎤.</summary>
    public static Label Icon(string emoji, double size, Color color) => new()
    {
        Text = Of(emoji), FontFamily = "FA", FontSize = size, TextColor = color,
        HorizontalOptions = LayoutOptions.Center,
    };

    static readonly Regex SpacesRx = new(@"[ \t]{2,}");

    /// <summary>
    /// شيل الإيموجي من نص حقيقي (عنوان صفحة/عالم) عشان ميعرضش مربعات،
    /// وضمّ المسافات الزيادة في كل سطر.
    /// </summary>
    public static string Strip(string text)
    {
        // Null or empty input yields an empty string, never null.
        if (string.IsNullOrEmpty(text)) return "";
        // Removing emoji can leave double spaces, such as "a 🎉 b" becoming "a  b", which the
        // per-line collapse below repairs.
        var clean = EmojiRx.Replace(text, "");
        var sb = new System.Text.StringBuilder();
        foreach (var line in clean.Split('\n'))
        {
            // Newlines are rebuilt between lines, so blank lines survive while each line is
            // trimmed.
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(SpacesRx.Replace(line, " ").Trim());
        }
        return sb.ToString();
    }
}
