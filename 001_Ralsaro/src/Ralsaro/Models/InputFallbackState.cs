/*
 * Records which input fallback is in effect and the preferred display name; Normal means no
 * fallback and no name.
 */
namespace Ralsaro.Models;

public sealed record InputFallbackState(
    InputFallbackKind Kind,
    string? PreferredDisplayName)
{
    public static readonly InputFallbackState Normal = new(
        InputFallbackKind.None,
        null);
}
