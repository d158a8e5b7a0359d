namespace CylaRex.Views;

public partial class ClassroomPage : ContentPage
{
    // ── Shared widget factory ────────────────────────────────────────────────
    internal static Button Btn(string text, string bg, string? fg = null) =>
        new()
        {
            Text = text,
            BackgroundColor = Color.FromArgb(bg),
            TextColor = fg == null ? Colors.White : Color.FromArgb(fg),
            FontSize = 11,
            CornerRadius = 9,
            WidthRequest = 46, HeightRequest = 38,
            Padding = new Thickness(0),
        };
}

/// <summary>Orange sensor-cup bracket: 4 stacked object slots, L-shaped
/// connectors to a clamp row, a vertical connector and the sensor tip.
/// Only the colour is bindable; otherwise it just draws.</summary>
public sealed class CupBracketView : GraphicsView, IDrawable
{
    public static readonly BindableProperty ColorProperty =
        BindableProperty.Create(nameof(Color), typeof(Color), typeof(CupBracketView),
            Colors.Orange, propertyChanged: (b, _, _) => ((CupBracketView)b).Invalidate());

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    /// <summary>
    /// Input passes through, so these widgets never block taps on controls beneath them.
    /// </summary>
    public CupBracketView() { Drawable = this; InputTransparent = true; }

    public void Draw(ICanvas canvas, RectF r)
    {
        float w = r.Width, h = r.Height;
        // Below 40 wide or 30 tall nothing is drawn, so very small layouts render as blank rather
        // than as crowded shapes.
        if (w < 40 || h < 30) return;

        // Slot width is capped at 30 but shrinks to 26% of the width on narrow views; at w=100 it
        // is 26.
        float slotW = Math.Min(30f, w * 0.26f);   // object slot (right column)
        float slotH = Math.Max(6f, h * 0.11f);
        // Slot centres sit at fixed fractions of the height, so the stack scales with the view
        // instead of using fixed spacing.
        float[] slotYs = { h * 0.12f, h * 0.37f, h * 0.63f, h * 0.88f };
        float slotX = w - slotW;

        // 4 stacked object slots, front-most (first) bolder.
        for (int i = 0; i < 4; i++)
        {
            canvas.FillColor = Color.WithAlpha(i == 0 ? 0.95f : 0.35f);
            canvas.FillRectangle(slotX, slotYs[i] - slotH / 2, slotW, slotH);
        }

        // L-bracket connector: from each slot, outward then to the clamp row.
        canvas.StrokeColor = Color.WithAlpha(0.6f);
        canvas.StrokeSize = 1.6f;
        canvas.StrokeLineCap = LineCap.Round;
        float clampW = w * 0.56f;                  // L corner x
        float rowX = w * 0.30f;                    // clamp row x
        float[] rowYs = new float[2];
        for (int g = 0; g < 2; g++)
        {
            // Slots pair up as (0,1) and (2,3); each pair joins at one L corner whose midpoint
            // feeds the clamp row.
            float topY = slotYs[g * 2], botY = slotYs[g * 2 + 1];
            canvas.DrawLine(slotX, topY, clampW, topY);
            canvas.DrawLine(slotX, botY, clampW, botY);
            canvas.DrawLine(clampW, topY, clampW, botY);
            rowYs[g] = (topY + botY) / 2;
            canvas.DrawLine(clampW, rowYs[g], rowX, rowYs[g]);
        }
        canvas.DrawLine(rowX, rowYs[0], rowX, rowYs[1]);

        // Sensor tip.
        canvas.StrokeColor = Color.WithAlpha(0.95f);
        canvas.StrokeSize = 2.2f;
        // The tip starts at half height, between the two row midpoints, so it meets the vertical
        // connector for any height.
        canvas.DrawLine(rowX, h / 2, w * 0.13f, h / 2);
    }
}

/// <summary>Thin dashed line: vertical when the view is at least as tall as it
/// is wide, horizontal otherwise. Pure graphics.</summary>
public sealed class DashLineView : GraphicsView, IDrawable
{
    public static readonly BindableProperty ColorProperty =
        BindableProperty.Create(nameof(Color), typeof(Color), typeof(DashLineView),
            Colors.Black, propertyChanged: (b, _, _) => ((DashLineView)b).Invalidate());

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public DashLineView() { Drawable = this; InputTransparent = true; }

    public void Draw(ICanvas canvas, RectF r)
    {
        canvas.FillColor = Color;
        if (r.Height >= r.Width)
        {
            // Vertical dashed segment.
            float cx = r.Width / 2;
            // Dashes repeat every 8 units, 4 long; the last one is clipped to the remaining
            // height, so a 10-tall view draws 0–4 and 8–10.
            for (float y = 0; y < r.Height; y += 8)
                canvas.FillRectangle(cx - 0.8f, y, 1.6f, Math.Min(4, r.Height - y));
            return;
        }

        // Horizontal dashed segment.
        float cy = r.Height / 2;
        for (float x = 0; x < r.Width; x += 8)
            canvas.FillRectangle(x, cy - 0.8f, Math.Min(4, r.Width - x), 1.6f);
    }
}
