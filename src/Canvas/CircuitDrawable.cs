/*
 * Renders the whole circuit board onto an ICanvas from Microsoft.Maui.Graphics on every redraw.
 * Draw fills the background, applies the camera offset and scale, and paints grid, components,
 * wires, labels, previews, annotations and mascot in world coordinates, then restores the canvas
 * and adds screen-space overlays: zoom badge, placement banner, danger edge glow and trash bin.
 * The caller sets the public properties (components, wires, hover and selection, display mode,
 * theme, animation phases) before each redraw, and Draw writes back only TrashRectScreen and the
 * mascot's bounds. Wire shapes come from RouteWire, which builds orthogonal pin-to-pin paths with
 * short stubs leaving each pin and detours around component rectangles. Outside Schematic mode,
 * SpreadParallelWires then moves overlapping auto-routed segments apart in place before DrawWire
 * strokes them. Paint order sets the layering, so later steps draw over earlier ones.
 */
using CylaRex.Models;
using Microsoft.Maui.Graphics;
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Maui.Graphics.Text;

namespace CylaRex.Canvas
{
    /// <summary>
    /// Implements IDrawable, so its host calls Draw with a canvas and dirty rect. All inputs are
    /// mutable properties updated between redraws, and routes are rebuilt inside each Draw call
    /// rather than kept between frames.
    /// </summary>
    public class CircuitDrawable : IDrawable
    {
        // ── Layout constants ─────────────────────────────────────────────────────
        private const float GridStep = 20f;
        /// <summary>
        /// Radius of each grid dot in world units; every dot is filled as a circle of diameter 2 *
        /// GridDotR centred on a multiple of GridStep.
        /// </summary>
        private const float GridDotR = 1.3f;
        /// <summary>
        /// Height of a pin-label pill in DrawWireMidLabelAt. The pill sits directly above its tail,
        /// and its corner radius of 11 is half this height, so the ends are fully round.
        /// </summary>
        private const float LblH = 22f;
        private const float LblTail = 8f;
        private const float LblVGap = 5f;
        private const float LblHGap = 6f;

        /// <summary>
        /// Selects which completed wires get a pin-name label in step 7 of Draw. Always labels
        /// every completed wire. OnSelect labels only wires touching the selected component plus
        /// wires marked selected. Off matches neither branch, so no pin labels are drawn.
        /// </summary>
        public enum PinLabelMode
        {
            Always = 0,
            OnSelect = 1,
            Off = 2,
        }

        // ── Layers ────────────────────────────────────────────────────────────────
        public List<CanvasComponent> Components { get; set; } = new();
        /// <summary>
        /// Drawn in list order, so later wires paint over earlier ones. Each wire's Id keys the
        /// per-frame route cache in Draw, so two wires with the same Id would end up sharing one
        /// cached route.
        /// </summary>
        public List<WireModel> Wires { get; set; } = new();
        /// <summary>
        /// Wire still being drawn out. It is painted after all stored wires, dashed and at 65%
        /// alpha, with only its start dot. It never goes through the route cache or the parallel
        /// spreading.
        /// </summary>
        public WireModel? LiveWire { get; set; }
        /// <summary>
        /// Pin under the pointer; Draw puts two rings around it and a small name tag to its upper
        /// right.
        /// </summary>
        public PinPoint? HoveredPin { get; set; }
        /// <summary>
        /// Drives three things in Draw: the dashed selection outline, the HIGH/LOW state tags on
        /// its attached wires, and, in OnSelect mode, which wires get pin labels.
        /// </summary>
        public CanvasComponent? SelectedComponent { get; set; }

        // ── Camera ────────────────────────────────────────────────────────────────
        public CanvasTransform? Transform { get; set; }

        // ── Settings ──────────────────────────────────────────────────────────────
        public PinLabelMode LabelMode { get; set; } = PinLabelMode.Always;
        /// <summary>
        /// Animation phase for the danger effects. The screen-edge glow is only drawn while this is
        /// above zero and some component is in danger. Example: at 0.5, DrawDangerEdgeGlow's base
        /// alpha is 0.10 + 0.35 * sin(0.5π) = 0.45.
        /// </summary>
        public float DangerPhase { get; set; }
        /// <summary>
        /// While true, completed wires in Circuit mode animate current-flow dots, and the trash bin
        /// is not drawn, so TrashRectScreen is cleared to zero.
        /// </summary>
        public bool IsSimulationRunning { get; set; }
        /// <summary>
        /// Scroll phase for the flow dots. Each whole unit moves the dots by exactly one 18-unit
        /// spacing, so for positive values only the fractional part changes the picture.
        /// </summary>
        public float CurrentFlowPhase { get; set; }
        public bool ShowTrashBin { get; set; } = true;
        /// <summary>
        /// Switches the trash bin to its highlighted style: brighter fill, thicker ring, white icon
        /// scaled by 1.12.
        /// </summary>
        public bool TrashHot { get; set; }
        /// <summary>
        /// Screen-space hit box of the trash bin, rewritten on every Draw. When the bin is shown it
        /// is the circle's bounding box grown by 10 on each side; otherwise it is RectF.Zero. Hit
        /// tests against it therefore reflect the last drawn frame.
        /// </summary>
        public RectF TrashRectScreen { get; private set; } = RectF.Zero;
        // ── Placement preview ────────────────────────────────────────────────────
        public PlacementType PendingPlacement { get; set; } = PlacementType.None;
        /// <summary>
        /// World-space top-left corner for the placement ghost. The crosshair is drawn at a
        /// per-type offset from this point in DrawPlacementGhost.
        /// </summary>
        public float PlacementPreviewX { get; set; }
        public float PlacementPreviewY { get; set; }


        /// <summary>
        /// Optional freehand layer drawn above the circuit in world space: its strokes first, then
        /// text pills, then the eraser cursor while IsErasing.
        /// </summary>
        public AnnotationLayer? Annotation { get; set; }

        // ── Display mode ──
        public DisplayMode DisplayMode { get; set; } = DisplayMode.Physical;

        // ── Drawing theme (Dark / Light) ──
        public CanvasTheme Theme { get; set; } = CanvasTheme.Dark;
        /// <summary>
        /// Drawn last in world space while IsMascotActive is set. Before each draw, Draw sets its
        /// bounds to the visible world area grown by one GridStep on every side.
        /// </summary>
        public SyvoRioRobot? Mascot { get; set; }
        public bool IsMascotActive { get; set; } = false;

        public void InvalidateRoutes() { }


        // ── Main draw ─────────────────────────────────────────────────────────────
        public void Draw(ICanvas canvas, RectF dirty)
        {
            // The background is filled in screen space before the camera is applied, so it always
            // covers the whole dirty rect at any pan or zoom.
            DrawBackground(canvas, dirty);

            // Without a Transform the view is the identity: scale 1 and no offset.
            float zoom = Transform?.Scale ?? 1f;
            float ox = Transform?.OffsetX ?? 0f;
            float oy = Transform?.OffsetY ?? 0f;

            // Everything from here until RestoreState is drawn in world coordinates.
            canvas.SaveState();
            // Translate is applied before Scale, so a world point p appears on screen at p * zoom
            // + (ox, oy), and the world rect below inverts that mapping. Example: zoom 2, ox 100
            // and dirty X 300 give world X (300 - 100) / 2 = 100.
            canvas.Translate(ox, oy);
            canvas.Scale(zoom, zoom);

            // dirty rect converted to world coords
            var screen = new RectF((dirty.X - ox) / zoom, (dirty.Y - oy) / zoom, dirty.Width / zoom, dirty.Height / zoom);

            // 1. Grid (hidden in Schematic mode)
            if (DisplayMode != DisplayMode.Schematic)
                DrawGrid(canvas, screen);

            // 2. Components — Circuit or Schematic art
            foreach (var comp in Components)
            {
                // Schematic mode swaps each component's artwork but keeps list order, so later
                // components still overlap earlier ones.
                if (DisplayMode == DisplayMode.Schematic)
                    comp.DrawSchematic(canvas);
                else
                    comp.Draw(canvas);
            }

            // 3. Wires — auto-routing and spreading in Circuit mode only
            var cachedWireRoutes = new Dictionary<string, PointF[]>(Wires.Count);
            // Routes are computed once per frame into cachedWireRoutes so SpreadParallelWires can
            // shift them in place before anything is drawn. In Schematic mode the cache stays
            // empty and DrawWire calls RouteWire itself, which there returns each wire's own path.
            if (DisplayMode != DisplayMode.Schematic)
            {
                foreach (var w in Wires)
                    cachedWireRoutes[w.Id] = RouteWire(w);

                // Spread only routes without a manual waypoint (so a dragged/pinned
                // wire isn't snapped back onto a co-linear shared channel).
                var auto = new Dictionary<string, PointF[]>();
                // auto holds the same array instances as the cache, so the in-place shifts made by
                // SpreadParallelWires appear when the cached arrays are drawn below. Wires with
                // pinned waypoints are left out, so their shape is never moved.
                foreach (var w in Wires)
                    if (w.Waypoints.Count == 0) auto[w.Id] = cachedWireRoutes[w.Id];
                SpreadParallelWires(auto);
            }
            // For a wire with no cache entry, TryGetValue leaves cached null, and DrawWire then
            // routes that wire on its own.
            foreach (var w in Wires)
            { cachedWireRoutes.TryGetValue(w.Id, out var cached); DrawWire(canvas, w, false, cached); }
            // The live wire is drawn after every stored wire, so it stays on top of them.
            if (LiveWire is not null) DrawWire(canvas, LiveWire, live: true);

            // 4. Danger glow
            if (DangerPhase > 0f || Components.Any(c => c.IsDanger))
                foreach (var comp in Components.Where(c => c.IsDanger))
                    DrawDangerGlow(canvas, comp, DangerPhase);

            // 5. Selection rect
            if (SelectedComponent is not null)
                DrawSelectionRect(canvas, SelectedComponent);

            // 6. Wire state labels near selected component
            if (SelectedComponent is not null)
                DrawWireLabels(canvas, SelectedComponent, Wires);

            // 7. Wire LABELS near Arduino pin on selected component
            // Always: all completed wires show their own pin label
            // OnSelect: selected component's wires + selected wires
            if (LabelMode == PinLabelMode.Always)
            {
                // Always mode: every completed wire is a candidate. DrawWireMidLabels still keeps
                // only one label per pin.
                var completed = new List<WireModel>();
                foreach (var w in Wires)
                    if (w.IsCompleted) completed.Add(w);
                DrawWireMidLabels(canvas, completed);
            }
            else if (LabelMode == PinLabelMode.OnSelect)
            {
                var labelWires = new List<WireModel>();
                if (SelectedComponent is not null)
                {
                    // A set gives a constant-time pin test for each wire. A wire qualifies when
                    // either end is one of the selected component's pins, and unfinished wires are
                    // skipped first.
                    var selectedPinSet = new HashSet<PinPoint>(SelectedComponent.Pins);
                    foreach (var w in Wires)
                    {
                        if (!w.IsCompleted) continue;
                        if (selectedPinSet.Contains(w.StartPin) ||
                            (w.EndPin is not null && selectedPinSet.Contains(w.EndPin)))
                            labelWires.Add(w);
                    }
                }
                // IsSelected wires (any component) — bar üzerindeki pinleri gösterecek
                foreach (var w in Wires)
                    if (w.IsCompleted && w.IsSelected && !labelWires.Contains(w))
                        labelWires.Add(w);
                // labelWires holds each wire at most once: selected wires that already touch the
                // selected component are skipped by the Contains check above.
                DrawWireMidLabels(canvas, labelWires);
            }

            // 8. Hover ring
            if (HoveredPin is not null)
                DrawHoverRing(canvas, HoveredPin);

            // 9. Placement preview ghost
            if (PendingPlacement != PlacementType.None)
                DrawPlacementGhost(canvas, PendingPlacement, PlacementPreviewX, PlacementPreviewY);

            // 10. Annotation strokes (sarı, siyah, +10cm yazı...)
            if (Annotation is not null && Annotation.Strokes.Count > 0)
                DrawAnnotations(canvas, Annotation, screen);

            // İşaretlerin üstünde metin kutuları
            if (Annotation is not null && Annotation.Texts.Count > 0)
                DrawAnnotationTexts(canvas, Annotation);

            // The eraser cursor is drawn after strokes and texts so it stays visible over both.
            if (Annotation is not null && Annotation.IsErasing)
                DrawEraserCursor(canvas, Annotation.EraserCursorX, Annotation.EraserCursorY);
            
            // Mascot — tahta sınırlarında gezer
            if (IsMascotActive && Mascot != null)
            {
                // The bounds follow the visible world area, padded by one GridStep, so at any pan
                // or zoom the mascot is kept near what is on screen.
                Mascot.BoundsLeft   = screen.Left   - GridStep;
                Mascot.BoundsTop    = screen.Top    - GridStep;
                Mascot.BoundsRight  = screen.Right  + GridStep;
                Mascot.BoundsBottom = screen.Bottom + GridStep;
                Mascot.Draw(canvas);
            }

            // Back to screen coordinates for overlays that must not pan or zoom. The zoom badge
            // appears only when a Transform exists and zoom differs from 1 by more than 0.02, so
            // 101% shows no badge and 103% does.
            canvas.RestoreState();

            // UI overlays (not in world space)
            if (Transform is not null && MathF.Abs(zoom - 1f) > 0.02f)
                DrawZoomBadge(canvas, dirty, zoom);

            // The banner is drawn in screen space whenever a placement is pending, alongside the
            // world-space ghost drawn earlier.
            if (PendingPlacement != PlacementType.None)
                DrawPlacementBanner(canvas, dirty, PendingPlacement);

            // Screen-space danger edge glow (fires when DangerPhase active AND any component is danger)
            if ((DangerPhase > 0f) && Components.Any(c => c.IsDanger))
                DrawDangerEdgeGlow(canvas, dirty, DangerPhase);

            // The bin is hidden while simulating and in Schematic mode. TrashRectScreen is then
            // set to zero, so no hit box from an earlier frame remains.
            if (ShowTrashBin && !IsSimulationRunning && DisplayMode != DisplayMode.Schematic)
                DrawTrashBin(canvas, dirty);
            else
                TrashRectScreen = RectF.Zero;
        }

