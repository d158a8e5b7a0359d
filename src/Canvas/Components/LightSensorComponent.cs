/*
 * Draws a light-sensor module with a draggable brightness slider, and lets the pointer change the
 * model's Brightness (0–1023). HitSlider and HitDome test pointer positions against the same
 * geometry that Draw paints. DragSlider writes Brightness back to the model. Draw reads
 * Brightness, Level and LevelLabel to scale a layered light burst, tint the module and position
 * the slider thumb. DrawSchematic draws a boxed resistor symbol with light arrows. Its wires read
 * the three pins by index, so the pins must already hold their schematic positions.
 */
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas.Components;
using Models = CylaRex.Models.Components;

public class LightSensorComponent : CanvasComponent
{
    /// <summary>
    /// The component reads Brightness, Level and LevelLabel from this model, and DragSlider writes
    /// Brightness.
    /// </summary>
    public readonly Models.LightSensor Model;

    private const float SliderPadX  = 8f;
    private const float SliderTrackY = 74f;   // relative to Y (inside module)
    private const float SliderTrackH = 7f;
    private const float ThumbR       = 7f;

    /// <summary>
    /// Geometry is assigned before BuildPins, since every pin coordinate derives from X, Y, W and
    /// H.
    /// </summary>
    public LightSensorComponent(Models.LightSensor model, float x = 300f, float y = 200f)
    {
        Model = model; Label = "LDR";
        W = 82f; H = 94f; X = x; Y = y;
        BuildPins();
    }

    /// <summary>
    /// The order is fixed: VCC at index 0, GND at 1 and OUT at 2. UpdatePinPositions and
    /// DrawSchematic index the pins by that order. Power and ground sit on the top edge and OUT on
    /// the bottom edge.
    /// </summary>
    private void BuildPins()
    {
        Pins.Clear();
        Pins.Add(new PinPoint { PinName = "VCC", Role = PinRole.Power, ModelPin = Model.VCC,
            CanvasX = X + W*0.25f, CanvasY = Y });
        Pins.Add(new PinPoint { PinName = "GND", Role = PinRole.Ground, ModelPin = Model.GND,
            CanvasX = X + W*0.75f, CanvasY = Y });
        Pins.Add(new PinPoint { PinName = "OUT", Role = PinRole.Digital, ModelPin = Model.OUT,
            CanvasX = X + W/2f, CanvasY = Y + H });
    }

    protected override void UpdatePinPositions()
    {
        // These positions must repeat the BuildPins formulas. With fewer than three pins nothing
        // is moved.
        if (Pins.Count < 3) return;
        Pins[0].CanvasX = X + W*0.25f; Pins[0].CanvasY = Y;
        Pins[1].CanvasX = X + W*0.75f; Pins[1].CanvasY = Y;
        Pins[2].CanvasX = X + W/2f;    Pins[2].CanvasY = Y + H;
    }

    private float TrackLeft  => X + SliderPadX;
    private float TrackRight => X + W - SliderPadX;
    private float TrackWidth => TrackRight - TrackLeft;
    private float TrackCY    => Y + SliderTrackY + SliderTrackH/2f;
    /// <summary>
    /// Brightness is mapped linearly onto the track. With the default W = 82 the track is 66 wide,
    /// so Brightness 1023 puts the thumb at TrackRight and 0 puts it at TrackLeft.
    /// </summary>
    private float ThumbX     => TrackLeft + TrackWidth * (Model.Brightness / 1023f);

    /// <summary>
    /// The hit area is a circle of radius ThumbR + 4 = 11 around the current thumb centre, which is
    /// slightly larger than the drawn thumb so it is easier to grab.
    /// </summary>
    public bool HitSlider(float x, float y)
    {
        float dx = x - ThumbX, dy = y - TrackCY;
        return dx*dx + dy*dy <= (ThumbR+4f)*(ThumbR+4f);
    }

    public void DragSlider(float worldX)
    {
        // The pointer x is clamped to the track, so dragging past either end pins Brightness at 0
        // or 1023. For example, a pointer 33 units right of TrackLeft on a 66-wide track gives 0.5
        // × 1023 = 511.5, which truncates to 511.
        float frac = Math.Clamp(worldX - TrackLeft, 0f, TrackWidth) / TrackWidth;
        Model.Brightness = (int)(frac * 1023f);
    }

