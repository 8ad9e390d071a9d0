using System.Runtime.InteropServices;
using BeatriceSharp;
using TorchSharp;
using Ralsaro.Services;

namespace BeatriceSharp
{
    internal sealed class BeatriceEngine : IDisposable
    {
        private const int TorchThreads = 2;
        private static int _torchConfigured;
        private const int InputSampleRate = 16000;
        private const int OutputSampleRate = 24000;

        private int _speakerId;
        private float _targetPitchHz;
        private float _pitchShiftSemitone;
        private float _pitchCorrection;
        private int _pitchCorrectionType;
        private float _formantShiftSemitone;
        private const float MinFormantShiftSemitone = -2f;
        private const float MaxFormantShiftSemitone = 2f;

        private bool _reverbEnabled;
        private bool _reverbInitialized;
        private const int PendingControlReverb = 1;
        private const int PendingControlTargetPitch = 2;
        private const int PendingControlIntonation = 4;
        private const int PendingControlFormant = 8;
        private int _pendingControlFlags;
        private bool _requestedReverbEnabled;
        private float _requestedTargetPitchHz;
        private float _requestedFormantShiftSemitone;
        private static readonly float[] ReverbCombDelayMs = new[] { 29.7f, 37.1f, 41.1f, 43.7f };
        private static readonly float[] ReverbCombFeedbackOffsets = new[] { 0.06f, 0.03f, 0.04f, 0.02f };
        private static readonly float[] ReverbAllpassDelayMs = new[] { 5.0f, 1.7f };
        private const float DefaultReverbAmount = 0.45f;
        private const float ReverbDisableThreshold = 1e-6f;
        private const float ReverbAllpassFeedback = 0.5f;
        private readonly float[][] _reverbCombBuffers = new float[4][];
        private readonly int[] _reverbCombIndices = new int[4];
        private readonly float[] _reverbCombFilterStore = new float[4];
        private readonly float[] _reverbCombFeedback = new float[4];
        private readonly float[][] _reverbAllpassBuffers = new float[2][];
        private readonly int[] _reverbAllpassIndices = new int[2];
        private float[] _reverbPredelayBuffer = Array.Empty<float>();
        private int _reverbPredelayIndex;
        private int _reverbSampleRate;
        private float _reverbInputLevel;
        private float _reverbLevelA;
        private float _reverbDamp;
        private float _reverbWet;
        private float _reverbDry;

        private BeatriceStreamer _streamer;

        // Minimal-copy sliding window:
        // keep input as a List and logically prune via head index.
        private int _bufferStartSample16k;
        private int _inputBufferHeadIndex;
        private readonly List<float> _inputBuffer16k = new List<float>();

        private int _totalReceivedSamples16k;
        private int _nextStartSample16k;
        private int _lastFlushTailStart16k = int.MinValue;

        private readonly List<short> _pendingOutput24k = new List<short>();
        private float[] _renderedTail24k = Array.Empty<float>();
        private int _renderedTailCount24k;
        private int _renderedTailWritePos24k;
        private float[] _overlapTail24k;
        private int _overlapTailLen24k;

        private float[] _alignExistingScratch24k = Array.Empty<float>();
        private float[] _crossfadeFadeIn24k = Array.Empty<float>();
        private float[] _crossfadeFadeOut24k = Array.Empty<float>();
        private int _crossfadeLen24k;
        private bool _crossfadeUsesSqrtHann;

        private string _cachedSeamWindowName;
        private bool _cachedSeamWindowIsSqrtHann = true;

        private int _chunkMs = 90;
        private int _leftContextMs = 110;
        private int _rightContextMs = 10;
        private int _overlapMs = 30;
        private int _centerSamples16k;
        private int _leftContextSamples16k;
        private int _rightContextSamples16k;
        private int _overlapSamples16k;
        private int _hopSamples16k;
        private int _overlapSamples24k;

        private string _streamPadMode = "reflect";
        private string _seamWindow = "sqrt_hann";
        private int _seamAlignMaxShift = 8;
        private float _averageSourcePitch = 108.0f;
        private float _intonationIntensity = 1.0f;
        private float _effectivePitchShiftSemitone;
        private float _targetPitchAutoShiftSemitone;
        private double _targetPitchRunningHzSum;
        private int _targetPitchRunningCount;
        private bool _averageSourcePitchInitialized;
        private volatile float _publishedSourcePitchHz;
        private float _requestedReverbAmount = DefaultReverbAmount;
        private float _requestedIntonationIntensity = 1.0f;
        private float _reverbAmount = DefaultReverbAmount;

        private const int VadCenterWindowSamples = 1440; // 90ms at 16k
        private const int VadEnterSpeechChunks = 2;
        private const int VadExitSpeechChunks = 3;

