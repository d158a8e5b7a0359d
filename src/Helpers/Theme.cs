/*
 * Builds theme-aware colours, labels and bordered containers for the pages. Every colour property
 * re-reads AppThemes.IsLight on each access, so the light or dark value is chosen per call rather
 * than cached. A view built before a theme switch keeps the colour values it was given at
 * construction. The builders read those properties when they run and fall back to them when no
 * colour is passed, Hex repeats the palette as strings, and Digits converts Western digits for
 * display text.
 */
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.Helpers;

/// <summary>
/// CylaRex design system, v3 "editorial circuit board".
/// Every color has a dark-mode and a light-mode value, chosen by the current
/// app theme. Fonts: Tajawal for headings and body text, Mono for silkscreen
/// labels, hardware and numbers; pin names always render ltr.
/// </summary>
public static class Theme
{
    /// <summary>
    /// The builders below use these strings as FontFamily values, so each one renders only if a
    /// font is registered under exactly that alias.
    /// </summary>
    public const string FontHeading = "TajawalBold";
    public const string FontBody = "Tajawal";
    public const string FontMono = "Mono";
    public const string FontIcon = "FA";

    // ---- Board (depth layers) ----
    public static Color BoardDeep    => AppThemes.IsLight ? Color.FromArgb("#F3ECE3") : Color.FromArgb("#010C29");
    /// <summary>
    /// Surface is the fill that Surface() gives every card, and Raised is one step lighter or
    /// darker than it, depending on the theme.
    /// </summary>
    public static Color BoardSurface => AppThemes.IsLight ? Color.FromArgb("#EBE1D5") : Color.FromArgb("#071638");
    public static Color BoardRaised  => AppThemes.IsLight ? Color.FromArgb("#E5D5C5") : Color.FromArgb("#0D2047");

    // ---- Traces (1px hairlines; the board's only dividers) ----
    public static Color TraceLine => AppThemes.IsLight ? Color.FromArgb("#D2C2B0") : Color.FromArgb("#1A3263");
    public static Color TraceLive => AppThemes.IsLight ? Color.FromArgb("#4B583A") : Color.FromArgb("#2A4A8A");

    // ---- Silkscreen labels ----
    public static Color Silkscreen      => AppThemes.IsLight ? Color.FromArgb("#35351B") : Color.FromArgb("#EAF0FA");
    public static Color SilkscreenDim   => AppThemes.IsLight ? Color.FromArgb("#4B583A") : Color.FromArgb("#A9B8D6");
    public static Color SilkscreenFaint => AppThemes.IsLight ? Color.FromArgb("#5F5E45") : Color.FromArgb("#8A9CC2");

    // ---- Accents (functional, never decorative) ----
    public static Color Teal      => AppThemes.IsLight ? Color.FromArgb("#145F78") : Color.FromArgb("#4BE6EC");
    public static Color TealSoft  => AppThemes.IsLight ? Color.FromArgb("#D9E2DF") : Color.FromArgb("#0C2E46");
    public static Color Copper    => AppThemes.IsLight ? Color.FromArgb("#FF8C34") : Color.FromArgb("#DE9358");
    public static Color CopperSoft => AppThemes.IsLight ? Color.FromArgb("#F6DECB") : Color.FromArgb("#33251C");
    public static Color Amber     => AppThemes.IsLight ? Color.FromArgb("#FF8C34") : Color.FromArgb("#F0BB5C");
    public static Color AmberSoft => AppThemes.IsLight ? Color.FromArgb("#F6DECB") : Color.FromArgb("#332C18");
    public static Color Led        => AppThemes.IsLight ? Color.FromArgb("#4B583A") : Color.FromArgb("#5FE3A6");
    public static Color LedSoft    => AppThemes.IsLight ? Color.FromArgb("#E1DCCB") : Color.FromArgb("#10352B");

