/*
 * Holds fixed Arabic label tables for the tournament page as static arrays shared by every
 * instance. The tables are month names, award names and violation reasons.
 */
using System.Text.Json;
using CylaRex.Helpers;
using CylaRex.Services;
using Microsoft.Maui.Controls;

namespace CylaRex.Views;

public partial class TournamentPage : ContentPage
{
    // ================================================================
    // Static data — Arabic labels
    // ================================================================

    static readonly string[] ArMonths =
    {
        "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو",
        "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر",
    };

    /// <summary>
    /// Seven preset award labels, each beginning with an emoji.
    /// </summary>
    static readonly string[] PresetAwards =
    {
        "🥇 أفضل مبرمج", "🛠 المهندس الصغير", "⚡ أسرع حل", "💡 الأكثر إبداعاً",
        "🎯 الأدقّ تنفيذاً", "🤝 روح الفريق", "🌱 المثابر الصاعد",
    };

    /// <summary>
    /// Five preset violation labels with no emoji prefix.
    /// </summary>
    static readonly string[] PresetViolations =
    {
        "غش / نسخ حل", "حلّ بمساعدة خارجية", "حساب مكرّر",
        "سلوك غير لائق", "مخالفة قواعد البطولة",
    };
}