        private bool _vadSpeechState;
        private int _vadSpeechStreak;
        private int _vadSilenceStreak;
        private readonly IVoiceActivityDetector _voiceActivityDetector;
        private readonly short[] _vadCenterWindowPcm16 = new short[VadCenterWindowSamples];

        public BeatriceEngine(IVoiceActivityDetector voiceActivityDetector)
        {
            _voiceActivityDetector = voiceActivityDetector;
            _requestedTargetPitchHz = _targetPitchHz;
            _requestedIntonationIntensity = _intonationIntensity;
            _requestedFormantShiftSemitone = _formantShiftSemitone;
            _requestedReverbEnabled = _reverbEnabled;
            _requestedReverbAmount = _reverbAmount;
        }

        public int InputChunkSamples => Math.Max(1, (int)(InputSampleRate * _chunkMs / 1000.0));
        public static int InputRate => InputSampleRate;
        public static int OutputRate => OutputSampleRate;

        public float? AverageSourcePitchHz
        {
            get
            {
                float p = _publishedSourcePitchHz;
                return p > 0f ? p : null;
            }
        }

        public Exception LastError { get; private set; }

        private static void ConfigureTorchThreads()
        {
            if (Interlocked.Exchange(ref _torchConfigured, 1) != 0)
            {
                return;
            }

            torch.set_num_threads(Math.Min(TorchThreads, Environment.ProcessorCount));
            try
            {
                torch.set_num_interop_threads(1);
            }
            catch (Exception)
            {
            }
        }

        public bool LoadModel(string modelPath)
        {
            try
            {
                LastError = null;
                Release();
                ConfigureTorchThreads();
                if (string.IsNullOrWhiteSpace(modelPath))
                {
                    return false;
                }

                string entryPath = ResolveModelEntryPath(Path.GetFullPath(modelPath));
                _streamer = new BeatriceStreamer(entryPath);
                _streamer.ResetStreamingState();
                ResetStreamState();
                RecomputeGeometry();
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex;
                Release();
                return false;
            }
        }

        public void SetStreamGeometry(int chunkMs, int leftContextMs, int rightContextMs, int overlapMs)
        {
            _chunkMs = Math.Max(1, chunkMs);
            _leftContextMs = Math.Max(0, leftContextMs);
            _rightContextMs = Math.Max(0, rightContextMs);
            _overlapMs = Math.Clamp(overlapMs, 0, _chunkMs - 1);

            _streamer?.ResetStreamingState();
            ResetStreamState();
            RecomputeGeometry();
        }

        public void ChangePitch(float targetPitchHz)
        {
            Volatile.Write(ref _requestedTargetPitchHz, targetPitchHz);
            MarkControlPending(PendingControlTargetPitch);
        }

        public void ChangeIntonationIntensity(float intonationIntensity)
        {
            Volatile.Write(ref _requestedIntonationIntensity, intonationIntensity);
            MarkControlPending(PendingControlIntonation);
        }

        public void ChangeFormantShift(float formantShiftSemitone)
        {
            Volatile.Write(ref _requestedFormantShiftSemitone, NormalizeFormantShift(formantShiftSemitone));
            MarkControlPending(PendingControlFormant);
        }

        public void SetReverbAmount(float amount)
        {
            float normalized = NormalizeReverbAmount(amount);
            Volatile.Write(ref _requestedReverbAmount, normalized);
            Volatile.Write(ref _requestedReverbEnabled, normalized > ReverbDisableThreshold);
            MarkControlPending(PendingControlReverb);
        }

        public int Process(short[] inputChunk16k, Span<short> outputBuffer24k, out int outputSampleCount)
        {
            outputSampleCount = 0;

            int status = ProcessCore(inputChunk16k);
            if (status != 0)
            {
                return status;
            }

            if (_pendingOutput24k.Count == 0)
            {
                return 0;
            }
            if (outputBuffer24k.Length < _pendingOutput24k.Count)
            {
                return 3;
            }

            outputSampleCount = DrainPendingOutput(outputBuffer24k);
            return 0;
        }

        private int ProcessCore(short[] inputChunk16k)
        {
            if (_streamer == null)
            {
                return 1;
            }

            if (inputChunk16k == null)
            {
                return 2;
            }

            try
            {
                ApplyPendingRealtimeControls();
                if (inputChunk16k.Length > 0)
                {
                    AppendInput(inputChunk16k);
                    ProcessReadyFrames(false);
                }
                else
                {
                    ProcessReadyFrames(true);
                    FlushOverlapTail();
                }

                return 0;
            }
            catch (Exception ex)
            {
                LastError = ex;
                return -1;
            }
        }

