/*
 * Turns an ArduinoUno model into a drawable board with attachable pins in one of four layouts,
 * picked from the model's IsNano, IsEsp32 and IsMega flags, with the UNO layout as the fallback.
 * The constructor sets Label, W and H, then a Build*Pins method fills Pins from the model's pins
 * in a fixed index order. Every later positioning and drawing method relies on that order to tell
 * header rows apart by index. UpdatePinPositions and ApplySchematicPinPositions rewrite each
 * PinPoint's CanvasX, CanvasY and wire exit offsets for the realistic and schematic looks, and
 * Draw or DrawSchematic paint the matching picture. Live state comes only from Model.PinStates,
 * PowerLedOn, and each PinPoint's IsConnected and IsHovered flags.
 */
using Microsoft.Maui.Graphics;
using CylaRex.Models;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

/// <summary>
/// Keeps no drawing state besides Model and PowerLedOn; all pin geometry lives in the Pins list,
/// which the constructor fills once through the chosen Build*Pins call before any update or draw
/// method reads it by index.
/// </summary>
public class ArduinoComponent : CanvasComponent
{
    /// <summary>
    /// The board model that supplies every pin object (VIN, GND, GND2, RST, VCC33, VCC5V, IOREF and
    /// the named entries of Pins) and the PinStates read for the LEDs; the reference cannot be
    /// reassigned after construction.
    /// </summary>
    public readonly ArduinoUno Model;
    /// <summary>
    /// Drives the ON or PWR LED in every realistic layout; it starts lit and nothing in this class
    /// turns it off.
    /// </summary>
    public bool PowerLedOn { get; set; } = true;
    /// <summary>
    /// Pitch of the UNO top header and analog group and of the Mega top and analog rows: 16 units
    /// between neighbouring pin centres.
    /// </summary>
    private const float PinGap    = 16f;
    /// <summary>
    /// Pitch of the 7-pin power group on the UNO and Mega bottom rows; its value 15 is also reused
    /// as a plain height or y offset in several drawing helpers, so changing it moves those shapes
    /// too.
    /// </summary>
    private const float PowerGap  = 15f;
    private const float AnalogGap = 16f;

    // ESP32 DevKit: two header rows of 15 pins, first pin at x0=24.
    private const float EspW      = 300f;
    /// <summary>
    /// With EspH at 120, the bottom header sits at Y + 120, and the schematic rows at 15% and 85%
    /// of it fall at Y + 18 and Y + 102.
    /// </summary>
    private const float EspH      = 120f;
    /// <summary>
    /// Column step shared by both ESP32 rows: column 14 lands at 24 + 14 × 18 = 276, inside the
    /// 300-wide board.
    /// </summary>
    private const float EspPinGap = 18f;
    /// <summary>
    /// Its value 24 is also reused as the right edge-tab height in DrawBoardEdgeTabs and as the EN
    /// button's y offset in DrawEsp32.
    /// </summary>
    private const float EspPinX0  = 24f;
    /// <summary>Pins per header row (row 0 on top, row 1 on the bottom).</summary>
    private const int EspRowPins = 15;

    // Arduino MEGA: 24 top pins (GND, AREF, D13..D0, D14..D21), 7 power +
    // 16 analog bottom pins, and a 2-column header on the right (D22..D53).
    private const float MegaW = 460f;
    /// <summary>
    /// The 290 height leaves room for the right header, whose last pin D53 sits at y 278.
    /// </summary>
    private const float MegaH = 290f;
    /// <summary>
    /// Index boundary: Pins[0..23] form the top row, so MegaTopX and the draw and label loops
    /// branch on i &lt; 24.
    /// </summary>
    private const int   MegaTopPins    = 24;
    /// <summary>
    /// Pins[24..46] form the bottom row; any index from 47 on belongs to the right header and is
    /// counted from k = 0 for D22.
    /// </summary>
    private const int   MegaBottomPins = 23;
    /// <summary>
    /// D14 at top index 16 starts here, 24 past D0 at 250, which leaves a visible break between the
    /// two top groups.
    /// </summary>
    private const float MegaCommX0     = 274f;   // top x of the 8-pin comm group
    private const float MegaHdrInnerX  = 428f;   // inner column of the right header
    private const float MegaHdrOuterX  = 446f;   // outer column
    /// <summary>
    /// y of D22, the first inner pin; its value 30 is also reused as a plain size or exit offset
    /// (USB shell width, regulator height, ESP32 and Nano bottom wire exits, ESP32 antenna width).
    /// </summary>
    private const float MegaHdrY0      = 30f;
    /// <summary>
    /// Vertical step between header rows; each outer pin sits a further 8 below its inner partner,
    /// which staggers the two columns.
    /// </summary>
    private const float MegaHdrRow     = 16f;

    // Arduino NANO: 30-pin layout (15 + 15) on a 260×100 board.
    private const float NanoW      = 260f;
    /// <summary>
    /// NanoH 100 puts the bottom pins at Y + 100 and the schematic rows at Y + 15 and Y + 85.
    /// </summary>
    private const float NanoH      = 100f;
    /// <summary>
    /// Column 14 of either Nano row lands at 18 + 14 × 16 = 242 of the 260 width.
    /// </summary>
    private const float NanoPinGap = 16f;
    private const float NanoPinX0  = 18f;
    /// <summary>
    /// Pins[0..14] form the top row and Pins[15..29] the bottom; the two arrays in BuildNanoPins
    /// must keep 15 entries each for this split to hold.
    /// </summary>
    private const int   NanoRowPins = 15;

    /// <summary>
    /// Builds the 13 bottom-row x-offsets used both for drawing the
    /// header and for placing the pins.
    /// </summary>
    private static float[] BuildBotOffsets()
    {
        // The index order must match the bottom entries in BuildPins and the 7-then-6 split in
        // Draw: o[0..6] are the power pads and o[7..12] the analog pads.
        var o = new float[13];
        // Power pads step by PowerGap: 55, 70, …, 145 at i = 6.
        for (int i = 0;  i <  7; i++) o[i] = 55f + i * PowerGap;       // POWER header
        // Analog pads restart at 170 and step by PinGap: 170, 186, …, 250 at i = 12, which leaves
        // a 25-unit gap after 145 for the group separator.
        for (int i = 7;  i < 13; i++) o[i] = 170f + (i - 7) * PinGap;  // ANALOG header
        return o;
    }

    /// <summary>
    /// Built once from constants only. BuildPins, UpdatePinPositions and Draw all read it, so the
    /// stub positions and the drawn header cells stay aligned.
    /// </summary>
    private static readonly float[] BotXOffsets = BuildBotOffsets();

    // ESP32 header rows: (model pin name, DevKit V1 silkscreen label).
    private static readonly (string pin, string silk)[] EspTop = {
        ("VIN", "VIN"), ("GND", "GND"),
        ("D13", "D13"), ("D12", "D12"), ("D14", "D14"), ("D27", "D27"),
        ("D26", "D26"), ("D25", "D25"), ("A5", "D33"),  ("A4", "D32"),
        ("A7", "D35"),  ("A6", "D34"),  ("A3", "VN"),   ("A0", "VP"),
        ("EN", "EN"),
    };
    /// <summary>
    /// Bottom row, left to right. Both arrays need exactly EspRowPins entries, because index i &lt;
    /// 15 is read as the top row everywhere and EspSilk indexes back into these arrays by that
    /// split. Pin names other than VIN, 3.3V, GND and EN must exist in Model.Pins, since
    /// BuildEsp32Row looks them up with First.
    /// </summary>
    private static readonly (string pin, string silk)[] EspBottom = {
        ("3.3V", "3V3"), ("GND", "GND"),
        ("D15", "D15"), ("D2", "D2"), ("D4", "D4"), ("D16", "RX2"),
        ("D17", "TX2"), ("D5", "D5"), ("D18", "D18"), ("D19", "D19"),
        ("D21", "D21"), ("D3", "RX0"), ("D1", "TX0"), ("D22", "D22"),
        ("D23", "D23"),
    };

    /// <summary>
    /// The defaults put the board at (40, 60). Each branch assigns Label, W, H, X and Y before
    /// building, because the build and position methods compute CanvasX from X and CanvasY as Y +
    /// H; building first would place pins against stale values.
    /// </summary>
    public ArduinoComponent(ArduinoUno model, float x = 40, float y = 60)
    {
        Model = model;
        // Flags are tested Nano, ESP32, Mega in that order and the first true one wins; with none
        // set, the UNO layout below is used.
        if (model.IsNano)
        {
            Label = "NANO"; W = NanoW; H = NanoH;
            X = x; Y = y;
            BuildNanoPins();
            return;
        }
        if (model.IsEsp32)
        {
            Label = "ESP32"; W = EspW; H = EspH;
            X = x; Y = y;
            BuildEsp32Pins();
            return;
        }
        if (model.IsMega)
        {
            Label = "MEGA"; W = MegaW; H = MegaH;
            X = x; Y = y;
            BuildMegaPins();
            return;
        }
        // The UNO size 280 × 230 is also written as literals in DrawBoardEdgeTabs, DrawLogo and
        // DrawMountingHoles, so those follow this size rather than W and H.
        Label = "UNO"; W = 280; H = 230;
        X = x; Y = y;
        BuildPins();
    }

    /// <summary>
    /// Fills the UNO's 29 pins: indices 0–15 on the top edge at Y and 16–28 on the bottom edge at Y
    /// + H. UpdatePinPositions and ApplySchematicPinPositions assume this split.
    /// </summary>
    private void BuildPins()
    {
        // Clearing first keeps a rebuild from appending a second set of pins.
        Pins.Clear();

        // --- Top header: 16 pins (GND, AREF, D13..D0) ---
        var topNames = new[]
        {
            ("GND",  PinRole.Ground), ("AREF", PinRole.Digital),
            ("D13", PinRole.Digital), ("D12", PinRole.Digital), ("D11", PinRole.Digital),
            ("D10", PinRole.Digital), ("D9", PinRole.Digital),  ("D8", PinRole.Digital),
            ("D7", PinRole.Digital),  ("D6", PinRole.Digital),  ("D5", PinRole.Digital),
            ("D4", PinRole.Digital),  ("D3", PinRole.Digital),  ("D2", PinRole.Digital),
            ("D1", PinRole.Digital),  ("D0", PinRole.Digital),
        };

        // Top pin i sits at X + 10 + 16i: GND at 10, AREF at 26, D13 at 42 and D0 at 250, with
        // wire exits 28 upward.
        for (int i = 0; i < topNames.Length; i++)
        {
            var (name, role) = topNames[i];
            // A name missing from Model.Pins (AREF, for example) gets a new Pin of Ground or
            // Digital type made here, so the stub can still take wires but is not one of the
            // model's own pins.
            var modelPin = Model.Pins.FirstOrDefault(p => p.Name == name)
                        ?? new Pin(name, role == PinRole.Ground ? PinType.Ground : PinType.Digital);
            Pins.Add(new PinPoint
            {
                PinName = name, Role = role, ModelPin = modelPin,
                CanvasX = X + 10 + i * PinGap, CanvasY = Y,
                WireExitDY = -28
            });
        }

        // --- Bottom header: 7 power + 6 analog pins (BotXOffsets order) ---
        var botPins = new[]
        {
            ("IOREF",  PinRole.Power,  Model.IOREF),
            ("RST",    PinRole.Digital,Model.RST),
            ("3.3V",   PinRole.Power,  Model.VCC33),
            ("5V",     PinRole.Power,  Model.VCC5V),
            ("GND",    PinRole.Ground, Model.GND),
            ("GND",    PinRole.Ground, Model.GND2),
            ("VIN",    PinRole.Power,  Model.VIN),
            ("A0",     PinRole.Analog, Model.Pins.First(p=>p.Name=="A0")),
            ("A1",     PinRole.Analog, Model.Pins.First(p=>p.Name=="A1")),
            ("A2",     PinRole.Analog, Model.Pins.First(p=>p.Name=="A2")),
            ("A3",     PinRole.Analog, Model.Pins.First(p=>p.Name=="A3")),
            ("A4",     PinRole.Analog, Model.Pins.First(p=>p.Name=="A4")),
            ("A5",     PinRole.Analog, Model.Pins.First(p=>p.Name=="A5")),
        };

        // Bottom pin i takes BotXOffsets[i], so the entries above must stay in POWER-then-ANALOG
        // order. The two GND entries map to GND and GND2, and A0–A5 are looked up with First when
        // the array is built, which throws if the model lacks any of them.
        for (int i = 0; i < botPins.Length; i++)
        {
            var (name, role, modelPin) = botPins[i];
            Pins.Add(new PinPoint
            {
                PinName = name, Role = role, ModelPin = modelPin,
                CanvasX = X + BotXOffsets[i], CanvasY = Y + H,
                WireExitDY = 28
            });
        }
    }

    /// <summary>
    /// Re-derives every pin position from the current X and Y. The UNO formulas repeat those in
    /// BuildPins, so the two must change together.
    /// </summary>
    protected override void UpdatePinPositions()
    {
        if (Model.IsNano)  { UpdateNanoPinPositions(); return; }
        if (Model.IsMega)  { UpdateMegaPinPositions(); return; }
        if (Model.IsEsp32) { UpdateEsp32PinPositions(); return; }

        // Top header
        for (int i = 0; i < 16 && i < Pins.Count; i++)
        {
            // Same formula as BuildPins, X + 10 + 16i, with exits 28 above.
            Pins[i].CanvasX    = X + 10 + i * PinGap;
            Pins[i].CanvasY    = Y;
            Pins[i].WireExitDY = -28;
        }
        // Bottom header — same offsets as the drawn header.
        for (int i = 0; i < BotXOffsets.Length && 16 + i < Pins.Count; i++)
        {
            // Pin 16 + i is the i-th bottom pin; for example, A0 at index 23 takes BotXOffsets[7]
            // = 170. With a shorter Pins list the Count guards stop the loops early instead of
            // throwing.
            Pins[16 + i].CanvasX    = X + BotXOffsets[i];
            Pins[16 + i].CanvasY    = Y + H;
            Pins[16 + i].WireExitDY = 28;
        }
    }
    
