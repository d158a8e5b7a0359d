/*
 * Draws a relay module on the canvas and keeps six pins in place: VCC, IN and GND on the top edge,
 * and COM, NO and NC on the bottom edge. The constructor builds the pins once in a fixed order,
 * and UpdatePinPositions and ApplySchematicPinPositions both address them by index, so the order
 * in BuildPins must stay as it is. Draw reads Model.IsActivated once per call and uses it for
 * every colour choice, for the on/off click sound, and for DrawPins. DrawSchematic replaces all of
 * this with a plain boxed coil-and-switch symbol.
 */
using System;
using Microsoft.Maui.Graphics;
using CylaRex.Models.Components;
using CylaRex.Services;

namespace CylaRex.Canvas.Components;

public class RelayComponent : CanvasComponent
{
    public readonly RelayModel Model;
    /// <summary>
    /// Holds the activation state seen at the previous Draw. It starts false, so the first Draw of
    /// a relay that is already activated plays the on sound. Because the check runs in Draw, sounds
    /// follow redraws rather than the moment the model changes.
    /// </summary>
    private bool _wasActivated; // track state transitions for click sound

    /// <summary>
    /// Default body size of 100 by 68, which the constructor copies into W and H.
    /// </summary>
    private const float W_ = 100f;
    private const float H_ = 68f;

    // Pin X positions — evenly distributed in each half
    private float VccX  => X + W * 0.18f;
    /// <summary>
    /// Positions scale with W. At W = 100 and X = 300 the top pins sit at 318, 350 and 382 and the
    /// bottom pins at 322, 350 and 378, so IN and NO share a column.
    /// </summary>
    private float InX   => X + W * 0.50f;
    private float GndX  => X + W * 0.82f;
    private float ComX  => X + W * 0.22f;
    private float NoX   => X + W * 0.50f;
    private float NcX   => X + W * 0.78f;

    public RelayComponent(RelayModel model, float x = 300, float y = 200)
    {
        Model = model;
        Label = "Relay";
        W = W_; H = H_;
        X = x; Y = y;
        BuildPins();
    }

    private void BuildPins()
    {
        // Clearing first means a rebuild never leaves duplicate pins behind.
        Pins.Clear();
        // Top-row pins get a negative WireExitDY and bottom-row pins a positive one, so the sign
        // matches the edge each pin sits on.
        Pins.Add(new PinPoint { PinName = "VCC", Role = PinRole.Power,   ModelPin = Model.VCC, CanvasX = VccX, CanvasY = Y,     WireExitDY = -24 });
        Pins.Add(new PinPoint { PinName = "IN",  Role = PinRole.Digital, ModelPin = Model.IN,  CanvasX = InX,  CanvasY = Y,     WireExitDY = -24 });
        Pins.Add(new PinPoint { PinName = "GND", Role = PinRole.Ground,  ModelPin = Model.GND, CanvasX = GndX, CanvasY = Y,     WireExitDY = -24 });
        Pins.Add(new PinPoint { PinName = "COM", Role = PinRole.Digital, ModelPin = Model.COM, CanvasX = ComX, CanvasY = Y + H, WireExitDY = 24 });
        Pins.Add(new PinPoint { PinName = "NO",  Role = PinRole.Digital, ModelPin = Model.NO,  CanvasX = NoX,  CanvasY = Y + H, WireExitDY = 24 });
        Pins.Add(new PinPoint { PinName = "NC",  Role = PinRole.Digital, ModelPin = Model.NC,  CanvasX = NcX,  CanvasY = Y + H, WireExitDY = 24 });
    }

    protected override void UpdatePinPositions()
    {
        // Returns while fewer than six pins exist, so the fixed indices below cannot run past the
        // list. Those indices follow the order set in BuildPins.
        if (Pins.Count < 6) return;
        Pins[0].CanvasX = VccX; Pins[0].CanvasY = Y;
        Pins[1].CanvasX = InX;  Pins[1].CanvasY = Y;
        Pins[2].CanvasX = GndX; Pins[2].CanvasY = Y;
        Pins[3].CanvasX = ComX; Pins[3].CanvasY = Y + H;
        Pins[4].CanvasX = NoX;  Pins[4].CanvasY = Y + H;
        Pins[5].CanvasX = NcX;  Pins[5].CanvasY = Y + H;
    }

