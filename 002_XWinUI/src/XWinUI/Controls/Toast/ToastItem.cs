using System.Windows.Input;
using MvxAdapter.Mvvm;

namespace XWinUI.Controls;

/// <summary>
/// One toast on screen. A class with reference identity: <see cref="Count"/> changes while the
/// toast is shown, and the toast service keys its timers by the item.
/// </summary>
public sealed class ToastItem : BindableBase
{
    private int _count = 1;

    public ToastItem(string message, string? title, ToastSeverity severity, TimeSpan? duration, string? key)
    {
        Message = message;
        Title = title;
        Severity = severity;
        Duration = duration;
        Key = key;
    }

    public string Message { get; }

    public string? Title { get; }

    public ToastSeverity Severity { get; }

    /// <summary>How long the toast stays; <see langword="null"/> when it stays until dismissed.</summary>
    public TimeSpan? Duration { get; }

    public string? Key { get; }

    /// <summary>How many identical toasts this one stands for.</summary>
    public int Count
    {
        get => _count;
        set => SetProperty(ref _count, value);
    }

    public ICommand? DismissCommand { get; set; }
}