        /// <summary>
        /// Draws the bin in screen space, anchored to the bottom-right of the given rect, and
        /// records its hit box. The circle's centre sits r + 44 from the right edge and r + 45 from
        /// the bottom.
        /// </summary>
        private void DrawTrashBin(ICanvas cv, RectF screen)
        {
            float r = 21;
            float marginR = 44;
            float marginB = 45;
            // Example: for a 1000 x 800 rect at the origin the centre is (1000 - 21 - 44, 800 - 21
            // - 45) = (935, 734), and the hit box spans x 904..966 and y 703..765.
            float cx = screen.Right - r - marginR;
            float cy = screen.Bottom - r - marginB;
            bool hot = TrashHot;
            // The hit box extends 10 beyond the drawn rim on every side, making it 62 x 62 for the
            // 21-radius circle.
            TrashRectScreen = new RectF(cx - r - 10, cy - r - 10, r * 2 + 20, r * 2 + 20);
            cv.FillColor = hot ? Color.FromArgb("#E6C62828") : Color.FromArgb("#B3071638");
            cv.FillEllipse(cx - r, cy - r, r * 2, r * 2);
            cv.StrokeSize = hot ? 2.6f : 1.4f;
            cv.StrokeColor = hot ? Color.FromArgb("#FF6B6B") : Color.FromArgb("#F85149");
            cv.DrawEllipse(cx - r, cy - r, r * 2, r * 2);

            // The hot state scales the icon by 1.12 and draws it in white on top of the thicker
            // ring.
            float s = hot ? 1.12f : 1f;
            float bodyW = 14f * s, bodyH = 15f * s;
            // The body is centred on the circle but pushed down by 2 to leave room for the lid and
            // handle above it.
            float x0 = cx - bodyW / 2f, y0 = cy - bodyH / 2f + 2f;
            Color ic = hot ? Colors.White : Color.FromArgb("#FF9B9B");
            cv.StrokeColor = ic;
            cv.StrokeSize = 1.8f;
            cv.StrokeLineCap = LineCap.Round;
            // The lid is 5 wider than the body and 4 above its top. The next three lines draw a
            // handle 6 * s wide and 3 tall sitting on the lid.
            float lidW = bodyW + 5f;
            float lidY = y0 - 4f;
            cv.DrawLine(cx - lidW / 2f, lidY, cx + lidW / 2f, lidY);
            float hW = 6f * s;
            cv.DrawLine(cx - hW / 2f, lidY, cx - hW / 2f, lidY - 3f);
            cv.DrawLine(cx + hW / 2f, lidY, cx + hW / 2f, lidY - 3f);
            cv.DrawLine(cx - hW / 2f, lidY - 3f, cx + hW / 2f, lidY - 3f);
            cv.DrawRoundedRectangle(x0, y0, bodyW, bodyH, 2.5f);
            cv.StrokeSize = GridDotR;
            // Three ribs at 30%, 50% and 70% of the body width, inset 3 from the body's top and
            // bottom.
            float lTop = y0 + 3f, lBot = y0 + bodyH - 3f;
            cv.DrawLine(x0 + bodyW * 0.3f, lTop, x0 + bodyW * 0.3f, lBot);
            cv.DrawLine(x0 + bodyW * 0.5f, lTop, x0 + bodyW * 0.5f, lBot);
            cv.DrawLine(x0 + bodyW * 0.7f, lTop, x0 + bodyW * 0.7f, lBot);
        }

        // ── Background ────────────────────────────────────────────────────────────
        private void DrawBackground(ICanvas cv, RectF r)
        {
            // Schematic mode: pure white background like a printed schematic.
            cv.FillColor = DisplayMode == DisplayMode.Schematic
                ? Colors.White
                : CanvasThemePalette.Background(Theme);
            // Fills only the dirty rect, in screen space; everything drawn later in the frame
            // paints over it.
            cv.FillRectangle(r);
        }

        // ── Dot grid ──────────────────────────────────────────────────────────────
        private void DrawGrid(ICanvas cv, RectF r)
        {
            // Snaps the start down to a grid multiple so dots stay fixed in world space while
            // panning. Example: r.X = -35 gives Floor(-1.75) * 20 = -40, one step left of the
            // visible edge.
            float sx = MathF.Floor(r.X / GridStep) * GridStep;
            float sy = MathF.Floor(r.Y / GridStep) * GridStep;
            cv.FillColor = CanvasThemePalette.Grid(Theme);
            const float d = GridDotR * 2f;
            // The <= comparisons include dots on the right and bottom edges. Because r is in world
            // units, zooming out widens it, and the dot count grows with the visible area divided
            // by GridStep squared.
            for (float x = sx; x <= r.Right; x += GridStep)
                for (float y = sy; y <= r.Bottom; y += GridStep)
                    cv.FillEllipse(x - GridDotR, y - GridDotR, d, d);
        }

        // ── Background routes (dense-PCB look) ───────────────────────────────────
        //
        // Deterministic, fixed traces on a coarse sub-grid in world space — they pan
        // and zoom with the board and never twinkle.
        private const int PadEvery = 4;        // coarse cell size, in pads
        private const float PadOuterR = 2.2f;
        private const float PadHoleR = 0.85f;
        private const int RunEvery = 4;        // a trace starts at 1 in 4 cells
        private const int RunSegs = 3;         // segments per trace
        private const int RunLenMin = 3;       // segment length range, in pads
        private const int RunLenMax = 8;

        // The 8 step directions: E, SE, S, SW, W, NW, N, NE.
        private static readonly (int dx, int dy)[] RunDirs =
            { (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1) };

        private void DrawRuns(ICanvas cv, RectF r, float pad)
        {
            cv.StrokeColor = CanvasThemePalette.Trace(Theme);
            cv.StrokeSize = 1f;   // a single, clean trace line
            float cell = pad * PadEvery;
            float margin = pad * RunSegs * RunLenMax;
            // Start below/left of the visible area (margin) and run past the right/bottom
            // edge, so every full-length trace lands on a screen-visible cell start.
            float sx = MathF.Floor((r.X - margin) / cell) * cell;
            float sy = MathF.Floor((r.Y - margin) / cell) * cell;
            for (float fx = sx; fx <= r.Right + margin; fx += cell)
                for (float fy = sy; fy <= r.Bottom + margin; fy += cell)
                {
                    int h = PadHash((int)MathF.Round(fx / cell), (int)MathF.Round(fy / cell));
                    if ((h & 0x3) != 0) continue;          // only 1 in 4 cells starts a trace
                    float x = fx, y = fy;
                    int dir = (h >> 2) & 7;                 // starting direction
                    for (int s = 0; s < RunSegs; s++)
                    {
                        int n = h >> (5 + s * 5);           // 5 hash bits per segment
                        int len = RunLenMin + ((n & 7) % (RunLenMax - RunLenMin + 1));
                        var (dx, dy) = RunDirs[dir & 7];
                        float nx = x + dx * len * pad, ny = y + dy * len * pad;
                        cv.DrawLine(x, y, nx, ny);
                        x = nx; y = ny;
                        dir += ((n >> 3) & 1) == 0 ? 1 : -1; // bend +-45 deg
                    }
                }
        }

