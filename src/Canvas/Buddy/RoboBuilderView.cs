using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using CylaRex.Models.Structures;

namespace CylaRex.Canvas.Buddy;

/// <summary>
/// Interactive 3‑D build surface for the AI Robot Builder: a drawable with pan/zoom
/// (1‑finger drag to move, 2 fingers to pinch‑zoom on mobile) and tap‑to‑select +
/// drag‑to‑move. Selecting notifies the host so the attribute editor can read /
/// write the tapped object's X/Y/Z. Wiring:
/// * View.Structure               — the ProjectStructure being built (parts + components)
/// * View.SelectedId              — highlight the tapped object
/// * View.Simulating              — animate the robot driving
/// * View.WiringMode              — drag from a component's free pin onto a board pin
/// * View.SelectionChanged(id,part) — fires whenever the tapped object changes
/// * View.StructureChanged        — fires after a drag so the host can re‑preview the code
/// </summary>
public class RoboBuilderView : GraphicsView
{
    public CylaRex.Models.Structures.ProjectStructure Structure
    {
        get => _drawable.Structure;
        set { _drawable.Structure = value; Invalidate(); }
    }

    public string? SelectedId
    {
        get => _drawable.SelectedId;
        set { _drawable.SelectedId = value; Invalidate(); }
    }

    /// <summary>True while the robot is "driving" — animation timer runs.</summary>
    public bool Simulating
    {
        get => _drawable.Simulating;
        set
        {
            _drawable.Simulating = value;
            // The ticker is shared with live and wiring modes. It stops only when none of the
            // modes that use it are still on.
            if (value) StartTimer(); else if (!_drawable.Live && !_drawable.WiringMode) _timer?.Stop();
            Invalidate();
        }
    }

    /// <summary>Hand the robot over to physics: the ticker drives sim.State each frame.</summary>
    public bool Live
    {
        get => _drawable.Live;
        set
        {
            _drawable.Live = value;
            // Entering live mode resets zoom before ticking starts, so finger positions map to
            // world points under the default view.
            if (value) { _drawable.ResetZoom(); StartTimer(); }
            else if (!_drawable.Simulating && !_drawable.WiringMode) _timer?.Stop();
            // Clearing the finger on exit keeps a stale obstacle from being drawn or carried into
            // the next live run.
            if (!value) _drawable.Finger = null;
            Invalidate();
        }
    }

    /// <summary>The live drawable — bind its public state to physics sim state.</summary>
    public RoboBuilderDrawable Anim => _drawable;

    // ———— Wiring ———————————————————————————————————————————————
    /// <summary>In wiring mode, dragging a mounted component visibly unplugs it and you drop it onto a low board pin.</summary>
    public bool WiringMode
    {
        get => _drawable.WiringMode;
        set
        {
            // Toggling wiring mode always drops any half-dragged wire, so a stale drag cannot end
            // up as a drop in the next mode.
            _drawable.WiringMode = value; _drawable.DragWire = null;
            if (value) StartTimer(); else if (!_drawable.Live && !_drawable.Simulating) _timer?.Stop();
            Invalidate();
        }
    }

    /// <summary>(component instanceId, component side, board pin side) when a wire is dropped on a free socket.</summary>
    public event Action<string, RoboBuilderDrawable.WireKind, RoboBuilderDrawable.WireKind>? WireDropped;

    /// <summary>A wire was grabbed off a component (for a "now drop it on a low pin" hint).</summary>
    public event Action<string, RoboBuilderDrawable.WireKind?>? WireGrabbed;

    /// <summary>Fires every tick while Live, so the host can drive a single physics step.</summary>
    public event Action? LiveTick;

    /// <summary>Fires while a finger is on the view in Live mode (world X, Y) or null on release.</summary>
    public event Action<(float x, float y)?>? LiveFinger;

    private readonly RoboBuilderDrawable _drawable = new();
    private float _w, _h;               // last known bounds
    private bool _dragging;
    private bool _selIsPart;            // part or component currently selected?

    // Pinch-zoom state (ignored while simulating/live — those keep one finger).
    private bool _pinching;
    private float _pinchStartDist;
    private float _startZoom;

    private IDispatcherTimer? _timer;
    /// <summary>Start the (idempotent) per-frame ticker — idle scene skips it to save resources.</summary>
    private void StartTimer()
    {
        if (_timer is null)
        {
            // With no current application there is no dispatcher, so the ticker is simply not
            // created. A later call will try again.
            _timer = Microsoft.Maui.Controls.Application.Current?.Dispatcher.CreateTimer();
            if (_timer is null) return;
            _timer.Interval = TimeSpan.FromMilliseconds(50);
            _timer.Tick += (_, _) =>
            {
                // At 50 ms per tick the phase gains 0.018 per tick, so it wraps from 1 back to 0
                // about every 2.8 s (56 ticks).
                _drawable.AnimPhase = (_drawable.AnimPhase + 0.018f) % 1f;
                if (_drawable.Live) LiveTick?.Invoke();
                Invalidate();
            };
        }
        _timer.Start();
    }

