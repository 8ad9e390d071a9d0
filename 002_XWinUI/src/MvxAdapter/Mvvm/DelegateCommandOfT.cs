using MvvmCross.Commands;

namespace MvxAdapter.Mvvm;

/// <summary>
///     同期デリゲートコマンドの型付き実装。
///     <see cref="MvxCommand{T}"/> のボイラープレートを削減し，引数付き UI 操作に使用する。
/// </summary>
/// <typeparam name="T">コマンド引数の型</typeparam>
public class DelegateCommand<T> : MvxCommand<T>
{
    /// <param name="execute">コマンド実行時に呼ばれるアクション</param>
    public DelegateCommand(Action<T> execute) : base(execute) { }

    /// <param name="execute">コマンド実行時に呼ばれるアクション</param>
    /// <param name="canExecute">実行可否を判定する関数</param>
    public DelegateCommand(Action<T> execute, Func<T, bool> canExecute) : base(execute, canExecute) { }
}