    /// <summary>
    /// The test circle has the same centre (Y + 38) and radius (22) as the dome painted in Draw.
    /// </summary>
    public bool HitDome(float x, float y)
    {
        float cx = X + W/2f, cy = Y + 38f;
        float dx = x-cx, dy = y-cy;
        return dx*dx + dy*dy <= 22f*22f;
    }

    // ── Multi-layer light-beam rendering based on ADC 0-1023 ─────────────────
    private static void DrawLight(ICanvas cv, float cx, float cy, float intensity)
    {
        // Intensities of 0.02 or less draw nothing. Each later layer starts at a higher threshold,
        // so the burst builds up as intensity rises.
        if (intensity <= 0.02f) return;
        float t = Math.Clamp(intensity, 0f, 1f);   // 0..1 continuous

        // Layer 0 – ambient halo (always from t>0.02)
        var haloAlpha = (byte)(t * 55f);
        // The alpha byte goes in front of the RRGGBB digits. For example, t = 0.5 gives (byte)27.5
        // = 27, which is 1B in hex.
        cv.FillColor = Color.FromArgb($"#{haloAlpha:X2}FFDD44");
        cv.FillEllipse(cx-36,cy-36,72,72);

        // Layer 1 – soft glow (t>0.05)
        if (t > 0.05f)
        {
            float g = t;
            // Three rings are drawn from outer to inner. For example, at g = 1 ring 3 has radius
            // 22 + 3 × 18 = 76 and alpha 24, and ring 1 has radius 40 and alpha 72.
            for (int i=3;i>=1;i--)
            {
                float r = 22f + i*(8f+g*10f);
                byte a = (byte)(g*0.9f/i*80f);
                cv.FillColor = Color.FromArgb($"#{a:X2}FFEE44");
                cv.FillEllipse(cx-r,cy-r,r*2,r*2);
            }
        }

        // Layer 2 – ray spokes (t>0.12)
        if (t > 0.12f)
        {
            // Each layer rescales t above its own threshold to 0–1. For example, at t = 0.5, reach
            // = 0.38 / 0.88 ≈ 0.43, which gives rays about 26 long with alpha 77.
            float reach = (t - 0.12f) / 0.88f;   // normalise above threshold
            float rayLen = 14f + reach * 28f;
            var rayAlpha = (byte)(reach * 180f);
            cv.StrokeColor = Color.FromArgb($"#{rayAlpha:X2}FFDD44");
            cv.StrokeSize  = 1.8f + reach * 1.2f;
            cv.StrokeLineCap = LineCap.Square;
            // Eight spokes are spaced 45° apart starting at 0°. The diagonal layer below offsets
            // its spokes by 22.5° so they fall between these.
            int rays = 8;
            for (int i = 0; i < rays; i++)
            {
                float a = i * (360f / rays) * MathF.PI / 180f;
                float r1 = 23f, r2 = r1 + rayLen;
                cv.DrawLine(cx + MathF.Cos(a)*r1, cy + MathF.Sin(a)*r1,
                            cx + MathF.Cos(a)*r2, cy + MathF.Sin(a)*r2);
            }
            // The line cap is set back to Butt after each ray layer so later strokes are not
            // affected by the Square cap.
            cv.StrokeLineCap = LineCap.Butt;
        }

        // Layer 3 – diagonal rays (t>0.32)
        if (t > 0.32f)
        {
            float reach = (t - 0.32f) / 0.68f;
            float rayLen = 8f + reach * 16f;
            var rayAlpha = (byte)(reach * 140f);
            cv.StrokeColor = Color.FromArgb($"#{rayAlpha:X2}FFFBCC");
            cv.StrokeSize  = 1f + reach * 0.8f;
            cv.StrokeLineCap = LineCap.Square;
            int rays = 8;
            for (int i = 0; i < rays; i++)
            {
                float a = (i * (360f / rays) + 22.5f) * MathF.PI / 180f;
                float r1 = 24f, r2 = r1 + rayLen;
                cv.DrawLine(cx + MathF.Cos(a)*r1, cy + MathF.Sin(a)*r1,
                            cx + MathF.Cos(a)*r2, cy + MathF.Sin(a)*r2);
            }
            cv.StrokeLineCap = LineCap.Butt;
        }

        // Layer 4 – inner corona (t>0.52)
        if (t > 0.52f)
        {
            // The corona grows from radius 44 to 66 as t runs from 0.52 to 1, and its outline
            // thickens from 0 to 2.5.
            float ct = (t - 0.52f) / 0.48f;
            float cr = 44f + ct * 22f;
            var ca = (byte)(ct * 60f);
            cv.FillColor = Color.FromArgb($"#{ca:X2}FFFACC");
            cv.FillEllipse(cx-cr, cy-cr, cr*2, cr*2);
            var strokeA = (byte)(ct * 90f);
            cv.StrokeColor = Color.FromArgb($"#{strokeA:X2}FFE060");
            cv.StrokeSize = ct * 2.5f;
            cv.DrawEllipse(cx-cr, cy-cr, cr*2, cr*2);
        }

        // Layer 5 – dot sparkles (t>0.70)
        if (t > 0.70f)
        {
            float st = (t - 0.70f) / 0.30f;
            float or = 20f + st * 30f;
            var sa = (byte)(st * 200f);
            cv.StrokeColor = Color.FromArgb($"#{sa:X2}FFFFFF");
            cv.StrokeSize  = 1.4f;
            cv.StrokeLineCap = LineCap.Square;
            // bright outer ray pairs
            for (int i = 0; i < 16; i++)
            {
                float a = i * (360f/16) * MathF.PI / 180f;
                float r1 = 20f, r2 = r1 + or;
                cv.DrawLine(cx + MathF.Cos(a)*r1, cy + MathF.Sin(a)*r1,
                            cx + MathF.Cos(a)*r2, cy + MathF.Sin(a)*r2);
            }
            cv.StrokeLineCap = LineCap.Butt;
            // dot particles scattered
            var da = (byte)(st * 180f);
            cv.FillColor = Color.FromArgb($"#{da:X2}FFFFFF");
            // The two arrays are read pairwise by index, so they must keep the same length. Each
            // entry places one particle at that angle and distance from the centre.
            float[] deg   = {15, 55, 100, 160, 210, 260, 310, 350};
            float[] dist  = {38, 52,  44,  60,  48,  55,  40,  58};
            for (int i = 0; i < deg.Length; i++)
            {
                float a = deg[i] * MathF.PI / 180f;
                float d = dist[i];
                float px = cx + MathF.Cos(a)*d, py = cy + MathF.Sin(a)*d;
                float s  = 2f + st * 3f;
                cv.FillEllipse(px - s/2, py - s/2, s, s);
            }
        }

        // Layer 6 – mega explosion (t>0.86)
        if (t > 0.86f)
        {
            // Only the top 14 percent of intensity drives this layer, so bt goes from 0 at t =
            // 0.86 to 1 at t = 1.
            float bt = (t - 0.86f) / 0.14f;
            for (int i = 3; i >= 1; i--)
            {
                float r = 12f + i*(6f+bt*10f);
                byte a = (byte)(bt*0.85f/i*120f);
                cv.FillColor = Color.FromArgb($"#{a:X2}FFFFFF");
                cv.FillEllipse(cx-r,cy-r,r*2,r*2);
            }
        }
    }

