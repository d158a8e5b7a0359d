/*
 * Paints a robot built from parts and mounted components onto a .NET MAUI canvas, with world x to
 * the right and world z up the screen, and turns screen touches back into world points, parts,
 * components and wiring sockets. All geometry comes from Metrics, which derives the ground origin
 * and the pixel-per-unit scale from the view size, Zoom and the two pan offsets, so drawing and
 * hit testing agree only while they read the same property values. The host sets the public
 * properties (mode flags, animation phase, live offsets, prop positions) and then lets Draw render
 * the whole scene in one pass. For pinch zoom, BeginPinch must run before UpdatePinch, which reads
 * the world point that BeginPinch stored.
 */
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas.Buddy;

/// <summary>
/// Dibuja la Estructura de Buddy como un plano 2D top-down sobre un "suelo"
/// (x a la derecha, z hacia arriba en el mundo).
/// </summary>
public class RoboBuilderDrawable : IDrawable
{
    public string? SelectedId    { get; set; }
    public bool    Simulating    { get; set; }
    /// <summary>
    /// Each periodic effect multiplies this phase by a whole multiple of pi, so effects loop
    /// smoothly as it cycles from 0 to 1.
    /// </summary>
    public float   AnimPhase     { get; set; }   // 0–1, bucle continuo durante simulación
    public bool    Live          { get; set; }   // Buddy dibujado encima del Canvas en vivo
    public float   LiveX         { get; set; }   // desplazamiento horizontal en metros (caminar)
    public float   LiveLean      { get; set; }   // radianes, inclinación del cuerpo
    public float   LiveDizzy     { get; set; }   // 0‑1 estrellas sobre la cabeza
    public float   WheelSpin     { get; set; }   // acumulador de giro ruedas
    /// <summary>
    /// A value of 1 means no deformation; Draw scales the body vertically by this value and widens
    /// it by 0.55 times the amount lost.
    /// </summary>
    public float   LiveSquash     { get; set; } = 1f;  // squash&stretch de patas
    public float  LiveJump       { get; set; }   // salto vertical en metros
    public (float X, float Y)? Finger  { get; set; }   // dedo del usuario en coords mundo
    public bool  Charging        { get; set; }
    /// <summary>
    /// Each entry is read by DrawAdventureProps as centre x, width and height in world units, in
    /// that order, whatever the tuple names say.
    /// </summary>
    public List<(float X, float Z, float W)> Obstacles { get; } = new();
    public bool  AdventureStage  { get; set; }
    public float? CatX           { get; set; }
    public float? HomeX          { get; set; }
    public float? ThiefX         { get; set; }
    public float? GrandpaX       { get; set; }
    public float? PlantX         { get; set; }
    public float? ChickX         { get; set; }
    public float? TeddyX         { get; set; }
    public float? FireX          { get; set; }
    public float  FireGrow       { get; set; }
    public bool  Spraying        { get; set; }
    public float  Darkness       { get; set; }
    public bool   HeroLightOn    { get; set; }

    public float  PanX           { get; set; }
    public bool               WiringMode { get; set; }
    public enum WireKind { Power, Ground, Signal }
    /// <summary>
    /// Describes a wire being dragged: the component id it starts from, its kind, and the current
    /// finger position in screen pixels. When compId matches no component, the wire is drawn from
    /// the socket of its kind.
    /// </summary>
    public (string compId, WireKind kind, float fx, float fy)? DragWire { get; set; }

    public float        Zoom         { get; set; } = 1.0f;
    /// <summary>
    /// Used both as a world-unit radius for the hero light and as a plain pixel size in several
    /// stickers and in the wire sag.
    /// </summary>
    public const float LiveBound = 26f;
    public const float MinZoom   = 0.6f;
    public const float MaxZoom   = 3.5f;
    /// <summary>
    /// A pixel radius that is not multiplied by the world scale, so component hit circles and
    /// selection rings keep the same screen size at every zoom.
    /// </summary>
    private const float CompHitR = 22f;

    /// <summary>
    /// The world point under the pinch centre, captured by BeginPinch and held fixed on screen by
    /// every later UpdatePinch.
    /// </summary>
    private float _pinchWx, _pinchWz;             // punto de pellizco en coords mundo
    /// <summary>
    /// Screen-pixel offsets added to the origin in Metrics; ResetZoom clears them and UpdatePinch
    /// rewrites them.
    /// </summary>
    public float UserPanX { get; set; }
    public float UserPanY { get; set; }

    /// <summary>
    /// Returns the first unwired connection, checked in the fixed order power, ground, signal, or
    /// null once all three are wired. DrawWiring uses the result to pick the colour of the pulsing
    /// hint ring.
    /// </summary>
    public static WireKind? NextNeededWire(MountedComponent c)
    {
        if (!c.WiredPower) return WireKind.Power;
        if (!c.WiredGround) return WireKind.Ground;
        if (!c.WiredSignal) return WireKind.Signal;
        return null;
    }

    /// <summary>
    /// Stores the world point under the pinch midpoint, computed with the current zoom and pan, so
    /// that UpdatePinch can keep that point still.
    /// </summary>
    public void BeginPinch(float midX, float midY, float w, float h)
    {
        (_pinchWx, _pinchWz) = ScreenToWorld(midX, midY, w, h);
    }

    /// <summary>
    /// Solves the Metrics mapping for the pan offsets so that the world point saved by BeginPinch
    /// lands back on the new midpoint at the new zoom. The screen x is ox + wx*sc and must equal
    /// midX, where ox = w/2 - PanX + UserPanX; solving that gives the UserPanX line. The screen y
    /// is oy - wz*sc and must equal midY, where oy = 0.82h + UserPanY, which gives UserPanY.
    /// </summary>
    public void UpdatePinch(float zoom, float midX, float midY, float w, float h)
    {
        // Clamping happens before the scale is computed, so a pinch that would go past the limits
        // still re-centres correctly at the clamped zoom.
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        // This must match the scale computed in Metrics; if the two differ, the pinch point drifts
        // under the fingers.
        var sc = MathF.Min(w / 72f, h / 52f) * Zoom;
        UserPanX = midX - (w / 2f - PanX) - _pinchWx * sc;
        UserPanY = midY - h * 0.82f + _pinchWz * sc;
    }

    public void ResetZoom()
    {
        Zoom = 1f;
        UserPanX = UserPanY = 0;
    }

    // ── helpers de color ────────────────────────────────────────────────

    private static readonly Color MechDark = Color.FromArgb("#2B2F33");
    private static readonly Color MechEye  = Color.FromArgb("#3AD15A");

    /// <summary>
    /// Converts 0–255 channels, including alpha, into the 0–1 floats that Color expects.
    /// </summary>
    private static Color Rgba(byte r, byte g, byte b, byte a)
        => new(r / 255f, g / 255f, b / 255f, a / 255f);

    /// <summary>
    /// Lightens (positive a) or darkens (negative a) a colour by adding the same amount to each RGB
    /// channel, clamped to 0–1, and keeps its alpha. For example, a red of 0.8 shifted by 0.35
    /// clamps to 1.0, while a blue of 0.2 shifted by -0.24 clamps to 0.
    /// </summary>
    private static Color Shift(Color c, float a)
        => new(
            Math.Clamp(c.Red   + a, 0f, 1f),
            Math.Clamp(c.Green + a, 0f, 1f),
            Math.Clamp(c.Blue  + a, 0f, 1f),
            c.Alpha);

    /// <summary>
    /// Replaces a gradient fill paint with a plain solid paint, so a later FillColor fill is not
    /// painted with the previous gradient. Every gradient fill in this class is followed by a call
    /// to this method.
    /// </summary>
    private static void ResetFillPaint(ICanvas cv)
        => cv.SetFillPaint(new SolidPaint(Microsoft.Maui.Graphics.Colors.Black), new RectF(0, 0, 1, 1));

/// <summary>
/// The world-to-screen mapping shared by all drawing and hit tests. At zoom 1 the view fits 72
/// world units across and 52 up; for example, w=720 and h=520 give a scale of 10, while h=260
/// limits it to 5. The world origin sits at the horizontal centre, shifted by -PanX+UserPanX, on a
/// ground line at 82% of the height plus UserPanY.
/// </summary>
public (float ox, float oy, float sc) Metrics(float w, float h)
{
    var baseSc = MathF.Min(w / 72f, h / 52f);
    var sc = baseSc * Zoom;
    return (w / 2f - PanX + UserPanX, h * 0.82f + UserPanY, sc);
}

/// <summary>
/// Inverts Metrics. Screen y grows downward while world z grows upward, so z comes from oy - py.
/// For example, with oy=400 and sc=10, py=300 gives z=10.
/// </summary>
public (float x, float z) ScreenToWorld(float px, float py, float w, float h)
{
    var (ox, oy, sc) = Metrics(w, h);
    return ((px - ox) / sc, (oy - py) / sc);
}

    /// <summary>
    /// Returns the component whose centre is nearest to the touch among those whose hit circle
    /// contains it, so overlapping components resolve to the closest one. Centres use the
    /// unanimated world position, ignoring the live offsets.
    /// </summary>
    public string? HitComponent(float px, float py, float w, float h)
    {
        var (ox, oy, sc) = Metrics(w, h);
        string? best = null;
        var bestDist = float.MaxValue;
        foreach (var c in Structure.Components)
        {
            var cx = ox + c.X * sc;
            var cy = oy - c.Z * sc;
            // The pixel radius grows with the larger of the two stretched scales and never shrinks
            // below half of CompHitR. For example, Scale 1 with SclX 2 gives 44 px, while Scale
            // 0.2 gives the floor of 11 px.
            var r = CompHitR * MathF.Max(0.5f, MathF.Max(c.Scale * c.SclX, c.Scale * c.SclZ));
            var d = MathF.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
            if (d < r && d < bestDist) { bestDist = d; best = c.Id; }
        }
        return best;
    }

    /// <summary>
    /// Tests every part and keeps the last one hit. Draw paints parts in the same list order, so
    /// the last match is the one painted on top.
    /// </summary>
    public string? HitPart(float px, float py, float w, float h)
    {
        var (ox, oy, sc) = Metrics(w, h);
        string? best = null;
        foreach (var p in Structure.Parts)
        {
            var cx = ox + p.X * sc;
            // p.Z is the bottom of the part, so its centre sits half a height above that, flipped
            // into screen y.
            var cy = oy - (p.Z + p.H / 2f) * sc;
            var halfW = p.W / 2f * sc;
            // The hit box uses the same full height that Draw paints, whatever the part's
            // tilt about X.
            var halfH = p.H / 2f * sc;
            // Cylinders are never tilted in Draw, so their rotation is ignored here too, keeping
            // the hit box aligned with what is painted.
            var angle = p.Type == PartType.Cylinder ? 0f : p.RotZ;
            float dx = px - cx, dy = py - cy;
            // Rotates the touch offset by -angle into the part's own frame, undoing the canvas
            // rotation Draw applies about the part centre. After that, a plain axis-aligned box
            // test is enough.
            var localX = dx * MathF.Cos(angle) + dy * MathF.Sin(angle);
            var localY = -dx * MathF.Sin(angle) + dy * MathF.Cos(angle);
            if (MathF.Abs(localX) <= halfW && MathF.Abs(localY) <= halfH)
                best = p.Id;
        }
        return best;
    }

