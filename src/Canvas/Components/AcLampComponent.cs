/*
 * Draws a two-pin AC lamp either as a pictured bulb or as a schematic symbol, and moves its pins
 * to suit whichever view is shown. The constructor sets a 44 by 66 size and a position, then adds
 * two pins on the bottom edge: L as a Digital pin bound to Model.L and N as a Ground pin bound to
 * Model.N. UpdatePinPositions puts them back at 32% and 68% of the width.
 * ApplySchematicPinPositions stacks them on the centre line instead. Draw reads Model.IsOn once
 * and picks every colour from it, so the glow and the highlight appear only while the lamp is on.
 */
using CylaRex.Models.Components;
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas.Components;

/// <summary>
/// AC 220V lamp.
/// </summary>
public class AcLampComponent : CanvasComponent
{
    public readonly AcLampModel Model;

    /// <summary>
    /// Offsets from Y in canvas units. The bulb centre at 22 with radius 17 spans 5 to 39, so the
    /// neck starting at 37 overlaps it by 2. The base ends at 56, which leaves exactly the 10 units
    /// the pin legs use (H - 10).
    /// </summary>
    private const float W_    = 44f;
    private const float H_    = 66f;
    private const float BulbR = 17f;
    private const float BulbCY = 22f;
    private const float NeckTop = 37f;
    private const float NeckBot = 48f;
    private const float BaseBot = 56f;

    public AcLampComponent(AcLampModel model, float x = 300f, float y = 200f)
    {
        Model = model;
        Label = "AcLamp";
        W = W_;
        H = H_;
        X = x;
        Y = y;
        // Runs last because pin positions are computed from X, Y, W and H.
        BuildPins();
    }

    /// <summary>
    /// With W = 44, L sits at X + 14.08 and N at X + 29.92, symmetric about the centre X + 22.
    /// </summary>
    private float LPinX => X + W * 0.32f;
    private float NPinX => X + W * 0.68f;

    private void BuildPins()
    {
        // Clearing first makes a repeated call replace the pins rather than append duplicates.
        Pins.Clear();
        // L must be index 0 and N index 1, because both position methods address the pins by
        // index.
        Pins.Add(new PinPoint
        {
            PinName       = "L",
            Role          = PinRole.Digital,
            ModelPin      = Model.L,
            CanvasX       = LPinX,
            CanvasY       = Y + H,
            WireExitDY    = 20f
        });
        Pins.Add(new PinPoint
        {
            PinName       = "N",
            Role          = PinRole.Ground,
            ModelPin      = Model.N,
            CanvasX       = NPinX,
            CanvasY       = Y + H,
            WireExitDY    = 20f
        });
    }

    protected override void UpdatePinPositions()
    {
        // With fewer than two pins, positions are left unchanged instead of indexing past the
        // list.
        if (Pins.Count < 2) return;
        Pins[0].CanvasX = LPinX; Pins[0].CanvasY = Y + H;
        Pins[1].CanvasX = NPinX; Pins[1].CanvasY = Y + H;
    }

