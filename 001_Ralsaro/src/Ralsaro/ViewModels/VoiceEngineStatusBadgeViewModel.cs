/*
 * Drives the voice-engine status badge: its label and four colors for the background, border, dot
 * and text. Update records a new status and ApplyTheme switches between light and dark; both
 * recompute the palette from the current status and theme. Each color change raises its own brush
 * property, so the UI rebuilds only the brushes that changed.
 */
using MvxAdapter.Mvvm;
using Microsoft.UI.Xaml.Media;
using Ralsaro.Models;
using Windows.UI;

namespace Ralsaro.ViewModels;

public sealed class VoiceEngineStatusBadgeViewModel : BindableBase
{
    private VoiceEngineStatus _status;
    private string _text = "OFFLINE";
    /// <summary>
    /// The initial text and colors equal the light-theme OFFLINE palette, so the badge looks right
    /// before the first Update.
    /// </summary>
    private Color _backgroundColor = C(248, 250, 252);
    private Color _borderColor = C(226, 232, 240);
    private Color _dotColor = C(203, 213, 225);
    private Color _foregroundColor = C(148, 163, 184);
    private bool _isDarkTheme;

    public VoiceEngineStatus Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string Text
    {
        get => _text;
        private set => SetProperty(ref _text, value);
    }

    /// <summary>
    /// Each read creates a new brush from the stored color. Change notifications come from
    /// SetColor, not from these getters.
    /// </summary>
    public Brush Background => new SolidColorBrush(_backgroundColor);
    public Brush BorderBrush => new SolidColorBrush(_borderColor);
    public Brush DotBrush => new SolidColorBrush(_dotColor);
    public Brush Foreground => new SolidColorBrush(_foregroundColor);

    public void ApplyTheme(bool isDarkTheme)
    {
        // Repeating the current theme does nothing; a real switch re-applies the palette for the
        // current status.
        if (_isDarkTheme == isDarkTheme) return;
        _isDarkTheme = isDarkTheme;
        ApplyPalette();
    }

    /// <summary>
    /// Always re-applies the palette, even when the status is unchanged; SetColor suppresses
    /// notifications for colors that stay the same.
    /// </summary>
    public void Update(VoiceEngineStatus status)
    {
        Status = status;
        ApplyPalette();
    }

    private void ApplyPalette()
    {
        switch (Status)
        {
            case VoiceEngineStatus.NoEffect:
                Text = "NO EFFECT";
                if (_isDarkTheme)
                {
                    SetColors(C(26, 24, 34), C(47, 32, 34), C(245, 158, 11), C(251, 191, 36));
                }
                else
                {
                    SetColors(C(255, 251, 235), C(253, 230, 138), C(245, 158, 11), C(217, 119, 6));
                }
                break;

            case VoiceEngineStatus.Active:
                Text = "ACTIVE";
                if (_isDarkTheme)
                {
                    SetColors(C(12, 27, 40), C(12, 40, 47), C(16, 185, 129), C(52, 211, 153));
                }
                else
                {
                    SetColors(C(236, 253, 245), C(211, 249, 232), C(16, 185, 129), C(5, 150, 105));
                }
                break;

            // Any status other than NoEffect or Active is shown as OFFLINE.
            default:
                Text = "OFFLINE";
                if (_isDarkTheme)
                {
                    SetColors(C(30, 41, 59), C(51, 65, 85), C(71, 85, 105), C(100, 116, 139));
                }
                else
                {
                    SetColors(C(248, 250, 252), C(226, 232, 240), C(203, 213, 225), C(148, 163, 184));
                }
                break;
        }
    }

    private void SetColors(Color background, Color border, Color dot, Color foreground)
    {
        SetColor(ref _backgroundColor, background, nameof(Background));
        SetColor(ref _borderColor, border, nameof(BorderBrush));
        SetColor(ref _dotColor, dot, nameof(DotBrush));
        SetColor(ref _foregroundColor, foreground, nameof(Foreground));
    }

    private void SetColor(ref Color field, Color value, string propertyName)
    {
        // Raises a notification only on a real color change, so switching between statuses that
        // share a color leaves that brush alone.
        if (field == value) return;
        field = value;
        RaisePropertyChanged(propertyName);
    }

    /// <summary>
    /// Builds a fully opaque color, with alpha fixed at 255, from its red, green and blue parts.
    /// </summary>
    private static Color C(byte red, byte green, byte blue) => Color.FromArgb(255, red, green, blue);
}
