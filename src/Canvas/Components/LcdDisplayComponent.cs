/*
 * Draws a 20×4 I²C LCD module whose size follows the model's font size, with four pin points (VCC,
 * GND, SDA, SCL) on its bottom edge. The Dyn* properties derive width and height from
 * Model.FontSize, and SyncDimensions copies them into W and H. The pin X positions are computed
 * from W, so Draw, DrawSchematic and ApplySchematicPinPositions call SyncDimensions first to pick
 * up font-size changes. Draw then refreshes the pin coordinates and paints the handle, body, text
 * rows from Model.Lines, cursor, backlight lamp and pins.
 */
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

public class LcdDisplayComponent : CanvasComponent
{
    /// <summary>
    /// Draw reads the font size, font colour, lines, cursor, power flag and backlight flag from
    /// this model every frame.
    /// </summary>
    public readonly LcdDisplay Model;

    // ── Layout ────────────────────────────────────────────────────────────────
    // The handle strip at the top acts as the ONLY drag target.
    // Everything else in the module is static / non-interactive on canvas.

    // Fixed drawn heights
    private const float HandleH = 13f;
    /// <summary>
    /// StubH is also the minimum row height and the right-edge inset of the backlight lamp.
    /// </summary>
    private const float StubH = 14f;
    private const float ScreenPadX = 10f;
    private const float ScreenPadTop = 10f;

    // Dynamic dimensions — scale with FontSize so 20 chars always fit
    private float DynW => Math.Max(220f, Model.FontSize * 12f + 26f);   // 12px per char + 26px borders = 266px @ 20px font
    /// <summary>
    /// For example, font 20 gives 28 px, and font 8 gives 11.2 px, raised to 14.
    /// </summary>
    private float DynRowH => Math.Max(StubH, Model.FontSize * 1.4f);
    /// <summary>
    /// At font 20, the screen is 4 * 28 + 8 = 120, the body 10 + 120 + 25 = 155, and H = 13 + 155 +
    /// 14 = 182.
    /// </summary>
    private float DynScreenH => 4f * DynRowH + 8f;
    private float DynBodyH => 10f + DynScreenH + 25f;

    private float BodyTop => Y + HandleH;
    private float ScreenX => X + ScreenPadX;
    private float ScreenY => BodyTop + ScreenPadTop;
    private float ScreenW => W - (ScreenPadX * 2);

    // Pin X positions tied to actual W — recomputed each Draw() call
    private float PinY => Y + H;
    /// <summary>
    /// The four pins span X+20 to X+W-20 with three equal gaps. With W = 266, the step is 75.33,
    /// giving pins at 20, 95.3, 170.7 and 246.
    /// </summary>
    private float PinStep => (W - 40f) / 3f;
    private float VccX => X + 20f;
    private float GndX => X + 20f + PinStep;
    private float SdaX => X + 20f + PinStep * 2;
    private float SclX => X + 20f + PinStep * 3;

    /// <summary>
    /// X and Y are set and dimensions synced before BuildPins, because pin positions derive from W
    /// and H.
    /// </summary>
    public LcdDisplayComponent(LcdDisplay model, float x = 300, float y = 200)
    {
        Model = model;
        Label = "LCD20x4";
        X = x; Y = y;
        SyncDimensions();
        BuildPins();
    }

    private void SyncDimensions()
    {
        W = DynW;
        H = HandleH + DynBodyH + StubH;
    }

    private void BuildPins()
    {
        Pins.Clear();
        Pins.Add(new PinPoint { PinName = "VCC", Role = PinRole.Power, ModelPin = Model.VCC, CanvasX = VccX, CanvasY = PinY, WireExitDY = 28f });
        Pins.Add(new PinPoint { PinName = "GND", Role = PinRole.Ground, ModelPin = Model.GND, CanvasX = GndX, CanvasY = PinY, WireExitDY = 28f });
        Pins.Add(new PinPoint { PinName = "SDA", Role = PinRole.Digital, ModelPin = Model.SDA, CanvasX = SdaX, CanvasY = PinY, WireExitDY = 28f });
        Pins.Add(new PinPoint { PinName = "SCL", Role = PinRole.Digital, ModelPin = Model.SCL, CanvasX = SclX, CanvasY = PinY, WireExitDY = 28f });
    }

