/*
 * Contract for playing a soundboard clip asynchronously, stopping playback, and an event raised
 * when playback ends.
 */
namespace Ralsaro.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using Ralsaro.Models;

public interface ISoundboardPlaybackService
{
    event EventHandler<SoundboardPlaybackEnded> PlaybackEnded;
    Task PlayAsync(SoundboardClip clip, CancellationToken cancellationToken);
    Task StopAsync();
}
