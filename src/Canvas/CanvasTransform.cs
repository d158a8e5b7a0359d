using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas;

/// <summary>
/// Pure mapping between simulation-world coordinates and screen/device coordinates.
/// <c>World = (Screen - Offset) / Scale</c> and its inverse, <c>Screen = World * Scale + Offset</c>.
/// No Maui Graphics or input types beyond plain <see cref="PointF"/>.
/// </summary>
public sealed class CanvasTransform
{
    public const float MinScale = 0.2f;
    public const float MaxScale = 5f;

    public float Scale { get; private set; } = 1f;
    public float OffsetX { get; private set; }
    public float OffsetY { get; private set; }

    public PointF ScreenToWorld(float sx, float sy)
        => new((sx - OffsetX) / Scale, (sy - OffsetY) / Scale);

    public PointF WorldToScreen(float wx, float wy)
        => new(wx * Scale + OffsetX, wy * Scale + OffsetY);

    /// <summary>Zooms so the world point currently under (<paramref name="screenX"/>,
    /// <paramref name="screenY"/>) stays under it, clamping the target scale.</summary>
    public void ZoomAt(float screenX, float screenY, float newScale)
    {
        // Non-finite input is ignored outright, so NaN never reaches the stored state.
        if (!float.IsFinite(newScale) || !float.IsFinite(screenX) || !float.IsFinite(screenY))
        {
            return;
        }
        // Clamping before computing the ratio keeps the anchor point fixed even when the requested
        // scale is out of range.
        newScale = Math.Clamp(newScale, MinScale, MaxScale);
        // Scale is never zero because it starts at 1 and is always clamped to at least MinScale,
        // so this division is defined.
        float k = newScale / Scale;
        // Example: Scale 1 to 2 at screenX 100 with OffsetX 0 gives k = 2 and OffsetX = -100, so
        // world 100 stays at screen 100.
        OffsetX = screenX - k * (screenX - OffsetX);
        OffsetY = screenY - k * (screenY - OffsetY);
        Scale = newScale;
    }

    public void Pan(float newOffsetX, float newOffsetY)
    {
        if (!float.IsFinite(newOffsetX) || !float.IsFinite(newOffsetY))
        {
            return;
        }
        OffsetX = newOffsetX;
        OffsetY = newOffsetY;
    }

    public void Reset()
    {
        Scale = 1f;
        OffsetX = 0f;
        OffsetY = 0f;
    }

    public void Set (float offsetX, float offsetY, float scale)
    {
        if (!float.IsFinite(offsetX) || !float.IsFinite(offsetY) || !float.IsFinite(scale))
        {
            return;
        }
        // Offsets are taken as given; only the scale is clamped.
        Scale = Math.Clamp(scale, MinScale, MaxScale);
        OffsetX = offsetX;
        OffsetY = offsetY;
    }
}
