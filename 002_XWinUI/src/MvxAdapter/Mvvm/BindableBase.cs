using MvvmCross.ViewModels;

namespace MvxAdapter.Mvvm;

/// <summary>
///     MVVM のバインド基底クラス。<see cref="MvxNotifyPropertyChanged"/> を継承する際に用いる。
/// </summary>
public class BindableBase : MvxNotifyPropertyChanged
{
}
