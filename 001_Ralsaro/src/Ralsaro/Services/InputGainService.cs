using XWinUI.Services;

namespace Ralsaro.Services;

/// <summary>
/// The manual microphone gain in percent (0 to 100), kept in the app's settings store. 100 % leaves the signal as
/// it is; the microphone session scales the captured samples by <c>Gain / 100</c>.
/// </summary>
public sealed class InputGainService : IInputGainService
{
    private const string GainKey = "Audio.InputGain";
    private const double DefaultGain = 100;

    private readonly ISettingsStore _settings;
    private readonly object _gate = new();
    private double _gain;

    public InputGainService(ISettingsStore settings)
    {
        _settings = settings;

        // The store hands back a whole number it reloaded from disk as a long.
        _gain = settings.ReadValue(GainKey) switch
        {
            double stored => stored,
            long stored => stored,
            _ => DefaultGain,
        };
    }

    /// <inheritdoc />
    public event EventHandler<double>? GainChanged;

    /// <inheritdoc />
    public double Gain
    {
        get
        {
            lock (_gate)
            {
                return _gain;
            }
        }
        set
        {
            lock (_gate)
            {
                if (_gain == value)
                {
                    return;
                }

                _gain = value;
                _settings.SaveValue(GainKey, value);
            }

            GainChanged?.Invoke(this, value);
        }
    }
}
