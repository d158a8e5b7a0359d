using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Xaml.Input;
using UX = Microsoft.UI.Xaml;
#endif

namespace CylaRex.Canvas.Robot
{
    /// <summary>
    /// GraphicsView configured for the robot simulation arena.
    /// Supports mouse wheel zoom and drag-to-pan.
    /// </summary>
    public class ArenaCanvasView : GraphicsView
    {
        /// <summary>
        /// Null until Attach runs; every input handler returns early while it is unset.
        /// </summary>
        private ArenaController? _ctrl;

        // Drag-to-pan state
        private bool _isPanning;
        private float _panStartX;
        private float _panStartY;
        private float _panOrigOX;
        private float _panOrigOY;
        /// <summary>
        /// Compared squared against the squared drag distance, so a 6 px move (36 squared) starts
        /// the pan without a square root.
        /// </summary>
        private const float PanThreshold = 6f; // pixels before drag engages

        // Set on touch start; panning may engage only while this is set
        private bool _mayPan;

        /// <summary>
        /// Call once per controller: each call adds another Invalidated handler and another set of
        /// input handlers.
        /// </summary>
        public void Attach(ArenaController controller)
        {
            _ctrl = controller;
            Drawable = controller.Drawable;
            // Controller events may fire off the UI thread, so the redraw is marshalled back to
            // the main thread.
            controller.Invalidated += () => MainThread.BeginInvokeOnMainThread(Invalidate);
            WireInput();
        }

        private void WireInput()
        {
            // --- Start interaction ---
            StartInteraction += (s, e) =>
            {
                if (_ctrl == null || e.Touches.Length == 0) return;
                var pt = e.Touches[0];
                _mayPan = true;
                _isPanning = false;
                // Start point and original offsets are captured together; the pan is always
                // applied as an absolute offset from them, so small errors never build up.
                _panStartX = (float)pt.X;
                _panStartY = (float)pt.Y;
                _panOrigOX = _ctrl.Transform.OffsetX;
                _panOrigOY = _ctrl.Transform.OffsetY;
            };

            // --- Drag to pan ---
            DragInteraction += (s, e) =>
            {
                if (_ctrl == null || e.Touches.Length == 0) return;
                var pt = e.Touches[0];
                float cx = (float)pt.X;
                float cy = (float)pt.Y;

                // Once the threshold is crossed, _isPanning stays set until EndInteraction, so
                // moving back near the start keeps panning.
                if (_mayPan && !_isPanning)
                {
                    float dist = (cx - _panStartX) * (cx - _panStartX)
                               + (cy - _panStartY) * (cy - _panStartY);
                    if (dist > PanThreshold * PanThreshold) _isPanning = true;
                }

                if (_isPanning)
                {
                    float dx = cx - _panStartX;
                    float dy = cy - _panStartY;
                    // Uses the total drag since touch start added to the starting offset, not the
                    // delta since the previous event.
                    _ctrl.Transform.Pan(_panOrigOX + dx, _panOrigOY + dy);
                    Invalidate();
                }
            };

            // --- End interaction ---
            EndInteraction += (s, e) =>
            {
                _isPanning = false;
                _mayPan = false;
            };

#if WINDOWS
            // --- Mouse wheel zoom (WinUI) ---
            HandlerChanged += (s, e) =>
            {
                // PointerWheelChanged is only reachable through the native WinUI element, so the
                // hook waits until a handler exists.
                var platform = Handler?.PlatformView as UX.UIElement;
                if (platform != null)
                {
                    platform.PointerWheelChanged += (object? sender, PointerRoutedEventArgs args) =>
                    {
                        if (_ctrl == null) return;
                        var wheelPt = args.GetCurrentPoint((UX.UIElement)sender!);
                        // Each notch scales by 1.1 or its reciprocal, so one notch up then one
                        // down returns to the same scale.
                        float delta = wheelPt.Properties.MouseWheelDelta > 0 ? 1.1f : 1f / 1.1f;
                        float targetScale = _ctrl.Transform.Scale * delta;
                        _ctrl.Transform.ZoomAt((float)wheelPt.Position.X, (float)wheelPt.Position.Y, targetScale);
                        Invalidate();
                    };
                }
            };
#endif
        }

#if WINDOWS
        /// <summary>
        /// Holds the same logic as the inline wheel lambda in WireInput.
        /// </summary>
        private void OnPointerWheel(object? sender, PointerRoutedEventArgs args)
        {
            if (_ctrl == null) return;
            var wheelPt = args.GetCurrentPoint((UX.UIElement)(sender!));
            float delta = wheelPt.Properties.MouseWheelDelta > 0 ? 1.1f : 1f / 1.1f;
            float targetScale = _ctrl.Transform.Scale * delta;

            _ctrl.Transform.ZoomAt((float)wheelPt.Position.X, (float)wheelPt.Position.Y, targetScale);
            Invalidate();
        }
#endif
    }
}
