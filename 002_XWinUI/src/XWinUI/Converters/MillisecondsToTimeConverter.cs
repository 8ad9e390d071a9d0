/*
 * Formats a millisecond count as clock text, with the parameter as an optional TimeSpan format.
 */
using System;

using Microsoft.UI.Xaml.Data;

namespace Converters;

public class MillisecondsToTimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Non-double or non-positive values show as zero.
        double milliseconds = value is double d && d > 0.0 ? d : 0.0;
        var timeSpan = TimeSpan.FromMilliseconds(milliseconds);

        // By default hours appear only from one hour up: 3,723,000 ms gives 01:02:03.000.
        var format = (parameter as string) ??
                  (timeSpan.TotalHours >= 1.0 ? "hh\\:mm\\:ss\\.fff" : "mm\\:ss\\.fff");

        try
        {
            return timeSpan.ToString(format);
        }
        catch (FormatException)
        {
            // Invalid formats fall back to the short layout.
            return timeSpan.ToString("mm\\:ss\\.fff");
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}
