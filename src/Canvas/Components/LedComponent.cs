/*
 * Draws an LED part on a Microsoft.Maui.Graphics canvas in two styles. Draw renders a
 * breadboard-like view whose glow and colour follow the model's Brightness and ColorHex.
 * DrawSchematic renders a diode symbol. The two pins are built once in a fixed order (anode first,
 * cathode second). UpdatePinPositions or ApplySchematicPinPositions then move them, so the pin
 * coordinates must match whichever drawing style is in use.
 */
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas.Components;
using Models = CylaRex.Models.Components;

public class LedComponent : CanvasComponent
{
    public readonly Models.Led Model;

    /// <summary>
    /// Size and position are assigned before BuildPins because the pin coordinates are computed
    /// from X, Y, W and H.
    /// </summary>
    public LedComponent(Models.Led model, float x = 360f, float y = 100f)
    {
        Model = model; Label = "LED"; W = 56f; H = 86f; X = x; Y = y; BuildPins();
    }

    /// <summary>
    /// Pins is cleared first, so a rebuild never duplicates pins. Index 0 is the anode and index 1
    /// the cathode, and UpdatePinPositions and ApplySchematicPinPositions address them by those
    /// indexes.
    /// </summary>
    private void BuildPins()
    {
        Pins.Clear();
        Pins.Add(new PinPoint { PinName = "Anode (+)",   Role = PinRole.Digital, ModelPin = Model.Anode,
            CanvasX = X + W * 0.38f, CanvasY = Y + H });
        Pins.Add(new PinPoint { PinName = "Cathode (−)", Role = PinRole.Ground,  ModelPin = Model.Cathode,
            CanvasX = X + W * 0.68f, CanvasY = Y + H });
    }

    protected override void UpdatePinPositions()
    {
        // The fractions 0.38 and 0.68 must stay equal to the ones in BuildPins, or the pins jump
        // when the part is moved. With fewer than two pins nothing is moved.
        if (Pins.Count < 2) return;
        Pins[0].CanvasX = X + W * 0.38f; Pins[0].CanvasY = Y + H;
        Pins[1].CanvasX = X + W * 0.68f; Pins[1].CanvasY = Y + H;
    }

