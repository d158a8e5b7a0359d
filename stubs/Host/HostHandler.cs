// Stand-in for the Windows platform host: the application's handler. It carries the
// MauiContext that elements find by walking up to the application, with the services the
// platform adds (the animation manager, ticking on the UI thread), and opens and closes the
// windows the app asks for. Also the handlers the platform gives pages and navigation pages.
using Microsoft.Maui.Animations;

namespace CylaRex.Host;

sealed class HostAppHandler : IElementHandler
{
    public HostAppHandler(IMauiContext context) => MauiContext = context;
    public object? PlatformView => null;
    public IElement? VirtualView { get; private set; }
    public IMauiContext? MauiContext { get; private set; }
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null)
    {
        if (command == nameof(IApplication.OpenWindow) && args is Microsoft.Maui.Handlers.OpenWindowRequest request && VirtualView is IApplication app)
            HostPlatform.OpenWindow(app, request.State is { } state ? new ActivationState(MauiContext!, state) : new ActivationState(MauiContext!));
        else if (command == nameof(IApplication.CloseWindow) && args is Window window)
            HostPlatform.CloseWindow(window);
    }
    public void DisconnectHandler() => VirtualView = null;
}

/// <summary>A shown page's handler: no platform view behind it.</summary>
sealed class HostPageHandler : Microsoft.Maui.Handlers.ViewHandler<IView, object>
{
    public HostPageHandler() : base(new PropertyMapper<IView, HostPageHandler>()) { }
    protected override object CreatePlatformView() => new object();
}

/// <summary>A navigation page's handler: carries out each navigation request at once and
/// reports it finished, as the platform's stack navigation does.</summary>
sealed class HostNavigationHandler : Microsoft.Maui.Handlers.ViewHandler<IStackNavigationView, object>
{
    static readonly CommandMapper<IStackNavigationView, HostNavigationHandler> Commands = new()
    {
        [nameof(IStackNavigation.RequestNavigation)] = (handler, view, args) => HostPlatform.Loop!.Dispatch(() =>
        {
            if (handler.VirtualView == view) view.NavigationFinished(((NavigationRequest)args!).NavigationStack);
        }),
    };
    public HostNavigationHandler() : base(new PropertyMapper<IStackNavigationView, HostNavigationHandler>(), Commands) { }
    protected override object CreatePlatformView() => new object();
}

/// <summary>The app's services plus what the platform registers itself.</summary>
sealed class HostServices : IServiceProvider
{
    readonly IServiceProvider _app;
    readonly IAnimationManager _animations;
    public HostServices(IServiceProvider app, MainLoop loop)
    {
        _app = app;
        _animations = new AnimationManager(new LoopTicker(loop));
    }
    public object? GetService(Type serviceType)
        => serviceType == typeof(IAnimationManager) ? _animations : _app.GetService(serviceType);
}

/// <summary>Frames at 60 per second, fired on the UI thread.</summary>
sealed class LoopTicker : ITicker
{
    readonly IDispatcherTimer _timer;
    public LoopTicker(MainLoop loop)
    {
        _timer = loop.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / MaxFps);
        _timer.Tick += (_, _) => Fire?.Invoke();
    }
    public int MaxFps { get; set; } = 60;
    public Action? Fire { get; set; }
    public bool IsRunning => _timer.IsRunning;
    public bool SystemEnabled => true;
    public void Start() => _timer.Start();
    public void Stop() => _timer.Stop();
}