    /// <summary>Stop the per-frame ticker — idle builder scene has no animation to drive.</summary>
    public void StopTimers() => _timer?.Stop();

    /// <summary>How close (metres, world units) two objects must get to magnetically snap together.</summary>
    const float SnapDist = 2.4f;   // metres — close enough to a neighbor to magnetically lock

    /// <summary>True when the tapped/dragged object is a structure part (a board) rather than a component.</summary>
    public bool SelectedIsPart => _selIsPart;

    /// <summary>Fires when the user taps an object: (instanceId, isPart).</summary>
    public event Action<string?, bool>? SelectionChanged;

    /// <summary>Fires after a drag moves the selected object, so the host can re‑generate / re‑preview.</summary>
    public event Action? StructureChanged;

    /// <summary>Fires once when a drag means an edit is about to happen, so the host can snapshot for undo.</summary>
    public event Action? EditBegan;

    public RoboBuilderView()
    {
        Drawable        = _drawable;
        BackgroundColor = Color.FromArgb("#0A0F1A");
        SizeChanged    += (_, _) => { _w = (float)Width; _h = (float)Height; };

        // Touch starts are checked in order: pinch, then wiring, then live finger, then picking. A
        // two-finger start never reaches selection, and wiring mode never selects or moves
        // objects.
        StartInteraction += (_, e) =>
        {
            if (e.Touches.Length == 0) return;
            var x = (float)e.Touches[0].X; var y = (float)e.Touches[0].Y;
            if (e.Touches.Length >= 2 && CanPinch()) { BeginPinch(e.Touches[0], e.Touches[1]); return; }
            if (_drawable.WiringMode)
            {
                // In wiring mode, prefer the unplugged component under the finger — pull its next pin off.
                var cid = _drawable.WiringComponentAt(x, y, W(), H());
                // When the component needs no further wire, WireGrabbed still fires with null, and
                // the touch is then ignored.
                if (cid is not null)
                {
                    var comp = Structure.Components.FirstOrDefault(k => k.Id == cid);
                    var wire = comp is null ? null : RoboBuilderDrawable.NextNeededWire(comp);
                    WireGrabbed?.Invoke(cid, wire);
                    if (wire is not null)
                    {
                        _drawable.DragWire = (cid, wire.Value, x, y);
                        Invalidate();
                        return;
                    }
                }
                else
                {
                    var side = _drawable.SocketAt(x, y, W(), H());
                    if (side is not null) { _drawable.DragWire = ("", side.Value, x, y); Invalidate(); }
                }
                return;
            }
            if (_drawable.Live)
            {
                // Hold a finger down to give the robot an obstacle to react to.
                var pt = _drawable.ScreenToWorld(x, y, W(), H());
                _drawable.Finger = pt; LiveFinger?.Invoke(pt); Invalidate();
                return;
            }
            if (_drawable.Simulating) return;   // no picking/moving while it's driving
            // Parts are bigger — check components first so a tiny pin isn't swallowed
            // by the board it's mounted on.
            var id = _drawable.HitComponent(x, y, W(), H());
            bool isPart = false;
            if (id is null) { id = _drawable.HitPart(x, y, W(), H()); isPart = id is not null; }
            _dragging  = id is not null;
            // EditBegan fires as soon as an object is grabbed, before any move, so the host's undo
            // snapshot holds the state before the drag.
            if (_dragging) EditBegan?.Invoke();
            _selIsPart = isPart;
            // SelectionChanged fires only on a real change. Tapping the same object again, or
            // empty space twice, stays silent.
            if (id != _drawable.SelectedId) { _drawable.SelectedId = id; SelectionChanged?.Invoke(id, isPart); }
            Invalidate();
        };

        DragInteraction += (_, e) =>
        {
            if (e.Touches.Length == 0) return;
            var x = (float)e.Touches[0].X; var y = (float)e.Touches[0].Y;
            if (e.Touches.Length >= 2 && CanPinch())
            {
                if (!_pinching) BeginPinch(e.Touches[0], e.Touches[1]);
                else UpdatePinch(e.Touches[0], e.Touches[1]);
                return;
            }
            if (_pinching) return;
            if (_drawable.WiringMode)
            {
                // Only the drag point is replaced. The component id and wire kind stay as grabbed,
                // so the drop is judged where the finger was last seen.
                if (_drawable.DragWire is { } dw) { _drawable.DragWire = (dw.compId, dw.kind, x, y); Invalidate(); }
                return;
            }
            if (_drawable.Live)
            {
                var pt = _drawable.ScreenToWorld(x, y, W(), H());
                _drawable.Finger = pt; LiveFinger?.Invoke(pt); Invalidate();
                return;
            }
            if (!_dragging || _drawable.SelectedId is null) return;
            var (xm, ym) = _drawable.ScreenToWorld(x, y, W(), H());
            if (_selIsPart)
            {
                var part = Structure.Parts.FirstOrDefault(k => k.Id == _drawable.SelectedId);
                if (part is not null)
                {
                    part.X = xm;
                    // The finger marks the board's vertical centre, so the base is set half a
                    // height lower. It is clamped at 0 so no board is pushed below the floor.
                    part.Z = MathF.Max(0, ym - part.H / 2);
                    StructureChanged?.Invoke(); Invalidate();
                }
            }
            else
            {
                var comp = Structure.Components.FirstOrDefault(k => k.Id == _drawable.SelectedId);
                // Components use the finger height directly, also clamped to the floor.
                if (comp is not null) { comp.X = xm; comp.Z = MathF.Max(0, ym); StructureChanged?.Invoke(); Invalidate(); }
            }
        };

        EndInteraction += (_, _) =>
        {
            // Ending a pinch also cancels any drag. Otherwise lifting the last finger would snap
            // whatever was grabbed before the pinch.
            if (_pinching) { _pinching = false; _dragging = false; return; }
            if (_drawable.WiringMode)
            {
                if (_drawable.DragWire is { } dw)
                {
                    // A non-empty id means the drag began on a component and its next needed wire
                    // is being carried to a board socket. An empty id means the drag began on a
                    // socket, so the drop must land on a component that still needs a wire.
                    if (dw.compId.Length > 0)      // grabbed off an existing wire — needs a free socket
                    {
                        var under2 = _drawable.SocketAt(dw.fx, dw.fy, W(), H());
                        if (under2 is not null) WireDropped?.Invoke(dw.compId, dw.kind, under2.Value);
                    }
                    else                           // drag started on the component itself — base-level connect
                    {
                        var cid = _drawable.WiringComponentAt(dw.fx, dw.fy, W(), H());
                        if (cid is not null)
                        {
                            var comp = Structure.Components.FirstOrDefault(k => k.Id == cid);
                            var wire = comp is null ? null : RoboBuilderDrawable.NextNeededWire(comp);
                            // Argument order stays (component, component side, board side). Here
                            // the board side comes from the socket where the drag started.
                            if (wire is not null) WireDropped?.Invoke(cid, wire.Value, dw.kind);
                            else WireGrabbed?.Invoke(cid, null);
                        }
                    }
                    _drawable.DragWire = null; Invalidate();
                }
                _dragging = false;
                return;
            }
            if (_drawable.Live)
            {
                _drawable.Finger = null; LiveFinger?.Invoke(null); Invalidate();
                _dragging = false;
                return;
            }
            // Snapping runs only for an object dragged in this gesture. Pinch, wiring and live
            // exits return earlier, so they never snap.
            if (!_drawable.Simulating && _dragging && _drawable.SelectedId is { } dragged && ApplySnap(dragged))
            {
                // Locked onto a neighbor — softly click into place and refresh the attribute panel.
                CylaRex.Services.SoundService.PlaySnap();
                StructureChanged?.Invoke(); Invalidate();
            }
            _dragging = false;
        };
    }

