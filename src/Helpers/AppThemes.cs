/*
 * Holds the light or dark choice in Preferences and recolors, in light mode, controls of pages
 * that were not built for it. HookPages subscribes once to page appearance; each eligible page is
 * walked once, remembered in a weak table, and any descendant added later is walked as it arrives.
 * Walk descends the visual tree carrying the opaque color beneath each element, replacing dark
 * backgrounds and lines with light ones and darkening bright text that sits on a bright ground.
 * Switch saves the choice, swaps the window page for a blank one, calls Apply, then builds a fresh
 * home page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CylaRex.Views;

namespace CylaRex.Helpers;

/// <summary>
/// المظهر الفاتح والداكن — الاختيار محفوظ في Preferences، والصفحات اللي
/// مش متصممة للمظهر بيتعاد تلوينها وقت ظهورها في الوضع الفاتح.
/// </summary>
public static partial class AppThemes
{
    private const string PrefKey = "app_theme";

    private static Dictionary<string, object>? _legacyDark;

    private static ResourceDictionary? _darkTheme;
    private static ResourceDictionary? _lightTheme;

    private static bool _hooked;

    /// <summary>علامة ClassId للعناصر اللي بتلوّن نفسها للمظهر ومش محتاجة إعادة تلوين.</summary>
    public const string ThemedMark = "themed";

    /// <summary>
    /// Read once when the type is first used; a missing preference counts as light, and any stored
    /// value other than "light" means dark.
    /// </summary>
    public static bool IsLight { get; private set; } = Preferences.Default.Get(PrefKey, "light") == "light";

    private static readonly Dictionary<string, string> LegacyLight = new()
    {
        ["Primary"]    = "#145F78", ["PrimaryDark"] = "#0F4F65", ["PrimaryDeep"] = "#0B3F51",
        ["Secondary"]   = "#FF8C34", ["AccentGreen"]      = "#4B583A", ["AccentGreenLight"] = "#5F6E49",
        ["BgDark"]      = "#F3ECE3", ["BgMid"]      = "#EBE1D5", ["BgCard"]      = "#E5D5C5", ["BgCardLight"] = "#E5D5C5",
        ["TextPrimary"] = "#35351B",["TextSecondary"] = "#4B583A",["TextMuted"]   = "#5F5E45",["GlowBlue"]= "#145F78",
    };

    private static readonly Color LightGround = Color.FromArgb("#F3ECE3");
    private static readonly Color LightLine   = Color.FromArgb("#D2C2B0");

    // الصفحات اللي اتلوّنت مرة — عشان ما نمشيش عليها تاني.
    private static readonly ConditionalWeakTable<Page, object> _walked = new();

    /// <summary>يتنفّذ مرة واحدة وقت الإقلاع (قبل أي شاشة).</summary>
    public static void ApplyAtStartup(Application app)
    {
        // In dark mode nothing is applied here.
        if (IsLight)
            Apply(app, true);
    }

    /// <summary>يبدّل المظهر ويرجع الشاشة الرئيسية إلى الصفحة الرئيسية.</summary>
    public static void Switch(bool light)
    {
        // Picking the current mode, or having no running app, changes and saves nothing.
        if (light == IsLight || Application.Current is not Application app)
            return;
        IsLight = light;
        Preferences.Default.Set(PrefKey, light ? "light" : "dark");
        // Only the first window is rebuilt, and its whole navigation stack is discarded.
        Window? win = app.Windows.FirstOrDefault();
        if (win != null)
            win.Page = new ContentPage(); // يخلي المعالج يعيد بناء الشاشة كاملة بالمظهر الجديد
        Apply(app, light);
        // HomePage is constructed after IsLight and Apply have changed, so it is built under the
        // new mode.
        if (win != null)
            win.Page = new NavigationPage(new HomePage()) { BarBackgroundColor = Theme.BoardDeep, BarTextColor = Theme.Silkscreen };
    }

    /// <summary>
    /// Swaps the theme dictionary (ArdSimTheme ↔ ArdSimThemeLight) among the app's merged
    /// dictionaries, and the legacy colour keys with it; their dark values are kept to come back.
    /// </summary>
    private static void Apply(Application app, bool light)
    {
        var merged = app.Resources.MergedDictionaries;
        // App.xaml merges the dark theme by its Source.
        _darkTheme ??= merged.FirstOrDefault(d => d is CylaRex.Resources.Styles.ArdSimTheme
                           || d.Source?.OriginalString.EndsWith("ArdSimTheme.xaml") == true)
                       ?? new CylaRex.Resources.Styles.ArdSimTheme();
        _lightTheme ??= new CylaRex.Resources.Styles.ArdSimThemeLight();

        // The theme's keys appear in no other dictionary of the app, so their order does not matter.
        merged.Remove(light ? _darkTheme : _lightTheme);
        var to = light ? _lightTheme : _darkTheme;
        if (!merged.Contains(to)) merged.Add(to);

        if (_legacyDark == null)
        {
            _legacyDark = new Dictionary<string, object>();
            foreach (var key in LegacyLight.Keys)
                if (app.Resources.TryGetValue(key, out var v))
                    _legacyDark[key] = v;
        }
        foreach (var (key, hex) in LegacyLight)
        {
            if (light)
                app.Resources[key] = Color.FromArgb(hex);
            else if (_legacyDark.TryGetValue(key, out var dark))
                app.Resources[key] = dark;
        }
    }

    // الصفحات اللي متصممة للمظهر بنفسها.
    private static bool Themed(Page p) =>
        p is HomePage || p is ProfilePage || p is WhatsNewPage;

    /// <summary>
    /// Checks the element itself and then every ancestor; any VisualElement carrying the "themed"
    /// ClassId marks the whole subtree as coloring itself.
    /// </summary>
    private static bool InThemed(Element? e)
    {
        for (; e != null; e = e.Parent)
        {
            if (e is VisualElement && e.ClassId == ThemedMark)
                return true;
        }
        return false;
    }

    public static void HookPages(Application app)
    {
        // Only the first call subscribes; later calls return at once.
        if (_hooked)
            return;
        _hooked = true;
        app.PageAppearing += (sender, page) =>
        {
            // Skips dark mode, navigation wrappers, self-themed pages and pages already walked, so
            // a page appearing again after back navigation is not recolored twice.
            if (!IsLight || page is NavigationPage || Themed(page) || _walked.TryGetValue(page, out _))
                return;
            _walked.Add(page, true);
            RetintForLight(page);
            // IsLight is re-checked when each child arrives; after switching to dark, new children
            // stay untouched while colors already changed stay changed.
            page.DescendantAdded += (s, e) =>
            {
                if (!IsLight)
                    return;
                Element c = e.Element;
                // The added element is already attached, so its ancestors give the ground it will
                // sit on.
                if (c != null && !InThemed(c))
                    Walk(c, GroundUnder(c));
            };
        };
    }

    /// <summary>
    /// Does nothing in dark mode; it can also recolor a subtree that the page hook never reaches.
    /// </summary>
    public static void RetintForLight(Element root)
    {
        if (!IsLight)
            return;
        Walk(root, GroundUnder(root));
    }

    // أول خلفية معتمة فوق العنصر، وإلا أرضية المظهر الفاتح.
    private static Color GroundUnder(Element el)
    {
        // Starts from the parent, not the element itself; the first ancestor whose background
        // alpha is above 0.5 counts as the ground.
        for (Element? parent = el.Parent; parent != null; parent = parent.Parent)
        {
            if (parent is VisualElement ve)
            {
                Color? bg = ve.BackgroundColor;
                if (bg != null && bg.Alpha > 0.5f)
                    return bg;
            }
        }
        return LightGround;
    }

    private static void Walk(Element el, Color under)
    {
        // A marked element stops the walk, so none of its children are recolored either.
        if (el is VisualElement && el.ClassId == ThemedMark)
            return;

        switch (el)
        {
            case Page page:
                page.BackgroundColor = Ground(page.BackgroundColor);
                break;
            case Button btn:
                btn.BackgroundColor = Ground(btn.BackgroundColor);
                // Ground has already run, so OwnGround sees the button's new background; text is
                // checked against that, or against the inherited ground when the button has none
                // of its own.
                btn.TextColor = Ink(btn.TextColor, OwnGround(btn) ?? under);
                btn.BorderColor = Line(btn.BorderColor);
                break;
            case Label lbl:
                lbl.BackgroundColor = Ground(lbl.BackgroundColor);
                lbl.TextColor = Ink(lbl.TextColor, Under(lbl.BackgroundColor, under));
                break;
            case Entry entry:
                entry.BackgroundColor = Ground(entry.BackgroundColor);
                entry.TextColor = Ink(entry.TextColor, Under(entry.BackgroundColor, under));
                entry.PlaceholderColor = Ink(entry.PlaceholderColor, Under(entry.BackgroundColor, under));
                break;
            case Editor editor:
                editor.BackgroundColor = Ground(editor.BackgroundColor);
                editor.TextColor = Ink(editor.TextColor, Under(editor.BackgroundColor, under));
                break;
            case BoxView box:
                box.Color = Line(box.Color);
                box.BackgroundColor = Line(box.BackgroundColor);
                break;
            case Border border:
                border.BackgroundColor = Ground(border.BackgroundColor);
                // A gradient is replaced only when every stop is dark (luma below 0.16); mixed
                // gradients are kept.
                if (border.Background is GradientBrush borderGradient &&
                    borderGradient.GradientStops.All(st => Luma(st.Color) < 0.16f))
                    border.Background = new SolidColorBrush(LightGround);
                if (border.Stroke is SolidColorBrush stroke && stroke.Color is Color strokeColor && Luma(strokeColor) < 0.16f)
                    border.Stroke = new SolidColorBrush(LightLine);
                break;
            case Layout layout:
                layout.BackgroundColor = Ground(layout.BackgroundColor);
                if (layout.Background is GradientBrush layoutGradient &&
                    layoutGradient.GradientStops.All(st => Luma(st.Color) < 0.16f))
                    layout.Background = new SolidColorBrush(LightGround);
                break;
            case ScrollView scroll:
                scroll.BackgroundColor = Ground(scroll.BackgroundColor);
                break;
        }

        // Children inherit this element's own opaque ground after its recoloring, e.g. a dark card
        // turned into LightGround passes LightGround down.
        if (el is VisualElement visual && OwnGround(visual) is Color own)
            under = own;

        if (el is Microsoft.Maui.IVisualTreeElement tree)
        {
            foreach (Microsoft.Maui.IVisualTreeElement child in tree.GetVisualChildren())
            {
                if (child is Element childElement)
                    Walk(childElement, under);
            }
        }
    }

    /// <summary>
    /// Alpha of exactly 0.5 still counts as see-through, so the inherited ground is used.
    /// </summary>
    private static Color Under(Color? own, Color under) =>
        own == null || !(own.Alpha > 0.5f) ? under : own;

    // خلفية العنصر نفسه لو معتمة (لون أو فرشاة)، وإلا null.
    private static Color? OwnGround(VisualElement v)
    {
        Color? bg = v.BackgroundColor;
        if (bg != null && bg.Alpha > 0.5f)
            return bg;
        if (v.Background is SolidColorBrush solid && solid.Color is Color solidColor && solidColor.Alpha > 0.5f)
            return solidColor;
        // A gradient's first stop is taken as the ground whatever its alpha.
        if (v.Background is GradientBrush gradient && gradient.GradientStops is { Count: > 0 } stops)
            return stops[0].Color;
        return null;
    }

    /// <summary>
    /// Color channels run from 0 to 1, so the result does too: white gives 1, black gives 0.
    /// </summary>
    private static float Luma(Color c) =>
        0.2126f * c.Red + 0.7152f * c.Green + 0.0722f * c.Blue;

    /// <summary>
    /// Near-transparent colors, translucent near-black overlays and colors with luma of 0.16 or
    /// more pass through; e.g. an opaque #202020 has luma about 0.125, so it becomes LightGround
    /// with alpha 1, and alpha never drops below 0.9.
    /// </summary>
    private static Color Ground(Color c)
    {
        if (c == null || c.Alpha < 0.05f)
            return c;
        if (c.Alpha < 0.95f && Luma(c) < 0.03f)
            return c;
        if (!(Luma(c) < 0.16f))
            return c;
        return LightGround.WithAlpha(System.Math.Max(c.Alpha, 0.9f));
    }

    private static Color Line(Color c)
    {
        if (c == null || c.Alpha < 0.05f)
            return c;
        // Dark lines become LightLine but keep their original alpha.
        return Luma(c) < 0.16f ? LightLine.WithAlpha(c.Alpha) : c;
    }

    // نص فاتح فوق أرضية فاتحة يتغمّق.
    private static Color Ink(Color c, Color ground)
    {
        // Only bright text (luma above 0.45) on a bright ground (luma 0.4 or more) changes; hue
        // stays, saturation is capped at 0.85 and lightness at 0.3, so white text becomes a dark
        // gray.
        if (c == null || Luma(c) <= 0.45f || Luma(ground) < 0.4f)
            return c;
        c.ToHsl(out float h, out float s, out float l);
        return Color.FromHsla(h, System.Math.Min(s, 0.85f), System.Math.Min(l, 0.3f), c.Alpha);
    }
}