        private int DrainPendingOutput(Span<short> destination)
        {
            int count = _pendingOutput24k.Count;
            CollectionsMarshal.AsSpan(_pendingOutput24k).CopyTo(destination);
            _pendingOutput24k.Clear();
            return count;
        }

        private void MarkControlPending(int mask)
        {
            int oldFlags;
            int newFlags;
            do
            {
                oldFlags = Volatile.Read(ref _pendingControlFlags);
                newFlags = oldFlags | mask;
            } while (Interlocked.CompareExchange(ref _pendingControlFlags, newFlags, oldFlags) != oldFlags);
        }

        private void ApplyPendingRealtimeControls()
        {
            int flags = Interlocked.Exchange(ref _pendingControlFlags, 0);
            if (flags == 0)
            {
                return;
            }

            if ((flags & PendingControlTargetPitch) != 0)
            {
                _targetPitchHz = Volatile.Read(ref _requestedTargetPitchHz);
                _targetPitchAutoShiftSemitone = 0f;
                _targetPitchRunningHzSum = 0.0;
                _targetPitchRunningCount = 0;
                _effectivePitchShiftSemitone = _pitchShiftSemitone;
            }

            if ((flags & PendingControlIntonation) != 0)
            {
                _intonationIntensity = Volatile.Read(ref _requestedIntonationIntensity);
            }

            if ((flags & PendingControlFormant) != 0)
            {
                _formantShiftSemitone = Volatile.Read(ref _requestedFormantShiftSemitone);
            }

            if ((flags & PendingControlReverb) != 0)
            {
                float requestedAmount = NormalizeReverbAmount(Volatile.Read(ref _requestedReverbAmount));
                bool enabled = Volatile.Read(ref _requestedReverbEnabled) && requestedAmount > ReverbDisableThreshold;
                bool amountChanged = Math.Abs(_reverbAmount - requestedAmount) > ReverbDisableThreshold;

                if (amountChanged)
                {
                    _reverbAmount = requestedAmount;
                    if (_reverbEnabled)
                    {
                        EnsureReverbInitialized(true);
                    }
                }

                if (_reverbEnabled != enabled)
                {
                    _reverbEnabled = enabled;
                    if (_reverbEnabled)
                    {
                        EnsureReverbInitialized(amountChanged);
                    }
                    ResetReverbState();
                }
            }
        }

        public void Release()
        {
            _streamer?.Dispose();
            _streamer = null;
            ResetStreamState();
        }

        public void Dispose()
        {
            Release();
        }

        private void RecomputeGeometry()
        {
            _centerSamples16k = Math.Max(1, (int)(InputSampleRate * _chunkMs / 1000.0));
            _leftContextSamples16k = Math.Max(0, (int)(InputSampleRate * _leftContextMs / 1000.0));
            _rightContextSamples16k = Math.Max(0, (int)(InputSampleRate * _rightContextMs / 1000.0));
            _overlapSamples16k = Math.Max(0, (int)(InputSampleRate * _overlapMs / 1000.0));
            _overlapSamples16k = Math.Min(_overlapSamples16k, Math.Max(0, _centerSamples16k - 1));
            _hopSamples16k = Math.Max(1, _centerSamples16k - _overlapSamples16k);
            _overlapSamples24k = (int)(_overlapSamples16k * (long)OutputSampleRate / InputSampleRate);
        }

        private void ResetStreamState()
        {
            _bufferStartSample16k = 0;
            _inputBufferHeadIndex = 0;
            _totalReceivedSamples16k = 0;
            _nextStartSample16k = 0;
            _lastFlushTailStart16k = int.MinValue;

            _inputBuffer16k.Clear();
            _pendingOutput24k.Clear();

            _renderedTailCount24k = 0;
            _renderedTailWritePos24k = 0;
            _overlapTail24k = null;
            _overlapTailLen24k = 0;
            _effectivePitchShiftSemitone = _pitchShiftSemitone;
            _targetPitchAutoShiftSemitone = 0f;
            _targetPitchRunningHzSum = 0.0;
            _targetPitchRunningCount = 0;
            _averageSourcePitchInitialized = false;
            _publishedSourcePitchHz = 0f;
            _vadSpeechState = false;
            _vadSpeechStreak = 0;
            _vadSilenceStreak = 0;
            ResetReverbState();
        }

        private void AppendInput(short[] inputChunk16k)
        {
            _inputBuffer16k.EnsureCapacity(_inputBuffer16k.Count + inputChunk16k.Length);
            for (int i = 0; i < inputChunk16k.Length; i++)
            {
                _inputBuffer16k.Add(inputChunk16k[i] / 32768.0f);
            }

            _totalReceivedSamples16k += inputChunk16k.Length;
        }

