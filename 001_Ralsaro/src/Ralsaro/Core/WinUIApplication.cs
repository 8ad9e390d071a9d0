/*
 * Hosts the app's main window. After the base launch it builds and binds the root view model,
 * hooks window close and key preview, applies theme, layout and icon, activates the window, and
 * then shows a tray icon whose menu restores the window, opens a route or exits. Closing the
 * window either hides it to the tray or runs TeardownServices, which disposes the audio services,
 * the tray and the view model. ExitApplication unhooks the close handler first, then tears down
 * and exits. The _tray field is shared by close handling and teardown, and the process-wide
 * exception handlers log what they receive.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Views;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using MvvmCross.Platforms.WinUi.Presenters;
using MvvmCross.Platforms.WinUi.Presenters.Attributes;
using MvvmCross.Platforms.WinUi.Views;
using Ralsaro;
using Ralsaro.Services;
using Ralsaro.ViewModels;
using XWinUI.Services;
using static XWinUI.Platform.LoggerContext;
using static XWinUI.Platform.WindowContext;

namespace MvxAdapter.Core
{
    public class WinUIApplication : MvxApplication<VxSetup, WxApp>, IApplication
    {
        /// <summary>
        /// The tray icon, kept until teardown hides it.
        /// </summary>
        private ITrayIconService? _tray;

        public WinUIApplication()
        {
            // All three handlers are attached once per instance in the constructor; each logs, and
            // the unobserved-task handler also marks the exception observed.
            UnhandledException += OnUiUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        public Window M_Window => MainWindow;

        protected override Window CreateWindow() => new MainWindow();

        protected override Frame InitializeFrame(string? arguments)
        {
            // An existing window is reused, so repeated frame initialization keeps a single
            // MainWindow, and RootFrame is taken from that window rather than created here.
            MainWindow ??= CreateWindow();
            return RootFrame = ((MainWindow)MainWindow).RootFrame;
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // Everything below needs the IoC provider and MainWindow to exist after the base
            // launch; each missing piece throws instead of continuing with a partly built window.
            base.OnLaunched(args);

            IMvxIoCProvider? ioc = Mvx.IoCProvider;
            if (ioc is null)
            {
                throw new InvalidOperationException("MvvmCross IoC provider is not available during window startup.");
            }

            // Build the root view model here rather than letting the presenter do it.
            if (ioc.IoCConstruct(typeof(MainWindowViewModel)) is not MainWindowViewModel viewModel)
            {
                throw new InvalidOperationException("MainWindowViewModel could not be constructed by the IoC container.");
            }

            if (M_Window is not MainWindow window)
            {
                throw new InvalidOperationException("Expected the application window to be MainWindow.");
            }

            window.ViewModel = viewModel;
            viewModel.Init();

            // Hooked here and unhooked in ExitApplication, so an explicit exit skips the
            // hide-to-tray decision.
            MainWindow.Closed += MainWindow_Closed;
            RootFrame.PreviewKeyDown += RootFrame_PreviewKeyDown;

            // Attach the theme before first activation.
            if (ioc.TryResolve<IThemeService>(out IThemeService? theme) && theme is not null)
            {
                theme.Attach(window);
            }

            window.ApplyStartupLayout();
            SetWindowIcon();

            MainWindow.Activate();

            // Runs after activation. If no tray service resolves, _tray stays null and later
            // window closes tear down instead of hiding.
            InitializeTray();
        }

        private static string IconFile(string fileName)
            => Path.Combine(AppContext.BaseDirectory, "Assets", "Images", fileName);

        private static string IconPath => IconFile("tray.ico");

        private static void SetWindowIcon()
        {
            try
            {
                AppWindow.SetIcon(IconPath);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.LogError(ex, "Failed to set the window icon.");
            }
        }

        /// <summary>
        /// Shows the tray icon with its menu.
        /// </summary>
        private void InitializeTray()
        {
            try
            {
                // The tray is skipped when the provider is null or resolution fails or gives null;
                // the try also covers a failing Show, which is only logged.
                if (Mvx.IoCProvider?.TryResolve(out ITrayIconService? tray) != true || tray is null)
                {
                    return;
                }

                // Stored before Show so close handling can test IsVisible and teardown can hide
                // and dispose it.
                _tray = tray;
                tray.Activated += (_, _) => ShowMainWindow();
                tray.Show(
                    "Ralsaro",
                    new[]
                    {
                        new TrayMenuItem("Restore", ShowMainWindow, IconFile("restore.ico")),
                        TrayMenuItem.Separator,
                        new TrayMenuItem("Soundboard", () => ShowRoute(typeof(SoundboardViewModel)), IconFile("soundboard.ico")),
                        TrayMenuItem.Separator,
                        new TrayMenuItem("Settings", () => ShowRoute(typeof(SettingsViewModel)), IconFile("settings.ico")),
                        TrayMenuItem.Separator,
                        new TrayMenuItem("Exit", ExitApplication, IconFile("exit.ico")),
                    },
                    IconPath);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.LogError(ex, "Failed to initialize the tray icon.");
            }
        }

        /// <summary>Restore the window and navigate to the given view model.</summary>
        private void ShowRoute(Type viewModelType)
        {
            ShowMainWindow();
            // After teardown the window's view model is null, so a route request then only
            // restores the window.
            if (MainWindow is MainWindow window && window.ViewModel is { } vm)
            {
                vm.NavigateToRouteCommand.Execute(viewModelType);
            }
        }

        /// <summary>Restore the window and bring it to the foreground.</summary>
        private void ShowMainWindow()
        {
            try
            {
                AppWindow.Show();
                MainWindow.Activate();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.LogError(ex, "Failed to restore the main window from the tray.");
            }
        }

        /// <summary>Routes key presses to the current view's view model when it handles accelerators.</summary>
        private void RootFrame_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Only MvxWindowsPage content is inspected, and keys reach its view model only when
            // that view model implements the accelerator interface.
            if (RootFrame.Content is not MvxWindowsPage page)
            {
                return;
            }

            (page.ViewModel as MvxAdapter.Common.IKeyboardAccelerator)?.OnAcceleratorKeyActivated(e);
        }

        /// <summary>
        /// A view model may take over the close itself. Otherwise closing hides the
        /// window to the tray when that is enabled and the tray is visible, and
        /// tears the services down when it is not.
        /// </summary>
        private void MainWindow_Closed(object sender, WindowEventArgs args)
        {
            // A true result from the view model cancels the close and skips both the tray and
            // teardown. A throw is logged and leaves the flag false, so the close goes on as
            // usual.
            bool exitRequested = false;
            try
            {
                if (RootFrame.Content is MvxWindowsPage page && page.ViewModel is MvxAdapter.Common.IAppCloseBehavior closeBehavior)
                {
                    exitRequested = closeBehavior.AppCloseRequested();
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.LogError(ex, "AppCloseRequested threw while handling window close.");
            }

            if (exitRequested)
            {
                args.Handled = true;
                return;
            }

            // Defaults to true when there is no provider or no behavior service instance;
            // otherwise the service's CloseToTray setting decides. Example: with the setting off,
            // closing tears down even while the tray is visible.
            bool closeToTray = Mvx.IoCProvider?.Resolve<IWindowBehaviorService>() is not { } behavior || behavior.CloseToTray;

            if (closeToTray)
            {
                // A hidden window with nothing to bring it back is worse than exiting:
                // the app would linger with no visible way to it.
                if (_tray?.IsVisible == true)
                {
                    // Marking the close handled keeps the window alive but hidden, so the services
                    // keep running.
                    args.Handled = true;
                    AppWindow.Hide();
                    return;
                }
            }

            // Reached when close-to-tray is off or no tray is visible; the close is not handled,
            // so the window closes after teardown.
            TeardownServices();
        }

        private void TeardownServices()
        {
            // One try covers every step, so a throw from an earlier Dispose skips the remaining
            // steps and is only logged. The services are disposed before the model store shuts
            // down and the tray is removed.
            try
            {
                (Mvx.IoCProvider?.Resolve<IVoiceEngineHost>() as IDisposable)?.Dispose();
                (Mvx.IoCProvider?.Resolve<IMicrophoneSessionService>() as IDisposable)?.Dispose();
                (Mvx.IoCProvider?.Resolve<IAudioDeviceWatcher>() as IDisposable)?.Dispose();
                (Mvx.IoCProvider?.Resolve<IMicrophonePermissionService>() as IDisposable)?.Dispose();
                (Mvx.IoCProvider?.Resolve<ISoundboardVolumeService>() as IDisposable)?.Dispose();

                Mvx.IoCProvider?.Resolve<IVoiceModelStoreService>()?.Shutdown();
                _tray?.Hide();
                (_tray as IDisposable)?.Dispose();
                // Clearing the field makes a repeated teardown skip the tray.
                _tray = null;

                if (MainWindow is MainWindow mainWindow)
                {
                    (mainWindow.ViewModel as IDisposable)?.Dispose();
                    // Cleared so ShowRoute stops navigating through the disposed view model.
                    mainWindow.ViewModel = null;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.LogError(ex, "Failed to dispose services during window close.");
            }
        }

        /// <summary>
        /// A new logger is created on each access rather than cached.
        /// </summary>
        private static ILogger Logger => CreateLogger(typeof(WinUIApplication));

        #region Unhandled Exception Handling

        private static void OnUiUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            Logger.LogCritical(e.Exception, "Unhandled exception on the UI thread.");
        }

        private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case a null exception is logged
            // along with the message.
            Logger.LogCritical(e.ExceptionObject as Exception, "Unhandled exception (terminating: {IsTerminating}).", e.IsTerminating);
        }

        private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Logger.LogError(e.Exception, "Unobserved task exception.");
            // Marking the exception observed keeps the runtime from escalating it after it has
            // been logged.
            e.SetObserved();
        }

        #endregion

        /// <summary>
        /// Exits the app, tearing the services down first.
        /// </summary>
        public void ExitApplication()
        {
            // Unhooking first keeps MainWindow_Closed from hiding to the tray or tearing down a
            // second time if the window closes during Exit.
            MainWindow.Closed -= MainWindow_Closed;
            TeardownServices();
            Exit();
        }
    }
}
