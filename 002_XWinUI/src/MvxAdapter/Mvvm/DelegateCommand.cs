using MvvmCross.Commands;

namespace MvxAdapter.Mvvm;

/// <summary>
///     同期デリゲートコマンドの非ジェネリック実装。
///     <see cref="MvxCommand"/> のボイラープレートを削減し，型付き View への Command バインドに使用する。
/// </summary>
public class DelegateCommand : MvxCommand
{
    /// <param name="execute">コマンド実行時に呼ばれるアクション</param>
    public DelegateCommand(Action execute) : base(execute) { }

    /// <param name="execute">コマンド実行時に呼ばれるアクション</param>
    /// <param name="canExecute">実行可否を判定する関数</param>
    public DelegateCommand(Action execute, Func<bool> canExecute) : base(execute, canExecute) { }
}
