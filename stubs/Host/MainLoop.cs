// Stand-in for the Windows platform host: the UI thread and its dispatcher.
// One dedicated thread runs queued work in order, as the platform's UI thread does;
// MAUI's dispatcher, timers and MainThread all post to it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace CylaRex.Host;

/// <summary>
/// Runs queued actions one at a time on a single background thread, which it installs as that
/// thread's synchronization context. Post, Dispatch, DispatchDelayed and timer ticks all add to the
/// queue, and Send off that thread blocks until its action has run.
/// </summary>
public sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;

    public MainLoop()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    void Run()
    {
        SetSynchronizationContext(this);
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try { work(); }
            catch (Exception ex) { HostPlatform.Unhandled(ex); }
        }
    }

    public bool IsMainThread => Thread.CurrentThread == _thread;

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));
    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsMainThread) { d(state); return; }
        using var done = new ManualResetEventSlim();
        _queue.Add(() => { try { d(state); } finally { done.Set(); } });
        done.Wait();
    }

    // IDispatcher
    public bool IsDispatchRequired => !IsMainThread;
    public bool Dispatch(Action action) { _queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => _queue.Add(action));
        return true;
    }
    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    // IDispatcherProvider: every thread dispatches to the one UI thread.
    public IDispatcher? GetForCurrentThread() => this;

    sealed class LoopTimer : IDispatcherTimer
    {
        readonly MainLoop _loop;
        Timer? _timer;
        public LoopTimer(MainLoop loop) => _loop = loop;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;
        public void Start()
        {
            Stop();
            var period = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            _timer = new Timer(_ => _loop.Dispatch(() =>
            {
                if (_timer == null) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, period, IsRepeating ? period : Timeout.InfiniteTimeSpan);
        }
        public void Stop() { _timer?.Dispose(); _timer = null; }
    }
}
