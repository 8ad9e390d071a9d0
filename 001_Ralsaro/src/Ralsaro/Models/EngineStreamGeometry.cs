/*
 * Holds a stream's left context, chunk, right context and overlap durations in milliseconds, and
 * derives the hop and window lengths from them.
 */
using System.Runtime.InteropServices;

namespace Ralsaro.Models;

public sealed record EngineStreamGeometry(
    int LeftContextMs,
    int ChunkMs,
    int RightContextMs,
    int OverlapMs)
{
    public int HopMs => ChunkMs - OverlapMs;
    public int WindowMs => LeftContextMs + ChunkMs + RightContextMs;

    /// <summary>
    /// Low latency gives a hop of 60 and a window of 130; other modes give 100 and 250 off Arm64,
    /// or 170 and 300 on Arm64.
    /// </summary>
    public static EngineStreamGeometry For(VoiceLatencyMode mode) => mode switch
    {
        VoiceLatencyMode.LowLatency => new(30, 90, 10, 30),
        _ when RuntimeInformation.ProcessArchitecture != Architecture.Arm64 => new(50, 150, 50, 50),
        _ => new(50, 200, 50, 30),
    };
}
