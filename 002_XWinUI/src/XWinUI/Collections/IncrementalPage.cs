namespace XWinUI.Collections;

/// <summary>
/// The result of loading a single increment: the items that were loaded and whether more are available.
/// </summary>
/// <typeparam name="TItem">The type of the loaded items.</typeparam>
/// <param name="Items">The items loaded by this increment, possibly empty.</param>
/// <param name="HasMore">Whether more items are available after this page.</param>
/// <param name="Continuation">
/// An opaque value passed to the <see cref="IIncrementalSource{TItem}"/> when requesting the next
/// increment. May be <see langword="null"/> for sources that are not paginated.
/// </param>
public readonly record struct IncrementalPage<TItem>(
    IReadOnlyList<TItem> Items,
    bool HasMore,
    object? Continuation = null);