        // Cheap deterministic per-cell hash (non-negative). Same cell -> same route, forever.
        private static int PadHash(int x, int y)
        {
            unchecked
            {
                int h = x * 73856093 ^ y * 19349663;
                h = (h ^ (h >> 13)) * 1274126177;
                return (h ^ (h >> 16)) & 0x7fffffff;
            }
        }

        // ── Wire segment select / drag ───────────────────────────────────────────
        // precomputed: pre-computed parallel-shifted routes from Draw() loop.
        private void DrawWire(ICanvas cv, WireModel w, bool live, PointF[]? precomputed = null)
        {
            // Uses the frame's cached route, possibly already spread, when one is given; otherwise
            // the wire is routed now. A route with fewer than two points draws nothing.
            var pts = precomputed ?? RouteWire(w);
            if (pts.Length < 2) return;
            bool schematic = DisplayMode == DisplayMode.Schematic;

            // The route's first and last points place the pin dots drawn at the end of this
            // method.
            float x1 = pts[0].X, y1 = pts[0].Y;
            float x2 = pts[^1].X, y2 = pts[^1].Y;

            // Highlight
            if (w.IsSelected)
            {
                cv.StrokeColor = schematic
                    ? Color.FromArgb("#0066CC").WithAlpha(0.35f)
                    : Colors.White.WithAlpha(0.35f);
                // The selection halo is a 9-wide translucent stroke drawn first, so the wire
                // painted afterwards covers its centre and the halo shows as a border.
                cv.StrokeSize = 9f;
                cv.StrokeLineCap = LineCap.Round;
                DrawPolyLine(cv, pts, 0f);
            }

            // Shadow (Circuit only)
            if (!schematic)
            {
                cv.StrokeColor = CanvasThemePalette.WireShadow(Theme);
                cv.StrokeSize = 5.5f;
                cv.StrokeLineCap = LineCap.Round;
                // The shadow is the same path shifted 2 down and drawn before the wire.
                DrawPolyLine(cv, pts, 2f);
            }

            // Wire itself
            var wireDrawColor = schematic ? Colors.Black : w.WireColor;
            // A live wire uses its colour at 65% alpha plus a 9-on, 5-off dash. Schematic mode
            // draws every wire in black at width 2.
            cv.StrokeColor = live ? wireDrawColor.WithAlpha(0.65f) : wireDrawColor;
            cv.StrokeSize = schematic ? 2f : 3.5f;
            cv.StrokeLineCap = LineCap.Round;
            if (live) cv.StrokeDashPattern = new float[] { 9, 5 };
            DrawPolyLine(cv, pts, 0f);
            // The dash pattern is canvas state, so it is cleared straight away; otherwise every
            // later stroke in this frame would be dashed.
            if (live) cv.StrokeDashPattern = null;

            // Current flow dots (only while the simulation runs)
            if (!live && !schematic && IsSimulationRunning && w.IsCompleted)
                DrawCurrentFlowDots(cv, w, pts);

            // Pin dots
            cv.FillColor = wireDrawColor;
            // Pin dots have radius 4 in Schematic mode and 5 otherwise. A live wire gets only its
            // start dot.
            float p = schematic ? 4f : 5f;
            cv.FillEllipse(x1 - p, y1 - p, p * 2, p * 2);
            if (!live)
            {
                cv.FillEllipse(x2 - p, y2 - p, p * 2, p * 2);

                // Per-segment drag handles (Circuit selected only)
                if (w.IsSelected && !schematic)
                {
                    // Handles go only on inner segments. i starts at 1 and stops before the last
                    // segment, so neither pin stub gets one. Example: a 6-point route gets handles
                    // on segments 1-2, 2-3 and 3-4.
                    for (int i = 1; i < pts.Length - 2; i++)
                    {
                        var a = pts[i]; var b = pts[i + 1];
                        // A segment whose ends are within 1 in y counts as horizontal and gets the
                        // up-down arrow; any other segment gets the left-right arrow.
                        bool isH = MathF.Abs(b.Y - a.Y) < 1f;
                        float hx = (a.X + b.X) / 2f;
                        float hy = (a.Y + b.Y) / 2f;

                        // A 14-wide translucent band marks the draggable segment, and the arrow
                        // badge is then drawn at its midpoint.
                        cv.StrokeColor = w.WireColor.WithAlpha(0.4f);
                        cv.StrokeSize = 14f;
                        cv.StrokeLineCap = LineCap.Round;
                        cv.DrawLine(a.X, a.Y, b.X, b.Y);

                        DrawDragArrow(cv, hx, hy, isH, w.WireColor);
                    }
                }
            }
        }

        // Paralel wire'lar artık üst üste değil, birbirine aralıklı biner.
        private static void SpreadParallelWires(
            Dictionary<string, PointF[]> routes, float spread = 5f, float tol = 3f)
        {
            // Yatay seg adayları (iç seg, yatay uzunluk > 10px)
            var hSegs = new List<(string id, int idx, float x0, float x1, float y)>();
            // Collects inner horizontal segments longer than 10 as (id, index, left x, right x,
            // y). The first and last segments are skipped, so pin stubs never move off their pins.
            foreach (var (id, pts) in routes)
                for (int i = 1; i < pts.Length - 2; i++)
                {
                    // A segment counts as horizontal when its ends differ in y by less than 0.5.
                    if (MathF.Abs(pts[i+1].Y - pts[i].Y) >= 0.5f) continue;
                    if (MathF.Abs(pts[i+1].X - pts[i].X) <= 10f) continue;
                    hSegs.Add((id, i, MathF.Min(pts[i].X, pts[i+1].X), MathF.Max(pts[i].X, pts[i+1].X), pts[i].Y));
                }
            // The horizontal pass changes the arrays in place before the vertical candidates are
            // gathered. The vertical pass therefore sees the shifted y values, which change the
            // lengths of neighbouring vertical segments.
            SpreadSegments(routes, hSegs, spread, tol, horizontal: true);

            // Dikey seg adayları
            var vSegs = new List<(string id, int idx, float y0, float y1, float x)>();
            // The same scan for vertical segments, stored as (id, index, top y, bottom y, x) and
            // filtered the same way with the axes swapped.
            foreach (var (id, pts) in routes)
                for (int i = 1; i < pts.Length - 2; i++)
                {
                    var dx = pts[i+1].X - pts[i].X;
                    var dy = pts[i+1].Y - pts[i].Y;
                    if (MathF.Abs(dx) >= 0.5f) continue;
                    if (MathF.Abs(dy) <= 10f) continue;
                    vSegs.Add((id, i, MathF.Min(pts[i].Y, pts[i+1].Y), MathF.Max(pts[i].Y, pts[i+1].Y), pts[i].X));
                }
            SpreadSegments(routes, vSegs, spread, tol, horizontal: false);
        }

        /// <summary>
        /// Greedy grouping. Each segment not yet grouped collects the later ungrouped segments
        /// whose track lies within tol of its own and whose span overlaps its span. The group is
        /// then fanned out spread apart around the first segment's track. Membership is tested only
        /// against that first segment, so a segment that overlaps only another member lands in a
        /// separate group.
        /// </summary>
        private static void SpreadSegments(
            Dictionary<string, PointF[]> routes,
            List<(string id, int idx, float lo, float hi, float pos)> segs,
            float spread, float tol, bool horizontal)
        {
            // Marks segments already assigned to a group, so each segment is moved at most once.
            var used = new bool[segs.Count];
            for (int i = 0; i < segs.Count; i++)
            {
                if (used[i]) continue;
                var seg = segs[i];
                var members = new List<int> { i };
                for (int j = i + 1; j < segs.Count; j++)
                {
                    if (used[j]) continue;
                    var o = segs[j];
                    // With the default tol of 3, tracks 3 or more apart are not treated as
                    // parallel.
                    if (MathF.Abs(seg.pos - o.pos) >= tol) continue;
                    // Spans that only touch end to end do not count as overlapping, because these
                    // tests use <= and >=.
                    if (o.hi <= seg.lo || o.lo >= seg.hi) continue;
                    members.Add(j);
                }
                if (members.Count > 1)
                {
                    // Members are ordered by their low end, so the leftmost or topmost segment
                    // takes the lowest new track.
                    members.Sort((a, b) => segs[a].lo.CompareTo(segs[b].lo));
                    float centre = seg.pos;
                    // Example: three members near y 100 with spread 5 give half = (3 - 1) * 5 / 2
                    // = 5, so the new tracks are 95, 100 and 105, centred on the first segment's
                    // own y.
                    float half = (members.Count - 1) * spread / 2f;
                    for (int k = 0; k < members.Count; k++)
                    {
                        var m = segs[members[k]];
                        float newPos = centre - half + k * spread;
                        // Both end points of the segment move. Neighbouring segments share those
                        // points, so they stretch or shrink and the route stays connected.
                        var pts = routes[m.id];
                        if (horizontal)
                        {
                            pts[m.idx]   = new PointF(pts[m.idx].X,   newPos);
                            pts[m.idx+1] = new PointF(pts[m.idx+1].X, newPos);
                        }
                        else
                        {
                            pts[m.idx]   = new PointF(newPos, pts[m.idx].Y);
                            pts[m.idx+1] = new PointF(newPos, pts[m.idx+1].Y);
                        }
                    }
                }
                foreach (int idx in members) used[idx] = true;
            }
        }

        /// <summary>
        /// Returns RouteWire's result. This does not include the parallel-wire shifts applied
        /// during Draw, so for spread wires it can differ slightly from the drawn path.
        /// </summary>
        public PointF[] ComputeRoute(WireModel w) => RouteWire(w);

