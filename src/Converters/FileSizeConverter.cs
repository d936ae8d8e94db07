/*
 * Formats a long byte count as a readable size with a binary unit suffix, picking the unit from
 * the base-1024 logarithm and capping it at PB. Non-long values leave the binding target
 * unchanged.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace ixvaZo.LinkSync.Converters;

public class FileSizeConverter : IValueConverter
{
    public static FileSizeConverter Instance = new FileSizeConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not long size)
        {
            return Avalonia.Data.BindingOperations.DoNothing;
        }

        if (size == 0)
        {
            return "0 B";
        }

        string[] suffixes = { "B", "KB", "MB", "GB", "TB", "PB" };
        double baseValue = 1024;
        // The integer part of log base 1024 selects the unit: 1536 gives about 1.06, so index 1
        // and 1536/1024 = 1.50 KB.
        int suffixIndex = (int)Math.Log(size, baseValue);
        suffixIndex = Math.Min(suffixIndex, suffixes.Length - 1);

        double convertedValue = size / Math.Pow(baseValue, suffixIndex);
        string format = parameter as string ?? "F2";

        // Plain bytes print without decimals even when a format parameter is given, e.g. 500 gives
        // "500 B".
        if (suffixIndex == 0)
        {
            format = "F0";
        }

        return convertedValue.ToString(format, culture) + " " + suffixes[suffixIndex];
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Avalonia.Data.BindingOperations.DoNothing;
    }
}
