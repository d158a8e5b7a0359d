/*
 * Turns a boolean into an opacity: true gives TrueValue (1.0 by default), while false, null or any
 * non-bool gives FalseValue, which defaults to 0.
 */
using System.Globalization;

namespace CylaRex.Converters;

public class BoolToOpacityConverter : IValueConverter
{
    public double TrueValue { get; set; } = 1.0;
    public double FalseValue { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return (value is bool b && b) ? TrueValue : FalseValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
