using System;
using System.Globalization;
using System.Windows.Data;

namespace BelviTec.Converters;

public class PercentageToWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The percentage is applied to the full width given as parameter (100 when none), so 25
        // with a parameter of 200 gives 50.
        double percent = System.Convert.ToDouble(value ?? 0, CultureInfo.InvariantCulture);
        double fullWidth = parameter == null ? 100 : System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
        return Math.Max(0, fullWidth * percent / 100.0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
