/*
 * Holds one banner's texts, link, code, code-visibility flag and end value as an immutable record
 * private to HomePage.
 */
using System;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Application = Microsoft.Maui.Controls.Application;
using Point = Microsoft.Maui.Graphics.Point;

namespace CylaRex.Views;

public partial class HomePage : ContentPage
{
    private sealed record BannerSnapshot(string Title, string Sub, string Action, string Url, string Code, bool ShowCode, long EndAt);
}
