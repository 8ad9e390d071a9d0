// Stand-in for MvvmCross's view-model layer (MvvmCross.ViewModels, MvvmCross.Exceptions,
// MvvmCross.Navigation.EventArguments): the core application with its app start and view-model locator,
// INotifyPropertyChanged base, view models, name mapping, and the exception wrapper.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MvvmCross.Exceptions;
using MvvmCross.IoC;
using MvvmCross.Navigation;
using MvvmCross.Navigation.EventArguments;

namespace MvvmCross.ViewModels
{
    public interface IMvxApplication
    {
        void Initialize();

        Task Startup();

        IMvxViewModelLocator FindViewModelLocator();
    }

    public abstract class MvxApplication : IMvxApplication
    {
        /// <summary>Registers the app's services; called by the setup once the framework services are in the container.</summary>
        public virtual void Initialize() { }

        /// <summary>Runs on app start, before the first view model is shown.</summary>
        public virtual Task Startup() => Task.CompletedTask;

        public virtual void Reset() { }

        public IMvxViewModelLocator FindViewModelLocator() => CreateDefaultViewModelLocator();

        protected virtual IMvxViewModelLocator CreateDefaultViewModelLocator() => new MvxDefaultViewModelLocator();

        /// <summary>Makes <typeparamref name="TViewModel"/> the view model shown when the app starts.</summary>
        protected void RegisterAppStart<TViewModel>() where TViewModel : IMvxViewModel
            => Mvx.IoCProvider!.LazyConstructAndRegisterSingleton<IMvxAppStart, MvxAppStart<TViewModel>>();
    }

    public interface IMvxAppStart
    {
        Task StartAsync();
    }

    /// <summary>Runs <see cref="IMvxApplication.Startup"/>, then navigates to <typeparamref name="TViewModel"/>.</summary>
    public class MvxAppStart<TViewModel> : IMvxAppStart where TViewModel : IMvxViewModel
    {
        private readonly IMvxApplication _application;
        private readonly IMvxNavigationService _navigationService;

        public MvxAppStart(IMvxApplication application, IMvxNavigationService navigationService)
        {
            _application = application;
            _navigationService = navigationService;
        }

        public async Task StartAsync()
        {
            await _application.Startup();
            if (!await _navigationService.Navigate(typeof(TViewModel)))
                throw new MvxException($"The app-start view model {typeof(TViewModel).Name} could not be shown.");
        }
    }

    public interface IMvxBundle { }

    public interface IMvxViewModelLocator
    {
        IMvxViewModel Load(Type viewModelType, IMvxBundle? parameterValues, IMvxBundle? savedState,
            IMvxNavigateEventArgs? navigationArgs = null);
    }

    /// <summary>Builds view models by constructor injection from <see cref="Mvx.IoCProvider"/> and runs their lifecycle.</summary>
    public class MvxDefaultViewModelLocator : IMvxViewModelLocator
    {
        public virtual IMvxViewModel Load(Type viewModelType, IMvxBundle? parameterValues, IMvxBundle? savedState,
            IMvxNavigateEventArgs? navigationArgs = null)
        {
            var viewModel = (IMvxViewModel)Mvx.IoCProvider!.IoCConstruct(viewModelType);
            RunViewModelLifecycle(viewModel, parameterValues, savedState, navigationArgs);
            return viewModel;
        }

        public virtual IMvxViewModel<TParameter> Load<TParameter>(Type viewModelType, TParameter param,
            IMvxBundle? parameterValues, IMvxBundle? savedState, IMvxNavigateEventArgs? navigationArgs = null)
        {
            var viewModel = (IMvxViewModel<TParameter>)Mvx.IoCProvider!.IoCConstruct(viewModelType);
            RunViewModelLifecycle(viewModel, param, parameterValues, savedState, navigationArgs);
            return viewModel;
        }

        protected void RunViewModelLifecycle(IMvxViewModel viewModel, IMvxBundle? parameterValues, IMvxBundle? savedState,
            IMvxNavigateEventArgs? navigationArgs)
            => viewModel.Prepare();

        protected void RunViewModelLifecycle<TParameter>(IMvxViewModel<TParameter> viewModel, TParameter param,
            IMvxBundle? parameterValues, IMvxBundle? savedState, IMvxNavigateEventArgs? navigationArgs)
        {
            viewModel.Prepare();
            viewModel.Prepare(param);
        }
    }

    public interface IMvxNameMapping
    {
        string Map(string inputName);
    }

    /// <summary>Maps a view name to its view-model name: the first matching postfix is replaced by "ViewModel" ("MainView" → "MainViewModel").</summary>
    public class MvxPostfixAwareViewToViewModelNameMapping : IMvxNameMapping
    {
        private readonly string[] _postfixes;

        public MvxPostfixAwareViewToViewModelNameMapping(params string[] postfixes) => _postfixes = postfixes;

        public string Map(string inputName)
        {
            foreach (var postfix in _postfixes)
            {
                if (inputName.Length > postfix.Length && inputName.EndsWith(postfix, StringComparison.Ordinal))
                    return inputName[..^postfix.Length] + "ViewModel";
            }
            return inputName + "ViewModel";
        }
    }

    public abstract class MvxNotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Raises <see cref="PropertyChanged"/> synchronously on the calling thread.</summary>
        public virtual Task RaisePropertyChanged([CallerMemberName] string? whichProperty = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(whichProperty));
            return Task.CompletedTask;
        }

        /// <summary>Stores <paramref name="value"/> and raises the change; false when it equals the stored value.</summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }

    public interface IMvxViewModel
    {
        void Prepare();
    }

    public interface IMvxViewModel<TParameter> : IMvxViewModel
    {
        void Prepare(TParameter parameter);
    }

    public abstract class MvxViewModel : MvxNotifyPropertyChanged, IMvxViewModel
    {
        public virtual void Prepare() { }
    }

    public abstract class MvxViewModel<TParameter> : MvxViewModel, IMvxViewModel<TParameter>
    {
        public abstract void Prepare(TParameter parameter);
    }
}

namespace MvvmCross.Navigation.EventArguments
{
    /// <summary>The navigation that loads a view model (passed through the locator's Load).</summary>
    public interface IMvxNavigateEventArgs { }
}

namespace MvvmCross.Exceptions
{
    public class MvxException : Exception
    {
        public MvxException(string message, Exception? innerException = null) : base(message, innerException) { }
    }

    public static class MvxExceptionExtensions
    {
        /// <summary>Wraps <paramref name="exception"/> in an <see cref="MvxException"/> with a formatted message.</summary>
        public static Exception MvxWrap(this Exception exception, string messageFormat, params object?[] formatArguments)
            => new MvxException(string.Format(messageFormat, formatArguments), exception);
    }
}
