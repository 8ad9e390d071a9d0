/*
 * Formats a seconds count as clock text, taking an optional TimeSpan format from the parameter.
 */
using System;

using Microsoft.UI.Xaml.Data;

namespace Converters;

public class SecondsToTimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Seconds are scaled to milliseconds, and non-double or non-positive input shows 00:00.
        double milliseconds = value is double seconds && seconds > 0.0 ? seconds * 1000.0 : 0.0;

        // The default mm:ss drops hours: 3,725 s is 1h 2m 5s and shows 02:05.
        string format = (parameter as string) ?? "mm\\:ss";

        try
        {
            return TimeSpan.FromMilliseconds(milliseconds).ToString(format);
        }
        catch (FormatException)
        {
            return TimeSpan.FromMilliseconds(milliseconds).ToString("mm\\:ss");
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}
