/*
 * Maps each CanvasTheme value to the colors used for the simulation surface's background, grid,
 * wire shadows, pads and traces, plus a text icon, and steps through the themes in a fixed cycle.
 * Every member is a pure switch with no shared state. Any value outside the three named themes
 * gets the same result as Dark.
 */
using CylaRex.Services;

namespace CylaRex.Canvas;

/// <summary>
/// Central source of truth for the simulation surface colors of each <see cref="CanvasTheme"/>.
/// Keeping these values in code means there's no inline <c>#HEXVAL</c> literal in two places.
/// </summary>
public static class CanvasThemePalette
{
    /// <summary>
    /// The discard arm repeats the Dark color, so an unrecognized theme still renders with a
    /// complete Dark set.
    /// </summary>
    public static Color Background (CanvasTheme t) => t switch
    {
        CanvasTheme.Dark     => Color.FromArgb("#060D22"),
        CanvasTheme.Light    => Color.FromArgb("#F5EDD6"),   // warm ivory
        CanvasTheme.PcbGreen => Color.FromArgb("#0B1A0D"),
        _                    => Color.FromArgb("#060D22"),
    };

    public static Color Grid (CanvasTheme t) => t switch
    {
        CanvasTheme.Dark     => Color.FromArgb("#1A2A4E"),
        CanvasTheme.Light    => Color.FromArgb("#C8B89A"),   // warm tan
        CanvasTheme.PcbGreen => Color.FromArgb("#1C4A24"),
        _                    => Color.FromArgb("#1A2A4E"),
    };

    public static Color WireShadow (CanvasTheme t) => t switch
    {
        CanvasTheme.Dark     => Color.FromArgb("#00081E"),
        CanvasTheme.Light    => Color.FromArgb("#A0B0C0"),
        CanvasTheme.PcbGreen => Color.FromArgb("#060E07"),
        _                    => Color.FromArgb("#00081E"),
    };

    public static Color Pad (CanvasTheme t) => t switch
    {
        CanvasTheme.Dark     => Color.FromArgb("#42321F"),
        CanvasTheme.Light    => Color.FromArgb("#D3C3A6"),
        CanvasTheme.PcbGreen => Color.FromArgb("#4A3823"),
        _                    => Color.FromArgb("#42321F"),
    };

    public static Color Trace (CanvasTheme t) => t switch
    {
        CanvasTheme.Dark     => Color.FromArgb("#372B1B"),
        CanvasTheme.Light    => Color.FromArgb("#E0D5C0"),
        CanvasTheme.PcbGreen => Color.FromArgb("#3E2F1D"),
        _                    => Color.FromArgb("#372B1B"),
    };

    /// <summary>
    /// Returns a glyph string rather than a Color, so the caller must show it as text.
    /// </summary>
    public static string Icon (CanvasTheme t) => t switch
    {
        CanvasTheme.Dark     => "🌙",
        CanvasTheme.Light    => "☀",
        CanvasTheme.PcbGreen => "🟢",
        _                    => "🌙",
    };

    /// <summary>
    /// Cycles Dark to Light to PcbGreen and back to Dark; an unrecognized value also goes to Dark.
    /// For example, starting from Light, two calls give PcbGreen and then Dark.
    /// </summary>
    public static CanvasTheme Next (CanvasTheme t) => t switch
    {
        CanvasTheme.Dark     => CanvasTheme.Light,
        CanvasTheme.Light    => CanvasTheme.PcbGreen,
        _                    => CanvasTheme.Dark,
    };
}
