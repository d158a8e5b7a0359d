/*
 * Renders a Bluetooth module as a canvas part with four header pins along its top edge, an LED
 * driven by the model's IsPowered flag, and a grip in the lower-right corner for dragging.
 * BuildPins lays out the pins in the fixed order VCC, TXD, RXD, GND. UpdatePinPositions and
 * ApplySchematicPinPositions rely on that order by index. The schematic view draws a generic IC
 * box and moves the power pins to the left edge and the data pins to the right.
 */
using Microsoft.Maui.Graphics;
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

public class BluetoothComponent : CanvasComponent
{
    public readonly BluetoothModule Model;

    public BluetoothComponent(BluetoothModule model, float x = 300, float y = 200)
    {
        Model = model; Label = "HC-05";
        W = 84; H = 46;
        X = x; Y = y;
        BuildPins();
    }

    /// <summary>
    /// The grip centre sits 7 in from the bottom-right corner: with W = 84 and H = 46 that is (X +
    /// 77, Y + 39).
    /// </summary>
    private float DragHandleCX => X + W - 7f;
    private float DragHandleCY => Y + H - 7f;

    public override bool HitDragHandle(float x, float y)
    {
        float dx = x - DragHandleCX, dy = y - DragHandleCY;
        // Comparing squared distances avoids a square root. The grip responds inside a circle of
        // radius 10 around its centre, slightly beyond the 14-wide square that is drawn.
        return dx * dx + dy * dy <= 10f * 10f;
    }

    private void BuildPins()
    {
        Pins.Clear();
        (string, PinRole, CylaRex.Models.Pin)[] hcPins =
        {
            ("VCC", PinRole.Power,   Model.VCC),
            ("TXD", PinRole.Digital, Model.TXD),
            ("RXD", PinRole.Digital, Model.RXD),
            ("GND", PinRole.Ground,  Model.GND),
        };
        // Pins are spaced evenly with one step of margin at each end: W / 5 = 16.8, giving X +
        // 16.8, 33.6, 50.4 and 67.2.
        float step = W / (hcPins.Length + 1);
        for (int i = 0; i < hcPins.Length; i++)
        {
            var (name, role, model) = hcPins[i];
            Pins.Add(new PinPoint { PinName = name, Role = role, ModelPin = model,
                                    CanvasX = X + step + i * step, CanvasY = Y });
        }
    }

    protected override void UpdatePinPositions()
    {
        if (Pins.Count < 4) return;
        // The count 4 is fixed here and must match the number of entries BuildPins adds, or the
        // two methods will place pins differently.
        float step = W / (4 + 1);
        for (int i = 0; i < 4; i++) { Pins[i].CanvasX = X + step + i * step; Pins[i].CanvasY = Y; }
    }

