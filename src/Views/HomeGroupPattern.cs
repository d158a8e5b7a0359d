/*
 * Draws a faint decorative background for a category ribbon, choosing a pattern by the Kind string
 * and tinting it with Accent. The view is its own drawable, ignores touches, and redraws whenever
 * Kind or Accent changes. Draw dispatches on Kind to one private routine per pattern; unrecognised
 * kinds, including the default circuit value, fall back to the breadboard pattern. Several
 * patterns draw a divider at HeaderHeight, measured from the top of the view.
 */
namespace CylaRex.Views;

/// <summary>
/// نمط زخرفي شبه شفاف يناسب "نوع المشروع/الفئة": لوحة تجارب، مخطط إلكتروني، ورقة بيانات،
/// شبكة... يظهر فقط كزخرفة فوق ريبون الفئة، ولا يؤثر على اللمس وتجربة الاستخدام.
/// </summary>
public sealed class HomeGroupPattern : GraphicsView, IDrawable
{
    public static readonly BindableProperty KindProperty = BindableProperty.Create(
        nameof(Kind), typeof(string), typeof(HomeGroupPattern), "circuit",
        propertyChanged: static (b, _, _) => ((HomeGroupPattern)b).Invalidate());

    /// <summary>
    /// ارتفاع رأس ريبون الفئة؛ عنده يترسم الخط الفاصل في بعض الأنماط.
    /// </summary>
    public const float HeaderHeight = 58f;

