/*
 * Turns touch and pointer gestures on a graphics view into moves of LEGO pieces between a palette
 * and chassis slots, or into camera rotation when 3D mode is on. Start, drag and end interactions
 * go either to the rotation handlers or to a pick-up, move and drop sequence. Drag state is kept
 * in private fields here and copied into the drawable so it can draw a ghost piece and a hover
 * highlight. On drop, slot contents in the shared config are changed directly and PiecePlaced or
 * PieceRemoved is raised. Two dispatcher timers drive a looping pulse phase and a short snap-scale
 * animation, and StopTimers halts both.
 */
namespace CylaRex.Canvas.Robot;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using CylaRex.Models.Robot;
using System.Linq;

// ─────────────────────────────────────────────────────────────────────────────
// LegoBuilderCanvasView  —  Touch-interactive GraphicsView for the LEGO builder
// Supports drag-and-drop of pieces onto chassis slots, and 3D rotation mode.
// ─────────────────────────────────────────────────────────────────────────────
public class LegoBuilderCanvasView : GraphicsView
{
    /// <summary>
    /// Holds the render state (mode, config, ghost, hover, pulse, snap); this view writes into it
    /// and calls Invalidate to redraw.
    /// </summary>
    private readonly LegoBuilderDrawable _drawable = new();
    
    // Timers
    private IDispatcherTimer? _pulseTimer;
    private IDispatcherTimer? _snapTimer;
    /// <summary>
    /// Milliseconds counted by the snap timer in fixed 16 ms steps per tick, not measured wall
    /// time.
    /// </summary>
    private float _snapElapsed;
    private const float SnapDuration = 220; // ms
    
    // Drag state
    private string? _draggingType;
    /// <summary>
    /// Set only when the piece was lifted off the chassis; that slot has already been emptied, so
    /// this is what lets a failed drop put it back.
    /// </summary>
    private SlotPosition? _draggingFromSlot; // if already on chassis

    // 3D rotation drag
    private float _rot3DStartX, _rot3DStartY;
    /// <summary>
    /// Angles captured at touch start; rotation is computed from the total drag offset against
    /// these, not step by step.
    /// </summary>
    private float _rot3DStartAz, _rot3DStartEl;

    // Cached canvas size (captured via SizeChanged)
    private float _canvasW;
    /// <summary>
    /// Zero until SizeChanged fires; the touch handlers use Width and Height while these are still
    /// zero.
    /// </summary>
    private float _canvasH;

    // ── Public properties ──────────────────────────────────────────────────

    public bool Is3DMode
    {
        get => _drawable.Is3DMode;
        // Clears drag state so a drag begun in one mode does not carry over into the other.
        set { _drawable.Is3DMode = value; ClearDragState(); Invalidate(); }
    }

    /// <summary>
    /// Raised with the component type and target slot after a drop writes that slot.
    /// </summary>
    public event Action<string, SlotPosition>? PiecePlaced;
    public event Action<SlotPosition>? PieceRemoved;

    public RobotConfig? Config
    {
        get => _drawable.Config;
        set { _drawable.Config = value; Invalidate(); }
    }

    // ── Constructor ────────────────────────────────────────────────────────

    public LegoBuilderCanvasView()
    {
        Drawable = _drawable;
        BackgroundColor = Color.FromArgb("#010C29");

        WireInput();
        StartPulseTimer();
        SizeChanged += (_, _) => { _canvasW = (float)Width; _canvasH = (float)Height; };
    }

    // ── Input wiring ───────────────────────────────────────────────────────

    private void WireInput()
    {
        StartInteraction += (_, e) =>
        {
            // Only the first touch point is read; any further fingers are ignored.
            if (e.Touches.Length == 0) return;
            float tx = (float)e.Touches[0].X;
            float ty = (float)e.Touches[0].Y;

            // In 3D mode a touch only records the rotation anchor, so no piece can be picked up.
            if (_drawable.Is3DMode)
            {
                _rot3DStartX = tx; _rot3DStartY = ty;
                _rot3DStartAz = _drawable.ViewAzimuth;
                _rot3DStartEl = _drawable.ViewElevation;
            }
            else
            {
                OnTouchDown(tx, ty);
            }
        };

        DragInteraction += (_, e) =>
        {
            if (e.Touches.Length == 0) return;
            float tx = (float)e.Touches[0].X;
            float ty = (float)e.Touches[0].Y;

            if (_drawable.Is3DMode)
            {
                On3DRotate(tx, ty);
            }
            else
            {
                OnTouchMove(tx, ty);
            }
        };

        EndInteraction += (_, e) =>
        {
            // Rotation is applied during the drag, so releasing in 3D mode has nothing left to do.
            if (_drawable.Is3DMode) return;
            // When the end event carries no touches, the last ghost position is used as the drop
            // point.
            float tx = e.Touches.Length > 0 ? (float)e.Touches[0].X : _drawable.GhostPosition.X;
            float ty = e.Touches.Length > 0 ? (float)e.Touches[0].Y : _drawable.GhostPosition.Y;
            OnTouchUp(tx, ty);
        };

        // Windows: track pointer movement for ghost even outside drag
        var pointerGR = new PointerGestureRecognizer();
        pointerGR.PointerMoved += (_, e) =>
        {
            if (_drawable.Is3DMode) return;
            var pt = e.GetPosition(this);
            if (pt is null) return;
            // Pointer movement only moves the ghost while a piece is held; plain hovering is
            // ignored.
            if (_draggingType != null)
            {
                OnTouchMove((float)pt.Value.X, (float)pt.Value.Y);
            }
        };
        GestureRecognizers.Add(pointerGR);

        HandlerChanged += (_, _) =>
        {
        };
    }

