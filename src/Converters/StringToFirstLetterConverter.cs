/*
 * Gives the upper-cased first character of a trimmed string for one-way bindings; any value that
 * is not a string counts as empty.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BelviTec.Converters;

public class StringToFirstLetterConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // "admin" gives "A"; empty text gives an empty string.
        var s = (value as string ?? string.Empty).Trim();
        // Trim runs first, so "  bob" gives "B" and whitespace alone gives an empty string; the
        // upper-casing uses the binding's culture.
        return s.Length > 0 ? s.Substring(0, 1).ToUpper(culture) : string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