        private void ProcessReadyFrames(bool flush)
        {
            while (true)
            {
                int start = _nextStartSample16k;
                if (start >= _totalReceivedSamples16k)
                {
                    break;
                }

                if (!flush && start + _centerSamples16k + _rightContextSamples16k > _totalReceivedSamples16k)
                {
                    break;
                }

                ProcessOneStart(start);
                _nextStartSample16k += _hopSamples16k;
            }

            if (flush)
            {
                int tailStart = _totalReceivedSamples16k - _centerSamples16k;
                // Only when the last regular chunk stopped short of the end; else the tail would repeat output.
                if (tailStart > 0 && tailStart > _nextStartSample16k - _hopSamples16k && !IsRegularStart(tailStart) && tailStart != _lastFlushTailStart16k)
                {
                    ProcessOneStart(tailStart);
                    _lastFlushTailStart16k = tailStart;
                }
            }

            PruneInputBuffer(flush);
        }

        private bool IsRegularStart(int start)
        {
            return start >= 0 && (start % _hopSamples16k) == 0;
        }

        private void ProcessOneStart(int startAbs16k)
        {
            if (_streamer == null)
            {
                throw new InvalidOperationException("Model is not loaded.");
            }

            int startRel = startAbs16k - _bufferStartSample16k;
            int ringCount = _inputBuffer16k.Count - _inputBufferHeadIndex;
            if (startRel < 0 || startRel > ringCount)
            {
                throw new InvalidOperationException("Input buffer window is inconsistent.");
            }

            var (yCenter, srcPitch) = _streamer.InferStreamingCenterChunk(
                _inputBuffer16k,
                _inputBufferHeadIndex,
                ringCount,
                startRel,
                _centerSamples16k,
                _leftContextSamples16k,
                _rightContextSamples16k,
                _speakerId,
                _effectivePitchShiftSemitone,
                _averageSourcePitch,
                _intonationIntensity,
                _pitchCorrection,
                _pitchCorrectionType,
                _formantShiftSemitone,
                _streamPadMode);

            if (ShouldUpdatePitchFromCenterWindow(startRel, ringCount, out _, out _))
            {
                UpdateAverageSourcePitch(srcPitch);
                UpdateTargetPitch(srcPitch);
            }

            if (_seamAlignMaxShift > 0)
            {
                yCenter = AlignCenterToPrevious(yCenter, _seamAlignMaxShift);
            }

            EmitCenterWithWindow(yCenter);
        }

        private bool ShouldUpdatePitchFromCenterWindow(int startRel, int sourceCount, out int speechFrames, out bool isSpeechWindow)
        {
            speechFrames = 0;
            isSpeechWindow = true;

            int sourceAvailable = Math.Min(_centerSamples16k, Math.Max(0, sourceCount - startRel));
            if (sourceAvailable < VadCenterWindowSamples)
            {
                return true;
            }

            int offset = startRel + ((sourceAvailable - VadCenterWindowSamples) / 2);
            int absOffset = _inputBufferHeadIndex + offset;
            for (int i = 0; i < VadCenterWindowSamples; i++)
            {
                int v = (int)Math.Round(_inputBuffer16k[absOffset + i] * 32768.0f);
                _vadCenterWindowPcm16[i] = (short)Math.Clamp(v, short.MinValue, short.MaxValue);
            }

            bool speech = _voiceActivityDetector.IsSpeech90Ms(_vadCenterWindowPcm16, out speechFrames);
            isSpeechWindow = speech;
            if (speech)
            {
                _vadSpeechStreak++;
                _vadSilenceStreak = 0;
                if (!_vadSpeechState && _vadSpeechStreak >= VadEnterSpeechChunks)
                {
                    _vadSpeechState = true;
                }
            }
            else
            {
                _vadSilenceStreak++;
                _vadSpeechStreak = 0;
                if (_vadSpeechState && _vadSilenceStreak >= VadExitSpeechChunks)
                {
                    _vadSpeechState = false;
                }
            }

            return _vadSpeechState;
        }

        private void UpdateAverageSourcePitch(float? srcChunkPitchHz)
        {
            if (!srcChunkPitchHz.HasValue || srcChunkPitchHz.Value <= 1e-6f)
            {
                return;
            }

            float srcPitchNote = (float)(96.0 * Math.Log(srcChunkPitchHz.Value / 55.0, 2.0));
            if (float.IsNaN(srcPitchNote) || float.IsInfinity(srcPitchNote))
            {
                return;
            }

            if (!_averageSourcePitchInitialized)
            {
                _averageSourcePitch = srcPitchNote;
                _averageSourcePitchInitialized = true;
                PublishSourcePitch();
                return;
            }

            _averageSourcePitch = (0.9f * _averageSourcePitch) + (0.1f * srcPitchNote);
            PublishSourcePitch();
        }

