using CylaRex.Models;

namespace CylaRex.Helpers;

/// <summary>
/// الهوية البصرية "بورد دائرة مطبوع": ألوان ليلية زرقا، إشارات ملوّنة ثابتة،
/// وخطوط وأيقونات موحّدة لكل الواجهة.
/// </summary>
public static class Theme
{
    /// <summary>الخطوط.</summary>
    public const string FontHeading = "TajawalBold";
    /// <summary>
    /// These names must match font aliases registered at startup; an unknown alias falls back to
    /// the system font.
    /// </summary>
    public const string FontBody = "Tajawal";
    public const string FontMono = "Mono";

    /// <summary>خط Font Awesome Free Solid المحلي.</summary>
    public const string FontIcon = "FA";

    /// <summary>حروف الأيقونات على خط FA.</summary>
    public static class Icon
    {
        /// <summary>
        /// Code points must exist in the bundled Font Awesome solid font, otherwise the label shows
        /// an empty box.
        /// </summary>
        public const string Bolt = "\uf0e7";        // فحص سريع
        public const string Microchip = "\uf2db";   // جربها (المعمل)
        public const string Folder = "\uf07c";      // المشروع/الملف
        public const string Trophy = "\uf091";      // التحدي كله
        public const string Flask = "\uf0c3";       // السيموليشن / المعمل
        public const string Book = "\uf518";        // أكاديمي
        public const string Brain = "\uf5dc";       // الذكاء الاصطناعي
        public const string Robot = "\uf544";       // الإنسان الآلي
        public const string Gamepad = "\uf11b";     // لعبة
        public const string Cube = "\uf1b2";        // 3D
        public const string Lightbulb = "\uf0eb";   // جرّب
        public const string ChevronBack = "\uf053"; // رجوع
        public const string House = "\uf015";       // الرئيسية
        public const string Class = "\uf51c";       // الصف
        public const string User = "\uf007";        // المستخدم
        public const string Crown = "\uf521";       // التاج
        public const string Star = "\uF005";        // النجمة (solid)
        public const string Lock = "\uf023";        // مقفول
        public const string Check = "\uf00c";       // اتحل
        public const string Xmark = "\uf00d";       // مغلق
        public const string Pen = "\uf303";         // قلم
        public const string Flag = "\uf11e";        // جلسة/نتيجة
        public const string Wrench = "\uf0ad";      // مفتاح 🔧 (solid)
        public const string Plug = "\uf1e6";        // فيشة 🔌 (solid)
        public const string ZoomIn = "\uf00e";      // تكبير 🔍+ (solid)
        public const string ZoomOut = "\uf010";     // تصغير 🔍− (solid)
        public const string Transfer = "\uf0ec";    // نقل ⇄ (solid)
        public const string MobileScreen = "\uf3cd";// شاشة موبايل 📱 (solid)
    }

    // ===== اللوحة: زرقة ليلية شبه أسود، مش أسود صريح =====
    public static readonly Color BoardDeep = Color.FromArgb("#010c29");
    public static readonly Color BoardSurface = Color.FromArgb("#071638");
    public static readonly Color BoardRaised = Color.FromArgb("#0d2047");
    public static readonly Color TraceLine = Color.FromArgb("#1a3263");
    public static readonly Color TraceLive = Color.FromArgb("#2a4a8a");

    // ===== لون الكتابة =====
    public static readonly Color Silkscreen = Color.FromArgb("#eaf0fa");
    public static readonly Color SilkscreenDim = Color.FromArgb("#a9b8d6");
    public static readonly Color SilkscreenFaint = Color.FromArgb("#8a9cc2");

    // ===== إشارات دالّة — ألوان ثابتة =====
    public static readonly Color Teal = Color.FromArgb("#4be6ec");
    public static readonly Color TealSoft = Color.FromArgb("#0c2e46");
    public static readonly Color Copper = Color.FromArgb("#de9358");
    public static readonly Color CopperSoft = Color.FromArgb("#33251c");
    public static readonly Color Amber = Color.FromArgb("#f0bb5c");         // تحذير
    public static readonly Color AmberSoft = Color.FromArgb("#332c18");
    public static readonly Color Led = Color.FromArgb("#5fe3a6");
    public static readonly Color LedSoft = Color.FromArgb("#10352b");

