/*
 * Renders a drag-and-drop robot builder onto a MAUI ICanvas: a chassis area above a fixed-height
 * two-row palette of component tiles, drawn either as a flat top view with slot rings or as a
 * rotatable perspective 3D model. Draw reads public state that the hosting view sets between
 * redraws: drag type, ghost position, hovered and snapping slot, pulse phase and view angles.
 * Config supplies chassis size, colors and slot contents. The hit-test methods recompute the
 * layout from the canvas size through ChassisMetricsFor, RowTileW and SlotScreenPos, the same
 * helpers drawing uses, so drawn positions and hit areas match; slot hit-testing always follows
 * the flat layout. In 3D mode, depth-keyed draw closures are collected, sorted and run, and
 * decorations are then painted directly over them.
 */
using Microsoft.Maui.Graphics;
using CylaRex.Models.Robot;

namespace CylaRex.Canvas.Robot;

/// <summary>
/// Tinkercad-style drag-and-drop robot builder canvas.
/// Shows chassis, component slots, and a palette of draggable LEGO-style tiles.
/// </summary>
public class LegoBuilderDrawable : IDrawable
{
    /// <summary>
    /// Elevation range in radians, from about 17.2° up to straight down. The ViewElevation setter
    /// does not clamp to it; Draw3DMode reads MinElevation only as the start of its perspective
    /// ramp.
    /// </summary>
    public const float MinElevation = 0.3f;
    public const float MaxElevation = 1.5707964f;

    /// <summary>
    /// Read live by every draw and hit-test, so a replaced or mutated config shows on the next
    /// redraw. ChassisWidth and ChassisLength are divisors in both scale computations, so they must
    /// be nonzero.
    /// </summary>
    public RobotConfig Config { get; set; } = new();

    // ── Interaction state ─────────────────────────────────────────────
    /// <summary>Type of item currently being dragged: "IR" | "Ultrasonic" | "Delete" | null</summary>
    public string? DraggingType { get; set; }

    /// <summary>Screen position of the ghost cursor while dragging.</summary>
    public PointF GhostPosition { get; set; }

    /// <summary>The slot currently hovered during a drag, for snap highlight.</summary>
    public SlotPosition? HoveredSlot { get; set; }

    /// <summary>Animation phase 0..1 used for pulse effects.</summary>
    public float PulsePhase { get; set; }

    /// <summary>Slot being snapped (non-null while snap-scale animation is playing).</summary>
    public SlotPosition? SnappingSlot { get; set; }

    /// <summary>Snap-dance scale factor (1.0 = normal, rises to ~1.35 then bounces back).</summary>
    public float SnapScale { get; set; } = 1f;

    // ── 3D view state ─────────────────────────────────────────────────
    public bool Is3DMode { get; set; }

    /// <summary>Azimuth rotation in radians.</summary>
    public float ViewAzimuth { get; set; } = 0.62831855f; // π/5

    /// <summary>Elevation angle in radians (0=flat, MaxElevation=nearly top-down).</summary>
    public float ViewElevation { get; set; } = 1.1938052f; // 68.4°
    // MinElevation (0.3 rad) ≈ 17.2°; MaxElevation (π/2 rad) = 90° straight down.

    // ── Palette layout constants ─────────────────────────────────────
    // Two rows: structural tiles on top, sensor tiles below.
    private const float TileW = 80;          // default; actual width computed per-row to fit screen
    /// <summary>
    /// Shared by the drawing and hit-testing of both palette rows; the row-2 offset in
    /// HitTestPalette is built from it, so changing it moves both together.
    /// </summary>
    private const float TileH = 68;           // slightly taller for two lines
    private const float TileGap = 10;
    private const float TileRadius = 13;
    /// <summary>
    /// Public so the host can treat the bottom strip as palette; the chassis area is the canvas
    /// height minus this value in both 2D and 3D layouts.
    /// </summary>
    public const float PaletteH = 205;        // two-row palette height

    /// <summary>
    /// Order fixes left-to-right tile position. Type is what HitTestPalette returns and what
    /// DrawLegoPiece switches on; Label is only printed under the tile.
    /// </summary>
    private static readonly (string Type, string Label)[] StructuralTiles =
    {
        ("DcMotor",       "محرك"),
        ("ArduinoL298N",  "أردوينو"),
        ("CasterWheel",   "عجلة")
    };

    /// <summary>
    /// "Delete" is not a part: DrawPaletteTile gives it red styling and DrawSlot draws a red ring
    /// over a filled slot while it is dragged.
    /// </summary>
    private static readonly (string Type, string Label)[] SensorTiles =
    {
        ("IR",        "IR"),
        ("Ultrasonic","Sonic"),
        ("QTR8",      "QTR-8"),
        ("Delete",    "مسح")
    };

    // ── Color helpers ─────────────────────────────────────────────────

    private static Color Rgba(byte r, byte g, byte b, byte a) =>
        new Color(r / 255f, g / 255f, b / 255f, a / 255f);

    /// <summary>
    /// Adds the same amount to each RGB channel and clamps to 0..1, keeping alpha; e.g. a red
    /// channel of 42/255 ≈ 0.165 shifted by +0.08 becomes ≈ 0.245, while 0.98 + 0.08 clamps to 1.
    /// </summary>
    private static Color Shift(Color c, float amount) =>
        new Color(Math.Clamp(c.Red + amount, 0f, 1f),
                  Math.Clamp(c.Green + amount, 0f, 1f),
                  Math.Clamp(c.Blue + amount, 0f, 1f),
                  c.Alpha);

    /// <summary>
    /// Falls back to a fixed hex color when the config has none; the string is parsed by
    /// Color.FromArgb on every call.
    /// </summary>
    private Color GetChassisColor() => Color.FromArgb(Config.ChassisColorHex ?? "#2A3A5A");

    private Color GetWheelColor() => Color.FromArgb(Config.WheelColorHex ?? "#2A2A2A");

    /// <summary>
    /// The five front positions; 3D mode uses this to choose which slots get sensors on the front
    /// face and sensor wires.
    /// </summary>
    private static bool IsFrontSlot(SlotPosition pos) =>
        pos is SlotPosition.FrontFarLeft or SlotPosition.FrontLeft or SlotPosition.FrontCenter
            or SlotPosition.FrontRight or SlotPosition.FrontFarRight;

    /// <summary>
    /// The four structural positions; 2D mode enlarges their empty rings and 3D mode draws
    /// empty-ring markers only for these.
    /// </summary>
    private static bool IsStructuralSlot(SlotPosition pos) =>
        pos is SlotPosition.LeftWheel or SlotPosition.RightWheel or SlotPosition.Top or SlotPosition.Caster;

    /// <summary>Draws the LEGO chassis, slots, and the draggable palette strip at the bottom.</summary>
    public void Draw(ICanvas cv, RectF dirty)
    {
        // Layout is derived from dirty.Width and dirty.Height, the same way the hit-tests derive
        // it from the canvas size, so the two agree when the whole canvas is passed as dirty.
        var (chassisCX, chassisCY, scale) = ChassisMetrics(dirty);

        // Only the chassis area switches with the mode; Draw3DMode computes its own center and
        // scale instead of using the 2D metrics passed in.
        if (Is3DMode)
            Draw3DMode(cv, dirty, chassisCX, chassisCY);
        else
            DrawChassis(cv, chassisCX, chassisCY, scale);

        // Painted after the chassis so it covers anything that spills into the bottom strip.
        DrawPalette(cv, dirty);

        // Drawn last so the ghost is topmost; in 3D mode no ghost is shown even while DraggingType
        // is set.
        if (DraggingType != null && !Is3DMode)
            DrawGhost(cv);
    }

    // ── Chassis with slots ────────────────────────────────────────────

    private void DrawChassis(ICanvas cv, float cx, float cy, float scale)
    {
        // Half extents in screen pixels: half the config size times the scale, e.g. width 20 at
        // scale 7.6 gives cw = 76.
        float cw = Config.ChassisWidth / 2f * scale;
        float ch = Config.ChassisLength / 2f * scale;

        // Fixed slots are rendered as built-in visuals (wheels, boards, caster) rather than as
        // droppable rings.
        bool leftFixed  = SlotIsFixed(SlotPosition.LeftWheel);
        bool rightFixed = SlotIsFixed(SlotPosition.RightWheel);
        bool botFixed   = SlotIsFixed(SlotPosition.Top);
        bool casterFixed= SlotIsFixed(SlotPosition.Caster);
        // True when no slot sits at the Caster position, including an empty slot list; the caster
        // visual is then drawn anyway.
        bool allFourSensorsFit = Config.Slots.All(s => s.Position != SlotPosition.Caster);

        // Chassis color (apply config preset)
        var baseColor = GetChassisColor();
        // Shaded variants of the chassis color
        var _shift = (float amount, Color c) => Shift(c, amount);
        // Shaded variants of the config color: darker for the thickness layer and engraving,
        // lighter for the gloss strip and border.
        var chassisShadow   = _shift(-0.06f, baseColor);
        var chassisLight    = _shift( 0.08f, baseColor);
        var chassisEdge     = _shift( 0.12f, baseColor);
        var chassisShadowEdge = _shift(-0.08f, baseColor);

        // Build silhouette depending on chassis shape
        string shape = Config.ChassisShape ?? "car";

        // Pitch is fixed in pixels, so a larger chassis gets more grid lines rather than wider
        // spacing.
        const float gridSpacing = 14f; // 2D grid pitch (design px)
        const float ed = 0.5f;          // engraving line weight

        // Soft shadow — slightly bigger silhouette offset down-right
        float shadowCorner = shape == "tank" ? 4 : (shape == "round" ? cw : 14);
        // Three stacked fills draw the body: the shadow offset (+4, +6), the thickness base offset
        // (+2, +3), then the top surface at the true position, so only a rim of each lower layer
        // stays visible.
        cv.FillColor = Color.FromArgb("#0A0E14");
        if (shape == "round")
            cv.FillEllipse(cx - cw + 4, cy - ch + 6, cw * 2, ch * 2);
        else
            cv.FillRoundedRectangle(cx - cw + 4, cy - ch + 6, cw * 2, ch * 2, shadowCorner);

        // 3D "thickness" base in chassisShadow tone offset down-left
        cv.FillColor = chassisShadow;
        if (shape == "round")
            cv.FillEllipse(cx - cw + 2, cy - ch + 3, cw * 2, ch * 2);
        else
            cv.FillRoundedRectangle(cx - cw + 2, cy - ch + 3, cw * 2, ch * 2, shadowCorner);

        // Top surface
        cv.FillColor = baseColor;
        if (shape == "round")
            cv.FillEllipse(cx - cw, cy - ch, cw * 2, ch * 2);
        else
            cv.FillRoundedRectangle(cx - cw, cy - ch, cw * 2, ch * 2, shadowCorner);

        // Top gloss strip
        cv.FillColor = chassisLight;
        // Gloss strip 5 px tall along the top edge, inset 4 px per side on rectangular shapes; its
        // corner radius is capped at 3.
        if (shape == "round")
            cv.FillEllipse(cx - cw * 0.6f, cy - ch, cw * 1.2f, 5);
        else
            cv.FillRoundedRectangle(cx - cw + 4, cy - ch, cw * 2 - 8, 5, Math.Min(3f, shadowCorner));

        // Border
        cv.StrokeColor = chassisEdge;
        // Border stroke of the top surface, drawn after the gloss strip so the outline stays
        // unbroken.
        cv.StrokeSize  = 1.5f;
        if (shape == "round")
            cv.DrawEllipse(cx - cw, cy - ch, cw * 2, ch * 2);
        else
            cv.DrawRoundedRectangle(cx - cw, cy - ch, cw * 2, ch * 2, shadowCorner);

        // Grid engraving — light hairlines on the chassis surface
        cv.StrokeColor = chassisShadowEdge;
        cv.StrokeSize  = ed;
        float gs = gridSpacing;
        // Grid lines start one pitch inside the left and top edges and stop before the far edges;
        // for every shape they span the bounding rectangle, inset 2 px at the ends.
        for (float gx = cx - cw + gs; gx < cx + cw; gx += gs)
            cv.DrawLine(gx, cy - ch + 2, gx, cy + ch - 2);
        for (float gy = cy - ch + gs; gy < cy + ch; gy += gs)
            cv.DrawLine(cx - cw + 2, gy, cx + cw - 2, gy);

        // Wheel sizing scales with the chassis
        float tileW = Math.Max(10f, scale * 2.2f);
        // Wheel tiles scale with the chassis but never shrink below 10×24 px; at scale 10 they are
        // 22×45 px.
        float tileH = Math.Max(24f, scale * 4.5f);

        // Left wheel tile
        if (leftFixed)
            DrawWheelVisual(cv, cx - cw - tileW, cy - tileH / 2, tileW, tileH, "L");

        // Right wheel tile
        if (rightFixed)
            DrawWheelVisual(cv, cx + cw, cy - tileH / 2, tileW, tileH, "R");

        // Arduino tile
        if (botFixed)
        {
            // The board chip sits 14 px above center and the driver 8 px below; any Driver value
            // other than "BTS7960" is labelled L298N.
            DrawArduinoChip(cv, cx, cy - 14, Config.Nano ? "NANO" : "UNO");
            DrawL298N(cv, cx, cy + 8, Config.Driver == "BTS7960" ? "BTS" : "L298N");
        }

        // Caster visual tile
        if (casterFixed || allFourSensorsFit ||
            Config.Slots.Any(s => s.Position == SlotPosition.Caster && s.ComponentType == "CasterWheel"))
            DrawCasterVisual(cv, cx, cy + ch - 14);

        // Front indicator arrow
        cv.FillColor = Color.FromArgb("#58A6FF");
        // Filled triangle whose tip is 14 px beyond the front edge and whose base is 1 px inside
        // it; "FRONT" is printed 32 px above the edge.
        var arrow = new PathF();
        arrow.MoveTo(cx, cy - ch - 14);
        arrow.LineTo(cx - 11, cy - ch + 1);
        arrow.LineTo(cx + 11, cy - ch + 1);
        arrow.Close();
        cv.FillPath(arrow);
        cv.FontSize      = 10;
        cv.FontColor     = Color.FromArgb("#58A6FF");
        cv.DrawString("FRONT", cx - 28, cy - ch - 32, 56, 14, HorizontalAlignment.Center, VerticalAlignment.Center);

        // Non-fixed slots are drawn here, empty or filled.
        bool hasQtr = Config.HasQtr;
        // Fixed slots are skipped because they were drawn above as visuals; every other slot is
        // drawn as an empty ring or a placed piece.
        foreach (var slot in Config.Slots.Where(s => !s.IsFixed))
        {
            // In QTR8 mode, other sensor slots are hidden unless hovered during a drag
            if (hasQtr && RobotConfig.IsSensorSlot(slot.Position)
                       && slot.ComponentType != "QTR8"
                       && (HoveredSlot != slot.Position || DraggingType == null))
                continue;

            // Same position function the hit-tests use, so a drop lands where the ring is drawn.
            var (sx, sy) = SlotScreenPos(slot.Position, cx, cy, cw, ch, scale);
            // Hover highlight only while something is being dragged, so a stale HoveredSlot does
            // not light a ring.
            bool isHovered  = HoveredSlot == slot.Position && DraggingType != null;
            // SnapScale enlarges only the slot currently snapping; every other slot draws at scale
            // 1.
            float snapMul   = SnappingSlot == slot.Position ? SnapScale : 1f;
            DrawSlot(cv, sx, sy, slot, isHovered, snapMul);
        }
    }

