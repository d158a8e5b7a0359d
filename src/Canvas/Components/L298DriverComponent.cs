/*
 * Draws an L298N dual H-bridge module on the canvas and binds twelve pin points to the pins of an
 * L298Driver model. BuildPins creates the pins in a fixed index order: 0–3 on the left (ENA, IN1,
 * IN2, GND), 4–7 on the right (ENB, IN3, IN4, VCC) and 8–11 along the bottom (OUT1–OUT4).
 * UpdatePinPositions, Draw and ApplySchematicPinPositions all pick pins by those indices, so that
 * order must stay in step across them. Draw reads pin levels and motor direction and speed from
 * the model on every call.
 */
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

public class L298DriverComponent : CanvasComponent
{
    /// <summary>
    /// Each PinPoint's ModelPin refers to one of this model's pins, and Draw reads the motor state
    /// and speed from it every frame.
    /// </summary>
    public readonly L298Driver Model;

    /// <summary>
    /// With the first side pin at Y + 14, the four side pins land at Y+14, 36, 58 and 80, all
    /// inside the 100-high board.
    /// </summary>
    private const float PinSpacingY = 22f;
    /// <summary>
    /// Outputs start at X + 12, so they fall at X+12, 40, 68 and 96, all inside the 120-wide board.
    /// </summary>
    private const float PinSpacingX = 28f;

    /// <summary>
    /// Size and position are set before BuildPins because every pin coordinate is computed from X,
    /// Y, W and H.
    /// </summary>
    public L298DriverComponent(L298Driver model, float x = 300, float y = 200)
    {
        Model = model; Label = "L298N";
        W = 120; H = 100;
        X = x; Y = y;
        BuildPins();
    }

    // 12 pins: ENA IN1 IN2 GND (left), ENB IN3 IN4 VCC (right), OUT1 OUT2 OUT3 OUT4 (bottom)
    private void BuildPins()
    {
        // Clearing first keeps the list at exactly twelve entries if BuildPins runs again, which
        // the index-based methods rely on.
        Pins.Clear();
        float lx = X, rx = X + W;
        // For example, Y = 200 puts the left and right pins at y = 214, 236, 258 and 280.
        float ty = Y + 14;

        // Left pins (top to bottom)
        (string n, PinRole r, Pin p)[] left = [
            ("ENA", PinRole.Digital, Model.ENA), ("IN1", PinRole.Digital, Model.IN1),
            ("IN2", PinRole.Digital, Model.IN2), ("GND", PinRole.Ground,  Model.GND)
        ];
        for (int i = 0; i < left.Length; i++)
            Pins.Add(new PinPoint { PinName = left[i].n, Role = left[i].r, ModelPin = left[i].p,
                CanvasX = lx, CanvasY = ty + i * PinSpacingY });

        // Right pins
        (string n, PinRole r, Pin p)[] right = [
            ("ENB", PinRole.Digital, Model.ENB), ("IN3", PinRole.Digital, Model.IN3),
            ("IN4", PinRole.Digital, Model.IN4), ("VCC", PinRole.Power,   Model.VCC)
        ];
        for (int i = 0; i < right.Length; i++)
            Pins.Add(new PinPoint { PinName = right[i].n, Role = right[i].r, ModelPin = right[i].p,
                CanvasX = rx, CanvasY = ty + i * PinSpacingY });

        // Bottom pins (outputs)
        (string n, Pin p)[] outs = [("OUT1",Model.OUT1),("OUT2",Model.OUT2),("OUT3",Model.OUT3),("OUT4",Model.OUT4)];
        // With X = 300 and Y = 200, the outputs sit at x = 312, 340, 368 and 396, on the bottom
        // edge y = 300.
        float bx = X + 12;
        for (int i = 0; i < outs.Length; i++)
            Pins.Add(new PinPoint { PinName = outs[i].n, Role = PinRole.Digital, ModelPin = outs[i].p,
                CanvasX = bx + i * PinSpacingX, CanvasY = Y + H });
    }

