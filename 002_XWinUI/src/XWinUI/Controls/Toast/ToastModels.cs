/*
 * Six toast screen placements and four toast severity levels.
 */
namespace XWinUI.Controls;

public enum ToastPlacement
{
    TopLeft,
    TopCenter,
    TopRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}

public enum ToastSeverity
{
    Info,
    Success,
    Warning,
    Error,
}
