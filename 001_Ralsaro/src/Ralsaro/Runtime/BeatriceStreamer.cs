/*
 * Converts a waveform into output audio one chunk at a time, using four TorchScript modules
 * unpacked from a single packed file. The constructor copies each module out of the packed file
 * into a temporary folder, loads and switches them to eval mode, then deletes the folder.
 * InferStreamingCenterChunk cuts a context window around the requested center, zero-pads it to a
 * length the phone extractor accepts, and hands it to InferChunkWithPitchInfo. That method runs
 * the phone extractor and pitch estimator on the wave, turns pitch logits into shifted and
 * corrected pitch bins, left-pads the per-frame pitch data, and feeds the embedding and then the
 * vocoder. In carry mode the last frames of each chunk are kept in instance fields and used as
 * left padding for the next chunk, so calls must arrive in stream order; ResetStreamingState
 * clears them. Speaker and formant tensors are cached across calls and released in Dispose
 * together with the modules.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TorchSharp;

namespace BeatriceSharp;

/// <summary>
/// Owns the four loaded modules and all mutable per-stream state, so one instance serves one stream
/// at a time.
/// </summary>
internal sealed class BeatriceStreamer : IDisposable
{
    /// <summary>
    /// Bounds used by NormalizeFormantShift before it rounds to a half-semitone step; for example,
    /// 3.3 becomes 2.0.
    /// </summary>
    private const float MinFormantShiftSemitone = -2.0f;
    private const float MaxFormantShiftSemitone = 2.0f;

    /// <summary>
    /// Loaded only in the constructor; InferChunkWithPitchInfo runs the phone extractor and pitch
    /// estimator on the raw wave, then the embedding, then the vocoder.
    /// </summary>
    private readonly torch.jit.ScriptModule _phoneExtractor;
    private readonly torch.jit.ScriptModule _pitchEstimator;
    private readonly torch.jit.ScriptModule _embedding;
    private readonly torch.jit.ScriptModule _vocoder;

    /// <summary>
    /// Left-edge context taken from the end of the previous chunk: one energy value, two quantized
    /// pitch values, and two values for each of the three pitch feature channels.
    /// </summary>
    private sealed class CarryState
    {
        public float[]? PrevEnergyTail { get; set; }
        public long[]? PrevQuantizedTail { get; set; }
        public float[]? PrevPitchFeaturesTail { get; set; }
    }

    /// <summary>
    /// Built lazily by GetAppendByResidue; holds, for each frame-count residue 0 to 3, how many
    /// zero samples to append so the phone extractor accepts the input.
    /// </summary>
    private int[]? _appendByResidueCache;
    /// <summary>
    /// Tails passed into the next inference in carry mode, copied from _latestCarryState after each
    /// streaming call; they point at the reusable tail arrays below rather than at copies.
    /// </summary>
    private float[]? _streamPrevEnergyTail;
    private long[]? _streamPrevQuantizedTail;
    private float[]? _streamPrevPitchFeaturesTail;
    /// <summary>
    /// The sentinel id and NaN shift sit alongside the null checks so a cached tensor is never
    /// matched before one has been built.
    /// </summary>
    private torch.Tensor? _cachedSpeakerTensor;
    private int _cachedSpeakerId = int.MinValue;
    private torch.Tensor? _cachedFormantTensor;
    private float _cachedFormantShiftSemitone = float.NaN;
    /// <summary>
    /// Set to null at the start of every inference and to _carryStateReusable only when carry mode
    /// produced new tails in that call.
    /// </summary>
    private CarryState? _latestCarryState;
    /// <summary>
    /// Fixed buffers of sizes 1, 2 and 6 reused for every chunk so carrying tails allocates
    /// nothing; each call overwrites their contents.
    /// </summary>
    private readonly CarryState _carryStateReusable = new();
    private readonly float[] _carryPrevEnergyTail1 = new float[1];
    private readonly long[] _carryPrevQuantizedTail2 = new long[2];
    private readonly float[] _carryPrevPitchFeaturesTail6 = new float[6];
    /// <summary>
    /// Scratch input buffer kept between calls and reallocated only when the required length
    /// changes.
    /// </summary>
    private float[] _streamChunkScratch = Array.Empty<float>();

    /// <summary>
    /// Fails with FileNotFoundException before any temporary folder exists; any later failure
    /// removes the folder before rethrowing.
    /// </summary>
    public BeatriceStreamer(string modelPath)
    {
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException($"Packed model file not found: {modelPath}");
        }

        // Stays null only if a failure occurs before ExtractPackedModules names the folder, which
        // CleanupExtractedDirectory accepts.
        string? extractDir = null;
        try
        {
            var modules = ExtractPackedModules(Path.GetFullPath(modelPath), out extractDir);
            _phoneExtractor = torch.jit.load(modules.phoneExtractorPath);
            _pitchEstimator = torch.jit.load(modules.pitchEstimatorPath);
            _embedding = torch.jit.load(modules.embeddingPath);
            _vocoder = torch.jit.load(modules.vocoderPath);

            _phoneExtractor.eval();
            _pitchEstimator.eval();
            _embedding.eval();
            _vocoder.eval();

            // Reached only after all four modules have loaded and been set to eval mode.
            CleanupExtractedDirectory(extractDir);
        }
        catch
        {
            CleanupExtractedDirectory(extractDir);
            throw;
        }
    }

    /// <summary>
    /// Expects a 16-byte header of four little-endian int32 offsets followed by the four module
    /// files in order; each segment ends at the next offset and the vocoder runs to end of file.
    /// Offsets 16, 1000, 5000 and 9000 in a 12000-byte file give segment lengths 984, 4000, 4000
    /// and 3000.
    /// </summary>
    private static (string phoneExtractorPath, string pitchEstimatorPath, string embeddingPath, string vocoderPath) ExtractPackedModules(string packedModelPath, out string extractDir)
    {
        // A GUID-named folder keeps separate instances from writing into the same files.
        extractDir = Path.Combine(Path.GetTempPath(), "beatrice_packed_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(extractDir);
        try
        {
            using var inFile = new FileStream(packedModelPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Checked up front so a short file fails with a clear message instead of an EOF from
            // ReadExactly.
            if (inFile.Length < 16)
            {
                throw new InvalidDataException("Packed model file is too small (missing 16-byte header)");
            }

            Span<byte> header = stackalloc byte[16];
            ReadExactly(inFile, header);

            int phoneOffset = BinaryPrimitives.ReadInt32LittleEndian(header[..4]);
            int pitchOffset = BinaryPrimitives.ReadInt32LittleEndian(header[4..8]);
            int embeddingOffset = BinaryPrimitives.ReadInt32LittleEndian(header[8..12]);
            int vocoderOffset = BinaryPrimitives.ReadInt32LittleEndian(header[12..16]);

            // Rejects the header before any file is written if a segment would start inside the
            // header, overlap, or lie past the end.
            ValidateOffsets(phoneOffset, pitchOffset, embeddingOffset, vocoderOffset, inFile.Length);

            var phonePath = Path.Combine(extractDir, "beatrice_phone_extractor.ts.pt");
            var pitchPath = Path.Combine(extractDir, "beatrice_pitch_estimator.ts.pt");
            var embeddingPath = Path.Combine(extractDir, "beatrice_embedding.ts.pt");
            var vocoderPath = Path.Combine(extractDir, "beatrice_vocoder.ts.pt");

            // Each segment's end is simply the next segment's start, which ValidateOffsets has
            // already shown to be larger.
            long phoneEnd = pitchOffset;
            long pitchEnd = embeddingOffset;
            long embeddingEnd = vocoderOffset;
            long vocoderEnd = inFile.Length;

            CopySegment(inFile, phoneOffset, phoneEnd - phoneOffset, phonePath);
            CopySegment(inFile, pitchOffset, pitchEnd - pitchOffset, pitchPath);
            CopySegment(inFile, embeddingOffset, embeddingEnd - embeddingOffset, embeddingPath);
            CopySegment(inFile, vocoderOffset, vocoderEnd - vocoderOffset, vocoderPath);

            return (phonePath, pitchPath, embeddingPath, vocoderPath);
        }
        catch
        {
            CleanupExtractedDirectory(extractDir);
            throw;
        }
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked for; a read of zero means end of
    /// stream and is reported as a truncated header.
    /// </summary>
    private static void ReadExactly(Stream stream, Span<byte> buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer[total..]);
            if (read <= 0)
            {
                throw new EndOfStreamException("Unexpected EOF while reading packed model header");
            }
            total += read;
        }
    }

    /// <summary>
    /// Together these checks make every segment length positive: all offsets lie past the header,
    /// they strictly increase, and the vocoder starts before end of file.
    /// </summary>
    private static void ValidateOffsets(
        int phoneOffset,
        int pitchOffset,
        int embeddingOffset,
        int vocoderOffset,
        long fileLength)
    {
        if (phoneOffset < 16 || pitchOffset < 16 || embeddingOffset < 16 || vocoderOffset < 16)
        {
            throw new InvalidDataException("Packed model offsets must be >= 16");
        }

        if (!(phoneOffset < pitchOffset && pitchOffset < embeddingOffset && embeddingOffset < vocoderOffset))
        {
            throw new InvalidDataException("Packed model offsets must be strictly increasing");
        }

        if (vocoderOffset >= fileLength)
        {
            throw new InvalidDataException("Packed model vocoder offset is outside file bounds");
        }
    }

    /// <summary>
    /// Seeks to the segment start and copies in 80 KB blocks; remaining shrinks by the bytes
    /// actually read, so short reads are handled and a premature end throws.
    /// </summary>
    private static void CopySegment(FileStream source, long offset, long length, string destinationPath)
    {
        if (length <= 0)
        {
            throw new InvalidDataException($"Invalid packed model segment length: {length}");
        }

        source.Position = offset;
        using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);

        const int bufferSize = 81920;
        var buffer = new byte[bufferSize];
        long remaining = length;

        while (remaining > 0)
        {
            // The cast is within range because this branch is taken only when remaining is at most
            // bufferSize.
            int chunk = remaining > bufferSize ? bufferSize : (int)remaining;
            int read = source.Read(buffer, 0, chunk);
            if (read <= 0)
            {
                throw new EndOfStreamException("Unexpected EOF while copying packed model segment");
            }

            output.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    /// <summary>
    /// Deletion is best effort: any error is swallowed so it neither hides the exception being
    /// rethrown nor fails a load that succeeded.
    /// </summary>
    private static void CleanupExtractedDirectory(string? extractDir)
    {
        if (string.IsNullOrWhiteSpace(extractDir) || !Directory.Exists(extractDir))
        {
            return;
        }

        try
        {
            Directory.Delete(extractDir, recursive: true);
        }
        catch
        {
            // Ignore temp folder cleanup failures.
        }
    }

    /// <summary>
    /// After this, the next carry-mode chunk has no tails and falls back to reflection padding; the
    /// reusable arrays keep stale values but nothing refers to them until they are refilled.
    /// </summary>
    public void ResetStreamingState()
    {
        _latestCarryState = null;
        _streamPrevEnergyTail = null;
        _streamPrevQuantizedTail = null;
        _streamPrevPitchFeaturesTail = null;
        _carryStateReusable.PrevEnergyTail = null;
        _carryStateReusable.PrevQuantizedTail = null;
        _carryStateReusable.PrevPitchFeaturesTail = null;
    }

    /// <summary>
    /// Converts the center span of centerSamples starting at startSample, with up to
    /// leftContextSamples before and rightContextSamples after as context, and returns only the
    /// output matching that span, scaled by 240/160, together with the mean detected pitch in Hz.
    /// All indices are relative to sourceOffset within wav16k, and sourceCount is the usable
    /// length.
    /// </summary>
    public (
        float[] chunk,
        float? sourcePitch)
        InferStreamingCenterChunk(
            IReadOnlyList<float> wav16k,
            int sourceOffset,
            int sourceCount,
            int startSample,
            int centerSamples,
            int leftContextSamples,
            int rightContextSamples,
            int speakerId,
            float effectivePitchShiftSemitone,
            float averageSourcePitch,
            float intonationIntensity,
            float pitchCorrection,
            int pitchCorrectionType,
            float formantShiftSemitone,
            string streamPadMode)
    {
        var sourceLen = sourceCount;
        // An empty source returns at once without running the models or touching the carry state.
        if (sourceLen == 0)
        {
            return (Array.Empty<float>(), null);
        }

        // Example with sourceLen 16000, startSample 8000, centerSamples 1600, left 3200, right
        // 800: activeCount 1600, window 4800 to 10400, clippedCount 5600, no right padding,
        // inferredLen 5600. With sourceLen 9000 instead, activeCount is 1000, clippedCount 4200
        // and rightPadCount 1400, so inferredLen stays 5600.
        var activeCount = Math.Min(centerSamples, Math.Max(0, sourceLen - startSample));
        var window16kStart = Math.Max(0, startSample - leftContextSamples);
        var window16kEnd = startSample + centerSamples + rightContextSamples;
        var clippedEnd = Math.Min(window16kEnd, sourceLen);
        var clippedCount = Math.Max(0, clippedEnd - window16kStart);
        var rightPadCount = Math.Max(0, window16kEnd - sourceLen);
        var inferredLen = clippedCount + rightPadCount;
        // Rounds up to whole 160-sample frames; 5650 samples leave 50 over, so 110 are added to
        // reach 5760.
        var phoneUpsampleInputPad = (160 - (inferredLen % 160)) % 160;
        var appendByResidue = GetAppendByResidue();
        // Frame count modulo 4 selects the extra append from the probed table; 5600 samples are 35
        // frames, residue 3. The double modulo keeps the result non-negative.
        var residue = ((((inferredLen + phoneUpsampleInputPad) / 160) % 4) + 4) % 4;
        var phoneAppend = appendByResidue[residue];
        var requiredSamplesAtUpsample = inferredLen + phoneUpsampleInputPad + phoneAppend;
        var chunkInput = GetStreamChunkBuffer(requiredSamplesAtUpsample);

        // Fast paths copy straight from an array or a List's backing span; any other list is read
        // element by element.
        if (clippedCount > 0)
        {
            var sourceStart = sourceOffset + window16kStart;
            if (wav16k is float[] floatSamples)
            {
                Array.Copy(floatSamples, sourceStart, chunkInput, 0, clippedCount);
            }
            else if (wav16k is List<float> listSamples)
            {
                var listSpan = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(listSamples);
                listSpan.Slice(sourceStart, clippedCount).CopyTo(chunkInput.AsSpan(0, clippedCount));
            }
            else
            {
                for (var i = 0; i < clippedCount; i++)
                {
                    chunkInput[i] = wav16k[sourceStart + i];
                }
            }
        }

        // Zeroes the right padding and the phone append; this is required because the scratch
        // buffer still holds the previous chunk's samples.
        if (clippedCount < requiredSamplesAtUpsample)
        {
            Array.Clear(chunkInput, clippedCount, requiredSamplesAtUpsample - clippedCount);
        }

        // relStart is where the center begins inside the window; relEndInInput is where real
        // samples end, before any zero padding.
        var relStart = startSample - window16kStart;
        var relEndInInput = Math.Min(window16kEnd, sourceLen) - window16kStart;

        var (converted, pitchEstimate) = InferChunkWithPitchInfo(
            chunkInput,
            speakerId,
            formantShiftSemitone,
            averageSourcePitch,
            intonationIntensity: intonationIntensity,
            effectivePitchShiftSemitone: effectivePitchShiftSemitone,
            pitchCorrection: pitchCorrection,
            pitchCorrectionType: pitchCorrectionType,
            streamPadMode: streamPadMode,
            prevEnergyTail: _streamPrevEnergyTail,
            prevQuantizedTail: _streamPrevQuantizedTail,
            prevPitchFeaturesTail: _streamPrevPitchFeaturesTail,
            updateCarryState: true);

        // Tails are promoted only in carry mode; otherwise the stored tails keep whatever values
        // they had before.
        if (string.Equals(streamPadMode, "carry", StringComparison.OrdinalIgnoreCase) && _latestCarryState is not null)
        {
            _streamPrevEnergyTail = _latestCarryState.PrevEnergyTail;
            _streamPrevQuantizedTail = _latestCarryState.PrevQuantizedTail;
            _streamPrevPitchFeaturesTail = _latestCarryState.PrevPitchFeaturesTail;
        }

        // Maps input offsets to output offsets by 240/160, using long math to avoid overflow. In
        // the first example above: center starts at 4800, spans 2400 and ends at 7200, under the
        // real-sample limit of 8400, so 2400 samples are returned. Near the end: center 4800 plus
        // 1500, clipped to 6300, giving 1500.
        var sourceEndAt24k = Math.Min((int)((long)relEndInInput * 240L / 160L), converted.Length);
        var centerStartAt24k = (int)((long)relStart * 240L / 160L);
        var centerSamplesAt24k = (int)((long)activeCount * 240L / 160L);
        var chunkEnd = Math.Min(sourceEndAt24k, centerStartAt24k + centerSamplesAt24k);
        // Zero when startSample is past the end of the source, giving an empty chunk while pitch
        // is still reported.
        var chunkLength = Math.Max(0, chunkEnd - centerStartAt24k);
        var sliced = new float[chunkLength];
        if (chunkLength > 0)
        {
            Array.Copy(converted, centerStartAt24k, sliced, 0, chunkLength);
        }
        
        return (sliced, pitchEstimate);
    }

    /// <summary>
    /// Returns the shared scratch array without clearing it; the caller must fill or zero every
    /// element it uses and must not keep it across calls.
    /// </summary>
    private float[] GetStreamChunkBuffer(int length)
    {
        if (_streamChunkScratch.Length != length)
        {
            _streamChunkScratch = new float[length];
        }

        return _streamChunkScratch;
    }

    /// <summary>
    /// The cached speaker and formant tensors are owned here and released before the modules.
    /// </summary>
    public void Dispose()
    {
        _cachedSpeakerTensor?.Dispose();
        _cachedSpeakerTensor = null;
        _cachedFormantTensor?.Dispose();
        _cachedFormantTensor = null;
        _phoneExtractor?.Dispose();
        _pitchEstimator?.Dispose();
        _embedding?.Dispose();
        _vocoder?.Dispose();
    }

    /// <summary>
    /// Rebuilds the one-element Int64 tensor only when the id changes, disposing the old one;
    /// callers must not dispose the returned tensor.
    /// </summary>
    private torch.Tensor GetCachedSpeakerTensor(int speakerId)
    {
        if (_cachedSpeakerTensor is null || _cachedSpeakerId != speakerId)
        {
            _cachedSpeakerTensor?.Dispose();
            _cachedSpeakerTensor = torch.tensor(new long[] { speakerId }, dtype: torch.ScalarType.Int64);
            _cachedSpeakerId = speakerId;
        }

        return _cachedSpeakerTensor;
    }

    /// <summary>
    /// Comparison uses the normalized value, so 0.9 and 1.1 both become 1.0 and reuse the same
    /// tensor.
    /// </summary>
    private torch.Tensor GetCachedFormantTensor(float formantShiftSemitone)
    {
        var normalized = NormalizeFormantShift(formantShiftSemitone);
        if (_cachedFormantTensor is null || Math.Abs(_cachedFormantShiftSemitone - normalized) > 1e-6f)
        {
            _cachedFormantTensor?.Dispose();
            _cachedFormantTensor = torch.tensor(new[] { normalized }, dtype: torch.ScalarType.Float32);
            _cachedFormantShiftSemitone = normalized;
        }

        return _cachedFormantTensor;
    }

    /// <summary>
    /// Non-finite input becomes 0; otherwise the value is clamped to ±2 and rounded to the nearest
    /// 0.5. MathF.Round rounds halves to even, so 0.25 gives 0.0 and 0.75 gives 1.0.
    /// </summary>
    private static float NormalizeFormantShift(float formantShiftSemitone)
    {
        if (float.IsNaN(formantShiftSemitone) || float.IsInfinity(formantShiftSemitone))
        {
            return 0.0f;
        }

        var clamped = Math.Clamp(formantShiftSemitone, MinFormantShiftSemitone, MaxFormantShiftSemitone);
        return MathF.Round(clamped * 2.0f) / 2.0f;
    }

    /// <summary>
    /// Runs the full model chain on one padded chunk and returns the vocoder output as a flat array
    /// plus the mean pitch in Hz of frames between 50 and 500 Hz. When carry mode and
    /// updateCarryState are both on, it also stores this chunk's tails in _latestCarryState.
    /// </summary>
    private (float[] chunk, float? sourcePitch) InferChunkWithPitchInfo(
        float[] chunk,
        int speakerId,
        float formantShiftSemitone,
        float averageSourcePitch,
        float intonationIntensity,
        float effectivePitchShiftSemitone,
        float pitchCorrection,
        int pitchCorrectionType,
        string streamPadMode,
        float[]? prevEnergyTail,
        long[]? prevQuantizedTail,
        float[]? prevPitchFeaturesTail,
        bool updateCarryState)
    {
        // Cleared first so a call that throws leaves no tails from an earlier chunk looking new.
        _latestCarryState = null;

        if (_phoneExtractor is null || _pitchEstimator is null || _embedding is null || _vocoder is null)
        {
            throw new InvalidOperationException("Modular inference pipeline is not loaded.");
        }

        // Inference mode turns off autograd tracking for every tensor created below.
        using var _ = torch.inference_mode(true);
        using var wave = torch.tensor(chunk, dtype: torch.ScalarType.Float32);
        using var x = wave.reshape(1, 1, chunk.Length);
        var speakerTensor = GetCachedSpeakerTensor(speakerId);

        // Divides the phone features by their root mean square over dimension 1; the float32
        // epsilon keeps an all-zero chunk from dividing by zero.
        using var unnormalizedFeatures = ExpectTensor(_phoneExtractor.forward(x), "phone_extractor.forward");
        using var squared = unnormalizedFeatures.square();
        using var meanSquare = squared.mean(new long[] { 1 }, keepdim: true);
        using var epsLike = meanSquare + 1.1920929e-07f;
        using var rmsLike = epsLike.sqrt();
        using var features = unnormalizedFeatures / rmsLike;

        // The pitch estimator returns logits shaped [1, classes, frames] and a second tensor whose
        // per-frame values are later used as energy.
        var pitchOutputs = ExpectTwoTensors(_pitchEstimator.forward(x), "pitch_estimator.forward");
        using var pitchLogitsUnsampled = pitchOutputs.Item1;
        using var pitchVoiced = pitchOutputs.Item2;
        var pitchLogitsShape = pitchLogitsUnsampled.shape;
        if (pitchLogitsShape.Length != 3 || pitchLogitsShape[0] != 1)
        {
            throw new InvalidOperationException(
                $"Unexpected pitch logits shape: [{string.Join(",", pitchLogitsShape)}]");
        }

        var class_size = (int)pitchLogitsShape[1];
        var length = (int)pitchLogitsShape[2];

        const int bandWidth = 4;
        const int pitchBinsPerOctave = 96;
        var (pitch_indices, pitch_probs) = SamplePitchFromLogitsTensor(
            pitchLogitsUnsampled,
            bandWidth,
            pitchBinsPerOctave);
        using (pitch_indices)
        using (pitch_probs)
        {
            using var pitch_indices_cpu = pitch_indices.cpu();
            var pitch_indices_flat = pitch_indices_cpu.data<long>().ToArray();
            using var pitch_probs_cpu = pitch_probs.cpu();
            var pitch_probs_flat = pitch_probs_cpu.data<float>().ToArray();
            float? pitchEstimate = null;
            var pitchSum = 0.0;
            var pitchCount = 0;
            // Bin i means 55·2^(i/96) Hz, so bin 192 is 220 Hz; only frames between 50 and 500 Hz
            // count toward the mean, and null is returned if none do.
            for (var i = 0; i < length; i++)
            {
                var pitchHz = 55.0 * Math.Pow(2.0, pitch_indices_flat[i] / (double)pitchBinsPerOctave);
                if (pitchHz >= 50.0 && pitchHz <= 500.0)
                {
                    pitchSum += pitchHz;
                    pitchCount++;
                }
            }

            if (pitchCount > 0)
            {
                pitchEstimate = (float)(pitchSum / pitchCount);
            }

            var pitch = new long[length];
            var f0 = new float[length];
            var noteNumberScale = 8.0;
            for (var i = 0; i < length; i++)
            {
                // Works in bin units, 8 bins per semitone: intonation scales the distance from
                // averageSourcePitch and the shift adds 8 bins per semitone. Average 200, bin 240,
                // intensity 0.5 and shift 2 give 200 + 20 + 16 = 236.
                double convertedPitch = averageSourcePitch
                    + (pitch_indices_flat[i] - averageSourcePitch) * intonationIntensity
                    + noteNumberScale * effectivePitchShiftSemitone;

                // Correction is skipped when pitchCorrection is zero, so an unknown
                // pitchCorrectionType throws only when correction is active.
                if (Math.Abs(pitchCorrection) > 1e-9)
                {
                    if (pitchCorrectionType == 0)
                    {
                        // Type 0 measures the offset from the midpoint between grid lines at
                        // multiples of 8 and raises it to the power 1 − pitchCorrection, pushing
                        // it outward toward a grid line. At 10 with strength 0.5: midpoint 12,
                        // normalized −0.5, result about 9.17; with strength 1 it lands on 8. The
                        // exact midpoint is kept as is, which avoids raising zero to a negative
                        // power.
                        var roundedCentered = Math.Floor(convertedPitch / noteNumberScale) + 0.5;
                        var roundedPitch = roundedCentered * noteNumberScale;
                        var normalized = (convertedPitch - roundedPitch) * (2.0 / noteNumberScale);
                        if (Math.Abs(normalized) < 0.0001)
                        {
                            convertedPitch = roundedPitch;
                        }
                        else
                        {
                            convertedPitch = roundedPitch
                                + (normalized * Math.Pow(Math.Abs(normalized), -pitchCorrection))
                                * (noteNumberScale / 2.0);
                        }
                    }
                    else if (pitchCorrectionType == 1)
                    {
                        // Type 1 rounds to the nearest multiple of 8 and shrinks the remaining
                        // offset with power 1/(1 − pitchCorrection). At 10 with strength 0.5: grid
                        // 8, normalized 0.5, squared to 0.25, result 9. Strengths above 0.9999
                        // snap outright so the exponent never divides by almost zero.
                        var roundedPitch = Math.Round(convertedPitch / noteNumberScale) * noteNumberScale;
                        var normalized = (convertedPitch - roundedPitch) * (2.0 / noteNumberScale);
                        if (pitchCorrection > 0.9999)
                        {
                            convertedPitch = roundedPitch;
                        }
                        else
                        {
                            var p = 1.0 / (1.0 - pitchCorrection);
                            if (normalized >= 0.0)
                            {
                                convertedPitch = roundedPitch + Math.Pow(Math.Max(0.0, normalized), p)
                                    * (noteNumberScale / 2.0);
                            }
                            else
                            {
                                convertedPitch = roundedPitch - Math.Pow(Math.Max(0.0, -normalized), p)
                                    * (noteNumberScale / 2.0);
                            }
                        }
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(nameof(pitchCorrectionType), "pitchCorrectionType must be 0 or 1.");
                    }
                }

                // Rounded and clamped to bins 1 through class_size − 1; f0 is the Hz of the
                // clamped bin.
                var quantized = (long)Math.Round(convertedPitch);
                quantized = Math.Clamp(quantized, 1L, class_size - 1L);
                pitch[i] = quantized;
                f0[i] = (float)(55.0 * Math.Pow(2.0, quantized / (double)pitchBinsPerOctave));
            }

            using var pitchVoicedCpu = pitchVoiced.cpu();
            var pitchVoicedFlat = pitchVoicedCpu.data<float>().ToArray();
            // Energy keeps length − 1 frames and quantized pitch and pitch features keep length −
            // 2; the 1- or 2-frame left padding below brings each back to exactly length, so each
            // sequence moves right by its pad size.
            var energy = new float[Math.Max(0, length - 1)];
            for (var i = 0; i < energy.Length; i++)
            {
                energy[i] = pitchVoicedFlat[i];
            }

            var featureQuantized = new long[Math.Max(0, length - 2)];
            for (var i = 0; i < featureQuantized.Length; i++)
            {
                featureQuantized[i] = pitch[i];
            }

            var pitchFeaturesLength = Math.Max(0, length - 2);
            var pitchFeatures = new float[3 * pitchFeaturesLength];
            for (var channel = 0; channel < 3; channel++)
            {
                for (var i = 0; i < pitchFeaturesLength; i++)
                {
                    // pitch_probs is laid out row-major as [3, length]; this copies the first
                    // pitchFeaturesLength columns of each row into a [3, pitchFeaturesLength]
                    // block.
                    pitchFeatures[channel * pitchFeaturesLength + i] = pitch_probs_flat[channel * length + i];
                }
            }

            // Carried tails are used only when all three exist and this chunk is long enough to
            // supply new ones; the first chunk after a reset and all non-carry modes use
            // reflection padding.
            bool useCarry = string.Equals(streamPadMode, "carry", StringComparison.OrdinalIgnoreCase);
            float[] energyPadded;
            long[] quantizedPadded;
            float[] pitchFeaturesPadded;
            if (!useCarry || prevEnergyTail is null || prevQuantizedTail is null || prevPitchFeaturesTail is null
                || energy.Length < 1 || featureQuantized.Length < 2 || pitchFeaturesLength < 2)
            {
                energyPadded = ReflectPadLeft(energy, pad: 1);
                quantizedPadded = ReflectPadLeft(featureQuantized, pad: 2);
                pitchFeaturesPadded = ReflectPadLeftChannels(pitchFeatures, channels: 3, length: pitchFeaturesLength, pad: 2);
            }
            else
            {
                // Prepends the previous chunk's last frames so the sequences continue across the
                // chunk boundary.
                energyPadded = Concat(prevEnergyTail, energy);
                quantizedPadded = Concat(prevQuantizedTail, featureQuantized);
                pitchFeaturesPadded = ConcatPitchFeatures(prevPitchFeaturesTail, pitchFeatures, pitchFeaturesLength);
            }

            // Must run after the Concat calls above: the previous tails passed in are these same
            // reusable arrays, so overwriting them first would splice this chunk's own tail onto
            // itself.
            if (useCarry && updateCarryState)
            {
                if (energy.Length >= 1)
                {
                    _carryPrevEnergyTail1[0] = energy[^1];
                    _carryStateReusable.PrevEnergyTail = _carryPrevEnergyTail1;
                }
                else
                {
                    _carryStateReusable.PrevEnergyTail = null;
                }

                if (featureQuantized.Length >= 2)
                {
                    _carryPrevQuantizedTail2[0] = featureQuantized[^2];
                    _carryPrevQuantizedTail2[1] = featureQuantized[^1];
                    _carryStateReusable.PrevQuantizedTail = _carryPrevQuantizedTail2;
                }
                else
                {
                    _carryStateReusable.PrevQuantizedTail = null;
                }

                if (pitchFeaturesLength >= 2)
                {
                    // Stored channel by channel as two values each, the layout ConcatPitchFeatures
                    // reads back.
                    _carryPrevPitchFeaturesTail6[0] = pitchFeatures[pitchFeaturesLength - 2];
                    _carryPrevPitchFeaturesTail6[1] = pitchFeatures[pitchFeaturesLength - 1];
                    _carryPrevPitchFeaturesTail6[2] = pitchFeatures[(2 * pitchFeaturesLength) - 2];
                    _carryPrevPitchFeaturesTail6[3] = pitchFeatures[(2 * pitchFeaturesLength) - 1];
                    _carryPrevPitchFeaturesTail6[4] = pitchFeatures[(3 * pitchFeaturesLength) - 2];
                    _carryPrevPitchFeaturesTail6[5] = pitchFeatures[(3 * pitchFeaturesLength) - 1];
                    _carryStateReusable.PrevPitchFeaturesTail = _carryPrevPitchFeaturesTail6;
                }
                else
                {
                    _carryStateReusable.PrevPitchFeaturesTail = null;
                }

                _latestCarryState = _carryStateReusable;
            }

            // Row-major [4, length]: row 0 is padded energy and rows 1 to 3 are the three padded
            // pitch feature channels.
            var contentVecY = new float[4 * length];
            for (var i = 0; i < Math.Min(length, energyPadded.Length); i++)
            {
                contentVecY[i] = energyPadded[i];
            }

            for (var channel = 0; channel < 3; channel++)
            {
                for (var i = 0; i < length; i++)
                {
                    contentVecY[(channel + 1) * length + i] = pitchFeaturesPadded[channel * length + i];
                }
            }

            // The reshapes need each padded array to hold exactly length values per row, which the
            // trim-then-pad steps above provide.
            using var quantizedTensor = torch.tensor(
                quantizedPadded,
                dtype: torch.ScalarType.Int64);
            using var quantizedTensor2d = quantizedTensor.reshape(1, length);

            using var contentVecYTensor = torch.tensor(
                contentVecY,
                dtype: torch.ScalarType.Float32);
            using var contentVecYTensor3d = contentVecYTensor.reshape(1, 4, length);

            using var f0Tensor = torch.tensor(
                f0,
                dtype: torch.ScalarType.Float32);
            using var f0Tensor3d = f0Tensor.reshape(1, length);
            // Cached, owned by the instance and not disposed here, like the speaker tensor.
            var formantShiftTensor = GetCachedFormantTensor(formantShiftSemitone);
            object embeddingResult;
            // Only errors whose text looks like an index range failure become an
            // ArgumentOutOfRangeException naming the speaker; all other errors pass through
            // unchanged.
            try
            {
                embeddingResult = _embedding.forward(
                    features,
                    quantizedTensor2d,
                    contentVecYTensor3d,
                    speakerTensor,
                    formantShiftTensor);
            }
            catch (Exception ex) when (LooksLikeSpeakerOutOfRange(ex))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(speakerId),
                    speakerId,
                    "speaker is out of range for the loaded model (embedding path). " +
                    $"Inner error: {ex.Message}");
            }

            var embeddingOutputs = ExpectTwoTensors(embeddingResult, "embedding.forward");
            using var alignedFeatures = embeddingOutputs.Item1;
            using var styleVector = embeddingOutputs.Item2;

            // Both squeezes drop the leading size-1 dimensions so the output is copied out as a
            // flat sample array.
            using var vocoderOutput = ExpectTensor(
                _vocoder.forward(
                    alignedFeatures,
                    f0Tensor3d,
                    styleVector),
                "vocoder.forward");
            using var squeezed1 = vocoderOutput.squeeze(0);
            using var squeezed2 = squeezed1.squeeze(0);
            using var cpu = squeezed2.cpu();
            return (cpu.data<float>().ToArray(), pitchEstimate);
        }
    }

    /// <summary>
    /// Softmax over classes, then row 0 is split off: its probability becomes pitchAbs, and it is
    /// set to −100 in outputProbs so any band touching class 0 scores very low. Each band sums 4
    /// consecutive classes, the best band per frame is picked, and the final index is the top class
    /// inside it. The returned probs are [3, frames]: class-0 probability, then the band an octave
    /// below and the band an octave above, each divided by the best band's score.
    /// </summary>
    private static (torch.Tensor pitchIndices, torch.Tensor pitchProbs) SamplePitchFromLogitsTensor(
        torch.Tensor pitchLogits,
        int bandWidth,
        int pitchBinsPerOctave)
    {
        // Frees the inline temporaries (masks, sums, unsqueezed indices) that no using holds.
        using var scope = torch.NewDisposeScope();
        using var logitsNoBatch = pitchLogits.squeeze(0);
        var shape = logitsNoBatch.shape;
        if (shape.Length != 2)
        {
            throw new InvalidOperationException($"Unexpected logits rank after squeeze: {shape.Length}");
        }

        var classSize = (int)shape[0];
        var length = (int)shape[1];
        var bandRangeMax = Math.Max(1, classSize - bandWidth + 1);

        using var softmaxProbs = torch.softmax(logitsNoBatch, dim: 0);
        using var pitchAbs = softmaxProbs.narrow(0, 0, 1).squeeze(0);
        using var outputProbs = softmaxProbs.clone();
        using (var zeroTarget = outputProbs.narrow(0, 0, 1))
        {
            zeroTarget.fill_(-100.0f);
        }

        using var pitchFeats = torch.cumsum(outputProbs, dim: 0);
        // Band k is cumsum at k+3 minus cumsum at k−1, the sum of classes k to k+3; the zero row
        // stands in for cumsum at −1.
        using var pitchFeatsAt = pitchFeats.narrow(0, bandWidth - 1, bandRangeMax);
        torch.Tensor pitchPeriodsRaw;
        // With only one band the cumsum row already equals that band's sum, so no subtraction is
        // needed.
        if (bandRangeMax == 1)
        {
            pitchPeriodsRaw = pitchFeatsAt.clone();
        }
        else
        {
            using var previousFeats = pitchFeats.narrow(0, 0, bandRangeMax - 1);
            using var zeroRow = torch.zeros(new long[] { 1, length }, dtype: torch.ScalarType.Float32);
            using var shiftedFeats = torch.cat(new[] { zeroRow, previousFeats }, dim: 0);
            pitchPeriodsRaw = pitchFeatsAt - shiftedFeats;
        }

        // Takes ownership of the band tensor so both branches dispose it the same way.
        using var pitchPeriods = pitchPeriodsRaw;

        using var gatheredIndices = pitchPeriods.argmax(dim: 0, keepdim: false);
        using var gatheredValues = pitchPeriods.gather(0, gatheredIndices.unsqueeze(0)).squeeze(0);

        // The octave-down ratio is kept only when the best band index exceeds 96; the clamp just
        // keeps the gather in range for masked frames.
        using var pitchDownIndices = (gatheredIndices - pitchBinsPerOctave).clamp(1, Math.Max(1, bandRangeMax - 1));
        using var pitchDownValues = pitchPeriods.gather(0, pitchDownIndices.unsqueeze(0)).squeeze(0);
        using var downMask = gatheredIndices.gt(pitchBinsPerOctave);
        using var pitchDownProbs =
            torch.where(
                downMask,
                pitchDownValues,
                torch.zeros_like(pitchDownValues)) / (gatheredValues + 1e-6f);

        using var pitchUpIndices = (gatheredIndices + pitchBinsPerOctave).clamp(0, bandRangeMax - 1);
        using var pitchUpValues = pitchPeriods.gather(0, pitchUpIndices.unsqueeze(0)).squeeze(0);
        // The octave-up ratio is kept only when a band one octave higher still fits inside the
        // class range.
        var basePitchIndexForUp = classSize - bandWidth - pitchBinsPerOctave;
        using var upMask = gatheredIndices.le(basePitchIndexForUp);
        using var pitchUpProbs =
            torch.where(
                upMask,
                pitchUpValues,
                torch.zeros_like(pitchUpValues)) / (gatheredValues + 1e-6f);

        // Looks at the 4 classes inside the chosen band and adds the offset of the largest, giving
        // a single class index per frame.
        using var offsets = torch.arange(0, bandWidth, dtype: torch.ScalarType.Int64).reshape(bandWidth, 1);
        using var idx = gatheredIndices.unsqueeze(0) + offsets;
        using var pitchAbsVals = outputProbs.gather(0, idx);
        using var bestOffsets = pitchAbsVals.argmax(dim: 0, keepdim: false);
        var pitchIndices = gatheredIndices + bestOffsets;
        var pitchProbs = torch.stack(new[] { pitchAbs, pitchDownProbs, pitchUpProbs }, dim: 0);
        // The two results outlive the dispose scope; everything else created inside it is freed
        // when it closes.
        return scope.MoveToOuter(pitchIndices, pitchProbs);
    }

    /// <summary>
    /// Mirrors without repeating the edge sample: pad 2 on [a, b, c] gives [c, b, a, b, c]. With
    /// pad ≤ 0 the same array is returned rather than a copy, an empty input gives pad zeros, and
    /// an input no longer than pad repeats its first value, so [a, b] becomes [a, a, a, b].
    /// </summary>
    private static float[] ReflectPadLeft(float[] src, int pad)
    {
        if (pad <= 0)
        {
            return src;
        }
        if (src.Length == 0)
        {
            return new float[pad];
        }
        if (src.Length <= pad)
        {
            // reflect needs more room on edge; repeat first sample.
            var padded = new float[src.Length + pad];
            for (var i = 0; i < pad; i++)
            {
                padded[i] = src[0];
            }
            Array.Copy(src, 0, padded, pad, src.Length);
            return padded;
        }

        var outArr = new float[src.Length + pad];
        for (var i = 0; i < pad; i++)
        {
            outArr[i] = src[pad - i];
        }
        Array.Copy(src, 0, outArr, pad, src.Length);
        return outArr;
    }

    /// <summary>
    /// Same rules as the float overload, for quantized pitch bins.
    /// </summary>
    private static long[] ReflectPadLeft(long[] src, int pad)
    {
        if (pad <= 0)
        {
            return src;
        }
        if (src.Length == 0)
        {
            return new long[pad];
        }
        if (src.Length <= pad)
        {
            // reflect needs more room on edge; repeat first sample.
            var padded = new long[src.Length + pad];
            for (var i = 0; i < pad; i++)
            {
                padded[i] = src[0];
            }
            Array.Copy(src, 0, padded, pad, src.Length);
            return padded;
        }

        var outArr = new long[src.Length + pad];
        for (var i = 0; i < pad; i++)
        {
            outArr[i] = src[pad - i];
        }
        Array.Copy(src, 0, outArr, pad, src.Length);
        return outArr;
    }

    /// <summary>
    /// src is row-major [channels, length]; each row is padded on its own and the output rows are
    /// length + pad wide.
    /// </summary>
    private static float[] ReflectPadLeftChannels(
        float[] src,
        int channels,
        int length,
        int pad)
    {
        var outLen = length + pad;
        var outArr = new float[channels * outLen];
        for (var c = 0; c < channels; c++)
        {
            var row = new float[length];
            for (var i = 0; i < length; i++)
            {
                row[i] = src[(c * length) + i];
            }
            var padded = ReflectPadLeft(row, pad);
            for (var i = 0; i < outLen; i++)
            {
                outArr[(c * outLen) + i] = padded[i];
            }
        }
        return outArr;
    }

    /// <summary>
    /// A bare tensor is returned as is; otherwise the output is flattened and must hold exactly one
    /// tensor. On mismatch every tensor found is disposed before throwing, and on success the
    /// caller owns the result.
    /// </summary>
    private static torch.Tensor ExpectTensor(object? obj, string label)
    {
        if (obj is torch.Tensor tensor)
        {
            return tensor;
        }

        var tensors = FlattenTensorOutputs(obj);
        if (tensors.Count == 1)
        {
            return tensors[0];
        }

        DisposeMany(tensors);
        throw new InvalidOperationException($"Unexpected output type from {label}: {obj?.GetType().FullName ?? "null"}");
    }

    /// <summary>
    /// Accepts a tuple whose first two items are tensors, or any nesting that flattens to at least
    /// two; tensors found after the first two are disposed.
    /// </summary>
    private static (torch.Tensor, torch.Tensor) ExpectTwoTensors(object? obj, string label)
    {
        if (obj is ITuple tuple && tuple.Length >= 2 && tuple[0] is torch.Tensor t1 && tuple[1] is torch.Tensor t2)
        {
            return (t1, t2);
        }

        var tensors = FlattenTensorOutputs(obj);
        if (tensors.Count >= 2)
        {
            var first = tensors[0];
            var second = tensors[1];
            for (var i = 2; i < tensors.Count; i++)
            {
                tensors[i].Dispose();
            }
            return (first, second);
        }

        DisposeMany(tensors);
        throw new InvalidOperationException($"Unexpected output type from {label}: {obj?.GetType().FullName ?? "null"}");
    }

    private static List<torch.Tensor> FlattenTensorOutputs(object? obj)
    {
        var tensors = new List<torch.Tensor>();
        FlattenTensorOutputsImpl(obj, tensors);
        return tensors;
    }

    /// <summary>
    /// Recurses through tuples and enumerables in order and silently skips anything else; strings
    /// are excluded because a string enumerates characters, not tensors.
    /// </summary>
    private static void FlattenTensorOutputsImpl(object? obj, List<torch.Tensor> output)
    {
        switch (obj)
        {
            case null:
                return;
            case torch.Tensor tensor:
                output.Add(tensor);
                return;
            case ITuple tuple:
            {
                for (var i = 0; i < tuple.Length; i++)
                {
                    FlattenTensorOutputsImpl(tuple[i], output);
                }
                return;
            }
            case IEnumerable enumerable when obj is not string:
            {
                foreach (var item in enumerable)
                {
                    FlattenTensorOutputsImpl(item, output);
                }
                return;
            }
        }
    }

    private static void DisposeMany(IEnumerable<torch.Tensor> tensors)
    {
        foreach (var tensor in tensors)
        {
            tensor.Dispose();
        }
    }

    /// <summary>
    /// Uses ex.ToString so text from inner exceptions is also searched.
    /// </summary>
    private static bool LooksLikeSpeakerOutOfRange(Exception ex)
    {
        var message = ex.ToString();
        return message.Contains("index out of range", StringComparison.OrdinalIgnoreCase)
               || message.Contains("out of bounds", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches reshape and divisible-by-4 errors so CanRunPhoneExtractor can treat a rejected
    /// length as false; any other error still propagates.
    /// </summary>
    private static bool LooksLikeLengthAlignmentIssue(Exception ex)
    {
        var message = ex.ToString();
        return (message.Contains("shape '", StringComparison.OrdinalIgnoreCase)
                && message.Contains("is invalid for input of size", StringComparison.OrdinalIgnoreCase))
            || message.Contains("x = x.view(batch_size, channels, length // 4, 4)", StringComparison.OrdinalIgnoreCase)
            || message.Contains("assert length % 4 == 0", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Built once per instance; the probe runs the phone extractor repeatedly, so it is costly only
    /// on the first streaming call.
    /// </summary>
    private int[] GetAppendByResidue()
    {
        _appendByResidueCache ??= BuildPhoneAppendByResidue();
        return _appendByResidueCache;
    }

    /// <summary>
    /// For each residue r, tries (48 + r + m) frames of 160 samples for m = 0 to 512 and records
    /// m·160 for the first length the extractor accepts. If, say, only frame counts divisible by 4
    /// were accepted, residue 3 would get 160. The table relies on acceptance depending only on
    /// frame count modulo 4.
    /// </summary>
    private int[] BuildPhoneAppendByResidue()
    {
        var append = new int[4];
        if (_phoneExtractor is null)
        {
            return append;
        }

        for (var residue = 0; residue < 4; residue++)
        {
            var foundForResidue = false;
            for (var m = 0; m <= 512; m++)
            {
                var sampleLength = (48 + residue + m) * 160;
                if (!CanRunPhoneExtractor(sampleLength))
                {
                    continue;
                }

                append[residue] = m * 160;
                foundForResidue = true;
                break;
            }

            if (!foundForResidue)
            {
                throw new InvalidOperationException($"Unable to build phone append table for residue={residue}.");
            }
        }

        return append;
    }

    /// <summary>
    /// Runs the extractor on silence of the given length; success means the length is usable, and
    /// the output is disposed at once.
    /// </summary>
    private bool CanRunPhoneExtractor(int sampleLength)
    {
        if (_phoneExtractor is null)
        {
            return true;
        }

        try
        {
            using var wave = torch.zeros(new long[] { 1, 1, sampleLength }, dtype: torch.ScalarType.Float32);
            using var outputs = ExpectTensor(_phoneExtractor.forward(wave), "phone_extractor.forward.precheck");
            return true;
        }
        catch (Exception ex) when (LooksLikeLengthAlignmentIssue(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Places a before b in a new array; neither input is modified.
    /// </summary>
    private static float[] Concat(float[] a, float[] b)
    {
        var outArr = new float[a.Length + b.Length];
        Array.Copy(a, 0, outArr, 0, a.Length);
        Array.Copy(b, 0, outArr, a.Length, b.Length);
        return outArr;
    }

    private static long[] Concat(long[] a, long[] b)
    {
        var outArr = new long[a.Length + b.Length];
        Array.Copy(a, 0, outArr, 0, a.Length);
        Array.Copy(b, 0, outArr, a.Length, b.Length);
        return outArr;
    }

    /// <summary>
    /// prevTail holds two values per channel in channel order; output is [3, coreLen + 2] with the
    /// two carried frames ahead of each channel's core frames.
    /// </summary>
    private static float[] ConcatPitchFeatures(float[] prevTail, float[] core, int coreLen)
    {
        var rowStride = coreLen + 2;
        var outArr = new float[3 * rowStride];
        for (var c = 0; c < 3; c++)
        {
            outArr[(c * rowStride) + 0] = prevTail[(c * 2) + 0];
            outArr[(c * rowStride) + 1] = prevTail[(c * 2) + 1];
            Array.Copy(
                core,
                (c * coreLen),
                outArr,
                (c * rowStride) + 2,
                coreLen);
        }
        return outArr;
    }
}