        /// <summary>
        /// Builds a wire's path in world coordinates. Unfinished wires and Schematic mode use the
        /// wire's own GetPath. Pinned waypoints are followed exactly. Otherwise a six-point
        /// orthogonal route with 24-unit pin stubs is built, merged where points coincide, and
        /// detoured around component rectangles.
        /// </summary>
        private PointF[] RouteWire(WireModel w)
        {
            if (!w.IsCompleted || DisplayMode == DisplayMode.Schematic)
                return w.GetPath();

            // User-pinned waypoint edit (drag-bend / corner-rebend): exactly follow
            // start -> waypoints -> end. Checked before the pin-pin auto-route below.
            if (w.Waypoints.Count > 0)
            {
                // Pinned routes skip the stubs, the merging and the obstacle detours; the segments
                // between waypoints are drawn as given, whether diagonal or not.
                var pinned = new List<PointF>(w.Waypoints.Count + 2);
                pinned.Add(new PointF(w.StartPin.CanvasX, w.StartPin.CanvasY));
                pinned.AddRange(w.Waypoints);
                pinned.Add(new PointF(w.EndPin.CanvasX, w.EndPin.CanvasY));
                return pinned.ToArray();
            }

            float x1 = w.StartPin.CanvasX, y1 = w.StartPin.CanvasY;
            float x2 = w.EndPin.CanvasX, y2 = w.EndPin.CanvasY;

            // Pin'lerden 24px uzakta hedef noktalar (stub geometry).
            var p1 = PinExitPoint(w.StartPin, 24f);
            // p1 and p2 are the stub ends 24 out from each pin, or the pin's own declared exit
            // offset; the rest of the route runs between them.
            var p2 = PinExitPoint(w.EndPin, 24f);

            float bx;
            PointF[] pts;
            // A manual bend takes effect only when both BendX and BendY are present and
            // IgnoreManualBend is false; its X then becomes the vertical channel.
            if (w.BendX is not null && w.BendY is not null && !w.IgnoreManualBend)
            {
                bx = w.BendX.Value;
            }
            else
            {
                // In automatic mode, vertical-first is chosen when the stub ends are at least as
                // far apart vertically as horizontally. Example: p1 (0, 0) and p2 (50, 200) give
                // 200 >= 50, so bx = p1.X = 0 and the path runs straight down from p1 before
                // turning across to p2.
                bool vertFirst = w.Routing switch
                {
                    WireRouting.VerticalFirst   => true,
                    WireRouting.HorizontalFirst => false,
                    _ => MathF.Abs(p2.Y - p1.Y) >= MathF.Abs(p2.X - p1.X)
                };
                bx = vertFirst ? p1.X : p2.X;
            }

            // The middle of the route always runs vertically at x = bx. It goes horizontally from
            // the start stub to bx, vertically to p2's y, then horizontally to the end stub.
            pts = new[] {
                new PointF(x1, y1),        // 0: start pin
                new PointF(p1.X, p1.Y),    // 1: start stub end
                new PointF(bx, p1.Y),      // 2: bend 1
                new PointF(bx, p2.Y),      // 3: bend 2
                new PointF(p2.X, p2.Y),    // 4: end stub end
                new PointF(x2, y2)         // 5: end pin
            };

            // Consecutive points within 0.5 on both axes are merged. When bx equals p1.X or p2.X,
            // for example, the duplicate bend point is dropped instead of leaving a zero-length
            // segment.
            var result = new List<PointF>(6) { pts[0] };
            for (int i = 1; i < pts.Length; i++)
            {
                var last = result[^1];
                if (MathF.Abs(pts[i].X - last.X) > 0.5f || MathF.Abs(pts[i].Y - last.Y) > 0.5f)
                    result.Add(pts[i]);
            }

            // With no components there is nothing to route around, so the merged route is returned
            // as is.
            if (Components.Count == 0) return result.ToArray();

            // Each component rectangle is grown by 14 on every side so detours keep a margin from
            // the body.
            var bounds = new List<RectF>();
            foreach (var comp in Components)
                bounds.Add(new RectF(comp.X - 14f, comp.Y - 14f, comp.W + 28f, comp.H + 28f));

            if (bounds.Count == 0) return result.ToArray();

            var routed = new List<PointF> { result[0] };
            for (int i = 0; i < result.Count - 1; i++)
            {
                // The first and last segments are the pin stubs. They are passed null obstacles,
                // so they are never detoured even though they start on a component body.
                bool isStub = (i == 0 || i == result.Count - 2);
                AppendOrthoSegment(routed, result[i], result[i + 1], isStub ? null : bounds);
            }
            return routed.ToArray();
        }

        // Pin'den dış stub noktası: pin'in en yakın gövde kenarından dışarı doğru
        // stubLen px uzaklık.
        private PointF PinExitPoint(PinPoint pin, float stubLen)
        {
            // Komponentin kendi çıkış yönü bildirdiyse (ör. ESP32 antenni üstte ->
            // yukarı) onu kullan; gelen dikey/yatay dal aynı yönde düz akar.
            if (pin.WireExitDX != 0f || pin.WireExitDY != 0f)
                return new PointF(pin.CanvasX + pin.WireExitDX, pin.CanvasY + pin.WireExitDY);

            // Without a declared exit vector, the stub leaves through the side of the owning
            // component nearest the pin, using the first component whose Pins contains it. A
            // declared vector above is used as the whole offset, so stubLen does not apply to it.
            foreach (var comp in Components)
            {
                if (!comp.Pins.Contains(pin)) continue;
                float dLeft   = pin.CanvasX - comp.X;
                float dRight  = (comp.X + comp.W) - pin.CanvasX;
                float dTop    = pin.CanvasY - comp.Y;
                float dBottom = (comp.Y + comp.H) - pin.CanvasY;
                // Example: a pin at (105, 140) on a component at (100, 100) sized 80 x 60 has
                // distances left 5, right 75, top 40 and bottom 20, so it exits left to (105 -
                // stubLen, 140).
                float minD    = MathF.Min(MathF.Min(dLeft, dRight), MathF.Min(dTop, dBottom));

                // Ties go to top, then bottom, then left, then right, following the order of these
                // checks.
                if (minD == dTop)    return new PointF(pin.CanvasX, pin.CanvasY - stubLen);
                if (minD == dBottom) return new PointF(pin.CanvasX, pin.CanvasY + stubLen);
                if (minD == dLeft)   return new PointF(pin.CanvasX - stubLen, pin.CanvasY);
                return new PointF(pin.CanvasX + stubLen, pin.CanvasY);
            }
            // A pin not found on any component gets a zero-length stub at its own position, which
            // the merging step in RouteWire then drops.
            return new PointF(pin.CanvasX, pin.CanvasY);
        }

        // İki nokta arası ortogonal segment; düz hat herhangi bir komponent
        // gövdesi rectangle'ı ile kesişirse duvarın kenarı boyunca dolanır:
        // p1 rectangle merkezinin hangi tarafındaysa hat o kenardan DIŞARIDAN geçip p2'ye gelir.
        private static void AppendOrthoSegment(List<PointF> result, PointF p1, PointF p2, List<RectF>? obstacles)
        {
            // p1 is expected to be the last point already in result, so only the points after it
            // are added. Null obstacles means a straight run to p2.
            if (obstacles is null) { result.Add(p2); return; }

            // Only axis-aligned segments are tested. A diagonal segment is neither horizontal nor
            // vertical, so OrthoSegmentHitsRect returns false and the segment is added unchanged.
            bool isHoriz = MathF.Abs(p2.Y - p1.Y) < 0.5f;
            bool isVert = MathF.Abs(p2.X - p1.X) < 0.5f;

            // Only the first rectangle hit, in component order, is routed around. The new detour
            // legs are not checked again against the other rectangles.
            foreach (var r in obstacles)
            {
                // Kesiyor mu?
                if (!OrthoSegmentHitsRect(p1, p2, isHoriz, isVert, r)) continue;

                if (isHoriz)
                {
                    float cy = r.Y + r.Height / 2f;
                    // The detour moves to the rectangle edge on p1's side of its centre. Example:
                    // a horizontal run at y 110 through a rect spanning y 90..150 (centre 120)
                    // goes up to y 90, giving p1 -> (p1.X, 90) -> (p2.X, 90) -> p2.
                    float yArc = p1.Y <= cy ? r.Top : r.Bottom;
                    result.Add(new PointF(p1.X, yArc));
                    result.Add(new PointF(p2.X, yArc));
                }
                else if (isVert)
                {
                    // Vertical runs detour sideways to the left or right edge, using the same rule
                    // against the centre x.
                    float cx = r.X + r.Width / 2f;
                    float xArc = p1.X <= cx ? r.Left : r.Right;
                    result.Add(new PointF(xArc, p1.Y));
                    result.Add(new PointF(xArc, p2.Y));
                }
                result.Add(p2);
                return;
            }
            result.Add(p2);
        }

        /// <summary>
        /// All comparisons are strict, so a segment lying exactly on a rectangle edge, or ending
        /// exactly on one, does not count as a hit.
        /// </summary>
        private static bool OrthoSegmentHitsRect(PointF p1, PointF p2, bool isHoriz, bool isVert, RectF r)
        {
            if (isHoriz)
            {
                float minX = MathF.Min(p1.X, p2.X);
                float maxX = MathF.Max(p1.X, p2.X);
                return p1.Y > r.Top && p1.Y < r.Bottom && maxX > r.Left && minX < r.Right;
            }
            if (isVert)
            {
                float minY = MathF.Min(p1.Y, p2.Y);
                float maxY = MathF.Max(p1.Y, p2.Y);
                return p1.X > r.Left && p1.X < r.Right && maxY > r.Top && minY < r.Bottom;
            }
            return false;
        }

        /// <summary>
        /// Strokes the points as one path with yOff added to every y; this is how the shadow is
        /// drawn 2 below the wire. DrawWire calls it only for routes with at least two points.
        /// </summary>
        private static void DrawPolyLine(ICanvas cv, PointF[] pts, float yOff)
        {
            var path = new PathF();
            path.MoveTo(pts[0].X, pts[0].Y + yOff);
            for (int i = 1; i < pts.Length; i++) path.LineTo(pts[i].X, pts[i].Y + yOff);
            cv.DrawPath(path);
        }

