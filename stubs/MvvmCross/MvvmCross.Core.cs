// Stand-in for MvvmCross's platform-neutral core: the setup (MvvmCross.Core), the views container and
// presenter contract (MvvmCross.Views) and the navigation service (MvvmCross.Navigation). No WinUI types.
using System.Reflection;
using Microsoft.Extensions.Logging;
using MvvmCross.IoC;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Core
{
    /// <summary>Creates the container, the logging services, the app and the framework registrations, then lets the app register its own.</summary>
    public abstract class MvxSetup
    {
        private IMvxApplication _app = null!;

        protected abstract ILoggerProvider? CreateLogProvider();

        protected abstract ILoggerFactory? CreateLogFactory();

        protected abstract IMvxApplication CreateApp();

        protected virtual IMvxNameMapping? CreateViewToViewModelNaming() => new MvxPostfixAwareViewToViewModelNameMapping("View");

        /// <summary>The assemblies searched for views: the app's and the setup's.</summary>
        protected IEnumerable<Assembly> ViewAssemblies => new[] { _app.GetType().Assembly, GetType().Assembly }.Distinct();

        public void Initialize()
        {
            var ioc = MvxIoCProvider.Initialize();
            _app = CreateApp();
            RegisterDefaultSetupDependencies(ioc);
            _app.Initialize();
        }

        /// <summary>Registers logging (ILoggerFactory and ILogger&lt;T&gt;), the app, its view-model locator and the navigation service.</summary>
        protected virtual void RegisterDefaultSetupDependencies(IMvxIoCProvider iocProvider)
        {
            if (CreateLogProvider() is { } logProvider)
                iocProvider.RegisterSingleton(logProvider);
            if (CreateLogFactory() is { } logFactory)
            {
                iocProvider.RegisterSingleton(logFactory);
                iocProvider.RegisterType(typeof(ILogger<>), typeof(Logger<>));
            }

            iocProvider.RegisterSingleton(_app);
            iocProvider.LazyConstructAndRegisterSingleton<IMvxViewModelLocator>(_app.FindViewModelLocator);
            iocProvider.LazyConstructAndRegisterSingleton<IMvxNavigationService, MvxNavigationService>();
        }
    }
}

namespace MvvmCross.Views
{
    public interface IMvxViewsContainer
    {
        /// <summary>The view type shown for <paramref name="viewModelType"/>, or null when there is none.</summary>
        Type? GetViewType(Type viewModelType);
    }

    /// <summary>Finds the view for a view model by name: the view whose mapped name equals the view model's type name.</summary>
    public class MvxViewsContainer : IMvxViewsContainer
    {
        private readonly IMvxNameMapping _nameMapping;
        private readonly Type _viewBaseType;
        private readonly IReadOnlyList<Assembly> _viewAssemblies;
        private readonly Dictionary<Type, Type?> _viewTypes = new();

        public MvxViewsContainer(IMvxNameMapping nameMapping, Type viewBaseType, IEnumerable<Assembly> viewAssemblies)
        {
            _nameMapping = nameMapping;
            _viewBaseType = viewBaseType;
            _viewAssemblies = viewAssemblies.ToList();
        }

        public Type? GetViewType(Type viewModelType)
        {
            lock (_viewTypes)
            {
                if (!_viewTypes.TryGetValue(viewModelType, out var viewType))
                {
                    viewType = _viewAssemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t =>
                        t.IsClass && !t.IsAbstract && _viewBaseType.IsAssignableFrom(t) && _nameMapping.Map(t.Name) == viewModelType.Name);
                    _viewTypes[viewModelType] = viewType;
                }
                return viewType;
            }
        }
    }

    public interface IMvxViewPresenter
    {
        /// <summary>Shows <paramref name="viewType"/>, whose view model is of <paramref name="viewModelType"/>; false when it could not be shown.</summary>
        Task<bool> Show(Type viewType, Type viewModelType);
    }
}

namespace MvvmCross.Navigation
{
    public interface IMvxNavigationService
    {
        Task<bool> Navigate(Type viewModelType, IMvxBundle? presentationBundle = null, CancellationToken cancellationToken = default);
    }

    public class MvxNavigationService : IMvxNavigationService
    {
        private readonly IMvxViewsContainer _viewsContainer;
        private readonly IMvxViewPresenter _viewPresenter;

        public MvxNavigationService(IMvxViewsContainer viewsContainer, IMvxViewPresenter viewPresenter)
        {
            _viewsContainer = viewsContainer;
            _viewPresenter = viewPresenter;
        }

        /// <summary>Shows the view mapped to <paramref name="viewModelType"/>; false when no view maps to it or it could not be shown.</summary>
        public Task<bool> Navigate(Type viewModelType, IMvxBundle? presentationBundle = null, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return _viewsContainer.GetViewType(viewModelType) is { } viewType
                ? _viewPresenter.Show(viewType, viewModelType)
                : Task.FromResult(false);
        }
    }
}

namespace MvvmCross.Binding.Bindings.SourceSteps
{
    /// <summary>
    ///     Nothing here binds through MvvmCross (the views use x:Bind); this type only gives the namespace that
    ///     001_Ralsaro/src/Program.cs imports something to hold.
    /// </summary>
    public interface IMvxSourceStep { }
}
