/*
 * Declares a single callback for objects told of theme changes.
 */
namespace XWinUI.Services;

public interface IThemeChangeListener
{
    void OnThemeChanged();
}
