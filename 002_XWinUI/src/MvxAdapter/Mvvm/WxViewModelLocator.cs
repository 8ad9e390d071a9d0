/*
 * Extends MvvmCross's default view-model loading with per-type reuse backed by the IViewModelCache
 * singleton. Both Load overloads go through Resolve. A cached instance of the requested type has
 * the base lifecycle run on it again; otherwise the base loader creates a new instance, which is
 * then cached. Afterwards the navigation parameter is stored on INavigation view models, and
 * failures other than cancellation are wrapped with the type name.
 */
using MvvmCross;
using MvvmCross.Exceptions;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.ViewModels;
using MvxAdapter.Navigation;

namespace MvxAdapter.Mvvm;

/// <summary>
/// <see cref="IViewModelCache"/> にキャッシュ済みの ViewModel を再利用する ViewModelLocator。
/// </summary>
public class WxViewModelLocator : MvxDefaultViewModelLocator
{
    /// <inheritdoc />
    public override IMvxViewModel Load(Type viewModelType, IMvxBundle? parameterValues, IMvxBundle? savedState,
        IMvxNavigateEventArgs? navigationArgs)
    {
        try
        {
            var viewModel = Resolve<IMvxViewModel>(viewModelType,
                    () => base.Load(viewModelType, parameterValues, savedState, navigationArgs),
                    vm => RunViewModelLifecycle(vm, parameterValues, savedState, navigationArgs));
            // The parameterless overload stores null, so a reused instance does not keep the
            // parameter from an earlier navigation.
            StashNavigationParameter(viewModel, parameter: null);
            return viewModel;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw exception.MvxWrap("Problem creating viewModel of type {0}", viewModelType.Name);
        }
    }

    /// <inheritdoc />
    public override IMvxViewModel<TParameter> Load<TParameter>(Type viewModelType, TParameter param,
        IMvxBundle? parameterValues, IMvxBundle? savedState, IMvxNavigateEventArgs? navigationArgs)
    {
        try
        {
            var viewModel = Resolve<IMvxViewModel<TParameter>>(viewModelType,
                    () => base.Load(viewModelType, param, parameterValues, savedState, navigationArgs),
                    vm => RunViewModelLifecycle(vm, param, parameterValues, savedState, navigationArgs));

            StashNavigationParameter(viewModel, param);

            return viewModel;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw exception.MvxWrap("Problem creating viewModel of type {0}", viewModelType.Name);
        }
    }

    /// <summary>
    /// キャッシュに該当型のインスタンスがあればライフサイクルを再実行して返し，
    /// 無ければ生成してキャッシュする。
    /// </summary>
    private TViewModel Resolve<TViewModel>(
        Type viewModelType,
        Func<TViewModel> create,
        Action<TViewModel> onCacheHit) where TViewModel : class, IMvxViewModel
    {
        var cache = Mvx.IoCProvider!.GetSingleton<IViewModelCache>();

        // Acquire records the type in navigation history on every call, hit or miss, and
        // BaseViewPage removes one entry on back navigation. A cached entry that is not a
        // TViewModel counts as a miss and is replaced.
        if (cache.Acquire(viewModelType) is TViewModel cachedViewModel) // キャッシュ済みの vm かどうか
        {
            onCacheHit(cachedViewModel);
            return cachedViewModel;
        }

        var viewModel = create(); // 既定の Load で生成
        // Cached under its runtime type, replacing any earlier entry for that type.
        cache.Cache(viewModel);
        return viewModel;
    }

    /// <summary>
    /// ナビゲーションパラメータを ViewModel の <see cref="INavigation.Parameter"/> へ格納する。
    /// </summary>
    private static void StashNavigationParameter(IMvxViewModel viewModel, object? parameter)
    {
        if (viewModel is INavigation nav) nav.Parameter = parameter;
    }
}
