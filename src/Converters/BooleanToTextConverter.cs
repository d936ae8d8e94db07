/*
 * Turns a bool into status text, with one string for true and one for false, and a third string
 * for null or any non-bool value; converting back throws.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;
namespace ixvaZo.LinkSync.Converters;

public class BooleanToTextConverter : IValueConverter
{
    public static readonly BooleanToTextConverter Instance = new BooleanToTextConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool isEnabled ? (isEnabled ? "已启用" : "已禁用") : "未知";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
