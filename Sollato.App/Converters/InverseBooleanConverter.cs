/*
 * Negates a bool in both directions. Any non-bool input, null included, yields false.
 */
using System.Globalization;
using System.Windows.Data;

namespace Sollato.App.Converters;

public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool booleanValue && !booleanValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool booleanValue && !booleanValue;
    }
}