    /// <summary>
    /// Non-UNO layouts draw their own schematic; the UNO is drawn by DrawIcBox with the label UNO.
    /// </summary>
    public override void DrawSchematic(ICanvas cv)
    {
        if (Model.IsNano)  { DrawNanoSchematic(cv); return; }
        if (Model.IsMega)  { DrawMegaSchematic(cv); return; }
        if (Model.IsEsp32) { DrawEsp32Schematic(cv); return; }
        DrawIcBox(cv, "UNO");
    }

    public override void ApplySchematicPinPositions()
    {
        if (Model.IsNano)  { ApplyNanoSchematicPinPositions(); return; }
        if (Model.IsMega)  { ApplyMegaSchematicPinPositions(); return; }
        if (Model.IsEsp32) { ApplyEsp32SchematicPinPositions(); return; }
        // Needs the full 29 UNO pins; with fewer, the pins keep their current positions.
        if (Pins.Count < 29) return;
        // Inset by 15% from each side.
        float lx   = X + W * 0.15f;
        float rx   = X + W * 0.85f;
        float top  = Y + H * 0.10f;
        // For W 280 and H 230: lx = X + 42, rx = X + 238, top = Y + 23 and vspan = 207 − 23 = 184.
        float vspan = Y + H * 0.90f - top;

        // left holds the 16 top-header pins and is laid out at rx, the 85% column, with exits of
        // +35. right holds the 13 bottom-header pins from index 16 and goes at lx, the 15% column,
        // with exits of −35.
        var left  = Pins.Take(16).ToList();
        var right = Pins.Skip(16).ToList();
        DistributePinsVertically(right, lx, top, vspan, -35);
        DistributePinsVertically(left,  rx, top, vspan,  35);
    }

    /// <summary>
    /// Painting order matters: board layers first, then parts, then header shells, and pin stubs
    /// last, so connection dots and hover rings sit over everything else.
    /// </summary>
    public override void Draw(ICanvas cv)
    {
        if (Model.IsNano)  { DrawNano(cv); return; }
        if (Model.IsMega)  { DrawMega(cv); return; }
        if (Model.IsEsp32) { DrawEsp32(cv); return; }
        float bx = X, by = Y;

        // ── PCB ────────────────────────────────────────────────────────────
        cv.FillColor = Color.FromArgb("#030608"); cv.FillRoundedRectangle(bx+6, by+6, W, H, 11);
        // Drawn after a shadow offset by 6, the board covers all but a 6-unit dark sliver on the
        // right and bottom; the next fill lightens its upper 45%, 103.5 of 230 units.
        cv.FillColor = Color.FromArgb("#0D5FAF"); cv.FillRoundedRectangle(bx,   by,   W, H, 11);
        cv.FillColor = Color.FromArgb("#1268B8"); cv.FillRoundedRectangle(bx, by, W, H*0.45f, 11);
        // ── PCB inner deck: lifted surface inset from board edges ──────────
cv.FillColor = Color.FromArgb("#0A52A0");
// The deck runs from y 70 down to H − 10, 150 units tall on the UNO, and is inset 8 from each
// side.
cv.FillRoundedRectangle(bx + 8, by + 70, W - 16, H - 80, 4);
// Deck rim highlight
cv.StrokeColor = Color.FromArgb("#1A72C8");
cv.StrokeSize = 0.8f;
// The dash pattern is set back to null right after the outline, because stroke settings stay on
// the canvas and would otherwise dash every later line.
cv.StrokeDashPattern = new float[] { 4, 8 };
cv.DrawRoundedRectangle(bx + 4, by + 4, W - 8, H - 8, 9);
cv.StrokeDashPattern = null;
        cv.StrokeColor = Color.FromArgb("#1262AC"); cv.StrokeSize = 0.5f;
        cv.DrawLine(bx + 33, by + 14, bx + 33, by + H - 20);
        cv.DrawLine(bx + 20, by + 66, bx + W - 14, by + 66);
        cv.DrawLine(bx + 20, by + H - 62, bx + W - 14, by + H - 62);

        // ── PCB edge tabs ──────────────────────────────────────────────────
        DrawBoardEdgeTabs(cv, bx, by);

        // ── USB Type-B (real UNO has USB on LEFT side) ─────────────────────
        DrawUSBTypeB(cv, bx, by);

        // ── DC Power Jack ──────────────────────────────────────────────────
        DrawDCJack(cv, bx, by);

        // ── Voltage regulator NCP1117 (3.3V) ──────────────────────────────
        DrawVoltageReg(cv, bx, by);

        // ── Capacitors near regulators ─────────────────────────────────────
        DrawCapacitor(cv, bx + 31, by + 172, 12, 22, Color.FromArgb("#1A1A44"));
        // The two capacitors sit just right of the regulator, which spans x 7–29; the first one's
        // legs end at 172 + 22 + 10 = 204 below the board top.
        DrawCapacitor(cv, bx + 49, by + 175,  9, 16, Color.FromArgb("#1A3A1A"));

        // ── Crystal oscillator 16MHz ───────────────────────────────────────
        DrawCrystal(cv, bx + 229, by + 155);

        // ── ICSP 6-pin header ──────────────────────────────────────────────
        DrawICSP(cv, bx + 218, by + 112);

        // ── SMD decoupling capacitor bank (bottom right) ──────────────────
        DrawSMDComponents(cv, bx, by);

        // ── ATmega328P DIP-28 ──────────────────────────────────────────────
        DrawATmega(cv, bx, by);

        // ── Reset button ───────────────────────────────────────────────────
        DrawResetButton(cv, bx, by);

        // ── Power LEDs ────────────────────────────────────────────────────
        DrawLEDs(cv, bx, by);

        // ── Arduino logo / markings ────────────────────────────────────────
        DrawLogo(cv, bx, by);

        // ── Mounting holes ────────────────────────────────────────────────
        DrawMountingHoles(cv, bx, by);

        // ── Header connectors (shell protrude ~2px above/below board)
        cv.FillColor = Color.FromArgb("#0C0C0C");
        // The top shell spans x 6 to W − 6 (274 on the UNO), wide enough for cell 0 at 10 and cell
        // 15 at 250, and rises 10 above the board edge.
        cv.FillRoundedRectangle(bx+6, by-10, W-12, 12, 2);
        // Top header cells
        for (int i = 0; i < 16; i++)
        {
            // Uses the literal 16 rather than PinGap, so it matches the pin x in BuildPins only
            // while PinGap stays 16.
            float px = bx + 10 + i * 16;
            cv.FillColor = Color.FromArgb("#181818");
            // Each cell is a dark 7 × 10 socket with a 3 × 8 gold contact centred on the pin x.
            cv.FillRoundedRectangle(px - 3.5f, by - 9, 7, 10, 1);
            cv.FillColor = Color.FromArgb("#B89010");
            cv.FillRoundedRectangle(px - 1.5f, by - 9, 3, 8, 0);
        }

        // Bottom headers (matching BotXOffsets).  POWER group pads share
        // one strip, ANALOG group another.
        cv.FillColor = Color.FromArgb("#0C0C0C");
        // The 4-unit margins either side (51 to 149) hold the 7-wide cells of the first and last
        // power pads.
        cv.FillRoundedRectangle(bx + 51, by + H - 2, 98, 12, 2);   // POWER strip: first pad bx+55, last bx+145
        for (int i = 0; i < 7; i++)
        {
            // Only BotXOffsets[0..6] are drawn here; the analog loop below starts at index 7.
            float px = bx + BotXOffsets[i];
            cv.FillColor = Color.FromArgb("#181818");
            cv.FillRoundedRectangle(px - 3.5f, by + H - 1, 7, 10, 1);
            cv.FillColor = Color.FromArgb("#B89010");
            cv.FillRoundedRectangle(px - 1.5f, by + H,   3, 8, 0);
        }
        cv.FillColor = Color.FromArgb("#0C0C0C");
        cv.FillRoundedRectangle(bx + 166, by + H - 2, 88, 12, 2);  // ANALOG strip: first pad bx+170, last bx+250
        for (int i = 0; i < 6; i++)
        {
            // Index 7 + i pairs cell i with the analog pin built at bottom index 7 + i, so A0
            // falls at 170 and A5 at 250.
            float px = bx + BotXOffsets[7 + i];
            cv.FillColor = Color.FromArgb("#181818");
            cv.FillRoundedRectangle(px - 3.5f, by + H - 1, 7, 10, 1);
            cv.FillColor = Color.FromArgb("#B89010");
            cv.FillRoundedRectangle(px - 1.5f, by + H,   3, 8, 0);
        }

        // ── Group colored markers (Arduino style) ─────────────────────────
        // Separator at x = bx+157.5, right of the POWER group
        cv.FillColor = Color.FromArgb("#0E4E96");
        // 157.5 is the midpoint between the last POWER pad at 145 and the first ANALOG pad at 170,
        // so the marker and dashed line sit in the gap between the two shells.
        cv.FillRoundedRectangle(bx + 157.5f - 2.5f, by + H - 18, 5, 22, 2);
        cv.StrokeColor = Color.FromArgb("#2A6AC8");
        cv.StrokeSize  = 1.2f;
        cv.StrokeDashPattern = new float[] { 3, 3 };
        cv.DrawLine(bx + 157.5f, by + H - 2, bx + 157.5f, by + H + 22);
        cv.StrokeDashPattern = null;

        cv.FillColor = Color.FromArgb("#1A5AB8");
        cv.FillRoundedRectangle(bx + 157.5f - 3, by + H - 1, 6, 11, 1);
        cv.FontColor = Color.FromArgb("#58B0FF"); cv.FontSize = 6;
        cv.DrawString("◆", bx + 157.5f - 5, by + H + 2, 10, 8, HorizontalAlignment.Center, VerticalAlignment.Center);

        cv.FontSize = 5.5f; cv.FontColor = Color.FromArgb("#F0883E");
        cv.DrawString("POWER",     bx + 52,              by + H - 14, 94, 10, HorizontalAlignment.Left, VerticalAlignment.Center);
        cv.FontColor = Color.FromArgb("#79C0FF");
        cv.DrawString("ANALOG IN", bx + 167,             by + H - 14, 86, 10, HorizontalAlignment.Left, VerticalAlignment.Center);

        cv.FontColor = Color.FromArgb("#AACCEE").WithAlpha(0.85f); cv.FontSize = 5;
        cv.DrawString("DIGITAL (PWM ~)", bx + 10, by + 5, W - 20, 9, HorizontalAlignment.Center, VerticalAlignment.Center);

        // Pin stubs
        DrawPinRow(cv);
    }

    // =========================================================================
    // PCB EDGE TABS  (vertical rounded tabs protruding from the board edges)
    // =========================================================================
    private static void DrawBoardEdgeTabs(ICanvas cv, float bx, float by)
    {
        // Reuses the board's shadow, base and highlight colours so the tabs read as part of the
        // PCB.
        var tabDark  = Color.FromArgb("#0D5FAF");
        var tabLight = Color.FromArgb("#1268B8");
        var tabBg    = Color.FromArgb("#030608");

        // Left edge tabs at several positions
        // Tab at y+4 (top, matches first connector)
        cv.FillColor = tabBg;  cv.FillRoundedRectangle(bx-8, by+4+3,  10, 14, 3);
        // Each tab is painted as a shadow 3 lower (previous line), this body, then a lighter strip
        // over its top. On the left the body runs from bx − 8 to bx + 2, overlapping the board
        // edge by 2.
        cv.FillColor = tabDark; cv.FillRoundedRectangle(bx-8, by+4, 10, 14, 3);
        cv.FillColor = tabLight;cv.FillRoundedRectangle(bx-7, by+5, 8,  5,  2);
        // Tab at y+72 (matches second connector)
        cv.FillColor = tabBg;  cv.FillRoundedRectangle(bx-8, by+72+3, 10, 14, 3);
        cv.FillColor = tabDark; cv.FillRoundedRectangle(bx-8, by+72,  10, 14, 3);
        cv.FillColor = tabLight;cv.FillRoundedRectangle(bx-7, by+73,  8,  5,  2);
        // Tab at y+166 (matches third connector)
        cv.FillColor = tabBg;  cv.FillRoundedRectangle(bx-6, by+164+3, 8, 12, 3);
        cv.FillColor = tabDark; cv.FillRoundedRectangle(bx-6, by+164,  8, 12, 3);
        cv.FillColor = tabLight;cv.FillRoundedRectangle(bx-5, by+165,  6,  4, 2);
        // Tab at y+208 (bottom)
        cv.FillColor = tabBg;  cv.FillRoundedRectangle(bx-6, by+206+3, 8, 12, 3);
        cv.FillColor = tabDark; cv.FillRoundedRectangle(bx-6, by+206,  8, 12, 3);
        cv.FillColor = tabLight;cv.FillRoundedRectangle(bx-5, by+207,  6,  4, 2);

        // Right side few tabs (opposite side for balance)
        float rx = bx + 280;
        // rx is the fixed UNO width, 280, whatever W is. The right tabs take EspPinX0's 24 as
        // their height, and the highlight uses PowerGap's 15, one below the tab top at 14.
        cv.FillColor = tabBg;  cv.FillRoundedRectangle(rx-2, by+14+3,  10, EspPinX0, 3);
        cv.FillColor = tabDark; cv.FillRoundedRectangle(rx-2, by+14,   10, EspPinX0, 3);
        cv.FillColor = tabLight;cv.FillRoundedRectangle(rx-1, by + PowerGap,    8,  8,  2);

        // by + 230 − 38 = by + 192 puts the lower right tab 38 above the UNO's bottom edge, using
        // the UNO height as a literal.
        cv.FillColor = tabBg;  cv.FillRoundedRectangle(rx-2, by+230-38+3, 10, EspPinX0, 3);
        cv.FillColor = tabDark; cv.FillRoundedRectangle(rx-2, by+230-38,  10, EspPinX0, 3);
        cv.FillColor = tabLight;cv.FillRoundedRectangle(rx-1, by+230-37,   8,  8,  2);

        // Stroke on tabs
        cv.StrokeColor = Color.FromArgb("#1A72C8"); cv.StrokeSize = 0.6f;
        // The outlines repeat each body's rectangle so the stroke follows the tab edges exactly;
        // keep them in step if a tab moves.
        cv.DrawRoundedRectangle(bx-8, by+4,   10, 14, 3);
        cv.DrawRoundedRectangle(bx-8, by+72,  10, 14, 3);
        cv.DrawRoundedRectangle(bx-6, by+164, 8,  12, 3);
        cv.DrawRoundedRectangle(bx-6, by+206, 8,  12, 3);
        cv.DrawRoundedRectangle(rx-2, by+14,  10, EspPinX0, 3);
        cv.DrawRoundedRectangle(rx-2, by+230-38,10, EspPinX0, 3);
    }