    /// <summary>After a drag, lock the object onto a neighbour so walls edge and
    /// edges flush instead of floating. Returns true if it snapped.</summary>
    private bool ApplySnap(string id)
    {
        // ——— A part (board): snap its X edge-to-edge with other boards, and its base
        //     onto other boards' tops (a perch) or the ground plane.
        var p = Structure.Parts.FirstOrDefault(k => k.Id == id);
        if (p is not null)
        {
            bool snapped = false;
            (float d, float nx) bestX = (SnapDist, p.X);
            float bestDz = SnapDist; float newZ = p.Z;     // bottom height + its drop distance
            void EvX(float cand)
            {
                var d = MathF.Abs(cand - p.X);
                // Candidates within 0.01 of the current X are ignored, so a part already aligned
                // does not count as a fresh snap and replay the sound.
                if (d > 0.01f && d < bestX.d) bestX = (d, cand);
            }
            foreach (var o in Structure.Parts)
            {
                if (o.Id == p.Id) continue;
                // aligned edges — centred, edge-to-edge, or edge-over-edge
                EvX(o.X);
                // Edge-to-edge means centres are half of each width apart. For example, widths 4
                // and 2 put the candidate at o.X ± 3.
                EvX(o.X + o.W / 2 + p.W / 2);
                EvX(o.X - o.W / 2 - p.W / 2);
                // overlapping in X and near this board's top? — perch on top of it
                if (MathF.Min(p.X + p.W/2, o.X + o.W/2) - MathF.Max(p.X - p.W/2, o.X - o.W/2)
                        > MathF.Min(p.W, o.W) * 0.3f
                    && MathF.Abs(p.Z - (o.Z + o.H)) > 0.01f
                    && MathF.Abs(p.Z - (o.Z + o.H)) < bestDz)
                {
                    bestDz = MathF.Abs(p.Z - (o.Z + o.H));
                    newZ = o.Z + o.H;
                }
            }
            // ground plane — a part dragged down to (near) the floor locks flat at Z 0
            if (p.Z > 0.01f && p.Z < SnapDist && bestDz >= SnapDist) { bestDz = p.Z; newZ = 0; }
            if (bestX.d < SnapDist) { p.X = bestX.nx; snapped = true; }
            if (bestDz < SnapDist)  { p.Z = newZ; snapped = true; }
            return snapped;
        }
        // ——— A component (sensor/LED): centre it on its nearest board's facing edge.
        var c = Structure.Components.FirstOrDefault(k => k.Id == id);
        if (c is not null && Structure.Parts.Count > 0)
        {
            bool snapped = false;
            // Distance is measured to each board's mid-height, not its base. Squared distance is
            // enough for ordering. Components are only snapped when at least one part exists,
            // since First() would throw on an empty list.
            var nearest = Structure.Parts.OrderBy(o =>
                { var dx = o.X - c.X; var dz = o.Z + o.H / 2 - c.Z; return dx*dx + dz*dz; }).First();
            if (MathF.Abs(c.X - nearest.X) < SnapDist) { c.X = nearest.X; snapped = true; }
            var faceZ = nearest.Z + nearest.H / 2;            // its facing (front/back) Z
            var topZ  = nearest.Z + nearest.H;                // its top Z
            // The facing Z is tried before the top. When both are in range the component centres
            // on the face. For example, with Z 0 and H 2, a component at Z 1.5 goes to 1, not 2.
            if (MathF.Abs(c.Z - faceZ) < SnapDist) { c.Z = faceZ; snapped = true; }
            else if (MathF.Abs(c.Z - topZ) < SnapDist) { c.Z = topZ; snapped = true; }
            return snapped;
        }
        return false;
    }

