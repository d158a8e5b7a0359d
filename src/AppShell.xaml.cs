/*
 * Builds the app's Shell and maps route names to page types, so that Shell navigation by name can
 * create each page when it is requested.
 */
using CylaRex.Views;

namespace CylaRex;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();

        // Register routes
        Microsoft.Maui.Controls.Routing.RegisterRoute("simulation2", typeof(SimulationPage2));
        // Each route string must exactly match the name used when navigating, or the page cannot
        // be found.
        Microsoft.Maui.Controls.Routing.RegisterRoute("projects", typeof(ProjectsPage));
        Microsoft.Maui.Controls.Routing.RegisterRoute("challenges", typeof(ChallengesPage));
        Microsoft.Maui.Controls.Routing.RegisterRoute("robotbuilder", typeof(RobotBuilderPage));
        Microsoft.Maui.Controls.Routing.RegisterRoute("robotsim", typeof(RobotSimulationPage));
        Microsoft.Maui.Controls.Routing.RegisterRoute("sandbox", typeof(SandboxPage));
        Microsoft.Maui.Controls.Routing.RegisterRoute("lessons", typeof(LessonsPage));
        Microsoft.Maui.Controls.Routing.RegisterRoute("login", typeof(LoginPage));
    }
}
