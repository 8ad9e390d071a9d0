using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace XWinUI.Controls;

/// <summary>
/// Shows the shell's toasts (<see cref="ToastItem"/>s bound through <c>ItemsSource</c>) stacked in a
/// corner of the window. The presenter itself has no background, so it never takes input outside
/// the toasts.
/// </summary>
public sealed class ToastPresenter : ItemsControl
{
    public ToastPresenter()
    {
        DefaultStyleKey = typeof(ToastPresenter);
    }
}

/// <summary>
/// Turns <see cref="ToastItem.Count"/> into the "×N" badge text; empty while the toast stands for
/// a single occurrence.
/// </summary>
public sealed class ToastCountConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is int count && count > 1 ? $"×{count}" : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