    protected override void UpdatePinPositions()
    {
        // The guard avoids indexing past the list when fewer than four pins exist.
        if (Pins.Count < 4) return;
        Pins[0].CanvasX = VccX; Pins[0].CanvasY = PinY;
        Pins[1].CanvasX = GndX; Pins[1].CanvasY = PinY;
        Pins[2].CanvasX = SdaX; Pins[2].CanvasY = PinY;
        Pins[3].CanvasX = SclX; Pins[3].CanvasY = PinY;
    }

    // ── Hit area — handle strip only ─────────────────────────────────────────
    public override bool HitDragHandle(float x, float y)
        => x >= X && x <= X + W && y >= Y && y <= Y + HandleH;

    // ── Draw ─────────────────────────────────────────────────────────────────
    public override void Draw(Microsoft.Maui.Graphics.ICanvas cv)
    {
        // Model.FontSize can change between frames. Resyncing here keeps the outline, hit area and
        // pin points from using a stale W or H.
        SyncDimensions();
        UpdatePinPositions();

        float cx = X, cy = Y;
        float by = BodyTop;
        bool isOn = Model.IsOn;
        bool blOn = Model.BacklightOn;
        float thisBodyH = DynBodyH;
        float thisScrnH = DynScreenH;
        float thisRowH = DynRowH;

        // ── Colour palette — green LCD theme ──────────────────────────────────
        var moduleDark = Microsoft.Maui.Graphics.Color.FromArgb("#162810");  // Dark green PCB
        var moduleEdge = Microsoft.Maui.Graphics.Color.FromArgb("#28481A");
        // The screen and text are bright only when the module is on and the backlight is lit;
        // otherwise fixed dim colours are used.
        var screenBg = (isOn && blOn)
                            ? Microsoft.Maui.Graphics.Color.FromArgb("#082018")
                            : Microsoft.Maui.Graphics.Color.FromArgb("#060C06");  // Very dark green when off
        var screenBorder = Microsoft.Maui.Graphics.Color.FromArgb("#2A4820");
        var charCol = (isOn && blOn)
                            ? Microsoft.Maui.Graphics.Color.FromArgb(Model.FontColor)
                            : Microsoft.Maui.Graphics.Color.FromArgb("#1A3018");
        var ghostCol = Microsoft.Maui.Graphics.Color.FromArgb("#2A4A28");

        // ── PCB shadow ───────────────────────────────────────────────
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#111111");
        cv.FillRoundedRectangle(cx + 3, cy + 3,
                                            W, H - 8, 5);

        // ── Drag handle ──────────────────────────────────────────────
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A2818");
        cv.FillRoundedRectangle(cx, cy, W, HandleH, 4);

        // Drag grip dots: center them on the actual W width
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#3A5030");
        // There is one dot per 22 px of width, at least five, which keeps the divisor dotN - 1
        // above zero. With W = 266, that is 12 dots spaced (242) / 11 = 22 apart.
        int dotN = Math.Max(5, (int)(W / 22f));
        float dotStart = 12f;
        float dotEnd = W - 12f;
        float dotStep = (dotEnd - dotStart) / (dotN - 1);
        for (int di = 0; di < dotN; di++)
            cv.FillEllipse(cx + dotStart + di * dotStep, cy + 5, 3, 3);

        // ── Module body (dynamically sized) ───────────────────────────
        cv.FillColor = moduleDark;
        cv.FillRoundedRectangle(cx, by, W, thisBodyH, 3);
        cv.StrokeColor = moduleEdge; cv.StrokeSize = 1;
        cv.DrawRoundedRectangle(cx, by, W, thisBodyH, 3);

        // Top edge strip
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#203818");
        cv.FillRoundedRectangle(cx + 1, by + 1, W - 2, 5, 2);

        // ── LCD screen — dynamic height so 4 rows always fit ─────────
        float scrX = ScreenX, scrY = ScreenY, scrW = ScreenW;

        cv.FillColor = screenBg;
        cv.FillRoundedRectangle(scrX, scrY, scrW, thisScrnH, 3);
        cv.StrokeColor = screenBorder; cv.StrokeSize = 1.2f;
        cv.DrawRoundedRectangle(scrX, scrY, scrW, thisScrnH, 3);

        // Inner bezel glow
        cv.StrokeColor = (isOn && blOn)
            ? Microsoft.Maui.Graphics.Color.FromArgb("#1A4A28").WithAlpha(0.6f)
            : Microsoft.Maui.Graphics.Color.FromArgb("#162010").WithAlpha(0.4f);
        cv.StrokeSize = 0.8f;
        cv.DrawRoundedRectangle(scrX + 2, scrY + 2, scrW - 4, thisScrnH - 4, 2);

        // ── Rows ─────────────────────────────────────────────────────
        cv.FontSize = Model.FontSize;
        // Exactly four rows are drawn, and missing entries in Model.Lines count as empty. At font
        // 20, rows start at scrY+4, 32, 60 and 88, and each is 28 tall.
        for (int r = 0; r < 4; r++)
        {
            float rowY = scrY + 4 + r * thisRowH;
            string ts = r < Model.Lines.Length ? Model.Lines[r] : "";

            if (!string.IsNullOrEmpty(ts))
            {
                cv.FontColor = charCol;
                cv.DrawString(ts, scrX + 6, rowY, scrW - 12, thisRowH,
                    Microsoft.Maui.Graphics.HorizontalAlignment.Left,
                    Microsoft.Maui.Graphics.VerticalAlignment.Center);
            }
            else if (isOn)
            {
                // Empty rows on a powered display show placeholder underscores at no more than 9
                // px. FontSize is restored afterwards so the next row uses the model size. An
                // unpowered display draws nothing for empty rows.
                cv.FontSize = Math.Min(Model.FontSize, 9f);
                cv.FontColor = ghostCol;
                cv.DrawString("____________________", scrX + 6, rowY, scrW - 12, thisRowH,
                    Microsoft.Maui.Graphics.HorizontalAlignment.Left,
                    Microsoft.Maui.Graphics.VerticalAlignment.Center);
                cv.FontSize = Model.FontSize;
            }
        }

        // Cursor
        if (isOn && blOn)
        {
            // Character advance ≈ 55% of font size for this monospace-ish display
            float cw = Model.FontSize * 0.55f;
            // At font 20 the cell is 11 px wide, so column 5 starts 55 px right of the text
            // origin.
            float cursorY = scrY + 4 + Model.CursorRow * thisRowH;
            float cursorX = scrX + 6 + Model.CursorCol * cw;
            // Clamp so cursor never overflows screen right edge
            float maxCX = scrX + scrW - 6 - 2;
            // A cursor starting at or past maxCX is skipped. Otherwise its width is trimmed so it
            // ends no later than maxCX.
            if (cursorX < maxCX)
            {
                float cursorW = Math.Min(cw, maxCX - cursorX);
                // Underline cursor (2.5px bar at bottom of character cell)
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb(Model.FontColor).WithAlpha(0.9f);
                cv.FillRoundedRectangle(cursorX, cursorY + thisRowH - 3.5f, cursorW, 2.5f, 1);
                // Dim marker at the left edge of the cursor row
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb(Model.FontColor).WithAlpha(0.5f);
                cv.FillRoundedRectangle(scrX + 1.5f, cursorY + 2, 2.5f, thisRowH - 4, 1);
            }
        }

        // ── Module name at bottom ────────────────────────────────────
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#3A5A30");
        cv.FontSize = 6;
        // The caption sits 2 px under the screen, inside the 25 px left below it in the body
        // height.
        cv.DrawString("LCD 20×4  I²C",
            cx, scrY + thisScrnH + 2, W, 12,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // ── Backlight indicator ───────────────────────────────────────
        cv.FillColor = (blOn && isOn)
            ? Microsoft.Maui.Graphics.Color.FromArgb("#22EE22")
            : Microsoft.Maui.Graphics.Color.FromArgb("#0A1A08");
        // The 8 px lamp is inset StubH from the right edge and 4 px below the body top.
        cv.FillEllipse(cx + W - StubH, by + 4, 8, 8);
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#3A7030");
        cv.StrokeSize = 0.8f;
        cv.DrawEllipse(cx + W - StubH, by + 4, 8, 8);

        // ── Pins ──────────────────────────────────────────────────────
        cv.FontSize = 5.5f;
        // The labels start 1 px above the body's bottom edge. The stubs then fill the StubH band
        // from that edge (PinY - StubH equals BodyTop + DynBodyH) down to PinY.
        float lBaseY = by + thisBodyH - 1;
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#445566");
        cv.DrawString("VCC", VccX - 10, lBaseY, 20, 8, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.DrawString("GND", GndX - 10, lBaseY, 20, 8, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A6666");
        cv.DrawString("SDA", SdaX - 10, lBaseY, 20, 8, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.DrawString("SCL", SclX - 10, lBaseY, 20, 8, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // The fill, border and position arrays share the Pins order: VCC, GND, SDA, SCL.
        var pinFills = new[] { Microsoft.Maui.Graphics.Color.FromArgb("#661100"), Microsoft.Maui.Graphics.Color.FromArgb("#222222"), Microsoft.Maui.Graphics.Color.FromArgb("#004444"), Microsoft.Maui.Graphics.Color.FromArgb("#003366") };
        var pinBdrs = new[] { Microsoft.Maui.Graphics.Color.FromArgb("#FF4400"), Microsoft.Maui.Graphics.Color.FromArgb("#888888"), Microsoft.Maui.Graphics.Color.FromArgb("#00BBBB"), Microsoft.Maui.Graphics.Color.FromArgb("#4499FF") };
        float[] pinXs = [VccX, GndX, SdaX, SclX];
        for (int i = 0; i < 4; i++)
        {
            cv.FillColor = pinFills[i];
            cv.FillRoundedRectangle(pinXs[i] - 3.5f, PinY - StubH, 7, StubH, 1);
            cv.StrokeColor = pinBdrs[i]; cv.StrokeSize = 1;
            cv.DrawRoundedRectangle(pinXs[i] - 3.5f, PinY - StubH, 7, StubH, 1);
        }

        foreach (var pt in Pins)
        {
            var pc = pt.Role == PinRole.Power ? Microsoft.Maui.Graphics.Color.FromArgb("#FF6600") :
                     pt.Role == PinRole.Ground ? Microsoft.Maui.Graphics.Color.FromArgb("#888888") : Microsoft.Maui.Graphics.Color.FromArgb("#00AACC");
            cv.StrokeColor = pc.WithAlpha(0.5f); cv.StrokeSize = 1;
            cv.DrawEllipse(pt.CanvasX - 5, pt.CanvasY - 5, 10, 10);
            if (pt.IsConnected)
            {
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#3FB950");
                cv.FillEllipse(pt.CanvasX - 4, pt.CanvasY - 4, 8, 8);
            }
            if (pt.IsHovered)
            {
                cv.StrokeColor = Microsoft.Maui.Graphics.Colors.White; cv.StrokeSize = 2;
                cv.DrawEllipse(pt.CanvasX - 11, pt.CanvasY - 11, 22, 22);
            }
        }

        // Selection ring
        if (IsSelected)
        {
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#58A6FF").WithAlpha(0.8f);
            cv.StrokeSize = 1.5f;
            // The selection ring sits 4 px outside the module bounds on every side.
            cv.DrawRoundedRectangle(cx - 4, cy - 4, W + 8, H + 8, 8);
        }
    }

    public override void DrawSchematic(Microsoft.Maui.Graphics.ICanvas cv)
    {
        // Syncing first makes the box match the current font size.
        SyncDimensions();
        DrawIcBox(cv, "LCD");
    }

    /// <summary>LCD20x4 has 4 pins (VCC, GND, SDA, SCL): two on the left, two on the right.</summary>
    public override void ApplySchematicPinPositions()
    {
        // Syncing first makes the pin offsets use the current W and H.
        SyncDimensions();
        ApplyFourPinLayout("VCC", "GND", "SDA", "SCL");
    }

    private void ApplyFourPinLayout(string p0, string p1, string p2, string p3)
    {
        float sCX = X + W / 2f;
        float sCY = Y + H / 2f;
        // Pins sit 30 px beyond the left or right edge. With W = 266, that is X-30 and X+296.
        float max = W / 2f + 30f;
        float half = H / 2f;

        // The loop is bounded by both Count and 4, so a shorter list places only the pins it has.
        for (int i = 0; i < Pins.Count && i < 4; i++)
        {
            bool left = i < 2;
            Pins[i].CanvasX = left ? sCX - max : sCX + max;
            // i % 2 chooses the upper or lower slot, at a quarter or three-quarters of the height.
            // With H = 182, these are Y+45.5 and Y+136.5.
            Pins[i].CanvasY = sCY - half / 2 + (i % 2) * half;
        }
    }
}
