/*
 * Renders a push button as a canvas part with a round cap whose colours follow the model's pressed
 * state, and with Signal and GND pins on the middle of its left and right edges. BuildPins creates
 * the pins in that order, and UpdatePinPositions moves them by index. HitCap tests whether a point
 * falls on the round cap rather than anywhere on the square body. The schematic view draws a
 * normally-open switch symbol.
 */
using Microsoft.Maui.Graphics;
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

public class ButtonComponent: CanvasComponent
{
    public readonly CylaRex.Models.Components.Button Model;

    public ButtonComponent(CylaRex.Models.Components.Button model, float x = 360, float y = 260)
    {
        Model = model; Label = "Button";
        W = 68; H = 68;   // must be large enough to contain the clickable cap (radius ≤ 20)
        X = x; Y = y;
        BuildPins();
    }

    private void BuildPins()
    {
        Pins.Clear();
        // Sig at left edge, GND at right edge — both on the component boundary.
        Pins.Add(new PinPoint { PinName = "Signal", Role = PinRole.Digital, ModelPin = Model.Pin1,
                                CanvasX = X,     CanvasY = Y + H / 2f });
        Pins.Add(new PinPoint { PinName = "GND",    Role = PinRole.Ground,  ModelPin = Model.Pin2,
                                CanvasX = X + W, CanvasY = Y + H / 2f });
    }

    // Keep pin edge-anchors in sync when X/Y change (e.g. UnscaleDimensions).
    protected override void UpdatePinPositions()
    {
        if (Pins.Count < 2) return;
        Pins[0].CanvasX = X;     Pins[0].CanvasY = Y + H / 2f;
        Pins[1].CanvasX = X + W; Pins[1].CanvasY = Y + H / 2f;
    }

    public bool HitCap(float x, float y)
    {
        float cx = X + W / 2, cy = Y + H / 2;
        // The test circle has radius 20 around the body centre, a little larger than the drawn cap
        // of radius 18. With W = H = 68, X = 360 and Y = 260, the centre is (394, 294).
        return MathF.Sqrt(MathF.Pow(x - cx, 2) + MathF.Pow(y - cy, 2)) <= 20;
    }

    public override void Draw(ICanvas cv)
    {
        bool pressed = Model.IsPressed;
        cv.FillColor = C("#1A3A1A"); cv.FillRoundedRectangle(X, Y, W, H, 6);
        cv.StrokeColor = C("#2A5A2A"); cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(X, Y, W, H, 6);

        float cx = X + W / 2;
        float cy = Y + H / 2;
        cv.StrokeColor = C("#C8A000");
        cv.StrokeSize  = 2.5f;
        // Four legs stick out 8 from each side edge, 11 above and below the centre line, so they
        // frame the pins that sit on that line.
        cv.DrawLine(X - 8,     cy - 11, X,     cy - 11);
        cv.DrawLine(X - 8,     cy + 11, X,     cy + 11);
        cv.DrawLine(X + W,     cy - 11, X + W + 8, cy - 11);
        cv.DrawLine(X + W,     cy + 11, X + W + 8, cy + 11);

        cv.FillColor = C("#222222"); cv.FillRoundedRectangle(cx - 22, cy - 22, 44, 44, 4);
        // The cap and its ring brighten while pressed, and the highlight fades from 0.28 to 0.08
        // alpha. An extra glow disc of radius 26 is drawn only while pressed.
        cv.FillColor = pressed ? C("#FF6600") : C("#CC3300"); cv.FillEllipse(cx - 18, cy - 18, 36, 36);
        cv.StrokeColor = pressed ? C("#FF8800") : C("#FF4400"); cv.StrokeSize = 2; cv.DrawEllipse(cx - 18, cy - 18, 36, 36);
        cv.FillColor = Colors.White.WithAlpha(pressed ? 0.08f : 0.28f); cv.FillEllipse(cx - 13, cy - 14, 11, 9);
        if (pressed) { cv.FillColor = C("#30FF6600"); cv.FillEllipse(cx - 26, cy - 26, 52, 52); }

        cv.FontSize = 8.5f; cv.FontColor = C("#4488FF");
        cv.DrawString("BTN", cx - 14, Y + H + 2, 28, 14, HorizontalAlignment.Center, VerticalAlignment.Center);

        cv.FontSize = 6.5f; cv.FontColor = C("#8B949E");
        cv.DrawString("SIG", X - 22, cy - 6, 16, 11, HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.DrawString("GND", X + W + 5, cy - 6, 20, 11, HorizontalAlignment.Center, VerticalAlignment.Center);

        foreach (var pin in Pins)
        {
            // Unconnected pins are dark grey. Connected ones turn light grey for GND and blue for
            // Signal.
            cv.FillColor = pin.IsConnected ? (pin.Role == PinRole.Ground ? C("#AAAAAA") : C("#4488FF")) : C("#444444");
            cv.FillEllipse(pin.CanvasX - 5, pin.CanvasY - 5, 10, 10);
            if (pin.IsHovered) { cv.StrokeColor = Colors.White; cv.StrokeSize = 2; cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22); }
        }
    }

    public override void DrawSchematic(ICanvas cv)
    {
        // IEEE normally-open pushbutton: wire–⌐–ˉ–wire with moving bar
        float cy  = Y + H / 2f;
        float lx0 = X;
        float rx0 = X + W;
        // With W = 68 the contacts sit at X + 23.8 and X + 44.2. The bar rises from the left
        // contact to 30% of H (20.4) above the right one, leaving the contacts visibly open.
        float lx1 = X + W * 0.35f;   // left contact
        float rx1 = X + W * 0.65f;   // right contact

        cv.StrokeColor = Colors.Black;
        cv.StrokeSize  = 1.5f;

        // Left wire & contact dot
        cv.DrawLine(lx0, cy, lx1, cy);
        cv.FillColor = Colors.Black;
        cv.FillEllipse(lx1 - 3, cy - 3, 6, 6);

        // Right wire & contact dot
        cv.DrawLine(rx1, cy, rx0, cy);
        cv.FillColor = Colors.Black;
        cv.FillEllipse(rx1 - 3, cy - 3, 6, 6);

        // Moving bar (NO — open when not pressed)
        cv.DrawLine(lx1, cy, rx1, cy - H * 0.30f);

        cv.FontColor = Colors.DimGray;
        cv.FontSize  = 7.5f;
        cv.DrawString("BTN", X, Y + H + 2, W, 12,
            HorizontalAlignment.Center, VerticalAlignment.Top);

        DrawPinDotsOnly(cv);
    }

    public override void ApplySchematicPinPositions() => ApplyTwoTerminalPins();
}
