/*
 * Keeps an ordered list of view messages with at most one entry per key. Views see it through a
 * read-only observable wrapper over the private list.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace MvxAdapter.Mvvm;

/// <summary>
///     共通の ViewModel が返却するメッセージの集合。
///     <para>
///         <see cref="ViewMessage"/> を一つの順序付き集合として扱う。View はこの集合の
///         <see cref="Items"/> 変更通知だけを購読すればよい。
///     </para>
/// </summary>
public sealed class ViewMessageCollection
{
    private readonly ObservableCollection<ViewMessage> _items = new();

    public ViewMessageCollection()
    {
        Items = new ReadOnlyObservableCollection<ViewMessage>(_items);
    }

    /// <summary>View がバインドするメッセージ集合（読み取り専用ビュー）。</summary>
    public ReadOnlyObservableCollection<ViewMessage> Items { get; }

    /// <summary>
    ///     メッセージを設定する。同一 <paramref name="key"/> が既にあればその位置で内容を置き換え，
    ///     無ければ集合の <b>先頭</b> に追加する。
    /// </summary>
    public void Set(string key, string message, MessageSeverity severity, string? actionContent = null,
        ICommand? actionCommand = null)
    {
        var msg = new ViewMessage(key, message, severity, actionContent, actionCommand);
        // Linear search with ordinal key comparison. Replacing in place keeps the message's
        // position, while a new key goes to the front: [a, b] followed by Set("c") gives [c, a,
        // b], and then Set("a") gives [c, a', b].
        for (int i = 0; i < _items.Count; i++)
        {
            if (_items[i].Key == key)
            {
                _items[i] = msg;
                return;
            }
        }
        _items.Insert(0, msg);
    }

    /// <summary>指定キーのメッセージを除去する。見つからなければ何もしない。</summary>
    public void Remove(string key)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            // Only the first match is removed, which is enough because Set never adds a second
            // entry with the same key.
            if (_items[i].Key == key)
            {
                _items.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>すべてのメッセージを除去する。</summary>
    public void Clear() => _items.Clear();
}
