/*
 * Picks a badge color for a PinState: High, Low and Floating each get their own fixed color, and
 * any other state falls back to a shared default.
 */
using System.Globalization;
using CylaRex.Models;

namespace CylaRex.Converters;

/// <summary>
/// Chuyển đổi PinState thành màu sắc badge (phát đèn).
/// </summary>
public class StateToBadgeColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is PinState state)
        {
            return state switch
            {
                PinState.High => Color.FromArgb("#CC2222"),
                PinState.Low => Color.FromArgb("#334466"),
                PinState.Floating => Color.FromArgb("#555555"),
                _ => Color.FromArgb("#333333")
            };
        }
        // Null, or a value that is not a PinState, gets the same fallback color as an unlisted
        // state.
        return Color.FromArgb("#333333");
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
