/*
 * Turns a role name into a brush by building a throwaway User with that role and passing its
 * AvatarFg colour text through StringToBrushConverter, so a null or non-string value is treated as
 * an empty role.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using BelviTec.Models;

namespace BelviTec.Converters;

public class RoleToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The role colour is the one the user avatars use.
        return new StringToBrushConverter().Convert(new User { Role = value as string ?? string.Empty }.AvatarFg, targetType, parameter, culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
