/*
 * Defines four message severity levels: Info, Success, Warning and Error.
 */
namespace MvxAdapter.Mvvm;

public enum MessageSeverity
{
    Info,
    Success,
    Warning,
    Error,
}
