/*
 * Abstract base for a canvas component: it keeps a pixel position and size, flags for selection,
 * dragging and danger, and a list of pins whose positions subclasses compute. Assigning X or Y
 * calls the subclass's UpdatePinPositions, so pins follow the body. Dragging keeps the pointer's
 * grab offset and snaps the body to a 20-pixel grid on release. SwitchDisplayMode saves and zeroes
 * each pin's wire-exit offsets before the subclass lays pins out for schematic mode, then restores
 * them and recomputes positions when switching back. Protected helpers draw schematic boxes,
 * circles, stubs and role-coloured dots, and spread pins along edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas;

/// <summary>
/// Base class for all draggable, selectable canvas components.
/// </summary>
public abstract class CanvasComponent
{
    /// <summary>
    /// Each instance gets a new GUID string when it is constructed, and nothing in this class can
    /// change it afterwards.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString();
    public string Label { get; protected set; } = string.Empty;
    public float X
    {
        get => _x;
        // Every assignment recomputes pins, so setting X and then Y runs UpdatePinPositions twice.
        set { _x = value; UpdatePinPositions(); }
    }
    public float Y
    {
        get => _y;
        set { _y = value; UpdatePinPositions(); }
    }
    /// <summary>
    /// The 80 by 80 default can be changed by subclasses, but assigning W or H does not call
    /// UpdatePinPositions the way X and Y do.
    /// </summary>
    public float W { get; protected set; } = 80;
    public float H { get; protected set; } = 80;
    public bool IsSelected { get; set; }
    public bool IsDragging { get; set; }
    public bool IsDanger { get; set; }
    /// <summary>Id of the engine part this view draws; the controller sets it on registering.</summary>
    public string ComponentId { get; internal set; } = string.Empty;
    /// <summary>Top-left corner in centimetres.</summary>
    public PointF MetricPosition => new(X / CanvasController.PxPerCm, Y / CanvasController.PxPerCm);

    private float _x, _y;
    /// <summary>
    /// Offset from the body's top-left corner to the point where the drag began. BeginDrag sets it
    /// and MoveDrag reads it.
    /// </summary>
    private float _dragOffX, _dragOffY;

    public List<PinPoint> Pins { get; } = [];

    // ── Drag support ──────────────────────────────────────────────────────

    public void BeginDrag(float tx, float ty)
    {
        IsDragging = true;
        // Storing the offset keeps the body from jumping to the pointer: a body at (100,40)
        // grabbed at (130,70) stores (30,30), so a MoveDrag to (200,150) puts the corner at
        // (170,120).
        _dragOffX = tx - X;
        _dragOffY = ty - Y;
    }

    public void MoveDrag(float tx, float ty)
    {
        // Both assignments go through the property setters, so pins follow on every move.
        X = tx - _dragOffX;
        Y = ty - _dragOffY;
    }

    public void EndDrag()
    {
        IsDragging = false;
        // The snap uses MathF.Round's default to-even rounding, so values exactly halfway between
        // grid lines go to the even multiple: 173 gives 180, 30 gives 40, and 50 also gives 40.
        X = MathF.Round(X / 20f) * 20f;
        Y = MathF.Round(Y / 20f) * 20f;
    }

    // ── Hit testing ───────────────────────────────────────────────────────

    public bool HitBody(float x, float y) =>
        x >= X && x <= X + W && y >= Y && y <= Y + H;

    /// <summary>
    /// Hit test with padding around the body so users don't have to
    /// click pixel-perfectly on thin or small footprints.
    /// </summary>
    public bool HitBodyPadded(float x, float y, float pad) =>
        x >= X - pad && x <= X + W + pad && y >= Y - pad && y <= Y + H + pad;

    /// <summary>
    /// The value 22 is passed to each pin's HitTest. If several pins match, the first in list order
    /// wins, and null means no pin matched.
    /// </summary>
    public PinPoint? HitPin(float x, float y) =>
        Pins.FirstOrDefault(p => p.HitTest(x, y, 22f));

    /// <summary>
    /// Override in tall components (LCD) to make only a thin top strip draggable.
    /// </summary>
    public virtual bool HitDragHandle(float x, float y) => false;

    // ── Display mode switching ────────────────────────────────────────────

    private readonly Dictionary<PinPoint, float> _wireExitDYBackup = new();
    /// <summary>
    /// The backups are keyed by pin instance, so only pins that existed when schematic mode began
    /// can be restored.
    /// </summary>
    private readonly Dictionary<PinPoint, float> _wireExitDXBackup = new();

    public void SwitchDisplayMode(DisplayMode mode)
    {
        if (mode == DisplayMode.Schematic)
        {
            // Save wire exit directions
            _wireExitDYBackup.Clear();
            _wireExitDXBackup.Clear();
            foreach (var pin in Pins)
            {
                _wireExitDYBackup[pin] = pin.WireExitDY;
                _wireExitDXBackup[pin] = pin.WireExitDX;

                // while in schematic mode, orient pins exactly toward the body
                // without any dynamic wire-exit shifting.
                pin.WireExitDY = 0;
                // Zeroing happens before ApplySchematicPinPositions, so an override starts from no
                // shift and sets only the exits it needs.
                pin.WireExitDX = 0;
            }
            ApplySchematicPinPositions();
        }
        else
        {
            foreach (var pin in Pins)
            {
                // A pin with no saved entry keeps its current offsets.
                if (_wireExitDYBackup.TryGetValue(pin, out var dy))
                    pin.WireExitDY = dy;
                if (_wireExitDXBackup.TryGetValue(pin, out var dx))
                    pin.WireExitDX = dx;
            }
            _wireExitDYBackup.Clear();
            _wireExitDXBackup.Clear();
            // This replaces the schematic layout with the subclass's normal pin positions, using
            // the restored exit offsets.
            UpdatePinPositions();
        }
    }

    /// <summary>
    /// Override to reposition pins for schematic mode.
    /// Default implementation does nothing; subclasses set pin approach directions
    /// so their wires point toward the component body under orthogonal routing.
    /// </summary>
    public virtual void ApplySchematicPinPositions() { }

    // ── Schematic drawing ─────────────────────────────────────────────────

    public virtual void DrawSchematic(ICanvas canvas) => Draw(canvas);

    protected void DrawIcBox(ICanvas canvas, string label)
    {
        // The box is inset 15% on each side and 10% top and bottom. For an 80 by 80 body that is
        // 12 and 8 pixels, giving a 56 by 64 box. DrawPinStubsAndDots uses the same fractions, so
        // stubs end on this outline.
        float bx = X + W * 0.15f, by = Y + H * 0.1f;
        float bw = W * 0.7f, bh = H * 0.8f;

        canvas.FillColor = Colors.White;
        canvas.StrokeColor = Colors.Black;
        canvas.StrokeSize = 1.5f;
        canvas.FillRectangle(bx, by, bw, bh);
        canvas.DrawRectangle(bx, by, bw, bh);

        canvas.FontColor = Colors.Black;
        canvas.FontSize = 9;
        canvas.DrawString(label, bx, by, bw, bh, HorizontalAlignment.Center, VerticalAlignment.Center);

        // Stubs and dots are drawn after the box so they sit on top of its fill.
        DrawPinStubsAndDots(canvas, showLabels: true);
    }

    protected void DrawCircleSymbol(ICanvas canvas, string label)
    {
        float cx = X + W / 2f, cy = Y + H / 2f;
        // The radius is 38% of the smaller side, 30.4 pixels for an 80 by 80 body.
        float r = MathF.Min(W, H) * 0.38f;

        canvas.StrokeColor = Colors.Black;
        canvas.StrokeSize = 1.5f;
        canvas.FillColor = Colors.White;
        canvas.FillEllipse(cx - r, cy - r, r * 2, r * 2);
        canvas.DrawEllipse(cx - r, cy - r, r * 2, r * 2);

        canvas.FontColor = Colors.Black;
        canvas.FontSize = 12;
        canvas.DrawString(label, cx - r, cy - r, r * 2, r * 2, HorizontalAlignment.Center, VerticalAlignment.Center);

        // Stubs still end at the rectangle edges used by DrawIcBox, not at the circle.
        DrawPinStubsAndDots(canvas, showLabels: false);
    }

    /// <summary>
    /// Draws the thin stub lines from each pin to the nearest body edge,
    /// then draws the dot. Labels shown for LCD/I²C-style packages where
    /// there are enough pins to warrant it.
    /// </summary>
    protected void DrawPinStubsAndDots(ICanvas canvas, bool showLabels = true)
    {
        float bodyL = X + W * 0.15f, bodyR = X + W * 0.85f;
        float bodyT = Y + H * 0.1f, bodyB = Y + H * 0.9f;
        // This is half the box width less 4 pixels, which is 24 pixels for an 80-wide body.
        float labelMaxW = (W * 0.7f / 2f) - 4;

        canvas.StrokeSize = 1;
        foreach (var pin in Pins)
        {
            canvas.StrokeColor = Colors.Black;

            // A pin counts as left or right only if it lies within the body's vertical span plus 2
            // pixels, and as top or bottom only within the horizontal span. The sides are tested
            // in the order left, right, top, bottom, so a pin inside both spans gets a horizontal
            // stub. A pin inside neither gets no stub but still gets its dot.
            bool onLeft = pin.CanvasX <= X + W * 0.5f && pin.CanvasY >= bodyT - 2 && pin.CanvasY <= bodyB + 2;
            bool onRight = pin.CanvasX >= X + W * 0.5f && pin.CanvasY >= bodyT - 2 && pin.CanvasY <= bodyB + 2;
            bool onTop = pin.CanvasY <= Y + H * 0.5f && pin.CanvasX >= bodyL - 2 && pin.CanvasX <= bodyR + 2;
            bool onBot = pin.CanvasY >= Y + H * 0.5f && pin.CanvasX >= bodyL - 2 && pin.CanvasX <= bodyR + 2;

            if (onLeft)
                canvas.DrawLine(pin.CanvasX, pin.CanvasY, bodyL, pin.CanvasY);
            else if (onRight)
                canvas.DrawLine(pin.CanvasX, pin.CanvasY, bodyR, pin.CanvasY);
            else if (onTop)
                canvas.DrawLine(pin.CanvasX, pin.CanvasY, pin.CanvasX, bodyT);
            else if (onBot)
                canvas.DrawLine(pin.CanvasX, pin.CanvasY, pin.CanvasX, bodyB);

            // Pin role colour
            canvas.FillColor = SchematicPinColor(pin.Role);
            // The dot is 7 pixels across, centred on the pin.
            canvas.FillEllipse(pin.CanvasX - 3.5f, pin.CanvasY - 3.5f, 7, 7);

            // Hover ring
            if (pin.IsHovered)
            {
                canvas.StrokeColor = Color.FromArgb("#0066CC");
                canvas.StrokeSize = 2;
                canvas.DrawEllipse(pin.CanvasX - 10, pin.CanvasY - 10, 20, 20);
                // The stroke size is reset so the next pin's stub is drawn 1 pixel wide.
                canvas.StrokeSize = 1;
            }

            // Pin label
            if (showLabels)
            {
                // Only left and right pins get labels. Right labels are right-aligned in a box
                // that starts at the body's horizontal centre.
                canvas.FontColor = Color.FromArgb("#222222");
                canvas.FontSize = 7;
                if (onLeft)
                    canvas.DrawString(pin.PinName, bodyL + 2, pin.CanvasY - 5, labelMaxW, 11,
                        HorizontalAlignment.Left, VerticalAlignment.Center);
                else if (onRight)
                    canvas.DrawString(pin.PinName, X + W / 2f, pin.CanvasY - 5, labelMaxW - 2, 11,
                        HorizontalAlignment.Right, VerticalAlignment.Center);
            }
        }
    }

    /// <summary>Draw only the colour-coded dots on each pin (no body outline).</summary>
    protected void DrawPinDotsOnly(ICanvas canvas)
    {
        // Draws the same dot and hover ring as DrawPinStubsAndDots, with no stubs or labels.
        foreach (var pin in Pins)
        {
            canvas.FillColor = SchematicPinColor(pin.Role);
            canvas.FillEllipse(pin.CanvasX - 3.5f, pin.CanvasY - 3.5f, 7, 7);
            if (pin.IsHovered)
            {
                canvas.StrokeColor = Color.FromArgb("#0066CC");
                canvas.StrokeSize = 2;
                canvas.DrawEllipse(pin.CanvasX - 10, pin.CanvasY - 10, 20, 20);
            }
        }
    }

    /// <summary>
    /// Any role other than Power, Ground or Analog falls through to the blue default.
    /// </summary>
    protected static Color SchematicPinColor(PinRole role) => role switch
    {
        PinRole.Power => Color.FromArgb("#CC0000"),
        PinRole.Ground => Colors.Black,
        PinRole.Analog => Color.FromArgb("#CC6600"),
        _ => Color.FromArgb("#0055BB")
    };

    /// <summary>Apply standard 2-pin positions (left + right).</summary>
    protected void ApplyTwoTerminalPins()
    {
        // With fewer than two pins nothing changes. Pins after the second are left alone, and
        // WireExitDY is never touched.
        if (Pins.Count < 2) return;
        Pins[0].CanvasX = X;
        Pins[0].CanvasY = Y + H / 2f;
        Pins[0].WireExitDX = -35f;
        Pins[1].CanvasX = X + W;
        Pins[1].CanvasY = Y + H / 2f;
        Pins[1].WireExitDX = 35f;
    }

    /// <summary>Apply standard 3-pin sensor positions: VCC/GND on left, SIG on right.</summary>
    protected void ApplyThreePinSensorLayout(string vccName, string gndName, string sigName)
    {
        // Pins are found by exact name, taking the first match, and a missing name leaves that pin
        // alone. VCC goes one third of the way down the left edge, GND two thirds down, and SIG
        // midway down the right edge.
        var vcc = Pins.FirstOrDefault(p => p.PinName == vccName);
        var gnd = Pins.FirstOrDefault(p => p.PinName == gndName);
        var sig = Pins.FirstOrDefault(p => p.PinName == sigName);
        if (vcc != null) { vcc.CanvasX = X; vcc.CanvasY = Y + H * 0.33f; vcc.WireExitDX = -35f; }
        if (gnd != null) { gnd.CanvasX = X; gnd.CanvasY = Y + H * 0.67f; gnd.WireExitDX = -35f; }
        if (sig != null) { sig.CanvasX = X + W; sig.CanvasY = Y + H * 0.5f; sig.WireExitDX = 35f; }
    }

    protected static void DistributePinsVertically(List<PinPoint> pins,
        float edgeX, float topY, float totalH, float wireExitDX = 0)
    {
        if (pins.Count == 0) return;
        // Dividing by count plus one leaves an equal gap at each end: three pins over 80 pixels
        // are spaced 20 apart, at topY plus 20, 40 and 60.
        float spacing = totalH / (pins.Count + 1);
        for (int i = 0; i < pins.Count; i++)
        {
            pins[i].CanvasX = edgeX;
            pins[i].CanvasY = topY + spacing * (i + 1);
            pins[i].WireExitDX = wireExitDX;
        }
    }

    /// <summary>
    /// Spread the pins evenly along a horizontal edge, left to right.
    /// </summary>
    protected static void DistributePinsHorizontally(List<PinPoint> pins,
        float leftX, float edgeY, float totalW, float wireExitDY = 0)
    {
        if (pins.Count == 0) return;
        float spacing = totalW / (pins.Count + 1);
        for (int i = 0; i < pins.Count; i++)
        {
            // This uses the same count-plus-one spacing along the horizontal edge, and sets only
            // WireExitDY.
            pins[i].CanvasX = leftX + spacing * (i + 1);
            pins[i].CanvasY = edgeY;
            pins[i].WireExitDY = wireExitDY;
        }
    }

    /// <summary>
    /// Shorthand for Color.FromArgb on a hex string.
    /// </summary>
    protected static Color C(string hex) => Color.FromArgb(hex);

    /// <summary>
    /// Called from the X and Y setters and when leaving schematic mode. It must position every pin
    /// from the current X, Y, W and H.
    /// </summary>
    protected abstract void UpdatePinPositions();
    public abstract void Draw(ICanvas canvas);
}
