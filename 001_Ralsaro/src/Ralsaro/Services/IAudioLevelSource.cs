/*
 * Contract for a source of audio level updates that also exposes and announces its current state.
 */
namespace Ralsaro.Services;

using System;
using Ralsaro.Models;

public interface IAudioLevelSource
{
    event EventHandler<AudioLevels> LevelsChanged;
    AudioLevelSourceState State { get; }
    event EventHandler<AudioLevelSourceState> StateChanged;
}
