/*
 * Renders a servo model on the canvas and animates its horn toward the model's angle. Each Draw
 * call moves the private _displayAngle a fixed fraction of the remaining gap toward Model.Angle,
 * so the sweep speed depends on how often the canvas redraws. The arc, the horn and the readout
 * all use this smoothed value rather than the raw angle. Pins are built in the order signal, VCC,
 * GND, and the two position methods index them by that order. Angles become screen points through
 * negated radians, so 0° points right, 90° up and 180° left.
 */
using CylaRex.Canvas.Components;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

/// <summary>
/// Canvas representation of a Servo Motor.
/// 3 pins: Signal (red), VCC (orange), GND (gray).
/// </summary>
public class ServoComponent : CanvasComponent
{
    /// <summary>
    /// Source of IsActive and Angle, read on every Draw, and of the ModelPin each canvas pin is
    /// bound to.
    /// </summary>
    public readonly ServoMotor Model;

    // Animated display angle for smooth visual interpolation
    private float _displayAngle    = 0f;
    /// <summary>
    /// _displayAngle persists between Draw calls and carries the animation. _prevTargetAngle holds
    /// the model angle from the latest Draw; Draw assigns it before drawing the faint line, so that
    /// line points at the angle the horn is heading toward.
    /// </summary>
    private float _prevTargetAngle = 0f;

    /// <summary>
    /// Size is set before BuildPins because the pin coordinates come from X, Y, W and H. With the
    /// defaults the signal pin sits at (300, 232).
    /// </summary>
    public ServoComponent(ServoMotor model, float x = 300f, float y = 200f)
    {
        Model = model;
        Label = "Servo";
        W     = 76f;
        H     = 64f;
        X     = x;
        Y     = y;
        BuildPins();
    }

    /// <summary>
    /// The list is cleared first, so calling this again does not duplicate pins. For W = 76, VCC
    /// and GND both sit at x offset 54.72, on the top and bottom edges above and below the shaft.
    /// </summary>
    private void BuildPins()
    {
        Pins.Clear();
        Pins.Add(new PinPoint { PinName = "Signal", Role = PinRole.Digital, ModelPin = Model.Signal, CanvasX = X,              CanvasY = Y + H / 2f }); // left side
        Pins.Add(new PinPoint { PinName = "VCC",    Role = PinRole.Power,   ModelPin = Model.VCC,    CanvasX = X + W * 0.72f, CanvasY = Y         }); // top edge
        Pins.Add(new PinPoint { PinName = "GND",    Role = PinRole.Ground,  ModelPin = Model.GND,    CanvasX = X + W * 0.72f, CanvasY = Y + H     }); // bottom edge
    }

    /// <summary>
    /// Mirrors the coordinates in BuildPins, so the two must be edited together. It returns
    /// unchanged when fewer than three pins exist, because indexes 0 to 2 assume the full set.
    /// </summary>
    protected override void UpdatePinPositions()
    {
        if (Pins.Count < 3) return;
        Pins[0].CanvasX = X;            Pins[0].CanvasY = Y + H / 2f;
        Pins[1].CanvasX = X + W * 0.72f; Pins[1].CanvasY = Y;
        Pins[2].CanvasX = X + W * 0.72f; Pins[2].CanvasY = Y + H;
    }