    // =========================================================================
    // USB Type-B connector (on LEFT side)
    // =========================================================================
    private static void DrawUSBTypeB(ICanvas cv, float bx, float by)
    {
        // USB Type-B shell — tall rectangle on LEFT side
        float ux = bx - 28, uy = by + 12;
        // uw takes MegaHdrY0's 30, so the shell spans bx − 28 to bx + 2 and overhangs the left
        // edge by 28; uh 66 covers y 12 to 78.
        float uw = MegaHdrY0,  uh = 66;

        // Outer shell (silver metal)
        cv.FillColor = Color.FromArgb("#9C9C9C");
        cv.FillRoundedRectangle(ux, uy, uw, uh, 4);
        // Inner bevel highlight
        cv.FillColor = Color.FromArgb("#C4C4C4");
        cv.FillRoundedRectangle(ux+1, uy+1, uw-2, 14, 3);
        cv.FillColor = Color.FromArgb("#B4B4B4");
        // uh − PowerGap gives a 51-tall lower bevel that starts at uy + 14, just under the lighter
        // top band.
        cv.FillRoundedRectangle(ux+1, uy+14, uw-2, uh-PowerGap, 2);
        // Cavity (dark opening)
        cv.FillColor = Color.FromArgb("#080808");
        cv.FillRoundedRectangle(ux+3, uy+5, uw-6, uh-10, 3);
        // Internal cavity shape (shows actual connector space)
        cv.FillColor = Color.FromArgb("#1A1A1A");
        cv.FillRoundedRectangle(ux+5, uy+8, uw-10, 22, 2);
        cv.FillColor = Color.FromArgb("#1F1F1F");
        cv.FillRoundedRectangle(ux+6, uy+32, uw-12, 22, 2);
        // Mounting peg holes
        cv.FillColor = Color.FromArgb("#080808");
        cv.FillRoundedRectangle(ux+4, uy+30,  4, 4, 1);
        cv.FillRoundedRectangle(ux+uw-8, uy+30, 4, 4, 1);

        // Contact pads
        cv.FillColor = Color.FromArgb("#D4A800");
        float padY = uy+12;
        // Four gold contacts at ux + 7, 12, 17 and 22, each 3 wide, fall inside the cavity that
        // spans ux + 3 to ux + 27.
        for (int i = 0; i < 4; i++)
            cv.FillRoundedRectangle(ux+7 + i*5, padY, 3, 8, 1);

        // Side clips / retention brackets
        cv.FillColor = Color.FromArgb("#AAAAAA");
        cv.FillRoundedRectangle(ux-3, uy+9,  4, 48, 2);
        cv.FillRoundedRectangle(ux+uw-1, uy+9, 4, 48, 2);

        // Solder pads on the board edge
        cv.FillColor = Color.FromArgb("#C8A000");
        // Solder pads land on the board at bx + 1, 14 apart from uy + 10, which is 22, 36, 50 and
        // 64 below by.
        for (int i = 0; i < 4; i++)
            cv.FillRoundedRectangle(bx+1, uy+10+i*14, 7, 6, 1);  // solder pads
    }

    // =========================================================================
    // DC Power Jack (barrel connector on left side)
    // =========================================================================
    private static void DrawDCJack(ICanvas cv, float bx, float by)
    {
        // The housing spans bx − 18 to bx + 2. cy is by + 170, and the Mega passes by + 50, so its
        // jack sits at by + 220.
        float cx = bx - 18, cy = by + 170;
        float cw = 20, ch = 42;

        // Housing
        cv.FillColor = Color.FromArgb("#141008");
        cv.FillRoundedRectangle(cx, cy, cw, ch, 4);
        cv.FillColor = Color.FromArgb("#1E1608");
        cv.FillRoundedRectangle(cx+1, cy+1, cw-2, ch-2, 3);

        // Barrel opening (circular, black)
        float ccx = cx + cw / 2, ccy = cy + ch / 2;
        // The barrel centre is the housing centre, (bx − 8, cy + 21); three concentric fills then
        // build the opening, the rim and the centre pin.
        cv.FillColor = Color.FromArgb("#000000");
        cv.FillEllipse(ccx - 8, ccy - 8, 16, 16);
        // Inner rim highlight
        cv.FillColor = Color.FromArgb("#2A1A06");
        cv.FillEllipse(ccx - 5, ccy - 5, 10, 10);
        // Center pin
        cv.FillColor = Color.FromArgb("#040404");
        cv.FillEllipse(ccx - 2.5f, ccy - 2.5f, 5, 5);
        cv.FillColor = Color.FromArgb("#B89010");
        cv.FillEllipse(ccx - 1, ccy - 1, 2, 2);

        // "DC" label
        cv.FontColor = Color.FromArgb("#604020"); cv.FontSize = 5;
        cv.DrawString("DC", cx, cy + ch - 12, cw, 10, HorizontalAlignment.Center, VerticalAlignment.Center);

        // Three legs
        cv.FillColor = Color.FromArgb("#C8A000");
        // Legs sit on the board at bx + 1, 13 apart from cy + 5, down the height of the housing.
        cv.FillRoundedRectangle(bx + 1, cy + 5,  7, 5, 1);
        cv.FillRoundedRectangle(bx + 1, cy + 18, 7, 5, 1);
        cv.FillRoundedRectangle(bx + 1, cy + 31, 7, 5, 1);
    }

