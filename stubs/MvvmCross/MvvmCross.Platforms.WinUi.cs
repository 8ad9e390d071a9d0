// Stand-in for MvvmCross's WinUI platform part (MvvmCross.Platforms.WinUi.*): the setup, the Application
// base that runs it on launch, the root-frame presenter and the page that loads its view model.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using MvvmCross.Core;
using MvvmCross.IoC;
using MvvmCross.Platforms.WinUi.Core;
using MvvmCross.Platforms.WinUi.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.WinUi.Core
{
    public abstract class MvxWindowsSetup<TApplication> : MvxSetup where TApplication : class, IMvxApplication, new()
    {
        private Frame _rootFrame = null!;

        /// <summary>The frame that views are shown in; given before <see cref="MvxSetup.Initialize"/>.</summary>
        public void PlatformInitialize(Frame rootFrame) => _rootFrame = rootFrame;

        protected override IMvxApplication CreateApp() => new TApplication();

        /// <summary>Adds the views container (pages found by name) and the root-frame presenter.</summary>
        protected override void RegisterDefaultSetupDependencies(IMvxIoCProvider iocProvider)
        {
            base.RegisterDefaultSetupDependencies(iocProvider);

            var nameMapping = CreateViewToViewModelNaming() ?? new MvxPostfixAwareViewToViewModelNameMapping("View");
            iocProvider.RegisterSingleton<IMvxViewsContainer>(new MvxViewsContainer(nameMapping, typeof(Page), ViewAssemblies));
            iocProvider.RegisterSingleton<IMvxViewPresenter>(new MvxWindowsViewPresenter(_rootFrame));
        }
    }
}

namespace MvvmCross.Platforms.WinUi.Presenters
{
    /// <summary>Shows a view by navigating the root frame to it.</summary>
    public class MvxWindowsViewPresenter : IMvxViewPresenter
    {
        private readonly Frame _rootFrame;

        public MvxWindowsViewPresenter(Frame rootFrame) => _rootFrame = rootFrame;

        /// <remarks>
        ///     The view-model type travels as the navigation parameter (a string, so the frame's navigation state
        ///     stays serializable); the page loads its view model from it (<see cref="Views.MvxWindowsPage"/>).
        /// </remarks>
        public Task<bool> Show(Type viewType, Type viewModelType)
            => Task.FromResult(_rootFrame.Navigate(viewType, viewModelType.AssemblyQualifiedName));
    }
}

namespace MvvmCross.Platforms.WinUi.Presenters.Attributes
{
    /// <summary>
    ///     Marks a page as shown in the root frame, the only presentation there is here, so nothing reads it;
    ///     it gives the namespace that WinUIApplication.cs imports something to hold.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MvxPagePresentationAttribute : Attribute { }
}

namespace MvvmCross.Platforms.WinUi.Views
{
    public abstract class MvxApplication : Application
    {
        /// <summary>The frame that views are shown in.</summary>
        protected Frame RootFrame { get; set; } = null!;

        public Window MainWindow { get; protected set; } = null!;

        protected virtual Window CreateWindow() => new Window();

        /// <summary>Creates the window when there is none and returns its content frame, setting one when the content is not a frame.</summary>
        protected virtual Frame InitializeFrame(string? arguments)
        {
            MainWindow ??= CreateWindow();
            if (MainWindow.Content is not Frame frame)
                MainWindow.Content = frame = new Frame();
            return frame;
        }
    }

    /// <summary>
    ///     On launch: creates the window and root frame, runs the setup (container, logging, framework services,
    ///     <c>app.Initialize()</c>), then the app start (<c>app.Startup()</c> and the first view model in the root frame).
    ///     Activating the window is left to the derived app.
    /// </summary>
    public class MvxApplication<TMvxWinUiSetup, TApplication> : MvxApplication
        where TMvxWinUiSetup : MvxWindowsSetup<TApplication>, new()
        where TApplication : class, IMvxApplication, new()
    {
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            base.OnLaunched(args);

            RootFrame = InitializeFrame(args.Arguments);

            var setup = new TMvxWinUiSetup();
            setup.PlatformInitialize(RootFrame);
            setup.Initialize();

            if (Mvx.IoCProvider!.Resolve<IMvxAppStart>() is { } appStart)
                RunAppStart(appStart);
        }

        // Startup() and the first navigation complete synchronously on the UI thread, so the container and the
        // first page are ready when OnLaunched returns; a failure is raised through Application.UnhandledException.
        private static async void RunAppStart(IMvxAppStart appStart) => await appStart.StartAsync();
    }

    /// <summary>A page whose view model is loaded through the app's view-model locator when it is navigated to.</summary>
    public class MvxWindowsPage : Page
    {
        private IMvxViewModel? _viewModel;

        /// <summary>The page's view model; setting it also sets <see cref="FrameworkElement.DataContext"/>.</summary>
        public IMvxViewModel? ViewModel
        {
            get => _viewModel;
            set
            {
                _viewModel = value;
                DataContext = value;
            }
        }

        /// <summary>Loads the view model named by the navigation parameter unless the (cached) page already has one.</summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            if (ViewModel is null && e.Parameter is string viewModelTypeName && Type.GetType(viewModelTypeName) is { } viewModelType)
                ViewModel = Mvx.IoCProvider!.Resolve<IMvxViewModelLocator>()!.Load(viewModelType, null, null);
        }
    }
}
