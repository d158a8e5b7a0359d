/*
 * Turns emoji into glyph strings for a font registered as "FA", so icons scale and recolour like
 * ordinary text. Of normalises the emoji and looks it up in Map, first by exact match and then by
 * prefix. Row and Icon wrap its result in labels that use that font. Strip separately removes
 * emoji-range characters from text and tidies spacing line by line.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CylaRex.Helpers;

/// <summary>
/// يحوّل رموز الإيموجي إلى رموز FA في خط "FA"،
/// فالرمز نصٌّ خالصٌ بأيّ حجم خطّ، ويتبع ألوان الثيم.
/// خط FA يجب أن يكون مُسجَّلاً بمفتاح "FA".
/// </summary>
public static partial class Fa
{
    /// <summary>
    /// Returned for null, empty and unmatched input, so Of never returns null.
    /// </summary>
    public const string Fallback = "\uF005"; // ‏⭐ خمسة رؤوس (fa-star)

    /// <summary>
    /// بحث مطابق أوّلاً ثم بالبادئة، وإلا الرمز الاحتياطي؛ رمز قريب أفضل من مربّع فارغ.
    /// </summary>
    public static string Of(string emoji)
    {
        if (string.IsNullOrEmpty(emoji)) return Fallback;
        // The variation selector and zero-width joiner are removed before lookup, so "⚠️" and "⚠"
        // hit the same entry, and Trim drops surrounding spaces.
        var key = emoji.Replace("\uFE0F", "").Replace("\u200D", "").Trim();
        if (Map.TryGetValue(key, out var glyph)) return glyph;
        // The prefix pass covers sequences longer than a key: "✋" with a skin-tone modifier starts
        // with the "✋" key and gets its glyph, and a runner-plus-gender sequence, once its joiner
        // is stripped, still begins with "🏃". The first matching entry in enumeration order wins.
        foreach (var (pair, g) in Map)
            if (key.StartsWith(pair, StringComparison.Ordinal)) return g;
        return Fallback;
    }

    public static HorizontalStackLayout Row(string emoji, string text, Color color,
        double size, bool bold = true, bool center = false)
    {
        // The gap grows with font size: a size of 20 gives a spacing of 9.
        var row = new HorizontalStackLayout
        {
            Spacing = size * 0.45,
            HorizontalOptions = center ? LayoutOptions.Center : LayoutOptions.Start,
        };
        // Only the glyph label uses the FA font; the text label keeps the default font so its
        // letters render normally.
        row.Children.Add(new Label
        {
            Text = Of(emoji), FontFamily = "FA", FontSize = size,
            TextColor = color, VerticalOptions = LayoutOptions.Center,
        });
        row.Children.Add(new Label
        {
            Text = text, FontSize = size, TextColor = color,
            FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
            VerticalOptions = LayoutOptions.Center,
        });
        return row;
    }

    /// <summary>رمز FA وحده لشارة/شريط حالة.</summary>
    public static Label Icon(string emoji, double size, Color color) =>
        new()
        {
            Text = Of(emoji), FontFamily = "FA", FontSize = size,
            TextColor = color, HorizontalOptions = LayoutOptions.Center,
        };

    // رموز الإيموجي ومحدّدات التنوّع والوصل — تُزال من النص
    [GeneratedRegex("[\\u2190-\\u21ff\\u2300-\\u23ff\\u2600-\\u27bf\\u2b00-\\u2bff\\ufe0f\\u200d\\u2705\\u274c]|\\uD83C[\\uDC00-\\uDFFF]|\\uD83D[\\uDC00-\\uDFFF]|\\uD83E[\\uDC00-\\uDFFF]")]
    private static partial Regex EmojiRx();
    /// <summary>
    /// Matches runs of two or more spaces or tabs, so a single tab is left as it is.
    /// </summary>
    [GeneratedRegex("[ \\t]{2,}")]
    private static partial Regex SpacesRx();

    /// <summary>يُنزل الرموز مع التنسيق، مع حفظ بنية الأسطر.</summary>
    public static string Strip(string text)
    {
        // Null and empty input both give an empty string, never null.
        if (string.IsNullOrEmpty(text)) return "";
        // Emoji are removed from the whole text first, so the double spaces they leave behind are
        // caught by the per-line spacing pass.
        var t = EmojiRx().Replace(text, "");
        var sb = new StringBuilder();
        // Splitting on '\n' alone and then trimming each line also drops a trailing '\r', so
        // "\r\n" endings come out as bare '\n'.
        foreach (var line in t.Split('\n'))
        {
            // A separator is added only once something has been written, so leading lines that are
            // empty after trimming vanish while later blank lines survive: "\n\nA\n\nB" becomes
            // "A\n\nB".
            if (sb.Length > 0) sb.Append('\n');
            // Example: "Go  \t now " becomes "Go now", because the inner run collapses to one
            // space and the trailing space is trimmed.
            sb.Append(SpacesRx().Replace(line, " ").Trim());
        }
        return sb.ToString();
    }

    // خريطة الرموز المستخدَمة إلى رموز FA؛ غير المدرَج يُحلّ بالبادئة أو بالرمز الاحتياطي.
    private static readonly Dictionary<string, string> Map = new()
    {
        ["⭐"] = "\uF005", ["✨"] = "\uE2CA", ["🎬"] = "\uF008", ["🧠"] = "\uF5DC",
        ["🤖"] = "\uF544", ["⚡"] = "\uF0E7", ["🌙"] = "\uF186", ["💡"] = "\uF0EB",
        ["📤"] = "\uF1E0", ["📖"] = "\uF518", ["🛠"] = "\uF7D9", ["🗺"] = "\uF279",
        ["🔌"] = "\uF1E6", ["💦"] = "\uF043", ["🦸"] = "\uF3ED", ["📡"] = "\uF7C0",
        ["✅"] = "\uF058", ["🐱"] = "\uF6BE", ["🗑"] = "\uF1F8", ["🔴"] = "\uF111",
        ["🔊"] = "\uF028", ["🔥"] = "\uF06D", ["🏫"] = "\uF549", ["🎉"] = "\uF79F",
        ["🎤"] = "\uF130", ["🚨"] = "\uF071", ["💨"] = "\uF72E", ["😄"] = "\uF5B8",
        ["🏞"] = "\uE52F", ["⚫"] = "\uF111", ["👀"] = "\uF06E", ["🌞"] = "\uF185",
        ["🚀"] = "\uF135", ["🛑"] = "\uF28D", ["🦘"] = "\uF102", ["🦹"] = "\uF504",
        ["💾"] = "\uF0C7", ["🔄"] = "\uF2F1", ["⚙"] = "\uF013", ["🔋"] = "\uF240",
        ["🟡"] = "\uF111", ["💛"] = "\uF004", ["⬜"] = "\uF0C8", ["📂"] = "\uF07C",
        ["⬆"] = "\uF062", ["😵"] = "\uF567", ["😍"] = "\uF584", ["🛞"] = "\uF655",
        ["🪫"] = "\uF244", ["😨"] = "\uF5C2", ["✋"] = "\uF256", ["💪"] = "\uF6DE",
        ["🚗"] = "\uF1B9", ["⏳"] = "\uF252", ["↩"] = "\uF2EA", ["🧱"] = "\uF1B3",
        ["🦋"] = "\uF4BA", ["👇"] = "\uF0A7", ["📋"] = "\uF0C5", ["💓"] = "\uF21E",
        ["😴"] = "\uF236", ["😎"] = "\uF581", ["🏅"] = "\uF5A2", ["⏹"] = "\uF04D",
        ["👆"] = "\uF0A6", ["😅"] = "\uF583", ["😭"] = "\uF5B3", ["🚶"] = "\uF554",
        ["🏆"] = "\uF091", ["🎨"] = "\uF53F", ["🚒"] = "\uF134", ["🌱"] = "\uF4D8",
        ["🏃"] = "\uF70C", ["↔"] = "\uF337", ["↕"] = "\uF338", ["🧊"] = "\uF1B2",
        ["📍"] = "\uF3C5", ["➕"] = "\uF067", ["😋"] = "\uF589", ["🤧"] = "\uF5C8",
        ["🙃"] = "\uF5A5", ["⬇"] = "\uF063", ["📜"] = "\uF70E", ["👈"] = "\uF0A5",
        ["🎓"] = "\uF19D", ["👃"] = "\uF72E", ["🔘"] = "\uF192", ["🔔"] = "\uF0F3",
        ["🤚"] = "\uF256", ["🔆"] = "\uF185", ["📣"] = "\uF0A1", ["📺"] = "\uF26C",
        ["📱"] = "\uF3CD", ["👣"] = "\uF54B", ["💚"] = "\uF004", ["🏠"] = "\uF015",
        ["😂"] = "\uF59B", ["👴"] = "\uE53C", ["🐥"] = "\uF535", ["🧸"] = "\uF06B",
        ["📦"] = "\uF466", ["👑"] = "\uF521", ["🔧"] = "\uF0AD", ["🏗"] = "\uF807",
        ["⚠"] = "\uF071", ["🦾"] = "\uF4FB", ["🎯"] = "\uF140", ["⬅"] = "\uF060",
        ["➜"] = "\uF060", ["→"] = "\uF060", ["←"] = "\uF054", ["✕"] = "\uF00D",
        ["🦇"] = "\uF72E", ["⬛"] = "\uF0C8", ["🟢"] = "\uF111", ["🔵"] = "\uF111",
    };
}
