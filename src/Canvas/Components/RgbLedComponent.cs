/*
 * Renders an RGB LED model on the canvas in a physical view and a schematic view, and places its
 * four pins to match each view. The constructor sets the size and position, then builds the pins
 * in the order red, green, blue, cathode. Draw, UpdatePinPositions and ApplySchematicPinPositions
 * index Pins by that order, so the colour and label arrays in Draw line up only while the order
 * holds. On each call Draw reads the model's on state, colour and per-channel brightness to shade
 * the glow, dome, chips and labels. It changes no state.
 */
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

/// <summary>
/// Canvas representation of a Common-Cathode RGB LED.
/// 4 pins along the bottom: R, G, B anodes and the common cathode.
/// </summary>
public class RgbLedComponent : CanvasComponent
{
    /// <summary>
    /// Source of every value the drawing reads (IsOn, CurrentColor, the three brightnesses) and of
    /// the ModelPin each canvas pin is bound to.
    /// </summary>
    public readonly RgbLed Model;

    /// <summary>
    /// Size is set before BuildPins because the pin coordinates come from X, Y, W and H. With the
    /// defaults the cathode lands at x = 360 + 72 × 0.82 ≈ 419.0 and y = 100 + 92 = 192.
    /// </summary>
    public RgbLedComponent(RgbLed model, float x = 360f, float y = 100f)
    {
        Model = model;
        Label = "RGB LED";
        W     = 72f;
        H     = 92f;
        X     = x;
        Y     = y;
        BuildPins();
    }

    /// <summary>
    /// The list is cleared first, so calling this again does not duplicate pins. The legs sit on
    /// the bottom edge at 20, 40, 60 and 82 percent of the width, which for W = 72 gives offsets of
    /// 14.4, 28.8, 43.2 and 59.04.
    /// </summary>
    private void BuildPins()
    {
        Pins.Clear();
        float bottomY = Y + H;
        Pins.Add(new PinPoint { PinName = "R (+)",       Role = PinRole.Digital, ModelPin = Model.RedPin,   CanvasX = X + W * 0.20f, CanvasY = bottomY });
        Pins.Add(new PinPoint { PinName = "G (+)",       Role = PinRole.Digital, ModelPin = Model.GreenPin, CanvasX = X + W * 0.40f, CanvasY = bottomY });
        Pins.Add(new PinPoint { PinName = "B (+)",       Role = PinRole.Digital, ModelPin = Model.BluePin,  CanvasX = X + W * 0.60f, CanvasY = bottomY });
        Pins.Add(new PinPoint { PinName = "Cathode (−)", Role = PinRole.Ground,  ModelPin = Model.Cathode,  CanvasX = X + W * 0.82f, CanvasY = bottomY });
    }

    /// <summary>
    /// Uses the same fractions as BuildPins, so the two must be edited together. It returns
    /// unchanged when fewer than four pins exist, because indexes 0 to 3 assume the full set.
    /// </summary>
    protected override void UpdatePinPositions()
    {
        if (Pins.Count < 4) return;
        float bottomY = Y + H;
        Pins[0].CanvasX = X + W * 0.20f; Pins[0].CanvasY = bottomY;
        Pins[1].CanvasX = X + W * 0.40f; Pins[1].CanvasY = bottomY;
        Pins[2].CanvasX = X + W * 0.60f; Pins[2].CanvasY = bottomY;
        Pins[3].CanvasX = X + W * 0.82f; Pins[3].CanvasY = bottomY;
    }

