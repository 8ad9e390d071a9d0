/*
 * Chooses between two theme-colored brushes, treating non-null non-bool values as true. Each
 * instance subscribes to ThemeContext when constructed and recolors the brushes it has handed out
 * when the theme changes.
 */
using System;

using Microsoft.UI;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

using XWinUI.Services;

using Windows.UI;

namespace Converters;

public sealed class ThemedBooleanToBrushConverter : IValueConverter, IThemeChangeListener
{
    private SolidColorBrush? _trueBrush;
    private SolidColorBrush? _falseBrush;

    public ThemedBooleanToBrushConverter() => ThemeContext.Subscribe(this);

    public string? TrueKey { get; set; }

    public string? FalseKey { get; set; }

    public object Convert(object value, Type targetType, object? parameter, string language)
    {
        // Brushes are made once and reused, so every bound element shares them and picks up later
        // recoloring.
        _trueBrush ??= new SolidColorBrush(Resolve(TrueKey));
        _falseBrush ??= new SolidColorBrush(Resolve(FalseKey));

        return (value is bool b ? b : value != null)
            ? _trueBrush
            : _falseBrush;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, string language)
        => throw new NotSupportedException();

    void IThemeChangeListener.OnThemeChanged()
    {
        // Brushes not yet created are skipped, because Convert resolves the current colors when it
        // first makes them.
        if (_trueBrush is { })
            _trueBrush.Color = Resolve(TrueKey);

        if (_falseBrush is { })
            _falseBrush.Color = Resolve(FalseKey);
    }

    /// <summary>
    /// A null key or an unresolved color gives Transparent.
    /// </summary>
    private static Color Resolve(string? key) =>
        key is not null && ThemeContext.TryGetThemeColor(key, out Color color)
            ? color
            : Colors.Transparent;
}
