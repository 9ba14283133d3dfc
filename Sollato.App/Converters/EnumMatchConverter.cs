/*
 * Compares a bound value and the converter parameter by their string forms, so a radio button can
 * be checked for a given enum member.
 */
using System.Globalization;
using System.Windows.Data;

namespace Sollato.App.Converters;

public sealed class EnumMatchConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value?.ToString() == parameter?.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a checked state parses the parameter into the target enum. Unchecking returns
        // Binding.DoNothing, so the source keeps its value.
        return value is true && parameter is string enumString
            ? Enum.Parse(targetType, enumString)
            : Binding.DoNothing;
    }
}