    /// <summary>
    /// Draws a shadow copy offset by 2 px, the wheel body, tread lines every 5 px from 4 px below
    /// the top to 3 px above the bottom, then a 4 px highlight band along the top.
    /// </summary>
    private void DrawWheelVisual(ICanvas cv, float x, float y, float w, float h, string lbl)
    {
        var wc = GetWheelColor();
        cv.FillColor = Shift(wc, -0.06f);
        cv.FillRoundedRectangle(x + 2, y + 2, w, h, 4);
        cv.FillColor = wc;
        cv.FillRoundedRectangle(x, y, w, h, 4);
        // Stroke is set before the loop so each tread line uses the slightly darkened wheel color.
        cv.StrokeColor = Shift(wc, -0.04f);
        cv.StrokeSize  = 1.5f;
        // Tread pattern
        for (float ty = y + 4; ty < y + h - 3; ty += 5)
            cv.DrawLine(x + 2, ty, x + w - 2, ty);
        cv.FillColor = Shift(wc, 0.1f);
        cv.FillRoundedRectangle(x + 1, y + 1, w - 2, 4, 2);
    }

    /// <summary>
    /// Fixed 36×16 px board; y = cy − 9 places it from cy − 9 to cy + 7, one pixel above true
    /// centering.
    /// </summary>
    private static void DrawArduinoChip(ICanvas cv, float cx, float cy, string label = "UNO")
    {
        float w = 36, h = 16;
        float x = cx - w / 2, y = cy - 9;

        // Shadow
        cv.FillColor = Color.FromArgb("#0A1520");
        cv.FillRoundedRectangle(x + 2, y + 2, w, h, 4);

        // Board body
        cv.FillColor = Color.FromArgb("#1A4A1A");
        cv.FillRoundedRectangle(x, y, w, h, 4);
        cv.StrokeColor = Color.FromArgb("#2A6A2A");
        cv.StrokeSize  = 1;
        cv.DrawRoundedRectangle(x, y, w, h, 4);

        // Pin headers
        cv.FillColor = Color.FromArgb("#C0A020");
        // Four header dots per side, 4 px apart, drawn just outside the left and right board
        // edges.
        for (int i = 0; i < 4; i++)
        {
            cv.FillEllipse(x - 3, y + 2 + i * 4, 3, 3); // left header
            cv.FillEllipse(x + w, y + 2 + i * 4, 3, 3);  // right header
        }

        // Label
        cv.FontSize  = 7;
        cv.FontColor = Colors.White;
        cv.DrawString(label, x, y, w, h, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    /// <summary>
    /// Fixed 26×11 px box spanning cy − 6 to cy + 5 with a 6 pt label.
    /// </summary>
    private static void DrawL298N(ICanvas cv, float cx, float cy, string label = "L298N")
    {
        float w = 26, h = 11;
        float x = cx - w / 2, y = cy - 6;
        cv.FillColor = Color.FromArgb("#1A1A3A");
        cv.FillRoundedRectangle(x, y, w, h, 3);
        cv.StrokeColor = Color.FromArgb("#3A3A6A");
        cv.StrokeSize  = 0.8f;
        cv.DrawRoundedRectangle(x, y, w, h, 3);
        cv.FontSize  = 6;
        cv.FontColor = Color.FromArgb("#8888CC");
        cv.DrawString(label, x, y, w, h, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    /// <summary>
    /// A 10 px grey ball with a lighter 4 px center, both centered on (cx, cy).
    /// </summary>
    private static void DrawCasterVisual(ICanvas cv, float cx, float cy)
    {
        cv.FillColor = Color.FromArgb("#555555");
        cv.FillEllipse(cx - 5, cy - 5, 10, 10);
        cv.StrokeColor = Color.FromArgb("#888888");
        cv.StrokeSize  = 1;
        cv.DrawEllipse(cx - 5, cy - 5, 10, 10);
        cv.FillColor = Color.FromArgb("#999999");
        cv.FillEllipse(cx - 2, cy - 2, 4, 4);
    }

    /// <summary>Renders the rounded slot ring, component tile, and optional label directly onto the chassis.</summary>
private void DrawSlot(ICanvas cv, float x, float y, RobotSlot slot, bool highlighted, float scaleMul)
{

        // A null ComponentType means empty: an empty slot draws a ring, any other value draws the
        // matching piece at the ring's size.
        if (slot.ComponentType == null)
        {
            // Empty slot — give it more presence so beginners can see where to drop
            DrawEmptySlot(cv, x, y, highlighted, scaleMul, slot.Position);
        }
        else
        {
            // Filled slot — LEGO piece at same size as the empty ring (stays in payload)
            DrawLegoPiece(cv, x, y, slot.ComponentType, scaleMul, 1f);

            // Highlight if being hovered (dragging delete over it)
            if (highlighted && DraggingType == "Delete")
            {
                // Red warning ring of radius 20 scaled by the snap multiplier, drawn only while
                // the Delete tile hovers over a filled slot.
                float r = 20 * scaleMul;
                cv.StrokeColor = Color.FromArgb("#FF4444");
                cv.StrokeSize  = 2;
                cv.DrawEllipse(x - r, y - r, r * 2, r * 2);
            }
        }

        // Slot label below
        string label = slot.Position switch
        {
            SlotPosition.FrontFarLeft  => "FFL",
            SlotPosition.FrontLeft     => "FL",
            SlotPosition.FrontCenter   => "FC",
            SlotPosition.FrontRight    => "FR",
            SlotPosition.FrontFarRight => "FFR",
            _                          => ""
        };
        // Only the five front positions have labels; the others map to an empty string and are
        // skipped here.
        if (label.Length > 0)
        {
            cv.FontSize  = 7;
            cv.FontColor = Color.FromArgb("#8B949E");
            // Label is centered 22 px (times snap scale) below the slot center so it clears the
            // ring.
            cv.DrawString(label, x - 10, y + 22 * scaleMul, 20, 10, HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }

    // ── Empty slot rendering ────────────────────────────────────────────
    private void DrawEmptySlot(ICanvas cv, float x, float y, bool highlighted, float scaleMul, SlotPosition pos)
    {
        // Radius is 20 when highlighted and 16 otherwise, times the snap multiplier; structural
        // slots then grow by 1.25, e.g. an idle wheel slot becomes 20 and a hovered one 25.
        float r = (highlighted ? 20 : 16) * scaleMul;   // bigger idle ring for structural slots

        bool isWheel = IsStructuralSlot(pos);
        if (isWheel) r *= 1.25f;

        // Drop-target look: solid fill, bright ring and a down arrow sized with the snap
        // multiplier.
        if (highlighted)
        {
            // Hover/drop-target: filled with pulsing highlight glow
            cv.FillColor = Color.FromArgb("#1A3A5A");
            cv.FillEllipse(x - r, y - r, r * 2, r * 2);
            cv.StrokeColor = Color.FromArgb("#58D6FF");
            cv.StrokeSize  = 2.5f;
            cv.DrawEllipse(x - r, y - r, r * 2, r * 2);

            // Down-arrow hint inside
            cv.FontSize  = 18 * scaleMul;
            cv.FontColor = Color.FromArgb("#58D6FF");
            cv.DrawString("↓", x - r, y - r, r * 2, r * 2,
                           HorizontalAlignment.Center, VerticalAlignment.Center);
        }
        else
        {
            // Idle: pulsing dashed ring + position hint
            float pulse = (float)(0.5 + 0.5 * Math.Sin(PulsePhase * Math.PI * 2));
            // The sine maps PulsePhase 0..1 to one full cycle, so alpha swings from 80 (phase
            // 0.75) to 200 (phase 0.25), with 140 at phase 0.
            byte alpha = (byte)(80 + 120 * pulse);

            cv.StrokeColor = Rgba(88, 166, 255, alpha);
            cv.StrokeSize  = 1.5f;
            // The dash pattern is canvas state, so it is cleared right after this ellipse;
            // otherwise every later stroke in the frame would be dashed.
            cv.StrokeDashPattern = new float[] { 5, 4 };
            cv.DrawEllipse(x - r, y - r, r * 2, r * 2);
            cv.StrokeDashPattern = null;

            // Position hint icon
            string hint = pos switch
            {
                SlotPosition.LeftWheel  => "M",
                SlotPosition.RightWheel => "M",
                SlotPosition.Top        => "⊞",
                SlotPosition.Caster     => "○",
                _                       => "+"
            };
            // Structural hints use a 14 pt font against 16 for sensor slots, inside the larger
            // structural ring.
            cv.FontSize  = (isWheel ? 14 : 16) * scaleMul;
            // The hint text fades with the same alpha as the ring.
            cv.FontColor = Rgba(72, 79, 88, alpha);
            cv.DrawString(hint, x - r, y - r, r * 2, r * 2,
                           HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }

    // ── LEGO piece with 3D studs and depth shadow ──────────────────────
    /// <summary>Static helper that draws a single draggable component tile at the given world position with shadow, studs, and labels.</summary>
public static void DrawLegoPiece(ICanvas cv, float cx, float cy, string type,
                                      float size = 1f, float alpha = 1f)
{
        // Base tile is 28×20 scaled by size: the palette uses 1.4 (39.2×28), the ghost 1.3 and
        // chassis slots 1; QTR8 uses its own footprint.
        float w = 28 * size, h = 20 * size;
        float x = cx - w / 2, y = cy - h / 2;
        float cr = 5 * size;   // corner radius
        // Alpha is taken as 0..1 and converted to a byte and back for each color, e.g. the ghost's
        // 0.72 becomes 183/255.
        byte a  = (byte)(255 * alpha);

        // Each case paints a shadow copy offset (2, 3), the body, then a lighter top strip before
        // its details; an unlisted type draws nothing.
        switch (type)
        {
            // Red body with two studs and a dark lens holding a bright red center.
            case "IR":
                // Shadow + body
                cv.FillColor = new Color(0.47843137f, 0f, 0f, (float)a / 255f);
                cv.FillRoundedRectangle(x + 2, y + 3, w, h, cr);
                cv.FillColor = new Color(0.7764706f, 0.15686275f, 0.15686275f, (float)a / 255f);
                cv.FillRoundedRectangle(x, y, w, h, cr);
                // Highlight top edge
                cv.FillColor = new Color(0.9372549f, 0.3254902f, 0.3137255f, (float)a / 255f);
                // Top highlight strip, 5×size tall, inset 2 px per side with half the corner
                // radius.
                cv.FillRoundedRectangle(x + 2, y, w - 4, 5 * size, cr / 2);
                // Studs on top (2 studs for IR)
                DrawStuds(cv, x, y, w, 2, a, 211, 48, 48);
                // IR lens
                cv.FillColor = new Color(0.039215688f, 0.039215688f, 0.039215688f, (float)a / 255f);
                // Lens is 10×size wide, centered on the tile.
                cv.FillEllipse(cx - 5 * size, cy - 5 * size, 10 * size, 10 * size);
                cv.FillColor = new Color(1f, 0.1254902f, 0.1254902f, (float)a / 255f);
                cv.FillEllipse(cx - 3 * size, cy - 3 * size, 6 * size, 6 * size);
                break;

            // Blue body with three studs and two transducer eyes.
            case "Ultrasonic":
                cv.FillColor = new Color(0.050980393f, 0.2784314f, 0.6313726f, (float)a / 255f);
                cv.FillRoundedRectangle(x + 2, y + 3, w, h, cr);
                cv.FillColor = new Color(0.09803922f, 0.4627451f, 0.8235294f, (float)a / 255f);
                cv.FillRoundedRectangle(x, y, w, h, cr);
                cv.FillColor = new Color(0.25882354f, 0.64705884f, 0.9607843f, (float)a / 255f);
                cv.FillRoundedRectangle(x + 2, y, w - 4, 5 * size, cr / 2);
                // Studs (3 studs for Ultrasonic)
                DrawStuds(cv, x, y, w, 3, a, 24, 101, 190);
                // Two eyes (transducers)
                float eyeR = 8 * size;
                // eyeY is the top of the eye boxes; the eyes span cx − 10 to cx − 2 and cx + 2 to
                // cx + 10 (times size), symmetric about cx.
                float eyeY = cy - eyeR / 2 + size;
                cv.FillColor = new Color(0.8784314f, 0.8784314f, 0.8784314f, (float)a / 255f);
                cv.FillEllipse(cx - 10 * size, eyeY, eyeR, eyeR);
                cv.FillEllipse(cx + 2  * size, eyeY, eyeR, eyeR);
                cv.FillColor = new Color(0.5647059f, 0.7921569f, 0.9764706f, (float)a / 255f);
                // Inner dots are 4×size and inset 2×size into each eye.
                cv.FillEllipse(cx - 8  * size, eyeY + 2 * size, 4 * size, 4 * size);
                cv.FillEllipse(cx + 4  * size, eyeY + 2 * size, 4 * size, 4 * size);
                break;

            case "QTR8":
                // QTR8 ignores the base tile size and uses a wide, flat 44×13 bar.
                float qw = 44 * size, qh = 13 * size;
                float qx = cx - qw / 2, qy = cy - qh / 2;
                cv.FillColor = new Color(0.16470589f, 0.023529412f, 0.023529412f, (float)a / 255f);
                cv.FillRoundedRectangle(qx + 2, qy + 3, qw, qh, 3 * size);
                cv.FillColor = new Color(0.5568628f, 0.105882354f, 0.105882354f, (float)a / 255f);
                cv.FillRoundedRectangle(qx, qy, qw, qh, 3 * size);
                cv.FillColor = new Color(0.64705884f, 0.14901961f, 0.14901961f, (float)a / 255f);
                cv.FillRoundedRectangle(qx + 2, qy, qw - 4, 3 * size, 2 * size);
                // 8 sensor holes with tiny blue LED dots
                float qStep = (qw - 8 * size) / 7;
                // Hole spacing is (qw − 8·size)/7, so the eight holes run from 4·size inside the
                // left end to 4·size inside the right end; at size 1 the step is 36/7 ≈ 5.1 px.
                for (int i = 0; i < 8; i++)
                {
                    float hx = qx + 4 * size + i * qStep;
                    // Dark hole
                    cv.FillColor = new Color(0.05f, 0.05f, 0.05f, (float)a / 255f);
                    // Holes are drawn from cy − size to cy + 3·size, so they sit slightly below
                    // the bar's center line.
                    cv.FillEllipse(hx - 2 * size, cy - 1 * size, 4 * size, 4 * size);
                    // LED dot
                    cv.FillColor = new Color(0.34509805f, 0.6509804f, 1f, (float)a / 255f);
                    cv.FillEllipse(hx - 1 * size, cy, 2 * size, 2 * size);
                }
                break;

            // Dark motor block with tread lines and an orange axle; no studs.
            case "DcMotor":
                cv.FillColor = new Color(0.09411765f, 0.09411765f, 0.09411765f, (float)a / 255f);
                cv.FillRoundedRectangle(x + 2, y + 3, w, h, cr);
                cv.FillColor = new Color(0.18039216f, 0.18039216f, 0.18039216f, (float)a / 255f);
                cv.FillRoundedRectangle(x, y, w, h, cr);
                // Tread pattern
                cv.StrokeColor = new Color(0.078431375f, 0.078431375f, 0.078431375f, (float)a / 255f);
                cv.StrokeSize  = 1.2f;
                // Tread lines every 4 px from 4 px below the top, stopping 3 px above the bottom,
                // inset 3 px per side; spacing does not scale with size.
                for (float ly = y + 4; ly < y + h - 3; ly += 4)
                    cv.DrawLine(x + 3, ly, x + w - 3, ly);
                cv.FillColor = new Color(0.26666668f, 0.26666668f, 0.26666668f, (float)a / 255f);
                cv.FillRoundedRectangle(x + 2, y, w - 4, 5 * size, cr / 2);
                // Axle
                cv.FillColor = new Color(1f, 0.5019608f, 0f, (float)a / 255f);
                // Outer axle disc 10×size with a 5×size inner disc and a short grey bar across the
                // center.
                cv.FillEllipse(cx - 5 * size, cy - 5 * size, 10 * size, 10 * size);
                cv.FillColor = new Color(1f, 0.627451f, 0.1882353f, (float)a / 255f);
                cv.FillEllipse(cx - 2.5f * size, cy - 2.5f * size, 5 * size, 5 * size);
                cv.StrokeColor = new Color(0.53333336f, 0.53333336f, 0.53333336f, (float)a / 255f);
                cv.StrokeSize  = 1.5f * size;
                // The stroke width scales with size, unlike the tread lines above.
                cv.DrawLine(cx - 1.5f * size, cy, cx + 1.5f * size, cy);
                break;

            // Green board with two studs, gold pin dots on both sides and a fixed "UNO" label.
            case "ArduinoL298N":
                cv.FillColor = new Color(0.039215688f, 0.12156863f, 0.039215688f, (float)a / 255f);
                cv.FillRoundedRectangle(x + 2, y + 3, w, h, cr);
                cv.FillColor = new Color(0.101960786f, 0.2901961f, 0.101960786f, (float)a / 255f);
                cv.FillRoundedRectangle(x, y, w, h, cr);
                cv.FillColor = new Color(0.16470589f, 0.41568628f, 0.16470589f, (float)a / 255f);
                cv.FillRoundedRectangle(x + 2, y, w - 4, 5 * size, cr / 2);
                // Studs (2 studs — shorter board)
                DrawStuds(cv, x, y, w, 2, a, 24, 80, 24);
                // Pin headers
                cv.FillColor = new Color(0.7529412f, 0.627451f, 0.1254902f, (float)a / 255f);
                // Three pin dots per side; vertical spacing scales with size but the dot size and
                // side offsets stay in fixed pixels.
                for (int i = 0; i < 3; i++)
                {
                    cv.FillEllipse(x - 2, y + 3 + i * 5 * size, 2.5f, 2.5f);
                    cv.FillEllipse(x + w, y + 3 + i * 5 * size, 2.5f, 2.5f);
                }
                // The label font scales with size so it keeps fitting the tile.
                cv.FontSize  = 6.5f * size;
                cv.FontColor = new Color(1f, 1f, 1f, (float)a / 255f);
                cv.DrawString("UNO", x, y, w, h, HorizontalAlignment.Center, VerticalAlignment.Center);
                break;

            // Grey block with one stud and a 12×size ball; the small white dot above the ball's
            // center acts as a highlight.
            case "CasterWheel":
                cv.FillColor = new Color(0.15686275f, 0.15686275f, 0.15686275f, (float)a / 255f);
                cv.FillRoundedRectangle(x + 2, y + 3, w, h, cr);
                cv.FillColor = new Color(0.26666668f, 0.26666668f, 0.26666668f, (float)a / 255f);
                cv.FillRoundedRectangle(x, y, w, h, cr);
                cv.FillColor = new Color(0.33333334f, 0.33333334f, 0.33333334f, (float)a / 255f);
                cv.FillRoundedRectangle(x + 2, y, w - 4, 5 * size, cr / 2);
                DrawStuds(cv, x, y, w, 1, a, 80, 80, 80);
                cv.FillColor = new Color(0.8f, 0.8f, 0.8f, (float)a / 255f);
                cv.FillEllipse(cx - 6 * size, cy - 6 * size, 12 * size, 12 * size);
                cv.FillColor = new Color(1f, 1f, 1f, (float)a / 255f);
                cv.FillEllipse(cx - 2.5f * size, cy - 4.5f * size, 3 * size, 3 * size);
                break;

            // Dark red block with no studs and a large "X" instead of a preview.
            case "Delete":
                cv.FillColor = new Color(0.22745098f, 0.0627451f, 0.0627451f, (float)a / 255f);
                cv.FillRoundedRectangle(x + 2, y + 3, w, h, cr);
                cv.FillColor = new Color(0.41568628f, 0.09411765f, 0.09411765f, (float)a / 255f);
                cv.FillRoundedRectangle(x, y, w, h, cr);
                cv.FillColor = new Color(0.6039216f, 0.15686275f, 0.15686275f, (float)a / 255f);
                cv.FillRoundedRectangle(x + 2, y, w - 4, 5 * size, cr / 2);
                cv.FontSize  = 16 * size;
                cv.FontColor = new Color(1f, 0.33333334f, 0.33333334f, (float)a / 255f);
                cv.DrawString("X", x, y, w, h, HorizontalAlignment.Center, VerticalAlignment.Center);
                break;
        }
    }

    /// <summary>Helper that paints a row of circular studs on top of a tile (count per type → distinct studs).</summary>
    private static void DrawStuds(ICanvas cv, float bx, float by, float bw,
                                   int count, byte a, byte r, byte g, byte b)
    {
        // Stud radius is a fixed 3 px whatever the tile scale.
        float sr = 3f;   // stud radius
        // Width is split into count + 1 equal gaps so the studs are evenly inset; a 28 px tile
        // with two studs puts them at x + 9.33 and x + 18.67.
        float spacing = bw / (count + 1);
        cv.FillColor = new Color(r / 255f, g / 255f, b / 255f, (float)a / 255f);
        for (int i = 1; i <= count; i++)
        {
            float sx = bx + spacing * i;
            // Each stud's top is 0.8 × radius above the tile edge, so the studs span by − 2.4 to
            // by + 3.6 and poke out above the tile.
            cv.FillEllipse(sx - sr, by - sr * 0.8f, sr * 2, sr * 2);
        }
    }

    // ── Palette two-row picker ─────────────────────────────────────────
    // Row 1: structural parts (Motor, Arduino, Caster)
    // Row 2: sensors (IR, Ultrasonic, QTR-8 Array, Delete)
    /// <summary>Paints the two-row palette at the bottom of the canvas with tile previews.</summary>
    private static void DrawPalette(ICanvas cv, RectF dirty)
    {
        // Measured from dirty.Height rather than dirty.Bottom, the same as HitTestPalette's
        // canvasH − PaletteH.
        float paletteTop = dirty.Height - PaletteH;

        // Divider line
        cv.StrokeColor = Color.FromArgb("#1A3263");
        cv.StrokeSize  = 1;
        cv.DrawLine(dirty.Left, paletteTop, dirty.Right, paletteTop);

        // Background
        cv.FillColor = Color.FromArgb("#10141C");
        // Opaque background covering the strip's full width.
        cv.FillRectangle(dirty.Left, paletteTop, dirty.Width, PaletteH);

        // ── Row 1: structural ───────────────────────────────────────
        float W = dirty.Width;

        cv.FontSize  = 10;
        cv.FontColor = Color.FromArgb("#8B949E");
        cv.DrawString("🔧 الهيكل",
            dirty.Left + TileGap, paletteTop + 6,
            120, 16, HorizontalAlignment.Left, VerticalAlignment.Center);

        // Row 1 starts 24 px below the palette top, leaving room for the row heading above it.
        float structY = paletteTop + 24;
        DrawTileRow(cv, StructuralTiles, structY, W);

        // Divider between rows
        float dividerY = structY + TileH + 8;
        cv.StrokeColor = Color.FromArgb("#0D2047");
        cv.StrokeSize  = 0.8f;
        // The divider sits 8 px below row 1 (paletteTop + 100); row 2 starts 22 px below it
        // (paletteTop + 122) and ends at +190 inside the 205 px strip. HitTestPalette repeats this
        // arithmetic, so both must change together.
        cv.DrawLine(dirty.Left + 8, dividerY, dirty.Right - 8, dividerY);

        cv.FontSize  = 10;
        cv.FontColor = Color.FromArgb("#8B949E");
        cv.DrawString("📡 الحساسات",
            dirty.Left + TileGap, dividerY + 4,
            130, 16, HorizontalAlignment.Left, VerticalAlignment.Center);

        // Row 2: sensors
        DrawTileRow(cv, SensorTiles, dividerY + 22, W);
    }

    /// <summary>
    /// Shrinks tiles so the row fits with 8 px margins and 10 px gaps, capped at TileW; on a 360 px
    /// canvas 4 tiles get (360 − 16 − 30)/4 = 78.5 px, while 3 tiles would get 108 and are capped
    /// to 80.
    /// </summary>
    private static float RowTileW(int count, float canvasW) =>
        // Fit all tiles in canvas with GAP between them; cap at TileW
        Math.Min(TileW, (canvasW - 16f - (count - 1) * TileGap) / count);

    private static void DrawTileRow(ICanvas cv, (string Type, string Label)[] tiles, float tileY, float canvasW)
    {
        // Width, total span and start are computed the same way in HitTestRow, which keeps hit
        // areas on top of the drawn tiles.
        float tw = RowTileW(tiles.Length, canvasW);
        float totalW = tiles.Length * tw + (tiles.Length - 1) * TileGap;
        // Centers the row: three 80 px tiles on 360 px span 260 px and start at x = 50.
        float startX  = (canvasW - totalW) / 2;

        for (int i = 0; i < tiles.Length; i++)
        {
            // Each tile advances by its width plus the 10 px gap.
            float tx = startX + i * (tw + TileGap);
            DrawPaletteTile(cv, tx, tileY, tiles[i].Type, tiles[i].Label, tw);
        }
    }

    /// <summary>
    /// Draws one palette tile with its piece preview and label.
    /// </summary>
    private static void DrawPaletteTile(ICanvas cv, float x, float y, string type, string label, float TileW)
    {
        bool isDelete = type == "Delete";
        cv.FillColor = isDelete ? Color.FromArgb("#1F0D0D") : Color.FromArgb("#071638");
        // TileW here is the per-row width passed in, which shadows the class constant; TileH stays
        // the shared constant.
        cv.FillRoundedRectangle(x, y, TileW, TileH, TileRadius);

        cv.StrokeColor = isDelete ? Color.FromArgb("#6A1818") : Color.FromArgb("#2D3540");
        cv.StrokeSize  = 1.2f;
        cv.DrawRoundedRectangle(x, y, TileW, TileH, TileRadius);

        cv.FillColor = isDelete ? Color.FromArgb("#2A1010") : Color.FromArgb("#1E2530");
        cv.FillRoundedRectangle(x + 3, y + 1, TileW - 6, 5, 3);

        // Preview at size 1.4 is centered 27.2 px below the tile top, so a standard piece spans y
        // + 13.2 to y + 41.2 and clears the 18 px label band at the bottom.
        DrawLegoPiece(cv, x + TileW / 2f, y + 27.2f, type, 1.4f);

        cv.FontSize  = 10;
        cv.FontColor = isDelete ? Color.FromArgb("#FF5555") : Color.FromArgb("#8B949E");
        // Label band is the bottom 18 px of the tile; Delete's label is red like its tile.
        cv.DrawString(label, x, y + TileH - 18, TileW, 16,
                       HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    // ── Ghost cursor ──────────────────────────────────────────────────

    private void DrawGhost(ICanvas cv)
    {
        // Guards direct callers too, since DrawLegoPiece needs a non-null type.
        if (DraggingType == null) return;

        float gx = GhostPosition.X, gy = GhostPosition.Y;

        // Translucent glow behind ghost
        cv.FillColor = Rgba(88, 166, 255, 28);
        // 60 px translucent glow centered on the pointer, behind the piece.
        cv.FillEllipse(gx - 30, gy - 30, 60, 60);

        // Ghost LEGO piece (translucent)
        DrawLegoPiece(cv, gx, gy, DraggingType, 1.3f, 0.72f);
    }

    // ── Hit-test helpers (used by GraphicsView) ────────────────────────

    /// <summary>Returns the palette tile type at the given x,y in canvas coordinates, or null.</summary>
public string? HitTestPalette(float x, float y, float canvasW, float canvasH)
{
        float paletteTop = canvasH - PaletteH;
        // Anything above the palette strip is not a tile.
        if (y < paletteTop) return null;

        // Row 1: structural tiles (starting at paletteTop + 24)
        float tileY1 = paletteTop + 24;
        // Row 1 uses the same top (paletteTop + 24) as DrawPalette; a hit there returns without
        // testing row 2.
        string? slot1 = HitTestRow(StructuralTiles, x, y, tileY1, canvasW);
        if (slot1 != null) return slot1;

        // Row 2: sensor tiles (below divider at paletteTop + 24 + TileH + 8)
        float tileY2 = paletteTop + 24 + TileH + 8 + 22;
        // Row 2's top is paletteTop + 24 + 68 + 8 + 22 = paletteTop + 122, matching DrawPalette's
        // divider offset plus 22.
        return HitTestRow(SensorTiles, x, y, tileY2, canvasW);
    }

    private static string? HitTestRow((string Type, string Label)[] tiles,
                                       float x, float y, float tileY,
                                       float canvasW)
    {
        // Same layout as DrawTileRow for this tile count and canvas width.
        float tw = RowTileW(tiles.Length, canvasW);
        float totalW = tiles.Length * tw + (tiles.Length - 1) * TileGap;
        float startX = (canvasW - totalW) / 2;
        for (int i = 0; i < tiles.Length; i++)
        {
            float tx = startX + i * (tw + TileGap);
            // Inclusive rectangle test that ignores rounded corners; points in the gaps between
            // tiles return null.
            if (x >= tx && x <= tx + tw && y >= tileY && y <= tileY + TileH)
                return tiles[i].Type;
        }
        return null;
    }

    /// <summary>Hit-tests whether the point lands on a chassis slot, returning the snapping position or null.</summary>
public SlotPosition? HitTestSlot(float x, float y, float canvasW, float canvasH,
                                       float snapRadius = 50)
{
        // Uses the same metrics as Draw for this canvas size, so results follow the flat layout
        // even when 3D mode is showing.
        var (chassisCX, chassisCY, chassisScale) = ChassisMetricsFor(canvasW, canvasH);
        float cw = Config.ChassisWidth / 2f * chassisScale;
        float ch = Config.ChassisLength / 2f * chassisScale;

        SlotPosition? best = null;
        // Only slots strictly closer than snapRadius count, and the nearest one wins; on an exact
        // tie the earlier slot in Config.Slots is kept.
        float bestDist = snapRadius;

        foreach (var slot in Config.Slots)
        {
            // Fixed slots never accept drops; occupied slots, and sensor slots hidden in QTR8
            // mode, remain candidates.
            if (slot.IsFixed) continue;
            var (sx, sy) = SlotScreenPos(slot.Position, chassisCX, chassisCY, cw, ch, chassisScale);
            float dist = MathF.Sqrt((x - sx) * (x - sx) + (y - sy) * (y - sy));
            if (dist < bestDist)
            {
                bestDist = dist;
                best = slot.Position;
            }
        }
        return best;
    }

    /// <summary>Hit-tests whether the point lands on a filled (already-placed) component slot.</summary>
public SlotPosition? HitTestOccupiedSlot(float x, float y, float canvasW, float canvasH, float radius = 26)
{
        // Same metrics as HitTestSlot, but returns the first occupied slot within radius in list
        // order, not the nearest one.
        var (chassisCX, chassisCY, chassisScale) = ChassisMetricsFor(canvasW, canvasH);
        float cw = Config.ChassisWidth / 2f * chassisScale;
        float ch = Config.ChassisLength / 2f * chassisScale;
        foreach (var slot in Config.Slots)
        {
            // Empty and fixed slots are ignored so only placed, removable parts are found.
            if (slot.IsFixed || slot.ComponentType == null) continue;
            var (sx, sy) = SlotScreenPos(slot.Position, chassisCX, chassisCY, cw, ch, chassisScale);
            float dist = MathF.Sqrt((x - sx) * (x - sx) + (y - sy) * (y - sy));
            if (dist < radius)
                return slot.Position;
        }
        return null;
    }

    // ── Slot screen position calculation ──────────────────────────
    /// <summary>Exposes the canvas screen position of a named slot for snap-target rendering.</summary>
public PointF GetSlotScreenPos(SlotPosition pos, float canvasW, float canvasH)
{
        // Lets the host place snap animations at exactly the point DrawChassis uses for this slot.
        var (cx, cy, scale) = ChassisMetricsFor(canvasW, canvasH);
        float hw = Config.ChassisWidth / 2f * scale;
        float hl = Config.ChassisLength / 2f * scale;
        var (sx, sy) = SlotScreenPos(pos, cx, cy, hw, hl, scale);
        return new PointF(sx, sy);
    }

    private (float CX, float CY, float Scale) ChassisMetrics(RectF dirty) =>
        ChassisMetricsFor(dirty.Width, dirty.Height);

    private (float CX, float CY, float Scale) ChassisMetricsFor(float canvasW, float canvasH)
    {
        // Only the height above the palette is available to the chassis.
        float availH = canvasH - PaletteH;
        // The chassis fills at most 38% of the width and 52% of the available height; on 400×800
        // with a 20×30 chassis, availH = 595 and the scale is min(7.6, 10.31) = 7.6.
        float scale = Math.Min(canvasW * 0.38f / Config.ChassisWidth,
                               availH * 0.52f / Config.ChassisLength);
        float cx = canvasW / 2f;
        // Centered in the area above the palette, shifted 10 px down to leave room for the FRONT
        // label above.
        float cy = availH / 2f + 10f;
        return (cx, cy, scale);
    }

    /// <summary>
    /// Front far slots sit 12 px inside the front edge and the other three 24 px, at 0.85 and 0.5
    /// of the half width; wheel slots are 1.1×scale outside the sides; Caster is 14 px inside the
    /// rear edge, where DrawChassis puts the caster visual; unknown positions fall back to the
    /// center.
    /// </summary>
    private static (float X, float Y) SlotScreenPos(SlotPosition pos, float cx, float cy,
                                                     float hw, float hl, float scale) =>
        pos switch
        {
            SlotPosition.FrontFarLeft  => (cx - hw * 0.85f, cy - hl + 12f),
            SlotPosition.FrontLeft     => (cx - hw * 0.5f,  cy - hl + 24f),
            SlotPosition.FrontCenter   => (cx,              cy - hl + 24f),
            SlotPosition.FrontRight    => (cx + hw * 0.5f,  cy - hl + 24f),
            SlotPosition.FrontFarRight => (cx + hw * 0.85f, cy - hl + 12f),
            SlotPosition.LeftWheel     => (cx - hw - scale * 1.1f, cy),
            SlotPosition.RightWheel    => (cx + hw + scale * 1.1f, cy),
            SlotPosition.Top           => (cx, cy - 4f),
            SlotPosition.Caster        => (cx, cy + hl - 14f),
            _                          => (cx, cy)
        };

    /// <summary>
    /// A slot counts as fixed if any entry at that position is marked fixed.
    /// </summary>
    private bool SlotIsFixed(SlotPosition pos) =>
        Config.Slots.Any(s => s.Position == pos && s.IsFixed);

    // ══════════════════════════════════════════════════════════════════
    // 3D Isometric Mode
    // ══════════════════════════════════════════════════════════════════

    // ── Shared Lambert lighting ────────────────────────────────────────────────
    // +X = robot-right, +Y = robot-front, +Z = up.
    private static readonly float LightX;
    /// <summary>
    /// Unit light direction in world space (+X right, +Y front, +Z up), filled in by the static
    /// constructor.
    /// </summary>
    private static readonly float LightY;
    private static readonly float LightZ;

    /// <summary>
    /// The raw vector's length is √0.9809 ≈ 0.990, so the stored direction is about (0.353, 0.505,
    /// −0.788): its Z points downward onto the model.
    /// </summary>
    static LegoBuilderDrawable()
    {
        // Raw light: X=0.35, Y=0.50, Z=-0.78 → normalised
        const float lx = 0.35f, ly = 0.50f, lz = -0.78f;
        float mag = MathF.Sqrt(lx * lx + ly * ly + lz * lz);
        LightX = lx / mag; LightY = ly / mag; LightZ = lz / mag;
    }

    // Directional 3D: ambient + diffuse
    private static Color Shade(Color c, float nx, float ny, float nz)
    {
        // Dot product: negative = facing away from light = shadow
        float d = -(nx * LightX + ny * LightY + nz * LightZ);
        // Ambient .32, diffuse ranges .32–1.0
        float mul = 0.32f + 0.68f * MathF.Max(0f, d);
        // d = −(n·L), so faces turned toward the light brighten: a top face (0, 0, 1) gets d ≈
        // 0.788 and mul ≈ 0.856, while faces turned away keep the ambient 0.32. Alpha is not
        // carried over, so the result is opaque.
        return new Color(
            Math.Min(1f, c.Red  * mul),
            Math.Min(1f, c.Green * mul),
            Math.Min(1f, c.Blue  * mul));
    }

    // Same as Shade but with a specular highlight blob (used for glossy material).
    private static Color ShadeSpec(Color c, float nx, float ny, float nz, float spec = 0.18f)
    {
        // Same lighting as Shade, plus a specular term.
        float d = -(nx * LightX + ny * LightY + nz * LightZ);
        float diff = MathF.Max(0f, d);
        float mul = 0.32f + 0.68f * diff;
        // Specular is diff¹² × spec, so it is tiny except near head-on light: the top face gives
        // 0.788¹² ≈ 0.057, times 0.22 ≈ 0.013 added to each channel.
        float spx = MathF.Pow(diff, 12f) * spec;   // specular blob
        return new Color(
            Math.Min(1f, c.Red  * mul + spx),
            Math.Min(1f, c.Green * mul + spx),
            Math.Min(1f, c.Blue  * mul + spx));
    }

    // ── Main 3D draw ──────────────────────────────────────────────────────────
    private void Draw3DMode(ICanvas cv, RectF dirty, float cx2d, float cy2d)
    {
        // W and H describe the chassis area above the palette, which palRect covers.
        float W = dirty.Width;
        float H = dirty.Height - PaletteH;
        var palRect = new RectF(0, 0, dirty.Width, H);
        // Radial gradient background centered at 50% across and 40% down the area, darkening
        // toward the edges.
        cv.SetFillPaint(new RadialGradientPaint { Center = new Point(0.5, 0.4), Radius = 0.78,
            GradientStops = new PaintGradientStop[] {
                new(0f, Color.FromArgb("#1C2636")),
                new(0.7f, Color.FromArgb("#121823")),
                new(1f, Color.FromArgb("#080B11"))
            }}, palRect);
        cv.FillRectangle(palRect);

        // ── Projection geometry ─────────────────────────────────────────────
        float scale = Math.Min(W * 0.48f / Config.ChassisWidth,
                               H  * 0.64f / Config.ChassisLength);

        // Projection origin is the middle of the chassis area, used by Project for every world
        // point.
        float cx  = W / 2f;
        float cy  = H * 0.50f;

        // World units: HW and HL are the half extents of the chassis. The wheel radius is at least
        // 4.8, and the body's bottom and top sit at 0.38 and 1.58 wheel radii, e.g. 1.82 and 7.58
        // for WR = 4.8.
        float HW  = Config.ChassisWidth  / 2f;
        float HL  = Config.ChassisLength / 2f;
        float WR  = MathF.Max(Config.WheelRadius * 1.5f, 4.8f);
        float wheelOff = 3.4f;                 // wheel offset outside the chassis side
        float WZC = WR;                        // wheel axle height
        float CBZ = WR * 0.38f;                // chassis bottom
        float CTZ = WR * 1.58f;                // chassis top

        // Precompute azimuth / elevation trig
        float cosA = MathF.Cos(ViewAzimuth),   sinA = MathF.Sin(ViewAzimuth);
        // Cached once per frame for Project, Depth and the camera vector.
        float cosE = MathF.Cos(ViewElevation), sinE = MathF.Sin(ViewElevation);
        // The focal distance grows with model size. The perspective strength that follows is 0 at
        // MinElevation and reaches 1 at 0.75 rad, blending from orthographic to full perspective.
        float focal = (HW + HL + WR) * 5.5f;

        // Perspective ramps in over the first 0.45 rad above MinElevation
        float perspStrength = Math.Clamp((ViewElevation - MinElevation) / 0.45f, 0f, 1f);

        // Camera view direction, used for back-face culling
        float camX = sinA * cosE;
        // (camX, camY, camZ) is the view direction; a face or wheel segment is drawn only when its
        // normal dotted with it is negative. camZ = −sinE makes the top visible whenever elevation
        // is above 0, and camY < 0 (cosA > 0) means the front face shows.
        float camY = -cosA * cosE;
        float camZ = -sinE;

        // Light direction in screen space (for face gradients)
        var cenP = Project(0, 0, 0);
        // Projects a point along the reversed light direction to get the light's direction on
        // screen, which FillQuad uses for face gradients.
        var lightDP = Project(-LightX * 4, -LightY * 4, -LightZ * 4);
        float _sldx = lightDP.X - cenP.X, _sldy = lightDP.Y - cenP.Y;
        float sldl = MathF.Sqrt(_sldx * _sldx + _sldy * _sldy);
        // If the light projects onto the center, the direction falls back to straight up so the
        // gradient points stay defined.
        if (sldl > 1e-3f) { _sldx /= sldl; _sldy /= sldl; } else { _sldx = 0f; _sldy = -1f; }

        // Painter list: (depth, draw closure). Sorted back→front before emit.
        var scene = new List<(float D, Action Draw)>();

        // A part counts as present if its slot is fixed or filled with the matching type; the
        // caster also counts when no Caster slot exists.
        bool hasLeftMotor = SlotIsFixed(SlotPosition.LeftWheel) ||
            Config.Slots.Any(s => s.Position == SlotPosition.LeftWheel && s.ComponentType == "DcMotor");
        bool hasRightMotor = SlotIsFixed(SlotPosition.RightWheel) ||
            Config.Slots.Any(s => s.Position == SlotPosition.RightWheel && s.ComponentType == "DcMotor");
        bool hasArduino = SlotIsFixed(SlotPosition.Top) ||
            Config.Slots.Any(s => s.Position == SlotPosition.Top && s.ComponentType == "ArduinoL298N");
        bool hasCaster = SlotIsFixed(SlotPosition.Caster) ||
            Config.Slots.All(s => s.Position != SlotPosition.Caster) ||
            Config.Slots.Any(s => s.Position == SlotPosition.Caster && s.ComponentType == "CasterWheel");

        // ── Ground grid ───────────────────────────────────────────────────
        {
            // The ground grid at z = 0 uses 4-unit steps and is stroked immediately, before the
            // sorted scene, so every queued face covers it.
            var gridColTop = Rgba(48, 64, 88, 22);
            float gpad  = HW + wheelOff + 8, stepGX = 4f;
            for (float gx = -gpad; gx <= gpad; gx += stepGX)
                Line(gx, -HL - 6, 0, gx, HL + 6, 0, gridColTop, 0.4f);
            for (float gy = -HL - 6; gy <= HL + 6; gy += stepGX)
                Line(-gpad, gy, 0, gpad, gy, 0, gridColTop, 0.4f);
        }

        // ── Ground shadows ────────────────────────────────────────────────
        GroundShadow(0, 0, (HW + wheelOff + 2) * 0.88f, HL * 0.8f, 64);
        // Ground shadows are also painted immediately, under everything queued later; GroundShadow
        // skips ones that project too small.
        if (hasLeftMotor)  GroundShadow(-HW - wheelOff, 0, wheelOff * 1.5f, WR * 0.95f, 95);
        if (hasRightMotor) GroundShadow(HW + wheelOff,  0, wheelOff * 1.5f, WR * 0.95f, 95);
        if (hasCaster)     GroundShadow(0, -HL + 1.7f, 3.5f, 3.5f, 85);

        // ── Chassis body ──────────────────────────────────────────────────
        var hardC = GetChassisColor();
        // The chassis is a queued box, so its faces sort together with the wheel pieces; metallic
        // shading adds the 0.22 specular term.
        QueueBox(-HW, -HL, CBZ, HW, HL, CTZ,
            Shift(hardC, 0.04f),
            Shift(hardC, -0.02f),
            Shift(hardC, -0.06f),
            metallic: true);

        // Wheels
        if (hasLeftMotor)  Wheel(-HW - wheelOff, -HW, WZC, WR);
        // xFace is the outer wheel face and xInner the chassis side, so the tyre spans the gap
        // between them.
        if (hasRightMotor) Wheel( HW + wheelOff,  HW, WZC, WR);

        // Battery block at the rear of the chassis top
        float arduinoYMax = MathF.Min(-HL * 0.4f, -4.2f);
        // The battery spans the rear of the top: it ends at −0.4·HL or −4.2, whichever is further
        // back, and extends 4.2 further without passing −HL + 1; for HL = 12 that is y −9 to −4.8.
        float arduinoYMin = MathF.Max(arduinoYMax - 4.2f, -HL + 1f);
        // Queued so it sorts with the chassis and wheels; after the queue is sorted by descending
        // depth and run, the remaining drawing goes straight onto the canvas on top of it.
        if (hasArduino)
            QueueBox(-3.2f, arduinoYMin, CTZ, 3.2f, arduinoYMax, CTZ + 2.4f,
                Color.FromArgb("#26282E"), Color.FromArgb("#191A1F"), Color.FromArgb("#111216"));

        // ── Sort scene back→front and draw ────────────────────────────────
        foreach (var (_, draw) in scene.OrderByDescending(s => s.D))
            draw();

        // ── Top-surface extras (drawn after sort, naturally on top) ───────
        if (camZ < 0f)
        {
            // Grid lines on top face
            var gridCol = Rgba(24, 42, 68, 40);
            // Top-face details are drawn only when the top is visible; they float 0.01–0.03 units
            // above it, with grid lines every 3.5 units.
            float step = 3.5f;
            for (float gx = -HW + step; gx < HW; gx += step)
                Line(gx, -HL + 1, CTZ + 0.02f,  gx,  HL - 1, CTZ + 0.02f, gridCol, 0.35f);
            for (float gy = -HL + step; gy < HL; gy += step)
                Line(-HW + 1, gy, CTZ + 0.02f,   HW - 1,  gy, CTZ + 0.02f, gridCol, 0.35f);

            // Corner engraving circles
            var circCol = Rgba(16, 24, 40, 120);
            // Corner circles are placed by Project but sized by scale alone, so perspective does
            // not shrink them.
            float r = 1.2f;
            float cornerX = HW - 2.5f, cornerY = HL - 3f;
            foreach (var (cx2, cy2) in new[] { (-cornerX, -cornerY), (cornerX, -cornerY), (-cornerX, cornerY), (cornerX, cornerY) })
            {
                var pc = Project(cx2, cy2, CTZ + 0.03f);
                float pr = r * scale;
                cv.FillColor = circCol;
                cv.FillEllipse(pc.X - pr, pc.Y - pr, pr * 2, pr * 2);
                cv.StrokeColor = Rgba(80, 96, 120, 80);
                cv.StrokeSize  = 0.5f;
                cv.DrawEllipse(pc.X - pr, pc.Y - pr, pr * 2, pr * 2);
                // small directional tick
                cv.StrokeColor = Rgba(106, 120, 144, 150);
                cv.StrokeSize  = 0.7f;
                cv.DrawLine(pc.X - pr * 0.6f, pc.Y, pc.X + pr * 0.6f, pc.Y);
            }

            // Rim strips along the top edges
            var rc = Rgba(96, 128, 170, 55);
            // Four translucent strips along the top edges, no outline (edge null): the front and
            // rear strips are 1.2 units deep, the side strips 0.9 wide.
            Quad(Project(-HW + 0.3f, HL - 0.3f, CTZ + 0.01f), Project(HW - 0.3f, HL - 0.3f, CTZ + 0.01f), Project(HW - 0.3f, HL - 1.5f, CTZ + 0.01f), Project(-HW + 0.3f, HL - 1.5f, CTZ + 0.01f), rc, null);
            Quad(Project(-HW + 0.3f, -HL + 0.3f, CTZ + 0.01f), Project(HW - 0.3f, -HL + 0.3f, CTZ + 0.01f), Project(HW - 0.3f, -HL + 1.5f, CTZ + 0.01f), Project(-HW + 0.3f, -HL + 1.5f, CTZ + 0.01f), rc, null);
            Quad(Project(-HW + 0.3f, -HL + 0.3f, CTZ + 0.01f), Project(-HW + 0.3f, HL - 0.3f, CTZ + 0.01f), Project(-HW + 1.2f, HL - 0.3f, CTZ + 0.01f), Project(-HW + 1.2f, -HL + 0.3f, CTZ + 0.01f), rc, null);
            Quad(Project(HW - 0.3f, -HL + 0.3f, CTZ + 0.01f), Project(HW - 0.3f, HL - 0.3f, CTZ + 0.01f), Project(HW - 1.2f, HL - 0.3f, CTZ + 0.01f), Project(HW - 1.2f, -HL + 0.3f, CTZ + 0.01f), rc, null);

            // The terminals and "9V" label sit at CTZ + 2.42, just above the battery top at CTZ +
            // 2.4; they exist only when the board is present.
            if (hasArduino)
            {
                // Battery terminals — red (left) and dark (right)
                var bt1 = Project(-1.4f, arduinoYMax - 0.9f, CTZ + 2.42f);
                var bt2 = Project(1.4f, arduinoYMax - 0.9f, CTZ + 2.42f);
                cv.FillColor = Color.FromArgb("#C0392B"); cv.FillEllipse(bt1.X - 2.2f, bt1.Y - 2.2f, 4.4f, 4.4f);
                cv.FillColor = Color.FromArgb("#2C3E50"); cv.FillEllipse(bt2.X - 2.2f, bt2.Y - 2.2f, 4.4f, 4.4f);

                // "9V" label
                var v9lp = Project(0, (arduinoYMin + arduinoYMax) / 2f, CTZ + 2.42f);
                // The label is centered on the battery's middle along Y.
                cv.FontSize = 5.5f; cv.FontColor = Rgba(200, 200, 200, 190);
                cv.DrawString("9V", v9lp.X - 10, v9lp.Y - 5, 20, 10,
                              HorizontalAlignment.Center, VerticalAlignment.Center);
            }
        }

        // ── Front bumper ──────────────────────────────────────────────────
        if (camY < 0f)
            TintedBox(-HW + 0.5f, HL, CBZ + 0.5f, HW - 0.5f, HL + 0.8f, CTZ - 0.5f,
                Color.FromArgb("#2A4060"), Color.FromArgb("#1F3350"), Color.FromArgb("#182840"), true);

        // ── Arduino board and motor driver ────────────────────────────────
        if (hasArduino)
        {
            // Soft contact shadows under the board and the driver go down before those boxes are
            // drawn.
            if (camZ < 0f)
            {
                TopShadow(0f, 0.9f, 5f, 4.6f, 60);
                TopShadow(0f, 6.6f, 3.3f, 2.3f, 55);
            }
            // The board spans y −3 to 4.5 and stands 2 units tall; it is drawn immediately, so it
            // covers the already drawn chassis top.
            TintedBox(-4f, -3f, CTZ, 4f, 4.5f, CTZ + 2f,
                Color.FromArgb("#2E8B35"), Color.FromArgb("#1B6E22"), Color.FromArgb("#186020"));

            if (camZ < 0f)
            {
                // Header traces
                var traceCol = Rgba(192, 160, 32, 60);
                // Gold trace lines every 1.5 units from −3 to 3 across the board top.
                for (float tx = -3f; tx <= 3f; tx += 1.5f)
                    Line(tx, -2f, CTZ + 2.02f, tx, 3.5f, CTZ + 2.02f, traceCol, 0.3f);
                // USB jack, chip, pin headers
                Box(-1.2f, -3f, CTZ + 0.6f, 1.2f, -2.2f, CTZ + 1.8f, Color.FromArgb("#B0B0B0"), true);
                // Chip box on the board top, with the two header rows along its side edges after
                // it.
                Box(-1.5f, 0f, CTZ + 2f, 1.5f, 2f, CTZ + 2.5f, Color.FromArgb("#1A1A1A"));
                var headerCol = Color.FromArgb("#222222");
                Box(-3.8f, -1.5f, CTZ + 2f, -3.2f, 3f, CTZ + 2.6f, headerCol);
                Box(3.2f, -1.5f, CTZ + 2f, 3.8f, 3f, CTZ + 2.6f, headerCol);
            }

            // Label placed just above the header tops, projected so it follows the board when the
            // view rotates.
            var unoP = Project(0f, 0.65f, CTZ + 2.6f);
            cv.FontSize = 6f;
            cv.FontColor = Colors.White;
            cv.DrawString("UNO", unoP.X - 12f, unoP.Y - 5f, 24f, 10f,
                          HorizontalAlignment.Center, VerticalAlignment.Center);

            // The driver box sits at y 5 to 8, in front of the board, and is 1.2 units tall.
            TintedBox(-2.5f, 5f, CTZ, 2.5f, 8f, CTZ + 1.2f,
                Color.FromArgb("#2A2A55"), Color.FromArgb("#1A1A3E"), Color.FromArgb("#151530"));

            if (camZ < 0f)
            {
                // Heat-sink fins
                var finCol = Rgba(80, 80, 80, 80);
                // Fin lines every 0.8 units across the driver top, drawn only when the top faces
                // the camera.
                for (float fx = -2f; fx <= 2f; fx += 0.8f)
                    Line(fx, 5.3f, CTZ + 1.22f, fx, 7.7f, CTZ + 1.22f, finCol, 0.4f);
            }

            // Label just above the driver's top face.
            var drvP = Project(0f, 6.5f, CTZ + 1.4f);
            cv.FontSize = 4.5f;
            cv.FontColor = Color.FromArgb("#8888CC");
            cv.DrawString("L298N", drvP.X - 12f, drvP.Y - 4f, 24f, 8f,
                          HorizontalAlignment.Center, VerticalAlignment.Center);

            // The blue terminals stick out of the driver's front edge (y 8 to 8.6), so they are
            // drawn only when the front is visible.
            if (camY < 0f)
            {
                // Screw terminals
                Box(-2.2f, 8f, CTZ + 0.2f, -0.8f, 8.6f, CTZ + 0.9f, Color.FromArgb("#1565C0"));
                Box(0.8f, 8f, CTZ + 0.2f, 2.2f, 8.6f, CTZ + 0.9f, Color.FromArgb("#1565C0"));
            }
        }

        // ── Caster ball ───────────────────────────────────────────────────
        if (hasCaster)
        {
            // The mount box hangs below the rear of the chassis; the ball's radius is a fixed 4.5
            // screen pixels, not scaled with the model.
            Box(-1.2f, -HL + 0.5f, CBZ, 1.2f, -HL + 2.8f, CBZ + 2.5f, Color.FromArgb("#4A4A4A"), true);
            // The ball center is at half the chassis bottom height, between the ground and the
            // body.
            var ball = Project(0f, -HL + 1.7f, CBZ * 0.5f);
            float br = 4.5f;
            // A flattened dark ellipse just below the ball acts as its shadow; lighter discs on
            // top make the highlight.
            cv.FillColor = Rgba(0, 0, 0, 50);
            cv.FillEllipse(ball.X - br * 0.8f, ball.Y + br * 0.2f, br * 1.6f, br * 0.7f);
            cv.FillColor = Color.FromArgb("#B8B8B8");
            cv.FillEllipse(ball.X - br, ball.Y - br, br * 2f, br * 2f);
            cv.FillColor = Color.FromArgb("#D0D0D0");
            cv.FillEllipse(ball.X - br * 0.7f, ball.Y - br * 0.7f, br * 1.4f, br * 1.4f);
            cv.FillColor = Color.FromArgb("#F0F0F0");
            cv.FillEllipse(ball.X - br * 0.25f, ball.Y - br * 0.55f, br * 0.5f, br * 0.5f);
            cv.FillColor = Colors.White;
            cv.FillEllipse(ball.X - br * 0.12f, ball.Y - br * 0.45f, br * 0.22f, br * 0.22f);
        }

        // ── Front sensors ─────────────────────────────────────────────────
        if (camY < 0f)
        {
            // Sensors hang on the front face, so the whole block runs only when the front is
            // visible; every non-fixed front slot gets a part or a placeholder.
            foreach (var slot in Config.Slots.Where(s => !s.IsFixed && IsFrontSlot(s.Position)))
            {
                // Only X comes from the slot; every sensor sits on the front plane at y = HL.
                float sxw = SlotWorldPos3D(slot.Position, HW, HL).X;
                // Sensors span 0.8 to 4.2 units above the chassis bottom.
                float zLo = CBZ + 0.8f;
                float zHi = CBZ + 4.2f;

                if (slot.ComponentType == "IR")
                {
                    // The IR box sticks out 0.8 to 2.4 units beyond the front; the lens is
                    // projected at 2.5 so it lies just in front of the box face.
                    Box(sxw - 1.8f, HL + 0.8f, zLo, sxw + 1.8f, HL + 2.4f, zHi, Color.FromArgb("#C62828"));
                    var lens = Project(sxw, HL + 2.5f, (zLo + zHi) * 0.5f);
                    float lr = 2.8f;
                    cv.FillColor = Color.FromArgb("#1A0000");
                    cv.FillEllipse(lens.X - lr, lens.Y - lr, lr * 2f, lr * 2f);
                    cv.FillColor = Color.FromArgb("#FF1744");
                    cv.FillEllipse(lens.X - lr * 0.65f, lens.Y - lr * 0.65f, lr * 1.3f, lr * 1.3f);
                    cv.FillColor = Rgba(255, 68, 68, 60);
                    cv.FillEllipse(lens.X - lr * 1.3f, lens.Y - lr * 1.3f, lr * 2.6f, lr * 2.6f);
                    cv.FillColor = Rgba(255, 204, 204, 140);
                    cv.FillEllipse(lens.X - lr * 0.2f, lens.Y - lr * 0.4f, lr * 0.35f, lr * 0.35f);
                }
                else if (slot.ComponentType == "Ultrasonic")
                {
                    Box(sxw - 1.8f, HL + 0.8f, zLo, sxw + 1.8f, HL + 2.4f, zHi, Color.FromArgb("#1565C0"));
                    float eyeZ = (zLo + zHi) * 0.5f;
                    // Two transducers 0.9 units either side of the slot center.
                    foreach (float off in new[] { -0.9f, 0.9f })
                    {
                        var eye = Project(sxw + off, HL + 2.5f, eyeZ);
                        float er = 2.2f;
                        cv.FillColor = Color.FromArgb("#E0E0E0");
                        cv.FillEllipse(eye.X - er, eye.Y - er, er * 2f, er * 2f);
                        cv.FillColor = Color.FromArgb("#B0B0B0");
                        cv.FillEllipse(eye.X - er * 0.6f, eye.Y - er * 0.6f, er * 1.2f, er * 1.2f);
                        cv.FillColor = Color.FromArgb("#707070");
                        cv.FillEllipse(eye.X - er * 0.25f, eye.Y - er * 0.25f, er * 0.5f, er * 0.5f);
                    }
                }
                else if (slot.ComponentType == "QTR8")
                {
                    // The QTR8 bar spans 55% of the half width on each side of the center,
                    // whatever slot holds it.
                    float half = HW * 0.55f;
                    Box(-half, HL + 0.8f, zLo, half, HL + 1.8f, zLo + 1.6f, Color.FromArgb("#8E1B1B"));
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight holes evenly spaced from −half + 0.6 to half − 0.6.
                        float hx = -half + 0.6f + i * (2f * half - 1.2f) / 7f;
                        var hole = Project(hx, HL + 1.9f, zLo + 0.8f);
                        cv.FillColor = Color.FromArgb("#0A0A0A");
                        cv.FillEllipse(hole.X - 1.6f, hole.Y - 1.6f, 3.2f, 3.2f);
                        cv.FillColor = Color.FromArgb("#58A6FF");
                        cv.FillEllipse(hole.X - 0.8f, hole.Y - 0.8f, 1.6f, 1.6f);
                    }
                }
                else if (!Config.HasQtr || !RobotConfig.IsSensorSlot(slot.Position))
                {
                    // Empty sensor slot: pulsing dashed ring with a plus
                    var sp = Project(sxw, HL + 0.2f, (CBZ + CTZ) * 0.48f);
                    // This branch also runs for a front slot holding any other type. In QTR8 mode,
                    // sensor slots without the bar get no placeholder; otherwise the ring pulses
                    // with alpha 50–130, dimmer than in 2D.
                    float pulse = (float)(0.5 + 0.5 * Math.Sin(PulsePhase * MathF.PI * 2f));
                    byte alpha = (byte)(50f + 80f * pulse);
                    float sr = 5.5f;
                    cv.StrokeColor = Rgba(88, 166, 255, alpha);
                    cv.StrokeSize = 1.2f;
                    cv.StrokeDashPattern = new float[] { 3, 3 };
                    cv.DrawEllipse(sp.X - sr, sp.Y - sr, sr * 2f, sr * 2f);
                    cv.StrokeDashPattern = null;
                    cv.FontSize = 9f;
                    cv.FontColor = Rgba(88, 166, 255, (byte)(alpha * 0.7f));
                    cv.DrawString("+", sp.X - sr, sp.Y - sr, sr * 2f, sr * 2f,
                                  HorizontalAlignment.Center, VerticalAlignment.Center);
                }
            }
        }

        // ── Empty structural slots ────────────────────────────────────────
        if (camZ < 0f)
        {
            // Empty structural rings float 0.3 units above the top at their world positions, so
            // wheel rings appear just beside the chassis sides.
            foreach (var slot in Config.Slots.Where(s => !s.IsFixed && s.ComponentType == null && IsStructuralSlot(s.Position)))
            {
                var (wx, wy) = SlotWorldPos3D(slot.Position, HW, HL);
                var sp = Project(wx, wy, CTZ + 0.3f);
                float pulse = (float)(0.5 + 0.5 * Math.Sin(PulsePhase * MathF.PI * 2f));
                byte alpha = (byte)(55f + 75f * pulse);
                float sr = 7f;
                cv.StrokeColor = Rgba(88, 166, 255, alpha);
                cv.StrokeSize = 1.5f;
                cv.StrokeDashPattern = new float[] { 4, 3 };
                cv.DrawEllipse(sp.X - sr, sp.Y - sr, sr * 2f, sr * 2f);
                cv.StrokeDashPattern = null;
                // Icon per position; the 2D view uses "M" for wheels where this view uses a gear.
                string icon = slot.Position switch
                {
                    SlotPosition.LeftWheel  => "⚙",
                    SlotPosition.RightWheel => "⚙",
                    SlotPosition.Top        => "⊞",
                    SlotPosition.Caster     => "○",
                    _                       => "+"
                };
                cv.FontSize = 10f;
                cv.FontColor = Rgba(88, 166, 255, (byte)(alpha * 0.6f));
                cv.DrawString(icon, sp.X - sr, sp.Y - sr, sr * 2f, sr * 2f,
                              HorizontalAlignment.Center, VerticalAlignment.Center);
            }
        }

        // ── Front indicator arrow ─────────────────────────────────────────
        if (camY < 0f)
        {
            // The arrow is anchored just in front of the front face at 55% of body height, with a
            // fixed screen-size triangle and label.
            var ap = Project(0f, HL + 1.5f, (CBZ + CTZ) * 0.55f);
            cv.FillColor = Color.FromArgb("#58A6FF");
            var arrow = new PathF();
            arrow.MoveTo(ap.X, ap.Y - 10f);
            arrow.LineTo(ap.X - 7f, ap.Y + 2f);
            arrow.LineTo(ap.X + 7f, ap.Y + 2f);
            arrow.Close();
            cv.FillPath(arrow);
            cv.StrokeColor = Color.FromArgb("#3A7AD4");
            cv.StrokeSize = 0.8f;
            cv.DrawPath(arrow);
            cv.FontSize = 8.5f;
            cv.FontColor = Color.FromArgb("#58A6FF");
            cv.DrawString("FRONT", ap.X - 22f, ap.Y + 3f, 44f, 12f,
                          HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        // ── Wiring ────────────────────────────────────────────────────────
        DrawWires();

        // Rotation hint
        cv.FontSize = 9f;
        // Fixed hint in the top-right corner of the chassis area.
        cv.FontColor = Color.FromArgb("#444C56");
        cv.DrawString("🖱 سحب للدوران", W - 110f, 8f, 100f, 16f,
                      HorizontalAlignment.Right, VerticalAlignment.Center);

        // ── Local helpers ─────────────────────────────────────────────────

        // Project a world point with live azimuth / elevation / focal
        PointF Project(float wx, float wy, float wz)
        {
            // Rotates the point about Z by the azimuth; rx becomes the screen X offset.
            float rx = wx * cosA - wy * sinA;
            float ry = wx * sinA + wy * cosA;
            // iDot is the same view-depth value Depth returns. Perspective is focal / (focal +
            // iDot), with the denominator kept at least 1, then blended toward 1 (orthographic) by
            // perspStrength.
            float iDot = -wx * sinA * cosE + wy * cosA * cosE + wz * sinE;
            float perspFull = focal / MathF.Max(1f, focal + iDot);
            float persp = 1f + (perspFull - 1f) * perspStrength;  // blend toward orthographic
            // Screen Y mixes the rotated Y and the height by elevation: at π/2, cosE = 0 and
            // height is ignored, giving a pure top-down view.
            return new PointF(cx + rx * scale * persp,
                              cy - (ry * sinE + wz * cosE) * scale * persp);
        }

        // Per-point depth (higher = further back, drawn first)
        float Depth(float wx, float wy, float wz) =>
            -wx * sinA * cosE + wy * cosA * cosE + wz * sinE;

        // Fill a quad, with a light-direction gradient when it is large and opaque enough
        void FillQuad(PointF p1, PointF p2, PointF p3, PointF p4, Color fill)
        {
            var path = new PathF();
            path.MoveTo(p1.X, p1.Y);
            path.LineTo(p2.X, p2.Y);
            path.LineTo(p3.X, p3.Y);
            path.LineTo(p4.X, p4.Y);
            path.Close();
            // The bounding box of the four points becomes the gradient's rectangle.
            float minX = MathF.Min(MathF.Min(p1.X, p2.X), MathF.Min(p3.X, p4.X));
            float maxX = MathF.Max(MathF.Max(p1.X, p2.X), MathF.Max(p3.X, p4.X));
            float minY = MathF.Min(MathF.Min(p1.Y, p2.Y), MathF.Min(p3.Y, p4.Y));
            float maxY = MathF.Max(MathF.Max(p1.Y, p2.Y), MathF.Max(p3.Y, p4.Y));
            float bw = maxX - minX;
            float bh = maxY - minY;
            // Gradient only for quads larger than 1.5 px each way and more than 55% opaque; the
            // shaded colors are opaque, so box faces always qualify, while thin or translucent
            // quads use a flat fill.
            if (bw > 1.5f && bh > 1.5f && fill.Alpha > 0.55f)
            {
                // Start and end points are relative to the box, running along the screen-space
                // light direction from 8.5% lighter to 11% darker.
                var grad = new LinearGradientPaint
                {
                    StartColor = Shift(fill, 0.085f),
                    EndColor = Shift(fill, -0.11f),
                    StartPoint = new Point(0.5 + _sldx * 0.5, 0.5 + _sldy * 0.5),
                    EndPoint = new Point(0.5 - _sldx * 0.5, 0.5 - _sldy * 0.5)
                };
                cv.SetFillPaint(grad, new RectF(minX, minY, bw, bh));
                cv.FillPath(path);
                return;
            }
            cv.FillColor = fill;
            cv.FillPath(path);
        }

        // Filled quad with an optional outline
        void Quad(PointF p1, PointF p2, PointF p3, PointF p4, Color fill, Color? edge = null)
        {
            FillQuad(p1, p2, p3, p4, fill);
            // With a null edge only the fill is drawn, as for the rim strips.
            if (edge != null)
            {
                cv.StrokeColor = edge;
                cv.StrokeSize = 0.8f;
                var path = new PathF();
                path.MoveTo(p1.X, p1.Y);
                path.LineTo(p2.X, p2.Y);
                path.LineTo(p3.X, p3.Y);
                path.LineTo(p4.X, p4.Y);
                path.Close();
                cv.DrawPath(path);
            }
        }

        // Immediate projected line
        void Line(float x1, float y1, float z1, float x2, float y2, float z2, Color c, float w = 0.6f)
        {
            // Drawn at once, not queued, so the call order alone sets what it covers.
            var a = Project(x1, y1, z1);
            var b = Project(x2, y2, z2);
            cv.StrokeColor = c;
            cv.StrokeSize = w;
            cv.DrawLine(a.X, a.Y, b.X, b.Y);
        }

        // Disc in the Y/Z plane at x = wx, queued into the scene
        void Disc(float wx, float wy, float wz, float r, Color fill, Color? edgeCol = null, float dBias = 0f, int seg = 24)
        {
            // The circle is projected now in the Y/Z plane at x = wx; the closure draws it when
            // the sorted scene runs.
            var path = new PathF();
            for (int i = 0; i <= seg; i++)
            {
                float ang = i * 2f * MathF.PI / seg;
                var p = Project(wx, wy + r * MathF.Cos(ang), wz + r * MathF.Sin(ang));
                if (i == 0) path.MoveTo(p.X, p.Y);
                else path.LineTo(p.X, p.Y);
            }
            path.Close();
            var ec = edgeCol ?? Color.FromArgb("#010C29");
            // Depth at the disc center plus a bias: more negative biases sort later in the
            // descending order, which keeps the smaller concentric hub discs on top.
            float depth = Depth(wx, wy, wz) + dBias;
            scene.Add((depth, () =>
            {
                cv.FillColor = fill;
                cv.FillPath(path);
                cv.StrokeColor = ec;
                cv.StrokeSize = 0.7f;
                cv.DrawPath(path);
            }));
        }

        // Projected line queued into the scene
        void QueueLine(float x1, float y1, float z1, float x2, float y2, float z2, Color c, float w, float dBias = 0f)
        {
            var a = Project(x1, y1, z1);
            var b = Project(x2, y2, z2);
            // Depth is the average of the two endpoints' depths plus the bias.
            float depth = (Depth(x1, y1, z1) + Depth(x2, y2, z2)) / 2f + dBias;
            scene.Add((depth, () =>
            {
                cv.StrokeColor = c;
                cv.StrokeSize = w;
                cv.DrawLine(a.X, a.Y, b.X, b.Y);
            }));
        }

        // Indices 0–3 are the z1 corners in order (x1,y1), (x2,y1), (x2,y2), (x1,y2); 4–7 repeat
        // them at z2. Faces refers to these indices.
        PointF[] Corners(float x1, float y1, float z1, float x2, float y2, float z2) => new[]
        {
            Project(x1, y1, z1), Project(x2, y1, z1), Project(x2, y2, z1), Project(x1, y2, z1),
            Project(x1, y1, z2), Project(x2, y1, z2), Project(x2, y2, z2), Project(x1, y2, z2)
        };

        (int[] Idx, float Nx, float Ny, float Nz, Color Col, float D)[] Faces(
            float x1, float y1, float z1, float x2, float y2, float z2, Color topC, Color frontC, Color sideC) => new[]
        {
            (new[] { 0, 1, 2, 3 }, 0f, 0f, -1f, sideC, (Depth(x1, y1, z1) + Depth(x2, y2, z1)) / 2f),
            (new[] { 4, 5, 6, 7 }, 0f, 0f, 1f, topC, (Depth(x1, y1, z2) + Depth(x2, y2, z2)) / 2f),
            (new[] { 3, 2, 6, 7 }, 0f, 1f, 0f, frontC, (Depth(x1, y2, z1) + Depth(x2, y2, z2)) / 2f),
            (new[] { 0, 1, 5, 4 }, 0f, -1f, 0f, frontC, (Depth(x1, y1, z1) + Depth(x2, y1, z2)) / 2f),
            (new[] { 1, 2, 6, 5 }, 1f, 0f, 0f, sideC, (Depth(x2, y1, z1) + Depth(x2, y2, z2)) / 2f),
            (new[] { 0, 3, 7, 4 }, -1f, 0f, 0f, sideC, (Depth(x1, y1, z1) + Depth(x1, y2, z2)) / 2f)
        };

        // Visible when the normal points against the view direction (negative dot product).
        bool Facing(float nx, float ny, float nz) => nx * camX + ny * camY + nz * camZ < 0f;

        // Single-color box drawn immediately, faces sorted back→front
        void Box(float x1, float y1, float z1, float x2, float y2, float z2, Color baseColor, bool metallic = false)
        {
            // The box's visible faces are sorted only among themselves and drawn at once; the
            // metallic variant uses a 0.25 specular strength.
            var edgeC = Color.FromArgb("#080C12");
            var pts = Corners(x1, y1, z1, x2, y2, z2);
            Func<Color, float, float, float, Color> shader = metallic
                ? (c, nx, ny, nz) => ShadeSpec(c, nx, ny, nz, 0.25f)
                : Shade;
            // Culling first, then back-to-front order by face depth, each face lit by its normal
            // and outlined.
            foreach (var face in Faces(x1, y1, z1, x2, y2, z2, baseColor, baseColor, baseColor)
                         .Where(f => Facing(f.Nx, f.Ny, f.Nz))
                         .OrderByDescending(f => f.D))
                Quad(pts[face.Idx[0]], pts[face.Idx[1]], pts[face.Idx[2]], pts[face.Idx[3]],
                     shader(face.Col, face.Nx, face.Ny, face.Nz), edgeC);
        }

        // Box with separate top / front / side colors, drawn immediately
        void TintedBox(float x1, float y1, float z1, float x2, float y2, float z2, Color topC, Color frontC, Color sideC, bool metallic = false)
        {
            // Same immediate drawing as Box, but top, ±Y faces and ±X faces (and the bottom) get
            // their own colors.
            var edgeC = Color.FromArgb("#080C12");
            Func<Color, float, float, float, Color> shader = metallic
                ? (c, nx, ny, nz) => ShadeSpec(c, nx, ny, nz, 0.22f)
                : Shade;
            var pts = Corners(x1, y1, z1, x2, y2, z2);
            foreach (var face in Faces(x1, y1, z1, x2, y2, z2, topC, frontC, sideC)
                         .Where(f => Facing(f.Nx, f.Ny, f.Nz))
                         .OrderByDescending(f => f.D))
                Quad(pts[face.Idx[0]], pts[face.Idx[1]], pts[face.Idx[2]], pts[face.Idx[3]],
                     shader(face.Col, face.Nx, face.Ny, face.Nz), edgeC);
        }

        // Box whose visible faces are queued into the depth-sorted scene
        void QueueBox(float x1, float y1, float z1, float x2, float y2, float z2, Color topC, Color frontC, Color sideC, bool metallic = false)
        {
            // Visible faces are queued with their depth instead of drawn, so they interleave with
            // wheels and other queued items in the global sort.
            var edgeC = Color.FromArgb("#080C12");
            Func<Color, float, float, float, Color> shader = metallic
                ? (c, nx, ny, nz) => ShadeSpec(c, nx, ny, nz, 0.22f)
                : Shade;
            var pts = Corners(x1, y1, z1, x2, y2, z2);
            foreach (var face in Faces(x1, y1, z1, x2, y2, z2, topC, frontC, sideC)
                         .Where(f => Facing(f.Nx, f.Ny, f.Nz)))
                scene.Add((face.D, () =>
                    Quad(pts[face.Idx[0]], pts[face.Idx[1]], pts[face.Idx[2]], pts[face.Idx[3]],
                         shader(face.Col, face.Nx, face.Ny, face.Nz), edgeC)));
        }

        // Wheel: tyre band segments, tread lines, hub discs and spokes
        void Wheel(float xFace, float xInner, float wzc, float r)
        {
            // The tyre spans the two face planes, widened by 0.15 units on each side.
            float xa = MathF.Min(xFace, xInner) - 0.15f;
            float xb = MathF.Max(xFace, xInner) + 0.15f;
            // A left wheel (face at smaller x) shows its outer face when camX > 0; the hub discs
            // of the other side are then skipped.
            bool faceVisible = xFace < xInner ? camX > 0f : camX < 0f;
            bool innerVisible = !faceVisible;
            var tyre = Shift(GetWheelColor(), 0.06f);

            // The tyre is 30 curved band segments; each is lit by its own radial normal.
            for (int g = 0; g < 30; g++)
            {
                float a0 = g * 2f * MathF.PI / 30f;
                float a1 = (g + 1) * 2f * MathF.PI / 30f;
                float mid = (a0 + a1) * 0.5f;
                float ny = MathF.Cos(mid);
                float nz = MathF.Sin(mid);
                // Segments whose normal faces away from the camera are dropped, so only the
                // visible half of the band is queued.
                if (ny * camY + nz * camZ >= 0f) continue;

                float y0 = r * MathF.Cos(a0), z0 = r * MathF.Sin(a0);
                float y1 = r * MathF.Cos(a1), z1 = r * MathF.Sin(a1);
                var pA = Project(xa, y0, wzc + z0);
                var pB = Project(xb, y0, wzc + z0);
                var pC = Project(xb, y1, wzc + z1);
                var pD = Project(xa, y1, wzc + z1);
                var col = Shade(tyre, 0f, ny, nz);
                // Each segment's depth is taken at its middle so the band sorts against the
                // chassis faces.
                float depth = Depth((xa + xb) / 2f, r * MathF.Cos(mid), wzc + r * MathF.Sin(mid));
                scene.Add((depth, () => FillQuad(pA, pB, pC, pD, col)));
            }

            var tread = Rgba(21, 21, 21, 90);
            // Tread lines every 0.25 r from −0.8 r to 0.8 r, seven in all, on the tyre's top and
            // front; the −0.01 bias sorts them just after the band.
            for (float t = -r * 0.8f; t <= r * 0.8f; t += r * 0.25f)
            {
                if (camZ < 0f)
                    QueueLine(xa + 0.2f, t, wzc + r, xb - 0.2f, t, wzc + r, tread, 0.5f, -0.01f);
                if (camY < 0f)
                    QueueLine(xa + 0.2f, r, wzc + t, xb - 0.2f, r, wzc + t, tread, 0.5f, -0.01f);
            }

            // The inner side shows three plain concentric discs.
            if (innerVisible)
            {
                Disc(xInner, 0f, wzc, r, Color.FromArgb("#2A2A2A"), null, 0f);
                Disc(xInner, 0f, wzc, r * 0.65f, Color.FromArgb("#333333"), null, -0.02f);
                Disc(xInner, 0f, wzc, r * 0.25f, Color.FromArgb("#555555"), null, -0.04f);
            }

            if (faceVisible)
            {
                // The outer face has six concentric discs with biases decreasing by 0.02, so each
                // smaller disc sorts after and covers the larger one.
                Disc(xFace, 0f, wzc, r, Color.FromArgb("#2E2E2E"), null, 0f);
                Disc(xFace, 0f, wzc, r * 0.78f, Color.FromArgb("#4A4A4A"), null, -0.02f);
                Disc(xFace, 0f, wzc, r * 0.65f, Color.FromArgb("#383838"), null, -0.04f);
                Disc(xFace, 0f, wzc, r * 0.42f, Color.FromArgb("#555555"), null, -0.06f);
                Disc(xFace, 0f, wzc, r * 0.28f, Color.FromArgb("#EF6C00"), Color.FromArgb("#BF5600"), -0.08f);
                Disc(xFace, 0f, wzc, r * 0.12f, Color.FromArgb("#FFD54F"), Color.FromArgb("#FFA000"), -0.1f);
                // Six spokes at 60° steps between 0.42 r and 0.65 r, biased to sort after every
                // disc.
                for (int u = 0; u < 6; u++)
                {
                    float ang = u * MathF.PI / 3f;
                    QueueLine(xFace, r * 0.42f * MathF.Cos(ang), wzc + r * 0.42f * MathF.Sin(ang),
                              xFace, r * 0.65f * MathF.Cos(ang), wzc + r * 0.65f * MathF.Sin(ang),
                              Color.FromArgb("#6A6A6A"), 0.8f, -0.12f);
                }
            }
        }

        // Soft radial shadow on the ground plane
        void GroundShadow(float wx, float wy, float radX, float radY, byte coreA)
        {
            var p = Project(wx, wy, 0f);
            // The vertical radius is scaled by sinE, so shadows flatten as the view drops toward
            // the horizon.
            float rx = radX * scale;
            float ry = radY * scale * sinE;
            // Shadows that would be under half a pixel on either axis are skipped.
            if (rx < 0.5f || ry < 0.5f) return;
            // Alpha fades from coreA at the center to 55% of it at 0.65 of the radius and to 0 at
            // the rim.
            var paint = new RadialGradientPaint
            {
                GradientStops = new PaintGradientStop[]
                {
                    new(0f, Rgba(0, 0, 0, coreA)),
                    new(0.65f, Rgba(0, 0, 0, (byte)(coreA * 0.55f))),
                    new(1f, Rgba(0, 0, 0, 0))
                }
            };
            // The paint is mapped to the ellipse's bounding rectangle so the gradient fits the
            // shadow.
            cv.SetFillPaint(paint, new RectF(p.X - rx, p.Y - ry, rx * 2f, ry * 2f));
            cv.FillEllipse(p.X - rx, p.Y - ry, rx * 2f, ry * 2f);
        }

        // Flat contact shadow on the chassis top
        void TopShadow(float wcx, float wcy, float rx, float ry, byte a)
        {
            // Ellipse of 22 projected segments lying just above the chassis top, filled with flat
            // translucent black.
            var path = new PathF();
            for (int i = 0; i <= 22; i++)
            {
                float ang = i * 2f * MathF.PI / 22f;
                var p = Project(wcx + rx * MathF.Cos(ang), wcy + ry * MathF.Sin(ang), CTZ + 0.015f);
                if (i == 0) path.MoveTo(p.X, p.Y);
                else path.LineTo(p.X, p.Y);
            }
            path.Close();
            cv.FillColor = Rgba(0, 0, 0, a);
            cv.FillPath(path);
        }

        // Smooth Catmull-Rom wire through the given world points
        void Wire((float X, float Y, float Z)[] pts, Color core, float width)
        {
            // A path needs at least two points.
            if (pts.Length < 2) return;
            var path = new PathF();
            bool first = true;
            for (int s = 0; s < pts.Length - 1; s++)
            {
                // Clamped indices repeat the end points for the first and last segments, so the
                // curve still starts and ends on them.
                var p0 = pts[Math.Max(0, s - 1)];
                var p1 = pts[s];
                var p2 = pts[s + 1];
                var p3 = pts[Math.Min(pts.Length - 1, s + 2)];
                // Ten samples per segment at t = 0 to 0.9; t = 1 is the next segment's start, and
                // the last point is appended after the loop.
                for (int i = 0; i < 10; i++)
                {
                    float t = i / 10f;
                    float t2 = t * t;
                    float t3 = t2 * t;
                    var p = Project(Spline(p0.X, p1.X, p2.X, p3.X, t, t2, t3),
                                    Spline(p0.Y, p1.Y, p2.Y, p3.Y, t, t2, t3),
                                    Spline(p0.Z, p1.Z, p2.Z, p3.Z, t, t2, t3));
                    if (first)
                    {
                        path.MoveTo(p.X, p.Y);
                        first = false;
                    }
                    else
                    {
                        path.LineTo(p.X, p.Y);
                    }
                }
            }
            // The final control point is added explicitly because no segment samples t = 1.
            var last = pts[pts.Length - 1];
            var end = Project(last.X, last.Y, last.Z);
            path.LineTo(end.X, end.Y);

            // Three passes: a darker outline 1.4 px wider, the core color, then a thin lighter
            // stripe at 35% width; drawn immediately after the scene, so wires lie over the parts.
            cv.StrokeLineCap = LineCap.Round;
            cv.StrokeLineJoin = LineJoin.Round;
            cv.StrokeColor = Shift(core, -0.28f);
            cv.StrokeSize = width + 1.4f;
            cv.DrawPath(path);
            cv.StrokeColor = core;
            cv.StrokeSize = width;
            cv.DrawPath(path);
            cv.StrokeColor = Shift(core, 0.18f);
            cv.StrokeSize = width * 0.35f;
            cv.DrawPath(path);
            // Restores the cap and join so later strokes are not rounded.
            cv.StrokeLineCap = LineCap.Butt;
            cv.StrokeLineJoin = LineJoin.Miter;
        }

        // Uniform Catmull-Rom: it returns b at t = 0 and c at t = 1, e.g. at t = 1 the a and d
        // terms cancel and 0.5·2c remains.
        static float Spline(float a, float b, float c, float d, float t, float t2, float t3) =>
            0.5f * (2f * b + (-a + c) * t + (2f * a - 5f * b + 4f * c - d) * t2 + (-a + 3f * b - 3f * c + d) * t3);

        // Motor and sensor wires from the board
        void DrawWires()
        {
            // Wires run from the driver, so without the board none are drawn.
            if (!hasArduino) return;
            float top = CTZ;

            // A red and a dark wire start near the driver's terminals (y 8.3), arc over the top
            // and end just outside the chassis side at wheel height.
            if (hasLeftMotor)
            {
                Wire(new[] {
                    (-1.5f, 8.3f, top + 0.6f),
                    (-HW * 0.45f, 5f, top + 1.2f),
                    (-HW + 1.5f, 1.5f, top + 0.4f),
                    (-HW + 0.3f, 0.6f, WZC + WR * 0.55f),
                    (-HW - 0.4f, 0f, WZC + WR * 0.3f)
                }, Color.FromArgb("#D32F2F"), 1.6f);
                Wire(new[] {
                    (-0.6f, 8.3f, top + 0.6f),
                    (-HW * 0.4f, 4f, top + 1f),
                    (-HW + 1.6f, 1f, top + 0.3f),
                    (-HW + 0.2f, -0.4f, WZC + WR * 0.5f),
                    (-HW - 0.4f, -0.6f, WZC + WR * 0.28f)
                }, Color.FromArgb("#222428"), 1.6f);
            }

            // Mirror of the left-motor wires with X negated.
            if (hasRightMotor)
            {
                Wire(new[] {
                    (1.5f, 8.3f, top + 0.6f),
                    (HW * 0.45f, 5f, top + 1.2f),
                    (HW - 1.5f, 1.5f, top + 0.4f),
                    (HW - 0.3f, 0.6f, WZC + WR * 0.55f),
                    (HW + 0.4f, 0f, WZC + WR * 0.3f)
                }, Color.FromArgb("#D32F2F"), 1.6f);
                Wire(new[] {
                    (0.6f, 8.3f, top + 0.6f),
                    (HW * 0.4f, 4f, top + 1f),
                    (HW - 1.6f, 1f, top + 0.3f),
                    (HW - 0.2f, -0.4f, WZC + WR * 0.5f),
                    (HW + 0.4f, -0.6f, WZC + WR * 0.28f)
                }, Color.FromArgb("#222428"), 1.6f);
            }

            // Sensor wire colors are handed out in slot order and wrap after five.
            var wireColors = new[] {
                Color.FromArgb("#FBC02D"), Color.FromArgb("#43A047"), Color.FromArgb("#1E88E5"),
                Color.FromArgb("#FB8C00"), Color.FromArgb("#8E24AA")
            };
            int wi = 0;
            // Only IR and Ultrasonic parts in front slots are wired; QTR8 and other types get
            // none.
            foreach (var slot in Config.Slots.Where(s => !s.IsFixed
                         && (s.ComponentType == "IR" || s.ComponentType == "Ultrasonic")
                         && IsFrontSlot(s.Position)))
            {
                float wx = SlotWorldPos3D(slot.Position, HW, HL).X;
                // Each wire starts on the board side matching the sensor; a center sensor (x = 0)
                // takes the right side.
                float sideW = wx < 0 ? -3.5f : 3.5f;
                Wire(new[] {
                    (sideW, 1f, top + 2.3f),
                    (wx * 0.6f, HL * 0.45f, top + 1f),
                    (wx, HL - 2.5f, CBZ + 4.4f),
                    (wx, HL - 0.2f, CBZ + 3.9f)
                }, wireColors[wi % wireColors.Length], 1.1f);
                // Advances the color index only for wired slots.
                wi++;
            }
        }
    }

    /// <summary>
    /// World-space X/Y of each slot for 3D mode: front slots near the front edge at the same width
    /// fractions as the flat layout, wheel slots 1 unit outside the sides, Caster near the rear,
    /// everything else at the origin.
    /// </summary>
    private static (float X, float Y) SlotWorldPos3D(SlotPosition pos, float HW, float HL) =>
        pos switch
        {
            SlotPosition.FrontFarLeft  => (-HW * 0.85f, HL - 1f),
            SlotPosition.FrontLeft     => (-HW * 0.5f,  HL - 2.5f),
            SlotPosition.FrontCenter   => (0,            HL - 2.5f),
            SlotPosition.FrontRight    => ( HW * 0.5f,  HL - 2.5f),
            SlotPosition.FrontFarRight => ( HW * 0.85f, HL - 1f),
            SlotPosition.LeftWheel     => (-HW - 1f, 0),
            SlotPosition.RightWheel    => ( HW + 1f, 0),
            SlotPosition.Top           => (0, 0),
            SlotPosition.Caster        => (0, -HL + 1.5f),
            _                          => (0, 0)
        };
}
