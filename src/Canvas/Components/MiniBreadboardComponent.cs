/*
 * Draws a two-half mini breadboard on the canvas and keeps twelve wiring pins over it: a power pin
 * on the top edge, a ground pin on the bottom edge, and one tie-point pin per row in each half.
 * BuildPins creates the pins in a fixed order (power, ground, five left rows, five right rows).
 * UpdatePinPositions and ApplySchematicPinPositions both address pins by those indices. Pin
 * placement and Draw read the same computed row and column properties, so the pin rings land on
 * the drawn holes.
 */
using Microsoft.Maui.Graphics;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

public class MiniBreadboardComponent : CanvasComponent
{
    /// <summary>
    /// Supplies the model pins; TiePoints is indexed 0–9, left half first, so it must hold at least
    /// ten entries.
    /// </summary>
    public readonly MiniBreadboard Model;

    private const float HoleSpX  = 14f;  // spacing between columns
    private const float RailH    = 14f;  // height of +/- rail strip
    private const float TopMargin = 18f; // space for column labels
    /// <summary>
    /// Used as the divisor in HoleSpY; the row loops themselves count to a literal 5.
    /// </summary>
    private const float Rows     = 5f;

    public MiniBreadboardComponent(MiniBreadboard model, float x = 200, float y = 200)
    {
        Model    = model;
        Label    = "Mini Breadboard";
        W        = 210;
        H        = 120;
        X        = x;
        Y        = y;
        // BuildPins runs after X and Y are set, because pin coordinates are absolute canvas
        // positions computed from them.
        BuildPins();
    }

    /// <summary>
    /// With H = 120 this is (120 − 18 − 28 − 6) / 5 = 13.6, the vertical pitch of the five hole
    /// rows between the two rails.
    /// </summary>
    private float HoleSpY => (H - TopMargin - RailH * 2 - 6) / Rows;
    /// <summary>
    /// The first row band starts below the label strip, the top rail and a 4px gap, at Y + 36. Row
    /// r is centred at StartY + r·HoleSpY + HoleSpY/2, so row 0 is at Y + 42.8 and row 4 at Y +
    /// 97.2.
    /// </summary>
    private float StartY  => Y + TopMargin + RailH + 4;
    private float StartXL => X + 14;
    /// <summary>
    /// The right half starts 14px past the midline, at X + 119 with W = 210, against X + 14 for the
    /// left half.
    /// </summary>
    private float StartXR => X + W / 2 + 14; // right half

    private void BuildPins()
    {
        // Clearing first keeps the list at exactly twelve entries if BuildPins runs again.
        Pins.Clear();
        // Power
        Pins.Add(new PinPoint { PinName = "PWR (+)", Role = PinRole.Power,  ModelPin = Model.PowerPositive, CanvasX = X + 14, CanvasY = Y,     WireExitDY = -28 });
        // Power and ground get opposite WireExitDY signs (−28 and +28), matching their top and
        // bottom edges; row pins use 0.
        Pins.Add(new PinPoint { PinName = "GND (−)", Role = PinRole.Ground, ModelPin = Model.PowerNegative, CanvasX = X + 14, CanvasY = Y + H, WireExitDY = 28 });
        // Left half
        for (int r = 0; r < 5; r++)
            Pins.Add(new PinPoint { PinName = $"L{r+1}", Role = PinRole.Analog, ModelPin = Model.TiePoints[r],
                CanvasX = StartXL + HoleSpX * 2, CanvasY = StartY + r * HoleSpY + HoleSpY / 2, WireExitDY = 0 });
        // Each row's single pin sits on the third column, offset 2·HoleSpX = 28, so left pins are
        // at X + 42 and right pins at X + 147. The right half reads TiePoints[5 + r].
        for (int r = 0; r < 5; r++)
            Pins.Add(new PinPoint { PinName = $"R{r+1}", Role = PinRole.Analog, ModelPin = Model.TiePoints[5 + r],
                CanvasX = StartXR + HoleSpX * 2, CanvasY = StartY + r * HoleSpY + HoleSpY / 2, WireExitDY = 0 });
    }

