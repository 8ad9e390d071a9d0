/*
 * Shows modal WinUI dialogs for callers on any thread and returns which button closed each one,
 * plus the checkbox state. ShowAsync drops empty requests, then waits on a one-permit semaphore so
 * dialogs are shown one after another. It runs the rest on the UI thread through the dispatcher,
 * builds an XDialog from the request and maps its result. Attach must supply a XamlRoot first;
 * until then every request logs an error and yields Cancel. ConfirmAsync and AlertAsync are
 * shorthands with fixed buttons and severity.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using XWinUI.Controls;

using MUXC = Microsoft.UI.Xaml.Controls;

namespace XWinUI.Services;

/// <summary>
/// WinUI-backed <see cref="IDialogService"/>. Owns the host window's <see cref="XamlRoot"/>
/// and serializes its use of the single top-level dialog slot, so applications never
/// track XAML roots or collide with the <c>ContentDialog</c> queue themselves.
/// </summary>
public sealed class DialogService : IDialogService, IDisposable
{
    private readonly ILogger<DialogService> _logger;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// One permit, held for the whole time a dialog is open, so a second caller waits until the
    /// first dialog closes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Set by Attach and read once per dialog; while null, no dialog can be shown.
    /// </summary>
    private XamlRoot? _xamlRoot;

    /// <summary>
    /// Illustration sizing: the surface takes up to 95% of the window, capped at 1400 wide, and the
    /// image gets the surface size minus these chrome allowances.
    /// </summary>
    private const double IllustrationMaxSurfaceWidth = 1400;
    private const double IllustrationViewportFraction = 0.95;
    private const double IllustrationChromeWidth = 48;
    private const double IllustrationChromeHeight = 130;

    public DialogService(ILogger<DialogService> logger, IUiDispatcher dispatcher)
    {
        _logger = logger;
        _dispatcher = dispatcher;
    }

    /// <inheritdoc />
    public void Attach(XamlRoot xamlRoot) => _xamlRoot = xamlRoot;

    /// <inheritdoc />
    public async Task<bool> ConfirmAsync(string message, string? title = null, CancellationToken cancellationToken = default)
    {
        var outcome = await ShowAsync(new DialogRequest(message, title, DialogButtons.YesNo, DialogSeverity.Warning), cancellationToken);
        // Only the primary (Yes) button counts as consent; No, Cancel, a missing root or a display
        // failure all give false.
        return outcome.Result == DialogResult.Primary;
    }

    /// <inheritdoc />
    public Task AlertAsync(string message, string? title = null, CancellationToken cancellationToken = default) =>
        ShowAsync(new DialogRequest(message, title, DialogButtons.Ok, DialogSeverity.Info), cancellationToken);

    /// <inheritdoc />
    public async Task<DialogOutcome> ShowAsync(DialogRequest request, CancellationToken cancellationToken = default)
    {
        // && binds tighter than ||, so a request is dropped when it is null or when both message
        // and image path are blank; an image alone is enough.
        if (request is null || string.IsNullOrWhiteSpace(request.Message) && string.IsNullOrWhiteSpace(request.ImagePath))
        {
            return new DialogOutcome(DialogResult.Cancel, false);
        }

        // Serialize: only one top-level dialog window can be displayed at a time.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(true);
        // If WaitAsync is canceled it throws before this try, so no Release runs for a permit
        // never taken.
        try
        {
            return await ShowOnUiAsync(request, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<DialogOutcome> ShowOnUiAsync(DialogRequest request, CancellationToken cancellationToken)
    {
        if (_dispatcher.HasThreadAccess)
        {
            return await ShowCoreAsync(request, cancellationToken).ConfigureAwait(true);
        }

        // Starts as Cancel and is overwritten inside the posted callback, which carries the
        // UI-thread result back to this caller.
        DialogOutcome outcome = new(DialogResult.Cancel, false);
        await _dispatcher.PostAsync(async () =>
        {
            outcome = await ShowCoreAsync(request, cancellationToken).ConfigureAwait(true);
        }).ConfigureAwait(true);
        return outcome;
    }

    private async Task<DialogOutcome> ShowCoreAsync(DialogRequest request, CancellationToken cancellationToken)
    {
        // The token may have fired while waiting for the gate or the dispatcher.
        cancellationToken.ThrowIfCancellationRequested();
        // Local copy so a concurrent Attach cannot swap the root between the null check and its
        // use.
        var xamlRoot = _xamlRoot;
        if (xamlRoot is null)
        {
            _logger.LogError("Dialog requested before a XamlRoot was attached. Message: {Message}", request.Message);
            return new DialogOutcome(DialogResult.Cancel, false);
        }

        var dialog = new XDialog
        {
            XamlRoot = xamlRoot,
            Severity = request.Severity,
            TitleText = request.Title,
            Content = request.Message,
            Buttons = request.Buttons,
            CheckBoxText = request.CheckBoxText,
            IsCheckBoxChecked = request.IsCheckBoxChecked,
        };

        if (!string.IsNullOrWhiteSpace(request.ImagePath))
        {
            ApplyIllustration(dialog, request, xamlRoot);
        }

        if (!string.IsNullOrEmpty(request.PrimaryText))
        {
            dialog.PrimaryButtonText = request.PrimaryText;
        }

        // Custom texts apply only to buttons the chosen set has: secondary text for Yes/No sets,
        // cancel text for sets with a cancel button.
        if (!string.IsNullOrEmpty(request.SecondaryText) &&
            request.Buttons is DialogButtons.YesNo or DialogButtons.YesNoCancel)
        {
            dialog.SecondaryButtonText = request.SecondaryText;
        }

        if (!string.IsNullOrEmpty(request.CancelText) &&
            request.Buttons is DialogButtons.OkCancel or DialogButtons.YesNoCancel)
        {
            dialog.CloseButtonText = request.CancelText;
        }

        // Hides the open dialog from whichever thread cancels; disposing the registration after
        // the dialog ends stops later cancellations from touching it.
        using var registration = cancellationToken.Register(() =>
        {
            if (_dispatcher.HasThreadAccess)
            {
                dialog.Hide();
            }
            else
            {
                _dispatcher.Post(dialog.Hide);
            }
        });

        ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Failed to show dialog. Message: {Message}", request.Message);
            return new DialogOutcome(DialogResult.Cancel, false);
        }

        // A dialog hidden by cancellation returns normally, so this turns it into
        // OperationCanceledException rather than a Cancel outcome.
        cancellationToken.ThrowIfCancellationRequested();
        return new DialogOutcome(Map(result), dialog.IsCheckBoxChecked);
    }

    /// <summary>
    /// Sizes an <see cref="XDialog"/> for an illustration and fits the image inside it,
    /// optionally with a caption below.
    /// </summary>
    private static void ApplyIllustration(XDialog dialog, DialogRequest request, XamlRoot xamlRoot)
    {
        // Example: a 1000-wide window gives min(1400, 950) = 950, and a 2000-wide one gives 1400,
        // each raised to the default if smaller; height has no cap beyond 95%.
        dialog.SurfaceMaxWidth = Math.Max(XDialog.DefaultSurfaceMaxWidth, Math.Min(IllustrationMaxSurfaceWidth, xamlRoot.Size.Width * IllustrationViewportFraction));
        dialog.SurfaceMaxHeight = Math.Max(XDialog.DefaultSurfaceMaxHeight, xamlRoot.Size.Height * IllustrationViewportFraction);
        dialog.IsCheckBoxInline = true;

        // Uniform stretch keeps the aspect ratio within the bounds, so a 950-wide surface allows a
        // 902-wide image.
        var image = new Microsoft.UI.Xaml.Controls.Image
        {
            Source = new BitmapImage(new Uri(request.ImagePath!)),
            Stretch = Stretch.Uniform,
            MaxWidth = dialog.SurfaceMaxWidth - IllustrationChromeWidth,
            MaxHeight = dialog.SurfaceMaxHeight - IllustrationChromeHeight,
        };
        // Accessible name falls back from alt text to title to message.
        AutomationProperties.SetName(image, request.ImageAltText ?? request.Title ?? request.Message);

        // With no message, the image is the whole content; otherwise it sits above the wrapped
        // text.
        if (string.IsNullOrWhiteSpace(request.Message))
        {
            dialog.Content = image;
            return;
        }

        var body = new StackPanel { Spacing = 16 };
        body.Children.Add(image);
        body.Children.Add(new TextBlock { Text = request.Message, TextWrapping = TextWrapping.Wrap });
        dialog.Content = body;
    }

    private static DialogResult Map(ContentDialogResult result)
    {
        // Anything but Primary or Secondary, including None from the close button or Hide, maps to
        // Cancel.
        switch (result)
        {
            case ContentDialogResult.Primary: return DialogResult.Primary;
            case ContentDialogResult.Secondary: return DialogResult.Secondary;
            default: return DialogResult.Cancel;
        }
    }

    /// <inheritdoc />
    public void Dispose() => _gate.Dispose();
}
