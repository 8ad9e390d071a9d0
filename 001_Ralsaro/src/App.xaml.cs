using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Application = Microsoft.UI.Xaml.Application;

using MvvmCross.Platforms.WinUi.Views;
using XWinUI.Platform;
using XWinUI.Services;
using MvvmCross;
using MvvmCross.IoC;

namespace Ralsaro
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : MvxAdapter.Core.WinUIApplication
    {
        /// <summary>
        /// Initializes the singleton application object. This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // The base launch builds, shows and activates the main window and the tray before this
            // launch is counted or the install is reported.
            base.OnLaunched(args);

            var ioc = Mvx.IoCProvider;
            if (ioc == null)
            {
                return;
            }

            // Count this launch for the rating prompt.
            if (ioc.TryResolve(out Ralsaro.Services.IAppRatingService rating) && rating != null)
            {
                rating.RegisterLaunch();
            }

            // Report the install in the background.
            _ = Task.Run(() => ReportInstallAsync(ioc));
        }

        /// <summary>
        /// Runs on the thread pool, so launch never waits on the network. Failures are logged
        /// rather than rethrown. Cancellation is not caught, so it ends the discarded task as
        /// canceled.
        /// </summary>
        private static async Task ReportInstallAsync(IMvxIoCProvider ioc)
        {
            ILogger logger = XWinUI.Platform.LoggerContext.CreateLogger(typeof(Ralsaro.Services.InstallReporter));
            try
            {
                // The services are resolved inside the try, so a missing registration is logged
                // instead of faulting the task.
                await Ralsaro.Services.InstallReporter.ReportAsync(
                    ioc.Resolve<HttpClient>(),
                    ioc.Resolve<ISettingsStore>(),
                    logger);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Install reporting is best-effort.
                logger.LogError(ex, "Install reporting could not start.");
            }
        }
    }
}
