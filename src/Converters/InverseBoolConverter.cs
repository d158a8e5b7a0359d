/*
 * Negates a boolean the same way in both directions; a null or non-bool value yields false, not
 * true.
 */
using System.Globalization;

namespace CylaRex.Converters;

/// <summary>
/// Chuyển đổi giá trị boolean nghịch đảo.
/// </summary>
public class InverseBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return value is bool b && !b;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return value is bool b && !b;
    }
}
