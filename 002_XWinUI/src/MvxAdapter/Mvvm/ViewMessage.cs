using System.Windows.Input;

namespace MvxAdapter.Mvvm;

/// <summary>
///     共通 ViewModel が View へ渡すメッセージ。
///     <para>
///         Key / Message / Severity を一つの不変な値（record）にまとめる。
///         View 側の受領・差し替えは値の置換として扱える。
///     </para>
/// </summary>
/// <param name="Key">メッセージの識別キー。<see cref="ViewMessageCollection.Set"/> の既存判定に使う。</param>
/// <param name="Message">表示する本文。</param>
/// <param name="Severity">重大度。</param>
/// <param name="ActionContent">
///     メッセージアクション（ボタン等）に使う Content。null ならデフォルト表示。
/// </param>
/// <param name="ActionCommand">
///     メッセージアクションのコマンド。null ならデフォルト動作。
/// </param>
public sealed record ViewMessage(
    string Key,
    string Message,
    MessageSeverity Severity,
    string? ActionContent = null,
    ICommand? ActionCommand = null);