    public override void Draw(ICanvas cv)
    {
        // Read once so the sound, body, LEDs and pins of this frame all agree on one state.
        bool on = Model.IsActivated;

        // Click sound on state transition
        if (on != _wasActivated)
        {
            if (on) SoundService.PlayRelayOn();
            else SoundService.PlayRelayOff();
            // Updated only when the state differs, so a steady state plays nothing on later
            // redraws.
            _wasActivated = on;
        }

        // Active state: faint green glow around the body
        if (on)
        {
            cv.FillColor = Color.FromArgb("#1200FF44");
            // Drawn before the body and 5 px larger on every side, so only a 5 px rim stays
            // visible around it.
            cv.FillRoundedRectangle(X - 5, Y - 5, W + 10, H + 10, 10);
        }

        // ── Main dark blue/navy body ──────────────────────────────────
        cv.FillColor = Color.FromArgb("#0B1928");
        cv.FillRoundedRectangle(X, Y, W, H, 6);
        // The border brightens while the relay is activated.
        cv.StrokeColor = on ? Color.FromArgb("#1E4A6E") : Color.FromArgb("#142238");
        cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(X, Y, W, H, 6);

        // Corner screws (dark navy dimples)
        cv.FillColor = Color.FromArgb("#070F18");
        // Inset 4 px from the left and top and 10 px from the right and bottom. With 6 px dimples,
        // that leaves a 4 px margin on every side.
        foreach (var (sx, sy) in new[] {
            (X + 4, Y + 4), (X + W - 10, Y + 4),
            (X + 4, Y + H - 10), (X + W - 10, Y + H - 10) })
            cv.FillEllipse(sx, sy, 6, 6);

        // ── Relay housing panel (top-left) ───────────────────────────
        const float rlPW = 62f, rlPH = 40f;
        // The panel is 62 by 40, offset 5 px right and 8 px down from the body corner.
        float rlX = X + 5f, rlY = Y + 8f;

        cv.FillColor = Color.FromArgb("#0E0E0E");
        cv.FillRoundedRectangle(rlX, rlY, rlPW, rlPH, 3);
        cv.StrokeColor = Color.FromArgb("#252525");
        cv.StrokeSize = 1f;
        cv.DrawRoundedRectangle(rlX, rlY, rlPW, rlPH, 3);

        // Model label at panel top
        cv.FontColor = Color.FromArgb("#303030");
        cv.FontSize = 5.5f;
        cv.DrawString("SRD-05VDC-SL-C", rlX + 1, rlY + 1, rlPW - 2, 9,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // Coil symbol (inverted-U arcs) — blue annotation, coil only (no pole/switch)
        cv.StrokeColor = on ? Color.FromArgb("#3A6888") : Color.FromArgb("#1A2E3E");
        cv.StrokeSize = 1.1f;
        float coilX0 = rlX + 5, coilY0 = rlY + 16;
        // Five 7 px half-ellipses side by side on one baseline span 35 px, from rlX + 5 to rlX +
        // 40.
        for (int i = 0; i < 5; i++)
            cv.DrawArc(coilX0 + i * 7, coilY0 - 4, 7, 8, 0, 180, false, false);
        cv.FillColor = Color.FromArgb("#666666");
        // Two small feet hang 4 px below the panel's bottom edge.
        cv.FillRoundedRectangle(rlX + 8, rlY + rlPH - 1, 4, 5, 1);
        cv.FillRoundedRectangle(rlX + rlPW - 13, rlY + rlPH - 1, 4, 5, 1);

        // ── LED assembly — inside the panel ──────────────────────────
        float ledCX = rlX + 44, ledBY = rlY + 13, ledTY = rlY + 30;

        // LED bead: amber when on, dark when off
        cv.FillColor = on ? Color.FromArgb("#FFD740") : Color.FromArgb("#2A4A2A");
        cv.FillEllipse(ledCX - 3, ledBY - 3, 6, 6);

        // Angled lead wire
        float leadAngle = on ? ledCX + 11 : ledCX + 4;
        // The lead's lower end moves with the state. When on, it ends at ledCX + 11, inside the
        // right pad (ledCX + 9 to + 17). When off, it ends at ledCX + 4, inside the left pad
        // (ledCX - 1 to + 7).
        cv.StrokeColor = on ? Color.FromArgb("#FFD740") : Color.FromArgb("#2A4A2A");
        cv.StrokeSize = 2f;
        cv.StrokeLineCap = LineCap.Round;
        cv.DrawLine(ledCX, ledBY, leadAngle, ledTY);
        // The cap is reset to Butt after this line so later strokes on the shared canvas are not
        // rounded.
        cv.StrokeLineCap = LineCap.Butt;

        // Solder pads
        cv.FillColor = on ? Color.FromArgb("#FFD740") : Color.FromArgb("#121E12");
        cv.FillEllipse(ledCX + 9, ledTY - 4, 8, 8);
        cv.StrokeColor = Color.FromArgb("#3A6A3A");
        cv.StrokeSize = 0.7f;
        cv.DrawEllipse(ledCX + 9, ledTY - 4, 8, 8);
        // The two pads swap colours with the state, so the pad the lead points at is always the
        // lit one.
        cv.FillColor = on ? Color.FromArgb("#121E12") : Color.FromArgb("#1E3A6E");
        cv.FillEllipse(ledCX - 1, ledTY - 4, 8, 8);
        cv.StrokeColor = Color.FromArgb("#1E3A6E");
        cv.StrokeSize = 0.7f;
        cv.DrawEllipse(ledCX - 1, ledTY - 4, 8, 8);

        // ── Green power indicator — top right ────────────────────────
        float gLEDX = X + 79, gLEDY = Y + 14;
        if (on) // glow halo
        {
            // The halo is 20 px wide and starts 5 px before the 10 px bead, so both share the
            // centre gLEDX + 5, gLEDY + 5.
            cv.FillColor = Color.FromArgb("#22FF44").WithAlpha(0.22f);
            cv.FillEllipse(gLEDX - 5, gLEDY - 5, 20, 20);
        }
        cv.FillColor = on ? Color.FromArgb("#00EE33") : Color.FromArgb("#0A1A0A");
        cv.FillEllipse(gLEDX, gLEDY, 10, 10);
        cv.StrokeColor = on ? Color.FromArgb("#009922") : Color.FromArgb("#0F1F0F");
        cv.StrokeSize = 0.8f;
        cv.DrawEllipse(gLEDX, gLEDY, 10, 10);
        cv.FontColor = on ? Color.FromArgb("#00EE33") : Color.FromArgb("#1A3A1A");
        cv.FontSize = 5;
        cv.DrawString(on ? "ON" : "OFF", X + 74, Y + 28, 22, 8,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ── Terminal strip area (near NO/NC pins) ────────────────────
        cv.FillColor = Color.FromArgb("#1A1A1A");
        // Runs from Y + H - 16 to Y + H - 3, just inside the bottom edge, behind the three
        // terminals drawn next at the COM, NO and NC columns.
        cv.FillRoundedRectangle(X + 4, Y + H - 16, W - 8, 13, 2);

        // Relay switch terminals (COM, NO, NC)
        foreach (float t in new[] { ComX, NoX, NcX })
        {
            cv.FillColor = Color.FromArgb("#505050");
            cv.FillEllipse(t - 5, Y + H - 14, 10, 9);
            cv.StrokeColor = Color.FromArgb("#2A2A2A");
            cv.StrokeSize = 0.7f;
            cv.DrawLine(t - 3, Y + H - 10, t + 3, Y + H - 10);
        }

        // ── Pins with labels (outside body) ──────────────────────────
        DrawPins(cv, on);

        // Label
        cv.FontColor = Color.FromArgb("#8B949E");
        cv.FontSize = 7.5f;
        // Drawn last, across the full body width just below the body.
        cv.DrawString("⚡ Relay", X, Y + H + 3, W, 12, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    /// <summary>
    /// Draws pin headers and labels outside the body, then hover rings and connection dots on top
    /// of them. The on flag turns IN green and decides which switch contact is bright: NO while
    /// activated, NC otherwise.
    /// </summary>
    private void DrawPins(ICanvas cv, bool on)
    {
        // Top row: VCC, IN, GND
        foreach (var (tx, label, color) in new[] {
            (VccX, "VCC", Color.FromArgb("#FF6600")),
            (InX,  "IN",  on ? Color.FromArgb("#3FB950") : Color.FromArgb("#3A5A6A")),
            (GndX, "GND", Color.FromArgb("#666666")) })
        {
            cv.FillColor = color;
            // Top headers fill the 10 px just above the body, with labels in the 10 px band above
            // that. The bottom row mirrors this below Y + H.
            cv.FillRoundedRectangle(tx - 3.5f, Y - 10, 7, 10, 1);
            cv.FontColor = color.WithAlpha(0.8f);
            cv.FontSize = 5.5f;
            cv.DrawString(label, tx - 12, Y - 21, 24, 10, HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        // Bottom row: COM, NO, NC
        foreach (var (tx, label, color) in new[] {
            (ComX, "COM", Color.FromArgb("#AAAAAA")),
            (NoX,  "NO",  on ? Color.FromArgb("#FFD740") : Color.FromArgb("#3A4A3A")),
            (NcX,  "NC",  on ? Color.FromArgb("#3A4A3A") : Color.FromArgb("#4488AA")) })
        {
            cv.FillColor = color;
            cv.FillRoundedRectangle(tx - 3.5f, Y + H, 7, 10, 1);
            cv.FontColor = color.WithAlpha(0.8f);
            cv.FontSize = 5.5f;
            cv.DrawString(label, tx - 12, Y + H + 10, 24, 10, HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        foreach (var pin in Pins)
        {
            if (pin.IsHovered)
            {
                cv.StrokeColor = Colors.White;
                cv.StrokeSize = 2;
                cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22);
            }
            // Only connected pins get a dot. A free pin shows just its header, with no grey dot.
            if (pin.IsConnected)
            {
                cv.FillColor = Color.FromArgb("#3FB950");
                cv.FillEllipse(pin.CanvasX - 4, pin.CanvasY - 4, 8, 8);
            }
        }
    }

    public override void DrawSchematic(ICanvas cv)
    {
        // The symbol box takes 80% of the width and 60% of the height from a 10% inset. At 100 by
        // 68 that is an 80 by 40.8 box at X + 10, Y + 6.8.
        float bx = X + W * 0.10f, by = Y + H * 0.10f;
        float bw = W * 0.8f, bh = H * 0.6f;

        cv.FillColor = Colors.White;
        cv.FillRectangle(bx, by, bw, bh);
        cv.StrokeColor = Colors.Black;
        cv.StrokeSize = 1.5f;
        cv.DrawRectangle(bx, by, bw, bh);

        // Coil symbol
        cv.StrokeSize = 1;
        // The coil feed runs from bx + 2 to 30% of the box width, then two 12 px arcs follow.
        cv.DrawLine(bx + 2, by + bh / 2, bx + bw * 0.3f, by + bh / 2);
        cv.DrawArc(bx + bw * 0.3f, by + bh / 2 - 6, 12, 12, 0, 180, false, false);
        cv.DrawArc(bx + bw * 0.3f + 12, by + bh / 2 - 6, 12, 12, 0, 180, false, false);
        cv.DrawLine(bx + bw * 0.3f + 24, by + bh / 2, bx + bw * 0.6f, by + bh / 2);

        // Switch symbol slanting over
        float cx = bx + bw * 0.65f, cy = by + bh / 2;
        // The switch is a post rising to cy - 2, a blade slanting 14 px right and up to cy - 8,
        // and a second post dropping from there to cy + 8.
        cv.DrawLine(cx, cy + 8, cx, cy - 2);
        cv.DrawLine(cx, cy - 2, cx + 14, cy - 8);
        cv.DrawLine(cx + 14, cy - 8, cx + 14, cy + 8);

        cv.FontColor = Colors.Black;
        cv.FontSize = 7;
        cv.DrawString("RELAY", bx, by + bh + 2, bw, 10, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    /// <summary>
    /// Uses the same fractions as VccX through NcX, so pins keep their places when the view
    /// changes. WireExitDY keeps the values set in BuildPins.
    /// </summary>
    public override void ApplySchematicPinPositions()
    {
        if (Pins.Count < 6) return;
        Pins[0].CanvasX = X + W * 0.18f; Pins[0].CanvasY = Y;
        Pins[1].CanvasX = X + W * 0.50f; Pins[1].CanvasY = Y;
        Pins[2].CanvasX = X + W * 0.82f; Pins[2].CanvasY = Y;
        Pins[3].CanvasX = X + W * 0.22f; Pins[3].CanvasY = Y + H;
        Pins[4].CanvasX = X + W * 0.50f; Pins[4].CanvasY = Y + H;
        Pins[5].CanvasX = X + W * 0.78f; Pins[5].CanvasY = Y + H;
    }
}