    /// <summary>
    /// Paints in back-to-front order: background, ground line, scenery, the parts and components
    /// (inside the live body transform when Live), the wiring panel in edit mode, live overlays,
    /// and finally screen-space darkness and the finger ring. The dirty rectangle's size is used as
    /// the full view size for Metrics, so hit tests must pass the same width and height.
    /// </summary>
    public void Draw(ICanvas cv, RectF dirty)
    {
        cv.SetFillPaint(
            new RadialGradientPaint {
                Center     = new Point(0.5, 0.4),
                Radius     = 0.9,
                GradientStops = new[] {
                    new PaintGradientStop(0f, Color.FromArgb("#1B2740")),
                    new PaintGradientStop(1f, Color.FromArgb("#0A0F1A")),
                }},
            new RectF(0, 0, dirty.Width, dirty.Height));
        // The background fills from (0,0) with the dirty rectangle's size, not its offset.
        cv.FillRectangle(0, 0, dirty.Width, dirty.Height);
        ResetFillPaint(cv);

        var w = dirty.Width;
        var h = dirty.Height;
        var (ox, oy, sc) = Metrics(w, h);

        // "Suelo" (línea de la base)
        cv.StrokeColor = Rgba(42, 58, 82, 160);
        cv.StrokeSize = 2;
        // The ground line is drawn at oy, the screen y of world z=0, where parts with Z=0 rest.
        cv.DrawLine(0, oy, w, oy);

        // ── nivel aventura: decorado táctil ──────────────────────
        if (Live)
        {
            if (!AdventureStage)
            {
                // Outside the adventure stage, live mode shows two posts at world x = ±30, each 27
                // world units tall (30 times 0.9) with a wider cap. Their width is fixed in
                // pixels, but their position and height follow the zoom.
                foreach (var side in new[] { -30f, 30f })
                {
                    var rx = ox + side * sc;
                    cv.FillColor = Rgba(58, 74, 102, 200);
                    cv.FillRoundedRectangle(rx - 3, oy - 30 * sc * 0.9f, 6, 30 * sc * 0.9f, 3);
                    cv.FillColor = Rgba(85, 104, 136, 220);
                    cv.FillRoundedRectangle(rx - 6, oy - 30 * sc * 0.9f - 5, 12, 6, 3);
                }
            }
            else
            {
                DrawAdventureProps(cv, ox, oy, sc);
            }
        }

        // Cuerpo: miembros → tronco → cabeza (de atrás adelante)
        var bodyX = Live
            ? (Structure.Parts.Count > 0 ? Structure.Parts.Average(p => p.X) : 0f)
            : 0f;
        var bcx = ox + bodyX * sc;

        if (Live)
        {
            // This SaveState is only undone by the RestoreState after the live overlays, which
            // sits under the same Live test, so the two stay balanced. Everything drawn in between
            // (parts, components, the charging and dizzy effects) moves with the body.
            cv.SaveState();
            // Walk and jump come first. A positive jump moves the body up the screen, which is why
            // its pixel offset is negated.
            cv.Translate(LiveX * sc, -LiveJump * sc);
            // Squash & stretch (patas dobladas al pisar)
            cv.Translate(bcx, oy);
            cv.Scale(1f + (1f - LiveSquash) * 0.55f, LiveSquash);
            if (MathF.Abs(LiveLean) > 0.001f)
                cv.Rotate((float)(LiveLean * 180.0 / Math.PI));
            cv.Translate(-bcx, -oy);
        }

        foreach (var p in Structure.Parts)
        {
            var cx = ox + p.X * sc;
            var cy = oy - (p.Z + p.H / 2f) * sc;
            var halfW = p.W / 2f * sc;
            var halfH = p.H / 2f * sc;
            var sel = p.Id == SelectedId;
            var isCylinder = p.Type == PartType.Cylinder;
            var c = Color.FromArgb(p.ColorHex);

            // Rotación de la pieza: pivota alrededor de su centro
            var doTilt = !isCylinder && MathF.Abs(p.RotZ) > 0.001f;

            cv.FillColor = Rgba(0, 0, 0, 55);
            // The ground shadow is drawn before any tilt, so it stays flat on the ground line
            // whatever the part's rotation. Its height is at least 6 px.
            cv.FillEllipse(cx - halfW, oy - 4, halfW * 2, MathF.Max(6f, halfH * 0.22f));

            if (doTilt)
            {
                cv.SaveState();
                // Rotates about the part centre. The matching RestoreState at the end of this
                // iteration keeps the rotation from leaking into later parts.
                cv.Rotate((float)(p.RotZ * 180.0 / Math.PI), cx, cy);
            }
            // The role decides the look before the shape does: mouths and mechanical roles get
            // their own drawing, then cylinders become ellipses and everything else becomes a
            // rounded box with corners at 34% of the smaller half-size.
            if (p.Role == "mouth")
            {
                DrawMouth(cv, cx, cy, halfW, halfH, p.Variant, c);
            }
            else if (RoboCatalog.IsMech(p.Role))
            {
                DrawMech(cv, p.Role, cx, cy, halfW, halfH, c);
            }
            else if (isCylinder)
            {
                FillMetalEllipse(cv, cx - halfW, cy - halfH, halfW * 2, halfH * 2, c);
            }
            else
            {
                FillMetalRect(cv, cx - halfW, cy - halfH, halfW * 2, halfH * 2,
                              MathF.Min(halfW, halfH) * 0.34f, c);
            }

            // En vivo, los cilindros del cuerpo (ruedas) muestran radios que giran con WheelSpin.
            if (Live && isCylinder)
            {
                cv.StrokeColor = Shift(c, 0.35f);
                cv.StrokeSize = 2;
                // Draws three spokes 120 degrees apart (pi/1.5 equals 2pi/3), offset by WheelSpin
                // so they turn. They reach 80% of each half-axis, which keeps them inside the rim
                // even on elliptical wheels.
                for (var k = 0; k < 3; k++)
                {
                    var a = WheelSpin + k * (float)Math.PI / 1.5f;
                    cv.DrawLine(cx, cy, cx + MathF.Cos(a) * halfW * 0.8f, cy + MathF.Sin(a) * halfH * 0.8f);
                }
                cv.FillColor = Shift(c, -0.2f);
                cv.FillEllipse(cx - 3, cy - 3, 6, 6);
            }

            // The outline is drawn while the tilt is still applied, so it follows the rotated
            // part, with a 3 px margin on every side.
            if (sel)
                DrawSelection(cv, cx - halfW - 3, cy - halfH - 3, halfW * 2 + 6, halfH * 2 + 6, isCylinder);
            if (doTilt) cv.RestoreState();
        }

        // Componentes montados (encima de sus partes)
        foreach (var c in Structure.Components)
        {
            var cx = ox + c.X * sc;
            var cy = oy - c.Z * sc;
            var isSel = c.Id == SelectedId;
            // Each stretch factor is floored at 0.3, so a component never collapses to nothing.
            // Component sizes are in pixels and do not change with zoom; only their positions
            // follow the world scale.
            var sclX = MathF.Max(0.3f, c.Scale * c.SclX);
            var sclZ = MathF.Max(0.3f, c.Scale * c.SclZ);
            var s    = MathF.Max(sclX, sclZ);

            cv.SaveState();
            // Translating to the centre, then rotating, then scaling lets each sticker method draw
            // around (0,0) in its own local frame. The save/restore pair limits all of this to one
            // component.
            cv.Translate(cx, cy);
            if (MathF.Abs(c.Rot) > 0.001f)
                cv.Rotate((float)(c.Rot * 180.0 / Math.PI));
            cv.Scale(sclX, sclZ);
            DrawComponent(cv, c.Type, 0, 0);
            cv.RestoreState();

            // The overlay is drawn after the restore, unrotated, and sized by the larger stretch
            // factor instead of per-axis scaling.
            if (Simulating && c.Active)
                DrawActiveOverlay(cv, c.Type, cx, cy, s);

            if (isSel)
            {
                // The selection ring uses the drawing stretch factor, floored at 0.3, while
                // HitComponent floors at 0.5. The ring can therefore be smaller than the hit
                // circle on tiny components.
                var r = CompHitR * s;
                cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFD54F");
                cv.StrokeSize = 2.5f;
                // The dash pattern is cleared right after the ring, so later strokes are drawn
                // solid.
                cv.StrokeDashPattern = new float[] { 4, 3 };
                cv.DrawEllipse(cx - r, cy - r, r * 2, r * 2);
                cv.StrokeDashPattern = null;
            }

            // Ultrasónico en vivo: dos ojos (blancos + pupila) que miran hacia el dedo en pantalla
            if (Live && c.Type == MountType.Ultrasonic)
            {
                float ex, ey;
                if (Finger.HasValue)
                {
                    // The body is drawn shifted by LiveX, so the sensor's actual world x is c.X +
                    // LiveX. The direction to the finger is normalised and multiplied by 3.2 px,
                    // giving a fixed-size glance. Screen y points down, so the vertical offset is
                    // negated.
                    var fdx = Finger.Value.X - (c.X + LiveX);
                    var fdy = Finger.Value.Y - c.Z;
                    // The minimum length of 0.001 avoids dividing by zero when the finger sits
                    // exactly on the sensor.
                    var fl = MathF.Max(0.001f, MathF.Sqrt(fdx * fdx + fdy * fdy));
                    ex = fdx / fl * 3.2f; ey = -fdy / fl * 3.2f;
                }
                else
                {
                    // With no finger, the pupils wander: x completes one cycle and y two cycles
                    // per phase, tracing a figure-of-eight up to 2.2 by 1.2 px.
                    ex = MathF.Cos(AnimPhase * (float)Math.PI * 2) * 2.2f;
                    ey = MathF.Sin(AnimPhase * (float)Math.PI * 4) * 1.2f;
                }
                // The eye offsets of ±9 px scaled by sclX line up with the two transducer rings
                // that DrawUltrasonic draws at ±9 in local coordinates.
                foreach (var eo in new[] { -9f * sclX, 9f * sclX })
                {
                    cv.FillColor = Microsoft.Maui.Graphics.Colors.White;
                    cv.FillEllipse(cx + eo + ex - 2.6f, cy + ey - 2.6f, 5.2f, 5.2f);
                    cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0A0F1A");
                    cv.FillEllipse(cx + eo + ex - 1.1f, cy + ey - 1.1f, 2.2f, 2.2f);
                }
            }
        }
            // Cables de cableado (conector + cables desde componentes cableados + cable en arrastre)
            if (WiringMode && !Live)
                DrawWiring(cv, w, h, ox, oy, sc);

            // ── overlays aventura (dentro de la "cámara" de Buddy) ───
            if (Live)
            {
                // The charge ring is centred on the mean part centre and pulses between 11 and 17
                // world units, four times per phase. Because it is drawn inside the body
                // transform, it moves, squashes and leans with Buddy.
                if (Charging)
                {
                    var chy = Structure.Parts.Count > 0 ? Structure.Parts.Average(p => p.Z + p.H / 2) : 8f;
                    var chx = Structure.Parts.Count > 0 ? Structure.Parts.Average(p => p.X) : 0f;
                    var hcx = ox + chx * sc;
                    var hcy = oy - chy * sc;
                    var hr = (14f + 3f * MathF.Sin(AnimPhase * (float)Math.PI * 8)) * sc;
                    cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#7CFC00").WithAlpha(0.75f);
                    cv.StrokeSize = 3.5f;
                    cv.DrawEllipse(hcx - hr, hcy - hr, hr * 2, hr * 2);
                    // The bolt sits 6 world units above the highest part top, or above z=18 when
                    // there are no parts.
                    var hTopY = Structure.Parts.Count > 0 ? Structure.Parts.Max(p => p.Z + p.H) : 18f;
                    var hBolX = hcx;
                    var hBolY = oy - (hTopY + 6f) * sc;
                    var bolt = new PathF();
                    bolt.MoveTo(hBolX - 4, hBolY - 9);
                    bolt.LineTo(hBolX + 2, hBolY - 2);
                    bolt.LineTo(hBolX - 2, hBolY + 1);
                    bolt.LineTo(hBolX + 4, hBolY + 9);
                    cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFEB3B");
                    cv.StrokeSize = 3f;
                    cv.DrawPath(bolt);
                }
                if (LiveDizzy > 0.01f)
                {
                    var topY = Structure.Parts.Count > 0 ? Structure.Parts.Max(p => p.Z + p.H) : 18f;
                    var hcx = ox + (Structure.Parts.Count > 0 ? Structure.Parts.Average(p => p.X) : 0f) * sc;
                    var icy = oy - (topY + 5f) * sc;
                    // Three stars spaced 120 degrees apart orbit 5 units above the top on a
                    // flattened 7-by-2.2 unit ellipse, making three turns per phase. LiveDizzy,
                    // clamped to 0–1, sets their opacity.
                    for (var i = 0; i < 3; i++)
                    {
                        var ang = AnimPhase * (float)Math.PI * 6 + i * (float)Math.PI * 2 / 3;
                        var ix = hcx + MathF.Cos(ang) * 7f * sc;
                        var iy = icy + MathF.Sin(ang) * 2.2f * sc;
                        cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFD54F")
                            .WithAlpha(Math.Clamp(LiveDizzy, 0f, 1f));
                        cv.StrokeSize = 2.2f;
                        cv.DrawLine(ix - 5, iy, ix + 5, iy);
                        cv.DrawLine(ix, iy - 5, ix, iy + 5);
                        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFD54F")
                            .WithAlpha(Math.Clamp(LiveDizzy, 0f, 1f));
                        cv.FillEllipse(ix - 1.8f, iy - 1.8f, 3.6f, 3.6f);
                    }
                }
                cv.RestoreState();

                // Darkness is drawn after the restore, in plain screen space, and covers from the
                // top down to 4 px below the ground line. Its opacity is capped at 0.88, so the
                // scene never goes fully black.
                if (Darkness > 0.02f)
                {
                    cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#050810").WithAlpha(Math.Clamp(Darkness, 0f, 0.88f));
                    cv.FillRectangle(0, 0, w, oy + 4);
                    if (HeroLightOn)
                    {
                        // The body transform is no longer active here, so the light adds LiveX and
                        // LiveJump itself to stay on Buddy. It ignores squash and lean.
                        var hlx = (Structure.Parts.Count > 0 ? Structure.Parts.Average(p => p.X) : 0f) + LiveX;
                        var hly = Structure.Parts.Count > 0 ? Structure.Parts.Average(p => p.Z + p.H / 2f) : 8f;
                        var hcx = ox + hlx * sc;
                        var hcy = oy - (hly + LiveJump) * sc;
                        // The radius is LiveBound world units, breathing between 95% and 100%
                        // three times per phase. The gradient fades to transparent at the edge of
                        // the circle.
                        var hr = LiveBound * sc * (0.95f + 0.05f * MathF.Sin(AnimPhase * (float)Math.PI * 6));
                        cv.SetFillPaint(
                            new RadialGradientPaint {
                                Center = new Point(0.5, 0.5), Radius = 0.5,
                                GradientStops = new[] {
                                    new PaintGradientStop(0f, Color.FromArgb("#FFF3C0").WithAlpha(0.55f)),
                                    new PaintGradientStop(0.6f, Color.FromArgb("#FFE082").WithAlpha(0.22f)),
                                    new PaintGradientStop(1f, Microsoft.Maui.Graphics.Colors.Transparent),
                                }},
                            new RectF(hcx - hr, hcy - hr, hr * 2, hr * 2));
                        cv.FillEllipse(hcx - hr, hcy - hr, hr * 2, hr * 2);
                        ResetFillPaint(cv);
                    }
                }

                // Aguja táctil (en coordenadas de pantalla, sin transform como los demás overlays)
                if (Finger.HasValue)
                {
                    var f = Finger.Value;
                    // The finger position is in world units, so it is mapped with ox, oy and sc,
                    // without the body transform. The ring radius pulses between 5 and 11 px,
                    // twice per phase.
                    var sx = ox + f.X * sc;
                    var sy = oy - f.Y * sc;
                    cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#5EE8FF").WithAlpha(0.8f);
                    cv.StrokeSize = 2f;
                    var r = 8f + 3f * MathF.Sin(AnimPhase * (float)Math.PI * 4);
                    cv.DrawEllipse(sx - r, sy - r, r * 2, r * 2);
                }
            }
        }

