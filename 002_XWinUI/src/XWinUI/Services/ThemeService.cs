/*
 * Keeps the app's light or dark choice, restores it from the settings store, and applies it to an
 * attached window. The constructor reads the stored value once, and when nothing usable is stored
 * it falls back to the application's requested theme. Setting Theme saves it, applies it and then
 * raises ThemeChanged. Until Attach supplies a window whose content is a FrameworkElement,
 * applying does nothing, but Attach applies the current value. Store and title-bar errors are
 * logged and swallowed.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace XWinUI.Services;

public sealed class ThemeService : IThemeService
{
	private const string ThemeKey = "App.Theme";

	private readonly ILogger<ThemeService> _logger;
	private readonly ISettingsStore _settingsStore;

	private Window? _window;
	private AppTheme _theme;

	public ThemeService(ILogger<ThemeService> logger, ISettingsStore settingsStore)
	{
		_logger = logger;
		_settingsStore = settingsStore;
		_theme = Load();
	}

	public event EventHandler<AppTheme>? ThemeChanged;

	public AppTheme Theme
	{
		get => _theme;
		set
		{
			// Assigning the current value does nothing, so repeated sets neither write to the
			// store nor raise the event.
			if (_theme == value)
			{
				return;
			}

			_theme = value;
			Persist(value);
			Apply();
			ThemeChanged?.Invoke(this, value);
		}
	}

	public void Attach(Window window)
	{
		_window = window;
		Apply();
	}

	private void Apply()
	{
		// This returns quietly before Attach, or while the window has no element content, so
		// Attach must come after the content is set.
		if (_window?.Content is not FrameworkElement root)
		{
			return;
		}

		root.RequestedTheme = _theme switch
		{
			AppTheme.Light => ElementTheme.Light,
			AppTheme.Dark => ElementTheme.Dark,
			_ => ElementTheme.Default
		};

		ApplyTitleBarTheme();
		// ActualTheme resolves Default to the effective light or dark theme, so the published flag
		// is always concrete.
		ThemeContext.Publish(root.ActualTheme == ElementTheme.Dark);
	}

	private void ApplyTitleBarTheme()
	{
		// The caption buttons and chrome are drawn by the system and take their colours from the title
		// bar's own theme, not from the element theme, so it is set separately.
		try
		{
			var hWnd = WindowNative.GetWindowHandle(_window!);
			var windowId = Win32Interop.GetWindowIdFromWindow(hWnd);
			var titleBar = AppWindow.GetFromWindowId(windowId).TitleBar;

			titleBar.PreferredTheme = _theme switch
			{
				AppTheme.Light => TitleBarTheme.Light,
				AppTheme.Dark => TitleBarTheme.Dark,
				_ => TitleBarTheme.UseDefaultAppMode
			};
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogWarning(ex, "Failed to apply the {Theme} theme to the title bar.", _theme);
		}
	}

	private AppTheme Load()
	{
		try
		{
			// Parsing ignores case, so a stored "dark" yields Dark; a missing or unparsable value
			// falls through to the default.
			if (_settingsStore.ReadValue(ThemeKey) is string stored &&
				Enum.TryParse<AppTheme>(stored, ignoreCase: true, out var theme))
			{
				return theme;
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogWarning(ex, "Failed to load the persisted theme; defaulting to {Theme}.", DefaultTheme);
		}

		return DefaultTheme;
	}

	private void Persist(AppTheme theme)
	{
		try
		{
			_settingsStore.SaveValue(ThemeKey, theme.ToString());
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogWarning(ex, "Failed to persist the theme preference; it will revert on next restart.");
		}
	}

	private static AppTheme DefaultTheme =>
		Application.Current?.RequestedTheme == ApplicationTheme.Dark ? AppTheme.Dark : AppTheme.Light;
}
