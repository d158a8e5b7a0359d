#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using UiElement = Microsoft.UI.Xaml.UIElement;
#endif
using CylaRex.Canvas;

namespace CylaRex.Views;

// Hosts the CanvasController's IDrawable and forwards touch + zoom input into world space. The wheel, middle-button
// and right-click input comes from native WinUI pointer events.
public class CircuitCanvasView : Microsoft.Maui.Controls.GraphicsView
{
    private CanvasController? _ctrl;
    private int _redrawQueued;

    // ── Pan on empty-canvas drag (left button). A touch that starts on empty canvas becomes a pan candidate at
    //    StartInteraction and engages only once the pointer clears a drag threshold; components still get TouchDown. ──
    private bool _mayPan, _isPanning;
    private float _panAnchorSX, _panAnchorSY, _panStartOffsetX, _panStartOffsetY;
    private const float PanDragThreshold = 6f; // screen px — movement at/below this stays a tap

    // ── Pan on middle-mouse drag (native, below). Engages on press, follows until the middle button is released — no
    //    threshold. Wheel zoom re-anchors the drag in OnPointerWheel. ──
    private bool _midPanning;
    private float _midPanAnchorSX, _midPanAnchorSY, _midPanStartOffX, _midPanStartOffY;

    // ── Pinch-to-zoom with two or more touches. ──
    private bool _isPinching;
    private int _pinchTouchCount;
    private float _pinchStartDist, _pinchStartScale, _pinchAnchorWX, _pinchAnchorWY;
    private const float MinPinchDist = 24f; // screen px between touches; floors the distance used for the scale

    // True once any gesture involved ≥2 contacts. Once set, EndInteraction swallows the release so a pinch can't leak
    // through as a tap.
    private bool _multiTouch;

    // World position of the current gesture's first contact, latched at StartInteraction; used to cancel the touch
    // when a pinch starts.
    private float _downWorldX, _downWorldY;

    // Double-tap detection: time and world position of the last tap.
    private float _lastTapWorldX, _lastTapWorldY;
    private const float DoubleTapRadius = 40f;
    private System.DateTime _lastTapTime = System.DateTime.MinValue;
    private static readonly System.TimeSpan DoubleTapWindow = System.TimeSpan.FromMilliseconds(400);

    // Raised with a pin name and its screen position when a pin is touched; raised with null when the touch ends.
    public event System.Action<string?, float, float>? PinTouched;