    // ── 3D rotation ────────────────────────────────────────────────────────

    private void On3DRotate(float x, float y)
    {
        // Example: dragging 100 px right and 50 px up adds 0.7 rad to azimuth and 0.3 rad to
        // elevation, with elevation then held between 0.30 and π/2.
        float dx = x - _rot3DStartX;
        float dy = y - _rot3DStartY;
        // Azimuth: horizontal drag changes azimuth
        _drawable.ViewAzimuth = _rot3DStartAz + dx * 0.007f;
        // Elevation: vertical drag changes elevation, clamped to [~17°, 90°]
        _drawable.ViewElevation = Math.Clamp(
            _rot3DStartEl - dy * 0.006f,
            0.30f,              // ~17°
            MathF.PI * 0.5f     // 90°
        );
        Invalidate();
    }

    // ── Touch logic ────────────────────────────────────────────────────────

    private void OnTouchDown(float x, float y)
    {
        float cw = _canvasW > 0 ? _canvasW : (float)Width;
        float ch = _canvasH > 0 ? _canvasH : (float)Height;

        // Check if tapping an occupied slot → try to pick it up
        var occupied = _drawable.HitTestOccupiedSlot(x, y, cw, ch, 26f);
        // Occupied slots are tested before the palette, using a 26-unit radius, half the 50-unit
        // drop radius.
        if (occupied.HasValue)
        {
            var slot = _drawable.Config.Slots.First(s => s.Position == occupied.Value);
            _draggingType = slot.ComponentType;
            _draggingFromSlot = occupied.Value;
            // The slot is emptied at once so the piece looks lifted; it is written back only by
            // the drop-outside or QTR8-fallback paths in OnTouchUp.
            slot.ComponentType = null;
            UpdateDragState(x, y, cw, ch);
            return;
        }

        // Check if tapping palette
        string? paletteType = _drawable.HitTestPalette(x, y, cw, ch);
        if (paletteType != null)
        {
            _draggingType = paletteType;
            _draggingFromSlot = null;
            UpdateDragState(x, y, cw, ch);
        }
    }

    private void OnTouchMove(float x, float y)
    {
        if (_draggingType == null) return;
        float cw = _canvasW > 0 ? _canvasW : (float)Width;
        float ch = _canvasH > 0 ? _canvasH : (float)Height;
        UpdateDragState(x, y, cw, ch);
    }

