/*
 * Negates a bound bool in both directions.
 */
using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Anything that is not exactly true, including null or a non-bool, becomes true.
        return value is not true;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
                             string language)
    {
        return value is not true;
    }
}
