/*
 * Draws an ultrasonic distance-sensor module on the circuit canvas, with colours, sound-wave arcs
 * and a badge that follow the model's Range band. Four pins are spaced evenly across the top edge
 * in the order VCC, Trig, Echo, GND. The layout methods address them by index. A small grip drawn
 * in the bottom-right corner has its own hit test, so the surrounding canvas can tell a grab on
 * the grip apart from other clicks.
 */
namespace CylaRex.Canvas.Components;

using CylaRex.Models;
using CylaRex.Models.Components;

public class UltrasonicComponent : CanvasComponent
{
    /// <summary>
    /// Shared sensor model; only its Range value and the pin objects are read here.
    /// </summary>
    public readonly Models.Components.UltrasonicSensor Model;

    public UltrasonicComponent(Models.Components.UltrasonicSensor model, float x = 300f, float y = 200f)
    {
        Model = model;
        Label = "HC-SR04"; W = 92; H = 52;
        X = x; Y = y;
        BuildPins();
    }

    /// <summary>
    /// Centre of the drag grip, 7 units in from the right and bottom edges, used by both the hit
    /// test and the drawing.
    /// </summary>
    private float DragHandleCX => X + W - 7;
    private float DragHandleCY => Y + H - 7;

    public override bool HitDragHandle(float x, float y)
    {
        float dx = x - DragHandleCX, dy = y - DragHandleCY;
        // Hit-tests a circle of radius 10 (100 = 10²) around the grip centre, slightly larger than
        // the 14-unit square that is drawn.
        return dx*dx + dy*dy <= 100f;
    }

    private void BuildPins()
    {
        Pins.Clear();
        var defs = new[]{("VCC",PinRole.Power,Model.VCC),("Trig",PinRole.Digital,Model.Trig),
                         ("Echo",PinRole.Digital,Model.Echo),("GND",PinRole.Ground,Model.GND)};
        // Four pins divide the width into five gaps; with W = 92 the spacing is 18.4, putting the
        // pins at X+18.4, 36.8, 55.2 and 73.6.
        float spacing = W/(float)(defs.Length+1);
        for(int i=0;i<defs.Length;i++)
        {
            var(n,r,m)=defs[i];
            Pins.Add(new PinPoint{PinName=n,Role=r,ModelPin=m,
                CanvasX=X+spacing*(i+1),CanvasY=Y});
        }
    }

    protected override void UpdatePinPositions()
    {
        if (Pins.Count < 4) return;
        // The fixed 5 matches defs.Length + 1 in BuildPins; both must change together if pins are
        // added or removed.
        float spacing = W/5f;
        for(int i=0;i<4;i++){Pins[i].CanvasX=X+spacing*(i+1);Pins[i].CanvasY=Y;}
    }

