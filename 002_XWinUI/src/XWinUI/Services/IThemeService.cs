/*
 * Declares the app theme property, its change event and window attachment.
 */
using System;
using Microsoft.UI.Xaml;

namespace XWinUI.Services;

public interface IThemeService
{
    AppTheme Theme { get; set; }

    event EventHandler<AppTheme>? ThemeChanged;

    void Attach(Window window);
}
