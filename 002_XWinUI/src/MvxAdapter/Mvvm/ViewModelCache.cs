namespace MvxAdapter.Mvvm;

/// <summary>
/// ViewModelLocator 経由の遷移において ViewModel インスタンスを再利用するためのキャッシュです。
/// </summary>
public interface IViewModelCache
{
    /// <summary>
    /// ViewModel をその型をキーとしてキャッシュする。
    /// </summary>
    /// <param name="viewModel">キャッシュする ViewModel</param>
    void Cache(object viewModel);

    /// <summary>
    /// 型をナビゲーション履歴に記録し，その型に対してキャッシュ済みのインスタンスを返す。無ければ null。
    /// </summary>
    object? Acquire(Type viewModelType);

    /// <summary>ナビゲーション履歴に残っていなければ，キャッシュから除去する。</summary>
    void Remove(Type viewModelType);

    /// <summary>ナビゲーション履歴から型を 1 件除去する。</summary>
    void RemoveNavHistory(Type viewModelType);
}

/// <summary>
/// <see cref="IViewModelCache"/> の既定実装です。
/// </summary>
public class ViewModelCache : IViewModelCache
{
    /// <summary>
    /// One instance per type: caching a second instance of the same type replaces the first.
    /// </summary>
    private readonly Dictionary<Type, object> _viewModels = new();
    private readonly List<Type> _navigationHistory = new();

    /// <inheritdoc />
    public void Cache(object viewModel) => _viewModels[viewModel.GetType()] = viewModel;

    /// <inheritdoc />
    public object? Acquire(Type viewModelType)
    {
        // Appended on every call, hit or miss, so the history holds one entry per navigation,
        // duplicates included.
        _navigationHistory.Add(viewModelType);
        return _viewModels.TryGetValue(viewModelType, out var viewModel) ? viewModel : null;
    }

    /// <inheritdoc />
    public void Remove(Type viewModelType)
    {
        // Example: A, B, A gives history [A, B, A]. Going back from the second A removes one A,
        // leaving [B, A], so A stays cached.
        if (!_navigationHistory.Contains(viewModelType))
            _viewModels.Remove(viewModelType);
    }

    /// <inheritdoc />
    public void RemoveNavHistory(Type viewModelType)
    {
        // List.Remove drops only the first occurrence of the type.
        _navigationHistory.Remove(viewModelType);
    }
}
