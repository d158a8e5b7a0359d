namespace CylaRex.Views;

public partial class HomePage : ContentPage
{
    private sealed partial record BannerSnapshot(string Title, string Sub, string Action, string Url, string Code, bool ShowCode, long EndAt);
}
