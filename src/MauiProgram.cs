/*
 * Sets up the MAUI app at startup: it starts crash logging, registers fonts under short aliases,
 * adds the view-models to the dependency container and then builds the app.
 */
using CylaRex.Services;
using CylaRex.ViewModels;

namespace CylaRex;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Initialize crash logger first to capture all startup errors
        CrashLogger.Init();

        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                // Each font file is registered under the alias that styles reference as
                // FontFamily.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("Tajawal-Regular.ttf", "Tajawal");
                fonts.AddFont("Tajawal-Bold.ttf", "TajawalBold");
                fonts.AddFont("RobotoMono.ttf", "Mono");
                fonts.AddFont("fa-solid-900.ttf", "FA");
            });

        // The app shares one HomeViewModel, and its callback passes page names on to NavigateTo.
        builder.Services.AddSingleton(sp =>
        {
            // HomeViewModel factory with navigation callback
            return new HomeViewModel(page => NavigateTo(page));
        });
        // A new SimulationViewModel is created each time one is requested.
        builder.Services.AddTransient<SimulationViewModel>();

        return builder.Build();
    }

    // As HomePage.NavigateTo: the view-model's simulator command opens the simulator.
    private static void NavigateTo(string page)
    {
        // Only "simulation2" is handled; any other name, or having no root page, does nothing. The
        // push is queued on the main thread because navigation must run on the UI thread.
        if (page == "simulation2" && Helpers.AppWindow.RootPage is Page root)
            MainThread.BeginInvokeOnMainThread(async () => await root.Navigation.PushAsync(new Views.SimulationPage2()));
    }
}
