namespace CylaRex.Views;

/// <summary>
/// Draws an image clipped to a filled circle that hugs its own bounds,
/// with an optional background fill and an optional outer ring.
/// </summary>
public class CircleImageDrawable : Microsoft.Maui.Graphics.IDrawable
{
    public Microsoft.Maui.Graphics.IImage? Image { get; set; }
    public Microsoft.Maui.Graphics.Color? Background { get; set; }
    public bool Fill { get; set; } = true;
    public Microsoft.Maui.Graphics.Color RingColor { get; set; } = Microsoft.Maui.Graphics.Color.FromArgb("#C9A227");
    public float RingWidth { get; set; } = 2.5f;

    public void Draw(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF rect)
    {
        // The circle's diameter is the shorter side, so a non-square rect gets a centred circle
        // and a zero or negative size draws nothing.
        float d = System.MathF.Min(rect.Width, rect.Height);
        if (d <= 0) return;
        float cx = rect.Center.X, cy = rect.Center.Y, r = d / 2f;

        var clip = new Microsoft.Maui.Graphics.PathF();
        clip.AppendCircle(cx, cy, r); // full-bounds circle; the ring frames it

        canvas.SaveState();
        canvas.ClipPath(clip);
        if (Background is { } bg) { canvas.FillColor = bg; canvas.FillCircle(cx, cy, r); }
        if (Image is { Width: > 0, Height: > 0 } img)
        {
            // Fill covers the whole circle and crops the overflow, otherwise the whole image fits
            // inside it with its diagonal on the circle; a 200x100 image in an 80px circle scales
            // by 0.8 to 160x80 when filling, or by about 0.36 to about 72x36 when fitting.
            float scale = Fill ? System.MathF.Max(d / img.Width, d / img.Height)
                               : d / System.MathF.Sqrt(img.Width * img.Width + img.Height * img.Height);
            float w = img.Width * scale, h = img.Height * scale;
            canvas.DrawImage(img, cx - w / 2f, cy - h / 2f, w, h);
        }
        // Restoring before the ring keeps the stroke outside the clip, so the ring's outer half is
        // not cut off.
        canvas.RestoreState();

        // Pulls the radius in by half the stroke so the ring's outer edge lies on the bounds
        // circle and is not clipped by the view.
        if (RingWidth > 0f) { canvas.StrokeColor = RingColor; canvas.StrokeSize = RingWidth; canvas.DrawCircle(cx, cy, r - RingWidth / 2f); }
    }
}
