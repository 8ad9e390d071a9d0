using XWinUI.Controls;

namespace XWinUI.Services;

/// <summary>
/// Options applied to toast notifications.
/// </summary>
public sealed class ToastOptions
{
    private const double MinScale = 0.5;
    private const double MaxScale = 3.0;

    public TimeSpan Short { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan Normal { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan Long { get; set; } = TimeSpan.FromSeconds(8);

    private double _scale = 1.0;

    /// <summary>
    /// A multiplier applied to every resolved timing; persistent toasts stay persistent. Clamped to
    /// [0.5, 3.0], with NaN treated as 1.0, and reads back the clamped value.
    /// </summary>
    public double Scale
    {
        get => _scale;
        set => _scale = Math.Clamp(double.IsNaN(value) ? 1.0 : value, MinScale, MaxScale);
    }

    public ToastDuration InfoDefault { get; set; }
    public ToastDuration SuccessDefault { get; set; }
    public ToastDuration WarningDefault { get; set; } = ToastDuration.Normal;
    public ToastDuration ErrorDefault { get; set; } = ToastDuration.Normal;

    /// <summary>Maximum number of toasts shown at once; the oldest is removed beyond this.</summary>
    public int MaxVisible { get; set; } = 5;

    /// <summary>Resolves the time a named duration means, already scaled; <c>null</c> for a
    /// persistent toast.</summary>
    public TimeSpan? Resolve(ToastDuration? duration, ToastSeverity severity)
    {
        var resolved = duration ?? DefaultFor(severity);

        return resolved switch
        {
            ToastDuration.Persistent => null,
            ToastDuration.Short => Short * Scale,
            ToastDuration.Long => Long * Scale,
            _ => Normal * Scale
        };
    }

    public ToastDuration DefaultFor(ToastSeverity severity) => severity switch
    {
        ToastSeverity.Success => SuccessDefault,
        ToastSeverity.Warning => WarningDefault,
        ToastSeverity.Error => ErrorDefault,
        _ => InfoDefault
    };
}