        private void PublishSourcePitch()
        {
            _publishedSourcePitchHz = (float)(55.0 * Math.Pow(2.0, _averageSourcePitch / 96.0));
        }

        private void UpdateTargetPitch(float? srcChunkPitchHz)
        {
            if (_targetPitchHz <= 0f || !srcChunkPitchHz.HasValue || srcChunkPitchHz.Value <= 1e-6f)
            {
                return;
            }

            _targetPitchRunningHzSum += srcChunkPitchHz.Value;
            _targetPitchRunningCount++;

            double averageHz = _targetPitchRunningHzSum / Math.Max(1, _targetPitchRunningCount);

            float desiredAutoShift = (float)(12.0 * Math.Log(_targetPitchHz / averageHz, 2.0));
            _targetPitchAutoShiftSemitone = (0.8f * _targetPitchAutoShiftSemitone) + (0.2f * desiredAutoShift);
            _targetPitchAutoShiftSemitone = Math.Clamp(_targetPitchAutoShiftSemitone, -24f, 24f);
            _effectivePitchShiftSemitone = _pitchShiftSemitone + _targetPitchAutoShiftSemitone;
        }

        private void EmitCenterWithWindow(float[] centerOut24k)
        {
            if (centerOut24k.Length == 0)
            {
                return;
            }

            EnsureRenderedTailCapacityForCurrentConfig();
            EnsurePendingOutputCapacityForChunk(centerOut24k.Length + _overlapTailLen24k);

            int blendLen = Math.Min(_overlapSamples24k, centerOut24k.Length / 2);
            int firstIdx = 0;

            if (_overlapTail24k != null && _overlapTailLen24k > 0)
            {
                int commonLen = Math.Min(_overlapTailLen24k, centerOut24k.Length);
                int tailHead = _overlapTailLen24k - commonLen;

                for (int i = 0; i < tailHead; i++)
                {
                    AppendOutputSample(_overlapTail24k[i]);
                }

                bool useSqrtHann = IsSqrtHannWindow();
                EnsureCrossfadeGains(commonLen, useSqrtHann);

                for (int i = 0; i < commonLen; i++)
                {
                    float blended = (_overlapTail24k[tailHead + i] * _crossfadeFadeOut24k[i]) + (centerOut24k[i] * _crossfadeFadeIn24k[i]);
                    AppendOutputSample(blended);
                }
                firstIdx = commonLen;
            }

            int nextTailLen = Math.Min(blendLen, Math.Max(0, centerOut24k.Length - firstIdx));
            int emitEnd = Math.Max(0, centerOut24k.Length - firstIdx - nextTailLen);
            for (int i = 0; i < emitEnd; i++)
            {
                AppendOutputSample(centerOut24k[firstIdx + i]);
            }

            if (nextTailLen > 0)
            {
                if (_overlapTail24k == null || _overlapTail24k.Length < nextTailLen)
                {
                    _overlapTail24k = new float[nextTailLen];
                }
                Array.Copy(centerOut24k, centerOut24k.Length - nextTailLen, _overlapTail24k, 0, nextTailLen);
                _overlapTailLen24k = nextTailLen;
            }
            else
            {
                _overlapTailLen24k = 0;
            }
        }

        private void EnsureCrossfadeGains(int blendLen, bool useSqrtHann)
        {
            if (blendLen <= 0)
            {
                return;
            }

            if (_crossfadeLen24k == blendLen
                && _crossfadeUsesSqrtHann == useSqrtHann
                && _crossfadeFadeIn24k.Length >= blendLen
                && _crossfadeFadeOut24k.Length >= blendLen)
            {
                return;
            }

            if (_crossfadeFadeIn24k.Length < blendLen)
            {
                _crossfadeFadeIn24k = new float[blendLen];
                _crossfadeFadeOut24k = new float[blendLen];
            }

            if (blendLen == 1)
            {
                _crossfadeFadeIn24k[0] = useSqrtHann ? 0f : 1f;
                _crossfadeFadeOut24k[0] = 1f - _crossfadeFadeIn24k[0];
            }
            else if (useSqrtHann)
            {
                for (int i = 0; i < blendLen; i++)
                {
                    float t = i / (float)(blendLen - 1);
                    _crossfadeFadeIn24k[i] = MathF.Sin(MathF.PI * 0.5f * t);
                    _crossfadeFadeOut24k[i] = MathF.Cos(MathF.PI * 0.5f * t);
                }
            }
            else
            {
                for (int i = 0; i < blendLen; i++)
                {
                    float t = i / (float)(blendLen - 1);
                    _crossfadeFadeIn24k[i] = t;
                    _crossfadeFadeOut24k[i] = 1f - t;
                }
            }

            _crossfadeLen24k = blendLen;
            _crossfadeUsesSqrtHann = useSqrtHann;
        }

