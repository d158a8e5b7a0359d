/*
 * Draws a smoke-sensor module on the circuit canvas and lets the user set its simulated smoke
 * level by dragging a slider drawn on the module. The model's SmokeLevel drives the drawing and is
 * written only by DragSlider, which maps a horizontal world position on the track to a value from
 * 0 to 1023. Draw reads SmokeLevel and IsDetecting on every repaint, so a changed level shows on
 * the next frame. Four pins are created once in a fixed order (VCC, GND, DO, AO). The breadboard
 * layout and the schematic layout both address them by index, so that order must not change.
 */
namespace CylaRex.Canvas.Components;

using CylaRex.Models;
using CylaRex.Models.Components;

public class SmokeSensorComponent : CanvasComponent
{
    /// <summary>
    /// Shared sensor model whose SmokeLevel and IsDetecting set the slider position, the smoke
    /// puffs, the level text and the orange detecting colours.
    /// </summary>
    public readonly Models.Components.SmokeSensor Model;

    /// <summary>
    /// Slider geometry relative to the component origin: the track is inset 8 units on each side,
    /// so with W = 90 it spans X+8 to X+82, a width of 74, with its top at Y+72.
    /// </summary>
    private const float SliderPadX = 8f;
    private const float SliderTrackY = 72f;
    private const float SliderTrackH = 7f;
    private const float ThumbR = 7f;

    public SmokeSensorComponent(Models.Components.SmokeSensor model, float x = 300f, float y = 200f)
    {
        Model = model;
        Label = "Smoke Sensor";
        W = 90; H = 95;
        X = x; Y = y;
        // Pins must exist before any layout call, since both layout methods return early when
        // there are fewer than four.
        BuildPins();
    }

    private void BuildPins()
    {
        // Clearing first keeps the list at exactly four entries if this is ever called again.
        Pins.Clear();
        // Power and ground sit on the top edge at a quarter and three quarters of the width; the
        // two outputs mirror them on the bottom edge.
        Pins.Add(new PinPoint{ PinName="VCC", Role=PinRole.Power, ModelPin=Model.VCC, CanvasX=X+W*0.25f, CanvasY=Y });
        Pins.Add(new PinPoint{ PinName="GND", Role=PinRole.Ground, ModelPin=Model.GND, CanvasX=X+W*0.75f, CanvasY=Y });
        Pins.Add(new PinPoint{ PinName="DO", Role=PinRole.Digital, ModelPin=Model.DO, CanvasX=X+W*0.25f, CanvasY=Y+H });
        Pins.Add(new PinPoint{ PinName="AO", Role=PinRole.Analog, ModelPin=Model.AO, CanvasX=X+W*0.75f, CanvasY=Y+H });
    }

    protected override void UpdatePinPositions()
    {
        // Indices below rely on the order set in BuildPins: 0 is VCC, 1 is GND, 2 is DO, 3 is AO.
        if (Pins.Count < 4) return;
        Pins[0].CanvasX=X+W*0.25f; Pins[0].CanvasY=Y;
        Pins[1].CanvasX=X+W*0.75f; Pins[1].CanvasY=Y;
        Pins[2].CanvasX=X+W*0.25f; Pins[2].CanvasY=Y+H;
        Pins[3].CanvasX=X+W*0.75f; Pins[3].CanvasY=Y+H;
    }

    // Slider helpers
    private float TrackLeft  => X + SliderPadX;
    private float TrackRight => X + W - SliderPadX;
    /// <summary>
    /// Derived from the two edges so it follows any change to W or the padding; 74 units at the
    /// default width.
    /// </summary>
    private float TrackWidth => TrackRight - TrackLeft;
    /// <summary>
    /// Vertical centre of the track, Y + 75.5, which is both the thumb's centre and the centre of
    /// its hit circle.
    /// </summary>
    private float TrackCY    => Y + SliderTrackY + SliderTrackH * 0.5f;

