/*
 * Wraps a drawer's content in a two-column grid beside a narrow dotted strip that, on WinUI only,
 * lets the user drag the drawer wider or narrower and stores the final width under a
 * caller-supplied preferences key. Attach builds the strip, its hover colouring, a horizontal
 * resize cursor and a pan handler. The pan handler shares the start width and drag direction
 * between its Started and Running events, so Running relies on Started having run first. The
 * strip's side is decided from the drawer's position in its parent, once at attach time and again
 * at the first real sizing. Saved reads back a stored width that callers can apply themselves.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
#if WINDOWS
using Microsoft.UI.Input;
using WView = Microsoft.UI.Xaml.UIElement;
#endif
using System.Reflection;
using System.Linq;

namespace CylaRex.Helpers;

/// <summary>
/// مقبض تغيير عرض لوحة بلوكات الموجّه Programmer (سحب يسار/يمين) — Windows فقط؛
/// attach-no-op غير WinUI. يحفظ العرض في Preferences.
/// </summary>
public static class DrawerResizeGrip
{
    private const double GripWidth = 10;

    /// <summary>
    /// The preferences default of 0 doubles as "nothing saved", so any non-positive stored value
    /// also yields null and callers fall back to their own width.
    /// </summary>
    public static double? Saved(string key)
    {
        var v = Preferences.Default.Get(key, 0d);
        return v > 0 ? v : null;
    }

    public static void Attach(Border drawer, string key, double min,
        Func<double> max, Func<bool> enabled)
    {
        // On other platforms the drawer is left untouched, with no grip and no saved width.
        if (DeviceInfo.Platform != DevicePlatform.WinUI) return;
        // The content must be a View because it is moved into the wrap grid below; any other
        // content leaves the drawer unchanged.
        if (drawer.Content is not View inner) return;

        // «...» رأسيّة داخل البلاطة تشير إلى أن الحافة قابلة للسحب
        var dots = new VerticalStackLayout()
            { Spacing = 4, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        for (int i = 0; i < 3; i++)
            dots.Add(new BoxView { WidthRequest = 3, HeightRequest = 14, CornerRadius = 1.5, Color = Theme.TraceLine });
        var grip = new Grid { WidthRequest = GripWidth, BackgroundColor = Colors.Transparent };
        grip.Children.Add(dots);
        // تلميح يشرح السحب
        ToolTipProperties.SetText(grip, "اسحب لتكبير أو تصغير لوحة البلوكات");

        // تمييز الشريط عند المرور عليه (كأنه «يضيء»)
        var hover = new PointerGestureRecognizer();
        hover.PointerEntered += (_, _) =>
        {
            foreach (var b in dots.Children.OfType<BoxView>()) b.Color = Theme.TraceLive;
        };
        hover.PointerExited += (_, _) =>
        {
            foreach (var b in dots.Children.OfType<BoxView>()) b.Color = Theme.TraceLine;
        };
        grip.GestureRecognizers.Add(hover);

#if WINDOWS
        // مؤشّر السحب: أفقي bidirectional: حجز WinUI ProtectedCursor للعنصر
        grip.HandlerChanged += (_, _) =>
        {
            // The handler can change before a native view exists, so the cursor is set only once
            // the platform view is a WinUI element.
            if (grip.Handler?.PlatformView is not WView wv) return;
            try
            {
                // ProtectedCursor is non-public, so it is reached by reflection; if the property
                // is not found, pi is null and nothing happens, and any exception is swallowed.
                var pi = typeof(WView).GetProperty("ProtectedCursor",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                pi?.SetValue(wv, InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast));
            }
            catch { /* ميزة بصرية فقط */ }
        };
#endif

        // Both values are shared by successive pan events: Started fills them and Running reads
        // them, and sign stays -1 if Running ever arrives without a Started.
        double start = 0, sign = -1;
        var grab = new PanGestureRecognizer();
        grab.PanUpdated += (_, e) =>
        {
            // The check runs on every event, so while disabled neither resizing nor saving
            // happens.
            if (!enabled()) return;
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    // Width is 0 before the first layout, so the requested width is used instead.
                    start = drawer.Width > 0 ? drawer.Width : drawer.WidthRequest;
                    // بلاطة يمين الشاشة (أحجية) ⇒ الحافة يسارها وإشارة السحب معكوسة
                    sign = drawer.Parent is View pv && drawer.X + drawer.Width / 2 > pv.Width / 2
                        ? -1 : 1;
                    break;
                case GestureStatus.Running:
                    // Math.Clamp throws when its lower bound exceeds its upper bound, so the cap
                    // is raised to at least min.
                    var hi = Math.Max(min, max());
                    // Example: start 300 and sign -1 (drawer on the right); dragging 50 to the
                    // left gives TotalX -50, so 300 + 50 = 350, which is clamped to min..hi and
                    // rounded to a whole unit.
                    drawer.WidthRequest = Math.Round(
                        Math.Clamp(start + sign * e.TotalX, min, hi));
                    break;
                case GestureStatus.Completed:
                case GestureStatus.Canceled:
                    // A cancelled drag is saved too, so the width reached is kept; a non-positive
                    // request is never stored.
                    if (drawer.WidthRequest > 0)
                        Preferences.Default.Set(key, drawer.WidthRequest);
                    break;
            }
        };
        grip.GestureRecognizers.Add(grab);

        var wrap = new Grid { ColumnSpacing = 0 };

        // — الموضع لحظة الإدراج =
        // بلاطة يسار الشاشة (أحجية) ⇒ الشريط على **حافتها اليمنى**، وإلا على اليسار.
        // الشريط داخل حاوية مقابلة للمكان المطلوب فيعرض حيث تتجه الحافة.
        void PlaceGrip()
        {
            // With no parent view or an unmeasured parent, the drawer counts as right-side, which
            // puts the grip in the left column.
            bool atRight = drawer.Parent is not View pv || pv.Width <= 0
                || drawer.X + drawer.Width / 2 > pv.Width / 2;
            // Clearing first lets PlaceGrip run again without adding inner or grip twice.
            wrap.Children.Clear();
            wrap.ColumnDefinitions.Clear();
            if (atRight)
            {
                wrap.ColumnDefinitions.Add(new ColumnDefinition(ColWidth));
                wrap.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                wrap.Add(grip, 0, 0);
                wrap.Add(inner, 1, 0);
            }
            else
            {
                wrap.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                wrap.ColumnDefinitions.Add(new ColumnDefinition(ColWidth));
                wrap.Add(inner, 0, 0);
                wrap.Add(grip, 1, 0);
            }
        }

        drawer.Content = null;        // فكّ inner من البلاطة أولاً (تخلّ الوالد الواحد)
        drawer.Content = wrap;
        PlaceGrip();

        // أول رصف يحصل قبل قياس البلاطة (X=0) ⇒ حسم الموضع عند معرفة الهندسة،
        // وإلا يبقى الشريط عكس الجهة حتى يُعاد الرسم للأحجية
        bool placed = false;
        drawer.SizeChanged += (_, _) =>
        {
            // Only the first measured size re-places the grip; later moves of the drawer keep the
            // side chosen then.
            if (!placed && drawer.Width > 0)
            {
                placed = true;
                PlaceGrip();
            }
        };
    }

    /// <summary>
    /// A fixed column exactly as wide as the grip, built fresh on each use.
    /// </summary>
    static GridLength ColWidth => new GridLength(GripWidth);
}
