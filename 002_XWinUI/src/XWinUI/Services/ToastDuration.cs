/*
 * Names four toast durations, numbered zero to three in order.
 */
namespace XWinUI.Services;

public enum ToastDuration
{
    Short = 0,
    Normal = 1,
    Long = 2,
    Persistent = 3,
}