    /// <summary>
    /// Linear map from level to track position, for example SmokeLevel 512 gives 512/1023 ≈ 0.5,
    /// placing the thumb about 37 units right of TrackLeft.
    /// </summary>
    private float ThumbX => TrackLeft + (Model.SmokeLevel / 1023f) * TrackWidth;

    /// <summary>
    /// Hit-tests a circle of radius 11 around the thumb centre (121 = 11²), which is larger than
    /// the drawn thumb radius of 7 and so easier to grab.
    /// </summary>
    public bool HitSlider(float x, float y)
    {
        float dx = x - ThumbX, dy = y - TrackCY;
        return (dx*dx + dy*dy) <= 121f;
    }

    public void DragSlider(float worldX)
    {
        // Normalises the pointer's X to the track; positions left of the track give negative
        // values and positions right of it give values above 1.
        float t = (worldX - TrackLeft) / TrackWidth;
        // Clamping keeps the level within 0..1023 however far the pointer is dragged past either
        // end.
        t = Math.Clamp(t, 0f, 1f);
        // The cast truncates, so only t = 1 reaches 1023; for example t = 0.5 gives 511.
        Model.SmokeLevel = (int)(t * 1023);
    }

    // Sensor cap hit for drag
    public bool HitCap(float x, float y)
    {
        // Same centre and radius 22 as the cap drawn in Draw, so the hit area matches the visible
        // circle.
        float cx = X + W / 2f;
        float cy = Y + 36f;
        float dx = x - cx, dy = y - cy;
        return (dx*dx + dy*dy) <= (22f * 22f);
    }

    /// <summary>
    /// Draws up to six layered puff groups above baseY; each group past the first appears at a
    /// higher intensity threshold and fades in from zero alpha at that threshold to its own maximum
    /// at full intensity.
    /// </summary>
    private static void DrawSmoke(Microsoft.Maui.Graphics.ICanvas cv, float cx, float baseY, float intensity)
    {
        // intensity: 0..1 mapped from SmokeLevel
        if (intensity <= 0.04f) return; // not enough to show anything meaningful

        // Smoke puffs rise from the top edge of the canvas component
        // Each puff is a set of soft ellipses stacked upward + slightly outward

        float rise = Math.Clamp(intensity, 0f, 1f);

        // Puff 1 — low, close to top
        byte a1 = (byte)(rise * 60f);
        // The alpha byte is written as the first two hex digits ahead of the grey, so opacity
        // follows intensity; at full intensity a1 is 60, which is hex 3C.
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a1:X2}AAAAAA");
        cv.FillEllipse(cx - 6, baseY - 10, 12, 8);
        cv.FillEllipse(cx + 2, baseY - 14, 10, 7);
        cv.FillEllipse(cx - 10, baseY - 12, 9, 6);

