using System.Reflection;
using Microsoft.Extensions.Logging;
using MvvmCross.IoC;
using MvvmCross.Navigation;
using MvxAdapter.Core;
using MvxAdapter.Mvvm;
using Ralsaro.Services;
using Ralsaro.ViewModels;
using XWinUI.Services;
using Xunit;

namespace Ralsaro.Tests;

public class StartupTests
{
    // Constructors that need the Windows runtime, so they are only checked as registered here: the theme service
    // (WinRT), the microphone permission (the registry) and the microphone session, which takes the permission.
    private static readonly HashSet<Type> WindowsOnly = new()
    {
        typeof(IThemeService), typeof(IMicrophonePermissionService), typeof(IMicrophoneSessionService),
    };

    [Fact]
    public void WxAppRegistersEveryServiceTheShellAndViewModelsResolve()
    {
        // What the setup registers before WxApp.Initialize (WxSetup): logging, the view-model cache and
        // the UI dispatcher, which here runs work inline (the WinUI one needs a UI thread).
        IMvxIoCProvider ioc = MvxIoCProvider.Initialize();
        ioc.RegisterSingleton(LoggerFactory.Create(_ => { }));
        ioc.RegisterType(typeof(ILogger<>), typeof(Logger<>));
        ioc.RegisterSingleton<IViewModelCache>(new ViewModelCache());
        ioc.RegisterSingleton<IUiDispatcher>(new TestDispatcher());

        new WxApp().Initialize();

        Type[] viewModels = { typeof(MainWindowViewModel), typeof(MainViewModel), typeof(SettingsViewModel), typeof(SoundboardViewModel) };
        Type[] setupServices = { typeof(IMvxNavigationService), typeof(IUiDispatcher), typeof(ILoggerFactory) };
        IEnumerable<Type> needed = viewModels
            .SelectMany(vm => vm.GetConstructors().Single().GetParameters(), (_, p) => p.ParameterType)
            .Where(t => !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ILogger<>)) && !setupServices.Contains(t))
            .Concat(new[]
            {
                // WinUIApplication, MainWindow and App resolve these.
                typeof(IThemeService), typeof(ITrayIconService), typeof(IWindowBehaviorService),
                typeof(IVoiceEngineHost), typeof(IMicrophoneSessionService), typeof(IAudioDeviceWatcher),
                typeof(IMicrophonePermissionService), typeof(ISoundboardVolumeService), typeof(IVoiceModelStoreService),
                typeof(IDialogService), typeof(IStartupGuideService), typeof(IAppRatingService),
                typeof(HttpClient), typeof(ISettingsStore), typeof(IHotkeyRegistry), typeof(ISoundboardHotkeyService),
                typeof(IProcessPowerService),
            })
            .Distinct();

        var failures = new List<string>();
        foreach (Type service in needed)
        {
            if (!ioc.CanResolve(service))
            {
                failures.Add($"{service.Name}: not registered");
            }
            else if (!WindowsOnly.Contains(service))
            {
                try
                {
                    typeof(IMvxIoCProvider).GetMethod(nameof(IMvxIoCProvider.Resolve))!.MakeGenericMethod(service).Invoke(ioc, null);
                }
                catch (TargetInvocationException e)
                {
                    failures.Add($"{service.Name}: {e.InnerException?.Message}");
                }
            }
        }

        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }
}
