using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace XWinUI.Services;

/// <summary>
/// Process-wide holder of the live theme state, so consumers can ask "is the app dark right now?"
/// without an injected service, and so color resources can be resolved per theme <i>without</i>
/// activating another theme dictionary: the theme dictionary's own color resources are read
/// directly, and RequestedTheme is only used before any theme has been published.
/// </summary>
public static class ThemeContext
{
    private const string LightDictionaryKey = "Light";
    /// <summary>
    /// WinUI keys the dark theme dictionary as "Default", not "Dark".
    /// </summary>
    private const string DarkDictionaryKey = "Default";

    // Nullable until a theme has been published; until then the application's requested theme is used.
    private static bool? _isDark;

    /// <summary>
    /// Before the first Publish, this falls back to RequestedTheme. It is false when there is no
    /// Application.
    /// </summary>
    public static bool IsDark => _isDark ?? Application.Current?.RequestedTheme == ApplicationTheme.Dark;

    /// <summary>
    /// Registers interest in theme changes without keeping the listener alive: the list is weak on
    /// purpose, so a subscription never extends a listener's lifetime.
    /// </summary>
    public static void Subscribe(IThemeChangeListener listener)
        => Listeners.Add(new WeakReference<IThemeChangeListener>(listener));

    internal static void Publish(bool isDark)
    {
        // The value is set before notifying, so listeners that read IsDark see the new theme.
        _isDark = isDark;
        // The loop walks backwards so RemoveAt never shifts an entry that hasn't been visited yet.
        for (var i = Listeners.Count - 1; i >= 0; i--)
        {
            if (Listeners[i].TryGetTarget(out var listener))
            {
                listener.OnThemeChanged();
            }
            else
            {
                Listeners.RemoveAt(i); // Dead weak reference: the listener has been collected.
            }
        }
    }

    /// <summary>
    /// Resolves a color of the current theme by resource key, without applying the theme.
    /// </summary>
    public static bool TryGetThemeColor(string resourceKey, out Windows.UI.Color color)
        => TryGetThemeColor(resourceKey, IsDark, out color);

    /// <summary>
    /// Resolves a color of a specific theme by resource key — the inactive theme included — by
    /// reading its dictionary directly; nothing is activated.
    /// </summary>
    public static bool TryGetThemeColor(string resourceKey, bool isDark, out Windows.UI.Color color)
    {
        var themeKey = isDark ? DarkDictionaryKey : LightDictionaryKey;
        // Only the application's resources are searched. With no application, or no match, the
        // result is false with a default color.
        if (Application.Current?.Resources is { } appResources && TryGetFromDictionary(appResources, themeKey, resourceKey, out color))
        {
            return true;
        }

        color = default;
        return false;
    }

    // Theme color keys are solid brushes. Look in the dictionary's own theme dictionary first,
    // then its merged children.
    private static bool TryGetFromDictionary(ResourceDictionary dictionary, string themeKey, string resourceKey, out Windows.UI.Color color)
    {
        // Only a SolidColorBrush matches. A key that holds any other type counts as missing, and
        // the search continues into merged dictionaries.
        if (dictionary.ThemeDictionaries.ContainsKey(themeKey)
            && dictionary.ThemeDictionaries[themeKey] is ResourceDictionary themeDictionary
            && themeDictionary.ContainsKey(resourceKey)
            && themeDictionary[resourceKey] is SolidColorBrush brush)
        {
            color = brush.Color;
            return true;
        }

        // The search is depth-first: the dictionary's own theme entry wins over merged ones, and
        // among merged dictionaries the first in list order wins.
        foreach (var merged in dictionary.MergedDictionaries)
        {
            if (TryGetFromDictionary(merged, themeKey, resourceKey, out color))
            {
                return true;
            }
        }

        color = default;
        return false;
    }

    private static readonly List<WeakReference<IThemeChangeListener>> Listeners = new();
}
