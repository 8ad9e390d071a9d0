/*
 * Contract for triggering clips, mixing them into a float buffer, and stopping them all.
 */
namespace Ralsaro.Services;

using Ralsaro.Models;

public interface ISoundboardStreamMixer
{
    void Trigger(SoundboardClip clip);
    int MixInto(float[] buffer, int count);
    void StopAll();
}
