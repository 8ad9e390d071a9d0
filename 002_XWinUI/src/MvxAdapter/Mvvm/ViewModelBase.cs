/*
 * Base view model that ties each screen visit to its own cancellation token, runs one-time
 * initialization on the first visit, and keeps a keyed message list for the view. BaseViewPage
 * calls OnNavigatedTo and OnNavigatedFrom. Each visit token is linked to the lifetime source, so
 * disposing the view model also cancels running visit work. Initialization failures and exceptions
 * inside SafeFireAsync are logged instead of thrown, and a failed initialization also shows an
 * error message. Dispose takes effect once and shuts down both token sources.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using MvvmCross.ViewModels;
using MvxAdapter.Common;
using MvxAdapter.Navigation;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace MvxAdapter.Mvvm;

/// <summary>
///     共通の ViewModel 基底クラス。
///     <list type="bullet">
///       <item><description>メッセージ表示：<see cref="Messages"/> / <see cref="HasMessages"/></description></item>
///       <item><description>ライフサイクル：<see cref="IDisposable"/>／<see cref="Dispose"/></description></item>
///       <item><description>非同期例外の隔離：<see cref="SafeFireAsync"/></description></item>
///     </list>
/// </summary>
public abstract class ViewModelBase : MvxViewModel<object>, INavigation, IBackButtonBehavior, IKeyboardAccelerator, IDisposable
{
    /// <summary>
    ///     ViewModel の生存期間全体のキャンセル源。<see cref="Dispose"/> でキャンセルされる。
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Null outside a visit; it is created in OnNavigatedTo and cancelled and disposed in
    /// OnNavigatedFrom or Dispose.
    /// </summary>
    private CancellationTokenSource? _visitCts;
    private readonly ViewMessageCollection _messages = new();
    /// <summary>
    /// _isInitialized is set only after InitializeAsync completes. _isInitializing stops a second
    /// start when a new visit begins before the first initialization has finished.
    /// </summary>
    private bool _isInitialized;
    private bool _isInitializing;
    private string _workflowState = string.Empty;
    private DelegateCommand<ViewMessage>? _dismissMessageCommand;

    protected ViewModelBase(ILoggerFactory loggerFactory)
    {
        // 実際の派生型をカテゴリとした Logger を生成する。
        Logger = loggerFactory.CreateLogger(GetType());
    }

    public bool IsDisposed { get; protected set; }

    protected ILogger Logger { get; }

    protected CancellationToken LifetimeToken => _lifetime.Token;

    /// <summary>
    /// Outside a visit this falls back to the lifetime token, so work started then is cancelled
    /// only by Dispose.
    /// </summary>
    protected CancellationToken VisitToken => _visitCts?.Token ?? _lifetime.Token;

    public object? Parameter { get; set; }

    /// <summary>View がバインドするメッセージ集合。</summary>
    public ReadOnlyObservableCollection<ViewMessage> Messages => _messages.Items;

    /// <summary>メッセージが 1 件以上あるか。</summary>
    public bool HasMessages => Messages.Count > 0;

    /// <summary>
    ///     メッセージを設定する（同一キーがあれば置き換える）。
    /// </summary>
    protected void SetMessage(string key, string message, MessageSeverity severity = MessageSeverity.Error,
        string? actionContent = null, ICommand? actionCommand = null)
    {
        // HasMessages is derived from the collection count and raises no notification of its own,
        // so every mutation raises it explicitly.
        _messages.Set(key, message, severity, actionContent, actionCommand);
        RaisePropertyChanged(nameof(HasMessages));
    }

    /// <summary>指定キーのメッセージを除去する。</summary>
    protected void ClearMessage(string key)
    {
        _messages.Remove(key);
        RaisePropertyChanged(nameof(HasMessages));
    }

    /// <summary>すべてのメッセージを除去する（遷移終了時などの明示リセット）。</summary>
    protected void ClearAllMessages()
    {
        _messages.Clear();
        RaisePropertyChanged(nameof(HasMessages));
    }

    /// <summary>
    ///     引数のメッセージを除去するコマンド。
    /// </summary>
    public DelegateCommand<ViewMessage> DismissMessageCommand =>
        _dismissMessageCommand ??= new DelegateCommand<ViewMessage>(m =>
        {
            // A null argument is ignored rather than looked up.
            if (m is not null) ClearMessage(m.Key);
        });

    /// <summary>
    /// 画面のワークフロー状態。派生クラスからのみ設定する。
    /// </summary>
    public string WorkflowState
    {
        get => _workflowState;
        protected set => SetProperty(ref _workflowState, value);
    }

    /// <summary>派生VM が実行中表示を駆動する場合に上書きする。既定値は false。</summary>
    public virtual bool IsBusy => false;

    /// <summary><see cref="IsBusy"/> の変更を通知する。</summary>
    protected void RaiseBusyStateChanged() => RaisePropertyChanged(nameof(IsBusy));

    // ==============================================================
    // INavigation — 訪問ごとのキャンセル管理と派生フック
    // ==============================================================

    /// <summary>
    ///     View の OnNavigatedTo から呼び出される。
    ///     <see cref="VisitToken"/> を新規に採番して派生クラスのフックを呼び，初回のみ初期化を開始する。
    /// </summary>
    public void OnNavigatedTo(NavigationMode navigationMode, object? parameter)
    {
        if (IsDisposed) return;                            // 破棄後は何もしない

        // Because this source is linked to the lifetime source, both OnNavigatedFrom and Dispose
        // cancel the token.
        _visitCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        OnEntered(navigationMode, parameter, VisitToken);
        // The returned task is discarded because InitOnceAsync catches all its exceptions. It
        // starts after OnEntered, so the hook sees the fresh visit token first.
        _ = InitOnceAsync();
    }

    /// <summary>View の OnNavigatedFrom から呼ばれる。訪問を終了し，訪問トークンをキャンセルする。</summary>
    public void OnNavigatedFrom(NavigationMode navigationMode, object? parameter)
    {
        // OnLeft runs before cancellation, so derived code still sees a live VisitToken while
        // leaving.
        OnLeft();
        _visitCts?.Cancel();
        _visitCts?.Dispose();
        _visitCts = null;
    }

    /// <summary>画面に入ったときのフック。(必要に応じて override)</summary>
    protected virtual void OnEntered(NavigationMode navigationMode, object? parameter, CancellationToken visitToken) { }

    /// <summary>画面から離れたときのフック。(必要に応じて override)</summary>
    protected virtual void OnLeft() { }

    /// <summary>初回表示時の初期化。(必要に応じて override)</summary>
    protected virtual Task InitializeAsync(CancellationToken token) => Task.CompletedTask;

    /// <summary>初期化を一度だけ実行する。キャンセル時は次回の訪問で再試行する。</summary>
    private async Task InitOnceAsync()
    {
        if (IsDisposed || _isInitialized || _isInitializing) return;

        _isInitializing = true;
        try
        {
            // The token is read when initialization starts. If the visit ends and InitializeAsync
            // throws OperationCanceledException, _isInitialized stays false and the next
            // OnNavigatedTo tries again.
            await InitializeAsync(VisitToken);
            _isInitialized = true;
        }
        catch (OperationCanceledException)
        {
            // キャンセルは失敗として扱わない
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError(ex, "Initialization failed for {ViewModel}", GetType().Name);

            // Uses the default Error severity under the key "initialize", so repeated failures
            // replace one message instead of stacking.
            SetMessage("initialize", "This screen could not be initialized.");
        }
        finally
        {
            _isInitializing = false;
        }
    }

    /// <summary>
    /// Left empty because the parameter reaches the view model through Parameter, which
    /// WxViewModelLocator sets after Load.
    /// </summary>
    public override void Prepare(object parameter) { }

    public virtual void OnAcceleratorKeyActivated(KeyRoutedEventArgs args) { }

    /// <summary>戻る操作の要求。処理した場合は true を返す。</summary>
    public virtual bool OnBackRequested() => false;

    // ==============================================================
    // IDisposable
    // ==============================================================
    public void Dispose()
    {
        // The flag is set before any teardown, so a re-entrant Dispose from OnDisposing returns at
        // once.
        if (IsDisposed) return;
        IsDisposed = true;

        // OnDisposing runs while both tokens are still live. The visit source is cancelled before
        // the lifetime source, and then each is disposed.
        OnDisposing();
        _visitCts?.Cancel();
        _visitCts?.Dispose();
        _visitCts = null;
        _lifetime.Cancel();
        _lifetime.Dispose();

        GC.SuppressFinalize(this);
    }

    protected virtual void OnDisposing() { }

    /// <summary>
    /// 非同期処理を実行し，例外を隔離する。
    /// バックグラウンドタスクの例外をログに記録し，未処理例外の伝播を防ぐ。
    /// </summary>
    protected async Task SafeFireAsync(Func<Task> action, string operationName)
    {
        // After Dispose the action is not run at all.
        if (IsDisposed) return;

        try
        {
            // Cancellation is logged at Debug and other failures at Error. Neither is rethrown, so
            // callers can discard the returned task.
            await action();
        }
        catch (OperationCanceledException ex)
        {
            // キャンセルは正常終了として Debug レベルで記録する
            Logger.LogDebug("{Operation} was canceled: {Reason}", operationName, ex.Message);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{Operation} failed", operationName);
        }
    }
}
