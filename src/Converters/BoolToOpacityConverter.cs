/*
 * Maps a boolean binding value to an opacity: true gives full opacity, while false or any other
 * value gives 0.15. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BelviTec.Converters;

public class BoolToOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool isFocused)
        {
            return isFocused ? 1.0 : 0.15; // 1.0 == 100% opacity when focused, 0.15 == 15% opacity when blurred
        }
        // Null or non-boolean input gets the same faded value as false.
        return 0.15;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
