using MvvmCross.Commands;

namespace MvxAdapter.Mvvm;

/// <summary>
///     非同期デリゲートコマンドの型付き実装。
///     <see cref="MvxAsyncCommand{T}"/> をラップし，引数付き UI 操作に使用する。
/// </summary>
/// <typeparam name="T">コマンド引数の型</typeparam>
public class AsyncDelegateCommand<T> : MvxAsyncCommand<T>
{
    /// <param name="execute">実行する非同期アクション</param>
    public AsyncDelegateCommand(Func<T, Task> execute) : base(execute) { }

    /// <param name="execute">実行する非同期アクション</param>
    /// <param name="canExecute">実行可否を判定する関数</param>
    public AsyncDelegateCommand(Func<T, Task> execute, Func<T, bool> canExecute) : base(execute, canExecute) { }

    /// <param name="execute">実行する非同期アクション（キャンセルトークン付き）</param>
    public AsyncDelegateCommand(Func<T, CancellationToken, Task> execute) : base(execute) { }

    /// <param name="execute">実行する非同期アクション（キャンセルトークン付き）</param>
    /// <param name="canExecute">実行可否を判定する関数</param>
    public AsyncDelegateCommand(Func<T, CancellationToken, Task> execute, Func<T, bool> canExecute) : base(execute, canExecute) { }

    /// <param name="execute">実行する非同期アクション</param>
    /// <param name="allowConcurrentExecutions">並列実行を許可する場合は true</param>
    public AsyncDelegateCommand(Func<T, Task> execute, bool allowConcurrentExecutions) : base(execute, null, allowConcurrentExecutions) { }

    /// <param name="execute">実行する非同期アクション（キャンセルトークン付き）</param>
    /// <param name="allowConcurrentExecutions">並列実行を許可する場合は true</param>
    public AsyncDelegateCommand(Func<T, CancellationToken, Task> execute, bool allowConcurrentExecutions) : base(execute, null, allowConcurrentExecutions) { }
}
