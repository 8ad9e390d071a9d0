using MvvmCross.Commands;

namespace MvxAdapter.Mvvm;

/// <summary>
///     非同期デリゲートコマンドの非ジェネリック実装。
///     <see cref="MvxAsyncCommand"/> をラップし，パラメータなし UI 操作に使用する。
/// </summary>
public class AsyncDelegateCommand : MvxAsyncCommand
{
    /// <param name="execute">実行する非同期アクション</param>
    public AsyncDelegateCommand(Func<Task> execute) : base(execute) { }

    /// <param name="execute">実行する非同期アクション</param>
    /// <param name="canExecute">実行可否を判定する関数</param>
    public AsyncDelegateCommand(Func<Task> execute, Func<bool> canExecute) : base(execute, canExecute) { }

    /// <param name="execute">実行する非同期アクション（キャンセルトークン付き）</param>
    public AsyncDelegateCommand(Func<CancellationToken, Task> execute) : base(execute) { }

    /// <param name="execute">実行する非同期アクション（キャンセルトークン付き）</param>
    /// <param name="canExecute">実行可否を判定する関数</param>
    public AsyncDelegateCommand(Func<CancellationToken, Task> execute, Func<bool> canExecute) : base(execute, canExecute) { }

    /// <param name="execute">実行する非同期アクション</param>
    /// <param name="allowConcurrentExecutions">並列実行を許可する場合は true</param>
    public AsyncDelegateCommand(Func<Task> execute, bool allowConcurrentExecutions) : base(execute, null, allowConcurrentExecutions) { }

    /// <param name="execute">実行する非同期アクション（キャンセルトークン付き）</param>
    /// <param name="allowConcurrentExecutions">並列実行を許可する場合は true</param>
    public AsyncDelegateCommand(Func<CancellationToken, Task> execute, bool allowConcurrentExecutions) : base(execute, null, allowConcurrentExecutions) { }
}