    /// <summary>نفس ألوان الثيم كنص hex.</summary>
    public static class Hex
    {
        /// <summary>
        /// Upper-case copies of the Color values above, kept in sync by hand.
        /// </summary>
        public const string BoardDeep = "#010C29";
        public const string BoardSurface = "#071638";
        public const string BoardRaised = "#0D2047";
        public const string TraceLine = "#1A3263";
        public const string TraceLive = "#2A4A8A";
        public const string Silkscreen = "#EAF0FA";
        public const string SilkscreenDim = "#A9B8D6";
        public const string SilkscreenFaint = "#8A9CC2";
        public const string Teal = "#4BE6EC";
        public const string TealSoft = "#0C2E46";
        public const string Copper = "#DE9358";
        public const string CopperSoft = "#33251C";
        public const string Amber = "#F0BB5C";
        public const string AmberSoft = "#332C18";
        public const string Led = "#5FE3A6";
        public const string LedSoft = "#10352B";
    }

    /// <summary>لون المستوى: أخضر للمبتدئ / سماوي للمتوسط / نحاسي للباقي.</summary>
    public static Color LevelAccent(SkillLevel level) => level switch
    {
        SkillLevel.Beginner => Led,
        SkillLevel.Intermediate => Teal,
        _ => Copper,
    };

    /// <summary>
    /// Pairs with LevelAccent: the Soft tint is the background for the matching accent, as IconChip
    /// expects.
    /// </summary>
    public static Color LevelSoft(SkillLevel level) => level switch
    {
        SkillLevel.Beginner => LedSoft,
        SkillLevel.Intermediate => TealSoft,
        _ => CopperSoft,
    };

    /// <summary>سطح بورد (الكروت) — إطار رفيع.</summary>
    public static Border Surface(View content, double padding = 16, double corner = 18)
    {
        // A one-unit TraceLine stroke around the BoardSurface fill gives the card outline on the
        // dark board.
        var border = new Border
        {
            Content = content,
            Padding = padding,
            BackgroundColor = BoardSurface,
            Stroke = new SolidColorBrush(TraceLine),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = corner },
        };
        return border;
    }

    /// <summary>مربع الأيقونة: أيقونة FA في النص.</summary>
    public static Border IconChip(string glyph, Color tint, Color tintSoft,
        double size = 44, double glyphSize = 20) => new()
    {
        WidthRequest = size,
        HeightRequest = size,
        Padding = 0,
        StrokeThickness = 0,
        BackgroundColor = tintSoft,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = size * 0.3 },
        HorizontalOptions = LayoutOptions.Start,
        Content = new Label
        {
            Text = glyph, FontFamily = FontIcon, FontSize = glyphSize, TextColor = tint,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center,
        },
    };

    /// <summary>تيكت صغيرة بخط Mono: "الشغل / المعمل / تشيك ليست".</summary>
    public static Label Silk(string text, Color? color = null) => new()
    {
        Text = text,
        FontFamily = FontMono,
        FontSize = 10,
        CharacterSpacing = 2.4,
        TextColor = color ?? SilkscreenFaint,
    };

    /// <summary>أرقام/إحداثيات بخط Mono: 5 سم / 150°.</summary>
    public static Label Mono(string text, Color? color = null, double size = 11.5) => new()
    {
        Text = text,
        FontFamily = FontMono,
        FontSize = size,
        TextColor = color ?? SilkscreenDim,
    };

    /// <summary>
    /// Heading font with the brightest text colour by default.
    /// </summary>
    public static Label Title(string text, double size = 16, Color? color = null) => new()
    {
        Text = text,
        FontFamily = FontHeading,
        FontSize = size,
        TextColor = color ?? Silkscreen,
    };

    /// <summary>
    /// A line height of 1.45 gives wrapped Arabic body text room between lines.
    /// </summary>
    public static Label Body(string text, double size = 13.5, Color? color = null) => new()
    {
        Text = text,
        FontFamily = FontBody,
        FontSize = size,
        TextColor = color ?? SilkscreenDim,
        LineHeight = 1.45,
    };

    /// <summary>بيحوّل الأرقام 0-9 لأرقام عربية شرقية ٠-٩.</summary>
    public static string Digits(long value) => Digits(value.ToString());
    public static string Digits(string text)
    {
        return string.Concat(text.Select(c => c is >= '0' and <= '9'
            ? (char)('\u0660' + (c - '0'))
            : c));
    }

    /// <summary>
    /// يثبّت اتجاه العنصر من الشمال لليمين — للعدادات والأرقام اللي لازم
    /// تفضل LTR جوه واجهة عربي RTL.
    /// </summary>
    public static T PinLtr<T>(this T view) where T : View
    {
        // Keeps numbers such as "١٥٠°" in left-to-right order inside RTL layouts; returns the same
        // view so the call can be chained.
        view.FlowDirection = FlowDirection.LeftToRight;
        return view;
    }
}
