using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace XWinUI.Helpers.UI;

public static class UIExtensions
{
    /// <summary>
    /// The color of a <see cref="SolidColorBrush"/>; <paramref name="fallback"/> for null or any
    /// other kind of brush (gradient, acrylic…).
    /// </summary>
    public static Color ToColorOrDefault(this Brush? brush, Color fallback) =>
        brush is SolidColorBrush solid ? solid.Color : fallback;

    /// <summary>
    /// The first visual descendant of type <typeparamref name="T"/> below <paramref name="start"/>
    /// (breadth-first, <paramref name="start"/> itself excluded), or null when there is none yet,
    /// e.g. before the template is applied.
    /// </summary>
    public static T? GetFirstDescendantOfType<T>(this DependencyObject start) where T : DependencyObject
    {
        var pending = new Queue<DependencyObject>();
        pending.Enqueue(start);
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            var count = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(current, i);
                if (child is T match)
                {
                    return match;
                }

                pending.Enqueue(child);
            }
        }

        return null;
    }
}