    private void OnTouchUp(float x, float y)
    {
        if (_draggingType == null) return;

        float cw = _canvasW > 0 ? _canvasW : (float)Width;
        float ch = _canvasH > 0 ? _canvasH : (float)Height;
        // Uses the same 50-unit radius as the hover highlight in UpdateDragState, so the
        // highlighted slot is the one that receives the drop.
        var targetSlot = _drawable.HitTestSlot(x, y, cw, ch, 50f);

        if (targetSlot.HasValue)
        {
            var slot = _drawable.Config.Slots.First(s => s.Position == targetSlot.Value);

            // "Delete" works as a tool: it empties the target slot and is never placed itself.
            if (_draggingType == "Delete")
            {
                // Remove piece
                if (slot.ComponentType != null)
                {
                    slot.ComponentType = null;
                    PieceRemoved?.Invoke(targetSlot.Value);
                }
            }
            else if (_draggingType == "QTR8")
            {
                // Only auto-place in the center sensor slot; ignore drops on other slots
                if (RobotConfig.IsSensorSlot(targetSlot.Value))
                {
                    // Clear any other sensor slots
                    foreach (var s in _drawable.Config.Slots.Where(
                        s => RobotConfig.IsSensorSlot(s.Position) && !s.IsFixed && s.ComponentType != null))
                    {
                        s.ComponentType = null;
                        PieceRemoved?.Invoke(s.Position);
                    }

                    // QTR8 always lands in FrontCenter, whichever sensor slot was hit; occupied
                    // non-fixed sensor slots, FrontCenter included, are cleared first with a
                    // PieceRemoved each.
                    var center = _drawable.Config.Slots.FirstOrDefault(
                        s => s.Position == SlotPosition.FrontCenter);
                    if (center != null)
                    {
                        center.ComponentType = "QTR8";
                        PiecePlaced?.Invoke("QTR8", SlotPosition.FrontCenter);
                        TriggerSnapAnimation(SlotPosition.FrontCenter);
                    }
                }
                else if (_draggingFromSlot.HasValue)
                {
                    // Drop back to original slot
                    _drawable.Config.Slots.First(s => s.Position == _draggingFromSlot.Value).ComponentType = _draggingType;
                }
            }
            else
            {
                // If placing IR or Ultrasonic on a sensor slot, remove ALL QTR8 first (only one QTR8 allowed)
                if (RobotConfig.IsSensorSlot(targetSlot.Value)
                    && _draggingType is "IR" or "Ultrasonic")
                {
                    // Every QTR8 on the chassis is removed, not only ones in sensor slots, before
                    // an IR or Ultrasonic piece goes onto a sensor slot.
                    foreach (var s in _drawable.Config.Slots.Where(s => s.ComponentType == "QTR8"))
                    {
                        s.ComponentType = null;
                        PieceRemoved?.Invoke(s.Position);
                    }
                }
                // Place piece as-is
                slot.ComponentType = _draggingType;
                // Whatever was in the target slot is overwritten without a PieceRemoved for it,
                // and a piece moved from another slot leaves that slot empty.
                PiecePlaced?.Invoke(_draggingType, targetSlot.Value);
                TriggerSnapAnimation(targetSlot.Value);
            }
        }
        else
        {
            // Dropped outside — if from chassis, put it back
            if (_draggingFromSlot.HasValue && _draggingType != "Delete")
            {
                // A piece lifted from the chassis returns to its origin when dropped away from
                // every slot; a palette piece is simply discarded.
                _drawable.Config.Slots.First(s => s.Position == _draggingFromSlot.Value).ComponentType = _draggingType;
            }
        }

        ClearDragState();
        Invalidate();
    }

    private void UpdateDragState(float x, float y, float cw, float ch)
    {
        _drawable.DraggingType = _draggingType;
        _drawable.GhostPosition = new PointF(x, y);
        // Hover is recomputed on every move so the highlight follows the ghost.
        _drawable.HoveredSlot = _drawable.HitTestSlot(x, y, cw, ch, 50f);
        Invalidate();
    }

    private void ClearDragState()
    {
        _draggingType = null;
        _draggingFromSlot = null;
        _drawable.DraggingType = null;
        _drawable.HoveredSlot = null;
    }

    // ── Timers ─────────────────────────────────────────────────────────────

    private void StartPulseTimer()
    {
        // No timer is made when Application.Current is null, and the pulse then stays still.
        _pulseTimer = Application.Current?.Dispatcher.CreateTimer();
        if (_pulseTimer == null) return;
        _pulseTimer.Interval = TimeSpan.FromMilliseconds(33);
        _pulseTimer.Tick += (_, _) =>
        {
            // Adds 0.035 per 33 ms tick and wraps at 1, so one cycle takes about 29 ticks, roughly
            // 0.95 s.
            _drawable.PulsePhase = (_drawable.PulsePhase + 0.035f) % 1f;
            Invalidate();
        };
        _pulseTimer.Start();
    }

    private void TriggerSnapAnimation(SlotPosition slot)
    {
        _drawable.SnappingSlot = slot;
        _drawable.SnapScale = 1f;
        _snapElapsed = 0f;

        // Stops any earlier snap so a new drop restarts the animation on the new slot.
        _snapTimer?.Stop();
        _snapTimer = Application.Current?.Dispatcher.CreateTimer();
        if (_snapTimer == null) return;
        _snapTimer.Interval = TimeSpan.FromMilliseconds(16);
        _snapTimer.Tick += (_, _) =>
        {
            _snapElapsed += 16;
            // With 16 ms ticks the 220 ms run takes 14 ticks; at tick 7, elapsed 112 gives t ≈
            // 0.509 and scale ≈ 1.35 − 0.35 × 0.107 ≈ 1.31, past the 1.35 peak at t = 0.45.
            float t = Math.Min(_snapElapsed / SnapDuration, 1f);
            // Spring overshoot: 1 → 1.35 → 1.0
            _drawable.SnapScale = t < 0.45f
                ? 1f + 0.35f * (t / 0.45f)
                : 1.35f - 0.35f * ((t - 0.45f) / 0.55f);
            Invalidate();
            // Resets scale and slot so the drawable stops treating the slot as snapping once the
            // animation ends.
            if (t >= 1f) { _snapTimer?.Stop(); _drawable.SnappingSlot = null; _drawable.SnapScale = 1f; Invalidate(); }
        };
        _snapTimer.Start();
    }

    public void StopTimers()
    {
        // The pulse timer loops until this is called; nothing else in this class stops it.
        _pulseTimer?.Stop();
        _snapTimer?.Stop();
    }
}
