using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Ralsaro
{
    /// <summary>
    /// MainWindow.
    /// </summary>
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {

        private const int MinWindowWidth = 1100;
        private const int MinWindowHeight = 800;

        private global::Ralsaro.ViewModels.MainWindowViewModel? _viewModel;

        /// <summary>
        /// MainWindow
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            RootLayout!.Loaded += OnRootLayoutLoaded;

            // Re-evaluate the themed brush bindings whenever the active theme changes.
            RootLayout!.ActualThemeChanged += (_, _) => Bindings.Update();
        }

        /// <summary>
        /// Applies the application-wide minimum size and starts the shell maximized.
        /// </summary>
        public void ApplyStartupLayout()
        {
            global::XWinUI.Platform.WindowMinSize.Apply(MinWindowWidth, MinWindowHeight);

            if (global::XWinUI.Platform.WindowContext.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
                presenter.Maximize();
        }

        /// <summary>
        /// Wires host-level services once the XAML root exists and shows the startup
        /// guide and the rating prompt when they are due.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event data.</param>
        private void OnRootLayoutLoaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            RootLayout!.Loaded -= OnRootLayoutLoaded;

            // The dialog service needs the live XamlRoot, so attach it once the root is loaded.
            if (global::MvvmCross.Mvx.IoCProvider is { } ioc
                && ioc.TryResolve<global::XWinUI.Services.IDialogService>(out var dialogs)
                && dialogs is not null)
            {
                dialogs.Attach(RootLayout!.XamlRoot);
            }

            if (global::MvvmCross.Mvx.IoCProvider is { } guideIoc
                && guideIoc.TryResolve<global::Ralsaro.Services.IStartupGuideService>(out var guide)
                && guide is not null
                && guide.ShouldShow)
            {
                _ = guide.ShowAsync();
            }

            if (global::MvvmCross.Mvx.IoCProvider is { } ratingIoc
                && ratingIoc.TryResolve<global::Ralsaro.Services.IAppRatingService>(out var rating)
                && rating is not null
                && rating.ShouldPrompt)
            {
                _ = ShowRatingPromptAsync(rating);
            }
        }

        private static async Task ShowRatingPromptAsync(global::Ralsaro.Services.IAppRatingService rating)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(20));
                await rating.PromptAsync();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                var logger = global::XWinUI.Platform.LoggerContext.CreateLogger(typeof(MainWindow));
                logger.LogError(ex, "Could not raise the rating prompt.");
            }
        }

        /// <summary>
        /// Root content frame used by the shell navigation service.
        /// </summary>
        public global::Microsoft.UI.Xaml.Controls.Frame RootFrame => ContentFrame;

        /// <summary>
        /// Converts a boolean flag to Visible.
        /// </summary>
        public Microsoft.UI.Xaml.Visibility ToVisible(bool value)
        {
            return value ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// Converts a boolean flag to Collapsed.
        /// </summary>
        public Microsoft.UI.Xaml.Visibility ToCollapsed(bool value)
        {
            return value ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        }

        /// <summary>
        /// Maps a boolean state to a solid brush whose color is resolved from the
        /// theme color keyed by <paramref name="onKey"/> or <paramref name="offKey"/>
        /// for the currently active Light/Dark theme; transparent when no color is found.
        /// </summary>
        public Microsoft.UI.Xaml.Media.Brush ToBrush(bool state, string onKey, string offKey)
        {
            bool isDark = RootLayout!.ActualTheme == Microsoft.UI.Xaml.ElementTheme.Dark;
            if (global::XWinUI.Services.ThemeContext.TryGetThemeColor(state ? onKey : offKey, isDark, out var color))
                return new Microsoft.UI.Xaml.Media.SolidColorBrush(color);

            return new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }

        /// <summary>
        /// Gets or sets the host ViewModel.
        /// </summary>
        public global::Ralsaro.ViewModels.MainWindowViewModel ViewModel
        {
            get => _viewModel!;
            set
            {
                if (ReferenceEquals(_viewModel, value))
                    return;

                _viewModel = value;
                RootLayout!.DataContext = _viewModel;
                Bindings.Update();
            }
        }
    }
}
