/*
 * Draws an interactive rotary potentiometer with three pins and lets a pointer drag turn it.
 * HitKnob decides whether a press lands on the knob, and BeginRotate records the pointer's angle
 * around the knob centre. Each later RotateBy converts the change in that angle into a change of
 * Model.Fraction. Draw reads Fraction back to place the value arc and needle, and takes its accent
 * colour from whether the wiper pin is High. Pins are created in the order VCC, wiper, GND, and
 * both pin-layout methods address them by those indices.
 */
using Microsoft.Maui.Graphics;
using CylaRex.Canvas.Components;
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

public class PotentiometerComponent : CanvasComponent
{
    public readonly Potentiometer Model;
    /// <summary>
    /// Pointer angle in degrees, stored by the last BeginRotate or RotateBy. RotateBy measures each
    /// step from it, so a drag must start with BeginRotate or its first step is measured from 0°.
    /// </summary>
    private float _lastAngle;

    public PotentiometerComponent(Potentiometer model, float x = 300, float y = 200)
    {
        Model = model; Label = "Pot"; W = 80; H = 80;
        // BuildPins comes last so pin positions use the final X and Y.
        X = x; Y = y; BuildPins();
    }

    private void BuildPins()
    {
        Pins.Clear();
        // With W = H = 80, VCC sits at the left edge mid-height (X, Y + 40), the wiper at the top
        // centre (X + 40, Y), and GND at the right edge (X + 80, Y + 40).
        float midX = X + W / 2, midY = Y + H / 2;
        Pins.Add(new PinPoint { PinName = "VCC",         Role = PinRole.Power,  ModelPin = Model.VCC,
            CanvasX = X,     CanvasY = midY });
        Pins.Add(new PinPoint { PinName = "Wiper (OUT)", Role = PinRole.Analog, ModelPin = Model.Wiper,
            CanvasX = midX,  CanvasY = Y });
        Pins.Add(new PinPoint { PinName = "GND",         Role = PinRole.Ground, ModelPin = Model.GND,
            CanvasX = X + W, CanvasY = midY });
    }

    protected override void UpdatePinPositions()
    {
        // Returns unchanged if the pins are not yet built; otherwise repeats BuildPins' positions
        // for the current X and Y.
        if (Pins.Count < 3) return;
        float midX = X + W / 2, midY = Y + H / 2;
        Pins[0].CanvasX = X;     Pins[0].CanvasY = midY;
        Pins[1].CanvasX = midX;  Pins[1].CanvasY = Y;
        Pins[2].CanvasX = X + W; Pins[2].CanvasY = midY;
    }

    // Knob centre in canvas coords
    private float KnobCX => X + W / 2;
    /// <summary>
    /// The knob centre sits 4px below the panel centre, at (X + 40, Y + 44).
    /// </summary>
    private float KnobCY => Y + H / 2 + 4;
    private float KnobR  => 18f;

    // ── Hit test — tap on knob ────────────────────────────────────────────────
    public bool HitKnob(float x, float y)
    {
        float dx = x - KnobCX, dy = y - KnobCY;
        // Compares squared distances to avoid a square root. The radius gets 2px of slack, so a
        // press up to 20px from the centre counts.
        return dx * dx + dy * dy <= (KnobR + 2) * (KnobR + 2);
    }

    // ── Drag to rotate ────────────────────────────────────────────────────────
    public void BeginRotate(float px, float py)
    {
        _lastAngle = AngleAt(px, py);
    }

    public void RotateBy(float px, float py)
    {
        float now = AngleAt(px, py);
        // Atan2 jumps between +180° and −180° when the pointer crosses the knob's left side. The
        // loops fold delta back into −180..180; for example, 170° to −170° gives −340°, which is
        // corrected to +20°.
        float delta = now - _lastAngle;
        while (delta >  180) delta -= 360;
        while (delta < -180) delta += 360;
        // Storing the new angle makes each call incremental. A 20° turn changes Fraction by 20 /
        // 270 × 0.9 ≈ 0.067, so a full 270° drag moves it by 0.9.
        _lastAngle = now;
        // Scaled rotation for fine control
        Model.SetFraction(Model.Fraction + delta / 270f * 0.9f);
    }

    /// <summary>
    /// Returns the pointer's angle around the knob centre in degrees, in −180..180. Canvas y grows
    /// downward, so the angle increases with clockwise motion on screen and clockwise drags raise
    /// Fraction.
    /// </summary>
    private float AngleAt(float px, float py)
        => MathF.Atan2(py - KnobCY, px - KnobCX) * 180f / MathF.PI;

