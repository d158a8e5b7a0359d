/*
 * Renders a 9 V battery as a canvas part in two styles: a pictorial view with snap terminals on
 * top, and a schematic cell symbol. It keeps its two connection points in step with both views.
 * BuildPins creates the points once, VCC first and GND second. UpdatePinPositions and
 * ApplySchematicPinPositions later move them by that index order, so all three methods must agree
 * on it. The voltage text comes from the model, and the colours change when the model's voltage is
 * anything other than the V9 setting.
 */
using Microsoft.Maui.Graphics;
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

public class Battery9VComponent: CanvasComponent
{
    /// <summary>
    /// Supplies the pin objects and the voltage labels. It is read on every draw, so a change to
    /// the model shows on the next repaint.
    /// </summary>
    public readonly Battery9V Model;

    public Battery9VComponent(Battery9V model, float x = 300, float y = 200)
    {
        Model = model; Label = "9V Battery";
        W = 54; H = 92;
        X = x; Y = y;
        // Pins are built only after X, Y, W and H are set, because their positions are computed
        // from those fields.
        BuildPins();
    }

    private void BuildPins()
    {
        Pins.Clear();
        // VCC sits right of centre on the top edge: with W = 54 and X = 300 it lands at 300 +
        // 35.64 = 335.64. The negative exit offset sends wires upward out of the terminal.
        Pins.Add(new PinPoint { PinName = "VCC (+9V)", Role = PinRole.Power,  ModelPin = Model.Positive,
                                CanvasX = X + W * 0.66f, CanvasY = Y, WireExitDY = -28f });
        Pins.Add(new PinPoint { PinName = "GND (−)",   Role = PinRole.Ground, ModelPin = Model.Negative,
                                CanvasX = X + W * 0.32f, CanvasY = Y, WireExitDY = -28f });
    }

    /// <summary>
    /// The hit band spans the full width and runs from Y + 28 to Y + 70, matching the dark label
    /// panel drawn at Y + 30 with height 40. It only reports a hit and changes nothing.
    /// </summary>
    public bool HitVoltageToggle(float x, float y)
        => x >= X && x <= X + W && y >= Y + 28 && y <= Y + 70;

    protected override void UpdatePinPositions()
    {
        // Index access assumes the order set by BuildPins. With fewer than two pins nothing moves.
        if (Pins.Count < 2) return;
        Pins[0].CanvasX = X + W * 0.66f; Pins[0].CanvasY = Y;
        Pins[1].CanvasX = X + W * 0.32f; Pins[1].CanvasY = Y;
    }