        private void FlushOverlapTail()
        {
            if (_overlapTail24k == null || _overlapTailLen24k == 0)
            {
                return;
            }

            EnsureRenderedTailCapacityForCurrentConfig();
            _pendingOutput24k.EnsureCapacity(_pendingOutput24k.Count + _overlapTailLen24k);
            for (int i = 0; i < _overlapTailLen24k; i++)
            {
                AppendOutputSample(_overlapTail24k[i]);
            }

            _overlapTailLen24k = 0;
        }

        private void AppendOutputSample(float value)
        {
            float clamped = Math.Clamp(value, -1f, 1f);
            float shaped = _reverbEnabled
                ? ProcessReverbSample(clamped)
                : clamped;
            float scaled = shaped * 32767.0f;
            short encoded = scaled >= 0f
                ? (short)(scaled + 0.5f)
                : (short)(scaled - 0.5f);
            _pendingOutput24k.Add(encoded);

            if (_renderedTailCount24k < _renderedTail24k.Length)
            {
                _renderedTailCount24k++;
            }

            _renderedTail24k[_renderedTailWritePos24k] = clamped;
            _renderedTailWritePos24k++;
            if (_renderedTailWritePos24k >= _renderedTail24k.Length)
            {
                _renderedTailWritePos24k = 0;
            }
        }

        private void EnsureReverbInitialized(bool forceReconfigure = false)
        {
            if (_reverbInitialized && _reverbSampleRate == OutputRate && !forceReconfigure)
            {
                return;
            }

            _reverbSampleRate = OutputRate;
            float amount = _reverbAmount;
            const float reverbTimeSeconds = 0.04f;

            _reverbLevelA = MathF.Exp(-(1.0f / _reverbSampleRate) / reverbTimeSeconds);

            _reverbDamp = 0.18f + (0.45f * amount);
            float feedbackBase = 0.58f + (0.34f * amount);

            _reverbWet = 0.08f + (0.42f * amount);
            _reverbDry = Math.Clamp(1.0f - (0.55f * _reverbWet), 0.65f, 1.0f);

            for (int i = 0; i < _reverbCombBuffers.Length; i++)
            {
                int delay = Math.Max(1, (int)MathF.Round(_reverbSampleRate * ReverbCombDelayMs[i] / 1000.0f));
                _reverbCombBuffers[i] = new float[delay];
                _reverbCombIndices[i] = 0;
                _reverbCombFilterStore[i] = 0f;
                _reverbCombFeedback[i] = Math.Clamp(feedbackBase - ReverbCombFeedbackOffsets[i], 0.25f, 0.92f);
            }

            for (int i = 0; i < _reverbAllpassBuffers.Length; i++)
            {
                int delay = Math.Max(1, (int)MathF.Round(_reverbSampleRate * ReverbAllpassDelayMs[i] / 1000.0f));
                _reverbAllpassBuffers[i] = new float[delay];
                _reverbAllpassIndices[i] = 0;
            }

            int predelay = Math.Max(1, (int)MathF.Round(_reverbSampleRate * 0.011f));
            _reverbPredelayBuffer = new float[predelay];
            _reverbPredelayIndex = 0;
            _reverbInputLevel = 0f;
            _reverbInitialized = true;
        }

        private void ResetReverbState()
        {
            for (int i = 0; i < _reverbCombBuffers.Length; i++)
            {
                float[] buffer = _reverbCombBuffers[i];
                if (buffer != null)
                {
                    Array.Clear(buffer, 0, buffer.Length);
                }
                _reverbCombIndices[i] = 0;
                _reverbCombFilterStore[i] = 0f;
            }

            for (int i = 0; i < _reverbAllpassBuffers.Length; i++)
            {
                float[] buffer = _reverbAllpassBuffers[i];
                if (buffer != null)
                {
                    Array.Clear(buffer, 0, buffer.Length);
                }
                _reverbAllpassIndices[i] = 0;
            }

            if (_reverbPredelayBuffer.Length > 0)
            {
                Array.Clear(_reverbPredelayBuffer, 0, _reverbPredelayBuffer.Length);
            }
            _reverbPredelayIndex = 0;
            _reverbInputLevel = 0f;
        }

