namespace CylaRex.Views;

// Metal pins along a board card's bottom edge: evenly spaced bars, centred across the width,
// with the pin count derived from the available width (at least two).
public sealed class ChipPinsView : Microsoft.Maui.Controls.GraphicsView, Microsoft.Maui.Graphics.IDrawable
{
    public static readonly Microsoft.Maui.Controls.BindableProperty PinColorProperty =
        Microsoft.Maui.Controls.BindableProperty.Create(nameof(PinColor), typeof(Microsoft.Maui.Graphics.Color), typeof(ChipPinsView),
            Microsoft.Maui.Graphics.Color.FromArgb("#9AA1AB"),
            Microsoft.Maui.Controls.BindingMode.OneWay,
            propertyChanged: (b,_,_) => ((ChipPinsView)b).Invalidate());

    public Microsoft.Maui.Graphics.Color PinColor
    {
        get => (Microsoft.Maui.Graphics.Color)GetValue(PinColorProperty);
        set => SetValue(PinColorProperty, value);
    }

    public ChipPinsView()
    {
        Drawable = this;
        InputTransparent = true;
        BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
        HeightRequest = 7d; // leg band below the card
    }

    public void Draw(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF r)
    {
        canvas.FillColor = PinColor;
        const float w = 5f, period = 12f; // bar width, bar pitch
        // Keeps an 8px margin each side before fitting pins at a 12px pitch; a 100px width gives
        // (100 - 16) / 12 = 7 pins, and anything narrower than 40px still draws two.
        int count = System.Math.Max(2, (int)((r.Width - 2 * 8f) / period));
        // Centres the span from the first bar's left edge to the last bar's right edge, so with
        // two pins on a 20px width x0 = (20 - 12 - 5) / 2 = 1.5; narrow widths can push x0
        // negative.
        float x0 = (r.Width - (count - 1) * period - w) / 2f; // centre the run
        for (int i = 0; i < count; i++) canvas.FillRectangle(x0 + i * period, 0f, w, r.Height);
    }
}
