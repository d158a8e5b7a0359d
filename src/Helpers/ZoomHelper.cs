namespace CylaRex.Helpers;

#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
#endif

/// <summary>
/// Scroll-wheel / pinch / drag + double-tap zoom-and-pan for an image view.
///
/// MAUI's PlatformView is a FrameworkElement → we can reach the underlying
/// WinUI element and hook WinUI-native pointer / wheel events, which gives
/// smooth wheel zoom (multiplicative step, 0.87–1.15 × each notch).
/// Pinch and pan go through MAUI gesture recognisers.
///
/// Usage (from an XAML code-behind, after InitializeComponent):
///
///     ZoomHelper.Attach(this, MyImage);
///
/// `gestureHost` is the view the gesture recognisers attach to — usually
/// the parent Grid or the page itself.  `zoomTarget` is the visible element whose
/// Scale / TranslationX / TranslationY we mutate.
/// </summary>
internal static class ZoomHelper
{
    public static void Attach(Microsoft.Maui.Controls.View gestureHost, Microsoft.Maui.Controls.View zoomTarget)
    {
        // Shared by every handler below through closure capture; zoom is the single source for the
        // current scale, so pinch, wheel and double-tap all build on one value.
        double zoom = 1, startTx = 0, startTy = 0;

        var pinch = new Microsoft.Maui.Controls.PinchGestureRecognizer();
        pinch.PinchUpdated += (_, e) =>
        {
            // While the pinch is running, each scale delta is multiplied
            // into the current zoom level.
            if (e.Status != Microsoft.Maui.GestureStatus.Running) return;
            // The pinch scale is multiplied into the running zoom rather than assigned, then
            // clamped. Example: zoom 2 with e.Scale 1.1 gives 2.2.
            zoom = Clamp(zoom * e.Scale);
            zoomTarget.Scale = zoom;
        };
        gestureHost.GestureRecognizers.Add(pinch);

        var pan = new Microsoft.Maui.Controls.PanGestureRecognizer();
        // Pan offsets are measured from where the drag began, so the starting translation is
        // captured once at Started and TotalX/TotalY are added to it.
        pan.PanUpdated += (_, e) =>
        {
            switch (e.StatusType)
            {
                case Microsoft.Maui.GestureStatus.Started:
                    startTx = zoomTarget.TranslationX;
                    startTy = zoomTarget.TranslationY;
                    break;
                case Microsoft.Maui.GestureStatus.Running:
                    zoomTarget.TranslationX = startTx + e.TotalX;
                    zoomTarget.TranslationY = startTy + e.TotalY;
                    break;
            }
        };
        gestureHost.GestureRecognizers.Add(pan);

        var doubleTap = new Microsoft.Maui.Controls.TapGestureRecognizer { NumberOfTapsRequired = 2 };
        // Double-tap restores scale 1 and zero offset, and also resets the shared zoom so the next
        // wheel or pinch step starts from 1.
        doubleTap.Tapped += (_, _) =>
        {
            zoom = 1;
            zoomTarget.Scale        = 1;
            zoomTarget.TranslationX = 0;
            zoomTarget.TranslationY = 0;
        };
        gestureHost.GestureRecognizers.Add(doubleTap);

#if WINDOWS
        // Wire up the native wheel handler once the platform view is created.
        gestureHost.HandlerChanged += (_, _) =>
        {
            // The native element only exists after the handler is attached, so the wheel hook
            // waits for HandlerChanged; if the platform view is not a FrameworkElement, wheel zoom
            // is simply left off.
            var platformObj = (gestureHost.Handler as Microsoft.Maui.IElementHandler)?.PlatformView;
            if (platformObj is not FrameworkElement fe) return;
            fe.PointerWheelChanged += (_, e) =>
            {
                var point = e.GetCurrentPoint(fe);
                var delta = point.Properties.MouseWheelDelta;
                double old = zoom;
                // Each notch multiplies the zoom by 1.15 or 0.87, so steps stay proportional at
                // every level. Example: 1.0 → 1.15 → 1.3225.
                double target = Clamp(old * (delta > 0 ? 1.15 : 0.87));
                // At the clamp limits the target equals the old value, so the event is left
                // unhandled and the translation is not recomputed.
                if (System.Math.Abs(target - old) < 1e-4) return;

                // Zoom toward the pointer instead of the element centre, so the
                // image stays anchored under the cursor.
                double px = point.Position.X - fe.ActualWidth / 2;
                double py = point.Position.Y - fe.ActualHeight / 2;
                // Scaling around the pointer: an offset p from the centre maps to p·ratio, so the
                // translation shifts by p·(1−ratio). Example: px 100, zoom 1 → 1.15 gives newTx
                // −15.
                double ratio = target / old;
                double newTx = px * (1 - ratio) + (double)zoomTarget.TranslationX * ratio;
                double newTy = py * (1 - ratio) + (double)zoomTarget.TranslationY * ratio;
                zoom = target;
                // zoom is updated at once so fast consecutive notches compound correctly, while
                // the view properties are set on the main thread.
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    zoomTarget.Scale        = zoom;
                    zoomTarget.TranslationX = newTx;
                    zoomTarget.TranslationY = newTy;
                });
                // Marking the event handled keeps the wheel from also scrolling an enclosing
                // container.
                e.Handled = true;
            };
        };
#endif

    }

    /// <summary>
    /// Bounds every zoom path to 0.15–10×.
    /// </summary>
    static double Clamp(double v) => System.Math.Clamp(v, 0.15, 10.0);
}
