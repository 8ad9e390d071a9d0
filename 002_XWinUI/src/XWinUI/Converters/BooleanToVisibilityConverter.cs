/*
 * Converts a bound value to Visibility for XAML bindings and back.
 */
using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Converters;

public class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // A bool is used directly, and other values count as true when non-null: a string shows
        // the element, null collapses it.
        if (value is bool b ? b : value != null)
            return Visibility.Visible;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        string language)
    {
        return value is Visibility.Visible;
    }
}
