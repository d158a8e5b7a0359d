/*
 * Draws an axial resistor with two pins, Pin A on the left edge and Pin B on the right, both at
 * mid height. The live view draws leads, a tan body with four colour bands from Model.ColorBands
 * and the Model.ResistanceLabel text, then pin dots and a drag handle. The schematic view draws a
 * labelled box between two leads and moves each pin's wire exit outward. HitDragHandle tests the
 * same centre that DrawDragHandle draws around, since both read DragHandleCX and DragHandleCY.
 */
using CylaRex.Models.Components;
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas.Components;

public class ResistorComponent : CanvasComponent
{
    public readonly Resistor Model;

    public ResistorComponent(Resistor model, float x = 300, float y = 200)
    {
        Model = model;
        Label = "Resistor";
        // At 80 by 30 the leads span the full width, and the pins sit at its two ends.
        W = 80; H = 30;
        X = x; Y = y;
        BuildPins();
    }

    private void BuildPins()
    {
        Pins.Clear();
        Pins.Add(new PinPoint { PinName = "Pin A", Role = PinRole.Analog, ModelPin = Model.PinA, CanvasX = X, CanvasY = Y + H / 2 });
        Pins.Add(new PinPoint { PinName = "Pin B", Role = PinRole.Analog, ModelPin = Model.PinB, CanvasX = X + W, CanvasY = Y + H / 2 });
    }

    protected override void UpdatePinPositions()
    {
        // Returns while fewer than two pins exist, so the indices below stay in range.
        if (Pins.Count < 2) return;
        float cy = Y + H / 2;
        Pins[0].CanvasX = X;     Pins[0].CanvasY = cy;
        Pins[1].CanvasX = X + W; Pins[1].CanvasY = cy;
    }

    // Drag handle (small dot, top-center).
    private float DragHandleCX => X + W / 2f;   // top-center
    /// <summary>
    /// At the default size the handle centre is X + 40, Y + 6, which lies over the top edge of the
    /// body.
    /// </summary>
    private float DragHandleCY => Y + 6f;

    // Hit test: a circle of radius 11 around the drag handle.
    public override bool HitDragHandle(float x, float y)
    {
        float dx = x - DragHandleCX, dy = y - DragHandleCY;
        // Compares the squared distance with 121 to avoid a square root. The 14 px square drawn
        // around the handle reaches about 9.9 px from its centre, so the whole square lies inside
        // this circle.
        return dx * dx + dy * dy <= 11f * 11f;
    }

    public override void Draw(ICanvas cv)
    {
        float cx = X + W / 2, cy = Y + H / 2;
        float bodyW = 42f, bodyH = 18f;
        // The body is 42 by 18, centred in the box. At W = 80 and H = 30 it runs from X + 19 to X
        // + 61 and from Y + 6 to Y + 24.
        float bodyX = cx - bodyW / 2, bodyY = cy - bodyH / 2;

        var (b1, b2, b3, b4) = Model.ColorBands;

        // Lead wires
        cv.StrokeColor = Color.FromArgb("#AAAAAA");
        cv.StrokeSize = 2.5f;
        cv.DrawLine(X, cy, bodyX, cy);
        cv.DrawLine(bodyX + bodyW, cy, X + W, cy);

        // Tan resistor body
        cv.FillColor = Color.FromArgb("#D4A96A");
        cv.FillRoundedRectangle(bodyX, bodyY, bodyW, bodyH, 5);
        cv.StrokeColor = Color.FromArgb("#A07840");
        cv.StrokeSize = 1;
        cv.DrawRoundedRectangle(bodyX, bodyY, bodyW, bodyH, 5);

        // Color bands
        DrawBand(cv, bodyX + 6, bodyY, bodyH, b1);
        DrawBand(cv, bodyX + 13, bodyY, bodyH, b2);
        DrawBand(cv, bodyX + 20, bodyY, bodyH, b3);
        // Each band is 5 px wide. The first three have 2 px gaps between them, and the fourth is
        // set 8 px past the third.
        DrawBand(cv, bodyX + 33, bodyY, bodyH, b4);

        // Resistance label below
        cv.FontColor = Color.FromArgb("#E0E0E0");
        cv.FontSize = 8.5f;
        cv.DrawString(Model.ResistanceLabel, X, Y + H + 2, W, 13, HorizontalAlignment.Center, VerticalAlignment.Center);

        // Pin dots
        DrawPinDots(cv, Color.FromArgb("#58A6FF"));

        // Drawn last so the handle stays on top of the body it overlaps.
        DrawDragHandle(cv);
    }