    // Re-sync PinPoint.CanvasX/Y with X,Y after movement.
    protected override void UpdatePinPositions()
    {
        // Indices up to 11 are written below, so a shorter list is left untouched instead of being
        // indexed past its end.
        if (Pins.Count < 12) return;
        float ty = Y + 14;
        // This repeats the BuildPins geometry, so any layout change must be made in both places.
        for (int i = 0; i < 4; i++) { Pins[i].CanvasX = X;         Pins[i].CanvasY = ty + i * PinSpacingY; }
        for (int i = 0; i < 4; i++) { Pins[4 + i].CanvasX = X + W; Pins[4 + i].CanvasY = ty + i * PinSpacingY; }
        float bx = X + 12;
        for (int i = 0; i < 4; i++) { Pins[8 + i].CanvasX = bx + i * PinSpacingX; Pins[8 + i].CanvasY = Y + H; }
    }

    /// <summary>
    /// Layers are painted back to front: shadow, board, heatsink, IC, motor badges, then the three
    /// pin groups. This keeps the pads, connection dots and hover rings on top. Pins use their
    /// stored CanvasX/CanvasY, which UpdatePinPositions keeps in step with X and Y.
    /// </summary>
    public override void Draw(Microsoft.Maui.Graphics.ICanvas cv)
    {
        float cx = X, cy = Y;

        // Module PCB
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#050A0A"); cv.FillRoundedRectangle(cx + 4, cy + 4, W, H, 8);
        // The board is drawn over the shadow, which was filled 4 px down and right. The lighter
        // fill covers only the top 45% of the board.
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0E3320"); cv.FillRoundedRectangle(cx, cy, W, H, 8);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#123D28"); cv.FillRoundedRectangle(cx + 2, cy + 2, W - 4, H * 0.45f, 7);
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A5530"); cv.StrokeSize = 1;
        cv.DrawRoundedRectangle(cx, cy, W, H, 8);

        // Heatsink
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#606060"); cv.FillRoundedRectangle(cx + 30, cy - 8, 60, 12, 2);
        // There are five fins, 10 apart, from cx+34 to cx+74, inside the 60-wide block that starts
        // at cx+30 and rises 8 px above the board.
        for (int fi = 0; fi < 5; fi++) { cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#808080"); cv.StrokeSize = 1; cv.DrawLine(cx + 34 + fi * 10, cy - 7, cx + 34 + fi * 10, cy + 2); }

        // IC body
        float icX = cx + 22, icY = cy + 16, icW = 76, icH = 48;
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0A0A0A"); cv.FillRoundedRectangle(icX + 2, icY + 2, icW, icH, 3);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#141414"); cv.FillRoundedRectangle(icX, icY, icW, icH, 3);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1E1E1E"); cv.FillRoundedRectangle(icX + 2, icY + 2, icW - 4, 14, 2);
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#303030"); cv.StrokeSize = 0.8f; cv.DrawRoundedRectangle(icX, icY, icW, icH, 3);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#3FB950"); cv.FontSize = 9.5f; cv.DrawString("L298N", icX, icY + 4, icW, 20, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#505050"); cv.FontSize = 5.5f; cv.DrawString("DUAL H-BRIDGE", icX, icY + 24, icW, 10, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // Motor state indicators
        DrawMotorBadge(cv, icX + 4, icY + 34, "A", Model.MotorAState, Model.MotorASpeed);
        DrawMotorBadge(cv, icX + 40, icY + 34, "B", Model.MotorBState, Model.MotorBSpeed);