        // ── Current flow dots (simülasyon durduğunda dur) ─────────────────
        private void DrawCurrentFlowDots(ICanvas cv, WireModel w, PointF[] pts)
        {
            // Dots appear only on wires with a Power or Ground pin at either end, or with either
            // end reading High. Colour priority is Power, then Ground, then High.
            var startState = w.StartPin.ModelPin.State;
            var endState   = w.EndPin.ModelPin.State;
            bool isPower   = w.StartPin.Role == PinRole.Power || w.EndPin.Role == PinRole.Power;
            bool isGround  = w.StartPin.Role == PinRole.Ground || w.EndPin.Role == PinRole.Ground;
            bool isHigh    = startState == PinState.High || endState == PinState.High;
            if (!isPower && !isGround && !isHigh) return;

            Color dotColor = isPower ? Color.FromArgb("#FF3333")
                            : isGround ? Color.FromArgb("#666666")
                            : isHigh ? Color.FromArgb("#FFCC00")
                            : Color.FromArgb("#00BCD4");
            float spacing = 18f;
            // offset is the distance along the path of the first dot, with further dots every 18
            // after it. Example: phase 0.25 gives 4.5, then 22.5, 40.5 and so on.
            float offset = (CurrentFlowPhase * spacing) % spacing;
            float total = 0f;
            // Segment lengths are measured once so that each dot can be placed by walking the
            // running total of length.
            var lens = new float[pts.Length - 1];
            for (int i = 0; i < pts.Length - 1; i++)
            {
                float dx = pts[i + 1].X - pts[i].X, dy = pts[i + 1].Y - pts[i].Y;
                lens[i] = MathF.Sqrt(dx * dx + dy * dy);
                total += lens[i];
            }
            // Paths shorter than 5 units get no dots.
            if (total < 5f) return;
            // Dots run from end to start when the end pin is Power, or when the end reads High and
            // the start does not; otherwise they run from start to end.
            bool rev = w.EndPin.Role == PinRole.Power
                || (w.EndPin.ModelPin.State == PinState.High && w.StartPin.ModelPin.State != PinState.High);
            var glow = dotColor.WithAlpha(0.3f);
            for (float d = offset; d < total; d += spacing)
            {
                // In reverse, each distance is measured back from the far end, so the same phase
                // moves the dots the opposite way.
                float consumed = rev ? total - d : d;
                float acc = 0f;
                for (int i = 0; i < lens.Length; i++)
                {
                    // The dot lies on the first segment whose running end reaches its distance.
                    // The last segment also takes any rounding overshoot, with t clamped to [0, 1]
                    // and zero-length segments using t = 0.
                    if (acc + lens[i] >= consumed || i == lens.Length - 1)
                    {
                        var t = lens[i] > 0.01f ? (consumed - acc) / lens[i] : 0f;
                        t = Math.Clamp(t, 0f, 1f);
                        float px = pts[i].X + (pts[i + 1].X - pts[i].X) * t;
                        float py = pts[i].Y + (pts[i + 1].Y - pts[i].Y) * t;
                        cv.FillColor = glow;
                        cv.FillEllipse(px - 3.5f, py - 3.5f, 7f, 7f);
                        cv.FillColor = dotColor;
                        cv.FillEllipse(px - 1.8f, py - 1.8f, 3.6f, 3.6f);
                        break;
                    }
                    acc += lens[i];
                }
            }
        }

        // ── Drag arrow handle ─────────────────────────────────────────────────────
        private static void DrawDragArrow(ICanvas cv, float hx, float hy, bool segIsHoriz, Color wireColor)
        {
            // A dark disc with a ring in the wire colour. The white arrows inside point
            // perpendicular to the segment: up and down for a horizontal one, left and right
            // otherwise.
            cv.FillColor = Color.FromArgb("#1E2530").WithAlpha(0.80f);
            cv.FillEllipse(hx - 11f, hy - 11f, 22f, 22f);
            cv.StrokeColor = wireColor;
            cv.StrokeSize = 1.8f;
            cv.DrawEllipse(hx - 10f, hy - 10f, 20f, 20f);

            cv.StrokeColor = Colors.White.WithAlpha(0.95f);
            cv.StrokeSize = 1.8f;
            cv.StrokeLineCap = LineCap.Round;

            if (segIsHoriz)
            {
                cv.DrawLine(hx, hy - 2f, hx, hy - 6f);
                cv.DrawLine(hx - 3f, hy - 4f, hx, hy - 7f);
                cv.DrawLine(hx + 3f, hy - 4f, hx, hy - 7f);
                cv.DrawLine(hx, hy + 2f, hx, hy + 6f);
                cv.DrawLine(hx - 3f, hy + 4f, hx, hy + 7f);
                cv.DrawLine(hx + 3f, hy + 4f, hx, hy + 7f);
            }
            else
            {
                cv.DrawLine(hx - 2f, hy, hx - 6f, hy);
                cv.DrawLine(hx - 4f, hy - 3f, hx - 7f, hy);
                cv.DrawLine(hx - 4f, hy + 3f, hx - 7f, hy);
                cv.DrawLine(hx + 2f, hy, hx + 6f, hy);
                cv.DrawLine(hx + 4f, hy - 3f, hx + 7f, hy);
                cv.DrawLine(hx + 4f, hy + 3f, hx + 7f, hy);
            }
        }

        // ── Wire pin labels ───────────────────────────────────────────────────────
        private void DrawWireMidLabels(ICanvas cv, List<WireModel> wires)
        {
            if (wires.Count == 0) return;
            cv.FontSize = 12.5f;

            // Wire tüm çevresel pinler (Arduino/syneZaBoard/syneZaCam payload) için etiket.
            var items = new List<LabelItem>(wires.Count);
            // Labels are deduplicated by pin, so several wires on one pin show a single label,
            // coloured by the first such wire in the list.
            var seenPins = new HashSet<PinPoint>();
            foreach (var w in wires)
            {
                // The label goes on whichever end PickArduinoPin prefers. If that end has no
                // PinName, the wire gets no label, even if the other end has a name.
                var arduPin = PickArduinoPin(w);
                var pinName = arduPin.PinName;
                if (string.IsNullOrEmpty(pinName)) continue;
                if (!seenPins.Add(arduPin)) continue;
                // The anchor is at the pin's x and 2 above the pin. When the pin's exit vector
                // points up, the anchor moves up by that amount as well, to the tip of the stub.
                float ax = arduPin.CanvasX;
                // Stub yukarı çıkıyorsa etiket stub'ın ucuna çapalanır.
                float ay = arduPin.CanvasY + (arduPin.WireExitDY < 0 ? arduPin.WireExitDY : 0) - 2;
                // Width is 7.5 per character plus 18 of padding, with a minimum of 26. Example:
                // D13 gives 3 * 7.5 + 18 = 40.5.
                items.Add(new LabelItem
                {
                    Text    = pinName,
                    Color   = w.WireColor,
                    Ax      = ax,
                    Ay      = ay,
                    W       = MathF.Max(pinName.Length * 7.5f + 18f, 26f),
                });
            }

            if (items.Count == 0) return;
            // Sort: soldan sağa, aynı x'te yukarıdan aşağı
            items.Sort((a, b) => a.Ax != b.Ax ? a.Ax.CompareTo(b.Ax) : a.Ay.CompareTo(b.Ay));

            // Level assignment: çakışan etiket bir üst seviyeye çıkar;
            // üst seviyeler önce çizilir.
            var lvlSpans = new List<List<(float L, float R)>>();
            // In left-to-right order, each label takes the lowest level where it comes no closer
            // than 6 to any span already placed there. A new level is added when every existing
            // level conflicts.
            foreach (var it in items)
            {
                float L = it.Ax - it.W / 2f, R = it.Ax + it.W / 2f;
                int lvl = 0;
                while (true)
                {
                    if (lvl >= lvlSpans.Count) lvlSpans.Add(new());
                    bool conflict = false;
                    foreach (var (l, r) in lvlSpans[lvl])
                        if (L < r + 6f && R > l - 6f) { conflict = true; break; }
                    if (!conflict) { lvlSpans[lvl].Add((L, R)); it.Level = lvl; break; }
                    lvl++;
                }
            }
            // Higher levels are drawn first, so labels on lower levels, which have shorter tails,
            // paint over the long tails that pass behind them.
            for (int lvl = lvlSpans.Count - 1; lvl >= 0; lvl--)
                foreach (var it in items)
                    if (it.Level == lvl) DrawWireMidLabelAt(cv, it);
        }

        /// <summary>
        /// Per-frame layout record for one pin label: Ax/Ay is the anchor, W the pill width, and
        /// Level is filled in by the level pass in DrawWireMidLabels.
        /// </summary>
        private sealed class LabelItem
        {
            public string Text = "";
            public Color Color = Colors.White;
            public float Ax, Ay, W;
            public int Level;
        }

        // Etiket pin'den 8px, her seviye için ek 27px yukarı çizilir.
        private static void DrawWireMidLabelAt(ICanvas cv, LabelItem it)
        {
            var wireColor = it.Color;
            float lw = it.W;
            float ax = it.Ax, ay = it.Ay;
            cv.FontSize = 12.5f;
            float lx = ax;
            // The tail's top end is 8 above the anchor plus 27 per level, and the pill sits LblH
            // above that. Example: level 1 draws a tail from ay up to ay - 35 and a pill from ay -
            // 57 to ay - 35.
            float ly = ay - 8f - it.Level * 27f;
            float ny = ly - LblH;
            float nx = lx - lw / 2f;
            float pr = 11f;

            cv.StrokeColor = wireColor;
            cv.StrokeSize  = 1.4f;
            cv.StrokeLineCap = LineCap.Round;
            cv.DrawLine(lx, ly, ax, ay);
            cv.FillColor = wireColor;
            cv.FillEllipse(ax - 2.4f, ay - 2.4f, 4.8f, 4.8f);
            // Gölge + koyu zemin + renkli çerçeve + beyaz yazı
            cv.FillColor = Color.FromArgb("#55000000");
            cv.FillRoundedRectangle(nx + 1f, ny + 1.5f, lw, LblH, pr);
            // The fill is the wire colour scaled to 22% brightness at near-full alpha, so the
            // white text sits on a dark tint that matches the border.
            cv.FillColor = Color.FromRgba(
                wireColor.Red * 0.22f, wireColor.Green * 0.22f, wireColor.Blue * 0.22f, 0.97f);
            cv.FillRoundedRectangle(nx, ny, lw, LblH, pr);
            cv.StrokeColor = wireColor;
            cv.StrokeSize  = 1.4f;
            cv.DrawRoundedRectangle(nx, ny, lw, LblH, pr);
            cv.FontColor = Colors.White;
            cv.DrawString(it.Text, nx, ny, lw, LblH,
                HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
        }

        // Wire'ın iki ucundan Arduino pinine daha çok benzeyeni seçer;
        // eşitlikte başlangıç pini kalır.
        private static PinPoint PickArduinoPin(WireModel wire)
        {
            // Ties keep the start pin, because only a strictly higher score from the end pin wins.
            var a = wire.StartPin;
            var b = wire.EndPin;
            return ArduinoScore(b) > ArduinoScore(a) ? b : a;
        }

        // Bir pin adayını "Arduino'ya yakın" olarak skorla (yüksek = daha Arduino'ya yakın).
        private static int ArduinoScore(PinPoint p)
        {
            // Scoring: +3 for a name of D or A followed by a digit, +1 for one of the listed power
            // and reset names, +2 when the exit vector's vertical part exceeds 2. Example: D7 with
            // exit dy -24 scores 5, while GND with no exit vector scores 1. A null name is treated
            // as empty.
            int s = 0;
            var n = p.PinName ?? string.Empty;
            if (n.Length >= 2 && (n[0] == 'D' || n[0] == 'A') && char.IsDigit(n[1])) s += 3; // D\d, A\d
            if (n is "5V" or "3V3" or "VIN" or "GND" or "RST" or "3.3V" or "IOREF") s += 1;  // Arduino hat
            if (MathF.Abs(p.WireExitDY) > 2f) s += 2; // stub dikey akıyor -> Arduino tarafı
            return s;
        }

        private static (float x, float y) PathMidpoint(PointF[] pts)
        {
            if (pts.Length == 0) return (0, 0);
            if (pts.Length == 1) return (pts[0].X, pts[0].Y);

            float total = 0f;
            for (int i = 1; i < pts.Length; i++) total += Dist(pts[i - 1], pts[i]);
            float half = total / 2f;
            float acc = 0f;
            for (int i = 1; i < pts.Length; i++)
            {
                float seg = Dist(pts[i - 1], pts[i]);
                if (acc + seg >= half)
                {
                    float t = seg <= 0.001f ? 0f : (half - acc) / seg;
                    return (pts[i - 1].X + (pts[i].X - pts[i - 1].X) * t,
                            pts[i - 1].Y + (pts[i].Y - pts[i - 1].Y) * t);
                }
                acc += seg;
            }
            // yuvarlama payı: son nokta
            var last = pts[^1];
            return (last.X, last.Y);
        }

        private static float Dist(PointF a, PointF b)
            => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        // ── Hover ring / selection rect ──────────────────────────────────────────
        private static void DrawHoverRing(ICanvas cv, PinPoint pin)
        {
            // Draws two rings around the pin, a faint one of radius 18 and a brighter one of
            // radius 11, then a 74 x 18 name tag to its upper right; longer names are clipped to
            // the tag.
            cv.StrokeColor = Colors.White.WithAlpha(0.25f);
            cv.StrokeSize = 1.5f;
            cv.DrawEllipse(pin.CanvasX - 18, pin.CanvasY - 18, 36, 36);

            cv.StrokeColor = Colors.White.WithAlpha(0.70f);
            cv.StrokeSize = 2f;
            cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22);

            float lx = pin.CanvasX + 14, ly = pin.CanvasY - 12;
            cv.FillColor = Color.FromArgb("#CC071638");
            cv.FillRoundedRectangle(lx, ly, 74, 18, 4);
            cv.FontColor = Colors.White;
            cv.FontSize = 9;
            cv.DrawString(pin.PinName, lx + 4, ly + 1, 70, 16,
                HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds);
        }

