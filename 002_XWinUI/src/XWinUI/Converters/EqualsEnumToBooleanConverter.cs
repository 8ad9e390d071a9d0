/*
 * Tells whether a bound enum value equals the member named or numbered by the parameter, and turns
 * true back into that member.
 */
using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Converters;

public class EqualsEnumToBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value == null || parameter == null) return false;
        Type type = value.GetType();
        if (!type.IsEnum) return false;
        if (parameter is string str)
        {
            // Names are parsed against the value's own enum type, and an unknown name throws.
            return value.Equals(Enum.Parse(type, str));
        }

        return value.Equals(Enum.ToObject(type, parameter));
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        if (value is true && parameter != null)
        {
            if (parameter is string name) return Enum.Parse(targetType, name);
            return Enum.ToObject(targetType, parameter);
        }

        // UnsetValue tells the binding to leave the source unchanged.
        return DependencyProperty.UnsetValue;
    }
}