        private float ProcessReverbSample(float input)
        {
            if (!_reverbInitialized)
            {
                EnsureReverbInitialized();
            }

            _reverbInputLevel = (_reverbLevelA * _reverbInputLevel) + ((1f - _reverbLevelA) * (input * input));
            float levelNorm = Math.Clamp((MathF.Sqrt(_reverbInputLevel + 1e-8f) - 0.18f) / 0.55f, 0f, 1f);

            float wet = _reverbWet * (1f - (0.35f * levelNorm));
            float delayed = _reverbPredelayBuffer[_reverbPredelayIndex];
            _reverbPredelayBuffer[_reverbPredelayIndex] = input;
            _reverbPredelayIndex++;
            if (_reverbPredelayIndex >= _reverbPredelayBuffer.Length)
            {
                _reverbPredelayIndex = 0;
            }

            float combMix = 0f;
            for (int i = 0; i < _reverbCombBuffers.Length; i++)
            {
                float[] buffer = _reverbCombBuffers[i];
                int idx = _reverbCombIndices[i];
                float delayedSample = buffer[idx];
                float filtered = (delayedSample * (1f - _reverbDamp)) + (_reverbCombFilterStore[i] * _reverbDamp);
                buffer[idx] = delayed + (filtered * _reverbCombFeedback[i]);
                int nextIdx = idx + 1;
                if (nextIdx >= buffer.Length)
                {
                    nextIdx = 0;
                }
                _reverbCombIndices[i] = nextIdx;
                _reverbCombFilterStore[i] = filtered;
                combMix += delayedSample;
            }

            float wetLine = combMix * 0.25f;
            for (int i = 0; i < _reverbAllpassBuffers.Length; i++)
            {
                float[] buffer = _reverbAllpassBuffers[i];
                int idx = _reverbAllpassIndices[i];
                float bufOut = buffer[idx];
                float wetRaw = -wetLine + bufOut;
                buffer[idx] = wetLine + (bufOut * ReverbAllpassFeedback);
                int nextIdx = idx + 1;
                if (nextIdx >= buffer.Length)
                {
                    nextIdx = 0;
                }
                _reverbAllpassIndices[i] = nextIdx;
                wetLine = wetRaw;
            }

            return Math.Clamp((_reverbDry * input) + (wet * wetLine), -1f, 1f);
        }

        private void EnsureRenderedTailCapacityForCurrentConfig()
        {
            int minCapacity = Math.Max(128, (4 * Math.Max(1, _overlapSamples24k)) + _seamAlignMaxShift + 32);
            EnsureRenderedTailCapacity(minCapacity);
        }

        private void EnsurePendingOutputCapacityForChunk(int appendHint)
        {
            if (appendHint <= 0)
            {
                return;
            }

            _pendingOutput24k.EnsureCapacity(_pendingOutput24k.Count + appendHint);
        }

        private bool IsSqrtHannWindow()
        {
            if (!string.Equals(_cachedSeamWindowName, _seamWindow, StringComparison.Ordinal))
            {
                _cachedSeamWindowName = _seamWindow;
                _cachedSeamWindowIsSqrtHann = string.Equals(_seamWindow, "sqrt_hann", StringComparison.OrdinalIgnoreCase);
            }

            return _cachedSeamWindowIsSqrtHann;
        }

        private float[] AlignCenterToPrevious(float[] yCenter, int maxShift)
        {
            if (maxShift <= 0 || yCenter.Length <= maxShift + 8 || _renderedTailCount24k < 16)
            {
                return yCenter;
            }

            int refLen = Math.Max(1, _overlapSamples24k);
            int corrLen = Math.Min(4 * refLen, Math.Min(_renderedTailCount24k, yCenter.Length - maxShift));
            if (corrLen < 16)
            {
                return yCenter;
            }

            EnsureAlignScratchCapacity(corrLen);
            CopyRenderedTailLast(_alignExistingScratch24k, corrLen);

            double eNorm = Norm(_alignExistingScratch24k, corrLen);
            if (eNorm <= 1e-8)
            {
                return yCenter;
            }

            int bestLag = 0;
            double bestCorr = -1e30;
            for (int lag = -maxShift; lag <= maxShift; lag++)
            {
                int offset = Math.Max(0, lag);
                if (offset + corrLen > yCenter.Length)
                {
                    continue;
                }

                double nNorm = 0.0;
                double num = 0.0;
                for (int i = 0; i < corrLen; i++)
                {
                    float value = yCenter[Math.Max(0, lag + i)];
                    nNorm += value * value;
                    num += _alignExistingScratch24k[i] * value;
                }
                nNorm = Math.Sqrt(nNorm);

                double corr = num / ((nNorm * eNorm) + 1e-8);
                if (corr > bestCorr)
                {
                    bestCorr = corr;
                    bestLag = lag;
                }
            }

            if (bestLag != 0)
            {
                return ShiftWithEdgePad(yCenter, bestLag);
            }

            return yCenter;
        }

