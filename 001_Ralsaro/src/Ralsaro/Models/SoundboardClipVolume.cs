/*
 * Stores a volume percentage for the clip with the given id.
 */
namespace Ralsaro.Models;

public sealed record SoundboardClipVolume(string ClipId, double Percent);
