/*
 * Converts a long byte count to megabytes rounded to two decimals, e.g. 5,242,880 gives 5.0 and
 * 1,500,000 gives 1.43; non-long input yields 0.0.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;
namespace ixvaZo.LinkSync.Converters;

public class BytesToMegabytesConverter : IValueConverter
{
    public static readonly BytesToMegabytesConverter Instance = new BytesToMegabytesConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is long bytes)
        {
            return Math.Round(bytes / (1024.0 * 1024.0), 2);
        }
        return 0.0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double megabytes)
        {
            // Multiplies back to bytes and truncates toward zero in the cast, so fractional bytes
            // are dropped.
            return (long)(megabytes * 1024 * 1024);
        }
        return 0;
    }
}
