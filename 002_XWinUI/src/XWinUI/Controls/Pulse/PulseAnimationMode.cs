/*
 * Names three pulse animation styles: Pulse, Glow and Breathe.
 */
namespace XWinUI.Controls;

public enum PulseAnimationMode
{
    Pulse,
    Glow,
    Breathe,
}
