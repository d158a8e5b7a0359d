/*
 * Draws a loading indicator from two GraphicsView rings and a logo stacked in one Grid cell, spun
 * by MAUI animations whose repeat callback reads a shared _running flag, so Start and Stop control
 * both rings together. LoadStateView wraps that ring with an icon, title, subtitle and retry
 * button, and switches between a loading layout and an offline layout. Every switch repaints
 * colours from the application resources. Hide stops the ring before collapsing, and retry clicks
 * reach callers through the Retry event.
 */
using CylaRex.Services;
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.Views;

/// <summary>
/// شاشة التحميل المدموغة — حلقتان حول الشعار.
///   • خارجي: قوس بلون Teal على مضمار خافت — يدور ١.٨ث.
///   • داخلي: قوس عكسي بلون Copper — يدور ٢.٦ث.
///   • في المركز: صورة الشعار.
/// بدون ملف صورة للحلقات — GraphicsView + Animation.
/// </summary>
public sealed class LoadingRingView : ContentView
{
    private readonly GraphicsView _outer, _inner;
    private readonly Image _logo; // جوّة الحلقتين (بدون ظل/بطاقة)
    /// <summary>
    /// Serves both as the guard against committing duplicate animations and as the repeat predicate
    /// handed to Commit, so clearing it ends both loops.
    /// </summary>
    private bool _running;
    private double _size;

    public LoadingRingView()
    {
        ClassId        = "themed";
        InputTransparent = true;
        _outer = new GraphicsView { Drawable = new Ring(outer: true), BackgroundColor = Colors.Transparent };
        _inner = new GraphicsView { Drawable = new Ring(outer: false), BackgroundColor = Colors.Transparent };
        // طبقة الشعار داخل الحلقتين — بلا بطاقة
        _logo  = new Image { Source = "loader_logo.png", Aspect = Aspect.AspectFit };
        Content = new Grid
        {
            Children = { _outer, _inner, _logo },
        };
        // Assigned through the property so child sizes derive from it; 84 gives an inner ring of
        // 63.84 and a logo width of 42.
        Size = 84;   // افتراضي
    }

    public double Size
    {
        get => _size;
        set
        {
            _size = value;
            WidthRequest = HeightRequest = value;
            _outer.WidthRequest = _outer.HeightRequest = value;
            // The inner ring is 76% of the outer so it sits inside the outer stroke; a Size of 96
            // gives 72.96.
            double inner = value * 0.76;
            _inner.WidthRequest = _inner.HeightRequest = inner;
            _inner.HorizontalOptions = _inner.VerticalOptions = LayoutOptions.Center;
            _logo.WidthRequest       = value * 0.50;
            _logo.HorizontalOptions  = _logo.VerticalOptions = LayoutOptions.Center;
        }
    }

    public void Start()
    {
        // ارسمي الحالة الابتدائيّة فورًا (لا تعتمدي على إعادة قياس مؤجّلة)
        _outer.Invalidate();
        _inner.Invalidate();
        if (_running) return;
        _running = true;
        // The animation updates every 16 ms and takes 1800 ms per turn; because the repeat
        // callback returns _running, the rotation restarts from 0 each cycle until Stop.
        new Animation(v => _outer.Rotation = v, 0, 360).Commit(_outer, "ringOuter", 16, 1800, Easing.Linear, null, () => _running);
        // Going from 360 to 0 over 2600 ms turns the inner ring the opposite way at a slower pace.
        new Animation(v => _inner.Rotation = v, 360, 0, null, null).Commit(_inner, "ringInner", 16, 2600, Easing.Linear, null, () => _running);
    }

    public void Stop()
    {
        _running = false;
        // Aborting by name is needed besides clearing the flag, because the repeat callback is
        // only checked when a cycle ends; without it the current turn would finish.
        _outer.AbortAnimation("ringOuter");
        _inner.AbortAnimation("ringInner");
    }

    private sealed class Ring : IDrawable
    {
        private readonly bool _outer;
        public Ring(bool outer) => _outer = outer;
        public void Draw(ICanvas c, RectF r)
        {
            // The stroke scales with width but never drops below 2.5: width 84 gives 4.62, while
            // width 40 gives 2.2, raised to 2.5.
            float stroke = Math.Max(2.5f, r.Width * (_outer ? 0.055f : 0.06f));
            // Insetting by half the stroke plus 1 keeps the stroke inside the view bounds; a 4.62
            // stroke gives an inset of 3.31.
            float p = stroke / 2 + 1;
            var box = new RectF(r.X + p, r.Y + p, r.Width - 2 * p, r.Height - 2 * p);
            var col = Token(_outer ? "Teal" : "Copper");
            c.StrokeSize      = stroke;
            // The full ellipse is drawn first at 16% alpha as a track, then the arc is drawn over
            // it in full colour.
            c.StrokeColor     = col.WithAlpha(0.16f);
            c.DrawEllipse(box);                                  // مضمار خفيف
            c.StrokeColor     = col;
            c.StrokeLineCap   = LineCap.Round;
            if (_outer) c.DrawArc(box, 90, 340, false, false);   // قوس مع فجوة
            else c.DrawArc(box, 270, 140, false, false);
        }
        /// <summary>
        /// A missing application, a missing key or a non-Color value all give Teal, so a missing
        /// Copper also draws Teal.
        /// </summary>
        private static Color Token(string key) =>
            Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color col ? col : Colors.Teal;
    }
}

