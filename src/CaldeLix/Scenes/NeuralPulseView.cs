/*
 * Hosts the pulse drawable in a GraphicsView and animates it: a dispatcher timer ticking about
 * every 33 ms copies the stopwatch's elapsed seconds into the drawable's Time, then redraws.
 * Loading, unloading and IsVisible changes start or stop timer and stopwatch together, so
 * animation time pauses while hidden and resumes where it stopped.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using System.Diagnostics;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>A view that shows <see cref="NeuralPulseDrawable"/> and animates it while it is
/// visible and attached.</summary>
public sealed class NeuralPulseView : GraphicsView
{
    IDispatcherTimer _timer;
    readonly NeuralPulseDrawable _drawable = new NeuralPulseDrawable();
    readonly Stopwatch _clock = new Stopwatch();

    public NeuralPulseView()
    {
        Drawable = _drawable;
        HeightRequest = 120;
        InputTransparent = true;
        BackgroundColor = Colors.Transparent;
        Loaded += (_, _) => UpdateRunning();
        Unloaded += (_, _) => Stop();
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "IsVisible") UpdateRunning();
        };
    }

    /// <summary>The node count of each layer, comma separated (for example "3,4,3").</summary>
    public string Layers
    {
        get => string.Join(",", _drawable.Layers);
        // Each entry becomes at least 1, so "2, 0,5" gives {2,1,5}; text that is not a number
        // makes int.Parse throw.
        set => _drawable.Layers = value.Split(',').Select(v => System.Math.Max(1, int.Parse(v.Trim()))).ToArray();
    }

    public float MaxNetWidth
    {
        get => _drawable.MaxWidth;
        set => _drawable.MaxWidth = value;
    }

    void UpdateRunning()
    {
        // A null Handler means the view has no platform view yet.
        if (IsVisible && Handler != null) Start();
        else Stop();
    }

    void Start()
    {
        // The timer is built once, so restarting never adds a second Tick handler.
        if (_timer == null)
        {
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(33);
            _timer.Tick += (_, _) =>
            {
                _drawable.Time = _clock.Elapsed.TotalSeconds;
                Invalidate();
            };
        }
        _clock.Start();
        _timer.Start();
    }

    void Stop()
    {
        _timer?.Stop();
        _clock.Stop();
    }
}