    // ---- Mastery level (course progress) ----
    public static Color LevelAccent(Models.SkillLevel level) => level switch
    {
        Models.SkillLevel.Beginner => Led,
        Models.SkillLevel.Intermediate => Teal,
        _ => Copper,
    };

    /// <summary>
    /// Pairs with LevelAccent level by level, so a chip's tint and soft background always match.
    /// Any level other than Beginner or Intermediate, including an enum value outside the named
    /// ones, falls through to the Copper pair.
    /// </summary>
    public static Color LevelSoft(Models.SkillLevel level) => level switch
    {
        Models.SkillLevel.Beginner => LedSoft,
        Models.SkillLevel.Intermediate => TealSoft,
        _ => CopperSoft,
    };

    // ---- Component builders (border elevation: cards share the page) ----
    public static Border Surface(View content, double padding = 16, double corner = 18) => new Border
    {
        Content = content,
        Padding = padding,
        BackgroundColor = BoardSurface,
        Stroke = new SolidColorBrush(TraceLine),
        StrokeThickness = 1,
        StrokeShape = new RoundRectangle { CornerRadius = corner },
    };

    /// <summary>
    /// The chip is a square of side size with a corner radius of 30% of that side, so the default
    /// 44 gives a radius of 13.2. HorizontalOptions Start keeps it from stretching across its row.
    /// The glyph is drawn in FontIcon, so it should be one of the Icon constants.
    /// </summary>
    public static Border IconChip(string glyph, Color tint, Color tintSoft,
        double size = 44, double glyphSize = 20) => new Border
        {
            WidthRequest = size, HeightRequest = size,
            Padding = 0, StrokeThickness = 0,
            BackgroundColor = tintSoft,
            StrokeShape = new RoundRectangle { CornerRadius = size * 0.30 },
            HorizontalOptions = LayoutOptions.Start,
            Content = new Label
            {
                Text = glyph,
                FontFamily = FontIcon,
                FontSize = glyphSize,
                TextColor = tint,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            },
        };

    // ---- Typography helpers ----
    public static Label Silk(string text, Color? color = null) => new()
    {
        Text = text, FontFamily = FontMono, FontSize = 10,
        CharacterSpacing = 2.4, TextColor = color ?? SilkscreenFaint,
    };

    /// <summary>
    /// Mono uses the same family as Silk but has no extra letter spacing, a larger default size and
    /// SilkscreenDim instead of SilkscreenFaint. Colour comes before size here, while Title and
    /// Body take size first, so positional arguments are not interchangeable between them.
    /// </summary>
    public static Label Mono(string text, Color? color = null, double size = 11.5) => new()
    {
        Text = text, FontFamily = FontMono, FontSize = size,
        TextColor = color ?? SilkscreenDim,
    };

    /// <summary>
    /// A null colour resolves to Silkscreen at call time, so the heading takes the theme that is
    /// current when it is built.
    /// </summary>
    public static Label Title(string text, double size = 16, Color? color = null) => new()
    {
        Text = text, FontFamily = FontHeading, FontSize = size,
        TextColor = color ?? Silkscreen,
    };

    /// <summary>
    /// LineHeight is a multiplier of the font size, which opens up wrapped paragraphs compared with
    /// the other label builders.
    /// </summary>
    public static Label Body(string text, double size = 13.5, Color? color = null) => new()
    {
        Text = text, FontFamily = FontBody, FontSize = size,
        TextColor = color ?? SilkscreenDim, LineHeight = 1.45,
    };

    /// <summary>Pins the element to LTR so mono text (pin names) renders in true
    /// left-to-right order under RTL pages.</summary>
    public static T PinLtr<T>(this T view) where T : View
    {
        // An explicit FlowDirection replaces the direction the view would otherwise inherit from
        // an RTL parent.
        view.FlowDirection = FlowDirection.LeftToRight;
        // Returns the same instance, so the call can be chained onto a builder such as
        // Theme.Mono(...).PinLtr().
        return view;
    }

