using System;

using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Converters;

/// <summary>
/// Converts a path relative to the app folder (for example "Assets/soundboard/icons/bell.svg")
/// into an SVG image source; an empty path gives no image.
/// </summary>
public sealed class AppPathToSvgImageSourceConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object? parameter, string language)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path))
            return null;

        return new SvgImageSource(new Uri("ms-appx:///" + path.TrimStart('/')));
    }

    public object ConvertBack(object value, Type targetType, object? parameter, string language)
        => throw new NotSupportedException();
}
