/*
 * Provides an attached bool property, IsEmpty, that reports whether the bound IPv4Address text is
 * blank, plus the converter that computes it. The change handler registered in the static
 * constructor means that assigning IsEmpty on a control binds the property to IPv4Address through
 * that converter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace ixvaZo.LinkSync.Extensions;
public class StringExtensions
{
    public static readonly AttachedProperty<bool> IsEmptyProperty = AvaloniaProperty.RegisterAttached<StringExtensions, Control, bool>("IsEmpty", defaultValue: false,inherits: false,defaultBindingMode: BindingMode.OneWay);
    public static bool GetIsEmpty(Control element)
    {
        return element.GetValue(IsEmptyProperty);
    }
    public static void SetIsEmpty(Control element, bool value)
    {
        element.SetValue(IsEmptyProperty, value);
    }

    static StringExtensions()
    {
        IsEmptyProperty.Changed.AddClassHandler<Control>((sender, e) =>
        {
            // The assigned value only triggers this; from then on the binding supplies the value
            // from the control's data context.
            if (sender is Control control)
                control.Bind(IsEmptyProperty, new Binding("IPv4Address") { Converter = StringIsNullOrWhiteSpaceConverter.Instance });
        });
    }
}
/// <summary>
/// 判断字符串是否为Null或者空
/// </summary>
public class StringIsNullOrWhiteSpaceConverter : IValueConverter
{
    public static StringIsNullOrWhiteSpaceConverter Instance = new StringIsNullOrWhiteSpaceConverter();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-string input also counts as empty and returns true, since the as-cast yields
        // null.
        return String.IsNullOrWhiteSpace(value as string);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return BindingOperations.DoNothing;
    }
}