    protected override void UpdatePinPositions()
    {
        // A list shorter than twelve, such as before BuildPins has filled it, is left untouched
        // instead of being indexed out of range.
        if (Pins.Count < 12) return;
        // Repeats BuildPins' formulas for the current X and Y; the two must change together or
        // pins drift off the drawn holes.
        Pins[0].CanvasX = X + 14; Pins[0].CanvasY = Y;
        Pins[1].CanvasX = X + 14; Pins[1].CanvasY = Y + H;
        for (int r = 0; r < 5; r++)
        {
            // Indices 2–6 are the left rows and 7–11 the right rows, following BuildPins'
            // insertion order.
            Pins[2 + r].CanvasX = StartXL + HoleSpX * 2; Pins[2 + r].CanvasY = StartY + r * HoleSpY + HoleSpY / 2;
            Pins[7 + r].CanvasX = StartXR + HoleSpX * 2; Pins[7 + r].CanvasY = StartY + r * HoleSpY + HoleSpY / 2;
        }
    }

    public override void Draw(ICanvas cv)
    {
        // Each geometry property is evaluated once per draw. Painting order matters: shadow, body,
        // rails, hole area, divider, labels, holes, and pin rings last so they sit over the holes.
        float ox = X, oy = Y, spY = HoleSpY, sy = StartY, sxl = StartXL, sxr = StartXR;

        // Block shadow
        cv.FillColor = Color.FromArgb("#111111");
        cv.FillRoundedRectangle(ox + 4, oy + 4, W, H, 5);

        // Off-white block
        cv.FillColor = Color.FromArgb("#E8E4D4");
        cv.FillRoundedRectangle(ox, oy, W, H, 5);

        // + rail (top)
        cv.FillColor = Color.FromArgb("#CC1A14");
        cv.FillRoundedRectangle(ox + 2, oy + 2, W - 4, RailH, 3);
        cv.FontColor = Colors.White; cv.FontSize = 7;
        cv.DrawString("+", ox + 4, oy + 2, RailH, RailH, HorizontalAlignment.Center, VerticalAlignment.Center);
        // rail holes (+)
        cv.FillColor = Color.FromArgb("#991010");
        // Fourteen rail holes, c = 1..14, run from ox + 28 to ox + 184 in 12px steps.
        for (int c = 1; c < 15; c++) cv.FillEllipse(ox + 16 + c * 12, oy + 4, 6, 6);

        // − rail (bottom)
        cv.FillColor = Color.FromArgb("#1050C8");
        cv.FillRoundedRectangle(ox + 2, oy + H - RailH - 2, W - 4, RailH, 3);
        cv.FontColor = Colors.White; cv.FontSize = 7;
        cv.DrawString("−", ox + 4, oy + H - RailH - 2, RailH, RailH, HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FillColor = Color.FromArgb("#103090");
        for (int c = 1; c < 15; c++) cv.FillEllipse(ox + 16 + c * 12, oy + H - RailH + 2, 6, 6);

        // Hole area background
        cv.FillColor = Color.FromArgb("#F0EDE0");
        cv.FillRoundedRectangle(ox + 2, oy + TopMargin, W - 4, H - TopMargin - RailH - 2, 2);

        // Center divider
        float cx = ox + W / 2;
        cv.FillColor = Color.FromArgb("#C8C4B4");
        // The divider is TopMargin (18px) wide and starts at cx − 9, so it is centred on the line
        // drawn next.
        cv.FillRoundedRectangle(cx - 9, oy + TopMargin, TopMargin, H - TopMargin - RailH - 2, 3);
        cv.StrokeColor = Color.FromArgb("#B0AC9C"); cv.StrokeSize = 0.5f;
        cv.DrawLine(cx, oy + TopMargin, cx, oy + H - RailH - 2);

        // Row number labels (1-5)
        cv.FontColor = Color.FromArgb("#999999"); cv.FontSize = 5.5f;
        for (int r = 0; r < 5; r++)
            cv.DrawString($"{r+1}", ox + 4, sy + r * spY + spY / 2 - 5, 9, 10,
                HorizontalAlignment.Center, VerticalAlignment.Center);

        // Column labels
        string[] colL = { "a","b","c","d","e" };
        string[] colR = { "f","g","h","i","j" };
        for (int c = 0; c < 5; c++)
        {
            cv.FontColor = Color.FromArgb("#777766"); cv.FontSize = 5;
            // Each label sits in a 10px box starting 5px left of its column x, which centres it
            // over the column.
            cv.DrawString(colL[c], sxl + c * HoleSpX - 5, oy + TopMargin + 2, 10, 8,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }
        for (int c = 0; c < 5; c++)
        {
            cv.FontColor = Color.FromArgb("#777766"); cv.FontSize = 5;
            cv.DrawString(colR[c], sxr + c * HoleSpX - 5, oy + TopMargin + 2, 10, 8,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        // Holes
        for (int r = 0; r < 5; r++)
        {
            float hy = sy + r * spY + spY / 2;
            for (int c = 0; c < 5; c++)
            {
                float hx = sxl + c * HoleSpX;
                cv.FillColor = Color.FromArgb("#AAAAAA");
                // Each hole is a 7px light disc with a 4px darker centre, both on the same row and
                // column points the pins use.
                cv.FillEllipse(hx - 3.5f, hy - 3.5f, 7, 7);
                cv.FillColor = Color.FromArgb("#808080");
                cv.FillEllipse(hx - 2, hy - 2, 4, 4);
            }
        }
        for (int r = 0; r < 5; r++)
        {
            float hy = sy + r * spY + spY / 2;
            for (int c = 0; c < 5; c++)
            {
                float hx = sxr + c * HoleSpX;
                cv.FillColor = Color.FromArgb("#AAAAAA");
                cv.FillEllipse(hx - 3.5f, hy - 3.5f, 7, 7);
                cv.FillColor = Color.FromArgb("#808080");
                cv.FillEllipse(hx - 2, hy - 2, 4, 4);
            }
        }

        // Tie-point contact holes
        foreach (var pin in Pins)
        {
            var col = pin.Role == PinRole.Power ? Color.FromArgb("#C8A000")
                    : pin.Role == PinRole.Ground ? Color.FromArgb("#3355BB")
                    : Color.FromArgb("#6688CC");
            cv.StrokeColor = col.WithAlpha(0.5f); cv.StrokeSize = 1;
            cv.DrawEllipse(pin.CanvasX - 5, pin.CanvasY - 5, 10, 10);
            // A connected pin is filled green inside its 10px ring; hovering adds a 22px white
            // ring.
            if (pin.IsConnected) { cv.FillColor = Color.FromArgb("#3FB950"); cv.FillEllipse(pin.CanvasX - 4, pin.CanvasY - 4, 8, 8); }
            if (pin.IsHovered)   { cv.StrokeColor = Colors.White; cv.StrokeSize = 2; cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22); }
        }

        if (IsSelected)
        {
            cv.StrokeColor = Color.FromArgb("#58A6FF").WithAlpha(0.8f);
            // The selection outline sits 4px outside the block on every side.
            cv.StrokeSize = 1.5f; cv.DrawRoundedRectangle(ox - 4, oy - 4, W + 8, H + 8, 8);
        }
    }

    /// <summary>
    /// Delegates schematic drawing to DrawIcBox with a two-line label.
    /// </summary>
    public override void DrawSchematic(ICanvas cv) => DrawIcBox(cv, "BB\nBreadboard");

    public override void ApplySchematicPinPositions()
    {
        if (Pins.Count < 12) return;
        // In schematic layout, power and ground move to the left edge at 10% and 90% of the
        // height.
        Pins[0].CanvasX = X;       Pins[0].CanvasY = Y + H * 0.1f;
        Pins[1].CanvasX = X;       Pins[1].CanvasY = Y + H * 0.9f;
        // Left column pins (pins 2–6)
        var leftPins  = Pins.Skip(2).Take(5).ToList();
        var rightPins = Pins.Skip(7).Take(5).ToList();
        // Left rows go to DistributePinsVertically with X and a band starting 10% down and 80%
        // tall; right rows go with X + W and the full height.
        DistributePinsVertically(leftPins,  X, Y + H * 0.10f, H * 0.80f, 0);
        DistributePinsVertically(rightPins, X + W, Y, H, 0);
    }
}