    // =========================================================================
    // Voltage Regulator NCP1117 (3.3V LDO)
    // =========================================================================
    private static void DrawVoltageReg(ICanvas cv, float bx, float by)
    {
        // NCP1117 SOT-223 package
        float lx = bx + 7, ly = by + 148;
        // lh takes MegaHdrY0's value for a 30-tall body; the Mega passes by + 40, which moves the
        // regulator to by + 188.
        float lw = 22, lh = MegaHdrY0;

        // Top cap (beveled)
        cv.FillColor = Color.FromArgb("#2A2A2A");
        cv.FillRoundedRectangle(lx+2, ly-7, lw-4, 9, 2);
        cv.FillColor = Color.FromArgb("#1C1C1C");
        // A darker band over the middle of the cap, 6 in from each side (lw − 12 wide).
        cv.FillRectangle(lx+6, ly-7, lw-12, 3);

        // Body
        cv.FillColor = Color.FromArgb("#191919");
        cv.FillRoundedRectangle(lx, ly, lw, lh, 3);
        cv.FillColor = Color.FromArgb("#242424");
        cv.FillRoundedRectangle(lx+1, ly+1, lw-2, 11, 2);

        // 3 bottom legs
        cv.StrokeColor = Color.FromArgb("#C8A000");
        cv.StrokeSize  = 1.8f;
        // Three legs 7 apart at lx + 4, 11 and 18, each 11 long below the body.
        for (int i = 0; i < 3; i++)
            cv.DrawLine(lx + 4 + i*7, ly + lh, lx + 4 + i*7, ly + lh + 11);

        cv.FontColor = Color.FromArgb("#666666");
        cv.FontSize  = 4.5f;
        cv.DrawString("NCP\n1117", lx, ly + 10, lw, 14, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    // =========================================================================
    // SMD Capacitors
    // =========================================================================
    private static void DrawCapacitor(ICanvas cv, float cx, float cy, float r, float h, Color bodyColor)
    {
        // Body
        cv.FillColor = bodyColor;
        // r is half the body width, so the body spans cx − r to cx + r; h is its height down from
        // cy, and the elliptical top cap straddles cy.
        cv.FillRoundedRectangle(cx - r, cy, r*2, h, 2);
        // Highlight stripe
        cv.FillColor = Color.FromArgb("#CCCCCC");
        cv.FillRoundedRectangle(cx - r + 1, cy, 4, h, 1);
        // Top cap
        cv.FillColor = Color.FromArgb("#484848");
        cv.FillEllipse(cx - r + 1, cy - 3, r*2 - 2, 6);
        // Polarity marking
        cv.StrokeColor = Colors.White; cv.StrokeSize = 0.9f;
        // A small plus sign 5 in from the right edge, centred on the cap line cy.
        float mx = cx + r - 5;
        cv.DrawLine(mx, cy + 2, mx, cy - 2);
        cv.DrawLine(mx - 2, cy, mx + 2, cy);
        // Legs
        cv.StrokeColor = Color.FromArgb("#C8A000"); cv.StrokeSize = 1.5f;
        // Legs 4 apart around cx, each 10 long below the body.
        cv.DrawLine(cx - 2, cy + h, cx - 2, cy + h + 10);
        cv.DrawLine(cx + 2, cy + h, cx + 2, cy + h + 10);
    }

    // =========================================================================
    // 16MHz Crystal Oscillator
    // =========================================================================
    private static void DrawCrystal(ICanvas cv, float crx, float cry)
    {
        // A 26 × 13 can with corner radius 6 for rounded ends; the lighter and darker strips below
        // give top light and bottom shade.
        float cw = 26, ch = 13;
        cv.FillColor = Color.FromArgb("#A08610");
        cv.FillRoundedRectangle(crx, cry, cw, ch, 6);
        cv.FillColor = Color.FromArgb("#D0AA22");
        cv.FillRoundedRectangle(crx+1, cry+1, cw-2, 5, 5);
        cv.FillColor = Color.FromArgb("#706008");
        cv.FillRoundedRectangle(crx+1, cry+ch-4, cw-2, 3, 3);
        // Legs
        cv.StrokeColor = Color.FromArgb("#C8A000"); cv.StrokeSize = 1.5f;
        // Legs at 5 and 21 from crx, each 9 long.
        cv.DrawLine(crx + 5,  cry + ch, crx + 5,  cry + ch + 9);
        cv.DrawLine(crx + 21, cry + ch, crx + 21, cry + ch + 9);
        // Label
        cv.FontColor = Color.FromArgb("#1A1A1A"); cv.FontSize = 4;
        cv.DrawString("16.000", crx, cry + 1, cw, 7, HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontColor = Color.FromArgb("#303010"); cv.FontSize = 3.5f;
        cv.DrawString("MHz",    crx, cry + 7, cw, 5, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    // =========================================================================
    // ICSP Header (6-pin, small 2×3 grid)
    // =========================================================================
    private static void DrawICSP(ICanvas cv, float icx, float icy)
    {
        cv.FillColor = Color.FromArgb("#0C0C0C");
        cv.FillRoundedRectangle(icx, icy, 28, 18, 2);
        cv.StrokeColor = Color.FromArgb("#282828");
        cv.StrokeSize  = 0.7f;
        cv.DrawRoundedRectangle(icx, icy, 28, 18, 2);

        // 6 pads in 2 rows × 3 cols (classic ICSP layout)
        for (int r = 0; r < 2; r++)
        for (int c = 0; c < 3; c++)
        {
            // Pads step 8 from an inset of 3: columns at 3, 11 and 19 (ending at 25 of 28) and
            // rows at 3 and 11 (ending at 17 of 18).
            float px = icx + 3 + c * 8, py = icy + 3 + r * 8;
            cv.FillColor = Color.FromArgb("#C8A000");
            cv.FillRoundedRectangle(px, py, 6, 6, 1);
            cv.FillColor = Color.FromArgb("#111111");
            cv.FillEllipse(px + 1.5f, py + 1.5f, 3, 3);
        }
        // Label
        cv.FontColor = Color.FromArgb("#4A7ABB"); cv.FontSize = 4.5f;
        cv.DrawString("ICSP", icx, icy + 18, 28, 9, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    // =========================================================================
    // SMD Decoupling Capacitors (bottom-right power section)
    // =========================================================================
    private static void DrawSMDComponents(ICanvas cv, float bx, float by)
    {
        // SMT resistors/caps row at right-bottom
        float sx = bx + 252;
        // Six parts in a 2 × 3 grid from bx + 252, with columns 12 apart and rows 14 apart from y
        // 88.
        DrawSMD0805(cv, sx,      by + 88);
        DrawSMD0805(cv, sx + 12, by + 88);
        DrawSMD0805(cv, sx,      by + 102);
        DrawSMD0805(cv, sx + 12, by + 102);
        DrawSMD0805(cv, sx,      by + 116);
        DrawSMD0805(cv, sx + 12, by + 116);
    }

    private static void DrawSMD0805(ICanvas cv, float x, float y)
    {
        // Silver SMD pad on PCB
        cv.FillColor = Color.FromArgb("#C8A000");
        // A gold pad of 10 × 5.5 sits behind the part; the body lies between two grey terminations
        // at x and x + 6.5, each 2.5 wide.
        cv.FillRoundedRectangle(x - 0.5f, y - 0.5f, 10, 5.5f, 0.5f);
        // Ceramic body
        cv.FillColor = Color.FromArgb("#1A1A1A");
        cv.FillRoundedRectangle(x+2, y+0.3f, 5, 3.9f, 0.3f);
        // End termination
        cv.FillColor = Color.FromArgb("#B0B0B0");
        cv.FillRoundedRectangle(x,        y+0.2f, 2.5f, 4.1f, 0.5f);
        cv.FillRoundedRectangle(x+9-2.5f, y+0.2f, 2.5f, 4.1f, 0.5f);
    }

    // =========================================================================
    // ATmega328P DIP-28 (the main microcontroller IC)
    // =========================================================================
    private static void DrawATmega(ICanvas cv, float bx, float by)
    {
        // DIP-28 package: 2 rows × 14 pins
        float ax  = bx + 100, ay = by + 150;   // top-left
        float aw  = 126, ah = 36;              // width × height
        // pitch = 126 / 13 ≈ 9.69, so the 14 leads per row run from ax to exactly ax + aw.
        float pitch = aw / 13;                      // pin-to-pin spacing

        // ── Pins (DIP leads) ───────────────────────────────────────────────
        cv.StrokeColor = Color.FromArgb("#B89010"); cv.StrokeSize = 2.2f;
        // Leads are drawn before the body, so the body covers their inner ends; each lead overlaps
        // the body by 1.
        for (int i = 0; i < 14; i++)
        {
            // Top row pins
            float px = ax + i * pitch;
            cv.DrawLine(px, ay - 11, px, ay + 1);
            // Bottom row pins
            cv.DrawLine(px, ay + ah - 1, px, ay + ah + 11);
        }

        // ── IC body ────────────────────────────────────────────────────────
        cv.FillColor = Color.FromArgb("#060809");
        // The shadow is offset by 2 and lies under the body drawn next.
        cv.FillRoundedRectangle(ax + 2, ay + 2, aw, ah, 3);   // shadow
        cv.FillColor = Color.FromArgb("#111111");
        cv.FillRoundedRectangle(ax, ay, aw, ah, 3);
        // Marking area (top strip)
        cv.FillColor = Color.FromArgb("#1E1E1E");
        cv.FillRoundedRectangle(ax+2, ay+1, aw-4, 11, 2);
        // Outline
        cv.StrokeColor = Color.FromArgb("#323232"); cv.StrokeSize = 0.8f;
        cv.DrawRoundedRectangle(ax, ay, aw, ah, 3);

        // Pin-1 notch on the left edge
        cv.FillColor = Color.FromArgb("#1268B8");
        // The notch circle is centred on the body's left edge halfway down, y = ay + 18; the
        // smaller dark circle on top makes it read as a cut.
        cv.FillEllipse(ax - 4, ay + ah/2 - 4, 8, 8);
        cv.FillColor = Color.FromArgb("#111111");
        cv.FillEllipse(ax - 2.5f, ay + ah/2 - 2.5f, 5, 5);

        // Logo dot in body
        cv.FillColor = Color.FromArgb("#2A2A2A");
        cv.FillEllipse(ax + 3, ay + 4, 5, 5);

        // Text marking (2 lines)
        cv.FontColor = Color.FromArgb("#58A6FF"); cv.FontSize = 8;
        cv.DrawString("ATmega328P", ax, ay + 2, aw, ah * 0.54f, HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontColor = Color.FromArgb("#505050"); cv.FontSize = 5;
        cv.DrawString("ATMEL  •  2017", ax, ay + 22, aw, 12, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    // =========================================================================
    // RESET button (black button with red cap, top-left)
    // =========================================================================
    private static void DrawResetButton(ICanvas cv, float bx, float by)
    {
        // Both UNO and Mega call this with the same bx and by, so the button sits at (8, 44) from
        // the board corner on both.
        float rx = bx + 8, ry = by + 44;
        float rw = 20, rh = 20;

        cv.FillColor = Color.FromArgb("#0E4E96");
        // The base extends 2 beyond the body on every side, making it 24 × 24.
        cv.FillRoundedRectangle(rx-2, ry-2, rw+4, rh+4, 3);     // base

        cv.FillColor = Color.FromArgb("#1A1A1A");
        cv.FillRoundedRectangle(rx, ry, rw, rh, 2);              // black body

        // Red round cap
        cv.FillColor = Color.FromArgb("#BB2200");
        cv.FillEllipse(rx + 3, ry + 3, rw - 6, rh - 6);
        cv.FillColor = Color.FromArgb("#EE4422");
        cv.FillEllipse(rx + 5, ry + 4, 6, 5);  // specular

        // Corner legs
        cv.FillColor = Color.FromArgb("#C8A000");
        // Four gold legs at the body's corners, 2 below its top and 6 above its bottom.
        cv.FillRectangle(rx-1, ry+2,   3, 4);
        cv.FillRectangle(rx+rw-2, ry+2, 3, 4);
        cv.FillRectangle(rx-1, ry+rh-6, 3, 4);
        cv.FillRectangle(rx+rw-2, ry+rh-6, 3, 4);

        cv.FontColor = Color.FromArgb("#BB4422"); cv.FontSize = 4.5f;
        cv.DrawString("RESET", rx-2, ry+rh+2, rw+4, 8, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    // =========================================================================
    // Power / L / TX / RX LEDs
    // =========================================================================
    private void DrawLEDs(ICanvas cv, float bx, float by)
    {
        // L is lit only when PinStates has a D13 entry equal to High; a missing entry reads as
        // off.
        bool hasD13 = Model.PinStates.TryGetValue("D13", out var ps) && ps == PinState.High;

        // LED column near the right edge.
        DrawSingleLed(cv, bx + 250, by + 22, 5.5f, Color.FromArgb("#FFAA00"), Color.FromArgb("#553300"), hasD13,  "L",   true);
        // TX and RX are always passed false, so they always draw dark; ON follows PowerLedOn. The
        // LEDs step 16 down from y 22 to 70.
        DrawSingleLed(cv, bx + 250, by + 38, 4.5f, Color.FromArgb("#22CC00"), Color.FromArgb("#003300"), false, "TX",  true);
        DrawSingleLed(cv, bx + 250, by + 54, 4.5f, Color.FromArgb("#DDAA00"), Color.FromArgb("#333000"), false, "RX",  true);
        DrawSingleLed(cv, bx + 250, by + 70, 5.5f, Color.FromArgb("#22DD22"), Color.FromArgb("#003800"), PowerLedOn, "ON",  true);

        // Thin trace along the LED column
        cv.StrokeColor = Color.FromArgb("#1A70C0").WithAlpha(.55f); cv.StrokeSize = 0.6f;
        // The trace runs from y 14 to 82, just beyond the first and last LED.
        cv.DrawLine(bx + 250, by + 14, bx + 250, by + 82);
    }

    /// <summary>
    /// Draws one LED at (lx, ly); labelLeft=true puts the label to the
    /// left of the dot, otherwise below it.
    /// </summary>
    private static void DrawSingleLed(ICanvas cv, float lx, float ly, float r,
                                       Color onColor, Color offColor, bool lit, string label,
                                       bool labelLeft = false)
    {
        // Body ring (dark mask)
        cv.FillColor = offColor;
        // The dark ring of radius r + 1 is drawn whether lit or not, so the LED keeps its outline
        // when off.
        cv.FillEllipse(lx - r - 1, ly - r - 1, (r + 1) * 2, (r + 1) * 2);

        if (lit)
        {
            // Bloom / halo around lit LED
            cv.FillColor = onColor.WithAlpha(.25f);
            // The halo has radius 2.2r at 25% alpha; for r = 5.5 it is a disc 24.2 wide behind the
            // body.
            cv.FillEllipse(lx - r * 2.2f, ly - r * 2.2f, r * 4.4f, r * 4.4f);
            cv.FillColor = onColor;
            cv.FillEllipse(lx - r, ly - r, r * 2f, r * 2f);
            // Specular highlight
            cv.FillColor = Colors.White.WithAlpha(.5f);
            cv.FillEllipse(lx - r * .55f, ly - r * .75f, r * .65f, r * .65f);
        }
        else
        {
            cv.FillColor = offColor.WithAlpha(.8f);
            cv.FillEllipse(lx - r, ly - r, r * 2f, r * 2f);
        }

        // The label takes the LED colour when lit and grey when off.
        cv.FontColor = lit ? onColor : Color.FromArgb("#4A4A4A");
        cv.FontSize  = 4.5f;
        // Left labels are right-aligned in a 20-wide box ending 2 before the ring; for lx 250 and
        // r 5.5 it spans 222.5 to 242.5. Otherwise the label is centred 2 below the dot.
        if (labelLeft)
            cv.DrawString(label, lx - r - 22, ly - 5, 20f, 10,
                HorizontalAlignment.Right, VerticalAlignment.Center);
        else
            cv.DrawString(label, lx - 9, ly + r + 2, 18, 8, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    // =========================================================================
    //  Arduino logo
    // =========================================================================
    private static void DrawLogo(ICanvas cv, float bx, float by)
    {
        cv.FontColor = Color.FromArgb("#DDEEFF"); cv.FontSize = 12;
        // Centred over a fixed width of 280, the UNO size, not over W.
        cv.DrawString("UNO", bx, by + 44, 280, 18, HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontColor = Color.FromArgb("#88AEDD"); cv.FontSize = 4.5f;
        cv.DrawString("Rev3", bx + 18, by + 75, 55, 8, HorizontalAlignment.Left, VerticalAlignment.Center);
    }

    // =========================================================================
    //  Mountings
    // =========================================================================
    private static void DrawMountingHoles(ICanvas cv, float bx, float by)
    {
        // Holes are 8 in from the left and top and at 262 and 222, which is 18 from the UNO's
        // right edge and 8 from its bottom.
        var holes = new[]
        {
            (bx+8, by+8), (bx+262, by+8),
            (bx+8, by+222), (bx+262, by+222),
        };
        // Each hole is a 14-wide gold ring, an 8-wide dark hole and a 5-wide darker core, with a
        // blue outline drawn over the ring.
        foreach (var (hx, hy) in holes)
        {
            cv.FillColor = Color.FromArgb("#C8A000");
            cv.FillEllipse(hx - 7, hy - 7, 14, 14);
            cv.FillColor = Color.FromArgb("#060A10");
            cv.FillEllipse(hx - 4, hy - 4, 8, 8);
            cv.FillColor = Color.FromArgb("#0A1117");
            cv.FillEllipse(hx - 2.5f, hy - 2.5f, 5, 5);
            cv.StrokeColor = Color.FromArgb("#1A72C8"); cv.StrokeSize = 0.8f;
            cv.DrawEllipse(hx - 7, hy - 7, 14, 14);
        }
    }

    // =========================================================================
    //  Pins
    // =========================================================================
    private void DrawPinRow(ICanvas cv)
    {
        // Draw pin stubs extending above/below board
        var topPins    = Pins.Where(p => p.CanvasY <= Y + H / 2).ToList();
        // The side is chosen by position, not by index: a pin at or above the midline Y + H / 2
        // gets an upward stub. The UNO and Nano realistic draws both use this, and a pin exactly
        // on the midline counts as top.
        var bottomPins = Pins.Where(p => p.CanvasY >  Y + H / 2).ToList();

        foreach (var p in topPins)    DrawPinStub(cv, p, top: true);
        foreach (var p in bottomPins) DrawPinStub(cv, p, top: false);
    }

    private static void DrawPinStub(ICanvas cv, PinPoint pin, bool top)
    {
        bool isAr   = pin.Role == PinRole.Analog;
        bool isGnd  = pin.Role == PinRole.Ground;
        bool isRst  = pin.PinName == "RST";
        bool isPow  = pin.PinName is "3.3V" or "VIN" or "IOREF" or "5V";
        // D13 and D2, the two pins this class reads from PinStates for LEDs, get their own outline
        // and text colours.
        bool isLed  = pin.PinName is "D13" or "D2";

        cv.FillColor = isGnd ? Color.FromArgb("#333333")
                      : isRst ? Color.FromArgb("#550000")
                      : Color.FromArgb("#C8A000");
        // Stubs are 14 long on the outer side of the pin point: CanvasY − 14 to CanvasY for top
        // pins and CanvasY to CanvasY + 14 for bottom pins. The label box sits just beyond the
        // stub end.
        float py2 = top ? pin.CanvasY - 14 : pin.CanvasY;
        cv.FillRoundedRectangle(pin.CanvasX - 3.5f, py2, 7, 14, 1);

        // Only pins in one of these groups get an outline; plain digital pins keep just the gold
        // fill.
        if (isPow || isGnd || isRst || isLed || isAr)
        {
            // The tests run in order, so an analog pin takes blue before any name check, and only
            // a power pin reaches the last branch, in orange.
            cv.StrokeColor = isAr  ? Color.FromArgb("#79C0FF")
                           : pin.PinName == "D13" ? Color.FromArgb("#FF4444")
                           : pin.PinName == "D2"  ? Color.FromArgb("#4488FF")
                           : isRst                ? Color.FromArgb("#FF4422")
                           : isGnd                ? Color.FromArgb("#FF6B6B")
                           :                        Color.FromArgb("#F0883E");
            cv.StrokeSize  = 1.5f;
            cv.DrawRoundedRectangle(pin.CanvasX - 3.5f, py2, 7, 14, 1);
        }

        float labelY = top ? pin.CanvasY - 26 : pin.CanvasY + 14;
        cv.FontSize = 5.5f;
        // Text falls back to grey for plain digital pins and for AREF, which is in none of the
        // groups.
        cv.FontColor = isAr   ? Color.FromArgb("#79C0FF")
                     : isGnd  ? Color.FromArgb("#FF6B6B")
                     : pin.PinName == "D13" ? Color.FromArgb("#FF6666")
                     : pin.PinName == "D2"  ? Color.FromArgb("#6699FF")
                     : isRst  ? Color.FromArgb("#FF6655")
                     : isPow  ? Color.FromArgb("#F0883E")
                     : Color.FromArgb("#8B949E");
        cv.DrawString(pin.PinName, pin.CanvasX - 14, labelY, 28, 10,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // A connected pin gets an 8-wide green dot on the pin point itself, over the stub end;
        // hovering then adds a 22-wide white ring on top.
        if (pin.IsConnected)
        {
            cv.FillColor = Color.FromArgb("#3FB950");
            cv.FillEllipse(pin.CanvasX - 4, pin.CanvasY - 4, 8, 8);
        }
        if (pin.IsHovered)
        {
            cv.StrokeColor = Colors.White; cv.StrokeSize = 2f;
            cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22);
        }
    }

    // =========================================================================
    //  ESP32 (DevKit V1 — NodeMCU-32S footprint)
    // =========================================================================
    private void BuildEsp32Pins()
    {
        // Rows are added top then bottom, so index i < 15 is the top row; positions are set
        // afterwards in one pass.
        Pins.Clear();
        BuildEsp32Row(EspTop, top: true);
        BuildEsp32Row(EspBottom, top: false);
        UpdateEsp32PinPositions();
    }

    /// <summary>
    /// Adds one PinPoint per entry with no position set; the silk text is ignored here and read
    /// later through EspSilk.
    /// </summary>
    private void BuildEsp32Row(
        (string pin, string silk)[] row, bool top)
    {
        for (int i = 0; i < row.Length; i++)
        {
            var (name, _) = row[i];
            // The name decides the backing pin: GND maps to GND on the top row and GND2 on the
            // bottom, EN maps to RST, names starting with A become Analog and all others Digital.
            // The last two look the name up with First, which throws if Model.Pins lacks it.
            var (role, modelPin) = name switch
            {
                "VIN"           => (PinRole.Power,   Model.VIN),
                "3.3V"          => (PinRole.Power,   Model.VCC33),
                "GND"           => (PinRole.Ground,  top ? Model.GND : Model.GND2),
                "EN"            => (PinRole.Digital, Model.RST),
                _ when name[0]=='A' => (PinRole.Analog,
                                        Model.Pins.First(p => p.Name == name)),
                _               => (PinRole.Digital,
                                        Model.Pins.First(p => p.Name == name)),
            };
            Pins.Add(new PinPoint
            {
                PinName = name, Role = role, ModelPin = modelPin,
            });
        }
    }

    private void UpdateEsp32PinPositions()
    {
        // Row 0 sits on the top header, row 1 on the bottom header.
        for (int i = 0; i < Pins.Count; i++)
        {
            // Index 14 is the last top pin (EN at X + 276); index 15 (3.3V) restarts at column 0
            // on the bottom.
            bool isTop = i < EspRowPins;
            int  col   = isTop ? i : i - EspRowPins;
            Pins[i].CanvasX    = X + EspPinX0 + col * EspPinGap;
            Pins[i].CanvasY    = isTop ? Y : Y + H;
            Pins[i].WireExitDX = 0;
            // Top exits go 30 up, and bottom exits take MegaHdrY0's 30 downward; WireExitDX is set
            // to 0 for every pin.
            Pins[i].WireExitDY = isTop ? -30 : MegaHdrY0;
        }
    }

    /// <summary>
    /// x matches the realistic layout and only y moves: to Y + 18 and Y + 102 with H 120, the top
    /// and bottom edges of the schematic box. WireExitDX is left as it was.
    /// </summary>
    private void ApplyEsp32SchematicPinPositions()
    {
        // Two-row schematic layout; the rows sit 15% in from the top and
        // bottom edges.
        for (int i = 0; i < Pins.Count; i++)
        {
            bool isTop = i < EspRowPins;
            int  col   = isTop ? i : i - EspRowPins;
            Pins[i].CanvasX    = X + EspPinX0 + col * EspPinGap;
            Pins[i].CanvasY    = isTop ? Y + H * 0.15f : Y + H * 0.85f;
            Pins[i].WireExitDY = isTop ? -30 : MegaHdrY0;
        }
    }

    /// <summary>
    /// i must be 0–29: the top row reads EspTop[i] and the bottom row EspBottom[i − 15]. This
    /// relies on Pins having been built from those arrays in that order.
    /// </summary>
    private static string EspSilk(int i)
        => i < EspRowPins ? EspTop[i].silk : EspBottom[i - EspRowPins].silk;

    private void DrawEsp32Schematic(ICanvas cv)
    {
        // The box spans 15% to 85% of H, the same y values the schematic pin positions use, so the
        // pin dots sit on its edges.
        float rx = X + 8, ry = Y + H * .15f;
        float rw = W - 16, rh = H * .70f;
        cv.FillColor   = Colors.White;
        cv.StrokeColor = Colors.Black; cv.StrokeSize = 1.5f;
        cv.FillRectangle(rx, ry, rw, rh);
        cv.DrawRectangle(rx, ry, rw, rh);
        cv.FontColor = Colors.Black; cv.FontSize = 9;
        cv.DrawString("ESP32", rx, ry, rw, rh,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        cv.StrokeSize = 1;
        for (int i = 0; i < Pins.Count; i++)
        {
            var p     = Pins[i];
            bool top  = i < EspRowPins;
            cv.FillColor = SchematicPinColor(p.Role);
            cv.FillEllipse(p.CanvasX - 3.5f, p.CanvasY - 3.5f, 7, 7);
            if (p.IsHovered)
            {
                cv.StrokeColor = Color.FromArgb("#0066CC"); cv.StrokeSize = 2f;
                cv.DrawEllipse(p.CanvasX - 10, p.CanvasY - 10, 20, 20);
                cv.StrokeSize = 1;
            }
            cv.FontColor = Color.FromArgb("#222222"); cv.FontSize = 5.5f;
            // Silk labels sit inside the box, 4 below its top edge for top pins and 12 above its
            // bottom edge for bottom pins, and show the silk text rather than PinName.
            cv.DrawString(EspSilk(i),
                p.CanvasX - 9, top ? ry + 4 : ry + rh - 12, 18, 8,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }

    private void DrawEsp32(ICanvas cv)
    {
        float bx = X, by = Y;

        // ── PCB ───────────────────────────────────────────────────────────
        cv.FillColor = Color.FromArgb("#030608"); cv.FillRoundedRectangle(bx + 5, by + 5, W, H, 6);
        // A shadow offset by 5, then the dark board, then a lighter upper 40% for a two-tone face.
        cv.FillColor = Color.FromArgb("#1E2124"); cv.FillRoundedRectangle(bx, by, W, H, 6);
        cv.FillColor = Color.FromArgb("#25292D"); cv.FillRoundedRectangle(bx, by, W, H * .4f, 6);

        // ── Through-hole pads at every GPIO column ─────────────────────────
        for (int i = 0; i < EspRowPins; i++)
        {
            // Pads at by + 9 and by + H − 9 share the pin column x and are drawn with the Nano pad
            // helper.
            float px = bx + EspPinX0 + i * EspPinGap;
            DrawNanoPad(cv, px, by + 9);       // row 0 pads inside the top edge
            DrawNanoPad(cv, px, by + H - 9);   // row 1 pads inside the bottom edge
        }

        // ── Micro-USB connector (left side) ────────────────────────────────
        float ux = bx - 14, uy = by + H / 2 - 13;
        cv.FillColor = Color.FromArgb("#8E9399");
        cv.FillRoundedRectangle(ux, uy, 22, 26, 3);
        cv.FillColor = Color.FromArgb("#0A0A0A");
        cv.FillRoundedRectangle(ux + 3, uy + 7, 8, 12, 2);

        // ── EN / BOOT buttons (left edge) ──────────────────────────────────
        DrawEspButton(cv, bx + EspPinX0 - 8, by + EspPinX0, "EN");
        DrawEspButton(cv, bx + EspPinX0 - 8, by + H - 40, "BOOT");

        // ── CP2102 USB-UART bridge ─────────────────────────────────────────
        cv.FillColor = Color.FromArgb("#0E0E0E");
        cv.FillRoundedRectangle(bx + 44, by + 46, 22, 22, 2);
        cv.FontColor = Color.FromArgb("#8B949E"); cv.FontSize = 4f;
        cv.DrawString("CP2102", bx + 44, by + 46, 22, 22,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ── AMS1117-3.3 regulator ──────────────────────────────────────────
        cv.FillColor = Color.FromArgb("#111111");
        // The regulator body sits at y 30 through MegaHdrY0; the grey tab at y 26 overlaps its
        // top, and its label sits at y 43, just below it.
        cv.FillRoundedRectangle(bx + 72, by + MegaHdrY0, 16, 12, 1);
        cv.FillColor = Color.FromArgb("#8E9399");
        cv.FillRectangle(bx + 74, by + 26, 12, 4);
        cv.FontSize = 3.5f;
        cv.DrawString("AMS1117", bx + 66, by + 43, 28, 6,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ── Status LEDs (PWR + user LED on D2) ─────────────────────────────
        bool onD2 = Model.PinStates.TryGetValue("D2", out var ls) && ls == PinState.High;
        DrawSingleLed(cv, bx + 82, by + 70, 3.5f,
            Microsoft.Maui.Graphics.Color.FromArgb("#FF4040"),
            Microsoft.Maui.Graphics.Color.FromArgb("#4A1010"),
            PowerLedOn, "PWR", labelLeft: true);
        DrawSingleLed(cv, bx + 82, by + 84, 3.5f,
            Microsoft.Maui.Graphics.Color.FromArgb("#3D8BFF"),
            Microsoft.Maui.Graphics.Color.FromArgb("#10224A"),
            onD2, "D2", labelLeft: true);

        // ── ESP32 module (silver RF can with antenna keepout) ──────────────
        float tx = bx + 112, ty = by + 22;
        // The module spans x 112–252 and y 22 to H − 22 (98 on the 120 board); its shadow extends
        // 50 further right to back the antenna traces.
        float tw = 140f,     th = H - 44;
        cv.FillColor = Color.FromArgb("#0F1A14");           // solder-mask shadow
        cv.FillRoundedRectangle(tx - 3, ty - 3, tw + 50, th + 6, 3);
        cv.FillColor = Color.FromArgb("#9A9FA6");           // main can
        cv.FillRoundedRectangle(tx, ty, tw, th, 3);
        cv.FillColor = Color.FromArgb("#A9AEB5");           // inner face
        cv.FillRoundedRectangle(tx + 2, ty + 2, tw - 4, th * .35f, 2);
        cv.FontColor = Color.FromArgb("#2B2F33"); cv.FontSize = 9;
        cv.DrawString("ESP32-WROOM-32", tx, ty + th / 2 - 12, tw, 12,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontSize = 5;
        cv.DrawString("WiFi + Bluetooth", tx, ty + th / 2 + 2, tw, 8,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // PCB antenna keepout (zigzag traces past the module end).
        cv.StrokeColor = Color.FromArgb("#C8A000"); cv.StrokeSize = 1.4f;
        // Four zigzag loops, each 12 tall and 30 wide (MegaHdrY0), start 8 past the module at x
        // 260–290 and run from y 28 to 76.
        float cxL = tx + tw + 8, cyT = ty + 6;
        for (int i = 0; i < 4; i++)
        {
            float yy = cyT + i * 12;
            cv.DrawLine(cxL,      yy,   cxL + MegaHdrY0, yy);
            cv.DrawLine(cxL + MegaHdrY0, yy, cxL + MegaHdrY0, yy + 6);
            cv.DrawLine(cxL + MegaHdrY0, yy + 6, cxL,      yy + 6);
            cv.DrawLine(cxL,      yy + 6, cxL,      yy + 12);
        }
        cv.FontColor = Color.FromArgb("#DDE3EA"); cv.FontSize = 7;
        cv.DrawString("ESP32 DEVKIT V1", bx + 36, by + 92, 72, 8,
            HorizontalAlignment.Left, VerticalAlignment.Center);

        // ── Headers (2 rows × 15 cols) ─────────────────────────────────────
        const float hw = EspW - 38;          // 262 wide strip
        // The strips start 5 before the first pin, at x 19, and run 262 units to 281, covering
        // column 14 at 276.
        float hx = bx + EspPinX0 - 5;
        cv.FillColor = Color.FromArgb("#0C0C0C");
        cv.FillRoundedRectangle(hx, by - 10, hw, 12, 2);
        cv.FillRoundedRectangle(hx, by + H - 2, hw, 12, 2);
        for (int i = 0; i < EspRowPins; i++)
        {
            float px = bx + EspPinX0 + i * EspPinGap;
            // The same socket cells as the Mega uses, placed 9 above the top edge and 1 above the
            // bottom edge.
            DrawHeaderSlot(cv, px, by - 9);
            DrawHeaderSlot(cv, px, by + H - 1);
        }

        // ── Input-only pins (GPIO 34, 35, 36, 39) ──────────────────────────
        DrawEsp32InputOnlyMark(cv);

        // ── Pin stubs & labels; also put the model pin name under any
        // silk that differs ─────────────────────────────────────────────
        for (int i = 0; i < Pins.Count; i++)
            DrawEsp32PinStub(cv, Pins[i], top: i < EspRowPins, silk: EspSilk(i));
    }

    private static void DrawEspButton(ICanvas cv, float x, float y, string label)
    {
        cv.FillColor = Color.FromArgb("#B9BDC2");
        cv.FillRoundedRectangle(x, y, 14, 14, 2);
        cv.FillColor = Color.FromArgb("#2A2D31");
        cv.FillEllipse(x + 3, y + 3, 8, 8);
        cv.FontColor = Color.FromArgb("#8B949E"); cv.FontSize = 4;
        // The label sits 15 (PowerGap) below y, 1 below the 14-tall button, in a 26-wide box
        // centred on it.
        cv.DrawString(label, x - 6, y + PowerGap, 26, 6, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    private void DrawEsp32InputOnlyMark(ICanvas cv)
    {
        // Marks the input-only pins with a short dashed overlay across the
        // top row.  Queried by pin NAME because the silk labels on row 0
        // are D-codes.
        var p35 = Pins.FirstOrDefault(p => p.PinName == "A7");
        // A7 is column 10 and A0 column 13 of the top row, so the dashed box runs from X + 196 to
        // X + 266 (70 wide) and is 15 tall.
        var p36 = Pins.FirstOrDefault(p => p.PinName == "A0");
        if (p35 == null || p36 == null) return;
        float lx = p35.CanvasX - 8, rx2 = p36.CanvasX + 8;
        // ty = Y + 2 puts the box just inside the top edge, over the top pad row at Y + 9.
        float ty = Y + 2;
        cv.StrokeColor = Color.FromArgb("#79C0FF"); cv.StrokeSize = 1f;
        cv.StrokeDashPattern = new float[] { 2, 2 };
        cv.DrawRoundedRectangle(lx, ty, rx2 - lx, PowerGap, 2);
        cv.StrokeDashPattern = null;
        cv.FontColor = Color.FromArgb("#79C0FF"); cv.FontSize = 4.5f;
        cv.DrawString("INPUT ONLY", lx, ty + PowerGap, rx2 - lx, 7, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    private static void DrawEsp32PinStub(ICanvas cv, PinPoint pin,
        bool top, string silk)
    {
        bool isAr  = pin.Role == PinRole.Analog;
        bool isGnd = pin.Role == PinRole.Ground;
        bool isPow = pin.Role == PinRole.Power;

        // Unlike DrawPinStub, the groups come only from Role: EN and the D pins are Digital and
        // get no outline, and there are no RST or LED colours.
        cv.FillColor = isGnd ? Color.FromArgb("#333333")
                             : Color.FromArgb("#C8A000");
        float py2 = top ? pin.CanvasY - 14 : pin.CanvasY;
        cv.FillRoundedRectangle(pin.CanvasX - 3.5f, py2, 7, 14, 1);

        if (isAr || isGnd || isPow)
        {
            cv.StrokeColor = isAr  ? Color.FromArgb("#79C0FF")
                           : isGnd ? Color.FromArgb("#FF6B6B")
                           :         Color.FromArgb("#F0883E");
            cv.StrokeSize  = 1.5f;
            cv.DrawRoundedRectangle(pin.CanvasX - 3.5f, py2, 7, 14, 1);
        }

        var textColor = isAr ? Color.FromArgb("#79C0FF")
                       : isGnd ? Color.FromArgb("#FF6B6B")
                       : isPow ? Color.FromArgb("#F0883E")
                       :         Color.FromArgb("#8B949E");
        cv.FontColor = textColor; cv.FontSize = 5.5f;
        float labelY = top ? pin.CanvasY - 26 : pin.CanvasY + 14;
        cv.DrawString(silk, pin.CanvasX - 14, labelY, 28, 10,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // Draw the model pin name when it differs from the DevKit silk
        // label (e.g. analog pins under D*-codes), except for 3V3 and EN.
        string? alt = pin.PinName != silk && pin.PinName is not ("3.3V" or "EN")
            ? pin.PinName : null;
        // For example, top pin A5 with silk D33 shows D33 at the normal label spot and A5 8
        // further out (CanvasY − 34), and bottom pin D16 shows RX2 with D16 8 below it. VIN and
        // GND match their silk and show one label.
        if (alt != null)
        {
            cv.FontSize = 5f;
            cv.FontColor = textColor.WithAlpha(.8f);
            cv.DrawString(alt, pin.CanvasX - 14, top ? labelY - 8 : labelY + 8,
                28, 9, HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        if (pin.IsConnected)
        {
            cv.FillColor = Color.FromArgb("#3FB950");
            cv.FillEllipse(pin.CanvasX - 4, pin.CanvasY - 4, 8, 8);
        }
        if (pin.IsHovered)
        {
            cv.StrokeColor = Colors.White; cv.StrokeSize = 2f;
            cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22);
        }
    }

    // =========================================================================
    //  Arduino MEGA 2560
    // =========================================================================
    private void BuildMegaPins()
    {
        // Local lookup by exact name; First throws if the model lacks any of D0–D53 or A0–A15.
        Pin P(string name)
            => Model.Pins.First(p => p.Name == name);
        Pins.Clear();

        // Top row, 24 pins — GND, AREF, D13..D0, then the communication
        // group (D14..D21) starting at x = 274.
        Pins.Add(new PinPoint{ PinName = "GND",  Role = PinRole.Ground, ModelPin = Model.GND });
        // AREF is backed by a new Pin made here, not by an entry in Model.Pins.
        Pins.Add(new PinPoint{ PinName = "AREF", Role = PinRole.Digital, ModelPin = new Pin("AREF", PinType.Digital) });
        // Counting down gives D13 at index 2 through D0 at index 15, matching MegaTopX's first 16
        // slots; D14–D21 then fill indices 16–23.
        for (int i = 13; i >= 0; i--)
            Pins.Add(new PinPoint{ PinName = "D" + i, Role = PinRole.Digital, ModelPin = P("D" + i) });
        for (int i = 14; i <= 21; i++)
            Pins.Add(new PinPoint{ PinName = "D" + i, Role = PinRole.Digital, ModelPin = P("D" + i) });

        // Bottom row, 23 pins — power group (7) then analog group (16).
        var botNames = new (string name, PinRole role, Pin pin)[]
        {
            ("IOREF",  PinRole.Power,  Model.IOREF),
            ("RST",    PinRole.Digital,Model.RST),
            ("3.3V",   PinRole.Power,  Model.VCC33),
            ("5V",     PinRole.Power,  Model.VCC5V),
            ("GND",    PinRole.Ground, Model.GND),
            ("GND",    PinRole.Ground, Model.GND2),
            ("VIN",    PinRole.Power,  Model.VIN),
        };
        // The power group fills bottom indices 0–6 (Pins 24–30), matching the 55 + 15i branch of
        // MegaBottomX.
        foreach (var (name, role, modelPin) in botNames)
            Pins.Add(new PinPoint{ PinName = name, Role = role, ModelPin = modelPin });
        // A0–A15 fill bottom indices 7–22: A0–A7 go into the group starting at 170 and A8–A15 into
        // the group starting at 306.
        for (int i = 0; i <= 15; i++)
            Pins.Add(new PinPoint{ PinName = "A" + i, Role = PinRole.Analog, ModelPin = P("A" + i) });

        // Right header: D22..D53, even pins on the inner column and odd
        // pins on the outer column.
        for (int gpio = 22; gpio <= 53; gpio++)
        {
            // The header index is k = gpio − 22, so the parity of k picks the column in
            // MegaHeaderPos.
            Pins.Add(new PinPoint{ PinName = "D" + gpio, Role = PinRole.Digital,
                                   ModelPin = P("D" + gpio) });
        }

        // Positions are set once here, after all 79 pins exist.
        UpdateMegaPinPositions();
    }

    /// <summary>
    /// i = 15 (D0) gives 10 + 240 = 250; i = 16 (D14) jumps to 274, and i = 23 (D21) lands at 274 +
    /// 112 = 386.
    /// </summary>
    private static float MegaTopX(int i) =>
        (i < 16) ? 10f + i * PinGap : MegaCommX0 + (i - 16) * PinGap;

    /// <summary>
    /// Three groups: power at i 0–6 (x 55–145), A0–A7 at i 7–14 (170–282) and A8–A15 at i 15–22
    /// (306–418). The first two groups repeat the values of BotXOffsets.
    /// </summary>
    private static float MegaBottomX(int i) =>
        (i < 7)  ? 55f + i * PowerGap
      : (i < 15) ? 170f + (i - 7) * PinGap
      :            306f + (i - 15) * PinGap;

    /// <summary>
    /// Position for the Mega's right-header pin at index k:
    /// D22 inner at (428, Y+30), D23 outer at (446, Y+38), …
    /// </summary>
    private static (float x, float y, bool outer) MegaHeaderPos(int k)
    {
        // Two pins per row; k = 31 (D53) is row 15, outer, at (446, 30 + 240 + 8 = 278).
        int row = k / 2;
        bool outer = (k & 1) == 1;
        return (outer ? MegaHdrOuterX : MegaHdrInnerX,
                MegaHdrY0 + row * MegaHdrRow + (outer ? 8f : 0f),
                outer);
    }

    private void UpdateMegaPinPositions()
    {
        for (int i = 0; i < Pins.Count; i++)
        {
            var p = Pins[i];
            // Both exit offsets are zeroed first, so top and bottom pins end with DX 0 and header
            // pins with DY 0.
            p.WireExitDX = 0;
            p.WireExitDY = 0;
            if (i < MegaTopPins)
            {
                p.CanvasX = X + MegaTopX(i);
                p.CanvasY = Y;
                p.WireExitDY = -28;
            }
            else if (i < MegaTopPins + MegaBottomPins)
            {
                p.CanvasX = X + MegaBottomX(i - MegaTopPins);
                p.CanvasY = Y + H;
                p.WireExitDY = 28;
            }
            else
            {
                var (hx, hy, outer) = MegaHeaderPos(
                    i - MegaTopPins - MegaBottomPins);
                p.CanvasX = X + hx;
                p.CanvasY = Y + hy;
                // Header pins exit sideways: inner pins get (460 − 428) + 30 = 62 and outer pins
                // (460 − 446) + 22 = 36. From x 428 and 446 both reach beyond MegaW 460, at 490
                // and 482.
                p.WireExitDX = (MegaW - hx) + (outer ? 22f : MegaHdrY0);
            }
        }
    }

    /// <summary>
    /// The Mega schematic keeps the realistic positions and exit offsets unchanged.
    /// </summary>
    private void ApplyMegaSchematicPinPositions() => UpdateMegaPinPositions();

    private void DrawMegaSchematic(ICanvas cv)
    {
        // The box is inset 4 on every side; the title is centred in rw − 60 so it stays left of
        // the right header columns at 428 and 446.
        float rx = X + 4, ry = Y + 4, rw = W - 8, rh = H - 8;
        cv.FillColor = Colors.White;
        cv.StrokeColor = Colors.Black;
        cv.StrokeSize = 1.5f;
        cv.FillRectangle(rx, ry, rw, rh);
        cv.DrawRectangle(rx, ry, rw, rh);
        cv.FontColor = Colors.Black;
        cv.FontSize = 11;
        cv.DrawString("MEGA 2560", rx, ry, rw - 60, rh,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        cv.StrokeSize = 1;
        for (int i = 0; i < Pins.Count; i++)
        {
            var p = Pins[i];
            cv.FillColor = SchematicPinColor(p.Role);
            cv.FillEllipse(p.CanvasX - 3.5f, p.CanvasY - 3.5f, 7, 7);
            if (p.IsHovered)
            {
                cv.StrokeColor = Color.FromArgb("#0066CC");
                cv.StrokeSize = 2f;
                cv.DrawEllipse(p.CanvasX - 10, p.CanvasY - 10, 20, 20);
                cv.StrokeSize = 1;
            }
            cv.FontColor = Color.FromArgb("#222222");
            cv.FontSize = 5.5f;
            // Labels go inward from each edge: below top pins, above bottom pins, and
            // right-aligned to the left of header pins, ending 8 before the dot.
            if (i < MegaTopPins)
                cv.DrawString(p.PinName, p.CanvasX - 9, p.CanvasY + 5, 18, 8,
                    HorizontalAlignment.Center, VerticalAlignment.Center);
            else if (i < MegaTopPins + MegaBottomPins)
                cv.DrawString(p.PinName, p.CanvasX - 9, p.CanvasY - 13, 18, 8,
                    HorizontalAlignment.Center, VerticalAlignment.Center);
            else
                cv.DrawString(p.PinName, p.CanvasX - 28, p.CanvasY - 4, 20, 8,
                    HorizontalAlignment.Right, VerticalAlignment.Center);
        }
    }

    private void DrawMega(ICanvas cv)
    {
        float bx = X, by = Y;

        // ── PCB (same colours as UNO, wider) ──────────────────────────
        cv.FillColor = Color.FromArgb("#030608");
        cv.FillRoundedRectangle(bx + 6, by + 6, W, H, 11);
        cv.FillColor = Color.FromArgb("#0D5FAF");
        cv.FillRoundedRectangle(bx, by, W, H, 11);
        cv.FillColor = Color.FromArgb("#1268B8");
        cv.FillRoundedRectangle(bx, by, W, H * .42f, 11);
        // Deck & rim
        cv.FillColor = Color.FromArgb("#0A52A0");
        // The deck stops 62 short of the right edge (W − 70 wide from x 8, ending at 398), which
        // leaves the right header on plain board.
        cv.FillRoundedRectangle(bx + 8, by + 74, W - 70, H - 96, 4);
        cv.StrokeColor = Color.FromArgb("#1A72C8");
        cv.StrokeSize = 0.8f;
        cv.StrokeDashPattern = new float[] { 4, 8 };
        cv.DrawRoundedRectangle(bx + 4, by + 4, W - 8, H - 8, 9);
        cv.StrokeDashPattern = null;
        cv.StrokeColor = Color.FromArgb("#1262AC"); cv.StrokeSize = 0.5f;
        cv.DrawLine(bx + 33, by + 14, bx + 33, by + H - 20);
        cv.DrawLine(bx + 20, by + 70, bx + W - 60, by + 70);
        cv.DrawLine(bx + 20, by + H - 64, bx + W - 60, by + H - 64);

        // ── USB Type-B (top-left) ─────────────────────────────────────
        DrawUSBTypeB(cv, bx, by);

        // ── DC Power Jack ─────────────────────────────────────────────
        DrawDCJack(cv, bx, by + 50);

        // ── Voltage regulator NCP1117 ─────────────────────────────────
        DrawVoltageReg(cv, bx, by + 40);

        // ── Bypass caps ───────────────────────────────────────────────
        DrawCapacitor(cv, bx + 31, by + 212, 12, 22, Color.FromArgb("#1A1A44"));
        DrawCapacitor(cv, bx + 49, by + 215, 9, 16, Color.FromArgb("#1A3A1A"));

        // ── RESET button ──────────────────────────────────────────────
        DrawResetButton(cv, bx, by);

        // ── 16 MHz crystal + ICSP headers ─────────────────────────────
        DrawCrystal(cv, bx + 300, by + 205);
        DrawICSP(cv, bx + 360, by + 118);

        // ── 16U2 USB-serial ───────────────────────────────────────────
        cv.FillColor = Color.FromArgb("#111111");
        cv.FillRoundedRectangle(bx + 58, by + 92, 22, 22, 2);
        cv.FontColor = Color.FromArgb("#58A6FF"); cv.FontSize = 4;
        cv.DrawString("16U2", bx + 58, by + 92, 22, 22,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ── ATmega2560 chip ───────────────────────────────────────────
        DrawMegaChip(cv, bx + 190, by + 118, 64);

        // ── Indicator LEDs ────────────────────────────────────────────
        bool d13 = Model.PinStates.TryGetValue("D13", out var ps) && ps == PinState.High;
        // L reads D13 High from PinStates as on the UNO; TX and RX are always dark and ON follows
        // PowerLedOn.
        DrawSingleLed(cv, bx + 110, by + 30, 5,
            Color.FromArgb("#FFAA00"), Color.FromArgb("#553300"), d13,  "L",   true);
        DrawSingleLed(cv, bx + 110, by + 44, 4.5f,
            Color.FromArgb("#22CC00"), Color.FromArgb("#003300"), false, "TX",  true);
        DrawSingleLed(cv, bx + 110, by + 58, 4.5f,
            Color.FromArgb("#DDAA00"), Color.FromArgb("#333000"), false, "RX",  true);
        DrawSingleLed(cv, bx + 140, by + 44, 5,
            Color.FromArgb("#22DD22"), Color.FromArgb("#003800"), PowerLedOn, "ON", true);

        // Label
        cv.FontColor = Color.FromArgb("#DDEEFF"); cv.FontSize = 13;
        cv.DrawString("MEGA 2560", bx + 150, by + 30, 140, 20,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontColor = Color.FromArgb("#88AEDD"); cv.FontSize = 4.5f;
        cv.DrawString("Rev3", bx + 150, by + 50, 140, 8,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ── Mount holes ──────────────────────────────────────────────
        foreach (var (hx, hy) in new[] {
            (bx + 8, by + 8), (bx + 8, by + H - 8),
            (bx + 395, by + 8), (bx + 395, by + H - 8),
        })
        {
            // Mount holes sit at x 8 and 395 and at y 8 and H − 8; 395 stays left of the right
            // header shell at 420.
            cv.FillColor = Color.FromArgb("#C8A000");
            cv.FillEllipse(hx - 7, hy - 7, 14, 14);
            cv.FillColor = Color.FromArgb("#060A10");
            cv.FillEllipse(hx - 4, hy - 4, 8, 8);
        }

        // ── Headers: top row 24 pins + right block ───────────────────
        cv.FillColor = Color.FromArgb("#0C0C0C");
        // The top shells are 2–258 around D13–D0 (pins at 10–250) and 266–394 around D14–D21
        // (274–386).
        cv.FillRoundedRectangle(bx + 2,            by - 10, 256, 12, 2);   // D0..D13
        cv.FillRoundedRectangle(bx + MegaCommX0 - 8, by - 10, 128, 12, 2); // D14..D21
        for (int i = 0; i < MegaTopPins; i++)
            DrawHeaderSlot(cv, bx + MegaTopX(i), by - 9);

        // Bottom header: POWER / ANALOG split.
        cv.FillColor = Color.FromArgb("#0C0C0C");
        // The bottom shells are 51–149 for power (55–145), 166–294 for A0–A7 (170–282) and 302–430
        // for A8–A15 (306–418).
        cv.FillRoundedRectangle(bx + 51,    by + H - 2, 98,  12, 2);
        cv.FillRoundedRectangle(bx + 166,   by + H - 2, 128, 12, 2);
        cv.FillRoundedRectangle(bx + 302,   by + H - 2, 128, 12, 2);
        for (int i = 0; i < MegaBottomPins; i++)
            DrawHeaderSlot(cv, bx + MegaBottomX(i), by + H - 1);

        // Right header shell
        cv.FillColor = Color.FromArgb("#0C0C0C");
        // The header shell runs from y 21 and is 266 tall, ending at 287, so it encloses D22 at 30
        // and D53 at 278; x 420–454 spans both columns.
        cv.FillRoundedRectangle(bx + MegaHdrInnerX - 8, by + MegaHdrY0 - 9,
            34, 266, 2);

        // Group color marks
        cv.FontColor = Color.FromArgb("#AACCEE").WithAlpha(.85f); cv.FontSize = 5;
        cv.DrawString("DIGITAL (PWM ~)", bx + 10, by + 5, 256, 9,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.DrawString("COMMUNICATION", bx + MegaCommX0 - 8, by + 5, 128, 9,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontColor = Color.FromArgb("#F0883E"); cv.FontSize = 5.5f;
        cv.DrawString("POWER", bx + 52, by + H - 14, 94, 10,
            HorizontalAlignment.Left, VerticalAlignment.Center);
        cv.FontColor = Color.FromArgb("#79C0FF");
        // ANALOG IN is centred across 250 units from 167, spanning both analog shells.
        cv.DrawString("ANALOG IN", bx + 167, by + H - 14, 250, 10,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontColor = Color.FromArgb("#AACCEE").WithAlpha(.85f); cv.FontSize = 5;
        cv.DrawString("DIGITAL", bx + MegaHdrInnerX - 50, by + 8, 50, 9,
            HorizontalAlignment.Right, VerticalAlignment.Center);

        // ── Pin stubs & labels ───────────────────────────────────────
        for (int i = 0; i < Pins.Count; i++)
        {
            // The index picks the drawing: top stubs, then bottom stubs, then square header pads
            // whose column comes from the parity of the header index.
            if (i < MegaTopPins) DrawPinStub(cv, Pins[i], top: true);
            else if (i < MegaTopPins + MegaBottomPins)
                DrawPinStub(cv, Pins[i], top: false);
            else DrawMegaHeaderPin(cv, Pins[i],
                outer: ((i - MegaTopPins - MegaBottomPins) & 1) == 1);
        }
    }

    private static void DrawHeaderSlot(ICanvas cv, float px, float y)
    {
        // A 7 × 10 dark socket with a 3 × 8 gold contact centred on px; y is the socket's top.
        cv.FillColor = Color.FromArgb("#181818");
        cv.FillRoundedRectangle(px - 3.5f, y, 7, 10, 1);
        cv.FillColor = Color.FromArgb("#B89010");
        cv.FillRoundedRectangle(px - 1.5f, y, 3, 8, 0);
    }

    private static void DrawMegaHeaderPin(ICanvas cv, PinPoint pin, bool outer)
    {
        cv.FillColor = Color.FromArgb("#181818");
        // A 10 × 10 pad centred on the pin point with a 4 × 4 contact; unlike edge pins, there is
        // no stub.
        cv.FillRoundedRectangle(pin.CanvasX - 5, pin.CanvasY - 5, 10, 10, 1);
        cv.FillColor = Color.FromArgb("#C8A000");
        cv.FillRoundedRectangle(pin.CanvasX - 2, pin.CanvasY - 2, 4, 4, .5f);
        cv.FontColor = Color.FromArgb("#8B949E"); cv.FontSize = 5.5f;
        // Drops the first character, so D37 shows as 37. Outer pins are labelled to the right from
        // x + 6, and inner pins right-aligned to end at x − 6.
        var num = pin.PinName[1..];   // strip 'D' prefix
        if (outer)
            cv.DrawString(num, pin.CanvasX + 6, pin.CanvasY - 5, 14, 10,
                HorizontalAlignment.Left, VerticalAlignment.Center);
        else
            cv.DrawString(num, pin.CanvasX - 20, pin.CanvasY - 5, 14, 10,
                HorizontalAlignment.Right, VerticalAlignment.Center);
        if (pin.IsConnected)
        {
            cv.FillColor = Color.FromArgb("#3FB950");
            cv.FillEllipse(pin.CanvasX - 4, pin.CanvasY - 4, 8, 8);
        }
        // The hover ring is 18 wide, smaller than the 22 used for edge pins, matching the 18-unit
        // gap between the two columns.
        if (pin.IsHovered)
        {
            cv.StrokeColor = Colors.White; cv.StrokeSize = 2f;
            cv.DrawEllipse(pin.CanvasX - 9, pin.CanvasY - 9, 18, 18);
        }
    }

    private static void DrawMegaChip(ICanvas cv, float x, float y, float s)
    {
        cv.StrokeColor = Color.FromArgb("#B89010"); cv.StrokeSize = 1f;
        // For s = 64 the lead pitch is 56 / 13 ≈ 4.31, so 14 leads per side run from 4 to 60, 4 in
        // from each corner, with all four sides drawn in one loop.
        float pitch = (s - 8) / 13;
        for (int i = 0; i < 14; i++)
        {
            float px = 4 + i * pitch;
            cv.DrawLine(x + px, y - 4, x + px, y);
            cv.DrawLine(x + px, y + s, x + px, y + s + 4);
            cv.DrawLine(x - 4, y + px, x, y + px);
            cv.DrawLine(x + s, y + px, x + s + 4, y + px);
        }
        // Die
        cv.FillColor = Color.FromArgb("#111111");
        cv.FillRoundedRectangle(x, y, s, s, 2);
        cv.FillColor = Color.FromArgb("#1E1E1E");
        cv.FillRoundedRectangle(x + 3, y + 3, s - 6, 14, 1);
        cv.FillColor = Color.FromArgb("#2A2A2A");
        cv.FillEllipse(x + 4, y + s - 10, 5, 5);      // corner dot

        cv.FontColor = Color.FromArgb("#58A6FF"); cv.FontSize = 6;
        cv.DrawString("ATMEGA",   x, y + s / 2 - 10, s, 9, HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.DrawString("2560",     x, y + s / 2,      s, 9, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    // =========================================================================
    //  Arduino NANO (ATmega328P chip + dual pad rows + mini-USB)
    // =========================================================================
    private void BuildNanoPins()
    {
        // Local lookup by exact name; First throws if the model lacks any D or A pin named below.
        Pin P(string name) => Model.Pins.First(p => p.Name == name);
        Pins.Clear();

        // Top row, left to right, 15 entries; AREF gets a new Pin, and the fixed pins come from
        // VCC33, VCC5V, RST, GND and VIN.
        var top = new[] {
            ("D13",  PinRole.Digital, P("D13")),
            ("3.3V", PinRole.Power,   Model.VCC33),
            ("AREF", PinRole.Digital, new Pin("AREF", PinType.Digital)),
            ("A0",   PinRole.Analog,  P("A0")),
            ("A1",   PinRole.Analog,  P("A1")),
            ("A2",   PinRole.Analog,  P("A2")),
            ("A3",   PinRole.Analog,  P("A3")),
            ("A4",   PinRole.Analog,  P("A4")),
            ("A5",   PinRole.Analog,  P("A5")),
            ("A6",   PinRole.Analog,  P("A6")),
            ("A7",   PinRole.Analog,  P("A7")),
            ("5V",   PinRole.Power,   Model.VCC5V),
            ("RST",  PinRole.Digital, Model.RST),
            ("GND",  PinRole.Ground,  Model.GND),
            ("VIN",  PinRole.Power,   Model.VIN),
        };
        // Bottom row, 15 entries; GND here maps to GND2, and RST reuses Model.RST, so both RST
        // pads share one model pin.
        var bottom = new[] {
            ("D12",  PinRole.Digital, P("D12")),
            ("D11",  PinRole.Digital, P("D11")),
            ("D10",  PinRole.Digital, P("D10")),
            ("D9",   PinRole.Digital, P("D9")),
            ("D8",   PinRole.Digital, P("D8")),
            ("D7",   PinRole.Digital, P("D7")),
            ("D6",   PinRole.Digital, P("D6")),
            ("D5",   PinRole.Digital, P("D5")),
            ("D4",   PinRole.Digital, P("D4")),
            ("D3",   PinRole.Digital, P("D3")),
            ("D2",   PinRole.Digital, P("D2")),
            ("GND",  PinRole.Ground,  Model.GND2),
            ("RST",  PinRole.Digital, Model.RST),
            ("D0",   PinRole.Digital, P("D0")),
            ("D1",   PinRole.Digital, P("D1")),
        };

        // Top entries go in first, so index order gives the 15/15 split that
        // UpdateNanoPinPositions uses.
        foreach (var (name, role, modelPin) in top)
            Pins.Add(new PinPoint { PinName = name, Role = role, ModelPin = modelPin });
        foreach (var (name, role, modelPin) in bottom)
            Pins.Add(new PinPoint { PinName = name, Role = role, ModelPin = modelPin });

        UpdateNanoPinPositions();
    }

    private void UpdateNanoPinPositions()
    {
        // Pins 0-14 sit on the top header (y = Y), pins 15-29 on the
        // bottom header (y = Y + H).  x starts inside the left edge and
        // steps by one header pitch.
        for (int i = 0; i < Pins.Count; i++)
        {
            bool isTop = i < NanoRowPins;
            int  col   = isTop ? i : i - NanoRowPins;
            Pins[i].CanvasX    = X + NanoPinX0 + col * NanoPinGap;
            Pins[i].CanvasY    = isTop ? Y : Y + H;
            // For example, D13 (index 0) sits at (X + 18, Y), VIN (index 14) at X + 242, and D12
            // (index 15) at (X + 18, Y + 100).
            Pins[i].WireExitDY = isTop ? -28 : 28;
        }
    }

    /// <summary>
    /// Same x as the realistic layout; y moves to the schematic box edges at Y + 15 and Y + 85, and
    /// the exits become ±30.
    /// </summary>
    private void ApplyNanoSchematicPinPositions()
    {
        for (int i = 0; i < Pins.Count; i++)
        {
            bool isTop = i < NanoRowPins;
            int  col   = isTop ? i : i - NanoRowPins;
            Pins[i].CanvasX    = X + NanoPinX0 + col * NanoPinGap;
            Pins[i].CanvasY    = isTop ? Y + H * 0.15f : Y + H * 0.85f;
            Pins[i].WireExitDY = isTop ? -30 : MegaHdrY0;
        }
    }

    private void DrawNanoSchematic(ICanvas cv)
    {
        // Same box geometry as the ESP32 schematic: 15% to 85% of H, 8 in from each side.
        float rx = X + 8, ry = Y + H * .15f;
        float rw = W - 16, rh = H * .70f;
        cv.FillColor   = Colors.White;
        cv.StrokeColor = Colors.Black; cv.StrokeSize = 1.5f;
        cv.FillRectangle(rx, ry, rw, rh);
        cv.DrawRectangle(rx, ry, rw, rh);
        cv.FontColor = Colors.Black; cv.FontSize = 9;
        cv.DrawString("NANO", rx, ry, rw, rh,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        cv.StrokeSize = 1;
        foreach (var p in Pins)
        {
            // The row is read from CanvasY against Y + H / 2; with the schematic rows at Y + 15
            // and Y + 85, top pins fall above it.
            bool top = p.CanvasY < Y + H / 2;
            cv.FillColor = SchematicPinColor(p.Role);
            cv.FillEllipse(p.CanvasX - 3.5f, p.CanvasY - 3.5f, 7, 7);
            if (p.IsHovered)
            {
                cv.StrokeColor = Color.FromArgb("#0066CC"); cv.StrokeSize = 2f;
                cv.DrawEllipse(p.CanvasX - 10, p.CanvasY - 10, 20, 20);
                cv.StrokeSize = 1;
            }
            cv.FontColor = Color.FromArgb("#222222"); cv.FontSize = 5.5f;
            // Labels go inside the box, in a 16-wide box centred on the pin x.
            cv.DrawString(p.PinName, p.CanvasX - 8, top ? ry + 4 : ry + rh - 12, 16, 8,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }

    private void DrawNano(ICanvas cv)
    {
        float bx = X, by = Y;

        // ── PCB ────────────────────────────────────────────────────────
        cv.FillColor = Color.FromArgb("#030608");
        cv.FillRoundedRectangle(bx + 5, by + 5, W, H, 6);
        cv.FillColor = Color.FromArgb("#0D5FAF");
        cv.FillRoundedRectangle(bx, by, W, H, 6);
        cv.FillColor = Color.FromArgb("#1268B8");
        // A lighter upper 42%, then a deck spanning x 30–246 and y 24–76, which keeps clear of the
        // pad rows at y 9 and 91.
        cv.FillRoundedRectangle(bx, by, W, H * .42f, 6);
        cv.FillColor = Color.FromArgb("#0A52A0");
        cv.FillRoundedRectangle(bx + 30, by + 24, W - 44, H - 48, 3);
        cv.StrokeColor = Color.FromArgb("#1A72C8");
        cv.StrokeSize = 0.8f;
        cv.StrokeDashPattern = new float[] { 4, 8 };
        cv.DrawRoundedRectangle(bx + 3, by + 3, W - 6, H - 6, 5);
        cv.StrokeDashPattern = null;

        // ── Edge-castellation pads (15 per row) ────────────────────────
        for (int i = 0; i < NanoRowPins; i++)
        {
            // Pads at y 9 and H − 9 line up with the pin columns from 18 to 242.
            float px = bx + NanoPinX0 + i * NanoPinGap;
            DrawNanoPad(cv, px, by + 9);
            DrawNanoPad(cv, px, by + H - 9);
        }

        // ── Mini-USB connector (left edge) ─────────────────────────────
        DrawNanoMiniUsb(cv, bx, by);

        // ── LED cluster + labels ──────────────────────────────────────
        bool onD13 = Model.PinStates.TryGetValue("D13", out var dst) && dst == PinState.High;
        // L reads D13 High from PinStates, PWR follows PowerLedOn, and TX and RX are always off;
        // the LEDs step 12 down from y 34.
        DrawSingleLed(cv, bx + 44, by + 34, 3.5f,
            Color.FromArgb("#FFAA00"), Color.FromArgb("#553300"), onD13, "L", true);
        DrawSingleLed(cv, bx + 44, by + 46, 3.5f,
            Color.FromArgb("#22DD22"), Color.FromArgb("#003800"), PowerLedOn, "PWR", true);
        DrawSingleLed(cv, bx + 44, by + 58, 3f,
            Color.FromArgb("#22CC00"), Color.FromArgb("#003300"), false, "TX", true);
        DrawSingleLed(cv, bx + 44, by + 70, 3f,
            Color.FromArgb("#DDAA00"), Color.FromArgb("#333000"), false, "RX", true);

        // Brand labels
        cv.FontColor = Color.FromArgb("#DDEEFF"); cv.FontSize = 11;
        cv.DrawString("NANO", bx + 56, by + 34, 60, 16,
            HorizontalAlignment.Left, VerticalAlignment.Center);
        cv.FontColor = Color.FromArgb("#88AEDD"); cv.FontSize = 4.5f;
        cv.DrawString("V3.0", bx + 56, by + 50, 40, 8,
            HorizontalAlignment.Left, VerticalAlignment.Center);

        // ── Push button (tactile) ──────────────────────────────────────
        DrawNanoResetButton(cv, bx + 118, by + 38);

        // ── Crystal ────────────────────────────────────────────────────
        cv.FillColor = Color.FromArgb("#A08610");
        cv.FillRoundedRectangle(bx + 116, by + 64, 22, 8, 4);
        cv.FillColor = Color.FromArgb("#D0AA22");
        cv.FillRoundedRectangle(bx + 117, by + 65, 20, 3, 2);

        // ── ATmega328P, TQFP-32 package as on the real Nano ───────────
        DrawNanoTqfp(cv, bx + 164, by + 33, 34);

        // ── ICSP header ───────────────────────────────────────────────
        DrawNanoIcsp(cv, bx + W - 34, by + 36);

        // ── Header connectors (2 × 15) ─────────────────────────────────
        float hx  = bx + NanoPinX0 - 5, hw  = NanoW - 26;
        // The strips run from x 13, 234 long to 247, covering pins 18 to 242 with their 3.5 socket
        // half-width inside.
        cv.FillColor = Color.FromArgb("#0C0C0C");
        cv.FillRoundedRectangle(hx, by - 10, hw, 12, 2);
        cv.FillRoundedRectangle(hx, by + H - 2, hw, 12, 2);
        for (int i = 0; i < NanoRowPins; i++)
        {
            float px = bx + NanoPinX0 + i * NanoPinGap;
            cv.FillColor = Color.FromArgb("#181818");
            cv.FillRoundedRectangle(px - 3.5f, by - 9, 7, 10, 1);
            cv.FillRoundedRectangle(px - 3.5f, by + H - 1, 7, 10, 1);
            cv.FillColor = Color.FromArgb("#B89010");
            cv.FillRoundedRectangle(px - 1.5f, by - 9, 3, 8, 0);
            cv.FillRoundedRectangle(px - 1.5f, by + H, 3, 8, 0);
        }

        // ── Analog-only marker ───────────────────────────────────────
        DrawNanoAnalogOnlyMark(cv);

        // ── Pin rows (stubs, labels, hover rings) ────────────────────
        DrawPinRow(cv);
    }

    /// <summary>
    /// A 7-wide gold ring with a dark 3-wide hole; the ESP32 pad rows use it too.
    /// </summary>
    private static void DrawNanoPad(ICanvas cv, float cx, float cy)
    {
        cv.FillColor = Color.FromArgb("#C8A000");
        cv.FillEllipse(cx - 3.5f, cy - 3.5f, 7, 7);
        cv.FillColor = Color.FromArgb("#0A1117");
        cv.FillEllipse(cx - 1.5f, cy - 1.5f, 3, 3);
    }

    private static void DrawNanoMiniUsb(ICanvas cv, float bx, float by)
    {
        // uy = by + 35 and uh 30 centre the connector on y 50, half of NanoH; it overhangs the
        // left edge by 16.
        float ux = bx - 16, uy = by + 50 - PowerGap;
        float uw = 24, uh = MegaHdrY0;
        cv.FillColor = Color.FromArgb("#9C9C9C");
        cv.FillRoundedRectangle(ux, uy, uw, uh, 3);
        cv.FillColor = Color.FromArgb("#C4C4C4");
        cv.FillRoundedRectangle(ux + 1, uy + 1, uw - 2, 8, 2);
        cv.FillColor = Color.FromArgb("#080808");
        cv.FillRoundedRectangle(ux + 2, uy + 7, 9, 16, 2);
        cv.FillColor = Color.FromArgb("#1F1F1F");
        cv.FillRoundedRectangle(ux + 4, uy + 10, 5, 10, 1);
        cv.FillColor = Color.FromArgb("#C8A000");
        // Two solder tabs on the board at bx + 2, near the shell's top and bottom.
        cv.FillRoundedRectangle(bx + 2, uy + 3, 6, 5, 1);
        cv.FillRoundedRectangle(bx + 2, uy + uh - 8, 6, 5, 1);
    }

    private static void DrawNanoResetButton(ICanvas cv, float x, float y)
    {
        cv.FillColor = Color.FromArgb("#0E4E96");
        // A 22 × 22 blue base around an 18 × 18 light body, with the label 1 below it.
        cv.FillRoundedRectangle(x - 2, y - 2, 22, 22, 3);
        cv.FillColor = Color.FromArgb("#D8D8D8");
        cv.FillRoundedRectangle(x, y, 18, 18, 2);
        cv.FillColor = Color.FromArgb("#F2F2F2");
        cv.FillEllipse(x + 4, y + 4, 10, 10);
        cv.FontColor = Color.FromArgb("#BB4422"); cv.FontSize = 4.5f;
        cv.DrawString("RESET", x - 4, y + 18 + 1, 26, 7,
            HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    private static void DrawNanoTqfp(ICanvas cv, float x, float y, float s)
    {
        // TQFP-32: leads on all four sides, flat square package.
        cv.StrokeColor = Color.FromArgb("#B89010"); cv.StrokeSize = 1.2f;
        // For s = 34 the pitch is 26 / 7 ≈ 3.71: 8 leads per side from 4 to 30, 32 in all.
        float pitch = (s - 8) / 7;
        for (int i = 0; i < 8; i++)
        {
            float px = 4 + i * pitch;
            cv.DrawLine(x + px, y - 4, x + px, y);
            cv.DrawLine(x + px, y + s, x + px, y + s + 4);
            cv.DrawLine(x - 4, y + px, x, y + px);
            cv.DrawLine(x + s, y + px, x + s + 4, y + px);
        }
        // Die
        cv.FillColor = Color.FromArgb("#111111");
        cv.FillRoundedRectangle(x, y, s, s, 2);
        cv.FillColor = Color.FromArgb("#1E1E1E");
        cv.FillRoundedRectangle(x + 2, y + 2, s - 4, 9, 1);
        cv.FillColor = Color.FromArgb("#2A2A2A");
        cv.FillEllipse(x + 3, y + s - 8, 4, 4);

        cv.FontColor = Color.FromArgb("#58A6FF"); cv.FontSize = 5;
        cv.DrawString("ATMEGA", x, y + s / 2 - 8, s, 8,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.DrawString("328P", x, y + s / 2, s, 8,
            HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    private static void DrawNanoIcsp(ICanvas cv, float x, float y)
    {
        // 6-pin header, 3 rows of 2.
        cv.FillColor = Color.FromArgb("#0C0C0C");
        cv.FillRoundedRectangle(x, y, 18, 26, 2);
        // 3 rows × 2 columns at a pitch of 8 from an inset of 2, using 16 of 18 units of width and
        // 24 of 26 of height.
        for (int r = 0; r < 3; r++)
        for (int c = 0; c < 2; c++)
        {
            float px = x + 2 + c * 8, py = y + 2 + r * 8;
            cv.FillColor = Color.FromArgb("#C8A000");
            cv.FillRoundedRectangle(px, py, 6, 6, 1);
            cv.FillColor = Color.FromArgb("#111111");
            cv.FillEllipse(px + 1.5f, py + 1.5f, 3, 3);
        }
        cv.FontColor = Color.FromArgb("#4A7ABB"); cv.FontSize = 4.5f;
        cv.DrawString("ICSP", x - 4, y + 27, 26, 8,
            HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    private void DrawNanoAnalogOnlyMark(ICanvas cv)
    {
        var p6 = Pins.FirstOrDefault(p => p.PinName == "A6");
        var p7 = Pins.FirstOrDefault(p => p.PinName == "A7");
        // A6 and A7 are top columns 9 and 10, so the box spans X + 155 to X + 185 (30 wide) and is
        // 15 tall from Y + 2; if either pin is absent, nothing is drawn.
        if (p6 == null || p7 == null) return;
        float lx = p6.CanvasX - 7, rx2 = p7.CanvasX + 7;
        float ty = Y + 2;
        cv.StrokeColor = Color.FromArgb("#79C0FF"); cv.StrokeSize = 1f;
        cv.StrokeDashPattern = new float[] { 2, 2 };
        cv.DrawRoundedRectangle(lx, ty, rx2 - lx, PowerGap, 2);
        cv.StrokeDashPattern = null;
        cv.FontColor = Color.FromArgb("#79C0FF"); cv.FontSize = 4.5f;
        // The caption box is widened by 4 on each side to 38 units, centred under the dashed box.
        cv.DrawString("IN ONLY", lx - 4, ty + PowerGap, rx2 - lx + 8, 7,
            HorizontalAlignment.Center, VerticalAlignment.Center);
    }
}
