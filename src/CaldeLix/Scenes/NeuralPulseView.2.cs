using Microsoft.Maui.Dispatching;

namespace CylaRex.CaldeLix.Scenes;

/// <summary>The learn tab's quiet neural architecture — graph-paper circuits,
/// little pulses traveling each edge, the glow washing into nodes as they
/// arrive. Rendering lives in NeuralPulseDrawable.cs; the view runs the timer
/// only while it is loaded and visible.</summary>
public sealed class NeuralPulseView : GraphicsView
{
    private IDispatcherTimer? _timer;
    /// <summary>Monotonic pulse clock — animation time is real elapsed time,
    /// not a count of timer ticks.</summary>
    private readonly System.Diagnostics.Stopwatch _clock = new();
    private readonly NeuralPulseDrawable _drawable = new();

    public NeuralPulseView()
    {
        Drawable = _drawable;
        HeightRequest = 120;
        InputTransparent = true;                          // decorative
        BackgroundColor = Colors.Transparent;
        Loaded += (_, _) => UpdateRunning();              // (re)start on show
        Unloaded += (_, _) => Stop();                     // the frame loop stops
        PropertyChanged += (_, e) => { if (e.PropertyName == VisualElement.IsVisibleProperty.PropertyName) UpdateRunning(); };
    }

    /// <summary>Layer sizes as a comma list ("3,4,3") — input, hidden, output
    /// widths, left to right.</summary>
    public string Layers { get => string.Join(",", _drawable.Layers); set => _drawable.Layers = value.Split(',').Select(v => Math.Max(1, int.Parse(v.Trim()))).ToArray(); }

    /// <summary>How wide the network may get.</summary>
    public float MaxNetWidth { get => _drawable.MaxWidth; set => _drawable.MaxWidth = value; }

    private void UpdateRunning()
    {
        if (IsVisible && Handler != null) Start();
        else Stop();
    }

    private void Start()
    {
        if (_timer == null)
        {
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(33);
            _timer.Tick += (_, _) => { _drawable.Time = _clock.Elapsed.TotalSeconds; Invalidate(); };
        }
        _clock.Start(); _timer.Start();
    }

    private void Stop() { _timer?.Stop(); _clock.Stop(); }
}
