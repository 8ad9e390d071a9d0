/*
 * Holds the voice-engine tuning values the UI binds to: gain, pitch, intonation, formant shift and
 * reverb, each paired with a formatted text property. Each value setter raises change
 * notifications for its own text property, but only when the value actually changes.
 * ResetToDefaults is the one place defaults are recomputed: it derives a clamped default pitch and
 * intonation from catalog data, then pushes every value back through its public setter so the
 * bound controls refresh.
 */
using MvxAdapter.Mvvm;
using System;

namespace Ralsaro.ViewModels;

public sealed class EngineTuningViewModel : BindableBase
{
    public const double DefaultGain = 100;
    public const double DefaultFormant = 0;
    public const double DefaultReverb = 0;
    public const double MinGain = 0;
    public const double MaxGain = 200;
    public const double MinPitch = 50;
    public const double MaxPitch = 400;
    public const double FallbackPitch = 200;
    public const double MinIntonation = 1;
    public const double MaxIntonation = 3;
    public const double FallbackIntonation = 1;
    public const double MinFormant = -2;
    public const double MaxFormant = 2;
    public const double MinReverb = 0;
    public const double MaxReverb = 1;

    private double _gain = DefaultGain;
    /// <summary>
    /// Per-voice default pitch, recomputed by ResetToDefaults; it starts at the fallback until the
    /// first reset.
    /// </summary>
    private double _defaultPitchHz = FallbackPitch;
    private double _pitchHz = FallbackPitch;
    private double _defaultIntonation = FallbackIntonation;
    private double _intonation = FallbackIntonation;
    private double _formantSemitones;
    private double _reverb;

    public double Gain
    {
        get => _gain;
        set
        {
            if (SetProperty(ref _gain, value)) RaisePropertyChanged(nameof(GainText));
        }
    }

    public string GainText => $"{Math.Round(Gain)}%";

    public double DefaultPitchHz
    {
        get => _defaultPitchHz;
        // Only the default is clamped here; PitchHz itself takes whatever value it is given. A
        // catalog pitch of 500 is stored as 400.
        private set => _defaultPitchHz = Math.Clamp(value, MinPitch, MaxPitch);
    }

    public double PitchHz
    {
        get => _pitchHz;
        set
        {
            if (SetProperty(ref _pitchHz, value)) RaisePropertyChanged(nameof(PitchText));
        }
    }

    public string PitchText => $"{(int)Math.Round(PitchHz)} Hz";

    public double DefaultIntonation
    {
        get => _defaultIntonation;
        private set => _defaultIntonation = Math.Clamp(value, MinIntonation, MaxIntonation);
    }

    public double Intonation
    {
        get => _intonation;
        set
        {
            if (SetProperty(ref _intonation, value)) RaisePropertyChanged(nameof(IntonationText));
        }
    }

    /// <summary>
    /// Intonation is a multiplier shown as a percentage, so 1.5 becomes "150%".
    /// </summary>
    public string IntonationText => $"{Math.Round(Intonation * 100)}%";

    public double FormantSemitones
    {
        get => _formantSemitones;
        set
        {
            if (SetProperty(ref _formantSemitones, value)) RaisePropertyChanged(nameof(FormantText));
        }
    }

    /// <summary>
    /// Adding 0 turns a negative zero into positive zero. For example, -0.04 rounds to -0.0, which
    /// would otherwise print as "-0.0 st"; with the addition it prints "0.0 st".
    /// </summary>
    public string FormantText => $"{Math.Round(FormantSemitones, 1) + 0:0.0} st";

    public double Reverb
    {
        get => _reverb;
        set
        {
            if (SetProperty(ref _reverb, value)) RaisePropertyChanged(nameof(ReverbText));
        }
    }

    /// <summary>
    /// Zero or anything below it shows "OFF" rather than "0%". A reverb of 0.355 shows "36%".
    /// </summary>
    public string ReverbText => Reverb <= 0 ? "OFF" : $"{(int)Math.Round(Reverb * 100)}%";

    /// <summary>
    /// The defaults must be set before the live values, because PitchHz and Intonation copy the
    /// freshly clamped defaults. A pitch of 0 or below falls back to 200, and 500 becomes 400. A
    /// null intonation becomes 1, and 5 becomes 3.
    /// </summary>
    public void ResetToDefaults(double catalogPitchHz, double? catalogIntonation)
    {
        DefaultPitchHz = catalogPitchHz > 0 ? catalogPitchHz : FallbackPitch;
        DefaultIntonation = catalogIntonation ?? FallbackIntonation;
        Gain = DefaultGain;
        PitchHz = DefaultPitchHz;
        Intonation = DefaultIntonation;
        FormantSemitones = DefaultFormant;
        Reverb = DefaultReverb;
    }
}
