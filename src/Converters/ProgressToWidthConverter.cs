using System.Globalization;

namespace CylaRex.Converters;

/// <summary>
/// Nhân giá trị tiến độ với hệ số (mặc định 100) để tính độ dài thanh Progress Bar.
/// </summary>
public class ProgressToWidthConverter : IValueConverter
{
    /// <summary>
    /// Example: progress 0.4 with no parameter gives 40. With parameter "250" it gives 100.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Only a boxed double counts. An int or null becomes 0 width.
        double progress = value is double d ? d : 0;
        // The parameter is parsed with the current thread culture, not the culture argument. An
        // unparsable string falls back to 100.
        double factor = parameter is string s && double.TryParse(s, out var f) ? f : 100.0;
        return progress * factor;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
