using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using CylaRex.Models.Core;

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    // Current drawer width
    private double DrawerWidth => CodeDrawer.WidthRequest;
}
