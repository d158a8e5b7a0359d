/*
 * Draws a board component on the canvas in one of two layouts, chosen by Model.IsNano: a large
 * layout with a 16-pin top header and a 13-pin bottom header, or a compact layout with two 15-pin
 * rows. The constructor sets the size and builds the PinPoint list once, linking each entry to a
 * model pin. UpdatePinPositions and ApplySchematicPinPositions later move those same PinPoints
 * purely by list index, so the order in which the build methods add pins is a contract they all
 * share. Draw paints the board in layers (body, parts, sockets) and then lets DrawPinRow put stubs
 * and labels at the current pin positions. DrawSchematic paints a plain box instead. Pin
 * coordinates and painted sockets use the same pitch constants and BotXOffsets, which keeps every
 * stub over its socket.
 */
using System;
using System.Linq;
using Microsoft.Maui.Graphics;
using CylaRex.Models;

namespace CylaRex.Canvas.Components;

// ==========================================================================
//  ArduinoComponent  v5 — SVG-faithful rendering
// ==========================================================================
//  Renders the physical board: blue body, header sockets with gold pin
//  stubs, on-board parts, "UNO" silkscreen, mounting holes.
// ==========================================================================
public class ArduinoComponent : CanvasComponent
{
    /// <summary>
    /// Board model read for layout choice (IsNano), for the pins each PinPoint links to, and for
    /// the PinStates that light the D13 LED. It is assigned once, in the constructor, before any
    /// pin building reads it.
    /// </summary>
    public readonly Models.Components.ArduinoUno Model;

    // ── Geometry ─────────────────────────────────────────────────────────
    private const float PinGap  = 16.0f;     // 0.1in m after scaling
    /// <summary>
    /// Pitch of the seven power sockets on the bottom header. Several drawing helpers below also
    /// use this 15 as a plain size or offset.
    /// </summary>
    private const float PowerGap = 15.0f;
    /// <summary>
    /// Pitch of the six analog sockets on the bottom header. BuildBotOffsets starts them at offset
    /// 170, right after the power group.
    /// </summary>
    private const float AnalogGap = 16.0f;

    // SVG mm coordinates (converted to display px with 127/2.54 = 50 px/in)
    private const float UnoW = 280f;   // 57.15mm → ~280px
    /// <summary>
    /// DrawLogo and DrawMountingHoles read UnoW and UnoH directly instead of W and H, so their
    /// placement matches the body only while W and H keep these values.
    /// </summary>
    private const float UnoH = 230f;   // 48.26mm → ~240px; we use 230 to fit header strips

    // Nano geometry: 44.45mm × 19.05mm real board.
    private const float NanoW = 260f;
    /// <summary>
    /// Height of the compact layout. DrawATmega also uses this value, 100, as the chip's x offset
    /// on the large board.
    /// </summary>
    private const float NanoH = 100f;
    /// <summary>
    /// Pitch of both compact rows. It is shared by the pin positions, the pads and the socket
    /// holes, so they line up.
    /// </summary>
    private const float NanoPinGap = 16f;
    /// <summary>
    /// X offset of the first compact-row pin. With 15 pins at a pitch of 16, the row spans X + 18
    /// to X + 242 inside the 260-wide board. Several drawings also use this 18 as a width or
    /// height.
    /// </summary>
    private const float NanoPinX0 = 18f;
    /// <summary>
    /// Pins per compact row. Index i below this is a top pin in column i, and index i at or above
    /// it is a bottom pin in column i - 15.
    /// </summary>
    private const int NanoRowPins = 15;

    /// <summary>
    /// Sets whether the ON/PWR LED is drawn lit. Nothing in this class changes it after it starts
    /// as true.
    /// </summary>
    public bool PowerLedOn { get; set; } = true;   // green LED, always on when connected

    // -----------------------------------------------------------------------
    public ArduinoComponent(Models.Components.ArduinoUno model,
                             float x = 40f, float y = 60f)
    {
        // Model has to be stored first, because both pin builders look up model pins through it.
        Model = model;
        // X and Y are set before the pins are built, because each pin's canvas coordinates are
        // computed from X and Y.
        if (model.IsNano) {
            Label = "NANO";
            W = NanoW; H = NanoH;
            X = x; Y = y;
            BuildNanoPins();
            return;
        }
        Label = "UNO";
        W = UnoW; H = UnoH;
        X = x; Y = y;
        BuildPins();
    }

    // -----------------------------------------------------------------------
    // PIN LAYOUT
    // -----------------------------------------------------------------------
    private static float[] BuildBotOffsets()
    {
        // Builds the 13 bottom-header x offsets: seven power sockets at 55, 70, 85, 100, 115, 130
        // and 145, then six analog sockets at 170, 186, 202, 218, 234 and 250. These are relative
        // to the board's left edge.
        var arr = new float[13];
        for (int i = 0; i < 7; i++)  arr[i] = 55f  + i * PowerGap;
        for (int i = 0; i < 6; i++)  arr[7+i] = 170f + i * AnalogGap;
        return arr;
    }
    /// <summary>
    /// Computed once for the type and shared by BuildPins, UpdatePinPositions and Draw. Entry i is
    /// the offset of bottom pin i, which sits at Pins[16 + i].
    /// </summary>
    private static readonly float[] BotXOffsets = BuildBotOffsets();

    /// <summary>
    /// Adds exactly 29 PinPoints: indices 0 to 15 are the top header from left to right, and 16 to
    /// 28 are the bottom header. ApplySchematicPinPositions refuses to move the pins unless at
    /// least 29 exist.
    /// </summary>
    private void BuildPins()
    {
        Pins.Clear();

        // Top digital row (left→right = D13→D0)
        var digital = new[] {
            ("GND",PinRole.Ground), ("AREF",PinRole.Digital),
            ("D13",PinRole.Digital),("D12",PinRole.Digital),("D11",PinRole.Digital),
            ("D10",PinRole.Digital),("D9",PinRole.Digital),  ("D8",PinRole.Digital),
            ("D7", PinRole.Digital),("D6", PinRole.Digital), ("D5", PinRole.Digital),
            ("D4", PinRole.Digital),("D3", PinRole.Digital), ("D2", PinRole.Digital),
            ("D1", PinRole.Digital),("D0", PinRole.Digital),
        };
        for (int i = 0; i < digital.Length; i++)
        {
            var (name, role) = digital[i];
            // Each top pin is matched by name to a model pin. If no model pin has that name, a new
            // Pin is made instead (Ground type for the GND entry, Digital otherwise). That pin is
            // not in Model.Pins.
            var mp = Model.Pins.FirstOrDefault(p => p.Name == name)
                     ?? new CylaRex.Models.Pin(name, role == PinRole.Ground ? CylaRex.Models.PinType.Ground : CylaRex.Models.PinType.Digital);
            // Top pins sit on the board's top edge, with wires leaving 28 px upward. For example,
            // D13 at index 2 lands at X + 10 + 2 * 16 = X + 42.
            Pins.Add(new PinPoint { PinName=name, Role=role, ModelPin=mp,
                                    CanvasX=X + 10f + i * PinGap, CanvasY=Y,
                                    WireExitDY=-28f });
        }

        // Bottom row — power (x<166) then analog A0-A5
        var bottom = new[] {
            ("IOREF",PinRole.Power,   Model.IOREF),
            ("RST",  PinRole.Digital, Model.RST  ),
            ("3.3V", PinRole.Power,   Model.VCC33),
            ("5V",   PinRole.Power,   Model.VCC5V),
            ("GND",  PinRole.Ground,  Model.GND  ),
            ("GND",  PinRole.Ground,  Model.GND2 ),
            ("VIN",  PinRole.Power,   Model.VIN  ),
            ("A0",   PinRole.Analog,  Model.Pins.First(p=>p.Name=="A0")),
            ("A1",   PinRole.Analog,  Model.Pins.First(p=>p.Name=="A1")),
            ("A2",   PinRole.Analog,  Model.Pins.First(p=>p.Name=="A2")),
            ("A3",   PinRole.Analog,  Model.Pins.First(p=>p.Name=="A3")),
            ("A4",   PinRole.Analog,  Model.Pins.First(p=>p.Name=="A4")),
            ("A5",   PinRole.Analog,  Model.Pins.First(p=>p.Name=="A5")),
        };
        // Power pins come from the model's dedicated properties. A0 to A5 are found with First,
        // which throws if the model has no pin of that name. The two GND entries share a name but
        // link to GND and GND2 separately.
        for (int i = 0; i < bottom.Length; i++)
        {
            var (name, role, mp) = bottom[i];
            // Bottom pins sit on the bottom edge, Y + H, with wires leaving 28 px downward. For
            // example, A0 at index 7 takes offset 170, giving X + 170.
            Pins.Add(new PinPoint { PinName=name, Role=role, ModelPin=mp,
                                    CanvasX=X + BotXOffsets[i], CanvasY=Y + H,
                                    WireExitDY=28f });
        }
    }