    public CircuitCanvasView()
    {
        StartInteraction += (_, e) =>
        {
            // Resets every per-gesture flag first, so a gesture that ended without EndInteraction
            // cannot carry state into this one.
            _mayPan = false; _isPanning = false; _isPinching = false; _multiTouch = false;
            if (_ctrl is null || e.Touches.Length == 0) return;

            var first = e.Touches[0];
            float x = (float)first.X, y = (float)first.Y;
            var w = _ctrl.Transform.ScreenToWorld(x, y);
            _downWorldX = w.X; _downWorldY = w.Y;

            if (e.Touches.Length >= 2) // second finger down already — pinch starts now, no threshold
            { _multiTouch = true; var second = e.Touches[1]; BeginPinch(x, y, (float)second.X, (float)second.Y, e.Touches.Length); return; }

            // The pan anchor is set now but the pan waits for the threshold, so a tap on empty
            // canvas still reaches TouchDown and TouchUp.
            if (_ctrl.IsEmptyAt(w.X, w.Y)) { _mayPan = true; BeginPan(x, y); } // candidate: engages in DragInteraction once past the threshold
            _ctrl.TouchDown(w.X, w.Y);
        };

        DragInteraction += (_, e) =>
        {
            if (_ctrl is null || e.Touches.Length == 0) return;
            if (_midPanning) return; // middle-mouse drag owns the gesture

            if (e.Touches.Length >= 2)
            {
                var p0 = e.Touches[0];
                var p1 = e.Touches[1];
                // Enter or update pinch. Also re-anchors if the finger count changed (e.g. a third finger appeared)
                // rather than letting the midpoint jump under the viewport.
                if (!_isPinching || e.Touches.Length != _pinchTouchCount) BeginPinch((float)p0.X, (float)p0.Y, (float)p1.X, (float)p1.Y, e.Touches.Length);
                else UpdatePinch((float)p0.X, (float)p0.Y, (float)p1.X, (float)p1.Y);
                return;
            }

            // Single touch from here on.
            float x = (float)e.Touches[0].X, y = (float)e.Touches[0].Y;

            // A lone leftover finger after a pinch becomes a one-finger pan from here on.
            if (_isPinching) { _isPinching = false; _isPanning = true; BeginPan(x, y); }
            // Once a gesture has had two contacts, only a pan may follow; sending TouchMove after
            // the touch was cancelled would resume a drag.
            if (_multiTouch && !_isPanning) return; // a multi-touch gesture never turns into a TouchMove

            if (_mayPan && !_isPanning) // promote to a pan once the pointer clears the drag threshold
            { float dx = x - _panAnchorSX, dy = y - _panAnchorSY; if (dx*dx + dy*dy >= PanDragThreshold*PanDragThreshold) { _isPanning = true; _ctrl.CancelTouch(_downWorldX, _downWorldY); } }

            // Pans by the total movement from the anchor, not per-step deltas, so the content
            // stays under the finger with no drift from rounding.
            if (_isPanning) _ctrl.PanTo(_panStartOffsetX + (x - _panAnchorSX), _panStartOffsetY + (y - _panAnchorSY));
            else
            {
                var w = _ctrl.Transform.ScreenToWorld(x, y);
                _ctrl.TouchMove(w.X, w.Y);
            }
        };

        EndInteraction += (_, e) =>
        {
            if (_ctrl is null) return;
            // Any pan, pinch or multi-touch gesture ends here without a TouchUp, double-tap or
            // pin-popup release, so it never reads as a tap.
            bool was = _isPanning || _isPinching || _multiTouch; _mayPan = false; _isPanning = false; _isPinching = false; _multiTouch = false; if (was) return;
            if (e.Touches.Length == 0) return;
            var p = e.Touches[0];
            var w = _ctrl.Transform.ScreenToWorld((float)p.X, (float)p.Y);

            // ── Double-tap detection ─────────────────────────────────────────────
            // A tap within the time window and radius of the previous tap counts as a double tap.
            var now = System.DateTime.UtcNow;
            // The radius test is per axis in world units, a square of side 80 rather than a
            // circle, so the same screen gap counts differently at different zoom levels.
            bool isDoubleTap = (now - _lastTapTime) <= DoubleTapWindow
                            && System.MathF.Abs(w.X - _lastTapWorldX) <= DoubleTapRadius
                            && System.MathF.Abs(w.Y - _lastTapWorldY) <= DoubleTapRadius;
            // Every tap, including the second of a double tap, becomes the new reference, so three
            // quick taps raise DoubleTap on the second and the third.
            _lastTapTime   = now;
            _lastTapWorldX = w.X;
            _lastTapWorldY = w.Y;

            // TouchUp always runs before DoubleTap, so the controller sees the ordinary tap first.
            _ctrl.TouchUp(w.X, w.Y);
            if (isDoubleTap) _ctrl.DoubleTap(w.X, w.Y);

            FirePinTouchEnded(); // hide the pin popup on every tap/release, not just on pin taps
        };

        // Hover feeds the controller; leaving the view clears it.
        var pointer = new Microsoft.Maui.Controls.PointerGestureRecognizer();
        pointer.PointerMoved  += (_, e) =>
        {
            if (_ctrl is null) return;
            if (e.GetPosition(this) is { } p)
            {
                var w = _ctrl.Transform.ScreenToWorld((float)p.X, (float)p.Y);
                _ctrl.HoverMove(w.X, w.Y);
            }
        };
        pointer.PointerExited += (_, _) => _ctrl?.ClearHover();
        GestureRecognizers.Add(pointer);
    }

    public void Attach(CanvasController controller)
    {
        _ctrl = controller;
        Drawable = controller.Drawable;
        controller.Invalidated += () =>
        {
            // Coalesces bursts of Invalidated from any thread into one queued main-thread redraw;
            // the flag clears before Invalidate so a request arriving during the redraw queues
            // another.
            if (System.Threading.Interlocked.Exchange(ref _redrawQueued, 1) == 1) return; // a redraw is already queued
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                System.Threading.Interlocked.Exchange(ref _redrawQueued, 0);
                Invalidate();
            });
        };
        controller.PinTouchDetected += (name, wx, wy) =>
        {
            var s = controller.Transform.WorldToScreen(wx, wy);
            PinTouched?.Invoke(name, s.X, s.Y);
        };
        // OnSizeAllocated may already have run before the controller was attached, so the current
        // size is pushed here as well.
        if (Width > 0 && Height > 0) controller.SetViewportSize((float)Width, (float)Height);
    }

    private void FirePinTouchEnded() => PinTouched?.Invoke(null, 0f, 0f);

    private void BeginPan(float sx, float sy)
    {
        if (_ctrl is null) return;
        _panAnchorSX = sx; _panAnchorSY = sy;
        _panStartOffsetX = _ctrl.Transform.OffsetX; _panStartOffsetY = _ctrl.Transform.OffsetY;
    }

    // Pinch start — also used to re-anchor when the touch count changes. The first start in a gesture cancels the touch
    // already begun at TouchDown and hides the pin popup. Anchors the zoom at the world point under the finger midpoint.
    private void BeginPinch(float x0, float y0, float x1, float y1, int touchCount)
    {
        if (_ctrl is null) return;

        // Cancellation happens only once per gesture; re-anchoring on a finger-count change must
        // not cancel twice or re-fire the popup close.
        if (!_multiTouch)
        {
            _multiTouch = true;
            _ctrl.CancelTouch(_downWorldX, _downWorldY);
            FirePinTouchEnded();
        }

        var anchor = _ctrl.Transform.ScreenToWorld((x0 + x1) / 2f, (y0 + y1) / 2f);
        _pinchAnchorWX = anchor.X; _pinchAnchorWY = anchor.Y;

        // Flooring both distances keeps two nearly touching fingers from dividing by zero or
        // producing huge scale jumps.
        _pinchStartDist = System.MathF.Max(Distance(x0, y0, x1, y1), MinPinchDist);
        _pinchStartScale = _ctrl.Transform.Scale;
        _pinchTouchCount = touchCount;
        _isPinching = true;
        _mayPan = false; _isPanning = false; // a two-finger gesture never doubles as a one-finger pan
    }

    private void UpdatePinch(float x0, float y0, float x1, float y1)
    {
        if (_ctrl is null) return;
        float d = System.MathF.Max(Distance(x0, y0, x1, y1), MinPinchDist);
        // Scale is the start scale times the ratio of distances, so doubling the finger spread
        // doubles the scale; the anchor world point is placed under the current midpoint, which
        // also pans.
        _ctrl.PinchTo(_pinchStartScale * (d / _pinchStartDist), _pinchAnchorWX, _pinchAnchorWY, (x0 + x1) / 2f, (y0 + y1) / 2f);
    }

    private static float Distance(float x0, float y0, float x1, float y1)
    {
        float dx = x1 - x0, dy = y1 - y0;
        return System.MathF.Sqrt(dx*dx + dy*dy);
    }

