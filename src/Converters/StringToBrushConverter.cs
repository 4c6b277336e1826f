/*
 * Converts colour text, by name or hex, into a SolidColorBrush for one-way bindings and falls back
 * to the transparent brush; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BelviTec.Converters;

public class StringToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A colour text such as "#00bf63" becomes its brush; anything unreadable is transparent.
        try
        {
            // Null, whitespace and non-string values skip parsing and fall through to the
            // transparent brush; only a FormatException from the parse is caught.
            if (value is string s && !string.IsNullOrWhiteSpace(s))
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(s));
        }
        catch (FormatException) { }
        return Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