        /// <summary>
        /// Only called outside live mode, so it draws in untransformed screen space. In order it
        /// draws the socket panel, the three sockets, each component's wires and status dots, hint
        /// rings for the next needed connection, and finally any wire being dragged. Sockets are at
        /// fixed pixel positions, while component ends follow the world mapping.
        /// </summary>
        private void DrawWiring(ICanvas cv, float w, float h, float ox, float oy, float sc)
        {
            var (px, py) = SocketPos(WireKind.Power, w, h);
            var signalY = SocketPos(WireKind.Signal, w, h).Item2;
            var x = px - 30;
            var y = py - 66;
            // The panel starts 66 px above the power socket and ends 30 px below the signal
            // socket. With the fixed 56 px spacing that gives 112 + 96 = 208 px of height and room
            // for the heart above the first socket.
            var width = 60f; var height = (signalY - py) + 96f;
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#12395A");
            cv.FillRoundedRectangle(x, y, width, height, 12);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#2E86C1");
            cv.StrokeSize = 2;
            cv.DrawRoundedRectangle(x, y, width, height, 12);
            // The heart scales by ±10% twice per phase. Its bottom point and two cubic lobes are
            // built mirrored around heartX.
            var pumpS = 1 + 0.1f * MathF.Sin(AnimPhase * (float)Math.PI * 4);
            var heartX = px;
            var heartY = y + 30;
            var hs = 11 * pumpS;
            PathF heart = new PathF();
            heart.MoveTo(heartX, heartY + hs);
            heart.CurveTo(heartX - hs * 1.6f, heartY - hs * 0.2f, heartX - hs * 0.9f, heartY - hs * 1.2f, heartX, heartY - hs * 0.35f);
            heart.CurveTo(heartX + hs * 0.9f, heartY - hs * 1.2f, heartX + hs * 1.6f, heartY - hs * 0.2f, heartX, heartY + hs);
            heart.Close();
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#FF5D73");
            cv.FillPath(heart);
            var pulse = 0.5f + 0.5f * MathF.Sin(AnimPhase * (float)Math.PI * 4);
            foreach (var kind in Enum.GetValues<WireKind>())
            {
                var (bx, by) = SocketPos(kind, w, h);
                var hasDrag = DragWire.HasValue;
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0A0F1A");
                // Socket discs are 44 px across, that is 2*CompHitR. During any drag their rings
                // thicken and pulse in opacity.
                cv.FillEllipse(bx - CompHitR, by - CompHitR, 44, 44);
                cv.StrokeColor = hasDrag ? WireColor(kind).WithAlpha(0.55f + 0.45f * pulse) : WireColor(kind);
                cv.StrokeSize = hasDrag ? 5 : 3.5f;
                cv.DrawEllipse(bx - CompHitR, by - CompHitR, 44, 44);
                DrawWireSymbol(cv, kind, bx, by, 9);
            }
            foreach (var c in Structure.Components)
            {
                var cx = ox + c.X * sc;
                var cy = oy - c.Z * sc;
                // Here the stretch factor is floored at 1, so wire ends and dots spread out but
                // never crowd together on small components.
                var s = MathF.Max(1f, MathF.Max(c.Scale * c.SclX, c.Scale * c.SclZ));
                foreach (var kind in Enum.GetValues<WireKind>())
                {
                    var wired = kind switch { WireKind.Power => c.WiredPower, WireKind.Ground => c.WiredGround, _ => c.WiredSignal };
                    if (wired)
                    {
                        var (bx, by) = SocketPos(kind, w, h);
                        // The wire end is shifted by (kind-1)*6*s, placing power, ground and
                        // signal at -6, 0 and +6 px times the scale. That way three wires into one
                        // component do not overlap.
                        DrawWireCurve(cv, bx, by, cx + ((int)kind - 1) * 6 * s, cy + 4, WireColor(kind), 3);
                    }
                    // The status dots sit 34*s px above the component centre at -12, 0 and +12 px.
                    // A dot is filled in the wire colour when connected and dark when not.
                    var dotX = cx + ((int)kind - 1) * 12; var dotY = cy - 34 * s;
                    cv.FillColor = wired ? WireColor(kind) : Microsoft.Maui.Graphics.Color.FromArgb("#1B2740");
                    cv.FillEllipse(dotX - 4.5f, dotY - 4.5f, 9, 9);
                    cv.StrokeColor = WireColor(kind).WithAlpha(wired ? 1f : 0.5f);
                    cv.StrokeSize = 1.6f;
                    cv.DrawEllipse(dotX - 4.5f, dotY - 4.5f, 9, 9);
                }
                var needed = NextNeededWire(c);
                // No hint ring is drawn on the component whose wire is currently being dragged.
                // The ring grows by up to 3 px with the pulse.
                if (needed.HasValue && (!DragWire.HasValue || DragWire.Value.compId != c.Id))
                {
                    var r = CompHitR * s + 6 + 3 * pulse;
                    cv.StrokeColor = WireColor(needed.Value).WithAlpha(0.35f + 0.4f * pulse);
                    cv.StrokeSize = 2.5f;
                    cv.DrawEllipse(cx - r, cy - r, r * 2, r * 2);
                }
            }
            if (DragWire.HasValue)
            {
                var d = DragWire.Value;
                var comp = Structure.Components.FirstOrDefault(m => m.Id == d.compId);
                float sx, sy;
                // A drag can start from either end. If compId matches a component, the wire runs
                // from that component (4 px below its centre) to the finger; otherwise it runs
                // from the socket of the dragged kind.
                if (comp is not null) { sx = ox + comp.X * sc; sy = oy - comp.Z * sc + 4; }
                else { var (fx, fy) = SocketPos(d.kind, w, h); sx = fx; sy = fy; }
                DrawWireCurve(cv, sx, sy, d.fx, d.fy, WireColor(d.kind), 4);
                if (comp is not null)
                {
                    // When dragging from a component, any socket within reach of the finger is
                    // highlighted as the drop target, using the same 48 px rule as SocketAt. The
                    // ring is drawn at the target socket's position.
                    var to = SocketAt(d.fx, d.fy, w, h);
                    if (to.HasValue)
                    {
                        var tgt = to.Value;
                        var (tx, ty) = SocketPos(tgt, w, h);
                        cv.StrokeColor = Microsoft.Maui.Graphics.Colors.White.WithAlpha(0.55f + 0.45f * pulse);
                        cv.StrokeSize = 4;
                        cv.DrawEllipse(tx - 28, ty - 28, 56, 56);
                    }
                }
                else
                {
                    // When dragging from a socket, the nearest component within 64 px of the
                    // finger is highlighted instead, with a ring 14 px beyond its scaled hit
                    // radius.
                    var target = WiringComponentAt(d.fx, d.fy, w, h);
                    if (target is not null)
                    {
                        var comp2 = Structure.Components.FirstOrDefault(m => m.Id == target);
                        if (comp2 is not null)
                        {
                            var tcx = ox + comp2.X * sc; var tcy = oy - comp2.Z * sc;
                            var s = MathF.Max(1f, MathF.Max(comp2.Scale * comp2.SclX, comp2.Scale * comp2.SclZ));
                            var rr = CompHitR * s + 14;
                            cv.StrokeColor = Microsoft.Maui.Graphics.Colors.White.WithAlpha(0.55f + 0.45f * pulse);
                            cv.StrokeSize = 4;
                            cv.DrawEllipse(tcx - rr, tcy - rr, rr * 2, rr * 2);
                        }
                    }
                }
                // The finger end of the dragged wire is drawn last, as a 16 px knob in the wire
                // colour, so it sits above everything else.
                cv.FillColor = WireColor(d.kind);
                cv.FillEllipse(d.fx - 8, d.fy - 8, 16, 16);
                cv.StrokeColor = Microsoft.Maui.Graphics.Colors.White;
                cv.StrokeSize = 2;
                cv.DrawEllipse(d.fx - 8, d.fy - 8, 16, 16);
            }
        }