    // -----------------------------------------------------------------------
    protected override void UpdatePinPositions()
    {
        // Reapplies the board-mode formulas from BuildPins, by index, using the current X and Y.
        // Both loops check Pins.Count, so a shorter list is placed partly instead of throwing.
        if (Model.IsNano) { UpdateNanoPinPositions(); return; }
        for (int i = 0; i < 16 && i < Pins.Count; i++) {
            Pins[i].CanvasX = X + 10f + i * PinGap;
            Pins[i].CanvasY = Y;
            Pins[i].WireExitDY = -28f;
        }
        for (int i = 0; i < BotXOffsets.Length && 16+i < Pins.Count; i++) {
            Pins[16+i].CanvasX = X + BotXOffsets[i];
            Pins[16+i].CanvasY = Y + H;
            Pins[16+i].WireExitDY = 28f;
        }
    }

    // -----------------------------------------------------------------------
    //  SCHEMATIC (IC box) DRAWING
    // -----------------------------------------------------------------------
    public override void DrawSchematic(Microsoft.Maui.Graphics.ICanvas cv)
    {
        // The compact layout draws its own box. The large layout hands its label to the shared
        // IC-box drawing in the base class.
        if (Model.IsNano) { DrawNanoSchematic(cv); return; }
        DrawIcBox(cv, "UNO");
    }

    /// <summary>
    /// Moves the large layout's pins into two columns for schematic view. With W = 280 and H = 230,
    /// the columns sit at X + 42 and X + 238 and span Y + 23 to Y + 207, a range of 184.
    /// </summary>
    public override void ApplySchematicPinPositions()
    {
        if (Model.IsNano) { ApplyNanoSchematicPinPositions(); return; }
        // The Take/Skip split below depends on the 16 + 13 index layout from BuildPins. With fewer
        // pins, the method leaves positions unchanged.
        if (Pins.Count < 29) return;
        float leftX  = X + W * 0.15f;
        float rightX = X + W * 0.85f;
        float topY   = Y + H * 0.1f;
        float botY   = Y + H * 0.9f;
        float rangeV = botY - topY;

        // Top-header pins go to the right column and bottom-header pins to the left. The left
        // column gets a negative last argument and the right column a positive one.
        var rightPins = Pins.Take(16).ToList();  // 0-15 are top (digital)
        var leftPins = Pins.Skip(16).ToList();   // 16-28 are bottom (power/analog)

        DistributePinsVertically(leftPins, leftX, topY, rangeV, -35f);
        DistributePinsVertically(rightPins, rightX, topY, rangeV, 35f);
    }

