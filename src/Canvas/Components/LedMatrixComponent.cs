using Microsoft.Maui.Graphics;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

/// <summary>
/// Canvas part for the 8×8 MAX7219 LED matrix. Its five pins run along the bottom edge in the
/// order VCC, GND, DIN, CS, CLK; the dots show the model's grid while it is powered.
/// </summary>
public class LedMatrixComponent : CanvasComponent
{
    public readonly LedMatrix Model;

    public LedMatrixComponent(LedMatrix model, float x = 300, float y = 200)
    {
        Model = model; Label = "MATRIX 8×8";
        W = 120; H = 132;
        X = x; Y = y;
        BuildPins();
    }

    private void BuildPins()
    {
        Pins.Clear();
        (string, PinRole, CylaRex.Models.Pin)[] mxPins =
        {
            ("VCC", PinRole.Power,   Model.VCC),
            ("GND", PinRole.Ground,  Model.GND),
            ("DIN", PinRole.Digital, Model.DIN),
            ("CS",  PinRole.Digital, Model.CS),
            ("CLK", PinRole.Digital, Model.CLK),
        };
        foreach (var (name, role, model) in mxPins)
            Pins.Add(new PinPoint { PinName = name, Role = role, ModelPin = model });
        UpdatePinPositions();
    }

    protected override void UpdatePinPositions() => DistributePinsHorizontally(Pins, X, Y + H, W, 28);

    public override void Draw(ICanvas cv)
    {
        cv.FillColor = C("#050810"); cv.FillRoundedRectangle(X + 3, Y + 3, W, H, 6);
        cv.FillColor = C("#0E3A22"); cv.FillRoundedRectangle(X, Y, W, H, 6);
        cv.StrokeColor = C("#1E5A3A"); cv.StrokeSize = 1; cv.DrawRoundedRectangle(X, Y, W, H, 6);

        // The dot face is a black square with 8×8 cells; a lit dot is red and dims with Brightness
        // (0..15).
        float face = W - 16, cell = face / LedMatrix.Size, fx = X + 8, fy = Y + 8;
        cv.FillColor = C("#111111"); cv.FillRectangle(fx, fy, face, face);
        var lit = C("#FF3030").WithAlpha(0.35f + 0.65f * Math.Clamp(Model.Brightness, 0, 15) / 15f);
        for (int r = 0; r < LedMatrix.Size; r++)
            for (int c = 0; c < LedMatrix.Size; c++)
            {
                cv.FillColor = Model.IsOn && Model.Dot(r, c) ? lit : C("#2A1414");
                cv.FillEllipse(fx + c * cell + 1.5f, fy + r * cell + 1.5f, cell - 3, cell - 3);
            }

        foreach (var pin in Pins)
        {
            var pC = pin.Role == PinRole.Power ? C("#FF8800") : pin.Role == PinRole.Ground ? C("#666666")
                   : pin.IsConnected ? C("#3FB950") : C("#444444");
            cv.FillColor = pC; cv.FillEllipse(pin.CanvasX - 5, pin.CanvasY - 5, 10, 10);
            cv.FontColor = C("#8B949E"); cv.FontSize = 6;
            cv.DrawString(pin.PinName, pin.CanvasX - 12, pin.CanvasY - 16, 24, 10,
                HorizontalAlignment.Center, VerticalAlignment.Center);
            if (pin.IsHovered) { cv.StrokeColor = Colors.White; cv.StrokeSize = 2; cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22); }
        }
        cv.FontColor = C("#8B949E"); cv.FontSize = 8;
        cv.DrawString(Label, X, Y + H + 8, W, 12, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    public override void DrawSchematic(ICanvas cv) => DrawIcBox(cv, "MAX7219\n8×8");

    public override void ApplySchematicPinPositions()
    {
        // Supply pins on the left, the three data pins on the right.
        DistributePinsVertically(Pins.Take(2).ToList(), X, Y, H, -35);
        DistributePinsVertically(Pins.Skip(2).ToList(), X + W, Y, H, 35);
    }
}