        private static Microsoft.Maui.Graphics.Color WireColor(WireKind k) => k switch
        {
            WireKind.Power  => Microsoft.Maui.Graphics.Color.FromArgb("#FF5252"),
            WireKind.Ground => Microsoft.Maui.Graphics.Color.FromArgb("#546E7A"),
            _               => Microsoft.Maui.Graphics.Color.FromArgb("#FFD54F"),
        };

        /// <summary>
        /// Draws a plus for power, a single bar for ground and a zigzag for signal, each spanning
        /// ±s around the point, with stroke width 32% of s but at least 2 px.
        /// </summary>
        private static void DrawWireSymbol(ICanvas cv, WireKind k, float x, float y, float s)
        {
            cv.StrokeColor = WireColor(k);
            cv.StrokeSize = MathF.Max(2f, s * 0.32f);
            switch (k)
            {
                case WireKind.Power:
                    cv.DrawLine(x - s, y, x + s, y);
                    cv.DrawLine(x, y - s, x, y + s);
                    break;
                case WireKind.Ground:
                    cv.DrawLine(x - s, y, x + s, y);
                    break;
                default:
                    var p2 = new PathF();
                    p2.MoveTo(x - s, y - s * 0.9f);
                    p2.LineTo(x + s * 0.25f, y - s * 0.15f);
                    p2.LineTo(x - s * 0.25f, y + s * 0.15f);
                    p2.LineTo(x + s, y + s * 0.9f);
                    cv.DrawPath(p2);
                    break;
            }
        }

        /// <summary>
        /// The model being drawn; every draw and hit test reads its Parts and Components lists
        /// directly. The default is an empty structure, so there is always something to draw even
        /// before one is assigned.
        /// </summary>
        public ProjectStructure Structure { get; set; } = new();

        /// <summary>
        /// Sockets sit in a fixed column at x=46 px, starting at 30% of the view height and spaced
        /// 56 px apart in enum order. The width is not used. For example, with h=600 the sockets
        /// are at y=180, 236 and 292.
        /// </summary>
        public (float px, float py) SocketPos(WireKind k, float w, float h)
            => (46, h * 0.30f + (int)k * 56f);

        /// <summary>
        /// Returns the socket nearest to the point, but only within 48 px; a point exactly 48 px
        /// away does not count.
        /// </summary>
        public WireKind? SocketAt(float px, float py, float w, float h)
        {
            WireKind? best = null;
            var bestDist = 48f;
            foreach (var kind in Enum.GetValues<WireKind>())
            {
                var (x, y) = SocketPos(kind, w, h);
                var d = MathF.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                if (d < bestDist) { bestDist = d; best = kind; }
            }
            return best;
        }

        /// <summary>
        /// Compares distances to unscaled component centres with a flat 64 px limit, which is
        /// looser than HitComponent. Component size plays no part here.
        /// </summary>
        public string? WiringComponentAt(float px, float py, float w, float h)
        {
            var (ox, oy, sc) = Metrics(w, h);
            string? best = null;
            var bestDist = 64f;
            foreach (var c in Structure.Components)
            {
                var cx = ox + c.X * sc;
                var cy = oy - c.Z * sc;
                var d = MathF.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                if (d < bestDist) { bestDist = d; best = c.Id; }
            }
            return best;
        }

        private static void DrawWireCurve(ICanvas cv, float x1, float y1, float x2, float y2, Microsoft.Maui.Graphics.Color col, float size)
        {
            var midX = (x1 + x2) / 2;
            // The control point sits below the lower endpoint (screen y grows downward) by
            // LiveBound px plus 6% of the horizontal span, so every wire sags. For example,
            // endpoints at y=100 and y=200 that are 300 px apart give a control y of 200 + 26 + 18
            // = 244.
            var bulge = MathF.Max(y1, y2) + LiveBound + MathF.Abs(x2 - x1) * 0.06f;
            var path = new PathF();
            path.MoveTo(x1, y1);
            path.QuadTo(midX, bulge, x2, y2);
            cv.StrokeColor = col;
            cv.StrokeSize = size;
            cv.DrawPath(path);
        }
        // ── infografías aventura ───────────────────

        private void DrawAdventureProps(ICanvas cv, float ox, float oy, float sc)
        {
            // obstáculos del entorno
            foreach (var (ox2, ow, oh) in Obstacles)
            {
                // Props are drawn before the live body transform, so they stay fixed to the world
                // while Buddy walks. Each size is in world units times sc, except the 7 px ground
                // shadows.
                var obx = ox + ox2 * sc;
                var owPx = ow / 2f * sc;
                var ohPx = oh * sc;
                cv.FillColor = Rgba(0, 0, 0, 55); cv.FillEllipse(obx - owPx, oy - 4, owPx * 2, 7);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#A66B2E");
                cv.FillRoundedRectangle(obx - owPx, oy - ohPx, owPx * 2, ohPx, 3);
                cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#7A4C1E"); cv.StrokeSize = 2;
                cv.DrawRoundedRectangle(obx - owPx, oy - ohPx, owPx * 2, ohPx, 3);
                // The two diagonals cross the box corner to corner, giving the crate its X brace.
                cv.DrawLine(obx - owPx, oy - ohPx, obx + owPx, oy);
                cv.DrawLine(obx + owPx, oy - ohPx, obx - owPx, oy);
            }

            // gato callejero
            if (CatX is float catA)
            {
                var cx = ox + catA * sc;
                var s = 5.2f * sc;
                // The tail arc's start angle swings by up to ±16 degrees (0.4 times 40), twice per
                // phase.
                var wag = MathF.Sin(AnimPhase * MathF.PI * 4) * 0.4f;
                cv.FillColor = Rgba(0, 0, 0, 55); cv.FillEllipse(cx - s * 0.8f, oy - 4, s * 1.6f, 7);
                cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#E8943A"); cv.StrokeSize = 3.5f;
                cv.DrawArc(cx + s * 0.5f, oy - s * 1.6f, s, s, 200 + wag * 40, 330, false, false);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#F2A549");
                cv.FillEllipse(cx - s * 0.85f, oy - s * 1.25f, s * 1.7f, s * 1.25f);
                cv.FillEllipse(cx - s * 0.62f, oy - s * 2.05f, s * 1.24f, s * 1.1f);
                var leftEar = new PathF(); leftEar.MoveTo(cx - s * 0.55f, oy - s * 1.9f); leftEar.LineTo(cx - s * 0.42f, oy - s * 2.45f); leftEar.LineTo(cx - s * 0.15f, oy - s * 2.05f); leftEar.Close();
                var rightEar = new PathF(); rightEar.MoveTo(cx + s * 0.55f, oy - s * 1.9f); rightEar.LineTo(cx + s * 0.42f, oy - s * 2.45f); rightEar.LineTo(cx + s * 0.15f, oy - s * 2.05f); rightEar.Close();
                cv.FillPath(leftEar); cv.FillPath(rightEar);
                cv.FillColor = Microsoft.Maui.Graphics.Colors.White;
                cv.FillEllipse(cx - s * 0.38f, oy - s * 1.75f, s * 0.32f, s * 0.36f);
                cv.FillEllipse(cx + s * 0.06f, oy - s * 1.75f, s * 0.32f, s * 0.36f);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1B2740");
                cv.FillEllipse(cx - s * 0.3f, oy - s * 1.68f, s * 0.16f, s * 0.2f);
                cv.FillEllipse(cx + s * 0.14f, oy - s * 1.68f, s * 0.16f, s * 0.2f);
            }

            // casita (me voy a mi casa)
            if (HomeX is float homeA)
            {
                var cx = ox + homeA * sc;
                var s = 6.5f * sc;
                var hgt = 7f * sc;
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#3E5C8A");
                cv.FillRoundedRectangle(cx - s / 2, oy - hgt * 0.62f, s, hgt * 0.62f, 2);
                var roof = new PathF(); roof.MoveTo(cx - s * 0.62f, oy - hgt * 0.6f); roof.LineTo(cx, oy - hgt * 1.1f); roof.LineTo(cx + s * 0.62f, oy - hgt * 0.6f); roof.Close();
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C0563A"); cv.FillPath(roof);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFE082");
                cv.FillRoundedRectangle(cx - s * 0.18f, oy - hgt * 0.45f, s * 0.36f, hgt * 0.3f, 2);
            }

