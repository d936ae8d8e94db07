/*
 * Picks an emoji icon for a network interface type name. Four known type strings each map to their
 * own symbol, and any other string, null or non-string value gets the same fallback info symbol.
 * Converting back throws.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;
namespace ixvaZo.LinkSync.Converters;

public class InterfaceTypeToIconConverter : IValueConverter
{
    public static readonly InterfaceTypeToIconConverter Instance = new InterfaceTypeToIconConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is string interfaceType ? interfaceType switch
        {
            "以太网" => "🖧",
            "无线局域网" => "📶",
            "隧道" => "🔗",
            "PPP" => "🔌",
            _ => "ⓘ"
        } : "ⓘ";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
