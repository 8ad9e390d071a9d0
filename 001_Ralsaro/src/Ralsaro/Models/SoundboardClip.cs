/*
 * Describes one soundboard clip and its file; Duration turns the stored seconds into a TimeSpan.
 */
using System;

namespace Ralsaro.Models;

public sealed record SoundboardClip(
    string Id,
    string DisplayName,
    string Category,
    double DurationSeconds,
    string Icon,
    string FilePath)
{
    public TimeSpan Duration => TimeSpan.FromSeconds(DurationSeconds);
}