    // Small dotted handle at top-center that signals "grab here to move this component".
    private void DrawDragHandle(ICanvas cv)
    {
        float hx = DragHandleCX, hy = DragHandleCY;
        cv.FillColor = Color.FromArgb("#58A6FF").WithAlpha(0.18f);
        cv.FillRoundedRectangle(hx - 7, hy - 7, 14, 14, 3);
        cv.FillColor = Color.FromArgb("#58A6FF").WithAlpha(0.65f);
        float dotD = 1.6f;
        // Two rows of three dots on a 4 px grid, each dot 3.2 px across.
        for (int row = 0; row < 2; row++)
            for (int col = 0; col < 3; col++)
                cv.FillEllipse(hx - 4 + col * 4, hy - 2.5f + row * 4, dotD * 2, dotD * 2);
    }

    public override void DrawSchematic(ICanvas cv)
    {
        float cy = Y + H / 2;
        // The box is half the width and 55% of the height. At 80 by 30 that is 40 by 16.5,
        // centred, with the resistance text inside it.
        float bodyW = W * 0.5f, bodyH = H * 0.55f;
        float bodyX = X + (W - bodyW) / 2, bodyY = Y + (H - bodyH) / 2;

        cv.StrokeColor = Colors.Black;
        cv.StrokeSize = 1.5f;
        cv.DrawLine(X, cy, bodyX, cy);
        cv.DrawLine(bodyX + bodyW, cy, X + W, cy);

        cv.FillColor = Colors.White;
        cv.FillRectangle(bodyX, bodyY, bodyW, bodyH);
        cv.DrawRectangle(bodyX, bodyY, bodyW, bodyH);

        cv.FontColor = Colors.Black;
        cv.FontSize = 7.5f;
        cv.DrawString(Model.ResistanceLabel, bodyX, bodyY, bodyW, bodyH, HorizontalAlignment.Center, VerticalAlignment.Center);

        cv.FontColor = Colors.DimGray;
        cv.FontSize = 7;
        cv.DrawString("R", X, Y + H + 2, W, 12, HorizontalAlignment.Center, VerticalAlignment.Top);

        DrawPinDotsOnly(cv);
    }

    public override void ApplySchematicPinPositions()
    {
        if (Pins.Count < 2) return;
        float cy = Y + H / 2;
        // WireExitDX points 35 px outward from each end: left for Pin A, right for Pin B.
        Pins[0].CanvasX = X;       Pins[0].CanvasY = cy; Pins[0].WireExitDX = -35;
        Pins[1].CanvasX = X + W;   Pins[1].CanvasY = cy; Pins[1].WireExitDX = 35;
    }

    private static void DrawBand(ICanvas cv, float x, float by, float bodyH, string hex)
    {
        cv.FillColor = Color.FromArgb(hex);
        // Inset 1 px at top and bottom so the body outline stays visible above and below each
        // band.
        cv.FillRectangle(x, by + 1, 5, bodyH - 2);
    }

    private void DrawPinDots(ICanvas cv, Color sigCol)
    {
        foreach (var pin in Pins)
        {
            // Connected pins take the colour passed in, and free pins are dark grey.
            cv.FillColor = pin.IsConnected ? sigCol : Color.FromArgb("#444444");
            cv.FillEllipse(pin.CanvasX - 5, pin.CanvasY - 5, 10, 10);
            if (pin.IsHovered)
            {
                cv.StrokeColor = Colors.White;
                cv.StrokeSize = 2;
                cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22);
            }
        }
    }
}