            // abuelito con bastón
            if (GrandpaX is float grA)
            {
                var cx = ox + grA * sc;
                var bw = 5f * sc;
                // The cane's top end sways by up to 0.6 px while its tip stays planted on the
                // ground line.
                var sway = MathF.Sin(AnimPhase * MathF.PI * 2) * 0.6f;
                cv.FillColor = Rgba(0, 0, 0, 55); cv.FillEllipse(cx - bw * 0.9f, oy - 4, bw * 1.8f, 7);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#8A6FA8");
                cv.FillRoundedRectangle(cx - bw * 0.75f, oy - bw * 1.9f, bw * 1.5f, bw * 1.9f, bw * 0.4f);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#E8C49A");
                cv.FillEllipse(cx - bw * 0.5f, oy - bw * 2.75f, bw, bw);
                cv.FillColor = Microsoft.Maui.Graphics.Colors.White;
                cv.FillEllipse(cx - bw * 0.42f, oy - bw * 2.15f, bw * 0.84f, bw * 0.55f);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#D8D2C8");
                cv.FillArc(cx - bw * 0.5f, oy - bw * 2.8f, bw, bw * 0.7f, 0, 180, false);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1B2740");
                cv.FillEllipse(cx - bw * 0.3f, oy - bw * 2.45f, bw * 0.14f, bw * 0.16f);
                cv.FillEllipse(cx + bw * 0.16f, oy - bw * 2.45f, bw * 0.14f, bw * 0.16f);
                cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#8A5A2E"); cv.StrokeSize = 2.5f;
                cv.DrawLine(cx + bw * 0.95f, oy - bw * 1.5f + sway, cx + bw * 1.15f, oy);
            }

            // planta en su maceta
            if (PlantX is float plA)
            {
                var cx = ox + plA * sc;
                var h = 4.5f * sc;
                cv.FillColor = Rgba(0, 0, 0, 55); cv.FillEllipse(cx - h * 0.8f, oy - 4, h * 1.6f, 7);
                var pot = new PathF(); pot.MoveTo(cx - h * 0.7f, oy - h * 0.95f); pot.LineTo(cx + h * 0.7f, oy - h * 0.95f); pot.LineTo(cx + h * 0.45f, oy); pot.LineTo(cx - h * 0.45f, oy); pot.Close();
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#B5552E"); cv.FillPath(pot);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#8A3E20");
                cv.FillRoundedRectangle(cx - h * 0.78f, oy - h * 1.1f, h * 1.56f, h * 0.3f, 2);
                // The stem and leaves sway together by up to 8% of the plant size, once per phase.
                var sway = MathF.Sin(AnimPhase * MathF.PI * 2) * h * 0.08f;
                cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#4CAF50"); cv.StrokeSize = 3;
                cv.DrawLine(cx, oy - h * 1.05f, cx + sway, oy - h * 2.3f);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#66BB6A");
                cv.FillEllipse(cx + sway - h * 0.75f, oy - h * 2.5f, h * 0.8f, h * 0.45f);
                cv.FillEllipse(cx + sway - 1f, oy - h * 2.65f, h * 0.8f, h * 0.45f);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFD54F"); cv.FillEllipse(cx + sway - h * 0.18f, oy - h * 2.95f, h * 0.36f, h * 0.36f);
            }

            // ladrón con su saco
            if (ThiefX is float thA)
            {
                var cx = ox + thA * sc;
                var s = 4.6f * sc;
                // The whole figure bobs up and down by 2 px, four times per phase.
                var peek = MathF.Sin(AnimPhase * MathF.PI * 8) * 2f;
                cv.FillColor = Rgba(0, 0, 0, 55); cv.FillEllipse(cx - s * 0.8f, oy - 4, s * 1.6f, 7);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A2E38");
                cv.FillRoundedRectangle(cx - s * 0.7f, oy - s * 1.7f + peek, s * 1.4f, s * 1.7f, s * 0.4f);
                cv.FillEllipse(cx - s * 0.55f, oy - s * 2.6f + peek, s * 1.1f, s * 1.05f);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#11141B");
                cv.FillRoundedRectangle(cx - s * 0.6f, oy - s * 2.35f + peek, s * 1.2f, s * 0.42f, s * 0.2f);
                cv.FillColor = Microsoft.Maui.Graphics.Colors.White;
                cv.FillEllipse(cx - s * 0.36f, oy - s * 2.3f + peek, s * 0.26f, s * 0.26f);
                cv.FillEllipse(cx + s * 0.1f, oy - s * 2.3f + peek, s * 0.26f, s * 0.26f);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#E8E0C8"); // saco
                cv.FillEllipse(cx + s * 0.6f, oy - s * 1.5f + peek, s * 0.8f, s * 0.9f);
            }

            // pollito que aletea
            if (ChickX is float chA)
            {
                var cx = ox + chA * sc;
                var s = 4f * sc;
                // Negative sine values are cut to zero, so the chick only hops upward, by up to
                // 12% of its size, in three bursts per phase. Its legs stretch to stay attached to
                // the ground.
                var flap = MathF.Max(0, MathF.Sin(AnimPhase * MathF.PI * 6)) * s * 0.12f;
                cv.FillColor = Rgba(0, 0, 0, 55); cv.FillEllipse(cx - s * 0.7f, oy - 4, s * 1.4f, 7);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFD54F");
                cv.FillEllipse(cx - s * 0.7f, oy - s * 1.3f - flap, s * 1.4f, s * 1.3f);
                cv.FillEllipse(cx - s * 0.5f, oy - s * 2.15f - flap, s, s);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFC12E"); // alas
                cv.FillEllipse(cx - s * 0.85f, oy - s * 1.1f - flap, s * 0.4f, s * 0.6f);
                cv.FillEllipse(cx + s * 0.45f, oy - s * 1.1f - flap, s * 0.4f, s * 0.6f);
                var beak = new PathF(); beak.MoveTo(cx - s * 0.12f, oy - s * 1.75f - flap); beak.LineTo(cx + s * 0.12f, oy - s * 1.75f - flap); beak.LineTo(cx, oy - s * 1.5f - flap); beak.Close();
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#F2833A"); cv.FillPath(beak);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1B2740");
                cv.FillEllipse(cx - s * 0.32f, oy - s * 1.95f - flap, s * 0.16f, s * 0.18f);
                cv.FillEllipse(cx + s * 0.16f, oy - s * 1.95f - flap, s * 0.16f, s * 0.18f);
                cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#F2833A"); cv.StrokeSize = 2f;
                cv.DrawLine(cx - s * 0.28f, oy - flap * 0.4f, cx - s * 0.28f, oy);
                cv.DrawLine(cx + s * 0.28f, oy - flap * 0.4f, cx + s * 0.28f, oy);
            }

            // osito de peluche
            if (TeddyX is float tdA)
            {
                var cx = ox + tdA * sc;
                var s = 4.6f * sc;
                // The head and ears sway by up to 0.5 px while the body stays still.
                var sway = MathF.Sin(AnimPhase * MathF.PI * 2) * 0.5f;
                cv.FillColor = Rgba(0, 0, 0, 55); cv.FillEllipse(cx - s * 0.85f, oy - 4, s * 1.7f, 7);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#A1745B");
                cv.FillEllipse(cx - s * 0.72f, oy - s * 2.65f + sway, s * 0.5f, s * 0.5f);
                cv.FillEllipse(cx + s * 0.22f, oy - s * 2.65f + sway, s * 0.5f, s * 0.5f);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#D8AD8C");
                cv.FillEllipse(cx - s * 0.62f, oy - s * 2.55f + sway, s * 0.3f, s * 0.3f);
                cv.FillEllipse(cx + s * 0.32f, oy - s * 2.55f + sway, s * 0.3f, s * 0.3f);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#A1745B");
                cv.FillEllipse(cx - s * 1.0f, oy - s * 1.35f, s * 0.55f, s * 0.9f);
                cv.FillEllipse(cx + s * 0.45f, oy - s * 1.35f, s * 0.55f, s * 0.9f);
                cv.FillRoundedRectangle(cx - s * 0.75f, oy - s * 1.55f, s * 1.5f, s * 1.55f, s * 0.5f);
                cv.FillEllipse(cx - s * 0.6f, oy - s * 2.45f + sway, s * 1.2f, s * 1.1f);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#D8AD8C");
                cv.FillEllipse(cx - s * 0.4f, oy - s * 1.15f, s * 0.8f, s * 0.85f);
                cv.FillEllipse(cx - s * 0.3f, oy - s * 1.95f + sway, s * 0.6f, s * 0.45f);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#4A2E1E");
                cv.FillEllipse(cx - s * 0.1f, oy - s * 1.92f + sway, s * 0.2f, s * 0.16f);
                cv.FillEllipse(cx - s * 0.36f, oy - s * 2.18f + sway, s * 0.15f, s * 0.17f);
                cv.FillEllipse(cx + s * 0.21f, oy - s * 2.18f + sway, s * 0.15f, s * 0.17f);
            }