    public override void Draw(ICanvas cv)
    {
        // The LED glow and fill follow IsPowered on every frame, and no power state is kept on the
        // component.
        bool  on  = Model.IsPowered;
        var   btC = C("#3B82F6");
        cv.FillColor = C("#050810"); cv.FillRoundedRectangle(X + 3, Y + 3, W, H, 6);
        cv.FillColor = C("#0E1E30"); cv.FillRoundedRectangle(X, Y, W, H, 6);
        cv.FillColor = C("#142540"); cv.FillRoundedRectangle(X + 1, Y + 1, W - 2, H * 0.45f, 5);
        cv.StrokeColor = C("#1E3A5A"); cv.StrokeSize = 1; cv.DrawRoundedRectangle(X, Y, W, H, 6);

        float midsX = X + W - 32, midsY = Y + 12, midsSize = 22;
        cv.FillColor = C("#9AA5B1");
        cv.FillRoundedRectangle(midsX, midsY, midsSize, midsSize, 2);
        cv.StrokeColor = C("#5A6472");
        cv.StrokeSize = 1;
        cv.DrawRoundedRectangle(midsX, midsY, midsSize, midsSize, 2);
        cv.StrokeColor = C("#7A8492");
        for (int i = 1; i < 3; i++)
            cv.DrawLine(midsX, midsY + midsSize * i / 3f, midsX + midsSize, midsY + midsSize * i / 3f);
        cv.FontColor = Colors.White; cv.FontSize = 10;
        cv.DrawString("B", midsX, midsY, midsSize, midsSize, HorizontalAlignment.Center, VerticalAlignment.Center);

        float led1X = X + 14, ledY = Y + 26;
        if (on) { cv.FillColor = btC.WithAlpha(0.25f); cv.FillEllipse(led1X - 8, ledY - 8, 16, 16); }
        cv.FillColor = on ? btC : C("#1A2438"); cv.FillEllipse(led1X - 4, ledY - 4, 8, 8);
        cv.StrokeColor = on ? btC.WithAlpha(0.8f) : C("#2A3A50"); cv.StrokeSize = 1;
        cv.DrawEllipse(led1X - 4, ledY - 4, 8, 8);

        cv.FontColor = C("#8FB8E8"); cv.FontSize = 7.5f;
        cv.DrawString("HC-05", X + 4, Y + H - 15, W - 44, 12,
            HorizontalAlignment.Left, VerticalAlignment.Center);

        // Pins and grip are drawn after the body so they stay on top of it, and the label goes 4
        // below the bottom edge.
        DrawPins(cv);
        DrawDragHandle(cv);
        cv.FontColor = C("#8B949E"); cv.FontSize = 8;
        cv.DrawString(Label, X, Y + H + 4, W, 12, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    private void DrawDragHandle(ICanvas cv)
    {
        float sx = DragHandleCX, sy = DragHandleCY;
        cv.FillColor = C("#3B82F6").WithAlpha(0.18f); cv.FillRoundedRectangle(sx - 7, sy - 7, 14, 14, 3);
        cv.FillColor = C("#3B82F6").WithAlpha(0.65f);
        float r = 1.6f;
        for (int row = 0; row < 2; row++)
            for (int col = 0; col < 3; col++)
                cv.FillEllipse(sx - 4 + col * 4, sy - 2.5f + row * 4, r * 2, r * 2);
    }

    private void DrawPins(ICanvas cv)
    {
        foreach (var pin in Pins)
        {
            bool isVcc = pin.Role == PinRole.Power;
            bool isGnd = pin.Role == PinRole.Ground;
            // Power and ground pins keep fixed colours. Only the data pins turn green when
            // connected.
            var  pC    = isVcc ? C("#FF8800") : isGnd ? C("#666666")
                       : pin.IsConnected ? C("#3FB950") : C("#444444");
            cv.FillColor = pC; cv.FillEllipse(pin.CanvasX - 5, pin.CanvasY - 5, 10, 10);
            cv.FontColor = isVcc ? C("#FF8800") : C("#8B949E");
            cv.FontSize = 5.5f;
            cv.DrawString(pin.PinName, pin.CanvasX - 14, pin.CanvasY - 16, 28, 10,
                HorizontalAlignment.Center, VerticalAlignment.Center);
            if (pin.IsHovered) { cv.StrokeColor = Colors.White; cv.StrokeSize = 2; cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22); }
        }
    }

    public override void DrawSchematic(ICanvas cv) => DrawIcBox(cv, "BT\nHC-05");

    public override void ApplySchematicPinPositions()
    {
        if (Pins.Count < 4) return;
        // VCC (index 0) and GND (index 3) go on the left at one-third and two-thirds of the
        // height. TXD (1) and RXD (2) take the same heights on the right. Wire exits point 35
        // outward from each side.
        Pins[0].CanvasX = X;     Pins[0].CanvasY = Y + H * 0.33f; Pins[0].WireExitDX = -35;
        Pins[3].CanvasX = X;     Pins[3].CanvasY = Y + H * 0.67f; Pins[3].WireExitDX = -35;
        Pins[1].CanvasX = X + W; Pins[1].CanvasY = Y + H * 0.33f; Pins[1].WireExitDX = 35;
        Pins[2].CanvasX = X + W; Pins[2].CanvasY = Y + H * 0.67f; Pins[2].WireExitDX = 35;
    }
}