    // -----------------------------------------------------------------------
    //  SVG-FAITHFUL DRAW
    // -----------------------------------------------------------------------
    public override void Draw(Microsoft.Maui.Graphics.ICanvas cv)
    {
        // bx and by are local copies of X and Y. Every later fill paints over earlier ones, so the
        // order of the steps below decides what is visible.
        if (Model.IsNano) { DrawNano(cv); return; }
        float bx = X, by = Y;

        // ── Board shadow ─────────────────────────────────────────────────
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#030608");
        // The shadow is the body shape shifted 6 px right and down, so only a rim shows once the
        // body covers it.
        cv.FillRoundedRectangle(bx+6, by+6, W, H, 11f);

        // ── Main board body ───────────────────────────────────────────────
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0D5FAF");
        cv.FillRoundedRectangle(bx, by, W, H, 11f);

        // Board highlight (top bevel)
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1268B8");
        // The lighter band covers the top 45% of the body, about 103 px at H = 230.
        cv.FillRoundedRectangle(bx, by, W, H * 0.45f, 11f);

        // Inner PCB area slightly recessed
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0A52A0");
        // Inset 8 px at each side, the panel runs from by + 70 down to 10 px above the bottom
        // edge.
        cv.FillRoundedRectangle(bx+8, by+70, W-16, H-80, 4f);

        // ── Board outline ─────────────────────────────────────────────────
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A72C8");
        cv.StrokeSize  = 0.8f;
        cv.StrokeDashPattern = new float[]{4,8};
        cv.DrawRoundedRectangle(bx+4, by+4, W-8, H-8, 9f);
        // Canvas stroke state persists between calls, so the dash pattern is cleared here to keep
        // every later line solid.
        cv.StrokeDashPattern = null;

        // ── Inner grid silkscreen rules (very faint) ──────────────────────
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#1262AC");
        cv.StrokeSize  = 0.5f;
        // Horizontal rules
        cv.DrawLine(bx+33, by+14, bx+33, by+H-20);   // left battery compartment line
        cv.DrawLine(bx+20, by+66, bx+W-14, by+66);   // upper section line
        cv.DrawLine(bx+20, by+H-62, bx+W-14, by+H-62);

        // ── Battery tabs on each edge (from SVG "battery" rects) ───────────
        // These are the raised tab shapes between pin headers at each end
        DrawBoardEdgeTabs(cv, bx, by);

        // ── USB Type-B connector (left edge, upper) ───────────────────────
        DrawUSBTypeB(cv, bx, by);

        // ── DC power jack (left edge, lower) ────────────────────────────
        DrawDCJack(cv, bx, by);

        // ── Voltage regulator ─────────────────────────────────────────
        DrawVoltageReg(cv, bx, by);

        // ── Electrolytic cap (left-of-center, bottom area) ────────────
        DrawCapacitor(cv, bx+31f, by+172f, 12f, 22f,
                      Microsoft.Maui.Graphics.Color.FromArgb("#1A1A44"));
        // The second capacitor is narrower and shorter (radius 9, height 16) and sits just right
        // of the first, which spans bx + 19 to bx + 43.
        DrawCapacitor(cv, bx+49f, by+175f,  9f, 16f,
                      Microsoft.Maui.Graphics.Color.FromArgb("#1A3A1A"));

        // ── Crystal ─────────────────────────────────────────────────────
        DrawCrystal(cv, bx+229f, by+155f);

        // ── Digital ICSP 6-pin ────────────────────────────────────────────
        DrawICSP(cv, bx+218f, by+112f);

        // ── SMD components (0805) in right area ──────────────────────────
        DrawSMDComponents(cv, bx, by);

        // ── ATmega328P chip ───────────────────────────────────────────────
        DrawATmega(cv, bx, by);

        // ── Reset tactile button (top-left under USB) ─────────────────
        DrawResetButton(cv, bx, by);

        // ── Power + Test LEDs (top area right of USB) ────────────────
        DrawLEDs(cv, bx, by);

        // ── LOGO silkscreen ───────────────────────────────────────────────
        DrawLogo(cv, bx, by);

        // ── Mounting holes ────────────────────────────────────────────────
        DrawMountingHoles(cv, bx, by);

        // ── Dark header socket backgrounds ───────────────────────────────
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0C0C0C");
        // Top header row sockets
        cv.FillRoundedRectangle(bx + 6, by - 10, W - 12, 12, 2f);
        // Draw individual pin holes / mounts
        for (int i = 0; i < 16; i++) {
            // This x formula is the same one BuildPins uses for top pins, so each socket hole and
            // gold stub falls under its PinPoint.
            float px = bx + 10 + i * PinGap;
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#181818");
            cv.FillRoundedRectangle(px - 3.5f, by - 9, 7, 10, 1);
            // Gold pin stub at top
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#B89010");
            cv.FillRoundedRectangle(px - 1.5f, by - 9, 3, 8, 0);
        }

        // Bottom header sockets
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0C0C0C");
        // The power strip spans bx + 51 to bx + 149, which covers the offsets 55 to 145 plus each
        // hole's 3.5 px half-width.
        cv.FillRoundedRectangle(bx + 51, by + H - 2, 98, 12, 2);
        // Offsets 0 to 6 of BotXOffsets are the power group. The analog loop below reads entries 7
        // to 12.
        for (int i = 0; i < 7; i++) {
            float px = bx + BotXOffsets[i];
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#181818");
            cv.FillRoundedRectangle(px - 3.5f, by + H - 1, 7, 10, 1);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#B89010");
            cv.FillRoundedRectangle(px - 1.5f, by + H, 3, 8, 0);
        }
        // Analog header sockets
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0C0C0C");
        // The analog strip spans bx + 166 to bx + 254, covering offsets 170 to 250 with the same
        // margin.
        cv.FillRoundedRectangle(bx+166, by+H-2, 88, 12, 2);
        for (int i = 0; i < 6; i++) {
            float px = bx + BotXOffsets[7+i];
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#181818");
            cv.FillRoundedRectangle(px - 3.5f, by + H - 1, 7, 10, 1);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#B89010");
            cv.FillRoundedRectangle(px - 1.5f, by + H, 3, 8, 0);
        }

        // RST pin
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0E4E96");
        // This dashed marker sits at x offset 157.5, in the gap between the power and analog
        // strips. NanoPinX0 gives it a top 18 px above the bottom edge.
        cv.FillRoundedRectangle(bx+157.5f - 2.5f, by+H-NanoPinX0, 5, 22, 2);
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A6AC8");
        cv.StrokeSize = 1.2f;
        cv.StrokeDashPattern = new float[]{3,3};
        cv.DrawLine(bx+157.5f, by+H-2, bx+157.5f, by+H+22);
        cv.StrokeDashPattern = null;
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A5AB8");
        cv.FillRoundedRectangle(bx+157.5f-3, by+H-1, 6, 11, 1);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#58B0FF");
        cv.FontSize = 6f;
        cv.DrawString("◆", bx + 157.5f - 5, by + H + 2, 10, 8,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // Section labels
        cv.FontSize  = 5.5f;
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#F0883E");
        // Section labels sit 14 px above the bottom edge, just inside the board over their socket
        // strips.
        cv.DrawString("POWER", bx+52, by+H-14, 94, 10,
            Microsoft.Maui.Graphics.HorizontalAlignment.Left,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#79C0FF");
        cv.DrawString("ANALOG IN", bx+167, by+H-14, 86, 10,
            Microsoft.Maui.Graphics.HorizontalAlignment.Left,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // "DIGITAL (PWM ~)" header
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#AACCEE").WithAlpha(0.85f);
        cv.FontSize = 5f;
        cv.DrawString("DIGITAL (PWM ~)", bx + 10, by + 5, W - 20, 9,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // Pin stubs, labels, connection dots and hover rings are painted last, so they stay on top
        // of every board part.
        DrawPinRow(cv);
    }

    // --- SVG-style board edge battery tabs ------------------------------
    private static void DrawBoardEdgeTabs(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by)
    {
        // Left edge tabs
        var tabColor = Microsoft.Maui.Graphics.Color.FromArgb("#0D5FAF");
        // Each tab is painted three times: a shadow copy 3 px lower, the body colour, and a
        // highlight strip 1 px inside.
        var tabHighlight = Microsoft.Maui.Graphics.Color.FromArgb("#1268B8");
        var dropShadow = Microsoft.Maui.Graphics.Color.FromArgb("#030608");

        // Tab 1 — between USB and DC jack
        cv.FillColor = dropShadow;
        cv.FillRoundedRectangle(bx - 8, by + 4 + 3, 10, 14, 3);
        cv.FillColor = tabColor;
        cv.FillRoundedRectangle(bx - 8, by + 4, 10, 14, 3);
        cv.FillColor = tabHighlight;
        cv.FillRoundedRectangle(bx - 7, by + 5, 8, 5, 2);

        // Tab 2 — between DC jack and icsp area
        cv.FillColor = dropShadow;
        cv.FillRoundedRectangle(bx - 8, by + 72 + 3, 10, 14, 3);
        cv.FillColor = tabColor;
        cv.FillRoundedRectangle(bx - 8, by + 72, 10, 14, 3);
        cv.FillColor = tabHighlight;
        cv.FillRoundedRectangle(bx - 7, by + 73, 8, 5, 2);

        // Tab 3 — lower left
        cv.FillColor = dropShadow;
        cv.FillRoundedRectangle(bx - 6, by + 164 + 3, 8, 12, 3);
        cv.FillColor = tabColor;
        cv.FillRoundedRectangle(bx - 6, by + 164, 8, 12, 3);
        cv.FillColor = tabHighlight;
        cv.FillRoundedRectangle(bx - 5, by + 165, 6, 4, 2);

        // Tab 4 — bottom-left
        cv.FillColor = dropShadow;
        cv.FillRoundedRectangle(bx - 6, by + 206 + 3, 8, 12, 3);
        cv.FillColor = tabColor;
        cv.FillRoundedRectangle(bx - 6, by + 206, 8, 12, 3);
        cv.FillColor = tabHighlight;
        cv.FillRoundedRectangle(bx - 5, by + 207, 6, 4, 2);

        // Right edge tabs
        float rx = bx + 280;
        // rx is the board's right edge for the 280-wide body. The right tabs stick out 8 px past
        // it.
        cv.FillColor = dropShadow;
        cv.FillRoundedRectangle(rx - 2, by + 14 + 3, 10, 24, 3);
        cv.FillColor = tabColor;
        cv.FillRoundedRectangle(rx - 2, by + 14, 10, 24, 3);
        cv.FillColor = tabHighlight;
        cv.FillRoundedRectangle(rx - 1, by + 15, 8, 8, 2);

        cv.FillColor = dropShadow;
        // by + 230 - 38 puts this tab 38 px above the bottom of a 230-high board, mirroring the
        // upper right tab 14 px below the top.
        cv.FillRoundedRectangle(rx - 2, by + 230 - 38 + 3, 10, 24, 3);
        cv.FillColor = tabColor;
        cv.FillRoundedRectangle(rx - 2, by + 230 - 38, 10, 24, 3);
        cv.FillColor = tabHighlight;
        cv.FillRoundedRectangle(rx - 1, by + 230 - 37, 8, 8, 2);

        // Tab outlines
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A72C8");
        cv.StrokeSize = 0.6f;
        cv.DrawRoundedRectangle(bx - 8, by + 4, 10, 14, 3);
        cv.DrawRoundedRectangle(bx - 8, by + 72, 10, 14, 3);
        cv.DrawRoundedRectangle(bx - 6, by + 164, 8, 12, 3);
        cv.DrawRoundedRectangle(bx - 6, by + 206, 8, 12, 3);
        cv.DrawRoundedRectangle(rx - 2, by + 14, 10, 24, 3);
        cv.DrawRoundedRectangle(rx - 2, by + 230 - 38, 10, 24, 3);
    }

    // --- USB Type-B connector (matches SVG connector0) ------------------
    private static void DrawUSBTypeB(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by)
    {
        // USB-B connector: metallic shell
        float rx = bx - 28, ry = by + 12;   // left edge of board, upper section
        // Starting at bx - 28 with a width of 30, the shell sticks out 28 px left of the board and
        // overlaps its edge by 2 px.
        float w = 30, h = 66;

        // Metal shell (silver)
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#9C9C9C");
        cv.FillRoundedRectangle(rx, ry, w, h, 4);

        // Shell inner shadow
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C4C4C4");
        cv.FillRoundedRectangle(rx+1, ry+1, w-2, 14, 3);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#B4B4B4");
        // The lower shade starts 14 px down and is 66 - 15 = 51 px tall.
        cv.FillRoundedRectangle(rx+1, ry+14, w-2, h-PowerGap, 2);

        // Black plastic port opening
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#080808");
        cv.FillRoundedRectangle(rx+3, ry+5, w-6, h-10, 3);

        // Inner housing
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A1A1A");
        cv.FillRoundedRectangle(rx+5, ry+8, w-10, 22, 2);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1F1F1F");
        cv.FillRoundedRectangle(rx+6, ry+32, w-12, 22, 2);

        // Latch posts
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#080808");
        cv.FillRoundedRectangle(rx+4, ry+30, 4, 4, 1);
        cv.FillRoundedRectangle(rx+w-8, ry+30, 4, 4, 1);

        // Gold pins (top 4)
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#D4A800");
        float pinY = ry+12;
        for (int i = 0; i < 4; i++) {
            // Four top contacts, 3 px wide at a 5 px step, cover rx + 7 to rx + 25, inside the
            // 24-wide opening.
            cv.FillRoundedRectangle(rx+7+i*5, pinY, 3, 8, 1f);
        }

        // Metal end-caps
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#AAAAAA");
        cv.FillRoundedRectangle(rx-3, ry+9, 4, h-18, 2);
        cv.FillRoundedRectangle(rx+w-1, ry+9, 4, h-18, 2);

        // Gold bottom pins
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
        // These pads are on the board at bx + 1, one every 14 px from ry + 10 to ry + 52, along
        // the shell's inner edge.
        for (int i = 0; i < 4; i++)
            cv.FillRoundedRectangle(bx+1, ry+10+i*14, 7, 6, 1f);
    }

    // --- DC barrel jack (matches SVG power jack) -----------------------
    private static void DrawDCJack(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by)
    {
        // The jack spans bx - 18 to bx + 2, so it also overlaps the board by 2 px. Vertically it
        // runs from by + 170 to by + 212.
        float jx = bx - 18, jy = by + 170;
        float jw = 20, jh = 42;

        // Black plastic body
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#141008");
        cv.FillRoundedRectangle(jx, jy, jw, jh, 4);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1E1608");
        cv.FillRoundedRectangle(jx+1, jy+1, jw-2, jh-2, 3);

        // Barrel opening (concentric rings)
        float cx2 = jx + jw/2, cy2 = jy + jh/2;
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#000000");
        cv.FillEllipse(cx2-8, cy2-8, 16, 16);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A1A06");
        cv.FillEllipse(cx2-5, cy2-5, 10, 10);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#040404");
        cv.FillEllipse(cx2-2.5f, cy2-2.5f, 5, 5);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#B89010");
        cv.FillEllipse(cx2-1, cy2-1, 2, 2);   // centre pin hint

        // "DC" label on body
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#604020");
        cv.FontSize = 5f;
        cv.DrawString("DC", jx, jy+jh-12, jw, 10,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // 3 gold pads on right edge
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
        // The three pads are 13 px apart from jy + 5, on the board side of the jack.
        cv.FillRoundedRectangle(bx+1, jy+5, 7, 5, 1);
        cv.FillRoundedRectangle(bx+1, jy+18, 7, 5, 1);
        cv.FillRoundedRectangle(bx+1, jy+31, 7, 5, 1);
    }

    // --- Voltage regulator LD1117 look ----------------------------------
    private static void DrawVoltageReg(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by)
    {
        // The heat tab starts 7 px above the body. The legs hang below it from ry + h.
        float rx = bx + 7, ry = by + 148;
        float w = 22, h = 30;
        // Metal heat sink tab (top)
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A2A2A");
        cv.FillRoundedRectangle(rx+2, ry-7, w-4, 9, 2);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1C1C1C");
        cv.FillRectangle(rx+6, ry-7, w-12, 3);

        // Black body
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#191919");
        cv.FillRoundedRectangle(rx, ry, w, h, 3);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#242424");
        cv.FillRoundedRectangle(rx+1, ry+1, w-2, 11, 2);

        // 3 gold legs (bottom)
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
        cv.StrokeSize  = 1.8f;
        for (int i = 0; i < 3; i++)
            cv.DrawLine(rx+4+i*7, ry+h, rx+4+i*7, ry+h+11);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#666666");
        cv.FontSize  = 4.5f;
        cv.DrawString("NCP\n1117", rx, ry+10, w, 14,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    // --- Capacitor (cylindrical electrolytic) matching SVG electrolytic0 -
    private static void DrawCapacitor(Microsoft.Maui.Graphics.ICanvas cv,
        float cx, float cy, float r, float h, Microsoft.Maui.Graphics.Color bodyColor)
    {
        // Dark body
        cv.FillColor = bodyColor;
        // cx is the horizontal centre and cy the top of the body, so the body is 2r wide. The
        // first call, with r = 12, gives a 24 px body.
        cv.FillRoundedRectangle(cx-r, cy, r*2, h, 2);

        // Foil stripe (silver vertical stripe on left third)
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#CCCCCC");
        cv.FillRoundedRectangle(cx-r+1, cy, 4, h, 1);

        // Negative top disc
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#484848");
        // The cap disc straddles the body's top edge, 3 px above and 3 px below cy.
        cv.FillEllipse(cx-r+1, cy-3, r*2-2, 6);

        // White polarity marks
        cv.StrokeColor = Microsoft.Maui.Graphics.Colors.White;
        cv.StrokeSize  = 0.9f;
        // The plus mark is centred 5 px in from the right side, at the same height as the cap
        // disc.
        float mx = cx+r-5;
        cv.DrawLine(mx, cy+2, mx, cy-2);
        cv.DrawLine(mx-2, cy, mx+2, cy);

        // Gold legs
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
        cv.StrokeSize  = 1.5f;
        // The legs are 4 px apart around cx and run 10 px below the body.
        cv.DrawLine(cx-2, cy+h, cx-2, cy+h+10);
        cv.DrawLine(cx+2, cy+h, cx+2, cy+h+10);
    }

    // --- Crystal (matching SVG resonator silhouette) --------------------
    private static void DrawCrystal(Microsoft.Maui.Graphics.ICanvas cv, float crx, float cry)
    {
        // Gold body (cylindrical viewed from top)
        float w = 26, h = 13;
        // The 6 px corner radius on a 13-high rectangle rounds the ends into a capsule.
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#A08610");
        cv.FillRoundedRectangle(crx, cry, w, h, 6);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#D0AA22");
        cv.FillRoundedRectangle(crx+1, cry+1, w-2, 5, 5);
        // Bottom shadow
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#706008");
        cv.FillRoundedRectangle(crx+1, cry+h-4, w-2, 3, 3);

        // Gold legs
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
        cv.StrokeSize  = 1.5f;
        // The legs are inset 5 px from each end and run 9 px below the body.
        cv.DrawLine(crx+5,   cry+h, crx+5,   cry+h+9);
        cv.DrawLine(crx+w-5, cry+h, crx+w-5, cry+h+9);

        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A1A1A");
        cv.FontSize  = 4f;
        // Two stacked text lines share the body width: the first 7 px band from cry + 1, the
        // second 5 px band from cry + 7.
        cv.DrawString("16.000", crx, cry+1, w, 7,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#303010");
        cv.FontSize  = 3.5f;
        cv.DrawString("MHz", crx, cry+7, w, 5,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    // --- ICSP 2×3 header -----------------------------------------------
    private static void DrawICSP(Microsoft.Maui.Graphics.ICanvas cv, float icx, float icy)
    {
        // Black backing
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0C0C0C");
        // The backing is 28 wide and 18 tall, the height coming from NanoPinX0. The label goes
        // directly under it, at icy + 18.
        cv.FillRoundedRectangle(icx, icy, 28, NanoPinX0, 2);
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#282828");
        cv.StrokeSize  = 0.7f;
        cv.DrawRoundedRectangle(icx, icy, 28, NanoPinX0, 2);

        // 2×3 header
        for (int row = 0; row < 2; row++)
            for (int col = 0; col < 3; col++) {
                // Pads are 6 px with an 8 px step. Columns start at +3, +11 and +19 (ending at
                // +25), and rows at +3 and +11 (ending at +17), so all six fit inside the backing.
                float px = icx + 3 + col * 8, py = icy + 3 + row * 8;
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
                cv.FillRoundedRectangle(px, py, 6, 6, 1);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#111111");
                cv.FillEllipse(px+1.5f, py+1.5f, 3, 3);
            }
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#4A7ABB");
        cv.FontSize  = 4.5f;
        cv.DrawString("ICSP", icx, icy+NanoPinX0, 28, 9,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    // --- SMD 0805 components (matching SVG resistor0805 / capacitor0805) -
    private static void DrawSMDComponents(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by)
    {
        // Six parts in a 2 by 3 grid: 12 px between columns and 14 px between rows, starting at bx
        // + 252, by + 88.
        float rx = bx + 252, ry = by + 88;
        // C1
        DrawSMD0805(cv, rx, ry);
        // C2
        DrawSMD0805(cv, rx + 12, ry);
        // D13 LED (green top)
        DrawSMD0805(cv, rx, ry + 14);
        // L LED (orange bottom)
        DrawSMD0805(cv, rx + 12, ry + 14);
        // R resistor
        DrawSMD0805(cv, rx, ry + 28);
        // R resistor
        DrawSMD0805(cv, rx + 12, ry + 28);
    }

    /// <summary>
    /// Draws one small two-terminal part whose top-left is x, y. It paints a 10 by 5.5 pad, a 5 px
    /// dark body centred at x + 2, and 2.5 px end caps at x and x + 6.5, in that order.
    /// </summary>
    private static void DrawSMD0805(Microsoft.Maui.Graphics.ICanvas cv, float x, float y)
    {
        // Gold base pad
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
        cv.FillRoundedRectangle(x-0.5f, y-0.5f, 10, 5.5f, 0.5f);
        // Black body (center)
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A1A1A");
        cv.FillRoundedRectangle(x+2, y+0.3f, 5, 3.9f, 0.3f);
        // Silver end terminations
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#B0B0B0");
        cv.FillRoundedRectangle(x, y+0.2f, 2.5f, 4.1f, 0.5f);
        cv.FillRoundedRectangle(x+9-2.5f, y+0.2f, 2.5f, 4.1f, 0.5f);
    }

    // --- ATmega328P chip ------------------------------------------------
    private static void DrawATmega(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by)
    {
        // The chip's left edge is bx + 100, using the 100 held in NanoH, and its top is by + 150.
        // Dividing the 126 px width by 13 spaces 14 legs so the first and last fall exactly on the
        // two side edges.
        float cx2 = bx+NanoH, cy2 = by+150;
        float cw  = 126, ch = 36;
        float legSpacing = cw / 13f; // approximately 10 px spacing for 14 pins

        // Gold legs (top row — 14 pins)
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#B89010");
        cv.StrokeSize  = 2.2f;
        // Legs are drawn before the body. Top legs run from 11 px above the body to 1 px inside
        // it, so the body hides their inner ends.
        for (int i = 0; i < 14; i++)
        {
            float lx = cx2 + i * legSpacing;
            cv.DrawLine(lx, cy2-11, lx, cy2+1);
        }
        // Gold legs (bottom row — 14 pins)
        for (int i = 0; i < 14; i++)
        {
            float lx = cx2 + i * legSpacing;
            cv.DrawLine(lx, cy2+ch-1, lx, cy2+ch+11);
        }

        // Black DIP body
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#060809");
        cv.FillRoundedRectangle(cx2+2, cy2+2, cw, ch, 3);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#111111");
        cv.FillRoundedRectangle(cx2, cy2, cw, ch, 3);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1E1E1E");
        cv.FillRoundedRectangle(cx2+2, cy2+1, cw-4, 11, 2);
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#323232");
        cv.StrokeSize  = 0.8f;
        cv.DrawRoundedRectangle(cx2, cy2, cw, ch, 3);

        // Pin 1 dot
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1268B8");
        // The ring is centred on the chip's left edge at mid-height and drawn after the body, so
        // half of it lies on the board.
        cv.FillEllipse(cx2-4, cy2+ch/2-4, 8, 8);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#111111");
        cv.FillEllipse(cx2-2.5f, cy2+ch/2-2.5f, 5, 5);

        // Inner die visible through window
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A2A2A");
        cv.FillEllipse(cx2+3, cy2+4, 5, 5);

        // Label
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#58A6FF");
        cv.FontSize = 8f;
        // The part name fills the top 54% of the body. The second line is placed at cy2 + 22, in
        // the lower part.
        cv.DrawString("ATmega328P", cx2, cy2+2, cw, ch*0.54f,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#505050");
        cv.FontSize = 5f;
        cv.DrawString("ATMEL  •  2017", cx2, cy2+22, cw, 12,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    // --- Reset tactile button (SVG tactile0) ---------------------------
    private static void DrawResetButton(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by)
    {
        // Metal outer ring (square cap)
        float bx2 = bx+8, bz = by+44;
        // The button sits at bx + 8, by + 44, with a 2 px blue collar drawn around its 20 by 20
        // body.
        float bw = 20, bh = 20;
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0E4E96");
        cv.FillRoundedRectangle(bx2-2, bz-2, bw+4, bh+4, 3);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A1A1A");
        cv.FillRoundedRectangle(bx2, bz, bw, bh, 2);
        // Red circular button
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#BB2200");
        // The red cap is inset 3 px on every side. The small highlight oval is offset toward its
        // top-left.
        cv.FillEllipse(bx2+3, bz+3, bw-6, bh-6);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#EE4422");
        cv.FillEllipse(bx2+5, bz+4, 6, 5);   // highlight

        // 4 gold corner pads
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
        // The four pads are 3 by 4 and straddle the left and right edges, 2 px from the top and 6
        // px from the bottom.
        cv.FillRectangle(bx2-1, bz+2, 3, 4);
        cv.FillRectangle(bx2+bw-2, bz+2, 3, 4);
        cv.FillRectangle(bx2-1, bz+bh-6, 3, 4);
        cv.FillRectangle(bx2+bw-2, bz+bh-6, 3, 4);

        // Label
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#BB4422");
        cv.FontSize  = 4.5f;
        cv.DrawString("RESET", bx2-2, bz+bh+2, bw+4, 8,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    // --- LEDs matching SVG pwrled0805 and led0805 ---------------------
    private void DrawLEDs(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by)
    {
        // L is lit only when PinStates has a D13 entry equal to High. A missing entry or any other
        // state draws it dark.
        bool l13On = Model.PinStates.TryGetValue("D13", out var ps13) && ps13 == Models.PinState.High;
        // Orange "L" LED (pin 13 indicator) — lit when D13 is high (bright)
        DrawSingleLed(cv, bx+250, by+22, 5.5f,
            Microsoft.Maui.Graphics.Color.FromArgb("#FFAA00"),
            Microsoft.Maui.Graphics.Color.FromArgb("#553300"),
            l13On, "L", true);
        // TX and RX are always passed lit = false here, so they are drawn in their off colours.
        DrawSingleLed(cv, bx+250, by+38, 4.5f,
            Microsoft.Maui.Graphics.Color.FromArgb("#22CC00"),
            Microsoft.Maui.Graphics.Color.FromArgb("#003300"), false, "TX", true);  // TX — off
        DrawSingleLed(cv, bx+250, by+54, 4.5f,
            Microsoft.Maui.Graphics.Color.FromArgb("#DDAA00"),
            Microsoft.Maui.Graphics.Color.FromArgb("#333000"), false, "RX", true);  // RX — off
        // Four LEDs are spaced 16 px apart down the x = bx + 250 line. The line drawn at the end
        // runs through all of them.
        DrawSingleLed(cv, bx+250, by+70, 5.5f,
            Microsoft.Maui.Graphics.Color.FromArgb("#22DD22"),
            Microsoft.Maui.Graphics.Color.FromArgb("#003800"),
            PowerLedOn, "ON", true);                         // power LED

        // Metal chassis over LEDs (decorative)
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A70C0").WithAlpha(0.55f);
        cv.StrokeSize  = 0.6f;
        cv.DrawLine(bx+250, by+14, bx+250, by+82);
    }

    /// <summary>
    /// Draws one round LED centred at lx, ly with radius r. A frame one pixel larger is always
    /// painted in offColor. When lit, the LED gets a 25% alpha glow of radius 2.2r (24.2 px wide at
    /// r = 5.5), a solid core and a white highlight. When unlit, it gets only a dimmed core.
    /// </summary>
    private static void DrawSingleLed(Microsoft.Maui.Graphics.ICanvas cv,
        float lx, float ly, float r,
        Microsoft.Maui.Graphics.Color onColor, Microsoft.Maui.Graphics.Color offColor, bool lit,
        string label, bool labelLeft = false)
    {
        // Frame
        cv.FillColor = offColor;
        cv.FillEllipse(lx-r-1, ly-r-1, (r+1)*2, (r+1)*2);
        if (lit) {
            // Glow
            cv.FillColor = onColor.WithAlpha(0.25f);
            cv.FillEllipse(lx-r*2.2f, ly-r*2.2f, r*4.4f, r*4.4f);
            cv.FillColor = onColor;
            cv.FillEllipse(lx-r, ly-r, r*2, r*2);
            cv.FillColor = Microsoft.Maui.Graphics.Colors.White.WithAlpha(0.5f);
            cv.FillEllipse(lx-r*0.55f, ly-r*0.75f, r*0.65f, r*0.65f);
        } else {
            cv.FillColor = offColor.WithAlpha(0.8f);
            cv.FillEllipse(lx-r, ly-r, r*2, r*2);
        }
        // The label takes the LED colour when lit and neutral grey otherwise.
        cv.FontColor = lit ? onColor : Microsoft.Maui.Graphics.Color.FromArgb("#4A4A4A");
        cv.FontSize  = 4.5f;
        if (labelLeft) {
            // Left labels go in a 20 px box that ends 2 px left of the LED's edge, right-aligned
            // so the text sits against the LED. Every call in this class passes true.
            cv.DrawString(label, lx - r - 22, ly-5, 20, 10,
                Microsoft.Maui.Graphics.HorizontalAlignment.Right,
                Microsoft.Maui.Graphics.VerticalAlignment.Center);
        } else {
            cv.DrawString(label, lx - 9, ly+r+2, 18, 8,
                Microsoft.Maui.Graphics.HorizontalAlignment.Center,
                Microsoft.Maui.Graphics.VerticalAlignment.Center);
        }
    }

    // --- Logo silkscreen (matching SVG logo0) -------------------------
    private static void DrawLogo(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by)
    {
        // Centring across UnoW puts the label on the board's middle axis.
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#DDEEFF");
        cv.FontSize  = 12f;
        cv.DrawString("UNO", bx, by+44, UnoW, 18,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#88AEDD");
        cv.FontSize  = 4.5f;
        cv.DrawString("Rev3", bx+18, by+75, 55, 8,
            Microsoft.Maui.Graphics.HorizontalAlignment.Left,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    // --- Mounting holes ------------------------------------------------
    private static void DrawMountingHoles(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by)
    {
        // The four holes are 8 px in from the left and top and bottom, and 18 px in from the
        // right, at x offset 262.
        var positions = new[] {
            (bx+8f,   by+8f  ), (bx+UnoW-18, by+8f  ),
            (bx+8f,   by+UnoH-8), (bx+UnoW-18, by+UnoH-8)
        };
        // Each hole is stacked as a gold ring, a dark bore and a slightly lighter centre, and then
        // outlined.
        foreach (var (hx, hy) in positions) {
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
            cv.FillEllipse(hx-7, hy-7, 14, 14);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#060A10");
            cv.FillEllipse(hx-4, hy-4, 8, 8);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0A1117");
            cv.FillEllipse(hx-2.5f, hy-2.5f, 5, 5);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A72C8");
            cv.StrokeSize  = 0.8f;
            cv.DrawEllipse(hx-7, hy-7, 14, 14);
        }
    }

    // --- Pin-numbers row (helps students with 3-months UNO knowledge) -----
    // Used by Draw and DrawNano to draw the pin stub marks
    private void DrawPinRow(Microsoft.Maui.Graphics.ICanvas cv)
    {
        // Pins are split by the board's horizontal midline: those at or above it get upward stubs
        // and those below it get downward stubs. Both layouts put pins exactly on Y or Y + H in
        // board mode.
        var top    = Pins.Where(p => p.CanvasY <= Y + H / 2).ToList();
        var bottom = Pins.Where(p => p.CanvasY > Y + H / 2).ToList();
        foreach (var pin in top)    DrawPinStub(cv, pin, true);
        foreach (var pin in bottom) DrawPinStub(cv, pin, false);
    }

    /// <summary>
    /// Draws one pin's stub, its optional coloured outline, its name, a green dot if connected, and
    /// a white ring if hovered. Fill and text colours follow role and name, with Analog and Ground
    /// roles and the names D13, D2 and RST taking precedence in the orders shown.
    /// </summary>
    private static void DrawPinStub(Microsoft.Maui.Graphics.ICanvas cv, PinPoint pin, bool top)
    {
        bool analog    = pin.Role == PinRole.Analog;
        bool ground    = pin.Role == PinRole.Ground;
        bool rst       = pin.PinName == "RST";

        // Gold pin stubs (thick gold rounded top)
        cv.FillColor = ground ? Microsoft.Maui.Graphics.Color.FromArgb("#333333") :
                        rst    ? Microsoft.Maui.Graphics.Color.FromArgb("#550000") :
                        Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
        // Top stubs occupy the 14 px above the pin point, and bottom stubs the 14 px below it, so
        // each stub touches the board edge at the pin.
        float stubY = top ? pin.CanvasY - 14 : pin.CanvasY;
        cv.FillRoundedRectangle(pin.CanvasX - 3.5f, stubY, 7, 14, 1f);
        // Highlight outline on special pins only
        bool special = analog || pin.PinName == "D13" || pin.PinName == "D2" ||
            pin.PinName == "3.3V" || pin.PinName == "VIN" || pin.PinName == "IOREF" ||
            pin.PinName == "5V";
        if (special || ground || rst) {
            // Outline colour is picked in order: analog, D13, D2, RST, ground, and otherwise
            // orange. The otherwise case covers only the power names listed as special above.
            cv.StrokeColor = analog               ? Microsoft.Maui.Graphics.Color.FromArgb("#79C0FF")
                           : pin.PinName == "D13" ? Microsoft.Maui.Graphics.Color.FromArgb("#FF4444")
                           : pin.PinName == "D2"  ? Microsoft.Maui.Graphics.Color.FromArgb("#4488FF")
                           : rst                  ? Microsoft.Maui.Graphics.Color.FromArgb("#FF4422")
                           : ground               ? Microsoft.Maui.Graphics.Color.FromArgb("#FF6B6B")
                                                  : Microsoft.Maui.Graphics.Color.FromArgb("#F0883E");
            cv.StrokeSize = 1.5f;
            cv.DrawRoundedRectangle(pin.CanvasX - 3.5f, stubY, 7, 14, 1f);
        }

        // Pin name label
        float labelY = top ? pin.CanvasY - 26 : pin.CanvasY + 14;
        cv.FontSize  = 5.5f;
        cv.FontColor = analog ? Microsoft.Maui.Graphics.Color.FromArgb("#79C0FF")
                     : ground ? Microsoft.Maui.Graphics.Color.FromArgb("#FF6B6B")
                     : pin.PinName=="D13" ? Microsoft.Maui.Graphics.Color.FromArgb("#FF6666")
                     : pin.PinName=="D2"  ? Microsoft.Maui.Graphics.Color.FromArgb("#6699FF")
                     : rst                ? Microsoft.Maui.Graphics.Color.FromArgb("#FF6655")
                     : pin.PinName=="3.3V"||pin.PinName=="VIN"||pin.PinName=="IOREF"||pin.PinName=="5V"
                                          ? Microsoft.Maui.Graphics.Color.FromArgb("#F0883E")
                                          : Microsoft.Maui.Graphics.Color.FromArgb("#8B949E");
        cv.DrawString(pin.PinName, pin.CanvasX-14, labelY, 28, 10,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // The dot and ring are centred on the pin point itself, the point where wires attach.
        if (pin.IsConnected) {
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#3FB950");
            cv.FillEllipse(pin.CanvasX-4, pin.CanvasY-4, 8, 8);
        }
        if (pin.IsHovered) {
            cv.StrokeColor = Microsoft.Maui.Graphics.Colors.White;
            cv.StrokeSize  = 2f;
            cv.DrawEllipse(pin.CanvasX-11, pin.CanvasY-11, 22, 22);
        }
    }

    // ----------------------------------------------------------------------
    // ARDUINO NANO
    // ----------------------------------------------------------------------
    private void BuildNanoPins()
    {
        // Adds exactly 30 PinPoints, 15 for the top row and then 15 for the bottom. P uses First,
        // so the build throws if the model lacks any of the named pins.
        Pins.Clear();
        // Two 15-pin rows at 16 px pitch on the real Nano footprint.
        CylaRex.Models.Pin P(string name) => Model.Pins.First(p => p.Name == name);
        // AREF always gets a new Pin that is not in Model.Pins. Both RST entries link to the same
        // Model.RST, while the two GND entries link to GND and GND2.
        var top = new (string name, PinRole role, CylaRex.Models.Pin mp)[] {
            ("D13",  PinRole.Digital, P("D13")),   ("3.3V", PinRole.Power,   Model.VCC33),
            ("AREF", PinRole.Digital, new CylaRex.Models.Pin("AREF", CylaRex.Models.PinType.Digital)),
            ("A0",   PinRole.Analog,  P("A0")),    ("A1",   PinRole.Analog,  P("A1")),
            ("A2",   PinRole.Analog,  P("A2")),    ("A3",   PinRole.Analog,  P("A3")),
            ("A4",   PinRole.Analog,  P("A4")),    ("A5",   PinRole.Analog,  P("A5")),
            ("A6",   PinRole.Analog,  P("A6")),    ("A7",   PinRole.Analog,  P("A7")),
            ("5V",   PinRole.Power,   Model.VCC5V),("RST",  PinRole.Digital, Model.RST),
            ("GND",  PinRole.Ground,  Model.GND),  ("VIN",  PinRole.Power,   Model.VIN)
        };
        var bot = new (string name, PinRole role, CylaRex.Models.Pin mp)[] {
            ("D12",  PinRole.Digital, P("D12")),  ("D11",  PinRole.Digital, P("D11")),
            ("D10",  PinRole.Digital, P("D10")),  ("D9",   PinRole.Digital, P("D9")),
            ("D8",   PinRole.Digital, P("D8")),   ("D7",   PinRole.Digital, P("D7")),
            ("D6",   PinRole.Digital, P("D6")),   ("D5",   PinRole.Digital, P("D5")),
            ("D4",   PinRole.Digital, P("D4")),   ("D3",   PinRole.Digital, P("D3")),
            ("D2",   PinRole.Digital, P("D2")),   ("GND",  PinRole.Ground,  Model.GND2),
            ("RST",  PinRole.Digital, Model.RST), ("D0",   PinRole.Digital, P("D0")),
            ("D1",   PinRole.Digital, P("D1"))
        };
        foreach (var p in top)    Pins.Add(new PinPoint { PinName = p.name, Role = p.role, ModelPin = p.mp });
        foreach (var p in bot)    Pins.Add(new PinPoint { PinName = p.name, Role = p.role, ModelPin = p.mp });
        // The PinPoints are created without coordinates, so they are placed here before the
        // constructor returns.
        UpdateNanoPinPositions();
    }

    /// <summary>
    /// Places the compact layout's pins on the board edges by index. For example, i = 17 is the
    /// bottom row's column 2, at X + 18 + 32 = X + 50 and Y + H, with wires leaving downward.
    /// </summary>
    private void UpdateNanoPinPositions()
    {
        for (int i = 0; i < Pins.Count; i++) {
            bool top = i < NanoRowPins;
            int col = top ? i : i - NanoRowPins;
            Pins[i].CanvasX = X + NanoPinX0 + col * NanoPinGap;
            Pins[i].CanvasY = top ? Y : Y + H;
            Pins[i].WireExitDY = top ? -28f : 28f;
        }
    }

    /// <summary>
    /// Uses the same x positions as board mode but pulls the rows in to 15% and 85% of H. With H =
    /// 100, that is Y + 15 and Y + 85, exactly the top and bottom edges of the box
    /// DrawNanoSchematic paints.
    /// </summary>
    private void ApplyNanoSchematicPinPositions()
    {
        for (int i = 0; i < Pins.Count; i++) {
            bool top = i < NanoRowPins;
            int col = top ? i : i - NanoRowPins;
            Pins[i].CanvasX = X + NanoPinX0 + col * NanoPinGap;
            Pins[i].CanvasY = top ? Y + H * 0.15f : Y + H * 0.85f;
            Pins[i].WireExitDY = top ? -30f : 30f;
        }
    }

    /// <summary>
    /// Draws a white box from 15% to 85% of the height, 8 px in from each side, so all pin dots
    /// from X + 18 to X + 242 fall on its edges.
    /// </summary>
    private void DrawNanoSchematic(Microsoft.Maui.Graphics.ICanvas cv)
    {
        float bx = X + 8, by = Y + H * 0.15f;
        float w = W - 16, h = H * 0.7f;
        cv.FillColor = Microsoft.Maui.Graphics.Colors.White;
        cv.StrokeColor = Microsoft.Maui.Graphics.Colors.Black;
        cv.StrokeSize = 1.5f;
        cv.FillRectangle(bx, by, w, h);
        cv.DrawRectangle(bx, by, w, h);
        cv.FontColor = Microsoft.Maui.Graphics.Colors.Black;
        cv.FontSize = 9f;
        cv.DrawString("NANO", bx, by, w, h,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.StrokeSize = 1f;
        foreach (var pin in Pins) {
            // Whether a pin counts as top or bottom is decided from its current CanvasY, so labels
            // follow wherever the positioning step put the pin.
            bool top = pin.CanvasY < Y + H / 2;
            cv.FillColor = CanvasComponent.SchematicPinColor(pin.Role);
            cv.FillEllipse(pin.CanvasX - 3.5f, pin.CanvasY - 3.5f, 7, 7);
            if (pin.IsHovered) {
                cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#0066CC");
                // The stroke width is set back to 1 after the hover ring, so later pins in the
                // loop are not drawn with the thicker stroke.
                cv.StrokeSize = 2f;
                cv.DrawEllipse(pin.CanvasX - 10, pin.CanvasY - 10, 20, 20);
                cv.StrokeSize = 1f;
            }
            cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#222222");
            cv.FontSize = 5.5f;
            // Names are drawn inside the box: 4 px below its top for top pins, and 12 px above its
            // bottom for bottom pins.
            cv.DrawString(pin.PinName, pin.CanvasX - 8, top ? by + 4 : by + h - 12, 16, 8,
                Microsoft.Maui.Graphics.HorizontalAlignment.Center,
                Microsoft.Maui.Graphics.VerticalAlignment.Center);
        }
    }

    /// <summary>
    /// Paints the compact board in layers: body, pads, connector, LEDs, text, button, crystal,
    /// chip, ICSP header, sockets, the A6/A7 mark, and finally the pin stubs through DrawPinRow.
    /// </summary>
    private void DrawNano(Microsoft.Maui.Graphics.ICanvas cv)
    {
        float bx = X, by = Y;
        // Shadow and board. Compact blue PCB with module-like socket rows.
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#030608");
        cv.FillRoundedRectangle(bx+5, by+5, W, H, 6f);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0D5FAF");
        cv.FillRoundedRectangle(bx, by, W, H, 6f);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1268B8");
        cv.FillRoundedRectangle(bx, by, W, H*0.42f, 6f);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0A52A0");
        // The inner panel is inset 30 px on the left and 14 px on the right, and 24 px top and
        // bottom.
        cv.FillRoundedRectangle(bx+30, by+24, W-44, H-48, 3f);
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A72C8");
        cv.StrokeSize = 0.8f;
        cv.StrokeDashPattern = new float[]{4,8};
        cv.DrawRoundedRectangle(bx+3, by+3, W-6, H-6, 5f);
        cv.StrokeDashPattern = null;

        // Through-hole pads are drawn 9 px inside each edge, at the same x as each row's pins.
        for (int i = 0; i < NanoRowPins; i++) {
            float px = bx + NanoPinX0 + i * NanoPinGap;
            DrawNanoPad(cv, px, by + 9);
            DrawNanoPad(cv, px, by + H - 9);
        }

        DrawNanoMiniUsb(cv, bx, by);
        bool l13On = Model.PinStates.TryGetValue("D13", out var ps13) && ps13 == Models.PinState.High;
        DrawSingleLed(cv, bx+44, by+34, 3.5f,
            Microsoft.Maui.Graphics.Color.FromArgb("#FFAA00"), Microsoft.Maui.Graphics.Color.FromArgb("#553300"), l13On, "L", true);
        DrawSingleLed(cv, bx+44, by+46, 3.5f,
            Microsoft.Maui.Graphics.Color.FromArgb("#22DD22"), Microsoft.Maui.Graphics.Color.FromArgb("#003800"), PowerLedOn, "PWR", true);
        DrawSingleLed(cv, bx+44, by+58, 3.0f,
            Microsoft.Maui.Graphics.Color.FromArgb("#22CC00"), Microsoft.Maui.Graphics.Color.FromArgb("#003300"), false, "TX", true);
        DrawSingleLed(cv, bx+44, by+70, 3.0f,
            Microsoft.Maui.Graphics.Color.FromArgb("#DDAA00"), Microsoft.Maui.Graphics.Color.FromArgb("#333000"), false, "RX", true);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#DDEEFF");
        cv.FontSize = 11f;
        cv.DrawString("NANO", bx+56, by+34, 60, 16,
            Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#88AEDD");
        cv.FontSize = 4.5f;
        cv.DrawString("V3.0", bx+56, by+50, 40, 8,
            Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Center);

        DrawNanoResetButton(cv, bx+118, by+38);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#A08610");
        // A small gold capsule at bx + 116, by + 64, with a lighter band along its top.
        cv.FillRoundedRectangle(bx+116, by+64, 22, 8, 4f);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#D0AA22");
        cv.FillRoundedRectangle(bx+117, by+65, 20, 3, 2);

        // ATmega328P in TQFP package
        DrawNanoTqfp(cv, bx+164, by+33, 34);
        // With W = 260, the ICSP block starts at bx + 226 and is 18 wide, which leaves 16 px to
        // the right edge.
        DrawNanoIcsp(cv, bx + W - 34, by + 36);

        // Header sockets & soldered pins (black socket with gold pins going down)
        float socketW = 15f * NanoPinGap - 6f;
        float socketX = bx + NanoPinX0 - 5f;
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0C0C0C");
        cv.FillRoundedRectangle(socketX, by-10, socketW, 12, 2);
        cv.FillRoundedRectangle(socketX, by+H-2, socketW, 12, 2);
        for (int i = 0; i < NanoRowPins; i++) {
            // Uses the same x formula as UpdateNanoPinPositions, so each hole and gold stub sits
            // under its pin in both rows.
            float px = bx + NanoPinX0 + i*NanoPinGap;
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#181818");
            cv.FillRoundedRectangle(px-3.5f, by-9, 7, 10, 1);
            cv.FillRoundedRectangle(px-3.5f, by+H-1, 7, 10, 1);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#B89010");
            cv.FillRoundedRectangle(px-1.5f, by-9, 3, 8, 0);
            cv.FillRoundedRectangle(px-1.5f, by+H, 3, 8, 0);
        }

        DrawNanoAnalogOnlyMark(cv);
        DrawPinRow(cv);
    }

    /// <summary>
    /// Draws a 7 px gold ring with a 3 px dark centre at cx, cy.
    /// </summary>
    private static void DrawNanoPad(Microsoft.Maui.Graphics.ICanvas cv, float cx, float cy)
    {
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
        cv.FillEllipse(cx-3.5f, cy-3.5f, 7, 7);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0A1117");
        cv.FillEllipse(cx-1.5f, cy-1.5f, 3, 3);
    }

    private static void DrawNanoMiniUsb(Microsoft.Maui.Graphics.ICanvas cv, float bx, float by)
    {
        // The shell spans bx - 16 to bx + 8 and by + 35 to by + 65, so it overlaps the board by 8
        // px. Its two gold pads sit on the board at bx + 2.
        float x = bx - 16, y = by + 50 - PowerGap, w = 24, h = 30;
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#9C9C9C");
        cv.FillRoundedRectangle(x, y, w, h, 3);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C4C4C4");
        cv.FillRoundedRectangle(x+1, y+1, w-2, 8, 2);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#080808");
        cv.FillRoundedRectangle(x+2, y+7, 9, 16, 2);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1F1F1F");
        cv.FillRoundedRectangle(x+4, y+10, 5, 10, 1);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
        cv.FillRoundedRectangle(bx+2, y+3, 6, 5, 1);
        cv.FillRoundedRectangle(bx+2, y+h-8, 6, 5, 1);
    }

    /// <summary>
    /// Draws a 22 px blue collar around an 18 px light cap, whose size comes from NanoPinX0. The 10
    /// px circle at +4 is centred in the cap. The label goes just below.
    /// </summary>
    private static void DrawNanoResetButton(Microsoft.Maui.Graphics.ICanvas cv, float x, float y)
    {
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0E4E96");
        cv.FillRoundedRectangle(x-2, y-2, 22, 22, 3);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#D8D8D8");
        cv.FillRoundedRectangle(x, y, NanoPinX0, NanoPinX0, 2);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#F2F2F2");
        cv.FillEllipse(x+4, y+4, 10, 10);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#BB4422");
        cv.FontSize = 4.5f;
        cv.DrawString("RESET", x-4, y+19, 26, 7,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    /// <summary>
    /// Draws a square package of side s at x, y, with 8 leads on each side. With s = 34, the pitch
    /// is 26 / 7, about 3.71 px, so the leads run from 4 to 30 and are centred on each side. Leads
    /// are drawn before the body and reach 4 px outside it.
    /// </summary>
    private static void DrawNanoTqfp(Microsoft.Maui.Graphics.ICanvas cv, float x, float y, float s)
    {
        // Gold J-leads around the 7mm TQFP package
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#B89010");
        cv.StrokeSize = 1.2f;
        float pitch = (s - 8) / 7;   // 8 pins per side
        for (int i = 0; i < 8; i++) {
            float p = 4 + i * pitch;
            cv.DrawLine(x + p, y - 4, x + p, y);
            cv.DrawLine(x + p, y + s, x + p, y + s + 4);
            cv.DrawLine(x - 4, y + p, x, y + p);
            cv.DrawLine(x + s, y + p, x + s + 4, y + p);
        }
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#111111");
        cv.FillRoundedRectangle(x, y, s, s, 2);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1E1E1E");
        // A slightly lighter band across the top, and a small dot near the bottom-left corner of
        // the body.
        cv.FillRoundedRectangle(x+2, y+2, s-4, 9, 1);
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A2A2A");
        cv.FillEllipse(x+3, y+s-8, 4, 4);
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#58A6FF");
        cv.FontSize = 5f;
        cv.DrawString("ATMEGA", x, y+9, s, 8,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
        cv.DrawString("328P", x, y+17, s, 8,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    private static void DrawNanoIcsp(Microsoft.Maui.Graphics.ICanvas cv, float x, float y)
    {
        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0C0C0C");
        // An 18 by 26 backing holds 3 rows of 2 pads at an 8 px step. Columns end at +16 and rows
        // at +24, so all pads fit inside. The label goes 27 px down, under the backing.
        cv.FillRoundedRectangle(x, y, NanoPinX0, 26, 2);
        for (int r = 0; r < 3; r++) {
            for (int c = 0; c < 2; c++) {
                float px = x + 2 + c * 8, py = y + 2 + r * 8;
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C8A000");
                cv.FillRoundedRectangle(px, py, 6, 6, 1);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#111111");
                cv.FillEllipse(px+1.5f, py+1.5f, 3, 3);
            }
        }
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#4A7ABB");
        cv.FontSize = 4.5f;
        cv.DrawString("ICSP", x-4, y+27, 26, 8,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }

    /// <summary>
    /// Draws a dashed box and label over the A6 and A7 top pins. It returns without drawing if
    /// either name is missing, which is always the case for the large layout. In the compact
    /// layout, A6 (index 9) is at X + 162 and A7 (index 10) is at X + 178. That gives rx = X + 155
    /// and rw = 30, with the 15 px tall box starting at Y + 2 and the label directly below it.
    /// </summary>
    private void DrawNanoAnalogOnlyMark(Microsoft.Maui.Graphics.ICanvas cv)
    {
        // A6/A7 are highlighted with a dashed box.
        var a6 = Pins.FirstOrDefault(p => p.PinName == "A6");
        var a7 = Pins.FirstOrDefault(p => p.PinName == "A7");
        if (a6 == null || a7 == null) return;
        float rx = a6.CanvasX - 7, ry = Y + 2;
        float rw = a7.CanvasX + 7 - rx;
        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#79C0FF");
        cv.StrokeSize = 1f;
        cv.StrokeDashPattern = new[] { 2f, 2f };
        cv.DrawRoundedRectangle(rx, ry, rw, PowerGap, 2f);
        cv.StrokeDashPattern = null;
        cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#79C0FF");
        cv.FontSize = 4.5f;
        cv.DrawString("IN ONLY", rx-4, ry+PowerGap, rw+8, 7,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }
}