    public override void Draw(ICanvas cv)
    {
        float x = X, y = Y;
        // Layers are drawn back to front (offset shadow, then body, then the darker top cap), so
        // each later fill covers the earlier ones.
        cv.FillColor = C("#111111"); cv.FillRoundedRectangle(x + 3, y + 18, W, H - 14, 6);
        cv.FillColor = C("#1E1E1E"); cv.FillRoundedRectangle(x,     y + 18, W, H - 18, 6);
        cv.FillColor = C("#0A0A0A"); cv.FillRoundedRectangle(x + 2, y + 2,  W - 4, 22, 7);

        // The terminals use the same 0.32 and 0.66 width fractions as the pins, so each pin lands
        // on its terminal: GND at X + 17.28 with W = 54.
        float gx = x + W * 0.32f, gy = y + 12;
        cv.FillColor = C("#787878"); cv.FillEllipse(gx-10, gy-10, 20, 20);
        cv.FillColor = C("#AAAAAA"); cv.FillEllipse(gx-8,  gy-8,  16, 16);
        cv.FillColor = C("#686868"); cv.FillEllipse(gx-5,  gy-5,  10, 10);
        cv.FillColor = C("#505050"); cv.FillEllipse(gx-3,  gy-3,   6,  6);

        float vx = x + W * 0.66f, vy = y + 12;
        cv.FillColor = C("#888888"); cv.FillEllipse(vx - 7, vy - 7, 14, 14);
        cv.FillColor = C("#D4D4D4"); cv.FillEllipse(vx - 5, vy - 5, 10, 10);
        cv.FillColor = C("#C8A000"); cv.FillEllipse(vx - 2, vy - 2,  4,  4);

        cv.FillColor = C("#2A2A2A"); cv.FillRoundedRectangle(x + 2, y + 30, W - 4, 40, 3);
        cv.StrokeColor = C("#3A3A3A"); cv.StrokeSize = 1;
        cv.DrawLine(x + 2, y + 27, x + W - 2, y + 27);

        // Any voltage other than V9 counts as direct DC. In that case the main label turns orange
        // and shrinks from 22 to 16, a red DC tag is added, and the sub-label moves 8 down to
        // clear the tag.
        bool isDirectDc = Model.Voltage != BatteryVoltage.V9;
        cv.FontColor = isDirectDc ? C("#FF6622") : C("#FFD700");
        cv.FontSize  = isDirectDc ? 16 : 22;
        cv.DrawString(Model.VoltageLabel,
            x, y + 30, W, 24,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        if (isDirectDc)
        {
            cv.FillColor = C("#3A0000");
            cv.FillRoundedRectangle(x + 6, y + 55, W - 12, 9, 2);
            cv.FontColor = C("#FF4444");
            cv.FontSize = 4.5f;
            cv.DrawString("⚡ DC",
                x + 6, y + 55, W - 12, 9,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }
        cv.FontColor = C("#666666");
        cv.FontSize  = 4.5f;
        cv.DrawString(Model.VoltageSubLabel,
            x, y + 56 + (isDirectDc ? 8 : 0), W, 9,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        cv.FontColor = C("#888888"); cv.FontSize = 7;
        cv.DrawString("−", x + 2, y + 3, W * 0.44f, 14,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontColor = C("#FFB020");
        cv.DrawString("+", x + W * 0.5f, y + 3, W * 0.5f, 14,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        cv.StrokeColor = C("#2A2A2A"); cv.StrokeSize = 0.8f;
        // Four grooves 4 apart, from Y + 76 to Y + 88, stay inside the body, whose height is 92.
        for (int i = 0; i < 4; i++) cv.DrawLine(x + 6, y + 76 + i*4, x + W - 6, y + 76 + i*4);

        foreach (var pin in Pins)
        {
            bool gnd = pin.Role == PinRole.Ground;
            cv.FillColor = gnd ? C("#333333") : C("#C8A000");
            cv.FillRoundedRectangle(pin.CanvasX - 3.5f, pin.CanvasY - 14, 7, 14, 1);
            cv.StrokeColor = gnd ? C("#FF6B6B") : C("#F0883E");
            cv.StrokeSize = 1.2f;
            cv.DrawRoundedRectangle(pin.CanvasX - 3.5f, pin.CanvasY - 14, 7, 14, 1);
            if (pin.IsConnected) { cv.FillColor = C("#3FB950"); cv.FillEllipse(pin.CanvasX - 4, pin.CanvasY - 4, 8, 8); }
            if (pin.IsHovered)
            {
                cv.StrokeColor = Colors.White; cv.StrokeSize = 2;
                cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22);
            }
        }

        if (IsSelected)
        {
            cv.StrokeColor = C("#58A6FF").WithAlpha(0.8f); cv.StrokeSize = 1.5f;
            cv.DrawRoundedRectangle(x - 4, y - 4, W + 8, H + 8, 8);
        }
    }
    public override void DrawSchematic(ICanvas cv)
    {
        float cx = X + W / 2f;
        float cy = Y + H / 2f;

        cv.StrokeColor = Colors.Black;
        cv.StrokeSize = 1.5f;
        cv.DrawLine(X, cy, cx - 18, cy);
        cv.DrawLine(cx + 18, cy, X + W, cy);

        // IEEE battery symbol: alternating long/short bars
        float[] segs = { -12f, -4f, +4f, +12f };
        // Offsets alternate long and short, starting long. Bars at −12 and +4 are 55% of H (50.6
        // with H = 92) and bars at −4 and +12 are 30% (27.6). The lead wires stop 18 from the
        // centre, leaving a gap on each side.
        bool longBar = true;
        foreach (float dx in segs)
        {
            float h = longBar ? H * 0.55f : H * 0.30f;
            cv.DrawLine(cx + dx, cy - h / 2f, cx + dx, cy + h / 2f);
            longBar = !longBar;
        }

        cv.FontColor = Colors.Black;
        cv.FontSize  = 10;
        cv.DrawString("+", X, cy - H * 0.35f, 14, 14, HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.DrawString("−", X + W - 14, cy - H * 0.35f, 14, 14, HorizontalAlignment.Center, VerticalAlignment.Center);

        cv.FontSize  = 7.5f;
        cv.FontColor = Colors.DimGray;
        cv.DrawString(Model.VoltageLabel, X, Y + H + 2, W, 12, HorizontalAlignment.Center, VerticalAlignment.Top);

        DrawPinDotsOnly(cv);
    }

    public override void ApplySchematicPinPositions()
    {
        // The schematic layout puts VCC on the left edge and GND on the right, both at mid-height,
        // matching the + and − marks drawn there. The exit offsets push wires 35 outward
        // horizontally.
        if (Pins.Count < 2) return;
        float cy = Y + H / 2f;
        Pins[0].CanvasX      = X;     // VCC (+) left edge
        Pins[0].CanvasY      = cy;
        Pins[0].WireExitDX   = -35f;
        Pins[1].CanvasX      = X + W; // GND (−) right edge
        Pins[1].CanvasY      = cy;
        Pins[1].WireExitDX   = +35f;
    }
}
