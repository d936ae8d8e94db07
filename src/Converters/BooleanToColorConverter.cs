/*
 * Maps a bool to a brush for display: true gives green, while false, null or any non-bool value
 * gives red. Converting back is not supported and throws.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;
namespace ixvaZo.LinkSync.Converters;

public class BooleanToColorConverter : IValueConverter
{
    public static readonly BooleanToColorConverter Instance = new BooleanToColorConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool isEnabled && isEnabled ? Brushes.Green : Brushes.Red;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