    // =========================================================================
    // PHYSICAL VIEW
    // =========================================================================
    public override void Draw(ICanvas cv)
    {
        float cx       = X + W / 2f;
        float ledR     = 22f;
        float ledTop   = Y + 6f;
        bool  on       = Model.IsOn;
        Color emissionColor = Model.CurrentColor;
        // Mean of the three channel brightnesses, used to scale the opacity of the glow,
        // highlight, base and label. Channels of 1, 0 and 0.5 give 0.5.
        float avgBright = (Model.RedBrightness + Model.GreenBrightness + Model.BlueBrightness) / 3f;

        Color offColor      = Color.FromArgb("#1A1A2A");
        Color bulbColor     = on ? emissionColor : offColor;

        // Emission glow
        if (on)
        {
            // Four rings share the dome's centre: each top edge is offset by gr − ledR, so every
            // centre is ledTop + ledR. Ring g = 4 has radius 22 + 36 = 58 and alpha 0.24 ×
            // avgBright, and ring g = 1 has radius 31 and alpha 0.06 × avgBright. They are drawn
            // outermost first, so each smaller ring stacks on the larger ones and opacity builds
            // toward the dome.
            for (int g = 4; g >= 1; g--)
            {
                cv.FillColor = emissionColor.WithAlpha(0.06f * g * avgBright);
                float gr = ledR + g * 9;
                cv.FillEllipse(cx - gr, (ledTop - (gr - ledR)), gr * 2, gr * 2);
            }
        }

        // LED dome
        cv.FillColor = bulbColor;
        cv.FillEllipse(cx - ledR, ledTop, ledR * 2, ledR * 2);
        // When the LED is on, the outline takes the emission colour and grows more opaque with
        // brightness: 0.5 at average brightness 0 and 0.7 at 1.
        cv.StrokeColor = on ? emissionColor.WithAlpha(0.5f + 0.2f * avgBright) : Color.FromArgb("#333355");
        cv.StrokeSize  = 1.5f;
        cv.DrawEllipse(cx - ledR, ledTop, ledR * 2, ledR * 2);

        // Chip inside LED (colour mix visualization)
        if (on)
        {
            // Each chip scales both its channel value and its alpha by that channel's brightness.
            // A red brightness of 0.5 gives red 110 at alpha 0.35. Blue uses 255 instead of 220 as
            // its full-scale value.
            float cR = ledR * 0.55f;
            // Red chip
            cv.FillColor = Color.FromRgb((int)(Model.RedBrightness   * 220), 0, 0).WithAlpha(0.7f * Model.RedBrightness);
            cv.FillEllipse(cx - cR * 1.1f, ledTop + ledR * 0.4f, cR * 0.7f, cR * 0.7f);
            // Green chip
            cv.FillColor = Color.FromRgb(0, (int)(Model.GreenBrightness * 220), 0).WithAlpha(0.7f * Model.GreenBrightness);
            cv.FillEllipse(cx - cR * 0.35f, ledTop + ledR * 0.2f, cR * 0.7f, cR * 0.7f);
            // Blue chip
            cv.FillColor = Color.FromRgb(0, 0, (int)(Model.BlueBrightness * 255)).WithAlpha(0.7f * Model.BlueBrightness);
            cv.FillEllipse(cx + cR * 0.35f, ledTop + ledR * 0.4f, cR * 0.7f, cR * 0.7f);
        }

        // Specular
        cv.FillColor = Colors.White.WithAlpha(on ? 0.32f * avgBright : 0.07f);
        // The highlight stays faintly visible at alpha 0.07 when off. When on, its alpha is 0.32
        // times the average brightness, so a dim LED loses most of its shine.
        cv.FillEllipse(cx - ledR * 0.5f, ledTop + 4, ledR * 0.55f, ledR * 0.45f);

        // Anode / cathode package (simple flat base)
        float baseTop = ledTop + ledR * 2 - 4;
        cv.FillColor = on ? emissionColor.WithAlpha(0.25f + 0.2f * avgBright) : Color.FromArgb("#1E1E2E");
        cv.FillRoundedRectangle(cx - ledR, baseTop, ledR * 2, 11, 2);

        // 4 wire pins
        Color[] pinCol = [Color.FromArgb("#FF4444"), Color.FromArgb("#44FF66"), Color.FromArgb("#4466FF"), Color.FromArgb("#AAAAAA")];
        // With the fixed 22 px dome radius, the base spans Y + 46 to Y + 57. The wires run from
        // there to 2 px above the pin dots at Y + H.
        float wireTop = baseTop + 11;
        float wireBot = Y + H - 2;
        cv.StrokeSize = 2f;
        // pinCol is indexed by pin position, so this relies on the red, green, blue, cathode order
        // set in BuildPins.
        for (int i = 0; i < Pins.Count; i++)
        {
            cv.StrokeColor = pinCol[i];
            cv.DrawLine(Pins[i].CanvasX, wireTop, Pins[i].CanvasX, wireBot);
        }

        // Labels
        cv.FontSize  = 7.5f;
        cv.FontColor = on ? emissionColor.WithAlpha(0.6f + 0.4f * avgBright) : Color.FromArgb("#8B949E");
        cv.DrawString("RGB LED", X, Y + H + 3, W, 13, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        // R/G/B readout dots
        if (!on)
        {
            // Shown only when the LED is off: three 5 px swatches, 7 px apart, starting 10 px left
            // of centre.
            float dotSize = 5f;
            float dotY    = Y + H + 17;
            float startX  = cx - 10;
            cv.FillColor = Color.FromArgb("#FF4444"); cv.FillRoundedRectangle(startX, dotY, dotSize, dotSize, 1);
            cv.FillColor = Color.FromArgb("#44FF66"); cv.FillRoundedRectangle(startX + 7, dotY, dotSize, dotSize, 1);
            cv.FillColor = Color.FromArgb("#4466FF"); cv.FillRoundedRectangle(startX + 14, dotY, dotSize, dotSize, 1);
        }

        // Pin labels (below legs)
        string[] pLabels = ["R", "G", "B", "−"];
        Color[]  pLabelCol = [Color.FromArgb("#FF6666"), Color.FromArgb("#66FF88"), Color.FromArgb("#6688FF"), Color.FromArgb("#AAAAAA")];
        for (int i = 0; i < Pins.Count; i++)
        {
            cv.FontSize  = 6f;
            cv.FontColor = pLabelCol[i];
            cv.DrawString(pLabels[i], Pins[i].CanvasX - 5, wireBot + 2, 10, 10, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        }

        // Pin dots
        foreach (var p in Pins)
        {
            // The ground pin is grey. The other pins are coloured by the first letter of PinName,
            // so renaming "R (+)" or "G (+)" changes the dot colour; any other name falls through
            // to blue.
            Color pc = p.Role == PinRole.Ground
                ? Color.FromArgb("#AAAAAA")
                : p.PinName.StartsWith("R") ? Color.FromArgb("#FF4444")
                : p.PinName.StartsWith("G") ? Color.FromArgb("#44FF66")
                : Color.FromArgb("#4466FF");
            // Unconnected pins are drawn dark grey whatever their role. A hovered pin also gets a
            // white ring of radius 11 around the 5 px dot.
            cv.FillColor = p.IsConnected ? pc : Color.FromArgb("#444444");
            cv.FillEllipse(p.CanvasX - 5f, p.CanvasY - 5f, 10f, 10f);
            if (p.IsHovered) { cv.StrokeColor = Colors.White; cv.StrokeSize = 2f; cv.DrawEllipse(p.CanvasX - 11, p.CanvasY - 11, 22, 22); }
        }
    }

    // =========================================================================
    // SCHEMATIC VIEW
    // =========================================================================
    public override void DrawSchematic(ICanvas cv)
    {
        float cy = Y + H / 2f;
        float cx = X + W / 2f;
        // With the default size, r = min(72, 92) × 0.28 = 20.16. The caption and triangles are
        // placed relative to this radius, so the symbol scales with the smaller dimension.
        float r  = MathF.Min(W, H) * 0.28f;

        // Colour note above the symbol
        cv.FontColor = Colors.DimGray; cv.FontSize = 8f;
        cv.DrawString("RGB", cx - 12, cy - r - 8, 24, 12, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

        // Three colour-coloured triangles offset vertically
        Color[] triCols = [Color.FromArgb("#FF4444"), Color.FromArgb("#44FF66"), Color.FromArgb("#4466FF")];
        for (int i = 0; i < 3; i++)
        {
            // The triangles start at cy − r and are spaced 0.9 r apart, so with r ≈ 20.16 their
            // centres fall at about cy − 20.2, cy − 2.0 and cy + 16.1. Each points right, with a
            // bar drawn across its tip.
            float tY = cy - r + i * r * 0.9f;
            cv.StrokeColor = triCols[i]; cv.StrokeSize = 1.5f;
            var tri = new PathF();
            tri.MoveTo(cx - r * 0.4f, tY - r * 0.3f);
            tri.LineTo(cx - r * 0.4f, tY + r * 0.3f);
            tri.LineTo(cx + r * 0.3f, tY);
            tri.Close();
            cv.FillColor = triCols[i].WithAlpha(0.5f);
            cv.FillPath(tri);
            cv.DrawLine(cx + r * 0.3f, tY - r * 0.3f, cx + r * 0.3f, tY + r * 0.3f);
        }

        // Component label below
        cv.FontColor = Colors.DimGray; cv.FontSize = 7f;
        cv.DrawString("RGB LED", X, Y + H + 2, W, 12, HorizontalAlignment.Center, VerticalAlignment.Top, TextFlow.ClipBounds, 0);
        DrawPinDotsOnly(cv);
    }

    /// <summary>
    /// In the schematic view the three colour pins move to the left edge and the cathode to the
    /// right edge. With H = 92, step is 20.24, so the red and blue pins sit about 20 px above and
    /// below centre. The sign of WireExitDX matches the side each pin is on: negative at X,
    /// positive at X + W.
    /// </summary>
    public override void ApplySchematicPinPositions()
    {
        if (Pins.Count < 4) return;
        float cy   = Y + H / 2f;
        float step = H * 0.22f;
        // R, G, B on left
        Pins[0].CanvasX = X;     Pins[0].CanvasY = cy - step; Pins[0].WireExitDX = -35;
        Pins[1].CanvasX = X;     Pins[1].CanvasY = cy;        Pins[1].WireExitDX = -35;
        Pins[2].CanvasX = X;     Pins[2].CanvasY = cy + step; Pins[2].WireExitDX = -35;
        // Cathode on right
        Pins[3].CanvasX = X + W; Pins[3].CanvasY = cy;        Pins[3].WireExitDX = 35;
    }
}