    // =========================================================================
    // PHYSICAL VIEW
    // =========================================================================
    public override void Draw(ICanvas cv)
    {
        bool active  = Model.IsActive;
        float curAngle = Model.Angle;

        // Smooth interpolation of display angle toward target
        float delta = curAngle - _displayAngle;
        // Each frame closes 18 percent of the remaining gap. Heading from 0 to 90, the display
        // reads 16.2, then about 29.5. Once within 0.3° it snaps to the target, so it never creeps
        // indefinitely.
        if (MathF.Abs(delta) > 0.3f)
            _displayAngle += delta * 0.18f; // lerp speed
        else
            _displayAngle = curAngle;

        // Uses the delta measured before this frame's step, so it is true while the display was
        // more than 1° behind. It thickens the outlines and enables the target line and the ring
        // glow.
        bool tracking = MathF.Abs(delta) > 1f;
        _prevTargetAngle = curAngle;

        Color bodyColor    = Color.FromArgb("#2A3A4A");
        Color accent       = active ? Color.FromArgb("#58A6FF") : Color.FromArgb("#3A4A5A");

        // Servo body
        cv.FillColor = Color.FromArgb("#080A10"); cv.FillRoundedRectangle(X + 3, Y + 3, W * 0.76f, H, 6);
        // The body covers the shadow drawn just above, which is offset by 3 px and leaves a dark
        // lower-right edge. Both take 76 percent of W; the remaining width holds the shaft
        // overhang and the wire tail.
        cv.FillColor = bodyColor;                  cv.FillRoundedRectangle(X,     Y,     W * 0.76f, H, 6);
        cv.StrokeColor = tracking ? accent.WithAlpha(0.9f) : accent; cv.StrokeSize = tracking ? 2f : 1.5f;
        cv.DrawRoundedRectangle(X, Y, W * 0.76f, H, 6);

        // Shaft
        float shaftX  = X + W * 0.76f - 2;
        // The shaft centre sits at mid-height, 2 px inside the body's right edge. The arc, ticks
        // and horn are all drawn around this point.
        float shaftCY = Y + H / 2f;
        float sR      = 11f;

        cv.FillColor = Color.FromArgb("#505060"); cv.FillEllipse(shaftX - sR, shaftCY - sR, sR * 2, sR * 2);
        cv.StrokeColor = tracking ? accent : Color.FromArgb("#707080"); cv.StrokeSize = tracking ? 1.5f : 1f;
        cv.DrawEllipse(shaftX - sR, shaftCY - sR, sR * 2, sR * 2);

        // Angle arc indicator
        float arcR = 19f;
        // Background arc (0-180 degrees)
        cv.StrokeColor = Color.FromArgb("#2A3050"); cv.StrokeSize = 3f;
        // Under the negated-angle convention, the span 0 to 180 traces the upper half circle from
        // the right side, over the top, to the left side.
        DrawArc(cv, shaftX, shaftCY, arcR, 0, 180);

        // Tick marks (every 45 degrees)
        cv.StrokeSize = 1f; cv.StrokeColor = Color.FromArgb("#4A5060");
        float tickR1 = arcR - 3, tickR2 = arcR + 3;
        // Five ticks at 0, 45, 90, 135 and 180 degrees, each running from radius 16 to 22 across
        // the arc.
        for (int a = 0; a <= 180; a += 45)
        {
            float rad = -a * MathF.PI / 180f;
            cv.DrawLine(shaftX + MathF.Cos(rad) * tickR1, shaftCY + MathF.Sin(rad) * tickR1,
                        shaftX + MathF.Cos(rad) * tickR2, shaftCY + MathF.Sin(rad) * tickR2);
        }

        // Current angle arc
        if (_displayAngle > 0.5f)
        {
            // Skipped at angles of 0.5° or less, where the arc would be little more than a point
            // at the rightmost tick.
            Color arcCol = active ? accent.WithAlpha(tracking ? 0.75f : 0.55f) : Color.FromArgb("#555577");
            cv.StrokeColor = arcCol; cv.StrokeSize = 3f;
            DrawArc(cv, shaftX, shaftCY, arcR, 0, _displayAngle);
        }

        // Faint line toward the target angle (motion blur effect)
        if (tracking && active)
        {
            // A wide translucent stroke of length 18 from the shaft toward the target angle, drawn
            // only while the horn is still catching up on an active servo.
            float prevRad = -_prevTargetAngle * MathF.PI / 180f;
            float dotR    = 18f;
            float pdx = shaftX + MathF.Cos(prevRad) * dotR;
            float pdy = shaftCY + MathF.Sin(prevRad) * dotR;
            cv.StrokeColor = accent.WithAlpha(0.15f); cv.StrokeSize = 4f;
            // The cap is set back to Butt right after, so later strokes in this Draw are not
            // squared off.
            cv.StrokeLineCap = LineCap.Square; cv.DrawLine(shaftX, shaftCY, pdx, pdy);
            cv.StrokeLineCap = LineCap.Butt;
        }

        // Servo horn (current angle indicator)
        float hornRad = -_displayAngle * MathF.PI / 180f;
        // At 22 px the horn reaches past the arc radius of 19, so its tip stays visible over the
        // arc.
        float hornR   = 22f;
        float hornEx  = shaftX + MathF.Cos(hornRad) * hornR;
        float hornEy  = shaftCY + MathF.Sin(hornRad) * hornR;

        Color hornCol = active ? (tracking ? Color.FromArgb("#7BBDFF") : accent) : Color.FromArgb("#AAAAAA");
        cv.StrokeColor = hornCol; cv.StrokeSize = 6f; cv.StrokeLineCap = LineCap.Square;
        cv.DrawLine(shaftX, shaftCY, hornEx, hornEy);
        cv.StrokeLineCap = LineCap.Butt;
        cv.FillColor = hornCol;
        cv.FillEllipse(hornEx - 5, hornEy - 5, 10, 10);

        // Shaft outline ring glow (tracking)
        if (tracking && active)
        {
            cv.StrokeColor = accent.WithAlpha(0.2f); cv.StrokeSize = 3f;
            float ring = sR + 3f; cv.DrawEllipse(shaftX - ring, shaftCY - ring, ring * 2, ring * 2);
        }

        // Angle readout
        cv.FontColor = active ? accent : Color.FromArgb("#8B949E");
        cv.FontSize  = 8.5f;
        // The cast truncates, so a display angle of 89.7 reads "89°".
        cv.DrawString($"{(int)_displayAngle}°", X + 2, Y + H / 2f - 6, W * 0.5f, 13,
            HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        // 3-wire tail (right side, below body)
        float wireRight = X + W * 0.76f + 2;
        // The tail starts 2 px right of the body, is 14 px wide and is inset 6 px top and bottom.
        // For W = 76 it ends at X + 73.76, inside the component's width.
        cv.FillColor = Color.FromArgb("#1A1A1A"); cv.FillRoundedRectangle(wireRight, Y + 6, 14, H - 12, 3);
        cv.StrokeColor = Color.FromArgb("#333333"); cv.StrokeSize = 1f;
        cv.DrawRoundedRectangle(wireRight, Y + 6, 14, H - 12, 3);

        // Labels
        cv.FontColor = Color.FromArgb("#8B949E"); cv.FontSize = 8f;
        cv.DrawString("SERVO", X, Y + H + 2, W, 13, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        // Pin labels
        cv.FontSize = 6.5f;
        // Each label is placed beside its pin and uses the same colour as that pin's dot below:
        // red, orange, grey.
        cv.FontColor = Color.FromArgb("#FF4444"); cv.DrawString("SIG", X - 22, Y + H / 2f - 6, 20, 12, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        cv.FontColor = Color.FromArgb("#FF8800"); cv.DrawString("VCC", X + W * 0.72f + 10, Y - 12, 20, 12, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        cv.FontColor = Color.FromArgb("#AAAAAA"); cv.DrawString("GND", X + W * 0.72f + 10, Y + H + 2, 20, 12, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        // Pin dots
        foreach (var p in Pins)
        {
            // Power pins are orange and ground pins grey. Any other role, including the digital
            // signal pin, is red.
            Color pc = p.Role switch { PinRole.Power => Color.FromArgb("#FF8800"), PinRole.Ground => Color.FromArgb("#AAAAAA"), _ => Color.FromArgb("#FF4444") };
            cv.FillColor = p.IsConnected ? pc : Color.FromArgb("#444444");
            cv.FillEllipse(p.CanvasX - 5f, p.CanvasY - 5f, 10f, 10f);
            if (p.IsHovered) { cv.StrokeColor = Colors.White; cv.StrokeSize = 2f; cv.DrawEllipse(p.CanvasX - 11, p.CanvasY - 11, 22, 22); }
        }
    }

    // -------------------------------------------------------------------------
    // Arc helper - draws an arc as a series of line segments
    // -------------------------------------------------------------------------
    private static void DrawArc(ICanvas cv, float cx, float cy, float r, float startDeg, float endDeg, int steps = 24)
    {
        // Approximates the arc with steps straight segments, sampled at steps + 1 points. For 0 to
        // 180 with 24 steps, each segment covers 7.5°. The first point only seeds lastX and lastY.
        // lastY is assigned together with lastX, so checking one of them is enough.
        float step = (endDeg - startDeg) / steps;
        float? lastX = null, lastY = null;
        for (int i = 0; i <= steps; i++)
        {
            float rad = -(startDeg + i * step) * MathF.PI / 180f;
            float ex  = cx + MathF.Cos(rad) * r;
            float ey  = cy + MathF.Sin(rad) * r;
            if (lastX.HasValue) cv.DrawLine(lastX.Value, lastY!.Value, ex, ey);
            lastX = ex; lastY = ey;
        }
    }

    // =========================================================================
    // SCHEMATIC VIEW
    // =========================================================================
    public override void DrawSchematic(ICanvas cv)
    {
        DrawIcBox(cv, "SRV\nServo");
    }

    public override void ApplySchematicPinPositions()
    {
        // For the schematic box, the signal pin stays mid-left while VCC and GND move to the right
        // edge. With H = 64 they sit at Y + 21.12 and Y + 42.88. The sign of WireExitDX matches
        // the side each pin is on: negative at X, positive at X + W.
        if (Pins.Count < 3) return;
        // Signal on left, VCC on top-right, GND on bottom-right - consistent with box layout
        Pins[0].CanvasX = X;         Pins[0].CanvasY = Y + H / 2f; Pins[0].WireExitDX = -35;
        Pins[1].CanvasX = X + W;     Pins[1].CanvasY = Y + H * 0.33f; Pins[1].WireExitDX = 35;
        Pins[2].CanvasX = X + W;     Pins[2].CanvasY = Y + H * 0.67f; Pins[2].WireExitDX = 35;
    }
}
