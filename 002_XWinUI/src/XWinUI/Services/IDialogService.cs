using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using XWinUI.Controls;

namespace XWinUI.Services;

/// <summary>
/// Shows dialogs over a window's content.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Binds the service to the window content it should overlay.
    /// </summary>
    void Attach(XamlRoot xamlRoot);

    /// <summary>Shows a dialog built from the request, returning the dismissal outcome.</summary>
    Task<DialogOutcome> ShowAsync(DialogRequest request, CancellationToken cancellationToken = default);

    /// <summary>Asks for confirmation. Returns true when confirmed.</summary>
    Task<bool> ConfirmAsync(string message, string title = null, CancellationToken cancellationToken = default);

    /// <summary>Shows an informational message.</summary>
    Task AlertAsync(string message, string title = null, CancellationToken cancellationToken = default);
}
