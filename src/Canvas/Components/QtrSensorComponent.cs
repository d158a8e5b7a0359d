using System;
using Microsoft.Maui.Graphics;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

/// <summary>
/// Canvas view of a QTR sensor model: 8 output pins S1..S8, then VCC and GND, all on the top edge,
/// with a draggable line-position strip under the board.
/// </summary>
public class QtrSensorComponent : CanvasComponent
{
    public readonly QtrSensor Model;

    // Sensor module: 8 photoreflectors on the board band, pin row on the top edge,
    // line-position strip below the board.
    private const float Gap    = 20f;     // sensor pitch
    private const float FirstX = 20f;     // leftmost sensor offset from board edge
    private const float BoardH = 58f;     // sensor band height
    private const float StripTop = 64f;   // Y offset of the line-position strip
    private const float StripH = 26f;     // strip band height
    // Scale of the strip, shared by DragSlider and the drawing of the line.
    private const float PxPerCm = 21.052631f;

    public QtrSensorComponent(QtrSensor model, float x = 300, float y = 200)
    {
        Model = model;
        Label = "QTR-8";
        // Sensors span X+20..X+160 (20 + 7*20); VCC at X+182 and GND at X+204 fit inside the 222
        // width.
        W = 222f;   // 8 sensors at FirstX..FirstX+7*Gap, VCC/GND pins further right
        H = 90f;
        X = x; Y = y;
        BuildPins();
    }

    /// <summary>
    /// Sensor i (0..7) centre; e.g. i = 7 gives X + 20 + 140 = X + 160.
    /// </summary>
    private float SensorX(int i) => X + FirstX + i * Gap;

    // Centre of the line sensor pair (sensors 4 and 5 of 8) - both the resting
    // position of the line and the zero of the slider strip.
    private float CenterX => (SensorX(3) + SensorX(4)) / 2f;

    /// <summary>
    /// Pin order is fixed: index 0..7 are S1..S8, 8 is VCC, 9 is GND; UpdatePinPositions relies on
    /// these indices.
    /// </summary>
    private void BuildPins()
    {
        Pins.Clear();
        for (int i = 0; i < 8; i++)
            Pins.Add(new PinPoint { PinName = $"S{i + 1}", Role = PinRole.Digital, ModelPin = Model.Outputs[i] });
        Pins.Add(new PinPoint { PinName = "VCC", Role = PinRole.Power,  ModelPin = Model.VCC });
        Pins.Add(new PinPoint { PinName = "GND", Role = PinRole.Ground, ModelPin = Model.GND });
        UpdatePinPositions();
    }

    protected override void UpdatePinPositions()
    {
        // Skips until all 10 pins exist, so indexing Pins[8] and Pins[9] cannot go out of range.
        if (Pins.Count < 10) return;
        for (int i = 0; i < 8; i++) { Pins[i].CanvasX = SensorX(i); Pins[i].CanvasY = Y; }
        Pins[8].CanvasX = X + 182f; Pins[8].CanvasY = Y;
        Pins[9].CanvasX = X + 204f; Pins[9].CanvasY = Y;
    }

    // Hit: the whole strip band.
    public bool HitSlider(float x, float y) =>
        x >= X && x <= X + W && y >= Y + StripTop - 2 && y <= Y + StripTop + StripH + 2;

    // Line offset in cm relative to the resting (centred) line position.
    public void DragSlider(float worldX) => Model.LineOffset = (worldX - CenterX) / PxPerCm;

    // Hit: the type label area on the board.
    public bool HitTypeToggle(float x, float y) =>
        x >= X + 6 && x <= X + 78 && y >= Y + 38 && y <= Y + BoardH - 2;

