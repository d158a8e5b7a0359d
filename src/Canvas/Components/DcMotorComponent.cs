using System;
using Microsoft.Maui.Graphics;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

/// <summary>
/// Canvas visual component for the DC gear motor.
/// Motor+ / Motor− → H-bridge outputs (OUT1/OUT2).
/// Draws a circular rotor with spinning blade animation; the rotation angle is
/// advanced on every draw while the motor is powered.  A subtle sweep arc animates alongside the rotor.
/// </summary>
public class DcMotorComponent : CanvasComponent
{
    public readonly DcMotor Model;

    /// <summary>Live rotation angle in radians, advanced each frame while the motor runs.</summary>
    private float _rotationAngle;

    public DcMotorComponent(DcMotor model, float x = 300, float y = 200)
    {
        Model = model;
        Label = "DC Motor";
        W = 72;   // larger than LED — motors need space for spinning animation
        H = 72;
        X = x;
        Y = y;
        BuildPins();
    }

    private void BuildPins()
    {
        Pins.Clear();
        float cy = Y + H / 2f;
        Pins.Add(new PinPoint
        {
            PinName     = "Motor+",
            Role        = PinRole.Digital,
            ModelPin    = Model.MotorPlus,
            CanvasX     = X,
            CanvasY     = cy
        });
        Pins.Add(new PinPoint
        {
            PinName     = "Motor-",
            Role        = PinRole.Digital,
            ModelPin    = Model.MotorMinus,
            CanvasX     = X + W,
            CanvasY     = cy
        });
    }

    protected override void UpdatePinPositions()
    {
        if (Pins.Count < 2) return;
        float cy = Y + H / 2f;
        Pins[0].CanvasX = X;     Pins[0].CanvasY = cy;
        Pins[1].CanvasX = X + W; Pins[1].CanvasY = cy;
    }

