/*
 * Carries the exception from a failed incremental load to event handlers.
 */
namespace XWinUI.Collections;

public sealed class IncrementalLoadFailedEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}