/// <summary>
/// الشاشة المميّزة للحالات: تحميل ⇌ أوفلاين.
/// تُغطّي موضعها في الشبكة (Hide/Show) — لا تغيّر ترتيب عناصر الصف أبدًا.
/// </summary>
public sealed class LoadStateView : ContentView
{
    private readonly LoadingRingView _spin;
    private readonly Label _icon, _title, _sub;
    private readonly Button _retry;

    public event EventHandler? Retry;

    public LoadStateView()
    {
        ClassId = "themed";
        // Starts hidden; only ShowLoading or ShowOffline make it visible.
        IsVisible = false;
        // The span of 20 lets the overlay stretch across up to 20 rows and columns of a parent
        // Grid from where it is placed.
        Grid.SetRowSpan(this, 20); Grid.SetColumnSpan(this, 20);

        _spin = new LoadingRingView { Size = 96, HorizontalOptions = LayoutOptions.Center };
        _icon = new Label { FontFamily = "FA", FontSize = 34, Text = "\uF1EB", HorizontalOptions = LayoutOptions.Center };
        _title = new Label { FontFamily = "TajawalBold", FontSize = 17, HorizontalTextAlignment = TextAlignment.Center };
        _sub = new Label { FontFamily = "Tajawal", FontSize = 13.5, HorizontalTextAlignment = TextAlignment.Center, LineHeight = 1.4 };
        _retry = new Button { Text = "حاول تاني", FontFamily = "TajawalBold", FontSize = 16, CornerRadius = 3, HeightRequest = 46, Padding = new Thickness(26, 0), HorizontalOptions = LayoutOptions.Center, ClassId = "themed" };
        // زر «حاول تاني»: مستطيل بزاوية صغيرة فقط (CornerRadius 3)
        _retry.Clicked += (_, _) => Retry?.Invoke(this, EventArgs.Empty);

        Content = new VerticalStackLayout
        {
            Spacing = 12, Padding = new Thickness(28), VerticalOptions = LayoutOptions.Center, MaximumWidthRequest = 420,
            Children = { _spin, _icon, _title, _sub, _retry },
        };
    }

    public bool IsShowing => IsVisible;

    public void ShowLoading(string text = "بيحمّل…")
    {
        // Painting on every show makes colours follow the current resources.
        Paint();
        _spin.IsVisible = true;
        _spin.Start();
        // The title label is shared with ShowOffline, so its font, size and colour must be reset
        // here as well as its text.
        _icon.IsVisible = _retry.IsVisible = _sub.IsVisible = false;
        _title.Text = text;
        _title.FontFamily = "Tajawal";
        _title.FontSize = 14;
        _title.TextColor = Token("SilkscreenDim");
        IsVisible = true;
    }

    public void ShowOffline(string? detail = null)
    {
        Paint();
        // The ring is stopped before being hidden so its animation does not keep running unseen.
        _spin.Stop();
        _spin.IsVisible = false;
        _icon.IsVisible = _sub.IsVisible = _retry.IsVisible = true;
        _title.Text = "مفيش اتصال بالإنترنت";
        _title.FontFamily = "TajawalBold";
        _title.FontSize = 17;
        _title.TextColor = Token("Silkscreen");
        // Only null selects the default message; an empty string is shown as empty.
        _sub.Text = detail ?? "الجزء ده محتاج نت. اتأكّد إن الواي فاي أو البيانات شغّالة، واضغط «حاول تاني».";
        IsVisible = true;
    }

    public void Hide()
    {
        _spin.Stop();
        IsVisible = false;
    }

    private void Paint()
    {
        BackgroundColor = Token("BoardDeep");
        _icon.TextColor = Token("Amber");
        _sub.TextColor = Token("SilkscreenDim");
        _retry.BackgroundColor = Token("Teal");
        _retry.TextColor = Token("BoardDeep");
    }

    /// <summary>
    /// Falls back to Gray, unlike the ring's Teal fallback.
    /// </summary>
    private static Color Token(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.Gray;

    void OnRetryClicked(object? sender, EventArgs e)
    {
        Retry?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Online = IsInternetAvailable.
    /// </summary>
    public static bool Online => CylaRex.Services.AuthService.Instance.IsInternetAvailable;
}