    public override void Draw(ICanvas cv)
    {
        float  bright = Model.Brightness;
        bool   isOn   = bright > 0f;
        Color  lit    = Color.FromArgb(Model.ColorHex);
        // The dim colour is the lit colour scaled to 18 percent per channel and rebuilt as hex.
        // For example, a red channel of 1.0 gives 0.18 × 255 = 45.9, which truncates to 45.
        Color  dim    = Color.FromArgb($"#{Clamp(lit.Red*0.18f):X2}{Clamp(lit.Green*0.18f):X2}{Clamp(lit.Blue*0.18f):X2}");
        // Brightness acts as a blend factor from the dim colour toward the lit one: 0 keeps the
        // dim colour, 1 reaches the lit colour, and 0.5 lands halfway.
        Color  fill   = isOn ? Color.FromRgb(
            dim.Red   + (lit.Red   - dim.Red)   * bright,
            dim.Green + (lit.Green - dim.Green) * bright,
            dim.Blue  + (lit.Blue  - dim.Blue)  * bright) : dim;

        float cx = X + W/2f, r = 20f, bodyCy = Y + 6f;

        if (isOn)
        {
            // Four halo rings are painted from largest to smallest, so the inner, more opaque ones
            // sit on top. At i = 4 the radius is 20 + 36 = 56 and the alpha is 0.24 × brightness.
            // The top edge bodyCy − (gr − r) keeps every ring concentric with the body, whose
            // centre is at bodyCy + r.
            for (int i = 4; i >= 1; i--)
            {
                cv.FillColor = lit.WithAlpha(0.06f * i * bright);
                float gr = r + i * 9;
                cv.FillEllipse(cx - gr, bodyCy - (gr - r), gr*2, gr*2);
            }
        }

        cv.FillColor = fill;
        cv.FillEllipse(cx - r, bodyCy, r*2, r*2);
        cv.StrokeColor = isOn ? lit.WithAlpha(0.5f + 0.2f*bright) : Color.FromArgb("#333333");
        cv.StrokeSize  = 1.5f;
        cv.DrawEllipse(cx - r, bodyCy, r*2, r*2);

        cv.FillColor = Colors.White.WithAlpha(isOn ? 0.38f * bright : 0.08f);
        cv.FillEllipse(cx - r*0.48f, bodyCy + 4, r*0.55f, r*0.45f);

        // The cap band starts 4 units above the bottom of the body circle, so the two overlap
        // slightly.
        float capY = bodyCy + r*2 - 4;
        cv.FillColor = isOn ? lit.WithAlpha(0.30f + 0.25f*bright) : Color.FromArgb("#222222");
        cv.FillRoundedRectangle(cx - r, capY, r*2, 11f, 2f);
        cv.FillColor = isOn ? lit.WithAlpha(0.15f + 0.15f*bright) : Color.FromArgb("#1A1A1A");
        cv.FillRectangle(cx - r, capY, r*0.52f, 11f);

        float leadTop = capY + 11, leadBot = Y + H - 2;
        cv.StrokeColor = Color.FromArgb("#AAAAAA"); cv.StrokeSize = 2f;
        cv.DrawLine(cx-7f, leadTop, cx-7f, leadBot);
        // The cathode lead stops 5 units shorter than the anode lead.
        cv.DrawLine(cx+7f, leadTop, cx+7f, leadBot - 5);

        cv.FontSize = 8f; cv.FontColor = isOn ? lit.WithAlpha(0.5f+0.5f*bright) : Color.FromArgb("#8B949E");
        cv.DrawString(Label, X, Y+H+4, W, 14, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        // Only in the off state, a swatch of the lit colour is drawn below the label.
        if (!isOn)
        {
            float dotX = cx - 4, dotY = Y + H + 19;
            cv.FillColor = lit.WithAlpha(0.75f);
            cv.FillEllipse(dotX, dotY, 8, 8);
            cv.FontSize  = 6f; cv.FontColor = Color.FromArgb("#555555");
            cv.DrawString("2× color", X, Y+H+18, W, 11, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        }

        cv.FontSize  = 6.5f; cv.FontColor = Color.FromArgb("#8B949E");
        cv.DrawString("(+)", cx-18, leadBot+1, 18, 11, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        cv.DrawString("(−)", cx+1,  leadBot+1, 18, 11, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        foreach (var p in Pins)
        {
            // A connected ground pin is grey and any other connected pin takes the lit colour.
            // Unconnected pins are dark grey.
            cv.FillColor = p.IsConnected ? (p.Role == PinRole.Ground ? Color.FromArgb("#AAAAAA") : lit)
                                         : Color.FromArgb("#444444");
            cv.FillEllipse(p.CanvasX-5f, p.CanvasY-5f, 10f, 10f);
            if (p.IsHovered) { cv.StrokeColor = Colors.White; cv.StrokeSize=2f; cv.DrawEllipse(p.CanvasX-11f,p.CanvasY-11f,22f,22f); }
        }
    }

    public override void DrawSchematic(ICanvas cv)
    {
        // Horizontal LED diode symbol with (+) and (−) pins on left and right
        float cy = Y + H/2f;
        float cx = X + W/2f;
        // With the default 56 × 86 size, r = 56 × 0.30 = 16.8.
        float r  = Math.Min(W, H) * 0.30f;

        cv.StrokeColor = Colors.Black;
        cv.StrokeSize  = 1.5f;

        // LED triangle (filled, pointing right)
        var tri = new PathF();
        tri.MoveTo(cx - r,      cy - r);
        tri.LineTo(cx - r,      cy + r);
        tri.LineTo(cx + r*0.7f, cy);
        tri.Close();
        cv.FillColor = Colors.Black;
        cv.FillPath(tri);

        // Cathode bar (vertical line at triangle tip)
        cv.DrawLine(cx + r*0.7f, cy - r, cx + r*0.7f, cy + r);

        // Wire stubs from triangle edge to pin endpoints
        cv.DrawLine(X,       cy, cx - r,      cy);   // Anode to left pin
        // The stubs end exactly at X and X + W, which are the schematic pin positions set in
        // ApplySchematicPinPositions.
        cv.DrawLine(cx+r*0.7f, cy, X+W,       cy);   // Cathode to right pin

        // Emission arrows
        cv.StrokeColor = Color.FromArgb("#CC6600");
        cv.StrokeSize  = 1f;
        for (int a = 0; a < 2; a++)
        {
            float ax = cx + r*0.9f + a*6, ay = cy - r*0.5f - a*5;
            cv.DrawLine(ax, ay, ax+7, ay-7);
            cv.DrawLine(ax+7, ay-7, ax+4, ay-7);
            cv.DrawLine(ax+7, ay-7, ax+7, ay-4);
        }

        cv.FontColor = Colors.DimGray; cv.FontSize = 7.5f;
        cv.DrawString(Label, X, Y+H+2, W, 12, HorizontalAlignment.Center, VerticalAlignment.Top, TextFlow.ClipBounds, 0);
        DrawPinDotsOnly(cv);
    }

    public override void ApplySchematicPinPositions()
    {
        if (Pins.Count < 2) return;
        // The anode moves to the left edge and the cathode to the right edge, both at mid-height.
        // WireExitDX is set to −35 for the anode and +35 for the cathode.
        float cy = Y + H/2f;
        // Anode pin (+): left end
        Pins[0].CanvasX = X;     Pins[0].CanvasY = cy; Pins[0].WireExitDX = -35f;
        // Cathode pin (−): right end
        Pins[1].CanvasX = X + W; Pins[1].CanvasY = cy; Pins[1].WireExitDX = +35f;
    }

    /// <summary>
    /// The value is scaled to 0–255, truncated, clamped and formatted as two hex digits. For
    /// example, 1.2 × 255 = 306 clamps to 255.
    /// </summary>
    private static string Clamp(float v) => Math.Clamp((int)(v * 255), 0, 255).ToString("X2");
}
