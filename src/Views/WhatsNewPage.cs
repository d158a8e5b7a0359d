/*
 * Shows a one-time release sheet: ShouldShow decides from stored preferences whether it appears,
 * the constructor sets up the previews and outlines the current theme's mock, and both theme picks
 * record the release as seen. Closing goes through one guarded modal pop, and the blocks action
 * closes the sheet before calling the supplied callback.
 */
using CylaRex.Canvas;
using CylaRex.Helpers;
using CylaRex.Models.Components;
using CylaRex.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace CylaRex.Views;

/// <summary>"What's new" sheet shown once after an update.
/// Shows after onboarding only (a first-time user sees onboarding, not this).</summary>
public partial class WhatsNewPage : ContentPage
{
    public const string Release = "8.0.3";
    private const string SeenKey = "whats_new_seen";

    private readonly Func<Task> _openBlocks;
    private bool _closing;

    public WhatsNewPage(Func<Task> openBlocks)
    {
        InitializeComponent();
        _openBlocks = openBlocks;

        MegaPreview.Drawable = new BoardPreviewDrawable(BoardKind.Mega);
        EspPreview.Drawable  = new BoardPreviewDrawable(BoardKind.Esp32);
        MatrixPreview.Drawable = new MatrixPreviewDrawable();

        // Only the mock for the active theme gets the accent outline.
        bool light = AppThemes.IsLight;
        (light ? LightMock : DarkMock).Stroke = new SolidColorBrush(light ? Color.FromArgb("#FF8C34") : Color.FromArgb("#4BE6EC"));
    }

    public static bool ShouldShow()
    {
        // Any stored value other than Release, including none, lets the sheet show, so raising
        // Release shows it again.
        if (Preferences.Default.Get(SeenKey, "") == Release) return false;
        // A user who has not finished onboarding is marked seen now, so this release's sheet never
        // follows onboarding.
        if (!Preferences.Default.Get("onboarding_seen", false)) { MarkSeen(); return false; }
        return true;
    }

    public static void MarkSeen() => Preferences.Default.Set(SeenKey, Release);

    private async Task CloseAsync()
    {
        // Repeated taps get past here once; later calls return without popping.
        if (_closing) return;
        _closing = true;
        try
        {
            if (Navigation.ModalStack.Contains(this)) await Navigation.PopModalAsync();
        }
        catch { /* closed twice — harmless */ }
    }

    private async void OnDone(object? s, EventArgs e) => await CloseAsync();

    private async void OnTryBlocks(object? s, EventArgs e)
    {
        if (_closing) return;
        await CloseAsync();
        try { await _openBlocks(); }
        catch (Exception ex) { CrashLogger.Write("WhatsNew/blocks", ex); }
    }

    private void OnPickLight(object? s, TappedEventArgs e) => Pick(true);
    private void OnPickDark(object? s, TappedEventArgs e)  => Pick(false);

    private void Pick(bool light)
    {
        MarkSeen();
        // Picking the theme that is already active needs no switch, so the sheet just closes.
        if (light == AppThemes.IsLight) { _ = CloseAsync(); return; }

        // Flip the guard first so CloseAsync no longer runs on this instance.
        _closing = true;
        AppThemes.Switch(light);
    }
}