    public override void Draw(Microsoft.Maui.Graphics.ICanvas cv)
    {
        var range = Model.Range;

        // Near is red, Mid is yellow, and any other value, including Far, is cyan.
        var rangeColor = range switch {
            UltrasonicRange.Near => Microsoft.Maui.Graphics.Color.FromArgb("#FF4444"),
            UltrasonicRange.Mid  => Microsoft.Maui.Graphics.Color.FromArgb("#FFDD44"),
            _                    => Microsoft.Maui.Graphics.Color.FromArgb("#44DDDD"),
        };
        var accent = rangeColor;

        // ── Whole-module panel ────────────────────────────────────────────────
        // Outer shadow
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#050810");
        // The shadow is the body rectangle offset 3 units down and right, painted first so the
        // body covers all but its edge.
        cv.FillRoundedRectangle(X+3, Y+3, W, H, 6);

        // Main body — dark blue-black PCB
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0E1E30");
        cv.FillRoundedRectangle(X, Y, W, H, 6);

        // Subtle top highlight strip
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#142540");
        cv.FillRoundedRectangle(X+1, Y+1, W-2, H*0.50f, 5);

        // Outer border
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#1E3A5A");
        cv.StrokeSize  = 1f;
        cv.DrawRoundedRectangle(X, Y, W, H, 6);

        // ── Two transducer circles ───────────────────────────────────────────
        float leftCX  = X + 20;
        float rightCX = X + W - 20;
        // Both transducers share this centre line, 20 units in from each side, so with r = 16
        // their outer edges sit 4 units inside the body.
        float cy      = Y + 28;
        float tR      = 16f;

        DrawTransducer(cv, leftCX,  cy, tR, accent, transmit:true);
        DrawTransducer(cv, rightCX, cy, tR, accent, transmit:false);

        // ── Sound wave arcs between the two transducers (active pulse) ───────
        if (range != UltrasonicRange.Far)
        {
            float mx = X + W/2f;
            float cy2 = Y + 28;
            int  waveCount = range == UltrasonicRange.Near ? 4 : 2;
            for (int i=1; i<=waveCount; i++)
            {
                // Wave radii grow by 9 per step: 21, 30, 39 and 48. Opacity halves and then keeps
                // falling with 0.5/i, so the outer waves are fainter.
                float wr = 12f + i*9f;
                cv.StrokeColor = accent.WithAlpha(0.5f/i);
                cv.StrokeSize  = 1.5f;
                // Each wave is two arcs drawn with the same radius, one shifted 2 units left and
                // the other 2 units right of the module's centre.
                cv.DrawArc(mx-wr-2, cy2-wr, wr*2, wr*2, 90, 270, false, false);
                cv.DrawArc(mx-wr+2, cy2-wr, wr*2, wr*2, 270, 90, false, false);
            }
        }

        // ── Module label ─────────────────────────────────────────────────────
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#4A6A88");
        cv.FontSize  = 6;
        cv.DrawString("HC-SR04", X, Y+H-13, W, 12,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // Range band badge
        string rangeLabel = range switch { UltrasonicRange.Near=>"◉ 10cm", UltrasonicRange.Mid=>"◎ 50cm", _=>"○ 200cm" };
        cv.FillColor = rangeColor.WithAlpha(0.15f);
        // The badge is 36 units wide, centred under the transducers; it is drawn after the module
        // label on the same row, so it paints over the middle of that label.
        cv.FillRoundedRectangle(X+28, Y+H-13, W-56, 11, 4);
        cv.FontColor = rangeColor;
        cv.FontSize  = 6.5f;
        cv.DrawString(rangeLabel, X+28, Y+H-13, W-56, 11,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // ── Pins ─────────────────────────────────────────────────────────────
        DrawPins(cv);
        // Pins and grip are drawn after the body so they stay visible on top of it; the label then
        // goes 4 units below the bottom edge.
        DrawDragHandle(cv);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#8B949E");
        cv.FontSize  = 8;
        cv.DrawString(Label, X, Y+H+4, W, 12,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    private void DrawDragHandle(Microsoft.Maui.Graphics.ICanvas cv)
    {
        float hx = DragHandleCX, hy = DragHandleCY;
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#44DDDD").WithAlpha(0.18f);
        cv.FillRoundedRectangle(hx-7, hy-7, 14, 14, 3);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#44DDDD").WithAlpha(0.65f);
        float r = 1.6f;
        for (int row=0; row<2; row++)
            for (int col=0; col<3; col++)
                cv.FillEllipse(hx-4+col*4, hy-2.5f+row*4, r*2, r*2);
    }

    // Draw one transducer at (cx, cy) with given radius
    private static void DrawTransducer(Microsoft.Maui.Graphics.ICanvas cv, float cx, float cy, float r, Microsoft.Maui.Graphics.Color accent, bool transmit)
    {
        // Outer metallic rim
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#404040");
        cv.FillEllipse(cx-r, cy-r, r*2, r*2);
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#606060");
        cv.StrokeSize  = 1.2f;
        cv.DrawEllipse(cx-r, cy-r, r*2, r*2);

        // Recessed piezo plate — dark ring
        float plateR = r*0.65f;
        // The transmitter plate is a dark blue and the receiver plate near black, and the
        // transmitter also gets a stronger accent overlay below, so the two can be told apart.
        cv.FillColor = transmit
            ? Microsoft.Maui.Graphics.Color.FromArgb("#1A1A40")
            : Microsoft.Maui.Graphics.Color.FromArgb("#101010");
        cv.FillEllipse(cx-plateR, cy-plateR, plateR*2, plateR*2);

        // Accent ring (concentric)
        cv.FillColor = accent.WithAlpha(transmit ? 0.30f : 0.15f);
        cv.FillEllipse(cx-plateR, cy-plateR, plateR*2, plateR*2);

        // Acoustic mesh hint — subtle concentric rings
        cv.StrokeSize  = 0.8f;
        cv.StrokeColor = accent.WithAlpha(0.25f);
        for (int ring=0; ring<3; ring++)
        {
            // Ring radii are 30%, 55% and 80% of the plate radius; with r = 16 the plate radius is
            // 10.4, giving rings of about 3.1, 5.7 and 8.3.
            float rr = plateR*(0.30f+ring*0.25f);
            cv.DrawEllipse(cx-rr, cy-rr, rr*2, rr*2);
        }

        // Specular highlight top-left
        cv.FillColor = Microsoft.Maui.Graphics.Colors.White.WithAlpha(0.25f);
        cv.FillEllipse(cx-plateR*0.4f, cy-plateR*0.65f, plateR*0.45f, plateR*0.40f);

        // TX / RX label
        cv.FontColor = accent.WithAlpha(0.7f);
        cv.FontSize  = 5.5f;
        cv.DrawString(transmit ? "T" : "R",
            cx-r, cy-5f, r*2, 10,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    private void DrawPins(Microsoft.Maui.Graphics.ICanvas cv)
    {
        foreach (var p in Pins)
        {
            bool isVCC    = p.Role == PinRole.Power;
            bool isGND    = p.Role == PinRole.Ground;
            // Power and ground keep their colours whether or not they are connected; only the two
            // signal pins change, green when connected and grey otherwise.
            var  pinColor = isVCC ? Microsoft.Maui.Graphics.Color.FromArgb("#FF8800")
                          : isGND ? Microsoft.Maui.Graphics.Color.FromArgb("#666666")
                          : (p.IsConnected ? Microsoft.Maui.Graphics.Color.FromArgb("#3FB950") : Microsoft.Maui.Graphics.Color.FromArgb("#444444"));
            cv.FillColor = pinColor;
            cv.FillEllipse(p.CanvasX-5,p.CanvasY-5,10,10);
            cv.FontColor = isVCC ? Microsoft.Maui.Graphics.Color.FromArgb("#FF8800") : isGND ? Microsoft.Maui.Graphics.Color.FromArgb("#8B949E") : Microsoft.Maui.Graphics.Color.FromArgb("#8B949E");
            cv.FontSize=5.5f;
            // Each pin name is centred in a 28-unit box 16 units above the pin, which puts it
            // outside the body's top edge.
            cv.DrawString(p.PinName,p.CanvasX-14,p.CanvasY-16,28,10,
                Microsoft.Maui.Graphics.HorizontalAlignment.Center,Microsoft.Maui.Graphics.VerticalAlignment.Center);
            if(p.IsHovered){cv.StrokeColor=Microsoft.Maui.Graphics.Colors.White;cv.StrokeSize=2;
                cv.DrawEllipse(p.CanvasX-11,p.CanvasY-11,22,22);}
        }
    }
    public override void DrawSchematic(Microsoft.Maui.Graphics.ICanvas cv)
        => DrawIcBox(cv, "US\nHC-SR04");

    /// <summary>
    /// In schematic view VCC and GND (indices 0 and 3) go on the left edge and Trig and Echo
    /// (indices 1 and 2) on the right, at one third and two thirds of the height; WireExitDX sends
    /// wires 35 units outward from each side.
    /// </summary>
    public override void ApplySchematicPinPositions()
    {
        if (Pins.Count < 4) return;
        Pins[0].CanvasX = X;     Pins[0].CanvasY = Y + H * 0.33f; Pins[0].WireExitDX = -35;
        Pins[3].CanvasX = X;     Pins[3].CanvasY = Y + H * 0.67f; Pins[3].WireExitDX = -35;
        Pins[1].CanvasX = X + W; Pins[1].CanvasY = Y + H * 0.33f; Pins[1].WireExitDX =  35;
        Pins[2].CanvasX = X + W; Pins[2].CanvasY = Y + H * 0.67f; Pins[2].WireExitDX =  35;
    }
}
