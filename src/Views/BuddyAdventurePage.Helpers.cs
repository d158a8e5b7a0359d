using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Models;
using CylaRex.Services;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

#if ANDROID
using CylaRex.Platforms.Android.Services;
#elif IOS
using CylaRex.Platforms.iOS.Services;
using UIKit;
#elif WINDOWS
using MediaCapture = Windows.Media.Capture.MediaCapture;
using CylaRex.Platforms.Windows.Services;
using WinUI.Services;
#endif

namespace CylaRex.Views;

public partial class BuddyAdventurePage : ContentPage
{
    private static readonly bool IsPhone = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android;

    internal static JsonNode? RoundedJson(float? v)
    {
        if (!v.HasValue)
            return null;

        return JsonValue.Create(Math.Round(v.Value, 2));
    }
}