    public override void Draw(ICanvas cv)
    {
        var isOn = Model.IsOn;
        float cx = X + W / 2f;

        var glowC  = Color.FromArgb("#FFD740");
        var bulbC  = Color.FromArgb("#FFD740");
        var bulbOC = Color.FromArgb("#FF8F00");
        var offBC  = Color.FromArgb("#2A2A2A");
        var textC  = isOn ? bulbOC : Color.FromArgb("#555555");

        // ── Glow halo ─────────────────────────────────────────────────────
        if (isOn)
        {
            // Drawn from the outer ring inward: ring 3 has radius 35 and alpha 0.18, ring 1 has
            // radius 23 and alpha 0.06. The translucent layers overlap toward the bulb.
            for (int ring = 3; ring >= 1; ring--)
            {
                float r = BulbR + ring * 6f;
                cv.FillColor = glowC.WithAlpha(0.06f * ring);
                cv.FillEllipse(cx - r, Y + BulbCY - r, r * 2, r * 2);
            }
        }

        // ── Bulb ──────────────────────────────────────────────────────────
        cv.FillColor   = isOn ? bulbC.WithAlpha(0.88f) : offBC;
        // Painted after the halo so it covers the halo's centre.
        cv.FillEllipse(cx - BulbR, Y + BulbCY - BulbR, BulbR * 2f, BulbR * 2f);
        cv.StrokeColor = isOn ? bulbOC : Color.FromArgb("#444444");
        cv.StrokeSize  = 1.5f;
        cv.DrawEllipse(cx - BulbR, Y + BulbCY - BulbR, BulbR * 2f, BulbR * 2f);

        // Filament
        cv.StrokeColor   = isOn ? Colors.White.WithAlpha(0.9f) : Color.FromArgb("#555555");
        cv.StrokeSize    = 1.3f;
        cv.StrokeLineCap = LineCap.Round;
        // Three strokes form a zigzag 12 wide and 8 tall, centred on the bulb centre.
        cv.DrawLine(cx - 6f, Y+BulbCY+4f, cx - 2f, Y+BulbCY-4f);
        cv.DrawLine(cx - 2f, Y+BulbCY-4f, cx + 2f, Y+BulbCY+4f);
        cv.DrawLine(cx + 2f, Y+BulbCY+4f, cx + 6f, Y+BulbCY-4f);
        // Restores butt caps so that later strokes are not rounded.
        cv.StrokeLineCap = LineCap.Butt;

        // Reflection highlight
        if (isOn)
        {
            cv.FillColor = Colors.White.WithAlpha(0.30f);
            // Each offset is a fraction of BulbR: 11.05 = 0.65×17, 12.75 = 0.75×17, 9.35 =
            // 0.55×17, 7.65 = 0.45×17. This places a small oval in the upper left of the bulb.
            cv.FillEllipse(cx - 11.05f, Y + BulbCY - 12.75f, 9.35f, 7.65f);
        }

        // ── Neck ──────────────────────────────────────────────────────────
        cv.FillColor = isOn ? Color.FromArgb("#9A7000") : Color.FromArgb("#333333");
        cv.FillRoundedRectangle(cx - 6f, Y + NeckTop, 12f, NeckBot - NeckTop, 2f);
        cv.StrokeColor = isOn ? Color.FromArgb("#7A5800") : Color.FromArgb("#222222");
        cv.StrokeSize  = 0.8f;
        cv.DrawRoundedRectangle(cx - 6f, Y + NeckTop, 12f, NeckBot - NeckTop, 2f);

        // ── Base ──────────────────────────────────────────────────────────
        cv.FillColor = isOn ? Color.FromArgb("#6A5000") : Color.FromArgb("#2A2A2A");
        cv.FillRoundedRectangle(cx - 9f, Y + NeckBot, 18f, BaseBot - NeckBot, 3f);
        cv.StrokeColor = isOn ? Color.FromArgb("#4A3800") : Color.FromArgb("#1A1A1A");
        cv.StrokeSize  = 0.8f;
        cv.DrawRoundedRectangle(cx - 9f, Y + NeckBot, 18f, BaseBot - NeckBot, 3f);

        // Threads
        cv.StrokeColor = isOn ? Color.FromArgb("#3A2800").WithAlpha(0.5f) : Color.FromArgb("#111111").WithAlpha(0.6f);
        cv.StrokeSize  = 0.6f;
        for (int i = 1; i <= 2; i++)
        {
            // For i = 1 and 2, lines fall at NeckBot + 8/3 and NeckBot + 16/3, splitting the
            // 8-unit base into thirds.
            float ty = Y + NeckBot + i * (BaseBot - NeckBot) / 3f;
            cv.DrawLine(cx - 8f, ty, cx + 8f, ty);
        }

        // "220V~" label
        cv.FontColor    = textC;
        cv.FontSize     = 5.5f;
        // Uses the 10-unit band between the base bottom and the pin tips, centred in a box 32
        // wide.
        cv.DrawString("220V~", cx - 16f, Y + BaseBot + 1f, 32f, 8f,
            HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        // ── Pins ──────────────────────────────────────────────────────────
        var lPinC = isOn ? Color.FromArgb("#FFD740") : Color.FromArgb("#555555");
        var nPinC = Color.FromArgb("#555555");

        cv.FillColor = lPinC;
        // Each leg is 6 by 10 and ends on the pin point at Y + H, where wires attach.
        cv.FillRoundedRectangle(LPinX - 3f, Y + H - 10f, 6f, 10f, 1f);
        cv.FillColor = nPinC;
        cv.FillRoundedRectangle(NPinX - 3f, Y + H - 10f, 6f, 10f, 1f);

        cv.FontColor = lPinC.WithAlpha(0.85f);
        cv.FontSize  = 5.5f;
        cv.DrawString("L", LPinX - 8f, Y + H + 1f, 16f, 9f,
            HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        cv.FontColor = nPinC.WithAlpha(0.85f);
        cv.DrawString("N", NPinX - 8f, Y + H + 1f, 16f, 9f,
            HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        // Pin hover/connected
        foreach (var p in Pins)
        {
            // A hover ring of diameter 22 and a connection dot of diameter 8 are centred on the
            // live pin coordinates, so they follow whichever layout is active.
            if (p.IsHovered)
            {
                cv.StrokeColor = Colors.White;
                cv.StrokeSize  = 2f;
                cv.DrawEllipse(p.CanvasX - 11f, p.CanvasY - 11f, 22f, 22f);
            }
            if (p.IsConnected)
            {
                cv.FillColor = Color.FromArgb("#3FB950");
                cv.FillEllipse(p.CanvasX - 4f, p.CanvasY - 4f, 8f, 8f);
            }
        }

        cv.FontColor = Color.FromArgb("#8B949E");
        cv.FontSize  = 7.5f;
        // Sits below the L/N labels, which occupy Y + H + 1 to Y + H + 10.
        cv.DrawString("AC Lamp", X, Y + H + 12f, W, 12f,
            HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
    }

    public override void DrawSchematic(ICanvas cv)
    {
        // The circle of radius 14 sits at the centre, so for H = 66 it spans Y + 19 to Y + 47. The
        // leads run to Y + 4 and Y + H - 4, the exact points where ApplySchematicPinPositions
        // places the pins.
        float cx = X + W / 2f, cy = Y + H / 2f;
        cv.StrokeColor = Colors.Black;
        cv.StrokeSize  = 1.5f;
        cv.DrawEllipse(cx - 14f, cy - 14f, 28f, 28f);
        cv.DrawLine(cx -  9f, cy -  9f, cx +  9f, cy +  9f);
        cv.DrawLine(cx +  9f, cy -  9f, cx -  9f, cy +  9f);
        cv.DrawLine(cx, cy - 14f, cx, Y + 4f);
        cv.DrawLine(cx, cy + 14f, cx, Y + H - 4f);
        cv.FontColor = Colors.Black;
        cv.FontSize  = 7f;
        cv.DrawString("LAMP", X, Y + H + 2f, W, 10f,
            HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
    }

    public override void ApplySchematicPinPositions()
    {
        if (Pins.Count < 2) return;
        float cx = X + W / 2f;
        // L goes to the top lead end and N to the bottom one.
        Pins[0].CanvasX = cx; Pins[0].CanvasY = Y +  4f;
        Pins[1].CanvasX = cx; Pins[1].CanvasY = Y + H - 4f;
    }
}