        private void DrawSelectionRect(ICanvas cv, CanvasComponent c)
        {
            // A dashed outline 6 outside the component on each side. The dash is reset afterwards
            // so it does not carry over to later strokes.
            cv.StrokeColor = DisplayMode == DisplayMode.Schematic
                ? Color.FromArgb("#0055BB") : Color.FromArgb("#58A6FF");
            cv.StrokeSize = 2f;
            cv.StrokeDashPattern = new float[] { 5, 4 };
            cv.DrawRoundedRectangle(c.X - 6, c.Y - 6, c.W + 12, c.H + 12, 9);
            cv.StrokeDashPattern = null;
        }

        // ── Wire state labels near selected component ────────────────────────────
        private static void DrawWireLabels(ICanvas cv, CanvasComponent selected,
                                           List<WireModel> wires)
        {
            // Shows a state tag on each completed wire touching the selected component, reading
            // the state of that component's end; the start end is used when both ends belong to
            // it.
            var selectedPins = new HashSet<PinPoint>(selected.Pins);
            foreach (var w in wires)
            {
                if (!w.IsCompleted) continue;
                bool touchesSelected = selectedPins.Contains(w.StartPin)
                                    || (w.EndPin is not null && selectedPins.Contains(w.EndPin));
                if (!touchesSelected) continue;

                var pin = selectedPins.Contains(w.StartPin) ? w.StartPin : w.EndPin!;
                string label;
                Color lblBg, lblFg;
                switch (pin.ModelPin.State)
                {
                    case PinState.High:
                        label = "HIGH"; lblBg = Color.FromArgb("#BB1A4731"); lblFg = Color.FromArgb("#3FB950"); break;
                    case PinState.Low:
                        label = "LOW";  lblBg = Color.FromArgb("#BB0D2235"); lblFg = Color.FromArgb("#58A6FF"); break;
                    default:
                        label = "···";  lblBg = Color.FromArgb("#BB1C1C2A"); lblFg = Color.FromArgb("#8B949E"); break;
                }

                // The tag is centred on the middle segment of GetPath's points. Example: 5 points
                // give mid = 2, so the tag is centred between points 1 and 2.
                var pts = w.GetPath();
                if (pts.Length < 2) continue;
                int mid = pts.Length / 2;
                float lx = (pts[mid - 1].X + pts[mid].X) / 2f;
                float ly = (pts[mid - 1].Y + pts[mid].Y) / 2f;
                // The tag is 32 x 14 centred on that point, with text at font size 7.5 clipped to
                // it.
                float bx = lx - 16, by = ly - 7;

                cv.FillColor = lblBg;
                cv.FillRoundedRectangle(bx, by, 32, 14, 5);
                cv.StrokeColor = lblFg.WithAlpha(0.55f);
                cv.StrokeSize = 0.8f;
                cv.DrawRoundedRectangle(bx, by, 32, 14, 5);
                cv.FontColor = lblFg;
                cv.FontSize = 7.5f;
                cv.DrawString(label, bx, by, 32, 14,
                    HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
            }
        }

        // ── Placement preview ghost ──────────────────────────────────────────────
        private static void DrawPlacementGhost(ICanvas cv, PlacementType type, float x, float y)
        {
            // A canvas-wide alpha fades the whole ghost. It is raised to 0.9 for the crosshair and
            // reset to 1 at the end, so later drawing is unaffected.
            cv.Alpha = 0.55f;

            // Types without a case here, such as ArduinoNano and QtrSensor, draw no ghost body,
            // only the crosshair.
            switch (type)
            {
                case PlacementType.RgbLed:
                    cv.FillColor = Color.FromArgb("#33FF4444"); cv.FillEllipse(x - 8, y - 6, 56, 56);
                    cv.FillColor = Color.FromArgb("#3344FF66"); cv.FillEllipse(x + 4, y - 6, 56, 56);
                    cv.FillColor = Color.FromArgb("#334466FF"); cv.FillEllipse(x - 2, y - 2, 56, 56);
                    cv.FillColor = Color.FromArgb("#DDDDDD");   cv.FillEllipse(x + 6, y + 6, 44, 48);
                    cv.StrokeColor = Colors.White; cv.StrokeSize = 1;
                    cv.DrawEllipse(x + 6, y + 6, 44, 48);
                    cv.FillColor = Color.FromArgb("#BBBBBB");
                    cv.FillRoundedRectangle(x + 8,  y + 52, 3, 12, 1);
                    cv.FillRoundedRectangle(x + 15, y + 52, 3, 12, 1);
                    cv.FillRoundedRectangle(x + 22, y + 52, 3, 12, 1);
                    cv.FillRoundedRectangle(x + 29, y + 52, 3, 12, 1);
                    break;

                case PlacementType.Led:
                    cv.FillColor = Color.FromArgb("#44FF2222"); cv.FillEllipse(x - 4, y - 4, 58, 58);
                    cv.FillColor = Color.FromArgb("#FF2222");   cv.FillEllipse(x + 5, y + 5, 40, 46);
                    cv.StrokeColor = Color.FromArgb("#FF8888"); cv.StrokeSize = 1.5f;
                    cv.DrawEllipse(x + 5, y + 5, 40, 46);
                    cv.FillColor = Color.FromArgb("#88FFFFFF"); cv.FillEllipse(x + 12, y + 10, 12, 14);
                    cv.FillColor = Color.FromArgb("#BBBBBB");
                    cv.FillRoundedRectangle(x + 17, y + 50, 3, 14, 1);
                    cv.FillRoundedRectangle(x + 27, y + 50, 3, 14, 1);
                    break;

                case PlacementType.Button:
                    cv.FillColor = Color.FromArgb("#1A3A1A");
                    cv.FillRoundedRectangle(x, y, 60, 60, 6);
                    cv.StrokeColor = Color.FromArgb("#2A5A2A"); cv.StrokeSize = 1.5f;
                    cv.DrawRoundedRectangle(x, y, 60, 60, 6);
                    cv.FillColor = Color.FromArgb("#CC3300"); cv.FillEllipse(x + 8, y + 8, 44, 44);
                    cv.StrokeColor = Color.FromArgb("#FF4400"); cv.StrokeSize = 2f;
                    cv.DrawEllipse(x + 8, y + 8, 44, 44);
                    cv.FillColor = Color.FromArgb("#44FFFFFF"); cv.FillEllipse(x + 16, y + 14, 16, 16);
                    break;

                case PlacementType.Resistor:
                    cv.StrokeColor = Color.FromArgb("#AAAAAA"); cv.StrokeSize = 2.5f;
                    cv.DrawLine(x, y + 15, x + 18, y + 15);
                    cv.DrawLine(x + 58, y + 15, x + 76, y + 15);
                    cv.FillColor = Color.FromArgb("#D4A96A");
                    cv.FillRoundedRectangle(x + 18, y + 6, 40, 18, 5);
                    cv.StrokeColor = Color.FromArgb("#A07840"); cv.StrokeSize = 1f;
                    cv.DrawRoundedRectangle(x + 18, y + 6, 40, 18, 5);
                    cv.FillColor = Color.FromArgb("#CC0000"); cv.FillRectangle(x + 24, y + 7, 5, 16);
                    cv.FillColor = Color.FromArgb("#CC0000"); cv.FillRectangle(x + 31, y + 7, 5, 16);
                    cv.FillColor = Color.FromArgb("#8B4513"); cv.FillRectangle(x + 38, y + 7, 5, 16);
                    cv.FillColor = Color.FromArgb("#C0C0C0"); cv.FillRectangle(x + 50, y + 7, 5, 16);
                    break;

                case PlacementType.Potentiometer:
                    cv.FillColor = Color.FromArgb("#1A2A1A");
                    cv.FillRoundedRectangle(x, y, 70, 70, 6);
                    cv.StrokeColor = Color.FromArgb("#2A4A2A"); cv.StrokeSize = 1.5f;
                    cv.DrawRoundedRectangle(x, y, 70, 70, 6);
                    cv.FillColor = Color.FromArgb("#404040"); cv.FillEllipse(x + 13, y + 17, 44, 44);
                    cv.StrokeColor = Color.FromArgb("#606060"); cv.StrokeSize = 1.5f;
                    cv.DrawEllipse(x + 13, y + 17, 44, 44);
                    cv.StrokeColor = Color.FromArgb("#58A6FF"); cv.StrokeSize = 3f;
                    cv.DrawLine(x + 35, y + 39, x + 53, y + 39);
                    break;

                case PlacementType.Buzzer:
                    cv.FillColor = Color.FromArgb("#1A1A2A");
                    cv.FillEllipse(x, y, 60, 60);
                    cv.StrokeColor = Color.FromArgb("#303040"); cv.StrokeSize = 1.5f;
                    cv.DrawEllipse(x, y, 60, 60);
                    cv.FillColor = Color.FromArgb("#222233"); cv.FillEllipse(x + 12, y + 12, 36, 36);
                    cv.StrokeColor = Color.FromArgb("#444455"); cv.StrokeSize = 1f;
                    cv.DrawEllipse(x + 12, y + 12, 36, 36);
                    break;

                case PlacementType.Servo:
                    cv.FillColor = Color.FromArgb("#2A3A4A");
                    cv.FillRoundedRectangle(x, y, 58, 62, 6);
                    cv.StrokeColor = Color.FromArgb("#3A4A5A"); cv.StrokeSize = 1.5f;
                    cv.DrawRoundedRectangle(x, y, 58, 62, 6);
                    cv.FillColor = Color.FromArgb("#505060"); cv.FillEllipse(x + 38, y + 20, 22, 22);
                    cv.StrokeColor = Color.FromArgb("#AAAAAA"); cv.StrokeSize = 5;
                    // Round caps shape the servo arm; the cap is set back to Butt right after.
                    cv.StrokeLineCap = LineCap.Round;
                    cv.DrawLine(x + 49, y + 31, x + 70, y + 31);
                    cv.StrokeLineCap = LineCap.Butt;
                    break;

                case PlacementType.Relay:
                    cv.FillColor = Color.FromArgb("#0B1928");
                    cv.FillRoundedRectangle(x, y, 100, 68, 6);
                    cv.StrokeColor = Color.FromArgb("#1E3A5A"); cv.StrokeSize = 1.5f;
                    cv.DrawRoundedRectangle(x, y, 100, 68, 6);
                    cv.FillColor = Color.FromArgb("#111111"); cv.FillRoundedRectangle(x + 5, y + 8, 62, 40, 3);
                    cv.FillColor = Color.FromArgb("#00EE33"); cv.FillEllipse(x + 79, y + 14, 10, 10);
                    break;

                case PlacementType.AcLamp:
                    cv.FillColor = Color.FromArgb("#33FFD740"); cv.FillEllipse(x + 5, y + 5, 34, 34);
                    cv.StrokeColor = Color.FromArgb("#FFD740"); cv.StrokeSize = 1.5f;
                    cv.DrawEllipse(x + 5, y + 5, 34, 34);
                    cv.FillColor = Color.FromArgb("#2A2A2A");
                    cv.FillRoundedRectangle(x + 13, y + 38, 18, 14, 3);
                    break;

                case PlacementType.SmokeSensor:
                    cv.FillColor = Color.FromArgb("#1A2A1A");
                    cv.FillRoundedRectangle(x, y, 76, 76, 6);
                    cv.StrokeColor = Color.FromArgb("#2A4A2A"); cv.StrokeSize = 1.5f;
                    cv.DrawRoundedRectangle(x, y, 76, 76, 6);
                    cv.FillColor = Color.FromArgb("#555555"); cv.FillEllipse(x + 16, y + 16, 44, 44);
                    cv.StrokeColor = Color.FromArgb("#888888"); cv.StrokeSize = 1.5f;
                    cv.DrawEllipse(x + 16, y + 16, 44, 44);
                    break;

                case PlacementType.LightSensor:
                    cv.FillColor = Color.FromArgb("#1A1A2A");
                    cv.FillRoundedRectangle(x, y, 64, 64, 6);
                    cv.StrokeColor = Color.FromArgb("#2A2A3A"); cv.StrokeSize = 1.5f;
                    cv.DrawRoundedRectangle(x, y, 64, 64, 6);
                    cv.FillColor = Color.FromArgb("#FFEE22").WithAlpha(0.7f);
                    cv.FillEllipse(x + 12, y + 12, 40, 40);
                    cv.StrokeColor = Color.FromArgb("#FFEE22"); cv.StrokeSize = 1.5f;
                    cv.DrawEllipse(x + 12, y + 12, 40, 40);
                    break;

                case PlacementType.DcMotor:
                    cv.FillColor = Color.FromArgb("#1A2030").WithAlpha(0.8f);
                    cv.FillEllipse(x, y, 70, 70);
                    cv.StrokeColor = Color.FromArgb("#58A6FF"); cv.StrokeSize = 2f;
                    cv.DrawEllipse(x, y, 70, 70);
                    cv.FillColor = Color.FromArgb("#253545"); cv.FillEllipse(x + 12, y + 12, 46, 46);
                    cv.StrokeColor = Color.FromArgb("#3A6A9A"); cv.StrokeSize = 1f;
                    cv.DrawEllipse(x + 12, y + 12, 46, 46);
                    cv.FillColor = Color.FromArgb("#909090");
                    cv.FillRoundedRectangle(x + 27, y + 31, 16, 8, 2);
                    break;

                case PlacementType.L298Driver:
                    cv.FillColor = Color.FromArgb("#0E3320");
                    cv.FillRoundedRectangle(x, y, 116, 98, 7);
                    cv.StrokeColor = Color.FromArgb("#1A5530"); cv.StrokeSize = 1.5f;
                    cv.DrawRoundedRectangle(x, y, 116, 98, 7);
                    cv.FillColor = Color.FromArgb("#141414");
                    cv.FillRoundedRectangle(x + 22, y + 16, 72, 46, 3);
                    cv.FontColor = Color.FromArgb("#3FB950"); cv.FontSize = 9.5f;
                    cv.DrawString("L298N", x + 22, y + 18, 72, 22,
                        HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
                    cv.FillColor = Color.FromArgb("#606060");
                    cv.FillRoundedRectangle(x + 30, y - 7, 56, 10, 2);
                    break;

                case PlacementType.Infrared:
                    cv.FillColor = Color.FromArgb("#0F1E30");
                    cv.FillRoundedRectangle(x, y, 66, 56, 6);
                    cv.StrokeColor = Color.FromArgb("#1E3A5A"); cv.StrokeSize = 1.5f;
                    cv.DrawRoundedRectangle(x, y, 66, 56, 6);
                    cv.FillColor = Color.FromArgb("#1A2A4A"); cv.FillEllipse(x + 10, y + 16, 20, 20);
                    cv.StrokeColor = Color.FromArgb("#4488FF"); cv.StrokeSize = 1.5f;
                    cv.DrawEllipse(x + 10, y + 16, 20, 20);
                    cv.FillColor = Color.FromArgb("#1A1A1A"); cv.FillEllipse(x + 36, y + 16, 20, 20);
                    cv.StrokeColor = Color.FromArgb("#444444"); cv.StrokeSize = 1.5f;
                    cv.DrawEllipse(x + 36, y + 16, 20, 20);
                    break;

                case PlacementType.Ultrasonic:
                    cv.FillColor = Color.FromArgb("#0E1E30");
                    cv.FillRoundedRectangle(x, y, 90, 50, 6);
                    cv.StrokeColor = Color.FromArgb("#1E3A5A"); cv.StrokeSize = 1.5f;
                    cv.DrawRoundedRectangle(x, y, 90, 50, 6);
                    cv.FillColor = Color.FromArgb("#404040"); cv.FillEllipse(x + 10, y + 10, 30, 30);
                    cv.FillEllipse(x + 50, y + 10, 30, 30);
                    cv.StrokeColor = Color.FromArgb("#44DDDD"); cv.StrokeSize = 1.5f;
                    cv.DrawEllipse(x + 10, y + 10, 30, 30);
                    cv.DrawEllipse(x + 50, y + 10, 30, 30);
                    break;

                case PlacementType.LcdDisplay:
                    cv.FillColor = Color.FromArgb("#162810"); cv.FillRoundedRectangle(x, y, 242, 157, 4);
                    cv.StrokeColor = Color.FromArgb("#28481A"); cv.StrokeSize = 1.5f;
                    cv.DrawRoundedRectangle(x, y, 242, 157, 4);
                    cv.FillColor = Color.FromArgb("#082018"); cv.FillRoundedRectangle(x + 10, y + 23, 222, 109, 3);
                    cv.StrokeColor = Color.FromArgb("#2A4820"); cv.StrokeSize = 1f;
                    cv.DrawRoundedRectangle(x + 10, y + 23, 222, 109, 3);
                    cv.StrokeColor = Color.FromArgb("#1A3A18"); cv.StrokeSize = 0.5f;
                    // Three thin divider lines at 25.2, 50.4 and 75.6 below the top of the inner
                    // screen area.
                    for (int li = 1; li < 4; li++)
                        cv.DrawLine(x + 10 + 2, y + 23 + li * 25.2f + 0, x + 10 + 222 - 2, y + 23 + li * 25.2f + 0);
                    cv.FillColor = Color.FromArgb("#22EE22"); cv.FillEllipse(x + 242 - 16, y + 5, 8, 8);
                    break;

                case PlacementType.BluetoothModule:
                    cv.FillColor = Color.FromArgb("#0E1E30"); cv.FillRoundedRectangle(x, y, 84, 46, 6);
                    cv.StrokeColor = Color.FromArgb("#1E3A5A"); cv.StrokeSize = 1.5f;
                    cv.DrawRoundedRectangle(x, y, 84, 46, 6);
                    cv.FillColor = Color.FromArgb("#9AA5B1"); cv.FillRoundedRectangle(x + 52, y + 12, 22, 22, 2);
                    cv.StrokeColor = Color.FromArgb("#5A6472"); cv.StrokeSize = 1f;
                    cv.DrawRoundedRectangle(x + 52, y + 12, 22, 22, 2);
                    cv.FillColor = Color.FromArgb("#3B82F6"); cv.FillEllipse(x + 10, y + 22, 8, 8);
                    break;
            }

            // Placement cursor crosshair
            cv.Alpha = 0.9f;
            cv.StrokeColor = Color.FromArgb("#58A6FF"); cv.StrokeSize = 1.5f;
            cv.StrokeDashPattern = new float[] { 4, 4 };
            // The crosshair is centred at (x + compW, y + compH) using per-type offsets; unlisted
            // types use 30 and 32. Example: Resistor puts it at (x + 38, y + 15), on the lead line
            // drawn at y + 15.
            float compW = type switch {
                PlacementType.Led => 25, PlacementType.Resistor => 38,
                PlacementType.LightSensor => 32, PlacementType.SmokeSensor => 38,
                PlacementType.Potentiometer => 35, PlacementType.DcMotor => 35,
                PlacementType.L298Driver => 58, PlacementType.Infrared => 33,
                PlacementType.Ultrasonic => 45, PlacementType.Relay => 50,
                PlacementType.AcLamp => 22, _ => 30
            };
            float cx = x + compW;
            float compH = type switch {
                PlacementType.Led => 30, PlacementType.Resistor => 15,
                PlacementType.Ultrasonic => 25, _ => 32
            };
            float cy = y + compH;
            cv.DrawLine(cx - 20, cy, cx + 20, cy);
            cv.DrawLine(cx, cy - 20, cx, cy + 20);
            // Dash and alpha are canvas state and are reset here so later drawing is unaffected.
            cv.StrokeDashPattern = null;
            cv.Alpha = 1f;
        }

        // ── Placement mode banner ────────────────────────────────────────────────
        private static void DrawPlacementBanner(ICanvas cv, RectF screen, PlacementType type)
        {
            // Types without an entry fall back to the generic word Component.
            string name = type switch
            {
                PlacementType.ArduinoNano    => "Arduino Nano",
                PlacementType.Led            => "LED 💡",
                PlacementType.RgbLed         => "RGB LED 🎨",
                PlacementType.Button         => "Button 🔘",
                PlacementType.Resistor       => "Resistor ⚡",
                PlacementType.Potentiometer  => "Potentiometer 🎛",
                PlacementType.Buzzer         => "Buzzer 🔔",
                PlacementType.Servo          => "Servo ⚙",
                PlacementType.SmokeSensor    => "Smoke Sensor 💨",
                PlacementType.LightSensor    => "Light Sensor ☀",
                PlacementType.QtrSensor      => "QTR-8 Line Sensor",
                PlacementType.DcMotor        => "DC Motor 🔄",
                PlacementType.L298Driver     => "L298N Driver 🔧",
                PlacementType.Infrared       => "IR Sensor 🔴",
                PlacementType.Ultrasonic     => "Ultrasonic HC-SR04 🔊",
                PlacementType.Relay          => "Relay ⚡",
                PlacementType.AcLamp         => "AC Lamp 💡",
                PlacementType.LcdDisplay     => "LCD 20x4 🖥",
                PlacementType.BluetoothModule => "Bluetooth HC-05 📶",
                _ => "Component"
            };

            string label = $"  Tap to place {name}   •   tap button again to cancel  ";
            // A fixed 340 x 30 pill, centred by the rect's width and placed 10 below the top; text
            // that does not fit is clipped to it.
            float bx = (screen.Width - 340) / 2f, by = 10f;
            cv.FillColor = Color.FromArgb("#CC1565C0"); cv.FillRoundedRectangle(bx, by, 340, 30, 12);
            cv.StrokeColor = Color.FromArgb("#2979FF"); cv.StrokeSize = 1f;
            cv.DrawRoundedRectangle(bx, by, 340, 30, 12);
            cv.FontColor = Colors.White; cv.FontSize = 11;
            cv.DrawString(label, bx, by, 340, 30,
                HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
        }
        // ── Annotations (yazı özelliği) ─────────────────────────

        private static void DrawAnnotations(ICanvas cv, AnnotationLayer layer, RectF visible)
        {
            // Transform zaten uygulanmış; görünür alan dışındaki stroke'lar atlanır.
            cv.StrokeDashPattern = null;
            // Round caps and joins keep freehand strokes smooth at their ends and corners.
            cv.StrokeLineCap = LineCap.Round;
            cv.StrokeLineJoin = LineJoin.Round;
            foreach (var s in layer.Strokes)
            {
                if (s.Points.Count < 2) continue;

                var path = s.GetPath();
                var sb   = s.Bounds;
                // Each stroke's bounds are grown by its full thickness before the visibility test.
                // Only strokes lying wholly outside the visible world rect are skipped, so a thick
                // stroke just off-screen still draws its visible edge.
                float pad = s.Thickness;
                bool outOfView =
                    sb.Right  + pad < visible.Left   ||
                    sb.Left   - pad > visible.Right  ||
                    sb.Bottom + pad < visible.Top    ||
                    sb.Top    - pad > visible.Bottom;
                if (outOfView) continue;

                cv.StrokeColor = s.Color;
                cv.StrokeSize  = s.Thickness;
                cv.DrawPath(path);
            }
        }

        private static void DrawAnnotationTexts(ICanvas cv, AnnotationLayer layer)
        {
            foreach (var t in layer.Texts)
            {
                if (string.IsNullOrEmpty(t.Text)) continue;
                // Yarı-şeffaf arkaplan (rounded pill) — üzerindeki renk her zaman okunur
                float w = t.Text.Length * t.FontSize * 0.55f + 8;
                // The pill is sized by estimate, not by measuring text: width is 0.55 * FontSize
                // per character plus 8, and height is 1.5 * FontSize, centred vertically on t.Y.
                // Example: a five-letter word at size 20 gives a 63 x 30 pill.
                float h = t.FontSize * 1.5f;
                cv.FillColor = Colors.Black.WithAlpha(0.45f);
                cv.FillRoundedRectangle(t.X - 3, t.Y - h * 0.5f - 1, w, h, 4);
                cv.FontColor = t.Color;
                cv.FontSize  = t.FontSize;
                cv.DrawString(t.Text, t.X, t.Y - h * 0.5f, w, h,
                    HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds);
            }
        }

        // ── Silgi imleci (şeffaf daire + ikon) ─────────────────────────────────

        private static void DrawEraserCursor(ICanvas cv, float x, float y)
        {
            // A dashed circle of radius 14 with a small plus at its centre, drawn in world space
            // at the eraser position.
            cv.StrokeColor = Colors.White.WithAlpha(0.7f);
            cv.StrokeSize = 1.5f;
            cv.StrokeDashPattern = new float[] { 4, 4 };
            cv.DrawEllipse(x - 14, y - 14, 28, 28);
            cv.StrokeDashPattern = null;
            // Ortada artı işareti
            cv.StrokeColor = Colors.White.WithAlpha(0.45f);
            cv.StrokeSize = 1f;
            cv.DrawLine(x - 5, y, x + 5, y);
            cv.DrawLine(x, y - 5, x, y + 5);
        }

        // ── Zoom göstergesi (sağ-alt ufak badge) ────────────────────────────────

        private static void DrawZoomBadge(ICanvas cv, RectF screen, float scale)
        {
            // The percentage is shown with no decimals; for example, scale 1.5 shows 150%. The
            // badge is 48 x 22, set 10 in from the rect's bottom-right corner.
            string label = $"{scale * 100:F0}%";
            float bw = 48, bh = 22;
            float bx = screen.Right - bw - 10;
            float by = screen.Bottom - bh - 10;
            cv.FillColor = Color.FromArgb("#CC071638");
            cv.FillRoundedRectangle(bx, by, bw, bh, 8);
            cv.StrokeColor = Color.FromArgb("#30303A");
            cv.StrokeSize = 1;
            cv.DrawRoundedRectangle(bx, by, bw, bh, 8);
            cv.FontColor = Colors.White;
            cv.FontSize = 10;
            cv.DrawString(label, bx, by, bw, bh,
                HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
        }

        // ── Tehlike: ekran kenarı kırmızı nabız (tüm ekran genelinde) ──────────

        private static void DrawDangerEdgeGlow(ICanvas cv, RectF rect, float phase)
        {
            // Five nested rectangles 8 apart, fading inward: ring i gets alpha * (6 - i) / 5. The
            // outermost ring has the full pulse alpha and the fifth ring a fifth of it.
            float alpha = 0.10f + 0.35f * MathF.Sin(phase * MathF.PI);
            for (int i = 1; i <= 5; i++)
            {
                float inset = i * 8f;
                float a = alpha * (6 - i) / 5f;
                cv.StrokeColor = Color.FromArgb("#FF2200").WithAlpha(a);
                cv.StrokeSize = 9f;
                cv.DrawRectangle(inset, inset,
                    rect.Width - inset * 2, rect.Height - inset * 2);
            }
        }

        // ── Hasar: korona + nabız kırmızı çerçeve (yanma nedeniyle tehlikeli) ───

        private static void DrawDangerGlow(ICanvas cv, CanvasComponent c, float phase)
        {
            // The ripple radius starts at half the component's diagonal, so even the innermost
            // ring clears its corners.
            float cx = c.X + c.W / 2f, cy = c.Y + c.H / 2f;
            float radius = MathF.Sqrt(c.W * c.W + c.H * c.H) / 2f;

            // Ripple
            for (int ring = 4; ring >= 1; ring--)
            {
                // Rings grow by up to 14 as phase rises while their alpha falls by up to 60%,
                // drawn outermost first. Example: at phase 0.5, ring 4 has radius diag / 2 + 28 +
                // 7 and alpha 0.10 * 4 * 0.7 = 0.28.
                float extra = phase * 14f;
                float r = radius + ring * 7f + extra;
                float a = 0.10f * ring * (1f - phase * 0.6f);
                cv.FillColor = Color.FromArgb("#FF2200").WithAlpha(a);
                cv.FillEllipse(cx - r, cy - r, r * 2, r * 2);
            }

            // nabız border
            float borderAlpha = 0.55f + 0.45f * MathF.Sin(phase * MathF.PI * 2f);
            // Border alpha is 0.55 + 0.45 * sin(2π * phase), which swings between 0.1 and 1 once
            // per unit of phase.
            cv.StrokeColor = Color.FromArgb("#FF2200").WithAlpha(borderAlpha);
            cv.StrokeSize = 3f;
            cv.DrawRoundedRectangle(c.X - 5, c.Y - 5, c.W + 10, c.H + 10, 8);

            // Warning ring in center
            float pulse2 = 6f + phase * 4f;
            // The centre dot grows from radius 6 to 10 as phase goes from 0 to 1 and flickers at
            // four times the border's rate.
            float innerAlpha = 0.3f + 0.2f * MathF.Sin(phase * MathF.PI * 4f);
            cv.FillColor = Color.FromArgb("#FF8800").WithAlpha(innerAlpha);
            cv.FillEllipse(cx - pulse2, cy - pulse2, pulse2 * 2, pulse2 * 2);

            // ⚡ icon above component
            cv.FontColor = Color.FromArgb("#FF4400").WithAlpha(0.85f + 0.15f * MathF.Sin(phase * MathF.PI * 3f));
            cv.FontSize = 18;
            // A lightning glyph centred above the component, in a 24 x 24 box whose top is 26
            // above the component's top edge.
            cv.DrawString("⚡", cx - 12, c.Y - 26, 24, 24,
                HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
        }
    }
}