    public override void Draw(ICanvas cv)
    {
        float cx = X + W / 2f;
        float cy = Y + H / 2f;
        float r  = W / 2f - 2f;

        // Speed is normalised to 0..1 and used for spin rate, blade alpha, overlay darkness and
        // arrow thickness.
        var state  = Model.SpinState;
        float speed = Model.SpeedPercent / 100f;

        // Spin animation: advance the rotation angle when powered
        if (state != DcMotorState.Stopped)
        {
            // Advance angle so blades actually spin
            float direction = state == DcMotorState.Forward ? 1f : -1f;
            // The angle advances per drawn frame, not per unit of time, so the visible spin rate
            // depends on the frame rate. At 100% speed this is 0.12 rad per frame.
            _rotationAngle += direction * 0.12f * speed;
            // Keep angle in [0, 2π) to avoid float drift
            _rotationAngle %= MathF.PI * 2f;
        }

        // ---- Body (dark blue-gray circle with accent when active) -----------
        var bgColor = state switch
        {
            DcMotorState.Forward => Color.FromArgb("#1A2D4A"),
            DcMotorState.Backward => Color.FromArgb("#2D1A4A"),
            _ => Color.FromArgb("#1A1A2A")
        };
        var accentColor = state switch
        {
            DcMotorState.Forward => Color.FromArgb("#58A6FF"),   // blue = forward
            DcMotorState.Backward => Color.FromArgb("#CC66FF"),  // purple = reverse
            _ => Color.FromArgb("#484858")                        // dim = stopped
        };

        // Outer shadow
        cv.FillColor = Color.FromArgb("#080A10");
        // The shadow is offset by 3 units down and right, and drawn before the shell so the shell
        // covers most of it.
        cv.FillEllipse(cx - r + 3, cy - r + 3, r * 2, r * 2);

        // Main shell
        cv.FillColor = accentColor.WithAlpha(0.25f);
        cv.FillEllipse(cx - r, cy - r, r * 2, r * 2);
        cv.StrokeColor = accentColor;
        cv.StrokeSize = 2f;
        cv.DrawEllipse(cx - r, cy - r, r * 2, r * 2);

        // Inner housing
        float innerR = r * 0.72f;
        cv.FillColor = bgColor;
        cv.FillEllipse(cx - innerR, cy - innerR, innerR * 2, innerR * 2);

        // ---- Spinning rotor blades (4 blades, animated) ---------------------
        // Draw them as rotated lines radiating from centre
        float bladeLen    = innerR * 0.78f;
        float bladeRadius = innerR * 0.22f;   // inner hub radius

        if (state != DcMotorState.Stopped)
        {
            cv.StrokeSize = 1.8f;
            cv.StrokeLineCap = LineCap.Round;

            for (int i = 0; i < 4; i++)
            {
                // Four blades sit 90° apart. Each starts at the hub radius (22% of the inner
                // housing) so the centre stays clear for the hub pin.
                float baseAngle = _rotationAngle + i * MathF.PI / 2f;
                float x1 = cx + bladeRadius * MathF.Cos(baseAngle);
                float y1 = cy + bladeRadius * MathF.Sin(baseAngle);
                float x2 = cx + bladeLen * MathF.Cos(baseAngle);
                float y2 = cy + bladeLen * MathF.Sin(baseAngle);

                // Blade opacity runs from 0.35 at standstill speed up to 0.60 at full speed.
                cv.StrokeColor = accentColor.WithAlpha(0.35f + 0.25f * speed);
                cv.DrawLine(x1, y1, x2, y2);
            }

            // The line cap is reset because the canvas state is shared with the drawing that
            // follows.
            cv.StrokeLineCap = LineCap.Butt;
        }
        else
        {
            // Static rotor hub drawn as concentric dim rings when stopped
            cv.StrokeSize = 1.2f;
            for (int ring = 0; ring < 3; ring++)
            {
                float rr = innerR * (0.45f + ring * 0.18f);
                cv.StrokeColor = accentColor.WithAlpha(0.25f + ring * 0.12f);
                cv.DrawEllipse(cx - rr, cy - rr, rr * 2, rr * 2);
            }
        }

        // Central hub pin
        if (state != DcMotorState.Stopped)
        {
            float hubR = 4f;
            cv.FillColor = Color.FromArgb("#A0A0A0");
            cv.FillEllipse(cx - 5, cy - 5, 10, 10);
            cv.StrokeColor = Color.FromArgb("#D0D0D0");
            cv.StrokeSize = 2f;
            cv.StrokeLineCap = LineCap.Round;
            float a = _rotationAngle;
            float ca = MathF.Cos(a), sa = MathF.Sin(a);
            cv.DrawLine(cx - hubR * ca, cy - hubR * sa, cx + hubR * ca, cy + hubR * sa);
            // The second line is the first one rotated by 90°, forming a cross that turns with the
            // rotor.
            cv.DrawLine(cx + hubR * sa, cy - hubR * ca, cx - hubR * sa, cy + hubR * ca);
            cv.StrokeLineCap = LineCap.Butt;
        }
        else
        {
            // Stopped: central dot with horizontal tick
            cv.FillColor = Color.FromArgb("#A0A0A0");
            cv.FillRoundedRectangle(cx - 6, cy - 4, 12, 8, 2);
            cv.FillColor = Color.FromArgb("#D0D0D0");
            cv.FillRoundedRectangle(cx - 4, cy - 2, 8, 4, 1);
        }

        // ---- Speed dimming overlay — a semi-transparent disc that darkens the rotor at lower speeds
        if (state != DcMotorState.Stopped && speed < 0.99f)
        {
            cv.FillColor = Color.FromArgb("#0D0F18").WithAlpha(1f - speed);
            cv.FillEllipse(cx - r, cy - r, r * 2, r * 2);  // seethrough overlay scaled by speed
        }

        // ---- Direction indicator arc (thin curved arrows orbiting the rotor) ---
        if (state != DcMotorState.Stopped)
        {
            float arcR     = innerR * 0.82f;
            float arcThick = 1f + 1.5f * speed;
            // The arrows turn with the rotor. The angle is converted to degrees because
            // DrawArrowArc takes degrees.
            float arcSpin  = _rotationAngle * 180f / MathF.PI;  // convert to degrees

            cv.StrokeColor    = accentColor;
            cv.StrokeSize     = arcThick;
            cv.StrokeLineCap  = LineCap.Round;

            if (state == DcMotorState.Forward)
            {
                // Clockwise arc with triangular head
                DrawArrowArc(cv, cx, cy, arcR, -130 + arcSpin, 110, clockwise: true,  color: accentColor);
                // The two arrows start 180° apart, and each sweeps 110°, leaving two gaps of 70°
                // between them.
                DrawArrowArc(cv, cx, cy, arcR,  50 + arcSpin, 110, clockwise: true,  color: accentColor);
            }
            else
            {
                // Counter-clockwise
                DrawArrowArc(cv, cx, cy, arcR, -50 + arcSpin, 110, clockwise: false, color: accentColor);
                DrawArrowArc(cv, cx, cy, arcR, 130 + arcSpin, 110, clockwise: false, color: accentColor);
            }
            cv.StrokeLineCap = LineCap.Butt;
        }

        // ---- Pin leads (left/right short lines before circle body edge) -----
        cv.StrokeColor = Color.FromArgb("#AAAAAA");
        cv.StrokeSize  = 2f;
        // The leads run from the pin positions to the shell edge. They are drawn after the body so
        // they stay visible over the shadow.
        cv.DrawLine(X, cy, cx - r, cy);                    // pin1 lead
        cv.DrawLine(cx + r, cy, X + W, cy);                // pin2 lead

        // ---- Speed label below ----------------------------------------------
        string speedStr = state switch
        {
            DcMotorState.Forward   => $"▶  {Model.SpeedPercent}%",
            DcMotorState.Backward  => $"◀  {Model.SpeedPercent}%",
            _ => "■  0%"
        };
        cv.FontColor = accentColor;
        cv.FontSize  = 8.5f;
        cv.DrawString(speedStr, X, cy + r + 4, W, 12,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ---- Model label at bottom ------------------------------------------
        cv.FontColor = Color.FromArgb("#8B949E");
        cv.FontSize  = 8f;
        cv.DrawString(Label, X, cy + r + 4 + 12, W, 12,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ---- Pin endpoint dots ----------------------------------------------
        DrawPinDots(cv, accentColor);
    }

    /// <summary>
    /// Draws a curved arc with a small arrowhead at the end.
    /// cx, cy = centre; r = radius; startDeg = arc start angle; sweepDeg = arc extent.
    /// </summary>
    private static void DrawArrowArc(ICanvas cv,
        float cx, float cy, float r,
        float startDeg, float sweepDeg, bool clockwise, Color color)
    {
        const int segments = 16;
        // This is the signed angular step per segment in radians. For a 110° sweep it is 6.875°
        // per segment, and negative when counter-clockwise.
        float step  = sweepDeg / segments * (clockwise ? 1f : -1f) * MathF.PI / 180f;
        float rad0  = startDeg * MathF.PI / 180f;

        var path = new PathF();
        float pathX = cx + r * MathF.Cos(rad0);
        float pathY = cy + r * MathF.Sin(rad0);
        path.MoveTo(pathX, pathY);
        for (int i = 1; i <= segments; i++)
        {
            float angle = rad0 + step * i;
            path.LineTo(cx + r * MathF.Cos(angle), cy + r * MathF.Sin(angle));
        }

        // Tip arrowhead at the last point
        float tipX = cx + r * MathF.Cos(rad0 + step * segments);
        float tipY = cy + r * MathF.Sin(rad0 + step * segments);
        // This is the tangent direction at the tip, rotated 90° from the radius toward the
        // direction of travel.
        float arrowA = rad0 + step * segments + (clockwise ? 90f * MathF.PI / 180f : -90f * MathF.PI / 180f);
        float headLen = 5f;
        // The arrowhead base lies 5 units in from the tip along the radius. Its two corners spread
        // 2.5 units either side along the tangent.
        float ax = tipX - headLen * MathF.Cos(rad0 + step * segments) + headLen * 0.5f * MathF.Cos(arrowA);
        float ay = tipY - headLen * MathF.Sin(rad0 + step * segments) + headLen * 0.5f * MathF.Sin(arrowA);
        float bx = tipX - headLen * MathF.Cos(rad0 + step * segments) - headLen * 0.5f * MathF.Cos(arrowA);
        float by = tipY - headLen * MathF.Sin(rad0 + step * segments) - headLen * 0.5f * MathF.Sin(arrowA);

        // A second MoveTo starts a separate open subpath, so the arrowhead is not joined to the
        // arc by a stray segment.
        path.MoveTo(ax, ay);
        path.LineTo(tipX, tipY);
        path.LineTo(bx, by);

        cv.DrawPath(path);
    }

    private void DrawPinDots(ICanvas cv, Color accent)
    {
        foreach (var pin in Pins)
        {
            cv.FillColor = pin.IsConnected ? accent : Color.FromArgb("#444444");
            cv.FillEllipse(pin.CanvasX - 5, pin.CanvasY - 5, 10, 10);
            if (pin.IsHovered)
            {
                cv.StrokeColor = Colors.White;
                cv.StrokeSize  = 2f;
                cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22);
            }
        }
    }

    // =======================================================================
    // Schematic symbol: a circle with "M" (IEC 60617 DC machine) plus the
    // curved "⟳" arrow and +/− polarity marks.
    // =======================================================================
    public override void DrawSchematic(ICanvas cv)
    {
        float mid = Y + H / 2f;
        float cx  = X + W / 2f;
        float r   = MathF.Min(W, H) * 0.35f;
        cv.StrokeColor = Colors.Black;
        cv.StrokeSize  = 1.5f;
        // Left lead (Pins[0])
        cv.DrawLine(Pins[0].CanvasX, mid, cx - r, mid);
        // Right lead (Pins[1])
        cv.DrawLine(cx + r, mid, Pins[1].CanvasX, mid);

        cv.FillColor = Colors.White;
        cv.FillEllipse(cx - r, mid - r, r * 2, r * 2);
        cv.DrawEllipse(cx - r, mid - r, r * 2, r * 2);
        cv.FontColor = Colors.Black;
        cv.FontSize  = 15f;
        cv.DrawString("M", cx - r, mid - r, r * 2, r * 2,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // Curved rotation arrow above the "M" (⟳)
        float arrR = r * 0.52f;
        cv.StrokeSize = 1.1f;
        // The arc is centred 0.3r above the symbol centre and spans 20° to 160°. The head is
        // placed at its 20° end.
        cv.DrawArc(cx - arrR, mid - arrR - r * 0.3f, arrR * 2, arrR * 2, 20f, 160, false, false);
        // Arrow head at the arc's end
        float headAngle = 20f * MathF.PI / 180f;
        float hx = cx + arrR * MathF.Cos(headAngle);
        // Canvas y grows downward, so the sine term is subtracted to place the head on the upper
        // half of the arc.
        float hy = mid - r * 0.3f - arrR * MathF.Sin(headAngle);
        cv.DrawLine(hx, hy, hx - 4, hy + 3);
        cv.DrawLine(hx, hy, hx + 2, hy + 4);

        // +/− polarity marks beside the "M"
        cv.StrokeSize = 1.5f;
        float plusY   = mid + r * 0.4f;
        float plusX   = cx - r - 8;
        cv.DrawLine(plusX - 4, plusY, plusX + 4, plusY);
        cv.DrawLine(plusX, plusY - 4, plusX, plusY + 4);
        float minusX  = cx + r + 8;
        cv.DrawLine(minusX - 4, plusY, minusX + 4, plusY);

        cv.FontColor = Colors.DimGray;
        cv.FontSize  = 7.5f;
        cv.DrawString("DC Motor", X, Y + H + 2, W, 12,
            HorizontalAlignment.Center, VerticalAlignment.Top);

        DrawPinDotsOnly(cv);
    }

    public override void ApplySchematicPinPositions()
    {
        // Without both pins there is nothing to position. Pin 0 is Motor+ on the left and pin 1 is
        // Motor− on the right.
        if (Pins.Count < 2) return;
        float mid = Y + H / 2f;
        // Both leads exit horizontally — snap each pin to that horizontal edge
        // at mid-height and record a wire stub along the exit direction so
        // the wire visually appears as a straight line to the draggable pin
        // endpoint (otherwise the default Manhattan routing makes an S bend).
        Pins[0].CanvasX = X;     Pins[0].CanvasY = mid;  Pins[0].WireExitDX = -35f;
        Pins[1].CanvasX = X + W; Pins[1].CanvasY = mid;  Pins[1].WireExitDX = +35f;
    }
}