        // Left pins
        foreach (var p in Pins.Take(4))
        {
            // This group is coloured only by logic level, so GND here is drawn like the digital
            // inputs.
            bool hi = p.ModelPin.State == PinState.High;
            cv.FillColor = hi ? Microsoft.Maui.Graphics.Color.FromArgb("#58A6FF") : Microsoft.Maui.Graphics.Color.FromArgb("#1A2A3A");
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#305070"); cv.StrokeSize = 0.8f;
            // Pads extend right from the left edge into the board, and the label sits in an
            // 18-wide box to the left of the pin, right-aligned.
            cv.FillRoundedRectangle(p.CanvasX, p.CanvasY - 4, 10, 8, 2); cv.DrawRoundedRectangle(p.CanvasX, p.CanvasY - 4, 10, 8, 2);
            cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#8B949E"); cv.FontSize = 5.5f;
            cv.DrawString(p.PinName, p.CanvasX - 18, p.CanvasY - 5, 18, 10, Microsoft.Maui.Graphics.HorizontalAlignment.Right, Microsoft.Maui.Graphics.VerticalAlignment.Center);
            if (p.IsConnected) { cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#3FB950"); cv.FillEllipse(p.CanvasX - 4, p.CanvasY - 4, 8, 8); }
            if (p.IsHovered) DrawHoverRing(cv, p);
        }

        // Right pins
        foreach (var p in Pins.Skip(4).Take(4))
        {
            // Power and ground get fixed colours whatever their state, and only digital pins show
            // a High level. Pads extend left from the right edge, and labels sit to the right.
            bool pw = p.Role == PinRole.Power, gn = p.Role == PinRole.Ground;
            var col = pw ? Microsoft.Maui.Graphics.Color.FromArgb("#FF8800") : gn ? Microsoft.Maui.Graphics.Color.FromArgb("#555555") : p.ModelPin.State == PinState.High ? Microsoft.Maui.Graphics.Color.FromArgb("#CC66FF") : Microsoft.Maui.Graphics.Color.FromArgb("#2A1A3A");
            cv.FillColor = col;
            cv.StrokeColor = pw ? Microsoft.Maui.Graphics.Color.FromArgb("#885500") : gn ? Microsoft.Maui.Graphics.Color.FromArgb("#333333") : Microsoft.Maui.Graphics.Color.FromArgb("#603080"); cv.StrokeSize = 0.8f;
            cv.FillRoundedRectangle(p.CanvasX - 10, p.CanvasY - 4, 10, 8, 2); cv.DrawRoundedRectangle(p.CanvasX - 10, p.CanvasY - 4, 10, 8, 2);
            cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#8B949E"); cv.FontSize = 5.5f;
            cv.DrawString(p.PinName, p.CanvasX + 2, p.CanvasY - 5, 18, 10, Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Center);
            if (p.IsConnected) { cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#3FB950"); cv.FillEllipse(p.CanvasX - 4, p.CanvasY - 4, 8, 8); }
            if (p.IsHovered) DrawHoverRing(cv, p);
        }

        // Bottom pins (outputs)
        foreach (var p in Pins.Skip(8).Take(4))
        {
            bool hi = p.ModelPin.State == PinState.High;
            cv.FillColor = hi ? Microsoft.Maui.Graphics.Color.FromArgb("#3FB950") : Microsoft.Maui.Graphics.Color.FromArgb("#0D1E0D");
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A5530"); cv.StrokeSize = 0.8f;
            // Output pads hang 10 px below the bottom edge, with the label directly under the pad.
            cv.FillRoundedRectangle(p.CanvasX - 4, p.CanvasY, 8, 10, 2); cv.DrawRoundedRectangle(p.CanvasX - 4, p.CanvasY, 8, 10, 2);
            cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#8B949E"); cv.FontSize = 5;
            cv.DrawString(p.PinName, p.CanvasX - 10, p.CanvasY + 10, 20, 9, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
            if (p.IsConnected) { cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#3FB950"); cv.FillEllipse(p.CanvasX - 4, p.CanvasY - 4, 8, 8); }
            if (p.IsHovered) DrawHoverRing(cv, p);
        }

        // Module name
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#8B949E"); cv.FontSize = 8;
        // The output labels end 19 px below the board, so the module name at +24 clears them.
        cv.DrawString(Label, cx, cy + H + 24, W, 12, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    /// <summary>
    /// Speed is treated as a percentage of a 30 px bar. For example, speed 50 gives 30 * 50 / 100 =
    /// 15 px, and the text reads "MA▶50%" when running Forward. Any state other than Forward or
    /// Backward shows a neutral background and "■".
    /// </summary>
    private static void DrawMotorBadge(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by, string ch, DcMotorState state, int speed)
    {
        var col = state switch { DcMotorState.Forward => Microsoft.Maui.Graphics.Color.FromArgb("#1A4731"), DcMotorState.Backward => Microsoft.Maui.Graphics.Color.FromArgb("#2D1A4A"), _ => Microsoft.Maui.Graphics.Color.FromArgb("#1A1A2A") };
        cv.FillColor = col; cv.FillRoundedRectangle(bx, by, 32, 10, 3);
        // The bar is drawn only for a positive speed; zero or below leaves just the background and
        // text.
        if (speed > 0)
        {
            // speed bar
            var barCol = state == DcMotorState.Forward
                ? Microsoft.Maui.Graphics.Color.FromArgb("#3FB950").WithAlpha(0.55f)
                : Microsoft.Maui.Graphics.Color.FromArgb("#CC66FF").WithAlpha(0.55f);
            cv.FillColor = barCol;
            cv.FillRoundedRectangle(bx + 1, by + 1, 30f * speed / 100f, 8, 2);
        }
        var arrow = state switch { DcMotorState.Forward => "▶", DcMotorState.Backward => "◀", _ => "■" };
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#E0E0E0"); cv.FontSize = 5;
        cv.DrawString($"M{ch}{arrow}{speed}%", bx, by, 32, 10, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    private static void DrawHoverRing(Microsoft.Maui.Graphics.ICanvas cv, PinPoint p)
    {
        cv.StrokeColor = Microsoft.Maui.Graphics.Colors.White; cv.StrokeSize = 2;
        // The 22 px ring is centred on the pin point and extends 11 px around it.
        cv.DrawEllipse(p.CanvasX - 11, p.CanvasY - 11, 22, 22);
    }

    public override void DrawSchematic(Microsoft.Maui.Graphics.ICanvas cv)
    {
        // Only the body is drawn here; pin placement for this view comes from
        // ApplySchematicPinPositions.
        DrawIcBox(cv, "L298N");
    }

    /// <summary>Distribute 12 pins across the schematic box:
    /// ENA/IN1/IN2/GND/ENB/IN3/IN4 on left, VCC on right, OUT1-OUT4 on bottom.</summary>
    public override void ApplySchematicPinPositions()
    {
        if (Pins.Count < 12) return;
        // The box spans 15–85% of the width and 10–90% of the height. With W = 120 and H = 100,
        // that is X+18 to X+102 and Y+10 to Y+90.
        float icX = X + W * 0.15f, icXEnd = X + W * 0.85f;
        float icY = Y + H * 0.10f, icYEnd = Y + H * 0.90f;
        float icHeight = icYEnd - icY, icWidth = icXEnd - icX;

        // The left list keeps index order, so GND (index 3) falls between IN2 and ENB, and VCC
        // (index 7) is the only pin on the right.
        var left = Pins.Take(4).Concat(Pins.Skip(4).Take(3)).ToList();
        var right = new List<PinPoint> { Pins[7] };
        var bottom = Pins.Skip(8).Take(4).ToList();

        DistributePinsVertically(left, icX, icY, icHeight, -35);
        DistributePinsVertically(right, icXEnd, icY, icHeight, 35);
        DistributePinsHorizontally(bottom, icX, icYEnd, icWidth, 35);
    }
}
