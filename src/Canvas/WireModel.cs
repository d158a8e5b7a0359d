using Microsoft.Maui.Graphics;
using CylaRex.Models;

namespace CylaRex.Canvas;

/// <summary>
/// A wire between two pins, with an orthogonal path computed on demand.
/// </summary>
public class WireModel
{
    public string     Id         { get; } = Guid.NewGuid().ToString();
    public PinPoint?  StartPin   { get; set; }
    public PinPoint?  EndPin     { get; set; }
    public float      DragX      { get; set; }
    public float      DragY      { get; set; }
    public Color      WireColor  { get; set; } = Color.FromArgb("#FF4444");
    public bool       IsSelected { get; set; }

    /// <summary>Route family (VH vs HV) used when no manual bend applies.</summary>
    public WireRouting Routing { get; set; }

    /// <summary>Optional user bend X; used when BendY is also set.</summary>
    public float? BendX { get; set; }

    /// <summary>Optional user bend Y.</summary>
    public float? BendY { get; set; }

    /// <summary>When true, GetPath ignores BendX/BendY.</summary>
    public bool IgnoreManualBend { get; set; }

    /// <summary>Intermediate user waypoints, in order between the pins.</summary>
    public List<PointF> Waypoints { get; set; } = new();

    public bool IsCompleted  => EndPin != null;
    public bool IsInProgress => EndPin == null;

    /// <summary>
    /// While the wire is still being dragged it ends at the pointer position.
    /// </summary>
    public float EndX => IsCompleted ? EndPin!.CanvasX : DragX;
    public float EndY => IsCompleted ? EndPin!.CanvasY : DragY;

    /// <summary>
    /// Ground wires are dark; wires touching a digital pin cycle through vivid signal colours.
    /// </summary>
    public static readonly Color GroundColor = Color.FromArgb("#263238");
    private static readonly Color[] OutputPalette = new[]
    {
        Color.FromArgb("#FF4444"), // red
        Color.FromArgb("#4488FF"), // blue
        Color.FromArgb("#3FB950"), // green
        Color.FromArgb("#FFDD44"), // yellow
        Color.FromArgb("#FF8800"), // orange
        Color.FromArgb("#CC66FF"), // purple
        Color.FromArgb("#44DDDD"), // cyan
        Color.FromArgb("#FFFFFF"), // white
    };

    private static readonly Color[] Palette = new[]
    {
        Color.FromArgb("#FF4444"), // red
        Color.FromArgb("#4488FF"), // blue
        Color.FromArgb("#3FB950"), // green
        Color.FromArgb("#FFDD44"), // yellow
        Color.FromArgb("#FF8800"), // orange
        Color.FromArgb("#CC66FF"), // purple
        Color.FromArgb("#44DDDD"), // cyan
        Color.FromArgb("#FFFFFF"), // white
        Color.FromArgb("#AAAAAA"), // gray
    };
    /// <summary>
    /// Static, so all wires share one rotation and each new digital wire gets the next colour
    /// regardless of which instance completes it.
    /// </summary>
    private static int s_outputColorIdx = 0;

    public PointF[] GetPath()
    {
        // StartPin is required; calling GetPath before it is set throws.
        var sx = StartPin!.CanvasX;
        var sy = StartPin.CanvasY;
        var ex = EndX;
        var ey = EndY;

        var s1x = sx + StartPin.WireExitDX;
        var s1y = sy + StartPin.WireExitDY;
        // An in-progress end has no exit offset, so the route leads straight into the pointer.
        var e1x = ex + (EndPin?.WireExitDX ?? 0);
        var e1y = ey + (EndPin?.WireExitDY ?? 0);

        float routeMidX;
        // A manual bend applies only when both coordinates are set. Only BendX shapes the route,
        // because the middle segment is vertical at routeMidX.
        if (BendX.HasValue && BendY.HasValue && !IgnoreManualBend)
        {
            routeMidX = BendX.Value;
            _ = BendY.Value;
        }
        else
        {
            bool useVerticalBend = Routing switch
            {
                WireRouting.VerticalFirst => true,
                WireRouting.HorizontalFirst => false,
                _ => Math.Abs(e1y - s1y) >= Math.Abs(e1x - s1x),
            };
            routeMidX = useVerticalBend ? s1x : e1x;
        }

        var baseSegs = new[]
        {
            new PointF(sx, sy),
            new PointF(s1x, s1y),
            new PointF(routeMidX, s1y),
            new PointF(routeMidX, e1y),
            new PointF(e1x, e1y),
            new PointF(ex, ey),
        };

        // Points closer than 0.5 px to the previous kept point are dropped, so zero exit offsets
        // or aligned pins do not produce zero-length segments.
        var compact = new List<PointF>(6) { baseSegs[0] };
        for (var i = 1; i < baseSegs.Length; i++)
        {
            var p = compact[^1];
            if (Math.Abs(baseSegs[i].X - p.X) > 0.5f || Math.Abs(baseSegs[i].Y - p.Y) > 0.5f)
                compact.Add(baseSegs[i]);
        }
        return compact.ToArray();
    }

    /// <summary>Canvas position of the editable bend anchor (inner routing corner).</summary>
    public PointF GetBendHandlePos()
    {
        var sx = StartPin!.CanvasX;
        var sy = StartPin.CanvasY;
        var ex = EndX;
        var ey = EndY;
        var s1x = sx + StartPin.WireExitDX;
        var s1y = sy + StartPin.WireExitDY;
        var e1x = ex + (EndPin?.WireExitDX ?? 0);
        var e1y = ey + (EndPin?.WireExitDY ?? 0);
        // This uses the automatic rule even when Routing is set explicitly, so the handle can sit
        // apart from the corner GetPath draws.
        bool vertFirst = Math.Abs(e1y - s1y) >= Math.Abs(e1x - s1x);
        return new PointF(BendX ?? (vertFirst ? s1x : e1x),
                          BendY ?? (vertFirst ? e1y : s1y));
    }

    public void Complete(PinPoint target)
    {
        EndPin = target;

        // Wire based on the PAIR, not just the source. Ground = dark always.
        if (StartPin!.Role == PinRole.Ground || target.Role == PinRole.Ground)
        {
            WireColor = GroundColor;
        }
        else if (StartPin.Role == PinRole.Digital || target.Role == PinRole.Digital)
        {
            // Any wire involving a digital pin cycles through vivid signal colours.
            WireColor = OutputPalette[s_outputColorIdx % OutputPalette.Length];
            s_outputColorIdx++;
        }
        else
        {
            // Analog wires are light gray; other roles get orange.
            WireColor = StartPin.Role == PinRole.Analog ? Color.FromArgb("#CCCCCC") : Color.FromArgb("#FF8800");
        }
    }

    /// <summary>
    /// The current colour may be outside Palette, for example ground or a custom colour. The
    /// nearest palette entry by RGB distance is chosen, and the wire moves to the next entry after
    /// it.
    /// </summary>
    public void CycleColor()
    {
        int cur = 0;
        float best = float.MaxValue;
        for (int i = 0; i < Palette.Length; i++)
        {
            var c = Palette[i];
            float d = MathF.Abs(c.Red - WireColor.Red) + MathF.Abs(c.Green - WireColor.Green) + MathF.Abs(c.Blue - WireColor.Blue);
            if (d < best) { best = d; cur = i; }
        }
        WireColor = Palette[(cur + 1) % Palette.Length];
    }
}