        private void PruneInputBuffer(bool flush)
        {
            int keepAbs16k = _nextStartSample16k;
            if (flush)
            {
                keepAbs16k = Math.Max(keepAbs16k, _totalReceivedSamples16k);
            }

            if (keepAbs16k > _totalReceivedSamples16k)
            {
                keepAbs16k = _totalReceivedSamples16k;
            }

            int dropAbs16k = Math.Max(0, keepAbs16k - _leftContextSamples16k);
            int dropRel = dropAbs16k - _bufferStartSample16k;
            if (dropRel <= 0)
            {
                return;
            }

            int currentCount = _inputBuffer16k.Count - _inputBufferHeadIndex;
            dropRel = Math.Min(dropRel, currentCount);
            if (dropRel <= 0)
            {
                return;
            }

            _inputBufferHeadIndex += dropRel;
            _bufferStartSample16k += dropRel;

            // Compact occasionally to avoid unbounded list growth.
            if (_inputBufferHeadIndex >= 16384 && _inputBufferHeadIndex >= (_inputBuffer16k.Count / 2))
            {
                _inputBuffer16k.RemoveRange(0, _inputBufferHeadIndex);
                _inputBufferHeadIndex = 0;
            }
        }

        private void EnsureRenderedTailCapacity(int capacity)
        {
            if (capacity <= 0)
            {
                return;
            }

            if (_renderedTail24k.Length == capacity)
            {
                return;
            }

            var next = new float[capacity];
            int keep = Math.Min(capacity, _renderedTailCount24k);
            if (keep > 0)
            {
                CopyRenderedTailLast(next, keep);
            }

            _renderedTail24k = next;
            _renderedTailCount24k = keep;
            _renderedTailWritePos24k = keep % capacity;
        }

        private void EnsureAlignScratchCapacity(int capacity)
        {
            if (_alignExistingScratch24k.Length < capacity)
            {
                _alignExistingScratch24k = new float[capacity];
            }
        }

        private void CopyRenderedTailLast(float[] destination, int length)
        {
            if (length <= 0)
            {
                return;
            }

            int cap = _renderedTail24k.Length;
            int start = _renderedTailWritePos24k - length;
            if (start < 0)
            {
                start += cap;
            }

            int first = Math.Min(length, cap - start);
            Array.Copy(_renderedTail24k, start, destination, 0, first);
            if (first < length)
            {
                Array.Copy(_renderedTail24k, 0, destination, first, length - first);
            }
        }

        private static double Norm(float[] data, int length)
        {
            double sum = 0.0;
            int n = Math.Min(length, data.Length);
            for (int i = 0; i < n; i++)
            {
                sum += data[i] * data[i];
            }

            return Math.Sqrt(sum);
        }

        private static float[] ShiftWithEdgePad(float[] ySeg, int lag)
        {
            if (lag == 0 || ySeg.Length == 0)
            {
                return ySeg;
            }

            var shifted = new float[ySeg.Length];

            if (lag > 0)
            {
                if (lag >= ySeg.Length)
                {
                    for (int i = 0; i < shifted.Length; i++)
                    {
                        shifted[i] = ySeg[^1];
                    }

                    return shifted;
                }

                int n = ySeg.Length - lag;
                Array.Copy(ySeg, lag, shifted, 0, n);
                for (int i = n; i < shifted.Length; i++)
                {
                    shifted[i] = ySeg[^1];
                }

                return shifted;
            }

            int k = -lag;
            if (k >= ySeg.Length)
            {
                for (int i = 0; i < shifted.Length; i++)
                {
                    shifted[i] = ySeg[0];
                }

                return shifted;
            }

            for (int i = 0; i < k; i++)
            {
                shifted[i] = ySeg[0];
            }

            Array.Copy(ySeg, 0, shifted, k, ySeg.Length - k);
            return shifted;
        }

        private static float NormalizeFormantShift(float formantShiftSemitone)
        {
            if (float.IsNaN(formantShiftSemitone) || float.IsInfinity(formantShiftSemitone))
            {
                return 0f;
            }

            formantShiftSemitone = Math.Clamp(formantShiftSemitone, MinFormantShiftSemitone, MaxFormantShiftSemitone);
            return MathF.Round(formantShiftSemitone / 0.5f) * 0.5f;
        }

        private static float NormalizeReverbAmount(float amount)
        {
            if (float.IsNaN(amount) || float.IsInfinity(amount))
            {
                return 0f;
            }

            return Math.Clamp(amount, 0f, 1f);
        }

        private static string ResolveModelEntryPath(string modelPath)
        {
            if (!File.Exists(modelPath))
            {
                throw new FileNotFoundException("Packed model file not found: " + modelPath);
            }

            if (!string.Equals(Path.GetExtension(modelPath), ".model", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Expected a .model file, got: " + modelPath);
            }

            return modelPath;
        }
    }
}