            // chimenea + bombero
            if (FireX is float fireA)
            {
                var sx = ox + fireA * sc;

                // Llamas: crecen con FireGrow
                if (FireGrow > 0.02f)
                {
                    // The fire width grows from 2.2 to 5.4 world units and its height from 3 to 11
                    // as FireGrow goes from 0 to 1. Values below 0.02 draw the cold fireplace
                    // instead.
                    var g = Math.Clamp(FireGrow, 0f, 1f);
                    var fw = (2.2f + 3.2f * g) * sc;        // ancho base creciente
                    var fh = (3f + 8f * g) * sc;            // altura creciente

                    // Each flame is a teardrop of two quadratic curves sharing its tip, scaled
                    // from the shared fw and fh. Its height flickers ±14%, 3.5 times per phase.
                    // The three calls go from widest to narrowest with offset phases, so the
                    // layers flicker out of step.
                    void Flame(Microsoft.Maui.Graphics.Color col, float wf, float hf, float phase)
                    {
                        var sy = 1f + 0.14f * MathF.Sin((AnimPhase + phase) * MathF.PI * 7);
                        var halfW = fw * wf;
                        var hgt = fh * hf * sy;
                        var p = new PathF();
                        p.MoveTo(sx - halfW, oy);
                        p.QuadTo(sx - halfW * 1.1f, oy - hgt * 0.55f, sx, oy - hgt);
                        p.QuadTo(sx + halfW * 1.1f, oy - hgt * 0.55f, sx + halfW, oy);
                        p.Close();
                        cv.FillColor = col;
                        cv.FillPath(p);
                    }
                    Flame(Microsoft.Maui.Graphics.Color.FromArgb("#E65100"), 1.00f, 1.00f, 0.00f);
                    Flame(Microsoft.Maui.Graphics.Color.FromArgb("#FF9800"), 0.66f, 0.72f, 0.31f);
                    Flame(Microsoft.Maui.Graphics.Color.FromArgb("#FFEB3B"), 0.34f, 0.42f, 0.62f);

                    // Humo ascendente (estético)
                    for (var i = 0; i < 3; i++)
                    {
                        // The three smoke puffs are staggered by a third of a cycle and wrap with
                        // % 1, so a new puff starts as an old one fades. Each rises 10 world units
                        // above the flame top while its alpha falls to zero. For example, ph=0.5
                        // and g=1 give an alpha of 60.
                        var ph = (AnimPhase * 0.9f + i / 3f) % 1f;
                        var r = (2.2f + ph * 3.2f) * sc * (0.5f + g * 0.7f);
                        var rx = sx + MathF.Sin((ph + i) * MathF.PI * 2) * 2.4f * sc;
                        var ry = oy - fh - ph * 10f * sc;
                        cv.FillColor = Rgba(154, 164, 178, (byte)(120 * (1 - ph) * (0.4f + g * 0.6f)));
                        cv.FillEllipse(rx - r, ry - r, r * 2, r * 2);
                    }
                }
                else
                {
                    // Chimenea apagada
                    cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#3A4048");
                    cv.FillEllipse(sx - 2.6f * sc, oy - 1.4f * sc, 5.2f * sc, 1.8f * sc);
                    // humo tenue: dos volutas que suben y se disipan
                    for (var i = 0; i < 2; i++)
                    {
                        // The cold hearth shows two faint wisps half a cycle apart. Each rises 6
                        // units and fades from alpha 90.
                        var ph = (AnimPhase * 0.7f + i / 2f) % 1f;
                        var r = (1.0f + ph * 1.4f) * sc;
                        cv.FillColor = Rgba(201, 212, 224, (byte)(90f * (1 - ph)));
                        cv.FillEllipse(sx - r + (i - 0.5f) * 2f * sc, oy - 2f * sc - ph * 6f * sc, r * 2, r * 2);
                    }
                }

                // Manguera mientras apagas: agua cayendo hacia la chimenea
                if (Spraying && FireGrow > 0.02f)
                {
                    // The hose starts 5 world units ahead of Buddy and 7 up, using LiveX directly
                    // because props are outside the body transform; jump and lean are not
                    // followed.
                    var hx = ox + (LiveX + 5f) * sc;
                    var hy = oy - 7f * sc;
                    var targetX = sx;
                    var targetY = oy - 2f * sc;
                    for (var i = 0; i < 7; i++)
                    {
                        // Seven drops are evenly spaced along the path and move at 2.2 path
                        // lengths per phase. The sine term lifts each drop into an arc up to 6
                        // units high midway, and drops fade as they near the fire.
                        var ph = (AnimPhase * 2.2f + i / 7f) % 1f;
                        var dx = hx + (targetX - hx) * ph;
                        var dy = hy + (targetY - hy) * ph - MathF.Sin(ph * MathF.PI) * 6f * sc;
                        var r  = (0.55f + 0.25f * MathF.Sin(i * 2.1f)) * sc;
                        cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#4FC3F7").WithAlpha(0.55f + 0.4f * (1 - ph));
                        cv.FillEllipse(dx - r, dy - r, r * 2, r * 2);
                    }
                }
            }
        }
        // ── mecánicos ─────────────────────────────────────────────────────

        /// <summary>Pieza mecánica metálica según su rol: casco con visor y ojos verdes,
        /// torso, extremidades, articulaciones y pies; el resto como bloque con pistones.</summary>
        private void DrawMech(ICanvas cv, string role, float cx, float cy, float hw, float hh, Microsoft.Maui.Graphics.Color c)
        {
            // The parts drawn by this method are tilted and positioned by Draw beforehand. Unknown
            // roles fall through to the default block with four pistons.
            switch (role)
            {
                case "helmet":
                    FillMetalEllipse(cv, cx - hw, cy - hh, hw * 2, hh * 2, c);
                    ResetFillPaint(cv);
                    cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#07090C");
                    // Draws a dark visor slot across the helmet with two eye lights inside it,
                    // plus side bolts at the left and right edges.
                    cv.FillRoundedRectangle(cx - hw * 0.78f, cy - hh * 0.42f, hw * 1.56f, hh * 0.62f, hh * 0.3f);
                    cv.FillColor = MechEye;
                    foreach (var sx in new[] { -0.30f, 0.30f })
                        cv.FillEllipse(cx + sx * hw * 1.6f - hw * 0.11f, cy - hh * 0.2f, hw * 0.22f, hh * 0.16f);
                    cv.FillColor = MechDark;
                    foreach (var ex in new[] { -1f, 1f })
                        cv.FillEllipse(cx + ex * hw * 0.97f - hw * 0.1f, cy - hh * 0.2f, hw * 0.2f, hh * 0.4f);
                    break;
                case "chest":
                    // silueta de torso
                    var hex = new PathF();
                    const int hexSteps = 24;
                    // Traces the right edge of the torso from bottom (t=-0.5) to top (t=0.5), then
                    // the left edge back down, mirroring the same width function. a runs 0–1 from
                    // bottom to top. Width rises from 0.6hw at the bottom to full at a=0.78, then
                    // narrows in a quarter-circle above a=0.8 down to 0.35hw at the top. For
                    // example, a=0.9 gives ss = sqrt(0.75), about 0.866, and a half-width of about
                    // 0.91hw.
                    for (var i = 0; i <= hexSteps; i++)
                    {
                        var t = -0.5f + i / (float)hexSteps;
                        var a = t + 0.5f;
                        var s = 0.6f + 0.4f * MathF.Sin(MathF.Min(1f, a / 0.78f) * MathF.PI / 2);
                        // The inner Max with 0 keeps the square root from going negative through
                        // rounding at a=1.
                        var ss = a > 0.8f ? MathF.Sqrt(MathF.Max(0f, 1f - (a - 0.8f) / 0.2f * ((a - 0.8f) / 0.2f))) : 1f;
                        var dip = s * (0.35f + 0.65f * ss) * hw;
                        var dty = cy - t * 2f * hh;
                        if (i == 0) hex.MoveTo(cx + dip, dty); else hex.LineTo(cx + dip, dty);
                    }
                    for (var i = hexSteps; i >= 0; i--)
                    {
                        var t = -0.5f + i / (float)hexSteps;
                        var a = t + 0.5f;
                        var s = 0.6f + 0.4f * MathF.Sin(MathF.Min(1f, a / 0.78f) * MathF.PI / 2);
                        var ss = a > 0.8f ? MathF.Sqrt(MathF.Max(0f, 1f - (a - 0.8f) / 0.2f * ((a - 0.8f) / 0.2f))) : 1f;
                        hex.LineTo(cx - s * (0.35f + 0.65f * ss) * hw, cy - t * 2f * hh);
                    }
                    hex.Close();
                    cv.SetFillPaint(new LinearGradientPaint {
                        StartColor = Shift(c, 0.12f), EndColor = Shift(c, -0.14f),
                        StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) }, new RectF(cx - hw, cy - hh, hw * 2, hh * 2));
                    cv.FillPath(hex);
                    ResetFillPaint(cv);
                    cv.FillColor = MechDark;                         // cintura electrónica
                    // A thin vertical seam runs down the middle, with a dark belt at the base and
                    // a small centred panel.
                    cv.FillRectangle(cx - 0.6f, cy - hh * 0.84f, 1.2f, hh * 1.68f);
                    cv.FillRoundedRectangle(cx - hw * 0.55f, cy + hh * 0.92f, hw * 1.1f, hh * 0.18f, 3);
                    cv.FillColor = Color.FromArgb("#0C2A1C");        // panel
                    cv.FillRoundedRectangle(cx - hw * 0.17f, cy - hh * 0.2f, hw * 0.34f, hh * 0.44f, 3);
                    break;
                case "limb":
                    // A corner radius equal to the smaller half-size rounds the ends fully, giving
                    // a capsule. The two dark bands sit just inside those rounded ends and are at
                    // least 1.5 px thick.
                    var r = MathF.Min(hw, hh);
                    FillMetalRect(cv, cx - hw, cy - hh, hw * 2, hh * 2, r, c);
                    ResetFillPaint(cv);
                    cv.FillColor = MechDark;
                    var ram = Math.Max(1.5f, hh * 0.06f);
                    cv.FillRectangle(cx - hw, cy - hh + r * 0.9f, hw * 2, ram);
                    cv.FillRectangle(cx - hw, cy + hh - r * 0.9f - ram, hw * 2, ram);
                    break;
                case "joint":
                    FillMetalEllipse(cv, cx - hw, cy - hh, hw * 2, hh * 2, c);
                    ResetFillPaint(cv);
                    cv.StrokeColor = Shift(c, 0.18f);
                    cv.StrokeSize = 1.5f;
                    cv.DrawEllipse(cx - hw * 0.62f, cy - hh * 0.62f, hw * 1.24f, hh * 1.24f);
                    break;
                case "foot":
                    // The metal upper is shortened by sp, and a dark sole of that thickness, 4%
                    // wider, fills the bottom strip. A dark ankle socket is drawn at the top.
                    var sp = hh * 0.48f;   // espesor del canto plano inferior
                    FillMetalRect(cv, cx - hw, cy - hh, hw * 2, hh * 2 - sp, MathF.Min(hw, hh) * 0.5f, c);
                    ResetFillPaint(cv);
                    cv.FillColor = Color.FromArgb("#24282D"); // canto de suela
                    cv.FillRoundedRectangle(cx - hw * 1.04f, cy + hh - sp, hw * 2.08f, sp, sp * 0.4f);
                    cv.FillColor = MechDark;
                    cv.FillEllipse(cx - hw * 0.3f, cy - hh - hw * 0.15f, hw * 0.6f, hw * 0.45f);
                    break;
                default:
                    // The block fills the top 90% of the box. Four pistons spaced 0.42hw apart and
                    // centred ((k-1.5) runs -1.5 to 1.5) each get a dark ball at the block's lower
                    // edge and a rod reaching the bottom of the box.
                    var bh = hh * 0.9f;
                    FillMetalRect(cv, cx - hw * 0.9f, cy - hh, hw * 1.8f, bh, MathF.Min(hw, bh) * 0.3f, c);
                    ResetFillPaint(cv);
                    var ow = hw * 0.3f;
                    var by = cy - hh + bh;
                    for (var k = 0; k < 4; k++)
                    {
                        var lx = cx + (k - 1.5f) * hw * 0.42f;
                        cv.FillColor = MechDark;
                        cv.FillEllipse(lx - ow * 0.6f, by - ow * 0.4f, ow * 1.2f, ow * 1.2f);
                        cv.FillColor = c;
                        cv.FillRoundedRectangle(lx - ow / 2, by + ow * 0.6f, ow, (cy + hh) - by - ow * 0.6f, ow / 2);
                    }
                    break;
            }
        }

        // ── bocas ─────────────────────────────

        private static readonly Dictionary<string, (float x, float z)[]> MouthLines = new()
        {
            ["happy"]  = new[] { (-1f, 0.45f), (-0.5f, -0.25f), (0.5f, -0.25f), (1f, 0.45f) },
            ["laugh"]  = new[] { (-1f, 0.70f), (-0.55f, -0.60f), (0.55f, -0.60f), (1f, 0.70f) },
            ["smirk"]  = new[] { (-0.8f, 0f), (0f, -0.25f), (0.6f, -0.05f), (1f, 0.5f) },
            ["neutral"]= new[] { (-0.8f, 0f), (0.8f, 0f) },
            ["sad"]    = new[] { (-1f, -0.45f), (-0.5f, 0.25f), (0.5f, 0.25f), (1f, -0.45f) },
            ["angry"]  = new[] { (-1f, -0.1f), (-0.5f, 0.2f), (0f, -0.2f), (0.5f, 0.2f), (1f, -0.1f) },
        };

        private static void DrawMouth(ICanvas cv, float cx, float cy, float hw, float hh, string style, Microsoft.Maui.Graphics.Color c)
        {
            // Stroke width is 12% of the mouth width, but at least 2 px. The curve is inset by
            // half the stroke, so the stroke stays inside the part box.
            var sw = MathF.Max(2f, hw * 2f * 0.12f);
            cv.StrokeColor = c;
            cv.StrokeSize = sw;
            cv.StrokeLineCap = LineCap.Round;
            cv.StrokeLineJoin = LineJoin.Round;
            var sx = hw - sw / 2f;
            var sz = hh - sw / 2f;
            if (style == "surprised")
            {
                var r = MathF.Min(sx, sz);   // círculo cerrado = boca O
                cv.DrawEllipse(cx - r, cy - r, r * 2, r * 2);
            }
            else
            {
                // A null or unknown style falls back to the happy curve. Control points are in a
                // unit box (x and z from -1 to 1, z up) and are scaled by sx and sz.
                var pts = MouthLines.TryGetValue(style ?? "", out var p) ? p : MouthLines["happy"];
                var path = new PathF();
                path.MoveTo(cx + pts[0].x * sx, cy - pts[0].z * sz);
                // polilínea suavizada (spline Catmull-Rom) → curva bonita
                for (var i = 0; i < pts.Length - 1; i++)
                {
                    // Clamping the neighbour indices repeats the end points, so the Catmull-Rom
                    // curve still starts and ends exactly on the first and last points.
                    var p0 = pts[Math.Max(0, i - 1)];
                    var p1 = pts[i];
                    var p2 = pts[i + 1];
                    var p3 = pts[Math.Min(pts.Length - 1, i + 2)];
                    // Each segment is sampled 8 times. t=1 lands exactly on p2, so consecutive
                    // segments join without gaps. A two-point style such as neutral gives a
                    // straight line.
                    for (var s = 1; s <= 8; s++)
                    {
                        float t = s / 8f, t2 = t * t, t3 = t2 * t;
                        var x = 0.5f * (2 * p1.x + (-p0.x + p2.x) * t + (2 * p0.x - 5 * p1.x + 4 * p2.x - p3.x) * t2 + (-p0.x + 3 * p1.x - 3 * p2.x + p3.x) * t3);
                        var z = 0.5f * (2 * p1.z + (-p0.z + p2.z) * t + (2 * p0.z - 5 * p1.z + 4 * p2.z - p3.z) * t2 + (-p0.z + 3 * p1.z - 3 * p2.z + p3.z) * t3);
                        path.LineTo(cx + x * sx, cy - z * sz);
                    }
                }
                cv.DrawPath(path);
            }
            // Only the line cap is put back to Butt here; the round join stays set for later
            // strokes.
            cv.StrokeLineCap = LineCap.Butt;
        }

        // ── componentes: plano top-down, estética stickers, todas las piezas ───

        private void DrawComponent(ICanvas cv, MountType t, float x, float y)
        {
            // Dispatches on the component type to its sticker drawing, centred at (x, y) in the
            // caller's scaled local frame. Types with no case draw nothing.
            switch (t)
            {
                case MountType.Ultrasonic: DrawUltrasonic(cv, x, y); break;
                case MountType.IR:         DrawIR(cv, x, y); break;
                case MountType.Light:      DrawLdr(cv, x, y); break;
                case MountType.Smoke:      DrawSmoke(cv, x, y); break;
                case MountType.Button:     DrawButton(cv, x, y); break;
                case MountType.Servo:      DrawServo(cv, x, y); break;
                case MountType.Motor:      DrawMotor(cv, x, y); break;
                case MountType.Led:        DrawLed(cv, x, y, false); break;
                case MountType.RgbLed:     DrawLed(cv, x, y, true); break;
                case MountType.Lamp:       DrawLamp(cv, x, y); break;
                case MountType.Buzzer:     DrawBuzzer(cv, x, y); break;
                case MountType.Lcd:        DrawLcd(cv, x, y); break;
            }
        }

        /// <summary>
        /// Draws a translucent copy of the sticker outline, offset 1.5 px right and 2 px down,
        /// behind the sticker.
        /// </summary>
        private static void Shadow(ICanvas cv, float x, float y, float w, float h)
        {
            cv.FillColor = Rgba(0, 0, 0, 90);
            cv.FillRoundedRectangle(x - w / 2 + 1.5f, y - h / 2 + 2, w, h, 3);
        }

        /// <summary>Capa parpadeante sobre un componente mientras está activo (simulación).</summary>
        private void DrawActiveOverlay(ICanvas cv, MountType t, float x, float y, float s)
        {
            // Pulses between 0 and 1 once per phase. Glow and the default ring use it, while the
            // wave and motor effects follow AnimPhase directly.
            var pulse = 0.5f + 0.5f * MathF.Sin(AnimPhase * MathF.PI * 2);

            switch (t)
            {
                case MountType.Led:
                    Glow(cv, Color.FromArgb("#FF5252"), 18f * s);
                    break;
                case MountType.RgbLed:
                    Glow(cv, Color.FromArgb("#42A5F5"), 18f * s);
                    break;
                case MountType.Lamp:
                    Glow(cv, Color.FromArgb("#FFE082"), CompHitR * s);
                    break;
                case MountType.Buzzer:
                    Waves(cv, Color.FromArgb("#FFD54F"), 16f * s);
                    break;
                case MountType.Ultrasonic:
                    Waves(cv, Color.FromArgb("#5EE8FF"), 16f * s);
                    break;
                case MountType.Motor:
                    var sm = 14f * s;
                    cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFD54F");
                    cv.StrokeSize = 2.5f;
                    // Draws a 270-degree arc whose start follows AnimPhase, so it makes one full
                    // turn per phase around the motor.
                    cv.DrawArc(x - sm, y - sm, sm * 2, sm * 2, AnimPhase * 360, AnimPhase * 360 + 270, true, false);
                    break;
                case MountType.IR:
                    Glow(cv, Color.FromArgb("#FF4040"), 14f * s);
                    break;
                default:
                    // Types with no special effect get a ring whose alpha swings between 120 and
                    // 240.
                    cv.StrokeColor = Rgba(255, 213, 79, (byte)(120 + 120 * pulse));
                    cv.StrokeSize = 2.5f;
                    var sb = 16f * s;
                    cv.DrawEllipse(x - sb, y - sb, sb * 2, sb * 2);
                    break;
            }
            // The explicit return separates the switch from the local helpers below, which capture
            // x, y and pulse.
            return;

            void Glow(ICanvas c, Color col, float r)
            {
                c.FillColor = col.WithAlpha(0.25f + 0.3f * pulse);
                c.FillEllipse(x - r, y - r, r * 2, r * 2);
            }

            void Waves(ICanvas c, Color col, float baseR)
            {
                for (var i = 0; i < 3; i++)
                {
                    // Three rings a third of a cycle apart grow from 0.5 to 1.9 times baseR and
                    // fade to nothing, then wrap around.
                    var ph = (AnimPhase + i / 3f) % 1f;
                    var r = baseR * (0.5f + ph * 1.4f);
                    c.StrokeColor = col.WithAlpha(0.9f * (1 - ph));
                    c.StrokeSize = 2.2f;
                    c.DrawEllipse(x - r, y - r, r * 2, r * 2);
                }
            }
        }

        private void DrawUltrasonic(ICanvas cv, float x, float y)
        {
            Shadow(cv, x, y, 38, 22);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#15497A");
            cv.FillRoundedRectangle(x - 19, y - 11, 38, 22, 4);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#0C2E50");
            cv.StrokeSize = 1.2f;
            cv.DrawRoundedRectangle(x - 19, y - 11, 38, 22, 4);

            // The two transducers at ±9 px are where Draw places the live eyes.
            foreach (var ox in new[] { -9f, 9f })
            {
                // rosca (top-down = anillo)
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C9CDD2");
                cv.FillEllipse(x + ox - 8, y - 8, 16, 16);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A2E33");
                cv.FillEllipse(x + ox - 6, y - 6, 12, 12);
                cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#565B61");
                cv.StrokeSize = 1;
                cv.DrawEllipse(x + ox - 3.5f, y - 3.5f, 7, 7);
                // piezo visto desde arriba
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#8A9099");
                cv.FillEllipse(x + ox - 4f * 0.35f, y - 4f * 0.35f, 4f * 0.7f, 4f * 0.7f);
            }
            // placa y soldadura entre los ojos
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#9AA0A6");
            cv.FillRoundedRectangle(x - 2.5f, y - 4, 5, 8, 1.5f);
        }

        private void DrawIR(ICanvas cv, float x, float y)
        {
            Shadow(cv, x, y, 24, 20);
            // LED IR (gris)
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#23272E");
            cv.FillRoundedRectangle(x - 12, y - 10, 24, 20, 3);
            // fototransistor (superior)
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0B0B0D");
            cv.FillEllipse(x - 7, y - 7, 14, 14);
            // lente IR (rojo tintado)
            cv.FillColor = Rgba(255, 96, 96, 120);
            cv.FillEllipse(x - 2, y - 2.5f, 4, 4);
            // chip receptor
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#9AC7FF");
            cv.FillEllipse(x + 4, y + 3, 4, 4);
        }

        private void DrawLdr(ICanvas cv, float x, float y)
        {
            Shadow(cv, x, y, 22, 22);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#E0A030");
            cv.FillEllipse(x - 11, y - 11, 22, 22);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#7A5410");
            cv.StrokeSize = 1;
            cv.DrawEllipse(x - 11, y - 11, 22, 22);
            // Motivo de pista zigzag característico del LDR (estilo sticker en top-down)
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#5C3E0C");
            cv.StrokeSize = 2;
            var path = new PathF();
            path.MoveTo(x - 8, y - 6);
            path.LineTo(x + 6, y - 6);
            path.LineTo(x - 6, y);
            path.LineTo(x + 6, y);
            path.LineTo(x - 6, y + 6);
            path.LineTo(x + 8, y + 6);
            cv.DrawPath(path);
        }

        private void DrawSmoke(ICanvas cv, float x, float y)
        {
            Shadow(cv, x, y, 22, 22);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#9AA0A6");
            cv.FillEllipse(x - 11, y - 11, 22, 22);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#5C6168");
            cv.StrokeSize = 1.2f;
            // rejillas concéntricas
            for (var ring = 10f; ring > 2f; ring -= 3.2f)
                cv.DrawEllipse(x - ring, y - ring, ring * 2, ring * 2);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#6A7077");
            cv.FillEllipse(x - 2, y - 2, 4, 4);
        }

        private void DrawButton(ICanvas cv, float x, float y)
        {
            Shadow(cv, x, y, 22, 22);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#2E343C");
            cv.FillRoundedRectangle(x - 11, y - 11, 22, 22, 3);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#171A1F");
            cv.StrokeSize = 1;
            cv.DrawRoundedRectangle(x - 11, y - 11, 22, 22, 3);
            // tapa roja brillante (top-down)
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#C0392B");
            cv.FillEllipse(x - 7, y - 7, 14, 14);
            // brillo
            cv.FillColor = Rgba(255, 255, 255, 70);
            cv.FillEllipse(x - 4, y - 5, 5, 4);
        }

        private void DrawServo(ICanvas cv, float x, float y)
        {
            // The mounting tab is LiveBound (26) px wide, from x-13 to x+13, and the shadow
            // matches it.
            Shadow(cv, x, y, LiveBound, 18);
            // cuerpo azul con pestañas
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#13658F");
            cv.FillRoundedRectangle(x - 7, y - 6, 14, 14, 2);
            // The cap is drawn after the tab so it covers the tab's middle, leaving only the two
            // ears visible.
            cv.FillRoundedRectangle(x - 13, y - 2.5f, LiveBound, 5, 1.5f);
            // tapa
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1F7FB3");
            cv.FillRoundedRectangle(x - 7, y - 9, 14, 14, 2.5f);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#0C4A6B");
            cv.StrokeSize = 1;
            cv.DrawRoundedRectangle(x - 7, y - 9, 14, 14, 2.5f);
            // brazo hacia arriba; el eje de giro es el "hub" plateado.
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#ECEFF1");
            cv.FillRoundedRectangle(x - 1.6f, y - 14, 3.2f, 9, 1.5f);
            cv.FillEllipse(x - 3, y - 11, 6, 6);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#90A4AE");
            cv.FillEllipse(x - 1.3f, y - 9.3f, 2.6f, 2.6f);
        }

        private void DrawMotor(ICanvas cv, float x, float y)
        {
            Shadow(cv, x, y, 20, LiveBound);
            // carcasa metálica
            cv.SetFillPaint(
                new LinearGradientPaint {
                    StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
                    GradientStops = new[] {
                        new PaintGradientStop(0f, Microsoft.Maui.Graphics.Color.FromArgb("#7C828A")),
                        new PaintGradientStop(0.5f, Microsoft.Maui.Graphics.Color.FromArgb("#C7CDD3")),
                        new PaintGradientStop(1f, Microsoft.Maui.Graphics.Color.FromArgb("#6A7077")),
                    }},
                new RectF(x - 9, y - 11, 18, 22));
            // The casing gets a horizontal light-to-dark gradient, then the paint is reset before
            // the solid stripes and wires.
            cv.FillRoundedRectangle(x - 9, y - 11, 18, 22, 4);
            ResetFillPaint(cv);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#4A4F55");
            cv.StrokeSize = 1.2f;
            cv.DrawRoundedRectangle(x - 9, y - 11, 18, 22, 4);
            // banda amarilla
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#E0B020");
            cv.FillRectangle(x - 9, y - 2, 18, 6);
            // hub + cables rojo/azul (desde arriba)
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#B8B8BC");
            cv.FillRoundedRectangle(x - 2, y - 16, 4, 6, 1.5f);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#E53935");
            cv.StrokeSize = 1.6f;
            cv.DrawLine(x - 3, y + 11, x - 5, y + 15);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#1565C0");
            cv.StrokeSize = 1.6f;
            cv.DrawLine(x + 3, y + 11, x + 5, y + 15);
        }

        private void DrawLed(ICanvas cv, float x, float y, bool rgb)
        {
            Shadow(cv, x, y, 16, 20);
            // patas hacia abajo
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#9AA0A6");
            cv.StrokeSize = 1.6f;
            cv.DrawLine(x - 3, y + 6, x - 3, y + 13);
            cv.DrawLine(x + 3, y + 6, x + 3, y + 15);
            // reborde plano
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#B8C0C8");
            cv.FillRoundedRectangle(x - 7, y + 4, 14, 3.5f, 1.5f);
            // cúpula
            var lens = rgb ? Microsoft.Maui.Graphics.Color.FromArgb("#E8EEF2") : Microsoft.Maui.Graphics.Color.FromArgb("#FF5252");
            cv.FillColor = lens.WithAlpha(0.92f);
            var dome = new PathF();
            dome.MoveTo(x - 7, y + 5);
            dome.LineTo(x - 7, y - 2);
            dome.QuadTo(x - 7, y - 11, x, y - 11);
            dome.QuadTo(x + 7, y - 11, x + 7, y - 2);
            dome.LineTo(x + 7, y + 5);
            dome.Close();
            cv.FillPath(dome);
            if (rgb)
            {
                // dados RGB dentro de la cúpula
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#FF5252");
                cv.FillEllipse(x - 5, y - 5, 4, 4);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#4CAF50");
                cv.FillEllipse(x - 1, y - 7, 4, 4);
                cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#42A5F5");
                cv.FillEllipse(x + 1.5f, y - 4, 4, 4);
            }
            // destello
            cv.FillColor = Rgba(255, 255, 255, 150);
            cv.FillEllipse(x - 3.5f, y - 7, 3, 4);
        }

        private void DrawLamp(ICanvas cv, float x, float y)
        {
            Shadow(cv, x, y, 18, 24);
            // bombilla (top-down)
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFE082");
            cv.FillEllipse(x - 9, y - 12, 18, 18);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#E0A000");
            cv.StrokeSize = 1;
            cv.DrawEllipse(x - 9, y - 12, 18, 18);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#C08A20");
            cv.StrokeSize = 1.4f;
            var cross = new PathF();
            cross.MoveTo(x - 3, y - 2);
            cross.LineTo(x - 1, y - 6);
            cross.LineTo(x + 1, y - 2);
            cross.LineTo(x + 3, y - 6);
            cv.DrawPath(cross);
            // base gris con rejilla
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#9AA0A6");
            cv.FillRoundedRectangle(x - 5, y + 5, 10, 7, 1.5f);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#6A7077");
            cv.StrokeSize = 0.8f;
            cv.DrawLine(x - 5, y + 7.5f, x + 5, y + 7.5f);
            cv.DrawLine(x - 5, y + 10, x + 5, y + 10);
        }

        private void DrawBuzzer(ICanvas cv, float x, float y)
        {
            Shadow(cv, x, y, 22, 22);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0E0E10");
            cv.FillEllipse(x - 11, y - 11, 22, 22);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#303034");
            cv.StrokeSize = 1.2f;
            cv.DrawEllipse(x - 11, y - 11, 22, 22);
            // orificio de sonido (arriba, top-down)
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A2A2E");
            cv.FillEllipse(x - 2.5f, y - 6, 5, 5);
            // terminal +
            cv.FontSize = 8;
            cv.FontColor = Microsoft.Maui.Graphics.Color.FromArgb("#888888");
            // The plus sign is drawn in an 8-by-8 px box to the left of centre.
            cv.DrawString("+", x - 9, y + 1, 8, 8, HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        private void DrawLcd(ICanvas cv, float x, float y)
        {
            Shadow(cv, x, y, 32, 20);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0E5A2E");
            cv.FillRoundedRectangle(x - 16, y - 10, 32, 20, 2);
            cv.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1E7A3E");
            // The screen is LiveBound (26) px wide from x-13, inside the 32 px board. Two text
            // lines are drawn on it, the second shorter.
            cv.FillRoundedRectangle(x - 13, y - 6.5f, LiveBound, 13, 1.5f);
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#8FE0A0");
            cv.StrokeSize = 1.4f;
            cv.DrawLine(x - 10, y - 2.5f, x + 10, y - 2.5f);
            cv.DrawLine(x - 10, y + 2.5f, x + 6, y + 2.5f);
        }

        // —— primitivas de superficie ——

        /// <summary>Rectángulo "metálico": relleno con degradado diagonal + brillo + borde.</summary>
        private void FillMetalRect(ICanvas cv, float x, float y, float w, float h, float r, Microsoft.Maui.Graphics.Color c)
        {
            // The gradient runs diagonally from a lighter top to a darker bottom, with the base
            // colour in the middle. It is fitted to the same rectangle so it follows the shape.
            cv.SetFillPaint(
                new LinearGradientPaint {
                    StartPoint = new Point(0.3, 0), EndPoint = new Point(0.6, 1),
                    GradientStops = new[] {
                        new PaintGradientStop(0f, Shift(c, 0.26f)),
                        new PaintGradientStop(0.5f, c),
                        new PaintGradientStop(1f, Shift(c, -0.24f)),
                    }},
                new RectF(x, y, w, h));
            cv.FillRoundedRectangle(x, y, w, h, r);
            ResetFillPaint(cv);
            // The border is 0.32 darker than the base, and a faint highlight strip is drawn across
            // the upper part.
            cv.StrokeColor = Shift(c, -0.32f);
            cv.StrokeSize = 2;
            cv.DrawRoundedRectangle(x, y, w, h, r);
            // brillo en la parte superior
            cv.FillColor = Rgba(255, 255, 255, 38);
            cv.FillRoundedRectangle(x + w * 0.12f, y + h * 0.07f, w * 0.4f, h * 0.14f, h * 0.07f);
        }

        private void FillMetalEllipse(ICanvas cv, float x, float y, float w, float h, Microsoft.Maui.Graphics.Color c)
        {
            // The highlight centre is offset up and to the left (0.38, 0.32), so the ellipse looks
            // lit from above.
            cv.SetFillPaint(
                new RadialGradientPaint {
                    Center = new Point(0.38, 0.32),
                    Radius = 0.8,
                    GradientStops = new[] {
                        new PaintGradientStop(0f, Shift(c, 0.24f)),
                        new PaintGradientStop(0.6f, c),
                        new PaintGradientStop(1f, Shift(c, -0.24f)),
                    }},
                new RectF(x, y, w, h));
            cv.FillEllipse(x, y, w, h);
            ResetFillPaint(cv);
            cv.StrokeColor = Shift(c, -0.32f);
            cv.StrokeSize = 2;
            cv.DrawEllipse(x, y, w, h);
        }

        /// <summary>
        /// Callers pass the box already enlarged by their margin. Rounded corners are 18% of the
        /// smaller side, and the dash pattern is cleared afterwards so later strokes stay solid.
        /// </summary>
        private static void DrawSelection(ICanvas cv, float x, float y, float w, float h, bool ellipse)
        {
            cv.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFD54F");
            cv.StrokeSize = 2.5f;
            cv.StrokeDashPattern = new float[] { 4, 3 };
            if (ellipse)
                cv.DrawEllipse(x, y, w, h);
            else
                cv.DrawRoundedRectangle(x, y, w, h, MathF.Min(w, h) * 0.18f);
            cv.StrokeDashPattern = null;
        }
    }