    // ── Draw ─────────────────────────────────────────────────────────────────
    public override void Draw(ICanvas cv)
    {
        float cx = KnobCX, cy = KnobCY;
        float frac = Model.Fraction;
        // The wiper state picks the accent colour used by the border, value arc, needle, readout,
        // badge and OUT label.
        bool hi = Model.Wiper.State == PinState.High;
        Color accent = hi ? Color.FromArgb("#58A6FF") : Color.FromArgb("#445566");

        // ── Panel background ─────────────────────────────────────────────────
        cv.FillColor = Color.FromArgb("#1A2A1A");
        cv.FillRoundedRectangle(X, Y, W, H, 7);
        cv.StrokeColor = accent.WithAlpha(0.5f); cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(X, Y, W, H, 7);

        // ── Pin-to-body wires ────────────────────────────────────────────────
        cv.StrokeColor = Color.FromArgb("#C8A000").WithAlpha(0.6f); cv.StrokeSize = 1.5f;
        float sideY = Y + H / 2;
        // Side wires run from the VCC and GND pin points at mid-height to the knob's centre level,
        // 14px inside the panel. The top wire runs from the wiper pin 12px down.
        cv.DrawLine(X, sideY, X + 14, cy);
        cv.DrawLine(X + W, sideY, X + W - 14, cy);
        cv.DrawLine(X + W / 2, Y, X + W / 2, Y + 12);

        // ── Arc track (270°) ─────────────────────────────────────────────────
        float arcR = KnobR + 8;
        // The track starts at 225° and ends at −45°, a 270° sweep that leaves a 90° gap at the
        // bottom. The value arc covers the first Fraction × 270° of it; for example, 0.5 gives
        // 135°.
        float startDeg = 225f;
        float sweep    = frac * 270f;

        // Background arc
        cv.StrokeColor = Color.FromArgb("#2A3A4A"); cv.StrokeSize = 5;
        cv.DrawArc(cx - arcR, cy - arcR, arcR * 2, arcR * 2,
            startDeg, startDeg - 270f, false, false);

        // Value arc (coloured portion)
        if (frac > 0.005f)
        {
            // Runs only when Fraction exceeds 0.005, so a near-zero setting shows just the
            // background track.
            cv.StrokeColor = accent; cv.StrokeSize = 5;
            cv.DrawArc(cx - arcR, cy - arcR, arcR * 2, arcR * 2,
                startDeg, startDeg - sweep, false, false);
        }

        // ── Knob body ─────────────────────────────────────────────────────────
        cv.FillColor = Color.FromArgb("#2A2A2A");
        cv.FillEllipse(cx - KnobR, cy - KnobR, KnobR * 2, KnobR * 2);
        cv.StrokeColor = Color.FromArgb("#505050"); cv.StrokeSize = 1.5f;
        cv.DrawEllipse(cx - KnobR, cy - KnobR, KnobR * 2, KnobR * 2);

        // ── Pointer needle ────────────────────────────────────────────────────
        float needleAngleDeg = 135f + frac * 270f;
        // The needle angle is computed in screen space with y downward. Fraction 0 gives 135°
        // (lower left), 0.5 gives 270° (straight up) and 1 gives 405° (lower right). The tip lies
        // KnobR − 4 = 14px from the centre.
        float needleAngleRad = needleAngleDeg * MathF.PI / 180f;
        float nx = cx + MathF.Cos(needleAngleRad) * (KnobR - 4);
        float ny = cy + MathF.Sin(needleAngleRad) * (KnobR - 4);

        cv.StrokeColor = accent; cv.StrokeSize = 3;
        cv.StrokeLineCap = LineCap.Round;
        cv.DrawLine(cx, cy, nx, ny);
        // Stroke settings stay on the canvas after each call, so the line cap is set back to Butt
        // once the needle is drawn.
        cv.StrokeLineCap = LineCap.Butt;

        // Highlight
        cv.FillColor = Colors.White.WithAlpha(0.14f);
        cv.FillEllipse(cx - KnobR + 3, cy - KnobR + 3, 10, 8);

        // ── Resistance readout ────────────────────────────────────────────────
        cv.FontSize = 8.5f; cv.FontColor = accent;
        // The readout is Model.Value's ToString output, centred across the top 14px.
        cv.DrawString(Model.Value.ToString(), X, Y + 1, W, 14,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ── Wiper state ───────────────────────────────────────────────────────
        string stateTxt = hi ? "HIGH" : "LOW";
        Color stateColor = hi ? Color.FromArgb("#0A2A1A") : Color.FromArgb("#1A1A2A");
        float bw = 28, bh = 12;
        cv.FillColor = stateColor;
        // The HIGH/LOW badge is 28×12, centred on the knob x and placed 14px below the top edge.
        cv.FillRoundedRectangle(cx - bw / 2, Y + 14, bw, bh, 4);
        cv.StrokeColor = accent.WithAlpha(0.6f); cv.StrokeSize = 0.8f;
        cv.DrawRoundedRectangle(cx - bw / 2, Y + 14, bw, bh, 4);
        cv.FontSize = 7.5f; cv.FontColor = accent;
        cv.DrawString(stateTxt, cx - bw / 2, Y + 14, bw, bh,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ── Label + pin names ─────────────────────────────────────────────────
        cv.FontColor = Color.FromArgb("#8B949E"); cv.FontSize = 8;
        cv.DrawString("POT", X, Y + H + 2, W, 13,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        cv.FontSize = 6.5f;
        cv.FontColor = Color.FromArgb("#FF8800");
        cv.DrawString("VCC", X - 24, Y + H / 2 - 6, 22, 12,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontColor = Color.FromArgb("#AAAAAA");
        cv.DrawString("GND", X + W + 2, Y + H / 2 - 6, 22, 12,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontColor = accent;
        cv.DrawString("OUT", cx - 11, Y - 14, 22, 12,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ── Pin dots ──────────────────────────────────────────────────────────
        foreach (var pin in Pins)
        {
            Color dot = pin.Role == PinRole.Power
                ? Color.FromArgb("#FF8800")
                : pin.Role == PinRole.Ground ? Color.FromArgb("#AAAAAA") : accent;
            // A pin stays grey until it is connected, then takes its role colour: orange for
            // power, grey for ground, accent for the wiper.
            cv.FillColor = pin.IsConnected ? dot : Color.FromArgb("#444444");
            cv.FillEllipse(pin.CanvasX - 5, pin.CanvasY - 5, 10, 10);
            if (pin.IsHovered) { cv.StrokeColor = Colors.White; cv.StrokeSize = 2; cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22); }
        }

        // ── Hint when unconnected ─────────────────────────────────────────────
        bool anyConnected = Pins.Any(p => p.IsConnected);
        // The hint appears only while no pin is connected.
        if (!anyConnected)
        {
            cv.FontSize = 6; cv.FontColor = Color.FromArgb("#3A4A3A");
            cv.DrawString("tap knob", X, Y + H - 10, W, 12,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }

    public override void DrawSchematic(ICanvas cv)
    {
        // For an 80×80 component, the pin row is at Y + 33.6 and the body is 40×28 at (X + 20, Y +
        // 22), so its bottom edge is Y + 50.
        float cy = Y + H * 0.42f;                    // y of pin rows (wiper level)
        float bodyW = W * 0.50f;
        float bodyH = H * 0.35f;
        float bodyX = X + (W - bodyW) / 2;
        float bodyY = Y + (H - bodyH) / 2 - H * 0.05f;

        cv.StrokeColor = Colors.Black; cv.StrokeSize = 1.5f;

        // Left pin stub (VCC) — outside box
        cv.DrawLine(X, cy, bodyX, cy);
        // Right pin stub (GND)
        cv.DrawLine(bodyX + bodyW, cy, X + W, cy);

        // Main rectangle
        cv.FillColor = Colors.White;
        // The body is filled white and then outlined with the black stroke set above.
        cv.FillRectangle(bodyX, bodyY, bodyW, bodyH);
        cv.DrawRectangle(bodyX, bodyY, bodyW, bodyH);

        // Wiper line down from the bottom edge
        float midX = X + W / 2;
        float arrowTop = bodyY + bodyH;
        float arrowBot = arrowTop + H * 0.28f;
        // The wiper lead runs from the body's bottom edge 0.28·H (22.4px) down to Y + 72.4.
        cv.DrawLine(midX, arrowTop, midX, arrowBot);
        // Arrowhead
        cv.DrawLine(midX, arrowTop + 2, midX - 4, arrowTop + 8);
        // Two strokes from 2px below the body edge to 8px below form a head that points up into
        // the body.
        cv.DrawLine(midX, arrowTop + 2, midX + 4, arrowTop + 8);

        // Type label inside rect
        cv.FontColor = Colors.Black; cv.FontSize = 8;
        cv.DrawString("POT", bodyX, bodyY, bodyW, bodyH, HorizontalAlignment.Center, VerticalAlignment.Center);

        // Outer label
        cv.FontColor = Colors.DimGray; cv.FontSize = 7;
        cv.DrawString("Potentiometer", X, Y + H + 2, W, 12, HorizontalAlignment.Center, VerticalAlignment.Top);

        // Pin dots are drawn last so they sit above the body and leads.
        DrawPinDotsOnly(cv);
    }

    public override void ApplySchematicPinPositions()
    {
        if (Pins.Count < 3) return;
        // Uses the same Y + 0.42H as DrawSchematic, so VCC and GND land on the outer ends of the
        // drawn stubs.
        float cy = Y + H * 0.42f;
        Pins[0].CanvasX = X;       Pins[0].CanvasY = cy; Pins[0].WireExitDX = -35;
        // The wiper pin lands at Y + 65.6, on the drawn lead. The exit offsets send VCC's wire
        // left, the wiper's down and GND's right, each by 35px.
        Pins[1].CanvasX = X + W/2; Pins[1].CanvasY = Y + H * 0.82f; Pins[1].WireExitDY = 35;
        Pins[2].CanvasX = X + W;   Pins[2].CanvasY = cy; Pins[2].WireExitDX = 35;
    }
}