    /// <summary>Pinch-zoom is an edit-mode gesture — not while the sim or live mode owns touch.</summary>
    bool CanPinch() => !_drawable.Live && !_drawable.Simulating;

    static float Dist(Microsoft.Maui.Graphics.PointF a, Microsoft.Maui.Graphics.PointF b)
        => MathF.Sqrt(MathF.Pow((float)(a.X - b.X), 2) + MathF.Pow((float)(a.Y - b.Y), 2));

    /// <summary>Start a pinch: remember the finger spread + current zoom, and let go
    /// of anything the finger grabbed (a pinch is the camera taking over).</summary>
    void BeginPinch(Microsoft.Maui.Graphics.PointF a, Microsoft.Maui.Graphics.PointF b)
    {
        _pinching = true; _dragging = false;
        // The starting spread is clamped to at least 1, so two touches at the same point cannot
        // make the later ratio divide by zero.
        _pinchStartDist = MathF.Max(1, Dist(a, b));
        _startZoom = _drawable.Zoom;
        var cx = (float)(a.X + b.X) / 2; var cy = (float)(a.Y + b.Y) / 2;
        _drawable.BeginPinch(cx, cy, W(), H());
    }

    void UpdatePinch(Microsoft.Maui.Graphics.PointF a, Microsoft.Maui.Graphics.PointF b)
    {
        // Zoom scales with spread relative to the start. For example, fingers going from 100 to
        // 150 apart give 1.5 × the starting zoom.
        var ratio = Dist(a, b) / _pinchStartDist;
        var cx = (float)(a.X + b.X) / 2; var cy = (float)(a.Y + b.Y) / 2;
        _drawable.UpdatePinch(_startZoom * ratio, cx, cy, W(), H());
        Invalidate();
    }

    // GraphicsView's own .Width/.Height are 0 on Windows — mirror them here.
    private float W() => _w > 0 ? _w : (float)Width;
    private float H() => _h > 0 ? _h : (float)Height;
}
