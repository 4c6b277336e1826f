/*
 * Turns a file path from a binding into a frozen bitmap thumbnail decoded at 200 pixels wide. It
 * returns null when the value is not a string, is empty, names no existing file, or fails to load.
 * Converting back is not supported.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace BelviTec.Converters;

public class ImagePathToThumbnailConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string? path = value as string;
        if (path != null && !string.IsNullOrEmpty(path) && File.Exists(path))
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path);
                // OnLoad reads the whole file during EndInit, so the file is not held open after
                // the conversion.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is set, so the decoded height keeps the image's aspect ratio.
                bitmap.DecodePixelWidth = 200;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
