/*
 * Registers the app's services in the MvvmCross container and starts the background pieces at
 * startup. Initialize registers nearly all services as lazy singletons, built on first resolution,
 * plus one eager options instance, a shared HttpClient and a factory-built download manager, and
 * it makes MainViewModel the app start. Startup returns the base startup task unchanged after it
 * starts hotkeys, power settings, the microphone and the voice engine, each only when it resolves.
 * It also queues a sweep of partial voice model files on the thread pool.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.IoC;
using MvxAdapter.Mvvm;
using MvvmCross.ViewModels;
using Ralsaro.Services;
using Ralsaro.ViewModels;
using XWinUI.Platform;
using XWinUI.Services;

namespace MvxAdapter.Core
{
    public class WxApp : MvxApplication
    {
        public override void Initialize()
        {
            // Registered as an existing instance, unlike the lazy registrations below, so it is
            // available as soon as this line runs.
            Mvx.IoCProvider.RegisterSingleton(new ToastOptions());
            // A lazy registration is constructed at first resolution, and its constructor
            // parameters are resolved from the container at that point.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IToastService, ToastService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDialogService, DialogService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ITrayIconService, TrayIconService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISettingsStore, SettingsStore>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IThemeService, ThemeService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDataStoreFactory, DataStoreFactory>();

            // Ralsaro-specific services.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IWindowBehaviorService, WindowBehaviorService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAppRatingService, AppRatingService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IStartupGuideService, StartupGuideService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IProcessPowerService, ProcessPowerService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IShellNavigationStateService, ShellNavigationStateService>();

            // Audio device services
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAudioDeviceService, AudioDeviceService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IMicrophonePermissionService, MicrophonePermissionService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IInputDeviceSelectionService, InputDeviceSelectionService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IInputGainService, InputGainService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IShellRouteRegistry, ShellRouteRegistry>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAudioDeviceWatcher, AudioDeviceWatcher>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IMicrophoneSessionService, MicrophoneSessionService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IVoiceCatalogService, VoiceCatalogService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IVoiceActivityDetector, WebRtcVoiceActivityDetector>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IVoiceEngineHost, VoiceEngineHost>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IVoiceLatencyModeService, VoiceLatencyModeService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISpeakerOutputWarningService, SpeakerOutputWarningService>();

            // Soundboard services
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISoundboardVolumeService, SoundboardVolumeService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISoundboardCatalogService, SoundboardCatalogService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISoundboardPlaybackService, SoundboardPlaybackService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISoundboardStreamMixer, SoundboardStreamMixer>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IGlobalHotkeyService, GlobalHotkeyService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IHotkeyRegistry, HotkeyRegistry>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISoundboardHotkeyService, SoundboardHotkeyService>();

            // One shared client for the app.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<HttpClient>(() =>
            {
                // With an infinite timeout a request ends only by completion, failure or
                // cancellation, never by the client's default timeout.
                var http = new HttpClient
                {
                    Timeout = Timeout.InfiniteTimeSpan,
                };
                http.DefaultRequestHeaders.UserAgent.ParseAdd(
                    "Ralsaro/" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0"));
                return http;
            });

            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFileDownloadService, FileDownloadService>();
            // Built by a factory because the constructor also takes two fixed arguments the
            // container cannot supply; the three services are resolved when the download manager
            // is first resolved.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDownloadManagerService>(() =>
            {
                IMvxIoCProvider ioc = Mvx.IoCProvider;
                return new DownloadManagerService(
                    ioc.Resolve<IFileDownloadService>(),
                    ioc.Resolve<IDataStoreFactory>(),
                    ioc.Resolve<ILogger<DownloadManagerService>>(),
                    3,
                    false);
            });

            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IVoiceModelStoreService, VoiceModelStoreService>();

            // Makes MainViewModel the MvvmCross start target; the main window's own view model is
            // built separately in WinUIApplication.OnLaunched.
            RegisterAppStart<MainViewModel>();
        }

        public override Task Startup()
        {
            // The base task is captured first and returned as is, and the starts below run right
            // after base.Startup returns, not after that task completes.
            Task startup = base.Startup();

            // A null provider skips every start below, and each service is started only if it
            // resolves to a non-null instance.
            IMvxIoCProvider? ioc = Mvx.IoCProvider;
            if (ioc is not null && ioc.TryResolve(out IHotkeyRegistry? hotkeys) && hotkeys is not null)
            {
                hotkeys.Start();
            }

            if (ioc is not null && ioc.TryResolve(out ISoundboardHotkeyService? soundboardHotkeys) && soundboardHotkeys is not null)
            {
                soundboardHotkeys.Start();
            }

            // The voice engine comes up with the app; these calls are not awaited.
            if (ioc is not null && ioc.TryResolve(out IProcessPowerService? processPower) && processPower is not null)
            {
                // Throttling is turned off before the microphone and the engine start.
                processPower.DisableExecutionThrottling();
            }

            if (ioc is not null && ioc.TryResolve(out IMicrophoneSessionService? microphone) && microphone is not null)
            {
                microphone.StartAsync(CancellationToken.None);
            }

            if (ioc is not null && ioc.TryResolve(out IVoiceEngineHost? engine) && engine is not null)
            {
                // The engine starts initializing after the microphone session has been started.
                engine.InitializeAsync(CancellationToken.None);
            }

            // Sweep partial voice model files in the background.
            Task.Run(SweepVoiceModelPartials);

            return startup;
        }

        /// <summary>
        /// Runs on the thread pool through Task.Run. Any exception is swallowed, and a null
        /// provider or an unresolved store makes it do nothing.
        /// </summary>
        private static void SweepVoiceModelPartials()
        {
            try
            {
                IMvxIoCProvider? ioc = Mvx.IoCProvider;
                if (ioc is not null && ioc.TryResolve(out IVoiceModelStoreService? store) && store is not null)
                {
                    store.SweepPartials();
                }
            }
            catch (Exception)
            {
                // Cleanup must never abort startup.
            }
        }

        /// <summary>
        /// Only delegates to the base reset; no app state is cleared here.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
        }

        /// <summary>
        /// Supplies the custom locator MvvmCross uses to create view models.
        /// </summary>
        protected override IMvxViewModelLocator CreateDefaultViewModelLocator()
            => new WxViewModelLocator();
    }
}
