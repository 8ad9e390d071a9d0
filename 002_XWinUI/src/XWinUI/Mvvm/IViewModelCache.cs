using System;

namespace MvxAdapter.Mvvm;

public interface IViewModelCache
{
    void Cache(object viewModel);
    object Acquire(Type viewModelType);
    void Remove(Type viewModelType);
    void RemoveNavHistory(Type viewModelType);
}