        // Puff 2 — mid rise, medium opacity — visible at low levels
        if (rise > 0.08f)
        {
            // Unlike the later groups, this alpha is not rebased to its threshold, so it appears
            // at once at about 10 out of 255 and reaches 108 at full intensity.
            byte a2 = (byte)(rise * 0.90f * 120f);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a2:X2}707070");
            cv.FillEllipse(cx - 20, baseY - 30, 28, 22);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a2:X2}686868");
            cv.FillEllipse(cx - 4,  baseY - 36, 32, 24);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a2:X2}606060");
            cv.FillEllipse(cx + 8,  baseY - 28, 26, 20);
        }

        // Puff 3 — high rise, light — visible at higher levels
        if (rise > 0.22f)
        {
            // Rebases intensity so this group fades in from its threshold; for example rise 0.61
            // gives t3 = 0.39 / 0.78 = 0.5 and an alpha of 52.
            float t3 = (rise - 0.22f) / 0.78f;
            byte a3  = (byte)(t3 * 105f);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a3:X2}909090");
            cv.FillEllipse(cx - 30, baseY - 56, 36, 28);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a3:X2}999999");
            cv.FillEllipse(cx - 10, baseY - 64, 40, 30);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a3:X2}888888");
            cv.FillEllipse(cx + 10, baseY - 54, 34, 26);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a3:X2}929292");
            cv.FillEllipse(cx - 18, baseY - 46, 28, 22);
        }

        // Puff 4 — very high rise, lighter grey
        if (rise > 0.42f)
        {
            // Same fade-in as the group above: zero just past 0.42, reaching 90 at full intensity.
            float t4 = (rise - 0.42f) / 0.58f;
            byte a4  = (byte)(t4 * 90f);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a4:X2}B8B8B8");
            cv.FillEllipse(cx - 38, baseY - 88, 42, 32);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a4:X2}BBBBBB");
            cv.FillEllipse(cx - 14, baseY - 98, 46, 36);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a4:X2}ADADAD");
            cv.FillEllipse(cx + 14, baseY - 86, 40, 30);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a4:X2}C0C0C0");
            cv.FillEllipse(cx - 6,  baseY - 76, 36, 28);
        }

        // Puff 5 — high level, near-white fog
        if (rise > 0.62f)
        {
            // Zero just past 0.62, reaching 75 at full intensity.
            float t5 = (rise - 0.62f) / 0.38f;
            byte a5  = (byte)(t5 * 75f);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a5:X2}D8D8D8");
            cv.FillEllipse(cx - 48, baseY - 124, 50, 36);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a5:X2}DDDDDD");
            cv.FillEllipse(cx - 18, baseY - 136, 54, 40);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a5:X2}D2D2D2");
            cv.FillEllipse(cx + 16, baseY - 122, 46, 34);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a5:X2}E0E0E0");
            cv.FillEllipse(cx - 30, baseY - 110, 40, 28);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a5:X2}DADADA");
            cv.FillEllipse(cx + 4,  baseY - 108, 44, 32);
        }

        // Puff 6 — peak level, highest and whitest puffs
        if (rise > 0.80f)
        {
            // Only the top fifth of the range shows this group; for example rise 0.9 gives t6 =
            // 0.5 and an alpha of 32. These ellipses reach up to 174 units above baseY, well
            // outside the component's bounds.
            float t6 = (rise - 0.80f) / 0.20f;
            byte a6  = (byte)(t6 * 65f);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a6:X2}E8E8E8");
            cv.FillEllipse(cx - 58, baseY - 162, 58, 44);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a6:X2}EBEBEB");
            cv.FillEllipse(cx - 24, baseY - 174, 62, 48);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a6:X2}E4E4E4");
            cv.FillEllipse(cx + 20, baseY - 160, 54, 42);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a6:X2}EFEFEF");
            cv.FillEllipse(cx - 40, baseY - 148, 50, 38);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb($"#{a6:X2}EDEDED");
            cv.FillEllipse(cx + 6,  baseY - 146, 56, 40);
        }
    }

    public override void Draw(Microsoft.Maui.Graphics.ICanvas cv)
    {
        bool detecting    = Model.IsDetecting;
        // Slider fraction in 0..1, reused for the smoke intensity and the track fill width.
        float sliderT     = Model.SmokeLevel / 1023f;
        float cx          = X + W / 2f;
        float capCY       = Y + 36f;

        // DO NOT translate — main view applies single world transform

        // ── Smoke — drawn first, above the component ─────────────────────────
        if (Model.SmokeLevel > 40)
            DrawSmoke(cv, cx, Y, sliderT);

        // Body
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A2A1A");
        // Everything from here on is painted after the smoke, so any overlap with the puffs shows
        // the body on top.
        cv.FillRoundedRectangle(X, Y, W, H, 6);
        cv.StrokeColor = detecting
            ? Microsoft.Maui.Graphics.Color.FromArgb("#FF6600")
            : Microsoft.Maui.Graphics.Color.FromArgb("#2A4A2A");
        cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(X, Y, W, H, 6);

        // ── Sensor cap (circle, upper area) ─────────────────────────────────
        float capR = 22f;
        Microsoft.Maui.Graphics.Color capAccent = detecting
            ? Microsoft.Maui.Graphics.Color.FromArgb("#FF6600")
            : Microsoft.Maui.Graphics.Color.FromArgb("#888888");

        // Glow ring when detecting
        if (detecting)
        {
            // A translucent disc 6 units wider than the cap on every side forms the glow behind
            // it.
            cv.FillColor = capAccent.WithAlpha(0.2f);
            cv.FillEllipse(cx-capR-6, capCY-capR-6,
                           (capR+6)*2, (capR+6)*2);
        }

        cv.FillColor = detecting
            ? Microsoft.Maui.Graphics.Color.FromArgb("#CC4400")
            : Microsoft.Maui.Graphics.Color.FromArgb("#555555");
        cv.FillEllipse(cx-capR, capCY-capR, capR*2, capR*2);

        cv.StrokeColor = capAccent;
        cv.StrokeSize  = 1.5f;
        cv.DrawEllipse(cx-capR, capCY-capR, capR*2, capR*2);

        // Sensing area dot grid
        cv.FillColor = Microsoft.Maui.Graphics.Colors.Black.WithAlpha(0.45f);
        // Draws a 3×3 grid of dots spaced 10 units apart, centred on the cap.
        for (int gx = -1; gx <= 1; gx++)
            for (int gy = -1; gy <= 1; gy++)
                cv.FillEllipse(cx+gx*10-2.5f, capCY+gy*10-2.5f, 5f, 5f);

        // Specular
        cv.FillColor = Microsoft.Maui.Graphics.Colors.White.WithAlpha(detecting ? 0.08f : 0.18f);
        cv.FillEllipse(cx-capR+4, capCY-capR+4, 14f, 10f);

        // Status LED
        cv.FillColor = detecting
            ? Microsoft.Maui.Graphics.Color.FromArgb("#FF2200")
            : Microsoft.Maui.Graphics.Color.FromArgb("#22AA22");
        // Status LED in the top-right corner: red while detecting, green otherwise.
        cv.FillEllipse(X+W-12, Y+5, 7, 7);

        // ── Level value ──────────────────────────────────────────────────────
        cv.FontColor = detecting
            ? Microsoft.Maui.Graphics.Color.FromArgb("#FF6600")
            : Microsoft.Maui.Graphics.Color.FromArgb("#58A6FF");
        cv.FontSize  = 8f;
        // The raw level from 0 to 1023, centred in a 12-unit band just above the slider track.
        cv.DrawString(Model.SmokeLevel.ToString(), X, Y+61, W, 12,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // ── Slider track ─────────────────────────────────────────────────────
        float tL=TrackLeft, tR=TrackRight, tW=TrackWidth;
        float tY = Y+SliderTrackY;

        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0D1A0D");
        cv.FillRoundedRectangle(tL, tY, tW, SliderTrackH, 3);
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A4A2A");
        cv.StrokeSize  = 0.8f;
        cv.DrawRoundedRectangle(tL, tY, tW, SliderTrackH, 3);

        // Skips the fill at levels 0 to 2, where the bar would be too thin to draw as a rounded
        // shape.
        if (sliderT > 0.002f)
        {
            Microsoft.Maui.Graphics.Color fillC = detecting
                ? Microsoft.Maui.Graphics.Color.FromArgb("#FF4400")
                : Microsoft.Maui.Graphics.Color.FromArgb("#3388FF");
            cv.FillColor = fillC;
            // Fill width scales with the level; for example a level of about half gives 37 of the
            // 74 units.
            cv.FillRoundedRectangle(tL, tY, tW*sliderT, SliderTrackH, 3);
        }

        // Thumb position uses the same ThumbX and TrackCY values as HitSlider, so drawing and
        // hit-testing stay aligned.
        float thumbX = ThumbX, thumbY = TrackCY;
        Microsoft.Maui.Graphics.Color thC = detecting
            ? Microsoft.Maui.Graphics.Color.FromArgb("#FF6600")
            : Microsoft.Maui.Graphics.Color.FromArgb("#58A6FF");
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A2A1A");
        cv.FillEllipse(thumbX-ThumbR, thumbY-ThumbR, ThumbR*2, ThumbR*2);
        cv.StrokeColor = thC;
        cv.StrokeSize  = 1.5f;
        cv.DrawEllipse(thumbX-ThumbR, thumbY-ThumbR, ThumbR*2, ThumbR*2);
        cv.FillColor   = thC;
        cv.FillEllipse(thumbX-2.5f, thumbY-2.5f, 5, 5);

        cv.FontColor = detecting
            ? Microsoft.Maui.Graphics.Color.FromArgb("#FF6600")
            : Microsoft.Maui.Graphics.Color.FromArgb("#8B949E");
        cv.FontSize  = 7.5f;
        // Caption under the body gains a warning mark while the model reports detection.
        cv.DrawString(detecting ? "MQ ⚠" : "MQ", X, Y+H+2, W, 13,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        cv.FontSize = 6.5f;
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#FF8800");
        // Pin labels are placed by hand at the same quarter and three-quarter X positions that
        // BuildPins uses, 13 units above the top edge or 2 units below the bottom edge.
        cv.DrawString("VCC", X+W*0.25f-11, Y-13, 22, 12, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#AAAAAA");
        cv.DrawString("GND", X+W*0.75f-11, Y-13, 22, 12, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#FF4444");
        cv.DrawString("DO", X+W*0.25f-11, Y+H+2, 22, 12, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#58A6FF");
        cv.DrawString("AO", X+W*0.75f-11, Y+H+2, 22, 12, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);

        foreach(var p in Pins)
        {
            // Digital pins fall to the default red case; a pin that is not connected is drawn dark
            // grey whatever its role.
            Microsoft.Maui.Graphics.Color c = p.Role switch {
                PinRole.Power  => Microsoft.Maui.Graphics.Color.FromArgb("#FF8800"),
                PinRole.Ground => Microsoft.Maui.Graphics.Color.FromArgb("#AAAAAA"),
                PinRole.Analog => Microsoft.Maui.Graphics.Color.FromArgb("#58A6FF"),
                _ => Microsoft.Maui.Graphics.Color.FromArgb("#FF4444"),
            };
            cv.FillColor = p.IsConnected ? c : Microsoft.Maui.Graphics.Color.FromArgb("#444444");
            cv.FillEllipse(p.CanvasX-5, p.CanvasY-5, 10, 10);
            if(p.IsHovered)
            {
                cv.StrokeColor=Microsoft.Maui.Graphics.Colors.White;
                cv.StrokeSize=2;
                cv.DrawEllipse(p.CanvasX-11,p.CanvasY-11,22,22);
            }
        }
    }
    public override void DrawSchematic(Microsoft.Maui.Graphics.ICanvas cv)
        => DrawIcBox(cv, "MQ\nSmoke");

    /// <summary>
    /// In schematic view power and ground go on the left edge and the two outputs on the right, at
    /// one third and two thirds of the height; WireExitDX sends wires 35 units outward from each
    /// side.
    /// </summary>
    public override void ApplySchematicPinPositions()
    {
        if (Pins.Count < 4) return;
        Pins[0].CanvasX = X;       Pins[0].CanvasY = Y + H * 0.33f; Pins[0].WireExitDX = -35;
        Pins[1].CanvasX = X;       Pins[1].CanvasY = Y + H * 0.67f; Pins[1].WireExitDX = -35;
        Pins[2].CanvasX = X + W;   Pins[2].CanvasY = Y + H * 0.33f; Pins[2].WireExitDX =  35;
        Pins[3].CanvasX = X + W;   Pins[3].CanvasY = Y + H * 0.67f; Pins[3].WireExitDX =  35;
    }
}
