/*
 * Maps a bound value to Visibility the inverse way: true or non-null hides the element, and false
 * or null shows it.
 */
using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Converters;

public class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is bool b ? b : value != null)
            return Visibility.Collapsed;
        return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        string language)
    {
        // Anything but Visible, null included, converts back to true.
        return value is not Visibility.Visible;
    }
}
