/*
 * Carries a go-live attempt's outcome: Ok has no reason and a null detail, while Failed pairs a
 * failure reason with detail text.
 */
namespace Ralsaro.Models;

public readonly record struct GoLiveResult(bool Success, GoLiveFailureReason Reason, string Detail)
{
    public static GoLiveResult Ok { get; } = new(true, GoLiveFailureReason.None, null);

    public static GoLiveResult Failed(GoLiveFailureReason reason, string detail) =>
        new(false, reason, detail);
}