    public override void Draw(ICanvas cv)
    {
        float level   = Model.Brightness / 1023f;
        // The beam is drawn first so the module body paints over its centre. Its gate of
        // Brightness above 20 passes the same values as DrawLight's 0.02 cutoff, because 21 / 1023
        // ≈ 0.0205.
        float cx = X + W/2f, cy = Y + 38f;

        // Draw light beam behind the module body
        if (Model.Brightness > 20)
            DrawLight(cv, cx, cy, level);

        // The Dim and Bright levels each get their own tint. Any other level falls back to a dark
        // blue-grey, and that colour is also used for text, outlines and the thumb.
        var lit = Model.Level switch
        {
            Models.LightLevel.Dim    => Color.FromArgb("#FFAA22"),
            Models.LightLevel.Bright => Color.FromArgb("#FFEE22"),
            _                        => Color.FromArgb("#334455"),
        };

        cv.FillColor = Color.FromArgb("#1A1A2A");
        cv.FillRoundedRectangle(X, Y, W, H, 6f);
        cv.StrokeColor = Model.Level == Models.LightLevel.Dark
                         ? Color.FromArgb("#2A2A3A")
                         : lit.WithAlpha(0.55f);
        cv.StrokeSize = 1.5f;
        cv.DrawRoundedRectangle(X, Y, W, H, 6f);

        // The dome radius of 22 matches HitDome.
        float r2 = 22f;
        cv.FillColor   = Model.Level == Models.LightLevel.Dark ? Color.FromArgb("#222233") : lit.WithAlpha(0.88f);
        cv.FillEllipse(cx-r2, cy-r2, r2*2, r2*2);
        cv.StrokeColor = lit;
        cv.StrokeSize  = 1.5f;
        cv.DrawEllipse(cx-r2, cy-r2, r2*2, r2*2);

        cv.FillColor = Colors.White.WithAlpha(Model.Level == Models.LightLevel.Dark ? 0.06f : 0.25f);
        cv.FillEllipse(cx-10, cy-18, 14, 9);

        cv.StrokeColor = Model.Level == Models.LightLevel.Dark
                         ? Color.FromArgb("#AAAAAA")
                         : Colors.White.WithAlpha(0.85f);
        cv.StrokeSize  = 1.5f;
        DrawLDRSymbol(cv, cx, cy);

        cv.FontColor = lit; cv.FontSize = 7.5f;
        // The raw 0–1023 reading is printed between the dome and the slider.
        cv.DrawString(Model.Brightness.ToString(), X, Y+63, W, 12, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        // slider
        float trackLeft  = TrackLeft;
        float trackWidth = TrackWidth;
        float trackY     = Y + SliderTrackY;
        cv.FillColor = Color.FromArgb("#0D0D1A");
        cv.FillRoundedRectangle(trackLeft, trackY, trackWidth, SliderTrackH, 3f);
        cv.StrokeColor = Color.FromArgb("#2A2A3A");
        cv.StrokeSize  = 0.8f;
        cv.DrawRoundedRectangle(trackLeft, trackY, trackWidth, SliderTrackH, 3f);

        float fillW = trackWidth * level;
        // Brightness values 0, 1 and 2 give levels under 0.002, so no fill bar is drawn for them.
        if (level > 0.002f)
        {
            cv.FillColor = Model.Level == Models.LightLevel.Dim
                ? Color.FromArgb("#FF9922")
                : Model.Level == Models.LightLevel.Bright
                    ? Color.FromArgb("#FFDD22")
                    : Color.FromArgb("#334466");
            cv.FillRoundedRectangle(trackLeft, trackY, fillW, SliderTrackH, 3f);
        }

        // ThumbX and TrackCY are the same values HitSlider uses, so the drawn thumb and its hit
        // area stay aligned.
        float tx = ThumbX, ty = TrackCY;
        cv.FillColor   = Color.FromArgb("#1A1A2A");
        cv.FillEllipse(tx-ThumbR, ty-ThumbR, ThumbR*2, ThumbR*2);
        cv.StrokeColor = lit;
        cv.StrokeSize  = 1.5f;
        cv.DrawEllipse(tx-ThumbR, ty-ThumbR, ThumbR*2, ThumbR*2);
        cv.FillColor = lit;
        cv.FillEllipse(tx-2.5f, ty-2.5f, 5f, 5f);

        cv.FontSize = 7f; cv.FontColor = lit;
        cv.DrawString(Model.LevelLabel, X, Y+H+2, W, 13, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        cv.FontSize  = 6.5f;
        cv.FontColor = Color.FromArgb("#FF8800");
        cv.DrawString("VCC", X+W*0.25f-11, Y-13, 22, 12, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        cv.FontColor = Color.FromArgb("#AAAAAA");
        cv.DrawString("GND", X+W*0.75f-11, Y-13, 22, 12, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        cv.FontColor = Color.FromArgb("#FF4444");
        cv.DrawString("OUT", cx-11, Y+H+2, 22, 12, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        foreach (var p in Pins)
        {
            // Power pins are orange, ground pins grey and any other role red. Unconnected pins
            // stay dark grey regardless of role.
            var pc = p.Role switch
            {
                PinRole.Power  => Color.FromArgb("#FF8800"),
                PinRole.Ground => Color.FromArgb("#AAAAAA"),
                _              => Color.FromArgb("#FF4444"),
            };
            cv.FillColor = p.IsConnected ? pc : Color.FromArgb("#444444");
            cv.FillEllipse(p.CanvasX-5, p.CanvasY-5, 10, 10);
            if (p.IsHovered) { cv.StrokeColor=Colors.White; cv.StrokeSize=2f; cv.DrawEllipse(p.CanvasX-11,p.CanvasY-11,22,22); }
        }
    }

    /// <summary>
    /// The zigzag is 14 wide and 10 tall, with 6-unit leads on each side, so it spans 26 units
    /// centred on cx. It uses whatever stroke colour and size the caller has set.
    /// </summary>
    private static void DrawLDRSymbol(ICanvas cv, float cx, float cy)
    {
        // LDR resistor symbol: zigzag resistor
        float w = 14f, h = 10f;
        float x0 = cx - w/2, y0 = cy - h/2;
        var zp = new PathF();
        zp.MoveTo(x0 - 6, cy); zp.LineTo(x0, cy);
        zp.LineTo(x0+w*0.10f, y0); zp.LineTo(x0+w*0.30f, y0+h);
        zp.LineTo(x0+w*0.50f, y0); zp.LineTo(x0+w*0.70f, y0+h);
        zp.LineTo(x0+w*0.90f, y0); zp.LineTo(x0+w, cy);
        zp.LineTo(x0 + w + 6, cy);
        cv.DrawPath(zp);
    }

    /// <summary>
    /// Pins[0] to Pins[2] are read directly, so this needs all three pins and expects them to be in
    /// their schematic positions.
    /// </summary>
    public override void DrawSchematic(ICanvas cv)
    {
        // LDR symbol: zigzag resistor with diagonal arrow(s) = light-sensitive resistor
        // Input pins (VCC, GND) on far left, output pin on far right
        float mx = X + W * 0.18f;
        // The body box is inset 18 percent from each side and 10 percent from the top. With W = 82
        // and H = 94, mw ≈ 52.5 and mh ≈ 63.9.
        float my = Y + H * 0.10f;
        float mw = W * 0.64f;
        float mh = H * 0.68f;
        float zx = mx + mw / 2f;
        float zy = my + mh / 2f;

        cv.StrokeColor = Colors.Black; cv.StrokeSize = 1.5f;

        // Input wires: VCC and GND from left pins to left edge of zigzag body
        cv.DrawLine(Pins[0].CanvasX, Pins[0].CanvasY, mx, Pins[0].CanvasY);
        cv.DrawLine(Pins[1].CanvasX, Pins[1].CanvasY, mx, Pins[1].CanvasY);
        // Output wire: from right edge of zigzag body to OUT pin
        cv.DrawLine(mx + mw, Pins[2].CanvasY, Pins[2].CanvasX, Pins[2].CanvasY);

        // Module rectangle
        cv.FillColor = Colors.White;
        cv.FillRectangle(mx, my, mw, mh);
        cv.DrawRectangle(mx, my, mw, mh);

        // LDR zigzag symbol (centered horizontally, slightly below center)
        cv.StrokeSize = 1.2f;
        DrawLDRSymbol(cv, zx, zy + mh * 0.1f);

        // Two diagonal arrows at upper-right = light-sensitive
        cv.StrokeColor = Color.FromArgb("#AA6600");
        cv.StrokeSize  = 1.2f;
        float arrowX = zx + mw * 0.12f, arrowY = my + mh * 0.18f;
        // Two parallel arrows, offset 7 right and 6 down from each other, point down and to the
        // right toward the zigzag.
        for (int i = 0; i < 2; i++)
        {
            float ox = arrowX + i * 7, oy = arrowY + i * 6;
            cv.DrawLine(ox - 9, oy - 9, ox, oy);           // tail line
            cv.DrawLine(ox, oy, ox - 5, oy);                // arrowhead left
            cv.DrawLine(ox, oy, ox, oy + 5);                // arrowhead down
        }

        // Pin labels inside the module near each wire endpoint (x offset 2px from left border)
        cv.FontColor = Color.FromArgb("#222222"); cv.FontSize = 6.5f;
        // Each label is limited to just under half the box width. VCC and GND are left-aligned in
        // the left half, and OUT is right-aligned in the right half.
        float labelW = mw / 2f - 4f;
        cv.DrawString("VCC", mx + 2, Pins[0].CanvasY - 5.5f, labelW, 11, HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        cv.DrawString("GND", mx + 2, Pins[1].CanvasY - 5.5f, labelW, 11, HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        cv.DrawString("OUT", mx + mw / 2f, Pins[2].CanvasY - 5.5f, labelW, 11, HorizontalAlignment.Right, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        // Module name below
        cv.FontColor = Colors.DimGray; cv.FontSize = 7.5f;
        cv.DrawString("LDR", X, Y + H + 2, W, 12, HorizontalAlignment.Center, VerticalAlignment.Top, TextFlow.ClipBounds, 0);
        DrawPinDotsOnly(cv);
    }

    /// <summary>
    /// Pin placement is delegated to the shared three-pin layout. The names are passed in VCC, GND,
    /// OUT order.
    /// </summary>
    public override void ApplySchematicPinPositions()
    {
        // LDR: VCC and GND on far-left inputs; OUT on far-right
        ApplyThreePinSensorLayout("VCC", "GND", "OUT");
    }
}
