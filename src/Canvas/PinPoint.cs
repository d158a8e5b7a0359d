using Microsoft.Maui.Graphics;
using CylaRex.Models;

namespace CylaRex.Canvas;

/// <summary>
/// A single pin on a board image. Coordinates are canvas pixels.
/// </summary>
public class PinPoint
{
    public float    CanvasX    { get; set; }
    public float    CanvasY    { get; set; }
    public string   PinName    { get; set; } = string.Empty;
    public PinRole  Role       { get; set; } = PinRole.Digital;
    public Pin?     ModelPin   { get; set; }
    public bool     IsConnected { get; set; }
    public bool     IsHovered  { get; set; }

    // How far the wire started from this pin should extend outward before turning.
    public float WireExitDY { get; set; }
    public float WireExitDX { get; set; }

    public PointF Position => new PointF(CanvasX, CanvasY);

    // Bigger radius so a finger has room to pick a pin on a touchscreen.
    public bool HitTest(float x, float y, float radius = 22f) =>
        MathF.Sqrt(MathF.Pow(x - CanvasX, 2) + MathF.Pow(y - CanvasY, 2)) <= radius;
}
