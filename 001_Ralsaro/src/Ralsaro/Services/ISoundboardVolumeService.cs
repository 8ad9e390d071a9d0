/*
 * Contract for per-clip volume, read and set by clip id, with a change event.
 */
namespace Ralsaro.Services;

using System;
using Ralsaro.Models;

public interface ISoundboardVolumeService
{
    event EventHandler<SoundboardClipVolume> VolumeChanged;
    double GetVolume(string clipId);
    void SetVolume(string clipId, double percent);
}