    /// <summary>
    /// The board band (BoardH) and the strip band (StripTop..StripTop+StripH) do not overlap, so
    /// the hit areas for the type label and the slider stay apart.
    /// </summary>
    public override void Draw(ICanvas cv)
    {
        bool pwr = Model.Powered;
        // Board shadow
        cv.FillColor = Color.FromArgb("#2A0606");
        cv.FillRoundedRectangle(X + 3, Y + 4, W, BoardH, 6);
        // Board body
        cv.FillColor = Color.FromArgb("#8E1B1B");
        cv.FillRoundedRectangle(X, Y, W, BoardH, 6);
        // Lighter edge strip
        cv.FillColor = Color.FromArgb("#A52626");
        cv.FillRoundedRectangle(X + 3, Y + 1, W - 6, BoardH - 52, 3);
        cv.StrokeColor = Color.FromArgb("#C24040");
        cv.StrokeSize = 1.2f;
        cv.DrawRoundedRectangle(X, Y, W, BoardH, 6);

        // 8 sensors
        for (int i = 0; i < 8; i++)
        {
            float cx = SensorX(i);
            float cy = Y + 22;
            // Model.Value is scaled by 1000 to 0..1 for the LED alpha; unpowered sensors show the
            // dimmest 0.15 alpha.
            float v = pwr ? Model.Value(i) / 1000f : 0;
            cv.FillColor = Color.FromArgb("#0A0A0A");
            cv.FillRoundedRectangle(cx - 6, cy - 8, 12, 16, 3);
            cv.FillColor = Color.FromArgb("#3FB950").WithAlpha(0.15f + 0.85f * v);
            cv.FillEllipse(cx - 4, cy - 4, 8, 8);
            cv.FontColor = Color.FromArgb("#FFD6D6");
            cv.FontSize = 6;
            cv.DrawString(pwr ? Model.Value(i).ToString() : "—", cx - 10, cy + 9, 20, 8,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        cv.FontColor = Colors.White;
        cv.FontSize = 8.5f;
        cv.DrawString(Model.Analog ? "QTR-8A" : "QTR-8RC", X + 8, Y + 40, 70, 14,
            HorizontalAlignment.Left, VerticalAlignment.Center);
        cv.FontColor = Color.FromArgb("#FFE0E0");
        cv.FontSize = 7;
        cv.DrawString(pwr ? $"LINE_POS {Model.Position}" : "VCC/GND?", X + W - 100, Y + 40, 92, 14,
            HorizontalAlignment.Right, VerticalAlignment.Center);

        // -------- Line-position strip --------
        float sy = Y + StripTop;
        // Band
        cv.FillColor = Color.FromArgb("#0D0D1A");
        cv.FillRoundedRectangle(X, sy, W, StripH, 6);
        cv.StrokeColor = Color.FromArgb("#2A2A3A");
        cv.StrokeSize = 0.8f;
        cv.DrawRoundedRectangle(X, sy, W, StripH, 6);

        // Tape band through the strip at the (clamped) line position.
        float halfW = PxPerCm * 1.8f;
        // Same PxPerCm as DragSlider, so the thumb sits under the pointer that set the offset;
        // e.g. offset 1 cm puts it 21.05 px right of CenterX.
        float lineX = CenterX + (float)Model.LineOffset * PxPerCm;
        // Tape is 1.8 cm wide (about 37.9 px) and clipped 2 px inside the strip; if it is fully
        // off the strip the clipped width is not positive and nothing is drawn.
        float taped = Math.Max(X + 2, lineX - halfW / 2);
        float tapeR = Math.Min(X + W - 2, lineX + halfW / 2);
        if (tapeR > taped)
        {
            cv.FillColor = Color.FromArgb("#4A5468");
            cv.FillRoundedRectangle(taped, sy + 3, tapeR - taped, StripH - 6, 4);
        }

        // Line thumb - the drag target.
        float railY = sy + StripH / 2;
        cv.FillColor = Color.FromArgb("#1A1A2A");
        cv.FillEllipse(lineX - 7, railY - 7, 14, 14);
        cv.StrokeColor = Color.FromArgb("#E05A5A");
        cv.StrokeSize = 1.5f;
        cv.DrawEllipse(lineX - 7, railY - 7, 14, 14);
        cv.FillColor = Color.FromArgb("#E05A5A");
        cv.FillEllipse(lineX - 2.5f, railY - 2.5f, 5, 5);

        // Pin labels + dots
        foreach (var pin in Pins)
        {
            Color pinColor = pin.Role switch
            {
                PinRole.Power => Color.FromArgb("#FF8800"),
                PinRole.Ground => Color.FromArgb("#AAAAAA"),
                _ => Color.FromArgb("#79C0FF"),
            };
            cv.FontColor = pinColor;
            cv.FontSize = 6;
            cv.DrawString(pin.PinName, pin.CanvasX - 11, pin.CanvasY - 15, 22, 10,
                HorizontalAlignment.Center, VerticalAlignment.Center);
            cv.FillColor = pin.IsConnected ? pinColor : Color.FromArgb("#444444");
            cv.FillEllipse(pin.CanvasX - 4.5f, pin.CanvasY - 4.5f, 9, 9);
            if (pin.IsHovered)
            {
                cv.StrokeColor = Colors.White;
                cv.StrokeSize = 2;
                cv.DrawEllipse(pin.CanvasX - 10, pin.CanvasY - 10, 20, 20);
            }
        }
    }
}