    // Hex strings of the same palette, for code that needs color text.
    public static class Hex
    {
        /// <summary>
        /// Nothing links these strings to the Color properties above, so a palette change has to be
        /// made in both places to keep text colours and view colours identical.
        /// </summary>
        public static string BoardDeep    => AppThemes.IsLight ? "#F3ECE3" : "#010C29";
        public static string BoardSurface => AppThemes.IsLight ? "#EBE1D5" : "#071638";
        public static string BoardRaised  => AppThemes.IsLight ? "#E5D5C5" : "#0D2047";
        public static string TraceLine    => AppThemes.IsLight ? "#D2C2B0" : "#1A3263";
        public static string TraceLive    => AppThemes.IsLight ? "#4B583A" : "#2A4A8A";
        public static string Silkscreen   => AppThemes.IsLight ? "#35351B" : "#EAF0FA";
        public static string SilkscreenDim   => AppThemes.IsLight ? "#4B583A" : "#A9B8D6";
        public static string SilkscreenFaint => AppThemes.IsLight ? "#5F5E45" : "#8A9CC2";
        public static string Teal        => AppThemes.IsLight ? "#145F78" : "#4BE6EC";
        public static string TealSoft    => AppThemes.IsLight ? "#D9E2DF" : "#0C2E46";
        public static string Copper      => AppThemes.IsLight ? "#FF8C34" : "#DE9358";
        public static string CopperSoft  => AppThemes.IsLight ? "#F6DECB" : "#33251C";
        public static string Amber       => AppThemes.IsLight ? "#FF8C34" : "#F0BB5C";
        public static string AmberSoft   => AppThemes.IsLight ? "#F6DECB" : "#332C18";
        public static string Led         => AppThemes.IsLight ? "#4B583A" : "#5FE3A6";
        public static string LedSoft     => AppThemes.IsLight ? "#E1DCCB" : "#10352B";
    }

    /// <summary>FontAwesome 6 Free (Solid) glyph constants, for the "FA"
    /// font family (FontIcon).</summary>
    public static class Icon
    {
        /// <summary>
        /// These code points only show the intended glyph when the label uses FontIcon, as IconChip
        /// does.
        /// </summary>
        public const string Bolt = "\uF0E7";
        public const string Microchip = "\uF2DB";
        public const string Folder = "\uF07C";
        public const string Trophy = "\uF091";
        public const string Flask = "\uF0C3";
        public const string Book = "\uF518";
        public const string Brain = "\uF5DC";
        public const string Robot = "\uF544";
        public const string Gamepad = "\uF11B";
        public const string Cube = "\uF1B2";
        public const string Lightbulb = "\uF0EB";
        public const string ChevronBack = "\uF053";
        public const string House = "\uF015";
        public const string Class = "\uF51C";
        public const string User = "\uF007";
        public const string Crown = "\uF521";
        public const string Star = "\uF005";
        public const string Lock = "\uF023";
        public const string Check = "\uF00C";
        public const string Xmark = "\uF00D";
        public const string Pen = "\uF303";
        public const string Flag = "\uF11E";
        public const string Wrench = "\uF0AD";
        public const string Plug = "\uF1E6";
        public const string ZoomIn = "\uF00E";
        public const string ZoomOut = "\uF010";
        public const string Transfer = "\uF0EC";
        public const string MobileScreen = "\uF3CD";
    }

    /// <summary>Western digits (0-9) → Arabic-Indic digits (٠١٢٣٤٥٦٧٨٩,
    /// U+0660-0669); all other characters are kept as they are.</summary>
    public static string Digits(long value) => Digits(value.ToString());

    /// <summary>
    /// Each character from '0' to '9' is offset onto U+0660, so "12:05" becomes "١٢:٠٥". Every
    /// other character passes through unchanged, including the minus sign from the long overload
    /// and digits that are already Arabic-Indic. A null string throws from Select.
    /// </summary>
    public static string Digits(string text) => string.Concat(
        text.Select(c => c is >= '0' and <= '9' ? (char)('\u0660' + (c - '0')) : c));
}
