/*
 * Carries the id of the clip whose soundboard playback ended.
 */
namespace Ralsaro.Models;

public sealed record SoundboardPlaybackEnded(string ClipId);
