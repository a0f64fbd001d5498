/*
 * Turns a bound string into true when it has non-whitespace content. Null, non-string, empty and
 * whitespace-only values give false, and converting back throws.
 */
namespace Jalvolor.Converters;

public class StringNotEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is string s)
        {
            return !string.IsNullOrWhiteSpace(s);
        }
        return false;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