#if WINDOWS
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        if (Handler?.PlatformView is UiElement uie)
        {
            // Removing before adding keeps one subscription each when the handler changes and the
            // same platform view is returned.
            uie.PointerWheelChanged -= OnPointerWheel;
            uie.PointerWheelChanged += OnPointerWheel;
            uie.PointerPressed      -= OnPointerPressed;
            uie.PointerPressed      += OnPointerPressed;
            uie.PointerMoved        -= OnNativePointerMoved;
            uie.PointerMoved        += OnNativePointerMoved;
            uie.PointerReleased     -= OnNativePointerReleased;
            uie.PointerReleased     += OnNativePointerReleased;
        }
    }

    private void OnPointerWheel(object sender, PointerRoutedEventArgs e)
    {
        if (_ctrl is null) return;
        var pt = e.GetCurrentPoint(sender as UiElement);
        float sx = (float)pt.Position.X, sy = (float)pt.Position.Y;

        // Native Windows wheel delta: 120 units = one standard notch, 8% zoom per notch.
        int delta = pt.Properties.MouseWheelDelta;
        // Zoom-out uses the reciprocal of the zoom-in factor, so one notch in then one out returns
        // to the same scale; a delta of 240 gives 1.16, a delta of -120 gives about 0.926.
        float factor = delta > 0
            ? 1f + 0.08f * (delta / 120f)
            : 1f / (1f + 0.08f * (-delta / 120f));
        _ctrl.ZoomAt(sx, sy, factor);

        // Re-anchor the in-flight drag so the next drag step doesn't snap the viewport.
        if (_mayPan || _isPanning) BeginPan(sx, sy);
        // ZoomAt changes the offset, so the middle-drag restarts from the current pointer and
        // offset rather than snapping back.
        if (_midPanning) { _midPanAnchorSX = sx; _midPanAnchorSY = sy; _midPanStartOffX = _ctrl.Transform.OffsetX; _midPanStartOffY = _ctrl.Transform.OffsetY; }
        e.Handled = true;
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_ctrl is null) return;
        var pt = e.GetCurrentPoint(sender as UiElement);

        if (pt.Properties.IsMiddleButtonPressed)
        {
            _midPanning = true;
            _midPanAnchorSX = (float)pt.Position.X; _midPanAnchorSY = (float)pt.Position.Y;
            _midPanStartOffX = _ctrl.Transform.OffsetX; _midPanStartOffY = _ctrl.Transform.OffsetY;
            e.Handled = true;
            return;
        }

        // Right-click: handed to the controller at the world point under the pointer.
        if (pt.Properties.IsRightButtonPressed)
        {
            var w = _ctrl.Transform.ScreenToWorld((float)pt.Position.X, (float)pt.Position.Y);
            _ctrl.RightClickAt(w.X, w.Y);
            e.Handled = true;
        }
    }

    private void OnNativePointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_midPanning || _ctrl is null) return;
        var pt = e.GetCurrentPoint(sender as UiElement);
        // A missed native release would otherwise leave the view panning on plain mouse movement.
        if (!pt.Properties.IsMiddleButtonPressed) { _midPanning = false; return; } // button released without a native release reaching us — end the pan here
        _ctrl.PanTo(_midPanStartOffX + ((float)pt.Position.X - _midPanAnchorSX), _midPanStartOffY + ((float)pt.Position.Y - _midPanAnchorSY));
        e.Handled = true;
    }

    private void OnNativePointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_midPanning) return;
        // Only a release of the middle button ends a middle-drag.
        if (!e.GetCurrentPoint(sender as UiElement).Properties.IsMiddleButtonPressed) { _midPanning = false; e.Handled = true; }
    }
#endif

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        _ctrl?.SetViewportSize((float)width, (float)height);
    }
}