    public static readonly BindableProperty AccentProperty = BindableProperty.Create(
        nameof(Accent), typeof(Color), typeof(HomeGroupPattern), Colors.White,
        propertyChanged: static (b, _, _) => ((HomeGroupPattern)b).Invalidate());

    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Color Accent
    {
        get => (Color)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public HomeGroupPattern()
    {
        Drawable = this;
        InputTransparent = true;
        BackgroundColor = Colors.Transparent;
    }

    public void Draw(ICanvas canvas, RectF r)
    {
        // Views under 10 units in either dimension draw nothing.
        if (r.Width < 10 || r.Height < 10) return;
        switch (Kind)
        {
            case "datasheet": DrawDatasheet(canvas, r); break;
            case "blueprint": DrawBlueprint(canvas, r); break;
            case "holes": DrawHoles(canvas, r); break;
            case "grid": DrawGrid(canvas, r); break;
            case "dots": DrawDots(canvas, r); break;
            case "pitch": DrawPitch(canvas, r); break;
            default: DrawBreadboard(canvas, r); break;
        }
    }

    // ثقوب لوحة التجارب
    private void DrawHoles(ICanvas c, RectF r)
    {
        c.FillColor = Accent;
        // 3x3 squares on a 12-unit pitch starting at 7, stopping 3 units short of the right and
        // bottom edges; a 100x40 view gets 8 columns and 3 rows.
        for (float y = 7; y < r.Height - 3; y += 12)
            for (float x = 7; x < r.Width - 3; x += 12)
                c.FillRectangle(x, y, 3, 3);
    }

    // شبكة هندسية
    private void DrawGrid(ICanvas c, RectF r)
    {
        int step = 0;
        c.StrokeSize = 1;
        for (float x = 0; x < r.Width; x += 14)
        {
            // Every fourth line is twice as opaque, giving a stronger line every 56 units; the
            // same rhythm is used for rows.
            c.StrokeColor = Accent.WithAlpha(step % 4 == 0 ? 0.12f : 0.06f);
            c.DrawLine(x, 0, x, r.Height);
            step++;
        }
        step = 0;
        for (float y = 0; y < r.Height; y += 14)
        {
            c.StrokeColor = Accent.WithAlpha(step % 4 == 0 ? 0.12f : 0.06f);
            c.DrawLine(0, y, r.Width, y);
            step++;
        }
    }

    // ملعب: شرائح بدرجات لون + إطار ودائرة
    private void DrawPitch(ICanvas c, RectF r)
    {
        int band = 0;
        for (float x = 0; x < r.Width; x += 36)
        {
            // Even bands use Accent as is; odd bands raise its luminosity by 0.025, capped at 1.
            c.FillColor = (band % 2 == 0
                ? Accent
                : Accent.WithLuminosity(Math.Min(1f, Accent.GetLuminosity() + 0.025f)));
            // Bands step by 36 but are filled 36.5 wide, so each overlaps the next by half a unit.
            c.FillRectangle(x, 0, 36.5f, r.Height);
            band++;
        }
        c.StrokeColor = Colors.White.WithAlpha(0.22f);
        c.StrokeSize = 1.5f;
        c.DrawRectangle(4, 4, r.Width - 8, r.Height - 8);
        // Circle centred 4 units above the bottom edge with radius 26, so it reaches 22 units past
        // the bottom.
        c.DrawCircle(r.Width / 2, r.Height - 4, 26);
    }

    // نقط تقنية
    private void DrawDots(ICanvas c, RectF r)
    {
        c.FillColor = Accent.WithAlpha(0.06f);
        // 1.4-unit dots on a 5-unit pitch at 6% opacity.
        for (float y = 2; y < r.Height; y += 5)
            for (float x = 2; x < r.Width; x += 5)
                c.FillRectangle(x, y, 1.4f, 1.4f);
    }

    private void DrawBreadboard(ICanvas c, RectF r)
    {
        c.FillColor = Accent.WithAlpha(0.22f);
        for (float x = 16; x < r.Width - 10; x += 12)
        {
            // Columns sit at x = 16, 28, 40 and so on; (int)(x/12) is 5 at x = 64 and 11 at x =
            // 136, so every sixth column is skipped, leaving groups of five holes.
            if (((int)(x / 12)) % 6 == 5) continue;
            c.FillRectangle(x, 8, 3.2f, 3.2f);
            // Two hole rows, at y = 8 and y = 47, both above HeaderHeight.
            c.FillRectangle(x, 47, 3.2f, 3.2f);
        }

        c.FillColor = Colors.White.WithAlpha(0.035f);
        // Dimmer 16-unit dot grid starting 10 units below the header.
        for (float y = HeaderHeight + 10; y < r.Height - 4; y += 16)
        {
            for (float x = 10; x < r.Width - 4; x += 16)
                c.FillRectangle(x, y, 2.4f, 2.4f);
        }

        c.StrokeColor = Accent.WithAlpha(0.25f);
        c.StrokeSize = 1;
        c.DrawLine(0, HeaderHeight, r.Width, HeaderHeight);
    }

    private void DrawDatasheet(ICanvas c, RectF r)
    {
        c.StrokeColor = Colors.White.WithAlpha(0.05f);
        c.StrokeSize = 1;
        for (float y = 80; y < r.Height - 4; y += 22)
            c.DrawLine(0, y, r.Width, y);
        c.StrokeColor = Accent.WithAlpha(0.28f);
        c.DrawLine(r.Width - 54, 0, r.Width - 54, r.Height);

        c.StrokeColor = Accent.WithAlpha(0.35f);
        c.StrokeSize = 1.5f;
        // A thicker line at 54 and a thin one at HeaderHeight (58) form a double rule under the
        // header.
        c.DrawLine(0, 54, r.Width, 54);
        c.StrokeSize = 1;
        c.DrawLine(0, HeaderHeight, r.Width, HeaderHeight);
    }

    private void DrawBlueprint(ICanvas c, RectF r)
    {
        int step = 0;
        for (float x = 0; x < r.Width; x += 14)
        {
            c.StrokeColor = Colors.White.WithAlpha(step % 4 == 0 ? 0.06f : 0.03f);
            c.StrokeSize = 1;
            c.DrawLine(x, 0, x, r.Height);
            step++;
        }
        step = 0;
        for (float y = 0; y < r.Height; y += 14)
        {
            c.StrokeColor = Colors.White.WithAlpha(step % 4 == 0 ? 0.06f : 0.03f);
            c.DrawLine(0, y, r.Width, y);
            step++;
        }

        c.StrokeColor = Accent.WithAlpha(0.45f);
        c.StrokeSize = 1.5f;
        // Each tuple is a corner point plus inward directions; two 14-unit strokes from it form an
        // L bracket, so the top-right corner with dx = -1 draws its horizontal stroke leftward.
        foreach (var (x, y, dx, dy) in new[]
        {
            (12f, 12f, 1, 1), (r.Width - 12, 12, -1, 1), (12f, r.Height - 12, 1, -1), (r.Width - 12, r.Height - 12, -1, -1)
        })
        {
            c.DrawLine(x, y, x + dx * 14, y);
            c.DrawLine(x, y, x, y + dy * 14);
        }

        c.StrokeColor = Accent.WithAlpha(0.30f);
        c.StrokeSize = 1;
        // Box width is 32% of the view, capped at 118; a 300-wide view gives 96, and views wider
        // than about 369 get 118.
        float w = Math.Min(118, r.Width * 0.32f);
        c.DrawRectangle(8, 12, w, 34);
        c.StrokeColor = Accent.WithAlpha(0.30f);
        // Horizontal line at y = 60 with 10-unit vertical ticks at both ends.
        c.DrawLine(16, 60, r.Width - 16, 60);
        c.DrawLine(16, 55, 16, 65);
        c.DrawLine(r.Width - 16, 55, r.Width - 16, 65);
    }
}
