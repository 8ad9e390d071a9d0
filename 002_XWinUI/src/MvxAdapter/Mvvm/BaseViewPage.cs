/*
 * Bridges WinUI page navigation events to a view model that implements INavigation. On back
 * navigation it also releases that view model from the shared IViewModelCache. Each event forwards
 * the navigation mode together with the view model's own stored Parameter, not the Frame's
 * navigation argument. Back navigation always drops one history entry for the view-model type.
 * Only when the page itself is not cached is the view model also removed from the cache, disposed
 * and detached from the page.
 */
using MvvmCross;
using MvvmCross.Platforms.WinUi.Views;
using MvxAdapter.Navigation;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Navigation;
using XWinUI.Platform;

namespace MvxAdapter.Mvvm;

/// <summary>
///     WinUI 3 の View（XAML）に INavigation 連携を載せた共通基底クラス。
///     <see cref="ViewModelBase"/> と対になり，NavigationMode を INavigation ライフサイクルへ橋渡しし，
///     戻り（Back）時には ViewModel のキャッシュエントリを解放する。
/// </summary>
public abstract class BaseViewPage : MvxWindowsPage
{
    /// <inheritdoc/>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (this.ViewModel is INavigation nav)
            nav.OnNavigatedTo(e.NavigationMode, nav.Parameter);
    }

    /// <inheritdoc/>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        if (this.ViewModel is INavigation nav)
            nav.OnNavigatedFrom(e.NavigationMode, nav.Parameter);

        // Release runs after the view model's OnNavigatedFrom hook, so the view model has already
        // cancelled its visit token before it is disposed.
        if (e.NavigationMode == NavigationMode.Back)
            ReleaseCachedViewModel();
    }

    /// <summary>
    /// ViewModel のキャッシュエントリを解放する（戻り遷移時の唯一の解放パス）。
    /// </summary>
    private void ReleaseCachedViewModel()
    {
        var vm = this.ViewModel;
        if (vm == null) return;

        try
        {
            var cache = Mvx.IoCProvider!.GetSingleton<MvxAdapter.Mvvm.IViewModelCache>();
            Type vmType = vm.GetType();

            // VM のナビゲーション履歴から除外
            cache.RemoveNavHistory(vmType);

            // ページをキャッシュしない場合のみ ViewModel を破棄する。
            if (NavigationCacheMode == NavigationCacheMode.Disabled)
            {
                cache.Remove(vmType);
                (vm as IDisposable)?.Dispose();

                // Page からの参照を切り，ViewModel を回収可能にする。
                this.DataContext = null;
                this.ViewModel = null;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures are logged rather than thrown, so a cache or disposal error cannot break
            // the back navigation itself; OperationCanceledException is excluded by the filter and
            // still propagates.
            XWinUI.Platform.LoggerContext.CreateLogger(GetType())
                .LogError(ex, "Failed to release cached ViewModel on back navigation.");
        }
    }
}
